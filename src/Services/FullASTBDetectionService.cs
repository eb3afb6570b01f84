using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging;
using QuadeLia.Models;
using QuadeLia.Services;

namespace QuadeLia.Services
{
    /// <summary>
    /// Service for detecting Full ASTB completions and marking tests appropriately
    /// Handles both implicit (4 separate tests in same session) and explicit (Full ASTB mode) scenarios
    /// </summary>
    public static class FullASTBDetectionService
    {
        /// <summary>
        /// Represents a user's Full ASTB session to track component completions
        /// </summary>
        private class FullASTBSession
        {
            public string SharedUUID { get; set; } = Guid.NewGuid().ToString();
            public DateTime StartTime { get; set; } = DateTime.Now;
            public HashSet<TestSubject> CompletedComponents { get; set; } = new HashSet<TestSubject>();
            public DateTime LastActivity { get; set; } = DateTime.Now;
        }

        // Storage for active Full ASTB sessions
        // For simplicity, we'll use a single session container since this is a desktop app
        private static readonly Dictionary<string, FullASTBSession> _activeSessions = new Dictionary<string, FullASTBSession>();
        private static readonly TimeSpan _sessionTimeout = TimeSpan.FromMinutes(45); // Reasonable timeout for Full ASTB

        /// <summary>
        /// Checks if a completed test creates a Full ASTB session and handles detection
        /// </summary>
        /// <param name="completedSubject">The subject that just completed</param>
        /// <returns>Tuple with (isFullASTB, sharedUUID) if this completes a Full ASTB</returns>
        public static async Task<(bool isFullASTB, string sharedUUID)> CheckFullASTBStatusAsync(TestSubject completedSubject)
        {
            // Every failure, including a failed database mark, becomes (false, empty string), so
            // callers can't tell an error apart from "not yet complete".
            try
            {
                // Clean up expired sessions
                CleanExpiredSessions();

                // Implicit Full ASTB detection - when 4 required tests are done in same session
                return await HandleImplicitFullASTBDetectionAsync(completedSubject);
            }
            catch (Exception)
            {
                return (false, string.Empty);
            }
        }

