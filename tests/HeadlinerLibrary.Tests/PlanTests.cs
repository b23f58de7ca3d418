/*
 * Builds one plan over a small library through the HTTP API and checks each kind of row. A
 * numbered song is a Move, a byte-identical copy is a Duplicate whose note names its keeper, a
 * Sunfly file gets its inverted artist put right, and a text file is set aside under _Other.
 */
namespace HeadlinerLibrary.Tests;

public class PlanTests
{
    [Fact]
    public void Plan_names_songs_finds_duplicates_and_sets_other_files_aside()
    {
        using var h = new Harness();
        h.File("SC8123-01 - Adele - Hello.mp3", "hello");
        h.File("Old/SC8123-01 - Adele - Hello.mp3", "hello");
        // SF maps to Sunfly, and "Beatles, The" becomes "The Beatles" in the planned name; the
        // .zip keeps its extension.
        h.File("SF001-03 - Beatles, The - Yesterday.zip");
        h.File("readme.txt");

        var state = h.Plan();
        Assert.Equal("", state.GetProperty("error").GetString());
        var rows = h.Rows().ToDictionary(r => r.GetProperty("from").GetString()!);

        Assert.Equal("Move", rows["SC8123-01 - Adele - Hello.mp3"].GetProperty("action").GetString());
        var copy = rows["Old/SC8123-01 - Adele - Hello.mp3"];
        Assert.Equal("Duplicate", copy.GetProperty("action").GetString());
        Assert.Equal("identical to SC8123-01 - Adele - Hello.mp3", copy.GetProperty("note").GetString());
        Assert.Equal("Sunfly/SF001-03 - The Beatles - Yesterday.zip", rows["SF001-03 - Beatles, The - Yesterday.zip"].GetProperty("to").GetString());
        Assert.Equal("Other", rows["readme.txt"].GetProperty("action").GetString());
        Assert.Equal("_Other/readme.txt", rows["readme.txt"].GetProperty("to").GetString());
    }
}
