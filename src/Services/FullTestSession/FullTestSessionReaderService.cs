/*
 * Keeps a per-owner view of full test sessions. It decides when a metadata watermark calls for a
 * list scan, and it runs at most one scan per owner binding at a time, queueing one follow-up when
 * newer metadata arrives mid-scan. It applies replies and included session pages to the mirror
 * store, then projects the mirror, local runs and legacy runs into cards. Sessions accepted by a
 * scan or an apply are recorded as deliveries keyed by owner and upper-cased run id. A delivery
 * stays usable only while its reader, revision, body digest, mirror admission and stored entry all
 * still match. _gate guards the delivery, run-store-member and active-scan state.
 */
using System.Text.Json;

namespace QuadeLia.Services.FullTestSession;

/// <summary>
/// Full Test Session READER boundary.
/// 
/// This module OWNS: the in-memory / durable session caches (FullTestSessionMirrorStore,
/// FullTestSessionListCoordinator, FullTestSessionClientListPageSource), the delivery lifecycle
/// (_deliveries), the local-run-store member registration, and the four public
/// read/project APIs (ObserveMetadataAsync / RequestListAsync / ReadCards /
/// IsDeliveryCurrent), plus ingestion of metadata and included-session payloads.
/// </summary>
public sealed class FullTestSessionReaderService
{
    // ------------------------------------------------------------ state

    private readonly object _gate = new();
    private readonly IFullTestSessionOwnerAuthority _authority;
    private readonly FullTestSessionMirrorStore _mirror;
    private readonly FullTestSessionListCoordinator _coordinator;
    /// <summary>
    /// Maps owner uid (ordinal) to run id (case-insensitive, stored upper-cased) to the latest
    /// delivery. Entries are replaced, not mutated, so a handed-out delivery stops being current
    /// once its slot holds a different object.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string,
        System.Collections.Generic.Dictionary<string, FullTestSessionDelivery>> _deliveries =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Holds the run-store keys registered per owner uid, which ReadCards and ReadMemberIds merge
    /// into member ids. This class never removes keys once they are added.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.HashSet<string>>
        _runStoreMembers =
            new(StringComparer.Ordinal);
    /// <summary>
    /// The one in-flight list scan, plus the owner uid, generation and epoch it was started for. A
    /// caller with the same binding joins it; a different binding replaces it.
    /// </summary>
    private Task<FullTestSessionListScanResult>? _active;
    private long _activeGeneration;
    private long _activeEpoch;
    private string _activeOwner = string.Empty;
    /// <summary>
    /// The highest watermark, by ordinal comparison, that ObserveMetadataAsync saw while the active
    /// scan ran. Empty means no follow-up is wanted.
    /// </summary>
    private string _followUpTrigger = string.Empty;

    public static FullTestSessionReaderService? Current
    {
        get => _current;
        // Swapping in a different instance clears the outgoing reader's deliveries, so any
        // deliveries it handed out fail their stored-entry check. Setting the same instance again
        // keeps them.
        set
        {
            if (!ReferenceEquals(_current, value)) _current?.ResetDeliveries();
            _current = value;
        }
    }

    /// <summary>Clears live deliveries without clearing the durable mirror cache.</summary>
    public void ResetDeliveries() { lock (_gate) { _deliveries.Clear(); } }

    public static bool IsRegistered => Current is not null;

    private static FullTestSessionReaderService? _current;

    /// <summary>
    /// Wires a network page source into a new coordinator. The internal constructor below takes a
    /// coordinator directly instead.
    /// </summary>
    public FullTestSessionReaderService(
        IFullTestSessionOwnerAuthority authority,
        FullTestSessionMirrorStore mirror,
        IFullTestSessionTransport transport,
        FullTestSessionClientInfo clientInfo)
    {
        _authority = authority ?? throw new ArgumentNullException(nameof(authority));
        _mirror = mirror ?? throw new ArgumentNullException(nameof(mirror));
        var source = new FullTestSessionClientListPageSource(
            transport ?? throw new ArgumentNullException(nameof(transport)),
            clientInfo ?? new FullTestSessionClientInfo());
        _coordinator = new FullTestSessionListCoordinator(mirror, source, authority);
    }

    /// <summary>Test/seam constructor: inject a pre-built coordinator directly.</summary>
    internal FullTestSessionReaderService(
        IFullTestSessionOwnerAuthority authority,
        FullTestSessionMirrorStore mirror,
        FullTestSessionListCoordinator coordinator)
    {
        _authority = authority ?? throw new ArgumentNullException(nameof(authority));
        _mirror = mirror ?? throw new ArgumentNullException(nameof(mirror));
        _coordinator = coordinator ?? throw new ArgumentNullException(nameof(coordinator));
    }

    /// <summary>
    /// Reads the metadata changed-at watermark from a payload and, when present,
    /// starts ObserveMetadataAsync without awaiting it.
    /// </summary>
    public void ObserveMetadataPayload(JsonElement payload, FullTestSessionOwnerToken? ownerToken)
    {
        // A JSON null watermark reads as success with an empty string, so it is dropped here the
        // same way a missing one is.
        if (!TryReadMetadataChangedAt(payload, out var changedAt) || string.IsNullOrEmpty(changedAt)) return;
        // The returned task is not awaited here. Scans that complete for a current owner still
        // reach subscribers through ScanCompleted.
        _ = ObserveMetadataAsync(changedAt, ownerToken);
    }

    /// <summary>
    /// Raised for each completed list scan bound to the current owner. A follow-up result
    /// raised with no subscriber is held and delivered to the next subscriber.
    /// </summary>
    public event Action<FullTestSessionListScanResult>? ScanCompleted
    {
        add
        {
            if (value == null) return;
            FullTestSessionListScanResult? pending;
            // The held result is taken under the lock and handed only to this new handler, and the
            // handler runs after the lock is released.
            lock (_scanEventGate)
            {
                _scanCompleted += value;
                pending = _unobservedScan;
                _unobservedScan = null;
            }
            if (pending != null) Deliver(value, pending);
        }
        remove { lock (_scanEventGate) _scanCompleted -= value; }
    }

