/*
 * Drives a real core process end to end: start on a two-node profile, switch nodes, tunnel bytes
 * through the proxy port, sample traffic rates, verify each node, then dispose. Both nodes point
 * at loopback; one has a live listener, the other a port that was bound and released so nothing
 * listens there. Every step shares one engine, one temporary run directory and one token cancelled
 * after 60 seconds. The finally block disposes the engine again, stops the listener and deletes
 * the run directory even when an assertion fails.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using CalroTor.Core.Connection;
using Xunit;

// Runs MihomoEngine against the core named by CALROTOR_CORE (.ci/run builds stubs/mihomo for it).
public class MihomoEngineTests
{
    [Fact]
    public async Task StartSelectVerifyTrafficStop()
    {
        Assert.True(File.Exists(Environment.GetEnvironmentVariable("CALROTOR_CORE")), "CALROTOR_CORE must name the core");
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        var token = timeout.Token;
        var node = new TcpListener(IPAddress.Loopback, 0);
        node.Start();
        var open = ((IPEndPoint)node.LocalEndpoint).Port;
        var spare = new TcpListener(IPAddress.Loopback, 0);
        spare.Start();
        // Binding port 0 and then stopping the listener leaves a loopback port number with no
        // listener, which the Closed node uses.
        var closed = ((IPEndPoint)spare.LocalEndpoint).Port;
        spare.Stop();
        var profile = MihomoProfile.Parse(Encoding.UTF8.GetBytes($$"""
            proxies:
              - { name: Open, type: socks5, server: 127.0.0.1, port: {{open}} }
              - { name: Closed, type: socks5, server: 127.0.0.1, port: {{closed}} }
            """));
        var run = Directory.CreateTempSubdirectory("calrotor-engine-").FullName;
        var engine = new MihomoEngine(run);
        try
        {
            // StartAsync returns the local proxy port that the client connects to below.
            var port = await engine.StartAsync(profile, "Open", RouteMode.Global, null, token);
            Assert.True(engine.IsRunning);
            // Selecting Closed is expected to succeed even though that node is unreachable, while
            // a name not in the profile throws CoreException.
            await engine.SelectAsync("Closed", true, token);
            await Assert.ThrowsAsync<CoreException>(() => engine.SelectAsync("Missing", false, token));

            // A tunnel through the proxy port to the open node's listener, then bytes both ways.
            using var client = new TcpClient();
            await client.ConnectAsync(IPAddress.Loopback, port, token);
            var stream = client.GetStream();
            await stream.WriteAsync(Encoding.ASCII.GetBytes($"CONNECT 127.0.0.1:{open} HTTP/1.1\r\n\r\n"), token);
            // A fixed 39-byte reply is read after the CONNECT request, and only its leading status
            // text is checked.
            var reply = new byte[39];
            await stream.ReadExactlyAsync(reply, token);
            Assert.StartsWith("HTTP/1.1 200", Encoding.ASCII.GetString(reply));
            // The proxied connection arrives at the open node's listener as an ordinary accepted
            // client, giving the test the far end of the tunnel.
            using var target = await node.AcceptTcpClientAsync(token);
            await using (var rates = engine.TrafficAsync(token).GetAsyncEnumerator(token))
            {
                // The first sample is taken before any payload moves, so it is not added to the
                // totals.
                Assert.True(await rates.MoveNextAsync());
                await stream.WriteAsync(new byte[4096], token);
                await target.GetStream().ReadExactlyAsync(new byte[4096], token);
                await target.GetStream().WriteAsync(new byte[100], token);
                await stream.ReadExactlyAsync(new byte[100], token);
                long up = 0, down = 0;
                // Up to three further samples are summed until both totals reach the 4096 bytes
                // sent and 100 received; the exact assert afterwards rejects counting of extra
                // bytes as well as missing ones.
                for (var sample = 0; sample < 3 && (up < 4096 || down < 100); sample++)
                {
                    Assert.True(await rates.MoveNextAsync());
                    (up, down) = (up + rates.Current.UploadBytesPerSecond, down + rates.Current.DownloadBytesPerSecond);
                }
                Assert.Equal((4096L, 100L), (up, down));
            }

            // VerifyAsync on the reachable node returns a result named after it; on the
            // unreachable node it throws CoreException with NodeUnavailable.
            Assert.Equal("Open", (await engine.VerifyAsync(profile, "Open", token)).Name);
            var failure = await Assert.ThrowsAsync<CoreException>(() => engine.VerifyAsync(profile, "Closed", token));
            Assert.Equal(CoreFailure.NodeUnavailable, failure.Failure);
            // Disposing inside the try checks that IsRunning turns false; the finally calls
            // DisposeAsync a second time, which must then complete without throwing.
            await engine.DisposeAsync();
            Assert.False(engine.IsRunning);
        }
        finally
        {
            await engine.DisposeAsync();
            node.Stop();
            Directory.Delete(run, true);
        }
    }
}
