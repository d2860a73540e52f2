namespace ForeverScout;

/// <summary>The tray icon's state, shown by its colour.</summary>
public enum TrayState
{
    /// <summary>Normal (connected): gold.</summary>
    Normal,
    /// <summary>Uploading: green.</summary>
    Uploading,
    /// <summary>An error: red.</summary>
    Error,
}
