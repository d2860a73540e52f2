namespace ForeverScout.Core;

/// <summary>
/// Watcher heuristic: a SavedVariables file is "ready" once the game has
/// finished rewriting it.
///
/// WoW writes SavedVariables around logout / /reload / quit, and a sync is
/// triggered by the file's (size+mtime) fingerprint CHANGING. Acting on the
/// FIRST change and reading the file immediately can snapshot a file the game
/// is still mid-way through writing. This is the classic partial-write race,
/// and a torn read cannot always be detected after the fact.
///
/// So: act only once the set of watched files has been unchanged for `quiet`,
/// polling at a fraction of it. Bounded by `max` so a game that keeps writing
/// (a session that never logs out) cannot hold an upload forever. If we hit
/// the cap we proceed anyway: a live session would otherwise never sync at all.
///
/// The cost is `quiet` of latency after logout, paid on a path that is
/// asynchronous and non-blocking.
/// </summary>
public static class FileStability
{
    /// Resolves once no watched file has changed for at least `quiet`.
    /// `max` bounds the wait and ends it silently; cancelling `ct` throws.
    public static async Task WaitUntilStableAsync(IReadOnlyList<string> files, TimeSpan quiet, TimeSpan max, CancellationToken ct = default)
    {
        // Wall-clock UTC is used, so a system clock change during the wait lengthens or shortens
        // both the deadline and the quiet period.
        var deadline = DateTime.UtcNow + max;
        var last = Snapshot(files);
        // The quiet period starts from the first snapshot, so files that are already settled still
        // wait a full quiet window before returning.
        var stableSince = DateTime.UtcNow;

        // Poll ~5x faster than the quiet window, clamped to 20–500 ms.
        var step = TimeSpan.FromMilliseconds(Math.Clamp(quiet.TotalMilliseconds / 5, 20, 500));

        // When max is zero or negative the loop never runs and the method returns at once without
        // waiting.
        while (DateTime.UtcNow < deadline)
        {
            await Task.Delay(step, ct);

            var current = Snapshot(files);
            // The comparison is on the joined string, so a change in any one file, or a file
            // appearing or disappearing, restarts the quiet period.
            if (current != last)
            {
                last = current;
                stableSince = DateTime.UtcNow;
            }
            else if (DateTime.UtcNow - stableSince >= quiet)
            {
                return;
            }
        }
        // max reached: proceed rather than wait forever.
    }

    /// <summary>(size, mtime) per file, joined. Missing/unreadable files are a
    /// stable sentinel, not an exception, because a SavedVariables file can be
    /// deleted and recreated around a logout and that must not read as endless
    /// instability.</summary>
    public static string Snapshot(IReadOnlyList<string> files) => string.Join("|", files.Select(f =>
    {
        try
        {
            // A missing file gives "-", a SafeFs refusal gives "!" and an I/O error gives "?", so
            // a change from one failure kind to another still counts as a change.
            if (SafeFs.Stat(f) is not (long len, DateTime mtime)) return "-";
            return $"{len}:{mtime.Ticks}";
        }
        catch (SafeFsException) { return "!"; }
        catch (IOException) { return "?"; }
    }));
}
