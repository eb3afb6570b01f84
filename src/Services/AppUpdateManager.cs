using System;
using QuadeLia.Services.Analytics;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace QuadeLia.Services
{
    /// <summary>
    /// Process-scoped singleton that owns the app-update
    /// check lifecycle: in-flight dedup, 72 h throttling, persisted-state
    /// hydration so cold launches inside the throttle window can still surface the toast, and
    /// session-scoped "already shown" tracking.
    /// </summary>
    public sealed class AppUpdateManager : INotifyPropertyChanged
    {
        private static AppUpdateManager? _instance;
        private static readonly object InstanceLock = new object();
        private static readonly object CheckLock = new object();

        private static readonly TimeSpan MinimumCheckInterval = TimeSpan.FromHours(72);

        private bool _hasShownNotificationThisSession = false;
        private AppVersionCheckResult? _cachedUpdateInfo;
        private bool _isCheckingForUpdates;
        private Task<AppVersionCheckResult?>? _inFlightCheck;
        private bool _hasHydratedPersistedState;
        private readonly UserSettingsService _settingsService;

        private AppUpdateManager()
        {
            _settingsService = new UserSettingsService();
        }

        public static AppUpdateManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (InstanceLock)
                    {
                        // Double-checked creation: the outer null test skips the lock after the
                        // first call, and ??= inside the lock keeps two racing threads from each
                        // building an instance.
                        _instance ??= new AppUpdateManager();
                    }
                }
                return _instance;
            }
        }

        public bool IsCheckingForUpdates
        {
            get => _isCheckingForUpdates;
            private set => SetProperty(ref _isCheckingForUpdates, value);
        }

        public AppVersionCheckResult? CachedUpdateInfo => _cachedUpdateInfo;

        /// <summary>
        /// Fires a check against AppVersionService unless one is already in flight.
        /// Concurrent calls share the same in-flight Task so a single round-trip
        /// satisfies all callers.
        /// </summary>
        public async Task<AppVersionCheckResult?> CheckForUpdateIfNeededAsync(CancellationToken cancellationToken = default)
        {
            Task<AppVersionCheckResult?>? inFlight;
            lock (CheckLock)
            {
                // A completed task is replaced so a caller arriving after a finished check starts
                // a new one instead of reusing a stale result.
                if (_inFlightCheck == null || _inFlightCheck.IsCompleted)
                {
                    _inFlightCheck = RunCheckAsync(cancellationToken);
                }
                inFlight = _inFlightCheck;
            }

            // Awaited outside the lock so CheckLock is never held across the network call.
            return await inFlight;
        }

        private async Task<AppVersionCheckResult?> RunCheckAsync(CancellationToken cancellationToken)
        {
            try
            {
                HydrateFromPersistedStateIfNeeded();

                // Throttle: launches inside 72 h of the last persisted check return
                // the hydrated cached value instead of another round-trip.
                // The hydrated value was already validated by `TryHydratePersistedResult`.
                if (IsThrottled(_settingsService.LoadAppUpdateLastCheckTime(), DateTimeOffset.UtcNow))
                {
                    return _cachedUpdateInfo;
                }

                IsCheckingForUpdates = true;
                try
                {
                    // Only a successful result updates the timestamp and cache; a failed check
                    // leaves both unchanged so the next launch tries again.
                    var result = await AppVersionService.Instance.CheckForAppUpdateAsync(true, cancellationToken);
                    // Persist success for both update-available and already-current outcomes.
                    // Otherwise the throttle never advances (LastCheckTime stays null),
                    // and `GetDisplayableUpdateInfo` would see the still-unmuted hydrated
                    // `_cachedUpdateInfo` from the previous version and re-show a stale toast.
                    if (result != null && result.IsSuccess)
                    {
                        _settingsService.SaveAppUpdateLastCheckTime(DateTimeOffset.UtcNow);
                        _cachedUpdateInfo = result;
                        // An already-current result stores an empty string, so a later cold launch
                        // hydrates nothing instead of an old update.
                        _settingsService.SaveAppUpdateLastResultJson(
                            result.IsUpdateAvailable
                                ? SerializeForPersistence(result, DateTimeOffset.UtcNow)
                                : string.Empty);
                    }
                    // Falls back to the raw result so callers still see a failed check's error
                    // when nothing was cached.
                    return _cachedUpdateInfo ?? result;
                }
                finally
                {
                    IsCheckingForUpdates = false;
                }
            }
            catch (Exception)
            {
                // Exceptions, including cancellation, return whatever is cached, possibly null,
                // rather than propagating.
                return _cachedUpdateInfo;
            }
            finally
            {
                lock (CheckLock)
                {
                    // Cleared in finally so a faulted or cancelled check never blocks future
                    // checks.
                    _inFlightCheck = null;
                }
            }
        }

        /// <summary>
        /// Gibt Update-Informationen zurück, wenn ein Update verfügbar ist
        /// und die Anzeige nicht unterdrückt wurde.
        /// </summary>
        public AppVersionCheckResult? GetDisplayableUpdateInfo()
        {
            var cached = _cachedUpdateInfo;

            // 1. Prüfen, ob ein echtes, validiertes verfügbares Update existiert
            if (cached == null || !cached.IsUpdateAvailable)
            {
                return null;
            }

            // 2. Install-provenance gate (unpackaged or enrolled).
            var provenance = InstallProvenanceService.Current;
            // Unpackaged and Enrolled installs are suppressed; only the label differs for the
            // analytics reason.
            if (ShouldSuppressForProvenance(provenance))
            {
                ReportPromptSuppressedOncePerSession(
                    provenance == InstallProvenance.Unpackaged ? "provenance_unpackaged" : "provenance_enrolled",
                    cached.LatestVersion);
                return null;
            }

            // 3. Session gate: already surfaced this session.
            if (_hasShownNotificationThisSession)
            {
                ReportPromptSuppressedOncePerSession("session_shown", cached.LatestVersion);
                return null;
            }

            // 4. Persisted-version gate: user dismissed this exact version in a prior session.
            var lastShownVersion = _settingsService.LoadAppUpdateLastShownVersion();
            // Compares as exact strings, so a different version formatting of the same release
            // would show again.
            if (!string.IsNullOrEmpty(lastShownVersion) && lastShownVersion == cached.LatestVersion)
            {
                ReportPromptSuppressedOncePerSession("version_dismissed", cached.LatestVersion);
                return null;
            }

            return cached;
        }

        // Emits a single `update_prompt_suppressed` event per process so a long-running
        // session that re-evaluates the gate cannot flood the pipeline.
        private int _reportedPromptSuppressedThisSession;

        private void ReportPromptSuppressedOncePerSession(string reason, string targetVersion)
        {
            // Exchange returns the prior value: the first caller sees 0 and reports, every later
            // one sees 1 and returns, even across threads.
            if (System.Threading.Interlocked.Exchange(ref _reportedPromptSuppressedThisSession, 1) == 1)
            {
                return;
            }

            // Not awaited; a failure in reporting does not affect the gate result.
            UserSessionAnalyticsReporter.Instance.ReportSchemaEventAsync(
                "update_prompt_suppressed",
                new Dictionary<string, object>
                {
                    ["reason"] = reason,
                    ["target_version"] = targetVersion ?? "unknown"
                });
        }

        /// <summary>
        /// Marks that the toast notification has been surfaced this session.
        /// </summary>
        public void MarkNotificationShown(string version)
        {
            _hasShownNotificationThisSession = true;
        }

        /// <summary>
        /// Merkt eine vom Benutzer ignorierte Version persistent im Speicher an.
        /// </summary>
        public void MarkVersionDismissed(string version)
        {
            if (string.IsNullOrWhiteSpace(version))
            {
                return;
            }

            _settingsService.SaveAppUpdateLastShownVersion(version);
        }

        /// <summary>
        /// Resets session gating.
        /// </summary>
        public void ResetSessionTracking()
        {
            _hasShownNotificationThisSession = false;
        }

        /// <summary>
        /// Clears the cached update info from both process memory and settings.
        /// </summary>
        public void ClearCache()
        {
            lock (CheckLock)
            {
                _inFlightCheck = null;
            }

            _cachedUpdateInfo = null;
            _hasHydratedPersistedState = false;

            // MinValue makes the elapsed time huge, so IsThrottled returns false and the next
            // check goes to the network.
            _settingsService.SaveAppUpdateLastCheckTime(DateTimeOffset.MinValue);
            _settingsService.SaveAppUpdateLastResultJson(string.Empty);

            AppVersionService.Instance.ClearCache();
        }

        internal static bool ShouldSuppressForProvenance(InstallProvenance provenance) =>
            provenance == InstallProvenance.Enrolled || provenance == InstallProvenance.Unpackaged;

        internal static bool IsThrottled(DateTimeOffset? lastCheckTime, DateTimeOffset nowUtc)
        {
            if (lastCheckTime == null) return false;
            var elapsed = nowUtc - lastCheckTime.Value;
            // A timestamp in the future would otherwise throttle until the clock catches up,
            // possibly for far longer than 72 h.
            if (elapsed < TimeSpan.Zero) return false; // future timestamps (clock skew) -> not throttled
            // Example: a check 71 h ago is throttled; one 72 h or more ago is not.
            return elapsed < MinimumCheckInterval;
        }

        internal static string SerializeForPersistence(AppVersionCheckResult result, DateTimeOffset checkedAtUtc)
        {
            var payload = new PersistedUpdateState
            {
                LatestVersion = result.LatestVersion,
                DownloadUrl = result.DownloadUrl,
                ReleaseDate = result.ReleaseDate,
                ReleaseNotes = result.ReleaseNotes,
                CheckedAtUtc = checkedAtUtc
            };
            return JsonSerializer.Serialize(payload);
        }

        internal static AppVersionCheckResult? TryHydratePersistedResult(string? json, string currentVersion)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            try
            {
                var payload = JsonSerializer.Deserialize<PersistedUpdateState>(json);
                // A payload without a version is unusable and treated like no payload.
                if (payload == null || string.IsNullOrWhiteSpace(payload.LatestVersion)) return null;
                return new AppVersionCheckResult(
                    currentVersion: currentVersion,
                    latestVersion: payload.LatestVersion,
                    isUpdateAvailable: AppVersionService.ComputeIsUpdateAvailable(payload.LatestVersion, currentVersion),
                    downloadUrl: AppVersionService.ResolveSafeDownloadUrl(payload.DownloadUrl),
                    releaseDate: payload.ReleaseDate ?? string.Empty,
                    releaseNotes: payload.ReleaseNotes ?? string.Empty,
                    errorMessage: string.Empty);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private void HydrateFromPersistedStateIfNeeded()
        {
            // Runs at most once per process, and not at all once a live result is cached, so
            // persisted data never overwrites a fresher in-memory result.
            if (_hasHydratedPersistedState || _cachedUpdateInfo != null) return;
            _hasHydratedPersistedState = true;
            try
            {
                var json = _settingsService.LoadAppUpdateLastResultJson();
                if (string.IsNullOrWhiteSpace(json)) return;
                var current = AppVersionService.Instance.GetCurrentAppVersion();
                var hydrated = TryHydratePersistedResult(json, current);
                if (hydrated == null)
                {
                    // Unreadable JSON is cleared so it is not parsed again on each launch.
                    _settingsService.SaveAppUpdateLastResultJson(string.Empty);
                    return;
                }
                // Only restore meaningful state; a non-update is treated as empty.
                if (hydrated.IsUpdateAvailable)
                {
                    _cachedUpdateInfo = hydrated;
                }
                else
                {
                    // An entry that is no longer newer than the installed version is erased so it
                    // cannot resurface.
                    _settingsService.SaveAppUpdateLastResultJson(string.Empty);
                }
            }
            catch (Exception)
            {
                // Hydration is always best-effort. Any unexpected failure here (settings IO,
                // JSON parse, version comparison) silently falls through to a fresh probe.
            }
        }

        private sealed class PersistedUpdateState
        {
            public string? LatestVersion { get; set; }
            public string? DownloadUrl { get; set; }
            public string? ReleaseDate { get; set; }
            public string? ReleaseNotes { get; set; }
            public DateTimeOffset CheckedAtUtc { get; set; }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        private void SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (!Equals(field, value))
            {
                field = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
