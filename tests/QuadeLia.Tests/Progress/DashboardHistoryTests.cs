/*
 * Seeds a new SQLite file in a fresh temp folder with one standard test row and one RC row, closes
 * that connection, then opens UserProgressDataService on the same path. One
 * LoadAllTestDataWithRetryAsync call must return every history: the two seeded rows come back and
 * the other three histories are empty.
 */
using QuadeLia.Models;
using QuadeLia.Services;
using QuadeLia.Views.Tests.PBM.RCSimulator.Services;
using SQLite;
using Xunit;

namespace QuadeLia.Tests.Progress;

/// <summary>
/// The progress dashboard's history as UserProgressDataService reads it from a database the test owns.
/// </summary>
public class DashboardHistoryTests
{
    [Fact]
    public async Task EachHistoryIsReadFromTheOneDatabase()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("progress-").FullName, "progress.db3");
        var connection = new SQLiteAsyncConnection(path, true);
        // Tables are made here only for the two kinds of row being seeded; the other histories
        // must still load successfully and come back empty.
        await connection.CreateTableAsync<StandardTestResultEntity>();
        await connection.CreateTableAsync<RCTestResultEntity>();
        await connection.InsertAsync(new StandardTestResultEntity
        {
            TestUUID = Guid.NewGuid().ToString(), Subject = "anit", QuestionsAnswered = 4, QuestionsCorrect = 3,
            CorrectQuestionHashes = """["q_anit_0001"]""", IncorrectQuestionHashes = "[]", DateTaken = DateTime.Now
        });
        await connection.InsertAsync(new RCTestResultEntity
        {
            TestUUID = Guid.NewGuid().ToString(), DateTaken = DateTime.Now, TrainingMode = "Throttle",
            ControllerType = "Keyboard", IsEmergencyDataAvailable = true, EmergencyPresented = "Throttle"
        });
        // The seeding connection is closed before the service opens the same file, so the two
        // never hold it at once.
        await connection.CloseAsync();

        using var service = new UserProgressDataService(path);
        var result = await service.LoadAllTestDataWithRetryAsync();

        Assert.True(result.AllSuccessful);
        var test = Assert.Single(result.StandardTestsResult.Data);
        // The row stored with Subject "anit" must come back with subject
        // AviationNauticalInformation, and its correct count of 3 unchanged.
        Assert.Equal((TestSubject.AviationNauticalInformation, 3), (test.Subject, test.QuestionsCorrect));
        var rc = Assert.Single(result.RCResult.Data);
        // EmergencyPresented keeps its stored text, while the three-sections throttle emergency,
        // never set on the row, reads back null.
        Assert.Equal(("Throttle", (string?)null), (rc.EmergencyPresented, rc.ThreeSectionsThrottleEmergencyPresented));
        Assert.Empty(result.DLTResult.Data);
        Assert.Empty(result.UAVResult.Data);
        Assert.Empty(result.TIResult.Data);
    }
}
