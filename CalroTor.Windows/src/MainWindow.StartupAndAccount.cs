/*
 * Runs the main window's startup and account flow. StartAsync shows the startup card, loads the
 * remote configuration, restores the saved session and loads nodes, then swaps in the main layout.
 * Each of five startup steps moves the progress bar only when it follows the last one. Session
 * changes bump sessionRevision so slower restores and sign-ins see they are stale and stop. Each
 * node load owns one CancellationTokenSource. A newer load cancels the older one, and the load or
 * its tag enrichment clears the shared fields and disposes the source once it is done.
 */
namespace CalroTor.Windows;

using CalroTor.Core.Connection;
using CalroTor.Core.Services;
using CalroTor.Windows.Views;
using System.IO;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Resources;
using System.Windows.Threading;
using WinClipboard = System.Windows.Clipboard;

sealed partial class MainWindow : Window
{
    /// <summary>
    /// Builds a theme choice whose dot is filled with the theme's own color. A click saves the
    /// preferences with only Theme replaced, and the current theme is shown as selected.
    /// </summary>
    Button ThemeButton(string key, string color, string label)
    {
        var marker = LayoutFactory.Dot("AccentBrush", 12);
        marker.Fill = LayoutFactory.Color(color);
        return SettingsChoice(
            LayoutFactory.Button(
                LayoutFactory.Row(marker, LayoutFactory.Gap(LayoutFactory.Text(label, 12, "TextBrush", true), 0, 7)),
                () => SavePreferences(preferences with { Theme = key }, true),
                automationName: label
            ),
            preferences.Theme == key,
            L("当前主题", "Current theme")
        );
    }

    /// <summary>
    /// Builds a language choice. A click saves the preferences with only Language replaced, and the
    /// current language is marked as selected.
    /// </summary>
    Button LanguageButton(string language, string name) =>
        SettingsChoice(
            LayoutFactory.Button(
                name,
                () => SavePreferences(preferences with { Language = language }, true)
            ),
            preferences.Language == language,
            L("当前语言", "Current language")
        );

    /// <summary>
    /// Styles a settings button through resource references, so its brushes follow a later theme
    /// change. Only the selected button gets the accent border and an item status for screen
    /// readers. Other buttons keep their default border.
    /// </summary>
    static Button SettingsChoice(Button button, bool selected, string selectedStatus)
    {
        button.SetResourceReference(
            Control.BackgroundProperty,
            selected ? "SelectionBrush" : "SurfaceBrush"
        );
        if (selected)
        {
            button.SetResourceReference(
                Control.BorderBrushProperty,
                "AccentBrush"
            );
            AutomationProperties.SetItemStatus(button, selectedStatus);
        }
        return button;
    }

    /// <summary>
    /// Lays out a settings row with the title, an optional muted detail line, and an actions
    /// element in a two-column, two-row grid.
    /// </summary>
    static Grid SettingsRow(
        string title,
        FrameworkElement actions,
        string? detail = null
    )
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
        var label = LayoutFactory.Stack(LayoutFactory.Text(title, 13, bold: true));
        if (!string.IsNullOrWhiteSpace(detail))
            label.Children.Add(
                LayoutFactory.Gap(LayoutFactory.Text(detail, 12, "MutedBrush"), top: 4)
            );
        label.VerticalAlignment = VerticalAlignment.Center;
        actions.VerticalAlignment = VerticalAlignment.Center;

        LayoutFactory.Put(grid, label);
        LayoutFactory.Put(grid, actions, column: 1);

        // With false, the actions sit in the second row across both columns. With true, they sit
        // in row 0, column 1, beside the label in column 0.
        void ApplyLayout(bool besideLabel)
        {
            Grid.SetRow(label, 0);
            Grid.SetColumn(label, 0);
            Grid.SetColumnSpan(label, besideLabel ? 1 : 2);

            Grid.SetRow(actions, besideLabel ? 0 : 1);
            Grid.SetColumn(actions, besideLabel ? 1 : 0);
            Grid.SetColumnSpan(actions, besideLabel ? 1 : 2);
        }

