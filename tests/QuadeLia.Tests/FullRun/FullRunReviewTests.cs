/*
 * Checks the review metrics built from completed simulator legs. The synopsis gives tiles in plan
 * order for UAV, DLT and ACT but not MST. A leg with no data gets a gray border. A UAV leg's pass
 * or fail colour is the same on the synopsis tile and on the progress line.
 */
using QuadeLia.Models;
using Xunit;

namespace QuadeLia.Tests.FullRun;

public class FullRunReviewTests
{
    [Fact]
    public void SynopsisGivesOneTilePerPlannedSimulatorInPlanOrderAndTheReviewCardsShowTheLeg()
    {
        // The leg's plan code is lowercase "uav", yet it still fills the "UAV" tile in the plan.
        var legs = new[] { new FullAstbSimulatorReviewLeg { PlanCode = "uav", Uav = Uav(8, 2.4) } };

        var tiles = FullAstbSimulatorSynopsisMetrics.TilesForPlan(new[] { "MST", "UAV", "DLT", "ACT" }, legs);
        var card = FullAstbSimulatorReviewMetrics.CardsForLegs(legs).Single();

        Assert.Equal(new[] { "UAV", "DLT", "ACT" }, tiles.Select(t => t.PlanCode));
        Assert.Equal(FullAstbSimulatorReviewMetrics.Green, tiles[0].BorderColorHex);
        // The metric line shows 8 correct out of the 10 targets.
        Assert.Equal("Ratio of Correct Targets Selected 8/10", tiles[0].MetricLines[0]);
        Assert.All(tiles.Skip(1), t => Assert.Equal(FullAstbSimulatorReviewMetrics.GrayLine, t.BorderColorHex));
        Assert.Equal("Average Reaction Time (s):\n2.40", card.Rows.Single()[1].Text);
    }

    /// <summary>
    /// A UAV leg passes with at least 8 of 10 correct and an average time under 2.5 seconds. An
    /// average of exactly 2.5 fails, and so do 7 correct.
    /// </summary>
    [Theory]
    [InlineData(8, 2.4, true)]
    [InlineData(8, 2.5, false)]
    [InlineData(7, 1.0, false)]
    [InlineData(0, 1.0, false)]
    public void UavLegPassesOnlyAtEightOfTenAndUnderTwoAndAHalfSeconds(int correct, double seconds, bool passes)
    {
        var uav = Uav(correct, seconds);
        var expected = passes ? FullAstbSimulatorReviewMetrics.Green : FullAstbSimulatorReviewMetrics.Red;

        var tile = FullAstbSimulatorSynopsisMetrics.TileForLeg(new FullAstbSimulatorReviewLeg { PlanCode = "UAV", Uav = uav });
        var line = FullAstbUserProgressSimulatorMetrics.FromUav(uav, DateTime.UtcNow);

        Assert.Equal(expected, tile.BorderColorHex);
        Assert.Equal(expected, line.BorderColorHex);
    }

    /// <summary>
    /// Builds ten targets, the first `correct` of them marked correct, each with the same time, so
    /// the average time equals `seconds`.
    /// </summary>
    private static UAVTestData Uav(int correct, double seconds) => new()
    {
        Targets = Enumerable.Range(0, 10)
            .Select(i => new UAVTargetData { IsCorrect = i < correct, TimeUsed = seconds })
            .ToList(),
    };
}
