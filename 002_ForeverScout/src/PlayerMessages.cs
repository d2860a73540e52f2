using ForeverScout.Core;

namespace ForeverScout;

// SKELETON: to be written.
internal static class PlayerMessages
{
    public static string? Take(Settings s, MeResult me) => throw new NotImplementedException();
}
