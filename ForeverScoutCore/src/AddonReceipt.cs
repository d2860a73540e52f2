using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace ForeverScout.Core;

/// <summary>
/// The install-folder handoff: the bridge into the in-game dashboard UI. THE SECURITY BOUNDARY:
/// this module may ONLY ever write the Forever Scout add-on's own folder
/// (<see cref="AddonInstaller.TargetDir"/>) - never an arbitrary path - and only once
/// <see cref="AddonInstaller.InstalledVersion"/> has confirmed an intact install is there.
///
/// What it makes possible: after a successful upload the client rewrites a tiny generated file,
/// Receipt.lua, inside that folder. The next time the player opens the game, the add-on reads it
/// and shows a timestamped "your latest upload was N finds / M screenshots" row on its own panel.
///
/// Privacy posture: the generated file holds nothing but the moment of that upload and a few
/// counts - no character name, no path, no identity. <see cref="Parse"/> is the inverse of
/// <see cref="Render"/>.
/// </summary>
public static partial class AddonReceipt
{
    /// <summary>
    /// Bare filename only, never a path - the client supplies the directory. No directory
    /// component is ever taken from this value or from any input, so no value here can steer a
    /// write outside the folder the installer owns.
    /// </summary>
    public const string FileName = "Receipt.lua";

    /// <summary>
    /// The schema version this build writes, and the only one <see cref="Parse"/> accepts.
    /// </summary>
    public const int Format = 1;

    /// <summary>
    /// The full path the receipt would live at under this install's folder. Built on the same
    /// <see cref="AddonInstaller.TargetDir"/> the installer itself owns - it never resolves or
    /// accepts any directory of its own - so this can only ever name a file directly inside that
    /// one folder.
    /// </summary>
    public static string PathFor(GameDir dir) => Path.Combine(AddonInstaller.TargetDir(dir), FileName);

    /// <summary>
    /// Renders the receipt text. Every number is clamped BEFORE it reaches the string builder
    /// and written with the invariant culture, so no formatting can ever come out in a shape the
    /// Lua reader doesn't match (and an absurd figure can never become a giant digit run).
    /// Because the whole file is built from those clamped integer digits, the output is pure
    /// ASCII by construction. Unix line endings.
    /// </summary>
    public static string Render(Data d)
    {
        // Belt-and-braces: never trust the caller - a negative or absurd count still renders a
        // bounded, parseable digit run.
        static string N(long n) =>
            Math.Clamp(n, 0, 999999999L).ToString(CultureInfo.InvariantCulture);

        var tLine = $"ForeverScoutReceipt = {{ v = {Format}, t = {Math.Clamp(d.T, 0, 99999999999L).ToString(CultureInfo.InvariantCulture)}, finds = {N(d.Finds)}, shots = {N(d.Shots)}";

        var sb = new StringBuilder();
        sb.Append("-- ForeverScout: receipt for the latest upload. Written by the Forever Scout client after each upload -\n");
        sb.Append("-- numbers only. Do not edit; the client replaces this file.\n");
        sb.Append(tLine);
        if (d.Pending is int p)
            sb.Append($", pending = {N(p)}");
        if (d.PendingFinds is int pf)
            sb.Append($", pendingFinds = {N(pf)}");
        sb.Append(" }\n");
        return sb.ToString();
    }

    [GeneratedRegex(@"\A(?:--(?!\[)[^\r\n]*\r?\n)*ForeverScoutReceipt = \{ v = 1, t = ([0-9]{1,11}), finds = ([0-9]{1,9}), shots = ([0-9]{1,9})(?:, pending = ([0-9]{1,9}))?(?:, pendingFinds = ([0-9]{1,9}))? \}\r?\n?\z")]
    private static partial Regex Rx();

    /// <summary>
    /// Parses the receipt text back into a <see cref="Data"/>, or returns null on ANY mismatch.
    /// Pure, no file I/O.
    /// <para/>
    /// The pattern pins the exact field order - <c>pending</c> and <c>pendingFinds</c>, when
    /// present, come after <c>shots</c> and before the closing <c>' }'</c> - and its own
    /// <c>[0-9]{1,n}</c> caps bound every digit run, so the captured digits are read directly.
    /// </summary>
    public static Data? Parse(string? text)
    {
        if (string.IsNullOrEmpty(text) || text.Length > 2000)
            return null;

        var m = Rx().Match(text);
        if (!m.Success)
            return null;

        var t = long.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
        if (t <= 0)
            return null;

        static int? I(System.Text.RegularExpressions.Group g)
        {
            if (!g.Success) return null;
            return int.Parse(g.Value, CultureInfo.InvariantCulture);
        }

        return new Data(
            t,
            I(m.Groups[2])!.Value,
            I(m.Groups[3])!.Value,
            I(m.Groups[4]),
            I(m.Groups[5]));
    }

    /// <summary>
    /// Returns the receipt already sitting in this install's folder, or null when there is no
    /// install, no receipt, or the file is unreadable/malformed - every failure mode collapses
    /// to "nothing to claim".
    /// </summary>
    public static Data? ReadInstalled(GameDir dir)
    {
        try
        {
            var path = PathFor(dir);
            if (!SafeFs.FileExists(path))
                return null;
            var text = System.Text.Encoding.UTF8.GetString(SafeFs.ReadAllBytes(path, 4096)).TrimStart('\uFEFF');
            return Parse(text);
        }
        catch (Exception ex) when (ex is ScoutException || ex is IOException || ex is System.UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Writes the receipt - but ONLY when <see cref="AddonInstaller.InstalledVersion"/> says an
    /// intact install is actually there. That check is the security boundary for this path: an
    /// absent, foreign, or tampered install can never have a write directed at it from this
    /// type, and the only place this module ever creates a file is under
    /// <see cref="AddonInstaller.TargetDir"/>. Returns false when nothing is written either for
    /// that reason or on an I/O failure.
    /// </summary>
    public static bool Write(GameDir dir, Data d)
    {
        try
        {
            if (AddonInstaller.InstalledVersion(dir) == null)
                return false;
            SafeFs.WriteAllBytes(PathFor(dir), System.Text.Encoding.ASCII.GetBytes(Render(d)));
            return true;
        }
        catch (Exception ex) when (ex is ScoutException || ex is IOException || ex is System.UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// The one place the client itself decides to write a receipt after an upload. Writes
    /// nothing at all when there is no game folder, or when the batch uploaded neither files nor
    /// screenshots. <c>pending</c> is passed straight through from the settings, and
    /// <c>pendingFinds</c> only when <c>pending</c> is set.
    /// </summary>
    public static bool AfterUpload(GameDir? dir, Settings s, SyncReport report, DateTimeOffset now)
    {
        if (dir == null || (report.FilesUploaded == 0 && report.ShotsUploaded == 0))
            return false;
        var receipt = new Data(
            now.ToUnixTimeSeconds(),
            Overview.Clamp(report.RecordsAccepted),
            Overview.Clamp(report.ShotsUploaded),
            s.PendingPoints is int ? s.PendingPoints : null,
            s.PendingPoints is int ? s.PendingFinds : null);
        return Write(dir, receipt);
    }

    /// <summary>The receipt's contract: unix seconds <c>t</c>, count-only, nothing else.</summary>
    public sealed record Data(long T, int Finds, int Shots, int? Pending, int? PendingFinds);
}
