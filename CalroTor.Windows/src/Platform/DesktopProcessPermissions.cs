/*
 * Reads, once, whether this process runs with a restricted token, as the setup's desktop shortcut
 * starts it in a service-owned install. Failure is the Windows error code when the token could not
 * be read, and null otherwise.
 */
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace CalroTor.Windows.Platform;

internal static class DesktopProcessPermissions
{
    private const int TokenHasRestrictions = 21;

    private static readonly Lazy<(bool Restricted, int? Failure)> Token = new(() =>
    {
        using var identity = WindowsIdentity.GetCurrent();
        return GetTokenInformation(identity.Token, TokenHasRestrictions, out var restricted, sizeof(int), out _)
            ? (restricted != 0, null)
            : (false, Marshal.GetLastWin32Error());
    });

    public static bool UsesRestrictedToken => Token.Value.Restricted;

    public static int? Failure => Token.Value.Failure;

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(nint token, int informationClass, out int information, int length, out int returned);
}
