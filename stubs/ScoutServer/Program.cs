// Stand-in for the community server (https://scout-api.example and https://guide.caldalia.example), so that
// the program's network jobs can run here. It is NOT the real server, which cannot be had: it answers every
// call ApiClient makes, computing each answer from what was sent and what it stored as JSON files in the data
// folder. Start it with run.sh (see README, "The stand-in server").
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

// ---- Options: --data DIR --pfx FILE [--blocked V[,V]]... [--message TEXT] [--message-id ID] [--releases DIR]
var opts = new Dictionary<string, List<string>>();
for (var i = 0; i + 1 < args.Length; i += 2) (opts.TryGetValue(args[i], out var l) ? l : opts[args[i]] = []).Add(args[i + 1]);
string? Opt(string n) => opts.TryGetValue(n, out var l) ? l[^1] : null;
var dataDir = Path.GetFullPath(Opt("--data") ?? throw new ArgumentException("--data DIR is required"));
var pfx = Opt("--pfx") ?? throw new ArgumentException("--pfx FILE is required");
var blocked = (opts.GetValueOrDefault("--blocked") ?? []).SelectMany(v => v.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)).ToHashSet();
var msgText = Opt("--message");
var msgId = Opt("--message-id") ?? (msgText is null ? null : BitConverter.ToUInt32(SHA256.HashData(Encoding.UTF8.GetBytes(msgText)), 0).ToString());
var releases = Opt("--releases") is { } r ? Path.GetFullPath(r) : null;
Directory.CreateDirectory(dataDir);
var store = new Store(dataDir);
var signer = ReleaseKey(Path.Combine(dataDir, "release-key.pem"));
var devices = new Dictionary<string, Device>();          // device code -> pending approval (kept in memory)
var linkCodes = new Dictionary<string, (int Id, DateTimeOffset Until)>();
string[] kinds = ["npcs", "objects", "quests", "trainers", "vendors", "loot", "flights"];
const string Site = "https://guide.caldalia.example";
const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";   // DeviceLink.CodeAlphabet

var builder = WebApplication.CreateBuilder();
builder.Logging.AddFilter("Microsoft", LogLevel.Warning).AddFilter("Microsoft.Hosting.Lifetime", LogLevel.Information);
builder.Services.AddRequestDecompression();
builder.WebHost.ConfigureKestrel(k =>
{
    k.Limits.MaxRequestBodySize = 100L << 20;
    k.Listen(IPAddress.Loopback, 443, l => l.UseHttps(pfx, ""));
});
var app = builder.Build();
app.Use(async (ctx, next) =>
{
    await next();
    Console.WriteLine($"{DateTime.Now:HH:mm:ss} {ctx.Request.Method} {ctx.Request.Host}{ctx.Request.Path}{ctx.Request.QueryString} -> {ctx.Response.StatusCode}");
});
app.UseRequestDecompression();
Console.WriteLine($"stand-in server: data {dataDir}, releases {releases ?? "(none)"}, blocked [{string.Join(",", blocked)}], message {msgId ?? "(none)"}");

// ---- Contributors
app.MapPost("/api/bidrag/registrera", (NameBody b) =>
{
    lock (store)
    {
        var name = (b.Name ?? "").Trim();
        if (NameRule(name) is { } e) return Err(e.Status, e.Code, e.Detail);
        var m = store.Add(name);
        return Results.Json(new { id = m.Id, key = m.Keys[0], name = m.Name });
    }
});

app.MapPost("/api/bidrag/koppla", (CodeBody b) =>
{
    lock (store)
    {
        var code = (b.Code ?? "").Trim().Replace("-", "").ToUpperInvariant();
        if (!linkCodes.Remove(code, out var lc) || lc.Until < DateTimeOffset.UtcNow || store.ById(lc.Id) is not { } m)
            return Err(400, "bad-code", "unknown or expired link code");
        var key = store.NewKey(m);
        return Results.Json(new { id = m.Id, key, name = m.Name });
    }
});

// ---- Device link: the program polls while the site page approves or denies the code
app.MapPost("/api/bidrag/enhet", (DeviceBody b) =>
{
    lock (store)
    {
        var d = new Device(RandomCode(), Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32)), DateTimeOffset.UtcNow.AddMinutes(10), b.Platform ?? "", b.Version ?? "");
        devices[d.DeviceCode] = d;
        return Results.Json(new { userCode = d.UserCode, deviceCode = d.DeviceCode, url = $"{Site}/enhet?kod={d.UserCode}", expiresIn = 600, interval = 5 });
    }
});

