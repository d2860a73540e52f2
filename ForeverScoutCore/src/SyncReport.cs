/*
 * Holds the counts and outcome of one upload round as plain settable properties that the round
 * fills in and a caller reads afterwards; NothingToDo derives idleness from a subset of them.
 */
namespace ForeverScout.Core;

/// <summary>Vad som hände vid en uppladdningsrunda.</summary>
public sealed class SyncReport
{
    public int FilesUploaded { get; set; }
    public int RecordsAccepted { get; set; }
    public int FilesUnchanged { get; set; }
    public int FilesBlocked { get; set; }
    public int FilesIncomplete { get; set; }
    public int FilesRefused { get; set; }
    public int FilesRejected { get; set; }
    public int HotfixStored { get; set; }
    public int CreatureCacheStored { get; set; }
    public int CreatureCount { get; set; }
    public int AuctionRows { get; set; }
    public int ShotsUploaded { get; set; }
    public int ShotsCleaned { get; set; }
    /// <summary>
    /// Stays null on success; any non-null value makes NothingToDo false even when every count is
    /// zero.
    /// </summary>
    public Exception? Error { get; set; }
    public bool WillRetry { get; set; }
    public bool AddonBlocked { get; set; }

    /// <summary>Sant när rundan varken skickade något, fick ett fel eller blockerades.</summary>
    public bool NothingToDo => FilesUploaded == 0 && HotfixStored == 0 && CreatureCacheStored == 0
                                   && AuctionRows == 0 && ShotsUploaded == 0 && Error is null && !AddonBlocked;
    /// <summary>
    /// Starts empty for each report and has no setter, so entries can only be added to this one
    /// list.
    /// </summary>
    public List<ConfirmedItem> NewConfirmed { get; } = new();
}
