/*
 * Condenses a TIGameResults into whole-number counts for storage. Reaction time becomes whole
 * milliseconds and the score becomes a whole percent, both rounding midpoints away from zero.
 * FromResults never sets EndReason; callers assign one of the constants below.
 */
using System;

namespace QuadeLia.Views.Tests.PBM.TISimulator.Models;

/// <summary>
/// Whole-number counts and end-reason for a Table of Figures full-mode run.
/// UI percentages may remain decimal; persisted values are integers.
/// </summary>
public class TIFullSessionStats
{
    /// <summary>
    /// Values intended for EndReason.
    /// </summary>
    public const string EndReasonCompleted = "completed";
    public const string EndReasonUserExitToMenu = "user_exit_to_menu";
    public const string EndReasonInterrupted = "interrupted";

    /// <summary>Questions shown.</summary>
    public int ItemsPresented { get; set; }
    public int ItemsAnswered { get; set; }
    public int ItemsCorrect { get; set; }
    public int ItemsTimedOut { get; set; }
    public int? AverageReactionMs { get; set; }
    public int? ScorePercent { get; set; }
    public string? EndReason { get; set; }

    /// <summary>
    /// For example, 1.2345 seconds gives 1234.5, which rounds to 1235 ms.
    /// </summary>
    public static int WholeMilliseconds(double seconds) =>
        (int)Math.Round(seconds * 1000.0, MidpointRounding.AwayFromZero);

    /// <summary>
    /// For example, 66.5 gives 67 and 66.4 gives 66.
    /// </summary>
    public static int WholePercent(double percent) =>
        (int)Math.Round(percent, MidpointRounding.AwayFromZero);

    /// <summary>
    /// A null results argument gives zero counts and null averages and score.
    /// </summary>
    public static TIFullSessionStats FromResults(TIGameResults? results)
    {
        if (results == null)
            return new TIFullSessionStats();

        var answered = 0;
        var timedOut = 0;
        // A question counts as answered when UserAnswer has a value and as timed out otherwise, so
        // ItemsAnswered + ItemsTimedOut equals QuestionResults.Count.
        foreach (var q in results.QuestionResults)
        {
            if (q.UserAnswer.HasValue)
                answered++;
            else
                timedOut++;
        }

        // ItemsPresented comes from TotalQuestions, not from the loop count. Average and score
        // stay null when there is nothing to average or divide by.
        return new TIFullSessionStats
        {
            ItemsPresented = results.TotalQuestions,
            ItemsAnswered = answered,
            ItemsCorrect = results.CorrectAnswers,
            ItemsTimedOut = timedOut,
            AverageReactionMs = answered > 0
                ? WholeMilliseconds(results.AverageReactionTime)
                : null,
            ScorePercent = results.TotalQuestions > 0
                ? WholePercent(results.ScorePercentage)
                : null
        };
    }
}
