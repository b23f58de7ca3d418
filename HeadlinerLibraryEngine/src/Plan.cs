using System.Collections.Concurrent;

namespace HeadlinerLibrary.Engine;

/// <summary>One scanned file: path relative to the root, size in bytes and last write time in Unix seconds.</summary>
public sealed record FileEntry(string Rel, long Size, long Modified = 0);

public sealed class PlanRow
{
    public int Id { get; set; }
    public long Size { get; set; }
    public long Modified { get; set; }
    /// <summary>
    /// Stays null until the file is hashed.
    /// </summary>
    public string Hash { get; set; } = null!;
    public string SourceRel { get; set; } = "";
    public string DestRel { get; set; } = "";
    public ParsedFile Parsed { get; set; } = null!;
    public int Confidence => Parsed.Confidence;
    public string Brand => Parsed.Brand;
    public PlanAction Action { get; set; }
    /// <summary>
    /// Stays null until a keeper is chosen for this row.
    /// </summary>
    public string KeeperRel { get; set; } = null!;
    public string Note { get; set; } = "";
}

public sealed class PlanOptions
{
    public bool NumberUnnumbered { get; init; }
    /// <summary>
    /// Matches the score at which Status reports OK.
    /// </summary>
    public int MinConfidence { get; init; } = 85;
    /// <summary>The chosen layout per brand.</summary>
    public Dictionary<string, BrandLayout> ChosenLayouts { get; } = new();
    public NamingOptions Naming { get; init; } = new();
    public bool DetectDuplicates { get; init; } = true;
    /// <summary>Cache: rel path -> sha256.</summary>
    public ConcurrentDictionary<string, string> HashCache { get; init; } = new();
    /// <summary>Layout settings: RangeSize 0 = Auto, N = fixed size, -1 = "All in one".</summary>
    public LayoutOptions Layout { get; init; } = new();
}
