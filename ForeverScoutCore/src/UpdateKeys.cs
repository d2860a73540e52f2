namespace ForeverScout.Core;

/// <summary>
/// De publika nycklarna som uppdateringar verifieras mot, i en enda källa.
/// </summary>
public static class UpdateKeys
{
    /// <summary>Primärnyckeln.</summary>
    public const string PublicKeyPem =
        "-----BEGIN PUBLIC KEY-----\r\n" +
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEhi/2w4zEy5kqlaBpgtbmIuhXKsAo\r\n" +
        "P41EShGig47sfIt1S3TcJLW/fMuUEv9vG50x1nUwaAGfiK4ycufysxyqqw==\r\n" +
        "-----END PUBLIC KEY-----";

    /// <summary>Backupnyckeln, för det fall att primärnyckeln återkallas.</summary>
    public const string BackupPublicKeyPem =
        "-----BEGIN PUBLIC KEY-----\r\n" +
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAERxkLMSFcMG8aIOwjStHpP5E85YwL\r\n" +
        "5Ab9mg09GmLav5QIXtpaoFEWZbHdRNOA2F2foAcXe07bY/6b5W7NnuRCQw==\r\n" +
        "-----END PUBLIC KEY-----";

    /// <summary>
    /// Båda nycklarna, primärnyckeln först, åtskilda av en radbrytning.
    /// </summary>
    public static string All => PublicKeyPem + "\n" + BackupPublicKeyPem;

    /// <summary>
    /// Nycklarna att lita på: bara backupnyckeln om primärnyckeln är återkallad, annars båda.
    /// </summary>
    public static string Trusted(bool primaryRevoked)
        => primaryRevoked ? BackupPublicKeyPem : All;

    /// <summary>Fingeravtrycket på primärnyckeln.</summary>
    public static string PrimaryFingerprint => ReleaseVerifier.Fingerprint(PublicKeyPem);

    /// <summary>Fingeravtrycket på backupnyckeln.</summary>
    public static string BackupFingerprint => ReleaseVerifier.Fingerprint(BackupPublicKeyPem);
}
