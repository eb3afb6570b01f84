using System.Globalization;
using System.Text.Json;
using QuadeLia.Models;

namespace QuadeLia.Services.FullTestSession;

/// <summary>
/// Turns a server session document into a local run record (adopt), folds it into the local
/// record of the same run (merge), and applies accepted component replies to a record. Pure:
/// no store, no HTTP.
/// </summary>
public static class FullRunRemoteHydration
{
    /// <summary>Decides how a delivered session meets the local record of the same run.</summary>
    public static FullRunRemoteHydrationPlan Plan(
        FullTestSessionSessionDoc? session,
        string ownerUid,
        long generation,
        DateTime nowUtc,
        FullRunRecord? local)
    {
        // A null session is refused before any other check, so the disposition is Refused rather
        // than UpdateRequired.
        if (session is null)
            return FullRunRemoteHydrationPlan.Refused("no_session", "no session document");
        // The record is built even when a local one exists. This lets an unreadable session refuse
        // before it is compared with local. The built record is used only in the adopt case.
        if (!TryBuildRecord(session, ownerUid, generation, nowUtc, out var built, out var refusal, out var detail))
        {
            // Only the "update_required" code maps to UpdateRequired. Every other refusal code
            // becomes Refused.
            return refusal == "update_required"
                ? new FullRunRemoteHydrationPlan
                {
                    Disposition = FullRunRemoteHydrationDisposition.UpdateRequired,
                    Refusal = refusal,
                    Detail = detail,
                }
                : FullRunRemoteHydrationPlan.Refused(refusal, detail);
        }
        if (local is null)
            return new FullRunRemoteHydrationPlan { Disposition = FullRunRemoteHydrationDisposition.AdoptStored, Record = built };

        if (!string.Equals(local.OwnerUid, ownerUid, StringComparison.Ordinal) ||
            !FullRunRecord.SameRunId(local.RunId, session.SessionId))
            return FullRunRemoteHydrationPlan.Refused("owner_mismatch", "the local record belongs to another owner or run");

        // The highest revision either provenance has applied. For example, Remote 3 and Cloud 5
        // give 5, so an incoming revision 4 is stale. An equal revision is not stale and falls
        // through.
        var appliedRevision = Math.Max(local.Remote?.Revision ?? 0, local.Cloud?.Revision ?? 0);
        if (appliedRevision > session.Revision)
        {
            return new FullRunRemoteHydrationPlan
            {
                Disposition = FullRunRemoteHydrationDisposition.StaleIncoming,
                Record = local,
                Refusal = "stale_incoming",
                Detail = $"the record already applied revision {appliedRevision}",
            };
        }

        // Nothing the server holds is missing locally: the record stays as it is.
        var hash = SessionHash(session);
        // True when every component the server has completed is also completed locally on the same
        // index. It is also true when the server has none completed.
        var covered = session.Components.Where(c => c.IsCompleted)
            .All(c => local.Components.Any(l => l.Index == c.Index && l.IsCompleted));
        // Unchanged when the stored provenance has the same revision and hash. Without provenance,
        // it is Unchanged when the Cloud revision already matches and every server completion is
        // covered.
        if ((local.Remote is not null && local.Remote.Revision == session.Revision &&
             string.Equals(local.Remote.SessionHash, hash, StringComparison.Ordinal)) ||
            (local.Remote is null && appliedRevision == session.Revision && covered))
            return new FullRunRemoteHydrationPlan { Disposition = FullRunRemoteHydrationDisposition.Unchanged, Record = local };

        // The counts must match, and every local component needs a server component with the same
        // index and code. This runs after the Unchanged check, so an up-to-date record is never
        // refused here.
        if (local.Components.Count != session.Components.Count ||
            local.Components.Any(l => session.Components.All(c => c.Index != l.Index ||
                !string.Equals(c.Code, l.Code, StringComparison.Ordinal))))
            return FullRunRemoteHydrationPlan.Refused("plan_mismatch", "the local record and the session name different components");

        // Merging works on a copy made by a JSON round trip, so `local` is never modified by a
        // merge.
        var merged = FullRunRecord.FromJson(local.ToJson());
        merged.Generation = generation;
        foreach (var remote in session.Components.Where(c => c.IsCompleted))
        {
            var component = merged.Components.First(c => c.Index == remote.Index);
            // A local completion wins: a component already completed here keeps its own attempt.
            if (component.IsCompleted) continue;
            // The server's winner fills the pending leg; a leg in play on that index ends here.
            if (FullRunRecord.IsUpperUuid(component.AttemptId) && component.ResultStoredUnderAttempt)
                merged.NoteStrayResult(component.AttemptId);
            CopyCompleted(remote, component);
            // The active leg is cleared only when it points at the index the server just filled.
            if (merged.ActiveLeg is not null && merged.ActiveLeg.Index == remote.Index)
                merged.ActiveLeg = null;
        }
        // Any status other than "inProgress" is taken as it stands and ends the active leg. An
        // in-progress run whose components are all complete becomes "completed" locally.
        if (!string.Equals(session.Status, "inProgress", StringComparison.Ordinal))
        {
            merged.Status = session.Status;
            merged.ActiveLeg = null;
        }
        else if (merged.Components.All(c => c.IsCompleted))
        {
            merged.Status = "completed";
        }
        merged.Remote = Provenance(session, hash, nowUtc);
        merged.Cloud ??= new FullRunCloudState();
        // Max keeps the Cloud revision from ever moving backward.
        merged.Cloud.Revision = Math.Max(merged.Cloud.Revision, session.Revision);
        merged.Cloud.Status = session.Status;
        merged.UpdatedAtUtc = nowUtc;
        // Unlike in TryBuildRecord, a FormatException from Validate is not caught here and reaches
        // the caller.
        merged.Validate();
        return new FullRunRemoteHydrationPlan { Disposition = FullRunRemoteHydrationDisposition.Merge, Record = merged };
    }

