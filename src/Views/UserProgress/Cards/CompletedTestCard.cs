/*
 * Shows a summary card for one completed test. Assigning TestData fires OnTestDataChanged, which
 * calls UpdateDisplay. UpdateDisplay fills the text blocks with the title, date, grade and
 * answered and unanswered counts. It then chooses a multi-difficulty or single-difficulty
 * breakdown, fills the matching properties, and calls Bindings.Update so the view picks them up.
 * Clicking the card builds a review title from the same data and asks the main window to open the
 * test review.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.CompilerServices;
using QuadeLia.Services;
using QuadeLia.Views.Controls;
using QuadeLia.Views.Tests.PBM.UAVSimulator;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Shapes;
using WinRT;

namespace QuadeLia.Views.UserProgress.Cards {
    public sealed partial class CompletedTestCard : Microsoft.UI.Xaml.Controls.UserControl
    {

        /// <summary>
        /// Registered with a null default and OnTestDataChanged, so the display is rebuilt whenever
        /// a different value is assigned. Assigning the same object again does not fire the
        /// callback.
        /// </summary>
        public static readonly Microsoft.UI.Xaml.DependencyProperty TestDataProperty =
            DependencyProperty.Register(nameof(TestData), typeof(Models.CompletedTestData), typeof(CompletedTestCard),
                new PropertyMetadata(null, OnTestDataChanged));

        public Models.CompletedTestData TestData
        {
            get => (Models.CompletedTestData)GetValue(TestDataProperty);
            set => SetValue(TestDataProperty, value);
        }

        // Properties for binding
        public int TotalQuestionsAnswered { get; private set; }

        /// <summary>
        /// Only UpdateMultiDifficultyData writes these per-difficulty counts. When a later test
        /// takes another branch, they keep their earlier values.
        /// </summary>
        public int EasyCorrect { get; private set; }
        public int EasyIncorrect { get; private set; }
        public int ModerateCorrect { get; private set; }
        public int ModerateIncorrect { get; private set; }
        public int HardCorrect { get; private set; }
        public int HardIncorrect { get; private set; }
        public int VeryHardCorrect { get; private set; }
        public int VeryHardIncorrect { get; private set; }

        /// <summary>
        /// Only UpdateSingleDifficultyData writes these totals.
        /// </summary>
        public int TotalPossibleQuestions { get; private set; }
        public int TotalCorrectQuestions { get; private set; }
        public int TotalIncorrectQuestions { get; private set; }

        /// <summary>
        /// At most one of these two is Visible. Both are Collapsed when the test is neither
        /// multi-difficulty nor single-difficulty.
        /// </summary>
        public Visibility MultiDifficultyVisibility { get; private set; }
        public Visibility SingleDifficultyVisibility { get; private set; }

        public CompletedTestCard()
        {
            this.InitializeComponent();
        }

        private static void OnTestDataChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is CompletedTestCard card)
            {
                card.UpdateDisplay();
            }
        }

        private void UpdateDisplay()
        {
            try
            {
                // With no data the card keeps whatever text and visibility it showed before.
                if (TestData == null)
                    return;

                // Normalise answered count first - always
                var totalAnswered = Math.Max(0, TestData.QuestionsAnswered);

                // Clamp correct so it can never exceed answered - prevents >100% grade
                var safeCorrect = Math.Clamp(TestData.QuestionsCorrect, 0, totalAnswered);

                TestTitleTextBlock.Text = TestData.TestTitle;
                DateTakenTextBlock.Text = TestData.DateTaken.ToString("MMM dd, yyyy 'at' h:mm tt");

                // Grade uses normalised values - can never exceed 100%
                var gradePercentage = totalAnswered == 0 ? 0.0 : (double)safeCorrect / totalAnswered;
                // Example: 20 answered and 17 correct gives 0.85, shown as a whole percent (85%).
                // If 25 are reported correct, that is clamped to 20 and shows 100%. A negative
                // answered count becomes 0, which shows 0%.
                OverallGradeTextBlock.Text = $"Overall Grade: {gradePercentage:P0}";

                QuestionsAnsweredTextBlock.Text = $"Questions Answered: {totalAnswered}";


                // Leftover calculation uses max available for this subject
                var maxAvailable = Services.QuestionLoaderService.Instance.GetMaxQuestions(TestData.Subject);
                // Raises the subject maximum to at least the answered count so unanswered cannot
                // go below zero. With a maximum of 50, 60 answered gives 0 unanswered and 30
                // answered gives 20.
                maxAvailable = Math.Max(totalAnswered, maxAvailable);
                UnansweredQuestionsTextBlock.Text = $"Unanswered Questions: {Math.Max(0, maxAvailable - totalAnswered)}";

                // Hide unanswered for custom tests
                UnansweredQuestionsTextBlock.Visibility = TestData.IsCustomTest
                    ? Visibility.Collapsed
                    : Visibility.Visible;

                // Update progress bars
                if (TestData.IsMultiDifficultyTest && !TestData.IsCustomTest)
                {
                    // Custom tests never get the multi-difficulty breakdown, even when flagged
                    // multi-difficulty. They fall through to the single-difficulty check instead.
                    UpdateMultiDifficultyData();
                    MultiDifficultyVisibility = Microsoft.UI.Xaml.Visibility.Visible;
                    SingleDifficultyVisibility = Microsoft.UI.Xaml.Visibility.Collapsed;
                }
                else if (TestData.IsSingleDifficultyTest)
                {
                    UpdateSingleDifficultyData();
                    MultiDifficultyVisibility = Microsoft.UI.Xaml.Visibility.Collapsed;
                    SingleDifficultyVisibility = Microsoft.UI.Xaml.Visibility.Visible;
                }
                else
                {
                    MultiDifficultyVisibility = Microsoft.UI.Xaml.Visibility.Collapsed;
                    SingleDifficultyVisibility = Microsoft.UI.Xaml.Visibility.Collapsed;
                }

                // Re-evaluates the compiled bindings so the plain properties set above reach the
                // view. It has to run after both visibility assignments.
                this.Bindings.Update();
            }
            catch (Exception ex)
            {
            }
        }

        private void UpdateMultiDifficultyData()
        {
            // Copies raw TestData values, not the clamped counts used for the grade text.
            TotalQuestionsAnswered = TestData.QuestionsAnswered;
            EasyCorrect = TestData.EasyQuestionsCorrect;
            EasyIncorrect = TestData.EasyQuestionsIncorrect;
            ModerateCorrect = TestData.ModerateQuestionsCorrect;
            ModerateIncorrect = TestData.ModerateQuestionsIncorrect;
            HardCorrect = TestData.HardQuestionsCorrect;
            HardIncorrect = TestData.HardQuestionsIncorrect;
            VeryHardCorrect = TestData.VeryHardQuestionsCorrect;
            VeryHardIncorrect = TestData.VeryHardQuestionsIncorrect;
        }

        private void UpdateSingleDifficultyData()
        {
            TotalPossibleQuestions = Services.QuestionLoaderService.Instance.GetMaxQuestions(TestData.Subject);
            TotalCorrectQuestions = TestData.QuestionsCorrect;
            // Example: 20 answered and 17 correct gives 3 incorrect. The raw values are used here,
            // not the clamped ones.
            TotalIncorrectQuestions = TestData.QuestionsAnswered - TestData.QuestionsCorrect;
        }

        private void TestCard_Click(object sender, RoutedEventArgs e)
        {
            // Without data there is nothing to review, so the click is ignored.
            if (TestData == null) return;

            try
            {
                // Generate review title based on test type
                var reviewTitle = GenerateReviewTitle();

                // Get the main window and navigate
                var mainWindow = App.MainWindow;
                // If App.MainWindow is null, the click has no effect.
                if (mainWindow != null)
                {
                    mainWindow.NavigateToTestReview(TestData, reviewTitle);
                }
            }
            catch (Exception ex)
            {
            }
        }

        private string GenerateReviewTitle()
        {
            try
            {
                // Checked in order: a full ASTB test always gets the full-review suffix, before
                // any partial check.
                if (TestData.IsFullASTB)
                {
                    return TestData.TestTitle + " (Full ASTB Review)";
                }
                else if (!TestData.IsCustomTest)
                {
                    var maxQuestions = Services.QuestionLoaderService.Instance.GetMaxQuestions(TestData.Subject);
                    // Only non-custom tests can be marked partial. With a subject maximum of 40,
                    // answering 25 gives "(Partial Review)" and answering 40 gives "(Review)".
                    if (TestData.QuestionsAnswered < maxQuestions)
                    {
                        return TestData.TestTitle + " (Partial Review)";
                    }
                }

                return TestData.TestTitle + " (Review)";
            }
            catch (Exception ex)
            {
                // If the question-count lookup throws, the title falls back to the plain review
                // suffix.
                return TestData.TestTitle + " (Review)";
            }
        }
    }
}
