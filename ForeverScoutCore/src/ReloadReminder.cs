using System;

namespace ForeverScout.Core;

/// Remembers that the installed add-on changed substantially enough that Reload matters,
/// and drops the reminder once the game has been reloaded since.
public static partial class ReloadReminder
{
    /// <summary>
    /// The reminder lapses on its own after a day even if no save or upload ever proves the reload.
    /// </summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromHours(24);

    // A save this close after the install was already in flight when we wrote the
    // stamp: not a reload.
    public static readonly TimeSpan Margin = TimeSpan.FromSeconds(5);

    /// Record the install. False when either version is unknown or the version did not
    /// change.
    public static bool OnInstalled(Settings s, string previous, string installed, DateTime nowUtc)
    {
        if (previous == null || installed == null) return false;
        // Equal versions mean nothing new is running after a reload, so no reminder is recorded.
        if (AddonInstaller.CompareVersions(installed, previous) == 0) return false;
        s.AddonReloadVersion = installed;
        s.AddonReloadSinceUtc = nowUtc;
        return true;
    }

    /// <summary>The installed version still awaiting a reload, or null.</summary>
    public static string Pending(Settings s, DateTime nowUtc)
    {
        var v = s.AddonReloadVersion;
        if (string.IsNullOrEmpty(v) || s.AddonReloadSinceUtc is not DateTime since) return null;
        return nowUtc - since < MaxAge ? v : null;
    }

    /// <summary>
    /// A fresh upload proves the running code is the installed version.
    /// </summary>
    public static bool OnUploaded(Settings s, string addonInFile)
    {
        if (s.AddonReloadVersion is not string v || addonInFile == null) return false;
        // An upload carrying an older add-on than the one awaiting reload proves nothing; equal or
        // newer clears it.
        if (AddonInstaller.CompareVersions(addonInFile, v) < 0) return false;
        return Clear(s);
    }

    public static bool OnGameSaved(Settings s, DateTime? newestSaveUtc)
    {
        if (s.AddonReloadVersion == null || s.AddonReloadSinceUtc is not DateTime since
            || newestSaveUtc is not DateTime save) return false;
        // Only a save more than Margin after the stamp counts; with since at 12:00:00, a save at
        // 12:00:04 leaves the reminder pending.
        return save > since + Margin && Clear(s);
    }

    /// <summary>Forgets the pending reload; true, so callers can report the settings as changed.</summary>
    static bool Clear(Settings s)
    {
        s.AddonReloadVersion = null;
        s.AddonReloadSinceUtc = null;
        return true;
    }

    public static bool Expire(Settings s, DateTime nowUtc)
    {
        // Returns false when nothing is stored, so an idle poll does not mark settings dirty.
        if (s.AddonReloadVersion == null && s.AddonReloadSinceUtc == null) return false;
        return Pending(s, nowUtc) == null && Clear(s);
    }
}
