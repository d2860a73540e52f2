using ForeverScout.Core;

namespace ForeverScout;

/// <summary>
/// Asks what should happen when the user clicks X:
/// close, keep running in the tray, or cancel.
/// </summary>
internal sealed class CloseDialog : Form
{
    public CloseDecision Choice { get; private set; }
    /// <summary>
    /// Valid once the dialog has closed.
    /// </summary>
    public bool DontAskAgain => _dontAsk.Checked;

    private readonly CheckBox _dontAsk;

    public CloseDialog()
    {
        Text = Strings.S("close.title");
        Icon = Theme.AppIcon;
        BackColor = Theme.Bg2; ForeColor = Theme.Text;
        AutoScaleMode = AutoScaleMode.Dpi;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new(24, 20, 24, 18);

        var col = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true,
            WrapContents = false, BackColor = Color.Transparent, Margin = Padding.Empty };
        col.Controls.Add(new Label { Text = Strings.S("close.title"), AutoSize = true, ForeColor = Theme.Text,
            Font = Theme.Display(16), Margin = new(0, 0, 0, 8) });
        col.Controls.Add(Theme.Label(Strings.S("close.question"), 10, Theme.Muted));
        _dontAsk = new CheckBox { Text = Strings.S("close.dontask"), AutoSize = true, ForeColor = Theme.Text,
            Font = Theme.Ui(10), Margin = new(0, 10, 0, 0) };
        col.Controls.Add(_dontAsk);

        // Staying in the tray is the default and the gold button; closing is the quiet one.
        var tray = Theme.GoldButton(Strings.S("close.tray"));
        var close = Theme.QuietButton(Strings.S("close.exit"));
        var cancel = Theme.QuietButton(Strings.S("cancel"));
        tray.Click += OnTrayClicked;
        close.Click += OnCloseClicked;
        cancel.Click += OnCancelClicked;
        var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false, Dock = DockStyle.Fill, Margin = new(0, 18, 0, 0), BackColor = Color.Transparent };
        // RightToLeft puts the first one added on the right: they read Tray, Close, Cancel.
        foreach (var b in new[] { cancel, close, tray }) { b.Margin = new(8, 0, 0, 0); buttons.Controls.Add(b); }

        var root = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, BackColor = Color.Transparent, Dock = DockStyle.Fill };
        root.Controls.Add(col, 0, 0);
        root.Controls.Add(buttons, 0, 1);
        Controls.Add(root);

        AcceptButton = tray;
        CancelButton = cancel;
        // Closing with the title bar's X answers Cancel; the enum's default would be Exit.
        Choice = CloseDecision.Cancel;
        HandleCreated += OnHandleCreated;
    }

    private void Done(CloseDecision d)
    {
        // Close and Tray both return OK, so callers must read Choice to tell them apart. Only
        // Cancel maps to DialogResult.Cancel.
        Choice = d; DialogResult = d == CloseDecision.Cancel ? DialogResult.Cancel : DialogResult.OK; Close();
    }

    private void OnCloseClicked(object sender, EventArgs e) { Done(CloseDecision.Exit); }
    private void OnTrayClicked(object sender, EventArgs e) { Done(CloseDecision.Tray); }
    private void OnCancelClicked(object sender, EventArgs e) { Done(CloseDecision.Cancel); }
    private void OnHandleCreated(object sender, EventArgs e) { Theme.DarkTitleBar(this); }
}
