using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace QuadeLia.Models;

/// <summary>
/// The per-account full-run record: the planned components, the active leg, the pending
/// sync ops and the cloud state of one run. RunId/AttemptId/OpId are UPPERCASE UUIDs.
/// </summary>
public sealed class FullRunRecord
{
    public const int CurrentSchemaVersion = 2;

    /// <summary>The only other schema version <see cref="Validate"/> accepts: records converted from v1.</summary>
    public const int MigratedV1SchemaVersion = 1;

    [JsonPropertyName("generation")]
    public long Generation { get; set; }

    /// <summary>FullRunKind value; see <see cref="RunKind"/>.</summary>
    [JsonPropertyName("kind")]
    public int Kind { get; set; }

    /// <summary>The ACT profile snapshot this run started under; null on records converted from v1.</summary>
    [JsonPropertyName("actProfileSnapshot")]
    public FullRunActProfileSnapshot? ActProfileSnapshot { get; set; }

    /// <summary>Whether the run was started Qa-shortened; such a run counts as a test run.</summary>
    [JsonPropertyName("qaShortened")]
    public bool QaShortened { get; set; }

    /// <summary>The component currently being played (null = between legs).</summary>
    [JsonPropertyName("activeLeg")]
    public FullRunActiveLeg? ActiveLeg { get; set; }

    /// <summary>When this run was created (UTC).</summary>
    [JsonPropertyName("createdAt")]
    public DateTime CreatedAtUtc { get; set; }

    /// <summary>Last local mutation (UTC).</summary>
    [JsonPropertyName("updatedAt")]
    public DateTime UpdatedAtUtc { get; set; }

