/*
 * Holds what the web page shows about the library organizer: the current plan rows and their
 * options, the source and destination folders, and the status text, with one lock guarding the
 * shared parts. Plan, apply and undo each go through Begin, which allows one step at a time and
 * runs it on a pool thread. The HTTP side meanwhile polls Snapshot, Rows and Variants for
 * read-only views. A plan must be built before Apply, which writes a run file before anything
 * moves and hands a journal path to the executor; Undo reads that journal and removes the run file
 * once the journal is gone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using HeadlinerLibrary.Engine;

namespace HeadlinerLibrary.Server;

/// <summary>Everything the web page shows, shared by the HTTP thread and the worker thread.</summary>
public sealed class AppState
{
    /// <summary>
    /// Written by the worker and read by Snapshot, which passes its phase, done, total and message
    /// on to the page.
    /// </summary>
    public readonly Progress Prog = new();
    /// <summary>
    /// Guards the swap of _rows, _po, _source and _version, and the _busy flag.
    /// </summary>
    private readonly object _lock = new();

    private List<PlanRow> _rows = new();
    /// <summary>
    /// Stays null until the first plan finishes, and Snapshot lists no brands until then.
    /// </summary>
    private PlanOptions _po;
    private string _source = "", _dest = "";
    public BrandRegistry Registry;
    public LicenseState License;
    private readonly string _logDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Headliner Library Manager");

    /// <summary>
    /// Whether this file exists decides Snapshot's canUndo, whether StartApply refuses a new run,
    /// and whether StartUndo deletes the run file.
    /// </summary>
    private string _journal => Path.Combine(_logDir, "journal.jsonl");
    private string _runInfo => Path.Combine(_logDir, "run.json");
    public string DataDir => _logDir;
    private bool _busy;
    private string _error = "";
    private string _lastResult = "";
    /// <summary>
    /// Bumped once for each finished plan, so the page can tell a new plan from the old one even
    /// when the counts match.
    /// </summary>
    private int _version;
    /// <summary>
    /// The same dictionary is handed to every plan build for the life of the process.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> _hashCache = new();

    public AppState()
    {
        // If a previous run is still journaled (crash, power loss), surface it so the user can undo.
        try
        {
            Directory.CreateDirectory(_logDir);
            // Source and destination are restored only when both files exist. A missing key or bad
            // JSON throws into the catch below and leaves them blank.
            if (File.Exists(_runInfo) && File.Exists(_journal))
            {
                var info = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_runInfo));
                _source = info["source"];
                _dest = info["dest"];
                _lastResult = "A previous run is still on record. You can undo it.";
            }
        }
        catch { /* ignore */ }
    }

    // ---- snapshots ----------------------------------------------------------------------

    public object Snapshot()
    {
        // Everything is read under one lock, so the counts, brands and status all describe the
        // same plan.
        lock (_lock)
        {
            var songs = _rows.Where(r => r.Parsed.Kind == FileKind.Song).ToList();
            // Counts are keyed by action name, e.g. {"Move": 812, "Duplicate": 40}.
            var byCat = _rows.GroupBy(r => r.Action.ToString()).ToDictionary(g => g.Key, g => g.Count());
            // Brands come only from song rows, largest first. Layout and mode stay blank unless
            // the brand has a chosen layout or an override, and sample is the destination of the
            // brand's first Move row.
            var brands = _po == null ? new List<object>() : songs.GroupBy(r => r.Brand)
                .OrderByDescending(g => g.Count()).Select(g =>
                    (object)new
                    {
                        code = g.Key, count = g.Count(),
                        layout = _po.ChosenLayouts.TryGetValue(g.Key, out var l) ? l.Describe() : "",
                        sample = g.Where(r => r.Action == PlanAction.Move).Select(r => r.DestRel).FirstOrDefault() ?? "",
                        mode = _po.Layout.Overrides.TryGetValue(g.Key, out var m) ? m.ToString() : "",
                    }).ToList();
            // Only brands the parser guessed are counted here. The page gets the 40 largest
            // groups, while unknownAll and unknownFiles count every group.
            var unknown = songs.Where(r => r.Parsed.BrandIsGuess).GroupBy(r => r.Brand)
                .OrderByDescending(g => g.Count()).ToList();

            return new
            {
                unknown = unknown.Take(40).Select(g => new { code = g.Key, count = g.Count(), example = g.First().SourceRel }).ToList(),
                unknownAll = unknown.Count,
                unknownFiles = unknown.Sum(g => g.Count()),
                brandNames = LoadBrandNames(),
                phase = Prog.Phase, done = Prog.Done, total = Prog.Total, message = Prog.Message,
                busy = _busy, error = _error, result = _lastResult, version = _version,
                license = License.Status(""),
                logDir = _logDir,
                hasPlan = _rows.Count > 0 || File.Exists(_journal),
                source = _source, dest = _dest,
                totalRows = _rows.Count,
                counts = byCat,
                brands,
                canUndo = File.Exists(_journal),
            };
        }
    }

    // ---- commands -----------------------------------------------------------------------

    public void StartPlan(PlanRequest r)
    {
        // StartPlan returns at once, and a failure inside shows up later as the snapshot's error
        // text.
        Begin(() =>
        {
            if (!Directory.Exists(r.Source))
                throw new DirectoryNotFoundException(r.Source);
            // Progress is reset before scanning so the page doesn't keep the previous step's
            // counts.
            Prog.Phase = "Scanning folders"; Prog.Done = 0; Prog.Total = 0;
            var entries = Scanner.Scan(r.Source, Prog);

            // Overrides that are empty, "Auto" or not a LayoutMode name (matched case-sensitively)
            // are dropped, so those brands follow the general mode.
            var overrides = new Dictionary<string, LayoutMode>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in r.Overrides)
                if (kv.Value != "" && kv.Value != "Auto" && Enum.TryParse<LayoutMode>(kv.Value, out var m))
                    overrides[kv.Key] = m;

            // A Mode string that isn't a LayoutMode name falls back to Auto.
            PlanOptions po = new()
            {
                NumberUnnumbered = r.NumberUnnumbered,
                MinConfidence = r.MinConfidence,
                Naming = new NamingOptions { TitleFirst = r.TitleFirst, AddMissingTrack = r.AddMissingTrack,
                    ArtistStyle = r.ArtistFirstLast ? ArtistStyle.FirstLast : ArtistStyle.KeepAsFound },
                Layout = new LayoutOptions { Mode = Enum.TryParse<LayoutMode>(r.Mode, out var lm) ? lm : LayoutMode.Auto,
                    RangeSize = r.RangeSize, Overrides = overrides },
                HashCache = _hashCache,
            };

            // Saved brand names are read again here, so names saved since the last plan reach this
            // build.
            var built = Planner.Build(r.Source, entries, Registry.With(LoadBrandNames()), po, Prog);

            lock (_lock)
            {
                // The rows, options, source and version are swapped together so Snapshot never pairs
                // new rows with old options, and a plan that fails leaves its rows with their own
                // source. The version bump lets the page see that the plan changed.
                _rows = built; _po = po; _source = r.Source; _version++;
            }
            _lastResult = "Plan ready. Nothing has been changed on disk.";
        });
    }

    private string NamesFile => Path.Combine(_logDir, "brand-names.json");

    public Dictionary<string, string> LoadBrandNames()
    {
        // A missing file, unreadable JSON or a JSON null all give an empty map, so callers never
        // get null.
        try { return File.Exists(NamesFile) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(NamesFile)) ?? new() : new(); }
        catch { return new(); }
    }

    public void SaveBrandName(string code, string name)
    {
        // Codes are stored trimmed and upper-case, so " abc " and "ABC" name the same entry.
        code = code.Trim().ToUpperInvariant();
        // Codes must be 1 to 40 characters and names at most 80. Neither may hold control
        // characters or the characters listed in the message below.
        if (code.Length is < 1 or > 40 || code.Any(c => char.IsControl(c) || "\"*/:<>?\\|".IndexOf(c) >= 0))
            throw new ArgumentException("That code can't be named.");
        name = name.Trim();
        if (name.Length > 80 || name.Any(c => char.IsControl(c) || "\"*/:<>?\\|".IndexOf(c) >= 0))
            throw new ArgumentException("Brand names can't contain / \\ : * ? \" < > |");
        var names = LoadBrandNames();
        // An empty name removes the code's entry instead of saving a blank name.
        if (name == "") names.Remove(code); else names[code] = name;
        Directory.CreateDirectory(_logDir);
        // The whole map is rewritten on every save.
        File.WriteAllText(NamesFile, JsonSerializer.Serialize(names, new JsonSerializerOptions { WriteIndented = true }));
    }

    public void StartApply(ApplyRequest a)
    {
        Begin(() =>
        {
            // These checks throw inside the worker, so they reach the page as error text rather
            // than as an exception to the caller.
            if (_rows.Count == 0) throw new InvalidOperationException("Build a plan first.");
            if (string.IsNullOrWhiteSpace(a.Dest)) throw new ArgumentException("Choose a destination folder.");
            // A trailing separator on both paths keeps sibling folders apart. With source
            // C:\Music, the destination C:\Music2 becomes C:\Music2\ and is allowed, while
            // C:\Music and C:\Music\Out become C:\Music\ and C:\Music\Out\ and are refused.
            var sourceFull = Path.GetFullPath(_source);
            if (!Path.EndsInDirectorySeparator(sourceFull)) sourceFull += Path.DirectorySeparatorChar;
            if ((Path.GetFullPath(a.Dest) + Path.DirectorySeparatorChar).StartsWith(sourceFull, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("The destination can't be inside the source folder.");
            // A leftover journal blocks any new run until Undo removes it.
            if (File.Exists(_journal))
                throw new InvalidOperationException("A previous run hasn't been undone or cleared. Undo it first.");

            _dest = a.Dest;
            Directory.CreateDirectory(_logDir);
            // Record the run before anything moves, so a crash can be undone.
            File.WriteAllText(_runInfo, JsonSerializer.Serialize(new Dictionary<string, string>
            {
                ["source"] = _source, ["dest"] = a.Dest, ["mode"] = a.Mode,
                ["started"] = DateTime.Now.ToString("s"),
            }));
            // Always keep a change list beside the organized folder.
            var stamp = DateTime.Now.ToString("yyyy-MM-dd_HHmmss");
            // The CSV lists every plan row, not only those picked for this run, and the same text
            // is written to the data folder and inside the destination.
            var csv = ExportCsv();
            File.WriteAllText(Path.Combine(_logDir, "change-list-" + stamp + ".csv"), csv);
            Directory.CreateDirectory(Path.Combine(a.Dest, "_Headliner Logs"));
            File.WriteAllText(Path.Combine(a.Dest, "_Headliner Logs", "change-list-" + stamp + ".csv"), csv);

            // Duplicate, NeedsReview and Other rows go only when their option is set; rows with
            // any other action are always wanted.
            Func<PlanRow, bool> want = r => r.Action switch
            {
                PlanAction.Duplicate => a.IncludeDuplicates,
                PlanAction.NeedsReview => a.IncludeReview,
                PlanAction.Other => a.IncludeOther,
                _ => true,
            };
            HashSet<PlanRow> trialAllow = null;
            int trialCandidates = 0;
            // Without a license, TrialSample gets the wanted rows and 1000, and only rows in the
            // set it returns are applied. Because the sample is drawn from wanted rows, the
            // include filter checks membership alone.
            if (!License.IsLicensed)
            {
                var eligible = _rows.Where(want).ToList();
                trialCandidates = eligible.Count;
                trialAllow = new HashSet<PlanRow>(LicenseState.TrialSample(eligible, 1000));
            }
            // Hash checking is always on, and the journal path is the same file that startup,
            // Snapshot and Undo look for.
            var result = Executor.Apply(_source, a.Dest, _rows, a.Mode,
                verifyHash: true, journalPath: _journal, prog: Prog, include: r => trialAllow == null ? want(r) : trialAllow.Contains(r));
            // The trial note appears only when the sample is smaller than the eligible count, e.g.
            // a sample of 1,000 out of 4,200.
            _lastResult = $"Finished ({a.Mode}): {result.Done} files done, {result.Skipped} skipped, {result.Failed} failed." +
                          (result.Errors.Count > 0 ? " First problem: " + result.Errors[0] : "") +
                          (trialAllow != null && trialCandidates > trialAllow.Count
                              ? $" Free trial: this was a sample of {trialAllow.Count:N0} of your {trialCandidates:N0} files. Unlock the full version to tidy the rest." : "");
        });
    }

    public void StartUndo()
    {
        Begin(() =>
        {
            // The run file holds the folders of the journaled run; a later plan may have changed
            // _source since.
            var run = File.Exists(_runInfo) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_runInfo)) : null;
            // Falls back to the current source and destination when no run file exists.
            var result = Executor.Undo(run?["source"] ?? _source, run?["dest"] ?? _dest, _journal, Prog);
            // Removing the run file once the journal is consumed keeps the constructor from
            // offering the same undo on the next start; while the journal stays, so does the run.
            if (!File.Exists(_journal)) try { File.Delete(_runInfo); } catch { /* ignore */ }
            _lastResult = $"Undone: {result.Done} files restored/removed, {result.Skipped} skipped, {result.Failed} failed.";
        });
    }

    // ---- background runner --------------------------------------------------------------

    private void Begin(Action work)
    {
        // The check and the set of _busy happen under one lock, so of two quick requests only one
        // starts; the other throws to its caller at once.
        lock (_lock)
        {
            if (_busy) throw new InvalidOperationException("Another step is still running.");
            _busy = true; _error = "";
        }
        // Phase ends as "Done" or "Stopped". Because _busy is cleared in finally, a failed step
        // still frees the runner.
        Task.Run(() =>
        {
            try { work(); Prog.Phase = "Done"; }
            catch (Exception ex) { _error = ex.Message; Prog.Phase = "Stopped"; }
            finally { lock (_lock) { _busy = false; } }
        });
    }

    // ---- queries ------------------------------------------------------------------------

    public object Rows(string action, string brand, string q, int page, int size)
    {
        List<PlanRow> snap;
        // Only the list reference is taken under the lock. A new plan replaces the list instead of
        // changing it, so the filtering can run outside.
        lock (_lock) snap = _rows;
        IEnumerable<PlanRow> filtered = snap;
        // "All" or empty means no filter. Action must equal the enum name exactly, and brand is
        // compared case-sensitively.
        if (!string.IsNullOrEmpty(action) && action != "All")
            filtered = filtered.Where(r => r.Action.ToString() == action);
        if (!string.IsNullOrEmpty(brand) && brand != "All")
            filtered = filtered.Where(r => r.Brand == brand);
        // The search text can match either the source or the destination path, ignoring case.
        if (!string.IsNullOrWhiteSpace(q))
            filtered = filtered.Where(r => r.SourceRel.Contains(q, StringComparison.OrdinalIgnoreCase)
                                        || r.DestRel.Contains(q, StringComparison.OrdinalIgnoreCase));
        var list = filtered.ToList();
        // Pages start at 0: page 2 with size 50 skips 100 rows and returns rows 101 to 150.
        return new
        {
            total = list.Count,
            rows = list.Skip(page * size).Take(size).Select(r => new
            {
                id = r.Id, action = r.Action.ToString(), confidence = r.Confidence,
                brand = r.Brand, from = r.SourceRel, to = r.DestRel, note = r.Note,
            }),
        };
    }

    public object Variants()
    {
        List<PlanRow> snap;
        lock (_lock) snap = _rows;
        // Same recording title put under extra (alt N) names. Strip that suffix to group them.
        var altRx = new Regex(@" \(alt \d+\)(?=\.[^./]*$|$)");
        // Grouping ignores case. Only groups with two or more files are kept, and each group lists
        // its largest file first.
        var videos = snap.Where(r => r.Action is PlanAction.Move or PlanAction.Variant)
            .GroupBy(r => altRx.Replace(r.DestRel, "").ToLowerInvariant())
            .Where(g => g.Count() > 1)
            .Select(g => new
            {
                name = altRx.Replace(g.First().DestRel, ""),
                brand = g.First().Brand,
                files = g.OrderByDescending(r => r.Size).Select(r => new { r.Id, from = r.SourceRel, size = r.Size, modified = r.Modified, action = r.Action.ToString() }).ToList(),
            })
            .OrderBy(g => g.brand).ThenBy(g => g.name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Duplicates are grouped by the file they matched; rows without a keeper are left out.
        var dupes = snap.Where(r => r.Action == PlanAction.Duplicate && r.KeeperRel != null)
            .GroupBy(r => r.KeeperRel)
            .Select(g => new
            {
                keeper = g.Key,
                brand = g.First().Brand,
                size = g.First().Size,
                copies = g.Select(r => r.SourceRel).ToList(),
            })
            .OrderByDescending(d => d.copies.Count * d.size).ToList();
        // Only the first 300 groups of each kind are sent, while the counts cover all of them.
        return new
        {
            videoGroups = videos.Count,
            videoFiles = videos.Sum(v => v.files.Count),
            dupGroups = dupes.Count,
            dupFiles = dupes.Sum(d => d.copies.Count),
            reclaim = dupes.Sum(d => d.copies.Count * d.size),
            videos = videos.Take(300),
            dupes = dupes.Take(300),
        };
    }

    public string ExportCsv()
    {
        var sb = new StringBuilder("action,confidence,brand,source,destination,note\n");
        // Text fields are always quoted with inner quotes doubled, so He said "hi" becomes "He
        // said ""hi""" and a null becomes "". Action and confidence are written bare.
        foreach (var r in _rows)
            sb.AppendLine(string.Join(",", r.Action, r.Confidence, esc(r.Brand), esc(r.SourceRel), esc(r.DestRel), esc(r.Note)));
        return sb.ToString();
        static string esc(string s) => "\"" + (s ?? "").Replace("\"", "\"\"") + "\"";
    }
}
