using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace HeadlinerLibrary.Engine;

/// <summary>Turns a list of files into a proposal of how they should be renamed and arranged.</summary>
public static class Planner
{
    public static List<PlanRow> Build(string sourceRoot, List<FileEntry> files, BrandRegistry reg, PlanOptions po, Progress? prog = null)
    {
        void Phase(string name, long total) { if (prog != null) { prog.Phase = name; prog.Done = 0; prog.Total = total; } }

        Phase("Reading names", files.Count);
        var parser = new FileNameParser();
        var parsed = new List<ParsedFile>(files.Count);
        foreach (var f in files) { parsed.Add(parser.Parse(f.Rel, reg)); if (prog != null) prog.Done++; }

        Phase("Deciding names", files.Count);
        new LibraryAnalyzer().Analyze(parsed);

        // What shape the folders take is decided per brand, across its whole library,
        // before a single folder name is written -- so folders can't be lettered one way
        // and numbered another depending on which files happened to be processed first.
        foreach (var kv in LayoutOptions.Compute(parsed, po.Layout)) po.ChosenLayouts[kv.Key] = kv.Value;

        var rows = new List<PlanRow>(files.Count);
        for (int i = 0; i < files.Count; i++)
            rows.Add(new PlanRow { Id = i, SourceRel = files[i].Rel, Size = files[i].Size, Modified = files[i].Modified, Parsed = parsed[i] });

        // Checksums only where a duplicate is plausible, then keep/variant among them.
        if (po.DetectDuplicates)
        {
            // Only rows whose size is shared by another row can be exact duplicates, so files with
            // a unique size are never hashed; an empty list hashes nothing.
            var candidates = rows.GroupBy(r => r.Size).Where(g => g.Count() > 1).SelectMany(g => g).ToList();
            Phase("Checking for exact duplicates", candidates.Count);
            long done = 0;
            Parallel.ForEach(candidates, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(2, Environment.ProcessorCount) }, r =>
            {
                // The cache key ties a checksum to path and size, so a file whose size changed
                // since it was cached gets hashed again.
                var key = r.SourceRel + "|" + r.Size;
                if (po.HashCache.TryGetValue(key, out var h)) r.Hash = h;
                else
                {
                    // A file that can't be read keeps a null hash and so takes no part in the
                    // keep/variant step below.
                    try { r.Hash = Scanner.Sha256(Path.Combine(sourceRoot, r.SourceRel)); po.HashCache[key] = r.Hash; }
                    catch { r.Note = "could not read file for checksum"; }
                }
                // Done is set from the shared counter because several threads finish rows at once;
                // incrementing prog.Done directly would lose counts.
                if (prog != null) prog.Done = Interlocked.Increment(ref done);
            });
        }

        Phase("Choosing which copy stays", rows.Count);
        var dupOf = new Dictionary<PlanRow, PlanRow>(); // loser → keeper
        foreach (var g in rows.Where(r => r.Hash != null).GroupBy(r => r.Hash!).Where(g => g.Count() > 1))
        {
            // Ties are broken down to an ordinal path comparison so the same set of files always
            // picks the same keeper.
            var keeper = g.OrderByDescending(r => KeeperScore(r, reg)).ThenByDescending(r => r.Confidence)
                          .ThenBy(r => r.SourceRel.Length).ThenBy(r => r.SourceRel, StringComparer.Ordinal).First();
            foreach (var r in g) if (!ReferenceEquals(r, keeper)) dupOf[r] = keeper;
        }

        // Songs without a disc id get one made from the brand's initials and a running number.
        if (po.NumberUnnumbered)
        {
            // Numbering follows a case-insensitive path order within each brand, so for brand
            // "Sunfly Hits" the initials are "SH" and ids run SH-0001, SH-0002 in that order.
            foreach (var grp in rows.Where(r => r.Parsed.Kind == FileKind.Song && r.Parsed.DiscId == "").GroupBy(r => r.Parsed.Brand))
            {
                var words = grp.Key.Split(new[] { ' ', '-', '_' }, StringSplitOptions.RemoveEmptyEntries);
                // A one-word brand uses its own letters rather than one initial, so "Zoom" gives
                // "ZOOM"; the result is capped at four characters.
                var letters = new string((words.Length > 1 ? new string(words.Select(w => w[0]).ToArray()) : grp.Key)
                    .Where(char.IsLetterOrDigit).Take(4).ToArray()).ToUpperInvariant();
                if (letters == "") letters = "UNK";
                int n = 0;
                foreach (var r in grp.OrderBy(r => r.SourceRel, StringComparer.OrdinalIgnoreCase))
                {
                    r.Parsed.DiscId = $"{letters}-{++n:0000}";
                    r.Note = "disc id invented";
                }
            }
        }

