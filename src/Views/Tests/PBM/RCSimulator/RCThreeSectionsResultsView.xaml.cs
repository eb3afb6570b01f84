/*
 * Shows a results screen for a three-section RC run: the constructor first sizes a fixed 1600 by
 * 1000 frame and fills it with decorative line-select buttons, then fills the overview cards and
 * opens the Overall tab. Tab clicks route through SelectTab. For the Throttle, Joystick and Combo
 * tabs it refills one shared section panel from the matching section result. Pass and fail colours
 * come from thresholds read from RCSettings.Instance each time they are needed. The Done button
 * closes the help overlay if it is open, and otherwise invokes the navigate-back callback passed
 * in by the caller.
 */
using System;
using System.Linq;
using Windows.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using QuadeLia.Services;
using QuadeLia.Views.Tests.PBM.UAVSimulator.Services;
using QuadeLia.Views.Tests.PBM.RCSimulator.Models;

namespace QuadeLia.Views.Tests.PBM.RCSimulator
{
    public sealed partial class RCThreeSectionsResultsView : UserControl
    {
        /// <summary>
        /// Never null after construction, so the populate methods only null-check the section
        /// results inside it.
        /// </summary>
        private readonly RCThreeSectionsModeData threeSectionsModeData;
        /// <summary>
        /// May be null; OnDoneButtonClick invokes it with a null-conditional call.
        /// </summary>
        private readonly Action onNavigateBack;
        private readonly SolidColorBrush hudGreenBrush = new(Color.FromArgb(255, 75, 241, 0));
        private readonly SolidColorBrush hudRedBrush = new(Color.FromArgb(255, 201, 22, 0));
        private readonly SolidColorBrush hudOrangeBrush = new(Color.FromArgb(255, 236, 140, 11));
        /// <summary>
        /// Same colour as the unselected brush, but with alpha 51 instead of 0, so only the
        /// selected tab gets a faint tint and the others stay fully transparent.
        /// </summary>
        private readonly SolidColorBrush tabSelectedBackgroundBrush = new(Color.FromArgb(51, 75, 241, 0));
        private readonly SolidColorBrush tabUnselectedBackgroundBrush = new(Color.FromArgb(0, 75, 241, 0));

        /// <summary>
        /// Set only by SelectTab, and read by UpdateTabVisuals to decide which tab border is
        /// highlighted.
        /// </summary>
        private ThreeSectionsResultsTab selectedTab;

        // Fixed MFD dimensions
        private const double FIXED_WIDTH = 1600;
        /// <summary>
        /// Both the button-count arithmetic and the border offsets assume this fixed canvas size
        /// rather than measuring the actual control.
        /// </summary>
        private const double FIXED_HEIGHT = 1000;
        private const double BASE_BUTTON_SIZE = 55;
        private const double BORDER_OFFSET_DISTANCE = 10;
        private const double BUTTON_SPACING = 65;
        private const double TOP_BORDER_HEIGHT = 50;
        private const double LEFT_BORDER_WIDTH = 47;
        private const double RIGHT_BORDER_WIDTH = 47;
        /// <summary>
        /// Equals TOP_BORDER_HEIGHT (50) plus the 100-pixel header action row, so the divider sits
        /// directly under the header row.
        /// </summary>
        private const double HEADER_DIVIDER_TOP = 150;

        public RCThreeSectionsResultsView(RCThreeSectionsModeData threeSectionsModeData, Action navigateBack)
        {
            InitializeComponent();
            PreviewKeyDown += OnResultPreviewKeyDown;
            // A null argument is replaced with an empty data object; every section then shows
            // score 0, time 00:00 and FAILED.
            this.threeSectionsModeData = threeSectionsModeData ?? new RCThreeSectionsModeData();
            onNavigateBack = navigateBack;
            SetupMFDFrameAndLSKButtons();
            // Image sources are applied on Loaded, not here, so they are set once the control is
            // in the visual tree.
            Loaded += (_, _) => PbmEncryptedImageService.ApplyEncryptedSources(this);
            PopulateOverviewResults();
            // Must run after PopulateOverviewResults, because the Overall tab only reveals the
            // overview panel and does not refill it.
            SelectTab(ThreeSectionsResultsTab.Overall);
            StartEntranceAnimation();
        }

