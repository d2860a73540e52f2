using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ForeverScout.Core;

/// <summary>
/// Verification of the signed release manifest and of the installer files it names.
/// </summary>
public static partial class ReleaseVerifier
{
    public static readonly string[] SignedFields = ["addon", "addonFile", "addonSha256", "addonSig", "client", "clientFile", "clientSig", "issued", "sha256", "v"];

    /// <summary>The Windows set with Lite and the setup installer.</summary>
    public static readonly string[] SignedFields2 = ["addon", "addonFile", "addonSha256", "addonSig", "client", "clientFile", "clientSig", "issued", "lite", "liteFile", "liteSha256", "liteSig", "setup", "setupFile", "setupSha256", "setupSig", "sha256", "v"];

    /// <summary>Windows Client+Lite plus macOS.</summary>
    public static readonly string[] SignedFields3 = ["addon", "addonFile", "addonSha256", "addonSig", "client", "clientFile", "clientSig", "issued", "lite", "liteFile", "liteSha256", "liteSig", "mac", "macFile", "macSha256", "macSig", "setup", "setupFile", "setupSha256", "setupSig", "sha256", "v"];

    /// <summary>The Windows set plus macOS and Linux artefacts.</summary>
    public static readonly string[] SignedFields5 = ["addon", "addonFile", "addonSha256", "addonSig", "client", "clientFile", "clientSig", "dmg", "dmgFile", "dmgSha256", "dmgSig", "issued", "linux", "linuxFile", "linuxSha256", "linuxSig", "lite", "liteFile", "liteSha256", "liteSig", "mac", "macFile", "macSha256", "macSig", "setup", "setupFile", "setupSha256", "setupSig", "sha256", "v"];

    public const int FormatVersion = 1;
    public const int MaxSignedFields = 200;
    public const int MaxNotice = 300;

    /// <summary>The name of a signed field.</summary>
    [GeneratedRegex("^[A-Za-z][A-Za-z0-9]{0,40}$")]
    private static partial Regex FieldName();

    /// <summary>
    /// Reads the signed-field list a manifest declares, or null when it declares none.
    /// The list must be strictly sorted, free of signature fields, and must name
    /// issued, signed and v.
    /// </summary>
    public static IReadOnlyList<string>? SignedListOf(JsonElement root)
    {
        if (!root.TryGetProperty("signed", out var ss) || ss.ValueKind == JsonValueKind.Null) return null;
        if (ss.ValueKind != JsonValueKind.String) throw new ApiException("signature-invalid", null, "signed");
        var fields = (ss.GetString() ?? "").Split(',');
        // At least three names, since issued, signed and v are required further down; the cap
        // bounds the work done on untrusted input.
        if (fields.Length is < 3 or > MaxSignedFields) throw new ApiException("signature-invalid", null, "signed");
        for (var i = 0; i < fields.Length; i++)
        {
            var k = fields[i];
            // A field named signature... would have to sign itself, so the list may not include
            // one.
            if (!FieldName().IsMatch(k) || k.StartsWith("signature", StringComparison.Ordinal))
                throw new ApiException("signature-invalid", null, "signed");
            // Strictly ascending ordinal order rejects duplicates and gives each set exactly one
            // spelling. For example "a,b,b" and "b,a" both fail.
            if (i > 0 && string.CompareOrdinal(fields[i - 1], k) >= 0)
                throw new ApiException("signature-invalid", null, "signed");
        }
        // issued, signed and v must be inside the signature: otherwise the field list itself, the
        // release time or the format version could be altered without breaking it.
        foreach (var required in new[] { "issued", "signed", "v" })
            if (Array.IndexOf(fields, required) < 0) throw new ApiException("signature-invalid", null, "signed");
        return fields;
    }

    /// <summary>The wire form of <c>^[A-Za-z0-9][A-Za-z0-9._-]{0,80}$</c>.</summary>
    [GeneratedRegex("^[A-Za-z0-9][A-Za-z0-9._-]{0,80}$")]
    private static partial Regex SafeName();

    /// <summary>A release version: up to four numeric parts and an optional suffix.</summary>
    [GeneratedRegex("^\\d{1,4}(\\.\\d{1,6}){0,3}([-+][0-9A-Za-z.]{1,20})?$")]
    private static partial Regex VersionRx();

    [GeneratedRegex("^[0-9a-f]{64}$")]
    private static partial Regex Sha256Rx();

