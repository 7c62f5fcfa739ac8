/*
 * Turns the subscription bytes that the panel returns into a MihomoProfile, applying the node
 * visibility from the remote configuration; without one, MihomoProfile.Parse's defaults apply.
 */
using CalroTor.Core.Models;

namespace CalroTor.Core.Connection;

public sealed class MihomoProfileProcessor
{
    public MihomoProfile Build(byte[] subscription, NodeVisibility? visibility)
    {
        var shown = visibility ?? new NodeVisibility();
        return MihomoProfile.Parse(subscription, shown.ShowShadowsocks, shown.HiddenNodeIds, shown.Replacements, shown.UseSubscriptionHosts);
    }
}
