/*
 * Tests Uploader against a scripted server. The fixture sets up a game folder as SafeFs's game
 * folder, settings in a temp app folder, and an ApiClient whose handler answers through _answer
 * for each request path. SyncAsync reads save files, game caches, screenshots and auction files
 * and posts them to the server's endpoints. It records hashes and sequence numbers in Settings, so
 * an unchanged file is skipped the next round, and it sums up the round in a report.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Net;
using System.Text;
using ForeverScout.Core;

namespace ForeverScout.Tests;

/// <summary>A game folder and an app data folder in temp, the Uploader over a scripted server.</summary>
[Collection("Process")]
public sealed class UploaderTests : IDisposable
{
    readonly TempDir _tmp = new();
    readonly GameDir _dir;
    readonly Settings _settings;
    readonly TestHandler _server;
    /// <summary>
    /// Tests swap this to script the server by path; the default answers {}.
    /// </summary>
    Func<string, HttpResponseMessage> _answer = _ => TestHandler.Json("{}");
    readonly Uploader _uploader;

    /// <summary>
    /// A complete save with seq 7 and one npc.
    /// </summary>
    const string Save = "ForeverScoutDB = { addon = \"1.2.0\", seq = 7, npcs = { [123] = { q = 7 } } }\n";

    public UploaderTests()
    {
        _dir = _tmp.UseGame();
        _settings = Settings.Load(_tmp["app"]);
        // Each answer is picked by the request's path alone.
        _server = new TestHandler(r => _answer(r.RequestUri!.AbsolutePath));
        _uploader = new Uploader(new ApiClient("https://elsewhere.example", _server) { Key = "k" }, _settings);
    }

    /// <summary>
    /// Resets the process-wide game folder and auction permission set by the tests.
    /// </summary>
    public void Dispose() { SafeFs.SetGameDir(null); SafeFs.AuctionFilesAllowed = false; _tmp.Dispose(); }

    string Write(string rel, byte[] data) => _tmp.Write("_forever_/" + rel, data);

    string WriteSave(string account, string text) => Write($"WTF/Account/{account}/SavedVariables/ForeverScout.lua", Encoding.UTF8.GetBytes(text));

    [Fact]
    public async Task RoundSendsChangedFilesOnlyAndRecordsThem()
    {
        // ACC is complete, CUT is cut off (incomplete), and FOREIGN carries another add-on's
        // variable (refused).
        var good = WriteSave("ACC", Save);
        WriteSave("CUT", "ForeverScoutDB = {\n [\"seq\"] = ");
        WriteSave("FOREIGN", Save + "OtherAddonDB = {}\n");
        // DBCache.bin goes to /hotfix and creaturecache.wdb to /varelser, as the paths asserted
        // below show.
        Write("Cache/ADB/enUS/DBCache.bin", [1, 2, 3]);
        Write("Cache/WDB/enUS/creaturecache.wdb", [4, 5, 6]);
        _settings.AddonReloadVersion = "1.2.0";   // the upload proves the game runs it
        _answer = path => path switch
        {
            "/api/bidrag/ladda-upp" => TestHandler.Json("""{"accepted":{"npcs":1,"loot":2},"lastSeq":9,"points":10,"rank":3,"newConfirmed":[{"kind":"npc","id":"123","name":"Hogger"}]}"""),
            "/api/bidrag/hotfix" => TestHandler.Json("""{"stored":true}"""),
            _ => TestHandler.Json("""{"stored":true,"creatures":42}"""),
        };

        var r = await _uploader.SyncAsync(_dir);
        // The save is sent first, then the hotfix cache, then the creature cache.
        Assert.Equal(["/api/bidrag/ladda-upp", "/api/bidrag/hotfix", "/api/bidrag/varelser"], _server.Paths);
        // RecordsAccepted sums the server's accepted counts, 1 + 2 = 3, and CreatureCount is the
        // 42 it answered.
        Assert.Equal((1, 3, 1, 1, 1, 1, 42), (r.FilesUploaded, r.RecordsAccepted, r.FilesIncomplete, r.FilesRefused, r.HotfixStored, r.CreatureCacheStored, r.CreatureCount));
        Assert.Equal("Hogger", Assert.Single(r.NewConfirmed).Name);
        Assert.Null(r.Error);

        // What the round recorded survives a reload, so the next round sends nothing.
        var saved = Settings.Load(_tmp["app"]);
        // The sequence number stored is the server's lastSeq 9, not the save's own 7.
        Assert.Equal(9, saved.UploadedSeq[Privacy.FileKey(good)]);
        Assert.Equal((10, 3, "Hogger"), (saved.Points, saved.Rank, saved.LastConfirmed[0].Name));
        Assert.NotNull(saved.LastUploadUtc);
        // The upload is taken as proof that the game runs the add-on, so the pending reload
        // version is cleared.
        Assert.Null(saved.AddonReloadVersion);
        Assert.Single(saved.HotfixSha);
        Assert.Single(saved.CreatureCacheSha);

        // Clears the request log, so the second round can be checked for sending nothing.
        _server.Sent.Clear();
        r = await _uploader.SyncAsync(_dir);
        Assert.Empty(_server.Paths);
        Assert.Equal((1, 1, 1), (r.FilesUnchanged, r.FilesIncomplete, r.FilesRefused));
        Assert.True(r.NothingToDo);
        // Only the first round uploaded anything.
        Assert.Equal(1, _uploader.UploadCount);
    }

    [Fact]
    public async Task MatchedScreenshotIsEncodedUploadedFinishedAndCleaned()
    {
        // The kill time; the screenshot names below are read in UTC.
        var at = new DateTimeOffset(2024, 5, 12, 20, 30, 15, TimeSpan.Zero);
        // The shot entry's c value becomes its key in Settings.Shots.
        WriteSave("ACC", $"ForeverScoutDB = {{ addon = \"1.2.0\", shots = {{ {{ k = \"npc\", id = 5, n = \"Hogger\", t = {at.ToUnixTimeSeconds()}, c = \"abcd1234\" }} }} }}\n");
        var png = Png(320, 200);
        // Named for 20:30:16, one second after the kill, so it matches.
        var shot = Write("Screenshots/WoWScrnShot_051224_203016.png", png);
        Write("Screenshots/WoWScrnShot_051224_203019.png", png);   // four seconds off: not this kill's
        // Cleaning needs both the setting and SafeFs's permission.
        _settings.CleanUploadedShots = true;
        SafeFs.ShotCleanAllowed = true;
        _uploader.ShotEncoder = new GdiShotEncoder();
        _uploader.ShotTimeZone = TimeZoneInfo.Utc;
        // Five minutes after the kill.
        _uploader.ShotNow = () => at.AddMinutes(5);
        _answer = path => TestHandler.Json(path == "/api/bidrag/bild" ? """{"ok":true,"status":"published"}""" : "{}");

        var r = await _uploader.SyncAsync(_dir);
        Assert.Equal((1, 1), (r.ShotsUploaded, r.ShotsCleaned));
        var body = _server.Body("/api/bidrag/bild");
        // The sha is of the original PNG, while the upload body carries JPEG data.
        Assert.Contains("\"sha\":\"" + ApiClient.Sha256Hex(png) + "\"", body);
        Assert.Contains("image/jpeg", body);
        Assert.False(File.Exists(shot));
        var state = _settings.Shots["abcd1234"];
        // The published shot keeps the file name and no N value.
        Assert.Equal(("published", "WoWScrnShot_051224_203016.png", null), (state.Status, state.File, state.N));
    }

    [Fact]
    public async Task PreviewListsTheShotsTheRoundQueuesAndNoRowsOfAnUnchangedAuctionDump()
    {
        // The kill is a minute ago in real time, since ShotNow is left at its default.
        var t = DateTimeOffset.UtcNow.AddMinutes(-1).ToUnixTimeSeconds();
        WriteSave("ACC", $"ForeverScoutDB = {{ addon = \"1.2.0\", shots = {{ {{ k = \"npc\", id = 5, n = \"Hogger\", t = {t}, c = \"abcd1234\" }} }} }}\n");
        // An Auctionator price entry for today's day number.
        var auctions = Write("WTF/Account/ACC/SavedVariables/Auctionator.lua", Encoding.UTF8.GetBytes(
            $"AUCTIONATOR_PRICE_DATABASE = {{ __dbversion = 8, [\"Stormrage Alliance\"] = {{ [\"2589\"] = {{ l = {{ [{AuctionatorReader.DayNumber(AuctionData.Today(TimeZoneInfo.Local))}] = 1200 }} }} }} }}\n"));
        _settings.ShareAuctionPrices = SafeFs.AuctionFilesAllowed = true;
        // The stored hash equals the file's current hash, so the dump counts as unchanged and has
        // 0 rows to send.
        _settings.AuctionSha[Privacy.FileKey(auctions)] = ApiClient.Sha256Hex(File.ReadAllBytes(auctions));
        Strings.Apply("en");

        var preview = UploadPreview.Build(new ApiClient(), _dir, _settings);
        Assert.Contains("/api/bidrag/bild – 1 waiting", preview);
        Assert.Contains("\"c\":\"abcd1234\"", preview);
        Assert.Contains("/api/bidrag/auktioner – 0 rows will be sent", preview);
        // Building the preview queued nothing.
        Assert.Empty(_settings.Shots);

        await _uploader.SyncAsync(_dir);
        // With no screenshot file on disk the shot stays pending.
        Assert.True(_settings.Shots["abcd1234"].Pending);
        Assert.DoesNotContain("/api/bidrag/auktioner", _server.Paths);
    }

    [Fact]
    public async Task TransientFailureSchedulesRetryAndSuccessClearsIt()
    {
        WriteSave("ACC", Save);
        // A 503 with code busy counts as transient.
        _answer = _ => TestHandler.Json("""{"code":"busy"}""", HttpStatusCode.ServiceUnavailable);
        var r = await _uploader.SyncAsync(_dir);
        Assert.True(r.WillRetry);
        Assert.Equal("busy", Assert.IsType<ApiException>(r.Error).Code);
        Assert.Equal(1, _settings.RetryAttempts);
        // The first retry is set 20 to 30 seconds ahead.
        Assert.InRange(_settings.NextRetryUtc!.Value - DateTime.UtcNow, TimeSpan.FromSeconds(20), TimeSpan.FromSeconds(30));
        // Nothing is recorded as sent, so the file goes again.
        Assert.Empty(_settings.UploadedSha);

        _answer = _ => TestHandler.Json("{}");
        r = await _uploader.SyncAsync(_dir);
        // A successful round resets the retry count and time.
        Assert.Equal((1, false, 0, null), (r.FilesUploaded, r.WillRetry, _settings.RetryAttempts, _settings.NextRetryUtc));
    }

    [Theory]
    [InlineData("addon-blocked", true)]
    [InlineData("bad-data", false)]
    public async Task RejectedFileIsNotRecordedAndNotRetried(string code, bool blocked)
    {
        WriteSave("ACC", Save);
        // A 403 is final. addon-blocked sets AddonBlocked with no Error, while bad-data counts as
        // a rejected file and keeps the error code; neither is retried nor recorded.
        _answer = _ => TestHandler.Json($$"""{"code":"{{code}}"}""", HttpStatusCode.Forbidden);
        var r = await _uploader.SyncAsync(_dir);
        Assert.Equal((blocked, blocked ? 1 : 0, blocked ? 0 : 1, false), (r.AddonBlocked, r.FilesBlocked, r.FilesRejected, r.WillRetry));
        Assert.Equal(blocked ? null : code, (r.Error as ApiException)?.Code);
        Assert.False(r.NothingToDo);
        Assert.Empty(_settings.UploadedSha);
    }

    [Fact]
    public void GdiShotEncoderCropsScalesAndEncodesPngAndTga()
    {
        var enc = new GdiShotEncoder();
        // From 400×200: 62 % of 200 is 124 high, 1.45 × 124 ≈ 180 wide, scaled to 100 × 69.
        using (var jpeg = new Bitmap(new MemoryStream(enc.Encode(Png(400, 200), 100, 80)!)))
            // 62 % of the height (124) at 1.45 wide (180), scaled to 100 wide.
            Assert.Equal((100, 69, ImageFormat.Jpeg.Guid), (jpeg.Width, jpeg.Height, jpeg.RawFormat.Guid));

        // A bottom-up 24-bit TGA, 40x20: its top half red, bottom half blue.
        var tga = new byte[18 + 40 * 20 * 3];
        // TGA header: type 2 is uncompressed true color, width 40, height 20, 24 bits per pixel.
        tga[2] = 2; tga[12] = 40; tga[14] = 20; tga[16] = 24;
        for (var row = 0; row < 20; row++)
            for (var x = 0; x < 40; x++)
                tga[18 + (row * 40 + x) * 3 + (row < 10 ? 0 : 2)] = 255;   // BGR, first stored row is the bottom
        // 62 % of 20 rows rounds to 12, and 1.45 × 12 is 17. The 1600 limit is far above that, so
        // the size stays 17 × 12.
        using (var jpeg = new Bitmap(new MemoryStream(enc.Encode(tga, 1600, 90)!)))
        {
            Assert.Equal((17, 12), (jpeg.Width, jpeg.Height));
            // Red at the top and blue at the bottom show the bottom-up rows were flipped.
            Assert.True(jpeg.GetPixel(8, 0).R > 200 && jpeg.GetPixel(8, 11).B > 200);
        }
        // Bytes that are no image give null.
        Assert.Null(enc.Encode([1, 2, 3], 100, 80));
    }

    /// <summary>
    /// A solid-color PNG of the given size.
    /// </summary>
    static byte[] Png(int w, int h)
    {
        using var bmp = new Bitmap(w, h);
        using (var g = Graphics.FromImage(bmp)) g.Clear(Color.SeaGreen);
        using var ms = new MemoryStream();
        bmp.Save(ms, ImageFormat.Png);
        return ms.ToArray();
    }
}
