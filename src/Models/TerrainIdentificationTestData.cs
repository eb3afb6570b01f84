using System;
using System.Collections.Generic;

namespace QuadeLia.Models
{
    /// <summary>
    /// Model for terrain identification test sessions
    /// Each practice session generates one TerrainIdentificationTestData
    /// </summary>
    public class TerrainIdentificationTestData
    {
        /// <summary>
        /// Unique identifier for this test session
        /// </summary>
        public Guid TestUUID { get; set; } = Guid.NewGuid();

        /// <summary>
        /// Date and time when the test was taken
        /// </summary>
        public DateTime DateTaken { get; set; } = DateTime.Now;

        /// <summary>
        /// Total time spent on all questions in seconds
        /// </summary>
        public double TimeUsed { get; set; }

        /// <summary>
        /// Total number of questions in this test
        /// </summary>
        public int TotalQuestions { get; set; }

        /// <summary>
        /// Number of questions answered correctly
        /// </summary>
        public int CorrectIdentifications { get; set; }

        /// <summary>
        /// Calculated: TotalQuestions - CorrectIdentifications
        /// </summary>
        public int IncorrectIdentifications => TotalQuestions - CorrectIdentifications;

        // Bindable properties for UI

        /// <summary>
        /// Card title: "Terrain Identification Test" (+ " - FULL" if in full mode)
        /// </summary>
        public string CardTitle
        {
            get
            {
                // Only the title suffix depends on the mode flag; the rest of the card reads the
                // same for both modes.
                if (IsFullTrainingMode)
                    return "Terrain Identification Test - FULL";
                else
                    return "Terrain Identification Test";
            }
        }

        /// <summary>
        /// Accuracy as percentage (0-1)
        /// </summary>
        public double AccuracyPercentage
        {
            get
            {
                // An empty session reports zero accuracy instead of dividing by zero, so it also
                // ranks as "Needs Improvement".
                if (TotalQuestions == 0) return 0;
                // Both casts force floating division; 9 of 12 correct gives 0.75, not the integer
                // 0.
                return (double)CorrectIdentifications / (double)TotalQuestions;
            }
        }

        /// <summary>
        /// Accuracy formatted as percentage string (e.g., "92%")
        /// </summary>
        public string FormattedAccuracyPercentage
        {
            get
            {
                // Scales the 0-1 ratio to a whole percent, so 0.916 prints as "92%".
                return $"{AccuracyPercentage * 100:F0}%";
            }
        }

        /// <summary>
        /// Average time per question in seconds
        /// </summary>
        public double AverageTimePerQuestion
        {
            get
            {
                // Zero questions yields zero rather than infinity or NaN.
                if (TotalQuestions == 0) return 0;
                return TimeUsed / TotalQuestions;
            }
        }

        /// <summary>
        /// Total time formatted as MM:SS for display
        /// </summary>
        public string FormattedTime
        {
            get
            {
                // Only the minute and second components are shown, so hours drop out: 3725 seconds
                // prints as "02:05".
                TimeSpan timeSpan = TimeSpan.FromSeconds(TimeUsed);
                return $"{timeSpan.Minutes:D2}:{timeSpan.Seconds:D2}";
            }
        }

        /// <summary>
        /// Average reaction time
        /// </summary>
        public double AverageReactionTime { get; set; }

        /// <summary>
        /// Whether Learning Mode was used during this session
        /// </summary>
        public bool? LearningModeUsed { get; set; }

        /// <summary>
        /// Stored as a whole percent; dividing by 100.0 in the comparison keeps it on the same 0-1
        /// scale as AccuracyPercentage.
        /// </summary>
        public int PassThresholdPercent { get; set; } = 80;
        /// <summary>
        /// 0.8 accuracy against the default of 80 counts as a pass, because the test is
        /// greater-or-equal.
        /// </summary>
        public string ScoreColorHex => AccuracyPercentage >= PassThresholdPercent / 100.0
                                       ? "#3FD000"
                                       : "#C91600";

        /// <summary>
        /// Performance level description based on accuracy
        /// </summary>
        public string PerformanceLevel
        {
            get
            {
                // Thresholds are checked from highest to lowest, so each band is the first one
                // reached; 0.85 lands in "Good".
                double accuracy = AccuracyPercentage;
                if (accuracy >= 0.9) return "Excellent";
                if (accuracy >= 0.8) return "Good";
                if (accuracy >= 0.7) return "Fair";
                if (accuracy >= 0.6) return "Poor";
                return "Needs Improvement";
            }
        }

        /// <summary>
        /// Whether this session was taken in full training mode
        /// </summary>
        public bool IsFullTrainingMode { get; set; }

        /// <summary>
        /// List of all questions asked in this test session
        /// </summary>
        public List<TerrainIdentificationQuestion> Questions { get; set; } = new List<TerrainIdentificationQuestion>();
    }
}
