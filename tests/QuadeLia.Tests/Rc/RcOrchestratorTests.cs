/*
 * Drives both RC session orchestrators through whole runs. For the full mode, each block takes
 * RecordCurrentSectionResult then AdvancePhaseAfterSectionCompletion, and each break takes
 * RecordBreakDuration then BeginNextSectionFromBreak. BuildFinalDataIfCompleted stays null until
 * the last block completes. The three-sections orchestrator follows the same record, advance and
 * begin order over throttle, joystick and combo, and FinishSession drops its result. Other checks
 * cover ear resolution, cancelling, and calls made out of order.
 */
using QuadeLia.Views.Tests.PBM.RCSimulator.Models;
using QuadeLia.Views.Tests.PBM.RCSimulator.Services;
using Xunit;

namespace QuadeLia.Tests.Rc;

public class RcOrchestratorTests
{
    /// <summary>
    /// TrainingMode is left at its default, Combo, whose mark is 30; the throttle block still fails
    /// at 69, so grading follows the orchestrator's block kind, not the data's mode.
    /// </summary>
    private static RCGameData Section(int score, int timeUsed) =>
        new RCGameData { TimeOnTGTPercentageInteger = score, TimeUsed = timeUsed };

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void FullModeWalksEveryBlockWithBreaksAndGradesByBlockKind(bool includeListening)
    {
        var orchestrator = new RCFullModeOrchestrator();
        orchestrator.StartNewSession(RCPreferredTargetEar.Right, includeListening);

        // The listening block is fourth only when it is included; the emergency combo is always
        // last.
        var expectedBlocks = includeListening
            ? new[] { RCFullBlockKind.Throttle, RCFullBlockKind.Joystick, RCFullBlockKind.Combo, RCFullBlockKind.ListeningCombo, RCFullBlockKind.EmergencyCombo }
            : new[] { RCFullBlockKind.Throttle, RCFullBlockKind.Joystick, RCFullBlockKind.Combo, RCFullBlockKind.EmergencyCombo };
        // Throttle 69 is one short of its 70 mark; the combo-style blocks pass at 30.
        var scores = new Dictionary<RCFullBlockKind, int>
        {
            [RCFullBlockKind.Throttle] = 69,
            [RCFullBlockKind.Joystick] = 60,
            [RCFullBlockKind.Combo] = 30,
            [RCFullBlockKind.ListeningCombo] = 45,
            [RCFullBlockKind.EmergencyCombo] = 31,
        };

        for (int i = 0; i < expectedBlocks.Length; i++)
        {
            Assert.Equal(expectedBlocks[i], orchestrator.CurrentBlockKind);
            // Null at the start of every block, including before anything has been recorded.
            Assert.Null(orchestrator.BuildFinalDataIfCompleted());
            orchestrator.RecordCurrentSectionResult(Section(scores[expectedBlocks[i]], 100));
            var phase = orchestrator.AdvancePhaseAfterSectionCompletion();
            if (i == expectedBlocks.Length - 1)
            {
                Assert.Equal(RCFullModePhase.Completed, phase);
                break;
            }

            // The break number is the count of blocks finished so far (i + 1), and nextKind is the
            // block that follows the break.
            var (number, nextKind) = orchestrator.GetBreakDisplayInfo(phase);
            Assert.Equal(i + 1, number);
            Assert.Equal(expectedBlocks[i + 1], nextKind);
            // A result sent during the break is dropped.
            orchestrator.RecordCurrentSectionResult(Section(0, 999));
            // The negative break duration is stored as 0, as the check on BreakDurationsSeconds
            // below confirms.
            orchestrator.RecordBreakDuration(-5);
            orchestrator.BeginNextSectionFromBreak();
        }

        var data = orchestrator.BuildFinalDataIfCompleted();
        Assert.NotNull(data);
        Assert.Equal(RCPreferredTargetEar.Right, orchestrator.ResolvedTargetEar);
        Assert.False(data.ThrottleSection.Passed);
        Assert.True(data.JoystickSection.Passed);
        Assert.True(data.ComboSection.Passed);
        Assert.True(data.EmergencySection.Passed);
        // One failed block, the throttle, is enough to fail the whole run.
        Assert.False(data.OverallPassed);
        // 100 s per block gives 500 with listening and 400 without, and one fewer break than
        // blocks.
        Assert.Equal(100 * expectedBlocks.Length, data.TotalTimeUsed);
        Assert.All(data.BreakDurationsSeconds, d => Assert.Equal(0, d));
        Assert.Equal(expectedBlocks.Length - 1, data.BreakDurationsSeconds.Count);
    }