app.MapPost("/api/bidrag/enhet/status", (DeviceStatusBody b) =>
{
    lock (store)
    {
        if (b.DeviceCode is null || !devices.TryGetValue(b.DeviceCode, out var d)) return Err(400, "bad-code", "unknown device code");
        if (d.Status == "pending" && d.Expires < DateTimeOffset.UtcNow) d.Status = "expired";
        if (d.Status != "pending") devices.Remove(d.DeviceCode);   // a final answer is given once
        return d.Status == "approved" && store.ById(d.MemberId) is { } m
            ? Results.Json(new { status = "approved", id = m.Id, key = d.Key, name = m.Name })
            : Results.Json(new { status = d.Status });
    }
});

// ---- Uploads (bearer key)
app.MapPost("/api/bidrag/ladda-upp", async (HttpContext ctx) =>
{
    if (Who(ctx) is not { } m) return Unauthorized();
    Dictionary<object, object?> fdb;
    try
    {
        fdb = new Lua(Encoding.UTF8.GetString(await Body(ctx)).TrimStart('\uFEFF')).Globals().GetValueOrDefault("ForeverScoutDB") as Dictionary<object, object?>
            ?? throw new FormatException("no ForeverScoutDB table");
    }
    catch (Exception e) when (e is FormatException or ArgumentException or OverflowException) { return Err(400, "invalid", e.Message); }
    if (fdb.GetValueOrDefault("addon") is string addon && blocked.Contains(addon))
        return Err(403, "addon-blocked", $"add-on version {addon} is blocked; update the add-on");
    lock (store)
    {
        var last = m.LastSeq;
        var top = Math.Max(last, Lua.Int(fdb.GetValueOrDefault("seq")) ?? 0);
        var accepted = new Dictionary<string, int>();
        var fresh = new List<Find>();
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        foreach (var kind in kinds)
        {
            if (fdb.GetValueOrDefault(kind) is not Dictionary<object, object?> section) continue;
            foreach (var (id, v) in section)
            {
                // Only entries newer than what this contributor already sent count.
                if (v is not Dictionary<object, object?> e || Lua.EntrySeq(e) is not { } q || q <= last) continue;
                accepted[kind] = accepted.GetValueOrDefault(kind) + 1;
                top = Math.Max(top, q);
                var idText = Convert.ToString(id, CultureInfo.InvariantCulture)!;
                if (store.State.Finds.ContainsKey(kind + ":" + idText)) continue;
                var name = e.GetValueOrDefault("n") as string ?? e.GetValueOrDefault("name") as string ?? $"{kind} {idText}";
                var f = new Find(kind, idText, name, $"{Site}/fynd/{kind}/{Uri.EscapeDataString(idText)}", m.Id, now);
                store.State.Finds[kind + ":" + idText] = f;
                fresh.Add(f);
            }
        }
        foreach (var (k, n) in accepted) m.Counts[k] = m.Counts.GetValueOrDefault(k) + n;
        m.Points += accepted.Values.Sum() + 10 * fresh.Count;
        m.Confirmed += fresh.Count;
        m.Recent = [.. fresh.AsEnumerable().Reverse().Concat(m.Recent).Take(10)];
        m.LastSeq = top;
        m.Uploads++;
        m.LastUpload = now;
        store.Save();
        return Results.Json(new
        {
            accepted, lastSeq = top, points = m.Points, rank = store.Rank(m),
            newConfirmed = fresh.Select(f => new { kind = f.Kind, id = f.Id, name = f.Name, url = f.Url }),
        });
    }
});

app.MapPost("/api/bidrag/hotfix", async (HttpContext ctx) =>
{
    if (Who(ctx) is null) return Unauthorized();
    var data = await Body(ctx);
    if (data.Length < 4 || Encoding.ASCII.GetString(data, 0, 4) != "XFTH") return Err(400, "not-dbcache", "not a DBCache.bin (no XFTH header)");
    return Results.Json(new { stored = true, sha256 = store.Blob("hotfix", data, ".bin") });
});

