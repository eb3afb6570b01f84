/*
 * Drives whole simulator runs through ACTWinGameFlow over an ACTRunController, feeding explicit
 * millisecond timestamps so each run is reproducible. The tests cover the countdown, answering
 * until time runs out and seeded item draws. They also cover the explanation overlay after a wrong
 * press, leaving early, and the two-attempt full run.
 */
using QuadeLia.Views.Tests.PBM.ACTSimulator.Engine;
using Xunit;

namespace QuadeLia.Tests.Act;

/// <summary>
/// A run as the game screen drives it: ACTWinGameFlow over ACTRunController, on one millisecond
/// clock, from Start to its result.
/// </summary>
public class ActRunTests
{
    /// <summary>
    /// Shared with the store and sync tests: a 60-second mixed-type practice with hints on and the
    /// built-in profile. The seed fixes the item sequence.
    /// </summary>
    internal static ACTRunConfig Practice(uint seed, bool explain = false, int? lastLevel = null) =>
        ACTRunConfig.Practice(ACTItemTypesSetting.Mixed, hints: true, explain: explain, seconds: 60,
            ACTEffectiveProfile.BuiltIn, seed, lastLevel);

    /// <summary>
    /// Maps the side holding the correct answer to the key that selects it.
    /// </summary>
    private static ACTWinKey KeyFor(ACTSide side) => side == ACTSide.Left ? ACTWinKey.Left : ACTWinKey.Right;

    [Fact]
    public void SeededPracticeRunsFromCountdownToAPassingResult()
    {
        var flow = new ACTWinGameFlow(new ACTRunController(Practice(42)), startsWithCountdown: true);

        // With a countdown, Start and each following second emit a countdown number, and the first
        // item appears at 3000 ms.
        Assert.Equal(ACTWinEvents.CountdownNumber, flow.Start(0));
        Assert.Equal(ACTWinOverlay.Countdown, flow.Overlay);
        Assert.Equal(ACTWinEvents.CountdownNumber, flow.Frame(1000));
        Assert.Equal(ACTWinEvents.CountdownNumber, flow.Frame(2000));
        Assert.Equal(ACTWinEvents.ItemChanged, flow.Frame(3000));
        Assert.True(flow.BackEnabled);

        double now = 3000;
        var answered = 0;
        while (!flow.Ended)
        {
            // Every item is answered correctly 400 ms after it is shown.
            now += 400;
            // Keys are sent only when an item is on screen and no longer awaiting its show. Only
            // presses reported as Correct are counted, so answered can be compared with the Right
            // tally.
            if (flow.ItemOnScreen is { } item && !flow.ItemAwaitingShow
                && flow.Key(KeyFor(item.CorrectSide), false, now) == ACTWinEvents.Correct)
                answered++;
            // The gap is read from the controller on each step, so the loop follows whatever gap
            // the profile sets.
            now += flow.Controller.ItemGapMs;
            flow.Frame(now);
        }

        Assert.Equal(ACTRunPhase.Finished, flow.AttemptOverPhase);
        var result = flow.Controller.FinishedResult()!;
        Assert.NotNull(result);
        Assert.Equal(answered, result.Attempts[0].Right);
        Assert.Equal(0, result.Attempts[0].Wrong);
        // Every counted press came 400 ms after its frame, so the average is exactly 400.
        Assert.Equal(400, result.Attempts[0].AvgReactionMs);
        Assert.True(result.Passed);
        // 60 matches the practice length set in Practice.
        Assert.Equal(60, result.TimeUsedSeconds);
        // Fast, faultless answers climb the adaptive staircase.
        Assert.True(result.HighestLevel > 1);
        Assert.False(result.EndedEarly);

        // The saved form of the run is one the cloud gateway accepts.
        var record = new ACTSessionRecord(result, DateTime.UtcNow, "device");
        Assert.NotNull(ACTSyncRules.GatewayCandidate(record));
    }

    [Fact]
    public void TheSameSeedDrawsTheSameItems()
    {
        // Draws 20 items from a fresh controller at one-second steps, answering each correctly 300
        // ms after showing it, so the sequence depends only on the seed.
        static List<ACTItem> Items(uint seed)
        {
            var run = new ACTRunController(Practice(seed));
            run.BeginAttempt(0);
            var items = new List<ACTItem>();
            for (var i = 0; i < 20; i++)
            {
                var item = run.NextItem()!;
                items.Add(item);
                run.ItemShown(i * 1000);
                run.Press(item.CorrectSide, i * 1000 + 300);
            }
            return items;
        }

        // Equal seeds give equal lists and seeds 7 and 8 differ; the check relies on how ACTItem
        // compares for equality.
        Assert.Equal(Items(7), Items(7));
        Assert.NotEqual(Items(7), Items(8));
    }

