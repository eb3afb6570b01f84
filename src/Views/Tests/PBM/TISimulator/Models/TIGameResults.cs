using System;
using System.Collections.Generic;

namespace QuadeLia.Views.Tests.PBM.TISimulator.Models
{
    /// <summary>
    /// Represents the results of a completed TI simulator session
    /// </summary>
    public class TIGameResults
    {
        /// <summary>
        /// Total number of questions attempted
        /// </summary>
        public int TotalQuestions { get; set; }

        /// <summary>
        /// Number of correct answers
        /// </summary>
        public int CorrectAnswers { get; set; }

        /// <summary>
        /// Detailed results for each question
        /// </summary>
        public List<TIQuestionResult> QuestionResults { get; set; }

        /// <summary>
        /// Average reaction time in seconds
        /// </summary>
        public double AverageReactionTime { get; set; }

        /// <summary>
        /// Total session duration in seconds
        /// </summary>
        public double TotalTestDuration { get; set; }

        /// <summary>
        /// Whether Learning Mode was enabled during this session
        /// </summary>
        public bool WasLearningModeEnabled { get; set; }

        /// <summary>
        /// Whether Map Orientation display was enabled during this session
        /// </summary>
        public bool WasOrientationBoxShown { get; set; }

        /// <summary>
        /// Whether Compass Row display was enabled during this session
        /// </summary>
        public bool WasCompassRowShown { get; set; }

        /// <summary>
        /// Training mode for pass-threshold (practice vs approximated full).
        /// </summary>
        public string TrainingMode { get; set; } = TISettings.PracticeTrainingModeValue;

        /// <summary>
        /// Whether this run used the approximated full training profile.
        /// </summary>
        public bool IsFullTrainingRun { get; set; }

        /// <summary>
        /// When the test was completed
        /// </summary>
        public DateTime CompletionTime { get; set; }

        /// <summary>
        /// Calculated score percentage
        /// </summary>
        public double ScorePercentage
        {
            get
            {
                if (TotalQuestions > 0)
                {
                    // For example, 16 correct out of 20 gives 80.0.
                    return ((double)CorrectAnswers / TotalQuestions) * 100.0;
                }
                // With zero questions the score is 0 and the run fails, with no division by zero.
                return 0;
            }
        }

        /// <summary>
        /// Whether the user passed (≥80%)
        /// </summary>
        public bool Passed => ScorePercentage >= GetPassingThresholdPercent();

        /// <summary>
        /// Get the passing threshold for current mode in percent (0-100).
        /// </summary>
        private double GetPassingThresholdPercent()
        {
            // Both branches now return the same threshold. A mode-specific threshold would go in
            // the full-run branch.
            if (!IsFullTrainingRun)
            {
                return TISettings.MinimumPassingScore * 100.0;
            }

            return TISettings.MinimumPassingScore * 100.0;
        }

        public TIGameResults()
        {
            QuestionResults = new List<TIQuestionResult>();
            // Uses local time. Callers can overwrite it when the run actually ends.
            CompletionTime = DateTime.Now;
        }
    }

    /// <summary>
    /// Represents the result of a single Table of Figures question
    /// </summary>
    public class TIQuestionResult
    {
        /// <summary>
        /// Question number (1-based)
        /// </summary>
        public int QuestionNumber { get; set; }

        /// <summary>
        /// The correct answer direction
        /// </summary>
        public TIDirection CorrectAnswer { get; set; }

        /// <summary>
        /// The user's answer (can be null if timeout)
        /// </summary>
        public TIDirection? UserAnswer { get; set; }

        /// <summary>
        /// Whether the answer was correct
        /// </summary>
        public bool IsCorrect => UserAnswer.HasValue && UserAnswer.Value == CorrectAnswer;

        /// <summary>
        /// Time taken to answer in seconds
        /// </summary>
        public double ReactionTime { get; set; }

        /// <summary>
        /// Map sequence for the reference map (for debugging)
        /// </summary>
        public string? ReferenceMap { get; set; }

        /// <summary>
        /// Map sequence for the question map (for debugging)
        /// </summary>
        public string? QuestionMap { get; set; }
    }
}
