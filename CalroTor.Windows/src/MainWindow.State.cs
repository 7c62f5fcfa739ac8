/*
 * The main window's state: its lifetime, the panel and account session, the flags that order
 * startup, quitting and the update handoff, the home and header controls that are refreshed in
 * place, the tray, the timers, and the localized text helper L(zh, en).
 */
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net.Http.Headers;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Threading;
using CalroTor.Core.Services;
using CalroTor.Windows.Localization;
using CalroTor.Windows.Platform;
using Forms = System.Windows.Forms;

namespace CalroTor.Windows;

sealed partial class MainWindow
{
	/// <summary>
	/// Cancelled when the window's lifetime ends; once cancelled, no update scope counts as current
	/// and RefreshConnectedUpdateCheck returns without checking.
	/// </summary>
	readonly CancellationTokenSource lifetime = new();
	readonly BrandConfiguration brand = App.Brand;
	readonly DesktopStorage storage = new(App.UserDataDirectory);
	readonly IReadOnlyList<ProductInfoHeaderValue> serviceUserAgent = [new(App.Brand.InstallationId, App.Brand.Version)];
	Preferences preferences = new();
	RemoteConfiguration? configuration;
	RemoteConfigurationException? configurationFailure;
	PanelClient? panel;
	AccountSession? session;
	long sessionRevision;
	long? pendingAccountChange;
	readonly HashSet<Uri> ignoredSessions = [];
	/// <summary>
	/// Release versions the update dialog has shown as newer than the installed one; they are kept
	/// for the whole process so an automatic prompt does not offer them again.
	/// </summary>
	readonly HashSet<ReleaseVersion> shownUpdateVersions = [];
	/// <summary>
	/// While starting or updateHandoffPending is set, RefreshConnectedUpdateCheck returns without
	/// checking; the update dialog's ClearHandoffHold resets updateHandoffPending.
	/// </summary>
	bool starting = true, startupStarted, quitting, canClose, updateHandoffPending, restoringSession, switchingGateway,
		refreshingConfiguration, recoveringProxy, nodesLoading;
	string page = "overview";
	string? sessionNotice, nodeNotice, previousConnectionNotice;
	CancellationTokenSource? nodeRequest, signInNodeRequest, websiteOpenRequest;
	(CancellationTokenSource Request, UpdateRoute Route)? automaticUpdateRequest;
	(WindowsRelease Release, ReleaseVersion Version, UpdateScope Scope, UpdateRoute Route)? pendingAutomaticUpdate;
	/// <summary>
	/// InvalidateUpdateScope clears this, so an equal route is no longer treated as already
	/// checked.
	/// </summary>
	UpdateRoute? checkedConnectedUpdateRoute;
	/// <summary>
	/// The update dialog's controller counts itself as current only while this field refers to its
	/// own window.
	/// </summary>
	System.Windows.Window? updateDialog;
	Action? refreshNodeDialog, refreshSettingsStatus;
	HomeSnapshot? homeSnapshot;
	TextBlock? uploadRate, downloadRate, sessionClock, homeDetail, headerStatus;
	Ellipse? headerDot;
	ProgressBar? startupProgress;
	readonly TextBlock feedbackText = new();
	readonly Border feedbackBar = new();
	readonly DispatcherTimer feedbackTimer = new(), redraw = new(), clock = new();
	Forms.NotifyIcon? tray;
	Icon? trayIcon, taskbarIcon;

	bool English => UiLanguage.IsEnglish(preferences.Language);
	CultureInfo CurrentCulture => UiLanguage.Culture(preferences.Language);
	/// <summary>
	/// True while neither a panel client nor a configuration failure has been set.
	/// </summary>
	bool LoadingConfiguration => panel is null && configurationFailure is null;

	/// <summary>
	/// Gives the English text when the preferred language is English and the Chinese text
	/// otherwise; L("重试", "Try Again") gives "Try Again" in English.
	/// </summary>
	internal string L(string zh, string en) => English ? en : zh;
}