app.MapPost("/api/bidrag/varelser", async (HttpContext ctx) =>
{
    if (Who(ctx) is null) return Unauthorized();
    var data = await Body(ctx);
    if (WdbRecords(data) is not { } n) return Err(400, "bad-file", "not a creaturecache.wdb (WMOB)");
    store.Blob("varelser", data, ".wdb");
    return Results.Json(new { stored = true, creatures = n });
});

app.MapPost("/api/bidrag/bild", async (HttpContext ctx) =>
{
    if (Who(ctx) is not { } m) return Unauthorized();
    if (!ctx.Request.HasFormContentType) return Err(400, "invalid", "multipart form expected");
    var form = await ctx.Request.ReadFormAsync();
    if (form.Files["bild"] is not { } file) return Err(400, "bad-file", "no picture part 'bild'");
    if (file.Length > 1_500_000) return Err(413, "too-large", "a picture may be at most 1.5 MB");
    using var ms = new MemoryStream();
    await file.CopyToAsync(ms);
    var jpeg = ms.ToArray();
    if (jpeg.Length < 3 || jpeg[0] != 0xFF || jpeg[1] != 0xD8 || jpeg[2] != 0xFF) return Err(400, "bad-file", "not a JPEG");
    JsonElement meta;
    try { meta = JsonDocument.Parse(form["meta"].ToString()).RootElement; }
    catch (JsonException) { return Err(400, "invalid", "meta is not JSON"); }
    string? Str(string n) => meta.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    var sha = Str("sha") is { Length: 64 } s ? s : Convert.ToHexStringLower(SHA256.HashData(jpeg));
    lock (store)
    {
        if (store.State.Shots.Any(x => x.Sha == sha || (x.By == m.Id && x.Code == Str("c"))))
            return Results.Json(new { ok = true, status = "duplicate" });
        var fileName = store.Blob("bilder", jpeg, ".jpg") + ".jpg";
        long? npc = meta.TryGetProperty("id", out var idEl) && idEl.TryGetInt64(out var id) ? id : null;
        store.State.Shots.Add(new Shot(m.Id, sha, Str("c") ?? "", Str("k") ?? "npc", npc, Str("n") ?? "", fileName, "pending"));
        store.Save();
        return Results.Json(new { ok = true, status = "queued" });
    }
});

app.MapPost("/api/bidrag/auktioner", async (HttpContext ctx) =>
{
    if (Who(ctx) is null) return Unauthorized();
    JsonElement doc;
    try { doc = JsonDocument.Parse(await Body(ctx)).RootElement; }
    catch (JsonException) { return Err(400, "invalid", "body is not JSON"); }
    if (doc.ValueKind != JsonValueKind.Object || !doc.TryGetProperty("v", out var v) || v.ToString() != "1"
        || !doc.TryGetProperty("rows", out var rows) || rows.ValueKind != JsonValueKind.Array)
        return Err(400, "invalid", "expected {v:1, source, rows:[...]}");
    int accepted = 0, skipped = 0;
    lock (store)
    {
        var prices = store.Auctions();
        foreach (var row in rows.EnumerateArray())
        {
            // [itemId, realm, faction, "yyyy-MM-dd", minPrice, qty|null]; a row no cheaper than the stored one is skipped.
            if (row.ValueKind != JsonValueKind.Array || row.GetArrayLength() != 6 || !row[0].TryGetInt32(out var item) || item is < 1 or > 9_999_999
                || row[1].GetString() is not { Length: > 0 } realm || row[2].GetString() is not ("alliance" or "horde" or "neutral")
                || !DateOnly.TryParseExact(row[3].GetString(), "yyyy-MM-dd", out _) || !row[4].TryGetInt64(out var price) || price is < 1 or > 500_000_000)
            { skipped++; continue; }
            var key = $"{item}|{realm}|{row[2].GetString()}|{row[3].GetString()}";
            if (prices.TryGetValue(key, out var old) && old <= price) { skipped++; continue; }
            prices[key] = price;
            accepted++;
        }
        store.SaveAuctions();
    }
    return Results.Json(new { accepted, skipped });
});