        private void SetupMFDFrameAndLSKButtons()
        {
            ResizeBordersForCanvasSize();
            PopulateLSKButtons();
        }

        private void ResizeBordersForCanvasSize()
        {
            TopBorder.Height = TOP_BORDER_HEIGHT;
            // The right margin is one pixel less than the right border width, so the top border
            // slightly overlaps the right border.
            TopBorder.Margin = new Thickness(0, 0, RIGHT_BORDER_WIDTH - 1, 0);
            LeftBorder.Width = LEFT_BORDER_WIDTH;
            RightBorder.Width = RIGHT_BORDER_WIDTH;
            RightBorderInner.Margin = new Thickness(0, TOP_BORDER_HEIGHT - 3, 0, 0);

            const double TOP_BUTTONS_X_OFFSET = -15;
            const double TOP_LEFT_RIGHT_BUTTONS_Y_OFFSET = 60;
            const double LEFT_BORDER_BUTTONS_X_OFFSET = -18;
            const double RIGHT_BORDER_BUTTONS_X_OFFSET = 1563;

            // The top row starts 10 pixels inside the left border, which matches the 10-pixel
            // inset that PopulateLSKButtons subtracts on each side.
            TopLSKButtons.Margin = new Thickness(LEFT_BORDER_WIDTH + 10, TOP_BUTTONS_X_OFFSET, 0, 0);
            LeftLSKButtons.Margin = new Thickness(LEFT_BORDER_BUTTONS_X_OFFSET, TOP_LEFT_RIGHT_BUTTONS_Y_OFFSET, 0, 0);
            RightLSKButtons.Margin = new Thickness(RIGHT_BORDER_BUTTONS_X_OFFSET, TOP_LEFT_RIGHT_BUTTONS_Y_OFFSET, 0, 0);

            const double HEADER_ACTION_ROW_HEIGHT = 100;
            HeaderActionRow.Margin = new Thickness(0, TOP_BORDER_HEIGHT, 0, 0);
            HeaderActionRow.Height = HEADER_ACTION_ROW_HEIGHT;
            HeaderDivider.Margin = new Thickness(LEFT_BORDER_WIDTH, HEADER_DIVIDER_TOP, RIGHT_BORDER_WIDTH, 0);
        }

        private void PopulateLSKButtons()
        {
            TopLSKButtons.Items.Clear();
            LeftLSKButtons.Items.Clear();
            RightLSKButtons.Items.Clear();

            // Width left for the top row after both borders and a 10-pixel inset on each side:
            // 1600 - 47 - 10 - 47 - 10 = 1486.
            double topAvailable = FIXED_WIDTH - LEFT_BORDER_WIDTH - 10 - RIGHT_BORDER_WIDTH - 10;
            double topOcc = BASE_BUTTON_SIZE + BUTTON_SPACING;
            // Adding one spacing lets the last button go without its trailing gap: (1486 + 65) /
            // 120 truncates to 12 buttons, taking 12*55 + 11*65 = 1375 pixels, while 13 would need
            // 1495. Math.Max keeps at least one button.
            int topCount = Math.Max(1, (int)((topAvailable + BUTTON_SPACING) / topOcc));

            for (int i = 0; i < topCount; i++)
            {
                // Only the last button in the row gets zero spacing, so the row does not end with
                // an extra gap.
                double spacing = i < topCount - 1 ? BUTTON_SPACING : 0;
                TopLSKButtons.Items.Add(CreateLSKButton(true, spacing, false));
            }

            double sideAvailable = FIXED_HEIGHT - TOP_BORDER_HEIGHT - 10 - 10;
            double sideOcc = BASE_BUTTON_SIZE + BUTTON_SPACING;
            // Height for each side column: 1000 - 50 - 10 - 10 = 930, so (930 + 65) / 120 gives 8
            // buttons. The left and right columns share this count.
            int count = Math.Max(1, (int)((sideAvailable + BUTTON_SPACING) / sideOcc));

            for (int i = 0; i < count; i++)
            {
                double spacing = i < count - 1 ? BUTTON_SPACING : 0;
                LeftLSKButtons.Items.Add(CreateLSKButton(false, spacing, true));
            }

            for (int i = 0; i < count; i++)
            {
                double spacing = i < count - 1 ? BUTTON_SPACING : 0;
                RightLSKButtons.Items.Add(CreateLSKButton(false, spacing, false));
            }
        }

