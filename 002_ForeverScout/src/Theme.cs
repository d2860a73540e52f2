namespace ForeverScout;

// SKELETON: to be written.
internal static class Theme
{
    public static Color Bg => Color.Black;
    public static Color Bg2 => Color.Black;
    public static Color BorderInput => Color.Black;
    public static Color Err => Color.Black;
    public static Color ErrSoft => Color.Black;
    public static Color Faint => Color.Black;
    public static Color Footer => Color.Black;
    public static Color Gold => Color.Black;
    public static Color GoldHi => Color.Black;
    public static Color InputBg => Color.Black;
    public static Color Line => Color.Black;
    public static Color LineSoft => Color.Black;
    public static Color Muted => Color.Black;
    public static Color Ok => Color.Black;
    public static Color OkSoft => Color.Black;
    public static Color Surface => Color.Black;
    public static Color Surface2 => Color.Black;
    public static Color TableHead => Color.Black;
    public static Color Text => Color.Black;
    public static Color Warn => Color.Black;
    public static Icon AppIcon => throw new NotImplementedException();
    public static void DarkTitleBar(Form form) => throw new NotImplementedException();
    public static Font Display(float size) => throw new NotImplementedException();
    public static Font Ui(float size, FontStyle style = FontStyle.Regular) => throw new NotImplementedException();
    public static Button GoldButton(string text) => throw new NotImplementedException();
    public static Button QuietButton(string text) => throw new NotImplementedException();
    public static Label Label(string text, float size, Color color) => throw new NotImplementedException();
    public static Control Logo(int size) => throw new NotImplementedException();
}
