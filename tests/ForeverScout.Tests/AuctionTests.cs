/*
 * Tests for reading auction prices from two add-ons' saved variables and turning them into upload
 * payloads. Builders write an Auctionator price database, with entries as plain Lua tables or as
 * CBOR blobs inside Lua strings, and an Auctioneer file whose push time is relative to the file's
 * write time. The tests cover file discovery and payload output, Auctioneer's write-day window,
 * Auctionator's version and cut-off checks, realm key splitting and the row selection window. The
 * Process collection is used because the tests change process-wide SafeFs settings.
 */
using System.Globalization;
using System.Text;
using ForeverScout.Core;

namespace ForeverScout.Tests;

[Collection("Process")]
public class AuctionTests
{
    /// <summary>
    /// A fixed day, so D (the reader's day number for it) and every date in the expected output
    /// stay stable.
    /// </summary>
    private static readonly DateOnly Today = new(2025, 3, 10);
    private static readonly int D = AuctionatorReader.DayNumber(Today);

    /// <summary>The CBOR subset Auctionator writes: unsigned ints, text and maps.</summary>
    private static byte[] Cbor(object v)
    {
        var o = new List<byte>();
        // The major type goes in the top three bits; values under 24 fit in the low bits, 25 marks
        // a 2-byte value and 26 a 4-byte one. Example: text of 5 bytes gives 3 << 5 | 5 = 0x65.
        void Head(int major, long n)
        {
            if (n < 24) o.Add((byte)(major << 5 | (int)n));
            else if (n < 65536) o.AddRange([(byte)(major << 5 | 25), (byte)(n >> 8), (byte)n]);
            else o.AddRange([(byte)(major << 5 | 26), (byte)(n >> 24), (byte)(n >> 16), (byte)(n >> 8), (byte)n]);
        }
        // Ints are major type 0, text is type 3 headed by its UTF-8 byte count, and maps are type
        // 5 followed by each key then its value; any other type adds nothing.
        void Item(object x)
        {
            switch (x)
            {
                case int i: Head(0, i); break;
                case string s: Head(3, Encoding.UTF8.GetByteCount(s)); o.AddRange(Encoding.UTF8.GetBytes(s)); break;
                case Dictionary<object, object> m: Head(5, m.Count); foreach (var kv in m) { Item(kv.Key); Item(kv.Value); } break;
            }
        }
        Item(v);
        return o.ToArray();
    }

    /// <summary>Bytes as a quoted Lua string: printable ASCII as is, everything else as \ddd.</summary>
    private static string LuaBytes(byte[] b)
        => "\"" + string.Concat(b.Select(x => x is >= 0x20 and < 0x7F && x != '"' && x != '\\' ? ((char)x).ToString() : "\\" + x.ToString("000"))) + "\"";

    /// <summary>
    /// Wraps realm entries in the price database table together with its __dbversion.
    /// </summary>
    private static string Auctionator(int version, string realms)
        => $"AUCTIONATOR_PRICE_DATABASE = {{\n  [\"__dbversion\"] = {version},\n{realms}}}\n";

    /// <summary>
    /// One realm's dailypush is the push time in Unix seconds plus AuctioneerReader.PushTime,
    /// followed by its daily price entries.
    /// </summary>
    private static string Auctioneer(DateTime pushUtc)
        => "AucAdvancedStatSimpleData = { Version = 3, RealmData = { [\"Argent Dawn_Horde\"] = { dailypush = "
           + (new DateTimeOffset(pushUtc).ToUnixTimeSeconds() + AuctioneerReader.PushTime)
           + ", daily = { [\"2589\"] = \"1@1;2;900_0@1;2;150.2\", [2592] = \"0@1;2\" } } } }\n";

