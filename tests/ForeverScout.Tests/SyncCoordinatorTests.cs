/*
 * Tests SyncCoordinator, which gets a function that lists the save files and a sync callback.
 * Notify runs a sync right away. Watch follows the account folder and syncs only after writes have
 * stopped for a while. The semaphore counts sync calls, so the test can wait for one and check
 * that none more came.
 */
using ForeverScout.Core;

namespace ForeverScout.Tests;

[Collection("Process")]
public class SyncCoordinatorTests
{
    [Fact]
    public async Task NotifySyncsNowAndAChangedFileSyncsOnceItSettles()
    {
        using var tmp = new TempDir();
        var game = tmp.UseGame("_retail_");
        // The SavedVariables folder exists before Watch starts, so the later writes are changes
        // inside the watched tree.
        tmp.Dir("_retail_/WTF/Account/ACCOUNT/SavedVariables");
        var file = tmp["_retail_/WTF/Account/ACCOUNT/SavedVariables/ForeverScout.lua"];
        var synced = new SemaphoreSlim(0);
        // UseGame set the game folder for the whole process; the finally block clears it.
        try
        {
            using var sync = new SyncCoordinator(() => WowLocator.SavedVariableFiles(game),
                _ => { synced.Release(); return Task.CompletedTask; });
            sync.Notify();
            Assert.True(await synced.WaitAsync(1000));

            sync.Watch(game.AccountDir);
            File.WriteAllText(file, "ForeverScoutDB = {");
            await Task.Delay(1000);
            Assert.Equal(0, synced.CurrentCount);                                 // still being written
            File.WriteAllText(file, "ForeverScoutDB = {}");
            var last = DateTime.UtcNow;
            Assert.True(await synced.WaitAsync(15000));
            Assert.True(DateTime.UtcNow - last >= TimeSpan.FromSeconds(2));      // quiet since the last write
            Assert.False(await synced.WaitAsync(1000));                           // both writes made one sync
        }
        finally { SafeFs.SetGameDir(null); }
    }
}
