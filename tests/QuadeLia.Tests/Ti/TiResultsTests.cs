/*
 * Tests the TI result model and its helpers: the pass mark, correctness of a timed-out answer, the
 * twelve directions with their rotation and labels, answer choices, session statistics, the cloud
 * payload and sync-origin rules. Results builds a TIGameResults fixture that the data-service
 * tests also use, so its answer pattern fixes the counts those tests expect.
 */
using QuadeLia.Views.Tests.PBM.TISimulator.Models;
using Xunit;

namespace QuadeLia.Tests.Ti;

public class TiResultsTests
{
    internal static TIGameResults Results(int total, int correct, int timedOut, bool full = false)
    {
        // The 1.2345 second average later becomes 1235 whole milliseconds.
        var results = new TIGameResults { TotalQuestions = total, CorrectAnswers = correct, AverageReactionTime = 1.2345, TotalTestDuration = 240, IsFullTrainingRun = full };
        for (int i = 0; i < total; i++)
        {
            var correctAnswer = (TIDirection)(i % 12);
            // Question i's correct direction cycles through the twelve values. The first `correct`
            // questions answer it, the following ones answer the next direction, and the last
            // `timedOut` get null. For 20, 17, 1 this means questions 0–16 right, 17–18 wrong and
            // 19 unanswered.
            TIDirection? answer = i < correct ? correctAnswer : i < total - timedOut ? (TIDirection)((i + 1) % 12) : null;
            results.QuestionResults.Add(new TIQuestionResult { QuestionNumber = i + 1, CorrectAnswer = correctAnswer, UserAnswer = answer, ReactionTime = 1.5, ReferenceMap = "ti_question_map_1" });
        }
        return results;
    }

    /// <summary>
    /// 16 of 20 is exactly 80 percent and passes, 15 fails, and an empty run does not pass.
    /// </summary>
    [Theory]
    [InlineData(20, 16, true)]
    [InlineData(20, 15, false)]
    [InlineData(0, 0, false)]
    public void PassMarkIsEightyPercent(int total, int correct, bool passed)
    {
        var results = Results(total, correct, 0);
        Assert.Equal(passed, results.Passed);
        Assert.Equal(correct, results.QuestionResults.Count(q => q.IsCorrect));
    }

    [Fact]
    public void TimedOutQuestionIsNotCorrect()
    {
        var q = new TIQuestionResult { CorrectAnswer = TIDirection.N, UserAnswer = null };
        Assert.False(q.IsCorrect);
        q.UserAnswer = TIDirection.N;
        Assert.True(q.IsCorrect);
    }

    [Fact]
    public void DirectionsRunClockwiseWithTheirOwnLabels()
    {
        var directions = Enum.GetValues<TIDirection>();
        Assert.Equal(12, directions.Length);
        for (int i = 0; i < directions.Length; i++)
        {
            Assert.Equal(directions[i].ToString(), directions[i].ToCompassText());
            // Direction i rotates by i times pi/6, thirty degrees a step, so twelve steps make a
            // full turn.
            Assert.Equal(MathF.PI / 6 * i, TerrainIdentificationQuestion.GetRotationAngle(directions[i]), 4);
        }
        // A value outside the enum gives a question mark instead of throwing.
        Assert.Equal("?", ((TIDirection)42).ToCompassText());
        // GetDirectionString returns the lower-case name.
        Assert.Equal("wnw", TerrainIdentificationQuestion.GetDirectionString(TIDirection.WNW));
    }

    [Fact]
    public void AnswerChoicesHoldTheCorrectDirectionAndThreeOthers()
    {
        var choices = TerrainIdentificationQuestion.GetThreeRandomDirectionsAndCorrectAnswer(TIDirection.SSW);
        // Four distinct values mean the three extras repeat neither each other nor the correct
        // direction.
        Assert.Equal(4, choices.Distinct().Count());
        Assert.Contains(TIDirection.SSW, choices);
    }

    [Fact]
    public void FullSessionStatsCountAnswersAndRoundAwayFromZero()
    {
        // Results(40, 33, 2) gives 33 right, 5 wrong and 2 unanswered, so 38 are answered.
        var stats = TIFullSessionStats.FromResults(Results(40, 33, 2));

        Assert.Equal(40, stats.ItemsPresented);
        Assert.Equal(38, stats.ItemsAnswered);
        Assert.Equal(2, stats.ItemsTimedOut);
        Assert.Equal(1235, stats.AverageReactionMs);
        // 33 of 40 is 82.5 percent. Rounding away from zero gives 83 where banker's rounding would
        // give 82.
        Assert.Equal(83, stats.ScorePercent); // 82.5
        // With no questions there is no percentage, so ScorePercent is null.
        Assert.Null(TIFullSessionStats.FromResults(Results(0, 0, 0)).ScorePercent);
    }

    [Fact]
    public void FullModePayloadDecodesAfterAJsonRoundTrip()
    {
        // Results(20, 15, 2) gives 15 right, 3 wrong and 2 timed out, hence incorrectCount 3.
        var map = TIFullModePayload.BuildCloudMap(Results(20, 15, 2, full: true));
        Assert.Equal(3, map["incorrectCount"]);
        Assert.Equal(80, map["passThreshold"]);

        // The map goes through JSON text before decoding, as a stored row would.
        var json = System.Text.Json.JsonSerializer.Serialize(map);
        var decoded = TIFullModePayload.DecodeStoredJson(json, out var reason);
        Assert.NotNull(decoded);
        Assert.Null(reason);

        // Raising timeoutCount to 3 makes 15 + 3 + 3 = 21, which no longer matches 20 questions.
        map["timeoutCount"] = 3;
        Assert.False(TIFullModePayload.TryDecode(map, out reason));
        Assert.Equal("counts do not sum to questionCount", reason);
        // A JSON array is not a payload object, so decoding returns null.
        Assert.Null(TIFullModePayload.DecodeStoredJson("[1,2]", out reason));
    }

    [Theory]
    [InlineData(false, "Windows", "unstamped", false)]
    [InlineData(true, " Windows ", "Windows", true)]
    [InlineData(true, "android", "android", false)]
    [InlineData(true, "  ", "unstamped", false)]
    public void CloudRowsAreOwnedHereOnlyWhenStampedWindows(bool hasMetadata, string platform, string origin, bool ownedHere)
    {
        // A row without metadata is unstamped whatever its platform. Stamped platform text is
        // trimmed, blank text counts as unstamped, and only Windows is owned here.
        var actual = TISyncOriginPolicy.FromCloud(hasMetadata, platform);
        Assert.Equal(origin, actual);
        Assert.Equal(ownedHere, TISyncOriginPolicy.IsOwnedHere(actual));
    }
}
