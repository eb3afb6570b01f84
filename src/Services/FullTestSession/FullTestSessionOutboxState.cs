/*
 * Keeps a local full-test run in step with its server-side session through an outbox of pending
 * ops. IsEligible and CanSend decide whether a record may be sent. FreezeFrom orders and prepares
 * its pending ops into a request, BuildBatch stores that request as a batch, and TryBuildRequest
 * rebuilds the exact bytes from the stored batch after checking that the body and the frozen ops
 * agree; TryRebuildBodyForClientInfo rewrites the body when client metadata changes.
 * TryValidateReply checks a server reply op by op against the request and the session documents it
 * returns. ApplyReply writes the results into the record's Cloud state, CloudResults history and
 * PendingOps queue, and performs none of those checks itself.
 */
using QuadeLia.Models;

namespace QuadeLia.Services.FullTestSession;

/// <summary>
/// Within this class, only ApplyReply and TryRequeueOriginalStart assign to the record's fields;
/// the validators return a short error code through an out parameter instead of throwing for the
/// failures they test.
/// </summary>
public static class FullTestSessionOutboxState
{
    /// <summary>
    /// Collects the lock hash of each of the five bundled snapshot types into an ordinal set, so
    /// IsEligible can test membership exactly; if two snapshots share a hash, the set holds it
    /// once.
    /// </summary>
    public static IReadOnlySet<string> BundledProductionLockHashes()
    {
        var hashes = new HashSet<string>(StringComparer.Ordinal);
        foreach (var type in new[] { "all", "anit", "acad", "sims", "oar" })
            hashes.Add(FullRunCanonicalJson.BundledSnapshot(type).LockHash);
        return hashes;
    }