    [Fact]
    public void FullModeResolvesRandomEarOnceAndCancelClearsTheRun()
    {
        var orchestrator = new RCFullModeOrchestrator();
        // Before any session has started, advancing reports Completed.
        Assert.Equal(RCFullModePhase.Completed, orchestrator.AdvancePhaseAfterSectionCompletion());

        orchestrator.StartNewSession(RCPreferredTargetEar.Random, includeListeningBlockInRun: true);
        // Random resolves to Left or Right when the session starts.
        Assert.Contains(orchestrator.ResolvedTargetEar, new[] { RCPreferredTargetEar.Left, RCPreferredTargetEar.Right });
        // A second call during a section does not skip a break.
        Assert.Equal(RCFullModePhase.Throttle, orchestrator.BeginNextSectionFromBreak());

        // Cancelling ends the session, returns the ear to Random and leaves nothing to build.
        orchestrator.CancelSession();
        Assert.False(orchestrator.IsSessionActive);
        Assert.Equal(RCPreferredTargetEar.Random, orchestrator.ResolvedTargetEar);
        Assert.Null(orchestrator.BuildFinalDataIfCompleted());
    }

    [Fact]
    public void ThreeSectionsWalksThrottleJoystickComboAndBuildsTheAggregate()
    {
        var orchestrator = new RCThreeSectionsOrchestrator();
        orchestrator.StartNewSession(RCPreferredTargetEar.Left);

        var expected = new[] { RCTrainingMode.Throttle, RCTrainingMode.Joystick, RCTrainingMode.Combo };
        // Completed follows the third section; BeginNextSectionFromBreak is still called after it,
        // and the final data is built regardless.
        var breaks = new[] { RCThreeSectionsPhase.BreakAfterThrottle, RCThreeSectionsPhase.BreakAfterJoystick, RCThreeSectionsPhase.Completed };
        for (int i = 0; i < expected.Length; i++)
        {
            Assert.Equal(expected[i], orchestrator.CurrentSectionMode);
            orchestrator.RecordCurrentSectionResult(new RCGameData
            {
                TrainingMode = expected[i],
                TimeOnTGTPercentageInteger = 75,
                TimeUsed = 60,
                TargetBiasAzimuth = 4,
            });
            Assert.Equal(breaks[i], orchestrator.AdvancePhaseAfterSectionCompletion());
            orchestrator.BeginNextSectionFromBreak();
        }

        var data = orchestrator.BuildFinalDataIfCompleted();
        Assert.NotNull(data);
        // 3 × 60 = 180 s; 75 clears all three marks (70, 60 and 30).
        Assert.Equal(180, data.TotalTimeUsed);
        Assert.True(data.OverallPassed);
        Assert.Equal(RCTrainingMode.Joystick, data.JoystickSection.Mode);
        Assert.Equal(4, data.ThrottleSection.TargetBiasAzimuth);
        // Every section recorded an azimuth bias of 4, yet the throttle section keeps it and the
        // combo section holds null.
        Assert.Null(data.ComboSection.TargetBiasAzimuth);

        // Once FinishSession is called after the data is built, nothing more can be built.
        orchestrator.FinishSession();
        Assert.Null(orchestrator.BuildFinalDataIfCompleted());
    }
}
