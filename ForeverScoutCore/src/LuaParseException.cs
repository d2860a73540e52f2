/*
 * Parse error that keeps its reason and line, both also joined into the message.
 */
namespace ForeverScout.Core;

public sealed class LuaParseException(string reason, int line) : ScoutException("lua-parse", $"{reason} (line {line})")
{
    public string Reason { get; } = reason;
    public int Line { get; } = line;
}
