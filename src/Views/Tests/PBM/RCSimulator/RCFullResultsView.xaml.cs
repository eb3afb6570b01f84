/*
 * Renders the results of a full RC training run as a cockpit-style display: a frame of
 * non-interactive line-select-key buttons, a tab row, an overview panel of per-section score
 * cards, and one detail panel reused by every section tab. The constructor builds the frame, sets
 * whether the Listen tab shows, fills the overview cards once and then selects the Overall tab.
 * SelectTab is the path every tab click takes: it updates tab styling, swaps the overview and
 * section panels and refills the section panel from the matching section of the shared
 * RCFullModeData. Colors come from score thresholds per mode and from limits read from RCSettings.
 * The scroll viewer's maximum height follows the content grid's size.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Windows.System;
using QuadeLia.Views.Tests.PBM.RCSimulator.Models;
using QuadeLia.Views.Tests.PBM.UAVSimulator.Services;

namespace QuadeLia.Views.Tests.PBM.RCSimulator
{
    /// <summary>
    /// Cockpit HUD results view for the full RC mode.
    /// </summary>
    public sealed partial class RCFullResultsView : UserControl
    {
        /// <summary>
        /// Fixed design size of the frame; the line-select-key layout math below counts buttons
        /// from these numbers, not from the actual control size.
        /// </summary>
        private const double FixedWidth = 1600;
        private const double FixedHeight = 1000;
        private const double BaseButtonSize = 55.0;
        private const double BorderOffsetDistance = 10.0;
        private const double ButtonSpacing = 65.0;
        private const double TopBorderHeight = 50.0;
        private const double LeftBorderWidth = 47.0;
        private const double RightBorderWidth = 47.0;
        /// <summary>
        /// Vertical offset of the divider under the header band; it sits below the 50-unit top
        /// border plus the 100-unit header band.
        /// </summary>
        private const double HeaderDividerTop = 150.0;
        private const double ScrollSpacerBelowDivider = 42.0;
        /// <summary>
        /// Height taken off the content grid's height to get the scroll viewer's maximum height,
        /// leaving room for the header rows above the results.
        /// </summary>
        private const double ScrollContentTopInset = 195.0;
        private const double ResultsCanvasWidth = 1400.0;
        private const double LockedOnCardWidth = 350.0;
        private const double ElapsedTimeCardWidth = 300.0;
        private const double TargetBiasCardWidth = 340.0;
        /// <summary>
        /// Column spacing of the section results row when three cards show (Target Bias present)
        /// versus two; the 120 value also serves as the per-button pitch when counting line-select
        /// keys.
        /// </summary>
        private const double SectionResultsThreeCardSpacing = 50.0;
        private const double SectionResultsTwoCardSpacing = 120.0;

        /// <summary>
        /// Tabs in display order; this order matches the border arrays in ApplyEqualTabWidths and
        /// UpdateTabVisuals, and Listen can be hidden when the run has no listening block.
        /// </summary>
        private enum FullResultsTab
        {
            Overall,
            Throttle,
            Joystick,
            Combo,
            Listen,
            Emergency
        }

        /// <summary>
        /// Never null after construction; sections inside it may be null and every reader falls
        /// back to a score and time of 0.
        /// </summary>
        private readonly RCFullModeData fullModeData;
        /// <summary>
        /// Invoked with a null check, so a missing callback makes Done do nothing besides the
        /// sound.
        /// </summary>
        private readonly Action? onNavigateBack;
        /// <summary>
        /// Read by UpdateTabVisuals to decide which tab border gets the selected style.
        /// </summary>
        private FullResultsTab selectedTab = FullResultsTab.Overall;

        /// <summary>
        /// One brush instance per HUD color, shared by every card, label and divider this view
        /// colors.
        /// </summary>
        private readonly SolidColorBrush hudGreenBrush = new(Windows.UI.Color.FromArgb(255, 0x4B, 0xF1, 0x00));
        private readonly SolidColorBrush hudRedBrush = new(Windows.UI.Color.FromArgb(255, 0xC9, 0x16, 0x00));
        private readonly SolidColorBrush hudOrangeBrush = new(Windows.UI.Color.FromArgb(255, 0xEC, 0x8C, 0x0B));
        /// <summary>
        /// Selected tabs get the same green at alpha 51 of 255 (about 20 percent); unselected tabs
        /// get it fully transparent.
        /// </summary>
        private readonly SolidColorBrush tabSelectedBackgroundBrush = new(Windows.UI.Color.FromArgb(51, 0x4B, 0xF1, 0x00));
        private readonly SolidColorBrush tabUnselectedBackgroundBrush = new(Windows.UI.Color.FromArgb(0, 0x4B, 0xF1, 0x00));

        public RCFullResultsView(RCFullModeData fullModeData, Action navigateBack)
        {
            InitializeComponent();
            PreviewKeyDown += OnResultPreviewKeyDown;

            // A default instance stands in for null so later code can read sections without
            // checking the container itself.
            this.fullModeData = fullModeData ?? new RCFullModeData();
            onNavigateBack = navigateBack;

            // The frame is built before the Listen visibility is set, and that visibility is set
            // before any tab is selected, so the tab columns exist before SelectTab styles them.
            SetupMfdFrameAndLskButtons();
            ConfigureListeningUiVisibility();

            Loaded += OnResultsLoaded;
            // Overview cards are filled once here; section tabs are refilled each time they are
            // selected.
            PopulateOverviewResults();
            SelectTab(FullResultsTab.Overall);
            StartEntranceAnimation();
            // The panel's size change is deferred to the dispatcher because it can fire
            // mid-layout; a resize of the scroll viewer rebuilds the tab columns.
            ResultsContentPanel.SizeChanged += (_, _) => RequestScrollViewportUpdate();
            ResultsScrollViewer.SizeChanged += (_, _) => ApplyEqualTabWidths();
        }

        private void OnResultsLoaded(object sender, RoutedEventArgs e)
        {
            QuadeLia.Services.PbmEncryptedImageService.ApplyEncryptedSources(this);
            UpdateResultsScrollViewport();
            ApplyEqualTabWidths();
            // Hooked only after load, when ContentGrid has a real ActualHeight; unlike the
            // content-panel hook this one updates at once.
            ContentGrid.SizeChanged += (_, _) => UpdateResultsScrollViewport();
        }

        private void UpdateResultsScrollViewport()
        {
            // Guards against running before the named template parts exist.
            if (ContentGrid == null || ResultsScrollViewer == null || ResultsContentPanel == null)
                return;

            // Example: a content grid 1000 tall gives a maximum height of 805; a grid 195 or
            // shorter leaves the previous maximum height unchanged.
            double viewportHeight = ContentGrid.ActualHeight - ScrollContentTopInset;
            if (viewportHeight <= 0)
                return;

            ResultsScrollViewer.MaxHeight = viewportHeight;
        }

        private void RequestScrollViewportUpdate()
        {
            // Low priority queues the update behind other pending dispatcher work, so it reads
            // ActualHeight after the current handler and visibility changes finish.
            DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, UpdateResultsScrollViewport);
        }

        private void ConfigureListeningUiVisibility()
        {
            bool includeListen = fullModeData.IncludeListeningBlock;
            // The Listen tab and its overview card are shown or hidden together, and the tab
            // columns are rebuilt so the remaining tabs share the width.
            ListenTabBorder.Visibility = includeListen ? Visibility.Visible : Visibility.Collapsed;
            ListenCardBorder.Visibility = includeListen ? Visibility.Visible : Visibility.Collapsed;
            ApplyEqualTabWidths();
        }

        private void ApplyEqualTabWidths()
        {
            Border[] tabBorders =
            {
                OverviewTabBorder,
                ThrottleTabBorder,
                JoystickTabBorder,
                ComboTabBorder,
                ListenTabBorder,
                EmergencyTabBorder
            };

            // Columns are rebuilt from scratch on every call because the number of visible tabs
            // can differ between calls.
            TabSelectorPanel.ColumnDefinitions.Clear();

            int visibleColumn = 0;
            foreach (Border tab in tabBorders)
            {
                // Hidden tabs get no column; parking them in column 0 is harmless since they are
                // collapsed. Example: with Listen hidden there are five star columns and Emergency
                // lands in column 4.
                if (tab.Visibility != Visibility.Visible)
                {
                    tab.Width = double.NaN;
                    Grid.SetColumn(tab, 0);
                    continue;
                }

                // Every visible tab gets an equal 1-star share, and NaN width lets the tab stretch
                // to fill its column.
                TabSelectorPanel.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = new GridLength(1, GridUnitType.Star)
                });

                tab.Width = double.NaN;
                Grid.SetColumn(tab, visibleColumn);
                visibleColumn++;
            }
        }

        private void SetupMfdFrameAndLskButtons()
        {
            double cutoutRadius = 46.0;
            double headerBandHeight = 100.0;
            double topHeaderMarginLeft = 57.0;
            double topHeaderMarginTop = -15.0;
            double rightHeaderMarginTop = 47.0;
            double leftSideButtonMarginLeft = -18.0;
            double leftSideButtonMarginTop = 60.0;
            // Puts the right button column just outside the right border: 1600 - 47 + 10 = 1563.
            double rightSideButtonMarginLeft = FixedWidth - RightBorderWidth + BorderOffsetDistance;
            double rightSideButtonMarginTop = 60.0;

            TopBorder.Height = TopBorderHeight;
            // The right margin of the top border leaves room for the 46-unit corner cutout.
            TopBorder.Margin = new Thickness(0, 0, cutoutRadius, 0);
            LeftBorder.Width = LeftBorderWidth;
            RightBorder.Width = RightBorderWidth;
            RightBorderInner.Margin = new Thickness(0, rightHeaderMarginTop, 0, 0);

            TopLSKButtons.Margin = new Thickness(topHeaderMarginLeft, topHeaderMarginTop, 0, 0);

            LeftLSKButtons.Margin = new Thickness(leftSideButtonMarginLeft, leftSideButtonMarginTop, 0, 0);

            RightLSKButtons.Margin = new Thickness(rightSideButtonMarginLeft, rightSideButtonMarginTop, 0, 0);

            HeaderActionRow.Margin = new Thickness(0, TopBorderHeight, 0, 0);
            HeaderActionRow.Height = headerBandHeight;
            HeaderDivider.Margin = new Thickness(LeftBorderWidth, HeaderDividerTop, RightBorderWidth, 0);

            PopulateLskButtons();
        }

        private void PopulateLskButtons()
        {
            // Clearing first keeps repeated calls from stacking duplicate buttons.
            TopLSKButtons.Items.Clear();
            LeftLSKButtons.Items.Clear();
            RightLSKButtons.Items.Clear();

            // Usable top length is 1600 - 57 - 57 = 1486; one extra gap is added because the last
            // button has none, so (1486 + 65) / 120 = 12.9 truncates to 12 buttons.
            double topRow65Width = FixedWidth - (LeftBorderWidth + BorderOffsetDistance) - (RightBorderWidth + BorderOffsetDistance);
            int topRow65Count = Math.Max(1, (int)((topRow65Width + ButtonSpacing) / SectionResultsTwoCardSpacing));
            for (int i = 0; i < topRow65Count; i++)
            {
                // Every button but the last carries a 65-unit trailing gap, so the row ends flush
                // with its last button.
                double trailingSpacing = i < topRow65Count - 1 ? ButtonSpacing : 0;
                TopLSKButtons.Items.Add(CreateLskButton(true, trailingSpacing));
            }

            // Side length is 1000 - 50 - 20 = 930, so (930 + 65) / 120 = 8.29 truncates to 8
            // buttons per side; Math.Max keeps at least one if the sizes shrink.
            double leftSideLength = FixedHeight - TopBorderHeight - (BorderOffsetDistance * 2);
            int sideButtonCount = Math.Max(1, (int)((leftSideLength + ButtonSpacing) / SectionResultsTwoCardSpacing));
            for (int i = 0; i < sideButtonCount; i++)
            {
                double trailingSpacing = i < sideButtonCount - 1 ? ButtonSpacing : 0;
                LeftLSKButtons.Items.Add(CreateLskButton(false, trailingSpacing, rotateLeft: true));
            }

            // The right column reuses the left column's count so both sides match.
            for (int i = 0; i < sideButtonCount; i++)
            {
                double trailingSpacing = i < sideButtonCount - 1 ? ButtonSpacing : 0;
                RightLSKButtons.Items.Add(CreateLskButton(false, trailingSpacing));
            }
        }

        private Button CreateLskButton(bool isTopRow, double trailingSpacing, bool rotateLeft = false)
        {
            // Buttons are only visual: they take no hit tests and no keyboard focus, and the gap
            // goes on the right for the top row and at the bottom for side columns.
            var button = new Button
            {
                Style = (Style)Resources["MFDLSKButtonStyle"],
                Width = BaseButtonSize,
                Height = BaseButtonSize,
                IsHitTestVisible = false,
                IsTabStop = false,
                Margin = isTopRow
                    ? new Thickness(0, 0, trailingSpacing, 0)
                    : new Thickness(0, 0, 0, trailingSpacing)
            };

            // Rotations pivot on the button's center so it stays in its slot: top-row buttons turn
            // -90 degrees, left-side buttons 180, right-side buttons keep the style's orientation.
            double center = BaseButtonSize / 2;
            if (isTopRow)
            {
                button.RenderTransform = new RotateTransform
                {
                    Angle = -90,
                    CenterX = center,
                    CenterY = center
                };
            }
            else if (rotateLeft)
            {
                button.RenderTransform = new RotateTransform
                {
                    Angle = 180,
                    CenterX = center,
                    CenterY = center
                };
            }

            return button;
        }

        private void PopulateOverviewResults()
        {
            // Overview cards show only title and percentage, so the time and badge text are
            // collapsed for every section.
            PopulateOverviewSectionCard(fullModeData.ThrottleSection, RCTrainingMode.Throttle, ThrottleCardBorder, ThrottleScoreText, ThrottleTimeText, ThrottleBadgeText, titleAndPercentOnly: true);
            PopulateOverviewSectionCard(fullModeData.JoystickSection, RCTrainingMode.Joystick, JoystickCardBorder, JoystickScoreText, JoystickTimeText, JoystickBadgeText, titleAndPercentOnly: true);
            PopulateOverviewSectionCard(fullModeData.ComboSection, RCTrainingMode.Combo, ComboCardBorder, ComboScoreText, ComboTimeText, ComboBadgeText, titleAndPercentOnly: true);

            if (fullModeData.IncludeListeningBlock)
            {
                // The Combo mode passed for Listening and Emergency is used only when the section
                // is null; otherwise the section's own Mode picks the color threshold.
                PopulateOverviewSectionCard(fullModeData.ListeningSection, RCTrainingMode.Combo, ListenCardBorder, ListenScoreText, ListenTimeText, ListenBadgeText, titleAndPercentOnly: true);
            }

            PopulateOverviewSectionCard(fullModeData.EmergencySection, RCTrainingMode.Combo, EmergencyCardBorder, EmergencyScoreText, EmergencyTimeText, EmergencyBadgeText, titleAndPercentOnly: true);

            // The listening summary line is hidden on the overview regardless of data.
            ListeningSummaryText.Visibility = Visibility.Collapsed;

            string? emergencySummary = fullModeData.GetEmergencySummaryLine();
            // The emergency line shows only when the data yields non-blank text; it turns red if
            // any emergency session was answered incorrectly.
            if (!string.IsNullOrWhiteSpace(emergencySummary))
            {
                EmergencySummaryText.Text = emergencySummary;
                EmergencySummaryText.Visibility = Visibility.Visible;
                EmergencySummaryText.Foreground = GetEmergencySummaryColor(fullModeData.EmergencySection);
            }

            // The overall verdict comes from the data's OverallPassed flag, not from the card
            // colors computed here.
            OverviewOverallResultText.Text = fullModeData.OverallPassed ? "Overall: PASSED" : "Overall: FAILED";
            OverviewOverallResultText.Foreground = fullModeData.OverallPassed ? hudGreenBrush : hudRedBrush;
        }

        private void PopulateOverviewSectionCard(
            RCFullModeSectionResult? sectionResult,
            RCTrainingMode expectedMode,
            Border sectionCardBorder,
            TextBlock scoreText,
            TextBlock timeText,
            TextBlock badgeText,
            bool titleAndPercentOnly = false)
        {
            // A null section shows as 0% in the expected mode and counts as failed.
            var mode = sectionResult?.Mode ?? expectedMode;
            int score = sectionResult?.Score ?? 0;
            int timeUsed = sectionResult?.TimeUsed ?? 0;
            bool passed = sectionResult?.Passed ?? false;

            // The score color follows the per-mode threshold, separately from the section's Passed
            // flag: a Throttle score of 65 is red even if Passed is true.
            var scoreColor = GetPercentageColor(score, mode);
            var badgeColor = passed ? hudGreenBrush : hudRedBrush;

            scoreText.Text = $"{score}%";
            scoreText.Foreground = scoreColor;

            timeText.Visibility = titleAndPercentOnly ? Visibility.Collapsed : Visibility.Visible;
            badgeText.Visibility = titleAndPercentOnly ? Visibility.Collapsed : Visibility.Visible;
            if (!titleAndPercentOnly)
            {
                timeText.Text = FormatTime(timeUsed);
                timeText.Foreground = hudGreenBrush;
                badgeText.Text = passed ? "PASSED" : "FAILED";
                badgeText.Foreground = badgeColor;
            }

            // The card outline stays green whatever the score; only the text carries the pass or
            // fail color.
            sectionCardBorder.BorderBrush = hudGreenBrush;
        }

        private void SelectTab(FullResultsTab tab)
        {
            // Asking for Listen when the run has no listening block falls back to Overall, so a
            // hidden tab can never become selected.
            if (tab == FullResultsTab.Listen && !fullModeData.IncludeListeningBlock)
                tab = FullResultsTab.Overall;

            selectedTab = tab;
            // Tab styling updates before the panels swap, so even the Overall path gets the new
            // styling.
            UpdateTabVisuals();

            if (tab == FullResultsTab.Overall)
            {
                OverviewPanel.Visibility = Visibility.Visible;
                SectionPanel.Visibility = Visibility.Collapsed;
                // The panel swap changes content height, so the viewport is recalculated after
                // layout rather than now.
                RequestScrollViewportUpdate();
                return;
            }

            OverviewPanel.Visibility = Visibility.Collapsed;
            SectionPanel.Visibility = Visibility.Visible;
            PopulateSectionTab(tab);
            RequestScrollViewportUpdate();
        }

        private void UpdateTabVisuals()
        {
            ApplyTabVisual(OverviewTabBorder, selectedTab == FullResultsTab.Overall);
            ApplyTabVisual(ThrottleTabBorder, selectedTab == FullResultsTab.Throttle);
            ApplyTabVisual(JoystickTabBorder, selectedTab == FullResultsTab.Joystick);
            ApplyTabVisual(ComboTabBorder, selectedTab == FullResultsTab.Combo);
            ApplyTabVisual(ListenTabBorder, selectedTab == FullResultsTab.Listen);
            ApplyTabVisual(EmergencyTabBorder, selectedTab == FullResultsTab.Emergency);
        }

        private void ApplyTabVisual(Border border, bool selected)
        {
            // Selected tabs get a 3-unit outline and tinted background; others a 1.5-unit outline
            // and transparent background.
            border.BorderThickness = new Thickness(selected ? 3 : 1.5);
            border.Background = selected ? tabSelectedBackgroundBrush : tabUnselectedBackgroundBrush;
        }
/// <summary>
/// Overall never reaches here, since SelectTab returns first, so the switch's default arm stands
/// for the Combo tab.
/// </summary>
private void PopulateSectionTab(FullResultsTab tab)
        {
            // The detail panel is shared by all tabs, so extras shown by the last tab (sessions,
            // listening, target bias) are collapsed before refilling.
            HideExtendedSectionPanels();

            if (tab == FullResultsTab.Emergency)
            {
                PopulateEmergencyBlockTab();
                return;
            }

            if (tab == FullResultsTab.Listen)
            {
                PopulateListeningBlockTab();
                return;
            }

            var mode = tab switch
            {
                FullResultsTab.Throttle => RCTrainingMode.Throttle,
                FullResultsTab.Joystick => RCTrainingMode.Joystick,
                _ => RCTrainingMode.Combo
            };

            var section = GetPrimarySection(tab);
            int score = section?.Score ?? 0;
            int timeUsed = section?.TimeUsed ?? 0;

            var lockedColor = GetPercentageColor(score, mode);
            string modeLabel = GetModeLabel(mode);

            // Example: a Throttle score of 75 gives "Locked On\n75% of\n(THROTTLE)" in green,
            // since 75 reaches the 70 threshold.
            SectionLockedOnText.Text = GetLockedOnLabel(modeLabel, score);
            SectionLockedOnText.Foreground = lockedColor;
            SectionLockedOnBorder.BorderBrush = lockedColor;

            SectionElapsedTimeText.Text = "ELAPSED\nTIME\n" + FormatTime(timeUsed);
            SectionElapsedTimeText.Foreground = hudGreenBrush;
            SectionElapsedTimeBorder.BorderBrush = hudGreenBrush;
            // Re-shown here since this path fills the elapsed-time card for Throttle, Joystick and
            // Combo tabs.
            SectionElapsedTimeBorder.Visibility = Visibility.Visible;

            // Target bias runs before the layout step so that step can read the panel's new
            // visibility.
            PopulateSectionTargetBias(section);
            AdjustSectionLayout(mode);
        }

        private void HideExtendedSectionPanels()
        {
            SectionTargetBiasPanel.Visibility = Visibility.Collapsed;
            SectionDLTScorePanel.Visibility = Visibility.Collapsed;
            SectionEmergencyDataPanel.Visibility = Visibility.Collapsed;
            SectionListeningPanel.Visibility = Visibility.Collapsed;
            EmergencySessionsPanel.Visibility = Visibility.Collapsed;
            EmergencySessionsScroll.Visibility = Visibility.Collapsed;
            EmergencySessionsSummaryText.Visibility = Visibility.Collapsed;
        }

        private void PopulateListeningBlockTab()
        {
            var section = fullModeData.ListeningSection;
            // Locked-on and time cards use Combo's 30 percent threshold; for a null section they
            // still show 0% and 00:00 before the method returns.
            PopulateComboStyleBlock(section, "COMBO + LISTENING");
            PopulateSectionTargetBias(section);

            if (section == null)
                return;

            // The nullable flag must be exactly true; null or false leaves the listening panel
            // collapsed.
            if (section.IsDLTDataAvailable == true)
            {
                // A missing score counts as 0, which is red. The overall score colors the panel,
                // and its rounded value fills in for a missing ear: 84.5 rounds away from zero to
                // 85.
                double dlt = section.DLTScore ?? 0;
                var dltColor = GetDltColor(dlt);
                int dltPercent = (int)Math.Round(dlt, MidpointRounding.AwayFromZero);

                SectionListeningTitle.Foreground = dltColor;
                SectionListeningDivider.Stroke = dltColor;
                SectionListeningVerticalDivider.Stroke = dltColor;
                // Dashes of 5 units on and 5 off, matching the target-bias dividers.
                SectionListeningDivider.StrokeDashArray = new DoubleCollection { 5, 5 };
                SectionListeningVerticalDivider.StrokeDashArray = new DoubleCollection { 5, 5 };
                SectionListeningPanel.BorderBrush = dltColor;

                // Each ear falls back separately to the rounded overall percent and is colored
                // against the same 80 threshold.
                int leftDlt = section.DLTLeftEarScorePercent ?? dltPercent;
                int rightDlt = section.DLTRightEarScorePercent ?? dltPercent;
                var leftColor = GetDltColor(leftDlt);
                var rightColor = GetDltColor(rightDlt);

                SectionLeftEarLabel.Foreground = leftColor;
                SectionLeftEarValue.Text = $"{leftDlt}%";
                SectionLeftEarValue.Foreground = leftColor;

                SectionRightEarLabel.Foreground = rightColor;
                SectionRightEarValue.Text = $"{rightDlt}%";
                SectionRightEarValue.Foreground = rightColor;

                SectionListeningPanel.Visibility = Visibility.Visible;
            }
        }

        private void PopulateEmergencyBlockTab()
        {
            var section = fullModeData.EmergencySection;
            // Emergency shares the Combo-style cards, then adds target bias and the per-session
            // cards.
            PopulateComboStyleBlock(section, "COMBO");
            PopulateSectionTargetBias(section);
            PopulateEmergencySessions(section);
        }

        private void PopulateComboStyleBlock(RCFullModeSectionResult? section, string lockedOnLabel)
        {
            // Uses Combo's 30 percent threshold whatever the section's own Mode is; null sections
            // show 0% and 00:00.
            int score = section?.Score ?? 0;
            int timeUsed = section?.TimeUsed ?? 0;

            var lockedColor = GetPercentageColor(score, RCTrainingMode.Combo);
            SectionLockedOnText.Text = GetLockedOnLabel(lockedOnLabel, score);
            SectionLockedOnText.Foreground = lockedColor;
            SectionLockedOnBorder.BorderBrush = lockedColor;

            SectionElapsedTimeText.Text = "ELAPSED\nTIME\n" + FormatTime(timeUsed);
            SectionElapsedTimeText.Foreground = hudGreenBrush;
            SectionElapsedTimeBorder.BorderBrush = hudGreenBrush;
        }

        private void PopulateEmergencySessions(RCFullModeSectionResult? section)
        {
            // Cleared on every visit so switching back to this tab does not duplicate session
            // cards.
            EmergencySessionsPanel.Items.Clear();

            var sessions = section?.EmergencySessions;
            // With no sessions the list and summary stay collapsed, as HideExtendedSectionPanels
            // left them.
            if (sessions == null || sessions.Count == 0)
                return;

            for (int i = 0; i < sessions.Count; i++)
            {
                var session = sessions[i];
                // Session numbers shown to the user start at 1.
                EmergencySessionsPanel.Items.Add(BuildEmergencySessionCard(i + 1, session));
            }

            EmergencySessionsPanel.Visibility = Visibility.Visible;
            EmergencySessionsScroll.Visibility = Visibility.Visible;

            // Same summary text as the overview, colored red if any session was incorrect.
            string? emergencySummary = fullModeData.GetEmergencySummaryLine();
            if (!string.IsNullOrWhiteSpace(emergencySummary))
            {
                EmergencySessionsSummaryText.Text = emergencySummary;
                EmergencySessionsSummaryText.Foreground = GetEmergencySummaryColor(section);
                EmergencySessionsSummaryText.Visibility = Visibility.Visible;
            }
        }

        private Border BuildEmergencySessionCard(int sessionNumber, RCFullModeEmergencySessionResult session)
        {
            // Correctness sets the outline and the response line; reaction time sets the time line
            // separately through the RCSettings thresholds.
            var correctColor = session.WasCorrect ? hudGreenBrush : hudRedBrush;
            var timeColor = GetEmergencyTimeColor(session.ReactionTimeSeconds);

            // A blank or null emergency name shows as "None".
            string presentedText = string.IsNullOrWhiteSpace(session.EmergencyPresented)
                ? "None"
                : session.EmergencyPresented;

            // Fixed 320 width with a 16-unit right margin spaces the cards evenly in a horizontal
            // list.
            var card = new Border
            {
                BorderBrush = session.WasCorrect ? hudGreenBrush : hudRedBrush,
                BorderThickness = new Thickness(4),
                Width = 320,
                Padding = new Thickness(12, 16, 12, 16),
                Margin = new Thickness(0, 0, 16, 0)
            };

            var contents = new StackPanel
            {
                Spacing = 10
            };

            contents.Children.Add(new TextBlock
            {
                Text = $"Session {sessionNumber}",
                FontFamily = new FontFamily("Avenir Next, Segoe UI"),
                FontSize = 28,
                FontWeight = Microsoft.UI.Text.FontWeights.Bold,
                Foreground = hudOrangeBrush,
                TextAlignment = TextAlignment.Left
            });

            contents.Children.Add(new TextBlock
            {
                Text = presentedText,
                FontFamily = new FontFamily("Avenir Next, Segoe UI"),
                FontSize = 32,
                FontWeight = Microsoft.UI.Text.FontWeights.Bold,
                Foreground = hudGreenBrush,
                TextAlignment = TextAlignment.Left
            });

            // Shown with one decimal place, for example 1.5 seconds reads "Response Time: 1.5 s".
            contents.Children.Add(new TextBlock
            {
                Text = $"Response Time: {session.ReactionTimeSeconds:F1} s",
                FontFamily = new FontFamily("Avenir Next, Segoe UI"),
                FontSize = 26,
                FontWeight = Microsoft.UI.Text.FontWeights.Bold,
                Foreground = timeColor,
                TextAlignment = TextAlignment.Left,
                TextWrapping = TextWrapping.Wrap
            });

            contents.Children.Add(new TextBlock
            {
                Text = $"Response: {(session.WasCorrect ? "Correct" : "Incorrect")}",
                FontFamily = new FontFamily("Avenir Next, Segoe UI"),
                FontSize = 26,
                FontWeight = Microsoft.UI.Text.FontWeights.Bold,
                Foreground = correctColor,
                TextAlignment = TextAlignment.Left,
                TextWrapping = TextWrapping.Wrap
            });

            card.Child = contents;
            return card;
        }

        private void AdjustSectionLayout(RCTrainingMode mode)
        {
            // Reads the visibility PopulateSectionTargetBias just set and applies the matching
            // card positions again.
            bool showTargetBias = SectionTargetBiasPanel.Visibility == Visibility.Visible;
            AdjustSectionResultCardPositions(showTargetBias);
        }

        private void AdjustSectionResultCardPositions(bool showTargetBias)
        {
            // Locked On stays in the first column in both layouts.
            Grid.SetColumn(SectionLockedOnBorder, 0);

            // Three cards: Target Bias in the middle, Elapsed Time third, 50-unit spacing.
            if (showTargetBias)
            {
                Grid.SetColumn(SectionTargetBiasPanel, 1);
                Grid.SetColumn(SectionElapsedTimeBorder, 2);
                SectionResultsRow.ColumnSpacing = SectionResultsThreeCardSpacing;
                return;
            }

            // Two-card layout: Locked On and Elapsed Time
            Grid.SetColumn(SectionElapsedTimeBorder, 1);
            SectionResultsRow.ColumnSpacing = SectionResultsTwoCardSpacing;
        }

        private void PopulateSectionTargetBias(RCFullModeSectionResult? section)
        {
            // All three target-bias values must be present; if any is missing the panel hides and
            // the row falls back to two cards.
            if (section == null || section.TargetBiasAzimuth == null || section.TargetBiasMain == null || section.TargetBiasDifference == null)
            {
                SectionTargetBiasPanel.Visibility = Visibility.Collapsed;
                AdjustSectionResultCardPositions(showTargetBias: false);
                return;
            }

            // The limit is strict: a difference equal to the limit is red. Azimuth and main values
            // are shown as whole percentages with the same color.
            var tbColor = section.TargetBiasDifference.Value < RCSettings.Instance.TargetBiasRatioLimit ? hudGreenBrush : hudRedBrush;

            SectionTargetBiasTitle.Foreground = tbColor;
            SectionAzimuthLabel.Foreground = tbColor;
            SectionMainLabel.Foreground = tbColor;
            SectionAzimuthValue.Text = $"{section.TargetBiasAzimuth.Value}%";
            SectionAzimuthValue.Foreground = tbColor;
            SectionMainValue.Text = $"{section.TargetBiasMain.Value}%";
            SectionMainValue.Foreground = tbColor;
            SectionTargetBiasDivider.Stroke = tbColor;
            SectionTargetBiasVerticalDivider.Stroke = tbColor;
            SectionTargetBiasDivider.StrokeDashArray = new DoubleCollection { 5, 5 };
            SectionTargetBiasVerticalDivider.StrokeDashArray = new DoubleCollection { 5, 5 };
            SectionTargetBiasPanel.BorderBrush = tbColor;
            SectionTargetBiasPanel.Visibility = Visibility.Visible;
            AdjustSectionResultCardPositions(showTargetBias: true);
        }

        private RCFullModeSectionResult? GetPrimarySection(FullResultsTab tab)
        {
            // Overall is never passed in by the code shown; the default arm returns the Combo
            // section.
            return tab switch
            {
                FullResultsTab.Throttle => fullModeData.ThrottleSection,
                FullResultsTab.Joystick => fullModeData.JoystickSection,
                FullResultsTab.Combo => fullModeData.ComboSection,
                FullResultsTab.Listen => fullModeData.ListeningSection,
                FullResultsTab.Emergency => fullModeData.EmergencySection,
                _ => fullModeData.ComboSection
            };
        }

        private SolidColorBrush GetPercentageColor(int percentage, RCTrainingMode mode)
        {
            // Thresholds are inclusive: Joystick passes at 60, Throttle at 70, and every other
            // mode at 30, so a Joystick score of 60 is green and 59 is red.
            bool passed = mode switch
            {
                RCTrainingMode.Joystick => percentage >= 60,
                RCTrainingMode.Throttle => percentage >= 70,
                _ => percentage >= 30
            };

            return passed ? hudGreenBrush : hudRedBrush;
        }

        private static string GetModeLabel(RCTrainingMode mode)
        {
            return mode switch
            {
                RCTrainingMode.Joystick => "JOYSTICK",
                RCTrainingMode.Throttle => "THROTTLE",
                _ => "COMBO"
            };
        }

        private static string GetLockedOnLabel(string modeLabel, int score)
        {
            // Produces three lines, for example "Locked On\n42% of\n(COMBO)".
            return $"Locked On\n{score}% of\n({modeLabel})";
        }

        private SolidColorBrush GetDltColor(double dltScore)
        {
            // Inclusive threshold: 80 is green, 79.9 red.
            return dltScore >= 80 ? hudGreenBrush : hudRedBrush;
        }

        private SolidColorBrush GetEmergencySummaryColor(RCFullModeSectionResult? section)
        {
            var sessions = section?.EmergencySessions;
            // No sessions counts as green; one incorrect session is enough for red.
            if (sessions == null || sessions.Count == 0)
                return hudGreenBrush;

            foreach (var session in sessions)
            {
                if (!session.WasCorrect)
                    return hudRedBrush;
            }

            return hudGreenBrush;
        }

        private SolidColorBrush GetEmergencyTimeColor(double reactionTime)
        {
            var settings = RCSettings.Instance;

            // The green threshold is checked first, so it wins where both bounds allow; both
            // bounds are inclusive, and anything above the orange one is red.
            if (reactionTime <= settings.EmergencyGreenThreshold)
                return hudGreenBrush;

            if (reactionTime <= settings.EmergencyOrangeThreshold)
                return hudOrangeBrush;

            return hudRedBrush;
        }

        private static string FormatTime(int totalSeconds)
        {
            // Negative times show as 00:00. Minutes never roll into hours: 125 gives "02:05" and
            // 3600 gives "60:00".
            int clamped = Math.Max(0, totalSeconds);
            int minutes = clamped / 60;
            int seconds = clamped % 60;
            return $"{minutes:D2}:{seconds:D2}";
        }

        private void StartEntranceAnimation()
        {
            // Runs the entrance storyboard only if the resource is a Storyboard; otherwise the
            // view appears without animation.
            if (Resources["EntranceAnimation"] is Storyboard storyboard)
                storyboard.Begin();
        }

        private void OnResultPreviewKeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
        {
            var key = e.Key;
            // Marking these keys handled in the tunneling preview stops them from reaching focused
            // controls inside this view.
            if (key == VirtualKey.Space || key == VirtualKey.Enter || key == VirtualKey.Escape || key == VirtualKey.Delete)
            {
                e.Handled = true;
            }
        }

        private void OnDoneButtonClick(object sender, RoutedEventArgs e)
        {
            SoundManager.Instance?.PlayLSKToggle();

            // While help is open, Done closes the help overlay and stays on this view; a second
            // press navigates back.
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
            SelectTab(FullResultsTab.Overall);
        }

        private void OnThrottleTabClick(object sender, RoutedEventArgs e)
        {
            SelectTab(FullResultsTab.Throttle);
        }

        private void OnJoystickTabClick(object sender, RoutedEventArgs e)
        {
            SelectTab(FullResultsTab.Joystick);
        }

        private void OnComboTabClick(object sender, RoutedEventArgs e)
        {
            SelectTab(FullResultsTab.Combo);
        }

        private void OnListenTabClick(object sender, RoutedEventArgs e)
        {
            // If the listening block is excluded, SelectTab turns this into a switch to Overall.
            SelectTab(FullResultsTab.Listen);
        }

        private void OnEmergencyTabClick(object sender, RoutedEventArgs e)
        {
            SelectTab(FullResultsTab.Emergency);
        }
    }
}
