using ForeverScout.Core;

namespace ForeverScout.Tests;

[Collection("Process")]
public sealed class GameWatchTests : IDisposable
{
    private readonly TempDir _tmp = new();
    private readonly DateTime _t0 = new(2025, 3, 10, 12, 0, 0, DateTimeKind.Utc);
    private readonly string _saved, _file;

    public GameWatchTests()
    {
        SafeFs.UseAppDataDir(_tmp.Dir("app"));
        _file = _tmp.Write("_forever_/WTF/Account/ACC/SavedVariables/ForeverScout.lua", "ForeverScoutDB = {}");
        _saved = Path.GetDirectoryName(_file)!;
        Saved(-120, -120);
    }

    public void Dispose() { SafeFs.SetGameDir(null); _tmp.Dispose(); }

    /// <summary>The game saved the account's folder (and the add-on's file, when given) this many minutes after t0.</summary>
    private void Saved(double folder, double? file = null)
    {
        if (file is { } f) File.SetLastWriteTimeUtc(_file, _t0.AddMinutes(f));
        Directory.SetLastWriteTimeUtc(_saved, _t0.AddMinutes(folder));
    }

    private GameWatch.Result Tick(GameDir? dir, Settings s, double minutes) => GameWatch.Tick(dir!, s, _t0.AddMinutes(minutes));

    [Fact]
    public void SilentSessionWarnsOnceUntilTheAddonSavesAgain()
    {
        var game = _tmp.UseGame(addonVersion: "1.4.0");
        var s = Settings.Load(_tmp["app"]);
        Assert.Equal(new GameWatch.Result(null!, false), Tick(game, s, 0));   // saves before the first look prove nothing

        Saved(10);
        Assert.False(Tick(game, s, 11).NewSilentWarning);                    // not settled yet
        var warned = Tick(game, s, 12);
        Assert.True(warned.NewSilentWarning);
        Assert.Equal(new Notice(Strings.S("silent.title"), Strings.S("silent.body"), Warning: true), warned.Notice);
        Assert.Equal(_t0.AddMinutes(12), Settings.Load(_tmp["app"]).SilentWarnedUtc);

        Saved(30);                                                            // another silent save inside the quiet window
        Assert.Equal(new GameWatch.Result(warned.Notice, false), Tick(game, s, 32));
        Saved(40, 40);                                                        // the add-on ran again
        Assert.Null(Tick(game, s, 45).Notice);
    }

    [Fact]
    public void WithoutTheAddonASilentSaveIsOnlyMarkedSeen()
    {
        var game = _tmp.UseGame();
        var s = Settings.Load(_tmp["app"]);
        Tick(game, s, 0);
        Saved(10);
        Assert.Equal(new GameWatch.Result(null!, false), Tick(game, s, 12));
        Assert.Equal(_t0.AddMinutes(10), s.SilentSaveUtc);

        // Installing the add-on afterwards does not warn about that old save.
        game = _tmp.UseGame(addonVersion: "1.4.0");
        Assert.Equal(new GameWatch.Result(null!, false), Tick(game, s, 14));
    }

    [Fact]
    public void ReloadReminderStaysUntilASaveProvesTheReload()
    {
        var game = _tmp.UseGame(addonVersion: "1.5.0");
        var s = Settings.Load(_tmp["app"]);
        ReloadReminder.OnInstalled(s, "1.4.0", "1.5.0", _t0);

        var n = Tick(null, s, 1).Notice;                                      // even with the game folder unknown
        Assert.Contains("1.5.0", n.Title);
        Assert.False(n.Warning);
        Saved(0.05, 0.05);                                                    // a save already under way at the install
        Assert.Equal(n, Tick(game, s, 2).Notice);
        Saved(1);
        Assert.Null(Tick(game, s, 3).Notice);
        Assert.Null(Settings.Load(_tmp["app"]).AddonReloadVersion);

        // Without any save it lapses after a day.
        ReloadReminder.OnInstalled(s, "1.5.0", "1.6.0", _t0);
        Assert.Equal(n with { Title = n.Title.Replace("1.5.0", "1.6.0") }, Tick(null, s, 23 * 60).Notice);
        Assert.Null(Tick(null, s, 24 * 60).Notice);
    }
}
