/*
 * Steps DLTFullModeOrchestrator through a full run as the game view does: start, record session 1,
 * advance to the break, begin and end it, then record session 2 on the other ear. The run then
 * advances to completion and the final data is built. Helpers build score rows with a given target
 * ear and correctness. Other tests cover leaving mid-run, decoding a stored payload onto the
 * result card, and DLTEarSwitchScheduler's ear choice and interval rolls.
 */
using QuadeLia.Models;
using QuadeLia.Views.Tests.PBM.DLTSimulator.Models;
using QuadeLia.Views.Tests.PBM.DLTSimulator.Services;
using Xunit;

namespace QuadeLia.Tests.Dlt;

/// <summary>
/// Full mode as DLTGameView drives it: session 1, break, session 2 on the other ear, final data,
/// the stored payload and the session-end summary.
/// </summary>
public class DLTFullModeTests
{
    /// <summary>
    /// A correct row records "Left" as the selected ear and a wrong row records "None", whatever
    /// the target ear.
    /// </summary>
    private static DLTScoreData Row(int session, string ear, bool correct) =>
        new() { SessionIndex = session, TargetEar = ear, SelectedEar = correct ? "Left" : "None", IsCorrect = correct, TargetNumber = 3 };

    private static List<DLTScoreData> Rows(int session, string ear, int correct, int wrong) =>
        Enumerable.Range(0, correct).Select(_ => Row(session, ear, true))
            .Concat(Enumerable.Range(0, wrong).Select(_ => Row(session, ear, false))).ToList();

    [Fact]
    public void TwoSessionsWithABreakGiveFinalDataPerEar()
    {
        var run = new DLTFullModeOrchestrator();
        run.StartNewRun(PreferredTGTEar.Right);
        Assert.Equal((1, PreferredTGTEar.Right, true), (run.CurrentSessionNumber, run.CurrentSessionFirstEar, run.IsInGameplayPhase));

        run.RecordSessionResult(run.CurrentSessionNumber, Rows(1, "Right", 9, 1), 4, 2, 2, 90);
        Assert.Equal(DLTFullModePhase.Break, run.AdvanceAfterSessionComplete());
        // Final data is null until the run reaches Completed.
        Assert.Null(run.BuildFinalDataIfCompleted());
        run.BeginBreak();
        Assert.False(run.IsInGameplayPhase);
        run.EndBreakAndStartSession2();
        // Session 2 starts on the ear opposite session 1's: Left after Right.
        Assert.Equal((2, PreferredTGTEar.Left, DLTFullModePhase.Session2), (run.CurrentSessionNumber, run.CurrentSessionFirstEar, run.Phase));

        run.RecordSessionResult(2, Rows(2, "Left", 7, 3), 3, 1, 2, 90);
        Assert.Equal(DLTFullModePhase.Completed, run.AdvanceAfterSessionComplete());
        var data = run.BuildFinalDataIfCompleted()!;

        // Worked numbers: the right ear scores 9 of 10, which is 90 and passes, and the left
        // scores 7 of 10, which is 70 and fails, so the run fails overall. Together the two
        // sessions give 16 of 20, or 80. The counts passed to the two RecordSessionResult calls
        // add up: 4+3 switches, 2+1 to the left, 2+2 to the right, and 90+90 seconds.
        Assert.Equal(20, data.AllScoreRows.Count);
        Assert.Equal((90.0, true), (data.RightEar.Score, data.RightEar.Passed));
        Assert.Equal((70.0, false), (data.LeftEar.Score, data.LeftEar.Passed));
        Assert.False(data.OverallPassed);
        Assert.Equal(80.0, data.SessionTotalScore);
        Assert.Equal((7, 3, 4, 180), (data.EarSwitchCount, data.SwitchesToLeft, data.SwitchesToRight, data.TotalTimeSeconds));
        Assert.Equal(PreferredTGTEar.Right, data.FirstEar);

        run.FinishRun();
        // FinishRun leaves no recorded rows.
        Assert.Empty(run.RecordedScoreRows());
    }

