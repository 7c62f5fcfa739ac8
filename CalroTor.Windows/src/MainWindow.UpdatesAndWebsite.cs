/*
 * Checks for newer client releases, offers them in a modal update dialog, starts the installer,
 * and opens the provider's website, signing in automatically when it can. An automatic check runs
 * CheckAutomaticUpdateAsync, which gets a release from ResolveWindowsReleaseAsync and stores it in
 * pendingAutomaticUpdate. QueueAutomaticUpdatePrompt shows that release through
 * ShowUpdateDialogAsync only while the main window is on the overview page, visible, active and
 * not minimized. After the dialog closes, ShowUpdateDialogAsync reads what UpdateDialogController
 * recorded, may run InstallUpdateAsync, and then either keeps or disposes the download. Opening
 * the website is guarded by websiteOpenRequest, whose presence marks an open in progress and
 * disables both website buttons.
 */
using CalroTor.Core;
using CalroTor.Core.Connection;
using CalroTor.Core.Platform;
using CalroTor.Core.Services;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using CalroTor.Windows.Platform;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;
using DrawingImaging = System.Drawing.Imaging;
using WinCursors = System.Windows.Input.Cursors;

namespace CalroTor.Windows;

internal sealed partial class MainWindow : Window
{
	/// <summary>
	/// Pack URIs resolve to resources compiled into the application assembly, not to files on disk.
	/// </summary>
	private static readonly Uri IconUri = new("pack://application:,,,/Assets/CalroTor.ico");
	private static readonly Uri WindowCaptionIconUri = new("pack://application:,,,/Assets/WindowCaption.ico");
	private static readonly Uri LogoUri = new("pack://application:,,,/Assets/logo.png");
	/// <summary>
	/// Each entry holds a page key, Chinese and English titles and descriptions, a glyph and a
	/// shortcut key. Keys such as "overview" are the values compared against page elsewhere in this
	/// class.
	/// </summary>
	private static readonly PageInfo[] Pages =
	[
		new("overview", "首页", "Home", "查看连接状态，选择节点和连接模式。", "View connection status, choose a node and change routing mode.", "\uE80F", Key.D1),
		new("store", "购买套餐", "Buy a Plan", "查看可购买的套餐和计费周期。", "Browse available plans and billing periods.", "\uE719", Key.D4),
		new("invite", "邀请好友", "Invite Friends", "获取邀请码，分享给好友。", "Get an invite code to share with friends.", "\uE8FA", Key.D8),
		new("orders", "订单记录", "Order History", "查看套餐订单和处理状态。", "View your plan orders and their status.", "\uE8A5", Key.D9),
		new("traffic", "流量明细", "Data Usage", "查看账户流量用量与本月记录。", "View your data allowance and this month's records.", "\uE9D9", Key.D7),
		new("support", "在线客服", "Support", "发起在线对话或提交工单。", "Start a live chat or submit a ticket.", "\uE8BD", Key.D6),
		new("settings", "设置", "Settings", "管理外观、语言、代理与更新。", "Manage appearance, language, proxy settings and updates.", "\uE713", Key.D3),
		new("account", "我的账户", "My Account", "", "", "\uE77B", Key.D5)
	];
	private static readonly TimeSpan HomeSubscriptionInterval = TimeSpan.FromMinutes(2);

