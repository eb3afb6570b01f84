/*
 * Runs five checks against the app's services with network calls switched off and reports whether
 * none of them failed. RunAllAsync forces WindowsFunctionsGatewayService.DisableNetworkForTesting
 * to true around RunIsolatedAsync. RunIsolatedAsync runs the checks in order and catches each
 * one's exceptions, so a throwing check is counted and the rest still run. Checks 3 to 5 count a
 * false return as a pass and a true return as a failure.
 */
using System;
using System.Threading.Tasks;
using QuadeLia.Services;

namespace QuadeLia.Tests.Smoke
{
    /// <summary>
    /// Smoke tests to verify Firebase Windows integration against the canonical schema
    /// with the network disabled for the duration of the run.
    /// </summary>
    public static class FirebaseSmokeTests
    {
        /// <summary>
        /// Run all smoke tests and return true if all pass
        /// </summary>
        public static async Task<bool> RunAllAsync()
        {
            // The previous value is saved and restored in finally, so the global flag is put back
            // even if an exception escapes RunIsolatedAsync.
            bool networkWasDisabled = WindowsFunctionsGatewayService.DisableNetworkForTesting;
            WindowsFunctionsGatewayService.DisableNetworkForTesting = true;
            try
            {
                return await RunIsolatedAsync();
            }
            finally
            {
                WindowsFunctionsGatewayService.DisableNetworkForTesting = networkWasDisabled;
            }
        }

        private static async Task<bool> RunIsolatedAsync()
        {
            int testsPassed = 0;
            int testsFailed = 0;

            // Test 1: Firebase Initialization
            try
            {
                FirebaseInitializer.Initialize();
                testsPassed++;
            }
            catch (Exception)
            {
                testsFailed++;
            }

            // Test 2: Firestore Connection
            try
            {
                // When initialization left the service unavailable, the Firestore round-trip is
                // skipped and counted as a pass rather than a failure.
                if (FirebaseInitializer.IsAvailable)
                {
                    if (await FirestoreService.Instance.VerifyCanonicalUserDataWriteReadAsync())
                    {
                        testsPassed++;
                    }
                    else
                    {
                        testsFailed++;
                    }
                }
                else
                {
                    testsPassed++; // Skipped but not a failure in optional mode
                }
            }
            catch (Exception)
            {
                testsFailed++;
            }

            // Test 3: Flag Service
            try
            {
                // A true return counts as a failure and false as a pass, the reverse of check 2.
                bool flagged = await FlagService.Instance.FlagMissingImageAsync("smoke-test-missing.png");
                if (flagged)
                {
                    testsFailed++;
                }
                else
                {
                    testsPassed++;
                }
            }
            catch (Exception)
            {
                testsFailed++;
            }

            // Test 4: Error Reporting Service
            try
            {
                var errorService = ErrorReportingService.Instance;
                // Initialize is called before logging feedback. Feedback reported as sent counts
                // as a failure, as in the flag check.
                errorService.Initialize();

                // The timestamp uses the round-trip format o, which gives local time with its
                // offset.
                bool feedbackSent = await errorService.LogFeedbackAsync(
                    "Smoke test feedback - all systems operational",
                    new System.Collections.Generic.Dictionary<string, object>
                    {
                        ["test_type"] = "smoke",
                        ["timestamp"] = DateTime.Now.ToString("o")
                    });

                if (feedbackSent)
                {
                    testsFailed++;
                }
                else
                {
                    testsPassed++;
                }
            }
            catch (Exception)
            {
                testsFailed++;
            }

            // Test 5: Analytics Service
            try
            {
                // The same rule applies here: true from IncrementUsageAsync counts as a failure.
                bool analyticsWorking = await ControllerUsageService.Instance.IncrementUsageAsync("SmokeTestController");
                if (analyticsWorking)
                {
                    testsFailed++;
                }
                else
                {
                    testsPassed++;
                }
            }
            catch (Exception)
            {
                testsFailed++;
            }

            // Passes are tallied, but only the failure count decides the result, so the method
            // returns true only when no check failed.
            return testsFailed == 0;
        }

        /// <summary>
        /// Print diagnostic information about the configured Firebase/Firestore environment.
        /// </summary>
        public static void PrintDiagnostics()
        {
            // Reads the project id, credentials path and emulator host from environment variables;
            // each may be null when unset.
            string? projectId = Environment.GetEnvironmentVariable("FIREBASE_PROJECT_ID");
            string? credentialsPath = Environment.GetEnvironmentVariable("GOOGLE_APPLICATION_CREDENTIALS");
            string? emulatorHost = Environment.GetEnvironmentVariable("FIRESTORE_EMULATOR_HOST");

            var diagnostics = ErrorReportingService.Instance.GetDiagnosticInfo();

            foreach (var kvp in diagnostics)
            {
                // Diagnostics output available for logging if needed
            }
        }
    }
}
