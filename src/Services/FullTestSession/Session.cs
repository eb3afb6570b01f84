/*
 * Supports full-test-session calls with three pieces: an ID token tied to an owner uid and session
 * generation, a capped exponential backoff policy that decides from a reply whether to retry, and
 * a send result that carries the reply along with the retry decision computed from it.
 */
namespace QuadeLia.Services.FullTestSession;

/// <summary>
/// ID token bound to the owner and session generation it was obtained for.
/// </summary>
public sealed class FullTestSessionAccessToken
{
    public string OwnerUid { get; init; } = string.Empty;
    public string Token { get; init; } = string.Empty;
    public long Generation { get; init; }

    /// <summary>
    /// The token must be non-blank, and both the uid (compared ordinally) and the generation must
    /// match. A token obtained under an earlier generation for the same uid does not match.
    /// </summary>
    public static bool Matches(
        FullTestSessionAccessToken? accessToken,
        FullTestSessionOwnerToken? owner)
        => accessToken is not null
           && owner is not null
           && !string.IsNullOrWhiteSpace(accessToken.Token)
           && string.Equals(accessToken.OwnerUid, owner.OwnerUid, StringComparison.Ordinal)
           && accessToken.Generation == owner.Generation;
}

/// <summary>Why a callable response is eligible for retry.</summary>
public sealed class FullTestSessionRetryDecision
{
    public bool ShouldRetry { get; init; }
    public TimeSpan Delay { get; init; }
    public FullTestSessionRetryReason Reason { get; init; }

    /// <summary>
    /// No retry, with a zero delay.
    /// </summary>
    public static FullTestSessionRetryDecision NoRetry() => new();

    public static FullTestSessionRetryDecision Retry(
        int attempt,
        FullTestSessionRetryReason reason)
        => new()
        {
            ShouldRetry = true,
            Delay = FullTestSessionRetryPolicy.DelayForAttempt(attempt),
            Reason = reason
        };
}

public static class FullTestSessionRetryPolicy
{
    public static readonly TimeSpan InitialDelay = TimeSpan.FromSeconds(2);
    public static readonly TimeSpan MaximumDelay = TimeSpan.FromMinutes(15);

    /// <summary>
    /// The delay is 2 seconds times 2 to the power of attempt, with the exponent capped at 20 and
    /// the result capped at 15 minutes. Attempt 0 gives 2 s and attempt 3 gives 16 s. Attempt 8
    /// gives 512 s, and attempt 9 would give 1024 s but is capped to 900 s. A negative attempt is
    /// treated as 0.
    /// </summary>
    public static TimeSpan DelayForAttempt(int attempt)
    {
        if (attempt < 0)
            attempt = 0;
        var seconds = InitialDelay.TotalSeconds * Math.Pow(2, Math.Min(attempt, 20));
        return TimeSpan.FromSeconds(Math.Min(seconds, MaximumDelay.TotalSeconds));
    }

    /// <summary>
    /// A null reply means no retry. Transient takes precedence over paused, so a reply that is both
    /// is reported with the Transient reason.
    /// </summary>
    public static FullTestSessionRetryDecision ForReply(
        FullTestSessionReply? reply,
        int attempt)
    {
        if (reply is null)
            return FullTestSessionRetryDecision.NoRetry();
        if (reply.AnyTransient)
            return FullTestSessionRetryDecision.Retry(attempt, FullTestSessionRetryReason.Transient);
        if (reply.AnyPaused)
            return FullTestSessionRetryDecision.Retry(attempt, FullTestSessionRetryReason.Paused);
        return FullTestSessionRetryDecision.NoRetry();
    }
}

/// <summary>
/// Transport result.
/// </summary>
public sealed class FullTestSessionSendResult
{
    public FullTestSessionSendStatus Status { get; init; }
    public int HttpStatus { get; init; }
    public FullTestSessionReply? Reply { get; init; }
    public FullTestSessionRetryDecision Retry { get; init; } = FullTestSessionRetryDecision.NoRetry();
    public bool RefreshedToken { get; init; }
    public string Message { get; init; } = string.Empty;

    public bool IsReply => Status == FullTestSessionSendStatus.Reply;

    /// <summary>
    /// The status is always Reply with HTTP status 200, and the retry decision is derived from the
    /// reply using the given attempt count.
    /// </summary>
    public static FullTestSessionSendResult FromReply(
        FullTestSessionReply reply,
        int attempt,
        bool refreshed)
        => new()
        {
            Status = FullTestSessionSendStatus.Reply,
            HttpStatus = 200,
            Reply = reply,
            Retry = FullTestSessionRetryPolicy.ForReply(reply, attempt),
            RefreshedToken = refreshed
        };
}
