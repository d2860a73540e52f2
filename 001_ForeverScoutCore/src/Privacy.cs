namespace ForeverScout.Core;

// SKELETON: to be written.
public static class Privacy
{
    public static string FileKey(string path) => throw new NotImplementedException();
}
