/*
 * Holds what parsing learned about one file, with a confidence score that starts at 100. Penalize
 * lowers the score, never below 0, and records the reason. Status reads the score back as a
 * verdict for songs.
 */
namespace HeadlinerLibrary.Engine;

public sealed class ParsedFile
{
    public FileKind Kind { get; set; }
    /// <summary>
    /// A song scoring 85 or more is OK, 60 to 84 is Check, and anything lower is Review; other
    /// kinds show their kind name. A song penalized 20 points from 100 reads Check.
    /// </summary>
    public string Status => Kind == FileKind.Song ? (Confidence >= 85 ? "OK" : Confidence >= 60 ? "Check" : "Review") : Kind.ToString();
    public bool KmhWrapped { get; set; }
    public bool BrandIsGuess { get; set; }
    public int? TrackNumber { get; set; }
    public bool HeadIsCatalogNumber { get; set; }
    public bool ExtraDelimiters { get; set; }
    public bool TitleFirst { get; set; }
    public void Penalize(int points, string reason) { Confidence = Math.Max(0, Confidence - points); Reasons.Add(reason); }
    public string OriginalPath { get; init; } = "";
    public string[] Folders { get; init; } = Array.Empty<string>();
    public string FileName { get; init; } = "";
    public string Format { get; set; } = "";
    public string UnknownExt { get; set; } = "";
    public string Brand { get; set; } = "";
    public string BrandCode { get; set; } = "";
    public string DiscId { get; set; } = "";
    public string TrackRaw { get; set; } = "";
    public List<string> RawFields { get; set; } = new();
    public string Artist { get; set; } = "";
    public string ArtistRaw { get; set; } = "";
    public string Title { get; set; } = "";
    public string TitleRaw { get; set; } = "";
    public List<string> Markers { get; set; } = new();
    public int Confidence { get; set; } = 100;
    public List<string> Reasons { get; set; } = new();
    public string GroupKey { get; set; } = "";
    public string PrefixKey { get; set; } = "";
}
