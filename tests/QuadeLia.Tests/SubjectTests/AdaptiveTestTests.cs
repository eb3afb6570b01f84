/*
 * Loads the subject banks through LoadQuestionBanksAsync(30) and walks TestQuestionBankManager one
 * answer at a time. A correct answer moves the difficulty index up and a wrong one moves it down,
 * within levels 0 to 3, while counts per level, accuracy and answer order are kept. Reading
 * comprehension stays at level 0 and, once its questions run out, serves a question whose text is
 * "No questions available".
 */
using QuadeLia.Models;
using QuadeLia.Services;
using Xunit;

namespace QuadeLia.Tests.SubjectTests;

/// <summary>
/// The timed test's question flow: TestQuestionBankManager over the loader's banks.
/// </summary>
public class AdaptiveTestTests
{
    [Fact]
    public async Task DifficultyRisesOnCorrectAndFallsOnIncorrectAnswers()
    {
        var manager = new TestQuestionBankManager(TestSubject.MathKnowledgeSkills);
        await manager.LoadQuestionBanksAsync(30);
        Assert.True(manager.GetTotalQuestionsLoaded() > 0);

        // Starting at 0, three right answers climb to 1, 2, 3; the fourth stays at the top level
        // 3, and the miss drops to 2.
        foreach (var (correct, expectedLevel) in new[] { (true, 1), (true, 2), (true, 3), (true, 3), (false, 2) })
        {
            // The question served always has the difficulty of the current index.
            Assert.Equal((QuestionDifficulty)manager.CurrentDifficultyIndex, manager.GetCurrentQuestion()!.Difficulty);
            manager.ProcessAnswerAndAdvance(correct);
            Assert.Equal(expectedLevel, manager.CurrentDifficultyIndex);
        }

        // One correct answer at each level 0 to 3 and one miss at 3 give 4 of 5, or 80%.
        Assert.Equal(new[] { 1, 1, 1, 1 }, Enumerable.Range(0, 4).Select(manager.GetCorrectCountForDifficulty));
        Assert.Equal(1, manager.GetIncorrectCountForDifficulty(3));
        Assert.Equal(80.0, manager.GetAccuracyPercentage());
        Assert.Equal(5, manager.AnsweredQuestionIdsInOrder.Count);
        // The first correctly answered question is question number 1.
        Assert.Equal(1, manager.GetAnsweredQuestionNumber(manager.QuestionsAnsweredCorrectly[0]));
    }

    [Theory]
    [InlineData(TestSubject.MathKnowledgeSkills)]
    [InlineData(TestSubject.ReadingComprehension)]
    [InlineData(TestSubject.MechanicalComprehension)]
    [InlineData(TestSubject.AviationNauticalInformation)]
    public async Task AWholeRunAllRightOrAllWrongNeverServesTheFallback(TestSubject subject)
    {
        foreach (var correct in new[] { true, false })
        {
            var manager = new TestQuestionBankManager(subject);
            await manager.LoadQuestionBanksAsync(30);
            // Runs up to the subject's maximum question count; whether every answer is right or
            // every answer is wrong, the banks never run out.
            while (manager.TestQuestionIndex < QuestionLoaderService.Instance.GetMaxQuestions(subject))
            {
                Assert.NotEqual("No questions available", manager.GetCurrentQuestion()!.QuestionText);
                manager.ProcessAnswerAndAdvance(correct);
            }
        }
    }

    [Fact]
    public async Task ReadingWalksItsPassagesInOrderThenServesTheFallback()
    {
        var manager = new TestQuestionBankManager(TestSubject.ReadingComprehension);
        await manager.LoadQuestionBanksAsync(30);
        var total = manager.GetTotalQuestionsLoaded();

        for (int i = 0; i < total; i++)
        {
            manager.ProcessAnswerAndAdvance(true);
            // Reading stays at level 0 even after correct answers.
            Assert.Equal(0, manager.CurrentDifficultyIndex);
        }

        Assert.Equal("No questions available", manager.GetCurrentQuestion()!.QuestionText);
        manager.ProcessAnswerAndAdvance(true);
        // Answering the fallback raises QuestionsAnswered to total + 1 but adds no id, so the id
        // list stays at total.
        Assert.Equal(total + 1, manager.QuestionsAnswered);
        Assert.Equal(total, manager.AnsweredQuestionIdsInOrder.Count);
    }
}
