using System;
using System.Threading;
using System.Threading.Tasks;

namespace QuadeLia.Services;

/// <summary>What a page should do once the submit-time read has answered.</summary>
public readonly struct CoachingSubmitResult(CoachingSubmitOutcome outcome,
                                            CoachingAvailabilityStatus status,
                                            bool stillShowing)
{
    public CoachingSubmitOutcome Outcome { get; } = outcome;
    public CoachingAvailabilityStatus Status { get; } = status;
    /// <summary>False when the page closed, left this screen, or another attempt took over.</summary>
    public bool StillShowing { get; } = stillShowing;

    /// <summary>
    /// A booking is sent whenever the check didn't block, even when the page is gone; only what is
    /// shown depends on StillShowing.
    /// </summary>
    public bool SendBooking => Outcome == CoachingSubmitOutcome.Proceed;
    public bool ShowSubmittedScreen => Outcome == CoachingSubmitOutcome.Proceed && StillShowing;
    public bool ShowPausedPage => Outcome == CoachingSubmitOutcome.Block && StillShowing;
    /// <summary>
    /// The button comes back on every block, even a superseded one, so a stale attempt cannot leave
    /// it disabled.
    /// </summary>
    public bool RestoreSubmitButton => Outcome == CoachingSubmitOutcome.Block;
}

/// <summary>
/// Checks availability as a submit is made. Only the latest attempt counts as still showing;
/// a superseded attempt is reported as no longer showing.
/// </summary>
public sealed class CoachingSubmitGate
{
    /// <summary>
    /// Begin and Detach both bump this counter, so any attempt number taken earlier stops matching
    /// IsCurrent.
    /// </summary>
    private int _attempt;

    /// <summary>Starts one submit attempt; any earlier attempt is no longer current.</summary>
    public int Begin() => Interlocked.Increment(ref _attempt);

    /// <summary>
    /// Takes attempts off the air before the page is disposed, so a read that finishes
    /// late is ignored as stale instead of reading a disposed visual element.
    /// </summary>
    public void Detach() => Interlocked.Increment(ref _attempt);

    public bool IsCurrent(int attempt) => Volatile.Read(ref _attempt) == attempt;

    /// <summary>
    /// One read through the same reader the page uses, made right before the booking is sent.
    /// </summary>
    /// <param name="isScreenShowing">
    /// Asked once the read has answered. Read before awaiting, a tap to Home during this window
    /// would still have the success screen put back on top of Home.
    /// </param>
    public async Task<CoachingSubmitResult> CheckAsync(CoachingAvailabilityReader reader, int attempt,
                                                       Func<bool> isScreenShowing = null)
    {
        // Null here, meaning no clear answer, goes on to Proceed through ShouldBlockSubmit.
        CoachingAvailabilityStatus status = await reader.ReadForSubmitAsync();
        CoachingSubmitOutcome outcome = CoachingAvailabilityRules.ShouldBlockSubmit(status)
            ? CoachingSubmitOutcome.Block
            : CoachingSubmitOutcome.Proceed;
        // isScreenShowing is called only after the await and only while the attempt is still
        // current; with no callback, a current attempt counts as showing.
        return new CoachingSubmitResult(outcome, status, IsCurrent(attempt) && (isScreenShowing?.Invoke() ?? true));
    }
}