    [JsonPropertyName("cloud")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public FullRunCloudState? Cloud { get; set; }

    [JsonPropertyName("cloudResults")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<FullRunCloudResult>? CloudResults { get; set; }

    [JsonPropertyName("firstSendAuthorized")]
    public bool FirstSendAuthorized { get; set; }

    /// <summary>Remote provenance; its conflicts feed <see cref="LoserAttemptIds"/>.</summary>
    [JsonPropertyName("remote")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public FullRunRemoteProvenance? Remote { get; set; }

     /// <summary>Conflicts reported with a reply; they also feed <see cref="LoserAttemptIds"/>.</summary>
     [JsonPropertyName("replyLosers")]
     [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
     public List<FullRunRemoteConflict>? ReplyLosers { get; set; }

    [JsonExtensionData] public Dictionary<string, JsonElement>? ExtraData { get; set; }

    /// <summary>True for a record converted from v1 (see <see cref="FromV1"/>).</summary>
    [JsonPropertyName("migratedFromV1")]
    public bool MigratedFromV1 { get; set; }

    /// <summary>Per-run marker for the ACT stray-recovery sweep; 0 = never swept.</summary>
    [JsonPropertyName("actStrayRecoveryVersion")]
    public int ActStrayRecoveryVersion { get; set; }

    // ---- Computed ------------------------------------------------------------------

    [JsonIgnore]
    public FullRunKind RunKind => (FullRunKind)Kind;

    [JsonIgnore]
    public bool IsInProgress => string.Equals(Status, "inProgress", StringComparison.Ordinal);

    [JsonIgnore]
    public bool IsCompleted => string.Equals(Status, "completed", StringComparison.Ordinal);

    [JsonIgnore]
    public bool IsAbandoned => string.Equals(Status, "abandoned", StringComparison.Ordinal);

    /// <summary>A record the account "has" for visibility purposes — abandoned runs
    /// are not visible, and neither is a run without any completed component.</summary>
    [JsonIgnore]
    public bool IsVisible => !IsAbandoned && Components.Any(c => c.IsCompleted);

    /// <summary>Only a visible in-progress run can be continued.</summary>
    [JsonIgnore]
    public bool CanContinue => IsInProgress && IsVisible;

    /// <summary>Abandon an in-progress record that has no completed component. Its pending
    /// ops are kept when any op is acknowledged, frozen or in the active batch, or when the
    /// record has cloud state; otherwise they are cleared.</summary>
    public bool AbandonIfEmpty(DateTime nowUtc)
    {
        // Only an in-progress run with no completed component is abandoned; a run with any
        // finished leg is left untouched and false is returned.
        if (!IsInProgress || Components.Any(c => c.IsCompleted)) return false;
        // Evaluated before Abandon, so the abandon op queued there is not yet in PendingOps and
        // cannot itself keep the queue. Any op the cloud may already hold keeps the whole queue,
        // so the abandon still goes out after a start that reached the server.
        var preserveDurableStart = PendingOps.Any(HasFrozenSnapshot) || Cloud != null;
        // Abandon queues an abandon op; when nothing reached any cloud the Clear below drops it
        // together with the start op, leaving an abandoned record with an empty queue.
        Abandon(nowUtc);
        if (!preserveDurableStart)
            PendingOps.Clear(); // never reached any cloud — no authority to preserve
        return true;
    }

    /// <summary>An unacknowledged start/component/abandon op is sendable, unless it was
    /// rejected for a reason other than "transient".</summary>
    public static bool IsSendableOp(FullRunPendingOp op)
    {
        if (op == null || op.Acknowledged) return false;
        if (string.Equals(op.Outcome, "rejected", StringComparison.Ordinal) &&
            !string.Equals(op.Reason, "transient", StringComparison.Ordinal))
            return false;
        // Any other op name is never sendable, even when unacknowledged.
        return string.Equals(op.Op, "start", StringComparison.Ordinal) ||
               string.Equals(op.Op, "component", StringComparison.Ordinal) ||
               string.Equals(op.Op, "abandon", StringComparison.Ordinal);
    }

    /// <summary>Test-flagged if the run or any completed component was Qa-shortened,
    /// or the ACT profile snapshot marks a test run.</summary>
    [JsonIgnore]
    public bool IsTestRun =>
        QaShortened || Components.Any(c => c.IsCompleted && c.QaShortened) ||
        (ActProfileSnapshot?.IsTestRun ?? false);

    /// <summary>Any op still awaiting acknowledgment.</summary>
    [JsonIgnore]
    public bool HasUnacknowledgedOps => PendingOps.Any(op => !op.Acknowledged);

    /// <summary>Component codes in leg order.</summary>
    [JsonIgnore]
    public IReadOnlyList<string> PlanCodes =>
        Components.OrderBy(c => c.Index).Select(c => c.Code).ToList();

    /// <summary>Completed component codes in leg order.</summary>
    [JsonIgnore]
    public IReadOnlyList<string> CompletedCodes =>
        Components.Where(c => c.IsCompleted).OrderBy(c => c.Index).Select(c => c.Code).ToList();

    /// <summary>First incomplete component by index, or Null when every component is done.</summary>
    [JsonIgnore]
    public FullRunRecordComponent? NextComponent =>
        Components.OrderBy(c => c.Index).FirstOrDefault(c => !c.IsCompleted);

    // ---- id generation / normalization -------------------------

    /// <summary>Mint a UUID in the contract's UPPERCASE shape.</summary>
    public static string NewUpperUuid() => Guid.NewGuid().ToString("D").ToUpperInvariant();

    private static readonly Regex UpperUuid = new(
        "^[0-9A-F]{8}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{12}$", RegexOptions.Compiled);

    public static bool IsUpperUuid(string? value) =>
        !string.IsNullOrEmpty(value) && UpperUuid.IsMatch(value!);

    /// <summary>The run-id identity predicate: trimmed case-insensitive ordinal equality,
    /// then equality of the parsed GUIDs.</summary>
    public static bool SameRunId(string? a, string? b)
    {
        // A blank id never matches anything, not even another blank id.
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;
        var x = a!.Trim();
        var y = b!.Trim();
        // The GUID parse after the text check lets differently formatted forms of the same id
        // match, such as braced versus bare.
        if (string.Equals(x, y, StringComparison.OrdinalIgnoreCase)) return true;
        return Guid.TryParse(x, out var gx) && Guid.TryParse(y, out var gy) && gx == gy;
    }

    /// <summary>A different run occupies the slot; a null held record (empty slot) never counts.</summary>
    public static bool IsOtherRun(FullRunRecord? held, string? runId) =>
        held != null && !SameRunId(held.RunId, runId);

    // ---- Construction ------------------------------------------------------------

    /// <summary>Create a new run record with <c>components[]</c> derived from the plan
    /// and one pending start op.</summary>
    public static FullRunRecord Create(
        string ownerUid, long generation, string runId, FullRunKind kind, string presetKey,
        IReadOnlyList<(string Code, string Kind)> components, string snapshot, string lockHash,
        FullRunActProfileSnapshot? actProfileSnapshot, bool qaShortened, DateTime nowUtc)
    {
        // Ownerless runs are refused before anything is built.
        if (string.IsNullOrWhiteSpace(ownerUid))
            throw new ArgumentException("A run needs a signed-in owner (decision D5: no guest runs).",
                nameof(ownerUid));
        if (!IsUpperUuid(runId))
            throw new ArgumentException("The run id must be an UPPERCASE UUID.", nameof(runId));

        var record = new FullRunRecord
        {
            SchemaVersion = CurrentSchemaVersion,
            OwnerUid = ownerUid,
            Generation = generation,
            RunId = runId,
            Exam = string.Equals(presetKey, "oar", StringComparison.OrdinalIgnoreCase) ? "OAR" : "ASTB",
            Preset = presetKey ?? string.Empty,
            Kind = (int)kind,
            Snapshot = snapshot ?? string.Empty,
            LockHash = lockHash ?? string.Empty,
            ActProfileSnapshot = actProfileSnapshot,
            QaShortened = qaShortened,
            Status = "inProgress",
            CreatedAtUtc = nowUtc,
            UpdatedAtUtc = nowUtc
        };

        var index = 0;
        foreach (var (code, componentKind) in components)
        {
            record.Components.Add(new FullRunRecordComponent
            {
                Index = index++,
                Code = (code ?? string.Empty).Trim().ToUpperInvariant(),
                Kind = componentKind ?? string.Empty,
                Status = "pending"
            });
        }

        record.QueuePendingOp(new FullRunPendingOp
        {
            OpId = NewUpperUuid(),
            Op = "start",
            CreatedAtUtc = nowUtc,
            Acknowledged = false
        });

        return record;
    }

    /// <summary>Convert a v1 record: keeps its completed components, flags the run and
    /// every component Qa-shortened and queues no op.</summary>
    public static FullRunRecord FromV1(
        string ownerUid, string sessionId, FullRunKind kind, string presetKey,
        IReadOnlyList<string> planCodes, IEnumerable<string>? completedCodes, DateTime lastUpdatedUtc)
    {
        var record = new FullRunRecord
        {
            SchemaVersion = MigratedV1SchemaVersion,
            MigratedFromV1 = true,
            OwnerUid = ownerUid ?? string.Empty,
            Generation = 0,
            RunId = (sessionId ?? string.Empty).Trim().ToUpperInvariant(),
            Exam = kind == FullRunKind.AcademicOAR ? "OAR" : "ASTB",
            Preset = presetKey ?? string.Empty,
            Kind = (int)kind,
            Snapshot = string.Empty,
            LockHash = string.Empty,
            QaShortened = true,
            Status = "inProgress",
            CreatedAtUtc = lastUpdatedUtc,
            UpdatedAtUtc = lastUpdatedUtc
        };

        // Completed codes are matched case-insensitively against the normalized plan codes; an
        // entry with surrounding whitespace is not trimmed and will not match.
        var completed = new HashSet<string>(completedCodes ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        var index = 0;
        foreach (var code in planCodes ?? Array.Empty<string>())
        {
            var normalized = (code ?? string.Empty).Trim().ToUpperInvariant();
            record.Components.Add(new FullRunRecordComponent
            {
                Index = index++,
                Code = normalized,
                Kind = string.Empty,
                Status = completed.Contains(normalized) ? "completed" : "pending",
                CompletedAtUtc = completed.Contains(normalized) ? lastUpdatedUtc : null,
                QaShortened = true
            });
        }

        // An empty plan stays inProgress, and since it has no completed component it is neither
        // visible nor continuable.
        if (record.Components.Count > 0 && record.Components.All(c => c.IsCompleted)) record.Status = "completed";
        return record;
    }

    // ---- Mutation ----------------------------------------------------------------

    /// <summary>Begin a leg. Reuses the component's stored attemptId if it is valid and no
    /// result is stored under it; otherwise mints a fresh attemptId. Returns a copy of the
    /// resulting activeLeg.</summary>
    public FullRunActiveLeg BeginLeg(int index, DateTime nowUtc)
    {
        if (!IsInProgress) throw new InvalidOperationException($"Run {RunId} is {Status}; no leg can start.");
        var component = Components.FirstOrDefault(c => c.Index == index)
            ?? throw new ArgumentOutOfRangeException(nameof(index), $"No component {index} in run {RunId}.");
        if (component.IsCompleted)
            throw new InvalidOperationException($"Component {component.Code} of run {RunId} is already completed.");

        // A fresh attempt is minted when the stored id is missing or malformed, or when a result
        // already sits under it; reusing that id would let the new play overwrite or merge with
        // the earlier result.
        if (!IsUpperUuid(component.AttemptId) || component.ResultStoredUnderAttempt)
        {
            // A result already stored under the old attempt is remembered as a stray.
            if (component.ResultStoredUnderAttempt && IsUpperUuid(component.AttemptId)) NoteStrayResult(component.AttemptId!);
            // ResultStoredUnderAttempt is reset because no result exists yet under the newly
            // minted id.
            component.AttemptId = NewUpperUuid();
            component.ResultStoredUnderAttempt = false;
        }
        // Every ACT attempt id is added to the known-ACT index before play starts, so a cleanup
        // sweep can never release a raw ACT result written under it, even if the leg is never
        // completed.
        if (component.Code == "ACT") RememberActResult(component.AttemptId!);
        ActiveLeg = new FullRunActiveLeg
        {
            Index = component.Index,
            Code = component.Code,
            AttemptId = component.AttemptId!,
            StartedAtUtc = nowUtc
        };
        // The leg is set before UpdatedAtUtc, and the caller gets an independent copy, so a later
        // RenewAttemptId changing ActiveLeg.AttemptId in place does not alter a leg the caller
        // already holds.
        UpdatedAtUtc = nowUtc;
        // Return a copy so later changes to the held record's leg don't reach the caller.
        return new FullRunActiveLeg
        {
            Index = ActiveLeg.Index,
            Code = ActiveLeg.Code,
            AttemptId = ActiveLeg.AttemptId,
            StartedAtUtc = ActiveLeg.StartedAtUtc
        };
    }

    /// <summary>Mark that a result is stored under the current attempt of a component
    /// that is not yet completed.</summary>
    public void MarkResultStored(int index, DateTime nowUtc)
    {
        var component = Components.First(c => c.Index == index);
        if (!component.IsCompleted)
        {
            component.ResultStoredUnderAttempt = true;
            UpdatedAtUtc = nowUtc;
        }
    }

    /// <summary>Add a persisted, now-unreferenced result id (uppercased, once) to the strays
    /// a later ACT stray-recovery sweep re-protects.</summary>
    public void NoteStrayResult(string? resultId)
    {
        if (string.IsNullOrWhiteSpace(resultId)) return;
        var id = resultId!.Trim().ToUpperInvariant();
        if (!StrayResultIds.Contains(id, StringComparer.Ordinal)) StrayResultIds.Add(id);
    }

    /// <summary>The shared per-id classification index. It may over-protect
    /// an unclassified leftover; it must never release an ACT raw result.</summary>
    private void RememberActResult(string? resultId)
    {
        // The lookup is case-insensitive but the stored form is uppercased, so "abc" and "ABC"
        // produce one entry. The null-forgiving uppercase means a null id is not expected here.
        if (!KnownActResultIds.Contains(resultId, StringComparer.OrdinalIgnoreCase))
            KnownActResultIds.Add(resultId!.ToUpperInvariant());
    }

    public HashSet<string> ProvenActResultIds()
    {
        var ids = new HashSet<string>(KnownActResultIds, StringComparer.OrdinalIgnoreCase);
        // Besides the index, every id still attached to an ACT component counts: its current
        // attempt, earlier unresolved attempts and the last segment of its ResultRef, so
        // "simulators/attentionControl/sessions/X" contributes "X".
        foreach (var act in Components.Where(c => c.Code == "ACT"))
        {
            if (IsUpperUuid(act.AttemptId)) ids.Add(act.AttemptId);
            foreach (var id in act.EarlierUnresolvedActAttemptIds) ids.Add(id);
            if (!string.IsNullOrWhiteSpace(act.ResultRef))
                ids.Add(act.ResultRef!.Split('/').Last());
        }
        return ids;
    }

    public bool ResolveActResult(string attemptId, string resultId)
    {
        // Matches either the current attempt or one of the earlier unresolved ones; comparison is
        // ordinal, so attempt ids must arrive in the stored uppercase form.
        var act = Components.FirstOrDefault(c =>
            c.Code == "ACT" && (c.AttemptId == attemptId || c.EarlierUnresolvedActAttemptIds.Contains(attemptId)));
        if (act == null || string.IsNullOrWhiteSpace(resultId)) return false;
        RememberActResult(resultId);
        // The result id is recorded both as a known ACT result and as a stray, so it stays in the
        // protected set even if the component later moves to another attempt.
        NoteStrayResult(resultId);
        act.EarlierUnresolvedActAttemptIds.Remove(attemptId);
        // Only the current attempt resolves membership and sets the ResultRef; resolving an
        // earlier attempt just drops it from the unresolved list. A completed component keeps its
        // existing ResultRef.
        if (act.AttemptId == attemptId)
        {
            act.ActMembershipUnresolved = false;
            act.ActMembershipResolved = true;
            if (!act.IsCompleted)
            {
                act.ResultRef = "simulators/attentionControl/sessions/" + resultId.Trim().ToUpperInvariant();
                act.ResultStoredUnderAttempt = true;
            }
        }
        return true;
    }

    /// <summary>Replace a component's attemptId; a result already stored under the old
    /// attempt is remembered as a stray.</summary>
    /// <returns>The renewed attemptId.</returns>
    public string RenewAttemptId(int index, DateTime nowUtc)
    {
        var component = Components.First(c => c.Index == index);
        // The old id is kept as a stray only when a result was stored under it; an attempt with
        // nothing stored is simply dropped.
        if (IsUpperUuid(component.AttemptId) && component.ResultStoredUnderAttempt)
            NoteStrayResult(component.AttemptId!);
        component.AttemptId = NewUpperUuid();
        if (component.Code == "ACT") RememberActResult(component.AttemptId);
        component.ResultStoredUnderAttempt = false;
        component.ResultRef = string.Empty;
        // The active leg follows the renewed id, otherwise CompleteComponent would report
        // WrongAttempt for the new attempt.
        if (ActiveLeg != null && ActiveLeg.Index == index) ActiveLeg.AttemptId = component.AttemptId;
        UpdatedAtUtc = nowUtc;
        return component.AttemptId;
    }

    /// <summary>Complete a component under the still-active attempt and queue its
    /// component op. Every non-Applied <see cref="FullRunCompletionOutcome"/> is returned,
    /// never thrown.</summary>
    public FullRunCompletionOutcome CompleteComponent(
        int index, string attemptId, string? resultRef, string? localRowJson, string? wirePayloadJson,
        bool qaShortened, DateTime nowUtc)
    {
        if (!IsInProgress) return FullRunCompletionOutcome.RunNotInProgress;
        var component = Components.FirstOrDefault(c => c.Index == index);
        if (component == null) return FullRunCompletionOutcome.UnknownComponent;
        if (component.IsCompleted) return FullRunCompletionOutcome.AlreadyCompleted;
        // Completion requires the leg for this index to still be active, so a result arriving
        // after ClearActiveLeg or an abandon is turned away instead of applied.
        if (ActiveLeg == null || ActiveLeg.Index != index) return FullRunCompletionOutcome.NoActiveLeg;
        // Both the active leg and the component must carry the caller's attempt id (ordinal); a
        // late result from a renewed or replaced attempt returns WrongAttempt.
        if (!string.Equals(ActiveLeg.AttemptId, attemptId, StringComparison.Ordinal) ||
            !string.Equals(component.AttemptId, attemptId, StringComparison.Ordinal))
            return FullRunCompletionOutcome.WrongAttempt;

        component.Status = "completed";
        component.ResultRef = resultRef ?? string.Empty;
        component.LocalRowJson = localRowJson ?? string.Empty;
        component.WirePayloadJson = wirePayloadJson ?? string.Empty;
        component.CompletedAtUtc = nowUtc;
        component.QaShortened = qaShortened;
        // Cleared because the result now belongs to a completed component, so BeginLeg will not
        // treat it as a stray.
        component.ResultStoredUnderAttempt = false;
        ActiveLeg = null;

        QueuePendingOp(new FullRunPendingOp
        {
            OpId = NewUpperUuid(),
            Op = "component",
            Index = index,
            AttemptId = attemptId,
            CreatedAtUtc = nowUtc,
            Acknowledged = false
        });

        // The run completes only when every component is done; with an empty component list All is
        // true, but Create always reaches here through at least one component.
        if (Components.All(c => c.IsCompleted)) Status = "completed";
        UpdatedAtUtc = nowUtc;
        return FullRunCompletionOutcome.Applied;
    }

    /// <summary>A component the player finished with no scoreable session saved (e.g.
    /// cancelled mid-test). Marks it complete (so a Continue after an app restart resumes
    /// at the NEXT leg, not this one) without materializing a result row and without
    /// queuing a `component` op.</summary>
    public void MarkCompletedWithoutResult(int index, DateTime nowUtc)
    {
        var component = Components.First(c => c.Index == index);
        if (component.IsCompleted) return;
        // An id is minted if missing, so the completed component passes Validate, which requires
        // an UPPERCASE attempt id on completed v2 components.
        if (!IsUpperUuid(component.AttemptId)) component.AttemptId = NewUpperUuid();
        component.Status = "completed";
        component.CompletedAtUtc = nowUtc;
        // Takes the run's flag rather than a per-leg one, since no scored session exists to report
        // it.
        component.QaShortened = QaShortened;
        if (Components.All(c => c.IsCompleted)) Status = "completed";
        UpdatedAtUtc = nowUtc;
    }

    /// <summary>Clear the activeLeg WITHOUT consuming the attempt (idle-timeout flow:
    /// back to the select screen, same record, attemptId preserved so a Continue resumes
    /// the same component).</summary>
    public void ClearActiveLeg(DateTime nowUtc)
    {
        ActiveLeg = null;
        UpdatedAtUtc = nowUtc;
    }

     /// <summary>Abandon an in-progress run and queue an abandon op (records converted
     /// from v1 queue none).</summary>
    public bool Abandon(DateTime nowUtc)
    {
        if (!IsInProgress) return false;
        Status = "abandoned";
        ActiveLeg = null;
        QueuePendingOp(new FullRunPendingOp
        {
            OpId = NewUpperUuid(),
            Op = "abandon",
            CreatedAtUtc = nowUtc,
            Acknowledged = false
        });
        UpdatedAtUtc = nowUtc;
        return true;
    }

    /// <summary>The single queue-append path; records converted from v1 queue nothing.</summary>
    private void QueuePendingOp(FullRunPendingOp op)
    {
        // Converted v1 records never gain ops, so Abandon and CompleteComponent on them change
        // local state only.
        if (MigratedFromV1) return;
        PendingOps.Add(op);
    }

    /// <summary>True once a record converted from v1 has an active leg, an attempt id or a
    /// result ref, or still has a pending component the v1 row already counted as done.</summary>
    public bool HasPlaySinceV1Conversion(IEnumerable<string>? v1CompletedCodes)
    {
        if (!MigratedFromV1) return false;
        // Any attempt id, result ref or active leg can only come from play after conversion, since
        // FromV1 sets none of them.
        if (ActiveLeg != null || Components.Any(c => !string.IsNullOrEmpty(c.AttemptId) ||
                                                     !string.IsNullOrEmpty(c.ResultRef))) return true;
        var rowDone = new HashSet<string>(
            v1CompletedCodes?.Where(c => !string.IsNullOrWhiteSpace(c))
                .Select(c => c.Trim()) ?? Enumerable.Empty<string>(),
            StringComparer.OrdinalIgnoreCase);
        // A component the v1 row marked done but the record shows as pending means the record
        // diverged from that row.
        return Components.Any(c => !c.IsCompleted && rowDone.Contains(c.Code ?? string.Empty));
    }

    /// <summary>The non-empty result refs of the components.</summary>
    public IEnumerable<string> ResultRefs() =>
        Components.Where(c => !string.IsNullOrWhiteSpace(c.ResultRef)).Select(c => c.ResultRef!);

    /// <summary>Distinct UPPERCASE attempt ids of the remote and reply conflicts.</summary>
    [JsonIgnore]
    public IReadOnlyList<string> LoserAttemptIds =>
        (Remote?.Conflicts ?? new List<FullRunRemoteConflict>())
            .Concat(ReplyLosers ?? new List<FullRunRemoteConflict>())
            .Where(conflict => conflict != null && IsUpperUuid(conflict.AttemptId))
            .Select(conflict => conflict.AttemptId).Distinct(StringComparer.Ordinal).ToList();

    /// <summary>Every attempt id, stray and known ACT result id and loser attempt id — the
    /// protected set a cleanup sweep must not delete.</summary>
    public IEnumerable<string> AttemptIds() =>
        Components.Where(c => IsUpperUuid(c.AttemptId)).Select(c => c.AttemptId)
            .Concat(StrayResultIds ?? new List<string>())
            .Concat(KnownActResultIds ?? new List<string>())
            .Concat(LoserAttemptIds);

    // ---- (De)serialization --------------------------------------------------------

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        WriteIndented = false
    };

    public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);

    public static FullRunRecord FromJson(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) throw new FormatException("Empty run record");
        var record = JsonSerializer.Deserialize<FullRunRecord>(json, JsonOptions)
            ?? throw new FormatException("Run record decoded to null");
        record.Validate();
        return record;
    }

    /// <summary>Structural validation on read; also fills in missing lists.</summary>
    public void Validate()
    {
        // Version 1 is accepted only for converted records; any other version, including a newer
        // one, is rejected.
        if (SchemaVersion != CurrentSchemaVersion && SchemaVersion != MigratedV1SchemaVersion)
            throw new FormatException($"Unsupported run record schemaVersion {SchemaVersion}");
        if (string.IsNullOrWhiteSpace(OwnerUid)) throw new FormatException("Run record without an owner");
        if (string.IsNullOrWhiteSpace(RunId)) throw new FormatException("Run record without a run id");
        // Converted v1 records keep their session id as run id, which need not be a UUID, so the
        // shape is checked only for the current version.
        if (SchemaVersion == CurrentSchemaVersion && !IsUpperUuid(RunId))
            throw new FormatException("Run id is not an UPPERCASE UUID");
        if (Status != "inProgress" && Status != "completed" && Status != "abandoned")
            throw new FormatException("Unknown run status " + Status);
        // Lists absent from the JSON arrive as null; they are filled here so the rest of the class
        // can enumerate them without null checks.
        Components ??= new List<FullRunRecordComponent>();
        PendingOps ??= new List<FullRunPendingOp>();
        ExtraData ??= new Dictionary<string, JsonElement>();
        StrayResultIds ??= new List<string>();
        KnownActResultIds ??= new List<string>();
        ReleasedActStrayIds ??= new List<string>();
        if (Remote != null)
        {
            Remote.Conflicts ??= new List<FullRunRemoteConflict>();
            // A remote-provenance record must carry a revision of at least 1.
            if (Remote.Revision < 1) throw new FormatException("A remote-provenance record has no session revision");
        }
        var expectedIndex = 0;
        // Sorting first lets duplicate or skipped indexes fail the 0..n-1 check regardless of
        // stored order; an empty list passes.
        foreach (var component in Components.OrderBy(c => c.Index))
        {
            component.EarlierUnresolvedActAttemptIds ??= new List<string>();
            if (component.Index != expectedIndex++) throw new FormatException("Component indexes are not 0..n-1");
            if (component.Status != "pending" && component.Status != "completed")
                throw new FormatException("Unknown component status " + component.Status);
            // Converted v1 components may be completed without an attempt id, since FromV1 never
            // assigns one.
            if (component.IsCompleted && SchemaVersion == CurrentSchemaVersion && !IsUpperUuid(component.AttemptId))
                throw new FormatException($"Completed component {component.Code} has no attempt id");
        }
    }

    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; set; } = CurrentSchemaVersion;

    [JsonPropertyName("ownerUid")]
    public string OwnerUid { get; set; } = string.Empty;

    [JsonPropertyName("runId")]
    public string RunId { get; set; } = string.Empty;

    [JsonPropertyName("exam")]
    public string Exam { get; set; } = "ASTB";

    [JsonPropertyName("preset")]
    public string Preset { get; set; } = string.Empty;

    [JsonPropertyName("snapshot")]
    public string Snapshot { get; set; } = string.Empty;

    [JsonPropertyName("lockHash")]
    public string LockHash { get; set; } = string.Empty;

    [JsonPropertyName("status")]
    public string Status { get; set; } = "inProgress";

    [JsonPropertyName("components")]
    public List<FullRunRecordComponent> Components { get; set; } = new List<FullRunRecordComponent>();

    [JsonPropertyName("pendingOps")]
    public List<FullRunPendingOp> PendingOps { get; set; } = new List<FullRunPendingOp>();

    [JsonPropertyName("originPlatform")]
    public string OriginPlatform { get; set; } = "Windows";

    [JsonPropertyName("strayResultIds")]
    public List<string> StrayResultIds { get; set; } = new List<string>();

    [JsonPropertyName("knownActResultIds")]
    public List<string> KnownActResultIds { get; set; } = new List<string>();

    [JsonPropertyName("releasedActStrayIds")]
    public List<string> ReleasedActStrayIds { get; set; } = new List<string>();

    /// <summary>An op carries durable authority when it is acknowledged, has frozen
    /// content, or is part of the cloud's active batch.</summary>
    private bool HasFrozenSnapshot(FullRunPendingOp op) =>
        op.Acknowledged || !string.IsNullOrEmpty(op.FrozenJson) ||
        (Cloud?.ActiveBatch?.Ops?.Any(batchOp => batchOp.OpId == op.OpId) ?? false);
}
