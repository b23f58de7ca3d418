using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace HeadlinerLibrary.Server;

public sealed record LicenseStatus(bool Licensed, string Source,
    string Name, string Email, string Channel, int TrialLimit,
    string BuyUrl, string Message, bool CanRelease);

/// <summary>What's inside a signed key (tidy-tracks edition).</summary>
public sealed class LicensePayload
{
    public int V { get; set; } = 1;
    public string Product { get; set; } = "tidy-tracks";
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Email { get; set; } = "";
    public string Issued { get; set; } = "";
    public string Kind { get; set; } = "full";      // "full" or "promo"
    public string Expires { get; set; } = "";       // promo keys only
}

/// <summary>
/// Makes and checks license keys. A key is a little signed note: the
/// product name, who it is for, when it was made. The program holds only
/// the public half of the signing key, so it can check a key but can never
/// make one. Keys made by the website check out here because both sides
/// follow the same rules.
/// </summary>
public static class Licensing
{
    public const string Prefix = "HLM1-";
    public const int TrialSongLimit = 1000;
    public const string BuyUrl = "https://vendor.example/tidy-tracks";

    /// <summary>True when the store licence says this person has bought the
    /// app. Null unless the app sets it.</summary>
    public static Func<bool> StoreIsLicensed { get; set; }

    /// <summary>The store's own "buy the app" window. Null unless the app
    /// sets it.</summary>
    public static Func<Task<bool>> StorePurchase { get; set; }

    /// <summary>
    /// This is base64url with no padding. A key therefore never contains '+', '/' or '=', so the
    /// single '.' between payload and signature can't be confused with part of either half.
    /// </summary>
    static string B64(byte[] b)
        => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static byte[] UnB64Pub(string s)
    {
        // Used by the activation receipt check.
        return UnB64(s);
    }
    static byte[] UnB64(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // This puts back the '=' padding that B64 strips. A 22-character string gets two '=' and a
        // 24-character one gets none. Input that still isn't valid base64 throws, and the callers
        // catch that.
        s = s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
        return Convert.FromBase64String(s);
    }

    /// <summary>Make a key. Needs the private key; only the website does this.</summary>
    public static string Sign(LicensePayload p, ECDsa privateKey)
    {
        var opts = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(p, opts);
        byte[] sig = privateKey.SignData(payload, HashAlgorithmName.SHA256,
                                         DSASignatureFormat.Rfc3279DerSequence);
        return Prefix + B64(payload) + "." + B64(sig);
    }

