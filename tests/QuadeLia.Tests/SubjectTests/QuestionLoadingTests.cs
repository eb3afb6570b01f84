/*
 * Exercises QuestionLoaderService, which takes a download root and a bundled root and uses a
 * subject's downloaded bank when it can be read. Each test gets a fresh temp download folder from
 * NewDownloadRoot. WriteDownloaded lays files out in the same
 * testQuestions/<folder>/questions.json shape the bundled tree uses. The tests cover
 * per-difficulty lists capped by a count, id order for reading, lookup through metadata, fallback
 * from an unreadable download, and cache clearing.
 */
using QuadeLia.Models;
using QuadeLia.Services;
using Xunit;

namespace QuadeLia.Tests.SubjectTests;

/// <summary>
/// QuestionLoaderService over the bundled banks beside the test assembly, with a download folder
/// the test owns.
/// </summary>
public class QuestionLoadingTests
{
    private static readonly string Bundled = Path.Combine(AppContext.BaseDirectory, "Views", "Tests", "CloudTestData");

    /// <summary>
    /// CreateTempSubdirectory returns a uniquely named folder, so tests never share downloaded
    /// banks.
    /// </summary>
    private static string NewDownloadRoot() => Directory.CreateTempSubdirectory("questions-").FullName;

    private static void WriteDownloaded(string root, string folder, string json)
    {
        Directory.CreateDirectory(Path.Combine(root, "testQuestions", folder));
        File.WriteAllText(Path.Combine(root, "testQuestions", folder, "questions.json"), json);
    }

    [Fact]
    public async Task ShippedBanksLoadByDifficultyAndReadingKeepsItsPassageOrder()
    {
        // The download root starts empty, so every bank here comes from the bundled tree.
        var loader = new QuestionLoaderService(NewDownloadRoot(), Bundled);

        var math = await loader.LoadQuestionBanksAsync(TestSubject.MathKnowledgeSkills, 30);
        // With a cap of 30 the math bank yields two, two, one and one questions across the four
        // difficulty lists. Index 1 is the Moderate list.
        Assert.Equal(new[] { 2, 2, 1, 1 }, math.Select(b => b.Count));
        Assert.All(math[1], q => Assert.Equal(QuestionDifficulty.Moderate, q.Difficulty));
        // A cap of 1 trims every list to one question, so the cap applies per difficulty, not to
        // the subject's total.
        Assert.Equal(new[] { 1, 1, 1, 1 }, (await loader.LoadQuestionBanksAsync(TestSubject.MathKnowledgeSkills, 1)).Select(b => b.Count));

        var reading = await loader.LoadQuestionBanksAsync(TestSubject.ReadingComprehension, 30);
        // All twenty reading questions, q_rct_0001 to q_rct_0020 in id order, land in the first
        // list.
        Assert.Equal(Enumerable.Range(1, 20).Select(i => $"q_rct_{i:D4}"), reading[0].Select(q => q.TestQuestionID));
        Assert.All(reading.Skip(1), b => Assert.Empty(b));

        var moderateMechanical = loader.GetMetadata(TestSubject.MechanicalComprehension, QuestionDifficulty.Moderate);
        // The second moderate mechanical metadata entry loads as q_mct_0003.
        Assert.Equal("q_mct_0003", (await loader.LoadQuestionAsync(moderateMechanical[1]))!.TestQuestionID);
        // Asking for FullASTB yields only empty lists, with no exception.
        Assert.All(await loader.LoadQuestionBanksAsync(TestSubject.FullASTB, 30), b => Assert.Empty(b));
    }

    [Fact]
    public async Task ADownloadedBankReplacesTheBundledOneAndAnUnreadableOneFallsBack()
    {
        var downloaded = NewDownloadRoot();
        // The single downloaded hard question replaces every bundled aviation question and lands
        // in the third list.
        WriteDownloaded(downloaded, "anit", """[{"questionId":"q_anit_new","content":{"questionText":"Q","difficulty":"hard"}}]""");
        // An unparsable mechanical download does not fail the load: the bundled bank's five
        // questions come back instead.
        WriteDownloaded(downloaded, "mct", "{ not json");
        var loader = new QuestionLoaderService(downloaded, Bundled);

        var aviation = await loader.LoadQuestionBanksAsync(TestSubject.AviationNauticalInformation, 30);
        Assert.Equal("q_anit_new", aviation[2].Single().TestQuestionID);
        Assert.Equal(5, (await loader.LoadQuestionBanksAsync(TestSubject.MechanicalComprehension, 30)).Sum(b => b.Count));

        // After a cleared cache the next load reads the files again.
        File.Delete(Path.Combine(downloaded, "testQuestions", "anit", "questions.json"));
        // Once the download is deleted and the cache cleared, the six bundled aviation questions
        // return.
        await loader.ClearCacheAsync();
        Assert.Equal(6, (await loader.LoadQuestionBanksAsync(TestSubject.AviationNauticalInformation, 30)).Sum(b => b.Count));
    }

    [Fact]
    public async Task TheLoadingSelfCheckPassesOnTheShippedBanks()
    {
        // Both static self-checks take no arguments and must report true for the banks as shipped.
        Assert.True(await TestQuestionLoadingValidator.RunQuestionLoadingTestAsync());
        Assert.True(await TestQuestionLoadingValidator.ValidateJSONStructureAsync());
    }
}
