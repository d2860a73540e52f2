using System;
using System.IO;

namespace ForeverScout.Core;

/// <summary>
/// Removing a screenshot once the guide has it. Only done when the setting and the feature are
/// on and the guide's answer says it received the picture; removal goes through
/// <see cref="SafeFs.DeleteOwnScreenshot"/>.
/// </summary>
public static class ShotCleaner
{
    /// <summary>
    /// The answers that mean the guide has the picture. Any other answer, including one this
    /// client does not know, leaves the file where it is.
    /// </summary>
    public static bool Received(string? outcome) =>
        outcome is "published" or "queued" or "duplicate" or "ok";

    /// <summary>
    /// Removal needs all three: the user's setting, the "shotclean" feature flag and a received
    /// answer, so turning off either switch keeps every file.
    /// </summary>
    public static bool ShouldClean(Settings s, string? outcome) =>
        s.CleanUploadedShots && Features.On(s, "shotclean") && Received(outcome);

    /// <summary>
    /// Removes the file and logs the result, with the code of the upload and, on failure, the
    /// error code.
    /// </summary>
    public static bool Clean(string path, string code)
    {
        // The success line is logged only after the delete returns; a failure logs "clean-failed"
        // with the ScoutException code, or "io" for the other two kinds.
        try { SafeFs.DeleteOwnScreenshot(path); UploadLog.Append("bild", 0, "", $"cleaned {code}"); return true; }
        catch (Exception e) when (e is ScoutException or IOException or UnauthorizedAccessException)
        { UploadLog.Append("bild", 0, "", $"clean-failed {code} {(e as ScoutException)?.Code ?? "io"}"); return false; }
    }
}
