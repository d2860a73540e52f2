using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Runtime.InteropServices;

namespace ForeverScout;

/// <summary>
/// The dark theme: a warm near-black palette with gold accents, the two fonts, and the few
/// controls every window builds from (buttons, labels, the logo, the app icon).
/// </summary>
internal static class Theme
{
    public static Color Bg => Hex(0x1A1619);
    public static Color Bg2 => Hex(0x221C20);
    public static Color Surface => Hex(0x262025);
    public static Color Surface2 => Hex(0x332A30);
    public static Color Text => Hex(0xEFE6DC);
    public static Color Muted => Hex(0xB3A497);
    public static Color Faint => Hex(0x85776F);
    public static Color Gold => Hex(0xD9A441);
    public static Color GoldHi => Hex(0xF2C66D);
    public static Color Ok => Hex(0x6CC391);
    public static Color OkSoft => Hex(0x1F3328);
    public static Color Warn => Hex(0xE8914A);
    public static Color Err => Hex(0xE57373);
    public static Color ErrSoft => Hex(0x3A2225);
    public static Color Line => Hex(0x3E3237);
    public static Color LineSoft => Hex(0x2E262B);
    public static Color InputBg => Hex(0x151215);
    public static Color BorderInput => Hex(0x4A3D42);
    public static Color TableHead => Hex(0x2A2227);
    public static Color Footer => Hex(0x161316);

    // Colours are compared with == (Pill.Set), and Color.FromArgb values with the same ARGB are equal.
    static Color Hex(int rgb) => Color.FromArgb(255, (rgb >> 16) & 0xFF, (rgb >> 8) & 0xFF, rgb & 0xFF);

    // --- Fonts ---------------------------------------------------------------------------------------

    static readonly Dictionary<(string, float, FontStyle), Font> Fonts = new();
    static readonly string[] Installed = new InstalledFontCollection().Families.Select(f => f.Name).ToArray();

    /// <summary>The first family that is installed; Mono has DejaVu where Windows has Segoe UI.</summary>
    static string Family(params string[] names) =>
        names.FirstOrDefault(n => Installed.Contains(n, StringComparer.OrdinalIgnoreCase)) ?? FontFamily.GenericSansSerif.Name;

    static readonly string UiFamily = Family("Segoe UI", "DejaVu Sans");
    static readonly string DisplayFamily = Family("Segoe UI Semibold", "Segoe UI", "DejaVu Sans");

    /// <summary>Fonts are shared and never disposed: one instance per family, size and style.</summary>
    static Font Cached(string family, float size, FontStyle style)
    {
        lock (Fonts)
        {
            if (!Fonts.TryGetValue((family, size, style), out var f))
                Fonts[(family, size, style)] = f = new Font(family, size, style);
            return f;
        }
    }

    public static Font Ui(float size, FontStyle style = FontStyle.Regular) => Cached(UiFamily, size, style);

    /// <summary>Headings and big numbers. Semibold where Windows has it, bold otherwise.</summary>
    public static Font Display(float size) =>
        Cached(DisplayFamily, size, DisplayFamily == "Segoe UI Semibold" ? FontStyle.Regular : FontStyle.Bold);

    // --- Controls ------------------------------------------------------------------------------------

    /// <summary>The one main action of a window: gold with dark text.</summary>
    public static Button GoldButton(string text)
    {
        var b = FlatButton(text, Gold, Hex(0x1C140C), GoldHi);
        b.Font = Ui(10, FontStyle.Bold);
        b.FlatAppearance.MouseOverBackColor = GoldHi;
        b.FlatAppearance.MouseDownBackColor = Hex(0xB8862F);
        return b;
    }

    /// <summary>Every other button: a dark surface with a thin line.</summary>
    public static Button QuietButton(string text)
    {
        var b = FlatButton(text, Surface2, Text, Line);
        b.Font = Ui(10);
        b.FlatAppearance.MouseOverBackColor = Hex(0x3D3339);
        b.FlatAppearance.MouseDownBackColor = Hex(0x2A2227);
        return b;
    }

    static Button FlatButton(string text, Color back, Color fore, Color border)
    {
        var b = new Button
        {
            Text = text, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlatStyle = FlatStyle.Flat, BackColor = back, ForeColor = fore, UseVisualStyleBackColor = false,
            Padding = new Padding(12, 5, 12, 5), MinimumSize = new Size(0, 34), Cursor = Cursors.Hand,
        };
        b.FlatAppearance.BorderColor = border;
        b.FlatAppearance.BorderSize = 1;
        return b;
    }

