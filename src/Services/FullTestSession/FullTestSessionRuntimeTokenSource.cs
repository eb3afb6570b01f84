using System;
using System.Threading.Tasks;

namespace QuadeLia.Services.FullTestSession;

/// <summary>
/// Adapts Windows interactive auth to narrow scoped token mediation. Runtime
/// ownership is captured by the authority under its monitor; after auth
/// returns, the runtime layer requires the same captured owner before supplying
/// or refreshing a token, so credentials cannot move between accounts in memory.
/// </summary>
public sealed class FullTestSessionRuntimeTokenSource
    : IFullTestSessionTokenSource
{
    /// <summary>
    /// One shared sentinel for every refusal; its empty owner uid and generation -1 mark it as tied
    /// to no account.
    /// </summary>
    private static readonly FullTestSessionAccessToken OwnerUnavailable = new()
    {
        OwnerUid = string.Empty,
        Generation = -1,
        Token = "runtime-owner-unavailable",
    };

    private readonly IFullTestSessionRuntimeAuth _auth;
    private readonly FullTestSessionRuntimeAuthority _authority;
    private readonly IFullTestSessionSessionGate _sessions;

    public FullTestSessionRuntimeTokenSource(
        IFullTestSessionRuntimeAuth auth,
        FullTestSessionRuntimeAuthority authority)
    {
        _auth = auth ?? throw new ArgumentNullException(nameof(auth));
        _authority = authority ?? throw new ArgumentNullException(nameof(authority));
        // This source provides credentials only. The runtime/authority-managed
        // SessionGate owns delayed cached-account trust; the actual auth layer
        // inspects the current network/cache only when an operation asks.
        _sessions = authority.Sessions;
    }

    public async Task<FullTestSessionAccessToken> GetAsync(
        FullTestSessionOwnerToken owner,
        System.Threading.CancellationToken cancellationToken)
    {
        if (owner == null || string.IsNullOrWhiteSpace(owner.OwnerUid))
        {
            return OwnerUnavailable;
        }
        if (!_authority.IsCurrent(owner))
        {
            return OwnerUnavailable;
        }

        cancellationToken.ThrowIfCancellationRequested();
        Task<string?> tokenTask;
        // The admission is held only while the token request starts and is disposed before the
        // await. The auth layer receives a factory so it can take a fresh admission later.
        using (var admission = _authority.BeginAdmission(owner))
        {
            // A null admission means ownership changed after the IsCurrent check above.
            if (admission == null) return OwnerUnavailable;
            // Claim/unlink can transition between owner capture and auth entry;
            // do not put Firebase/network work behind that exclusive monitor.
            if (_auth.IsAnonymous) return OwnerUnavailable;
            tokenTask = _auth.GetValidIdTokenAsync(
                () => _authority.BeginAdmission(owner));
        }
        string? token = await tokenTask.ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        // The owner is checked again after the await because an account switch may have happened
        // during authentication.
        if (!_authority.IsCurrent(owner)) return OwnerUnavailable;
        if (string.IsNullOrWhiteSpace(token)) return OwnerUnavailable;
        // The token must belong to the captured uid; otherwise one account's credential could be
        // handed to another.
        if (!_sessions.TokenMatchesAccount(token, owner.OwnerUid))
        {
            return OwnerUnavailable;
        }
        return new FullTestSessionAccessToken
        {
            OwnerUid = owner.OwnerUid,
            Generation = owner.Generation,
            Token = token,
        };
    }

    public async Task<bool> RefreshAsync(
        FullTestSessionOwnerToken owner,
        System.Threading.CancellationToken cancellationToken)
    {
        if (owner == null || string.IsNullOrWhiteSpace(owner.OwnerUid))
        {
            return false;
        }
        if (!_authority.IsCurrent(owner)) return false;
        cancellationToken.ThrowIfCancellationRequested();
        if (_auth.IsAnonymous) return false;
        var refreshed = await _auth.RefreshTokenAsync(
            true,
            () => _authority.BeginAdmission(owner)).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        // A successful refresh counts only if the same owner is still current afterwards.
        return refreshed && _authority.IsCurrent(owner);
    }
}
