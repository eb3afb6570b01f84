/*
 * Builds the summary tiles that show how each simulator in a plan went. TilesForPlan indexes the
 * review legs by plan code and then walks the ordered codes from
 * FullAstbSimulatorReviewUi.PlanSimulatorCodes, giving one tile per code. A code with a matching
 * leg goes through TileForLeg, and any other code gets a grey placeholder. TileForLeg dispatches
 * on the upper-cased code to a per-simulator builder, which picks the metric lines and a pass or
 * fail border colour. Each builder falls back to the placeholder when its own payload is absent.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using QuadeLia.Views.Tests.PBM.ACTSimulator.Engine;
using QuadeLia.Views.Tests.PBM.RCSimulator.Models;

namespace QuadeLia.Models;

/// <summary>
/// Port of android FullAstbSimulatorSynopsisMetrics.
/// </summary>
public static class FullAstbSimulatorSynopsisMetrics
{
    private const double UavMinimumRatio = 0.8;
    private const double UavMaximumAverageReactionSeconds = 2.5;

    public static IReadOnlyList<FullAstbSimulatorSynopsisTileModel> TilesForPlan(
        IReadOnlyList<string>? planCodes,
        IReadOnlyList<FullAstbSimulatorReviewLeg>? legs)
    {
        // A null list counts as empty, and legs that are null or have a blank code are dropped.
        // Codes are matched case-insensitively, and only the first leg per code is kept, so legs
        // "uav" then "UAV" yield one entry holding the "uav" leg.
        var byCode = (legs ?? Array.Empty<FullAstbSimulatorReviewLeg>())
            .Where(l => l != null && !string.IsNullOrWhiteSpace(l.PlanCode))
            .GroupBy(l => l.PlanCode, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        var result = new List<FullAstbSimulatorSynopsisTileModel>();
        // Tile order and membership come from PlanSimulatorCodes, not from the legs, so a leg
        // whose code is not listed there produces no tile.
        foreach (var code in FullAstbSimulatorReviewUi.PlanSimulatorCodes(planCodes))
        {
            result.Add(byCode.TryGetValue(code, out var leg)
                ? TileForLeg(leg)
                : MissingTile(code));
        }
        return result;
    }

    public static FullAstbSimulatorSynopsisTileModel TileForLeg(FullAstbSimulatorReviewLeg leg)
    {
        // A null leg or a null code falls to the default branch and gives a "SIMULATOR"
        // placeholder. An unknown code such as "xyz" gives an "XYZ" placeholder.
        return leg?.PlanCode?.ToUpperInvariant() switch
        {
            "UAV" => BuildUav(leg),
            "TI" => BuildTi(leg),
            "DLT" => BuildDlt(leg),
            "RC" => BuildRc(leg),
            "ACT" => BuildAct(leg),
            _ => MissingTile(leg?.PlanCode ?? "Simulator")
        };
    }

    /// <summary>
    /// The grey border matches the tile model's default, and a null code is shown as "SIM".
    /// </summary>
    private static FullAstbSimulatorSynopsisTileModel MissingTile(string code) =>
        new()
        {
            PlanCode = code?.ToUpperInvariant() ?? "SIM",
            MetricLines = new[] { "Results not found on this device." },
            BorderColorHex = "#999999"
        };

    private static FullAstbSimulatorSynopsisTileModel BuildUav(FullAstbSimulatorReviewLeg leg)
    {
        var uav = leg.Uav;
        if (uav == null) return MissingTile("UAV");
        var hasReaction = uav.CorrectTargets > 0;
        var average = uav.AverageTimePerCorrectTarget;
        // All three conditions must hold: accuracy of at least 0.8, at least one correct target,
        // and an average strictly below 2.5 s. An average of exactly 2.50 s therefore fails.
        var passes = uav.AccuracyPercentage >= UavMinimumRatio && hasReaction && average < UavMaximumAverageReactionSeconds;
        // With no correct targets there is no meaningful average, so "NA" is shown. Formatting
        // uses the invariant culture, so the decimal separator is always a dot.
        var reactionText = hasReaction
            ? average.ToString("F2", CultureInfo.InvariantCulture)
            : "NA";
        return new FullAstbSimulatorSynopsisTileModel
        {
            PlanCode = "UAV",
            BorderColorHex = passes ? "#3FD000" : "#C91600",
            MetricLines = new[]
            {
                $"Ratio of Correct Targets Selected {uav.CorrectTargets}/{uav.TotalTargets}",
                "Average Reaction Time (s): " + reactionText
            }
        };
    }

    private static FullAstbSimulatorSynopsisTileModel BuildTi(FullAstbSimulatorReviewLeg leg)
    {
        var ti = leg.Ti;
        if (ti == null) return MissingTile("TI");
        var lines = new List<string>
        {
            $"Ratio of Correct Answers Selected {ti.CorrectIdentifications}/{ti.TotalQuestions}"
        };
        // The reaction line is left out when the stored average is zero or negative.
        if (ti.AverageReactionTime > 0)
            lines.Add($"Average Reaction Time (s): {ti.AverageReactionTime:F2}");
        // The TI record supplies its own border colour, and red is used only when that colour is
        // null.
        return new FullAstbSimulatorSynopsisTileModel
        {
            PlanCode = "TI",
            BorderColorHex = ti.ScoreColorHex ?? "#C91600",
            MetricLines = lines
        };
    }

    private static FullAstbSimulatorSynopsisTileModel BuildDlt(FullAstbSimulatorReviewLeg leg)
    {
        var dlt = leg.Dlt;
        if (dlt == null) return MissingTile("DLT");
        // The tile passes only when both ears' stored colours equal the green hex, ignoring case.
        var passed = string.Equals(dlt.LeftEarScoreColorHex, "#3FD000", StringComparison.OrdinalIgnoreCase)
                     && string.Equals(dlt.RightEarScoreColorHex, "#3FD000", StringComparison.OrdinalIgnoreCase);
        return new FullAstbSimulatorSynopsisTileModel
        {
            PlanCode = "DLT",
            BorderColorHex = passed ? "#3FD000" : "#C91600",
            MetricLines = new[]
            {
                "Left Ear " + dlt.FormattedLeftEarPercentage,
                "Right Ear " + dlt.FormattedRightEarPercentage
            }
        };
    }

    private static FullAstbSimulatorSynopsisTileModel BuildRc(FullAstbSimulatorReviewLeg leg)
    {
        var exam = leg.Rc?.RcFullExamData;
        if (exam == null) return MissingTile("RC");
        // The block counts are display only, because the border follows OverallPassed rather than
        // the passed-to-tested ratio.
        var (passed, tested) = RCFullResultDisplay.CountPassedBlocks(exam);
        var lines = new List<string> { $"Blocks Passed {passed} of {tested}" };
        lines.Add("Overall " + (exam.OverallPassed ? "PASSED" : "FAILED"));
        return new FullAstbSimulatorSynopsisTileModel
        {
            PlanCode = "RC",
            BorderColorHex = exam.OverallPassed ? "#3FD000" : "#C91600",
            MetricLines = lines
        };
    }

    private static FullAstbSimulatorSynopsisTileModel BuildAct(FullAstbSimulatorReviewLeg leg)
    {
        // A missing ACT payload or a null attempt list is treated as empty and produces the
        // placeholder.
        var attempts = leg.Act?.Attempts ?? Array.Empty<ACTSessionRecord.Attempt>();
        if (attempts.Count == 0) return MissingTile("ACT");
        var lines = new List<string>();
        // At most two attempts are listed, but the verdict below covers every attempt. With three
        // attempts where only the third failed, two lines are shown and the border is red.
        for (var i = 0; i < attempts.Count && i < 2; i++)
        {
            // An attempt with no recorded accuracy shows "--%".
            var pct = attempts[i].Accuracy.HasValue ? $"{attempts[i].Accuracy!.Value}%" : "--%";
            lines.Add($"Attempt {i + 1} {pct}");
        }
        // Passed is compared with true, so an attempt whose Passed is null counts as a failure.
        var passed = attempts.All(a => a.Passed == true);
        return new FullAstbSimulatorSynopsisTileModel
        {
            PlanCode = "ACT",
            BorderColorHex = passed ? "#3FD000" : "#C91600",
            MetricLines = lines
        };
    }
}

/// <summary>
/// Holds one immutable tile. When a property is not set, the code is empty, there are no lines and
/// the border is grey.
/// </summary>
public sealed class FullAstbSimulatorSynopsisTileModel
{
    public string PlanCode { get; init; } = string.Empty;
    public IReadOnlyList<string> MetricLines { get; init; } = new List<string>();
    public string BorderColorHex { get; init; } = "#999999";
}