    [Fact]
    public void AWrongPressOpensTheExplanationAndPausesTheClock()
    {
        // Explain is on and there is no countdown, so the first Frame at 0 already shows an item.
        var flow = new ACTWinGameFlow(new ACTRunController(Practice(3, explain: true)), startsWithCountdown: false);
        flow.Start(0);
        flow.Frame(0);
        var wrong = flow.ItemOnScreen!.CorrectSide.Opposite();

        // The wrong press reports Wrong with a delta of -1. The explanation opens on the next
        // frame, at 700 ms, not on the key itself.
        Assert.Equal(ACTWinEvents.Wrong, flow.Key(KeyFor(wrong), false, 500));
        Assert.Equal(-1, flow.DeltaValue);
        Assert.Equal(ACTWinEvents.ExplainOpened, flow.Frame(700));
        Assert.Equal(ACTWinOverlay.Explain, flow.Overlay);

        // The clock stands still while the explanation is read; a key inside the lock does nothing.
        Assert.Equal(60, flow.HudSeconds(50_000));
        Assert.Equal(ACTWinEvents.None, flow.Key(ACTWinKey.Left, false, 800));
        // A key after the lock closes the explanation and brings the next item in the same step,
        // and the first event records that the explanation was shown.
        Assert.Equal(ACTWinEvents.ExplainClosed | ACTWinEvents.ItemChanged, flow.Key(ACTWinKey.Left, false, 50_000));
        Assert.True(flow.Controller.Events[0].ExplainShown);
    }

    /// <summary>
    /// Only a practice run with at least one answer returns a result when left. An unanswered
    /// practice and a full run return null.
    /// </summary>
    [Theory]
    [InlineData(false, true, true)]
    [InlineData(false, false, false)]
    [InlineData(true, true, false)]
    public void LeavingKeepsOnlyAnsweredPractice(bool full, bool answerFirst, bool keepsResult)
    {
        var config = full ? ACTRunConfig.Full(ACTEffectiveProfile.BuiltIn, 5) : Practice(5);
        var flow = new ACTWinGameFlow(new ACTRunController(config), startsWithCountdown: false);
        flow.Start(0);
        flow.Frame(0);
        if (answerFirst) flow.Key(KeyFor(flow.ItemOnScreen!.CorrectSide), false, 500);

        Assert.Equal(ACTWinEvents.AskToLeave, flow.Back(1000));
        // LeaveBodyFor chooses the prompt text from the same two facts: the mode and whether
        // anything was answered.
        Assert.Equal(ACTWinGameFlow.LeaveBodyFor(full, answerFirst), flow.LeaveBody);
        var result = flow.Leave(1000);

        Assert.Equal(keepsResult, result != null);
        if (result != null) Assert.True(result.EndedEarly);
        // A second Leave yields nothing, even where the first one kept a result.
        Assert.Null(flow.Leave(1000));
    }

    [Fact]
    public void AFullRunHasTwoAttemptsWithABreakBetween()
    {
        var run = new ACTRunController(ACTRunConfig.Full(ACTEffectiveProfile.BuiltIn, 11));
        Assert.Equal(ACTItemTypesSetting.Mixed, run.Config.ItemTypes);
        // Mixed items and no explanation are fixed by the Full config.
        Assert.False(run.Config.Explain);

        run.BeginAttempt(0);
        var item = run.NextItem()!;
        run.ItemShown(0);
        // A wrong answer in a Full run never opens the explanation.
        Assert.False(run.Press(item.CorrectSide.Opposite(), 500)!.OpensExplain);
        // Ending the first attempt moves to BetweenAttempts. The second attempt begins at 100 s,
        // and ending it finishes the run.
        Assert.Equal(ACTRunPhase.BetweenAttempts, run.EndAttempt(90_000));

        run.BeginAttempt(100_000);
        Assert.Equal(2, run.AttemptNumber);
        Assert.Equal(ACTRunPhase.Finished, run.EndAttempt(190_000));
        var result = run.FinishedResult()!;
        Assert.Equal(2, result.Attempts.Count);
        // Both attempts must pass: the empty second one fails the run.
        Assert.False(result.Passed);
        // Without the adaptive engine the level reads 4.
        Assert.Equal(4, result.HighestLevel);
    }
}
