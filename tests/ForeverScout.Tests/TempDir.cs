using System.Text;

namespace ForeverScout.Tests;

/// <summary>A scratch folder under the system temp folder, removed on Dispose.</summary>
public sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateDirectory(
        System.IO.Path.Combine(System.IO.Path.GetTempPath(), "fs-test-" + Guid.NewGuid().ToString("N"))).FullName;

    public string this[string relative] => System.IO.Path.Combine(Path, relative.Replace('/', System.IO.Path.DirectorySeparatorChar));

    public string Dir(string relative) => Directory.CreateDirectory(this[relative]).FullName;

    public string Write(string relative, string text) => Write(relative, Encoding.UTF8.GetBytes(text));

    public string Write(string relative, byte[] data)
    {
        var p = this[relative];
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(p)!);
        File.WriteAllBytes(p, data);
        return p;
    }

    /// <summary>A game folder: <paramref name="flavor"/> with Interface and WTF, and the add-on when a version is given.</summary>
    public ForeverScout.Core.GameDir Game(string flavor = "_forever_", string? addonVersion = null)
    {
        Dir(flavor + "/Interface/AddOns");
        Dir(flavor + "/WTF/Account");
        if (addonVersion is not null)
            Write(flavor + "/Interface/AddOns/ForeverScout/ForeverScout.toc", "## Title: Forever Scout\n## Version: " + addonVersion + "\n");
        return new(this[flavor], flavor);
    }

    /// <summary>A game folder as <see cref="Game"/> makes it, set as SafeFs's game folder.</summary>
    public ForeverScout.Core.GameDir UseGame(string flavor = "_forever_", string? addonVersion = null)
    {
        var g = Game(flavor, addonVersion);
        ForeverScout.Core.SafeFs.SetGameDir(g.Path);
        return g;
    }

    public void Dispose()
    {
        try { Directory.Delete(Path, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
