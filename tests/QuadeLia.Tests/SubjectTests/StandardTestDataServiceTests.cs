/*
 * Builds a one-row SQLite database by hand and lets StandardTestDataService stamp a subject's
 * recent sections with a shared run id. The row is then read back through the full-ASTB filter.
 */
using QuadeLia.Models;
using QuadeLia.Services;
using SQLite;
using Xunit;

namespace QuadeLia.Tests.SubjectTests;

/// <summary>
/// Saved test sections as StandardTestDataService reads and marks them in a database the test owns.
/// </summary>
public class StandardTestDataServiceTests
{
    [Fact]
    public async Task AFullRunMarksItsRecentSectionAndTheSubjectFilterFindsIt()
    {
        // A fresh temp folder per run keeps the database file apart from other tests.
        var path = Path.Combine(Directory.CreateTempSubdirectory("standard-tests-").FullName, "tests.db3");
        var connection = new SQLiteAsyncConnection(path, true);
        await connection.CreateTableAsync<StandardTestResultEntity>();
        await connection.CreateTableAsync<StandardTestQuestionEntity>();
        await connection.InsertAsync(new StandardTestResultEntity
        {
            TestUUID = "SECTION", Subject = nameof(TestSubject.MathKnowledgeSkills), QuestionsAnswered = 4,
            QuestionsCorrect = 3, DateTaken = DateTime.Now, CorrectQuestionHashes = "[]", IncorrectQuestionHashes = "[]"
        });
        // Closing releases the file before the service opens its own connection to the same path.
        await connection.CloseAsync();

        // The callback given here does nothing and returns a completed task.
        using var service = new StandardTestDataService(path, _ => Task.CompletedTask);
        await service.MarkRecentTestsAsFullASTBAsync("RUN", new HashSet<TestSubject> { TestSubject.MathKnowledgeSkills });

        var marked = Assert.Single(await service.LoadCompletedTestsAsync(TestSubject.MathKnowledgeSkills, isFullASTB: true));
        // Marking sets SharedUUID to RUN and leaves the saved score of three correct untouched.
        Assert.Equal(("RUN", 3), (marked.SharedUUID, marked.QuestionsCorrect));
    }
}
