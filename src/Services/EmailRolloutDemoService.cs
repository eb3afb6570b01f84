/*
 * Runs a scripted demonstration of a phased email rollout using singleton services for sending
 * mail, controlling the rollout phase, health monitoring, system status, configuration and
 * telemetry. RunCompleteRolloutDemo resets the rollout to Disabled and then advances one phase at
 * a time. At each phase it sends a test email of the kind that phase enables, with fixed pauses
 * between steps, and can optionally inject failures in place of the last advance. Every step runs
 * through DemoStep, which turns exceptions into false, and no step's result stops the sequence.
 * Two shorter demos exercise phase management and health tracking on their own, and both change
 * the phase and health data held by those singletons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace QuadeLia.Services
{
    public class EmailRolloutDemoService
    {
        /// <summary>
        /// These service fields are set once in the constructor from each service's Instance
        /// property and are never reassigned.
        /// </summary>
        private readonly EmailService _emailService;
        private readonly EmailRolloutService _rolloutService;
        private readonly EmailHealthMonitoringService _healthMonitoring;
        private readonly EmailSystemStatusService _statusService;
        private readonly EmailConfigurationService _config;
        private readonly TelemetryService _telemetry;
        
        /// <summary>
        /// This lock only guards the creation of _instance inside the Instance getter.
        /// </summary>
        private static readonly object _lockObject = new object();
        private static EmailRolloutDemoService _instance;

        /// <summary>
        /// This uses double-checked locking. The outer null check skips the lock once the instance
        /// exists, and the inner check stops two threads that both passed the outer check from each
        /// creating an instance.
        /// </summary>
        public static EmailRolloutDemoService Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lockObject)
                    {
                        if (_instance == null)
                        {
                            _instance = new EmailRolloutDemoService();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// The constructor is private, so the only way to build this object is through Instance,
        /// and the dependent singletons are fetched on that first access.
        /// </summary>
        private EmailRolloutDemoService()
        {
            _emailService = EmailService.Instance;
            _rolloutService = EmailRolloutService.Instance;
            _healthMonitoring = EmailHealthMonitoringService.Instance;
            _statusService = EmailSystemStatusService.Instance;
            _config = EmailConfigurationService.Instance;
            _telemetry = TelemetryService.Instance;
        }

        /// <summary>
        /// This method returns true once every step has run, whatever each step reported, because
        /// DemoStep results are discarded. It returns false only when something inside the try
        /// block but outside a step throws, such as a delay or the completion telemetry call.
        /// </summary>
        public async Task<bool> RunCompleteRolloutDemo(string testEmail = null, bool simulateHealthIssues = false)
        {
            var demoId = GenerateId("ROLLOUT_DEMO");
            // The last fallback is a fixed non-blank address, so targetEmail is never null or
            // blank for the test sends below.
            var targetEmail = testEmail ?? _config.AdminEmail ?? "demo@rollout-demo.example";

            try
            {
                // ===== DEMO STEP 1: SYSTEM ASSESSMENT =====
                await DemoStep("📊 System Assessment", async () =>
                {
                    var status = await _statusService.GetSystemStatusAsync();
                    LogSystemStatus(status);
                    return true;
                });

                // ===== DEMO STEP 2: RESET TO DISABLED PHASE =====
                await DemoStep("⏹️ Reset to Disabled Phase", async () =>
                {
                    // The rollout is forced to Disabled so that the three AdvanceToNextPhase calls
                    // that follow start from a known phase rather than whatever phase was current.
                    await _rolloutService.SetRolloutPhase(EmailRolloutPhase.Disabled, "demo_reset");
                    LogCurrentPhase();
                    return true;
                });

                // ===== DEMO STEP 3: PHASE 1 - SIMULATORS =====
                await DemoStep("🎮 Phase 1: Enable Simulators", async () =>
                {
                    // When the advance fails, the step returns false without sending any simulator
                    // emails.
                    var advanced = await _rolloutService.AdvanceToNextPhase();
                    if (advanced)
                    {
                        LogCurrentPhase();
                        
                        // Test simulator functionality
                        return await TestSimulatorFunctionality(targetEmail);
                    }
                    return false;
                });

                // Demo health monitoring with simulator traffic
                await Task.Delay(3000);
                // This step follows a 3-second pause after the simulator sends so that it reads
                // metrics that include them.
                await DemoStep("📈 Health Check After Simulators", async () =>
                {
                    var metrics = _healthMonitoring.GetCurrentHealthMetrics();
                    LogHealthMetrics(metrics);
                    
                    // The advancement check is called but its result is not used, so this step
                    // reports success either way.
                    var healthy = await _healthMonitoring.IsSystemHealthyForAdvancement();
                    return true; // Always successful, just monitoring
                });

                // ===== DEMO STEP 4: PHASE 2 - EXPANDED FEEDBACK =====
                await DemoStep("📚 Phase 2: Enable Tests & Syllabus", async () =>
                {
                    // This is the second advance and it starts from wherever step 3 left the
                    // phase. If step 3's advance failed, this call moves from Disabled instead.
                    var advanced = await _rolloutService.AdvanceToNextPhase();
                    if (advanced)
                    {
                        LogCurrentPhase();
                        
                        // Test expanded functionality
                        return await TestExpandedFunctionality(targetEmail);
                    }
                    return false;
                });

                await Task.Delay(3000);
                
                // ===== DEMO STEP 5: SIMULATE HEALTH ISSUES (OPTIONAL) =====
                if (simulateHealthIssues)
                {
                    // With simulateHealthIssues set, failure injection replaces the third advance,
                    // so full deployment is never reached in this path.
                    await DemoStep("⚠️  Simulate Health Issues", async () =>
                    {
                        // This will trigger the health monitoring to detect issues
                        return await SimulateHealthProblems();
                    });

                    // After a 2-second wait this step logs the phase but does not check it, and it
                    // always returns true unless something throws.
                    await DemoStep("🔄 Monitor Automatic Rollback", async () =>
                    {
                        // Give time for automatic rollback to trigger
                        await Task.Delay(2000);
                        LogCurrentPhase();
                        
                        var currentPhase = EmailRolloutService.CurrentRolloutPhase;
                        return true;
                    });
                }
                else
                {
                    // ===== DEMO STEP 5: PHASE 3 - FULL DEPLOYMENT =====
                    await DemoStep("🚀 Phase 3: Full Deployment", async () =>
                    {
                        // This is the third advance from the Disabled reset, and it is followed by
                        // a consultation email.
                        var advanced = await _rolloutService.AdvanceToNextPhase();
                        if (advanced)
                        {
                            LogCurrentPhase();
                            
                            // Test full functionality
                            return await TestConsultationFunctionality(targetEmail);
                        }
                        return false;
                    });
                }

                // ===== DEMO STEP 6: FINAL ASSESSMENT =====
                await Task.Delay(2000);
                // The final step re-reads the system status and asks for recommendations after all
                // the earlier steps have changed phase and health data.
                await DemoStep("📋 Final Assessment & Recommendations", async () =>
                {
                    var finalStatus = await _statusService.GetSystemStatusAsync();
                    LogSystemStatus(finalStatus);

                    var recommendations = await _statusService.GetRolloutRecommendations();
                    LogRolloutRecommendations(recommendations);
                    
                    return true;
                });

                // Track demo completion
                _telemetry?.TrackEvent("rollout_demo_completed", new Dictionary<string, string>
                {
                    ["demo_id"] = demoId,
                    ["test_email_provided"] = (!string.IsNullOrWhiteSpace(targetEmail)).ToString().ToLowerInvariant(),
                    ["simulated_health_issues"] = simulateHealthIssues.ToString().ToLowerInvariant(),
                    ["final_phase"] = EmailRolloutService.CurrentRolloutPhase.ToString()
                });

                return true;
            }
            catch (Exception ex)
            {
                // The exception is recorded together with this run's demo id, and the caller gets
                // false.
                _telemetry?.TrackException(ex, new Dictionary<string, string>
                {
                    ["demo_id"] = demoId,
                    ["operation"] = "RunCompleteRolloutDemo"
                });
                return false;
            }
        }

        /// <summary>
        /// This method forces SimulatorsOnly, advances once with one-second pauses, then reads the
        /// rollout status, up to 8 health entries and the recommendations. It returns true unless
        /// one of these calls throws.
        /// </summary>
        public async Task<bool> DemonstrateRolloutManagement()
        {
            var demoId = GenerateId("MGMT_DEMO");

            try
            {
                // Show current status
                var status = _rolloutService.GetRolloutStatus();
                foreach (var kvp in status)
                {
                }

                // Demonstrate phase advancement (but stop early for demo)
                await _rolloutService.SetRolloutPhase(EmailRolloutPhase.SimulatorsOnly, "management_demo");
                await Task.Delay(1000);

                // The advance's success flag is not checked, so the demo continues even if the
                // phase did not move.
                await _rolloutService.AdvanceToNextPhase();
                await Task.Delay(1000);

                // Show health monitoring
                var healthStatus = _healthMonitoring.GetHealthStatus();
                // Take(8) caps how many health status entries are read, whatever the dictionary's
                // size.
                foreach (var kvp in healthStatus.Take(8))
                {
                }

                // Show recommendations
                var recommendations = await _statusService.GetRolloutRecommendations();
                foreach (var kvp in recommendations)
                {
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// This method records 10 successes and then 5 failures, reading metrics before the events
        /// and after each batch, and runs both health checks on the result.
        /// </summary>
        public async Task<bool> DemonstrateHealthMonitoring()
        {
            var demoId = GenerateId("HEALTH_DEMO");

            try
            {
                // Show current health
                var metrics = _healthMonitoring.GetCurrentHealthMetrics();
                LogHealthMetrics(metrics);

                // Simulate some email events for demonstration
                for (int i = 0; i < 10; i++)
                {
                    // The response times rise by 50 ms per event: i=0 gives 250 ms and i=9 gives
                    // 250+9*50 = 700 ms.
                    _healthMonitoring.TrackEmailEvent(true, null, "demo_success", 250 + (i * 50));
                    await Task.Delay(100);
                }

                await Task.Delay(1000);
                var healthyMetrics = _healthMonitoring.GetCurrentHealthMetrics();
                LogHealthMetrics(healthyMetrics);

                // Simulate some failures
                for (int i = 0; i < 5; i++)
                {
                    // Each failure carries a 5000 ms response time, so both the failure count and
                    // the average latency go up.
                    _healthMonitoring.TrackEmailEvent(false, "simulated_error", "demo_failure", 5000);
                    await Task.Delay(100);
                }

                await Task.Delay(1000);
                var problemMetrics = _healthMonitoring.GetCurrentHealthMetrics();
                LogHealthMetrics(problemMetrics);

                // Test health checks
                var needsRollback = _healthMonitoring.RequiresEmergencyRollback();
                // Both checks see these 15 new events (10 succeeded and 5 failed) plus anything
                // tracked before. Neither result affects the return value.
                var healthy = await _healthMonitoring.IsSystemHealthyForAdvancement();

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The stepName argument is accepted but not read. Any exception from stepAction becomes
        /// false, so a failed step never aborts the caller.
        /// </summary>
        private async Task<bool> DemoStep(string stepName, Func<Task<bool>> stepAction)
        {
            try
            {
                return await stepAction();
            }
            catch (Exception)
            {
                return false;
            }
        }

        private async Task<bool> TestSimulatorFunctionality(string testEmail)
        {
            try
            {
                // Of these four simulator codes, only the first two, "DLT" and "UAV", are sent
                // because of Take(2). Each send is followed by a 500 ms pause.
                var simulators = new[] { "DLT", "UAV", "TI", "RC" };
                var results = new List<bool>();

                foreach (var simulator in simulators.Take(2)) // Test first 2 for demo
                {
                    var result = await _emailService.SubmitSimulatorFeedback(
                        simulator,
                        testEmail,
                        "Demo User",
                        $"DEMO: Testing {simulator} simulator in Phase 1",
                        true);
                    results.Add(result);
                    
                    await Task.Delay(500);
                }

                // All is true for an empty list. Here the list always has two entries, so the
                // result is true only when both sends succeeded.
                var allSuccessful = results.All(r => r);
                return allSuccessful;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private async Task<bool> TestExpandedFunctionality(string testEmail)
        {
            try
            {
                // Only one result is ever added, so the aggregate below equals the single syllabus
                // send's outcome.
                var results = new List<bool>();

                // Test syllabus feedback
                var sylabusResult = await _emailService.SubmitSyllabusFeedback(
                    "Math Skills",
                    testEmail,
                    "Demo User",
                    "DEMO: Testing syllabus feedback in Phase 2",
                    true);
                results.Add(sylabusResult);

                await Task.Delay(1000);

                var allSuccessful = results.All(r => r);
                return allSuccessful;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private async Task<bool> TestConsultationFunctionality(string testEmail)
        {
            try
            {
                // The method returns the send result as is, and any exception becomes false.
                var result = await _emailService.SubmitConsultation(
                    "Demo Client",
                    testEmail,
                    "+1-555-DEMO",
                    "UTC",
                    "Available for demo testing",
                    "Testing consultation in Phase 3 rollout",
                    "Demo program validation");

                return result;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// This method tracks 15 failures at 8000 ms and then 3 successes at 300 ms, 50 ms apart.
        /// On an otherwise empty window that is 15 of 18 events failed, about 83%. It returns true
        /// unless tracking throws, and any rollback is left to the monitoring service.
        /// </summary>
        private async Task<bool> SimulateHealthProblems()
        {
            try
            {
                // Simulate multiple failures to trigger health issues
                for (int i = 0; i < 15; i++)
                {
                    _healthMonitoring.TrackEmailEvent(false, "simulated_critical_error", "demo_failure", 8000);
                    await Task.Delay(50);
                }

                // Add a few successes to make it realistic
                for (int i = 0; i < 3; i++)
                {
                    _healthMonitoring.TrackEmailEvent(true, null, "demo_success", 300);
                    await Task.Delay(50);
                }

                var currentMetrics = _healthMonitoring.GetCurrentHealthMetrics();
                var needsRollback = _healthMonitoring.RequiresEmergencyRollback();

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void LogCurrentPhase()
        {
        }

        /// <summary>
        /// This method reads up to two active alerts and checks for recommendations. A null status
        /// throws here, which DemoStep turns into false.
        /// </summary>
        private void LogSystemStatus(EmailSystemStatus status)
        {
            if (status.ActiveAlerts.Any())
            {
                foreach (var alert in status.ActiveAlerts.Take(2))
                {
                }
            }

            if (status.Recommendations.Any())
            {
            }
        }

        /// <summary>
        /// This method reads one metric from the object, so a null metrics argument throws.
        /// </summary>
        private void LogHealthMetrics(EmailHealthMetrics metrics)
        {
            _ = metrics.AverageResponseTimeMs;
        }

        private void LogRolloutRecommendations(Dictionary<string, object> recommendations)
        {
            // A missing "recommendation_reason" key yields the default text instead of throwing.
            var reason = recommendations.GetValueOrDefault("recommendation_reason", "No reason provided").ToString();
        }

        private string GenerateId(string prefix)
        {
            // The id has the form prefix_yyyyMMdd_HHmmss_NNNN, using UTC time to the second and a
            // random number from 1000 to 9998, because Next's upper bound is exclusive. Two ids
            // made in the same second match with a chance of 1 in 8999.
            return $"{prefix}_{DateTime.UtcNow:yyyyMMdd_HHmmss}_{Random.Shared.Next(1000, 9999)}";
        }
    }
}
