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

    /// <summary>
    /// True while a sync holds the gate, since the semaphore allows a single holder.
    /// </summary>
    public bool IsBusy => _gate.CurrentCount == 0;

    public int UploadCount { get; private set; }

    /// <summary>
    /// One upload round: the add-on's SavedVariables, the game's hotfix and creature caches, the
    /// pictures taken with /scout shot and the auction prices, each when its setting is on. A
    /// transient failure ends the round and schedules a retry; the report says what happened.
    /// </summary>
    public async Task<SyncReport> SyncAsync(GameDir dir, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            var report = new SyncReport();
            try
            {
                await SyncSavedVariablesAsync(dir, report, ct);
                if (settings.HotfixOn)
                    await SyncCacheAsync(WowLocator.HotfixFiles(dir), settings.HotfixSha, "hotfix", report, async data =>
                    {
                        var r = await api.UploadHotfixAsync(data, ct);
                        if (r.Stored) report.HotfixStored++;
                        return $"stored={r.Stored}";
                    });
                if (settings.CreatureCacheOn)
                    await SyncCacheAsync(WowLocator.CreatureCacheFiles(dir), settings.CreatureCacheSha, "varelser", report, async data =>
                    {
                        var r = await api.UploadCreatureCacheAsync(data, ct);
                        if (r.Stored) { report.CreatureCacheStored++; report.CreatureCount += r.Creatures; }
                        return $"stored={r.Stored} creatures={r.Creatures}";
                    });
                if (settings.ShotsOn && ShotEncoder is { } encoder) await SyncShotsAsync(dir, encoder, report, ct);
                if (settings.AuctionsOn) await SyncAuctionsAsync(dir, report, ct);
            }
            // The failure that ends the round replaces a rejection kept earlier, so WillRetry
            // always speaks of the error shown.
            catch (Exception ex) when (ex is ScoutException or IOException or UnauthorizedAccessException) { report.Error = ex; }

            if (report.Error is { } e && IsTransient(e)) Schedule(report);
            else ClearRetry();
            if (report.FilesUploaded + report.HotfixStored + report.CreatureCacheStored + report.ShotsUploaded + report.AuctionRows > 0)
            {
                settings.LastUploadUtc = DateTime.UtcNow;
                UploadCount++;
            }
            // The newest confirmations lead the tray list, which keeps as many as the overview fills.
            if (report.NewConfirmed.Count > 0) settings.LastConfirmed = [.. report.NewConfirmed.Concat(settings.LastConfirmed).Take(5)];
            try { settings.Save(); }
            catch (Exception ex) when (ex is ScoutException or IOException or UnauthorizedAccessException) { report.Error ??= ex; }
            return report;
        }
        finally { _gate.Release(); }
    }

    /// <summary>Writes the upload log line of a failed call; always true, for use in a filter.</summary>
    static bool Logged(string kind, long bytes, string sha, ApiException ex)
    {
        UploadLog.Append(kind, bytes, sha, $"error:{ex.Code}{(ex.Status is { } s ? ":" + (int)s : "")}" + (ex.ServerDetail != null ? " " + ex.ServerDetail : ""));
        return true;
    }

    async Task SyncSavedVariablesAsync(GameDir dir, SyncReport report, CancellationToken ct)
    {
        foreach (var file in WowLocator.SavedVariableFiles(dir))
        {
            var key = Privacy.FileKey(file);
            var bytes = ScoutStats.ReadShared(file);
            var sha = ApiClient.Sha256Hex(bytes);
            if (settings.UploadedSha.TryGetValue(key, out var recorded) && recorded == sha)
            {
                report.FilesUnchanged++;
                continue;
            }

            var peek = Peek(bytes);
            // A half-written save is left for the next round, once the game has finished it.
            if (!peek.Complete) { report.FilesIncomplete++; continue; }
            // A file holding anything besides the add-on's own table is never sent.
            if (!peek.OnlyOurs)
            {
                report.FilesRefused++;
                UploadLog.Append("fil", bytes.Length, sha, "refused not-only-ForeverScoutDB");
                continue;
            }
            Shots.Queue(settings, peek.Shots, peek.Addon);

            try
            {
                var r = await api.UploadAsync(bytes, ct);
                var accepted = r.Accepted?.Values.Sum() ?? 0;
                UploadLog.Append("fil", bytes.Length, sha, $"ok accepted={accepted}");
                report.FilesUploaded++;
                report.RecordsAccepted += accepted;
                if (r.NewConfirmed is { } confirmed) report.NewConfirmed.AddRange(confirmed);
                settings.UploadedSha[key] = sha;
                if ((r.LastSeq ?? peek.Seq) is { } seq) settings.UploadedSeq[key] = seq;
                settings.Points = r.Points ?? settings.Points;
                settings.Rank = r.Rank ?? settings.Rank;
                if (peek.Addon is { } addon) ReloadReminder.OnUploaded(settings, addon);
            }
            // A rejected file is not recorded, so it is sent again once it changes or the round
            // repeats; any other failure ends the round.
            catch (ApiException ex) when (Logged("fil", bytes.Length, sha, ex) && ex.Rejected)
            {
                if (ex.Code == "addon-blocked") { report.AddonBlocked = true; report.FilesBlocked++; }
                else { report.FilesRejected++; report.Error ??= ex; }
            }
        }
    }

    /// <summary>
    /// Sends each of the game's own cache files whose content differs from the hash recorded for
    /// it, and records the hash once the server has the file.
    /// </summary>
    async Task SyncCacheAsync(List<string> files, Dictionary<string, string> recorded, string kind, SyncReport report, Func<byte[], Task<string>> send)
    {
        foreach (var file in files)
        {
            var key = Privacy.FileKey(file);
            var data = ScoutStats.ReadShared(file);
            var sha = ApiClient.Sha256Hex(data);
            if (recorded.TryGetValue(key, out var last) && last == sha) continue;
            try
            {
                UploadLog.Append(kind, data.Length, sha, "ok " + await send(data));
                recorded[key] = sha;
            }
            catch (ApiException ex) when (Logged(kind, data.Length, sha, ex) && ex.Rejected) { report.Error ??= ex; }
        }
    }

    /// <summary>
    /// Pairs the pending shot rows with their screenshots, uploads each picture and finishes its
    /// row with the answer; a row that waited too long finishes without a file.
    /// </summary>
    async Task SyncShotsAsync(GameDir dir, IShotEncoder encoder, SyncReport report, CancellationToken ct)
    {
        var now = ShotNow?.Invoke() ?? DateTimeOffset.UtcNow;
        foreach (var state in settings.Shots.Values.Where(s => s.Pending && ShotMatcher.Expired(s.T, now)))
            state.Finish("expired", null);

        // A screenshot already used for a row is never offered to another one.
        var taken = settings.Shots.Values.Where(s => s.File != null).Select(s => s.File!).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var pending = settings.Shots.Where(p => p.Value.Pending).Select(p => (p.Key, p.Value.T));
        foreach (var (code, path) in ShotMatcher.Match(pending, WowLocator.ScreenshotFiles(dir), ShotTimeZone, taken.AsReadOnlySet()))
        {
            var state = settings.Shots[code];
            var name = Path.GetFileName(path);
            var prepared = await Shots.RunLowPriority(() => Shots.Prepare(path, encoder));
            if (prepared.Jpeg is not { } jpeg)
            {
                // No quality makes this screenshot readable or small enough; it is not tried again.
                UploadLog.Append("bild", prepared.SourceBytes, prepared.Sha, $"unreadable {code}");
                state.Finish("unreadable", name);
                continue;
            }
            try
            {
                var r = await api.UploadShotAsync(state.MetaJson(code, prepared.Sha), jpeg, ct);
                var status = r.Status ?? (r.Ok ? "ok" : "error");
                UploadLog.Append("bild", jpeg.Length, prepared.Sha, $"{status} {code}");
                state.Finish(status, name);
                if (r.Ok) report.ShotsUploaded++;
                if (ShotCleaner.ShouldClean(settings, status) && ShotCleaner.Clean(path, code)) report.ShotsCleaned++;
            }
            catch (ApiException ex) when (Logged("bild", jpeg.Length, prepared.Sha, ex) && ex.Rejected)
            {
                state.Finish(ex.Code, name);
                report.Error ??= ex;
            }
        }
    }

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
            if (settings.AuctionSha.TryGetValue(key, out var recorded) && recorded == SafeFs.Sha256Hex(file, 64L << 20))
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
            for (var i = 0; i < rows.Count && !rejected; i += AuctionData.ChunkRows)
            {
                var chunk = rows.GetRange(i, Math.Min(AuctionData.ChunkRows, rows.Count - i));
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
