/*
 * Drives one run's pending ops to the session endpoint through up to three store updates, each
 * keyed by owner uid and generation. The first freezes a new batch or reuses the active one. The
 * second applies a validated reply to that same batch. The third records a failure as a block or a
 * scheduled retry. All state carried between passes lives on the record's cloud state: active
 * batch, retry attempt, next retry time, last failure and block message. SendRunAsync checks the
 * owner before and after the network call, and the accepted-reply sink is called only after the
 * apply write.
 */
using QuadeLia.Models;

namespace QuadeLia.Services.FullTestSession;

/// <summary>
/// The process-global outbox of one owner's run records. Each send freezes the run's sendable
/// ops into a persisted batch first, then sends exactly those bytes, validates the reply against
/// the batch and applies it to the record under the same generation. A retry resends the frozen
/// batch unchanged.
/// </summary>
public sealed class FullTestSessionOutbox
{
    private readonly IFullTestSessionRunStore _store;
    private readonly IFullTestSessionTransport _transport;
    private readonly IFullTestSessionOwnerAuthority _authority;
    private readonly FullTestSessionClientInfo _clientInfo;
    private readonly IReadOnlySet<string> _productionLockHashes;
    /// <summary>
    /// Clock for the backoff check, freeze timestamps and retry times; it defaults to
    /// DateTime.UtcNow.
    /// </summary>
    private readonly Func<DateTime> _utcNow;
    /// <summary>
    /// May stay null; both quiet checks then report the owner as quiet.
    /// </summary>
    private readonly FullTestSessionSendJournal? _journal;
    private readonly bool _allowDebugEmulatorRecords;

