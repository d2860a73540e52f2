namespace ForeverScout.Core;

/// <summary>
/// The single exception type used across the whole scout client.
///
/// Why a shared type instead of throwing whatever HttpClient / File.IO happens
/// to produce: the UI (status bar, tray balloon, log file) needs ONE thing to
/// catch so that "something went wrong" is always a localized, user-readable
/// message and never a raw stack trace. Callers catch ScoutException, read
/// `Code`, and look the message up in the current language's Strings table.
/// </summary>
public class ScoutException(string code, string? detail = null, Exception? inner = null) : Exception(detail ?? code, inner)
{
    /// <summary>Machine-readable failure code matching Strings keys
    /// (e.g. "network", "timeout", "http", "upload-too-large").</summary>
    public string Code { get; } = code;

    /// <summary>Optional human-readable detail (often an HTTP status code or a
    /// server error code). Shown alongside the localized Code so a failure is
    /// still debuggable by the user.</summary>
    public string? Detail { get; } = detail;
}
