/*
 * Renders one vertical bar, 120 units tall, that shows how many questions were answered correctly
 * and how many incorrectly. The three count dependency properties share one change callback. That
 * callback recomputes the derived heights, visibilities and corner radii, then refreshes the
 * compiled bindings, so any count change redraws the bar. The title property has no callback and
 * does not trigger a recompute.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;

namespace QuadeLia.Views.Controls
{
    public sealed partial class DifficultyProgressBarSingle : UserControl
    {
        /// <summary>
        /// Registered with OnDataChanged, like the correct and incorrect counts, so setting any of
        /// the three recomputes the bar.
        /// </summary>
        public static readonly DependencyProperty TotalQuestionsProperty =
            DependencyProperty.Register(nameof(TotalQuestions), typeof(int), typeof(DifficultyProgressBarSingle), new PropertyMetadata(0, OnDataChanged));

        public static readonly DependencyProperty CorrectQuestionsProperty =
            DependencyProperty.Register(nameof(CorrectQuestions), typeof(int), typeof(DifficultyProgressBarSingle), new PropertyMetadata(0, OnDataChanged));

        public static readonly DependencyProperty IncorrectQuestionsProperty =
            DependencyProperty.Register(nameof(IncorrectQuestions), typeof(int), typeof(DifficultyProgressBarSingle), new PropertyMetadata(0, OnDataChanged));

        public static readonly DependencyProperty DifficultyTitleProperty =
            DependencyProperty.Register(nameof(DifficultyTitle), typeof(string), typeof(DifficultyProgressBarSingle), new PropertyMetadata("All Questions"));

        public int TotalQuestions
        {
            get { return (int)GetValue(TotalQuestionsProperty); }
            set { SetValue(TotalQuestionsProperty, value); }
        }

        public int CorrectQuestions
        {
            get { return (int)GetValue(CorrectQuestionsProperty); }
            set { SetValue(CorrectQuestionsProperty, value); }
        }

        public int IncorrectQuestions
        {
            get { return (int)GetValue(IncorrectQuestionsProperty); }
            set { SetValue(IncorrectQuestionsProperty, value); }
        }

        public string DifficultyTitle
        {
            get { return (string)GetValue(DifficultyTitleProperty); }
            set { SetValue(DifficultyTitleProperty, value); }
        }

        // Calculated Properties
        public double CorrectHeight { get; private set; }
        public double IncorrectHeight { get; private set; }
        public CornerRadius GreenBarCornerRadius { get; private set; }
        public CornerRadius RedBarCornerRadius { get; private set; }
        public Visibility CorrectVisibility { get; private set; }
        public Visibility IncorrectVisibility { get; private set; }
        /// <summary>
        /// Full height of the bar; both segment heights are fractions of this value.
        /// </summary>
        private const double BAR_TOTAL_HEIGHT = 120;

        public DifficultyProgressBarSingle()
        {
            InitializeComponent();
            // Computes values for the default zero counts once InitializeComponent has loaded the
            // XAML, leaving both segments collapsed with height 0.
            UpdateCalculatedValues();
        }

        private static void OnDataChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is DifficultyProgressBarSingle control)
            {
                control.UpdateCalculatedValues();
            }
        }

        private void UpdateCalculatedValues()
        {
            int correct = Math.Max(0, CorrectQuestions);
            int incorrect = Math.Max(0, IncorrectQuestions);
            // A total of zero or less is treated as 1 so the divisions never divide by zero; the
            // clamps below then cap each share at the full bar, e.g. total 0 with correct 3 gives
            // CorrectHeight 120.
            int total = Math.Max(1, TotalQuestions);

            double incorrectPercentage = (double)incorrect / total;
            incorrectPercentage = Math.Clamp(incorrectPercentage, 0, 1);

            IncorrectHeight = incorrectPercentage * BAR_TOTAL_HEIGHT;

            // The correct height is the sum of both shares, so it reaches from the base to the top
            // of the answered portion. Example: total 10, correct 3, incorrect 2 gives
            // IncorrectHeight 0.2 × 120 = 24 and CorrectHeight (0.3 + 0.2) × 120 = 60.
            double correctPercentage = ((double)correct / total) + incorrectPercentage;
            correctPercentage = Math.Clamp(correctPercentage, 0, 1);

            CorrectHeight = correctPercentage * BAR_TOTAL_HEIGHT;

            // A segment is collapsed when its own count is zero, even if the stacked correct
            // height is above 0 because of incorrect answers.
            CorrectVisibility = correct > 0 ? Visibility.Visible : Visibility.Collapsed;
            IncorrectVisibility = incorrect > 0 ? Visibility.Visible : Visibility.Collapsed;

            GreenBarCornerRadius = new CornerRadius(5);
            RedBarCornerRadius = new CornerRadius(5);

            // These derived properties raise no change notification, so the compiled bindings are
            // refreshed explicitly after every recompute.
            Bindings.Update();
        }
    }
}
