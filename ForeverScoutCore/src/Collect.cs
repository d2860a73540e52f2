namespace ForeverScout.Core;

/// <summary>Reads the auction data of one addon's SavedVariables file.</summary>
public interface IAuctionReader
{
    string Source { get; }
    string FileName { get; }
    /// <summary>
    /// The time zone is passed alongside the file's UTC write time for reading its timestamps.
    /// </summary>
    AuctionReadResult Read(byte[] bytes, DateTime lastWriteUtc, TimeZoneInfo tz);
}

/// <summary>Re-encodes a screenshot (bytes in, bytes out).</summary>
public interface IShotEncoder
{
    /// <summary>
    /// maxWidth and quality bound the re-encoded image.
    /// </summary>
    byte[]? Encode(byte[] original, int maxWidth, int quality);
}
