using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace QuadeLia.Views.Tests.PBM.ACTSimulator.Engine;

/// <summary>Tracks the strongest outcome of the HTTP exchanges of an ACT account-data deletion.</summary>
public sealed class ACTDeletionOutcomeTracker
{
    /// <summary>The strongest outcome recorded so far.</summary>
    public ACTDeletionOutcome Outcome { get; private set; }

    /// <summary>Notes one HTTP exchange that produced a response.</summary>
    public void NoteResponse(int statusCode, bool succeeded)
    {
        // A 2xx code counts as deleted only when the exchange also reports success; any other
        // non-4xx response is ambiguous.
        if (succeeded && statusCode is >= 200 and <= 299) Note(ACTDeletionOutcome.Deleted);
        else if (statusCode is >= 400 and <= 499) Note(ACTDeletionOutcome.Rejected);
        else Note(ACTDeletionOutcome.Ambiguous);
    }

    /// <summary>Notes an exception raised by an HTTP exchange.</summary>
    public void NoteException(Exception error)
        => Note(NeverSent(error) ? ACTDeletionOutcome.NotAttempted : ACTDeletionOutcome.Ambiguous);

    /// <summary>
    /// True when the request is known not to have reached the network: an unresolvable or refused
    /// connection, as opposed to a cancelled or failed exchange mid-request.
    /// </summary>
    public static bool NeverSent(Exception error) => error is HttpRequestException http
        && (http.HttpRequestError == HttpRequestError.NameResolutionError
            || http.HttpRequestError == HttpRequestError.ConnectionError);

    private void Note(ACTDeletionOutcome next)
    {
        // Outcomes only rise in rank, so a later weaker result never hides a deletion that already
        // went through.
        if (Rank(next) > Rank(Outcome)) Outcome = next;
    }

    // Deleted > Ambiguous > Rejected > NotAttempted.
    private static int Rank(ACTDeletionOutcome outcome) => outcome switch
    {
        ACTDeletionOutcome.Deleted => 3,
        ACTDeletionOutcome.Ambiguous => 2,
        ACTDeletionOutcome.Rejected => 1,
        _ => 0,
    };

    /// <summary>
    /// True when the failure says the server still holds the saved ACT account, so ACT sync can resume.
    /// Ambiguous deletion means the server may hold nothing; that is an explicit user decision, never
    /// an automatic resume.
    /// </summary>
    public static bool ResumesACT(ACTDeletionOutcome outcome)
        => outcome == ACTDeletionOutcome.NotAttempted || outcome == ACTDeletionOutcome.Rejected;
}

/// <summary>
/// The durability guard for ACT account data: mutual exclusion between account-data destruction
/// (logout purge, deletion) and local cloud-data writes, an owner generation that every destructive
/// action bumps, and a quiet-period check that waits out an unclear cloud write.
/// </summary>
public sealed class ACTSyncGate
{
    private readonly object _lock = new();
    private int _generation;
    private bool _deletionInProgress;
    // An account-data deletion ended ambiguous or successful. Cloud data may then be gone
    // server-side, so the pause stands until the account changes.
    private bool _outcomeUncertain;
    // A deletion request is in flight, or its success keeps local saves blocked.
    private bool _requestPending;
    private int _writesInFlight;
    private TaskCompletionSource<bool>? _drained;
    // The last instant an unclear cloud write finished.
    private DateTime _lastUnclearRemoteUtc = DateTime.MinValue;

    /// <summary>Claims a write slot; false when account-data destruction owns the lifecycle.</summary>
    public bool TryBeginWrite()
    {
        lock (_lock)
        {
            if (_deletionInProgress) return false;
            _writesInFlight++;
            return true;
        }
    }

    /// <summary>
    /// Claims a slot for a local-only save the pause leaves open: false while a deletion request is in
    /// flight or its success keeps local saves blocked.
    /// </summary>
    public bool TryBeginLocalSave()
    {
        lock (_lock)
        {
            if (_requestPending) return false;
            _writesInFlight++;
            return true;
        }
    }

    /// <summary>Releases a write slot and records whether the cloud outcome was unclear.</summary>
    public void EndWrite(bool unclearRemote, DateTime nowUtc)
    {
        TaskCompletionSource<bool>? drained = null;
        lock (_lock)
        {
            // Clamped at zero so an extra end call cannot drive the count negative and block drain
            // notifications.
            _writesInFlight = Math.Max(0, _writesInFlight - 1);
            if (unclearRemote) _lastUnclearRemoteUtc = nowUtc;
            if (_writesInFlight == 0)
            {
                drained = _drained;
                _drained = null;
            }
        }
        // Completed outside the lock; waiters continue asynchronously because the source was
        // created with that option.
        drained?.TrySetResult(true);
    }

    /// <summary>Completes when every claimed write has ended; completes at once when none is running.</summary>
    public Task WritesDrained()
    {
        lock (_lock)
        {
            if (_writesInFlight == 0) return Task.CompletedTask;
            // One completion source is shared by all waiters until the next drain.
            _drained ??= new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            return _drained.Task;
        }
    }

