using System.Buffers.Binary;
using System.Text;

namespace ForeverScout.Core;

/// <summary>
/// Decodes the little subset of CBOR found in the blobs Auctionator keeps inside
/// the Lua strings of its price database (see <see cref="AuctionatorReader"/>).
///
/// Why not a library: there is no Swift CBOR library, and "just use a
/// dependency" would mean the Windows build can decode something the Mac
/// build cannot — exactly the sort of silent divergence this whole setup
/// exists to prevent. Owning the decoder means the cross-platform fixtures
/// are a guarantee, not a hope.
///
/// What it deliberately rejects: integers that would not fit in a long,
/// strings over <see cref="MaxString"/>, nesting deeper than
/// <see cref="MaxDepth"/> and more than <see cref="MaxItems"/> items in
/// total. Each of those is a way for a malformed file to allocate an
/// unbounded amount of memory. Tags are passed through to the inner value.
/// </summary>
public static class Cbor
{
    /// Deep enough for any sane price history, shallow enough that a blob
    /// of nested arrays or maps from a hostile producer cannot blow the stack.
    public const int MaxDepth = 32;

    /// Total items we will materialise (a one-byte value is itself an item);
    /// it exists so the bound is explicit rather than emergent from the
    /// file-size check.
    public const int MaxItems = 5_000_000;

    /// Per-string cap. Item ids and lang codes are tiny; nothing legitimate
    /// is near this.
    public const int MaxString = 1 << 20;

    /// <summary>
    /// Decodes exactly one top-level value; anything left after it is rejected, so two concatenated
    /// values or junk appended to a valid file never parse as the first value alone.
    /// </summary>
    public static object? Decode(byte[] data)
    {
        var r = new Reader(data);
        var v = r.Value(0);
        if (r.Pos != data.Length) throw new CborException("trailing-bytes");
        return v;
    }

    private sealed class Reader(byte[] d)
    {
        private readonly byte[] d = d;
        public int Pos;
        private int _items;

        private byte Byte()
        {
            if (Pos >= d.Length) throw new CborException("truncated");
            return d[Pos++];
        }

        /// <summary>
        /// Compares n against the bytes left instead of computing Pos + n, so a huge length from
        /// Arg cannot overflow the sum, and the check happens before the cast to int.
        /// </summary>
        private ReadOnlySpan<byte> Take(long n)
        {
            // A negative n can only come from an indefinite marker reaching here, which is
            // reported as truncated like any other bad length.
            if (n < 0 || n > d.Length - Pos) throw new CborException("truncated");
            var s = d.AsSpan(Pos, (int)n);
            Pos += (int)n;
            return s;
        }

        /// <summary>CBOR's variable-width argument, which encodes both length
        /// and magnitude depending on the additional-info bits.</summary>
        private long Arg(int info)
        {
            if (info < 24) return info;
            switch (info)
            {
                case 24: return Byte();
                case 25: return BinaryPrimitives.ReadUInt16BigEndian(Take(2));
                case 26: return BinaryPrimitives.ReadUInt32BigEndian(Take(4));
                // Eight-byte arguments above long.MaxValue are refused rather than wrapped, so a
                // length or integer never turns negative and gets mistaken for the indefinite
                // marker.
                case 27:
                    var u = BinaryPrimitives.ReadUInt64BigEndian(Take(8));
                    if (u > long.MaxValue) throw new CborException("too-large");
                    return (long)u;
                // -1 is the indefinite-length signal; every definite argument is non-negative, so
                // callers can tell the two apart by sign alone.
                case 31: return -1; // indefinite — handled by callers
                default: throw new CborException("bad-info");
            }
        }

        private void Count()
        {
            if (++_items > MaxItems) throw new CborException("too-many-items");
        }

        /// <summary>
        /// Consumes the 0xFF break byte only when it is present; otherwise the position is left
        /// alone so the next item can be read from it.
        /// </summary>
        private bool AtBreak()
        {
            if (Pos >= d.Length) throw new CborException("truncated");
            if (d[Pos] != 0xFF) return false;
            Pos++;
            return true;
        }

