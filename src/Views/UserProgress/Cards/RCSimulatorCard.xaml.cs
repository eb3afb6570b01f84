/*
 * Turns one RearCockpitGameData result into dozens of text, colour-hex and Visibility properties
 * that the card's XAML reads through compiled bindings. The result arrives through the RCTestData
 * dependency property. Every data change, and every click on a section chevron, runs
 * UpdateComputedProperties. That method picks one layout by training mode: single-mode throttle or
 * joystick, combo with or without emergencies, three sections, or the RC Full exam. It rewrites
 * that layout's properties, hides the other layouts' rows and ends with Bindings.Update. Two
 * nullable fields record which section is expanded; the toggle handlers flip them and rerun the
 * same full recompute, so detail rows are always rebuilt from the current data.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using QuadeLia.Views.Tests.PBM.RCSimulator.Models;
using System;
using System.Collections.Generic;

namespace QuadeLia.Views.UserProgress.Cards
{
    public sealed partial class RCSimulatorCard : UserControl
    {
        #region Fields

        /// <summary>
        /// Which three-section block (Throttle, Joystick or Combo) currently shows its detail rows;
        /// null means none. It survives a data change only while the new data is still in
        /// ThreeSections mode, and SetThreeSectionsData turns any other value back into null.
        /// </summary>
        private Models.RCTrainingMode? _expandedThreeSectionsSection;
        /// <summary>
        /// Which RC Full block is expanded, or null. Cleared whenever the data leaves RcFullExam
        /// mode, and also when Listening is expanded but the new payload has no listening block.
        /// </summary>
        private RcFullUserProgressSection? _expandedRcFullSection;

        #endregion

        #region Dependency Properties

        /// <summary>
        /// Registering OnRCTestDataChanged means that assigning a new data object, from code or a
        /// binding, recomputes every display property. With the null default a freshly built card
        /// starts in the SetDefaultValues state.
        /// </summary>
        public static readonly DependencyProperty RCTestDataProperty =
            DependencyProperty.Register(nameof(RCTestData), typeof(Models.RearCockpitGameData), typeof(RCSimulatorCard),
                new PropertyMetadata(null, OnRCTestDataChanged));
        
        /// <summary>
        /// Typed wrapper over the dependency property; the cast is nullable because the registered
        /// default is null.
        /// </summary>
        public Models.RearCockpitGameData? RCTestData
        {
            get => (Models.RearCockpitGameData?)GetValue(RCTestDataProperty);
            set => SetValue(RCTestDataProperty, value);
        }
        
        #endregion

        #region Computed Properties for Bindings
        
        /// <summary>
        /// Each display property has a private setter and raises no change notification, so the
        /// XAML only sees new values after Bindings.Update in UpdateComputedProperties. Colours are
        /// hex strings, green #3FD000 for a pass and red #C91600 for a fail, and multi-line card
        /// texts embed \n breaks. This property controls the Locked On and time row used by the
        /// single-mode and combo layouts; the three-section and RC Full layouts collapse it.
        /// </summary>
        public Visibility MainPerformanceRowVisibility { get; private set; } = Visibility.Visible;
        
        /// <summary>
        /// Shown only when the data carries a non-empty controller type, as "Controller: " followed
        /// by that type.
        /// </summary>
        public string ControllerText { get; private set; } = "";
        public Visibility ControllerVisibility { get; private set; } = Visibility.Collapsed;
        
        /// <summary>
        /// Locked On card text and colour. Every non-null path fills them except RC Full, which
        /// collapses the row instead of clearing them.
        /// </summary>
        public string LockedOnText { get; private set; } = "";
        public string LockedOnColorHex { get; private set; } = "#C91600";
        /// <summary>
        /// This initial value is only seen before the first update; SetDefaultValues replaces it
        /// with 00:00 and the mode setters with the data's formatted duration.
        /// </summary>
        public string ElapsedTimeText { get; private set; } = "01:30";
        
        /// <summary>
        /// Target Bias card, visible only in the combo layouts. It compares heading accuracy
        /// (azimuth text) with altitude accuracy (main text) and turns red once they differ by more
        /// than 20 points.
        /// </summary>
        public Visibility TargetBiasVisibility { get; private set; } = Visibility.Collapsed;
        public string TargetBiasColorHex { get; private set; } = "#3FD000";
        public string AzimuthPercentageText { get; private set; } = "";
        public string MainPercentageText { get; private set; } = "";
        
        /// <summary>
        /// DLT score card for the single-mode and combo layouts; SetDLTScoreData always hides it
        /// for ThreeSections and RcFullExam.
        /// </summary>
        public Visibility DLTScoreVisibility { get; private set; } = Visibility.Collapsed;
        public string DLTScoreText { get; private set; } = "";
        public string DLTScoreColorHex { get; private set; } = "#3FD000";
        
        /// <summary>
        /// Emergency time and response cards, shown for throttle-style or combo data that reports
        /// emergency data.
        /// </summary>
        public Visibility EmergencyCardsVisibility { get; private set; } = Visibility.Collapsed;
        public string EmergencyTimeText { get; private set; } = "";
        public string EmergencyTimeColorHex { get; private set; } = "#C91600";
        public string EmergencyResponseText { get; private set; } = "";
        public string EmergencyResponseColorHex { get; private set; } = "#C91600";
        
        /// <summary>
        /// Header text, chosen per layout; GetStandardCardTitle supplies the single- or
        /// multi-target title for the layouts without sections.
        /// </summary>
        public string TestTitleText { get; private set; } = "Rear Cockpit Simulator Test";

        /// <summary>
        /// Three-section layout: one score card per block, each coloured by that block's pass flag.
        /// </summary>
        public Visibility ThreeSectionsSectionScoresVisibility { get; private set; } = Visibility.Collapsed;
        public string ThreeSectionsThrottleScoreText { get; private set; } = "THROTTLE\n0%";
        public string ThreeSectionsThrottleScoreColorHex { get; private set; } = "#C91600";
        public string ThreeSectionsJoystickScoreText { get; private set; } = "JOYSTICK\n0%";
        public string ThreeSectionsJoystickScoreColorHex { get; private set; } = "#C91600";
        public string ThreeSectionsComboScoreText { get; private set; } = "COMBO\n0%";
        public string ThreeSectionsComboScoreColorHex { get; private set; } = "#C91600";

        /// <summary>
        /// Three-section summary row: overall pass only when all three blocks pass, plus the
        /// session length as MM:SS.
        /// </summary>
        public Visibility ThreeSectionsSummaryVisibility { get; private set; } = Visibility.Collapsed;
        public string ThreeSectionsOverallText { get; private set; } = "Overall\nFAILED";
        public string ThreeSectionsOverallColorHex { get; private set; } = "#C91600";
        public string ThreeSectionsTotalTimeText { get; private set; } = "Total Time\n00:00";

        /// <summary>
        /// Chevron glyphs: ⌄ means collapsed and ⌃ means that block's details are open. At most one
        /// of the three shows ⌃, because a single field tracks the expanded block.
        /// </summary>
        public string ThreeSectionsThrottleChevronText { get; private set; } = "⌄";
        public string ThreeSectionsJoystickChevronText { get; private set; } = "⌄";
        public string ThreeSectionsComboChevronText { get; private set; } = "⌄";

        /// <summary>
        /// Detail rows for the expanded three-section block. UpdateExpandedThreeSectionsDetailRows
        /// fills them and ResetExpandedThreeSectionsDetailRows clears them.
        /// </summary>
        public Visibility ThreeSectionsExpandedDetailsVisibility { get; private set; } = Visibility.Collapsed;
        public string ThreeSectionsExpandedDetailsTitleText { get; private set; } = "";
        public string ThreeSectionsExpandedLockedOnText { get; private set; } = "";
        public string ThreeSectionsExpandedLockedOnColorHex { get; private set; } = "#C91600";
        public string ThreeSectionsExpandedElapsedTimeText { get; private set; } = "00:00";
        public Visibility ThreeSectionsExpandedTargetBiasVisibility { get; private set; } = Visibility.Collapsed;
        public string ThreeSectionsExpandedTargetBiasColorHex { get; private set; } = "#3FD000";
        public string ThreeSectionsExpandedAzimuthPercentageText { get; private set; } = "";
        public string ThreeSectionsExpandedMainPercentageText { get; private set; } = "";
        public Visibility ThreeSectionsExpandedDLTScoreVisibility { get; private set; } = Visibility.Collapsed;
        public string ThreeSectionsExpandedDLTScoreText { get; private set; } = "";
        public string ThreeSectionsExpandedDLTScoreColorHex { get; private set; } = "#3FD000";
        public Visibility ThreeSectionsExpandedEmergencyCardsVisibility { get; private set; } = Visibility.Collapsed;
        public string ThreeSectionsExpandedEmergencyPresentedText { get; private set; } = "";
        public string ThreeSectionsExpandedEmergencyPresentedColorHex { get; private set; } = "#3FD000";
        public string ThreeSectionsExpandedEmergencyTimeText { get; private set; } = "";
        public string ThreeSectionsExpandedEmergencyTimeColorHex { get; private set; } = "#C91600";
        public string ThreeSectionsExpandedEmergencyResponseText { get; private set; } = "";
        public string ThreeSectionsExpandedEmergencyResponseColorHex { get; private set; } = "#C91600";

        /// <summary>
        /// RC Full layout: the primary row holds throttle, joystick and combo. SetRcFullExamData
        /// makes exactly one of the two lower-row visibilities Visible: the dual row (listening
        /// plus emergencies) or emergencies only, depending on whether the payload includes a
        /// listening block.
        /// </summary>
        public Visibility RcFullPrimarySectionScoresVisibility { get; private set; } = Visibility.Collapsed;
        public Visibility RcFullLowerDualRowVisibility { get; private set; } = Visibility.Collapsed;
        public Visibility RcFullLowerEmergenciesOnlyVisibility { get; private set; } = Visibility.Collapsed;

        public string RcFullThrottleScoreText { get; private set; } = "THROTTLE\n0%";
        public string RcFullJoystickScoreText { get; private set; } = "JOYSTICK\n0%";
        public string RcFullComboScoreText { get; private set; } = "COMBO\n0%";
        /// <summary>
        /// Placeholder label; SetRcFullExamData always replaces it with the "COMBO + LISTENING"
        /// text and percentage.
        /// </summary>
        public string RcFullListeningScoreText { get; private set; } = "LISTENING BLOCK";
        /// <summary>
        /// The tracking and listening accuracy fields are only ever cleared and collapsed, by
        /// SetRcFullExamData; this class never fills them.
        /// </summary>
        public string RcFullTrackingScoreText { get; private set; } = string.Empty;
        public string RcFullTrackingScoreColorHex { get; private set; } = "#C91600";
        public string RcFullListeningAccuracyText { get; private set; } = string.Empty;
        public string RcFullListeningAccuracyColorHex { get; private set; } = "#C91600";
        public Visibility RcFullListeningAccuracyVisibility { get; private set; } = Visibility.Collapsed;
        public string RcFullEmergenciesScoreText { get; private set; } = "EMERGENCIES\n0%";

        public string RcFullThrottleScoreColorHex { get; private set; } = "#C91600";
        public string RcFullJoystickScoreColorHex { get; private set; } = "#C91600";
        public string RcFullComboScoreColorHex { get; private set; } = "#C91600";
        public string RcFullListeningScoreColorHex { get; private set; } = "#C91600";
        public string RcFullEmergenciesScoreColorHex { get; private set; } = "#C91600";

        /// <summary>
        /// One chevron per RC Full block; only the block held in _expandedRcFullSection shows ⌃.
        /// </summary>
        public string RcFullThrottleChevronText { get; private set; } = "⌄";
        public string RcFullJoystickChevronText { get; private set; } = "⌄";
        public string RcFullComboChevronText { get; private set; } = "⌄";
        public string RcFullListeningChevronText { get; private set; } = "⌄";
        public string RcFullEmergenciesChevronText { get; private set; } = "⌄";

        /// <summary>
        /// Detail rows for the expanded RC Full block. When Listening is open, the DLT slot is
        /// reused to show the listening score from RCFullResultDisplay.BlockFour.
        /// </summary>
        public Visibility RcFullExpandedDetailsVisibility { get; private set; } = Visibility.Collapsed;
        public string RcFullExpandedDetailsTitleText { get; private set; } = string.Empty;
        public string RcFullExpandedLockedOnText { get; private set; } = string.Empty;
        public string RcFullExpandedLockedOnColorHex { get; private set; } = "#C91600";
        public string RcFullExpandedElapsedTimeText { get; private set; } = "00:00";
        public Visibility RcFullExpandedTargetBiasVisibility { get; private set; } = Visibility.Collapsed;
        public string RcFullExpandedTargetBiasColorHex { get; private set; } = "#3FD000";
        public string RcFullExpandedAzimuthPercentageText { get; private set; } = string.Empty;
        public string RcFullExpandedMainPercentageText { get; private set; } = string.Empty;
        public Visibility RcFullExpandedDLTScoreVisibility { get; private set; } = Visibility.Collapsed;
        public string RcFullExpandedDLTScoreText { get; private set; } = string.Empty;
        public string RcFullExpandedDLTScoreColorHex { get; private set; } = "#3FD000";
        /// <summary>
        /// Up to three emergency session cards for the expanded Emergencies block, one per entry in
        /// its EmergencySessions list; entries past the third are not shown.
        /// </summary>
        public Visibility RcFullExpandedEmergencySessionCardsVisibility { get; private set; } = Visibility.Collapsed;
        public string RcFullExpandedEmergencySession1Text { get; private set; } = string.Empty;
        public string RcFullExpandedEmergencySession1ColorHex { get; private set; } = "#3FD000";
        public Visibility RcFullExpandedEmergencySession1Visibility { get; private set; } = Visibility.Collapsed;
        public string RcFullExpandedEmergencySession2Text { get; private set; } = string.Empty;
        public string RcFullExpandedEmergencySession2ColorHex { get; private set; } = "#3FD000";
        public Visibility RcFullExpandedEmergencySession2Visibility { get; private set; } = Visibility.Collapsed;
        public string RcFullExpandedEmergencySession3Text { get; private set; } = string.Empty;
        public string RcFullExpandedEmergencySession3ColorHex { get; private set; } = "#3FD000";
        public Visibility RcFullExpandedEmergencySession3Visibility { get; private set; } = Visibility.Collapsed;
        #endregion

        #region Constructor
        
        /// <summary>
        /// Computes the defaults right after the XAML is loaded. RCTestData is still null here, so
        /// this runs SetDefaultValues, and a later data assignment triggers the real layout through
        /// OnRCTestDataChanged.
        /// </summary>
        public RCSimulatorCard()
        {
            InitializeComponent();
            UpdateComputedProperties();
        }
        
        /// <summary>
        /// Static because dependency property callbacks are registered once per type; the pattern
        /// match recovers the instance whose value changed.
        /// </summary>
        private static void OnRCTestDataChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is RCSimulatorCard card)
            {
                card.UpdateComputedProperties();
            }
        }
        
        /// <summary>
        /// Central recompute, and the order matters. The controller line is set first and stale
        /// expansion state for other modes is dropped. Then exactly one layout setter runs,
        /// SetDLTScoreData sets or hides the DLT card by mode, and Bindings.Update pushes
        /// everything to the view last. Any exception is caught and ignored, which leaves the
        /// properties as far as they got and skips Bindings.Update for that pass.
        /// </summary>
        private void UpdateComputedProperties()
        {
            try
            {
                // Handle null data gracefully
                if (RCTestData == null)
                {
                    // This branch returns before Bindings.Update. When called from the
                    // constructor, the compiled bindings have not yet run their first evaluation,
                    // so these defaults are what the view first picks up.
                    SetDefaultValues();
                    return;
                }
                
                // Update controller text and visibility
                if (!string.IsNullOrEmpty(RCTestData?.ControllerType))
                {
                    // ControllerType is known to be non-empty here; null or empty hides the line
                    // entirely instead of showing a bare label.
                    ControllerText = $"Controller: {RCTestData.ControllerType}";
                    ControllerVisibility = Visibility.Visible;
                }
                else
                {
                    ControllerText = "";
                    ControllerVisibility = Visibility.Collapsed;
                }
                
                // Forget an expanded three-section block when the data switches to another mode,
                // so that returning to three-section data starts collapsed instead of reopening an
                // old block.
                if (RCTestData!.TrainingMode != Models.RCTrainingMode.ThreeSections)
                {
                    _expandedThreeSectionsSection = null;
                }

                // Same reset for the RC Full expansion state. Doing both before the dispatch means
                // each layout setter only sees expansion state that belongs to its own mode.
                if (RCTestData.TrainingMode != Models.RCTrainingMode.RcFullExam)
                {
                    _expandedRcFullSection = null;
                }

                // Dispatch by mode. Combo splits on IsEmergencyDataAvailable, and Throttle,
                // Joystick and any other mode fall through to SetThrottleModeData.
                if (RCTestData.TrainingMode == Models.RCTrainingMode.RcFullExam)
                {
                    SetRcFullExamData();
                }
                else if (RCTestData.TrainingMode == Models.RCTrainingMode.ThreeSections)
                {
                    SetThreeSectionsData();
                }
                else if (RCTestData.TrainingMode == Models.RCTrainingMode.Combo && RCTestData.IsEmergencyDataAvailable)
                {
                    SetEmergencyModeData();
                }
                else if (RCTestData.TrainingMode == Models.RCTrainingMode.Combo)
                {
                    SetComboModeData();
                }
                else
                {
                    // Also covers Joystick: GetModeDisplayLabel makes the Locked On text read
                    // "(Joystick)".
                    SetThrottleModeData();
                }
                
                // DLT Data Scoring
                SetDLTScoreData();
                
                // Trigger all bindings update
                Bindings.Update();
            }
            catch (Exception)
            {
                // Fail silently for computed properties - no logging needed as this is a simple computation
            }
        }
        
        /// <summary>
        /// Single-mode layout for throttle or joystick: Locked On score and duration, no target
        /// bias and optional emergency cards. Both sectioned layouts are hidden and reset, so
        /// leftovers from an earlier layout cannot show.
        /// </summary>
        private void SetThrottleModeData()
        {
            TestTitleText = GetStandardCardTitle();
            MainPerformanceRowVisibility = Visibility.Visible;
            
            // Locked On display for Throttle
            double scorePercentage = RCTestData!.ScorePercentage * 100; // Convert to percentage
            string modeText = GetModeDisplayLabel(RCTestData!.TrainingMode);
            // ScorePercentage is a fraction: 0.734 becomes 73.4 and shows as "73%". F0 rounds
            // while the colour compares the unrounded value, so 69.6 shows "70%" in red.
            LockedOnText = $"Locked On\n{scorePercentage:F0}% of\n({modeText})";
            LockedOnColorHex = CalculatePerformanceColor(scorePercentage);
            ElapsedTimeText = RCTestData.FormattedDuration;
            
            // Target Bias card - hidden for Throttle
            TargetBiasVisibility = Visibility.Collapsed;
            TargetBiasColorHex = "#3FD000";
            AzimuthPercentageText = "";
            MainPercentageText = "";
            
            // Emergency Cards Data
            if (RCTestData.IsEmergencyDataAvailable)
            {
                // These cards use the average reaction time, and any correct control command at
                // all counts as a correct emergency response.
                double reactionTime = RCTestData.AverageReactionTime;
                bool wasEmergencyResponseCorrect = RCTestData.CorrectControlCommands > 0;

                EmergencyCardsVisibility = Visibility.Visible;
                // The cast truncates while the colour compares the unrounded value: 5.8 s shows "5
                // sec(s)" but is red because it exceeds 5.
                EmergencyTimeText = $"Emergency\nResponse Time:\n{(int)reactionTime} sec(s)";
                EmergencyTimeColorHex = reactionTime > 5 ? "#C91600" : "#3FD000";
                EmergencyResponseText = $"Emergency\nResponse:\n{(wasEmergencyResponseCorrect ? "Correct" : "Incorrect")}";
                EmergencyResponseColorHex = wasEmergencyResponseCorrect ? "#3FD000" : "#C91600";
            }
            else
            {
                EmergencyCardsVisibility = Visibility.Collapsed;
                EmergencyTimeText = "";
                EmergencyTimeColorHex = "#C91600";
                EmergencyResponseText = "";
                EmergencyResponseColorHex = "#C91600";
            }

            // Hide both sectioned layouts; the resets matter because the same card can move from a
            // sectioned result to a single-mode one.
            ThreeSectionsSectionScoresVisibility = Visibility.Collapsed;
            ThreeSectionsSummaryVisibility = Visibility.Collapsed;
            ResetExpandedThreeSectionsDetailRows();
            ResetRcFullDetailRows();
        }
        
        /// <summary>
        /// Combo without emergency data: like the single-mode layout plus the Target Bias card,
        /// with the emergency cards hidden and emptied.
        /// </summary>
        private void SetComboModeData()
        {
            TestTitleText = GetStandardCardTitle();
            MainPerformanceRowVisibility = Visibility.Visible;

            // Same fraction-to-percent conversion and 70% colour rule as the single-mode layout,
            // with the label fixed to "(Combo)".
            double scorePercentage = RCTestData.ScorePercentage * 100;
            LockedOnText = $"Locked On\n{scorePercentage:F0}% of\n(Combo)";
            LockedOnColorHex = CalculatePerformanceColor(scorePercentage);
            ElapsedTimeText = RCTestData.FormattedDuration;

            TargetBiasVisibility = Visibility.Visible;
            // Heading and altitude accuracies are fractions truncated to whole percents: 0.856
            // gives 85 and 0.629 gives 62.
            int percentageA = (int)(RCTestData.HeadingControlAccuracy * 100);
            int percentageB = (int)(RCTestData.AltitudeControlAccuracy * 100);
            AzimuthPercentageText = $"{percentageA}%";
            MainPercentageText = $"{percentageB}%";

            // Bias is the gap between the two percents. With 85 and 62 the gap is 23, which is
            // over the 20-point limit, so the card is red.
            int biasPercentage = Math.Abs(percentageA - percentageB);
            TargetBiasColorHex = biasPercentage <= 20 ? "#3FD000" : "#C91600";

            EmergencyCardsVisibility = Visibility.Collapsed;
            EmergencyTimeText = "";
            EmergencyTimeColorHex = "#C91600";
            EmergencyResponseText = "";
            EmergencyResponseColorHex = "#C91600";

            ThreeSectionsSectionScoresVisibility = Visibility.Collapsed;
            ThreeSectionsSummaryVisibility = Visibility.Collapsed;
            ResetExpandedThreeSectionsDetailRows();
            ResetRcFullDetailRows();
        }

        /// <summary>
        /// Shares its score, duration and target-bias steps with SetComboModeData, and its
        /// emergency card rules with SetThrottleModeData. A change to the percent conversion or the
        /// bias limit has to be made in each copy.
        /// </summary>
        private void SetEmergencyModeData()
        {
            // For combo mode with emergency data, show 4 cards with both primary metrics and emergency data
            if (RCTestData!.TrainingMode != Models.RCTrainingMode.Combo)
            {
                // Fallback to basic throttle mode if not combo
                SetThrottleModeData();
                return;
            }

            TestTitleText = GetStandardCardTitle();
            MainPerformanceRowVisibility = Visibility.Visible;
            double scorePercentage = RCTestData!.ScorePercentage * 100;
            LockedOnText = $"Locked On\n{scorePercentage:F0}% of\n(Combo)";
            LockedOnColorHex = CalculatePerformanceColor(scorePercentage);
            ElapsedTimeText = RCTestData.FormattedDuration;

            TargetBiasVisibility = Visibility.Visible;
            int percentageA = (int)(RCTestData.HeadingControlAccuracy * 100);
            int percentageB = (int)(RCTestData.AltitudeControlAccuracy * 100);
            AzimuthPercentageText = $"{percentageA}%";
            MainPercentageText = $"{percentageB}%";
            int biasPercA = Math.Abs(percentageA - percentageB);
            TargetBiasColorHex = biasPercA <= 20 ? "#3FD000" : "#C91600";

            // Emergency-specific data
            EmergencyCardsVisibility = Visibility.Visible;
            // As in the single-mode cards, the seconds are truncated for display but compared
            // unrounded against 5.
            double reactionTime = RCTestData.AverageReactionTime;
            EmergencyTimeText = $"Emergency\nResponse Time:\n{(int)reactionTime} sec(s)";
            EmergencyTimeColorHex = reactionTime > 5 ? "#C91600" : "#3FD000";

            // Correct/Incorrect based on emergency handling.
            bool wasEmergencyResponseCorrect = RCTestData.CorrectControlCommands > 0;
            EmergencyResponseText = $"Emergency\nResponse:\n{(wasEmergencyResponseCorrect ? "Correct" : "Incorrect")}";
            EmergencyResponseColorHex = wasEmergencyResponseCorrect ? "#3FD000" : "#C91600";

            ThreeSectionsSectionScoresVisibility = Visibility.Collapsed;
            ThreeSectionsSummaryVisibility = Visibility.Collapsed;
            ResetExpandedThreeSectionsDetailRows();
            ResetRcFullDetailRows();
        }
        
        #region RC Full Exam — 5-card configurations

        /// <summary>
        /// RC Full exam: five blocks, each scored 0 to 100 and coloured by
        /// RCFullResultDisplay.BlockPassed. They are laid out as a three-card primary row and a
        /// lower row whose shape depends on IncludeListeningBlock. A missing payload or section is
        /// replaced by a new empty object, so the scoring steps below read them without null
        /// checks.
        /// </summary>
        private void SetRcFullExamData()
        {
            RCFullModeData payload = RCTestData!.RcFullExamData ?? new RCFullModeData();
            RCFullModeSectionResult throttle = payload.ThrottleSection ?? new RCFullModeSectionResult();
            RCFullModeSectionResult joystick = payload.JoystickSection ?? new RCFullModeSectionResult();
            RCFullModeSectionResult combo = payload.ComboSection ?? new RCFullModeSectionResult();
            RCFullModeSectionResult listening = payload.ListeningSection ?? new RCFullModeSectionResult();
            RCFullModeSectionResult emergency = payload.EmergencySection ?? new RCFullModeSectionResult();

            // Scores are clamped, so 130 displays as 100% and -5 as 0%. The pass colours come from
            // BlockPassed on the section objects, not from these clamped numbers.
            int throttlePct = ClampScorePercentage(throttle.Score);
            int joystickPct = ClampScorePercentage(joystick.Score);
            int blockComboPct = ClampScorePercentage(combo.Score);
            int listeningPct = ClampScorePercentage(listening.Score);
            int emergPct = ClampScorePercentage(emergency.Score);

            bool throttlePassed = RCFullResultDisplay.BlockPassed(throttle);
            bool joystickPassed = RCFullResultDisplay.BlockPassed(joystick);
            bool comboPassed = RCFullResultDisplay.BlockPassed(combo);
            // An exam without a listening block treats that block as passed; the flag also feeds
            // the Listening detail rows.
            bool listeningPassed = !payload.IncludeListeningBlock || RCFullResultDisplay.BlockPassed(listening);
            bool emergPassed = RCFullResultDisplay.BlockPassed(emergency);

            TestTitleText = "Rear Cockpit Simulator - FULL";

            // Reuse ThreeSections row markup (3 columns) with RC Full content (ThreeSections row hidden).
            MainPerformanceRowVisibility = Visibility.Collapsed;
            // The three-section rows and their details are hidden because the RC Full rows take
            // their place. The main-row texts are left as they are, since that row is collapsed.
            ThreeSectionsSectionScoresVisibility = Visibility.Collapsed;
            ThreeSectionsSummaryVisibility = Visibility.Collapsed;
            ResetExpandedThreeSectionsDetailRows();

            RcFullThrottleScoreText = $"THROTTLE\n{throttlePct}%";
            RcFullThrottleScoreColorHex = throttlePassed ? "#3FD000" : "#C91600";

            RcFullJoystickScoreText = $"JOYSTICK\n{joystickPct}%";
            RcFullJoystickScoreColorHex = joystickPassed ? "#3FD000" : "#C91600";

            RcFullComboScoreText = $"COMBO\n{blockComboPct}%";
            RcFullComboScoreColorHex = comboPassed ? "#3FD000" : "#C91600";

            RcFullListeningScoreText = $"COMBO + LISTENING\n{listeningPct}%";
            RcFullListeningScoreColorHex = listeningPassed ? "#3FD000" : "#C91600";

            // RC Full XAML does not display the tracking / listening accuracy fields.
            RcFullTrackingScoreText = string.Empty;
            RcFullListeningAccuracyText = string.Empty;
            RcFullListeningAccuracyVisibility = Visibility.Collapsed;

            RcFullEmergenciesScoreText = $"EMERGENCIES\n{emergPct}%";
            RcFullEmergenciesScoreColorHex = emergPassed ? "#3FD000" : "#C91600";

            RcFullPrimarySectionScoresVisibility = Visibility.Visible;

            // Second row: Listening + Emergencies, or Emergencies only.
            if (payload.IncludeListeningBlock)
            {
                RcFullLowerDualRowVisibility = Visibility.Visible;
                RcFullLowerEmergenciesOnlyVisibility = Visibility.Collapsed;
            }
            else
            {
                RcFullLowerDualRowVisibility = Visibility.Collapsed;
                RcFullLowerEmergenciesOnlyVisibility = Visibility.Visible;
            }

            // Footer strip: not used for RC Full layout (section scores + third detail stack).
            TargetBiasVisibility = Visibility.Collapsed;
            EmergencyCardsVisibility = Visibility.Collapsed;

            // A Listening block left expanded from an earlier exam would have no visible card to
            // belong to when the new payload has no listening block, so it is closed here before
            // the detail rows are built.
            if (_expandedRcFullSection == RcFullUserProgressSection.Listening && !payload.IncludeListeningBlock)
            {
                _expandedRcFullSection = null;
            }

            // Passes the clamped scores and pass flags, so the expanded rows match the cards above
            // them exactly.
            UpdateExpandedRcFullDetailRows(payload, throttlePct, joystickPct, blockComboPct,
                listeningPct, emergPct, throttlePassed, joystickPassed, comboPassed, listeningPassed, emergPassed);
        }
        #endregion
        
        /// <summary>
        /// Only Joystick and Combo get their own names; Throttle and every other mode read
        /// "Throttle".
        /// </summary>
        private static string GetModeDisplayLabel(Models.RCTrainingMode mode) => mode switch
        {
            Models.RCTrainingMode.Joystick => "Joystick",
            Models.RCTrainingMode.Combo => "Combo",
            _ => "Throttle"
        };

        /// <summary>
        /// Three-section layout: throttle, joystick and combo scores with pass colours, an overall
        /// verdict, total time and the optional details of one block. Pass thresholds come from the
        /// shared RCSettings instance whenever the data has no stored result for a block.
        /// </summary>
        private void SetThreeSectionsData()
        {
            var settings = RCSettings.Instance;
            // Missing block scores count as 0. The combo score is TotalScore rounded and then
            // clamped: 87.5 gives 88, and 104 gives 100.
            var throttleScore = RCTestData!.ThreeSectionsThrottleScore ?? 0;
            var joystickScore = RCTestData.ThreeSectionsJoystickScore ?? 0;
            var comboScore = ClampScorePercentage((int)Math.Round(RCTestData.TotalScore));

            throttleScore = ClampScorePercentage(throttleScore);
            joystickScore = ClampScorePercentage(joystickScore);

            // If the data stored a throttle score, its stored pass flag is used. Only a missing
            // score falls back to comparing 0 with the configured minimum, which passes only if
            // that minimum is 0 or less; joystick follows the same rule.
            bool throttlePassed = RCTestData.ThreeSectionsThrottleScore.HasValue
                ? RCTestData.ThreeSectionsThrottlePassed
                : throttleScore >= settings.MinPassingScoreThrottle;
            bool joystickPassed = RCTestData.ThreeSectionsJoystickScore.HasValue
                ? RCTestData.ThreeSectionsJoystickPassed
                : joystickScore >= settings.MinPassingScoreJoystick;
            // Combo has no stored pass flag here and always uses the settings threshold.
            bool comboPassed = comboScore >= settings.MinPassingScoreCombo;
            bool overallPassed = throttlePassed && joystickPassed && comboPassed;

            TestTitleText = "Rear Cockpit Simulator - 3 SECTIONS";

            // Top: hidden
            MainPerformanceRowVisibility = Visibility.Collapsed;

            // Middle row: section scores
            ThreeSectionsThrottleScoreText = $"THROTTLE\n{throttleScore}%";
            ThreeSectionsThrottleScoreColorHex = throttlePassed ? "#3FD000" : "#C91600";
            ThreeSectionsJoystickScoreText = $"JOYSTICK\n{joystickScore}%";
            ThreeSectionsJoystickScoreColorHex = joystickPassed ? "#3FD000" : "#C91600";
            ThreeSectionsComboScoreText = $"COMBO\n{comboScore}%";
            ThreeSectionsComboScoreColorHex = comboPassed ? "#3FD000" : "#C91600";

            ThreeSectionsSectionScoresVisibility = Visibility.Visible;
            ResetRcFullDetailRows();

            // Bottom: summary
            ThreeSectionsOverallText = $"Overall\n{(overallPassed ? "PASSED" : "FAILED")}";
            ThreeSectionsOverallColorHex = overallPassed ? "#3FD000" : "#C91600";
            // SessionDuration is rounded to whole seconds: 125.4 becomes 125 and shows as "02:05".
            ThreeSectionsTotalTimeText = $"Total Time\n{FormatTimeMMSS((int)Math.Round(RCTestData.SessionDuration))}";
            ThreeSectionsSummaryVisibility = Visibility.Visible;

            // Any stored value other than the three block modes is dropped, so the detail builder
            // only ever receives Throttle, Joystick or Combo.
            if (_expandedThreeSectionsSection != Models.RCTrainingMode.Throttle
                && _expandedThreeSectionsSection != Models.RCTrainingMode.Joystick
                && _expandedThreeSectionsSection != Models.RCTrainingMode.Combo)
            {
                _expandedThreeSectionsSection = null;
            }

            TargetBiasVisibility = Visibility.Collapsed;
            TargetBiasColorHex = "#3FD000";
            AzimuthPercentageText = "";
            MainPercentageText = "";

            EmergencyCardsVisibility = Visibility.Collapsed;
            EmergencyTimeText = "";
            EmergencyTimeColorHex = "#C91600";
            EmergencyResponseText = "";
            EmergencyResponseColorHex = "#C91600";

            // Runs last so the detail rows use the same clamped scores and pass flags as the cards
            // above.
            UpdateExpandedThreeSectionsDetailRows(
                throttleScore,
                joystickScore,
                comboScore,
                throttlePassed,
                joystickPassed,
                comboPassed);
        }
        
        /// <summary>
        /// State for a card with no data: a zeroed throttle-style Locked On card, with everything
        /// else hidden. Only the three-section expansion field is set to null here;
        /// _expandedRcFullSection keeps its value.
        /// </summary>
        private void SetDefaultValues()
        {
            ControllerVisibility = Visibility.Collapsed;
            ControllerText = "";
            TestTitleText = "RC Single-TGT Test";

            MainPerformanceRowVisibility = Visibility.Visible;
            LockedOnText = "Locked On\n0% of\n(Throttle)";
            LockedOnColorHex = "#C91600";
            ElapsedTimeText = "00:00";
            
            TargetBiasVisibility = Visibility.Collapsed;
            TargetBiasColorHex = "#3FD000";
            AzimuthPercentageText = "";
            MainPercentageText = "";
            
            EmergencyCardsVisibility = Visibility.Collapsed;
            EmergencyTimeText = "";
            EmergencyTimeColorHex = "#C91600";
            EmergencyResponseText = "";
            EmergencyResponseColorHex = "#C91600";

            ThreeSectionsSectionScoresVisibility = Visibility.Collapsed;
            ThreeSectionsThrottleScoreText = "THROTTLE\n0%";
            ThreeSectionsThrottleScoreColorHex = "#C91600";
            ThreeSectionsJoystickScoreText = "JOYSTICK\n0%";
            ThreeSectionsJoystickScoreColorHex = "#C91600";
            ThreeSectionsComboScoreText = "COMBO\n0%";
            ThreeSectionsComboScoreColorHex = "#C91600";
            ThreeSectionsSummaryVisibility = Visibility.Collapsed;
            ThreeSectionsOverallText = "Overall\nFAILED";
            ThreeSectionsOverallColorHex = "#C91600";
            ThreeSectionsTotalTimeText = "Total Time\n00:00";
            _expandedThreeSectionsSection = null;
            ResetExpandedThreeSectionsDetailRows();
            ResetRcFullDetailRows();
        }
        
        /// <summary>
        /// Runs after the layout setter for all non-null data. The sectioned modes always hide the
        /// main DLT card; three-section data shows DLT only inside its expanded detail rows.
        /// </summary>
        private void SetDLTScoreData()
        {
            if (RCTestData!.TrainingMode == Models.RCTrainingMode.ThreeSections ||
                RCTestData!.TrainingMode == Models.RCTrainingMode.RcFullExam)
            {
                DLTScoreVisibility = Visibility.Collapsed;
                DLTScoreText = "";
                DLTScoreColorHex = "#3FD000";
            }
            else if (RCTestData.IsDLTDataAvailable)
            {
                DLTScoreVisibility = Visibility.Visible;
                DLTScoreText = $"DLT\nScore:\n{RCTestData.FormattedDLTScore}";
                // The colour comes straight from the data object rather than from the 70% rule
                // used for Locked On.
                DLTScoreColorHex = RCTestData.DLTScoreColorHex;
            }
            else
            {
                DLTScoreVisibility = Visibility.Collapsed;
                DLTScoreText = "";
                DLTScoreColorHex = "#3FD000";
            }
        }

        /// <summary>
        /// The threshold applies to a 0 to 100 value, so callers multiply fractional scores by 100
        /// before passing them in.
        /// </summary>
        private string CalculatePerformanceColor(double scorePercentage)
        {
            // Colors: Red #C91600 (< 70%), Green #3FD000 (>= 70%)
            return scorePercentage >= 70 ? "#3FD000" : "#C91600";
        }

        /// <summary>
        /// Every current caller runs only after UpdateComputedProperties has already returned on
        /// null data, so the null branch is a guard for other callers.
        /// </summary>
        private string GetStandardCardTitle()
        {
            if (RCTestData == null)
            {
                return "RC Single-TGT Test";
            }

            return RCTestData.IsSingleTGT ? "RC Single-TGT Test" : "RC Multi-TGT Test";
        }

        /// <summary>
        /// Returns every three-section detail property to its collapsed state. Each layout that
        /// does not show these rows calls it, so a later switch back to three-section data starts
        /// clean.
        /// </summary>
        private void ResetExpandedThreeSectionsDetailRows()
        {
            ThreeSectionsThrottleChevronText = "⌄";
            ThreeSectionsJoystickChevronText = "⌄";
            ThreeSectionsComboChevronText = "⌄";
            ThreeSectionsExpandedDetailsVisibility = Visibility.Collapsed;
            ThreeSectionsExpandedDetailsTitleText = "";
            ThreeSectionsExpandedLockedOnText = "";
            ThreeSectionsExpandedLockedOnColorHex = "#C91600";
            ThreeSectionsExpandedElapsedTimeText = "00:00";
            ThreeSectionsExpandedTargetBiasVisibility = Visibility.Collapsed;
            ThreeSectionsExpandedTargetBiasColorHex = "#3FD000";
            ThreeSectionsExpandedAzimuthPercentageText = "";
            ThreeSectionsExpandedMainPercentageText = "";
            ThreeSectionsExpandedDLTScoreVisibility = Visibility.Collapsed;
            ThreeSectionsExpandedDLTScoreText = "";
            ThreeSectionsExpandedDLTScoreColorHex = "#3FD000";
            ThreeSectionsExpandedEmergencyCardsVisibility = Visibility.Collapsed;
            ThreeSectionsExpandedEmergencyPresentedText = "";
            ThreeSectionsExpandedEmergencyPresentedColorHex = "#3FD000";
            ThreeSectionsExpandedEmergencyTimeText = "";
            ThreeSectionsExpandedEmergencyTimeColorHex = "#C91600";
            ThreeSectionsExpandedEmergencyResponseText = "";
            ThreeSectionsExpandedEmergencyResponseColorHex = "#C91600";
        }

        /// <summary>
        /// Builds the detail rows for the one expanded three-section block. The chevrons are set
        /// first for all three buttons. A null expansion then clears the detail panel and stops.
        /// Otherwise the block's label, score and pass flag are picked, with Throttle as the
        /// starting choice that the switch overrides.
        /// </summary>
        private void UpdateExpandedThreeSectionsDetailRows(
            int throttleScore,
            int joystickScore,
            int comboScore,
            bool throttlePassed,
            bool joystickPassed,
            bool comboPassed)
        {
            ThreeSectionsThrottleChevronText =
                _expandedThreeSectionsSection == Models.RCTrainingMode.Throttle ? "⌃" : "⌄";
            ThreeSectionsJoystickChevronText =
                _expandedThreeSectionsSection == Models.RCTrainingMode.Joystick ? "⌃" : "⌄";
            ThreeSectionsComboChevronText =
                _expandedThreeSectionsSection == Models.RCTrainingMode.Combo ? "⌃" : "⌄";

            // Nothing is expanded: the panel and its inner cards are collapsed. Texts not cleared
            // here stay out of view because their cards are collapsed.
            if (_expandedThreeSectionsSection == null)
            {
                ThreeSectionsExpandedDetailsVisibility = Visibility.Collapsed;
                ThreeSectionsExpandedDetailsTitleText = "";
                ThreeSectionsExpandedLockedOnText = "";
                ThreeSectionsExpandedLockedOnColorHex = "#C91600";
                ThreeSectionsExpandedElapsedTimeText = "00:00";
                ThreeSectionsExpandedTargetBiasVisibility = Visibility.Collapsed;
                ThreeSectionsExpandedDLTScoreVisibility = Visibility.Collapsed;
                ThreeSectionsExpandedEmergencyCardsVisibility = Visibility.Collapsed;
                ThreeSectionsExpandedEmergencyPresentedText = "";
                ThreeSectionsExpandedEmergencyPresentedColorHex = "#3FD000";
                return;
            }

            var expandedSection = _expandedThreeSectionsSection.Value;
            string sectionLabel = "THROTTLE";
            string sectionModeLabel = "Throttle";
            var score = throttleScore;
            var passed = throttlePassed;

            switch (expandedSection)
            {
                case Models.RCTrainingMode.Joystick:
                    sectionLabel = "JOYSTICK";
                    sectionModeLabel = "Joystick";
                    score = joystickScore;
                    passed = joystickPassed;
                    break;
                case Models.RCTrainingMode.Combo:
                    sectionLabel = "COMBO";
                    sectionModeLabel = "Combo";
                    score = comboScore;
                    passed = comboPassed;
                    break;
            }

            string sectionColorHex = passed ? "#3FD000" : "#C91600";
            ThreeSectionsExpandedDetailsVisibility = Visibility.Visible;
            ThreeSectionsExpandedDetailsTitleText = $"{sectionLabel} Details";
            ThreeSectionsExpandedLockedOnText = $"Locked On\n{score}% of\n({sectionModeLabel})";
            ThreeSectionsExpandedLockedOnColorHex = sectionColorHex;
            // Throttle and joystick use their stored time used; combo's time is estimated from the
            // session total.
            ThreeSectionsExpandedElapsedTimeText = FormatTimeMMSS(GetThreeSectionsSectionTimeUsed(expandedSection));

            // Only the combo block shows target bias. Its percents are rounded and clamped here,
            // unlike the truncation in the combo layouts, so 0.856 gives 86 rather than 85.
            if (expandedSection == Models.RCTrainingMode.Combo)
            {
                var azimuthPercentage = ClampScorePercentage((int)Math.Round(RCTestData!.HeadingControlAccuracy * 100));
                var mainPercentage = ClampScorePercentage((int)Math.Round(RCTestData.AltitudeControlAccuracy * 100));
                var biasPercentage = Math.Abs(azimuthPercentage - mainPercentage);
                // Both percents at 0 is treated as no bias data, and the card is hidden rather
                // than showing 0% against 0%.
                if (azimuthPercentage > 0 || mainPercentage > 0)
                {
                    ThreeSectionsExpandedTargetBiasVisibility = Visibility.Visible;
                    ThreeSectionsExpandedTargetBiasColorHex = biasPercentage <= 20 ? "#3FD000" : "#C91600";
                    ThreeSectionsExpandedAzimuthPercentageText = $"{azimuthPercentage}%";
                    ThreeSectionsExpandedMainPercentageText = $"{mainPercentage}%";
                }
                else
                {
                    ThreeSectionsExpandedTargetBiasVisibility = Visibility.Collapsed;
                    ThreeSectionsExpandedTargetBiasColorHex = "#3FD000";
                    ThreeSectionsExpandedAzimuthPercentageText = "";
                    ThreeSectionsExpandedMainPercentageText = "";
                }
            }
            else
            {
                ThreeSectionsExpandedTargetBiasVisibility = Visibility.Collapsed;
                ThreeSectionsExpandedTargetBiasColorHex = "#3FD000";
                ThreeSectionsExpandedAzimuthPercentageText = "";
                ThreeSectionsExpandedMainPercentageText = "";
            }

            // The same session-wide DLT values are shown whichever block is expanded.
            if (RCTestData!.IsDLTDataAvailable)
            {
                ThreeSectionsExpandedDLTScoreVisibility = Visibility.Visible;
                ThreeSectionsExpandedDLTScoreText = $"DLT\nScore:\n{RCTestData.FormattedDLTScore}";
                ThreeSectionsExpandedDLTScoreColorHex = RCTestData.DLTScoreColorHex;
            }
            else
            {
                ThreeSectionsExpandedDLTScoreVisibility = Visibility.Collapsed;
                ThreeSectionsExpandedDLTScoreText = "";
                ThreeSectionsExpandedDLTScoreColorHex = "#3FD000";
            }

            // Emergency details come from per-block fields for throttle and joystick and from
            // session-wide fields for combo.
            var emergencyDisplayData = GetThreeSectionsEmergencyDisplayData(expandedSection);
            if (emergencyDisplayData.HasEmergencyData)
            {
                ThreeSectionsExpandedEmergencyCardsVisibility = Visibility.Visible;
                ThreeSectionsExpandedEmergencyPresentedText = $"Emergency\nPresented:\n{emergencyDisplayData.EmergencyPresented}";
                ThreeSectionsExpandedEmergencyPresentedColorHex = "#3FD000";
                ThreeSectionsExpandedEmergencyTimeText =
                    $"Emergency\nResponse Time:\n{(int)emergencyDisplayData.ReactionTimeSeconds} sec(s)";
                // Same 5-second rule as the main emergency cards: 5.0 stays green and 5.1 turns
                // red, while both display "5".
                ThreeSectionsExpandedEmergencyTimeColorHex = emergencyDisplayData.ReactionTimeSeconds > 5 ? "#C91600" : "#3FD000";
                ThreeSectionsExpandedEmergencyResponseText =
                    $"Emergency\nResponse:\n{(emergencyDisplayData.WasResponseCorrect ? "Correct" : "Incorrect")}";
                ThreeSectionsExpandedEmergencyResponseColorHex =
                    emergencyDisplayData.WasResponseCorrect ? "#3FD000" : "#C91600";
            }
            else
            {
                ThreeSectionsExpandedEmergencyCardsVisibility = Visibility.Collapsed;
                ThreeSectionsExpandedEmergencyPresentedText = "";
                ThreeSectionsExpandedEmergencyPresentedColorHex = "#3FD000";
                ThreeSectionsExpandedEmergencyTimeText = "";
                ThreeSectionsExpandedEmergencyTimeColorHex = "#C91600";
                ThreeSectionsExpandedEmergencyResponseText = "";
                ThreeSectionsExpandedEmergencyResponseColorHex = "#C91600";
            }
        }

        /// <summary>
        /// Maps a block to its emergency values. The nullable per-block flags are compared with ==
        /// true, so null counts as no data; then the time is 0, the response is incorrect and the
        /// label is "None". The default arm, reached by Combo, uses the session-wide fields,
        /// falling back to the average reaction time and to "at least one correct control command".
        /// </summary>
        private ThreeSectionsEmergencyDisplayData GetThreeSectionsEmergencyDisplayData(
            Models.RCTrainingMode mode)
        {
            if (RCTestData == null)
            {
                return ThreeSectionsEmergencyDisplayData.Empty;
            }

            return mode switch
            {
                Models.RCTrainingMode.Throttle => new ThreeSectionsEmergencyDisplayData
                {
                    HasEmergencyData = RCTestData.ThreeSectionsThrottleIsEmergencyDataAvailable == true,
                    ReactionTimeSeconds = RCTestData.ThreeSectionsThrottleIsEmergencyDataAvailable == true
                        ? (RCTestData.ThreeSectionsThrottleEmergencyReactionTime ?? 0)
                        : 0,
                    WasResponseCorrect = RCTestData.ThreeSectionsThrottleIsEmergencyDataAvailable == true
                        && RCTestData.ThreeSectionsThrottleWasEmergencyResponseCorrect == true,
                    EmergencyPresented = RCTestData.ThreeSectionsThrottleIsEmergencyDataAvailable == true
                        ? NormalizeEmergencyPresented(RCTestData.ThreeSectionsThrottleEmergencyPresented)
                        : "None"
                },
                Models.RCTrainingMode.Joystick => new ThreeSectionsEmergencyDisplayData
                {
                    HasEmergencyData = RCTestData.ThreeSectionsJoystickIsEmergencyDataAvailable == true,
                    ReactionTimeSeconds = RCTestData.ThreeSectionsJoystickIsEmergencyDataAvailable == true
                        ? (RCTestData.ThreeSectionsJoystickEmergencyReactionTime ?? 0)
                        : 0,
                    WasResponseCorrect = RCTestData.ThreeSectionsJoystickIsEmergencyDataAvailable == true
                        && RCTestData.ThreeSectionsJoystickWasEmergencyResponseCorrect == true,
                    EmergencyPresented = RCTestData.ThreeSectionsJoystickIsEmergencyDataAvailable == true
                        ? NormalizeEmergencyPresented(RCTestData.ThreeSectionsJoystickEmergencyPresented)
                        : "None"
                },
                _ => new ThreeSectionsEmergencyDisplayData
                {
                    HasEmergencyData = RCTestData.IsEmergencyDataAvailable,
                    ReactionTimeSeconds = RCTestData.IsEmergencyDataAvailable
                        ? (RCTestData.EmergencyReactionTime ?? RCTestData.AverageReactionTime)
                        : 0,
                    WasResponseCorrect = RCTestData.IsEmergencyDataAvailable
                        && (RCTestData.WasEmergencyResponseCorrect ?? RCTestData.CorrectControlCommands > 0),
                    EmergencyPresented = RCTestData.IsEmergencyDataAvailable
                        ? NormalizeEmergencyPresented(RCTestData.EmergencyPresented)
                        : "None"
                }
            };
        }

        /// <summary>
        /// Null or whitespace-only names become "None"; other names lose surrounding spaces, so "
        /// Engine " shows as "Engine".
        /// </summary>
        private static string NormalizeEmergencyPresented(string emergencyPresented)
        {
            return string.IsNullOrWhiteSpace(emergencyPresented)
                ? "None"
                : emergencyPresented.Trim();
        }

        /// <summary>
        /// Seconds used by one block, never negative; a missing per-block time counts as 0. The
        /// default arm, for modes other than the three blocks, returns the rounded session length.
        /// </summary>
        private int GetThreeSectionsSectionTimeUsed(Models.RCTrainingMode mode)
        {
            if (RCTestData == null)
            {
                return 0;
            }

            return mode switch
            {
                Models.RCTrainingMode.Throttle => Math.Max(0, RCTestData.ThreeSectionsThrottleTimeUsed ?? 0),
                Models.RCTrainingMode.Joystick => Math.Max(0, RCTestData.ThreeSectionsJoystickTimeUsed ?? 0),
                Models.RCTrainingMode.Combo => GetEstimatedThreeSectionsComboTimeUsed(),
                _ => Math.Max(0, (int)Math.Round(RCTestData.SessionDuration))
            };
        }

        /// <summary>
        /// Combo time is not stored, so it is the session total minus the other two blocks: 300 s
        /// total with 90 s throttle and 100 s joystick gives 110. With no block times, or no
        /// session total, the whole total is returned. Block times that add up to more than the
        /// total give 0, not a negative value.
        /// </summary>
        private int GetEstimatedThreeSectionsComboTimeUsed()
        {
            var totalSessionSeconds = Math.Max(0, (int)Math.Round(RCTestData!.SessionDuration));
            var throttleSeconds = Math.Max(0, RCTestData.ThreeSectionsThrottleTimeUsed ?? 0);
            var joystickSeconds = Math.Max(0, RCTestData.ThreeSectionsJoystickTimeUsed ?? 0);

            if (totalSessionSeconds > 0 && (throttleSeconds > 0 || joystickSeconds > 0))
            {
                return Math.Max(0, totalSessionSeconds - throttleSeconds - joystickSeconds);
            }

            return totalSessionSeconds;
        }

        /// <summary>
        /// Minutes are not wrapped into hours, so 3700 s shows as "61:40". Negative input shows as
        /// "00:00".
        /// </summary>
        private static string FormatTimeMMSS(int seconds)
        {
            var time = TimeSpan.FromSeconds(Math.Max(0, seconds));
            return $"{(int)time.TotalMinutes:D2}:{time.Seconds:D2}";
        }
        
        
        /// <summary>
        /// The three handlers belong to the three-section score buttons; each toggles its own
        /// block.
        /// </summary>
        private void ThreeSectionsThrottleButton_Click(object sender, RoutedEventArgs e)
        {
            ToggleExpandedThreeSections(Models.RCTrainingMode.Throttle);
        }

        private void ThreeSectionsJoystickButton_Click(object sender, RoutedEventArgs e)
        {
            ToggleExpandedThreeSections(Models.RCTrainingMode.Joystick);
        }

        private void ThreeSectionsComboButton_Click(object sender, RoutedEventArgs e)
        {
            ToggleExpandedThreeSections(Models.RCTrainingMode.Combo);
        }

        /// <summary>
        /// Ignored unless the current data is in three-section mode. Clicking the open block closes
        /// it and clicking another block switches to it. The full recompute then rebuilds the
        /// chevrons and detail rows.
        /// </summary>
        private void ToggleExpandedThreeSections(Models.RCTrainingMode mode)
        {
            if (RCTestData == null || RCTestData.TrainingMode != Models.RCTrainingMode.ThreeSections)
            {
                return;
            }

            // Toggling the same block twice closes it: Throttle, then Throttle again, gives null.
            _expandedThreeSectionsSection =
                _expandedThreeSectionsSection == mode ? null : mode;

            UpdateComputedProperties();
        }

        #region Emergency Session Cards (RC Full)

        /// <summary>
        /// Limits a percent to 0 to 100: 120 becomes 100 and -3 becomes 0.
        /// </summary>
        private static int ClampScorePercentage(int value)
        {
            return Math.Max(0, Math.Min(100, value));
        }

        /// <summary>
        /// Collapses every RC Full row and resets the chevrons and main detail fields; the other
        /// layouts call it. Session card texts and colours stay as they are, since their
        /// visibilities hide them.
        /// </summary>
        private void ResetRcFullDetailRows()
        {
            RcFullPrimarySectionScoresVisibility = Visibility.Collapsed;
            RcFullLowerDualRowVisibility = Visibility.Collapsed;
            RcFullLowerEmergenciesOnlyVisibility = Visibility.Collapsed;
            RcFullThrottleChevronText = "⌄";
            RcFullJoystickChevronText = "⌄";
            RcFullComboChevronText = "⌄";
            RcFullListeningChevronText = "⌄";
            RcFullEmergenciesChevronText = "⌄";
            RcFullExpandedDetailsVisibility = Visibility.Collapsed;
            RcFullExpandedDetailsTitleText = string.Empty;
            RcFullExpandedLockedOnText = string.Empty;
            RcFullExpandedLockedOnColorHex = "#C91600";
            RcFullExpandedElapsedTimeText = "00:00";
            RcFullExpandedTargetBiasVisibility = Visibility.Collapsed;
            RcFullExpandedDLTScoreVisibility = Visibility.Collapsed;
            RcFullExpandedEmergencySessionCardsVisibility = Visibility.Collapsed;
            RcFullExpandedEmergencySession1Visibility = Visibility.Collapsed;
            RcFullExpandedEmergencySession2Visibility = Visibility.Collapsed;
            RcFullExpandedEmergencySession3Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Builds the detail rows for the expanded RC Full block. Chevrons are set first, and with
        /// nothing expanded only the detail panel is hidden. Otherwise the switch picks the label,
        /// score, pass flag, section object and time used, starting from Throttle. Section comes
        /// from the raw payload, so it can be null even though SetRcFullExamData scored with empty
        /// substitutes.
        /// </summary>
        private void UpdateExpandedRcFullDetailRows(
            RCFullModeData payload,
            int throttleScore,
            int joystickScore,
            int comboScore,
            int listeningScore,
            int emergenciesScore,
            bool throttlePassed,
            bool joystickPassed,
            bool comboPassed,
            bool listeningPassed,
            bool emergenciesPassed)
        {
            RcFullThrottleChevronText =
                _expandedRcFullSection == RcFullUserProgressSection.Throttle ? "⌃" : "⌄";
            RcFullJoystickChevronText =
                _expandedRcFullSection == RcFullUserProgressSection.Joystick ? "⌃" : "⌄";
            RcFullComboChevronText =
                _expandedRcFullSection == RcFullUserProgressSection.Combo ? "⌃" : "⌄";
            RcFullListeningChevronText =
                _expandedRcFullSection == RcFullUserProgressSection.Listening ? "⌃" : "⌄";
            RcFullEmergenciesChevronText =
                _expandedRcFullSection == RcFullUserProgressSection.Emergencies ? "⌃" : "⌄";

            if (_expandedRcFullSection == null)
            {
                RcFullExpandedDetailsVisibility = Visibility.Collapsed;
                return;
            }

            var expandedSection = _expandedRcFullSection.Value;
            string sectionLabel = "THROTTLE";
            string sectionModeLabel = "Throttle";
            var score = throttleScore;
            var passed = throttlePassed;
            var section = payload.ThrottleSection;
            // A missing section counts as 0 seconds and shows as "00:00".
            var timeUsed = payload.ThrottleSection?.TimeUsed ?? 0;

            switch (expandedSection)
            {
                case RcFullUserProgressSection.Joystick:
                    sectionLabel = "JOYSTICK";
                    sectionModeLabel = "Joystick";
                    score = joystickScore;
                    passed = joystickPassed;
                    section = payload.JoystickSection;
                    timeUsed = payload.JoystickSection?.TimeUsed ?? 0;
                    break;
                case RcFullUserProgressSection.Combo:
                    sectionLabel = "COMBO";
                    sectionModeLabel = "Combo";
                    score = comboScore;
                    passed = comboPassed;
                    section = payload.ComboSection;
                    timeUsed = payload.ComboSection?.TimeUsed ?? 0;
                    break;
                case RcFullUserProgressSection.Listening:
                    sectionLabel = "LISTENING";
                    sectionModeLabel = "Listening";
                    score = listeningScore;
                    passed = listeningPassed;
                    section = payload.ListeningSection;
                    timeUsed = payload.ListeningSection?.TimeUsed ?? 0;
                    break;
                case RcFullUserProgressSection.Emergencies:
                    sectionLabel = "EMERGENCIES";
                    // The Emergencies block shows "(Combo)" in its Locked On text.
                    sectionModeLabel = "Combo";
                    score = emergenciesScore;
                    passed = emergenciesPassed;
                    section = payload.EmergencySection;
                    timeUsed = payload.EmergencySection?.TimeUsed ?? 0;
                    break;
            }

            string sectionColorHex = passed ? "#3FD000" : "#C91600";
            RcFullExpandedDetailsVisibility = Visibility.Visible;
            RcFullExpandedDetailsTitleText = $"{sectionLabel} Details";
            RcFullExpandedLockedOnText = $"Locked On\n{score}% of\n({sectionModeLabel})";
            RcFullExpandedLockedOnColorHex = sectionColorHex;
            RcFullExpandedElapsedTimeText = FormatTimeMMSS(timeUsed);

            // Target bias is shown only for the combo, listening and emergencies blocks, and only
            // when the section carries both bias values. The values are clamped like scores and
            // use the same 20-point green limit.
            if ((expandedSection == RcFullUserProgressSection.Combo
                || expandedSection == RcFullUserProgressSection.Listening
                || expandedSection == RcFullUserProgressSection.Emergencies)
                && section != null && section.TargetBiasAzimuth.HasValue && section.TargetBiasMain.HasValue)
            {
                var azimuthPercentage = ClampScorePercentage(section.TargetBiasAzimuth.Value);
                var mainPercentage = ClampScorePercentage(section.TargetBiasMain.Value);
                var biasPercentage = Math.Abs(azimuthPercentage - mainPercentage);
                RcFullExpandedTargetBiasVisibility = Visibility.Visible;
                RcFullExpandedTargetBiasColorHex = biasPercentage <= 20 ? "#3FD000" : "#C91600";
                RcFullExpandedAzimuthPercentageText = $"{azimuthPercentage}%";
                RcFullExpandedMainPercentageText = $"{mainPercentage}%";
            }
            else
            {
                RcFullExpandedTargetBiasVisibility = Visibility.Collapsed;
            }

            // The DLT slot is reused for the listening score when Listening is expanded and
            // BlockFour reports a listening result; its colour follows BlockFour's own pass flag.
            var blockFour = RCFullResultDisplay.BlockFour(payload);
            if (expandedSection == RcFullUserProgressSection.Listening && blockFour.HasListening)
            {
                RcFullExpandedDLTScoreVisibility = Visibility.Visible;
                RcFullExpandedDLTScoreText = $"DLT\nScore:\n{blockFour.ListeningScore}%";
                RcFullExpandedDLTScoreColorHex = blockFour.ListeningPassed ? "#3FD000" : "#C91600";
            }
            else
            {
                RcFullExpandedDLTScoreVisibility = Visibility.Collapsed;
                RcFullExpandedDLTScoreText = string.Empty;
                RcFullExpandedDLTScoreColorHex = "#3FD000";
            }

            // Session cards belong to the Emergencies block only; every other block hides the
            // group and all three cards.
            if (expandedSection == RcFullUserProgressSection.Emergencies)
            {
                PopulateRcFullEmergencySessionCards(section?.EmergencySessions);
            }
            else
            {
                RcFullExpandedEmergencySessionCardsVisibility = Visibility.Collapsed;
                RcFullExpandedEmergencySession1Visibility = Visibility.Collapsed;
                RcFullExpandedEmergencySession2Visibility = Visibility.Collapsed;
                RcFullExpandedEmergencySession3Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Hides all session cards first, so a list shorter than the previous one leaves no old
        /// card showing. A missing or empty list keeps the whole group hidden. Otherwise the group
        /// is shown and cards 1 to 3 are filled from entries 0 to 2; with two sessions, card 3
        /// stays collapsed.
        /// </summary>
        private void PopulateRcFullEmergencySessionCards(
            IReadOnlyList<RCFullModeEmergencySessionResult>? sessions)
        {
            RcFullExpandedEmergencySessionCardsVisibility = Visibility.Collapsed;
            RcFullExpandedEmergencySession1Visibility = Visibility.Collapsed;
            RcFullExpandedEmergencySession2Visibility = Visibility.Collapsed;
            RcFullExpandedEmergencySession3Visibility = Visibility.Collapsed;

            if (sessions == null || sessions.Count == 0)
            {
                return;
            }

            RcFullExpandedEmergencySessionCardsVisibility = Visibility.Visible;
            if (TryBuildRcFullEmergencySessionCard(sessions, 0, out var session0Text, out var session0Color))
            {
                RcFullExpandedEmergencySession1Text = session0Text;
                RcFullExpandedEmergencySession1ColorHex = session0Color;
                RcFullExpandedEmergencySession1Visibility = Visibility.Visible;
            }

            if (TryBuildRcFullEmergencySessionCard(sessions, 1, out var session1Text, out var session1Color))
            {
                RcFullExpandedEmergencySession2Text = session1Text;
                RcFullExpandedEmergencySession2ColorHex = session1Color;
                RcFullExpandedEmergencySession2Visibility = Visibility.Visible;
            }

            if (TryBuildRcFullEmergencySessionCard(sessions, 2, out var session2Text, out var session2Color))
            {
                RcFullExpandedEmergencySession3Text = session2Text;
                RcFullExpandedEmergencySession3ColorHex = session2Color;
                RcFullExpandedEmergencySession3Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Builds one three-line card text: short emergency name, Correct or Incorrect, and the
        /// reaction text from RCFullResultDisplay. An index past the end of the list returns false
        /// with empty text and the red colour.
        /// </summary>
        private static bool TryBuildRcFullEmergencySessionCard(
            IReadOnlyList<RCFullModeEmergencySessionResult> sessions,
            int index,
            out string text,
            out string colorHex)
        {
            text = string.Empty;
            colorHex = "#C91600";
            if (index >= sessions.Count)
            {
                return false;
            }

            var session = sessions[index];
            var emergencyLabel = FormatEmergencyLabel(session.EmergencyPresented);
            var outcome = session.WasCorrect ? "Correct" : "Incorrect";
            var reactionText = RCFullResultDisplay.EmergencyReactionText(session);
            text = $"{emergencyLabel}\n{outcome}\n{reactionText}";
            colorHex = session.WasCorrect ? "#3FD000" : "#C91600";
            return true;
        }

        /// <summary>
        /// Short uppercase label for a session card: "propeller failure" becomes "PROP", "Engine"
        /// becomes "ENGINE", " hydraulic leak " becomes "HYDRAULIC LEAK", and an empty name becomes
        /// "EMERGENCY". The name checks ignore case.
        /// </summary>
        private static string FormatEmergencyLabel(string emergencyPresented)
        {
            if (string.IsNullOrWhiteSpace(emergencyPresented))
            {
                return "EMERGENCY";
            }

            var trimmed = emergencyPresented.Trim();
            if (trimmed.Equals("Propeller", StringComparison.OrdinalIgnoreCase)
                || trimmed.Equals("Propeller Failure", StringComparison.OrdinalIgnoreCase))
            {
                return "PROP";
            }

            if (trimmed.Equals("Engine", StringComparison.OrdinalIgnoreCase)
                || trimmed.Equals("Engine Failure", StringComparison.OrdinalIgnoreCase))
            {
                return "ENGINE";
            }

            return trimmed.ToUpperInvariant();
        }

        #endregion

        #region RC Full chevron handlers

        /// <summary>
        /// Handlers for the five RC Full block buttons; each toggles its own block.
        /// </summary>
        private void RcFullThrottleButton_Click(object sender, RoutedEventArgs e)
        {
            ToggleExpandedRcFull(RcFullUserProgressSection.Throttle);
        }

        private void RcFullJoystickButton_Click(object sender, RoutedEventArgs e)
        {
            ToggleExpandedRcFull(RcFullUserProgressSection.Joystick);
        }

        private void RcFullComboButton_Click(object sender, RoutedEventArgs e)
        {
            ToggleExpandedRcFull(RcFullUserProgressSection.Combo);
        }

        private void RcFullListeningButton_Click(object sender, RoutedEventArgs e)
        {
            ToggleExpandedRcFull(RcFullUserProgressSection.Listening);
        }

        private void RcFullEmergenciesButton_Click(object sender, RoutedEventArgs e)
        {
            ToggleExpandedRcFull(RcFullUserProgressSection.Emergencies);
        }

        /// <summary>
        /// Ignored unless the data is an RC Full exam; uses the same toggle rule as the
        /// three-section buttons. Opening Listening on an exam without a listening block is undone
        /// by the recompute, which closes it again.
        /// </summary>
        private void ToggleExpandedRcFull(RcFullUserProgressSection section)
        {
            if (RCTestData == null || RCTestData.TrainingMode != Models.RCTrainingMode.RcFullExam)
            {
                return;
            }

            _expandedRcFullSection = _expandedRcFullSection == section ? null : section;
            UpdateComputedProperties();
        }

        #endregion

        /// <summary>
        /// Keys for the RC Full expansion state. The three-section state reuses RCTrainingMode
        /// instead, because its three blocks match training modes.
        /// </summary>
        private enum RcFullUserProgressSection
        {
            Throttle,
            Joystick,
            Combo,
            Listening,
            Emergencies
        }

        /// <summary>
        /// Per-block emergency values for the three-section details, set once when created;
        /// EmergencyPresented defaults to "None".
        /// </summary>
        private sealed class ThreeSectionsEmergencyDisplayData
        {
            public bool HasEmergencyData { get; init; }
            public double ReactionTimeSeconds { get; init; }
            public bool WasResponseCorrect { get; init; }
            public string EmergencyPresented { get; init; } = "None";
            /// <summary>
            /// Shared instance returned when the card has no data at all.
            /// </summary>
            public static readonly ThreeSectionsEmergencyDisplayData Empty = new()
            {
                HasEmergencyData = false,
                ReactionTimeSeconds = 0,
                WasResponseCorrect = false,
                EmergencyPresented = "None"
            };
        }
        #endregion
    }
}
