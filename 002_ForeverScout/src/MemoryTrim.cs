namespace ForeverScout;

// SKELETON: to be written.
internal static class MemoryTrim
{
    public static void Trim() => throw new NotImplementedException();
    public static void Release() => throw new NotImplementedException();
}
