using System.Globalization;

namespace ForeverScout.Core;

/// <summary>Parses Auctioneer's Stat-Simple daily statistics into normalized observations.
///
/// Each realm carries a `dailypush` stamp; shifted back by <see cref="PushTime"/>, it must fall on
/// the same local day as the file's last write, otherwise that realm is skipped.</summary>
public sealed class AuctioneerReader : IAuctionReader
{
    public string Source => "auctioneer";
    public string FileName => "Auc-Stat-Simple.lua";
    /// <summary>
    /// 57,600 seconds is 16 hours, subtracted from dailypush before that time is placed on a
    /// calendar day.
    /// </summary>
    public const long PushTime = 57_600;

    public AuctionReadResult Read(byte[] bytes, DateTime lastWriteUtc, TimeZoneInfo tz)
    {
        Dictionary<string, object?> globals;
        try { globals = LuaParser.ParseGlobals(bytes); }
        catch (LuaParseException) { return new(false, [], "incomplete"); }

        if (!globals.TryGetValue("AucAdvancedStatSimpleData", out var saved) || saved is not LuaTable root)
            return new(true, [], "no-price-database");
        if (root.Num("Version") != 3)
            return new(true, [], "unknown-version");
        if (root.Table("RealmData") is not { } data)
            return new(true, [], "no-price-database");

        var rows = new List<AuctionRow>();
        string? problem = null;
        // The last write time is forced to UTC kind, since ConvertTimeFromUtc rejects a Local
        // kind.
        var written = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(lastWriteUtc, DateTimeKind.Utc), tz);
        var realms = 0;
        foreach (var r in data.Pairs)
        {
            if (r.Key is not string key || r.Value is not LuaTable realmData) continue;
            // Uses the same realm and item caps as the other reader.
            if (++realms > AuctionatorReader.MaxRealms) break;

            // Split at the last underscore: realm before it, faction after.
            var cut = key.LastIndexOf('_');
            // A key with no underscore, or one starting with it, has no realm part.
            if (cut <= 0) continue;
            var realm = AuctionData.CompactRealm(key[..cut]);
            var faction = AuctionData.Faction(key[(cut + 1)..]);
            if (realm is null || faction is null) continue;

            if (realmData.Num("dailypush") is not { } dailyPush) continue;
            var daily = realmData.Table("daily");
            // Realms with no daily entries are skipped without setting a window problem.
            if (daily is not { Count: > 0 }) continue;

            // 253,402,300,799 seconds after the Unix epoch is the last moment DateTime can hold.
            var shifted = dailyPush - PushTime;
            // Out-of-range stamps would make AddSeconds throw; they are recorded as a window
            // problem rather than failing the file.
            if (!double.IsFinite(shifted) || shifted < 0 || shifted > 253_402_300_799d)
            {
                problem = "auctioneer-window";
                continue;
            }

            DateOnly day;
            {
                var displayed = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UnixEpoch.AddSeconds(shifted), tz);
                // The stamp must be on the write's local date and not more than an hour after it.
                if (displayed > written.AddHours(1) || displayed.Date != written.Date)
                {
                    problem = "auctioneer-window";   // a different day: wrong account or game date
                    continue;
                }
                // Every row in this realm is dated by the file's write date, not the stamp.
                day = DateOnly.FromDateTime(written);
            }

            var items = 0;
            foreach (var e in daily.Pairs)
            {
                if (AuctionData.ItemId(e.Key) is not { } id) continue;
                // One or more packed listings, underscore-joined. A corrupt value is this item's problem alone.
                if (e.Value is not string packed) continue;
                if (++items > AuctionatorReader.MaxItemsPerRealm) break;
                if (BaseMinBuyout(packed) is not { } price) continue;
                rows.Add(new AuctionRow(id, realm, faction, day, price, null));
            }
        }
        // A window reason is reported only when no realm produced a row.
        return new(true, rows, rows.Count == 0 ? problem : null);
    }

    /// <summary>The buyout of the first base-level (priceLevel 0) listing in the packed daily value,
    /// or null when there is none or it can't be read.</summary>
    public static long? BaseMinBuyout(string packed)
    {
        foreach (var r in packed.Split('_'))
        {
            var at = r.IndexOf('@');
            // Only listings whose level prefix is exactly "0" count.
            if (at < 0 || r[..at] != "0") continue;
            var f = r[(at + 1)..].Split(';');
            // The first base listing decides; if it has fewer than three fields, null is returned
            // without trying later ones.
            if (f.Length < 3) return null;
            // A fractional buyout rounds up through PositiveInt.
            return double.TryParse(f[2], NumberStyles.Float,
                                   CultureInfo.InvariantCulture, out var d)
                ? AuctionData.PositiveInt(d, AuctionData.MaxPrice)
                : null;
        }
        return null;
    }
}
