/*
 * Gates email features by a single ordered rollout phase kept in static state. Each IsXEnabled
 * check compares the current phase against a threshold, and ValidateEmailTypeEnabled maps a
 * free-text email type onto one of those checks by keyword. The private constructor of the
 * singleton loads the phase once, first from configuration and then from environment variables;
 * after that the phase changes only through SetRolloutPhase, which both AdvanceToNextPhase (after
 * a health check) and EmergencyRollback call. Every real phase change records telemetry, starts
 * intensive health monitoring and launches a background validation that sends the test suites the
 * new phase enables. If under half of those suites pass while auto-rollback is on, the validation
 * calls EmergencyRollback, which steps the phase down one level and suspends auto-rollback for 30
 * minutes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace QuadeLia.Services
{
    /// <summary>
    /// Controls gradual rollout of email submission functionality across user base.
    /// Implements feature flags, gradual rollout phases, and emergency rollback capabilities.
    /// Compatible with .NET 10.0+
    /// </summary>
    public class EmailRolloutService
    {
        /// <summary>
        /// The three dependencies are taken from their own singletons in the constructor and never
        /// reassigned afterwards.
        /// </summary>
        private readonly EmailConfigurationService _config;
        private readonly TelemetryService _telemetry;
        private readonly EmailHealthMonitoringService _healthMonitoring;
        /// <summary>
        /// Created lazily by Instance; the rollout state it works on is static, so every caller in
        /// the process sees the same phase.
        /// </summary>
        private static EmailRolloutService? _instance;
        private static readonly object _lockObject = new object();

        /// <summary>
        /// Gets the singleton instance of EmailRolloutService.
        /// </summary>
        public static EmailRolloutService Instance
        {
            get
            {
                // The outer null check lets reads after creation skip the lock; the inner check
                // under the lock stops two threads that both saw null from each building an
                // instance.
                if (_instance == null)
                {
                    lock (_lockObject)
                    {
                        if (_instance == null)
                        {
                            _instance = new EmailRolloutService();
                        }
                    }
                }
                return _instance;
            }
        }

        // Current rollout phase - can be changed at runtime for emergency controls
        public static EmailRolloutPhase CurrentRolloutPhase { get; internal set; } = EmailRolloutPhase.Disabled;
        /// <summary>
        /// Read by ValidatePhaseDeployment before any automatic rollback; written by configuration
        /// loading, by EmergencyRollback (cleared, then set back after 30 minutes) and by any
        /// caller through the public setter.
        /// </summary>
        public static bool AutoRollbackEnabled { get; set; } = true;
        /// <summary>
        /// Starts at the time the static state is first initialised and is updated only when
        /// SetRolloutPhase actually switches phase; GetRolloutStatus reports it.
        /// </summary>
        public static DateTime LastPhaseChangeTime { get; private set; } = DateTime.UtcNow;

        /// <summary>
        /// The dependencies must be assigned before LoadRolloutConfiguration runs, because it reads
        /// _config.
        /// </summary>
        private EmailRolloutService()
        {
            _config = EmailConfigurationService.Instance;
            _telemetry = TelemetryService.Instance;
            _healthMonitoring = EmailHealthMonitoringService.Instance;
            
            LoadRolloutConfiguration();
            LogCurrentRolloutStatus();
        }

        /// <summary>
        /// Check if simulator feedback should be enabled for this user
        /// </summary>
        public bool IsSimulatorFeedbackEnabled()
        {
            // The comparison uses the enum's underlying values, so a gate opens at its named phase
            // and stays open for every phase with a higher value.
            return CurrentRolloutPhase >= EmailRolloutPhase.SimulatorsOnly;
        }

        /// <summary>
        /// Check if test feedback (Math, Reading, Writing, Science) should be enabled
        /// </summary>
        public bool IsTestFeedbackEnabled()
        {
            // Test feedback and syllabus/lesson feedback share the same threshold, so they always
            // switch on and off together.
            return CurrentRolloutPhase >= EmailRolloutPhase.SimulatorsAndTests;
        }

        /// <summary>
        /// Check if syllabus/lesson feedback should be enabled
        /// </summary>
        public bool IsSyllabusLessonFeedbackEnabled()
        {
            return CurrentRolloutPhase >= EmailRolloutPhase.SimulatorsAndTests;
        }

        /// <summary>
        /// Check if consultation booking requests should be enabled
        /// </summary>
        public bool IsConsultationBookingEnabled()
        {
            return CurrentRolloutPhase >= EmailRolloutPhase.FullDeployment;
        }

        /// <summary>
        /// Validate that email functionality for specific type is rolled out
        /// </summary>
        public bool ValidateEmailTypeEnabled(string emailType)
        {
            try
            {
                // A null type becomes an empty string, which matches no keyword and falls through
                // to the full-deployment rule at the end.
                var emailTypeLower = emailType?.ToLowerInvariant() ?? "";
                
                // The first matching keyword decides the gate, so order matters: "simulator_test"
                // contains "simulator" and is judged by the simulator gate, not the test gate.
                if (emailTypeLower.Contains("simulator"))
                {
                    return IsSimulatorFeedbackEnabled();
                }
                if (emailTypeLower.Contains("test") || emailTypeLower.Contains("question"))
                {
                    return IsTestFeedbackEnabled();
                }
                if (emailTypeLower.Contains("syllabus") || emailTypeLower.Contains("lesson"))
                {
                    return IsSyllabusLessonFeedbackEnabled();
                }
                if (emailTypeLower.Contains("consultation") || emailTypeLower.Contains("coaching"))
                {
                    return IsConsultationBookingEnabled();
                }
                
                // Unknown email types are allowed only in full deployment
                return IsConsultationBookingEnabled();
            }
            catch (Exception ex)
            {
                // Records which type and phase were involved before the method answers false.
                _telemetry?.TrackEvent("email_rollout_validation_error", new Dictionary<string, string>
                {
                    { "email_type", emailType ?? "null" },
                    { "rollout_phase", CurrentRolloutPhase.ToString() },
                    { "error_message", ex.Message }
                });
                return false; // Safe default - disable on error
            }
        }

        /// <summary>
        /// Gradually advance to next rollout phase based on health metrics
        /// </summary>
        public async Task<bool> AdvanceToNextPhase()
        {
            try
            {
                var currentPhase = CurrentRolloutPhase;
                // GetNextPhase returns FullDeployment unchanged, so equality here means the last
                // phase has already been reached.
                var nextPhase = GetNextPhase(currentPhase);
                
                if (nextPhase == currentPhase)
                {
                    return false; // Already at final phase
                }
                
                // Check system health before advancing
                var healthPassed = await _healthMonitoring.IsSystemHealthyForAdvancement();
                // A failed health check leaves the phase untouched and only records why
                // advancement was blocked.
                if (!healthPassed)
                {
                    _telemetry?.TrackEvent("email_rollout_advancement_blocked", new Dictionary<string, string>
                    {
                        { "current_phase", currentPhase.ToString() },
                        { "target_phase", nextPhase.ToString() },
                        { "reason", "health_check_failed" }
                    });
                    
                    return false;
                }
                
                return await SetRolloutPhase(nextPhase, "manual_change");
            }
            catch (Exception ex)
            {
                // Exceptions from the health check or from SetRolloutPhase are reported to
                // telemetry and turned into false.
                _telemetry?.TrackException(ex, new Dictionary<string, string>
                {
                    { "operation", "AdvanceToNextPhase" },
                    { "current_phase", CurrentRolloutPhase.ToString() }
                });
                return false;
            }
        }

        /// <summary>
        /// Set specific rollout phase with validation
        /// </summary>
        public async Task<bool> SetRolloutPhase(EmailRolloutPhase newPhase, string reason = "manual_change")
        {
            try
            {
                var oldPhase = CurrentRolloutPhase;
                
                // Requesting the phase already in effect returns true without telemetry,
                // monitoring or validation.
                if (oldPhase == newPhase)
                {
                    return true;
                }
                
                // The static phase changes before monitoring starts, so if
                // StartIntensiveMonitoring throws, the catch returns false while the new phase is
                // already in effect for all callers.
                CurrentRolloutPhase = newPhase;
                LastPhaseChangeTime = DateTime.UtcNow;
                
                // Track rollout phase change
                _telemetry?.TrackEvent("email_rollout_phase_change", new Dictionary<string, string>
                {
                    { "old_phase", oldPhase.ToString() },
                    { "new_phase", newPhase.ToString() },
                    { "reason", reason },
                    { "auto_rollback_enabled", AutoRollbackEnabled.ToString().ToLowerInvariant() },
                    { "platform", "Windows" }
                }, new Dictionary<string, double>
                {
                    { "phase_change_timestamp", DateTimeOffset.UtcNow.ToUnixTimeSeconds() }
                });
                
                // Start health monitoring for new phase
                await _healthMonitoring.StartIntensiveMonitoring(newPhase);
                
                // Run validation tests
                _ = Task.Run(async () => await ValidatePhaseDeployment(newPhase));
                
                LogCurrentRolloutStatus();
                // True means the phase switched and monitoring started; the validation launched
                // above runs unawaited and may roll the phase back later.
                return true;
            }
            catch (Exception ex)
            {
                _telemetry?.TrackException(ex, new Dictionary<string, string>
                {
                    { "operation", "SetRolloutPhase" },
                    { "target_phase", newPhase.ToString() },
                    { "reason", reason }
                });
                return false;
            }
        }

        /// <summary>
        /// Emergency rollback to previous phase or disable email entirely
        /// </summary>
        public async Task<bool> EmergencyRollback(EmailRolloutPhase? targetPhase = null, string reason = "automatic_rollback")
        {
            try
            {
                var currentPhase = CurrentRolloutPhase;
                // An explicit target wins; otherwise the phase drops one step, e.g. FullDeployment
                // gives SimulatorsAndTests, while Disabled stays Disabled.
                var rollbackPhase = targetPhase ?? GetSafeRollbackPhase(currentPhase);
                
                // auto_triggered is true when the reason contains "automatic", as the default
                // does; the "validation_failure" reason from ValidatePhaseDeployment yields false.
                _telemetry?.TrackEvent("email_rollout_emergency_rollback", new Dictionary<string, string>
                {
                    { "original_phase", currentPhase.ToString() },
                    { "rollback_phase", rollbackPhase.ToString() },
                    { "reason", reason },
                    { "auto_triggered", reason.Contains("automatic").ToString().ToLowerInvariant() }
                });
                
                // The reason gets a prefix, so a validation-triggered rollback is recorded as
                // "emergency_rollback_validation_failure".
                var result = await SetRolloutPhase(rollbackPhase, $"emergency_rollback_{reason}");
                
                // SetRolloutPhase also returns true when the target equals the current phase (e.g.
                // rolling back from Disabled), so auto-rollback is suspended in that case too.
                if (result)
                {
                    // Disable auto-rollback temporarily after emergency action
                    AutoRollbackEnabled = false;
                    
                    // Re-enable auto-rollback after cool-down period (30 minutes)
                    _ = Task.Delay(TimeSpan.FromMinutes(30)).ContinueWith(_ => 
                    {
                        // Runs about 30 minutes later on the thread pool and sets the flag to true
                        // regardless of any value assigned to it in the meantime.
                        AutoRollbackEnabled = true;
                    });
                }
                
                return result;
            }
            catch (Exception ex)
            {
                _telemetry?.TrackException(ex, new Dictionary<string, string>
                {
                    { "operation", "EmergencyRollback" },
                    { "target_phase", targetPhase?.ToString() ?? "auto" },
                    { "reason", reason }
                });
                // Any exception, including one from SetRolloutPhase's own awaited work, ends in
                // false with the phase possibly already changed.
                return false;
            }
        }

        /// <summary>
        /// Validate the deployed phase by running the email test suites it enables
        /// </summary>
        private async Task ValidatePhaseDeployment(EmailRolloutPhase phase)
        {
            try
            {
                // Test email classification and routing for this phase
                var emailService = EmailService.Instance;
                // One entry per suite: true if that suite reported success.
                var testResults = new List<bool>();
                
                // Each phase runs the suites for every feature it enables; Disabled and any other
                // value reach default and return before any telemetry is sent.
                switch (phase)
                {
                    case EmailRolloutPhase.SimulatorsOnly:
                        // Suites are awaited one after another, so a later suite starts only after
                        // the earlier one finishes.
                        testResults.Add(await emailService.SendSimulatorFeedbackTestSuiteAsync("rollout-test@mailtest.example", "rollout-user@mailtest.example"));
                        break;
                        
                    case EmailRolloutPhase.SimulatorsAndTests:
                        testResults.Add(await emailService.SendSimulatorFeedbackTestSuiteAsync("rollout-test@mailtest.example", "rollout-user@mailtest.example"));
                        testResults.Add(await emailService.SendTestFeedbackTestSuiteAsync("rollout-test@mailtest.example", "rollout-user@mailtest.example"));
                        testResults.Add(await emailService.SendSyllabusFeedbackTestSuiteAsync("rollout-test@mailtest.example", "rollout-user@mailtest.example"));
                        break;
                        
                    case EmailRolloutPhase.FullDeployment:
                        testResults.Add(await emailService.SendSimulatorFeedbackTestSuiteAsync("rollout-test@mailtest.example", "rollout-user@mailtest.example"));
                        testResults.Add(await emailService.SendTestFeedbackTestSuiteAsync("rollout-test@mailtest.example", "rollout-user@mailtest.example"));
                        testResults.Add(await emailService.SendSyllabusFeedbackTestSuiteAsync("rollout-test@mailtest.example", "rollout-user@mailtest.example"));
                        testResults.Add(await emailService.SendConsultationTestSuiteAsync("rollout-client@mailtest.example", "rollout-consultant@mailtest.example"));
                        break;
                        
                    default:
                        return;
                }
                
                var totalTests = testResults.Count;
                var successCount = testResults.Count(static r => r);
                // The zero guard keeps an empty list from dividing by zero. With FullDeployment
                // and 3 of 4 suites passing the rate is 0.75; SimulatorsOnly runs one suite, so
                // its rate is always 0 or 1.
                var successRate = totalTests > 0 ? (double)successCount / totalTests : 0;
                
                _telemetry?.TrackEvent("email_rollout_phase_validation", new Dictionary<string, string>
                {
                    { "phase", phase.ToString() },
                    { "validation_passed", (successRate >= 0.8).ToString().ToLowerInvariant() }
                }, new Dictionary<string, double>
                {
                    { "total_tests", totalTests },
                    { "passed_tests", successCount },
                    { "success_rate", successRate }
                });
                
                // Auto-rollback if validation fails significantly
                if (successRate < 0.8)
                {
                    // Rates below 0.8 always produce this warning, whether or not a rollback
                    // follows.
                    _telemetry?.TrackEvent("email_rollout_validation_warning", new Dictionary<string, string>
                    {
                        { "phase", phase.ToString() },
                        { "success_rate", successRate.ToString("P1") },
                        { "threshold", "80%" }
                    });
                    
                    // Only rates below 0.5 roll back, and only while auto-rollback is on: 0.75
                    // just warns, 0.25 rolls back one step.
                    if (AutoRollbackEnabled && successRate < 0.5) // Rollback if <50% success
                    {
                        // No target is given, so EmergencyRollback picks the next lower phase;
                        // this also suspends auto-rollback, so a second failed validation within
                        // 30 minutes does not roll back again.
                        await EmergencyRollback(reason: "validation_failure");
                    }
                }
            }
            catch (Exception ex)
            {
                // A suite that throws skips the remaining suites, the validation event and any
                // rollback; only the exception is reported.
                _telemetry?.TrackException(ex, new Dictionary<string, string>
                {
                    { "operation", "ValidatePhaseDeployment" },
                    { "phase", phase.ToString() }
                });
            }
        }

        /// <summary>
        /// Get next rollout phase in sequence
        /// </summary>
        private EmailRolloutPhase GetNextPhase(EmailRolloutPhase currentPhase)
        {
            // The default arm covers values outside the four named phases.
            return currentPhase switch
            {
                EmailRolloutPhase.Disabled => EmailRolloutPhase.SimulatorsOnly,
                EmailRolloutPhase.SimulatorsOnly => EmailRolloutPhase.SimulatorsAndTests,
                EmailRolloutPhase.SimulatorsAndTests => EmailRolloutPhase.FullDeployment,
                EmailRolloutPhase.FullDeployment => EmailRolloutPhase.FullDeployment, // Final phase
                _ => EmailRolloutPhase.Disabled
            };
        }

        /// <summary>
        /// Get safe fallback phase for rollback scenarios
        /// </summary>
        private EmailRolloutPhase GetSafeRollbackPhase(EmailRolloutPhase currentPhase)
        {
            // Disabled and unrecognised values both map to Disabled, the lowest phase a rollback
            // can reach.
            return currentPhase switch
            {
                EmailRolloutPhase.FullDeployment => EmailRolloutPhase.SimulatorsAndTests,
                EmailRolloutPhase.SimulatorsAndTests => EmailRolloutPhase.SimulatorsOnly,
                EmailRolloutPhase.SimulatorsOnly => EmailRolloutPhase.Disabled,
                _ => EmailRolloutPhase.Disabled // Safe fallback
            };
        }

        /// <summary>
        /// Load rollout configuration from settings and environment overrides
        /// </summary>
        private void LoadRolloutConfiguration()
        {
            // An exception at any step keeps whatever values earlier steps already assigned;
            // nothing is reverted.
            try
            {
                // Load from configuration service
                if (_config != null)
                {
                    // Parsing ignores case; an empty or unparsable setting leaves the phase as it
                    // was, Disabled unless set earlier.
                    var phaseString = _config.EmailRolloutCurrentPhase;
                    if (!string.IsNullOrEmpty(phaseString) && Enum.TryParse<EmailRolloutPhase>(phaseString, true, out var phase))
                    {
                        CurrentRolloutPhase = phase;
                    }
                    
                    // Unlike the phase, the auto-rollback flag is copied from configuration
                    // without validation whenever a configuration service is present.
                    AutoRollbackEnabled = _config.EmailRolloutAutoRollbackEnabled;
                }
                
                // Override from environment variables
                var envPhase = Environment.GetEnvironmentVariable(EnvironmentOverrides.ROLLOUT_PHASE);
                // Environment variables are read after configuration, so a parsable value here
                // overrides the configured phase.
                if (!string.IsNullOrEmpty(envPhase) && Enum.TryParse<EmailRolloutPhase>(envPhase, true, out var envPhaseEnum))
                {
                    CurrentRolloutPhase = envPhaseEnum;
                }
                
                var envRollback = Environment.GetEnvironmentVariable(EnvironmentOverrides.AUTO_ROLLBACK_ENABLED);
                // bool.TryParse accepts "true" or "false" in any case; any other text leaves the
                // configured value in place.
                if (!string.IsNullOrEmpty(envRollback) && bool.TryParse(envRollback, out var envRollbackBool))
                {
                    AutoRollbackEnabled = envRollbackBool;
                }
            }
            catch (Exception)
            {
                // Use safe defaults on configuration error
            }
        }

        /// <summary>
        /// Log current rollout status for debugging and monitoring
        /// </summary>
        private void LogCurrentRolloutStatus()
        {
            // Production status logging disabled
        }

        /// <summary>
        /// Get rollout status information for monitoring dashboards
        /// </summary>
        public Dictionary<string, object> GetRolloutStatus()
        {
            // A snapshot built at call time: phase_numeric is the enum's underlying value,
            // last_change_utc is formatted to the second without a zone marker, and the elapsed
            // time is fractional minutes.
            return new Dictionary<string, object>
            {
                { "current_phase", CurrentRolloutPhase.ToString() },
                { "phase_numeric", (int)CurrentRolloutPhase },
                { "simulators_enabled", IsSimulatorFeedbackEnabled() },
                { "tests_enabled", IsTestFeedbackEnabled() },
                { "syllabus_enabled", IsSyllabusLessonFeedbackEnabled() },
                { "consultations_enabled", IsConsultationBookingEnabled() },
                { "auto_rollback_enabled", AutoRollbackEnabled },
                { "last_change_utc", LastPhaseChangeTime.ToString("yyyy-MM-dd HH:mm:ss") },
                { "time_since_last_change_minutes", (DateTime.UtcNow - LastPhaseChangeTime).TotalMinutes }
            };
        }

        /// <summary>
        /// Environment variable names that override rollout configuration
        /// </summary>
        public static class EnvironmentOverrides
        {
            /// <summary>
            /// These names are looked up by LoadRolloutConfiguration, and their values override the
            /// matching configuration settings.
            /// </summary>
            public static readonly string ROLLOUT_PHASE = "EMAIL_ROLLOUT_PHASE";
            public static readonly string AUTO_ROLLBACK_ENABLED = "EMAIL_AUTO_ROLLBACK_ENABLED";
            public static readonly string ROLLBACK_ERROR_THRESHOLD = "EMAIL_ROLLBACK_ERROR_THRESHOLD_PERCENT";
            public static readonly string ROLLBACK_CHECK_WINDOW_MINUTES = "EMAIL_ROLLBACK_CHECK_WINDOW_MINUTES";
        }
    }
}
