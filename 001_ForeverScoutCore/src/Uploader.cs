using System.Globalization;
using System.Text;

namespace ForeverScout.Core;

/// <summary>
/// Uploads changed auction dumps found in game directories and writes the local upload log.
/// At most one sync runs at a time.
/// </summary>
public sealed class Uploader(ApiClient api, Settings settings)
{
    readonly ApiClient api = api;
    readonly Settings settings = settings;
    readonly SemaphoreSlim _gate = new(1, 1);
    private const int AuctionBatch = 20000;

    /// <summary>
    /// True while a sync holds the gate, since the semaphore allows a single holder.
    /// </summary>
    public bool IsBusy => _gate.CurrentCount == 0;

    public int UploadCount { get; private set; }

    // SKELETON: to be written.
    public Task<SyncReport> SyncAsync(GameDir dir, CancellationToken ct = default) => throw new NotImplementedException();

    /// <summary>Time zone used to stamp an auction dump.</summary>
    public TimeZoneInfo AuctionTimeZone { get; set; } = TimeZoneInfo.Local;

    /// <summary>"Today" for skipping an in-progress dump; null means the auction time zone's today.</summary>
    public Func<DateOnly>? AuctionToday { get; set; }

    /// <summary>Encoder used for screenshots.</summary>
    public IShotEncoder? ShotEncoder { get; set; }

    /// <summary>Time zone used for screenshots.</summary>
    public TimeZoneInfo ShotTimeZone { get; set; } = TimeZoneInfo.Local;

    public Func<DateTimeOffset>? ShotNow { get; set; }

    /// <summary>Delay before the next retry after the given number of attempts (bounded exponential).</summary>
    public static TimeSpan Backoff(int attempts) =>
        TimeSpan.FromSeconds(Math.Min(3600, 30 * Math.Pow(2, Math.Max(0, attempts - 1))));

    /// <summary>
    /// False when no retry is scheduled.
    /// </summary>
    public bool RetryDue => settings.NextRetryUtc is { } d && d <= DateTime.UtcNow;

    static bool IsTransient(Exception ex) => ex is ApiException a ? a.Transient : ex is IOException;
    /// <summary>
    /// A parse failure affects only one dump: it is noted in the report and the scan moves on to
    /// the next file, while transient and file-system errors propagate.
    /// </summary>
    static bool IsPerFile(Exception ex) => ex is ScoutException && ex is not SafeFsException && !IsTransient(ex);  // a single unparseable dump

