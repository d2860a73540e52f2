namespace ForeverScout;

// SKELETON: to be written.
internal sealed class DarkMenuRenderer : ToolStripProfessionalRenderer
{
    public static ContextMenuStrip NewMenu() => throw new NotImplementedException();
}
