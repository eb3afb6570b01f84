/*
 * Saves a UAV session through UAVDataService to a per-test database file and reads the result and
 * target rows back. It joins the UAVSettings collection, so it never runs alongside tests that
 * change the shared settings instance that a new result reads from. Dispose deletes the file and
 * ignores IO errors.
 */
using QuadeLia.Views.Tests.PBM.UAVSimulator.Models;
using QuadeLia.Views.Tests.PBM.UAVSimulator.Services;
using Xunit;

namespace QuadeLia.Tests.Uav;

/// <summary>The saved UAV history, on a database file the test owns (the local half of the save;
/// the cloud half is fire-and-forget).</summary>
[Collection("UAVSettings")]
public class UavDataServiceTests : IDisposable
{
    private readonly string _dbPath = Path.Combine(Path.GetTempPath(), "quadelia-uav-" + Guid.NewGuid().ToString("N") + ".db3");

    public void Dispose()
    {
        try { File.Delete(_dbPath); } catch (IOException) { }
    }

    [Fact]
    public async Task ASessionIsSavedUnderItsPreferredIdAndReadBackInOrder()
    {
        var preferred = Guid.NewGuid();
        // Three targets get question numbers 3, 2, 1 (4 - n) and a session id each; only n = 2 is
        // wrong.
        var targets = Enumerable.Range(1, 3).Select(n => new TargetData
        {
            TestSessionId = Guid.NewGuid(),
            QuestionNumber = 4 - n,
            AircraftDirection = AircraftDirection.NNE,
            RequestedTarget = RequestedTarget.W,
            IsCorrect = n != 2,
            ReactionTime = n,
            Timestamp = DateTime.UtcNow.AddSeconds(n),
        }).ToList();
        var result = UAVTestResult.CreateFromTargetData(targets);

        using var service = new UAVDataService(_dbPath);
        // The preferred id passed as text takes the place of the targets' own session ids. A
        // non-null return marks a successful save.
        Assert.NotNull(await service.SaveLocalAsync(result, targets, preferred.ToString()));

        var saved = Assert.Single(await service.GetAllTestResultsAsync());
        // SessionKey gives the stored form of the preferred Guid.
        Assert.Equal(UAVDataService.SessionKey(preferred), saved.TestSessionId);
        Assert.Equal(2, saved.CorrectAnswers);
        // A lower-case id string finds the rows saved under the preferred Guid.
        var rows = await service.GetTargetDataForSessionAsync(preferred.ToString().ToLowerInvariant());
        // Rows come back ordered by question number, 1, 2, 3, not in insertion order 3, 2, 1.
        Assert.Equal(new[] { 1, 2, 3 }, rows.Select(row => row.QuestionNumber));
        // The direction enum is stored as its name text.
        Assert.All(rows, row => Assert.Equal("NNE", row.AircraftDirection));
    }

    [Fact]
    public async Task ASaveWhoseTargetFailsLeavesNoResultRowBehind()
    {
        var session = Guid.NewGuid().ToString();
        // Both targets keep the default session id and get question numbers 1 and 2.
        var targets = Enumerable.Range(1, 2).Select(n => new TargetData
        {
            QuestionNumber = n,
            IsCorrect = true,
            ReactionTime = n,
            Timestamp = DateTime.UtcNow,
        }).ToList();

        using var service = new UAVDataService(_dbPath);
        Assert.NotNull(await service.SaveLocalAsync(UAVTestResult.CreateFromTargetData(targets), targets, session));
        // Saving the same session again repeats its target ids, so the second save fails whole.
        Assert.Null(await service.SaveLocalAsync(UAVTestResult.CreateFromTargetData(targets), targets, session));

        // The failed second save leaves one result row and the first save's two target rows.
        Assert.Single(await service.GetAllTestResultsAsync());
        Assert.Equal(2, (await service.GetTargetDataForSessionAsync(session)).Count);
    }
}
