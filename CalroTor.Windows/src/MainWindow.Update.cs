/*
 * The update scope and route that the automatic check, the update dialog and the install compare
 * against, and the update dialog's display states. A scope is the panel, the session and a
 * revision that InvalidateUpdateScope bumps; a route is the connection that a connected check went
 * through.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using CalroTor.Core.Services;
using CalroTor.Windows.Platform;

namespace CalroTor.Windows;

sealed partial class MainWindow
{
	long updateScopeRevision;

	UpdateScope CurrentUpdateScope => new(panel!, session!, updateScopeRevision);

	/// <summary>
	/// Null unless connected. A Global Mode (TUN) connection has no local proxy port.
	/// </summary>
	UpdateRoute? CurrentUpdateRoute =>
		connection.State == ConnectionState.Connected && connection.ConnectedAt is { } connectedAt &&
		connection.SelectedNode is { } node
			? new UpdateRoute(connectedAt, node.Id, connection.LocalProxyPort)
			: null;

	bool IsCurrentUpdateScope(UpdateScope scope) =>
		!quitting && !lifetime.IsCancellationRequested && scope == CurrentUpdateScope;

	bool IsCurrentAutomaticUpdate(UpdateScope scope, UpdateRoute route) =>
		IsCurrentUpdateScope(scope) && CurrentUpdateRoute == route;

	void ThrowIfUpdateSuperseded(UpdateScope scope, CancellationToken cancellationToken)
	{
		cancellationToken.ThrowIfCancellationRequested();
		if (!IsCurrentUpdateScope(scope))
			throw new OperationCanceledException(cancellationToken);
	}

	void CancelAutomaticUpdate()
	{
		CancellationTokenSource? request = automaticUpdateRequest?.Request;
		automaticUpdateRequest = null;
		request?.Cancel();
	}

	/// <summary>
	/// Makes every captured scope stale, drops a queued prompt and forgets the checked route, so the
	/// next connected refresh checks again.
	/// </summary>
	void InvalidateUpdateScope()
	{
		updateScopeRevision++;
		pendingAutomaticUpdate = null;
		checkedConnectedUpdateRoute = null;
		CancelAutomaticUpdate();
	}

	/// <summary>
	/// Starts an automatic check once per connected route, and offers a queued prompt again.
	/// </summary>
	void RefreshConnectedUpdateCheck()
	{
		if (starting || quitting || updateHandoffPending || lifetime.IsCancellationRequested)
			return;
		QueueAutomaticUpdatePrompt();
		if (CurrentUpdateRoute is not { } route || route == checkedConnectedUpdateRoute ||
			automaticUpdateRequest?.Route == route)
			return;
		_ = CheckAutomaticUpdateAsync(CurrentUpdateScope, route);
	}

	private sealed partial class UpdateDialogController
	{
		/// <summary>
		/// Closing the dialog cancels the request, so a closed dialog is never current.
		/// </summary>
		bool IsDialogCurrent() =>
			!token.IsCancellationRequested && ReferenceEquals(Window.updateDialog, dialog);

		internal void OnCheckClicked(object? sender, RoutedEventArgs e)
		{
			if (pending.IsCompleted && IsDialogCurrent())
				pending = CheckAsync();
		}

		internal void OnContentRendered(object? sender, EventArgs e)
		{
			if (IsDialogCurrent())
				ShowRelease(initialRelease, false);
		}

		/// <summary>
		/// Network settings being restored for an install are not abandoned halfway.
		/// </summary>
		internal void OnClosing(object? sender, CancelEventArgs e)
		{
			if (restoring)
				e.Cancel = true;
		}

		internal void OnDialogClosed(object? sender, EventArgs e)
		{
			request.Cancel();
		}

		internal void ClearHandoffHold()
		{
			if (!holdingHandoff)
				return;
			holdingHandoff = false;
			Window.updateHandoffPending = false;
		}

		void ShowProgress(string text, bool closable)
		{
			SetSettingsStatus(headline, text);
			notice.Visibility = Visibility.Collapsed;
			progress.IsIndeterminate = true;
			progress.Visibility = Visibility.Visible;
			AutomationProperties.SetName(progress, text);
			action.Content = null;
			close.IsEnabled = closable;
		}

		void ShowIdle()
		{
			progress.Visibility = Visibility.Collapsed;
			close.IsEnabled = true;
		}

		void SetActionButton(Button button)
		{
			button.MinHeight = close.MinHeight;
			button.Margin = new Thickness(8, 0, 0, 0);
			action.Content = button;
		}

		/// <summary>
		/// cached marks a release read from the saved configuration. A newer release is recorded as
		/// shown, so no automatic prompt offers it again in this process.
		/// </summary>
		void ShowRelease(WindowsRelease? release, bool cached)
		{
			ReleaseVersion? published = release is null ? null : ReleaseVersion.Parse(release.Version);
			if (release is null || published is null)
			{
				ShowCheckFailure(Window.L("暂未找到发布信息。", "No published update was found."));
				return;
			}
			publishedVersion.Text = release.Version;
			publishedRow.Visibility = Visibility.Visible;
			if (cached)
				SetSettingsStatus(notice, Window.L("暂时无法连接更新服务器，以下为已保存的发布信息。",
					"Couldn't reach the update server. Showing the saved release information."));
			if (ReleaseVersion.Parse(Window.brand.Version) is { } installed && published.CompareTo(installed) <= 0)
			{
				SetSettingsStatus(headline, Window.L("已是最新版本", "You're Up to Date"));
				action.Content = null;
				return;
			}
			Window.shownUpdateVersions.Add(published);
			SetSettingsStatus(headline, Window.L("发现新版本", "Update Available"));
			if (GetUpdateExecutable() is { } executable)
				ShowDownloadAndInstall(release, executable);
			else
				ShowOpenDownloadPage(release);
		}

		void ShowCheckFailure(string message)
		{
			SetSettingsStatus(headline, Window.L("无法检查更新", "Couldn't Check for Updates"));
			SetSettingsStatus(notice, message);
			SetActionButton(LayoutFactory.Button(Window.L("重试", "Try Again"),
				() => OnCheckClicked(null, new RoutedEventArgs()), "PrimaryButton", null));
		}

		void ShowDownloadAndInstall(WindowsRelease release, string executable)
		{
			SetActionButton(LayoutFactory.Button(Window.L("下载并安装", "Download and Install"),
				() =>
				{
					if (pending.IsCompleted && IsDialogCurrent())
						pending = DownloadAndInstallAsync(release, executable);
				},
				"PrimaryButton", null));
		}

		void ShowOpenDownloadPage(WindowsRelease release)
		{
			SetActionButton(LayoutFactory.Button(Window.L("打开下载页", "Open Download Page"),
				() =>
				{
					if (Uri.TryCreate(release.Url, UriKind.Absolute, out Uri? url))
						Window.OpenBrowser(url, message => SetSettingsStatus(notice, message, true));
				},
				"PrimaryButton", null));
		}
	}
}