// ---- Account
app.MapGet("/api/bidrag/jag", (HttpContext ctx) =>
{
    if (Who(ctx) is not { } m) return Unauthorized();
    lock (store)
    {
        var shots = store.State.Shots.Where(s => s.By == m.Id).ToList();
        var pending = shots.Count(s => s.Status == "pending");
        return Results.Json(new
        {
            name = m.Name, points = m.Points, rank = store.Rank(m),
            counts = kinds.ToDictionary(k => k, k => m.Counts.GetValueOrDefault(k)),
            recent = m.Recent.Select(f => new { kind = f.Kind, id = f.Id, name = f.Name, url = f.Url }),
            confirmed = m.Confirmed, uploads = m.Uploads, lastUpload = m.LastUpload,
            pendingPoints = 5 * pending,   // a picture earns its points once reviewed
            pendingFinds = shots.Where(s => s.Status == "pending" && s.NpcId is not null).Select(s => s.NpcId).Distinct().Count(),
            media = new { published = shots.Count(s => s.Status == "published"), pending, rejected = shots.Count(s => s.Status == "rejected") },
            message = msgText is null ? null : new { id = msgId, text = msgText },
        });
    }
});

app.MapGet("/api/scout/bildlista", () =>
{
    lock (store)
        return Results.Json(new
        {
            built = DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            ids = store.State.Shots.Where(s => s.Kind == "npc" && s.NpcId > 0).Select(s => s.NpcId!.Value).Distinct().Order(),
        });
});

// ---- Signed release: manifest and files from the releases folder
app.MapGet("/api/bidrag/version", (string? kanal) => Results.Text(Manifest(kanal == "beta"), "application/json"));
app.MapGet("/scout/{file}", (string file) =>
    ReleaseFiles(true).Concat(ReleaseFiles(false)).FirstOrDefault(f => f.Name == file) is { } f
        ? Results.File(f.FullName, "application/octet-stream") : Results.NotFound());

// ---- Site pages (served on both host names)
app.MapGet("/enhet", (string? kod) => Page("Approve a device",
    $"<form method=post action=/enhet><p>Code shown in ForeverScout: <input name=kod value='{H(kod)}'></p>" +
    "<p>Contributor name (an existing one is reused): <input name=namn></p>" +
    "<button name=svar value=godkann>Approve</button> <button name=svar value=neka>Deny</button></form>"));

app.MapPost("/enhet", async (HttpContext ctx) =>
{
    var f = await ctx.Request.ReadFormAsync();
    var code = f["kod"].ToString().Replace("-", "").Trim().ToUpperInvariant();
    lock (store)
    {
        var d = devices.Values.FirstOrDefault(x => x.UserCode == code && x.Status == "pending" && x.Expires > DateTimeOffset.UtcNow);
        if (d is null) return Page("Approve a device", $"<p>No device is waiting for the code {H(code)} (wrong, used or expired).</p>", 404);
        if (f["svar"] != "godkann") { d.Status = "denied"; return Page("Device denied", $"<p>The code {H(code)} was denied.</p>"); }
        if (SiteMember(f["namn"].ToString(), out var why) is not { } m) return Page("Approve a device", $"<p>That name cannot be used: {H(why)}.</p>", 400);
        (d.Status, d.MemberId, d.Key) = ("approved", m.Id, store.NewKey(m));
        return Page("Device approved", $"<p>The device ({H(d.Platform)} {H(d.Version)}) is now linked to {H(m.Name)}.</p>");
    }
});

app.MapGet("/koppla", () => Page("Link code", "<form method=post action=/koppla><p>Contributor name: <input name=namn></p><button>Get a link code</button></form>"));
app.MapPost("/koppla", async (HttpContext ctx) =>
{
    var f = await ctx.Request.ReadFormAsync();
    lock (store)
    {
        if (SiteMember(f["namn"].ToString(), out var why) is not { } m) return Page("Link code", $"<p>That name cannot be used: {H(why)}.</p>", 400);
        var code = RandomCode();
        linkCodes[code] = (m.Id, DateTimeOffset.UtcNow.AddMinutes(10));
        return Page("Link code", $"<p>Link code for {H(m.Name)}, valid 10 minutes: <b>{code}</b></p>");
    }
});

