using System.Net.Http.Json;
using System.Text.Json;
using HeadlinerLibrary.Server;

// Every test points LocalApplicationData at a folder of its own, so none may run beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HeadlinerLibrary.Tests;

/// <summary>A LocalServer started as the app starts it, over a fresh data folder and library.</summary>
public sealed class Harness : IDisposable
{
    public readonly string Root = Directory.CreateTempSubdirectory("hlm-").FullName;
    public string Library => Path.Combine(Root, "library");
    public string DataDir => Path.Combine(Root, "data", "Headliner Library Manager");
    public LocalServer Server = null!;
    public HttpClient Http = null!;

    public Harness()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Root, "data")).FullName);
        Start();
    }

    /// <summary>Stops the server and starts a new one on the same data folder, as a new app start would.</summary>
    public void Restart()
    {
        Http.Dispose();
        Server.Dispose();
        Start();
    }

    private void Start()
    {
        Server = new LocalServer(0, LocalServer.EnsureRegistry());
        Server.Start();
        Http = new HttpClient { BaseAddress = new Uri(Server.Url) };
    }

    /// <summary>Writes a file under the library; the same content gives byte-identical files.</summary>
    public void File(string rel, string content = "")
    {
        var path = Path.Combine(Library, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        System.IO.File.WriteAllText(path, content == "" ? rel : content);
    }

    public JsonElement Get(string url) => Http.GetFromJsonAsync<JsonElement>(url).Result;

    public JsonElement Post(string url, object body) =>
        Http.PostAsJsonAsync(url, body).Result.Content.ReadFromJsonAsync<JsonElement>().Result;

    /// <summary>Posts a command and waits for the worker to finish; returns the final state.</summary>
    public JsonElement Run(string url, object body)
    {
        var answer = Post(url, body);
        if (answer.TryGetProperty("error", out var e)) throw new InvalidOperationException(e.GetString());
        return Idle();
    }

    public JsonElement Idle()
    {
        for (var i = 0; i < 600; i++)
        {
            var s = Get("api/state");
            if (!s.GetProperty("busy").GetBoolean()) return s;
            Thread.Sleep(50);
        }
        throw new TimeoutException("still busy");
    }

    public JsonElement Plan() => Run("api/plan", new { source = Library });

    public string Error(string url, object body) => Post(url, body).GetProperty("error").GetString()!;

    public JsonElement[] Rows(string query = "") =>
        Get("api/rows?size=1000" + query).GetProperty("rows").EnumerateArray().ToArray();

    public void Dispose()
    {
        Http.Dispose();
        Server.Dispose();
        try { Directory.Delete(Root, true); } catch { }
    }
}
