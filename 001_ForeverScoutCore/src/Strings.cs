using System.Globalization;

namespace ForeverScout.Core;

// SKELETON: to be written.
public static partial class Strings
{
    public static bool IsSv => throw new NotImplementedException();
    public static CultureInfo Culture => throw new NotImplementedException();
    public static void Apply(string language) => throw new NotImplementedException();
    public static string S(string key) => throw new NotImplementedException();
    public static string F(string key, params object?[] args) => throw new NotImplementedException();
    public static string Error(Exception? e) => throw new NotImplementedException();
    public static string When(DateTime utc) => throw new NotImplementedException();
    public static string Size(long bytes) => throw new NotImplementedException();
    public static string Kind(DataKind kind) => throw new NotImplementedException();
    public static string Desc(DataKind kind) => throw new NotImplementedException();
}