        /// <summary>
        /// Builds one frame button. The spacing goes on the right margin in the top row and on the
        /// bottom margin in the side columns. The top row is rotated -90 degrees and the left
        /// column 180 degrees, each about the button centre. Right-column buttons keep their
        /// default orientation.
        /// </summary>
        private Button CreateLSKButton(bool isTopRow, double trailingSpacing, bool rotateLeft = false)
        {
            // Hit testing and tab stops are both turned off, so these buttons are decoration only
            // and cannot take clicks or keyboard focus.
            var button = new Button
            {
                Style = (Style)Resources["MFDLSKButtonStyle"],
                Width = BASE_BUTTON_SIZE,
                Height = BASE_BUTTON_SIZE,
                IsHitTestVisible = false,
                IsTabStop = false,
                Margin = isTopRow ? new Thickness(0, 0, trailingSpacing, 0) : new Thickness(0, 0, 0, trailingSpacing)
            };

            double centerOffset = BASE_BUTTON_SIZE / 2.0;
            if (isTopRow)
            {
                button.RenderTransform = new RotateTransform { Angle = -90, CenterX = centerOffset, CenterY = centerOffset };
            }
            else if (rotateLeft)
            {
                button.RenderTransform = new RotateTransform { Angle = 180, CenterX = centerOffset, CenterY = centerOffset };
            }

            return button;
        }

        private void PopulateOverviewResults()
        {
            PopulateOverviewSectionCard(
                threeSectionsModeData.ThrottleSection,
                RCTrainingMode.Throttle,
                ThrottleCardBorder,
                ThrottleScoreText,
                ThrottleTimeText,
                ThrottleBadgeText);

            PopulateOverviewSectionCard(
                threeSectionsModeData.JoystickSection,
                RCTrainingMode.Joystick,
                JoystickCardBorder,
                JoystickScoreText,
                JoystickTimeText,
                JoystickBadgeText);

            PopulateOverviewSectionCard(
                threeSectionsModeData.ComboSection,
                RCTrainingMode.Combo,
                ComboCardBorder,
                ComboScoreText,
                ComboTimeText,
                ComboBadgeText);

            TotalTimeText.Text = $"Total Time: {FormatTime(threeSectionsModeData.TotalTimeUsed)}";
            OverviewOverallResultText.Text = threeSectionsModeData.OverallPassed ? "Overall: PASSED" : "Overall: FAILED";
            OverviewOverallResultText.Foreground = threeSectionsModeData.OverallPassed ? hudGreenBrush : hudRedBrush;
        }

        /// <summary>
        /// A missing section result falls back to the expected mode, score 0, time 0 and not
        /// passed. The score colour compares the score with the mode's passing threshold, while the
        /// badge uses the stored Passed flag, so the two can disagree. For example, a score of 90
        /// against a threshold of 80 with Passed false shows a green score and a red FAILED badge.
        /// </summary>
        private void PopulateOverviewSectionCard(
            RCThreeSectionsSectionResult? sectionResult,
            RCTrainingMode expectedMode,
            Border sectionCardBorder,
            TextBlock scoreText,
            TextBlock timeText,
            TextBlock badgeText)
        {
            var mode = sectionResult?.Mode ?? expectedMode;
            int score = sectionResult?.Score ?? 0;
            int timeUsed = sectionResult?.TimeUsed ?? 0;
            bool passed = sectionResult?.Passed ?? false;

            int passingScore = GetPassingScoreForMode(mode);
            var scoreColor = score >= passingScore ? hudGreenBrush : hudRedBrush;
            var badgeColor = passed ? hudGreenBrush : hudRedBrush;

            scoreText.Text = $"{score}%";
            scoreText.Foreground = scoreColor;

            timeText.Text = FormatTime(timeUsed);
            timeText.Foreground = hudGreenBrush;

            badgeText.Text = passed ? "PASSED" : "FAILED";
            badgeText.Foreground = badgeColor;

            // Every card border is green, whatever the result.
            sectionCardBorder.BorderBrush = hudGreenBrush;
        }

