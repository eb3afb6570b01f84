/*
 * Rebuilds review questions from saved ids through the shared reconstruction service, looking each
 * id up in the named subject's bank. An id with no match, q_mct_gone, is dropped silently.
 */
using QuadeLia.Models;
using QuadeLia.Services;
using Xunit;

namespace QuadeLia.Tests.SubjectTests;

/// <summary>
/// A completed test's review rebuilt from its saved question ids, as TestReviewView does.
/// </summary>
public class TestReviewTests
{
    [Fact]
    public async Task AReviewIsRebuiltFromTheSavedIdsAndSkipsUnknownOnes()
    {
        var (correct, incorrect) = await TestQuestionReconstructionService.Instance.ReconstructQuestionsFromHashesAsync(
            new List<string> { "q_mct_0003", "q_mct_gone" }, new List<string> { "q_mct_0001" }, TestSubject.MechanicalComprehension);

        // Only q_mct_0003 survives from the correct list, and it keeps its Moderate difficulty
        // from the bank.
        Assert.Equal(QuestionDifficulty.Moderate, Assert.Single(correct).Difficulty);
        Assert.Equal("q_mct_0003", correct[0].TestQuestionID);
        Assert.Equal("q_mct_0001", Assert.Single(incorrect).TestQuestionID);
    }
}