    /// <summary>
    /// Builds the local record a session stands for. Fails with "update_required" when the
    /// session carries values this app does not understand, otherwise with a plain refusal.
    /// </summary>
    public static bool TryBuildRecord(
        FullTestSessionSessionDoc session,
        string ownerUid,
        long generation,
        DateTime nowUtc,
        out FullRunRecord? record,
        out string refusal,
        out string detail)
    {
        // The out values are set first so every return path leaves them defined. The record stays
        // null on any failure.
        record = null;
        refusal = string.Empty;
        detail = string.Empty;
        if (session is null)
            return Fail("no_session", "no session document", out refusal, out detail);
        if (string.IsNullOrWhiteSpace(ownerUid))
            return Fail("sign_in_required", "a cloud run needs a signed-in owner", out refusal, out detail);
        // Any schema version other than 1, lower or higher, asks for an update. The mirror's
        // UpdateRequired flag marks only versions above 1.
        if (session.IsUnsupported || session.SchemaVersion != 1)
            return Fail("update_required", "the session carries a value this app does not understand", out refusal, out detail);
        if (!session.WriterSupported)
            return Fail("foreign_writer", "the session was not written by " + FullTestSessionProtocol.FunctionName, out refusal, out detail);
        if (string.IsNullOrWhiteSpace(session.Snapshot) || string.IsNullOrWhiteSpace(session.LockHash))
            return Fail("no_snapshot", "the session has no plan snapshot", out refusal, out detail);

        // The ACT snapshot is optional and stays null when absent. One that cannot be read asks
        // for an update instead of being dropped.
        FullRunActProfileSnapshot? act = null;
        if (session.HasActProfileSnapshot)
        {
            try
            {
                act = session.ActProfileSnapshot.Deserialize<FullRunActProfileSnapshot>();
            }
            catch (Exception ex) when (ex is JsonException or FormatException or NotSupportedException)
            {
                return Fail("update_required", "the ACT profile snapshot cannot be read", out refusal, out detail);
            }
        }

        var hash = SessionHash(session);
        // Kind is AcademicOAR only for the exact ordinal "OAR"; any other exam gives AcademicASTB.
        // For the creation time, the client time is preferred, then the server time, then nowUtc.
        var built = new FullRunRecord
        {
            SchemaVersion = FullRunRecord.CurrentSchemaVersion,
            OwnerUid = ownerUid,
            Generation = generation,
            RunId = session.SessionId,
            Exam = session.Exam,
            Preset = session.Preset,
            Kind = (int)(string.Equals(session.Exam, "OAR", StringComparison.Ordinal) ? FullRunKind.AcademicOAR : FullRunKind.AcademicASTB),
            Snapshot = session.Snapshot,
            LockHash = session.LockHash,
            ActProfileSnapshot = act,
            QaShortened = session.QaShortened,
            Status = session.Status,
            OriginPlatform = string.IsNullOrEmpty(session.OriginPlatform) ? "Windows" : session.OriginPlatform,
            CreatedAtUtc = TryParseTimestamp(session.CreatedAtClient, out var created) ? created
                : TryParseTimestamp(session.CreatedAt, out created) ? created : nowUtc,
            UpdatedAtUtc = nowUtc,
            Remote = Provenance(session, hash, nowUtc),
            // The start already lives on the server: the record syncs on, under the server's revision.
            Cloud = new FullRunCloudState { Revision = session.Revision, Status = session.Status },
        };
        // Components are added in index order whatever the session order. Each starts pending and
        // is overwritten only when the server has completed it.
        foreach (var remote in session.Components.OrderBy(c => c.Index))
        {
            var component = new FullRunRecordComponent
            {
                Index = remote.Index,
                Code = remote.Code,
                Kind = remote.Kind,
                Status = "pending",
            };
            if (remote.IsCompleted) CopyCompleted(remote, component);
            built.Components.Add(component);
        }
        // Only a FormatException from Validate becomes "update_required". Any other exception
        // propagates.
        try
        {
            built.Validate();
        }
        catch (FormatException ex)
        {
            return Fail("update_required", ex.Message, out refusal, out detail);
        }
        record = built;
        return true;
    }

