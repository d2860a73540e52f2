using ForeverScout.Core;

namespace ForeverScout;

internal static class Program
{
    const string InstanceId = "ForeverScout";

    [STAThread]
    static int Main(string[] args)
    {
        ScoutApp? app = null;
        // The guard receives a lambda rather than the app itself, because the app does not exist
        // yet and is filled in further down.
        CrashGuard.Install(() => app);
        bool restarted = args.Contains("--restarted");
        bool shots = args.Contains("--screenshots");
        // A launch counts as user-started only when none of the restart, tray, minimized or
        // screenshot switches is present and Windows did not start it at login.
        bool userStarted = !restarted
            && !args.Contains("--tray") && !args.Contains("--minimized") && !shots
            && !Autostart.LaunchedAtLogin();
        var instance = Acquire(
            () => { app?.OnUi(() => app.ShowWindow()); },
            // A self-update restart spawns this process while the old one is
            // still shutting down; wait a bounded time for the mutex instead
            // of exiting (an immediate exit would strand the update).
            restarted ? TimeSpan.FromSeconds(30) : (TimeSpan?)null);
        ApplicationConfiguration.Initialize();
#pragma warning disable WFO5001
        Application.SetColorMode(SystemColorMode.Dark);
#pragma warning restore WFO5001
        // Settings first, language too: tray menu, prompt, takeover dialog
        // and first-run all need it.
        Settings s = Settings.Load();
        Strings.Apply(s.Language);

        // A null instance means another process holds the mutex, so this launch never runs
        // alongside it; each branch here either acquires the mutex or returns.
        if (instance is null)
        {
            // Takeover first: ask the running instance whether this build
            // should replace it before anything shows.
            var req = new TakeoverRequest(BuildInfo.Version.ToString(3),
                Environment.ProcessPath ?? "");
            switch (OperatingSystem.IsWindows() ? Takeover.Request(InstanceId, req, TimeSpan.FromSeconds(3))
                : UnixInstance.Request(req, TimeSpan.FromSeconds(3)))
            {
                case TakeoverOutcome.TakeOver: // Old exited; its mutex should follow
                    // Granted only means the old instance agreed to exit, so its mutex is waited
                    // for up to 15 seconds instead of assuming it is already free.
                    instance = Acquire(
                        () => app?.OnUi(() => app.ShowWindow()), TimeSpan.FromSeconds(15));
                    if (instance is null) // Old instance still holds the mutex
                    {
                        MessageBox.Show(Strings.S("takeover.old"), "Forever Scout", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return 0;
                    }
                    break;
                case TakeoverOutcome.Shown: // Old declined; stay silent
                    return 0;
                default: // Old absent or not answering
                    // The running instance is nudged to show its window before this one exits, so
                    // the launch still has a visible result.
                    if (OperatingSystem.IsWindows()) SingleInstance.SignalExisting(InstanceId);
                    MessageBox.Show(Strings.S("takeover.old"), "Forever Scout", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return 0;
            }
        }
        // The mutex is held until Main returns, and disposing it then releases it for the next
        // launch or a takeover.
        using var liveMutex = instance;

        IoRetry.OnRetry = (step, attempt, ex) =>
            UploadLog.Append("update", 0, "-", $"retry step={step} attempt={attempt} {ex.GetType().Name} 0x{ex.HResult:X8}");
        if (!BuildInfo.IsStore) SelfUpdater.CleanupOld();
        // A saved key authenticates every later launch, first-run shown or not.
        using var api = new ApiClient { Key = KeyStore.Load() };

        // First-ever launch (no key saved): personalise.
        // "Start with Windows" is applied from here rather than hooked on the
        // dialog's close so it is honoured wherever the dialog is exited.
        bool firstRun = false;
        // An empty key is treated as a first launch; cancelling the dialog or getting no result
        // ends the app without creating the tray app.
        if (string.IsNullOrEmpty(api.Key))
        {
            using (var first = new FirstRunForm(api))
            {
                if (first.ShowDialog() != DialogResult.OK || first.Result is null) return 0;
                ContributorStore.Save(first.Result, api, s, key => KeyStore.Save(key));
                firstRun = true;
                s.AutostartAsked = true; // The user was just asked; don't ask again
                // Settable from the very first launch, before it is ever remembered.
                try { Autostart.Set(first.StartWithWindows); }
                catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException or SafeFsException) { }
            }
        }

        using var scout = new ScoutApp(s, api);
        app = scout;
        // Another launch may ask this instance to yield to a newer build
        // or to bring its window to the front.
        using var takeover = Listen(instance,
            req => Takeover.Decide(BuildInfo.Version, Environment.ProcessPath ?? "", req),
            decision => scout.OnUi(() =>
            {
                // Exiting makes Application.Run return, which disposes the mutex and lets the
                // newer build acquire it.
                if (decision == TakeoverDecision.Exit) scout.Exit(); // releases the mutex
                else scout.ShowWindow();
            }));
        string cur = SelfUpdater.CurrentVersion.ToString(3);
        var (updated, updatedFrom) = SelfUpdater.DetectUpdate(
            s.JustUpdatedFrom, s.LastRunVersion, cur, restarted);
        bool quiet = s.QuietUpdate;
        // The one-shot update flags are cleared and saved before the window can show, so the
        // update announcement appears on this run only.
        s.JustUpdatedFrom = null;
        s.QuietUpdate = false;
        s.LastRunVersion = cur; // This run is at least this version from now on
        s.Save();
        // Show the window on first run, for screenshots, or after a restart
        // or update unless the update was a quiet one.
        bool showWindow = firstRun || shots || (!quiet && (restarted || updated));
        scout.OnUi(async () =>
        {
            // Screenshot mode returns before StartAsync, so normal startup never runs during
            // captures.
            if (shots)
            {
                // Documentation captures.
                await Screenshots.Run(scout);
                return;
            }
            if (updated) scout.AnnounceUpdate(updatedFrom, !quiet);
            await scout.StartAsync(showWindow, userStarted);
        });
        Application.Run(scout);
        // The app keeps running in the tray after its window closes.
        return 0;
    }

    // Windows guards with a named mutex and answers later starts on a named pipe. Mono keeps a
    // named Mutex per process and a pipe name per machine, so elsewhere UnixInstance does both:
    // a file lock and a socket in this user's app data folder.
    static IDisposable? Acquire(Action onActivate, TimeSpan? waitForPrevious)
        => OperatingSystem.IsWindows() ? SingleInstance.TryAcquire(InstanceId, onActivate, waitForPrevious)
            : UnixInstance.TryAcquire(waitForPrevious);

    // The held UnixInstance stops listening when it is disposed with the instance.
    static IDisposable? Listen(IDisposable instance, Func<TakeoverRequest, TakeoverDecision> decide, Action<TakeoverDecision> act)
    {
        if (instance is not UnixInstance unix) return Takeover.Listen(InstanceId, decide, act);
        unix.Listen(decide, act);
        return null;
    }
}
