/*
 * Describes a finished installer download: a failure exception that carries its error kind, a
 * progress value, and a handle that keeps the staged installer file open. The lease is released
 * once. PreserveForInstallation keeps the file, while Dispose also passes the directory and path
 * to WindowsUpdateDownloader.RemoveStage.
 */
namespace CalroTor.Core.Services;

public enum WindowsUpdateDownloadError { InvalidInstaller, MissingChecksum, HashMismatch, WrongSize, Storage, TooLarge, Network }

public sealed class WindowsUpdateDownloadException(WindowsUpdateDownloadError kind, string? message = null, Exception? innerException = null) : Exception(message, innerException)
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

/// <summary>A published Windows installer: its version, where it is, its SHA-256 and, when known, its size.</summary>
public sealed record WindowsRelease(string Version, string Url, string Sha256, long? Size = null);

/// <summary>
/// Downloads a release's installer as update.exe into a fresh stage folder
/// (CalroTor-WindowsUpdate-&lt;32 hex digits&gt;) under the temporary directory, where the installer looks,
/// through the connected route's local proxy port, directly, or through the system proxy. The
/// file is checked against the release's size and SHA-256 and then held open as the lease.
/// </summary>
public static class WindowsUpdateDownloader
{
    private const long SizeLimit = 512L * 1024 * 1024;

    public static async Task<WindowsUpdateDownload> DownloadAsync(WindowsRelease release, IProgress<WindowsUpdateDownloadProgress>? progress,
        CancellationToken cancellationToken, int? localProxyPort = null, bool direct = false, string installationId = "CalroTor")
    {
        if (string.IsNullOrWhiteSpace(release.Sha256) || release.Sha256.Length != 64)
            throw new WindowsUpdateDownloadException(WindowsUpdateDownloadError.MissingChecksum);
        if (ConfigurationUrls.Https(release.Url, null, false) is not { } url || Path.GetFileName(url.AbsolutePath) is not { Length: > 4 } fileName
            || !fileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            throw new WindowsUpdateDownloadException(WindowsUpdateDownloadError.InvalidInstaller);
        var directory = Path.Combine(Path.GetTempPath(), "CalroTor-WindowsUpdate-" + Guid.NewGuid().ToString("N"));
        var path = Path.Combine(directory, "update.exe");
        using var http = ServiceHttp.CreateClient(TimeSpan.FromSeconds(15), !direct,
            localProxyPort is { } port ? new System.Net.WebProxy($"http://127.0.0.1:{port}") : null);
        FileStream? lease = null;
        try
        {
            using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentLength;
            if (total > SizeLimit || release.Size > SizeLimit)
                throw new WindowsUpdateDownloadException(WindowsUpdateDownloadError.TooLarge);
            Directory.CreateDirectory(directory);
            lease = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read);
            await using (var body = await response.Content.ReadAsStreamAsync(cancellationToken))
            {
                var buffer = new byte[81920];
                long received = 0;
                int read;
                while ((read = await body.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    received += read;
                    if (received > SizeLimit)
                        throw new WindowsUpdateDownloadException(WindowsUpdateDownloadError.TooLarge);
                    await lease.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    progress?.Report(new(received, total));
                }
            }
            await lease.FlushAsync(cancellationToken);
            if (release.Size is { } size && lease.Length != size)
                throw new WindowsUpdateDownloadException(WindowsUpdateDownloadError.WrongSize);
            lease.Position = 0;
            var hash = Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(lease, cancellationToken));
            if (!hash.Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new WindowsUpdateDownloadException(WindowsUpdateDownloadError.HashMismatch);
            return new WindowsUpdateDownload(directory, lease, fileName, hash.ToLowerInvariant());
        }
        catch (Exception error)
        {
            lease?.Dispose();
            RemoveStage(directory, path);
            throw error switch
            {
                WindowsUpdateDownloadException or OperationCanceledException => error,
                HttpRequestException => new WindowsUpdateDownloadException(WindowsUpdateDownloadError.Network, error.Message, error),
                IOException or UnauthorizedAccessException => new WindowsUpdateDownloadException(WindowsUpdateDownloadError.Storage, error.Message, error),
                _ => error,
            };
        }
    }

    /// <summary>Deletes the staged installer and its folder; a file still in use stays behind.</summary>
    internal static void RemoveStage(string directory, string installerPath)
    {
        try
        {
            File.Delete(installerPath);
            Directory.Delete(directory);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
        }
    }
}
