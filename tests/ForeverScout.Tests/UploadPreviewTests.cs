using ForeverScout.Core;

namespace ForeverScout.Tests;

/// <summary>"Show what is sent": the preview against what the next upload round does.</summary>
[Collection("Process")]
public sealed class UploadPreviewTests : IDisposable
{
    readonly string _root = Path.Combine(Path.GetTempPath(), "fs-prev-" + Guid.NewGuid().ToString("N"));

    public UploadPreviewTests() => Strings.Apply("en");

    public void Dispose() { SafeFs.SetGameDir(null); Directory.Delete(_root, true); }

    [Fact]
    public async Task FileIsToBeSentThenUnchangedAfterAnUploadAndAForeignFileIsRefused()
    {
        var dir = new GameDir(Path.Combine(_root, "_forever_"), "_forever_");
        void Save(string account, string text)
        {
            var path = Path.Combine(dir.AccountDir, account, "SavedVariables", "ForeverScout.lua");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, text);
        }
        Save("A", "ForeverScoutDB = { seq = 1, npcs = { [1] = { q = 1 } } }\n");
        Save("B", "ForeverScoutDB = {}\nOtherAddonDB = { secret = 1 }\n");
        SafeFs.SetGameDir(dir.Path);
        var settings = Settings.Load(Path.Combine(_root, "app"));
        using var api = new ApiClient(null, new TestHandler(_ => TestHandler.Json("{}"))) { Key = "k" };

        var before = UploadPreview.Build(api, dir, settings);
        Assert.Equal(2, Count(before, "Status: will be sent at the next upload"));
        Assert.Equal(1, Count(before, "Check: REFUSED – contains more than ForeverScoutDB"));
        Assert.Contains("OtherAddonDB", before);

        var report = await new Uploader(api, settings).SyncAsync(dir);
        Assert.Equal((1, 1), (report.FilesUploaded, report.FilesRefused));

        var after = UploadPreview.Build(api, dir, settings);
        Assert.Equal(1, Count(after, "Status: last sent (unchanged since – will not be sent again)"));
        Assert.Equal(1, Count(after, "Status: will be sent at the next upload"));   // the refused one, still
    }

    static int Count(string text, string line) => text.Split(["\r\n"], StringSplitOptions.None).Count(l => l == line);
}
