/*
 * Tests how Settings persist and how they accept signed releases. Load reads settings.json from a
 * folder and falls back to settings.json.bak. Save writes the file and keeps the previous contents
 * as the backup. AcceptRelease checks an already verified release against a watermark for each
 * channel and a rule about full signing, and it records a revocation of the primary key when the
 * backup key signs it. The Release helper verifies each manifest against both public keys, so the
 * tests work with the same verified release the program would get.
 */
using ForeverScout.Core;

namespace ForeverScout.Tests;

/// <summary>
/// Puts these tests in the "Process" collection, so xUnit runs them one at a time with the other
/// classes in it.
/// </summary>
[Collection("Process")]
public sealed class SettingsTests : IDisposable
{
    private readonly TempDir _tmp = new();
    /// <summary>
    /// Two independent P-256 keys, in the roles of primary and backup; Release trusts both PEMs and
    /// Accept passes both fingerprints.
    /// </summary>
    private readonly TestKey _primary = new(), _backup = new();

    public void Dispose() => _tmp.Dispose();

    /// <summary>
    /// Settings.Load gets the "app" folder, so this resolves a file name inside that same folder.
    /// </summary>
    private string File(string name = "settings.json") => _tmp["app/" + name];

    /// <summary>A release as the program gets it: verified against both trusted keys.</summary>
    private SignedRelease Release(TestKey by, string issued, bool all = true, string? revokes = null)
    {
        // Only "issued" and, when given, "primaryRevoked" are signed fields; TestKey.Manifest adds
        // the format version and the signature.
        var fields = new Dictionary<string, object> { ["issued"] = issued };
        if (revokes is not null) fields["primaryRevoked"] = revokes;
        // With all false, the manifest carries signature2 over the fixed field set, which is what
        // counts as partly signed below.
        return ReleaseVerifier.Verify(by.Manifest(fields, all), _primary.Pem + "\n" + _backup.Pem);
    }

    /// <summary>
    /// AcceptRelease gets both trusted fingerprints, so it can tell which key signed the release.
    /// </summary>
    private SignedRelease Accept(Settings s, SignedRelease r, bool beta = false) => s.AcceptRelease(r, beta, _primary.Fingerprint, _backup.Fingerprint);

    [Fact]
    public void SaveAndLoadKeepUnknownKeysAndABackup()
    {
        // The seed has a key Settings doesn't know and a Shots entry whose value is null; the test
        // expects the first to survive Save and the null entry to be dropped on Load.
        _tmp.Write("app/settings.json", "{\"GameDir\":\"/games/wow\",\"FromANewerClient\":{\"x\":[1,2]},\"Shots\":{\"a\":null}}");
        var s = Settings.Load(_tmp["app"]);
        Assert.Equal("/games/wow", s.GameDir);
        Assert.Empty(s.Shots);
        s.Points = 42;
        // The key is written in mixed case and read back in lower case after a reload, so
        // UploadedSha matches keys without regard to case.
        s.UploadedSha["Acc/ForeverScout.lua"] = "ab";
        s.Save();

        var again = Settings.Load(_tmp["app"]);
        Assert.Equal(42, again.Points);
        Assert.Equal("ab", again.UploadedSha["acc/foreverscout.lua"]);
        Assert.Contains("\"FromANewerClient\"", System.IO.File.ReadAllText(File()));
        // The backup holds the contents the file had before this Save.
        Assert.Contains("/games/wow", System.IO.File.ReadAllText(File("settings.json.bak")));
    }