	// Queues an update prompt when a newer published version, not yet shown
	// in this process, is available for the current scope and route.
	private async Task CheckAutomaticUpdateAsync(UpdateScope scope, UpdateRoute route)
	{
		// Skips the check while an installer handoff is pending, or when the scope or route has
		// been replaced since the check was started.
		if (updateHandoffPending || !IsCurrentAutomaticUpdate(scope, route))
		{
			return;
		}
		// Without a parseable installed version there is nothing to compare against, so no check
		// is made.
		ReleaseVersion? installed = ReleaseVersion.Parse(brand.Version);
		if (installed is null) return;
		CancelAutomaticUpdate();
		// The queued prompt is cleared before the new request starts, so a release found under an
		// earlier scope can't be shown after this check begins.
		pendingAutomaticUpdate = null;
		// The request is linked to the window lifetime, so closing the window cancels it. The
		// outer finally disposes it after the inner finally has used it.
		CancellationTokenSource request = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
		try
		{
			// The route is recorded with the request so that the finally below clears only its own
			// entry.
			automaticUpdateRequest = (request, route);
			try
			{
				(WindowsRelease? release, bool fromCache) = await ResolveWindowsReleaseAsync(scope, request.Token, route);
				ReleaseVersion? published = release is null ? null : ReleaseVersion.Parse(release.Version);
				// A release that is not strictly newer is dropped. For example, installed 1.2.0
				// and published 1.2.0 compare to 0, so nothing is queued. A release taken from
				// cached configuration, or a version already shown in this process, is never
				// prompted.
				if (request.IsCancellationRequested || !IsCurrentAutomaticUpdate(scope, route) || fromCache ||
					release is null || published is null ||
					published.CompareTo(installed) <= 0 || shownUpdateVersions.Contains(published)) return;
				// Let the startup surface stabilize before interrupting.
				pendingAutomaticUpdate = (release, published, scope, route);
				QueueAutomaticUpdatePrompt();
			}
			catch (Exception)
			{
			}
			finally
			{
				// A newer check that replaced automaticUpdateRequest keeps its own entry. Errors
				// are swallowed by the empty catch, so a failed but uncancelled check still
				// reaches this point.
				if (automaticUpdateRequest?.Request == request)
				{
					automaticUpdateRequest = null;
					if (!request.IsCancellationRequested && IsCurrentAutomaticUpdate(scope, route))
					{
						// The route is marked as checked whenever the request finished uncancelled
						// under a current scope, whether or not a release was found.
						checkedConnectedUpdateRoute = route;
					}
				}
			}
		}
		finally
		{
			request.Dispose();
		}
	}

	// Prefers the service's release metadata. On a panel failure or an
	// unparsable version it falls back to the release in the remote
	// configuration, flagged when that configuration came from the cache.
	private async Task<(WindowsRelease? release, bool fromCache)>
		ResolveWindowsReleaseAsync(UpdateScope scope, CancellationToken cancellationToken,
			UpdateRoute? route = null)
	{
		// The scope is checked again after each await, so a result that arrives for a replaced
		// scope is not returned.
		ThrowIfUpdateSuperseded(scope, cancellationToken);
		if (scope.Client is { } client)
		{
			WindowsRelease? release = null;
			try
			{
				// With both a route and an account, the release is fetched through the connected
				// route's local proxy port. Otherwise the client makes a direct request.
				release = route is { } checkedRoute && scope.Account is { } account
					? await client.WindowsReleaseOnConnectedRouteAsync(
						account,
						checkedRoute.LocalProxyPort,
						cancellationToken)
					: await client.WindowsReleaseAsync(cancellationToken, scope.Account);
			}
			catch (PanelException)
			{
			}
			ThrowIfUpdateSuperseded(scope, cancellationToken);
			// A release whose version can't be parsed is handled like a failed request and falls
			// through to the configuration.
			if (release is not null && ReleaseVersion.Parse(release.Version) is not null)
			{
				return (release, false);
			}
		}

		// The configuration is loaded on the thread pool. Its IsCached flag becomes
		// fromCache, which CheckAutomaticUpdateAsync treats as a reason not to prompt.
		var loaded = await Task.Run(
			() => LoadRemoteConfigurationAsync(cancellationToken),
			cancellationToken);
		ThrowIfUpdateSuperseded(scope, cancellationToken);
		return (loaded.Configuration.WindowsUpdate, loaded.IsCached);
	}

