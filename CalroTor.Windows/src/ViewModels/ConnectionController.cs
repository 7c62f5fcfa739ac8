/*
 * The main window's connection: it holds the node list of the applied profile, the selected node,
 * the routing mode, latencies and traffic, and raises Changed after each change, possibly from a
 * worker thread. Connecting starts one IConnectionEngine per connection: in Global mode the
 * tunnel client (the TUN route through the elevated helper or its service), otherwise the proxy
 * core itself, with the Windows proxy settings pointed at its local port. The node is verified
 * before the connection counts as made. Disconnecting restores the proxy settings and stops the
 * engine; when either fails the state is Failed until a retry succeeds. Status messages are the
 * English texts that MainWindow.TranslateConnectionMessage knows.
 */
using System.Diagnostics;
using System.IO;
using CalroTor.Core.Connection;
using CalroTor.Core.Platform;

namespace CalroTor.Windows.ViewModels;

/// <summary>
/// Holds at most one engine at a time. session and connecting track the attempt in progress, and
/// every change to public state ends in Changed. launchTunnel and tunnelService are passed only to
/// the Global mode engine.
/// </summary>
internal sealed class ConnectionController(
    string installationId,
    string runDirectory,
    string? corePath,
    Func<TunnelLaunchRequest, Process?> launchTunnel,
    string? tunnelService) : IAsyncDisposable
{
    /// <summary>
    /// Built over runDirectory; its pending-restore flag chooses the Disconnecting message, gates
    /// the restore step in StopAsync and starts RecoverAsync.
    /// </summary>
    private readonly WindowsSystemProxy systemProxy = new(runDirectory);
    private IConnectionEngine? engine;
    private MihomoProfile? profile;
    /// <summary>
    /// Cancels both the current connect attempt and its traffic reader; DisconnectAsync and
    /// DisposeAsync cancel it.
    /// </summary>
    private CancellationTokenSource? session;
    /// <summary>
    /// The last connect task, so that a disconnect during Connecting can wait for the attempt to
    /// finish its own cleanup.
    /// </summary>
    private Task? connecting;
    private string? selectedId;
    /// <summary>
    /// The port given to the last connect, which SetModeAsync reuses when it reconnects.
    /// </summary>
    private int? lastPort;
    /// <summary>
    /// Replaced on every change, never mutated, so a caller holding Latencies keeps a stable
    /// snapshot; a null delay marks a node that failed its test.
    /// </summary>
    private IReadOnlyDictionary<string, int?> latencies = new Dictionary<string, int?>();
    /// <summary>
    /// Replaced rather than mutated as each test finishes, in the same way as latencies.
    /// </summary>
    private IReadOnlySet<string> pendingTests = new HashSet<string>();

    public event EventHandler? Changed;

    public ConnectionState State { get; private set; } = ConnectionState.Disconnected;
    public RouteMode Mode { get; private set; } = RouteMode.Smart;
    public IReadOnlyList<ProxyNode> Nodes { get; private set; } = [];
    /// <summary>
    /// Looked up by id on each read, so it is null when the selected id is not among Nodes.
    /// </summary>
    public ProxyNode? SelectedNode => Nodes.FirstOrDefault(node => node.Id == selectedId);
    public IReadOnlyDictionary<string, int?> Latencies => latencies;
    public TrafficRates? Traffic { get; private set; }
    public DateTimeOffset? ConnectedAt { get; private set; }
    /// <summary>The port the system proxy points at; null in Global Mode, where TUN carries the traffic.</summary>
    public int? LocalProxyPort { get; private set; }
    public string StatusMessage { get; private set; } = "";
    public bool HasError { get; private set; }
    public bool HasPendingSystemProxyRestore => systemProxy.HasPendingRestore;
    public bool IsUpdating { get; private set; }
    public bool IsTesting { get; private set; }
    /// <summary>
    /// Reset to 0 at the start of each latency test and raised by one per finished node.
    /// </summary>
    public int LatencyTestsCompleted { get; private set; }

    public bool IsLatencyTestPending(string id) => pendingTests.Contains(id);

    /// <summary>Connects when disconnected, cancels a connection in progress, and otherwise disconnects.</summary>
    public Task ToggleAsync(int? port) => State switch
    {
        ConnectionState.Disconnected => ConnectAsync(port),
        ConnectionState.Disconnecting => Task.CompletedTask,
        _ => DisconnectAsync()
    };

    public Task ConnectAsync(int? port)
    {
        // Only a Disconnected controller starts; in any other state this returns a completed task
        // and does nothing.
        if (State != ConnectionState.Disconnected) return Task.CompletedTask;
        // Stored so that DisconnectAsync can await an attempt it cancels.
        return connecting = RunConnectAsync(port);
    }

    private async Task RunConnectAsync(int? port)
    {
        // Reports the error without changing State, which stays Disconnected.
        if (profile is not { } active || SelectedNode is not { } node)
        {
            Report("No nodes are available. Refresh the subscription and try again.", true);
            return;
        }
        var cancel = new CancellationTokenSource();
        // Set before the first await so that a disconnect during Connecting can cancel this
        // attempt.
        session = cancel;
        lastPort = port;
        Set(ConnectionState.Connecting, "Preparing connection…");
        try
        {
            var global = Mode == RouteMode.Global;
            // Global mode is the TUN route through the elevated tunnel helper.
            engine = global ? new TunnelClient(installationId, launchTunnel!, tunnelService) : new MihomoEngine(runDirectory, corePath, installationId);
            // StartAsync returns the local port that the engine listens on; the selected node's
            // core name is passed as the node to start with.
            var localPort = await engine.StartAsync(active, active.CoreName(node.Id), Mode, port, cancel.Token, global);
            // The node must pass verification before the connection counts as made; the measured
            // delay is recorded as its latency.
            var (_, delay) = await engine.VerifyAsync(active, node.Id, cancel.Token);
            SetLatency(node.Id, delay);
            // Global mode turns TUN on only after verification; otherwise the Windows proxy
            // settings are pointed at the local port.
            if (global) await engine.EnableTunAsync(cancel.Token);
            else
            {
                try { systemProxy.Apply(localPort); }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Security.SecurityException)
                {
                    // Wrapped so that Describe shows this message, because it passes an
                    // InvalidOperationException message through unchanged.
                    throw new InvalidOperationException("Could not apply the Windows proxy settings.");
                }
            }
            ConnectedAt = DateTimeOffset.UtcNow;
            LocalProxyPort = global ? null : localPort;
            Set(ConnectionState.Connected, "Connected to " + node.Name);
            // Not awaited; it runs until the session token is cancelled or the engine's traffic
            // stream ends.
            _ = ReadTrafficAsync(engine, cancel.Token);
        }
        catch (Exception error)
        {
            // The message is chosen before StopAsync runs, and a cancelled attempt reports
            // "Connection canceled" rather than the exception.
            var message = cancel.IsCancellationRequested ? "Connection canceled" : Describe(error);
            await StopAsync();
            // When StopAsync has already set Failed, its message is kept; otherwise the state
            // returns to Disconnected, flagged as an error unless the attempt was cancelled.
            if (State != ConnectionState.Failed) Set(ConnectionState.Disconnected, message, !cancel.IsCancellationRequested);
        }
    }

    /// <summary>Leaves the state Disconnected when the proxy settings and the engine were both cleaned up, else Failed.</summary>
    public async Task DisconnectAsync()
    {
        // A disconnect during Connecting only cancels the attempt and waits for it; the attempt's
        // own catch block runs StopAsync.
        if (State == ConnectionState.Connecting)
        {
            session?.Cancel();
            if (connecting is { } pending) await pending;
            return;
        }
        // Failed is accepted here so that a cleanup that failed can be retried; Disconnected and
        // Disconnecting are ignored.
        if (State is not (ConnectionState.Connected or ConnectionState.Failed)) return;
        Set(ConnectionState.Disconnecting, HasPendingSystemProxyRestore ? "Restoring system proxy…" : "Disconnecting…");
        session?.Cancel();
        // When StopAsync returns false it has already set Failed with its own message.
        if (await StopAsync()) Set(ConnectionState.Disconnected, "Disconnected");
    }

    /// <summary>Restores the proxy settings, then stops the engine; a failure of either sets Failed with its message.</summary>
    private async Task<bool> StopAsync()
    {
        // Cleared first, so stale traffic and connection details are gone even if the restore or
        // the engine stop fails.
        Traffic = null;
        ConnectedAt = null;
        LocalProxyPort = null;
        try
        {
            // When the restore fails, the engine is left running and assigned, so the next retry
            // restores and then disposes it.
            if (OperatingSystem.IsWindows() && systemProxy.HasPendingRestore) systemProxy.Restore();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Security.SecurityException or InvalidDataException or System.Text.Json.JsonException)
        {
            Set(ConnectionState.Failed, "Could not restore the previous Windows proxy settings. Try again in CalroTor.", true);
            return false;
        }
        if (engine is { } running)
        {
            try { await running.DisposeAsync(); }
            catch (CoreException error)
            {
                Set(ConnectionState.Failed, Describe(error), true);
                return false;
            }
            // Cleared only after a successful dispose, so a failed stop keeps the engine for the
            // next attempt.
            engine = null;
        }
        return true;
    }

    /// <summary>A proxy-settings restore left over from an earlier run is finished before anything else starts.</summary>
    public Task RecoverAsync()
    {
        // Forces Failed because DisconnectAsync acts only on Connected or Failed; this sends the
        // leftover restore through StopAsync.
        if (!HasPendingSystemProxyRestore) return Task.CompletedTask;
        State = ConnectionState.Failed;
        return DisconnectAsync();
    }

    public async Task SelectNodeAsync(string id)
    {
        // An unknown id, or the id already selected, changes nothing.
        if (Nodes.FirstOrDefault(node => node.Id == id) is not { } node || id == selectedId) return;
        // While not connected, only the selection is recorded; it takes effect on the next
        // connect.
        if (State != ConnectionState.Connected || engine is not { } running || profile is not { } active)
        {
            selectedId = id;
            OnChanged();
            return;
        }
        IsUpdating = true;
        Report("Switching nodes…", false);
        try
        {
            // The new node is verified through the running engine and then selected by the name
            // that verification returns; on failure selectedId keeps the old node.
            var (name, delay) = await running.VerifyAsync(active, id, CancellationToken.None);
            SetLatency(id, delay);
            await running.SelectAsync(name, true, CancellationToken.None);
            selectedId = id;
            Report("Switched to " + node.Name, false);
        }
        catch (Exception error) when (error is CoreException or InvalidOperationException)
        {
            Report(Describe(error), true);
        }
        finally
        {
            IsUpdating = false;
            OnChanged();
        }
    }

    /// <summary>A connected switch reconnects in the new mode and, when that fails, reconnects in the previous one.</summary>
    public async Task SetModeAsync(RouteMode mode)
    {
        if (mode == Mode) return;
        if (State != ConnectionState.Connected)
        {
            Mode = mode;
            OnChanged();
            return;
        }
        var previous = Mode;
        IsUpdating = true;
        Report("Switching connection mode…", false);
        try
        {
            await DisconnectAsync();
            // When the disconnect ended in Failed, the mode stays unchanged and no reconnect is
            // tried.
            if (State != ConnectionState.Disconnected) return;
            Mode = mode;
            await ConnectAsync(lastPort);
            if (State == ConnectionState.Connected)
            {
                Report("Connection mode switched", false);
                return;
            }
            // Captured before the next connect overwrites StatusMessage.
            var failure = StatusMessage;
            Mode = previous;
            await ConnectAsync(lastPort);
            Report("Could not switch connection mode. " + failure + " Previous mode restored.", true);
        }
        finally
        {
            IsUpdating = false;
            OnChanged();
        }
    }

    /// <summary>Tests every node through the running engine, or through a proxy core started only for the test.</summary>
    public async Task TestLatencyAsync()
    {
        // Only one test runs at a time; a second call while testing returns at once.
        if (IsTesting) return;
        if (profile is not { } active || active.Nodes.Count == 0)
        {
            Report("No nodes to test. Refresh the subscription and try again.", true);
            return;
        }
        IsTesting = true;
        LatencyTestsCompleted = 0;
        pendingTests = active.Nodes.Select(node => node.Id).ToHashSet();
        Report("Testing node latency…", false);
        var connected = State == ConnectionState.Connected && engine is not null;
        // When not connected, a separate proxy core is used, with its own "test" folder under
        // runDirectory, and it is started only for this test.
        var tester = connected ? engine! : new MihomoEngine(Path.Combine(runDirectory, "test"), corePath, installationId);
        try
        {
            // The temporary core starts in Smart mode with no selected node.
            if (!connected) await tester.StartAsync(active, null, RouteMode.Smart, null, CancellationToken.None);
            foreach (var node in active.Nodes)
            {
                int? delay;
                try { delay = (await tester.VerifyAsync(active, node.Id, CancellationToken.None)).Delay; }
                catch (CoreException error) when (error.Failure == CoreFailure.NodeUnavailable) { delay = null; }
                pendingTests = pendingTests.Where(id => id != node.Id).ToHashSet();
                LatencyTestsCompleted++;
                SetLatency(node.Id, delay);
            }
            // For 5 nodes of which 3 returned a delay, this reports "3 online, 2 timed out".
            var online = active.Nodes.Count(node => latencies.GetValueOrDefault(node.Id) is not null);
            Report($"{online} online, {active.Nodes.Count - online} timed out", false);
        }
        catch (Exception error) when (error is CoreException or InvalidOperationException)
        {
            Report("Could not complete the latency test. " + Describe(error), true);
        }
        finally
        {
            // Only the temporary core is disposed; a running connection engine is left alone.
            if (!connected) await tester.DisposeAsync();
            pendingTests = new HashSet<string>();
            IsTesting = false;
            OnChanged();
        }
    }

    /// <summary>Applies a new profile, or none, while disconnected; the selection stays on the same node id when it still exists.</summary>
    public Task SetProfileAsync(MihomoProfile? value, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A new profile is ignored unless disconnected; the cancellation check comes first, so a
        // cancelled call throws even then.
        if (State != ConnectionState.Disconnected) return Task.CompletedTask;
        profile = value;
        Nodes = value?.Nodes ?? [];
        // Old latencies are dropped because they belonged to the previous node list.
        latencies = new Dictionary<string, int?>();
        // The selection keeps its id when that id still exists; otherwise it moves to the first
        // node, or to null when there are no nodes.
        if (SelectedNode is null) selectedId = Nodes.FirstOrDefault()?.Id;
        OnChanged();
        return Task.CompletedTask;
    }

    /// <summary>Adds the panel's tags, keyed by node name, to the nodes of the profile that is still applied.</summary>
    public Task ApplyNodeTags(IReadOnlyDictionary<string, IReadOnlyList<string>> tags, MihomoProfile source)
    {
        // Tags computed for a profile that has since been replaced are dropped, and the check
        // compares by reference.
        if (!ReferenceEquals(profile, source)) return Task.CompletedTask;
        // Nodes whose name has no entry in tags keep their existing tags.
        Nodes = Nodes.Select(node => tags.TryGetValue(node.Name, out var value) ? node with { Tags = value } : node).ToArray();
        OnChanged();
        return Task.CompletedTask;
    }

    private async Task ReadTrafficAsync(IConnectionEngine running, CancellationToken cancellationToken)
    {
        try
        {
            // Each update replaces Traffic and raises Changed.
            await foreach (var rates in running.TrafficAsync(cancellationToken))
            {
                Traffic = rates;
                OnChanged();
            }
        }
        catch (Exception) when (cancellationToken.IsCancellationRequested) { return; }
        catch (CoreException) { }
        // Disconnects only when this engine is still the current one and still connected, which
        // means it stopped without a disconnect being requested.
        if (!cancellationToken.IsCancellationRequested && ReferenceEquals(engine, running) && State == ConnectionState.Connected)
        {
            await DisconnectAsync();
            Report(Mode == RouteMode.Global ? "The Windows tunnel stopped. Reconnect to continue." : "The proxy service stopped. Reconnect to continue.", true);
        }
    }

    /// <summary>
    /// InvalidOperationException messages are shown as they are; any other exception type gets the
    /// generic start failure text.
    /// </summary>
    private static string Describe(Exception error) => error switch
    {
        CoreException { Failure: var failure } => failure switch
        {
            CoreFailure.CoreMissing => "The proxy component is unavailable. Reinstall the app.",
            CoreFailure.CoreStartFailed => "Could not start the proxy service.",
            CoreFailure.NodeUnavailable => "The selected node did not pass the connectivity check.",
            CoreFailure.Stopped => "The proxy service stopped. Reconnect to continue.",
            CoreFailure.TunUnavailable => "Could not start the Windows tunnel. Check the network adapter and try again.",
            CoreFailure.TunAdministratorRequired => "Global tunnel mode requires Windows administrator permission.",
            CoreFailure.TunInUse => "Another CalroTor session is already using the Windows tunnel.",
            CoreFailure.TunProfileUnsupported => "The selected node cannot be used in Windows Global mode.",
            CoreFailure.TunCleanupRequired => "Windows tunnel routes could not be removed. Try disconnecting again.",
            CoreFailure.UntrustedInstallation => "Install CalroTor before running its proxy component with administrator permission.",
            _ => "The proxy service is not responding. Try again later."
        },
        TunnelApprovalCanceledException => "Administrator approval was canceled.",
        InvalidOperationException { Message: var message } => message,
        _ => "Could not start the proxy service."
    };

    private void SetLatency(string id, int? delay)
    {
        // Copy on write: a new dictionary with the one entry set, so earlier snapshots stay
        // unchanged.
        latencies = new Dictionary<string, int?>(latencies) { [id] = delay };
        OnChanged();
    }

    private void Set(ConnectionState state, string message, bool error = false)
    {
        State = state;
        Report(message, error);
    }

    /// <summary>
    /// Updates only the message and error flag; State is left as it is.
    /// </summary>
    private void Report(string message, bool error)
    {
        StatusMessage = message;
        HasError = error;
        OnChanged();
    }

    /// <summary>
    /// Handlers run synchronously on the thread that made the change.
    /// </summary>
    private void OnChanged() => Changed?.Invoke(this, EventArgs.Empty);

    public async ValueTask DisposeAsync()
    {
        // Cancels any attempt, then disconnects when not Disconnected; otherwise it disposes an
        // engine that is still assigned.
        session?.Cancel();
        if (State != ConnectionState.Disconnected) await DisconnectAsync();
        else if (engine is { } running) await running.DisposeAsync();
    }
}
