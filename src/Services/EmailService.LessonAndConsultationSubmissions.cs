/*
 * Takes three kinds of user submission (lesson feedback, review-question feedback and consultation
 * requests), checks their inputs, sends or stores them through helper methods, reports each
 * outcome to telemetry, and returns a bool instead of throwing. The two feedback methods send an
 * admin report first. They then send a user confirmation only when the address is non-blank and
 * the caller marked it valid, and their return value follows the admin report. The consultation
 * method loads pricing, writes the consultation document, and sends client and consultant emails
 * only when the fallback switch and the email configuration both allow it. A separate routine
 * drives SubmitTestFeedback through four subject variants and a null-data case and reports whether
 * every expected outcome occurred.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Net.Mail;
using System.Runtime.InteropServices;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.Json.Serialization;
using QuadeLia.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using MimeKit;
using QuadeLia.Services;
using Newtonsoft.Json.Linq;
using MailKit.Net.Smtp;
using MailKit;
using Microsoft.UI.Xaml.Media;

namespace QuadeLia.Services;

public partial class EmailService
{
    /// <summary>
    /// Calls SubmitTestFeedback once per subject with fixed sample scores, then once with null
    /// data. It returns true only when every subject send returned true and the null-data call
    /// returned false. Each subject runs in its own try block, so an exception in one subject is
    /// recorded and the remaining subjects still run.
    /// </summary>
    public async Task<bool> TestTestFeedbackEmailAsync(string adminTestEmail = null, string userTestEmail = null)
    {
        try
        {
            // After these fallbacks both addresses are non-null, so the "provided" telemetry flags
            // below are false only when an empty or whitespace string was passed in or configured.
            adminTestEmail ??= _config.AdminEmail ?? "admin-test@example.com";
            userTestEmail ??= "user-test@example.com";

            // Each entry sets exactly one subject flag. The Subject chosen below tests the flags
            // in the order Math, Reading, Mechanical, and anything else falls through to
            // AviationNauticalInformation.
            var testSuites = new[]
            {
                new { Name = "Math", IsMath = true, IsReading = false, IsMechanical = false, IsAviation = false },
                new { Name = "Reading", IsMath = false, IsReading = true, IsMechanical = false, IsAviation = false },
                new { Name = "Mechanical", IsMath = false, IsReading = false, IsMechanical = true, IsAviation = false },
                new { Name = "Aviation", IsMath = false, IsReading = false, IsMechanical = false, IsAviation = true }
            };

            // Keyed by suite name. The summary event reads these keys back with GetValueOrDefault,
            // so a missing key reports False rather than throwing.
            var results = new Dictionary<string, bool>();
            // Starts true and is only ever cleared, so a single failed subject or an accepted
            // null-data call makes the whole run false.
            var overallSuccess = true;

            foreach (var suite in testSuites)
            {
                try
                {
                    // The sample figures agree with each other: the average is TimeUsed divided by
                    // QuestionsAnswered (1847.5 / 25 = 73.9), and the per-difficulty correct
                    // counts add up to QuestionsCorrect (8 + 6 + 4 + 1 = 19). A fresh Guid keeps
                    // each subject's record distinct.
                    var completedTestData = new CompletedTestData
                    {
                        TestUUID = Guid.NewGuid(),
                        QuestionsAnswered = 25,
                        QuestionsCorrect = 19,
                        TimeUsed = 1847.5,
                        AverageTimeToAnswerQuestions = 73.9,
                        IsMathTest = suite.IsMath,
                        IsReadingTest = suite.IsReading,
                        IsMechanicalComp = suite.IsMechanical,
                        IsAviationNautical = suite.IsAviation,
                        DateTaken = DateTime.Now,
                        EasyQuestionsCorrect = 8,
                        EasyQuestionsIncorrect = 2,
                        ModerateQuestionsCorrect = 6,
                        ModerateQuestionsIncorrect = 3,
                        HardQuestionsCorrect = 4,
                        HardQuestionsIncorrect = 1,
                        VeryHardQuestionsCorrect = 1,
                        VeryHardQuestionsIncorrect = 1,
                        Subject = suite.IsMath ? TestSubject.MathKnowledgeSkills : 
                                 suite.IsReading ? TestSubject.ReadingComprehension :
                                 suite.IsMechanical ? TestSubject.MechanicalComprehension : TestSubject.AviationNauticalInformation
                    };

                    // Body lines end with CRLF. The sample metrics go through the class's
                    // FormatTimeReadable, FormatDate and FormatTime helpers, so the body shows
                    // exactly what those helpers produce for these values.
                    var testFeedback = $"ETAPA 3 TEST - {suite.Name} Test Feedback\r\n\r\n" +
                                      "This is a comprehensive test of the new test feedback system implemented in ETAPA 3.\r\n\r\n" +
                                      "Test Features:\r\n" +
                                      "✓ Dual email sending (Admin + User)  \r\n" +
                                      "✓ Complete performance metrics integration\r\n" +
                                      "✓ Plain text templates (macOS aligned)\r\n" +
                                      "✓ SendEmailAsync core integration\r\n" +
                                      "✓ Comprehensive telemetry tracking\r\n\r\n" +
                                      $"Sample Test Performance:\r\n" +
                                      $"- Questions: {completedTestData.QuestionsCorrect}/{completedTestData.QuestionsAnswered} ({completedTestData.AccuracyPercentage:F1}%)\r\n" +
                                      $"- Time Used: {FormatTimeReadable(completedTestData.TimeUsed)}\r\n" +
                                      $"- Avg Per Question: {FormatTimeReadable(completedTestData.AverageTimeToAnswerQuestions)}\r\n" +
                                      $"- Generated: {FormatDate()} {FormatTime()}\r\n\r\n" +
                                      "This validates that both the admin report (with full metrics) and user confirmation emails are sent correctly with proper content formatting.";

                    // Every subject is sent to the same user test address. The trailing true
                    // argument is passed straight through to SubmitTestFeedback.
                    var resultSuccess = await SubmitTestFeedback(completedTestData, userTestEmail, testFeedback, true);
                    results[suite.Name] = resultSuccess;
                    
                    // A false result marks the run as failed, but the loop still goes on to the
                    // remaining subjects.
                    if (!resultSuccess) overallSuccess = false;
                    // A half-second pause spaces out consecutive sends. If the send throws, the
                    // catch runs instead and this pause is skipped.
                    await Task.Delay(500);
                }
                catch (Exception ex)
                {
                    // A thrown exception counts the same as a false return for this subject. It is
                    // tracked together with the subject name so the failing suite can be
                    // identified.
                    results[suite.Name] = false;
                    overallSuccess = false;
                    
                    _telemetry?.TrackException(ex, new Dictionary<string, string>
                    {
                        { "Operation", "SendTestFeedbackTestSuite" },
                        { "TestType", suite.Name },
                        { "TestSuiteType", "Etapa3_TestFeedback" }
                    });
                }
            }

            // Null test data is expected to make SubmitTestFeedback return false, so the stored
            // result is inverted: true in the dictionary means the null case was rejected as
            // intended.
            var edgeCaseResult = await SubmitTestFeedback(null, userTestEmail, "ETAPA 3 TEST - Edge case with null test data. Should fail gracefully.", true);
            results["EdgeCase_NullTestData"] = !edgeCaseResult;
            
            if (edgeCaseResult) overallSuccess = false;

            // One summary event per run. The success values keep bool.ToString casing
            // (True/False), while the two address flags are lowercased (true/false).
            _telemetry?.TrackEvent("EmailService_TestFeedbackSuite_Etapa3", new Dictionary<string, string>
            {
                { "OverallSuccess", overallSuccess.ToString() },
                { "Math_Success", results.GetValueOrDefault("Math", false).ToString() },
                { "Reading_Success", results.GetValueOrDefault("Reading", false).ToString() },
                { "Mechanical_Success", results.GetValueOrDefault("Mechanical", false).ToString() },
                { "Aviation_Success", results.GetValueOrDefault("Aviation", false).ToString() },
                { "EdgeCase_Success", results.GetValueOrDefault("EdgeCase_NullTestData", false).ToString() },
                { "AdminTestEmailProvided", (!string.IsNullOrWhiteSpace(adminTestEmail)).ToString().ToLowerInvariant() },
                { "UserTestEmailProvided", (!string.IsNullOrWhiteSpace(userTestEmail)).ToString().ToLowerInvariant() },
                { "TestSuiteType", "Etapa3_TestFeedback" },
                { "Platform", "Windows" }
            });

            return overallSuccess;
        }
        catch (Exception ex)
        {
            // Reached only for exceptions outside the per-subject try blocks, such as those thrown
            // by the null-data call or the summary telemetry; the run then returns false.
            _telemetry?.TrackException(ex, new Dictionary<string, string>
            {
                { "Operation", "SendTestFeedbackTestSuite" },
                { "TestSuiteType", "Etapa3_TestFeedback" }
            });
            
            return false;
        }
    }

    /// <summary>
    /// Validates lesson feedback form and submits dual emails (admin report + user confirmation)
    /// </summary>
    public async Task<bool> SubmitLessonFeedback(string lessonName, string userEmail, string userName, string description, bool isEmailValid)
    {
        // The ID is created before any validation, so every telemetry event from this call,
        // rejections included, carries the same FeedbackId.
        var feedbackId = GenerateId("LSN");
        // Spaces are stripped from the lesson name: "Basic Algebra" gives
        // LessonFeedback_BasicAlgebra, and a null name gives LessonFeedback_Unknown.
        var emailType = $"LessonFeedback_{lessonName?.Replace(" ", "") ?? "Unknown"}";
        var startTime = DateTime.UtcNow;

        try
        {
            // Validate inputs
            if (string.IsNullOrEmpty(lessonName?.Trim()))
            {
                // Null, empty and whitespace-only names all end up here because Trim reduces
                // whitespace to an empty string. No email is attempted in that case.
                _telemetry?.TrackEmailEvent(emailType, false, "Lesson name is empty", new Dictionary<string, string>
                {
                    { "FeedbackId", feedbackId },
                    { "ValidationError", "EmptyLessonName" }
                });
                return false;
            }

            // Configuration is checked after the input check, so a blank lesson name is reported
            // as a validation error even when the email settings are also invalid.
            if (!_config.IsEmailConfigurationValid)
            {
                var configError = "Email configuration is not properly set up";
                _telemetry?.TrackEmailEvent(emailType, false, configError, new Dictionary<string, string>
                {
                    { "FeedbackId", feedbackId },
                    { "ConfigurationError", "Invalid" }
                });
                return false;
            }

            // Send admin feedback report
            var adminSuccess = await SendAdminLessonFeedbackReport(
                feedbackId, lessonName, userEmail, userName, description, isEmailValid);

            // Send user confirmation if email is valid
            var userSuccess = true;
            // The confirmation requires both a non-blank address and the caller's isEmailValid
            // flag. When it is skipped, userSuccess stays true, so a skipped confirmation does not
            // appear as a failure in telemetry.
            if (!string.IsNullOrEmpty(userEmail?.Trim()) && isEmailValid)
            {
                userSuccess = await SendUserFeedbackConfirmation(
                    feedbackId, "Lesson", lessonName, userEmail, userName);
            }

            // The return value follows the admin report alone. The user confirmation result is
            // recorded only as UserEmailSuccess in the event below.
            var overallSuccess = adminSuccess;
            // Measured in UTC from before validation, so the duration covers the checks and both
            // sends and is not shifted by local clock changes.
            var duration = DateTime.UtcNow - startTime;

            // Comprehensive telemetry tracking
            _telemetry?.TrackEvent("EmailService_LessonFeedback_Etapa4", new Dictionary<string, string>
            {
                { "FeedbackId", feedbackId },
                { "EmailType", emailType },
                { "LessonName", lessonName ?? "Unknown" },
                { "AdminEmailSuccess", adminSuccess.ToString() },
                { "UserEmailSent", (!string.IsNullOrEmpty(userEmail?.Trim()) && isEmailValid).ToString() },
                { "UserEmailSuccess", userSuccess.ToString() },
                { "OverallSuccess", overallSuccess.ToString() },
                { "UserEmailValid", isEmailValid.ToString() },
                { "Platform", "Windows_Etapa4" }
            }, new Dictionary<string, double>
            {
                { "DurationMs", duration.TotalMilliseconds }
            });

            return overallSuccess;
        }
        catch (Exception ex)
        {
            // Any exception from the helpers ends here. It is written to debug output and
            // telemetry with the same FeedbackId, and the caller gets false rather than an
            // exception.
            System.Diagnostics.Debug.WriteLine($"Unexpected error in ETAPA 4 lesson feedback: {ex.Message}");
            
            _telemetry?.TrackException(ex, new Dictionary<string, string>
            {
                { "FeedbackId", feedbackId },
                { "EmailType", emailType },
                { "Operation", "SubmitLessonFeedback_Etapa4" },
                { "LessonName", lessonName ?? "Unknown" }
            });

            return false;
        }
    }

    /// <summary>
    /// Validates review question feedback form and submits dual emails (admin report + user confirmation)
    /// </summary>
    public async Task<bool> SubmitReviewQuestionFeedback(string lessonName, string questionText, string answers, 
        string correctAnswer, string explanation, string userEmail, string userName, string description, bool isEmailValid)
    {
        // Passes QST where lesson feedback passes LSN; otherwise the ID is built by the same
        // GenerateId helper.
        var feedbackId = GenerateId("QST");
        var emailType = $"ReviewQuestionFeedback_{lessonName?.Replace(" ", "") ?? "Unknown"}";
        var startTime = DateTime.UtcNow;

        try
        {
            // Validate inputs
            if (string.IsNullOrEmpty(lessonName?.Trim()))
            {
                _telemetry?.TrackEmailEvent(emailType, false, "Lesson name is empty", new Dictionary<string, string>
                {
                    { "FeedbackId", feedbackId },
                    { "ValidationError", "EmptyLessonName" }
                });
                return false;
            }

            // Question text is checked after the lesson name, so when both are blank the telemetry
            // reports EmptyLessonName only. The answers, correct answer and explanation are
            // optional and passed through unchecked.
            if (string.IsNullOrEmpty(questionText?.Trim()))
            {
                _telemetry?.TrackEmailEvent(emailType, false, "Question text is empty", new Dictionary<string, string>
                {
                    { "FeedbackId", feedbackId },
                    { "ValidationError", "EmptyQuestionText" }
                });
                return false;
            }

            if (!_config.IsEmailConfigurationValid)
            {
                var configError = "Email configuration is not properly set up";
                _telemetry?.TrackEmailEvent(emailType, false, configError, new Dictionary<string, string>
                {
                    { "FeedbackId", feedbackId },
                    { "ConfigurationError", "Invalid" }
                });
                return false;
            }

            // Send admin feedback report
            var adminSuccess = await SendAdminReviewQuestionFeedbackReport(
                feedbackId, lessonName, questionText, answers, correctAnswer, explanation, 
                userEmail, userName, description, isEmailValid);

            // Send user confirmation if email is valid
            var userSuccess = true;
            // Same gating as lesson feedback. The confirmation is labelled "Review Question"
            // instead of "Lesson" and carries the lesson name as its subject.
            if (!string.IsNullOrEmpty(userEmail?.Trim()) && isEmailValid)
            {
                userSuccess = await SendUserFeedbackConfirmation(
                    feedbackId, "Review Question", lessonName, userEmail, userName);
            }

            // As with lesson feedback, only the admin report decides the return value.
            var overallSuccess = adminSuccess;
            var duration = DateTime.UtcNow - startTime;

            // Comprehensive telemetry tracking
            _telemetry?.TrackEvent("EmailService_ReviewQuestionFeedback_Etapa4", new Dictionary<string, string>
            {
                { "FeedbackId", feedbackId },
                { "EmailType", emailType },
                { "LessonName", lessonName ?? "Unknown" },
                { "HasQuestionText", (!string.IsNullOrEmpty(questionText?.Trim())).ToString() },
                { "HasAnswers", (!string.IsNullOrEmpty(answers?.Trim())).ToString() },
                { "HasExplanation", (!string.IsNullOrEmpty(explanation?.Trim())).ToString() },
                { "AdminEmailSuccess", adminSuccess.ToString() },
                { "UserEmailSent", (!string.IsNullOrEmpty(userEmail?.Trim()) && isEmailValid).ToString() },
                { "UserEmailSuccess", userSuccess.ToString() },
                { "OverallSuccess", overallSuccess.ToString() },
                { "UserEmailValid", isEmailValid.ToString() },
                { "Platform", "Windows_Etapa4" }
            }, new Dictionary<string, double>
            {
                { "DurationMs", duration.TotalMilliseconds },
                { "QuestionTextLength", questionText?.Length ?? 0 },
                { "DescriptionLength", description?.Length ?? 0 }
            });

            return overallSuccess;
        }
        catch (Exception ex)
        {
            // Exceptions are swallowed after logging, so callers always receive a bool.
            System.Diagnostics.Debug.WriteLine($"Unexpected error in ETAPA 4 review question feedback: {ex.Message}");
            
            _telemetry?.TrackException(ex, new Dictionary<string, string>
            {
                { "FeedbackId", feedbackId },
                { "EmailType", emailType },
                { "Operation", "SubmitReviewQuestionFeedback_Etapa4" },
                { "LessonName", lessonName ?? "Unknown" }
            });

            return false;
        }
    }

    /// <summary>
    /// Submit consultation request through Firestore and, optionally, the legacy email system
    /// </summary>
    internal async Task<bool> SubmitConsultationRequest(
        string clientName, 
        string clientEmail, 
        string clientPhone,
        string timeZone,
        string availabilityInfo, 
        string studyInfo, 
        string programInfo,
        AccountSessionTracker.Snapshot? bookingAccount = null)
    {
        // Generate unique consultation ID
        var consultationId = GenerateConsultationId();
        
        // Computed before validation, so a null client name still yields Consultation_Unknown for
        // the rejection events. Spaces are removed, as in the feedback event types.
        var emailType = $"Consultation_{clientName?.Replace(" ", "") ?? "Unknown"}";
        var startTime = DateTime.UtcNow;

        try
        {
            // Validate required client info
            if (string.IsNullOrEmpty(clientName?.Trim()) || string.IsNullOrEmpty(clientEmail?.Trim()))
            {
                // Name and email are both required. Phone, time zone and the three info fields are
                // optional and only reported as present or absent.
                _telemetry?.TrackEmailEvent(emailType, false, "Client name or email is empty", new Dictionary<string, string>
                {
                    { "ConsultationId", consultationId },
                    { "ValidationError", "EmptyClientInfo" }
                });
                return false;
            }

            // Validate email format
            if (!IsValidEmail(clientEmail))
            {
                // IsValidEmail runs only after both fields are known to be non-blank, so its
                // rejection always means a bad format, not a missing value.
                _telemetry?.TrackEmailEvent(emailType, false, "Invalid email format", new Dictionary<string, string>
                {
                    { "ConsultationId", consultationId },
                    { "ValidationError", "InvalidEmailFormat" }
                });
                return false;
            }

            // Check for email service availability
            var emailConfigValid = _config.IsEmailConfigurationValid && !string.IsNullOrEmpty(_config.ConsultantEmail);
            // Emails are sent only when this switch is on and emailConfigValid holds.
            // emailConfigValid also requires a non-empty consultant address.
            var useLegacySmtpFallback = IsLegacySmtpFallbackEnabled();

            // Pricing is fetched before anything is stored or sent. If this call throws, the catch
            // returns false and no document or email is produced. The effective price is later
            // cast to decimal for the AgreedPrice telemetry value.
            var pricing = await PricingService.Instance.GetPricingAsync(true);

            // Calculate pricing information
            var agreedPrice = (decimal)pricing.EffectivePrice;

            // Create Firestore consultation document first (primary storage)
            var firestoreSuccess = await CreateFirestoreConsultationDocument(
                consultationId, clientName, clientEmail, clientPhone, timeZone,
                availabilityInfo, studyInfo, programInfo, pricing, bookingAccount);

            // Legacy emailing is only used when explicitly enabled.
            var legacyEmailAttempted = useLegacySmtpFallback && emailConfigValid;
            // Both stay false when emails are not attempted. Telemetry therefore shows False for
            // them whenever LegacySmtpAttempted is False.
            var clientEmailSuccess = false;
            var consultantEmailSuccess = false;

            // The client confirmation is sent before the consultant notification. Both are awaited
            // even when the first returns false.
            if (legacyEmailAttempted)
            {
                clientEmailSuccess = await SendClientConsultationConfirmation(
                    consultationId, clientName, clientEmail, pricing);

                consultantEmailSuccess = await SendConsultantNotification(
                    consultationId, clientName, clientEmail, clientPhone, timeZone,
                    availabilityInfo, studyInfo, programInfo, pricing);
            }
            else if (!useLegacySmtpFallback)
            {
                // Logged only when the switch is off. When the switch is on but the configuration
                // is invalid, no email goes out and nothing is logged here.
                System.Diagnostics.Debug.WriteLine(
                    "EmailService: legacy SMTP fallback disabled. Gateway is the primary email delivery path.");
            }

            // Example outcomes: document written gives true whatever the emails did; document
            // failed with the switch on and both emails sent gives true; document failed and
            // emails not attempted, or only one email sent, gives false.
            var overallSuccess = firestoreSuccess || (legacyEmailAttempted && clientEmailSuccess && consultantEmailSuccess); // Success if storage works or both legacy emails were sent
            var duration = DateTime.UtcNow - startTime;

            // Comprehensive telemetry tracking
            _telemetry?.TrackEvent("EmailService_Consultation_Etapa5", new Dictionary<string, string>
            {
                { "ConsultationId", consultationId },
                { "EmailType", emailType },
                { "ClientNameProvided", (!string.IsNullOrWhiteSpace(clientName)).ToString().ToLowerInvariant() },
                { "GatewaySubmissionSuccess", firestoreSuccess.ToString() },
                { "LegacySmtpFallbackEnabled", useLegacySmtpFallback.ToString() },
                { "LegacySmtpAttempted", legacyEmailAttempted.ToString() },
                { "ClientEmailSuccess", clientEmailSuccess.ToString() },
                { "ConsultantEmailSuccess", consultantEmailSuccess.ToString() },
                { "OverallSuccess", overallSuccess.ToString() },
                { "AgreedPrice", agreedPrice.ToString() },
                { "HasPhone", (!string.IsNullOrEmpty(clientPhone?.Trim())).ToString() },
                { "HasAvailabilityInfo", (!string.IsNullOrEmpty(availabilityInfo?.Trim())).ToString() },
                { "HasStudyInfo", (!string.IsNullOrEmpty(studyInfo?.Trim())).ToString() },
                { "HasProgramInfo", (!string.IsNullOrEmpty(programInfo?.Trim())).ToString() },
                { "Platform", "Windows_Etapa5" }
            }, new Dictionary<string, double>
            {
                { "DurationMs", duration.TotalMilliseconds }
            });

            return overallSuccess;
        }
        catch (Exception ex)
        {
            // Exceptions from pricing, the document write or either email are logged here with the
            // ConsultationId, and the method returns false.
            System.Diagnostics.Debug.WriteLine($"Unexpected error in ETAPA 5 consultation: {ex.Message}");
            
            _telemetry?.TrackException(ex, new Dictionary<string, string>
            {
                { "ConsultationId", consultationId },
                { "EmailType", emailType },
                { "Operation", "SubmitConsultation_Etapa5" },
                { "ClientNameProvided", (!string.IsNullOrWhiteSpace(clientName)).ToString().ToLowerInvariant() }
            });

            return false;
        }
    }
}
