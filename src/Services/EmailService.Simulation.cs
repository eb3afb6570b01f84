/*
 * Injects configurable test failures into email sending, records SMTP errors to Firestore, sends
 * new coaching-request notifications and runs a two-message core email test. ApplyEmailSimulation
 * is the gate. It returns at once when CurrentTestScenario is None. Otherwise it waits
 * SimulationDelayMs and hands the scenario to HandleSimulationScenario, which records an
 * "email_simulation_triggered" event and then throws SimulatedEmailException for the failing
 * scenarios. The shared state is CurrentTestScenario, SimulationDelayMs, and _simulationRandom
 * guarded by _simulationLock, along with _telemetry, _config and _firestore. The notification and
 * test methods send through SendEmailAsync and turn any exception into a false result.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Net.Mail;
using System.Net.Sockets;
using System.Collections.Concurrent;
using Newtonsoft.Json;
using MimeKit;
using MailKit.Net.Smtp;
using MailKit.Security;
using System.Threading;
using System.Linq;

namespace QuadeLia.Services
{
    /// <summary>
    /// Handles email communications for the ASTB Prep system
    /// </summary>
    public partial class EmailService
    {
        /// <summary>
        /// Only SimulatedEmailException escapes to the caller. Any other exception raised while
        /// simulating is recorded in telemetry and swallowed, so the call completes normally.
        /// </summary>
        private async Task ApplyEmailSimulation(string emailId, string emailType, string to, string subject, string context)
        {
            if (CurrentTestScenario == EmailTestScenario.None)
            {
                return;
            }

            try
            {
                // A zero or negative SimulationDelayMs skips the wait entirely.
                if (SimulationDelayMs > 0)
                {
                    // This delay runs before every scenario, including Timeout, which then waits
                    // again. For example, with SimulationDelayMs = 2000 the Timeout path waits
                    // 2000 ms here and then 5000 ms, for 7000 ms in total.
                    await Task.Delay(SimulationDelayMs);
                }

                await HandleSimulationScenario(emailId, emailType, to, subject, context, CurrentTestScenario);
            }
            catch (SimulatedEmailException)
            {
                // Rethrowing keeps the simulated failure visible to the caller; without this
                // clause the general catch below would absorb it.
                throw;
            }
            catch (Exception ex)
            {
                // When _telemetry is null the unexpected error is dropped without any trace.
                _telemetry?.TrackException(ex, new Dictionary<string, string>
                {
                    { "id", emailId },
                    { "scenario", "simulation_error" },
                    { "operation", "ApplyEmailSimulation" },
                    { "test_scenario", CurrentTestScenario.ToString() }
                });
            }
        }

        /// <summary>
        /// Maps a scenario to its effect: None, RandomFailures on a passing draw, and unknown
        /// values return normally, while the rest record telemetry and throw
        /// SimulatedEmailException carrying the scenario, a message and the email id.
        /// </summary>
        private async Task HandleSimulationScenario(string emailId, string emailType, string to, string subject, string context, EmailTestScenario scenario)
        {
            switch (scenario)
            {
                case EmailTestScenario.None:
                    return;

                case EmailTestScenario.ClientEmailFails:
                case EmailTestScenario.ConsultantEmailFails:
                case EmailTestScenario.BothEmailsFail:
                {
                    string failureType;
                    // Labels each of the three failure scenarios for telemetry. The default label
                    // cannot be reached, because only these three values enter this case.
                    switch (scenario)
                    {
                        case EmailTestScenario.ClientEmailFails:
                            failureType = "client_email_failure";
                            break;
                        case EmailTestScenario.ConsultantEmailFails:
                            failureType = "consultant_email_failure";
                            break;
                        case EmailTestScenario.BothEmailsFail:
                            failureType = "both_emails_failure";
                            break;
                        default:
                            failureType = "dual_email_failure";
                            break;
                    }

                    // Telemetry records only whether a recipient was given ("true"/"false"), not
                    // the address itself. A null context is logged as "unknown".
                    _telemetry?.TrackEvent("email_simulation_triggered", new Dictionary<string, string>
                    {
                        { "id", emailId },
                        { "scenario", failureType },
                        { "recipient_type", InferTelemetryRecipientType(context, "test_target") },
                        { "recipient_provided", (!string.IsNullOrWhiteSpace(to)).ToString().ToLowerInvariant() },
                        { "context", context ?? "unknown" }
                    }, null);

                    // The event is tracked before the throw, so it is recorded even though the
                    // method exits here.
                    throw new SimulatedEmailException(scenario, $"Simulated {failureType} for testing", emailId);
                }

                case EmailTestScenario.RandomFailures:
                    // The lock serialises access to the shared Random instance, which is not safe
                    // for concurrent use when several sends run at once.
                    lock (_simulationLock)
                    {
                        // NextDouble returns a value in [0, 1), so roughly 30% of calls fail. For
                        // example, a draw of 0.29 fails and 0.30 passes.
                        if (_simulationRandom.NextDouble() < 0.3)
                        {
                            var failureReasons = new[]
                            {
                                "Simulated random SMTP authentication failure",
                                "Simulated random network connection error",
                                "Simulated random server unavailable error",
                                "Simulated random rate limit exceeded error"
                            };
                            // Next(4) returns 0 to 3, so each of the four reasons is equally
                            // likely.
                            var failureReason = failureReasons[_simulationRandom.Next(failureReasons.Length)];

                            _telemetry?.TrackEvent("email_simulation_triggered", new Dictionary<string, string>
                            {
                                { "id", emailId },
                                { "scenario", "random_failure" },
                                { "failure_reason", failureReason },
                                { "recipient_type", InferTelemetryRecipientType(context, "test_target") },
                                { "recipient_provided", (!string.IsNullOrWhiteSpace(to)).ToString().ToLowerInvariant() },
                                { "context", context ?? "unknown" }
                            }, null);

                            // Throwing inside the lock is fine, because the lock statement
                            // releases the monitor as the exception leaves the block.
                            throw new SimulatedEmailException(EmailTestScenario.RandomFailures, failureReason, emailId);
                        }
                    }
                    // The roughly 70% of draws that pass return without any error.
                    return;

                case EmailTestScenario.InvalidEmail:
                {
                    // The exception is created before the event is tracked. Its message is not
                    // part of the telemetry payload.
                    var exception = new SimulatedEmailException(EmailTestScenario.InvalidEmail, "Simulated invalid email format validation failure", emailId);

                    _telemetry?.TrackEvent("email_simulation_triggered", new Dictionary<string, string>
                    {
                        { "id", emailId },
                        { "scenario", "invalid_email" },
                        { "recipient_type", InferTelemetryRecipientType(context, "test_target") },
                        { "recipient_provided", (!string.IsNullOrWhiteSpace(to)).ToString().ToLowerInvariant() },
                        { "context", context ?? "unknown" }
                    }, null);

                    throw exception;
                }

                case EmailTestScenario.SmtpConnectionError:
                {
                    var exception = new SimulatedEmailException(EmailTestScenario.SmtpConnectionError, "Simulated SMTP connection error - server unreachable", emailId);

                    _telemetry?.TrackEvent("email_simulation_triggered", new Dictionary<string, string>
                    {
                        { "id", emailId },
                        { "scenario", "smtp_connection_error" },
                        { "recipient_type", InferTelemetryRecipientType(context, "test_target") },
                        { "recipient_provided", (!string.IsNullOrWhiteSpace(to)).ToString().ToLowerInvariant() },
                        { "context", context ?? "unknown" }
                    }, null);

                    throw exception;
                }

                case EmailTestScenario.Timeout:
                {
                    // The wait is at least 5000 ms and grows with the configured delay. For
                    // example, SimulationDelayMs = 8000 gives 8000 and SimulationDelayMs = 0 gives
                    // 5000.
                    var timeoutMs = Math.Max(SimulationDelayMs, 5000);
                    await Task.Delay(timeoutMs);

                    // The message embeds the actual wait, such as "Simulated timeout after 5000ms
                    // delay".
                    var exception = new SimulatedEmailException(EmailTestScenario.Timeout, $"Simulated timeout after {timeoutMs}ms delay", emailId);

                    _telemetry?.TrackEvent("email_simulation_triggered", new Dictionary<string, string>
                    {
                        { "id", emailId },
                        { "scenario", "timeout" },
                        { "timeout_ms", timeoutMs.ToString() },
                        { "recipient_type", InferTelemetryRecipientType(context, "test_target") },
                        { "recipient_provided", (!string.IsNullOrWhiteSpace(to)).ToString().ToLowerInvariant() },
                        { "context", context ?? "unknown" }
                    }, null);

                    throw exception;
                }

                // Enum values not listed above pass through without any simulated effect.
                default:
                    return;
            }
        }

        /// <summary>
        /// Writes one SMTP failure record to Firestore under a freshly generated "SMTP_ERROR" id. A
        /// failure to write the record is never thrown to the caller; it goes to telemetry with the
        /// original error category attached.
        /// </summary>
        private async Task LogSmtpErrorToFirestore(string emailType, string emailId, string recipient, string subject, string errorMessage, string errorCategory)
        {
            try
            {
                var errorId = GenerateId("SMTP_ERROR");
                // The context text names the email type, for example "SMTP failure during Welcome
                // sending" for emailType "Welcome".
                var errorContext = $"SMTP failure during {emailType} sending";
                await _firestore.LogEmailErrorAsync(errorId, emailId, emailType, recipient, subject, errorMessage, errorCategory, errorContext);
            }
            catch (Exception ex)
            {
                _telemetry?.TrackException(ex, new Dictionary<string, string>
                {
                    { "operation", "LogSmtpErrorToFirestore" },
                    { "email_id", emailId },
                    { "original_error_category", errorCategory }
                });
            }
        }

        /// <summary>
        /// Builds a single notification body and subject, sends them to the consultant, and
        /// optionally sends a copy to the admin. The return value reflects only the consultant
        /// send, unless an exception occurs anywhere, in which case it is false.
        /// </summary>
        public async Task<bool> SendConsultantNotificationAsync(string consultationId, string clientName, string clientEmail, string clientPhone, string timeZone, string availabilityInfo, string studyInfo, string programInfo, ConsultationPricing lockedPricing)
        {
            try
            {
                // With no consultant address configured, nothing is sent and the method returns
                // false without recording telemetry.
                if (string.IsNullOrEmpty(_config.ConsultantEmail))
                {
                    return false;
                }

                // A null, empty or whitespace availability becomes a three-line placeholder; any
                // other value is trimmed.
                var availability = string.IsNullOrWhiteSpace(availabilityInfo)
                    ? "Weekly: Not specified\nTimes: Not specified\nNotes: None provided"
                    : availabilityInfo.Trim();

                // The null-conditional Trim treats null, empty and whitespace-only input the same
                // way, and all three produce "Not provided".
                var studySection = string.IsNullOrEmpty(studyInfo?.Trim())
                    ? "STUDY INFORMATION:\nNot provided"
                    : "STUDY INFORMATION:\n" + studyInfo.Trim();

                var programSection = string.IsNullOrEmpty(programInfo?.Trim())
                    ? "PROGRAM INFORMATION:\nNot provided"
                    : "PROGRAM INFORMATION:\n" + programInfo.Trim();

                // The original base price is passed only during an active sale, so the body can
                // show it next to the effective price; otherwise null is passed. A null
                // lockedPricing throws here, and the catch turns that into false.
                var body = GenerateConsultantNotificationBody(
                    consultationId,
                    clientName,
                    clientEmail,
                    clientPhone ?? "Not provided",
                    timeZone ?? "Not specified",
                    availability,
                    studySection,
                    programSection,
                    lockedPricing.EffectivePrice,
                    lockedPricing.HasActiveSale,
                    lockedPricing.HasActiveSale ? (decimal?)lockedPricing.BasePrice : null);

                var subject = $"New Coaching Request: {clientName} (#{consultationId})";

                // The tag removes spaces from the client name, so "Client Name" becomes
                // "Consultation_Consultant_ClientName". A null name becomes "Unknown". The
                // "_CONSULTANT" suffix keeps this id apart from the admin copy.
                var consultantSent = await SendEmailAsync(
                    _config.ConsultantEmail,
                    subject,
                    body,
                    "Consultation_Consultant_" + (clientName?.Replace(" ", "") ?? "Unknown"),
                    consultationId + "_CONSULTANT");

                // The admin copy is skipped when the admin address is missing or exactly matches
                // the consultant address. The comparison is ordinal and case-sensitive, so the
                // same address written in a different case is still sent twice. The result of the
                // admin send is ignored.
                if (!string.IsNullOrEmpty(_config.AdminEmail) && _config.AdminEmail != _config.ConsultantEmail)
                {
                    await SendEmailAsync(
                        _config.AdminEmail,
                        subject,
                        body,
                        "Consultation_Admin_" + (clientName?.Replace(" ", "") ?? "Unknown"),
                        consultationId + "_ADMIN");
                }

                return consultantSent;
            }
            catch (Exception ex)
            {
                _telemetry?.TrackException(ex, new Dictionary<string, string>
                {
                    { "ConsultationId", consultationId },
                    { "Operation", "SendConsultantNotification" },
                    { "ConsultantEmailConfigured", (!string.IsNullOrWhiteSpace(_config.ConsultantEmail)).ToString().ToLowerInvariant() }
                });
                // Exceptions from either send end up here, so a throwing admin send returns false
                // even when the consultant email already went out.
                return false;
            }
        }

        /// <summary>
        /// Sends a plain-text message and then an HTML message to one address, and succeeds only if
        /// both SendEmailAsync calls return true. Both timestamps are taken at the moment each body
        /// is built.
        /// </summary>
        public async Task<bool> SendCoreTestEmailAsync(string testEmail = null)
        {
            try
            {
                // Only null falls through the chain. An empty testEmail is used as given, and the
                // example.com address is used only when both testEmail and the admin address are
                // null.
                var targetEmail = testEmail ?? _config.AdminEmail ?? "test@example.com";

                var plainTextBody = $"ASTB Prep Windows - Core Email Test\r\n\r\nThis is a plain text test email from the new SendEmailAsync method.\r\n\r\nTest Details:\r\n- Generated at: {FormatDate()} {FormatTime()}\r\n- Email Service: MailKit/MimeKit\r\n- Version: Etapa 1\r\n\r\nThis test validates:\r\n✓ Plain text email sending\r\n✓ ID generation and tracking\r\n✓ Configuration validation\r\n✓ SMTP connection and authentication\r\n✓ Telemetry integration\r\n✓ Error handling and Firebase fallback\r\n\r\nIf you receive this email, the core email functionality is working correctly!\r\n\r\nBest regards,\r\nASTB Prep Windows EmailService";

                // A null final argument is passed where the notification path passes an id-like
                // value.
                var plainTextSuccess = await SendEmailAsync(targetEmail, "ASTB Prep - Core Email Test (Plain Text)", plainTextBody, "CoreTest_PlainText", null);

                var htmlBody = $"\r\n<!DOCTYPE html>\r\n<html>\r\n<head>\r\n    <style>\r\n        body {{ font-family: 'Segoe UI', Tahoma, Geneva, Verdana, sans-serif; line-height: 1.6; color: #333; }}\r\n        .header {{ background-color: #4BF100; color: #000; padding: 20px; text-align: center; border-radius: 8px; }}\r\n        .content {{ padding: 20px; background-color: #f9f9f9; margin: 20px 0; border-radius: 8px; }}\r\n        .test-item {{ background-color: #fff; margin: 10px 0; padding: 15px; border-left: 4px solid #4BF100; }}\r\n        .footer {{ text-align: center; padding: 15px; color: #666; font-size: 12px; }}\r\n        .success {{ color: #27AE60; font-weight: bold; }}\r\n    </style>\r\n</head>\r\n<body>\r\n    <div class='header'>\r\n        <h1>🚀 ASTB Prep Windows - HTML Email Test</h1>\r\n        <p>Etapa 1 Core Functionality Validation</p>\r\n    </div>\r\n    \r\n    <div class='content'>\r\n        <h2>Core Email System Test Results</h2>\r\n        <p>This HTML email was sent using the new <strong>SendEmailAsync</strong> method with MailKit/MimeKit backend.</p>\r\n        \r\n        <div class='test-item'>\r\n            <h3>✅ Test Configuration</h3>\r\n            <p><strong>Generated:</strong> {FormatDate()} {FormatTime()}</p>\r\n            <p><strong>Email Service:</strong> MailKit/MimeKit SMTP</p>\r\n            <p><strong>Version:</strong> Etapa 1 - Core SMTP Implementation</p>\r\n        </div>\r\n        \r\n        <div class='test-item'>\r\n            <h3>🎯 Features Validated</h3>\r\n            <ul>\r\n                <li class='success'>HTML email rendering</li>\r\n                <li class='success'>Automatic ID generation and tracking</li>\r\n                <li class='success'>Timestamp formatting utilities</li>\r\n                <li class='success'>Configuration validation</li>\r\n                <li class='success'>SMTP authentication and sending</li>\r\n                <li class='success'>Telemetry integration with Application Insights</li>\r\n                <li class='success'>Error handling with Firebase simulation fallback</li>\r\n            </ul>\r\n        </div>\r\n        \r\n        <div class='test-item'>\r\n            <h3>📊 System Status</h3>\r\n            <p><strong>Configuration:</strong> <span class='success'>Valid ✓</span></p>\r\n            <p><strong>SMTP Connection:</strong> <span class='success'>Active ✓</span></p>\r\n            <p><strong>Telemetry:</strong> <span class='success'>Tracking ✓</span></p>\r\n            <p><strong>Email Service:</strong> <span class='success'>Operational ✓</span></p>\r\n        </div>\r\n    </div>\r\n    \r\n    <div class='footer'>\r\n        <p>This is an automated test email from ASTB Prep Windows Application</p>\r\n        <p>If you receive this email, the core email functionality is working perfectly!</p>\r\n    </div>\r\n</body>\r\n</html>";

                // The HTML send runs even when the plain-text send failed, because its result is
                // not checked first.
                var htmlSuccess = await SendEmailAsync(targetEmail, "ASTB Prep - Core Email Test (HTML Enhanced)", htmlBody, "CoreTest_HTML", null);

                // Both sends have already completed, so the non-short-circuit & simply computes
                // the logical AND. For example, true & false gives false.
                var overallSuccess = plainTextSuccess & htmlSuccess;

                // TargetEmailProvided is "false" only when the caller passes an empty or
                // whitespace address, because null falls back to a non-empty value.
                _telemetry?.TrackEvent("EmailService_CoreTest", new Dictionary<string, string>
                {
                    { "PlainTextSuccess", plainTextSuccess.ToString() },
                    { "HtmlSuccess", htmlSuccess.ToString() },
                    { "OverallSuccess", overallSuccess.ToString() },
                    { "TargetEmailProvided", (!string.IsNullOrWhiteSpace(targetEmail)).ToString().ToLowerInvariant() },
                    { "TestType", "Etapa1_CoreFunctionality" }
                }, null);

                return overallSuccess;
            }
            catch (Exception ex)
            {
                _telemetry?.TrackException(ex, new Dictionary<string, string>
                {
                    { "Operation", "SendCoreTestEmailAsync" },
                    { "TestType", "Etapa1_CoreFunctionality" }
                });
                // An exception from either send, or from building the bodies, is recorded and
                // reported as false rather than rethrown.
                return false;
            }
        }
    }
}
