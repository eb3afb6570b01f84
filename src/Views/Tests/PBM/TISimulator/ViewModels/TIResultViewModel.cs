using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Xna.Framework;
using QuadeLia.Views.Tests.PBM.TISimulator.Models;
using QuadeLia.Views.Tests.PBM.TISimulator.Services;

namespace QuadeLia.Views.Tests.PBM.TISimulator.ViewModels
{
    /// <summary>
    /// View model for the TI test results page
    /// </summary>
    public partial class TIResultViewModel : ObservableObject
    {
        #region Private Fields

        [ObservableProperty]
        private string scoreFractionText = "0/0";

        [ObservableProperty]
        private string scoreColor = "#4BF100";

        [ObservableProperty]
        private string scoreBorderColor = "#4BF100";

        [ObservableProperty]
        private string reactionTimeText = "0.0";

        [ObservableProperty]
        private string reactionTimeColor = "#4BF100";

        [ObservableProperty]
        private string reactionTimeBorderColor = "#4BF100";

        [ObservableProperty]
        private string statusMessage = "";

        private readonly Action onDone;
        private readonly Action onShowHelp;
        private TIGameResults? currentGameResults;

        // Additional properties for enhanced UI
        [ObservableProperty]
        private int totalQuestions;

        [ObservableProperty]
        private int correctAnswers;

        [ObservableProperty]
        private int incorrectAnswers;

        [ObservableProperty]
        private double scorePercentage;

        [ObservableProperty]
        private double averageReactionTime;

        [ObservableProperty]
        private double totalTestDuration;

        [ObservableProperty]
        private bool testPassed;

        [ObservableProperty]
        private bool wasLearningModeEnabled;

        [ObservableProperty]
        private bool wasOrientationBoxShown;

        [ObservableProperty]
        private bool wasCompassRowShown;

        [ObservableProperty]
        private bool isFullTrainingRun;

        [ObservableProperty]
        private bool showExcellentPerformanceFeedback;

        [ObservableProperty]
        private bool showGoodPerformanceFeedback;

        [ObservableProperty]
        private List<TIQuestionResult> questionResults;

        #endregion

        #region Constructor

