#pragma warning disable WFO5001

using System.Runtime.InteropServices;
using ForeverScout.Core;

namespace ForeverScout;

/// <summary>A single-line text box wrapped in a rounded panel with a rim.</summary>
internal sealed class InputBox : RoundedPanel
{
    /// <summary>
    /// The gap between the text and the left and right edges of the text box, in logical pixels.
    /// TextBox ignores Padding, so the gap is set with the Win32 message EM_SETMARGINS.
    /// </summary>
    public const int TextMarginLogical = 6;
    private const int EM_SETMARGINS = 0xD3;
    private const int EM_GETMARGINS = 0xD4;
    private const int EC_LEFTMARGIN = 0x0001;
    private const int EC_RIGHTMARGIN = 0x0002;

    [DllImport("user32.dll")]
    private static extern nint SendMessage(nint hWnd, int msg, nint wParam, nint lParam);

    public TextBox Box { get; }

    public InputBox(int width)
    {
        Box = new TextBox
        {
            BorderStyle = BorderStyle.None,
            BackColor = Theme.InputBg,
            ForeColor = Theme.Text,
            Font = Theme.Ui(10.5f),
        };
        FillColor = Theme.InputBg;
        BorderColor = Theme.BorderInput;
        Radius = 6;
        Width = width;
        Height = Box.PreferredHeight + 20;
        // Left and right, 8 between the rim and the text box, whose own EM_SETMARGINS gap then
        // comes before the text. Top and bottom, 10 and 8, which fit within the 20 added to the height.
        Padding = new Padding(8, 10, 8, 8);

        Box.Dock = DockStyle.Fill;
        // Set again whenever the handle is created or the scaling changes: a recreated native box does not keep it.
        Box.HandleCreated += (_, _) => ApplyTextMargins();
        // The margin is in logical pixels, so it has to be converted again whenever the DPI
        // changes.
        Box.DpiChangedAfterParent += (_, _) => ApplyTextMargins();
        Controls.Add(Box);

        Box.GotFocus += (_, _) => { BorderColor = Theme.Gold; Invalidate(); };
        Box.LostFocus += (_, _) => { BorderColor = Theme.BorderInput; Invalidate(); };
        // Clicks on the rim around the text box pass focus to the text box, which then triggers
        // the gold border.
        Click += (_, _) => Box.Focus();
    }

    /// <summary>The placeholder text.</summary>
    public string PlaceholderText
    {
        get => Box.PlaceholderText;
        set => Box.PlaceholderText = value;
    }

    public string Value
    {
        get => Box.Text;
        set
        {
            Box.Text = value;
            // Scrolling to the start first makes the beginning of a long value visible before the
            // caret moves to the end.
            Box.SelectionStart = 0;
            Box.ScrollToCaret();
            Box.SelectionStart = Box.TextLength;
            Box.SelectionLength = 0;
        }
    }

    private void ApplyTextMargins()
    {
        int m = Box.LogicalToDeviceUnits(TextMarginLogical);
        // EM_SETMARGINS takes the left margin in the low word of lParam and the right margin in
        // the high word, so at 150% scaling 6 becomes 9 and the value is 9 | (9 << 16).
        SendMessage(Box.Handle, EM_SETMARGINS, EC_LEFTMARGIN | EC_RIGHTMARGIN, (m & 0xFFFF) | (m << 16));
    }

    /// <summary>The text box's current left and right margins, in device pixels.</summary>
    public (int Left, int Right) TextMargins
    {
        get
        {
            // EM_GETMARGINS returns the left margin in the low word and the right margin in the
            // high word, in device pixels.
            long v = SendMessage(Box.Handle, EM_GETMARGINS, 0, 0);
            return ((int)(v & 0xFFFF), (int)((v >> 16) & 0xFFFF));
        }
    }
}

/// <summary>A status badge: a coloured label with rounded corners.</summary>
internal sealed class Pill : RoundedPanel
{
    private readonly Label _label = new()
    {
        AutoSize = true,
        BackColor = Color.Transparent,
        Font = Theme.Ui(9),
        Margin = Padding.Empty,
    };

    public Pill()
    {
        // The label is positioned by hand in Fit, so it must not be docked to fill the badge.
        DockChildren = false;
        Radius = 12;
        Padding = new Padding(10, 4, 10, 4);
        Controls.Add(_label);
        Set("", Theme.Ok);
    }

    private void Fit()
    {
        // As wide as the text, with the label placed inside the left padding.
        var ps = _label.PreferredSize;
        _label.Location = new Point(Padding.Left, Padding.Top);
        // The badge size comes from the label's preferred size plus padding, so it has to be
        // recomputed after every text change.
        Size = new Size(ps.Width + Padding.Horizontal, ps.Height + Padding.Vertical);
    }

    public void Set(string text, Color color)
    {
        _label.Text = "● " + text;
        _label.ForeColor = color;
        // Only Theme.Ok and Theme.Err get matching soft fills and borders; any other colour falls
        // back to the neutral surface and line colours.
        FillColor = color == Theme.Ok ? Theme.OkSoft : color == Theme.Err ? Theme.ErrSoft : Theme.Surface2;
        BorderColor = color == Theme.Ok ? ColorTranslator.FromHtml("#4C8668")
            : color == Theme.Err ? ColorTranslator.FromHtml("#8A4A4A") : Theme.Line;
        Fit();
        Invalidate();
    }
}

/// <summary>A section heading, in gold capitals.</summary>
internal sealed class SmallTitle : Label
{
    // The culture is given explicitly, so the thread's culture (Turkish, say) cannot change the capitals (CA1308).
    public SmallTitle(string text)
    {
        Text = text.ToUpper(Strings.Culture);
        AutoSize = true;
        ForeColor = ColorTranslator.FromHtml("#EFC06B");
        Font = Theme.Ui(8.5f, FontStyle.Bold);
        BackColor = Color.Transparent;
        Margin = new Padding(0, 0, 0, 6);
    }
}
