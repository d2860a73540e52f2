/*
 * Tests for ApiClient run against TestHandler, an in-memory HTTP handler that records each request
 * and answers with a function the test supplies. They check the signed update download, how server
 * errors map to ApiException codes and flags, the refusal of redirects and of calls without a key,
 * the gzip upload, and how link and register replies are read. Tests look at Sent to see exactly
 * which requests went out and in what order.
 */
using System.IO.Compression;
using System.Net;
using System.Text;
using ForeverScout.Core;

namespace ForeverScout.Tests;

/// <summary>Answers each request with the test's function and keeps what was sent, body included.</summary>
public sealed class TestHandler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
{
    /// <summary>
    /// Each request paired with its body bytes, in the order sent.
    /// </summary>
    public List<(HttpRequestMessage Req, byte[] Body)> Sent { get; } = new();

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, CancellationToken ct)
    {
        // The body is read before the answer is built and is kept with the request; a request with
        // no content records an empty array.
        Sent.Add((req, req.Content is null ? [] : await req.Content.ReadAsByteArrayAsync()));
        return answer(req);
    }

    /// <summary>The path of each request sent, in order.</summary>
    public List<string> Paths => Sent.Select(s => s.Req.RequestUri!.AbsolutePath).ToList();

    /// <summary>The body of the last request sent to this path, as text.</summary>
    public string Body(string path) => Encoding.UTF8.GetString(Sent.Last(s => s.Req.RequestUri!.AbsolutePath == path).Body);

    /// <summary>
    /// A JSON response with status 200 unless another code is given.
    /// </summary>
    public static HttpResponseMessage Json(string json, HttpStatusCode code = HttpStatusCode.OK)
        => new(code) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
}

public class ApiClientTests
{
    [Fact]
    public async Task UpdateDownloadIsCheckedAgainstTheSignedManifest()
    {
        // TestKey signs the manifest and each release file; its Pem is what the client is told to
        // trust.
        var key = new TestKey();
        var exe = Encoding.ASCII.GetBytes("new program");
        var manifest = key.Manifest(new()
        {
            ["client"] = "9.1.0", ["clientFile"] = "Scout.exe", ["sha256"] = ApiClient.Sha256Hex(exe),
            ["clientSig"] = key.FileSig(ReleaseKind.Client, "9.1.0", exe), ["issued"] = "2025-01-02T03:04:05Z",
        });
        // The handler lambda reads this variable on every request, so reassigning it later changes
        // what the download serves.
        var served = exe;
        // Only /scout/Scout.exe returns file bytes; every other path returns the signed manifest.
        var http = new TestHandler(r => r.RequestUri!.AbsolutePath == "/scout/Scout.exe"
            ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(served) }
            : TestHandler.Json(manifest));
        using var api = new ApiClient(handler: http);

        // VersionAsync verifies the manifest against the given key before returning the release.
        var release = await api.VersionAsync(key.Pem);
        Assert.Equal("9.1.0", release.Client);
        // The 11-byte file fits under the 1000-byte limit.
        Assert.Equal(exe, await api.DownloadReleaseFileAsync(release, ReleaseKind.Client, key.Pem, 1000));
        // Sent[1] is the download, so clientFile is fetched under /scout/ on the API host.
        Assert.Equal("https://scout-api.example/scout/Scout.exe", http.Sent[1].Req.RequestUri!.ToString());

