/*
 * Builds launcher cards by merging server mirror sessions with local run records. Each source is
 * first reduced to one entry per run id, ignoring case: the mirror with the highest Revision is
 * kept, and the record with the latest UpdatedAtUtc. Each id in the union then becomes at most one
 * card. Mirror values win field by field, with local values as fallback. Filters drop stale
 * local-only records and settled abandoned runs, and the result is sorted by run id.
 */
using QuadeLia.Models;

namespace QuadeLia.Services.FullTestSession;

/// <summary>
/// UI-shaped card for the Full Run launcher.
/// </summary>
public sealed class FullTestSessionCard
{
    public string RunId { get; init; } = string.Empty;
    public FullTestSessionCardSource Source { get; init; }
    public string Status { get; init; } = string.Empty;

    /// <summary>
    /// Exam family.
    /// </summary>
    public string Exam { get; init; } = string.Empty;
    public string Preset { get; init; } = string.Empty;
    public bool TestRun { get; init; }
    public bool UpdateRequired { get; init; }
    public bool IsAbandoned { get; init; }
    public bool IsSimulatorsOnly { get; init; }

    /// <summary>
    /// Set only from the mirror's LateComponents, so a local-only card is never marked late.
    /// </summary>
    public bool HasLateComponents { get; init; }

    public int ComponentsExpected { get; init; }
    public int ComponentsCompleted { get; init; }
    public int Conflicts { get; init; }
    public int ConflictOverflow { get; init; }
    public bool Visible { get; init; }
    public bool HasUnacknowledgedOps { get; init; }
    public bool HasRejectedOps { get; init; }
    public bool HasLocalUnsentResult { get; init; }
    /// <summary>
    /// Always counted from the local record, even when a mirror exists, unlike ComponentsCompleted,
    /// which prefers the mirror's count.
    /// </summary>
    public int LocalComponentsCompleted { get; init; }
    public FullTestSessionLocalSaveState LocalSaveState { get; init; } = FullTestSessionLocalSaveState.None;
}

/// <summary>Pure mirror/local card projection with no Firestore or XAML dependencies.</summary>
public static class FullTestSessionCardProjection
{
    /// <summary>
    /// Components are sorted by Index before blank codes are dropped, so the codes keep plan order.
    /// A null session gives an empty list.
    /// </summary>
    public static IReadOnlyList<string> StoredPlanCodes(FullTestSessionSessionDoc? session)
        => (session?.Components ?? Array.Empty<FullTestSessionComponentDoc>())
            .OrderBy(component => component.Index)
            .Select(component => component.Code)
            .Where(code => !string.IsNullOrWhiteSpace(code))
            .ToList();

    /// <summary>
    /// Only completed components with a non-blank code are included, in Index order.
    /// </summary>
    public static IReadOnlyList<string> StoredCompletedCodes(FullTestSessionSessionDoc? session)
        => (session?.Components ?? Array.Empty<FullTestSessionComponentDoc>())
            .Where(component => component.IsCompleted && !string.IsNullOrWhiteSpace(component.Code))
            .OrderBy(component => component.Index)
            .Select(component => component.Code)
            .ToList();

