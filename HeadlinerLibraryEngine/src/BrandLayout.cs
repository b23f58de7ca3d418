/*
 * Holds a brand's folder layout settings and turns them into a short readable label, checking the
 * keep-folders flag first, then buckets, then disc and range options.
 */
using System.Collections.Generic;
using System.Linq;

namespace HeadlinerLibrary.Engine;

/// <summary>
/// How the tracks are distributed into folders underneath each brand.
/// </summary>
public sealed record BrandLayout(bool DiscFolders, int RangeSize,
    Dictionary<string, string>? Buckets = null, int Target = 0, bool KeepFolders = false)
{
    /// <summary>
    /// Buckets are counted by distinct group name, so three discs mapped to "A", "A", "B" read as
    /// "2 groups".
    /// </summary>
    public string Describe() =>
        KeepFolders                      ? "Keeps your own folders"
        : Buckets is null                ? DescribeWithoutBuckets()
        : DiscFolders                    ? $"Brand \\ {Buckets.Values.Distinct().Count()} groups \\ disc"
        : $"Brand \\ {Buckets.Values.Distinct().Count()} groups of about {Target:N0} songs";

    /// <summary>
    /// Any RangeSize of zero or below counts as no range, and the four tuple arms cover every case.
    /// </summary>
    private string DescribeWithoutBuckets() => (RangeSize > 0, DiscFolders) switch
    {
        (false, false) => "Brand only",
        (true, false)  => $"Brand \\ number range ({RangeSize})",
        (false, true)  => "Brand \\ disc",
        (true, true)   => $"Brand \\ number range ({RangeSize}) \\ disc",
    };
}
