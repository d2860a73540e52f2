using System.Globalization;
using System.Text;

namespace ForeverScout.Core;

/// <summary>
/// Reads a WoW SavedVariables file: top-level <c>Name = value</c> assignments whose values are
/// tables, strings, numbers, booleans or nil, as the game's Lua 5.1 writes them.
///
/// Lua strings are byte strings: <see cref="ParseGlobals"/> decodes them as UTF-8,
/// <see cref="ParseGlobalsRaw"/> keeps each byte as one char (0-255) so binary data survives.
/// Integers read as long, anything with a fraction or exponent as double. A cut-off or malformed
/// file throws <see cref="LuaParseException"/>, so a save the game is still writing reads as
/// incomplete rather than as a smaller file.
/// </summary>
public static class LuaParser
{
    /// <summary>
    /// Deepest table nesting read; a file of nested <c>{</c> from a hostile producer fails here
    /// instead of overflowing the stack. Real saves are a handful of levels deep.
    /// </summary>
    public const int MaxDepth = 100;

    private static readonly HashSet<string> Keywords = new(StringComparer.Ordinal)
    {
        "and", "break", "do", "else", "elseif", "end", "false", "for", "function", "if", "in",
        "local", "nil", "not", "or", "repeat", "return", "then", "true", "until", "while",
    };

    /// <summary>
    /// The one form of a Lua key: numbers that Lua treats as equal become one value, so a whole
    /// double such as 3.0 and the integer 3 are both the long 3. Other keys pass unchanged.
    /// </summary>
    public static object NormalizeKey(object key) => key switch
    {
        int i => (long)i,
        // long.MinValue converts exactly to -2^63 and long.MaxValue rounds up to 2^63, so the
        // range check keeps the cast exact; NaN and infinities stay doubles.
        double d when d == Math.Floor(d) && d >= long.MinValue && d < long.MaxValue => (long)d,
        _ => key,
    };

    /// <summary>The file's globals by name, strings decoded as UTF-8; a nil global maps to null.</summary>
    public static Dictionary<string, object?> ParseGlobals(byte[] bytes) => new Reader(bytes, raw: false).Globals();

    /// <summary>As <see cref="ParseGlobals"/>, but every string byte becomes one char (Latin-1).</summary>
    public static Dictionary<string, object?> ParseGlobalsRaw(byte[] bytes) => new Reader(bytes, raw: true).Globals();

    private sealed class Reader(byte[] b, bool raw)
    {
        private int _pos;
        // Scratch space for strings with escapes or newlines to rewrite.
        private byte[] _buf = new byte[256];
        private int _len;

        public Dictionary<string, object?> Globals()
        {
            var globals = new Dictionary<string, object?>(StringComparer.Ordinal);
            while (true)
            {
                SkipSpace();
                if (_pos >= b.Length) return globals;
                // Lua allows an optional semicolon after each statement.
                if (b[_pos] == ';') { _pos++; continue; }
                var name = Name() ?? throw Fail("expected-name");
                if (Keywords.Contains(name)) throw Fail("expected-name");
                SkipSpace();
                Expect('=');
                // A later assignment to the same name wins, as it would when Lua runs the file.
                globals[name] = Value(0);
            }
        }

        private object? Value(int depth)
        {
            SkipSpace();
            if (_pos >= b.Length) throw Fail("unexpected-end");
            var c = b[_pos];
            switch (c)
            {
                case (byte)'{':
                    return Table(depth + 1);
                case (byte)'"':
                case (byte)'\'':
                    return Quoted(c);
                case (byte)'[':
                    return LongString() ?? throw Fail("unexpected-char");
                case (byte)'-':
                    // Unary minus ("--" was taken as a comment by SkipSpace). Bounded like tables,
                    // since each minus is one more level of recursion.
                    _pos++;
                    if (depth > MaxDepth) throw Fail("too-deep");
                    return Value(depth + 1) switch
                    {
                        long l => (object)unchecked(-l),
                        double d => (object)(-d),
                        _ => throw Fail("expected-number"),
                    };
            }
            if (IsDigit(c) || (c == '.' && _pos + 1 < b.Length && IsDigit(b[_pos + 1]))) return Number();
            return Name() switch
            {
                "true" => true,
                "false" => false,
                "nil" => null,
                null => throw Fail("unexpected-char"),
                _ => throw Fail("unexpected-name"),
            };
        }

