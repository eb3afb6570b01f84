using System;
using System.Collections.Generic;
using System.Linq;

namespace QuadeLia.Models
{
    /// <summary>
    /// Model for a complete UAV target identification test session (1 test = this class)
    /// Contains multiple UAVTargetData targets
    /// </summary>
    public class UAVTestData
    {
        /// <summary>
        /// Unique identifier for this overall test session
        /// </summary>
        public Guid TestUUID { get; set; } = Guid.NewGuid();

        /// <summary>
        /// Date and time when the test was taken
        /// </summary>
        public DateTime DateTaken { get; set; } = DateTime.Now;

        /// <summary>
        /// Number of targets in this test session
        /// </summary>
        public int TotalTargets => Targets.Count;

        /// <summary>
        /// Number of targets that were correctly identified
        /// </summary>
        public int CorrectTargets => Targets.Count(t => t.IsCorrect);

        /// <summary>
        /// Number of targets that were incorrectly identified
        /// </summary>
        public int IncorrectTargets => TotalTargets - CorrectTargets;

        /// <summary>
        /// Percentage of correctly identified targets (0-1 range)
        /// </summary>
        public double AccuracyPercentage
        {
            // All counts are derived from Targets on every read, so they never drift from the
            // list.
            get
            {
                // An empty target list yields zero instead of dividing by zero.
                if (TotalTargets == 0) return 0;
                return (double)CorrectTargets / (double)TotalTargets;
            }
        }

        /// <summary>
        /// Total time spent across all targets in this session
        /// </summary>
        public double TotalTimeUsed => Targets.Sum(t => t.TimeUsed);

        /// <summary>
        /// Average time taken per target across all attempts
        /// </summary>
        public double AverageTimePerTarget
        {
            get
            {
                if (TotalTargets == 0) return 0;
                return TotalTimeUsed / TotalTargets;
            }
        }

        /// <summary>
        /// Average time taken per correctly identified target
        /// </summary>
        public double AverageTimePerCorrectTarget
        {
            get
            {
                // Materialized once so the empty check and the average walk the same filtered set.
                var correctTargets = Targets.Where(t => t.IsCorrect).ToList();
                // Average on an empty sequence throws, so the no-correct case has to return before
                // it.
                if (correctTargets.Count == 0) return 0;
                return correctTargets.Average(t => t.TimeUsed);
            }
        }

        /// <summary>
        /// Average distance of user click from actual target location (in normalized units 0-1)
        /// </summary>
        public double AverageDistanceFromTarget
        {
            get
            {
                if (TotalTargets == 0) return 0;
                // Guarded by the TotalTargets check above, because Average throws on an empty
                // list.
                return Targets.Average(t => t.DistanceFromTarget);
            }
        }

        /// <summary>
        /// List of individual targets identified during this test session
        /// </summary>
        public List<UAVTargetData> Targets { get; set; } = new List<UAVTargetData>();

        /// <summary>
        /// Formatted percentage string for display (e.g., "92%")
        /// </summary>
        public string FormattedAccuracyPercentage
        {
            get
            {
                return $"{this.AccuracyPercentage * 100:F0}%";
            }
        }

        /// <summary>
        /// Color hex code for displaying score (green for pass, red for fail)
        /// </summary>
        public string ScoreColorHex
        {
            get
            {
                // Consider 80%+ as passing (green), below that as fail (red)
                return AccuracyPercentage >= 0.8 ? "#3FD000" : "#C91600";
            }
        }
    }
}
