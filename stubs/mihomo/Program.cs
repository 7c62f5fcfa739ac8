// Stand-in for the Mihomo proxy core, used for tests and runs on this machine; not the real core.
// It reads the config file, serves the controller calls MihomoEngine makes, and runs an HTTP
// proxy on mixed-port that forwards directly to the target and counts the bytes for /traffic.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using YamlDotNet.Serialization;

string? dir = null, file = null;
for (var i = 0; i + 1 < args.Length; i++)
{
    if (args[i] == "-d") dir = args[++i];
    else if (args[i] == "-f") file = args[++i];
}
file ??= Path.Combine(dir ?? ".", "config.yaml");
if (!File.Exists(file)) { Console.Error.WriteLine($"config not found: {file}"); return 1; }
var config = new DeserializerBuilder().Build()
    .Deserialize<Dictionary<object, object>>(File.ReadAllText(file));

var nodes = new Dictionary<string, (string Host, int Port)>();
foreach (var p in Seq(config, "proxies").OfType<Dictionary<object, object>>())
    nodes[Get(p, "name")] = (Get(p, "server"), int.Parse(Get(p, "port")));
var global = Seq(config, "proxy-groups").OfType<Dictionary<object, object>>()
    .FirstOrDefault(g => Get(g, "name") == "GLOBAL");
var members = global is null ? nodes.Keys.ToHashSet()
    : Seq(global, "proxies").Select(o => o?.ToString() ?? "").ToHashSet();
var secret = Get(config, "secret");
var mode = Get(config, "mode") is { Length: > 0 } m ? m : "rule";
var tun = config.GetValueOrDefault("tun") is Dictionary<object, object> t
    && Get(t, "enable").Equals("true", StringComparison.OrdinalIgnoreCase);
var traffic = new long[2]; // bytes sent up to targets, bytes sent down to clients
var open = new ConcurrentDictionary<TcpClient, byte>();

var proxy = new TcpListener(IPAddress.Loopback, int.Parse(Get(config, "mixed-port")));
proxy.Start();
var controller = new HttpListener();
controller.Prefixes.Add($"http://{Get(config, "external-controller")}/");
controller.Start();
_ = Task.Run(async () =>
{
    while (true) _ = Serve(await proxy.AcceptTcpClientAsync());
});
while (true)
{
    var context = await controller.GetContextAsync();
    _ = Task.Run(() => Handle(context));
}

async Task Handle(HttpListenerContext context)
{
    var request = context.Request;
    var response = context.Response;
    try
    {
        if (secret.Length > 0 && request.Headers["Authorization"] != $"Bearer {secret}")
        {
            await Reply(response, 401, new { message = "Unauthorized" });
            return;
        }
        var path = (request.RawUrl ?? "/").Split('?')[0]
            .Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Select(Uri.UnescapeDataString).ToArray();
        switch (request.HttpMethod, path)
        {
            case ("GET", ["version"]):
                // The version is a fixed "stub", whereas Mihomo reports its own build version
                // here.
                await Reply(response, 200, new { meta = true, version = "stub" });
                break;
            case ("PUT", ["proxies", "GLOBAL"]):
                var name = JsonNode.Parse(request.InputStream)?["name"]?.GetValue<string>();
                if (name is null || !members.Contains(name))
                {
                    await Reply(response, 404, new { message = "Proxy not found" });
                    break;
                }
                // Traffic goes direct whichever node is selected, so only the check matters.
                response.StatusCode = 204;
                break;
            // Mihomo measures delay by requesting the url query parameter through the node. This
            // stub ignores that parameter and times only a TCP connect to the node's server and
            // port.
            case ("GET", ["proxies", var node, "delay"]):
                if (!nodes.TryGetValue(node, out var target))
                {
                    await Reply(response, 404, new { message = "Proxy not found" });
                    break;
                }
                var timeout = int.TryParse(request.QueryString["timeout"], out var ms) ? ms : 5000;
                using (var cts = new CancellationTokenSource(timeout))
                using (var probe = new TcpClient())
                {
                    var watch = Stopwatch.StartNew();
                    try
                    {
                        await probe.ConnectAsync(target.Host, target.Port, cts.Token);
                        var delay = Math.Max(1, (int)watch.ElapsedMilliseconds);
                        await Reply(response, 200, new { delay });
                    }
                    catch (Exception) when (cts.IsCancellationRequested)
                    {
                        await Reply(response, 504, new { message = "Timeout" });
                    }
                    catch (SocketException)
                    {
                        await Reply(response, 503, new { message = "Delay test failed" });
                    }
                }
                break;
            case ("PATCH", ["configs"]):
                var patch = JsonNode.Parse(request.InputStream);
                if (patch?["mode"]?.GetValue<string>().ToLowerInvariant() is { } next)
                {
                    if (next is not ("global" or "rule" or "direct"))
                    {
                        await Reply(response, 400, new { message = "Bad mode" });
                        break;
                    }
                    // The new mode is only stored and echoed back by GET /configs. Unlike in
                    // Mihomo, it changes no routing, and every connection still goes direct.
                    mode = next;
                }
                // The tun flag is only stored and echoed back, while Mihomo creates or removes a
                // TUN device when it changes.
                if (patch?["tun"]?["enable"] is { } enable) tun = enable.GetValue<bool>();
                response.StatusCode = 204;
                break;
            case ("GET", ["configs"]):
                var port = Get(config, "mixed-port");
                await Reply(response, 200, new Dictionary<string, object>
                {
                    ["mixed-port"] = int.Parse(port), ["mode"] = mode, ["tun"] = new { enable = tun }
                });
                break;
            case ("DELETE", ["connections"]):
                foreach (var client in open.Keys) client.Dispose();
                response.StatusCode = 204;
                break;
            case ("GET", ["traffic"]):
                response.ContentType = "application/json";
                response.SendChunked = true;
                long up = Volatile.Read(ref traffic[0]), down = Volatile.Read(ref traffic[1]);
                while (true)
                {
                    await Task.Delay(1000);
                    long nowUp = Volatile.Read(ref traffic[0]), nowDown = Volatile.Read(ref traffic[1]);
                    var line = $"{{\"up\":{nowUp - up},\"down\":{nowDown - down}}}\n";
                    await response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(line));
                    await response.OutputStream.FlushAsync();
                    (up, down) = (nowUp, nowDown);
                }
            default:
                await Reply(response, 404, new { message = "Not found" });
                break;
        }
    }
    catch (Exception error) when (error is JsonException or InvalidOperationException)
    {
        await Reply(response, 400, new { message = "Bad request body" });
    }
    catch (Exception) { }
    finally
    {
        try { response.Close(); } catch (Exception) { }
    }
}