        public TIResultViewModel(Action onDone, Action onShowHelp)
        {
            this.onDone = onDone;
            this.onShowHelp = onShowHelp;
            // The list starts empty so that bindings never see null before DisplayResults runs.
            this.questionResults = new List<TIQuestionResult>();
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Displays the test results
        /// </summary>
        public void DisplayResults(TIGameResults results)
        {
            // A null result or a null question list returns early and leaves every property from
            // the previous display, or its default, in place. Nothing is saved and no one is
            // notified.
            if (results == null || results.QuestionResults == null)
            {
                return;
            }

            currentGameResults = results;

            // Update all properties with validation
            TotalQuestions = results.TotalQuestions;
            CorrectAnswers = results.CorrectAnswers;
            // The incorrect count is derived here rather than read from the results, so it also
            // counts unanswered questions. Example: 20 total and 15 correct gives 5.
            IncorrectAnswers = TotalQuestions - CorrectAnswers;
            ScorePercentage = results.ScorePercentage;
            TotalTestDuration = results.TotalTestDuration;
            TestPassed = results.Passed;
            WasLearningModeEnabled = results.WasLearningModeEnabled;
            WasOrientationBoxShown = results.WasOrientationBoxShown;
            WasCompassRowShown = results.WasCompassRowShown;
            IsFullTrainingRun = results.IsFullTrainingRun;

            // For full training the stored AverageReactionTime is used as is.
            // Basic mode rule: average only over answered questions; if none, sentinel (0.0).
            if (IsFullTrainingRun) {
                AverageReactionTime = results.AverageReactionTime;
            }
            else if (results.QuestionResults.Count > 0) {
                // Basic runs leave timed-out questions out of the average, since they have no
                // UserAnswer. Example: reaction times 1.0 and 2.0 for answered questions plus one
                // timeout give 1.5, not an average over all three.
                var answered = results.QuestionResults.Where(q => q.UserAnswer.HasValue).ToList();
                // If no question was answered the average is 0.0, which colours the reaction time
                // as a pass, because 0.0 is within the 30.0 limit.
                AverageReactionTime = answered.Count > 0
                    ? answered.Average(q => q.ReactionTime)
                    : 0;
            }

            // Update question results list
            QuestionResults = results.QuestionResults.ToList();

            // Update UI properties
            FormatScoreDisplay();
            FormatReactionTimeDisplay();
            DetermineScoreColors();
            GenerateStatusMessage();

            // Check for performance thresholds
            CheckPerformanceThresholds();

            // Save results to SQLite database (only for Basic Training)
            if (!IsFullTrainingRun)
            {
                // This call is fire and forget, so DisplayResults returns before the write
                // finishes. Any failure is swallowed inside SaveResultsToDatabase and never
                // reaches the caller.
                _ = SaveResultsToDatabase();
            }
        }

        /// <summary>
        /// Formats the score display
        /// </summary>
        private void FormatScoreDisplay()
        {
            ScoreFractionText = $"{CorrectAnswers}/{TotalQuestions}";
        }

        /// <summary>
        /// Formats the reaction time display
        /// </summary>
        private void FormatReactionTimeDisplay()
        {
            ReactionTimeText = $"{AverageReactionTime:F1}";
        }

        /// <summary>
        /// Determines colors for score and reaction time displays
        /// </summary>
        private void DetermineScoreColors()
        {
            // Score color logic - use colors from TIColors
            string passColor = ConvertXnaColorToHex(TIColors.ResultsPassColor);
            string failColor = ConvertXnaColorToHex(TIColors.ResultsFailColor);

            // Both branches give 80.0, so full and basic runs share the same pass colour rule.
            // This must match the 80% figure in ResultsHelpText.
            double minPercentage = IsFullTrainingRun ? 80.0 : 80.0; // Using same threshold for both now
            // The colour is based on ScorePercentage, while TestPassed comes from results.Passed.
            // The two are set independently, so the score colour and the status message can
            // disagree.
            if (ScorePercentage >= minPercentage)
            {
                ScoreColor = passColor;
                ScoreBorderColor = passColor;
            }
            else
            {
                ScoreColor = failColor;
                ScoreBorderColor = failColor;
            }

            // Reaction time color logic
            if (AverageReactionTime <= 30.0)
            {
                ReactionTimeColor = passColor;
                ReactionTimeBorderColor = passColor;
            }
            else
            {
                ReactionTimeColor = failColor;
                ReactionTimeBorderColor = failColor;
            }
        }

        /// <summary>
        /// Generates status message based on performance
        /// </summary>
        private void GenerateStatusMessage()
        {
            if (TestPassed)
            {
                // The excellent check must come before the good check, otherwise a higher score
                // would stop at the lower message.
                if (ScorePercentage >= TIColors.ExcellentPerformanceThreshold)
                {
                    StatusMessage = "EXCELLENT PERFORMANCE!";
                }
                else if (ScorePercentage >= TIColors.GoodPerformanceThreshold)
                {
                    StatusMessage = "GOOD PERFORMANCE!";
                }
                else
                {
                    StatusMessage = "PASSED";
                }
            }
            else
            {
                StatusMessage = "NEEDS IMPROVEMENT";
            }
        }

        /// <summary>
        /// Sets the performance feedback flags from score and reaction time
        /// </summary>
        private void CheckPerformanceThresholds()
        {
            ShowExcellentPerformanceFeedback = ScorePercentage >= TIColors.ExcellentPerformanceThreshold && AverageReactionTime <= 30.0;
            // The good tier allows 30.5, which is looser than the 30.0 used for the excellent tier
            // and for the colours. Both flags can be true at the same time.
            ShowGoodPerformanceFeedback = ScorePercentage >= TIColors.GoodPerformanceThreshold && AverageReactionTime <= 30.5;
        }

        /// <summary>
        /// Converts XNA Color to hex string format for XAML binding
        /// </summary>
        private string ConvertXnaColorToHex(Color color)
        {
            // The ARGB order puts alpha first. Example: opaque red gives #FFFF0000.
            return $"#{color.A:X2}{color.R:X2}{color.G:X2}{color.B:X2}";
        }

        /// <summary>
        /// Command to return to main menu
        /// </summary>
        [RelayCommand]
        private void Done()
        {
            onDone?.Invoke();
        }

        /// <summary>
        /// Command to show help
        /// </summary>
        [RelayCommand]
        private void ShowHelp()
        {
            onShowHelp?.Invoke();
        }


        #endregion

        #region Performance Tracking

        /// <summary>
        /// Gets a summary of the test results for display or sharing
        /// </summary>
        public string GetResultsSummary()
        {
            string summary = $"TI Test Complete!\n" +
                           $"Score: {CorrectAnswers}/{TotalQuestions} ({ScorePercentage:F1}%)\n" +
                           $"Status: {(TestPassed ? "PASSED" : "FAILED")}\n";

            // The reaction time line is left out of the summary when learning mode was enabled.
            if (!WasLearningModeEnabled)
            {
                summary += $"Average Reaction Time: {AverageReactionTime:F2}s\n";
            }

            // The "mm" format shows only the minutes part of the duration, so runs of an hour or
            // more lose the hours. Example: 3725 seconds shows as 02:05.
            summary += $"Total Duration: {TimeSpan.FromSeconds(TotalTestDuration):mm\\:ss}\n" +
                      $"Settings: Learning Mode: {WasLearningModeEnabled}, " +
                      $"Orientation Box: {WasOrientationBoxShown}";

            return summary;
        }

        /// <summary>
        /// Gets formatted test duration as MM:SS
        /// </summary>
        public string GetFormattedDuration()
        {
            var duration = TimeSpan.FromSeconds(TotalTestDuration);
            // TotalMinutes is truncated, so the minutes are not limited to 59. Example: 3725
            // seconds gives "62:05".
            return $"{(int)duration.TotalMinutes}:{duration.Seconds:D2}";
        }

        /// <summary>
        /// Determines if this is a significant performance (for sharing encouragement)
        /// </summary>
        public bool IsSignificantAchievement()
        {
            // An excellent score counts on its own. A good score also needs an average of 30.0 or
            // less, and in every case the test must have passed.
            return TestPassed && (
                ScorePercentage >= TIColors.ExcellentPerformanceThreshold ||
                (ScorePercentage >= TIColors.GoodPerformanceThreshold && AverageReactionTime <= 30.0)
            );
        }

        /// <summary>
        /// Help box text for the results page
        /// </summary>
        public string ResultsHelpText
        {
            get
            {
                // The wording of this help line depends on the run type, so it must be read after
                // DisplayResults has set IsFullTrainingRun.
                var reactionRuleLine = IsFullTrainingRun
                    ? "∙ The average reaction time uses only the questions you answered; timed-out questions are not included. Strive to have an average reaction time of less than 2.5 seconds."
                    : "∙ The average reaction time incorporates all questions you answered (whether correct or incorrect). Strive to have an average reaction time of less than 2.5 seconds.";

                return "∙ Strive to select at least 80% of answers correctly. If you meet this threshold, the ratio value will be green, if not it will be red.\n\n" +
                       reactionRuleLine;
            }
        }

        /// <summary>
        /// Saves the test results to SQLite database
        /// </summary>
        private async System.Threading.Tasks.Task SaveResultsToDatabase()
        {
            try
            {
                // This guards against the save running without any displayed results.
                if (currentGameResults == null)
                {
                    return;
                }

                // Create data service and save results
                var dataService = new TIDataService();
                // SaveTestResultAsync reports whether a row was actually written. Only a true
                // result leads to a progress notification.
                var wroteToDb = await dataService.SaveTestResultAsync(currentGameResults);

                // Notify global subscribers only if we actually wrote to local DB.
                if (wroteToDb)
                {
                    // Progress listeners are told only after a successful local write, so they
                    // never refresh on data that was not stored.
                    App.NotifyUserProgressDataChanged();
                }
            }
            catch (Exception)
            {
                // Don't show error to user as this is background operation
            }
        }

        #endregion
    }
}
