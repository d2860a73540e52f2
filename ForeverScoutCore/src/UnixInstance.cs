using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;

namespace ForeverScout.Core;

/// <summary>
/// Ett program i taget utanför Windows: ett fillås och ett namngivet Unix-uttag där en ny
/// uppstart kan fråga den som redan kör.
/// </summary>
[UnsupportedOSPlatform("windows")]
public sealed class UnixInstance : IDisposable
{
    /// <summary>Låsfilen i appens datamapp.</summary>
    public static string LockPath => Path.Combine(SafeFs.AppDataDir, "instance.lock");

    /// <summary>Uttaget, bredvid <see cref="LockPath"/>.</summary>
    public static string SocketPath => Path.Combine(SafeFs.AppDataDir, "instance.sock");

    /// <summary>Byts ut i testerna: med värdet satt hamnar låset och uttaget där.</summary>
    internal static string? DirOverride { get; set; }

    /// <summary>
    /// Tests set DirOverride so the lock and socket live in a scratch folder instead of the app
    /// data folder.
    /// </summary>
    private static string Lock
        => DirOverride is { } d ? Path.Combine(d, "instance.lock") : LockPath;
    private static string Sock
        => DirOverride is { } d ? Path.Combine(d, "instance.sock") : SocketPath;

    /// <summary>
    /// Ryms i uttaget? Ett Unix-uttag adresseras med ett fast antal byte (<c>sun_path</c> –
    /// 104 hos macOS, 108 hos Linux); hela sökvägen måste få plats.
    /// </summary>
    internal const int MaxSocketPathBytes = 103;
    /// <summary>
    /// The limit is one below the 104-byte macOS sun_path so a terminating zero fits; a longer
    /// UTF-8 path cannot be bound.
    /// </summary>
    internal static bool SocketUsable(string path)
        => Encoding.UTF8.GetByteCount(path) <= MaxSocketPathBytes;

    private readonly IDisposable _lock;
    private readonly Socket? _server;
    private readonly CancellationTokenSource _cts = new();
    private readonly string? _socketPath;
    private int _disposed;

    private UnixInstance(IDisposable fileLock, Socket? server, string? socketPath)
    {
        _lock = fileLock;
        _server = server;
        _socketPath = socketPath;
    }

    /// <returns>null om låset inte gick att ta inom <paramref name="waitForPrevious"/></returns>
    public static UnixInstance? TryAcquire(TimeSpan? waitForPrevious = null)
    {
        // With no wait given the deadline is now, so a held lock returns null after one try;
        // otherwise it retries every 200 ms.
        var deadline = DateTime.UtcNow + (waitForPrevious ?? TimeSpan.Zero);
        var fileLock = SafeFs.TryLockFile(Lock);
        while (fileLock is null)
        {
            if (DateTime.UtcNow >= deadline) return null;
            Thread.Sleep(200);
            fileLock = SafeFs.TryLockFile(Lock);
        }

        try
        {
            var sockPath = SafeFs.Check(Sock, SafeFs.Access.Write, makeDirs: false);
            // A path too long for a socket still keeps the lock; the instance simply cannot be
            // asked by later starts.
            if (!SocketUsable(sockPath))
            {
                // uttaget kan inte sättas upp – men låset är vårt, så vi kör utan lyssnare
                return new UnixInstance(fileLock, null, null);
            }
            // A leftover socket file from a crashed run would make Bind fail, so it is removed
            // first; this is only safe because the lock is now held.
            SafeFs.DeleteFile(sockPath);

            var server = new Socket(AddressFamily.Unix, SocketType.Stream, System.Net.Sockets.ProtocolType.IP);
            try { server.Bind(new UnixDomainSocketEndPoint(sockPath)); server.Listen(4); }
            catch { server.Dispose(); throw; }

            return new UnixInstance(fileLock, server, sockPath);
        }
        catch { fileLock.Dispose(); throw; }
    }

