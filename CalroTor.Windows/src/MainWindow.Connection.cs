/*
 * The main window's connection and remote configuration. The connection runs the proxy core from
 * the protected install folder when there is one (else from its setting), and reaches the tunnel
 * helper through the installed tunnel service when this process may use it, else by launching
 * the elevated helper. Its state files and the configuration cache live in the user data folder.
 */
using System.IO;
using CalroTor.Core.Services;
using CalroTor.Windows.ViewModels;

namespace CalroTor.Windows;

sealed partial class MainWindow
{
	readonly ConnectionController connection = new(App.Brand.InstallationId, Path.Combine(App.UserDataDirectory, "core"),
		GetProtectedCoreExecutable(), LaunchTunnel, GetRestrictedTunnelServiceExecutable());
	readonly RemoteConfigurationLoader remote = new(App.UserDataDirectory);

	/// <summary>Falls back to the cached configuration, whose result is then marked IsCached.</summary>
	Task<RemoteConfigurationResult> LoadRemoteConfigurationAsync(CancellationToken cancellationToken) =>
		remote.LoadForStartupAsync(App.Brand.OssUrls, cancellationToken);
}
