using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ForeverScout.Core;

/// <summary>
/// One file of a release: its kind, version, file name, hash and signature.
/// </summary>
public sealed record ReleaseFile(ReleaseKind Kind, string Version, string FileName, string Sha256, string Signature);

/// <summary>
/// The signed release manifest: the version and file of each kind of package, signature state,
/// the lowest client that may update, notices, and withdrawn builds.
/// </summary>
public sealed class SignedRelease
{
    public string Client { get; init; }
    public string Addon { get; init; }
    public ReleaseFile ClientFile { get; init; }
    public ReleaseFile AddonFile { get; init; }
    public string Lite { get; init; }
    /// <summary>
    /// Lite, Mac and Linux files may be null; callers must check before use.
    /// </summary>
    public ReleaseFile? LiteFile { get; init; }
    public string Mac { get; init; }
    public ReleaseFile? MacFile { get; init; }
    public string Linux { get; init; }
    public ReleaseFile? LinuxFile { get; init; }
    public string Issued { get; init; }
    public bool HasSignature2 { get; init; }
    public bool HasSignature3 { get; init; }
    // Whether every package in this manifest was signed, not just the one being installed.
    public bool SignedAll { get; init; }
    public string MinClient { get; init; }
    // A notice shown with the update check: NoticeEn goes with English clients, Notice (Swedish)
    // with the rest, falling back to whichever one is there.
    public string? Notice { get; init; }
    /// <summary>
    /// NoticeFor returns null only when both notices are null.
    /// </summary>
    public string? NoticeEn { get; init; }
    // Add-on versions refused even when their signature is right (see IsAddonBlocked).
    public IReadOnlyList<string> BlockedAddons { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Signer and RevokedKey are only carried here; nothing in this class checks them.
    /// </summary>
    public string Signer { get; init; }
    public string RevokedKey { get; init; }
    // Feature switches the release turns off (see Features).
    public IReadOnlyList<string> Off { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Whether the current client is older than MinClient (compared on major, minor and build);
    /// false when MinClient is not a version.
    /// </summary>
    public bool TooOld(Version current)
    {
        // An absent or malformed MinClient never blocks a client.
        if (!Version.TryParse(MinClient, out var min)) return false;
        // A missing build part is -1 in Version; Math.Max turns it into 0, so "2.1" and "2.1.0"
        // compare equal and the revision is never compared.
        return new Version(current.Major, current.Minor, Math.Max(0, current.Build)) < new Version(min.Major, min.Minor, Math.Max(0, min.Build));
    }

    /// <summary>
    /// The notice to show: the Swedish one to everyone but English clients, which get the
    /// English one; falls back to whichever is there.
    /// </summary>
    public string? NoticeFor(bool swedish) => swedish ? Notice ?? NoticeEn : NoticeEn ?? Notice;

    /// <summary>
    /// Any kind not listed, Addon included, maps to the add-on file.
    /// </summary>
    public ReleaseFile? File(ReleaseKind k) => k switch
    {
        ReleaseKind.Client => ClientFile,
        ReleaseKind.Lite => LiteFile,
        ReleaseKind.Mac => MacFile,
        ReleaseKind.Linux => LinuxFile,
        _ => AddonFile,
    };
    /// <summary>
    /// Falls back to the add-on version for unlisted kinds, matching File.
    /// </summary>
    public string? VersionOf(ReleaseKind k) => k switch
    {
        ReleaseKind.Client => Client,
        ReleaseKind.Lite => Lite,
        ReleaseKind.Mac => Mac,
        ReleaseKind.Linux => Linux,
        _ => Addon,
    };

    /// <summary>Whether this add-on version is one the guide has withdrawn (see BlockedAddons).</summary>
    public bool IsAddonBlocked(string? version) => version is not null && BlockedAddons.Contains(version);
}