    /// <summary>
    /// Check a key. Returns the details, or null with a reason. No server
    /// needed; the check is done on this computer with the public key.
    /// </summary>
    public static LicensePayload Verify(string key, ECDsa publicKey,
                                        out string reason, DateTime? now = null)
    {
        reason = "";
        try
        {
            // Whitespace is removed everywhere, not just at the ends, so a key that an email
            // client wrapped across lines still checks out.
            key = new string((key ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray());
            if (!key.StartsWith(Prefix, StringComparison.Ordinal))
            {
                reason = "That doesn't look like a Headliner license key. It should start with HLM1-";
                return null;
            }
            var parts = key.Substring(Prefix.Length).Split('.');
            if (parts.Length != 2) { reason = "The key looks incomplete. Copy the whole key from your email."; return null; }
            byte[] payload = UnB64(parts[0]);
            byte[] sig = UnB64(parts[1]);

            // The signature is checked on the raw payload bytes before any JSON is read. Nothing
            // in the payload counts until this passes.
            bool ok = publicKey.VerifyData(payload, sig, HashAlgorithmName.SHA256,
                                           DSASignatureFormat.Rfc3279DerSequence);
            if (!ok)
            {
                reason = "That key isn't valid. Check that you copied all of it.";
                return null;
            }
            // Keys are made with camelCase names, so matching here ignores case.
            var p = JsonSerializer.Deserialize<LicensePayload>(payload,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (p == null || p.Product != "tidy-tracks")
            {
                reason = "That key is for a different product.";
                return null;
            }
            if (IsRevoked(p.Id))
            {
                reason = "This key has been cancelled. Please contact Northwind Apps.";
                return null;
            }
            if (!string.IsNullOrEmpty(p.Expires))
            {
                if (!DateTime.TryParse(p.Expires, System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out var exp))
                {
                    reason = "That key couldn't be read.";
                    return null;
                }
                // Only the dates are compared, so a promo key still works on its expiry day
                // itself. The constructor and ActivateAsync pass in the guarded clock instead of
                // the plain one.
                if ((now ?? DateTime.Now).Date > exp.Date)
                {
                    reason = $"This trial key expired on {exp:MMMM d, yyyy}. You can buy the full version to keep going.";
                    return null;
                }
            }
            return p;
        }
        catch
        {
            // Any malformed base64, a bad signature encoding or broken JSON ends up here with one
            // generic message.
            reason = "That key couldn't be read. Check that you copied all of it.";
            return null;
        }
    }

    /// <summary>
    /// The list is loaded on the first call and kept for the life of the process. If the resource
    /// is missing or can't be read, the set stays empty and no key counts as revoked.
    /// </summary>
    static HashSet<string> _revoked;

    public static bool IsRevoked(string id)
    {
        // Cancelled key ids from the "revoked-keys.txt" resource, one per line.
        if (_revoked == null)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using var stream = typeof(Licensing).Assembly
                    .GetManifestResourceStream("revoked-keys.txt");
                if (stream != null)
                {
                    var text = new StreamReader(stream).ReadToEnd();
                    foreach (var line in text.Split('\n'))
                    {
                        var scrubbed = line.Trim();
                        // Trim also drops the '\r' left over from CRLF line endings. Lines
                        // starting with '#' are skipped, and ids are matched ignoring case.
                        if (scrubbed.Length > 0 && scrubbed[0] != '#') set.Add(scrubbed);
                    }
                }
            }
            catch { }
            _revoked = set;
        }
        return _revoked.Contains(id);
    }

    public static ECDsa LoadPublicKey(string resource = "license-public.json")
    {
        try
        {
            // The public key travels inside the program as a small embedded
            // file, so nothing is missing or can be swapped out.
            using var stream = typeof(Licensing).Assembly
                .GetManifestResourceStream(resource);
            if (stream == null) return null;
            var text = new StreamReader(stream).ReadToEnd();
            // If the "publicKey" entry is missing, this throws and the caller gets null.
            // LicenseState then can't check keys at all.
            string b64 = JsonSerializer.Deserialize<Dictionary<string, string>>(text)["publicKey"];
            var ec = ECDsa.Create();
            ec.ImportSubjectPublicKeyInfo(Convert.FromBase64String(b64), out _);
            return ec;
        }
        catch { return null; }
    }
}

/// <summary>A server's stamped answer, tied to one key and one computer.</summary>
public sealed class Receipt
{
    public int V { get; set; }
    public string LicenseId { get; set; } = "";
    public string MachineHash { get; set; } = "";
    public string Issued { get; set; } = "";
}

public sealed class ActivationException : Exception
{
    public string Code { get; }
    public ActivationException(string code, string msg) : base(msg) { Code = code; }
}

/// <summary>
/// Talks to the activation server. It tells the server which key it has and
/// a fingerprint of this computer, and gets back a stamped answer of its own.
///
/// The fingerprint is a hash made from the computer's own install id
/// (Windows' MachineGuid) with a per-app label in front. Where no such id
/// can be read, a random id kept in the data folder is used instead.
/// </summary>
public static class Activation
{
    /// <summary>
    /// The environment variable, when set, takes the place of the built-in server address.
    /// </summary>
    public static string ServerUrl =>
        Environment.GetEnvironmentVariable("HLM_ACTIVATION_URL")
        ?? "https://vendor.example/hlm-license/api.php";

    public static string MachineHash(string dataDir)
    {
        string guid = "";
        try
        {
            if (OperatingSystem.IsWindows())
                guid = Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography",
                    "MachineGuid", "") as string ?? "";
        }
        catch { }

