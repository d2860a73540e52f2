namespace ForeverScout;

// SKELETON: to be written.
internal static class ApplicationConfiguration
{
    public static void Initialize() => throw new NotImplementedException();
}
