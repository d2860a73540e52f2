using System.Collections;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;

namespace System.Net.Http
{
    /// <summary>net48 has no SocketsHttpHandler; its HttpClientHandler carries every setting the sources give.</summary>
    public class SocketsHttpHandler : HttpClientHandler { }
}

namespace System.Net
{
    public static class DecompressionMethodsCompat
    {
        extension(DecompressionMethods)
        {
            /// <summary>Every method net48 can decompress.</summary>
            public static DecompressionMethods All => DecompressionMethods.GZip | DecompressionMethods.Deflate;
        }
    }
}

namespace System.Net.Sockets
{
    /// <summary>
    /// A Unix domain socket address for net48: the family, then the UTF-8 path and a terminating zero,
    /// which Mono binds, listens on and connects to.
    /// </summary>
    public sealed class UnixDomainSocketEndPoint(string path) : EndPoint
    {
        public string Path { get; } = path;

        public override AddressFamily AddressFamily => AddressFamily.Unix;

        public override SocketAddress Serialize()
        {
            var bytes = Encoding.UTF8.GetBytes(Path);
            var sa = new SocketAddress(AddressFamily.Unix, 2 + bytes.Length + 1);
            for (int i = 0; i < bytes.Length; i++) sa[2 + i] = bytes[i];
            return sa;
        }

        public override EndPoint Create(SocketAddress socketAddress)
        {
            var bytes = new List<byte>();
            for (int i = 2; i < socketAddress.Size && socketAddress[i] != 0; i++) bytes.Add(socketAddress[i]);
            return new UnixDomainSocketEndPoint(Encoding.UTF8.GetString(bytes.ToArray()));
        }

        public override string ToString() => Path;
    }
}

namespace System.Collections.Generic
{
    /// <summary>The read-only set view that net48 lacks; HashSet takes it through <c>AsReadOnlySet</c>.</summary>
    public interface IReadOnlySet<T> : IReadOnlyCollection<T>
    {
        bool Contains(T item);
    }

    public static class ReadOnlySetExtensions
    {
        public static IReadOnlySet<T> AsReadOnlySet<T>(this HashSet<T> set) => new View<T>(set);

        sealed class View<T>(HashSet<T> set) : IReadOnlySet<T>
        {
            public int Count => set.Count;
            public bool Contains(T item) => set.Contains(item);
            public IEnumerator<T> GetEnumerator() => set.GetEnumerator();
            IEnumerator IEnumerable.GetEnumerator() => set.GetEnumerator();
        }
    }
}
