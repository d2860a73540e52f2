namespace ForeverScout;

// SKELETON: to be written.
internal static class Autostart
{
    public static bool LaunchedAtLogin() => throw new NotImplementedException();
    public static bool IsEnabled => throw new NotImplementedException();
    public static void Set(bool on) => throw new NotImplementedException();
}
