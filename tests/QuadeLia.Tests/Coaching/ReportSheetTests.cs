/*
 * Checks the report sheet's logic without the dialog. It covers the title, subtitle, draft key and
 * category each ReportSheetRequest factory sets, and when details are required. It also checks the
 * draft and cooldown records in ReportSheetLocalStore and how ReportSheetSubmissionCoordinator
 * queues a report when the network check says offline. The last test swaps the network check and
 * XDG_DATA_HOME and restores both afterwards.
 */
using QuadeLia.Models;
using QuadeLia.Services;
using QuadeLia.Views;
using Xunit;

namespace QuadeLia.Tests.Coaching;

/// <summary>
/// The report-a-problem sheet's logic: the request each surface builds (ReportSheetPresenter →
/// ReportSheetRequest), the surface rules the dialog applies (ReportSheetScenarioTable), the
/// local draft and cooldown, and the offline queue that App flushes.
/// </summary>
public class ReportSheetTests
{
    [Fact]
    public void TestQuestionReportIsTitledByItsTopicAndKeyedByQuestionId()
    {
        var question = new TestQuestion
        {
            TestQuestionID = "MATH-7",
            RelatedQuestionSubcategory = "work-RATE problem",
            Subject = new List<TestSubject> { TestSubject.MathKnowledgeSkills }
        };

        // "work-RATE problem" is title-cased word by word across the hyphen to "Work-Rate
        // Problem", and the subject shows as "Math Skills". The key is "TestQuestion:" plus the
        // question id, and with no chip chosen the category resolves to Other.
        var request = ReportSheetRequest.ForTestQuestion(question, 3, 20);

        Assert.Equal("Work-Rate Problem", request.ContextTitle);
        Assert.Equal("Math Skills", request.ContextSubtitle);
        Assert.Equal("TestQuestion:MATH-7", request.DraftKey);
        Assert.True(request.Config.ShowsCategoryZone);
        Assert.Equal(FeedbackManager.IssueCategory.Other, request.ResolveCategory(null));
    }

    [Fact]
    public void WholeTestReportShowsTheScoreAndAlwaysFilesASuggestion()
    {
        var test = new CompletedTestData { Subject = TestSubject.ReadingComprehension, QuestionsAnswered = 20, QuestionsCorrect = 15 };

        // The title shows correct of answered, 15 of 20, and a whole-test report is filed as a
        // suggestion even when Typo is passed.
        var request = ReportSheetRequest.ForWholeTest(test);

        Assert.Equal("TEST RESULT · 15 OF 20", request.ContextTitle);
        Assert.Equal("Reading Comprehension Test", request.ContextSubtitle);
        Assert.Equal(FeedbackManager.IssueCategory.Suggestion, request.ResolveCategory(FeedbackManager.IssueCategory.Typo));
    }

    [Theory]
    [InlineData(ReportSheetSurface.Lesson, null, true)]
    [InlineData(ReportSheetSurface.ReviewQuestion, null, false)]
    [InlineData(ReportSheetSurface.ReviewQuestion, FeedbackManager.IssueCategory.IncorrectAnswer, false)]
    [InlineData(ReportSheetSurface.TestQuestion, FeedbackManager.IssueCategory.Other, true)]
    public void DetailsAreRequiredWithoutChipsAndForOther(ReportSheetSurface surface, FeedbackManager.IssueCategory? category, bool required)
    {
        // Cases: a lesson with no category needs details, a review question does not (with no
        // category or with IncorrectAnswer), and a test question with Other does.
        Assert.Equal(required, ReportSheetScenarioTable.IsDetailsRequired(ReportSheetScenarioTable.Get(surface), category));
    }

    [Fact]
    public void DraftSurvivesReopeningAndAReportStartsTheCooldown()
    {
        // A Guid in the subject name keeps this key apart from drafts and report dates left by
        // other runs.
        var key = ReportSheetRequest.ForSubject("Math " + Guid.NewGuid()).DraftKey;

        ReportSheetLocalStore.SaveDraft(key, FeedbackManager.IssueCategory.Typo, "Typo in step 2", "fb-9");
        var draft = ReportSheetLocalStore.LoadDraft(key);
        Assert.Equal(("Typo", "Typo in step 2", "fb-9"), (draft!.Category, draft.Description, draft.FeedbackId));

        Assert.False(ReportSheetLocalStore.TryGetRecentReportDate(key, out _));
        ReportSheetLocalStore.MarkReported(key);
        // Clearing the draft leaves the report date in place, so the cooldown still holds once the
        // draft is gone.
        ReportSheetLocalStore.ClearDraft(key);
        Assert.True(ReportSheetLocalStore.TryGetRecentReportDate(key, out _));
        Assert.Null(ReportSheetLocalStore.LoadDraft(key));
    }

    [Fact]
    public async Task OfflineReportIsQueuedAndWaitsForTheNetwork()
    {
        var dataHome = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "report-queue-" + Guid.NewGuid())).FullName;
        var previousDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        var previousNetwork = ReportSheetSubmissionCoordinator.IsNetworkAvailable;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
        ReportSheetSubmissionCoordinator.IsNetworkAvailable = () => false;
        try
        {
            var request = ReportSheetRequest.ForLesson("Fractions");

            var outcome = await ReportSheetSubmissionCoordinator.SubmitAsync(
                request, request.ResolveCategory(null), "Step 3 is wrong", "fb-1");
            await ReportSheetSubmissionCoordinator.FlushPendingQueueAsync();

            Assert.Equal(ReportSheetSubmitOutcome.QueuedOffline, outcome);
            var queued = Assert.Single(ReportSheetLocalStore.LoadPendingQueue());
            Assert.Equal(("fb-1", "Fractions", "Suggestion"), (queued.FeedbackId, queued.LessonName, queued.Category));
        }
        finally
        {
            ReportSheetSubmissionCoordinator.IsNetworkAvailable = previousNetwork;
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", previousDataHome);
            Directory.Delete(dataHome, true);
        }
    }
}
