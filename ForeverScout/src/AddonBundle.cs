using ForeverScout.Core;

namespace ForeverScout;

/// <summary>
/// The add-on shipped inside the app (Addon/ForeverScout, embedded as "Addon/&lt;file&gt;"), with
/// the relative paths AddonInstaller installs below Interface\AddOns\ForeverScout.
/// </summary>
internal static class AddonBundle
{
    const string Prefix = "Addon/";

    /// <summary>The bundled .toc's ## Version, or null.</summary>
    public static string? Version => AddonInstaller.BundledVersion(Files);

    public static IReadOnlyList<AddonInstaller.AddonFile> Files => _files.Value;

    static readonly Lazy<IReadOnlyList<AddonInstaller.AddonFile>> _files = new(() =>
    {
        var asm = typeof(AddonBundle).Assembly;
        var list = new List<AddonInstaller.AddonFile>();
        foreach (var name in asm.GetManifestResourceNames().Where(n => n.StartsWith(Prefix, StringComparison.Ordinal)).OrderBy(n => n, StringComparer.Ordinal))
        {
            using var s = asm.GetManifestResourceStream(name)!;
            using var ms = new MemoryStream();
            s.CopyTo(ms);
            list.Add(new AddonInstaller.AddonFile(name[Prefix.Length..], ms.ToArray()));
        }
        return list;
    });
}
