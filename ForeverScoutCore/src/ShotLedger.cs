using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ForeverScout.Core;

/// <summary>One screenshot worth uploading: the NPC identity and position at scan time.</summary>
public sealed record ShotRecord(string Kind, long? Id, string Name, long Time, long? Map, double? X, double? Y, string Code)
{
    public const int MaxPerFile = 100;

    /// <summary>Reads the saved table's "shots" list. Anything whose code is not 8 lowercase
    /// letters or digits, or whose time is not positive, is dropped — the code becomes a URL path segment.</summary>
    public static List<ShotRecord> Read(LuaTable db)
    {
        var records = new List<ShotRecord>();
        var list = db.Table("shots");
        if (list == null) return records;

        foreach (var item in list.Array())
        {
            // Records past the limit are ignored rather than read, capping work on a large saved
            // file.
            if (records.Count >= MaxPerFile) break;
            if (item is not LuaTable t) continue;

            var kind = t.Str("k");
            var code = t.Str("c");
            if (kind is not ("npc" or "object") || code == null || !IsCode(code)) continue;

            var time = t.Int("t");
            if (time is null or <= 0) continue;
            var id = t.Int("id");
            // Zero or negative ids count as absent; an object may then stay without an id, but an
            // npc record needs one.
            if (id is <= 0) id = null;
            if (kind == "npc" && id == null) continue;

            var name = (t.Str("n") ?? "").Trim();
            // Names are cut to 120 characters after trimming.
            if (name.Length > 120) name = name[..120];

            records.Add(new ShotRecord(kind, id, name, time.Value, t.Int("m"), t.Num("x"), t.Num("y"), code));
        }

        return records;
    }

    public static bool IsCode(string code) =>
        code.Length == 8 && code.All(ch => ch is (>= '0' and <= '9') or (>= 'a' and <= 'z'));
}

/// <summary>A screenshot file: full path plus the moment to compare against.</summary>
public sealed record ShotFile(string Path, DateTime LastWriteUtc)
{
    public string Name => System.IO.Path.GetFileName(Path);
}

/// <summary>Pure matching, kept apart from the filesystem so it is unit-testable.</summary>
public static class ShotMatcher
{
    /// <summary>Seconds by which a kill's time and a screenshot's time may disagree and still match.</summary>
    public const int ToleranceSeconds = 3;

    /// <summary>Age after which a pending row stops looking for its screenshot.</summary>
    public static readonly TimeSpan GiveUpAfter = TimeSpan.FromHours(24);

