/*
 * Drives a live LocalServer through the Harness over HTTP, with one test per page feature: the
 * HTML page, the theme choice, row filters and paging, variant and duplicate groups, brand names,
 * per-brand layout, CSV export and the trial license. Most tests first write files into the
 * harness library and build a plan with h.Plan. That call posts api/plan and then polls api/state
 * until it reports idle. The row, variant and export checks depend on that plan being in place
 * before they read any JSON.
 */
namespace HeadlinerLibrary.Tests;

/// <summary>One test a job of the page, through the HTTP API.</summary>
public class ApiTests
{
    [Fact]
    public async Task Root_serves_the_page_as_html()
    {
        using var h = new Harness();
        var answer = await h.Http.GetAsync("/");
        Assert.Equal("text/html", answer.Content.Headers.ContentType!.MediaType);
        Assert.Contains("/api/plan", await answer.Content.ReadAsStringAsync());
    }

    [Fact]
    public void Theme_starts_as_stage_keeps_a_choice_and_ignores_bad_names()
    {
        using var h = new Harness();
        string Theme() => h.Get("api/theme").GetProperty("theme").GetString()!;
        Assert.Equal("stage", Theme());
        Assert.Equal("light", h.Post("api/theme", new { theme = "light" }).GetProperty("theme").GetString());
        // Both bad names leave the earlier choice in place. Neither the unknown name nor the
        // 30-character one is stored, so the theme read back at the end is still light.
        h.Post("api/theme", new { theme = "dark2" });
        h.Post("api/theme", new { theme = new string('a', 30) });
        Assert.Equal("light", Theme());
    }

    [Fact]
    public void Rows_filter_by_action_brand_and_text_and_come_in_pages()
    {
        using var h = new Harness();
        // Five numbered SC files give five Sound Choice rows, the SF file gives one Sunfly row,
        // and the text file falls to the Other action. Each filter below therefore has a known
        // count.
        for (var i = 1; i <= 5; i++) h.File($"SC8123-0{i} - Adele - Song {i}.mp3");
        h.File("SF001-01 - Beatles, The - Yesterday.zip");
        h.File("readme.txt");
        h.Plan();

        Assert.Equal("readme.txt", Assert.Single(h.Rows("&action=Other")).GetProperty("from").GetString());
        Assert.Equal("Sunfly", Assert.Single(h.Rows("&brand=Sunfly")).GetProperty("brand").GetString());
        Assert.Single(h.Rows("&q=THE BEATLES")); // matches the planned name, case ignored
        // The 5 matching rows at size 2 split into pages of 2, 2 and 1 rows. Getting a single row
        // for page=2 means pages are counted from zero, while total still reports all 5 rows.
        var page = h.Get("api/rows?brand=Sound%20Choice&size=2&page=2");
        Assert.Equal(5, page.GetProperty("total").GetInt32());
        Assert.Single(page.GetProperty("rows").EnumerateArray());
    }

    [Fact]
    public void Variants_group_alt_names_and_duplicates_name_their_keeper()
    {
        using var h = new Harness();
        // The two Hello files share a name but differ in content, so they form one variant group
        // rather than duplicates. The three Skyfall files hold identical bytes and form one
        // duplicate set.
        h.File("A/SC8123-01 - Adele - Hello.mp3", "first recording");
        h.File("B/SC8123-01 - Adele - Hello.mp3", "second, longer recording");
        h.File("SC8123-02 - Adele - Skyfall.mp3", "same");
        h.File("C/SC8123-02 - Adele - Skyfall.mp3", "same");
        h.File("D/SC8123-02 - Adele - Skyfall.mp3", "same");
        h.Plan();

        var v = h.Get("api/variants");
        var group = Assert.Single(v.GetProperty("videos").EnumerateArray());
        Assert.Equal("Sound Choice/SC8123-01 - Adele - Hello.mp3", group.GetProperty("name").GetString());
        // One of the two differing Hello files keeps Move and the other becomes Variant. Ordering
        // the actions keeps the check from depending on which folder wins.
        Assert.Equal(["Move", "Variant"], group.GetProperty("files").EnumerateArray().Select(f => f.GetProperty("action").GetString()).Order());
        var dupes = Assert.Single(v.GetProperty("dupes").EnumerateArray());
        // The copy at the library root is the keeper, so the listed copies are the ones under C
        // and D.
        Assert.Equal("SC8123-02 - Adele - Skyfall.mp3", dupes.GetProperty("keeper").GetString());
        Assert.Equal(["C/SC8123-02 - Adele - Skyfall.mp3", "D/SC8123-02 - Adele - Skyfall.mp3"],
            dupes.GetProperty("copies").EnumerateArray().Select(c => c.GetString()).Order());
        // Reclaim counts the bytes the duplicate copies take up: two copies of the four-byte text
        // "same" give 8.
        Assert.Equal(8, v.GetProperty("reclaim").GetInt64());
    }

