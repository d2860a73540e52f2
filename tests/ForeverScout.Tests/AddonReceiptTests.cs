/*
 * Tests for the upload receipt that is written into the installed add-on as a small Lua table.
 * AfterUpload writes only when the add-on's .toc is present and the report shows something
 * uploaded. ReadInstalled and Parse read back only the exact shape Render writes. Render clamps
 * values into range.
 */
using ForeverScout.Core;

namespace ForeverScout.Tests;

[Collection("Process")]
public sealed class AddonReceiptTests : IDisposable
{
    private readonly TempDir _tmp = new();
    /// <summary>
    /// Fixed clock, so the receipt's t field is exactly 1_741_600_000.
    /// </summary>
    private readonly DateTimeOffset _now = DateTimeOffset.FromUnixTimeSeconds(1_741_600_000);

    public AddonReceiptTests() => SafeFs.UseAppDataDir(_tmp.Dir("app"));

    public void Dispose() { SafeFs.SetGameDir(null); _tmp.Dispose(); }

    [Fact]
    public void ReceiptIsWrittenAfterAnUploadIntoTheIntactAddon()
    {
        var game = _tmp.UseGame(addonVersion: "1.4.0");
        var s = new Settings { PendingPoints = 40, PendingFinds = 3 };
        var report = new SyncReport { FilesUploaded = 1, RecordsAccepted = 17, ShotsUploaded = 2 };

        Assert.True(AddonReceipt.AfterUpload(game, s, report, _now));
        // Fields in order: t from the clock, finds from RecordsAccepted 17, shots from
        // ShotsUploaded 2, pending 40 and pendingFinds 3 from the settings.
        Assert.Equal(new AddonReceipt.Data(1_741_600_000, 17, 2, 40, 3), AddonReceipt.ReadInstalled(game));

        // Finds without pending points leave both pending fields out.
        Assert.True(AddonReceipt.AfterUpload(game, new Settings { PendingFinds = 3 }, report, _now));
        Assert.Equal(new AddonReceipt.Data(1_741_600_000, 17, 2, null, null), AddonReceipt.ReadInstalled(game));
    }

    [Fact]
    public void NothingIsWrittenWithoutAnIntactInstallOrAnUpload()
    {
        var report = new SyncReport { FilesUploaded = 1 };
        // A null game directory writes nothing.
        Assert.False(AddonReceipt.AfterUpload(null, new Settings(), report, _now));
        var game = _tmp.UseGame();
        _tmp.Dir("_forever_/Interface/AddOns/ForeverScout");   // the folder without its .toc
        Assert.False(AddonReceipt.AfterUpload(game, new Settings(), report, _now));
        Assert.False(File.Exists(AddonReceipt.PathFor(game)));

        game = _tmp.UseGame(addonVersion: "1.4.0");
        // A stored hotfix alone does not count as an upload, so even an intact install gets no
        // receipt.
        Assert.False(AddonReceipt.AfterUpload(game, new Settings(), new SyncReport { HotfixStored = 1 }, _now));
        Assert.False(File.Exists(AddonReceipt.PathFor(game)));
    }

    [Fact]
    public void RenderClampsAndParseReadsOnlyThatShape()
    {
        // Clamping: t -5 becomes 0, finds -1 becomes 0, and shots 1_234_567_890 is capped at
        // 999999999.
        var text = AddonReceipt.Render(new(-5, -1, 1_234_567_890, 7, null));
        Assert.EndsWith("ForeverScoutReceipt = { v = 1, t = 0, finds = 0, shots = 999999999, pending = 7 }\n", text);
        Assert.Null(AddonReceipt.Parse(text));   // t = 0 is no upload
        // CRLF line endings are accepted, and pendingFinds may appear without pending.
        Assert.Equal(new AddonReceipt.Data(5, 1, 2, null, 4), AddonReceipt.Parse("ForeverScoutReceipt = { v = 1, t = 5, finds = 1, shots = 2, pendingFinds = 4 }\r\n"));
        // Refused in turn: version 2, finds and shots in swapped order, extra code after the
        // table, and a comment before it.
        foreach (var bad in new[] {
            "ForeverScoutReceipt = { v = 2, t = 5, finds = 1, shots = 2 }\n",
            "ForeverScoutReceipt = { v = 1, t = 5, shots = 2, finds = 1 }\n",
            "ForeverScoutReceipt = { v = 1, t = 5, finds = 1, shots = 2 }\nos.exit()\n",
            "--[[ x ]] ForeverScoutReceipt = { v = 1, t = 5, finds = 1, shots = 2 }\n" })
            Assert.Null(AddonReceipt.Parse(bad));
    }
}
