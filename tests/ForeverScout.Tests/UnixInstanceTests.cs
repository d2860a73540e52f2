/*
 * Tests UnixInstance, which keeps a single running copy by holding an fcntl lock on a lock file in
 * the app data folder and takes takeover requests on a Unix socket. TryAcquire returns a holder or
 * null, optionally waiting for the lock. Listen answers requests as Takeover does, and Dispose
 * lets go of both. OtherProcessLocks tries the lock from a separate python3 process, because fcntl
 * locks don't conflict within one process.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using ForeverScout.Core;

namespace ForeverScout.Tests;

[Collection("Process")]
public sealed class UnixInstanceTests : IDisposable
{
    private readonly TempDir _tmp = new();
    /// <summary>
    /// How long a request or a waiting TryAcquire may take.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

    /// <summary>
    /// LockPath and SocketPath then lie in the temp folder.
    /// </summary>
    public UnixInstanceTests() => SafeFs.UseAppDataDir(_tmp.Dir("app"));

    /// <summary>
    /// Clears DirOverride, which is process-wide, so the next test uses the default folder again.
    /// </summary>
    public void Dispose() { UnixInstance.DirOverride = null; _tmp.Dispose(); }

    /// <summary>Whether another process gets an fcntl lock on the lock file's first byte.</summary>
    private static bool OtherProcessLocks()
    {
        // lockf with LOCK_NB fails at once if the first byte is locked, so a non-zero exit code
        // means the lock is held.
        using var p = Process.Start(new ProcessStartInfo("python3",
            "-c \"import fcntl,sys; fcntl.lockf(open(sys.argv[1],'r+'), fcntl.LOCK_EX | fcntl.LOCK_NB, 1)\" \"" + UnixInstance.LockPath + "\"")
            { UseShellExecute = false, RedirectStandardError = true })!;
        p.WaitForExit();
        return p.ExitCode == 0;
    }

    [Fact]
    public void RunningInstanceHoldsTheLockAndAnswersANewStart()
    {
        var first = UnixInstance.TryAcquire()!;
        Assert.NotNull(first);
        // A second holder in the same process is refused as well.
        Assert.Null(UnixInstance.TryAcquire());
        Assert.False(OtherProcessLocks());

        var asked = new BlockingCollection<(TakeoverRequest, TakeoverDecision)>();
        // The decide callback stores the request so the act callback can pair it with the
        // decision.
        TakeoverRequest? last = null;
        first.Listen(r => { last = r; return r.Version == "9.0.0" ? TakeoverDecision.Exit : TakeoverDecision.Show; },
            d => asked.Add((last!, d)));

        Assert.Equal(TakeoverOutcome.Shown, UnixInstance.Request(new("1.0.0", "/opt/scout/Scout.exe"), Wait));
        Assert.True(asked.TryTake(out var a, Wait));
        Assert.Equal((new TakeoverRequest("1.0.0", "/opt/scout/Scout.exe"), TakeoverDecision.Show), a);
        Assert.Equal(TakeoverOutcome.TakeOver, UnixInstance.Request(new("9.0.0", "/opt/new/Scout.exe"), Wait));
        Assert.True(asked.TryTake(out a, Wait));
        Assert.Equal(TakeoverDecision.Exit, a.Item2);

        // After an exit decision nobody answers; once disposed the lock is free for the next holder.
        Assert.Equal(TakeoverOutcome.NoAnswer, UnixInstance.Request(new("9.0.0", "/opt/new/Scout.exe"), TimeSpan.FromMilliseconds(300)));
        first.Dispose();
        // Dispose removes the socket file.
        Assert.False(File.Exists(UnixInstance.SocketPath));
        Assert.Equal(TakeoverOutcome.NoAnswer, UnixInstance.Request(new("9.0.0", "/opt/new/Scout.exe"), Wait));
        Assert.True(OtherProcessLocks());
    }

    [Fact]
    public void NewStartCanWaitForThePreviousToLetGo()
    {
        var first = UnixInstance.TryAcquire()!;
        // The first holder lets go after 300 ms, within the 5 s the second start waits.
        _ = Task.Delay(300).ContinueWith(_ => first.Dispose());
        using var second = UnixInstance.TryAcquire(Wait);
        Assert.NotNull(second);
        // Now the second holds the lock, and a 250 ms wait fails.
        Assert.Null(UnixInstance.TryAcquire(TimeSpan.FromMilliseconds(250)));
    }

    [Fact]
    public void SocketPathTooLongKeepsTheLockWithoutListening()
    {
        // A 110-character folder name makes the socket path longer than a Unix socket address can
        // hold.
        UnixInstance.DirOverride = _tmp.Dir("app/" + new string('d', 110));
        using var only = UnixInstance.TryAcquire();
        Assert.NotNull(only);
        // The act callback throws, so the test would fail if any request ever got through.
        only!.Listen(_ => TakeoverDecision.Exit, _ => throw new InvalidOperationException());
        Assert.Null(UnixInstance.TryAcquire());
        Assert.Equal(TakeoverOutcome.NoAnswer, UnixInstance.Request(new("9.0.0", "/x/Scout.exe"), Wait));
    }
}
