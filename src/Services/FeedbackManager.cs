/*
 * Turns user reports about subjects, lessons, review questions, test questions, completed tests
 * and simulators into one submission shape and sends it to a backend gateway. Each public Submit
 * method builds a type-specific content snapshot and passes it to BuildSubmission, which trims
 * user fields, fills defaults and stamps the UTC time, content version and device details.
 * SubmitUnifiedFeedbackAsync then converts the submission into a nested dictionary, posts it
 * through the gateway service, records a telemetry event with the outcome and, on success, starts
 * an analytics event without awaiting it. Gateway errors other than cancellation come back as
 * false instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using QuadeLia.Models;

namespace QuadeLia.Services;

/// <summary>
/// Feedback submission manager for the Windows/WinUI application.
/// </summary>
public sealed class FeedbackManager
{
    /// <summary>
    /// Guards the lazy creation of the single shared instance in Instance.
    /// </summary>
    private static readonly object _lockObject = new();
    private static FeedbackManager? _instance;
    private readonly UserDocumentService _userDocumentService;
    private readonly TelemetryService _telemetry;
    private const string ContentDatabaseCollection = "contentDatabase";
    private const string FeedbackCollection = "feedback";
    private const string SubmissionsCollection = "submissions";

    public static FeedbackManager Instance
    {
        get
        {
            // The unlocked check skips the lock once the instance exists. The ??= inside the lock
            // ensures that two threads passing this check together still create only one instance.
            if (_instance == null)
            {
                lock (_lockObject)
                {
                    _instance ??= new FeedbackManager();
                }
            }
            return _instance;
        }
    }

    /// <summary>
    /// Captures both service singletons once. If TelemetryService.Instance is null, the ! does not
    /// stop that at run time, and TrackFeedbackTelemetry's ?. then simply skips telemetry.
    /// </summary>
    private FeedbackManager()
    {
        _userDocumentService = UserDocumentService.Instance;
        _telemetry = TelemetryService.Instance!;
    }

    public static bool IsValidEmail(string? email)
    {
        if (string.IsNullOrWhiteSpace(email))
            return false;
        try
        {
            return Regex.IsMatch(
                email,
                @"^[a-zA-Z0-9._%+-]+@[a-zA-Z0-9.-]+\.[a-zA-Z]{2,}$",
                RegexOptions.IgnoreCase,
                TimeSpan.FromMilliseconds(250));
        }
        catch (RegexMatchTimeoutException)
        {
            // A match that exceeds the 250 ms limit counts as invalid instead of throwing to the
            // caller.
            return false;
        }
    }

    /// <summary>
    /// The subject text itself becomes the content id, and no content snapshot is attached.
    /// </summary>
    public Task<bool> SubmitSubjectFeedbackAsync(string subject, IssueCategory category, string description, string? userEmail, string? userName, CancellationToken cancellationToken = default, string? feedbackId = null)
    {
        var submission = BuildSubmission(FeedbackType.Subject, category, subject, userEmail, userName, description, null, feedbackId);
        return SubmitUnifiedFeedbackAsync(submission, cancellationToken);
    }

    public Task<bool> SubmitLessonFeedbackAsync(string lessonId, string lessonName, IssueCategory category, string description, string? userEmail, string? userName, CancellationToken cancellationToken = default, string? feedbackId = null)
    {
        // Only the lesson name is captured here. The lesson id goes to BuildSubmission as the
        // content id.
        var contentSnapshot = new ContentSnapshot { LessonName = lessonName };
        var submission = BuildSubmission(FeedbackType.Lesson, category, lessonId, userEmail, userName, description, contentSnapshot, feedbackId);
        return SubmitUnifiedFeedbackAsync(submission, cancellationToken);
    }

    public Task<bool> SubmitLessonReviewQuestionFeedbackAsync(string lessonId, string lessonName, ReviewQuestion reviewQuestion, IssueCategory category, string description, string? userEmail, string? userName, CancellationToken cancellationToken = default, string? feedbackId = null)
    {
        // A fresh GUID on every call makes each report's content id unique, for example
        // "L1_review_" followed by a new GUID, so two reports on the same question never share an
        // id.
        var lessonReviewQuestionId = $"{lessonId}_review_{Guid.NewGuid()}";
        // The ?. reads let a null review question through, leaving a snapshot that holds only the
        // lesson name.
        var contentSnapshot = new ContentSnapshot
        {
            QuestionText = reviewQuestion?.QuestionText,
            Answers = reviewQuestion?.AnswerTexts,
            CorrectAnswer = reviewQuestion?.CorrectAnswer,
            Explanation = reviewQuestion?.Explanation,
            LessonName = lessonName
        };

        var submission = BuildSubmission(FeedbackType.ReviewQuestion, category, lessonReviewQuestionId, userEmail, userName, description, contentSnapshot, feedbackId);
        return SubmitUnifiedFeedbackAsync(submission, cancellationToken);
    }

    public Task<bool> SubmitTestQuestionFeedbackAsync(TestQuestion? question, IssueCategory category, string description, string? userEmail, string? userName, CancellationToken cancellationToken = default, string? feedbackId = null)
    {
        // A null question returns false before anything is built, so no telemetry or analytics is
        // recorded.
        if (question == null)
            return Task.FromResult(false);

        var snapshot = new ContentSnapshot
        {
            QuestionText = question.QuestionText,
            Answers = question.Answers,
            CorrectAnswer = question.CorrectAnswer.ToString(),
            Explanation = question.Explanation,
            Difficulty = question.Difficulty.ToString(),
            Subject = GetSubjectDisplay(question.Subject)
        };

        var submission = BuildSubmission(FeedbackType.TestQuestion, category, question.TestQuestionID, userEmail, userName, description, snapshot, feedbackId);
        return SubmitUnifiedFeedbackAsync(submission, cancellationToken);
    }

    public Task<bool> SubmitTestReviewFeedbackAsync(CompletedTestData? completedTest, IssueCategory category, string description, string? userEmail, string? userName, CancellationToken cancellationToken = default, string? feedbackId = null)
    {
        if (completedTest == null)
            return Task.FromResult(false);

        // A blank title falls back to "Unknown Test". The result fills both the question text and
        // the subject fields below.
        var testType = string.IsNullOrWhiteSpace(completedTest.TestTitle) ? "Unknown Test" : completedTest.TestTitle;

        // The snapshot fields are reused to carry a score summary. With 7 correct of 10 answered,
        // CorrectAnswer becomes "7 / 10", and Explanation holds a multi-line summary ending with
        // the test UUID.
        var snapshot = new ContentSnapshot
        {
            QuestionText = "Test Type: " + testType,
            CorrectAnswer = $"{completedTest.QuestionsCorrect} / {completedTest.QuestionsAnswered}",
            Explanation =
                $"Questions Answered: {completedTest.QuestionsAnswered}\n" +
                $"Questions Correct: {completedTest.QuestionsCorrect}\n" +
                $"Time Used: {completedTest.TimeUsed} seconds\n" +
                $"Average Time per Question: {completedTest.AverageTimeToAnswerQuestions} seconds\n" +
                $"Test UUID: {completedTest.TestUUID}",
            Subject = testType
        };

        // An empty test UUID is replaced with a new random GUID, so the content id is never
        // "unknown" for test reviews.
        var targetTestId = completedTest.TestUUID == Guid.Empty
            ? Guid.NewGuid().ToString()
            : completedTest.TestUUID.ToString();

        var submission = BuildSubmission(FeedbackType.TestReview, category, targetTestId, userEmail, userName, description, snapshot, feedbackId);
        return SubmitUnifiedFeedbackAsync(submission, cancellationToken);
    }

    /// <summary>
    /// This method has no feedbackId parameter, so BuildSubmission always assigns a new GUID. The
    /// content id is the enum name, such as "UAV".
    /// </summary>
    public Task<bool> SubmitSimulatorFeedbackAsync(SimulatorType simulatorType, IssueCategory category, string description, string? userEmail, string? userName, string? controllerData = null, CancellationToken cancellationToken = default)
    {
        var snapshot = new ContentSnapshot
        {
            QuestionText = $"Simulator: {GetSimulatorDisplay(simulatorType)}",
            Subject = "Simulator Feedback",
            ControllerData = controllerData
        };

        var submission = BuildSubmission(FeedbackType.Simulator, category, simulatorType.ToString(), userEmail, userName, description, snapshot, null);
        return SubmitUnifiedFeedbackAsync(submission, cancellationToken);
    }

    /// <summary>
    /// A blank feedbackId is replaced with a new GUID; any other value is kept untrimmed. A blank
    /// contentId becomes "unknown". The email validity flag is computed on the trimmed email, so an
    /// absent email gives "" and false. The content version and device details are read fresh on
    /// every call.
    /// </summary>
    private FeedbackSubmission BuildSubmission(FeedbackType type, IssueCategory category, string? contentId, string? userEmail, string? userName, string? description, ContentSnapshot? contentSnapshot, string? feedbackId)
    {
        var normalizedEmail = userEmail?.Trim() ?? string.Empty;
        var normalizedUserName = userName?.Trim() ?? string.Empty;
        var normalizedDescription = NormalizeDescription(description);

        return new FeedbackSubmission
        {
            Id = string.IsNullOrWhiteSpace(feedbackId) ? Guid.NewGuid().ToString() : feedbackId,
            Type = type,
            Category = category,
            ContentId = string.IsNullOrWhiteSpace(contentId) ? "unknown" : contentId!,
            ContentVersion = GetUserDatabaseVersion(),
            UserEmail = normalizedEmail,
            UserName = normalizedUserName,
            Description = normalizedDescription,
            IsEmailValid = IsValidEmail(normalizedEmail),
            TimestampUtc = DateTime.UtcNow,
            DeviceInfo = CreateDeviceInfo(),
            ContentSnapshot = contentSnapshot
        };
    }

    /// <summary>
    /// The gateway is the only delivery path, so the firestore, email and overall flags all take
    /// the gateway result. Telemetry is recorded whether the send succeeded or failed. The
    /// analytics task is discarded, so its delay or failure never changes the value returned here.
    /// </summary>
    private async Task<bool> SubmitUnifiedFeedbackAsync(FeedbackSubmission submission, CancellationToken cancellationToken)
    {
        var gatewaySuccess = await SubmitFeedbackThroughGatewayAsync(submission, cancellationToken);
        var firestoreSuccess = gatewaySuccess;
        var emailSuccess = gatewaySuccess;
        var overallSuccess = gatewaySuccess;

        TrackFeedbackTelemetry(submission, firestoreSuccess, emailSuccess, overallSuccess, gatewaySuccess);
        if (overallSuccess)
        {
            _ = QuadeLia.Services.Analytics.UserSessionAnalyticsReporter.Instance.ReportSchemaEventAsync(
                "feedback_submitted",
                new System.Collections.Generic.Dictionary<string, object?>
                {
                    ["feedback_type"] = AnalyticsFeedbackTypeKey(submission.Type),
                });
        }
        return overallSuccess;
    }

    /// <summary>
    /// Payload building runs inside the try, so an error there also becomes false. A non-success
    /// gateway response returns false as well.
    /// </summary>
    private async Task<bool> SubmitFeedbackThroughGatewayAsync(
        FeedbackSubmission submission,
        CancellationToken cancellationToken)
    {
        try
        {
            var payload = BuildGatewayFeedbackPayload(submission);
            var response = await WindowsFunctionsGatewayService.Instance.SubmitFeedbackAsync(
                payload,
                cancellationToken);
            return response.IsSuccess;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so the caller's token actually stops the operation instead
            // of reading as a plain failure.
            throw;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Enums become fixed strings plus an integer severity. The timestamp uses the "O" round-trip
    /// format, which ends in Z for a UTC value. Null fields are replaced with "" or "unknown", and
    /// a missing device type becomes "Windows".
    /// </summary>
    private System.Collections.Generic.Dictionary<string, object?> BuildGatewayFeedbackPayload(FeedbackSubmission submission)
    {
        var payload = new System.Collections.Generic.Dictionary<string, object?>
        {
            ["feedbackId"] = submission.Id,
            ["type"] = GetFeedbackTypeValue(submission.Type),
            ["category"] = GetIssueCategoryValue(submission.Category),
            ["severity"] = GetIssueCategorySeverity(submission.Category),
            ["contentId"] = submission.ContentId ?? string.Empty,
            ["contentVersion"] = submission.ContentVersion ?? string.Empty,
            ["userEmail"] = submission.UserEmail ?? string.Empty,
            ["userName"] = submission.UserName ?? string.Empty,
            ["description"] = submission.Description ?? string.Empty,
            ["isEmailValid"] = submission.IsEmailValid,
            ["timestampUtc"] = submission.TimestampUtc.ToString("O"),
            ["deviceInfo"] = new System.Collections.Generic.Dictionary<string, object?>
            {
                ["userID"] = submission.DeviceInfo?.UserId ?? "unknown",
                ["deviceType"] = submission.DeviceInfo?.DeviceType ?? "Windows",
                ["deviceModel"] = submission.DeviceInfo?.DeviceModel ?? "unknown",
                ["osVersion"] = submission.DeviceInfo?.OsVersion ?? "unknown",
                ["appVersion"] = submission.DeviceInfo?.AppVersion ?? "unknown",
                ["appBuildNumber"] = submission.DeviceInfo?.AppBuildNumber ?? "unknown"
            }
        };

        // The contentSnapshot key is present only when a snapshot exists, so subject feedback
        // omits it entirely. Missing answers are sent as an empty list, and other missing snapshot
        // fields are sent as "".
        if (submission.ContentSnapshot != null)
        {
            payload["contentSnapshot"] = new System.Collections.Generic.Dictionary<string, object?>
            {
                ["questionText"] = submission.ContentSnapshot.QuestionText ?? string.Empty,
                ["answers"] = submission.ContentSnapshot.Answers ?? new System.Collections.Generic.List<string>(),
                ["correctAnswer"] = submission.ContentSnapshot.CorrectAnswer ?? string.Empty,
                ["explanation"] = submission.ContentSnapshot.Explanation ?? string.Empty,
                ["difficulty"] = submission.ContentSnapshot.Difficulty ?? string.Empty,
                ["subject"] = submission.ContentSnapshot.Subject ?? string.Empty,
                ["lessonContent"] = submission.ContentSnapshot.LessonContent ?? string.Empty,
                ["lessonName"] = submission.ContentSnapshot.LessonName ?? string.Empty,
                ["controllerData"] = submission.ContentSnapshot.ControllerData ?? string.Empty
            };
        }

        return payload;
    }

    private async Task<bool> StoreFeedbackAsync(FeedbackSubmission submission, string targetVersion, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        return false;
    }

    /// <summary>
    /// A null, empty or whitespace description is stored as "No Description Provided"; anything
    /// else is trimmed.
    /// </summary>
    private static string NormalizeDescription(string? description)
        => string.IsNullOrWhiteSpace(description) ? "No Description Provided" : description.Trim();

    /// <summary>
    /// These are the values sent in the gateway "type" field. The discard arm maps any out-of-range
    /// enum value to "general".
    /// </summary>
    private static string GetFeedbackTypeValue(FeedbackType type) => type switch
    {
        FeedbackType.TestQuestion => "testQuestion",
        FeedbackType.TestReview => "testReview",
        FeedbackType.Lesson => "lesson",
        FeedbackType.Subject => "subject",
        FeedbackType.ReviewQuestion => "reviewQuestion",
        FeedbackType.Simulator => "simulator",
        FeedbackType.General => "general",
        _ => "general"
    };

    /// <summary>
    /// These labels are sent as the gateway category and also reused in the telemetry event.
    /// </summary>
    private static string GetIssueCategoryValue(IssueCategory category) => category switch
    {
        IssueCategory.IncorrectAnswer => "Answer Incorrect",
        IssueCategory.ExplanationMismatch => "Answer Explanation Mismatch",
        IssueCategory.ContentError => "Content Error",
        IssueCategory.ImageIssue => "Image Issue",
        IssueCategory.Typo => "Typo/Grammar",
        IssueCategory.Suggestion => "Suggestion",
        IssueCategory.Other => "Other",
        _ => "Other"
    };

    /// <summary>
    /// Answer problems score 3, content and image problems 2, and everything else 1, including
    /// out-of-range values.
    /// </summary>
    private static int GetIssueCategorySeverity(IssueCategory category) => category switch
    {
        IssueCategory.IncorrectAnswer => 3,
        IssueCategory.ExplanationMismatch => 3,
        IssueCategory.ContentError => 2,
        IssueCategory.ImageIssue => 2,
        IssueCategory.Typo => 1,
        IssueCategory.Suggestion => 1,
        IssueCategory.Other => 1,
        _ => 1
    };

    /// <summary>
    /// A null or empty set gives "Unknown". Otherwise the subjects' ToString results are joined, so
    /// two subjects give "A, B".
    /// </summary>
    private static string GetSubjectDisplay(IReadOnlyCollection<TestSubject>? subjects)
    {
        if (subjects == null || subjects.Count == 0)
            return "Unknown";

        return string.Join(", ", subjects);
    }

    /// <summary>
    /// Any value without a display name falls back to its enum name.
    /// </summary>
    private static string GetSimulatorDisplay(SimulatorType simulatorType) => simulatorType switch
    {
        SimulatorType.DLT => "Dichotic Listening Test",
        SimulatorType.UAV => "UAV Simulator",
        SimulatorType.TI => "Terrain Identification",
        SimulatorType.RC => "Rear Cockpit",
        SimulatorType.ACT => "Attention Control Test",
        _ => simulatorType.ToString()
    };

    /// <summary>
    /// Asks CloudContentManager for its current local version at the moment the submission is
    /// built.
    /// </summary>
    private string GetUserDatabaseVersion()
    {
        return CloudContentManager.Instance.GetCurrentLocalVersion();
    }

    /// <summary>
    /// A null device id becomes "unknown". The OS version comes from Environment.OSVersion; the app
    /// version and build number come from AppVersionService.
    /// </summary>
    private DeviceInfo CreateDeviceInfo()
    {
        var versionService = AppVersionService.Instance;
        return new DeviceInfo
        {
            UserId = _userDocumentService.GetWindowsDeviceId() ?? "unknown",
            DeviceType = _userDocumentService.GetDeviceType(),
            DeviceModel = _userDocumentService.GetDeviceModel(),
            OsVersion = Environment.OSVersion.VersionString,
            AppVersion = versionService.GetCurrentAppVersion(),
            AppBuildNumber = versionService.GetCurrentAppBuildNumber()
        };
    }

    /// <summary>
    /// The telemetry API takes string values, so each boolean is sent as lowercase "true" or
    /// "false".
    /// </summary>
    private void TrackFeedbackTelemetry(FeedbackSubmission submission, bool firestoreSuccess, bool emailSuccess, bool overallSuccess, bool gatewaySuccess)
    {
        _telemetry?.TrackEvent("feedback_submission",
            new System.Collections.Generic.Dictionary<string, string>
            {
                ["feedback_id"] = submission.Id,
                ["feedback_type"] = GetFeedbackTypeValue(submission.Type),
                ["category"] = GetIssueCategoryValue(submission.Category),
                ["gateway_success"] = gatewaySuccess.ToString().ToLowerInvariant(),
                ["firestore_success"] = firestoreSuccess.ToString().ToLowerInvariant(),
                ["email_success"] = emailSuccess.ToString().ToLowerInvariant(),
                ["overall_success"] = overallSuccess.ToString().ToLowerInvariant()
            });
    }

    /// <summary>
    /// The analytics keys are snake_case, unlike the camelCase type values sent to the gateway.
    /// General and out-of-range values both map to "general".
    /// </summary>
    private static string AnalyticsFeedbackTypeKey(FeedbackType type) => type switch
    {
        FeedbackType.TestQuestion => "test_question",
        FeedbackType.TestReview => "test_review",
        FeedbackType.ReviewQuestion => "review_question",
        FeedbackType.Lesson => "lesson",
        FeedbackType.Subject => "subject",
        FeedbackType.Simulator => "simulator",
        _ => "general",
    };

    /// <summary>
    /// A private record of one report. Its string members start as "" so the payload never sees a
    /// null for them.
    /// </summary>
    private sealed class FeedbackSubmission
    {
        public string Id { get; set; } = string.Empty;
        public FeedbackType Type { get; set; }
        public IssueCategory Category { get; set; }
        public string ContentId { get; set; } = string.Empty;
        public string ContentVersion { get; set; } = string.Empty;
        public string UserEmail { get; set; } = string.Empty;
        public string UserName { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public bool IsEmailValid { get; set; }
        public DateTime TimestampUtc { get; set; }
        public DeviceInfo? DeviceInfo { get; set; }
        public ContentSnapshot? ContentSnapshot { get; set; }
    }

    private sealed class DeviceInfo
    {
        public string UserId { get; set; } = string.Empty;
        public string DeviceType { get; set; } = string.Empty;
        public string DeviceModel { get; set; } = string.Empty;
        public string OsVersion { get; set; } = string.Empty;
        public string AppVersion { get; set; } = string.Empty;
        public string AppBuildNumber { get; set; } = string.Empty;
    }

    /// <summary>
    /// Every member is nullable, and each submitter fills only the members it has.
    /// BuildGatewayFeedbackPayload substitutes defaults for the rest.
    /// </summary>
    private sealed class ContentSnapshot
    {
        public string? QuestionText { get; set; }
        public System.Collections.Generic.List<string>? Answers { get; set; }
        public string? CorrectAnswer { get; set; }
        public string? Explanation { get; set; }
        public string? Difficulty { get; set; }
        public string? Subject { get; set; }
        public string? LessonContent { get; set; }
        public string? LessonName { get; set; }
        public string? ControllerData { get; set; }
    }

    public enum FeedbackType
    {
        TestQuestion,
        TestReview,
        Lesson,
        Subject,
        ReviewQuestion,
        Simulator,
        General
    }

    public enum IssueCategory
    {
        IncorrectAnswer,
        ExplanationMismatch,
        ContentError,
        ImageIssue,
        Typo,
        Suggestion,
        Other
    }

    public enum SimulatorType
    {
        DLT,
        UAV,
        TI,
        RC,
        ACT
    }
}
