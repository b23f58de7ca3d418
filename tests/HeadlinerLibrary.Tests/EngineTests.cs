/*
 * Calls the engine classes directly, without the server: the file-name parser, the library
 * analyzer, layout modes and disc buckets, the planner, the executor and the scanner. The shared
 * BrandRegistry maps only the SC prefix. Tree builds throwaway folders whose files differ in
 * content unless a content is given, which lets each test steer duplicate and variant detection.
 * Tests that write to disk delete their folder at the end.
 */
using HeadlinerLibrary.Engine;

namespace HeadlinerLibrary.Tests;

/// <summary>The rules the jobs rest on, called on the engine's classes directly.</summary>
public class EngineTests
{
    /// <summary>
    /// Only SC maps to a brand name. Other prefixes, such as ABC in the parser cases, show up as
    /// their bare code.
    /// </summary>
    private static readonly BrandRegistry Registry = new(new BrandRegistryData { PrefixBrands = { ["SC"] = "Sound Choice" } });

    /// <summary>A fresh folder holding the given files; each file's content is its own path unless given.</summary>
    private static string Tree(params string[] files)
    {
        var root = Directory.CreateTempSubdirectory("hlm-engine-").FullName;
        foreach (var spec in files)
        {
            // A spec of the form path=content splits in two. Without an equals sign the path
            // doubles as the content, so files at different paths never match byte for byte.
            var (rel, content) = spec.Split('=') is [var r, var c] ? (r, c) : (spec, spec);
            var path = Path.Combine(root, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, content);
        }
        return root;
    }

    private static List<PlanRow> Plan(PlanOptions po, params string[] names) =>
        Planner.Build("", names.Select(n => new FileEntry(n, 1)).ToList(), Registry, po);

    /// <summary>
    /// A trailing SC with no disc id still names the Sound Choice brand. A .kmh after the audio
    /// extension is reported as wrapped, and the inner extension is kept as the format.
    /// </summary>
    [Theory]
    [InlineData("ABC12-01-Artist-Title.mp3", "Song;ABC;ABC12;01;mp3;;Artist|Title")]
    [InlineData("AL13-06- The Tonics - Ball.mp3", "Song;AL;AL13;06;mp3;;The Tonics|Ball")]
    [InlineData("Raw City - Gonna Be Mine SC.mp3", "Song;Sound Choice;;;mp3;;Raw City|Gonna Be Mine")]
    [InlineData("WRX-83002 - Artist - Title.mp3", "Song;WRX;WRX-83002;;mp3;;Artist|Title")]
    [InlineData("SC8123-01 - Adele - Hello.mp3.kmh", "Song;Sound Choice;SC8123;01;mp3.kmh;;Adele|Hello")]
    [InlineData("SONGLIST.abc", "Support;;;;none;abc;")]
    [InlineData("Pop/cover.jpg", "Support;;;;jpg;;")]
    public void Parser_reads_each_naming_scheme(string name, string expected)
    {
        var p = new FileNameParser().Parse(name, Registry);
        // Packs the parsed fields into one string, separated by semicolons: kind, brand, disc id,
        // track, format (plus .kmh when wrapped), unknown extension, and the text fields joined by
        // |. For SONGLIST.abc the format reads none and abc lands in the unknown-extension slot.
        Assert.Equal(expected, string.Join(";", p.Kind, p.Brand, p.DiscId, p.TrackRaw,
            p.Format + (p.KmhWrapped ? ".kmh" : ""), p.UnknownExt, string.Join("|", p.RawFields)));
    }

    [Fact]
    public void Analyzer_follows_a_title_first_disc_uninverts_names_and_penalises_a_lone_field()
    {
        var parser = new FileNameParser();
        // Three of the four SC100 tracks put the title first, followed by an inverted Last, First
        // artist. The disc as a whole is therefore read title-first, which also flips Yellow -
        // Coldplay.
        var files = new[] { "SC100-01 - Hello - Adele, Jane.mp3", "SC100-02 - Stay - Smith, Sam.mp3", "SC100-03 - Valerie - Winehouse, Amy.mp3",
            "SC100-04 - Yellow - Coldplay.mp3", "SC200-01 - Lonely.mp3" }.Select(n => parser.Parse(n, Registry)).ToList();
        // Analyze changes the parsed files in place; the assertions read Artist, Title and Reasons
        // back from the same list.
        new LibraryAnalyzer().Analyze(files);

        Assert.Equal(("Coldplay", "Yellow"), (files[3].Artist, files[3].Title));
        Assert.Contains("disc uses Title - Artist", files[3].Reasons);
        Assert.Equal("Sam Smith", files[1].Artist);
        Assert.Equal(("", "Lonely"), (files[4].Artist, files[4].Title));
        Assert.Contains("only one text field, artist missing", files[4].Reasons);
    }

