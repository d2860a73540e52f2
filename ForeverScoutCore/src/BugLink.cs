using System;

namespace ForeverScout.Core;

/// <summary>
/// The query string added to a bug report link: which platform build and which version.
/// </summary>
public static class BugLink
{
    /// <summary>
    /// Anything that is neither macOS nor Linux reports "full".
    /// </summary>
    public static string Platform =>
        OperatingSystem.IsMacOS() ? "mac"
        : OperatingSystem.IsLinux() ? "linux"
        : "full";

    /// <summary>
    /// The version is cut to three parts, so a fourth part never reaches the link.
    /// </summary>
    public static string Query => "?plattform=" + Platform + "&version=" + BuildInfo.Version.ToString(3);
}
