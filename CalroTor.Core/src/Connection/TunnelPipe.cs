/*
 * Immutable positional records with value equality carry the tunnel service's messages, holding
 * data only and no behaviour.
 */
using System;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text.Json;

using CalroTor.Core;

namespace CalroTor.Core.Connection {
    /// <summary>
    /// Value stays a raw JsonElement, so whoever reads the reply decides its shape.
    /// </summary>
    internal sealed record TunnelResponse(int Version, CoreFailure? Failure, JsonElement Value);

    internal sealed record TunnelStart(TunnelProfile Profile, string Selected, int? Port);

    internal sealed record TunnelStarted(int Port, string Device);

    internal sealed record TunnelSelection(string Name, bool Reset);

    internal sealed record TunnelVerification(string Name, int Delay);
}
