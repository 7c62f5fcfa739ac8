/*
 * Decides whether the running process is the registered per-user installation. The executable's
 * file name must be the branded name or the installation id plus ".exe", and it must sit directly
 * in the registered executable directory as a plain file. A missing process path, missing
 * registration or filesystem error yields null rather than an exception.
 */
using System.IO;
using System.Security;
using CalroTor.Core.Services;
using Microsoft.Win32;

namespace CalroTor.Windows.Platform;

internal static partial class UserInstallation
{
    /// <summary>
    /// Returns null unless the display name has 1 to 64 characters, holds no invalid file-name
    /// characters and ends in neither a dot nor a space; "Acme Support" gives "Acme Support.exe",
    /// while "Acme." gives null.
    /// </summary>
    internal static string? BrandedExecutableName(BrandConfiguration brand)
    {
        string name = brand.DisplayName;
        return name.Length > 0 &&
            name.Length <= 64 &&
            name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 &&
            !name.EndsWith('.') &&
            !name.EndsWith(' ')
                ? name + ".exe"
                : null;
    }

    internal static string? GetInstalledExecutable()
    {
        string? activeExecutable = Environment.ProcessPath;
        if (activeExecutable is null ||
            GetRegisteredLocation() is not { } location)
        {
            return null;
        }

        try
        {
            string executableName =
                Path.GetFileName(activeExecutable);
            // A null branded name never matches, which leaves the installation-id name as the only
            // accepted one.
            if (!string.Equals(
                    executableName,
                    BrandedExecutableName(App.Brand),
                    StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(
                    executableName,
                    App.Brand.InstallationId + ".exe",
                    StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // Compared as plain strings without normalising, so the process path must match the
            // combined path exactly apart from case.
            string expected = Path.Combine(
                location.ExecutableDirectory, executableName);
            return string.Equals(
                    expected,
                    activeExecutable,
                    StringComparison.OrdinalIgnoreCase) &&
                IsFile(expected)
                ? expected
                : null;
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or
                SecurityException or ArgumentException)
        {
            return null;
        }
    }

    private static bool IsDirectory(string path) =>
        (File.GetAttributes(path) &
            (FileAttributes.Directory | FileAttributes.ReparsePoint)) ==
        FileAttributes.Directory;

    /// <summary>
    /// True only when neither the directory nor the reparse-point attribute is set, so links are
    /// rejected; a missing path throws, which the caller turns into null.
    /// </summary>
    private static bool IsFile(string path) =>
        (File.GetAttributes(path) &
            (FileAttributes.Directory | FileAttributes.ReparsePoint)) ==
        0;

    internal readonly record struct Location(
        string Root, string ExecutableDirectory, bool IsFlat);
}
