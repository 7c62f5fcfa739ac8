/*
 * Starts the client either as a setup self-test or as the normal per-user single instance. The
 * self-test tries each check in order, then shows a hidden window, and exits with the code of the
 * stage it reached. Normal startup checks desktop permissions, loads the packaged brand settings
 * and offers a legacy-update handoff. It then takes a per-user mutex or, failing that, signals the
 * running copy to come forward. The owning copy listens on two named events, one to show its
 * window and one to quit for uninstall, and OnExit unregisters and releases them.
 */
using System;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using CalroTor.Windows.Platform;
using CalroTor.Core.Services;

namespace CalroTor.Windows
{
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Built on first access. Lazy with a factory caches a thrown exception, so a failed load
        /// rethrows on every later read of Brand.
        /// </summary>
        private static readonly Lazy<BrandConfiguration> BrandConfig =
            new(LoadBrandConfiguration);
        private const string BrandResource = "CalroTor.Windows.Release.BrandConfiguration";
        internal static BrandConfiguration Brand => BrandConfig.Value;

        private Mutex? instanceLock;
        private EventWaitHandle? activateEvent;
        private EventWaitHandle? uninstallEvent;
        private RegisteredWaitHandle? activateWait;
        private RegisteredWaitHandle? uninstallWait;
        private bool ownsLock;

