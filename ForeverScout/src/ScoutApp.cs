/*
 * Keeps the app running from the tray whether or not its window exists, with a hidden control as
 * the target for moving work onto the UI thread. The constructor builds the tray icon and menu and
 * a SyncCoordinator; the coordinator watches the resolved game folder's saved-variable and auction
 * files and asks for a quiet upload when they change. StartAsync resolves the folder, installs the
 * bundled addon and refreshes stats, then starts a 15-second timer. OnTick repeats folder retry,
 * stats, status and game watch, plus the periodic profile, version and shot-list refreshes.
 * UpdateStatus derives tray state, icon, tooltip and status text from the shared fields, and
 * dialogs go through Modal so a hidden window is only freed once no dialog is open.
 */
using ForeverScout.Core;
using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;

namespace ForeverScout;

/// <summary>Kör i systemfältet och bakgrunden. Fönstret är bara ett sätt att titta på – appen lever vidare.</summary>
internal sealed class ScoutApp : ApplicationContext
{
    public Settings Settings { get; }
    public ApiClient Api { get; }
    readonly Uploader _uploader;
    readonly SyncCoordinator _sync;
    string? _gameRoot;                              // lösningen, inte inställningen – de kan skilja sig, och filerna hittas i lösningen
    readonly NotifyIcon _tray;
    /// <summary>
    /// Set when an automatic update was held back after repeated failures and offered by balloon;
    /// the next balloon click then runs an interactive update check instead of opening the window,
    /// and clears the flag.
    /// </summary>
    bool _updateOffered;
    readonly ContextMenuStrip _trayMenu;
    readonly ToolStripMenuItem _miOpen, _miUpload, _miStatus, _miLogin, _miPause, _miPayload, _miUpdate, _miGuide, _miSettings, _miAbout, _miExit;
    MainForm? _form;
    /// <summary>
    /// Index into TrayIcons.Uploading, advanced by _anim and wrapped modulo the array length.
    /// </summary>
    int _frame;
    /// <summary>
    /// _uploadingUi is true while UploadNow awaits the uploader, _simUploading is only set by
    /// SimulateUploading, and _exiting makes Exit run once and stops later dialog results and
    /// window release from acting.
    /// </summary>
    bool _uploadingUi, _simUploading, _exiting;
    string? _errorText, _addonError;
    /// <summary>
    /// Recent activity lines, newest first; Log keeps at most six.
    /// </summary>
    readonly List<(DateTime When, string Text, Color Color)> _journal = [];
    /// <summary>
    /// _tick drives OnTick every 15 seconds; _anim swaps the tray icon every 350 ms while an upload
    /// is shown.
    /// </summary>
    readonly System.Windows.Forms.Timer _tick = new() { Interval = 15000 };
    readonly System.Windows.Forms.Timer _anim = new() { Interval = 350 };
    /// <summary>
    /// Hidden control whose handle gives OnUi a BeginInvoke target that exists independently of
    /// MainForm.
    /// </summary>
    readonly Control _ui = new();
    /// <summary>
    /// Fingerprint of the files and upload bookkeeping that RefreshStats last counted; an unchanged
    /// stamp skips the recount.
    /// </summary>
    string _statsStamp = "";
    /// <summary>
    /// Times of the last profile refresh and memory release; MinValue makes the first elapsed-time
    /// check in OnTick due at once.
    /// </summary>
    DateTime _meAt = DateTime.MinValue, _trimAt = DateTime.MinValue;
    /// <summary>
    /// Last game-folder attempt (passed to GameDirRetry.Due) and last version check (compared with
    /// VersionEvery in OnTick).
    /// </summary>
    DateTime _gameDirTriedAt = DateTime.MinValue, _versionAt = DateTime.MinValue;
    int _humor;
    static readonly TimeSpan MeEvery = TimeSpan.FromMinutes(10);
    static readonly TimeSpan TrimEvery = TimeSpan.FromMinutes(1);
    static readonly TimeSpan VersionEvery = TimeSpan.FromHours(3);

    /// <summary>
    /// Once Settings.UpdateFailures reaches this, the automatic path only offers the new version in
    /// the menu and a balloon; interactive checks still try, and a successful swap resets the count
    /// to 0.
    /// </summary>
    const int AutoUpdateMaxFailures = 3;
    /// <summary>
    /// _checking stops CheckUpdates from overlapping with itself (timer and menu); _requiredShown
    /// limits the client-too-old warning to once per process.
    /// </summary>
    bool _checking, _requiredShown;
    /// <summary>
    /// Guards RefreshShotList against a second run while one is still awaiting, since timer ticks
    /// can start while an earlier OnTick is still awaiting.
    /// </summary>
    bool _shotListBusy;
    /// <summary>
    /// Nesting count of open modal dialogs, maintained by Modal.
    /// </summary>
    int _modal;
    /// <summary>
    /// Cycles the keys humor.1, humor.2, humor.3: _humor 0 gives 1, 1 gives 2, 2 gives 3, 3 gives 1
    /// again; the increment happens after the value is read.
    /// </summary>
    string Humor() => Strings.S("humor." + (1 + _humor++ % 3));

    public TrayState State { get; private set; }
    /// <summary>
    /// True if the uploader is busy on its own (for example a sync started by SyncCoordinator), if
    /// UploadNow is awaiting it, or if simulated.
    /// </summary>
    public bool Uploading => _uploader.IsBusy || _uploadingUi || _simUploading;
    /// <summary>
    /// Upload error wins over addon error; the two are stored apart so clearing one leaves the
    /// other visible.
    /// </summary>
    public string? ErrorText => _errorText ?? _addonError;
    public bool HasSavedVariables { get; private set; }
    public Notice? Notice { get; private set; }
    public IReadOnlyList<(DateTime When, string Text, Color Color)> Journal => _journal;
    public ScoutStats Stats { get; private set; } = new();
    public string StatusText { get; private set; } = "";
    public Color StatusColor { get; private set; } = Theme.Muted;

    /// <summary>
    /// Inserting at index 0 keeps newest first; after a seventh line the oldest is removed, so the
    /// count stays at six or fewer.
    /// </summary>
    public void Log(string text, Color color)
    {
        _journal.Insert(0, (DateTime.Now, text, color));
        if (_journal.Count > 6) _journal.RemoveAt(_journal.Count - 1);
        Live?.ShowJournal();
    }