    [Fact]
    public void PricesFromBothAddonsBecomeOnePayloadEach()
    {
        using var tmp = new TempDir();
        SafeFs.UseAppDataDir(tmp.Dir("app"));
        var game = tmp.UseGame();
        // Auction files are only found while this is on; the finally block turns it off again.
        SafeFs.AuctionFilesAllowed = true;
        // One item entry with price 70000 (l) and count 2 (a), both on the day before Today.
        var entry = new Dictionary<object, object> { ["l"] = new Dictionary<object, object> { [D - 1] = 70_000 }, ["a"] = new Dictionary<object, object> { [D - 1] = 2 } };
        var realm = new Dictionary<object, object> { ["2592"] = entry };
        tmp.Write("_forever_/WTF/Account/ACC/SavedVariables/Auctionator.lua", Auctionator(8,
            $"  [\"Argent Dawn Horde\"] = {{\n    [2589] = {{ [\"h\"] = {{ [{D}] = 130, [{D - 40}] = 1 }}, [\"l\"] = {{ [{D}] = 120 }}, [\"a\"] = {{ [{D}] = 3.0 }} }},\n"
            + $"    [2592] = {LuaBytes(Cbor(entry))},\n  }},\n  [\"Golemagg Alliance\"] = {LuaBytes(Cbor(realm))},\n"));
        var written = new DateTime(2025, 3, 10, 20, 0, 0, DateTimeKind.Utc);
        // The file is stamped as written at 20:00 UTC, two hours after its push.
        File.SetLastWriteTimeUtc(tmp.Write("_forever_/WTF/Account/ACC/SavedVariables/Auc-Stat-Simple.lua", Auctioneer(written.AddHours(-2))), written);

        try
        {
            // Each found file is read by its own reader, filtered for Today with no watermark, and
            // turned into one payload.
            var payloads = WowLocator.AuctionFiles(game).Select(f =>
            {
                var read = f.Reader.Read(File.ReadAllBytes(f.Path), File.GetLastWriteTimeUtc(f.Path), TimeZoneInfo.Utc);
                Assert.True(read.Complete);
                return Encoding.UTF8.GetString(AuctionData.Payload(f.Reader.Source, AuctionData.Select(read.Rows, null, Today)));
            }).ToList();

            // Item 2589 takes price 120 from l and count 3 from a, not 130 from h, and its entry
            // from 40 days back is dropped. The list order shows that the Auctionator payload
            // comes first.
            Assert.Equal([
                "{\"v\":1,\"source\":\"auctionator\",\"rows\":[[2592,\"argentdawn\",\"horde\",\"2025-03-09\",70000,2],"
                + "[2592,\"golemagg\",\"alliance\",\"2025-03-09\",70000,2],[2589,\"argentdawn\",\"horde\",\"2025-03-10\",120,3]]}",
                "{\"v\":1,\"source\":\"auctioneer\",\"rows\":[[2589,\"argentdawn\",\"horde\",\"2025-03-10\",151,null]]}"], payloads);
        }
        finally { SafeFs.AuctionFilesAllowed = false; SafeFs.SetGameDir(null); }
    }

    [Theory]
    [InlineData(-2, null)]        // pushed two hours before the write: today's prices
    [InlineData(-21, "auctioneer-window")] // the day before the write
    [InlineData(2, "auctioneer-window")]   // more than an hour after the write
    public void AuctioneerReadsOnlyARealmPushedOnTheWriteDay(int pushHours, string? problem)
    {
        // The push is placed relative to a write at 20:00 UTC.
        var written = new DateTime(2025, 3, 10, 20, 0, 0, DateTimeKind.Utc);
        var read = new AuctioneerReader().Read(Encoding.UTF8.GetBytes(Auctioneer(written.AddHours(pushHours))), written, TimeZoneInfo.Utc);
        // Outside the window the file still reads as complete but yields no rows.
        Assert.Equal((true, problem, problem is null ? 1 : 0), (read.Complete, read.Problem, read.Rows.Count));
    }

