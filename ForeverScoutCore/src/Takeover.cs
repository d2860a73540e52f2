using System.IO.Pipes;
using System.Text;
using System.Text.Json;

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

/// <summary>
/// A new start asks the running instance whether it should take over: one JSON line
/// <c>{"q": version, "p": exePath}</c> over a named pipe per instance id, answered with "exit"
/// (the running one steps down) or "show" (it comes forward and the new start quits).
/// Named pipes also join processes under Mono, where a named Mutex does not.
/// </summary>
public static class Takeover
{
    /// <summary>The longest request line read; a long program path fits several times.</summary>
    public const int MaxLine = 8192;

    private static string PipeName(string instanceId) => "ForeverScout-" + instanceId;

    /// <summary>
    /// Reads one request line; null when it is too long, not JSON, or lacks a string q or p.
    /// The end of the stream also ends the line.
    /// </summary>
    public static async Task<TakeoverRequest?> ReadRequest(Stream stream, CancellationToken ct)
    {
        var buf = new byte[MaxLine];
        int len = 0, nl = -1;
        while (nl < 0)
        {
            if (len == buf.Length) return null;
            var n = await stream.ReadAsync(buf, len, buf.Length - len, ct);
            if (n == 0) { nl = len; break; }
            nl = Array.IndexOf(buf, (byte)'\n', len, n);
            len += n;
        }
        try
        {
            using var doc = JsonDocument.Parse(buf.AsMemory(0, nl));
            var root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("q", out var q) && q.ValueKind == JsonValueKind.String
                && root.TryGetProperty("p", out var p) && p.ValueKind == JsonValueKind.String)
                return new TakeoverRequest(q.GetString()!, p.GetString()!);
        }
        catch (JsonException) { }
        return null;
    }

    /// <summary>Asks the running instance. Anything but "exit" or "show" in time is no answer.</summary>
    public static TakeoverOutcome Request(string instanceId, TakeoverRequest request, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName(instanceId), PipeDirection.InOut, PipeOptions.Asynchronous);
            pipe.Connect((int)timeout.TotalMilliseconds);
            var payload = JsonSerializer.SerializeToUtf8Bytes(new { q = request.Version, p = request.ExePath });
            pipe.Write(payload, 0, payload.Length);
            pipe.WriteByte((byte)'\n');
            pipe.Flush();

            // The answer is one short word; a reply that has not come by the deadline is none.
            var buf = new byte[16];
            var read = pipe.ReadAsync(buf, 0, buf.Length);
            var left = deadline - DateTime.UtcNow;
            if (left <= TimeSpan.Zero || !read.Wait(left)) return TakeoverOutcome.NoAnswer;

            return Encoding.ASCII.GetString(buf, 0, read.Result).Trim() switch
            {
                "exit" => TakeoverOutcome.TakeOver,
                "show" => TakeoverOutcome.Shown,
                _ => TakeoverOutcome.NoAnswer,
            };
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException
            or AggregateException or ObjectDisposedException or InvalidOperationException)
        {
            return TakeoverOutcome.NoAnswer;
        }
    }

    /// <summary>
    /// Answers later starts until disposed or until it has answered "exit". The answer is written
    /// to the asking start first, then <paramref name="act"/> carries the decision out.
    /// </summary>
    public static IDisposable Listen(string instanceId, Func<TakeoverRequest, TakeoverDecision> decide, Action<TakeoverDecision> act)
        => new Listener(PipeName(instanceId), decide, act);

    /// <summary>
    /// A newer build takes over; the same or an older one only brings this instance forward.
    /// The program path does not decide: a newer build takes over wherever it was started from,
    /// and under Mono both sides name the runtime.
    /// </summary>
    public static TakeoverDecision Decide(Version current, string exePath, TakeoverRequest request)
        => Version.TryParse(request.Version, out var v) && ThreeParts(v) > ThreeParts(current) ? TakeoverDecision.Exit : TakeoverDecision.Show;

    /// <summary>Major.minor.build, a missing build as 0: the request carries three parts.</summary>
    private static Version ThreeParts(Version v) => new(v.Major, v.Minor, Math.Max(0, v.Build));

    private sealed class Listener : IDisposable
    {
        private readonly CancellationTokenSource _cts = new();
        private readonly object _gate = new();
        private NamedPipeServerStream? _server;
        private bool _disposed;

        public Listener(string pipeName, Func<TakeoverRequest, TakeoverDecision> decide, Action<TakeoverDecision> act)
        {
            var ct = _cts.Token;
            _ = Task.Run(async () =>
            {
                while (!ct.IsCancellationRequested)
                {
                    NamedPipeServerStream server;
                    // The name may still be held by an instance that is closing: try again shortly.
                    try { server = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous); }
                    catch (IOException) { await Task.Delay(200); continue; }
                    lock (_gate)
                    {
                        if (_disposed) { server.Dispose(); break; }
                        _server = server;
                    }

                    try
                    {
                        using (server)
                        {
                            // Dispose closes the pipe to end this wait; Mono does not cancel it.
                            await server.WaitForConnectionAsync(ct);
                            var req = await ReadRequest(server, ct);
                            if (req is null) continue;

                            var decision = decide(req);
                            var answer = Encoding.ASCII.GetBytes(decision == TakeoverDecision.Exit ? "exit\n" : "show\n");
                            await server.WriteAsync(answer, 0, answer.Length, ct);
                            await server.FlushAsync(ct);

                            act(decision);
                            if (decision == TakeoverDecision.Exit) break;
                        }
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
                    catch (Exception ex) when (ex is OperationCanceledException or IOException or ObjectDisposedException
                        or System.Net.Sockets.SocketException) { }
                }
            });
        }

        public void Dispose()
        {
            lock (_gate)
            {
                if (_disposed) return;
                _disposed = true;
                _cts.Cancel();
                _server?.Dispose();
            }
        }
    }
}
