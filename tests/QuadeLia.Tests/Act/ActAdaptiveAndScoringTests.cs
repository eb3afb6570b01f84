/*
 * Exercises the simulator's adaptive level engine and its per-attempt tallies. It covers the
 * staircase that moves the level from answer streaks and response times, and the start level
 * derived from a previous best. It also covers the level range each item type permits, and the
 * accuracy, score and pass rules.
 */
using QuadeLia.Views.Tests.PBM.ACTSimulator.Engine;
using Xunit;

namespace QuadeLia.Tests.Act;

/// <summary>The adaptive staircase and the attempt tallies the results are built from.</summary>
public class ActAdaptiveAndScoringTests
{
    private static readonly ACTAdaptiveParams Params = ACTProfile.BuiltIn.Adaptive; // start 1, promote 3, fast 2, demote 2 of 4, 6 s

    /// <summary>
    /// Every engine uses the built-in parameters and seed 1, so draws repeat. last is the highest
    /// level from an earlier run.
    /// </summary>
    private static ACTAdaptiveEngine Engine(ACTItemTypesSetting types = ACTItemTypesSetting.Arrows, int? last = null) =>
        new(Params, types, new ACTRandom(1), last);

    /// <summary>
    /// Records an arrow at the engine's current level, flagged as current-level. The default 500 ms
    /// response is fast enough to count.
    /// </summary>
    private static void Answer(ACTAdaptiveEngine engine, bool correct, int ms = 500) =>
        engine.Record(new ACTItemRequest(ACTItemType.Arrow, engine.CurrentLevel, true), correct, ms);

    [Fact]
    public void FastStartPromotesAfterTwoThenAMissNeedsThreeAndTwoMissesDemote()
    {
        var engine = Engine();
        Answer(engine, true);
        Answer(engine, true);
        Assert.Equal(2, engine.CurrentLevel);

        // A slow correct answer neither counts nor resets; a filler never moves the staircase.
        Answer(engine, true, ms: 7000);
        // A request whose current-level flag is false is a filler, so even this fast correct
        // answer leaves the streak unchanged.
        engine.Record(new ACTItemRequest(ACTItemType.Arrow, 1, false), true, 300);
        // Only one counted correct answer follows the promotion, one short of the fast-start two,
        // so the level holds at 2.
        Answer(engine, true);
        Assert.Equal(2, engine.CurrentLevel);

        // The first miss ends the fast start. From then on three counted correct answers in a row
        // are needed, as the next three answers show.
        Answer(engine, false);
        Assert.False(engine.IsFastStart);
        Answer(engine, true);
        Answer(engine, true);
        Assert.Equal(2, engine.CurrentLevel);
        Answer(engine, true);
        Assert.Equal(3, engine.CurrentLevel);

        // Two misses demote back to 2, while HighestLevel keeps the peak of 3.
        Answer(engine, false);
        Answer(engine, false);
        Assert.Equal(2, engine.CurrentLevel);
        Assert.Equal(3, engine.HighestLevel);
    }

    /// <summary>
    /// The start is last minus one, kept between 1 and the type's top level. null gives 1, 4 gives
    /// 3, and 1 gives 0, raised to 1. With colours, 9 gives 8, capped at 4.
    /// </summary>
    [Theory]
    [InlineData(ACTItemTypesSetting.Arrows, null, 1)]
    [InlineData(ACTItemTypesSetting.Arrows, 4, 3)]
    [InlineData(ACTItemTypesSetting.Arrows, 1, 1)]
    [InlineData(ACTItemTypesSetting.Colors, 9, 4)]
    public void TheStartLevelIsOneBelowTheLastHighestWithinTheRange(ACTItemTypesSetting types, int? last, int expected)
    {
        Assert.Equal(expected, Engine(types, last).CurrentLevel);
    }

    [Fact]
    public void RequestsStayWithinTheLevelsTheirTypeAllows()
    {
        // Starting at 5 with mixed types pushes colour items against their lower cap. The engine
        // and the generator each hold their own random instance with seed 9.
        var engine = new ACTAdaptiveEngine(Params with { StartLevel = 5 }, ACTItemTypesSetting.Mixed, new ACTRandom(9), null);
        var generator = new ACTItemGenerator(new ACTRandom(9), ACTProfile.BuiltIn.Colors, 5);
        for (var i = 0; i < 200; i++)
        {
            var request = engine.NextRequest();
            // Colour requests top out at 4, the others at 5.
            Assert.InRange(request.Level, 1, request.Type == ACTItemType.Color ? 4 : 5);
            // IsCurrentLevel must be true exactly when the level equals what
            // ACTAdaptiveEngine.Level gives for that type at level 5.
            Assert.Equal(request.IsCurrentLevel, request.Level == ACTAdaptiveEngine.Level(request.Type, 5));
            var item = generator.MakeItem(request.Type, request.Level);
            Assert.NotEqual(item.Left, item.Right);
        }
    }

    [Fact]
    public void LevelFiveArrowItemsOfferTwoAllSameRows()
    {
        var generator = new ACTItemGenerator(new ACTRandom(3), ACTProfile.BuiltIn.Colors, 5);
        for (var i = 0; i < 20; i++)
        {
            var item = generator.MakeItem(ACTItemType.Arrow, 5);
            // At level 5 each side's ArrowRow holds one repeated value.
            Assert.Single(item.Left.ArrowRow.Distinct());
            Assert.Single(item.Right.ArrowRow.Distinct());
        }
    }

    /// <summary>
    /// Accuracy is right over all answers as a percentage rounded half up, and score is right minus
    /// wrong. 2 of 3 is 66.7, giving 67. 7 of 8 is 87.5, giving 88. 1 of 2 is 50, with score 0.
    /// </summary>
    [Theory]
    [InlineData(2, 1, 67, 1)]
    [InlineData(7, 1, 88, 6)]
    [InlineData(1, 1, 50, 0)]
    public void AccuracyRoundsHalfUpAndScoreIsRightMinusWrong(int right, int wrong, int accuracy, int score)
    {
        var tally = new ACTAttemptTally(90);
        for (var i = 0; i < right; i++) tally.Add(true, 1000);
        for (var i = 0; i < wrong; i++) tally.Add(false, 1000);
        Assert.Equal(accuracy, tally.AccuracyPct);
        Assert.Equal(score, tally.Score);
    }

    [Theory]
    [InlineData(2000, true)]
    [InlineData(2004, true)]
    [InlineData(2005, false)]
    public void ThePassNeedsTheAverageReactionWithinTheTarget(int reactionMs, bool passes)
    {
        var tally = new ACTAttemptTally(90);
        tally.Add(true, reactionMs);
        // The single correct answer gives full accuracy, so only the reaction time decides. 2004
        // ms passes and 2005 ms fails, putting the cut between them.
        Assert.Equal(passes, tally.Passed(new ACTPassTargets(90, 200)));
        // An empty tally never passes, even against targets of 0 and 400.
        Assert.False(new ACTAttemptTally(90).Passed(new ACTPassTargets(0, 400)));
    }
}
