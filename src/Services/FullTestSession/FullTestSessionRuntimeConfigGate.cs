/*
 * Serves the owner's pause and hide settings from the config view store and refreshes them by
 * sending a request holding one config op under a newly generated op id. Read returns the cold
 * view for any stale owner or store failure. EnsureAsync sends only when no cached reply exists or
 * a refresh is forced. Invalidate bumps a counter that an in-flight EnsureAsync compares after its
 * await, so it can drop the reply instead of storing it.
 */
namespace QuadeLia.Services.FullTestSession;

/// <summary>
/// Reads the owner's cached server config (pause, hide) and refreshes it with one config op.
/// A reply is cached only while the owner that asked is still current and no invalidation came
/// in between.
/// </summary>
public sealed class FullTestSessionRuntimeConfigGate : IFullTestSessionRuntimeConfigGate
{
    private readonly IFullTestSessionTransport _transport;
    private readonly IFullTestSessionConfigViewStore _store;
    private readonly IFullTestSessionOwnerAuthority _authority;
    /// <summary>
    /// Counts invalidations and is only touched through Interlocked, so a refresh running on
    /// another thread sees increments.
    /// </summary>
    private long _epoch;

    public FullTestSessionRuntimeConfigGate(
        IFullTestSessionTransport transport,
        IFullTestSessionConfigViewStore store,
        IFullTestSessionOwnerAuthority authority)
    {
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _authority = authority ?? throw new ArgumentNullException(nameof(authority));
    }

    public FullTestSessionConfigView Read(FullTestSessionOwnerToken token)
    {
        // A missing or stale owner gets the cold view, so an earlier owner's cached pause is never
        // reported.
        if (token is null || !_authority.IsCurrent(token))
            return FullTestSessionConfigView.Cold;
        // A store that throws or returns null also yields the cold view, so Read never passes a
        // store failure on.
        try
        {
            return _store.EffectiveConfig(token) ?? FullTestSessionConfigView.Cold;
        }
        catch (Exception)
        {
            return FullTestSessionConfigView.Cold;
        }
    }

    public async Task<FullTestSessionConfigGateResult> EnsureAsync(
        FullTestSessionOwnerToken token,
        FullTestSessionClientInfo clientInfo,
        CancellationToken cancellationToken,
        bool forceRefresh)
    {
        if (token is null || !_authority.IsCurrent(token))
            return new FullTestSessionConfigGateResult { OwnerChanged = true, Message = "owner_changed" };
        // Without forceRefresh, a view that already holds a cached reply is confirmed with no
        // network call.
        var cached = Read(token);
        if (!forceRefresh && cached.HasCachedReply)
            return Confirmed(cached);

        // Sampled before the send. Example: epoch 4 is read here, Invalidate runs during the await
        // and makes it 5, and the reply is then dropped below.
        var epoch = Interlocked.Read(ref _epoch);
        var request = FullTestSessionProtocol.BuildRequest(
            new[] { FullTestSessionProtocol.PrepareConfigOp(QuadeLia.Models.FullRunRecord.NewUpperUuid()) },
            clientInfo);
        var send = await _transport.SendAsync(request, token, 0, cancellationToken).ConfigureAwait(false);
        if (send.Status == FullTestSessionSendStatus.OwnerChanged || !_authority.IsCurrent(token))
            return new FullTestSessionConfigGateResult { OwnerChanged = true, Message = "owner_changed" };
        // A failed send returns the earlier view unconfirmed. It passes on the transport's delay
        // only when the transport asks for a retry.
        if (!send.IsReply || send.Reply is null)
        {
            return new FullTestSessionConfigGateResult
            {
                Config = cached,
                RetryAfter = send.Retry.ShouldRetry ? send.Retry.Delay : null,
                Message = send.Message,
            };
        }
        // An invalidation during the request drops the reply instead of caching it.
        if (Interlocked.Read(ref _epoch) != epoch)
            return new FullTestSessionConfigGateResult { Config = cached, Message = "invalidated" };
        _store.ApplyReply(send.Reply, token);
        // The result is read back through Read, so it gets the same owner check and cold fallback.
        return Confirmed(Read(token));
    }

    public void Invalidate() => Interlocked.Increment(ref _epoch);

    private static FullTestSessionConfigGateResult Confirmed(FullTestSessionConfigView view) => new()
    {
        Confirmed = true,
        Config = view,
        Paused = view.Paused,
        PausedReason = view.PausedReason,
        EntryHidden = view.EntryHidden,
    };
}
