/*
 * Builds a report's context from the long-pressed item. Each static factory fills the surface, a
 * draft key of the form "Surface:content", the header title and subtitle, optional expanded text
 * and the source object. Blank or missing inputs fall back to placeholders such as "Unknown
 * Lesson" or "unknown", so a request is always produced. ReportSheetLocalStore hashes the draft
 * key to find drafts and submitted markers, so two reports share stored state exactly when their
 * keys match. The private helpers choose labels by fixed precedence and format enum names and
 * topic text.
 */
using System;
using System.Linq;
using System.Text;
using QuadeLia.Models;
using QuadeLia.Services;

namespace QuadeLia.Views;

/// <summary>
/// Context passed from the four report entry points. Subject/lesson titles are locked to the
/// long-pressed item so authors cannot accidentally target the wrong content.
/// </summary>
public sealed class ReportSheetRequest
{
    public ReportSheetSurface Surface { get; init; }
    public string DraftKey { get; init; } = string.Empty;
    public string ContextTitle { get; init; } = string.Empty;
    public string ContextSubtitle { get; init; } = string.Empty;
    public string? ContextExpandedText { get; init; }
    public string? ContextIconAsset { get; init; }
    public string? SubjectTitle { get; init; }
    public string? LessonId { get; init; }
    public string? LessonName { get; init; }
    public ReviewQuestion? ReviewQuestion { get; init; }
    public TestQuestion? TestQuestion { get; init; }
    public CompletedTestData? CompletedTestData { get; init; }

    /// <summary>
    /// Looked up from ReportSheetScenarioTable by the current Surface on every access.
    /// </summary>
    public ReportSheetScenarioConfig Config => ReportSheetScenarioTable.Get(Surface);

    /// <summary>
    /// The trimmed title is also the content id, so subjects with the same title share a draft and
    /// cooldown; blank input becomes "Unknown Subject".
    /// </summary>
    public static ReportSheetRequest ForSubject(string? subjectTitle)
    {
        var title = string.IsNullOrWhiteSpace(subjectTitle) ? "Unknown Subject" : subjectTitle.Trim();
        return new ReportSheetRequest
        {
            Surface = ReportSheetSurface.Subject,
            DraftKey = BuildDraftKey(ReportSheetSurface.Subject, title),
            ContextTitle = title,
            SubjectTitle = title
        };
    }

    /// <summary>
    /// The title also serves as LessonId; "Fractions" gives the key "Lesson:Fractions".
    /// </summary>
    public static ReportSheetRequest ForLesson(string? lessonTitle)
    {
        var title = string.IsNullOrWhiteSpace(lessonTitle) ? "Unknown Lesson" : lessonTitle.Trim();
        return new ReportSheetRequest
        {
            Surface = ReportSheetSurface.Lesson,
            DraftKey = BuildDraftKey(ReportSheetSurface.Lesson, title),
            ContextTitle = title,
            LessonId = title,
            LessonName = title
        };
    }

    public static ReportSheetRequest ForReviewQuestion(
        string? lessonTitle,
        ReviewQuestion? reviewQuestion,
        int questionNumber = 0,
        int questionTotal = 0,
        bool fromExplanation = false)
    {
        var title = string.IsNullOrWhiteSpace(lessonTitle) ? "Unknown Lesson" : lessonTitle.Trim();
        // Keyed by lesson title plus question text, e.g. "ReviewQuestion:Fractions|What is half of
        // 8?".
        var questionKey = reviewQuestion?.QuestionText ?? "unknown";
        // The position shows only when both numbers are positive; 3 and 10 give "Review Question 3
        // OF 10", otherwise the title is empty.
        var hasFraction = questionNumber > 0 && questionTotal > 0;
        return new ReportSheetRequest
        {
            Surface = ReportSheetSurface.ReviewQuestion,
            DraftKey = BuildDraftKey(ReportSheetSurface.ReviewQuestion, title + "|" + questionKey),
            ContextTitle = hasFraction
                ? $"Review Question {questionNumber} OF {questionTotal}"
                : string.Empty,
            ContextSubtitle = title,
            ContextExpandedText = BuildReviewQuestionExpandedText(reviewQuestion),
            ContextIconAsset = fromExplanation
                ? "ms-appx:///Assets/Icons/report_lesson_review_explanation_icon.webp"
                : null,
            LessonId = title,
            LessonName = title,
            ReviewQuestion = reviewQuestion
        };
    }