        // If no MachineGuid can be read, the fallback is a random id kept in a file. If even that
        // file can't be written, the machine name is used, which can be the same on more than one
        // computer.
        if (guid == "")
        {
            // No usable id: keep a random one of our own in the data folder.
            string idFile = Path.Combine(dataDir, "machine.id");
            try
            {
                Directory.CreateDirectory(dataDir);
                if (!File.Exists(idFile))
                    File.WriteAllText(idFile, Guid.NewGuid().ToString());
                guid = File.ReadAllText(idFile).Trim();
            }
            catch { guid = Environment.MachineName; }
        }

        // The label in front means the same MachineGuid gives a different hash than it would for
        // any other use. The result is 64 lowercase hex characters.
        var bytes = Encoding.UTF8.GetBytes("tidy-tracks|" + guid);
        return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    }

    public static Receipt VerifyReceipt(string receipt, ECDsa serverKey,
                                        string licenseId, string machineHash)
    {
        try
        {
            var halves = (receipt ?? "").Trim().Split('.');
            if (halves.Length != 2) return null;
            byte[] payload = Licensing.UnB64Pub(halves[0]);
            byte[] sig = Licensing.UnB64Pub(halves[1]);
            if (!serverKey.VerifyData(payload, sig, HashAlgorithmName.SHA256,
                                      DSASignatureFormat.Rfc3279DerSequence))
                return null;
            var r = JsonSerializer.Deserialize<Receipt>(payload,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // The receipt must name this key's id and this computer's hash. A correctly signed
            // receipt copied from another computer or another key is therefore refused.
            if (r == null || r.LicenseId != licenseId || r.MachineHash != machineHash)
                return null;
            return r;
        }
        catch { return null; }
    }

    static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>Send one action to the server. Returns the signed receipt,
    /// or "" when the answer holds none. Throws ActivationException.</summary>
    public static async Task<string> CallAsync(string action, string key,
                                               string machineHash,
                                               string appVersion)
    {
        HttpResponseMessage resp;
        try
        {
            string req = JsonSerializer.Serialize(new
                {
                    key = key.Trim(),
                    machine = machineHash,
                    machineName = Environment.MachineName,
                    appVersion
                });
            // The action is added with '&' if the address already has a query string, and with '?'
            // otherwise.
            resp = await Http.PostAsync(
                ServerUrl + (ServerUrl.Contains('?') ? "&" : "?") + "a=" + action,
                new StringContent(req, Encoding.UTF8, "application/json"));
        }
        catch
        {
            throw new ActivationException("offline",
                "Couldn't reach the activation server. Check your internet connection and try again.");
        }

        // A body that isn't a JSON object, such as an HTML error page, ends up as the "server"
        // error.
        string body = await resp.Content.ReadAsStringAsync();
        Dictionary<string, JsonElement> data = null;
        try { data = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(body); } catch { }
        if (data == null)
            throw new ActivationException("server",
                "The activation server gave an unexpected answer. Please try again in a few minutes.");

        // Success needs both an HTTP success status and "ok": true. A success answer with no
        // receipt gives "", which VerifyReceipt then refuses.
        if (resp.IsSuccessStatusCode
            && data.TryGetValue("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
            return data.TryGetValue("receipt", out var r) ? (r.GetString() ?? "") : "";

        // If the server gives no code or message, the code defaults to "server" and the message to
        // a generic text.
        string code = data.TryGetValue("code", out var c) ? (c.GetString() ?? "server") : "server";
        string message = data.TryGetValue("error", out var e) ? (e.GetString() ?? "Activation failed.") : "Activation failed.";
        throw new ActivationException(code, message);
    }
}

/// <summary>
/// The app's licence for this computer: is a valid key in the data folder,
/// with the clock guarded so winding the date back can't reopen the trial.
/// With an activation server wired in, a key only counts while a receipt
/// for this computer sits next to it.
/// </summary>
public sealed class LicenseState
{
    readonly string _dir, _file, _receiptFile;
    readonly ECDsa _pub, _srv;
    readonly string _machine;
    LicensePayload _key;
    string _rawKey = "";

    /// <summary>True when a signed activation receipt is what makes a key
    /// count on this computer.</summary>
    public bool ServerManaged => _srv != null;

    public LicenseState(string dataDir, ECDsa publicKey = null, ECDsa serverKey = null, string machineHash = null)
    {
        _dir = dataDir;
        _file = Path.Combine(dataDir, "license.key");
        _receiptFile = Path.Combine(dataDir, "license.receipt");
        _pub = publicKey ?? Licensing.LoadPublicKey("license-public.json");
        // The bundled server key is only loaded when no public key was passed in. A caller who
        // passes a public key without a server key gets a state that isn't server-managed.
        _srv = serverKey ?? (publicKey == null
            ? Licensing.LoadPublicKey("activation-public.json") : null);
        _machine = machineHash ?? Activation.MachineHash(dataDir);
        try
        {
            if (File.Exists(_file) && _pub != null)
            {
                string raw = File.ReadAllText(_file);
                string reason;
                // Even this startup check moves the last-seen date forward.
                var p = Licensing.Verify(raw, _pub, out reason, GuardedNow(dataDir));
                if (p != null)
                {
                    // When server-managed, a valid key with no matching receipt for this computer
                    // is ignored, and the app starts unlicensed.
                    if (_srv == null
                        || (File.Exists(_receiptFile)
                            && Activation.VerifyReceipt(File.ReadAllText(_receiptFile),
                                                        _srv, p.Id, _machine) != null))
                    {
                        _key = p;
                        _rawKey = raw;
                    }
                }
            }
        }
        catch { }
    }

    /// <summary>Today's date, but never earlier than the last one seen. Stops
    /// winding the clock back from making a dated key look valid again.</summary>
    static DateTime GuardedNow(string dataDir)
    {
        string seen = Path.Combine(dataDir, "lastseen.txt");
        DateTime now = DateTime.Now;
        try
        {
            if (File.Exists(seen)
                && DateTime.TryParse(File.ReadAllText(seen), System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var last)
                && last > now)
                now = last;
            Directory.CreateDirectory(dataDir);
            // The "s" format is an invariant sortable timestamp, so the TryParse above reads it
            // back the same way in any culture.
            File.WriteAllText(seen, now.ToString("s"));
        }
        catch { }
        return now;
    }

    /// <summary>A key stored in the data folder, or the store licence.
    /// Either one means the user has paid.</summary>
    public bool IsLicensed => _key != null || (Licensing.StoreIsLicensed?.Invoke() ?? false);

    public LicenseStatus Status(string message = "")
    {
        bool store = Licensing.StorePurchase != null;
        if (_key != null)
            return new LicenseStatus(true,
                _key.Kind == "promo" ? "promo" : "key",
                _key.Name, _key.Email, store ? "store" : "web", Licensing.TrialSongLimit,
                Licensing.BuyUrl,
                message != "" ? message
                : _key.Kind == "promo" && _key.Expires != ""
                    ? "Trial key, works until " + DateTime.Parse(_key.Expires, System.Globalization.CultureInfo.InvariantCulture).ToString("MMMM d, yyyy") + "."
                    : "",
                // Server-managed keys hold a seat on this computer, so the
                // app puts a release button next to them.
                ServerManaged);
        if ((Licensing.StoreIsLicensed?.Invoke() ?? false))
            return new LicenseStatus(true, "store", "", "", "store", Licensing.TrialSongLimit,
                Licensing.BuyUrl, message, false);
        return new LicenseStatus(false, "none", "", "", store ? "store" : "web", Licensing.TrialSongLimit,
            Licensing.BuyUrl, message, false);
    }

    /// <summary>
    /// Case and runs of whitespace are ignored, so "  Ann   Lee " matches "ann lee". Spelling still
    /// has to be exact.
    /// </summary>
    static string Norm(string n) => string.Join(" ", (n ?? "").Split(null as char[],
        StringSplitOptions.RemoveEmptyEntries)).ToLowerInvariant();

    static string Ver()
    {
        // Only the first three parts of the version are sent, for example "2.4.1".
        return typeof(LicenseState).Assembly.GetName().Version?.ToString(3) ?? "";
    }

    /// <summary>Check and remember a key. Throws ArgumentException (with a
    /// user-facing message) if it won't do. With the activation server wired
    /// in, the server must also accept the key for this computer.</summary>
    public async Task<LicenseStatus> ActivateAsync(string key, string name)
    {
        if (_pub == null)
            throw new InvalidOperationException(
                "This copy can't check license keys yet. Please reinstall from the official download.");
        string reason;
        var p = Licensing.Verify(key, _pub, out reason, GuardedNow(_dir))
                ?? throw new ArgumentException(reason);
        // The name is checked before the server is contacted, so a wrong name never uses up a
        // seat.
        if (Norm(name) != Norm(p.Name))
            throw new ArgumentException("The name doesn't match this key. Type the name exactly as it appears in your email.");

        if (_srv != null)
        {
            // Server-managed: the server signs a receipt for this computer
            // and counts its seats. Any failure to get one refuses the key.
            string receipt;
            try
            {
                receipt = await Activation.CallAsync("activate", key, _machine, Ver());
            }
            catch (ActivationException e)
            {
                throw new ArgumentException(e.Message);
            }
            if (Activation.VerifyReceipt(receipt, _srv, p.Id, _machine) == null)
                throw new ArgumentException("The activation server's answer couldn't be verified. Please try again.");
            // The receipt is saved before the key. On the next start, a key without its receipt
            // isn't accepted when server-managed.
            Directory.CreateDirectory(_dir);
            File.WriteAllText(_receiptFile, receipt);
        }

        Directory.CreateDirectory(_dir);
        // The key is stored trimmed. Any whitespace inside it is kept and gets removed again by
        // Verify when the file is loaded.
        File.WriteAllText(_file, key.Trim());
        _key = p;
        _rawKey = key.Trim();
        return Status("Unlocked. Thank you!");
    }

    /// <summary>Let another computer use this key: free up this one's seat.</summary>
    public async Task<LicenseStatus> ReleaseAsync()
    {
        if (_key == null || _srv == null)
            throw new InvalidOperationException("Nothing to release.");
        try
        {
            await Activation.CallAsync("release", _rawKey, _machine, Ver());
        }
        catch (ActivationException e) when (e.Code != "offline")
        {
            // The server answered with an error; still let this computer go.
        }
        catch (ActivationException e)
        {
            throw new ArgumentException(e.Message);
        }
        // The key and receipt files are deleted even if deleting them fails partway. The in-memory
        // state is cleared first, so this session counts as unlicensed either way.
        Lock();
        return Status("This computer was released. You can use your key on another computer.");
    }

    void Lock()
    {
        _key = null;
        _rawKey = "";
        try { File.Delete(_file); } catch { }
        try { File.Delete(_receiptFile); } catch { }
    }

    /// <summary>
    /// Refresh the seat while we can: verify the key again so a refunded
    /// or revoked key quietly stops being recognised. Only a clear "no"
    /// forgets the key; being offline changes nothing.
    /// </summary>
    public async Task CheckInAsync()
    {
        // There is nothing to recheck without a key that is server-managed.
        if (_key == null || _srv == null || _rawKey == "") return;
        try
        {
            await Activation.CallAsync("activate", _rawKey, _machine, Ver());
        }
        catch (ActivationException e) when (e.Code == "revoked" || e.Code == "expired"
            || e.Code == "limit" || e.Code == "seat_in_use" || e.Code == "bad_key")
        {
            Lock();
        }
        catch { }             // offline / server down: stay unlocked
    }

    /// <summary>An even pick across the whole list, for the trial preview.</summary>
    public static List<T> TrialSample<T>(List<T> items, int limit)
    {
        // When the list already fits, the same list object is handed back rather than a copy. A
        // limit of zero with a non-empty list gives an empty result.
        if (items.Count <= limit) return items;
        var keep = new List<T>(limit);
        for (int t = 0; t < limit; t++)
            keep.Add(items[(int)((long)t * items.Count / limit)]);
        return keep;
    }
}