static async Task Reply(HttpListenerResponse response, int status, object body)
{
    response.StatusCode = status;
    response.ContentType = "application/json";
    await response.OutputStream.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(body));
}

async Task Serve(TcpClient client)
{
    var target = new TcpClient();
    open[client] = 0;
    open[target] = 0;
    try
    {
        var stream = client.GetStream();
        var (head, rest) = await ReadHead(stream);
        var lines = head.Split("\r\n");
        var parts = lines[0].Split(' ');
        // Only HTTP proxy requests are handled here, either CONNECT or an absolute http URL.
        // Mihomo's mixed port also accepts SOCKS clients, which this stub does not answer.
        if (parts.Length != 3) return;
        string host;
        int port;
        var first = rest;
        if (parts[0] == "CONNECT")
        {
            var colon = parts[1].LastIndexOf(':');
            host = parts[1][..colon].Trim('[', ']');
            port = int.Parse(parts[1][(colon + 1)..]);
        }
        else
        {
            var uri = new Uri(parts[1]);
            if (uri.Scheme != "http") return;
            (host, port) = (uri.DnsSafeHost, uri.Port);
            // One request per connection: proxy headers go and the target is told to close.
            var kept = lines.Skip(1).Where(h => !h.StartsWith("Proxy-", StringComparison.OrdinalIgnoreCase)
                && !h.StartsWith("Connection:", StringComparison.OrdinalIgnoreCase));
            var headers = string.Concat(kept.Append("Connection: close").Select(h => h + "\r\n"));
            var text = $"{parts[0]} {uri.PathAndQuery} {parts[2]}\r\n{headers}\r\n";
            first = [.. Encoding.Latin1.GetBytes(text), .. rest];
        }
        try { await target.ConnectAsync(host, port); }
        catch (SocketException)
        {
            await stream.WriteAsync("HTTP/1.1 502 Bad Gateway\r\nConnection: close\r\n\r\n"u8.ToArray());
            return;
        }
        if (parts[0] == "CONNECT")
            await stream.WriteAsync("HTTP/1.1 200 Connection established\r\n\r\n"u8.ToArray());
        if (first.Length > 0)
        {
            await target.GetStream().WriteAsync(first);
            Interlocked.Add(ref traffic[0], first.Length);
        }
        await Task.WhenAll(Pump(client, target, 0), Pump(target, client, 1));
    }
    catch (Exception) { }
    finally
    {
        open.TryRemove(client, out _);
        open.TryRemove(target, out _);
        client.Dispose();
        target.Dispose();
    }
}

async Task Pump(TcpClient from, TcpClient to, int slot)
{
    var buffer = new byte[16384];
    try
    {
        int n;
        while ((n = await from.GetStream().ReadAsync(buffer)) > 0)
        {
            await to.GetStream().WriteAsync(buffer.AsMemory(0, n));
            Interlocked.Add(ref traffic[slot], n);
        }
        to.Client.Shutdown(SocketShutdown.Send);
    }
    catch (Exception)
    {
        from.Dispose();
        to.Dispose();
    }
}

static async Task<(string Head, byte[] Body)> ReadHead(NetworkStream stream)
{
    var buffer = new byte[65536];
    var count = 0;
    while (count < buffer.Length)
    {
        var read = await stream.ReadAsync(buffer.AsMemory(count));
        if (read == 0) break;
        count += read;
        var end = buffer.AsSpan(0, count).IndexOf("\r\n\r\n"u8);
        if (end >= 0) return (Encoding.Latin1.GetString(buffer, 0, end), buffer[(end + 4)..count]);
    }
    throw new IOException("No complete request head");
}

static string Get(Dictionary<object, object> map, string key) => map.GetValueOrDefault(key)?.ToString() ?? "";

static IEnumerable<object> Seq(Dictionary<object, object> map, string key) =>
    map.GetValueOrDefault(key) as List<object> ?? [];
