/*
 * Records for a tunnel node's id, proxy JSON and optional original JSON, and host address pins.
 */
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CalroTor.Core.Connection;

internal sealed record TunnelNode(
    string Id,
    JsonElement Proxy,
    JsonElement? Original);

internal sealed record TunnelHostPin(string Host, string[] Addresses);
