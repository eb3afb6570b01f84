using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Windows.Networking.Connectivity;
using Windows.Storage;
using QuadeLia.Services;
using QuadeLia.Services.Analytics;
using QuadeLia.Tests.Smoke;
using QuadeLia.Views;
using CommunityToolkit.Mvvm.DependencyInjection;
using Microsoft.ApplicationInsights;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Sentry;
using Microsoft.Windows.AppLifecycle;
using Microsoft.UI.Xaml.Navigation;
using Windows.Foundation;

namespace QuadeLia
{
    /// <summary>
    /// Provides application-specific behavior to supplement the default Application class.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Built-in DSN. A non-blank SENTRY_DSN environment variable replaces it at startup.
        /// </summary>
        private const string DefaultSentryDsn = "<SENTRY_DSN>";
        private const string SentryProjectSlug = "astb-prep-windows";
        private const string SentryProductTag = "astb-prep";
        private const string SentryPlatformTag = "windows";

        /// <summary>
        /// The main window is null before OnLaunched creates it and again after it closes. Static
        /// accessors read it through Application.Current, so they return null in both states.
        /// </summary>
        private Window? m_window;
        private QuadeLia.Services.UserSettingsService? userSettingsService;
        private QuadeLia.Services.TelemetryService? telemetryService;
        /// <summary>
        /// Kept in a static field so the diagnostic timer stays referenced until its first Tick.
        /// </summary>
        private static DispatcherTimer? crashTestTimer;
        /// <summary>
        /// Written by Program and read from other threads, so it is accessed only through Volatile.
        /// </summary>
        private static DispatcherQueue? uiDispatcher;
        /// <summary>
        /// 0 or 1 flag, set from any thread and cleared on the UI thread by Interlocked.Exchange.
        /// Repeated requests before a drain collapse into one foreground call.
        /// </summary>
        private static int secondInstanceActivationRequested;

        public static event Action? UserProgressDataChanged;

        /// <summary>
        /// Set only once the main window has closed. Pending second-instance activations are
        /// ignored after that.
        /// </summary>
        public static bool IsShuttingDown { get; private set; }

        public static Window? CurrentWindow => (Application.Current as App)?.m_window;

        /// <summary>
        /// Gets the current main application window cast to MainWindow.
        /// </summary>
        public static MainWindow? MainWindow
        {
            get
            {
                var currentApp = Application.Current as App;
                return (currentApp?.m_window as MainWindow);
            }
        }

        /// <summary>
        /// Null whenever the current Application is not an App instance.
        /// </summary>
        public static QuadeLia.Services.UserSettingsService? UserSettingsService
        {
            get
            {
                var currentApp = Application.Current as App;
                return currentApp?.userSettingsService;
            }
        }

        public static QuadeLia.Services.TelemetryService? TelemetryService
        {
            get
            {
                var currentApp = Application.Current as App;
                return currentApp?.telemetryService;
            }
        }

        public static TelemetryClient? TelemetryClient
        {
            get
            {
                return TelemetryService?.Client;
            }
        }

        /// <summary>
        /// Stores flashcard text size slider value for persistence.
        /// </summary>
        public static double FlashcardTextSizeSliderValue { get; set; } = 0.0;

        /// <summary>
        /// Stores general text size slider value for persistence.
        /// </summary>
        public static double GeneralTextSizeSliderValue { get; set; } = 0.0;

        /// <summary>
        /// When true, image preloading runs in the background after startup. Persisted through
        /// <c>App.SaveUserSettings()</c>.
        /// </summary>
        public static bool BackgroundPreloadingEnabled { get; set; } = true;


        /// <summary>
        /// Initializes the singleton application object.  This is the first line of authored code
        /// executed, and as such is the logical equivalent of main() or WinMain().
        /// </summary>
        public App()
        {
            // Sentry and error reporting come first so failures in XAML loading and service setup
            // can still be captured.
            InitializeSentry();
            ErrorReportingService.Instance.Initialize();

            this.InitializeComponent();
            // Attached after InitializeComponent. Managed XAML exceptions reach this handler
            // because Sentry's own WinUI capture is turned off below.
            this.UnhandledException += App_UnhandledException;

            // Initialize services
            userSettingsService = new QuadeLia.Services.UserSettingsService();
            telemetryService = TelemetryService.Instance;
            telemetryService.Initialize();
        }

