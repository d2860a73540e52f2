using System.Globalization;
using System.Reflection;

namespace ForeverScout.Core;

/// <summary>
/// A filesystem step of the update that failed. Carries the original exception and the
/// step, so a failed update can say why.
/// </summary>
public sealed class UpdateStepException : ScoutException
{
    /// <summary>
    /// The step is passed both as the message detail and kept in Step for Diagnostic.
    /// </summary>
    public UpdateStepException(string step, Exception inner, string? fileName) : base("update-failed", step, inner)
    { Step = step; FileName = fileName; }

    public string Step { get; }
    /// <summary>The .NET exception type the step actually hit.</summary>
    public string ExceptionType => InnerException!.GetType().Name;
    /// <summary>HRESULT of the underlying exception.</summary>
    public int HResult32 => InnerException!.HResult;
    /// <summary>File name only - never the full path, which holds the Windows user name.</summary>
    public string? FileName { get; }
    /// <summary>
    /// True for the two exception types IoRetry treats as a held handle.
    /// </summary>
    public bool FileInUse => InnerException is IOException or UnauthorizedAccessException;
    /// <summary>Self-redacting - safe to log and to send as "details".</summary>
    public string Diagnostic => $"step={Step} {ExceptionType} 0x{HResult32:X8}"
        + (FileName == null ? "" : " file=" + FileName);
}

/// <summary>Retries a file action while Windows still has the handle open - an antivirus
/// scan, the Explorer preview, or sync can hold the new exe for a moment right after the
/// download finished. Not a new file API; SafeFs still owns every path.</summary>
public static class IoRetry
{
    /// <summary>Nine waits, about 13.3 s in total before giving up.</summary>
    public static int[] DelaysMs { get; set; } = { 200, 400, 700, 1000, 1400, 1800, 2200, 2600, 3000 };
    /// <summary>Called before each wait with the step, the attempt number and the exception.</summary>
    public static Action<string, int, Exception>? OnRetry { get; set; }

    /// <summary>
    /// Retries only IOException and UnauthorizedAccessException; any other exception escapes at
    /// once. After the last delay the next failure is rethrown, so action runs at most
    /// DelaysMs.Length + 1 times.
    /// </summary>
    public static void Run(string step, Action action)
    {
        for (var attempt = 0; ; attempt++)
        {
            try { action(); return; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                && attempt < DelaysMs.Length)
            {
                // Attempt number passed to OnRetry is 1-based.
                OnRetry?.Invoke(step, attempt + 1, ex);
                Thread.Sleep(DelaysMs[attempt]);
            }
        }
    }
}

/// <summary>
/// The "new exe, restart" self-update. Pure logic lives here - processes and the UI
/// live elsewhere.
/// </summary>
public static class SelfUpdater
{
    /// <summary>The running exe; the staged and the old copy live next to it.</summary>
    public static string CurrentExe =>
        SafeFs.OwnExeOverride ?? Environment.ProcessPath
        ?? throw new ScoutException("exe-path");
    /// <summary>
    /// ChangeExtension swaps only ".exe", e.g. Scout.exe gives Scout.new.exe and Scout.old.exe.
    /// </summary>
    public static string NewExe => Path.ChangeExtension(CurrentExe, ".new.exe");
    public static string OldExe => Path.ChangeExtension(CurrentExe, ".old.exe");

    /// <summary>CurrentExe minus ".exe" - the stem for timestamped backups.</summary>
    public static string Stem => CurrentExe[..^4];

    /// <summary>The running assembly version (Major.Minor.Build from the csproj).</summary>
    public static Version CurrentVersion =>
        Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(1, 0, 0);

    /// <summary>True only if the remote Major.Minor.Build is strictly newer than this process.
    /// Revision is ignored on purpose: 1.0.7.0 vs 1.0.7.1 is the same release to us.</summary>
    public static bool IsNewer(string remote) =>
        Version.TryParse(remote, out var r) && new Version(r.Major, r.Minor, Math.Max(0, r.Build)) > new Version(CurrentVersion.Major, CurrentVersion.Minor, Math.Max(0, CurrentVersion.Build));