        // Every size change, including the first layout pass that gives the grid a size, calls
        // ApplyLayout with true.
        void OnSizeChanged(object sender, SizeChangedEventArgs e) => ApplyLayout(true);

        // Sets the starting placement before the grid has been sized.
        ApplyLayout(false);
        grid.SizeChanged += OnSizeChanged;
        return grid;
    }

    /// <summary>
    /// True only while a node load is running, that load was started after a sign-in, it has not
    /// been cancelled, and no newer load has replaced it.
    /// </summary>
    bool LoadingSignInNodes =>
        nodesLoading
        && signInNodeRequest?.IsCancellationRequested == false
        && ReferenceEquals(signInNodeRequest, nodeRequest);

    /// <summary>
    /// Runs startup once per window. startupStarted makes a second call return at once.
    /// </summary>
    async Task StartAsync()
    {
        if (startupStarted)
            return;
        startupStarted = true;
        // Waits at Background priority, so queued higher-priority dispatcher work, such as layout
        // and rendering of the startup card, runs before initialization begins.
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);
        await InitializeAsync();
        if (lifetime.IsCancellationRequested)
            return;
        // If a session exists but the startup bar never reached 5 and the plan shows no issue, the
        // node load failed. The session is then dropped in memory only, the profile is cleared,
        // and the user is asked to sign in again. A plan issue keeps the session so that issue can
        // be shown instead.
        if (
            session is not null
            && !StartupNodesReady
            && CurrentPlanIssue is null
        )
        {
            // Bumping the revision makes any in-flight restore or sign-in treat its result as
            // stale.
            sessionRevision++;
            session = null;
            OnAccountSessionChanged();
            await connection.SetProfileAsync(null);
            sessionNotice ??= L(
                "启动时未能加载订阅，请登录后重试。",
                "Couldn't load the subscription. Sign in to try again."
            );
            // A node error recorded during startup is shown in preference to the session notice,
            // and it is then cleared so it is shown only once.
            ShowFeedback(nodeNotice ?? sessionNotice, true);
            nodeNotice = null;
        }
        // The layout swap is also queued at Background priority. It is skipped if the window's
        // lifetime ended while waiting.
        await Dispatcher.InvokeAsync(
            () =>
            {
                if (!lifetime.IsCancellationRequested)
                    FinishStartup();
            },
            DispatcherPriority.Background
        );
        RefreshConnectedUpdateCheck();
    }

    Task RefreshConfigurationAsync() => RefreshConfigurationAsync(false);

    /// <summary>
    /// The initial load is still allowed while quitting. Later refreshes are not. The
    /// refreshingConfiguration flag stops overlapping refreshes, and recoveringProxy blocks
    /// refreshes entirely.
    /// </summary>
    async Task RefreshConfigurationAsync(bool initialLoad)
    {
        if (recoveringProxy || refreshingConfiguration || (quitting && !initialLoad))
            return;
        refreshingConfiguration = true;
        // Before the first configuration arrives there is no settings page yet, so the whole
        // configuration UI is refreshed. After that, only the settings status callback runs.
        if (panel is null)
            UpdateConfigurationUi();
        else
            refreshSettingsStatus?.Invoke();

        try
        {
            // Loading the configuration and building the panel client both run on the thread pool.
            // The stored copy of the configuration has GatewaySiteKey cleared, while the client is
            // built from the full configuration.
            var (settings, updated) = await Task.Run(
                async () =>
                {
                    var result = initialLoad
                        ? await remote.LoadForStartupAsync(
                            brand.OssUrls,
                            lifetime.Token
                        ).ConfigureAwait(false)
                        : await remote.LoadAsync(
                            brand.OssUrls,
                            lifetime.Token
                        ).ConfigureAwait(false);
                    lifetime.Token.ThrowIfCancellationRequested();
                    var client = result.Configuration.CreatePanelClient(serviceUserAgent);
                    return (
                        result.Configuration with { GatewaySiteKey = null },
                        client
                    );
                },
                lifetime.Token);
            lifetime.Token.ThrowIfCancellationRequested();
            // A result with no client counts as a missing required value, and it goes through the
            // same error path as a failed load.
            if (updated is null)
                throw new RemoteConfigurationException(RemoteConfigurationError.MissingRequiredValue);

            var previous = panel?.GatewayOrigin;
            // When the gateway origin changes, the old session belongs to another server. The
            // proxy must be disconnected, and the session and profile dropped, before the new
            // panel is installed. The first load has no previous origin and skips this.
            if (previous is not null && previous != updated.GatewayOrigin)
            {
                switchingGateway = true;
                InvalidateUpdateScope();
                CancelOfficialWebsiteOpen();
                await connection.DisconnectAsync();
                // If disconnecting did not restore the system proxy, the refresh stops here and
                // keeps the old configuration and panel. The finally block still resets both
                // flags.
                if (connection.State != ConnectionState.Disconnected)
                {
                    ShowFeedback(
                        L(
                            "请先恢复系统代理，再重试配置更新。",
                            "Restore the system proxy before refreshing configuration."
                        ),
                        true
                    );
                    return;
                }
                nodeRequest?.Cancel();
                sessionRevision++;
                session = null;
                sessionNotice = null;
                OnAccountSessionChanged();
                await connection.SetProfileAsync(null);
            }

            // From here on the new panel is in use. Caches and scopes tied to the old one are
            // invalidated, and the startup bar advances from 0 to 1.
            configuration = settings;
            panel = updated;
            switchingGateway = false;
            InvalidateUpdateScope();
            CancelOfficialWebsiteOpen();
            SyncSupportTicketScope();
            configurationFailure = null;
            CompleteStartupStep(StartupStep.ConfigurationLoaded);

            if (session is null)
            {
                // The restore runs synchronously up to its first real await, which sets
                // restoringSession before the UI is updated. The UI can therefore show that a
                // restore is under way.
                var restore = RestoreSessionAsync();
                UpdateConfigurationUi();
                await restore;
            }
            else if (connection.State == ConnectionState.Disconnected)
                await LoadNodesAsync();
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
        }
        catch (Exception error)
        {
            // A failure is recorded as configurationFailure only when no panel has ever loaded. A
            // failed later refresh keeps the working configuration and only shows feedback.
            if (panel is null)
                configurationFailure = error as RemoteConfigurationException;
            ShowFeedback(
                ServiceError(
                    error,
                    L("服务配置暂不可用。", "Service configuration is unavailable.")
                ),
                true
            );
        }
        finally
        {
            switchingGateway = false;
            refreshingConfiguration = false;
            UpdateConfigurationUi();
        }
    }

    /// <summary>
    /// Does nothing during startup or shutdown, because FinishStartup builds the layout itself. The
    /// settings page updates its status in place, and any other page is rendered again.
    /// </summary>
    void UpdateConfigurationUi()
    {
        if (starting || quitting || lifetime.IsCancellationRequested)
            return;
        UpdateShell();
        if (page == "settings")
            refreshSettingsStatus?.Invoke();
        else
            RenderPage();
        refreshNodeDialog?.Invoke();
        RefreshConnectedUpdateCheck();
    }

    /// <summary>
    /// Restores the saved session for the current gateway unless one is active, a restore is
    /// already running, or this origin's saved record could not be saved or removed earlier.
    /// </summary>
    async Task RestoreSessionAsync()
    {
        var client = panel;
        if (
            client is null
            || session is not null
            || quitting
            || restoringSession
            || ignoredSessions.Contains(client.GatewayOrigin)
        )
            return;

        restoringSession = true;
        // The revision is taken before the await. If anything signs in or out during validation,
        // the restored session is discarded.
        var revision = sessionRevision;
        sessionNotice = null;
        try
        {
            var saved = storage.ReadSession(client.GatewayOrigin);
            // With no saved record, the session check is still complete, so startup can move on.
            if (saved is null)
            {
                CompleteStartupStep(StartupStep.SessionChecked);
                return;
            }
            await client.ValidateSessionAsync(saved, lifetime.Token);
            if (
                revision != sessionRevision
                || panel?.GatewayOrigin != client.GatewayOrigin
                || session is not null
                || quitting
            )
                return;
            // Starting the node load before updating the UI means nodesLoading is already set when
            // the shell is redrawn.
            session = saved;
            OnAccountSessionChanged();
            CompleteStartupStep(StartupStep.SessionChecked);
            var nodesLoad = LoadNodesAsync();
            UpdateConfigurationUi();
            await nodesLoad;
        }
        catch (PanelException error)
            when (error.Kind == PanelErrorKind.Authentication)
        {
            // This branch does not check quitting. The record is still deleted unless a newer
            // session or gateway took over.
            if (
                revision != sessionRevision
                || panel?.GatewayOrigin != client.GatewayOrigin
                || session is not null
            )
                return;
            CompleteStartupStep(StartupStep.SessionChecked);
            try
            {
                storage.DeleteSession(client.GatewayOrigin);
                sessionNotice = L(
                    "上次登录已过期，请重新登录。",
                    "Your previous session expired. Sign in again."
                );
            }
            catch (Exception deleteError) when (
                deleteError is IOException or UnauthorizedAccessException
            )
            {
                sessionNotice = L(
                    "登录已过期，无法清除本机记录。",
                    "Your previous session expired and couldn't be removed."
                );
            }
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
        }
        catch (Exception error) when (
            error is IOException or UnauthorizedAccessException
            or CryptographicException or JsonException
        )
        {
            sessionNotice = L(
                "无法读取本机登录记录。",
                "Couldn't read the saved sign-in."
            );
        }
        catch (Exception)
        {
            sessionNotice = L(
                "暂时无法验证上次登录，可重试或重新登录。",
                "Couldn't verify the saved session. Retry or sign in again."
            );
        }
        finally
        {
            // Only the account page is rendered again, because the session notice and sign-in
            // state are shown there.
            restoringSession = false;
            if (!starting && !quitting && !lifetime.IsCancellationRequested)
            {
                UpdateShell();
                if (page == "account")
                    RenderPage();
            }
        }
    }

    /// <summary>
    /// Resets everything tied to the signed-in account, then hands the current panel and session to
    /// support tickets.
    /// </summary>
    void OnAccountSessionChanged()
    {
        CancelOfficialWebsiteOpen();
        shownUpdateVersions.Clear();
        InvalidateUpdateScope();
        ResetSubscription();
        ClearTicketNotifications();
        commerce.SessionChanged();
        SyncSupportTicketScope();
    }

    /// <summary>
    /// Skipped during startup and shutdown. FinishStartup calls it once the layout exists.
    /// </summary>
    void SyncSupportTicketScope()
    {
        if (!starting && !quitting)
            supportTickets.Configure(panel, session);
    }

    /// <summary>
    /// Signs in (non-null) or signs out (null). It throws OperationCanceledException when quitting,
    /// when the session's PanelUrl does not match the current gateway, or when a newer call bumps
    /// the revision during an await.
    /// </summary>
    async Task SetSessionAsync(AccountSession? updated, bool afterSignIn)
    {
        if (quitting)
            throw new OperationCanceledException();
        if (updated is not null && (panel is null || updated.PanelUrl != panel.GatewayOrigin))
            throw new OperationCanceledException();

        // The incremented revision marks this call as the latest. Every later check compares
        // against it, so only the newest sign-in or sign-out takes effect.
        var revision = ++sessionRevision;
        var last = session;
        if (last != updated)
        {
            // pendingAccountChange is cleared only by the call that set it. Example: call A sets
            // 7, call B sets 8, and A's finally leaves 8 in place.
            pendingAccountChange = revision;
            CancelOfficialWebsiteOpen();
            try
            {
                InvalidateUpdateScope();
                nodeRequest?.Cancel();
                await connection.DisconnectAsync();
                // A sign-in needs the proxy to be disconnected. A sign-out goes ahead even when
                // disconnecting failed.
                if (updated is not null && connection.State != ConnectionState.Disconnected)
                    throw new InvalidOperationException(
                        L(
                            "请先恢复系统代理，再重试。",
                            "Restore the system proxy, then try again."
                        )
                    );
            }
            finally
            {
                if (pendingAccountChange == revision)
                {
                    pendingAccountChange = null;
                    UpdateOfficialWebsiteButtons();
                }
            }
        }
        if (quitting || revision != sessionRevision)
            throw new OperationCanceledException();
        sessionNotice = null;

        if (updated is null)
        {
            var previousOrigin = last?.PanelUrl;
            // Signing out removes the saved record. If removal fails, the origin is added to
            // ignoredSessions so RestoreSessionAsync will not sign back in from it.
            if (previousOrigin is not null)
            {
                try
                {
                    storage.DeleteSession(previousOrigin);
                }
                catch (Exception error) when (
                    error is IOException or UnauthorizedAccessException
                )
                {
                    ignoredSessions.Add(previousOrigin);
                    sessionNotice = L(
                        "已退出，无法清除本机登录记录。",
                        "Signed out. The saved session couldn't be removed."
                    );
                    ShowFeedback(sessionNotice, true);
                }
            }
        }

        session = updated;
        OnAccountSessionChanged();
        if (updated is not null)
        {
            try
            {
                // A successful save clears any earlier ignore for this origin, so it can be
                // restored next time.
                storage.SaveSession(updated);
                ignoredSessions.Remove(updated.PanelUrl);
            }
            catch (Exception error) when (
                error is IOException
                or UnauthorizedAccessException
                or CryptographicException
            )
            {
                sessionNotice = L(
                    "无法保存登录会话。",
                    "Couldn't save the sign-in session."
                );
                // When saving fails, the origin is ignored and any partial or older record is
                // deleted. A delete failure is silently accepted because the ignore already blocks
                // restores.
                var origin = updated.PanelUrl;
                ignoredSessions.Add(origin);
                try
                {
                    storage.DeleteSession(origin);
                }
                catch (Exception deleteError) when (
                    deleteError is IOException or UnauthorizedAccessException
                )
                {
                }
                ShowFeedback(sessionNotice, true);
            }
        }
        // The old profile is cleared in every case. The revision and gateway are then checked
        // again, because the await may have let another change in.
        await connection.SetProfileAsync(null);
        if (
            quitting
            || revision != sessionRevision
            || (updated is not null && updated.PanelUrl != panel?.GatewayOrigin)
        )
            throw new OperationCanceledException();
        nodeNotice = null;
        UpdateShell();
        if (updated is null)
            RenderPage();
        else
        {
            // The sign-in node load is not awaited. Passing afterSignIn lets LoadingSignInNodes
            // report it.
            _ = LoadNodesAsync(false, afterSignIn);
        }
    }

    /// <summary>
    /// Downloads the subscription profile, builds the node list and applies it, but only while
    /// disconnected and with a panel, session and configuration present. With feedback set, both
    /// the result and the refusal while connected are shown.
    /// </summary>
    async Task LoadNodesAsync(bool feedback = false, bool afterSignIn = false)
    {
        if (quitting)
            return;
        if (connection.State != ConnectionState.Disconnected)
        {
            if (feedback)
                ShowFeedback(
                    L("请断开连接后再更新线路。", "Disconnect before refreshing nodes."),
                    true
                );
            return;
        }
        if (
            panel is not { } client
            || session is not { } active
            || configuration is not { } settings
        )
            return;

        // A newer load cancels the older one. The token is linked to the window's lifetime, so
        // closing the window cancels it as well.
        nodeRequest?.Cancel();
        var request = CancellationTokenSource.CreateLinkedTokenSource(
            lifetime.Token
        );
        nodeRequest = request;
        signInNodeRequest = afterSignIn ? request : null;
        nodesLoading = true;
        nodeNotice = null;
        QueueConnectionRedraw();

        var enriching = false;
        var subscriptionCheck = BeginSubscriptionCheck();
        PanelSubscription? observedPlan = null;
        // The node metadata request starts now and runs alongside the profile download. Its result
        // is consumed only by EnrichNodeTagsAsync.
        var metadata = ReadNodeMetadataAsync(
            client,
            active,
            request.Token
        );
        try
        {
            // During startup the ticket callback moves the LoginChecked step onto the UI thread.
            // The task is awaited before ProfileFetched, so the steps arrive in order rather than
            // being ignored by CompleteStartupStep.
            var ticketCompletion = Task.CompletedTask;
            void QueueTicketReceivedOnUi() =>
                ticketCompletion = Dispatcher.InvokeAsync(
                    () => CompleteStartupStep(StartupStep.LoginChecked)
                ).Task;
            // Remembers the last subscription passed in and returns true when SubscriptionPlans
            // finds no issue with it at this moment.
            bool PlanHasNoIssue(PanelSubscription subscription)
            {
                observedPlan = subscription;
                return SubscriptionPlans.Issue(
                    subscription,
                    DateTimeOffset.UtcNow
                ) is null;
            }
            var bytes = await client.ProxyProfileAsync(
                active,
                starting ? QueueTicketReceivedOnUi : null,
                PlanHasNoIssue,
                request.Token
            );
            request.Token.ThrowIfCancellationRequested();
            // The observed plan is stored even when no profile bytes come back, so the plan state
            // can still be shown.
            if (observedPlan is not null)
                SetKnownSubscription(
                    subscriptionCheck,
                    observedPlan
                );
            // No profile bytes means there is nothing to apply, and the node list is cleared if
            // still disconnected.
            if (bytes is null)
            {
                if (connection.State == ConnectionState.Disconnected)
                    await connection.SetProfileAsync(
                        null,
                        request.Token
                    );
                return;
            }

            MihomoProfile profile;
            try
            {
                await ticketCompletion;
                request.Token.ThrowIfCancellationRequested();
                CompleteStartupStep(StartupStep.ProfileFetched);
                var visibility = settings.NodeVisibility;
                profile = await Task.Run(
                    () => new MihomoProfileProcessor().Build(
                        bytes,
                        visibility
                    ),
                    request.Token
                );
            }
            finally
            {
                // The raw profile bytes are wiped in every case, whether parsing succeeded, failed
                // or was cancelled.
                CryptographicOperations.ZeroMemory(bytes);
            }
            request.Token.ThrowIfCancellationRequested();
            // A connection may have started during the awaits. In that case the new profile is not
            // applied.
            if (connection.State != ConnectionState.Disconnected)
                return;
            await connection.SetProfileAsync(profile, request.Token);
            request.Token.ThrowIfCancellationRequested();
            // If the connection's node list is not this profile's list object, the profile was not
            // the one applied. The step and the feedback are then skipped.
            if (!ReferenceEquals(connection.Nodes, profile.Nodes))
                return;

            CompleteStartupStep(StartupStep.NodesApplied);
            if (feedback)
                ShowFeedback(L("线路已更新。", "Nodes refreshed."), false);
            nodesLoading = false;
            QueueConnectionRedraw();
            // From here EnrichNodeTagsAsync owns the request and releases it. The finally block
            // below then skips its own cleanup.
            enriching = true;
            _ = EnrichNodeTagsAsync(metadata, profile, request);
        }
        catch (OperationCanceledException) when (request.IsCancellationRequested)
        {
        }
        catch (Exception error)
        {
            // Only the newest load that was not cancelled reports errors. A replaced load ends
            // silently.
            if (
                ReferenceEquals(nodeRequest, request)
                && !request.IsCancellationRequested
            )
            {
                if (observedPlan is not null)
                    SetKnownSubscription(
                        subscriptionCheck,
                        observedPlan
                    );
                nodeNotice = ServiceError(
                    error,
                    L(
                        "无法读取订阅节点，请刷新线路。",
                        "Couldn't read subscription nodes. Try refreshing."
                    )
                );
                if (connection.State == ConnectionState.Disconnected)
                {
                    try
                    {
                        await connection.SetProfileAsync(
                            null,
                            request.Token
                        );
                    }
                    catch (OperationCanceledException) when (request.IsCancellationRequested)
                    {
                        return;
                    }
                }
                // During startup, without explicit feedback, the notice is kept in nodeNotice for
                // StartAsync to show.
                if (feedback || !starting)
                    ShowFeedback(nodeNotice, true);
            }
        }
        finally
        {
            // When enrichment did not take over, this load clears the loading state, but only if
            // no newer load replaced it. It then releases its request.
            if (!enriching)
            {
                if (ReferenceEquals(nodeRequest, request))
                {
                    nodesLoading = false;
                    QueueConnectionRedraw();
                }
                await CompleteNodeRequestAsync(request);
            }
        }
    }

    /// <summary>
    /// Copies tags from the panel's node metadata onto the applied nodes. It looks for an exact
    /// name match first, then a normalized one. Any failure is swallowed, so tags are simply left
    /// off.
    /// </summary>
    async Task EnrichNodeTagsAsync(
        Task<IReadOnlyList<PanelNode>> metadata,
        MihomoProfile profile,
        CancellationTokenSource request
    )
    {
        try
        {
            // The metadata fetch returns an empty list on failure, so enrichment ends here without
            // touching the nodes.
            var entries = await metadata;
            if (entries.Count == 0 || request.IsCancellationRequested)
                return;
            var exact = entries.ToLookup(
                entry => entry.Name,
                StringComparer.Ordinal
            );
            var normalized = entries.ToLookup(
                entry => NormalizeNode(entry.Name),
                StringComparer.Ordinal
            );
            var tags = profile.Nodes
                .Select(node =>
                {
                    // Example: a profile node "HK-01" with no exact entry matches an entry named
                    // "hk 01", because both normalize to "hk01". When names collide, the first
                    // entry wins.
                    var match = exact[node.Name].FirstOrDefault()
                        ?? normalized[
                            NormalizeNode(node.Name)
                        ].FirstOrDefault();
                    return (node.Name, Match: match);
                })
                .Where(pair => pair.Match is not null)
                .ToDictionary(
                    pair => pair.Name,
                    pair => pair.Match!.Tags,
                    StringComparer.Ordinal
                );
            await connection.ApplyNodeTags(tags, profile);
        }
        catch (Exception)
        {
        }
        finally
        {
            await CompleteNodeRequestAsync(request);
        }
    }

    /// <summary>
    /// Clears the shared fields only if they still point at this request, so a newer load's state
    /// is left alone. It then cancels the request, which stops a metadata fetch still running, and
    /// disposes it.
    /// </summary>
    async Task CompleteNodeRequestAsync(CancellationTokenSource request)
    {
        if (ReferenceEquals(nodeRequest, request))
            nodeRequest = null;
        if (ReferenceEquals(signInNodeRequest, request))
            signInNodeRequest = null;
        using (request)
        {
            await request.CancelAsync();
        }
    }

    /// <summary>
    /// Keeps only letters and digits, in lower case. Example: "JP_Tokyo 02" becomes "jptokyo02".
    /// </summary>
    static string NormalizeNode(string name) =>
        new string(name.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();

    /// <summary>
    /// Any failure, including cancellation, becomes an empty list, so missing metadata never fails
    /// the node load.
    /// </summary>
    static async Task<IReadOnlyList<PanelNode>> ReadNodeMetadataAsync(
        PanelClient client,
        AccountSession session,
        CancellationToken cancellationToken
    )
    {
        try
        {
            return await client.NodesAsync(session, cancellationToken);
        }
        catch (Exception)
        {
            return [];
        }
    }

    /// <summary>
    /// Panel and remote-configuration errors carry their own localized text. Any other error shows
    /// the fallback given by the caller.
    /// </summary>
    string ServiceError(Exception error, string fallback) =>
        error switch
        {
            PanelException panelError => panelError.LocalizedMessage(English),
            RemoteConfigurationException remoteError =>
                remoteError.LocalizedMessage(English),
            _ => fallback
        };

    /// <summary>
    /// True only when the startup bar reached its maximum of 5. After FinishStartup clears the bar,
    /// it is always false.
    /// </summary>
    bool StartupNodesReady => startupProgress?.Value == (int)StartupStep.NodesApplied;

    /// <summary>
    /// Builds the startup card and stores its progress bar in startupProgress, the bar that
    /// CompleteStartupStep advances.
    /// </summary>
    FrameworkElement BuildStartupView()
    {
        var mark = new Image
        {
            Source = new BitmapImage(LogoUri),
            Width = 56,
            Height = 56,
            HorizontalAlignment = HorizontalAlignment.Center,
            Stretch = Stretch.UniformToFill,
            Clip = new RectangleGeometry(
                new(0, 0, 56, 56),
                15,
                15
            ),
        };
        var title = LayoutFactory.Text(L("启动中...", "Starting up..."), 27, "TextBrush", true);
        title.TextAlignment = TextAlignment.Center;
        AutomationProperties.SetHeadingLevel(
            title,
            AutomationHeadingLevel.Level1
        );
        var hint = LayoutFactory.Text(
            L("稍后即可操作", "You can continue shortly"),
            14,
            "MutedBrush"
        );
        hint.TextAlignment = TextAlignment.Center;
        // The range 0 to 5 gives one unit per startup step. Value 5 means the nodes were applied.
        startupProgress = new()
        {
            Minimum = 0,
            Maximum = (int)StartupStep.NodesApplied,
            Height = 5,
            Width = 304,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        startupProgress.SetResourceReference(
            FrameworkElement.StyleProperty,
            "StartupProgress"
        );
        AutomationProperties.SetName(
            startupProgress,
            L("加载进度", "Loading progress")
        );
        var card = LayoutFactory.Card(LayoutFactory.Stack(
            mark,
            LayoutFactory.Gap(title, top: 20),
            LayoutFactory.Gap(hint, top: 8),
            LayoutFactory.Gap(startupProgress, top: 20)
        ), radius: 16, paddingValue: 24);
        card.Width = 416;
        card.Padding = new(36, 32, 36, 32);
        card.HorizontalAlignment = HorizontalAlignment.Center;
        card.VerticalAlignment = VerticalAlignment.Center;
        // Shadow and background colors are read once from the current brushes, so a later theme
        // change does not recolor this view. The casts require these resources to be solid
        // brushes.
        card.Effect = new DropShadowEffect
        {
            Color = ((SolidColorBrush)LayoutFactory.Brush("TextBrush")).Color,
            Opacity = .08,
            BlurRadius = 30,
            ShadowDepth = 10,
            Direction = 270,
        };

        var root = new Grid
        {
            Background = new RadialGradientBrush(
                ((SolidColorBrush)LayoutFactory.Brush("AccentSoftBrush")).Color,
                ((SolidColorBrush)LayoutFactory.Brush("WindowBrush")).Color
            ) { RadiusX = .52, RadiusY = .8 },
        };
        root.Children.Add(card);
        return root;
    }

    /// <summary>
    /// Moves the bar only to the step just after its current value. Example: at 2, step 3 sets 3,
    /// while steps 4 or 2 do nothing. With no bar, after startup, every call does nothing.
    /// </summary>
    void CompleteStartupStep(StartupStep step)
    {
        if (lifetime.IsCancellationRequested)
            return;
        var bar = startupProgress;
        if (bar is not null && bar.Value + 1 == (int)step)
            bar.Value = (int)step;
    }

    /// <summary>
    /// Clearing startupProgress stops any further step updates. Clearing starting lets the
    /// configuration UI and ticket scope updates run again.
    /// </summary>
    void FinishStartup()
    {
        startupProgress = null;
        starting = false;
        Content = CreateLayout();
        UpdateShell();
        RenderPage();
        SyncSupportTicketScope();
    }

    /// <summary>
    /// The problem with the known subscription plan at the current time. It is null when no
    /// subscription is known or when the plan has no issue.
    /// </summary>
    SubscriptionPlanIssue? CurrentPlanIssue
    {
        get
        {
            PanelSubscription? subscription = accountSubscription;
            return subscription is null
                ? null
                : SubscriptionPlans.Issue(subscription, DateTimeOffset.UtcNow);
        }
    }
}