        private LuaTable Table(int depth)
        {
            if (depth > MaxDepth) throw Fail("too-deep");
            _pos++; // {
            var t = new LuaTable();
            long next = 1;
            while (true)
            {
                SkipSpace();
                if (_pos >= b.Length) throw Fail("unexpected-end");
                if (b[_pos] == '}') { _pos++; return t; }

                object? key = null;
                bool positional = false;
                if (b[_pos] == '[' && !AtLongBracket())
                {
                    _pos++;
                    key = Value(depth);
                    SkipSpace();
                    Expect(']');
                    SkipSpace();
                    Expect('=');
                }
                else if (IsNameStart(b[_pos]) && NameKey() is { } name)
                {
                    key = name;
                }
                else positional = true;

                SkipSpace();
                var start = _pos;
                var value = Value(depth);
                if (positional)
                {
                    // A nil item still takes its index, so later items keep their positions.
                    key = next++;
                }
                else if (key is null) throw Fail("nil-key");
                else if (key is double d && double.IsNaN(d)) throw Fail("nan-key");
                else if (key is LuaTable) throw Fail("table-key");

                t[key] = value!;
                // The sections of a global's table (depth 1) get their size in the file, which the
                // stats show per kind; deeper tables are not measured, to keep big saves small.
                if (depth == 1 && value is not null) t.SourceLength[NormalizeKey(key)] = _pos - start;

                SkipSpace();
                if (_pos >= b.Length) throw Fail("unexpected-end");
                if (b[_pos] is (byte)',' or (byte)';') _pos++;
                else if (b[_pos] != '}') throw Fail("expected-}");
            }
        }

        /// <summary>
        /// A <c>name =</c> key: the name, with the position moved past the '='. Null, position
        /// unchanged, when the name is true/false/nil, which starts a positional value instead.
        /// </summary>
        private string? NameKey()
        {
            var at = _pos;
            var name = Name()!;
            if (name is "true" or "false" or "nil") { _pos = at; return null; }
            if (Keywords.Contains(name)) throw Fail("unexpected-name");
            SkipSpace();
            Expect('=');
            return name;
        }

        private string? Name()
        {
            if (_pos >= b.Length || !IsNameStart(b[_pos])) return null;
            var start = _pos;
            while (_pos < b.Length && (IsNameStart(b[_pos]) || IsDigit(b[_pos]))) _pos++;
            return Encoding.ASCII.GetString(b, start, _pos - start);
        }

        private object Number()
        {
            var start = _pos;
            if (b[_pos] == '0' && _pos + 1 < b.Length && (b[_pos + 1] | 0x20) == 'x')
            {
                _pos += 2;
                ulong v = 0;
                int digits = 0;
                // Wraps around past 64 bits, as Lua 5.3 reads hex integers.
                for (int h; _pos < b.Length && (h = HexValue(b[_pos])) >= 0; _pos++, digits++)
                    v = unchecked(v * 16 + (ulong)h);
                if (digits == 0 || EndsBadly()) throw Fail("bad-number");
                return unchecked((long)v);
            }

