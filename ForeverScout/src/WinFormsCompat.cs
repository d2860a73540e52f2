using System.Runtime.CompilerServices;

namespace ForeverScout;

/// <summary>The colour modes of .NET's Application.SetColorMode; Mono's Windows Forms lacks them.</summary>
internal enum SystemColorMode { Classic, System, Dark }

/// <summary>
/// Windows Forms members that the sources call and Mono's Windows Forms lacks, each with only the
/// form the sources use. Mono draws at 96 DPI and never changes it while running.
/// </summary>
internal static class WinFormsCompat
{
    static readonly ConditionalWeakTable<TextBox, string> Placeholders = new();

    extension(Application)
    {
        /// <summary>The theme colours are set on each control, so there is no mode to switch here.</summary>
        public static void SetColorMode(SystemColorMode mode) { }
    }

    extension(Control control)
    {
        /// <summary>Logical pixels at 96 DPI are device pixels under Mono.</summary>
        public int LogicalToDeviceUnits(int value) => value;

        /// <summary>The DPI never changes after the parent under Mono, so nothing is ever raised.</summary>
        public DpiChange DpiChangedAfterParent { get => DpiChange.Never; set { } }
    }

    extension(TextBox box)
    {
        /// <summary>Kept with the box; Mono's text box has no cue banner to show it in.</summary>
        public string PlaceholderText
        {
            get => Placeholders.TryGetValue(box, out var t) ? t : "";
            set { Placeholders.Remove(box); Placeholders.Add(box, value ?? ""); }
        }
    }

    extension(FolderBrowserDialog dialog)
    {
        /// <summary>Mono's folder dialog shows the description in its body either way.</summary>
        public bool UseDescriptionForTitle { get => false; set { } }

        /// <summary>Kept as the dialog's selected path, the nearest Mono has (Mono 6.8 still opens at the desktop).</summary>
        public string InitialDirectory { get => dialog.SelectedPath; set => dialog.SelectedPath = value; }
    }

    /// <summary>An event that is never raised: handlers are accepted and dropped.</summary>
    internal sealed class DpiChange
    {
        public static readonly DpiChange Never = new();
        public static DpiChange operator +(DpiChange change, EventHandler handler) => change;
    }
}
