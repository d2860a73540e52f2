/*
 * Checks that UploadPreview.Build, the text report of what will be sent, agrees with what
 * Uploader.SyncAsync then does. Two save files, one holding only ForeverScoutDB and one holding
 * another add-on's data too, are previewed before and after an upload round against a server that
 * answers {} to everything.
 */
using ForeverScout.Core;

namespace ForeverScout.Tests;

/// <summary>"Show what is sent": the preview against what the next upload round does.</summary>
[Collection("Process")]
public sealed class UploadPreviewTests : IDisposable
{
    readonly TempDir _tmp = new();

    /// <summary>
    /// The report lines are matched in English.
    /// </summary>
    public UploadPreviewTests() => Strings.Apply("en");

    public void Dispose() { SafeFs.SetGameDir(null); _tmp.Dispose(); }

    [Fact]
    public async Task FileIsToBeSentThenUnchangedAfterAnUploadAndAForeignFileIsRefused()
    {
        var dir = new GameDir(_tmp["_forever_"], "_forever_");
        _tmp.Write("_forever_/WTF/Account/A/SavedVariables/ForeverScout.lua", "ForeverScoutDB = { seq = 1, npcs = { [1] = { q = 1 } } }\n");
        // A second variable besides ForeverScoutDB makes this file refused.
        _tmp.Write("_forever_/WTF/Account/B/SavedVariables/ForeverScout.lua", "ForeverScoutDB = {}\nOtherAddonDB = { secret = 1 }\n");
        SafeFs.SetGameDir(dir.Path);
        var settings = Settings.Load(_tmp["app"]);
        using var api = new ApiClient(null, new TestHandler(_ => TestHandler.Json("{}"))) { Key = "k" };

        var before = UploadPreview.Build(api, dir, settings);
        // Before any upload both files, the refused one too, read as going out next.
        Assert.Equal(2, Count(before, "Status: will be sent at the next upload"));
        Assert.Equal(1, Count(before, "Check: REFUSED – contains more than ForeverScoutDB"));
        Assert.Contains("OtherAddonDB", before);

        var report = await new Uploader(api, settings).SyncAsync(dir);
        // One file uploaded and the foreign one refused.
        Assert.Equal((1, 1), (report.FilesUploaded, report.FilesRefused));

        var after = UploadPreview.Build(api, dir, settings);
        Assert.Equal(1, Count(after, "Status: last sent (unchanged since – will not be sent again)"));
        Assert.Equal(1, Count(after, "Status: will be sent at the next upload"));   // the refused one, still
    }

    /// <summary>
    /// Counts whole lines equal to the text, after splitting the report at CRLF.
    /// </summary>
    static int Count(string text, string line) => text.Split(["\r\n"], StringSplitOptions.None).Count(l => l == line);
}
