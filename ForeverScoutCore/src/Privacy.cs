using System.Text;

namespace ForeverScout.Core;

/// <summary>Keeps account names out of what the program stores about files.</summary>
public static class Privacy
{
    /// <summary>
    /// The key settings store per file: the file name and a short SHA-256 of the full path, lower
    /// case, so the files of two accounts stay apart while the key never shows the account name.
    /// </summary>
    public static string FileKey(string path)
    {
        string full;
        try { full = SafeFs.Normalize(path); }
        catch (SafeFsException) { full = path; }
        var hash = ApiClient.Sha256Hex(Encoding.UTF8.GetBytes(full.ToLowerInvariant()));
        return Path.GetFileName(full) + "#" + hash[..16];
    }
}
