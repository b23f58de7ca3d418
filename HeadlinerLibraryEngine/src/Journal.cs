using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace HeadlinerLibrary.Engine;

/// <summary>What the last run did, so it can be put back exactly.</summary>
public sealed class JournalEntry
{
    public string Mode { get; set; } = "copy"; // "copy" or "move"
    public string Src { get; set; } = "";
    public string Dest { get; set; } = "";
    public long Size { get; set; }
    public string? Hash { get; set; }
}

public sealed class ApplyResult
{
    public int Done, Skipped, Failed;
    public List<string> Errors = new();
}

public static class Executor
{
    /// <summary>Copies (or moves) the files, recording each step so it can be reversed.</summary>
    public static ApplyResult Apply(string sourceRoot, string destRoot, List<PlanRow> rows, string mode, bool verifyHash,
                                    string journalPath, Progress? prog = null, Func<PlanRow, bool>? include = null)
    {
        var result = new ApplyResult();
        Directory.CreateDirectory(destRoot);
        var work = rows.Where(r => include is null || include(r)).ToList();
        if (prog != null) { prog.Phase = mode == "move" ? "Moving files" : "Copying files"; prog.Done = 0; prog.Total = work.Count; }

        // The journal is appended to and flushed after every line, so entries written before a
        // crash are still there for Undo.
        using var j = new StreamWriter(journalPath, append: true, new System.Text.UTF8Encoding(false)) { AutoFlush = true };
        foreach (var r in work)
        {
            if (prog != null) prog.Message = r.DestRel;
            var src = Path.Combine(sourceRoot, r.SourceRel);
            var dst = Path.Combine(destRoot, r.DestRel.Replace('/', Path.DirectorySeparatorChar));
            try
            {
                // A missing source is counted as a failure and an existing destination as a skip;
                // neither is overwritten or journalled.
                if (!File.Exists(src)) { result.Failed++; result.Errors.Add("missing source: " + r.SourceRel); continue; }
                if (File.Exists(dst)) { result.Skipped++; result.Errors.Add("destination already exists, left alone: " + r.DestRel); continue; }
                Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
                if (mode == "move") File.Move(src, dst); else File.Copy(src, dst, overwrite: false);

                long sz = new FileInfo(dst).Length;
                // A size or checksum mismatch throws after the file is in place, so that row gets
                // no journal entry and Undo will not touch it.
                if (sz != r.Size) throw new IOException($"size mismatch after {mode} ({sz} vs {r.Size})");
                if (verifyHash && r.Hash != null && Scanner.Sha256(dst) != r.Hash) throw new IOException("checksum mismatch after " + mode);

                // Only rows that got through every check are journalled, in the order they were
                // done.
                j.WriteLine(JsonSerializer.Serialize(new JournalEntry { Mode = mode, Src = r.SourceRel, Dest = r.DestRel, Size = r.Size, Hash = r.Hash }));
                result.Done++;
            }
            catch (Exception ex) { result.Failed++; result.Errors.Add(r.SourceRel + ": " + ex.Message); }
            finally { if (prog != null) prog.Done++; }
        }
        return result;
    }

    /// <summary>Reverses a previous run using its journal.</summary>
    public static ApplyResult Undo(string sourceRoot, string destRoot, string journalPath, Progress? prog = null)
    {
        var result = new ApplyResult();
        if (!File.Exists(journalPath)) { result.Errors.Add("no journal found"); return result; }
        var entries = File.ReadAllLines(journalPath).Where(l => l.Trim().Length > 0)
                          .Select(l => JsonSerializer.Deserialize<JournalEntry>(l)!).Reverse().ToList();
        if (prog != null) { prog.Phase = "Undoing"; prog.Done = 0; prog.Total = entries.Count; }

        foreach (var e in entries)
        {
            var src = Path.Combine(sourceRoot, e.Src);
            var dst = Path.Combine(destRoot, e.Dest.Replace('/', Path.DirectorySeparatorChar));
            try
            {
                // A destination that no longer exists is skipped without an error.
                if (!File.Exists(dst)) { result.Skipped++; continue; } // already gone
                // Safety: only touch it if it still looks like what we put there.
                if (new FileInfo(dst).Length != e.Size) { result.Skipped++; result.Errors.Add("changed since the run, left alone: " + e.Dest); continue; }
                if (e.Mode == "move")
                {
                    // A moved file is never put back over something that now sits at its original
                    // path.
                    if (File.Exists(src)) { result.Skipped++; result.Errors.Add("original location is occupied, left alone: " + e.Src); continue; }
                    Directory.CreateDirectory(Path.GetDirectoryName(src)!);
                    File.Move(dst, src);
                }
                else
                {
                    File.Delete(dst); // the original was copied, never touched
                }
                result.Done++;
            }
            catch (Exception ex) { result.Failed++; result.Errors.Add(e.Dest + ": " + ex.Message); }
            finally { if (prog != null) prog.Done++; }
        }

        // Folders left empty by the undo are removed, deepest first; only those the run's files
        // went into, so empty folders that were there before the run stay.
        PruneEmpty(destRoot, entries.Select(e => Path.Combine(destRoot, e.Dest.Replace('/', Path.DirectorySeparatorChar))));
        // Keep a copy of the journal rather than deleting it, just in case. After a failure it
        // stays in place, so Undo can be tried again for the entries that failed.
        if (result.Failed == 0)
            File.Move(journalPath, journalPath + ".undone-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
        return result;
    }

    private static void PruneEmpty(string root, IEnumerable<string> files)
    {
        if (!Directory.Exists(root)) return;
        // The folders of the given files and their parents, up to but not including the root.
        var top = Path.TrimEndingDirectorySeparator(root).Length;
        var dirs = new HashSet<string>();
        foreach (var f in files)
            for (var d = Path.GetDirectoryName(f); d != null && d.Length > top && dirs.Add(d); d = Path.GetDirectoryName(d)) { }
        // Longer paths are handled first so a child folder is deleted before its parent is checked
        // for emptiness.
        foreach (var d in dirs.OrderByDescending(x => x.Length))
        {
            if (Directory.Exists(d) && !Directory.EnumerateFileSystemEntries(d).Any())
            {
                try { Directory.Delete(d); } catch { /* keep folders we can't remove */ }
            }
        }
    }
}