        /// <summary>
        /// The Overall tab only toggles panel visibility. Each section tab refills the shared
        /// SectionPanel, so the panel always reflects the last section selected.
        /// </summary>
        private void SelectTab(ThreeSectionsResultsTab tab)
        {
            selectedTab = tab;
            UpdateTabVisuals();

            if (tab == ThreeSectionsResultsTab.Overall)
            {
                OverviewPanel.Visibility = Visibility.Visible;
                SectionPanel.Visibility = Visibility.Collapsed;
                return;
            }

            OverviewPanel.Visibility = Visibility.Collapsed;
            SectionPanel.Visibility = Visibility.Visible;
            PopulateSectionTab(tab);
        }

        private void UpdateTabVisuals()
        {
            ApplyTabVisual(OverviewTabBorder, selectedTab == ThreeSectionsResultsTab.Overall);
            ApplyTabVisual(ThrottleTabBorder, selectedTab == ThreeSectionsResultsTab.Throttle);
            ApplyTabVisual(JoystickTabBorder, selectedTab == ThreeSectionsResultsTab.Joystick);
            ApplyTabVisual(ComboTabBorder, selectedTab == ThreeSectionsResultsTab.Combo);
        }

        private void ApplyTabVisual(Border border, bool selected)
        {
            border.BorderThickness = new Thickness(selected ? 3 : 1.5);
            border.Background = selected ? tabSelectedBackgroundBrush : tabUnselectedBackgroundBrush;
        }

        private void PopulateSectionTab(ThreeSectionsResultsTab tab)
        {
            // The default arm maps to Combo. SelectTab returns before reaching this method for
            // Overall, so in practice the default only sees Combo.
            var mode = tab switch
            {
                ThreeSectionsResultsTab.Throttle => RCTrainingMode.Throttle,
                ThreeSectionsResultsTab.Joystick => RCTrainingMode.Joystick,
                _ => RCTrainingMode.Combo
            };

            var section = GetSectionResult(mode);
            int score = section?.Score ?? 0;
            int timeUsed = section?.TimeUsed ?? 0;

            // Unlike the overview badge, pass or fail here is worked out again from score against
            // threshold and ignores the section's Passed flag.
            bool passed = score >= GetPassingScoreForMode(mode);
            var sectionColor = passed ? hudGreenBrush : hudRedBrush;
            string modeLabel = GetModeLabel(mode);

            SectionLockedOnText.Text = GetLockedOnLabel(modeLabel, score);
            SectionLockedOnText.Foreground = sectionColor;
            SectionLockedOnBorder.BorderBrush = sectionColor;

            SectionElapsedTimeText.Text = $"ELAPSED\nTIME\n{FormatTime(timeUsed)}";
            SectionElapsedTimeText.Foreground = hudGreenBrush;
            SectionElapsedTimeBorder.BorderBrush = hudGreenBrush;

            PopulateSectionTargetBias(section, mode);
            PopulateSectionDlt(section);
            PopulateSectionEmergency(section);
            // The Throttle tab uses tighter column spacing and a bottom margin; the other tabs
            // reset both values, so switching tabs does not leave stale layout behind.
            AdjustSectionLayout(mode);
        }

        private void AdjustSectionLayout(RCTrainingMode mode)
        {
            if (mode == RCTrainingMode.Throttle)
            {
                SectionTopRow.ColumnSpacing = 80;
                SectionTopRow.Margin = new Thickness(0, 0, 0, 24);
            }
            else
            {
                SectionTopRow.ColumnSpacing = 120;
                SectionTopRow.Margin = new Thickness(0);
            }
        }

        private void PopulateSectionTargetBias(RCThreeSectionsSectionResult? section, RCTrainingMode mode)
        {
            // The target-bias block appears only for Throttle, and only when the section and all
            // three bias values are present; otherwise it is collapsed.
            if (mode != RCTrainingMode.Throttle ||
                section == null ||
                section.TargetBiasAzimuth == null ||
                section.TargetBiasMain == null ||
                section.TargetBiasDifference == null)
            {
                SectionTargetBiasPanel.Visibility = Visibility.Collapsed;
                return;
            }

            // The comparison is strict: a difference exactly equal to TargetBiasRatioLimit shows
            // red.
            var targetBiasBrush = section.TargetBiasDifference.Value < RCSettings.Instance.TargetBiasRatioLimit
                ? hudGreenBrush
                : hudRedBrush;
            SectionTargetBiasTitle.Foreground = targetBiasBrush;
            SectionAzimuthLabel.Foreground = targetBiasBrush;
            SectionMainLabel.Foreground = targetBiasBrush;
            SectionAzimuthValue.Text = $"{section.TargetBiasAzimuth.Value}%";
            SectionAzimuthValue.Foreground = targetBiasBrush;
            SectionMainValue.Text = $"{section.TargetBiasMain.Value}%";
            SectionMainValue.Foreground = targetBiasBrush;
            SectionTargetBiasDivider.Stroke = targetBiasBrush;
            SectionTargetBiasVerticalDivider.Stroke = targetBiasBrush;
            SectionTargetBiasPanel.BorderBrush = targetBiasBrush;
            SectionTargetBiasPanel.Visibility = Visibility.Visible;
        }

