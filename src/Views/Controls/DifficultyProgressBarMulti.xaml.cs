/*
 * A WinUI user control that turns answer counts for four difficulty levels into the heights,
 * visibility and corner radii of a pair of bars per level. Nine integer dependency properties hold
 * the input, and a change to any of them goes through OnDataChanged to UpdateCalculatedValues,
 * which recomputes every level, not just the one that changed. UpdateDifficulty derives one
 * level's six values and writes them to that level's private-set properties. Those properties
 * raise no change notifications, so the closing Bindings.Update call is what moves the new values
 * into the compiled bindings.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace QuadeLia.Views.Controls
{
    public sealed partial class DifficultyProgressBarMulti : UserControl
    {
        /// <summary>
        /// Height that a bar gets when its share of TotalQuestionsAnswered is 100%. Every bar
        /// height is a ratio clamped to [0, 1] times this value, so no bar can be taller.
        /// </summary>
        private const double BAR_TOTAL_HEIGHT = 125.0;

        /// <summary>
        /// All nine input properties default to 0 and share OnDataChanged as their callback.
        /// Setting several of them in a row therefore runs the full recalculation once per
        /// property.
        /// </summary>
        public static readonly DependencyProperty TotalQuestionsAnsweredProperty =
            DependencyProperty.Register(nameof(TotalQuestionsAnswered), typeof(int), typeof(DifficultyProgressBarMulti), new PropertyMetadata(0, OnDataChanged));
        public static readonly DependencyProperty EasyCorrectProperty =
            DependencyProperty.Register(nameof(EasyCorrect), typeof(int), typeof(DifficultyProgressBarMulti), new PropertyMetadata(0, OnDataChanged));
        public static readonly DependencyProperty EasyIncorrectProperty =
            DependencyProperty.Register(nameof(EasyIncorrect), typeof(int), typeof(DifficultyProgressBarMulti), new PropertyMetadata(0, OnDataChanged));
        public static readonly DependencyProperty ModerateCorrectProperty =
            DependencyProperty.Register(nameof(ModerateCorrect), typeof(int), typeof(DifficultyProgressBarMulti), new PropertyMetadata(0, OnDataChanged));
        public static readonly DependencyProperty ModerateIncorrectProperty =
            DependencyProperty.Register(nameof(ModerateIncorrect), typeof(int), typeof(DifficultyProgressBarMulti), new PropertyMetadata(0, OnDataChanged));
        public static readonly DependencyProperty HardCorrectProperty =
            DependencyProperty.Register(nameof(HardCorrect), typeof(int), typeof(DifficultyProgressBarMulti), new PropertyMetadata(0, OnDataChanged));
        public static readonly DependencyProperty HardIncorrectProperty =
            DependencyProperty.Register(nameof(HardIncorrect), typeof(int), typeof(DifficultyProgressBarMulti), new PropertyMetadata(0, OnDataChanged));
        public static readonly DependencyProperty VeryHardCorrectProperty =
            DependencyProperty.Register(nameof(VeryHardCorrect), typeof(int), typeof(DifficultyProgressBarMulti), new PropertyMetadata(0, OnDataChanged));
        public static readonly DependencyProperty VeryHardIncorrectProperty =
            DependencyProperty.Register(nameof(VeryHardIncorrect), typeof(int), typeof(DifficultyProgressBarMulti), new PropertyMetadata(0, OnDataChanged));

        /// <summary>
        /// CLR wrappers over the dependency properties. Setting one through its wrapper raises the
        /// change callback like any other dependency property change.
        /// </summary>
        public int TotalQuestionsAnswered { get => (int)GetValue(TotalQuestionsAnsweredProperty); set => SetValue(TotalQuestionsAnsweredProperty, value); }
        public int EasyCorrect { get => (int)GetValue(EasyCorrectProperty); set => SetValue(EasyCorrectProperty, value); }
        public int EasyIncorrect { get => (int)GetValue(EasyIncorrectProperty); set => SetValue(EasyIncorrectProperty, value); }
        public int ModerateCorrect { get => (int)GetValue(ModerateCorrectProperty); set => SetValue(ModerateCorrectProperty, value); }
        public int ModerateIncorrect { get => (int)GetValue(ModerateIncorrectProperty); set => SetValue(ModerateIncorrectProperty, value); }
        public int HardCorrect { get => (int)GetValue(HardCorrectProperty); set => SetValue(HardCorrectProperty, value); }
        public int HardIncorrect { get => (int)GetValue(HardIncorrectProperty); set => SetValue(HardIncorrectProperty, value); }
        public int VeryHardCorrect { get => (int)GetValue(VeryHardCorrectProperty); set => SetValue(VeryHardCorrectProperty, value); }
        public int VeryHardIncorrect { get => (int)GetValue(VeryHardIncorrectProperty); set => SetValue(VeryHardIncorrectProperty, value); }

        // CornerRadius properties for each bar's Correct and Incorrect sections
        public double EasyCorrectHeight { get; private set; }
        public double EasyIncorrectHeight { get; private set; }
        /// <summary>
        /// Computed values, written only by UpdateDifficulty. Each level has two heights, two radii
        /// and two visibilities.
        /// </summary>
        public CornerRadius EasyGreenBarCornerRadius { get; private set; }
        public CornerRadius EasyRedBarCornerRadius { get; private set; }
        public Visibility EasyCorrectVisibility { get; private set; }
        public Visibility EasyIncorrectVisibility { get; private set; }

        public double ModerateCorrectHeight { get; private set; }
        public double ModerateIncorrectHeight { get; private set; }
        public CornerRadius ModerateGreenBarCornerRadius { get; private set; }
        public CornerRadius ModerateRedBarCornerRadius { get; private set; }
        public Visibility ModerateCorrectVisibility { get; private set; }
        public Visibility ModerateIncorrectVisibility { get; private set; }

        public double HardCorrectHeight { get; private set; }
        public double HardIncorrectHeight { get; private set; }
        public CornerRadius HardGreenBarCornerRadius { get; private set; }
        public CornerRadius HardRedBarCornerRadius { get; private set; }
        public Visibility HardCorrectVisibility { get; private set; }
        public Visibility HardIncorrectVisibility { get; private set; }

        public double VeryHardCorrectHeight { get; private set; }
        public double VeryHardIncorrectHeight { get; private set; }
        public CornerRadius VeryHardGreenBarCornerRadius { get; private set; }
        public CornerRadius VeryHardRedBarCornerRadius { get; private set; }
        public Visibility VeryHardCorrectVisibility { get; private set; }
        public Visibility VeryHardIncorrectVisibility { get; private set; }

        /// <summary>
        /// InitializeComponent has to run first, because UpdateCalculatedValues calls
        /// Bindings.Update. The first calculation uses the all-zero defaults, so every bar starts
        /// at height 0, collapsed, with square corners.
        /// </summary>
        public DifficultyProgressBarMulti()
        {
            InitializeComponent();
            UpdateCalculatedValues();
        }

        /// <summary>
        /// Static callback for all nine properties. It recovers the instance from the
        /// DependencyObject and ignores any other type.
        /// </summary>
        private static void OnDataChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is DifficultyProgressBarMulti control)
            {
                control.UpdateCalculatedValues();
            }
        }

        private void UpdateCalculatedValues()
        {
            // Ensure TotalQuestionsAnswered is at least 1 to avoid division by zero
            int safeTotal = Math.Max(1, TotalQuestionsAnswered);

            // The four calls differ only in the prefix string, which must exactly match a case
            // label in UpdateDifficulty. Any other prefix computes values but stores none of them.
            UpdateDifficulty("Easy", EasyCorrect, EasyIncorrect, safeTotal);
            UpdateDifficulty("Moderate", ModerateCorrect, ModerateIncorrect, safeTotal);
            UpdateDifficulty("Hard", HardCorrect, HardIncorrect, safeTotal);
            UpdateDifficulty("VeryHard", VeryHardCorrect, VeryHardIncorrect, safeTotal);

            // The computed properties have private setters and raise no notification, so without
            // this call the view would keep showing the previous values.
            Bindings.Update(); // Triggers binding updates if necessary
        }

        /// <summary>
        /// Negative counts are raised to 0 and the total to at least 1, so callers other than
        /// UpdateCalculatedValues also get non-negative, finite heights.
        /// </summary>
        private void UpdateDifficulty(string prefix, int correct, int incorrect, int totalAnsweredInTest)
        {
            correct = Math.Max(0, correct);
            incorrect = Math.Max(0, incorrect);
            totalAnsweredInTest = Math.Max(1, totalAnsweredInTest);

            // The green ratio counts correct plus incorrect answers, so the green height covers
            // the level's whole share of answers, while the red height covers only the incorrect
            // part. For example, with a total of 20, 6 correct and 4 incorrect, green is 10/20 ×
            // 125 = 62.5 and red is 4/20 × 125 = 25.
            double correctRatio = (double)(correct + incorrect) / totalAnsweredInTest;
            double incorrectRatio = (double)incorrect / totalAnsweredInTest;

            // Clamping handles counts larger than the total. With TotalQuestionsAnswered at 0, the
            // total becomes 1 and any level count of 2 or more gives ratio 2, clamped to a full
            // 125.
            double correctBarHeight = Math.Clamp(correctRatio, 0, 1) * BAR_TOTAL_HEIGHT;
            double incorrectBarHeight = Math.Clamp(incorrectRatio, 0, 1) * BAR_TOTAL_HEIGHT;

            // Visibility depends only on that bar's own count. With 0 correct and 3 incorrect, the
            // green bar is collapsed even though its computed height is not zero.
            Visibility correctVisibility = correct > 0 ? Visibility.Visible : Visibility.Collapsed;
            Visibility incorrectVisibility = incorrect > 0 ? Visibility.Visible : Visibility.Collapsed;

            // CornerRadius takes topLeft, topRight, bottomRight, bottomLeft in that order, so (5,
            // 5, 0, 0) rounds only the top corners and (0, 0, 5, 5) only the bottom ones.
            CornerRadius greenBarRadius;
            CornerRadius redBarRadius;

            // Determine CornerRadius adjustments
            if (correct > 0 && incorrect > 0)
            {
                // Standard case: Green has top corners, Red has bottom corners
                redBarRadius = new(0, 0, 5, 5);
                greenBarRadius = new(5, 5, 0, 0);
            }
            else if (correct > 0)
            {
                // Only Green Bar exists → Round all its corners
                greenBarRadius = new(5);
                redBarRadius = new(0);
            }
            else if (incorrect > 0)
            {
                // Only Red Bar exists → Round all its corners
                greenBarRadius = new(0);
                redBarRadius = new(5);
            }
            else
            {
                // No bars exist → No rounded corners
                greenBarRadius = new(0);
                redBarRadius = new(0);
            }

            // Stores the six results in the properties of the named level. Nothing is stored for
            // an unmatched prefix, so that level keeps its earlier values.
            switch (prefix)
            {
                case "Easy":
                    EasyCorrectHeight = correctBarHeight;
                    EasyIncorrectHeight = incorrectBarHeight;
                    EasyCorrectVisibility = correctVisibility;
                    EasyIncorrectVisibility = incorrectVisibility;
                    EasyGreenBarCornerRadius = greenBarRadius;
                    EasyRedBarCornerRadius = redBarRadius;
                    break;
                case "Moderate":
                    ModerateCorrectHeight = correctBarHeight;
                    ModerateIncorrectHeight = incorrectBarHeight;
                    ModerateCorrectVisibility = correctVisibility;
                    ModerateIncorrectVisibility = incorrectVisibility;
                    ModerateGreenBarCornerRadius = greenBarRadius;
                    ModerateRedBarCornerRadius = redBarRadius;
                    break;
                case "Hard":
                    HardCorrectHeight = correctBarHeight;
                    HardIncorrectHeight = incorrectBarHeight;
                    HardCorrectVisibility = correctVisibility;
                    HardIncorrectVisibility = incorrectVisibility;
                    HardGreenBarCornerRadius = greenBarRadius;
                    HardRedBarCornerRadius = redBarRadius;
                    break;
                case "VeryHard":
                    VeryHardCorrectHeight = correctBarHeight;
                    VeryHardIncorrectHeight = incorrectBarHeight;
                    VeryHardCorrectVisibility = correctVisibility;
                    VeryHardIncorrectVisibility = incorrectVisibility;
                    VeryHardGreenBarCornerRadius = greenBarRadius;
                    VeryHardRedBarCornerRadius = redBarRadius;
                    break;
            }
        }
    }
}
