/*
 * Sends a MIME message over SMTP and runs two scripted batches of feedback submissions that report
 * pass or fail. SendViaSmtpAsync connects, authenticates with configured credentials, sends and
 * disconnects, recording the current step in a stage string so a failure can be reported against
 * the step that threw. On success it records the duration to health monitoring and telemetry; on
 * failure it records the error, passes the details to LogSmtpErrorToFirestore and then hands off
 * to SimulateFirebaseEmail. The two test-suite methods loop over fixed cases, call a submit method
 * for each, collect per-case results in a dictionary and send one summary telemetry event. Each
 * case has its own try/catch, so a case that throws is marked failed without stopping the rest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using MimeKit;
using MailKit.Net.Smtp;
using MailKit.Security;
using Sentry;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.DataContracts;
using Newtonsoft.Json;
using System.Net.Security;

namespace QuadeLia.Services
{
    public partial class EmailService
    {
        /// <summary>
        /// Opens a fresh SMTP connection on each call and returns true only when every step through
        /// disconnect completes. Any exception, including one raised while disconnecting after the
        /// message was sent, goes to the failure path. That path returns whatever
        /// SimulateFirebaseEmail returns, so it does not always return false.
        /// </summary>
        private async Task<bool> SendViaSmtpAsync(MimeMessage message, string emailType, string emailId)
        {
            // A null id is replaced so the telemetry dictionaries and the error-log call never
            // receive a null value; this replacement is used below everywhere in place of emailId.
            string resolvedEmailId = emailId ?? "UNKNOWN";
            // Taken before the client is created, so both the success and failure durations
            // include connect and authentication time, not only the send.
            DateTime smtpStartTime = DateTime.UtcNow;
            // Updated before each awaited SMTP step so the catch block can tell which step threw;
            // if creating the client fails, the value stays "Initializing".
            string operationStage = "Initializing";
            // Assigned only in the catch block, where it becomes the error text for telemetry, the
            // error log and SimulateFirebaseEmail.
            string lastError;
            
            try
            {
                // The using declaration disposes the client whenever the try block exits, by
                // return or by exception, so a connection left open by a failed step is still
                // released.
                using var smtpClient = new SmtpClient();
                
                // Connect to Gmail SMTP server
                operationStage = "Connecting";
                // Port 587 with StartTls opens a plain connection and upgrades it to TLS before
                // credentials are sent. The host and port are repeated as literals in the
                // telemetry below, so changing one means changing those as well.
                await smtpClient.ConnectAsync("smtp.gmail.com", 587, SecureSocketOptions.StartTls);
                
                // Authenticate using app-specific password
                operationStage = "Authenticating";
                // The stage is set first, so a rejected login is reported as "authenticating"
                // rather than "connecting".
                await smtpClient.AuthenticateAsync(_config.GmailUsername, _config.GmailAppPassword);
                
                operationStage = "Sending";
                await smtpClient.SendAsync(message);
                
                operationStage = "Disconnecting";
                // Passing true sends QUIT before the socket closes; a failure here still counts as
                // a failed delivery even though SendAsync has already returned.
                await smtpClient.DisconnectAsync(true);
                
                // Measured after disconnect, so the reported time covers the whole session.
                TimeSpan smtpDuration = DateTime.UtcNow - smtpStartTime;
                
                // Track successful SMTP delivery
                _healthMonitoring?.TrackEmailEvent(true, null, emailType, smtpDuration.TotalMilliseconds);
                
                // Enhanced Application Insights: SMTP delivery success tracking
                _telemetry?.TrackEvent("smtp_send_success", new Dictionary<string, string>
                {
                    { "id", resolvedEmailId },
                    { "email_type", emailType },
                    { "scenario", "smtp_send_success" },
                    { "delivery_method", "SMTP" },
                    { "smtp_server", "smtp.gmail.com" },
                    { "smtp_port", "587" },
                    { "security", "StartTls" },
                    { "platform", "Windows" },
                    { "source", "SendEmailMessage" }
                }, new Dictionary<string, double>
                {
                    { "smtp_duration_ms", smtpDuration.TotalMilliseconds }
                });
                
                // This is the _telemetry overload, which takes the type, success flag, error and
                // properties in that order. The health-monitoring call above is a different method
                // whose arguments start with the success flag.
                _telemetry?.TrackEmailEvent(emailType, true, null, new Dictionary<string, string>
                {
                    { "EmailId", resolvedEmailId },
                    { "DeliveryMethod", "SMTP" },
                    { "SMTPServer", "smtp.gmail.com" }
                });

                // Reached only when connect, authenticate, send and disconnect have all completed
                // without an exception.
                return true;
            }
            catch (Exception ex)
            {
                // Duration up to the failure; for example, a rejection during authentication gives
                // the time spent connecting plus authenticating.
                TimeSpan smtpDuration = DateTime.UtcNow - smtpStartTime;
                // The category is computed once and reused for health monitoring, the telemetry
                // properties and the error log, so all three agree.
                string errorCategory = DetermineSmtpErrorType(ex);
                // The stage is lower-cased into the message; for example, a throw inside
                // AuthenticateAsync gives "SMTP authenticating failed: " followed by the exception
                // message.
                lastError = $"SMTP {operationStage.ToLowerInvariant()} failed: {ex.Message}";
                
                _healthMonitoring?.TrackEmailEvent(false, errorCategory, emailType, smtpDuration.TotalMilliseconds);
                
                // Enhanced Application Insights: SMTP delivery failure tracking
                var failureProperties = new Dictionary<string, string>
                {
                    { "id", resolvedEmailId },
                    { "email_type", emailType },
                    { "scenario", "smtp_send_failure" },
                    { "smtp_operation", operationStage.ToLowerInvariant() },
                    { "smtp_server", "smtp.gmail.com" },
                    { "smtp_port", "587" },
                    { "error_type", ex.GetType().Name },
                    { "error_category", errorCategory },
                    { "error_message", ex.Message ?? "Unknown SMTP error" },
                    { "platform", "Windows" },
                    { "source", "SendEmailMessage_SMTP" },
                    { "has_inner_exception", (ex.InnerException != null).ToString().ToLowerInvariant() }
                };
                
                // Add inner exception details if available
                if (ex.InnerException != null)
                {
                    // These keys are added only when an inner exception exists, so readers must
                    // treat them as optional; has_inner_exception is always present as "true" or
                    // "false".
                    failureProperties["inner_exception_type"] = ex.InnerException.GetType().Name;
                    failureProperties["inner_exception_message"] = ex.InnerException.Message ?? "Unknown inner error";
                }
                
                // The metric name says "before error" because the duration is cut at the catch,
                // not at the end of a completed session.
                _telemetry?.TrackEvent("smtp_send_failure", failureProperties, new Dictionary<string, double>
                {
                    { "smtp_duration_before_error_ms", smtpDuration.TotalMilliseconds }
                });
                
                // The same property dictionary goes on both the failure event and the exception
                // record, so the two can be matched by id and category.
                _telemetry?.TrackException(ex, failureProperties);
                
                // DeliveryMethod is "SMTP_Failed" here and "SMTP" on success, which lets queries
                // split the two outcomes of this same call.
                _telemetry?.TrackEmailEvent(emailType, false, lastError, new Dictionary<string, string>
                {
                    { "EmailId", resolvedEmailId },
                    { "DeliveryMethod", "SMTP_Failed" },
                    { "SMTPServer", "smtp.gmail.com" },
                    { "ErrorType", ex.GetType().Name }
                });

                // Only the first To address is reported; "unknown" is used if the list is empty or
                // its first entry is not a MailboxAddress, such as a group.
                var recipientEmail = (message.To.FirstOrDefault() as MailboxAddress)?.Address ?? "unknown";
                // A null subject is replaced so the error log always receives text.
                var subject = message.Subject ?? "No Subject";

                // Highlight SMTP errors in Firestore error logs
                await LogSmtpErrorToFirestore(resolvedEmailId, emailType, lastError, errorCategory, ex, recipientEmail, subject);
                
                // LogSmtpErrorToFirestore is awaited just before this line, so if it throws, the
                // exception leaves this catch block and SimulateFirebaseEmail is never called.
                return await SimulateFirebaseEmail(emailType, lastError, resolvedEmailId);
            }
        }

        /// <summary>
        /// Submits four fixed question-feedback cases plus one empty-question case. Returns true
        /// only if all four succeed and the empty-question case returns false. Any exception
        /// outside the per-case handling makes it return false.
        /// </summary>
        public async Task<bool> SendQuestionFeedbackTestSuite(string adminTestEmail, string userTestEmail)
        {
            try
            {
                // Falls back to the configured admin address and then to a placeholder, so
                // adminTest is never null; it is used only in the summary event.
                string adminTest = adminTestEmail ?? _config.AdminEmail ?? "admin-test@example.com";
                // Every submission in this suite, including the edge case, goes to this one user
                // address.
                string userTest = userTestEmail ?? "user-test@example.com";

                // Test Data: Question feedback for different test types
                var testQuestions = new[]
                {
                    new {
                        // Each entry's TestType also produces its result key below, so renaming a
                        // type changes which summary property it is reported under.
                        TestType = "Math Test",
                        Question = "What is the result of 2³ + 4² - √16?",
                        Answers = "A) 16  B) 20  C) 12  D) 18",
                        Correct = "B",
                        Explanation = "2³ = 8, 4² = 16, √16 = 4. Therefore: 8 + 16 - 4 = 20",
                        UserName = "Math Test User"
                    },
                    new {
                        TestType = "Reading Comprehension Test",
                        Question = "Based on the passage, what was the main reason for the character's decision?",
                        Answers = "A) Financial concerns  B) Family pressure  C) Personal growth  D) Career advancement",
                        Correct = "C",
                        Explanation = "The passage clearly states that the character chose this path for personal development and self-improvement.",
                        UserName = "Reading Test User"
                    },
                    new {
                        TestType = "Mechanical Comprehension Test",
                        Question = "If gear A turns clockwise, in which direction will gear C turn?",
                        Answers = "A) Clockwise  B) Counterclockwise  C) It will not turn  D) Cannot determine",
                        Correct = "A",
                        Explanation = "With two intermediate gears, the rotation direction remains the same as the input gear.",
                        UserName = "Mechanical Test User"
                    },
                    new {
                        TestType = "Aviation and Nautical Information Test",
                        Question = "What does the acronym VFR stand for in aviation?",
                        Answers = "A) Visual Flight Regulations  B) Very Fast Response  C) Visual Flight Rules  D) Variable Flight Range",
                        Correct = "C",
                        Explanation = "VFR stands for Visual Flight Rules, which govern flight under visual meteorological conditions.",
                        UserName = "Aviation Test User"
                    }
                };
                
                var testResults = new Dictionary<string, bool>();
                // Starts true and can only be cleared, so one failing case fails the whole suite.
                bool overallSuccess = true;
                
                // Send question feedback for each test type
                foreach (var testCase in testQuestions)
                {
                    // This try keeps a submission that throws from stopping the remaining cases;
                    // that case is recorded as failed instead.
                    try
                    {
                        var testMessage = $"ETAPA 3 TEST - {testCase.TestType} Question Feedback\r\n\r\n" +
                            "This is a comprehensive test of the new question feedback system implemented in ETAPA 3.\r\n\r\n" +
                            "Test Features:\r\n" +
                            "✓ Dual email sending (Admin + User)  \r\n" +
                            "✓ Complete question details integration\r\n" +
                            "✓ Plain text templates (macOS aligned)\r\n" +
                            "✓ SendEmailAsync core integration\r\n" +
                            "✓ Comprehensive telemetry tracking\r\n\r\n" +
                            "Question Details:\r\n" +
                            $"- Type: {testCase.TestType}\r\n" +
                            $"- Question: {testCase.Question}\r\n" +
                            $"- Correct Answer: {testCase.Correct}\r\n" +
                            $"- Generated: {FormatDate()} {FormatTime()}\r\n\r\n" +
                            "This validates that both the admin report (with full question details) and user confirmation emails are sent correctly with proper content formatting.";
                        
                        // The trailing true is passed for every loop case and for the edge case
                        // alike.
                        bool success = await SubmitTestQuestionFeedback(
                            testCase.TestType,
                            testCase.Question,
                            testCase.Answers,
                            testCase.Correct,
                            testCase.Explanation,
                            userTest,
                            testCase.UserName,
                            testMessage,
                            true
                        );
                        
                        // Removes the spaces and then every "Test". For example, "Math Test"
                        // becomes "MathTest" and then "Math", and "Aviation and Nautical
                        // Information Test" becomes "AviationandNauticalInformation". These must
                        // match the keys read in the summary event, or that property reports
                        // false.
                        var testKey = testCase.TestType.Replace(" ", "").Replace("Test", "");
                        testResults[testKey] = success;
                        
                        // A false result fails the suite but, unlike an exception, still waits
                        // through the 500 ms pause before the next case.
                        if (!success)
                        {
                            overallSuccess = false;
                        }
                        
                        // Small delay between email submissions
                        await Task.Delay(500);
                    }
                    catch (Exception ex)
                    {
                        // Uses the same key derivation as above, so a case that throws sets its
                        // slot to false; this path skips the pause.
                        var testKey = testCase.TestType.Replace(" ", "").Replace("Test", "");
                        testResults[testKey] = false;
                        overallSuccess = false;
                        
                        // Records the exception with the derived key, such as "Math", rather than
                        // the full test type.
                        _telemetry?.TrackException(ex, new Dictionary<string, string>
                        {
                            { "Operation", "SendQuestionFeedbackTestSuite" },
                            { "TestType", testKey },
                            { "TestSuiteType", "Etapa3_QuestionFeedback" }
                        });
                    }
                }
                
                // Test edge cases
                var edgeCaseResult = await SubmitTestQuestionFeedback(
                    "Math Test",
                    "", // Empty question to test validation
                    "A) Option A  B) Option B",
                    "A",
                    "Test explanation",
                    userTest,
                    "Edge Case Test User",
                    "ETAPA 3 TEST - Edge case with empty question text. Should fail gracefully.",
                    true
                );
                
                // Stored inverted, so true means the empty question was rejected as expected; the
                // summary's EdgeCase_Success reports this inverted value.
                testResults["EdgeCase_EmptyQuestion"] = !edgeCaseResult; // Should fail
                if (edgeCaseResult)
                {
                    overallSuccess = false; // Unexpected success
                }
                
                // Sends one summary event per run. GetValueOrDefault reports false for any key
                // never written, and null is passed because no metrics are sent.
                _telemetry?.TrackEvent("EmailService_QuestionFeedbackSuite_Etapa3", new Dictionary<string, string>
                {
                    { "OverallSuccess", overallSuccess.ToString() },
                    { "Math_Success", testResults.GetValueOrDefault("Math", false).ToString() },
                    { "ReadingComprehension_Success", testResults.GetValueOrDefault("ReadingComprehension", false).ToString() },
                    { "MechanicalComprehension_Success", testResults.GetValueOrDefault("MechanicalComprehension", false).ToString() },
                    { "AviationandNauticalInformation_Success", testResults.GetValueOrDefault("AviationandNauticalInformation", false).ToString() },
                    { "EdgeCase_Success", testResults.GetValueOrDefault("EdgeCase_EmptyQuestion", false).ToString() },
                    { "AdminTestEmailProvided", (!string.IsNullOrWhiteSpace(adminTest)).ToString().ToLowerInvariant() },
                    { "UserTestEmailProvided", (!string.IsNullOrWhiteSpace(userTest)).ToString().ToLowerInvariant() },
                    { "TestSuiteType", "Etapa3_QuestionFeedback" },
                    { "Platform", "Windows" }
                }, null);
                
                return overallSuccess;
            }
            catch (Exception ex)
            {
                // Reached only for exceptions outside the per-case try blocks, such as one from
                // the edge-case submission or the summary event; results collected so far are not
                // reported.
                _telemetry?.TrackException(ex, new Dictionary<string, string>
                {
                    { "Operation", "SendQuestionFeedbackTestSuite" },
                    { "TestSuiteType", "Etapa3_QuestionFeedback" }
                });
                return false;
            }
        }

        /// <summary>
        /// Submits feedback for four fixed simulator codes plus one case with an invalid user
        /// address, and returns true only if all five calls return true. Unlike the question suite,
        /// this edge case is expected to succeed.
        /// </summary>
        public async Task<bool> SendSimulatorFeedbackTestSuite(string adminTestEmail, string userTestEmail)
        {
            try
            {
                // Same fallback chain as the question suite; adminTest is used only in the summary
                // event.
                string adminTest = adminTestEmail ?? _config.AdminEmail ?? "admin-test@example.com";
                string userTest = userTestEmail ?? "user-test@example.com";

                // Test Data with different simulator types
                var simulatorTypes = new[] { "DLT", "UAV", "TI", "RC" };
                // Keyed directly by simulator code, so the summary lookups match these keys
                // without any conversion.
                var testResults = new Dictionary<string, bool>();
                bool overallSuccess = true;
                
                // Send test messages for each simulator type
                foreach (var simulatorType in simulatorTypes)
                {
                    try
                    {
                        // Built inside the loop, so the generated date and time reflect when each
                        // case runs.
                        var testMessage = $"ETAPA 2 TEST - {simulatorType} Simulator Feedback\r\n\r\n" +
                            "This is a comprehensive test of the new dual-email system implemented in ETAPA 2.\r\n\r\n" +
                            "Test Features:\r\n" +
                            "✓ Dual email sending (Admin + User)\r\n" +
                            "✓ Plain text templates (macOS aligned)\r\n" +
                            "✓ SendEmailAsync core integration\r\n" +
                            "✓ Comprehensive error tracking\r\n" +
                            "✓ Application Insights telemetry\r\n\r\n" +
                            "Test Data:\r\n" +
                            $"- Simulator: {simulatorType}\r\n" +
                            "- Email System: MailKit/MimeKit\r\n" +
                            "- Template Format: Plain Text (macOS aligned)\r\n" +
                            $"- Generated: {FormatDate()} {FormatTime()}\r\n\r\n" +
                            "This test validates that both the admin report and user confirmation emails are sent correctly with proper content formatting.";
                        
                        // The trailing true is passed for every loop case, while the edge case
                        // below passes false.
                        bool success = await SubmitSimulatorFeedback(
                            simulatorType,
                            userTest,
                            $"Test User - {simulatorType}",
                            testMessage,
                            true
                        );
                        
                        testResults[simulatorType] = success;
                        
                        // As in the question suite, a false result still waits through the pause,
                        // while a thrown case does not.
                        if (!success)
                        {
                            overallSuccess = false;
                        }
                        
                        // Small delay between email submissions
                        await Task.Delay(500);
                    }
                    catch (Exception ex)
                    {
                        // A submission that throws gets the same false entry as one that returns
                        // false; only the telemetry below tells them apart.
                        testResults[simulatorType] = false;
                        overallSuccess = false;
                        
                        _telemetry?.TrackException(ex, new Dictionary<string, string>
                        {
                            { "Operation", "SendSimulatorFeedbackTestSuite" },
                            { "SimulatorType", simulatorType },
                            { "TestType", "Etapa2_SimulatorFeedback" }
                        });
                    }
                }
                
                // Test edge case with an invalid user email
                var edgeCaseResult = await SubmitSimulatorFeedback(
                    "UAV",
                    "invalid-email", // Invalid email to test validation
                    "Edge Case Test User",
                    "ETAPA 2 TEST - Edge case with invalid user email. Only admin should receive this.",
                    false
                );
                
                // Stored as returned, not inverted: true means the call with an invalid user
                // address still reported success.
                testResults["EdgeCase_InvalidEmail"] = edgeCaseResult;
                
                // This should succeed since admin email is valid, even if user email is invalid
                if (!edgeCaseResult)
                {
                    overallSuccess = false;
                }
                
                // Summary property names follow the simulator codes; a code added to the array
                // also needs a line here, or it is never reported.
                _telemetry?.TrackEvent("EmailService_SimulatorTestSuite_Etapa2", new Dictionary<string, string>
                {
                    { "OverallSuccess", overallSuccess.ToString() },
                    { "DLT_Success", testResults.GetValueOrDefault("DLT", false).ToString() },
                    { "UAV_Success", testResults.GetValueOrDefault("UAV", false).ToString() },
                    { "TI_Success", testResults.GetValueOrDefault("TI", false).ToString() },
                    { "RC_Success", testResults.GetValueOrDefault("RC", false).ToString() },
                    { "EdgeCase_Success", testResults.GetValueOrDefault("EdgeCase_InvalidEmail", false).ToString() },
                    { "AdminTestEmailProvided", (!string.IsNullOrWhiteSpace(adminTest)).ToString().ToLowerInvariant() },
                    { "UserTestEmailProvided", (!string.IsNullOrWhiteSpace(userTest)).ToString().ToLowerInvariant() },
                    { "TestType", "Etapa2_SimulatorFeedbackSuite" },
                    { "Platform", "Windows" }
                }, null);
                
                return overallSuccess;
            }
            catch (Exception ex)
            {
                // Handles exceptions from the edge-case call or the summary event; per-case
                // results collected so far are dropped.
                _telemetry?.TrackException(ex, new Dictionary<string, string>
                {
                    { "Operation", "SendSimulatorFeedbackTestSuite" },
                    { "TestType", "Etapa2_SimulatorFeedback" }
                });
                return false;
            }
        }
    }
}
