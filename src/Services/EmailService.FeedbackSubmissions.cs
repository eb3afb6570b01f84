/*
 * Sends four kinds of user feedback by email: simulator, syllabus, whole-test and single test
 * question feedback. Each public method follows the same sequence. It makes a prefixed feedback ID
 * and an emailType label, then checks its required input and the shared
 * `_config.IsEmailConfigurationValid` flag. It awaits an admin report, then awaits a user
 * confirmation only for a non-blank address the caller marked valid. Finally it records a
 * telemetry event with timing. The result is true only when every attempted send succeeded. Only
 * simulator feedback checks `_rollout` first. `_telemetry` is used through null-conditional calls
 * throughout, so every path runs even when it is absent.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using QuadeLia.Models;

namespace QuadeLia.Services
{
    /// <summary>
    /// Email feedback service.
    /// 
    /// ===== ROLLOUT STRATEGY =====
    /// Simulator feedback with admin copy (gated by the rollout phase)
    /// Test feedback and individual test question feedback
    /// Syllabus feedback
    /// 
    /// Every submission is sent to the admin team, a confirmation is sent to the user
    /// when a valid email address is given, and the outcome is tracked through telemetry.
    /// </summary>
    public partial class EmailService
    {
        #region ===== FEEDBACK SUBMISSION METHODS =====

        /// <summary>
        /// Submit simulator feedback
        /// 
        /// • Blocked when simulator feedback is disabled in the current rollout phase
        /// • Simulator feedback email sent to both admin team AND user
        /// • Feedback ID generation with simulator-specific prefix ("SIM")
        /// • Telemetry tracking with duration
        /// • Errors are tracked and reported as a failed submission
        /// </summary>
        public async Task<bool> SubmitSimulatorFeedbackAsync(
            string simulatorType,
            string userEmail,
            string userName,
            string description,
            bool isEmailValid)
        {
            // The ID is created before any check, so every outcome (rollout block, validation
            // failure, send result or exception) is recorded under the same FeedbackId. The "SIM"
            // prefix separates these entries from the "SYL", "TST" and "TQS" IDs made by the
            // sibling methods.
            var feedbackId = GenerateId("SIM");
            // The label is built before simulatorType is checked, so a null type does not throw
            // here. It interpolates as an empty string and gives "SimulatorFeedback_". Spaces are
            // kept in this label, unlike in the other three methods.
            var emailType = $"SimulatorFeedback_{simulatorType}";
            // Captured before the rollout check, so the DurationMs reported later covers
            // validation and both awaited sends, not only the delivery time.
            var submissionStartTime = DateTime.UtcNow;

            // ROLLOUT PHASE CHECK: Block if feature is not enabled for current rollout phase
            if (!_rollout.IsSimulatorFeedbackEnabled())
            {
                var blockMessage = $"Simulator feedback disabled in current rollout phase: {EmailRolloutService.CurrentRolloutPhase}";

                // The rollout check sits before the try block, so an exception thrown by
                // `_rollout` reaches the caller instead of becoming false. A blocked call records
                // only this event and sends nothing.
                _telemetry?.TrackEvent("email_rollout_blocked", new Dictionary<string, string>
                {
                    { "FeedbackId", feedbackId },
                    { "EmailType", emailType },
                    { "RolloutPhase", EmailRolloutService.CurrentRolloutPhase.ToString() },
                    { "BlockReason", "simulator_feedback_disabled" }
                });

                // The caller gets the same false as for a validation, configuration or delivery
                // failure. Only the BlockReason in telemetry tells the cases apart.
                return false;
            }

            // From here on, any exception, including one from the admin or user send, is caught,
            // tracked with the FeedbackId and turned into a false result.
            try
            {
                // Only null and "" are rejected. A whitespace-only type such as " " passes,
                // because this check does not trim, unlike the checks in the other three methods.
                if (string.IsNullOrEmpty(simulatorType))
                {
                    // Validation failures go through TrackEmailEvent with success false, a
                    // readable reason and a ValidationError code. No email is attempted.
                    _telemetry?.TrackEmailEvent(emailType, false, "Invalid simulator type",
                        new Dictionary<string, string> 
                        {
                            { "FeedbackId", feedbackId },
                            { "ValidationError", "InvalidSimulatorType" }
                        });
                    return false;
                }

                // Validate email configuration
                if (!_config.IsEmailConfigurationValid)
                {
                    var errorMsg = "Email configuration is not properly set up";
                    // Configuration is checked on every call, after input validation. An input
                    // that is both invalid and hits a bad configuration is therefore reported only
                    // as a validation error.
                    _telemetry?.TrackEmailEvent(emailType, false, errorMsg,
                        new Dictionary<string, string> 
                        {
                            { "FeedbackId", feedbackId },
                            { "ConfigurationError", "Invalid" }
                        });
                    return false;
                }

                // Send to admin team with centralized configuration
                var adminEmailSuccess = await SendAdminSimulatorFeedbackReport(
                    feedbackId,
                    simulatorType,
                    userEmail,
                    userName,
                    description,
                    isEmailValid);

                // Send confirmation to user (if valid email)
                var userEmailSuccess = true;
                // The confirmation is sent only when the address is non-blank after trimming and
                // isEmailValid is true. For example, " " with isEmailValid true skips it. Because
                // userEmailSuccess starts at true, a skipped confirmation never lowers the result.
                if (!string.IsNullOrEmpty(userEmail?.Trim()) && isEmailValid)
                {
                    // Awaited after the admin report, so the two sends run one after the other.
                    // The confirmation is still attempted when the admin report returned false.
                    userEmailSuccess = await SendUserSimulatorConfirmation(
                        feedbackId,
                        simulatorType,
                        userEmail,
                        userName);
                }

                // Track email delivery with performance metrics
                var emailDuration = DateTime.UtcNow - submissionStartTime;
                // UserEmailSent repeats the confirmation condition instead of reusing it, so the
                // two expressions must change together. When the admin report fails and the
                // confirmation is skipped, the event reads AdminEmailSuccess False, UserEmailSent
                // False, UserEmailSuccess True, OverallSuccess False.
                _telemetry?.TrackEvent("EmailService_SimulatorFeedback_Etapa2",
                    new Dictionary<string, string>
                    {
                        { "FeedbackId", feedbackId },
                        { "EmailType", emailType },
                        { "SimulatorType", simulatorType },
                        { "AdminEmailSuccess", adminEmailSuccess.ToString() },
                        { "UserEmailSent", (!string.IsNullOrEmpty(userEmail?.Trim()) && isEmailValid).ToString() },
                        { "UserEmailSuccess", userEmailSuccess.ToString() },
                        { "OverallSuccess", (adminEmailSuccess && userEmailSuccess).ToString() },
                        { "UserEmailValid", isEmailValid.ToString() },
                        { "Platform", "Windows_Etapa2" }
                    }, new Dictionary<string, double>
                    {
                        { "DurationMs", emailDuration.TotalMilliseconds }
                    });

                // Admin true with the confirmation skipped gives true. Admin true with the
                // confirmation failing gives false. Admin false gives false whatever the
                // confirmation did.
                return adminEmailSuccess && userEmailSuccess;
            }
            catch (Exception ex)
            {
                var errorMsg = $"Unexpected error in ETAPA 2 simulator feedback: {ex.Message}";

                // Exceptions are recorded through TrackException rather than TrackEmailEvent. The
                // `??` fallback keeps the SimulatorType property non-null.
                _telemetry?.TrackException(ex, new Dictionary<string, string>
                {
                    { "FeedbackId", feedbackId },
                    { "EmailType", emailType },
                    { "Operation", "SubmitSimulatorFeedback_Etapa2" },
                    { "SimulatorType", simulatorType ?? "Unknown" }
                });

                return false;
            }
        }

        /// <summary>
        /// Submit syllabus feedback
        /// 
        /// • Syllabus feedback email sent to both admin team AND user
        /// • Feedback ID generation with syllabus-specific prefix ("SYL")
        /// • Subject must not be empty
        /// • Telemetry tracking with duration
        /// • Errors are tracked and reported as a failed submission
        /// </summary>
        public async Task<bool> SubmitSyllabusFeedbackAsync(
            string subject,
            string userEmail,
            string userName,
            string description,
            bool isEmailValid)
        {
            // Syllabus feedback - ACTIVE
            var feedbackId = GenerateId("SYL");
            // Only spaces are removed from the subject, so "Basic Math" gives
            // "SyllabusFeedback_BasicMath". A null subject gives "SyllabusFeedback_Unknown"
            // through the null-conditional and `??`.
            var emailType = $"SyllabusFeedback_{subject?.Replace(" ", "") ?? "Unknown"}";
            // This method has no rollout gate, so timing starts at entry and covers only
            // validation and the sends.
            var submissionStartTime = DateTime.UtcNow;

            try
            {
                // Trimming means a whitespace-only subject such as "   " is rejected. The
                // null-conditional sends a null subject down the same path.
                if (string.IsNullOrEmpty(subject?.Trim()))
                {
                    // The label built above is reused here, so an empty subject is reported under
                    // "SyllabusFeedback_" or "SyllabusFeedback_Unknown".
                    _telemetry?.TrackEmailEvent(emailType, false, "Subject is empty",
                        new Dictionary<string, string>
                        {
                            { "FeedbackId", feedbackId },
                            { "ValidationError", "EmptySubject" }
                        });
                    return false;
                }

                // Validate email configuration
                if (!_config.IsEmailConfigurationValid)
                {
                    var errorMsg = "Email configuration is not properly set up";
                    _telemetry?.TrackEmailEvent(emailType, false, errorMsg,
                        new Dictionary<string, string>
                        {
                            { "FeedbackId", feedbackId },
                            { "ConfigurationError", "Invalid" }
                        });
                    return false;
                }

                // Send to admin team with centralized configuration
                var adminEmailSuccess = await SendAdminSyllabusFeedbackReport(
                    feedbackId,
                    subject,
                    userEmail,
                    userName,
                    description,
                    isEmailValid);

                // Send confirmation to user (if valid email)
                var userEmailSuccess = true;
                // Same confirmation rule as the simulator path: a non-blank trimmed address plus
                // the caller's validity flag. Otherwise userEmailSuccess stays true.
                if (!string.IsNullOrEmpty(userEmail?.Trim()) && isEmailValid)
                {
                    // Uses the generic confirmation sender, passing "Syllabus" as the feedback
                    // category and the subject as the item.
                    userEmailSuccess = await SendUserFeedbackConfirmation(
                        feedbackId,
                        "Syllabus",
                        subject,
                        userEmail,
                        userName);
                }

                // Track email delivery with performance metrics
                var emailDuration = DateTime.UtcNow - submissionStartTime;
                // Platform and the event name carry "Etapa4" here, while the simulator and test
                // paths use "Etapa2" and "Etapa3". Queries that group by these values must keep
                // that mapping.
                _telemetry?.TrackEvent("EmailService_SyllabusFeedback_Etapa4",
                    new Dictionary<string, string>
                    {
                        { "FeedbackId", feedbackId },
                        { "EmailType", emailType },
                        { "Subject", subject ?? "Unknown" },
                        { "AdminEmailSuccess", adminEmailSuccess.ToString() },
                        { "UserEmailSent", (!string.IsNullOrEmpty(userEmail?.Trim()) && isEmailValid).ToString() },
                        { "UserEmailSuccess", userEmailSuccess.ToString() },
                        { "OverallSuccess", (adminEmailSuccess && userEmailSuccess).ToString() },
                        { "UserEmailValid", isEmailValid.ToString() },
                        { "Platform", "Windows_Etapa4" }
                    }, new Dictionary<string, double>
                    {
                        { "DurationMs", emailDuration.TotalMilliseconds }
                    });

                // Same combination rule as the other methods: the admin report must succeed, and
                // any attempted confirmation must succeed too.
                return adminEmailSuccess && userEmailSuccess;
            }
            catch (Exception ex)
            {
                var errorMsg = $"Unexpected error in ETAPA 4 syllabus feedback: {ex.Message}";

                _telemetry?.TrackException(ex, new Dictionary<string, string>
                {
                    { "FeedbackId", feedbackId },
                    { "EmailType", emailType },
                    { "Operation", "SubmitSyllabusFeedback_Etapa4" },
                    { "Subject", subject ?? "Unknown" }
                });

                return false;
            }
        }

        /// <summary>
        /// Submit test feedback
        /// Test metadata is taken from the CompletedTestData parameter
        /// 
        /// • Email sent to both admin team AND user
        /// • Test metrics (score, time, question counts) included in telemetry
        /// • Feedback ID generation with test-specific prefix ("TST")
        /// • Telemetry tracking with duration
        /// • Errors are tracked and reported as a failed submission
        /// </summary>
        public async Task<bool> SubmitTestFeedbackAsync(
            CompletedTestData testData,
            string userEmail,
            string description,
            bool isEmailValid)
        {
            // Test feedback - ACTIVE
            var feedbackId = GenerateId("TST");
            // Called before the null check and outside the try block. Whatever this returns or
            // throws for a null testData is not handled by the catch below.
            var testType = GetTestTypeFromCompletedTestData(testData);
            // Unlike the other labels, testType is dereferenced without a null-conditional, so it
            // must be non-null here. Spaces are removed, so "Practice Exam" gives
            // "TestFeedback_PracticeExam".
            var emailType = $"TestFeedback_{testType.Replace(" ", "")}";
            var submissionStartTime = DateTime.UtcNow;

            try
            {
                // Reached only if the two lines above did not throw. A null testData is then
                // reported as a validation failure and nothing is sent.
                if (testData == null)
                {
                    _telemetry?.TrackEmailEvent(emailType, false, "Test data is null",
                        new Dictionary<string, string>
                        {
                            { "FeedbackId", feedbackId },
                            { "ValidationError", "NullTestData" }
                        });
                    return false;
                }

                // Validate email configuration
                if (!_config.IsEmailConfigurationValid)
                {
                    var errorMsg = "Email configuration is not properly set up";
                    // The configuration failure is reported under the same label and FeedbackId as
                    // the later send results, so all entries for one submission can be joined.
                    _telemetry?.TrackEmailEvent(emailType, false, errorMsg,
                        new Dictionary<string, string>
                        {
                            { "FeedbackId", feedbackId },
                            { "ConfigurationError", "Invalid" }
                        });
                    return false;
                }

                // Send to admin team with centralized configuration
                var adminEmailSuccess = await SendAdminTestFeedbackReport(
                    feedbackId,
                    testData,
                    userEmail,
                    description,
                    isEmailValid);

                // Send confirmation to user (if valid email)
                var userEmailSuccess = true;
                // The confirmation gets only the ID, the derived test type and the address. This
                // method takes no user name to pass.
                if (!string.IsNullOrEmpty(userEmail?.Trim()) && isEmailValid)
                {
                    userEmailSuccess = await SendUserTestConfirmation(
                        feedbackId,
                        testType,
                        userEmail);
                }

                // Track email delivery with test metrics
                var emailDuration = DateTime.UtcNow - submissionStartTime;
                // Test metrics are read directly from testData, which is known to be non-null at
                // this point. AccuracyPercentage is formatted with "F1", so 87.456 becomes "87.5".
                // TimeUsed and AverageTimeToAnswerQuestions go into the numeric dictionary as
                // TimeUsedSeconds and AverageTimePerQuestion.
                _telemetry?.TrackEvent("EmailService_TestFeedback_Etapa3",
                    new Dictionary<string, string>
                    {
                        { "FeedbackId", feedbackId },
                        { "EmailType", emailType },
                        { "TestType", testType },
                        { "TestUUID", testData.TestUUID.ToString() },
                        { "QuestionsAnswered", testData.QuestionsAnswered.ToString() },
                        { "QuestionsCorrect", testData.QuestionsCorrect.ToString() },
                        { "AccuracyPercentage", testData.AccuracyPercentage.ToString("F1") },
                        { "AdminEmailSuccess", adminEmailSuccess.ToString() },
                        { "UserEmailSent", (!string.IsNullOrEmpty(userEmail?.Trim()) && isEmailValid).ToString() },
                        { "UserEmailSuccess", userEmailSuccess.ToString() },
                        { "OverallSuccess", (adminEmailSuccess && userEmailSuccess).ToString() },
                        { "UserEmailValid", isEmailValid.ToString() },
                        { "Platform", "Windows_Etapa3" }
                    }, new Dictionary<string, double>
                    {
                        { "DurationMs", emailDuration.TotalMilliseconds },
                        { "TimeUsedSeconds", testData.TimeUsed },
                        { "AverageTimePerQuestion", testData.AverageTimeToAnswerQuestions }
                    });

                return adminEmailSuccess && userEmailSuccess;
            }
            catch (Exception ex)
            {
                var errorMsg = $"Unexpected error in ETAPA 3 test feedback: {ex.Message}";

                // The `testData?.` form keeps the handler itself from throwing on a null testData.
                // TestUUID is read only when testData exists, otherwise "Unknown" is recorded.
                _telemetry?.TrackException(ex, new Dictionary<string, string>
                {
                    { "FeedbackId", feedbackId },
                    { "EmailType", emailType },
                    { "Operation", "SubmitTestFeedback_Etapa3" },
                    { "TestType", testType ?? "Unknown" },
                    { "TestUUID", testData?.TestUUID.ToString() ?? "Unknown" }
                });

                return false;
            }
        }

        /// <summary>
        /// Submit individual test question feedback
        /// User-initiated feedback for specific test questions - always available
        /// 
        /// • Feedback for specific test questions with question context
        /// • Email sent to both admin team AND user
        /// • Feedback ID generation with question-specific prefix ("TQS")
        /// • No rollout-based restrictions
        /// • Question text must not be empty
        /// • Telemetry tracking with duration
        /// • Errors are tracked and reported as a failed submission
        /// </summary>
        public async Task<bool> SubmitTestQuestionFeedbackAsync(
            string testType,
            string questionText,
            string answers,
            string correctAnswer,
            string explanation,
            string userEmail,
            string userName,
            string description,
            bool isEmailValid)
        {
            // Test question feedback - no rollout checks
            var feedbackId = GenerateId("TQS");
            // testType is optional here: null gives "TestQuestionFeedback_Unknown", and "Final
            // Quiz" gives "TestQuestionFeedback_FinalQuiz".
            var emailType = $"TestQuestionFeedback_{testType?.Replace(" ", "") ?? "Unknown"}";
            var submissionStartTime = DateTime.UtcNow;

            // No rollout check precedes this try, so every step of question feedback, including
            // the label building above, is either caught or cannot throw on null input.
            try
            {
                // Only the question text is required. Answers, correctAnswer, explanation,
                // userName and description may be null or empty and are passed unchanged to the
                // admin report.
                if (string.IsNullOrEmpty(questionText?.Trim()))
                {
                    _telemetry?.TrackEmailEvent(emailType, false, "Question text is empty",
                        new Dictionary<string, string>
                        {
                            { "FeedbackId", feedbackId },
                            { "ValidationError", "EmptyQuestionText" }
                        });
                    return false;
                }

                // Validate email configuration
                if (!_config.IsEmailConfigurationValid)
                {
                    var errorMsg = "Email configuration is not properly set up";
                    // As in the other methods, a configuration failure is indistinguishable by
                    // return value from empty question text. Only the telemetry properties differ.
                    _telemetry?.TrackEmailEvent(emailType, false, errorMsg,
                        new Dictionary<string, string>
                        {
                            { "FeedbackId", feedbackId },
                            { "ConfigurationError", "Invalid" }
                        });
                    return false;
                }

                // Send to admin team with centralized configuration
                var adminEmailSuccess = await SendAdminQuestionFeedbackReport(
                    feedbackId,
                    testType,
                    questionText,
                    answers,
                    correctAnswer,
                    explanation,
                    userEmail,
                    userName,
                    description,
                    isEmailValid);

                // Send confirmation to user (if valid email)
                var userEmailSuccess = true;
                // Same rule as the other methods: the confirmation needs a non-blank trimmed
                // address and a true isEmailValid. A skipped confirmation leaves userEmailSuccess
                // true.
                if (!string.IsNullOrEmpty(userEmail?.Trim()) && isEmailValid)
                {
                    // testType is passed through as given and may be null, since only questionText
                    // was checked.
                    userEmailSuccess = await SendUserQuestionConfirmation(
                        feedbackId,
                        testType,
                        userEmail,
                        userName);
                }

                // Track email delivery with question metrics
                var emailDuration = DateTime.UtcNow - submissionStartTime;
                // The Has* flags use the trimmed test, so whitespace-only answers or explanation
                // count as absent. QuestionTextLength and DescriptionLength measure the untrimmed
                // strings and use 0 for null, so "  ab " counts as 5.
                _telemetry?.TrackEvent("EmailService_TestQuestionFeedback_Etapa3",
                    new Dictionary<string, string>
                    {
                        { "FeedbackId", feedbackId },
                        { "EmailType", emailType },
                        { "TestType", testType ?? "Unknown" },
                        { "HasQuestionText", (!string.IsNullOrEmpty(questionText?.Trim())).ToString() },
                        { "HasAnswers", (!string.IsNullOrEmpty(answers?.Trim())).ToString() },
                        { "HasExplanation", (!string.IsNullOrEmpty(explanation?.Trim())).ToString() },
                        { "AdminEmailSuccess", adminEmailSuccess.ToString() },
                        { "UserEmailSent", (!string.IsNullOrEmpty(userEmail?.Trim()) && isEmailValid).ToString() },
                        { "UserEmailSuccess", userEmailSuccess.ToString() },
                        { "OverallSuccess", (adminEmailSuccess && userEmailSuccess).ToString() },
                        { "UserEmailValid", isEmailValid.ToString() },
                        { "Platform", "Windows_Etapa3" }
                    }, new Dictionary<string, double>
                    {
                        { "DurationMs", emailDuration.TotalMilliseconds },
                        { "QuestionTextLength", questionText?.Length ?? 0 },
                        { "DescriptionLength", description?.Length ?? 0 }
                    });

                // True only when the admin report succeeded and any attempted confirmation
                // succeeded.
                return adminEmailSuccess && userEmailSuccess;
            }
            catch (Exception ex)
            {
                var errorMsg = $"Unexpected error in ETAPA 3 question feedback: {ex.Message}";

                // The exception record carries the FeedbackId, label and test type but no question
                // content. The null fallback keeps TestType non-null.
                _telemetry?.TrackException(ex, new Dictionary<string, string>
                {
                    { "FeedbackId", feedbackId },
                    { "EmailType", emailType },
                    { "Operation", "SubmitTestQuestionFeedback_Etapa3" },
                    { "TestType", testType ?? "Unknown" }
                });

                return false;
            }
        }

        #endregion
    }
}
