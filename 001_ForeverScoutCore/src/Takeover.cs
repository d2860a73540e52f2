namespace ForeverScout.Core;

/// <summary>
/// Possible outcomes when a running instance is asked to take over.
/// </summary>
public enum TakeoverOutcome { TakeOver, Shown, NoAnswer }

public enum CloseDecision { Exit, Tray, Ask, Cancel }

public enum CloseCause { UserClosing, WindowsShutDown, TaskManagerClosing, ApplicationExit, Other }

public enum TakeoverDecision { Show, Exit }

/// <summary>What a new start tells the running instance: its version and its program file.</summary>
public sealed record TakeoverRequest(string Version, string ExePath);

// SKELETON: to be written.
public static class Takeover
{
    public static Task<TakeoverRequest?> ReadRequest(Stream stream, CancellationToken ct) => throw new NotImplementedException();
    public static TakeoverOutcome Request(string instanceId, TakeoverRequest request, TimeSpan timeout) => throw new NotImplementedException();
    public static IDisposable Listen(string instanceId, Func<TakeoverRequest, TakeoverDecision> decide, Action<TakeoverDecision> act) => throw new NotImplementedException();
    public static TakeoverDecision Decide(Version current, string exePath, TakeoverRequest request) => throw new NotImplementedException();
}
