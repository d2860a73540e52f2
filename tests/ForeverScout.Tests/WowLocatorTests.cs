using ForeverScout.Core;

namespace ForeverScout.Tests;

[Collection("Process")]
public sealed class WowLocatorTests : IDisposable
{
    private readonly TempDir _tmp = new();
    private readonly string _wow, _other;

    public WowLocatorTests()
    {
        SafeFs.UseAppDataDir(_tmp.Dir("app"));
        foreach (var d in new[] { "_forever_/Interface", "_retail_/WTF", "_foreverptr_/Interface", "_odd_/WTF", "_/Interface", "_empty_", "Data/Interface" })
            _tmp.Dir("wow/" + d);
        // A _forever_ folder without Interface or WTF counts when its parent holds .build.info.
        _tmp.Dir("other/_forever_");
        _tmp.Write("other/.build.info", "x");
        (_wow, _other) = (_tmp["wow"], _tmp["other"]);
    }

    public void Dispose() => _tmp.Dispose();

    private List<GameDir> Find(params string[] roots) => WowLocator.FindGameDirs(roots.Select(r => _tmp[r]));

    [Fact]
    public void FirstStartProposesTheOneForeverFolderThenIsReady()
    {
        var s = new Settings();
        var step = WowLocator.NextStep(s, WowLocator.IsUsableGameDir, () => Find("wow"));
        Assert.Equal((WowLocator.StartStep.Confirm, Path.Combine(_wow, "_forever_")), step);

        s.GameDir = step.Path;
        s.ConfirmGameDir();
        Assert.Equal((WowLocator.StartStep.Ready, s.GameDir), WowLocator.NextStep(s, WowLocator.IsUsableGameDir, () => throw new InvalidOperationException()));
    }

    [Fact]
    public void FlavorFoldersAreFoundOnceAndRanked()
    {
        // A root given as a flavor folder is searched from its parent; the same folder reached twice is kept once.
        var found = Find("other", "wow/_forever_", "wow");
        Assert.Equal([Path.Combine(_other, "_forever_"), Path.Combine(_wow, "_forever_"), Path.Combine(_wow, "_foreverptr_"),
            Path.Combine(_wow, "_odd_"), Path.Combine(_wow, "_retail_")], found.Select(d => d.Path));
        Assert.Equal(["_forever_", "_forever_", "_foreverptr_", "_odd_", "_retail_"], found.Select(d => d.Flavor));
        Assert.Empty(Find("missing", "/"));
    }

    [Theory]
    [InlineData("wow/_forever_", true)]
    [InlineData("wow/_retail_", true)]
    [InlineData("other/_forever_", true)]
    [InlineData("wow/_empty_", false)]
    [InlineData("wow/_gone_", false)]
    public void UsableGameDirNeedsTheGameInside(string dir, bool usable)
        => Assert.Equal(usable, WowLocator.IsUsableGameDir(_tmp[dir]));

    [Fact]
    public void NextStepFallsBackToPickingOrNothing()
    {
        var forever = Path.Combine(_wow, "_forever_");
        // The folder the user declined is not proposed again; two candidates are not guessed between.
        Assert.Equal((WowLocator.StartStep.Pick, null), WowLocator.NextStep(new Settings { GameDirDeclined = forever }, WowLocator.IsUsableGameDir, () => Find("wow")));
        Assert.Equal((WowLocator.StartStep.Pick, null), WowLocator.NextStep(new Settings(), WowLocator.IsUsableGameDir, () => Find("wow", "other")));
        // A stored folder gone missing with no single replacement: nothing, rather than asking again.
        Assert.Equal((WowLocator.StartStep.Nothing, null), WowLocator.NextStep(new Settings { GameDir = _tmp["gone"] }, WowLocator.IsUsableGameDir, () => Find("wow", "other")));
        // A stored, usable but unconfirmed folder is put to the user.
        var retail = Path.Combine(_wow, "_retail_");
        Assert.Equal((WowLocator.StartStep.Confirm, retail), WowLocator.NextStep(new Settings { GameDir = retail }, WowLocator.IsUsableGameDir, () => Find("wow")));
    }
}