app.MapGet("/fynd/{kind}/{id}", (string kind, string id) =>
{
    lock (store)
        return store.State.Finds.TryGetValue(kind + ":" + id, out var f)
            ? Page(f.Name, $"<p>{H(f.Kind)} {H(f.Id)}, first reported by {H(store.ById(f.By)?.Name)} at {DateTimeOffset.FromUnixTimeSeconds(f.At):u}.</p>")
            : Page("Not found", "<p>No such find.</p>", 404);
});
app.MapGet("/", () => Page("ForeverScout guide (stand-in)", string.Join("", new[] { "guide", "faq", "villkor", "integritet", "rapportera", "bilder", "ladda-ner", "koppla" }.Select(p => $"<p><a href=/{p}>/{p}</a></p>"))));
app.MapGet("/guide", () => { lock (store) return Page("Guide", $"<p>{store.State.Finds.Count} finds from {store.State.Members.Count} contributors.</p>"); });
app.MapGet("/faq", () => Page("FAQ", "<p>Questions and answers about ForeverScout.</p>"));
app.MapGet("/villkor", () => Page("Terms", "<p>The terms of use.</p>"));
app.MapGet("/integritet", () => Page("Privacy", "<p>What is stored: the uploads, pictures and the name you chose.</p>"));
app.MapGet("/rapportera", (string? plattform, string? version) => Page("Report a bug", $"<p>Bug report for ForeverScout {H(version)} ({H(plattform)}).</p>"));
app.MapGet("/bilder", () => { lock (store) return Page("Pictures", $"<p>{store.State.Shots.Count} pictures, {store.State.Shots.Count(s => s.Status == "pending")} awaiting review.</p>"); });
app.MapGet("/ladda-ner", () => Page("Download", string.Join("", ReleaseFiles(false).Select(f => $"<p><a href=/scout/{H(f.Name)}>{H(f.Name)}</a></p>")) is { Length: > 0 } l ? l : "<p>No release.</p>"));

app.Run();

// ---- Helpers
static IResult Err(int status, string code, string detail) => Results.Json(new { code, detail }, statusCode: status);
static IResult Unauthorized() => Err(401, "unauthorized", "missing or unknown key");
static string H(string? s) => WebUtility.HtmlEncode(s ?? "");
static IResult Page(string title, string body, int status = 200) => Results.Content(
    $"<!doctype html><html><head><meta charset=utf-8><title>{H(title)}</title></head><body><h1>{H(title)}</h1>{body}" +
    "<p><small>Stand-in for the community server.</small></p></body></html>", "text/html; charset=utf-8", Encoding.UTF8, status);
static async Task<byte[]> Body(HttpContext ctx) { using var ms = new MemoryStream(); await ctx.Request.Body.CopyToAsync(ms); return ms.ToArray(); }
static string RandomCode() => string.Concat(Enumerable.Range(0, 8).Select(_ => Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)]));

Member? Who(HttpContext ctx)
{
    var h = ctx.Request.Headers.Authorization.ToString();
    if (!h.StartsWith("Bearer ", StringComparison.Ordinal)) return null;
    lock (store) return store.State.Members.FirstOrDefault(m => m.Keys.Contains(h[7..].Trim()));
}

// The name rules: 3 to 24 characters; letters, digits, space, '_' and '-'; not taken (ignoring case).
(int Status, string Code, string Detail)? NameRule(string name) =>
    name.Length is < 3 or > 24 ? (400, "name-length", "the name must be 3 to 24 characters")
    : !name.All(c => char.IsLetterOrDigit(c) || c is ' ' or '_' or '-') ? (400, "name-chars", "letters, digits, space, _ and - only")
    : store.ByName(name) is not null ? (409, "name-taken", "that name is taken") : null;

// The site's name field: the contributor of that name, else a new one when the name is allowed.
Member? SiteMember(string raw, out string why)
{
    var name = raw.Trim();
    why = "";
    if (store.ByName(name) is { } m) return m;
    if (NameRule(name) is { } e) { why = e.Detail; return null; }
    return store.Add(name);
}

// creaturecache.wdb: "BOMW", a header of 24 bytes (20 in old clients), then records of id, length, data up to
// an id 0 / length 0 end mark or the end of the file. Null when neither header size walks to a clean end.
static int? WdbRecords(byte[] d)
{
    if (d.Length < 20 || Encoding.ASCII.GetString(d, 0, 4) != "BOMW") return null;
    foreach (var header in new[] { 24, 20 })
    {
        int p = header, n = 0;
        while (p + 8 <= d.Length)
        {
            uint id = BitConverter.ToUInt32(d, p), len = BitConverter.ToUInt32(d, p + 4);
            if (id == 0 && len == 0) { p = d.Length; break; }
            if (len > d.Length - p - 8) break;
            p += 8 + (int)len;
            n++;
        }
        if (p == d.Length) return n;
    }
    return null;
}