    /// <summary>A plain text label that wraps at 560 pixels.</summary>
    public static Label Label(string text, float size, Color color) => new()
    {
        Text = text, AutoSize = true, MaximumSize = new Size(560, 0), Font = Ui(size), ForeColor = color,
        BackColor = Color.Transparent, Margin = new Padding(0, 4, 0, 4),
    };

    /// <summary>The app's mark as a square control of the given size.</summary>
    public static Control Logo(int size) => new LogoMark { Size = new Size(size, size) };

    sealed class LogoMark : Control
    {
        public LogoMark()
        {
            SetStyle(ControlStyles.SupportsTransparentBackColor | ControlStyles.OptimizedDoubleBuffer
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            BackColor = Color.Transparent;
            TabStop = false;
        }

        protected override void OnPaint(PaintEventArgs e) => DrawMark(e.Graphics, ClientRectangle);
    }

    /// <summary>
    /// The mark: a gold ring around a dark disc holding a four-pointed compass star, its north point
    /// lit. Drawn for any square, from the 16-pixel icon to the header logo.
    /// </summary>
    static void DrawMark(Graphics g, Rectangle bounds)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        float s = Math.Min(bounds.Width, bounds.Height), ring = Math.Max(1.5f, s * 0.06f);
        var r = new RectangleF(bounds.X + (bounds.Width - s) / 2 + ring / 2, bounds.Y + (bounds.Height - s) / 2 + ring / 2, s - ring, s - ring);
        using (var disc = new LinearGradientBrush(r, Hex(0x3A2E2A), Hex(0x1E181B), 90f)) g.FillEllipse(disc, r);
        using (var pen = new Pen(Gold, ring)) g.DrawEllipse(pen, r);

        float cx = r.X + r.Width / 2, cy = r.Y + r.Height / 2, l = r.Width * 0.36f, w = r.Width * 0.11f;
        // Each point is two triangles, a lit half and a shaded half, so the star reads as faceted.
        void Ray(float dx, float dy, Color lit, Color shade)
        {
            var tip = new PointF(cx + dx * l, cy + dy * l);
            using (var b = new SolidBrush(lit)) g.FillPolygon(b, [new(cx, cy), tip, new(cx - dy * w, cy + dx * w)]);
            using (var b = new SolidBrush(shade)) g.FillPolygon(b, [new(cx, cy), tip, new(cx + dy * w, cy - dx * w)]);
        }
        Ray(1, 0, Gold, Hex(0xA97A2B));
        Ray(0, 1, Gold, Hex(0xA97A2B));
        Ray(-1, 0, Gold, Hex(0xA97A2B));
        Ray(0, -1, GoldHi, Gold);
        float dot = Math.Max(1f, r.Width * 0.07f);
        using (var b = new SolidBrush(Bg)) g.FillEllipse(b, cx - dot / 2, cy - dot / 2, dot, dot);
    }

    static Icon? _appIcon;

    /// <summary>The mark as a 32-pixel icon for the title bar and the taskbar.</summary>
    public static Icon AppIcon => _appIcon ??= DrawIcon(32, g => DrawMark(g, new Rectangle(0, 0, 32, 32)));

    /// <summary>An icon drawn on a transparent square; it is kept for the process, so its handle is never freed.</summary>
    internal static Icon DrawIcon(int size, Action<Graphics> draw)
    {
        using var bmp = new Bitmap(size, size);
        using (var g = Graphics.FromImage(bmp)) { g.Clear(Color.Transparent); draw(g); }
        return Icon.FromHandle(bmp.GetHicon());
    }

    // --- Title bar -----------------------------------------------------------------------------------

    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

    /// <summary>
    /// Asks Windows for a dark title bar (attribute 20; builds before 20H1 knew it as 19). Other
    /// systems draw their own frame and have no dwmapi.dll.
    /// </summary>
    public static void DarkTitleBar(Form form)
    {
        if (!OperatingSystem.IsWindows()) return;
        int on = 1;
        if (DwmSetWindowAttribute(form.Handle, 20, ref on, sizeof(int)) != 0)
            DwmSetWindowAttribute(form.Handle, 19, ref on, sizeof(int));
    }
}
