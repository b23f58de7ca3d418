/*
 * Serves a single-page app and a JSON API over HTTP on localhost, passing API calls to a shared
 * AppState and its license object. The constructor picks the port, loads the registry, starts a
 * license check-in in the background and reads the embedded page. Start must then be called to
 * begin accepting requests, and Dispose stops them. Each request runs Handle on its own task, so
 * requests can reach the shared state at the same time. Handle screens each request by origin and
 * method, serves static content from embedded resources, then dispatches API paths and writes the
 * result as camelCase JSON through Send.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.Json;
using HeadlinerLibrary.Engine;

namespace HeadlinerLibrary.Server;

public sealed class LocalServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly AppState _state;
    private readonly string _html;
    /// <summary>
    /// The camelCase policy also applies when reading, so request bodies must use keys such as
    /// rangeSize for PlanRequest; dictionary keys such as theme are matched exactly as written.
    /// </summary>
    private readonly JsonSerializerOptions _json = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    public int Port { get; }
    public string Url => $"http://localhost:{Port}/";

    public LocalServer(int port, string registryPath)
    {
        // A port of 0 means any free port, which FreePort gets from the OS on loopback.
        Port = port == 0 ? FreePort() : port;
        _state = new AppState { Registry = BrandRegistry.Load(registryPath) };
        _state.License = new LicenseState(_state.DataDir);
        // The check-in is not awaited, so construction doesn't wait for it to finish.
        _ = System.Threading.Tasks.Task.Run(() => _state.License.CheckInAsync());
        // The page is read once here and served from memory for every request to /.
        using var s = typeof(LocalServer).Assembly.GetManifestResourceStream("index.html")!;
        _html = new StreamReader(s, Encoding.UTF8).ReadToEnd();
        // Url ends in a slash, which HttpListener prefixes require.
        _listener.Prefixes.Add(Url);
    }

    /// <summary>
    /// Returns the registry path under local app data and copies the embedded default there only
    /// when no file exists yet, so changes to an existing file are kept.
    /// </summary>
    public static string EnsureRegistry()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Headliner Library Manager");
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, "brand-registry.json");
        if (!File.Exists(path))
        {
            using var s = typeof(LocalServer).Assembly.GetManifestResourceStream("brand-registry.json")!;
            using var f = File.Create(path);
            s.CopyTo(f);
        }
        return path;
    }

    private static int FreePort()
    {
        // Binding to port 0 lets the OS choose a port, and stopping the listener at once frees
        // that port for HttpListener.
        var l = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        l.Start(); var p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        return p;
    }

    public void Start()
    {
        _listener.Start();
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                // Once Dispose stops the listener, GetContextAsync throws and the loop ends.
                try { ctx = await _listener.GetContextAsync(); } catch { break; }
                // Each request runs on its own task and is not awaited, so a slow command doesn't
                // hold up the accept loop.
                _ = System.Threading.Tasks.Task.Run(() => Handle(ctx));
            }
        });
    }

    public void Dispose()
    {
        // Shutdown errors are swallowed so that Dispose itself doesn't throw.
        try { _listener.Stop(); _listener.Close(); } catch { }
    }

    private async System.Threading.Tasks.Task Handle(HttpListenerContext ctx)
    {
        var path = ctx.Request.Url!.AbsolutePath;
        var q = ctx.Request.QueryString;
        try
        {
            // A browser names the page that sent a request in Origin, so a page from another site
            // is refused. Commands change files or state and take POST only, so a link or an image
            // elsewhere can't start one.
            var origin = ctx.Request.Headers["Origin"];
            if (origin != null && !string.Equals(origin, Url.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
            { ctx.Response.StatusCode = 403; ctx.Response.Close(); return; }
            if (ctx.Request.HttpMethod != "POST" && path is "/api/plan" or "/api/apply" or "/api/undo" or "/api/license/release" or "/api/buy")
            { ctx.Response.StatusCode = 405; ctx.Response.Close(); return; }
            string body = "";
            // The whole body is read before dispatch, so every handler below sees it as a string.
            if (ctx.Request.HasEntityBody)
                body = await new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEndAsync();

            object? result = null;
            switch (path)
            {
                case "/": { await Send(ctx, _html, "text/html; charset=utf-8"); return; }
                default:
                    if (path.StartsWith("/logo/") && path.EndsWith(".png"))
                    {
                        // For example, /logo/abc.png gives the code abc and the resource
                        // logo-abc.png. A missing resource or a code containing any non-letter
                        // gives a 404.
                        var code = Path.GetFileNameWithoutExtension(path);
                        using var rs = typeof(LocalServer).Assembly.GetManifestResourceStream("logo-" + code + ".png");
                        if (rs is null || !code.All(char.IsLetter))
                        { ctx.Response.StatusCode = 404; ctx.Response.Close(); return; }
                        using var ms = new MemoryStream(); rs.CopyTo(ms);
                        ctx.Response.ContentType = "image/png";
                        ctx.Response.ContentLength64 = ms.Length;
                        await ctx.Response.OutputStream.WriteAsync(ms.ToArray());
                        ctx.Response.Close();
                        return;
                    }
                    // Any path not served above falls through to the API switch.
                    break;
            }
            switch (path)
            {
                case "/api/theme":
                {
                    var themePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Headliner Library Manager", "theme.txt");
                    if (ctx.Request.HttpMethod == "POST")
                    {
                        var b = JsonSerializer.Deserialize<Dictionary<string, string>>(body, _json);
                        var t = b?.GetValueOrDefault("theme") ?? "stage";
                        // A theme with other characters, or with 30 or more characters, is dropped
                        // without an error. The response still reports the stored theme, or stage
                        // if none was saved.
                        if (t.All(c => char.IsLetter(c) || c == ':') && t.Length < 30)
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(themePath)!);
                            File.WriteAllText(themePath, t);
                        }
                    }
                    result = new { theme = File.Exists(themePath) ? File.ReadAllText(themePath).Trim() : "stage" };
                    break;
                }
                case "/api/state": result = _state.Snapshot(); break;
                case "/api/license":
                {
                    if (ctx.Request.HttpMethod == "POST")
                    {
                        // The ?? new() covers a body of JSON null, and a missing key or name
                        // reaches ActivateAsync as an empty string.
                        var b = JsonSerializer.Deserialize<Dictionary<string, string>>(body, _json) ?? new();
                        result = await _state.License.ActivateAsync(b.GetValueOrDefault("key") ?? "", b.GetValueOrDefault("name") ?? "");
                    }
                    else
                        result = _state.License.Status();
                    break;
                }
                case "/api/license/release":
                    result = await _state.License.ReleaseAsync(); break;
                case "/api/buy":
                    // StorePurchase is optional; without it, the call just returns the current
                    // status.
                    if (Licensing.StorePurchase is not null)
                    {
                        var ok = await Licensing.StorePurchase();
                        result = _state.License.Status(ok ? "Thank you!" : "");
                    }
                    else
                        result = _state.License.Status();
                    break;
                case "/api/brandnames":
                {
                    if (ctx.Request.HttpMethod == "POST")
                    {
                        var b = JsonSerializer.Deserialize<Dictionary<string, string>>(body, _json) ?? new();
                        // A missing code or name is passed on as an empty string, and the reply is
                        // always the full set from LoadBrandNames.
                        _state.SaveBrandName(b.GetValueOrDefault("code") ?? "", b.GetValueOrDefault("name") ?? "");
                    }
                    result = _state.LoadBrandNames(); break;
                }
                // An empty or malformed body makes Deserialize throw, which ends in the 500 reply
                // below. The ok reply only confirms that StartPlan returned.
                case "/api/plan": _state.StartPlan(JsonSerializer.Deserialize<PlanRequest>(body, _json)); result = new { ok = true }; break;
                case "/api/variants": result = _state.Variants(); break;
                case "/api/rows":
                    // page defaults to 0 and size to 100. A non-numeric value makes int.Parse
                    // throw, which gives a 500.
                    result = _state.Rows(q["action"], q["brand"], q["q"],
                        int.Parse(q["page"] ?? "0"), int.Parse(q["size"] ?? "100")); break;
                case "/api/apply": _state.StartApply(JsonSerializer.Deserialize<ApplyRequest>(body, _json)); result = new { ok = true }; break;
                case "/api/undo": _state.StartUndo(); result = new { ok = true }; break;
                case "/api/export":
                {
                    // The header makes browsers save the CSV as library-plan.csv instead of
                    // showing it.
                    ctx.Response.AddHeader("Content-Disposition", "attachment; filename=library-plan.csv");
                    await Send(ctx, _state.ExportCsv(), "text/csv; charset=utf-8"); return;
                }
                default: ctx.Response.StatusCode = 404; ctx.Response.Close(); return;
            }
            // A null result would serialize as the JSON literal null.
            await Send(ctx, JsonSerializer.Serialize(result, _json), "application/json");
        }
        catch (Exception ex)
        {
            // Any exception becomes a 500 whose JSON body carries the exception message under
            // error.
            ctx.Response.StatusCode = 500;
            await Send(ctx, JsonSerializer.Serialize(new { error = ex.Message }, _json), "application/json");
        }
    }

    private static async System.Threading.Tasks.Task Send(HttpListenerContext ctx, string text, string type)
    {
        // Content length comes from the UTF-8 byte count rather than the string length, because
        // non-ASCII characters take more than one byte.
        var bytes = Encoding.UTF8.GetBytes(text);
        ctx.Response.ContentType = type;
        ctx.Response.ContentLength64 = bytes.Length;
        await ctx.Response.OutputStream.WriteAsync(bytes);
        ctx.Response.Close();
    }
}

/// <summary>
/// Body of POST /api/plan. Fields missing from the JSON keep these defaults, for example
/// MinConfidence 85 and ArtistFirstLast true.
/// </summary>
public sealed class PlanRequest
{
    public string Source { get; set; } = "";
    public int RangeSize { get; set; }
    public string Mode { get; set; } = "Auto";
    public Dictionary<string, string> Overrides { get; set; } = new();
    public int MinConfidence { get; set; } = 85;
    public bool TitleFirst { get; set; }
    public bool AddMissingTrack { get; set; }
    public bool ArtistFirstLast { get; set; } = true;
    public bool NumberUnnumbered { get; set; }
}
/// <summary>
/// Body of POST /api/apply. Omitted flags default to true, and Mode defaults to copy.
/// </summary>
public sealed class ApplyRequest
{
    public string Dest { get; set; } = "";
    public string Mode { get; set; } = "copy";
    public bool IncludeDuplicates { get; set; } = true;
    public bool IncludeReview { get; set; } = true;
    public bool IncludeOther { get; set; } = true;
}
