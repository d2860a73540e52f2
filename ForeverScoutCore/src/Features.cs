namespace ForeverScout.Core;

/// <summary>Switches a signed release can turn off; every switch is on unless the release names it.</summary>
public static class Features
{
    /// <summary>Longest name accepted in the release's list.</summary>
    private const int MaxName = 32;

    public static bool On(Settings s, string feature) =>
        s.FeaturesOff?.Contains(feature, StringComparer.OrdinalIgnoreCase) != true;

    /// <summary>
    /// The release's "off" list: names separated by commas or spaces, trimmed, lower case, each
    /// once; anything but letters, digits, '-' and '_' drops the name.
    /// </summary>
    public static IReadOnlyList<string> Parse(string? csv)
    {
        if (string.IsNullOrWhiteSpace(csv)) return Array.Empty<string>();
        return csv!.Split([',', ' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Select(n => n.Trim().ToLowerInvariant())
            .Where(n => n.Length is > 0 and <= MaxName && n.All(c => c is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '-' or '_'))
            .Distinct()
            .ToList();
    }

    /// <summary>Takes the release's list over; the caller saves.</summary>
    public static void Apply(Settings s, SignedRelease release) => s.FeaturesOff = [.. release.Off];
}
