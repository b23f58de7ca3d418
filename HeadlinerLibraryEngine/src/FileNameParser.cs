/*
 * Splits a library path into folders and a file name, strips stacked extensions to set the format
 * and kind, then cuts the stem into fields on spaced or loose dashes. TryParseHead reads an
 * optional leading disc/track head into the ParsedFile, and later steps peel off a separate track
 * field or a trailing brand code. ResolveBrand then names the brand from the code, the first
 * folder or the code itself, using the BrandRegistry. Prefix and group keys are derived last, and
 * Penalize calls and Reasons entries note each irregularity met on the way.
 */
using System.Text.RegularExpressions;

namespace HeadlinerLibrary.Engine;

public sealed class FileNameParser
{
    /// <summary>
    /// Any extension in SongExts or SupportExts, or "kmh", is stripped from the stem; a SupportExts
    /// format makes the file a Support kind.
    /// </summary>
    private static readonly HashSet<string> SongExts = new(StringComparer.OrdinalIgnoreCase)
        { "zip","mp3","cdg","mp4","avi","mpg","mpeg","mkv","wmv","flv","m4a","wav","kar","mid","midi","ogg","flac","bin","azf" };
    private static readonly HashSet<string> SupportExts = new(StringComparer.OrdinalIgnoreCase)
        { "txt","jpg","jpeg","png","gif","ini","db","nfo","pdf","doc","htm","html","lnk","log","xml","csv","idx","dat","cfg","tmp","bak","ccd","dll","exe" };

    /// <summary>
    /// DelimStrict needs whitespace on both sides of the dash, as in "Artist - Title"; DelimLoose
    /// also accepts one side only, as in "Artist -Title" or "Artist- Title".
    /// </summary>
    private static readonly Regex DelimStrict = new(@"\s[-–—‐]\s", RegexOptions.Compiled);
    private static readonly Regex DelimLoose = new(@"\s+[-–—‐]\s*|\s*[-–—‐]\s+", RegexOptions.Compiled);
    /// <summary>
    /// DiscToken matches 2 to 20 letters or digits with at least one digit, such as "SC8125" or
    /// "07".
    /// </summary>
    private static readonly Regex DiscToken = new(@"^(?=.*\d)[A-Za-z0-9]{2,20}$", RegexOptions.Compiled);
    /// <summary>
    /// The disc group needs a letter and a digit, so "ABC12-01-Artist-Title" gives disc "ABC12",
    /// trk "01" and rest "Artist-Title".
    /// </summary>
    private static readonly Regex TightHyphen = new(@"^(?<disc>[A-Za-z0-9]*[A-Za-z][A-Za-z0-9]*\d[A-Za-z0-9]*)-(?<trk>\d{1,3}[A-Za-z]?)-(?<rest>.+)$", RegexOptions.Compiled);
    // disc-track glued to its own hyphen: "AL13-06- The Tonics - ..."
    private static readonly Regex GluedHead = new(@"^([A-Za-z]+[A-Za-z0-9]*\d[A-Za-z0-9]*(?:-\d+)*)-(\d{1,3}[A-Za-z]?)-?\s+(\S.*)$", RegexOptions.Compiled);
    // brand code appended at the end: "Raw City - Gonna Be Mine RW"
    private static readonly Regex TrailingBrandCode = new(@"\s+([A-Z]{2,4})$", RegexOptions.Compiled);
    /// <summary>
    /// A track is 1 to 3 digits with an optional letter suffix, or a single letter.
    /// </summary>
    private static readonly Regex TrackToken = new(@"^(\d{1,3}[A-Za-z]?|[A-Za-z])$", RegexOptions.Compiled);
    private static readonly Regex AlphaOnly = new(@"^[A-Za-z]{1,10}$", RegexOptions.Compiled);

