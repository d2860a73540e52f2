/*
 * Checks ReleaseVerifier against manifests signed by a throwaway TestKey. A good manifest verifies
 * and yields the client file entry and the signer fingerprint, and the installer bytes are checked
 * against the manifest's hash. A change to a signed field or a different key is refused, while a
 * field added outside the signed list is ignored.
 */
using System.Security.Cryptography;
using System.Text;
using ForeverScout.Core;

namespace ForeverScout.Tests;

public class ReleaseVerifierTests
{
    /// <summary>
    /// The same bytes feed both clientSig and sha256, so VerifyFile has a matching pair to check.
    /// </summary>
    static readonly byte[] Installer = Encoding.ASCII.GetBytes("installer bytes");

    /// <summary>A manifest signed over its declared field list, with the client installer's own signature.</summary>
    static string Manifest(TestKey key) => key.Manifest(new()
    {
        ["client"] = "1.4.0", ["clientFile"] = "ForeverScout-1.4.0.exe",
        ["clientSig"] = key.FileSig(ReleaseKind.Client, "1.4.0", Installer),
        ["issued"] = "2025-01-02T03:04:05Z", ["sha256"] = ApiClient.Sha256Hex(Installer),
    });

    [Fact]
    public void GoodManifestAndInstallerVerify()
    {
        var key = new TestKey();
        var release = ReleaseVerifier.Verify(Manifest(key), key.Pem);

        Assert.True(release.SignedAll);
        Assert.Equal(("1.4.0", "ForeverScout-1.4.0.exe"), (release.Client, release.ClientFile.FileName));
        // The signer is the lowercase hex SHA-256 of the key's DER (SubjectPublicKeyInfo).
        var der = Convert.FromBase64String(key.Pem.Split('\n')[1]);
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(der)), release.Signer);
        ReleaseVerifier.VerifyFile(Installer, ReleaseKind.Client, release.ClientFile, key.Pem);
        // Appending one zero byte changes the SHA-256, and VerifyFile reports sha-mismatch.
        Assert.Equal("sha-mismatch", Assert.Throws<ApiException>(
            () => ReleaseVerifier.VerifyFile([.. Installer, 0], ReleaseKind.Client, release.ClientFile, key.Pem)).Code);
    }

    [Fact]
    public void ChangedSignedFieldOrAnotherKeyIsRefused()
    {
        var key = new TestKey();
        var json = Manifest(key);
        // Only the issued value changes; because that field is in the signed list, the signature
        // no longer matches.
        var changed = json.Replace("2025-01-02T03:04:05Z", "2030-01-02T03:04:05Z");
        Assert.Equal("signature-invalid", Assert.Throws<ApiException>(() => ReleaseVerifier.Verify(changed, key.Pem)).Code);
        Assert.Equal("signature-invalid", Assert.Throws<ApiException>(() => ReleaseVerifier.Verify(json, new TestKey().Pem)).Code);
    }

    [Fact]
    public void OnlyASignedBlockedListBlocksAddons()
    {
        var key = new TestKey();
        // blockedAddons is spliced in after signing by replacing the closing brace, so it is not
        // among the signed fields; Verify drops it, giving an empty list rather than an error.
        var added = Manifest(key).TrimEnd('}') + ",\"blockedAddons\":[\"1.0.0\"]}";
        Assert.Empty(ReleaseVerifier.Verify(added, key.Pem).BlockedAddons);
        var signed = key.Manifest(new() { ["blockedAddons"] = new[] { "1.0.0", "1.0.1" }, ["issued"] = "2025-01-02T03:04:05Z" });
        Assert.Equal(["1.0.0", "1.0.1"], ReleaseVerifier.Verify(signed, key.Pem).BlockedAddons);
        // Editing a value inside the signed list is refused outright.
        Assert.Equal("signature-invalid", Assert.Throws<ApiException>(() => ReleaseVerifier.Verify(signed.Replace("1.0.1", "1.0.2"), key.Pem)).Code);
    }
}