        private string Str(int major, long len)
        {
            if (len >= 0)
            {
                if (len > MaxString) throw new CborException("string-too-large");
                var bytes = Take(len);
                // Major 3 is a UTF-8 text string; major 2 is a byte string, mapped through Latin-1
                // so every byte becomes exactly one char and the length stays the byte count.
                return major == 3 ? Encoding.UTF8.GetString(bytes) : Encoding.Latin1.GetString(bytes);
            }
            // Indefinite-length string: a sequence of chunks of the same major type,
            // terminated by a break.
            var sb = new StringBuilder();
            while (true)
            {
                if (AtBreak()) break;
                byte b = Byte();
                // Every chunk must have the same major type as its parent string, and the check below
                // rejects an indefinite chunk, so chunks can never nest.
                if (b >> 5 != major) throw new CborException("bad-chunk");
                long cl = Arg(b & 0x1F);
                if (cl < 0) throw new CborException("bad-chunk");
                sb.Append(Str(major, cl));
                // The total is checked after each chunk because each chunk only passes the
                // per-chunk cap; for example two chunks of 1,048,576 bytes are each allowed but
                // their sum is not.
                if (sb.Length > MaxString) throw new CborException("string-too-large");
            }
            return sb.ToString();
        }

        public object? Value(int depth)
        {
            if (depth > MaxDepth) throw new CborException("too-deep");
            // Every value counts toward MaxItems, including map keys and tag contents, so the cap
            // limits the total work done and not just the number of table entries.
            Count();
            byte ib = Byte();
            int major = ib >> 5, info = ib & 0x1F;

            switch (major)
            {
                case 0: // unsigned
                    return CheckedInt(Arg(info), info);
                case 1: // negative: -1 - n
                    long n = Arg(info);
                    // CBOR stores a negative integer as -1 - n, so n is at most long.MaxValue
                    // after Arg and the result is at least long.MinValue without overflow. For
                    // example n = 4 decodes to -5.
                    return -1 - CheckedInt(n, info);
                case 2:
                case 3:
                    return Str(major, Arg(info));
                case 4:
                {
                    var list = new LuaTable();
                    long len = Arg(info);
                    // Each declared entry needs at least one byte, so a huge declared length fails
                    // later as truncated; this check rejects it early.
                    if (len > MaxItems) throw new CborException("too-many-items");
                    // Array indices start at 1 to match Lua tables.
                    long idx = 1;
                    for (long i = 0; len < 0 ? !AtBreak() : i < len; i++)
                    {
                        var v = Value(depth + 1);
                        // A null element is skipped but idx still advances, so later elements keep
                        // their positions, as a Lua table with a nil hole would.
                        if (v is not null) list[idx] = v;
                        idx++;
                    }
                    return list;
                }
                case 5:
                {
                    var map = new LuaTable();
                    long len = Arg(info);
                    if (len > MaxItems) throw new CborException("too-many-items");
                    for (long i = 0; len < 0 ? !AtBreak() : i < len; i++)
                    {
                        var k = Value(depth + 1);
                        var v = Value(depth + 1);
                        // Null or table keys have no usable key form in the target table and are
                        // rejected outright.
                        if (k is null || k is LuaTable) throw new CborException("bad-key");
                        // A NaN key is unreferencable in Lua (nan ~= nan) and would
                        // silently lose data, which violates this type's own rule.
                        if (k is double kd && double.IsNaN(kd)) throw new CborException("bad-key");
                        // A null value leaves the key absent, the same as assigning nil in Lua.
                        if (v is not null) map[k] = v;
                    }
                    return map;
                }
                case 6:
                    // The tag number is read and dropped; the tagged value is
                    // decoded as if it stood alone.
                    Arg(info);
                    // The tagged value is read one level deeper, so a chain of tags still counts
                    // against MaxDepth.
                    return Value(depth + 1);
                case 7:
                    return info switch
                    {
                        20 => (object)false,
                        21 => true,
                        22 or 23 => null,
                        25 => (double)BinaryPrimitives.ReadHalfBigEndian(Take(2)),
                        26 => (double)BinaryPrimitives.ReadSingleBigEndian(Take(4)),
                        27 => BinaryPrimitives.ReadDoubleBigEndian(Take(8)),
                        _ => throw new CborException("bad-simple"),
                    };
            }
            throw new CborException("bad-major");
        }

        private static long CheckedInt(long v, int info)
        {
            // info 31 on a major 0 or 1 item would return -1 from Arg, which is not a valid
            // integer encoding.
            if (info == 31) throw new CborException("bad-int");
            return v;
        }
    }
}

public sealed class CborException(string reason) : Exception(reason);