        /// <summary>
        /// Resets the current user's session (for testing or manual reset)
        /// </summary>
        public static void ResetCurrentSession()
        {
            try
            {
                if (_activeSessions.ContainsKey("current_session"))
                {
                    _activeSessions.Remove("current_session");
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Gets current session information for debugging
        /// </summary>
        public static Dictionary<string, object> GetCurrentSessionStatus()
        {
            try
            {
                if (!_activeSessions.ContainsKey("current_session"))
                {
                    return new Dictionary<string, object>
                    {
                        ["hasActiveSession"] = false,
                        ["completedSubjects"] = new List<string>(),
                        ["remainingSubjects"] = GetRequiredSubjects().Select(s => s.ToString()).ToList(),
                        ["sessionAge"] = "N/A"
                    };
                }

                var session = _activeSessions["current_session"];
                var requiredSubjects = GetRequiredSubjects();
                var remainingSubjects = requiredSubjects.Except(session.CompletedComponents).ToList();

                return new Dictionary<string, object>
                {
                    ["hasActiveSession"] = true,
                    ["completedSubjects"] = session.CompletedComponents.Select(s => s.ToString()).ToList(),
                    ["remainingSubjects"] = remainingSubjects.Select(s => s.ToString()).ToList(),
                    ["sessionAge"] = (DateTime.Now - session.StartTime).ToString(@"mm\:ss"),
                    ["sharedUUID"] = session.SharedUUID
                };
            }
            catch (Exception ex)
            {
                return new Dictionary<string, object> { ["error"] = ex.Message };
            }
        }

        #region Private Methods

        /// <summary>
        /// Subjects outside the four required ones return early and never create or touch the
        /// session.
        /// </summary>
        private static async Task<(bool isFullASTB, string sharedUUID)> HandleImplicitFullASTBDetectionAsync(TestSubject completedSubject)
        {
            // Check if this is one of the 4 required Full ASTB subjects
            var requiredSubjects = GetRequiredSubjects();
            if (!requiredSubjects.Contains(completedSubject))
            {
                return (false, string.Empty);
            }

            // Get or create session (shared "current_session" for single user app)
            if (!_activeSessions.ContainsKey("current_session"))
            {
                // One shared key holds all implicit progress, so completions from any screen count
                // toward the same set of four.
                _activeSessions["current_session"] = new FullASTBSession();
            }

            var session = _activeSessions["current_session"];
            // Adding to a HashSet means a subject taken twice is counted once; the newer result
            // does not add progress.
            session.CompletedComponents.Add(completedSubject);
            session.LastActivity = DateTime.Now;

            // Check if all 4 required subjects are completed
            if (requiredSubjects.All(s => session.CompletedComponents.Contains(s)))
            {
                // Mark all recent tests with the shared UUID
                await MarkTestsAsFullASTBAsync(session.SharedUUID, session.CompletedComponents);
                
                // Clear session after successful completion
                _activeSessions.Remove("current_session");
                
                // The session has already been removed from the dictionary, but the local
                // reference still holds the UUID that was written to the database.
                return (true, session.SharedUUID);
            }

            // The returned UUID is not empty even when detection is incomplete; callers must check
            // the bool, not the string.
            return (false, session.SharedUUID);
        }

        /// <summary>
        /// Marks the most recent test results as Full ASTB with the shared UUID
        /// </summary>
        private static async Task MarkTestsAsFullASTBAsync(string sharedUUID, HashSet<TestSubject> subjects)
        {
            try
            {
                // Use StandardTestDataService to update the database
                var dataService = new StandardTestDataService();
                // The database write is awaited before the notification below, so listeners never
                // see data from before the commit.
                await dataService.MarkRecentTestsAsFullASTBAsync(sharedUUID, subjects);
                // Dispose is skipped if the mark throws, because it isn't in a finally block.
                dataService.Dispose();

                // Notify stat dialogs / charts in other windows (DB commit must land before this fires).
                App.NotifyUserProgressDataChanged();
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Gets the set of subjects required for a Full ASTB
        /// </summary>
        private static HashSet<TestSubject> GetRequiredSubjects()
        {
            // A new set is built on each call, so callers can't change the required subjects by
            // mutating the result.
            return new HashSet<TestSubject>
            {
                TestSubject.MathKnowledgeSkills,
                TestSubject.ReadingComprehension,
                TestSubject.MechanicalComprehension,
                TestSubject.AviationNauticalInformation
            };
        }

        /// <summary>
        /// Cleans up expired sessions to prevent memory leaks
        /// </summary>
        private static void CleanExpiredSessions()
        {
            try
            {
                // Expiry is measured from LastActivity, not StartTime. A run is dropped only after
                // 45 minutes without a completed subtest, and its progress then starts over.
                var cutoff = DateTime.Now - _sessionTimeout;
                var expiredKeys = _activeSessions
                    .Where(kv => kv.Value.LastActivity < cutoff)
                    .Select(kv => kv.Key)
                    .ToList();

                foreach (var key in expiredKeys)
                {
                    _activeSessions.Remove(key);
                }
            }
            catch (Exception)
            {
            }
        }

        #endregion

        #region Explicit Full ASTB Support

        /// <summary>
        /// Handles explicit Full ASTB mode triggered by user choice
        /// </summary>
        private static async Task<(bool isFullASTB, string sharedUUID)> HandleExplicitFullASTBAsync(TestSubject completedSubject)
        {
            // This uses its own key, separate from "current_session", so explicit and implicit
            // progress never mix.
            if (!_activeSessions.ContainsKey("explicit_full_astb"))
            {
                _activeSessions["explicit_full_astb"] = new FullASTBSession();
            }

            var session = _activeSessions["explicit_full_astb"];
            session.CompletedComponents.Add(completedSubject);
            session.LastActivity = DateTime.Now;

            // Explicit Full ASTB marks tests as Full ASTB immediately for mounted subjects
            await MarkTestsAsFullASTBAsync(session.SharedUUID, new HashSet<TestSubject> { completedSubject });

            // Clean up if this completes the Full ASTB
            var requiredSubjects = GetRequiredSubjects();
            if (requiredSubjects.All(s => session.CompletedComponents.Contains(s)))
            {
                _activeSessions.Remove("explicit_full_astb");
            }

            // This returns true after every subtest, not only the last one, because each result is
            // marked on its own as it arrives.
            return (true, session.SharedUUID);
        }

        /// <summary>
        /// Checks if we're in explicit Full ASTB mode (vs implicit detection); always implicit.
        /// </summary>
        private static bool IsExplicitFullASTBMode()
        {
            // Because this is always false, callers currently get only implicit detection.
            return false;
        }

        #endregion
    }
}
