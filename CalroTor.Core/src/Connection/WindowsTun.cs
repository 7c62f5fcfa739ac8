/*
 * Names and inspects the tunnel device that the proxy core creates. A device name is the product
 * prefix and eight hex digits; routing state is any address or gateway still on that interface.
 */
using System.Net.NetworkInformation;

namespace CalroTor.Core.Connection;

internal sealed class WindowsTun(string device, NetworkInterface? network = null)
{
    internal const string DevicePrefix = "CalroTor-";

    /// <summary>Both halves of each address family, so the tunnel wins over a default route.</summary>
    internal static readonly string[] RoutePrefixes = { "0.0.0.0/1", "128.0.0.0/1", "::/1", "8000::/1" };

    public string Device { get; } = device;

    internal static bool IsDeviceName(string? name) => name is { Length: 17 } && name.StartsWith(DevicePrefix, StringComparison.Ordinal)
        && name[DevicePrefix.Length..].All(char.IsAsciiHexDigitLower);

    internal static string NewDeviceName() => DevicePrefix + Guid.NewGuid().ToString("N")[..8];

    internal bool HasRoutingState()
    {
        var current = network ?? NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(item => item.Name == Device);
        if (current is null) return false;
        var properties = current.GetIPProperties();
        return properties.UnicastAddresses.Count > 0 || properties.GatewayAddresses.Count > 0;
    }
}
