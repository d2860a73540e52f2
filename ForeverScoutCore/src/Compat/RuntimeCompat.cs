using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace ForeverScout.Core;

/// <summary>
/// Framework members that net48 lacks and Polyfill does not bring, each with only the form the
/// sources call.
/// </summary>
public static class RuntimeCompat
{
    extension(double)
    {
        public static bool IsFinite(double d) => !double.IsNaN(d) && !double.IsInfinity(d);
    }

    extension(DateTime)
    {
        public static DateTime UnixEpoch => new(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    }

    extension(HttpStatusCode)
    {
        public static HttpStatusCode TooManyRequests => (HttpStatusCode)429;
    }

    extension(TimeSpan t)
    {
        public static TimeSpan operator *(TimeSpan span, int factor) => TimeSpan.FromTicks(span.Ticks * factor);
    }

    extension(BinaryPrimitives)
    {
        /// <summary>An IEEE 754 half-precision number, widened to float (net48 has no Half).</summary>
        public static float ReadHalfBigEndian(ReadOnlySpan<byte> source)
        {
            int bits = BinaryPrimitives.ReadUInt16BigEndian(source);
            int sign = (bits & 0x8000) != 0 ? -1 : 1, exp = (bits >> 10) & 0x1F, mant = bits & 0x3FF;
            if (exp == 0x1F) return mant == 0 ? sign * float.PositiveInfinity : float.NaN;
            return exp == 0 ? sign * (float)Math.Pow(2, -24) * mant
                : sign * (float)Math.Pow(2, exp - 15) * (1 + mant / 1024f);
        }
    }

    extension(Socket socket)
    {
        /// <summary>Accepts one connection; cancelling closes nothing but gives up the wait.</summary>
        public async ValueTask<Socket> AcceptAsync(CancellationToken ct)
        {
            var accept = Task.Factory.FromAsync(socket.BeginAccept, socket.EndAccept, null);
            var done = await Task.WhenAny(accept, Task.Delay(Timeout.Infinite, ct)).ConfigureAwait(false);
            if (done != accept)
            {
                _ = accept.ContinueWith(t => t.Result.Dispose(), TaskContinuationOptions.OnlyOnRanToCompletion);
                ct.ThrowIfCancellationRequested();
            }
            return await accept.ConfigureAwait(false);
        }
    }

    extension(string s)
    {
        /// <summary>Ordinal replacement, the only comparison the sources ask for.</summary>
        public string Replace(string oldValue, string newValue, StringComparison comparison) =>
            comparison == StringComparison.Ordinal ? s.Replace(oldValue, newValue) : throw new NotSupportedException();
    }
}