    /// <summary>No write is running and the newest unclear cloud outcome is at least this old.</summary>
    public bool IsQuiet(DateTime nowUtc, TimeSpan settle)
    {
        // With no unclear write ever recorded, the minimum time makes the interval very large, so
        // only running writes block quietness.
        lock (_lock) return _writesInFlight == 0 && nowUtc - _lastUnclearRemoteUtc >= settle;
    }

    /// <summary>The write owner generation; bumped by every destructive action.</summary>
    public int Generation { get { lock (_lock) return _generation; } }

    /// <summary>Whether account-data destruction currently owns the ACT path.</summary>
    public bool IsPaused { get { lock (_lock) return _deletionInProgress; } }

    /// <summary>True when the action that started under that account and generation may still commit.</summary>
    public bool MayApply(string? startedUid, int startedGeneration, string? currentUid)
    {
        lock (_lock) return ACTSyncRules.MayApply(startedUid, startedGeneration, currentUid, _generation, _deletionInProgress);
    }

    /// <summary>
    /// Starts account-data destruction: bumps the generation, pauses writes, and blocks local saves
    /// until the outcome is known.
    /// </summary>
    public void BeginDeletion()
    {
        lock (_lock)
        {
            // Bumping the generation makes every action started earlier fail MayApply and ends
            // running sync passes at their next owner check.
            _generation++;
            _deletionInProgress = true;
            _requestPending = true;
        }
    }

    /// <summary>
    /// Records a deletion outcome. Ambiguous and successful outcomes keep account data paused and
    /// uncertain until the account changes; a successful one also keeps local saves blocked. A rejected
    /// or never-sent attempt unblocks local saves and, unless an earlier outcome left the deletion
    /// uncertain, ends the pause and bumps the generation. Returns whether the pause was released.
    /// </summary>
    public bool FinishFailedDeletion(ACTDeletionOutcome outcome)
    {
        lock (_lock)
        {
            if (outcome is ACTDeletionOutcome.Ambiguous or ACTDeletionOutcome.Deleted)
            {
                _outcomeUncertain = true;
                _deletionInProgress = true;
                // Only a successful outcome keeps local saves blocked.
                _requestPending = outcome == ACTDeletionOutcome.Deleted;
                return false;
            }
            _requestPending = false;
            // An earlier ambiguous or successful outcome wins over a later rejection; only an
            // account change clears it.
            if (!_deletionInProgress || _outcomeUncertain) return false;
            _deletionInProgress = false;
            // The generation moves again on release so actions started during the pause cannot
            // commit afterwards.
            _generation++;
            return true;
        }
    }

    /// <summary>
    /// The native account changed without an ACT deletion (sign-out, ordinary failed start), so a
    /// destruction owning the path ends too.
    /// </summary>
    public void AccountChanged()
    {
        lock (_lock)
        {
            _generation++;
            _deletionInProgress = false;
            _outcomeUncertain = false;
            _requestPending = false;
        }
    }
}

/// <summary>
/// A session-row seam that claims a write slot from the gate for every storage call, so nothing is
/// loaded, stored, or marked while account-data destruction owns the path.
/// </summary>
public sealed class ACTGatedSessionRows : IACTSessionRows
{
    private readonly IACTSessionRows _inner;
    private readonly ACTSyncGate _gate;

    public ACTGatedSessionRows(IACTSessionRows inner, ACTSyncGate gate)
    {
        _inner = inner;
        _gate = gate;
    }

    /// <summary>Rows actually stored through this seam.</summary>
    public int StoredCount { get; private set; }

    /// <summary>Differing target pairs since construction, forwarded from the inner seam.</summary>
    public int TargetsRecorded { get; private set; }

    public async Task<List<ACTStoredSession>> LoadAsync()
    {
        // A paused gate yields an empty load, so a sync pass run under it plans nothing to send.
        if (!_gate.TryBeginWrite()) return new List<ACTStoredSession>();
        try { return await _inner.LoadAsync(); }
        finally { _gate.EndWrite(unclearRemote: false, DateTime.UtcNow); }
    }

    public async Task<int> InsertRemoteAsync(IReadOnlyList<ACTSessionRecord> sessions)
    {
        if (!_gate.TryBeginWrite()) return 0;
        try
        {
            var stored = await _inner.InsertRemoteAsync(sessions);
            StoredCount += stored;
            // Summed across inserts, unlike the inner seam, which reports only its last insert.
            TargetsRecorded += _inner.TargetsRecorded;
            return stored;
        }
        finally { _gate.EndWrite(unclearRemote: false, DateTime.UtcNow); }
    }

    public async Task MarkPushedAsync(IReadOnlyCollection<string> keys)
    {
        if (!_gate.TryBeginWrite()) return;
        try { await _inner.MarkPushedAsync(keys); }
        finally { _gate.EndWrite(unclearRemote: false, DateTime.UtcNow); }
    }
}

/// <summary>
/// Runs an action at most once, even under concurrent calls.
/// </summary>
public sealed class ACTOnce
{
    private int _done;

    public void Run(System.Action body)
    {
        // The flag is set atomically before the body runs, so a body that throws still never runs
        // again.
        if (Interlocked.Exchange(ref _done, 1) != 0) return;
        body();
    }
}
