/*
 * Launches a hidden Windows PowerShell helper that installs a staged update once this process
 * exits. StartAsync validates the installer path and request values, embeds them as JSON with a
 * gzip-compressed script in an encoded command, then polls for four named events the helper
 * creates under a per-attempt name. When the helper signals readiness, the Commit, Armed and Abort
 * events pass to a Handoff. The caller calls Commit and then exits, since the helper runs setup
 * only after Commit and the parent's exit; disposing an uncommitted Handoff signals Abort instead.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Windows;

namespace CalroTor.Windows.Platform;

/// <summary>
/// Verifies a configured desktop update package, then replaces a flat or branded app while the current
/// process is allowed to exit.
/// </summary>
internal static class WindowsUpdateInstaller
{
    /// <summary>
    /// Sent to the helper, which compares it case-sensitively with the Comments field of the
    /// installer's version resource and rejects any installer whose value differs.
    /// </summary>
    internal const string DesktopUpdateComment = "CalroTor Desktop Update v1";
    /// <summary>
    /// The staged installer must have exactly this file name; StartAsync compares it
    /// case-insensitively and the helper case-sensitively.
    /// </summary>
    private const string StageFileName = "update.exe";
    /// <summary>
    /// -EncodedCommand must be followed by base64 of UTF-16LE text, which BuildBootstrap returns;
    /// the other switches keep the helper from loading profiles, prompting or showing a window.
    /// </summary>
    private const string PowerShellOptions =
        "-NoLogo -NoProfile -NonInteractive -WindowStyle Hidden -EncodedCommand ";
    /// <summary>
    /// Upper bound for StartAsync's polling, counted from just before the helper starts, so it
    /// includes the helper's own validation and its SHA-256 hashing of an installer of up to 256
    /// MiB.
    /// </summary>
    private static readonly TimeSpan ReadinessTimeout = TimeSpan.FromSeconds(12);

    /// <summary>
    /// Owns the helper's Commit, Armed and Abort events after StartAsync returns. Commit moves the
    /// helper on to waiting for this process to exit, while Abort, or Dispose without a successful
    /// Commit, makes it exit with no install and no message.
    /// </summary>
    internal sealed class Handoff : IDisposable
    {
        /// <summary>
        /// Set by Commit; the helper waits on it for up to 120 seconds after readiness and exits
        /// quietly if it is not signaled by then.
        /// </summary>
        private readonly EventWaitHandle commit;
        /// <summary>
        /// Set by the helper once it has seen Commit, confirming that it is now waiting for this
        /// process to exit.
        /// </summary>
        private readonly EventWaitHandle armed;
        /// <summary>
        /// Checked first by the helper both before and after Commit, so once set it wins over a
        /// Commit or parent exit signaled at the same time.
        /// </summary>
        private readonly EventWaitHandle abort;
        /// <summary>
        /// Becomes true only after the helper confirms Armed, and from then on stops Dispose from
        /// signaling Abort.
        /// </summary>
        private bool committed;
        private bool disposed;

        public Handoff(EventWaitHandle commit, EventWaitHandle armed, EventWaitHandle abort)
        {
            this.commit = commit;
            this.armed = armed;
            this.abort = abort;
        }

        /// <summary>
        /// Signals Commit and waits up to two seconds for Armed. If Armed does not arrive, it
        /// throws and leaves committed false, so a later Dispose signals Abort and the helper exits
        /// without installing. After success the helper allows 60 seconds for this process to exit
        /// before reporting that the app did not finish closing.
        /// </summary>
        public void Commit()
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (!commit.Set() || !armed.WaitOne(TimeSpan.FromSeconds(2)))
            {
                throw new InvalidOperationException();
            }
            committed = true;
        }

        /// <summary>
        /// Does nothing after Dispose, when the event handles are closed; otherwise it can be
        /// called repeatedly, as the helper creates Abort as a manual-reset event.
        /// </summary>
        public void Abort()
        {
            if (!disposed) abort.Set();
        }

        /// <summary>
        /// Signals Abort before closing the handles when Commit never succeeded, so the helper
        /// exits instead of waiting out its 120-second window; a second call returns at once.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            if (!committed) Abort();
            disposed = true;
            abort.Dispose();
            commit.Dispose();
            armed.Dispose();
        }
    }

    /// <summary>
    /// Validates the request and starts the helper, returning a Handoff only after the helper has
    /// created its four events and finished its own checks and hashing. Rejected input and an
    /// unready helper both surface as InvalidOperationException, and in those cases any events
    /// already opened get Abort and are closed.
    /// </summary>
    public static async Task<Handoff> StartAsync(
        string installerPath, string sha256, string installedExecutable,
        string installationId, string expectedVersion, bool english)
    {
        if (DesktopProcessPermissions.Failure is not null) throw new InvalidOperationException();

        // Full paths make the text comparisons below meaningful, as relative or dotted forms of
        // the same file would otherwise not match.
        installerPath = Path.GetFullPath(installerPath);
        installedExecutable = Path.GetFullPath(installedExecutable);
        // The name of the installer's parent folder, which must be the per-update stage folder.
        string? stageName = Path.GetFileName(Path.GetDirectoryName(installerPath));
        const string stagePrefix = "CalroTor-WindowsUpdate-";
        if (stageName is null ||
            !stageName.StartsWith(stagePrefix, StringComparison.Ordinal) ||
            !Guid.TryParseExact(stageName[stagePrefix.Length..], "N", out _) ||
            !string.Equals(
                installerPath,
                Path.Combine(Path.GetTempPath(), stageName, StageFileName),
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException();
        }
        // Requires a registered installation and that installedExecutable is the path
        // MainWindow.GetUpdateExecutable returns. The hash must be 64 hex digits of either case,
        // and the ID and version patterns are the ones the helper applies again; the helper
        // additionally refuses reserved device names such as CON or COM1 as the ID.
        if (UserInstallation.GetRegisteredLocation() is not { } location ||
            !string.Equals(installedExecutable, MainWindow.GetUpdateExecutable(), StringComparison.OrdinalIgnoreCase) ||
            sha256.Length != 64 || !sha256.All(Uri.IsHexDigit) ||
            !Regex.IsMatch(installationId, @"\A[A-Za-z0-9_-]{1,64}\z", RegexOptions.CultureInvariant) ||
            !Regex.IsMatch(expectedVersion, @"\A[0-9A-Za-z.+-]{1,64}\z", RegexOptions.CultureInvariant))
        {
            throw new InvalidOperationException();
        }

        using Process parent = Process.GetCurrentProcess();
        using WindowsIdentity identity = WindowsIdentity.GetCurrent();
        // The user SID is passed so the helper exits if it finds itself running under another
        // account or elevated as an administrator.
        if (identity.User is not { } user) throw new InvalidOperationException();
        // The branded file name is passed for the helper to validate; an installed executable
        // named either this or <installationId>.exe is accepted there.
        string executableName = UserInstallation.BrandedExecutableName(App.Brand) ?? throw new InvalidOperationException();
        // The Local\ prefix places the events in this session's namespace, and a fresh GUID per
        // call keeps an earlier helper's events from being mistaken for this one's. The N format
        // yields the 32 lowercase hex digits the helper's pattern requires.
        string eventBase = $"Local\\{installationId}.Update.{Guid.NewGuid():N}";
        // Property names become the JSON keys the script reads as $p.<name>, so renaming one
        // breaks the helper. processId and creationTime, a UTC FILETIME, let the helper open this
        // process and compare its creation time from GetProcessTimes, so a reused process ID fails
        // the check instead of being waited on.
        var request = new
        {
            installerPath,
            sha256,
            installedExecutable,
            flatInstallation = location.IsFlat,
            brandedExecutable = executableName,
            installationId,
            expectedVersion,
            english,
            desktopUpdateComment = DesktopUpdateComment,
            eventBase,
            userSid = user.Value,
            processId = parent.Id,
            creationTime = parent.StartTime.ToUniversalTime().ToFileTimeUtc()
        };
        // Base64 contains no quote characters, so the payload can sit inside the bootstrap's
        // single-quoted PowerShell literal without escaping.
        string payload = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(request));
        string command = PowerShellOptions + BuildBootstrap(payload);
        // Windows PowerShell is started by its absolute path under the System folder, which also
        // serves as the working directory.
        string systemDirectory = Environment.GetFolderPath(Environment.SpecialFolder.System);
        // Keeps the command within the 32,767-character Windows command-line limit with room for
        // the executable path; an empty or relative System folder path is refused.
        if (!Path.IsPathFullyQualified(systemDirectory) || command.Length > 30_000) throw new InvalidOperationException();
        // UseShellExecute false with CreateNoWindow starts powershell.exe directly without a
        // console window, which together with -WindowStyle Hidden keeps the helper invisible.
        var start = new ProcessStartInfo(
            Path.Combine(systemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe"), command)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = systemDirectory
        };

        // Declared outside the try so the finally block can release whatever was opened before a
        // failure.
        Process? helper = null;
        EventWaitHandle? ready = null, commit = null, armed = null, abort = null;
        try
        {
            // Started before Process.Start so the 12-second budget also covers the helper's
            // startup.
            var readyTimer = Stopwatch.StartNew();
            helper = Process.Start(start) ?? throw new InvalidOperationException();
            while (readyTimer.Elapsed < ReadinessTimeout)
            {
                // ??= keeps each handle once opened, so later passes only retry the missing ones.
                // The helper creates its events in the order Ready, Commit, Armed, Abort, so a
                // pass can find only some of them.
                abort ??= EventWaitHandle.TryOpenExisting(eventBase + ".Abort", out EventWaitHandle? openedAbort)
                    ? openedAbort : null;
                commit ??= EventWaitHandle.TryOpenExisting(eventBase + ".Commit", out EventWaitHandle? openedCommit)
                    ? openedCommit : null;
                armed ??= EventWaitHandle.TryOpenExisting(eventBase + ".Armed", out EventWaitHandle? openedArmed)
                    ? openedArmed : null;
                ready ??= EventWaitHandle.TryOpenExisting(eventBase + ".Ready", out EventWaitHandle? openedReady)
                    ? openedReady : null;
                // Existence alone is not enough: Ready is signaled only after the helper has
                // verified the installation, hash and installer type, and WaitOne(0) checks it
                // without blocking.
                if (abort is not null && commit is not null && armed is not null && ready?.WaitOne(0) == true)
                {
                    // Clearing the locals transfers ownership to the Handoff, so the finally block
                    // neither signals Abort nor closes these three; Ready is not needed afterward
                    // and is closed there.
                    Handoff handoff = new(commit, armed, abort);
                    abort = null;
                    commit = null;
                    armed = null;
                    return handoff;
                }
                // A helper that exits before readiness has rejected the request or failed, so
                // waiting out the timeout would gain nothing.
                if (helper?.HasExited == true) break;
                // Polls every 50 ms; ConfigureAwait(false) lets the remaining polls continue off
                // the caller's synchronization context.
                await Task.Delay(50).ConfigureAwait(false);
            }
            throw new InvalidOperationException("The update installation helper did not become ready.");
        }
        finally
        {
            // Reached on timeout, early helper exit or an exception: setting Abort makes a helper
            // still waiting for Commit exit quietly. On success these locals are null and nothing
            // is signaled. Disposing the Process object only releases this handle and leaves the
            // helper running.
            abort?.Set();
            abort?.Dispose();
            commit?.Dispose();
            armed?.Dispose();
            ready?.Dispose();
            helper?.Dispose();
        }
    }

    /// <summary>
    /// Builds the -EncodedCommand argument: a short script that holds the payload in $data, unpacks
    /// the gzip-compressed InstallerScript and runs it as a script block, which reads $data from
    /// the enclosing scope. Compressing the script shortens the command that StartAsync limits to
    /// 30,000 characters.
    /// </summary>
    private static string BuildBootstrap(string payload)
    {
        using MemoryStream compressed = new();
        // leaveOpen keeps the MemoryStream readable after the GZipStream is disposed, and that
        // dispose must come before ToArray, since it writes the final compressed block and
        // trailer.
        using (GZipStream gzip = new(compressed, CompressionLevel.Fastest, leaveOpen: true))
        {
            gzip.Write(Encoding.UTF8.GetBytes(InstallerScript));
        }
        string scriptBase64 = Convert.ToBase64String(compressed.ToArray());
        string script =
            "$data = '" + payload + "'\n" +
            "$source = [IO.MemoryStream]::new([Convert]::FromBase64String('" + scriptBase64 + "'))\n" +
            "$decoder = [IO.Compression.GZipStream]::new($source, [IO.Compression.CompressionMode]::Decompress)\n" +
            "$reader = [IO.StreamReader]::new($decoder, [Text.Encoding]::UTF8)\n" +
            "try { $script = $reader.ReadToEnd() } finally { $reader.Dispose() }\n" +
            "& ([ScriptBlock]::Create($script))";
        // -EncodedCommand expects UTF-16LE, which Encoding.Unicode produces.
        return Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
    }

    /// <summary>
    /// Runs in the helper with $data set by the bootstrap. It exits with code 1, before creating
    /// any event, if it runs under another user or elevated, or if a payload value has the wrong
    /// type or format. It then verifies the parent process, locks the install root and each folder
    /// on the stage path, checks registry and brand records, hashes the installer and sets Ready.
    /// Once Commit is followed by the parent's exit or a 60-second timeout, any failure shows a
    /// message box chosen by $failure, which setup exit codes 20-25, 71-75, 81-89 and 171-179 set
    /// directly.
    /// </summary>
    private const string InstallerScript = @"$ErrorActionPreference = 'Stop'
$p = ConvertFrom-Json -InputObject ([Text.Encoding]::UTF8.GetString([Convert]::FromBase64String($data)))
$abort = $commit = $armed = $ready = $parent = $installer = $setup = $null
$lockedDirectories = [Collections.Generic.List[IDisposable]]::new()
$cleanup = $approved = $incomplete = $false
$stageLock = -1
$failure = 0

function CanonicalPath([string] $path) {
    if ($path -notmatch '\A(?:[A-Za-z]:\\|\\\\(?![?.]\\)[^\\/:]+\\[^\\/:]+\\)[^:]+\z' -or
        [IO.Path]::GetFullPath($path) -cne $path) { throw 'path' }
    $path
}

function LockDirectories([string] $path) {
    $parts = [Collections.Generic.Stack[string]]::new()
    for ($dir = [IO.DirectoryInfo]::new($path); $null -ne $dir.Parent; $dir = $dir.Parent) {
        $parts.Push($dir.FullName)
    }
    foreach ($part in $parts) { $lockedDirectories.Add([CalroTorUpdateNative]::Lock($part, $true)) }
}

function ReadText([string] $path) {
    $file = [IO.FileStream]::new([CalroTorUpdateNative]::Lock($path, $false), [IO.FileAccess]::Read)
    try {
        if ($file.Length -gt 65536) { throw 'metadata' }
        $reader = [IO.StreamReader]::new($file, [Text.Encoding]::UTF8)
        try { $reader.ReadToEnd() } finally { $reader.Dispose() }
    } finally { $file.Dispose() }
}

function GetInstalledDirectory([string] $root) {
    $view = if ([Environment]::Is64BitOperatingSystem) { [Microsoft.Win32.RegistryView]::Registry64 }
        else { [Microsoft.Win32.RegistryView]::Registry32 }
    $user = [Microsoft.Win32.RegistryKey]::OpenBaseKey([Microsoft.Win32.RegistryHive]::CurrentUser, $view)
    try {
        $state = $user.OpenSubKey('Software\' + $p.installationId + '\Setup')
        if ($null -eq $state) { throw 'installation' }
        try {
            $registered = $state.GetValue('UserClientRoot', $null, [Microsoft.Win32.RegistryValueOptions]::DoNotExpandEnvironmentNames)
            $protocol = $state.GetValue('DesktopUpdateProtocol')
            $layout = $state.GetValue('DesktopLayout')
            if ($registered -isnot [string] -or $registered -ine $root -or
                $protocol -isnot [int] -or $protocol -ne 1 -or
                ($null -ne $layout -and ($layout -isnot [int] -or $layout -ne 2))) { throw 'installation' }
        } finally { $state.Dispose() }
    } finally { $user.Dispose() }
    if ((ReadText ([IO.Path]::Combine($root, '.calrotor-user-install'))) -cne $p.installationId) { throw 'brand' }
    if ($layout -eq 2) { $root } else { [IO.Path]::Combine($root, 'app') }
}

function TestExecutableName([string] $name) {
    if ($name -cnotmatch '\A[\p{L}\p{Nd}][\p{L}\p{M}\p{Nd} ._-]{0,63}\.exe\z' -or
        $name -match '\A(?:CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9]) *\.' -or
        $name.Substring(0, $name.Length - 4).TrimEnd([char[]] ' .') -cne $name.Substring(0, $name.Length - 4)) {
        throw 'executable name'
    }
}

function GetUpdatedExecutableName([string] $app) {
    $record = ReadText ([IO.Path]::Combine($app, '.calrotor-install-generation'))
    $generation = [Guid]::Empty
    $name = $p.installationId + '.exe'
    if ([Guid]::TryParse($record, [ref] $generation)) {
        # Previous installers wrote only the generation GUID and put the version in the loose config.
        $metadata = ConvertFrom-Json -InputObject (ReadText ([IO.Path]::Combine($app, 'config.json')))
    } else {
        $metadata = ConvertFrom-Json -InputObject $record
        if ($metadata.generation -isnot [string] -or
            -not [Guid]::TryParse($metadata.generation, [ref] $generation)) { throw 'installation generation' }
        if ($metadata.PSObject.Properties['executable']) {
            if ($metadata.executable -isnot [string]) { throw 'executable name' }
            $name = $metadata.executable
            TestExecutableName $name
        }
    }
    if ($metadata.installationId -isnot [string] -or $metadata.installationId -cne $p.installationId -or
        $metadata.version -isnot [string] -or $metadata.version -cne $p.expectedVersion) { throw 'version' }
    $name
}

try {
    $identity = [Security.Principal.WindowsIdentity]::GetCurrent()
    try {
        $principal = [Security.Principal.WindowsPrincipal]::new($identity)
        if ($identity.User.Value -cne $p.userSid -or
            $principal.IsInRole([Security.Principal.WindowsBuiltInRole]::Administrator)) { exit 1 }
    } finally { $identity.Dispose() }
    if ($p.installationId -cnotmatch '\A[A-Za-z0-9_-]{1,64}\z' -or
        $p.installationId -match '\A(?:CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])\z' -or
        $p.eventBase -cnotmatch ('\ALocal\\' + [Regex]::Escape($p.installationId) + '\.Update\.[0-9a-f]{32}\z') -or
        $p.sha256 -notmatch '\A[0-9a-f]{64}\z' -or $p.expectedVersion -cnotmatch '\A[0-9A-Za-z.+-]{1,64}\z' -or
        $p.flatInstallation -isnot [bool] -or
        $p.brandedExecutable -isnot [string] -or
        $p.desktopUpdateComment -isnot [string] -or
        ($p.processId -isnot [int] -and $p.processId -isnot [long]) -or $p.processId -le 0 -or
        $p.creationTime -isnot [long] -or $p.english -isnot [bool]) { exit 1 }

    $ready = [Threading.EventWaitHandle]::new($false, 'ManualReset', $p.eventBase + '.Ready')
    $commit = [Threading.EventWaitHandle]::new($false, 'ManualReset', $p.eventBase + '.Commit')
    $armed = [Threading.EventWaitHandle]::new($false, 'ManualReset', $p.eventBase + '.Armed')
    $abort = [Threading.EventWaitHandle]::new($false, 'ManualReset', $p.eventBase + '.Abort')

    Add-Type -TypeDefinition @'
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

public static class CalroTorUpdateNative {
    [DllImport(""kernel32.dll"", SetLastError = true)]
    private static extern SafeWaitHandle OpenProcess(uint access, bool inherit, int processId);
    [DllImport(""kernel32.dll"", SetLastError = true)]
    private static extern bool GetProcessTimes(SafeWaitHandle process, out long created, out long exited, out long kernel, out long user);
    [DllImport(""kernel32.dll"", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string path, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);
    [DllImport(""kernel32.dll"", SetLastError = true)]
    private static extern bool GetFileInformationByHandleEx(SafeFileHandle file, int kind, out AttributeTag info, uint size);
    [DllImport(""user32.dll"", CharSet = CharSet.Unicode)]
    public static extern int MessageBox(IntPtr parent, string text, string title, uint type);

    [StructLayout(LayoutKind.Sequential)]
    private struct AttributeTag { public uint Attributes; public uint Tag; }

    public static System.Threading.WaitHandle Parent(int processId, long creationTime) {
        var handle = OpenProcess(0x101000, false, processId); // SYNCHRONIZE | PROCESS_QUERY_LIMITED_INFORMATION
        long created, exited, kernel, user;
        if (handle.IsInvalid || !GetProcessTimes(handle, out created, out exited, out kernel, out user) || created != creationTime) {
            handle.Dispose();
            throw new InvalidOperationException(""parent"");
        }
        return new ProcessWaitHandle(handle);
    }

    private sealed class ProcessWaitHandle : System.Threading.WaitHandle {
        internal ProcessWaitHandle(SafeWaitHandle handle) { SafeWaitHandle = handle; }
    }

    public static SafeFileHandle Lock(string path, bool directory) {
        // Open the object itself and prevent rename/deletion until this handle closes.
        var handle = CreateFile(path, directory ? 0x80u : 0x80000000u, directory ? 3u : 1u,
            IntPtr.Zero, 3, 0x02200000, IntPtr.Zero);
        AttributeTag info;
        if (handle.IsInvalid || !GetFileInformationByHandleEx(handle, 9, out info, 8) ||
            (info.Attributes & 0x400) != 0 || ((info.Attributes & 0x10) != 0) != directory) {
            handle.Dispose();
            throw new IOException(""file"");
        }
        return handle;
    }
}
'@

    $parent = [CalroTorUpdateNative]::Parent($p.processId, $p.creationTime)
    $exe = CanonicalPath $p.installedExecutable
    $app = [IO.Path]::GetDirectoryName($exe)
    $root = if ($p.flatInstallation) { $app } else { [IO.Path]::GetDirectoryName($app) }
    $lockedDirectories.Add([CalroTorUpdateNative]::Lock($root, $true))
    TestExecutableName $p.brandedExecutable
    $installedName = [IO.Path]::GetFileName($exe)
    if ((GetInstalledDirectory $root) -ine $app -or
        ($installedName -ine $p.brandedExecutable -and $installedName -ine ($p.installationId + '.exe'))) { throw 'installation' }

    $installerPath = CanonicalPath $p.installerPath
    $stage = [IO.Path]::GetDirectoryName($installerPath)
    $stageParent = [IO.Path]::GetTempPath().TrimEnd('\')
    if ([IO.Path]::GetFileName($stage) -cnotmatch '\ACalroTor-WindowsUpdate-[0-9a-f]{32}\z' -or
        [IO.Path]::GetDirectoryName($stage) -ine $stageParent -or
        [IO.Path]::GetFileName($installerPath) -cne 'update.exe') { throw 'staging' }
    LockDirectories $stage
    $stageLock = $lockedDirectories.Count - 1
    $installer = [IO.FileStream]::new([CalroTorUpdateNative]::Lock($installerPath, $false), [IO.FileAccess]::Read)
    $cleanup = $true
    if ($installer.Length -le 0 -or $installer.Length -gt 268435456) { throw 'size' }
    $sha = [Security.Cryptography.SHA256]::Create()
    try { $digest = [BitConverter]::ToString($sha.ComputeHash($installer)).Replace('-', '') }
    finally { $sha.Dispose() }
    if ($digest -ine $p.sha256) { throw 'verification' }
    if ([Diagnostics.FileVersionInfo]::GetVersionInfo($installerPath).Comments -cne $p.desktopUpdateComment) {
        throw 'installer type'
    }

    [void] $ready.Set()
    if ([Threading.WaitHandle]::WaitAny([Threading.WaitHandle[]] @($abort, $parent, $commit), 120000) -ne 2) { exit 0 }
    [void] $armed.Set()
    $shutdown = [Threading.WaitHandle]::WaitAny([Threading.WaitHandle[]] @($abort, $parent), 60000)
    if ($shutdown -eq 0) { exit 0 }
    $approved = $true
    if ($shutdown -ne 1) { $failure = 1; throw 'shutdown' }

    if ((GetInstalledDirectory $root) -ine $app) { throw 'installation location changed' }
    $start = [Diagnostics.ProcessStartInfo]::new($installerPath, '/S /USERUPDATE=1 /VERSIONRECORD=3')
    $start.UseShellExecute = $false
    $start.WorkingDirectory = [Environment]::SystemDirectory
    $setup = [Diagnostics.Process]::Start($start)
    if ($null -eq $setup) { throw 'setup' }
    $incomplete = $true
    # Allow the runtime bootstrap (up to 16 minutes) and the desktop readiness check to finish.
    if (-not $setup.WaitForExit(1200000)) { $failure = 3; throw 'timeout' }
    $incomplete = $false
    if ($setup.ExitCode -ne 0) {
        if ($setup.ExitCode -in (20..25 + 71..75 + 81..89 + 171..179)) { $failure = $setup.ExitCode }
        throw 'setup'
    }

    $app = GetInstalledDirectory $root
    if ($app -ine $root) { $lockedDirectories.Add([CalroTorUpdateNative]::Lock($app, $true)) }
    $updatedExecutable = [IO.Path]::Combine($app, (GetUpdatedExecutableName $app))
    $updatedLease = [CalroTorUpdateNative]::Lock($updatedExecutable, $false)
    try {
        $restart = [Diagnostics.ProcessStartInfo]::new($updatedExecutable)
        $restart.UseShellExecute = $false
        $restart.WorkingDirectory = $app
        $newProcess = [Diagnostics.Process]::Start($restart)
        if ($null -eq $newProcess) { throw 'restart' }
        $newProcess.Dispose()
    } finally { $updatedLease.Dispose() }
} catch {
    if ($failure -eq 0) { $failure = 4 }
} finally {
    if ($null -ne $setup) { $setup.Dispose() }
    if ($null -ne $installer) { $installer.Dispose() }
    for ($i = $lockedDirectories.Count - 1; $i -ge 0; $i--) {
        if ($cleanup -and -not $incomplete -and $i -eq $stageLock) {
            try { [IO.File]::Delete($installerPath) } catch { }
            $lockedDirectories[$i].Dispose()
            try { [IO.Directory]::Delete($stage, $false) } catch { }
        } else { $lockedDirectories[$i].Dispose() }
    }
    foreach ($handle in @($parent, $ready, $commit, $armed, $abort)) { if ($null -ne $handle) { $handle.Dispose() } }
}

if ($approved -and $failure -ne 0) {
    $title = if ($p.english) { 'App update' } else { '应用更新' }
    $message = switch ($failure) {
        1 { if ($p.english) { 'The app did not finish closing. Close it and try the update again.' } else { '应用尚未完全退出。请退出应用后重试更新。' } }
        3 { if ($p.english) { 'Setup is taking longer than expected. Wait for it to finish before opening the app.' } else { '安装尚未完成。请等待安装程序结束后再打开应用。' } }
        21 { if ($p.english) { 'Restart Windows, then run the downloaded installer to finish setup.' } else { '请重启 Windows，然后从官网下载安装包完成更新。' } }
        22 { if ($p.english) { 'Could not download .NET Desktop Runtime 10. Check your internet connection and try again.' } else { '无法下载 .NET Desktop Runtime 10。请检查网络连接后重试。' } }
        23 { if ($p.english) { 'Could not verify the .NET Desktop Runtime 10 installer. Download the latest app installer and try again.' } else { '无法验证 .NET Desktop Runtime 10 安装文件。请下载最新的客户端安装包后重试。' } }
        { $_ -eq 20 -or $_ -eq 24 -or $_ -eq 25 } {
            if ($p.english) { 'Could not install .NET Desktop Runtime 10. Run the official app installer, or install the matching runtime from Microsoft first.' }
            else { '未能安装 .NET Desktop Runtime 10。请运行官网安装包，或先从 Microsoft 安装对应架构的运行库。' }
        }
        81 { if ($p.english) { 'Free up space on the installation drive and try again.' } else { '安装盘可用空间不足。请清理磁盘后重试。' }; break }
        82 { if ($p.english) { 'Check write access to the installation folder and try again.' } else { '安装目录不可写。请检查目录权限后重试。' }; break }
        83 { if ($p.english) { 'Close any programs using the app files and try again.' } else { '安装文件正在使用。请关闭占用文件的程序后重试。' }; break }
        { $_ -ge 71 } {
            if ($p.english) { ""The update failed (code $failure). Run the official installer again to repair the app."" }
            else { ""更新未完成（错误码 $failure）。请重新运行官网安装包进行修复。"" }
        }
        default { if ($p.english) { 'The update could not finish. Check the installation or download the installer from the official site.' } else { '未能完成更新。请检查安装，或从官网下载安装程序。' } }
    }
    [void] [CalroTorUpdateNative]::MessageBox([IntPtr]::Zero, $message, $title, 0x10010)
}";
}
