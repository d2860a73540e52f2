/*
 * Wraps one HttpClient that talks only to the fixed base address and sends the contributor key as
 * a bearer token on the calls that need it. Req builds each request and attaches Key when auth is
 * requested. Send, or one of the dedicated readers, issues the request, rejects any 3xx, turns
 * failures into ApiException codes and decodes the reply. Transport errors and timeouts become
 * retryable 'network' or 'timeout' exceptions, while the caller's own cancellation passes through
 * unchanged. Uploads check their size cap before building a request. Release metadata and files
 * are fetched without the key and handed to ReleaseVerifier before anything is returned.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ForeverScout.Core;

/// <summary>
/// HTTP client for the community server. The contributor key is sent in the Authorization: Bearer header.
/// Any proxy configured in the environment is used.
/// </summary>
public sealed class ApiClient : IDisposable
{
    public const string DefaultBaseUrl = "https://scout-api.example";
    /// <summary>
    /// Upload caps apply to the uncompressed input; 32 MiB is 33,554,432 bytes. MaxHotfixBytes also
    /// serves as the read limit in Sha256Hex(path).
    /// </summary>
    public const long MaxUploadBytes = 32L * 1024 * 1024;
    public const long MaxHotfixBytes = 64L * 1024 * 1024;
    public const long MaxCreatureCacheBytes = 32L * 1024 * 1024;
    /// <summary>
    /// Decimal bytes, not MiB: 1,500,000 is a little under 1.5 MiB.
    /// </summary>
    public const long MaxShotBytes = 1_500_000;

    /// <summary>
    /// Shared by every call for the life of this object, and released in Dispose.
    /// </summary>
    private readonly HttpClient _http;

    /// <summary>The only host this client will talk to, fixed here.</summary>
    public const string Host = "scout-api.example";

    public Uri BaseUri { get; }
    /// <summary>
    /// Read each time a request is built, so a change only affects later calls; an authenticated
    /// call made while it is null or empty throws 'no-key' before anything is sent.
    /// </summary>
    public string? Key { get; set; }

    public static string UserAgent => "ForeverScout/" +
        (Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(1, 0, 0)).ToString(3) +
        " (" + Platform + "; full)";

    /// <summary>
    /// Any system that is neither macOS nor Linux reports itself as windows.
    /// </summary>
    public static string Platform => OperatingSystem.IsMacOS() ? "mac" : OperatingSystem.IsLinux() ? "linux" : "windows";

    /// <summary>Longest wait for a single read of a release download before it counts as stalled.
    /// Shorter than the 120 s request timeout.</summary>
    public TimeSpan DownloadStall { get; set; } = TimeSpan.FromSeconds(60);

    public ApiClient(string? baseUrl = null, HttpMessageHandler? handler = null)
    {
        // Only the handler argument shapes the client; the address always comes from
        // ResolveBaseUri.
        BaseUri = ResolveBaseUri(null);
        // A supplied handler is used as is, so the no-cookie and no-redirect settings hold only
        // for the built-in SocketsHttpHandler. RefuseRedirect rejects a 3xx either way.
        _http = handler == null
            ? new HttpClient(new SocketsHttpHandler
            {
                AutomaticDecompression = DecompressionMethods.All,
                UseCookies = false,
                UseProxy = true,
                AllowAutoRedirect = false,  // a host-change redirect would resend the bearer key
            })
            : new HttpClient(handler);
        // Applies to every SendAsync and GetAsync made through this client.
        _http.Timeout = TimeSpan.FromSeconds(120);
        _http.DefaultRequestHeaders.UserAgent.Clear();
        // Added without validation so the parenthesised platform text is sent verbatim instead of
        // being parsed into product tokens.
        _http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", UserAgent);
    }

    /// <summary>
    /// Always the default server. 'raw' is ignored, so no caller can point the bearer key elsewhere;
    /// the parameter is kept only so existing call sites keep compiling.
    /// </summary>
    public static Uri ResolveBaseUri(string? raw) => new(DefaultBaseUrl);

    // MARK: Core calls

    public Uri Site(string path) => new(BaseUri, path);

    /// <summary>
    /// A path that starts with '/' replaces any path on BaseUri, so '/api/...' always lands at the
    /// root of the fixed host.
    /// </summary>
    private HttpRequestMessage Req(HttpMethod m, string path, bool auth)
    {
        var req = new HttpRequestMessage(m, new Uri(BaseUri, path));
        if (auth)
        {
            if (string.IsNullOrEmpty(Key)) throw new ApiException("no-key");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Key);
        }
        return req;
    }

    /// <summary>
    /// Maps outcomes to codes: transport failure gives 'network', client timeout gives 'timeout'
    /// (both retryable), 3xx gives 'redirect', other non-success goes through ErrorFrom, a JSON
    /// null gives 'empty-response', and malformed JSON gives 'bad-response'.
    /// </summary>
    private async Task<T> Send<T>(HttpRequestMessage req, CancellationToken ct)
    {
        HttpResponseMessage resp;
        try { resp = await _http.SendAsync(req, ct); }
        catch (HttpRequestException) { throw new ApiException("network", null, null, true); }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested) { throw new ApiException("timeout", null, null, true); }
        using (resp)
        {
            // Checked before the success test; otherwise a 3xx would fall through to ErrorFrom as
            // an ordinary HTTP error.
            RefuseRedirect(resp);
            if (!resp.IsSuccessStatusCode) throw await ErrorFrom(resp, ct);
            try { return await resp.Content.ReadFromJsonAsync<T>(ct) ?? throw new ApiException("empty-response", resp.StatusCode); }
            catch (JsonException) { throw new ApiException("bad-response", resp.StatusCode); }
        }
    }

    /// <summary>
    /// The key travels in an Authorization header; if the server ever moved us to another origin, .NET would
    /// forward that header. Every redirect is therefore refused.
    /// </summary>
    private static void RefuseRedirect(HttpResponseMessage resp)
    {
        int code = (int)resp.StatusCode;
        if (code >= 300 && code < 400) throw new ApiException("redirect", resp.StatusCode);
    }

    /// <summary>Decodes the server's error body. The app's detail text beats an English HTTP label.</summary>
    private static async Task<ApiException> ErrorFrom(HttpResponseMessage resp, CancellationToken ct)
    {
        // Taken from the headers before the body is read, so the delay survives even when the body
        // is not JSON.
        var retry = RetryAfterOf(resp);
        var later = false;
        try
        {
            using var json = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
            // Only a literal JSON true counts; "true" as a string or 1 leaves RetryLater false.
            later = json.RootElement.ValueKind == JsonValueKind.Object &&
                json.RootElement.TryGetProperty("retry", out var r) && r.ValueKind == JsonValueKind.True;
            // The code must be a string of 1 to 63 characters. If it is not, the generic 'http'
            // exception is built, still carrying the retry hints.
            if (json.RootElement.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.String &&
                c.GetString() is { Length: > 0 and < 64 } code)
            {
                return new ApiException(code, resp.StatusCode)
                {
                    FromServer = true,
                    ServerDetail = CleanDetail(json.RootElement),
                    RetryAfter = retry,
                    RetryLater = later,
                };
            }
        }
        catch { }
        // The empty catch above routes unreadable bodies, non-JSON text and non-object roots
        // (where TryGetProperty throws) to this generic form.
        return new ApiException("http", resp.StatusCode) { RetryAfter = retry, RetryLater = later };
    }

    private static TimeSpan? RetryAfterOf(HttpResponseMessage resp)
    {
        var h = resp.Headers.RetryAfter;
        if (h == null) return null;
        // A negative delta, or a date already past, is clamped to zero, so callers never receive a
        // negative wait; a date 30 s ahead yields about 30 s.
        if (h.Delta is { } d) return d < TimeSpan.Zero ? TimeSpan.Zero : d;
        if (h.Date is { } date)
        {
            var wait = date - DateTimeOffset.UtcNow;
            return wait < TimeSpan.Zero ? TimeSpan.Zero : wait;
        }
        return null;
    }

    /// <summary>The server's one-line reason, made safe to show.</summary>
    internal static string? CleanDetail(JsonElement root)
    {
        // A missing or non-string detail gives null.
        if (!root.TryGetProperty("detail", out var d) || d.ValueKind != JsonValueKind.String) return null;
        // Control characters such as newlines and tabs become spaces. Runs of spaces then collapse
        // and the ends are trimmed, so "Bad\n\n  key" becomes "Bad key".
        var text = new string((d.GetString() ?? "").Select(ch => char.IsControl(ch) ? ' ' : ch).ToArray()).Trim();
        while (text.Contains("  ", StringComparison.Ordinal))
            text = text.Replace("  ", " ", StringComparison.Ordinal);
        // A blank result gives null. Over 200 characters, the first 200 are kept and an ellipsis
        // is added.
        return text.Length == 0 ? null : text.Length <= 200 ? text : text[..200] + "…";
    }

    public async Task<Contributor> RegisterAsync(string name, CancellationToken ct = default)
    {
        // Registration and linking are sent without a key; a reply lacking 'key' fails in
        // ToContributor with 'bad-response'.
        var req = Req(HttpMethod.Post, "/api/bidrag/registrera", false);
        req.Content = JsonContent.Create(new { name });
        return (await Send<ContributorDto>(req, ct)).ToContributor();
    }

    public async Task<Contributor> LinkAsync(string code, CancellationToken ct = default)
    {
        var req = Req(HttpMethod.Post, "/api/bidrag/koppla", false);
        // Trimmed so whitespace pasted around the code does not reach the server.
        req.Content = JsonContent.Create(new { code = code.Trim() });
        return (await Send<ContributorDto>(req, ct)).ToContributor();
    }

    public Task<DeviceStartResult> DeviceStartAsync(string platform, string version, CancellationToken ct = default)
    {
        // Unauthenticated like registration; the server's JSON is returned in typed form without
        // further checks.
        var req = Req(HttpMethod.Post, "/api/bidrag/enhet", false);
        req.Content = JsonContent.Create(new { platform, version });
        return Send<DeviceStartResult>(req, ct);
    }

    public Task<DeviceStatusResult> DeviceStatusAsync(string deviceCode, CancellationToken ct = default)
    {
        var req = Req(HttpMethod.Post, "/api/bidrag/enhet/status", false);
        req.Content = JsonContent.Create(new { deviceCode });
        return Send<DeviceStatusResult>(req, ct);
    }

    /// <summary>
    /// gzip the text before upload (WoW's SavedVariables are highly compressible).
    /// </summary>
    public async Task<UploadResult> UploadAsync(byte[] luaText, CancellationToken ct = default)
    {
        // The limit is checked on the raw text, so it holds even though far fewer bytes travel
        // after gzip.
        if (luaText.Length > MaxUploadBytes) throw new ApiException("upload-too-large");
        var req = Req(HttpMethod.Post, "/api/bidrag/ladda-upp", true);
        var content = new ByteArrayContent(Gzip(luaText));
        content.Headers.ContentType = new MediaTypeHeaderValue("text/plain") { CharSet = "utf-8" };
        // Content-Encoding tells the server to inflate the body; the text/plain type and charset
        // describe the inflated text.
        content.Headers.ContentEncoding.Add("gzip");
        req.Content = content;
        return await Send<UploadResult>(req, ct);
    }

    /// <summary>
    /// Body is the raw DBCache.bin, sent uncompressed.
    /// </summary>
    public async Task<HotfixResult> UploadHotfixAsync(byte[] dbcache, CancellationToken ct = default)
    {
        if (dbcache.Length > MaxHotfixBytes) throw new ApiException("hotfix-too-large");
        var req = Req(HttpMethod.Post, "/api/bidrag/hotfix", true);
        var content = new ByteArrayContent(dbcache);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        req.Content = content;
        return await Send<HotfixResult>(req, ct);
    }

    public async Task<CreatureCacheResult> UploadCreatureCacheAsync(byte[] wdb, CancellationToken ct = default)
    {
        // Same gzip scheme as UploadAsync but typed as octet-stream, with the cap checked on the
        // uncompressed cache.
        if (wdb.Length > MaxCreatureCacheBytes) throw new ApiException("creaturecache-too-large");
        var req = Req(HttpMethod.Post, "/api/bidrag/varelser", true);
        var content = new ByteArrayContent(Gzip(wdb));
        content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        content.Headers.ContentEncoding.Add("gzip");
        req.Content = content;
        return await Send<CreatureCacheResult>(req, ct);
    }

    public async Task<ShotResult> UploadShotAsync(string metaJson, byte[] jpeg, CancellationToken ct = default)
    {
        if (jpeg.Length > MaxShotBytes) throw new ApiException("shot-too-large");
        var req = Req(HttpMethod.Post, "/api/bidrag/bild", true);
        var meta = new StringContent(metaJson, Encoding.UTF8);
        // Names are quoted by hand because ContentDispositionHeaderValue writes Name and FileName
        // exactly as given.
        meta.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data") { Name = "\"meta\"" };
        var image = new ByteArrayContent(jpeg);
        image.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");
        image.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data") { Name = "\"bild\"", FileName = "\"bild.jpg\"" };
        req.Content = new MultipartFormDataContent { meta, image };
        return await Send<ShotResult>(req, ct);
    }

    /// <summary>Gzipped JSON body.</summary>
    public async Task<AuctionResult> UploadAuctionsAsync(byte[] json, CancellationToken ct = default)
    {
        // Shares the 32 MiB cap and the 'upload-too-large' code with UploadAsync.
        if (json.Length > MaxUploadBytes) throw new ApiException("upload-too-large");
        var req = Req(HttpMethod.Post, "/api/bidrag/auktioner", true);
        var content = new ByteArrayContent(Gzip(json));
        content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
        content.Headers.ContentEncoding.Add("gzip");
        req.Content = content;
        return await Send<AuctionResult>(req, ct);
    }

    /// <summary>
    /// Authenticated GET, so it throws 'no-key' when Key is unset.
    /// </summary>
    public Task<MeResult> MeAsync(CancellationToken ct = default)
        => Send<MeResult>(Req(HttpMethod.Get, "/api/bidrag/jag", true), ct);

    /// <summary>
    /// The screenshot index as raw JSON text, returned as sent so FeedParser owns the parsing. Capped at
    /// 2 MB while it is read.
    /// </summary>
    public async Task<string> ShotListJsonAsync(CancellationToken ct = default)
    {
        using var req = Req(HttpMethod.Get, "/api/scout/bildlista", false);
        // The cap is enforced twice: up front against a declared Content-Length, and again while
        // reading, since a response may declare no length.
        int cap = 2_000_000;
        HttpResponseMessage resp;
        // Reading only the headers first lets the body be streamed and cut off at the cap instead
        // of being buffered whole.
        try { resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct); }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested) { throw new ApiException("timeout", null, null, true); }
        catch (HttpRequestException) { throw new ApiException("network", null, null, true); }
        using (resp)
        {
            RefuseRedirect(resp);
            if (!resp.IsSuccessStatusCode)
                throw new ApiException("http", resp.StatusCode, null, (int)resp.StatusCode >= 500 || resp.StatusCode == HttpStatusCode.TooManyRequests);
            var declared = resp.Content.Headers.ContentLength;
            if (declared is > 2_000_000) throw new ApiException("download-too-large");
            var stream = await resp.Content.ReadAsStreamAsync(ct);
            using (stream)
            {
                using var buf = new MemoryStream();
                var chunk = new byte[81920];
                int n;
                while ((n = await stream.ReadAsync(chunk, ct)) > 0)
                {
                    buf.Write(chunk, 0, n);
                    // Checked after each chunk, so at most one 80 KiB chunk past the cap is
                    // buffered before the throw.
                    if (buf.Length > cap) throw new ApiException("download-too-large");
                }
                // Decoded as UTF-8 whatever charset the response declares.
                return Encoding.UTF8.GetString(buf.ToArray());
            }
        }
    }

    // MARK: Signed release

    /// <summary>
    /// The site publishes a stable and a beta release; the beta channel asks for the beta one.
    /// </summary>
    public static string VersionPath(bool beta) => beta ? "/api/bidrag/version?kanal=beta" : "/api/bidrag/version";

    /// <summary>
    /// Each version variant uses the same endpoint without the key and differs only in which
    /// ReleaseVerifier check parses the text. The text is capped at 262,144 bytes (256 KiB).
    /// </summary>
    public async Task<SignedRelease> VersionAsync(string publicKeyPem, bool beta = false, CancellationToken ct = default)
        => ReleaseVerifier.Verify(await GetStringAsync(VersionPath(beta), 262144, ct), publicKeyPem);

    public async Task<SignedRelease> MacVersionAsync(string publicKeyPem, bool beta = false, CancellationToken ct = default)
        => ReleaseVerifier.VerifyMac(await GetStringAsync(VersionPath(beta), 262144, ct), publicKeyPem);

    public async Task<SignedRelease> LinuxVersionAsync(string publicKeyPem, bool beta = false, CancellationToken ct = default)
        => ReleaseVerifier.VerifyLinux(await GetStringAsync(VersionPath(beta), 262144, ct), publicKeyPem);

    /// <summary>
    /// Buffers the whole body before the size check, so an oversize reply surfaces as
    /// 'bad-response' rather than 'download-too-large'.
    /// </summary>
    private async Task<string> GetStringAsync(string path, int maxBytes, CancellationToken ct)
    {
        HttpResponseMessage resp;
        try { resp = await _http.SendAsync(Req(HttpMethod.Get, path, false), ct); }
        catch (HttpRequestException) { throw new ApiException("network", null, null, true); }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested) { throw new ApiException("timeout", null, null, true); }
        using (resp)
        {
            RefuseRedirect(resp);
            if (!resp.IsSuccessStatusCode) throw await ErrorFrom(resp, ct);
            var data = await resp.Content.ReadAsByteArrayAsync(ct);
            if (data.Length > maxBytes) throw new ApiException("bad-response");
            return Encoding.UTF8.GetString(data);
        }
    }

    /// <summary>
    /// Steps run in order: pick the file entry for kind, vet its name, build the URL under /scout/,
    /// check host and scheme, then stream with a stall timer and size cap. VerifyFile checks the
    /// bytes against the signed entry before they are returned.
    /// </summary>
    public async Task<byte[]> DownloadReleaseFileAsync(SignedRelease release, ReleaseKind kind, string publicKeyPem, long maxBytes, CancellationToken ct = default)
    {
        if (release.File(kind) is not { } f) throw new ApiException("no-release");
        // The name is vetted before any URL is built from it.
        if (!ReleaseVerifier.SafeFileName(f.FileName)) throw new ApiException("bad-file-name");
        var target = new Uri(BaseUri, "/scout/" + f.FileName);
        // Whatever the name contains, the built URI must keep BaseUri's host (compared
        // case-insensitively) and its scheme.
        if (!string.Equals(target.Host, BaseUri.Host, StringComparison.OrdinalIgnoreCase) || target.Scheme != BaseUri.Scheme)
            throw new ApiException("other-host");
        HttpResponseMessage resp;
        // Sent directly rather than through Req, so the download carries no Authorization header.
        try { resp = await _http.GetAsync(target, HttpCompletionOption.ResponseHeadersRead, ct); }
        catch (HttpRequestException) { throw new ApiException("network", null, null, true); }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested) { throw new ApiException("timeout", null, null, true); }
        using (resp)
        {
            RefuseRedirect(resp);
            // Release files skip ErrorFrom; any non-success becomes a plain 'http' error without
            // retry hints.
            if (!resp.IsSuccessStatusCode) throw new ApiException("http", resp.StatusCode);
            // Linked to ct so that either the caller or the stall timer can cancel; the catch
            // below tells them apart by checking ct.
            using var stall = CancellationTokenSource.CreateLinkedTokenSource(ct);
            using var ms = new MemoryStream();
            try
            {
                // The request timeout covers headers only, so the body gets its own stall timer.
                stall.CancelAfter(DownloadStall);
                var stream = await resp.Content.ReadAsStreamAsync(stall.Token);
                using (stream)
                {
                    var chunk = new byte[81920];
                    while (true)
                    {
                        // Reset per read: only a stalled read times out, not a slow but moving download.
                        stall.CancelAfter(DownloadStall);
                        int n = await stream.ReadAsync(chunk, stall.Token);
                        if (n <= 0) break;
                        ms.Write(chunk, 0, n);
                        // The limit is the caller's maxBytes, checked after each chunk is
                        // appended.
                        if (ms.Length > maxBytes) throw new ApiException("download-too-large");
                    }
                }
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                throw new ApiException("timeout", null, null, true);   // a stalled mirror, not a cancel
            }
            catch (IOException) { throw new ApiException("network", null, null, true); }
            catch (HttpRequestException) { throw new ApiException("network", null, null, true); }
            var data = ms.ToArray();
            // Runs only after the whole body is in memory; if verification throws, no bytes are
            // returned.
            ReleaseVerifier.VerifyFile(data, kind, f, publicKeyPem);
            return data;
        }
    }

    /// <summary>
    /// Returns 64 lowercase hex characters; Swap in AppImageUpdater compares them
    /// case-insensitively.
    /// </summary>
    public static string Sha256Hex(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));
    /// <summary>
    /// Reads through SafeFs, using the 64 MiB hotfix cap as the read limit.
    /// </summary>
    public static string Sha256Hex(string path) => Sha256Hex(SafeFs.ReadAllBytes(path, MaxHotfixBytes));

    public static byte[] Gzip(byte[] data)
    {
        using var ms = new MemoryStream();
        // The GZipStream must be disposed before ToArray so the gzip footer is flushed; leaveOpen
        // keeps the MemoryStream usable after that.
        using (var gz = new GZipStream(ms, CompressionLevel.Optimal, leaveOpen: true))
            gz.Write(data, 0, data.Length);
        return ms.ToArray();
    }

    /// <summary>
    /// Also disposes the handler, including one passed to the constructor.
    /// </summary>
    public void Dispose() => _http.Dispose();

    private sealed class ContributorDto
    {
        /// <summary>
        /// Kept as JsonElement so a numeric or string id both parse; ToString returns the raw
        /// number text, such as 42 giving "42", or the string value without quotes.
        /// </summary>
        [JsonPropertyName("id")] public JsonElement Id { get; set; }
        [JsonPropertyName("key")] public string? Key { get; set; }
        [JsonPropertyName("name")] public string? Name { get; set; }

        public Contributor ToContributor()
        {
            string id = Id.ToString();   // number or string
            // Only the key is required; a missing name becomes an empty string.
            if (Key == null) throw new ApiException("bad-response");
            return new Contributor(id, Key, Name ?? "");
        }
    }
}
