/*
 * Retries an async operation up to a configured number of attempts, with an exponentially growing,
 * capped wait between attempts. RetryConfiguration holds the limits and works out each wait.
 * RetryHelper's loop retries only failures that TransientNetworkPolicy classes as transient, and
 * only while attempts remain and the caller has not cancelled. The untyped overload wraps its
 * operation so that it can reuse the typed loop.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using QuadeLia.Services;

namespace QuadeLia.Utils
{
    /// <summary>
    /// Attempts and backoff for the content download calls.
    /// </summary>
    public sealed class RetryConfiguration
    {
        public int MaxAttempts { get; init; }
        public TimeSpan InitialDelay { get; init; }
        public double BackoffMultiplier { get; init; }
        public TimeSpan MaxDelay { get; init; }

        public static RetryConfiguration Default { get; } = new()
        {
            MaxAttempts = 3,
            InitialDelay = TimeSpan.FromMilliseconds(500),
            BackoffMultiplier = 2.0,
            MaxDelay = TimeSpan.FromSeconds(5)
        };

        /// <summary>Fewer, slower attempts for the version checks that run at start.</summary>
        public static RetryConfiguration Conservative { get; } = new()
        {
            MaxAttempts = 2,
            InitialDelay = TimeSpan.FromSeconds(1),
            BackoffMultiplier = 2.0,
            MaxDelay = TimeSpan.FromSeconds(5)
        };

        internal TimeSpan DelayBeforeRetry(int failedAttempt)
        {
            // With Default, failed attempt 1 waits 500 ms and failed attempt 2 waits 1000 ms.
            var delay = InitialDelay.TotalMilliseconds * Math.Pow(BackoffMultiplier, failedAttempt - 1);
            // The cap applies after the power: with Default's numbers, failed attempt 5 would
            // compute 8000 ms and wait 5000 ms.
            return TimeSpan.FromMilliseconds(Math.Min(delay, MaxDelay.TotalMilliseconds));
        }
    }

    /// <summary>
    /// Runs an operation again after a transient failure (timeout, DNS, network, as
    /// TransientNetworkPolicy classes them). Other failures, the caller's cancellation and the
    /// last attempt's failure are thrown to the caller.
    /// </summary>
    public static class RetryHelper
    {
        public static async Task<T> ExecuteWithRetryAsync<T>(
            Func<CancellationToken, Task<T>> operation,
            RetryConfiguration configuration,
            CancellationToken cancellationToken = default)
        {
            // The loop ends only by returning or by an exception the filter lets through, so the
            // last attempt's failure reaches the caller unchanged; a MaxAttempts of 1 or less
            // gives a single try.
            for (var attempt = 1; ; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    return await operation(cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex) when (attempt < configuration.MaxAttempts
                    && !cancellationToken.IsCancellationRequested
                    && TransientNetworkPolicy.IsTransient(TransientNetworkPolicy.Classify(ex)))
                {
                    // The wait observes the token, so cancelling during backoff throws instead of
                    // starting another attempt.
                    await Task.Delay(configuration.DelayBeforeRetry(attempt), cancellationToken).ConfigureAwait(false);
                }
            }
        }

        public static Task ExecuteWithRetryAsync(
            Func<CancellationToken, Task> operation,
            RetryConfiguration configuration,
            CancellationToken cancellationToken = default)
        {
            return ExecuteWithRetryAsync<bool>(async ct =>
            {
                await operation(ct).ConfigureAwait(false);
                return true;
            }, configuration, cancellationToken);
        }
    }
}
