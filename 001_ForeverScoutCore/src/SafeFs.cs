namespace ForeverScout.Core;

// SKELETON: to be written.
public static partial class SafeFs
{
    public enum Access { Read, Write }
    public static string AppDataDir => throw new NotImplementedException();
    public static void UseAppDataDir(string dir) => throw new NotImplementedException();
    public static bool FileExists(string path) => throw new NotImplementedException();
    public static bool DirectoryExists(string path) => throw new NotImplementedException();
    public static IEnumerable<string> GetDirectories(string path) => throw new NotImplementedException();
    public static IEnumerable<string> GetFiles(string path, string pattern) => throw new NotImplementedException();
    public static string ReadAllText(string path) => throw new NotImplementedException();
    public static void WriteAllText(string path, string text) => throw new NotImplementedException();
    public static byte[] ReadAllBytes(string path, long maxBytes) => throw new NotImplementedException();
    public static void WriteAllBytes(string path, byte[] data, Action<Action>? move = null) => throw new NotImplementedException();
    public static void DeleteFile(string path) => throw new NotImplementedException();
    public static void DeleteDirectory(string path) => throw new NotImplementedException();
    public static void MoveDirectory(string from, string to) => throw new NotImplementedException();
    public static void MoveFile(string from, string to) => throw new NotImplementedException();
    public static void CreateDirectory(string? path) => throw new NotImplementedException();
    public static DateTime? DirectoryWriteTimeUtc(string path) => throw new NotImplementedException();
    public static (long Length, DateTime Mtime)? Stat(string path) => throw new NotImplementedException();
    public static string Sha256Hex(string path, long maxBytes) => throw new NotImplementedException();
    public static IEnumerable<(string Path, long Length, DateTime LastWriteUtc)> ListReadable(string dir, string pattern) => throw new NotImplementedException();
    public static string Normalize(string path) => throw new NotImplementedException();
    public static string? AllowProbeRoot(string root) => throw new NotImplementedException();
    public static string? SetGameDir(string? gameDir) => throw new NotImplementedException();
    public static string? ReadWowInstallPath() => throw new NotImplementedException();
    public static IEnumerable<string> StandardWowRoots() => throw new NotImplementedException();
    public static bool AuctionFilesAllowed { get; set; }
    public static bool ShotCleanAllowed { get; set; }
    public static string? OwnAppImage => throw new NotImplementedException();
    public static void CopyOwnAppImageMode() => throw new NotImplementedException();
    public static void ReplaceOwnAppImage() => throw new NotImplementedException();
    public static string? OwnExeOverride => throw new NotImplementedException();
    public static IEnumerable<string> OwnExeLeftovers() => throw new NotImplementedException();
    public static void DeleteOwnScreenshot(string path) => throw new NotImplementedException();
    public static IDisposable? TryLockFile(string path) => throw new NotImplementedException();
    public static string Check(string path, Access access, bool makeDirs) => throw new NotImplementedException();
    public static void OpenWithShell(string path) => throw new NotImplementedException();
    public static bool AutostartEnabled => throw new NotImplementedException();
    public static void SetAutostart(bool on) => throw new NotImplementedException();
}
