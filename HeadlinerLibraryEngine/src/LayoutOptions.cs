/*
 * Chooses a folder layout for each brand of songs. Compute groups song files by Brand and takes
 * the brand's mode from Overrides, or else the global Mode. It turns Auto into KeepFolders or
 * Range through the shared KeepByDefault set, then resolves the range size. When a ranging or
 * keep-folders brand has more songs than that size, BuildBuckets packs its disc ids in sorted
 * order into labelled ranges. The result is stored as one BrandLayout per brand.
 */
using System.Text.RegularExpressions;

namespace HeadlinerLibrary.Engine;

public sealed class LayoutOptions
{
    public LayoutMode Mode { get; init; } = LayoutMode.Auto;
    /// <summary>Range target per folder. >0 fixed size, 0 = Auto, -1 = single folder ("All in one", no ranging).</summary>
    public int RangeSize { get; init; }
    public Dictionary<string, LayoutMode> Overrides { get; init; } = new();

    /// <summary>
    /// Shared by all callers and compared ignoring case, so names that differ only in case count as
    /// the same brand.
    /// </summary>
    public static readonly HashSet<string> KeepByDefault = new(StringComparer.OrdinalIgnoreCase);

    public static Dictionary<string, BrandLayout> Compute(IEnumerable<ParsedFile> songs, LayoutOptions lo)
    {
        var result = new Dictionary<string, BrandLayout>();
        foreach (var brand in songs.Where(f => f.Kind == FileKind.Song).GroupBy(f => f.Brand))
        {
            var all = brand.ToList();
            var withDisc = all.Where(f => f.DiscId != "").ToList();
            var mode = lo.Overrides.TryGetValue(brand.Key, out var m) ? m : lo.Mode;
            // A range size of 0 falls back to 1500, and -1 becomes int.MaxValue, so an "All in
            // one" brand can never exceed it and gets no buckets.
            int rangeSize = lo.RangeSize > 0 ? lo.RangeSize : lo.RangeSize < 0 ? int.MaxValue : 1500;
            // Auto: a brand named in KeepByDefault keeps its folders; every other brand is ranged.
            if (mode == LayoutMode.Auto)
                mode = KeepByDefault.Contains(brand.Key) ? LayoutMode.KeepFolders : LayoutMode.Range;
            bool discFolders = mode is LayoutMode.Disc or LayoutMode.RangeDisc;
            bool wantBuckets = mode is LayoutMode.Range or LayoutMode.RangeDisc or LayoutMode.KeepFolders;
            Dictionary<string, string>? buckets = null;
            // The size test counts every song, but buckets are built only from songs that have a
            // disc id.
            if (wantBuckets && all.Count > rangeSize)
                buckets = BuildBuckets(withDisc, rangeSize);
            result[brand.Key] = new BrandLayout(discFolders, 0, buckets, rangeSize, mode == LayoutMode.KeepFolders);
        }
        return result;
    }

    /// <summary>Real inclusive bucket ranges over the global sorted order.</summary>
    public static Dictionary<string, string> BuildBuckets(List<ParsedFile> withDisc, int target)
    {
        // Takes the leading letters as the prefix, skips any other non-digits, then takes the
        // first run of digits. "SC8123-05" gives prefix SC and number 8123; ids with no digits are
        // dropped.
        Regex rx = new(@"^([A-Za-z]*)[^0-9]*(\d+)");
        var nums = withDisc.GroupBy(f => f.DiscId.ToUpperInvariant())
            .Select(g => { var m = rx.Match(g.Key); return (Disc: g.Key, Count: g.Count(), Ok: m.Success, Pre: m.Success ? m.Groups[1].Value.ToUpperInvariant() : "", NumS: m.Success ? m.Groups[2].Value : "", Num: m.Success && long.TryParse(m.Groups[2].Value, out var n) ? n : 0L); })
            .Where(x => x.Ok).OrderBy(x => x.Pre, StringComparer.Ordinal).ThenBy(x => x.Num).ThenBy(x => x.Disc, StringComparer.Ordinal).ToList();
        if (nums.Count == 0) return null!;
        Dictionary<string, string> map = new();
        // Each prefix's labels are zero-padded to its longest digit run, so 7 next to 1234 prints
        // as 0007.
        var widthByPrefix = nums.GroupBy(x => x.Pre).ToDictionary(g => g.Key, g => g.Max(x => x.NumS.Length));
        var cur = new List<(string Disc, string Pre, string NumS, long Num)>(); int curCount = 0;
        void Flush()
        {
            if (cur.Count == 0) return;
            var first = cur[0]; var last = cur[^1];
            string label = cur.Count == 1 ? first.Disc
                : first.Pre == last.Pre
                    ? (first.Pre != "" ? first.Pre + " " : "") + first.Num.ToString().PadLeft(widthByPrefix[first.Pre], '0') + "-" + last.Num.ToString().PadLeft(widthByPrefix[first.Pre], '0')
                    : (first.Pre != "" ? first.Pre + " " : "") + first.Num.ToString().PadLeft(widthByPrefix[first.Pre], '0') + " to " + (last.Pre != "" ? last.Pre + " " : "") + last.Num.ToString().PadLeft(widthByPrefix[last.Pre], '0');
            foreach (var x in cur) map[x.Disc] = label;
            cur.Clear(); curCount = 0;
        }
        // A disc joins the open bucket unless that would push the bucket past target, so a single
        // disc larger than target still gets a bucket of its own. With target 3 and counts SC1=2,
        // SC2=2, SC3=1, the buckets are SC1, labelled by its id, and SC 2-3.
        foreach (var x in nums) { if (cur.Count > 0 && curCount + x.Count > target) Flush(); cur.Add((x.Disc, x.Pre, x.NumS, x.Num)); curCount += x.Count; }
        Flush();
        return map;
    }

    /// <summary>Bucket size for Auto: the smallest step that yields at least 50 songs per bucket,
    /// counting buckets by range label and id length. 100000 is the ceiling.</summary>
    private static int AutoRange(List<ParsedFile> withDisc, bool alsoDisc)
    {
        if (alsoDisc) return 1000;
        int[] steps = [100, 1000, 10000, 100000];
        foreach (int size in steps)
        {
            // Counts distinct pairs of range label and id length, so ids of different lengths
            // count as separate buckets even when they share a label.
            int buckets = withDisc.Select(f => LibraryAnalyzer.RangeLabel(f.DiscId, size) + "|" + f.DiscId.Length).Distinct().Count();
            if (buckets > 0 && (double)withDisc.Count / buckets >= 50) return size;
        }
        return 100_000;
    }
}