    /// <summary>A file name safe to use verbatim on disk — remote input becomes a path component.</summary>
    public static bool SafeFileName(string? n) => n != null && SafeName().IsMatch(n);

    public static bool HasKey(string? pem) => pem != null && pem.Contains("-----BEGIN PUBLIC KEY-----", StringComparison.Ordinal);

    /// <summary>
    /// A JSON object of the given signed fields, in list order, with compact separators —
    /// absent or null fields appear literally as <c>null</c>. Only string, integer and
    /// string-list fields are signed, so only those are handled; anything else is refused
    /// rather than guessed at.
    /// </summary>
    public static string Canonical(JsonElement root) => Canonical(root, SignedFields);

    public static string Canonical(JsonElement root, IReadOnlyList<string> fields)
    {
        var sb = new StringBuilder("{");
        var first = true;
        foreach (var name in fields)
        {
            if (!first) sb.Append(',');
            first = false;
            AppendString(sb, name);
            sb.Append(':');
            // An absent field and a JSON null give the same bytes, so removing a signed field that
            // was null keeps the signature valid, while removing one that held a value breaks it.
            if (!root.TryGetProperty(name, out var v) || v.ValueKind == JsonValueKind.Null)
            {
                sb.Append("null");
                continue;
            }
            switch (v.ValueKind)
            {
                case JsonValueKind.String:
                    AppendString(sb, v.GetString()!);
                    break;
                // Only whole numbers that fit in 64 bits are accepted; 1.0 or 1e3 are refused
                // instead of being written in some other form that the signer might not have
                // produced.
                case JsonValueKind.Number when v.TryGetInt64(out var n):
                    sb.Append(n.ToString(CultureInfo.InvariantCulture));
                    break;
                // A list of strings, such as blockedAddons, as JSON.stringify writes it.
                case JsonValueKind.Array when v.EnumerateArray().All(e => e.ValueKind == JsonValueKind.String):
                    sb.Append('[');
                    foreach (var e in v.EnumerateArray())
                    {
                        if (sb[sb.Length - 1] != '[') sb.Append(',');
                        AppendString(sb, e.GetString()!);
                    }
                    sb.Append(']');
                    break;
                default:
                    throw new ApiException("signature-invalid", null, name);
            }
        }
        return sb.Append('}').ToString();
    }