    /// <summary>
    /// With RangeSize 2, discs 8123 and 8124 share one range folder and 8125 and 8126 share the
    /// next, and Auto gives the same shape as Range for this set. KeepFolders keeps the Pop folder
    /// the last file already had, and places the first file, which had no folder, under series
    /// folders.
    /// </summary>
    [Theory]
    [InlineData(LayoutMode.Auto, "Sound Choice/SC 8123-8124/SC8123-01", "Sound Choice/SC 8125-8126/SC8126-01")]
    [InlineData(LayoutMode.BrandOnly, "Sound Choice/SC8123-01", "Sound Choice/SC8126-01")]
    [InlineData(LayoutMode.Range, "Sound Choice/SC 8123-8124/SC8123-01", "Sound Choice/SC 8125-8126/SC8126-01")]
    [InlineData(LayoutMode.Disc, "Sound Choice/SC8123/SC8123-01", "Sound Choice/SC8126/SC8126-01")]
    [InlineData(LayoutMode.RangeDisc, "Sound Choice/SC 8123-8124/SC8123/SC8123-01", "Sound Choice/SC 8125-8126/SC8126/SC8126-01")]
    [InlineData(LayoutMode.KeepFolders, "Sound Choice/SC 8000 Series/8100's/SC8123-01", "Sound Choice/Pop/SC8126-01")]
    public void Each_layout_mode_gives_its_folder_shape(LayoutMode mode, string first, string last)
    {
        // The assertions rely on rows[0] and rows[3] being the first and last names passed in.
        var rows = Plan(new PlanOptions { DetectDuplicates = false, Layout = new LayoutOptions { Mode = mode, RangeSize = 2 } },
            "SC8123-01 - Adele - Hello.mp3", "SC8124-01 - Adele - Skyfall.mp3", "SC8125-01 - Amy Winehouse - Valerie.mp3",
            "Sound Choice/Pop/SC8126-01 - Amy Winehouse - Rehab.mp3");
        Assert.Equal(first + " - Adele - Hello.mp3", rows[0].DestRel);
        Assert.Equal(last + " - Amy Winehouse - Rehab.mp3", rows[3].DestRel);
    }

    [Fact]
    public void Buckets_pad_their_numbers_keep_a_lone_disc_id_join_prefixes_with_to_and_never_split_a_disc()
    {
        var discs = new[] { "SC8", "SC120", "SC1234", "SC1234", "SC1234", "SC1234", "SF10", "TT5" };
        // The bucket size is 3. SC8 and SC120 share a bucket named with zero-padded four-digit
        // numbers. The four SC1234 files stay together in a bucket named by the disc id alone.
        // SF10 and TT5 have different prefixes, so their bucket name joins them with "to".
        var map = LayoutOptions.BuildBuckets(discs.Select(d => new ParsedFile { DiscId = d }).ToList(), 3);
        Assert.Equal("SC 0008-0120", map["SC8"]);
        Assert.Equal("SC 0008-0120", map["SC120"]);
        Assert.Equal("SC1234", map["SC1234"]);
        Assert.Equal("SF 10 to TT 5", map["TT5"]);
    }