    [Fact]
    public void AuctionatorRefusesCutOffAndUnknownFiles()
    {
        // A realm key with no faction word gets faction "all".
        var whole = Auctionator(8, $"  [\"Golemagg\"] = {{ [2589] = {{ [\"l\"] = {{ [{D}] = 5 }} }} }},\n");
        var ok = new AuctionatorReader().Read(Encoding.UTF8.GetBytes(whole), DateTime.UtcNow, TimeZoneInfo.Utc);
        Assert.Equal(new AuctionRow(2589, "golemagg", "all", Today, 5, null), Assert.Single(ok.Rows));

        // Dropping the last 8 characters removes the closing braces, so the read is refused as
        // incomplete.
        var cut = new AuctionatorReader().Read(Encoding.UTF8.GetBytes(whole[..^8]), DateTime.UtcNow, TimeZoneInfo.Utc);
        Assert.Equal((false, "incomplete"), (cut.Complete, cut.Problem));
        // Version 5 is unknown: the file parses whole but gives no result.
        var old = new AuctionatorReader().Read(Encoding.UTF8.GetBytes(Auctionator(5, "")), DateTime.UtcNow, TimeZoneInfo.Utc);
        Assert.Equal((true, "unknown-version"), (old.Complete, old.Problem));
        // A damaged blob costs its own realm only.
        var bad = Auctionator(7, $"  [\"Golemagg Horde\"] = \"\\255\\001\",\n  [\"Mograine Horde\"] = {LuaBytes(Cbor(new Dictionary<object, object> { [2589] = new Dictionary<object, object> { ["h"] = new Dictionary<object, object> { [D] = 9 } } }))},\n");
        // Only the intact Mograine blob yields a row, and its price is taken from h.
        Assert.Equal("mograine", Assert.Single(new AuctionatorReader().Read(Encoding.UTF8.GetBytes(bad), DateTime.UtcNow, TimeZoneInfo.Utc).Rows).Realm);
    }

    /// <summary>
    /// Realm names are lowercased with spaces, apostrophes and hyphens removed, and a trailing
    /// faction word is split off in any letter case. A control character gives a null realm. A lone
    /// faction word after a space stays as the realm name, with faction "all".
    /// </summary>
    [Theory]
    [InlineData("Sulfuras Hand of Ragnaros Alliance", "sulfurashandofragnaros", "alliance")]
    [InlineData("Lightning's Blade", "lightningsblade", "all")]
    [InlineData("Zul-Jin HORDE", "zuljin", "horde")]
    [InlineData("Bad\u0001Realm Neutral", null, "neutral")]
    [InlineData(" Horde", "horde", "all")]
    public void RealmKeysSplitIntoRealmAndFaction(string key, string? realm, string faction)
        => Assert.Equal((realm, faction), AuctionatorReader.SplitRealm(key));

    [Fact]
    public void SelectKeepsTheWindowAfterTheWatermarkAndTheCheapestDuplicate()
    {
        // A row for item 1 by default, dated daysAgo before Today; negative values are future
        // dates.
        AuctionRow Row(int daysAgo, long price, int id = 1) => new(id, "Golemagg", "horde", Today.AddDays(-daysAgo), price, null);
        // Three rows share day 5 at prices 9, 8 and 10.
        var rows = new[] { Row(31, 1), Row(30, 2), Row(5, 9), Row(5, 8), Row(5, 10), Row(0, 3, 2), Row(-1, 4), Row(-2, 5) };

        // Kept: from 30 days back through one day ahead, so the rows 31 days back and two days
        // ahead drop, and day 5 keeps only its cheapest price, 8.
        Assert.Equal([Row(30, 2), Row(5, 8), Row(0, 3, 2), Row(-1, 4)], AuctionData.Select(rows, null, Today));
        // With Today as the watermark, only rows on or after Today remain.
        Assert.Equal([Row(0, 3, 2), Row(-1, 4)], AuctionData.Select(rows, Today, Today));
        // A watermark older than the window does not widen it.
        Assert.Equal(4, AuctionData.Select(rows, Today.AddDays(-60), Today).Count);
    }
}
