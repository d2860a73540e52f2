using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ForeverScout.Core;

/// <summary>A contributor identity: its id, its key and its display name.</summary>
public sealed record Contributor(string Id, string Key, string Name);

/// <summary>
/// The service's answer to an upload; a field that is absent stays null.
/// </summary>
public sealed class UploadResult
{
    /// <summary>
    /// Accepted counts keyed by record kind.
    /// </summary>
    [JsonPropertyName("accepted")] public Dictionary<string, int>? Accepted { get; set; }
    [JsonPropertyName("newConfirmed")] public List<ConfirmedItem>? NewConfirmed { get; set; }
    [JsonPropertyName("points")] public int? Points { get; set; }
    [JsonPropertyName("rank")] public int? Rank { get; set; }
    /// <summary>
    /// The last sequence number the server stored for this upload, when it returned one.
    /// </summary>
    [JsonPropertyName("lastSeq")] public long? LastSeq { get; set; }
}

public sealed class HotfixResult
{
    [JsonPropertyName("stored")] public bool Stored { get; set; }
    [JsonPropertyName("sha256")] public string? Sha256 { get; set; }
}

public sealed class CreatureCacheResult
{
    [JsonPropertyName("stored")] public bool Stored { get; set; }
    [JsonPropertyName("creatures")] public int Creatures { get; set; }
}

public sealed class ShotResult
{
    /// <summary>
    /// Ok and Status describe the result of one screenshot upload.
    /// </summary>
    [JsonPropertyName("ok")] public bool Ok { get; set; }
    [JsonPropertyName("status")] public string? Status { get; set; }
}

public sealed class AuctionResult
{
    [JsonPropertyName("accepted")] public int Accepted { get; set; }
    [JsonPropertyName("skipped")] public int Skipped { get; set; }
}

public sealed class MeResult
{
    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("points")] public int? Points { get; set; }
    [JsonPropertyName("rank")] public int? Rank { get; set; }
    /// <summary>{ piece: total } across the whole account.</summary>
    [JsonPropertyName("counts")] public System.Text.Json.JsonElement? Counts { get; set; }
    [JsonPropertyName("recent")] public List<System.Text.Json.JsonElement>? Recent { get; set; }
    [JsonPropertyName("confirmed")] public int? Confirmed { get; set; }
    [JsonPropertyName("uploads")] public int? Uploads { get; set; }
    [JsonPropertyName("lastUpload")] public long? LastUpload { get; set; }
    /// <summary>
    /// Left as raw elements so the client can read them whatever JSON kind the server sends, number
    /// or null included.
    /// </summary>
    [JsonPropertyName("pendingPoints")] public System.Text.Json.JsonElement? PendingPoints { get; set; }
    [JsonPropertyName("pendingFinds")] public System.Text.Json.JsonElement? PendingFinds { get; set; }
    [JsonPropertyName("media")] public System.Text.Json.JsonElement? Media { get; set; }
    [JsonPropertyName("message")] public System.Text.Json.JsonElement? Message { get; set; }

    /// <summary>Total accepted records across the known count buckets; null when counts are missing.</summary>
    public int? AcceptedTotal()
    {
        // Counts that are absent, null or not a JSON object give null rather than 0, so a caller
        // can tell "no data" from "zero records".
        if (Counts is not { ValueKind: System.Text.Json.JsonValueKind.Object } c) return null;
        var sum = 0;
        // Only these seven buckets are summed; a missing key or a value that doesn't fit an int
        // adds nothing, so {"npcs":3,"loot":"x"} → 3.
        foreach (var k in new[] { "npcs", "trainers", "vendors", "quests", "objects", "loot", "flights" })
            if (c.TryGetProperty(k, out var v) && v.TryGetInt32(out var n)) sum += n;
        return sum;
    }
}

/// <summary>A failed API call, with as much evidence as the response gave us. <see cref="Rejected"/>
/// separates "the server answered: N" (actionable help — don't retry as if it were down) from a network
/// or 5xx failure (transient).</summary>
public sealed class ApiException(string code, System.Net.HttpStatusCode? status = null, string? detail = null, bool transient = false)
    : ScoutException(code, detail)
{
    /// <summary>The HTTP status of the failing response, when there was one.</summary>
    public System.Net.HttpStatusCode? Status { get; } = status;

    /// <summary>Set only when the failing response carried a JSON body (the server's own answer, e.g. a
    /// 400 validation error) rather than e.g. an HTML error page from a proxy or an empty body.</summary>
    public bool FromServer { get; init; }
    /// <summary>
    /// The server's own explanation of the failure, when the response gave one.
    /// </summary>
    public string? ServerDetail { get; init; }
    /// <summary>True iff the failure was a definitive server answer — a non-transient 4xx (the data or the
    /// key is the problem and retrying won't help). Network errors and 5xx are NOT rejections.</summary>
    public bool Rejected => FromServer && Status is { } s && (int)s >= 400 && (int)s < 500 && !Transient;

    /// <summary>
    /// The constructor's transient flag; when true, Transient is true whatever the status.
    /// </summary>
    private readonly bool transient = transient;
    /// <summary>True when retrying later is right — network failure, 5xx, or a rate refusal (429/408) that
    /// says "slow down" rather than "your data or key is wrong".</summary>
    public bool Transient
    {
        // A true private flag wins outright; otherwise any 5xx, a 429 or a 408 counts as
        // transient, so 502 → true, 404 → false.
        get => transient || (Status is { } s && ((int)s >= 500 || s == System.Net.HttpStatusCode.TooManyRequests || s == System.Net.HttpStatusCode.RequestTimeout));
    }

    /// <summary>A "retry this later" signal, as opposed to a rejected key.</summary>
    public bool RetryLater { get; init; }

    /// <summary>How long the server asked the client to back off before retrying (a 429's
    /// <c>Retry-After</c>). Null when no such wait was given.</summary>
    public TimeSpan? RetryAfter { get; init; }
}

/// <summary>POST /api/bidrag/enhet response.</summary>
public sealed class DeviceStartResult
{
    [JsonPropertyName("userCode")] public string? UserCode { get; set; }
    [JsonPropertyName("deviceCode")] public string? DeviceCode { get; set; }
    [JsonPropertyName("url")] public string? Url { get; set; }
    /// <summary>
    /// Both of these are read as seconds: the code's lifetime and the wait between status polls.
    /// </summary>
    [JsonPropertyName("expiresIn")] public int? ExpiresIn { get; set; }
    [JsonPropertyName("interval")] public int? Interval { get; set; }
}

/// <summary>POST /api/bidrag/enhet/status response. On approval it carries the device's contributor
/// id, key and name.</summary>
public sealed class DeviceStatusResult
{
    [JsonPropertyName("status")] public string? Status { get; set; }
    /// <summary>
    /// Kept as a raw element so either a JSON string or a JSON number can be read; its text form
    /// becomes the contributor id.
    /// </summary>
    [JsonPropertyName("id")] public System.Text.Json.JsonElement Id { get; set; }
    [JsonPropertyName("key")] public string? Key { get; set; }
    [JsonPropertyName("name")] public string? Name { get; set; }

    /// <summary>Only an approved status with a NON-EMPTY key yields a contributor to save; anything
    /// else collapses to null.</summary>
    public Contributor? ToContributor() =>
        Status == "approved" && Key is { Length: > 0 } key
            ? new Contributor(Id.ToString(), key, Name ?? "")
            : null;
}
