namespace ForeverScout;

// SKELETON: to be written.
internal static class KeyStore
{
    public static string? Load() => throw new NotImplementedException();
    public static void Save(string key) => throw new NotImplementedException();
    public static void Delete() => throw new NotImplementedException();
}
