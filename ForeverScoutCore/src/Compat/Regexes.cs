/*
 * Each body passes its class to CompiledRegex.Of, which takes the method's own name through
 * CallerMemberName, reads that method's GeneratedRegex attribute and keeps one compiled regex per
 * class and name, so only the first call builds it.
 */
using System.Text.RegularExpressions;

namespace ForeverScout.Core;

// The bodies of the [GeneratedRegex] partial methods: each builds the pattern its attribute gives.

public static partial class AddonReceipt
{
    private static partial Regex Rx() => CompiledRegex.Of(typeof(AddonReceipt));
}

public static partial class ReleaseVerifier
{
    /// <summary>
    /// The type must be the class that declares the method; with another type the method lookup in
    /// Of finds nothing and throws.
    /// </summary>
    private static partial Regex FieldName() => CompiledRegex.Of(typeof(ReleaseVerifier));
    private static partial Regex SafeName() => CompiledRegex.Of(typeof(ReleaseVerifier));
    private static partial Regex VersionRx() => CompiledRegex.Of(typeof(ReleaseVerifier));
    private static partial Regex Sha256Rx() => CompiledRegex.Of(typeof(ReleaseVerifier));
    private static partial Regex PemBlock() => CompiledRegex.Of(typeof(ReleaseVerifier));
}

public static partial class ShotListFile
{
    private static partial Regex DateRx() => CompiledRegex.Of(typeof(ShotListFile));
    private static partial Regex OwnRx() => CompiledRegex.Of(typeof(ShotListFile));
    private static partial Regex BuiltRx() => CompiledRegex.Of(typeof(ShotListFile));
}
