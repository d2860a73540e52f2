using System.Diagnostics;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace ForeverScout.Core;

/// <summary>
/// The one gate for every path the program touches. A path is allowed only inside:
/// the app data folder (everything); the chosen game folder (its folders may be looked at, only
/// the files the program uploads may be read, and only the add-on's own ForeverScout* folders
/// under Interface\AddOns may be written); the probe roots of a search (folders and the
/// .build.info marker, read only); the program's own exe with its .new/.old copies; and the own
/// AppImage with its staged copy. Anything else throws <see cref="SafeFsException"/>.
/// </summary>
public static partial class SafeFs
{
    public enum Access { Read, Write }

    /// <summary>Linux tells case apart, so a folder only counts as the same when spelled the same.</summary>
    private static readonly StringComparison PathCmp =
        OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    private static volatile string? _appDataDir;
    private static volatile string? _gameDir;
    private static readonly HashSet<string> ProbeRoots =
        new(OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

    /// <summary>The app data folder: a "ForeverScout" folder under the user's local application data
    /// unless <see cref="UseAppDataDir"/> switched it.</summary>
    public static string AppDataDir => _appDataDir ??= Normalize(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ForeverScout"));

    /// <summary>Switches the app data folder for the whole process (tests use a scratch folder).</summary>
    public static void UseAppDataDir(string dir) => _appDataDir = Normalize(dir);

    /// <summary>Reading auction add-on saves in the game folder follows the user's sharing switch.</summary>
    public static bool AuctionFilesAllowed { get; set; }

    /// <summary>Removing uploaded screenshots follows the user's cleaning switch.</summary>
    public static bool ShotCleanAllowed { get; set; }

    /// <summary>
    /// The full path with trailing separators trimmed (a drive or file system root keeps its
    /// own). A path that cannot be made full is refused.
    /// </summary>
    public static string Normalize(string path)
    {
        string full;
        try { full = Path.GetFullPath(path); }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException or SecurityException)
        { throw new SafeFsException("bad-path", path ?? ""); }
        var root = Path.GetPathRoot(full) ?? "";
        var trimmed = full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return trimmed.Length < root.Length ? root : trimmed;
    }

    /// <summary>
    /// Sets the game folder the program works in; null clears it. Returns the normalized folder,
    /// or null when it is not an existing folder or is a whole drive.
    /// </summary>
    public static string? SetGameDir(string? gameDir)
    {
        if (string.IsNullOrWhiteSpace(gameDir)) return _gameDir = null;
        var full = Normalize(gameDir!);
        return _gameDir = IsFsRoot(full) || !Directory.Exists(full) ? null : full;
    }

    /// <summary>
    /// Lets a search look at the folders below root and at the .build.info marker there. Null when
    /// root is not a usable path or is a whole drive.
    /// </summary>
    public static string? AllowProbeRoot(string root)
    {
        string full;
        try { full = Normalize(root); }
        catch (SafeFsException) { return null; }
        if (IsFsRoot(full)) return null;
        lock (ProbeRoots) ProbeRoots.Add(full);
        return full;
    }

    /// <summary>The normalized path once the gate allows it; makeDirs creates a missing parent
    /// folder when that folder may be written too.</summary>
    public static string Check(string path, Access access, bool makeDirs)
    {
        var full = Gate(path, access, dir: false);
        if (makeDirs && Path.GetDirectoryName(full) is { } parent && !Directory.Exists(parent)
            && Allowed(parent, Access.Write, dir: true))
            Directory.CreateDirectory(parent);
        return full;
    }

    public static bool FileExists(string path) => File.Exists(Gate(path, Access.Read, dir: false));

    public static bool DirectoryExists(string path) => Directory.Exists(Gate(path, Access.Read, dir: true));

    /// <summary>The sub folders; none when the folder is missing.</summary>
    public static IEnumerable<string> GetDirectories(string path)
    {
        var full = Gate(path, Access.Read, dir: true);
        return Directory.Exists(full) ? Directory.GetDirectories(full) : [];
    }

    /// <summary>The files matching pattern that may be read; none when the folder is missing.</summary>
    public static IEnumerable<string> GetFiles(string path, string pattern)
    {
        var full = Gate(path, Access.Read, dir: true);
        return Directory.Exists(full)
            ? Directory.GetFiles(full, pattern).Where(f => Allowed(f, Access.Read, dir: false)).ToList()
            : [];
    }

    /// <summary>The readable files matching pattern with their size and last write time.</summary>
    public static IEnumerable<(string Path, long Length, DateTime LastWriteUtc)> ListReadable(string dir, string pattern)
    {
        var list = new List<(string, long, DateTime)>();
        foreach (var f in GetFiles(dir, pattern))
        {
            var fi = new FileInfo(f);
            // A file removed between the listing and the look is left out.
            if (fi.Exists) list.Add((f, fi.Length, fi.LastWriteTimeUtc));
        }
        return list;
    }

    public static string ReadAllText(string path) => File.ReadAllText(Gate(path, Access.Read, dir: false));

    public static void WriteAllText(string path, string text) => WriteAllBytes(path, new UTF8Encoding(false).GetBytes(text));

    /// <summary>
    /// Reads the whole file, shared with a writer such as the game; a file larger than maxBytes
    /// throws file-too-large instead of being loaded.
    /// </summary>
    public static byte[] ReadAllBytes(string path, long maxBytes)
    {
        using var fs = OpenShared(Gate(path, Access.Read, dir: false), maxBytes);
        var ms = new MemoryStream((int)Math.Min(fs.Length, int.MaxValue));
        var buf = new byte[81920];
        int n;
        // The cap holds while reading too, for a file that grows after it was opened.
        while ((n = fs.Read(buf, 0, buf.Length)) > 0)
        {
            if (ms.Length + n > maxBytes) throw new ScoutException(ErrorCodes.FileTooLarge);
            ms.Write(buf, 0, n);
        }
        return ms.ToArray();
    }

    /// <summary>Lower-case hex SHA-256 of the file, read as a stream under the same cap.</summary>
    public static string Sha256Hex(string path, long maxBytes)
    {
        using var fs = OpenShared(Gate(path, Access.Read, dir: false), maxBytes);
        using var sha = SHA256.Create();
        return Convert.ToHexStringLower(sha.ComputeHash(fs));
    }

    private static FileStream OpenShared(string full, long maxBytes)
    {
        var fs = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        if (fs.Length > maxBytes) { fs.Dispose(); throw new ScoutException(ErrorCodes.FileTooLarge); }
        return fs;
    }

    /// <summary>
    /// Writes path + ".tmp" to the disk, then moves it over path, so a reader never sees half a
    /// file. move, when given, runs that move (e.g. inside a retry).
    /// </summary>
    public static void WriteAllBytes(string path, byte[] data, Action<Action>? move = null)
    {
        var full = Check(path, Access.Write, makeDirs: true);
        var tmp = Gate(full + ".tmp", Access.Write, dir: false);
        using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            fs.Write(data, 0, data.Length);
            fs.Flush(true);
        }
        void Move()
        {
            if (File.Exists(full)) File.Replace(tmp, full, null);
            else File.Move(tmp, full);
        }
        if (move is null) Move(); else move(Move);
    }

