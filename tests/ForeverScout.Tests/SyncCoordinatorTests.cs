namespace ForeverScout.Tests;

public class SyncCoordinatorTests
{
    [Fact]
    public async Task NotifySyncsNowAndAChangedFileSyncsOnceItSettles()
    {
        var account = Path.Combine(Path.GetTempPath(), "fs-sync-" + Guid.NewGuid().ToString("N"));
        var file = Path.Combine(account, "ACCOUNT", "SavedVariables", "ForeverScout.lua");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        var synced = new SemaphoreSlim(0);
        try
        {
            using var sync = new SyncCoordinator(() => [file], _ => { synced.Release(); return Task.CompletedTask; });
            sync.Notify();
            Assert.True(await synced.WaitAsync(1000));

            sync.Watch(account);
            var written = DateTime.UtcNow;
            File.WriteAllText(file, "ForeverScoutDB = {}");
            Assert.True(await synced.WaitAsync(15000));
            Assert.True(DateTime.UtcNow - written >= TimeSpan.FromSeconds(2));   // waited for the file to settle
            Assert.False(await synced.WaitAsync(1000));                           // the write's events make one sync
        }
        finally { Directory.Delete(account, true); }
    }
}
