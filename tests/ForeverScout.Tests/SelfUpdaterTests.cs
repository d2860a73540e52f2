/*
 * Tests the exe self-update in three steps against a fake exe path set through SafeFs.ExeForTests.
 * Stage writes the new bytes beside the exe, Swap moves the old exe aside and puts the staged one
 * in its place, and CleanupOld removes the old copy. IoRetry delays are emptied so that failures
 * show at once. Dispose restores the delays and clears the exe path and the APPIMAGE variable.
 * Update detection at start, version comparison, and AppImage staging with its file mode and hash
 * check are covered too.
 */
using System.Text;
using ForeverScout.Core;

namespace ForeverScout.Tests;

[Collection("Process")]
public sealed class SelfUpdaterTests : IDisposable
{
    private readonly TempDir _tmp = new();
    /// <summary>
    /// The original delays are kept so that Dispose can put them back.
    /// </summary>
    private readonly int[] _delays = IoRetry.DelaysMs;
    private readonly string _exe;

    public SelfUpdaterTests()
    {
        SafeFs.UseAppDataDir(_tmp.Dir("app"));
        // The running-exe path is pointed at a temporary file holding "old".
        SafeFs.ExeForTests = _exe = _tmp.Write("bin/Scout.exe", "old");
        // With no delays, each IO step is tried once and fails at once.
        IoRetry.DelaysMs = [];
    }

    public void Dispose()
    {
        SafeFs.ExeForTests = null;
        Environment.SetEnvironmentVariable("APPIMAGE", null);
        (IoRetry.DelaysMs, IoRetry.OnRetry) = (_delays, null);
        _tmp.Dispose();
    }

    /// <summary>
    /// A missing file reads as "-", so one tuple checks both presence and content.
    /// </summary>
    private string Bin(string name) => File.Exists(_tmp["bin/" + name]) ? File.ReadAllText(_tmp["bin/" + name]) : "-";

    [Fact]
    public void StagedExeIsSwappedInAndTheOldOneCleanedUp()
    {
        SelfUpdater.Stage(Encoding.ASCII.GetBytes("new"));
        // Staging leaves Scout.exe untouched and no .tmp file behind.
        Assert.Equal(("old", "new", "-"), (Bin("Scout.exe"), Bin("Scout.new.exe"), Bin("Scout.new.exe.tmp")));

        SelfUpdater.Swap();
        Assert.Equal(("new", "-", "old"), (Bin("Scout.exe"), Bin("Scout.new.exe"), Bin("Scout.old.exe")));
        SelfUpdater.Swap();   // nothing staged: nothing happens
        Assert.Equal("new", Bin("Scout.exe"));

        SelfUpdater.CleanupOld();
        Assert.Equal(["Scout.exe"], Directory.GetFiles(_tmp["bin"]).Select(Path.GetFileName));
    }

    [Fact]
    public void FailedSwapLeavesARunnableExe()
    {
        SelfUpdater.Stage(Encoding.ASCII.GetBytes("new"));
        // A directory at the old-exe name blocks the move, so the first move fails and is reported
        // as a file in use.
        _tmp.Dir("bin/Scout.old.exe");   // the running exe cannot move aside
        var e = Assert.Throws<UpdateStepException>(() => SelfUpdater.Swap());
        Assert.Equal(("swap-move1", "Scout.exe", true), (e.Step, e.FileName, e.FileInUse));
        Assert.Equal(("old", "new"), (Bin("Scout.exe"), Bin("Scout.new.exe")));

        // It moves aside on the retry, but then the staged exe is gone: the old one is moved back.
        IoRetry.DelaysMs = [0];
        // With one retry, OnRetry removes the blocker and the staged exe, so the first move
        // succeeds and the second fails; Swap then moves the old exe back, leaving only Scout.exe
        // with "old".
        IoRetry.OnRetry = (step, _, _) => { Directory.Delete(_tmp["bin/Scout.old.exe"]); File.Delete(_tmp["bin/Scout.new.exe"]); };
        e = Assert.Throws<UpdateStepException>(() => SelfUpdater.Swap());
        Assert.Equal(("swap-move2", "Scout.new.exe"), (e.Step, e.FileName));
        Assert.StartsWith("step=swap-move2 ", e.Diagnostic);
        Assert.Equal(["Scout.exe"], Directory.GetFiles(_tmp["bin"]).Select(Path.GetFileName));
        Assert.Equal("old", Bin("Scout.exe"));
    }

