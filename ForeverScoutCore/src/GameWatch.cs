using System;
using System.Collections.Generic;
using System.IO;

namespace ForeverScout.Core;

/// One poll: decide which notice to show, record anything new, persist it once.
public static class GameWatch
{
    public readonly record struct Result(Notice Notice, bool NewSilentWarning);

    /// <summary>
    /// <paramref name="dir"/> is null when the game path is unknown; the reminder and the
    /// retention pass still run, so neither depends on the game being findable.
    /// </summary>
    public static Result Tick(GameDir dir, Settings s, DateTime nowUtc)
    {
        // Expiry runs first and even without a game folder, so a stale reminder is dropped
        // regardless.
        var dirty = ReloadReminder.Expire(s, nowUtc);
        var newSilent = false;
        var silentActive = false;

        if (dir != null)
        {
            // The baseline is set before reading, so a new or changed game folder cannot report
            // saves from before it was chosen.
            dirty |= SilentSession.EnsureBaseline(s, dir, nowUtc);

            List<SilentSession.SavedState> accounts;
            try { accounts = SilentSession.Read(dir); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { accounts = []; }

            // Any account save, folder or file, may prove the reload.
            dirty |= ReloadReminder.OnGameSaved(s, SilentSession.Newest(accounts));

            // Without the add-on installed the save is only marked as seen, never warned about.
            if (SilentSession.SilentSave(accounts, s, nowUtc) is DateTime picked)
            {
                // Without the add-on installed, a silent save is expected, so it is only recorded
                // to keep it from being counted later.
                if (AddonInstaller.InstalledVersion(dir) != null)
                {
                    newSilent = SilentSession.Evaluate(accounts, s, nowUtc, out var changed);
                    dirty |= changed;
                }
                else
                {
                    s.SilentSaveUtc = picked;
                    dirty = true;
                }
            }

            silentActive = SilentSession.Active(accounts, s, nowUtc);
        }

        // Write failures are swallowed; the changes stay in memory and are saved again on the next
        // dirty poll.
        if (dirty) { try { s.Save(); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SafeFsException) { } }

        return new Result(Current(s, silentActive, nowUtc), newSilent);
    }

    public static Notice Current(Settings s, bool silentActive, DateTime nowUtc)
    {
        // The reload reminder outranks the silent-session warning, so only one notice shows at a
        // time.
        if (ReloadReminder.Pending(s, nowUtc) is string v)
            return new Notice(Strings.F("reload.notice", v), Strings.S("reload.notice.body"));
        if (silentActive)
            return new Notice(Strings.S("silent.title"), Strings.S("silent.body"), Warning: true);
        return null;
    }
}
