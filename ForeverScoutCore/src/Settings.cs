using System.Text.Json;
using System.Text.Json.Serialization;

namespace ForeverScout.Core;

/// <summary>One confirmed item for the "Recently confirmed" list.
/// URL is the wowhead page - only used while the row is a clickable link.</summary>
public sealed class ConfirmedItem
{
    /// <summary>The clickable tray window shows this many rows.</summary>
    public const int Shown = 2;
    public string Kind { get; set; } = "";
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Url { get; set; }
    /// <summary>The rows to show, one per name: the same sword on twenty mages is ONE line, not twenty.</summary>
    public static List<ConfirmedItem> ForDisplay(IEnumerable<ConfirmedItem> items, int max = Shown)
    {
        // Duplicates are matched by trimmed name, case-insensitively; the first item with a name
        // wins and blank names are dropped.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var list = new List<ConfirmedItem>();
        foreach (var c in items)
        {
            var key = (c.Name ?? "").Trim();
            if (key.Length == 0 || !seen.Add(key)) continue;
            list.Add(c);
            // Stops at max rows, 2 by default.
            if (list.Count >= max) break;
        }
        return list;
    }
}

/// <summary>Local settings, stored as settings.json in the app data folder.
/// Unknown keys survive a save.</summary>
public sealed class Settings
{
    public string? GameDir { get; set; }
    public string? ContributorName { get; set; }
    public string? ContributorId { get; set; }
    public string Language { get; set; } = "auto";
    public bool AutoUpload { get; set; } = true;
    public bool ShareAuctionPrices { get; set; }
    public bool UploadHotfix { get; set; } = true;
    public bool UploadCreatureCache { get; set; } = true;
    public bool UploadShots { get; set; } = true;
    public Dictionary<string, ShotState> Shots { get; set; } = new(StringComparer.Ordinal);
    /// <summary>What closing the window does; 'tray' by default.</summary>
    public string CloseAction { get; set; } = "tray";

    public List<string> BlockedAddons { get; set; } = new();

