/*
 * Saves two TI runs into a fresh SQLite file through TIDataService, then reads them back as
 * history rows, per-question rows and summary statistics. The constructor creates a unique temp
 * folder and Dispose removes it, ignoring IO errors.
 */
using QuadeLia.Views.Tests.PBM.TISimulator.Models;
using QuadeLia.Views.Tests.PBM.TISimulator.Services;
using Xunit;

namespace QuadeLia.Tests.Ti;

public class TiDataServiceTests : IDisposable
{
    private readonly string dir = Path.Combine(Path.GetTempPath(), "ti-data-" + Guid.NewGuid().ToString("N"));

    public TiDataServiceTests() => Directory.CreateDirectory(dir);

    public void Dispose()
    {
        try { Directory.Delete(dir, true); } catch (IOException) { }
    }

    [Fact]
    public async Task SavesRunsWithQuestionsAndReadsHistoryBack()
    {
        var service = new TIDataService(Path.Combine(dir, "ti.db3"));
        var id = Guid.NewGuid();

        // The full run is saved under a given id: 20 questions, 17 correct, one timed out. The
        // practice run has 10 questions with 5 correct and gets no id.
        Assert.True(await service.SaveTestResultAsync(TiResultsTests.Results(20, 17, 1, full: true), id.ToString()));
        Assert.True(await service.SaveTestResultAsync(TiResultsTests.Results(10, 5, 0)));

        var rows = await service.GetAllTestResultsAsync();
        Assert.Equal(2, rows.Count);
        var full = Assert.Single(rows, r => r.TrainingMode == "full");
        // The stored id is the given Guid in dashed, upper-case form.
        Assert.Equal(id.ToString("D").ToUpperInvariant(), full.TestUUID);
        Assert.True(full.Passed);
        // A locally saved row is stamped with Windows as its origin.
        Assert.Equal("Windows", full.SyncOriginPlatform);
        Assert.NotNull(TIFullModePayload.DecodeStoredJson(full.FullModeJson, out _));
        // Only full runs keep a full-mode payload; the practice row stores null.
        Assert.Null(Assert.Single(rows, r => r.TrainingMode == "practice").FullModeJson);

        var questions = await service.GetQuestionsForTestAsync(full.TestUUID);
        Assert.Equal(20, questions.Count);
        Assert.Equal(17, questions.Count(q => q.IsCorrect));
        // The timed-out question is stored with a null answer, not a wrong one.
        Assert.Single(questions, q => q.UserAnswer == null);

        var stats = await service.GetTestStatisticsAsync();
        Assert.Equal(2, stats.TotalTests);
        // One pass out of two runs gives 50 percent: 17 of 20 passes the 80 percent mark and 5 of
        // 10 does not.
        Assert.Equal(50, stats.PassRate, 3);
    }
}