        /// <summary>
        /// Captures managed crashes and code-forwardable native Windows crashes.
        /// Sentry XAML unhandled-exception auto-capture is disabled because WinUI can
        /// already bridge rethrown UnhandledException into AppDomain and cause duplicates.
        /// </summary>
        private void InitializeSentry()
        {
            try
            {
                // Blank or whitespace counts as unset.
                string? sentryDsn = Environment.GetEnvironmentVariable("SENTRY_DSN");
                if (string.IsNullOrWhiteSpace(sentryDsn))
                {
                    // Public DSN fallback avoids environment-variable propagation issues under
                    // Visual Studio Debug builds. SENTRY_DSN can still override it.
                    sentryDsn = DefaultSentryDsn;
                }

                // The three Disable calls turn off Sentry's automatic crash hooks. Capture goes
                // only through App_UnhandledException and ErrorReportingService, which avoids
                // double reports.
                SentrySdk.Init(options =>
                {
                    options.Dsn = sentryDsn;
                    options.Debug = Debugger.IsAttached;
                    options.IsGlobalModeEnabled = true;
                    options.AutoSessionTracking = true;
                    options.Environment = GetSentryEnvironment();
                    options.Release = GetSentryRelease();
                    options.DisableAppDomainUnhandledExceptionCapture();
                    options.DisableUnobservedTaskExceptionCapture();
                    options.DisableWinUiUnhandledExceptionIntegration();
                    string? sentryCachePath = GetSentryCachePath();
                    // A null or blank path leaves Sentry's default cache location in place.
                    if (!string.IsNullOrWhiteSpace(sentryCachePath))
                        options.CacheDirectoryPath = sentryCachePath;
                });

                // Triage tags attached to every event.
                SentrySdk.ConfigureScope(scope =>
                {
                    scope.SetTag("product", SentryProductTag);
                    scope.SetTag("platform", SentryPlatformTag);
                    scope.SetTag("sentry_project", SentryProjectSlug);
                });

                // Diagnostic-only: run with SENTRY_SEND_TEST_EVENT=1 to force one message
                // event and flush it before the process exits.
                if (string.Equals(Environment.GetEnvironmentVariable("SENTRY_SEND_TEST_EVENT"), "1", System.StringComparison.Ordinal))
                {
                    SentrySdk.CaptureMessage("Hello Sentry (ASTB Windows connectivity check)", SentryLevel.Info);
                    // Blocks the constructor for at most 2 seconds. Startup is slower only when
                    // the test variable is set.
                    SentrySdk.FlushAsync(TimeSpan.FromSeconds(2)).GetAwaiter().GetResult();
                }
            }
            catch (Exception sentryInitEx)
            {
                // Any Sentry setup failure is swallowed so the app still launches without crash
                // reporting.
                Debug.WriteLine($"[App.InitializeSentry] Failed to initialize Sentry: {sentryInitEx.Message}");
            }
        }

        /// <summary>
        /// Sentry environment tag. Defaults to "production"; the SENTRY_ENVIRONMENT
        /// environment variable overrides it.
        /// </summary>
        private static string GetSentryEnvironment()
        {
            // Surrounding whitespace is trimmed: " staging " becomes "staging".
            string? configuredEnvironment = Environment.GetEnvironmentVariable("SENTRY_ENVIRONMENT");
            if (!string.IsNullOrWhiteSpace(configuredEnvironment))
                return configuredEnvironment.Trim();

            return "production";
        }

        private static string GetSentryRelease()
        {
            try
            {
                // Release looks like "QuadeLia@<version>". If the version lookup throws,
                // the release becomes "QuadeLia@Unknown" and startup carries on.
                return $"QuadeLia@{QuadeLia.Services.AppVersionService.Instance.GetCurrentAppVersion()}";
            }
            catch
            {
                return "QuadeLia@Unknown";
            }
        }

        private static string? GetSentryCachePath()
        {
            try
            {
                string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string sentryCachePath = Path.Combine(localAppData, "EvveRa");
                // CreateDirectory does nothing if the folder already exists. It can throw on
                // access problems, which gives the null result below.
                Directory.CreateDirectory(sentryCachePath);
                return sentryCachePath;
            }
            catch (Exception sentryCacheEx)
            {
                Debug.WriteLine($"[App.InitializeSentry] Failed to prepare Sentry cache directory: {sentryCacheEx.Message}");
                return null;
            }
        }

