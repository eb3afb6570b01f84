using System;
using System.Threading;
using System.Threading.Tasks;

namespace QuadeLia.Services;

/// <summary>
/// Reads the dashboard's live coaching pause through one shared call, so every coaching page
/// shows the same thing at the same time. All error handling happens here, in one place: a read
/// that gives no clear answer keeps the last clear one, or shows the page as open.
/// </summary>
public sealed class CoachingAvailabilityReader
{
    private readonly Func<CancellationToken, Task<CoachingAvailabilityReply>> _call;
    private readonly TimeSpan _limit;
    // Optional debug override; not read here.
    private readonly Func<string> _debugOverride;

    private readonly object _lock = new();
    private CoachingAvailabilityStatus _lastResolved;
    private long _readsStarted;
    private long _lastResolvedRead;

    public CoachingAvailabilityReader(
        Func<CancellationToken, Task<CoachingAvailabilityReply>> call,
        TimeSpan limit,
        Func<string> debugOverride = null)
    {
        _call = call ?? throw new ArgumentNullException(nameof(call));
        _limit = limit;
        _debugOverride = debugOverride;
    }

    /// <summary>
    /// The last clear answer from the server. Null until a clear answer gets through.
    /// </summary>
    public CoachingAvailabilityStatus LastResolved { get { lock (_lock) return _lastResolved; } }

    /// <summary>
    /// What the page knows now. A failed, timed-out, or ambiguous read keeps the last clear
    /// answer, or shows coaching as available when there is none.
    /// </summary>
    public async Task<CoachingAvailabilityStatus> ReadForPageAsync()
    {
        // ConfigureAwait(false) means the caller may resume off the UI thread.
        CoachingAvailabilityStatus fromServer = await ReadServerAsync().ConfigureAwait(false);
        lock (_lock)
        {
            // The page keeps the newest clear answer. A stale challenger never erases it.
            return fromServer ?? CoachingAvailabilityRules.ResolveAfterReadFailure(_lastResolved);
        }
    }

    /// <summary>
    /// The read the service makes right before storing a booking. Null when the read
    /// gives no clear answer.
    /// </summary>
    public Task<CoachingAvailabilityStatus> ReadForSubmitAsync() => ReadServerAsync();

    private async Task<CoachingAvailabilityStatus> ReadServerAsync()
    {
        // Each read records where it started. A read can finish before an older one
        // that is still in flight, so the start order, not the arrival order, decides
        // which answer is kept.
        long read = Interlocked.Increment(ref _readsStarted);
        CoachingAvailabilityStatus answer = null;
        using (var cts = new CancellationTokenSource())
        {
            try
            {
                Task<CoachingAvailabilityReply> call = _call(cts.Token);
                // The delay task is never cancelled, so a fast call leaves a timer running until
                // _limit elapses; it holds no other state.
                Task timeout = Task.Delay(_limit);
                if (await Task.WhenAny(call, timeout).ConfigureAwait(false) != call)
                {
                    // Leave the call to finish on its own; cancel it so its network work
                    // stops when it can, and observe any failure it still raises.
                    cts.Cancel();
                    ObserveLateFailure(call);
                    return null;
                }
                // A thrown call and a bad reply both end as null: the catch below covers the
                // throw, ResolveWindowsReply the reply.
                answer = CoachingAvailabilityRules.ResolveWindowsReply(await call.ConfigureAwait(false));
            }
            catch (Exception)
            {
                return null; // any way the call can fail → unknown
            }
        }

        if (answer != null)
        {
            // A clear answer is written only here, by the newest read that has
            // one. A failed or timed-out read writes nothing at all.
            Remember(answer, read);
        }
        return answer;
    }

    private void Remember(CoachingAvailabilityStatus status, long read)
    {
        lock (_lock)
        {
            // Strictly greater, so an older read arriving late never overwrites a newer clear
            // answer.
            if (read > _lastResolvedRead)
            {
                _lastResolved = status;
                _lastResolvedRead = read;
            }
        }
    }

    // Reads any failure a call left behind once it has finished, so nothing reports as
    // unobserved without the caller ever waiting on it.
    private static void ObserveLateFailure(Task task)
        => task.ContinueWith(
            t => t.Exception,
            TaskContinuationOptions.NotOnRanToCompletion
          | TaskContinuationOptions.NotOnCanceled
          | TaskContinuationOptions.ExecuteSynchronously);

}
