using System.Text;
using System.Text.Json;
using ForeverScout.Core;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace ForeverScout.Tests;

/// <summary>A P-256 key of the test's own, signing manifests and files the way the release tool does.</summary>
public sealed class TestKey
{
    private readonly AsymmetricKeyParameter _private;

    public TestKey()
    {
        var gen = new ECKeyPairGenerator();
        gen.Init(new ECKeyGenerationParameters(X9ObjectIdentifiers.Prime256v1, new SecureRandom()));
        var pair = gen.GenerateKeyPair();
        _private = pair.Private;
        var der = SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(pair.Public).GetDerEncoded();
        Pem = "-----BEGIN PUBLIC KEY-----\n" + Convert.ToBase64String(der) + "\n-----END PUBLIC KEY-----";
    }

    public string Pem { get; }
    public string Fingerprint => ReleaseVerifier.Fingerprint(Pem);

    /// <summary>Base64 of the 64-byte r||s signature over data.</summary>
    public string Sign(byte[] data)
    {
        var signer = SignerUtilities.GetSigner("SHA-256withPLAIN-ECDSA");
        signer.Init(true, _private);
        signer.BlockUpdate(data, 0, data.Length);
        return Convert.ToBase64String(signer.GenerateSignature());
    }

    /// <summary>The signature a release file of this kind and version carries.</summary>
    public string FileSig(ReleaseKind kind, string version, byte[] data)
        => Sign(ReleaseVerifier.FileMessage(kind, version, ApiClient.Sha256Hex(data)));

    /// <summary>A manifest with format version 1, signed over all its fields (signatureAll), or else over
    /// the fixed Windows set (signature2).</summary>
    public string Manifest(Dictionary<string, object> fields, bool all = true)
    {
        var m = new SortedDictionary<string, object>(fields, StringComparer.Ordinal) { ["v"] = ReleaseVerifier.FormatVersion };
        IReadOnlyList<string> names = ReleaseVerifier.SignedFields2;
        if (all) m["signed"] = string.Join(",", names = m.Keys.Append("signed").OrderBy(k => k, StringComparer.Ordinal).ToArray());
        using (var doc = JsonDocument.Parse(JsonSerializer.Serialize(m)))
            m[all ? "signatureAll" : "signature2"] = Sign(Encoding.UTF8.GetBytes(ReleaseVerifier.Canonical(doc.RootElement, names)));
        return JsonSerializer.Serialize(m);
    }
}
