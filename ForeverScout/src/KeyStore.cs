using ForeverScout.Core;
using System.Security.Cryptography;
using System.Text;

namespace ForeverScout;

/// <summary>
/// The contributor key, in the app data folder, protected for the current user (DPAPI on
/// Windows; Mono keeps a per-user key of its own). Nobody else on the machine can read it back.
/// </summary>
internal static class KeyStore
{
    private static string FilePath => Path.Combine(SafeFs.AppDataDir, "key.bin");

    /// <summary>The saved key; null when there is none or it cannot be read or unprotected.</summary>
    public static string? Load()
    {
        try
        {
            if (!SafeFs.FileExists(FilePath)) return null;
            var data = ProtectedData.Unprotect(SafeFs.ReadAllBytes(FilePath, 64 * 1024), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(data);
        }
        catch (Exception e) when (e is CryptographicException or IOException or UnauthorizedAccessException or SafeFsException) { return null; }
    }

    /// <summary>
    /// Writes the key and reads it back. Throws when the key that comes back is not the one
    /// written: ContributorStore relies on the throw to keep an unstored key out of the settings.
    /// </summary>
    public static void Save(string key)
    {
        var data = ProtectedData.Protect(Encoding.UTF8.GetBytes(key), null, DataProtectionScope.CurrentUser);
        SafeFs.WriteAllBytes(FilePath, data);
        if (Load() != key) throw new ScoutException(ErrorCodes.Io, "key not stored");
    }

    public static void Delete() => SafeFs.DeleteFile(FilePath);
}