    /// <summary>Best-effort removal of the previous exe after its own process has exited.</summary>
    public static void CleanupOld()
    {
        // Only leftovers whose name contains ".old" are deleted, which includes the timestamped
        // .old-yyyyMMddHHmmss backups; a failed delete is ignored and retried on a later cleanup.
        foreach (var p in SafeFs.OwnExeLeftovers())
            if (Path.GetFileName(p).Contains(".old", StringComparison.OrdinalIgnoreCase))
                try { SafeFs.DeleteFile(p); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SafeFsException) { }
    }

    /// <summary>A filesystem failure in the middle of an update, reported as what actually
    /// happened.</summary>
    private static UpdateStepException Fail(string step, Exception ex, string path) =>
        new(step, ex, Path.GetFileName(path));

    /// <summary>Write the verified bytes next to the exe with a retry loop - Windows may still
    /// be scanning the new file right after the download finished. Stale leftovers of a previous
    /// attempt are deleted first.</summary>
    public static void Stage(byte[] exe)
    {
        try
        {
            // The .tmp left by an interrupted write is cleared first, then the previous staged
            // exe.
            IoRetry.Run("stage", () => SafeFs.DeleteFile(NewExe + ".tmp"));
            IoRetry.Run("stage", () => SafeFs.DeleteFile(NewExe));
            // Only the final move of the written file is retried.
            SafeFs.WriteAllBytes(NewExe, exe, move => IoRetry.Run("stage", move));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { throw Fail("stage", ex, NewExe); }
    }

    /// <summary>
    /// Swap does nothing unless a staged exe exists, so a repeated call is harmless.
    /// </summary>
    public static bool HasStaged => SafeFs.FileExists(NewExe);

    /// <summary>Whether THIS launch is the one right after an update - read before
    /// LastRunVersion is updated. justUpdatedFrom is the version written into Settings
    /// before restarting. If it is missing, LastRunVersion can still be the evidence:
    /// a start whose last recorded run exists but is not the current version was updated
    /// (re-opening the same exe leaves it equal).</summary>
    public static (bool Restarted, string? From) DetectUpdate(string? justUpdatedFrom, string? lastRunVersion,
        string current, bool restarted)
    {
        // An explicit JustUpdatedFrom takes precedence; otherwise a differing LastRunVersion
        // serves, e.g. last 1.0.6 and current 1.0.7 gives from 1.0.6.
        string? from = justUpdatedFrom ?? ((lastRunVersion is { } v && v != current) ? v : null);
        // A "from" equal to the current version is not an update.
        if (from == current) from = null;
        // A restart with no recorded last run still counts as updated, but with an unknown source
        // version.
        return (from != null || (restarted && lastRunVersion == null), from);
    }

    /// <summary>The actual replacement: the running exe moves aside (.old.exe, or a timestamped
    /// backup when that one is locked), then the staged one takes its name. If the second move
    /// fails the first is rolled back.</summary>
    public static void Swap() => Swap(DateTime.Now);
    internal static void Swap(DateTime now)
    {
        if (!HasStaged) return;
        // A leftover .old.exe that cannot be deleted is not overwritten - the running exe
        // moves to a timestamped backup instead.
        string oldTarget = OldExe;
        // The leftover is deleted rather than overwritten; if it stays locked the backup name is
        // timestamped to the second.
        if (SafeFs.FileExists(oldTarget))
            try { IoRetry.Run("swap-delete", () => SafeFs.DeleteFile(oldTarget)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                { oldTarget = Stem + ".old-" + now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + ".exe"; }
        // If the running exe cannot move aside, nothing has changed yet and the staged exe is left
        // in place.
        try { IoRetry.Run("swap-move1", () => SafeFs.MoveFile(CurrentExe, oldTarget)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw Fail("swap-move1", ex, CurrentExe);
        }
        try { IoRetry.Run("swap-move2", () => SafeFs.MoveFile(NewExe, CurrentExe)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Rollback puts the old exe back under its name; if that also fails the exe is missing
            // and only the original move2 error is reported.
            try { IoRetry.Run("swap-move2", () => SafeFs.MoveFile(oldTarget, CurrentExe)); } catch (Exception rollback) when (rollback is IOException or UnauthorizedAccessException) { } // the best effort we can still make
            throw Fail("swap-move2", ex, NewExe);
        }
    }
}
