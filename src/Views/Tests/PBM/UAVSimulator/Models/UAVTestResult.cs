/*
 * Builds a session summary from its answered rounds, counting correct answers and reaction-time
 * statistics. The mode flags come from the current UAVSettings instance, not from the rounds, so
 * they reflect the settings at the time CreateFromTargetData is called.
 */
namespace QuadeLia.Views.Tests.PBM.UAVSimulator.Models
{
    /// <summary>The summary of one UAV session, as UAVDataService stores it.</summary>
    public class UAVTestResult
    {
        public Guid TestSessionId { get; set; }
        public int TotalQuestions { get; set; }
        public int CorrectAnswers { get; set; }
        /// <summary>
        /// Computed on each read: 15 correct out of 20 gives 75; no questions gives 0.
        /// </summary>
        public double AccuracyPercent => TotalQuestions > 0 ? CorrectAnswers * 100.0 / TotalQuestions : 0;
        public double AverageReactionTime { get; set; }
        public double FastestReactionTime { get; set; }
        public double SlowestReactionTime { get; set; }
        public DateTime CompletedAt { get; set; }
        /// <summary>Seconds from the first to the last answer.</summary>
        public double TotalDuration { get; set; }
        public bool WasHardMode { get; set; }
        public bool WasRapidFireMode { get; set; }

        /// <summary>Mean reaction time of the correct answers only; 0 when none is correct.</summary>
        public static double CalculateAverageReactionTimeForCorrectTargets(IEnumerable<TargetData> targets)
        {
            // A null sequence counts as empty.
            var correct = (targets ?? Enumerable.Empty<TargetData>()).Where(t => t.IsCorrect).ToList();
            return correct.Count > 0 ? correct.Average(t => t.ReactionTime) : 0;
        }

        /// <summary>Builds the summary from a session's answers, in the settings it was played with.</summary>
        public static UAVTestResult CreateFromTargetData(List<TargetData> targets)
        {
            // Reads the live settings, so changing them before this call changes WasHardMode and
            // WasRapidFireMode.
            var settings = UAVSettings.Instance;
            // An empty list gives a new session id, zero counts and times, and the current time.
            // The average uses correct answers only, rounded to two places (0.125 becomes 0.13).
            // Fastest and slowest cover every answer, correct or not.
            var result = new UAVTestResult
            {
                TestSessionId = targets.Count > 0 ? targets[0].TestSessionId : Guid.NewGuid(),
                TotalQuestions = targets.Count,
                CorrectAnswers = targets.Count(t => t.IsCorrect),
                AverageReactionTime = Math.Round(CalculateAverageReactionTimeForCorrectTargets(targets), 2, MidpointRounding.AwayFromZero),
                FastestReactionTime = targets.Count > 0 ? targets.Min(t => t.ReactionTime) : 0,
                SlowestReactionTime = targets.Count > 0 ? targets.Max(t => t.ReactionTime) : 0,
                CompletedAt = targets.Count > 0 ? targets.Max(t => t.Timestamp).ToLocalTime() : DateTime.Now,
                TotalDuration = targets.Count > 0 ? (targets.Max(t => t.Timestamp) - targets.Min(t => t.Timestamp)).TotalSeconds : 0,
                WasHardMode = settings.DifficultyIsHard,
                WasRapidFireMode = settings.IsRapidFireMode
            };
            // TotalDuration spans only the first to the last timestamp, so a single answer gives
            // 0.
            return result;
        }
    }
}