IEnumerable<FileInfo> ReleaseFiles(bool beta)
{
    var dir = releases is null ? null : beta ? Path.Combine(releases, "beta") : releases;
    return dir is not null && Directory.Exists(dir) ? new DirectoryInfo(dir).GetFiles() : [];
}

// The manifest in ReleaseVerifier's newest form: a sorted "signed" list, signatureAll over the canonical
// JSON of those fields, and per file the FileMessage signature. Signed with the stand-in's own key, so the
// program, which trusts only its release keys, refuses it.
string Manifest(bool beta)
{
    var files = beta ? ReleaseFiles(false).Concat(ReleaseFiles(true)).ToList() : ReleaseFiles(false).ToList();   // beta: the newest of both
    var fields = new SortedDictionary<string, object>(StringComparer.Ordinal) { ["v"] = 1L };
    var fileRx = new Regex(@"^(client|lite|addon|mac|linux)-(\d{1,4}(?:\.\d{1,6}){0,3})\.[A-Za-z0-9.]{1,20}$");
    var newest = File.GetLastWriteTimeUtc(Path.Combine(dataDir, "release-key.pem"));
    foreach (var g in files.Select(x => (x, m: fileRx.Match(x.Name))).Where(p => p.m.Success).GroupBy(p => p.m.Groups[1].Value))
    {
        var (file, m) = g.MaxBy(p => Version.Parse(p.m.Groups[2].Value.Contains('.') ? p.m.Groups[2].Value : p.m.Groups[2].Value + ".0"));
        string kind = m.Groups[1].Value, ver = m.Groups[2].Value, sha = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(file.FullName)));
        fields[kind] = ver;
        fields[kind + "File"] = file.Name;
        fields[kind == "client" ? "sha256" : kind + "Sha256"] = sha;
        fields[kind + "Sig"] = Sign($"ForeverScout-file/v1\n{kind}\n{ver}\n{sha}");
        if (file.LastWriteTimeUtc > newest) newest = file.LastWriteTimeUtc;
    }
    fields["issued"] = newest.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
    fields["blockedAddons"] = blocked.Order().ToArray();
    fields["signed"] = string.Join(",", fields.Keys.Append("signed").Order(StringComparer.Ordinal));
    var canonical = "{" + string.Join(",", fields.Select(p => Json(p.Key) + ":" + (p.Value switch { long n => n.ToString(CultureInfo.InvariantCulture), string[] a => "[" + string.Join(",", a.Select(Json)) + "]", _ => Json((string)p.Value) }))) + "}";
    var doc = fields.ToDictionary(p => p.Key, p => p.Value);
    doc["signatureAll"] = Sign(canonical);
    return JsonSerializer.Serialize(doc);
}

// Every signed value comes from the names and patterns above, so only '"' and '\' could need escaping.
static string Json(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
string Sign(string text) => Convert.ToBase64String(signer.SignData(Encoding.UTF8.GetBytes(text), HashAlgorithmName.SHA256));

static ECDsa ReleaseKey(string path)
{
    var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    if (File.Exists(path)) key.ImportFromPem(File.ReadAllText(path));
    else File.WriteAllText(path, key.ExportPkcs8PrivateKeyPem());
    Console.WriteLine("stand-in release key (not one the program trusts):\n" + key.ExportSubjectPublicKeyInfoPem());
    return key;
}

record NameBody(string? Name);
record CodeBody(string? Code);
record DeviceBody(string? Platform, string? Version);
record DeviceStatusBody(string? DeviceCode);
record Find(string Kind, string Id, string Name, string Url, int By, long At);
record Shot(int By, string Sha, string Code, string Kind, long? NpcId, string Name, string File, string Status);

sealed class Device(string userCode, string deviceCode, DateTimeOffset expires, string platform, string version)
{
    public string UserCode = userCode, DeviceCode = deviceCode, Platform = platform, Version = version, Status = "pending";
    public DateTimeOffset Expires = expires;
    public int MemberId;
    public string? Key;
}

sealed class Member
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public List<string> Keys { get; set; } = [];
    public long LastSeq { get; set; }
    public int Points { get; set; }
    public int Confirmed { get; set; }
    public int Uploads { get; set; }
    public long? LastUpload { get; set; }
    public Dictionary<string, int> Counts { get; set; } = [];
    public List<Find> Recent { get; set; } = [];
}

