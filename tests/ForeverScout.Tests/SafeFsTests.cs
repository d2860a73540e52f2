/*
 * Exercises SafeFs, the process-wide file gate. Reads, writes and deletes are allowed under the
 * app data folder set by UseAppDataDir, and, once SetGameDir is called, on a few paths inside the
 * game folder. The constructor sets both roots. Dispose resets the game folder and the auction
 * switch, because they are static and would otherwise carry over to the next test.
 */
using ForeverScout.Core;

namespace ForeverScout.Tests;

[Collection("Process")]
public sealed class SafeFsTests : IDisposable
{
    readonly TempDir _tmp = new();
    readonly string _app, _game;

    public SafeFsTests()
    {
        _app = _tmp["app"];
        _game = _tmp["wow/_forever_"];
        SafeFs.UseAppDataDir(_app);
        SafeFs.SetGameDir(null);
    }

    public void Dispose()
    {
        SafeFs.SetGameDir(null);
        SafeFs.AuctionFilesAllowed = false;
        _tmp.Dispose();
    }

    [Fact]
    public void RefusesReadAndWriteOutsideWhatItAllows()
    {
        // A file under neither the app data folder nor the game folder.
        var outside = _tmp.Write("elsewhere/secret.txt", "x");
        var e = Assert.Throws<SafeFsException>(() => SafeFs.ReadAllBytes(outside, 100));
        Assert.Equal("access-denied", e.Code);
        // The checks after show that the refused calls left the outside file in place and never
        // created the new one.
        Assert.Throws<SafeFsException>(() => SafeFs.WriteAllBytes(_tmp["elsewhere/new.txt"], [1]));
        Assert.Throws<SafeFsException>(() => SafeFs.DeleteFile(outside));
        Assert.True(File.Exists(outside));
        Assert.False(File.Exists(_tmp["elsewhere/new.txt"]));
    }

    [Fact]
    public void AppDataFolderIsReadAndWrittenThroughATempFile()
    {
        // The path goes through sub/.., so the gate must resolve it to app/settings.json; reading
        // the plain path below returns the second write.
        var file = Path.Combine(_app, "sub", "..", "settings.json");
        SafeFs.WriteAllText(file, "one");
        SafeFs.WriteAllText(file, "two");
        Assert.Equal("two", SafeFs.ReadAllText(Path.Combine(_app, "settings.json")));
        // No .tmp file is left behind, which matches a write to a temporary file that is then
        // moved into place.
        Assert.False(File.Exists(Path.Combine(_app, "settings.json.tmp")));
        // Stat gives length 3 for "two", and null rather than an exception for a missing file.
        Assert.Equal(3, SafeFs.Stat(file)!.Value.Length);
        Assert.Null(SafeFs.Stat(Path.Combine(_app, "missing")));
    }

    [Fact]
    public void GameFolderAllowsOnlyWhatTheProgramNeeds()
    {
        var lua = _tmp.Write("wow/_forever_/WTF/Account/ACC/SavedVariables/ForeverScout.lua", "ForeverScoutDB = {}");
        var auc = _tmp.Write("wow/_forever_/WTF/Account/ACC/SavedVariables/Auctionator.lua", "x");
        var other = _tmp.Write("wow/_forever_/WTF/Config.wtf", "x");
        // SetGameDir returns the normalized folder, so the trailing separator makes no difference.
        Assert.Equal(SafeFs.Normalize(_game), SafeFs.SetGameDir(_game + Path.DirectorySeparatorChar));

        // The 19 bytes are the length of "ForeverScoutDB = {}"; 100 is only the size cap.
        Assert.Equal(19, SafeFs.ReadAllBytes(lua, 100).Length);
        Assert.Throws<SafeFsException>(() => SafeFs.ReadAllBytes(other, 100));
        // Auction saved variables are refused even for an existence check until
        // AuctionFilesAllowed is set.
        Assert.Throws<SafeFsException>(() => SafeFs.FileExists(auc));
        SafeFs.AuctionFilesAllowed = true;
        Assert.True(SafeFs.FileExists(auc));

        // Writes are allowed into the ForeverScout add-on folder, but not into another add-on's
        // folder or onto the saved-variables file.
        SafeFs.WriteAllBytes(Path.Combine(_game, "Interface", "AddOns", "ForeverScout", "Receipt.lua"), [1, 2]);
        Assert.Throws<SafeFsException>(() => SafeFs.WriteAllBytes(Path.Combine(_game, "Interface", "AddOns", "Other", "x.lua"), [1]));
        Assert.Throws<SafeFsException>(() => SafeFs.WriteAllBytes(lua, [1]));

        // Clearing the game folder takes away access to files under it.
        SafeFs.SetGameDir(null);
        Assert.Throws<SafeFsException>(() => SafeFs.ReadAllBytes(lua, 100));
    }

    [Fact]
    public void ReadAllBytesRefusesAFileOverTheCap()
    {
        var file = Path.Combine(_app, "ten.bin");
        SafeFs.WriteAllBytes(file, new byte[10]);
        Assert.Equal(10, SafeFs.ReadAllBytes(file, 10).Length);
        // The cap is inclusive: 10 bytes pass a cap of 10, while a cap of 9 throws file-too-large.
        Assert.Equal("file-too-large", Assert.Throws<ScoutException>(() => SafeFs.ReadAllBytes(file, 9)).Code);
    }

    [Fact]
    public void TryLockFileIsHeldAgainstASecondLocker()
    {
        var path = Path.Combine(_app, "instance.lock");
        // TryLockFile returns a disposable handle, or null while another handle holds the lock;
        // disposing the handle frees the lock.
        var first = SafeFs.TryLockFile(path);
        Assert.NotNull(first);
        Assert.Null(SafeFs.TryLockFile(path));
        first!.Dispose();
        using var again = SafeFs.TryLockFile(path);
        Assert.NotNull(again);
    }
}
