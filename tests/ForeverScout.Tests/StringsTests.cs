/*
 * Tests the Strings lookup. Strings.Apply picks a language, S returns the text for a key or the
 * key itself when none exists, and F formats with the language's culture.
 * EveryUsedKeyExistsInBothLanguages finds keys by scanning the C# sources with regular expressions
 * and adds the keys built at run time. Dispose returns to "auto" because the language is shared by
 * the whole process.
 */
using System.Net;
using System.Text.RegularExpressions;
using ForeverScout.Core;

namespace ForeverScout.Tests;

[Collection("Process")]
public class StringsTests : IDisposable
{
    public void Dispose() => Strings.Apply("auto");

    /// <summary>Every key the library and the program pass to S/F, found by reading their sources.</summary>
    static IEnumerable<string> SourceKeys()
    {
        // Walks up from the test binaries' folder until it finds the folder holding the solution
        // file.
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "ForeverScout.sln"))) root = root.Parent!;
        // The three patterns catch a literal key passed to S or F, both branches of a conditional
        // passed to them, and column headers.
        var patterns = new[]
        {
            new Regex(@"Strings\.[SF]\(\s*""([^""]+)"""),                                 // S("key"), F("key", …)
            new Regex(@"Strings\.[SF]\([^;""]*?\?\s*""([^""]+)""\s*:\s*""([^""]+)"""),     // S(cond ? "a" : "b")
            new Regex(@"NewCol\(""([^""]+)"""),                                            // grid column headers
        };
        // Scans both source trees, the library and the program.
        foreach (var dir in new[] { "ForeverScoutCore/src", "ForeverScout/src" })
            foreach (var file in Directory.EnumerateFiles(Path.Combine(root.FullName, dir), "*.cs", SearchOption.AllDirectories))
            {
                var text = File.ReadAllText(file);
                // Group 0 is the whole match, so capture groups start at 1. A value ending in "."
                // is a prefix joined to something at run time and is skipped.
                foreach (var rx in patterns)
                    foreach (Match m in rx.Matches(text))
                        for (var g = 1; g < m.Groups.Count; g++)
                            if (m.Groups[g].Success && !m.Groups[g].Value.EndsWith(".")) yield return m.Groups[g].Value;
            }
        // ScoutApp.Humor cycles "humor." + 1..3.
        foreach (var n in new[] { 1, 2, 3 }) yield return "humor." + n;
        // Every error code, local and server, is read through an "err." key.
        foreach (var code in ErrorCodes.All.Concat(ErrorCodes.Server)) yield return "err." + code;
    }

    [Fact]
    public void EveryUsedKeyExistsInBothLanguages()
    {
        // The same key may appear in many places.
        var keys = SourceKeys().Distinct().ToList();
        Assert.Contains("menu.exit", keys);   // the scan found the program's keys
        foreach (var lang in new[] { "sv", "en" })
        {
            Strings.Apply(lang);
            // A key counts as missing when S gives back the key itself or an empty string.
            Assert.Empty(keys.Where(k => Strings.S(k) == k || Strings.S(k).Length == 0));
            // Every DataKind needs a name and a description, not the fallback key.
            Assert.Empty(Enum.GetValues<DataKind>().Where(k => Strings.Kind(k).StartsWith("kind.") || Strings.Desc(k).StartsWith("desc.")));
        }
        Assert.Equal("no.such.key", Strings.S("no.such.key"));
    }

    [Theory]
    [InlineData("sv", "12:00 · Delade 1\u00a0234 auktionspriser", "1,5 KB")]
    [InlineData("en", "12:00 · Shared 1,234 auction prices", "1.5 KB")]
    public void NumbersFollowTheLanguage(string lang, string line, string size)
    {
        Strings.Apply(lang);
        // Swedish groups digits with a no-break space, English with a comma. 1536 bytes is 1.5 KB,
        // with a decimal comma in Swedish and a period in English.
        Assert.Equal(line, Strings.F("journal.auctions", "12:00", 1234));
        Assert.Equal(size, Strings.Size(1536));
        Assert.Equal(lang == "sv" ? "sv-SE" : "en-US", Strings.Culture.Name);
    }

    [Fact]
    public void ErrorsReadByCodeWithTheServersDetail()
    {
        Strings.Apply("en");
        // Error builds its text from the exception's code; a ServerDetail is added in parentheses.
        Assert.Equal("That name is already taken.", Strings.Error(new ApiException("name-taken", HttpStatusCode.Conflict)));
        Assert.Equal("That name is already taken. (Try Wanderer43)",
            Strings.Error(new ApiException("name-taken", HttpStatusCode.Conflict) { ServerDetail = "Try Wanderer43" }));
        // The http code adds the status number, here 502.
        Assert.Equal("The server answered with an error. (HTTP 502)", Strings.Error(new ApiException("http", HttpStatusCode.BadGateway)));
        // An unknown code gets the general text with the code in parentheses.
        Assert.Equal("Something went wrong. (brand-new)", Strings.Error(new ApiException("brand-new")));
        // An IOException gives only the err.io text and leaves its message, here a path, out.
        Assert.Equal(Strings.S("err.io"), Strings.Error(new IOException(@"C:\Users\me\secret")));
        Assert.Equal("Something went wrong.", Strings.Error(new InvalidOperationException("x")));
        Assert.Equal("Something went wrong.", Strings.Error(null));
    }

    [Fact]
    public void WhenIsTheTimeTodayAndTheDateOtherwise()
    {
        Strings.Apply("sv");
        var now = DateTime.UtcNow;
        // A time of today is shown as HH:mm only. Passing UtcNow with Unspecified kind still
        // matches its local time, so that kind is read as UTC.
        Assert.Equal(now.ToLocalTime().ToString("HH:mm"), Strings.When(DateTime.SpecifyKind(now, DateTimeKind.Unspecified)));
        var old = new DateTime(2020, 3, 4, 12, 0, 0, DateTimeKind.Utc);
        // A time from another day also shows the date.
        Assert.Equal(old.ToLocalTime().ToString("yyyy-MM-dd HH:mm"), Strings.When(old));
    }
}
