using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace HeadlinerLibrary.Engine;

/// <summary>
/// Settles which part of a song's file name is the artist and which is the title.
///
/// Evidence, in the order it is used:
///   1. a clear majority of role votes among the songs of the same disc group
///   2. how often each name appears elsewhere in the library as artist or as title
///   3. a name typed in "Last, First" form
///   4. a mixed majority on the same disc group
///   5. a majority across a brand-code prefix
/// With none of these, Artist - Title is assumed.
/// </summary>
public sealed class LibraryAnalyzer
{
    // ------------------------------------------------------------------ stats

    public sealed class Stats
    {
        public int Songs;
        public int GroupsDecidedTitleFirst;
        public int GroupsDecidedArtistFirst;
        public int FilesReordered;
    }

    public Stats Analyze(List<ParsedFile> files)
    {
        var st = new Stats();
        var songs = files.Where(f => f.Kind == FileKind.Song).ToList();
        st.Songs = songs.Count;

        // How often each raw field appears as one of the first two fields of a song.
        var count = new Dictionary<string, int>();
        void Bump(string field)
        {
            var key = Text.Key(field);
            if (key.Length == 0) return;
            count[key] = count.GetValueOrDefault(key) + 1;
        }
        foreach (var f in songs)
            foreach (var field in f.RawFields.Take(2))
                Bump(field);

        // Role vote per file: the field that appears more often elsewhere is
        // taken as the artist. A positive vote means artist first, a negative
        // one title first.
        var roleVote = new Dictionary<ParsedFile, int>();
        foreach (var f in songs)
        {
            if (f.RawFields.Count != 2) { roleVote[f] = 0; continue; }
            var a = f.RawFields[0];
            var b = f.RawFields[1];
            var ka = Text.Key(a);
            var kb = Text.Key(b);
            // Each count includes this file's own occurrence, so subtracting one leaves how often
            // the name appears in other songs only.
            var ca = count.GetValueOrDefault(ka) - 1;
            var cb = count.GetValueOrDefault(kb) - 1;
            // Add-one smoothing keeps the ratio finite when either name appears nowhere else.
            // Example: ca 4, cb 0 gives 5/1 = 5, a +1 vote.
            var ratio = (ca + 1.0) / (cb + 1.0);

            int v = 0;
            // A strong ratio alone is not enough; the favoured name must also appear at least
            // twice elsewhere, and four times with a tenfold ratio for a double vote.
            if (ratio >= 3 && ca >= 2)
                v = ratio >= 10 && ca >= 4 ? +2 : +1;
            else if (ratio <= 1.0 / 3 && cb >= 2)
                v = ratio <= 0.1 && cb >= 4 ? -2 : -1;
            else
            {
                // Counts too thin: a name in "Last, First" form marks the artist.
                var ia = Text.LooksInverted(a);
                var ib = Text.LooksInverted(b);
                // The cue only counts when exactly one field looks inverted; both or neither leave
                // the vote at zero.
                if (ia != ib) v = ia ? +1 : -1;
            }
            roleVote[f] = v;
        }

        // Tally the votes per disc group and per brand-code prefix.
        var groupRole = new Dictionary<string, (int A, int B)>();
        var prefixRole = new Dictionary<string, (int A, int B)>();
        foreach (var f in songs)
        {
            var v = roleVote[f];
            // Zero votes carry no evidence and are left out of both tallies, so a group's vote
            // count can be lower than its song count.
            if (v == 0) continue;
            var gr = groupRole.GetValueOrDefault(f.GroupKey);
            var pr = prefixRole.GetValueOrDefault(f.PrefixKey);
            if (v > 0) { gr.A++; pr.A++; }
            else { gr.B++; pr.B++; }
            groupRole[f.GroupKey] = gr;
            prefixRole[f.PrefixKey] = pr;
        }

        // Decide a disc group with at least 3 votes: a 70% share sets its
        // order, an 85% share makes that order decisive. Thin or mixed groups
        // fall through to the single-file role and cue evidence below.
        var groupDecision = new Dictionary<string, (bool TitleFirst, bool Decided)>();
        // Groups with fewer than three votes get no entry at all, so they are treated in Resolve
        // as if the disc were unknown.
        foreach (var ((gk, (a, b)), n) in groupRole
            .Select(kv => (kv, kv.Value.A + kv.Value.B))
            .Where(t => t.Item2 >= 3))
        {
            // share is the fraction of title-first votes. Example: 6 of 7 votes title-first gives
            // 0.857, title first and decisive.
            var share = b / (double)n;
            // Shares strictly between 0.3 and 0.7 leave the group undecided and absent from the
            // dictionary.
            if (share >= 0.7)       groupDecision[gk] = (true, share >= 0.85);
            else if (share <= 0.3)  groupDecision[gk] = (false, share <= 0.15);
        }
        foreach (var (gk, g) in groupDecision)
            if (g.TitleFirst) st.GroupsDecidedTitleFirst++; else st.GroupsDecidedArtistFirst++;

        // Brand-code level, across disc groups.
        var prefixDecision = new Dictionary<string, bool>();
        foreach (var (pk, (a, b)) in prefixRole)
        {
            var n = a + b;
            // An empty prefix is skipped so files without a brand code are never pooled into one
            // shared decision.
            if (n < 10 || pk == "") continue;
            var share = b / (double)n;
            if (share >= 0.8)       prefixDecision[pk] = true;
            if (share <= 0.2)       prefixDecision[pk] = false;
        }

        // On decisively ordered discs, count how often each name is the artist
        // and how often the title.
        var asArtist = new Dictionary<string, int>();
        var asTitle = new Dictionary<string, int>();
        foreach (var f in songs)
        {
            if (f.RawFields.Count != 2) continue;
            // Only decisive groups feed the name statistics, so a mixed disc never teaches which
            // names are artists.
            if (!(groupDecision.TryGetValue(f.GroupKey, out var d) && d.Decided))
                continue;
            var artistRaw = d.TitleFirst ? f.RawFields[1] : f.RawFields[0];
            var titleRaw  = d.TitleFirst ? f.RawFields[0] : f.RawFields[1];
            var a = Text.Key(artistRaw);
            var t = Text.Key(titleRaw);
            asArtist[a] = asArtist.GetValueOrDefault(a) + 1;
            asTitle[t]  = asTitle.GetValueOrDefault(t) + 1;
        }

        // Is the first field of this file known elsewhere mostly as an artist
        // and the second mostly as a title, or the other way round?
        var roleEvidence = new Dictionary<ParsedFile, int>();
        foreach (var f in songs)
        {
            roleEvidence[f] = 0;
            if (f.RawFields.Count != 2) continue;
            var a = Text.Key(f.RawFields[0]);
            var b = Text.Key(f.RawFields[1]);
            // Log of the smoothed artist-to-title ratio; a name never seen gives log(1) = 0.
            var la = Math.Log((asArtist.GetValueOrDefault(a) + 1.0) / (asTitle.GetValueOrDefault(a) + 1.0));
            var lb = Math.Log((asArtist.GetValueOrDefault(b) + 1.0) / (asTitle.GetValueOrDefault(b) + 1.0));
            var tot = asArtist.GetValueOrDefault(a) + asTitle.GetValueOrDefault(a)
                    + asArtist.GetValueOrDefault(b) + asTitle.GetValueOrDefault(b);
            var diff = la - lb;
            // A gap of 2 in logs means one name leans about e^2, roughly 7.4 times, further toward
            // artist than the other. Example: a seen 6 times as artist, b never, gives log 7 =
            // 1.95, just short.
            if (tot >= 3 && diff >= 2)      roleEvidence[f] = +2;
            else if (tot >= 3 && diff <= -2) roleEvidence[f] = -2;
        }

        // Name-form cues of the person naming the file (a typed "Last, First").
        var cue = new Dictionary<ParsedFile, int>();
        foreach (var f in songs)
        {
            int c = 0;
            if (f.RawFields.Count == 2)
            {
                var ia = Text.LooksInverted(f.RawFields[0]);
                var ib = Text.LooksInverted(f.RawFields[1]);
                if (ia && !ib) c = 1;
                else if (ib && !ia) c = -1;
            }
            cue[f] = c;
        }

        foreach (var f in songs)
            Resolve(f, roleEvidence[f], cue[f], groupDecision, prefixDecision, st);
        return st;
    }

