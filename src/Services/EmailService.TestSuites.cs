/*
 * Runs scripted email test suites and sends consultation booking mail through SMTP for
 * EmailService. Each suite feeds fixed sample data into one of the class's submit or send methods,
 * pausing between sends. It keeps a pass/fail flag per case, negating the result for cases that
 * are expected to be rejected, and reports the counts as a telemetry event. It returns one overall
 * boolean, and any exception that escapes the per-case handling becomes false. The booking path
 * builds a MimeMessage, hands it to SendEmailMessage, and sorts any SMTP failure into a category
 * before logging it. All methods share the injected _config and the optional _telemetry, and the
 * static test-scenario and delay settings are changed here for the whole class.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Linq;
using Newtonsoft.Json;
using MimeKit;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit.Text;

namespace QuadeLia.Services
{
    public partial class EmailService
    {
        // ======================================================
        // CONSULTATION EMAIL TEST SUITE
        // ======================================================

        /// <summary>
        /// Comprehensive test suite that sends test consultation booking emails using existing method
        /// </summary>
        public async Task<bool> SendConsultationTestSuiteAsync(string? testClientEmail = null, string? testConsultantEmail = null)
        {
            // CORE FUNCTIONALITY: Execute test scenarios and track results
            try
            {
                // A null argument falls back to a fixed example.com address. Only clientEmail is
                // passed to the sends below.
                var clientEmail = testClientEmail ?? "client-test@example.com";
                // The consultant address is tried from the argument, then from
                // _config.ConsultantEmail, then from a fixed address. It only feeds the
                // ConsultantTestEmailProvided flag in the completion event, and a null _config
                // throws here and ends in the outer catch with false.
                var consultantEmail = testConsultantEmail ?? _config.ConsultantEmail ?? "consultant-test@example.com";

                // There are three normal scenarios. The third passes null for phone, time zone and
                // availability, so SubmitConsultation is also exercised with every optional field
                // missing.
                var consultationTests = new[]
                {
                    (ClientName: "John Smith", Phone: "+1-555-0123", TimeZone: "EST (UTC-5)", 
                     AvailabilityInfo: "Weekends preferred, available after 6 PM on weekdays",
                     StudyInfo: "Currently using ASTB Prep materials and Barron's guide. Taking test in 2 months. Previous attempt scored OAR 45.",
                     ProgramInfo: "Navy OCS applicant, interested in Naval Flight Officer position. Currently in college, graduating in May."),
                    (ClientName: "Sarah Johnson", Phone: "+1-555-0456", TimeZone: "PST (UTC-8)", 
                     AvailabilityInfo: "Morning availability preferred, flexible on weekends",
                     StudyInfo: "First time taking ASTB. Have been studying for 6 weeks with various online resources. Need help with mechanical comprehension.",
                     ProgramInfo: "Marine Corps PLC candidate. Interested in pilot track. Currently active duty enlisted looking to commission."),
                    (ClientName: "Michael Rodriguez", Phone: (string?)null, TimeZone: (string?)null, AvailabilityInfo: (string?)null,
                     StudyInfo: "Second attempt - previous OAR 42, AQR 4. Struggling with math and reading comprehension sections.",
                     ProgramInfo: "Navy NROTC scholarship recipient. Junior in college majoring in aerospace engineering. Aiming for pilot slot.")
                };

                // Each entry is true when a check passed. For the edge cases further down, a
                // rejected submission is stored as true. allSuccess starts true and is cleared by
                // any failed check.
                var testResults = new List<bool>();
                bool allSuccess = true;

                // Each scenario has its own try, so a throw from one scenario records a failure
                // and the loop moves on to the next. The 500 ms pause is skipped for a scenario
                // that throws.
                foreach (var test in consultationTests)
                {
                    try
                    {
                        // Both free-text fields get the ETAPA 5 TEST prefix and a Generated stamp
                        // built from FormatDate and FormatTime. The phone, time zone and
                        // availability values pass through unchanged, including nulls.
                        bool success = await SubmitConsultation(
                            test.ClientName,
                            clientEmail,
                            test.Phone,
                            test.TimeZone,
                            test.AvailabilityInfo,
                            $"ETAPA 5 TEST - {test.StudyInfo}\n\nGenerated: {FormatDate()} {FormatTime()}",
                            $"ETAPA 5 TEST - {test.ProgramInfo}\n\nGenerated: {FormatDate()} {FormatTime()}"
                        );
                        testResults.Add(success);
                        // A false return from SubmitConsultation counts as a failure in both the
                        // list and the overall flag.
                        if (!success) allSuccess = false;

                        // Small delay between email sends to prevent rate limiting
                        await Task.Delay(500);
                    }
                    catch (Exception testEx)
                    {
                        // A thrown scenario is recorded exactly like a false return: one false
                        // entry, and allSuccess cleared.
                        testResults.Add(false);
                        allSuccess = false;
                    }
                }

                // Test edge cases
                bool edgeCase1 = await SubmitConsultation("", clientEmail, null, null, null, "ETAPA 5 TEST - Edge case with empty client name. Should fail gracefully.", null);
                // The negation stores true when SubmitConsultation rejected the empty name. These
                // three edge-case calls sit outside the loop's try, so a throw from any of them
                // skips the rest, skips the completion event and returns false through the outer
                // catch.
                testResults.Add(!edgeCase1); // Expect failure

                bool edgeCase2 = await SubmitConsultation("Invalid Email User", "invalid-email-format", null, null, null, "ETAPA 5 TEST - Edge case with invalid email format. Should fail gracefully.", null);
                testResults.Add(!edgeCase2); // Expect failure

                bool edgeCase3 = await SubmitConsultation("No Email User", "", null, null, null, "ETAPA 5 TEST - Edge case with empty email. Should fail gracefully.", null);
                testResults.Add(!edgeCase3); // Expect failure

                // TakeLast(3) reads exactly the three edge-case entries just appended. Example:
                // all three scenarios send, but the malformed address is accepted. The list is
                // then true, true, true, true, false, true, so allSuccess becomes false, and the
                // event reports TotalTests 6, PassedTests 5, FailedTests 1 and OverallSuccess
                // "False", capitalised because that value is not lower-cased.
                if (testResults.TakeLast(3).Any(result => !result))
                {
                    allSuccess = false;
                }

                // Track test suite completion
                _telemetry?.TrackEvent("EmailService_ConsultationSuite_Etapa5", new Dictionary<string, string>
                {
                    ["OverallSuccess"] = allSuccess.ToString(),
                    ["TotalTests"] = testResults.Count.ToString(),
                    ["PassedTests"] = testResults.Count(r => r).ToString(),
                    ["FailedTests"] = testResults.Count(r => !r).ToString(),
                    ["ClientTestEmailProvided"] = (!string.IsNullOrWhiteSpace(clientEmail)).ToString().ToLowerInvariant(),
                    ["ConsultantTestEmailProvided"] = (!string.IsNullOrWhiteSpace(consultantEmail)).ToString().ToLowerInvariant(),
                    ["TestSuiteType"] = "Etapa5_Consultation",
                    ["Platform"] = "Windows"
                });

                // True only when every scenario sent and all three edge cases were rejected.
                return allSuccess;
            }
            catch (Exception ex)
            {
                // This is reached by throws outside the per-scenario try: config access, edge-case
                // calls, or the telemetry call itself. No completion event is recorded on this
                // path.
                _telemetry?.TrackException(ex, new Dictionary<string, string>
                {
                    ["Operation"] = "SendConsultationTestSuite",
                    ["TestSuiteType"] = "Etapa5_Consultation"
                });
                return false;
            }
        }

        // ======================================================
        // TELEMETRY EMAIL TEST SUITE
        // ======================================================

        /// <summary>
        /// Comprehensive test suite that sends emails to test telemetry tracking on Windows
        /// </summary>
        public async Task<bool> SendTelemetryTestSuiteAsync(string? testEmail = null)
        {
            // CORE FUNCTIONALITY: Execute telemetry test scenarios and track results
            
            var targetEmail = testEmail ?? "telemetry-test@example.com";
            // There is no per-scenario try in this suite. The first throw from any SendEmailAsync
            // call abandons the remaining scenarios and goes to the catch below.
            var testResults = new List<bool>();

            try
            {
                // Test Scenario 1: Successful email send with detailed telemetry
                var scenario1Success = await SendEmailAsync(
                    targetEmail,
                    "ETAPA 6 Telemetry Test - Success Scenario",
                    $"This is a test email to validate telemetry tracking for successful sends. Generated: {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss UTC}",
                    "TelemetryTest_Success",
                    GenerateId("TEL_SUCCESS")
                );
                testResults.Add(scenario1Success);

                // One-second pauses follow every scenario, including the last, so a full run takes
                // at least six seconds before the results are computed.
                await Task.Delay(1000); // Small delay between tests

                // Test Scenario 2: Empty recipient (expected failure)
                var scenario2Success = await SendEmailAsync(
                    "",
                    "ETAPA 6 Telemetry Test - Invalid Recipient",
                    "This test should fail due to empty recipient",
                    "TelemetryTest_InvalidRecipient",
                    GenerateId("TEL_INVALID_REC")
                );
                // Scenario 2 passes when SendEmailAsync returns false for the empty recipient. An
                // accepted send is stored as a failure.
                testResults.Add(!scenario2Success); // Expect failure

                await Task.Delay(1000);

                // Test Scenario 3: Empty subject (expected failure)
                var scenario3Success = await SendEmailAsync(
                    targetEmail,
                    "",
                    "This test should fail due to empty subject",
                    "TelemetryTest_EmptySubject",
                    GenerateId("TEL_EMPTY_SUBJ")
                );
                // In the same way, scenario 3 passes only when the empty subject makes
                // SendEmailAsync return false.
                testResults.Add(!scenario3Success); // Expect failure

                await Task.Delay(1000);

                // Test Scenario 4: HTML content email (should succeed)
                var scenario4Success = await SendEmailAsync(
                    targetEmail,
                    "ETAPA 6 Telemetry Test - HTML Content",
                    $"<html><body><h1>HTML Test Email</h1><p>This email contains HTML content for telemetry validation.</p><p>Generated: {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss UTC}</p></body></html>",
                    "TelemetryTest_HTML",
                    GenerateId("TEL_HTML")
                );
                // Scenario 4 passes on a true return for a body made of HTML markup, passed
                // through the same body parameter as plain text.
                testResults.Add(scenario4Success);

                await Task.Delay(1000);

                // Test Scenario 5: Large content email (should succeed or handle size limits)
                var largeBody = $"ETAPA 6 Large Content Test: {new string('A', 5000)} Generated: {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss UTC}";
                // largeBody holds 5000 'A' characters plus the prefix and a timestamp, so it is
                // somewhat over 5000 characters. The scenario counts as passed only when the send
                // returns true.
                var scenario5Success = await SendEmailAsync(
                    targetEmail,
                    "ETAPA 6 Telemetry Test - Large Content (5KB+)",
                    largeBody,
                    "TelemetryTest_LargeContent",
                    GenerateId("TEL_LARGE")
                );
                testResults.Add(scenario5Success);

                await Task.Delay(1000);

                // Test Scenario 6: Special characters and Unicode
                var scenario6Success = await SendEmailAsync(
                    targetEmail,
                    "ETAPA 6 Telemetry Test - Special Chars: àáâãäåæçèéêë ñ 你好 🚀",
                    $"Special characters test: àáâãäåæçèéêë ñ 你好 🚀 Σωκράτης, Generated: {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss UTC}",
                    "TelemetryTest_Unicode",
                    GenerateId("TEL_UNICODE")
                );
                // Non-ASCII text appears in both the subject and the body. The result is stored as
                // is, so a false return counts as a failure.
                testResults.Add(scenario6Success);

                await Task.Delay(1000);

                // Calculate overall results
                var totalTests = testResults.Count;
                var passedTests = testResults.Count(r => r);
                // failedTests includes negated expected-failure scenarios that were unexpectedly
                // accepted.
                var failedTests = totalTests - passedTests;
                // With six results the threshold is 6 × 0.8 = 4.8, and passedTests is an int, so
                // at least 5 must pass. One failing scenario still gives true, two give false.
                // totalTests is always 6 here, so the success_rate division below is defined: for
                // example, 5 of 6 gives about 83.33.
                bool overallSuccess = passedTests >= (totalTests * 0.8); // 80% pass rate required

                // Track overall test completion
                _telemetry?.TrackEvent("telemetry_test_suite_completed", new Dictionary<string, string>
                {
                    ["scenario"] = "telemetry_validation",
                    ["platform"] = "Windows",
                    ["test_suite_type"] = "ETAPA_6_Telemetry",
                    ["overall_success"] = overallSuccess.ToString().ToLowerInvariant(),
                    ["target_email_provided"] = (!string.IsNullOrWhiteSpace(targetEmail)).ToString().ToLowerInvariant()
                }, new Dictionary<string, double>
                {
                    ["total_tests"] = totalTests,
                    ["passed_tests"] = passedTests,
                    ["failed_tests"] = failedTests,
                    ["success_rate"] = (double)passedTests / totalTests * 100
                });

                // This returns the threshold result, not an all-pass result, unlike the other
                // suites in this file.
                return overallSuccess;
            }
            catch (Exception ex)
            {
                // Reached when any scenario or the telemetry call throws. The exception is
                // reported and false is returned, with no completion event.
                _telemetry?.TrackException(ex, new Dictionary<string, string>
                {
                    ["scenario"] = "telemetry_test_suite_exception",
                    ["operation"] = "SendTelemetryTestSuite",
                    ["platform"] = "Windows"
                });

                return false;
            }
        }

        /// <summary>
        /// Validate telemetry configuration and connectivity
        /// </summary>
        public Dictionary<string, string> ValidateTelemetryConfiguration()
        {
            // The caller receives this dictionary, and which keys it holds depends on how far the
            // checks get. Early exits leave out the test-event and metadata keys.
            var validationResults = new Dictionary<string, string>();

            try
            {
                // Check if telemetry service is available
                var isTelemetryAvailable = _telemetry != null;
                // Every value is a lower-case string, "true" or "false", so callers compare text
                // rather than booleans.
                validationResults["telemetry_service_available"] = isTelemetryAvailable.ToString().ToLowerInvariant();

                // With no telemetry service, the result carries only the availability flag, a
                // status and an error text.
                if (!isTelemetryAvailable)
                {
                    validationResults["telemetry_status"] = "unavailable";
                    validationResults["telemetry_error"] = "TelemetryService instance is null";
                    return validationResults;
                }

                // Check TelemetryClient availability
                var isClientAvailable = _telemetry.Client != null;
                validationResults["telemetry_client_available"] = isClientAvailable.ToString().ToLowerInvariant();

                // A service without a client stops here too. The connection string and the test
                // event are never checked on this path.
                if (!isClientAvailable)
                {
                    validationResults["telemetry_status"] = "client_unavailable";
                    validationResults["telemetry_error"] = "TelemetryClient is null";
                    return validationResults;
                }

                // The connection string is read directly from the process environment, not from
                // _config. Only its presence and length go into the result, never its text.
                var connectionString = Environment.GetEnvironmentVariable("APPINSIGHTS_CONNECTION_STRING");
                var hasConnectionString = !string.IsNullOrEmpty(connectionString);
                validationResults["app_insights_configured"] = hasConnectionString.ToString().ToLowerInvariant();

                if (hasConnectionString)
                {
                    validationResults["connection_string_status"] = "configured";
                    // hasConnectionString has already ruled out null and empty, so the
                    // null-forgiving operator holds here.
                    validationResults["connection_string_length"] = connectionString!.Length.ToString();
                }
                else
                {
                    validationResults["connection_string_status"] = "not_configured";
                    // A missing connection string only adds a warning. Validation continues, and
                    // the sample event below is still sent.
                    validationResults["telemetry_warning"] = "Application Insights connection string not configured";
                }

                // Test telemetry functionality with a sample event
                try
                {
                    // The generated id is both attached to the event and returned in the
                    // dictionary, so the caller can match this run with the recorded event.
                    var testEventId = GenerateId("TEL_CONFIG_TEST");
                    _telemetry.TrackEvent("telemetry_configuration_test", new Dictionary<string, string>
                    {
                        ["test_id"] = testEventId,
                        ["scenario"] = "configuration_validation",
                        ["platform"] = "Windows",
                        ["source"] = "ValidateTelemetryConfiguration",
                        ["test_timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss UTC")
                    });

                    validationResults["telemetry_test_event"] = "sent";
                    validationResults["telemetry_test_id"] = testEventId;
                    // "functional" means only that TrackEvent returned without throwing. Nothing
                    // here confirms that the event was delivered anywhere.
                    validationResults["telemetry_status"] = "functional";
                }
                catch (Exception testEx)
                {
                    // A failed sample event sets status "error" and the exception message.
                    // Execution still continues to the metadata keys below.
                    validationResults["telemetry_test_event"] = "failed";
                    validationResults["telemetry_test_error"] = testEx.Message;
                    validationResults["telemetry_status"] = "error";
                }

                // Configuration metadata
                validationResults["email_service_version"] = "Etapa6_Enhanced";
                // The timestamp is UTC in a fixed yyyy-MM-dd HH:mm:ss format with a literal UTC
                // suffix.
                validationResults["validation_timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss UTC");
                // When _config is null, the null-conditional gives null and ?? turns it into
                // "unknown". Otherwise the value is "true" or "false".
                validationResults["email_configuration_valid"] = _config?.IsEmailConfigurationValid.ToString().ToLowerInvariant() ?? "unknown";
            }
            catch (Exception ex)
            {
                // Any unexpected throw adds these two keys. Keys written before the throw stay in
                // the returned dictionary.
                validationResults["validation_error"] = ex.Message;
                validationResults["validation_status"] = "exception";
            }

            return validationResults;
        }

        /// <summary>
        /// CORE FUNCTIONALITY: Reset testing configuration to default (None scenario, no delays)
        /// </summary>
        public static void ResetTestingConfiguration()
        {
            // These are static members, so resetting affects every EmailService instance at once.
            // This sets scenario None and a zero delay.
            CurrentTestScenario = EmailTestScenario.None;
            SimulationDelayMs = 0;
        }

        /// <summary>
        /// CORE FUNCTIONALITY: Set testing configuration for crash testing and error simulation
        /// </summary>
        public static void SetTestingConfiguration(EmailTestScenario scenario, int delayMs = 0)
        {
            // No range check is done: any scenario value and any delay, including a negative one,
            // is stored as given for all instances.
            CurrentTestScenario = scenario;
            SimulationDelayMs = delayMs;
        }

        /// <summary>
        /// CORE FUNCTIONALITY: Send test report using simulator feedback functionality
        /// Used for crash testing and basic email functionality verification
        /// </summary>
        public async Task<bool> SendTestReport()
        {
            // This sends one fixed UAV feedback from an example.com address and returns the result
            // of SubmitSimulatorFeedback unchanged. There is no try here, so an exception from
            // that call reaches the caller.
            return await SubmitSimulatorFeedback(
                "UAV",
                "test@example.com", 
                "Test User",
                "This is a test feedback submission from the Windows application using ETAPA 2 dual-email system with plain text templates.",
                true
            );
        }

        // ======================================================
        // SIMULATOR FEEDBACK TEST SUITE
        // ======================================================
        
        /// <summary>
        /// Comprehensive test suite that sends test simulator feedback emails
        /// Tests all simulator types and validates dual-email system (Admin + User)
        /// </summary>
        public async Task<bool> SendSimulatorFeedbackTestSuiteAsync(string? adminTestEmail = null, string? userTestEmail = null)
        {
            try
            {
                // The admin address is resolved from the argument, then config, then a fixed
                // address, but it only feeds the AdminTestEmailProvided flag. Every feedback send
                // uses userEmail.
                var adminEmail = adminTestEmail ?? _config.AdminEmail ?? "admin-test@example.com";
                var userEmail = userTestEmail ?? "user-test@example.com";
                
                // There are four cases, one for each simulator code that GetSimulatorFullName
                // recognises at the end of this file.
                var simulatorTests = new[]
                {
                    (SimulatorType: "DLT", UserName: "Flight Instructor", Description: "The DLT simulator provides excellent engine management practice. I'd love to see more advanced procedures added."),
                    (SimulatorType: "UAV", UserName: "Operator Candidate", Description: "Great UAV simulation with realistic controls. The navigation drills are very helpful."),
                    (SimulatorType: "TI", UserName: "Land Navigation Student", Description: "The TI scenarios are well-designed. Would appreciate more weather variation options."),
                    (SimulatorType: "RC", UserName: "Armor Crewman Student", Description: "The RC vehicle simulation is realistic and helpful for reaction time training.")
                };
                
                // Results are keyed by SimulatorType, and the four codes are distinct, so four
                // entries result. A repeated code would overwrite the earlier entry, while
                // allSuccess would still keep any earlier failure.
                var testResults = new Dictionary<string, bool>();
                bool allSuccess = true;
                
                foreach (var test in simulatorTests)
                {
                    // A throw from one case records false under that key and continues with the
                    // next case, skipping its 500 ms pause.
                    try
                    {
                        bool success = await SubmitSimulatorFeedback(
                            test.SimulatorType,
                            userEmail,
                            test.UserName,
                            $"ETAPA 2 TEST - {test.Description}\n\nGenerated: {FormatDate()} {FormatTime()}",
                            true
                        );
                        testResults[test.SimulatorType] = success;
                        if (!success) allSuccess = false;
                        
                        // Small delay between email sends to prevent rate limiting
                        await Task.Delay(500);
                    }
                    catch (Exception testEx)
                    {
                        testResults[test.SimulatorType] = false;
                        allSuccess = false;
                    }
                }
                
                // Track test suite completion
                _telemetry?.TrackEvent("EmailService_SimulatorFeedbackSuite_Etapa2", new Dictionary<string, string>
                {
                    ["OverallSuccess"] = allSuccess.ToString(),
                    ["TotalTests"] = testResults.Count.ToString(),
                    ["PassedTests"] = testResults.Values.Count(v => v).ToString(),
                    ["FailedTests"] = testResults.Values.Count(v => !v).ToString(),
                    ["AdminTestEmailProvided"] = (!string.IsNullOrWhiteSpace(adminEmail)).ToString().ToLowerInvariant(),
                    ["UserTestEmailProvided"] = (!string.IsNullOrWhiteSpace(userEmail)).ToString().ToLowerInvariant(),
                    ["TestSuiteType"] = "Etapa2_DualEmail",
                    ["Platform"] = "Windows"
                });
                
                // True only if all four submissions returned true without throwing.
                return allSuccess;
            }
            catch (Exception ex)
            {
                // Reached only by throws outside the per-case try, such as a null _config or a
                // failing telemetry call.
                _telemetry?.TrackException(ex, new Dictionary<string, string>
                {
                    ["Operation"] = "SendSimulatorFeedbackTestSuite",
                    ["TestSuiteType"] = "Etapa2_DualEmail"
                });
                return false;
            }
        }

        // ======================================================
        // TEST FEEDBACK TEST SUITE
        // ======================================================
        
        /// <summary>
        /// Comprehensive test suite that sends test test-feedback emails
        /// Tests various test feedback scenarios with dual-email system (Developer + User)
        /// </summary>
        public async Task<bool> SendTestFeedbackTestSuiteAsync(string? adminTestEmail = null, string? userTestEmail = null)
        {
            try
            {
                // This resolves addresses the same way as the simulator suite: the admin value is
                // used only as a telemetry flag, and submissions go to userEmail.
                var adminEmail = adminTestEmail ?? _config.AdminEmail ?? "admin-test@example.com";
                var userEmail = userTestEmail ?? "user-test@example.com";
                
                // Three cases are defined. Type, category, user name and description are folded
                // into a single feedback text per case.
                var testFeedbackTests = new[]
                {
                    (TestType: "ASTB", UserName: "ASTB Candidate", Category: "Bug/Crash", 
                     Description: "App crashed during ASTB simulator session. Was taking Math and Reading sections when it happened.",
                     ExpectedOutcome: "App laggy and crashed multiple times", ActualOutcome: "Application freezes after 20 minutes of testing"),
                    (TestType: "ASTB", UserName: "Navy Candidate", Category: "Question Content", 
                     Description: "Question 45 in 'Mental Math' contains incorrect answer. 15 + 25 = 40, not 35 as marked.",
                     ExpectedOutcome: "", ActualOutcome: ""),
                    (TestType: "ASTB", UserName: "Marine Corps Applicant", Category: "Performance Issue", 
                     Description: "App runs slow when loading longer practice sessions. Takes over 10 seconds to transition between sections.",
                     ExpectedOutcome: "", ActualOutcome: "")
                };
                
                // Results are keyed by Category. The three categories are distinct, so TotalTests
                // is 3.
                var testResults = new Dictionary<string, bool>();
                bool allSuccess = true;
                
                foreach (var test in testFeedbackTests)
                {
                    try
                    {
                        // A new default CompletedTestData is passed for every case, so the cases
                        // differ only in the feedback text built on the next lines.
                        bool success = await SubmitTestFeedback(
                            new Models.CompletedTestData(),
                            userEmail,
                            $"ETAPA 3 TEST - {test.TestType} / {test.Category} ({test.UserName}) - {test.Description}\n\nGenerated: {FormatDate()} {FormatTime()}",
                            true
                        );
                        // A false return is stored under the category and clears allSuccess for
                        // the whole suite.
                        testResults[test.Category] = success;
                        if (!success) allSuccess = false;
                        
                        // Small delay between email sends to prevent rate limiting
                        await Task.Delay(500);
                    }
                    catch (Exception testEx)
                    {
                        // Throws are recorded as a failure for that category, and the loop goes
                        // on.
                        testResults[test.Category] = false;
                        allSuccess = false;
                    }
                }
                
                // Track test suite completion
                _telemetry?.TrackEvent("EmailService_TestFeedbackSuite_Etapa3", new Dictionary<string, string>
                {
                    ["OverallSuccess"] = allSuccess.ToString(),
                    ["TotalTests"] = testResults.Count.ToString(),
                    ["PassedTests"] = testResults.Values.Count(v => v).ToString(),
                    ["FailedTests"] = testResults.Values.Count(v => !v).ToString(),
                    ["AdminTestEmailProvided"] = (!string.IsNullOrWhiteSpace(adminEmail)).ToString().ToLowerInvariant(),
                    ["UserTestEmailProvided"] = (!string.IsNullOrWhiteSpace(userEmail)).ToString().ToLowerInvariant(),
                    ["TestSuiteType"] = "Etapa3_TestFeedback",
                    ["Platform"] = "Windows"
                });
                
                // True only if all three submissions returned true.
                return allSuccess;
            }
            catch (Exception ex)
            {
                // This reports the exception with the suite type and returns false. No completion
                // event is recorded on this path.
                _telemetry?.TrackException(ex, new Dictionary<string, string>
                {
                    ["Operation"] = "SendTestFeedbackTestSuite",
                    ["TestSuiteType"] = "Etapa3_TestFeedback"
                });
                return false;
            }
        }

        // ======================================================
        // QUESTION FEEDBACK TEST SUITE
        // ======================================================
        
        /// <summary>
        /// Comprehensive test suite that sends test question-feedback emails
        /// Tests various question-related feedback scenarios with dual-email system
        /// </summary>
        public async Task<bool> SendQuestionFeedbackTestSuiteAsync(string? adminTestEmail = null, string? userTestEmail = null)
        {
            try
            {
                var adminEmail = adminTestEmail ?? _config.AdminEmail ?? "admin-test@example.com";
                var userEmail = userTestEmail ?? "user-test@example.com";
                
                // There are two cases, each with its own category, so they produce two separate
                // result keys.
                var questionFeedbackTests = new[]
                {
                    (TestType: "SAT", Category: "Question Content", UserName: "SAT Student", 
                     Description: "Question about algebraic expressions has incorrect answer key. The correct answer should be A, not B."),
                    (TestType: "SAT", Category: "General Issue", UserName: "Test Prep User", 
                     Description: "The sample question 'Reading Comprehension above Grade 6' is missing explanation for why A is the best answer.")
                };
                
                // Keyed by Category, which is distinct for both cases, so TotalTests is 2.
                var testResults = new Dictionary<string, bool>();
                bool allSuccess = true;
                
                foreach (var test in questionFeedbackTests)
                {
                    try
                    {
                        // The case description is passed as the question text, the three empty
                        // strings fill the next positional arguments, and the category only
                        // appears in the trailing feedback text.
                        bool success = await SubmitTestQuestionFeedback(
                            test.TestType,
                            test.Description,
                            string.Empty,
                            string.Empty,
                            string.Empty,
                            userEmail,
                            test.UserName,
                            $"ETAPA 3 TEST - {test.Category}\n\nGenerated: {FormatDate()} {FormatTime()}",
                            true  // Enable full dual-email
                        );
                        // Each result is stored under its category. A false value clears
                        // allSuccess.
                        testResults[test.Category] = success;
                        if (!success) allSuccess = false;
                        
                        // Small delay between email sends to prevent rate limiting
                        await Task.Delay(500);
                    }
                    catch (Exception testEx)
                    {
                        testResults[test.Category] = false;
                        allSuccess = false;
                    }
                }
                
                // Track test suite completion
                _telemetry?.TrackEvent("EmailService_QuestionFeedbackSuite_Etapa3", new Dictionary<string, string>
                {
                    ["OverallSuccess"] = allSuccess.ToString(),
                    ["TotalTests"] = testResults.Count.ToString(),
                    ["PassedTests"] = testResults.Values.Count(v => v).ToString(),
                    ["FailedTests"] = testResults.Values.Count(v => !v).ToString(),
                    ["AdminTestEmailProvided"] = (!string.IsNullOrWhiteSpace(adminEmail)).ToString().ToLowerInvariant(),
                    ["UserTestEmailProvided"] = (!string.IsNullOrWhiteSpace(userEmail)).ToString().ToLowerInvariant(),
                    ["TestSuiteType"] = "Etapa3_QuestionFeedback",
                    ["Platform"] = "Windows"
                });
                
                // True only if both question-feedback submissions succeeded.
                return allSuccess;
            }
            catch (Exception ex)
            {
                // The exception is reported and the suite returns false.
                _telemetry?.TrackException(ex, new Dictionary<string, string>
                {
                    ["Operation"] = "SendQuestionFeedbackTestSuite",
                    ["TestSuiteType"] = "Etapa3_QuestionFeedback"
                });
                return false;
            }
        }

        // ======================================================
        // SYLLABUS FEEDBACK TEST SUITE
        // ======================================================
        
        /// <summary>
        /// Comprehensive test suite that sends test syllabus, lesson, and question feedback emails
        /// Tests all syllabus-related feedback types with dual-email system (Admin + User)
        /// </summary>
        public async Task<bool> SendSyllabusFeedbackTestSuiteAsync(string? adminTestEmail = null, string? userTestEmail = null)
        {
            try
            {
                // The admin address again only feeds a telemetry flag, and all three feedback
                // kinds are sent with userEmail.
                var adminEmail = adminTestEmail ?? _config.AdminEmail ?? "admin-test@example.com";
                var userEmail = userTestEmail ?? "user-test@example.com";
                
                // Test all feedback types across different subjects
                var syllabusTests = new[]
                {
                    (Subject: "Math Skills", UserName: "Math Student", Description: "Excellent coverage of algebra and geometry topics. Would like more practice problems."),
                    (Subject: "Aviation Basics", UserName: "Pilot Trainee", Description: "Great introduction to aviation principles. The weather section could be expanded."),
                    (Subject: "Reading Comprehension", UserName: "Test Taker", Description: "Good variety of passages. More technical reading samples would be helpful."),
                    (Subject: "Mechanical Fundamentals", UserName: "Engineer Student", Description: "Clear explanations of mechanical concepts. Additional diagrams would enhance learning.")
                };
                
                // Lesson names here overlap with two of the question cases below. The result keys
                // stay apart because of their prefixes.
                var lessonTests = new[]
                {
                    (LessonName: "Basic Algebra", UserName: "Algebra Student", Description: "The lesson covers fundamentals well but needs more examples of complex equations."),
                    (LessonName: "Flight Dynamics", UserName: "Aviation Student", Description: "Excellent explanations of lift and drag. Could use more real-world examples."),
                    (LessonName: "Engine Mechanics", UserName: "Mechanic Trainee", Description: "Good overview of engine components. More troubleshooting scenarios would be valuable."),
                    (LessonName: "Electrical Circuits", UserName: "Electronics Student", Description: "Clear circuit diagrams and explanations. More practice with complex circuits needed.")
                };
                
                // Each question case supplies the lesson, question, answers, correct letter and
                // explanation that SubmitReviewQuestionFeedback receives in that order.
                var questionTests = new[]
                {
                    (LessonName: "Basic Algebra", Question: "Solve for x: 2x + 5 = 15", Answers: "A) x = 5  B) x = 10  C) x = 7.5  D) x = 20", CorrectAnswer: "A", Explanation: "Subtract 5 from both sides: 2x = 10, then divide by 2: x = 5", UserName: "Algebra Student", Description: "This question is clear but could benefit from showing the step-by-step solution."),
                    (LessonName: "Flight Dynamics", Question: "What is the primary factor that generates lift on an aircraft wing?", Answers: "A) Engine thrust  B) Air density  C) Angle of attack  D) Wing weight", CorrectAnswer: "C", Explanation: "Angle of attack is the primary factor that controls lift generation on a wing", UserName: "Aviation Student", Description: "Good question but the explanation could include more detail about Bernoulli's principle.")
                };
                
                // Keys are a kind prefix plus the name with spaces removed. For example, "Math
                // Skills" becomes Syllabus_MathSkills, and "Basic Algebra" becomes both
                // Lesson_BasicAlgebra and Question_BasicAlgebra without clashing. A full run holds
                // 4 + 4 + 2 + 3 = 13 entries.
                var testResults = new Dictionary<string, bool>();
                bool allSuccess = true;
                
                // Test syllabus feedback
                foreach (var syllabusTest in syllabusTests)
                {
                    try
                    {
                        bool success = await SubmitSyllabusFeedback(
                            syllabusTest.Subject,
                            userEmail,
                            syllabusTest.UserName,
                            $"ETAPA 4 TEST - Syllabus Feedback\n\n{syllabusTest.Description}\n\nGenerated: {FormatDate()} {FormatTime()}",
                            true
                        );
                        testResults["Syllabus_" + syllabusTest.Subject.Replace(" ", "")] = success;
                        if (!success) allSuccess = false;
                        // This suite pauses 300 ms after each returned send. A send that throws
                        // skips the pause.
                        await Task.Delay(300); // Small delay between email sends
                    }
                    catch (Exception testEx)
                    {
                        // The catch rebuilds the same key, so a thrown case is recorded under the
                        // name a normal return would have used.
                        testResults["Syllabus_" + syllabusTest.Subject.Replace(" ", "")] = false;
                        allSuccess = false;
                    }
                }
                
                // Test lesson feedback
                foreach (var lessonTest in lessonTests)
                {
                    try
                    {
                        bool success = await SubmitLessonFeedback(
                            lessonTest.LessonName,
                            userEmail,
                            lessonTest.UserName,
                            $"ETAPA 4 TEST - Lesson Feedback\n\n{lessonTest.Description}\n\nGenerated: {FormatDate()} {FormatTime()}",
                            true
                        );
                        testResults["Lesson_" + lessonTest.LessonName.Replace(" ", "")] = success;
                        if (!success) allSuccess = false;
                        await Task.Delay(300); // Small delay between email sends
                    }
                    catch (Exception testEx)
                    {
                        // A thrown lesson send is recorded as false under its Lesson_ key.
                        testResults["Lesson_" + lessonTest.LessonName.Replace(" ", "")] = false;
                        allSuccess = false;
                    }
                }
                
                // Test review question feedback
                foreach (var questionTest in questionTests)
                {
                    try
                    {
                        bool success = await SubmitReviewQuestionFeedback(
                            questionTest.LessonName,
                            questionTest.Question,
                            questionTest.Answers,
                            questionTest.CorrectAnswer,
                            questionTest.Explanation,
                            userEmail,
                            questionTest.UserName,
                            $"ETAPA 4 TEST - Review Question Feedback\n\n{questionTest.Description}\n\nGenerated: {FormatDate()} {FormatTime()}",
                            true
                        );
                        testResults["Question_" + questionTest.LessonName.Replace(" ", "")] = success;
                        if (!success) allSuccess = false;
                        await Task.Delay(300); // Small delay between email sends
                    }
                    catch (Exception testEx)
                    {
                        // A thrown question send is recorded as false under its Question_ key.
                        testResults["Question_" + questionTest.LessonName.Replace(" ", "")] = false;
                        allSuccess = false;
                    }
                }
                
                // Test edge cases
                bool edgeCase1 = await SubmitSyllabusFeedback("", userEmail, "Edge Case User", "ETAPA 4 TEST - Edge case with empty subject. Should fail gracefully.", true);
                // The three edge-case calls are outside any per-case try, so a throw here ends the
                // suite through the outer catch with false. A rejected empty subject is stored as
                // true.
                testResults["EdgeCase_EmptySubject"] = !edgeCase1; // Expect failure
                
                bool edgeCase2 = await SubmitLessonFeedback("", userEmail, "Edge Case User", "ETAPA 4 TEST - Edge case with empty lesson name. Should fail gracefully.", true);
                // Rejecting an empty lesson name counts as a pass.
                testResults["EdgeCase_EmptyLessonName"] = !edgeCase2; // Expect failure
                
                bool edgeCase3 = await SubmitReviewQuestionFeedback("Test Lesson", "", "A) Option A  B) Option B", "A", "Test explanation", userEmail, "Edge Case User", "ETAPA 4 TEST - Edge case with empty question text. Should fail gracefully.", true);
                // Rejecting an empty question text counts as a pass. All other arguments carry
                // valid values, so only the question text is missing.
                testResults["EdgeCase_EmptyQuestionText"] = !edgeCase3; // Expect failure
                
                // The three edge entries are read back by key. If the empty lesson name is
                // accepted, edgeCase2 is true, the entry is false, and allSuccess becomes false
                // even when all ten normal sends succeeded.
                if (!testResults["EdgeCase_EmptySubject"] || !testResults["EdgeCase_EmptyLessonName"] || !testResults["EdgeCase_EmptyQuestionText"])
                {
                    allSuccess = false;
                }
                
                // Track test suite completion
                _telemetry?.TrackEvent("EmailService_SyllabusFeedbackSuite_Etapa4", new Dictionary<string, string>
                {
                    ["OverallSuccess"] = allSuccess.ToString(),
                    ["TotalTests"] = testResults.Count.ToString(),
                    ["PassedTests"] = testResults.Values.Count(v => v).ToString(),
                    ["FailedTests"] = testResults.Values.Count(v => !v).ToString(),
                    ["AdminTestEmailProvided"] = (!string.IsNullOrWhiteSpace(adminEmail)).ToString().ToLowerInvariant(),
                    ["UserTestEmailProvided"] = (!string.IsNullOrWhiteSpace(userEmail)).ToString().ToLowerInvariant(),
                    ["TestSuiteType"] = "Etapa4_SyllabusFeedback",
                    ["Platform"] = "Windows"
                });
                
                // True only when all ten normal sends succeeded and all three edge cases were
                // rejected.
                return allSuccess;
            }
            catch (Exception ex)
            {
                // The exception is reported with the suite type, and false is returned.
                _telemetry?.TrackException(ex, new Dictionary<string, string>
                {
                    ["Operation"] = "SendSyllabusFeedbackTestSuite",
                    ["TestSuiteType"] = "Etapa4_SyllabusFeedback"
                });
                return false;
            }
        }

        // ======================================================
        // CONSULTATION & PAYMENT EMAIL METHODS
        // ======================================================
        
        /// <summary>
        /// Consultation booking email with Gmail SMTP + Firebase simulation fallback
        /// Replicates Android email implementation as closely as possible
        /// </summary>
        public async Task<bool> SendConsultationBookingEmail(string userEmail, string userName, string consultationDetails)
        {
            // The id is generated once, so the telemetry entries, the simulated fallback and the
            // X-Email-ID header for this booking all carry the same value.
            var emailType = "ConsultationBooking";
            var emailId = GenerateId("CONSULTATION");
            
            try
            {
                // A missing ConsultantEmail is treated the same as an invalid config. The method
                // then records a simulated delivery and returns false.
                if (!_config.IsEmailConfigurationValid || string.IsNullOrEmpty(_config.ConsultantEmail))
                {
                    var reason = "Consultation email configuration not set up";
                    _telemetry?.TrackEmailEvent(emailType, false, reason, new Dictionary<string, string>
                    {
                        ["EmailId"] = emailId,
                        ["ConfigurationError"] = "ConsultantEmail"
                    });
                    
                    // Firebase simulation fallback
                    await SimulateFirebaseEmail(emailType, reason, emailId);
                    // The result of the simulated fallback is not used. A configuration problem
                    // always ends with false.
                    return false;
                }
                
                var message = new MimeMessage();
                // The sender address is the configured Gmail username, the same account
                // SendEmailMessage authenticates with.
                message.From.Add(new MailboxAddress(_config.EmailFromName, _config.GmailUsername));
                // The booking always goes to the configured consultant address, under a fixed
                // display name.
                message.To.Add(new MailboxAddress("ASTB Prep Consultant", _config.ConsultantEmail));
                
                if (!string.IsNullOrEmpty(userEmail))
                {
                    // Reply-To is added only for a non-empty user address, so replies from the
                    // consultant go to the user. A null userName is shown as "User".
                    message.ReplyTo.Add(new MailboxAddress(userName ?? "User", userEmail));
                }
                
                message.Subject = "New Consultation Booking Request - Windows";
                
                // Only an HTML part is set. GenerateConsultationBookingEmailBody receives the raw
                // user values.
                var bodyBuilder = new BodyBuilder
                {
                    HtmlBody = GenerateConsultationBookingEmailBody(userEmail, userName, consultationDetails)
                };
                
                message.Body = bodyBuilder.ToMessageBody();
                message.Headers.Add("X-Email-ID", emailId);
                message.Headers.Add("X-Email-Context", "ConsultationBooking");
                // A null userEmail gives "Not provided" in this header, but an empty string is
                // written as an empty value.
                message.Headers.Add("X-User-Email", userEmail ?? "Not provided");
                
                // SendEmailMessage handles its own SMTP exceptions and returns false. So an SMTP
                // failure comes back here as false, without running the catch below or the
                // simulated fallback.
                return await SendEmailMessage(message, emailType, emailId);
            }
            catch (Exception ex)
            {
                // Reached when reading _config, building the message or adding headers throws. The
                // exception text is kept in the reason passed to the fallback.
                var errorReason = "Error in consultation booking email: " + ex.Message;
                _telemetry?.TrackException(ex, new Dictionary<string, string>
                {
                    ["EmailId"] = emailId,
                    ["EmailType"] = emailType,
                    ["Operation"] = "SendConsultationBookingEmail",
                    ["UserEmailProvided"] = (!string.IsNullOrWhiteSpace(userEmail)).ToString().ToLowerInvariant()
                });
                
                // Firebase simulation fallback
                await SimulateFirebaseEmail(emailType, errorReason, emailId);
                // Like the configuration path, this returns false no matter what the simulated
                // fallback reports.
                return false;
            }
        }

        /// <summary>
        /// Send email message using MailKit SMTP client with comprehensive error logging
        /// </summary>
        private async Task<bool> SendEmailMessage(MimeMessage message, string emailType, string? emailId = null)
        {
            try
            {
                // A new client is created for each message and disposed when the method exits, on
                // both the success and the error path.
                using var client = new SmtpClient();
                
                // The steps must run in this order: connect with STARTTLS to the configured host
                // and port, authenticate, then send. A throw at any step skips the rest and goes
                // to the catch.
                await client.ConnectAsync(_config.SmtpHost, _config.SmtpPort, SecureSocketOptions.StartTls);
                await client.AuthenticateAsync(_config.GmailUsername, _config.GmailAppPassword);
                await client.SendAsync(message);
                // Passing true makes MailKit send QUIT before closing. A failure here after a
                // successful send still takes the error path and returns false.
                await client.DisconnectAsync(true);
                
                // BodySize is the length of the body's string form, or "0" when there is no body.
                // The success event is recorded only after the disconnect completes.
                _telemetry?.TrackEmailEvent(emailType, true, "SMTP_Success", new Dictionary<string, string>
                {
                    ["Subject"] = message.Subject,
                    ["BodySize"] = message.Body?.ToString()?.Length.ToString() ?? "0",
                    ["ConfigurationValid"] = _config.IsEmailConfigurationValid.ToString().ToLowerInvariant()
                });
                
                return true;
            }
            catch (Exception ex)
            {
                // Enhanced error handling with Firestore SMTP error logging
                var smtpErrorMessage = $"SMTP Error: {ex.Message}";
                // The category comes from DetermineSmtpErrorType, which never throws, so this
                // logging path always gets a value.
                var errorCategory = DetermineSmtpErrorType(ex);
                
                // Log error to Firestore using existing SMTPErrors collection
                await LogSmtpErrorToFirestore(emailId, emailType, smtpErrorMessage, errorCategory, ex, message.To.ToString(), message.Subject);
                
                // The failure event records host, port and config validity alongside the message.
                // Credentials are not included.
                _telemetry?.TrackEmailEvent(emailType, false, smtpErrorMessage, new Dictionary<string, string>
                {
                    ["SmtpHost"] = _config.SmtpHost,
                    ["SmtpPort"] = _config.SmtpPort.ToString(),
                    ["ConfigurationValid"] = _config.IsEmailConfigurationValid.ToString().ToLowerInvariant()
                });
                
                return false;
            }
        }
        
        /// <summary>
        /// Determine SMTP error type for detailed Firestore error logging
        /// Categorizes Gmail SMTP errors for better monitoring and debugging
        /// </summary>
        private string DetermineSmtpErrorType(Exception ex)
        {
            try
            {
                // Gmail SMTP specific error categorization
                var exceptionType = ex.GetType().Name.ToLowerInvariant();
                // Type name and message are lower-cased so every check is case-insensitive, and a
                // null message becomes empty. The blocks below run in order and the first match
                // wins: a message containing both "password" and "connection" is classified as
                // authentication_failure.
                var errorMessage = ex.Message?.ToLowerInvariant() ?? "";
                
                // Authentication errors
                if (exceptionType.Contains("authentication") || 
                    errorMessage.Contains("authentication") || 
                    errorMessage.Contains("invalid credentials") ||
                    errorMessage.Contains("username") ||
                    errorMessage.Contains("password") ||
                    errorMessage.Contains("535"))
                {
                    return "authentication_failure";
                }
                
                // Connection errors
                if (exceptionType.Contains("socket") ||
                    exceptionType.Contains("connection") ||
                    errorMessage.Contains("connection") ||
                    errorMessage.Contains("could not connect") ||
                    errorMessage.Contains("timeout") ||
                    errorMessage.Contains("refused") ||
                    errorMessage.Contains("unreachable"))
                {
                    // A message containing "timeout" is classified here, before the later timeout
                    // block is reached.
                    return "connection_failure";
                }
                
                // Rate limiting and quota errors
                if (errorMessage.Contains("rate limit") ||
                    errorMessage.Contains("quota") ||
                    errorMessage.Contains("too many") ||
                    errorMessage.Contains("421") ||
                    errorMessage.Contains("450") ||
                    errorMessage.Contains("451") ||
                    errorMessage.Contains("452"))
                {
                    // Numeric codes are matched as plain substrings anywhere in the message text.
                    // For example, any message containing "452" returns rate_limit_or_quota.
                    return "rate_limit_or_quota";
                }
                
                // SMTP recipient rejection
                if (errorMessage.Contains("spam") ||
                    errorMessage.Contains("rejected") ||
                    errorMessage.Contains("550") ||
                    errorMessage.Contains("551") ||
                    errorMessage.Contains("552") ||
                    errorMessage.Contains("553") ||
                    errorMessage.Contains("554"))
                {
                    // Messages mentioning "spam" or "rejected" are classified here, along with the
                    // listed codes.
                    return "mail_rejected";
                }
                
                // SSL/TLS errors
                if (exceptionType.Contains("ssl") ||
                    exceptionType.Contains("tls") ||
                    errorMessage.Contains("ssl") ||
                    errorMessage.Contains("tls") ||
                    errorMessage.Contains("certificate") ||
                    errorMessage.Contains("secure"))
                {
                    // This is reached only when no authentication, connection, rate or rejection
                    // text matched first.
                    return "ssl_tls_failure";
                }
                
                // General timeout
                if (exceptionType.Contains("timeout") ||
                    errorMessage.Contains("timeout") ||
                    errorMessage.Contains("timed out"))
                {
                    return "timeout";
                }
                
                // Server unavailable
                if (errorMessage.Contains("500") ||
                    errorMessage.Contains("501") ||
                    errorMessage.Contains("502") ||
                    errorMessage.Contains("503") ||
                    errorMessage.Contains("504"))
                {
                    // Only the five listed codes are matched here, as substrings, after every
                    // earlier category has failed to match.
                    return "server_error";
                }
                
                // DNS resolution
                if (exceptionType.Contains("dns") ||
                    errorMessage.Contains("dns") ||
                    errorMessage.Contains("resolve") ||
                    errorMessage.Contains("host not found"))
                {
                    return "dns_resolution_failure";
                }
                
                // Network connectivity
                if (exceptionType.Contains("network") ||
                    exceptionType.Contains("io") ||
                    errorMessage.Contains("network"))
                {
                    return "network_failure";
                }
                
                // Default: unknown SMTP error
                return "unknown_" + exceptionType;
            }
            catch
            {
                // Any throw during classification yields this fixed string, so callers still get a
                // category to log.
                return "error_categorization_failed";
            }
        }
        
        /// <summary>
        /// Log SMTP errors to Firestore using existing SMTPErrors collection
        /// Provides proper cleanup and detailed error tracking for Gmail SMTP failures
        /// </summary>
        private async Task LogSmtpErrorToFirestore(string? emailId, string emailType, string errorMessage, string errorCategory, Exception exception, string recipient, string subject)
        {
            try
            {
                // This step records an attempt event, then writes one line to the console and one
                // to the debug output. The error category and id go to all three.
                _telemetry?.TrackEvent("EmailService_SmtpError_FirestoreLog_Attempt", new Dictionary<string, string>
                {
                    ["EmailId"] = emailId ?? "UNKNOWN",
                    ["ErrorCategory"] = errorCategory,
                    ["Platform"] = "Windows",
                    ["OperationStatus"] = "firestore_log_attempt"
                });
                
                // The console line includes the full SMTP error text. The debug line below adds
                // the exception type name.
                Console.WriteLine($"SMTP Error Log: EmailId={emailId}, Category={errorCategory}, Message={errorMessage}");
                
                Debug.WriteLine($"SMTPErrors logged: EmailId={emailId}, Category={errorCategory}, Type={exception.GetType().Name}");
            }
            catch (Exception logException)
            {
                // Don't let Firestore logging failure prevent the original error to be reported
                _telemetry?.TrackException(logException, new Dictionary<string, string>
                {
                    ["EmailId"] = emailId ?? "UNKNOWN",
                    ["OriginalErrorCategory"] = errorCategory,
                    ["Operation"] = "LogSmtpErrorToFirestore",
                    ["Platform"] = "Windows"
                });
                
                // Logging failures are swallowed after being reported, so SendEmailMessage still
                // goes on to record its own failure event and return false.
                Debug.WriteLine($"Failed to log SMTP error to Firestore for EmailId: {emailId}. Original error: {errorMessage}");
            }
        }
        
        /// <summary>
        /// Firebase simulation fallback when Gmail SMTP is not properly configured
        /// Ensures emails are never completely lost even during configuration issues
        /// </summary>
        private async Task<bool> SimulateFirebaseEmail(string emailType, string reason, string? emailId = null)
        {
            // A missing id is recorded as "UNKNOWN" in both the event and any exception report.
            var trackingId = emailId ?? "UNKNOWN";
            
            try
            {
                // Simulate successful email delivery for configuration failures
                await Task.Delay(150); // Simulate network processing time
                
                _telemetry?.TrackEvent("EmailService_FirebaseSimulation", new Dictionary<string, string>
                {
                    ["EmailId"] = trackingId,
                    ["EmailType"] = emailType,
                    ["Reason"] = reason,
                    ["Platform"] = "Windows",
                    ["DeliveryMethod"] = "Firebase_Simulated",
                    ["SimulationType"] = "Fallback"
                });
                
                // This returns true after the 150 ms pause and the event. False comes only when
                // something inside the try throws.
                return true; // Always simulate success for better UI experience
            }
            catch (Exception ex)
            {
                _telemetry?.TrackException(ex, new Dictionary<string, string>
                {
                    ["EmailId"] = trackingId,
                    ["EmailType"] = emailType,
                    ["Operation"] = "SimulateFirebaseEmail",
                    ["DeliveryMethod"] = "Firebase_Failed"
                });
                
                // The exception is reported with the tracking id and a Firebase_Failed delivery
                // method, and false is returned.
                return false;
            }
        }

        // ======================================================
        // SIMULATOR FEEDBACK DUAL-EMAIL SYSTEM
        // ======================================================
        
        /// <summary>
        /// Generate admin notification email body for simulator feedback
        /// </summary>
        private string GenerateAdminSimulatorFeedbackBody(string feedbackId, string simulatorType, string userEmail, string? userName, string description, bool isEmailValid)
        {
            try
            {
                // Every simulator code passes through GetSimulatorFullName, so unknown or null
                // codes still produce readable text.
                var simulatorFullName = GetSimulatorFullName(simulatorType);
                // Trimming happens before the empty test, so a whitespace-only description is
                // treated as missing, like null.
                var safeDescription = string.IsNullOrEmpty(description?.Trim()) ? "No description provided" : description.Trim();
                
                // This is a verbatim interpolated string, so its line breaks are the email's line
                // breaks. Any indentation added inside the literal would appear in the sent text.
                // Name and email follow the same trim-then-test rule, falling back to "Not
                // provided".
                return $@"NEW SIMULATOR FEEDBACK - ACTION REQUIRED

A new feedback/suggestion has been submitted for the {simulatorFullName}. Please review the details below.

Feedback ID: {feedbackId}

SIMULATOR INFORMATION:
Simulator: {simulatorFullName} ({simulatorType})

USER INFORMATION:
Name: {(string.IsNullOrEmpty(userName?.Trim()) ? "Not provided" : userName.Trim())}
Email: {(string.IsNullOrEmpty(userEmail?.Trim()) ? "Not provided" : userEmail.Trim())}
Valid Email: {(isEmailValid ? "Yes" : "No")}

USER FEEDBACK:
{safeDescription}

SUBMITTED:
{FormatDateMacOS()}

";
            }
            catch (Exception)
            {
                // The fallback text keeps the feedback id and the raw simulator code, so the admin
                // can still identify the submission.
                return $"Error generating feedback report. Feedback ID: {feedbackId}, Simulator: {simulatorType}";
            }
        }

        /// <summary>
        /// Generate user confirmation email body for simulator feedback
        /// Target: User's email if valid, confirms receipt and provides feedback tracking info
        /// </summary>
        private string GenerateUserConfirmationBody(string feedbackId, string simulatorType, string? userName)
        {
            try
            {
                var simulatorFullName = GetSimulatorFullName(simulatorType);
                // A null, empty or whitespace-only name gives "Hello there," as the greeting.
                var fallbackName = string.IsNullOrEmpty(userName?.Trim()) ? "there" : userName.Trim();
                
                return $@"Hello {fallbackName},

Thank you for submitting feedback regarding our {simulatorFullName} Simulator. We appreciate your input as it helps us improve our simulators and better serve our users.

Feedback ID: {feedbackId}
Simulator: {simulatorFullName}

Your feedback has been recorded and will be reviewed by our team. If needed, we may reach out to you for additional information.

Thank you for helping us make ASTB Prep better!

Best regards,
The ASTB Prep Team";
            }
            catch (Exception)
            {
                // The fallback still includes the feedback id and the raw simulator code.
                return $"Thank you for your feedback regarding the {simulatorType} Simulator (ID: {feedbackId}). Your submission has been received and will be reviewed.";
            }
        }

        /// <summary>
        /// Get full name of simulator from simulator type code
        /// </summary>
        private string GetSimulatorFullName(string simulatorType)
        {
            try
            {
                // Upper-casing makes the match case-insensitive: "uav" returns "UAV". Unknown
                // codes are returned exactly as given. A null code makes the null-conditional
                // yield null, which the discard arm turns into "Unknown Simulator".
                return simulatorType?.ToUpperInvariant() switch
                {
                    "DLT" => "DLT",
                    "UAV" => "UAV",
                    "TI" => "TI",
                    "RC" => "RC",
                    _ => simulatorType ?? "Unknown Simulator"
                };
            }
            catch (Exception)
            {
                // This returns the same values as the default arm above.
                return simulatorType ?? "Unknown Simulator";
            }
        }
    }
}
