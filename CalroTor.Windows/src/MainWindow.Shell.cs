/*
 * The main window's shell: the constructor that joins the connection, the workspace views, the
 * support ticket monitor, the tray and the timers; the sidebar with one button per page, the
 * header with the connection status, the feedback bar and the page host; navigation, the saved
 * preferences and the subscription last seen for the account.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using CalroTor.Core.Connection;
using CalroTor.Core.Services;
using CalroTor.Windows.Platform;
using CalroTor.Windows.Views;

namespace CalroTor.Windows;

sealed partial class MainWindow
{
	const double NodeMarkerWidth = 24, NodeStatusWidth = 92;
	readonly WorkspaceViews commerce;
	readonly TicketMonitor supportTickets = new();
	readonly TicketDesktopNotifications? ticketNotifications;
	readonly ContentControl pageHost = new();
	readonly TextBlock pageTitle = LayoutFactory.Text("", 22, "TextBrush", true), pageDetail = LayoutFactory.Text("", 13, "MutedBrush");
	readonly Dictionary<string, Button> navigation = [];
	Ellipse? supportUnread;
	Button? websiteNavigationButton, websiteSupportButton;
	PanelSubscription? accountSubscription;
	long subscriptionRevision;

	/// <summary>True once the home page has been built, which the setup self-test waits for.</summary>
	internal bool SetupHomeRendered { get; private set; }

	/// <summary>
	/// The setup self-test only builds the layout and the home page: it starts no connection
	/// recovery, configuration load, tray icon or notifications.
	/// </summary>
	public MainWindow(bool setupSelfTest = false)
	{
		try
		{
			preferences = storage.ReadPreferences();
		}
		catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
		{
		}
		LayoutFactory.ApplyTheme(preferences.Theme);
		Title = brand.DisplayName;
		Icon = new BitmapImage(WindowCaptionIconUri);
		Width = 1080;
		Height = 720;
		MinWidth = 860;
		MinHeight = 600;
		SetResourceReference(BackgroundProperty, "WindowBrush");
		commerce = new(() => panel, () => session, SetSessionAsync, Navigate, () => preferences.Language,
			text => ShowFeedback(text), RefreshConfigurationAsync, supportTickets, () => accountSubscription);
		supportTickets.Changed += UpdateSupportNavigationUnread;
		supportTickets.NewReply += OnNewSupportReply;
		connection.Changed += ConnectionChanged;
		redraw.Interval = TimeSpan.FromMilliseconds(150);
		redraw.Tick += (_, _) =>
		{
			redraw.Stop();
			RefreshConnectionUi();
		};
		clock.Interval = TimeSpan.FromSeconds(1);
		clock.Tick += (_, _) => UpdateHomeRates();
		feedbackTimer.Interval = TimeSpan.FromSeconds(6);
		feedbackTimer.Tick += (_, _) =>
		{
			feedbackTimer.Stop();
			feedbackBar.Visibility = Visibility.Collapsed;
		};
		feedbackText.TextWrapping = TextWrapping.Wrap;
		feedbackBar.Child = feedbackText;
		feedbackBar.Padding = new Thickness(14, 9, 14, 9);
		feedbackBar.Margin = new Thickness(0, 0, 0, 12);
		feedbackBar.CornerRadius = new CornerRadius(10);
		feedbackBar.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
		feedbackBar.Visibility = Visibility.Collapsed;
		Closing += WindowClosing;
		SourceInitialized += (_, _) => UpdateTaskbarIcon();
		DpiChanged += (_, _) => UpdateTaskbarIcon();
		PreviewKeyDown += OnShortcutKeyDown;
		if (setupSelfTest)
		{
			FinishStartup();
			return;
		}
		recoveringProxy = true;
		Content = BuildStartupView();
		InstallTray();
		ticketNotifications = new(trayIcon);
		Loaded += async (_, _) => await StartAsync();
		clock.Start();
	}

	/// <summary>Ctrl with a page's shortcut key opens that page once startup has finished.</summary>
	void OnShortcutKeyDown(object sender, KeyEventArgs args)
	{
		if (starting || Keyboard.Modifiers != ModifierKeys.Control)
			return;
		if (Pages.FirstOrDefault(info => info.Shortcut == args.Key) is { } target)
		{
			args.Handled = true;
			Navigate(target.Key);
		}
	}

	/// <summary>
	/// The sidebar lists the pages and the official website button; the main column holds the page
	/// header with the connection status, the feedback bar and the page host.
	/// </summary>
	FrameworkElement CreateLayout()
	{
		navigation.Clear();
		var sidebar = LayoutFactory.Stack(LayoutFactory.Gap(LayoutFactory.Text(brand.DisplayName, 17, "TextBrush", true, true), 6, 10, 0, 18));
		foreach (var info in Pages)
		{
			string name = L(info.ChineseName, info.EnglishName);
			var label = LayoutFactory.Row(LayoutFactory.LabeledIcon(info.Glyph, name));
			if (info.Key == "support")
			{
				supportUnread = LayoutFactory.UnreadDot();
				label.Children.Add(LayoutFactory.Gap(supportUnread, left: 8));
			}
			var button = LayoutFactory.Button(label, () => Navigate(info.Key), "FlatButton", name);
			button.HorizontalContentAlignment = HorizontalAlignment.Left;
			button.MinHeight = 43;
			button.Margin = new Thickness(0, 0, 0, 3);
			button.ToolTip = "Ctrl+" + ((int)info.Shortcut - (int)Key.D0);
			navigation[info.Key] = button;
			sidebar.Children.Add(button);
		}
		websiteNavigationButton = BuildOfficialWebsiteButton(true);
		sidebar.Children.Add(LayoutFactory.Gap(websiteNavigationButton, top: 12));
		var side = new Border { Width = 232, Padding = new Thickness(14, 18, 14, 18), Child = LayoutFactory.Scroll(sidebar) };
		side.SetResourceReference(Border.BackgroundProperty, "SidebarBrush");

		headerDot = LayoutFactory.Dot("MutedBrush", 9);
		headerStatus = LayoutFactory.Text("", 13, "TextBrush", true);
		var status = LayoutFactory.Row(headerDot, LayoutFactory.Gap(headerStatus, left: 8));
		status.VerticalAlignment = VerticalAlignment.Center;
		var header = new DockPanel { Margin = new Thickness(0, 0, 0, 16) };
		DockPanel.SetDock(status, Dock.Right);
		header.Children.Add(status);
		header.Children.Add(LayoutFactory.Stack(pageTitle, LayoutFactory.Gap(pageDetail, top: 4)));
		(feedbackBar.Parent as Panel)?.Children.Remove(feedbackBar);
		(pageHost.Parent as Panel)?.Children.Remove(pageHost);
		var main = new DockPanel { Margin = new Thickness(24, 20, 24, 16) };
		DockPanel.SetDock(header, Dock.Top);
		DockPanel.SetDock(feedbackBar, Dock.Top);
		main.Children.Add(header);
		main.Children.Add(feedbackBar);
		main.Children.Add(pageHost);

		var layout = LayoutFactory.Columns(0, 1);
		layout.ColumnDefinitions[0].Width = GridLength.Auto;
		LayoutFactory.Put(layout, side);
		LayoutFactory.Put(layout, main, column: 1);
		return layout;
	}

	/// <summary>Marks the current page in the sidebar and refreshes the header and shell buttons.</summary>
	void UpdateShell()
	{
		foreach (var (key, button) in navigation)
		{
			button.SetResourceReference(BackgroundProperty, key == page ? "AccentSoftBrush" : "SidebarBrush");
			AutomationProperties.SetItemStatus(button, key == page ? L("当前页面", "Current page") : "");
		}
		UpdateHeaderStatus();
		UpdateSupportNavigationUnread();
		UpdateOfficialWebsiteButtons();
	}

	void Navigate(string destination)
	{
		page = destination;
		UpdateShell();
		RenderPage();
	}

	/// <summary>
	/// Builds the current page into the page host. Nothing is built before the layout exists. The
	/// account page shows the session notice under its title.
	/// </summary>
	void RenderPage()
	{
		if (starting || pageHost.Parent is null)
			return;
		var info = Pages.FirstOrDefault(entry => entry.Key == page) ?? Pages[0];
		page = info.Key;
		pageTitle.Text = L(info.ChineseName, info.EnglishName);
		pageDetail.Text = page == "account" ? sessionNotice ?? "" : L(info.ZhDetail, info.EnDetail);
		pageDetail.Visibility = pageDetail.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
		refreshSettingsStatus = null;
		ResetHomeFields();
		pageHost.Content = page switch
		{
			"store" => commerce.Store(),
			"invite" => commerce.Invitations(),
			"orders" => commerce.Orders(),
			"traffic" => BuildTraffic(),
			"support" => commerce.SupportTickets(BuildSupportChat),
			"settings" => BuildSettings(),
			"account" => commerce.Account(),
			_ => BuildHome()
		};
		if (page == "overview")
			SetupHomeRendered = true;
	}

	/// <summary>The live chat card of the support page, which opens the official website.</summary>
	FrameworkElement BuildSupportChat()
	{
		websiteSupportButton = BuildOfficialWebsiteButton(false);
		return LayoutFactory.Card(WorkspaceStyle.WorkspaceSectionHeader("\uE8BD", L("在线对话", "Live Chat"),
			L("在官方网站与客服在线对话。", "Chat with support on the official website."), websiteSupportButton), 20, "SurfaceBrush");
	}

	string ConfigurationUnavailableDetail => LoadingConfiguration
		? L("正在读取服务配置…", "Loading the service configuration…")
		: configurationFailure?.LocalizedMessage(English) ?? L("服务配置未就绪，请重新加载。", "The service configuration isn't ready. Reload it to try again.");

	Task ChooseNodeAsync(ProxyNode node) => RunConnectionAsync(() => connection.SelectNodeAsync(node.Id));

	/// <summary>
	/// Saves first and keeps the old preferences when saving fails. The theme is applied at once;
	/// a rebuild redraws the layout so a new language reaches every page and the tray menu.
	/// </summary>
	void SavePreferences(Preferences updated, bool rebuild)
	{
		try
		{
			storage.SavePreferences(updated);
		}
		catch (Exception error) when (error is IOException or UnauthorizedAccessException)
		{
			ShowFeedback(L("无法保存设置。", "Couldn't save the settings."), true);
			return;
		}
		preferences = updated;
		LayoutFactory.ApplyTheme(updated.Theme);
		if (!rebuild || starting)
			return;
		Content = CreateLayout();
		UpdateShell();
		RenderPage();
		UpdateTrayMenu();
	}

	void ResetSubscription()
	{
		subscriptionRevision++;
		accountSubscription = null;
	}

	/// <summary>A newer check or a reset makes an older check's result stale.</summary>
	long BeginSubscriptionCheck() => ++subscriptionRevision;

	void SetKnownSubscription(long check, PanelSubscription subscription)
	{
		if (check == subscriptionRevision)
			accountSubscription = subscription;
	}

	void UpdateSupportNavigationUnread()
	{
		if (supportUnread is not null)
			supportUnread.Visibility = supportTickets.Tickets.Any(ticket => supportTickets.IsUnread(ticket.Id))
				? Visibility.Visible
				: Visibility.Collapsed;
	}

	/// <summary>A click on the notification brings the window forward and opens the ticket.</summary>
	void OnNewSupportReply(PanelSupportTicket ticket)
	{
		if (panel is not { } client || session is not { } current)
			return;
		ticketNotifications?.Show(L("客服回复了你的工单", "Support replied to your ticket"), ticket.Subject, () =>
		{
			ShowMainWindow();
			commerce.OpenSupportTicketFromNotification(this, client, current, ticket, lifetime.Token);
		});
	}

	void ClearTicketNotifications() => ticketNotifications?.Clear();
}
