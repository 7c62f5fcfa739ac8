/*
 * Points the current user's Windows proxy settings at the local proxy port and puts the earlier
 * settings back afterwards. Apply first writes the earlier values to a restore file in the given
 * folder, so a restore is still possible after the app ended without one; HasPendingRestore is
 * true while that file exists. Restore writes the saved values back and then deletes the file.
 * Each change is announced to WinINet so open browsers pick it up.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using Microsoft.Win32;

namespace CalroTor.Core.Platform;

[SupportedOSPlatform("windows")]
public sealed partial class WindowsSystemProxy(string stateDirectory)
{
    private const string SettingsKey = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
    private const int SettingsChanged = 39, Refresh = 37;

    private sealed record Saved(int Enable, string? Server, string? Override);

    private string RestoreFile => Path.Combine(stateDirectory, "system-proxy.json");

    public bool HasPendingRestore => File.Exists(RestoreFile);

    public void Apply(int port)
    {
        using var settings = Registry.CurrentUser.CreateSubKey(SettingsKey);
        // An earlier restore file is kept, since it holds the settings from before any apply.
        if (!HasPendingRestore)
        {
            Directory.CreateDirectory(stateDirectory);
            File.WriteAllBytes(RestoreFile, JsonSerializer.SerializeToUtf8Bytes(new Saved(
                settings.GetValue("ProxyEnable") as int? ?? 0, settings.GetValue("ProxyServer") as string, settings.GetValue("ProxyOverride") as string)));
        }
        settings.SetValue("ProxyEnable", 1, RegistryValueKind.DWord);
        settings.SetValue("ProxyServer", $"127.0.0.1:{port}", RegistryValueKind.String);
        settings.SetValue("ProxyOverride", "<local>", RegistryValueKind.String);
        Announce();
    }

    public void Restore()
    {
        if (!HasPendingRestore) return;
        var saved = JsonSerializer.Deserialize<Saved>(File.ReadAllBytes(RestoreFile)) ?? throw new InvalidDataException();
        using (var settings = Registry.CurrentUser.CreateSubKey(SettingsKey))
        {
            settings.SetValue("ProxyEnable", saved.Enable, RegistryValueKind.DWord);
            Put(settings, "ProxyServer", saved.Server);
            Put(settings, "ProxyOverride", saved.Override);
        }
        Announce();
        File.Delete(RestoreFile);
    }

    private static void Put(RegistryKey settings, string name, string? value)
    {
        if (value is null) settings.DeleteValue(name, false);
        else settings.SetValue(name, value, RegistryValueKind.String);
    }

    private static void Announce()
    {
        InternetSetOption(0, SettingsChanged, 0, 0);
        InternetSetOption(0, Refresh, 0, 0);
    }

    [LibraryImport("wininet.dll", EntryPoint = "InternetSetOptionW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool InternetSetOption(nint internet, int option, nint buffer, int length);
}