        // Right bytes under another key, other bytes under the right key, too many bytes, a missing kind.
        var other = new TestKey();
        Assert.Equal("signature-invalid", (await Assert.ThrowsAsync<ApiException>(() => api.DownloadReleaseFileAsync(release, ReleaseKind.Client, other.Pem, 1000))).Code);
        // A limit of 4 bytes is below the 11 served.
        Assert.Equal("download-too-large", (await Assert.ThrowsAsync<ApiException>(() => api.DownloadReleaseFileAsync(release, ReleaseKind.Client, key.Pem, 4))).Code);
        // The manifest has no Linux entry.
        Assert.Equal("no-release", (await Assert.ThrowsAsync<ApiException>(() => api.DownloadReleaseFileAsync(release, ReleaseKind.Linux, key.Pem, 1000))).Code);
        served = Encoding.ASCII.GetBytes("bad program");
        // The new bytes are also 11 long, so they pass the size limit and fail only on the hash.
        Assert.Equal("sha-mismatch", (await Assert.ThrowsAsync<ApiException>(() => api.DownloadReleaseFileAsync(release, ReleaseKind.Client, key.Pem, 1000))).Code);
        // A manifest signed by a key not trusted is refused before anything is offered.
        Assert.Equal("signature-invalid", (await Assert.ThrowsAsync<ApiException>(() => api.VersionAsync(other.Pem))).Code);
    }

    [Fact]
    public async Task ServerErrorCarriesItsCodeAndOneLineDetail()
    {
        // The detail holds a newline and a double space.
        using var api = new ApiClient(handler: new TestHandler(_ => TestHandler.Json(
            "{\"code\":\"name-taken\",\"detail\":\"That name\\n is  taken\"}", HttpStatusCode.Conflict)));
        var e = await Assert.ThrowsAsync<ApiException>(() => api.RegisterAsync("Ann"));
        // Whitespace in the detail is collapsed to single spaces.
        Assert.Equal(("name-taken", HttpStatusCode.Conflict, "That name is taken"), (e.Code, e.Status, e.ServerDetail));
        // A 409 from the server counts as rejected and not as transient.
        Assert.True(e.FromServer && e.Rejected && !e.Transient);
    }

    /// <summary>
    /// A 503 with an HTML body gives the generic code "http", a 429 keeps its JSON code, and a 500
    /// with no Retry-After header leaves RetryAfter null.
    /// </summary>
    [Theory]
    [InlineData(503, "<html>down</html>", "http", 30)]
    [InlineData(429, "{\"code\":\"slow-down\",\"retry\":true}", "slow-down", 30)]
    [InlineData(500, "", "http", null)]
    public async Task FiveHundredsAndRateLimitsAreTransient(int status, string body, string code, int? retryAfter)
    {
        using var api = new ApiClient(handler: new TestHandler(_ =>
        {
            var r = new HttpResponseMessage((HttpStatusCode)status) { Content = new StringContent(body) };
            if (retryAfter is { } s) r.Headers.TryAddWithoutValidation("Retry-After", s.ToString());
            return r;
        })) { Key = "k" };
        var e = await Assert.ThrowsAsync<ApiException>(() => api.MeAsync());
        Assert.Equal(code, e.Code);
        Assert.True(e.Transient);
        Assert.False(e.Rejected);
        Assert.Equal(retryAfter is { } w ? TimeSpan.FromSeconds(w) : null, e.RetryAfter);
        // Only 429 sets RetryLater.
        Assert.Equal(status == 429, e.RetryLater);
    }

    [Fact]
    public async Task RedirectIsRefusedAndNoKeyNeverSends()
    {
        // Every request gets a 302 that points to another host.
        var http = new TestHandler(_ =>
        {
            var r = new HttpResponseMessage(HttpStatusCode.Found);
            r.Headers.Location = new Uri("https://elsewhere.example/steal");
            return r;
        });
        using var api = new ApiClient(handler: http);
        Assert.Equal("redirect", (await Assert.ThrowsAsync<ApiException>(() => api.LinkAsync("ABC"))).Code);
        // The redirect is not followed: only the first request went out.
        Assert.Single(http.Sent);

        // With no key set, the upload is refused before anything is sent; an empty key is refused
        // the same way.
        Assert.Equal("no-key", (await Assert.ThrowsAsync<ApiException>(() => api.UploadAsync([1, 2]))).Code);
        api.Key = "";
        Assert.Equal("no-key", (await Assert.ThrowsAsync<ApiException>(() => api.MeAsync())).Code);
        Assert.Single(http.Sent);
    }

    [Fact]
    public async Task UploadSendsGzipWithTheBearerKey()
    {
        // Reply with accepted counts per kind, points and the last sequence number.
        var http = new TestHandler(_ => TestHandler.Json("{\"accepted\":{\"npcs\":3},\"points\":12,\"lastSeq\":9}"));
        using var api = new ApiClient(handler: http) { Key = "secret" };
        var text = Encoding.UTF8.GetBytes("ForeverScoutDB = { seq = 9 }");

        var result = await api.UploadAsync(text);

        Assert.Equal((3, 12, 9L), (result.Accepted!["npcs"], result.Points!.Value, result.LastSeq!.Value));
        var (req, body) = http.Sent[0];
        Assert.Equal("Bearer secret", req.Headers.Authorization!.ToString());
        Assert.Equal("gzip", Assert.Single(req.Content!.Headers.ContentEncoding));
        // The sent body, once decompressed, equals the uploaded text byte for byte.
        using var gz = new GZipStream(new MemoryStream(body), CompressionMode.Decompress);
        using var plain = new MemoryStream();
        gz.CopyTo(plain);
        Assert.Equal(text, plain.ToArray());
    }

    /// <summary>
    /// A numeric id is read as the string "42", a missing name becomes "", a reply without a key
    /// gives bad-response, and a JSON null gives empty-response.
    /// </summary>
    [Theory]
    [InlineData("{\"id\":42,\"key\":\"k1\",\"name\":\"Ann\"}", "42", "Ann", null)]
    [InlineData("{\"id\":\"c-7\",\"key\":\"k1\"}", "c-7", "", null)]
    [InlineData("{\"id\":1,\"name\":\"Ann\"}", null, null, "bad-response")]
    [InlineData("null", null, null, "empty-response")]
    public async Task LinkAndRegisterReadTheContributor(string answer, string? id, string? name, string? error)
    {
        var http = new TestHandler(_ => TestHandler.Json(answer));
        using var api = new ApiClient(handler: http);
        // Both calls use the same handler; the link code carries surrounding spaces.
        foreach (var call in new Func<Task<Contributor>>[] { () => api.LinkAsync("  K4CR-BZEQ "), () => api.RegisterAsync("Ann") })
        {
            if (error is not null) { Assert.Equal(error, (await Assert.ThrowsAsync<ApiException>(call)).Code); continue; }
            Assert.Equal(new Contributor(id, "k1", name!), await call());
        }
        // Sent[0] is the link request: the code is trimmed and keeps its hyphen. Requests are sent
        // in the error cases too, so Sent always holds two.
        Assert.Equal("{\"code\":\"K4CR-BZEQ\"}", Encoding.UTF8.GetString(http.Sent[0].Body));
        Assert.Equal("/api/bidrag/registrera", http.Sent[1].Req.RequestUri!.AbsolutePath);
    }
}
