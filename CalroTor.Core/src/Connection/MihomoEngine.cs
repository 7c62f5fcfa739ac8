/*
 * Runs the Mihomo proxy core. StartAsync writes the configuration that MihomoProfile generates
 * into the run directory, starts the core executable on it and waits for its controller, which
 * listens on loopback behind a per-start secret. Selection, mode, delay tests, the tunnel switch
 * and traffic all go through that controller. The core's path is a setting: the corePath argument,
 * else the CALROTOR_CORE environment variable, else core/mihomo beside the application, as the
 * installed layout places it beside the app and the tunnel broker.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using CalroTor.Core.Services;

namespace CalroTor.Core.Connection;

/// <summary>
/// Each instance runs at most one core process. StartAsync launches it and sets the controller
/// address and the bearer secret. Every other call goes through SendAsync to that controller.
/// DisposeAsync kills the process and releases the HTTP client.
/// </summary>
public sealed class MihomoEngine(string runDirectory, string? corePath = null, string? installationId = null) : IConnectionEngine
{
    /// <summary>
    /// This one client is shared by every controller call. StartAsync puts the bearer secret on its
    /// default headers, so the client serves only the core of this engine.
    /// </summary>
    private readonly HttpClient http = ServiceHttp.CreateClient(TimeSpan.FromSeconds(5), useProxy: false);
    /// <summary>
    /// StartAsync sets this and only DisposeAsync clears it. While it is non-null, a further
    /// StartAsync is refused.
    /// </summary>
    private Process? process;
    /// <summary>
    /// This stays null until StartAsync has written the configuration, and SendAsync treats null as
    /// Stopped.
    /// </summary>
    private Uri? controller;

    /// <summary>
    /// The platform is checked first, so IsAdministrator, which uses Windows-only types, is called
    /// only on Windows.
    /// </summary>
    public static bool IsWindowsElevated => OperatingSystem.IsWindows() && IsAdministrator();

    public string? TunnelDevice { get; private set; }

    public bool IsRunning => process is { HasExited: false };

    /// <summary>
    /// The path is resolved once, when the engine is built, so a later change to the variable does
    /// not affect this instance. The .exe suffix is added only on Windows.
    /// </summary>
    public string CorePath { get; } = corePath ?? Environment.GetEnvironmentVariable("CALROTOR_CORE")
        ?? Path.Combine(AppContext.BaseDirectory, "core", OperatingSystem.IsWindows() ? "mihomo.exe" : "mihomo");

    [SupportedOSPlatform("windows")]
    private static bool IsAdministrator()
    {
        // The identity is disposed after the role check. GetCurrent reflects the current thread,
        // so an impersonating thread is judged as the user it impersonates.
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>A folder under the machine's program data that only administrators write, or null when it cannot be made.</summary>
    public static string? GetProtectedRunDirectory(string installationId)
    {
        try
        {
            // CreateDirectory succeeds when the folder already exists, so every call returns the
            // same folder. Only IO and access failures become null; any other exception
            // propagates.
            var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), installationId, "tunnel");
            Directory.CreateDirectory(directory);
            return directory;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// The order matters: the configuration, controller address and secret are all in place before
    /// the core starts. The method returns only after the controller answers and the optional first
    /// node is selected. It returns the proxy port, which is either the requested port or a free
    /// loopback port.
    /// </summary>
    public async Task<int> StartAsync(MihomoProfile profile, string? initialNode, RouteMode mode, int? requestedPort,
        CancellationToken cancellationToken, bool enableTun = false)
    {
        // Any earlier start leaves process set, even a start that failed or a core that has since
        // exited. A new start therefore needs a fresh engine.
        if (process is not null) throw new CoreException(CoreFailure.CoreStartFailed);
        if (!File.Exists(CorePath)) throw new CoreException(CoreFailure.CoreMissing);
        // FreePort binds to port 0 and returns the port the system picked. The listener is closed
        // again before the core binds that port.
        var port = requestedPort ?? FreePort();
        var controllerPort = FreePort();
        // Sixteen random bytes give a new 32-character upper-case hex secret on every start,
        // shared by the configuration and the bearer header.
        var secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        // When a tunnel is wanted, this is a fresh name: the prefix plus eight lower-case hex
        // digits. A null name goes into the configuration and makes EnableTunAsync fail with
        // TunUnavailable.
        TunnelDevice = enableTun ? WindowsTun.NewDeviceName() : null;
        Directory.CreateDirectory(runDirectory);
        var configuration = Path.Combine(runDirectory, "config.yaml");
        // This overwrites any config.yaml left by an earlier run in the same directory.
        await File.WriteAllTextAsync(configuration, profile.Configuration(port, controllerPort, secret, mode, TunnelDevice), cancellationToken);
        controller = new Uri($"http://127.0.0.1:{controllerPort}/");
        // The secret is set on the shared client, so every later request carries it, including the
        // readiness poll below.
        http.DefaultRequestHeaders.Authorization = new("Bearer", secret);
        var start = new ProcessStartInfo(CorePath) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = runDirectory };
        // Each argument is added separately, so a run directory containing spaces reaches the core
        // as one argument without quoting.
        foreach (var argument in new[] { "-d", runDirectory, "-f", configuration }) start.ArgumentList.Add(argument);
        try { process = Process.Start(start) ?? throw new CoreException(CoreFailure.CoreStartFailed); }
        catch (System.ComponentModel.Win32Exception) { throw new CoreException(CoreFailure.CoreStartFailed); }
        // The controller gets ten seconds to answer before the start counts as failed.
        var ready = Stopwatch.StartNew();
        // A core that exits fails the start, and so does running out of wait time. With 100 ms
        // between polls, that allows roughly a hundred attempts. Connection refusals while the
        // core is still binding are swallowed. Cancellation during the delay propagates.
        while (true)
        {
            if (!IsRunning) throw new CoreException(CoreFailure.CoreStartFailed);
            try
            {
                using var response = await http.GetAsync(new Uri(controller, "version"), cancellationToken);
                if (response.IsSuccessStatusCode) break;
            }
            catch (HttpRequestException) { }
            if (ready.Elapsed > TimeSpan.FromSeconds(10)) throw new CoreException(CoreFailure.CoreStartFailed);
            await Task.Delay(100, cancellationToken);
        }
        // Selection happens only after the controller answers. A refused node throws
        // NodeUnavailable while the core keeps running.
        if (initialNode is not null) await SelectAsync(initialNode, false, cancellationToken);
        return port;
    }

    public async Task SelectAsync(string name, bool resetConnections, CancellationToken cancellationToken)
    {
        // This switches the GLOBAL group to the named node, and a non-success answer means
        // NodeUnavailable. When resetConnections is true, the core's open connections are also
        // deleted.
        await SendAsync(HttpMethod.Put, "proxies/GLOBAL", new { name }, CoreFailure.NodeUnavailable, cancellationToken);
        if (resetConnections) await SendAsync(HttpMethod.Delete, "connections", null, CoreFailure.CoreUnavailable, cancellationToken);
    }

    public async Task SetModeAsync(RouteMode mode, bool resetConnections, CancellationToken cancellationToken)
    {
        // Smart maps to the core's rule mode and Global maps to global.
        await SendAsync(HttpMethod.Patch, "configs", new { mode = mode == RouteMode.Global ? "global" : "rule" }, CoreFailure.CoreUnavailable, cancellationToken);
        if (resetConnections) await SendAsync(HttpMethod.Delete, "connections", null, CoreFailure.CoreUnavailable, cancellationToken);
    }

    /// <summary>Asks the core for the node's delay; a node that does not answer gives NodeUnavailable.</summary>
    public async Task<(string Name, int Delay)> VerifyAsync(MihomoProfile profile, string id, CancellationToken cancellationToken)
    {
        // The delay test asks the core to reach a fixed URL within 5000 ms. The node name is
        // escaped as a path segment and the URL as a query value.
        var name = profile.CoreName(id);
        using var response = await SendAsync(HttpMethod.Get,
            $"proxies/{Uri.EscapeDataString(name)}/delay?timeout=5000&url={Uri.EscapeDataString("https://www.gstatic.com/generate_204")}",
            null, CoreFailure.NodeUnavailable, cancellationToken);
        // If a success body has no numeric delay property, GetProperty or GetInt32 throws instead
        // of returning a value.
        using var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
        return (name, body.RootElement.GetProperty("delay").GetInt32());
    }

    public async Task EnableTunAsync(CancellationToken cancellationToken)
    {
        // This needs a start that reserved a device name, and a Windows host. The patch then turns
        // the tunnel on, and any refusal by the core becomes TunUnavailable.
        if (TunnelDevice is null || !OperatingSystem.IsWindows()) throw new CoreException(CoreFailure.TunUnavailable);
        await SendAsync(HttpMethod.Patch, "configs", new { tun = new { enable = true } }, CoreFailure.TunUnavailable, cancellationToken);
    }

    public async Task<bool> IsTunActiveAsync(CancellationToken cancellationToken)
    {
        // A stopped core counts as inactive instead of throwing Stopped.
        if (!IsRunning) return false;
        using var response = await SendAsync(HttpMethod.Get, "configs", null, CoreFailure.CoreUnavailable, cancellationToken);
        using var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
        // Only a JSON true in tun.enable counts. A missing section, a string "true" or false all
        // give false.
        return body.RootElement.TryGetProperty("tun", out var tun) && tun.TryGetProperty("enable", out var enable) && enable.ValueKind == JsonValueKind.True;
    }

    /// <summary>The core writes one JSON line a second with the bytes sent and received in it.</summary>
    public async IAsyncEnumerable<TrafficRates> TrafficAsync([System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // ResponseHeadersRead returns as soon as the headers arrive, so the endless stream can be
        // read line by line. The response and the reader stay open until the caller stops
        // enumerating.
        using var response = await SendAsync(HttpMethod.Get, "traffic", null, CoreFailure.CoreUnavailable, cancellationToken, HttpCompletionOption.ResponseHeadersRead);
        using var reader = new StreamReader(await response.Content.ReadAsStreamAsync(cancellationToken));
        while (await reader.ReadLineAsync(cancellationToken) is { } line)
        {
            // Blank lines between samples are skipped. A line that is not the expected JSON throws
            // from Parse or GetProperty.
            if (line.Length == 0) continue;
            using var sample = JsonDocument.Parse(line);
            yield return new TrafficRates(sample.RootElement.GetProperty("up").GetInt64(), sample.RootElement.GetProperty("down").GetInt64());
        }
    }

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, object? body, CoreFailure failure,
        CancellationToken cancellationToken, HttpCompletionOption completion = HttpCompletionOption.ResponseContentRead)
    {
        // Before the first start, or after the core has exited, every call fails as Stopped
        // without touching the network.
        if (controller is null || !IsRunning) throw new CoreException(CoreFailure.Stopped);
        using var request = new HttpRequestMessage(method, new Uri(controller, path)) { Content = body is null ? null : JsonContent.Create(body) };
        HttpResponseMessage response;
        // Network failures become CoreUnavailable. Cancellations and timeouts are not
        // HttpRequestException, so they pass through unchanged.
        try { response = await http.SendAsync(request, completion, cancellationToken); }
        catch (HttpRequestException) { throw new CoreException(CoreFailure.CoreUnavailable); }
        // A success response belongs to the caller, who disposes it. Any other status is disposed
        // here and reported as the failure the caller chose.
        if (response.IsSuccessStatusCode) return response;
        response.Dispose();
        throw new CoreException(failure);
    }

    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public async ValueTask DisposeAsync()
    {
        // Exchange hands the process to only one caller, so a second dispose skips the kill and
        // the wait.
        if (Interlocked.Exchange(ref process, null) is { } current)
        {
            // The whole process tree is killed. An InvalidOperationException from a process that
            // exited between the check and the kill is ignored.
            try { if (!current.HasExited) current.Kill(entireProcessTree: true); }
            catch (InvalidOperationException) { }
            await current.WaitForExitAsync();
            current.Dispose();
        }
        // The client is disposed on every call, so this engine can send no more requests
        // afterwards.
        TunnelDevice = null;
        http.Dispose();
    }
}
