/*
 * Reads the per-user installation's registration: the install folder recorded under the current
 * user's uninstall key for the installation id. The executables sit in its "app" folder, or in the
 * folder itself when there is no "app" folder (a flat layout). Anything missing, relative or
 * unreadable gives null.
 */
using System.IO;
using System.Security;
using Microsoft.Win32;

namespace CalroTor.Windows.Platform;

internal static partial class UserInstallation
{
    internal static Location? GetRegisteredLocation()
    {
        try
        {
            using RegistryKey? uninstall = Registry.CurrentUser.OpenSubKey($@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{App.Brand.InstallationId}");
            if (uninstall?.GetValue("InstallLocation", null, RegistryValueOptions.DoNotExpandEnvironmentNames) is not string root ||
                !Path.IsPathFullyQualified(root) || !IsDirectory(root))
                return null;
            root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
            string app = Path.Combine(root, "app");
            bool flat = !Directory.Exists(app);
            if (!flat && !IsDirectory(app))
                return null;
            return new Location(root, flat ? root : app, flat);
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or
                SecurityException or ArgumentException)
        {
            return null;
        }
    }
}