    [Fact]
    public void Planner_keeps_the_copy_in_its_brand_folder_renames_clashes_and_invents_disc_ids()
    {
        // The two Hello files hold the same content, so one of them is a duplicate. The three
        // Rehab files take their own paths as content, so they differ and become variants.
        var root = Tree("Old/SC8123-01 - Adele - Hello.mp3=same", "Sound Choice/Pop/SC8123-01 - Adele - Hello.mp3=same",
            "A/SC8124-01 - Amy Winehouse - Rehab.mp3", "B/SC8124-01 - Amy Winehouse - Rehab.mp3", "C/SC8124-01 - Amy Winehouse - Rehab.mp3",
            "Sunfly Hits/Amy Winehouse - Valerie.mp3", "Sunfly Hits/a flock of seagulls - Wishing.mp3", "Zoom/Freddie Mercury - Living On My Own.mp3");
        // NumberUnnumbered lets the planner give disc ids to the unnumbered Sunfly Hits and Zoom
        // files.
        var rows = Planner.Build(root, Scanner.Scan(root), Registry, new PlanOptions { NumberUnnumbered = true, MinConfidence = 60 })
            .ToDictionary(r => r.SourceRel);

        Assert.Equal(PlanAction.Duplicate, rows["Old/SC8123-01 - Adele - Hello.mp3"].Action);
        // The copy already inside the Sound Choice brand folder is the keeper, so the Old copy is
        // the duplicate.
        Assert.Equal("Sound Choice/Pop/SC8123-01 - Adele - Hello.mp3", rows["Old/SC8123-01 - Adele - Hello.mp3"].KeeperRel);
        Assert.Equal("Sound Choice/SC8124-01 - Amy Winehouse - Rehab.mp3", rows["A/SC8124-01 - Amy Winehouse - Rehab.mp3"].DestRel);
        // A keeps the plain name, while C is marked Variant and gets the alt 3 suffix.
        Assert.Equal("Sound Choice/SC8124-01 - Amy Winehouse - Rehab (alt 3).mp3", rows["C/SC8124-01 - Amy Winehouse - Rehab.mp3"].DestRel);
        Assert.Equal(PlanAction.Variant, rows["C/SC8124-01 - Amy Winehouse - Rehab.mp3"].Action);
        // The new ids take a code that matches the folder, SH for Sunfly Hits and ZOOM for Zoom,
        // and are numbered from 0001 within each folder. The expected order puts a flock of
        // seagulls before Amy Winehouse.
        Assert.Equal("Sunfly Hits/SH-0001 - a flock of seagulls - Wishing.mp3", rows["Sunfly Hits/a flock of seagulls - Wishing.mp3"].DestRel);
        Assert.Equal("Sunfly Hits/SH-0002 - Amy Winehouse - Valerie.mp3", rows["Sunfly Hits/Amy Winehouse - Valerie.mp3"].DestRel);
        Assert.Equal("Zoom/ZOOM-0001 - Freddie Mercury - Living On My Own.mp3", rows["Zoom/Freddie Mercury - Living On My Own.mp3"].DestRel);
        Directory.Delete(root, true);
    }

    [Fact]
    public void Executor_leaves_what_it_must_not_touch_on_apply_and_on_undo()
    {
        var root = Tree("src/a.mp3=a", "src/b.mp3=bb", "src/c.mp3=ccc", "dst/taken.mp3");
        string src = Path.Combine(root, "src"), dst = Path.Combine(root, "dst"), journal = Path.Combine(root, "journal.jsonl");
        // Size comes from the real file when it exists, and is 0 for the missing gone.mp3.
        PlanRow Row(string from, string to) => new() { SourceRel = from, DestRel = to, Size = File.Exists(Path.Combine(src, from)) ? new FileInfo(Path.Combine(src, from)).Length : 0 };
        // a, b and c hold 1, 2 and 3 bytes. c targets dst/taken.mp3, which already exists, and
        // gone.mp3 has no source, so 2 moves succeed, 1 is skipped and 1 fails.
        var applied = Executor.Apply(src, dst, [Row("a.mp3", "A/a.mp3"), Row("b.mp3", "B/b.mp3"), Row("c.mp3", "taken.mp3"), Row("gone.mp3", "gone.mp3")],
            "move", verifyHash: true, journalPath: journal);
        Assert.Equal((2, 1, 1), (applied.Done, applied.Skipped, applied.Failed));
        Assert.Equal(["destination already exists, left alone: taken.mp3", "missing source: gone.mp3"], applied.Errors);

        // Changing the moved a.mp3, and putting a new b.mp3 back in its old place, gives undo one
        // reason each to leave a file where it is.
        File.AppendAllText(Path.Combine(dst, "A", "a.mp3"), "changed");
        File.WriteAllText(Path.Combine(src, "b.mp3"), "a new file in the old place");
        var undone = Executor.Undo(src, dst, journal);
        Assert.Equal((0, 2), (undone.Done, undone.Skipped));
        // Undo restores nothing and skips both files. The expected errors list b before a, the
        // reverse of the order they were applied in.
        Assert.Equal(["original location is occupied, left alone: b.mp3", "changed since the run, left alone: A/a.mp3"], undone.Errors);
        Assert.True(File.Exists(Path.Combine(dst, "A", "a.mp3")) && File.Exists(Path.Combine(dst, "B", "b.mp3")));
        Directory.Delete(root, true);
    }

    [Fact]
    public void Scanner_skips_nas_thumbnail_and_recycle_folders_at_the_top_and_below()
    {
        // Folders named @eaDir and #recycle are skipped both at the root and one level down, so
        // only x/keep.mp3 is listed.
        var root = Tree("@eaDir/a.mp3", "x/@eaDir/b.mp3", "#recycle/c.mp3", "x/#recycle/d.mp3", "x/keep.mp3");
        Assert.Equal(["x/keep.mp3"], Scanner.Scan(root).Select(f => f.Rel));
        Directory.Delete(root, true);
    }
}
