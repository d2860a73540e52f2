using ForeverScout.Core;

namespace ForeverScout.Tests;

/// <summary>The tray app's upload as the button, F5 and the tray menu run it, against a scripted server.</summary>
[Collection("Process")]
public sealed class ScoutAppTests : IDisposable
{
    readonly TempDir _tmp = new();

    public ScoutAppTests() => Strings.Apply("en");

    public void Dispose() { SafeFs.SetGameDir(null); _tmp.Dispose(); }

    [Fact]
    public void UploadNowLogsTheUploadClearsTheErrorAndRefreshesPoints()
    {
        var game = _tmp.Game();
        _tmp.Write("_forever_/WTF/Account/ACC/SavedVariables/ForeverScout.lua", "ForeverScoutDB = { addon = \"1.0.0\", seq = 2, npcs = { [448] = { q = 2 } } }\n");
        var settings = Settings.Load(_tmp["app"]);
        settings.GameDir = game.Path;
        settings.ConfirmGameDir();
        var server = new TestHandler(r => TestHandler.Json(r.RequestUri!.AbsolutePath == "/api/bidrag/jag"
            ? """{"points":12,"rank":3}""" : """{"accepted":{"npcs":1},"points":10,"rank":4}"""));
        using var api = new ApiClient(null, server) { Key = "k" };
        using var app = new ScoutApp(settings, api);
        app.ApplyGameDir();
        app.SimulateError("an earlier failure");

        // Run as the program runs it: on the UI thread of a message loop, which the upload's
        // continuations and the tray icon need; the loop ends with the upload, or after 20 seconds.
        Exception? failed = null;
        app.OnUi(async () =>
        {
            try { await app.UploadNow(); }
            catch (Exception e) { failed = e; }
            finally { app.ExitThread(); }
        });
        using var guard = new System.Windows.Forms.Timer { Interval = 20000 };
        guard.Tick += (_, _) => app.ExitThread();
        guard.Start();
        System.Windows.Forms.Application.Run(app);
        Assert.Null(failed);

        Assert.Equal(["/api/bidrag/ladda-upp", "/api/bidrag/jag"], server.Paths);
        Assert.Null(app.ErrorText);
        var line = app.Journal[0];
        Assert.StartsWith(Strings.F("journal.uploaded", Strings.When(line.When.ToUniversalTime()), 1) + " – ", line.Text);
        Assert.Equal((12, 3), (settings.Points, settings.Rank));
    }

}
