/*
 * Turns a subscription profile into configuration for the proxy core. Parse decodes and pre-scans
 * the YAML, then filters the proxy entries into core definitions and visible nodes. When a
 * replacement map is given, it can rewrite a node's server and keep an untouched copy of it, and
 * it then reads rules and optional host pins. Configuration later serializes that state as YAML,
 * and ForTunnel and FromTunnel convert it to and from the tunnel records. Node ids stay the
 * subscription names, while CoreName and OriginalName map an id to the names used inside the core
 * configuration.
 */
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;
using YamlDotNet.RepresentationModel;
using YamlDotNet.Serialization;

namespace CalroTor.Core.Connection;

public sealed class MihomoProfile
{
    private const string InvalidProfile = "Could not read the node profile. Refresh it and try again.";
    private const string NoNodes = "There are no available nodes. Check the subscription status.";
    /// <summary>
    /// Throws DecoderFallbackException on malformed bytes instead of substituting characters, and
    /// Parse turns that into the invalid-profile error.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
    private static readonly HashSet<string> Protocols = new(new[] { "ss", "ssr", "vmess", "vless", "trojan", "hysteria", "hysteria2", "tuic", "anytls", "wireguard", "socks5", "http" }, StringComparer.Ordinal);
    /// <summary>
    /// Compared case-insensitively, so a node named "direct" is also dropped and cannot shadow the
    /// core's built-in targets.
    /// </summary>
    private static readonly HashSet<string> ReservedNames = new(new[] { "GLOBAL", "DIRECT", "REJECT", "REJECT-DROP", "PASS", "COMPATIBLE" }, StringComparer.OrdinalIgnoreCase);
    private static readonly HashSet<string> RuleKinds = new(new[] { "DOMAIN", "DOMAIN-SUFFIX", "DOMAIN-KEYWORD", "IP-CIDR", "IP-CIDR6", "SRC-IP-CIDR", "SRC-PORT", "DST-PORT", "NETWORK" }, StringComparer.Ordinal);
    /// <summary>
    /// ReadRules places these ahead of every subscription rule, so loopback, private and link-local
    /// destinations match DIRECT first.
    /// </summary>
    private static readonly string[] LocalRules =
    {
        "DOMAIN,localhost,DIRECT",
        "DOMAIN-SUFFIX,local,DIRECT",
        "IP-CIDR,127.0.0.0/8,DIRECT,no-resolve",
        "IP-CIDR,10.0.0.0/8,DIRECT,no-resolve",
        "IP-CIDR,172.16.0.0/12,DIRECT,no-resolve",
        "IP-CIDR,192.168.0.0/16,DIRECT,no-resolve",
        "IP-CIDR,169.254.0.0/16,DIRECT,no-resolve",
        "IP-CIDR6,::1/128,DIRECT,no-resolve",
        "IP-CIDR6,fc00::/7,DIRECT,no-resolve",
        "IP-CIDR6,fe80::/10,DIRECT,no-resolve"
    };
    /// <summary>
    /// Every definition written to the core, including the untouched copies kept for nodes whose
    /// server was replaced.
    /// </summary>
    private readonly List<Dictionary<string, object?>> proxies;
    private readonly List<string> rules;
    private readonly Dictionary<string, string[]> pinnedHosts;
    /// <summary>
    /// Holds entries only for nodes whose id could not be used as a core name; CoreName falls back
    /// to the id itself.
    /// </summary>
    private readonly Dictionary<string, string> coreNodeNames;
    /// <summary>
    /// Maps a node id to the generated name of its untouched copy, present only when a replacement
    /// changed the server.
    /// </summary>
    private readonly Dictionary<string, string> originals;

    private MihomoProfile(List<ProxyNode> nodes, List<Dictionary<string, object?>> proxies, List<string> rules, Dictionary<string, string[]> pinnedHosts, Dictionary<string, string> coreNodeNames, Dictionary<string, string> originals)
    {
        Nodes = nodes.AsReadOnly();
        this.proxies = proxies;
        this.rules = rules;
        this.pinnedHosts = pinnedHosts;
        this.coreNodeNames = coreNodeNames;
        this.originals = originals;
    }

    public IReadOnlyList<ProxyNode> Nodes { get; }