    /// <summary>Svarar på frågor från nya uppstarter. Svaret skrivs till den som frågar innan
    /// beslutet verkställs.</summary>
    public void Listen(Func<TakeoverRequest, TakeoverDecision> decide, Action<TakeoverDecision> act)
    {
        if (_server is null) return;
        var ct = _cts.Token;

        // The accept loop runs in the background until Dispose cancels it or an Exit decision ends
        // it.
        _ = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                Socket? client = null;
                try { client = await _server.AcceptAsync(ct); }
                catch (OperationCanceledException) { break; }
                catch (ObjectDisposedException) { break; }
                catch (SocketException) { await Task.Delay(200); continue; }

                try
                {
                    using (client)
                    using (var stream = new NetworkStream(client, ownsSocket: false))
                    {
                        var req = await Takeover.ReadRequest(stream, ct);
                        if (req is null) continue;

                        var decision = decide(req);

                        // svaret FÖRST, sedan verkställs beslutet
                        await stream.WriteAsync(Encoding.ASCII.GetBytes(decision == TakeoverDecision.Exit ? "exit\n" : "show\n"), ct);
                        await stream.FlushAsync(ct);

                        act(decision);
                        if (decision == TakeoverDecision.Exit) break;
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
                catch (OperationCanceledException) { }
                catch (IOException) { }
                catch (SocketException) { }
                finally { client = null; }
            }
        });
    }

    /// <summary>Föregångaren tillfrågas. Allt annat än "exit" eller "show" räknas som inget svar.</summary>
    public static TakeoverOutcome Request(TakeoverRequest me, TimeSpan timeout)
    {
        try
        {
            var sockPath = Sock;
            if (!SocketUsable(sockPath)) return TakeoverOutcome.NoAnswer;

            using var cts = new CancellationTokenSource(timeout);

            using var client = new Socket(AddressFamily.Unix, SocketType.Stream, System.Net.Sockets.ProtocolType.IP);
            // net48's socket calls ignore the token once started; closing the socket ends them.
            using var expire = cts.Token.Register(client.Dispose);
            // The timeout token covers both connect and read; expiry becomes NoAnswer.
            client.ConnectAsync(new UnixDomainSocketEndPoint(sockPath), cts.Token).AsTask().GetAwaiter().GetResult();
            using var stream = new NetworkStream(client, ownsSocket: false);

            var payload = JsonSerializer.SerializeToUtf8Bytes(new { q = me.Version, p = me.ExePath });
            stream.Write(payload);
            stream.WriteByte((byte)'\n');
            stream.Flush();

            // The replies are at most five bytes, so 16 bytes is enough; one read is assumed to
            // hold the whole reply.
            var buf = new byte[16];
            int n = stream.ReadAsync(buf, cts.Token).AsTask().GetAwaiter().GetResult();
            var answer = Encoding.ASCII.GetString(buf, 0, n).Trim();

            return answer switch
            {
                "exit" => TakeoverOutcome.TakeOver,
                "show" => TakeoverOutcome.Shown,
                _ => TakeoverOutcome.NoAnswer,
            };
        }
        catch (Exception ex) when (ex is SocketException or IOException or OperationCanceledException
            or ObjectDisposedException or SafeFsException or UnauthorizedAccessException or ArgumentException)
        {
            return TakeoverOutcome.NoAnswer;
        }
    }

    public void Dispose()
    {
        // Exchange makes a second Dispose do nothing.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        try { _cts.Cancel(); } catch (ObjectDisposedException) { }
        _server?.Dispose();
        if (_socketPath is not null)
        {
            // The socket file is removed before the lock is released, so the next holder never
            // deletes a socket that is in use.
            try { SafeFs.DeleteFile(_socketPath); }
            catch (Exception ex) when (ex is IOException or SafeFsException or UnauthorizedAccessException) { }
        }
        _lock.Dispose();
        _cts.Dispose();
    }
}
