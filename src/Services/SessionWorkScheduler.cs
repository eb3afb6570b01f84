using System;
using System.Threading;
using System.Threading.Tasks;

namespace QuadeLia.Services;

/// <summary>
/// Timing seam for session-owned background work (token refresh, entitlement and progress sync).
/// The default runs everything at once on real time; a test scheduler overrides the hooks to hold
/// work before its commit, skip delays or fire timers by hand.
/// </summary>
internal class SessionWorkScheduler
{
    /// <summary>Runs just before a piece of work commits its result; the tag names the work.</summary>
    internal virtual Task BeforeCommit(string tag) => Task.CompletedTask;

    internal virtual Task Delay(TimeSpan delay) => Task.Delay(delay);

    /// <summary>
    /// Starts a timer that runs the callback after dueTime and then every period. Disposing the
    /// result stops it.
    /// </summary>
    internal virtual IDisposable StartTimer(Func<Task> callback, TimeSpan dueTime, TimeSpan period)
    {
        return new Timer(_ => _ = callback(), null, dueTime, period);
    }

    /// <summary>Called when a queued piece of work has finished, whatever its outcome.</summary>
    internal virtual void WorkCompleted(string tag)
    {
    }
}