	private void QueueAutomaticUpdatePrompt()
	{
		// A cheap pre-check avoids queuing dispatcher work when the prompt clearly can't be shown
		// yet.
		if (updateHandoffPending ||
			pendingAutomaticUpdate is null ||
			page != "overview" ||
			!IsVisible ||
			!IsActive ||
			WindowState == WindowState.Minimized)
		{
			return;
		}

		// Background priority runs after pending input and rendering. State can change before the
		// callback runs, so every condition is checked again inside it.
		_ = Dispatcher.InvokeAsync(async () =>
		{
			if (pendingAutomaticUpdate is not { } pending) return;
			// A prompt that is stale, or whose version was already shown, is discarded.
			if (!IsCurrentAutomaticUpdate(pending.Scope, pending.Route) ||
				shownUpdateVersions.Contains(pending.Version))
			{
				pendingAutomaticUpdate = null;
				return;
			}
			// If the prompt is blocked only for now, it stays pending. The finally of
			// ShowUpdateDialogAsync calls this method again, so the prompt can still appear later.
			if (updateDialog is not null || updateHandoffPending || starting || connection.IsUpdating || page != "overview" ||
				!IsVisible || !IsActive || WindowState == WindowState.Minimized ||
				OwnedWindows.Cast<Window>().Any(window => window.IsVisible)) return;
			// The prompt is cleared before the await, so a re-entrant call finds nothing to show.
			pendingAutomaticUpdate = null;
			await ShowUpdateDialogAsync(pending.Release, pending.Route);
		}, DispatcherPriority.Background);
	}

