/*
 * Tests that installing the add-on replaces an existing install as one whole folder, and that a
 * failed swap restores the previous folder. Each test starts from a game directory holding version
 * 1.0.0 plus a stray Old.lua, so whether Old.lua survives shows which folder ended up in place.
 * The constructor also points SafeFs's app data directory into the temp folder, and Dispose resets
 * the game directory to null before deleting everything.
 */
using System.Text;
using ForeverScout.Core;

namespace ForeverScout.Tests;

[Collection("Process")]
public sealed class AddonInstallerTests : IDisposable
{
    readonly TempDir _tmp = new();
    readonly GameDir _dir;
    readonly string _target;

    public AddonInstallerTests()
    {
        _dir = _tmp.UseGame(addonVersion: "1.0.0");
        _target = AddonInstaller.TargetDir(_dir);
        // A file the new add-on does not contain; it can only survive if the old folder is kept.
        File.WriteAllText(Path.Combine(_target, "Old.lua"), "-- gone after the update");
        SafeFs.UseAppDataDir(_tmp["app"]);
    }

    public void Dispose() { SafeFs.SetGameDir(null); _tmp.Dispose(); }

    /// <summary>
    /// Builds one add-on file from a path relative to the add-on folder and its text as UTF-8
    /// bytes.
    /// </summary>
    static AddonInstaller.AddonFile F(string path, string text) => new(path, Encoding.UTF8.GetBytes(text));

    [Fact]
    public void InstallReplacesAnOlderAddonWhole()
    {
        AddonInstaller.Install(_dir, [F("ForeverScout.toc", "## Version: 1.1.0\n"), F("Core.lua", "x = 1"), F("Media/Icon.tga", "tga")]);

        Assert.Equal("1.1.0", AddonInstaller.InstalledVersion(_dir));
        Assert.Equal("tga", File.ReadAllText(Path.Combine(_target, "Media", "Icon.tga")));
        Assert.False(File.Exists(Path.Combine(_target, "Old.lua")));
        // Exactly one folder is left under AddOns, so no staging or set-aside copy remains after
        // the swap.
        Assert.Equal(["ForeverScout"], Directory.GetDirectories(_dir.AddOnsDir).Select(Path.GetFileName));
    }

    [Fact]
    public void FailedSwapPutsTheOldAddonBack()
    {
        // Nothing staged: the old add-on has moved aside when moving the new one in fails.
        Assert.ThrowsAny<IOException>(() => AddonInstaller.Install(_dir, []));

        Assert.Equal("1.0.0", AddonInstaller.InstalledVersion(_dir));
        Assert.True(File.Exists(Path.Combine(_target, "Old.lua")));
        // The restore also leaves no extra folder behind.
        Assert.Equal(["ForeverScout"], Directory.GetDirectories(_dir.AddOnsDir).Select(Path.GetFileName));
    }
}
