namespace ForeverScout.Core;

// SKELETON: to be written.
public static class Features
{
    public static bool On(Settings s, string feature) => throw new NotImplementedException();
    public static IReadOnlyList<string> Parse(string? csv) => throw new NotImplementedException();
    public static void Apply(Settings s, SignedRelease release) => throw new NotImplementedException();
}