    internal FullTestSessionOutbox(
        IFullTestSessionRunStore store,
        IFullTestSessionTransport transport,
        IFullTestSessionOwnerAuthority authority,
        FullTestSessionClientInfo clientInfo,
        IReadOnlySet<string> productionLockHashes,
        Func<DateTime>? utcNow,
        FullTestSessionSendJournal? journal,
        bool allowDebugEmulatorRecords)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
        _authority = authority ?? throw new ArgumentNullException(nameof(authority));
        _clientInfo = clientInfo ?? new FullTestSessionClientInfo();
        // A null set becomes an empty ordinal set, which is what the eligibility check then
        // receives.
        _productionLockHashes = productionLockHashes ?? new HashSet<string>(StringComparer.Ordinal);
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
        // Without its own journal the outbox uses the one the client writes before each send.
        _journal = journal ?? (transport as FullTestSessionClient)?.SendJournal;
        _allowDebugEmulatorRecords = allowDebugEmulatorRecords;
    }

    /// <summary>
    /// Receives every reply that was validated and applied to its record. Runs after the record
    /// write, so a sink fault can never undo a delivery.
    /// </summary>
    public Action<FullTestSessionReply, FullTestSessionOwnerToken>? AcceptedReplySink { get; set; }

    /// <summary>Whether the record still holds ops the server has not settled.</summary>
    public static bool HasWork(FullRunRecord record)
        => record.Cloud?.ActiveBatch is not null || record.PendingOps.Any(FullRunRecord.IsSendableOp);

    /// <summary>Notes the run in the send journal the first time this outbox meets it.</summary>
    internal void Observe(FullRunRecord record)
    {
        try
        {
            _journal?.ObserveRun(record);
        }
        catch (Exception)
        {
            // An unreadable journal already makes every quiet check fail closed.
        }
    }

    /// <summary>
    /// With no journal there is nothing to wait on, so the task completes with true at once.
    /// </summary>
    internal Task<bool> WaitForQuietSendAsync(string ownerUid, TimeSpan limit)
        => _journal is null ? Task.FromResult(true) : _journal.WaitForQuietAsync(ownerUid, limit);

    /// <summary>
    /// Without a journal the owner counts as quiet; otherwise the journal decides from the settled
    /// run ids.
    /// </summary>
    internal bool IsQuietForSignOut(string ownerUid, IReadOnlyCollection<string> settledRunIds)
        => _journal is null || _journal.IsQuietForSignOut(ownerUid, settledRunIds);

    /// <summary>Sends at most one batch of one run.</summary>
    public async Task<FullTestSessionOutboxOutcome> SendRunAsync(
        FullRunRecord record,
        FullTestSessionOwnerToken owner,
        CancellationToken cancellationToken)
    {
        if (record is null) throw new ArgumentNullException(nameof(record));
        // The owner is checked first, so a stale token returns OwnerChanged before any record
        // state is read.
        if (owner is null || !_authority.IsCurrent(owner))
            return Outcome(FullTestSessionOutboxDisposition.OwnerChanged, "owner_changed");
        if (!FullTestSessionOutboxState.CanSend(record, owner, _productionLockHashes, _allowDebugEmulatorRecords))
            return Outcome(FullTestSessionOutboxDisposition.Idle, "not_eligible");
        // A block persisted by an earlier pass stops sending here, and its stored text becomes the
        // outcome message.
        if (!string.IsNullOrEmpty(record.Cloud?.BlockedError))
            return Outcome(FullTestSessionOutboxDisposition.Blocked, record.Cloud!.BlockedError!);
        if (!HasWork(record))
            return Outcome(FullTestSessionOutboxDisposition.Idle, "nothing_to_send");

        // One timestamp serves the backoff check and the freeze, so a new batch and its ops'
        // FrozenAtUtc share it.
        var now = _utcNow();
        // A scheduled backoff is honoured across passes and restarts.
        if (record.Cloud?.NextRetryAtUtc is { } next && next > now)
        {
            // Returns before touching the store. Example: NextRetryAtUtc 30 seconds after now
            // gives a 30 second delay. The reason reported from this branch is Network whatever
            // caused the backoff.
            return new FullTestSessionOutboxOutcome
            {
                Disposition = FullTestSessionOutboxDisposition.Retry,
                Retry = new FullTestSessionRetryDecision
                {
                    ShouldRetry = true,
                    Delay = next - now,
                    Reason = FullTestSessionRetryReason.Network,
                },
                Message = "backoff",
            };
        }

        // 1. Freeze: the batch is persisted before any byte leaves the app.
        FullRunOutboxBatch? batch = null;
        string? blocked = null;
        // The mutator works on the store's latest copy rather than the record passed in, and
        // returns whether it changed anything. It hands batch and blocked out through the closure
        // for the steps below.
        var frozen = await _store.UpdateAsync(owner.OwnerUid, record.RunId, owner.Generation, latest =>
        {
            latest.Cloud ??= new FullRunCloudState();
            // An existing active batch means a resend. It is rebuilt only for the current client
            // info, and when the rebuild returns the same instance nothing is written.
            if (latest.Cloud.ActiveBatch is { } active)
            {
                // The failed batch is left active and the run is blocked, so its ops are not
                // refrozen into a different batch.
                if (!FullTestSessionOutboxState.TryRebuildBodyForClientInfo(active, _clientInfo, out var rebuilt, out var rebuildError))
                {
                    blocked = rebuildError ?? "corrupt_batch";
                    latest.Cloud.BlockedError = FullTestSessionOutboxState.Truncate(blocked);
                    return true;
                }
                batch = rebuilt;
                if (ReferenceEquals(rebuilt, active)) return false;
                latest.Cloud.ActiveBatch = rebuilt;
                return true;
            }
            // With no active batch, a new request is frozen from the pending ops. A null request
            // without an error means nothing sendable, and the mutator writes nothing.
            var (prepared, request, error) = FullTestSessionOutboxState.FreezeFrom(latest, _clientInfo);
            if (error is not null)
            {
                blocked = error;
                latest.Cloud.BlockedError = FullTestSessionOutboxState.Truncate(error);
                return true;
            }
            if (request is null) return false;
            batch = FullTestSessionOutboxState.BuildBatch(request, now);
            foreach (var op in request.Ops)
            {
                var pending = latest.PendingOps.FirstOrDefault(p => string.Equals(p.OpId, op.OpId, StringComparison.Ordinal));
                if (pending is null) continue;
                // FrozenJson is set only once, so an op frozen by an earlier pass keeps its first
                // bytes and time.
                if (string.IsNullOrEmpty(pending.FrozenJson))
                {
                    pending.FrozenJson = op.JsonText;
                    pending.FrozenAtUtc = now;
                }
                // The start bytes are kept so a no_session reply can requeue the same start.
                if (string.Equals(op.Op, "start", StringComparison.Ordinal))
                {
                    latest.Cloud.StartOpId = op.OpId;
                    latest.Cloud.StartOpJson = pending.FrozenJson;
                }
            }
            latest.Cloud.ActiveBatch = batch;
            return true;
        }).ConfigureAwait(false);
        // This is tested before batch because every blocked path also leaves batch null, which
        // would otherwise be reported as Idle.
        if (blocked is not null)
            return Outcome(FullTestSessionOutboxDisposition.Blocked, blocked);
        if (batch is null)
            return Outcome(FullTestSessionOutboxDisposition.Idle, "nothing_to_send");
        // Taken from the written record when the update returned one, else from the record passed
        // in. The count is sent with the request and feeds the backoff below.
        var retryAttempt = (frozen ?? record).Cloud?.RetryAttempt ?? 0;

        // 2. Rebuild the request from the persisted bytes only.
        if (!FullTestSessionOutboxState.TryBuildRequest(batch, out var sending, out var buildError) || sending is null)
        {
            var message = buildError ?? "corrupt_batch";
            await MarkBlockedAsync(owner, record.RunId, message).ConfigureAwait(false);
            return Outcome(FullTestSessionOutboxDisposition.Blocked, message, batch.BatchId);
        }

        // 3. Send.
        var send = await _transport.SendAsync(sending, owner, retryAttempt, cancellationToken).ConfigureAwait(false);
        // Checked again after the await, so a sign-out during the send discards the result without
        // writing to the record.
        if (send.Status == FullTestSessionSendStatus.OwnerChanged || !_authority.IsCurrent(owner))
            return Outcome(FullTestSessionOutboxDisposition.OwnerChanged, send.Message, batch.BatchId);

        if (send.IsReply && send.Reply is { } reply)
        {
            // A reply that does not match the frozen request is backed off as a server error. The
            // batch stays active, so the same bytes go out on the next attempt.
            if (!FullTestSessionOutboxState.TryValidateReply(sending, reply, out var replyError))
                return await ScheduleRetryAsync(owner, record.RunId, batch.BatchId, retryAttempt,
                    replyError ?? "invalid_reply", FullTestSessionRetryReason.ServerError).ConfigureAwait(false);

            // 4. Apply the reply to the batch it answers; a batch that moved on is left alone.
            var acknowledged = 0;
            // The reply is matched by BatchId against the latest record. If the batch was cleared
            // or replaced in the meantime, the mutator writes nothing.
            var applied = await _store.UpdateAsync(owner.OwnerUid, record.RunId, owner.Generation, latest =>
            {
                if (latest.Cloud?.ActiveBatch is null ||
                    !string.Equals(latest.Cloud.ActiveBatch.BatchId, batch.BatchId, StringComparison.Ordinal))
                    return false;
                var at = _utcNow();
                acknowledged = FullTestSessionOutboxState.ApplyReply(latest, batch, reply, at);
                // A paused or transient reply takes its next attempt time from the transport's
                // retry delay and bumps the stored attempt count.
                if (reply.AnyPaused || reply.AnyTransient)
                {
                    latest.Cloud.NextRetryAtUtc = at + send.Retry.Delay;
                    latest.Cloud.RetryAttempt++;
                }
                return true;
            }).ConfigureAwait(false);
            // A null store result is reported as OwnerChanged with batch_not_current.
            if (applied is null)
                return Outcome(FullTestSessionOutboxDisposition.OwnerChanged, "batch_not_current", batch.BatchId);

            try
            {
                AcceptedReplySink?.Invoke(reply, owner);
            }
            catch (Exception)
            {
                // The delivery is already durable.
            }

            // Paused takes precedence over transient. A delivered reply carries an empty message,
            // and AcknowledgedCount is what ApplyReply returned inside the write.
            return new FullTestSessionOutboxOutcome
            {
                Disposition = reply.AnyPaused
                    ? FullTestSessionOutboxDisposition.Paused
                    : reply.AnyTransient
                        ? FullTestSessionOutboxDisposition.Retry
                        : FullTestSessionOutboxDisposition.Delivered,
                Retry = send.Retry,
                Message = reply.AnyPaused ? reply.PausedReason : string.Empty,
                AcknowledgedCount = acknowledged,
                BatchId = batch.BatchId,
            };
        }

        switch (send.Status)
        {
            case FullTestSessionSendStatus.Forbidden:
            case FullTestSessionSendStatus.Rejected:
                // The endpoint refused these exact bytes; resending them cannot help.
                var message = "http_" + send.HttpStatus + ": " + send.Message;
                await MarkBlockedAsync(owner, record.RunId, message).ConfigureAwait(false);
                return Outcome(FullTestSessionOutboxDisposition.Blocked, message, batch.BatchId);
            // Only LastFailure is recorded. The attempt count and next retry time stay unchanged,
            // so the backoff check will not hold the next pass.
            case FullTestSessionSendStatus.Unauthorized:
                // No token now: the next auth edge or foreground starts another pass.
                return await ScheduleRetryAsync(owner, record.RunId, batch.BatchId, retryAttempt,
                    send.Message, FullTestSessionRetryReason.None, retry: false).ConfigureAwait(false);
            // Other failures back off. When the transport gave no retry reason, the attempt is
            // charged as a server error.
            default:
                return await ScheduleRetryAsync(owner, record.RunId, batch.BatchId, retryAttempt,
                    send.Message,
                    send.Retry.ShouldRetry ? send.Retry.Reason : FullTestSessionRetryReason.ServerError)
                    .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Always records the failure message; with retry it also stores the next attempt number and
    /// time. Example: retryAttempt 2 stores RetryAttempt 3, with NextRetryAtUtc set to now plus the
    /// policy delay computed for attempt 2. The outcome is returned whatever the store update
    /// yields.
    /// </summary>
    private async Task<FullTestSessionOutboxOutcome> ScheduleRetryAsync(
        FullTestSessionOwnerToken owner,
        string runId,
        string batchId,
        int retryAttempt,
        string message,
        FullTestSessionRetryReason reason,
        bool retry = true)
    {
        var decision = retry
            ? FullTestSessionRetryDecision.Retry(retryAttempt, reason)
            : FullTestSessionRetryDecision.NoRetry();
        await _store.UpdateAsync(owner.OwnerUid, runId, owner.Generation, latest =>
        {
            latest.Cloud ??= new FullRunCloudState();
            latest.Cloud.LastFailure = FullTestSessionOutboxState.Truncate(message);
            if (retry)
            {
                latest.Cloud.RetryAttempt = retryAttempt + 1;
                latest.Cloud.NextRetryAtUtc = _utcNow() + decision.Delay;
            }
            return true;
        }).ConfigureAwait(false);
        return new FullTestSessionOutboxOutcome
        {
            Disposition = FullTestSessionOutboxDisposition.Retry,
            Retry = decision,
            Message = message ?? string.Empty,
            BatchId = batchId,
        };
    }

    private Task<FullRunRecord?> MarkBlockedAsync(FullTestSessionOwnerToken owner, string runId, string message)
        => _store.UpdateAsync(owner.OwnerUid, runId, owner.Generation, latest =>
        {
            latest.Cloud ??= new FullRunCloudState();
            // If Truncate yields null the text falls back to "blocked", so BlockedError is never
            // left empty and the pre-send check keeps stopping this run.
            latest.Cloud.BlockedError = FullTestSessionOutboxState.Truncate(message) ?? "blocked";
            return true;
        });

    /// <summary>
    /// A null message or batch id becomes an empty string, so callers never see null in either
    /// field.
    /// </summary>
    private static FullTestSessionOutboxOutcome Outcome(
        FullTestSessionOutboxDisposition disposition, string message, string batchId = "")
        => new() { Disposition = disposition, Message = message ?? string.Empty, BatchId = batchId ?? string.Empty };
}
