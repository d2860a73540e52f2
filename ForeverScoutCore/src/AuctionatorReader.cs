using System.Globalization;
using System.Text;

namespace ForeverScout.Core;

/// <summary>Parses the Auctionator price database into normalized observations.
///
/// Entries may be Lua tables or CBOR blobs nested inside Lua strings, so every level is bounded,
/// and a malformed inner blob costs that item rather than the whole upload.</summary>
public sealed class AuctionatorReader : IAuctionReader
{
    /// <summary>
    /// Realm and item caps bound the work and memory a very large or crafted save file can cause.
    /// </summary>
    public const int MaxRealms = 32;
    public const int MaxItemsPerRealm = 200_000;

    public string Source => "auctionator";
    public string FileName => "Auctionator.lua";

    public AuctionReadResult Read(byte[] bytes, DateTime lastWriteUtc, TimeZoneInfo tz)
    {
        Dictionary<string, object?> globals;
        // A parse failure most likely means the game was writing the file, so the whole read is
        // reported incomplete.
        try { globals = LuaParser.ParseGlobalsRaw(bytes); }
        catch (LuaParseException) { return new(false, [], "incomplete"); }

        if (!globals.TryGetValue("AUCTIONATOR_PRICE_DATABASE", out var database)
            || database is not LuaTable root)
            return new(true, [], "no-price-database");

        // Any other format version yields no rows but counts as a complete read, so it is not
        // retried as a half-written file.
        var version = root.Int("__dbversion");
        if (version is not (6 or 7 or 8))
            return new(true, [], "unknown-version");   // an addon format we don't know - not this user's problem

        var rows = new List<AuctionRow>();
        var realms = 0;
        foreach (var kv in root.Pairs)
        {
            if (kv.Key is not string key || key == "__dbversion") continue;
            // The count includes realms later dropped for an unreadable name, so at most 32 keys
            // are examined.
            if (++realms > MaxRealms) break;
            // Keys are turned back into UTF-8 before splitting so a non-ASCII realm name compacts
            // correctly.
            var (realm, faction) = SplitRealm(Utf8(key));
            if (realm is null) continue;

            var blob = kv.Value switch
            {
                LuaTable t => t,
                string raw => DecodeCbor(raw),
                _ => null,
            };
            // An unreadable blob skips this realm only.
            if (blob is null) continue;

            var items = 0;
            foreach (var e in blob.Pairs)
            {
                if (AuctionData.ItemId(e.Key) is not { } id) continue;
                // Only keys that are valid item ids count toward the per-realm cap.
                if (++items > MaxItemsPerRealm) break;
                var entry = e.Value switch
                {
                    LuaTable t => t,
                    string raw => DecodeCbor(raw),
                    _ => null,
                };
                if (entry is not null)
                    AddEntry(rows, id, realm, faction!, entry);
            }
        }
        return new(true, rows);
    }

    /// <summary>The server key is `Sulfuras Hand of Ragnaros Alliance` - the faction is the last
    /// word, and realm names themselves contain spaces ("Lightning's Blade"). `all` when the
    /// key doesn't say.</summary>
    public static (string? Realm, string? Faction) SplitRealm(string key)
    {
        var i = key.LastIndexOf(' ');
        // i > 0 keeps a key beginning with a space from producing an empty realm.
        if (i > 0 && AuctionData.Faction(key[(i + 1)..]) is { } f)
            return (AuctionData.CompactRealm(key[..i]), f);
        // With no recognised faction word, the whole key is the realm and the faction is "all".
        return (AuctionData.CompactRealm(key), "all");
    }

    private static void AddEntry(List<AuctionRow> rows, int id, string realm,
        string faction, LuaTable e)
    {
        var h = Days(e.Table("h"));    // highest observed, per day offset
        var l = Days(e.Table("l"));    // lowest observed
        var c = Days(e.Table("a"));    // quantity
        // A day can have one without the other.
        foreach (var day in h.Keys.Union(l.Keys))
        {
            // The lowest observed price when there is one, otherwise the highest.
            var price = AuctionData.PositiveInt(l.GetValueOrDefault(day), AuctionData.MaxPrice)
                        ?? AuctionData.PositiveInt(h.GetValueOrDefault(day), AuctionData.MaxPrice);
            // A day with neither a usable low nor high price gives no row.
            if (price is not { } minPrice) continue;
            int? qty;
            // A quantity missing or outside 0..MaxQty becomes null, not zero, and does not drop
            // the row.
            switch (c.GetValueOrDefault(day))
            {
                case long g when g is >= 0 and <= AuctionData.MaxQty:
                    qty = (int)g;
                    break;
                case double d when d is >= 0 and <= AuctionData.MaxQty:
                    // Lua makes every number a double, so "a" usually arrives as 3.0.
                    qty = (int)d;
                    break;
                default:
                    qty = null;
                    break;
            }
            // Day offsets are at most 30,000, so adding them to Day0 stays well inside the
            // DateOnly range.
            rows.Add(new AuctionRow(id, realm, faction, Day0.AddDays(day), minPrice, qty));
        }
    }

    private static Dictionary<int, object?> Days(LuaTable? t)
    {
        var days = new Dictionary<int, object?>();
        if (t is null) return days;
        // Day keys are capped, so a crafted file can't make these transient dictionaries large.
        foreach (var kv in t.Pairs)
        {
            int? key = kv.Key switch
            {
                long g when g is >= 0 and <= 30_000 => (int)g,
                string s when s.Length is > 0 and <= 5 && s.All(char.IsAsciiDigit)
                    => int.Parse(s, CultureInfo.InvariantCulture),
                _ => null,
            };
            // Repeats the cap, since a string key of up to five digits can reach 99,999.
            if (key is { } day && day <= 30_000)
                days[day] = kv.Value;
        }
        return days;
    }

    // Day keys are integer day offsets measured from here.
    public static readonly DateOnly Day0 = new(2020, 1, 1);

    /// <summary>
    /// Inverse of Day0.AddDays, for converting a date back into the file's day offset.
    /// </summary>
    public static int DayNumber(DateOnly day) => day.DayNumber - Day0.DayNumber;

    /// <summary>Returns null for a blob this can't read.</summary>
    private static LuaTable? DecodeCbor(string raw)
    {
        // Latin-1 maps each char 0-255 back to one byte, recovering the raw bytes held in the Lua
        // string.
        try { return Cbor.Decode(Encoding.Latin1.GetBytes(raw)) as LuaTable; }
        catch (CborException) { return null; }
        catch (ArgumentException) { return null; }
    }

    /// <summary>Lua strings are byte strings; realm names are UTF-8. Decoding here keeps a realm
    /// with a non-ASCII character from arriving mangled.</summary>
    private static string Utf8(string raw)
    {
        // ASCII input converts to identical UTF-8 bytes, and real names are nearly always ASCII.
        foreach (var c in raw) if (c > 127) return Encoding.UTF8.GetString(Encoding.Latin1.GetBytes(raw));
        // Pure ASCII is returned unchanged, skipping two conversions.
        return raw;
    }
}
