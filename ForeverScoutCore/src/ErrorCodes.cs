using System.Reflection;

namespace ForeverScout.Core;

/// <summary>
/// A stable, grep-able vocabulary for <see cref="ScoutException.Code"/>.
///
/// The server has a stable error contract; these are our client-side
/// equivalents. Keeping them as constants (instead of inline string literals
/// at every throw site) means a typo becomes a compile error, and the whole
/// set is enumerable.
///
/// <para>Server codes are <i>not</i> listed among the constants: those arrive
/// over the wire as data and are parsed in <see cref="ApiClient"/>.</para>
/// </summary>
public static class ErrorCodes
{
    // ---- Transport & API (ApiClient) ----
    public const string Network = "network";
    public const string Timeout = "timeout";
    public const string Http = "http";
    public const string NoKey = "no-key";
    public const string EmptyResponse = "empty-response";
    public const string BadResponse = "bad-response";

    // ---- Upload & download size caps ----
    public const string UploadTooLarge = "upload-too-large";
    public const string HotfixTooLarge = "hotfix-too-large";
    public const string CreatureCacheTooLarge = "creaturecache-too-large";
    public const string ShotTooLarge = "shot-too-large";
    public const string DownloadTooLarge = "download-too-large";
    public const string OtherHost = "other-host";
    public const string BadFileName = "bad-file-name";

    // ---- Integrity ----
    public const string ShaMissing = "sha-missing";
    public const string ShaMismatch = "sha-mismatch";
    public const string SignatureMissing = "signature-missing";
    public const string SignatureInvalid = "signature-invalid";
    public const string NoPublicKey = "no-public-key";

    // ---- Updates ----
    public const string NotNewer = "not-newer";
    public const string NoRelease = "no-release";

    // ---- Addon install ----
    public const string AddonMissing = "addon-missing";
    public const string AddonTooLarge = "addon-too-large";
    public const string AddonInvalid = "addon-invalid";
    public const string AddonBlocked = "addon-blocked";
    public const string LuaParse = "lua-parse";

    // ---- Watcher ----
    public const string FileTooLarge = "file-too-large";
    public const string Io = "io";

    // ---- Self-update ----
    public const string ExePath = "exe-path";
    public const string AccessDenied = "access-denied";
    public const string NotOurFile = "not-our-file";
    public const string UpdateFailed = "update-failed";
    public const string Redirect = "redirect";
    public const string ReleaseStale = "release-stale";
    public const string AppTranslocated = "app-translocated";
    public const string CodeSignatureInvalid = "codesign-invalid";
    public const string NoBundle = "no-bundle";

    /// <summary>Every constant above, found by reflection.</summary>
    public static IEnumerable<string> All =>
        typeof(ErrorCodes).GetFields()
            .Where(f => f.IsLiteral)
            .Select(f => (string)f.GetRawConstantValue()!);

    /// <summary>
    /// Codes that come over the wire as the top-level `"error"` string, in one
    /// place, so tests can check that client and server still agree on them.
    /// </summary>
    public static readonly string[] Server =
    [
        "origin", "rate-limited", "too-large", "invalid",
        "name-length", "name-chars", "name-reserved", "name-taken",
        // Values the server returns for a malformed or unknown key.
        "unauthorized", "bad-code", "bad-file",
        "addon-blocked", "not-dbcache", "unavailable",
        "server", "client-too-old",
    ];
}
