/*
 * Builds and owns the full-test sync pipeline for the signed-in account. Activate wires one
 * HttpClient, the send client, the durable outbox, the config gate, the drainer and the scheduler,
 * publishes the instance as Current and subscribes to auth changes. RefreshOwnerState is the
 * single switch between running and stopped: it activates the authority and starts the scheduler
 * only for a non-anonymous, unfenced uid, and otherwise stops scheduling, cancels config refreshes
 * and deactivates the authority. Host events only request work. Sign-out and deletion go through
 * bounded drains that recheck the exact owner token after every await.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using QuadeLia.Models;

namespace QuadeLia.Services.FullTestSession
{
    // Composition owner for the same process-global outbox by construction. Off and
    // emulator activation remain literal no-ops; the supported live route reads
    // remote config only after the shared/admitted outbox has delivered the record.
    public sealed class FullTestSessionRuntime : IDisposable
    {
        /// <summary>
        /// Set by each successful Activate, so the latest instance wins. Dispose clears it only
        /// while it still points at that instance. The static entry points below treat null as no
        /// runtime.
        /// </summary>
        public static FullTestSessionRuntime Current { get; private set; }
        public static bool IsEnabled => Current is not null;
        /// <summary>
        /// TryBuildEndpoint appends this name to an emulator base URL to form the sync endpoint
        /// path.
        /// </summary>
        private const string SyncFunctionName = "fullTestSessionSync";
        /// <summary>
        /// Subfolder created beside the run store file to hold reader mirrors.
        /// </summary>
        private const string MirrorFolderName = "FullTestSessionsMirror";

        private readonly IFullTestSessionRuntimeAuth _auth;
        private readonly FullTestSessionRuntimeAuthority _authority;
        private readonly FullTestSessionRuntimeScheduler _scheduler;
        private readonly FullTestSessionRuntimeDrainer _drainer;
        private readonly IFullTestSessionRuntimeConfigGate _configGate;
        private readonly FullTestSessionClientInfo _clientInfo;
        private readonly HttpClient _http;
        private readonly IFullTestSessionReaderSeam _reader;
        private readonly FullTestSessionRuntimeTransitionFence _transition = new();
        /// <summary>
        /// Guards only _configFlight, so that overlapping refresh requests collapse into one.
        /// _lifecycleGate separately guards _disposed, _configLifetime and the owner/scheduler
        /// transitions.
        /// </summary>
        private readonly object _configFlightGate = new();
        private readonly object _lifecycleGate = new();
        /// <summary>
        /// Starts out completed, so the first RequestConfigRefresh launches a refresh.
        /// </summary>
        private Task _configFlight = Task.CompletedTask;
        // Re-activation after signout replaces this instance, so a refresh for
        // a departed owner must be cancelled by the instance the config gate is
        // bound to.
        private CancellationTokenSource _configLifetime = new();
        private bool _disposed;

        internal FullTestSessionRuntime(
            IFullTestSessionRuntimeAuth auth,
            FullTestSessionRuntimeAuthority authority,
            FullTestSessionRuntimeScheduler scheduler,
            FullTestSessionRuntimeDrainer drainer,
            IFullTestSessionRuntimeConfigGate configGate,
            FullTestSessionClientInfo clientInfo,
            HttpClient http,
            IFullTestSessionReaderSeam reader = null)
        {
            _auth = auth;
            _authority = authority;
            _scheduler = scheduler;
            _drainer = drainer;
            _configGate = configGate;
            _clientInfo = clientInfo;
            _http = http;
            _reader = reader;
        }

        public static FullTestSessionRuntime Activate(
            IFullTestSessionRuntimeAuth auth,
            IFullTestSessionRunStore store,
            IFullTestSessionConfigViewStore configStore,
            IFullTestSessionReaderSeam reader,
            FullTestSessionRuntimeActivation activation,
            string appVersion,
            string deviceId)
        {
            // Missing dependencies, or an activation without an endpoint, yield no runtime instead
            // of a throw. The reader is optional.
            if (auth is null || store is null || configStore is null || activation?.Endpoint is null)
                return null;
            var authority = new FullTestSessionRuntimeAuthority(auth.Sessions);
            var tokenSource = new FullTestSessionRuntimeTokenSource(auth, authority);
            // A single client serves every call: redirects and cookies are off, and each request
            // is capped at 20 seconds.
            var http = new HttpClient(new HttpClientHandler
            {
                AllowAutoRedirect = false,
                UseCookies = false,
            })
            {
                Timeout = TimeSpan.FromSeconds(20),
            };
            // The admission journal is a sibling of the run store, named by adding a suffix to the
            // store's path.
            var sendJournal = new FullTestSessionSendJournal(store.Path + ".send-admission.json");
            var client = new FullTestSessionClient(http, activation.Endpoint, authority, tokenSource, sendJournal);
            var clientInfo = BuildClientInfo(appVersion, deviceId);
            // The outbox delivers first and only then offers the reply to the
            // single owner-scoped reader seam; reader I/O can never sit between
            // HTTP and the WAL completion marker.
            var expectedInstalledHashes =
                FullTestSessionOutboxState.BundledProductionLockHashes();
            // The last argument turns on emulator mode only when the activation route is Emulator.
            var outbox = new FullTestSessionOutbox(
                store,
                client,
                authority,
                clientInfo,
                expectedInstalledHashes,
                null,
                null,
                activation.Route == FullTestCloudRoute.Emulator);
            if (reader != null)
            {
                // Reply remains the durable outbox record's payload. A reader
                // failure never changes the delivery result.
                outbox.AcceptedReplySink = (reply, token) =>
                {
                    try
                    {
                        reader.ApplyReply(reply, token);
                    }
                    catch (Exception)
                    {
                    }
                };
                if (reader is IFullTestSessionReaderSeamHost host)
                {
                    // Mirrors live in a folder beside the store. When the store path has no
                    // directory part, no reader service is attached, though the reply sink stays
                    // wired.
                    var directory = Path.GetDirectoryName(store.Path);
                    if (!string.IsNullOrEmpty(directory))
                    {
                        var mirrors = new FullTestSessionMirrorStore(
                            Path.Combine(directory, MirrorFolderName),
                            authority,
                            null,
                            null);
                        host.Attach(new FullTestSessionReaderService(
                            authority,
                            mirrors,
                            client,
                            clientInfo));
                    }
                }
            }

            var configGate = new FullTestSessionRuntimeConfigGate(client, configStore, authority);
            var drainer = new FullTestSessionRuntimeDrainer(
                store,
                outbox,
                configGate,
                authority,
                clientInfo,
                null);
            var scheduler = new FullTestSessionRuntimeScheduler(drainer, null);
            var runtime = new FullTestSessionRuntime(
                auth, authority, scheduler, drainer, configGate, clientInfo, http, reader);
            // Published before the auth subscription and the first owner check, so the static
            // entry points can reach this instance as soon as it may schedule work.
            Current = runtime;
            auth.AuthStateChanged += runtime.OnAuthStateChanged;
            // Runs the first owner check right away instead of waiting for an auth event.
            runtime.RefreshOwnerState();
            return runtime;
        }

        public FullTestSessionConfigView ReadConfig()
        {
            // Without an active, capturable owner the caller gets the cold view, whose
            // StartVisible is true and Paused is false.
            return _authority.TryCapture(out var owner)
                ? _configGate.Read(owner)
                : FullTestSessionConfigView.Cold;
        }

        public bool IsRegisteredOwnerActive => _authority.IsActive;

        internal Task<FullTestSessionDrainResult> DrainNowOnceAsync(
            CancellationToken cancellationToken)
        {
            return _scheduler.DrainNowAsync(cancellationToken);
        }

        // Single one-shot entry from durable save seams.
        public void OnDurableMutationCommitted(string runId)
        {
            // The runId is not used; any committed mutation simply asks the scheduler for a pass.
            _scheduler.Request();
        }

        public void OnForeground()
        {
            // The config refresh is started but not awaited, so the drain request and the reader
            // list go ahead without waiting for fresh config.
            RequestConfigRefresh();
            _scheduler.Request();
            RequestReaderList();
        }

        public void OnNetworkReturn()
        {
            RequestConfigRefresh();
            _scheduler.Request();
        }

        internal static async Task<bool> DrainBeforeSignOutAsync(
            FullTestSessionSessionSnapshot departing)
        {
            var runtime = Current;
            // No runtime means nothing is queued here, so sign-out may proceed.
            if (runtime == null) return true;
            return await runtime.DrainBeforeSignOutCoreAsync(departing)
                .ConfigureAwait(false);
        }

        // Production drain is scoped to the departing account; another account's
        // deferred older completion cannot confine or stall this signout.
        public static async Task<bool> HasUnresolvedWorkAsync(string ownerUid)
        {
            var runtime = Current;
            // With no runtime this reports true, that is, unresolved work.
            if (runtime == null) return true;
            return await runtime._drainer.HasUnresolvedWorkAsync(ownerUid)
                .ConfigureAwait(false);
        }

        internal static async Task<bool> SuspendForAccountDeletionAsync(
            FullTestSessionSessionSnapshot session)
        {
            var runtime = Current;
            // No runtime means there is no scheduling to suspend, so deletion may proceed.
            if (runtime == null) return true;
            return await runtime.SuspendForDeletionCoreAsync(session)
                .ConfigureAwait(false);
        }

        // Only the local UI path knows whether the server exact-matched and
        // deleted progress. Certain not-deleted states may restore this exact
        // owner's scheduling.
        internal static void ResumeSchedulingAfterFailedAccountTransition(
            bool certainlyNotDeleted)
        {
            try
            {
                // Exceptions are swallowed so this restore attempt cannot add a second failure to
                // the caller's already failed transition.
                Current?.ResumeAfterFailedDeletion(certainlyNotDeleted);
            }
            catch (Exception)
            {
            }
        }

        // Sign-out must not discard a queued one-shot. Exactly one in-flight/drainer
        // pass owns the final bounded attempt before callers remove credentials.
        internal async Task<bool> DrainBeforeSignOutCoreAsync(
            FullTestSessionSessionSnapshot departing,
            CancellationToken stop = default)
        {
            // Every early return is false, meaning the caller must not treat the departing account
            // as drained.
            if (string.IsNullOrWhiteSpace(departing.Uid)) return false;
            if (!_authority.TryCapture(out var token)) return false;
            if (!IsExactDepartingOwner(departing, token)) return false;
            // Linked to the caller's stop token and cut off after FinalDrainLimit (10 seconds).
            // Either cancellation lands in the OperationCanceledException handler and returns
            // false.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop);
            timeout.CancelAfter(FinalDrainLimit);
            try
            {
                var result = await _scheduler.DrainNowAsync(timeout.Token)
                    .ConfigureAwait(false);
                // An owner change, a pause or leftover work in this pass means the drain cannot
                // vouch for a clean sign-out.
                if (result.OwnerChanged || result.Paused || result.Unresolved)
                    return false;
                // The owner is rechecked after each await, because the account or the authority
                // epoch can change while the task is suspended.
                if (!IsExactDepartingOwner(departing, token)) return false;
                var residual = await _drainer.HasUnresolvedWorkAsync(departing.Uid)
                    .ConfigureAwait(false);
                if (!IsExactDepartingOwner(departing, token)) return false;
                return !residual;
            }
            catch (OperationCanceledException)
            {
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private bool IsExactDepartingOwner(
            FullTestSessionSessionSnapshot departing,
            FullTestSessionOwnerToken token)
        {
            return IsExactDepartingOwner(departing, token, _auth.Sessions, _authority);
        }

        /// <summary>
        /// True only when the token, the departing snapshot, the host session gate and this
        /// runtime's authority all agree. That means the same generation, an ordinal-equal uid, a
        /// snapshot still current in the gate, and an authority that is active with an unchanged
        /// epoch. A null gate or authority returns false.
        /// </summary>
        internal static bool IsExactDepartingOwner(
            FullTestSessionSessionSnapshot departing,
            FullTestSessionOwnerToken token,
            IFullTestSessionSessionGate sessions,
            IFullTestSessionOwnerAuthority authority)
        {
            return token is not null
                && token.Generation == departing.Generation
                && string.Equals(token.OwnerUid, departing.Uid, StringComparison.Ordinal)
                && sessions is not null
                && sessions.IsCurrent(departing)
                && authority is not null
                && authority.IsCurrent(token);
        }

        internal async Task<bool> SuspendForDeletionCoreAsync(
            FullTestSessionSessionSnapshot session)
        {
            lock (_lifecycleGate)
            {
                // A disposed runtime, a blank uid or a session that is no longer current refuses
                // to suspend.
                if (_disposed
                    || string.IsNullOrWhiteSpace(session.Uid)
                    || !_auth.Sessions.IsCurrent(session))
                {
                    return false;
                }
                // A false from the transition fence ends the attempt before anything is paused.
                if (!_transition.Begin(_auth.Sessions, session))
                {
                    return false;
                }

                // Reject any in-flight or future pass while its token is still
                // captured.
                _scheduler.Pause();
                // Deactivate advances the authority epoch, so tokens captured before this point
                // fail IsCurrent and BeginAdmission.
                _authority.Deactivate();
            }

            // Waits outside the lock, up to FinalDrainLimit, for the departing uid's send to go
            // quiet. On false the scheduler stays paused and the authority inactive, and nothing
            // in this method undoes that.
            if (!await _drainer.WaitForQuietSendAsync(session.Uid, FinalDrainLimit)
                .ConfigureAwait(false))
            {
                return false;
            }

            lock (_lifecycleGate)
            {
                // Fence config refresh, retry backoff, and any peek already past
                // its token check.
                if (!_auth.Sessions.IsCurrent(session)) return false;
                // StopScheduling takes _lifecycleGate again; C# monitors are re-entrant on the
                // same thread, so this nested lock does not block.
                StopScheduling();
                return true;
            }
        }

        private void ResumeAfterFailedDeletion(bool certainlyNotDeleted)
        {
            lock (_lifecycleGate)
            {
                // The fence decides whether the failed transition may be undone. When it declines,
                // scheduling stays stopped.
                if (!_transition.TryResumeAfterFailure(
                    _auth.Sessions,
                    certainlyNotDeleted))
                    return;
            }

            // Called outside the lock, because RefreshOwnerState takes _lifecycleGate itself and
            // then requests config, drain and reader work.
            RefreshOwnerState();
        }

        public void OnAuthStateChanged()
        {
            try
            {
                RefreshOwnerState();
            }
            catch (Exception)
            {
                // A surface must not crash, leak the old owner, or keep paid
                // periodic work alive because the host presented an auth edge.
            }
        }

        internal void RefreshOwnerState()
        {
            lock (_lifecycleGate)
            {
                // After Dispose, no auth edge can restart scheduling.
                if (_disposed)
                {
                    return;
                }
                bool hasOwner;
                try
                {
                    // Anonymous sessions, and blank or unreadable uids, count as no owner.
                    hasOwner = !_auth.IsAnonymous
                        && !string.IsNullOrWhiteSpace(CaptureUid());
                }
                catch (Exception)
                {
                    hasOwner = false;
                }
                if (!hasOwner)
                {
                    // The transition fence is cleared only on this no-owner path.
                    _transition.Clear();
                    StopScheduling();
                    return;
                }
                // A host deletion fence, or a transition fence on this uid, keeps scheduling
                // stopped even while the owner is still signed in.
                if (_auth.IsProgressDeletionFenced
                    || _transition.IsOwnerFenced(CaptureUid()))
                {
                    StopScheduling();
                    return;
                }

                // Activate does nothing when already active, so repeated auth edges for the same
                // owner keep existing tokens valid. Only a real change from inactive to active
                // advances the epoch.
                _authority.Activate();
                _scheduler.Start();
            }
            // These run outside the lock. The config refresh and the reader list each return early
            // if no owner token can be captured.
            RequestConfigRefresh();
            _scheduler.Request();
            RequestReaderList();
        }

        private string CaptureUid()
        {
            try
            {
                // A missing owner and a null uid both become an empty string, which
                // RefreshOwnerState treats as no owner.
                return _auth.Sessions.TryCaptureOwner(out var owner)
                    ? owner.Uid ?? string.Empty
                    : string.Empty;
            }
            catch (Exception)
            {
                // The auth cell can be transiently empty or throw, while the
                // owner-scoped outbox/WAL remains valid until an exact delivery result.
                return string.Empty;
            }
        }

        private void StopScheduling()
        {
            _scheduler.Stop();
            lock (_lifecycleGate)
            {
                // The old source is cancelled so that a refresh bound to the departing owner
                // stops. A fresh source is installed so later refreshes get a live token. A source
                // that is already disposed is ignored.
                try { _configLifetime.Cancel(); } catch (ObjectDisposedException) { }
                _configLifetime = new CancellationTokenSource();
            }
            // Dropping the cached config and deactivating the authority (which advances its epoch)
            // makes outstanding tokens stale, and ReadConfig then returns the cold view.
            _configGate.Invalidate();
            _authority.Deactivate();
        }

        internal void RequestReaderList()
        {
            var reader = _reader;
            if (reader is null || !_authority.TryCapture(out var owner)) return;
            // Config absence remains typed, not hard; only a cached pause skips
            // the list request.
            try
            {
                // Only a cached pause skips the list. If reading the config throws, the list is
                // still requested.
                if (_configGate.Read(owner).Paused) return;
            }
            catch (Exception)
            {
            }
            // The call's result is not awaited, so this method returns immediately.
            reader.RequestListAsync(owner);
        }

        private void RequestConfigRefresh()
        {
            lock (_configFlightGate)
            {
                // Single-flight: a request that arrives while a refresh is running is dropped, not
                // queued, so the next refresh needs a later trigger.
                if (!_configFlight.IsCompleted) return;
                _configFlight = RefreshConfigAsync();
            }
        }

        private async Task RefreshConfigAsync()
        {
            try
            {
                if (!_authority.TryCapture(out var owner)) return;
                CancellationToken token;
                lock (_lifecycleGate)
                {
                    // The lifetime token is read under _lifecycleGate, so it pairs with the source
                    // that StopScheduling installed most recently.
                    token = _configLifetime.Token;
                }
                // Awaited here so that cancellation and failures surface inside this task and are
                // swallowed below, leaving _configFlight completed for the next request.
                await _configGate.EnsureAsync(
                    owner,
                    _clientInfo,
                    token,
                    true).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Only this generation's retained lifetime is cancelled.
            }
            catch (Exception)
            {
            }
        }

        internal static FullTestSessionClientInfo BuildClientInfo(
            string appVersion,
            string deviceId)
        {
            // A null version or device id becomes an empty string; the platform is always
            // "Windows".
            return new FullTestSessionClientInfo
            {
                Platform = "Windows",
                AppVersion = appVersion ?? "",
                DeviceId = deviceId ?? "",
            };
        }

        // Fail-closed launch resolution. Mixed production/emulator values are
        // dormant. The production endpoint stays the fixed production host when
        // the validated tool identity already chose live.
        internal static bool TryResolveActivation(
            FullTestSessionEmulatorLaunch plan,
            bool offSwitch,
            string appVersion,
            bool proofProfileActive,
            string proofProfileRoot,
            string productionDataRoot,
            out FullTestSessionRuntimeActivation activation,
            out string reason)
        {
            activation = null;
            reason = null;
            // A null plan counts as neither requested nor valid.
            bool requested = plan is not null && plan.Requested;
            bool planValid = plan is not null && plan.IsValid;
            // The policy folds the request, its validity and the off switch into one route; only
            // Live can succeed below.
            var route = FullTestCloudRoutePolicy.Decide(requested, planValid, offSwitch);
            if (route == FullTestCloudRoute.Disabled)
            {
                // A Disabled route blocks activation; a requested emulator plan is reported as
                // debug-only.
                reason = requested ? "emulator_route_is_debug_only" : "live_cloud_off";
                return false;
            }
            if (route == FullTestCloudRoute.Live)
            {
                // No emulator proof option can be activated from a production store.
                if (proofProfileActive)
                {
                    reason = "live_route_with_active_proof_profile";
                    return false;
                }
                if (!FullTestCloudRoutePolicy.IsRealAppVersion(appVersion))
                {
                    reason = "live_app_version_unavailable";
                    return false;
                }
                // The fixed live endpoint is still parsed and checked before use: it must be
                // HTTPS, with no user info, query or fragment.
                if (!Uri.TryCreate(
                        "https://us-central1-fulltest-project.functions.example/fullTestSessionSync",
                        UriKind.Absolute,
                        out var liveEndpoint)
                    || liveEndpoint.Scheme != Uri.UriSchemeHttps
                    || !string.IsNullOrEmpty(liveEndpoint.UserInfo)
                    || !string.IsNullOrEmpty(liveEndpoint.Query)
                    || !string.IsNullOrEmpty(liveEndpoint.Fragment))
                {
                    reason = "live_endpoint_malformed";
                    return false;
                }
                activation = new FullTestSessionRuntimeActivation
                {
                    Route = FullTestCloudRoute.Live,
                    Endpoint = liveEndpoint,
                    ProfileRoot = productionDataRoot ?? string.Empty,
                    ProjectId = "YOUR_FIREBASE_PROJECT_ID",
                    Region = "us-central1",
                };
                return true;
            }
            // Any remaining route, including Emulator, is refused here.
            reason = "emulator_route_is_debug_only";
            return false;
        }

        internal static bool TryBuildEndpoint(string functionsBaseUrl, out Uri endpoint)
        {
            endpoint = null;
            var normalizedBase = (functionsBaseUrl ?? string.Empty).Trim().TrimEnd('/');
            if (normalizedBase.Length == 0)
                return false;
            // Only a loopback emulator origin may use HTTP.
            if (!Uri.TryCreate(normalizedBase, UriKind.Absolute, out var emulatorBase)
                || (emulatorBase.Scheme != Uri.UriSchemeHttp
                    && emulatorBase.Scheme != Uri.UriSchemeHttps)
                || !string.IsNullOrEmpty(emulatorBase.UserInfo)
                || !string.IsNullOrEmpty(emulatorBase.Query)
                || !string.IsNullOrEmpty(emulatorBase.Fragment))
            {
                return false;
            }
            // Only the literal loopback addresses pass. A host name such as localhost has a non-IP
            // host type and is refused. Uri.Host keeps the brackets on an IPv6 address, which is
            // why the match is against "[::1]".
            var loopback = emulatorBase.HostNameType switch
            {
                UriHostNameType.IPv4 => string.Equals(
                    emulatorBase.Host,
                    "127.0.0.1",
                    StringComparison.Ordinal),
                UriHostNameType.IPv6 => string.Equals(
                    emulatorBase.Host,
                    "[::1]",
                    StringComparison.Ordinal),
                _ => false,
            };
            if (!loopback)
                return false;
            // The appended URI's path must be exactly the base path plus "/fullTestSessionSync".
            // For the example base that gives "/p/us-central1/fullTestSessionSync". For a bare
            // origin, the root path "/" trims to empty, giving "/fullTestSessionSync".
            if (!Uri.TryCreate(
                    normalizedBase + "/" + SyncFunctionName,
                    UriKind.Absolute,
                    out var candidate)
                || candidate.AbsolutePath
                    != new Uri(normalizedBase).AbsolutePath.TrimEnd('/')
                        + "/" + SyncFunctionName)
            {
                return false;
            }
            endpoint = candidate;
            return true;
        }

        public void Dispose()
        {
            // Only the first call continues. The flag is set under the lock, so a concurrent
            // RefreshOwnerState sees it and will not restart scheduling.
            lock (_lifecycleGate)
            {
                if (_disposed)
                    return;
                _disposed = true;
            }

            // Each teardown step is isolated so one failure does not skip the rest. Unsubscribing
            // first stops new auth edges from reaching this instance.
            try { _auth.AuthStateChanged -= OnAuthStateChanged; }
            catch (Exception) { }
            try { StopScheduling(); }
            catch (Exception) { }
            try { _scheduler.Dispose(); }
            catch (Exception) { }
            try { _http.Dispose(); }
            catch (Exception) { }
            // A newer runtime already published as Current is left in place.
            if (ReferenceEquals(Current, this))
                Current = null;
        }
        // Upper bound for the final drain before sign-out or deletion proceeds.
        public static readonly TimeSpan FinalDrainLimit = TimeSpan.FromSeconds(10);
    }
}
