namespace ForeverScout;

/// <summary>Draws menus in the theme's colours: a dark surface, a gold-tinted hover, thin lines.</summary>
internal sealed class DarkMenuRenderer : ToolStripProfessionalRenderer
{
    /// <summary>
    /// Square corners match the plain rectangle that OnRenderToolStripBorder draws.
    /// </summary>
    public DarkMenuRenderer() : base(new DarkColors()) { RoundedEdges = false; }

    /// <summary>A context menu that uses this renderer.</summary>
    public static ContextMenuStrip NewMenu() => new()
    {
        Renderer = new DarkMenuRenderer(),
        BackColor = Theme.Surface,
        ForeColor = Theme.Text,
        Font = Theme.Ui(10),
        ShowImageMargin = false,
        ShowCheckMargin = true,
    };

    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
    {
        // Disabled items (the status line) are muted rather than the system's grey.
        e.TextColor = e.Item.Enabled ? Theme.Text : Theme.Muted;
        base.OnRenderItemText(e);
    }

    protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
    {
        using var pen = new Pen(Theme.Line);
        // The 1 subtracted from width and height keeps the pen's right and bottom edges inside the
        // strip.
        e.Graphics.DrawRectangle(pen, 0, 0, e.ToolStrip.Width - 1, e.ToolStrip.Height - 1);
    }

    protected override void OnRenderImageMargin(ToolStripRenderEventArgs e)
    {
        // The check margin is still shown, so the area is filled to match the menu surface.
        using var b = new SolidBrush(Theme.Surface);
        e.Graphics.FillRectangle(b, e.AffectedBounds);
    }

    protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
    {
        var r = e.ImageRectangle;
        using var pen = new Pen(Theme.Gold, 2);
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // The tick scales with the check box: in a 16-pixel square its points fall at (3.2, 8.8),
        // (6.72, 12) and (12.8, 4.48) from the corner.
        e.Graphics.DrawLines(pen, new PointF[] { new(r.Left + r.Width * 0.2f, r.Top + r.Height * 0.55f),
            new(r.Left + r.Width * 0.42f, r.Top + r.Height * 0.75f), new(r.Left + r.Width * 0.8f, r.Top + r.Height * 0.28f) });
    }

    sealed class DarkColors : ProfessionalColorTable
    {
        static readonly Color Hover = Color.FromArgb(255, 0x3E, 0x33, 0x2A);
        /// <summary>
        /// Without this the table would return system colours instead of these overrides.
        /// </summary>
        public DarkColors() { UseSystemColors = false; }
        public override Color ToolStripDropDownBackground => Theme.Surface;
        public override Color ImageMarginGradientBegin => Theme.Surface;
        public override Color ImageMarginGradientMiddle => Theme.Surface;
        public override Color ImageMarginGradientEnd => Theme.Surface;
        public override Color MenuBorder => Theme.Line;
        /// <summary>
        /// The hovered item is outlined in gold around the Hover fill.
        /// </summary>
        public override Color MenuItemBorder => Theme.Gold;
        public override Color MenuItemSelected => Hover;
        public override Color MenuItemSelectedGradientBegin => Hover;
        public override Color MenuItemSelectedGradientEnd => Hover;
        public override Color MenuItemPressedGradientBegin => Hover;
        public override Color MenuItemPressedGradientEnd => Hover;
        public override Color CheckBackground => Theme.Surface;
        public override Color CheckSelectedBackground => Hover;
        public override Color CheckPressedBackground => Hover;
        public override Color SeparatorDark => Theme.Line;
        public override Color SeparatorLight => Theme.Surface;
    }
}
