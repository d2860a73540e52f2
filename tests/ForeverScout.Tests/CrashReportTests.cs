/*
 * Tests for crash reporting: Signature names an exception by its type and the first frame,
 * Describe gives a one-line summary, Frames lists method names, and ErrorThrottle limits repeats
 * of one signature. The helper methods throw from a lambda inside an async method, from an async
 * method, and from a plain lambda, so frame naming can be checked for each case.
 */
using ForeverScout.Core;

namespace ForeverScout.Tests;

public class CrashReportTests
{
    /// <summary>
    /// Namespace and class prefix that frame names carry.
    /// </summary>
    private const string Me = "ForeverScout.Tests.CrashReportTests.";

    private static Task FailsInAsyncLambda()
    {
        Func<Task> work = async () => { await Task.Yield(); throw new TimeoutException("slow"); };
        return work();
    }

    private static async Task FailsAsync(int n)
    {
        await Task.Yield();
        throw new InvalidDataException("bad " + n);
    }

    private static void FailsInLambda() => new Action(() => throw new InvalidOperationException("x"))();

    [Fact]
    public async Task CrashIsDescribedAndRepeatsAreThrottled()
    {
        // The frame is named after the enclosing method plus "(lambda)", not after a generated
        // name.
        var ex = await Assert.ThrowsAsync<TimeoutException>(FailsInAsyncLambda);
        var sig = CrashReport.Signature(ex);
        Assert.Equal("TimeoutException@" + Me + "FailsInAsyncLambda(lambda)", sig);
        // Describe starts with the type, the HResult in hex, and "at" with the top frame.
        Assert.StartsWith("TimeoutException 0x80131505 at " + Me + "FailsInAsyncLambda(lambda)", CrashReport.Describe(ex));

        // One report per signature per minute.
        var throttle = new ErrorThrottle(TimeSpan.FromMinutes(1));
        var t0 = new DateTime(2025, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        // The first report passes, with no swallowed repeats.
        Assert.True(throttle.ShouldReport(sig, t0, out var n) && n == 0);
        Assert.False(throttle.ShouldReport(sig, t0.AddSeconds(30), out _));
        Assert.False(throttle.ShouldReport(sig, t0.AddSeconds(59), out _));
        // Another signature has its own window.
        Assert.True(throttle.ShouldReport("Other@X", t0.AddSeconds(59), out _));
        // The window runs from the last report that went through; the next one tells how many were swallowed.
        Assert.True(throttle.ShouldReport(sig, t0.AddSeconds(60), out n));
        // The two calls at 30 s and 59 s were swallowed.
        Assert.Equal(2, n);
        // The new window started at 60 s, so 61 s falls inside it.
        Assert.False(throttle.ShouldReport(sig, t0.AddSeconds(61), out _));
    }

    [Fact]
    public async Task FramesNameAsyncMethodsAndLambdasAndIgnoreTheMessage()
    {
        var a = await Assert.ThrowsAsync<InvalidDataException>(() => FailsAsync(1));
        var b = await Assert.ThrowsAsync<InvalidDataException>(() => FailsAsync(2));
        Assert.Equal("InvalidDataException@" + Me + "FailsAsync", CrashReport.Signature(a));
        // The messages differ ("bad 1", "bad 2") but the signatures are equal.
        Assert.Equal(CrashReport.Signature(a), CrashReport.Signature(b));

        var l = Assert.Throws<InvalidOperationException>(FailsInLambda);
        // The top two frames: the lambda first, then the method that called it.
        Assert.Equal([Me + "FailsInLambda(lambda)", Me + "FailsInLambda"], CrashReport.Frames(l, 2));
        // An exception never thrown has no frames.
        Assert.Equal("ArgumentException@?", CrashReport.Signature(new ArgumentException()));
    }

    [Fact]
    public void DescribeFollowsAtMostThreeInnerExceptions()
    {
        Exception e = new IOException("4");
        foreach (var m in new[] { "3", "2", "1" }) e = new InvalidOperationException(m, e);
        // A ScoutException wrapping three InvalidOperationExceptions around an IOException.
        var text = CrashReport.Describe(new ScoutException("network", null, e));
        // Three inner exceptions are shown and the fourth, the IOException, is dropped; none was
        // thrown, so no "at" part appears.
        Assert.Equal("ScoutException 0x80131500 | inner: InvalidOperationException 0x80131509 | inner: InvalidOperationException 0x80131509"
            + " | inner: InvalidOperationException 0x80131509", text);
    }
}