    // ------------------------------------------------------------------ per file

    private static void Resolve(ParsedFile f, int roleVote, int cue,
        Dictionary<string, (bool TitleFirst, bool Decided)> groups,
        Dictionary<string, bool> prefixes, Stats stats)
    {
        var parts = f.RawFields;
        if (parts.Count == 0)
        {
            // Returns before Finish, so files with no fields get only this penalty.
            f.Penalize(60, "no artist/title text found");
            return;
        }
        if (parts.Count == 1)
        {
            // With one field it is taken as the title and the artist stays unset.
            f.Title = f.TitleRaw = parts[0];
            f.Penalize(40, "only one text field, artist missing");
            Finish(f);
            return;
        }

        bool titleFirst;
        string decidedBy;
        var found = groups.TryGetValue(f.GroupKey, out var grp);

        // A decisive disc overrides every single-file signal; an undecided entry is only consulted
        // after role evidence and the name cue.
        if (found && grp.Decided)
        {
            titleFirst = grp.TitleFirst;
            decidedBy = "disc vote";
        }
        // Without a decisive disc, how the names appear elsewhere comes first,
        // then the name form, then a mixed disc majority, then the brand code.
        else if (roleVote != 0)
        {
            titleFirst = roleVote < 0;
            decidedBy = "role evidence";
            if (found)
                f.Reasons.Add("disc is mixed; decided from how these names appear elsewhere");
        }
        else if (cue != 0)
        {
            titleFirst = cue < 0;
            decidedBy = "name-form cue";
            if (found)
                f.Reasons.Add("disc is mixed; decided from Last, First form");
        }
        else if (found)
        {
            titleFirst = grp.TitleFirst;
            decidedBy = "disc vote";
        }
        else if (prefixes.TryGetValue(f.PrefixKey, out var px))
        {
            titleFirst = px;
            decidedBy = "brand-code vote";
        }
        else
        {
            titleFirst = false;
            decidedBy = "default";
            f.Penalize(5, "no order evidence nearby, assumed Artist - Title");
        }
        if (decidedBy == "disc vote" && titleFirst)
            f.Reasons.Add("disc uses Title - Artist");
        // A file whose own role evidence points the other way from its disc's decision is flagged
        // but still follows the disc.
        if (roleVote != 0 && (roleVote > 0) == titleFirst && decidedBy == "disc vote")
            f.Penalize(20, "this file looks reversed compared with its disc");

        f.TitleFirst = titleFirst;
        if (titleFirst) stats.FilesReordered++;

        var leading = parts[0];
        // Extra fields are rejoined with " - " into the second part, so only the first dash splits
        // leading from rest.
        var rest = parts.Count == 2 ? parts[1] : string.Join(" - ", parts.Skip(1));
        if (parts.Count > 2)
            f.Penalize(15, "more than two fields; a title or artist may contain ' - '");

        var artistRaw = titleFirst ? rest : leading;
        var titleRaw  = titleFirst ? leading : rest;

        // Markers are stripped from each name separately, after the order is decided.
        artistRaw = Text.StripMarkers(artistRaw, f.Markers);
        titleRaw  = Text.StripMarkers(titleRaw, f.Markers);

        f.ArtistRaw = artistRaw;
        f.TitleRaw  = titleRaw;
        f.Artist    = Text.UninvertArtist(artistRaw);
        f.Title     = Text.MoveArticleFront(titleRaw);
        Finish(f);
    }

