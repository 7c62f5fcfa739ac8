/*
 * Private value records nested in the main window that group page text and shortcut keys,
 * home-screen state flags, the controls of a node row, and the client, account and route details
 * of an update.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using CalroTor.Core.Connection;
using CalroTor.Core.Services;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;

namespace CalroTor.Windows;

internal sealed partial class MainWindow : Window
{
    private sealed record PageInfo(
        string Key,
        string ChineseName,
        string EnglishName,
        string ZhDetail,
        string EnDetail,
        string Glyph,
        System.Windows.Input.Key Shortcut);

    /// <summary>
    /// As a record, two snapshots whose members are all equal compare equal, so a whole home state
    /// can be compared against another in one check.
    /// </summary>
    private sealed record HomeSnapshot(
        ConnectionState State,
        RouteMode Mode,
        ProxyNode? Node,
        string QuickNodesKey,
        bool Updating,
        bool ServiceReady,
        bool LoadingConfiguration,
        bool SignedIn,
        bool NodesLoading,
        bool LoadingSignInNodes,
        bool UpdateHandoffPending);

    private sealed record NodeRow(
        Button Button,
        Border Badge,
        TextBlock Result);

    /// <summary>
    /// Readonly record structs are immutable value types, so each copy holds its own fixed values.
    /// </summary>
    private readonly record struct UpdateScope(
        PanelClient Client,
        AccountSession Account,
        long Revision);

    private readonly record struct UpdateRoute(
        DateTimeOffset ConnectedAt,
        string NodeId,
        int? LocalProxyPort);
}
