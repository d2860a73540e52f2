using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ForeverScout.Core;

/// <summary>
/// The list of NPCs that already have a picture in the guide, for the in-game map. The client
/// writes it as a Lua file into the add-on's folder about once a day, and the add-on only reads it.
///
/// The file is data only: a marker line, comment lines, a table with the build date, the count
/// and the sorted ids. Only a file in exactly that shape is read back as this client's own.
/// </summary>
public static partial class ShotListFile
{
    public const string FileName = "ShotList.lua";

    /// <summary>
    /// The most ids the list may hold. Both reading the guide's JSON and reading back an
    /// installed file refuse a list with more.
    /// </summary>
    public const int MaxIds = 50_000;
    private const int PerLine = 20;

    // The first line of every file this client writes, so a file it did not write is never taken
    // for its own.
    internal const string Marker = "-- ForeverScout: daily picture list, written by the Forever Scout client - numbers only. Do not edit.";

    public static string PathFor(GameDir dir) => Path.Combine(AddonInstaller.TargetDir(dir), FileName);

    // The date is shape-checked, so the text rendered into `built = "` + Built can only be a date
    // and never close the Lua string behind it.
    [GeneratedRegex(@"^\d{4}-\d{2}-\d{2}$")]
    private static partial Regex DateRx();

