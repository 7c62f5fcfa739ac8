/*
 * Describes a finished installer download: a failure exception that carries its error kind, a
 * progress value, and a handle that keeps the staged installer file open. The lease is released
 * once. PreserveForInstallation keeps the file, while Dispose also passes the directory and path
 * to WindowsUpdateDownloader.RemoveStage.
 */
namespace CalroTor.Core.Services;

public enum WindowsUpdateDownloadError { InvalidInstaller, MissingChecksum, HashMismatch, WrongSize, Storage, TooLarge, Network }

public sealed class WindowsUpdateDownloadException(WindowsUpdateDownloadError kind, string message, Exception? innerException = null) : Exception(message, innerException)
{
    public WindowsUpdateDownloadError Kind { get; } = kind;
}

/// <summary>Bytes received so far; `null` total when the response length is unknown.</summary>
public readonly record struct WindowsUpdateDownloadProgress(long BytesReceived, long? TotalBytes);

public sealed class WindowsUpdateDownload : IDisposable
{
    private readonly string directory;
    private FileStream? lease;

    internal WindowsUpdateDownload(string directory, FileStream lease, string installerFileName, string sha256)
    {
        this.directory = directory;
        this.lease = lease;
        // The path comes from the open stream's Name, so it matches the file the lease holds.
        InstallerPath = lease.Name;
        InstallerFileName = installerFileName;
        Sha256 = sha256;
    }

    public string InstallerPath { get; }
    public string InstallerFileName { get; }
    public string Sha256 { get; }

    /// <summary>Releases the lease and leaves the installer file in place.</summary>
    public void PreserveForInstallation()
        => Interlocked.Exchange(ref lease, null)?.Dispose();

    public void Dispose()
    {
        // Interlocked.Exchange lets only the first call to Dispose or PreserveForInstallation take
        // the lease. A Dispose after preserving, or a second Dispose, then does nothing.
        if (Interlocked.Exchange(ref lease, null) is not { } stageLease)
            return;
        stageLease.Dispose();
        WindowsUpdateDownloader.RemoveStage(directory, InstallerPath);
    }
}
