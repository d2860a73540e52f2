namespace ForeverScout;

/// <summary>The start-up configuration that a .NET Windows Forms template generates, by hand.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
#if NET
        // Only .NET's Windows Forms has it; .NET Framework and Mono take DPI awareness elsewhere.
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
#endif
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