    /// <summary>A missing file is not an error.</summary>
    public static void DeleteFile(string path)
    {
        var full = Gate(path, Access.Write, dir: false);
        if (File.Exists(full)) File.Delete(full);
    }

    /// <summary>Removes the folder with its content; a missing folder is not an error.</summary>
    public static void DeleteDirectory(string path)
    {
        var full = Gate(path, Access.Write, dir: true);
        if (Directory.Exists(full)) Directory.Delete(full, true);
    }

    public static void MoveDirectory(string from, string to)
        => Directory.Move(Gate(from, Access.Write, dir: true), Gate(to, Access.Write, dir: true));

    public static void MoveFile(string from, string to)
        => File.Move(Gate(from, Access.Write, dir: false), Gate(to, Access.Write, dir: false));

    /// <summary>Null (a path without a parent) does nothing.</summary>
    public static void CreateDirectory(string? path)
    {
        if (path is null) return;
        Directory.CreateDirectory(Gate(path, Access.Write, dir: true));
    }

    /// <summary>Null when the folder is missing.</summary>
    public static DateTime? DirectoryWriteTimeUtc(string path)
    {
        var full = Gate(path, Access.Read, dir: true);
        return Directory.Exists(full) ? Directory.GetLastWriteTimeUtc(full) : null;
    }