    /// <summary>
    /// Fills the record's component from an accepted component reply: the server's ref and hash
    /// for the local winner, or, when the local attempt lost, the loser noted and the winner's
    /// row taken from the reply's session.
    /// </summary>
    public static void ApplyComponentReply(
        FullRunRecord record,
        FullTestSessionReply reply,
        FullTestSessionResult result,
        DateTime nowUtc)
    {
        // This does nothing when the record, the result or the result index is missing, or when no
        // component has that index.
        if (record is null || result is null || result.Index is null) return;
        var component = record.Components.FirstOrDefault(c => c.Index == result.Index.Value);
        if (component is null) return;
        // This takes the highest-revision session of this run in the reply. It is null when the
        // reply is null or no session matches.
        var session = reply?.Sessions
            .Where(s => FullRunRecord.SameRunId(s.SessionId, record.RunId))
            .OrderByDescending(s => s.Revision)
            .FirstOrDefault();
        // A conflict outcome, or a rejection for too many conflicts, means the local attempt lost.
        var lost = result.Outcome == "conflict" || (result.IsRejected && result.Reason == "too_many_conflicts");
        if (!lost)
        {
            // An empty ref or hash in the reply leaves the stored value. Late is always reset from
            // the outcome.
            if (!string.IsNullOrEmpty(result.ResultRef)) component.ResultRef = result.ResultRef;
            if (!string.IsNullOrEmpty(result.ResultHash)) component.ResultHash = result.ResultHash;
            component.Late = result.Outcome == "late";
            return;
        }

        record.ReplyLosers ??= new List<FullRunRemoteConflict>();
        // Deduplicated by attempt id, so a repeated reply records a loser only once.
        if (!record.ReplyLosers.Any(l => string.Equals(l.AttemptId, result.AttemptId, StringComparison.Ordinal)))
        {
            // This is built before the winner is copied in below, so platform, completion time and
            // QaShortened still describe the losing attempt.
            record.ReplyLosers.Add(new FullRunRemoteConflict
            {
                Index = result.Index.Value,
                Code = component.Code,
                AttemptId = result.AttemptId,
                WinnerAttemptId = result.WinnerAttemptId,
                Platform = component.CompletedPlatform,
                ResultRef = result.ResultRef,
                ResultHash = result.ResultHash,
                CompletedAtClient = component.CompletedAtUtc is { } at ? FullTestSessionProtocol.FormatTimestamp(at) : string.Empty,
                RecordedAt = FullTestSessionProtocol.FormatTimestamp(nowUtc),
                QaShortened = component.QaShortened,
            });
        }
        // Without a completed winner in the reply's session, the component keeps its local data
        // and only the loss is recorded.
        var winner = session?.Components.FirstOrDefault(c => c.Index == result.Index.Value && c.IsCompleted);
        if (winner is not null)
        {
            CopyCompleted(winner, component);
            // The local row and wire payload belong to the losing attempt.
            component.LocalRowJson = string.Empty;
            component.WirePayloadJson = string.Empty;
        }
        record.UpdatedAtUtc = nowUtc;
    }

    /// <summary>Parses a protocol timestamp (UTC, milliseconds, trailing Z) to a UTC DateTime.</summary>
    public static bool TryParseTimestamp(string? value, out DateTime utc)
    {
        utc = default;
        // The shape check runs first, so the exact-format parse only sees strings already in
        // protocol form.
        if (!FullTestSessionProtocol.IsProtocolTimestamp(value)) return false;
        return DateTime.TryParseExact(
            value,
            "yyyy-MM-dd'T'HH:mm:ss.fff'Z'",
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
            out utc);
    }