    [Fact]
    public void LeavingDuringTheBreakKeepsSession1RowsForTheSummaryThenDropsThem()
    {
        var run = new DLTFullModeOrchestrator();
        run.StartNewRun(PreferredTGTEar.Random);
        Assert.NotEqual(PreferredTGTEar.Random, run.CurrentSessionFirstEar);
        run.RecordSessionResult(1, Rows(1, "Left", 3, 1).Concat(Rows(1, "Right", 1, 1)).ToList(), 1, 0, 1, 90);
        run.AdvanceAfterSessionComplete();
        run.BeginBreak();

        // During the break the session 1 rows are still recorded, so the summary scores them per
        // ear: left 3 of 4 is 75 and right 1 of 2 is 50. A summary built from nulls reports the
        // end reason "interrupted".
        var summary = DLTFullRunSummary.Build(DLTFullRunSummary.EndReasonUserExitToMenu, run.RecordedScoreRows());
        Assert.Equal((4, 3, 75.0), (summary.LeftTargetsPlayed, summary.LeftTargetsCorrect, summary.LeftEarScore));
        Assert.Equal((2, 1, 50.0), (summary.RightTargetsPlayed, summary.RightTargetsCorrect, summary.RightEarScore));
        Assert.Equal("interrupted", DLTFullRunSummary.Build(null!, null!).EndReason);

        run.CancelRun();
        // Cancelling drops the rows and leaves no final data.
        Assert.Equal(DLTFullModePhase.Cancelled, run.Phase);
        Assert.Empty(run.RecordedScoreRows());
        Assert.Null(run.BuildFinalDataIfCompleted());
    }

    [Fact]
    public void StoredFullModeJsonGivesTheEarScoresOnTheResultCard()
    {
        var data = new DLTFullModeData
        {
            LeftEar = new DLTEarModeResult { TargetsPlayed = 10, TargetsCorrect = 8, Score = 80, Passed = true },
            RightEar = new DLTEarModeResult { TargetsPlayed = 3, TargetsCorrect = 2, Score = 66.6667, Passed = false },
            AllScoreRows = Rows(1, "Left", 1, 0)
        };
        var card = new DichoticListeningTestData();
        card.ApplyFullModePayload(data.BuildFullModeDataJson());
        // 66.6667 is shown as 66.67, rounded to two places. A payload for another profile leaves
        // the ear scores null, and TryDecode rejects the right profile without ear results, giving
        // the reason.
        Assert.Equal((80.0, 66.67, 80), (card.LeftEarScorePercent, card.RightEarScorePercent, card.PassThreshold));

        card.ApplyFullModePayload("{\"schemaVersion\":1,\"profile\":\"other\",\"profileVersion\":1}");
        Assert.Null(card.LeftEarScorePercent);
        Assert.False(DLTFullModePayload.TryDecode(new Dictionary<string, object> { ["schemaVersion"] = 1L, ["profile"] = DLTFullModePayload.ProfileId, ["profileVersion"] = 1L }, out var reason));
        Assert.Equal("ear results missing", reason);
    }

    [Theory]
    [InlineData(PreferredTGTEar.Left, PreferredTGTEar.Right)]
    [InlineData(PreferredTGTEar.Right, PreferredTGTEar.Left)]
    [InlineData(PreferredTGTEar.Random, PreferredTGTEar.Left)]
    public void EarSwitchGoesToTheOtherEar(PreferredTGTEar from, PreferredTGTEar to)
    {
        // Random has no opposite, so switching from it gives Left.
        Assert.Equal(to, DLTEarSwitchScheduler.OtherEar(from));
    }

    [Fact]
    public void EarSwitchIntervalsAndStartEarStayInRange()
    {
        var random = new Random(7);
        // With seed 7, 500 rolls reach both ends of the 15 to 25 second range. A Left preference
        // is kept as is, and Random resolves to both ears over 50 draws.
        var intervals = Enumerable.Range(0, 500).Select(_ => DLTEarSwitchScheduler.RollNextIntervalSeconds(random)).ToList();
        Assert.Equal((15, 25), (intervals.Min(), intervals.Max()));
        Assert.Equal(PreferredTGTEar.Left, DLTEarSwitchScheduler.ResolveStartEar(PreferredTGTEar.Left, random));
        Assert.Equal(2, Enumerable.Range(0, 50).Select(_ => DLTEarSwitchScheduler.ResolveStartEar(PreferredTGTEar.Random, random)).Distinct().Count());
    }
}
