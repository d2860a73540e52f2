namespace ForeverScout.Core;

/// <summary>
/// Carries the reason and the source line where Lua parsing failed.
/// </summary>
public sealed class LuaParseException : ScoutException
{
    public string Reason { get; }
    public int Line { get; }
}