    /// <summary>
    /// Builds the uploader, the hidden UI control, tray menu and icon, and the sync coordinator,
    /// and wires the timers; nothing runs until StartAsync.
    /// </summary>
    public ScoutApp(Settings settings, ApiClient api)
    {
        Settings = settings;
        Api = api;
        _uploader = new Uploader(api, settings) { ShotEncoder = new GdiShotEncoder() };
        _ui.CreateControl();
        _ = _ui.Handle;     // Handle skapar det riktiga fönstret; BeginInvoke kräver det innan första anrop

        _trayMenu = DarkMenuRenderer.NewMenu();
        _miOpen = Item(Strings.S("menu.open"), (_, _) => ShowWindow());
        // Bold marks Open, the same action a tray double-click performs.
        _miOpen.Font = new Font(_trayMenu.Font, FontStyle.Bold);
        _miUpload = Item(Strings.S("menu.upload"), async (_, _) => await UploadNow());
        _miStatus = Item("", null); _miStatus.Enabled = false;
        _miLogin = Item(Strings.S("menu.login"), async (_, _) => await LinkWithBrowser(null));
        // With CheckOnClick the item flips its own Checked before Click runs, so the handler
        // stores the new value; UpdateMenu copies Settings back into Checked whenever the menu
        // opens.
        _miPause = Item(Strings.S("menu.pause"), (_, _) => { Settings.AutoUploadPaused = _miPause.Checked; Settings.Save(); UpdateStatus(); });
        _miPause.CheckOnClick = true;
        _miPayload = Item(Strings.S("menu.payload"), (_, _) => ShowPayload());
        _miUpdate = Item(Strings.S("menu.update"), async (_, _) => await CheckUpdates(interactive: true));
        _miGuide = Item(Strings.S("menu.guide"), (_, _) => Links.Open(Api, Links.Guide(Api)));
        _miAbout = Item(Strings.S("menu.about"), (_, _) => ShowAbout());
        _miSettings = Item(Strings.S("menu.settings"), (_, _) => OpenSettings(pickDir: false));
        _miExit = Item(Strings.S("menu.exit"), (_, _) => Exit());
        _trayMenu.Items.AddRange([_miOpen, _miUpload, _miStatus, new ToolStripSeparator(), _miLogin, _miPause, _miPayload,
            _miUpdate, _miGuide, _miSettings, _miAbout, new ToolStripSeparator(), _miExit]);
        // Refreshes the upload item's enablement, the status line and the pause check at the
        // moment the menu is shown.
        _trayMenu.Opening += (_, _) => UpdateMenu();

        _tray = new NotifyIcon { Icon = TrayIcons.Normal, Text = "Forever Scout", Visible = true, ContextMenuStrip = _trayMenu };
        _tray.DoubleClick += (_, _) => ShowWindow();
        // A click on the update-offer balloon starts an interactive update check; any other
        // balloon click opens the window.
        _tray.BalloonTipClicked += async (_, _) =>
        {
            if (_updateOffered) { _updateOffered = false; await CheckUpdates(interactive: true); }
            else ShowWindow();
        };

        // The first delegate lists files to watch, saved variables plus auction files of the
        // current folder, or none without a folder; the second performs the upload when the
        // coordinator asks.
        _sync = new SyncCoordinator(
            () => CurrentDir is { } d
                ? [.. WowLocator.SavedVariableFiles(d), .. WowLocator.AuctionFiles(d).Select(a => a.Path)]
                : [],
            async ct =>
            {
                // Skips when auto upload is off or paused or no key is set; otherwise UploadNow
                // runs on the UI thread via OnUi, and completing the TaskCompletionSource in
                // finally ends the wait even if UploadNow throws. Cancelling ct stops the wait,
                // not the upload.
                if (!AutoUploadActive || string.IsNullOrEmpty(Api.Key)) return;
                var done = new TaskCompletionSource();
                OnUi(async () => { try { await UploadNow(quietIfNothing: true); } finally { done.TrySetResult(); } });
                await done.Task.WaitAsync(ct);
            });

        _tick.Tick += async (_, _) => await OnTick();
        // Advances one animation frame per tick, e.g. with four icons the frames go 0,1,2,3,0.
        _anim.Tick += (_, _) => { _frame = (_frame + 1) % TrayIcons.Uploading.Length; _tray.Icon = TrayIcons.Uploading[_frame]; };
    }

    /// <summary>
    /// Shared menu-item factory with uniform padding; a null click leaves the item without a
    /// handler, as for the disabled status line.
    /// </summary>
    static ToolStripMenuItem Item(string text, EventHandler? click)
    {
        var i = new ToolStripMenuItem(text);
        i.Padding = new Padding(4, 3, 4, 3);
        if (click is not null) i.Click += click;
        return i;
    }

    /// <summary>
    /// Queues the action on the UI thread through the hidden control, wrapped by CrashGuard.Guard;
    /// it returns without waiting and does nothing once the control is disposed.
    /// </summary>
    public void OnUi(Action a)
    {
        try { if (!_ui.IsDisposed) _ui.BeginInvoke(CrashGuard.Guard(a)); }
        catch (InvalidOperationException) { }            // kontrollen hann stängas först
    }

    /// <summary>
    /// Order matters: the window comes first so later dialogs can use it as owner; the game folder
    /// is resolved and applied before addon install and stats, which both need CurrentDir; the
    /// timer starts before the network awaits, and Notify comes last so the first sync sees
    /// everything set up.
    /// </summary>
    public async Task StartAsync(bool showWindow, bool userStarted = false)
    {
        if (showWindow) ShowWindow();
        RefreshAutostartPath();
        if (userStarted) AskAutostartOnce();
        // Interactive only when the window is shown or the user started the app; a silent
        // autostart without a folder gets a toast instead of the settings dialog.
        EnsureGameDir(showWindow || userStarted);
        ApplyGameDir();
        InstallBundledAddonIfNeeded();
        RefreshStats(force: true);
        UpdateStatus();
        WatchGame();
        _tick.Start();
        await RefreshMe();
        await CheckUpdates(interactive: false);
        _sync.Notify();
        // Trims memory only when no window is visible.
        if (Live is not { Visible: true }) MemoryTrim.Trim();
    }

    /// <summary>Tyst uppladdning används bara om personen har slagit på den OCH inte har pausat den nu.</summary>
    public bool AutoUploadActive => Settings.AutoUpload && !Settings.AutoUploadPaused;

