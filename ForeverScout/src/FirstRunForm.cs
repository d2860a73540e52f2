using ForeverScout.Core;

namespace ForeverScout;

/// <summary>
/// The first launch: the player picks the name their finds are credited to and registers it with the
/// server. The dialog closes with OK once the server has handed out a contributor; storing its key is
/// left to the caller (Program), which also applies <see cref="StartWithWindows"/>.
/// </summary>
internal sealed class FirstRunForm : Form
{
    private readonly ApiClient _api;
    private readonly InputBox _name = new(380);
    private readonly CheckBox _autostart;
    private readonly Button _register, _cancel;
    private readonly Label _error;
    private readonly CancellationTokenSource _cts = new();

    /// <summary>The registered contributor; set only when the dialog closes with OK.</summary>
    public Contributor? Result { get; private set; }
    public bool StartWithWindows => _autostart.Checked;

    public FirstRunForm(ApiClient api)
    {
        _api = api;
        Text = "Forever Scout";
        Icon = Theme.AppIcon;
        BackColor = Theme.Bg2; ForeColor = Theme.Text;
        AutoScaleMode = AutoScaleMode.Dpi;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new(24, 20, 24, 18);

        var logo = Theme.Logo(64);
        logo.Margin = new(0, 0, 16, 0);
        var col = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true,
            WrapContents = false, BackColor = Color.Transparent, Margin = Padding.Empty };
        col.Controls.Add(new Label { Text = Strings.S("first.title"), AutoSize = true, ForeColor = Theme.Text,
            Font = Theme.Display(16), Margin = new(0, 0, 0, 8) });
        var intro = Theme.Label(Strings.S("first.intro"), 10, Theme.Muted);
        intro.MaximumSize = new(400, 0);
        intro.Margin = new(0, 0, 0, 12);
        col.Controls.Add(intro);
        col.Controls.Add(Theme.Label(Strings.S("first.name"), 9.5f, Theme.Muted));
        _name.Margin = new(0, 2, 0, 2);
        col.Controls.Add(_name);
        _error = Theme.Label("", 9.5f, Theme.Err);
        _error.MaximumSize = new(400, 0);
        col.Controls.Add(_error);
        // On by default: the program does its work in the background, from login on.
        _autostart = new CheckBox { Text = Strings.S("set.autostart"), Checked = true, AutoSize = true,
            ForeColor = Theme.Text, Font = Theme.Ui(10), Margin = new(0, 6, 0, 0) };
        col.Controls.Add(_autostart);

        _register = Theme.GoldButton(Strings.S("first.start"));
        _cancel = Theme.QuietButton(Strings.S("cancel"));
        var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false, Dock = DockStyle.Fill, Margin = new(0, 18, 0, 0), BackColor = Color.Transparent };
        // RightToLeft puts the first one added on the right: they read Register, Cancel.
        foreach (var b in new[] { _cancel, _register }) { b.Margin = new(8, 0, 0, 0); buttons.Controls.Add(b); }

        var root = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, BackColor = Color.Transparent, Dock = DockStyle.Fill };
        root.Controls.Add(logo, 0, 0);
        root.Controls.Add(col, 1, 0);
        root.Controls.Add(buttons, 1, 1);
        Controls.Add(root);

        AcceptButton = _register;
        CancelButton = _cancel;
        _register.Enabled = false;
        // A name is needed before there is anything to register; editing it clears an old error.
        _name.Box.TextChanged += (_, _) => { _register.Enabled = _name.Value.Trim().Length > 0; _error.Text = ""; };
        _register.Click += async (_, _) => await Register();
        _cancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        FormClosing += (_, _) => _cts.Cancel();   // a closed window drops a registration still under way
        HandleCreated += (_, _) => Theme.DarkTitleBar(this);
        Shown += (_, _) => _name.Box.Focus();
    }

    public void SetName(string name) => _name.Value = name;

    /// <summary>
    /// Shows why registering failed and lets the player try again.
    /// </summary>
    /// <param name="focusName">Puts the caret in the name, selected, for typing another one.</param>
    public void ShowError(Exception error, bool focusName)
    {
        _error.Text = Strings.Error(error);
        _name.Enabled = true;
        _register.Enabled = _name.Value.Trim().Length > 0;
        if (!focusName) return;
        _name.Box.Focus();
        _name.Box.SelectAll();
    }

    private async Task Register()
    {
        var name = _name.Value.Trim();
        if (name.Length == 0) return;
        _register.Enabled = _name.Enabled = false;
        _error.Text = "";
        try
        {
            Result = await _api.RegisterAsync(name, _cts.Token);
        }
        catch (OperationCanceledException) when (_cts.IsCancellationRequested) { return; }
        catch (ScoutException ex)
        {
            // The window may have closed while the server answered.
            if (!IsDisposed) ShowError(ex, true);
            return;
        }
        if (IsDisposed) return;
        DialogResult = DialogResult.OK;
        Close();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) { _cts.Cancel(); _cts.Dispose(); }
        base.Dispose(disposing);
    }
}