    public static ReportSheetRequest ForTestQuestion(
        TestQuestion? testQuestion,
        int questionNumber = 0,
        int questionTotal = 0,
        TestSubject? testSubject = null)
    {
        // The key follows the question ID; a null question gets "TestQuestion:unknown".
        var questionId = testQuestion?.TestQuestionID ?? "unknown";
        // An explicit subject takes priority over the first subject listed on the question.
        var resolvedSubject = testSubject ?? testQuestion?.Subject?.FirstOrDefault();
        var topicLabel = ResolveTestQuestionTopicLabel(testQuestion);
        var autoSubjectTitle = BuildTestSubjectDisplayTitle(resolvedSubject, testQuestion);
        string contextTitle;
        string contextSubtitle;
        // A topic label becomes the title with the subject beneath it; without one the subject
        // moves up and the subtitle is blank.
        if (!string.IsNullOrWhiteSpace(topicLabel))
        {
            contextTitle = topicLabel;
            contextSubtitle = autoSubjectTitle;
        }
        else
        {
            contextTitle = autoSubjectTitle;
            contextSubtitle = string.Empty;
        }

        return new ReportSheetRequest
        {
            Surface = ReportSheetSurface.TestQuestion,
            DraftKey = BuildDraftKey(ReportSheetSurface.TestQuestion, questionId),
            ContextTitle = contextTitle,
            ContextSubtitle = contextSubtitle,
            ContextExpandedText = BuildTestQuestionExpandedText(testQuestion),
            TestQuestion = testQuestion
        };
    }

    public static ReportSheetRequest ForWholeTest(CompletedTestData? completedTest)
    {
        var summaryLine = BuildWholeTestSummaryLine(completedTest);
        var autoSubjectTitle = BuildWholeTestDisplayTitle(completedTest);
        // The test UUID is the content id; a null test or empty Guid uses the display title
        // instead, so every null test shares "WholeTest:Unknown Test".
        var draftId = completedTest?.TestUUID.ToString();
        if (completedTest == null || completedTest.TestUUID == Guid.Empty)
        {
            draftId = autoSubjectTitle;
        }

        return new ReportSheetRequest
        {
            Surface = ReportSheetSurface.WholeTest,
            DraftKey = BuildDraftKey(ReportSheetSurface.WholeTest, draftId),
            ContextTitle = summaryLine,
            ContextSubtitle = autoSubjectTitle,
            ContextExpandedText = BuildWholeTestExpandedText(completedTest),
            CompletedTestData = completedTest
        };
    }

    /// <summary>
    /// Surfaces without a category zone always report Suggestion whatever was picked; otherwise no
    /// selection becomes Other.
    /// </summary>
    public FeedbackManager.IssueCategory ResolveCategory(FeedbackManager.IssueCategory? selectedCategory)
    {
        if (!Config.ShowsCategoryZone)
            return FeedbackManager.IssueCategory.Suggestion;
        return selectedCategory ?? FeedbackManager.IssueCategory.Other;
    }

    private static string BuildDraftKey(ReportSheetSurface surface, string contentId) =>
        $"{surface}:{contentId}";

    /// <summary>
    /// Answers go one per line; a null answer list leaves that section empty but keeps its heading.
    /// </summary>
    private static string BuildReviewQuestionExpandedText(ReviewQuestion? reviewQuestion)
    {
        if (reviewQuestion == null) return string.Empty;
        var answers = reviewQuestion.AnswerTexts == null
            ? string.Empty
            : string.Join("\n", reviewQuestion.AnswerTexts);
        return $"Question:\n{reviewQuestion.QuestionText}\n\nAnswers:\n{answers}" +
               $"\n\nCorrect answer: {reviewQuestion.CorrectAnswer}" +
               $"\n\nExplanation:\n{reviewQuestion.Explanation}";
    }

