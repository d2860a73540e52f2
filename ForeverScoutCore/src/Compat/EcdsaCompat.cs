using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;

namespace System.Security.Cryptography
{
    /// <summary>The signature layouts of .NET's ECDsa.VerifyData overload; net48 lacks the type.</summary>
    public enum DSASignatureFormat { IeeeP1363FixedFieldConcatenation, Rfc3279DerSequence }

    public static class ECDsaCompat
    {
        /// <summary>Verifies an r||s signature over the data's hash; only <see cref="BcECDsa"/> keys
        /// can, since Mono's ECDsa throws NotImplementedException.</summary>
        public static bool VerifyData(this ECDsa key, byte[] data, byte[] signature, HashAlgorithmName hash, DSASignatureFormat format)
        {
            if (format != DSASignatureFormat.IeeeP1363FixedFieldConcatenation || hash != HashAlgorithmName.SHA256)
                throw new NotSupportedException();
            return key.VerifyHash(SHA256.HashData(data), signature);
        }
    }

    /// <summary>
    /// An ECDSA public key verified through BouncyCastle, since ECDsa.Create throws on Mono.
    /// </summary>
    public sealed class BcECDsa : ECDsa
    {
        readonly ECPublicKeyParameters _key;

        /// <param name="spki">The key's DER SubjectPublicKeyInfo.</param>
        public BcECDsa(byte[] spki)
        {
            _key = PublicKeyFactory.CreateKey(spki) as ECPublicKeyParameters
                ?? throw new CryptographicException("not an EC public key");
            KeySizeValue = _key.Parameters.Curve.FieldSize;
        }

        /// <summary>The NIST name of the key's curve, such as P-256, or null for another curve or
        /// explicit parameters. (ECNamedCurveTable would name P-256 "prime256v1".)</summary>
        public string? CurveName => _key.Parameters is ECNamedDomainParameters named
            ? Org.BouncyCastle.Asn1.Nist.NistNamedCurves.GetName(named.Name) : null;

        /// <summary>Checks an r||s signature, each half the curve's size, over a hash.</summary>
        public override bool VerifyHash(byte[] hash, byte[] signature)
        {
            int half = (KeySizeValue + 7) / 8;
            if (signature.Length != 2 * half) return false;
            var signer = new ECDsaSigner();
            signer.Init(false, _key);
            return signer.VerifySignature(hash,
                new BigInteger(1, signature, 0, half), new BigInteger(1, signature, half, half));
        }

        public override byte[] SignHash(byte[] hash) => throw new NotSupportedException();
    }
}
