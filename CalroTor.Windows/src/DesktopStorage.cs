/*
 * Persists preferences as JSON and keeps one sign-in session per gateway origin, encrypted with
 * DPAPI for the current Windows user. Each session file is named from a hash of the origin. Every
 * write goes through a temp file and a move. A sibling ".signed-out" marker lets a sign-out take
 * effect even when the session file cannot be deleted; saving a session clears the marker and
 * reading honours it.
 */
namespace CalroTor.Windows;

using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using CalroTor.Core.Services;

/// <summary>Stores non-secret preferences and one DPAPI-protected session per Gateway origin.</summary>
sealed class DesktopStorage
{
    readonly string directory;

    public DesktopStorage(string folder, bool createDirectory = true)
        => directory = createDirectory ? Directory.CreateDirectory(folder).FullName : Path.GetFullPath(folder);

    /// <summary>The defaults stand in until preferences are first saved.</summary>
    public Preferences ReadPreferences()
    {
        var path = Path.Combine(directory, "preferences.json");
        return File.Exists(path) ? JsonSerializer.Deserialize<Preferences>(File.ReadAllBytes(path)) ?? new() : new();
    }

    public void SavePreferences(Preferences value)
        => WriteAtomically(Path.Combine(directory, "preferences.json"), JsonSerializer.SerializeToUtf8Bytes(value));

    public AccountSession? ReadSession(Uri origin)
    {
        var path = SessionPath(origin);
        // A leftover marker wins over an existing session file, so a sign-out that could not
        // delete the file still reads as signed out.
        if (!File.Exists(path) || File.Exists(path + ".signed-out")) return null;
        byte[]? plaintext = null;
        try
        {
            plaintext = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
            var session = JsonSerializer.Deserialize<AccountSession>(plaintext);
            // The decrypted session must name the same origin it was looked up by; a file holding
            // another origin's session yields null.
            return session?.PanelUrl == origin ? session : null;
        }
        finally { if (plaintext is not null) CryptographicOperations.ZeroMemory(plaintext); }
    }

    public void SaveSession(AccountSession value)
    {
        if (value.PanelUrl is not { } origin) throw new ArgumentException("A gateway origin is required.", nameof(value));
        var plaintext = JsonSerializer.SerializeToUtf8Bytes(value);
        try
        {
            var protectedValue = ProtectedData.Protect(plaintext, null, DataProtectionScope.CurrentUser);
            var session = SessionPath(origin);
            WriteAtomically(session, protectedValue);
            File.Delete(session + ".signed-out");
        }
        finally { CryptographicOperations.ZeroMemory(plaintext); }
    }

    public void DeleteSession(Uri origin)
    {
        var session = SessionPath(origin);
        try { File.Delete(session); }
        // When another process owns the session file an ACL-free deny marker still invalidates it.
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            WriteAtomically(session + ".signed-out", []);
            return;
        }
        // Only reached after a successful delete, so any stale marker is removed too; deleting a
        // missing file does not throw.
        File.Delete(session + ".signed-out");
    }

    string SessionPath(Uri origin)
    {
        // The full absolute URI is hashed, giving a fixed 64-character hex name whatever
        // characters the origin contains.
        var hash = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(origin.AbsoluteUri));
        return Path.Combine(directory, "session-" + Convert.ToHexString(hash) + ".dat");
    }

    static void WriteAtomically(string path, byte[] bytes)
    {
        // One staging file per destination makes the final move atomic without leaving partial
        // state behind if the process dies midway.
        var temporary = path + ".tmp";
        try
        {
            File.WriteAllBytes(temporary, bytes);
            File.Move(temporary, path, true);
        }
        finally { File.Delete(temporary); }
    }
}
