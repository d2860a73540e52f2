using System.IO.Compression;

namespace ForeverScout.Core;

/// Reads, checks and compares versions of the bundled ForeverScout addon.
public static class AddonInstaller
{
    public const string AddonName = "ForeverScout";

    /// Writes the files into a staging folder beside the add-on, moves the installed one aside and
    /// the staging folder into its place; a failed swap puts the old one back.
    public static void Install(GameDir dir, IReadOnlyList<AddonFile> files)
    {
        var target = TargetDir(dir);
        var staging = target + ".staging";
        var old = target + ".old";
        // Leftovers of an interrupted install go first.
        SafeFs.DeleteDirectory(staging);
        SafeFs.DeleteDirectory(old);
        foreach (var f in files)
            SafeFs.WriteAllBytes(Path.Combine(staging, f.RelativePath), f.Data);
        try
        {
            if (SafeFs.DirectoryExists(target)) SafeFs.MoveDirectory(target, old);
            SafeFs.MoveDirectory(staging, target);
        }
        catch (Exception e) when (
            e is IOException or UnauthorizedAccessException or ScoutException)
        {
            Rollback(target, old, staging);
            throw;
        }
        UploadLog.Append("addon", 0, "", $"installed {BundledVersion(files)}");
        // The new add-on is in place; a backup that will not go now goes with the next install.
        try { SafeFs.DeleteDirectory(old); }
        catch (Exception e) when (
            e is IOException or UnauthorizedAccessException or ScoutException) { }
    }

    public static string TargetDir(GameDir dir) => Path.Combine(dir.AddOnsDir, AddonName);

    /// Version from the ## Version: line in an Addons .toc body.
    public static string? TocVersion(string tocText)
    {
        foreach (var line in tocText.Split('\n'))
        {
            var t = line.Trim();
            if (t.StartsWith("## Version:", StringComparison.OrdinalIgnoreCase))
                return t[11..].Trim();
        }
        return null;
    }

    /// Installed ForeverScout version, or null if there isn't one.
    public static string? InstalledVersion(GameDir dir)
    {
        try
        {
            if (!SafeFs.DirectoryExists(TargetDir(dir))) return null;
            var toc = SafeFs.GetFiles(TargetDir(dir), "*.toc")
                .OrderBy(f => f.Length).FirstOrDefault();
            return toc == null ? null : TocVersion(SafeFs.ReadAllText(toc));
        }
        catch (Exception e) when (
            e is SafeFsException or IOException or UnauthorizedAccessException) { return null; }
    }

    /// Version carried by the bundled files.
    public static string? BundledVersion(
        IReadOnlyList<AddonFile> files)
    {
        var toc = files.FirstOrDefault(f =>
            f.RelativePath.EndsWith(
                ".toc", StringComparison.OrdinalIgnoreCase)
            && !f.RelativePath.Contains('/'));
        return toc == null ? null
            : TocVersion(System.Text.Encoding.UTF8.GetString(toc.Data));
    }

    /// Numeric segments compare; unparseable counts as 0.0.
    public static int CompareVersions(string a, string b) =>
        ParseVer(a).CompareTo(ParseVer(b));

    public enum UpdateAction { None, Install, BlockedWaiting }

    /// Which update to do for a signed release.
    public static UpdateAction Decide(string? installed, SignedRelease release,
        IEnumerable<string>? alsoBlocked = null)
    {
        if (release.AddonFile != null &&
            !release.IsAddonBlocked(release.Addon) &&
            (installed == null || CompareVersions(release.Addon, installed) > 0))

            return UpdateAction.Install;
        var staleBlocked = installed != null && (
            release.IsAddonBlocked(installed) ||
            (alsoBlocked?.Contains(installed, StringComparer.Ordinal) ?? false));
        return staleBlocked ? UpdateAction.BlockedWaiting : UpdateAction.None;
    }

    /// True when the bundled files are newer than the install.
    public static bool NeedsInstall(GameDir dir,
        IReadOnlyList<AddonFile> files)
    {
        if (files.Count == 0) return false;
        var installed = InstalledVersion(dir);
        return installed == null ||
            CompareVersions(BundledVersion(files)!, installed) > 0;
    }

    /// Restore the backup if the swap failed part-way, and log the outcome.
    private static void Rollback(string target, string old, string staging)
    {
        try
        {
            if (!SafeFs.DirectoryExists(old)) return;     
            if (SafeFs.DirectoryExists(target))
            {
                SafeFs.DeleteDirectory(staging);
                SafeFs.MoveDirectory(target, staging);
            }
            SafeFs.MoveDirectory(old, target);
            UploadLog.Append("addon", 0, "", "rollback ok");
        }
        catch (Exception e) when (
            e is IOException or UnauthorizedAccessException or ScoutException)
        {
            UploadLog.Append("addon", 0, "",
                $"rollback failed {e.GetType().Name}");
        }
    }

    public sealed record AddonFile(string RelativePath, byte[] Data);

    private static readonly HashSet<string> AllowedExt =
        new(StringComparer.OrdinalIgnoreCase)
        { ".lua", ".toc", ".xml", ".md", ".txt", ".tga", ".blp" };

    /// Read ForeverScout/... entries out of a zip.
    public static List<AddonFile> FromZip(byte[] zip)
    {
        try { return ReadZip(zip); }
        catch (InvalidDataException e) { throw new ScoutException("addon-invalid", null, e); }
    }

    private static List<AddonFile> ReadZip(byte[] zip)
    {
        var list = new List<AddonFile>();
        using var archive = new ZipArchive(new MemoryStream(zip), ZipArchiveMode.Read);
        long total = 0;
        foreach (var e in archive.Entries)
        {
            if (string.IsNullOrEmpty(e.Name)) continue;
            var rel = e.FullName.Replace('\\', '/');
            if (rel.StartsWith($"{AddonName}/", StringComparison.OrdinalIgnoreCase))
                rel = rel[(AddonName.Length + 1)..];
            if (rel.Contains("..") || rel.StartsWith('/') ||
                !AllowedExt.Contains(Path.GetExtension(rel))) continue;
            total += e.Length;
            if (total > 20L * 1024 * 1024)
                throw new ScoutException("addon-too-large");
            using var s = e.Open();
            using var ms = new MemoryStream();
            s.CopyTo(ms);
            list.Add(new AddonFile(rel, ms.ToArray()));
        }
        if (BundledVersion(list) == null)
            throw new ScoutException("addon-invalid");
        return list;
    }

    // Compare only numeric segments, ignore any suffix.
    internal static Version ParseVer(string? s)
    {
        var core = (s ?? "").Split('-', '+')[0];
        return Version.TryParse(core, out var v) ? v : new Version(0, 0);
    }
}
