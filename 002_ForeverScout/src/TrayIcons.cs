namespace ForeverScout;

// SKELETON: to be written.
internal static class TrayIcons
{
    public static Icon Normal => throw new NotImplementedException();
    public static Icon Error => throw new NotImplementedException();
    public static Icon[] Uploading => throw new NotImplementedException();
}
