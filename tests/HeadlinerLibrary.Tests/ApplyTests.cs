/*
 * Checks applying a plan through the HTTP API: a copy to a destination, the refusals before and
 * after it, the busy guard, and a move that is undone after a server restart. Apply and undo run
 * on the server's worker, so results are read from the state Harness.Run returns once api/state
 * stops reporting busy.
 */
using System.Net;
using System.Net.Http.Json;

namespace HeadlinerLibrary.Tests;

public class ApplyTests
{
    [Fact]
    public void Copy_lands_the_chosen_files_at_their_planned_paths_and_refuses_what_it_must()
    {
        using var h = new Harness();
        var dest = Path.Combine(h.Root, "out");
        // Run throws when the POST answer itself carries an error. Apply refusals therefore arrive
        // in the final state's error field, and an empty string means the apply went through.
        string Refusal(object body) => h.Run("api/apply", body).GetProperty("error").GetString()!;
        h.File("SC8123-01 - Adele - Hello.mp3", "hello");
        // This file has the same content as the root copy, so it is a byte-identical duplicate,
        // which includeDuplicates false keeps out of the destination.
        h.File("Old/SC8123-01 - Adele - Hello.mp3", "hello");
        h.File("Lonely.mp3");
        h.File("readme.txt");
        Assert.Equal("Build a plan first.", Refusal(new { dest }));
        h.Plan();
        Assert.Equal("Choose a destination folder.", Refusal(new { dest = " " }));
        Assert.Equal("The destination can't be inside the source folder.", Refusal(new { dest = Path.Combine(h.Library, "out") }));

        Assert.Equal("", Refusal(new { dest, includeDuplicates = false, includeOther = false }));
        Assert.True(File.Exists(Path.Combine(dest, "Sound Choice", "SC8123-01 - Adele - Hello.mp3")));
        Assert.True(File.Exists(Path.Combine(dest, "_Needs Review", "Lonely.mp3")));
        Assert.False(Directory.Exists(Path.Combine(dest, "_Duplicates")));
        Assert.False(Directory.Exists(Path.Combine(dest, "_Other")));
        // The apply writes its change list twice: once to the app data folder and once under the
        // destination's _Headliner Logs.
        Assert.Single(Directory.GetFiles(h.DataDir, "change-list-*.csv"));
        Assert.Single(Directory.GetFiles(Path.Combine(dest, "_Headliner Logs"), "change-list-*.csv"));
        // The applied run stays on record until it is undone, and while it does it blocks another
        // apply.
        Assert.Equal("A previous run hasn't been undone or cleared. Undo it first.", Refusal(new { dest }));

        // Hashing two large files of one size keeps a plan busy long enough to send a second command;
        // the hashing takes a pool thread per core, so the server needs spare ones to answer meanwhile.
        ThreadPool.SetMinThreads(16, 16);
        var big = Directory.CreateDirectory(Path.Combine(h.Root, "big")).FullName;
        // Two files of 128 << 20 = 134,217,728 bytes each. Both have the same size, so only
        // hashing can tell them apart. SetLength makes them without writing any data.
        foreach (var name in new[] { "a.mp3", "b.mp3" })
            using (var f = File.Create(Path.Combine(big, name))) f.SetLength(128 << 20);
        // This uses Post, not Run, so the plan is still hashing when undo is sent and the busy
        // refusal comes straight back in the answer.
        h.Post("api/plan", new { source = big });
        Assert.Equal("Another step is still running.", h.Error("api/undo", new { }));
        // Waits for the plan to finish so the worker is done before Dispose removes the temporary
        // folder.
        h.Idle();
    }

    [Fact]
    public async Task Move_then_undo_from_a_new_start_puts_every_file_back()
    {
        using var h = new Harness();
        var dest = Path.Combine(h.Root, "out");
        var other = Directory.CreateDirectory(Path.Combine(h.Root, "other")).FullName;
        var song = Path.Combine(h.Library, "Pop", "SC8123-01 - Adele - Hello.mp3");
        h.File("Pop/SC8123-01 - Adele - Hello.mp3");
        h.File("readme.txt");
        h.Plan();
        // A plan of another folder that fails leaves the last plan with its own source.
        Assert.NotEqual("", h.Run("api/plan", new { source = other, overrides = (object?)null }).GetProperty("error").GetString());
        // The move also takes readme.txt into _Other, as the checks after undo show.
        h.Run("api/apply", new { dest, mode = "move" });
        Assert.False(File.Exists(song));
        Assert.True(File.Exists(Path.Combine(dest, "Sound Choice", "SC8123-01 - Adele - Hello.mp3")));

        h.Restart(); // run.json and the journal are still on record
        Assert.True(h.Get("api/state").GetProperty("canUndo").GetBoolean());
        h.Run("api/plan", new { source = other }); // undo still goes by the run's own folders
        // Undo accepts only POST; a GET gets 405 Method Not Allowed.
        Assert.Equal(HttpStatusCode.MethodNotAllowed, (await h.Http.GetAsync("api/undo")).StatusCode);
        var fromAnotherSite = new HttpRequestMessage(HttpMethod.Post, "api/undo") { Content = JsonContent.Create(new { }) };
        // A request whose Origin header names another site is refused with 403 Forbidden.
        fromAnotherSite.Headers.Add("Origin", "http://example.com");
        Assert.Equal(HttpStatusCode.Forbidden, (await h.Http.SendAsync(fromAnotherSite)).StatusCode);
        var state = h.Run("api/undo", new { });
        Assert.Equal("", state.GetProperty("error").GetString());
        Assert.True(File.Exists(song));
        Assert.True(File.Exists(Path.Combine(h.Library, "readme.txt")));
        // After undo, the brand folder and the _Other folder that the move created are gone from
        // the destination.
        Assert.False(Directory.Exists(Path.Combine(dest, "Sound Choice")));
        Assert.False(Directory.Exists(Path.Combine(dest, "_Other")));
        Assert.False(state.GetProperty("canUndo").GetBoolean());
    }
}
