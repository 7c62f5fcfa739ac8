/*
 * Which subscription nodes the app shows, as the remote configuration sets it: whether
 * Shadowsocks nodes appear, the node ids to hide, name replacements, and whether the
 * subscription's own host names are kept. MihomoProfileProcessor hands these to MihomoProfile.Parse.
 */
namespace CalroTor.Core.Models;

public sealed record NodeVisibility(
    bool ShowShadowsocks = true,
    IReadOnlySet<string>? HiddenNodeIds = null,
    IReadOnlyDictionary<string, string>? Replacements = null,
    bool UseSubscriptionHosts = false);
