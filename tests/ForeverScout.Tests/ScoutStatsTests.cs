/*
 * Tests ScoutStats and LuaParser on saved-variables text written into a temporary game folder.
 * AddFile parses the file, reads seq and locale, and counts the entries of each data kind, how
 * many are not past the uploaded watermark, and the byte size of each kind's table text. A parse
 * failure becomes an error code in Errors instead of an exception. The LuaParser tests cover
 * escapes, long strings and comments, table keys, error reasons with line numbers, and the nesting
 * limit.
 */
using System.Text;
using ForeverScout.Core;

namespace ForeverScout.Tests;

[Collection("Process")]
public sealed class ScoutStatsTests : IDisposable
{
    readonly TempDir _tmp = new();
    readonly string _file;

    public ScoutStatsTests()
    {
        _tmp.Dir("WTF/Account/ACC/SavedVariables");
        _file = _tmp["WTF/Account/ACC/SavedVariables/ForeverScout.lua"];
        SafeFs.UseAppDataDir(_tmp["app"]);
        // The temporary root itself is set as the game folder, so SafeFs allows reading the saved
        // file.
        SafeFs.SetGameDir(_tmp.Path);
    }

    public void Dispose()
    {
        SafeFs.SetGameDir(null);
        _tmp.Dispose();
    }

    /// <summary>
    /// Two NPC entries and a string key junk; the expected count of 2 shows that the non-numeric
    /// key is skipped. The byte count is taken over exactly this text, including its multibyte
    /// letters.
    /// </summary>
    const string Npcs = "{\n\t\t[448] = { [\"q\"] = 3, [\"n\"] = \"Höggër\" },\n\t\t[449] = { [\"q\"] = 10 },\n\t\t[\"junk\"] = 5,\n\t}";
    /// <summary>
    /// OtherDB after the table shows that other globals in the same file are tolerated.
    /// </summary>
    static readonly string Save = "ForeverScoutDB = {\n\t[\"seq\"] = 12,\n\t[\"locale\"] = \"enUS\",\n\t[\"npcs\"] = " + Npcs + ",\n"
        + "\t[\"quests\"] = {\n\t\t[1] = { [\"spots\"] = { { [\"q\"] = 2 }, { [\"q\"] = 15 } } },\n\t},\n}\nOtherDB = { 1, 2 }\n";

    [Fact]
    public void AddFileCountsEachKindWithUploadedAndBytes()
    {
        File.WriteAllText(_file, Save);
        var stats = new ScoutStats();
        // With watermark 9, NPC 448 (q 3) counts as uploaded and 449 (q 10) does not, giving
        // Uploaded 1.
        stats.AddFile(_file, uploadedSeq: 9);

        Assert.Empty(stats.Errors);
        Assert.Equal((12L, "enUS"), (stats.MaxSeq, stats.Locale));
        Assert.Equal(new KindStats(DataKind.Npcs, 2, Encoding.UTF8.GetByteCount(Npcs), 1), stats[DataKind.Npcs]);
        // The quest's newest spot (15) is past the watermark.
        Assert.Equal((1, 0), (stats[DataKind.Quests].Count, stats[DataKind.Quests].Uploaded));
    }

    [Fact]
    public void CutOffFileIsAParseError()
    {
        // The text is cut just before the quests key, so it ends inside the outer table, on its
        // ninth line.
        File.WriteAllText(_file, Save[..Save.IndexOf("[\"quests\"]")]);
        var stats = new ScoutStats();
        stats.AddFile(_file, 9);
        // The error takes the form lua-parse:line:reason, and a failed file adds no kind.
        Assert.Equal(["lua-parse:9:unexpected-end"], stats.Errors);
        Assert.Empty(stats.ByKind);
    }

    [Fact]
    public void LuaValuesReadAsLuaReadsThem()
    {
        // In string A, \065 is a decimal escape giving A, and a backslash before a line break
        // keeps the line break. B is a level-2 long string, so ]] inside it does not end it.
        var g = LuaParser.ParseGlobals(Encoding.UTF8.GetBytes(
            "A = 'tab\\tq\\\"\\065\\\nx' -- comment\nB = [==[\nline]]one]==]\n--[[ long\ncomment ]] "
            + "C = { 1, nil, 3; [3.0] = \"three\", x = -0x10, [-2] = 1.5e2, ['k'] = true, [[lit]], }\nD = nil"));

        Assert.Equal("tab\tq\"A\nx", g["A"]);
        Assert.Equal("line]]one", g["B"]);
        var c = (LuaTable)g["C"]!;
        // The [3.0] key lands on list slot 3, so the nil element takes slot 2 without being stored
        // and [[lit]] becomes slot 4.
        Assert.Equal([1L, null, "three", -16L, 150.0, true, "lit"], new[] { c[1], c[2], c[3.0], c["x"], c[-2], c["k"], c[4] });
        // Six stored entries: slots 1, 3 and 4, plus x, -2 and k; the nil is not stored.
        Assert.Equal(6, c.Count);
        // A global set to nil stays as a key with a null value, unlike a nil element inside a
        // table.
        Assert.True(g.ContainsKey("D") && g["D"] is null);
    }

    [Fact]
    public void RawKeepsEachByteWhereUtf8Decodes()
    {
        var bytes = Encoding.UTF8.GetBytes("S = \"é\\195\\169\"");
        // ParseGlobals decodes UTF-8, so the literal é and the escaped bytes 195 169 both give é;
        // the raw parse maps each byte to one char, so each é becomes two chars.
        Assert.Equal("éé", LuaParser.ParseGlobals(bytes)["S"]);
        Assert.Equal("\u00c3\u00a9\u00c3\u00a9", LuaParser.ParseGlobalsRaw(bytes)["S"]);
    }

    [Theory]
    [InlineData("A = {\n1,\n", "unexpected-end", 3)]
    [InlineData("A = \"abc\nB = 1", "unfinished-string", 1)]
    [InlineData("A = [[abc", "unfinished-long-string", 1)]
    [InlineData("\nA = 12ab", "bad-number", 2)]
    [InlineData("A = { [nil] = 1 }", "nil-key", 1)]
    [InlineData("A = 1 B 2", "expected-=", 1)]
    public void MalformedFileThrowsWithLine(string text, string reason, int line)
    {
        var e = Assert.Throws<LuaParseException>(() => LuaParser.ParseGlobals(Encoding.UTF8.GetBytes(text)));
        Assert.Equal((reason, line), (e.Reason, e.Line));
    }

    [Fact]
    public void DeepNestingIsRefused()
        => Assert.Equal("too-deep", Assert.Throws<LuaParseException>(
            () => LuaParser.ParseGlobals(Encoding.ASCII.GetBytes("A = " + new string('{', 5000)))).Reason);
}
