/*
 * Sends the app's outgoing email and turns several kinds of user submissions into admin reports
 * and user confirmations. Every message goes through SendEmailAsync. That method checks the
 * rollout gate first, then runs the simulation hook and validates input. It then builds a MIME
 * message and sends it, or hands off to SimulateFirebaseEmail when the configuration is invalid or
 * an exception occurs. The feedback and consultation methods create an ID, build a body and call
 * SendEmailAsync once for the admin or consultant and once for the user, then report the outcome
 * to telemetry. Consultation requests first write a Firestore document and send no email if that
 * write fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Threading.Tasks;
using QuadeLia.Models;

namespace QuadeLia.Services
{
    /// <summary>
    /// Comprehensive Email Service for ASTB Prep Windows App
    /// Handles all email sending functionality with Gmail SMTP integration
    /// Enhanced with robust fallback email simulation for comprehensive testing
    /// </summary>
    public partial class EmailService
    {
        #region Singleton Pattern

        /// <summary>
        /// Holds the single shared instance. It stays null until Instance is first read and is then
        /// never replaced.
        /// </summary>
        private static EmailService? _instance;
        /// <summary>
        /// Uses double-checked locking. The outer null test skips the lock on every read after
        /// creation. The inner ??= inside the lock makes sure that when several threads see null
        /// together, only the first one runs the constructor.
        /// </summary>
        public static EmailService Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lockObject)
                    {
                        _instance ??= new EmailService();
                    }
                }
                return _instance;
            }
        }

        #endregion

        #region Instance Variables

        /// <summary>
        /// Supplies the configuration flags checked before sending (IsEmailConfigurationValid,
        /// AreRecipientEmailsConfigured), the sender name and Gmail address for the From header,
        /// and PrimaryRecipientEmail for every admin and consultant message.
        /// </summary>
        private readonly EmailConfigurationService _config;
        /// <summary>
        /// Nullable, and every use in this code goes through ?., so when it is null all tracking
        /// calls are skipped and the send logic runs unchanged.
        /// </summary>
        private readonly TelemetryService? _telemetry;
        /// <summary>
        /// Used by CreateFirestoreConsultationDocument to store consultation records. Any exception
        /// from that call is caught there and turned into false.
        /// </summary>
        private readonly FirestoreService? _firestore;
        /// <summary>
        /// Checked at the very start of SendEmailAsync. A rejected email type stops the send before
        /// simulation, validation or fallback run.
        /// </summary>
        private readonly EmailRolloutService _rollout;
        private readonly EmailHealthMonitoringService? _healthMonitoring;
        private readonly bool _useFirebaseSimulation = true; // Default to simulation when SMTP fails

        #endregion

        #region Constructor

        /// <summary>
        /// Private, so the only way to construct the service is through Instance. All collaborators
        /// are taken from their own singletons once, here, and then held in readonly fields for the
        /// life of the process. The configuration is logged once at construction, not on each send.
        /// </summary>
        private EmailService()
        {
            _config = EmailConfigurationService.Instance;
            _telemetry = TelemetryService.Instance;
            _firestore = FirestoreService.Instance;
            _rollout = EmailRolloutService.Instance;
            _healthMonitoring = EmailHealthMonitoringService.Instance;
            
            // Log configuration on startup
            LogServiceConfiguration();
        }

        #endregion

        #region Public Methods - Core Email Sending

        /// <summary>
        /// Primary email sending method with a comprehensive fallback system and telemetry tracking
        /// </summary>
        /// <param name="to">Recipient email address</param>
        /// <param name="subject">Email subject line</param>
        /// <param name="textBody">Email body content</param>
        /// <param name="context">Context for telemetry tracking (optional)</param>
        /// <param name="id">Custom ID for tracking (optional)</param>
        /// <returns>True if email was sent successfully (or fallback activated)</returns>
        public async Task<bool> SendEmailAsync(string to, string subject, string textBody, string? context = null, string? id = null)
        {
            // An empty or null id is replaced with a generated one with the EMAIL prefix. The
            // feedback and consultation paths always pass their own id with a suffix, such as
            // "ABC_ADMIN", so the same submission can be traced across its admin and user
            // messages.
            string emailId = string.IsNullOrEmpty(id) ? GenerateId("EMAIL") : id;
            // Builds the telemetry type from the context. For example, context
            // "SimulatorFeedback_Admin_Flight" gives "DirectEmail_SimulatorFeedback_Admin_Flight",
            // and a null context gives "DirectEmail_General".
            string emailType = $"DirectEmail_{context ?? "General"}";
            // Taken before the rollout check, so every duration reported below covers simulation,
            // validation, MIME building and the send together.
            DateTime startTime = DateTime.UtcNow;
            
            // Check rollout restrictions first
            if (!_rollout.ValidateEmailTypeEnabled(context ?? emailType))
            {
                // On a rollout block the method returns false right away. No fallback simulation
                // runs, so callers see a plain failure. The value checked is the raw context, or
                // "DirectEmail_General" when the context is null.
                _telemetry?.TrackEvent("email_rollout_blocked", new Dictionary<string, string>
                {
                    ["EmailId"] = emailId,
                    ["EmailType"] = emailType,
                    ["Context"] = context ?? "None",
                    ["RolloutPhase"] = EmailRolloutService.CurrentRolloutPhase.ToString(),
                    ["BlockReason"] = "rollout_phase_restriction"
                });
                return false;
            }

            // Apply global simulation for testing
            await ApplyEmailSimulation(emailId, emailType, to, subject, context);

            // Everything after the rollout gate sits inside this try. An exception from
            // validation, MIME building or SendEmailMessage is therefore routed to the Firebase
            // simulation fallback in the catch and never reaches the caller.
            try
            {
                // Validate inputs
                if (string.IsNullOrEmpty(to))
                {
                    // A missing recipient is a hard failure. It returns false with no fallback,
                    // unlike an invalid configuration further down.
                    var error = "Recipient email address is required";
                    _telemetry?.TrackEmailEvent(emailType, false, error, new Dictionary<string, string>
                    {
                        ["EmailId"] = emailId,
                        ["ValidationError"] = "MissingRecipient"
                    });
                    return false;
                }

                // A missing subject is also a hard failure with no fallback. Any subject that
                // passes this check is non-empty for the rest of the method.
                if (string.IsNullOrEmpty(subject))
                {
                    var error = "Email subject is required";
                    _telemetry?.TrackEmailEvent(emailType, false, error, new Dictionary<string, string>
                    {
                        ["EmailId"] = emailId,
                        ["ValidationError"] = "MissingSubject"
                    });
                    return false;
                }

                // Check email configuration
                if (!_config.IsEmailConfigurationValid)
                {
                    // An invalid configuration is not reported as a plain failure. The return
                    // value comes from SimulateFirebaseEmail, so a caller can get true even though
                    // no SMTP send was attempted.
                    var error = "Email configuration is not properly set up";
                    _telemetry?.TrackEmailEvent(emailType, false, error, new Dictionary<string, string>
                    {
                        ["EmailId"] = emailId,
                        ["ConfigurationError"] = "Invalid"
                    });
                    // Fallback to Firebase simulation
                    return await SimulateFirebaseEmail(emailType, error, emailId);
                }

                // Create MIME message
                var message = new MimeKit.MimeMessage();
                // Display name and address both come from configuration, so every outgoing message
                // shares the same sender whatever the caller or context.
                message.From.Add(new MimeKit.MailboxAddress(_config.EmailFromName, _config.GmailUsername));
                // The recipient is added with an empty display name. Only the address given by the
                // caller is used.
                message.To.Add(new MimeKit.MailboxAddress("", to));
                // Appends the current date and time in brackets, for example "Feedback (#X)"
                // becomes "Feedback (#X) [date time]". Two sends with the same caller subject
                // still get different subject lines.
                message.Subject = $"{subject} [{FormatDate()} {FormatTime()}]";

                // Exactly one body part is filled. IsHtmlContent chooses HtmlBody or TextBody, so
                // a message never carries both.
                var bodyBuilder = new MimeKit.BodyBuilder();
                
                if (IsHtmlContent(textBody))
                {
                    bodyBuilder.HtmlBody = textBody;
                }
                else
                {
                    bodyBuilder.TextBody = textBody;
                }

                // Turns the builder into the message body. This must come after the HtmlBody or
                // TextBody assignment above, or the message would be built without it.
                message.Body = bodyBuilder.ToMessageBody();

                // Add custom headers for tracking
                message.Headers.Add("X-Email-ID", emailId);
                // The ID and context headers let a received message be matched to the telemetry
                // events below. A null context is written as "Direct", the same default the
                // telemetry uses.
                message.Headers.Add("X-Email-Context", context ?? "Direct");
                message.Headers.Add("X-Email-Source", "EvveRa-Windows");

                // Send the email
                bool result = await SendEmailMessage(message, emailType, emailId);
                // Measured right after SendEmailMessage returns. For example, a start at
                // 10:00:00.000 and a return at 10:00:01.250 give duration_ms 1250.
                var duration = DateTime.UtcNow - startTime;

                // Track successful email send with comprehensive metadata
                var emailSentProperties = new Dictionary<string, string>
                {
                    ["context"] = context ?? "Direct",
                    ["id"] = emailId,
                    ["recipient_type"] = InferTelemetryRecipientType(context, "direct"),
                    ["recipient_provided"] = (!string.IsNullOrWhiteSpace(to)).ToString().ToLowerInvariant(),
                    ["subject"] = subject ?? "No Subject",
                    ["scenario"] = result ? "email_sent_success" : "email_sent_failure",
                    ["email_type"] = emailType,
                    ["delivery_method"] = result ? "SMTP" : "Fallback",
                    ["has_html"] = IsHtmlContent(textBody).ToString().ToLowerInvariant(),
                    ["platform"] = "Windows",
                    ["source"] = "SendEmailAsync"
                };
                
                // The lengths default to 0 when null. At this point subject is non-empty, while
                // textBody may still be null.
                var durationMetrics = new Dictionary<string, double>
                {
                    ["duration_ms"] = duration.TotalMilliseconds,
                    ["body_length"] = textBody?.Length ?? 0,
                    ["subject_length"] = subject?.Length ?? 0
                };
                
                // The event name depends on the send result, but both events carry the same
                // property and metric sets. The delivery_method value is "SMTP" on success and
                // "Fallback" on failure.
                if (result)
                {
                    _telemetry?.TrackEvent("email_sent", emailSentProperties, durationMetrics);
                }
                else
                {
                    _telemetry?.TrackEvent("email_send_failed", emailSentProperties, durationMetrics);
                }
                
                // Also track the specific email service event
                _telemetry?.TrackEvent("EmailService_DirectEmail", new Dictionary<string, string>
                {
                    ["EmailId"] = emailId,
                    ["EmailType"] = emailType,
                    ["Context"] = context ?? "None",
                    ["Success"] = result.ToString(),
                    ["RecipientType"] = InferTelemetryRecipientType(context, "direct"),
                    ["RecipientProvided"] = (!string.IsNullOrWhiteSpace(to)).ToString().ToLowerInvariant(),
                    ["HasHtml"] = IsHtmlContent(textBody).ToString()
                }, durationMetrics);

                // Returns the SMTP result unchanged. The telemetry calls above only record the
                // outcome and do not affect what the caller receives.
                return result;
            }
            catch (Exception ex)
            {
                // The duration here stops at the point the exception surfaced, so it can be
                // shorter than a full send.
                var duration = DateTime.UtcNow - startTime;
                var error = $"Critical error in direct email send: {ex.Message}";
                
                // Track the exception with detailed comprehensive context
                var exceptionContext = new Dictionary<string, string>
                {
                    ["context"] = context ?? "Direct",
                    ["id"] = emailId,
                    ["recipient_type"] = InferTelemetryRecipientType(context, "direct"),
                    ["recipient_provided"] = (!string.IsNullOrWhiteSpace(to)).ToString().ToLowerInvariant(),
                    ["subject"] = subject ?? "Unknown",
                    ["scenario"] = "email_send_exception",
                    ["email_type"] = emailType,
                    ["operation"] = "SendEmailAsync",
                    ["error_type"] = ex.GetType().Name,
                    ["error_message"] = ex.Message ?? "Unknown error",
                    ["platform"] = "Windows",
                    ["source"] = "SendEmailAsync_Exception",
                    ["has_inner_exception"] = (ex.InnerException != null).ToString().ToLowerInvariant()
                };
                
                // Inner-exception details are added only when one exists. The has_inner_exception
                // flag above tells readers whether to expect these keys.
                if (ex.InnerException != null)
                {
                    exceptionContext["inner_exception_type"] = ex.InnerException.GetType().Name;
                    exceptionContext["inner_exception_message"] = ex.InnerException.Message ?? "Unknown inner error";
                }
                
                var exceptionMetrics = new Dictionary<string, double>
                {
                    ["duration_before_exception_ms"] = duration.TotalMilliseconds,
                    ["body_length"] = textBody?.Length ?? 0,
                    ["subject_length"] = subject?.Length ?? 0
                };
                
                // The failure is recorded twice: once as an exception with its context, and once
                // as a named event that also carries the timing and length metrics.
                _telemetry?.TrackException(ex, exceptionContext);
                _telemetry?.TrackEvent("email_send_exception", exceptionContext, exceptionMetrics);
                
                // Final comprehensive fallback, ensuring no user-facing error
                bool fallbackSuccess = await SimulateFirebaseEmail(emailType, error, emailId);
                
                // Track fallback activation with detailed comprehensive metadata
                _telemetry?.TrackEvent("email_fallback_attempt", new Dictionary<string, string>
                {
                    ["context"] = context ?? "Direct",
                    ["id"] = emailId,
                    ["recipient_type"] = InferTelemetryRecipientType(context, "direct"),
                    ["recipient_provided"] = (!string.IsNullOrWhiteSpace(to)).ToString().ToLowerInvariant(),
                    ["scenario"] = fallbackSuccess ? "fallback_success" : "fallback_failure",
                    ["original_error"] = ex.GetType().Name,
                    ["platform"] = "Windows"
                }, new Dictionary<string, double>
                {
                    ["fallback_duration_ms"] = (DateTime.UtcNow - startTime).TotalMilliseconds
                });
                
                // Returns the fallback result rather than false. An exception during a real send
                // can still report success when SimulateFirebaseEmail returns true.
                return fallbackSuccess;
            }
        }

        #endregion

        #region Simulator Feedback Integration

        /// <summary>
        /// Submit feedback for simulator-related issues
        /// </summary>
        /// <param name="simulatorType">Type of simulator (Flight, Navigation, Systems)</param>
        /// <param name="userEmail">User's email address</param>
        /// <param name="userName">User's name (optional)</param>
        /// <param name="description">Issue or question description</param>
        /// <param name="isEmailValid">Whether the email is valid</param>
        /// <returns>True if feedback was submitted successfully</returns>
        public async Task<bool> SubmitSimulatorFeedback(string simulatorType, string userEmail, string userName, string description, bool isEmailValid)
        {
            // Runs in a fixed order: admin report first, then the optional user confirmation, then
            // one telemetry event with both results. Any exception along the way is caught and
            // becomes false.
            try
            {
                // Generate a consistent ID for this feedback submission
                string feedbackId = GenerateId("THEMIS");
                
                // In simulation mode, treat all emails as valid to allow testing of both cases
                // Normally we would use isEmailValid and only send user notifications if false,
                // but for testing purposes, we'll send both in simulation mode
                bool shouldSendUserNotification = true; // Always send for testing
                
                // The admin result alone decides the return value. isEmailValid is passed only so
                // it can appear in the admin report body.
                bool adminSent = await SendAdminSimulatorFeedbackReport(feedbackId, simulatorType, userEmail, userName, description, isEmailValid);
                // Stays true when the confirmation is skipped because the user email is blank. A
                // skipped send is not logged as a failure.
                bool userSent = true; // Default true in case we don't need to send
                    
                // Always send confirmation to the user for testing
                if (shouldSendUserNotification && !string.IsNullOrWhiteSpace(userEmail))
                {
                    // isEmailValid is not checked here. Any non-blank address gets a confirmation,
                    // valid or not.
                    userSent = await SendUserSimulatorConfirmation(feedbackId, simulatorType, userEmail, userName);
                }
                
                // Log feedback submission to telemetry with email validation context
                _telemetry?.TrackEvent("simulator_feedback_submitted", new Dictionary<string, string>
                {
                    ["feedback_id"] = feedbackId,
                    ["simulator_type"] = simulatorType,
                    ["user_email"] = userEmail,
                    ["user_name"] = userName ?? "Anonymous",
                    ["admin_sent"] = adminSent.ToString(),
                    ["user_sent"] = userSent.ToString(),
                    ["user_email_valid"] = isEmailValid.ToString(),
                    ["simulation_mode"] = "true",  // Flag this as test data
                    ["email_sent_to_test"] = "true" // Flag that emails were sent to test accounts
                });
                
                // A failed user confirmation with a successful admin report still returns true.
                // The user result shows up only in the telemetry event above.
                return adminSent; // Success if admin was notified
            }
            catch (Exception ex)
            {
                // The simulator type is recorded with an "Unknown" default, so this tracking call
                // cannot fail on a null type.
                _telemetry?.TrackException(ex, new Dictionary<string, string>
                {
                    ["operation"] = "SubmitSimulatorFeedback",
                    ["simulator_type"] = simulatorType ?? "Unknown"
                });
                return false;
            }
        }

        /// <summary>
        /// Send detailed feedback report to the admin.
        /// </summary>
        private async Task<bool> SendAdminSimulatorFeedbackReport(string feedbackId, string simulatorType, string userEmail, string userName, string description, bool isEmailValid)
        {
            try
            {
                // When no recipients are configured this returns false without calling
                // SendEmailAsync. That skips both the SMTP send and the simulation fallback.
                if (!_config.AreRecipientEmailsConfigured) return false;
                
                string body = GenerateAdminSimulatorFeedbackBody(feedbackId, simulatorType, userEmail, userName, description, isEmailValid);
                // For example, type "Flight" and ID X give "ASTB - Windows - Flight Simulator
                // Feedback (#X)". SendEmailAsync then appends the timestamp.
                string subject = $"ASTB - Windows - {simulatorType} Simulator Feedback (#{feedbackId})";
                // Context "SimulatorFeedback_Admin_{type}" contains "admin", so
                // InferTelemetryRecipientType tags this message "admin". The id gets the "_ADMIN"
                // suffix.
                return await SendEmailAsync(_config.PrimaryRecipientEmail, subject, body, $"SimulatorFeedback_Admin_{simulatorType}", $"{feedbackId}_ADMIN");
            }
            catch (Exception ex)
            {
                _telemetry?.TrackException(ex, new Dictionary<string, string>
                {
                    ["FeedbackId"] = feedbackId,
                    ["Operation"] = "SendAdminSimulatorFeedbackReport",
                    ["SimulatorType"] = simulatorType
                });
                return false;
            }
        }
        
        /// <summary>
        /// Send confirmation email to the user.
        /// </summary>
        private async Task<bool> SendUserSimulatorConfirmation(string feedbackId, string simulatorType, string userEmail, string userName)
        {
            try
            {
                // Builds the confirmation body from the feedback ID, type and name only. The
                // user's description is not echoed back.
                string body = GenerateUserConfirmationBody(feedbackId, simulatorType, userName);
                string subject = $"Your ASTB Prep {simulatorType} Simulator Feedback Received (#{feedbackId})";
                // Context "SimulatorFeedback_User_{type}" contains "user" and is tagged "user" in
                // telemetry. The id suffix "_USER" pairs it with the admin message of the same
                // submission.
                return await SendEmailAsync(userEmail, subject, body, $"SimulatorFeedback_User_{simulatorType}", $"{feedbackId}_USER");
            }
            catch (Exception ex)
            {
                _telemetry?.TrackException(ex, new Dictionary<string, string>
                {
                    ["FeedbackId"] = feedbackId,
                    ["Operation"] = "SendUserSimulatorConfirmation",
                    ["SimulatorType"] = simulatorType,
                    ["UserEmailProvided"] = (!string.IsNullOrWhiteSpace(userEmail)).ToString().ToLowerInvariant()
                });
                return false;
            }
        }

        #endregion

        #region Test Feedback Integration

        /// <summary>
        /// Submit feedback for completed test results
        /// </summary>
        /// <param name="testData">The completed test results data</param>
        /// <param name="userEmail">User's email address</param>
        /// <param name="description">Feedback description</param>
        /// <param name="isEmailValid">Whether the email is valid</param>
        /// <returns>True if feedback was submitted successfully</returns>
        public async Task<bool> SubmitTestFeedback(CompletedTestData testData, string userEmail, string description, bool isEmailValid)
        {
            // Follows the same admin-then-user-then-telemetry order as the simulator path, with
            // its own ID prefix and CompletedTestData as the source of details.
            try
            {
                // Generate a consistent ID for this feedback submission
                string feedbackId = GenerateId("ATHENA");
                
                // In simulation mode, treat all emails as valid to allow testing
                // Normally we would use isEmailValid and only send user notifications if false,
                // but for testing purposes, we'll send both in all cases
                bool shouldSendUserNotification = true;  // Always send both for testing
                
                // The admin report names the test through GetTestTypeFromCompletedTestData, while
                // the user confirmation and telemetry use testData.TestTitle. The two labels can
                // differ.
                bool adminSent = await SendAdminTestFeedbackReport(feedbackId, testData, userEmail, description, isEmailValid);
                bool userSent = true; // Default true in case we don't need to send
                    
                // Always send confirmation to the user for testing
                if (shouldSendUserNotification && !string.IsNullOrWhiteSpace(userEmail))
                {
                    // As in the simulator path, isEmailValid is ignored and any non-blank address
                    // gets the confirmation.
                    userSent = await SendUserTestConfirmation(feedbackId, testData.TestTitle, userEmail);
                }
                
                // Log feedback submission to telemetry with email validation context
                _telemetry?.TrackEvent("test_feedback_submitted", new Dictionary<string, string>
                {
                    ["feedback_id"] = feedbackId,
                    ["test_type"] = testData.TestTitle,
                    ["score"] = testData.CorrectAnswers.ToString(),
                    ["total_questions"] = testData.TotalQuestions.ToString(),
                    ["user_email"] = userEmail,
                    ["admin_sent"] = adminSent.ToString(),
                    ["user_sent"] = userSent.ToString(),
                    ["user_email_valid"] = isEmailValid.ToString(),
                    ["simulation_mode"] = "true",  // Flag this as test data
                    ["email_sent_to_test"] = "true" // Flag that emails were sent to test accounts
                });
                
                // Success means only that the admin report went out. The confirmation result is
                // reported in telemetry alone.
                return adminSent; // Success if admin was notified
            }
            catch (Exception ex)
            {
                _telemetry?.TrackException(ex, new Dictionary<string, string>
                {
                    ["operation"] = "SubmitTestFeedback",
                    ["test_type"] = testData.TestTitle
                });
                return false;
            }
        }

        /// <summary>
        /// Submit feedback for a specific test question with detailed question context
        /// </summary>
        /// <param name="testType">Type of test (Flashcards, Matching, Knowledge, Prep Quiz, etc.)</param>
        /// <param name="questionText">The question text content</param>
        /// <param name="answers">Formatted answer choices</param>
        /// <param name="correctAnswer">The correct answer</param>
        /// <param name="explanation">Question explanation if available</param>
        /// <param name="userEmail">User's email address</param>
        /// <param name="userName">User's name (optional)</param>
        /// <param name="description">Issue or question description</param>
        /// <param name="isEmailValid">Whether the email is valid</param>
        /// <returns>True if feedback was submitted successfully</returns>
        public async Task<bool> SubmitTestQuestionFeedback(string testType, string questionText, string answers, string correctAnswer, string explanation, string userEmail, string userName, string description, bool isEmailValid)
        {
            // Same flow as the other feedback paths, but with a distinct ID prefix and
            // question-level details passed to the admin report.
            try
            {
                // Generate a consistent ID for this feedback submission
                string feedbackId = GenerateId("THEMIS-Q");
                
                // In simulation mode, treat all emails as valid to allow testing
                bool shouldSendUserNotification = true;
                
                // Sends the question text, answers, correct answer and explanation only to the
                // admin body. The user confirmation below receives none of them.
                bool adminSent = await SendAdminQuestionFeedbackReport(feedbackId, testType, questionText, answers, correctAnswer, explanation, userEmail, userName, description, isEmailValid);
                bool userSent = true; // Default true in case we don't need to send
                
                // Always send confirmation to the user for testing
                if (shouldSendUserNotification && !string.IsNullOrWhiteSpace(userEmail))
                {
                    // Sent to any non-blank address. The has_* flags in the event below record
                    // which question fields were filled, without logging their text.
                    userSent = await SendUserQuestionConfirmation(feedbackId, testType, userEmail, userName);
                }
                
                // Log feedback submission to telemetry with comprehensive question context
                _telemetry?.TrackEvent("test_question_feedback_submitted", new Dictionary<string, string>
                {
                    ["feedback_id"] = feedbackId,
                    ["test_type"] = testType,
                    ["user_email"] = userEmail,
                    ["user_name"] = userName ?? "Anonymous",
                    ["admin_sent"] = adminSent.ToString(),
                    ["user_sent"] = userSent.ToString(),
                    ["user_email_valid"] = isEmailValid.ToString(),
                    ["has_question_text"] = (!string.IsNullOrEmpty(questionText)).ToString(),
                    ["has_correct_answer"] = (!string.IsNullOrEmpty(correctAnswer)).ToString(),
                    ["has_explanation"] = (!string.IsNullOrEmpty(explanation)).ToString(),
                    ["simulation_mode"] = "true",
                    ["email_sent_to_test"] = "true"
                });
                
                // A successful admin report gives true even when the user confirmation fails.
                return adminSent; // Success if admin was notified
            }
            catch (Exception ex)
            {
                _telemetry?.TrackException(ex, new Dictionary<string, string>
                {
                    ["operation"] = "SubmitTestQuestionFeedback",
                    ["test_type"] = testType ?? "Unknown"
                });
                return false;
            }
        }

        /// <summary>
        /// Send detailed test feedback report to the admin.
        /// </summary>
        private async Task<bool> SendAdminTestFeedbackReport(string feedbackId, CompletedTestData testData, string userEmail, string description, bool isEmailValid)
        {
            try
            {
                // When no recipients are configured this returns false with no send attempt and no
                // fallback.
                if (!_config.AreRecipientEmailsConfigured) return false;
                
                string body = GenerateAdminTestFeedbackBody(feedbackId, testData, userEmail, description, isEmailValid);
                // The derived test type is used twice below: in the subject, and in the context
                // with its spaces removed.
                string testType = GetTestTypeFromCompletedTestData(testData);
                string subject = $"ASTB - Windows - Test Feedback: {testType} (#{feedbackId})";
                // Spaces are stripped for the context, so a type "Prep Quiz" gives
                // "TestFeedback_Admin_PrepQuiz", which InferTelemetryRecipientType tags as
                // "admin".
                return await SendEmailAsync(_config.PrimaryRecipientEmail, subject, body, $"TestFeedback_Admin_{testType.Replace(" ", "")}", $"{feedbackId}_ADMIN");
            }
            catch (Exception ex)
            {
                _telemetry?.TrackException(ex, new Dictionary<string, string>
                {
                    ["FeedbackId"] = feedbackId,
                    ["Operation"] = "SendAdminTestFeedbackReport",
                    ["TestType"] = testData?.TestTitle ?? "Unknown"
                });
                return false;
            }
        }
        
        /// <summary>
        /// Send confirmation email to the user for test feedback.
        /// </summary>
        private async Task<bool> SendUserTestConfirmation(string feedbackId, string testType, string userEmail)
        {
            try
            {
                string body = GenerateUserTestConfirmationBody(feedbackId, testType);
                string subject = $"Your ASTB Prep Test Feedback Received (#{feedbackId})";
                // Here testType is the TestTitle passed in by SubmitTestFeedback. A null title
                // makes Replace throw, and the catch below then returns false.
                return await SendEmailAsync(userEmail, subject, body, $"TestFeedback_User_{testType.Replace(" ", "")}", $"{feedbackId}_USER");
            }
            catch (Exception ex)
            {
                _telemetry?.TrackException(ex, new Dictionary<string, string>
                {
                    ["FeedbackId"] = feedbackId,
                    ["Operation"] = "SendUserTestConfirmation",
                    ["TestType"] = testType,
                    ["UserEmailProvided"] = (!string.IsNullOrWhiteSpace(userEmail)).ToString().ToLowerInvariant()
                });
                return false;
            }
        }

        /// <summary>
        /// Send detailed question feedback report to the admin.
        /// </summary>
        private async Task<bool> SendAdminQuestionFeedbackReport(string feedbackId, string testType, string questionText, string answers, string correctAnswer, string explanation, string userEmail, string userName, string description, bool isEmailValid)
        {
            try
            {
                // When no recipients are configured this returns false before the body is built.
                if (!_config.AreRecipientEmailsConfigured) return false;
                
                string body = GenerateAdminQuestionFeedbackBody(feedbackId, testType, questionText, answers, correctAnswer, explanation, userEmail, userName, description, isEmailValid);
                string subject = $"ASTB - Windows - Test Question Feedback: {testType} (#{feedbackId})";
                // A null test type becomes "Unknown" in the context, for example
                // "TestQuestionFeedback_Admin_Unknown", instead of throwing.
                return await SendEmailAsync(_config.PrimaryRecipientEmail, subject, body, $"TestQuestionFeedback_Admin_{testType?.Replace(" ", "") ?? "Unknown"}", $"{feedbackId}_ADMIN");
            }
            catch (Exception ex)
            {
                _telemetry?.TrackException(ex, new Dictionary<string, string>
                {
                    ["FeedbackId"] = feedbackId,
                    ["Operation"] = "SendAdminQuestionFeedbackReport",
                    ["TestType"] = testType
                });
                return false;
            }
        }
        
        /// <summary>
        /// Send confirmation email to the user for question feedback.
        /// </summary>
        private async Task<bool> SendUserQuestionConfirmation(string feedbackId, string testType, string userEmail, string userName)
        {
            try
            {
                string body = GenerateUserQuestionConfirmationBody(feedbackId, testType, userName);
                string subject = $"Your ASTB Prep Test Question Feedback Received (#{feedbackId})";
                // The confirmation context tolerates a null test type the same way the admin one
                // does.
                return await SendEmailAsync(userEmail, subject, body, $"TestQuestionFeedback_User_{testType?.Replace(" ", "") ?? "Unknown"}", $"{feedbackId}_USER");
            }
            catch (Exception ex)
            {
                _telemetry?.TrackException(ex, new Dictionary<string, string>
                {
                    ["FeedbackId"] = feedbackId,
                    ["Operation"] = "SendUserQuestionConfirmation",
                    ["TestType"] = testType,
                    ["UserEmailProvided"] = (!string.IsNullOrWhiteSpace(userEmail)).ToString().ToLowerInvariant()
                });
                return false;
            }
        }

        #endregion

        #region Syllabus Content Feedback

        /// <summary>
        /// Submits feedback for syllabus content
        /// </summary>
        public async Task<bool> SubmitSyllabusFeedback(string subject, string userEmail, string userName, 
            string description, bool isEmailValid)
        {
            // Records the submission in telemetry before any email is sent. A send that fails
            // later still leaves that record.
            try
            {
                // This path calls GenerateId with an empty prefix, unlike the simulator and test
                // paths, which use explicit prefixes.
                string feedbackId = GenerateId(string.Empty);
                // Passes true as the success flag and the feedback ID as the third argument. The
                // event therefore marks the submission, not a delivery.
                _telemetry?.TrackEmailEvent("SyllabusFeedback_Submit", true, feedbackId, new Dictionary<string, string>
                {
                    ["Subject"] = subject,
                    ["UserEmail"] = userEmail,
                    ["ValidEmail"] = isEmailValid.ToString()
                });

                // The admin report runs first, and its result is the method's return value.
                bool adminSent = await SendAdminSyllabusFeedbackReport(feedbackId, subject, userEmail, userName, description, isEmailValid);
                bool userSent = true;

                // Unlike the simulator and test paths, a confirmation here goes out only when the
                // caller marked the email valid and it is not blank.
                if (isEmailValid && !string.IsNullOrWhiteSpace(userEmail))
                {
                    // The item type "Syllabus Content" becomes part of the confirmation subject
                    // and, with spaces removed, the start of the context.
                    userSent = await SendUserFeedbackConfirmation(feedbackId, "Syllabus Content", subject, userEmail, userName);
                }

                // The user confirmation result does not change the return value.
                return adminSent;
            }
            catch (Exception ex)
            {
                _telemetry?.TrackException(ex, new Dictionary<string, string>
                {
                    ["Subject"] = subject,
                    ["Operation"] = "SubmitSyllabusFeedback",
                    ["UserEmailProvided"] = (!string.IsNullOrWhiteSpace(userEmail)).ToString().ToLowerInvariant()
                });
                return false;
            }
        }

        #endregion

        #region Private Helper Methods - Feedback

        /// <summary>
        /// Send feedback report for syllabus content to admin
        /// </summary>
        private async Task<bool> SendAdminSyllabusFeedbackReport(string feedbackId, string subject, string userEmail, 
            string userName, string description, bool isEmailValid)
        {
            try
            {
                // Same rule as the other admin senders: no configured recipients means false and
                // no send.
                if (!_config.AreRecipientEmailsConfigured) return false;

                string body = GenerateAdminSyllabusFeedbackBody(feedbackId, subject, userEmail, userName, description, isEmailValid);
                string emailSubject = $"ASTB Prep - Windows - Syllabus Feedback: {subject} (#{feedbackId})";
                // For example, subject "Navigation Basics" gives context
                // "SyllabusFeedback_Admin_NavigationBasics". A null subject gives the "Unknown"
                // suffix.
                return await SendEmailAsync(_config.PrimaryRecipientEmail, emailSubject, body, $"SyllabusFeedback_Admin_{subject?.Replace(" ", "") ?? "Unknown"}", $"{feedbackId}_ADMIN");
            }
            catch (Exception ex)
            {
                _telemetry?.TrackException(ex, new Dictionary<string, string>
                {
                    ["FeedbackId"] = feedbackId,
                    ["Operation"] = "SendAdminSyllabusFeedbackReport",
                    ["Subject"] = subject
                });
                return false;
            }
        }

        /// <summary>
        /// Send feedback report for lesson content to admin
        /// </summary>
        private async Task<bool> SendAdminLessonFeedbackReport(string feedbackId, string lessonName, string userEmail,
            string userName, string description, bool isEmailValid)
        {
            // Same guard, body, subject and send pattern as the syllabus report, keyed by lesson
            // name.
            try
            {
                if (!_config.AreRecipientEmailsConfigured) return false;

                string body = GenerateAdminLessonFeedbackBody(feedbackId, lessonName, userEmail, userName, description, isEmailValid);
                string subject = $"ASTB Prep - Windows - Lesson Feedback: {lessonName} (#{feedbackId})";
                // A null lesson name becomes "Unknown" in the context. The subject still shows an
                // empty name.
                return await SendEmailAsync(_config.PrimaryRecipientEmail, subject, body, $"LessonFeedback_Admin_{lessonName?.Replace(" ", "") ?? "Unknown"}", $"{feedbackId}_ADMIN");
            }
            catch (Exception ex)
            {
                _telemetry?.TrackException(ex, new Dictionary<string, string>
                {
                    ["FeedbackId"] = feedbackId,
                    ["Operation"] = "SendAdminLessonFeedbackReport",
                    ["LessonName"] = lessonName
                });
                return false;
            }
        }

        /// <summary>
        /// Send feedback report for review question to admin
        /// </summary>
        private async Task<bool> SendAdminReviewQuestionFeedbackReport(string feedbackId, string lessonName, string questionText,
            string answers, string correctAnswer, string explanation, string userEmail, string userName, string description, bool isEmailValid)
        {
            // Combines the question details of the test-question report with a lesson name in
            // place of a test type.
            try
            {
                if (!_config.AreRecipientEmailsConfigured) return false;

                string body = GenerateAdminReviewQuestionFeedbackBody(feedbackId, lessonName, questionText, answers, 
                    correctAnswer, explanation, userEmail, userName, description, isEmailValid);
                // The subject uses the "ASTB - Windows" prefix like the test reports, not the
                // "ASTB Prep" prefix of the syllabus and lesson reports.
                string subject = $"ASTB - Windows - Review Question Feedback: {lessonName} (#{feedbackId})";
                // The context starts with "ReviewQuestionFeedback_Admin_", so telemetry tags this
                // message "admin".
                return await SendEmailAsync(_config.PrimaryRecipientEmail, subject, body, $"ReviewQuestionFeedback_Admin_{lessonName?.Replace(" ", "") ?? "Unknown"}", $"{feedbackId}_ADMIN");
            }
            catch (Exception ex)
            {
                _telemetry?.TrackException(ex, new Dictionary<string, string>
                {
                    ["FeedbackId"] = feedbackId,
                    ["Operation"] = "SendAdminReviewQuestionFeedbackReport",
                    ["LessonName"] = lessonName
                });
                return false;
            }
        }

        /// <summary>
        /// Send confirmation email to user for feedback submission
        /// </summary>
        private async Task<bool> SendUserFeedbackConfirmation(string feedbackId, string itemType, string itemName, 
            string userEmail, string userName)
        {
            try
            {
                // A general confirmation used by the syllabus path. The item type and name are
                // passed in rather than fixed, so one method can serve different kinds of
                // feedback.
                string body = GenerateUserFeedbackConfirmationBody(feedbackId, itemType, itemName, userName);
                string subject = $"Your ASTB Prep {itemType} Feedback Received (#{feedbackId})";
                // The context joins both names with spaces removed. For example, "Syllabus
                // Content" and "Navigation Basics" give
                // "SyllabusContentFeedback_User_NavigationBasics". A null itemType makes Replace
                // throw, which the catch turns into false.
                return await SendEmailAsync(userEmail, subject, body, $"{itemType.Replace(" ", "")}Feedback_User_{itemName?.Replace(" ", "") ?? "Unknown"}", $"{feedbackId}_USER");
            }
            catch (Exception ex)
            {
                _telemetry?.TrackException(ex, new Dictionary<string, string>
                {
                    ["FeedbackId"] = feedbackId,
                    ["Operation"] = "SendUserFeedbackConfirmation",
                    ["ItemType"] = itemType,
                    ["UserEmailProvided"] = (!string.IsNullOrWhiteSpace(userEmail)).ToString().ToLowerInvariant()
                });
                return false;
            }
        }

        #endregion

        #region Coaching Session Submission

        /// <summary>
        /// Submit a coaching session request (consultation booking)
        /// </summary>
        /// <param name="clientName">Client's name</param>
        /// <param name="clientEmail">Client's email address</param>
        /// <param name="clientPhone">Client's phone number (optional)</param>
        /// <param name="timeZone">Client's time zone</param>
        /// <param name="availabilityInfo">Client's availability</param>
        /// <param name="studyInfo">Additional information about study status</param>
        /// <param name="programInfo">Program type and subscription preference</param>
        /// <returns>True if submission was successful</returns>
        public Task<bool> SubmitConsultation(string clientName, string clientEmail, string? clientPhone = null,
            string? timeZone = null, string? availabilityInfo = null, string? studyInfo = null, string? programInfo = null)
            => SubmitConsultationForAccount(null, clientName, clientEmail, clientPhone, timeZone, availabilityInfo, studyInfo, programInfo);

        /// <summary>
        /// SubmitConsultation calls this with a null account. Callers with a tracked session pass
        /// its snapshot, which reaches CreateFirestoreConsultationDocument unchanged.
        /// </summary>
        internal async Task<bool> SubmitConsultationForAccount(AccountSessionTracker.Snapshot? bookingAccount, string clientName,
            string clientEmail, string? clientPhone = null,
            string? timeZone = null, string? availabilityInfo = null, string? studyInfo = null, string? programInfo = null)
        {
            // Order matters here. The price is locked before anything is stored, Firestore must
            // succeed before any email, and the email results do not change the outcome.
            try
            {
                // Generate consultation ID (matches Firestore generated ID style)
                var consultationId = SecretsHelper.GenerateSecureDocumentId();
                
                // Lock the price at submission time to prevent bait-and-switch
                var lockedPricing = await FirestoreService.GetLockedConsultationPricingAsync();
                
                // The locked price is logged with two decimals, for example 149.5 as "149.50",
                // before anything is written. A failed write below still leaves this event.
                _telemetry?.TrackEvent("consultation_submitted", new Dictionary<string, string>
                {
                    ["consultation_id"] = consultationId,
                    ["client_email"] = clientEmail,
                    ["client_phone_provided"] = (!string.IsNullOrWhiteSpace(clientPhone)).ToString(),
                    ["program_info"] = programInfo ?? "Not provided",
                    ["price_agreed"] = lockedPricing.EffectivePrice.ToString("F2"),
                    ["is_on_sale"] = lockedPricing.HasActiveSale.ToString()
                });

                // Create Firestore document FIRST - this is the SINGLE SOURCE OF TRUTH
                bool firestoreSuccess = await CreateFirestoreConsultationDocument(
                    consultationId, clientName, clientEmail, 
                    clientPhone, timeZone, availabilityInfo, 
                    studyInfo, programInfo, lockedPricing, bookingAccount);

                // When the Firestore document cannot be created, no client or consultant email is
                // sent. The method records a synthetic exception and returns false.
                if (!firestoreSuccess)
                {
                    // Firestore is required for the cloud pipeline - do not send any notification emails.
                    _telemetry?.TrackException(new Exception("Firestore document creation failed"), new Dictionary<string, string>
                    {
                        ["operation"] = "SubmitConsultation",
                        ["consultation_id"] = consultationId,
                        ["failure_point"] = "firestore_creation"
                    });
                    
                    return false; // Return failure since Firestore creation failed
                }

                // Continue with traditional email notifications only after Firestore succeeds

                // Step 1: Send confirmation to client
                string clientSubject = $"Coaching Session Request Received - {clientName}";
                // The base price is passed only while a sale is active. Without a sale the body
                // gets null and receives only the effective price.
                string clientBody = GenerateClientConsultationConfirmationBody(consultationId, clientName, 
                    lockedPricing.EffectivePrice, lockedPricing.HasActiveSale, 
                    lockedPricing.HasActiveSale ? (decimal?)lockedPricing.BasePrice : null);
                
                // A null client name gives "Consultation_Client_". Either way the context contains
                // "client", so telemetry tags the message "client".
                string clientEmailId = $"Consultation_Client_{clientName?.Replace(" ", "")}";
                // The client message is sent before the consultant one. Its result is recorded but
                // is not checked before going on.
                bool clientEmailSent = await SendEmailAsync(clientEmail, clientSubject, clientBody, clientEmailId, consultationId + "_CLIENT");

                // Step 2: Send notification to consultant (ADDITIONAL to Firestore)
                bool consultantEmailSent = await SendConsultantNotification(
                    consultationId, clientName, clientEmail, 
                    clientPhone, timeZone, availabilityInfo, 
                    studyInfo, programInfo, lockedPricing);

                // Track completion
                _telemetry?.TrackEvent("consultation_submission_completed", new Dictionary<string, string>
                {
                    ["consultation_id"] = consultationId,
                    ["firestore_success"] = firestoreSuccess.ToString(),
                    ["client_email_sent"] = clientEmailSent.ToString(),
                    ["consultant_email_sent"] = consultantEmailSent.ToString()
                });

                // At this point firestoreSuccess is always true, so the method reports success
                // even if both emails failed. The email outcomes appear only in the completion
                // event.
                return firestoreSuccess;
            }
            catch (Exception ex)
            {
                // Records whether a client email was given, not the address. The client name falls
                // back to "null" text.
                _telemetry?.TrackException(ex, new Dictionary<string, string>
                {
                    ["operation"] = "SubmitConsultation",
                    ["client_name"] = clientName ?? "null",
                    ["client_email_provided"] = (!string.IsNullOrWhiteSpace(clientEmail)).ToString().ToLowerInvariant()
                });
                
                return false;
            }
        }

        /// <summary>
        /// Send coaching session confirmation email to client
        /// </summary>
        private async Task<bool> SendClientConsultationConfirmation(string consultationId, string clientName, 
            string clientEmail, ConsultationPricing lockedPricing)
        {
            try
            {
                string subject = $"Your ASTB Coaching Session Request Confirmed (#{consultationId})";
                string body = GenerateClientConsultationConfirmationBody(consultationId, clientName, 
                    lockedPricing.EffectivePrice, lockedPricing.HasActiveSale, 
                    lockedPricing.HasActiveSale ? (decimal?)lockedPricing.BasePrice : null);
                
                return await SendEmailAsync(clientEmail, subject, body, 
                    $"Consultation_Client_{clientName?.Replace(" ", "") ?? "Unknown"}", $"{consultationId}_CLIENT");
            }
            catch (Exception ex)
            {
                _telemetry?.TrackException(ex, new Dictionary<string, string>
                {
                    ["ConsultationId"] = consultationId,
                    ["Operation"] = "SendClientConsultationConfirmation",
                    ["ClientEmailProvided"] = (!string.IsNullOrWhiteSpace(clientEmail)).ToString().ToLowerInvariant()
                });
                return false;
            }
        }

        /// <summary>
        /// Send notification to consultant about new client booking
        /// </summary>
        private async Task<bool> SendConsultantNotification(string consultationId, string clientName, 
            string clientEmail, string? clientPhone, string? timeZone, string? availabilityInfo, 
            string? studyInfo, string? programInfo, ConsultationPricing lockedPricing)
        {
            // This check sits outside the try. When no recipients are configured, a console line
            // is written, false is returned, and nothing reaches telemetry.
            if (!_config.AreRecipientEmailsConfigured)
            {
                Console.WriteLine("[EmailService] Consultant email notification suppressed because no valid recipients are configured.");
                return false;
            }

            try
            {
                // The subject carries only the consultation ID. The client's details go in the
                // body built below.
                string subject = $"New ASTB Coaching Session Request Received (#{consultationId})";
                // Receives the same locked pricing as the client message, with the base price only
                // when a sale is active, so both messages quote the same figures.
                string body = GenerateConsultantNotificationBody(consultationId, clientName, clientEmail, 
                    clientPhone, timeZone, availabilityInfo, studyInfo, programInfo,
                    lockedPricing.EffectivePrice, lockedPricing.HasActiveSale,
                    lockedPricing.HasActiveSale ? (decimal?)lockedPricing.BasePrice : null);
                
                // Send notification to primary recipient
                return await SendEmailAsync(_config.PrimaryRecipientEmail, subject, body, 
                    $"Consultation_Consultant_{clientName?.Replace(" ", "") ?? "Unknown"}", $"{consultationId}_CONSULTANT");
            }
            catch (Exception ex)
            {
                // Records whether contact details were present, not the values themselves.
                _telemetry?.TrackException(ex, new Dictionary<string, string>
                {
                    ["ConsultationId"] = consultationId,
                    ["Operation"] = "SendConsultantNotification",
                    ["PrimaryRecipientConfigured"] = _config.AreRecipientEmailsConfigured.ToString(),
                    ["ClientEmailProvided"] = (!string.IsNullOrWhiteSpace(clientEmail)).ToString().ToLowerInvariant(),
                    ["ClientPhoneProvided"] = (!string.IsNullOrWhiteSpace(clientPhone)).ToString().ToLowerInvariant()
                });
                return false;
            }
        }

        private bool IsValidEmail(string email)
        {
            try
            {
                return !string.IsNullOrEmpty(email?.Trim()) && 
                       email.Contains("@") && 
                       email.Contains(".") &&
                       email.Trim().Length > 5;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Matches the lower-cased context against keywords in a fixed order, and the first hit
        /// wins. "TestFeedback_User_X" gives "user" rather than "test_target", and
        /// "SimulatorFeedback_Admin_Flight" gives "admin". Reordering the checks would change these
        /// tags.
        /// </summary>
        private static string InferTelemetryRecipientType(string? context, string? fallback)
        {
            string normalized = (context ?? string.Empty).ToLowerInvariant();
            if (normalized.Contains("consultant")) return "consultant";
            if (normalized.Contains("admin")) return "admin";
            if (normalized.Contains("client")) return "client";
            if (normalized.Contains("user")) return "user";
            if (normalized.Contains("test")) return "test_target";
            // When no keyword matches, for example a null context or "DirectEmail", the fallback
            // is returned, and "direct" when the fallback is blank.
            return string.IsNullOrWhiteSpace(fallback) ? "direct" : fallback;
        }

        /// <summary>
        /// Reads the environment variable on every call, so a change takes effect without a
        /// restart. Unset or blank means disabled.
        /// </summary>
        private static bool IsLegacySmtpFallbackEnabled()
        {
            string value = Environment.GetEnvironmentVariable("WINDOWS_ENABLE_LEGACY_SMTP");
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            // Only "1", "true" or "yes", in any letter case, enable it. The value is not trimmed,
            // so " true" or "on" leave it disabled.
            return string.Equals(value, "1", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase);
        }

        #endregion

        #region Firestore Integration

        /// <summary>
        /// Create Firestore consultation document - SINGLE SOURCE OF TRUTH for all consultation data
        /// This ensures complete data capture regardless of email delivery issues
        /// </summary>
        private async Task<bool> CreateFirestoreConsultationDocument(string consultationId, string clientName, 
            string clientEmail, string? clientPhone, string? timeZone, string? availabilityInfo, 
            string? studyInfo, string? programInfo, ConsultationPricing lockedPricing, AccountSessionTracker.Snapshot? bookingAccount = null)
        {
            // Builds the field set for the consultation document and makes one Firestore call. Any
            // exception, including from that call, is caught and returned as false so the caller
            // sends no email.
            try
            {
                // Prepare comprehensive additional data structure
                // An absent phone/time zone/availability answer is stored as an empty string.
                string normalizedPhone = string.IsNullOrWhiteSpace(clientPhone) ? string.Empty : clientPhone!.Trim();
                // Blank values become empty strings and others are trimmed, so the document never
                // holds null for these keys. For example, "  EST " is stored as "EST".
                string normalizedTimeZone = string.IsNullOrWhiteSpace(timeZone) ? string.Empty : timeZone!.Trim();
                string normalizedAvailability = string.IsNullOrWhiteSpace(availabilityInfo) ? string.Empty : availabilityInfo!.Trim();
                // Both prices are cast to decimal once here and reused in both dictionaries below,
                // so the nested copy and the top-level fields hold the same values.
                var agreedPrice = (decimal)lockedPricing.EffectivePrice;
                var originalPrice = (decimal)lockedPricing.BasePrice;
                bool isOnSale = lockedPricing.HasActiveSale;

                // A nested copy of the top-level fields plus an ISO 8601 round-trip UTC timestamp
                // ("o" format). It is stored under the "additionalData" key below.
                var additionalData = new Dictionary<string, object>
                {
                    ["clientPhone"] = normalizedPhone,
                    ["timeZone"] = normalizedTimeZone,
                    ["availabilityInfo"] = normalizedAvailability,
                    ["agreedPrice"] = agreedPrice,
                    ["originalPrice"] = originalPrice,
                    ["isOnSale"] = isOnSale,
                    ["requestSource"] = "QuadeLia-Windows",
                    ["submission_timestamp"] = DateTime.UtcNow.ToString("o")
                };

                // Call FirestoreService to create the consultation document
                var additionalFields = new Dictionary<string, object>
                {
                    ["clientPhone"] = normalizedPhone,
                    ["timeZone"] = normalizedTimeZone,
                    ["availabilityInfo"] = normalizedAvailability,
                    ["agreedPrice"] = agreedPrice,
                    ["originalPrice"] = originalPrice,
                    ["isOnSale"] = isOnSale,
                    ["requestSource"] = "QuadeLia-Windows",
                    ["additionalData"] = additionalData,
                    // Initialize with empty emails history - will be populated as emails are sent
                    ["emailsSent"] = new List<object>(),
                    ["emailsStatus"] = "pending"
                };

                // Single call - no redundant data preparation, no exposed credentials
                bool success = await _firestore.CreateConsultationDocumentForAccountAsync(
                    bookingAccount,
                    consultationId,
                    clientName,
                    clientEmail,
                    studyInfo,
                    programInfo,
                    additionalFields
                );

                // Passes Firestore's result through unchanged. The caller uses it to decide
                // whether any email goes out.
                return success;
            }
            catch (Exception ex)
            {
                // Records only whether a client email was given, never the address, and then
                // reports failure.
                _telemetry?.TrackException(ex, new Dictionary<string, string>
                {
                    ["operation"] = "CreateFirestoreConsultationDocument",
                    ["consultation_id"] = consultationId,
                    ["client_email_provided"] = (!string.IsNullOrWhiteSpace(clientEmail)).ToString().ToLowerInvariant()
                });
                return false;
            }
        }

        #endregion
    }
}
