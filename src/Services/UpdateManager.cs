using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using QuadeLia.Services.Analytics;

namespace QuadeLia.Services
{
    /// <summary>
    /// Singleton service that manages cloud update state and business logic.
    /// Separates business logic from UI components for better maintainability and testability.
    /// </summary>
    public sealed class UpdateManager : INotifyPropertyChanged
    {
        private static UpdateManager? _instance;
        private bool _shouldShowUpdatePrompt;
        private bool _isCheckingForUpdates;
        private string? _availableVersion;
        private double _downloadProgress;
        private string? _syncMessage;
        private CloudSyncStatus _syncStatus;
        private bool _isInSyllabusContext;
        private bool _showTestingDatabasePopup;
        private bool _isUpdateAvailable;
        private CloudUpdateCheckResult? _cachedUpdateInfo;
        
        // One-time popup tracking
        private bool _hasShownPopupThisSession;
        private string? _versionShownThisSession;
        
        // Settings keys for one-time popup tracking
        private const string LastCheckedVersionKey = "lastCheckedContentVersion";
        private const string LastPopupShownTimeKey = "lastUpdatePopupShownTime";
        private const string LastPopupShownVersionKey = "lastUpdatePopupShownVersion";
        
        private readonly UserSettingsService _settingsService;
        private readonly TestingDatabaseService _testingDatabaseService;

        private static readonly object InstanceLock = new();
        private static readonly TimeSpan MinimumPopupInterval = TimeSpan.FromHours(24);
        private static readonly TimeSpan TestingPopupInterval = TimeSpan.FromMinutes(5);

        private UpdateManager()
        {
            _settingsService = new UserSettingsService();
            _testingDatabaseService = new TestingDatabaseService();
            _syncStatus = CloudSyncStatus.Idle;
        }