    public ParsedFile Parse(string path, BrandRegistry registry)
    {
        var normalized = path.Replace('\\', '/');
        if (normalized.StartsWith("./")) normalized = normalized[2..];
        // Empty entries are dropped, so doubled slashes collapse and an empty path gives an empty
        // file name and no folders.
        var parts = normalized.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var file = parts.Length > 0 ? parts[^1] : "";
        var folders = parts.Length > 1 ? parts[..^1] : Array.Empty<string>();

        var pf = new ParsedFile { OriginalPath = path, Folders = folders, FileName = file };

        // extensions may stack: "x.mp3.kmh" is still a song file
        var stem = file;
        var trailingExts = new List<string>();
        // For "Song.mp3.kmh" the loop collects ["kmh", "mp3"] and leaves stem "Song"; it stops at
        // an unknown extension, a leading dot or a trailing dot.
        while (true)
        {
            var dot = stem.LastIndexOf('.');
            if (dot <= 0 || dot >= stem.Length - 1) break;
            var e = stem[(dot + 1)..];
            if (!e.Equals("kmh", StringComparison.OrdinalIgnoreCase)
                && !SongExts.Contains(e) && !SupportExts.Contains(e)) break;
            trailingExts.Add(e.ToLowerInvariant());
            stem = stem[..dot];
        }
        pf.KmhWrapped = trailingExts.Contains("kmh");
        // The first non-kmh entry is the outermost real extension, so "a.cdg.zip" gets format
        // "zip"; a name with only ".kmh" keeps Format as "" instead of "none".
        var actual = trailingExts.FirstOrDefault(e => e != "kmh") ?? "";
        pf.Format = actual;
        if (actual == "" && trailingExts.Count == 0) pf.Format = "none";

        if (SupportExts.Contains(actual))
        {
            pf.Kind = FileKind.Support;
            return pf;
        }

        if (stem.Equals("ImportedFiles", StringComparison.OrdinalIgnoreCase))
        {
            pf.Kind = FileKind.Ignored;
            return pf;
        }

        // unknown extension and no " - " scheme -> treat as a support file
        if (pf.Format == "none" && !stem.Contains(" - ")
            && Regex.IsMatch(file, @"\.[A-Za-z0-9]{1,4}$")
            && !Regex.IsMatch(file, @"^[A-Za-z0-9]+\d+[A-Za-z0-9]*-\d"))
        {
            // The last regex in the condition spares names like "AB12-03x.q" that start with a
            // glued disc-track pair, leaving them to the disc/track parsing below.
            pf.UnknownExt = file[(file.LastIndexOf('.') + 1)..];
            pf.Kind = FileKind.Support;
            return pf;
        }

        if (pf.Format == "none") pf.Penalize(10, "no file extension");
        if (pf.KmhWrapped) pf.Reasons.Add("kmh wrapper (unknown protected/converted format)");
        if (pf.Format is "bin" or "azf") pf.Reasons.Add($"{pf.Format} format (not yet understood)");

        // "Artist_-_Title" style: underscores stand for spaces
        var base_ = stem.Trim();
        // "Artist_Name_-_Song" becomes "Artist Name - Song"; if the stem has any space, only "_-_"
        // is replaced and other underscores stay.
        var underscoreOnly = !base_.Contains(' ') && base_.Contains('_');
        base_ = base_.Replace("_-_", " - ");
        if (underscoreOnly) base_ = base_.Replace('_', ' ');
        base_ = Regex.Replace(base_, @"\s{2,}", " ");

        string[] tokens;
        // Regex.Split returns the whole string as one element when nothing matches, so a length of
        // 2 or more means a delimiter was found.
        var strict = DelimStrict.Split(base_);
        if (strict.Length >= 2)
        {
            tokens = strict;
        }
        else
        {
            var loose = DelimLoose.Split(base_);
            // When neither pattern splits, tokens is the single-element strict result holding the
            // whole name.
            tokens = loose.Length >= 2 ? loose : strict;
            if (loose.Length >= 2) pf.Penalize(10, "irregular separators");
        }

        tokens = tokens.Select(t => t.Trim()).Where(t => t.Length > 0).ToArray();

        // hyphen-only names: "ABC12-01-Artist-Title"
        if (tokens.Length < 2)
        {
            // For "ABC12-01-The-Band-Song" the head becomes "ABC12-01" and the fields "The" and
            // "Band-Song", so the artist always ends at the first hyphen of the rest.
            var m = TightHyphen.Match(base_);
            if (m.Success)
            {
                var titlePart = m.Groups["rest"].Value.Replace('_', ' ');
                var restSegs = titlePart.Split('-', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                var head = m.Groups["disc"].Value + "-" + m.Groups["trk"].Value;
                var rebuilt = new List<string> { head };
                if (restSegs.Length >= 2)
                {
                    rebuilt.Add(restSegs[0]);
                    rebuilt.Add(string.Join("-", restSegs.Skip(1)));
                    if (restSegs.Length > 2) pf.Penalize(10, "hyphen-only separators with extra hyphens");
                }
                else rebuilt.Add(titlePart);
                tokens = rebuilt.ToArray();
                pf.Penalize(5, "names joined with bare hyphens");
            }
        }

        // disc-track glued to its own hyphen: "AL13-06- The Tonics - ..."
        if (tokens.Length >= 1)
        {
            // "AL13-06- The Tonics" becomes "AL13-06" and "The Tonics"; the disc part may carry
            // extra "-digits" groups before the track.
            var gm = GluedHead.Match(tokens[0]);
            if (gm.Success)
                tokens = new[] { gm.Groups[1].Value + "-" + gm.Groups[2].Value, gm.Groups[3].Value }
                    .Concat(tokens.Skip(1)).ToArray();
        }

        var i = 0;
        // A head is only tried when at least two tokens exist, so a lone title is never consumed
        // as a disc id.
        if (tokens.Length >= 2 && TryParseHead(tokens[0], pf)) i = 1;
        var fields = tokens[i..].ToList();

        // single token containing its own separator, no space: "Artist- Title"
        if (fields.Count == 1)
        {
            // Only a split into exactly two parts is accepted, so "Artist- Title" becomes two
            // fields.
            var sub = DelimLoose.Split(fields[0]).Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
            if (sub.Length == 2)
            {
                fields = sub.ToList();
                pf.Penalize(10, "separator missing a space");
            }
        }

        // separate track-number field: Artist - # - Title
        if (i == 1 && pf.TrackRaw == "" && !pf.HeadIsCatalogNumber && fields.Count >= 3
            && Regex.IsMatch(fields[0], @"^\d{1,3}$"))
        {
            // With head "SC81" setting only a disc id, "SC81 - 05 - Artist - Title" leaves fields
            // ["05", "Artist", "Title"] and yields track 5.
            pf.TrackRaw = fields[0];
            pf.TrackNumber = int.Parse(fields[0]);
            fields = fields.Skip(1).ToList();
            pf.Reasons.Add("track number found as its own field");
        }

        // Artist - Track - Title (extra field but no track in the head)
        if (i == 0 && fields.Count == 3 && Regex.IsMatch(fields[1], @"^\d{1,3}$"))
        {
            // "Artist - 07 - Title" gives track 7 and fields "Artist" and "Title"; it needs
            // exactly three fields and no parsed head.
            pf.TrackRaw = fields[1];
            pf.TrackNumber = int.Parse(fields[1]);
            fields = new List<string> { fields[0], fields[2] };
            pf.Reasons.Add("Artist - Track - Title layout");
        }

        // brand code appended at the end: "Raw City - Gonna Be Mine RW"
        if (i == 0 && fields.Count >= 2)
        {
            // The code must be 2 to 4 capitals after a space and known to the registry, so "Raw
            // City - Gonna Be Mine RW" gives BrandCode "RW" and title "Gonna Be Mine".
            var tm = TrailingBrandCode.Match(fields[^1]);
            if (tm.Success && registry.FromPrefix(tm.Groups[1].Value) != null)
            {
                pf.BrandCode = tm.Groups[1].Value;
                fields[^1] = fields[^1][..tm.Index].TrimEnd();
                pf.Reasons.Add("brand code found at end of name");
            }
        }

        pf.RawFields = fields;
        if (fields.Count > 2) pf.ExtraDelimiters = true;

        ResolveBrand(pf, registry);
        pf.PrefixKey = pf.BrandCode.ToUpperInvariant();
        // Folders "Pop/SC" with disc "sc81" give "Pop/SC|SC81"; files without a disc id in the
        // same folders share "Pop/SC|".
        pf.GroupKey = (folders.Length > 0 ? string.Join("/", folders) : "") + "|" + (pf.DiscId != "" ? pf.DiscId.ToUpperInvariant() : "");
        return pf;
    }

    /// <summary>Try to read [disc][-track] [- brand]. Returns true if the head
    /// looked like disc/track identification rather than song title.</summary>
    private static bool TryParseHead(string head, ParsedFile pf)
    {
        // "REV 30" and "REV30" are the same disc written with the space either in
        // or out; one spelling everywhere beats forty spellings for one label
        head = Regex.Replace(head.Trim(), @"^([A-Za-z]{1,8})\s+(\d)", "$1$2");
        // "SC8125-07" splits into ["SC8125", "07"]; more than five segments, or any segment
        // fitting none of the token shapes, means the head is title text.
        var segments = Regex.Split(head, @"[-\s]+").Where(t => t.Length > 0).ToArray();
        if (segments.Length == 0 || segments.Length > 5) return false;
        foreach (var t in segments)
            if (!DiscToken.IsMatch(t) && !TrackToken.IsMatch(t) && !AlphaOnly.IsMatch(t)
                && !Regex.IsMatch(t, @"^(DISC|CD|VOL)\d*$", RegexOptions.IgnoreCase))
                return false;
        if (!segments.Any(t => t.Any(char.IsLetterOrDigit))) return false;

        // "SC8125" gives disc "SC8125" and brand code "SC", and "BCMusic" gives only a brand code;
        // an all-digit or one-letter segment is rejected.
        if (segments.Length == 1)
        {
            var t = segments[0];
            if (DiscToken.IsMatch(t) && t.Any(char.IsLetter))
            {
                pf.DiscId = t;
                pf.BrandCode = LeadingLetters(t);
                return true;
            }
            if (AlphaOnly.IsMatch(t) && t.Length >= 2)
            {
                pf.BrandCode = t; // "BCMusic - Raatos Antaa" style alias
                return true;
            }
            return false;
        }

        var last = segments[^1];
        // "WRX-83002": the last segment is a pure catalog number behind a label
        // code. It identifies the record, so it belongs in the brand AND discid.
        if (Regex.IsMatch(last, @"^\d{4,}$") && segments.Length == 2 && AlphaOnly.IsMatch(segments[0]))
        {
            pf.BrandCode = segments[0];
            pf.DiscId = segments[0] + "-" + last;
            pf.HeadIsCatalogNumber = true;
            return true;
        }
        // "SC-81-05" gives track "05" (number 5), disc "SC-81" and brand code "SC"; "ABC-05" has
        // no digit before the track, so it sets brand code "ABC" and no disc id.
        if (TrackToken.IsMatch(last))
        {
            pf.TrackRaw = last;
            // A letter-only track such as "A" has no leading digits, so parsing fails and
            // TrackNumber is left as it was.
            if (int.TryParse(new string(last.TakeWhile(char.IsDigit).ToArray()), out var n)) pf.TrackNumber = n;
            var discPart = string.Join("-", segments[..^1]);
            if (discPart.Any(char.IsDigit))
            {
                pf.DiscId = discPart;
                pf.BrandCode = LeadingLetters(discPart);
            }
            else pf.BrandCode = discPart;
            if (pf.BrandCode == "" && discPart != "") pf.BrandCode = LeadingLetters(discPart);
            return true;
        }
        return false;
    }

    /// <summary>
    /// "SC8125" gives "SC"; a value starting with a digit gives "".
    /// </summary>
    private static string LeadingLetters(string s) => new(s.TakeWhile(char.IsLetter).ToArray());

    private static void ResolveBrand(ParsedFile pf, BrandRegistry reg)
    {
        string? brand = null;
        // The registry code comes first, then the first folder; FromFolder returns any
        // non-container folder name as is, so the code-as-brand fallback applies only without
        // folders or when the first folder is a container.
        if (pf.BrandCode.Length > 0) brand = reg.FromPrefix(pf.BrandCode);
        if (brand == null && pf.Folders.Length > 0) brand = reg.FromFolder(pf.Folders[0]);
        // unknown label code: the code itself is the most honest brand we have
        if (brand == null && pf.BrandCode.Length >= 2)
        {
            brand = pf.BrandCode.ToUpperInvariant();
            pf.Penalize(5, "brand code not in registry (named after its code)");
            pf.BrandIsGuess = true;
        }
        if (brand == null) { pf.Brand = "Unknown"; pf.Penalize(10, "brand not identified"); }
        else pf.Brand = brand;
        // a brand that still looks like a bare code is a guess, registry-backed
        // or not, so the user must confirm it
        if (!pf.BrandIsGuess && BrandRegistry.IsCodeLike(pf.Brand)) pf.BrandIsGuess = true;
    }
}
