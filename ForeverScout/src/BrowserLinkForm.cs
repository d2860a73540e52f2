/*
 * Runs a device-link sign-in in a modal dialog. When the dialog is shown, Start builds a
 * DeviceLink and awaits RunAsync; its callback shows the code, keeps the URL for the Reopen button
 * and opens that URL in the browser. The outcome then decides what happens next. Approved sets
 * Result, shows a success line and closes with OK after a short pause. Cancelled changes nothing,
 * and any other outcome shows an error and a Retry button that runs Start again. Closing or
 * disposing the form cancels the current run's token.
 */
using ForeverScout.Core;

namespace ForeverScout;

/// <summary>
/// Shows a short code and opens the browser to approve it. The dialog closes
/// once the site confirms the link.
/// </summary>
internal sealed class BrowserLinkForm : Form
{
    private readonly ApiClient _api;
    private readonly Action<Contributor> _store;
    private readonly Label _code, _status;
    private readonly Button _reopen, _retry, _cancel;
    /// <summary>
    /// Replaced on every Start call; FormClosing and Dispose cancel whichever source is current, so
    /// a run's token is cancelled when the dialog goes away.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Null until RunAsync's callback supplies a URL, and reset to null on each Start; Reopen does
    /// nothing while it is null.
    /// </summary>
    private Uri? _url;

    /// <summary>
    /// Set only on the Approved outcome; it stays null after cancel or any failure.
    /// </summary>
    public Contributor? Result { get; private set; }

    public BrowserLinkForm(ApiClient api, string? currentName, Action<Contributor> store)
    {
        _api = api;
        _store = store;
        Text = Strings.S("link.browser");
        Icon = Theme.AppIcon;
        BackColor = Theme.Bg2; ForeColor = Theme.Text;
        AutoScaleMode = AutoScaleMode.Dpi;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new(24, 20, 24, 18);

        _code = new Label { Text = "····-····", AutoSize = true, BackColor = Color.Transparent,
            Font = new Font("Consolas", 26, FontStyle.Bold), ForeColor = Theme.GoldHi,
            Margin = new(0, 2, 0, 8) };
        _status = new Label { Text = "", AutoSize = true, MaximumSize = new(440, 0), ForeColor = Theme.Muted,
            BackColor = Color.Transparent,
            Font = Theme.Ui(10),
            Margin = new(0, 0, 0, 4) };

        _reopen = Theme.QuietButton(Strings.S("link.reopen"));
        _retry = Theme.GoldButton(Strings.S("link.retry"));
        _cancel = Theme.QuietButton(Strings.S("link.cancel"));

        var col = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true,
            WrapContents = false, BackColor = Color.Transparent, Margin = Padding.Empty };
        col.Controls.Add(new Label { Text = Strings.S("link.browser"), AutoSize = true, ForeColor = Theme.Text,
            Font = Theme.Display(16), Margin = new(0, 0, 0, 8) });
        col.Controls.Add(Para(Strings.S("link.explain")));
        // The switch paragraph appears only for a non-empty name; null or "" skips it.
        if (currentName is { Length: > 0 })
            col.Controls.Add(Para(Strings.F("link.switch", currentName)));

        col.Controls.Add(new SmallTitle(Strings.S("link.code")) { Margin = new(0, 8, 0, 0) });
        col.Controls.Add(_code);
        col.Controls.Add(_status);

        var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false, Dock = DockStyle.Fill, Margin = new(0, 18, 0, 0), BackColor = Color.Transparent };
        // With RightToLeft the first control added sits rightmost, so left to right they read
        // Reopen, Retry, Cancel.
        foreach (var b in new[] { _cancel, _retry, _reopen }) { b.Margin = new(8, 0, 0, 0); buttons.Controls.Add(b); }

        var root = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, BackColor = Color.Transparent };
        root.Controls.Add(col, 0, 0);
        root.Controls.Add(buttons, 0, 1);
        Controls.Add(root);

        // Retry appears only after a failed outcome, and Reopen is enabled only once a URL has
        // arrived.
        _retry.Visible = false; _reopen.Enabled = false;
        _reopen.Click += (_, _) => { if (_url != null) Links.Open(_api, _url.ToString()); };
        _retry.Click += async (_, _) => await Start();
        _cancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };

        CancelButton = _cancel;
        FormClosing += (_, _) => _cts?.Cancel();   // a closed window must not leave a code pending
        HandleCreated += (_, _) => Theme.DarkTitleBar(this);
        Shown += async (_, _) => await Start();
    }

    private static Label Para(string t) => new() {
        Text = t, AutoSize = true, MaximumSize = new(440, 0), ForeColor = Theme.Muted,
        BackColor = Color.Transparent,
        Font = Theme.Ui(10),
        Margin = new(0, 0, 0, 6) };

    private async Task Start()
    {
        // Retry calls Start only after the previous run has returned an outcome, so the old source
        // can be disposed and each run gets a fresh token.
        _cts?.Dispose(); _cts = new CancellationTokenSource();
        // Clearing the URL stops Reopen from opening a link left over from an earlier attempt.
        _retry.Visible = false; _reopen.Enabled = false; _url = null;
        _code.Text = "····-····"; SetStatus(Strings.S("link.starting"), Theme.Muted);

        var link = new DeviceLink(_api, "windows", BuildInfo.Version.ToString(3)) { OnApproved = _store };
        var res = await link.RunAsync(t =>
        {
            _code.Text = t.DisplayCode;
            _url = t.Url;
            _reopen.Enabled = true;
            SetStatus(Strings.F("link.waiting", t.DisplayCode), Theme.Muted);
            Links.Open(_api, t.Url.ToString());
        }, _cts.Token);

        // The run may outlive the form: do not touch disposed controls.
        if (IsDisposed) return;
        switch (res.Outcome)
        {
            case DeviceLinkOutcome.Approved:
                Result = res.Contributor;
                SetStatus(Strings.F("link.ok", res.Contributor!.Name), Theme.Ok);
                // These are disabled during the pause so the user cannot cancel a link that has
                // already been approved.
                _reopen.Enabled = _cancel.Enabled = false;
                await Task.Delay(900);
                // The window may have been closed during the 900 ms delay.
                if (IsDisposed) return;
                DialogResult = DialogResult.OK; Close(); break;

            case DeviceLinkOutcome.Cancelled: break;

            default:
                _reopen.Enabled = false; _retry.Visible = true;
                // Known failures get their own message; any other outcome falls back to text built
                // from res.Error.
                var msg = res.Outcome switch
                {
                    DeviceLinkOutcome.Denied => Strings.S("link.denied"),
                    DeviceLinkOutcome.Expired => Strings.S("link.expired"),
                    DeviceLinkOutcome.TooManyKeys => Strings.S("link.toomany"),
                    DeviceLinkOutcome.BadUrl => Strings.S("link.badurl"),
                    _ => Strings.Error(res.Error) };
                SetStatus(msg, Theme.Err); break;
        }
    }

    private void SetStatus(string text, Color color) { _status.Text = text; _status.ForeColor = color; }

    protected override void Dispose(bool disposing)
    {
        // The token is cancelled before its source is disposed, so a run still awaiting sees
        // cancellation rather than a disposed source.
        if (disposing) { _cts?.Cancel(); _cts?.Dispose(); }
        base.Dispose(disposing);
    }
}
