namespace ForeverScout.Core;

// SKELETON: to be written.
public static class UploadLog
{
    public static string PathFor => throw new NotImplementedException();
    public static void Append(string kind, long bytes, string sha, string message) => throw new NotImplementedException();
}
