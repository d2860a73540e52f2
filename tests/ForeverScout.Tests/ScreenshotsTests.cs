/*
 * Runs Screenshots.Run on the ScoutApp message loop, as the --screenshots switch does, and checks
 * the exact set of PNG files it writes under the app data folder. It also checks the private
 * ScaleFonts helper used for the 150 percent capture. A 60-second timer ends the app if Run never
 * does.
 */
using System.Drawing;
using System.Windows.Forms;
using ForeverScout.Core;

namespace ForeverScout.Tests;

/// <summary>The documentation pictures of <c>--screenshots</c>, run on the app's message loop as Program.Main runs them.</summary>
[Collection("Process")]
public sealed class ScreenshotsTests : IDisposable
{
    readonly TempDir _tmp = new();

    public ScreenshotsTests() => Strings.Apply("en");

    public void Dispose() => _tmp.Dispose();

    [Fact]
    public void RunWritesEachPictureIntoTheAppDataFolderAndEndsTheApp()
    {
        // No key: nothing is asked of the server.
        using var api = new ApiClient();
        // Settings are loaded from the temporary root, so the screenshots folder is created under
        // it.
        using var app = new ScoutApp(Settings.Load(_tmp.Path), api);
        Exception? error = null;
        // An exception from Run is kept for the assertion, and the app is ended so that
        // Application.Run returns at once instead of waiting for the guard.
        app.OnUi(async () => { try { await Screenshots.Run(app); } catch (Exception e) { error = e; app.Exit(); } });
        using var guard = new System.Windows.Forms.Timer { Interval = 60000 };
        guard.Tick += (_, _) => app.Exit();
        guard.Start();
        Application.Run(app);

        Assert.Null(error);
        var shots = _tmp["screenshots"];
        // The names are sorted ordinally and compared with the full list, so a missing or extra
        // picture fails.
        Assert.Equal(["close-dialog", "dashboard", "dpi150", "empty", "error", "onboarding", "onboarding-name-taken",
            "settings", "small", "tray-menu", "uploading"],
            Directory.GetFiles(shots, "scout-v1-*.png").Select(f => Path.GetFileNameWithoutExtension(f)["scout-v1-".Length..]).OrderBy(n => n, StringComparer.Ordinal));
        // The window as shown, not its background alone.
        using var dashboard = new Bitmap(Path.Combine(shots, "scout-v1-dashboard.png"));
        // Sixty pixels are sampled across a row one fifth of the way down; more than three
        // distinct colours shows that controls were drawn.
        Assert.True(Enumerable.Range(0, 60).Select(i => dashboard.GetPixel(i * dashboard.Width / 60, dashboard.Height / 5)).Distinct().Count() > 3);
    }

    [Fact]
    public void The150PercentCaptureScalesEachFontOnceAtEveryDepth()
    {
        using var outer = new Panel { Font = new Font(FontFamily.GenericSansSerif, 10) };
        var inner = new Panel();
        var label = new Label();
        inner.Controls.Add(label);
        outer.Controls.Add(inner);
        // ScaleFonts is private, so it is reached by reflection and given the root control and the
        // factor.
        typeof(Screenshots).GetMethod("ScaleFonts", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!
            .Invoke(null, [outer, 1.5f]);
        // Only the outer panel sets a 10-pt font, and the others inherit it; 15 = 10 × 1.5 shows
        // that inherited fonts are not scaled again at each level.
        Assert.Equal((15f, 15f), (inner.Font.Size, label.Font.Size));
    }
}
