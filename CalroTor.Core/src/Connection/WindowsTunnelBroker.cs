/*
 * Runs one elevated tunnel session for one client process. RunAsync checks the command line and
 * the caller's SID, then hands off to RunLeasedSessionAsync. That method takes a machine-wide
 * Global mutex, created with an Administrators and LocalSystem ACL, waits for any leftover tunnel
 * device to clear, and then runs a Session on a dedicated thread. The Session serves a named pipe
 * built from the installation id and token, checks each caller's process and user, and dispatches
 * requests that start, select, verify, enable, query and stop a MihomoEngine. It ends when the
 * client exits, when 45 idle seconds pass, when a Stop succeeds or when the caller's token is
 * cancelled, and then it disposes the engine.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO.Pipes;
using System.Net.NetworkInformation;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security;
using CalroTor.Core.Services;

namespace CalroTor.Core.Connection;

public static class WindowsTunnelBroker
{
    /// <summary>
    /// Returns 2 for any rejected argument or expected failure, and otherwise the session's exit
    /// code. The arguments must be exactly four: the flag, a token in "N" format that is not
    /// Guid.Empty, a positive process id with no sign or whitespace (NumberStyles.None), and the
    /// SID string this process must run as.
    /// </summary>
    public static async Task<int> RunAsync(string installationId, string[] args)
    {
        if (!OperatingSystem.IsWindows() || !MihomoEngine.IsWindowsElevated
            || !BrandConfiguration.IsValidInstallationId(installationId)
            || args is not ["--calrotor-tunnel", var guid, var raw, var expected]
            || !Guid.TryParseExact(guid, "N", out var token) || token == Guid.Empty
            || !int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out var processId)
            || processId <= 0)
            return 2;
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            var sid = identity.User;
            // The elevated identity must match the SID the launcher passed, compared ordinally,
            // because that SID later restricts the pipe and is checked against every caller.
            if (sid is null || !string.Equals(sid.Value, expected, StringComparison.Ordinal)
                || MihomoEngine.GetProtectedRunDirectory(installationId) is not { } directory)
                return 2;
            // GetProcessById throws ArgumentException if the id is not running, and reading
            // SafeHandle opens a real handle now. A client that has already gone therefore ends
            // here with exit code 2, and the later exit watch follows this handle.
            using var client = Process.GetProcessById(processId);
            _ = client.SafeHandle;
            // No ready source and no cancellation are passed, so only the session's own stop
            // conditions end it.
            return await RunLeasedSessionAsync(installationId, directory, sid, token, client, null, CancellationToken.None);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or Win32Exception or InvalidOperationException or ArgumentException or SecurityException)
        {
            return 2;
        }
    }

    /// <summary>
    /// Creates or opens the named mutex and then rereads its descriptor. This matters because
    /// opening an existing object does not apply the supplied security, so the checks below verify
    /// whatever object was actually obtained.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal static Mutex OpenTunnelLease()
    {
        var administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        var system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        var security = new MutexSecurity();
        security.SetOwner(administrators);
        security.SetAccessRuleProtection(true, false);
        security.AddAccessRule(new MutexAccessRule(administrators,
            MutexRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new MutexAccessRule(system,
            MutexRights.FullControl, AccessControlType.Allow));
        var mutex = MutexAcl.Create(false, "Global\\CalroTor.WindowsTunnel.v1", out _, security);
        try
        {
            var actual = new RawSecurityDescriptor(mutex.GetAccessControl().GetSecurityDescriptorBinaryForm(), 0);
            // The owner must be Administrators or LocalSystem, and the DACL must hold exactly two
            // entries.
            if ((actual.Owner != administrators && actual.Owner != system)
                || actual.DiscretionaryAcl is not { Count: 2 } acl)
                throw new CoreException(CoreFailure.UntrustedInstallation);
            var seen = new HashSet<SecurityIdentifier>();
            // Each entry must be a plain allow ACE with exactly the checked access mask, for
            // Administrators or LocalSystem. The HashSet rejects a repeated SID, so there is one
            // entry for each.
            foreach (var ace in acl)
                if (ace is not CommonAce { AceQualifier: AceQualifier.AccessAllowed, IsCallback: false,
                        AccessMask: (int)MutexRights.FullControl } rule
                    || (rule.SecurityIdentifier != administrators && rule.SecurityIdentifier != system)
                    || !seen.Add(rule.SecurityIdentifier))
                    throw new CoreException(CoreFailure.UntrustedInstallation);
            return mutex;
        }
        catch
        {
            // The handle is closed before rethrowing, so a caller never receives a mutex that
            // failed these checks.
            mutex.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Mutex ownership belongs to a thread, so WaitOne and ReleaseMutex must run on the same one.
    /// That is why this uses a LongRunning thread and blocks on the session with GetResult instead
    /// of awaiting it. ready gets null once the pipe listens or gets the failure that stopped
    /// startup. The finally's TunUnavailable only lands if nothing was set first, because
    /// TrySetResult ignores later calls.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal static Task<int> RunLeasedSessionAsync(string installationId, string directory,
        SecurityIdentifier sid, Guid token, Process client,
        TaskCompletionSource<CoreFailure?>? ready, CancellationToken cancellationToken)
    {
        return Task.Factory.StartNew(() =>
        {
            try
            {
                using var mutex = OpenTunnelLease();
                bool acquired;
                // WaitOne(0) never blocks. A mutex left by a process that died while holding it
                // throws AbandonedMutexException but still hands over ownership, so it counts as
                // acquired.
                try { acquired = mutex.WaitOne(0); }
                catch (AbandonedMutexException) { acquired = true; }
                // Another holder means a tunnel session is already running on this machine.
                if (!acquired) throw new CoreException(CoreFailure.TunInUse);
                try
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // This runs while holding the lease, so no other leased session can start
                    // between the check and this session's start.
                    CheckPreviousTunnel(cancellationToken);
                    using var session = new Session(installationId, directory, sid, token, client, cancellationToken);
                    return session.RunAsync(ready).GetAwaiter().GetResult();
                }
                finally { mutex.ReleaseMutex(); }
            }
            catch (CoreException ex)
            {
                // Reports the specific failure before the finally's generic fallback can claim the
                // result.
                ready?.TrySetResult(ex.Failure);
                return 2;
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Cancellation from the caller's token is treated as a normal shutdown.
                return 0;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                or Win32Exception or InvalidOperationException or ArgumentException
                or SecurityException or WaitHandleCannotBeOpenedException)
            {
                return 2;
            }
            finally
            {
                ready?.TrySetResult(CoreFailure.TunUnavailable);
            }
        }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
    }

    /// <summary>
    /// Checks up to six times, 400 ms apart, so about 2 seconds in total, for a tunnel-named
    /// interface that still has routing state. It returns as soon as none is found and throws
    /// TunCleanupRequired after the check with attempt 5. A cancelled token ends the wait early by
    /// throwing.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static void CheckPreviousTunnel(CancellationToken cancellationToken)
    {
        for (var attempt = 0; ; attempt++)
        {
            if (!NetworkInterface.GetAllNetworkInterfaces().Any(network => WindowsTun.IsDeviceName(network.Name)
                    && new WindowsTun(network.Name, null).HasRoutingState()))
                return;
            if (attempt == 5) throw new CoreException(CoreFailure.TunCleanupRequired);
            if (cancellationToken.WaitHandle.WaitOne(400)) cancellationToken.ThrowIfCancellationRequested();
        }
    }

    [SupportedOSPlatform("windows")]
    private sealed class Session : IDisposable
    {
        /// <summary>
        /// The pipe is created with a limit of 13, so that after twelve served connections one more
        /// instance can still sit listening.
        /// </summary>
        private const int MaxConnections = 12;
        private readonly string installationId;
        private readonly string runDirectory;
        private readonly SecurityIdentifier sid;
        private readonly Guid token;
        private readonly Process client;
        private readonly CancellationTokenSource lifetime;
        /// <summary>
        /// Serializes Start, Select, Enable, Status and Stop. Verify and Traffic never take it.
        /// </summary>
        private readonly SemaphoreSlim changes = new(1);
        private readonly SemaphoreSlim connections = new(MaxConnections);
        private MihomoProfile? profile;
        private MihomoEngine? engine;
        private TrafficRates? traffic;
        private Task? telemetry;
        /// <summary>
        /// Set by Stop while holding changes. After that, every operation except another Stop fails
        /// with Stopped.
        /// </summary>
        private bool stopping;
        /// <summary>
        /// Starts at construction, so the idle clock runs from the start of the session. It is
        /// accessed with Interlocked because workers and the watchdog run concurrently.
        /// </summary>
        private long lastActivity = Stopwatch.GetTimestamp();

        public Session(string installationId, string runDirectory, SecurityIdentifier sid,
            Guid token, Process client, CancellationToken stoppingToken)
        {
            this.installationId = installationId;
            this.runDirectory = runDirectory;
            this.sid = sid;
            this.token = token;
            this.client = client;
            // The linked source lets both the caller's token and the internal stop paths cancel
            // the same lifetime.
            lifetime = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
        }

        /// <summary>
        /// Returns 0 on normal shutdown, 2 if the listening pipe failed, and 3 if disposing the
        /// engine threw a CoreException.
        /// </summary>
        internal async Task<int> RunAsync(TaskCompletionSource<CoreFailure?>? ready)
        {
            var name = TunnelWire.PipeName(installationId, token);
            var serving = new List<Task>();
            var clientWatch = WatchClientAsync();
            var watchdog = WatchActivityAsync();
            var exitCode = 0;
            NamedPipeServerStream? accept = null;
            NamedPipeServerStream? current = null;
            try
            {
                try
                {
                    // The first listener exists before ready is signalled, so a starter that sees
                    // null can connect at once.
                    accept = WindowsTunnelServicePipe.Listen(name, sid, connectionLimit: 13);
                    ready?.TrySetResult(null);
                    while (!lifetime.IsCancellationRequested)
                    {
                        // A slot is taken before accepting and released by ServeAsync, which keeps
                        // served connections at or below MaxConnections.
                        await connections.WaitAsync(lifetime.Token);
                        current = accept;
                        await current.WaitForConnectionAsync(lifetime.Token);
                        // A new listener is created right after each connection, so the next
                        // client can connect while this one is being served.
                        accept = WindowsTunnelServicePipe.Listen(name, sid, connectionLimit: 13, replaceExisting: false);
                        // Finished workers are pruned so the list does not grow over a long
                        // session.
                        serving.RemoveAll(static worker => worker.IsCompletedSuccessfully);
                        serving.Add(ServeAsync(current));
                        current = null;
                    }
                }
                catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception) { exitCode = 2; }
            }
            finally
            {
                accept?.Dispose();
                // Cancelling lifetime first makes every worker, both watchers and telemetry
                // finish, so all of them are awaited before the engine is disposed.
                await lifetime.CancelAsync();
                try
                {
                    await Task.WhenAll(serving);
                    await clientWatch;
                    await watchdog;
                    if (telemetry is not null) await telemetry;
                }
                finally
                {
                    // This runs even if awaiting the workers throws.
                    try { await StopAsync(); }
                    catch (CoreException) { exitCode = 3; }
                }
            }
            return exitCode;
        }

        /// <summary>
        /// Ends the session when the launching process exits, or when its exit cannot be observed.
        /// Cancellation of lifetime just returns.
        /// </summary>
        private async Task WatchClientAsync()
        {
            try { await client.WaitForExitAsync(lifetime.Token); }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { return; }
            catch (Exception ex) when (ex is InvalidOperationException or Win32Exception) { }
            await lifetime.CancelAsync();
        }

        /// <summary>
        /// Checks every 4 seconds, so an idle session stops between 45 and about 49 seconds after
        /// its last accepted request.
        /// </summary>
        private async Task WatchActivityAsync()
        {
            try
            {
                using var timer = new PeriodicTimer(TimeSpan.FromSeconds(4));
                while (await timer.WaitForNextTickAsync(lifetime.Token))
                    if (Stopwatch.GetElapsedTime(Interlocked.Read(ref lastActivity)) > TimeSpan.FromSeconds(45))
                    {
                        await lifetime.CancelAsync();
                        return;
                    }
            }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        }

        /// <summary>
        /// Handles one request per connection and caps the whole exchange at 34 seconds. Any listed
        /// exception just drops the connection. The finally frees the pipe and its slot.
        /// </summary>
        private async Task ServeAsync(NamedPipeServerStream pipe)
        {
            try
            {
                using var operation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                operation.CancelAfter(TimeSpan.FromSeconds(34));
                // A connection that fails TunnelWire.IsClient for the launching process is closed
                // without a reply.
                if (!TunnelWire.IsClient(pipe, client)) return;
                var request = await TunnelWire.ReadAsync<TunnelRequest>(pipe, operation.Token, 8 * 1024 * 1024);
                var peer = false;
                // GetCurrent(true) returns null when the thread is not impersonating, which leaves
                // peer false. Otherwise it yields the pipe caller's user, compared here with the
                // session SID.
                pipe.RunAsClient(new PipeStreamImpersonationWorker(() =>
                {
                    using var identity = WindowsIdentity.GetCurrent(true);
                    peer = identity?.User == sid;
                }));
                // A wrong user, a version other than 1 or an undefined operation value all close
                // the connection without a reply.
                if (!peer || request.Version != 1 || !Enum.IsDefined(request.Operation)) return;
                // Only requests that pass these checks reset the idle timer.
                Interlocked.Exchange(ref lastActivity, Stopwatch.GetTimestamp());
                var disconnected = CancelOnDisconnectAsync(pipe, operation);
                try
                {
                    TunnelResponse reply;
                    try
                    {
                        reply = new(1, null, await ExecuteAsync(request, operation.Token));
                    }
                    catch (CoreException error) { reply = new(1, error.Failure, TunnelWire.Value<object?>(null)); }
                    catch (Exception error) when (error is InvalidDataException or JsonException
                        or InvalidOperationException or Win32Exception or IOException or ArgumentException
                        or UnauthorizedAccessException)
                    { reply = new(1, CoreFailure.TunUnavailable, TunnelWire.Value<object?>(null)); }
                    await TunnelWire.WriteAsync(pipe, reply, operation.Token);
                    // A successful Stop ends the session only after its reply is written, so the
                    // client receives the confirmation.
                    if (request.Operation == TunnelOperation.Stop && reply.Failure is null)
                        await lifetime.CancelAsync();
                }
                finally
                {
                    // Cancelling the operation ends the disconnect watcher's pending read, so
                    // awaiting it cannot hang.
                    await operation.CancelAsync();
                    await disconnected;
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException
                or Win32Exception or OperationCanceledException or JsonException or InvalidDataException or SecurityException)
            { }
            finally
            {
                pipe.Dispose();
                connections.Release();
            }
        }

        /// <summary>
        /// Any completed read, whether a byte or end of stream, and any listed error all cancel the
        /// operation. A client that closes the pipe or writes after its request therefore aborts
        /// the operation.
        /// </summary>
        private static async Task CancelOnDisconnectAsync(Stream pipe, CancellationTokenSource operation)
        {
            try { _ = await pipe.ReadAsync(new byte[1], operation.Token); }
            catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException) { }
            await operation.CancelAsync();
        }

        /// <summary>
        /// Verify and Traffic read the current state without taking changes, so they can run
        /// alongside a slow Start or Select.
        /// </summary>
        private async Task<JsonElement> ExecuteAsync(TunnelRequest request, CancellationToken cancellationToken)
        {
            if (request.Operation == TunnelOperation.Verify)
            {
                var name = TunnelWire.ReadValue<string>(request.Value);
                // The profile is read once, so the node check and VerifyAsync see the same profile
                // even if Stop clears the field meanwhile.
                var active = profile;
                if (!TunnelProfile.IsNodeId(name) || active?.Nodes.Any(node => node.Id == name) != true
                    || engine is not { } verifier) throw new CoreException(CoreFailure.TunProfileUnsupported);
                var result = await verifier.VerifyAsync(active, name, cancellationToken);
                return TunnelWire.Value(new TunnelVerification(result.Name, result.Delay));
            }
            if (request.Operation == TunnelOperation.Traffic)
                return TunnelWire.Value(Volatile.Read(ref traffic));
            await changes.WaitAsync(cancellationToken);
            try
            {
                // Stop is still allowed through, so repeating it succeeds.
                if (stopping && request.Operation != TunnelOperation.Stop) throw new CoreException(CoreFailure.Stopped);
                switch (request.Operation)
                {
                    case TunnelOperation.Start:
                        // There is one engine per session, so a second Start fails until Stop
                        // clears it.
                        if (engine is not null) throw new CoreException(CoreFailure.TunInUse);
                        var start = TunnelWire.ReadValue<TunnelStart>(request.Value);
                        // A port of 0 or 70000, for example, throws InvalidDataException here.
                        if (start.Profile is null || !TunnelProfile.IsNodeId(start.Selected)
                            || start.Port is < 1 or > 65535) throw new InvalidDataException();
                        var selection = MihomoProfile.FromTunnel(start.Profile);
                        if (!selection.Nodes.Any(node => node.Id == start.Selected))
                            throw new CoreException(CoreFailure.TunProfileUnsupported);
                        // The engine is stored before StartAsync, so if starting throws, a later
                        // Stop or session shutdown still disposes it.
                        engine = new MihomoEngine(runDirectory, installationId: installationId);
                        var port = await engine.StartAsync(selection, selection.CoreName(start.Selected),
                            RouteMode.Global, start.Port, cancellationToken, enableTun: true);
                        // The profile is set only after the engine has started successfully.
                        profile = selection;
                        return TunnelWire.Value(new TunnelStarted(port,
                            engine.TunnelDevice ?? throw new CoreException(CoreFailure.TunUnavailable)));
                    case TunnelOperation.Select:
                        var select = TunnelWire.ReadValue<TunnelSelection>(request.Value);
                        // Accepts a name matching either the core name or the original name of a
                        // node in the active profile. Having no active profile also gives
                        // NodeUnavailable.
                        if (!TunnelProfile.IsNodeId(select.Name) || profile is not { } active
                            || !active.Nodes.Any(node => active.CoreName(node.Id) == select.Name
                                || active.OriginalName(node.Id) == select.Name))
                            throw new CoreException(CoreFailure.NodeUnavailable);
                        await RequireEngine().SelectAsync(select.Name, select.Reset, cancellationToken);
                        return TunnelWire.Value(true);
                    case TunnelOperation.Enable:
                        await RequireEngine().EnableTunAsync(cancellationToken);
                        // ??= starts the sampler only once, on the first Enable.
                        telemetry ??= SampleTrafficAsync(RequireEngine());
                        return TunnelWire.Value(true);
                    case TunnelOperation.Status:
                        return TunnelWire.Value(await RequireEngine().IsTunActiveAsync(cancellationToken));
                    case TunnelOperation.Stop:
                        // stopping is set before disposing, so requests queued on changes fail
                        // fast.
                        stopping = true;
                        await StopAsync();
                        return TunnelWire.Value(true);
                }
                // Any defined operation not handled above is rejected.
                throw new InvalidDataException();
            }
            finally { changes.Release(); }
        }

        private MihomoEngine RequireEngine() => engine ?? throw new CoreException(CoreFailure.Stopped);

        /// <summary>
        /// Streams rates into traffic while the engine runs. When the stream ends or fails, traffic
        /// is cleared to null and the stream is retried after 500 ms, until lifetime ends or the
        /// engine stops.
        /// </summary>
        private async Task SampleTrafficAsync(MihomoEngine active)
        {
            while (!lifetime.IsCancellationRequested && active.IsRunning)
            {
                try
                {
                    await foreach (var rates in active.TrafficAsync(lifetime.Token))
                        Volatile.Write(ref traffic, rates);
                }
                catch (Exception ex) when (ex is CoreException or IOException or JsonException
                    or OperationCanceledException or ObjectDisposedException or System.Net.Http.HttpRequestException) { }
                Volatile.Write(ref traffic, null);
                try { await Task.Delay(500, lifetime.Token); }
                catch (OperationCanceledException) { return; }
            }
        }

        /// <summary>
        /// With no engine this does nothing, so a Stop followed by session shutdown disposes the
        /// engine only once.
        /// </summary>
        private async Task StopAsync()
        {
            if (engine is { } active)
            {
                await active.DisposeAsync();
                engine = null;
                profile = null;
            }
        }

        /// <summary>
        /// Called by the using in RunLeasedSessionAsync after RunAsync has awaited every worker, so
        /// nothing still waits on these objects.
        /// </summary>
        public void Dispose()
        {
            lifetime.Dispose();
            changes.Dispose();
            connections.Dispose();
        }
    }
}
