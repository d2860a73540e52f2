using ForeverScout.Core;

namespace ForeverScout;

// SKELETON: to be written.
internal static class Links
{
    public static void Open(ApiClient api, string? url) => throw new NotImplementedException();
    public static string Guide(ApiClient api) => throw new NotImplementedException();
    public static string Pictures(ApiClient api) => throw new NotImplementedException();
    public static string Faq(ApiClient api) => throw new NotImplementedException();
    public static string Terms(ApiClient api) => throw new NotImplementedException();
    public static string Privacy(ApiClient api) => throw new NotImplementedException();
    public static string Report(ApiClient api) => throw new NotImplementedException();
    public static string Download(ApiClient api) => throw new NotImplementedException();
}
