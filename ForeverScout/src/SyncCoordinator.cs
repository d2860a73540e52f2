using ForeverScout.Core;

namespace ForeverScout;

/// <summary>
/// Starts a sync when the game writes its SavedVariables. Watches the account folder, waits with
/// <see cref="FileStability"/> until the files have settled (a file read mid-write is torn), and
/// runs one sync at a time: a sync asked for while one runs runs once more after it. A slow poll
/// of the files' fingerprint backs the watcher up, for an account folder that does not exist yet
/// and for events the watcher lost.
/// </summary>
public sealed class SyncCoordinator(Func<IReadOnlyList<string>> files, Func<CancellationToken, Task> sync) : IDisposable
{
    static readonly TimeSpan Quiet = TimeSpan.FromSeconds(2);
    static readonly TimeSpan MaxWait = TimeSpan.FromMinutes(1);
    static readonly TimeSpan PollEvery = TimeSpan.FromSeconds(30);

    readonly object _lock = new();
    readonly CancellationTokenSource _cts = new();
    FileSystemWatcher? _watcher;
    System.Threading.Timer? _poll;
    /// <summary>The files' fingerprint when the last sync started; the poll compares against it.</summary>
    string? _seen;
    bool _running, _settling, _again, _againSettle, _disposed;

    /// <summary>Runs a sync now, without waiting for the files to settle.</summary>
    public void Notify() => Request(settle: false);

    /// <summary>Watches this account folder from now on; null stops watching.</summary>
    public void Watch(string? accountDir)
    {
        StopWatching();
        if (accountDir is null) return;
        var seen = FileStability.Snapshot(files());
        FileSystemWatcher? w = null;
        try
        {
            // WoW saves Account\<name>\SavedVariables\*.lua and one level further down per
            // character, so the whole tree is watched.
            w = new FileSystemWatcher(accountDir, "*.lua")
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.Size,
            };
            w.Changed += (_, _) => Request(settle: true);
            w.Created += (_, _) => Request(settle: true);
            w.Renamed += (_, _) => Request(settle: true);
            w.Error += (_, _) => Request(settle: true);      // events were lost: look anyway
            w.EnableRaisingEvents = true;
        }
        catch (Exception e) when (e is ArgumentException or IOException)
        {
            // The folder is not there yet (the game never logged in): the poll covers it.
            w?.Dispose();
            w = null;
        }
        var poll = new System.Threading.Timer(_ => Poll(), null, PollEvery, PollEvery);
        lock (_lock)
        {
            if (!_disposed)
            {
                (_watcher, _poll, _seen) = (w, poll, seen);
                return;
            }
        }
        w?.Dispose();
        poll.Dispose();
    }

    public void Dispose()
    {
        lock (_lock) _disposed = true;
        StopWatching();
        _cts.Cancel();
    }

    void StopWatching()
    {
        FileSystemWatcher? w;
        System.Threading.Timer? poll;
        lock (_lock) { (w, poll) = (_watcher, _poll); _watcher = null; _poll = null; }
        w?.Dispose();
        poll?.Dispose();
    }

    void Poll()
    {
        string now;
        try { now = FileStability.Snapshot(files()); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or SafeFsException) { return; }
        lock (_lock) if (now == _seen) return;
        Request(settle: true);
    }

    void Request(bool settle)
    {
        lock (_lock)
        {
            if (_disposed) return;
            if (_running)
            {
                // A change while the files are being waited on is that wait's business: the wait
                // starts over by itself.
                if (settle && _settling) return;
                _again = true;
                _againSettle |= settle;
                return;
            }
            _running = true;
        }
        _ = Task.Run(() => RunAsync(settle));
    }

    async Task RunAsync(bool settle)
    {
        var ct = _cts.Token;
        try
        {
            while (true)
            {
                if (settle)
                {
                    lock (_lock) _settling = true;
                    await FileStability.WaitUntilStableAsync(files(), Quiet, MaxWait, ct);
                    lock (_lock) _settling = false;
                }
                var seen = FileStability.Snapshot(files());
                lock (_lock) _seen = seen;
                await sync(ct);
                lock (_lock)
                {
                    if (!_again || _disposed) { _running = false; return; }
                    settle = _againSettle;
                    _again = _againSettle = false;
                }
            }
        }
        catch (Exception e)
        {
            lock (_lock) _running = _settling = _again = _againSettle = false;
            // Cancelled by Dispose is the normal end; anything else is left to the unobserved-task log.
            if (e is not OperationCanceledException || !ct.IsCancellationRequested) throw;
        }
    }
}
