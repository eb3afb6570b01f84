using System.Net.Sockets;
using Windows.Networking.Connectivity;

namespace QuadeLia.Services;

/// <summary>
/// Shared retry + diagnostic policy for client→cloud REST paths.
/// Transient failures — timeout / DNS / network / 5xx — get
/// two short retries (0.5 s, 1.5 s) behind a class diagnostic; auth (401) and
/// permission (403) stay terminal and non-retrying, so a verdict-surface 403
/// still shuts the verdict down immediately.
///
/// Scope: ONLY idempotent operations — GET/list, document PATCH (set/merge,
/// no field delta) and query. The token-write increment uses
/// DocumentTransform FieldTransform.Increment (non-idempotent) and must NOT
/// go through this policy.
/// </summary>
internal static class TransientNetworkPolicy
{
    /// <summary>
    /// Class labels are compared with plain string equality in IsTransient, so callers should use
    /// these constants rather than literals.
    /// </summary>
    public const string ClassTimeout = "timeout";
    public const string ClassDns = "dns";
    public const string ClassNetwork = "network";
    public const string ClassOther = "other";

    /// <summary>May retry sequence: initial attempt + 2 retries (0.5 s, 1.5 s).</summary>
    public static readonly TimeSpan[] RetryDelays =
    {
        TimeSpan.FromMilliseconds(500),
        TimeSpan.FromMilliseconds(1500)
    };

    /// <summary>
    /// Maps an exception to its class for diagnostics. Server status-code
    /// checks (5xx retryable; 401/403 terminal) stay at each call site because
    /// they are orthogonal to this exception taxonomy.
    /// </summary>
    public static string Classify(Exception? exception)
    {
        if (exception is null) return ClassOther;
        // TaskCanceledException derives from OperationCanceledException; any cancellation,
        // including one the user asked for, is labelled a timeout and so counts as transient.
        if (exception is TaskCanceledException || exception is OperationCanceledException)
            return ClassTimeout;
        if (exception is HttpRequestException)
        {
            SocketException? socket = FindInner<SocketException>(exception);
            // Only these three socket codes count as DNS; any other HttpRequestException, even one
            // without a socket cause, is labelled network.
            if (socket is not null &&
                (socket.SocketErrorCode == SocketError.HostNotFound ||
                 socket.SocketErrorCode == SocketError.NoData ||
                 socket.SocketErrorCode == SocketError.TryAgain))
            {
                return ClassDns;
            }
            return ClassNetwork;
        }
        // A socket error found under a wrapper other than HttpRequestException is still labelled
        // network, so it is retryable.
        return FindInner<SocketException>(exception) is not null
            ? ClassNetwork
            : ClassOther;
    }

    public static bool IsTransient(string failureClass) =>
        failureClass == ClassTimeout || failureClass == ClassDns || failureClass == ClassNetwork;

    /// <summary>
    /// Best-effort WinRT connectivity probe for the diagnostic class label:
    /// distinguishes "offline" (false) from "online but the call failed"
    /// (true). Never throws; fails open to "connected".
    /// </summary>
    public static bool IsInternetAvailable()
    {
        try
        {
            ConnectionProfile? profile = NetworkInformation.GetInternetConnectionProfile();
            return profile is not null &&
                profile.GetNetworkConnectivityLevel() ==
                    NetworkConnectivityLevel.InternetAccess;
        }
        catch
        {
            // On a failed probe the result is "connected", so the label never claims offline
            // without evidence.
            return true;
        }
    }

    private static T? FindInner<T>(Exception exception) where T : Exception
    {
        Exception? walk = exception;
        // Follows only the InnerException chain; the extra inners of an AggregateException are not
        // searched.
        while (walk is not null)
        {
            if (walk is T match) return match;
            walk = walk.InnerException;
        }
        return null;
    }
}
