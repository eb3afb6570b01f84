using System;

namespace QuadeLia.Views.Tests.PBM.ACTSimulator.Engine;

/// <summary>Pass targets: minimum accuracy and maximum average reaction time.</summary>
public record struct ACTPassTargets(int AccuracyPct, int AvgReactionCentis);

public static class ACTScoring
{
    /// <summary>Round half away from zero for non-negative integer numerator and denominator.</summary>
    public static int RoundHalfUp(int numerator, int denominator)
    {
        // The exception is thrown for either a bad denominator or a negative numerator, though the
        // parameter name given is always the denominator.
        if (denominator <= 0 || numerator < 0)
            throw new ArgumentOutOfRangeException(nameof(denominator),
                "RoundHalfUp needs a positive denominator and a non-negative numerator");
        // Integer form of rounding n/d half up. For example, 7/2 gives (14+2)/4 = 4, and 5/3 gives
        // (10+3)/6 = 2. It can overflow once 2·numerator passes int.MaxValue.
        return (2 * numerator + denominator) / (2 * denominator);
    }

    public static int Milliseconds(double seconds) => WholeMilliseconds(seconds * 1000);

    /// <summary>
    /// Rounds to whole milliseconds; 0 for non-finite or non-positive values.
    /// </summary>
    public static int WholeMilliseconds(double milliseconds)
    {
        if (double.IsNaN(milliseconds) || double.IsInfinity(milliseconds) || milliseconds <= 0)
            return 0;
        // Halves round away from zero, so 249.5 becomes 250.
        return (int)Math.Round(milliseconds, MidpointRounding.AwayFromZero);
    }
}

/// <summary>
/// Right/wrong presses and reaction times for one timed attempt of
/// <see cref="PlannedSeconds"/>.
/// </summary>
public sealed record ACTAttemptTally
{
    public ACTAttemptTally(int plannedSeconds)
    {
        PlannedSeconds = plannedSeconds;
    }

    public int Right { get; private set; }
    public int Wrong { get; private set; }
    public int ReactionMsTotal { get; private set; }
    public int PlannedSeconds { get; private set; }

    public void Add(bool correct, int reactionMs)
    {
        if (correct) Right++;
        else Wrong++;
        // Negative reaction times are clamped to 0 so they cannot lower the total.
        ReactionMsTotal += Math.Max(0, reactionMs);
    }

    public int Answered => Right + Wrong;

    /// <summary>Right minus wrong.</summary>
    public int Score => Right - Wrong;

    /// <summary>Rounded from 100×Right/Answered; 0 when nothing was answered.</summary>
    public int AccuracyPct =>
        Answered == 0 ? 0 : ACTScoring.RoundHalfUp(100 * Right, Answered);

    /// <summary>Rounded from ReactionMsTotal/Answered [ms]; 0 when nothing was answered.</summary>
    public int AvgReactionMs =>
        Answered == 0 ? 0 : ACTScoring.RoundHalfUp(ReactionMsTotal, Answered);

    /// <summary>Same value expressed in centiseconds ([cs]) for the pass-target comparison.</summary>
    public int AvgReactionCentis => ACTScoring.RoundHalfUp(AvgReactionMs, 10);

    /// <summary>
    /// An attempt with no answers fails, even against a 0% accuracy target.
    /// </summary>
    public bool MeetsAccuracy(ACTPassTargets targets) =>
        Answered > 0 && AccuracyPct >= targets.AccuracyPct;

    /// <summary>Requires at least one answer; avg reaction is not reported without answers.</summary>
    public bool MeetsReaction(ACTPassTargets targets) =>
        Answered > 0 && AvgReactionCentis <= targets.AvgReactionCentis;

    public bool Passed(ACTPassTargets targets) =>
        MeetsAccuracy(targets) && MeetsReaction(targets);

    /// <summary>Independent copy for attempt records stored in run results.</summary>
    public ACTAttemptTally Copy() => this with { };
}