        /// <summary>
        /// Tries to raise the event on the main window's UI thread. If there is no window, no
        /// dispatcher, or the enqueue is refused, handlers run on the calling thread instead.
        /// Either way the event is raised once.
        /// </summary>
        public static void NotifyUserProgressDataChanged()
        {
            try
            {
                var window = MainWindow;
                if (window?.DispatcherQueue != null)
                {
                    if (!window.DispatcherQueue.TryEnqueue(() =>
                        {
                            try
                            {
                                UserProgressDataChanged?.Invoke();
                            }
                            catch (Exception handlerEx)
                            {
                                Debug.WriteLine($"[App.NotifyUserProgressDataChanged] Handler exception: {handlerEx.Message}");
                            }
                        }))
                    {
                        // The enqueue was refused, so the event is raised here on the caller's
                        // thread. Handler exceptions on this path reach the outer catch.
                        UserProgressDataChanged?.Invoke();
                    }
                }
                else
                {
                    UserProgressDataChanged?.Invoke();
                }
            }
            catch (Exception notifyEx)
            {
                Debug.WriteLine($"[App.NotifyUserProgressDataChanged] Exception: {notifyEx.Message}");
            }
        }

        /// <summary>
        /// Every XAML unhandled exception goes to the local crash log first, whether or not another
        /// handler has marked it handled.
        /// </summary>
        private void App_UnhandledException(object sender, Microsoft.UI.Xaml.UnhandledExceptionEventArgs e)
        {
            QuadeLia.Services.CrashLog.Write(
                "Microsoft.UI.Xaml.UnhandledException",
                e.Exception,
                e.Message ?? string.Empty,
                handled: e.Handled);

            var logExtra = new Dictionary<string, object>
            {
                ["handled"] = e.Handled,
                ["xaml_message"] = e.Message ?? string.Empty
            };

            // Handled exceptions are logged as ordinary errors. Unhandled ones are logged as
            // crashes and are followed by a blocking flush.
            if (e.Handled)
            {
                ErrorReportingService.Instance.LogExceptionAsync(
                    e.Exception,
                    "Microsoft.UI.Xaml.UnhandledException",
                    logExtra);
            }
            else
            {
                ErrorReportingService.Instance.LogUnhandledExceptionAsync(
                    e.Exception,
                    "Microsoft.UI.Xaml.UnhandledException",
                    logExtra);

                try
                {
                    // Give Sentry up to 2s to deliver the event before the process goes down.
                    SentrySdk.FlushAsync(TimeSpan.FromSeconds(2)).GetAwaiter().GetResult();
                }
                catch (Exception flushEx)
                {
                    Debug.WriteLine($"[App.App_UnhandledException] Sentry flush failed: {flushEx.Message}");
                }
            }
        }

        internal static void SetUiDispatcher(DispatcherQueue? dispatcher)
        {
            // Null clears the dispatcher, so later second-instance requests only set the flag.
            Volatile.Write(ref uiDispatcher, dispatcher);
        }

        /// <summary>
        /// Runs the action on the UI thread: at once when already there or when no dispatcher is
        /// set, otherwise queued on the dispatcher that Program set.
        /// </summary>
        internal static void RunOnUi(Action action)
        {
            var dispatcher = Volatile.Read(ref uiDispatcher);
            if (dispatcher == null || dispatcher.HasThreadAccess)
            {
                action();
                return;
            }

            dispatcher.TryEnqueue(() => action());
        }

        /// <summary>
        /// Can be called from a non-UI thread. The flag is set before the dispatcher is read, so a
        /// request made before the dispatcher exists is still drained later from OnLaunched.
        /// </summary>
        internal static void QueueSecondInstanceActivation(AppActivationArguments activationArgs)
        {
            Interlocked.Exchange(ref secondInstanceActivationRequested, 1);

            var dispatcher = Volatile.Read(ref uiDispatcher);
            dispatcher?.TryEnqueue(DrainSecondInstanceActivationOnUiThread);
        }

        private static void DrainSecondInstanceActivationOnUiThread()
        {
            // Clears the flag and acts only if a request was pending. After shutdown the request
            // is consumed and dropped.
            if (Interlocked.Exchange(ref secondInstanceActivationRequested, 0) == 0 || IsShuttingDown)
                return;

            var window = (Current as App)?.m_window;
            if (window is null)
            {
                // The window does not exist yet, so the request is put back. The drain call after
                // the window is activated in OnLaunched picks it up.
                Interlocked.Exchange(ref secondInstanceActivationRequested, 1);
                return;
            }

            Program.BringWindowToForeground(window);
        }

