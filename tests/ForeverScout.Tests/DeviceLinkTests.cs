/*
 * Tests for DeviceLink, which starts a device link, shows the code and URL, then polls a status
 * endpoint until the link ends. A scripted server answers start once and each poll from a list.
 * Injected Delay and Now hooks make waits and expiry happen without sleeping. The tests check the
 * order of showing and storing, how each status ends the loop, that a bad URL or code is never
 * shown, and the backoff when the server fails.
 */
using System.Net;
using ForeverScout.Core;

namespace ForeverScout.Tests;

public class DeviceLinkTests
{
    /// <summary>
    /// Start reply: an 8-character code without a hyphen, 60 s to expire, and a 5 s poll interval.
    /// </summary>
    private const string Start = "{\"userCode\":\"K4CRBZEQ\",\"deviceCode\":\"d-1\",\"url\":\"https://guide.caldalia.example/koppla\",\"expiresIn\":60,\"interval\":5}";

    /// <summary>The server answers start with <paramref name="start"/>, then each status poll from the list (the last one repeats).</summary>
    private static (ApiClient Api, TestHandler Http) Server(string start, params string[] statuses)
    {
        var polls = 0;
        // polls counts status requests; once the list runs out the last status repeats. A status
        // beginning with "5" is sent as a bare HTTP error with that code, and any other is sent as
        // JSON with contributor fields.
        var http = new TestHandler(r => r.RequestUri!.AbsolutePath.EndsWith("/status")
            ? statuses[Math.Min(polls++, statuses.Length - 1)] is var s && s.StartsWith("5")
                ? new HttpResponseMessage((HttpStatusCode)int.Parse(s))
                : TestHandler.Json("{\"status\":\"" + s + "\",\"id\":5,\"key\":\"key-5\",\"name\":\"Ann\"}")
            : TestHandler.Json(start));
        return (new ApiClient(handler: http), http);
    }

    [Fact]
    public async Task ApprovalIsStoredBeforeItIsReturned()
    {
        var (api, _) = Server(Start, "pending", "approved");
        var steps = new List<string>();
        var waits = new List<TimeSpan>();
        // OnApproved records the store step; Delay records each wait and returns at once.
        var link = new DeviceLink(api, "linux", "1.2.3")
        {
            OnApproved = c => steps.Add("stored " + c.Key),
            Delay = (t, _) => { waits.Add(t); return Task.CompletedTask; },
        };

        var result = await link.RunAsync(t => steps.Add("shown " + t.DisplayCode + " " + t.Url));

        Assert.Equal(DeviceLinkOutcome.Approved, result.Outcome);
        Assert.Equal(new Contributor("5", "key-5", "Ann"), result.Contributor);
        // The code is shown as K4CR-BZEQ, with a hyphen after four characters, and the store runs
        // after the code is shown.
        Assert.Equal(["shown K4CR-BZEQ https://guide.caldalia.example/koppla", "stored key-5"], steps);
        // One 5 s wait before each of the two polls.
        Assert.Equal([TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5)], waits);

        // A store that fails makes the whole link fail: the key is never reported as registered.
        var failing = new DeviceLink(Server(Start, "approved").Api, "linux", "1.2.3")
        {
            OnApproved = _ => throw new IOException("disk full"),
            Delay = (_, _) => Task.CompletedTask,
        };
        var failed = await failing.RunAsync(_ => { });
        // The link fails with no contributor, and the store's exception is passed on as Error.
        Assert.Equal((DeviceLinkOutcome.Failed, null), (failed.Outcome, failed.Contributor));
        Assert.IsType<IOException>(failed.Error);
    }

    [Theory]
    [InlineData("denied", DeviceLinkOutcome.Denied)]
    [InlineData("expired", DeviceLinkOutcome.Expired)]
    [InlineData("too-many-keys", DeviceLinkOutcome.TooManyKeys)]
    [InlineData("whatever", DeviceLinkOutcome.Failed)]
    public async Task StatusAnswersEndThePolling(string status, DeviceLinkOutcome outcome)
    {
        // Any status the link does not know, here "whatever", ends it as Failed.
        var link = new DeviceLink(Server(Start, "pending", status).Api, "linux", "1.2.3") { Delay = (_, _) => Task.CompletedTask };
        Assert.Equal(outcome, (await link.RunAsync(_ => { })).Outcome);
    }

    /// <summary>
    /// Refused URLs: a lookalike host, user info, plain http, a space and backslashes. A malformed
    /// code fails the link instead.
    /// </summary>
    [Theory]
    [InlineData("https://guide.caldalia.example.evil.test/koppla", "K4CRBZEQ", DeviceLinkOutcome.BadUrl)]
    [InlineData("https://me@guide.caldalia.example/koppla", "K4CRBZEQ", DeviceLinkOutcome.BadUrl)]
    [InlineData("http://guide.caldalia.example/koppla", "K4CRBZEQ", DeviceLinkOutcome.BadUrl)]
    [InlineData("https://guide.caldalia.example/a b", "K4CRBZEQ", DeviceLinkOutcome.BadUrl)]
    [InlineData("https://guide.caldalia.example/\\\\evil", "K4CRBZEQ", DeviceLinkOutcome.BadUrl)]
    [InlineData("https://guide.caldalia.example/koppla", "K4CR-BZE", DeviceLinkOutcome.Failed)]
    public async Task UrlOffTheSiteOrBadCodeIsNeverShownNorPolled(string url, string code, DeviceLinkOutcome outcome)
    {
        var start = Start.Replace("https://guide.caldalia.example/koppla", url).Replace("K4CRBZEQ", code);
        var (api, http) = Server(start, "approved");
        var shown = false;
        var result = await new DeviceLink(api, "linux", "1.2.3").RunAsync(_ => shown = true);
        Assert.Equal(outcome, result.Outcome);
        Assert.False(shown);
        // Only the start request went out, so no status was polled.
        Assert.Single(http.Sent);
    }

    [Fact]
    public async Task ExpiryUsesTheInjectedClockAndBacksOffOnServerTrouble()
    {
        // A fake clock that Delay moves forward by each wait.
        var now = DateTimeOffset.Parse("2025-01-01T00:00:00Z");
        var waits = new List<TimeSpan>();
        DeviceLink Link(ApiClient api) => new(api, "linux", "1.2.3")
        {
            Now = () => now,
            Delay = (t, _) => { waits.Add(t); now += t; return Task.CompletedTask; },
        };

        Assert.Equal(DeviceLinkOutcome.Expired, (await Link(Server(Start, "pending").Api).RunAsync(_ => { })).Outcome);
        // Always pending: twelve 5 s waits use up the 60 s expiry.
        Assert.Equal(12, waits.Count);
        Assert.Equal(TimeSpan.FromSeconds(60), TimeSpan.FromTicks(waits.Sum(w => w.Ticks)));

        // A server that keeps failing doubles the wait, and the last failure is what the caller sees.
        waits.Clear();
        var result = await Link(Server(Start, "503").Api).RunAsync(_ => { });
        Assert.Equal(DeviceLinkOutcome.Failed, result.Outcome);
        Assert.True(Assert.IsType<ApiException>(result.Error).Transient);
        // The wait doubles from 5 s to 10 s and stays there; the last is 5 s, bringing the total
        // to the 60 s expiry.
        Assert.Equal([5, 10, 10, 10, 10, 10, 5], waits.Select(w => (int)w.TotalSeconds));
    }
}