    private static string BuildTestQuestionExpandedText(TestQuestion? testQuestion)
    {
        if (testQuestion == null) return string.Empty;
        var answers = testQuestion.Answers == null
            ? string.Empty
            : string.Join("\n", testQuestion.Answers);
        return $"Question:\n{testQuestion.QuestionText}\n\nAnswers:\n{answers}" +
               $"\n\nCorrect answer: {testQuestion.CorrectAnswer}" +
               $"\n\nExplanation:\n{testQuestion.Explanation}";
    }

    /// <summary>
    /// A Full OAR question carrying a section subject gets the section display name, a hyphen and
    /// the Academic OAR run title; otherwise each listed subject has a fixed name and others are
    /// humanized from the enum name. A null subject yields empty text.
    /// </summary>
    private static string BuildTestSubjectDisplayTitle(TestSubject? testSubject, TestQuestion? testQuestion = null)
    {
        if (testSubject == null) return string.Empty;

        if (testSubject == TestSubject.FullOAR)
        {
            var runSection = ResolveFullRunSection(testQuestion);
            if (runSection != null)
            {
                return QuadeLia.Models.FullRunPlan.DisplayName(runSection.Value)
                     + "-" + QuadeLia.Models.FullRunPlan.Title(
                        QuadeLia.Models.FullRunKind.AcademicOAR);
            }
        }

        return testSubject.Value switch
        {
            TestSubject.MathKnowledgeSkills => "Math Skills",
            TestSubject.ReadingComprehension => "Reading Comprehension",
            TestSubject.MechanicalComprehension => "Mechanical Comprehension",
            TestSubject.AviationNauticalInformation => "Aviation & Nautical Information",
            TestSubject.FullASTB => "Full ASTB",
            TestSubject.FullOAR => "Full OAR",
            _ => HumanizeEnumName(testSubject.ToString())
        };
    }

    /// <summary>
    /// Returns the first of the four section subjects in list order, skipping any other value such
    /// as FullOAR; null when none is present.
    /// </summary>
    private static TestSubject? ResolveFullRunSection(TestQuestion? testQuestion)
    {
        if (testQuestion?.Subject == null) return null;
        foreach (var subject in testQuestion.Subject)
        {
            switch (subject)
            {
                case TestSubject.MathKnowledgeSkills:
                case TestSubject.ReadingComprehension:
                case TestSubject.MechanicalComprehension:
                case TestSubject.AviationNauticalInformation:
                    return subject;
            }
        }
        return null;
    }

    /// <summary>
    /// Precedence is subcategory, then category, then the related lesson; placeholder values in the
    /// first two are skipped so the next source is tried.
    /// </summary>
    private static string ResolveTestQuestionTopicLabel(TestQuestion? testQuestion)
    {
        if (testQuestion == null) return string.Empty;

        var subcategory = NormalizeTopicLabel(testQuestion.RelatedQuestionSubcategory);
        if (!string.IsNullOrWhiteSpace(subcategory)) return subcategory;

        var category = NormalizeTopicLabel(testQuestion.RelatedQuestionCategory);
        if (!string.IsNullOrWhiteSpace(category)) return category;

        if (testQuestion.RelatedQuestion == null) return string.Empty;
        return FormatRelatedLesson(testQuestion.RelatedQuestion.Value);
    }

    private static string NormalizeTopicLabel(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        var trimmed = value.Trim();
        var lowered = trimmed.ToLowerInvariant();
        // Compared after trimming and lowercasing, so " N/A " or "General" count as no label.
        if (lowered == "general" || lowered == "none" || lowered == "unknown" || lowered == "n/a" || lowered == "na")
            return string.Empty;
        return FormatTopicDisplayLabel(trimmed);
    }