    private static void Finish(ParsedFile f)
    {
        if (f.DiscId == "" && !f.HeadIsCatalogNumber)
            f.Penalize(15, "no disc or catalog id");
        else if (f.TrackRaw == "" && !f.HeadIsCatalogNumber)
            f.Penalize(5, "no track number");

        // Only files with at least two fields are penalised for an empty artist; single-field
        // files already carry the missing-artist penalty.
        if (string.IsNullOrWhiteSpace(f.Artist) && HasTwoOrMoreFields(f))
            f.Penalize(50, "empty artist");
        if (string.IsNullOrWhiteSpace(f.Title))
            f.Penalize(50, "empty title");
    }

    private static bool HasTwoOrMoreFields(ParsedFile f) => f.RawFields.Count >= 2;

    // Equal-width number bands of disc numbers ("2000", "2001", ... -> "2000-2499"
    // for a size of 500).
    public static string RangeLabel(string disc, int size)
    {
        // Group 1 takes only leading letters; any non-digits after them are skipped before the
        // number.
        var m = Regex.Match(disc, @"^([A-Za-z]*)[^0-9]*(\d+)");
        if (!m.Success || size <= 0) return "";
        if (!long.TryParse(m.Groups[2].Value, out var n)) return "";
        // Integer division floors to the band start. Example: 2317 with size 500 gives 2000, label
        // "2000-2499".
        var lo = n / size * size;
        var pre = m.Groups[1].Value.ToUpperInvariant();
        // Padding to the parsed width keeps leading zeros, so "0042" with size 100 gives
        // "0000-0099".
        int padLen = m.Groups[2].Value.Length;
        return (pre.Length > 0 ? pre + " " : "")
            + lo.ToString().PadLeft(padLen, '0')
            + "-" + (lo + size - 1).ToString().PadLeft(padLen, '0');
    }

