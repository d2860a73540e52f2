/*
 * Tests Takeover, by which a newly started copy asks the running one what to do. Listen answers
 * requests under an id: the first callback decides Show or Exit, and the second acts on that
 * decision after the answer has gone out. Request sends one request and waits for an outcome.
 * ReadRequest parses one JSON line into a TakeoverRequest, and Decide compares the requested
 * version with the running one.
 */
using System.Text;
using ForeverScout.Core;

namespace ForeverScout.Tests;

public class TakeoverTests
{
    [Fact]
    public void ListenerAnswersTheRequestThenActs()
    {
        // A fresh id per run, so the listener meets no other test's listener.
        var id = "test-" + Guid.NewGuid().ToString("N");
        var seen = new List<TakeoverRequest>();
        var acted = new List<TakeoverDecision>();
        using (Takeover.Listen(id, req => { seen.Add(req); return req.Version == "9.0.0" ? TakeoverDecision.Exit : TakeoverDecision.Show; },
                   d => { lock (acted) acted.Add(d); }))
        {
            // A Show decision comes back as Shown and an Exit as TakeOver.
            Assert.Equal(TakeoverOutcome.Shown, Takeover.Request(id, new TakeoverRequest("1.0.0", "/a/ForeverScout.exe"), TimeSpan.FromSeconds(5)));
            Assert.Equal(TakeoverOutcome.TakeOver, Takeover.Request(id, new TakeoverRequest("9.0.0", "/b/ForeverScout.exe"), TimeSpan.FromSeconds(5)));
            // After "exit" the listener has stopped: nobody answers.
            Assert.Equal(TakeoverOutcome.NoAnswer, Takeover.Request(id, new TakeoverRequest("9.0.0", "/b"), TimeSpan.FromMilliseconds(500)));
        }
        Assert.Equal("/a/ForeverScout.exe", seen[0].ExePath);
        // The act callback can run on another thread after Request returns, so the list is locked
        // and waited on for up to 2 s.
        SpinWait.SpinUntil(() => { lock (acted) return acted.Count == 2; }, 2000);
        Assert.Equal([TakeoverDecision.Show, TakeoverDecision.Exit], acted);
    }

    /// <summary>
    /// The first line is read and the rest ignored. A request without the "p" path, or text that
    /// isn't JSON, gives null.
    /// </summary>
    [Theory]
    [InlineData("{\"q\":\"1.2.3\",\"p\":\"C:\\\\x.exe\"}\nrest", "1.2.3")]
    [InlineData("{\"q\":\"1.2.3\"}\n", null)]
    [InlineData("not json\n", null)]
    public async Task ReadRequestTakesOneJsonLine(string line, string? version)
    {
        var req = await Takeover.ReadRequest(new MemoryStream(Encoding.UTF8.GetBytes(line)), default);
        Assert.Equal(version, req?.Version);
    }

    [Fact]
    public async Task ReadRequestRefusesAnOverlongLine()
        => Assert.Null(await Takeover.ReadRequest(new MemoryStream(new byte[Takeover.MaxLine + 1]), default));

    /// <summary>
    /// The running build is 1.2.3 at the same path. Any newer version gets Exit, the same or an
    /// older one gets Show, and so does a version that can't be parsed.
    /// </summary>
    [Theory]
    [InlineData("1.2.4", TakeoverDecision.Exit)]
    [InlineData("1.3.0", TakeoverDecision.Exit)]
    [InlineData("1.2.3", TakeoverDecision.Show)]
    [InlineData("1.2.2", TakeoverDecision.Show)]
    [InlineData("garbage", TakeoverDecision.Show)]
    public void NewerBuildTakesOver(string requested, TakeoverDecision expected)
        => Assert.Equal(expected, Takeover.Decide(new Version(1, 2, 3, 0), "/opt/ForeverScout.exe", new TakeoverRequest(requested, "/opt/ForeverScout.exe")));
}
