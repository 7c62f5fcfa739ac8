/*
 * The startup step that hands off to a legacy desktop update before the per-user mutex is taken.
 */
using CalroTor.Core.Services;

namespace CalroTor.Windows.Platform;

internal static class LegacyDesktopUpdate
{
    /// <summary>
    /// True when startup was handed to another process and this one should exit. This build knows
    /// no legacy desktop layout to hand off to, so startup always continues here.
    /// </summary>
    internal static bool TryRedirectStartup(BrandConfiguration brand, bool continued) => false;
}