    // ------------------------------------------------------------------ paths

    public static string ProposedPath(ParsedFile f, NamingOptions o, BrandLayout layout = null)
    {
        if (f.Kind != FileKind.Song)
            return "_Other/" + f.FileName;

        // Brand "Unknown" is renamed so it sorts apart from real brand folders.
        var brand = Text.SafeName(f.Brand == "Unknown" ? "_Unknown Brand" : f.Brand);
        var issue = f.DiscId.ToUpperInvariant();

        string brandFolder = f.BrandIsGuess ? "_Unidentified Brands" : brand;
        // Guessed brands and files without a disc id get no subfolders below the brand folder.
        if (issue != "" && !f.BrandIsGuess)
        {
            layout ??= new BrandLayout(true, 0);
            // Checked before the other layouts, so an existing brand folder tree wins whenever
            // KeepFolders is set.
            if (layout.KeepFolders && f.Folders.Length >= 2 && f.Folders[0].Equals(f.Brand, StringComparison.OrdinalIgnoreCase))
            {
                // The file already sits under a folder named after its brand:
                // its own subfolders are kept as they are.
                foreach (var mid in f.Folders.Skip(1))
                    brandFolder += "/" + Text.SafeName(mid);
            }
            else if (layout.KeepFolders)
            {
                var fm = Regex.Match(issue, @"^([A-Za-z]*)(\d{4})$");
                if (fm.Success)
                {
                    var num = int.Parse(fm.Groups[2].Value);
                    var pre = fm.Groups[1].Value.ToUpperInvariant();
                    // Example: "SC1234" gives "SC 1000 Series" then "1200's".
                    brandFolder += "/" + Text.SafeName($"{pre} {num / 1000 * 1000} Series");
                    brandFolder += "/" + Text.SafeName($"{num / 100 * 100}'s");
                }
            }
            else if (layout.Buckets != null)
            {
                if (layout.Buckets.TryGetValue(issue, out var bucket))
                    brandFolder += "/" + Text.SafeName(bucket);
            }
            else if (layout.RangeSize > 0)
            {
                var range = RangeLabel(issue, layout.RangeSize);
                if (range != "") brandFolder += "/" + Text.SafeName(range);
            }
            if (layout.DiscFolders) brandFolder += "/" + Text.SafeName(issue);
        }


        string file;
        if (issue != "")
        {
            string trackLabel;
            // Purely numeric tracks under 100 are zero-padded to two digits; anything else keeps
            // its text in upper case.
            if (f.TrackRaw != "" && f.TrackNumber.HasValue && f.TrackRaw.All(char.IsDigit) && f.TrackNumber < 100)
                trackLabel = f.TrackNumber.Value.ToString("00");
            else
                trackLabel = f.TrackRaw != "" ? f.TrackRaw.ToUpperInvariant() : "";
            if (trackLabel == "" && o.AddMissingTrack) trackLabel = "01";
            file = issue + (trackLabel != "" ? "-" + trackLabel : "");
        }
        else
            file = brand;

        var artistCredit = o.ArtistStyle == ArtistStyle.FirstLast ? f.Artist : f.ArtistRaw;
        var titleCredit = f.Title
            + (f.Markers.Count > 0 ? " " + string.Join(" ", f.Markers) : "");

        // With no artist the stem is the title alone, without a separator.
        string stem = string.IsNullOrWhiteSpace(artistCredit)
            ? titleCredit
            : o.TitleFirst ? titleCredit + " - " + artistCredit
                           : artistCredit + " - " + titleCredit;

        var ext = f.Format switch { "none" or "" => "", _ => "." + f.Format };
        if (f.KmhWrapped) ext += ".kmh";

        return brandFolder + "/" + Text.SafeName(file + " - " + stem) + ext;
    }
}