        /// <summary>
        /// Gets the singleton instance of UpdateManager.
        /// </summary>
        public static UpdateManager Instance
        {
            get
            {
                // This is double-checked locking. The lock is only taken while the instance is
                // still null, and ??= inside it ensures only one instance is created.
                if (_instance == null)
                {
                    lock (InstanceLock)
                    {
                        _instance ??= new UpdateManager();
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Gets whether the update prompt should be shown.
        /// This is controlled by the update manager's internal logic.
        /// </summary>
        public bool ShouldShowUpdatePrompt
        {
            get => _shouldShowUpdatePrompt;
            private set => SetProperty(ref _shouldShowUpdatePrompt, value);
        }

        /// <summary>
        /// Gets whether an update check is currently in progress.
        /// </summary>
        public bool IsCheckingForUpdates
        {
            get => _isCheckingForUpdates;
            private set => SetProperty(ref _isCheckingForUpdates, value);
        }

        /// <summary>
        /// Gets the available version that was discovered by the update manager.
        /// This is set by the update manager, not by UI components.
        /// </summary>
        public string? AvailableVersion
        {
            get => _availableVersion;
            set => SetProperty(ref _availableVersion, value);
        }

        /// <summary>
        /// Gets the download progress (0.0 to 1.0).
        /// </summary>
        public double DownloadProgress
        {
            get => _downloadProgress;
            set => SetProperty(ref _downloadProgress, value);
        }

        /// <summary>
        /// Gets the current sync message.
        /// </summary>
        public string? SyncMessage
        {
            get => _syncMessage;
            set => SetProperty(ref _syncMessage, value);
        }

        /// <summary>
        /// Gets the current sync status.
        /// </summary>
        public CloudSyncStatus SyncStatus
        {
            get => _syncStatus;
            set => SetProperty(ref _syncStatus, value);
        }

        /// <summary>
        /// Gets whether the app is currently in syllabus context.
        /// This is controlled by the app lifecycle, not by UI components.
        /// </summary>
        public bool IsInSyllabusContext
        {
            get => _isInSyllabusContext;
            private set => SetProperty(ref _isInSyllabusContext, value);
        }

        /// <summary>
        /// Gets whether the testing database popup should be shown.
        /// </summary>
        public bool ShowTestingDatabasePopup
        {
            get => _showTestingDatabasePopup;
            set => SetProperty(ref _showTestingDatabasePopup, value);
        }

        /// <summary>
        /// Gets whether an update is available (for testing database scenarios).
        /// </summary>
        public bool IsUpdateAvailable
        {
            get => _isUpdateAvailable;
            set => SetProperty(ref _isUpdateAvailable, value);
        }

        /// <summary>
        /// The testing database service for managing testing database state.
        /// </summary>
        public TestingDatabaseService TestingDatabaseService => _testingDatabaseService;

        /// <summary>
        /// The cached update check result from the most recent check.
        /// </summary>
        public CloudUpdateCheckResult? CachedUpdateInfo => _cachedUpdateInfo;

        /// <summary>
        /// Gets whether a download or sync operation is currently active.
        /// Used to prevent the update popup from stealing focus from running downloads.
        /// </summary>
        public bool IsActive => SyncStatus != CloudSyncStatus.Idle && 
                                SyncStatus != CloudSyncStatus.Completed &&
                                SyncStatus != CloudSyncStatus.Error;

        /// <summary>
        /// Called when the app enters syllabus context (i.e., user is in syllabus area).
        /// This replaces direct UI control over update prompts.
        /// </summary>
        public void EnterSyllabusContext()
        {
            IsInSyllabusContext = true;
            PresentUpdatePromptIfReady("enter_syllabus_context");
        }

        /// <summary>
        /// Called when the app leaves syllabus context (i.e., user leaves syllabus area).
        /// </summary>
        public void ExitSyllabusContext()
        {
            IsInSyllabusContext = false;
        }

        /// <summary>
        /// Marks that the update popup has been shown for the given version.
        /// This ensures one-time popup behavior.
        /// </summary>
        /// <param name="version">The version that was shown in the popup.</param>
        public void MarkPopupShown(string version)
        {
            // This sets both the in-memory session guard and the persisted timestamp. The
            // timestamp starts a new 24-hour (or 5-minute testing) throttle window from now.
            _hasShownPopupThisSession = true;
            _versionShownThisSession = version;
            _settingsService.SaveCloudUpdatePromptTimestampUtc(DateTimeOffset.UtcNow);
            _settingsService.SaveCloudUpdateSkippedVersion(version);
        }

        /// <summary>
        /// Resets session tracking (call after user dismisses popup).
        /// This ensures the popup will show again next time.
        /// </summary>
        public void ResetSessionTracking()
        {
            // Only the in-memory session guard is cleared. The persisted timestamp is left alone,
            // so the time-based throttle can still block the next prompt.
            _hasShownPopupThisSession = false;
            _versionShownThisSession = null;
        }

        /// <summary>
        /// Determines if we should show the update prompt for this session.
        /// </summary>
        /// <returns>True if we should show the prompt, false otherwise.</returns>
        private bool ShouldShowPrompt()
        {
            // If not in syllabus context, never show
            if (!IsInSyllabusContext)
            {
                Debug.WriteLine("[UpdateManager] Not in syllabus context");
                return false;
            }

            // If we're already checking for updates or showing a prompt, don't show another one
            if (IsCheckingForUpdates || ShouldShowUpdatePrompt)
            {
                Debug.WriteLine("[UpdateManager] Already checking or showing prompt");
                return false;
            }

            // TESTING OVERRIDE: ForceShowUpdatePrompt always shows regardless of session tracking
            // This ensures the popup appears every time when force prompt is enabled
            if (CloudSyncSettings.ForceShowUpdatePrompt && CloudSyncSettings.EnableTestingMode)
            {
                Debug.WriteLine("[UpdateManager] TESTING: ForceShowUpdatePrompt is enabled - will show popup");
                return true;
            }
            else if (CloudSyncSettings.ForceShowUpdatePrompt)
            {
                Debug.WriteLine("[UpdateManager] ForceShowUpdatePrompt is enabled but testing mode is off - will not force prompt");
            }

            // If we've already shown this session, don't show again (unless forced for testing)
            if (_hasShownPopupThisSession)
            {
                Debug.WriteLine($"[UpdateManager] Already shown this session - version: {_versionShownThisSession}");
                return false;
            }

            // Check if we have a recent timestamp - this prevents multiple popups in quick succession
            var lastShownTimestamp = _settingsService.LoadCloudUpdatePromptTimestampUtc();
            if (lastShownTimestamp.HasValue)
            {
                var timeSinceLastShown = DateTimeOffset.UtcNow - lastShownTimestamp.Value;
                
                // Normal throttling - use 24h in production, 5 minutes in testing
                var throttleInterval = CloudSyncSettings.EnableTestingMode ? TestingPopupInterval : MinimumPopupInterval;
                if (timeSinceLastShown < throttleInterval)
                {
                    var remainingTime = throttleInterval - timeSinceLastShown;
                    if (CloudSyncSettings.EnableTestingMode)
                    {
                        Debug.WriteLine($"[UpdateManager] TESTING: Throttled - {remainingTime.TotalMinutes:F1} minutes remaining");
                    }
                    else
                    {
                        Debug.WriteLine($"[UpdateManager] Throttled - {remainingTime.TotalHours:F1} hours remaining");
                    }
                    return false;
                }
            }

            if (CloudSyncSettings.EnableTestingMode)
            {
                Debug.WriteLine($"[UpdateManager] TESTING: Will show popup - timestamp: {_settingsService.LoadCloudUpdatePromptTimestampUtc()}");
            }
            else
            {
                Debug.WriteLine($"[UpdateManager] Will show popup - timestamp: {_settingsService.LoadCloudUpdatePromptTimestampUtc()}");
            }
            return true;
        }

        /// <summary>
        /// Checks for updates if needed and shows prompt when conditions are met.
        /// Called when user enters syllabus context or when app state changes.
        /// </summary>
        public async Task CheckForUpdatesIfNeededAsync()
        {
            // The prompt conditions are checked before the IsActive test and before any network
            // call, so a throttled or out-of-context visit never contacts the cloud.
            if (!ShouldShowPrompt())
                return;

            // Don't interrupt active downloads - wait until they complete
            if (IsActive)
            {
                Debug.WriteLine("[UpdateManager] Skipping update check - sync is already active");
                return;
            }

            await PerformUpdateCheckAsync();
        }

        /// <summary>
        /// Handles user dismissal of the update prompt.
        /// </summary>
        public void UserDismissedUpdate()
        {
            // With no known version, nothing is persisted, so neither the session guard nor the
            // throttle window starts.
            if (string.IsNullOrWhiteSpace(AvailableVersion))
                return;

            // Mark that we've shown the popup for this version (one-time popup behavior)
            MarkPopupShown(AvailableVersion);
            
            // Update UI state
            ShouldShowUpdatePrompt = false;
            ShowTestingDatabasePopup = false;
            IsUpdateAvailable = false;
            
            // Keep the available version so we can perform throttle checks
            // Don't reset AvailableVersion = null as that causes the "empty version" issue
        }

        /// <summary>
        /// Handles user acceptance of the update prompt.
        /// Uses the actual discovered version from UpdateManager, not from UI.
        /// </summary>
        /// <param name="progress">Progress reporter for download.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        public async Task UserAcceptedUpdateAsync(IProgress<CloudSyncProgress> progress, CancellationToken cancellationToken = default)
        {
            // Use the actual discovered version from UpdateManager
            var version = AvailableVersion;

            // A blank version means no check has found an update, or ResetAllTestingState has set
            // it to an empty string. No download or telemetry happens then.
            if (string.IsNullOrWhiteSpace(version))
            {
                Debug.WriteLine("[UpdateManager] No version available for download");
                return;
            }

            // Telemetry: Download started
            LogTelemetry("CloudSync_DownloadStarted", new Dictionary<string, string>
            {
                { "Version", version },
                { "IsTestingMode", CloudSyncSettings.EnableTestingMode.ToString() }
            });
            
            QuadeLia.Services.Analytics.UserSessionAnalyticsReporter.Instance.ReportSchemaEventAsync(
                "content_download_started",
                new Dictionary<string, object> { { "version", version }, { "trigger", "manual" } });

            var startTime = DateTime.UtcNow;

            try
            {
                // Get the latest update info (should still be available)
                var updateInfo = await CloudContentManager.Instance.CheckForUpdatesAsync(cancellationToken);
                
                if (updateInfo == null || !updateInfo.IsUpdateAvailable)
                {
                    Debug.WriteLine("[UpdateManager] No update available for download");
                    return;
                }

                // Download the content
                var result = await CloudContentManager.Instance.DownloadLatestContentAsync(updateInfo, progress, cancellationToken);

                // Duration is measured from before the re-check, so it includes that round trip as
                // well as the download.
                var duration = (DateTime.UtcNow - startTime).TotalSeconds;

                if (result.Success)
                {
                    // Set final status
                    SyncStatus = CloudSyncStatus.Completed;
                    SyncMessage = "Download completed successfully!";
                    DownloadProgress = 1.0;

                    // Clear skip setting on success and save timestamp
                    _settingsService.SaveCloudUpdateSkippedVersion(string.Empty);
                    MarkPopupShown(version);
                    
                    // Invalidate caches after successful download
                    InvalidateCachesAfterUpdate();

                    // Success telemetry
                    LogTelemetry("CloudSync_DownloadCompleted", new Dictionary<string, string>
                    {
                        { "Version", version },
                        { "DurationSeconds", duration.ToString("F1") },
                        { "IsTestingMode", CloudSyncSettings.EnableTestingMode.ToString() }
                    });
                    
                    QuadeLia.Services.Analytics.UserSessionAnalyticsReporter.Instance.ReportSchemaEventAsync(
                        "content_download_succeeded",
                        new Dictionary<string, object> { { "version", version }, { "duration_sec", (int)Math.Max(0, duration) }, { "images_requested", CloudContentManager.LastDownloadImagesRequested }, { "images_failed", CloudContentManager.LastDownloadImagesFailed } });
                }
                else
                {
                    // Failure telemetry
                    SyncStatus = CloudSyncStatus.Error;
                    SyncMessage = $"Download failed: {result.ErrorMessage}";
                    // On failure the session guard is cleared, so the prompt can appear again this
                    // session once the throttle allows.
                    ResetSessionTracking();
                    
                    LogTelemetry("CloudSync_DownloadFailed", new Dictionary<string, string>
                    {
                        { "Version", version },
                        { "ErrorMessage", result.ErrorMessage },
                        { "DurationSeconds", duration.ToString("F1") }
                    });
                }
            }
            catch (Exception ex)
            {
                // Any exception from the check or the download ends here. The error is reflected
                // in SyncStatus and telemetry and is not rethrown to the caller.
                var duration = (DateTime.UtcNow - startTime).TotalSeconds;
                
                SyncStatus = CloudSyncStatus.Error;
                SyncMessage = $"Download failed: {ex.Message}";
                ResetSessionTracking();
                
                // Exception telemetry
                LogTelemetry("CloudSync_DownloadException", new Dictionary<string, string>
                {
                    { "Version", version },
                    { "ExceptionType", ex.GetType().Name },
                    { "ErrorMessage", ex.Message },
                    { "DurationSeconds", duration.ToString("F1") }
                });
            }
        }

        /// <summary>
        /// Clears cached version information.
        /// </summary>
        public void ClearVersionCache()
        {
            _settingsService.SaveCloudUpdateSkippedVersion(string.Empty);
            // DateTimeOffset.MinValue makes the elapsed time far larger than either throttle
            // interval, so the next ShouldShowPrompt passes the throttle check.
            _settingsService.SaveCloudUpdatePromptTimestampUtc(DateTimeOffset.MinValue);
            
            Debug.WriteLine("[UpdateManager] Cleared version cache");
        }

        /// <summary>
        /// Resets all testing state to allow repeated testing.
        /// Call this when switching between testing scenarios.
        /// </summary>
        public void ResetAllTestingState()
        {
            // Reset all session tracking
            ResetSessionTracking();
            
            // Reset all persistent state
            ClearVersionCache();
            
            // Reset UI state
            ShouldShowUpdatePrompt = false;
            ShowTestingDatabasePopup = false;
            IsUpdateAvailable = false;
            // An empty string, not null, is used here. Either way, UserDismissedUpdate and
            // UserAcceptedUpdateAsync treat it as no version and return early.
            AvailableVersion = string.Empty;
            _cachedUpdateInfo = null;
            
            // Reset sync state
            SyncStatus = CloudSyncStatus.Idle;
            SyncMessage = string.Empty;
            DownloadProgress = 0.0;
            
            Debug.WriteLine("[UpdateManager] Reset all testing state");
        }

        /// <summary>
        /// Performs the actual update check operation and handles popup triggering.
        /// </summary>
        private async Task PerformUpdateCheckAsync()
        {
            // This flag makes ShouldShowPrompt refuse while a check runs. The finally block clears
            // it on every exit path, including the early testing return.
            IsCheckingForUpdates = true;

            try
            {
                // TESTING MODE: Check for testing database first
                if (CloudSyncSettings.EnableTestingMode)
                {
                    // In testing mode a differing testing database takes priority, and the regular
                    // cloud check is skipped entirely.
                    var testingVersion = await _testingDatabaseService.CheckForTestingDatabaseAsync();
                    if (!string.IsNullOrWhiteSpace(testingVersion))
                    {
                        var currentVersion = CloudContentManager.Instance.GetCurrentLocalVersion();
                        if (_testingDatabaseService.IsTestingVersionDifferent(testingVersion, currentVersion))
                        {
                            Debug.WriteLine($"[UpdateManager] Found testing database: {testingVersion} (current: {currentVersion})");
                            
                            // Create synthetic update info for testing database
                            var testingUpdateInfo = new CloudUpdateCheckResult(
                                currentVersion: currentVersion,
                                latestVersion: testingVersion,
                                isUpdateAvailable: true,
                                isTestingVersion: true,
                                errorMessage: string.Empty
                            );
                            
                            // The result is cached even outside the syllabus context. Only the
                            // visible popup state depends on the context.
                            _cachedUpdateInfo = testingUpdateInfo;
                            
                            // Show popup immediately for testing database
                            if (IsInSyllabusContext)
                            {
                                AvailableVersion = testingVersion;
                                IsUpdateAvailable = true;
                                ShowTestingDatabasePopup = true;
                            }
                            
                            IsCheckingForUpdates = false;
                            return;
                        }
                    }
                }

                // Production mode or no testing database found - check for regular updates
                var updateInfo = await CloudContentManager.Instance.CheckForUpdatesAsync();
                // A null result is cached as well, which replaces any earlier result.
                _cachedUpdateInfo = updateInfo;

                // A null result falls into the else branch and is treated like "up to date".
                if (updateInfo?.IsUpdateAvailable == true)
                {
                    // Check if update should be available for download
                    if (IsInSyllabusContext)
                    {
                        AvailableVersion = updateInfo.LatestVersion;
                        IsUpdateAvailable = true;
                        
                        // In testing mode, check if this is a testing version
                        if (updateInfo.IsTestingVersion && CloudSyncSettings.EnableTestingMode)
                        {
                            // A testing version shows the testing popup instead of the regular
                            // prompt, and only when testing mode is on. Outside testing mode a
                            // testing version raises the regular prompt flag.
                            ShowTestingDatabasePopup = true;
                        }
                        else
                        {
                            ShouldShowUpdatePrompt = true;
                        }
                        
                        // Check if we should trigger the popup for this version
                        if (updateInfo.IsTestingVersion && !CloudSyncSettings.EnableTestingMode)
                        {
                            // Production mode detected testing version - don't show popup
                            return;
                        }
                    }
                }
                else
                {
                    // No update available or up to date - cache the current version to avoid repeated checks
                    var currentVersion = CloudContentManager.Instance.GetCurrentLocalVersion();
                    // The current local version, not a newer one, is stored under the
                    // skipped-version setting when no update is found.
                    _settingsService.SaveCloudUpdateSkippedVersion(currentVersion);
                    Debug.WriteLine($"[UpdateManager] No update available - caching version {currentVersion} to avoid repeated checks");
                }
            }
            catch (Exception ex)
            {
                // Check failures are only logged. No state other than IsCheckingForUpdates is
                // reset, so the previous AvailableVersion and popup flags remain.
                Debug.WriteLine($"[UpdateManager] Error during update check: {ex.Message}");
            }
            finally
            {
                IsCheckingForUpdates = false;
            }
        }

        /// <summary>
        /// Presents the update prompt if conditions are met.
        /// </summary>
        private void PresentUpdatePromptIfReady(string source)
        {
            // This only re-presents an update already found by a check. It never starts a check
            // itself.
            if (!IsUpdateAvailable)
                return;

            // Testing mode never presents the prompt from here
            if (CloudSyncSettings.EnableTestingMode)
            {
                Debug.WriteLine($"[UpdateManager] PresentUpdatePromptIfReady ({source}) - testing mode, not showing prompt");
                return;
            }
            else if (!ShouldShowPrompt())
            {
                Debug.WriteLine($"[UpdateManager] PresentUpdatePromptIfReady ({source}) - conditions not met");
                return;
            }

            ShouldShowUpdatePrompt = true;
            Debug.WriteLine($"[UpdateManager] PresentUpdatePromptIfReady ({source}) - showing prompt");
        }

        /// <summary>
        /// Invalidates all caches after a successful content update.
        /// </summary>
        private void InvalidateCachesAfterUpdate()
        {
            // Clear CloudLessonLoaderService cache
            CloudLessonLoaderService.Instance.ClearCache();
            
            // Clear LessonCatalogSnapshotService cache
            LessonCatalogSnapshotService.Instance.Invalidate();
            
            // Clear QuestionLoaderService cache
            QuestionLoaderService.Instance.ClearCache();
            
            // Clear TestQuestionReconstructionService cache
            TestQuestionReconstructionService.Instance.ClearCache();
            
            // Clear MarkupParser cache
            MarkupParser.ClearImageCache();
            
            // Get new version for notification
            var newVersion = AvailableVersion ?? "unknown";
            
            // Notify all services of cache invalidation
            ContentUpdateNotificationService.Instance.NotifyAllCachesInvalidated(newVersion);
            
            Debug.WriteLine($"[UpdateManager] All caches invalidated after update to version {newVersion}");
        }

        /// <summary>
        /// Logs telemetry events for update operations.
        /// </summary>
        private void LogTelemetry(string eventName, Dictionary<string, string>? properties = null)
        {
            // Telemetry failures are swallowed, so a broken telemetry service never changes the
            // outcome of a download or check.
            try
            {
                var telemetryService = TelemetryService.Instance;
                if (telemetryService != null)
                {
                    telemetryService.TrackEvent(eventName, properties, null);
                    Debug.WriteLine($"[UpdateManager] Telemetry logged: {eventName}");
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[UpdateManager] Error logging telemetry: {ex.Message}");
            }
        }

        /// <summary>
        /// Notifies when a property value has changed.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Sets a property value and notifies of the change.
        /// </summary>
        private void SetProperty<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            // The event is raised only when the value actually changes. Setting the same value
            // again, for example false to false, notifies no one.
            if (!Equals(field, value))
            {
                field = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
