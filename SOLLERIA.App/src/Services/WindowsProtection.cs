/*
 * Encrypts saved secrets (profiles, recovery state, account and guest cookies) for the current
 * Windows user through the Data Protection API, so another account on the machine can't read them.
 */
using System.Security.Cryptography;

namespace SOLLERIA.App.Services;

internal static class WindowsProtection
{
    /// <summary>True where the Data Protection API is absent, so nothing protected can be saved.</summary>
    public static bool IsVolatile => !OperatingSystem.IsWindows();

    public static byte[] Protect(byte[] plain) =>
        ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);

    public static byte[] Unprotect(byte[] encrypted) =>
        ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
}