    async Task SyncAuctionsAsync(GameDir dir, SyncReport report, CancellationToken ct)
    {
        var today = AuctionToday?.Invoke() ?? AuctionData.Today(AuctionTimeZone);

        // Each auction file on disk, with the reader that understands it.
        foreach (var (file, reader) in WowLocator.AuctionFiles(dir))
        {
            var key = Privacy.FileKey(file);
            var stat = SafeFs.Stat(file);
            // If the file's details cannot be read, the current time is used as its modification
            // time.
            var mtime = stat?.Mtime ?? DateTime.UtcNow;

            // Skip a dump whose content still matches the recorded hash.
            if (settings.AuctionSha.TryGetValue(key, out var recorded) && recorded == SafeFs.Sha256Hex(file, 67108864L))
                continue;

            var bytes = ScoutStats.ReadShared(file);
            var sha = ApiClient.Sha256Hex(bytes);
            // Compared again on the full-content hash, so a file matching here is still skipped
            // without parsing.
            if (recorded == sha)
                continue;

            AuctionReadResult read;
            try { read = reader.Read(bytes, mtime, AuctionTimeZone); }
            catch (Exception ex) when (IsPerFile(ex))
            {
                // Only the first error is kept; later files in the same run do not overwrite it.
                report.Error ??= ex;
                continue;
            }

            if (!read.Complete)
            {
                // The dump changed but is not complete yet, so nothing is sent or recorded.
                report.FilesIncomplete++;
                continue;
            }

            // The latest day already delivered for this file.
            DateOnly? delivered = settings.AuctionDay.TryGetValue(key, out var d) &&
                                  DateOnly.TryParseExact(d, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day)
                ? day : null;
            // Rows are filtered against the last delivered day and today, so an in-progress day
            // and days already sent are not uploaded again.
            var rows = AuctionData.Select(read.Rows, delivered, today);
            if (rows.Count == 0)
            {
                // Nothing new: record the hash so the unchanged dump is not read again.
                UploadLog.Append("auktioner", 0, sha, "nothing-new " + reader.Source + (read.Problem != null ? " " + read.Problem : ""));
                settings.AuctionSha[key] = sha;
                settings.Save();
                continue;
            }

            // Upload in chunks. A rejected chunk stops the run without recording the file, so the
            // next scan repeats it.
            var rejected = false;
            var accepted = 0;
            // The loop stops after the first rejected chunk; earlier accepted chunks stay counted,
            // and the whole file is sent again on the next scan.
            for (var i = 0; i < rows.Count && !rejected; i += AuctionBatch)
            {
                var chunk = rows.GetRange(i, Math.Min(AuctionBatch, rows.Count - i));
                var serialised = AuctionData.Payload(reader.Source, chunk);
                var payloadSha = ApiClient.Sha256Hex(serialised);
                try
                {
                    var r = await api.UploadAuctionsAsync(serialised, ct);
                    accepted += r.Accepted;
                    UploadLog.Append("auktioner", serialised.Length, payloadSha, $"ok {reader.Source} rows={chunk.Count} accepted={r.Accepted} skipped={r.Skipped}");
                }
                catch (ApiException ex)
                {
                    UploadLog.Append("auktioner", serialised.Length, payloadSha, $"error:{ex.Code}{(ex.Status is { } s ? ":" + (int)s : "")}" + (ex.ServerDetail != null ? " " + ex.ServerDetail : ""));
                    // Only a rejection is handled here; any other API failure leaves this method
                    // after logging, so the file is neither recorded nor counted.
                    if (!ex.Rejected) throw;
                    report.Error ??= ex;
                    rejected = true;
                }
            }

            report.AuctionRows += accepted;
            if (!rejected)
            {
                settings.AuctionSha[key] = sha;
                // The delivered day becomes the newest day sent, which bounds the rows selected on
                // the next change.
                settings.AuctionDay[key] = rows.Max(r => r.Day).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                settings.Save();
            }
        }
    }

    void ClearRetry()
    {
        if (settings.RetryAttempts == 0 && settings.NextRetryUtc is null) return;
        settings.RetryAttempts = 0;
        settings.NextRetryUtc = null;
        // A failed save is ignored so that clearing the retry state never fails the sync.
        try { settings.Save(); }
        catch (Exception) { }
    }

    void Schedule(SyncReport report)
    {
        settings.RetryAttempts++;
        // The attempt counter grows before the delay is computed, so the first scheduled retry
        // waits 30 seconds.
        settings.NextRetryUtc = DateTime.UtcNow + Backoff(settings.RetryAttempts);
        report.WillRetry = true;
        try { settings.Save(); }
        catch (Exception) { }
    }

    public readonly record struct PeekResult(bool Complete, bool OnlyOurs, string? Addon, long? Seq)
    {
        public bool TipsOff { get; init; }
        public IReadOnlyList<ShotRecord>? Shots { get; init; }
    }

    /// <summary>Read the addon's database from a saved-variables file without uploading it.</summary>
    public static PeekResult Peek(byte[] bytes)
    {
        Dictionary<string, object?> globals;
        try { globals = LuaParser.ParseGlobals(bytes); }
        catch (LuaParseException) { return new PeekResult(false, false, null, null); }

        if (!globals.TryGetValue("ForeverScoutDB", out var value) || value is not LuaTable table)
            return new PeekResult(globals.Count > 0, false, null, null);

        // OnlyOurs holds when the addon's table is the single global in the file.
        return new PeekResult(true, globals.Count == 1, table.Str("addon"), table.Int("seq"))
        {
            Shots = ShotRecord.Read(table),
            TipsOff = table["tipsOff"] is true,
        };
    }
}

/// <summary>
/// A game install on disk: its root (the directory containing Interface\AddOns) and which client flavor
/// it is (retail, classic-era, wotlk, ...).
/// </summary>
public sealed record GameDir(string Path, string Flavor)
{
    public string AddOnsDir => System.IO.Path.Combine(Path, "Interface", "AddOns");
    public string AccountDir => System.IO.Path.Combine(Path, "WTF", "Account");
    public string AdbDir => System.IO.Path.Combine(Path, "Cache", "ADB");
    public string WdbDir => System.IO.Path.Combine(Path, "Cache", "WDB");
    public string ScreenshotsDir => System.IO.Path.Combine(Path, "Screenshots");
    public override string ToString() => Path;
}
