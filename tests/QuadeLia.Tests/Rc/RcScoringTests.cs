/*
 * Checks the RC scoring and naming rules: pass marks per training mode, which full-mode sections
 * keep target bias, how modes are stored by name and as cloud values and parsed back, and how
 * RCFullProfile numbers blocks, sets their marks and configures the emergency block.
 */
using QuadeLia.Views.Tests.PBM.RCSimulator.Models;
using Xunit;

namespace QuadeLia.Tests.Rc;

public class RcScoringTests
{
    /// <summary>
    /// Each pair sits on either side of its mark: Throttle 70, Joystick 60, Combo 30; ThreeSections
    /// passes even at 0.
    /// </summary>
    [Theory]
    [InlineData(RCTrainingMode.Throttle, 70, true)]
    [InlineData(RCTrainingMode.Throttle, 69, false)]
    [InlineData(RCTrainingMode.Joystick, 60, true)]
    [InlineData(RCTrainingMode.Joystick, 59, false)]
    [InlineData(RCTrainingMode.Combo, 30, true)]
    [InlineData(RCTrainingMode.Combo, 29, false)]
    [InlineData(RCTrainingMode.ThreeSections, 0, true)]
    public void PassMarkDependsOnTrainingMode(RCTrainingMode mode, int score, bool passes)
    {
        var data = new RCGameData { TrainingMode = mode, TimeOnTGTPercentageInteger = score };
        Assert.Equal(passes, data.IsPassing());
    }

    [Fact]
    public void FullSectionKeepsTargetBiasOnlyForTheDefaultComboMode()
    {
        var game = new RCGameData { TargetBiasAzimuth = 3, TargetBiasMain = 8, TargetBiasDifference = 5 };

        var combo = RCFullModeSectionResult.FromGameData(RCTrainingMode.Combo, game);
        var throttle = RCFullModeSectionResult.FromGameData(RCTrainingMode.Throttle, game);

        // Only the combo section keeps the bias difference of 5; the throttle section holds null,
        // and a null game throws ArgumentNullException.
        Assert.Equal(5, combo.TargetBiasDifference);
        Assert.Null(throttle.TargetBiasDifference);
        Assert.Empty(combo.EmergencySessions);
        Assert.Throws<ArgumentNullException>(() => RCFullModeSectionResult.FromGameData(RCTrainingMode.Combo, null!));
    }

    [Theory]
    [InlineData(RCTrainingMode.ThreeSections, "Full")]
    [InlineData(RCTrainingMode.RcFullExam, "rcFull")]
    [InlineData(RCTrainingMode.Combo, "Combo")]
    [InlineData(RCTrainingMode.Joystick, "Joystick")]
    public void TrainingModeIsStoredByNameAndReadBack(RCTrainingMode mode, string stored)
    {
        Assert.Equal(stored, RCTrainingModePersistence.ToStoredTrainingModeName(mode));
        // Parsing trims the spaces and ignores case, so " FULL " reads back as ThreeSections and "
        // RCFULL " as RcFullExam.
        Assert.True(RCTrainingModePersistence.TryParseStoredTrainingMode(" " + stored.ToUpperInvariant() + " ", out var parsed));
        Assert.Equal(mode, parsed);
    }

    [Theory]
    [InlineData(RCTrainingMode.ThreeSections)]
    [InlineData(RCTrainingMode.RcFullExam)]
    [InlineData(RCTrainingMode.Combo)]
    public void CloudTypeValueIsReadBackAsTheSameMode(RCTrainingMode mode)
    {
        // Each listed mode's cloud value parses back to the same mode.
        Assert.True(RCTrainingModePersistence.TryParseStoredTrainingMode(RCTrainingModePersistence.ToCanonicalCloudValue(mode), out var parsed));
        Assert.Equal(mode, parsed);
    }

    [Fact]
    public void UnreadableStoredModeFallsBackToCombo()
    {
        // Unreadable text returns false and gives Combo as the out value, which is also the enum's
        // default.
        Assert.False(RCTrainingModePersistence.TryParseStoredTrainingMode("warp", out var mode));
        Assert.Equal(RCTrainingMode.Combo, mode);
        Assert.Equal(RCTrainingMode.Combo, default(RCTrainingMode));
    }

    [Theory]
    [InlineData(RCFullBlockKind.Throttle, true, 1, 70)]
    [InlineData(RCFullBlockKind.ListeningCombo, true, 4, 30)]
    [InlineData(RCFullBlockKind.EmergencyCombo, true, 5, 30)]
    [InlineData(RCFullBlockKind.EmergencyCombo, false, 4, 30)]
    public void FullProfileNumbersBlocksAndSetsPassMarks(RCFullBlockKind kind, bool listening, int number, int passMark)
    {
        // Block numbers shift with listening: EmergencyCombo is 5 with it and 4 without;
        // throttle's mark is 70 and the combo-style blocks' mark is 30.
        Assert.Equal(number, RCFullProfile.GetBlockNumber(kind, listening));
        Assert.Equal(passMark, RCFullProfile.GetPassThreshold(kind));
    }

    [Fact]
    public void FullProfileEmergencyBlockPlaysAsThreeStagesWithoutListening()
    {
        // Even with listening included in the run, the emergency block's own options have DLT off,
        // count as one block, and set the duration to one stage's seconds with 3 stages.
        var options = RCFullProfile.BuildGameplaySessionOptions(RCFullBlockKind.EmergencyCombo, 0, includeListeningBlock: true);

        Assert.Equal(RCFullProfile.EmergencyComboStageSeconds, options.DurationSeconds);
        Assert.Equal(3, options.EmergencyComboStageCount);
        Assert.True(options.EmergencyProceduresEnabled);
        Assert.False(options.DLTEnabled);
        Assert.Equal(1, options.TotalBlocks);
        // The total active seconds are one of two constants, chosen by whether listening is
        // included.
        Assert.Equal(RCFullProfile.TotalActiveSecondsWithListening, RCFullProfile.GetTotalActiveSeconds(true));
        Assert.Equal(RCFullProfile.TotalActiveSecondsWithoutListening, RCFullProfile.GetTotalActiveSeconds(false));
    }
}
