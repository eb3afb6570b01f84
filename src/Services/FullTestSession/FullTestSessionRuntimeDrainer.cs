using QuadeLia.Models;

namespace QuadeLia.Services.FullTestSession;

/// <summary>
/// One bounded drain pass over the captured owner's run records: every run with unsettled ops
/// gets its batches sent through the outbox, oldest run first, until the run is settled, the
/// server pauses, a retry is due or the owner changes.
/// </summary>
public sealed class FullTestSessionRuntimeDrainer : IFullTestSessionDrainPass
{
    /// <summary>A run sends at most this many batches in one pass; the rest waits for the next pass.</summary>
    private const int MaxBatchesPerRun = 8;

    private readonly IFullTestSessionRunStore _store;
    private readonly FullTestSessionOutbox _outbox;
    private readonly IFullTestSessionRuntimeConfigGate _configGate;
    private readonly IFullTestSessionOwnerAuthority _authority;
    private readonly FullTestSessionClientInfo _clientInfo;
    private readonly Func<DateTime> _utcNow;

    public FullTestSessionRuntimeDrainer(
        IFullTestSessionRunStore store,
        FullTestSessionOutbox outbox,
        IFullTestSessionRuntimeConfigGate configGate,
        IFullTestSessionOwnerAuthority authority,
        FullTestSessionClientInfo clientInfo,
        Func<DateTime>? utcNow)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _outbox = outbox ?? throw new ArgumentNullException(nameof(outbox));
        _configGate = configGate ?? throw new ArgumentNullException(nameof(configGate));
        _authority = authority ?? throw new ArgumentNullException(nameof(authority));
        _clientInfo = clientInfo ?? new FullTestSessionClientInfo();
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
    }

    public async Task<FullTestSessionDrainResult> RunAsync(CancellationToken cancellationToken)
    {
        if (!_authority.TryCapture(out var owner) || owner is null)
            return new FullTestSessionDrainResult { OwnerChanged = true };
        // A cached server pause holds the outbox; the records keep their ops.
        if (_configGate.Read(owner).Paused)
            return new FullTestSessionDrainResult { Paused = true, Unresolved = true };

        IReadOnlyList<FullRunRecord> records;
        try
        {
            records = await _store.LoadOwnerAsync(owner.OwnerUid, false).ConfigureAwait(false);
        }
        catch (Exception)
        {
            return new FullTestSessionDrainResult
            {
                Unresolved = true,
                RetryAfter = FullTestSessionRetryPolicy.DelayForAttempt(0),
            };
        }

        var delivered = 0;
        var paused = false;
        var unresolved = false;
        TimeSpan? retryAfter = null;
        foreach (var record in records
                     .Where(r => r.Generation == owner.Generation)
                     .OrderBy(r => r.CreatedAtUtc))
        {
            _outbox.Observe(record);
            var current = record;
            for (var batch = 0; batch < MaxBatchesPerRun && FullTestSessionOutbox.HasWork(current); batch++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!_authority.IsCurrent(owner))
                    return new FullTestSessionDrainResult { OwnerChanged = true, Unresolved = true, Delivered = delivered };
                var outcome = await _outbox.SendRunAsync(current, owner, cancellationToken).ConfigureAwait(false);
                if (outcome.Disposition == FullTestSessionOutboxDisposition.OwnerChanged)
                    return new FullTestSessionDrainResult { OwnerChanged = true, Unresolved = true, Delivered = delivered };
                if (outcome.Disposition is FullTestSessionOutboxDisposition.Idle or FullTestSessionOutboxDisposition.Blocked)
                    break;
                if (outcome.Disposition == FullTestSessionOutboxDisposition.Delivered)
                    delivered++;
                if (outcome.Disposition == FullTestSessionOutboxDisposition.Paused)
                    paused = true;
                if (outcome.Retry.ShouldRetry)
                    retryAfter = retryAfter is null || outcome.Retry.Delay < retryAfter ? outcome.Retry.Delay : retryAfter;
                if (outcome.Disposition != FullTestSessionOutboxDisposition.Delivered)
                    break;
                var reloaded = await _store.LoadAsync(owner.OwnerUid, record.RunId).ConfigureAwait(false);
                if (reloaded is null) break;
                current = reloaded;
            }
            if (FullTestSessionOutbox.HasWork(current) && string.IsNullOrEmpty(current.Cloud?.BlockedError))
                unresolved = true;
            if (paused) break;
        }

        return new FullTestSessionDrainResult
        {
            Paused = paused,
            Unresolved = unresolved || paused,
            RetryAfter = paused ? null : retryAfter,
            Delivered = delivered,
        };
    }

    /// <summary>
    /// True while any of the owner's runs holds unsettled ops, or the send journal still has a
    /// request that may have reached the server. A store that cannot be read counts as unresolved.
    /// </summary>
    public async Task<bool> HasUnresolvedWorkAsync(string ownerUid)
    {
        if (string.IsNullOrWhiteSpace(ownerUid)) return true;
        IReadOnlyList<FullRunRecord> records;
        try
        {
            if (_store.HasQuarantinedFileForOwner(ownerUid)) return true;
            records = await _store.LoadOwnerAsync(ownerUid, true).ConfigureAwait(false);
        }
        catch (Exception)
        {
            return true;
        }
        if (records.Any(r => FullTestSessionOutbox.HasWork(r) && string.IsNullOrEmpty(r.Cloud?.BlockedError)))
            return true;
        var settled = records.Select(r => r.RunId).ToList();
        return !_outbox.IsQuietForSignOut(ownerUid, settled);
    }

    /// <summary>Waits up to the limit for the owner's admitted sends to finish.</summary>
    public Task<bool> WaitForQuietSendAsync(string ownerUid, TimeSpan limit)
        => _outbox.WaitForQuietSendAsync(ownerUid, limit);
}
