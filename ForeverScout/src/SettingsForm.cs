/*
 * Shows a modal dialog that edits a Settings object passed in: the game folder, language, upload
 * toggles, autostart, the close prompt and a linked contributor account. The constructor builds a
 * top-down flow of controls, loads current values into them and wires the button handlers. In
 * picker mode only the folder row, the error label and OK/Cancel are shown. OK runs Save, which
 * checks any typed folder, applies autostart, then writes the control values back and persists
 * them. Unlinking saves at once and closes with OK, so callers read Unlinked to tell the two OK
 * outcomes apart.
 */
using System.ComponentModel;
using ForeverScout.Core;

namespace ForeverScout;

internal sealed class SettingsForm : Form
{
    /// <summary>
    /// Save and the unlink handler change this instance in place and then call its Save.
    /// </summary>
    readonly Settings _settings;
    readonly ComboBox _dir, _lang;
    readonly CheckBox _autostart, _beta, _autoupload, _hotfix, _creatures, _shots, _shotClean, _auction, _askClose;
    readonly Label _error;
    /// <summary>
    /// Becomes true only through the unlink handler, which also closes the form with
    /// DialogResult.OK.
    /// </summary>
    public bool Unlinked { get; private set; }

    /// <param name="startInDirPicker">Open in the pick-your-install state.</param>
    /// <param name="linkWithBrowser">Optional callback that links a contributor account through the browser.</param>
    public SettingsForm(Settings settings, bool startInDirPicker = false, Func<IWin32Window, Task<Contributor?>>? linkWithBrowser = null)
    {
        _settings = settings;
        // The heading label added to the stack reuses this title, so both change with the mode.
        Text = startInDirPicker ? Strings.S("pick.title") : Strings.S("set.title");
        Icon = Theme.AppIcon;
        BackColor = Theme.Bg; ForeColor = Theme.Text; AutoScaleMode = AutoScaleMode.Dpi;
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent; AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(24, 20, 24, 20);

        // _dir allows free typing so a path outside the detected list can be entered, while _lang
        // is a DropDownList and can only hold one of its three entries.
        _dir = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown, Width = 420, FlatStyle = FlatStyle.Flat, BackColor = Theme.Bg, ForeColor = Theme.Text, Font = Theme.Ui(10) };
        _lang = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200, FlatStyle = FlatStyle.Flat, BackColor = Theme.Bg, ForeColor = Theme.Text, Font = Theme.Ui(10) };
        _autostart = Check(Strings.S("set.autostart"));
        _beta = Check(Strings.S("set.beta"));
        _autoupload = Check(Strings.S("set.autoupload"));
        _hotfix = Check(Strings.S("set.hotfix"));
        _creatures = Check(Strings.S("set.creaturecache"));
        _shots = Check(Strings.S("set.shots"));
        _shotClean = Check(Strings.S("set.shotclean"));
        _auction = Check(Strings.S("set.auction"));
        _askClose = Check(Strings.S("set.askclose"));
        _error = Theme.Label("", 9.5f, Theme.Err);

        var stack = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false };
        stack.Controls.Add(new Label { Text = Text, AutoSize = true, Font = Theme.Display(16), ForeColor = Theme.Text, Margin = new Padding(0, 0, 0, 12) });
        if (startInDirPicker)
        {
            stack.Controls.Add(new Label { Text = Strings.S("pick.intro"), AutoSize = true,
                MaximumSize = new System.Drawing.Size(560, 0), ForeColor = Theme.Muted,
                Font = Theme.Ui(10), Margin = new Padding(0, 0, 0, 10) });
        }
        stack.Controls.Add(Theme.Label(Strings.S("set.gamedir"), 9.5f, Theme.Muted));
        var browse = Theme.QuietButton(Strings.S("set.browse"));
        var find = Theme.QuietButton(Strings.S("set.find"));
        stack.Controls.Add(Row(_dir, browse, find));

        _lang.Items.AddRange([Strings.S("set.lang.auto"), Strings.S("lang.sv"), Strings.S("lang.en")]);
        // Must stay the inverse of the mapping in Save: "sv" gives 1, "en" gives 2, and anything
        // else, including "auto" or null, gives 0.
        _lang.SelectedIndex = settings.Language switch { "sv" => 1, "en" => 2, _ => 0 };
        if (!startInDirPicker)
        {
            // In picker mode only the folder choice is shown.
            stack.Controls.Add(Spacer());
            stack.Controls.Add(Theme.Label(Strings.S("set.lang"), 9.5f, Theme.Muted));
            stack.Controls.Add(_lang);
            stack.Controls.Add(Spacer());
            stack.Controls.Add(_autoupload);
            stack.Controls.Add(_hotfix);
            stack.Controls.Add(_creatures);
            stack.Controls.Add(new Label { Text = Strings.S("set.creaturecache.hint"), AutoSize = true,
                MaximumSize = new System.Drawing.Size(520, 0), ForeColor = Theme.Muted,
                Font = Theme.Ui(9), Margin = new Padding(20, 0, 0, 4) });
            stack.Controls.Add(_shots);
            stack.Controls.Add(new Label { Text = Strings.S("set.shots.hint"), AutoSize = true,
                MaximumSize = new System.Drawing.Size(520, 0), ForeColor = Theme.Muted,
                Font = Theme.Ui(9), Margin = new Padding(20, 0, 0, 4) });
            // The 20-pixel left margin shows this box as a sub-option of screenshot upload, and
            // its hint is indented 40 to sit under it.
            _shotClean.Margin = new Padding(20, 2, 0, 2);
            stack.Controls.Add(_shotClean);
            stack.Controls.Add(new Label { Text = Strings.S("set.shotclean.hint"), AutoSize = true,
                MaximumSize = new System.Drawing.Size(500, 0), ForeColor = Theme.Muted,
                Font = Theme.Ui(9), Margin = new Padding(40, 0, 0, 4) });
            stack.Controls.Add(_auction);
            stack.Controls.Add(new Label { Text = Strings.S("set.auction.hint"), AutoSize = true,
                MaximumSize = new System.Drawing.Size(520, 0), ForeColor = Theme.Muted,
                Font = Theme.Ui(9), Margin = new Padding(20, 0, 0, 4) });
            stack.Controls.Add(_autostart);
            stack.Controls.Add(_askClose);
            stack.Controls.Add(_beta);
            stack.Controls.Add(new Label { Text = Strings.S("set.beta.hint"), AutoSize = true,
                MaximumSize = new System.Drawing.Size(520, 0), ForeColor = Theme.Muted,
                Font = Theme.Ui(9), Margin = new Padding(20, 0, 0, 4) });
            var openLog = Theme.QuietButton(Strings.S("set.openlog"));
            openLog.Margin = new Padding(0, 8, 0, 0);
            openLog.Click += (_, _) =>
            {
                // Create the log if it is missing, so opening it doesn't fail.
                try
                {
                    // A missing log is created by appending one entry, so the shell is always
                    // given an existing file.
                    if (!SafeFs.FileExists(UploadLog.PathFor)) UploadLog.Append("info", 0, "-", "log created");
                    SafeFs.OpenWithShell(UploadLog.PathFor);
                }
                catch (Exception ex) when (ex is SafeFsException or IOException or Win32Exception)
                { _error.Text = Strings.Error(ex); }
            };
            stack.Controls.Add(openLog);

            var account = settings.ContributorName;
            // The account section appears when an account is already linked or a browser-link
            // callback was supplied.
            if (account is not null || linkWithBrowser is not null)
            {
                stack.Controls.Add(Spacer());
                // With no linked account the label is empty, so the link button stands alone in
                // the row.
                var lbl = Theme.Label(
                    account is null ? "" : Strings.F("set.account", account),
                    9.5f, Theme.Muted);
                var row = Row(lbl);
                // Set after Row because Row overwrites every child's margin with (0, 0, 8, 0).
                lbl.Margin = new Padding(0, 8, 10, 0);
                if (linkWithBrowser is not null)
                {
                    var link = Theme.QuietButton(Strings.S("link.browser"));
                    link.Click += async (_, _) =>
                    {
                        // A null result leaves the label unchanged; only the label is updated
                        // here, and the settings are not touched.
                        var contributor = await linkWithBrowser(this);
                        if (contributor is not null) lbl.Text = Strings.F("set.account", contributor.Name);
                    };
                    link.Margin = new Padding(0, 0, 8, 0);
                    row.Controls.Add(link);
                }
                if (account is not null)
                {
                    var unlink = Theme.QuietButton(Strings.S("set.unlink"));
                    unlink.Click += (_, _) =>
                    {
                        // Anything other than OK in the confirmation box leaves the account
                        // linked.
                        if (MessageBox.Show(this, Strings.S("set.unlink.confirm"),
                                Strings.S("app"), MessageBoxButtons.OKCancel,
                                MessageBoxIcon.Warning) != DialogResult.OK) return;
                        // Settings are saved at once, without Save, so other unsaved edits in the
                        // form are discarded and the typed folder is not validated.
                        KeyStore.Delete();
                        _settings.ContributorId = _settings.ContributorName = null;
                        _settings.Save();
                        Unlinked = true;
                        DialogResult = DialogResult.OK;
                        Close();
                    };
                    unlink.Margin = new Padding(0, 0, 8, 0);
                    row.Controls.Add(unlink);
                }
                stack.Controls.Add(row);
            }
        }
        stack.Controls.Add(_error);

        var ok = Theme.GoldButton(Strings.S("ok"));
        var cancel = Theme.QuietButton(Strings.S("cancel"));
        var buttons = Row(ok, cancel);
        // Replaces the margin Row gives the panel, adding 16 pixels above the OK/Cancel row.
        buttons.Margin = new Padding(0, 16, 0, 0);
        stack.Controls.Add(buttons);

        Controls.Add(stack);
        AcceptButton = ok;
        CancelButton = cancel;

        // Read from the system's current autostart state rather than from the settings, so Save
        // only changes it when the box differs.
        _autostart.Checked = Autostart.IsEnabled;
        _autoupload.Checked = settings.AutoUpload;
        _hotfix.Checked = settings.UploadHotfix;
        _creatures.Checked = settings.UploadCreatureCache;
        _shots.Checked = settings.UploadShots;
        _shotClean.Checked = settings.CleanUploadedShots;
        _auction.Checked = settings.ShareAuctionPrices;
        // The box asks the positive question, so it shows the stored flag inverted; Save inverts
        // it back.
        _askClose.Checked = !settings.DontAskOnClose;
        // In picker mode these boxes are never added to the form, yet Save still writes them, so
        // their loaded values pass through unchanged.
        _beta.Checked = settings.Beta;
        FillDirs(WowLocator.Locate());

        // A saved folder takes priority; otherwise the first detected install is selected, and if
        // none was found the box stays empty.
        if (!string.IsNullOrEmpty(settings.GameDir)) _dir.Text = settings.GameDir;
        else if (_dir.Items.Count > 0) _dir.SelectedIndex = 0;

        browse.Click += (_, _) =>
        {
            using var picker = new FolderBrowserDialog
            {
                Description = Strings.S("pick.intro"),
                UseDescriptionForTitle = true,
                ShowNewFolderButton = false,
            };
            // The picker only starts in the current folder when that text is already a usable game
            // folder.
            if (!string.IsNullOrWhiteSpace(_dir.Text) && WowLocator.IsUsableGameDir(_dir.Text))
                picker.InitialDirectory = _dir.Text;
            if (picker.ShowDialog(this) != DialogResult.OK) return;
            // If the chosen folder is not usable itself, it is searched and the first install
            // found is used. Failing that, the raw path is kept and Save later reports it as
            // invalid.
            var found = WowLocator.FindGameDirs([picker.SelectedPath]);
            _dir.Text = WowLocator.IsUsableGameDir(picker.SelectedPath)
                ? picker.SelectedPath
                : found.FirstOrDefault()?.Path ?? picker.SelectedPath;
        };
        find.Click += (_, _) =>
        {
            // Replaces the list and selects its first entry, overwriting any typed path; with no
            // installs found the text is left as it was.
            FillDirs(WowLocator.Locate());
            if (_dir.Items.Count > 0) _dir.SelectedIndex = 0;
        };
        ok.Click += (_, _) => Save();
        cancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        // Runs once the window handle exists, because the title bar can only be themed on a real
        // window.
        HandleCreated += (_, _) => Theme.DarkTitleBar(this);
        Shown += (_, _) =>
        {
            // The message appears only when detection found nothing and no folder was saved or
            // typed.
            if (_dir.Items.Count == 0 && string.IsNullOrEmpty(_dir.Text))
                _error.Text = Strings.S("pick.none");
        };
    }

    void FillDirs(List<GameDir> dirs)
    {
        // Clears the old entries first, so running detection again never duplicates paths.
        _dir.Items.Clear();
        foreach (var d in dirs) _dir.Items.Add(d.Path);
    }

    void Save()
    {
        // An empty folder is allowed and stored as null; only a non-empty path has to pass the
        // usability check.
        var typed = _dir.Text.Trim();
        if (typed.Length > 0 && !WowLocator.IsUsableGameDir(typed))
        {
            _error.Text = Strings.S("pick.invalid");
            return;
        }
        // Autostart is applied before any setting changes, so a failure leaves them as they were.
        try { if (_autostart.Checked != Autostart.IsEnabled) Autostart.Set(_autostart.Checked); }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        { _error.Text = Strings.S("err.io"); return; }
        // A trimmed, non-empty path is stored in normalized form, and ConfirmGameDir runs on every
        // successful save.
        _settings.GameDir = typed.Length > 0 ? SafeFs.Normalize(typed) : null;
        _settings.ConfirmGameDir();
        // Index 0 is stored as "auto", so a null or unknown language loaded by the constructor
        // becomes "auto" once saved.
        _settings.Language = _lang.SelectedIndex switch { 1 => "sv", 2 => "en", _ => "auto" };
        _settings.AutoUpload = _autoupload.Checked;
        _settings.UploadHotfix = _hotfix.Checked;
        _settings.UploadCreatureCache = _creatures.Checked;
        _settings.UploadShots = _shots.Checked;
        _settings.CleanUploadedShots = _shotClean.Checked;
        _settings.ShareAuctionPrices = _auction.Checked;
        _settings.DontAskOnClose = !_askClose.Checked;
        _settings.Beta = _beta.Checked;
        _settings.Save();
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// Builds each option box with the same font, colour and 4-pixel vertical margins.
    /// </summary>
    static CheckBox Check(string text) => new()
    { Text = text, AutoSize = true, ForeColor = Theme.Text, Font = Theme.Ui(10), Margin = new Padding(0, 4, 0, 4), FlatStyle = FlatStyle.Standard };

    /// <summary>
    /// Gives a 10-pixel vertical gap between groups in the top-down stack.
    /// </summary>
    static Control Spacer() => new Panel { Height = 10, Width = 1, Margin = Padding.Empty };

    /// <summary>
    /// Lays the given controls out left to right in one line, resetting each margin to 8 pixels on
    /// the right. Callers that need other spacing must set it after calling this.
    /// </summary>
    static FlowLayoutPanel Row(params Control[] cs)
    {
        var p = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 4, 0, 0) };
        foreach (var c in cs) { c.Margin = new Padding(0, 0, 8, 0); p.Controls.Add(c); }
        return p;
    }
}