        /// <summary>
        /// Reading this loads the brand settings. An empty LocalApplicationData path leaves only
        /// the relative InstallationId, which the self-test rejects.
        /// </summary>
        internal static string UserDataDirectory => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            Brand.InstallationId);

        /// <summary>
        /// Scoped only by the user's SID, not by InstallationId. The Global prefix makes the lock
        /// visible across sessions.
        /// </summary>
        internal static string InstanceMutexName(string userSid) =>
            @"Global\CalroTor.Desktop." + userSid;

        private static BrandConfiguration LoadBrandConfiguration()
        {
            using var stream = typeof(App).Assembly
                .GetManifestResourceStream(BrandResource)
                ?? throw new RemoteConfigurationException(
                    RemoteConfigurationError.BrandResourceUnreadable);
            try
            {
                return BrandConfiguration.Load(
                    stream, PackagedServiceKeys.ReadOssUrls());
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                // Undecryptable settings are reported with the same error as a missing resource,
                // so callers handle one exception type.
                throw new RemoteConfigurationException(
                    RemoteConfigurationError.BrandResourceUnreadable);
            }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // Opening the main window during heavy assembly startup can show Windows'
            // "window isn't responding" overlay, especially when many .NET images
            // are already paging in. Defer UI construction until our message loop
            // is running so the first frame has space to render.
            if (e.Args is ["--setup-self-test"])
            {
                // Keeps the process alive until Finish chooses the exit code, whatever the hidden
                // window does.
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, RunSetupSelfTest);
                return;
            }
            var legacyUpdateContinued = e.Args is ["--complete-legacy-desktop-update"];
            Dispatcher.BeginInvoke(
                DispatcherPriority.Normal,
                () => OpenMainWindow(legacyUpdateContinued));
        }

        private void RunSetupSelfTest()
        {
            var completed = false;
            // Records the stage being checked, so an exception, dispatcher fault or early return
            // exits with that stage's code.
            SetupResult stage = SetupResult.Permissions;
            // Send priority lets the 20-second limit run ahead of queued work if rendering stalls.
            var timeout = new DispatcherTimer(DispatcherPriority.Send, Dispatcher)
            {
                Interval = TimeSpan.FromSeconds(20)
            };
            void Finish(SetupResult result)
            {
                // Only the first result counts. For example, a timeout that fires after
                // ContentRendered has already finished with 170 is ignored.
                if (completed) return;
                completed = true;
                timeout.Stop();
                Shutdown((int)result);
            }
            DispatcherUnhandledException += (_, error) =>
            {
                error.Handled = true;
                Finish(stage);
            };
            timeout.Tick += (_, _) => Finish(SetupResult.Timeout);
            timeout.Start();
            try
            {
                if (DesktopProcessPermissions.Failure != null)
                {
                    Finish(stage);
                    return;
                }
                stage = SetupResult.Configuration;
                // Configuration fails if InstallationId equals the assembly name, if Version does
                // not parse, or if there are no service URLs.
                if (Brand.InstallationId == typeof(App).Assembly.GetName().Name
                    || ReleaseVersion.Parse(Brand.Version) == null
                    || PackagedServiceKeys.ReadOssUrls() is not { Count: > 0 })
                {
                    Finish(stage);
                    return;
                }
                // The master key must have exactly 43 characters, each an ASCII letter, digit, '-'
                // or '_'.
                if (PackagedServiceKeys.ReadMasterKey() is not { Length: 43 } masterKey
                    || !masterKey.All(c => char.IsAsciiLetterOrDigit(c) ||
                        c is '-' or '_'))
                {
                    Finish(stage);
                    return;
                }
                stage = SetupResult.Window;
                var userDataDirectory = UserDataDirectory;
                // The data directory must be an absolute path that is not an existing file. It
                // need not exist yet.
                if (!Path.IsPathFullyQualified(userDataDirectory) ||
                    File.Exists(userDataDirectory))
                {
                    Finish(stage);
                    return;
                }
                // Placed off-screen, fully transparent, not activated and not hit-testable, so it
                // renders without being seen or clicked.
                var window = new MainWindow(setupSelfTest: true)
                {
                    ShowActivated = false,
                    ShowInTaskbar = false,
                    WindowStyle = WindowStyle.None,
                    WindowStartupLocation = WindowStartupLocation.Manual,
                    Left = -32000,
                    Top = -32000,
                    Opacity = 0,
                    IsHitTestVisible = false
                };
                MainWindow = window;
                stage = SetupResult.Rendering;
                // Exits with 170 when the home view reported it rendered, otherwise with 174.
                window.ContentRendered += (_, _) => Finish(window.SetupHomeRendered
                    ? SetupResult.Ready
                    : SetupResult.Rendering);
                window.Show();
            }
            catch (Exception)
            {
                Finish(stage);
            }
        }

        /// <summary>
        /// Exit codes returned to setup, one per self-test stage, plus one for timeout.
        /// </summary>
        private enum SetupResult
        {
            Ready = 170,
            Permissions = 171,
            Configuration = 172,
            Window = 173,
            Rendering = 174,
            Timeout = 175,
        }

        private void OpenMainWindow(bool legacyUpdateContinued)
        {
            // Messages are in Chinese for any "zh" UI culture and in English otherwise.
            var chinese = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "zh";
            if (DesktopProcessPermissions.Failure is { } permissionFailure)
            {
                MessageBox.Show(
                    chinese
                        ? $"Windows 未能以桌面权限启动客户端。请使用安装程序创建的快捷方式。错误代码 {permissionFailure}。"
                        : $"Windows could not start the client with desktop permissions. Use the shortcut created by setup. Error {permissionFailure}.",
                    chinese ? "Windows 客户端" : "Windows Client",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                // Exit code 2 marks a permission failure. Configuration failures below exit with
                // 1.
                Shutdown(2);
                return;
            }
            BrandConfiguration brand;
            try
            {
                // The first access runs LoadBrandConfiguration, so its
                // RemoteConfigurationException surfaces here.
                brand = Brand;
            }
            catch (RemoteConfigurationException)
            {
                MessageBox.Show(
                    chinese
                        ? "无法读取客户端配置，请重新安装。"
                        : "Couldn't read the app configuration. Reinstall the client.",
                    chinese ? "Windows 客户端" : "Windows Client",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown(1);
                return;
            }
            if (LegacyDesktopUpdate.TryRedirectStartup(
                    brand, legacyUpdateContinued))
            {
                // Hand off before taking the new mutex.
                Shutdown();
                return;
            }
            // One process per user. The Windows SID is the durable, user-scoped
            // identifier, so two users on the same machine do not block each other.
            using var identity = WindowsIdentity.GetCurrent();
            if (identity.User?.Value is not { } sid)
            {
                // Without an account SID there is no per-user scope to lock.
                Shutdown(1);
                return;
            }
            var instanceName = InstanceMutexName(sid);
            var activateName = $@"Global\{brand.InstallationId}.Desktop.{sid}.Activate";
            try
            {
                // Opens or creates the mutex without owning it. Ownership is taken only through
                // TryAcquireInstance.
                instanceLock = new Mutex(false, instanceName);
                if (!TryAcquireInstance())
                {
                    // The running copy creates this event only after it holds the mutex, so it may
                    // be missing. The user is then told to quit that copy.
                    if (EventWaitHandle.TryOpenExisting(activateName, out var activate))
                    {
                        try
                        {
                            // Ask the running instance to show its window.
                            activate.Set();
                        }
                        finally
                        {
                            activate.Dispose();
                        }
                    }
                    else
                    {
                        MessageBox.Show(
                            chinese ? $"请先从系统托盘退出正在运行的客户端，再打开 {brand.DisplayName}。" : $"Quit the running client from the notification area before opening {brand.DisplayName}.",
                            brand.DisplayName, MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    // A second launch always exits with code 0 after signalling or informing.
                    Shutdown();
                    return;
                }
                activateEvent = new EventWaitHandle(
                    false, EventResetMode.AutoReset, activateName);
                // Created in the session-local namespace, unlike the Global activation event.
                uninstallEvent = new EventWaitHandle(
                    false, EventResetMode.AutoReset,
                    $@"Local\{brand.InstallationId}.Desktop.{sid}.Uninstall");
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or WaitHandleCannotBeOpenedException or IOException)
            {
                // Only access errors show a message. Other handle or IO errors exit with 1
                // silently. If the mutex was already taken, OnExit still releases it because
                // ownsLock is set.
                if (ex is UnauthorizedAccessException)
                    MessageBox.Show(chinese ? "无法切换到已打开的客户端。请从任务栏打开原窗口。" : "Couldn't activate the running client window. Open it from the taskbar.",
                        brand.DisplayName, MessageBoxButton.OK, MessageBoxImage.Information);
                Shutdown(1);
                return;
            }

            var window = new MainWindow();
            MainWindow = window;
            // The callback runs on a thread-pool thread each time the auto-reset event is set and
            // is marshalled to the UI thread. It repeats because executeOnlyOnce is false.
            activateWait = ThreadPool.RegisterWaitForSingleObject(
                activateEvent,
                (_, _) => Dispatcher.InvokeAsync(window.ShowMainWindow),
                null,
                Timeout.Infinite,
                false);
            uninstallWait = ThreadPool.RegisterWaitForSingleObject(
                uninstallEvent,
                (_, _) => Dispatcher.InvokeAsync(window.QuitForUninstallAsync),
                null,
                Timeout.Infinite,
                false);
            window.Show();
        }

        private bool TryAcquireInstance()
        {
            // A zero timeout makes this a non-blocking probe. An abandoned mutex still passes
            // ownership to this thread, so it counts as acquired.
            try { ownsLock = instanceLock!.WaitOne(0); }
            catch (AbandonedMutexException) { ownsLock = true; }
            return ownsLock;
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Waits are unregistered before their handles are disposed, so no callback is left
            // waiting on a closed handle.
            uninstallWait?.Unregister(null);
            uninstallEvent?.Dispose();
            activateWait?.Unregister(null);
            activateEvent?.Dispose();
            // Released on the UI thread that acquired it. It is released only when owned, because
            // releasing an unowned mutex throws.
            if (ownsLock) instanceLock?.ReleaseMutex();
            instanceLock?.Dispose();
            base.OnExit(e);
        }
    }
}