            bool whole = true;
            while (_pos < b.Length && IsDigit(b[_pos])) _pos++;
            if (_pos < b.Length && b[_pos] == '.')
            {
                whole = false;
                _pos++;
                while (_pos < b.Length && IsDigit(b[_pos])) _pos++;
            }
            if (_pos < b.Length && (b[_pos] | 0x20) == 'e')
            {
                whole = false;
                _pos++;
                if (_pos < b.Length && b[_pos] is (byte)'+' or (byte)'-') _pos++;
                if (_pos >= b.Length || !IsDigit(b[_pos])) throw Fail("bad-number");
                while (_pos < b.Length && IsDigit(b[_pos])) _pos++;
            }
            if (EndsBadly()) throw Fail("bad-number");

            var text = Encoding.ASCII.GetString(b, start, _pos - start);
            // An integer too large for a long reads as a double, as in Lua 5.3.
            if (whole && long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var l)) return l;
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return d;
            throw Fail("bad-number");
        }

        /// <summary>A number running straight into a letter, digit, '_' or '.' is malformed ("12ab", "1.2.3").</summary>
        private bool EndsBadly() => _pos < b.Length && (IsNameStart(b[_pos]) || IsDigit(b[_pos]) || b[_pos] == '.');

        private string Quoted(byte quote)
        {
            var start = ++_pos;
            // Fast path: no escapes, the bytes are the string.
            while (_pos < b.Length && b[_pos] != quote && b[_pos] != '\\' && b[_pos] != '\n' && b[_pos] != '\r') _pos++;
            if (_pos < b.Length && b[_pos] == quote) return Text(b, start, _pos++ - start);

            _len = 0;
            Append(b, start, _pos - start);
            while (true)
            {
                if (_pos >= b.Length) throw Fail("unfinished-string");
                var c = b[_pos];
                if (c == quote) { _pos++; return Text(_buf, 0, _len); }
                if (c is (byte)'\n' or (byte)'\r') throw Fail("unfinished-string");
                if (c != '\\') { Append(c); _pos++; continue; }

                _pos++;
                if (_pos >= b.Length) throw Fail("unfinished-string");
                c = b[_pos];
                switch (c)
                {
                    case (byte)'a': Append(7); _pos++; break;
                    case (byte)'b': Append(8); _pos++; break;
                    case (byte)'f': Append(12); _pos++; break;
                    case (byte)'n': Append(10); _pos++; break;
                    case (byte)'r': Append(13); _pos++; break;
                    case (byte)'t': Append(9); _pos++; break;
                    case (byte)'v': Append(11); _pos++; break;
                    case (byte)'\n':
                    case (byte)'\r':
                        // An escaped line break is one newline, whatever pair of bytes it was.
                        Append(10);
                        SkipNewline();
                        break;
                    default:
                        if (IsDigit(c))
                        {
                            // \ddd: up to three decimal digits, one byte.
                            int v = 0;
                            for (int i = 0; i < 3 && _pos < b.Length && IsDigit(b[_pos]); i++, _pos++) v = v * 10 + (b[_pos] - '0');
                            if (v > 255) throw Fail("bad-escape");
                            Append((byte)v);
                        }
                        else
                        {
                            // Lua 5.1 keeps any other escaped byte as itself: \\, \", \' and the rest.
                            Append(c);
                            _pos++;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// A long string at the position ([[...]], [==[...]==]), or null, position unchanged, when
        /// the '[' does not open one.
        /// </summary>
        private string? LongString()
        {
            var level = LongBracketLevel();
            if (level < 0) return null;
            _pos += level + 2;
            // A line break right after the opening bracket is not part of the string.
            if (_pos < b.Length && b[_pos] is (byte)'\n' or (byte)'\r') SkipNewline();
            var start = _pos;
            var end = FindClose(level) ?? throw Fail("unfinished-long-string");
            _pos = end + level + 2;
            if (Array.IndexOf(b, (byte)'\r', start, end - start) < 0) return Text(b, start, end - start);

            // Every line break inside reads as one "\n", as Lua reads it.
            _len = 0;
            for (var i = start; i < end; i++)
            {
                if (b[i] is (byte)'\n' or (byte)'\r')
                {
                    Append(10);
                    if (i + 1 < end && b[i + 1] is (byte)'\n' or (byte)'\r' && b[i + 1] != b[i]) i++;
                }
                else Append(b[i]);
            }
            return Text(_buf, 0, _len);
        }

        private bool AtLongBracket() => LongBracketLevel() >= 0;

        /// <summary>The number of '=' in a long bracket opening at the position, or -1.</summary>
        private int LongBracketLevel()
        {
            var i = _pos + 1;
            while (i < b.Length && b[i] == '=') i++;
            return i < b.Length && b[i] == '[' ? i - _pos - 1 : -1;
        }

        /// <summary>Where the closing bracket of the given level starts, or null at the end of the file.</summary>
        private int? FindClose(int level)
        {
            for (var i = _pos; i < b.Length; i++)
            {
                if (b[i] != ']') continue;
                var j = i + 1;
                while (j < b.Length && j - i - 1 < level && b[j] == '=') j++;
                if (j - i - 1 == level && j < b.Length && b[j] == ']') return i;
            }
            return null;
        }

        /// <summary>Skips white space and comments: "--" to the end of the line, or a long bracket.</summary>
        private void SkipSpace()
        {
            while (_pos < b.Length)
            {
                var c = b[_pos];
                if (c is (byte)' ' or (byte)'\t' or (byte)'\n' or (byte)'\r' or 11 or 12) { _pos++; continue; }
                if (c != '-' || _pos + 1 >= b.Length || b[_pos + 1] != '-') return;
                _pos += 2;
                if (_pos < b.Length && b[_pos] == '[' && LongBracketLevel() is var level and >= 0)
                {
                    _pos += level + 2;
                    var end = FindClose(level) ?? throw Fail("unfinished-long-comment");
                    _pos = end + level + 2;
                }
                else
                {
                    while (_pos < b.Length && b[_pos] != '\n' && b[_pos] != '\r') _pos++;
                }
            }
        }

        /// <summary>Moves past one line break: \n, \r, \r\n or \n\r.</summary>
        private void SkipNewline()
        {
            var first = b[_pos++];
            if (_pos < b.Length && b[_pos] is (byte)'\n' or (byte)'\r' && b[_pos] != first) _pos++;
        }

        private void Expect(char c)
        {
            if (_pos >= b.Length) throw Fail("unexpected-end");
            if (b[_pos] != c) throw Fail("expected-" + c);
            _pos++;
        }

        private string Text(byte[] bytes, int start, int count)
            => raw ? Encoding.Latin1.GetString(bytes, start, count) : Encoding.UTF8.GetString(bytes, start, count);

        private void Append(byte c)
        {
            if (_len == _buf.Length) Array.Resize(ref _buf, _buf.Length * 2);
            _buf[_len++] = c;
        }

        private void Append(byte[] bytes, int start, int count)
        {
            if (_len + count > _buf.Length) Array.Resize(ref _buf, Math.Max(_buf.Length * 2, _len + count));
            Buffer.BlockCopy(bytes, start, _buf, _len, count);
            _len += count;
        }

        /// <summary>The error with the line it was found on; a cut-off file fails on its last line.</summary>
        private LuaParseException Fail(string reason)
        {
            int line = 1;
            for (var i = 0; i < _pos && i < b.Length; i++) if (b[i] == '\n') line++;
            return new LuaParseException(reason, line);
        }

        private static bool IsDigit(byte c) => c is >= (byte)'0' and <= (byte)'9';
        private static bool IsNameStart(byte c) => c is >= (byte)'a' and <= (byte)'z' or >= (byte)'A' and <= (byte)'Z' or (byte)'_';
        private static int HexValue(byte c) => c switch
        {
            >= (byte)'0' and <= (byte)'9' => c - '0',
            >= (byte)'a' and <= (byte)'f' => c - 'a' + 10,
            >= (byte)'A' and <= (byte)'F' => c - 'A' + 10,
            _ => -1,
        };
    }
}