    /// <summary>
    /// JSON string escaping equivalent to JS <c>JSON.stringify</c>: control characters and
    /// lone surrogates are escaped, well-formed surrogate pairs pass through as they are.
    /// </summary>
    private static void AppendString(StringBuilder sb, string s)
    {
        sb.Append('"');
        for (var i = 0; i < s.Length; i++)
        {
            var ch = s[i];
            if (char.IsHighSurrogate(ch) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]))
            {
                sb.Append(ch).Append(s[++i]);
                continue;
            }
            switch (ch)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                case '\b': sb.Append("\\b"); break;
                case '\f': sb.Append("\\f"); break;
                default:
                    if (ch < 0x20 || char.IsSurrogate(ch)) sb.Append("\\u").Append(((int)ch).ToString("x4"));
                    else sb.Append(ch);
                    break;
            }
        }
        sb.Append('"');
    }

    /// <summary>
    /// The bytes the signature covers for a signed installer. Domain-separated, and covers
    /// the version and the kind as well as the hash, so a signed installer cannot be replayed
    /// as another kind or as an older version to present downgrade offers.
    /// </summary>
    public static byte[] FileMessage(ReleaseKind kind, string version, string sha256)
        => Encoding.UTF8.GetBytes($"ForeverScout-file/v1\n{KindName(kind)}\n{version}\n{sha256.ToLowerInvariant()}");

    public static string KindName(ReleaseKind kind) => kind switch
    {
        ReleaseKind.Client => "client",
        ReleaseKind.Lite => "lite",
        ReleaseKind.Mac => "mac",
        ReleaseKind.Linux => "linux",
        _ => "addon",
    };

    /// <summary>One PEM public key block.</summary>
    [GeneratedRegex("-----BEGIN PUBLIC KEY-----[A-Za-z0-9+/=\\s]+-----END PUBLIC KEY-----")]
    private static partial Regex PemBlock();

    /// <summary>
    /// One ECDSA P-256 public key per PEM block, at most <see cref="Max"/> of them.
    /// </summary>
    private sealed partial class KeySet : IDisposable
    {
        public const int Max = 4;

        private readonly List<(ECDsa Key, string Fingerprint)> _keys;

        /// <summary>
        /// Reads each PEM block in turn; a block that is not a P-256 public key fails the whole set,
        /// so a damaged key list never verifies against fewer keys than it names.
        /// </summary>
        public KeySet(string publicKeyPem)
        {
            _keys = [];
            foreach (Match m in PemBlock().Matches(publicKeyPem ?? ""))
            {
                if (_keys.Count == Max) break;
                var b64 = m.Value.Replace("-----BEGIN PUBLIC KEY-----", "").Replace("-----END PUBLIC KEY-----", "");
                byte[] der;
                BcECDsa key;
                try
                {
                    der = Convert.FromBase64String(string.Concat(b64.Where(c => !char.IsWhiteSpace(c))));
                    key = new BcECDsa(der);
                }
                catch (Exception ex) when (ex is FormatException or ArgumentException or CryptographicException or InvalidCastException or IOException)
                {
                    throw new InvalidOperationException("bad public key", ex);
                }
                if (key.CurveName != "P-256") { key.Dispose(); throw new InvalidOperationException("not a P-256 key"); }
                _keys.Add((key, ApiClient.Sha256Hex(der)));
            }
            if (_keys.Count == 0) throw new InvalidOperationException("no public key");
        }

        /// <summary>
        /// Throws if the PEM gave no key, so Fingerprint fails on an empty key set rather than
        /// returning nothing.
        /// </summary>
        public string First => _keys[0].Fingerprint;

        /// <summary>The fingerprint of the key the signature matched, or null.</summary>
        public string? Verify(byte[] data, string? b64)
        {
            if (string.IsNullOrWhiteSpace(b64)) return null;
            byte[] raw;
            try { raw = Convert.FromBase64String(b64.Trim()); } catch (FormatException) { return null; }
            // An IEEE P1363 P-256 signature is r and s at 32 bytes each, 64 in total; a
            // DER-encoded signature is refused here.
            if (raw.Length != 64) return null;
            foreach (var (key, fp) in _keys)
                if (key.VerifyData(data, raw, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                    return fp;
            return null;
        }

        public void Dispose()
        {
            foreach (var (key, _) in _keys) key.Dispose();
            _keys.Clear();
        }
    }

    /// <summary>Fingerprint of the signing key's public half — the first contiguous PEM block only.</summary>
    public static string Fingerprint(string publicKeyPem)
    {
        using var ks = new KeySet(publicKeyPem);
        return ks.First;
    }

    public static SignedRelease Verify(string json, string publicKeyPem) => Verify(json, publicKeyPem, false, false);

    public static SignedRelease VerifyLinux(string json, string publicKeyPem) => Verify(json, publicKeyPem, false, true);

    public static SignedRelease VerifyMac(string json, string publicKeyPem) => Verify(json, publicKeyPem, true, false);

    private static SignedRelease Verify(string json, string publicKeyPem, bool mac, bool linux)
    {
        try
        {
            return VerifyCore(json, publicKeyPem, mac, linux);
        }
        catch (InvalidOperationException)
        {
            throw new ApiException("bad-response", null);
        }
    }

    private static SignedRelease VerifyCore(string json, string publicKeyPem, bool mac, bool linux)
    {
        using var keys = new KeySet(publicKeyPem);
        JsonDocument parsed;
        try { parsed = JsonDocument.Parse(json); }
        catch (JsonException) { throw new ApiException("bad-response", null); }
        // Parse happens before the using statement so that a JsonException gets its own mapping;
        // the document is still disposed on every path after that.
        using var doc = parsed;
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
            throw new ApiException("bad-response", null);

        HashSet<string>? covered = null;
        var allSig = NonBlankString(root, "signatureAll");
        string signer;

        // A manifest carrying signatureAll is checked against the field list it declares.
        if (allSig != null)
        {
            var fields = SignedListOf(root)
                ?? throw new ApiException("signature-invalid", null, "signed");
            // Any trusted key may match; the matching key's fingerprint is kept as the signer.
            // SignedListOf refuses a declared list that does not name v, so the format version is
            // always signed on this path.
            signer = keys.Verify(Encoding.UTF8.GetBytes(Canonical(root, fields)), allSig)
                ?? throw new ApiException("signature-invalid", null);
            covered = new HashSet<string>(fields, StringComparer.Ordinal);
        }
        else if (linux)
        {
            var b = NonBlankString(root, "signature5") ?? throw new ApiException("signature-missing", null);
            signer = keys.Verify(Encoding.UTF8.GetBytes(Canonical(root, SignedFields5)), b)
                ?? throw new ApiException("signature-invalid", null);
        }
        else if (mac)
        {
            var b = NonBlankString(root, "signature3") ?? throw new ApiException("signature-missing", null);
            signer = keys.Verify(Encoding.UTF8.GetBytes(Canonical(root, SignedFields3)), b)
                ?? throw new ApiException("signature-invalid", null);
        }
        else
        {
            var b = NonBlankString(root, "signature2") ?? throw new ApiException("signature-missing", null);
            signer = keys.Verify(Encoding.UTF8.GetBytes(Canonical(root, SignedFields2)), b)
                ?? throw new ApiException("signature-invalid", null);
        }

        // Checked only after the signature, so the version compared is the one the signer
        // committed to.
        if (!root.TryGetProperty("v", out var vEl) || vEl.ValueKind != JsonValueKind.Number || !vEl.TryGetInt32(out var v) || v != FormatVersion)
            throw new ApiException("bad-response", null, "v");

        var blocked = new List<string>();
        // Only a manifest whose declared list signs blockedAddons can block add-on versions.
        if (covered?.Contains("blockedAddons") == true
            && root.TryGetProperty("blockedAddons", out var ba) && ba.ValueKind == JsonValueKind.Array)
            foreach (var e in ba.EnumerateArray())
                if (e.ValueKind == JsonValueKind.String && VersionRx().IsMatch(e.GetString()!))
                    blocked.Add(e.GetString()!);

        string? Field(string field) => CoveredString(root, covered, field);

        return new SignedRelease
        {
            Client = Field("client"),
            Addon = Field("addon"),
            ClientFile = ReleaseFileOf(ReleaseKind.Client, root, "client", "clientFile", "sha256", "clientSig", covered),
            AddonFile = ReleaseFileOf(ReleaseKind.Addon, root, "addon", "addonFile", "addonSha256", "addonSig", covered),
            Lite = Field("lite"),
            LiteFile = ReleaseFileOf(ReleaseKind.Lite, root, "lite", "liteFile", "liteSha256", "liteSig", covered),
            Mac = mac || covered != null ? Field("mac") : null,
            MacFile = mac || covered != null ? ReleaseFileOf(ReleaseKind.Mac, root, "mac", "macFile", "macSha256", "macSig", covered) : null,
            Linux = linux || covered != null ? Field("linux") : null,
            LinuxFile = linux || covered != null
                ? ReleaseFileOf(ReleaseKind.Linux, root, "linux", "linuxFile", "linuxSha256", "linuxSig", covered)
                : null,
            Issued = Field("issued"),
            BlockedAddons = blocked,
            Notice = Notice(root, "notice", covered),
            NoticeEn = Notice(root, "noticeEn", covered),
            // Only a manifest signed over its declared list can switch features off.
            Off = covered == null ? Array.Empty<string>() : Features.Parse(Field("off")),
            Signer = signer,
            HasSignature2 = true,
            HasSignature3 = mac || covered?.Contains("mac") == true,
            SignedAll = covered != null,
            MinClient = covered != null && Field("minClient") is { } m && VersionRx().IsMatch(m) ? m : null,
            // Only a manifest signed over its declared list can revoke the primary key.
            RevokedKey = covered != null
                ? Field("primaryRevoked")?.ToLowerInvariant() is { } rk && Sha256Rx().IsMatch(rk) ? rk : null
                : null,
        };
    }

    /// <summary>
    /// Reads one kind's file fields, or null when its version or file name is absent;
    /// throws when the rest of them is missing or malformed.
    /// </summary>
    private static ReleaseFile? ReleaseFileOf(
        ReleaseKind kind, JsonElement root, string verField, string fileField, string shaField, string sigField,
        HashSet<string>? covered)
    {
        // Under a declared list, an uncovered field reads as absent, so values the server adds
        // unsigned are ignored.
        string? Field(string n)
            => (covered == null || covered.Contains(n)) && root.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

        var ver = Field(verField);
        var name = Field(fileField);
        // Without a version or file name this kind simply isn't offered; once both are present, a
        // missing hash or signature is an error.
        if (ver == null || name == null) return null;
        // Lowered before the check, so uppercase hex is accepted and stored in lowercase, the form
        // FileMessage signs.
        var shaHex = Field(shaField)?.ToLowerInvariant();
        var sig = Field(sigField);
        if (!VersionRx().IsMatch(ver) || !SafeFileName(name)) throw new ApiException("bad-response", null, fileField);
        if (shaHex == null || !Sha256Rx().IsMatch(shaHex)) throw new ApiException("sha-missing", null);
        if (string.IsNullOrWhiteSpace(sig)) throw new ApiException("signature-missing", null);
        return new ReleaseFile(kind, ver, name, shaHex, sig);
    }

    /// <summary>
    /// The manifest's announcement, after the signature — and ONLY if covered: a field the
    /// signature does not name is the server talking on its own.
    /// </summary>
    private static string? Notice(JsonElement root, string field, HashSet<string>? covered)
    {
        if (covered == null) return null;
        return CleanNotice(field, CoveredString(root, covered, field));
    }

    private static string? CleanNotice(string field, string? value)
    {
        if (value == null) return null;
        // Control characters become spaces before trimming; text is cut to MaxNotice UTF-16 units,
        // which can split a surrogate pair.
        return new string(value.Select(ch => char.IsControl(ch) ? ' ' : ch).ToArray()).Trim() switch
        {
            var s when s.Length == 0 => null,
            var s when s.Length > MaxNotice => s[..MaxNotice],
            var s => s,
        };
    }

    /// <summary>Reads a field by name, respecting the covered-field set and whether it is a string.</summary>
    private static string? CoveredString(JsonElement root, HashSet<string>? covered, string n)
        => (covered == null || covered.Contains(n)) && root.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    internal static string? NonBlankString(JsonElement r, string n) => r.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(v.GetString()) ? v.GetString() : null;

    /// <summary>Parses the server's ISO-8601 issue time, including fractional seconds and Z/±hh:mm offsets.</summary>
    public static bool TryParseIssued(string? issued, out DateTimeOffset at)
    {
        at = default;
        // The length limit rejects very long input before format parsing; 40 leaves room for seven
        // fractional digits plus an offset.
        if (issued is null or { Length: 0 or >= 40 }) return false;
        // Both with and without fractional seconds.
        return DateTimeOffset.TryParseExact(issued,
            ["yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK", "yyyy-MM-dd'T'HH:mm:ssK"],
            CultureInfo.InvariantCulture, DateTimeStyles.None, out at);
    }

    /// <summary>
    /// Accepts a manifest only if its issue time has not gone backwards —
    /// otherwise one signed release would be valid forever, including every version
    /// the signer has since found to be compromised. Returns the value to store: an
    /// equal time keeps the value it was first stored as, so the same release does
    /// not look new just because it was checked again.
    /// </summary>
    public static string AcceptIssued(string? issued, string? highestSeen)
    {
        if (!TryParseIssued(issued, out var at)) throw new ApiException("bad-response", null, "issued");
        // An unparseable stored value is treated as no history, and the new time is accepted.
        if (TryParseIssued(highestSeen, out var high))
        {
            // Times are compared as instants, so the same moment written with different offsets
            // counts as equal.
            if (at < high) throw new ApiException("release-stale", null);
            if (at == high) return highestSeen!;
        }
        return issued!;
    }

    /// <summary>
    /// Confirms an installer's bytes against its own signed hash and signature: the hash
    /// ties the bytes to the manifest that named them, the signature ties them to the
    /// trusted key.
    /// </summary>
    public static void VerifyFile(byte[] data, ReleaseKind kind, ReleaseFile file, string publicKeyPem)
    {
        if (file.Kind != kind) throw new ApiException("signature-invalid", null);
        using var ks = new KeySet(publicKeyPem);
        // The hash is taken from the downloaded bytes, not from the manifest, so the signature
        // covers what was actually received.
        var digest = ApiClient.Sha256Hex(data);
        // Both values are lowercase hex of the same length here; FixedTimeEquals returns false on
        // a length mismatch.
        if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(digest), Encoding.ASCII.GetBytes(file.Sha256)))
            throw new ApiException("sha-mismatch", null);
        // The message includes kind and version, so a Lite signature won't pass for Client, nor an
        // old version's signature for a new one.
        if (ks.Verify(FileMessage(kind, file.Version, digest), file.Signature) is null) throw new ApiException("signature-invalid", null);
    }
}