        // Verdicts. A move or review row keeps an earlier note (invented disc id, unreadable file)
        // ahead of its parse reasons.
        foreach (var r in rows)
        {
            var p = r.Parsed;
            string proposed = p.Kind == FileKind.Song
                ? LibraryAnalyzer.ProposedPath(p, po.Naming, po.ChosenLayouts.GetValueOrDefault(p.Brand))
                : "_Other/" + r.SourceRel;
            // Non-song files are settled here, before the duplicate check, so a non-song never
            // becomes a duplicate or review row.
            if (p.Kind != FileKind.Song) { r.Action = PlanAction.Other; r.DestRel = "_Other/" + r.SourceRel; r.Note = "not a karaoke song file"; continue; }

            if (dupOf.TryGetValue(r, out var keep))
            {
                r.Action = PlanAction.Duplicate;
                r.KeeperRel = keep.SourceRel;
                // A duplicate whose name is unclear keeps its original path under _Duplicates
                // rather than a guessed name.
                r.DestRel = "_Duplicates/" + (p.Confidence >= po.MinConfidence ? proposed : r.SourceRel);
                r.Note = "identical to " + keep.SourceRel;
            }
            else if (p.Confidence < po.MinConfidence)
            {
                r.Action = PlanAction.NeedsReview;
                r.DestRel = "_Needs Review/" + r.SourceRel;
                r.Note = string.Join("; ", p.Reasons.Prepend(r.Note).Where(n => n != ""));
            }
            else
            {
                r.Action = PlanAction.Move;
                r.DestRel = proposed;
                r.Note = string.Join("; ", p.Reasons.Prepend(r.Note).Where(n => n != ""));
            }
        }

        // Two different recordings can share a name -- keep both, but never overwrite.
        Phase("Resolving name clashes", rows.Count);
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Plain moves claim names first, so a clash pushes a duplicate, review or other row onto
        // an alt name before it does a clean move; ordinal order keeps the result repeatable.
        foreach (var r in rows.OrderBy(r => r.Action != PlanAction.Move ? 1 : 0).ThenBy(r => r.SourceRel, StringComparer.Ordinal))
        {
            var d = r.DestRel;
            if (!taken.Add(d))
            {
                // Add the suffix before the extension, keeping it readable (taken vs taken (alt 2).kar).
                int dot = d.LastIndexOf('.'), slash = d.LastIndexOf('/');
                var stem = dot > slash ? d[..dot] : d;
                var ext  = dot > slash ? d[dot..] : "";
                int n = 2; string c;
                // Counting goes up until a free name is found, e.g. "Song.kar" then "Song (alt
                // 2).kar", then "Song (alt 3).kar".
                do { c = $"{stem} (alt {n++}){ext}"; } while (!taken.Add(c));
                r.DestRel = c;
                // Only a plain move is relabelled; a duplicate or review row keeps its action and
                // just gets the new name.
                if (r.Action == PlanAction.Move) { r.Action = PlanAction.Variant; r.Note = "same name as a different recording; kept both. " + r.Note; }
            }
        }
        return rows;
    }

    /// <summary>Which of two files is more likely to be the one that's meant to stay.</summary>
    private static int KeeperScore(PlanRow r, BrandRegistry reg)
    {
        int s = 0;
        var top = r.SourceRel.Split('/')[0];
        // A file whose top folder already maps to its own brand scores 2, outweighing the single
        // point for high confidence.
        if (r.Parsed.Kind == FileKind.Song && reg.FromFolder(top) == r.Parsed.Brand) s += 2; // already where it belongs
        if (r.Parsed.Confidence >= 85) s++;
        return s;
    }

    public static Dictionary<string, int> Counts(List<PlanRow> rows) =>
        rows.GroupBy(r => r.Action.ToString()).ToDictionary(g => g.Key, g => g.Count());
}
