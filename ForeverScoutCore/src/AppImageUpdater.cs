namespace ForeverScout.Core;

/// <summary>
/// In-place self-update for a running AppImage. The replacement is written next to the running image,
/// checked, and then swapped in over it. The running process keeps using the old file until it exits.
/// The file mode is copied from the running image, so the replacement stays executable.
/// </summary>
public static class AppImageUpdater
{
    /// <summary>The running image, null outside an AppImage.</summary>
    public static string? Target => SafeFs.OwnAppImage;

    /// <summary>Path the replacement is written to before the swap.</summary>
    public static string? Staged => (Target ?? throw new ScoutException("exe-path")) + ".new";

    /// <summary>ELFMAG and the AppImage 'AI' / type 2 marker inside the header padding.</summary>
    public static bool LooksLikeAppImage(ReadOnlySpan<byte> data)
        => data.Length > 16 && data[0] == 0x7F && data[1] == (byte)'E' && data[2] == (byte)'L' && data[3] == (byte)'F'
           && data[8] == (byte)'A' && data[9] == (byte)'I' && data[10] == 2;

    /// <summary>Could the running image be replaced at all? Probed by writing next to it.</summary>
    public static bool CanUpdate()
    {
        try
        {
            if (Target is not { } path || !SafeFs.FileExists(path)) return false;
            // A staged image already proves the folder is writable, and must stay for the swap.
            if (HasStaged) return true;
            // An empty file at the staging path proves the folder is writable; Cleanup then
            // removes it along with any ".new.tmp".
            SafeFs.WriteAllBytes(path + ".new", new byte[0]);
            Cleanup();
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ScoutException) { return false; }
    }

    public static void Cleanup()
    {
        if (Target is not { } path) return;
        foreach (var stray in new[] { path + ".new.tmp", path + ".new" })
            try { SafeFs.DeleteFile(stray); } catch (Exception e) when (e is IOException or UnauthorizedAccessException or SafeFsException) { }
    }

    private static UpdateStepException Fail(string step, Exception ex, string path)
        => new(step, ex, Path.GetFileName(path));

    /// <summary>Writes the replacement. Verification has already happened on the way in.</summary>
    public static void Stage(byte[] image)
    {
        var path = Target ?? throw new ScoutException("exe-path");
        // Checked before anything on disk is touched, so a wrong file never replaces an earlier
        // staged one.
        if (!LooksLikeAppImage(image)) throw Fail("stage", new InvalidDataException("not-appimage"), path);
        try
        {
            // Old leftovers go first, so a half-written earlier attempt is never mistaken for this
            // image.
            Cleanup();
            SafeFs.WriteAllBytes(Staged!, image);
            // Copies the running image's mode to the staged file so the replacement stays
            // executable after the swap.
            SafeFs.CopyOwnAppImageMode();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { throw Fail("stage", e, path); }
    }

    public static bool HasStaged => Target is { } && SafeFs.FileExists(Staged!);

    public static void Swap() => Swap(null);

    /// <summary>
    /// Byte check directly before the replacing rename, because the digest was taken a moment earlier.
    /// </summary>
    public static void Swap(string? expectedSha256)
    {
        var path = Target ?? throw new ScoutException("exe-path");
        // All swap failures use the step name "swap-move2".
        if (!HasStaged) throw Fail("swap-move2", new FileNotFoundException(), path);
        if (expectedSha256 is { })
        {
            string actual;
            // Read with a 600 MiB limit; a larger staged file fails as a read error and is cleaned
            // up.
            try { actual = ApiClient.Sha256Hex(SafeFs.ReadAllBytes(Staged!, 600L * 1024 * 1024)); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or ScoutException)
            {
                Cleanup();
                throw Fail("swap-move2", e, path);
            }
            // Hex case is ignored, so an upper-case expected digest still matches the lower-case
            // one computed here.
            if (!string.Equals(actual, expectedSha256, StringComparison.OrdinalIgnoreCase))
            {
                Cleanup();
                throw Fail("swap-move2", new InvalidDataException("staged-changed"), path);
            }
        }
        // On failure the staged file is deleted, so the next attempt has to stage and verify
        // again.
        try { SafeFs.ReplaceOwnAppImage(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Cleanup(); throw Fail("swap-move2", e, path); }
    }
}
