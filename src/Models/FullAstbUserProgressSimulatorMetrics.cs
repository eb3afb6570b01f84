/*
 * Turns one stored simulator record into a compact line for a session card. Each From method fills
 * Line1 and Line2 with short values, chooses a Green or Red border (or takes the record's own
 * colour) and stamps the given date. The UAV and DLT pass rules match the synopsis tiles, while
 * the RC line adds per-block detail when full exam data exists. ACT lines show at most two
 * attempts, and an empty ACT record gives a grey placeholder line.
 */
using System;
using System.Linq;
using QuadeLia.Views.Tests.PBM.ACTSimulator.Engine;
using QuadeLia.Views.Tests.PBM.RCSimulator.Models;

namespace QuadeLia.Models;

/// <summary>Builds compact simulator lines for session cards (aligned to Mobile Info).</summary>
public static class FullAstbUserProgressSimulatorMetrics
{
    public const string Green = "#3FD000";
    public const string Red = "#C91600";
    private const double UavMinimumRatio = 0.8;
    private const double UavMaximumAverageReactionSeconds = 2.5;

    public static FullAstbUserProgressSimulatorLine FromUav(UAVTestData row, DateTime dateTaken)
    {
        var hasReaction = row.CorrectTargets > 0;
        var avg = row.AverageTimePerCorrectTarget;
        // To pass, accuracy must be at least 0.8, at least one target must be correct, and the
        // average must be strictly below 2.5 s. Line2 stays empty when there are no correct
        // targets.
        var passes = row.AccuracyPercentage >= UavMinimumRatio && hasReaction
                     && avg < UavMaximumAverageReactionSeconds;
        return new FullAstbUserProgressSimulatorLine
        {
            PlanCode = "UAV",
            Line1 = $"{row.CorrectTargets}/{row.TotalTargets}",
            Line2 = hasReaction ? $"RT {avg:F2} s" : string.Empty,
            BorderColorHex = passes ? Green : Red,
            DateTaken = dateTaken
        };
    }

    /// <summary>
    /// The border is copied as is from the record's ScoreColorHex, and Line2 is empty when the
    /// average reaction time is not positive.
    /// </summary>
    public static FullAstbUserProgressSimulatorLine FromTi(TerrainIdentificationTestData row, DateTime dateTaken)
    {
        return new FullAstbUserProgressSimulatorLine
        {
            PlanCode = "TI",
            Line1 = $"{row.CorrectIdentifications}/{row.TotalQuestions}",
            Line2 = row.AverageReactionTime > 0 ? $"RT {row.AverageReactionTime:F2} s" : string.Empty,
            BorderColorHex = row.ScoreColorHex,
            DateTaken = dateTaken
        };
    }

    public static FullAstbUserProgressSimulatorLine FromDlt(DichoticListeningTestData row, DateTime dateTaken)
    {
        // The line passes only when both ears' stored colours equal Green, ignoring case.
        var passed = string.Equals(row.LeftEarScoreColorHex, Green, StringComparison.OrdinalIgnoreCase)
                     && string.Equals(row.RightEarScoreColorHex, Green, StringComparison.OrdinalIgnoreCase);
        return new FullAstbUserProgressSimulatorLine
        {
            PlanCode = "DLT",
            Line1 = "L " + row.FormattedLeftEarPercentage,
            Line2 = "R " + row.FormattedRightEarPercentage,
            BorderColorHex = passed ? Green : Red,
            DateTaken = dateTaken
        };
    }

    public static FullAstbUserProgressSimulatorLine FromRc(RearCockpitGameData row, DateTime dateTaken)
    {
        var exam = row.RcFullExamData;
        // Full exam data takes priority and gives a verdict, a block ratio and extra lines from
        // BlockFourLines. Without it, the line falls back to the score percentage and the record's
        // own colour.
        if (exam != null)
        {
            var (passed, tested) = RCFullResultDisplay.CountPassedBlocks(exam);
            return new FullAstbUserProgressSimulatorLine
            {
                PlanCode = "RC",
                Line1 = exam.OverallPassed ? "PASSED" : "FAILED",
                Line2 = $"{passed}/{tested} blocks",
                MoreLines = RCFullResultDisplay.BlockFourLines(exam),
                BorderColorHex = exam.OverallPassed ? Green : Red,
                DateTaken = dateTaken
            };
        }
        return new FullAstbUserProgressSimulatorLine
        {
            PlanCode = "RC",
            Line1 = row.FormattedScorePercentage,
            Line2 = string.Empty,
            BorderColorHex = row.ScoreColorHex,
            DateTaken = dateTaken
        };
    }

    public static FullAstbUserProgressSimulatorLine FromAct(ACTSessionRecord session, DateTime dateTaken)
    {
        // A null session or a null attempt list is treated as empty and gives a neutral grey line
        // instead of a verdict.
        var attempts = session?.Attempts ?? Array.Empty<ACTSessionRecord.Attempt>();
        if (attempts.Count == 0)
        {
            return new FullAstbUserProgressSimulatorLine
            {
                PlanCode = "ACT",
                Line1 = "Results saved",
                Line2 = "on this device",
                BorderColorHex = "#999999",
                DateTaken = dateTaken
            };
        }

        // Only the first two attempts are shown, but the pass verdict covers every attempt, and a
        // null Passed counts as a failure.
        var a1 = FormatAttempt(attempts.ElementAtOrDefault(0), 1);
        var a2 = attempts.Count > 1 ? FormatAttempt(attempts.ElementAt(1), 2) : string.Empty;
        var passed = attempts.All(a => a.Passed == true);
        return new FullAstbUserProgressSimulatorLine
        {
            PlanCode = "ACT",
            Line1 = a1,
            Line2 = a2,
            BorderColorHex = passed ? Green : Red,
            DateTaken = dateTaken
        };
    }

    /// <summary>
    /// Returns an empty string for a null attempt. Accuracy 87 for attempt 1 gives "A1 87%", and a
    /// missing accuracy gives "A1 --", with no percent sign.
    /// </summary>
    private static string FormatAttempt(ACTSessionRecord.Attempt attempt, int number)
    {
        if (attempt == null) return string.Empty;
        var pct = attempt.Accuracy.HasValue ? $"{attempt.Accuracy.Value}%" : "--";
        return $"A{number} {pct}";
    }
}
