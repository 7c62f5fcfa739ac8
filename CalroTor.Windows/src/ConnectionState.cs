/*
 * The states the connection controller moves through. Idle is the same value as Disconnected and
 * Faulted the same as Failed: the home page names the resting state Idle, and the settings page
 * names the state that needs a restore Faulted.
 */
namespace CalroTor.Windows;

internal enum ConnectionState
{
    Disconnected,
    Connecting,
    Connected,
    Disconnecting,
    Failed,
    Idle = Disconnected,
    Faulted = Failed
}
