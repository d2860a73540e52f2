using System.Drawing.Drawing2D;

namespace ForeverScout;

/// <summary>
/// The tray icons, one colour per <see cref="TrayState"/>: gold when connected, red on an error,
/// green while uploading. Uploading is a short animation: an arrow rising through the disc.
/// </summary>
internal static class TrayIcons
{
    const int Size = 32;

    static Icon? _normal, _error;
    static Icon[]? _uploading;

    public static Icon Normal => _normal ??= Theme.DrawIcon(Size, g => Disc(g, Theme.Gold, null));
    public static Icon Error => _error ??= Theme.DrawIcon(Size, g => Disc(g, Theme.Err, null));
    public static Icon[] Uploading => _uploading ??=
        [.. Enumerable.Range(0, 4).Select(i => Theme.DrawIcon(Size, g => Disc(g, Theme.Ok, i)))];

    /// <summary>A dark disc in a coloured ring; without a frame a dot, with one an arrow raised by the frame.</summary>
    static void Disc(Graphics g, Color color, int? frame)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var back = new SolidBrush(Theme.Bg)) g.FillEllipse(back, 2, 2, Size - 4, Size - 4);
        using (var ring = new Pen(color, 4)) g.DrawEllipse(ring, 3, 3, Size - 6, Size - 6);
        using var fill = new SolidBrush(color);
        if (frame is not { } f) { g.FillEllipse(fill, 11, 11, 10, 10); return; }
        // The arrow climbs 3 pixels a frame and is clipped to the disc, so it seems to pass through.
        float y = 20 - f * 3;
        using var clip = new GraphicsPath();
        clip.AddEllipse(5, 5, Size - 10, Size - 10);
        g.SetClip(clip);
        g.FillPolygon(fill, new PointF[] { new(16, y - 8), new(24, y), new(19, y), new(19, y + 9), new(13, y + 9), new(13, y), new(8, y) });
        g.ResetClip();
    }
}
