using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace QuadeLia.Views.Tests.PBM.ACTSimulator.Engine;

/// <summary>
/// Storage for the records the app writes while signed out (<c>act_sessions</c>). The engine reads and
/// writes through this seam so the reconciliation runs against memory in tests and the shared SQLite
/// database in the app -- the same database-agnostic seam the trainer uses.
/// </summary>
public interface IACTSessionRows
{
    /// <summary>Every stored row, rebuilt side-table targets included, for a reconciliation pass.</summary>
    Task<List<ACTStoredSession>> LoadAsync();

    /// <summary>Stores pulled records. Keys are unique, so a second save of one id stores nothing twice.
    /// A divergence from the targets already stored counts in <see cref="TargetsRecorded"/>.</summary>
    Task<int> InsertRemoteAsync(IReadOnlyList<ACTSessionRecord> sessions);

    /// <summary>Marks cloud-confirmed rows so they are never sent again. Unknown keys are ignored.</summary>
    Task MarkPushedAsync(IReadOnlyCollection<string> keys);

    /// <summary>Target pairs that differed between a pulled record and the stored side table in the last
    /// insert. Each differing upsert counts, so a repeated divergence counts again.</summary>
    int TargetsRecorded { get => 0; }
}

/// <summary>In-memory seam for the engine tests, also usable as a fake store.</summary>
public sealed class ACTMemorySessionRows : IACTSessionRows
{
    private readonly object _lock = new();
    private readonly List<ACTStoredSession> _rows = new();
    private readonly Dictionary<string, ACTPassTargets> _targets =
        new(System.StringComparer.Ordinal);

    /// <summary>The stored rows, in insertion order.</summary>
    public List<ACTStoredSession> Rows { get { lock (_lock) return _rows.ToList(); } }

    /// <summary>The side table, keyed by row key; tests snapshot it around a pull that must not move targets.</summary>
    public Dictionary<string, ACTPassTargets> Targets
    {
        get { lock (_lock) return new Dictionary<string, ACTPassTargets>(_targets, System.StringComparer.Ordinal); }
    }

    /// <summary>Stores a finished local record in signed-out mode, before migration can own it.</summary>
    public void AddLocal(ACTSessionRecord record)
    {
        lock (_lock) _rows.Add(new ACTStoredSession(ACTDataRules.RowKey(record), record, false));
    }

    /// <summary>
    /// The returned task is already complete, so callers never observe a partial load.
    /// </summary>
    public System.Threading.Tasks.Task<List<ACTStoredSession>> LoadAsync()
    {
        // Rows come back oldest first by date taken; callers that batch or pick the latest rely on
        // that order.
        lock (_lock)
            return System.Threading.Tasks.Task.FromResult(_rows
                .OrderBy(row => ACTDataRules.DateTakenUtcMs(row.Record))
                .Select(row => row.Record is null ? row : row with { Record = WithSideTableTargets(row.Record) })
                .ToList());
    }

    /// <summary>
    /// Fills the local target fields from the side table only when the record has neither local
    /// targets nor a valid authored pair, so recorded or authored values always win.
    /// </summary>
    private ACTSessionRecord WithSideTableTargets(ACTSessionRecord record)
    {
        if (record.LocalTargetAccuracyPct is not null || record.LocalTargetReactionCentis is not null)
            return record;
        if (ACTSessionRecord.IsValidTargetPair(record.TargetAccuracyPct, record.TargetReactionCentis))
            return record;

        // The side table is keyed by the canonical identity, falling back to the row key, the same
        // key the insert path writes under.
        var side = ACTSyncRules.Identity(record);
        if (side is null || !_targets.TryGetValue(side, out var recorded)) return record;
        return record with
        {
            LocalTargetAccuracyPct = recorded.AccuracyPct,
            LocalTargetReactionCentis = recorded.AvgReactionCentis,
        };
    }

    /// <summary>Differing upserts recorded by the last insert.</summary>
    public int TargetsRecorded { get; private set; }

    /// <summary>
    /// The side table is upserted for every pulled record, including duplicates that insert no row,
    /// so a repeated pull can still refresh targets.
    /// </summary>
    public Task<int> InsertRemoteAsync(IReadOnlyList<ACTSessionRecord> sessions)
    {
        lock (_lock)
        {
            var inserted = ACTDataRules.FreshSessions(_rows, sessions);
            var differing = 0;
            foreach (var pair in ACTDataRules.TargetSideTable(sessions))
            {
                // A missing entry counts as a divergence too, so the first pull of a record with
                // targets reports one.
                if (!_targets.TryGetValue(pair.Key, out var recorded) || recorded != pair.Value) differing++;
                _targets[pair.Key] = pair.Value;
            }
            TargetsRecorded = differing;
            // New rows are stored as already pushed and with local targets cleared; targets live
            // only in the side table and are merged back on load.
            _rows.AddRange(inserted.Select(record => new ACTStoredSession(
                ACTDataRules.RowKey(record),
                record.Copy() with { LocalTargetAccuracyPct = null, LocalTargetReactionCentis = null },
                true)));
            return Task.FromResult(inserted.Count);
        }
    }

