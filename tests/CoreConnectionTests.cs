/*
 * Exercises the subscription parser, the core configuration writer and the tunnel wire format,
 * with the first two tests sharing one subscription text. Parse is expected to drop some entries.
 * A profile projected through ForTunnel and back must keep its node ids. Framed reads must honour
 * the byte limit they are given.
 */
using System.Text;
using System.Text.Json;
using CalroTor.Core.Connection;
using Xunit;

public class CoreConnectionTests
{
    /// <summary>
    /// The four proxies are a country-tagged node, the target of a rule, one named DIRECT and one
    /// with port 70000, above the 65535 TCP maximum; the test expects only the first two to survive
    /// Parse.
    /// </summary>
    private const string Subscription = """
        proxies:
          - { name: "Tokyo 01", type: trojan, server: jp.example.test, port: 443, password: p, country: JP }
          - { name: "US West", type: ss, server: us.example.test, port: 8388, cipher: aes-128-gcm, password: p }
          - { name: DIRECT, type: ss, server: x.example.test, port: 1, cipher: aes-128-gcm, password: p }
          - { name: "Bad port", type: ss, server: y.example.test, port: 70000, cipher: aes-128-gcm, password: p }
        rules:
          - DOMAIN-SUFFIX,example.org,US West
          - MATCH,DIRECT
        """;

    [Fact]
    public void ParseKeepsValidNodesAndWritesCoreConfiguration()
    {
        var profile = MihomoProfile.Parse(Encoding.UTF8.GetBytes(Subscription));
        Assert.Equal(["Tokyo 01", "US West"], profile.Nodes.Select(node => node.Id));
        Assert.Contains("JP", profile.Nodes[0].Tags!);
        var yaml = profile.Configuration(7890, 9090, "s", RouteMode.Smart);
        Assert.Contains("mixed-port: 7890", yaml);
        Assert.Contains("external-controller: 127.0.0.1:9090", yaml);
        // Under RouteMode.Smart the rule that targets "US West" is expected to come out pointing
        // at GLOBAL, while MATCH,DIRECT is kept as written.
        Assert.Contains("DOMAIN-SUFFIX,example.org,GLOBAL", yaml);
        Assert.Contains("MATCH,DIRECT", yaml);
        // A subscription whose proxies list is empty must be refused rather than yield an empty
        // profile.
        Assert.Throws<InvalidDataException>(() => MihomoProfile.Parse(Encoding.UTF8.GetBytes("proxies: []")));
    }

    [Fact]
    public void TunnelProjectionRoundTripsThroughTheWire()
    {
        var profile = MihomoProfile.Parse(Encoding.UTF8.GetBytes(Subscription));
        // TunnelStart carries the tunnel projection, the selected node id and port 7890; it is
        // serialized and read back before FromTunnel rebuilds a profile from it.
        var wire = TunnelWire.Value(new TunnelStart(profile.ForTunnel(), "Tokyo 01", 7890));
        var back = MihomoProfile.FromTunnel(TunnelWire.ReadValue<TunnelStart>(wire).Profile);
        Assert.Equal(profile.Nodes.Select(node => node.Id), back.Nodes.Select(node => node.Id));
    }

    [Fact]
    public async Task FramesAreReadAsWrittenAndOversizedFramesRefused()
    {
        using var stream = new MemoryStream();
        await TunnelWire.WriteAsync(stream, new TunnelResponse(1, CoreFailure.TunInUse, TunnelWire.Value(true)), default);
        // Rewinding lets the same frame be read twice, first under a 1024-byte limit and then
        // under an 8-byte limit that must raise InvalidDataException.
        stream.Position = 0;
        var response = await TunnelWire.ReadAsync<TunnelResponse>(stream, default, 1024);
        Assert.Equal(CoreFailure.TunInUse, response.Failure);
        Assert.Equal(JsonValueKind.True, response.Value.ValueKind);
        stream.Position = 0;
        await Assert.ThrowsAsync<InvalidDataException>(() => TunnelWire.ReadAsync<TunnelResponse>(stream, default, 8));
    }
}
