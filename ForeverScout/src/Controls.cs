#pragma warning disable WFO5001

using System.Runtime.InteropServices;
using ForeverScout.Core;

namespace ForeverScout;

/// <summary>単行入力欄をフチ付きの丸角パネルで包む。</summary>
internal sealed class InputBox : RoundedPanel
{
    /// <summary>
    /// 入力欄の左右の余白（論理 px）。
    /// TextBox の TextBoxFlags.UsePaddingAndBorder はテキストを自前余白まで詰め付ける（幅が足りない時は右側を食い切る）ため、
    /// 余白を残すには UsePaddingAndBorder が無い WinForms の公式経路（EM_SETMARGINS、Win32 専用のため #pragma 済）で設定する。
    /// </summary>
    public const int TextMarginLogical = 6;
    private const int EM_SETMARGINS = 0xD3;
    private const int EM_GETMARGINS = 0xD4;
    private const int EC_LEFTMARGIN = 0x0001;
    private const int EC_RIGHTMARGIN = 0x0002;

    [DllImport("user32.dll")]
    private static extern nint SendMessage(nint h, int msg, nint w, nint l);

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
        // 左右は内部 TextBox の EM_SETMARGINS（=テキストから 6 のすき間）と形をそろえる。
        // 上下はフチとテキストの余白の取り分（=わく枠分が 20 の中に入るのは従来どおり）。
        Padding = new Padding(8, 10, 8, 8);

        Box.Dock = DockStyle.Fill;
        // ハンドルができたとき・倍率が変わったときのたびに再設定する（OS の箱は作り直されても設定が引き継がれない）。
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

    /// <summary>プレースホルダー文字。</summary>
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

    /// <summary>入力欄の左右余白（デバイス px）の現在値。</summary>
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

/// <summary>状態バッジ（丸く角取った色付きラベル）。</summary>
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
        // テキスト幅ぶんの横長にして、左内側に置く。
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

/// <summary>セクション見出し（金色の大文字表記）。</summary>
internal sealed class SmallTitle : Label
{
    // culture は明示する。トルコ語等の culture 感度問題（CA1308 系）を回避。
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