    public Task MarkPushedAsync(IReadOnlyCollection<string> keys)
    {
        lock (_lock)
        {
            // A null key collection marks nothing instead of throwing.
            var wanted = new HashSet<string>(keys ?? System.Array.Empty<string>(), System.StringComparer.Ordinal);
            for (var i = 0; i < _rows.Count; i++)
                if (wanted.Contains(_rows[i].Key)) _rows[i] = _rows[i] with { IsPushed = true };
        }
        return Task.CompletedTask;
    }
}

/// <summary>
/// The testable core of local-to-cloud session reconciliation: one pull, one merge, one push, with the
/// HTTP side behind a callback so ordering, carve-out, batching, and mark-pushed are verifiable against
/// recorded fixtures without a device or network.
/// </summary>
public static class ACTSessionSync
{
    /// <summary>
    /// Order is load -> pull -> insert -> mark already-cloud as pushed -> upload the carve-out in
    /// 200-row batches, marking the keys of each confirmed batch as pushed.
    ///
    /// A batch that is not confirmed leaves its keys unmarked. A <see cref="ACTBatchVerdict.Stop"/> verdict
    /// ends the pass; any other unconfirmed verdict goes on to the next batch. A failed batch never
    /// un-marks a confirmed one.
    ///
    /// Returns whether every batch was confirmed. A failed pull uploads nothing, since mark-pushed could
    /// never follow it and the next sign-in's full pull-then-plan re-derives the carve-out. A true answer
    /// means every batch was sent and acknowledged, not that rows were stored.
    ///
    /// <paramref name="stillOwner"/> is checked at the start and before every step that follows an await
    /// (pull-insert, mark-pushed, each batch), so a destructive action that bumps the owner generation
    /// ends the pass before material that predates it is stored, marked, or uploaded. The current
    /// batch's send always runs to completion.
    /// </summary>
    public static async Task<bool> RunAsync(
        IACTSessionRows rows,
        JsonElement snapshot,
        System.Func<Dictionary<string, object?>, Task<ACTGatewayReply>> push,
        System.Func<bool> stillOwner)
    {
        // Checked before any storage call so a pass started under a stale owner touches nothing.
        if (!stillOwner()) return false;

        var remoteDocuments = ACTDataRules.SnapshotDocuments(snapshot);
        // The local load happens before the pull is inspected, so the upload plan works from rows
        // stored before this pass inserted the remote ones.
        var local = await rows.LoadAsync();
        // No usable snapshot means the cloud state is unknown; returning true here reports nothing
        // unconfirmed, since no batch was attempted.
        if (remoteDocuments is null) return true;

        var remote = ACTDataRules.RemoteSessions(remoteDocuments);
        if (!stillOwner()) return false;
        // Remote rows are inserted before planning so the plan's already-in-cloud keys can be
        // marked against stored rows.
        await rows.InsertRemoteAsync(remote);
        var plan = ACTDataRules.PlanUpload(local, remote);
        if (plan.AlreadyInCloud.Count > 0)
        {
            if (!stillOwner()) return false;
            await rows.MarkPushedAsync(plan.AlreadyInCloud);
        }

        var everyBatchConfirmed = true;
        // Batches of 200 rows each; for example 450 rows to send make three batches of 200, 200
        // and 50.
        foreach (var batch in ACTDataRules.Batches(plan.ToSend, 200))
        {
            if (!stillOwner()) return false;
            var reply = await push(ACTDataRules.PushCategories(batch));
            // The verdict is given the batch size so a reply acknowledging fewer items than were
            // sent is not treated as confirmed.
            var verdict = ACTDataRules.BatchVerdict(reply, batch.Count);
            if (verdict != ACTBatchVerdict.Confirmed)
            {
                everyBatchConfirmed = false;
                if (verdict == ACTBatchVerdict.Stop) break;
                continue;
            }

            // Checked again after the send, because the owner may have changed while the reply was
            // awaited; the confirmed keys then stay unmarked and the next pass re-derives them.
            if (!stillOwner()) return false;
            await rows.MarkPushedAsync(batch.Select(item => item.Key).ToList());
        }
        return everyBatchConfirmed;
    }
}