    [Fact]
    public void Brand_names_are_saved_used_at_the_next_plan_and_cleared()
    {
        using var h = new Harness();
        h.File("ZZ100-01 - Someone - Song.mp3");
        // The registry has no name for ZZ, so the plan reports it among the unknown codes.
        Assert.Equal("ZZ", Assert.Single(h.Plan().GetProperty("unknown").EnumerateArray()).GetProperty("code").GetString());
        // The code is sent as lower-case zz and comes back under the key ZZ, so codes are stored
        // in upper case.
        var names = h.Post("api/brandnames", new { code = "zz", name = "Zed Zone" });
        Assert.Equal("Zed Zone", names.GetProperty("ZZ").GetString());
        Assert.Empty(h.Plan().GetProperty("unknown").EnumerateArray());
        Assert.Equal("Zed Zone/ZZ100-01 - Someone - Song.mp3", h.Rows()[0].GetProperty("to").GetString());

        Assert.Equal("That code can't be named.", h.Error("api/brandnames", new { code = " ", name = "X" }));
        Assert.StartsWith("Brand names can't contain /", h.Error("api/brandnames", new { code = "ZZ", name = "A/B" }));
        // Saving an empty name removes the entry, which leaves the returned name map empty.
        Assert.Empty(h.Post("api/brandnames", new { code = "ZZ", name = "" }).EnumerateObject());
    }

    [Fact]
    public void A_brand_layout_choice_shapes_the_next_plan_and_shows_as_its_mode()
    {
        using var h = new Harness();
        h.File("SC8123-01 - Adele - Hello.mp3");
        // Overrides map a brand name to a layout mode. Here Disc adds a folder named for the disc
        // id between the brand folder and the file.
        h.Run("api/plan", new { source = h.Library, overrides = new Dictionary<string, string> { ["Sound Choice"] = "Disc" } });
        Assert.Equal("Sound Choice/SC8123/SC8123-01 - Adele - Hello.mp3", h.Rows()[0].GetProperty("to").GetString());
        // api/state lists each planned brand together with the mode it was laid out by.
        Assert.Equal("Disc", Assert.Single(h.Get("api/state").GetProperty("brands").EnumerateArray()).GetProperty("mode").GetString());
    }

    [Fact]
    public async Task Export_quotes_every_text_field()
    {
        using var h = new Harness();
        h.File("SC8123-01 - Adele - Say \"Hi\".mp3");
        h.Plan();
        // The check splits on newline and trims a carriage return from the row, so it holds
        // whether lines end in LF or CRLF.
        var csv = (await h.Http.GetStringAsync("api/export")).Split('\n');
        Assert.Equal("action,confidence,brand,source,destination,note", csv[0]);
        // Text fields are wrapped in double quotes with inner quotes doubled, while action and
        // confidence stay bare. The destination replaces the quotes in the song name with single
        // quotes, and the note's comma stays inside its quotes.
        Assert.Equal("Move,95,\"Sound Choice\",\"SC8123-01 - Adele - Say \"\"Hi\"\".mp3\",\"Sound Choice/SC8123-01 - Adele - Say 'Hi'.mp3\","
            + "\"no order evidence nearby, assumed Artist - Title\"", csv[1].TrimEnd('\r'));
    }

    [Fact]
    public void Shipped_build_is_a_free_trial_that_refuses_keys()
    {
        using var h = new Harness();
        var status = h.Get("api/license");
        Assert.False(status.GetProperty("licensed").GetBoolean());
        Assert.Equal(1000, status.GetProperty("trialLimit").GetInt32());
        // Any key gets this same refusal. Release then reports nothing to release because nothing
        // was ever activated.
        Assert.StartsWith("This copy can't check license keys yet.", h.Error("api/license", new { key = "HLM1-a.b", name = "Ann" }));
        Assert.Equal("Nothing to release.", h.Error("api/license/release", new { }));
        // Buy answers with a status object, and that status is still unlicensed.
        Assert.False(h.Post("api/buy", new { }).GetProperty("licensed").GetBoolean());
    }
}