	private async Task ShowUpdateDialogAsync(WindowsRelease? initialRelease = null,
		UpdateRoute? initialRoute = null)
	{
		// The scope is captured once and compared again after the dialog closes, before any
		// install.
		UpdateScope scope = CurrentUpdateScope;
		// An automatic prompt, which passes initialRelease, also needs its route to still be
		// current. A manual open passes no release and needs no route.
		if (updateDialog is not null || updateHandoffPending ||
			connection.State == ConnectionState.Connecting ||
			!IsCurrentUpdateScope(scope) ||
			(initialRelease is not null &&
				(initialRoute is not { } requestedRoute ||
					!IsCurrentAutomaticUpdate(scope, requestedRoute)))) return;
		Window dialog = new()
		{
			Owner = this,
			Title = L("软件更新", "Software Updates"),
			Width = 520,
			Height = 390,
			MinWidth = 380,
			MinHeight = 280,
			WindowStartupLocation = WindowStartupLocation.CenterOwner,
			ShowInTaskbar = false,
			FontFamily = FontFamily,
			FontSize = FontSize,
			Icon = Icon,
			Language = Language,
			UseLayoutRounding = true
		};
		// A resource reference, unlike a copied value, follows later changes to the theme brush.
		dialog.SetResourceReference(Control.BackgroundProperty, "WindowBrush");
		using CancellationTokenSource request = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
		string checking = L("正在检查更新…", "Checking for Updates…");
		TextBlock headline = LayoutFactory.Text(initialRelease is null ? checking : L("发现新版本", "Update Available"),
			19, "TextBrush", true);
		TextBlock notice = LayoutFactory.Gap(LayoutFactory.Text("", 12, "WarningBrush"), top: 4);
		notice.Visibility = Visibility.Collapsed;
		AutomationProperties.SetHeadingLevel(headline, AutomationHeadingLevel.Level1);
		// Polite live settings make screen readers announce changes to the headline and notice
		// text.
		AutomationProperties.SetLiveSetting(headline, AutomationLiveSetting.Polite);
		AutomationProperties.SetLiveSetting(notice, AutomationLiveSetting.Polite);
		// Page header: decorative header icon + page title.
		DockPanel header = new();
		Border icon = LayoutFactory.Gap(WorkspaceStyle.WorkspaceIcon("\uE777", true, 40), right: 12);
		DockPanel.SetDock(icon, Dock.Left);
		header.Children.Add(icon);
		header.Children.Add(new Border
		{
			Child = LayoutFactory.Stack(headline, notice),
			VerticalAlignment = VerticalAlignment.Center
		});
		// Update progress bar at 4px height.
		ProgressBar progress = new();
		progress.Height = 4;
		progress.Visibility = Visibility.Collapsed;
		progress.SetResourceReference(Control.ForegroundProperty, "AccentBrush");
		AutomationProperties.SetName(progress, checking);
		Grid installedRow = SettingsRow(L("当前版本", "Installed Version"), LayoutFactory.Text(brand.Version, 14,
			"AccentTextBrush", true));
		TextBlock publishedVersion = LayoutFactory.Text(initialRelease?.Version ?? "", 14, "AccentTextBrush", true);
		StackPanel publishedRow = LayoutFactory.Stack(LayoutFactory.Gap(LayoutFactory.Divider(), top: 10, bottom: 10),
			SettingsRow(L("发布版本", "Published Version"), publishedVersion));
		// The published-version row stays hidden until a release is known.
		publishedRow.Visibility = initialRelease is null ? Visibility.Collapsed : Visibility.Visible;
		Border versions = LayoutFactory.Card(LayoutFactory.Stack(installedRow, publishedRow), 14, "SurfaceBrush", 12);
		TextBlock notesHeading = LayoutFactory.Text(L("更新说明", "Release Notes"), 13, "TextBrush", true);
		AutomationProperties.SetHeadingLevel(notesHeading, AutomationHeadingLevel.Level2);
		TextBlock notesText = LayoutFactory.Text("", 13, "MutedBrush");
		Border notes = LayoutFactory.Card(LayoutFactory.Stack(notesHeading, LayoutFactory.Gap(notesText, top: 8)), 14, "SurfaceBrush", 12);
		notes.Visibility = Visibility.Collapsed;
		// Release version/change-log region with independent scrolling.
		ScrollViewer body = LayoutFactory.Scroll(LayoutFactory.Stack(header, LayoutFactory.Gap(progress, top: 14), LayoutFactory.Gap(versions, top: 14),
			LayoutFactory.Gap(notes, top: 12)));
		// IsCancel lets the Esc key close the dialog.
		Button close = new() { Content = L("关闭", "Close"), IsCancel = true, MinWidth = 78, MinHeight = 44 };
		// Starts empty and is handed to the controller together with the other elements.
		ContentControl action = new();
		StackPanel buttons = LayoutFactory.Row(close, action);
		buttons.HorizontalAlignment = HorizontalAlignment.Right;
		StackPanel footer = LayoutFactory.Gap(buttons, top: 16);
		DockPanel.SetDock(footer, Dock.Bottom);
		DockPanel root = new() { Margin = new Thickness(24) };
		// The footer is added before the body so that it docks to the bottom. The last child, the
		// body, fills the remaining space.
		root.Children.Add(footer);
		root.Children.Add(body);
		dialog.Content = root;
		UpdateDialogController controller = new()
		{
			Window = this,
			initialRelease = initialRelease,
			initialRoute = initialRoute,
			scope = scope,
			dialog = dialog,
			request = request,
			token = request.Token,
			checking = checking,
			headline = headline,
			notice = notice,
			progress = progress,
			publishedVersion = publishedVersion,
			publishedRow = publishedRow,
			notesText = notesText,
			notes = notes,
			close = close,
			action = action,
			pending = Task.CompletedTask
		};
		bool transferred = false;
		// Without a release, the check starts on Loaded. With a release already known, the
		// controller starts once the content has rendered.
		if (initialRelease is null)
		{
			dialog.Loaded += controller.OnCheckClicked;
		}
		else
		{
			dialog.ContentRendered += controller.OnContentRendered;
		}
		dialog.Closing += controller.OnClosing;
		dialog.Closed += controller.OnDialogClosed;
		// While this field is set, automatic prompts and further dialogs are refused.
		updateDialog = dialog;
		try
		{
			// ShowDialog blocks until the dialog closes. Awaiting controller.pending afterwards
			// lets any controller work still in flight finish before an install starts.
			dialog.ShowDialog();
			await controller.pending;
			// An install runs only if the controller recorded both a version and executable and a
			// download, and the scope hasn't changed.
			if (controller.install is { } update && controller.download is not null &&
				IsCurrentUpdateScope(scope))
				transferred = await InstallUpdateAsync(controller.download, update.Version, update.Executable, scope);
		}
		finally
		{
			// The field is cleared only if it still refers to this dialog.
			if (ReferenceEquals(updateDialog, dialog)) updateDialog = null;
			// After a successful handoff, the installer file is preserved for the installer. In
			// every other case the download is disposed.
			if (transferred) controller.download?.PreserveForInstallation();
			else controller.download?.Dispose();
			controller.ClearHandoffHold();
			// Once the window lifetime has ended, no further prompt or redraw is queued.
			if (!lifetime.IsCancellationRequested)
			{
				QueueAutomaticUpdatePrompt();
				QueueConnectionRedraw();
			}
		}
	}

