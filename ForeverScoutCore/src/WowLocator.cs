/*
 * Locates game client folders by gathering candidate roots, vetting each through SafeFs and
 * listing the flavor subfolders that look like a game, deduplicated case-insensitively and ordered
 * by Rank. NextStep turns a stored setting plus caller-supplied usable and locate functions into
 * the next startup step. The remaining helpers list per-account files below a GameDir's account,
 * ADB and WDB folders and its screenshots. Each listing helper catches SafeFsException around its
 * whole loop, so a failure midway returns the entries collected so far, and a failure at the start
 * returns an empty list.
 */
namespace ForeverScout.Core;

/// <summary>Finds and checks game client folders through SafeFs.</summary>
public static class WowLocator
{
    public const string ForeverFlavor = "_forever_";
    public const string CreatureCacheName = "creaturecache.wdb";
    public const string ScreenshotPrefix = "WoWScrnShot_";

    /// <summary>Searches the given roots, the configured install path and the standard roots.</summary>
    public static List<GameDir> Locate(IEnumerable<string>? extraRoots = null)
    {
        var roots = new List<string>();
        if (extraRoots is not null) roots.AddRange(extraRoots);
        // Caller roots come first, then the configured path, then the standard roots; TryAdd keeps
        // the first spelling seen of a duplicate folder.
        var fromCfg = SafeFs.ReadWowInstallPath();
        if (fromCfg is { Length: > 0 }) roots.Add(fromCfg);
        roots.AddRange(SafeFs.StandardWowRoots());
        return FindGameDirs(roots);
    }

