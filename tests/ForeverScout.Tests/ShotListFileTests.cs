/*
 * Tests the daily shot list. RefreshAsync fetches the list through ApiClient from a scripted
 * handler, writes it as a Lua file into the installed add-on, and stamps Settings.ShotListAtUtc
 * with the given time. ParseOwn reads back only the exact shape that Render writes. The fixed _now
 * makes the check for whether a refresh is due repeatable.
 */
using System.Net;
using ForeverScout.Core;

namespace ForeverScout.Tests;

[Collection("Process")]
public sealed class ShotListFileTests : IDisposable
{
    private readonly TempDir _tmp = new();
    private readonly DateTime _now = new(2025, 3, 10, 12, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// The ids come unsorted and with a duplicate: 5, 3, 3, 1 are written as [1, 3, 5], which is
    /// why Refresh reports 3.
    /// </summary>
    private string _answer = "{\"built\":\"2025-03-09\",\"ids\":[5,3,3,1]}";
    private readonly TestHandler _http;

    public ShotListFileTests()
    {
        _http = new TestHandler(_ => TestHandler.Json(_answer));
        // Points SafeFs's app data folder into the temp folder for the whole process.
        SafeFs.UseAppDataDir(_tmp.Dir("app"));
    }

    /// <summary>
    /// UseGame sets the game folder for the whole process, so it is cleared here for the next test.
    /// </summary>
    public void Dispose() { SafeFs.SetGameDir(null); _tmp.Dispose(); }

    private Task<int?> Refresh(GameDir g, Settings s) => ShotListFile.RefreshAsync(new ApiClient(handler: _http), g, s, _now);

    [Fact]
    public async Task DailyListIsWrittenIntoTheInstalledAddon()
    {
        var game = _tmp.UseGame(addonVersion: "1.4.0");
        var s = Settings.Load(_tmp["app"]);

        // The result is the number of distinct ids written.
        Assert.Equal(3, await Refresh(game, s));
        var text = File.ReadAllText(ShotListFile.PathFor(game));
        Assert.Equal(ShotListFile.Render(new("2025-03-09", [1, 3, 5])), text);
        Assert.Equal([1L, 3, 5], ShotListFile.ReadInstalledOwn(game)!.Ids);
        Assert.Equal(_now, Settings.Load(_tmp["app"]).ShotListAtUtc);

        // Not due again within the day: nothing is fetched.
        Assert.Null(await Refresh(game, s));
        Assert.Single(_http.Sent);
    }

    [Fact]
    public async Task NothingIsWrittenWithoutTheAddonOrOverANewerList()
    {
        var s = Settings.Load(_tmp["app"]);
        // A game folder without the add-on's toc file gets no request at all.
        Assert.Null(await Refresh(_tmp.UseGame(), s));
        Assert.Empty(_http.Sent);

        var game = _tmp.UseGame(addonVersion: "1.4.0");
        // This list is built on 2025-03-10, later than the server's 2025-03-09, so the refresh
        // must not replace it.
        var newer = ShotListFile.Render(new("2025-03-10", [9]));
        File.WriteAllText(ShotListFile.PathFor(game), newer);
        Assert.Null(await Refresh(game, s));
        Assert.Equal(newer, File.ReadAllText(ShotListFile.PathFor(game)));

        // A failed or malformed fetch writes nothing, and is not retried until the list is due again.
        foreach (var bad in new[] { "{\"built\":\"2025-02-30\",\"ids\":[1]}", "{\"built\":\"2025-03-11\",\"ids\":[-1]}", "[]" })
        {
            // Clearing the stamp makes the list due again. The answers hold an impossible date, a
            // negative id and a JSON array, and each still gets stamped with _now.
            s.ShotListAtUtc = null;
            _answer = bad;
            Assert.Null(await Refresh(game, s));
            Assert.Equal(_now, s.ShotListAtUtc);
        }
        Assert.Equal(newer, File.ReadAllText(ShotListFile.PathFor(game)));
    }

    [Theory]
    [InlineData("")]
    [InlineData("ids = [[\n1\n]],\n}\n")]
    [InlineData("ForeverScoutShotList = {\n  built = \"2025-03-09\",\n  n = 1,\n  ids = [[\n1\n]],\n}\nos.exit()\n")]
    [InlineData("ForeverScoutShotList = {\n  built = \"2025-13-09\",\n  n = 0,\n  ids = \"\",\n}\n")]
    public void OnlyTheClientsOwnShapeIsReadBack(string body)
    {
        // Each body is refused both with and without the marker line that Render puts first.
        Assert.Null(ShotListFile.ParseOwn(ShotListFile.Marker + "\n" + body));
        Assert.Null(ShotListFile.ParseOwn(body));
    }

    [Fact]
    public void RenderReadsBackAsWritten()
    {
        // 45 ids from 1000 to 45000 check that a long list survives Render and ParseOwn.
        var many = Enumerable.Range(1, 45).Select(i => (long)i * 1000).ToList();
        Assert.Equal(many, ShotListFile.ParseOwn(ShotListFile.Render(new("2025-03-09", many)))!.Ids);
        // An empty list reads back with its date and a count of 0.
        Assert.Equal(("2025-03-09", 0), ShotListFile.ParseOwn(ShotListFile.Render(new("2025-03-09", []))) is { } d ? (d.Built, d.Ids.Count) : default);
        // A date that is not one is never rendered into the file.
        Assert.Equal("2000-01-01", ShotListFile.ParseOwn(ShotListFile.Render(new("\"..os.exit()..\"", [1])))!.Built);
    }
}
