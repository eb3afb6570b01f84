using System;
using Windows.Foundation;

namespace QuadeLia.Views.Tests.PBM.RCSimulator.Models
{
    /// <summary>
    /// Coordinates reversals between Main and Azimuth targets
    /// </summary>
    public class ReversalCoordinationManager
    {
        /// <summary>
        /// Tracks pending reversal requests from both targets so they can be merged into one
        /// synchronized reversal within the configured window.
        /// </summary>
        private readonly RCMovementTuning tuning;
        private readonly Random random = new Random();
        
        // Coordination state
        private double timeSinceLastCoordinatedReversal = 0.0;
        private double nextCoordinatedReversalTime = 0.0;
        private bool isCoordinatedReversalPending = false;
        private bool isMainReversalRequested = false;
        private bool isAzimuthReversalRequested = false;
        private double mainReversalRequestTime = 0.0;
        private double azimuthReversalRequestTime = 0.0;

        public ReversalCoordinationManager(RCMovementTuning settings)
        {
            tuning = settings ?? throw new ArgumentNullException(nameof(settings));
            // Schedules the first timer-driven reversal so Update has a target time from the
            // start.
            ScheduleNextCoordinatedReversal();
        }

        /// <summary>
        /// Update coordination timers
        /// </summary>
        public void Update(double deltaTime)
        {
            // With coordination disabled no timers advance and requests are never recorded.
            if (!tuning.EnableCoordinatedReversals) return;

            timeSinceLastCoordinatedReversal += deltaTime;

            // Update reversal request timers
            if (isMainReversalRequested)
            {
                mainReversalRequestTime += deltaTime;
            }
            if (isAzimuthReversalRequested)
            {
                azimuthReversalRequestTime += deltaTime;
            }

            // Check for coordinated reversals
            if (timeSinceLastCoordinatedReversal >= nextCoordinatedReversalTime)
            {
                TriggerCoordinatedReversal();
            }

            // Clear old reversal requests that haven't been matched
            CleanupOldReversalRequests();
        }

        /// <summary>
        /// Request a reversal for main target
        /// </summary>
        public bool RequestMainTargetReversal()
        {
            if (!tuning.EnableCoordinatedReversals)
            {
                return true; // Always allow if coordination disabled
            }

            // The request is recorded before the partner check so a later Azimuth request within
            // the window can pair with it.
            isMainReversalRequested = true;
            mainReversalRequestTime = 0.0;

            // Check if Azimuth also wants to reverse
            if (isAzimuthReversalRequested && azimuthReversalRequestTime <= tuning.ReversalSynchronizationWindow)
            {
                LogDebug("Main TGT reversal synchronized with Azimuth TGT");
                ExecuteSynchronizedReversal();
                return true;
            }

            // Check if this should be coordinated (wait for Azimuth)
            if (ShouldCoordinateReversal())
            {
                LogDebug("Main TGT reversal coordinated - waiting for Azimuth TGT");
                // Returning false tells the caller to hold the reversal; the request stays open
                // until paired or expired.
                return false; // Wait for Azimuth to reverse too
            }

            // Independent reversal
            LogDebug("Main TGT reversal independent - proceeding immediately");
            // An independent reversal leaves no open request, so it cannot pair later.
            isMainReversalRequested = false;
            return true;
        }

        /// <summary>
        /// Request a reversal for azimuth target
        /// </summary>
        public bool RequestAzimuthTargetReversal()
        {
            if (!tuning.EnableCoordinatedReversals)
            {
                return true; // Always allow if coordination disabled
            }

            // Mirrors the Main request path with the roles swapped.
            isAzimuthReversalRequested = true;
            azimuthReversalRequestTime = 0.0;

            // Check if Main also wants to reverse
            if (isMainReversalRequested && mainReversalRequestTime <= tuning.ReversalSynchronizationWindow)
            {
                LogDebug("Azimuth TGT reversal synchronized with Main TGT");
                ExecuteSynchronizedReversal();
                return true;
            }

            // Check if this should be coordinated (wait for Main)
            if (ShouldCoordinateReversal())
            {
                LogDebug("Azimuth TGT reversal coordinated - waiting for Main TGT");
                return false; // Wait for Main to reverse too
            }

            // Independent reversal
            LogDebug("Azimuth TGT reversal independent - proceeding immediately");
            isAzimuthReversalRequested = false;
            return true;
        }