        /// <summary>
        /// Invoked when the application is launched.
        /// </summary>
        /// <param name="args">Details about the launch request and process.</param>
        protected override async void OnLaunched(LaunchActivatedEventArgs args)
        {
            // For testing purposes: if launched with this arg, run the Firebase smoke suite, then exit
            // with a non-zero code if any case failed.
            if (args.Arguments.Contains("--run-firebase-tests"))
            {
                // Not awaited. The smoke-test path ends the process through Environment.Exit, and
                // normal startup is skipped.
                RunFirebaseSmokeTestsAndExitAsync();
                return;
            }

            // One timestamp captured before any await, so run recovery uses the launch time and
            // not a later moment.
            var launchTimeForRecovery = DateTime.UtcNow;

            try
            {
                // Failures in run recovery are swallowed so launch continues.
                await FullRunRecordStore.Shared.AbandonEmptyRunsOnLaunchAsync(launchTimeForRecovery);
            }
            catch (Exception) { }

            // Initialize Firebase FIRST - before any authentication or user operations
            FirebaseInitializer.Initialize();

            // Debug diagnostics for the Firebase configuration.
            FirebaseInitializer.PrintDiagnostics();

            // Make sure the install device id exists.
            EnsureInstallDeviceIdReady();

            // Sign-in, entitlement and onboarding are awaited in this order before the window is
            // created. Each step catches its own exceptions, so a failure delays startup but does
            // not stop it.
            await EnsureAnonymousAuthSessionAsync();

            await EntitlementService.Instance.RefreshEntitlementAsync();

            await EnsureOnboardingStateReadyAsync();

            // Not awaited. The user document initializes alongside window creation and logs its
            // own failures.
            InitializeUserDocumentAsync();

            // Settings must load before the background work starts, because preloading checks
            // BackgroundPreloadingEnabled.
            LoadUserSettings();

            m_window = new MainWindow();
            // Start in the light theme
            if ((m_window.Content as FrameworkElement) is FrameworkElement rootForTheme) rootForTheme.RequestedTheme = ElementTheme.Light;

            // Progress sync is tied to activation. The handler is detached on close so a closed
            // window does not keep the App handler.
            m_window.Activated += OnMainWindowActivatedForProgressSync;

            m_window.Closed += OnMainWindowClosed;
            m_window.Activate();
            // Picks up any second-instance request that arrived before m_window existed.
            DrainSecondInstanceActivationOnUiThread();

            // Drain any reports that were queued before the network was available.
            _ = Task.Run(() => ReportSheetSubmissionCoordinator.FlushPendingQueueAsync());

            // When the network status changes, flush the report queue and notify the full-test session host.
            try
            {
                // The handler runs on a system thread. The queue flush is pushed to the thread
                // pool, but OnNetworkReturn runs on that system thread.
                NetworkInformation.NetworkStatusChanged += sender =>
                {
                    _ = Task.Run(() => ReportSheetSubmissionCoordinator.FlushPendingQueueAsync());
                    FullTestSessionRuntimeHost.OnNetworkReturn();
                };
            }
            catch { }

            // Start background preloading for better performance
            StartBackgroundContentWorkAsync();

            // Start background app update check (after a delay)
            StartBackgroundAppUpdateCheckAsync();

            // Analytics: user session + app lifecycle
            _ = UserSessionAnalyticsReporter.Instance.ReportAppOpenedAsync();
            // Runs after the app-open report, so an update event follows the open event from the
            // same launch.
            ReportAppUpdatedIfVersionChanged();
            TriggerCrashTestIfRequested();
        }