    /// <summary>
    /// Decides whether a record with no cloud history may be sent for the first time. Checks run in
    /// order and return false at the first failure: missing inputs, a non-current or migrated
    /// schema, an owner or generation that differs from the token, any stored cloud result, a cloud
    /// revision above zero, or any acknowledged pending op. The QA, lock-hash and ACT checks below
    /// apply only when allowDebugEmulatorRecords is false.
    /// </summary>
    public static bool IsEligible(FullRunRecord? record, FullTestSessionOwnerToken? token, IReadOnlySet<string> productionLockHashes,
        bool allowDebugEmulatorRecords = false)
    {
        if (record is null || token is null) return false;
        if (record.SchemaVersion != FullRunRecord.CurrentSchemaVersion || record.MigratedFromV1) return false;
        if (!string.Equals(record.OwnerUid, token.OwnerUid, StringComparison.Ordinal) || record.Generation != token.Generation) return false;
        // A record with cloud results or a positive cloud revision fails here; CanSend lets such
        // records through before it ever calls this method.
        if ((record.CloudResults?.Count ?? 0) > 0) return false;
        if ((record.Cloud?.Revision ?? 0) > 0) return false;
        if (record.PendingOps.Any(op => op.Acknowledged)) return false;
        if (!allowDebugEmulatorRecords)
        {
            // A QA-shortened run, or one with any completed component that was QA-shortened, needs
            // FirstSendAuthorized; a shortened component that is not completed does not block on
            // its own.
            if ((record.QaShortened || record.Components.Any(c => c.IsCompleted && c.QaShortened)) && !record.FirstSendAuthorized)
                return false;
            // A null hash set rejects every record instead of throwing, and the record's lock hash
            // must be in the supplied set, normally the one from BundledProductionLockHashes.
            if (productionLockHashes is null || !productionLockHashes.Contains(record.LockHash)) return false;
            // When any component has the code ACT, the record must carry an ACT profile snapshot,
            // and that snapshot must not be marked as a test run.
            if (record.Components.Any(c => string.Equals(c.Code, "ACT", StringComparison.Ordinal))
                && (record.ActProfileSnapshot is null || record.ActProfileSnapshot.IsTestRun))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Uses the same identity checks as IsEligible, then lets a record that already has cloud state
    /// or cloud results through without the first-send rules, which reject exactly those records.
    /// For example, a record with Cloud set at Revision 3 fails IsEligible on the revision check
    /// but passes here.
    /// </summary>
    public static bool CanSend(FullRunRecord? record, FullTestSessionOwnerToken? token, IReadOnlySet<string> productionLockHashes,
        bool allowDebugEmulatorRecords = false)
    {
        if (record is null || token is null) return false;
        if (record.SchemaVersion != FullRunRecord.CurrentSchemaVersion || record.MigratedFromV1) return false;
        if (!string.Equals(record.OwnerUid, token.OwnerUid, StringComparison.Ordinal) || record.Generation != token.Generation) return false;
        // A non-null Cloud is enough, even with Revision 0 and no results. ApplyReply creates
        // Cloud on the first reply, so any record that has been answered once passes here.
        if (record.Cloud is not null || (record.CloudResults?.Count ?? 0) > 0) return true;
        return IsEligible(record, token, productionLockHashes, allowDebugEmulatorRecords);
    }

    /// <summary>
    /// Turns the record's sendable pending ops into prepared ops and builds the first request from
    /// them. An op that is already frozen is reused verbatim; the others are prepared from the
    /// current record. The method returns all nulls when nothing is sendable. On a protocol
    /// exception it returns the ops prepared so far, a null request and the exception message.
    /// </summary>
    public static (IReadOnlyList<FullTestSessionPreparedOp>? Prepared, FullTestSessionRequest? Request, string? Error) FreezeFrom(
        FullRunRecord record, FullTestSessionClientInfo clientInfo)
    {
        // Sorts by kind first (start, component, abandon, then anything else) and by original
        // queue position within a kind. For example, the queue [component#2, start, abandon,
        // component#0] becomes [start, component#2, component#0, abandon], and the two components
        // keep their queued order.
        var ops = record.PendingOps
            .Select((op, position) => (op, position))
            .Where(pair => FullRunRecord.IsSendableOp(pair.op))
            .OrderBy(pair => OpOrder(pair.op.Op))
            .ThenBy(pair => pair.position)
            .Select(pair => pair.op)
            .ToList();
        // With no sendable ops all three values are null, which tells this case apart from a
        // failure, where Error is set.
        if (ops.Count == 0) return (null, null, null);
        var prepared = new List<FullTestSessionPreparedOp>();
        try
        {
            foreach (var op in ops)
            {
                // A non-empty FrozenJson is passed on unchanged with the op's stored identity, so
                // a resend carries the same op bytes as before; an empty AttemptId becomes null.
                if (!string.IsNullOrEmpty(op.FrozenJson))
                {
                    prepared.Add(new FullTestSessionPreparedOp(
                        op.FrozenJson,
                        op.OpId,
                        op.Op,
                        op.Index,
                        string.IsNullOrEmpty(op.AttemptId) ? null : op.AttemptId));
                    continue;
                }

                // An unfrozen op is built from the record as it is now, and a component op with no
                // Index is passed -1. Any kind other than start, component or abandon throws; the
                // catch below turns that into an error result.
                var item = op.Op switch
                {
                    "start" => FullTestSessionProtocol.PrepareStartOp(record, clientInfo.Platform, clientInfo.AppVersion),
                    "component" => FullTestSessionProtocol.PrepareComponentOp(record, op.Index ?? -1, clientInfo.Platform, clientInfo.AppVersion),
                    "abandon" => FullTestSessionProtocol.PrepareAbandonOp(record, clientInfo.Platform, clientInfo.AppVersion),
                    _ => throw new FullTestSessionProtocolException("unsupported_op: " + op.Op),
                };
                prepared.Add(item);
            }
            // Only requests[0] is returned. When BuildBatches splits the ops, Request covers just
            // the first group, while Prepared still lists every op.
            var requests = FullTestSessionProtocol.BuildBatches(prepared, clientInfo);
            return (prepared, requests[0], null);
        }
        catch (FullTestSessionProtocolException ex)
        {
            // Only FullTestSessionProtocolException is caught here. The partial Prepared list
            // holds the ops that were built before the failure.
            return (prepared, null, ex.Message);
        }
    }

    /// <summary>
    /// Converts a request into its persistable batch form with a fresh batch id from NewUpperUuid.
    /// The body is stored as UTF-8 decoded text, null client-info fields become empty strings, and
    /// each request op keeps its exact JSON text. Decoding the body here and encoding it again in
    /// TryBuildRequest yields the same bytes as long as the body is valid UTF-8.
    /// </summary>
    public static FullRunOutboxBatch BuildBatch(FullTestSessionRequest request, DateTime now)
    {
        return new FullRunOutboxBatch
        {
            BatchId = FullRunRecord.NewUpperUuid(),
            CreatedAtUtc = now,
            BodyJson = System.Text.Encoding.UTF8.GetString(request.BodyBytes.Span),
            Platform = request.ClientInfo?.Platform ?? string.Empty,
            AppVersion = request.ClientInfo?.AppVersion ?? string.Empty,
            DeviceId = request.ClientInfo?.DeviceId ?? string.Empty,
            Ops = request.Ops
                .Select(op => new FullRunOutboxBatchOp
                {
                    OpId = op.OpId,
                    Op = op.Op,
                    Index = op.Index,
                    AttemptId = op.AttemptId,
                    Json = op.JsonText,
                })
                .ToList(),
        };
    }

    // Reconstructs the exact server request from persisted batch bytes. The
    // frozen op JSON is deliberately not reserialized. Anything inconsistent
    // fails closed instead of throwing.
    public static bool TryBuildRequest(FullRunOutboxBatch batch, out FullTestSessionRequest? request, out string? error)
    {
        request = null;
        error = null;
        // An empty ops list or a blank body is rejected before any parsing.
        if (batch is null || string.IsNullOrWhiteSpace(batch.BodyJson) || batch.Ops is null || batch.Ops.Count == 0)
        {
            error = "corrupt_batch";
            return false;
        }
        try
        {
            // Every frozen op must parse and carry its own opId, op kind, component identity and
            // session id before the body is examined.
            foreach (var op in batch.Ops)
                if (!TryValidateFrozenOp(op, out error)) return false;
            using var document = System.Text.Json.JsonDocument.Parse(batch.BodyJson);
            var root = document.RootElement;
            // The body must be an object whose ops array has exactly as many elements as the batch
            // has ops, so the positional pairing below cannot run past either list.
            if (root.ValueKind != System.Text.Json.JsonValueKind.Object || !root.TryGetProperty("ops", out var ops)
                || ops.ValueKind != System.Text.Json.JsonValueKind.Array || ops.GetArrayLength() != batch.Ops.Count)
            {
                error = "corrupt_batch_body_ops";
                return false;
            }
            var position = 0;
            foreach (var element in ops.EnumerateArray())
            {
                if (element.ValueKind != System.Text.Json.JsonValueKind.Object)
                {
                    error = "corrupt_batch_body_op";
                    return false;
                }
                // Pairing is by position: body element n is compared with batch op n, so a body
                // holding the same ops in a different order fails.
                var frozen = batch.Ops[position++];
                // The persisted body's op elements are structurally compared
                // against the persisted frozen op JSON.
                var fromBody = System.Text.Json.Nodes.JsonNode.Parse(element.GetRawText());
                var fromFrozen = System.Text.Json.Nodes.JsonNode.Parse(frozen.Json);
                // Both sides are parsed before comparison, so whitespace differences pass while
                // any changed value fails.
                if (!System.Text.Json.Nodes.JsonNode.DeepEquals(fromBody, fromFrozen))
                {
                    error = "corrupt_batch_body_mismatch";
                    return false;
                }
                // The identity check is repeated on the body element itself, so the body's own
                // opId, op, index, attemptId and sessionId are checked directly.
                if (!TryValidateFrozenOpIdentity(element, frozen, out error))
                    return false;
            }
            // When any stored metadata field is non-empty, the body needs a clientInfo object, and
            // each non-empty stored field must equal the string there; empty stored fields are
            // skipped. For example, a stored Platform of "x" with an empty AppVersion passes
            // against clientInfo {"platform":"x","appVersion":"9"}.
            if (!string.IsNullOrEmpty(batch.Platform) || !string.IsNullOrEmpty(batch.AppVersion) || !string.IsNullOrEmpty(batch.DeviceId))
            {
                if (!root.TryGetProperty("clientInfo", out var info) || info.ValueKind != System.Text.Json.JsonValueKind.Object
                    || !MetadataMatches(info, "platform", batch.Platform)
                    || !MetadataMatches(info, "appVersion", batch.AppVersion)
                    || !MetadataMatches(info, "deviceId", batch.DeviceId))
                {
                    error = "corrupt_batch_metadata";
                    return false;
                }
            }
            else if (root.TryGetProperty("clientInfo", out var optionalInfo)
                && optionalInfo.ValueKind != System.Text.Json.JsonValueKind.Object)
            {
                error = "corrupt_batch_metadata";
                return false;
            }
            // Prepared ops are rebuilt from the stored op JSON, not from the body; the loop above
            // has already shown the two to be structurally equal.
            var preparedOps = batch.Ops
                .Select(op => new FullTestSessionPreparedOp(
                    op.Json,
                    op.OpId,
                    op.Op,
                    op.Index,
                    string.IsNullOrEmpty(op.AttemptId) ? null : op.AttemptId))
                .ToList();
            var raw = System.Text.Encoding.UTF8.GetBytes(batch.BodyJson);
            var clientInfo = new FullTestSessionClientInfo
            {
                Platform = batch.Platform,
                AppVersion = batch.AppVersion,
                DeviceId = batch.DeviceId,
            };
            request = new FullTestSessionRequest(preparedOps, clientInfo, raw);
            // Bounds apply to the rebuilt request: the op count must be within
            // 1..MaxOpsPerRequest, and the body length in UTF-8 bytes, not characters, must be at
            // most MaxBodyBytes. A body with multi-byte characters can therefore be short in
            // characters and still fail here.
            if (preparedOps.Count < 1 || preparedOps.Count > FullTestSessionProtocol.MaxOpsPerRequest || raw.Length > FullTestSessionProtocol.MaxBodyBytes)
            {
                error = "corrupt_batch_bounds";
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            // Any exception, such as a JsonException from a malformed body, becomes a false return
            // with the exception message appended to corrupt_batch.
            error = "corrupt_batch: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Rewrites a stored batch's body so its clientInfo matches the given client info, while batch
    /// id, creation time and frozen ops stay the same. rebuilt starts as the original batch, so
    /// every false return, and the no-change success, hands back that same object.
    /// </summary>
    public static bool TryRebuildBodyForClientInfo(
        FullRunOutboxBatch batch,
        FullTestSessionClientInfo clientInfo,
        out FullRunOutboxBatch rebuilt,
        out string? error)
    {
        rebuilt = batch;
        error = null;
        if (batch is null || batch.Ops is null || batch.Ops.Count == 0)
        {
            error = "corrupt_batch";
            return false;
        }
        var platform = clientInfo?.Platform ?? string.Empty;
        var appVersion = clientInfo?.AppVersion ?? string.Empty;
        var deviceId = clientInfo?.DeviceId ?? string.Empty;
        // If all three values already match after null is mapped to empty, nothing is validated or
        // rebuilt, and the original batch is returned as a success.
        if (string.Equals(batch.Platform, platform, StringComparison.Ordinal)
            && string.Equals(batch.AppVersion, appVersion, StringComparison.Ordinal)
            && string.Equals(batch.DeviceId, deviceId, StringComparison.Ordinal))
        {
            return true;
        }
        try
        {
            // The same consistency checks as in TryBuildRequest run before rebuilding, so a batch
            // whose body and frozen ops disagree gets no new body.
            foreach (var op in batch.Ops)
                if (!TryValidateFrozenOp(op, out error)) return false;
            // There is no blank-body check up front here. A null body makes Parse throw and lands
            // in the catch as corrupt_batch.
            using var document = System.Text.Json.JsonDocument.Parse(batch.BodyJson);
            var root = document.RootElement;
            if (root.ValueKind != System.Text.Json.JsonValueKind.Object || !root.TryGetProperty("ops", out var ops)
                || ops.ValueKind != System.Text.Json.JsonValueKind.Array || ops.GetArrayLength() != batch.Ops.Count)
            {
                error = "corrupt_batch_body_ops";
                return false;
            }
            var position = 0;
            foreach (var element in ops.EnumerateArray())
            {
                if (element.ValueKind != System.Text.Json.JsonValueKind.Object)
                {
                    error = "corrupt_batch_body_op";
                    return false;
                }
                var frozen = batch.Ops[position++];
                // The persisted body's op elements are structurally compared
                // against the persisted frozen op JSON.
                var fromBody = System.Text.Json.Nodes.JsonNode.Parse(element.GetRawText());
                var fromFrozen = System.Text.Json.Nodes.JsonNode.Parse(frozen.Json);
                if (!System.Text.Json.Nodes.JsonNode.DeepEquals(fromBody, fromFrozen))
                {
                    error = "corrupt_batch_body_mismatch";
                    return false;
                }
                if (!TryValidateFrozenOpIdentity(element, frozen, out error))
                    return false;
            }
            // The metadata check compares against the old stored values, before they are replaced
            // with the new ones.
            if (!string.IsNullOrEmpty(batch.Platform) || !string.IsNullOrEmpty(batch.AppVersion) || !string.IsNullOrEmpty(batch.DeviceId))
            {
                if (!root.TryGetProperty("clientInfo", out var info) || info.ValueKind != System.Text.Json.JsonValueKind.Object
                    || !MetadataMatches(info, "platform", batch.Platform)
                    || !MetadataMatches(info, "appVersion", batch.AppVersion)
                    || !MetadataMatches(info, "deviceId", batch.DeviceId))
                {
                    error = "corrupt_batch_metadata";
                    return false;
                }
            }
            else if (root.TryGetProperty("clientInfo", out var optionalInfo)
                && optionalInfo.ValueKind != System.Text.Json.JsonValueKind.Object)
            {
                error = "corrupt_batch_metadata";
                return false;
            }
            var preparedOps = batch.Ops
                .Select(op => new FullTestSessionPreparedOp(
                    op.Json,
                    op.OpId,
                    op.Op,
                    op.Index,
                    string.IsNullOrEmpty(op.AttemptId) ? null : op.AttemptId))
                .ToList();
            // The new body comes from BuildRequest over the same prepared ops, built from the
            // frozen JSON, with the new client info.
            var request = FullTestSessionProtocol.BuildRequest(preparedOps, new FullTestSessionClientInfo
            {
                Platform = platform,
                AppVersion = appVersion,
                DeviceId = deviceId,
            });
            // Ops is the same list instance as in the original batch, so the two batches share it.
            rebuilt = new FullRunOutboxBatch
            {
                BatchId = batch.BatchId,
                CreatedAtUtc = batch.CreatedAtUtc,
                BodyJson = System.Text.Encoding.UTF8.GetString(request.BodyBytes.Span),
                Platform = platform,
                AppVersion = appVersion,
                DeviceId = deviceId,
                Ops = batch.Ops,
            };
            return true;
        }
        catch (System.Exception ex)
        {
            error = "corrupt_batch: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Checks a server reply against the request it answers. Results are matched to request ops by
    /// position and op id. Ops of other kinds get only a reason check. Start, component and abandon
    /// results must also fit their op, echo its identity, carry a revision and status where the
    /// session changed, and agree with the newest matching session document in the reply. The first
    /// failure sets a short error code and returns false.
    /// </summary>
    public static bool TryValidateReply(FullTestSessionRequest request, FullTestSessionReply reply, out string? error)
    {
        error = null;
        // serverTime must be a protocol timestamp; fullRunsChangedAt may be JSON null and
        // otherwise must be one too. GetProperty throws when Raw has no fullRunsChangedAt
        // property, and this method does not catch that.
        if (!FullTestSessionProtocol.IsProtocolTimestamp(reply.ServerTime)
            || (reply.Raw.GetProperty("fullRunsChangedAt").ValueKind != System.Text.Json.JsonValueKind.Null
                && !FullTestSessionProtocol.IsProtocolTimestamp(reply.FullRunsChangedAt)))
        {
            error = "reply_timestamp";
            return false;
        }
        // The result count must equal the op count exactly, so a short reply fails instead of
        // being partly validated.
        if (reply.Results.Count != request.Ops.Count)
        {
            error = "result_count_mismatch";
            return false;
        }
        var seen = new HashSet<string>(StringComparer.Ordinal);
        for (var position = 0; position < request.Ops.Count; position++)
        {
            var requested = request.Ops[position];
            var result = reply.Results[position];
            if (!string.Equals(result.OpId, requested.OpId, StringComparison.Ordinal))
            {
                error = "op_id_mismatch";
                return false;
            }
            // Each result id has already matched the request op at its position, so a repeat here
            // can only come from the same op id appearing twice in the request.
            if (!seen.Add(result.OpId)) { error = "duplicate_op_id"; return false; }
            // An outcome outside the protocol's set, or a result flagged as unsupported, fails the
            // whole reply.
            if (!FullTestSessionProtocol.Outcomes.Contains(result.Outcome) || result.IsUnsupported)
            {
                error = "unknown_outcome";
                return false;
            }
            if (!TryReadFrozenOp(requested, out var requestedJson, out error))
                return false;
            // Kinds other than start, component and abandon skip all further checks, except that a
            // rejection must name a known reason.
            if (!IsOutboxOp(requested.Op))
            {
                if (result.IsRejected && (string.IsNullOrWhiteSpace(result.Reason) || !FullTestSessionProtocol.Reasons.Contains(result.Reason!)))
                {
                    error = "unknown_reason";
                    return false;
                }
                continue;
            }
            if (!TryValidateOutcomeForOp(requested, result, out error)) return false;
            if (!TryValidateSuppliedIdentity(requested, requestedJson, result, out error)) return false;
            // A terminal drop is a rejection that still ends the op: an abandon rejected as
            // completed, or a start rejected as abandoned_start.
            var terminalDrop = IsTerminalDropResult(requested, result);
            // Accepted outcomes (applied, duplicate, conflict, late) and too_many_conflicts
            // rejections must report a revision of at least 1 and a known session state.
            if (IsAcceptedOutcome(result.Outcome) || IsConflictOverflow(result))
            {
                if (result.Revision is not >= 1 || string.IsNullOrEmpty(result.Status)
                    || !FullTestSessionProtocol.SessionStates.Contains(result.Status!))
                {
                    error = "missing_revision_status";
                    return false;
                }
            }
            // Terminal drops need the same revision and state as accepted results, but report
            // their own error code.
            if (terminalDrop)
            {
                if (result.Revision is not >= 1 || string.IsNullOrEmpty(result.Status)
                    || !FullTestSessionProtocol.SessionStates.Contains(result.Status!))
                {
                    error = "missing_terminal_revision_status";
                    return false;
                }
            }
            // An applied or duplicate start must carry TestRun; TryValidateRecordedResult later
            // compares that flag with the session document.
            if ((result.Outcome == "applied" || result.Outcome == "duplicate")
                && string.Equals(requested.Op, "start", StringComparison.Ordinal)
                && result.TestRun is null)
            {
                error = "start_test_run_missing";
                return false;
            }
            if (string.Equals(requested.Op, "component", StringComparison.Ordinal)
                && !TryValidateComponentResult(requested, requestedJson, result, out error))
                return false;
            if (result.IsRejected && (string.IsNullOrWhiteSpace(result.Reason) || !FullTestSessionProtocol.Reasons.Contains(result.Reason!)))
            {
                error = "unknown_reason";
                return false;
            }
            if (!TryValidateTouchedSession(requested, requestedJson, result, reply, out error)) return false;
        }
        return true;
    }

    /// <summary>
    /// Merges a reply into the record. It raises the cloud revision, copies status and pause flags,
    /// upserts one history entry per result, and removes the pending ops whose result ends them. It
    /// returns how many pending ops were removed.
    /// </summary>
    public static int ApplyReply(FullRunRecord record, FullRunOutboxBatch batch, FullTestSessionReply reply, DateTime now)
    {
        var acknowledged = 0;
        // Creating Cloud here is what later lets the record through CanSend's cloud-state
        // shortcut.
        record.Cloud ??= new FullRunCloudState();
        record.CloudResults ??= new List<FullRunCloudResult>();
        foreach (var result in reply.Results)
        {
            // Revision only moves forward: with a prior revision of 3 and results at 4 then 2, it
            // ends at 4. Status takes the last non-empty status in result order, and
            // fullRunsChangedAt is copied only when the reply has at least one result.
            if (result.Revision is not null)
                record.Cloud.Revision = Math.Max(record.Cloud.Revision, result.Revision.Value);
            if (!string.IsNullOrEmpty(result.Status)) record.Cloud.Status = result.Status;
            if (!string.IsNullOrEmpty(reply.FullRunsChangedAt))
                record.Cloud.FullRunsChangedAt = reply.FullRunsChangedAt;
        }
        record.Cloud.LastReplyAtUtc = now;
        // The retry backoff resets only on a reply with no paused and no transient results;
        // otherwise RetryAttempt and NextRetryAtUtc are kept.
        if (!reply.AnyPaused && !reply.AnyTransient)
        {
            record.Cloud.RetryAttempt = 0;
            record.Cloud.NextRetryAtUtc = null;
        }
        record.Cloud.BlockedError = null;
        // LastFailure holds at most 300 characters of the pause reason when any result paused and
        // is cleared otherwise, while PausedReason keeps the full text.
        record.Cloud.LastFailure = reply.AnyPaused ? Truncate(reply.PausedReason) : null;
        record.Cloud.Paused = reply.Paused;
        record.Cloud.EntryHidden = reply.EntryHidden;
        record.Cloud.PausedReason = reply.PausedReason;
        foreach (var result in reply.Results)
        {
            // Results are tied back to batch ops by op id, not by position. A result with no
            // matching batch op changes no history and no pending op, though its revision and
            // status were already applied above.
            var op = batch.Ops.FirstOrDefault(item => string.Equals(item.OpId, result.OpId, StringComparison.Ordinal));
            if (op is null) continue;
            // pending may be null; the history entry is written either way.
            var pending = record.PendingOps.FirstOrDefault(item => string.Equals(item.OpId, result.OpId, StringComparison.Ordinal));
            var history = new FullRunCloudResult
            {
                OpId = result.OpId,
                Op = op.Op,
                Outcome = result.Outcome,
                Reason = result.Reason,
                Detail = result.Detail,
                Revision = result.Revision,
                Status = result.Status,
                ResultRef = result.ResultRef,
                ResultHash = result.ResultHash,
                LoserRow = result.LoserRow,
                AttemptId = result.AttemptId,
                Index = result.Index,
                RecordedAtUtc = now,
            };
            // Upsert by op id: an existing entry is overwritten field by field and keeps its
            // original Op, and RecordedAtUtc moves to now.
            var resultItem = record.CloudResults.FirstOrDefault(item => string.Equals(item.OpId, result.OpId, StringComparison.Ordinal));
            if (resultItem is null) record.CloudResults.Add(history);
            else
            {
                resultItem.Outcome = history.Outcome;
                resultItem.Reason = history.Reason;
                resultItem.Detail = history.Detail;
                resultItem.Revision = history.Revision;
                resultItem.Status = history.Status;
                resultItem.ResultRef = history.ResultRef;
                resultItem.ResultHash = history.ResultHash;
                resultItem.LoserRow = history.LoserRow;
                resultItem.AttemptId = history.AttemptId;
                resultItem.Index = history.Index;
                resultItem.RecordedAtUtc = now;
            }
            // For a component or abandon op, the original start is put back at the front of the
            // queue when its stored JSON still checks out; the pending op then has its outcome
            // cleared and stays queued. Otherwise the rejection is recorded on the op with the
            // detail start_bytes_missing, which also happens for a start op rejected this way.
            if (result.IsRejected && result.Reason == "no_session")
            {
                var restored = pending is not null
                    && (string.Equals(pending.Op, "component", StringComparison.Ordinal) || string.Equals(pending.Op, "abandon", StringComparison.Ordinal))
                    && TryRequeueOriginalStart(record, pending, now);
                if (pending is not null)
                {
                    if (restored)
                    {
                        pending.Outcome = string.Empty;
                        pending.Detail = "start_requeued";
                    }
                    else
                    {
                        pending.Outcome = result.Outcome;
                        pending.Reason = result.Reason;
                        pending.Detail = "start_bytes_missing";
                        pending.Revision = result.Revision;
                        pending.ServerStatus = result.Status;
                    }
                }
                // no_session results are never counted as acknowledged and never removed here.
                continue;
            }
            // Same rule as IsTerminalDropResult. Changing one without the other would let
            // validation and application disagree about which rejections end an op.
            var terminalDrop = result.IsRejected
                && ((result.Reason == "completed" && string.Equals(op.Op, "abandon", StringComparison.Ordinal))
                    || (result.Reason == "abandoned_start" && string.Equals(op.Op, "start", StringComparison.Ordinal)));
            // These outcomes end the op: its pending entry is removed and counted. A component
            // reply also hydrates the record's component state from the reply, whether or not a
            // pending entry was found.
            if (result.Outcome == "applied" || result.Outcome == "duplicate" || result.Outcome == "conflict" || result.Outcome == "late" || terminalDrop)
            {
                if (string.Equals(op.Op, "component", StringComparison.Ordinal))
                    FullRunRemoteHydration.ApplyComponentReply(record, reply, result, now);
                if (pending is not null)
                {
                    record.PendingOps.Remove(pending);
                    acknowledged++;
                }
            }
            else
            {
                // Any other result leaves the pending op queued, with the server's outcome,
                // reason, detail, revision and status recorded on it. A too_many_conflicts
                // component still hydrates when the server reports a loser row, without being
                // removed.
                if (string.Equals(op.Op, "component", StringComparison.Ordinal) && IsConflictOverflow(result))
                {
                    if (result.LoserRow == true)
                        FullRunRemoteHydration.ApplyComponentReply(record, reply, result, now);
                }
                if (pending is not null)
                {
                    pending.Outcome = result.Outcome;
                    pending.Reason = result.Reason;
                    pending.Detail = result.Detail;
                    pending.Revision = result.Revision;
                    pending.ServerStatus = result.Status;
                }
            }
        }
        // ActiveBatch is cleared and UpdatedAtUtc set after every reply, whether or not any op was
        // acknowledged.
        record.Cloud.ActiveBatch = null;
        record.UpdatedAtUtc = now;
        return acknowledged;
    }

    /// <summary>
    /// Null or empty input gives null. Longer values keep the first 300 UTF-16 characters, so a
    /// 450-character reason becomes 300.
    /// </summary>
    public static string? Truncate(string? value)
    {
        if (string.IsNullOrEmpty(value)) return null;
        return value.Length <= 300 ? value : value[..300];
    }

    /// <summary>
    /// Sort keys for FreezeFrom; unknown kinds get 3 and sort after abandon.
    /// </summary>
    private static int OpOrder(string op)
    {
        if (string.Equals(op, "start", StringComparison.Ordinal)) return 0;
        if (string.Equals(op, "component", StringComparison.Ordinal)) return 1;
        if (string.Equals(op, "abandon", StringComparison.Ordinal)) return 2;
        return 3;
    }

    private static bool IsOutboxOp(string op)
        => string.Equals(op, "start", StringComparison.Ordinal)
            || string.Equals(op, "component", StringComparison.Ordinal)
            || string.Equals(op, "abandon", StringComparison.Ordinal);

    /// <summary>
    /// conflict and late count as accepted alongside applied and duplicate, so ApplyReply removes
    /// their pending ops.
    /// </summary>
    private static bool IsAcceptedOutcome(string? outcome)
        => outcome == "applied" || outcome == "duplicate" || outcome == "conflict" || outcome == "late";

    /// <summary>
    /// A too_many_conflicts rejection is validated like an accepted result, but in ApplyReply it
    /// does not remove the pending op.
    /// </summary>
    private static bool IsConflictOverflow(FullTestSessionResult result)
        => result.IsRejected && result.Reason == "too_many_conflicts";

    /// <summary>
    /// Mirrors the inline terminalDrop test in ApplyReply.
    /// </summary>
    private static bool IsTerminalDropResult(FullTestSessionPreparedOp op, FullTestSessionResult result)
        => result.IsRejected
            && ((result.Reason == "completed" && string.Equals(op.Op, "abandon", StringComparison.Ordinal))
                || (result.Reason == "abandoned_start" && string.Equals(op.Op, "start", StringComparison.Ordinal)));

    /// <summary>
    /// Parses the request op's JSON and clones the root so it stays usable after the document is
    /// disposed. Only JsonException becomes corrupt_request_op.
    /// </summary>
    private static bool TryReadFrozenOp(FullTestSessionPreparedOp op, out System.Text.Json.JsonElement root, out string? error)
    {
        root = default;
        error = null;
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(op.JsonText);
            root = document.RootElement.Clone();
            return true;
        }
        catch (System.Text.Json.JsonException)
        {
            error = "corrupt_request_op";
            return false;
        }
    }

    /// <summary>
    /// Returns an empty string when the property is missing or not a string, so callers compare
    /// against empty rather than null.
    /// </summary>
    private static string OpString(System.Text.Json.JsonElement root, string name)
        => root.TryGetProperty(name, out var value) && value.ValueKind == System.Text.Json.JsonValueKind.String
            ? value.GetString() ?? string.Empty
            : string.Empty;

    /// <summary>
    /// Returns null when the property is missing, not a number, or not an Int32, for example 2.5 or
    /// 3000000000.
    /// </summary>
    private static int? OpInt(System.Text.Json.JsonElement root, string name)
        => root.TryGetProperty(name, out var value)
            && value.ValueKind == System.Text.Json.JsonValueKind.Number
            && value.TryGetInt32(out var number) ? number : null;

    /// <summary>
    /// Limits which outcomes an op kind may receive: conflict and late are only for components.
    /// Outcomes not listed, such as rejected, pass here and are checked elsewhere.
    /// </summary>
    private static bool TryValidateOutcomeForOp(FullTestSessionPreparedOp op, FullTestSessionResult result, out string? error)
    {
        error = null;
        var isStart = string.Equals(op.Op, "start", StringComparison.Ordinal);
        var isComponent = string.Equals(op.Op, "component", StringComparison.Ordinal);
        var isAbandon = string.Equals(op.Op, "abandon", StringComparison.Ordinal);
        switch (result.Outcome)
        {
            case "applied":
            case "duplicate":
                if (!isStart && !isComponent && !isAbandon) { error = "outcome_for_op"; return false; }
                break;
            case "conflict":
            case "late":
                if (!isComponent) { error = "outcome_for_op"; return false; }
                break;
        }
        return true;
    }

    /// <summary>
    /// For components only, any index or attempt id the server echoes must match the op; fields the
    /// server leaves out are not checked here.
    /// </summary>
    private static bool TryValidateSuppliedIdentity(FullTestSessionPreparedOp op, System.Text.Json.JsonElement opJson, FullTestSessionResult result, out string? error)
    {
        error = null;
        if (!string.Equals(op.Op, "component", StringComparison.Ordinal)) return true;
        // The op JSON's index takes precedence over the stored Index, and a non-empty attemptId in
        // the JSON takes precedence over the stored AttemptId.
        var index = OpInt(opJson, "index") ?? op.Index;
        var attempt = OpString(opJson, "attemptId");
        if (result.Index is not null && result.Index != index)
        {
            error = "component_index_identity";
            return false;
        }
        if (!string.IsNullOrEmpty(result.AttemptId)
            && !string.Equals(result.AttemptId, attempt.Length > 0 ? attempt : op.AttemptId, StringComparison.Ordinal))
        {
            error = "component_attempt_identity";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Applies only to accepted outcomes and to too_many_conflicts or attempt_reused rejections;
    /// other results return true at once. For the rest, the op JSON must hold a known code, session
    /// and attempt ids that pass IsUpperUuid, and an integer index. An attempt_reused rejection
    /// needs nothing more. Otherwise the result must echo the identity, match the payload hash and
    /// point at the expected result document.
    /// </summary>
    private static bool TryValidateComponentResult(FullTestSessionPreparedOp op, System.Text.Json.JsonElement opJson, FullTestSessionResult result, out string? error)
    {
        error = null;
        var conflict = result.Outcome == "conflict";
        var overflow = IsConflictOverflow(result);
        if (!IsAcceptedOutcome(result.Outcome) && !overflow && result.Reason != "attempt_reused")
            return true;
        var code = OpString(opJson, "code");
        var session = OpString(opJson, "sessionId");
        var attempt = OpString(opJson, "attemptId");
        var index = OpInt(opJson, "index");
        if (!FullTestSessionProtocol.IsKnownCode(code) || !FullTestSessionProtocol.IsUpperUuid(session) || !FullTestSessionProtocol.IsUpperUuid(attempt) || index is null)
        {
            error = "corrupt_component_op";
            return false;
        }
        if (result.Reason == "attempt_reused") return true;
        // Unlike TryValidateSuppliedIdentity, a missing index or attempt id in the result counts
        // as a mismatch here.
        if (result.Index != index || !string.Equals(result.AttemptId, attempt, StringComparison.Ordinal))
        {
            error = "component_identity";
            return false;
        }
        // The expected hash is recomputed from this op's own result.data, so ResultHash must equal
        // the hash of exactly what was sent.
        if (!TryExpectedPayloadHash(opJson, out var expectedHash, out error)) return false;
        if (!string.Equals(result.ResultHash, expectedHash, StringComparison.Ordinal))
        {
            error = "component_result_hash";
            return false;
        }
        // Losing results (conflict or overflow) must point at the loser document, and the others
        // at the winner document.
        var expectedRef = conflict || overflow ? LoserResultRef(code!, session!, attempt!) : WinnerResultRef(code!, session!, attempt!);
        if (string.IsNullOrEmpty(result.ResultRef) || !string.Equals(result.ResultRef, expectedRef, StringComparison.Ordinal))
        {
            error = "component_result_ref";
            return false;
        }
        // A conflict must name a winner attempt that passes IsUpperUuid and is not this op's own
        // attempt.
        if (conflict && (!FullTestSessionProtocol.IsUpperUuid(result.WinnerAttemptId) || string.Equals(result.WinnerAttemptId, attempt, StringComparison.Ordinal)))
        {
            error = "conflict_winner";
            return false;
        }
        if ((conflict || overflow) && result.LoserRow is null)
        {
            error = "loser_row_missing";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Winner result path. Academic codes combine the session id and the test type, so session S
    /// with type T gives academicTests/S_T; other codes give category/attemptId.
    /// </summary>
    private static string WinnerResultRef(string code, string sessionId, string attemptId)
        => FullTestSessionProtocol.AcademicCodes.Contains(code)
            ? "academicTests/" + sessionId + "_" + FullTestSessionProtocol.TestTypeForCode(code)
            : FullTestSessionProtocol.CategoryForCode(code) + "/" + attemptId;

    /// <summary>
    /// The loser path differs from the winner path only for academic codes, where the attempt id
    /// replaces the session id, as in academicTests/A_T. The ledger check requires attempt ids to
    /// differ from the session id, so the two paths never coincide.
    /// </summary>
    private static string LoserResultRef(string code, string sessionId, string attemptId)
        => FullTestSessionProtocol.AcademicCodes.Contains(code)
            ? "academicTests/" + attemptId + "_" + FullTestSessionProtocol.TestTypeForCode(code)
            : FullTestSessionProtocol.CategoryForCode(code) + "/" + attemptId;

    /// <summary>
    /// Requires result.data to be an object and hashes its canonical form as SHA-256 hex. Any error
    /// from canonicalizing or hashing becomes component_payload_hash with the message.
    /// </summary>
    private static bool TryExpectedPayloadHash(System.Text.Json.JsonElement opJson, out string? hash, out string? error)
    {
        hash = null;
        error = null;
        if (!opJson.TryGetProperty("result", out var result)
            || result.ValueKind != System.Text.Json.JsonValueKind.Object
            || !result.TryGetProperty("data", out var data)
            || data.ValueKind != System.Text.Json.JsonValueKind.Object)
        {
            error = "component_payload_missing";
            return false;
        }
        try
        {
            hash = FullRunCanonicalJson.Sha256Hex(FullRunCanonicalJson.Canonicalize(data));
            return true;
        }
        catch (System.Exception ex)
        {
            error = "component_payload_hash: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Checks that the reply's session document reflects this op. It skips no_session rejections,
    /// results that neither accept the op nor report a revision, and kinds other than start,
    /// component and abandon. Otherwise it takes the highest-revision document for the op's
    /// sessionId and runs, in turn, the ledger, recorded-result, revision, lock-hash, component and
    /// state checks.
    /// </summary>
    private static bool TryValidateTouchedSession(FullTestSessionPreparedOp op, System.Text.Json.JsonElement opJson, FullTestSessionResult result, FullTestSessionReply reply, out string? error)
    {
        error = null;
        if (result.IsRejected && result.Reason == "no_session")
            return true;
        // A plain rejection with no revision returns true here, while a rejection that carries a
        // revision is still checked.
        if (!IsAcceptedOutcome(result.Outcome) && !IsConflictOverflow(result) && result.Revision is null && !IsTerminalDropResult(op, result))
            return true;
        if (!string.Equals(op.Op, "start", StringComparison.Ordinal)
            && !string.Equals(op.Op, "component", StringComparison.Ordinal)
            && !string.Equals(op.Op, "abandon", StringComparison.Ordinal))
            return true;
        var sessionId = OpString(opJson, "sessionId");
        // The newest session doc for this session in the reply must be
        // writer-supported and is validated below.
        var session = reply.Sessions
            .Where(s => string.Equals(s.SessionId, sessionId, StringComparison.Ordinal))
            .OrderByDescending(s => s.Revision)
            .FirstOrDefault();
        // OrderByDescending keeps reply order among ties, so the first document with the highest
        // revision is used. A missing, unsupported or not writer-supported document fails.
        if (session is null || session.IsUnsupported || !session.WriterSupported)
        {
            error = "touched_session_missing";
            return false;
        }
        // The whole ledger is validated before the document is used to judge this result. That
        // also guarantees each component sits at the list position equal to its Index, which
        // TryValidateConflictLedger relies on.
        if (!TryValidateSessionLedger(session, out error)) return false;
        if (!TryValidateRecordedResult(op, result, session, out error)) return false;
        // The document must be at least as new as the revision in the result; a result at revision
        // 5 against a document at revision 4 fails.
        if (result.Revision is { } returnedRevision && session.Revision < returnedRevision)
        {
            error = "touched_session_revision";
            return false;
        }
        // A start the server took must have produced a session locked to the same hash the op
        // sent.
        if (string.Equals(op.Op, "start", StringComparison.Ordinal)
            && (result.Outcome == "applied" || result.Outcome == "duplicate"))
        {
            var lockHash = OpString(opJson, "lockHash");
            if (!string.Equals(session.LockHash, lockHash, StringComparison.Ordinal))
            {
                error = "touched_session_lock";
                return false;
            }
        }
        if (string.Equals(op.Op, "component", StringComparison.Ordinal) && (IsAcceptedOutcome(result.Outcome) || IsConflictOverflow(result))
            && !TryValidateSessionComponent(opJson, result, session, out error))
            return false;
        if (!TryValidateResultState(op, result, session, out error)) return false;
        return true;
    }

    /// <summary>
    /// Finds the server component by the result's index, falling back to the op JSON, and takes the
    /// attempt id the same way. The component must be completed, carry the op's code, and have an
    /// attempt, ref and hash. A lost race needs the server's winner to be another attempt and then
    /// checks the matching ledger. Otherwise the server component must be this attempt with the
    /// same ref and hash, and a late outcome also needs its Late flag.
    /// </summary>
    private static bool TryValidateSessionComponent(System.Text.Json.JsonElement opJson, FullTestSessionResult result, FullTestSessionSessionDoc session, out string? error)
    {
        error = null;
        var code = OpString(opJson, "code");
        var index = result.Index ?? OpInt(opJson, "index");
        var attempt = string.IsNullOrEmpty(result.AttemptId) ? OpString(opJson, "attemptId") : result.AttemptId;
        var serverComponent = index is not null ? session.Components.FirstOrDefault(c => c.Index == index.Value) : null;
        if (serverComponent is null || !serverComponent.IsCompleted || !string.Equals(serverComponent.Code, code, StringComparison.Ordinal) || string.IsNullOrEmpty(serverComponent.AttemptId) || string.IsNullOrEmpty(serverComponent.ResultRef) || string.IsNullOrEmpty(serverComponent.ResultHash))
        {
            error = "touched_session_component";
            return false;
        }
        if (result.Outcome == "conflict" || IsConflictOverflow(result))
        {
            if (string.Equals(serverComponent.AttemptId, attempt, StringComparison.Ordinal))
            {
                error = "touched_session_winner";
                return false;
            }
            return result.Outcome == "conflict"
                ? TryValidateConflictLedger(session, result, code!, index!.Value, attempt!, out error)
                : TryValidateOverflowLedger(session, result, result.OpId, index!.Value, attempt!, out error);
        }
        if (!string.Equals(serverComponent.AttemptId, attempt, StringComparison.Ordinal))
        {
            error = "touched_session_component";
            return false;
        }
        if (!string.Equals(serverComponent.ResultRef, result.ResultRef, StringComparison.Ordinal)
            || !string.Equals(serverComponent.ResultHash, result.ResultHash, StringComparison.Ordinal))
        {
            error = "touched_session_component_result";
            return false;
        }
        if (result.Outcome == "late" && !serverComponent.Late)
        {
            error = "touched_session_late";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Finds the conflict entry for this index and attempt. Its code, winner, ref and hash must
    /// match the result, and its winner must be the attempt held by Components[index], which sits
    /// at that position once the ledger has been validated.
    /// </summary>
    private static bool TryValidateConflictLedger(FullTestSessionSessionDoc session, FullTestSessionResult result, string code, int index, string attemptId, out string? error)
    {
        error = null;
        var ledger = session.Conflicts.FirstOrDefault(c => c.Index == index && string.Equals(c.AttemptId, attemptId, StringComparison.Ordinal));
        if (ledger is null || !string.Equals(ledger.Code, code, StringComparison.Ordinal)
            || !string.Equals(ledger.WinnerAttemptId, result.WinnerAttemptId, StringComparison.Ordinal)
            || !string.Equals(ledger.WinnerAttemptId, session.Components[index].AttemptId, StringComparison.Ordinal)
            || !string.Equals(ledger.ResultRef, result.ResultRef, StringComparison.Ordinal)
            || !string.Equals(ledger.ResultHash, result.ResultHash, StringComparison.Ordinal))
        {
            error = "touched_session_conflict";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Looks for the applied-ops entry of a too_many_conflicts rejection. The entry under this op
    /// id is used if present; only when no loser row is reported is any overflow entry for the same
    /// index and attempt accepted instead. Finding none fails only when a loser row was reported. A
    /// found entry must match op, outcome, reason, index, attempt, ref and hash.
    /// </summary>
    private static bool TryValidateOverflowLedger(FullTestSessionSessionDoc session, FullTestSessionResult result, string opId, int index, string attemptId, out string? error)
    {
        error = null;
        if (session.AppliedOps.ValueKind != System.Text.Json.JsonValueKind.Object)
        {
            error = "touched_session_overflow";
            return false;
        }
        System.Text.Json.JsonElement? ledger = null;
        // An entry under this op id is used even if it describes something else; the field checks
        // below then fail.
        if (session.AppliedOps.TryGetProperty(opId, out var exact))
        {
            ledger = exact;
        }
        else if (result.LoserRow != true)
        {
            foreach (var item in session.AppliedOps.EnumerateObject())
            {
                var value = item.Value;
                if (value.ValueKind == System.Text.Json.JsonValueKind.Object
                    && string.Equals(OpString(value, "op"), "component", StringComparison.Ordinal)
                    && string.Equals(OpString(value, "outcome"), "rejected", StringComparison.Ordinal)
                    && string.Equals(OpString(value, "reason"), "too_many_conflicts", StringComparison.Ordinal)
                    && OpInt(value, "index") == index
                    && string.Equals(OpString(value, "attemptId"), attemptId, StringComparison.Ordinal))
                {
                    ledger = value;
                    break;
                }
            }
        }
        if (ledger is null)
        {
            if (result.LoserRow == true)
            {
                error = "touched_session_overflow";
                return false;
            }
            return true;
        }
        var entry = ledger.Value;
        if (!(entry.ValueKind == System.Text.Json.JsonValueKind.Object
            && string.Equals(OpString(entry, "op"), "component", StringComparison.Ordinal)
            && string.Equals(OpString(entry, "outcome"), "rejected", StringComparison.Ordinal)
            && string.Equals(OpString(entry, "reason"), "too_many_conflicts", StringComparison.Ordinal)
            && OpInt(entry, "index") == index
            && string.Equals(OpString(entry, "attemptId"), attemptId, StringComparison.Ordinal)
            && string.Equals(OpString(entry, "resultRef"), result.ResultRef, StringComparison.Ordinal)
            && string.Equals(OpString(entry, "resultHash"), result.ResultHash, StringComparison.Ordinal)))
        {
            error = "touched_session_overflow";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Checks the session document for internal consistency without reference to the op: header
    /// fields, components, conflicts and the applied-ops ledger. error is preset so every early
    /// false return reports touched_session_ledger, and it is cleared only on success. The attempts
    /// set is shared, so no attempt id may repeat among completed components, conflict entries and
    /// too_many_conflicts ledger entries.
    /// </summary>
    private static bool TryValidateSessionLedger(FullTestSessionSessionDoc session, out string? error)
    {
        error = "touched_session_ledger";
        var raw = session.Raw;
        // completedAt must be a timestamp when the status is completed and an explicit JSON null
        // otherwise, and abandonedAt follows the same rule. ComponentsExpected must be 1 to 12,
        // ComponentsCompleted must equal the number of completed components, and at most 64
        // conflicts are allowed.
        if (session.SchemaVersion != 1
            || !FullTestSessionProtocol.Platforms.Contains(session.OriginPlatform)
            || !FullTestSessionProtocol.Platforms.Contains(session.LastPlatform)
            || !HasType(raw, "originAppVersion", System.Text.Json.JsonValueKind.String)
            || !HasBool(raw, "qaShortened")
            || !raw.TryGetProperty("actProfileSnapshot", out var act)
            || (act.ValueKind != System.Text.Json.JsonValueKind.Null && act.ValueKind != System.Text.Json.JsonValueKind.Object)
            || !Timestamp(raw, "createdAtClient") || !Timestamp(raw, "createdAt") || !Timestamp(raw, "updatedAt")
            || !TerminalTimestamp(raw, "completedAt", session.Status == "completed")
            || !TerminalTimestamp(raw, "abandonedAt", session.Status == "abandoned")
            || session.ComponentsExpected < 1 || session.ComponentsExpected > 12
            || session.ComponentsCompleted != session.Components.Count(c => c.IsCompleted)
            || session.Revision < 1 || session.Conflicts.Count > 64)
            return false;
        var attempts = new HashSet<string>(StringComparer.Ordinal);
        for (var indexValue = 0; indexValue < session.Components.Count; indexValue++)
        {
            var c = session.Components[indexValue];
            // Components must be listed in index order with no gaps; the element at position 2
            // must have Index 2.
            if (c.Index != indexValue) return false;
            if (!c.IsCompleted) continue;
            // Each completed component needs an attempt id that passes IsUpperUuid, differs from
            // the session id and is not yet used, a 64-character lowercase hex hash, and a result
            // ref equal to the winner path.
            if (!FullTestSessionProtocol.IsUpperUuid(c.AttemptId) || c.AttemptId == session.SessionId || !attempts.Add(c.AttemptId!)
                || !Hash(c.ResultHash) || c.ResultRef != WinnerResultRef(c.Code!, session.SessionId, c.AttemptId!)
                || !FullTestSessionProtocol.Platforms.Contains(c.CompletedPlatform)
                || !Timestamp(c.Raw, "completedAtClient") || !Timestamp(c.Raw, "completedAt")
                || !HasBool(c.Raw, "late") || !HasBool(c.Raw, "qaShortened"))
                return false;
        }
        foreach (var c in session.Conflicts)
        {
            // Each conflict must point, within range, at a completed component with the same code
            // and name that component's attempt as the winner. Its own attempt is the loser, so
            // its ref must be the loser path.
            if (c.Index < 0 || c.Index >= session.Components.Count)
                return false;
            var winner = session.Components[c.Index];
            if (!winner.IsCompleted || c.Code != winner.Code
                || c.Kind != "lostRace" || c.WinnerAttemptId != winner.AttemptId
                || !FullTestSessionProtocol.IsUpperUuid(c.AttemptId) || c.AttemptId == session.SessionId || !attempts.Add(c.AttemptId!)
                || !Hash(c.ResultHash) || c.ResultRef != LoserResultRef(c.Code!, session.SessionId, c.AttemptId!)
                || !FullTestSessionProtocol.Platforms.Contains(c.Platform)
                || !Timestamp(c.Raw, "completedAtClient") || !Timestamp(c.Raw, "recordedAt")
                || !HasBool(c.Raw, "qaShortened")) return false;
        }
        var opIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in session.AppliedOps.EnumerateObject())
        {
            var ledger = item.Value;
            // Applied-op keys must pass IsUpperUuid, be unique and number at most 128. Each entry
            // must be an object with an "at" timestamp and an integer revision between 1 and the
            // document's revision, so revision 6 in a document at revision 5 fails.
            if (!FullTestSessionProtocol.IsUpperUuid(item.Name) || !opIds.Add(item.Name) || opIds.Count > 128
                || ledger.ValueKind != System.Text.Json.JsonValueKind.Object || !Timestamp(ledger, "at")
                || OpInt(ledger, "revision") is not int revision || revision < 1 || revision > session.Revision)
                return false;
            // Optional fields must have the right JSON type when present: strings for these five,
            // a boolean for mergedIntoTelemetry, and an Int32 for index.
            foreach (var name in new[] { "reason", "attemptId", "resultRef", "resultHash", "winnerAttemptId" })
                if (ledger.TryGetProperty(name, out var optional) && optional.ValueKind != System.Text.Json.JsonValueKind.String)
                    return false;
            if (ledger.TryGetProperty("mergedIntoTelemetry", out _)
                && !HasBool(ledger, "mergedIntoTelemetry")) return false;
            if (ledger.TryGetProperty("index", out _) && OpInt(ledger, "index") is null) return false;
            var op = OpString(ledger, "op");
            var outcome = OpString(ledger, "outcome");
            // A start entry must be applied at revision 1, and an abandon entry must be applied in
            // a session whose status is abandoned.
            if (op == "start")
            {
                if (outcome != "applied" || revision != 1)
                    return false;
                continue;
            }
            if (op == "abandon")
            {
                if (outcome != "applied" || session.Status != "abandoned")
                    return false;
                continue;
            }
            // Every other entry must be a component entry whose index names an existing completed
            // component.
            if (op != "component" || OpInt(ledger, "index") is not int index || index < 0 || index >= session.Components.Count)
                return false;
            var c = session.Components[index];
            var attempt = OpString(ledger, "attemptId");
            if (!c.IsCompleted || !FullTestSessionProtocol.IsUpperUuid(attempt) || attempt == session.SessionId
                || !Hash(OpString(ledger, "resultHash")))
                return false;
            // Applied and late entries must describe the winning attempt exactly, and a late entry
            // also needs the component's Late flag.
            if (outcome is "applied" or "late")
            {
                if (attempt != c.AttemptId || OpString(ledger, "resultRef") != c.ResultRef || OpString(ledger, "resultHash") != c.ResultHash
                    || (outcome == "late" && !c.Late))
                    return false;
                continue;
            }
            // A conflict entry must have a mirror in Conflicts for the same index and attempt,
            // name the component's attempt as the winner, and carry the mirror's ref and hash.
            if (outcome == "conflict")
            {
                var mirror = session.Conflicts.FirstOrDefault(entry => entry.Index == index && entry.AttemptId == attempt);
                if (mirror is null || OpString(ledger, "winnerAttemptId") != c.AttemptId
                    || OpString(ledger, "resultRef") != mirror.ResultRef || OpString(ledger, "resultHash") != mirror.ResultHash)
                    return false;
                continue;
            }
            // What remains must be a too_many_conflicts rejection with an attempt id not seen
            // before and the loser path; any other outcome, such as duplicate, fails.
            if (outcome != "rejected" || OpString(ledger, "reason") != "too_many_conflicts"
                || !seenAttempt(attempt) || OpString(ledger, "resultRef") != LoserResultRef(c.Code!, session.SessionId, attempt))
                return false;
        }
        error = null;
        return true;

        // Returns true only when the value is newly added to attempts, so a repeated attempt id
        // makes the overflow check fail.
        bool seenAttempt(string value) => attempts.Add(value);
    }

    /// <summary>
    /// Requires the applied-ops ledger to hold an entry for this op whenever the result says it was
    /// written: a replay, applied, late, or a lost race with a loser row. The entry must agree on
    /// op, outcome, revision and reason, and for components also on index, attempt, ref, hash and
    /// winner. A non-replayed duplicate needs no entry.
    /// </summary>
    private static bool TryValidateRecordedResult(FullTestSessionPreparedOp op, FullTestSessionResult result, FullTestSessionSessionDoc session, out string? error)
    {
        error = "touched_session_recorded_result";
        var mustRecord = result.Replay || result.Outcome == "applied" || result.Outcome == "late"
            || ((result.Outcome == "conflict" || IsConflictOverflow(result)) && result.LoserRow == true);
        if (!mustRecord)
        {
            error = null;
            return true;
        }
        if (!session.AppliedOps.TryGetProperty(op.OpId, out var recorded)
            || !string.Equals(OpString(recorded, "op"), op.Op, StringComparison.Ordinal)
            || !string.Equals(OpString(recorded, "outcome"), result.Outcome, StringComparison.Ordinal)
            || OpInt(recorded, "revision") != result.Revision
            || !string.Equals(OpString(recorded, "reason"), result.Reason, StringComparison.Ordinal))
            return false;
        if (op.Op == "component")
        {
            // The session-doc ledger entry must agree with the per-op result
            // on every identity and result field.
            if (!(OpInt(recorded, "index") == result.Index && OpString(recorded, "attemptId") == result.AttemptId
                && OpString(recorded, "resultRef") == result.ResultRef && OpString(recorded, "resultHash") == result.ResultHash
                && OpString(recorded, "winnerAttemptId") == result.WinnerAttemptId))
                return false;
        }
        // A replayed result must report the document's current status, and a replayed lost race
        // must have a loser row.
        if (result.Replay && (result.Status != session.Status || ((result.Outcome == "conflict" || IsConflictOverflow(result)) && result.LoserRow != true)))
            return false;
        // A start that reports a test run needs a test-run session, and a replayed start must
        // agree with the session's flag exactly.
        if (op.Op == "start"
            && ((result.TestRun == true && !session.TestRun) || (result.Replay && result.TestRun != session.TestRun)))
            return false;
        error = null;
        return true;
    }

    private static bool HasType(System.Text.Json.JsonElement value, string key, System.Text.Json.JsonValueKind kind)
        => value.TryGetProperty(key, out var item) && item.ValueKind == kind;

    private static bool HasBool(System.Text.Json.JsonElement value, string key)
        => value.TryGetProperty(key, out var item) && (item.ValueKind == System.Text.Json.JsonValueKind.True || item.ValueKind == System.Text.Json.JsonValueKind.False);

    /// <summary>
    /// The property must be a string that IsProtocolTimestamp accepts; a missing or non-string
    /// value fails.
    /// </summary>
    private static bool Timestamp(System.Text.Json.JsonElement value, string key)
        => HasType(value, key, System.Text.Json.JsonValueKind.String)
            && FullTestSessionProtocol.IsProtocolTimestamp(OpString(value, key));

    /// <summary>
    /// When the state is not terminal, the property must be present and JSON null; leaving it out
    /// fails.
    /// </summary>
    private static bool TerminalTimestamp(System.Text.Json.JsonElement value, string key, bool terminal)
        => terminal ? Timestamp(value, key) : HasType(value, key, System.Text.Json.JsonValueKind.Null);

    /// <summary>
    /// Exactly 64 lowercase hex characters, the shape of a SHA-256 hex digest; uppercase letters or
    /// null fail.
    /// </summary>
    private static bool Hash(string? value)
        => value?.Length == 64 && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    private static bool IsInProgressOrCompleted(string? status)
        => string.Equals(status, "inProgress", StringComparison.Ordinal)
            || string.Equals(status, "completed", StringComparison.Ordinal);

    /// <summary>
    /// Ties each outcome to the session state it implies. A start rejected as abandoned_start needs
    /// abandoned. An applied start needs revision 1 and, unless replayed, inProgress, while a
    /// duplicate start needs inProgress or completed. A late component needs abandoned, and a
    /// non-replayed applied component needs inProgress or completed. An applied or duplicate
    /// abandon needs abandoned, and an abandon rejected as completed needs completed. Where both
    /// are compared, the result's status and the document's must match the rule.
    /// </summary>
    private static bool TryValidateResultState(FullTestSessionPreparedOp op, FullTestSessionResult result, FullTestSessionSessionDoc session, out string? error)
    {
        error = null;
        var isStart = string.Equals(op.Op, "start", StringComparison.Ordinal);
        var isComponent = string.Equals(op.Op, "component", StringComparison.Ordinal);
        var isAbandon = string.Equals(op.Op, "abandon", StringComparison.Ordinal);
        if (isStart && result.IsRejected && result.Reason == "abandoned_start"
            && (!string.Equals(result.Status, "abandoned", StringComparison.Ordinal)
                || !string.Equals(session.Status, "abandoned", StringComparison.Ordinal)))
        {
            error = "start_abandoned_state";
            return false;
        }
        if (isStart && result.Outcome == "applied"
            && (result.Revision != 1 || (!result.Replay && !string.Equals(result.Status, "inProgress", StringComparison.Ordinal))))
        {
            error = "start_applied_state";
            return false;
        }
        if (isStart && result.Outcome == "duplicate"
            && !IsInProgressOrCompleted(result.Status))
        {
            error = "start_duplicate_state";
            return false;
        }
        if (isComponent && result.Outcome == "late"
            && (!string.Equals(result.Status, "abandoned", StringComparison.Ordinal)
                || !string.Equals(session.Status, "abandoned", StringComparison.Ordinal)))
        {
            error = "late_state";
            return false;
        }
        if (isComponent && result.Outcome == "applied" && !result.Replay
            && !IsInProgressOrCompleted(result.Status))
        {
            error = "applied_state";
            return false;
        }
        if (isAbandon && (result.Outcome == "applied" || result.Outcome == "duplicate")
            && (!string.Equals(result.Status, "abandoned", StringComparison.Ordinal)
                || !string.Equals(session.Status, "abandoned", StringComparison.Ordinal)))
        {
            error = "abandon_state";
            return false;
        }
        if (isAbandon && result.IsRejected && result.Reason == "completed"
            && (!string.Equals(result.Status, "completed", StringComparison.Ordinal)
                || !string.Equals(session.Status, "completed", StringComparison.Ordinal)))
        {
            error = "abandon_completed_state";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Parses a stored op's JSON and checks its identity. Blank JSON, or any parse or check error,
    /// fails with a corrupt_batch_op code.
    /// </summary>
    private static bool TryValidateFrozenOp(FullRunOutboxBatchOp op, out string? error)
    {
        error = null;
        if (op is null || string.IsNullOrWhiteSpace(op.Json))
        {
            error = "corrupt_batch_op";
            return false;
        }
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(op.Json);
            return TryValidateFrozenOpIdentity(document.RootElement, op, out error);
        }
        catch (Exception ex)
        {
            error = "corrupt_batch_op: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Requires an object whose opId and op strings equal the stored values. A component must also
    /// match the stored index and attempt id; a null stored AttemptId matches only a missing or
    /// empty attemptId. The three outbox kinds also need a sessionId that passes IsUpperUuid.
    /// </summary>
    private static bool TryValidateFrozenOpIdentity(
        System.Text.Json.JsonElement root,
        FullRunOutboxBatchOp op,
        out string? error)
    {
        error = null;
        if (root.ValueKind != System.Text.Json.JsonValueKind.Object
            || !root.TryGetProperty("opId", out var opId)
            || opId.ValueKind != System.Text.Json.JsonValueKind.String
            || !string.Equals(opId.GetString(), op.OpId, StringComparison.Ordinal)
            || !root.TryGetProperty("op", out var kind)
            || kind.ValueKind != System.Text.Json.JsonValueKind.String
            || !string.Equals(kind.GetString(), op.Op, StringComparison.Ordinal))
        {
            error = "corrupt_batch_op";
            return false;
        }
        if (string.Equals(op.Op, "component", StringComparison.Ordinal)
            && (OpInt(root, "index") != op.Index
                || !string.Equals(OpString(root, "attemptId"), op.AttemptId ?? string.Empty, StringComparison.Ordinal)))
        {
            error = "corrupt_batch_op_identity";
            return false;
        }
        if ((string.Equals(op.Op, "start", StringComparison.Ordinal)
                || string.Equals(op.Op, "component", StringComparison.Ordinal)
                || string.Equals(op.Op, "abandon", StringComparison.Ordinal))
            && !FullTestSessionProtocol.IsUpperUuid(OpString(root, "sessionId")))
        {
            error = "corrupt_batch_op_session";
            return false;
        }
        return true;
    }

    /// <summary>
    /// An empty or null expected value always matches; otherwise the property must be a string
    /// equal to it.
    /// </summary>
    private static bool MetadataMatches(System.Text.Json.JsonElement info, string name, string? expected)
    {
        if (string.IsNullOrEmpty(expected)) return true;
        return info.TryGetProperty(name, out var value)
            && value.ValueKind == System.Text.Json.JsonValueKind.String
            && string.Equals(value.GetString(), expected, StringComparison.Ordinal);
    }

    /// <summary>
    /// Puts the run's original start op back at the front of the queue, using the start JSON stored
    /// on Cloud. That JSON must parse to an object with the stored start op id, op start, a session
    /// id that SameRunId matches to the run, and the record's lock hash; otherwise nothing changes
    /// and false is returned.
    /// </summary>
    private static bool TryRequeueOriginalStart(FullRunRecord record, FullRunPendingOp pending, DateTime now)
    {
        var cloud = record.Cloud;
        if (cloud is null || string.IsNullOrEmpty(cloud.StartOpJson) || !FullTestSessionProtocol.IsUpperUuid(cloud.StartOpId))
            return false;
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(cloud.StartOpJson);
            var root = document.RootElement;
            if (root.ValueKind != System.Text.Json.JsonValueKind.Object
                || !string.Equals(OpString(root, "opId"), cloud.StartOpId, StringComparison.Ordinal)
                || !string.Equals(OpString(root, "op"), "start", StringComparison.Ordinal)
                || !FullRunRecord.SameRunId(OpString(root, "sessionId"), record.RunId)
                || !string.Equals(OpString(root, "lockHash"), record.LockHash, StringComparison.Ordinal))
                return false;
        }
        catch (System.Text.Json.JsonException)
        {
            return false;
        }
        // The start is inserted only when no unacknowledged start with that op id is queued, so
        // repeated no_session replies do not queue it twice. It is inserted frozen, so FreezeFrom
        // resends the stored bytes unchanged.
        if (!record.PendingOps.Any(op => !op.Acknowledged && string.Equals(op.Op, "start", StringComparison.Ordinal)
            && string.Equals(op.OpId, cloud.StartOpId, StringComparison.Ordinal)))
        {
            record.PendingOps.Insert(0, new FullRunPendingOp
            {
                OpId = cloud.StartOpId,
                Op = "start",
                CreatedAtUtc = now,
                Acknowledged = false,
                FrozenJson = cloud.StartOpJson,
                FrozenAtUtc = now,
            });
        }
        // The rejected op gets the reason no_session, which ApplyReply keeps when it then clears
        // the outcome.
        if (pending is not null) pending.Reason = "no_session";
        record.UpdatedAtUtc = now;
        return true;
    }
}
