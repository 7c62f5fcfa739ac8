/*
 * The connection types that the proxy core, the tunnel client and the tunnel broker share: route
 * modes, nodes, traffic rates, the tunnel operations, failures and the engine contract.
 */
namespace CalroTor.Core.Connection;

public enum RouteMode { Smart, Global }

public sealed record ProxyNode(string Id, string Name, string Region, string Code, int? Latency, IReadOnlyList<string>? Tags)
{
    /// <summary>The two-letter region code NodeRegion finds from the tags, the code and the name.</summary>
    public string? FlagCode => NodeRegion.FindCode(Name, Tags ?? [], Code);
}

public sealed record TrafficRates(long UploadBytesPerSecond, long DownloadBytesPerSecond);

internal enum TunnelOperation { Start, Select, Verify, Enable, Status, Traffic, Stop }

public enum CoreFailure
{
    CoreMissing, CoreStartFailed, CoreUnavailable, NodeUnavailable, Stopped, TunUnavailable, TunAdministratorRequired,
    TunInUse, TunProfileUnsupported, TunCleanupRequired, UntrustedInstallation
}

public sealed class CoreException(CoreFailure failure) : Exception(failure.ToString())
{
    public CoreFailure Failure { get; } = failure;
}

/// <summary>What the app connects through: the proxy core itself or the elevated tunnel helper.</summary>
public interface IConnectionEngine : IAsyncDisposable
{
    bool IsRunning { get; }
    Task<int> StartAsync(MihomoProfile profile, string? initialNode, RouteMode mode, int? requestedPort, CancellationToken cancellationToken, bool prepareTun = false);
    Task<(string Name, int Delay)> VerifyAsync(MihomoProfile profile, string id, CancellationToken cancellationToken);
    Task SelectAsync(string name, bool resetConnections, CancellationToken cancellationToken);
    Task SetModeAsync(RouteMode mode, bool resetConnections, CancellationToken cancellationToken);
    Task EnableTunAsync(CancellationToken cancellationToken);
    Task<bool> IsTunActiveAsync(CancellationToken cancellationToken);
    IAsyncEnumerable<TrafficRates> TrafficAsync(CancellationToken cancellationToken);
}
