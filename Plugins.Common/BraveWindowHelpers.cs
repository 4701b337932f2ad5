using System.Runtime.InteropServices;
using System.Text;

namespace Plugins.Common;

public static class BraveWindowHelpers
{
    public static bool IsBraveProcess(string executablePath) =>
        executablePath != null && string.Equals(Path.GetFileNameWithoutExtension(executablePath), "brave", StringComparison.OrdinalIgnoreCase);

    /// <summary>The window's title from the OS, or null where there is none (or no Windows).</summary>
    public static string GetWindowTitle(nint windowHandle)
    {
        if (!OperatingSystem.IsWindows())
            return null;
        var title = new StringBuilder(GetWindowTextLength(windowHandle) + 1);
        return GetWindowText(windowHandle, title, title.Capacity) > 0 ? title.ToString() : null;
    }

    /// <summary>The web address that the address bar's text shows (the bar may hide the scheme), or null for other text.</summary>
    public static Uri ToWebUri(string text)
    {
        if (string.IsNullOrEmpty(text) || text.Any(char.IsWhiteSpace))
            return null;
        var hasScheme = text.Contains("://");
        if (!Uri.TryCreate(hasScheme ? text : "https://" + text, UriKind.Absolute, out var uri))
            return null;
        var isWeb = uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps;
        return isWeb && (hasScheme || uri.Host.Contains('.')) ? uri : null;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(nint windowHandle, StringBuilder text, int maxCount);

    [DllImport("user32.dll")]
    private static extern int GetWindowTextLength(nint windowHandle);
}