    private Action<FullTestSessionListScanResult>? _scanCompleted;
    private readonly object _scanEventGate = new();
    private void RaiseScanCompleted(FullTestSessionListScanResult result)
    {
        Action<FullTestSessionListScanResult>? handlers;
        lock (_scanEventGate)
        {
            handlers = _scanCompleted;
            if (handlers is null)
            {
                // With no subscriber, only follow-up results are held; a new one replaces the held
                // one when its FollowUp value is at least as high. Plain results are dropped, and
                // a held result with a higher FollowUp survives a lower one.
                if (result is { FollowUp: not FullTestSessionScanFollowUp.None } &&
                    (_unobservedScan is null || result.FollowUp >= _unobservedScan.FollowUp))
                {
                    _unobservedScan = result;
                }
                return;
            }
        }
        // The delegate snapshot is taken under the lock, but the handlers are invoked outside it.
        Deliver(handlers, result);
    }

    private static void Deliver(
        Action<FullTestSessionListScanResult> handlers,
        FullTestSessionListScanResult result)
    {
        try { handlers(result); }
        catch (Exception) { /* observer faults must not fail transport */ }
    }
    /// <summary>
    /// The single held follow-up result waiting for a first subscriber, guarded by _scanEventGate.
    /// </summary>
    private FullTestSessionListScanResult? _unobservedScan;

    // ------------------------------------------------------------ owner capture

    /// <summary>Capture an owner token bound to a specific session. Returns null when the
    /// active owner does not match.</summary>
    public FullTestSessionOwnerToken? CaptureForSession(string ownerUid, long generation)
    {
        // Only uid and generation are compared, and the captured token's epoch is not checked.
        // Blank uids and a failed capture both give null.
        if (string.IsNullOrWhiteSpace(ownerUid)) return null;
        if (!_authority.TryCapture(out var token) || token is null) return null;
        if (!string.Equals(token.OwnerUid, ownerUid, StringComparison.Ordinal)) return null;
        if (token.Generation != generation) return null;
        return token;
    }

    // ------------------------------------------------------------ ObserveMetadataAsync

    /// <summary>
    /// Checks the profile metadata changed-at watermark and starts a coordinated
    /// full-session list pass when the watermark is newer AND we don't already have it.
    /// </summary>
    public async Task<FullTestSessionListScanResult> ObserveMetadataAsync(
        string? fullRunsChangedAt,
        FullTestSessionOwnerToken? ownerToken,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(fullRunsChangedAt)) return Skipped("no_changed_at");
        // A supplied token is used as is; otherwise the authority's current owner is captured.
        // Either way the token must still be current to go on.
        var token = ownerToken ?? (_authority.TryCapture(out var captured) ? captured : null);
        if (token is null) return Skipped("no_owner");
        if (!_authority.IsCurrent(token)) return Skipped("owner_changed");

        // Fast path: same or older watermark -> no scan needed.
        string completed;
        // Mirror load errors end the call with a failed result instead of throwing.
        try { completed = _mirror.Load(token).CompletedListWatermark; }
        catch (Exception ex) { return Failed("mirror_unreadable: " + ex.Message); }
        // The scan is skipped only when a completed watermark exists, the incoming one does not
        // sort after it ordinally, and NeedsDeliveryScan reports false. With completed "0005",
        // incoming "0004" or "0005" skips, while "0006" proceeds.
        if (!string.IsNullOrEmpty(completed) &&
            string.CompareOrdinal(fullRunsChangedAt, completed) <= 0 &&
            !_coordinator.NeedsDeliveryScan(token))
        {
            return Skipped("watermark_current");
        }

