using System.ComponentModel;
using System.Diagnostics;
using ForeverScout.Core;

namespace ForeverScout;

/// <summary>
/// The guide's pages for players, all on the server's own site (<see cref="ApiClient.Site"/>), and
/// the one way the program opens a web page.
/// </summary>
internal static class Links
{
    public static string Guide(ApiClient api) => api.Site("/guide").ToString();
    public static string Pictures(ApiClient api) => api.Site("/bilder").ToString();
    public static string Faq(ApiClient api) => api.Site("/faq").ToString();
    public static string Terms(ApiClient api) => api.Site("/villkor").ToString();
    public static string Privacy(ApiClient api) => api.Site("/integritet").ToString();
    /// <summary>The bug report form, told which build and version is reporting.</summary>
    public static string Report(ApiClient api) => api.Site("/rapportera").ToString() + BugLink.Query;
    public static string Download(ApiClient api) => api.Site("/ladda-ner").ToString();

    /// <summary>
    /// Opens a web page in the browser. A relative address is a page on the server's site; anything
    /// that is not http(s) is never handed to the shell, which would run a file or a program.
    /// </summary>
    public static void Open(ApiClient api, string? url)
    {
        if (string.IsNullOrWhiteSpace(url)
            || !Uri.TryCreate(api.BaseUri, url, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)) return;
        var start = OperatingSystem.IsWindows() ? new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }
            : new ProcessStartInfo(OperatingSystem.IsMacOS() ? "open" : "xdg-open", '"' + uri.AbsoluteUri + '"') { UseShellExecute = false };
        // No browser or opener installed: the page is not opened, and nothing else depends on it.
        try { Process.Start(start)?.Dispose(); }
        catch (Win32Exception) { }
    }
}
