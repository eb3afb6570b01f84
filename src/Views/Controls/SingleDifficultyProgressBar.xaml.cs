/*
 * A user control that holds a quiz result for one difficulty label (correct, incorrect and total
 * question counts plus a title) in dependency properties. The counts can be filled from summed
 * CompletedTestData, from explicit values, or put back to their defaults with Reset, and the
 * read-only properties at the end derive answered, accuracy and unanswered figures from them.
 */
using System;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Storage;
using System.Text.Json;
using QuadeLia.Models;
namespace QuadeLia.Views.Controls
{
    public sealed partial class SingleDifficultyProgressBar : global::Microsoft.UI.Xaml.Controls.UserControl
    {
        public SingleDifficultyProgressBar()
        {
            // Loads the XAML part, which must happen before the ProgressBar element is reachable.
            this.InitializeComponent();
        }

        // Dependency Properties
        public static readonly DependencyProperty CorrectQuestionsProperty =
            DependencyProperty.Register(nameof(CorrectQuestions), typeof(double), typeof(SingleDifficultyProgressBar), new PropertyMetadata(0.0));

        public static readonly DependencyProperty IncorrectQuestionsProperty =
            DependencyProperty.Register(nameof(IncorrectQuestions), typeof(double), typeof(SingleDifficultyProgressBar), new PropertyMetadata(0.0));

        /// <summary>
        /// The default of 20.0 matches the total that SetFromCompletedTestData and Reset assign.
        /// </summary>
        public static readonly DependencyProperty TotalQuestionsProperty =
            DependencyProperty.Register(nameof(TotalQuestions), typeof(double), typeof(SingleDifficultyProgressBar), new PropertyMetadata(20.0));

        public static readonly DependencyProperty DifficultyTitleProperty =
            DependencyProperty.Register(nameof(DifficultyTitle), typeof(string), typeof(SingleDifficultyProgressBar), new PropertyMetadata("All Questions"));

        /// <summary>
        /// Each wrapper reads and writes the registered dependency property, so XAML bindings and
        /// code share one stored value.
        /// </summary>
        public double CorrectQuestions
        {
            get => (double)GetValue(CorrectQuestionsProperty);
            set => SetValue(CorrectQuestionsProperty, value);
        }

        public double IncorrectQuestions
        {
            get => (double)GetValue(IncorrectQuestionsProperty);
            set => SetValue(IncorrectQuestionsProperty, value);
        }

        public double TotalQuestions
        {
            get => (double)GetValue(TotalQuestionsProperty);
            set => SetValue(TotalQuestionsProperty, value);
        }

        public string DifficultyTitle
        {
            get => (string)GetValue(DifficultyTitleProperty);
            set => SetValue(DifficultyTitleProperty, value);
        }

        // Methods
        public void SetFromCompletedTestData(CompletedTestData testData)
        {
            // The counts of every difficulty are summed to match the "All Questions" title.
            CorrectQuestions = testData.EasyQuestionsCorrect + testData.ModerateQuestionsCorrect + testData.HardQuestionsCorrect + testData.VeryHardQuestionsCorrect;
            // Incorrect counts are summed like correct ones, e.g. 3 + 2 + 1 + 0 gives 6.
            IncorrectQuestions = testData.EasyQuestionsIncorrect + testData.ModerateQuestionsIncorrect + testData.HardQuestionsIncorrect + testData.VeryHardQuestionsIncorrect;
            // The total is set independently of the sums, so correct plus incorrect is not checked
            // against it.
            TotalQuestions = 20.0; // Assuming 20 questions
            DifficultyTitle = "All Questions";
        }

        /// <summary>
        /// No validation is done, so negative counts or a total below the answered count are stored
        /// as given.
        /// </summary>
        public void SetValues(double correct, double incorrect, double total, string title = "All Questions")
        {
            CorrectQuestions = correct;
            IncorrectQuestions = incorrect;
            TotalQuestions = total;
            DifficultyTitle = title;
        }

        /// <summary>
        /// Restores the same values the property registrations use as defaults.
        /// </summary>
        public void Reset()
        {
            CorrectQuestions = 0;
            IncorrectQuestions = 0;
            TotalQuestions = 20.0;
            DifficultyTitle = "All Questions";
        }

        public void SetUserProgressColors()
        {
            // Does nothing when ProgressBar is null.
            ProgressBar?.SetUserProgressColors();
        }

        // Computed properties (can be accessed from XAML)
        public double TotalAnswered => CorrectQuestions + IncorrectQuestions;
        /// <summary>
        /// The zero check avoids 0/0 giving NaN; 12 correct and 3 incorrect give 12 / 15 = 0.8.
        /// </summary>
        public double Accuracy => TotalAnswered == 0 ? 0 : CorrectQuestions / TotalAnswered;
        /// <summary>
        /// Clamped at zero, so 15 correct and 8 incorrect with a total of 20 give 0 rather than -3.
        /// </summary>
        public double UnansweredQuestions => Math.Max(0, TotalQuestions - TotalAnswered);
        public bool HasAnsweredQuestions => TotalAnswered > 0;
    }
}
