using System;
using QuadeLia.Models;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;

namespace QuadeLia.Views.UserProgress.Cards
{
    /// <summary>
    /// UserControl for displaying Terrain Identification Test results in a card format.
    /// Supports both Full Training Mode and Practice Mode (Course of Instruction).
    /// </summary>
    public sealed partial class TISimulatorCard : UserControl
    {
        // Display constants for learning mode text
        private const string LearningModeYesText = "Learning Mode Used: Yes";
        private const string LearningModeNoText = "Learning Mode Used: No";
        /// <summary>
        /// A value of exactly 0.0001 still counts as missing, since the check is strictly greater
        /// than.
        /// </summary>
        private const double ReactionTimeEpsilon = 0.0001; // Reaction times at or below this count as missing
        public static readonly DependencyProperty TITestDataProperty =
                DependencyProperty.Register(
                    nameof(TITestData),
                    typeof(TerrainIdentificationTestData),
                    typeof(TISimulatorCard),
                    new PropertyMetadata(null, OnTITestDataChanged));

        /// <summary>
        /// Date, score colour and counts bind straight to this object with OneWay, so they follow
        /// replacement of the whole object.
        /// </summary>
        public TerrainIdentificationTestData? TITestData
        {
            get => (TerrainIdentificationTestData?)GetValue(TITestDataProperty);
            set => SetValue(TITestDataProperty, value);
        }

        /// <summary>
        /// Gets the card title provided by the TI test data.
        /// </summary>
        public string CardTitleText { get; private set; } = "Terrain Identification Test";

        /// <summary>
        /// Gets the learning mode display text.
        /// </summary>
        public string LearningModeText { get; private set; } = string.Empty;

        /// <summary>
        /// Gets the visibility of learning mode indicator.
        /// Always visible for full training mode; for course of instruction, visible when learning mode data exists.
        /// </summary>
        public Visibility LearningModeVisibility { get; private set; } = Visibility.Collapsed;

        /// <summary>
        /// Gets the visibility of reaction time section.
        /// Only shown when reaction time data exists and
        /// (user got no assists in course of instruction, or is in full training mode).
        /// </summary>
        public Visibility ReactionTimeVisibility { get; private set; } = Visibility.Collapsed;

        /// <summary>
        /// Gets the formatted average reaction time.
        /// </summary>
        public string FormattedAverageTime { get; private set; } = "0.00";

        public TISimulatorCard()
        {
            InitializeComponent();
            // Runs once before any data is set so the null branch resets every computed property
            // to its defaults.
            UpdateComputedProperties();
        }

        /// <summary>
        /// Fires for every new TITestData value, including null, so the card can be reused for
        /// another attempt.
        /// </summary>
        private static void OnTITestDataChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is TISimulatorCard card)
            {
                card.UpdateComputedProperties();
            }
        }

        /// <summary>
        /// Updates all computed properties based on the current TI test data.
        /// </summary>
        private void UpdateComputedProperties()
        {
            // Any exception here is swallowed, leaving the previous values and skipping the
            // binding refresh.
            try
            {
                if (TITestData == null)
                {
                    CardTitleText = "Terrain Identification Test";
                    LearningModeText = string.Empty;
                    LearningModeVisibility = Visibility.Collapsed;
                    ReactionTimeVisibility = Visibility.Collapsed;
                    FormattedAverageTime = "0.00";
                    return;
                }

                // Update card title based on training mode
                CardTitleText = TITestData.CardTitle;

                // Update learning mode display
                bool? learningModeUsed = TITestData.LearningModeUsed;
                // Treats zero or near-zero averages as no measurement, so a run without timing
                // never shows "0.00s" as if it were real.
                bool hasReactionTimeData = TITestData.AverageReactionTime > ReactionTimeEpsilon;

                // Full training mode always reports "No" for learning mode, whatever
                // LearningModeUsed holds.
                if (TITestData.IsFullTrainingMode)
                {
                    LearningModeVisibility = Visibility.Visible;
                    LearningModeText = LearningModeNoText;
                }
                else
                {
                    // A null LearningModeUsed means no record either way, so the line is hidden
                    // rather than shown as "No".
                    bool hasLearningModeData = learningModeUsed.HasValue;
                    LearningModeVisibility = hasLearningModeData ? Visibility.Visible : Visibility.Collapsed;
                    LearningModeText = hasLearningModeData
                        ? (learningModeUsed.GetValueOrDefault() ? LearningModeYesText : LearningModeNoText)
                        : string.Empty;
                }

                // Update reaction time visibility
                // Show only when data exists and user got no assists, or is in full training mode.
                bool reactionTimeVisible =
                    TITestData.IsFullTrainingMode ? hasReactionTimeData :
                    learningModeUsed.HasValue ? !learningModeUsed.Value && hasReactionTimeData : hasReactionTimeData;

                ReactionTimeVisibility = reactionTimeVisible ? Visibility.Visible : Visibility.Collapsed;
                // Formatted to two decimals, so 1.23456 shows as "1.23"; when the section is
                // hidden the text falls back to "0.00" so no stale value remains.
                FormattedAverageTime = reactionTimeVisible ? TITestData.AverageReactionTime.ToString("F2") : "0.00";

                // The computed properties are plain CLR properties bound with x:Bind's default
                // OneTime mode, so the view only sees new values after this explicit refresh.
                Bindings.Update();
            }
            catch (Exception)
            {
                // Ignore computed property issues during XAML loading - they'll be updated when data is set
            }
        }
    }
}
