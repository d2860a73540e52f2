using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ForeverScout.Core;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace ForeverScout.Tests;

public class ReleaseVerifierTests
{
    static readonly byte[] Installer = Encoding.ASCII.GetBytes("installer bytes");

    static (AsymmetricKeyParameter Key, string Pem, byte[] Der) NewKey()
    {
        var gen = new ECKeyPairGenerator("ECDSA");
        gen.Init(new ECKeyGenerationParameters(SecObjectIdentifiers.SecP256r1, new SecureRandom()));
        var pair = gen.GenerateKeyPair();
        var der = SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(pair.Public).GetDerEncoded();
        return (pair.Private, "-----BEGIN PUBLIC KEY-----\n" + Convert.ToBase64String(der) + "\n-----END PUBLIC KEY-----\n", der);
    }

    static string Sign(AsymmetricKeyParameter key, byte[] message)
    {
        var signer = SignerUtilities.GetSigner("SHA-256withPLAIN-ECDSA");
        signer.Init(true, key);
        signer.BlockUpdate(message, 0, message.Length);
        return Convert.ToBase64String(signer.GenerateSignature());
    }

    /// <summary>A manifest signed over its declared field list, with the client installer's own signature.</summary>
    static string Manifest(AsymmetricKeyParameter key)
    {
        var sha = ApiClient.Sha256Hex(Installer);
        var m = new Dictionary<string, object>
        {
            ["client"] = "1.4.0", ["clientFile"] = "ForeverScout-1.4.0.exe",
            ["clientSig"] = Sign(key, ReleaseVerifier.FileMessage(ReleaseKind.Client, "1.4.0", sha)),
            ["issued"] = "2025-01-02T03:04:05Z", ["sha256"] = sha,
            ["signed"] = "client,clientFile,clientSig,issued,sha256,signed,v", ["v"] = 1,
        };
        using var doc = JsonDocument.Parse(JsonSerializer.Serialize(m));
        var canonical = ReleaseVerifier.Canonical(doc.RootElement, ((string)m["signed"]).Split(','));
        m["signatureAll"] = Sign(key, Encoding.UTF8.GetBytes(canonical));
        return JsonSerializer.Serialize(m);
    }

    [Fact]
    public void GoodManifestAndInstallerVerify()
    {
        var (key, pem, der) = NewKey();
        var release = ReleaseVerifier.Verify(Manifest(key), pem);

        Assert.True(release.SignedAll);
        Assert.Equal(("1.4.0", "ForeverScout-1.4.0.exe"), (release.Client, release.ClientFile.FileName));
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(der)), release.Signer);
        ReleaseVerifier.VerifyFile(Installer, ReleaseKind.Client, release.ClientFile, pem);
        Assert.Equal("sha-mismatch", Assert.Throws<ApiException>(
            () => ReleaseVerifier.VerifyFile([.. Installer, 0], ReleaseKind.Client, release.ClientFile, pem)).Code);
    }

    [Fact]
    public void ChangedSignedFieldOrAnotherKeyIsRefused()
    {
        var (key, pem, _) = NewKey();
        var json = Manifest(key);
        var changed = json.Replace("2025-01-02T03:04:05Z", "2030-01-02T03:04:05Z");
        Assert.Equal("signature-invalid", Assert.Throws<ApiException>(() => ReleaseVerifier.Verify(changed, pem)).Code);
        Assert.Equal("signature-invalid", Assert.Throws<ApiException>(() => ReleaseVerifier.Verify(json, NewKey().Pem)).Code);
    }
}
