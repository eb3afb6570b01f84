using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace QuadeLia.Views.Tests.PBM.DLTSimulator.Models;

/// <summary>
/// The fixed shape of a full run: two sessions of 90 seconds (180 seconds in all) with a break
/// between them, each ear passing at 80%.
/// </summary>
public static class DLTFullProfile
{
    public const int EffectiveSecondsPerSession = 90;
    public const int PassThresholdPercent = 80;
}

/// <summary>
/// Where a full run stands: session 1, the break, session 2, then done (or cancelled).
/// </summary>
public enum DLTFullModePhase
{
    NotStarted,
    Session1,
    Break,
    Session2,
    Completed,
    Cancelled
}

/// <summary>
/// One ear's result over both sessions of a full run.
/// </summary>
public class DLTEarModeResult
{
    public int TargetsPlayed { get; set; }
    public int TargetsCorrect { get; set; }
    /// <summary>Percent correct, 0 when no target was played in this ear.</summary>
    public double Score { get; set; }
    public bool Passed { get; set; }

    public static DLTEarModeResult FromRows(IEnumerable<DLTScoreData> rows, string ear, int passThreshold)
    {
        var earRows = rows.Where(r => string.Equals(r.TargetEar, ear, StringComparison.OrdinalIgnoreCase)).ToList();
        int correct = earRows.Count(r => r.IsCorrect);
        double score = earRows.Count > 0 ? correct * 100.0 / earRows.Count : 0;
        return new DLTEarModeResult
        {
            TargetsPlayed = earRows.Count,
            TargetsCorrect = correct,
            Score = score,
            Passed = score >= passThreshold
        };
    }
}

/// <summary>
/// The final data of a completed full run: every trial of both sessions, the per-ear results and
/// the ear switches. DLTDataService stores it as one result row with BuildFullModeDataJson.
/// </summary>
public class DLTFullModeData
{
    public Guid SessionId { get; set; } = Guid.NewGuid();
    public PreferredTGTEar FirstEar { get; set; } = PreferredTGTEar.Left;
    public int PassThreshold { get; set; } = DLTFullProfile.PassThresholdPercent;
    public DLTEarModeResult LeftEar { get; set; } = new();
    public DLTEarModeResult RightEar { get; set; } = new();
    /// <summary>Percent correct over all trials of both sessions.</summary>
    public double SessionTotalScore { get; set; }
    public bool OverallPassed { get; set; }
    public int EarSwitchCount { get; set; }
    public int SwitchesToLeft { get; set; }
    public int SwitchesToRight { get; set; }
    public int TotalTimeSeconds { get; set; }
    public List<DLTScoreData> AllScoreRows { get; set; } = new();

    /// <summary>
    /// The stored and synced form (read back by DLTFullModePayload): session, ears and per-trial
    /// rows.
    /// </summary>
    public string BuildFullModeDataJson()
    {
        static Dictionary<string, object> Ear(DLTEarModeResult ear) => new()
        {
            ["targetsPlayed"] = ear.TargetsPlayed,
            ["targetsCorrect"] = ear.TargetsCorrect,
            ["score"] = Math.Round(ear.Score, 2),
            ["passed"] = ear.Passed
        };

        var map = new Dictionary<string, object>
        {
            ["schemaVersion"] = DLTFullModePayload.SchemaVersion,
            ["profile"] = DLTFullModePayload.ProfileId,
            ["profileVersion"] = DLTFullModePayload.SchemaVersion,
            ["sessionId"] = SessionId.ToString("D").ToUpperInvariant(),
            ["firstEar"] = FirstEar.ToString(),
            ["secondsPerSession"] = DLTFullProfile.EffectiveSecondsPerSession,
            ["passThreshold"] = PassThreshold,
            ["leftEar"] = Ear(LeftEar),
            ["rightEar"] = Ear(RightEar),
            ["scorePercent"] = Math.Round(SessionTotalScore, 2),
            ["passed"] = OverallPassed,
            ["earSwitchCount"] = EarSwitchCount,
            ["switchesToLeft"] = SwitchesToLeft,
            ["switchesToRight"] = SwitchesToRight,
            ["totalTimeUsedSeconds"] = TotalTimeSeconds,
            ["endReason"] = DLTFullRunSummary.EndReasonCompleted,
            ["platform"] = "Windows",
            ["trials"] = AllScoreRows.Select(r => new Dictionary<string, object?>
            {
                ["session"] = r.SessionIndex,
                ["question"] = r.QuestionNumber,
                ["targetEar"] = r.TargetEar,
                ["selectedEar"] = r.SelectedEar,
                ["correct"] = r.IsCorrect,
                ["responseTime"] = r.ResponseTime,
                ["targetNumber"] = r.TargetNumber,
                ["distractorNumber"] = r.DistractorNumber
            }).ToList()
        };
        return JsonSerializer.Serialize(map);
    }
}

/// <summary>
/// What a full run reached when it ended (completed, left or interrupted), for the session-end
/// analytics event.
/// </summary>
public sealed class DLTFullRunSummary
{
    public const string EndReasonCompleted = "completed";
    public const string EndReasonUserExitToMenu = "user_exit_to_menu";
    public const string EndReasonInterrupted = "interrupted";

    public string EndReason { get; set; } = EndReasonCompleted;
    public int LeftTargetsPlayed { get; set; }
    public int LeftTargetsCorrect { get; set; }
    public double LeftEarScore { get; set; }
    public int RightTargetsPlayed { get; set; }
    public int RightTargetsCorrect { get; set; }
    public double RightEarScore { get; set; }

    /// <summary>
    /// Per-ear counts from the rows; ear scores are whole percents (0 when no target was played).
    /// A null reason counts as interrupted.
    /// </summary>
    public static DLTFullRunSummary Build(string endReason, List<DLTScoreData> rows)
    {
        var summary = new DLTFullRunSummary { EndReason = endReason ?? EndReasonInterrupted };
        if (rows == null)
            return summary;

        var left = DLTEarModeResult.FromRows(rows, "Left", DLTFullProfile.PassThresholdPercent);
        var right = DLTEarModeResult.FromRows(rows, "Right", DLTFullProfile.PassThresholdPercent);
        summary.LeftTargetsPlayed = left.TargetsPlayed;
        summary.LeftTargetsCorrect = left.TargetsCorrect;
        summary.LeftEarScore = Math.Round(left.Score, MidpointRounding.AwayFromZero);
        summary.RightTargetsPlayed = right.TargetsPlayed;
        summary.RightTargetsCorrect = right.TargetsCorrect;
        summary.RightEarScore = Math.Round(right.Score, MidpointRounding.AwayFromZero);
        return summary;
    }
}