        private static void ReportAppUpdatedIfVersionChanged()
        {
            try
            {
                var settings = ApplicationData.Current.LocalSettings;
                var current = AppVersionService.Instance.GetCurrentAppVersion();
                const string key = "analyticsLastSeenVersionName";
                var lastSeen = settings.Values[key] as string;

                // A missing or empty stored version sets the baseline without reporting an update.
                if (string.IsNullOrEmpty(lastSeen))
                {
                    // First launch with analytics enabled; seed the baseline silently.
                    settings.Values[key] = current;
                    return;
                }

                if (!string.Equals(lastSeen, current, StringComparison.Ordinal))
                {
                    _ = UserSessionAnalyticsReporter.Instance.ReportSchemaEventAsync(
                        "app_updated",
                        new Dictionary<string, object> { ["from_version"] = lastSeen });
                    // The stored version changes only after a difference is seen, so each version
                    // change is reported once.
                    settings.Values[key] = current;
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[Analytics] app_updated version-change check failed: {ex.Message}");
            }
        }

        private void TriggerCrashTestIfRequested()
        {
            // Diagnostic-only path: launching with SENTRY_CRASH_TEST=xaml or SENTRY_CRASH_TEST=task
            // deliberately raises a crash so the capture and forwarding path can be checked end-to-end.
            try
            {
                string? testMode = Environment.GetEnvironmentVariable("SENTRY_CRASH_TEST");
                if (string.IsNullOrWhiteSpace(testMode)) return;
                // Matched case-insensitively after trimming: " XAML " selects the xaml probe.
                testMode = testMode.Trim().ToLowerInvariant();

                if (testMode == "xaml")
                {
                    // A DispatcherTimer's Tick is raised on the UI thread, so a throw inside it takes
                    // the same unhandled-exception path as an uncaught UI-code exception.
                    crashTestTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
                    crashTestTimer.Tick += (_, _) =>
                    {
                        // Stopped before the throw so the probe fires only once.
                        crashTestTimer!.Stop();
                        throw new InvalidOperationException("SENTRY_CRASH_TEST(xaml): deliberate unhandled XAML-thread crash probe");
                    };
                    crashTestTimer.Start();
                    System.Diagnostics.Debug.WriteLine("[CRASH_TEST_XAML_STAGED] reason=diagnostic_env_var delay_seconds=2");
                }
                else if (testMode == "task")
                {
                    // Leave a faulted task unobserved, then force a collection and finalizer pass
                    // after a delay so the unobserved-task-exception path runs.
                    System.Diagnostics.Debug.WriteLine("[CRASH_TEST_TASK_STAGED] reason=diagnostic_env_var action=unawaited_faulted_task gc_delay_ms=5000");
                    _ = Task.Run(() => throw new InvalidOperationException("SENTRY_CRASH_TEST(task): deliberate unobserved task exception probe"));
                    // The collections run after 5 seconds so the faulted task's finalizer can
                    // surface its exception as unobserved.
                    _ = Task.Run(async () =>
                    {
                        await Task.Delay(5000);
                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                        GC.Collect();
                        System.Diagnostics.Debug.WriteLine("[CRASH_TEST_TASK_GC_PASS_COMPLETE] reason=diagnostic_env_var");
                    });
                }
            }
            catch (Exception crashTestEx)
            {
                Debug.WriteLine($"[CRASH_TEST_STAGE_FAILED] reason={crashTestEx.GetType().Name}");
            }
        }

        /// <summary>
        /// If the settings service is missing, the static defaults stay in place.
        /// </summary>
        private void LoadUserSettings()
        {
            try
            {
                if (userSettingsService != null)
                {
                    FlashcardTextSizeSliderValue = userSettingsService.LoadFlashcardTextSizeSliderValue();
                    GeneralTextSizeSliderValue = userSettingsService.LoadGeneralTextSizeSliderValue();
                    BackgroundPreloadingEnabled = userSettingsService.LoadBackgroundPreloadingEnabled();
                }
            }
            catch (Exception settingsEx)
            {
                Debug.WriteLine($"[App.LoadUserSettings] Failed to load settings: {settingsEx.Message}");
            }
        }

        /// <summary>
        /// Saves current user settings to storage.
        /// </summary>
        public static void SaveUserSettings()
        {
            try
            {
                var app = Application.Current as App;
                if (app?.userSettingsService != null)
                {
                    // Save slider value settings
                    app.userSettingsService.SaveFlashcardTextSizeSliderValue(App.FlashcardTextSizeSliderValue);
                    app.userSettingsService.SaveGeneralTextSizeSliderValue(App.GeneralTextSizeSliderValue);
                    app.userSettingsService.SaveBackgroundPreloadingEnabled(App.BackgroundPreloadingEnabled);
                }
            }
            catch (Exception saveSettingsEx)
            {
                Debug.WriteLine($"[App.SaveUserSettings] Failed to save settings: {saveSettingsEx.Message}");
            }
        }

        /// <summary>
        /// The window reference is cleared before saving, so CurrentWindow and MainWindow return
        /// null from here on.
        /// </summary>
        private void OnMainWindowClosed(object? sender, Microsoft.UI.Xaml.WindowEventArgs args)
        {
            if (m_window != null)
            {
                m_window.Activated -= OnMainWindowActivatedForProgressSync;
                m_window = null;
            }
            SaveUserSettings();

            try
            {
                // Set before the close report and the flushes, so second-instance requests queued
                // from now on are ignored.
                IsShuttingDown = true;
                _ = UserSessionAnalyticsReporter.Instance.ReportAppClosedAsync();
            }
            catch { /* non-fatal */ }

            // Flush Telemetry
            try
            {
                telemetryService?.Flush();
            }
            catch (Exception telemetryEx)
            {
                Debug.WriteLine($"[App.OnMainWindowClosed] Failed to flush telemetry: {telemetryEx.Message}");
            }

            try
            {
                // Bounded app shutdown: give the Sentry queue up to 2s to flush.
                SentrySdk.FlushAsync(TimeSpan.FromSeconds(2)).GetAwaiter().GetResult();
            }
            catch (Exception flushEx)
            {
                Debug.WriteLine($"[App.OnMainWindowClosed] Sentry flush failed: {flushEx.Message}");
            }
        }



        /// <summary>
        /// Starts background content work after the dashboard is shown:
        /// bundle supersede enforcement, image preloading, and the cloud sync check
        /// followed by background image verification.
        /// </summary>
        private async Task StartBackgroundContentWorkAsync()
        {
            try
            {
                // Supersede enforcement gets at most 10 seconds. After a timeout, preloading and
                // the sync check start anyway, while the enforcement task keeps running
                // unobserved.
                await Task.Run(async () =>
                {
                    await CloudContentManager.Instance.EnforceBundleSupersedesStaleDownloadAsync();
                }).WaitAsync(TimeSpan.FromSeconds(10));
            }
            catch (TimeoutException ex)
            {
                Debug.WriteLine($"[App] Bundle supersede enforcement timed out; continuing background work: {ex.Message}");
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[App] Bundle supersede enforcement failed; continuing background work: {ex.Message}");
            }

            // Preloading and the cloud sync check run concurrently. Each catches its own
            // exceptions, so WhenAll does not fault because of either one.
            Task preloadingTask = StartBackgroundPreloadingAsync();
            Task cloudSyncTask = StartBackgroundCloudSyncCheckAsync();
            await Task.WhenAll(preloadingTask, cloudSyncTask);
        }

        /// <summary>
        /// Starts background image preloading after the dashboard is shown.
        /// </summary>
        private async Task StartBackgroundPreloadingAsync()
        {
            try
            {
                // Check if preloading is enabled
                if (!BackgroundPreloadingEnabled)
                {
                    Debug.WriteLine("[App.StartBackgroundPreloading] Background preloading disabled");
                    return;
                }

                Debug.WriteLine("[App.StartBackgroundPreloading] Starting background image preloading");

                // Wait a bit for the UI to settle and ensure user interactions have priority
                var appStartTime = DateTime.Now;
                // The 2-second delay is counted in the reported total time.
                await Task.Delay(2000);

                // Start preloading tasks in parallel for better performance.
                var preloadTasks = new[]
                {
                    PreloadQuestionBanksAsync(),
                    PreloadCommonImagesAsync()
                };

                // Wait for all preloading to complete (non-blocking for UI)
                await Task.WhenAll(preloadTasks);

                // Measured with local clock time, so a clock change during preloading distorts the
                // figure.
                var totalTime = DateTime.Now - appStartTime;
                Debug.WriteLine($"[App.StartBackgroundPreloading] Background preloading completed in {totalTime.TotalMilliseconds}ms");

                // Log optimized caching results
                LogPreloadingResults();
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[App.StartBackgroundPreloading] Background preloading failed: {ex.Message}");
            }
        }

        private async Task PreloadQuestionBanksAsync()
        {
            try
            {
                Debug.WriteLine("[App.PreloadQuestionBanks] Starting question bank preloading");
                await QuestionLoaderService.Instance.PreloadCommonTestsAsync();
                Debug.WriteLine("[App.PreloadQuestionBanks] Question bank preloading completed");
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[App.PreloadQuestionBanks] Question loader preload failed: {ex.Message}");
            }
        }

        private async Task PreloadCommonImagesAsync()
        {
            try
            {
                Debug.WriteLine("[App.PreloadCommonImages] Starting common image URI warmup");
                await MarkupParser.PreloadCommonImageUrisAsync();
                Debug.WriteLine("[App.PreloadCommonImages] Common image URI warmup completed");
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[App.PreloadCommonImages] Markup image warmup failed: {ex.Message}");
            }
        }
        /// <summary>
        /// Logs the results of application image caching for debugging and optimization.
        /// </summary>
        private void LogPreloadingResults()
        {
            try
            {
                Debug.WriteLine("‚ïê‚ïê‚ïê Application Cache Results ‚ïê‚ïê‚ïê");
                
                // QuestionLoaderService stats
                var questionLoaderStats = QuestionLoaderService.Instance.GetCacheStats();
                Debug.WriteLine($"QuestionLoaderService: {questionLoaderStats}");
                
                // MarkupParser image URI cache stats
                var imageStats = MarkupParser.GetImageUriCacheStats();
                Debug.WriteLine($"MarkupParser: {imageStats}");
                
                // Preload status
				var questionBankPreloadStatus = QuestionLoaderService.Instance.GetPreloadStatus();
                Debug.WriteLine($"Preload Status: {questionBankPreloadStatus}");
                
                Debug.WriteLine("‚ïê‚ïê‚ïê End Cache Results ‚ïê‚ïê‚ïê");
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[App.LogPreloadingResults] Failed to get cache stats: {ex.Message}");
            }
        }

        /// <summary>
        /// Initializes the user document service to ensure a user document exists on app start.
        /// </summary>
        private async Task InitializeUserDocumentAsync()
        {
            try
            {
                Debug.WriteLine("[App.InitializeUserDocument] Initializing user document...");
                
                // Delay briefly so Firebase boot logs land first
                await Task.Delay(500);
                
                await UserDocumentService.Instance.InitializeUserAsync();
                UserDocumentService.Instance.PrintDiagnostics();
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[App.InitializeUserDocument] Failed to initialize user document: {ex.Message}");
            }
        }

        /// <summary>
        /// Verifies a canonical user-data write and read-back against Firestore.
        /// </summary>
        private async Task RunStage0FirestoreBaselineCheckAsync()
        {
            try
            {
                // Returns silently when Firebase is unavailable, so no check runs and nothing is
                // logged.
                if (!FirebaseInitializer.IsAvailable)
                {
                    return;
                }
                await FirestoreService.Instance.VerifyCanonicalUserDataWriteReadAsync();
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[App.Stage0FirestoreBaseline] Unexpected error: {ex.Message}");
            }
        }

        private async Task EnsureAnonymousAuthSessionAsync()
        {
            try
            {
                // The runtime host starts only when this call returns true.
                if (await AuthService.Instance.SignInAnonymouslyIfNeededAsync())
                {
                    FullTestSessionRuntimeHost.Start();
                    // If this launch restored a persisted real account, settle it through
                    // the shared sign-in path; sign out again if that does not succeed.
                    if (!AuthService.Instance.IsAnonymous &&
                        !string.IsNullOrWhiteSpace(AuthService.Instance.CurrentUid))
                    {
                        // The session is captured before OnSignInAsync. SignOutAsync is then
                        // scoped to that session, so a later sign-in is not signed out.
                        var launchSession = AuthService.Instance.Sessions.Capture();
                        var settled = await ProgressSyncManager.Instance.OnSignInAsync(
                            AuthService.Instance.CurrentUid!, launchSession);
                        if (!settled)
                            await AuthService.Instance.SignOutAsync(
                                clearLocalProgress: false,
                                departing: launchSession);
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[App.AuthSession] Anonymous authentication failed: {ex.Message}");
            }
            // Runs after every outcome, including an exception, so the host always sees the final
            // auth state.
            FullTestSessionRuntimeHost.OnAuthStateChanged();
        }

        /// <summary>
        /// On window activation, start a progress sync and, for signed-in users, refresh
        /// the email verification status and the entitlement if it is stale.
        /// </summary>
        private void OnMainWindowActivatedForProgressSync(object sender, WindowActivatedEventArgs args)
        {
            // Every non-deactivated activation starts a sync, so repeated focus changes trigger
            // repeated syncs.
            if (args.WindowActivationState == WindowActivationState.Deactivated) return;

            _ = ProgressSyncManager.Instance.SyncNowAsync();
            FullTestSessionRuntimeHost.OnForeground();
            if (!AuthService.Instance.IsAnonymous)
            {
                _ = AuthService.Instance.RefreshEmailVerificationStatusAsync(forceTokenRefresh: true);
                _ = EntitlementService.Instance.RefreshEntitlementIfStaleAsync();
            }
        }

        private void EnsureInstallDeviceIdReady()
        {
            try
            {
                var installDeviceId = UserDocumentService.Instance.GetOrCreateInstallDeviceId();
                // An empty id is only logged. Launch continues without it.
                if (string.IsNullOrWhiteSpace(installDeviceId))
                {
                    Debug.WriteLine("[App.InstallInit] install_device_id was empty after ensure attempt");
                    return;
                }

                Debug.WriteLine($"[App.InstallInit] install_device_id ready installDeviceId={installDeviceId}");
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[App.InstallInit] Failed to ensure install_device_id: {ex.Message}");
            }
        }

        /// <summary>
        /// Ensures onboarding state is initialized/migrated at app-level.
        /// </summary>
        private async Task EnsureOnboardingStateReadyAsync()
        {
            try
            {
                await OnboardingManager.Instance.StartOnboardingAsync();
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[App.OnboardingInit] Failed to initialize onboarding state: {ex.Message}");
            }
        }

        /// <summary>
        /// Headless mode for CLI test runs: runs Firebase smoke tests and exits.
        /// </summary>
        private async Task RunFirebaseSmokeTestsAndExitAsync()
        {
            try
            {
                FirebaseSmokeTests.PrintDiagnostics();
                var success = await FirebaseSmokeTests.RunAllAsync();
                // Exit code 0 only when every smoke case passed. Any exception exits with 1.
                var exitCode = success ? 0 : 1;
                await Task.Delay(1000); // allow logs to flush
                Environment.Exit(exitCode);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[App.SmokeTests] Exception: {ex.Message}");
                await Task.Delay(1000);
                Environment.Exit(1);
            }
        }

        /// <summary>
        /// Starts background cloud sync check at app launch and then starts background image
        /// verification.
        /// </summary>
        private async Task StartBackgroundCloudSyncCheckAsync()
        {
            try
            {
                // When cloud sync is disabled, the image verify and repair step is skipped too.
                if (!CloudSyncSettings.EnableCloudSync)
                {
                    Debug.WriteLine("[App.BackgroundCloudSync] Cloud sync DISABLED for this release");
                    return;
                }

                await Task.Delay(1000);

                Debug.WriteLine("[App.BackgroundCloudSync] Starting background cloud sync check...");

                UpdateManager.Instance.ResetSessionTracking();

                var contentManager = CloudContentManager.Instance;

                // A null result logs nothing, but image verification still runs.
                var result = await contentManager.CheckForUpdatesAsync(default);

                if (result != null && result.IsUpdateAvailable)
                {
                    Debug.WriteLine($"[App.BackgroundCloudSync] Update available: {result.LatestVersion}");
                }
                else if (result != null && string.IsNullOrEmpty(result.ErrorMessage))
                {
                    Debug.WriteLine("[App.BackgroundCloudSync] No updates available");
                }
                else if (result != null)
                {
                    Debug.WriteLine($"[App.BackgroundCloudSync] Check completed with warning: {result.ErrorMessage}");
                }

                // Not awaited. Verification outlives this method, and its failures do not reach
                // the catch below.
                _ = contentManager.VerifyAndRepairImagesAsync(default);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[App.BackgroundCloudSync] Background cloud sync check failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Starts background app update check after a delay.
        /// </summary>
        private async Task StartBackgroundAppUpdateCheckAsync()
        {
            try
            {
                // Tracking is reset before the delay, so it has happened by the time this method
                // first yields.
                AppUpdateManager.Instance.ResetSessionTracking();
                Debug.WriteLine("[App.BackgroundAppUpdate] Session tracking reset; starting background app update check...");

                await Task.Delay(2000);

                var result = await AppUpdateManager.Instance.CheckForUpdateIfNeededAsync();

                if (result != null && result.IsUpdateAvailable)
                {
                    Debug.WriteLine($"[App.BackgroundAppUpdate] Update available: {result.LatestVersion}");
                }
                else if (result != null && string.IsNullOrEmpty(result.ErrorMessage))
                {
                    Debug.WriteLine("[App.BackgroundAppUpdate] No updates available");
                }
                else if (result != null)
                {
                    Debug.WriteLine($"[App.BackgroundAppUpdate] Check completed with warning: {result.ErrorMessage}");
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[App.BackgroundAppUpdate] Background app update check failed: {ex.Message}");
            }
        }
    }
}