        /// <summary>
        /// Trigger a coordinated reversal
        /// </summary>
        public void TriggerCoordinatedReversal()
        {
            isCoordinatedReversalPending = true;
            LogDebug("Coordinated reversal triggered by timer");
        }

        /// <summary>
        /// Check if coordinated reversal is pending
        /// </summary>
        public bool IsCoordinatedReversalPending()
        {
            return isCoordinatedReversalPending;
        }

        /// <summary>
        /// Clear coordinated reversal pending state
        /// </summary>
        public void ClearCoordinatedReversalPending()
        {
            // Clearing restarts the timer and picks a new random interval, so the next timed
            // reversal counts from this point.
            isCoordinatedReversalPending = false;
            timeSinceLastCoordinatedReversal = 0.0;
            ScheduleNextCoordinatedReversal();
            LogDebug("Coordinated reversal completed - next scheduled");
        }

        private bool ShouldCoordinateReversal()
        {
            // Use percentage setting to determine if this reversal should be coordinated
            return random.NextDouble() < tuning.CoordinatedReversalPercentage;
        }

        private void ExecuteSynchronizedReversal()
        {
            // Clear both requests and raise the pending flag so the waiting target is released
            isMainReversalRequested = false;
            isAzimuthReversalRequested = false;
            isCoordinatedReversalPending = true;
            
            // Reset timer
            timeSinceLastCoordinatedReversal = 0.0;
            // A synchronized reversal also counts as the coordinated one, pushing the timed
            // reversal back.
            ScheduleNextCoordinatedReversal();
            
            LogDebug("Synchronized reversal executed for both targets");
        }

        private void ScheduleNextCoordinatedReversal()
        {
            // Random interval between min and max settings
            var interval = tuning.MinCoordinatedReversalInterval + 
                          random.NextDouble() * (tuning.MaxCoordinatedReversalInterval - tuning.MinCoordinatedReversalInterval);
            // Stores a duration measured from the last reset of timeSinceLastCoordinatedReversal,
            // not an absolute time.
            nextCoordinatedReversalTime = interval;
            
            LogDebug($"Next coordinated reversal scheduled in {interval:F2} seconds");
        }

        private void CleanupOldReversalRequests()
        {
            // Remove expired reversal requests (past synchronization window)
            if (isMainReversalRequested && mainReversalRequestTime > tuning.ReversalSynchronizationWindow)
            {
                isMainReversalRequested = false;
                LogDebug("Main TGT reversal request expired");
            }

            if (isAzimuthReversalRequested && azimuthReversalRequestTime > tuning.ReversalSynchronizationWindow)
            {
                isAzimuthReversalRequested = false;
                LogDebug("Azimuth TGT reversal request expired");
            }
        }

        private void LogDebug(string message)
        {
            if (tuning.EnableReversalDebugLogging)
            {
                System.Diagnostics.Debug.WriteLine($"ReversalCoordination: {message}");
            }
        }

        /// <summary>
        /// Reset coordination state
        /// </summary>
        public void Reset()
        {
            timeSinceLastCoordinatedReversal = 0.0;
            isCoordinatedReversalPending = false;
            isMainReversalRequested = false;
            isAzimuthReversalRequested = false;
            mainReversalRequestTime = 0.0;
            azimuthReversalRequestTime = 0.0;
            ScheduleNextCoordinatedReversal();
            LogDebug("Reversal coordination manager reset");
        }

        /// <summary>
        /// Get current coordination statistics
        /// </summary>
        public string GetCoordinationStats()
        {
            return $"Time since last coordinated: {timeSinceLastCoordinatedReversal:F2}s, " +
                   $"Next scheduled in: {nextCoordinatedReversalTime - timeSinceLastCoordinatedReversal:F2}s, " +
                   $"Pending: {isCoordinatedReversalPending}";
        }
    }
}
