/*
 * Saves a practice run, a three-sections run and a full-exam run through RCDataService, then reads
 * them back and checks each row and the per-mode statistics. xUnit builds a new instance for each
 * test, so the constructor's folder and Dispose's delete bracket a single test. The table is made
 * by a separate connection before the service is built.
 */
using QuadeLia.Views.Tests.PBM.RCSimulator.Models;
using QuadeLia.Views.Tests.PBM.RCSimulator.Services;
using Xunit;

namespace QuadeLia.Tests.Rc;

public class RcDataServiceTests : IDisposable
{
    /// <summary>
    /// The "N" format gives 32 hex digits with no dashes, so each instance gets a folder of its
    /// own.
    /// </summary>
    private readonly string dir = Path.Combine(Path.GetTempPath(), "rc-data-" + Guid.NewGuid().ToString("N"));

    public RcDataServiceTests() => Directory.CreateDirectory(dir);

    public void Dispose()
    {
        // Only an IOException, such as from a file still held open, is swallowed, so cleanup of
        // that kind does not fail the test.
        try { Directory.Delete(dir, true); } catch (IOException) { }
    }

    [Fact]
    public async Task SavesPracticeThreeSectionsAndFullExamRowsAndReadsThemBack()
    {
        // RCDataService creates its table once per process (a static flag): this database gets it here.
        var path = Path.Combine(dir, "rc.db3");
        var connection = new SQLite.SQLiteAsyncConnection(path);
        await connection.CreateTableAsync<RCTestResultEntity>();
        await connection.CloseAsync();
        var service = new RCDataService(path);
        var practice = new RCGameData { TrainingMode = RCTrainingMode.Joystick, TimeOnTGTPercentageInteger = 64, TimeUsed = 300 };
        var section = new RCThreeSectionsSectionResult { Score = 50, TimeUsed = 90, Passed = true };
        // Two sections share one result (50 points, 90 s) and the third is 35 in 120 s, so the
        // saved time is 90 + 90 + 120 = 300 and the joystick score is 50, as read back below.
        var three = RCThreeSectionsModeData.Create(section, section, new RCThreeSectionsSectionResult { Score = 35, TimeUsed = 120, Passed = true });
        // The fourth slot, the listening section, is null because this run excludes it; the others
        // add up to 90 + 90 + 120 + 180 = 480 seconds.
        var full = RCFullModeData.Create(
            new RCFullModeSectionResult { Score = 71, TimeUsed = 90, Passed = true },
            new RCFullModeSectionResult { Score = 61, TimeUsed = 90, Passed = true },
            new RCFullModeSectionResult { Score = 44, TimeUsed = 120, Passed = true },
            null,
            new RCFullModeSectionResult { Score = 31, TimeUsed = 180, Passed = true },
            includeListeningBlock: false);
        // The full exam is saved under this id, and the row read back must carry it as its
        // TestUUID.
        var fullId = Guid.NewGuid();

        Assert.True(await service.SaveTestResultAsync(practice));
        Assert.True(await service.SaveThreeSectionsModeResultAsync(three));
        Assert.True(await service.SaveRcFullExamResultAsync(full, fullId.ToString()));
        // A null three-sections result is refused with false and adds no row, which is why three
        // rows remain.
        Assert.False(await service.SaveThreeSectionsModeResultAsync(null!));

        var rows = await service.LoadAllTestResultsAsync();
        Assert.Equal(3, rows.Count);

        var p = Assert.Single(rows, r => r.TestUUID == practice.TestUUID);
        Assert.Equal(RCTrainingMode.Joystick, p.TrainingMode);
        // The joystick practice run scores 64, above the joystick mark of 60 checked in the
        // scoring tests.
        Assert.True(p.IsPassing());

        var t = Assert.Single(rows, r => r.IsThreeSectionsData);
        Assert.Equal(RCTrainingMode.ThreeSections, t.TrainingMode);
        Assert.Equal(300, t.TimeUsed);
        Assert.Equal(50, t.ThreeSectionsJoystickScore);

        var f = Assert.Single(rows, r => r.IsRcFullExamData);
        Assert.Equal(fullId, f.TestUUID);
        Assert.Equal(RCTrainingMode.RcFullExam, f.TrainingMode);
        Assert.Equal(480, f.RcFullExamData!.TotalTimeUsed);

        // Each mode is counted on its own: one joystick practice and one three-sections run among
        // the three rows.
        var stats = await service.GetTestStatisticsAsync();
        Assert.Equal(3, stats.TotalTests);
        Assert.Equal(1, stats.JoystickTests);
        Assert.Equal(1, stats.ThreeSectionsTests);
    }
}
