/*
 * Runs the main window's startup recovery, its quit sequence and the update dialog's check,
 * download and install flow. Startup recovers an earlier connection on the thread pool and loads
 * configuration only if no connection came back. Quitting disconnects to restore network settings,
 * stops or asks for confirmation if that fails, then commits any update handoff and tears down
 * services before the window may close. The update controller resolves a release, downloads and
 * verifies the installer, then disconnects before closing the dialog with the verified install
 * recorded. After each await, the controller checks IsDialogCurrent before touching the UI, so a
 * dialog that has since closed is left alone.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using CalroTor.Core.Connection;
using CalroTor.Core.Services;

namespace CalroTor.Windows;

sealed partial class MainWindow : Window
{
    /// <summary>
    /// Members start at 1, so the default value 0 names no step; the rest count up to NodesApplied
    /// = 5.
    /// </summary>
    enum StartupStep
    {
        ConfigurationLoaded = 1,
        SessionChecked,
        LoginChecked,
        ProfileFetched,
        NodesApplied
    }

    private sealed partial class UpdateDialogController
    {
        async Task CheckAsync()
        {
            ShowProgress(checking, true);
            publishedRow.Visibility = Visibility.Collapsed;
            notes.Visibility = Visibility.Collapsed;
            try
            {
                // Cancellation is swallowed only once the dialog is no longer current. A
                // cancellation while it is still current falls through to the general catch and
                // shows the retry message.
                try
                {
                    var (release, cached) = await Window.ResolveWindowsReleaseAsync(scope, token, null);
                    // The dialog may have closed while the release was being resolved.
                    if (IsDialogCurrent())
                        ShowRelease(release, cached);
                }
                catch(OperationCanceledException) when(!IsDialogCurrent())
                {
                }
                catch(RemoteConfigurationException error)
                {
                    if (IsDialogCurrent())
                    {
                        // Network and verification failures get fixed wording; any other kind uses
                        // the error's own message in the current language.
                        string message = error.Kind switch
                        {
                            RemoteConfigurationError.Network => Window.L(
                                "无法连接更新服务器，请检查网络后重试。",
                                "Couldn't connect to the update server. Check your network and try again."),
                            RemoteConfigurationError.Verification => Window.L(
                                "无法验证发布信息，请联系 " + Window.brand.DisplayName + " 支持。",
                                "Couldn't verify the published update. Contact " + Window.brand.DisplayName + " support."),
                            _ => error.LocalizedMessage(Window.English)
                        };
                        ShowCheckFailure(message);
                    }
                }
                catch(Exception)
                {
                    if (IsDialogCurrent())
                        ShowCheckFailure(Window.L("请稍后重试。", "Try again later."));
                }
            }
            finally
            {
                // Runs after success and failure alike, so the controls leave the checking state
                // whenever the dialog is still open.
                if (IsDialogCurrent())
                    ShowIdle();
            }
        }

        async Task DownloadAndInstallAsync(WindowsRelease release, string executable)
        {
            // The route is read once, so the whole download uses one route. With no route, the
            // port is null and the flag is false. With a route that has no local proxy port, the
            // flag is true.
            UpdateRoute? route = Window.CurrentUpdateRoute;
            ShowProgress(Window.L("正在下载并校验更新…", "Downloading and Verifying Update…"), true);
            // Progress callbacks check this flag, and the finally block clears it, so reports
            // arriving after the download ends are ignored.
            downloading = true;
            string version;
            try
            {
                try
                {
                    var report = new Progress<WindowsUpdateDownloadProgress>(value =>
                    {
                        // Reports without a positive total size leave the bar indeterminate. For
                        // example, 25 MB of 100 MB sets 25, and Math.Min caps the value at 100 if
                        // more bytes arrive than announced.
                        if (!downloading || !IsDialogCurrent() || value.TotalBytes is not > 0)
                            return;
                        progress.IsIndeterminate = false;
                        progress.Value = Math.Min(100d, (double)value.BytesReceived / value.TotalBytes.Value * 100d);
                    });
                    download = await WindowsUpdateDownloader.DownloadAsync(
                        release,
                        report,
                        token,
                        route?.LocalProxyPort,
                        route is { LocalProxyPort: null },
                        Window.brand.InstallationId);
                    // The dialog closed during the download, so nothing further is shown.
                    if (!IsDialogCurrent())
                        return;

                    FileVersionInfo info = FileVersionInfo.GetVersionInfo(download.InstallerPath);
                    // A missing verified version is turned into an invalid-installer error, which
                    // the catch below handles by disposing the download.
                    version = Window.GetVerifiedInstallerVersion(download, release, info)
                        ?? throw new WindowsUpdateDownloadException(WindowsUpdateDownloadError.InvalidInstaller);
                    // An installer whose version-info comment lacks this exact marker is not run
                    // in-app. The download is released and the user is sent to the download page.
                    if (info.Comments != Platform.WindowsUpdateInstaller.DesktopUpdateComment)
                    {
                        download.Dispose();
                        download = null;
                        ShowIdle();
                        SetSettingsStatus(notice, Window.L("此版本请通过下载页安装。", "Install this version from the download page."), false);
                        ShowOpenDownloadPage(release);
                        return;
                    }
                }
                catch(OperationCanceledException) when(!IsDialogCurrent())
                {
                    return;
                }
                catch(Exception error)
                {
                    // Any failure, including a verification failure raised above, frees the
                    // partial download and offers the download-and-install action again.
                    download?.Dispose();
                    download = null;
                    if (IsDialogCurrent())
                    {
                        ShowIdle();
                        SetSettingsStatus(headline, Window.L("无法准备更新", "Couldn't Prepare Update"), false);
                        SetSettingsStatus(notice, Window.DownloadErrorMessage(error), false);
                        ShowDownloadAndInstall(release, executable);
                    }
                    return;
                }
            }
            finally
            {
                downloading = false;
            }

            // This is reached only after the try completed without returning, so version has been
            // assigned.
            await InstallAsync(version, executable);
        }

        async Task InstallAsync(string version, string executable)
        {
            // The window-level flag makes QuitAsync refuse any quit that carries no update handoff
            // until the hold is cleared.
            holdingHandoff = Window.updateHandoffPending = true;
            Window.pendingAutomaticUpdate = null;
            Window.CancelAutomaticUpdate();
            restoring = true;
            ShowProgress(Window.L("正在恢复网络设置…", "Restoring Network Settings…"), false);
            bool restored = false;
            try
            {
                // Disconnecting restores the network settings. An exception counts as not
                // restored, and so does any end state other than Disconnected.
                await Window.connection.DisconnectAsync();
                restored = Window.connection.State == ConnectionState.Disconnected;
            }
            catch(Exception)
            {
            }
            finally
            {
                restoring = false;
            }

            if (restored && IsDialogCurrent())
            {
                // The verified install is recorded before the dialog closes.
                install = (version, executable);
                dialog.Close();
                return;
            }

            // The hold is released on failure, so ordinary quitting works again.
            ClearHandoffHold();
            if (IsDialogCurrent())
            {
                ShowIdle();
                SetSettingsStatus(headline, Window.L("无法恢复网络设置", "Couldn't Restore Network Settings"), false);
                SetSettingsStatus(notice, Window.L("安装包已校验。请重试恢复网络设置，以继续更新。", "The installer is verified. Restore your network settings to continue updating."), false);
                SetActionButton(LayoutFactory.Button(
                    Window.L("重试恢复网络", "Retry Network Restore"),
                    () =>
                    {
                        // A retry starts only when the previous attempt has finished, so two
                        // restores never overlap.
                        if (pending.IsCompleted && IsDialogCurrent())
                            pending = InstallAsync(version, executable);
                    },
                    "PrimaryButton",
                    null));
            }
        }
    }

    async Task InitializeAsync()
    {
        try
        {
            try
            {
                if (lifetime.IsCancellationRequested)
                    return;

                // The token can stop the task only before it starts. Once recovery runs, it runs
                // to completion.
                await Task.Run(connection.RecoverAsync, lifetime.Token);
            }
            finally
            {
                // Cleared even when recovery throws, so the window never stays in the recovering
                // state.
                recoveringProxy = false;
            }

            // If recovery reconnected, the configuration refresh is skipped.
            if (lifetime.IsCancellationRequested || connection.State == ConnectionState.Connected)
                return;

            await RefreshConfigurationAsync(true);
        }
        catch(OperationCanceledException) when(lifetime.IsCancellationRequested)
        {
        }
        catch(Exception error) when(!lifetime.IsCancellationRequested)
        {
            // Startup errors are reported only while the window's lifetime is still active.
            ShowFeedback(ServiceError(error, L("无法完成启动。", "Couldn't complete startup.")), true);
            UpdateConfigurationUi();
        }
    }

    async Task<bool> QuitAsync(bool forUninstall = false, Platform.WindowsUpdateInstaller.Handoff? update = null)
    {
        // This rejects re-entry, and while an update handoff is pending it accepts only the quit
        // that carries that handoff.
        if (quitting || updateHandoffPending && update == null)
            return false;

        quitting = true;
        bool committed = false;
        try
        {
            CancelOfficialWebsiteOpen();
            InvalidateUpdateScope();
            nodeRequest?.Cancel();
            // Disconnecting first restores the network settings before anything is torn down.
            await connection.DisconnectAsync();

            // An update quit requires exactly Disconnected. A non-update quit is blocked or
            // questioned below only in the Connected state.
            if (update != null && connection.State != ConnectionState.Disconnected)
            {
                ShowFeedback(L("网络设置尚未恢复，更新已停止。", "Update stopped because the network settings haven't been restored."),
                             isError: true);
                return false;
            }

            if (connection.State == ConnectionState.Connected)
            {
                // Uninstalling is refused outright. An ordinary quit asks instead, with No as the
                // default.
                if (forUninstall)
                {
                    if (!IsVisible)
                        Show();
                    Activate();
                    ShowFeedback(L("网络设置尚未恢复，请先重试恢复再卸载。", "Restore the network settings before uninstalling."),
                                 isError: true);
                    return false;
                }

                if (!IsVisible)
                    Show();
                Activate();
                if (MessageBox.Show(
                        this,
                        L("网络设置尚未恢复。仍要退出吗？", "Your network settings haven't been restored. Quit anyway?"),
                        Title,
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning,
                        MessageBoxResult.No) != MessageBoxResult.Yes)
                {
                    return false;
                }
            }

            // The handoff is committed only after every check has passed, and just before teardown
            // begins.
            update?.Commit();
            lifetime.Cancel();
            // Handlers are detached before their sources are disposed.
            supportTickets.Changed -= UpdateSupportNavigationUnread;
            supportTickets.NewReply -= OnNewSupportReply;
            ClearTicketNotifications();
            ticketNotifications?.Dispose();
            supportTickets.Dispose();
            commerce.Dispose();
            connection.Changed -= ConnectionChanged;
            await supportTickets.FlushAsync();
            await connection.DisposeAsync();
            clock.Stop();
            redraw.Stop();
            feedbackTimer.Stop();
            // The menu is captured first, so it can still be disposed after the tray icon that
            // holds it.
            var menu = tray?.ContextMenuStrip;
            tray?.Dispose();
            menu?.Dispose();
            trayIcon?.Dispose();
            // Set immediately before Close. The finally block resets it if teardown did not
            // finish.
            canClose = true;
            Close();
            committed = true;
            return true;
        }
        catch(Exception)
        {
            ShowFeedback(L("无法完成退出，请重试。", "Couldn't complete shutdown. Try again."),
                         isError: true);
            return false;
        }
        finally
        {
            // On any early return or exception, closing is blocked again and the update handoff is
            // aborted. The quitting flag is cleared either way.
            if (!committed)
            {
                canClose = false;
                update?.Abort();
            }
            quitting = false;
            UpdateOfficialWebsiteButtons();
        }
    }

    /// <summary>
    /// Turns a read into a value or null. The flag is true only for a transient panel error, so
    /// callers can retry those. Any other exception gives (null, false).
    /// </summary>
    async Task<(T? Value, bool Transient)> TryAsync<T>(Func<Task<T>> read) where T : class
    {
        try
        {
            return (await read(), false);
        }
        catch(PanelException error) when(error.Kind == PanelErrorKind.Transient)
        {
            return (null, true);
        }
        catch(Exception)
        {
            return (null, false);
        }
    }
}