sealed class State
{
    public int NextId { get; set; } = 1;
    public List<Member> Members { get; set; } = [];
    public Dictionary<string, Find> Finds { get; set; } = [];
    public List<Shot> Shots { get; set; } = [];
}

/// <summary>The data folder: state.json (contributors, finds, pictures), auctions.json, and the files sent.</summary>
sealed class Store(string dir)
{
    static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };
    public State State { get; } = Load<State>(Path.Combine(dir, "state.json"));
    Dictionary<string, long>? _auctions;

    static T Load<T>(string path) where T : new() => File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path)) ?? new() : new();
    static void Write(string path, object value)
    {
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(value, Indented));
        File.Move(path + ".tmp", path, true);
    }
    public void Save() => Write(Path.Combine(dir, "state.json"), State);
    public Dictionary<string, long> Auctions() => _auctions ??= Load<Dictionary<string, long>>(Path.Combine(dir, "auctions.json"));
    public void SaveAuctions() => Write(Path.Combine(dir, "auctions.json"), Auctions());

    public Member? ById(int id) => State.Members.FirstOrDefault(m => m.Id == id);
    public Member? ByName(string name) => State.Members.FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));
    public int Rank(Member m) => 1 + State.Members.Count(o => o.Points > m.Points);

    public Member Add(string name)
    {
        var m = new Member { Id = State.NextId++, Name = name };
        State.Members.Add(m);
        NewKey(m);
        return m;
    }

    /// <summary>A fresh random key for this contributor (one per registration, link code or device).</summary>
    public string NewKey(Member m)
    {
        var key = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        m.Keys.Add(key);
        Save();
        return key;
    }

    /// <summary>Keeps a sent file under its SHA-256 in a subfolder; returns the hash.</summary>
    public string Blob(string sub, byte[] data, string ext)
    {
        var sha = Convert.ToHexStringLower(SHA256.HashData(data));
        Directory.CreateDirectory(Path.Combine(dir, sub));
        File.WriteAllBytes(Path.Combine(dir, sub, sha + ext), data);
        return sha;
    }
}

/// <summary>Reads a SavedVariables text: top-level "Name = value" lines; tables with [key] =, key = and
/// positional items; strings with escapes and long brackets; numbers; true/false/nil; comments.</summary>
sealed class Lua(string s)
{
    int p;

    public Dictionary<string, object?> Globals()
    {
        var g = new Dictionary<string, object?>();
        for (Ws(); p < s.Length; Ws())
        {
            var name = Ident();
            Ws(); Expect('=');
            g[name] = Value();
        }
        return g;
    }

    public static long? Int(object? v) => v switch { long l => l, double d when d == Math.Floor(d) => (long)d, _ => null };

    /// <summary>An entry's newest sequence: its own q or the largest q among its spots.</summary>
    public static long? EntrySeq(Dictionary<object, object?> e)
    {
        var max = Int(e.GetValueOrDefault("q"));
        if (e.GetValueOrDefault("spots") is Dictionary<object, object?> spots)
            for (long i = 1; spots.GetValueOrDefault(i) is Dictionary<object, object?> sp; i++)
                if (Int(sp.GetValueOrDefault("q")) is { } q && (max is null || q > max)) max = q;
        return max;
    }

    FormatException Fail(string what) => new($"line {s[..Math.Min(p, s.Length)].Count(c => c == '\n') + 1}: {what}");
    char At(int o = 0) => p + o < s.Length ? s[p + o] : '\0';
    void Expect(char c) { if (At() != c) throw Fail($"'{c}' expected"); p++; }

    void Ws()
    {
        while (p < s.Length)
        {
            if (char.IsWhiteSpace(s[p])) p++;
            else if (At() == '-' && At(1) == '-')
            {
                p += 2;
                if (At() == '[' && LongLevel() is { } lvl) LongString(lvl);
                else while (p < s.Length && s[p] != '\n') p++;
            }
            else break;
        }
    }

