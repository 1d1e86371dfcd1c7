using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

namespace GallaVan.Services;

/// <summary>Opens web links in the system browser.</summary>
public static class UrlOpener
{
    /// <summary>True for an absolute http/https URL.</summary>
    public static bool IsWebUrl(string? url, [NotNullWhen(true)] out Uri? uri) =>
        Uri.TryCreate(url, UriKind.Absolute, out uri)
        && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

    /// <summary>Opens an absolute http/https URL; anything else, or a failed start, returns false.</summary>
    public static bool TryOpen(string? url)
    {
        if (!IsWebUrl(url, out var uri))
        {
            return false;
        }

        try
        {
            ProcessStartInfo psi;
            if (OperatingSystem.IsWindows())
            {
                psi = new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true };
            }
            else
            {
                psi = new ProcessStartInfo(OperatingSystem.IsMacOS() ? "open" : "xdg-open");
                psi.ArgumentList.Add(uri.AbsoluteUri);
            }
            Process.Start(psi)?.Dispose();
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