    /// <summary>The local time a remote card was last updated: the session's update, completion or creation time.</summary>
    public static DateTime RemoteCardLocalTime(FullTestSessionReadCard? read)
    {
        var session = read?.Session;
        if (session is null) return DateTime.MinValue;
        // These are tried in order of preference, and the first parsable stamp wins. MinValue,
        // which sorts first, stands for no usable time.
        foreach (var stamp in new[] { session.UpdatedAt, session.CompletedAt, session.AbandonedAt, session.CreatedAt })
        {
            if (TryParseTimestamp(stamp, out var utc))
                return utc.ToLocalTime();
        }
        return DateTime.MinValue;
    }

    private static void CopyCompleted(FullTestSessionComponentDoc remote, FullRunRecordComponent component)
    {
        component.Status = "completed";
        component.AttemptId = remote.AttemptId;
        component.ResultRef = remote.ResultRef;
        component.ResultHash = remote.ResultHash;
        component.CompletedPlatform = remote.CompletedPlatform;
        // The client completion time is preferred over the server one. The value is null when
        // neither parses.
        component.CompletedAtUtc = TryParseTimestamp(remote.CompletedAtClient, out var at) ? at
            : TryParseTimestamp(remote.CompletedAt, out at) ? at : null;
        component.Late = remote.Late;
        component.QaShortened = remote.QaShortened;
        // The result now belongs to the server's winner, not to a locally stored attempt.
        component.ResultStoredUnderAttempt = false;
    }

    private static FullRunRemoteProvenance Provenance(FullTestSessionSessionDoc session, string hash, DateTime nowUtc) => new()
    {
        Revision = session.Revision,
        SessionUpdatedAt = session.UpdatedAt,
        SessionHash = hash,
        SessionStatus = session.Status,
        Conflicts = session.Conflicts.Select(c => new FullRunRemoteConflict
        {
            Index = c.Index,
            Code = c.Code,
            AttemptId = c.AttemptId,
            WinnerAttemptId = c.WinnerAttemptId,
            Platform = c.Platform,
            ResultRef = c.ResultRef,
            ResultHash = c.ResultHash,
            CompletedAtClient = c.CompletedAtClient,
            RecordedAt = c.RecordedAt,
            QaShortened = c.QaShortened,
        }).ToList(),
        ComponentsExpected = session.ComponentsExpected,
        ComponentsCompleted = session.ComponentsCompleted,
        ConflictOverflow = session.ConflictOverflow,
        HydratedAtUtc = nowUtc,
    };

    private static string SessionHash(FullTestSessionSessionDoc session)
    {
        try
        {
            // The hash is taken over canonical JSON with null keys dropped, so key order and
            // null-valued keys do not change it. The Unchanged check compares this hash across
            // hydrations.
            return FullRunCanonicalJson.Sha256Hex(FullRunCanonicalJson.Canonicalize(StripNulls(session.Raw)));
        }
        catch (InvalidOperationException)
        {
            // A null inside an array has no canonical form: the raw text stands for it.
            return FullRunCanonicalJson.Sha256Hex(session.Raw.GetRawText());
        }
    }

    // The canonical form has no null; null-valued keys (completedAt of a running session) drop.
    private static string StripNulls(JsonElement element)
    {
        // The element is re-parsed into a mutable node tree because JsonElement cannot be edited.
        var node = System.Text.Json.Nodes.JsonNode.Parse(element.GetRawText());
        Strip(node);
        // A document that is the JSON literal null parses to a null node and is replaced by "{}".
        return node?.ToJsonString() ?? "{}";

        static void Strip(System.Text.Json.Nodes.JsonNode? n)
        {
            if (n is System.Text.Json.Nodes.JsonObject obj)
            {
                // Null keys are collected into a list first, because removing from the object
                // while enumerating it throws.
                foreach (var key in obj.Where(p => p.Value is null).Select(p => p.Key).ToList()) obj.Remove(key);
                foreach (var pair in obj) Strip(pair.Value);
            }
            else if (n is System.Text.Json.Nodes.JsonArray array)
            {
                // Nulls inside arrays are kept. They make canonicalization throw, and the raw-text
                // hash then applies.
                foreach (var item in array) Strip(item);
            }
        }
    }

    private static bool Fail(string code, string text, out string refusal, out string detail)
    {
        refusal = code;
        detail = text;
        return false;
    }
}