    public Dictionary<string, long> UploadedSeq { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> UploadedSha { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> HotfixSha { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> CreatureCacheSha { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> AuctionSha { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> AuctionDay { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public int RetryAttempts { get; set; }
    public DateTime? NextRetryUtc { get; set; }
    public bool AutoUploadPaused { get; set; }
    public bool DontAskOnClose { get; set; }
    public bool TrayHintShown { get; set; }
    public bool AutostartAsked { get; set; }
    public DateTime? LastUploadUtc { get; set; }
    public int? Points { get; set; }
    public int? Rank { get; set; }
    /// <summary>Consecutive failed self-updates.</summary>
    public int UpdateFailures { get; set; }
    /// <summary>The version the update came from; read once after the restart.</summary>
    public string? JustUpdatedFrom { get; set; }
    public bool QuietUpdate { get; set; }
    /// <summary>The version that last ran, kept ACROSS launches. A fresh start whose last
    /// recorded run is not this version means an update happened.</summary>
    public string? LastRunVersion { get; set; }
    /// <summary>The contributor totals from the last overview we read.
    /// Null until a real overview response supplies them.</summary>
    public int? AcceptedTotal { get; set; }
    public int? ConfirmedTotal { get; set; }
    public int? PendingPoints { get; set; }
    public List<ConfirmedItem> LastConfirmed { get; set; } = new();
    public int? PendingFinds { get; set; }

    public int? MediaPublished { get; set; }
    public int? MediaPending { get; set; }
    public int? MediaRejected { get; set; }
    public string? AddonReloadVersion { get; set; }
    public DateTime? AddonReloadSinceUtc { get; set; }
    public DateTime? SilentSinceUtc { get; set; }
    public string? SilentDir { get; set; }
    public DateTime? SilentWarnedUtc { get; set; }
    public DateTime? SilentSaveUtc { get; set; }
    /// <summary>Names of the feature switches that are off.</summary>
    public List<string> FeaturesOff { get; set; } = new();

    [JsonIgnore] public bool HotfixOn => UploadHotfix && Features.On(this, "hotfix");
    [JsonIgnore] public bool CreatureCacheOn => UploadCreatureCache && Features.On(this, "creatures");
    [JsonIgnore] public bool ShotsOn => UploadShots && Features.On(this, "shots");
    [JsonIgnore] public bool AuctionsOn => ShareAuctionPrices && Features.On(this, "auctions");
    public string? ReleaseIssued { get; set; }
    public bool Beta { get; set; }
    public string? ReleaseIssuedBeta { get; set; }
    public bool ReleaseSignedAll { get; set; }
    public bool ReleaseSignedAllBeta { get; set; }
    public string? RevokedKey { get; set; }
    /// <summary>
    /// Ordinal match against the primary key fingerprint; any other stored value leaves the primary
    /// trusted.
    /// </summary>
    [JsonIgnore] public bool PrimaryKeyRevoked => RevokedKey != null && string.Equals(RevokedKey, UpdateKeys.PrimaryFingerprint, StringComparison.Ordinal);
    public string? NoticeSeen { get; set; }
    public string? GameDirConfirmed { get; set; }
    public string? GameDirDeclined { get; set; }
    /// <summary>The newest scout message the user has already seen.</summary>
    public long? MessageSeen { get; set; }
    public bool CleanUploadedShots { get; set; }
    /// <summary>Whether the contributor wants the picture list for the map; null = we cannot tell.</summary>
    public bool? ShotListWanted { get; set; }
    /// <summary>When the picture list was last fetched, set just before the fetch.</summary>
    public DateTime? ShotListAtUtc { get; set; }
    public bool ShowInDock { get; set; } = true;

    [JsonExtensionData] public Dictionary<string, JsonElement>? Unknown { get; set; }

    public bool IsGameDirConfirmed() =>
        !string.IsNullOrEmpty(GameDir) && string.Equals(GameDir, GameDirConfirmed, StringComparison.OrdinalIgnoreCase);
    public void ConfirmGameDir()
    {
        GameDirConfirmed = GameDir;
        if (string.Equals(GameDirDeclined, GameDir, StringComparison.OrdinalIgnoreCase)) GameDirDeclined = null;
    }

    /// <summary>The release notice, once: null when it was already the one shown.</summary>
    public string? TakeNotice(SignedRelease release, bool swedish)
    {
        var t = release.NoticeFor(swedish);
        if (string.Equals(t, NoticeSeen, StringComparison.Ordinal)) return null;
        NoticeSeen = t;
        Save();
        return t;
    }

    /// <summary>Update acceptance chain. Once the backup signer has rotated from the primary,
    /// the local file remembers it (RevokedKey) and a primary-signed release is rejected.</summary>
    public SignedRelease AcceptRelease(SignedRelease release, bool beta = false) =>
        AcceptRelease(release, beta, UpdateKeys.PrimaryFingerprint, UpdateKeys.BackupFingerprint);
    /// <summary>The keys this process trusts, depending on whether the primary is revoked.</summary>
    [JsonIgnore] public string TrustedKeys => UpdateKeys.Trusted(PrimaryKeyRevoked);

    /// <summary>Key-parameterised core so tests can drive the rotation with their own keys.</summary>
    internal SignedRelease AcceptRelease(SignedRelease release, bool beta, string primary, string backup)
    {
        // Once this file has recorded the primary as revoked, a release signed by the primary is
        // refused for good.
        bool knownRevoked = RevokedKey != null && string.Equals(RevokedKey, primary, StringComparison.Ordinal);
        if (knownRevoked && string.Equals(release.Signer, primary, StringComparison.Ordinal))
            throw new ApiException("signature-invalid");
        // Rotation is accepted only from a signed-all release by a distinct backup key that names
        // the primary as revoked and carries a parseable issued time. It sets both channels'
        // watermarks to that time and skips the usual watermark check.
        if (!knownRevoked && backup != null && release.SignedAll && !string.Equals(primary, backup, StringComparison.Ordinal)
            && string.Equals(release.Signer, backup, StringComparison.Ordinal) && string.Equals(release.RevokedKey, primary, StringComparison.Ordinal) && ReleaseVerifier.TryParseIssued(release.Issued, out _))
        {
            RevokedKey = primary; ReleaseIssued = release.Issued; ReleaseIssuedBeta = release.Issued;
            if (beta) ReleaseSignedAllBeta = true; else ReleaseSignedAll = true; Save(); return release;
        }
        // After a channel has seen a fully signed release, a release that is not fully signed is
        // refused on that channel.
        if ((beta ? ReleaseSignedAllBeta : ReleaseSignedAll) && !release.SignedAll) throw new ApiException("signature-missing");
        var current = beta ? ReleaseIssuedBeta : ReleaseIssued;
        // AcceptIssued decides the newer issued value against the channel's stored watermark.
        var newest = ReleaseVerifier.AcceptIssued(release.Issued, current);
        // The signed-all flag only ever turns on here; it is never cleared.
        bool widened = release.SignedAll && !(beta ? ReleaseSignedAllBeta : ReleaseSignedAll);
        if (widened) { if (beta) ReleaseSignedAllBeta = true; else ReleaseSignedAll = true; }
        // per channel, so a beta tag cannot fast-forward the release watermark
        if (widened || !string.Equals(newest, current, StringComparison.Ordinal)) { if (beta) ReleaseIssuedBeta = newest; else ReleaseIssued = newest; Save(); }
        return release;
    }

    /// <summary>The local data folder.</summary>
    public static string DataDir => SafeFs.AppDataDir;

    public static Settings Load(string? dir = null)
    {
        // Switches the app data folder for the whole process before the path is built.
        if (dir != null) SafeFs.UseAppDataDir(dir);
        var file = Path.Combine(DataDir, "settings.json");
        // If the main file is missing or unreadable the .bak is tried, then defaults; a damaged
        // file is never thrown to the caller.
        var s = TryRead(file) ?? TryRead(file + ".bak") ?? new Settings();
        // Deserialized dictionaries lose their comparer, so they are rebuilt case-insensitive;
        // JSON null is replaced by an empty map where ?? is used.
        s.UploadedSeq = new(s.UploadedSeq, StringComparer.OrdinalIgnoreCase);
        s.HotfixSha = new(s.HotfixSha, StringComparer.OrdinalIgnoreCase);
        s.CreatureCacheSha = new(s.CreatureCacheSha ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
        s.UploadedSha = new(s.UploadedSha, StringComparer.OrdinalIgnoreCase);
        // Null shot states from the file are dropped; Shots keys stay case-sensitive.
        s.Shots = (s.Shots ?? new()).Where(p => p.Value != null).ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        s.AuctionSha = new(s.AuctionSha ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
        s.AuctionDay = new(s.AuctionDay ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
        // FilePath is ignored by JSON, so Save only knows the target after Load sets it.
        s.FilePath = file;
        return s;
    }

    private static Settings? TryRead(string path)
    {
        // A missing file returns null so the caller falls back to the next source.
        try { return SafeFs.FileExists(path) ? JsonSerializer.Deserialize<Settings>(SafeFs.ReadAllText(path), Json) : null; }
        catch (Exception ex) when (ex is JsonException or IOException or SafeFsException or NotSupportedException) { return null; }
    }

    /// <summary>Writes settings.json and keeps a one-generation .bak.</summary>
    public void Save()
    {
        // One lock per instance serialises Save calls, including those from AcceptRelease and
        // TakeNotice.
        lock (_lock)
        {
            string json;
            // Serialization retries briefly when a concurrent change interrupts it.
            for (int attempt = 0; ; attempt++)
            {
                // Serialising while a collection changes on another thread throws
                // InvalidOperationException; up to four retries 15 ms apart, then the fifth
                // failure is thrown.
                try { json = JsonSerializer.Serialize(this, Json); break; }
                catch (InvalidOperationException) when (attempt < 4) { Thread.Sleep(15); }
            }
            // Only rotate a verified good copy. Otherwise a damaged current file makes the next
            // ordinary save overwrite the only recoverable generation with the same damage.
            try { if (SafeFs.FileExists(FilePath) && TryRead(FilePath) != null) SafeFs.WriteAllText(FilePath + ".bak", SafeFs.ReadAllText(FilePath)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SafeFsException) { }
            // Failure of the main write is not caught and reaches the caller.
            SafeFs.WriteAllText(FilePath, json);
        }
    }
    private readonly object _lock = new();
    [JsonIgnore] public string FilePath { get; private set; } = "";
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
}
