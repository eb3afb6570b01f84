/*
 * Checks which answer slot LessonReviewViewModel accepts for a question's answer key, and that
 * UserProgressService saves, counts and clears lesson completion in a folder owned by the test.
 * Each service built on the same folder reads what earlier ones wrote to disk.
 */
using QuadeLia.Models;
using QuadeLia.Services;
using QuadeLia.ViewModels;
using Xunit;

namespace QuadeLia.Tests.Lessons;

/// <summary>
/// Answering a lesson's review questions, and completion saved and counted on a folder the test owns.
/// </summary>
public class LessonReviewAndProgressTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own random folder, which Dispose deletes.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "quadelia-progress-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    [Theory]
    [InlineData("answerB", 1, 3, true)]
    [InlineData(" ANSWERB ", 1, 3, true)]
    [InlineData("answerB", 0, 3, false)]
    [InlineData("answerD", 3, 3, false)]
    [InlineData("answerA", 0, 1, false)]
    public void AnAnswerIsRightOnlyAtTheSlotItsKeyNames(string key, int index, int count, bool expected)
    {
        var review = new LessonReviewViewModel(() => { });
        // Answers are labeled by their index, so only the key and the count decide the result.
        review.SetLessonReview("Introduction", Subject.Overview, new List<ReviewQuestion>
        {
            new() { QuestionText = "Q", CorrectAnswer = key, Answers = Enumerable.Range(0, count).Select(i => new ReviewQuestionAnswer(i.ToString())).ToList() }
        });

        // " ANSWERB " matches slot 1, so the key is trimmed and compared without regard to case;
        // with three answers, index 3 is past the end and gives false.
        Assert.Equal(expected, review.IsCurrentAnswerCorrect(index));
    }

    [Fact]
    public async Task ACompletedLessonIsSavedAndCountedForItsSubject()
    {
        var progress = new UserProgressService(_dir);
        // The completed count is taken against the bundled MathSkills titles.
        var mathLessons = await new LessonLoaderService().LoadLessonTitlesAsync(Subject.MathSkills);

        // queueForCloudSync is false, so the save only writes to the folder.
        progress.SaveCompletionData("Types of Numbers", Subject.MathSkills, queueForCloudSync: false);

        Assert.Equal(1, await progress.GetCompletedLessonCountAsync(mathLessons));
        // A fresh service on the same folder reads the saved file.
        var reloaded = new UserProgressService(_dir);
        Assert.True(reloaded.LoadSavedCompletionData("Types of Numbers"));
        reloaded.MarkLessonIncomplete("Types of Numbers");
        // A third service confirms that marking the lesson incomplete was also written to the
        // file.
        Assert.False(new UserProgressService(_dir).LoadSavedCompletionData("Types of Numbers"));
    }
}
