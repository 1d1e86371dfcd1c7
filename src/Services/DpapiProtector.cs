using System.Security.Cryptography;

namespace GallaVan.Services;

/// <summary>
/// Windows DPAPI bound to the current user; elsewhere <see cref="IsSupported"/> is false and
/// nothing is protected.
/// </summary>
public static class DpapiProtector
{
    public static bool IsSupported => OperatingSystem.IsWindows();

    public static byte[] Protect(byte[] plain) =>
        OperatingSystem.IsWindows()
            ? ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser)
            : throw new PlatformNotSupportedException();

    public static byte[] Unprotect(byte[] cipher) =>
        OperatingSystem.IsWindows()
            ? ProtectedData.Unprotect(cipher, null, DataProtectionScope.CurrentUser)
            : throw new PlatformNotSupportedException();
}
