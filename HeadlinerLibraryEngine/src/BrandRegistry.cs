using System.Text.Json;

namespace HeadlinerLibrary.Engine;

/// <summary>
/// Shape of the registry JSON; every collection defaults to empty so a file that omits a section
/// still loads.
/// </summary>
public sealed class BrandRegistryData
{
    public Dictionary<string, string> FolderAliases { get; set; } = new();
    public Dictionary<string, string> PrefixBrands { get; set; } = new();
    public List<string> ContainerFolders { get; set; } = new();
    public Dictionary<string, string> Notes { get; set; } = new();
}

public sealed class BrandRegistry
{
    private readonly BrandRegistryData _d;
    private readonly HashSet<string> _containers;
    private readonly Dictionary<string, string> _folders;
    private readonly Dictionary<string, string> _prefixes;

    /// <summary>
    /// Copies each collection with a case-insensitive comparer, so folder, prefix and container
    /// lookups ignore case whatever comparer the deserialized data used; of two keys that differ
    /// only in case, the first is kept.
    /// </summary>
    public BrandRegistry(BrandRegistryData d)
    {
        _d = d;
        _containers = new HashSet<string>(d.ContainerFolders, StringComparer.OrdinalIgnoreCase);
        _folders = new Dictionary<string, string>(d.FolderAliases.DistinctBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase);
        _prefixes = new Dictionary<string, string>(d.PrefixBrands.DistinctBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase);
    }

    public static BrandRegistry Load(string path)
    {
        var json = File.ReadAllText(path);
        // A JSON "null" document deserializes to null and falls back to an empty registry; a
        // missing or malformed file throws instead.
        var data = JsonSerializer.Deserialize<BrandRegistryData>(json, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
        }) ?? new BrandRegistryData();
        return new BrandRegistry(data);
    }

    public static BrandRegistry Empty() => new(new BrandRegistryData());

    // acronyms that are real brand names, never a record label code
    private static readonly HashSet<string> RealAcronyms = new(StringComparer.OrdinalIgnoreCase)
        { "DK", "SBI", "CAVS", "JVC", "SAV" };

    /// <summary>A short all-caps code like "ETP" or "RW" - likely a label prefix,
    /// not a real brand name, so it gets flagged as a guess.</summary>
    public static bool IsCodeLike(string brand)
    {
        var len = brand.Length;
        // Length 2 to 5, uppercase letters only, no space: "ETP" passes, "Etp" and "ET1" do not.
        return len is >= 2 and <= 5 && !brand.Contains(' ')
               && brand.All(c => char.IsLetter(c) && char.IsUpper(c))
               && !RealAcronyms.Contains(brand);
    }

    /// <summary>Overlay names learned from the scanned library: each learned name
    /// wins over the bundled value when that code is already mapped, and adds any
    /// code the registry has never seen.</summary>
    public BrandRegistry With(Dictionary<string, string> prefixNames)
    {
        // Starts from the bundled prefix map, not the overlaid one, so repeated With calls never
        // stack on each other.
        var merged = new Dictionary<string, string>(_prefixes, StringComparer.OrdinalIgnoreCase);
        foreach (var kv in prefixNames)
        {
            // Blank learned names are skipped so they cannot erase a bundled name.
            if (string.IsNullOrWhiteSpace(kv.Value)) continue;
            var name = kv.Value.Trim();
            // other codes that map onto this code take the learned name too
            foreach (var other in merged.Where(x => string.Equals(x.Value, kv.Key, StringComparison.OrdinalIgnoreCase))
                         .Select(x => x.Key).ToList())
                merged[other] = name;
            // Stored upper-cased; the case-insensitive comparer would match either way, but this
            // keeps one spelling in the dictionary.
            merged[kv.Key.ToUpperInvariant()] = name;
        }

        // Folder aliases, containers and notes are shared with this registry, not copied.
        return new BrandRegistry(new BrandRegistryData
        {
            FolderAliases = _d.FolderAliases,
            ContainerFolders = _d.ContainerFolders,
            PrefixBrands = merged,
            Notes = _d.Notes,
        });
    }

    public bool IsContainer(string folder) => _containers.Contains(folder);

    public string? FromPrefix(string prefix)
        => _prefixes.TryGetValue(prefix, out var b) ? b : null;

    /// <summary>Resolve a brand folder name. Returns null for containers
    /// (they are never a brand), the alias if known, else the folder itself.</summary>
    public string? FromFolder(string folder)
    {
        // Container folders are checked before aliases, so a name listed in both still yields
        // null.
        if (IsContainer(folder)) return null;
        return _folders.TryGetValue(folder, out var a) ? a : folder;
    }
}
