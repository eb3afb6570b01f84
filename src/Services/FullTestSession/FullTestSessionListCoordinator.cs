/*
 * Runs paged list scans of one owner's sessions and commits each finished scan to the mirror store
 * in a single call. RequestScanAsync starts RunLoopAsync when idle. If the same owner, generation
 * and epoch ask again, it returns the running task and flags a follow-up; a different binding
 * waits behind the running task. RunOnceAsync fetches pages with keyset cursors, checks every page
 * strictly, and only then commits. Delivery-scan bookkeeping forces a full, watermark-free scan
 * for a binding until one completes, retrying at most once per DeliveryScanRetryDelay unless
 * AllowDeliveryScanNow clears the record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QuadeLia.Models;

namespace QuadeLia.Services.FullTestSession;

/// <summary>
/// Single-flight owner-scoped list scan. Every run carries a token, applies only while that
/// token is current, and commits its full held snapshot through the mirror store.
/// </summary>
public sealed class FullTestSessionListCoordinator
{
    /// <summary>Bounded-page loop guard; a defensive ceiling, not an expected trip.</summary>
    public const int MaxPagesPerScan = 1000;
    /// <summary>Minimum delay before a delivery scan for the same owner binding is tried again.</summary>
    public static readonly TimeSpan DeliveryScanRetryDelay = TimeSpan.FromMinutes(5);

    private readonly FullTestSessionMirrorStore _store;
    private readonly IFullTestSessionListPageSource _pages;
    private readonly IFullTestSessionOwnerAuthority _authority;
    /// <summary>
    /// Clock for delivery-scan retry timing, replaceable within the assembly.
    /// </summary>
    internal Func<DateTime> UtcNow { get; set; } = () => DateTime.UtcNow;
    private readonly object _gate = new();
    /// <summary>
    /// The running scan task. It and the three fields below identify the binding being scanned, and
    /// all of them are read and written only under _gate.
    /// </summary>
    private Task<FullTestSessionListScanResult>? _active;
    private string _activeOwner = string.Empty;
    private long _activeGeneration;
    private long _activeEpoch;
    /// <summary>
    /// Set when a same-binding request joins the running scan. _followUpRuns caps the extra passes
    /// at one.
    /// </summary>
    private bool _followUpRequested;
    private int _followUpRuns;
    /// <summary>
    /// Binding key of the last full scan that committed while its owner was still current. Once it
    /// matches, NeedsDeliveryScan returns false for that binding.
    /// </summary>
    private string _fullScanBinding = string.Empty;
    /// <summary>
    /// Binding and time of the last delivery-scan attempt. MinValue makes the retry-delay check
    /// pass at once.
    /// </summary>
    private string _fullScanTriedBinding = string.Empty;
    private DateTime _fullScanTriedAtUtc = DateTime.MinValue;

    public FullTestSessionListCoordinator(
        FullTestSessionMirrorStore store,
        IFullTestSessionListPageSource pages,
        IFullTestSessionOwnerAuthority authority)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _pages = pages ?? throw new ArgumentNullException(nameof(pages));
        _authority = authority ?? throw new ArgumentNullException(nameof(authority));
    }

    public Task<FullTestSessionListScanResult> RequestScanAsync(
        FullTestSessionOwnerToken token, CancellationToken cancellationToken = default)
    {
        // Reading and writing the active fields under one lock means two callers can never both
        // start a scan.
        if (token == null) throw new ArgumentNullException(nameof(token));
        lock (_gate)
        {
            // Discards a finished task left in _active. RunLoopAsync can finish synchronously
            // while this re-entrant lock is held, and its own reset then runs before the
            // assignment below stores the task. A scan that faulted before resetting also leaves a
            // finished task. Clearing the follow-up fields here keeps stale flags out of the next
            // run.
            if (_active != null && _active.IsCompleted) { _active = null; _followUpRequested = false; _followUpRuns = 0; }
            if (_active != null)
            {
                // Same owner, generation and epoch: join the running scan. The flag asks it for
                // one more pass after it completes.
                if (string.Equals(_activeOwner, token.OwnerUid, StringComparison.Ordinal) &&
                    _activeGeneration == token.Generation && _activeEpoch == token.Epoch)
                {
                    _followUpRequested = true;
                    return _active;
                }
                // A different binding never runs in parallel. It waits for the current scan and
                // then asks again.
                return RunAfterAsync(_active, token, cancellationToken);
            }
            _activeOwner = token.OwnerUid;
            _activeGeneration = token.Generation;
            _activeEpoch = token.Epoch;
            _active = RunLoopAsync(token, cancellationToken);
            return _active;
        }
    }

    /// <summary>
    /// Example with a 5-minute delay: a delivery scan tried for this binding at 10:00 gives false
    /// at 10:03 and true at 10:05. A binding that has never been tried gives true at once.
    /// </summary>
    public bool NeedsDeliveryScan(FullTestSessionOwnerToken token)
    {
        if (token == null) return false;
        var binding = BindingKey(token);
        lock (_gate)
        {
            if (string.Equals(_fullScanBinding, binding, StringComparison.Ordinal)) return false;
            return !string.Equals(_fullScanTriedBinding, binding, StringComparison.Ordinal) ||
                   UtcNow() - _fullScanTriedAtUtc >= DeliveryScanRetryDelay;
        }
    }

    public void AllowDeliveryScanNow(FullTestSessionOwnerToken token)
    {
        if (token == null) return;
        lock (_gate)
        {
            // Clears the record only when it belongs to this binding, so the next
            // NeedsDeliveryScan for it returns true without waiting.
            if (string.Equals(_fullScanTriedBinding, BindingKey(token), StringComparison.Ordinal))
            {
                _fullScanTriedBinding = string.Empty;
                _fullScanTriedAtUtc = DateTime.MinValue;
            }
        }
    }

    /// <summary>
    /// Owner "A", generation 3 and epoch 7 give "A|3|7". All comparisons of these keys are ordinal.
    /// </summary>
    private static string BindingKey(FullTestSessionOwnerToken token)
        => token.OwnerUid + "|" + token.Generation + "|" + token.Epoch;

    private async Task<FullTestSessionListScanResult> RunAfterAsync(
        Task<FullTestSessionListScanResult> stale,
        FullTestSessionOwnerToken token, CancellationToken cancellationToken)
    {
        // The earlier scan's result or exception is dropped. Only the outcome of the re-request
        // below reaches this caller.
        try { await stale.ConfigureAwait(false); } catch { /* stale scan outcome is never newer */ }
        if (cancellationToken.IsCancellationRequested) return Failed("cancelled");
        // Re-entering the gate may start a fresh run, join one, or queue behind yet another
        // binding.
        return await RequestScanAsync(token, cancellationToken).ConfigureAwait(false);
    }

    private async Task<FullTestSessionListScanResult> RunLoopAsync(
        FullTestSessionOwnerToken token, CancellationToken cancellationToken)
    {
        // Every result leaving the loop is stamped with this token's owner, generation and epoch.
        FullTestSessionListScanResult result = Bind(await RunOnceAsync(token, cancellationToken).ConfigureAwait(false), token);
        // A same-binding request that arrives during a completed scan gets exactly one follow-up pass.
        while (true)
        {
            bool followUp;
            lock (_gate)
            {
                // A follow-up runs only if one was requested, the first pass completed, and none
                // has run yet. After the follow-up the loop always takes the else branch, so
                // requests that join during the follow-up get no third pass.
                if (_followUpRequested && result.Completed && _followUpRuns == 0)
                {
                    _followUpRequested = false;
                    _followUpRuns = 1;
                    followUp = true;
                }
                else
                {
                    _followUpRequested = false;
                    _followUpRuns = 0;
                    // Resetting under the lock makes the coordinator idle before the result is
                    // returned, so the next request starts a new run.
                    _active = null; _activeOwner = string.Empty; _activeGeneration = 0; _activeEpoch = 0;
                    followUp = false;
                }
            }
            if (!followUp) return result;
            FullTestSessionListScanResult second = Bind(
                await RunOnceAsync(token, cancellationToken).ConfigureAwait(false), token);
            // Counters are summed across both passes, so 3 pages then 1 page report Pages 4, and
            // Sessions also adds both passes' totals. Status fields, the watermark and
            // DeliveredSessions come from the second pass only.
            result = new FullTestSessionListScanResult
            {
                Completed = second.Completed,
                OwnerChanged = second.OwnerChanged,
                Error = second.Error,
                Pages = result.Pages + second.Pages,
                Sessions = result.Sessions + second.Sessions,
                Watermark = second.Watermark,
                Added = result.Added + second.Added,
                Updated = result.Updated + second.Updated,
                IgnoredLower = result.IgnoredLower + second.IgnoredLower,
                Conflicts = result.Conflicts + second.Conflicts,
                NeedsRescan = second.NeedsRescan,
                FollowUpRan = true,
                DeliveredSessions = second.DeliveredSessions,
                OwnerUid = token.OwnerUid, Generation = token.Generation, Epoch = token.Epoch
            };
        }
    }

    private async Task<FullTestSessionListScanResult> RunOnceAsync(
        FullTestSessionOwnerToken token, CancellationToken cancellationToken)
    {
        // An owner that is not current ends the scan before any store read or fetch.
        if (!_authority.IsCurrent(token)) return OwnerChanged(string.Empty);
        if (cancellationToken.IsCancellationRequested) return Failed("cancelled");
        // The stored view supplies the incremental watermark and whether unresolved conflicts
        // force a full rescan.
        FullTestSessionMirrorView priorView = _store.Load(token);
        // The attempt is recorded before paging starts. A delivery scan that fails midway
        // therefore still waits out the retry delay.
        bool deliveryScan = NeedsDeliveryScan(token);
        if (deliveryScan)
        {
            lock (_gate)
            {
                _fullScanTriedBinding = BindingKey(token);
                _fullScanTriedAtUtc = UtcNow();
            }
        }
        // A delivery scan is a whole-cache repair, not merely "since the previous watermark".
        string? changedSince = (priorView.NeedsRescan || deliveryScan) ? null : priorView.CompletedListWatermark;
        // Every document from every page, in page order, including repeats. The commit's
        // dispositions are indexed against this list.
        var held = new List<FullTestSessionSessionDoc>();
        var seenCursors = new HashSet<string>(StringComparer.Ordinal);
        // Highest revision seen per run id; its count is the scan's session total.
        var seenRuns = new Dictionary<string, FullTestSessionSessionDoc>(StringComparer.OrdinalIgnoreCase);
        string? cursorUpdatedAt = null;
        string? cursorSessionId = null;
        // Newest updatedAt seen anywhere in the held scan.
        string newestUpdatedAt = string.Empty;
        // These are overwritten by each page, so the last page's config values are the ones
        // committed.
        bool? sawPaused = null, sawEntryHidden = null;
        string? sawPausedReason = null;
        int pages = 0;

        while (true)
        {
            // Pages are counted before fetching, so at most MaxPagesPerScan pages are ever
            // requested and the next iteration fails.
            if (++pages > MaxPagesPerScan) return Failed("page_limit");
            if (!_authority.IsCurrent(token)) return OwnerChanged(changedSince);
            if (cancellationToken.IsCancellationRequested) return Failed("cancelled");

            // A fresh op id per page. The reply must echo it back.
            string opId = FullRunRecord.NewUpperUuid();
            FullTestSessionPreparedOp op;
            try
            {
                op = FullTestSessionProtocol.PrepareListOp(opId, changedSince, cursorUpdatedAt, cursorSessionId);
            }
            catch (Exception ex) { return Failed("list_op_build: " + ex.Message); }

            FullTestSessionListPage page;
            try { page = await _pages.FetchAsync(op, token, cancellationToken).ConfigureAwait(false); }
            catch (OperationCanceledException) { return Failed("cancelled"); }
            catch (Exception ex) { return Failed("page_network: " + ex.Message); }
            if (!_authority.IsCurrent(token)) return OwnerChanged(changedSince);

            if (page == null) return Failed("page_missing");
            if (!string.IsNullOrEmpty(page.Error)) return Failed(page.Error!);
            if (page.Reply == null) return Failed("page_reply_missing");
            FullTestSessionReply reply = page.Reply;
            // A reply must hold exactly one result, for this op id, with outcome "applied".
            // Anything else fails the whole scan.
            if (reply.Results.Count != 1 || !string.Equals(reply.Results[0].OpId, opId, StringComparison.Ordinal) ||
                !string.Equals(reply.Results[0].Outcome, "applied", StringComparison.Ordinal))
                return Failed("page_result_invalid");
            FullTestSessionResult result = reply.Results[0];
            // Missing More or Count is treated as a cut-off page.
            if (result.More == null || result.Count == null) return Failed("page_truncated");

            sawPaused = reply.Paused;
            sawEntryHidden = reply.EntryHidden;
            sawPausedReason = reply.PausedReason;

            IReadOnlyList<FullTestSessionSessionDoc> pageSessions = reply.Sessions;
            // The declared count must equal the delivered rows, and no page may exceed
            // ListPageSize.
            if (result.Count != pageSessions.Count || pageSessions.Count > FullTestSessionProtocol.ListPageSize)
                return Failed("page_count_mismatch");
            string? nextCursorUpdatedAt = cursorUpdatedAt;
            string? nextCursorSessionId = cursorSessionId;
            foreach (FullTestSessionSessionDoc doc in pageSessions)
            {
                // Ids are upper-cased so ordering, de-duplication and the cursor check all use one
                // form.
                string id = (doc.SessionId ?? string.Empty).ToUpperInvariant();
                if (string.IsNullOrEmpty(id)) return Failed("page_session_id_missing");
                // Rows must rise strictly by (updatedAt, id) using ordinal comparison, starting
                // from the incoming cursor so the order carries across pages. With cursor
                // ("T1","B"), a row ("T1","A") or ("T0","Z") fails and ("T1","C") passes.
                if (!FullTestSessionProtocol.IsProtocolTimestamp(doc.UpdatedAt) ||
                    (!string.IsNullOrEmpty(nextCursorUpdatedAt) &&
                     (string.CompareOrdinal(doc.UpdatedAt, nextCursorUpdatedAt) < 0 ||
                      (doc.UpdatedAt == nextCursorUpdatedAt && string.CompareOrdinal(id, nextCursorSessionId!) <= 0))))
                    return Failed("page_order_invalid");
                // Only on the first page of an incremental scan: every row must be strictly after
                // the watermark. Later pages are covered by the ordering rule.
                if (string.IsNullOrEmpty(cursorUpdatedAt) && !string.IsNullOrEmpty(changedSince) &&
                    string.CompareOrdinal(doc.UpdatedAt, changedSince) <= 0)
                    return Failed("page_before_watermark");
                nextCursorUpdatedAt = doc.UpdatedAt;
                nextCursorSessionId = id;
                // Keeps the highest revision per id. On an equal revision the first row seen
                // stays.
                if (!seenRuns.TryGetValue(id, out FullTestSessionSessionDoc? previous) || doc.Revision > previous.Revision)
                    seenRuns[id] = doc;
                // Tracks the largest updatedAt by ordinal comparison. This becomes the watermark
                // candidate passed to the store.
                if (!string.IsNullOrEmpty(doc.UpdatedAt) &&
                    (string.IsNullOrEmpty(newestUpdatedAt) || string.CompareOrdinal(doc.UpdatedAt, newestUpdatedAt) > 0))
                    newestUpdatedAt = doc.UpdatedAt;
            }
            held.AddRange(pageSessions);

            // The last page must carry no cursor at all.
            if (result.More != true)
            {
                if (!string.IsNullOrEmpty(result.NextCursorUpdatedAt) ||
                    !string.IsNullOrEmpty(result.NextCursorSessionId))
                    return Failed("final_cursor_present");
                break;
            }
            if (string.IsNullOrEmpty(result.NextCursorUpdatedAt) || string.IsNullOrEmpty(result.NextCursorSessionId))
                return Failed("next_cursor_missing");
            if (!FullTestSessionProtocol.IsUpperUuid(result.NextCursorSessionId))
                return Failed("next_cursor_session_id");
            if (!FullTestSessionProtocol.IsProtocolTimestamp(result.NextCursorUpdatedAt))
                return Failed("next_cursor_timestamp");
            // Each cursor may appear once per scan. A repeat means the server is cycling.
            string cursor = result.NextCursorUpdatedAt + "|" + result.NextCursorSessionId;
            if (!seenCursors.Add(cursor)) return Failed("cursor_loop");
            // Keyset: the cursor must be the last row of the page just consumed, and no page
            // may repeat the same cursor.
            if (pageSessions.Count == 0 || result.NextCursorUpdatedAt != nextCursorUpdatedAt ||
                result.NextCursorSessionId != nextCursorSessionId)
                return Failed("cursor_not_last_row");
            cursorUpdatedAt = result.NextCursorUpdatedAt;
            cursorSessionId = result.NextCursorSessionId;
        }

        FullTestSessionMirrorCommitResult commit;
        // One commit for the whole scan. Any failure above returns before this point, so nothing
        // from that scan is written.
        try { commit = _store.ApplyListScan(held, newestUpdatedAt, token, sawPaused, sawEntryHidden, sawPausedReason); }
        catch (FullTestSessionMirrorException fe) { return Failed("commit: " + fe.Message); }
        catch (Exception ex) { return Failed("commit_io: " + ex.Message); }
        // Only a full scan that committed while its owner is still current marks the binding as
        // fully scanned, which stops further delivery scans for it.
        if (changedSince == null && _authority.IsCurrent(token))
        {
            lock (_gate) _fullScanBinding = BindingKey(token);
        }

        // Sessions counts distinct run ids. The watermark is re-read because the store advances it
        // only forward. DeliveredSessions keeps held rows whose disposition was Added, Updated or
        // Identical, pairing index i with Dispositions[i].
        return new FullTestSessionListScanResult
        {
            Completed = true, Pages = pages, Sessions = seenRuns.Count,
            Watermark = _store.Load(token).CompletedListWatermark,
            Added = commit.Added, Updated = commit.Updated,
            IgnoredLower = commit.IgnoredLower, Conflicts = commit.Conflicts,
            NeedsRescan = commit.NeedsRescan,
            DeliveredSessions = held.Where((doc, i) => commit.Dispositions[i] == FullTestSessionMergeDisposition.Added ||
                                                       commit.Dispositions[i] == FullTestSessionMergeDisposition.Updated ||
                                                       commit.Dispositions[i] == FullTestSessionMergeDisposition.Identical).ToList()
        };
    }

    private static FullTestSessionListScanResult Bind(FullTestSessionListScanResult? result,
        FullTestSessionOwnerToken token)
    {
        // A null result stays null rather than being stamped.
        if (result == null) return null!;
        return new FullTestSessionListScanResult
        {
            Completed = result.Completed, OwnerChanged = result.OwnerChanged, Error = result.Error,
            Pages = result.Pages, Sessions = result.Sessions, Watermark = result.Watermark,
            Added = result.Added, Updated = result.Updated,
            IgnoredLower = result.IgnoredLower, Conflicts = result.Conflicts,
            NeedsRescan = result.NeedsRescan, FollowUpRan = result.FollowUpRan,
            DeliveredSessions = result.DeliveredSessions,
            OwnerUid = token.OwnerUid, Generation = token.Generation, Epoch = token.Epoch
        };
    }

    /// <summary>
    /// Carries no owner fields. Bind adds them on the way out.
    /// </summary>
    private static FullTestSessionListScanResult Failed(string error)
        => new() { Completed = false, Error = error };

    /// <summary>
    /// Reports the watermark the scan ran from, which is empty for a full scan.
    /// </summary>
    private static FullTestSessionListScanResult OwnerChanged(string? watermark)
        => new() { Completed = false, OwnerChanged = true, Error = "owner_changed", Watermark = watermark ?? string.Empty };
}
