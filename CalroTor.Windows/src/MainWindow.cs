/*
 * Builds and drives the main window around the connection service: it manages the taskbar and
 * notification-area icons, the close-to-tray behaviour, the feedback bar and the home page, and it
 * finds and launches the install's helper executables. Before any helper path is returned or
 * launched, GetProtectedRuntimeDirectory, HasProtectedInstallPath, IsProtectedDirectory,
 * IsProtectedFile and HasProtectedAccess check the registry's install record and the owner and
 * access list of each file and folder. Connection events are handed to the dispatcher and merged
 * through the redraw timer into RefreshConnectionUi. That method rebuilds the home page only when
 * CurrentHomeSnapshot differs from the snapshot BuildHome last recorded.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net.Security;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using CalroTor.Core.Connection;
using CalroTor.Core.Services;
using CalroTor.Windows.Platform;
using CalroTor.Windows.Views;
using Forms = System.Windows.Forms;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using KeyEventHandler = System.Windows.Input.KeyEventHandler;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;

namespace CalroTor.Windows;

sealed partial class MainWindow : Window
{
	/// <summary>
	/// Sets the window's large icon at the system icon size scaled by the current DPI, so 32 pixels
	/// at 150% scaling becomes 48. Failures to load or convert the icon are swallowed and the
	/// previous icon stays in place.
	/// </summary>
	void UpdateTaskbarIcon()
	{
		// The handle is 0 until the window source exists, and no icon is set once the window is
		// allowed to close.
		nint handle = new WindowInteropHelper(this).Handle;
		if (handle == 0 || canClose)
			return;
		try
		{
			Stream? stream = Application.GetResourceStream(IconUri)?.Stream;
			using (stream)
			{
				if (stream is null)
					return;
				DpiScale dpi = VisualTreeHelper.GetDpi(this);
				int iconWidth = (int)Math.Round(SystemParameters.IconWidth * dpi.DpiScaleX),
					iconHeight = (int)Math.Round(SystemParameters.IconHeight * dpi.DpiScaleY);
				using Icon source = new(stream, iconWidth, iconHeight);
				// The clone keeps its own handle after the source is disposed, and the window is
				// pointed at it before the previous icon is released, so the window never holds a
				// disposed icon.
				Icon candidate = (Icon)source.Clone();
				SendMessageW(handle, SetIconMessage, IconBig, candidate.Handle);
				taskbarIcon?.Dispose();
				taskbarIcon = candidate;
			}
		}
		catch (Exception error) when (error is IOException or ArgumentException or ExternalException)
		{
		}
	}
	void InstallTray()
	{
		try
		{
			using Stream stream = Application.GetResourceStream(IconUri)!.Stream;
			using Icon source = new(stream, 32, 32);
			// The cloned icon is kept in a field because the tray keeps using it after the source
			// is disposed.
			trayIcon = (Icon)source.Clone();
			// The tooltip is clipped to 63 characters as a length limit for the notification text.
			tray = new()
			{
				Icon = trayIcon,
				Text = Title[..Math.Min(Title.Length, 63)],
				Visible = true
			};
			tray.DoubleClick += (_, _) => ShowMainWindow();
			UpdateTrayMenu();
		}
		catch (Exception error) when (error is IOException or ArgumentException or ExternalException)
		{
			// On failure no tray is left behind, and WindowClosing then quits instead of hiding
			// the window.
			tray?.Dispose();
			tray = null;
			trayIcon?.Dispose();
		}
	}
	/// <summary>
	/// Rebuilds the whole context menu so its localized captions follow the current language. The
	/// new menu is attached before the old one is disposed, so the tray never refers to a disposed
	/// menu.
	/// </summary>
	void UpdateTrayMenu()
	{
		if (tray == null)
			return;
		Forms.ContextMenuStrip? old = tray.ContextMenuStrip;
		Forms.ContextMenuStrip menu = new();
		menu.Items.Add(L("打开主窗口", "Open Main Window"), null, (_, _) => ShowMainWindow());
		menu.Items.Add(new Forms.ToolStripSeparator());
		menu.Items.Add(L($"退出 {Title}", $"Quit {Title}"), null, async (_, _) =>
			await QuitAsync());
		tray.ContextMenuStrip = menu;
		old?.Dispose();
	}
	/// <summary>
	/// Does nothing while the app is quitting or closing, so a tray click cannot bring a window
	/// back during shutdown.
	/// </summary>
	public void ShowMainWindow()
	{
		if (quitting || canClose)
			return;
		if (!IsVisible)
			Show();
		if (WindowState == WindowState.Minimized)
			WindowState = WindowState.Normal;
		Activate();
	}
	/// <summary>
	/// Closing normally hides the window to the tray and only quits when no visible tray icon
	/// exists. The close goes ahead only after canClose has been set.
	/// </summary>
	async void WindowClosing(object? sender, CancelEventArgs args)
	{
		if (canClose)
			return;
		// The cancel flag has to be set before any await, because the event source reads the
		// arguments as soon as this async void handler yields.
		args.Cancel = true;
		if (quitting || updateHandoffPending)
			return;
		if (tray is { Visible: true })
		{
			Hide();
		}
		else await QuitAsync();
	}
	internal Task<bool> QuitForUninstallAsync() =>
		QuitAsync(forUninstall: true);
	/// <summary>
	/// The timer is stopped and started again so each new message gets the full display period
	/// instead of what remained from the previous one.
	/// </summary>
	void ShowFeedback(string text, bool isError = false)
	{
		feedbackText.Text = text;
		feedbackText.SetResourceReference(TextBlock.ForegroundProperty, isError ? "DangerBrush" : "AccentBrush");
		feedbackBar.Visibility = Visibility.Visible;
		feedbackTimer.Stop();
		feedbackTimer.Start();
	}
	/// <summary>
	/// Builds a centred card with an icon glyph, a bold title, muted detail text and an optional
	/// action button. Every child and every text block is centred, and the card keeps at least 158
	/// units of height.
	/// </summary>
	Border Message(string title, string detail, Button? action = null, string glyph = "\uE946")
	{
		StackPanel content = LayoutFactory.Stack(LayoutFactory.Icon(glyph, 24, "AccentBrush"),
			LayoutFactory.Gap(LayoutFactory.Text(title, 17, "TextBrush", true), 9, 0, 0, 0), LayoutFactory.Gap(LayoutFactory.Text(detail, 13, "MutedBrush"), 5, 0, 0, 0));
		if (action != null)
			content.Children.Add(LayoutFactory.Gap(action, 14, 0, 0, 0));
		foreach (FrameworkElement child in content.Children.OfType<FrameworkElement>())
		{
			child.HorizontalAlignment = HorizontalAlignment.Center;
			if (child is TextBlock text)
				text.TextAlignment = TextAlignment.Center;
		}
		Border card = LayoutFactory.Card(content, 24, "SurfaceBrush", 16);
		card.MinHeight = 158;
		content.VerticalAlignment = VerticalAlignment.Center;
		return card;
	}
	/// <summary>
	/// Only http and https addresses are opened through the shell. Other schemes are ignored
	/// without any message, and a launch failure goes to reportFailure when one is given, otherwise
	/// to the feedback bar.
	/// </summary>
	void OpenBrowser(Uri url, Action<string>? reportFailure = null)
	{
		if (url.Scheme != Uri.UriSchemeHttps && url.Scheme != Uri.UriSchemeHttp)
			return;
		try
		{
			Process.Start(new ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true });
		}
		catch (Exception error) when (error is Win32Exception or InvalidOperationException)
		{
			string message = L("无法打开网页。", "Couldn't open the web page.");
			if (reportFailure is null)
				ShowFeedback(message, true);
			else reportFailure(message);
		}
	}
	/// <summary>
	/// Returns the application directory only when the uninstall registry entry has InstallLayout
	/// equal to 2 and a fully qualified InstallLocation on a fixed drive with a three-character
	/// root such as "C:\". The volume mount point lookup must also succeed, and a marker file of at
	/// most 64 bytes must contain exactly the installation id. Any path or permission error yields
	/// null.
	/// </summary>
	static string? GetProtectedRuntimeDirectory()
	{
		try
		{
			using RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
				Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
			using RegistryKey? uninstall = baseKey.OpenSubKey($@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{App.Brand.InstallationId}");
			if (uninstall?.GetValue("InstallLayout") is int layoutMarker &&
				layoutMarker == 2 &&
				uninstall.GetValue("InstallLocation", null,
					RegistryValueOptions.DoNotExpandEnvironmentNames) is string configuredRoot &&
				Path.IsPathFullyQualified(configuredRoot) &&
				Path.GetPathRoot(configuredRoot) is { Length: 3 } volumeRoot)
			{
				DriveInfo drive = new(volumeRoot);
				StringBuilder volumeName = new(64);
				if (drive.DriveType == DriveType.Fixed &&
					GetVolumeNameForVolumeMountPointW(volumeRoot,
						volumeName, volumeName.Capacity) &&
					uninstall.GetValue("MachinePayloadAtRoot") is null or int
						and 1)
				{
					string root = Path.TrimEndingDirectorySeparator(
						Path.GetFullPath(configuredRoot));
					// MachinePayloadAtRoot must be missing or equal 1. With 1 the payload sits in
					// the root itself, otherwise in the "app" subfolder.
					string app = uninstall.GetValue("MachinePayloadAtRoot")
						is int and 1 ? root : Path.Combine(root, "app");
					string marker = Path.Combine(root, InstallMarkerName);
					return HasProtectedInstallPath(root, app) &&
						IsProtectedFile(marker) &&
						new FileInfo(marker).Length <= 64 &&
						File.ReadAllText(marker) ==
							App.Brand.InstallationId ? app : null;
				}
			}
			return null;
		}
		catch (Exception error) when (IsInstallationPathError(error))
		{
			return null;
		}
	}
	/// <summary>
	/// Returns the core executable only when the runtime directory passes its checks, the "core"
	/// folder is neither a reparse point nor modifiable by others, and the executable file passes
	/// IsProtectedFile.
	/// </summary>
	static string? GetProtectedCoreExecutable()
	{
		string? directory = GetProtectedRuntimeDirectory();
		if (directory == null)
			return null;
		try
		{
			string core = Path.Combine(directory, "core");
			string executable = Path.Combine(core, "mihomo.exe");
			return IsProtectedDirectory(new DirectoryInfo(core),
					ModifyObject) && IsProtectedFile(executable)
				? executable : null;
		}
		catch (Exception error) when (IsInstallationPathError(error))
		{
			return null;
		}
	}
	/// <summary>
	/// The display name becomes a file name, so any invalid file-name character stops the launch.
	/// The elevation folder, the launcher and the tunnel payload are all checked before anything is
	/// started.
	/// </summary>
	static Process? LaunchTunnel(TunnelLaunchRequest request)
	{
		string? directory = GetProtectedRuntimeDirectory();
		if (directory == null ||
			App.Brand.DisplayName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
			return null;
		string elevationDirectory = Path.Combine(directory, "elevation");
		string executable = Path.Combine(elevationDirectory,
			App.Brand.DisplayName + ".exe");
		string payload = Path.Combine(directory,
			App.Brand.InstallationId + ".Tunnel.exe");
		try
		{
			if (!IsProtectedDirectory(new DirectoryInfo(elevationDirectory),
				ModifyObject) || !IsProtectedFile(executable) ||
				!IsProtectedFile(payload))
				return null;
		}
		catch (Exception error) when (IsInstallationPathError(error))
		{
			return null;
		}
		// The runas verb needs shell execution and raises an elevation prompt. Exceptions from
		// Process.Start are not caught here and reach the caller.
		return Process.Start(new ProcessStartInfo
		{
			FileName = executable,
			WorkingDirectory = directory,
			UseShellExecute = true,
			Verb = "runas",
			ArgumentList =
			{
				"--calrotor-tunnel",
				request.Token.ToString("N"),
				request.ClientPid.ToString(CultureInfo.InvariantCulture),
				request.ClientSid
			}
		});
	}
	/// <summary>
	/// Returns the tunnel executable only for a restricted-token process, and only when the install
	/// record marks DesktopTunnelService as 1 and its DesktopOwnerSid matches the current user's
	/// SID exactly (ordinal comparison).
	/// </summary>
	static string? GetRestrictedTunnelServiceExecutable()
	{
		if (!DesktopProcessPermissions.UsesRestrictedToken)
			return null;
		string? directory = GetProtectedRuntimeDirectory();
		if (directory == null)
			return null;
		try
		{
			using WindowsIdentity currentUser = WindowsIdentity.GetCurrent();
			using RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
				Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
			using RegistryKey? uninstall = baseKey.OpenSubKey($@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{App.Brand.InstallationId}");
			if (uninstall?.GetValue("DesktopTunnelService") is not int marker ||
				marker != 1 || currentUser.User is not { } owner ||
				!string.Equals(uninstall.GetValue("DesktopOwnerSid") as string,
					owner.Value, StringComparison.Ordinal))
				return null;
			string executable = Path.Combine(directory, App.Brand.InstallationId + ".Tunnel.exe");
			return IsProtectedFile(executable) ? executable : null;
		}
		catch (Exception error) when (IsInstallationPathError(error))
		{
			return null;
		}
	}
	/// <summary>
	/// Lists the exception types that the path checks turn into "not protected".
	/// FileNotFoundException and DirectoryNotFoundException are IOException subclasses, so a
	/// missing file or folder also ends as null.
	/// </summary>
	static bool IsInstallationPathError(Exception error) =>
		error is ArgumentException or IOException or UnauthorizedAccessException
			or System.Security.SecurityException;
	/// <summary>
	/// Checks the app folder, then walks from the root up to the volume root with rights that
	/// depend on the level. For a root of C:\Apps\X, C:\Apps\X is checked for ModifyObject, C:\Apps
	/// for ReplaceChild and C:\ for ReplaceVolumeChild.
	/// </summary>
	static bool HasProtectedInstallPath(string root, string app)
	{
		if (!IsProtectedDirectory(new DirectoryInfo(app), ModifyObject))
			return false;
		for (DirectoryInfo? item = new(root); item != null; item = item.Parent)
		{
			int rights = item.Parent is null ? ReplaceVolumeChild
				: item.FullName.Equals(root, StringComparison.OrdinalIgnoreCase)
					? ModifyObject : ReplaceChild;
			if (!IsProtectedDirectory(item, rights))
				return false;
		}
		return true;
	}
	/// <summary>
	/// A reparse point fails even when it is a directory, so links and junctions cannot redirect
	/// the path.
	/// </summary>
	static bool IsProtectedDirectory(DirectoryInfo directory, int rights) =>
		(directory.Attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) ==
		FileAttributes.Directory && HasProtectedAccess(directory.GetAccessControl(
			AccessControlSections.Access | AccessControlSections.Owner), rights);
	static bool IsProtectedFile(string path)
	{
		FileInfo file = new(path);
		// File.GetAttributes throws for a missing path, which the callers catch and treat as a
		// failed check.
		return (File.GetAttributes(path) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) == 0 &&
			HasProtectedAccess(file.GetAccessControl(AccessControlSections.Access | AccessControlSections.Owner), ModifyObject);
	}
	/// <summary>
	/// Reads the raw security descriptor and requires both a DACL and an owner. Every entry that
	/// applies to the object itself must be a known entry. Any non-deny entry that grants one of
	/// the requested rights must belong to a principal accepted by IsTrustedPrincipal. Finally the
	/// owner must pass the same test, or an allow entry for the SID "S-1-3-4" must be present.
	/// </summary>
	static bool HasProtectedAccess(FileSystemSecurity access, int rights)
	{
		RawSecurityDescriptor descriptor = new(
			access.GetSecurityDescriptorBinaryForm(), 0);
		RawAcl? dacl = descriptor.DiscretionaryAcl;
		SecurityIdentifier? owner = descriptor.Owner;
		if (dacl is null || owner is null)
			return false;
		bool trustsAuthenticatedSystem = false;
		foreach (GenericAce ace in dacl)
		{
			// Inherit-only entries apply only to children, not to this object, so they are
			// skipped.
			if ((ace.AceFlags & AceFlags.InheritOnly) != 0)
				continue;
			if (ace is not KnownAce known)
				return false;
			trustsAuthenticatedSystem |=
				ace is CommonAce common &&
				common.AceQualifier == AceQualifier.AccessAllowed &&
				!common.IsCallback &&
				known.SecurityIdentifier.Value == "S-1-3-4";
			bool denies = ace is QualifiedAce
			{
				AceQualifier: AceQualifier.AccessDenied
			};
			// A deny entry can only remove rights, so it never fails the check.
			if ((known.AccessMask & rights) != 0 && !denies &&
				!IsTrustedPrincipal(known.SecurityIdentifier))
				return false;
		}
		return IsTrustedPrincipal(owner) || trustsAuthenticatedSystem;
	}
	/// <summary>
	/// Accepts LocalSystem, the built-in Administrators group and one fixed service SID.
	/// </summary>
	static bool IsTrustedPrincipal(SecurityIdentifier identity) =>
		identity.IsWellKnown(WellKnownSidType.LocalSystemSid) ||
		identity.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid) ||
		identity.Value == "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464";
	/// <summary>
	/// Clearing homeSnapshot makes the next RefreshConnectionUi see a difference and rebuild the
	/// home page.
	/// </summary>
	void ResetHomeFields()
	{
		sessionClock = null;
		homeDetail = null;
		uploadRate = null;
		downloadRate = null;
		homeSnapshot = null;
	}
	/// <summary>
	/// The event may be raised on another thread, so the work is moved to the dispatcher unless the
	/// dispatcher is shutting down.
	/// </summary>
	void ConnectionChanged(object? sender, EventArgs args)
	{
		if (!Dispatcher.HasShutdownStarted)
			_ = Dispatcher.InvokeAsync(QueueConnectionRedraw);
	}
	void QueueConnectionRedraw()
	{
		// Starting the timer only when it is idle merges a burst of changes into one redraw.
		if (!lifetime.IsCancellationRequested && !redraw.IsEnabled)
			redraw.Start();
	}
	/// <summary>
	/// The header, the settings status, the home rates, the node dialog and the update check
	/// refresh on every tick, while the home page is rebuilt only when its snapshot changed. A
	/// status message is shown once per change, and a blank message only resets the remembered one.
	/// </summary>
	void RefreshConnectionUi()
	{
		if (quitting || lifetime.IsCancellationRequested)
			return;
		UpdateHeaderStatus();
		refreshSettingsStatus?.Invoke();
		if (!starting && page == "overview" && CurrentHomeSnapshot() != homeSnapshot)
			RenderPage();
		UpdateHomeRates();
		refreshNodeDialog?.Invoke();
		RefreshConnectedUpdateCheck();
		string notice = connection.StatusMessage;
		if (notice == previousConnectionNotice)
			return;
		previousConnectionNotice = notice;
		if (string.IsNullOrWhiteSpace(notice))
			return;
		ShowFeedback(TranslateConnectionMessage(notice), connection.HasError);
	}
	/// <summary>
	/// Arm order matters: the connection state wins first, then configuration loading, then a
	/// missing panel, whose title depends on the configuration failure kind.
	/// </summary>
	string ConnectionTitle => connection.State switch
	{
		ConnectionState.Connecting => L("正在连接", "Connecting"),
		ConnectionState.Connected => L("已连接", "Connected"),
		ConnectionState.Disconnecting => L("正在断开", "Disconnecting"),
		ConnectionState.Failed when connection.HasPendingSystemProxyRestore => L("需要恢复代理设置", "Proxy settings need restoring"),
		ConnectionState.Failed => L("需要恢复网络设置", "Network settings need restoring"),
		_ when LoadingConfiguration => L("正在加载服务配置", "Loading service configuration"),
		_ when panel == null => configurationFailure?.Kind switch
		{
			RemoteConfigurationError.TrustUnpinned or
				RemoteConfigurationError.CertificateMissing =>
				L("等待部署服务配置",
					"Service Configuration Setup Required"),
			RemoteConfigurationError.ConfigurationInvalid or
				RemoteConfigurationError.SignatureInvalid =>
				L("服务配置校验失败",
					"Service Configuration Verification Failed"),
			RemoteConfigurationError.CertificateUnavailable =>
				L("配置服务器连接失败",
					"Configuration Server Unreachable"),
			_ => L("服务配置未就绪", "Service Configuration Unavailable")
		},
		_ => L("已断开", "Disconnected")
	};
	/// <summary>
	/// After the active states, the arms fall through in order: configuration, sign-in, node
	/// selection and finally Connect.
	/// </summary>
	string ConnectionAction => connection.State switch
	{
		ConnectionState.Connecting => L("取消连接", "Cancel Connection"),
		ConnectionState.Connected => L("断开连接", "Disconnect"),
		ConnectionState.Disconnecting => L("正在断开", "Disconnecting"),
		ConnectionState.Failed => L("重试恢复", "Retry Restore"),
		_ when panel == null => LoadingConfiguration ? L("正在加载配置", "Loading Configuration") : L("重新加载配置", "Reload Configuration"),
		_ when session == null && restoringSession => L("正在恢复登录", "Restoring Sign-In"),
		_ when session == null => L("登录账户", "Sign In"),
		_ when connection.SelectedNode == null => L("查看节点", "View Nodes"),
		_ => L("连接节点", "Connect")
	};
	string ConnectionDetail => connection.State switch
	{
		ConnectionState.Connected => L("累计连接时间 ", "Connected for ") + Elapsed(),
		ConnectionState.Connecting => L("正在检查节点连通性。", "Checking node connectivity."),
		ConnectionState.Disconnecting => L("正在断开连接并恢复网络设置。", "Closing the connection and restoring network settings."),
		ConnectionState.Failed when connection.HasPendingSystemProxyRestore => L("选择「重试恢复」还原连接前的代理设置。", "Choose Retry Restore to restore your previous proxy settings."),
		ConnectionState.Failed => L("选择「重试恢复」清理全局模式的网络连接。", "Choose Retry Restore to clean up the Global Mode connection."),
		_ when panel == null => ConfigurationUnavailableDetail,
		_ when session == null && restoringSession => L("正在验证此设备保存的登录会话。", "Verifying the sign-in saved on this device."),
		_ when session == null => L("登录后可同步套餐下的节点。", "Sign in to load the nodes included in your plan."),
		_ when nodesLoading => L("正在读取订阅节点…", "Loading subscription nodes…"),
		_ when connection.SelectedNode == null => L("暂无可用节点。", "No nodes available."),
		_ when connection.Mode == RouteMode.Global => L("点击右侧按钮，授权后连接全局模式", "Use the power button to authorize and connect in Global Mode."),
		_ => L("点击右侧按钮建立安全连接", "Use the power button to connect.")
	};
	string MarkerBrush => connection.State switch
	{
		ConnectionState.Connected => "SignalBrush",
		ConnectionState.Failed => "WarningBrush",
		ConnectionState.Connecting or ConnectionState.Disconnecting => "AccentBrush",
		_ => "MutedBrush"
	};
	/// <summary>
	/// Nodes can be chosen only while the state is Disconnected or Connected and nothing is
	/// quitting, handing off, loading or updating.
	/// </summary>
	bool CanSelectNode => !quitting && !updateHandoffPending && !nodesLoading &&
		!connection.IsUpdating && connection.State is ConnectionState.Disconnected or ConnectionState.Connected;
	void UpdateHeaderStatus()
	{
		if (headerStatus == null || headerDot == null)
			return;
		headerStatus.Text = ConnectionTitle;
		headerDot.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, MarkerBrush);
	}
	/// <summary>
	/// Holds every value the home page layout depends on, so a change to any of them triggers a
	/// rebuild.
	/// </summary>
	HomeSnapshot CurrentHomeSnapshot() => new(connection.State, connection.Mode,
		connection.SelectedNode, QuickNodesKey(), connection.IsUpdating,
		panel != null, LoadingConfiguration, session != null, nodesLoading,
		LoadingSignInNodes, updateHandoffPending);
	string QuickNodesKey() => string.Join('\u001f', QuickNodes()
		.Select(node => node.Id + ":" + node.FlagCode)) + ":" + SelectedNodeBadge();
	/// <summary>
	/// A node whose latency entry exists but is null is excluded, while unmeasured nodes stay. The
	/// rest are ordered by delay, with unknown delays last, and the first three are taken. For
	/// latencies {a:120, b:null} and a node c with its own Latency 80, the result is c, a.
	/// </summary>
	ProxyNode[] QuickNodes() => connection.Nodes
		.Where(node => !connection.Latencies.TryGetValue(node.Id, out int? delay) || delay != null)
		.OrderBy(node => NodeDelay(node) ?? int.MaxValue)
		.Take(3)
		.ToArray();
	/// <summary>
	/// A measured entry wins even when it is null, and only without one does the node's own Latency
	/// apply.
	/// </summary>
	int? NodeDelay(ProxyNode node) =>
		connection.Latencies.TryGetValue(node.Id, out int? delay) ? delay : node.Latency;
	/// <summary>
	/// The snapshot is recorded before building, so RefreshConnectionUi compares later states
	/// against this build.
	/// </summary>
	FrameworkElement BuildHome()
	{
		homeSnapshot = CurrentHomeSnapshot();
		StackPanel content = LayoutFactory.Stack(BuildHero());
		if (connection.Nodes.Count > 0)
			content.Children.Add(LayoutFactory.Gap(BuildQuickNodes(), 16, 0, 0, 0));
		Border modes = BuildModes();
		Border live = BuildLiveNetwork();
		Grid lower = new();
		lower.RowDefinitions.Add(new() { Height = GridLength.Auto });
		lower.RowDefinitions.Add(new() { Height = GridLength.Auto });
		lower.ColumnDefinitions.Add(new() { Width = new(1.08, GridUnitType.Star) });
		lower.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
		LayoutFactory.Put(lower, modes, 0, 0);
		LayoutFactory.Put(lower, live, 1, 0);
		// Below 680 units of width the live-network card moves under the mode card and both span
		// the two columns.
		lower.SizeChanged += (_, _) =>
		{
			bool stack = lower.ActualWidth < 680;
			Grid.SetColumnSpan(modes, stack ? 2 : 1);
			Grid.SetColumn(live, stack ? 0 : 1);
			Grid.SetColumnSpan(live, stack ? 2 : 1);
			Grid.SetRow(live, stack ? 1 : 0);
			live.Margin = stack ? new(0, 16, 0, 0) : new(16, 0, 0, 0);
		};
		// The side-by-side margin is set up front because SizeChanged only fires after the first
		// layout pass.
		live.Margin = new(16, 0, 0, 0);
		content.Children.Add(LayoutFactory.Gap(lower, 16, 0, 0, 7));
		UpdateHomeRates();
		ScrollViewer view = LayoutFactory.Scroll(content);
		if (!LoadingSignInNodes)
			return view;
		// While sign-in nodes load, the page is disabled and covered by a translucent veil with a
		// centred status card. Later children of the grid draw on top of earlier ones.
		view.IsEnabled = false;
		Border veil = new()
		{
			Opacity = 0.28,
			CornerRadius = new(16)
		};
		veil.SetResourceReference(Border.BackgroundProperty, "TextBrush");
		Border status = LayoutFactory.Card(LoadingView.CreateContent(L("正在加载线路，请稍后", "Loading routes, please wait")), 24, "SurfaceBrush", 16);
		status.MinWidth = 248;
		status.HorizontalAlignment = HorizontalAlignment.Center;
		status.VerticalAlignment = VerticalAlignment.Center;
		Grid loading = new();
		loading.Children.Add(view);
		loading.Children.Add(veil);
		loading.Children.Add(status);
		return loading;
	}
}