        private void PopulateSectionDlt(RCThreeSectionsSectionResult? section)
        {
            // The comparison with true treats both a null section and a false flag as no DLT data.
            if (section?.IsDLTDataAvailable != true)
            {
                SectionDLTScorePanel.Visibility = Visibility.Collapsed;
                return;
            }

            // The score is rounded half away from zero, so 79.5 becomes 80 (green) and 79.4
            // becomes 79 (red). A null score with the flag set displays as 0%.
            int dltScore = (int)Math.Round(section.DLTScore ?? 0.0, MidpointRounding.AwayFromZero);
            var dltColor = GetDltColor(dltScore);
            SectionDLTScoreText.Text = $"DLT Score:\n{dltScore}%";
            SectionDLTScoreText.Foreground = dltColor;
            SectionDLTScorePanel.BorderBrush = dltColor;
            SectionDLTScorePanel.Visibility = Visibility.Visible;
        }

        private void PopulateSectionEmergency(RCThreeSectionsSectionResult? section)
        {
            if (section?.IsEmergencyDataAvailable != true)
            {
                SectionEmergencyDataPanel.Visibility = Visibility.Collapsed;
                return;
            }

            // A null, empty or whitespace-only value is shown as "None".
            var presented = string.IsNullOrWhiteSpace(section?.EmergencyPresented) ? "None" : section.EmergencyPresented;
            SectionEmergencyPresentedText.Text = $"Emergency\nPresented:\n{presented}";
            SectionEmergencyPresentedText.Foreground = hudGreenBrush;
            SectionEmergencyPresentedBorder.BorderBrush = hudGreenBrush;

            double reactionTime = section?.EmergencyReactionTime ?? 0.0;
            var timeColor = GetEmergencyTimeColor(reactionTime);
            // The displayed seconds are truncated by the int cast while the colour uses the full
            // value. For example, 4.9 shows "4 sec(s)" but is coloured against the thresholds as
            // 4.9.
            SectionEmergencyTimeText.Text = $"Emergency\nResponse Time:\n{(int)reactionTime} sec(s)";
            SectionEmergencyTimeText.Foreground = timeColor;
            SectionEmergencyTimeBorder.BorderBrush = timeColor;

            // A missing value counts as an incorrect response.
            bool wasCorrect = section?.WasEmergencyResponseCorrect ?? false;
            var responseColor = wasCorrect ? hudGreenBrush : hudRedBrush;
            SectionEmergencyResponseText.Text = $"Emergency\nResponse:\n{(wasCorrect ? "Correct" : "Incorrect")}";
            SectionEmergencyResponseText.Foreground = responseColor;
            SectionEmergencyResponseBorder.BorderBrush = responseColor;

            SectionEmergencyDataPanel.Visibility = Visibility.Visible;
        }

        private RCThreeSectionsSectionResult? GetSectionResult(RCTrainingMode mode)
        {
            return mode switch
            {
                RCTrainingMode.Joystick => threeSectionsModeData.JoystickSection,
                RCTrainingMode.Throttle => threeSectionsModeData.ThrottleSection,
                _ => threeSectionsModeData.ComboSection
            };
        }

        /// <summary>
        /// Any mode outside the three known ones falls back to the Combo threshold. Settings are
        /// read on each call, so threshold changes apply the next time a card or tab is filled.
        /// </summary>
        private static int GetPassingScoreForMode(RCTrainingMode mode)
        {
            var settings = RCSettings.Instance;
            return mode switch
            {
                RCTrainingMode.Throttle => settings.MinPassingScoreThrottle,
                RCTrainingMode.Joystick => settings.MinPassingScoreJoystick,
                RCTrainingMode.Combo => settings.MinPassingScoreCombo,
                _ => settings.MinPassingScoreCombo
            };
        }