    /// <summary>Size and last write time (UTC); null when the file is missing.</summary>
    public static (long Length, DateTime Mtime)? Stat(string path)
    {
        var fi = new FileInfo(Gate(path, Access.Read, dir: false));
        return fi.Exists ? (fi.Length, fi.LastWriteTimeUtc) : null;
    }

    /// <summary>
    /// Removes an uploaded screenshot: only with the cleaning switch on, and only a file directly
    /// in the game's Screenshots folder whose name is a game screenshot's.
    /// </summary>
    public static void DeleteOwnScreenshot(string path)
    {
        if (!ShotCleanAllowed) throw new SafeFsException("shot-clean-off", path);
        var full = Normalize(path);
        if (_gameDir is not { } game
            || !string.Equals(Path.GetDirectoryName(full), Path.Combine(game, "Screenshots"), PathCmp)
            || !WowLocator.IsScreenshotName(Path.GetFileName(full)))
            throw new SafeFsException("not-a-screenshot", full);
        File.Delete(full);
    }

    /// <summary>
    /// Takes the lock file, or null when another holder has it. The lock is a
    /// <see cref="FileStream.Lock"/> (fcntl on Mono, where a share mode does not reach other
    /// processes). A second try from this process is refused before opening the file, because
    /// closing any handle of a file drops the process's fcntl locks on it.
    /// </summary>
    public static IDisposable? TryLockFile(string path)
    {
        var full = Check(path, Access.Write, makeDirs: true);
        lock (HeldLocks) if (!HeldLocks.Add(full)) return null;
        FileStream? fs = null;
        try
        {
            fs = new FileStream(full, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            fs.Lock(0, 1);
            return new FileLock(fs, full);
        }
        catch (IOException)
        {
            fs?.Dispose();
            lock (HeldLocks) HeldLocks.Remove(full);
            return null;
        }
    }

    private static readonly HashSet<string> HeldLocks = new(StringComparer.Ordinal);

    private sealed class FileLock(FileStream stream, string path) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            stream.Dispose();
            lock (HeldLocks) HeldLocks.Remove(path);
        }
    }

    /// <summary>Opens the file with what the system uses for it (xdg-open on Linux, open on macOS).</summary>
    public static void OpenWithShell(string path)
    {
        var full = Gate(path, Access.Read, dir: false);
        var psi = OperatingSystem.IsWindows()
            ? new ProcessStartInfo(full) { UseShellExecute = true }
            : new ProcessStartInfo(OperatingSystem.IsMacOS() ? "open" : "xdg-open", "\"" + full + "\"") { UseShellExecute = false };
        using var _ = Process.Start(psi);
    }

    // ---- The program's own files ----

    private static readonly bool IsMono = Type.GetType("Mono.Runtime") is not null;

    /// <summary>
    /// The own exe where Environment.ProcessPath does not name it: under Mono that names the
    /// runtime, so the entry assembly is the program. Null elsewhere.
    /// </summary>
    public static string? OwnExeOverride =>
        ExeForTests ?? (IsMono && Assembly.GetEntryAssembly()?.Location is { Length: > 0 } location ? location : null);

    /// <summary>Tests put the own exe in a scratch folder (a test host has no entry assembly).</summary>
    internal static string? ExeForTests { get; set; }

    /// <summary>The running exe; never anything but an .exe, so the runtime is never touched.</summary>
    private static string? OwnExe
    {
        get
        {
            var p = OwnExeOverride ?? Environment.ProcessPath;
            if (p is null || !p.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return null;
            try { return Normalize(p); }
            catch (SafeFsException) { return null; }
        }
    }

    /// <summary>The own exe, or its staged (.new) and replaced (.old) copies beside it.</summary>
    private static bool IsOwnExeFile(string full)
    {
        if (OwnExe is not { } exe || !string.Equals(Path.GetDirectoryName(full), Path.GetDirectoryName(exe), PathCmp))
            return false;
        var name = Path.GetFileName(full);
        var stem = Path.GetFileNameWithoutExtension(exe);
        return string.Equals(name, Path.GetFileName(exe), PathCmp)
            || name.StartsWith(stem + ".new", PathCmp) || name.StartsWith(stem + ".old", PathCmp);
    }

    /// <summary>The .new and .old copies of the own exe lying beside it.</summary>
    public static IEnumerable<string> OwnExeLeftovers()
    {
        if (OwnExe is not { } exe || Path.GetDirectoryName(exe) is not { } dir || !Directory.Exists(dir)) return [];
        return Directory.GetFiles(dir, Path.GetFileNameWithoutExtension(exe) + ".*")
            .Where(f => !string.Equals(f, exe, PathCmp) && IsOwnExeFile(f))
            .ToList();
    }

    /// <summary>The running AppImage (the APPIMAGE variable its runtime sets), null outside one.</summary>
    public static string? OwnAppImage
    {
        get
        {
            if (Environment.GetEnvironmentVariable("APPIMAGE") is not { Length: > 0 } p || !Path.IsPathRooted(p)) return null;
            try { return Normalize(p); }
            catch (SafeFsException) { return null; }
        }
    }

    /// <summary>Gives the staged image the running image's file mode, so it stays executable.</summary>
    public static void CopyOwnAppImageMode()
    {
        var image = OwnAppImage ?? throw new ScoutException(ErrorCodes.ExePath);
        if (OperatingSystem.IsWindows()) return;
        File.SetUnixFileMode(image + ".new", File.GetUnixFileMode(image));
    }

    /// <summary>Renames the staged image over the running one; the running process keeps the old file.</summary>
    public static void ReplaceOwnAppImage()
    {
        var image = OwnAppImage ?? throw new ScoutException(ErrorCodes.ExePath);
        File.Replace(image + ".new", image, null);
    }

    // ---- Start at login ----

    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValue = "ForeverScout";

    /// <summary>The XDG autostart entry outside Windows.</summary>
    private static string DesktopFile =>
        Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") is { Length: > 0 } cfg
                ? cfg
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config"),
            "autostart", "ForeverScout.desktop");

    /// <summary>Whether the program starts at login: the Run value on Windows, the autostart entry elsewhere.</summary>
    public static bool AutostartEnabled
    {
        get
        {
            if (!OperatingSystem.IsWindows()) return File.Exists(DesktopFile);
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            return key?.GetValue(RunValue) is not null;
        }
    }

    /// <summary>
    /// Turns start at login on (pointing at the running exe, started into the tray) or off.
    /// </summary>
    public static void SetAutostart(bool on)
    {
        if (OperatingSystem.IsWindows())
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            if (on) key.SetValue(RunValue, "\"" + SelfUpdater.CurrentExe + "\" --tray");
            else key.DeleteValue(RunValue, false);
            return;
        }
        var file = DesktopFile;
        if (!on) { if (File.Exists(file)) File.Delete(file); return; }
        // An AppImage is mounted somewhere new at every start, so the image itself is what runs.
        var exec = OwnAppImage is { } image ? DesktopQuote(image) : "mono " + DesktopQuote(SelfUpdater.CurrentExe);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file,
            "[Desktop Entry]\nType=Application\nName=Forever Scout\nExec=" + exec + " --tray\nX-GNOME-Autostart-enabled=true\n");
    }

    /// <summary>One quoted Exec argument: the quoting rule's escapes, then the string escape of
    /// backslashes, and %% for a percent sign.</summary>
    private static string DesktopQuote(string s)
    {
        var sb = new StringBuilder("\"");
        foreach (var c in s)
        {
            if (c is '"' or '`' or '$' or '\\') sb.Append('\\');
            sb.Append(c == '%' ? "%%" : c.ToString());
        }
        return sb.Append('"').ToString().Replace("\\", "\\\\");
    }

    // ---- Where the game may be ----

    /// <summary>The game's install path from the registry on Windows; null elsewhere.</summary>
    public static string? ReadWowInstallPath()
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            // The 32-bit view is where the launcher writes it (WOW6432Node on 64-bit Windows).
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            using var key = hklm.OpenSubKey(@"SOFTWARE\Blizzard Entertainment\World of Warcraft");
            return key?.GetValue("InstallPath") as string;
        }
        catch (Exception e) when (e is SecurityException or UnauthorizedAccessException or IOException) { return null; }
    }

    /// <summary>The usual install folders: Program Files on each fixed drive, or the usual Wine and
    /// Lutris prefixes in the home folder.</summary>
    public static IEnumerable<string> StandardWowRoots()
    {
        var roots = new List<string>();
        if (OperatingSystem.IsWindows())
        {
            foreach (var drive in DriveInfo.GetDrives())
                if (drive.DriveType == DriveType.Fixed && drive.IsReady)
                {
                    roots.Add(Path.Combine(drive.RootDirectory.FullName, "Program Files (x86)", "World of Warcraft"));
                    roots.Add(Path.Combine(drive.RootDirectory.FullName, "Program Files", "World of Warcraft"));
                }
        }
        else if (OperatingSystem.IsMacOS())
            roots.Add("/Applications/World of Warcraft");
        else if (Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) is { Length: > 0 } home)
        {
            roots.Add(Path.Combine(home, ".wine", "drive_c", "Program Files (x86)", "World of Warcraft"));
            roots.Add(Path.Combine(home, ".wine", "drive_c", "Program Files", "World of Warcraft"));
            roots.Add(Path.Combine(home, "Games", "world-of-warcraft", "drive_c", "Program Files (x86)", "World of Warcraft"));
            roots.Add(Path.Combine(home, "Games", "battlenet", "drive_c", "Program Files (x86)", "World of Warcraft"));
        }
        return roots;
    }

    // ---- The rules ----

    /// <summary>The normalized path, or a refusal.</summary>
    private static string Gate(string path, Access access, bool dir)
    {
        var full = Normalize(path);
        return Allowed(full, access, dir) ? full : throw new SafeFsException(access == Access.Write ? "write-outside" : "read-outside", full);
    }

    private static bool Allowed(string full, Access access, bool dir)
    {
        if (IsUnder(full, AppDataDir)) return true;
        if (!dir && IsOwnExeFile(full)) return true;
        if (!dir && OwnAppImage is { } image
            && (Same(full, image) || Same(full, image + ".new") || Same(full, image + ".new.tmp")))
            return true;
        if (_gameDir is { } game && IsUnder(full, game) && GameAllows(Below(full, game), access, dir)) return true;
        if (access == Access.Read)
            lock (ProbeRoots)
                foreach (var root in ProbeRoots)
                    if (IsUnder(full, root) && (dir || Path.GetFileName(full).Equals(".build.info", StringComparison.OrdinalIgnoreCase)))
                        return true;
        return false;
    }

    /// <summary>
    /// Inside the game folder: the add-on's own folders take anything; otherwise folders may be
    /// looked at, and only the files the program reads or uploads may be read.
    /// </summary>
    private static bool GameAllows(string[] rel, Access access, bool dir)
    {
        if (rel.Length >= 3 && rel[0] == "Interface" && rel[1] == "AddOns"
            && rel[2].StartsWith(AddonInstaller.AddonName, StringComparison.OrdinalIgnoreCase))
            return true;
        if (access == Access.Write) return false;
        if (dir) return true;
        return rel switch
        {
            ["WTF", "Account", _, "SavedVariables", var f] =>
                f.Equals("ForeverScout.lua", StringComparison.OrdinalIgnoreCase)
                || AuctionFilesAllowed && AuctionData.Readers.Any(r => f.Equals(r.FileName, StringComparison.OrdinalIgnoreCase)),
            ["Cache", "ADB", _, var f] => f.Equals("DBCache.bin", StringComparison.OrdinalIgnoreCase),
            ["Cache", "WDB", _, var f] => f.Equals(WowLocator.CreatureCacheName, StringComparison.OrdinalIgnoreCase),
            ["Screenshots", _] => true,
            _ => false,
        };
    }

    private static bool Same(string a, string b) => string.Equals(a, b, PathCmp);

    private static bool IsUnder(string full, string root) =>
        Same(full, root) || full.StartsWith(
            root.EndsWith(Path.DirectorySeparatorChar.ToString()) ? root : root + Path.DirectorySeparatorChar, PathCmp);

    private static string[] Below(string full, string root) =>
        full.Substring(root.Length).Split([Path.DirectorySeparatorChar], StringSplitOptions.RemoveEmptyEntries);

    private static bool IsFsRoot(string full) => Same(full, Path.GetPathRoot(full) ?? "");
}