    /// <summary>Searches each root, or its parent when the root is itself a flavor folder.</summary>
    public static List<GameDir> FindGameDirs(IEnumerable<string> roots)
    {
        var found = new Dictionary<string, GameDir>(StringComparer.OrdinalIgnoreCase);
        foreach (var root in roots)
        {
            if (string.IsNullOrWhiteSpace(root)) continue;
            string folder;
            // Quotes and spaces around a pasted path are stripped first; a root Normalize rejects
            // is skipped.
            try { folder = SafeFs.Normalize(root.Trim().Trim('"')); }
            catch (SafeFsException) { continue; }
            // A root named like "_forever_" is widened to its parent so that sibling flavors are
            // found too; with no parent the root itself is searched.
            var parent = IsFlavorName(Path.GetFileName(folder)) ? Path.GetDirectoryName(folder) : null;
            var searchRoot = parent ?? folder;
            // A null result means SafeFs refused the root, which is then skipped.
            var checkedRoot = SafeFs.AllowProbeRoot(searchRoot);
            if (checkedRoot is not null && SafeFs.DirectoryExists(checkedRoot))
                foreach (var dir in FlavorDirs(checkedRoot))
                    found.TryAdd(dir, new GameDir(dir, Path.GetFileName(dir)));
        }
        // Sorting by Rank first and then by path keeps the order stable across runs.
        return found.Values.OrderBy(Rank).ThenBy(d => d.Path, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>The flavor folders in root that hold a game.</summary>
    public static IEnumerable<string> FlavorDirs(string root)
    {
        foreach (var entry in SafeFs.GetDirectories(root))
            if (IsFlavorName(Path.GetFileName(entry)) && LooksLikeGameDir(entry))
                yield return entry;
    }

    /// <summary>
    /// "_forever_" and "abc_" pass, while a lone "_" fails on length and "Interface" fails on both
    /// ends.
    /// </summary>
    public static bool IsFlavorName(string name) => name.Length > 1 && (name.StartsWith('_') || name.EndsWith('_'));

    public static bool LooksLikeGameDir(string dir)
    {
        // An Interface or WTF subfolder is enough for any flavor.
        if (SafeFs.DirectoryExists(Path.Combine(dir, "Interface")) || SafeFs.DirectoryExists(Path.Combine(dir, "WTF")))
            return true;
        // Without either one, only the _forever_ folder can still qualify, and only when a
        // .build.info file sits beside it in the parent.
        if (!Path.GetFileName(dir).Equals(ForeverFlavor, StringComparison.OrdinalIgnoreCase)) return false;
        var parent = Path.GetDirectoryName(dir);
        return parent is not null && SafeFs.FileExists(Path.Combine(parent, ".build.info"));
    }

    /// <summary>Whether dir exists and looks like a game folder.</summary>
    public static bool IsUsableGameDir(string dir)
    {
        try
        {
            var folder = SafeFs.Normalize(dir);
            // The folder and its parent are both passed to AllowProbeRoot before any existence
            // check; a folder it refuses, or a SafeFsException from any step, makes the result false.
            if (SafeFs.AllowProbeRoot(folder) is null) return false;
            if (Path.GetDirectoryName(folder) is { } parent)
                SafeFs.AllowProbeRoot(parent);
            return SafeFs.DirectoryExists(folder) && LooksLikeGameDir(folder);
        }
        catch (SafeFsException) { return false; }
    }

    /// <summary>Decides the next startup step and the game folder it applies to.</summary>
    public static (StartStep Step, string? Path) NextStep(
        Settings s, Func<string, bool> usable, Func<List<GameDir>> locate)
    {
        // A stored folder that still passes usable is reused: Confirm until it is confirmed, then
        // Ready.
        if (!string.IsNullOrEmpty(s.GameDir) && usable(s.GameDir))
        {
            if (!s.IsGameDirConfirmed()) return (StartStep.Confirm, s.GameDir);
            return (StartStep.Ready, s.GameDir);
        }
        // Only rank-0 folders count here, minus the one the user declined before.
        var inst = locate().Where(d => Rank(d) == 0 && !string.Equals(d.Path, s.GameDirDeclined, StringComparison.OrdinalIgnoreCase)).ToList();
        // Exactly one candidate is offered for confirmation; zero or several fall through.
        if (inst.Count == 1) return (StartStep.Confirm, inst[0].Path);
        // An unusable stored folder with no single candidate yields Nothing, while an empty
        // setting yields Pick.
        if (!string.IsNullOrEmpty(s.GameDir)) return (StartStep.Nothing, null);
        return (StartStep.Pick, null);
    }

    /// <summary>Own flavor first, other forever flavors next, unknown ones, then the stock flavors.</summary>
    public static int Rank(GameDir d)
    {
        // Comparisons are lowercase, so "_Forever_PTR_" ranks 1, "_retail_" ranks 3 and "_custom_"
        // ranks 2.
        var flavor = d.Flavor.ToLowerInvariant();
        if (flavor == ForeverFlavor) return 0;
        if (flavor.Contains("forever")) return 1;
        if (flavor is "_retail_" or "_ptr_" or "_beta_" or "_xptr_" or "_classic_" or "_classic_era_") return 3;
        return 2;
    }

    /// <summary>The addon's SavedVariables file of each account.</summary>
    public static List<string> SavedVariableFiles(GameDir dir)
    {
        var files = new List<string>();
        try
        {
            foreach (var account in SafeFs.GetDirectories(dir.AccountDir))
            {
                var f = Path.Combine(account, "SavedVariables", "ForeverScout.lua");
                if (SafeFs.FileExists(f)) files.Add(f);
            }
        }
        catch (SafeFsException) { }
        return files;
    }

    /// <summary>Auction addon SavedVariables\&lt;Mod&gt;.lua per account, when SafeFs allows it.</summary>
    public static List<(string Path, IAuctionReader Reader)> AuctionFiles(GameDir dir)
    {
        var found = new List<(string, IAuctionReader)>();
        // When SafeFs does not allow auction files, the result is an empty list and no folders are
        // touched.
        if (!SafeFs.AuctionFilesAllowed) return found;
        try
        {
            foreach (var account in SafeFs.GetDirectories(dir.AccountDir))
                foreach (var reader in AuctionData.Readers)
                {
                    var f = Path.Combine(account, "SavedVariables", reader.FileName);
                    if (SafeFs.FileExists(f)) found.Add((f, reader));
                }
        }
        catch (SafeFsException) { }
        return found;
    }

    /// <summary>The DBCache.bin files below the ADB folder.</summary>
    public static List<string> HotfixFiles(GameDir dir)
    {
        var files = new List<string>();
        try
        {
            foreach (var account in SafeFs.GetDirectories(dir.AdbDir))
            {
                var f = Path.Combine(account, "DBCache.bin");
                if (SafeFs.FileExists(f)) files.Add(f);
            }
        }
        catch (SafeFsException) { }
        return files;
    }

    /// <summary>The creaturecache.wdb files below the WDB folder.</summary>
    public static List<string> CreatureCacheFiles(GameDir dir)
    {
        var files = new List<string>();
        try
        {
            foreach (var account in SafeFs.GetDirectories(dir.WdbDir))
            {
                var f = Path.Combine(account, CreatureCacheName);
                if (SafeFs.FileExists(f)) files.Add(f);
            }
        }
        catch (SafeFsException) { }
        return files;
    }

    public static bool IsScreenshotName(string name)
    {
        var prefixLength = ScreenshotPrefix.Length;
        // The name must hold the prefix, 13 more characters and at least a 4-character extension;
        // "WoWScrnShot_123456_654321.jpg" passes.
        if (name.Length < prefixLength + 13 + 4 || !name.StartsWith(ScreenshotPrefix, StringComparison.OrdinalIgnoreCase)) return false;
        for (var i = 0; i < 13; i++)
        {
            var ch = name[prefixLength + i];
            // Position 6 of the 13 must be an underscore, and the other twelve must be ASCII
            // digits.
            if (i == 6 ? ch != '_' : !char.IsAsciiDigit(ch)) return false;
        }
        // Everything after the 13 characters must equal one of the four extensions exactly,
        // ignoring case, so "…_654321.jpg.bak" fails.
        var ext = name[(prefixLength + 13)..].ToLowerInvariant();
        return ext is ".jpg" or ".jpeg" or ".png" or ".tga";
    }

    /// <summary>Screenshot files listed through SafeFs.ListReadable.</summary>
    public static List<ShotFile> ScreenshotFiles(GameDir dir)
    {
        var shots = new List<ShotFile>();
        try
        {
            // The pattern matches by prefix only, and the middle tuple element is discarded.
            foreach (var (path, _, lastWriteUtc) in SafeFs.ListReadable(dir.ScreenshotsDir, ScreenshotPrefix + "*"))
                shots.Add(new ShotFile(path, lastWriteUtc));
        }
        catch (SafeFsException) { }
        return shots;
    }

    /// <summary>
    /// NextStep returns Ready or Confirm with a folder and returns Pick or Nothing with a null
    /// path.
    /// </summary>
    public enum StartStep { Ready, Confirm, Pick, Nothing }
}
