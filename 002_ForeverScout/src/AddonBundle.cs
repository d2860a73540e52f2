using ForeverScout.Core;

namespace ForeverScout;

// SKELETON: to be written.
internal static class AddonBundle
{
    public static string? Version => throw new NotImplementedException();
    public static IReadOnlyList<AddonInstaller.AddonFile> Files => throw new NotImplementedException();
}