    public static MihomoProfile Parse(byte[] subscription, bool showShadowsocks = true, IReadOnlySet<string>? hiddenNodeIds = null, IReadOnlyDictionary<string, string>? replacements = null, bool useSubscriptionHosts = false)
    {
        // Inputs over 2 MiB are rejected before any decoding.
        if (subscription.Length > 2 * 1024 * 1024) throw new InvalidDataException(InvalidProfile);

        YamlMappingNode root;
        try
        {
            var text = StrictUtf8.GetString(subscription);
            // A leading byte-order mark is dropped so it does not end up inside the first key.
            if (text.StartsWith('\uFEFF')) text = text[1..];
            // The limits are checked on the parser's event stream before YamlStream builds the
            // node tree.
            ValidateYaml(text);
            var yaml = new YamlStream();
            yaml.Load(new StringReader(text));
            if (yaml.Documents.Count != 1 || yaml.Documents[0].RootNode is not YamlMappingNode node) throw new InvalidDataException(InvalidProfile);
            root = node;
        }
        catch (Exception ex) when (ex is YamlException or DecoderFallbackException) { throw new InvalidDataException(InvalidProfile); }

        // A missing or non-sequence proxies section, or one with more than 2000 entries, is
        // reported as having no nodes.
        if (Get(root, "proxies") is not YamlSequenceNode entries || entries.Children.Count > 2000) throw new InvalidDataException(NoNodes);

        var nodes = new List<ProxyNode>();
        var proxies = new List<Dictionary<string, object?>>();
        var coreNodeNames = new Dictionary<string, string>(StringComparer.Ordinal);
        var originals = new Dictionary<string, string>(StringComparer.Ordinal);
        var accepted = new HashSet<string>(StringComparer.Ordinal);
        // Every declared name is reserved up front, including names of entries later rejected, so
        // generated names can never collide with any of them.
        var occupied = entries.Children.OfType<YamlMappingNode>().Select(entry => Text(Get(entry, "name"))).OfType<string>().ToHashSet(StringComparer.Ordinal);
        foreach (var entry in entries.Children.OfType<YamlMappingNode>())
        {
            var name = Text(Get(entry, "name")); var type = Text(Get(entry, "type"))?.ToLowerInvariant(); var server = Text(Get(entry, "server"));
            // Entries are skipped silently. Reasons include a blank name, a name over 512 UTF-8
            // bytes or with control characters, a reserved, duplicate or hidden name, or an
            // unknown type. Shadowsocks is skipped when showShadowsocks is off. A missing or
            // over-long server, or a server containing whitespace, is also skipped. So is a port
            // outside 1 to 65535; NumberStyles.None also rejects values such as "+443" or " 443".
            // When a name repeats, the first entry wins.
            if (string.IsNullOrWhiteSpace(name) || Encoding.UTF8.GetByteCount(name) > 512 || name.Any(char.IsControl) || ReservedNames.Contains(name) || accepted.Contains(name) || hiddenNodeIds?.Contains(name) == true
                || type is null || !Protocols.Contains(type) || (!showShadowsocks && type == "ss") || string.IsNullOrEmpty(server) || Encoding.UTF8.GetByteCount(server) > 253 || server.Any(char.IsWhiteSpace)
                || !int.TryParse(Text(Get(entry, "port")), NumberStyles.None, CultureInfo.InvariantCulture, out var port) || port is < 1 or > 65535
                || ConvertNode(entry) is not Dictionary<string, object?> proxy) continue;
            // Strips options that chain through another proxy, bind to an interface or routing
            // mark, force an IP family, or reference certificate and key material, so these never
            // reach the core.
            foreach (var forbidden in new[] { "dialer-proxy", "interface-name", "routing-mark", "ip-version", "client-cert", "client-key", "certificate", "private-key-path" }) proxy.Remove(forbidden);

            accepted.Add(name);
            // Names containing '%' and the names "." and ".." get a generated core name; the node
            // id stays the subscription name.
            var coreName = name.Contains('%') || name is "." or ".." ? ReserveName("calrotor-node", occupied) : name;
            proxy["name"] = coreName;
            // The normalized type and the parsed integer port overwrite the converted values, so
            // the core never sees a raw string port.
            proxy["type"] = type;
            proxy["port"] = port;
            proxy["server"] = server;
            if (name != coreName) coreNodeNames[name] = coreName;
            var declaredHost = NormalizeHost(server);
            var replaced = false;
            // Keys of the replacement map are matched against the normalized host, which is
            // trimmed, lower-cased and without a trailing dot.
            if (declaredHost is not null && replacements is not null && replacements.TryGetValue(declaredHost, out var replacement))
            {
                var replacementHost = NormalizeHost(replacement);
                if (replacementHost is not null && replacementHost != declaredHost)
                {
                    var originalName = ReserveName("calrotor-original", occupied);
                    // The copy is shallow, but ReplaceHost replaces nested option maps with copies
                    // instead of editing them, so the kept copy's ws-opts and xhttp-opts stay as
                    // declared.
                    var original = new Dictionary<string, object?>(proxy, StringComparer.Ordinal) { ["name"] = originalName };
                    originals[name] = originalName;
                    proxy = ReplaceHost(proxy, declaredHost, replacementHost);
                    proxies.Add(proxy);
                    proxies.Add(original);
                    replaced = true;
                }
            }
            if (!replaced) proxies.Add(proxy);
            // Tags come from a tags sequence plus any non-empty tag, country and region scalars.
            var tags = Sequence(Get(entry, "tags")).Select(Text).OfType<string>().ToList();
            foreach (var property in new[] { "tag", "country", "region" })
            {
                var tag = Text(Get(entry, property));
                if (tag is { Length: > 0 }) tags.Add(tag);
            }
            nodes.Add(new(name, name, "", "", null, tags.AsReadOnly()));
        }
        // All entries being filtered out is treated the same as having none.
        if (nodes.Count == 0) throw new InvalidDataException(NoNodes);

        var rules = ReadRules(root);
        // Host pins are read only when requested, and only for servers of accepted proxies.
        var pinnedHosts = useSubscriptionHosts ? ReadHostPins(Get(root, "hosts"), proxies) : new Dictionary<string, string[]>(StringComparer.Ordinal);
        return new MihomoProfile(nodes, proxies, rules, pinnedHosts, coreNodeNames, originals);
    }

