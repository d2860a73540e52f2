using System.Security.Cryptography;

namespace ForeverScout.Core;

/// <summary>
/// Raised when <c>SafeFs</c> refuses a path outright.
/// </summary>
public sealed class SafeFsException : ScoutException
{
    /// <summary>
    /// Always carries the access-denied code; reason and path are kept separately for callers that
    /// need to tell refusals apart.
    /// </summary>
    public SafeFsException(string reason, string path)
        : base(ErrorCodes.AccessDenied, reason, null)
    {
        Reason = reason;
        DeniedPath = path;
    }

    /// <summary>The denial's own mnemonic.</summary>
    public string Reason { get; }

    /// <summary>What was refused.</summary>
    public string DeniedPath { get; }
}