        private static string GetModeLabel(RCTrainingMode mode)
        {
            return mode switch
            {
                RCTrainingMode.Throttle => "THROTTLE",
                RCTrainingMode.Joystick => "JOYSTICK",
                _ => "COMBO"
            };
        }

        private static string GetLockedOnLabel(string modeLabel, int score)
        {
            return $"Locked On\n{score}% of\n({modeLabel})";
        }

        private SolidColorBrush GetDltColor(int dltScore)
        {
            // The cutoff of 80 is fixed here rather than read from RCSettings, unlike the other
            // thresholds. A score of 80 is green and 79 is red.
            if (dltScore < 80)
            {
                return hudRedBrush;
            }

            return hudGreenBrush;
        }

        /// <summary>
        /// Checked in order with inclusive bounds: at or under the green threshold is green, then
        /// at or under the orange threshold is orange, and anything above is red. This assumes the
        /// orange threshold is not lower than the green one.
        /// </summary>
        private SolidColorBrush GetEmergencyTimeColor(double reactionTime)
        {
            var settings = RCSettings.Instance;

            if (reactionTime <= settings.EmergencyGreenThreshold)
            {
                return hudGreenBrush;
            }

            if (reactionTime <= settings.EmergencyOrangeThreshold)
            {
                return hudOrangeBrush;
            }

            return hudRedBrush;
        }

        private static string FormatTime(int totalSeconds)
        {
            // Negative input is clamped to 0. Minutes do not roll over into hours, so 125 gives
            // "02:05" and 3725 gives "62:05".
            var safeSeconds = Math.Max(0, totalSeconds);
            var minutes = safeSeconds / 60;
            var seconds = safeSeconds % 60;
            return $"{minutes:D2}:{seconds:D2}";
        }

        private void StartEntranceAnimation()
        {
            // If the resource is not a Storyboard, no animation starts.
            if (Resources["EntranceAnimation"] is Microsoft.UI.Xaml.Media.Animation.Storyboard storyboard)
            {
                storyboard.Begin();
            }
        }

        /// <summary>
        /// Attached to PreviewKeyDown, so Space, Enter, Delete and Escape are marked handled before
        /// child elements see them. This stops those keys from activating focused controls inside
        /// this view.
        /// </summary>
        private void OnResultPreviewKeyDown(object sender, KeyRoutedEventArgs e)
        {
            if (e.Key == VirtualKey.Space ||
                e.Key == VirtualKey.Enter ||
                e.Key == VirtualKey.Delete ||
                e.Key == VirtualKey.Escape)
            {
                e.Handled = true;
            }
        }

        private void OnDoneButtonClick(object sender, RoutedEventArgs e)
        {
            SoundManager.Instance?.PlayLSKToggle();
            // While help is open, Done only closes the overlay; navigation needs a second press.
            // The sound plays in both cases.
            if (HelpOverlay.Visibility == Visibility.Visible)
            {
                HelpOverlay.Visibility = Visibility.Collapsed;
                return;
            }

            onNavigateBack?.Invoke();
        }

        private void OnHelpButtonClick(object sender, RoutedEventArgs e)
        {
            SoundManager.Instance?.PlayLSKToggle();
            HelpOverlay.Visibility = Visibility.Visible;
        }

        private void OnHelpBackClick(object sender, RoutedEventArgs e)
        {
            SoundManager.Instance?.PlayLSKToggle();
            HelpOverlay.Visibility = Visibility.Collapsed;
        }

        private void OnOverviewTabClick(object sender, RoutedEventArgs e)
        {
            SelectTab(ThreeSectionsResultsTab.Overall);
        }

        private void OnThrottleTabClick(object sender, RoutedEventArgs e)
        {
            SelectTab(ThreeSectionsResultsTab.Throttle);
        }

        private void OnJoystickTabClick(object sender, RoutedEventArgs e)
        {
            SelectTab(ThreeSectionsResultsTab.Joystick);
        }

        private void OnComboTabClick(object sender, RoutedEventArgs e)
        {
            SelectTab(ThreeSectionsResultsTab.Combo);
        }

        private enum ThreeSectionsResultsTab
        {
            Overall,
            Throttle,
            Joystick,
            Combo
        }
    }
}