	private string? GetVerifiedInstallerVersion(WindowsUpdateDownload download, WindowsRelease release,
		FileVersionInfo info)
	{
		// The installer must carry the client's exact display name and a product version equal to
		// the published one. For example, "2.1.0" against "2.1.0" compares to 0 and passes.
		if (!string.Equals(info.ProductName, brand.DisplayName, StringComparison.Ordinal) ||
			ReleaseVersion.Parse(info.ProductVersion) is not { } installed ||
			ReleaseVersion.Parse(release.Version) is not { } published ||
			installed.CompareTo(published) != 0) return null;
		string fileName = Path.GetFileNameWithoutExtension(download.InstallerFileName);
		// The suffix is the text after the last hyphen. "Client-2.1.0-arm64" gives "ARM64". With
		// no hyphen, LastIndexOf returns -1, the slice starts at 0, and the whole name becomes the
		// suffix.
		string suffix = fileName[(fileName.LastIndexOf('-') + 1)..].ToUpperInvariant();
		Architecture? architecture = suffix switch
		{
			"X64" => Architecture.X64,
			"ARM64" => Architecture.Arm64,
			"X86" => Architecture.X86,
			_ => null
		};
		// An unrecognised suffix is accepted. A recognised one must match the operating system's
		// architecture.
		return architecture is null || architecture == RuntimeInformation.OSArchitecture
			? info.ProductVersion : null;
	}

	/// <summary>
	/// Wrong size and hash mismatch share one integrity message. Unlisted kinds and any other
	/// exception get the generic network message.
	/// </summary>
	private string DownloadErrorMessage(Exception error) => error is WindowsUpdateDownloadException downloadError
		? downloadError.Kind switch
		{
			WindowsUpdateDownloadError.MissingChecksum =>
				L("未找到此版本的校验信息，请稍后重试。",
					"No checksum was found for this release. Try again later."),
			WindowsUpdateDownloadError.WrongSize or WindowsUpdateDownloadError.HashMismatch =>
				L("安装包未通过完整性校验，请重新下载。",
					"The installer failed its integrity check. Download it again."),
			WindowsUpdateDownloadError.InvalidInstaller =>
				L("安装包与当前客户端或发布版本不匹配。",
					"The installer doesn't match this client or the published version."),
			WindowsUpdateDownloadError.Storage =>
				L("无法保存安装包，请检查磁盘空间和权限。",
					"Couldn't save the installer. Check available disk space and permissions."),
			WindowsUpdateDownloadError.TooLarge =>
				L("安装包超出允许的大小。", "The installer exceeds the allowed size."),
			_ => L("暂时无法下载更新，请检查网络后重试。",
				"Couldn't download the update. Check your network and try again.")
		}
		: L("暂时无法下载更新，请检查网络后重试。",
			"Couldn't download the update. Check your network and try again.");