    [Fact]
    public void DamagedSettingsFallBackToTheBackupWhichIsNeverOverwrittenWithDamage()
    {
        _tmp.Write("app/settings.json.bak", "{\"ContributorName\":\"Ann\"}");
        // Cut-off JSON, so Load must fall back to the backup.
        _tmp.Write("app/settings.json", "{\"ContributorName\":\"Bo");
        var s = Settings.Load(_tmp["app"]);
        Assert.Equal("Ann", s.ContributorName);

        s.Save();
        // Saving over a damaged main file leaves the backup byte for byte as it was.
        Assert.Equal("{\"ContributorName\":\"Ann\"}", System.IO.File.ReadAllText(File("settings.json.bak")));
        Assert.Equal("Ann", Settings.Load(_tmp["app"]).ContributorName);
        // Neither file readable: defaults, never an exception.
        _tmp.Write("app/settings.json", "");
        // "[" starts valid JSON but never ends, so neither file parses.
        _tmp.Write("app/settings.json.bak", "[");
        Assert.Null(Settings.Load(_tmp["app"]).ContributorName);
    }

    [Fact]
    public void ReleaseWatermarkOnlyMovesForwardPerChannel()
    {
        var s = Settings.Load(_tmp["app"]);
        Accept(s, Release(_primary, "2025-02-01T10:00:00Z"));
        Assert.Equal("2025-02-01T10:00:00Z", Settings.Load(_tmp["app"]).ReleaseIssued);

        // An issue time earlier than the stored watermark fails with code release-stale.
        Assert.Equal("release-stale", Assert.Throws<ApiException>(() => Accept(s, Release(_primary, "2025-01-31T10:00:00Z"))).Code);
        // The same instant written another way is not newer and keeps the stored spelling.
        Accept(s, Release(_primary, "2025-02-01T11:00:00+01:00"));
        Assert.Equal("2025-02-01T10:00:00Z", s.ReleaseIssued);
        // The beta channel has its own watermark.
        Accept(s, Release(_primary, "2025-01-15T00:00:00Z"), beta: true);
        Assert.Equal("2025-01-15T00:00:00Z", s.ReleaseIssuedBeta);
        // Once a fully signed release was seen, a partly signed one is refused on that channel.
        Assert.True(s.ReleaseSignedAll);
        Assert.Equal("signature-missing", Assert.Throws<ApiException>(() => Accept(s, Release(_primary, "2025-03-01T00:00:00Z", all: false))).Code);
        // A settings folder that has never seen a fully signed release still accepts a partly
        // signed one.
        Accept(Settings.Load(_tmp["fresh"]), Release(_primary, "2025-03-01T00:00:00Z", all: false));
    }

    [Fact]
    public void BackupKeyRevokingThePrimaryRotatesForGood()
    {
        var s = Settings.Load(_tmp["app"]);
        Accept(s, Release(_primary, "2025-05-01T00:00:00Z"));
        // The primary cannot revoke itself, and a partly signed manifest carries no revocation.
        Accept(s, Release(_primary, "2025-05-02T00:00:00Z", revokes: _primary.Fingerprint));
        // Signed by the backup but only partly, so the revocation is refused.
        Assert.Throws<ApiException>(() => Accept(s, Release(_backup, "2025-05-03T00:00:00Z", all: false, revokes: _primary.Fingerprint)));
        Assert.Null(s.RevokedKey);

        // The rotation is taken even though it was issued before the watermark, and it sets both channels.
        Accept(s, Release(_backup, "2025-04-01T00:00:00Z", revokes: _primary.Fingerprint));
        var after = Settings.Load(_tmp["app"]);
        Assert.Equal((_primary.Fingerprint, "2025-04-01T00:00:00Z", "2025-04-01T00:00:00Z"), (after.RevokedKey, after.ReleaseIssued, after.ReleaseIssuedBeta));

        // After the rotation the primary key no longer verifies, even for a release newer than the
        // watermark.
        Assert.Equal("signature-invalid", Assert.Throws<ApiException>(() => Accept(after, Release(_primary, "2025-06-01T00:00:00Z"))).Code);
        Accept(after, Release(_backup, "2025-06-01T00:00:00Z"));
        Assert.Equal("2025-06-01T00:00:00Z", after.ReleaseIssued);
    }
}
