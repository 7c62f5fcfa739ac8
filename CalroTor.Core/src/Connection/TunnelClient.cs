/*
 * Runs a privileged tunnel helper. The helper is either a session opened on an installed service
 * or a broker process created by the injected launch delegate. StartAsync accepts only a
 * prepared-TUN, global-mode start with an initial node. It builds a per-start pipe name from the
 * installation id and a new GUID, then sends Start, whose reply names the device and port. Every
 * later operation goes through AskAsync, which opens a new pipe connection for each request,
 * checks the server's identity, and maps transport failures to CoreException. DisposeAsync sends
 * Stop, waits for a launched broker to exit, and, when the tunnel was enabled, may poll the
 * WindowsTun device for leftover routing state.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text.Json;

namespace CalroTor.Core.Connection;

/// <summary>
/// A non-null serviceImage selects service mode; otherwise the broker is created through launch,
/// and a null launch makes that path fail with TunAdministratorRequired.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class TunnelClient(
    string installationId,
    Func<TunnelLaunchRequest, Process>? launch,
    string? serviceImage) : IConnectionEngine, IAsyncDisposable
{
    private readonly string installationId = installationId;
    private readonly Func<TunnelLaunchRequest, Process>? launch = launch;
    private readonly string? serviceImage = serviceImage;
    private Process? launcher;
    /// <summary>
    /// Set during StartAsync and never cleared, so any later StartAsync on the same instance
    /// throws; AskAsync refuses to run while it is null.
    /// </summary>
    private string? pipeName;
    /// <summary>
    /// Expected broker executable path, derived from the launcher's folder; in broker mode AskAsync
    /// checks the pipe server against it.
    /// </summary>
    private string? brokerImage;
    private WindowsTun? device;
    /// <summary>
    /// Set before the Enable request is sent, so a failed Enable still leaves it true and disposal
    /// still checks routes.
    /// </summary>
    private bool established;
    private bool serviceSession;

    /// <summary>
    /// In broker mode the launched process must still be alive; in service mode this is the
    /// serviceSession flag, which only DisposeAsync clears.
    /// </summary>
    public bool IsRunning => serviceImage is null ? launcher is { HasExited: false } : serviceSession;

    public async Task<int> StartAsync(
        MihomoProfile profile,
        string? initialNode,
        RouteMode mode,
        int? requestedPort,
        CancellationToken cancellationToken,
        bool prepareTun = false)
    {
        // Each failed precondition, including a second start, gives TunUnavailable.
        if (!prepareTun || mode != RouteMode.Global || initialNode is null || pipeName is not null)
        {
            throw new CoreException(CoreFailure.TunUnavailable);
        }

        var projected = profile.ForTunnel();
        // The initial node is matched by the CoreName of each projected node's Id, and the
        // projected Id, not the name, goes into TunnelStart.
        string? selected = projected.Nodes.FirstOrDefault(node => profile.CoreName(node.Id) == initialNode)?.Id;
        if (selected is null)
        {
            throw new CoreException(CoreFailure.TunProfileUnsupported);
        }

        using var identity = WindowsIdentity.GetCurrent();
        // A token without a user SID fails here, although only the broker path uses the SID.
        var sid = identity.User?.Value ?? throw new CoreException(CoreFailure.TunUnavailable);
        cancellationToken.ThrowIfCancellationRequested();
        var token = Guid.NewGuid();
        // The same token is passed to the service or to the broker launch request.
        pipeName = TunnelWire.PipeName(installationId, token);
        if (serviceImage is not null)
        {
            await RequestServiceSessionAsync(token, serviceImage, cancellationToken);
        }
        else
        {
            await StartElevatedBrokerAsync(token, sid);
        }

        // Start gets 16 seconds instead of AskAsync's 5-second default.
        var start = await AskAsync<TunnelStarted, TunnelStart>(
            TunnelOperation.Start,
            new TunnelStart(projected, selected, requestedPort),
            cancellationToken,
            TimeSpan.FromSeconds(16));
        // The port must lie in 1..65535, so a reply with 0 or 70000 is rejected along with an
        // invalid device name.
        if (start is null || !WindowsTun.IsDeviceName(start.Device) || start.Port is < 1 or > 65535)
        {
            throw new CoreException(CoreFailure.TunUnavailable);
        }

        device = new WindowsTun(start.Device);
        return start.Port;
    }

    private async Task StartElevatedBrokerAsync(Guid token, string sid)
    {
        if (launch is null)
        {
            throw new CoreException(CoreFailure.TunAdministratorRequired);
        }

        try
        {
            // The launch runs on the thread pool and receives the token, this process's id and the
            // user SID.
            launcher = await Task.Run(() => launch(new TunnelLaunchRequest(token, Environment.ProcessId, sid)));
        }
        catch (Win32Exception error) when (error.NativeErrorCode == 1223)
        {
            // Native error 1223 becomes a distinct exception type; the other listed launch
            // failures become TunUnavailable.
            throw new TunnelApprovalCanceledException();
        }
        catch (Exception error) when (error is Win32Exception or IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            throw new CoreException(CoreFailure.TunUnavailable);
        }

        if (launcher is null)
        {
            throw new CoreException(CoreFailure.TunUnavailable);
        }

        // The launcher must sit in a fully qualified folder named exactly elevation, and the
        // broker is expected one level up: a launcher at C:\App\elevation\x.exe with id Foo gives
        // C:\App\Foo.Tunnel.exe.
        var launcherFolder = Path.GetDirectoryName(launcher.StartInfo.FileName);
        if (launcherFolder is null ||
            !Path.IsPathFullyQualified(launcherFolder) ||
            Path.GetFileName(launcherFolder) != "elevation" ||
            Path.GetDirectoryName(launcherFolder) is not { } trustedFolder)
        {
            throw new CoreException(CoreFailure.UntrustedInstallation);
        }

        brokerImage = Path.Combine(trustedFolder, installationId + ".Tunnel.exe");
    }

    private async Task RequestServiceSessionAsync(Guid token, string image, CancellationToken cancellationToken)
    {
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The whole handshake shares one 10-second limit, linked to the caller's token.
        cancellation.CancelAfter(TimeSpan.FromSeconds(10));
        try
        {
            await TunnelWire.EnsureServiceAsync(installationId, cancellation.Token);
            // The fixed, installation-scoped start pipe is used here, not the per-session pipe
            // name.
            using var pipe = OpenPipe(installationId + ".Tunnel.Start.v1");
            await pipe.ConnectAsync(cancellation.Token);
            if (!TunnelWire.IsService(pipe, installationId, image))
            {
                throw new CoreException(CoreFailure.UntrustedInstallation);
            }

            // The request carries version 1 and the session token; the reply is read with a 1024
            // limit, far below AskAsync's.
            await TunnelWire.WriteAsync(pipe, new TunnelServiceStart(1, token), cancellation.Token);
            var response = await TunnelWire.ReadAsync<TunnelResponse>(pipe, cancellation.Token, 1024);
            // A wrong version or a failure value outside the enum becomes TunUnavailable; a
            // defined failure is rethrown below as reported.
            if (response.Version != 1 || (response.Failure is { } failure && !Enum.IsDefined(failure)))
            {
                throw new CoreException(CoreFailure.TunUnavailable);
            }

            if (response.Failure is { } reported)
            {
                throw new CoreException(reported);
            }

            // Success requires the JSON value to be literally true.
            if (response.Value.ValueKind != JsonValueKind.True)
            {
                throw new CoreException(CoreFailure.TunUnavailable);
            }

            serviceSession = true;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Only the internal timeout is mapped here; the caller's own cancellation propagates
            // unchanged.
            throw new CoreException(CoreFailure.TunUnavailable);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException or JsonException or Win32Exception)
        {
            throw new CoreException(CoreFailure.TunUnavailable);
        }
    }

    public async Task<(string Name, int Delay)> VerifyAsync(MihomoProfile profile, string id, CancellationToken cancellationToken)
    {
        // Verification gets 32 seconds, and the reply's Name and Delay are returned as a tuple.
        var verified = await AskAsync<TunnelVerification, string>(
            TunnelOperation.Verify,
            id,
            cancellationToken,
            TimeSpan.FromSeconds(32));
        return (verified.Name, verified.Delay);
    }

    public async Task SelectAsync(string name, bool resetConnections, CancellationToken cancellationToken)
    {
        // The reply is discarded; a rejected selection shows up only as a thrown CoreException.
        _ = await AskAsync<bool, TunnelSelection>(
            TunnelOperation.Select,
            new TunnelSelection(name, resetConnections),
            cancellationToken);
    }

    public Task SetModeAsync(RouteMode mode, bool resetConnections, CancellationToken cancellationToken)
    {
        // The tunnel routes globally, so Global is a no-op and any other mode fails without
        // contacting the helper.
        return mode == RouteMode.Global
            ? Task.CompletedTask
            : Task.FromException(new CoreException(CoreFailure.TunUnavailable));
    }

    public async Task EnableTunAsync(CancellationToken cancellationToken)
    {
        established = true;
        _ = await AskAsync<bool, bool>(
            TunnelOperation.Enable,
            true,
            cancellationToken,
            TimeSpan.FromSeconds(32));
        // The result is ignored; an exception from the check still reaches the caller.
        _ = device?.HasRoutingState();
    }

    public async Task<bool> IsTunActiveAsync(CancellationToken cancellationToken)
    {
        // While the helper is not running, false is returned without touching the pipe.
        bool running = IsRunning;
        if (running)
        {
            running = await AskAsync<bool, bool>(TunnelOperation.Status, true, cancellationToken);
        }

        return running;
    }

    private async Task<T> AskAsync<T, TRequest>(
        TunnelOperation operation,
        TRequest request,
        CancellationToken cancellationToken,
        TimeSpan? timeout = null)
    {
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Each call has its own limit, linked to the caller's token and defaulting to 5 seconds.
        limit.CancelAfter(timeout ?? TimeSpan.FromSeconds(5));
        try
        {
            // Needs a finished StartAsync setup: a pipe name and, in broker mode, the derived
            // broker image.
            if (pipeName is null || (serviceImage is null && brokerImage is null))
            {
                throw new CoreException(CoreFailure.TunUnavailable);
            }

            using var pipe = OpenPipe(pipeName);
            // Connection is tried in 500 ms attempts and each timeout is swallowed; the loop ends
            // once connected, when the limit cancels, or when the helper stops running, which
            // leaves the pipe unconnected for the check below.
            while (IsRunning && !pipe.IsConnected)
            {
                try
                {
                    await pipe.ConnectAsync(500, limit.Token);
                }
                catch (TimeoutException)
                {
                }
            }

            // In service mode the server is checked against installationId and serviceImage;
            // otherwise it is checked against brokerImage.
            if (!pipe.IsConnected || (serviceImage is not null
                ? !TunnelWire.IsService(pipe, installationId, serviceImage)
                : !TunnelWire.IsServer(pipe, brokerImage!)))
            {
                throw new CoreException(CoreFailure.TunUnavailable);
            }

            await TunnelWire.WriteAsync(
                pipe,
                new TunnelRequest(1, operation, TunnelWire.Value(request)),
                limit.Token);
            // Replies may be as large as 8 * 1024 * 1024 = 8388608 under this limit.
            var response = await TunnelWire.ReadAsync<TunnelResponse>(pipe, limit.Token, 8 * 1024 * 1024);
            if (response.Version != 1 || (response.Failure is { } failure && !Enum.IsDefined(failure)))
            {
                throw new CoreException(CoreFailure.TunUnavailable);
            }

            if (response.Failure is { } reported)
            {
                throw new CoreException(reported);
            }

            // A JSON null yields default(T), which is false for bool and null for reference types
            // such as TrafficRates.
            return response.Value.ValueKind == JsonValueKind.Null
                ? default!
                : TunnelWire.ReadValue<T>(response.Value);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Internal timeouts and transport or parse errors surface as TunUnavailable, while the
            // caller's cancellation is rethrown.
            throw new CoreException(CoreFailure.TunUnavailable);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException or JsonException)
        {
            throw new CoreException(CoreFailure.TunUnavailable);
        }
    }

    private static NamedPipeClientStream OpenPipe(string name)
    {
        // The client connects locally with Identification impersonation, so the server can
        // identify the client but not impersonate it; the handle is not inheritable.
        return new NamedPipeClientStream(
            ".",
            name,
            PipeAccessRights.ReadData | PipeAccessRights.WriteData | PipeAccessRights.ReadAttributes | PipeAccessRights.Synchronize,
            PipeOptions.Asynchronous,
            TokenImpersonationLevel.Identification,
            HandleInheritability.None);
    }

    public async ValueTask DisposeAsync()
    {
        if (serviceImage is not null)
        {
            if (!serviceSession)
            {
                // No session was opened, so there is nothing to stop.
                return;
            }

            try
            {
                _ = await AskAsync<bool, bool>(
                    TunnelOperation.Stop,
                    true,
                    CancellationToken.None,
                    TimeSpan.FromSeconds(15));
            }
            catch (CoreException)
            {
            }

            // Stop failures are ignored in service mode. If routes remain after an enabled tunnel,
            // the throw leaves serviceSession set, so a later dispose repeats the attempt.
            if (established && !await WaitForRoutesToClearAsync())
            {
                throw new CoreException(CoreFailure.TunCleanupRequired);
            }

            serviceSession = false;
            established = false;
            return;
        }

        if (launcher is not { } current)
        {
            return;
        }

        // Stop is sent only to a live broker whose image was derived.
        if (IsRunning && brokerImage is not null)
        {
            try
            {
                _ = await AskAsync<bool, bool>(
                    TunnelOperation.Stop,
                    true,
                    CancellationToken.None,
                    TimeSpan.FromSeconds(15));
                // A successful Stop clears established, which skips the route check below.
                established = false;
            }
            catch (CoreException) when (!IsRunning)
            {
            }
            catch (CoreException)
            {
                throw new CoreException(CoreFailure.TunCleanupRequired);
            }
        }

        // The broker gets 5 seconds to exit; on timeout the launcher field is kept and cleanup is
        // reported as required.
        using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        try
        {
            await current.WaitForExitAsync(limit.Token);
        }
        catch (OperationCanceledException)
        {
            throw new CoreException(CoreFailure.TunCleanupRequired);
        }

        // Routes are polled only after an enabled tunnel without a successful Stop, and only when
        // the broker exited with a nonzero code.
        if (established && current.ExitCode != 0 && !await WaitForRoutesToClearAsync())
        {
            throw new CoreException(CoreFailure.TunCleanupRequired);
        }

        // The launcher is cleared only after every check passes.
        launcher = null;
        current.Dispose();
    }

    private async Task<bool> WaitForRoutesToClearAsync()
    {
        if (device is null)
        {
            // Without a device, nothing can be checked, and that counts as not cleared.
            return false;
        }

        var started = System.Diagnostics.Stopwatch.StartNew();
        // The check runs every 100 ms for at most 5 seconds, about 50 tries. A Win32 or
        // InvalidOperation error from a try counts as state still present.
        while (started.Elapsed < TimeSpan.FromSeconds(5))
        {
            try
            {
                if (!device.HasRoutingState())
                {
                    return true;
                }
            }
            catch (Exception error) when (error is Win32Exception or InvalidOperationException)
            {
            }

            await Task.Delay(100);
        }

        return false;
    }

    public async IAsyncEnumerable<TrafficRates> TrafficAsync([System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        while (IsRunning)
        {
            // The delay comes before each request, so the first sample arrives after about a
            // second. Cancellation during the delay throws, and AskAsync failures end the
            // enumeration with an exception.
            await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
            var rates = await AskAsync<TrafficRates, bool>(TunnelOperation.Traffic, true, cancellationToken);
            // Null replies are skipped instead of yielded.
            if (rates is not null)
            {
                yield return rates;
            }
        }
    }
}

/// <summary>
/// Raised when the launch delegate fails with native error 1223, kept separate from CoreException.
/// </summary>
internal sealed class TunnelApprovalCanceledException : Exception;
