/*
 * Tracks whether the signed-in account has full access, keeps that flag in a local cache, and
 * decides which lessons stay locked. A refresh captures the current session snapshot, reads the
 * account status from the gateway or an injected fetch delegate, and commits the result only while
 * that snapshot is still current. A commit can also start a 60-second polling timer bound to the
 * snapshot, and each tick re-reads the gateway but commits only changed values. Concurrent
 * refreshes for an equal snapshot share one in-flight task, and a success within five minutes lets
 * resume refreshes be skipped. The cached flag lives in application local settings when they can
 * be reached, otherwise in a JSON file mirrored in memory.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using QuadeLia.Services.Analytics;
using Windows.Storage;

namespace QuadeLia.Services
{
    /// <summary>
    /// Single source of truth for monetization entitlements independent of any learner profile.
    /// Firebase auth supplies the current user id; the Functions gateway supplies account status.
    /// Anonymous sessions and signed-out states always resolve to free Overview access.
    /// </summary>
    public sealed class EntitlementService : INotifyPropertyChanged
    {
        /// <summary>
        /// Lazily builds the process-wide instance with double-checked locking on SyncRoot. The
        /// second null test inside the lock stops two threads that both saw null from each building
        /// an instance, and with it a second auth-change subscription.
        /// </summary>
        public static EntitlementService Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (SyncRoot)
                    {
                        if (_instance == null)
                            _instance = new EntitlementService();
                    }
                }
                return _instance;
            }
        }

        /// <summary>Any exact lesson_id in this set is accessible without subscription.</summary>
        private static readonly HashSet<string> FreeAllowedLessonIds = new(StringComparer.OrdinalIgnoreCase)
        {
            "lesson_overview_introduction_003",
            "lesson_overview_astb_and_oar_specifics_001",
            "lesson_overview_how_to_use_astb_prep_002",
            "lesson_mathSkills_math_skills_test_mst_overview_014",
            "lesson_mathSkills_types_of_numbers_023",
        };

        /// <summary>
        /// Used as both the initial delay and the repeat period in StartOwnedPolling, so the first
        /// tick arrives 60 seconds after polling starts, not at once.
        /// </summary>
        private const int ENTITLEMENT_POLL_INTERVAL_SECONDS = 60;

        /// <summary>
        /// Freshness window for RefreshEntitlementIfStaleAsync. For a snapshot confirmed at 10:00,
        /// a resume at 10:04 is skipped, but one at exactly 10:05 refreshes, because the age test
        /// is strictly less than.
        /// </summary>
        internal static readonly TimeSpan StaleRefreshInterval = TimeSpan.FromMinutes(5);

        /// <summary>
        /// The flag is stored as the text bool.ToString produces and is read back with
        /// bool.TryParse, so any other stored text counts as no cache.
        /// </summary>
        private const string CACHED_HAS_FULL_ACCESS_KEY = "cachedHasFullAccess";

        private static EntitlementService? _instance;
        private static readonly object SyncRoot = new();
        /// <summary>
        /// Fixed in the constructor; chooses between the local settings container and the in-memory
        /// dictionary mirrored to the JSON file, which _fileLock guards.
        /// </summary>
        private readonly bool _isApplicationDataAvailable;
        private readonly ApplicationDataContainer? _localSettings;
        private readonly string _settingsFilePath;
        private readonly object _fileLock = new();
        private readonly Dictionary<string, string> _fileBasedSettings = new(StringComparer.Ordinal);
        private readonly object _listenerLock = new();
        /// <summary>
        /// The timer, its uid and the last polled value are cleared together under _listenerLock in
        /// StopRealtimeEntitlementListener.
        /// </summary>
        private IDisposable? _entitlementPollingTimer;
        private string? _listenerUid;
        /// <summary>
        /// Null until a tick commits a value, and reset to null on stop, so the first successful
        /// tick after polling restarts commits even when the value matches the current one.
        /// </summary>
        private bool? _lastKnownPolledHasFullAccess;
        private bool _hasFullAccess;
        private bool _isEntitlementResolved;
        /// <summary>
        /// These fields come from the internal constructor. When sessions are injected, the class
        /// skips AuthService anonymous checks, default analytics and the network monitor.
        /// </summary>
        private readonly AccountSessionTracker? _injectedSessions;
        private readonly Func<AccountSessionTracker.Snapshot, Task<WindowsFunctionsGatewayService.GatewayResponse>>? _fetchEntitlement;
        private readonly Action<bool>? _persistEntitlement;
        private readonly SessionWorkScheduler _scheduler = new();
        private readonly Func<bool>? _isNetworkAvailable;
        private readonly Func<DateTime> _utcNow = () => DateTime.UtcNow;
        private readonly Action<string, Dictionary<string, object>?>? _reportEvent;
        /// <summary>
        /// Guards the shared in-flight refresh fields and the last-confirmed snapshot and time.
        /// </summary>
        private readonly object _refreshGate = new();
        private AccountSessionTracker.Snapshot? _listenerSession;
        private bool _hasLoggedEntitlementLaunchResolution;
        private bool? _lastReportedEntitlement;
        private bool _hasLoggedEntitlementSyncFailure;
        private Task? _inFlightRefresh;
        private AccountSessionTracker.Snapshot _inFlightSession;
        private AccountSessionTracker.Snapshot? _lastConfirmedSession;
        private DateTime _lastConfirmedUtc;

        /// <summary>
        /// Resolves on every access, so code in the production instance reads the tracker that
        /// AuthService currently exposes.
        /// </summary>
        private AccountSessionTracker Sessions => _injectedSessions ?? AuthService.Instance.Sessions;

        private EntitlementService()
        {
            // Reading ApplicationData.Current throws when the process has no app package identity,
            // and that case selects the file-based store.
            _isApplicationDataAvailable = CheckApplicationDataAvailable();
            if (_isApplicationDataAvailable)
            {
                _localSettings = ApplicationData.Current.LocalSettings;
            }
            else
            {
                // CreateDirectory does nothing when the folder already exists, so repeat launches
                // reuse the same settings file.
                var settingsDirectory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EvveRa");
                Directory.CreateDirectory(settingsDirectory);
                _settingsFilePath = Path.Combine(settingsDirectory, "entitlement_settings.json");
                // Must run before TryReadCachedHasFullAccess, which reads from the dictionary this
                // fills.
                LoadSettingsFromFile();
            }

            // A cached flag counts as resolved at launch so the UI can use the last known value
            // before the gateway answers; with no cache the service starts free and unresolved.
            if (TryReadCachedHasFullAccess(out var cachedHasFullAccess))
            {
                _hasFullAccess = cachedHasFullAccess;
                _isEntitlementResolved = true;
            }
            else
            {
                _hasFullAccess = false;
                _isEntitlementResolved = false;
            }

            // Held for the singleton's lifetime; each auth change either resets to free or runs
            // the stale-checked refresh.
            AuthService.Instance.AuthStateChanged += HandleAuthStateChanged;
        }

        /// <summary>
        /// Sets up no settings storage and no auth subscription; the flag is persisted only through
        /// persist, and the instance starts free and unresolved.
        /// </summary>
        internal EntitlementService(
            AccountSessionTracker sessions,
            Func<AccountSessionTracker.Snapshot, Task<WindowsFunctionsGatewayService.GatewayResponse>> fetch,
            Action<bool> persist,
            SessionWorkScheduler scheduler,
            Func<DateTime>? utcNow = null,
            Func<bool>? isNetworkAvailable = null,
            Action<string, Dictionary<string, object>?>? reportEvent = null)
        {
            _injectedSessions = sessions;
            _fetchEntitlement = fetch;
            _persistEntitlement = persist;
            _scheduler = scheduler;
            if (utcNow != null) _utcNow = utcNow;
            _isNetworkAvailable = isNetworkAvailable;
            _reportEvent = reportEvent;
        }

        private Task<WindowsFunctionsGatewayService.GatewayResponse> FetchEntitlementAsync(
            AccountSessionTracker.Snapshot session)
        {
            // An injected fetch wins; otherwise the gateway is asked with the snapshot's uid as
            // the expected uid.
            return _fetchEntitlement != null
                ? _fetchEntitlement(session)
                : WindowsFunctionsGatewayService.Instance.GetEntitlementAsync(expectedUid: session.Uid);
        }

        private async Task CommitEntitlementAsync(
            AccountSessionTracker.Snapshot session, bool? value, bool startPolling)
        {
            // Awaits the scheduler's commit hook, plus a second hook when polling will start, then
            // applies both the value and the timer start inside ApplyIfCurrent, so a commit for a
            // snapshot that has since advanced is dropped. A null value keeps the cached flag and
            // only makes sure polling runs.
            await _scheduler.BeforeCommit("entitlement.commit");
            if (startPolling) await _scheduler.BeforeCommit("entitlement.timer");
            Sessions.ApplyIfCurrent(session, () =>
            {
                if (value.HasValue) SetHasFullAccessAndCache(value.Value);
                if (startPolling) StartOwnedPolling(session);
            });
        }

        /// <summary>
        /// An injected reporter takes every event; injected sessions without a reporter drop
        /// events; otherwise the event goes to the analytics reporter without awaiting.
        /// </summary>
        private void ReportEntitlementEvent(string eventName, Dictionary<string, object?>? parameters)
        {
            if (_reportEvent != null)
            {
                _reportEvent(eventName, parameters);
                return;
            }

            if (_injectedSessions != null)
            {
                return;
            }

            _ = UserSessionAnalyticsReporter.Instance.ReportSchemaEventAsync(eventName, parameters);
        }

        /// <summary>
        /// Emits only on the first success or a change of value. First success full: origin
        /// launch_check, changed false. Next success full: nothing. Then free: the caller's origin
        /// with changed true. Each call also clears the failure flag so a later failure can be
        /// reported again.
        /// </summary>
        private void LogEntitlementSyncCompleted(string origin, bool entitlement)
        {
            bool isFirstSuccessfulResolution = !_hasLoggedEntitlementLaunchResolution;
            bool changed = _lastReportedEntitlement.HasValue && _lastReportedEntitlement.Value != entitlement;
            _hasLoggedEntitlementLaunchResolution = true;
            _hasLoggedEntitlementSyncFailure = false;
            _lastReportedEntitlement = entitlement;

            if (!isFirstSuccessfulResolution && !changed)
            {
                return;
            }

            ReportEntitlementEvent("entitlement_sync_completed", new Dictionary<string, object?>
            {
                ["origin"] = isFirstSuccessfulResolution ? "launch_check" : origin,
                ["entitlement"] = entitlement ? "full" : "free",
                ["changed"] = changed,
            });
        }

        /// <summary>
        /// Reports at most one failure until a success clears the flag, and stays silent once a
        /// success has been logged while the entitlement is resolved, so failures after a good read
        /// add no events.
        /// </summary>
        private void LogEntitlementSyncFailed(
            string origin,
            string stage,
            string errorCode)
        {
            if (_hasLoggedEntitlementSyncFailure)
            {
                return;
            }

            if (_hasLoggedEntitlementLaunchResolution && _isEntitlementResolved)
            {
                return;
            }

            _hasLoggedEntitlementSyncFailure = true;
            ReportEntitlementEvent("entitlement_sync_failed", new Dictionary<string, object?>
            {
                ["origin"] = origin,
                ["stage"] = stage,
                ["error_code"] = errorCode,
            });
        }

        /// <summary>
        /// Records a confirmation only for the live snapshot, so a late response cannot extend the
        /// freshness window of an identity that has already moved on.
        /// </summary>
        private void MarkConfirmed(AccountSessionTracker.Snapshot session)
        {
            if (!Sessions.IsCurrent(session)) return;
            lock (_refreshGate)
            {
                _lastConfirmedSession = session;
                _lastConfirmedUtc = _utcNow();
            }
        }

        /// <summary>
        /// Needs both an equal snapshot and an age under StaleRefreshInterval; a different snapshot
        /// for the same uid does not count.
        /// </summary>
        private bool WasConfirmedRecently(AccountSessionTracker.Snapshot session)
        {
            lock (_refreshGate)
            {
                return _lastConfirmedSession == session && _utcNow() - _lastConfirmedUtc < StaleRefreshInterval;
            }
        }

        /// <summary>
        /// Uses the injected probe first. Injected sessions without a probe, or a monitor that
        /// throws, count as online, so the refresh is still tried.
        /// </summary>
        private bool IsNetworkAvailable()
        {
            if (_isNetworkAvailable != null) return _isNetworkAvailable();
            if (_injectedSessions != null) return true;
            try { return NetworkConditionMonitor.Instance.IsNetworkAvailable; }
            catch { return true; }
        }

        /// <summary>
        /// Launch-ownership check. Concurrent calls for the same session share one read.
        /// </summary>
        public Task RefreshEntitlementAsync() => RefreshEntitlementSharedAsync("launch_check");

        /// <summary>Foreground/non-launch resume decider.</summary>
        public Task RefreshEntitlementIfStaleAsync()
        {
            // A blank uid skips the freshness shortcut and goes on to a refresh, which resets to
            // free.
            var session = Sessions.Capture();
            if (!string.IsNullOrWhiteSpace(session.Uid) && WasConfirmedRecently(session)) return Task.CompletedTask;
            // A previously resolved account is served from its cached entitlement while
            // the network is unavailable. The freshness check above always runs first, so
            // a network that comes and goes between resumes still re-confirms as soon as
            // connectivity returns.
            if (_isEntitlementResolved && !IsNetworkAvailable()) return Task.CompletedTask;
            // Uses the same origin as RefreshEntitlementAsync, so a resume can join a launch read
            // already in flight for the same snapshot.
            return RefreshEntitlementSharedAsync("launch_check");
        }

        /// <summary>
        /// Under _refreshGate, a call either joins the task in flight for an equal snapshot or
        /// becomes the owner by publishing a new TaskCompletionSource. Joiners get the source's
        /// task, which completes through TrySetResult in the owner's finally even when the core
        /// throws. RunContinuationsAsynchronously keeps joiner continuations from running inline
        /// inside that finally.
        /// </summary>
        private Task RefreshEntitlementSharedAsync(string origin)
        {
            var session = Sessions.Capture();
            Task? joined = null;
            TaskCompletionSource<bool>? owner = null;
            lock (_refreshGate)
            {
                // Snapshot equality, not the uid alone, decides sharing, so a read started for an
                // earlier identity is not reused.
                if (_inFlightRefresh != null && _inFlightSession == session) joined = _inFlightRefresh;
                else { owner = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously); _inFlightRefresh = owner.Task; _inFlightSession = session; }
            }
            if (joined != null) return joined;
            return RefreshOwnedAsync();

            async Task RefreshOwnedAsync()
            {
                try { await RefreshEntitlementCoreAsync(session, origin); }
                finally
                {
                    // Clears the slot only if it still holds this owner's task; a refresh for
                    // another snapshot may have replaced it and must stay visible to its own
                    // joiners.
                    lock (_refreshGate) if (ReferenceEquals(_inFlightRefresh, owner!.Task)) _inFlightRefresh = null;
                    owner!.TrySetResult(true);
                }
            }
        }

        /// <summary>
        /// Commits no value but starts polling so a later tick can still resolve this session.
        /// Exceptions from the commit are swallowed, and the failure is logged only while the
        /// snapshot is still current.
        /// </summary>
        private async Task HandleRefreshFailureAsync(
            AccountSessionTracker.Snapshot session,
            string origin,
            string errorCode)
        {
            // Keep the cached value but make sure polling runs, so a later tick can
            // still resolve the entitlement for this session.
            try { await CommitEntitlementAsync(session, null, true); }
            catch (Exception) { }
            if (!Sessions.IsCurrent(session)) return;
            LogEntitlementSyncFailed(origin, "read", errorCode);
        }

        private async Task RefreshEntitlementCoreAsync(
            AccountSessionTracker.Snapshot session, string origin)
        {
            try
            {
                // AuthService is consulted only when sessions were not injected.
                var authService = _injectedSessions == null ? AuthService.Instance : null;
                // An anonymous session or blank uid resets to free for this snapshot and returns
                // without calling the gateway.
                if (authService != null && authService.IsAnonymous || string.IsNullOrWhiteSpace(session.Uid))
                {
                    ResetToFreeAccess(session);
                    return;
                }

                // The trimmed uid is compared ordinally with _listenerUid in the pending check.
                var currentUid = session.Uid.Trim();

                // Flips to unresolved before the read unless polling already runs for this uid, so
                // the UI shows a pending state during a new account's first read.
                Sessions.ApplyIfCurrent(session, () => MarkEntitlementPendingIfNeeded(currentUid));

                var response = await FetchEntitlementAsync(session);

                // Gate on the captured session, not on uid alone: if the live identity
                // advanced (sign-out → re-auth back to the same uid) while the read was
                // in flight, a uid-only gate would commit this stale response under the
                // new identity. Matches MarkConfirmed's IsCurrent(session) posture.
                if (!Sessions.IsCurrent(session)) return;

                // A failed call or non-object payload keeps the cached value and goes through the
                // failure path.
                if (!response.IsSuccess || response.Payload.ValueKind != JsonValueKind.Object)
                {
                    await HandleRefreshFailureAsync(session, origin, "gateway_error");
                    return;
                }

                bool hasFullAccess = ReadHasFullAccessFromGatewayPayload(response.Payload);
                // The commit awaits scheduler hooks, so currency is checked again before
                // confirming and logging.
                await CommitEntitlementAsync(session, hasFullAccess, true);
                if (!Sessions.IsCurrent(session)) return;
                MarkConfirmed(session);
                LogEntitlementSyncCompleted(origin, hasFullAccess);
            }
            catch (Exception exception)
            {
                // Reported under the public method's name, then handled like a gateway error with
                // the exception code.
                ErrorReportingService.Instance.ReportNetworkOperationFailure(
                    exception, nameof(EntitlementService) + "." + nameof(RefreshEntitlementAsync));
                await HandleRefreshFailureAsync(session, origin, "exception");
            }
        }

        /// <summary>
        /// Called when the user signs out or the session becomes anonymous.
        /// Guaranteed to leave HasFullAccess = false.
        /// </summary>
        public void ResetToFreeAccess() => ResetToFreeAccess(Sessions.Capture());

        /// <summary>
        /// Runs inside Sessions.Run. With no current uid the reset always goes ahead; with a uid it
        /// goes ahead only when the current snapshot equals expected. It stops polling, stores
        /// false, and clears _listenerSession so the next successful commit starts a fresh timer.
        /// </summary>
        internal void ResetToFreeAccess(AccountSessionTracker.Snapshot expected)
        {
            Sessions.Run(() =>
            {
                // Identity-scoped ordering: the natural path arrives here after the transition has
                // already advanced and must clear the new snapshot. A direct caller may retract
                // only the exact snapshot it captured, never newer entitlement state.
                var current = Sessions.Capture();
                if (current.Uid != null && current != expected) return;
                StopRealtimeEntitlementListener();
                SetHasFullAccessAndCache(false);
                _listenerSession = null;
            });
        }

        /// <summary>
        /// Called when a free user steps into a non-free lesson.
        /// Anonymous users are sent to sign-in; signed-in users see the upgrade message.
        /// </summary>
        public void RouteLockedContentAttempt()
        {
            // Injected sessions skip the anonymous check and go straight to the upgrade message.
            if (_injectedSessions == null && AuthService.Instance.IsAnonymous)
            {
                AuthGateManager.Instance.ShowAuthGate();
                return;
            }

            AuthGateManager.Instance.ShowUpgradeMessage();
        }

        /// <summary>Returns true if this lesson should be visually locked.</summary>
        public bool IsLessonLocked(string lessonId)
        {
            // Full access unlocks every lesson; otherwise a blank id is locked, and other ids are
            // trimmed and matched case-insensitively, so " LESSON_OVERVIEW_INTRODUCTION_003 " is
            // unlocked.
            if (HasFullAccess)
                return false;

            if (string.IsNullOrWhiteSpace(lessonId))
                return true;

            return !FreeAllowedLessonIds.Contains(lessonId.Trim());
        }

        private void HandleAuthStateChanged()
        {
            if (_injectedSessions == null && AuthService.Instance.IsAnonymous)
            {
                ResetToFreeAccess();
                return;
            }

            // Not awaited; the freshness check may skip the read when the same snapshot was
            // confirmed less than five minutes ago.
            _ = RefreshEntitlementIfStaleAsync();
        }

        /// <summary>
        /// Detaches the timer and clears its uid and last polled value under the lock, then
        /// disposes after the lock is released.
        /// </summary>
        public void StopRealtimeEntitlementListener()
        {
            IDisposable? pollingTimer = null;
            lock (_listenerLock)
            {
                pollingTimer = _entitlementPollingTimer;
                _entitlementPollingTimer = null;
                _listenerUid = null;
                _lastKnownPolledHasFullAccess = null;
            }

            pollingTimer?.Dispose();
        }

        /// <summary>
        /// A top-level hasFullAccess wins whenever present, even if unreadable. For example, a
        /// top-level "yes" with subscription.hasFullAccess true returns false, because the
        /// top-level property exists and "yes" does not parse. Only without it is the nested value
        /// used; otherwise false.
        /// </summary>
        private static bool ReadHasFullAccessFromGatewayPayload(JsonElement payload)
        {
            if (payload.TryGetProperty("hasFullAccess", out var hasFullAccessElement))
            {
                return ReadBooleanValue(hasFullAccessElement, defaultValue: false);
            }

            if (payload.TryGetProperty("subscription", out var subscriptionElement)
                && subscriptionElement.ValueKind == JsonValueKind.Object
                && subscriptionElement.TryGetProperty("hasFullAccess", out var subscriptionHasFullAccess))
            {
                return ReadBooleanValue(subscriptionHasFullAccess, defaultValue: false);
            }

            return false;
        }

        /// <summary>
        /// Runs inside ApplyIfCurrent. When this snapshot already owns a timer, it is kept so
        /// repeated refreshes do not restart the 60-second schedule; otherwise the old timer is
        /// stopped and a new one is bound to this snapshot and its uid.
        /// </summary>
        private void StartOwnedPolling(AccountSessionTracker.Snapshot session)
        {
            if (_listenerSession == session && _entitlementPollingTimer != null) return;
            StopRealtimeEntitlementListener();
            _listenerSession = session;
            string uid = session.Uid;
            _listenerUid = uid;
            _entitlementPollingTimer = _scheduler.StartTimer(
                () => HandleEntitlementPollingTickAsync(session),
                TimeSpan.FromSeconds(ENTITLEMENT_POLL_INTERVAL_SECONDS),
                TimeSpan.FromSeconds(ENTITLEMENT_POLL_INTERVAL_SECONDS));
        }

        /// <summary>
        /// Each tick silently ignores failures and logs none, unlike the launch path. Unchanged
        /// successful results still renew the freshness window.
        /// </summary>
        private async Task HandleEntitlementPollingTickAsync(AccountSessionTracker.Snapshot session)
        {
            // Defensive: Timer callback dispatch can outlive listener shutdown by a tick.
            // Cancellation first — a stopped listener makes no unattended gateway calls
            // even if one was already queued when identity advanced.
            if (!Sessions.IsCurrent(session))
            {
                return;
            }

            try
            {
                if (_injectedSessions == null && AuthService.Instance.IsAnonymous)
                {
                    return;
                }

                // Avoid redundant gateway calls that can return null while auth state is transitioning.
                if (!string.Equals(Sessions.Capture().Uid, session.Uid, StringComparison.Ordinal))
                {
                    return;
                }

                var response = await FetchEntitlementAsync(session);

                // Gate on the captured session (IsCurrent), not uid alone: this loop polls
                // the gateway continuously for the signed-in account, so a uid-only check would
                // let a response from a previous identity slip through the moment the local
                // uid string matches again after a sign-out → re-auth. The uid is riding inside
                // the captured snapshot, so IsCurrent(session) covers it and is strictly tighter.
                if (!Sessions.IsCurrent(session))
                {
                    return;
                }

                if (!response.IsSuccess || response.Payload.ValueKind != JsonValueKind.Object)
                {
                    return;
                }

                // Placed before the unchanged-value return so every good tick counts as a recent
                // confirmation.
                MarkConfirmed(session);
                bool hasFullAccess = ReadHasFullAccessFromGatewayPayload(response.Payload);

                // No-op if the latest snapshot is the same as what we already applied.
                if (_lastKnownPolledHasFullAccess.HasValue && _lastKnownPolledHasFullAccess.Value == hasFullAccess)
                {
                    return;
                }

                // Passes false for polling because this timer is already the polling owner.
                await CommitEntitlementAsync(session, hasFullAccess, false);

                // The polled value is recorded only while the snapshot is current; otherwise the
                // tick ends without logging.
                if (!Sessions.ApplyIfCurrent(session,
                        () => _lastKnownPolledHasFullAccess = hasFullAccess))
                {
                    return;
                }
                // The logger emits only on the first success or a change, so most ticks report
                // nothing.
                LogEntitlementSyncCompleted("listener", hasFullAccess);
            }
            catch (Exception)
            {
                // On any failure, preserve cached state. Free-tier users remain at
                // free access until we confirm otherwise.
            }
        }

        /// <summary>
        /// Int32 numbers map nonzero to true: 1 is true, 0 is false, and 2.5 fails TryGetInt32 and
        /// yields the default. Strings go through bool.TryParse, which ignores case, so "False" is
        /// false but "1" yields the default.
        /// </summary>
        private static bool ReadBooleanValue(JsonElement element, bool defaultValue)
        {
            if (element.ValueKind == JsonValueKind.True)
            {
                return true;
            }

            if (element.ValueKind == JsonValueKind.False)
            {
                return false;
            }

            if (element.ValueKind == JsonValueKind.Number &&
                element.TryGetInt32(out int numericValue))
            {
                return numericValue != 0;
            }

            if (element.ValueKind == JsonValueKind.String &&
                bool.TryParse(element.GetString(), out bool boolString))
            {
                return boolString;
            }

            return defaultValue;
        }

        /// <summary>
        /// The setter notifies only on change, but the cache is written on every call. The first
        /// resolution also raises IsEntitlementResolved and an extra EntitlementChanged through
        /// Sessions.Notify.
        /// </summary>
        private void SetHasFullAccessAndCache(bool hasFullAccess)
        {
            HasFullAccess = hasFullAccess;
            WriteCachedHasFullAccess(hasFullAccess);
            if (!_isEntitlementResolved)
            {
                _isEntitlementResolved = true;
                Sessions.Notify(() =>
                {
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsEntitlementResolved)));
                });
                Sessions.Notify(() => EntitlementChanged?.Invoke());
            }
        }

        /// <summary>
        /// Returns early for a blank uid, when a timer already polls this uid so its value stays
        /// shown, or when already unresolved; otherwise flips to unresolved and notifies.
        /// </summary>
        private void MarkEntitlementPendingIfNeeded(string uid)
        {
            if (string.IsNullOrWhiteSpace(uid))
            {
                return;
            }

            bool hasActiveListenerForUid;
            lock (_listenerLock)
            {
                hasActiveListenerForUid = _entitlementPollingTimer != null &&
                                          string.Equals(_listenerUid, uid, StringComparison.Ordinal);
            }

            if (hasActiveListenerForUid || !_isEntitlementResolved)
            {
                return;
            }

            _isEntitlementResolved = false;
            Sessions.Notify(() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsEntitlementResolved))));
            Sessions.Notify(() => EntitlementChanged?.Invoke());
        }

        /// <summary>
        /// Notifications go through Sessions.Notify, not straight to the handlers.
        /// </summary>
        public bool HasFullAccess
        {
            get => _hasFullAccess;
            private set
            {
                if (_hasFullAccess == value) return;
                _hasFullAccess = value;
                Sessions.Notify(() => PropertyChanged?.Invoke(
                    this, new PropertyChangedEventArgs(nameof(HasFullAccess))));
                Sessions.Notify(() => EntitlementChanged?.Invoke());
            }
        }

        public bool IsEntitlementResolved => _isEntitlementResolved;

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Fires when the entitlement value or its resolved state changes.
        /// </summary>
        public event Action? EntitlementChanged;

        /// <summary>
        /// Any exception while touching local settings selects the file store.
        /// </summary>
        private bool CheckApplicationDataAvailable()
        {
            try
            {
                var _ = ApplicationData.Current.LocalSettings;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A missing key, a non-string value or text bool.TryParse rejects all return false, which
        /// the constructor treats as unresolved.
        /// </summary>
        private bool TryReadCachedHasFullAccess(out bool hasFullAccess)
        {
            hasFullAccess = false;
            var cachedValue = ReadSettingAsString(CACHED_HAS_FULL_ACCESS_KEY);
            if (bool.TryParse(cachedValue, out var parsedValue))
            {
                hasFullAccess = parsedValue;
                return true;
            }

            return false;
        }

        /// <summary>
        /// An injected persist delegate replaces settings storage entirely.
        /// </summary>
        private void WriteCachedHasFullAccess(bool hasFullAccess)
        {
            if (_persistEntitlement != null)
            {
                _persistEntitlement(hasFullAccess);
                return;
            }

            SetSetting(CACHED_HAS_FULL_ACCESS_KEY, hasFullAccess.ToString());
        }

        /// <summary>
        /// A stored value that is not a string reads as null through the as cast.
        /// </summary>
        private string? ReadSettingAsString(string key)
        {
            if (_isApplicationDataAvailable)
            {
                if (_localSettings!.Values.TryGetValue(key, out var value))
                {
                    return value as string;
                }

                return null;
            }

            lock (_fileLock)
            {
                return _fileBasedSettings.TryGetValue(key, out var value) ? value : null;
            }
        }

        /// <summary>
        /// The whole file is rewritten under _fileLock, so concurrent writes are serialized and
        /// each leaves a complete dictionary.
        /// </summary>
        private void SetSetting(string key, string value)
        {
            if (_isApplicationDataAvailable)
            {
                _localSettings!.Values[key] = value;
                return;
            }

            lock (_fileLock)
            {
                _fileBasedSettings[key] = value;
                SaveSettingsToFile();
            }
        }

        /// <summary>
        /// A missing file, unreadable JSON or a JSON null leaves the store as it was, since Clear
        /// runs only after a non-null result; blank keys are dropped.
        /// </summary>
        private void LoadSettingsFromFile()
        {
            try
            {
                if (!File.Exists(_settingsFilePath))
                {
                    return;
                }

                var json = File.ReadAllText(_settingsFilePath);
                var loaded = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
                if (loaded == null)
                {
                    return;
                }

                _fileBasedSettings.Clear();
                foreach (var kvp in loaded)
                {
                    if (!string.IsNullOrWhiteSpace(kvp.Key))
                    {
                        _fileBasedSettings[kvp.Key] = kvp.Value;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Write errors are swallowed, so the in-memory value still serves reads for this process
        /// even when the file was not updated.
        /// </summary>
        private void SaveSettingsToFile()
        {
            try
            {
                var json = JsonSerializer.Serialize(_fileBasedSettings, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(_settingsFilePath, json);
            }
            catch (Exception)
            {
            }
        }
    }
}
