using ForeverScout.Core;

namespace ForeverScout;

/// <summary>
/// "Start with Windows". The Run entry itself is written and read by SafeFs, the one
/// implementation; this is the program's view of it.
/// </summary>
internal static class Autostart
{
    /// <summary>The argument SafeFs.SetAutostart writes after the exe path in the Run entry (and the
    /// XDG autostart entry elsewhere).</summary>
    private const string Flag = "--tray";

    /// <summary>True when this process was started by the Run entry at login.</summary>
    public static bool LaunchedAtLogin() => Environment.GetCommandLineArgs().Skip(1).Contains(Flag);

    public static bool IsEnabled => SafeFs.AutostartEnabled;

    public static void Set(bool on) => SafeFs.SetAutostart(on);
}