    /// <summary>
    /// Reads the guide's JSON. Shape-checked: a wrong shape gives null, and the number of ids is
    /// capped at <see cref="MaxIds"/>.
    /// </summary>
    public static Data? FromJson(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            if (!root.TryGetProperty("built", out var b) || b.ValueKind != JsonValueKind.String
                || b.GetString() is not { } built || !ValidDate(built)) return null;
            if (!root.TryGetProperty("ids", out var ids) || ids.ValueKind != JsonValueKind.Array
                || ids.GetArrayLength() > MaxIds) return null;
            var set = new SortedSet<long>();
            foreach (var i in ids.EnumerateArray())
            {
                if (i.ValueKind != JsonValueKind.Number || !i.TryGetInt64(out var n) || n <= 0 || n > 99_999_999) return null;
                set.Add(n);
            }
            return new Data(built, set.ToList());
        }
        catch (JsonException) { return null; }
    }

    private static bool ValidDate(string s) =>
        DateRx().IsMatch(s) && DateTime.TryParseExact(s, "yyyy-MM-dd",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out _);

    public static string Render(Data d)
    {
        var ids = d.Ids.Where(i => i > 0).Distinct().OrderBy(i => i).ToList();
        var sb = new StringBuilder();
        sb.Append(Marker).Append('\n');
        sb.Append("-- NPCs that already have a picture in the guide (published or awaiting review). Replaced about once a day.\n");
        sb.Append("ForeverScoutShotList = {\n");
        sb.Append("  built = \"").Append(ValidDate(d.Built) ? d.Built : "2000-01-01").Append("\",\n");
        sb.Append("  n = ").Append(ids.Count.ToString(CultureInfo.InvariantCulture)).Append(",\n");
        if (ids.Count == 0)
        {
            sb.Append("  ids = \"\",\n");
        }
        else
        {
            sb.Append("  ids = [[\n");
            for (var i = 0; i < ids.Count; i += PerLine)
            {
                sb.Append(string.Join(",", ids.Skip(i).Take(PerLine).Select(x => x.ToString(CultureInfo.InvariantCulture))));
                sb.Append(i + PerLine < ids.Count ? ",\n" : "\n");
            }
            sb.Append("]],\n");
        }
        sb.Append("}\n");
        return sb.ToString();
    }

    /// <summary>
    /// Exactly the shape <see cref="Render"/> writes: the marker, comment lines, then the table.
    /// Anything else is not treated as this client's own.
    /// </summary>
    [GeneratedRegex(@"\A-- ForeverScout: daily picture list, written by the Forever Scout client - numbers only\. Do not edit\.\r?\n(?:--(?!\[)[^\r\n]*\r?\n)*ForeverScoutShotList = \{\r?\n  built = ""(\d{4}-\d{2}-\d{2})"",\r?\n  n = (\d{1,6}),\r?\n  ids = (?:""""|\[\[\r?\n([0-9,\r\n]*)\]\]),\r?\n\}\r?\n?\z")]
    private static partial Regex OwnRx();

    [GeneratedRegex(@"built = ""(\d{4}-\d{2}-\d{2})""")]
    private static partial Regex BuiltRx();

    /// <summary>
    /// Reads back a file this client wrote. Null for anything else.
    /// </summary>
    public static Data? ParseOwn(string text)
    {
        if (string.IsNullOrEmpty(text) || text.Length > 2_000_000) return null;
        var m = OwnRx().Match(text);
        if (!m.Success || !ValidDate(m.Groups[1].Value)) return null;
        var ids = new List<long>();
        foreach (var tok in m.Groups[3].Value.Split(new[] { ',', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            if (!long.TryParse(tok, NumberStyles.None, CultureInfo.InvariantCulture, out var id) || id <= 0 || ids.Count >= MaxIds) return null;
            ids.Add(id);
        }
        return new Data(m.Groups[1].Value, ids);
    }

    /// <summary>
    /// The build date of a file with a `built = "..."` line in its first 4000 characters, for
    /// comparing rather than loading. Null when there is none or it is not a valid date.
    /// </summary>
    public static string? BuiltOf(string text)
    {
        if (string.IsNullOrEmpty(text)) return null;
        var m = BuiltRx().Match(text.Length > 4_000 ? text[..4_000] : text);
        return m.Success && ValidDate(m.Groups[1].Value) ? m.Groups[1].Value : null;
    }

    /// <summary>
    /// Reads the installed file back. Null when not there, not readable, or not what this client
    /// writes.
    /// </summary>
    public static Data? ReadInstalledOwn(GameDir dir)
    {
        try
        {
            var p = PathFor(dir);
            if (!SafeFs.FileExists(p)) return null;
            const int cap = 2_000_000;
            var text = Encoding.UTF8.GetString(SafeFs.ReadAllBytes(p, cap)).TrimStart('\uFEFF');
            return ParseOwn(text);
        }
        catch (Exception e) when (e is ScoutException or IOException or UnauthorizedAccessException) { return null; }
    }

    // How long a written list is kept before a new one is fetched.
    public static readonly TimeSpan Every = TimeSpan.FromHours(20);

    /// <summary>
    /// Whether a new copy should be fetched now: only with the add-on installed, the list not
    /// turned off and the feature on; then when none was fetched yet, the last fetch is
    /// <see cref="Every"/> old, or its stored time lies more than an hour in the future.
    /// </summary>
    public static bool Due(Settings s, bool addonInstalled, DateTime nowUtc) =>
        addonInstalled
            && s.ShotListWanted != false
            && Features.On(s, "shotlist")
            && (s.ShotListAtUtc is not { } at
                || nowUtc - at >= Every
                || at > nowUtc + TimeSpan.FromHours(1));

    /// <summary>
    /// Writes the file, but only where the add-on is installed.
    /// </summary>
    public static bool Write(GameDir dir, Data d)
    {
        try
        {
            if (AddonInstaller.InstalledVersion(dir) is null) return false;
            SafeFs.WriteAllBytes(PathFor(dir), Encoding.ASCII.GetBytes(Render(d)));
            return true;
        }
        catch (Exception e) when (e is ScoutException or IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Fetches and writes a new copy when one is due. Returns the number of ids written, or null
    /// when nothing was written.
    ///
    /// The stored time is set before the fetch, so a failing fetch is not retried at every start.
    /// </summary>
    public static async Task<int?> RefreshAsync(ApiClient api, GameDir? dir, Settings s, DateTime nowUtc, CancellationToken ct = default)
    {
        if (dir is null || !Due(s, AddonInstaller.InstalledVersion(dir) is not null, nowUtc))
            return null;
        s.ShotListAtUtc = nowUtc;
        try { s.Save(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or SafeFsException) { /* the next start tries again */ }
        Data? d;
        try { d = FromJson(await api.ShotListJsonAsync(ct)); }
        catch (ApiException ex) { UploadLog.Append("bildlista", 0, "", $"error {ex.Code}"); return null; }
        if (d is null) { UploadLog.Append("bildlista", 0, "", "error bad-response"); return null; }
        // Never replace an installed file that was built later than the fetched copy.
        try
        {
            if (BuiltOf(Encoding.UTF8.GetString(SafeFs.ReadAllBytes(PathFor(dir), 2_000_000))) is { } prev
                && string.CompareOrdinal(prev, d.Built) > 0)
                return null;
        }
        catch (Exception e) when (e is ScoutException or IOException or UnauthorizedAccessException) { }
        if (!Write(dir, d)) return null;
        UploadLog.Append("bildlista", 0, "", $"ok n={d.Ids.Count} built={d.Built}");
        return d.Ids.Count;
    }

    public sealed record Data(string Built, IReadOnlyList<long> Ids);
}