    /// <summary>
    /// The current version is fixed at 1.0.7. A different last-run version means an update from
    /// that version, and so does one recorded before a restart. With nothing recorded, a restart
    /// counts as an update from an unknown version.
    /// </summary>
    [Theory]
    [InlineData("1.0.6", "1.0.6", false, true, "1.0.6")]
    [InlineData(null, "1.0.6", false, true, "1.0.6")]
    [InlineData(null, "1.0.7", true, false, null)]
    [InlineData("1.0.7", null, false, false, null)]
    [InlineData(null, null, true, true, null)]
    [InlineData(null, null, false, false, null)]
    public void UpdateIsDetectedOnTheFirstStartAfterIt(string? justFrom, string? lastRun, bool restarted, bool updated, string? from)
        => Assert.Equal((updated, from), SelfUpdater.DetectUpdate(justFrom, lastRun, "1.0.7", restarted));

    [Fact]
    public void ARemoteVersionIsNewerOnlyByItsFirstThreeParts()
    {
        var v = SelfUpdater.CurrentVersion;
        // Build is -1 when unset, so Math.Max keeps the third part at 0 or above.
        var current = $"{v.Major}.{v.Minor}.{Math.Max(0, v.Build)}";
        // A fourth part is ignored, so the current version plus ".5" is not newer.
        Assert.False(SelfUpdater.IsNewer(current + ".5"));
        Assert.True(SelfUpdater.IsNewer($"{v.Major}.{v.Minor}.{Math.Max(0, v.Build) + 1}"));
    }

    [Fact]
    public void AppImageIsStagedWithItsModeAndSwappedAfterTheByteCheck()
    {
        var image = _tmp.Write("apps/Scout.AppImage", "old image");
        File.SetUnixFileMode(image, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var fresh = new byte[64];
        Encoding.ASCII.GetBytes("\u007fELF\0\0\0\0AI\u0002").CopyTo(fresh, 0);
        // Without the APPIMAGE variable there is no image path, and Stage throws exe-path.
        Assert.Equal("exe-path", Assert.Throws<ScoutException>(() => AppImageUpdater.Stage(fresh)).Code);
        Environment.SetEnvironmentVariable("APPIMAGE", image);

        Assert.True(AppImageUpdater.CanUpdate());
        // Bytes that Stage does not accept as an image fail the stage step, and nothing is left
        // staged.
        Assert.Equal("stage", Assert.Throws<UpdateStepException>(() => AppImageUpdater.Stage(Encoding.ASCII.GetBytes("#!/bin/sh\necho not an image\n"))).Step);
        Assert.False(AppImageUpdater.HasStaged);
        AppImageUpdater.Stage(fresh);
        // The staged .new copy gets the same Unix file mode as the image.
        Assert.Equal(File.GetUnixFileMode(image), File.GetUnixFileMode(image + ".new"));
        Assert.True(AppImageUpdater.CanUpdate());
        Assert.Equal(fresh, File.ReadAllBytes(image + ".new"));

        // Bytes changed since the check: nothing is replaced and the staged copy is dropped.
        var e = Assert.Throws<UpdateStepException>(() => AppImageUpdater.Swap(ApiClient.Sha256Hex(Encoding.ASCII.GetBytes("other"))));
        // Swap compares the staged bytes with the given SHA-256 hex; a hash of other bytes fails
        // at swap-move2, leaves the image as it was and deletes the staged copy.
        Assert.Equal(("swap-move2", false), (e.Step, AppImageUpdater.HasStaged));
        Assert.Equal("old image", File.ReadAllText(image));
        // With nothing staged, Swap fails with a FileNotFoundException inside.
        Assert.IsType<FileNotFoundException>(Assert.Throws<UpdateStepException>(() => AppImageUpdater.Swap()).InnerException);

        AppImageUpdater.Stage(fresh);
        // Uppercase hex is accepted, so the hash comparison ignores case.
        AppImageUpdater.Swap(ApiClient.Sha256Hex(fresh).ToUpperInvariant());
        Assert.Equal(fresh, File.ReadAllBytes(image));
        Assert.False(AppImageUpdater.HasStaged);
        // The replaced image keeps the user read, write and execute mode.
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute, File.GetUnixFileMode(image));
    }
}