    /// <summary>The clock baked into a screenshot name, or null for anything else.</summary>
    public static DateTime? NameTime(string fileName)
    {
        if (!WowLocator.IsScreenshotName(fileName)) return null;
        // "_MMddyy_HHmmss" is 13 characters; dropping the underscore leaves 12 digits for the
        // exact format, e.g. "051224_203015" becomes 12 May 2024 20:30:15.
        return DateTime.TryParseExact(
            fileName.Substring(WowLocator.ScreenshotPrefix.Length, 13).Replace("_", ""),
            "MMddyyHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var at)
            ? at
            : null;
    }

    /// <summary>Pairs each pending kill with its screenshot. The baked-in time wins because
    /// WoW names the file when it saves; the write time is only a fallback.</summary>
    public static Dictionary<string, string> Match(
        IEnumerable<(string Code, long Time)> pending,
        IEnumerable<ShotFile> files,
        TimeZoneInfo tz,
        IReadOnlySet<string>? taken = null)
    {
        // A file already claimed through taken is never offered again, so one screenshot cannot
        // serve two records across runs.
        var shots = files.Where(f => WowLocator.IsScreenshotName(f.Name) && taken?.Contains(f.Name) != true).ToList();
        var candidates = new List<(int Tier, double Gap, long Time, string Code, ShotFile File)>();

        foreach (var (code, time) in pending)
        {
            DateTime at;
            // Seconds outside the range DateTimeOffset accepts are skipped rather than aborting
            // the whole match.
            try { at = DateTimeOffset.FromUnixTimeSeconds(time).UtcDateTime; }
            catch (ArgumentOutOfRangeException) { continue; }

            // The screenshot name carries local wall-clock time, so the kill time is moved into
            // the game's zone before comparing; write time stays in UTC.
            var localTime = TimeZoneInfo.ConvertTimeFromUtc(at, tz);
            foreach (var file in shots)
            {
                // A file whose name time is out of tolerance may still match on write time in the
                // branch below.
                if (NameTime(file.Name) is { } nameTime && Math.Abs((nameTime - localTime).TotalSeconds) <= ToleranceSeconds)
                {
                    candidates.Add((0, Math.Abs((nameTime - localTime).TotalSeconds), time, code, file));
                }
                else if (Math.Abs((file.LastWriteUtc - at).TotalSeconds) <= ToleranceSeconds)
                {
                    candidates.Add((1, Math.Abs((file.LastWriteUtc - at).TotalSeconds), time, code, file));
                }
            }
        }

        // Greedy one-to-one, in a stable order so the same input always gives the same answer.
        var chosen = new Dictionary<string, string>(StringComparer.Ordinal);
        // Paths compare case-insensitively, as Windows does, so two spellings of one path count as
        // one file.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Name-time matches (tier 0) always beat write-time matches (tier 1), then the smaller gap
        // wins; ties fall to older time, then code, then file name so repeated runs agree.
        foreach (var c in candidates.OrderBy(p => p.Tier).ThenBy(p => p.Gap).ThenBy(p => p.Time).ThenBy(p => p.Code, StringComparer.Ordinal).ThenBy(p => p.File.Name, StringComparer.OrdinalIgnoreCase))
        {
            // Each code gets at most one file and each file at most one code; a file used by a
            // better candidate is skipped even if it was this code's only match.
            if (chosen.ContainsKey(c.Code) || used.Contains(c.File.Path)) continue;
            used.Add(c.File.Path);
            chosen[c.Code] = c.File.Path;
        }
        return chosen;
    }

    /// <summary>
    /// A row expires when more than 24 hours, 86,400 seconds, have passed since its time.
    /// </summary>
    public static bool Expired(long time, DateTimeOffset now) => now.ToUnixTimeSeconds() - time > (long)GiveUpAfter.TotalSeconds;
}

/// <summary>One remembered kill. Settings.Shots holds these between the scan and the upload.</summary>
public sealed class ShotState
{
    public const string PendingStatus = "pending";

    /// <summary>"npc" (the default) or "object".</summary>
    public string K { get; set; } = "npc";
    public long? Id { get; set; }
    public string? N { get; set; }
    public long T { get; set; }
    public long? M { get; set; }
    public double? X { get; set; }
    public double? Y { get; set; }
    public string? Addon { get; set; }
    public string Status { get; set; } = PendingStatus;
    public string? File { get; set; }

    [System.Text.Json.Serialization.JsonIgnore]
    public bool Pending => Status == PendingStatus;

    /// <summary>Forgets what the file was written about once there is nothing left to find.</summary>
    public void Finish(string status, string? fileName)
    {
        Status = status;
        File = fileName;
        // Status and file name stay so the code is still known as handled; the identity fields are
        // dropped once they are no longer needed.
        N = null; Id = null; M = null; X = null; Y = null; Addon = null;
    }

