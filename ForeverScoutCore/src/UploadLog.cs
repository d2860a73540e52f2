using System.Globalization;
using System.Text;

namespace ForeverScout.Core;

/// <summary>
/// The upload log in the app data folder: one tab-separated line per event (UTC time, kind,
/// bytes, SHA-256, message). Writing it never fails an upload.
/// </summary>
public static class UploadLog
{
    private static readonly object Gate = new();

    public static string PathFor => Path.Combine(SafeFs.AppDataDir, "upload.log");

    /// <summary>Appends one line; any failure is swallowed, since the log must not break what it records.</summary>
    public static void Append(string kind, long bytes, string sha, string message)
    {
        try
        {
            // Line breaks in a message (an exception's text) would split the entry.
            var line = string.Join("\t",
                DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
                kind, bytes.ToString(CultureInfo.InvariantCulture), sha,
                message.Replace("\r", " ").Replace("\n", " ")) + "\n";
            var data = Encoding.UTF8.GetBytes(line);
            lock (Gate)
            {
                var path = SafeFs.Check(PathFor, SafeFs.Access.Write, makeDirs: true);
                using var fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                fs.Write(data, 0, data.Length);
            }
        }
        catch (Exception) { }
    }
}