    internal string CoreName(string id) => coreNodeNames.GetValueOrDefault(id, id);
    internal string? OriginalName(string id) => originals.GetValueOrDefault(id);

    internal TunnelProfile ForTunnel()
    {
        // Keyed by core name, which covers both the rewritten definitions and their kept copies.
        var definitions = proxies.ToDictionary(proxy => (string)proxy["name"]!, StringComparer.Ordinal);
        var nodes = new List<TunnelNode>(Nodes.Count);
        foreach (var node in Nodes)
        {
            try
            {
                var proxy = ToJson(definitions[CoreName(node.Id)]);
                var original = OriginalName(node.Id) is { } originalName ? ToJson(definitions[originalName]) : (JsonElement?)null;
                nodes.Add(new(node.Id, proxy, original));
            }
            catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException or ArgumentException)
            {
            }
        }
        return new(
            nodes.ToArray(),
            pinnedHosts.Select(pin => new TunnelHostPin(pin.Key, pin.Value)).ToArray());
    }

    internal static MihomoProfile FromTunnel(TunnelProfile wire)
    {
        // At least one node and at most 2000 nodes and 2000 host pins are accepted.
        if (wire.Nodes is not { Length: > 0 and <= 2000 } || wire.Hosts is not { Length: <= 2000 }) throw new InvalidDataException(InvalidProfile);
        var nodes = new List<ProxyNode>(wire.Nodes.Length);
        var proxies = new List<Dictionary<string, object?>>();
        var names = new HashSet<string>(StringComparer.Ordinal);
        var coreNodeNames = new Dictionary<string, string>(StringComparer.Ordinal);
        var originals = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var node in wire.Nodes)
        {
            // Any single bad node rejects the whole profile.
            if (node is null || !TunnelProfile.IsNodeId(node.Id)) throw new InvalidDataException(InvalidProfile);
            nodes.Add(new(node.Id, node.Id, "", "", null, null));
            // Every node is recorded in coreNodeNames, even when the core name equals the id.
            coreNodeNames.Add(node.Id, ParseProxy(node.Proxy));
            if (node.Original is { } originalElement) originals.Add(node.Id, ParseProxy(originalElement));
            string ParseProxy(JsonElement value)
            {
                var proxy = TunnelProfile.ReadProxy(value);
                var name = (string)proxy["name"]!;
                // Names must be unique across both rewritten and kept definitions, because the
                // core configuration refers to proxies by name.
                if (!names.Add(name)) throw new InvalidDataException(InvalidProfile);
                proxies.Add(proxy);
                return name;
            }
        }

        var pinnedHosts = new Dictionary<string, string[]>(StringComparer.Ordinal);
        // Pins are kept only for hosts that some proxy actually uses as its server; the others are
        // validated and then dropped.
        var hosts = proxies.Select(proxy => NormalizeHost((string)proxy["server"]!)).ToHashSet(StringComparer.Ordinal);
        foreach (var pin in wire.Hosts)
        {
            if (pin is null || pin.Host is null || !TunnelProfile.IsHost(pin.Host)
                || pin.Addresses is not { Length: > 0 and <= 16 } || pin.Addresses.Any(address => !IPAddress.TryParse(address, out _))) throw new InvalidDataException(InvalidProfile);
            if (hosts.Contains(NormalizeHost(pin.Host)!)) pinnedHosts.Add(pin.Host, pin.Addresses);
        }
        // The profile is rebuilt without subscription rules, so its rule list is empty.
        return new(nodes, proxies, new(), pinnedHosts, coreNodeNames, originals);
    }

    internal string Configuration(int port, int controllerPort, string secret, RouteMode mode, string? tunDevice = null)
    {
        // A tunnel device requires Global mode; in that mode the core routes everything through
        // the GLOBAL group.
        if (tunDevice is not null && mode != RouteMode.Global) throw new ArgumentException("The tunnel can only be prepared in Global mode.", nameof(mode));
        // The mixed port and controller listen only on loopback, and the selected node and fake-IP
        // state are not stored by the core.
        var document = new Dictionary<string, object?>
        {
            ["mixed-port"] = port,
            ["allow-lan"] = false,
            ["bind-address"] = "127.0.0.1",
            ["external-controller"] = $"127.0.0.1:{controllerPort}",
            ["secret"] = secret,
            ["mode"] = mode == RouteMode.Global ? "global" : "rule",
            ["log-level"] = "silent",
            ["find-process-mode"] = "off",
            ["ipv6"] = true,
            ["profile"] = new Dictionary<string, bool> { ["store-selected"] = false, ["store-fake-ip"] = false },
            ["proxies"] = proxies,
            ["proxy-groups"] = new[] { new Dictionary<string, object?>
            {
                // The kept copies are appended after the visible nodes in ordinal order, so the
                // controller can select a node's untouched definition by name.
                ["name"] = "GLOBAL",
                ["type"] = "select",
                ["proxies"] = Nodes.Select(node => CoreName(node.Id)).Concat(originals.Values.Order(StringComparer.Ordinal)).ToArray()
            } },
            ["rules"] = rules
        };
        // The hosts section is omitted when there are no pins.
        if (pinnedHosts.Count > 0) document["hosts"] = pinnedHosts;
        if (tunDevice is not null)
        {
            // Both resolvers are addressed by IP, so reaching them needs no prior name lookup.
            var dohResolvers = new[] { "https://1.1.1.1/dns-query", "https://8.8.8.8/dns-query" };
            // In fake-ip mode the core answers lookups with addresses from the given ranges.
            // Ordinary queries go to the resolvers suffixed with #GLOBAL, so they pass through the
            // selected node. Proxy server names are resolved by the system resolver first and then
            // by the same two resolvers.
            document["dns"] = new Dictionary<string, object?>
            {
                ["enable"] = true,
                ["ipv6"] = true,
                ["enhanced-mode"] = "fake-ip",
                ["fake-ip-range"] = "198.19.0.1/16",
                ["fake-ip-range6"] = "fd70:7574:736b:7902::1/96",
                ["default-nameserver"] = dohResolvers,
                ["proxy-server-nameserver"] = new[] { "system" }.Concat(dohResolvers).ToArray(),
                ["nameserver"] = dohResolvers.Select(url => url + "#GLOBAL").ToArray(),
            };
            // The tunnel section is written with enable set to false. Its DNS hijack entries send
            // UDP and TCP port 53 traffic to the core's resolver, and its routes come from
            // WindowsTun.RoutePrefixes.
            document["tun"] = new Dictionary<string, object?>
            {
                ["enable"] = false,
                ["device"] = tunDevice,
                ["stack"] = "system",
                ["auto-route"] = true,
                ["auto-detect-interface"] = true,
                ["strict-route"] = true,
                ["mtu"] = 1500,
                ["dns-hijack"] = new[] { "any:53", "tcp://any:53" },
                ["inet6-address"] = new[] { "fd70:7574:736b:7901::1/126" },
                ["route-address"] = WindowsTun.RoutePrefixes,
            };
        }
        // Aliases are disabled so a value referenced twice, such as the resolver array, is written
        // out in full. Strings that would otherwise read as numbers or booleans are quoted.
        return new SerializerBuilder().DisableAliases().WithQuotingNecessaryStrings(true).Build().Serialize(document);
    }

    /// <summary>
    /// Rejects documents with more than 125000 events, nesting that reaches 24 levels before the
    /// next event, any alias, or any scalar over 16 KiB. Rejecting aliases keeps one anchored value
    /// from being expanded many times.
    /// </summary>
    private static void ValidateYaml(string content)
    {
        var parser = new Parser(new StringReader(content));
        int events = 0, depth = 0;
        while (parser.MoveNext())
        {
            if (++events > 125000 || depth >= 24 || parser.Current is AnchorAlias || parser.Current is Scalar scalar && Encoding.UTF8.GetByteCount(scalar.Value) > 16 * 1024) throw new InvalidDataException(InvalidProfile);
            // Depth is updated after the check, so the limit applies to events that follow a deep
            // opening.
            depth += parser.Current?.NestingIncrease ?? 0;
        }
    }

    /// <summary>
    /// Looks up the key by scalar value; a missing key gives null.
    /// </summary>
    private static YamlNode? Get(YamlMappingNode mapping, string key) => mapping.Children.TryGetValue(new YamlScalarNode(key), out var value) ? value : null;
    private static string? Text(YamlNode? node) => node is YamlScalarNode scalar ? scalar.Value : null;
    /// <summary>
    /// Anything other than a sequence, including null, yields an empty list, so optional sections
    /// can be iterated without checks.
    /// </summary>
    private static IEnumerable<YamlNode> Sequence(YamlNode? node) => node is YamlSequenceNode sequence ? sequence.Children : new List<YamlNode>();

    /// <summary>
    /// Mapping keys must be non-empty scalars, and any other node kind, such as an alias, fails the
    /// whole parse.
    /// </summary>
    private static object? ConvertNode(YamlNode node) => node switch
    {
        YamlMappingNode mapping => mapping.Children.ToDictionary(entry => entry.Key is YamlScalarNode { Value: { Length: > 0 } key } ? key : throw new InvalidDataException(InvalidProfile), entry => ConvertNode(entry.Value), StringComparer.Ordinal),
        YamlSequenceNode sequence => sequence.Children.Select(ConvertNode).ToArray(),
        YamlScalarNode scalar => ConvertScalar(scalar),
        _ => throw new InvalidDataException(InvalidProfile)
    };

    /// <summary>
    /// Only plain scalars are typed, so a quoted "443" stays a string. For plain ones, "~", "null"
    /// and empty become null and "true" or "false" become booleans. "443" becomes a long, "1.5" a
    /// double, "1e400" stays a string because it is not finite, and "yes" stays a string.
    /// </summary>
    private static object? ConvertScalar(YamlScalarNode scalar)
    {
        var value = scalar.Value;
        if (value is null || scalar.Style != ScalarStyle.Plain) return value;
        if (value is "" or "~" || value.Equals("null", StringComparison.OrdinalIgnoreCase)) return null;
        if (bool.TryParse(value, out var boolean)) return boolean;
        if (long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var integer)) return integer;
        if ((value.Contains('.') || value.Contains('e', StringComparison.OrdinalIgnoreCase)) && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) && double.IsFinite(number)) return number;
        return value;
    }

    /// <summary>
    /// Appends 32 hex digits from a new GUID and retries until the name is not yet taken; the
    /// result is added to occupied.
    /// </summary>
    private static string ReserveName(string prefix, HashSet<string> occupied)
    {
        string name;
        do name = $"{prefix}-{Guid.NewGuid():N}"; while (!occupied.Add(name));
        return name;
    }

    /// <summary>
    /// Rewrites the server while keeping TLS and HTTP identity on the declared host. For example, a
    /// trojan node without sni gets sni set to its servername or the old host. A vmess node with
    /// tls true and no servername gets servername set to its sni or the old host.
    /// </summary>
    private static Dictionary<string, object?> ReplaceHost(Dictionary<string, object?> proxy, string original, string replacement)
    {
        proxy["server"] = replacement;
        var type = proxy["type"] as string;
        var serverName = proxy.GetValueOrDefault("servername") as string ?? proxy.GetValueOrDefault("server-name") as string ?? original;
        var usesTls = proxy.GetValueOrDefault("tls") is true || proxy.ContainsKey("reality-opts");
        if (type is "trojan" or "anytls" or "hysteria" or "hysteria2" or "tuic" || (type == "http" && usesTls))
        {
            if (string.IsNullOrEmpty(proxy.GetValueOrDefault("sni") as string)) proxy["sni"] = serverName;
        }
        else if (usesTls && string.IsNullOrEmpty(proxy.GetValueOrDefault("servername") as string)) proxy["servername"] = proxy.GetValueOrDefault("sni") as string ?? serverName;

        // WebSocket and xhttp transports get the old host as Host header or host option unless one
        // is already set. The Host header check ignores case.
        switch ((proxy.GetValueOrDefault("network") as string)?.ToLowerInvariant())
        {
            case "ws":
                var ws = CopyOptions(proxy, "ws-opts");
                var headers = CopyOptions(ws, "headers");
                if (!headers.Keys.Contains("Host", StringComparer.OrdinalIgnoreCase)) headers["Host"] = original;
                ws["headers"] = headers;
                proxy["ws-opts"] = ws;
                break;
            case "xhttp":
                var xhttp = CopyOptions(proxy, "xhttp-opts");
                if (string.IsNullOrEmpty(xhttp.GetValueOrDefault("host") as string)) xhttp["host"] = original;
                proxy["xhttp-opts"] = xhttp;
                break;
        }
        return proxy;
    }

    /// <summary>
    /// Always returns a new map, so edits never touch a dictionary shared with the kept copy.
    /// </summary>
    private static Dictionary<string, object?> CopyOptions(Dictionary<string, object?> source, string key) =>
        source.GetValueOrDefault(key) is Dictionary<string, object?> options
            ? new(options, StringComparer.Ordinal)
            : new(StringComparer.Ordinal);

    /// <summary>
    /// Single-member proxy groups, taken from the first 512 groups, are treated as aliases for
    /// their member.
    /// </summary>
    private static List<string> ReadRules(YamlMappingNode root)
    {
        var aliases = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var group in Sequence(Get(root, "proxy-groups")).OfType<YamlMappingNode>().Take(512))
        {
            var name = Text(Get(group, "name"));
            if (name is null || Get(group, "proxies") is not YamlSequenceNode { Children.Count: 1 } members) continue;
            var target = Text(members.Children[0]);
            if (target is not null) aliases[name] = target;
        }

        var rules = new List<string>(LocalRules);
        // At most 12000 rules are read. Ones over 1024 bytes or with control characters are
        // skipped, and so are unlisted kinds and ones with the wrong field count or an extra field
        // other than no-resolve.
        foreach (var rule in Sequence(Get(root, "rules")).Take(12000).Select(Text).OfType<string>())
        {
            if (Encoding.UTF8.GetByteCount(rule) > 1024 || rule.Any(char.IsControl)) continue;
            var parts = rule.Split(',', StringSplitOptions.TrimEntries);
            var kind = parts[0].ToUpperInvariant();
            // A MATCH with one target ends the list, so later subscription rules are ignored and
            // no MATCH,GLOBAL is appended.
            if (kind == "MATCH" && parts.Length == 2 && parts[1].Length > 0) { rules.Add($"MATCH,{ManagedTarget(parts[1], aliases)}"); return rules; }
            if (parts.Length is < 3 or > 4 || !RuleKinds.Contains(kind) || parts[1].Length == 0 || parts[2].Length == 0
                || parts.Length == 4 && !parts[3].Equals("no-resolve", StringComparison.OrdinalIgnoreCase)) continue;
            var suffix = parts.Length == 4 ? ",no-resolve" : "";
            rules.Add($"{kind},{parts[1]},{ManagedTarget(parts[2], aliases)}{suffix}");
        }
        // Without a MATCH rule, unmatched traffic falls through to the GLOBAL group.
        rules.Add("MATCH,GLOBAL");
        return rules;
    }

    /// <summary>
    /// Follows aliases until no alias exists or a name repeats; given A to B and B to A, starting
    /// at A stops at A. Only DIRECT, REJECT and REJECT-DROP survive, upper-cased, and every other
    /// target, node names included, becomes GLOBAL.
    /// </summary>
    private static string ManagedTarget(string target, Dictionary<string, string> aliases)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        while (aliases.TryGetValue(target, out var next) && seen.Add(target)) target = next;
        var upper = target.ToUpperInvariant();
        return upper is "DIRECT" or "REJECT" or "REJECT-DROP" ? upper : "GLOBAL";
    }

    private static Dictionary<string, string[]> ReadHostPins(YamlNode? section, List<Dictionary<string, object?>> proxies)
    {
        var pins = new Dictionary<string, string[]>(StringComparer.Ordinal);
        // A missing section, a non-mapping section or one with more than 2048 entries gives no
        // pins.
        if (section is not YamlMappingNode mapping || mapping.Children.Count > 2048) return pins;

        var exact = new Dictionary<string, string[]>(StringComparer.Ordinal);
        var inherited = new Dictionary<string, string>(StringComparer.Ordinal);
        var covered = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (key, value) in mapping.Children)
        {
            var host = HostDomain(Text(key));
            if (host is null) continue;
            // A host listed twice, even under different spellings that normalize alike, is dropped
            // entirely, and later repeats stay dropped.
            if (!covered.Add(host)) { exact.Remove(host); inherited.Remove(host); continue; }

            // A value is either a list of up to 16 IP addresses, stored in canonical form with
            // duplicates removed, or a single domain whose pins it inherits.
            var raws = value is YamlSequenceNode sequence ? sequence.Children.Select(Text).Select(text => text?.Trim()).ToArray() : new[] { Text(value)?.Trim() };
            if (raws.Length is < 1 or > 16) continue;
            if (raws.All(text => text is not null && text.Length <= 45 && IsIpAddress(text)))
                exact[host] = raws.Select(text => IPAddress.Parse(text!).ToString()).Distinct(StringComparer.Ordinal).ToArray();
            else if (raws.Length == 1 && HostDomain(raws[0]) is { } target)
                inherited[host] = target;
        }

        // Each distinct server domain follows inherited links for at most 8 steps until it hits an
        // address list. For example, if A inherits from B and B lists addresses, A is pinned to
        // B's addresses. Cycles stop once a name repeats.
        foreach (var server in proxies.Select(proxy => HostDomain(proxy.GetValueOrDefault("server") as string)).OfType<string>().Distinct(StringComparer.Ordinal))
        {
            var host = server;
            var seen = new HashSet<string>(StringComparer.Ordinal);
            while (seen.Count < 8 && seen.Add(host))
            {
                if (exact.TryGetValue(host, out var addresses)) { pins[server] = addresses; break; }
                if (!inherited.TryGetValue(host, out host)) break;
            }
        }
        return pins;
    }

    /// <summary>
    /// Addresses with a '%' scope suffix are not treated as IP addresses.
    /// </summary>
    private static bool IsIpAddress(string host) => !host.Contains('%') && IPAddress.TryParse(host, out _);
    /// <summary>
    /// Only dotted domain names qualify, so single-label names and IP literals are never pin keys.
    /// </summary>
    private static string? HostDomain(string? raw) => raw is not null && NormalizeHost(raw) is { Length: > 0 } host && host.Contains('.') && !IsIpAddress(host) ? host : null;
    /// <summary>
    /// Returns the host trimmed and lower-cased, without one trailing dot, or null when it is empty
    /// or longer than 253 characters. A name is also rejected when any label is empty, longer than
    /// 63 characters, starts or ends with '-', or holds characters other than ASCII letters, digits
    /// and '-'.
    /// </summary>
    private static string? NormalizeHost(string raw)
    {
        var host = raw.Trim().ToLowerInvariant(); if (host.EndsWith('.')) host = host[..^1];
        if (host.Length is < 1 or > 253) return null;
        if (IsIpAddress(host)) return host;
        return host.Split('.').All(label => label.Length is >= 1 and <= 63 && label[0] != '-' && label[^1] != '-' && label.All(character => char.IsAsciiLetterOrDigit(character) || character == '-')) ? host : null;
    }

    internal static JsonElement ToJson(Dictionary<string, object?> definition)
    {
        // Display-only keys are removed before conversion, so tags never reach the tunnel records.
        var element = TunnelWire.Value(definition
            .Where(option => option.Key is not ("tag" or "tags" or "country" or "region"))
            .ToDictionary(option => option.Key, option => option.Value, StringComparer.Ordinal));
        // The result is read back through the same reader FromTunnel uses, and the result is
        // discarded; any exception raised there reaches the caller.
        TunnelProfile.ReadProxy(element);
        return element;
    }
}
