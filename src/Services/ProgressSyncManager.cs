/*
 * Keeps this device's local progress in step with the signed-in account's cloud copy by tracking
 * which categories have unsent local changes and pushing them through a gateway. Save hooks for
 * lessons, academic tests and simulators bump a save counter. They then either mark a category
 * pending and queue a background sync or, while a remote merge is being applied, only note the
 * category so it can be re-marked later. Sign-in decides whether the local rows belong to the
 * signing-in account, wiping them when they do not, then syncs and starts metadata polling;
 * sign-out clears all pending state for the matching session. Before sign-out, a time-limited
 * final sync pushes pending work and returns false while anything unsent remains, and the later
 * wipe is refused if a save landed since that final sync began. Session snapshots are checked
 * around each step so work started for one account cannot change state for the next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using QuadeLia.Services.FullTestSession;
using QuadeLia.Views.Tests.PBM.ACTSimulator.Engine;
using Microsoft.UI.Dispatching;
using Windows.Storage;
using ActSync = QuadeLia.Views.Tests.PBM.ACTSimulator;
namespace QuadeLia.Services;
/// <summary>
/// Owns hybrid progress sync for the best-known local snapshot. Successful writes are
/// acknowledged per category, and local changes remain pending until their scoped push is accepted.
/// </summary>
public sealed partial class ProgressSyncManager
{
    /// <summary>
    /// When non-null, gateway fetches and pushes, notifications, the session tracker, the scheduler
    /// and local clears all go through this instead of the app-wide services; the private
    /// constructor leaves it null.
    /// </summary>
    private readonly ProgressSyncDependencies? _dependencies;

    /// <summary>
    /// Unlike the private constructor, this one neither picks a settings store nor loads pending
    /// categories, so _localSettings and _settingsFilePath stay null here.
    /// </summary>
    internal ProgressSyncManager(ProgressSyncDependencies dependencies)
    {
        _dependencies = dependencies;
    }
    /// <summary>
    /// Upper bound FinalSyncBeforeSignOutAsync waits; once it elapses that method returns false
    /// while the sync work keeps running.
    /// </summary>
    internal TimeSpan FinalSyncTimeLimit { get; set; } = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Read through SnapshotPendingCategories, the same source the diagnostics snapshot and the
    /// final-sync pending check use.
    /// </summary>
    internal IReadOnlyCollection<string> PendingForDiagnostics =>
        SnapshotPendingCategories();

    /// <summary>
    /// With metadata true only progress metadata is requested instead of the full snapshot; either
    /// way the request is bound to session.Uid as the expected account.
    /// </summary>
    private Task<WindowsFunctionsGatewayService.GatewayResponse> FetchSnapshotAsync(
        AccountSessionTracker.Snapshot session,
        bool metadata = false)
    {
        return _dependencies == null
            ? (metadata
                ? WindowsFunctionsGatewayService.Instance.GetProgressMetadataAsync(expectedUid: session.Uid)
                : WindowsFunctionsGatewayService.Instance.GetProgressSnapshotAsync(expectedUid: session.Uid))
            : _dependencies.Fetch(session, metadata);
    }

    /// <summary>
    /// All given categories go out as one batch tagged with this install's device id and the
    /// session's uid; the returned response may be null.
    /// </summary>
    private Task<WindowsFunctionsGatewayService.GatewayResponse?> PushSnapshotAsync(
        AccountSessionTracker.Snapshot session,
        Dictionary<string, object?> categories)
    {
        return _dependencies == null
            ? WindowsFunctionsGatewayService.Instance.PushProgressBatchAsync(
                categories,
                UserDocumentService.Instance.GetOrCreateInstallDeviceId(),
                true,
                expectedUid: session.Uid)
            : _dependencies.Push(session, categories);
    }

    /// <summary>
    /// The session is re-checked when the scheduled callback runs, so a notification queued for an
    /// earlier account is dropped if the account changed in between.
    /// </summary>
    private void NotifyProgress(AccountSessionTracker.Snapshot session)
    {
        Sessions.Notify(() =>
        {
            if (!Sessions.IsCurrent(session)) return;
            if (_dependencies != null)
            {
                _dependencies.Notify();
                return;
            }
            App.NotifyUserProgressDataChanged();
        });
    }
    // Tests do instantiate directly with an injected dependency graph; never inherit the app singleton.
    private AccountSessionTracker Sessions => _dependencies?.Sessions ?? AuthService.Instance.Sessions;
    private bool IsAnonymousSession => _dependencies?.IsAnonymous() ?? AuthService.Instance.IsAnonymous;
    /// <summary>
    /// Fallback scheduler owned by this instance; Scheduler prefers the injected one when
    /// dependencies are present.
    /// </summary>
    private readonly SessionWorkScheduler _scheduler = new();
    private SessionWorkScheduler Scheduler => _dependencies?.Scheduler ?? _scheduler;
    /// <summary>
    /// Session of the last applied sign-in; OnSignOut ignores a sign-out whose snapshot differs
    /// from it.
    /// </summary>
    private AccountSessionTracker.Snapshot? _ownerSession;
    /// <summary>
    /// Per-category revision numbers keyed case-insensitively like the pending set; they are
    /// cleared together with it on sign-out and on cloud replacement.
    /// </summary>
    private readonly Dictionary<string, long> _pendingRevisions =
        new(StringComparer.OrdinalIgnoreCase);
    private long _nextPendingRevision;
    /// <summary>
    /// Serializes sign-out pushes and local wipes, so a wipe waits for a push already running.
    /// </summary>
    private readonly SemaphoreSlim _syncLock = new(1, 1);
    /// <summary>
    /// Guards the pending set, the revisions and both merge-save sets.
    /// </summary>
    private readonly object _pendingLock = new();
    private readonly object _fileLock = new();
    private readonly Dictionary<string, string> _fileBasedSettings = new(StringComparer.Ordinal);
    private readonly HashSet<string> _pendingCategories = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Categories saved while a remote merge was being applied; a non-empty set makes the final
    /// sync fail until they are re-marked pending.
    /// </summary>
    private readonly HashSet<string> _savedDuringMerge = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Parallel record of merge-time saves, drained by
    /// MarkSavesDuringMergePendingForUnqueuedCategories, which skips categories already pending.
    /// </summary>
    private readonly HashSet<string> _savedDuringMergeForInSyncMark =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly object _listenerLock = new();
    private readonly List<string> _lastUploadedDltTestUuids = new();
    /// <summary>
    /// Decided once in the private constructor; when false, settings live in a JSON file under the
    /// roaming application-data folder instead of LocalSettings.
    /// </summary>
    private readonly bool _isApplicationDataAvailable;
    private readonly Windows.Storage.ApplicationDataContainer? _localSettings;
    private readonly string? _settingsFilePath;

    /// <summary>
    /// Incremented by every Record*Async call, including calls made during a merge.
    /// </summary>
    private long _localSaveCount;

    /// <summary>
    /// Value of _localSaveCount when the final sync started; a different count at wipe time means
    /// new work arrived and the sign-out wipe is refused.
    /// </summary>
    private long _saveCountAtFinalSyncStart;

    private bool _isAuthenticated;
    private bool _hasPulledRemoteForCurrentSession;
    private bool _syncQueued;
    private bool _gatewayRetryQueued;
    private bool _remotePullRequested;

    private FullTestSessionReaderService? _watchedRunScanReader;
    private int _pendingPullTicks;
    private const int MaxPendingPullTicks = 3;

    /// <summary>
    /// Uid for which a pull was requested before sign-in finished; sign-in turns it into
    /// _remotePullRequested only when it equals the signing-in uid.
    /// </summary>
    private string? _pullRequestedBeforeReadyUid;
    private bool _isApplyingRemoteMerge;
    // A failed ACT fetch means our snapshot of remote rows is not the whole truth, so the per-act
    // uniqueness rules must stay parked (including any further pushes it triggers) until an ACT sync
    // that actually succeeds, full fetch or incremental.
    private bool _actPushesParked;
    // The current account's operation target, deliberately not an ownership or proof token.
    private string? _currentUid;
    /// <summary>
    /// Reset through AccountChanged on sign-out and whenever sign-in changes the uid; its
    /// Generation is read before a sign-out push and handed to the ACT step.
    /// </summary>
    private ActSync.Engine.ACTSyncGate _actGate = new();
    private IDisposable? _progressMetadataPollTimer;
    private DateTime? _lastObservedRemoteSyncAtUtc;
    private DateTime _lastSyncStartedAtUtc = DateTime.MinValue;
    /// <summary>
    /// Keys stored in whichever settings store the constructor selected.
    /// </summary>
    private const string LOCAL_PROGRESS_MIGRATED_V1_KEY = "localProgressMigrated_v1";
    private const string PENDING_CATEGORIES_KEY = "progressSyncPendingCategories";
    private const string LAST_SYNC_UTC_KEY = "progressSyncLastSyncAtUtc";
    private const string LOCAL_OWNER_UID_KEY = "progressLocalOwnerUid";
    private const string LAST_PUSH_ATTEMPT_UTC_KEY = "progressSyncLastPushAttemptAtUtc";
    private const string LAST_PUSH_SUCCESS_UTC_KEY = "progressSyncLastPushSuccessAtUtc";
    private const string LAST_PUSH_STATUS_CODE_KEY = "progressSyncLastPushStatusCode";
    private const string LAST_PUSH_ERROR_KEY = "progressSyncLastPushError";
    private const string LAST_PUSH_ACKNOWLEDGED_CATEGORIES_KEY =
        "progressSyncLastPushAcknowledgedCategories";
    /// <summary>
    /// Category names used as keys in the pending set, which compares them case-insensitively.
    /// </summary>
    private const string CATEGORY_SYLLABUS = "syllabus";
    private const string CATEGORY_ACADEMIC_TESTS = "academicTests";
    private const string CATEGORY_DLT = "dlt";
    private const string CATEGORY_TI = "ti";
    private const string CATEGORY_RC = "rc";
    private const string CATEGORY_UAV = "uav";
    private const string CATEGORY_ACT = "act";
    private const string TEST_TYPE_MATH_SKILLS = "Math Skills Test";
    private const string TEST_TYPE_READING_COMPREHENSION = "Reading Comprehension Test";
    private const string TEST_TYPE_MECHANICAL_COMPREHENSION = "Mechanical Comprehension Test";
    private const string TEST_TYPE_AVIATION_NAUTICAL = "Aviation and Nautical Information Test";
    private const string TEST_TYPE_FULL_ASTB = "Full ASTB";
    private const string WINDOWS_PLATFORM_VALUE = "Windows";
    private static ProgressSyncManager? _instance;

    /// <summary>
    /// Double-checked creation: the null check inside the lock stops two threads that both saw null
    /// from each building an instance.
    /// </summary>
    public static ProgressSyncManager Instance
    {
        get
        {
            if (_instance == null)
            {
                lock (InstanceLock)
                {
                    if (_instance == null)
                        _instance = new ProgressSyncManager();
                }
            }
            return _instance;
        }
    }

    private ProgressSyncManager()
    {
        _isApplicationDataAvailable = CheckApplicationDataAvailable();
        if (_isApplicationDataAvailable)
        {
            _localSettings = ApplicationData.Current.LocalSettings;
        }
        else
        {
            // Fallback when packaged application data is unavailable; the folder is created before
            // the file path is used, then previously saved settings are loaded from it.
            string folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EvveRa");
            Directory.CreateDirectory(folder);
            _settingsFilePath = Path.Combine(folder, "progress_sync_settings.json");
            LoadSettingsFromFile();
        }
        // Runs after a settings store is in place, in both branches.
        LoadPendingCategories();
    }

    public Task<bool> OnSignInAsync(string uid) => OnSignInAsync(uid, Sessions.Capture());

    /// <summary>
    /// Returns false only when a required local wipe fails; a stale session, a mismatched uid and
    /// an anonymous or blank sign-in all return true.
    /// </summary>
    internal async Task<bool> OnSignInAsync(string uid, AccountSessionTracker.Snapshot session)
    {
        if (!Sessions.IsCurrent(session))
            return true;
        // A blank uid or an anonymous session is handled as a sign-out.
        if (string.IsNullOrWhiteSpace(uid) || IsAnonymousSession)
        {
            OnSignOut();
            return true;
        }
        string signedInUid = uid.Trim();
        // The trimmed uid must equal the session's own uid (ordinal), otherwise the call belongs
        // to another session and is ignored.
        if (!string.Equals(session.Uid, signedInUid, StringComparison.Ordinal))
            return true;

        // Example: stored owner "" gives Claim; stored "abc" signing in as "abc" gives Keep;
        // stored "abc" signing in as "xyz" gives ReplaceWithCloud, which wipes local progress
        // before any state changes.
        LocalOwnerAction ownerAction = DecideLocalOwnerAction(ReadSetting(LOCAL_OWNER_UID_KEY), signedInUid);
        if (ownerAction == LocalOwnerAction.ReplaceWithCloud)
        {
            if (!await WipeLocalProgressAsync())
                return false;
            // The wipe awaited, so the session may have moved on; it is re-checked before state is
            // touched.
            if (!Sessions.IsCurrent(session))
                return true;
        }

        // State changes run only if the session is still current; otherwise applied is false and
        // no sync or polling starts.
        bool applied = Sessions.ApplyIfCurrent(session, () =>
        {
            _ownerSession = session;
            _syncQueued = false;
            _gatewayRetryQueued = false;
            _actPushesParked = false;
            // The ACT gate is reset only when the uid actually changes, while parked ACT pushes
            // are cleared on every applied sign-in.
            if (!string.Equals(_currentUid, signedInUid, StringComparison.Ordinal))
                _actGate.AccountChanged();
            _currentUid = signedInUid;
            _isAuthenticated = true;
            _hasPulledRemoteForCurrentSession = false;
            lock (_listenerLock)
            {
                _remotePullRequested = string.Equals(
                    _pullRequestedBeforeReadyUid, _currentUid, StringComparison.Ordinal);
                _pullRequestedBeforeReadyUid = null;
            }
            // Records the signing-in account as local owner, which the next DecideLocalOwnerAction
            // reads.
            WriteSetting(LOCAL_OWNER_UID_KEY, _currentUid);
            // After a cloud replacement the local rows are gone, so pending state is emptied and
            // persisted instead of every category being marked.
            if (ownerAction == LocalOwnerAction.ReplaceWithCloud)
            {
                lock (_pendingLock)
                {
                    _pendingCategories.Clear();
                    _pendingRevisions.Clear();
                    _savedDuringMerge.Clear();
                    _savedDuringMergeForInSyncMark.Clear();
                    PersistPendingCategories();
                }
                return;
            }
            // For Claim and Keep, every category is marked pending so the first sync uploads the
            // local rows.
            MarkAllCategoriesPending();
            if (!IsLocalMigrationCompleted())
                MarkAllCategoriesPending();
        });
        if (!applied)
            return true;

        // Order: watch run scans, sync once, wait for the scheduler's "progress.timer" hook, then
        // start metadata polling for this session.
        WatchRunScans(FullTestSessionReaderService.Current);
        await SyncNowAsync(session);
        await Scheduler.BeforeCommit("progress.timer");
        StartProgressMetadataPolling(session);
        return true;
    }

    public void OnSignOut() => OnSignOut(Sessions.Capture());

    /// <summary>
    /// With no recorded owner session the sign-out always proceeds; with one, only a matching
    /// snapshot clears state.
    /// </summary>
    internal void OnSignOut(AccountSessionTracker.Snapshot expected)
    {
        Sessions.Run(() =>
        {
            if (_ownerSession.HasValue && _ownerSession.Value != expected)
                return;
            StopProgressMetadataPolling();
            _actGate.AccountChanged();
            _isAuthenticated = false;
            _currentUid = null;
            _hasPulledRemoteForCurrentSession = false;
            _remotePullRequested = false;
            lock (_listenerLock)
            {
                _pullRequestedBeforeReadyUid = null;
            }
            // Pending state is cleared and persisted so the next account starts with nothing
            // queued from this one.
            lock (_pendingLock)
            {
                _pendingCategories.Clear();
                _pendingRevisions.Clear();
                _savedDuringMerge.Clear();
                _savedDuringMergeForInSyncMark.Clear();
                PersistPendingCategories();
            }
            _ownerSession = null;
            _syncQueued = false;
            _gatewayRetryQueued = false;
        });
    }

    /// <summary>
    /// Example: with the default 20-second limit, a push still running at 20 seconds yields false,
    /// though FinalSyncCoreAsync keeps running in the background.
    /// </summary>
    internal async Task<bool> FinalSyncBeforeSignOutAsync()
    {
        // Taken before the work starts so any save made during the final sync counts as new at
        // wipe time.
        Interlocked.Exchange(ref _saveCountAtFinalSyncStart, Interlocked.Read(ref _localSaveCount));
        Task<bool> work = FinalSyncCoreAsync();
        if (await Task.WhenAny(work, Task.Delay(FinalSyncTimeLimit)) != work)
            return false;
        return await work;
    }

    private async Task<bool> FinalSyncCoreAsync()
    {
        AccountSessionTracker.Snapshot session = Sessions.Capture();
        // If sync is not ready but a named, non-anonymous session exists, sign-in is run first;
        // failing to reach a syncable state fails the final sync.
        if (!CanSyncNow() && !IsAnonymousSession && !string.IsNullOrWhiteSpace(session.Uid))
        {
            if (!await OnSignInAsync(session.Uid, session) || !CanSyncNow())
                return false;
        }
        // The push captures a fresh session, while the later checks compare against the one
        // captured at the start, so an account switch during the push yields false.
        if (CanSyncNow() && !await PushPendingBeforeSignOutAsync(Sessions.Capture()))
            return false;
        // Each following check returns false when something would be lost: pending categories,
        // merge-time saves, an undrained run outbox, device-only full runs or unpushed ACT rows.
        if (SnapshotPendingCategories().Count > 0)
            return false;
        if (HasSavesDuringMerge())
            return false;
        if (!Sessions.IsCurrent(session))
            return false;
        if (!await DrainRunOutboxBeforeSignOutAsync(session))
            return false;
        if (!Sessions.IsCurrent(session))
            return false;
        if (await HasDeviceOnlyFullRunsAsync())
            return false;
        return !await HasUnpushedACTRowsAsync();
    }

    /// <summary>
    /// Returns true when there is nothing to drain (no injected drain, or the runtime is disabled);
    /// any exception counts as failure.
    /// </summary>
    private async Task<bool> DrainRunOutboxBeforeSignOutAsync(AccountSessionTracker.Snapshot session)
    {
        try
        {
            if (_dependencies != null)
            {
                var drain = _dependencies.DrainRunOutboxBeforeSignOut;
                return drain == null || await drain(session);
            }
            if (!FullTestSessionRuntime.IsEnabled)
                return true;
            return await FullTestSessionRuntime.DrainBeforeSignOutAsync(
                new FullTestSessionSessionSnapshot(session.Uid, session.Generation));
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Errs towards true: any exception reports device-only runs, which keeps the final sync
    /// failing.
    /// </summary>
    internal async Task<bool> HasDeviceOnlyFullRunsAsync()
    {
        try
        {
            if (await (_dependencies?.HasUnconvertedV1RunRows ?? HasUnconvertedLegacyRowsAsync)())
                return true;
            // A blank session owner skips the unacknowledged-work check and returns false once the
            // legacy check has passed.
            string owner = (Sessions.Capture().Uid ?? string.Empty).Trim();
            return owner.Length > 0 &&
                await (_dependencies?.HasUnacknowledgedRunWork ?? (value =>
                    FullTestSessionRuntime.IsEnabled
                        ? FullTestSessionRuntime.HasUnresolvedWorkAsync(value)
                        : FullRunRecordStore.Shared.HasUnacknowledgedOutboxAsync(value)))(owner);
        }
        catch (Exception)
        {
            return true;
        }
    }

    /// <summary>
    /// Example: with LocalOwnerUid "" and session uid " u1 ", the legacy check runs for owner "u1".
    /// </summary>
    private Task<bool> HasUnconvertedLegacyRowsAsync()
    {
        // If no local owner is recorded, the current account on this device owns any unconverted V1 rows.
        string owner = LocalOwnerUid.Trim();
        if (owner.Length == 0) owner = (Sessions.Capture().Uid ?? string.Empty).Trim();
        return FullRunRecordStore.Shared.HasDeviceOnlyV1ProgressAsync(owner, FullRunProgressStore.HasDeviceOnlyRunRecordAsync,
            FullRunProgressStore.LoadAllAsync);
    }

    // Best-effort final push before signing out: mirrors the normal sync pass but tolerates a failed
    // remote read (e.g. transient network) so the caller can decide to block sign-out rather than crash.
    private async Task<bool> PushPendingBeforeSignOutAsync(AccountSessionTracker.Snapshot session)
    {
        // Captured before any await and handed to the ACT step after the upload.
        int actGeneration = _actGate.Generation;
        try
        {
            // Only the success flag is used; a failed read returns false before the lock is taken.
            var response = await FetchSnapshotAsync(session, metadata: true);
            if (!response.IsSuccess)
                return false;

            await _syncLock.WaitAsync();
            try
            {
                // Re-checked under the lock because the session or sync readiness may have changed
                // while waiting for it.
                if (!Sessions.IsCurrent(session) || !CanSyncNow()) return false;
                // Merge-time saves are folded into the pending set before the upload so the push
                // includes them.
                MarkSavesDuringMergePending();
                if (!await UploadPendingCategoriesAsync(session)) return false;
                // The ACT step runs only after the category upload succeeds, and this method
                // reports true regardless of what it does.
                await RunACTStepAsync(session, actGeneration, NoCloudACTSessions);
                return true;
            }
            finally { _syncLock.Release(); }
        }
        catch (Exception)
        {
            return false;
        }
    }

    // Saves that landed during a remote merge were only noted; mark them pending so the push includes them.
    private void MarkSavesDuringMergePending()
    {
        // Copied and cleared under the lock, then marked outside it; both sets are cleared, so the
        // unqueued-category path will not mark these again.
        List<string> savedDuringMerge;
        lock (_pendingLock)
        {
            savedDuringMerge = _savedDuringMerge.ToList();
            _savedDuringMerge.Clear();
            _savedDuringMergeForInSyncMark.Clear();
        }

        foreach (string category in savedDuringMerge)
        {
            if (string.Equals(category, CATEGORY_ACT, StringComparison.OrdinalIgnoreCase))
                MarkACTPending();
            else
                MarkPending(category);
        }
    }

    // Marks pending only those saves noted during a merge that are not already pending.
    private void MarkSavesDuringMergePendingForUnqueuedCategories()
    {
        List<string> savedDuringMerge;
        lock (_pendingLock)
        {
            // Example: noted {dlt, ti} with dlt already pending marks only ti, then empties this
            // set while leaving _savedDuringMerge as it was.
            savedDuringMerge = _savedDuringMergeForInSyncMark.Where(
                category => !_pendingCategories.Contains(category)).ToList();
            _savedDuringMergeForInSyncMark.Clear();
        }

        foreach (string category in savedDuringMerge)
        {
            if (string.Equals(category, CATEGORY_ACT, StringComparison.OrdinalIgnoreCase))
                MarkACTPending();
            else
                MarkPending(category);
        }
    }

    private bool HasSavesDuringMerge()
    {
        lock (_pendingLock)
            return _savedDuringMerge.Count > 0;
    }

    /// <summary>
    /// Both sets get the category, and each is drained by its own method.
    /// </summary>
    private void NoteSaveDuringMerge(string category)
    {
        lock (_pendingLock)
        {
            _savedDuringMerge.Add(category);
            _savedDuringMergeForInSyncMark.Add(category);
        }
    }

    // Sign-out must not clear local ACT rows the cloud (by id or by the one-per-user rule) never
    // received: those are the user's own on-device work. Uses the same classification rules the
    // signed-in sync push uses, so "unpushed" here means exactly what the next push pass would send.
    private async Task<bool> HasUnpushedACTRowsAsync()
    {
        try
        {
            // Membership that cannot be determined counts as unpushed, so sign-out cannot clear
            // rows whose state is unknown.
            FullRunExcludingACTRows filtered = RunFilteredACTRows();
            var rows = await filtered.LoadAsync();
            return filtered.MembershipUnavailable ||
                rows.Any(row => !row.IsPushed && row.Record != null &&
                    ACTSyncRules.GatewayCandidate(row.Record) != null);
        }
        catch (Exception)
        {
            // Any exception also counts as unpushed work.
            return true;
        }
    }

    // Sign-out's authoritative local wipe is serialized with running pushes/merges.
    internal async Task<bool> ClearLocalProgressAfterSignOutAsync()
    {
        // Refused when any save happened since the final sync began, so the user's newest work is
        // not wiped.
        if (!await WipeLocalProgressAsync(skipIfSavedSinceFinalSync: true)) return false;

        // Notifies directly rather than through NotifyProgress, so no session check gates it.
        if (_dependencies != null)
            _dependencies.Notify();
        else
            App.NotifyUserProgressDataChanged();
        return true;
    }

    // Account deletion uses the broad database wipe under the same sync lock as every other reset.
    internal async Task<bool> ClearLocalProgressForDeletedAccountAsync(string deletedUid)
    {
        // The whole database is cleared, and the deleted account's run records are removed when
        // its uid is given.
        if (!await WipeLocalProgressAsync(deleteWholeDatabase: true, deletedOwnerUid: deletedUid)) return false;

        if (_dependencies != null)
            _dependencies.Notify();
        else
            App.NotifyUserProgressDataChanged();
        return true;
    }

    // Keeps local rows owned by the departing account, but only while no local owner is recorded yet.
    internal void KeepLocalProgressOwnedBy(string departingUid)
    {
        // Example: departing "u1" with no recorded owner stores "u1"; a blank departing uid or an
        // existing owner leaves the setting unchanged.
        string value = (departingUid ?? string.Empty).Trim();
        if (value.Length == 0 || LocalOwnerUid.Trim().Length > 0)
            return;
        WriteSetting(LOCAL_OWNER_UID_KEY, value);
    }

    private async Task<bool> WipeLocalProgressAsync(
        bool deleteWholeDatabase = false,
        bool skipIfSavedSinceFinalSync = false,
        string? deletedOwnerUid = null)
    {
        // Waiting on the sync lock lets a running sign-out push finish first; the owner setting is
        // cleared only after a successful clear, so a failed clear keeps ownership recorded.
        await _syncLock.WaitAsync();
        try
        {
            if (skipIfSavedSinceFinalSync &&
                Interlocked.Read(ref _localSaveCount) != Interlocked.Read(ref _saveCountAtFinalSyncStart))
            {
                return false;
            }

            if (!await ClearLocalProgressAsync(deleteWholeDatabase, deletedOwnerUid))
                return false;
            WriteSetting(LOCAL_OWNER_UID_KEY, string.Empty);
            return true;
        }
        finally { _syncLock.Release(); }
    }

    // Settings are process/profile state, not account session state.
    internal string LocalOwnerUid => ReadSetting(LOCAL_OWNER_UID_KEY) ?? string.Empty;

    // Ownership decision: claim a never-claimed local profile, retain our own rows, and make a different
    // account start from that account's cloud view rather than uploading the departed owner's rows.
    internal static LocalOwnerAction DecideLocalOwnerAction(string? ownerUid, string signingInUid)
    {
        // A whitespace-only owner counts as never claimed; the comparison is ordinal, so uids
        // differing only in case lead to ReplaceWithCloud.
        string owner = (ownerUid ?? string.Empty).Trim();
        if (owner.Length == 0)
            return LocalOwnerAction.Claim;
        if (string.Equals(owner, (signingInUid ?? string.Empty).Trim(), StringComparison.Ordinal))
            return LocalOwnerAction.Keep;
        return LocalOwnerAction.ReplaceWithCloud;
    }

    private async Task<bool> ClearLocalProgressAsync(
        bool deleteWholeDatabase,
        string? deletedOwnerUid = null)
    {
        // Three paths: app-wide whole-database deletion, injected dependencies, and the ordinary
        // app-wide clear.
        if (_dependencies == null && deleteWholeDatabase)
        {
            string owner = (deletedOwnerUid ?? string.Empty).Trim();
            FullRunHost.Shared.Detach();
            // A blank owner counts as deleted; the database clear still runs if run deletion
            // failed, and both must succeed for true.
            bool runsDeleted = owner.Length == 0 ||
                await FullRunRecordStore.Shared.DeleteOwnerForAccountDeletionAsync(owner);
            return await AuthService.ClearLocalProgressAsync(deleteWholeDatabase) && runsDeleted;
        }
        if (_dependencies != null)
        {
            if (deleteWholeDatabase)
            {
                string owner = (deletedOwnerUid ?? string.Empty).Trim();
                if (owner.Length > 0)
                    await _dependencies.DeleteRunRecordsForOwner(owner);
            }
            return deleteWholeDatabase
                ? await _dependencies.ClearLocalForDeletedAccount()
                : await _dependencies.ClearLocal();
        }
        return await AuthService.ClearLocalProgressAsync(deleteWholeDatabase);
    }
    /// <summary>
    /// Pending categories are sorted case-insensitively for a stable list, and missing text
    /// settings become empty strings.
    /// </summary>
    public ProgressSyncDiagnosticsSnapshot GetDiagnosticsSnapshot()
    {
        HashSet<string> pending = SnapshotPendingCategories();

        return new ProgressSyncDiagnosticsSnapshot
        {
            IsAuthenticated = _isAuthenticated,
            CurrentUid = _currentUid ?? string.Empty,
            IsAnonymous = IsAnonymousSession,
            PendingCategoryCount = pending.Count,
            PendingCategories = pending.OrderBy(value => value, StringComparer.OrdinalIgnoreCase).ToList(),
            LastSyncAtUtc = ReadUtcSetting(LAST_SYNC_UTC_KEY),
            LastPushAttemptAtUtc = ReadUtcSetting(LAST_PUSH_ATTEMPT_UTC_KEY),
            LastPushSuccessAtUtc = ReadUtcSetting(LAST_PUSH_SUCCESS_UTC_KEY),
            LastPushStatusCode = ReadNullableIntSetting(LAST_PUSH_STATUS_CODE_KEY),
            LastPushError = ReadSetting(LAST_PUSH_ERROR_KEY) ?? string.Empty,
            LastPushAcknowledgedCategories = ReadSetting(LAST_PUSH_ACKNOWLEDGED_CATEGORIES_KEY) ?? string.Empty
        };
    }
    /// <summary>
    /// Order: count the save, mark syllabus pending, await the fast-track lesson sync, then queue a
    /// background sync.
    /// </summary>
    public async Task RecordLessonCompletionAsync(string lessonTitle, Subject subject)
    {
        Interlocked.Increment(ref _localSaveCount);
        // During a merge the save is only noted; no fast track or background sync runs until it is
        // re-marked pending.
        if (_isApplyingRemoteMerge)
        {
            NoteSaveDuringMerge(CATEGORY_SYLLABUS);
            return;
        }
        MarkPending(CATEGORY_SYLLABUS);
        await TryFastTrackLessonSyncAsync(lessonTitle, subject);
        QueueBackgroundSync("lesson_completion_saved");
    }
    public Task RecordAcademicTestSavedAsync(string testUuid)
    {
        Interlocked.Increment(ref _localSaveCount);
        if (_isApplyingRemoteMerge)
        {
            NoteSaveDuringMerge(CATEGORY_ACADEMIC_TESTS);
            return Task.CompletedTask;
        }
        MarkPending(CATEGORY_ACADEMIC_TESTS);
        QueueBackgroundSync("academic_test_saved");
        return Task.CompletedTask;
    }
    public Task RecordSimulatorSavedAsync(string simulatorKey, string recordId)
    {
        Interlocked.Increment(ref _localSaveCount);
        // Example: " DichoticListening " normalizes to "dichoticlistening" and maps to the dlt
        // category.
        string normalizedKey = (simulatorKey ?? string.Empty).Trim().ToLowerInvariant();
        if (_isApplyingRemoteMerge)
        {
            string? mergeCategory;
            switch (normalizedKey)
            {
                case "dlt":
                case "dichoticlistening":
                    mergeCategory = CATEGORY_DLT;
                    break;
                case "ti":
                case "terrainidentification":
                    mergeCategory = CATEGORY_TI;
                    break;
                case "rc":
                case "rearcockpit":
                    mergeCategory = CATEGORY_RC;
                    break;
                case "uav":
                    mergeCategory = CATEGORY_UAV;
                    break;
                case "act":
                case "attentioncontrol":
                    mergeCategory = CATEGORY_ACT;
                    break;
                // Unknown keys are noted nowhere during a merge but still count towards
                // _localSaveCount.
                default:
                    mergeCategory = null;
                    break;
            }
            if (mergeCategory != null) NoteSaveDuringMerge(mergeCategory);
            return Task.CompletedTask;
        }
        // Outside a merge an unknown key marks nothing, yet a background sync is still queued.
        switch (normalizedKey)
        {
            case "dlt":
            case "dichoticlistening":
                MarkPending(CATEGORY_DLT);
                break;
            case "ti":
            case "terrainidentification":
                MarkPending(CATEGORY_TI);
                break;
            case "rc":
            case "rearcockpit":
                MarkPending(CATEGORY_RC);
                break;
            case "uav":
                MarkPending(CATEGORY_UAV);
                break;
            case "act":
            case "attentioncontrol":
                // A persisted ACT run schedules the same background push the other simulators use.
                MarkACTPending();
                break;
        }
        QueueBackgroundSync("simulator_result_saved");
        return Task.CompletedTask;
    }

    /// <summary>Runs a sync on demand for the current session.</summary>
    public Task SyncNowAsync() => SyncNowAsync(Sessions.Capture());
}
