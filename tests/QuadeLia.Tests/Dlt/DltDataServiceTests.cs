/*
 * Exercises the DLT results database end to end. A practice session is saved as per-question rows
 * plus a score. A full-mode run is built through the orchestrator's two sessions with a break
 * between them. Both are read back as summary rows and as per-question responses. The test also
 * covers marking results as pushed to the cloud and the aggregate statistics. Each test instance
 * creates its own temp directory and deletes it on Dispose, ignoring IOException.
 */
using QuadeLia.Views.Tests.PBM.DLTSimulator.Models;
using QuadeLia.Views.Tests.PBM.DLTSimulator.Services;
using Xunit;

namespace QuadeLia.Tests.Dlt;

public class DltDataServiceTests : IDisposable
{
    private readonly string dir = Path.Combine(Path.GetTempPath(), "dlt-data-" + Guid.NewGuid().ToString("N"));

    public DltDataServiceTests() => Directory.CreateDirectory(dir);

    public void Dispose()
    {
        try { Directory.Delete(dir, true); } catch (IOException) { }
    }

    /// <summary>
    /// A hit selects the target ear in 0.7 seconds; a miss records SelectedEar "None" and a
    /// ResponseTime of -1.
    /// </summary>
    private static DLTScoreData Row(int session, int question, string ear, bool correct) =>
        new() { SessionIndex = session, QuestionNumber = question, TargetEar = ear, SelectedEar = correct ? ear : "None", IsCorrect = correct, ResponseTime = correct ? 0.7f : -1f };

    [Fact]
    public async Task SavesPracticeAndFullSessionsAndReadsThemBack()
    {
        var service = new DLTDataService(Path.Combine(dir, "dlt.db3"));
        // The rows are given out of question order (2, 1, 3); the responses read back at the end
        // come ordered 1, 2, 3.
        var practice = new List<DLTScoreData> { Row(1, 2, "Random", false), Row(1, 1, "Left", true), Row(1, 3, "Right", true) };
        Assert.True(await service.SaveTestResultAsync(practice, 66.7, 60));

        var run = new DLTFullModeOrchestrator();
        run.StartNewRun(PreferredTGTEar.Right);
        // The calls run in this order: start, record session 1, advance, end the break, record
        // session 2, advance. After that sequence BuildFinalDataIfCompleted returns data rather
        // than null.
        run.RecordSessionResult(1, new() { Row(1, 1, "Right", true), Row(1, 2, "Left", false) }, 1, 1, 0, 90);
        run.AdvanceAfterSessionComplete();
        run.EndBreakAndStartSession2();
        run.RecordSessionResult(2, new() { Row(2, 1, "Left", true), Row(2, 2, "Right", true) }, 1, 0, 1, 90);
        run.AdvanceAfterSessionComplete();
        var full = run.BuildFinalDataIfCompleted()!;
        Assert.True(await service.SaveFullModeResultAsync(full));
        // An empty DLTFullModeData is refused, and the row count of 2 below shows it added
        // nothing.
        Assert.False(await service.SaveFullModeResultAsync(new DLTFullModeData()));

        var rows = await service.GetAllTestResultsAsync();
        Assert.Equal(2, rows.Count);
        var p = Assert.Single(rows, r => r.TrainingMode == "practice");
        Assert.Equal(("Left", 3, 2, false), (p.TargetEar, p.TargetsPlayedInEar, p.TargetsRespondedToByUser, p.HasFullModeData));
        Assert.Equal(new[] { 1, 2, 3 }, (await service.GetResponsesForTestAsync(p.TestUUID!)).Select(r => r.QuestionNumber));

        var f = Assert.Single(rows, r => r.TrainingMode == "full");
        Assert.Equal(full.SessionId.ToString("D").ToUpperInvariant(), f.TestUUID);
        // Two rows in each of two sessions give 4 targets played; 3 of them are correct, and 3 / 4
        // gives the 75.0 score.
        Assert.Equal(("Right", 4, 3, 75.0), (f.TargetEar, f.TargetsPlayedInEar, f.TargetsRespondedToByUser, f.ScorePercentage));
        Assert.True(DLTFullModePayload.TryParseJson(f.FullModeDataJson, out _, out _));
        Assert.Equal(2, (await service.GetResponsesForTestAsync(f.TestUUID!)).Count(r => r.SessionIndex == 2));

        // The practice id is lowercased and padded with a space, and an empty entry is added. The
        // practice row is still marked, so only the full run stays pending.
        await service.MarkCloudPushCompleteAsync(new[] { " " + p.TestUUID!.ToLowerInvariant(), "" });
        Assert.Equal(f.TestUUID, Assert.Single(await service.GetPendingCloudPushTestResultsAsync()).TestUUID);

        var stats = await service.GetTestStatisticsAsync();
        // Seven targets were presented: 3 in the practice run plus 4 in the full run; the best
        // score is the full run's 75.0.
        Assert.Equal((2, 75.0, 7), (stats.TotalTests, stats.BestScore, stats.TotalTargetsPresented));
    }
}
