/*
 * Reports analytics for a single simulator run: the constructor sends a start event, and a later
 * Complete call sends one completed event unless Cancel came first. A flag swapped with
 * Interlocked.Exchange lets only the first Complete or Cancel take effect, and a second flag
 * separately limits session_end events to one. The per-simulator Complete helpers turn each result
 * model into a duration, an optional 0–100 score and a mode, cancelling when the result is null or
 * incomplete. Every send is fire-and-forget through a captured reporter delegate, and its failures
 * are swallowed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace QuadeLia.Services.Analytics;

/// <summary>Reports one start and at most one terminal event for a simulator run.</summary>
public sealed class SimulatorAnalyticsRun
{
    private readonly string simType;
    private readonly Func<string, Dictionary<string, object>, Task> report;
    /// <summary>
    /// 0 until the run ends; Cancel or the first Complete sets it to 1, and later Complete calls
    /// return early.
    /// </summary>
    private int finished;
    /// <summary>
    /// Independent of finished, so one run can report both a completion and a single session_end.
    /// </summary>
    private int sessionEndSent;

    /// <summary>
    /// Only listed input methods and modes are added to the start event; any other value is
    /// omitted. The send is not awaited, so construction returns before reporting finishes.
    /// </summary>
    public SimulatorAnalyticsRun(string simType, string inputMethod, Func<string, Dictionary<string, object>, Task> report, string? mode = null)
    {
        this.simType = simType;
        this.report = report;
        var start = new Dictionary<string, object> { ["sim_type"] = simType };
        if (inputMethod is "touch" or "controller" or "keyboard" or "joystick")
            start["input_method"] = inputMethod;
        if (mode is "practice" or "full") start["mode"] = mode;
        _ = SendAsync("simulator_started", start);
    }

    public void Cancel() => Interlocked.Exchange(ref finished, 1);

    /// <summary>
    /// Exchange returns the old value, so only the first caller sees 0. Duration is kept only when
    /// finite and within 0..int.MaxValue, then truncated (12.9 becomes 12). A NaN or infinite score
    /// is dropped, and an unknown mode is omitted.
    /// </summary>
    public void Complete(double durationSeconds, double? score, string? mode = null)
    {
        if (Interlocked.Exchange(ref finished, 1) != 0) return;
        var parameters = new Dictionary<string, object> { ["sim_type"] = simType };
        if (double.IsFinite(durationSeconds) && durationSeconds >= 0 && durationSeconds <= int.MaxValue)
            parameters["duration_sec"] = (int)durationSeconds;
        if (score.HasValue && double.IsFinite(score.Value)) parameters["score"] = score.Value;
        if (mode is "practice" or "full") parameters["mode"] = mode;
        _ = SendAsync("simulator_completed", parameters);
    }

    public void SendDltSessionEnd(Views.Tests.PBM.DLTSimulator.Models.DLTFullRunSummary summary)
    {
        // A null summary returns before the exchange, so it does not use up the single session_end
        // slot.
        if (summary == null || Interlocked.Exchange(ref sessionEndSent, 1) != 0) return;
        var parameters = new Dictionary<string, object>
        {
            ["sim_type"] = simType,
            ["mode"] = "full",
            ["endReason"] = summary.EndReason ?? "interrupted",
            ["leftTargetsPlayed"] = summary.LeftTargetsPlayed,
            ["leftTargetsCorrect"] = summary.LeftTargetsCorrect,
            ["leftEarScore"] = summary.LeftEarScore,
            ["rightTargetsPlayed"] = summary.RightTargetsPlayed,
            ["rightTargetsCorrect"] = summary.RightTargetsCorrect,
            ["rightEarScore"] = summary.RightEarScore,
        };
        _ = SendAsync("session_end", parameters);
    }

    private async Task SendAsync(string name, Dictionary<string, object> parameters)
    {
        try { await report(name, parameters).ConfigureAwait(false); }
        catch (Exception)
        {
            // Analytics must never interrupt a learner's simulator session.
        }
    }

    /// <summary>
    /// Percentage correct, e.g. 7 of 8 gives 87.5. Returns null when total is not positive or
    /// correct lies outside 0..total, which also avoids dividing by zero.
    /// </summary>
    public static double? QuestionScore(int correct, int total) =>
        total > 0 && correct >= 0 && correct <= total ? correct * 100d / total : (double?)null;

    public static double? PercentScore(int score) =>
        score >= 0 && score <= 100 ? score : (double?)null;

    public static double? PercentScore(double score) =>
        double.IsFinite(score) && score >= 0 && score <= 100 ? score : (double?)null;

    /// <summary>
    /// Ignores case and reports "gamepad" as "controller"; null or any unlisted name gives null.
    /// </summary>
    public static string? InputMethod(string? configured) => configured?.ToLowerInvariant() switch
    {
        "keyboard" => "keyboard",
        "controller" or "gamepad" => "controller",
        "joystick" => "joystick",
        _ => null,
    };

    public static SimulatorAnalyticsRun Start(string simType, string inputMethod, string? mode = null)
        => new(simType, inputMethod, UserSessionAnalyticsReporter.Instance.CaptureRunReporter(), mode);

    internal static SimulatorAnalyticsRun Start(
        string simType,
        string inputMethod,
        string? mode,
        AccountSessionTracker.Snapshot owner)
        => new(
            simType,
            inputMethod,
            UserSessionAnalyticsReporter.Instance.CaptureRunReporter(owner),
            mode);

    /// <summary>
    /// Duration is the span between the earliest and latest target timestamps, so targets 150
    /// seconds apart report 150. The score is the share of correct targets. An empty list or any
    /// null entry cancels the run.
    /// </summary>
    public void CompleteUav(System.Collections.Generic.List<Views.Tests.PBM.UAVSimulator.Models.TargetData>? data)
    {
        if (data == null || data.Count == 0) { Cancel(); return; }

        int correct = 0;
        // Starting at the opposite extremes lets the first item set both bounds.
        var first = DateTime.MaxValue;
        var last = DateTime.MinValue;
        foreach (var item in data)
        {
            if (item == null) { Cancel(); return; }
            if (item.IsCorrect) correct++;
            if (item.Timestamp < first) first = item.Timestamp;
            if (item.Timestamp > last) last = item.Timestamp;
        }
        Complete((last - first).TotalSeconds, QuestionScore(correct, data.Count));
    }

    /// <summary>
    /// Reports the configured length rather than measured time, always as practice. A null entry
    /// cancels the run. An empty list still completes, but without a score, because QuestionScore
    /// returns null for a zero total.
    /// </summary>
    public void CompleteDlt(
        System.Collections.Generic.List<Views.Tests.PBM.DLTSimulator.Models.DLTScoreData>? data,
        double configuredSeconds)
    {
        if (data == null) { Cancel(); return; }
        int correct = 0;
        foreach (var item in data)
        {
            if (item == null) { Cancel(); return; }
            if (item.IsCorrect) correct++;
        }
        Complete(configuredSeconds, QuestionScore(correct, data.Count), "practice");
    }

    public void CompleteFullDlt(Views.Tests.PBM.DLTSimulator.Models.DLTFullModeData? data)
    {
        // Both ears must be present; duration is fixed at 180 seconds and the session total counts
        // only if within 0..100.
        if (data?.LeftEar == null || data.RightEar == null) { Cancel(); return; }
        Complete(180, PercentScore(data.SessionTotalScore), "full");
    }

    public void CompleteTerrain(Views.Tests.PBM.TISimulator.Models.TIGameResults? data,
        string? mode = null)
    {
        if (data == null) { Cancel(); return; }
        // Mode comes from the argument, then the stored result mode, then the shared TI settings;
        // the first two count only if "practice" or "full".
        var reportedMode = mode is "practice" or "full" ? mode
            : data.TrainingMode is "practice" or "full" ? data.TrainingMode
            : Views.Tests.PBM.TISimulator.Models.TISettings.Instance.IsFullTrainingMode
                ? "full" : "practice";
        // Training-session analytics must not change the standalone-history
        // model's mutable mode setting or submission predicate.
        var questionScore = QuestionScore(data.CorrectAnswers, data.TotalQuestions);
        // QuestionScore serves only as a consistency check: when counts are valid the stored
        // ScorePercentage is reported, otherwise no score.
        Complete(data.TotalTestDuration,
            questionScore.HasValue ? (double?)data.ScorePercentage : null,
            reportedMode);
    }

    public void SendTiFullSessionEnd(
        Views.Tests.PBM.TISimulator.Models.TIFullSessionStats? stats,
        string endReason)
    {
        // Score and reaction time are added only when they have values; a null endReason defaults
        // to user exit.
        if (stats == null || Interlocked.Exchange(ref sessionEndSent, 1) != 0) return;
        var parameters = new Dictionary<string, object>
        {
            ["sim_type"] = simType,
            ["mode"] = "full",
            ["endReason"] = endReason ?? "user_exit_to_menu",
            ["itemsPresented"] = stats.ItemsPresented,
            ["itemsAnswered"] = stats.ItemsAnswered,
            ["itemsCorrect"] = stats.ItemsCorrect,
            ["itemsTimedOut"] = stats.ItemsTimedOut,
            ["source"] = "standalone",
        };
        if (stats.ScorePercent.HasValue)
        {
            parameters["scorePercent"] = stats.ScorePercent.Value;
        }
        if (stats.AverageReactionMs.HasValue)
        {
            parameters["averageReactionMs"] = stats.AverageReactionMs.Value;
        }
        _ = SendAsync("session_end", parameters);
    }

    public void CompleteRearCockpit(Views.Tests.PBM.RCSimulator.Models.RCGameData? data)
    {
        if (data == null) { Cancel(); return; }
        Complete(data.TimeUsed, PercentScore(data.TimeOnTGTPercentageInteger));
    }

    public void CompleteThreeSectionsRearCockpit(Views.Tests.PBM.RCSimulator.Models.RCThreeSectionsModeData? data)
    {
        if (data?.ThrottleSection == null || data.JoystickSection == null || data.ComboSection == null) { Cancel(); return; }
        Complete(data.TotalTimeUsed, PercentScore(data.ComboSection.Score));
    }

    public void CompleteFullRearCockpit(Views.Tests.PBM.RCSimulator.Models.RCFullModeData? data)
    {
        if (data?.ThrottleSection == null || data.JoystickSection == null || data.ComboSection == null) { Cancel(); return; }
        Complete(data.TotalTimeUsed, PercentScore(data.ComboSection.Score), "full");
    }

    public void CompleteACT(Views.Tests.PBM.ACTSimulator.Engine.ACTRunResult? result)
    {
        // The score passes through as-is; Complete keeps the mode from ACTRawValues only when it
        // is "practice" or "full".
        if (result?.Config == null) { Cancel(); return; }
        Complete(result.TimeUsedSeconds, result.Score,
            Views.Tests.PBM.ACTSimulator.Engine.ACTRawValues.RawValue(result.Config.Mode));
    }

    public void SendRcFullSessionEnd(Views.Tests.PBM.RCSimulator.Models.RCFullRunSummary summary)
    {
        if (summary == null || Interlocked.Exchange(ref sessionEndSent, 1) != 0) return;
        var parameters = new Dictionary<string, object>
        {
            ["sim_type"] = simType,
            ["mode"] = "full",
            ["endReason"] = summary.EndReason ?? "interrupted",
            ["leftTargetsPlayed"] = summary.LeftTargetsPlayed,
            ["leftTargetsCorrect"] = summary.LeftTargetsCorrect,
            ["leftEarScore"] = summary.LeftEarScore,
            ["rightTargetsPlayed"] = summary.RightTargetsPlayed,
            ["rightTargetsCorrect"] = summary.RightTargetsCorrect,
            ["rightEarScore"] = summary.RightEarScore,
        };
        _ = SendAsync("session_end", parameters);
    }
}