    /// <summary>What the upload needs about this kill, as JSON.</summary>
    public string MetaJson(string code, string sha)
    {
        using var stream = new MemoryStream();
        using (var w = new Utf8JsonWriter(stream))
        {
            w.WriteStartObject();
            w.WriteString("k", K);
            if (Id is { } id) w.WriteNumber("id", id);
            w.WriteString("n", N ?? "");
            w.WriteNumber("t", T);
            if (M is { } m) w.WriteNumber("m", m);
            // Non-finite coordinates are left out, since the JSON writer cannot write them; finite
            // ones are rounded to two decimals.
            if (X is { } x && double.IsFinite(x)) w.WriteNumber("x", Math.Round(x, 2));
            if (Y is { } y && double.IsFinite(y)) w.WriteNumber("y", Math.Round(y, 2));
            w.WriteString("c", code);
            w.WriteString("addon", Addon ?? "");
            w.WriteString("sha", sha);
            w.WriteEndObject();
        }
        return System.Text.Encoding.UTF8.GetString(stream.ToArray());
    }
}

/// <summary>Turns screenshots into uploadable pictures and keeps the list of remembered shots.</summary>
public static class Shots
{
    public const int MaxWidth = 1600;
    public const int Quality = 82;
    /// <summary>Screen shots are small; this refuses a JPEG converter fed a memory dump.</summary>
    public const long MaxSourceBytes = 48L * 1024 * 1024;
    /// <summary>Outcomes kept once their screenshot is resolved; pending rows are never
    /// pruned away, so the list is bounded by max(this, rows still awaiting a file).</summary>
    public const int MaxRemembered = 300;
    private static readonly int[] Qualities = [Quality, 70, 55];

    /// <summary>Remembers any new shot records as pending rows.</summary>
    public static int Queue(Settings settings, IEnumerable<ShotRecord>? records, string? addonVersion)
    {
        if (records == null) return 0;
        var added = 0;
        foreach (var r in records)
        {
            // An existing row wins, so a record read again never resets a finished row to pending.
            if (settings.Shots.ContainsKey(r.Code)) continue;
            settings.Shots[r.Code] = new ShotState { K = r.Kind, Id = r.Id, N = r.Name, T = r.Time, M = r.Map, X = r.X, Y = r.Y, Addon = addonVersion };
            added++;
        }
        // Pruning runs only when something was added, since only then can the count have risen.
        if (added > 0) Prune(settings);
        return added;
    }

    /// <summary>Drops the oldest resolved rows once enough have accumulated, so the list
    /// does not grow with every kill made by a character that never finds its screenshot.</summary>
    public static void Prune(Settings settings)
    {
        var excess = settings.Shots.Count - MaxRemembered;
        if (excess <= 0) return;
        // Only resolved rows are removed, oldest time first; if fewer resolved rows exist than the
        // excess, the list stays above the limit.
        foreach (var p in settings.Shots.Where(p => !p.Value.Pending).OrderBy(p => p.Value.T).Take(excess).Select(p => p.Key).ToList())
            settings.Shots.Remove(p);
    }

    /// <summary>Reads and hashes the screenshot, then re-encodes it at falling quality until
    /// it fits; Jpeg is null when no attempt does.</summary>
    public static Prepared Prepare(string path, IShotEncoder encoder)
    {
        var source = SafeFs.ReadAllBytes(path, MaxSourceBytes);
        // The hash is of the original file bytes, not the re-encoded JPEG.
        var sha = ApiClient.Sha256Hex(source);
        // Qualities fall 82, 70, 55; the first result of at most 1,500,000 bytes is kept.
        foreach (var q in Qualities)
        {
            var jpeg = encoder.Encode(source, MaxWidth, q);
            // A null from the encoder means it cannot encode this source, so lower qualities are
            // not tried.
            if (jpeg == null) break;
            if (jpeg.Length <= ApiClient.MaxShotBytes)
                return new Prepared(sha, source.Length, jpeg);
        }
        return new Prepared(sha, source.Length, null);
    }

    /// <summary>Runs the work on a background thread at the lowest priority.</summary>
    public static Task<T> RunLowPriority<T>(Func<T> work)
    {
        // Continuations run asynchronously so awaiting code does not resume on this
        // lowest-priority thread.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try { tcs.SetResult(work()); }
            catch (Exception e) { tcs.SetException(e); }
        })
        { IsBackground = true, Priority = ThreadPriority.Lowest, Name = "scout-shot" };
        thread.Start();
        return tcs.Task;
    }

    public sealed record Prepared(string Sha, long SourceBytes, byte[]? Jpeg);
}
