using System.Reflection;

namespace ForeverScout.Core;

/// <summary>What this particular build is, and where its update checks look.
///
/// Version comes from the entry assembly's version; without one it is 1.0.0.</summary>
public static class BuildInfo
{
    /// <summary>The update kind this variant follows.</summary>
    public const string Variant = "full";

    /// <summary>
    /// Fixed for this variant; update checks take their kind from it.
    /// </summary>
    public static bool IsLite => false;

    public static bool IsStore => false;

    public static ReleaseKind UpdateKind => IsLite ? ReleaseKind.Lite : ReleaseKind.Client;

    public static Version Version
    {
        get
        {
            var v = Assembly.GetEntryAssembly()?.GetName().Version;
            if (v is null) return new Version(1, 0, 0);
            // Build is -1 when the assembly version omits it, so it is raised to 0 and the result
            // is always three parts.
            return new Version(v.Major, v.Minor, Math.Max(0, v.Build));
        }
    }
}
