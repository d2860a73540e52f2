using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace System.Text.RegularExpressions;

/// <summary>
/// net48 has no regex source generator: the attribute carries the pattern, and
/// <see cref="CompiledRegex.Of"/> builds the regex for the partial method that bears it.
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class GeneratedRegexAttribute(string pattern, RegexOptions options = RegexOptions.None) : Attribute
{
    public string Pattern { get; } = pattern;
    public RegexOptions Options { get; } = options;
}

public static class CompiledRegex
{
    static readonly ConcurrentDictionary<(Type, string), Regex> Cache = new();

    /// <summary>The regex named by the [GeneratedRegex] on the calling partial method of <paramref name="owner"/>.</summary>
    public static Regex Of(Type owner, [CallerMemberName] string method = "") =>
        Cache.GetOrAdd((owner, method), k =>
        {
            var attr = k.Item1.GetMethod(k.Item2, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static)!
                .GetCustomAttribute<GeneratedRegexAttribute>()!;
            return new Regex(attr.Pattern, attr.Options | RegexOptions.Compiled);
        });
}