    /// <summary>
    /// The asked flag is saved before the question, so it is not repeated even if the dialog or
    /// autostart change fails; nothing is asked when autostart is already on.
    /// </summary>
    void AskAutostartOnce()
    {
        if (Settings.AutostartAsked) return;
        Settings.AutostartAsked = true;
        try { Settings.Save(); } catch { }
        try
        {
            if (Autostart.IsEnabled) return;
            if (Message(Strings.S("autostart.ask"), Strings.S("autostart.ask.title"),
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                Autostart.Set(true);
        }
        catch (Exception e) when (e is UnauthorizedAccessException or System.Security.SecurityException or IOException or SafeFsException) { }
    }

    /// <summary>
    /// When autostart is already on it is set again, refreshing the existing entry; it is never
    /// turned on here, and store builds skip this entirely.
    /// </summary>
    static void RefreshAutostartPath()
    {
        if (BuildInfo.IsStore) return;     // i MSIX är det inte register utan Windows som startar appen
        try { if (SafeFs.AutostartEnabled) SafeFs.SetAutostart(true); }
        catch (Exception e) when (e is UnauthorizedAccessException or System.Security.SecurityException or IOException or SafeFsException) { }
    }

    public void ShowAbout()
    {
        // Shows the version in three parts (e.g. 1.4.2), the build variant and the API host.
        var text = Strings.F("about.text", SelfUpdater.CurrentVersion.ToString(3),
                             Strings.S(BuildInfo.IsLite ? "about.variant.lite" : "about.variant.full"), Api.BaseUri.Host);
        Message(text, Strings.S("about.title"), MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Built afresh from _gameRoot on every call, with the folder's last path segment as its name;
    /// null whenever ApplyGameDir resolved no folder.
    /// </summary>
    public GameDir? CurrentDir => _gameRoot is null ? null : new(_gameRoot, Path.GetFileName(_gameRoot));

    /// <summary>
    /// Clears _gameRoot first so any failure leaves no folder; the folder is used only if set,
    /// confirmed and usable, otherwise SafeFs is reset to none.
    /// </summary>
    public void ApplyGameDir()
    {
        _gameRoot = null;

        // The privacy switches reach SafeFs before SetGameDir, so they apply from the first file
        // access in the new folder.
        SafeFs.AuctionFilesAllowed = Settings.ShareAuctionPrices;
        SafeFs.ShotCleanAllowed = Settings.CleanUploadedShots;
        // Recorded for GameDirRetry.Due, which RetryGameDir consults before trying again.
        _gameDirTriedAt = DateTime.UtcNow;
        try
        {
            if (!string.IsNullOrEmpty(Settings.GameDir) && Settings.IsGameDirConfirmed() && WowLocator.IsUsableGameDir(Settings.GameDir))
                _gameRoot = SafeFs.SetGameDir(Settings.GameDir);
            else
                SafeFs.SetGameDir(null);
        }
        catch (SafeFsException) { SafeFs.SetGameDir(null); }
        // Repoints the file watcher at the account folder, or at null when no folder resolved,
        // after either branch.
        _sync.Watch(CurrentDir?.AccountDir);
    }

    /// <summary>
    /// WowLocator.NextStep decides from settings, the usability check and a locator passed lazily;
    /// IO and access errors fall back to Pick. Confirm asks the user, Pick opens the picker or
    /// toasts, and other steps do nothing here.
    /// </summary>
    void EnsureGameDir(bool interactive)
    {
        WowLocator.StartStep step;
        string? found;
        try { (step, found) = WowLocator.NextStep(Settings, WowLocator.IsUsableGameDir, () => WowLocator.Locate()); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { step = WowLocator.StartStep.Pick; found = null; }
        switch (step)
        {
            case WowLocator.StartStep.Confirm: ConfirmFoundGameDir(found!); break;
            case WowLocator.StartStep.Pick:
                // Posted through OnUi so the modal settings dialog opens after the current call
                // returns and StartAsync is not held up by it.
                if (interactive) OnUi(() => OpenSettings(pickDir: true));
                else Toast("Forever Scout", Strings.S("gamedir.toast"), onlyIfHidden: false);
                break;
        }
    }

    /// <summary>
    /// Yes stores and confirms the folder; No records it as declined, clears GameDir and queues the
    /// picker. Settings are saved in both cases.
    /// </summary>
    void ConfirmFoundGameDir(string dir)
    {
        if (Message(Strings.F("gamedir.confirm", dir),
                Strings.S("gamedir.confirm.title"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
        {
            Settings.GameDir = dir;
            Settings.ConfirmGameDir();
            Settings.Save();
        }
        else
        {
            Settings.GameDirDeclined = dir;
            Settings.GameDir = null;
            Settings.Save();
            OnUi(() => OpenSettings(pickDir: true));
        }
    }

    /// <summary>
    /// Nothing happens without a folder or when the bundled version is blocked (a null version is
    /// looked up as ""). After installing, the reload reminder replaces the usual toast and journal
    /// line when it fires.
    /// </summary>
    void InstallBundledAddonIfNeeded()
    {
        if (CurrentDir is null) return;
        try
        {
            var bundled = AddonBundle.Version;
            if (Settings.BlockedAddons.Contains(bundled ?? ""))
                return;
            if (AddonInstaller.NeedsInstall(CurrentDir, AddonBundle.Files))
            {
                var before = AddonInstaller.InstalledVersion(CurrentDir);
                AddonInstaller.Install(CurrentDir, AddonBundle.Files);
                if (!RemindReload(before, bundled, null))
                {
                    Toast("Forever Scout", Strings.F("addon.installed", bundled), onlyIfHidden: false);
                    Log(Strings.F("journal.addon", bundled), Theme.Ok);
                }
            }
        }
        catch (Exception e) when (e is ScoutException or IOException or UnauthorizedAccessException)
        {
            // Install errors become the addon error shown in the status and end the method before
            // the clearing check below.
            SetAddonError(Strings.Error(e));
            return;
        }
        // A leftover addon error is cleared only when an installed version exists and is not
        // blocked.
        if (AddonInstaller.InstalledVersion(CurrentDir) is { } v && _addonError is not null
            && !Settings.BlockedAddons.Contains(v)) SetAddonError(null);
    }

    void SetAddonError(string? text)
    {
        _addonError = text;
        UpdateStatus();
    }

    /// <summary>
    /// Returns whether a reminder was shown; when false the caller shows its own notice. With an
    /// intro the toast reads intro, blank line, reload notice; without one the notice is followed
    /// by the extra body line.
    /// </summary>
    bool RemindReload(string? previous, string installed, string? intro)
    {
        if (!ReloadReminder.OnInstalled(Settings, previous, installed, DateTime.UtcNow)) return false;
        // Save failures are ignored so the reminder is still logged and shown.
        try { Settings.Save(); } catch (Exception e) when (e is IOException or UnauthorizedAccessException or SafeFsException) { }
        Log(Strings.F("journal.reload", Strings.When(DateTime.UtcNow), installed), Theme.Gold);
        Toast("Forever Scout", (intro is null ? "" : intro + "\n\n") + Strings.F("reload.notice", installed)
            + (intro is null ? "\n" + Strings.S("reload.notice.body") : ""), false);
        // Re-evaluates the game watch at once so the notice reflects the new install without
        // waiting for the timer.
        WatchGame();
        return true;
    }

    /// <summary>Se <see cref="GameWatch"/>. Själva avgörandet görs där (så det går att testa) – här visas meddelandet dit det ska.</summary>
    internal void WatchGame()
    {
        // GameWatch.Tick returns whether a new silent warning arose and the notice to show now.
        var r = GameWatch.Tick(CurrentDir, Settings, DateTime.UtcNow);
        if (r.NewSilentWarning)
        {
            Log(Strings.F("journal.silent", Strings.When(DateTime.UtcNow)), Theme.Warn);
            // A visible window gets a 10-second flash; otherwise a balloon appears.
            if (Live is { } f && f.Visible) f.Flash(Strings.S("silent.title"), 10000);
            else Toast("Forever Scout", Strings.S("silent.toast"), onlyIfHidden: false);
        }
        // Static Equals treats two nulls as equal, so the window is redrawn only when the notice
        // actually changes.
        if (Equals(Notice, r.Notice)) return;
        Notice = r.Notice;
        Live?.ShowNotice();
    }

    /// <summary>
    /// Without a folder stats reset to empty. Otherwise a stamp joins file snapshots (hotfix files
    /// only when hotfix upload is on) with sent sequence values and hotfix hashes, so an upload
    /// changes the stamp even when the files did not; the recount runs on a stamp change or when
    /// forced.
    /// </summary>
    public void RefreshStats(bool force = false)
    {
        var dir = CurrentDir;
        if (dir is null) { Stats = new(); HasSavedVariables = false; Live?.ShowStats(); return; }
        var files = WowLocator.SavedVariableFiles(dir);
        HasSavedVariables = files.Count > 0;
        var hotfix = Settings.UploadHotfix ? WowLocator.HotfixFiles(dir) : [];
        var stamp = FileStability.Snapshot(files.Concat(hotfix).ToList()) + "|"
                   + string.Join(",", Settings.UploadedSeq.Values) + "|" + string.Join(",", Settings.HotfixSha.Values);
        if (!force && stamp == _statsStamp) return;
        _statsStamp = stamp;

        var s = new ScoutStats();
        foreach (var f in files)
        {
            _ = Settings.UploadedSeq.TryGetValue(Privacy.FileKey(f), out var seq);
            // Each file is counted with its recorded upload sequence (the default value when none
            // is stored) and a 20 MiB (20,971,520 bytes) argument.
            s.AddFile(f, seq, 20L * 1024 * 1024);
        }
        foreach (var h in hotfix)
            try
            {
                // Size counts as 0 when Stat returns null; a hotfix counts as sent only while its
                // stored hash matches the current file, so an edited file counts as unsent again.
                var size = SafeFs.Stat(h) is { } st ? st.Length : 0L;
                var sent = Settings.HotfixSha.TryGetValue(Privacy.FileKey(h), out var sha) && sha == ApiClient.Sha256Hex(h);
                s.AddHotfix(size, sent);
            }
            catch (IOException) { }          // filen försvann mellan undersökningen och statistiken
            catch (SafeFsException) { }
        Stats = s;
        Live?.ShowStats();
    }

    /// <summary>
    /// Without a key nothing happens and _meAt stays as it was, so the next tick tries again; after
    /// a failure _meAt is already set, so the retry waits a full MeEvery.
    /// </summary>
    public async Task RefreshMe()
    {
        if (string.IsNullOrEmpty(Api.Key)) return;
        _meAt = DateTime.UtcNow;
        try
        {
            var me = await Api.MeAsync();
            // Points, rank and name are copied only when present; both totals are overwritten
            // every time.
            if (me.Points is { } p) Settings.Points = p;
            if (me.Rank is { } r) Settings.Rank = r;
            if (me.Name is { Length: > 0 } n) Settings.ContributorName = n;
            Settings.AcceptedTotal = me.AcceptedTotal();
            Settings.ConfirmedTotal = me.Confirmed;
            Overview.Apply(Settings, me);
            if (PlayerMessages.Take(Settings, me) is { } message)
            {
                Log(Strings.F("message.from", message), Theme.Gold);
                _tray.ShowBalloonTip(15000, "Forever Scout", message, ToolTipIcon.Info);
            }
            // Recent items seed LastConfirmed only while it is empty, keeping at most five that
            // convert.
            if (me.Recent is { Count: > 0 } && Settings.LastConfirmed.Count == 0)
                Settings.LastConfirmed = me.Recent.Select(ToConfirmed).OfType<ConfirmedItem>().Take(5).ToList();
            Settings.Save();
            Live?.ShowContribution();
            UpdateStatus();
        }
        catch (ApiException) { }   // bidragskortet uppdateras tyst senare
    }

    /// <summary>
    /// Returns null for non-objects or a missing or empty name, which OfType filters out;
    /// non-string values use their JSON text, so a numeric id 42 becomes "42", while url is taken
    /// only when it is a string.
    /// </summary>
    static ConfirmedItem? ToConfirmed(JsonElement e)
    {
        if (e.ValueKind != JsonValueKind.Object) return null;
        string? Get(string n) => e.TryGetProperty(n, out var v)
            ? (v.ValueKind == JsonValueKind.String ? v.GetString() : v.ToString()) : null;
        var name = Get("name");
        if (string.IsNullOrEmpty(name)) return null;
        return new ConfirmedItem { Name = name, Kind = Get("kind") ?? "",
            Id = Get("id") ?? "", Url = e.TryGetProperty("url", out var u) && u.ValueKind == JsonValueKind.String ? u.GetString() : null };
    }

    void SetError(string? text) { _errorText = text; UpdateStatus(); }

    /// <summary>
    /// Priority runs uploading, then error, then a scheduled retry, then normal; normal text
    /// reports no folder, paused, the last upload time (or never), or auto upload off, and is
    /// warn-coloured when there is no folder or auto upload is not active.
    /// </summary>
    public void UpdateStatus()
    {
        if (Uploading) { State = TrayState.Uploading; StatusText = Strings.S("uploading"); StatusColor = Theme.Gold; }
        else if (ErrorText is { } err) { State = TrayState.Error; StatusText = err; StatusColor = Theme.Err; }
        else if (Settings.NextRetryUtc is { } when)
        {
            State = TrayState.Error;
            StatusText = Strings.F("retry", Strings.When(when));
            StatusColor = Theme.Warn;
        }
        else
        {
            State = TrayState.Normal;
            StatusText = CurrentDir is null ? Strings.S("game.none")
                       : Settings.AutoUploadPaused ? Strings.S("paused")
                       : Settings.AutoUpload ? Strings.F("last", Settings.LastUploadUtc is { } t ? Strings.When(t) : Strings.S("never"))
                       : Strings.S("auto.off");
            StatusColor = CurrentDir is null || !AutoUploadActive ? Theme.Warn : Theme.Muted;
        }

        // The animation starts only if stopped, so frames continue across calls; other states stop
        // it and show the static normal or error icon.
        if (State == TrayState.Uploading) { if (!_anim.Enabled) _anim.Start(); }
        else { _anim.Stop(); _tray.Icon = State == TrayState.Error ? TrayIcons.Error : TrayIcons.Normal; }

        var tip = "Forever Scout";
        // Points use N0 in the app culture, e.g. 12345 becomes "12,345" in an English culture.
        if (Settings.Points is { } pts) tip += " · " + Strings.F("tray.tooltip.points", pts.ToString("N0", Strings.Culture));
        tip += "\n" + StatusText;
        // The tray tooltip is kept within 63 characters (net48's NotifyIcon, Mono's too, throws past
        // that): a longer text is cut to 62 characters and ends with an ellipsis.
        _tray.Text = tip.Length > 63 ? tip[..62] + "…" : tip;

        Live?.ShowStatus();
    }

    void UpdateMenu()
    {
        // Manual upload is offered only when idle, with a folder and a key.
        _miUpload.Enabled = !Uploading && CurrentDir is not null && !string.IsNullOrEmpty(Api.Key);
        _miStatus.Text = StatusText;
        _miPause.Checked = Settings.AutoUploadPaused;
    }

    /// <summary>
    /// Acts only when GameDirRetry.Due allows; if the folder has come back, it reruns the startup
    /// setup steps and asks the coordinator for a sync.
    /// </summary>
    void RetryGameDir()
    {
        if (!GameDirRetry.Due(Settings, !(CurrentDir is null), _gameDirTriedAt, DateTime.UtcNow)) return;
        ApplyGameDir();
        if (CurrentDir is null) return;
        Log(Strings.F("journal.line", Strings.When(DateTime.UtcNow), Strings.S("gamedir.back")), Theme.Ok);
        InstallBundledAddonIfNeeded();
        RefreshStats(force: true);
        UpdateStatus();
        WatchGame();
        _sync.Notify();
    }

    async Task RefreshShotList()
    {
        // The busy flag is reset in finally so a failed refresh does not block later ones; a
        // journal line appears only when RefreshAsync returns a count.
        if (_shotListBusy || CurrentDir is not { } dir) return;
        _shotListBusy = true;
        try
        {
            if (await ShotListFile.RefreshAsync(Api, dir, Settings, DateTime.UtcNow) is { } itemCount)
                Log(Strings.F("journal.line", Strings.When(DateTime.UtcNow), Strings.F("shotlist.done", itemCount)), Theme.Muted);
        }
        finally { _shotListBusy = false; }
    }

    /// <summary>
    /// Folder retry comes first so the following steps see a recovered folder; the async handler
    /// lets ticks start while earlier awaits run, which the guards in CheckUpdates and
    /// RefreshShotList cover.
    /// </summary>
    async Task OnTick()
    {
        RetryGameDir();
        RefreshStats(false);
        UpdateStatus();
        WatchGame();
        if (_uploader.RetryDue && AutoUploadActive) _sync.Notify();   // misslyckad uppladdning ska försökas igen av sig själv
        if (DateTime.UtcNow - _meAt > MeEvery) await RefreshMe();
        if (DateTime.UtcNow - _versionAt > VersionEvery) await CheckUpdates(interactive: false);
        await RefreshShotList();
        if (Live is not { Visible: true })
        {
            // Releases memory at most once per TrimEvery while the window is hidden and no UI
            // upload is running.
            if (!_uploadingUi && DateTime.UtcNow - _trimAt > TrimEvery) { _trimAt = DateTime.UtcNow; MemoryTrim.Release(); }
        }
    }

    /// <summary>
    /// Without a folder it opens the picker unless quietIfNothing; without a key it returns.
    /// SyncAsync runs on a pool thread, and _uploadingUi is cleared in finally.
    /// </summary>
    public async Task UploadNow(bool quietIfNothing = false)
    {
        var dir = CurrentDir;
        if (dir is null)
        {
            if (!quietIfNothing) OpenSettings(pickDir: true);
            return;
        }
        if (string.IsNullOrEmpty(Api.Key)) return;

        _uploadingUi = true; UpdateStatus();
        SyncReport report;
        try { report = await Task.Run(() => _uploader.SyncAsync(dir)); }
        finally { _uploadingUi = false; }

        // The persistent error text is set only for errors that will not be retried; retried
        // errors get just a warning-coloured journal line.
        _errorText = report.Error is { } re && !report.WillRetry ? Strings.Error(re) : null;
        var when = Strings.When(DateTime.UtcNow);
        if (report.Error is { } e) Log(Strings.F("journal.error", when, Strings.Error(e)), report.WillRetry ? Theme.Warn : Theme.Err);
        if (report.FilesUploaded > 0) Log(Strings.F("journal.uploaded", when, report.FilesUploaded) + " – " + Humor(), Theme.Ok);
        if (report.HotfixStored > 0) Log(Strings.F("journal.hotfix", when), Theme.Ok);
        if (report.CreatureCacheStored > 0) Log(Strings.F("journal.creaturecache", when, report.CreatureCount), Theme.Ok);
        if (report.ShotsUploaded > 0) Log(Strings.F("journal.shots", when, report.ShotsUploaded), Theme.Ok);
        if (report.ShotsCleaned > 0) Log(Strings.F("journal.line", when, Strings.F("shotclean.done", report.ShotsCleaned)), Theme.Muted);
        if (report.AuctionRows > 0) Log(Strings.F("journal.auctions", when, report.AuctionRows), Theme.Ok);
        if (report.NothingToDo && !quietIfNothing) Log(Strings.F("journal.nothing", when), Theme.Muted);

        // A visible window gets a flash instead of the upload toast because onlyIfHidden is true.
        if (report.FilesUploaded > 0 || report.HotfixStored > 0)
            Toast(null, Strings.F("done", report.FilesUploaded, report.HotfixStored), onlyIfHidden: true);
        else if (report.NothingToDo && !quietIfNothing)
            Live?.Flash(Strings.S("nothing"), 6000);

        if (report.NewConfirmed.Count > 0)
        {
            var first = report.NewConfirmed[0].Name;
            // With three new items the body is the first name plus toast.more with 2; with one,
            // just the name.
            var body = report.NewConfirmed.Count == 1 ? first : Strings.F("toast.more", first, report.NewConfirmed.Count - 1);
            Toast(Strings.S("toast.title"), Strings.F("toast.body", body), onlyIfHidden: false);
        }

        // A blocked addon report fetches the release and replaces the addon before stats and
        // status are refreshed.
        if (report.AddonBlocked) await UpdateAddonAfterBlock();
        RefreshStats(force: true);
        Live?.ShowContribution();
        UpdateStatus();
        // The profile is refreshed only when files or shots were actually uploaded.
        if (report.FilesUploaded > 0 || report.ShotsUploaded > 0) await RefreshMe();

        AddonReceipt.AfterUpload(CurrentDir, Settings, report, DateTimeOffset.UtcNow);
        WatchGame();
        if (Live is not { Visible: true }) MemoryTrim.Trim();
    }

    /// <summary>
    /// Returns at once while another check runs; _versionAt is reset at entry so the timer measures
    /// from this attempt.
    /// </summary>
    public async Task CheckUpdates(bool interactive)
    {
        if (_checking) return;
        _checking = true;
        _versionAt = DateTime.UtcNow;
        try
        {
            await CheckUpdatesCore(interactive);
            if (Live is not { Visible: true }) MemoryTrim.Trim();
        }
        finally { _checking = false; }
    }

    void Announce(SignedRelease release)
    {
        // Settings.TakeNotice returns a release notice in the current language at most when it is
        // new, logged and shown as a balloon.
        if (Settings.TakeNotice(release, Strings.IsSv) is { } notice)
        {
            Log(Strings.F("notice.from", notice), Theme.Gold);
            _tray.ShowBalloonTip(10000, "Forever Scout", notice, ToolTipIcon.Info);
        }
        // The required-update warning appears once per process and only when the release says this
        // client is too old.
        if (_requiredShown || !release.TooOld(SelfUpdater.CurrentVersion)) return;
        _requiredShown = true;
        var text = Strings.F(BuildInfo.IsStore ? "update.required.store" : "update.required",
            release.MinClient, SelfUpdater.CurrentVersion.ToString(3));
        Log(text, Theme.Err);
        _tray.ShowBalloonTip(15000, "Forever Scout", text, ToolTipIcon.Warning);
    }

    /// <summary>
    /// Fetches the release, applies its blocked-addon list and feature flags, then updates the
    /// addon before the client because the swap restarts the process. An automatic check during an
    /// upload sets _versionAt back by VersionEvery minus one minute, so the next check is due about
    /// a minute later.
    /// </summary>
    async Task CheckUpdatesCore(bool interactive)
    {
        try
        {
            // The release passes through Settings.AcceptRelease before use, and its blocked-addon
            // list replaces the stored one.
            var release = Settings.AcceptRelease(await Api.VersionAsync(Settings.TrustedKeys, beta: Settings.Beta), Settings.Beta);
            Settings.BlockedAddons = [.. release.BlockedAddons];
            Features.Apply(Settings, release);
            Settings.Save();
            Announce(release);

            // Klienttillägget först, klienten sist: bytet startar om processen.
            await UpdateAddon(release, interactive, announceBlocked: false, alsoBlocked: null);
            // Asks for a sync after a possible addon change.
            _sync.Notify();

            // Store builds never self-update; an interactive check only reports too old or up to
            // date.
            if (BuildInfo.IsStore)
            {
                if (interactive && release.TooOld(SelfUpdater.CurrentVersion))
                    Message(Strings.F("update.required.store", release.MinClient, SelfUpdater.CurrentVersion.ToString(3)),
                        Strings.S("app"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                else if (interactive)
                    Message(Strings.F("update.none", SelfUpdater.CurrentVersion.ToString(3)),
                        Strings.S("app"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var kind = BuildInfo.UpdateKind;
            var newVersion = release.VersionOf(kind);
            // Stops when this build kind has no file in the release or its version is not newer.
            if (release.File(kind) is null || !SelfUpdater.IsNewer(newVersion))
            {
                if (interactive) Message(Strings.F("update.none", SelfUpdater.CurrentVersion.ToString(3)),
                    Strings.S("app"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Den automatiska kontrollen får inte byta processen under en pågående uppladdning.
            if (!interactive && Uploading) { _versionAt = DateTime.UtcNow - VersionEvery + TimeSpan.FromMinutes(1); return; }

            // After AutoUpdateMaxFailures recorded failures the automatic path only renames the
            // menu item and offers a balloon once, via _updateOffered.
            if (!interactive && Settings.UpdateFailures >= AutoUpdateMaxFailures)
            {
                _miUpdate.Text = Strings.F("menu.update.to", newVersion);
                if (!_updateOffered)
                {
                    _updateOffered = true;
                    _tray.ShowBalloonTip(10000, "Forever Scout", Strings.F("update.available", newVersion), ToolTipIcon.Info);
                }
                return;
            }
            if (!interactive) Log(Strings.F("journal.autoupdate", Strings.When(DateTime.UtcNow), newVersion), Theme.Gold);

            byte[] exe;
            // The download is capped at 400 MiB; its failures are rethrown as the download step.
            try { exe = await Api.DownloadReleaseFileAsync(release, kind, Settings.TrustedKeys, 400L * 1024 * 1024); }
            catch (Exception e) when (e is ScoutException or IOException or UnauthorizedAccessException)
            { throw new UpdateStepException("download", e, null); }
            await Task.Run(() => SelfUpdater.Stage(exe));

            // Automatic checks swap without asking; an interactive check asks first, and No leaves
            // the staged file in place.
            if (!interactive || Message(Strings.F("update.ready", newVersion),
                    Strings.S("app"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                // JustUpdatedFrom and QuietUpdate are saved before the swap and undone if the swap
                // step throws.
                Settings.JustUpdatedFrom = SelfUpdater.CurrentVersion.ToString(3);
                Settings.QuietUpdate = !interactive && Live is not { Visible: true };
                Settings.Save();
                try
                {
                    await Task.Run(() => SelfUpdater.Swap());
                }
                catch (UpdateStepException)
                {
                    Settings.JustUpdatedFrom = null;
                    Settings.QuietUpdate = false;
                    Settings.Save();
                    throw;
                }
                // After a successful swap the failure count resets; the app exits only once the
                // new process is verified to be running, otherwise the restart step counts as a
                // failure.
                UploadLog.Append("update", exe.Length, ApiClient.Sha256Hex(exe), $"ok swapped to {newVersion}");
                Settings.UpdateFailures = 0;
                Settings.Save();
                if (!await StartNewInstanceVerifiedAsync())
                    throw new UpdateStepException("restart",
                        new InvalidOperationException("new process did not start"), Path.GetFileName(SelfUpdater.CurrentExe));
                Exit();
            }
        }
        catch (UpdateStepException u)
        {
            // Every failed step is logged and counts toward UpdateFailures; automatic checks stop
            // silently after that.
            UploadLog.Append("update", 0, "-", $"fail {u.Diagnostic}");
            Log(Strings.F("journal.updatefail", Strings.When(DateTime.UtcNow), u.Diagnostic), Theme.Err);
            Settings.UpdateFailures++;
            Settings.Save();
            if (!interactive) return;
            // The message depends on the step: download error, restart failure, file in use, or
            // the generic diagnostic.
            string text =
                u.Step == "download" ? Strings.F("update.download", Strings.Error(u.InnerException))
                : u.Step == "restart" ? Strings.S("update.notstarted")
                : u.FileInUse ? Strings.S("update.inuse")
                : Strings.F("update.fail", u.Diagnostic);
            // From the second recorded failure on, the message also offers to open the download
            // page.
            if (Settings.UpdateFailures >= 2)
            {
                if (Message(text + "\n\n" + Strings.S("update.openpage"), Strings.S("app"),
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                    Links.Open(Api, Links.Download(Api));
            }
            else Message(text, Strings.S("app"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        catch (Exception e) when (e is ScoutException or IOException or UnauthorizedAccessException)
        {
            if (interactive) Message(Strings.F("update.fail", Strings.Error(e)), Strings.S("app"),
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// The stored blocked list is merged with the release's, so stored entries remain after the
    /// release replaces the list; they are also passed as alsoBlocked.
    /// </summary>
    async Task UpdateAddonAfterBlock()
    {
        try
        {
            var learned = Settings.BlockedAddons.ToList();
            var release = Settings.AcceptRelease(await Api.VersionAsync(Settings.TrustedKeys, beta: Settings.Beta), Settings.Beta);
            Settings.BlockedAddons = [.. release.BlockedAddons.Union(learned)];
            Settings.Save();
            await UpdateAddon(release, interactive: false, announceBlocked: true, alsoBlocked: learned);
        }
        catch (Exception e) when (e is ScoutException or IOException or UnauthorizedAccessException) { SetError(Strings.Error(e)); }
    }

    /// <summary>
    /// AddonInstaller.Decide chooses between nothing, waiting because the installed version is
    /// blocked, and installing the release's addon.
    /// </summary>
    async Task UpdateAddon(SignedRelease release, bool interactive, bool announceBlocked,
        IEnumerable<string>? alsoBlocked)
    {
        var dir = CurrentDir;
        if (dir is null) return;
        var installed = AddonInstaller.InstalledVersion(dir);
        switch (AddonInstaller.Decide(installed, release, alsoBlocked))
        {
            case AddonInstaller.UpdateAction.None:
                return;
            case AddonInstaller.UpdateAction.BlockedWaiting:
                var wait = Strings.F("addon.blocked.wait", installed);
                // The waiting message is logged only when it differs from the current addon error,
                // so repeated checks do not repeat the line.
                if (_addonError != wait) Log(Strings.F("journal.error", Strings.When(DateTime.UtcNow), wait), Theme.Warn);
                SetAddonError(wait);
                if (interactive) Message(wait, Strings.S("app"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
        }
        // The addon zip is capped at 20 MiB; a successful install clears both error texts.
        var data = await Api.DownloadReleaseFileAsync(release, ReleaseKind.Addon, Settings.TrustedKeys,
            20L * 1024 * 1024);
        AddonInstaller.Install(dir, AddonInstaller.FromZip(data));
        _errorText = null;
        _addonError = null;

        var text = announceBlocked ? Strings.F("addon.blocked", release.Addon) : Strings.F("update.addon", release.Addon);
        // An interactive check shows one dialog including the reload text when a reminder fired;
        // an automatic one toasts only when no reminder toast appeared.
        var shown = RemindReload(installed, release.Addon, announceBlocked ? text : null);
        if (interactive) Message(shown ? text + "\n\n" + Strings.F("reload.notice", release.Addon) + "\n"
            + Strings.S("reload.notice.body") : text, Strings.S("app"), MessageBoxButtons.OK, MessageBoxIcon.Information);
        else if (!shown) Toast("Forever Scout", text, onlyIfHidden: false);
        Live?.ShowStatus();
    }

    public void ShowWindow()
    {
        // The form is created lazily; the Disposed handler clears _form only for that same
        // instance, so disposing an older form cannot drop a newer one.
        if (Live is not { } form) { form = new MainForm(this); form.Disposed += (s, _) => { if (ReferenceEquals(_form, s)) _form = null; }; _form = form; }
        form.ShowFromTray();
        // Refreshes the profile in the background when the last refresh is more than a minute old.
        if (DateTime.UtcNow - _meAt > TimeSpan.FromMinutes(1)) _ = RefreshMe();
    }

    public MainForm? Window => Live;
    /// <summary>
    /// A disposed or disposing form counts as no window.
    /// </summary>
    MainForm? Live => _form is { IsDisposed: false, Disposing: false } f ? f : null;

    /// <summary>
    /// Only a visible window owns dialogs; otherwise they open without an owner.
    /// </summary>
    IWin32Window? DialogOwner => Live is { Visible: true } f ? f : null;

    public bool ModalOpen => _modal > 0;

    /// <summary>
    /// Counts nested dialogs; when the count returns to 0 the hidden window is released via OnUi,
    /// so with two nested dialogs release waits for both.
    /// </summary>
    public T Modal<T>(Func<T> show)
    {
        _modal++;
        try { return show(); }
        finally { _modal--; if (_modal == 0) OnUi(ReleaseHiddenWindow); }
    }

    DialogResult Message(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon) =>
        Modal(() => MessageBox.Show(DialogOwner, text, caption, buttons, icon));

    DialogResult Dialog(Form f) => Modal(() => DialogOwner is { } o ? f.ShowDialog(o) : f.ShowDialog());

    /// <summary>
    /// Earlier values are captured to detect changes; cancel or exit in progress does nothing, and
    /// unlinking or a language change restarts the process.
    /// </summary>
    public void OpenSettings(bool pickDir = false)
    {
        var prevLanguage = Settings.Language;
        var prevAuction = Settings.ShareAuctionPrices;
        var prevBeta = Settings.Beta;
        using var f = new SettingsForm(Settings, pickDir, LinkWithBrowser);
        if (Dialog(f) != DialogResult.OK || _exiting) return;
        if (f.Unlinked || prevLanguage != Settings.Language) Restart();
        else
        {
            ApplyGameDir();
            // Newly enabling auction sharing triggers a sync at once.
            if (Settings.ShareAuctionPrices && !prevAuction) _sync.Notify();
            InstallBundledAddonIfNeeded();
            RefreshStats(force: true);
            UpdateStatus();
            if (Settings.Beta != prevBeta) _ = CheckUpdates(interactive: false);   // nytt val – kolla med en gång, utan att vänta på timern
        }
    }

    public async Task<Contributor?> LinkWithBrowser(IWin32Window? owner)
    {
        // A disposed or hidden owner is replaced by DialogOwner, which may itself be null.
        if (owner is Control c && (c.IsDisposed || !c.Visible)) owner = null;
        owner ??= DialogOwner;
        using var f = new BrowserLinkForm(Api, Settings.ContributorName, who =>
        {
            // The chosen contributor is stored by ContributorStore together with the key.
            ContributorStore.Save(who, Api, Settings, KeyStore.Save);
        });
        Modal(() => owner is null ? f.ShowDialog() : f.ShowDialog(owner));
        if (f.Result is not { } who) return null;
        Log(Strings.F("link.ok", who.Name), Theme.Ok);
        Live?.ShowContribution();
        UpdateStatus();
        await RefreshMe();
        return who;
    }

    /// <summary>
    /// Release of the hidden window is queued; the tray hint balloon appears only the first time
    /// and is remembered in settings.
    /// </summary>
    public void OnHiddenToTray()
    {
        OnUi(ReleaseHiddenWindow);
        if (Settings.TrayHintShown) return;
        Settings.TrayHintShown = true;
        Settings.Save();
        _tray.ShowBalloonTip(6000, Strings.S("tray.hint"), Strings.S("tray.hint.body"), ToolTipIcon.Info);
    }

    void ReleaseHiddenWindow()
    {
        // Skips while a dialog is open, during exit, or when the form is visible; after disposal
        // ShowWindow builds a fresh form.
        if (_modal > 0 || _exiting) return;
        var form = _form;
        if (form is null || form.IsDisposed || form.Visible) return;
        _form = null;
        form.Dispose();
        MemoryTrim.Trim();
    }

    public void Toast(string? title, string text, bool onlyIfHidden = false)
    {
        // With onlyIfHidden and a visible window the text flashes for 6 seconds instead of a
        // balloon.
        if (onlyIfHidden && Live is { Visible: true } f)
        {
            f.Flash(text, 6000);
            return;
        }
        _tray.ShowBalloonTip(8000, title ?? "Forever Scout", text, ToolTipIcon.Info);
    }

    public void ShowPayload()
    {
        // Builds the upload preview for the current folder and shows it as a dialog.
        using var f = new PayloadForm(UploadPreview.Build(Api, CurrentDir, Settings));
        Dialog(f);
    }

    /// <summary>
    /// Simulation helpers set the same fields as real uploads, errors and an empty profile and
    /// refresh the views.
    /// </summary>
    internal void SimulateUploading(bool on) { _simUploading = on; UpdateStatus(); Live?.ShowStats(); }
    internal void SimulateError(string? text) { _errorText = text; if (text is not null) Log(Strings.F("journal.error", Strings.When(DateTime.UtcNow), text), Theme.Err); UpdateStatus(); Live?.ShowStats(); }
    internal void SimulateEmpty() { Stats = new ScoutStats(); HasSavedVariables = false; Settings.Points = Settings.Rank = Settings.AcceptedTotal = null; Settings.LastConfirmed = []; Settings.LastUploadUtc = null; _journal.Clear(); Live?.ShowStats(); Live?.ShowContribution(); Live?.ShowJournal(); UpdateStatus(); }

    /// <summary>
    /// Refreshes menu state before handing the menu out.
    /// </summary>
    public ContextMenuStrip TrayMenu { get { UpdateMenu(); return _trayMenu; } }

    public void Restart()
    {
        // Exits only after the new process was started; otherwise the current one keeps running.
        if (StartNewInstance()) Exit();
    }

    /// <summary>
    /// A start error or null process returns false; a process that exits within 2 seconds is logged
    /// with its exit code and also returns false.
    /// </summary>
    static async Task<bool> StartNewInstanceVerifiedAsync()
    {
        Process? p;
        try
        {
            p = Process.Start(new ProcessStartInfo(SelfUpdater.CurrentExe) { UseShellExecute = false, Arguments = "--restarted" });
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException or ScoutException) { return false; }
        if (p is null) return false;
        using (p)
        {
            var died = await Task.Run(() => p.WaitForExit(2000));
            if (died) UploadLog.Append("update", 0, "-", $"fail step=restart new process exited code={p.ExitCode}");
            return !died;
        }
    }

    /// <summary>
    /// Journals and logs the update with or without the previous version, then flashes and shows a
    /// balloon.
    /// </summary>
    public void AnnounceUpdate(string? from, bool showWindow = true)
    {
        var to = SelfUpdater.CurrentVersion.ToString(3);
        if (showWindow) ShowWindow();
        var when = Strings.When(DateTime.UtcNow);
        Log(from is null ? Strings.F("journal.updated.to", when, to) : Strings.F("journal.updated", when, from, to), Theme.Ok);
        UploadLog.Append("update", 0, "-", from is null ? $"updated to {to}" : $"updated from {from} to {to}");
        Live?.Flash(Strings.F("updated.to", to), 15000);
        _tray.ShowBalloonTip(8000, "Forever Scout", Strings.F("updated.to", to), ToolTipIcon.Info);
    }

    /// <summary>
    /// Returns true once the process object exists, without waiting; disposing it releases only the
    /// handle.
    /// </summary>
    static bool StartNewInstance()
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo(SelfUpdater.CurrentExe)
                { UseShellExecute = false, Arguments = "--restarted" });
            return p is not null;
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException or ScoutException) { return false; }
    }

    public bool IsExiting => _exiting;

    /// <summary>
    /// Timers and sync stop before the tray icon hides and the window closes, so no tick or upload
    /// starts during shutdown; ExitThread ends the message loop.
    /// </summary>
    public void Exit()
    {
        if (_exiting) return;
        _exiting = true;
        _tick.Stop();
        _anim.Stop();
        _sync.Dispose();
        _tray.Visible = false;
        if (_form is { IsDisposed: false }) _form.Close();
        ExitThread();
    }

    /// <summary>
    /// Disposes the timers, sync, tray icon, menu and hidden control when disposing.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _tick.Dispose();
            _anim.Dispose();
            _sync.Dispose();
            _tray.Dispose();
            _trayMenu.Dispose();
            _ui.Dispose();
        }
        base.Dispose(disposing);
    }
}
