/*
 * Aggregates per-kind entry counts, section byte sizes and uploaded counts from parsed Lua save
 * files. AddFile parses a file's globals and passes the ForeverScoutDB table to Add, which walks
 * every section in Sections and merges the result into ByKind. Parse, IO and access failures
 * become short codes in Errors instead of exceptions. Locale, build and addon version come from
 * the first file that supplies them, and MaxSeq keeps the highest seq seen.
 */
namespace ForeverScout.Core;

/// <summary>Per-kind counters for the "Data on this character" stats.</summary>
public sealed record KindStats(DataKind Kind, int Count, long Bytes, int Uploaded);

public sealed class ScoutStats
{
    public static readonly (DataKind Kind, string Section)[] Sections =
    {
        (DataKind.Npcs, "npcs"), (DataKind.Objects, "objects"), (DataKind.Quests, "quests"),
        (DataKind.Trainers, "trainers"), (DataKind.Vendors, "vendors"), (DataKind.Loot, "loot"),
    };

    public long MaxSeq { get; private set; }
    public string? Locale { get; private set; }
    public string? Build { get; private set; }
    public string? AddonVersion { get; private set; }
    public Dictionary<DataKind, KindStats> ByKind { get; } = new();
    public List<string> Errors { get; } = new();

    /// <summary>
    /// An absent kind yields an all-zero record without being stored.
    /// </summary>
    public KindStats this[DataKind k] => ByKind.TryGetValue(k, out var s) ? s : new KindStats(k, 0, 0, 0);

    public void Add(LuaTable db, long uploadedSeq)
    {
        // ??= keeps the first non-null value across repeated Add calls.
        Locale ??= db.Str("locale"); Build ??= db.Str("build"); AddonVersion ??= db.Str("addon");
        MaxSeq = Math.Max(MaxSeq, db.Int("seq") ?? 0);
        foreach (var (kind, section) in Sections)
        {
            var tbl = db.Table(section);
            if (tbl == null) continue;
            int count = 0, uploaded = 0;
            foreach (var (_, v) in tbl.Pairs)
            {
                if (v is not LuaTable entry) continue;
                count++;
                // With uploadedSeq of 0 or less nothing counts as uploaded. Otherwise the entry's
                // highest q decides: entry q 5 with a spot q 9 gives 9, so it counts only when
                // uploadedSeq is at least 9.
                if (uploadedSeq > 0 && EntrySeq(entry) is { } s && s <= uploadedSeq) uploaded++;
            }
            // Bytes come from the source length recorded for the section, or 0 when none was
            // recorded.
            int bytes = db.SourceLength.TryGetValue(section, out var l) ? l : 0;
            var cur = this[kind];
            ByKind[kind] = cur with { Count = cur.Count + count, Bytes = cur.Bytes + bytes, Uploaded = cur.Uploaded + uploaded };
        }
    }

    /// <summary>Hotfixes live under their own key in the db, so they get their own counter.</summary>
    public void AddHotfix(long bytes, bool uploaded)
    {
        var cur = this[DataKind.Hotfix];
        ByKind[DataKind.Hotfix] = cur with { Count = cur.Count + 1, Bytes = cur.Bytes + bytes, Uploaded = cur.Uploaded + (uploaded ? 1 : 0) };
    }
    public static long? EntrySeq(LuaTable entry)
    {
        // The result is the largest q among the entry and its spots, or null when none has one.
        long? max = entry.Int("q");
        if (entry.Table("spots") is { } spots)
            foreach (var sp in spots.Array())
                if (sp is LuaTable s && s.Int("q") is { } sq && (max is not { } m || sq > m))
                    max = sq;
        return max;
    }

    public void AddFile(string path, long uploadedSeq, long maxBytes = 20L << 20)
    {
        try
        {
            var st = SafeFs.Stat(path); if (st == null) return;
            // The default 20L << 20 is 20,971,520 bytes.
            if (st.Value.Length > maxBytes) { Errors.Add("file-too-large"); return; }
            var globals = LuaParser.ParseGlobals(ReadShared(path));
            // A missing or non-table ForeverScoutDB leaves the stats unchanged.
            if (globals.TryGetValue("ForeverScoutDB", out var db) && db is LuaTable tbl) Add(tbl, uploadedSeq);
        }
        catch (LuaParseException ex) { Errors.Add($"lua-parse:{ex.Line}:{ex.Reason}"); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SafeFsException)
            { Errors.Add(ex is SafeFsException ? "access-denied" : "io"); }
    }

    /// <summary>Read while WoW may have the save open. Capped well above the ~20 MB upload
    /// limit since this reports the file's real size.</summary>
    public static byte[] ReadShared(string path) => SafeFs.ReadAllBytes(path, 64L << 20);
}
