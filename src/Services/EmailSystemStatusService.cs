/*
 * Builds a snapshot of the email feedback system by reading the configuration, rollout,
 * health-monitoring, telemetry and Firestore services, then turns their key/value reports into a
 * score, status text, recommendations and alerts. GetSystemStatusAsync fills an EmailSystemStatus
 * in a fixed order: it gathers the raw dictionaries first, then computes a weighted health score,
 * then adds recommendations and alerts that read both the raw dictionaries and the computed health
 * text. GetRolloutRecommendations builds on that snapshot to decide whether a rollout phase may
 * advance or should roll back. PerformHealthCheck runs separate per-component checks and counts
 * the critical failures. Most steps catch their own exceptions and substitute a fallback value, so
 * the three public async methods return a result object instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace QuadeLia.Services
{
    /// <summary>
    /// Comprehensive status service for the email feedback system.
    /// Aggregates information from rollout, health monitoring, and Firebase services.
    /// Provides complete visibility into email system status and operational metrics.
    /// </summary>
    public class EmailSystemStatusService
    {
        // Service dependencies
        private readonly EmailConfigurationService _config;
        /// <summary>
        /// Each dependency is another service's shared instance, captured once when this singleton
        /// is first built and reused for every later call.
        /// </summary>
        private readonly TelemetryService _telemetry;
        private readonly EmailRolloutService _rollout;
        private readonly EmailHealthMonitoringService _healthMonitoring;
        private readonly FirestoreService _firestore;

        // Singleton pattern
        private static EmailSystemStatusService? _instance;
        /// <summary>
        /// Guards creation of the single instance so that concurrent first calls to Instance cannot
        /// construct two objects.
        /// </summary>
        private static readonly object _lockObject = new();

        /// <summary>
        /// Uses lazily created, double-checked access. The unlocked null test skips the lock once
        /// the instance exists, and the lock is taken only while it is still null.
        /// </summary>
        public static EmailSystemStatusService Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lockObject)
                    {
                        // The null test is repeated inside the lock. A second thread that passed
                        // the outer check while the first was constructing will then reuse the
                        // existing instance instead of replacing it.
                        _instance ??= new EmailSystemStatusService();
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Runs only once, through Instance. It requires the other services' Instance accessors to
        /// be usable at that moment, because any exception here escapes to the caller of Instance.
        /// </summary>
        private EmailSystemStatusService()
        {
            // Initialize service dependencies
            _config = EmailConfigurationService.Instance;
            _telemetry = TelemetryService.Instance;
            _rollout = EmailRolloutService.Instance;
            _healthMonitoring = EmailHealthMonitoringService.Instance;
            _firestore = FirestoreService.Instance;
        }

        /// <summary>
        /// Gets comprehensive email system status including all operational metrics.
        /// </summary>
        public async Task<EmailSystemStatus> GetSystemStatusAsync()
        {
            // The order of steps matters. EvaluateOverallHealth reads Configuration,
            // HealthMetrics, RolloutStatus and FeatureStatus, so those must be filled first.
            // GenerateRecommendations reads OverallHealthStatus, so it must follow the evaluation.
            // GetActiveAlerts reads the same dictionaries again.
            try
            {
                var status = new EmailSystemStatus
                {
                    StatusTimestamp = DateTime.UtcNow,
                    SystemVersion = "ETAPA 10 - Controlled Deployment"
                };

                // Gather configuration status
                status.Configuration = GetConfigurationStatus();

                // Gather rollout status
                status.RolloutStatus = _rollout.GetRolloutStatus();

                // Gather health metrics
                status.HealthMetrics = _healthMonitoring.GetHealthStatus();

                // Gather feature status
                status.FeatureStatus = GetFeatureStatus();

                // Determine overall system health
                await EvaluateOverallHealth(status);

                // Generate recommendations
                GenerateRecommendations(status);

                // Add recent events (if available)
                status.RecentEvents = GetRecentEvents();

                // Generate alerts
                status.ActiveAlerts = GetActiveAlerts(status);

                return status;
            }
            catch (Exception ex)
            {
                // Telemetry is accessed with a null-conditional call here, so the fallback status
                // below is still returned if _telemetry is null. That fallback carries a single
                // alert built from the exception message and is marked not operational.
                _telemetry?.TrackException(ex, new Dictionary<string, string> { ["operation"] = "GetSystemStatusAsync" });

                // Return minimal status on error
                return new EmailSystemStatus
                {
                    StatusTimestamp = DateTime.UtcNow,
                    SystemVersion = "ETAPA 10 - Controlled Deployment",
                    IsSystemOperational = false,
                    OverallHealthStatus = "Error - Unable to determine status",
                    ActiveAlerts = new List<string> { $"Status service error: {ex.Message}" }
                };
            }
        }

        /// <summary>
        /// Gathers email configuration status.
        /// </summary>
        private Dictionary<string, object> GetConfigurationStatus()
        {
            // Exposes configuration flags as boxed values under fixed keys. The
            // app_insights_json_fallback_present flag is true only when the environment setting is
            // absent but a connection string is still available from the configuration service.
            try
            {
                return new Dictionary<string, object>
                {
                    ["email_configuration_valid"] = _config.IsEmailConfigurationValid,
                    ["recipient_emails_configured"] = _config.AreRecipientEmailsConfigured,
                    ["gmail_configured"] = !string.IsNullOrEmpty(_config.GmailUsername),
                    ["admin_email_configured"] = !string.IsNullOrEmpty(_config.AdminEmail),
                    ["consultant_email_configured"] = !string.IsNullOrEmpty(_config.ConsultantEmail),
                    ["app_insights_configured"] = _config.IsAppInsightsConfiguredFromEnvironment,
                    ["app_insights_json_fallback_present"] = !_config.IsAppInsightsConfiguredFromEnvironment &&
                                                            !string.IsNullOrEmpty(_config.AppInsightsConnectionString),
                    ["base_consultation_price"] = _config.BaseConsultationPrice,
                    ["primary_recipient_email"] = _config.PrimaryRecipientEmail,
                    ["configuration_diagnostic"] = _config.GetDiagnosticInfo()
                };
            }
            catch (Exception ex)
            {
                // On failure only configuration_error is present. Later readers fall back to false
                // for the missing flags, so configuration then scores 0 and triggers the "invalid
                // configuration" alert and recommendation.
                return new Dictionary<string, object>
                {
                    ["configuration_error"] = ex.Message
                };
            }
        }

        /// <summary>
        /// Gathers feature availability status.
        /// </summary>
        private Dictionary<string, bool> GetFeatureStatus()
        {
            try
            {
                // The health_monitoring entry is hard-coded to true, so a successfully built map
                // always has at least one enabled feature out of eight. The remaining entries come
                // from the rollout, Firestore and telemetry services.
                return new Dictionary<string, bool>
                {
                    ["simulator_feedback"] = _rollout.IsSimulatorFeedbackEnabled(),
                    ["test_feedback"] = _rollout.IsTestFeedbackEnabled(),
                    ["syllabus_lesson_feedback"] = _rollout.IsSyllabusLessonFeedbackEnabled(),
                    ["consultation_booking"] = _rollout.IsConsultationBookingEnabled(),
                    ["firebase_integration"] = FirestoreService.UseCloudFunctionsTrigger,
                    ["auto_rollback"] = EmailRolloutService.AutoRollbackEnabled,
                    ["health_monitoring"] = true, // Always active
                    ["telemetry_tracking"] = _telemetry.IsInitialized
                };
            }
            catch (Exception)
            {
                // An empty map gives zero feature points in EvaluateOverallHealth, because that
                // step skips scoring when the count is 0. Every GetValueOrDefault lookup on it
                // falls back to false.
                return new Dictionary<string, bool>();
            }
        }

        /// <summary>
        /// Evaluates overall system health based on all metrics.
        /// </summary>
        private async Task EvaluateOverallHealth(EmailSystemStatus status)
        {
            try
            {
                // Four sections add up to a maximum of 100: configuration 25, error rate 35,
                // rollout phase 20 and features 20. The percentage is totalScore / maxScore * 100.
                // At 70 or above the system counts as operational, which covers Fair, Good and
                // Excellent. Example: valid configuration with recipients but no App Insights
                // gives 20, an 8% error rate with enough volume gives 25, SimulatorsAndTests gives
                // 15, and 6 of 8 features gives 15. That totals 75, which is Fair and operational.
                int totalScore = 0;
                int maxScore = 0;

                // Configuration health (25% weight)
                maxScore += 25;
                // Of the 25 configuration points, a valid email configuration is worth 15, and
                // recipients and App Insights are worth 5 each. A missing key falls back to false
                // and earns nothing.
                if ((bool)status.Configuration.GetValueOrDefault("email_configuration_valid", false))
                    totalScore += 15;
                if ((bool)status.Configuration.GetValueOrDefault("recipient_emails_configured", false))
                    totalScore += 5;
                if ((bool)status.Configuration.GetValueOrDefault("app_insights_configured", false))
                    totalScore += 5;

                // Health metrics (35% weight)
                maxScore += 35;
                // A missing error rate defaults to 100% here, which scores 0 if the volume gate
                // passes. The other methods in this class default it to 0.0 instead.
                var errorRate = (double)status.HealthMetrics.GetValueOrDefault("current_error_rate_percent", 100.0);
                var totalEmails = (int)status.HealthMetrics.GetValueOrDefault("total_emails_in_window", 0);
                // Below the minimum sample size, a flat 20 of the 35 points is given regardless of
                // the error rate. At or above it, bands apply: 5% or less gives 35, 10% or less
                // gives 25, 20% or less gives 15, 30% or less gives 5, and above 30% gives 0. For
                // example, 12% earns 15.
                if (totalEmails >= EmailHealthMonitoringService.MinimumSampleSize)
                {
                    if (errorRate <= 5.0) totalScore += 35;
                    else if (errorRate <= 10.0) totalScore += 25;
                    else if (errorRate <= 20.0) totalScore += 15;
                    else if (errorRate <= 30.0) totalScore += 5;
                }
                else
                {
                    // Insufficient volume: assume healthy to allow rollout
                    totalScore += 20;
                }

                // Rollout stability (20% weight)
                maxScore += 20;
                // Phase names are compared as strings. Any value other than the three deployment
                // names scores 0, the same as "Disabled".
                var phase = status.RolloutStatus.GetValueOrDefault("current_phase", "Disabled").ToString() ?? "Disabled";
                switch (phase)
                {
                    case "FullDeployment":
                        totalScore += 20;
                        break;
                    case "SimulatorsAndTests":
                        totalScore += 15;
                        break;
                    case "SimulatorsOnly":
                        totalScore += 10;
                        break;
                    case "Disabled":
                        // No points for disabled, but not an error
                        break;
                }

                // Feature availability (20% weight)
                maxScore += 20;
                // Points are proportional to the share of true flags and truncated to an integer.
                // For example, 5 of 8 enabled gives (int)(20.0 * 5 / 8) = (int)12.5 = 12.
                var enabledFeatures = status.FeatureStatus.Values.Count(v => v);
                var totalFeatures = status.FeatureStatus.Count;
                if (totalFeatures > 0)
                {
                    totalScore += (int)(20.0 * enabledFeatures / totalFeatures);
                }

                // Calculate health percentage
                var healthPercentage = maxScore > 0 ? (double)totalScore / maxScore * 100 : 0;

                // Determine operational status
                status.IsSystemOperational = healthPercentage >= 70.0;

                // Determine health status text
                status.OverallHealthStatus = healthPercentage switch
                {
                    >= 90 => "Excellent",
                    >= 80 => "Good",
                    >= 70 => "Fair",
                    >= 50 => "Poor",
                    _ => "Critical"
                };
            }
            catch (Exception)
            {
                // On any failure during scoring the status is forced to not operational with the
                // text "Error". That text matches none of the health labels that the
                // recommendation and rollout logic check for.
                status.IsSystemOperational = false;
                status.OverallHealthStatus = "Error";
            }
        }

        /// <summary>
        /// Generates actionable recommendations based on system state.
        /// </summary>
        private void GenerateRecommendations(EmailSystemStatus status)
        {
            try
            {
                // Clears any earlier entries so the list reflects only this evaluation pass.
                status.Recommendations.Clear();

                // Configuration recommendations
                if (!(bool)status.Configuration.GetValueOrDefault("email_configuration_valid", false))
                {
                    status.Recommendations.Add("Configure Gmail SMTP credentials to enable email functionality");
                }

                if (!(bool)status.Configuration.GetValueOrDefault("app_insights_configured", false))
                {
                    status.Recommendations.Add("Set APPINSIGHTS_CONNECTION_STRING as an environment variable for telemetry and monitoring");
                }

                // Health monitoring recommendations
                var errorRate = (double)status.HealthMetrics.GetValueOrDefault("current_error_rate_percent", 0.0);
                var totalEmails = (int)status.HealthMetrics.GetValueOrDefault("total_emails_in_window", 0);
                // Error-rate advice is given only once the window holds enough emails. Rates of
                // 20% or more produce the high-rate message. Rates from 10% up to but not
                // including 20% produce the elevated message. Lower rates add nothing.
                if (totalEmails >= EmailHealthMonitoringService.MinimumSampleSize)
                {
                    if (errorRate >= 20.0)
                    {
                        status.Recommendations.Add($"High error rate detected ({errorRate:F1}%) - investigate SMTP configuration and connectivity");
                    }
                    else if (errorRate >= 10.0)
                    {
                        status.Recommendations.Add($"Elevated error rate ({errorRate:F1}%) - monitor closely and investigate patterns");
                    }
                }

                // Rollout recommendations
                var currentPhase = status.RolloutStatus.GetValueOrDefault("current_phase", "Disabled").ToString();
                var minutesSinceChange = (double)status.RolloutStatus.GetValueOrDefault("time_since_last_change_minutes", 0.0);

                // A phase that is neither "Disabled" nor "FullDeployment" is suggested for
                // advancement only after more than 1440 minutes and with Excellent or Good health.
                // For example, 1500 minutes in SimulatorsOnly is reported as 25.0 hours.
                if (currentPhase == "Disabled")
                {
                    status.Recommendations.Add("Email system disabled - consider enabling simulator feedback for gradual rollout");
                }
                else if (currentPhase != "FullDeployment" && minutesSinceChange > 1440) // 24 hours
                {
                    // This depends on OverallHealthStatus, which EvaluateOverallHealth must have
                    // set before this method runs.
                    if (status.OverallHealthStatus == "Excellent" || status.OverallHealthStatus == "Good")
                    {
                        status.Recommendations.Add($"System stable in {currentPhase} for {minutesSinceChange / 60:F1} hours - consider advancing to next rollout phase");
                    }
                }

                // Feature recommendations
                if (!status.FeatureStatus.GetValueOrDefault("firebase_integration", false))
                {
                    // FeatureStatus lookups default to false, so an empty feature map produces
                    // both this recommendation and the auto-rollback one.
                    status.Recommendations.Add("Consider enabling Firebase integration for dual-strategy email delivery");
                }

                if (!status.FeatureStatus.GetValueOrDefault("auto_rollback", false))
                {
                    status.Recommendations.Add("Enable automatic rollback for safer deployment management");
                }

                // General recommendations
                if (status.Recommendations.Count == 0 && status.OverallHealthStatus == "Excellent")
                {
                    // The "optimal" message is added only when no other recommendation was
                    // produced and the score reached the Excellent band.
                    status.Recommendations.Add("System operating optimally - continue monitoring");
                }
            }
            catch (Exception ex)
            {
                // Entries added before the failure are kept, and the error text is appended after
                // them.
                status.Recommendations.Add($"Error generating recommendations: {ex.Message}");
            }
        }

        /// <summary>
        /// Gets recent system events derived from the current state.
        /// </summary>
        private List<string> GetRecentEvents()
        {
            try
            {
                // Events are derived from the present state rather than read from a stored
                // history. Each condition below adds at most one line.
                var events = new List<string>();

                // Add basic system events based on current state
                var now = DateTime.UtcNow;
                var lastChange = EmailRolloutService.LastPhaseChangeTime;
                var timeSinceChange = now - lastChange;

                // A phase change is reported only if it happened less than 24 hours ago. The
                // elapsed minutes are rounded to whole numbers, for example "95 minutes ago".
                if (timeSinceChange.TotalHours < 24)
                {
                    events.Add($"Rollout phase changed {timeSinceChange.TotalMinutes:F0} minutes ago to {EmailRolloutService.CurrentRolloutPhase}");
                }

                // Add health events
                var healthStatus = _healthMonitoring.GetHealthStatus();
                // Health data is read here by a fresh call to the monitoring service, not taken
                // from status.HealthMetrics, so its figures come from a separate read.
                var errorRate = (double)healthStatus.GetValueOrDefault("current_error_rate_percent", 0.0);
                if (errorRate > 0)
                {
                    events.Add($"Current error rate: {errorRate:F1}% over monitoring window");
                }

                var totalEmails = (int)healthStatus.GetValueOrDefault("total_emails_in_window", 0);
                if (totalEmails > 0)
                {
                    events.Add($"{totalEmails} emails processed in current monitoring window");
                }

                // Add configuration event
                if (!_config.IsEmailConfigurationValid)
                {
                    events.Add("Email configuration validation failed - system cannot send emails");
                }

                // Caps the list at ten entries. The checks above add at most four.
                return events.Take(10).ToList(); // Limit to 10 most recent events
            }
            catch (Exception ex)
            {
                return new List<string> { $"Error loading recent events: {ex.Message}" };
            }
        }

        /// <summary>
        /// Gets active system alerts based on current conditions.
        /// </summary>
        private List<string> GetActiveAlerts(EmailSystemStatus status)
        {
            try
            {
                // Alerts are prefixed CRITICAL, WARNING or INFO, and are built from the same
                // dictionaries the score used.
                var alerts = new List<string>();

                // Configuration alerts
                if (!(bool)status.Configuration.GetValueOrDefault("email_configuration_valid", false))
                {
                    alerts.Add("CRITICAL: Email configuration invalid - system cannot send emails");
                }

                // Health monitoring alerts
                var errorRate = (double)status.HealthMetrics.GetValueOrDefault("current_error_rate_percent", 0.0);
                var totalEmails = (int)status.HealthMetrics.GetValueOrDefault("total_emails_in_window", 0);
                var requiresRollback = (bool)status.HealthMetrics.GetValueOrDefault("requires_rollback", false);

                if (totalEmails >= EmailHealthMonitoringService.MinimumSampleSize)
                {
                    // When the volume gate passes, a rollback condition takes precedence, so at
                    // most one of the two error-rate alerts is added.
                    if (requiresRollback)
                    {
                        alerts.Add($"CRITICAL: Error rate {errorRate:F1}% exceeds rollback threshold - automatic rollback may be triggered");
                    }
                    else if (errorRate >= EmailHealthMonitoringService.ErrorRateAlertThreshold)
                    {
                        alerts.Add($"WARNING: Error rate {errorRate:F1}% exceeds alert threshold");
                    }
                }

                // Rollout alerts
                var currentPhase = status.RolloutStatus.GetValueOrDefault("current_phase", "Disabled").ToString();
                // A missing phase defaults to "Disabled", so this informational alert also appears
                // when the rollout report lacks the key.
                if (currentPhase == "Disabled")
                {
                    alerts.Add("INFO: Email system disabled - no emails will be sent");
                }

                // Feature alerts
                if (!status.FeatureStatus.GetValueOrDefault("telemetry_tracking", false))
                {
                    alerts.Add("WARNING: Telemetry tracking disabled - limited monitoring capabilities");
                }

                return alerts;
            }
            catch (Exception ex)
            {
                return new List<string> { $"Error loading alerts: {ex.Message}" };
            }
        }

        /// <summary>
        /// Gets gradual rollout recommendations based on system health.
        /// </summary>
        public async Task<Dictionary<string, object>> GetRolloutRecommendations()
        {
            try
            {
                // Builds a full status snapshot first. Its score, health text and raw metrics
                // drive every decision below.
                var status = await GetSystemStatusAsync();
                var recommendations = new Dictionary<string, object>();

                // Basic system readiness check
                var currentPhase = status.RolloutStatus.GetValueOrDefault("current_phase", "Disabled").ToString();
                var minutesSinceChange = (double)status.RolloutStatus.GetValueOrDefault("time_since_last_change_minutes", 0.0);
                var errorRate = (double)status.HealthMetrics.GetValueOrDefault("current_error_rate_percent", 0.0);
                var totalEmails = (int)status.HealthMetrics.GetValueOrDefault("total_emails_in_window", 0);

                // The defaults are no advance, no rollback and an empty reason. The reason stays
                // empty when the system is not operational, is already in FullDeployment, or has
                // only Fair health.
                recommendations["current_phase"] = currentPhase!;
                recommendations["system_health"] = status.OverallHealthStatus;
                recommendations["can_advance"] = false;
                recommendations["should_rollback"] = false;
                recommendations["recommendation_reason"] = "";

                // Advancing requires all of the following in order: an operational system outside
                // FullDeployment, Excellent or Good health, at least 120 minutes since the last
                // change, the minimum sample size, and an error rate of 10% or less. The first
                // failing gate after the health check sets the reason. For example, Good health
                // with 90 minutes elapsed gives "Too soon since last phase change (90 minutes)".
                if (status.IsSystemOperational && currentPhase != "FullDeployment")
                {
                    if (status.OverallHealthStatus == "Excellent" || status.OverallHealthStatus == "Good")
                    {
                        if (minutesSinceChange >= 120) // 2 hours minimum
                        {
                            if (totalEmails >= EmailHealthMonitoringService.MinimumSampleSize)
                            {
                                if (errorRate <= 10.0)
                                {
                                    recommendations["can_advance"] = true;
                                    recommendations["recommendation_reason"] = $"System healthy ({status.OverallHealthStatus}) with low error rate ({errorRate:F1}%) for {minutesSinceChange / 60:F1} hours";
                                }
                                else
                                {
                                    recommendations["recommendation_reason"] = $"Error rate too high for advancement ({errorRate:F1}%)";
                                }
                            }
                            else
                            {
                                recommendations["recommendation_reason"] = $"Insufficient email volume for advancement decision ({totalEmails} emails)";
                            }
                        }
                        else
                        {
                            recommendations["recommendation_reason"] = $"Too soon since last phase change ({minutesSinceChange:F0} minutes)";
                        }
                    }
                }

                // A rollback flag from the health metrics sets should_rollback and overwrites any
                // reason set above. It does not reset can_advance, so both flags can come back
                // true.
                var requiresRollback = (bool)status.HealthMetrics.GetValueOrDefault("requires_rollback", false);
                if (requiresRollback)
                {
                    recommendations["should_rollback"] = true;
                    recommendations["recommendation_reason"] = $"High error rate ({errorRate:F1}%) requires immediate rollback";
                }

                return recommendations;
            }
            catch (Exception ex)
            {
                // Error results still carry can_advance and should_rollback as false, so callers
                // can read those keys in either case.
                return new Dictionary<string, object>
                {
                    ["error"] = ex.Message,
                    ["can_advance"] = false,
                    ["should_rollback"] = false
                };
            }
        }

        /// <summary>
        /// Performs basic system health check and returns quick status.
        /// </summary>
        public async Task<Dictionary<string, object>> PerformHealthCheck()
        {
            try
            {
                // The components entry is a nested dictionary. Each component check adds its own
                // map of healthy, critical and status_message to it.
                var healthCheck = new Dictionary<string, object>
                {
                    ["timestamp"] = DateTime.UtcNow,
                    ["overall_status"] = "Unknown",
                    ["components"] = new Dictionary<string, object>()
                };

                // Takes back the same dictionary instance stored above, so writes to components
                // appear inside healthCheck.
                var components = (Dictionary<string, object>)healthCheck["components"];

                // Configuration health
                bool overallHealthy = true;
                // Any unhealthy component among configuration, telemetry, rollout and monitoring
                // marks the overall status Unhealthy, including telemetry, which is flagged
                // non-critical.
                var configHealth = CheckEmailConfigurationHealth();
                components["email_configuration"] = configHealth;
                if (!(bool)configHealth["healthy"]) overallHealthy = false;

                // Telemetry health
                var telemetryHealth = CheckTelemetryHealth();
                components["telemetry"] = telemetryHealth;
                if (!(bool)telemetryHealth["healthy"]) overallHealthy = false;

                // Rollout service health
                var rolloutHealth = CheckRolloutHealth();
                components["rollout_service"] = rolloutHealth;
                if (!(bool)rolloutHealth["healthy"]) overallHealthy = false;

                // Health monitoring service health
                var monitoringHealth = CheckHealthMonitoringHealth();
                components["health_monitoring"] = monitoringHealth;
                if (!(bool)monitoringHealth["healthy"]) overallHealthy = false;

                // Firebase health (warning only, not critical for email functionality)
                var firebaseHealth = CheckFirebaseHealth();
                // The Firebase result is recorded but never cleared overallHealthy. Its check also
                // reports healthy as true in every branch.
                components["firebase_integration"] = firebaseHealth;
                // Firebase is optional, doesn't affect overall health

                healthCheck["overall_status"] = overallHealthy ? "Healthy" : "Unhealthy";
                // Counts components that are unhealthy and marked critical. A missing critical key
                // counts as critical. Example: an uninitialised telemetry service makes
                // overall_status "Unhealthy" but adds 0 here, because its critical value is false.
                healthCheck["critical_issues_count"] = components.Values
                    .Cast<Dictionary<string, object>>()
                    .Count(c => !(bool)c.GetValueOrDefault("healthy", false) && (bool)c.GetValueOrDefault("critical", true));

                return healthCheck;
            }
            catch (Exception ex)
            {
                // The error result has no components or critical_issues_count keys, only the
                // timestamp, status and message.
                return new Dictionary<string, object>
                {
                    ["timestamp"] = DateTime.UtcNow,
                    ["overall_status"] = "Error",
                    ["error"] = ex.Message
                };
            }
        }

        private Dictionary<string, object> CheckEmailConfigurationHealth()
        {
            try
            {
                // Health follows the configuration service's validity flag alone. The details only
                // report which pieces are present, and the app password is reduced to a
                // present-or-absent flag.
                var health = new Dictionary<string, object>
                {
                    ["healthy"] = _config.IsEmailConfigurationValid,
                    ["critical"] = true,
                    ["status_message"] = "",
                    ["details"] = new Dictionary<string, object>()
                };

                var details = (Dictionary<string, object>)health["details"];
                details["gmail_configured"] = !string.IsNullOrEmpty(_config.GmailUsername);
                details["gmail_password_configured"] = !string.IsNullOrEmpty(_config.GmailAppPassword);
                details["recipients_configured"] = _config.AreRecipientEmailsConfigured;

                if ((bool)health["healthy"])
                {
                    health["status_message"] = "Email configuration valid and ready";
                }
                else
                {
                    health["status_message"] = "Email configuration incomplete - check SMTP credentials";
                }

                return health;
            }
            catch (Exception ex)
            {
                return new Dictionary<string, object>
                {
                    ["healthy"] = false,
                    ["critical"] = true,
                    ["status_message"] = $"Error checking configuration: {ex.Message}"
                };
            }
        }

        private Dictionary<string, object> CheckTelemetryHealth()
        {
            // This check has no exception handling of its own. A failure here is caught by
            // PerformHealthCheck, which returns its error result.
            return new Dictionary<string, object>
            {
                ["healthy"] = _telemetry.IsInitialized,
                ["critical"] = false, // Telemetry failure shouldn't stop email system
                ["status_message"] = _telemetry.IsInitialized ? "Telemetry active" : "Telemetry not initialized"
            };
        }

        private Dictionary<string, object> CheckRolloutHealth()
        {
            try
            {
                var rolloutStatus = _rollout.GetRolloutStatus();
                return new Dictionary<string, object>
                {
                    ["healthy"] = true,
                    ["critical"] = true,
                    ["status_message"] = $"Rollout service active - Phase: {rolloutStatus["current_phase"]}",
                    ["details"] = rolloutStatus
                };
            }
            catch (Exception ex)
            {
                return new Dictionary<string, object>
                {
                    ["healthy"] = false,
                    ["critical"] = true,
                    ["status_message"] = $"Rollout service error: {ex.Message}"
                };
            }
        }

        private Dictionary<string, object> CheckHealthMonitoringHealth()
        {
            try
            {
                var healthStatus = _healthMonitoring.GetHealthStatus();
                // Monitoring counts as active only when its report contains
                // current_error_rate_percent. The value of that entry is not checked.
                var monitoringActive = healthStatus.ContainsKey("current_error_rate_percent");

                return new Dictionary<string, object>
                {
                    ["healthy"] = monitoringActive,
                    ["critical"] = true,
                    ["status_message"] = monitoringActive ? "Health monitoring active" : "Health monitoring not responding",
                    ["details"] = healthStatus
                };
            }
            catch (Exception ex)
            {
                return new Dictionary<string, object>
                {
                    ["healthy"] = false,
                    ["critical"] = true,
                    ["status_message"] = $"Health monitoring error: {ex.Message}"
                };
            }
        }

        private Dictionary<string, object> CheckFirebaseHealth()
        {
            try
            {
                var firestoreStatus = _firestore.GetFirestoreStatus();
                // Both flags are string values parsed with bool.Parse, which accepts "true" or
                // "false" in any letter case. Any other text throws and lands in the catch, which
                // still reports healthy. The integration counts as active only when both flags are
                // true.
                var firebaseActive = bool.Parse(firestoreStatus.GetValueOrDefault("use_cloud_functions_trigger", "false")) &&
                                   bool.Parse(firestoreStatus.GetValueOrDefault("firestore_initialized", "false"));

                return new Dictionary<string, object>
                {
                    ["healthy"] = true, // Firebase is optional
                    ["critical"] = false, // Not critical for email operation
                    ["status_message"] = firebaseActive ? "Firebase integration active" : "Firebase integration disabled",
                    ["details"] = firestoreStatus
                };
            }
            catch (Exception ex)
            {
                // Even on error, Firebase is reported as healthy and non-critical, so it cannot
                // change the overall status or the critical issue count.
                return new Dictionary<string, object>
                {
                    ["healthy"] = true, // Don't penalize if Firebase is not configured
                    ["critical"] = false,
                    ["status_message"] = $"Firebase check error: {ex.Message}"
                };
            }
        }
    }
}
