using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ForeverScout;

/// <summary>
/// Gives memory back while the app sits in the tray. Trim runs after a burst of work (an upload,
/// an update check, a disposed window); Release runs from the timer while the window is hidden.
/// </summary>
internal static class MemoryTrim
{
    [DllImport("kernel32.dll")]
    private static extern bool SetProcessWorkingSetSize(IntPtr process, IntPtr min, IntPtr max);

    /// <summary>Collects the garbage the work left behind, then releases the working set.</summary>
    public static void Trim()
    {
        GC.Collect();
        Release();
    }

    /// <summary>
    /// Hands the working set back to Windows without forcing a collection, so it is cheap enough
    /// for the once-a-minute timer. Pages come back as they are touched. Elsewhere nothing to do.
    /// </summary>
    public static void Release()
    {
        if (!OperatingSystem.IsWindows()) return;
        using var p = Process.GetCurrentProcess();
        // (-1, -1) asks Windows to remove as many pages as it can from the working set.
        SetProcessWorkingSetSize(p.Handle, (IntPtr)(-1), (IntPtr)(-1));
    }
}
