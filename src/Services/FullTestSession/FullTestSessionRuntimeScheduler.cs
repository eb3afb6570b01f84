/*
 * Runs background drain passes one at a time, folding any number of requests made during a pass
 * into a single follow-up pass. State under _gate records whether a loop task is alive, whether
 * work is pending, and a generation counter. Start and Stop bump the generation, so a loop from an
 * earlier lifetime exits without touching the new one. A semaphore serialises loop passes with
 * DrainNowAsync. After each pass the loop stops on owner change or waits and re-requests on a
 * retry hint; after an unexpected exception it waits the first retry delay and restarts.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace QuadeLia.Services.FullTestSession;

/// <summary>
/// Coalesces launch, network, sync, and transition drain requests into at
/// most one active prefix pass. Every delayed retry request re-enters the
/// full bounded pass and its payload-scan budget.
/// </summary>
public sealed class FullTestSessionRuntimeScheduler : IDisposable
{
    private readonly IFullTestSessionDrainPass _drain;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly object _gate = new();
    /// <summary>
    /// Held for each RunAsync call, whether by the loop or by DrainNowAsync, so passes never
    /// overlap.
    /// </summary>
    private readonly SemaphoreSlim _passGate = new(1, 1);
    private CancellationTokenSource _lifetime = new();
    private bool _running;
    /// <summary>
    /// Cleared before each pass, so any number of requests arriving during a pass cause exactly one
    /// more pass.
    /// </summary>
    private bool _requested;
    /// <summary>
    /// Starts true, so Request does nothing until Start has been called.
    /// </summary>
    private bool _stopped = true;
    private bool _paused;
    /// <summary>
    /// Each loop keeps the value it was launched with; a mismatch tells it that its lifetime has
    /// ended.
    /// </summary>
    private int _generation;

    public FullTestSessionRuntimeScheduler(
        IFullTestSessionDrainPass drain,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _drain = drain ?? throw new ArgumentNullException(nameof(drain));
        _delay = delay ?? Task.Delay;
    }

    /// <summary>
    /// From a stopped, paused or cancelled state, this opens a new lifetime with a new generation
    /// and token. _running is reset, so a fresh loop launches even if the old one has not exited
    /// yet.
    /// </summary>
    public void Start()
    {
        lock (_gate)
        {
            if (_stopped || _paused || _lifetime.IsCancellationRequested)
            {
                _stopped = false;
                _paused = false;
                _requested = true;
                _generation++;
                _lifetime = new CancellationTokenSource();
                _running = false;
                EnsureLoopLocked();
                return;
            }
            _requested = true;
            EnsureLoopLocked();
        }
    }

    /// <summary>
    /// The token stays uncancelled, so a pass in progress finishes and the loop exits at its next
    /// check; only Start resumes it.
    /// </summary>
    public void Pause()
    {
        lock (_gate)
        {
            _paused = true;
            _requested = false;
        }
    }

    public void Request()
    {
        lock (_gate)
        {
            if (_stopped || _paused) return;
            _requested = true;
            EnsureLoopLocked();
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            _stopped = true;
            _requested = false;
            _running = false;
            // Bumping the generation keeps the old loop's finally from clearing _running after a
            // later Start.
            _generation++;
            _lifetime.Cancel();
        }
    }

    /// <summary>
    /// Owner-transition barrier. After the currently-running pass exits,
    /// this runs one synchronous-to-waiter owner-scoped pass while new
    /// background requests remain coalesced behind the pass gate.
    /// </summary>
    public async Task<FullTestSessionDrainResult> DrainNowAsync(
        CancellationToken cancellationToken)
    {
        // Waits behind any loop pass. It does not check stopped or paused, so it runs even while
        // the loop is inactive.
        await _passGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await _drain.RunAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _passGate.Release();
        }
    }

    private void EnsureLoopLocked()
    {
        if (_running) return;
        _running = true;
        int generation = _generation;
        CancellationToken token = _lifetime.Token;
        _ = Task.Run(() => LoopAsync(generation, token));
    }

    private async Task LoopAsync(int generation, CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                lock (_gate)
                {
                    // A stale loop leaves _running alone, because the flag now belongs to the
                    // newer generation's loop.
                    if (_generation != generation || _stopped || _paused)
                    {
                        if (_generation == generation) _running = false;
                        return;
                    }
                    if (!_requested)
                    {
                        _running = false;
                        return;
                    }
                    _requested = false;
                }

                await _passGate.WaitAsync(cancellationToken).ConfigureAwait(false);
                FullTestSessionDrainResult result;
                try
                {
                    result = await _drain.RunAsync(cancellationToken).ConfigureAwait(false);
                }
                finally
                {
                    _passGate.Release();
                }

                if (cancellationToken.IsCancellationRequested) return;
                if (result.OwnerChanged)
                {
                    lock (_gate)
                    {
                        if (_generation == generation) _running = false;
                    }
                    return;
                }
                // After the delay the request flag is set again, so the next iteration runs a full
                // pass.
                if (result.RetryAfter.HasValue)
                {
                    await _delay(result.RetryAfter.Value, cancellationToken)
                        .ConfigureAwait(false);
                    lock (_gate)
                    {
                        if (_generation != generation || _stopped || _paused)
                        {
                            return;
                        }
                        _requested = true;
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
            // An unexpected error waits the first retry delay, then re-enters the loop in this
            // task if the lifetime is still current.
            try
            {
                await _delay(
                    FullTestSessionRetryPolicy.DelayForAttempt(0),
                    cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            lock (_gate)
            {
                if (_generation != generation || _stopped || _paused) return;
                _requested = true;
            }
            await LoopAsync(generation, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            lock (_gate)
            {
                if (_generation == generation) _running = false;
            }
        }
    }

    public void Dispose()
    {
        Stop();
        _passGate.Dispose();
        _lifetime.Dispose();
    }
}