    /// <summary>
    /// Uppercases the first letter or digit of each run and lowercases the rest; any other
    /// character, such as a space or hyphen, ends the run. Example: "work-rate PROBLEM" gives
    /// "Work-Rate Problem". Here capitalizeNext true means the next character is lowercased.
    /// </summary>
    private static string FormatTopicDisplayLabel(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        var culture = System.Globalization.CultureInfo.InvariantCulture;
        var sb = new StringBuilder(value.Length);
        var capitalizeNext = false;
        foreach (var ch in value.Trim())
        {
            if (char.IsLetterOrDigit(ch))
            {
                sb.Append(capitalizeNext ? char.ToLowerInvariant(ch) : culture.TextInfo.ToUpper(ch.ToString()));
                capitalizeNext = true;
            }
            else
            {
                sb.Append(ch);
                capitalizeNext = false;
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Both distance values map to one shared label.
    /// </summary>
    private static string FormatRelatedLesson(TestQuestionRelatedLesson lesson) =>
        lesson switch
        {
            TestQuestionRelatedLesson.TimeDistance => "Rate, time and distance",
            TestQuestionRelatedLesson.DistanceRateTimeProblem => "Rate, time and distance",
            TestQuestionRelatedLesson.WorkRateProblem => "Work rate problem",
            _ => HumanizeEnumName(lesson.ToString())
        };

    /// <summary>
    /// Puts a space before each uppercase letter after the first and lowercases it, uppercasing
    /// only the first character; "WorkRateProblem" becomes "Work rate problem".
    /// </summary>
    private static string HumanizeEnumName(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        var sb = new StringBuilder(value.Length + 8);
        for (var i = 0; i < value.Length; i++)
        {
            var ch = value[i];
            if (i > 0 && char.IsUpper(ch))
                sb.Append(' ');
            sb.Append(i == 0 ? char.ToUpper(ch) : char.ToLower(ch));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Returns null, not empty text, for a missing test; TimeUsed prints with no decimals.
    /// </summary>
    private static string? BuildWholeTestExpandedText(CompletedTestData? completedTest)
    {
        if (completedTest == null) return null;

        return $"Questions answered: {completedTest.QuestionsAnswered}\n" +
               $"Questions correct: {completedTest.QuestionsCorrect}\n" +
               $"Time used: {completedTest.TimeUsed:F0} seconds";
    }

    /// <summary>
    /// Adds the score once at least one question was answered, e.g. 7 correct of 10 gives "TEST
    /// RESULT · 7 OF 10".
    /// </summary>
    private static string BuildWholeTestSummaryLine(CompletedTestData? completedTest)
    {
        if (completedTest == null || completedTest.QuestionsAnswered <= 0)
            return "TEST RESULT";

        return $"TEST RESULT · {completedTest.QuestionsCorrect} OF {completedTest.QuestionsAnswered}";
    }

    /// <summary>
    /// Full ASTB and Full OAR flags win over the subject, then the custom math case; the trimmed
    /// TestTitle is the last fallback, and a blank one becomes "Unknown Test".
    /// </summary>
    private static string BuildWholeTestDisplayTitle(CompletedTestData? completedTest)
    {
        if (completedTest == null) return "Unknown Test";

        if (completedTest.IsFullASTB) return "Full ASTB Test";
        if (completedTest.IsFullOAR) return "Full OAR Test";
        if (completedTest.IsCustomTest && completedTest.IsMathTest) return "Custom Math Test";

        return completedTest.Subject switch
        {
            TestSubject.MathKnowledgeSkills => "Math Skills Test",
            TestSubject.ReadingComprehension => "Reading Comprehension Test",
            TestSubject.MechanicalComprehension => "Mechanical Comprehension Test",
            TestSubject.AviationNauticalInformation => "Aviation & Nautical Information Test",
            _ => string.IsNullOrWhiteSpace(completedTest.TestTitle) ? "Unknown Test" : completedTest.TestTitle.Trim()
        };
    }
}
