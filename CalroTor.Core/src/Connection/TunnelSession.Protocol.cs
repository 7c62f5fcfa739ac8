/*
 * Validates one subscription proxy entry, given as a JSON object, and turns it into a dictionary
 * of plain values, throwing InvalidDataException at the first key or value that breaks a rule.
 * ReadProxy checks the type against a known protocol, admits only common keys plus that protocol's
 * keys, and hands each value to ReadOption. ReadOption picks a reader by key name alone: whole
 * numbers, booleans, nested option objects, header maps, bounded lists or text. ReadNested repeats
 * the key check for each nested kind and feeds values back through ReadOption, so the same
 * name-based typing applies at every depth. The static key sets are only read, and every call
 * shares them.
 */
using System.Net;
using System.Text.Json;

namespace CalroTor.Core.Connection;

internal sealed record TunnelProfile(TunnelNode[] Nodes, TunnelHostPin[] Hosts) {
    /// <summary>
    /// Ordinal comparison, so a type of "VMess" is rejected rather than matched.
    /// </summary>
    private static readonly HashSet<string> Protocols = new(StringComparer.Ordinal) { "ss", "ssr", "vmess", "vless", "trojan", "hysteria", "hysteria2", "tuic", "anytls", "wireguard", "socks5", "http" };
    /// <summary>
    /// Space-separated key lists whose keys are exactly the entries of Protocols, so the lookup in
    /// ReadProxy cannot miss once the type has passed that check.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> PerProtocol = new Dictionary<string, string>(StringComparer.Ordinal) {
        ["ss"] = "cipher password plugin plugin-opts udp-over-tcp udp-over-tcp-version smux",
        ["ssr"] = "cipher password obfs obfs-param protocol protocol-param",
        ["vmess"] = "uuid alterId cipher security global-padding authenticated-length packet-addr packet-encoding xudp network ws-headers ws-opts grpc-opts h2-opts http-opts smux",
        ["vless"] = "uuid flow encryption packet-addr packet-encoding xudp network ws-headers ws-opts grpc-opts h2-opts http-opts xhttp-opts reality-opts smux",
        ["trojan"] = "password network ws-opts grpc-opts reality-opts smux",
        ["hysteria"] = "auth-str auth protocol up down obfs obfs-param recv-window-conn recv-window disable-mtu-discovery ports hop-interval",
        ["hysteria2"] = "password up down obfs obfs-password ports hop-interval cwnd",
        ["tuic"] = "token uuid password heartbeat-interval request-timeout udp-relay-mode congestion-controller reduce-rtt disable-sni max-udp-relay-packet-size max-open-streams fast-open cwnd",
        ["anytls"] = "password idle-session-check-interval idle-session-timeout min-idle-session",
        ["wireguard"] = "ip ipv6 private-key public-key pre-shared-key reserved mtu workers remote-dns-resolve dns peers allowed-ips",
        ["socks5"] = "username password",
        ["http"] = "username password headers",
    };
    /// <summary>
    /// Keys allowed on every protocol; ReadProxy also requires name, server and port after parsing.
    /// </summary>
    private static readonly HashSet<string> Common = Keys("name type server port udp tfo mptcp tls skip-cert-verify name-cert-verify sni servername alpn client-fingerprint fingerprint");
    /// <summary>
    /// Value typing is decided by key name only, at every nesting level, so these sets mix
    /// top-level keys with keys that only occur inside nested objects, such as enabled or padding.
    /// </summary>
    private static readonly HashSet<string> Boolean = Keys("udp tfo mptcp tls skip-cert-verify udp-over-tcp global-padding authenticated-length packet-addr xudp disable-mtu-discovery reduce-rtt disable-sni fast-open remote-dns-resolve enabled padding only-tcp statistic no-grpc-header x-padding-obfs-mode v2ray-http-upgrade v2ray-http-upgrade-fast-open mux support-x25519mlkem768");
    /// <summary>
    /// Values for these names must be JSON integers that fit Int32 and lie in 0..10,000,000; port
    /// goes through the same branch in ReadOption.
    /// </summary>
    private static readonly HashSet<string> Numeric = Keys("alterId udp-over-tcp-version recv-window-conn recv-window hop-interval cwnd heartbeat-interval request-timeout max-udp-relay-packet-size max-open-streams idle-session-check-interval idle-session-timeout min-idle-session mtu workers min-streams max-streams max-early-data ping-interval h-keep-alive-period");
    /// <summary>
    /// Each name here has a matching case in ReadNested's switch, so ReadOption never reaches that
    /// switch's default throw.
    /// </summary>
    private static readonly HashSet<string> Nested = Keys("ws-opts grpc-opts h2-opts http-opts xhttp-opts reuse-settings download-settings reality-opts smux plugin-opts brutal-opts");

    internal static Dictionary<string, object?> ReadProxy(JsonElement source) {
        // Type is checked before any other key so the per-protocol key list can be chosen; a
        // missing, non-string or unknown type fails here.
        if (source.ValueKind != JsonValueKind.Object || !source.TryGetProperty("type", out var typeElement) || typeElement.ValueKind != JsonValueKind.String || !Protocols.Contains(typeElement.GetString()!)) throw new InvalidDataException();
        var allowed = Keys(PerProtocol[typeElement.GetString()!]);
        var result = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (var property in source.EnumerateObject()) {
            // An unknown key fails the whole entry instead of being dropped, and a name repeated
            // in the JSON object makes Add throw, since object enumeration yields every
            // occurrence.
            if (!Common.Contains(property.Name) && !allowed.Contains(property.Name)) throw new InvalidDataException();
            result.Add(property.Name, ReadOption(property.Name, property.Value));
        }
        // Checked after parsing, so the values are already typed: port arrives as an int only if
        // ReadOption accepted it in 0..10,000,000, and 0 is then rejected by the range test below.
        if (result.GetValueOrDefault("name") is not string nodeName || !IsNodeId(nodeName)) throw new InvalidDataException();
        if (result.GetValueOrDefault("server") is not string server || !IsHost(server) || result.GetValueOrDefault("port") is not int port || port is < 1 or > 65535) throw new InvalidDataException();
        // network and plugin are optional, but when present as text they must name a supported
        // transport or plugin.
        if (result.GetValueOrDefault("network") is string network and not ("tcp" or "ws" or "grpc" or "h2" or "http" or "xhttp")) throw new InvalidDataException();
        if (result.GetValueOrDefault("plugin") is string plugin and not ("obfs" or "v2ray-plugin")) throw new InvalidDataException();
        // plugin-opts without plugin is rejected; only ss allows either key.
        if (result.ContainsKey("plugin-opts") && !result.ContainsKey("plugin")) throw new InvalidDataException();
        return result;
    }

    /// <summary>
    /// Example: "direct" upper-cases to "DIRECT" and is refused, so a node cannot take a built-in
    /// policy name; "  " has length 2 but fails the whitespace check.
    /// </summary>
    internal static bool IsNodeId(string name) => name is { Length: > 0 and <= 512 } && !string.IsNullOrWhiteSpace(name) && !name.Any(char.IsControl) && name.ToUpperInvariant() is not ("GLOBAL" or "DIRECT" or "REJECT" or "REJECT-DROP" or "PASS" or "COMPATIBLE");
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so an IP literal passes only without a '%' scope suffix,
    /// and anything else must be a DNS name of ASCII letters, digits, hyphens and dots. Example:
    /// "fe80::1%1" parses as IPv6 but has '%', and its colons then fail the character test.
    /// </summary>
    internal static bool IsHost(string host) => host.Length is > 0 and <= 253 && (IPAddress.TryParse(host, out _) && !host.Contains('%') || Uri.CheckHostName(host) == UriHostNameType.Dns && host.All(ch => char.IsAsciiLetterOrDigit(ch) || ch is '-' or '.'));
    private static object? ReadOption(string name, JsonElement value) {
        // Branch order matters: numeric and boolean names are settled before the nested and list
        // cases. max-connections counts as numeric only when the JSON holds a number, so a string
        // value falls through to ReadText.
        if (name is "port" || Numeric.Contains(name) || name is "max-connections" && value.ValueKind == JsonValueKind.Number) {
            if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var number) || number is < 0 or > 10_000_000) throw new InvalidDataException();
            return number;
        }
        if (Boolean.Contains(name)) {
            if (value.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) throw new InvalidDataException();
            return value.GetBoolean();
        }
        if (Nested.Contains(name)) return ReadNested(name, value);
        if (name is "headers" or "ws-headers") return ReadHeaders(value);
        // At most 16 peers, each checked as kind "peer", which requires its own server and port.
        if (name == "peers") return ReadItems(value, 16, item => ReadNested("peer", item));
        // Up to three items, each a JSON number that fits a byte (0..255), stored as int.
        if (name == "reserved") return ReadItems<int>(value, 3, item => item.ValueKind == JsonValueKind.Number && item.TryGetByte(out var number) ? number : throw new InvalidDataException());
        // Addresses are stored in the parsed form's text, so "0:0:0:0:0:0:0:1" becomes "::1"; a
        // non-text item throws inside ReadText.
        if (name == "dns") return ReadItems(value, 16, item => IPAddress.TryParse(ReadText(item), out var address) ? address.ToString() : throw new InvalidDataException());
        if (name == "allowed-ips") return ReadItems(value, 64, item => IPNetwork.TryParse(ReadText(item), out var route) ? route.ToString() : throw new InvalidDataException());
        // alpn must always be an array; host and path become string arrays only when given as
        // arrays and otherwise stay single strings.
        if (name == "alpn" || name is "host" or "path" && value.ValueKind == JsonValueKind.Array) return ReadItems(value, 64, ReadText);
        // up and down accept a bare integer speed, while a string such as "100 Mbps" falls through
        // and is kept as text.
        if (name is "up" or "down" && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var speed) && speed is >= 0 and <= 10_000_000) return speed;
        // Every remaining key, including type, name and server, is read as text.
        return ReadText(value);
    }
    private static Dictionary<string, object?> ReadNested(string kind, JsonElement value) {
        // The kind is resolved before the value's JSON type is checked. No list leads back to a
        // kind already being read, so nesting ends at xhttp-opts, download-settings,
        // reuse-settings.
        var allowed = kind switch {
            "ws-opts" => "path headers max-early-data early-data-header-name v2ray-http-upgrade v2ray-http-upgrade-fast-open",
            "grpc-opts" => "grpc-service-name grpc-user-agent ping-interval max-connections min-streams max-streams",
            "h2-opts" => "host path",
            "http-opts" => "method path headers",
            "xhttp-opts" => "path host mode headers no-grpc-header x-padding-bytes x-padding-obfs-mode x-padding-key x-padding-header x-padding-placement x-padding-method uplink-http-method session-placement session-key session-table session-length seq-placement seq-key uplink-data-placement uplink-data-key uplink-chunk-size sc-max-each-post-bytes sc-min-posts-interval-ms reuse-settings download-settings",
            "reuse-settings" => "max-concurrency max-connections c-max-reuse-times h-max-request-times h-max-reusable-secs h-keep-alive-period",
            "download-settings" => "path host headers reuse-settings server port tls alpn reality-opts skip-cert-verify name-cert-verify fingerprint servername client-fingerprint",
            "reality-opts" => "public-key short-id support-x25519mlkem768",
            "smux" => "enabled protocol max-connections min-streams max-streams only-tcp padding statistic brutal-opts",
            "plugin-opts" => "mode host path tls headers mux skip-cert-verify name-cert-verify fingerprint v2ray-http-upgrade v2ray-http-upgrade-fast-open",
            "brutal-opts" => "enabled up down",
            "peer" => "server port public-key pre-shared-key reserved allowed-ips",
            _ => throw new InvalidDataException(),
        };
        if (value.ValueKind != JsonValueKind.Object) throw new InvalidDataException();
        var keys = Keys(allowed);
        var result = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (var property in value.EnumerateObject()) {
            if (!keys.Contains(property.Name)) throw new InvalidDataException();
            result.Add(property.Name, ReadOption(property.Name, property.Value));
        }
        // A peer must carry a valid host and a port in 1..65535.
        if (kind == "peer" && (result.GetValueOrDefault("server") is not string peerServer || !IsHost(peerServer) || result.GetValueOrDefault("port") is not int peerPort || peerPort is < 1 or > 65535)) throw new InvalidDataException();
        // download-settings may omit server. When server is present it must be a host, and a port
        // given with it must be in 1..65535, while a port without server keeps only ReadOption's
        // 0..10,000,000 range.
        if (kind == "download-settings" && result.GetValueOrDefault("server") is string downloadServer && (!IsHost(downloadServer) || result.GetValueOrDefault("port") is int downloadPort && downloadPort is < 1 or > 65535)) throw new InvalidDataException();
        return result;
    }
    private static Dictionary<string, object?> ReadHeaders(JsonElement value) {
        if (value.ValueKind != JsonValueKind.Object) throw new InvalidDataException();
        // Case-insensitive, so "Host" and "host" in one object collide and Add throws.
        var result = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (var property in value.EnumerateObject()) {
            // The count is tested before adding, which caps an object at 32 headers; names are
            // 1..128 ASCII letters, digits or hyphens.
            if (result.Count == 32 || property.Name.Length is < 1 or > 128 || property.Name.Any(ch => !char.IsAsciiLetterOrDigit(ch) && ch != '-')) throw new InvalidDataException();
            // A header value is a string, number or boolean, or an array of up to 16 such values.
            result.Add(property.Name, property.Value.ValueKind == JsonValueKind.Array ? ReadItems(property.Value, 16, ReadText) : ReadText(property.Value));
        }
        return result;
    }
    private static T[] ReadItems<T>(JsonElement value, int max, Func<JsonElement, T> read) {
        // The length limit is checked before any item is read; ToArray then reads every item, so
        // one bad item fails the whole list.
        if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() > max) throw new InvalidDataException();
        return value.EnumerateArray().Select(read).ToArray();
    }
    private static string ReadText(JsonElement value) {
        // Numbers and booleans keep their JSON spelling, so 1.50 becomes "1.50" and true becomes
        // "true"; null, objects and arrays yield null and throw below.
        var result = value.ValueKind switch { JsonValueKind.String => value.GetString(), JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => value.GetRawText(), _ => null };
        // Limits apply to the decoded string: at most 4096 UTF-16 chars and no control characters
        // such as a newline.
        if (result is null || result.Length > 4096 || result.Any(char.IsControl)) throw new InvalidDataException();
        return result;
    }
    /// <summary>
    /// Builds an ordinal set from a space-separated list; ReadProxy and ReadNested build a new one
    /// on each call, while the static fields build theirs once.
    /// </summary>
    private static HashSet<string> Keys(string keys) => new(keys.Split(' '), StringComparer.Ordinal);
}

/// <summary>
/// Record equality compares all three values.
/// </summary>
public sealed record TunnelLaunchRequest(Guid Token, int ClientPid, string ClientSid);

/// <summary>
/// Value stays a JsonElement, so building the request neither parses nor checks it.
/// </summary>
internal sealed record TunnelRequest(int Version, TunnelOperation Operation, JsonElement Value);
