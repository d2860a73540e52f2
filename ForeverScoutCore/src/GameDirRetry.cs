using System;

namespace ForeverScout.Core;

/// <summary>
/// When the lookup for a game folder is run again, decided from the settings rather than by
/// running the lookup, so the answer can be tested on its own.
///
/// It is only retried when no game folder is known now but one was confirmed earlier, and at
/// most once every <see cref="Every"/>.
/// </summary>
public static class GameDirRetry
{
    /// <summary>
    /// Whether the lookup should run again now: no game folder at hand, a confirmed one in the
    /// settings, and at least <see cref="Every"/> since the last try.
    /// </summary>
    public static bool Due(Settings s, bool haveGameDir, DateTime lastTryUtc, DateTime nowUtc) =>
        !haveGameDir && s.IsGameDirConfirmed() && nowUtc - lastTryUtc >= Every;

    /// <summary>
    /// The shortest time between two lookups.
    /// </summary>
    public static readonly TimeSpan Every = TimeSpan.FromMinutes(1);
}