    public static IReadOnlyList<FullTestSessionCard> Project(
        IEnumerable<FullTestSessionMirrorSession>? sessions,
        IEnumerable<FullRunRecord>? localRecords,
        bool includeAbandoned = false)
    {
        // Keys are uppercased and compared ignoring case, so "ab12" and "AB12" merge into one
        // entry. The higher Revision wins, and on a tie the first one seen is kept.
        var mirrors = new Dictionary<string, FullTestSessionMirrorSession>(StringComparer.OrdinalIgnoreCase);
        foreach (var session in sessions ?? Enumerable.Empty<FullTestSessionMirrorSession>())
        {
            if (session is null || string.IsNullOrWhiteSpace(session.RunId))
                continue;
            var key = session.RunId.ToUpperInvariant();
            if (!mirrors.TryGetValue(key, out var existing) || session.Revision > existing.Revision)
                mirrors[key] = session;
        }

        // Records are reduced the same way, with the latest UpdatedAtUtc winning and ties keeping
        // the first record seen.
        var records = new Dictionary<string, FullRunRecord>(StringComparer.OrdinalIgnoreCase);
        foreach (var record in localRecords ?? Enumerable.Empty<FullRunRecord>())
        {
            if (record is null || string.IsNullOrWhiteSpace(record.RunId))
                continue;
            var key = record.RunId.ToUpperInvariant();
            if (!records.TryGetValue(key, out var existing) || record.UpdatedAtUtc > existing.UpdatedAtUtc)
                records[key] = record;
        }

        var cards = new List<FullTestSessionCard>();
        // Because the keys were uppercased, each card's RunId is the uppercase form of the id.
        foreach (var runId in mirrors.Keys.Concat(records.Keys).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            mirrors.TryGetValue(runId, out var mirror);
            records.TryGetValue(runId, out var local);
            // A run with a mirror always passes this step. A local-only run is kept only if its
            // record has the current schema version, was not migrated from v1, and is visible, or
            // is abandoned while includeAbandoned is set.
            if (mirror is null
                && (local is null
                    || local.SchemaVersion != FullRunRecord.CurrentSchemaVersion
                    || local.MigratedFromV1
                    || (!local.IsVisible && !(includeAbandoned && local.IsAbandoned))))
                continue;
            var hasRecord = local is not null;
            var status = mirror?.Status ?? local?.Status ?? string.Empty;
            // Abandonment is read from the mirror's status when there is one, and matches only the
            // exact lowercase word.
            var abandoned = string.Equals(status, "abandoned", StringComparison.Ordinal);
            // A rejection counts only if it is still unacknowledged and its reason is not
            // "transient". Transient rejections are left out, so they never show as failed
            // uploads.
            var hasRejected = local?.PendingOps?.Any(op => !op.Acknowledged
                && string.Equals(op.Outcome, "rejected", StringComparison.Ordinal)
                && !string.Equals(op.Reason, "transient", StringComparison.Ordinal)) == true;
            var hasUnacknowledged = local?.HasUnacknowledgedOps ?? false;
            var hasLocalCompleted = local is not null && local.Components.Any(c => c.IsCompleted);
            // An unsent result needs both unacknowledged ops and at least one locally completed
            // component.
            var hasLocalUnsent = hasUnacknowledged && hasLocalCompleted;
            // Keep server abandoned visible while the device still has
            // pending local operations.
            var showAbandoned = !abandoned || includeAbandoned || hasUnacknowledged || hasRejected;
            // A card dropped here must be abandoned, must have includeAbandoned false, and must
            // have neither unacknowledged nor rejected ops. An abandoned card kept only because of
            // pending ops still gets Visible set to false below.
            if (abandoned && !showAbandoned)
                continue;

            // UpdateRequired, Conflicts, ConflictOverflow and late components come only from the
            // mirror. LocalSaveState is None when there is no record; otherwise UploadFailed takes
            // precedence over Pending, which takes precedence over Saved. For example, a record
            // holding one unacknowledged op rejected for "conflict" shows UploadFailed, even
            // though it also has unacknowledged ops.
            cards.Add(new FullTestSessionCard
            {
                RunId = runId,
                Source = mirror is null
                    ? FullTestSessionCardSource.LocalOnly
                    : hasRecord ? FullTestSessionCardSource.Both : FullTestSessionCardSource.MirrorOnly,
                Status = status,
                Exam = mirror?.Exam ?? local?.Exam ?? string.Empty,
                Preset = mirror?.Preset ?? local?.Preset ?? string.Empty,
                TestRun = mirror?.TestRun ?? local?.IsTestRun ?? false,
                UpdateRequired = mirror?.UpdateRequired ?? false,
                IsAbandoned = abandoned,
                IsSimulatorsOnly = string.Equals(mirror?.Preset ?? local?.Preset, "sims", StringComparison.Ordinal),
                HasLateComponents = (mirror?.LateComponents ?? 0) > 0,
                ComponentsExpected = mirror?.ComponentsExpected ?? local?.Components.Count ?? 0,
                ComponentsCompleted = mirror?.ComponentsCompleted ??
                                     (local?.Components.Count(c => c.IsCompleted) ?? 0),
                Conflicts = mirror?.Conflicts ?? 0,
                ConflictOverflow = mirror?.ConflictOverflow ?? 0,
                Visible = !abandoned || includeAbandoned,
                HasUnacknowledgedOps = hasUnacknowledged,
                HasRejectedOps = hasRejected,
                HasLocalUnsentResult = hasLocalUnsent,
                LocalComponentsCompleted = local?.Components.Count(c => c.IsCompleted) ?? 0,
                LocalSaveState = local is null
                    ? FullTestSessionLocalSaveState.None
                    : hasRejected
                        ? FullTestSessionLocalSaveState.UploadFailed
                        : hasUnacknowledged
                            ? FullTestSessionLocalSaveState.Pending
                            : FullTestSessionLocalSaveState.Saved
            });
        }
        // Sorting with ordinal comparison makes the card order the same whatever order the inputs
        // arrive in.
        return cards.OrderBy(c => c.RunId, StringComparer.Ordinal).ToList();
    }
}
