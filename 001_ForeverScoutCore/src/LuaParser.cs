namespace ForeverScout.Core;

// SKELETON: to be written.
public static class LuaParser
{
    public static object NormalizeKey(object key) => throw new NotImplementedException();
    public static Dictionary<string, object?> ParseGlobals(byte[] bytes) => throw new NotImplementedException();
    public static Dictionary<string, object?> ParseGlobalsRaw(byte[] bytes) => throw new NotImplementedException();
}
