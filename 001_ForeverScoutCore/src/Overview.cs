namespace ForeverScout.Core;

// SKELETON: to be written.
public static class Overview
{
    public static int Clamp(int n) => throw new NotImplementedException();
    public static void Apply(Settings s, MeResult me) => throw new NotImplementedException();
    public static string PicturesLine(Settings s) => throw new NotImplementedException();
    public static string? PendingLine(Settings s) => throw new NotImplementedException();
}