	private async Task<bool> InstallUpdateAsync(WindowsUpdateDownload download, string version, string executable,
		UpdateScope scope)
	{
		// Installs only while disconnected, and only when the installed executable matches,
		// ignoring case, the one recorded when the download was verified.
		if (!IsCurrentUpdateScope(scope) ||
			connection.State != ConnectionState.Disconnected ||
			!string.Equals(GetUpdateExecutable(), executable, StringComparison.OrdinalIgnoreCase)) return false;
		try
		{
			ShowFeedback(L("网络设置已恢复，正在退出并安装更新…", "Network settings restored. Closing the client to install the update…"), false);
			// The handoff is disposed when this method leaves, after QuitAsync has returned.
			using var handoff = await WindowsUpdateInstaller.StartAsync(
				download.InstallerPath, download.Sha256, executable,
				brand.InstallationId, version, English);
			// Returning false here makes the caller dispose the download instead of preserving it.
			if (!IsCurrentUpdateScope(scope))
			{
				ShowFeedback(L("更新信息已变更，请重新检查更新。",
					"The update information changed. Check for updates again."), true);
				return false;
			}
			// QuitAsync's result decides whether the caller keeps the installer file.
			return await QuitAsync(false, handoff);
		}
		catch (Exception error) when (error is IOException or UnauthorizedAccessException or
			System.ComponentModel.Win32Exception or InvalidOperationException or System.Security.SecurityException)
		{
			// Only the listed exception types are reported here. Any other exception propagates to
			// the caller.
			ShowFeedback(L("无法启动安装程序，请重新检查更新。",
				"Couldn't start the installer. Check for updates again."), true);
			return false;
		}
	}

	internal static string GetUpdateExecutable()
	{
		return UserInstallation.GetInstalledExecutable();
	}

	/// <summary>
	/// A website open already in progress counts as busy, so the buttons can't start a second one.
	/// </summary>
	private bool CanOpenOfficialWebsite =>
		!quitting && !switchingGateway && pendingAccountChange is null &&
		!lifetime.IsCancellationRequested && websiteOpenRequest is null;

	private Button BuildOfficialWebsiteButton(bool sidebar)
	{
		Button button = LayoutFactory.Button("", async () => await OpenOfficialWebsiteAsync(),
			sidebar ? "FlatButton" : null);
		if (sidebar)
		{
			button.HorizontalContentAlignment = HorizontalAlignment.Left;
			button.MinHeight = 43;
			button.Margin = new Thickness(0, 0, 0, 3);
		}
		AutomationProperties.SetHelpText(button, L("在默认浏览器中打开", "Opens in your default browser"));
		UpdateOfficialWebsiteButton(button, sidebar);
		return button;
	}

	private void UpdateOfficialWebsiteButtons()
	{
		// Either button may not have been built yet. Null buttons are ignored by the method below.
		UpdateOfficialWebsiteButton(websiteNavigationButton, true);
		UpdateOfficialWebsiteButton(websiteSupportButton, false);
	}

	private void UpdateOfficialWebsiteButton(Button? button, bool sidebar)
	{
		if (button is null) return;
		string text = websiteOpenRequest is not null
			? L("正在打开网站…", "Opening website…")
			: sidebar
				? L("官方网站", "Official Website")
				: L("打开官网", "Open Website");
		// The sidebar shows a labelled icon and the other button shows plain text. The automation
		// name is set to the text in both cases.
		button.Content = sidebar ? LayoutFactory.LabeledIcon("\uE774", text) : text;
		button.IsEnabled = CanOpenOfficialWebsite;
		AutomationProperties.SetName(button, text);
	}

