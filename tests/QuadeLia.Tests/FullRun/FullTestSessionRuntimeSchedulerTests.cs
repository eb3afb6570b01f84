/*
 * Checks that calling Start after Pause while a drain pass is still running makes the scheduler
 * run one more pass once the first one ends. HeldDrain blocks each pass until the test completes
 * its Release slot, which lets the test place Pause and Start inside the first pass.
 */
using QuadeLia.Services.FullTestSession;
using Xunit;

namespace QuadeLia.Tests.FullRun;

public class FullTestSessionRuntimeSchedulerTests
{
    [Fact]
    public async Task StartAfterAPauseDuringAPassRunsAnotherPass()
    {
        var drain = new HeldDrain();
        using var scheduler = new FullTestSessionRuntimeScheduler(drain);

        scheduler.Start();
        // The five-second bound turns a pass that never starts into a TimeoutException rather than
        // a hung test.
        await drain.Started[0].Task.WaitAsync(TimeSpan.FromSeconds(5));
        scheduler.Pause();
        scheduler.Start();
        // The first pass is released only after both Pause and Start have been called, so both
        // calls land while it is running.
        drain.Release[0].SetResult();

        // The test passes only if a second pass starts; if the scheduler dropped the Start, this
        // wait times out.
        await drain.Started[1].Task.WaitAsync(TimeSpan.FromSeconds(5));
        drain.Release[1].SetResult();
    }

    /// <summary>A drain pass that reports when it starts and finishes only when released.</summary>
    private sealed class HeldDrain : IFullTestSessionDrainPass
    {
        private int _passes;
        /// <summary>
        /// Three slots per array; a fourth pass would index past the end and throw.
        /// </summary>
        public readonly TaskCompletionSource[] Started = { new(), new(), new() };
        public readonly TaskCompletionSource[] Release = { new(), new(), new() };

        public async Task<FullTestSessionDrainResult> RunAsync(CancellationToken cancellationToken)
        {
            // Interlocked.Increment gives a zero-based pass index even if passes overlap on
            // different threads.
            int pass = Interlocked.Increment(ref _passes) - 1;
            Started[pass].SetResult();
            await Release[pass].Task;
            return new FullTestSessionDrainResult();
        }
    }
}
