using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Daltedor.Rhino.Services;

/// <summary>
/// OS plumbing the connect flow needs: OS detection for the deep link, and opening a URL in the
/// system default browser.
/// </summary>
internal static class Platform
{
    /// <summary>
    /// "macos" / "windows" for the connect deep link's <c>os</c> parameter, or an empty string if the
    /// OS is neither.
    /// </summary>
    public static string OsSlug()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) return "macos";
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return "windows";
        return string.Empty;
    }

    /// <summary>Opens an http(s) URL in the system default browser. Returns false if it could not be launched.</summary>
    public static bool OpenUrl(string url)
    {
        // Only http and https are passed on, so the shell launch below cannot be handed a file
        // path or another URL scheme.
        if (string.IsNullOrWhiteSpace(url) ||
            (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) &&
             !url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)))
        {
            Log.Warn("Refusing to open non-http(s) URL: " + url);
            return false;
        }

        try
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                // Arguments are passed as a list, so the URL is never parsed by a shell.
                Process.Start("open", new[] { url });
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // UseShellExecute lets Windows pick the default browser for the URL; without it
                // Process.Start would try to run the URL as an executable.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            else
            {
                // Any OS that is neither macOS nor Windows is assumed to provide xdg-open; if it
                // does not, the exception is caught and false is returned.
                Process.Start("xdg-open", new[] { url });
            }

            return true;
        }
        catch (Exception ex)
        {
            Log.Error("OpenUrl failed for " + url + ": " + ex.Message);
            return false;
        }
    }
}
