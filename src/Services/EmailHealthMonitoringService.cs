using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace QuadeLia.Services
{
    /// <summary>
    /// Continuous monitoring service for email system health with automated rollback triggers.
    /// Monitors email success/failure rates, response times, and error patterns to ensure
    /// system health during rollout phases and trigger rollbacks when needed.
    /// </summary>
    public class EmailHealthMonitoringService
    {
        /// <summary>
        /// The lock is static because it guards creation of the static singleton instance.
        /// </summary>
        private static readonly object _lockObject = new object();
        private readonly TelemetryService? _telemetry;
        private readonly EmailConfigurationService _config;
        private System.Threading.Timer? _healthCheckTimer;
        // Configuration defaults
        private static int _healthCheckIntervalMinutes = 5;
        private static double _errorRateAlertThreshold = 15.0;      // 15% error rate triggers alert
        private static double _errorRateRollbackThreshold = 25.0;   // 25% error rate triggers rollback
        private static int _minimumSampleSize = 10;                 // Minimum emails needed for reliable metrics
        private static int _monitoringWindowMinutes = 30;           // Rolling window for metrics calculation
        private static int _intensiveMonitoringMinutes = 120;       // 2-hour intensive monitoring after transitions
        /// <summary>
        /// Health check interval in minutes (how often to check system health).
        /// </summary>
        public static int HealthCheckIntervalMinutes 
        { 
            get => _healthCheckIntervalMinutes;
            set => _healthCheckIntervalMinutes = value; 
        }
        /// <summary>
        /// Error rate threshold (percentage) that triggers health alerts.
        /// </summary>
        public static double ErrorRateAlertThreshold 
        { 
            get => _errorRateAlertThreshold;
            set => _errorRateAlertThreshold = value; 
        }
        /// <summary>
        /// Error rate threshold (percentage) that triggers automatic rollback.
        /// </summary>
        public static double ErrorRateRollbackThreshold 
        { 
            get => _errorRateRollbackThreshold;
            set => _errorRateRollbackThreshold = value; 
        }
        /// <summary>
        /// Minimum sample size required for reliable health metrics.
        /// </summary>
        public static int MinimumSampleSize 
        { 
            get => _minimumSampleSize;
            set => _minimumSampleSize = value; 
        }
        /// <summary>
        /// Rolling window in minutes for calculating health metrics.
        /// </summary>
        public static int MonitoringWindowMinutes 
        { 
            get => _monitoringWindowMinutes;
            set => _monitoringWindowMinutes = value; 
        }
        /// <summary>
        /// Duration in minutes for intensive monitoring after phase transitions.
        /// </summary>
        public static int IntensiveMonitoringDurationMinutes 
        { 
            get => _intensiveMonitoringMinutes;
            set => _intensiveMonitoringMinutes = value; 
        }

        // Recent email metrics tracking
        private readonly object _metricsLock = new object();
        private readonly List<EmailHealthMetrics> _recentMetrics = new();
        /// <summary>
        /// Each event holds its own timestamp, so the window can be recomputed with different
        /// settings without losing data.
        /// </summary>
        private readonly Queue<(DateTime timestamp, bool success, string? errorType, string? context, double durationMs)> _recentEvents = new();

        /// <summary>
        /// Environment variable overrides for health monitoring configuration.
        /// </summary>
        public static class EnvironmentOverrides
        {
            /// <summary>
            /// These are the names of the environment variables read in LoadHealthConfiguration.
            /// </summary>
            public static readonly string ERROR_RATE_ALERT_THRESHOLD = "EMAIL_ERROR_RATE_ALERT_THRESHOLD";
            public static readonly string ERROR_RATE_ROLLBACK_THRESHOLD = "EMAIL_ERROR_RATE_ROLLBACK_THRESHOLD";
            public static readonly string HEALTH_CHECK_INTERVAL_MINUTES = "EMAIL_HEALTH_CHECK_INTERVAL_MINUTES";
            public static readonly string MONITORING_WINDOW_MINUTES = "EMAIL_MONITORING_WINDOW_MINUTES";
        }

        /// <summary>
        /// Thread-safe singleton instance.
        /// </summary>
        public static EmailHealthMonitoringService Instance
        {
            // Double-checked locking means the lock is taken only while the instance has not been
            // created yet.
            get
            {
                if (_instance == null)
                {
                    lock (_lockObject)
                    {
                        // The ??= re-checks under the lock so two threads racing past the outer
                        // check still create only one instance.
                        _instance ??= new EmailHealthMonitoringService();
                    }
                }
                return _instance;
            }
        }

        private static EmailHealthMonitoringService? _instance;

        /// <summary>
        /// Configuration is loaded before the timer starts, so the first interval already reflects
        /// any environment override.
        /// </summary>
        private EmailHealthMonitoringService()
        {
            _telemetry = TelemetryService.Instance;
            _config = EmailConfigurationService.Instance;

            // Load health monitoring configuration
            LoadHealthConfiguration();
            
            // Start background health monitoring
            StartHealthMonitoring();
            
            LogHealthConfiguration();
        }

        /// <summary>
        /// Track an email event for health monitoring purposes.
        /// </summary>
        /// <param name="success">Whether the email was sent successfully</param>
        /// <param name="errorType">Type of error if email failed</param>
        /// <param name="context">Context of the email send operation</param>
        /// <param name="durationMs">Time taken to send the email</param>
        public void TrackEmailEvent(bool success, string? errorType = null, string? context = null, double durationMs = 0)
        {
            try
            {
                lock (_metricsLock)
                {
                    // Add to recent events queue
                    _recentEvents.Enqueue((DateTime.UtcNow, success, errorType, context, durationMs));

                    // Remove old events outside monitoring window
                    var cutoff = DateTime.UtcNow.AddMinutes(-MonitoringWindowMinutes);
                    // Events are enqueued in time order, so the oldest is always at the front and
                    // pruning can stop at the first event still inside the window.
                    while (_recentEvents.Count > 0 && _recentEvents.Peek().timestamp < cutoff)
                    {
                        _recentEvents.Dequeue();
                    }

                    // Track telemetry for immediate visibility
                    _telemetry?.TrackEvent("email_health_event", new Dictionary<string, string>
                    {
                        { "success", success.ToString().ToLowerInvariant() },
                        { "error_type", errorType ?? "none" },
                        { "context", context ?? "unknown" },
                        { "monitoring_window_minutes", MonitoringWindowMinutes.ToString() }
                    }, new Dictionary<string, double>
                    {
                        { "duration_ms", durationMs },
                        { "events_in_window", _recentEvents.Count }
                    });
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"❌ Error tracking email event: {ex.Message}");
            }
        }

        /// <summary>
        /// Get current email health metrics based on recent events.
        /// </summary>
        /// <returns>Current health metrics</returns>
        public EmailHealthMetrics GetCurrentHealthMetrics()
        {
            try
            {
                lock (_metricsLock)
                {
                    var now = DateTime.UtcNow;
                    var windowStart = now.AddMinutes(-MonitoringWindowMinutes);
                    // This filter repeats the cutoff because the queue is only pruned when a new
                    // event arrives, so it can still hold events older than the window when no
                    // mail has been sent for a while.
                    var windowEvents = _recentEvents.Where(e => e.timestamp >= windowStart).ToList();

                    var metrics = new EmailHealthMetrics
                    {
                        WindowStart = windowStart,
                        WindowEnd = now,
                        TotalEmails = windowEvents.Count,
                        SuccessfulEmails = windowEvents.Count(e => e.success),
                        FailedEmails = windowEvents.Count(e => !e.success)
                    };

                    // With no events in the window the rates and the average stay at their default
                    // values, which avoids dividing by zero and averaging an empty sequence.
                    if (metrics.TotalEmails > 0)
                    {
                        // Both rates are percentages out of the window total. For example, 3
                        // failures out of 12 emails give an ErrorRate of 25 and a SuccessRate of
                        // 75.
                        metrics.SuccessRate = (double)metrics.SuccessfulEmails / metrics.TotalEmails * 100;
                        metrics.ErrorRate = (double)metrics.FailedEmails / metrics.TotalEmails * 100;
                        metrics.AverageResponseTimeMs = windowEvents.Average(e => e.durationMs);

                        // Categorize error types
                        var failedEvents = windowEvents.Where(e => !e.success && !string.IsNullOrEmpty(e.errorType));
                        foreach (var failedEvent in failedEvents)
                        {
                            // Error types are lower-cased before matching and before counting, so
                            // "SMTP_Timeout" and "smtp_timeout" share one ErrorsByType key. Only
                            // the first matching category is counted, and "smtp" or "connection"
                            // is checked first, so "smtp_timeout" counts as a connection error and
                            // not as a timeout.
                            var errorType = failedEvent.errorType!.ToLowerInvariant();
                            
                            // Track specific error categories
                            if (errorType.Contains("smtp") || errorType.Contains("connection"))
                                metrics.SmtpConnectionErrors++;
                            else if (errorType.Contains("auth"))
                                metrics.AuthenticationErrors++;
                            else if (errorType.Contains("timeout"))
                                metrics.TimeoutErrors++;
                            else if (errorType.Contains("validation"))
                                metrics.ValidationErrors++;

                            // Track by error type frequency
                            if (!metrics.ErrorsByType.ContainsKey(errorType))
                                metrics.ErrorsByType[errorType] = 0;
                            metrics.ErrorsByType[errorType]++;
                        }

                        // Calculate context distribution
                        var contextEvents = windowEvents.Where(e => !string.IsNullOrEmpty(e.context));
                        foreach (var contextEvent in contextEvents)
                        {
                            var context = contextEvent.context!;
                            if (!metrics.EmailsByContext.ContainsKey(context))
                                metrics.EmailsByContext[context] = 0;
                            metrics.EmailsByContext[context]++;
                        }
                    }

                    return metrics;
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"❌ Error getting health metrics: {ex.Message}");
                // On failure this returns an empty window with zero totals. That is below any
                // positive MinimumSampleSize, so the callers treat it as insufficient data.
                return new EmailHealthMetrics 
                { 
                    WindowStart = DateTime.UtcNow.AddMinutes(-MonitoringWindowMinutes), 
                    WindowEnd = DateTime.UtcNow 
                };
            }
        }

        /// <summary>
        /// Check if system health is satisfactory for advancing to next rollout phase.
        /// </summary>
        /// <returns>True if system is healthy enough for advancement</returns>
        public async Task<bool> IsSystemHealthyForAdvancement()
        {
            try
            {
                var metrics = GetCurrentHealthMetrics();

                // Require minimum sample size for reliable decision
                if (metrics.TotalEmails < MinimumSampleSize)
                {
                    System.Diagnostics.Debug.WriteLine($"â„¹ï¸ Insufficient sample size for health check: {metrics.TotalEmails} < {MinimumSampleSize}");
                    return false;
                }

                // Check error rate threshold (use more conservative threshold for advancement)
                var advancementThreshold = ErrorRateRollbackThreshold * 0.6; // 60% of rollback threshold
                if (metrics.ErrorRate > advancementThreshold)
                {
                    System.Diagnostics.Debug.WriteLine($"â„¹ï¸ Error rate too high for advancement: {metrics.ErrorRate:F1}% > {advancementThreshold:F1}%");
                    return false;
                }

                // Check for critical error patterns
                if (metrics.SmtpConnectionErrors > 5 || metrics.AuthenticationErrors > 2)
                {
                    System.Diagnostics.Debug.WriteLine($"â„¹ï¸ Critical SMTP/Auth errors detected: SMTP={metrics.SmtpConnectionErrors}, Auth={metrics.AuthenticationErrors}");
                    return false;
                }

                // Check response time health (response time > 10 seconds indicates issues)
                if (metrics.AverageResponseTimeMs > 10000)
                {
                    System.Diagnostics.Debug.WriteLine($"â„¹ï¸ Average response time too high: {metrics.AverageResponseTimeMs:F0}ms");
                    return false;
                }

                System.Diagnostics.Debug.WriteLine($"â„¹ï¸ System health satisfactory: Error rate {metrics.ErrorRate:F1}%, Response time {metrics.AverageResponseTimeMs:F0}ms");
                return true;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"âŒ Error checking system health: {ex.Message}");
                // Unlike the rollback check, a failure here returns false, so the rollout does not
                // advance while health is unknown.
                return false; // Conservative: don't advance if health check fails
            }
        }

        /// <summary>
        /// Check if system requires immediate rollback based on current health metrics.
        /// </summary>
        /// <returns>True if rollback is required</returns>
        public bool RequiresEmergencyRollback()
        {
            try
            {
                var metrics = GetCurrentHealthMetrics();

                // Don't trigger rollback with insufficient data
                if (metrics.TotalEmails < MinimumSampleSize)
                {
                    return false;
                }

                // Critical error rate threshold
                if (metrics.ErrorRate >= ErrorRateRollbackThreshold)
                {
                    System.Diagnostics.Debug.WriteLine($"ðŸ”¥ CRITICAL: Error rate exceeded rollback threshold: {metrics.ErrorRate:F1}% >= {ErrorRateRollbackThreshold:F1}%");
                    return true;
                }

                // Critical error patterns that indicate system failure
                if (metrics.SmtpConnectionErrors >= 10 || metrics.AuthenticationErrors >= 5)
                {
                    System.Diagnostics.Debug.WriteLine($"ðŸ”¥ CRITICAL: System errors detected - SMTP: {metrics.SmtpConnectionErrors}, Auth: {metrics.AuthenticationErrors}");
                    return true;
                }

                // Check if success rate has dropped significantly from baseline
                var isBaselineCheck = metrics.ErrorRate >= ErrorRateRollbackThreshold && metrics.TotalEmails >= 20;
                if (isBaselineCheck)
                {
                    System.Diagnostics.Debug.WriteLine($"ðŸ”¥ CRITICAL: High error rate with sufficient sample: {metrics.ErrorRate:F1}% with {metrics.TotalEmails} emails");
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"âŒ Error checking rollback requirements: {ex.Message}");
                // When health cannot be determined this returns true, so callers such as
                // PerformHealthCheck treat an internal failure as a reason to roll back.
                return true; // Conservative: trigger rollback if can't determine health
            }
        }

        /// <summary>
        /// Trigger intensive monitoring mode after phase transitions.
        /// </summary>
        /// <param name="phase">Phase that was just activated</param>
        public async Task StartIntensiveMonitoring(EmailRolloutPhase phase)
        {
            try
            {
                _telemetry?.TrackEvent("email_health_intensive_monitoring_start", new Dictionary<string, string>
                {
                    { "phase", phase.ToString() },
                    { "duration_minutes", IntensiveMonitoringDurationMinutes.ToString() }
                });

                // Reduce health check interval during intensive monitoring
                var originalInterval = HealthCheckIntervalMinutes;
                // Halving uses integer division, so an interval of 5 becomes 2 and an interval of
                // 1 stays 1; the floor of one minute keeps the timer period above zero.
                HealthCheckIntervalMinutes = Math.Max(1, originalInterval / 2); // Check twice as frequently

                // Restart timer with new interval
                RestartHealthCheckTimer();

                // Schedule return to normal monitoring after intensive period
                _ = Task.Delay(TimeSpan.FromMinutes(IntensiveMonitoringDurationMinutes)).ContinueWith(_ =>
                {
                    HealthCheckIntervalMinutes = originalInterval;
                    RestartHealthCheckTimer();

                    _telemetry?.TrackEvent("email_health_intensive_monitoring_end", new Dictionary<string, string>
                    {
                        { "phase", phase.ToString() },
                        { "duration_minutes", IntensiveMonitoringDurationMinutes.ToString() }
                    });

                    System.Diagnostics.Debug.WriteLine($"â„¹ï¸ Intensive email health monitoring completed for {phase}");
                });

                System.Diagnostics.Debug.WriteLine($"â„¹ï¸ Started intensive email health monitoring for {phase} ({IntensiveMonitoringDurationMinutes} minutes)");

                await Task.CompletedTask; // Convert to async for consistency
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"âŒ Error starting intensive monitoring: {ex.Message}");
            }
        }

        /// <summary>
        /// Start background health monitoring timer.
        /// </summary>
        private void StartHealthMonitoring()
        {
            try
            {
                var interval = TimeSpan.FromMinutes(HealthCheckIntervalMinutes);
                // The first check runs one full interval after start, not immediately, and then
                // repeats at the same period.
                _healthCheckTimer = new System.Threading.Timer(PerformHealthCheck, null, interval, interval);

                System.Diagnostics.Debug.WriteLine($"â„¹ï¸ Email health monitoring started: check every {HealthCheckIntervalMinutes} minutes");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"âŒ Error starting health monitoring: {ex.Message}");
            }
        }

        /// <summary>
        /// Restart health check timer with current interval.
        /// </summary>
        private void RestartHealthCheckTimer()
        {
            try
            {
                // The old timer is disposed before the new one is created, so two timers never
                // keep firing at once. A callback that is already running may still finish.
                _healthCheckTimer?.Dispose();
                
                var interval = TimeSpan.FromMinutes(HealthCheckIntervalMinutes);
                _healthCheckTimer = new System.Threading.Timer(PerformHealthCheck, null, interval, interval);

                System.Diagnostics.Debug.WriteLine($"â„¹ï¸ Health monitoring timer restarted: check every {HealthCheckIntervalMinutes} minutes");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"âŒ Error restarting health check timer: {ex.Message}");
            }
        }

        /// <summary>
        /// Perform periodic health check and trigger alerts/rollback if needed.
        /// </summary>
        /// <param name="state">Timer state (unused)</param>
        private void PerformHealthCheck(object? state)
        {
            try
            {
                var metrics = GetCurrentHealthMetrics();

                // Track health metrics in telemetry
                _telemetry?.TrackEvent("email_health_check", new Dictionary<string, string>
                {
                    { "requires_alert", (metrics.ErrorRate >= ErrorRateAlertThreshold).ToString().ToLowerInvariant() },
                    { "requires_rollback", RequiresEmergencyRollback().ToString().ToLowerInvariant() },
                    { "sufficient_sample_size", (metrics.TotalEmails >= MinimumSampleSize).ToString().ToLowerInvariant() }
                }, new Dictionary<string, double>
                {
                    { "success_rate_percent", metrics.SuccessRate },
                    { "error_rate_percent", metrics.ErrorRate },
                    { "total_emails", metrics.TotalEmails },
                    { "avg_response_time_ms", metrics.AverageResponseTimeMs }
                });

                // Store health check result
                lock (_metricsLock)
                {
                    // Stored results are kept for 24 hours, measured by each result's WindowEnd.
                    _recentMetrics.Add(metrics);
                    
                    // Keep only recent metrics (last 24 hours)
                    var cutoff = DateTime.UtcNow.AddHours(-24);
                    _recentMetrics.RemoveAll(m => m.WindowEnd < cutoff);
                }

                // Alerts and rollbacks need at least MinimumSampleSize emails in the window, so a
                // handful of failures in a quiet period (for example 3 of 4, a 75% error rate)
                // never triggers either.
                if (metrics.TotalEmails >= MinimumSampleSize)
                {
                    // Check for alerts (trigger if error rate exceeds threshold)
                    if (metrics.ErrorRate >= ErrorRateAlertThreshold)
                    {
                        TriggerHealthAlert(metrics);
                    }

                    // Check for emergency rollback (trigger if rollback conditions met)
                    if (RequiresEmergencyRollback())
                    {
                        // The rollback awaits the rollout service, so it is started on the thread
                        // pool rather than awaited here. That keeps the timer callback short, and
                        // a failure inside it is caught and reported by TriggerEmergencyRollback.
                        _ = Task.Run(() => TriggerEmergencyRollback(metrics));
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"âŒ Error during periodic health check: {ex.Message}");
                _telemetry?.TrackException(ex, new Dictionary<string, string>
                {
                    { "operation", "PerformHealthCheck" }
                });
            }
        }

        /// <summary>
        /// Trigger health alert for monitoring systems.
        /// </summary>
        /// <param name="metrics">Current health metrics that triggered alert</param>
        private void TriggerHealthAlert(EmailHealthMetrics metrics)
        {
            try
            {
                System.Diagnostics.Debug.WriteLine($"âš ï¸ EMAIL HEALTH ALERT: Error rate {metrics.ErrorRate:F1}% exceeds threshold {ErrorRateAlertThreshold:F1}%");

                // Track alert in telemetry for monitoring dashboards
                _telemetry?.TrackEvent("email_health_alert", new Dictionary<string, string>
                {
                    { "alert_type", "error_rate_threshold" },
                    { "error_rate_percent", metrics.ErrorRate.ToString("F1") },
                    { "threshold_percent", ErrorRateAlertThreshold.ToString("F1") },
                    { "total_emails", metrics.TotalEmails.ToString() },
                    { "time_window_minutes", MonitoringWindowMinutes.ToString() }
                });

                // Track specific error patterns
                if (metrics.ErrorsByType.Any())
                {
                    foreach (var errorType in metrics.ErrorsByType)
                    {
                        System.Diagnostics.Debug.WriteLine($"  Error type '{errorType.Key}': {errorType.Value} occurrences");
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"âŒ Error triggering health alert: {ex.Message}");
            }
        }

        /// <summary>
        /// Trigger emergency rollback due to critical email system failure.
        /// </summary>
        /// <param name="metrics">Current health metrics that triggered rollback</param>
        private async Task TriggerEmergencyRollback(EmailHealthMetrics metrics)
        {
            try
            {
                System.Diagnostics.Debug.WriteLine($"ðŸ”¥ EMERGENCY ROLLBACK TRIGGERED: Error rate {metrics.ErrorRate:F1}% exceeds rollback threshold {ErrorRateRollbackThreshold:F1}%");

                // Track emergency rollback trigger
                _telemetry?.TrackEvent("email_health_emergency_rollback_triggered", new Dictionary<string, string>
                {
                    { "trigger_reason", "health_monitoring" },
                    { "error_rate_percent", metrics.ErrorRate.ToString("F1") },
                    { "rollback_threshold_percent", ErrorRateRollbackThreshold.ToString("F1") },
                    { "total_emails", metrics.TotalEmails.ToString() },
                    { "smtp_connection_errors", metrics.SmtpConnectionErrors.ToString() },
                    { "authentication_errors", metrics.AuthenticationErrors.ToString() }
                });

                // Execute emergency rollback
                var rolloutService = EmailRolloutService.Instance;
                // The first argument is passed as null and a fixed reason string identifies this
                // as an automatic rollback started by health monitoring.
                var rollbackSuccess = await rolloutService.EmergencyRollback(null, "health_monitoring_automatic");

                if (rollbackSuccess)
                {
                    System.Diagnostics.Debug.WriteLine("âœ… Emergency rollback completed successfully due to health monitoring");
                }
                else
                {
                    // A false result is reported separately from exceptions, so dashboards can
                    // tell a declined or failed rollback apart from a crash.
                    System.Diagnostics.Debug.WriteLine("âŒ Emergency rollback failed - manual intervention required");
                    
                    // Track rollback failure
                    _telemetry?.TrackEvent("email_health_rollback_failed", new Dictionary<string, string>
                    {
                        { "trigger_reason", "health_monitoring" },
                        { "intervention_required", "manual" }
                    });
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"âŒ Error during emergency rollback: {ex.Message}");
                _telemetry?.TrackException(ex, new Dictionary<string, string>
                {
                    { "operation", "TriggerEmergencyRollback" }
                });
            }
        }

        /// <summary>
        /// Load health monitoring configuration from environment variables.
        /// </summary>
        private void LoadHealthConfiguration()
        {
            try
            {
                // Override default thresholds with environment variables
                var alertThresholdOverride = Environment.GetEnvironmentVariable(EnvironmentOverrides.ERROR_RATE_ALERT_THRESHOLD);
                // Values that are missing, empty or unparsable leave the default unchanged. The
                // threshold values are not range-checked here, unlike the interval and window,
                // which must be positive.
                if (!string.IsNullOrEmpty(alertThresholdOverride) && double.TryParse(alertThresholdOverride, out double alertThreshold))
                {
                    ErrorRateAlertThreshold = alertThreshold;
                    System.Diagnostics.Debug.WriteLine($"â„¹ï¸ Email alert threshold set from environment: {alertThreshold}%");
                }

                var rollbackThresholdOverride = Environment.GetEnvironmentVariable(EnvironmentOverrides.ERROR_RATE_ROLLBACK_THRESHOLD);
                if (!string.IsNullOrEmpty(rollbackThresholdOverride) && double.TryParse(rollbackThresholdOverride, out double rollbackThreshold))
                {
                    ErrorRateRollbackThreshold = rollbackThreshold;
                    System.Diagnostics.Debug.WriteLine($"â„¹ï¸ Email rollback threshold set from environment: {rollbackThreshold}%");
                }

                // Override health check interval
                var intervalOverride = Environment.GetEnvironmentVariable(EnvironmentOverrides.HEALTH_CHECK_INTERVAL_MINUTES);
                // Only positive values are accepted, because TimeSpan.FromMinutes(0) would give a
                // timer with a zero period.
                if (!string.IsNullOrEmpty(intervalOverride) && int.TryParse(intervalOverride, out int interval) && interval > 0)
                {
                    HealthCheckIntervalMinutes = interval;
                    System.Diagnostics.Debug.WriteLine($"â„¹ï¸ Email health check interval set from environment: {interval} minutes");
                }

                // Override monitoring window
                var windowOverride = Environment.GetEnvironmentVariable(EnvironmentOverrides.MONITORING_WINDOW_MINUTES);
                if (!string.IsNullOrEmpty(windowOverride) && int.TryParse(windowOverride, out int window) && window > 0)
                {
                    MonitoringWindowMinutes = window;
                    System.Diagnostics.Debug.WriteLine($"â„¹ï¸ Email monitoring window set from environment: {window} minutes");
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"âŒ Error loading email health configuration: {ex.Message}");
            }
        }

        /// <summary>
        /// Log health monitoring configuration for debugging.
        /// </summary>
        private void LogHealthConfiguration()
        {
            System.Diagnostics.Debug.WriteLine($"â„¹ï¸ Email Health Monitoring Configuration:");
            System.Diagnostics.Debug.WriteLine($"  - Error Rate Alert Threshold: {ErrorRateAlertThreshold:F1}%");
            System.Diagnostics.Debug.WriteLine($"  - Error Rate Rollback Threshold: {ErrorRateRollbackThreshold:F1}%");
            System.Diagnostics.Debug.WriteLine($"  - Health Check Interval: {HealthCheckIntervalMinutes} minutes");
            System.Diagnostics.Debug.WriteLine($"  - Monitoring Window: {MonitoringWindowMinutes} minutes");
            System.Diagnostics.Debug.WriteLine($"  - Minimum Sample Size: {MinimumSampleSize} emails");
            System.Diagnostics.Debug.WriteLine($"  - Intensive Monitoring Duration: {IntensiveMonitoringDurationMinutes} minutes");
        }

        /// <summary>
        /// Get health status summary for admin tools and debugging.
        /// </summary>
        /// <returns>Dictionary of current health metrics and status</returns>
        public Dictionary<string, object> GetHealthStatus()
        {
            var metrics = GetCurrentHealthMetrics();

            return new Dictionary<string, object>
            {
                { "current_error_rate_percent", metrics.ErrorRate },
                { "current_success_rate_percent", metrics.SuccessRate },
                { "total_emails_in_window", metrics.TotalEmails },
                { "successful_emails", metrics.SuccessfulEmails },
                { "failed_emails", metrics.FailedEmails },
                { "alert_threshold_percent", ErrorRateAlertThreshold },
                { "rollback_threshold_percent", ErrorRateRollbackThreshold },
                { "requires_alert", metrics.TotalEmails >= MinimumSampleSize && metrics.ErrorRate >= ErrorRateAlertThreshold },
                { "requires_rollback", RequiresEmergencyRollback() },
                { "monitoring_window_minutes", MonitoringWindowMinutes },
                { "avg_response_time_ms", metrics.AverageResponseTimeMs },
                { "smtp_connection_errors", metrics.SmtpConnectionErrors },
                { "authentication_errors", metrics.AuthenticationErrors },
                { "timeout_errors", metrics.TimeoutErrors },
                { "validation_errors", metrics.ValidationErrors },
                { "window_start_utc", metrics.WindowStart.ToString("yyyy-MM-dd HH:mm:ss") },
                { "window_end_utc", metrics.WindowEnd.ToString("yyyy-MM-dd HH:mm:ss") }
            };
        }

        /// <summary>
        /// Dispose of health monitoring service and clean up timers.
        /// </summary>
        public void Dispose()
        {
            // Only the timer is released; the stored events remain, and a pending
            // intensive-monitoring continuation can still create a new timer afterwards.
            _healthCheckTimer?.Dispose();
        }
    }
}