        Task<FullTestSessionListScanResult>? active = null;
        // When a scan for the same binding is in flight, the incoming watermark becomes the
        // follow-up trigger if it sorts later. RunListAsync can then schedule one more scan after
        // this one ends.
        lock (_gate)
        {
            if (_active is not null && !_active.IsCompleted && IsSameBinding(token))
            {
                if (string.CompareOrdinal(fullRunsChangedAt, _followUpTrigger) > 0)
                    _followUpTrigger = fullRunsChangedAt;
                active = _active;
            }
        }
        // With no matching in-flight scan, RequestListAsync starts one, or joins one that began in
        // the meantime.
        return await (active ?? RequestListAsync(token, cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads the _active fields, so callers hold _gate.
    /// </summary>
    private bool IsSameBinding(FullTestSessionOwnerToken token)
        => string.Equals(_activeOwner, token.OwnerUid, StringComparison.Ordinal) &&
           _activeGeneration == token.Generation &&
           _activeEpoch == token.Epoch;

    // ------------------------------------------------------------ RequestListAsync

    public Task<FullTestSessionListScanResult> RequestListAsync(
        FullTestSessionOwnerToken? token,
        CancellationToken cancellationToken = default)
    {
        // The missing-token case returns a completed failed task, so this method does not throw
        // for it.
        if (token is null) return Task.FromResult(Failed("owner_missing"));
        TaskCompletionSource<FullTestSessionListScanResult>? starter = null;
        lock (_gate)
        {
            // If a scan for the same uid, generation and epoch is still running, every caller
            // shares its task instead of starting a second scan.
            if (_active is not null && !_active.IsCompleted &&
                string.Equals(_activeOwner, token.OwnerUid, StringComparison.Ordinal) &&
                _activeGeneration == token.Generation &&
                _activeEpoch == token.Epoch)
            {
                return _active;
            }
            // The task is published as _active before the scan starts, so concurrent callers join
            // it. Asynchronous continuations keep awaiting code from running inline inside
            // TrySetResult.
            starter = new TaskCompletionSource<FullTestSessionListScanResult>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            var task = starter.Task;
            _active = task;
            _activeOwner = token.OwnerUid;
            _activeGeneration = token.Generation;
            _activeEpoch = token.Epoch;
            // A new scan starts with no pending follow-up. A scan it replaced for another binding
            // will find _active is no longer its own and leave this state alone.
            _followUpTrigger = string.Empty;
        }
        // The scan is started outside _gate and not awaited here; callers observe starter.Task,
        // which RunListAsync completes in every path.
        _ = RunListAsync(token, cancellationToken, starter);
        return starter.Task;
    }

    private async Task RunListAsync(
        FullTestSessionOwnerToken token,
        CancellationToken cancellationToken,
        TaskCompletionSource<FullTestSessionListScanResult> completion)
    {
        FullTestSessionListScanResult? result;
        try
        {
            // Coordinator exceptions become a failed result, so the completion below is still set.
            result = await _coordinator.RequestScanAsync(token, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            result = Failed("list: " + ex.Message);
        }

        // Deliveries are recorded and subscribers notified only for a completed scan whose result
        // carries this token's uid, generation and epoch, and only while that owner is still
        // current.
        if (result is not null && result.Completed && IsBoundTo(result, token) && _authority.IsCurrent(token))
        {
            RecordDeliveries(result.DeliveredSessions, token, "list");
            RaiseScanCompleted(result);
        }

        string? followUp = null;
        lock (_gate)
        {
            // Only the scan that is still the active one clears _active and takes the follow-up
            // trigger. A scan superseded by another binding does neither.
            if (ReferenceEquals(_active, completion.Task) && IsSameBinding(token))
            {
                _active = null;
                followUp = _followUpTrigger;
                _followUpTrigger = string.Empty;
            }
        }
        // A follow-up runs only after a completed scan, and only when the trigger sorts after the
        // scan's watermark or the scan reported none. With a scan watermark of "0005", trigger
        // "0007" starts another scan and trigger "0004" does not.
        if (!string.IsNullOrEmpty(followUp) && result is not null && result.Completed &&
            (string.IsNullOrEmpty(result.Watermark) ||
             string.CompareOrdinal(followUp, result.Watermark!) > 0))
        {
            // A new metadata fact arrived while the scan was in flight. Never clear the
            // watermark; run one same-token follow-up.
            if (_authority.IsCurrent(token)) RequestListAsync(token, CancellationToken.None);
        }
        // The completion is set last, after _active is updated. Awaiters that call again then see
        // either no scan or the follow-up scan, never the finished one.
        completion.TrySetResult(result ?? Failed("list_null"));
    }

    /// <summary>
    /// A null result or token counts as not bound.
    /// </summary>
    private static bool IsBoundTo(FullTestSessionListScanResult result, FullTestSessionOwnerToken token)
        => result is not null && token is not null &&
           string.Equals(result.OwnerUid, token.OwnerUid, StringComparison.Ordinal) &&
           result.Generation == token.Generation &&
           result.Epoch == token.Epoch;

    // ------------------------------------------------------------ apply (reply / included)

    /// <summary>
    /// Applies one full session POST reply to the owner mirror. Owner-token gated.
    /// </summary>
    public FullTestSessionMirrorCommitResult ApplyReply(
        FullTestSessionReply? reply,
        FullTestSessionOwnerToken token)
    {
        // This method throws rather than returning a result: null inputs give
        // ArgumentNullException and a stale owner gives FullTestSessionMirrorException.
        if (reply is null) throw new ArgumentNullException(nameof(reply));
        if (token is null) throw new ArgumentNullException(nameof(token));
        if (!_authority.IsCurrent(token)) throw new FullTestSessionMirrorException("owner_not_current");
        // Session documents are taken from the reply before the mirror apply, and are later
        // matched to the commit's dispositions by position.
        var docs = reply.SessionsById();
        var result = _mirror.ApplyReply(reply, token);
        // Ownership is checked again after the apply, so an owner change during the commit leaves
        // no deliveries recorded for the old owner.
        if (_authority.IsCurrent(token))
            RecordDeliveries(AcceptedDocuments(docs, result), token, "reply");
        return result;
    }

    /// <summary>
    /// Applies already-included sessions (fullTestSessions cursor page items) to the owner mirror.
    /// </summary>
    public FullTestSessionMirrorCommitResult ApplyIncludedSessions(
        System.Collections.Generic.IEnumerable<FullTestSessionSessionDoc> sessions,
        FullTestSessionOwnerToken token)
    {
        if (token is null) throw new ArgumentNullException(nameof(token));
        if (!_authority.IsCurrent(token)) throw new FullTestSessionMirrorException("owner_not_current");
        // A null sequence is applied as an empty list.
        var docs = sessions?.ToList() ?? new();
        var result = _mirror.ApplySessions(docs, token);
        if (_authority.IsCurrent(token))
            RecordDeliveries(AcceptedDocuments(docs, result), token, "included");
        return result;
    }

    /// <summary>
    /// Parses a fullTestSessions display payload shape and ingests its included sessions.
    /// Malformed payloads return false so the caller can leave them for retry rather than
    /// advancing the watermark.
    /// </summary>
    public bool TryIngestIncludedSessions(
        JsonElement payload,
        FullTestSessionOwnerToken? ownerToken,
        out bool truncated)
    {
        truncated = false;
        // Returns false when the payload is not an object or has no fullTestSessions key, and also
        // when its shape is malformed. The caller then leaves the payload unconsumed.
        if (!TryReadIncludedSessions(payload, out var sessions, out var malformed, out var hasCursor))
            return false;
        if (malformed) return false;
        var token = ownerToken;
        if (token is null || !_authority.IsCurrent(token)) return false;
        try
        {
            ApplyIncludedSessions(sessions, token);
            // truncated is set only after a successful apply. A cursor means more pages exist, so
            // a background list request, which may join an in-flight one, fetches the rest.
            truncated = hasCursor;
            if (hasCursor && _authority.IsCurrent(token))
                RequestListAsync(token, CancellationToken.None);
            return true;
        }
        catch (Exception) { return false; }
    }

    // ------------------------------------------------------------ ReadCards (the projection read)

    /// <summary>
    /// Returns the card list for the bound owner's mirror, the owner's local saved runs
    /// and any legacy runs not already shown.
    /// </summary>
    public FullTestSessionReadModel ReadCards(
        System.Collections.Generic.IEnumerable<QuadeLia.Models.FullRunRecord>? localRecords,
        System.Collections.Generic.IEnumerable<FullTestSessionLegacyRun>? legacyRuns = null,
        bool includeAbandoned = false,
        FullTestSessionOwnerToken? ownerToken = null)
    {
        var token = ownerToken;
        // Uses the given token, or captures the current owner when none is given.
        if (token is null && !_authority.TryCapture(out token))
        {
            return new FullTestSessionReadModel { ReadFailed = true, Error = "owner_missing" };
        }
        // A stale token returns a failed model that still names the owner, instead of throwing.
        if (!_authority.IsCurrent(token!))
        {
            return new FullTestSessionReadModel
            {
                ReadFailed = true,
                Error = "owner_changed",
                OwnerUid = token!.OwnerUid,
                OwnerGeneration = token.Generation
            };
        }

        FullTestSessionMirrorView view;
        // Only FullTestSessionMirrorException is turned into a failed model here.
        try { view = _mirror.Load(token!); }
        catch (FullTestSessionMirrorException ex)
        {
            return new FullTestSessionReadModel
            {
                ReadFailed = true,
                Error = "mirror_unreadable: " + ex.Message,
                OwnerUid = token!.OwnerUid,
                OwnerGeneration = token.Generation
            };
        }

        var sessions = new System.Collections.Generic.List<FullTestSessionSessionDoc>();
        // Keyed by upper-cased session id with case-insensitive comparison, keeping the highest
        // revision when the mirror holds several copies of one session. For example, revisions 3
        // and 5 of "abc" leave only revision 5.
        var latestById = new System.Collections.Generic.Dictionary<string, FullTestSessionSessionDoc>(StringComparer.OrdinalIgnoreCase);
        foreach (var mirrored in view.Sessions)
        {
            try
            {
                using var doc = JsonDocument.Parse(mirrored.SessionJson);
                var session = FullTestSessionSessionDoc.Decode(doc.RootElement);
                var id = session.SessionId.ToUpperInvariant();
                if (!latestById.TryGetValue(id, out var existing) || session.Revision > existing.Revision)
                    latestById[id] = session;
            }
            catch (JsonException) { /* skip corrupt blob */ }
        }
        sessions.AddRange(latestById.Values);

        // Local records are kept only for this owner uid, and a record with generation 0 matches
        // any owner generation.
        var local = (localRecords ?? Enumerable.Empty<QuadeLia.Models.FullRunRecord>())
            .Where(@record => @record is not null && IsOwnedBy(@record, token!))
            .ToList();

        // Cards are projected from the raw mirrored entries and the local records. The decoded
        // latest session for each id is attached to its card afterwards.
        var projected = FullTestSessionCardProjection.Project(
            view.Sessions, local, includeAbandoned);

        var readCards = new System.Collections.Generic.List<FullTestSessionReadCard>(projected.Count);
        foreach (var card in projected)
        {
            // A delivery is attached only if one is recorded for this exact owner binding and it
            // still passes the admission check.
            FullTestSessionDelivery? delivery =
                TryGetDelivery(card.RunId, token, out var d) ? d : null;
            FullTestSessionSessionDoc? session = null;
            if (latestById.TryGetValue(card.RunId.ToUpperInvariant(), out var s)) session = s;
            var hydrationCompatible = false;
            if (session is not null)
            {
                try
                {
                    // Hydration is tried with the current UTC time purely as a compatibility
                    // check. The built record is discarded, and any exception counts as
                    // incompatible.
                    hydrationCompatible = FullRunRemoteHydration.TryBuildRecord(
                        session, token!.OwnerUid, token.Generation,
                        DateTime.UtcNow, out _, out _, out _);
                }
                catch (Exception) { hydrationCompatible = false; }
            }
            // Stored plan and completed codes are empty arrays when no decoded session exists for
            // the card.
            readCards.Add(new FullTestSessionReadCard
            {
                Card = card,
                Delivery = delivery,
                Session = session,
                HydrationCompatible = hydrationCompatible,
                StoredPlanCodes = session is null
                    ? Array.Empty<string>()
                    : FullTestSessionCardProjection.StoredPlanCodes(session),
                StoredCompletedCodes = session is null
                    ? Array.Empty<string>()
                    : FullTestSessionCardProjection.StoredCompletedCodes(session)
            });
        }

        // Collects the ids already shown by projected cards or local records, compared
        // case-insensitively, so a legacy run never duplicates them.
        var rendered = new System.Collections.Generic.HashSet<string>(
            readCards.Select(c => c.Card.RunId), StringComparer.OrdinalIgnoreCase);
        foreach (var row in local)
            rendered.Add(row.RunId.ToUpperInvariant());
        foreach (var legacy in legacyRuns ?? Enumerable.Empty<FullTestSessionLegacyRun>())
        {
            if (legacy is null || string.IsNullOrWhiteSpace(legacy.RunId)) continue;
            var runId = legacy.RunId.ToUpperInvariant();
            if (rendered.Contains(runId)) continue;
            // Both tests are exact and case-sensitive: "abandoned" legacy runs are hidden unless
            // includeAbandoned is set, and preset "sims" marks a run as simulators-only.
            var abandoned = string.Equals(legacy.Status, "abandoned", StringComparison.Ordinal);
            if (abandoned && !includeAbandoned) continue;
            // Added to rendered so that a duplicate legacy entry later in the sequence is skipped.
            rendered.Add(runId);
            readCards.Add(new FullTestSessionReadCard
            {
                Card = new FullTestSessionCard
                {
                    RunId = runId,
                    Source = FullTestSessionCardSource.LegacyInferred,
                    Status = legacy.Status,
                    Exam = legacy.Exam,
                    Preset = legacy.Preset,
                    TestRun = legacy.TestRun,
                    IsAbandoned = abandoned,
                    IsSimulatorsOnly = string.Equals(legacy.Preset, "sims", StringComparison.Ordinal),
                    ComponentsExpected = legacy.ComponentsExpected,
                    ComponentsCompleted = legacy.CompletedCount,
                    Visible = true,
                    LocalSaveState = FullTestSessionLocalSaveState.NoLocalRecord
                }
            });
        }

        // Reference indexes are built from the deduplicated latest sessions, one per session id.
        var referenceIndexes = sessions.Select(BuildReferenceIndex).ToList();
        var members = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var kvp in referenceIndexes) foreach (var id in kvp.MemberIds) members.Add(id);
        // Run-store keys registered for this owner are merged into the member set under _gate.
        lock (_gate)
        {
            if (_runStoreMembers.TryGetValue(token!.OwnerUid, out var stored))
                foreach (var id in stored) members.Add(id);
        }

        // Cards are sorted by run id with ordinal comparison, so the final order is case-sensitive
        // even though deduplication above was not.
        return new FullTestSessionReadModel
        {
            OwnerUid = token.OwnerUid,
            OwnerGeneration = token.Generation,
            Watermark = view.CompletedListWatermark,
            Config = view.Config,
            Cards = readCards.OrderBy(c => c.Card.RunId, StringComparer.Ordinal).ToList(),
            ReferenceIndexes = referenceIndexes,
            MemberIds = members
        };
    }

    /// <summary>Read the local reference index for one session without full card projection.</summary>
    public bool TryGetReferenceIndex(
        FullTestSessionOwnerToken? ownerToken,
        string? runId,
        out FullTestSessionReferenceIndex? index,
        out bool readFailed)
    {
        // readFailed separates an unusable request or mirror from a plain miss. It is set for a
        // missing token or run id, a stale owner, an unreadable mirror, a decoded session whose id
        // differs from the requested run id, or a parse error.
        index = null;
        readFailed = false;
        if (ownerToken is null || string.IsNullOrWhiteSpace(runId) || !_authority.IsCurrent(ownerToken))
        {
            readFailed = true;
            return false;
        }
        FullTestSessionMirrorView view;
        try { view = _mirror.Load(ownerToken); }
        catch (Exception) { readFailed = true; return false; }
        // Uses the first mirrored entry whose run id matches the trimmed run id
        // case-insensitively; no revision comparison is made here.
        foreach (var mirrored in view.Sessions)
        {
            if (mirrored is null || !string.Equals(mirrored.RunId, runId!.Trim(), StringComparison.OrdinalIgnoreCase))
                continue;
            try
            {
                using var doc = JsonDocument.Parse(mirrored.SessionJson);
                var session = FullTestSessionSessionDoc.Decode(doc.RootElement);
                if (!string.Equals(session.SessionId, runId.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    readFailed = true;
                    return false;
                }
                index = BuildReferenceIndex(session);
                return true;
            }
            catch (Exception) { readFailed = true; return false; }
        }
        // No matching entry is a plain miss, with readFailed left false.
        return false;
    }

    /// <summary>Session member ids (session + attempt overflow + loser result refs) for the owner.</summary>
    public IReadOnlySet<string> ReadMemberIds(FullTestSessionOwnerToken? ownerToken)
    {
        var set = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // An empty set stands for a missing or stale owner as well as an empty mirror.
        if (ownerToken is null || !_authority.IsCurrent(ownerToken)) return set;
        try
        {
            var view = _mirror.Load(ownerToken);
            foreach (var mirrored in view.Sessions)
            {
                try
                {
                    // Each entry is parsed separately, so one corrupt entry drops only its own
                    // members.
                    using var doc = JsonDocument.Parse(mirrored.SessionJson);
                    var index = BuildReferenceIndex(FullTestSessionSessionDoc.Decode(doc.RootElement));
                    foreach (var id in index.MemberIds) set.Add(id);
                }
                catch (Exception) { /* skip */ }
            }
        }
        catch (Exception) { /* unreadable mirror: no members */ }
        // Registered run-store keys are added even when the mirror could not be read.
        lock (_gate)
        {
            if (_runStoreMembers.TryGetValue(ownerToken.OwnerUid, out var stored))
                foreach (var id in stored) set.Add(id);
        }
        return set;
    }

    /// <summary>Loser attempt/result ids from the session's conflicts[] and attempt overflow.</summary>
    public IReadOnlySet<string> ReadLoserIds(FullTestSessionOwnerToken? ownerToken)
    {
        var set = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Unlike ReadMemberIds, this set does not include registered run-store keys.
        if (ownerToken is null || !_authority.IsCurrent(ownerToken)) return set;
        try
        {
            foreach (var mirrored in _mirror.Load(ownerToken).Sessions)
            {
                try
                {
                    using var doc = JsonDocument.Parse(mirrored.SessionJson);
                    var index = BuildReferenceIndex(FullTestSessionSessionDoc.Decode(doc.RootElement));
                    // Loser references cover both conflicts and overflow entries. Each adds its
                    // upper-cased attempt id and, when it has a result ref, the derived document
                    // id.
                    foreach (var reference in index.References.Where(r => r.IsLoser))
                    {
                        if (!string.IsNullOrEmpty(reference.AttemptId)) set.Add(reference.AttemptId.ToUpperInvariant());
                        if (!string.IsNullOrEmpty(reference.ResultRef)) set.Add(reference.DocumentId);
                    }
                }
                catch (Exception) { /* skip corrupt */ }
            }
        }
        catch (Exception) { }
        return set;
    }

    /// <summary>Winner result id for the given code from the locally cached session reference index.</summary>
    public bool TryGetWinnerResultId(
        FullTestSessionOwnerToken? ownerToken,
        string? runId,
        string? code,
        out string? resultId)
    {
        resultId = null;
        // Returns false for a blank code or for any failure to get the index, without saying which
        // case occurred.
        if (string.IsNullOrWhiteSpace(code) ||
            !TryGetReferenceIndex(ownerToken, runId, out var index, out _) ||
            index is null)
        {
            return false;
        }
        // Winner references come only from completed components. The first one whose code matches
        // the trimmed code case-insensitively and that has a result ref is used.
        var reference = index.References.FirstOrDefault(r =>
            r.IsWinner &&
            string.Equals(r.Code, code.Trim(), StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrEmpty(r.ResultRef));
        if (reference is null) return false;
        // The id returned is the reference's DocumentId, not the raw result ref.
        resultId = reference.DocumentId;
        return !string.IsNullOrEmpty(resultId);
    }

    private static bool IsOwnedBy(QuadeLia.Models.FullRunRecord record, FullTestSessionOwnerToken token)
        => record is not null && token is not null &&
           string.Equals(record.OwnerUid, token.OwnerUid, StringComparison.Ordinal) &&
           (record.Generation == 0 || record.Generation == token.Generation);

    /// <summary>
    /// Builds one session's references in a fixed order: winners from completed components, then
    /// losers from conflicts, then overflow losers from applied ops. The member-id set is derived
    /// from them, and a null session gives an empty index.
    /// </summary>
    public static FullTestSessionReferenceIndex BuildReferenceIndex(
        FullTestSessionSessionDoc? session)
    {
        if (session is null) return new FullTestSessionReferenceIndex();
        // The run id is upper-cased, matching the keys used for deliveries and card lookups.
        var runId = session.SessionId.ToUpperInvariant();
        var references = new System.Collections.Generic.List<FullTestSessionResultReference>();
        foreach (var component in session.Components.Where(c => c.IsCompleted))
        {
            references.Add(new FullTestSessionResultReference
            {
                RunId = runId, Index = component.Index, Code = component.Code,
                AttemptId = component.AttemptId, ResultRef = component.ResultRef,
                ResultHash = component.ResultHash, IsWinner = true
            });
        }
        foreach (var conflict in session.Conflicts)
        {
            references.Add(new FullTestSessionResultReference
            {
                RunId = runId, Index = conflict.Index, Code = conflict.Code,
                AttemptId = conflict.AttemptId, ResultRef = conflict.ResultRef,
                ResultHash = conflict.ResultHash, IsLoser = true
            });
        }
        // Attempt overflow from applied_ops: too_many_conflicts dedicated reference.
        if (session.AppliedOps.ValueKind == JsonValueKind.Object)
        {
            foreach (var prop in session.AppliedOps.EnumerateObject())
            {
                // Entries are skipped unless they are objects whose reason is exactly
                // "too_many_conflicts" and that carry a non-empty string resultRef.
                if (prop.Value.ValueKind != JsonValueKind.Object) continue;
                if (!prop.Value.TryGetProperty("reason", out var reasonElement)) continue;
                if (!string.Equals(reasonElement.GetString(), "too_many_conflicts", StringComparison.Ordinal)) continue;
                var resultRef = prop.Value.TryGetProperty("resultRef", out var refElement) &&
                                refElement.ValueKind == JsonValueKind.String ? refElement.GetString() : string.Empty;
                if (string.IsNullOrEmpty(resultRef)) continue;
                // The index is used to look up the component code only when it is within range;
                // otherwise Code is empty. Index 7 on a session with 5 components keeps Index 7
                // but gets an empty Code, and a missing or non-integer index gives -1.
                var componentIndex = -1;
                var hasComponentIndex = prop.Value.TryGetProperty("index", out var indexElement) &&
                                        indexElement.TryGetInt32(out componentIndex);
                var code = hasComponentIndex && componentIndex >= 0 && componentIndex < session.Components.Count
                    ? session.Components[componentIndex].Code
                    : string.Empty;
                references.Add(new FullTestSessionResultReference
                {
                    RunId = runId,
                    Index = hasComponentIndex ? componentIndex : -1,
                    Code = code,
                    AttemptId = prop.Value.TryGetProperty("attemptId", out var attemptElement) &&
                                attemptElement.ValueKind == JsonValueKind.String
                                    ? attemptElement.GetString()!
                                    : string.Empty,
                    ResultRef = resultRef!,
                    ResultHash = prop.Value.TryGetProperty("resultHash", out var hashElement) &&
                                 hashElement.ValueKind == JsonValueKind.String
                                     ? hashElement.GetString()!
                                     : string.Empty,
                    IsLoser = true,
                    IsOverflow = true
                });
            }
        }
        // Member ids mix upper-cased attempt ids and document ids derived from result refs in one
        // case-insensitive set. For example, attempt "a1" with result ref "results/abc_2" adds
        // "A1" and "ABC".
        var memberIds = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var reference in references)
        {
            if (!string.IsNullOrEmpty(reference.AttemptId)) memberIds.Add(reference.AttemptId.ToUpperInvariant());
            if (!string.IsNullOrEmpty(reference.ResultRef)) memberIds.Add(reference.DocumentId);
        }
        // PlanCodes lists every component code in component order, whether completed or not.
        return new FullTestSessionReferenceIndex
        {
            RunId = runId,
            LockHash = session.LockHash,
            References = references,
            MemberIds = memberIds,
            Exam = session.Exam,
            Preset = session.Preset,
            Status = session.Status,
            TestRun = session.TestRun,
            PlanCodes = session.Components.Select(component => component.Code).ToList()
        };
    }

    // ------------------------------------------------------------ ingestion

    public static bool TryReadMetadataChangedAt(JsonElement payload, out string changedAt)
    {
        changedAt = string.Empty;
        if (payload.ValueKind != JsonValueKind.Object) return false;
        if (!payload.TryGetProperty("metadata", out var metadata) ||
            metadata.ValueKind != JsonValueKind.Object ||
            !metadata.TryGetProperty("fullRunsChangedAt", out var value))
            return false;
        // A present but null watermark is a successful read with an empty value; any other
        // non-string value counts as unreadable.
        if (value.ValueKind == JsonValueKind.Null) return true;
        if (value.ValueKind != JsonValueKind.String) return false;
        changedAt = value.GetString() ?? string.Empty;
        return true;
    }

    public static bool TryReadIncludedSessions(
        JsonElement payload,
        out IReadOnlyList<FullTestSessionSessionDoc> sessions,
        out bool malformed,
        out bool hasCursor)
    {
        // The return value says whether the payload carries the fullTestSessions key at all, while
        // malformed reports a bad shape within it. When malformed is set, sessions stays empty.
        sessions = Array.Empty<FullTestSessionSessionDoc>();
        malformed = false;
        hasCursor = false;
        if (payload.ValueKind != JsonValueKind.Object) return false;
        if (!payload.TryGetProperty("fullTestSessions", out var element)) return false;
        if (element.ValueKind != JsonValueKind.Array) { malformed = true; return true; }
        // An absent or null cursor means there is no further page. A cursor object needs non-blank
        // string updatedAt and sessionId, and anything else marks the payload malformed.
        if (payload.TryGetProperty("fullTestSessionsCursor", out var cursor))
        {
            if (cursor.ValueKind == JsonValueKind.Null)
            {
                hasCursor = false;
            }
            else if (cursor.ValueKind == JsonValueKind.Object &&
                     cursor.TryGetProperty("updatedAt", out var updated) &&
                     updated.ValueKind == JsonValueKind.String &&
                     cursor.TryGetProperty("sessionId", out var id) &&
                     id.ValueKind == JsonValueKind.String &&
                     !string.IsNullOrWhiteSpace(updated.GetString()) &&
                     !string.IsNullOrWhiteSpace(id.GetString()))
            {
                hasCursor = true;
            }
            else
            {
                malformed = true;
                return true;
            }
        }
        var list = new System.Collections.Generic.List<FullTestSessionSessionDoc>();
        foreach (var item in element.EnumerateArray())
        {
            // One undecodable item marks the whole page malformed, and none of its items are
            // returned.
            try { list.Add(FullTestSessionSessionDoc.Decode(item)); }
            catch (Exception) { malformed = true; return true; }
        }
        sessions = list;
        return true;
    }

    /// <summary>Register run store keys (runId, exam_runId) for the bound owner; the part before the first underscore is registered too.</summary>
    public void RegisterRunStoreKeys(System.Collections.Generic.IEnumerable<string>? keys,
        FullTestSessionOwnerToken ownerToken)
    {
        // The call is ignored entirely when the owner is not current; otherwise keys accumulate
        // under the owner uid.
        if (keys is null || ownerToken is null || !_authority.IsCurrent(ownerToken)) return;
        var token = ownerToken;
        lock (_gate)
        {
            if (!_runStoreMembers.TryGetValue(token.OwnerUid, out var set))
            {
                set = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
                _runStoreMembers[token.OwnerUid] = set;
            }
            foreach (var key in keys)
            {
                if (string.IsNullOrWhiteSpace(key)) continue;
                // For example, " abc_def " is stored as "ABC_DEF" and "ABC". A key starting with
                // an underscore, such as "_x", adds only "_X".
                var normalized = key.Trim().ToUpperInvariant();
                set.Add(normalized);
                var underscore = normalized.IndexOf('_');
                if (underscore > 0) set.Add(normalized.Substring(0, underscore));
            }
        }
    }

    // ------------------------------------------------------------ delivery

    public bool TryGetDelivery(string? runId, out FullTestSessionDelivery? delivery)
    {
        delivery = null;
        // Uses whichever owner the authority currently reports, and fails when none can be
        // captured.
        if (!_authority.TryCapture(out var token) || token is null) return false;
        return TryGetDelivery(runId, token, out delivery);
    }

    /// <summary>
    /// Explicit user Open/Run only. If the session is missing from an otherwise OK read,
    /// allow one delivery scan now and re-read.
    /// </summary>
    public async Task<FullTestSessionDelivery?> RefreshDeliveryAsync(string? runId)
    {
        if (TryGetDelivery(runId, out var delivery)) return delivery;
        if (!_authority.TryCapture(out var token) || token is null) return null;
        // Calls AllowDeliveryScanNow on the coordinator, then requests a list. If a scan for this
        // binding is already running, the call joins it.
        _coordinator.AllowDeliveryScanNow(token);
        var scan = await RequestListAsync(token).ConfigureAwait(false);
        // A failed or skipped scan gives null rather than a stale delivery.
        if (scan is null || !scan.Completed) return null;
        return TryGetDelivery(runId, token, out var refreshed) ? refreshed : null;
    }

    private bool TryGetDelivery(string? runId, FullTestSessionOwnerToken? token, out FullTestSessionDelivery? delivery)
    {
        delivery = null;
        if (string.IsNullOrWhiteSpace(runId) || token is null) return false;
        lock (_gate)
        {
            if (!_deliveries.TryGetValue(token.OwnerUid, out var byRun)) return false;
            if (!byRun.TryGetValue(runId.ToUpperInvariant(), out var candidate)) return false;
            // A delivery recorded under an older generation or epoch of the same uid is not
            // returned.
            if (!candidate.IsFor(token.OwnerUid, token.Generation, token.Epoch))
            {
                return false;
            }
            delivery = candidate;
        }
        // The full admission check runs after _gate is released, because it takes the mirror lease
        // first and then _gate itself.
        if (IsDeliveryCurrent(delivery)) return true;
        delivery = null;
        return false;
    }

    /// <summary>
    /// Pairs docs with commit.Dispositions by position: doc i is kept only if the commit succeeded,
    /// disposition i exists, and it is Added, Updated or Identical. Any other disposition, or an
    /// uncommitted result, drops the doc.
    /// </summary>
    private static IReadOnlyList<FullTestSessionSessionDoc> AcceptedDocuments(
        IReadOnlyList<FullTestSessionSessionDoc> docs,
        FullTestSessionMirrorCommitResult commit)
        => docs.Where((doc, i) => commit.Committed && i < commit.Dispositions.Count &&
                 (commit.Dispositions[i] == FullTestSessionMergeDisposition.Added ||
                  commit.Dispositions[i] == FullTestSessionMergeDisposition.Updated ||
                  commit.Dispositions[i] == FullTestSessionMergeDisposition.Identical))
            .ToList();

    public bool IsDeliveryCurrent(FullTestSessionDelivery? delivery)
    {
        // Takes and immediately releases the admission, so the answer can change as soon as this
        // returns; BeginDeliveryAdmission holds it instead.
        using var admission = BeginDeliveryAdmission(delivery);
        return admission is not null;
    }

    /// <summary>Holds one atomic owner/session-delivery verdict. Never call network while held.</summary>
    internal IDisposable? BeginDeliveryAdmission(FullTestSessionDelivery? delivery)
    {
        // These checks run without locks. The delivery must come from this reader, its revision
        // and run id must match its session, and its stored SHA-256 digest must still match the
        // session's raw JSON.
        if (delivery is null || !ReferenceEquals(delivery.Reader, this) ||
            delivery.Session is null ||
            delivery.Revision != delivery.Session.Revision ||
            delivery.RunId != delivery.Session.SessionId.ToUpperInvariant() ||
            delivery.BodyDigest != FullTestSessionMirrorStore.Sha256(delivery.Session.Raw.GetRawText()))
        {
            return null;
        }
        // The lock order is the mirror lease first, then _gate; RecordDeliveries takes them in the
        // same order.
        var mirrorLease = _mirror.BeginSessionAdmission(delivery.Session, delivery.Token);
        if (mirrorLease is null) return null;
        // _gate stays held after this method returns and is released only by disposing the
        // returned object. That dispose must run on this same thread, because Monitor.Exit
        // requires the thread that entered.
        Monitor.Enter(_gate);
        // The delivery must still be the exact object stored for its owner and run; a newer
        // recording for the same run replaces it and fails this check.
        if (_deliveries.TryGetValue(delivery.OwnerUid, out var byRun) &&
            byRun.TryGetValue(delivery.RunId, out var current) &&
            ReferenceEquals(current, delivery))
        {
            return new DeliveryAdmission(_gate, mirrorLease);
        }
        // On rejection the gate is released before the lease, the same order
        // DeliveryAdmission.Dispose uses.
        Monitor.Exit(_gate);
        mirrorLease.Dispose();
        return null;
    }

    /// <summary>
    /// Must be disposed exactly once, on the thread that created it, since each dispose exits the
    /// monitor once.
    /// </summary>
    private sealed class DeliveryAdmission : IDisposable
    {
        private readonly object _gate;
        private readonly IDisposable _mirrorLease;
        public DeliveryAdmission(object gate, IDisposable mirrorLease)
        {
            _gate = gate;
            _mirrorLease = mirrorLease;
        }
        public void Dispose()
        {
            Monitor.Exit(_gate);
            _mirrorLease.Dispose();
        }
    }

    private void RecordDeliveries(
        System.Collections.Generic.IEnumerable<FullTestSessionSessionDoc>? docs,
        FullTestSessionOwnerToken? token,
        string source)
    {
        // Each document is recorded only if the mirror grants it admission for this token. The
        // lease is held for the whole loop iteration, including while _gate is taken.
        if (docs is null || token is null || !_authority.IsCurrent(token)) return;
        foreach (var doc in docs)
        {
            if (doc is null) continue;
            using var mirrorLease = _mirror.BeginSessionAdmission(doc, token);
            if (mirrorLease is null) continue;
            lock (_gate)
            {
                if (!_deliveries.TryGetValue(token.OwnerUid, out var byRun))
                {
                    byRun = new(StringComparer.OrdinalIgnoreCase);
                    _deliveries[token.OwnerUid] = byRun;
                }
                // Documents whose writer is unsupported, or whose session id is blank, are not
                // recorded, though the owner's map is still created.
                if (!doc.WriterSupported || string.IsNullOrWhiteSpace(doc.SessionId)) continue;
                var runId = doc.SessionId.ToUpperInvariant();
                // An existing entry with the same revision, generation, epoch and identical raw
                // JSON is kept as is, so deliveries already handed out for it stay current.
                if (byRun.TryGetValue(runId, out var existing) &&
                    existing.Revision == doc.Revision &&
                    existing.OwnerGeneration == token.Generation && existing.OwnerEpoch == token.Epoch &&
                    string.Equals(existing.Session.Raw.GetRawText(), doc.Raw.GetRawText(), StringComparison.Ordinal)) continue;
                // Otherwise a new delivery replaces the slot, and any earlier delivery for this
                // run then fails admission. The body digest is taken now for that later check.
                byRun[runId] = new FullTestSessionDelivery
                {
                    RunId = runId,
                    Session = doc,
                    Reader = this,
                    BodyDigest = FullTestSessionMirrorStore.Sha256(doc.Raw.GetRawText()),
                    OwnerUid = token.OwnerUid,
                    OwnerGeneration = token.Generation,
                    OwnerEpoch = token.Epoch,
                    Revision = doc.Revision,
                    Source = source,
                    DeliveredAtUtc = DateTime.UtcNow
                };
            }
        }
    }

    // ------------------------------------------------------------ helpers

    private static FullTestSessionListScanResult Skipped(string reason) => new()
    {
        Completed = false,
        Error = reason
    };

    /// <summary>
    /// Has the same shape as Skipped: both mark the result not completed and differ only in the
    /// Error text callers see.
    /// </summary>
    private static FullTestSessionListScanResult Failed(string error) => new()
    {
        Completed = false,
        Error = error
    };
}
