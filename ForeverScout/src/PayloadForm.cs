using System.Drawing;
using System.Windows.Forms;

namespace ForeverScout;

/// <summary>
/// Viewing/copying window for what the next upload sends (the upload preview), opened from the
/// tray and gear menus. The text sits in a read-only TextBox that is scrolled to the left edge and
/// NOT selected on open, so the visible start of the text is never shadowed by a
/// pre-highlighted selection.
/// </summary>
internal sealed class PayloadForm : Form
{
    public PayloadForm(string text)
    {
        Text = ForeverScout.Core.Strings.S("payload.title");
        Icon = Theme.AppIcon;
        BackColor = Theme.Bg;
        ForeColor = Theme.Text;
        AutoScaleMode = AutoScaleMode.Dpi;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(860, 620);
        MinimizeBox = false;
        ShowInTaskbar = false;

        // WordWrap off with both scroll bars keeps a long single-line payload such as a URL on one
        // line, so it can be read and copied whole.
        var box = new TextBox
        {
            Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false,
            Dock = DockStyle.Fill, Font = new Font("Consolas", 9.5f),
            BackColor = Theme.Surface, ForeColor = Theme.Text, BorderStyle = BorderStyle.None,
            Text = text
        };

        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(12, 10, 12, 10), BackColor = Theme.Bg2
        };
        // The flow runs right to left, so the first control added sits at the far right: Close
        // ends up rightmost with the log button to its left.
        var close = Theme.GoldButton(ForeverScout.Core.Strings.S("close.exit"));
        var openLog = Theme.QuietButton(ForeverScout.Core.Strings.S("set.openlog"));
        close.Click += (_, _) => Close();
        openLog.Click += (_, _) => {
            try {
                // An absent log is created with a single info entry first, so the shell always has
                // a file to open.
                if (!ForeverScout.Core.SafeFs.FileExists(ForeverScout.Core.UploadLog.PathFor))
                    ForeverScout.Core.UploadLog.Append("info", 0, "-", "log created");
                ForeverScout.Core.SafeFs.OpenWithShell(ForeverScout.Core.UploadLog.PathFor);
            } catch (Exception ex) when (ex is ForeverScout.Core.SafeFsException or IOException or System.ComponentModel.Win32Exception) { }
        };
        buttons.Controls.Add(close);
        buttons.Controls.Add(openLog);

        var inner = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12), BackColor = Theme.Surface };
        inner.Controls.Add(box);
        Controls.Add(inner);
        Controls.Add(buttons);
        CancelButton = close;
        HandleCreated += (_, _) => Theme.DarkTitleBar(this);
        // Selection is cleared only once the form is shown, because focusing the box can select
        // all of its text after the constructor has run.
        Shown += (_, _) =>
        {
            box.SelectionStart = 0;
            box.SelectionLength = 0;
        };
    }
}