	private async Task OpenOfficialWebsiteAsync()
	{
		// Without a configured website URL, nothing happens.
		if (!CanOpenOfficialWebsite || configuration?.WebsiteUrl is not { } website) return;
		AccountSession? active = session;
		// With no session there is nothing to sign in with, so the site opens directly without a
		// reachability probe.
		if (active is null)
		{
			OpenBrowser(website);
			return;
		}
		PanelClient? client = panel;
		// The panel, session and revision are captured here so that IsWebsiteOpenCurrent can
		// detect any change made during the awaits.
		long revision = sessionRevision;
		using CancellationTokenSource request = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
		// Setting the request disables both buttons until the finally below clears it.
		websiteOpenRequest = request;
		UpdateOfficialWebsiteButtons();
		try
		{
			// Only the configured service that issued the active session is
			// asked for a sign-in link.
			if (client is not null && client.WebsiteUrl == website &&
				active.PanelUrl == client.GatewayOrigin)
			{
				try
				{
					Uri sessionUrl = await client.QuickWebsiteUrlAsync(
						active, connection.State == ConnectionState.Disconnected, request.Token);
					if (!IsWebsiteOpenCurrent()) return;
					OpenBrowser(sessionUrl);
					return;
				}
				catch (PanelException)
				{
				}
			}
			if (!IsWebsiteOpenCurrent()) return;
			// The reachability probe runs only while disconnected. When connected, unreachable
			// stays false and the site opens.
			bool unreachable = connection.State == ConnectionState.Disconnected &&
				!await PanelClient.CanReachWebsiteAsync(website, serviceUserAgent, request.Token);
			// The state is checked again because a connection may have started during the probe.
			if (unreachable && connection.State == ConnectionState.Disconnected)
			{
				if (IsWebsiteOpenCurrent())
				{
					ShowFeedback(L("当前网络无法连接官方网站。请检查网络，或连接节点后重试。",
						"This network can't reach the official website. Check your connection or connect to a node and try again."),
						true);
				}
				return;
			}
			if (IsWebsiteOpenCurrent())
			{
				OpenWebsiteForManualSignIn(website);
			}
		}
		catch (OperationCanceledException) when (request.IsCancellationRequested)
		{
		}
		finally
		{
			// If CancelOfficialWebsiteOpen already cleared or replaced the request, that method
			// has already refreshed the buttons.
			if (ReferenceEquals(websiteOpenRequest, request))
			{
				websiteOpenRequest = null;
				UpdateOfficialWebsiteButtons();
			}
		}

		// Every captured value must still match, otherwise any result is discarded without opening
		// a browser.
		bool IsWebsiteOpenCurrent() =>
			!quitting && !request.IsCancellationRequested && revision == sessionRevision &&
			ReferenceEquals(websiteOpenRequest, request) &&
			ReferenceEquals(panel, client) && session == active &&
			configuration?.WebsiteUrl == website;
	}

	private void OpenWebsiteForManualSignIn(Uri website)
	{
		// Shown as a warning before the plain site opens in the browser.
		ShowFeedback(L("暂时无法自动登录，请在网站登录。", "Automatic sign-in is unavailable. Sign in on the website."), true);
		OpenBrowser(website);
	}

	private void CancelOfficialWebsiteOpen()
	{
		CancellationTokenSource? request = websiteOpenRequest;
		// The field is cleared before Cancel, so the finally in OpenOfficialWebsiteAsync sees that
		// it was replaced and doesn't refresh the buttons a second time.
		websiteOpenRequest = null;
		request?.Cancel();
		UpdateOfficialWebsiteButtons();
	}

	private void OnTrayShowRequested(object? sender, EventArgs e)
	{
		ShowMainWindow();
	}

	private async void OnTrayExitRequested(object? sender, EventArgs e)
	{
		await QuitAsync(false, null);
	}

	private sealed partial class UpdateDialogController
	{
		/// <summary>
		/// The owning main window.
		/// </summary>
		internal MainWindow Window = null!;
		internal WindowsRelease? initialRelease;
		internal UpdateRoute? initialRoute;
		internal UpdateScope scope;
		internal System.Windows.Window dialog = null!;
		internal CancellationTokenSource request = null!;
		internal CancellationToken token;
		internal string checking = "";
		internal TextBlock headline = null!;
		internal TextBlock notice = null!;
		internal ProgressBar progress = null!;
		internal TextBlock publishedVersion = null!;
		internal StackPanel publishedRow = null!;
		internal TextBlock notesText = null!;
		internal Border notes = null!;
		internal Button close = null!;
		internal ContentControl action = null!;
		/// <summary>
		/// ShowUpdateDialogAsync awaits this task after the dialog closes. It starts completed.
		/// </summary>
		internal Task pending = Task.CompletedTask;
		/// <summary>
		/// ShowUpdateDialogAsync either disposes this download or preserves it for installation
		/// once the dialog is done.
		/// </summary>
		internal WindowsUpdateDownload? download;
		/// <summary>
		/// Together with download, this triggers InstallUpdateAsync after the dialog closes.
		/// </summary>
		internal (string Version, string Executable)? install;
		internal bool downloading;
		internal bool restoring;
		internal bool holdingHandoff;
	}
}
