using System.Buffers;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace ForeverScout.Core;

/// <summary>One normalized observation. A null Qty means unknown.</summary>
public sealed record AuctionRow(int ItemId, string Realm, string Faction,
    DateOnly Day, long MinPrice, int? Qty);

/// <summary>Parsed snapshot of one external file. When Complete is false the file could be mid-write
/// and none of it must be trusted.</summary>
public sealed record AuctionReadResult(bool Complete, List<AuctionRow> Rows, string? Problem = null);

/// <summary>The source boundary: resolve files and hand normalized observations to the
/// pipeline. Only the two addon formats this client supports appear here.</summary>
public static class AuctionData
{
    /// <summary>
    /// Order fixes which reader is tried first when resolving files; each reader names its own file
    /// and source tag.
    /// </summary>
    public static readonly IAuctionReader[] Readers = [new AuctionatorReader(), new AuctioneerReader()];

    /// <summary>
    /// Lower-case only, because Faction compares against these after lower-casing with the
    /// invariant culture.
    /// </summary>
    public static readonly string[] Factions = ["alliance", "horde", "neutral"];

    /// <summary>Hard bounds at the boundary: nothing that fails these reaches the server.</summary>
    public const long MaxPrice = 500_000_000;
    /// <summary>
    /// Quantities above this become unknown (null) rather than being clamped.
    /// </summary>
    public const int MaxQty = 1_000_000;
    public const int MaxItemId = 9_999_999;
    public const int MaxAgeDays = 30;
    /// <summary>
    /// Upper bound on rows per upload document; Payload itself does not enforce it.
    /// </summary>
    public const int ChunkRows = 20_000;

    /// <summary>The realm, ignoring case, internal whitespace, hyphens and apostrophes, so that rows
    /// for the same realm are counted as one.</summary>
    public static string? CompactRealm(string? raw)
    {
        // Null, empty or all-whitespace input yields null, so such a row is dropped instead of
        // keyed under an empty realm.
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var sb = new StringBuilder();
        // Composing first makes a decomposed accented letter one char, so it passes
        // IsLetterOrDigit and compares equal to its precomposed form.
        foreach (var c in raw.Normalize(NormalizationForm.FormC))
        {
            if (char.IsWhiteSpace(c) || c is '\'' or '’' or '-') continue;
            if (!char.IsLetterOrDigit(c)) return null;   // reject control chars, don't coerce them
            sb.Append(char.ToLowerInvariant(c));
        }
        // Length is counted after stripping, so "Lightning's Blade" counts 15 chars; a result over
        // 32 chars is rejected, never truncated.
        return sb.Length is >= 1 and <= 32 ? sb.ToString() : null;   // a name Blizzard can't make
    }

    /// <summary>The lower-cased faction when it is one of <see cref="Factions"/>, otherwise null.</summary>
    public static string? Faction(string? raw)
    {
        // Null stays null, and IndexOf with null finds nothing, so null input returns null.
        var f = raw?.ToLowerInvariant();
        return Array.IndexOf(Factions, f) >= 0 ? f : null;
    }

    /// <summary>A count the game itself would accept, for integer fields: 1..max.</summary>
    internal static long? PositiveInt(object? v, long max) => v switch
    {
        long g => g is >= 1 && g <= max ? g : null,
        // NaN fails distinctly, not just out-of-range
        double d => d >= 1 && d <= max && !double.IsNaN(d) ? (long)Math.Ceiling(d) : null,
        string s => long.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out var n)
                    && n is >= 1 && n <= max ? n : null,
        _ => null,
    };

    /// <summary>
    /// A string key is at most 7 digits, so int.Parse cannot overflow; "0000000" parses to 0 and is
    /// refused by the n &gt; 0 test.
    /// </summary>
    internal static int? ItemId(object? key) => key switch
    {
        long g => g is >= 1 and <= MaxItemId ? (int)g : null,
        string s when s.Length is > 0 and <= 7 && s.All(char.IsAsciiDigit)
            => int.Parse(s, NumberStyles.None, CultureInfo.InvariantCulture) is var n && n > 0 ? n : null,
        _ => null,
    };

    /// <summary>The exact bounded selection rule: rows no older than 30 days back from
    /// today, nor newer than tomorrow. When a watermark exists, anything before it is dropped.
    /// Duplicates keep the cheapest.</summary>
    public static List<AuctionRow> Select(IEnumerable<AuctionRow> rows, DateOnly? watermark, DateOnly today)
    {
        // With today 2024-03-31 the window starts 2024-03-01; a later watermark narrows it but
        // never widens it.
        var from = today.AddDays(-MaxAgeDays);
        if (watermark is { } wm && wm > from) from = wm;
        // One day of slack lets a row dated by a client whose local date is ahead of today still
        // pass.
        var to = today.AddDays(1);
        var kept = new Dictionary<(int, string, string, DateOnly), AuctionRow>();
        foreach (var r in rows)
        {
            // Both bounds are inclusive.
            if (r.Day < from || r.Day > to) continue;
            var k = (r.ItemId, r.Realm, r.Faction, r.Day);
            // Only the price decides between duplicates; on equal prices the first row seen is
            // kept, along with its Qty.
            if (!kept.TryGetValue(k, out var old) || r.MinPrice < old.MinPrice) kept[k] = r;
        }
        // A deterministic order makes the same input produce the same bytes, which keeps chunks
        // stable across retries.
        return [.. kept.Values.OrderBy(r => r.Day).ThenBy(r => r.Realm, StringComparer.Ordinal)
                              .ThenBy(r => r.Faction, StringComparer.Ordinal).ThenBy(r => r.ItemId)];
    }

    /// <summary>One bounded JSON document for one upload (format v1).</summary>
    public static byte[] Payload(string source, IReadOnlyList<AuctionRow> rows)
    {
        using var stream = new MemoryStream();
        // The writer must be disposed, which flushes it, before ToArray, or the buffer could be
        // missing its tail.
        using (var w = new Utf8JsonWriter(stream))
        {
            w.WriteStartObject();
            w.WriteNumber("v", 1);
            w.WriteString("source", source);
            w.WriteStartArray("rows");
            foreach (var r in rows)
            {
                w.WriteStartArray();
                w.WriteNumberValue(r.ItemId);
                w.WriteStringValue(r.Realm);
                w.WriteStringValue(r.Faction);
                w.WriteStringValue(r.Day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                w.WriteNumberValue(r.MinPrice);
                // Null is written explicitly so every row array keeps six positions.
                if (r.Qty is { } q) w.WriteNumberValue(q); else w.WriteNullValue();
                w.WriteEndArray();
            }
            w.WriteEndArray();
            w.WriteEndObject();
        }
        return stream.ToArray();
    }

    /// <summary>
    /// The day is taken in the user's time zone, so around midnight it can differ from the UTC
    /// date.
    /// </summary>
    public static DateOnly Today(TimeZoneInfo tz) =>
        DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, tz));
}
