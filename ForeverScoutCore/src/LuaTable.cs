/*
 * Stores Lua table entries in a dictionary keyed through LuaParser.NormalizeKey, while a parallel
 * list keeps first-insertion order for Keys and Pairs. Assigning null deletes an entry, as Lua nil
 * does, so the dictionary and the list stay in step.
 */
using System.Collections.Generic;
using System.Linq;

namespace ForeverScout.Core;

/// <summary>Lua table: number, string, boolean, nil; hashed.</summary>
public sealed class LuaTable
{
    private readonly Dictionary<object, object> _map = new();

    public Dictionary<object, int> SourceLength { get; } = new();

    /// <summary>Keys in first-insertion order.</summary>
    private readonly List<object> _order = new();

    public int Count => _map.Count;
    public IEnumerable<object> Keys => _order;
    public IEnumerable<KeyValuePair<object, object>> Pairs => _order.Select(k => new KeyValuePair<object, object>(k, _map[k]));

    public object this[object key]
    {
        get => _map.TryGetValue(LuaParser.NormalizeKey(key), out var v) ? v : null;
        set
        {
            var k = LuaParser.NormalizeKey(key);
            if (value == null)
            {
                // The linear list removal runs only when the key was actually present.
                if (_map.Remove(k)) _order.Remove(k);
            }
            else
            {
                if (!_map.ContainsKey(k)) _order.Add(k);
                _map[k] = value;
            }
        }
    }

    public LuaTable Table(object key) => this[key] as LuaTable;
    public string Str(object key) => this[key] as string;
    /// <summary>
    /// Whole doubles convert, so 3.0 gives 3, while 3.5 or a string gives null.
    /// </summary>
    public long? Int(object key) => this[key] switch { long l => l, double d when d == System.Math.Floor(d) => (long)d, _ => null };
    public double? Num(object key) => this[key] switch { long l => l, double d => d, _ => null };

    /// <summary>Arrays: keys 1..n up to the first missing key.</summary>
    public IEnumerable<object> Array()
    {
        // Stops at the first gap, so keys 1, 2 and 4 yield two values.
        for (long i = 1; _map.ContainsKey(i); i++) yield return _map[i];
    }
}
