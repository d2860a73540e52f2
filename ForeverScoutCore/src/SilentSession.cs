using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ForeverScout.Core;

/// The account-wide SavedVariables facts behind silent-session detection.
/// <para>
/// A session that played without the add-on still makes the game save the account's
/// SavedVariables folder, while the add-on's own file stays untouched; the gap between
/// the folder stamp and the file stamp is the evidence.
/// </para>
public static class SilentSession
{
    /// Long enough to be sure the game is not about to rewrite the file.
    public static readonly TimeSpan Settle = TimeSpan.FromSeconds(90);

    /// Below this the folder stamp sits on the file's own save and is proving nothing.
    public static readonly TimeSpan Tolerance = TimeSpan.FromMinutes(3);

    /// <summary>
    /// After a warning, further silent saves within this window advance the marker but raise no new
    /// warning.
    /// </summary>
    public static readonly TimeSpan Quiet = TimeSpan.FromHours(12);

    /// <summary>
    /// Folder stamps older than this are too stale to report as a silent session.
    /// </summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromHours(24);

    public readonly record struct SavedState(DateTime? FolderUtc, DateTime? FileUtc);

    public static List<SavedState> Read(GameDir dir)
    {
        var list = new List<SavedState>();
        try
        {
            foreach (var account in SafeFs.GetDirectories(dir.AccountDir))
            {
                var folder = Path.Combine(account, "SavedVariables");
                DateTime? folderUtc = null, fileUtc = null;
                try
                {
                    folderUtc = SafeFs.DirectoryWriteTimeUtc(folder);
                    fileUtc = SafeFs.Stat(Path.Combine(folder, "ForeverScout.lua"))?.Mtime;
                }
                catch (SafeFsException) { continue; }
                // Accounts with neither stamp readable are left out entirely; a failure on one
                // account skips only that account.
                if (folderUtc != null || fileUtc != null) list.Add(new SavedState(folderUtc, fileUtc));
            }
        }
        catch (SafeFsException) { }
        return list;
    }

    public static DateTime? Newest(IReadOnlyList<SavedState> accounts)
    {
        DateTime? max = null;
        foreach (var a in accounts)
            foreach (var t in new[] { a.FolderUtc, a.FileUtc })
                if (t is DateTime u && (max == null || u > max)) max = u;
        return max;
    }

    /// <summary>
    /// Records where the evidence starts accumulating. Nothing may be inferred before
    /// this, and a different game folder starts over.
    /// </summary>
    public static bool EnsureBaseline(Settings s, GameDir dir, DateTime nowUtc)
    {
        // The path comparison ignores case, so the same folder spelled differently keeps its
        // baseline.
        if (s.SilentSinceUtc is DateTime && string.Equals(s.SilentDir, dir.Path, StringComparison.OrdinalIgnoreCase)) return false;
        s.SilentSinceUtc = nowUtc;
        s.SilentDir = dir.Path;
        return true;
    }

    /// The newest account save that was made after the baseline, has settled, and is not
    /// an aftershock of one already counted.
    public static DateTime? SilentSave(IReadOnlyList<SavedState> accounts, Settings s, DateTime nowUtc)
    {
        if (s.SilentSinceUtc is not DateTime since) return null;

        DateTime? found = null;
        foreach (var a in accounts)
        {
            // Saves at or before the baseline are never evidence, so a first run cannot warn about
            // history.
            if (a.FolderUtc is not DateTime folder || folder <= since) continue;
            var age = nowUtc - folder;
            // Example: a folder stamp 60 seconds old is skipped until it reaches 90 seconds, and
            // dropped again after 24 hours.
            if (age < Settle || age > MaxAge) continue;

            // The folder stamp belongs to the add-on file's own save.
            if (a.FileUtc is DateTime fileUtc && folder - fileUtc <= Tolerance) continue;

            // A long logout rewrites the account file several times in a row; one of
            // those is a gap, not two.
            if (s.SilentSaveUtc is DateTime seen && folder <= seen) continue;

            if (found == null || folder > found) found = folder;
        }
        return found;
    }

    /// Advances the marker each settled save so the next one gets its own Quiet window.
    public static bool Evaluate(IReadOnlyList<SavedState> accounts, Settings s, DateTime nowUtc, out bool changed)
    {
        changed = false;
        if (SilentSave(accounts, s, nowUtc) is not DateTime save) return false;

        changed = true;
        s.SilentSaveUtc = save;
        // A clock that moved backwards past the last warning reopens warnings rather than
        // silencing them.
        if (s.SilentWarnedUtc is DateTime last && nowUtc - last < Quiet && nowUtc >= last) return false;

        s.SilentWarnedUtc = nowUtc;
        return true;
    }

    /// <summary>The window is still open and no account save has followed it.</summary>
    public static bool Active(IReadOnlyList<SavedState> accounts, Settings s, DateTime nowUtc)
    {
        if (s.SilentWarnedUtc is not DateTime warned || s.SilentSaveUtc is not DateTime save) return false;
        // A warning stamped in the future is treated as closed.
        if (nowUtc - warned >= Quiet || nowUtc < warned) return false;
        // A later write to the add-on's own file shows the add-on ran again, which ends the
        // notice.
        return !accounts.Any(a => a.FileUtc is DateTime file && file > save);
    }
}