    string Ident()
    {
        var start = p;
        while (char.IsAsciiLetterOrDigit(At()) || At() == '_') p++;
        if (p == start || char.IsAsciiDigit(s[start])) throw Fail("name expected");
        return s[start..p];
    }

    object? Value()
    {
        Ws();
        var c = At();
        if (c == '{') return Table();
        if (c is '"' or '\'') return QuotedString();
        if (c == '[' && LongLevel() is { } lvl) return LongString(lvl);
        if (c is '-' or '.' || char.IsAsciiDigit(c)) return Number();
        return Ident() switch { "true" => true, "false" => false, "nil" => null, var w => throw Fail($"unexpected '{w}'") };
    }

    Dictionary<object, object?> Table()
    {
        p++;
        var t = new Dictionary<object, object?>();
        long n = 1;
        while (true)
        {
            Ws();
            if (At() == '}') { p++; return t; }
            object key;
            if (At() == '[' && At(1) is not ('[' or '='))
            {
                p++;
                key = Value() ?? throw Fail("nil key");
                Ws(); Expect(']'); Ws(); Expect('=');
            }
            else if ((char.IsAsciiLetter(At()) || At() == '_') && IsAssignment()) { key = Ident(); Ws(); Expect('='); }
            else key = n++;
            if (Value() is { } v) t[key is double d && d == Math.Floor(d) ? (long)d : key] = v;
            Ws();
            if (At() is ',' or ';') p++;
            else if (At() != '}') throw Fail("',' or '}' expected");
        }
    }

    bool IsAssignment()
    {
        var save = p;
        Ident(); Ws();
        var yes = At() == '=' && At(1) != '=';
        p = save;
        return yes;
    }

    /// <summary>The level of a long bracket at p ("[[" is 0, "[==[" is 2), or null.</summary>
    int? LongLevel()
    {
        var q = p + 1;
        while (q < s.Length && s[q] == '=') q++;
        return q < s.Length && s[q] == '[' ? q - p - 1 : null;
    }

    string LongString(int level)
    {
        p += level + 2;
        if (At() == '\r') p++;
        if (At() == '\n') p++;
        var close = "]" + new string('=', level) + "]";
        var end = s.IndexOf(close, p, StringComparison.Ordinal);
        if (end < 0) throw Fail("unfinished long string");
        var text = s[p..end];
        p = end + close.Length;
        return text;
    }

    string QuotedString()
    {
        var quote = s[p++];
        var sb = new StringBuilder();
        while (true)
        {
            if (p >= s.Length || s[p] == '\n') throw Fail("unfinished string");
            var c = s[p++];
            if (c == quote) return sb.ToString();
            if (c != '\\') { sb.Append(c); continue; }
            c = At(); p++;
            switch (c)
            {
                case 'n' or 't' or 'r' or 'a' or 'b' or 'f' or 'v': sb.Append("\n\t\r\a\b\f\v"["ntrabfv".IndexOf(c)]); break;
                case 'x': sb.Append((char)Convert.ToInt32(s.Substring(p, 2), 16)); p += 2; break;
                case 'z': while (p < s.Length && char.IsWhiteSpace(s[p])) p++; break;
                case >= '0' and <= '9':
                    var start = p - 1;
                    while (p - start < 3 && char.IsAsciiDigit(At())) p++;
                    sb.Append((char)int.Parse(s[start..p], CultureInfo.InvariantCulture));
                    break;
                default: sb.Append(c); break;   // \\ \" \' and anything else taken as written
            }
        }
    }

    object Number()
    {
        var start = p;
        if (At() == '-') p++;
        if (At() == '0' && At(1) is 'x' or 'X')
        {
            p += 2;
            while (char.IsAsciiHexDigit(At())) p++;
            var hex = s[(start + (s[start] == '-' ? 3 : 2))..p];
            var v = long.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return s[start] == '-' ? -v : v;
        }
        while (char.IsAsciiDigit(At()) || At() is '.' or 'e' or 'E' || (At() is '+' or '-' && At(-1) is 'e' or 'E')) p++;
        var text = s[start..p];
        if (long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var l)) return l;
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return d;
        throw Fail($"bad number '{text}'");
    }
}
