/*
 * Shows the end-of-run results of an RC training session inside an MFD-style frame, and returns
 * control to the host through callbacks supplied by the caller. The constructor builds the frame
 * and its decorative LSK buttons, stores the run data, fills and colors the score cards, and
 * starts the entrance storyboard. It then launches the database save and the review check without
 * awaiting them. Each card is colored green, orange or red by comparing the run's values with
 * fixed limits or limits read from RCSettings.Instance. Cards are positioned last, once the
 * training mode has decided which of them appear.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Input;
using Windows.System;
using System;
using System.Threading.Tasks;
using QuadeLia.Views.Tests.PBM.RCSimulator.Models;
using QuadeLia.Views.Tests.PBM.RCSimulator.Services;

namespace QuadeLia.Views.Tests.PBM.RCSimulator
{
    /// <summary>
    /// Results view for RC training - MFD HUD style with LSK buttons, matching UAV result view.
    /// </summary>
    public sealed partial class RCResultView : UserControl
    {
        /// <summary>
        /// Null means no run data, in which case ProcessResults and the save both return early and
        /// the cards keep their XAML defaults.
        /// </summary>
        private readonly RCGameData? gameData;
        /// <summary>
        /// Both callbacks are only ever invoked through null-conditional calls, so a null here
        /// makes the matching action do nothing.
        /// </summary>
        private readonly Action? onNavigateBack;
        private readonly Action? onPlayAgain;
        // MFD dimensions
        private const double FIXED_WIDTH = 1600;
        private const double FIXED_HEIGHT = 1000;
        private const double BASE_BUTTON_SIZE = 55.0;
        private const double BORDER_OFFSET_DISTANCE = 10.0;
        private const double BUTTON_SPACING = 65.0;
        private const double TOP_BORDER_HEIGHT = 50;
        private const double LEFT_BORDER_WIDTH = 47;
        private const double RIGHT_BORDER_WIDTH = 47;
        private const double RESULTS_CANVAS_WIDTH = 1400;
        private const double LOCKED_ON_CARD_WIDTH = 350;
        private const double BIAS_CARD_WIDTH = 340;
        private const double ELAPSED_TIME_CARD_WIDTH = 300;
        /// <summary>
        /// All three brushes are fully opaque and are shared by every card that uses them, so one
        /// instance per color is enough.
        /// </summary>
        private readonly SolidColorBrush hudGreenBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 75, 241, 0));
        private readonly SolidColorBrush hudRedBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 201, 22, 0));
        private readonly SolidColorBrush hudOrangeBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 236, 140, 11));

        public RCResultView(RCGameData? testData, Action navigateBack, Action playAgain)
        {
            // InitializeComponent must run first because every later step touches named XAML
            // elements such as the borders and the LSK containers.
            this.InitializeComponent();
            // Preview events tunnel, so this handler sees a key before any focused child control
            // does.
            this.PreviewKeyDown += OnResultPreviewKeyDown;
            SetupMFDFrameAndLSKButtons();
            // The call is deferred to Loaded so it runs once the control is in the visual tree
            // rather than during construction.
            this.Loaded += (_, _) => QuadeLia.Services.PbmEncryptedImageService.ApplyEncryptedSources(this);
            // The fields are assigned before ProcessResults because that method reads gameData and
            // returns immediately when it is null.
            gameData = testData;
            onNavigateBack = navigateBack;
            onPlayAgain = playAgain;

            ProcessResults();
            StartEntranceAnimation();
            // The task is discarded, so SaveResultsToDatabase catches its own exceptions;
            // otherwise a failure would go unobserved.
            _ = SaveResultsToDatabase(); // Fire and forget
            _ = CheckForAppReview(); // Check if we should prompt for review
        }

        /// <summary>
        /// Sets the frame's fixed border sizes and the pixel offsets of the three button strips;
        /// none of it depends on the run data.
        /// </summary>
        private void SetupMFDFrameAndLSKButtons()
        {
            // Configure borders
            TopBorder.Height = TOP_BORDER_HEIGHT;
            TopBorder.Margin = new Thickness(0, 0, 46, 0); // 46 = right border width for proper corner curve
            LeftBorder.Width = LEFT_BORDER_WIDTH;
            RightBorder.Width = RIGHT_BORDER_WIDTH;
            RightBorderInner.Margin = new Thickness(0, 47, 0, 0); // Offset by top border height to avoid overlap
            // Position button containers INSIDE the borders
            // Top: after 57px offset from left edge, slight upward adjustment
            var topOffset = -15.0;
            // The 57 left margin starts the top strip just past the left border, and the -15 top
            // margin lifts it toward the top edge.
            TopLSKButtons.Margin = new Thickness(57, topOffset, 0, 0);
            // Left: lowered with subtle outward push
            var leftOffset = -18.0;
            var leftTop = 60;
            LeftLSKButtons.Margin = new Thickness(leftOffset, leftTop, 0, 0);
            // Right: same top offset as the left column
            var rightOffset = 1563;
            // The right column is placed with a left margin of 1563 in the 1600-wide frame, on the
            // same 60 top offset as the left column.
            RightLSKButtons.Margin = new Thickness(rightOffset, leftTop, 0, 0);
            // Populate LSK buttons
            PopulateLSKButtons();
        }

        /// <summary>
        /// The strips are cleared first so calling this again rebuilds them instead of appending
        /// duplicates.
        /// </summary>
        private void PopulateLSKButtons()
        {
            // Top row
            TopLSKButtons.Items.Clear();
            LeftLSKButtons.Items.Clear();
            RightLSKButtons.Items.Clear();
            var top = 1486;
            var buttonWidth = 120; // 55px button + 65px spacing
            // Count is how many 120-pixel slots fit, with one extra spacing added because the last
            // button has none: (1486 + 65) / 120 = 12.9, truncated to 12 buttons. Max keeps at
            // least one.
            var topLSKCount = System.Math.Max(1, (int)((top + BUTTON_SPACING) / buttonWidth));

            for (int i = 0; i < topLSKCount; i++)
            {
                var isLast = (i == topLSKCount - 1);
                var spacing = isLast ? 0.0 : BUTTON_SPACING;
                TopLSKButtons.Items.Add(CreateLSKButton(true, spacing));
            }
            // Side columns
            var bottom = 930;
            var sideBtnWidth = 120;
            // Same formula for each side column: (930 + 65) / 120 = 8.3, giving 8 buttons per
            // side.
            var bottomLSKCount = System.Math.Max(1, (int)((bottom + BUTTON_SPACING) / sideBtnWidth));
            // Left: rotate facing outward (left edge)
            for (int i = 0; i < bottomLSKCount; i++)
            {
                var isLast = (i == bottomLSKCount - 1);
                var spacing = isLast ? 0.0 : BUTTON_SPACING;
                LeftLSKButtons.Items.Add(CreateLSKButton(false, spacing, rotateLeft: true));
            }
            // Right: keep inward orientation
            for (int i = 0; i < bottomLSKCount; i++)
            {
                var isLast = (i == bottomLSKCount - 1);
                var spacing = isLast ? 0.0 : BUTTON_SPACING;
                RightLSKButtons.Items.Add(CreateLSKButton(false, spacing));
            }
        }

        /// <summary>
        /// The buttons are purely visual: hit testing and tab stops are off, so they can neither be
        /// clicked nor focused.
        /// </summary>
        private Button CreateLSKButton(bool isTopRow, double trailingSpacing, bool rotateLeft = false)
        {
            var btn = new Button
            {
                Style = (Style)this.Resources["MFDLSKButtonStyle"],
                Width = BASE_BUTTON_SIZE,
                Height = BASE_BUTTON_SIZE,
                IsHitTestVisible = false,
                IsTabStop = false
            };
            // The top row flows horizontally, so its gap goes in the right margin; the side
            // columns flow vertically, so their gap goes in the bottom margin.
            if (isTopRow)
                btn.Margin = new Thickness(0, 0, trailingSpacing, 0);
            else
                btn.Margin = new Thickness(0, 0, 0, trailingSpacing);
            // Top row: rotate -90 degrees
            // Left side: rotate 180 degrees
            // Right side: no rotation
            var center = BASE_BUTTON_SIZE / 2.0;
            // Rotating about the center (27.5, 27.5) turns each 55-pixel button in place without
            // shifting its layout slot. Right-column buttons get no transform at all.
            if (isTopRow)
            {
                btn.RenderTransform = new Microsoft.UI.Xaml.Media.RotateTransform
                {
                    Angle = -90,
                    CenterX = center,
                    CenterY = center
                };
            }
            else if (rotateLeft)
            {
                btn.RenderTransform = new Microsoft.UI.Xaml.Media.RotateTransform
                {
                    Angle = 180,
                    CenterX = center,
                    CenterY = center
                };
            }
            return btn;
        }

        /// <summary>
        /// Combo uses fixed left positions for three cards. The other modes spread two cards with
        /// equal gaps across the 1400-wide canvas.
        /// </summary>
        private void AdjustCardPositions(RCTrainingMode trainingMode)
        {
            if (trainingMode == RCTrainingMode.Combo)
            {
                // Three-card layout for COMBO
                Canvas.SetLeft(LockedOnBorder, 0);
                Canvas.SetLeft(TargetBiasPanel, 530);
                Canvas.SetLeft(ElapsedTimeBorder, 1100);
            }
            else
            {
                // Two-card layout for THROTTLE and JOYSTICK
                var totalCardWidth = 650;
                // 1400 - 650 (the 350 and 300 card widths) leaves 750, so each of the three gaps
                // is 250. The locked-on card starts at 250, the elapsed-time card at 250 + 350 +
                // 250 = 850, and it ends at 1150, leaving a final 250 gap.
                var totalSpacing = RESULTS_CANVAS_WIDTH - totalCardWidth;
                var spacing = totalSpacing / 3;
                Canvas.SetLeft(LockedOnBorder, spacing);
                Canvas.SetLeft(ElapsedTimeBorder, spacing + LOCKED_ON_CARD_WIDTH + spacing);
            }
        }

        private void ProcessResults()
        {
            // Without data nothing is filled in, no sound plays and card positions stay as
            // declared in XAML.
            if (gameData == null) return;
            var settings = RCSettings.Instance;
            // Always display main percentage
            DisplayMainScores();
            // Display optional sections based on available data
            // Only show Target Bias for Combo mode
            if (gameData.TrainingMode == RCTrainingMode.Combo &&
                gameData.TargetBiasAzimuth.HasValue &&
                gameData.TargetBiasMain.HasValue)
            {
                // Target bias is shown only in Combo and only when both nullable values are
                // present, which lets DisplayTargetBias format them directly.
                DisplayTargetBias();
            }
            if (gameData.IsEmergencyDataAvailable)
            {
                DisplayEmergencyData();
            }
            if (gameData.IsDLTDataAvailable)
            {
                DisplayDLTScore();
            }
            // The sound is chosen by gameData.IsPassing(), independently of the per-card colors.
            PlayResultSound();

            // Adjust card positions based on training mode
            AdjustCardPositions(gameData.TrainingMode);
        }

        /// <summary>
        /// Modes without a named arm fall back to the upper-cased enum name. For 85 percent in
        /// Combo the card reads "Locked ON", "85% of", "the time", "(COMBO)" on four lines.
        /// </summary>
        private void DisplayMainScores()
        {
            // Show training mode in the percentage card
            var trainingModeString = gameData.TrainingMode switch
            {
                RCTrainingMode.Throttle => "THROTTLE",
                RCTrainingMode.Joystick => "JOYSTICK",
                RCTrainingMode.Combo => "COMBO",
                _ => gameData.TrainingMode.ToString().ToUpperInvariant()
            };

            LockedOnText.Text = $"Locked ON\n{gameData.TimeOnTGTPercentageInteger}% of\nthe time\n({trainingModeString})";
            var percentageColor = GetPercentageColor(gameData.TimeOnTGTPercentageInteger, gameData.TrainingMode);
            LockedOnBorder.BorderBrush = percentageColor;
            LockedOnText.Foreground = percentageColor;
            ElapsedTimeText.Text = "ELAPSED\nTIME\n" + gameData.GetFormattedTimeUsed();
        }

        private void DisplayTargetBias()
        {
            TargetBiasPanel.Visibility = Visibility.Visible;
            AzimuthValue.Text = $"{gameData.TargetBiasAzimuth}%";
            MainValue.Text = $"{gameData.TargetBiasMain}%";
            // One pass or fail decision colors every element of the bias card, so the title,
            // dividers, labels and values always match.
            var biasBrush = gameData.IsTargetBiasAcceptable() ? hudGreenBrush : hudRedBrush;
            var isPassing = gameData.IsTargetBiasAcceptable();
            TargetBiasPanel.BorderBrush = biasBrush;
            TargetBiasTitle.Foreground = biasBrush;
            TargetBiasDivider.Stroke = biasBrush;
            TargetBiasVerticalDivider.Stroke = biasBrush;
            AzimuthLabel.Foreground = biasBrush;
            AzimuthValue.Foreground = biasBrush;
            MainLabel.Foreground = biasBrush;
            MainValue.Foreground = biasBrush;
        }

        private void DisplayEmergencyData()
        {
            EmergencyDataPanel.Visibility = Visibility.Visible;
            // Match UAV presentation
            EmergencyPresentedText.Text = "Emergency\nPresented:\n" + gameData.EmergencyPresented;
            // The cast truncates the displayed seconds, so 2.9 is shown as 2, while the color
            // check below uses the unrounded value.
            EmergencyTimeText.Text = $"Emergency\nResponse Time:\n{(int)gameData.EmergencyReactionTime} sec(s)";
            var timeColor = GetEmergencyTimeColor(gameData.EmergencyReactionTime);
            EmergencyTimeBorder.BorderBrush = timeColor;
            EmergencyTimeText.Foreground = timeColor;
            var correctText = (gameData.WasEmergencyResponseCorrect ? "Correct" : "Incorrect");
            EmergencyResponseText.Text = "Emergency\nResponse:\n" + correctText;
            var correctBrush = gameData.WasEmergencyResponseCorrect ? hudGreenBrush : hudRedBrush;
            EmergencyResponseBorder.BorderBrush = correctBrush;
            EmergencyResponseText.Foreground = correctBrush;
        }

        private void DisplayDLTScore()
        {
            DLTScorePanel.Visibility = Visibility.Visible;
            // The text shows the score rounded to a whole number, and GetDltColor receives the raw
            // double.
            DLTScoreText.Text = $"DLT Score:\n{(int)System.Math.Round(gameData.DLTScore)}%";
            var dltColor = GetDltColor(gameData.DLTScore);
            DLTScorePanel.BorderBrush = dltColor;
            DLTScoreText.Foreground = dltColor;
        }

        private SolidColorBrush GetDltColor(double dltScore)
        {
            // A score of exactly 80 counts as green.
            return (dltScore >= 80) ? hudGreenBrush : hudRedBrush;
        }

        private SolidColorBrush GetPercentageColor(int percentage, RCTrainingMode mode)
        {
            var settings = RCSettings.Instance;
            // Each mode has its own minimum from RCSettings, and a score equal to that minimum
            // passes. Any mode not listed is treated as failing and shows red.
            bool isPassing = mode switch
            {
                RCTrainingMode.Combo => percentage >= settings.MinPassingScoreCombo,
                RCTrainingMode.Throttle => percentage >= settings.MinPassingScoreThrottle,
                RCTrainingMode.Joystick => percentage >= settings.MinPassingScoreJoystick,
                _ => false
            };
            return isPassing ? hudGreenBrush : hudRedBrush;
        }

        private SolidColorBrush GetEmergencyTimeColor(double reactionTime)
        {
            var settings = RCSettings.Instance;
            // The arms are tested in order and the first match wins. With a green limit of 3 and
            // an orange limit of 5, a 4-second reaction skips green and comes out orange, and 6
            // seconds comes out red.
            return reactionTime switch
            {
                _ when reactionTime <= settings.EmergencyGreenThreshold => hudGreenBrush,
                _ when reactionTime <= settings.EmergencyOrangeThreshold => hudOrangeBrush,
                _ => hudRedBrush
            };
        }

        private async Task SaveResultsToDatabase()
        {
            try
            {
                if (gameData == null)
                {
                    return;
                }

                var dataService = new RCDataService();
                var saved = await dataService.SaveTestResultAsync(gameData);
                // Listeners are notified only when the service reports a successful save; a false
                // result is silent.
                if (saved)
                {
                    App.NotifyUserProgressDataChanged();
                }

            }
            catch (Exception ex)
            {
                // Errors are written only to debug output and swallowed, so a failed save never
                // reaches the user or the constructor.
                System.Diagnostics.Debug.WriteLine($"Detailed error: {ex}");
                System.Diagnostics.Debug.WriteLine($"Stack trace: {ex.StackTrace}");
            }
        }

        /// <summary>
        /// Checks if we should prompt the user for an app review after a good test result.
        /// </summary>
        private async Task CheckForAppReview()
        {
            try
            {
                if (gameData == null)
                    return;
                // Only a passing run reaches the 1.5-second wait; any exception is logged to debug
                // output and swallowed.
                if (gameData.IsPassing())
                {
                    await Task.Delay(1500);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error checking for app review: {ex.Message}");
            }
        }

        private void PlayResultSound()
        {
            // The sound manager comes from the UAV simulator's services, and the null-conditional
            // calls keep the view silent when no instance exists.
            var soundManager = UAVSimulator.Services.SoundManager.Instance;
            if (gameData.IsPassing())
            {
                soundManager?.PlayCorrect();
            }
            else
            {
                soundManager?.PlayIncorrect();
            }
        }

        private void StartEntranceAnimation()
        {
            // The as-cast yields null when the resource is not a Storyboard, and the
            // null-conditional Begin then skips the animation.
            var storyboard = this.Resources["EntranceAnimation"] as Storyboard;
            storyboard?.Begin();
        }

        // Prevent Space/Enter/Esc/Delete from triggering native Page back navigation
        private void OnResultPreviewKeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
        {
            switch (e.Key)
            {
                case Windows.System.VirtualKey.Space:
                case Windows.System.VirtualKey.Enter:
                case Windows.System.VirtualKey.Escape:
                case Windows.System.VirtualKey.Delete:
                    // Marking the event handled stops it from reaching child controls and the host
                    // page. Keys other than these four pass through unchanged.
                    e.Handled = true;
                    break;
            }
        }

        private void OnDoneButtonClick(object sender, RoutedEventArgs e)
        {
            // The toggle sound plays before the callback, so the host may replace this view right
            // after the click sound starts.
            UAVSimulator.Services.SoundManager.Instance?.PlayLSKToggle();
            HandleNavigateBack();
        }

        private void OnHelpButtonClick(object sender, RoutedEventArgs e)
        {
            UAVSimulator.Services.SoundManager.Instance?.PlayLSKToggle();
            // Show the Help overlay
            HelpOverlay.Visibility = Visibility.Visible;
        }

        private void OnHelpBackClick(object sender, RoutedEventArgs e)
        {
            UAVSimulator.Services.SoundManager.Instance?.PlayLSKToggle();
            // Hide the overlay and return to Results
            HelpOverlay.Visibility = Visibility.Collapsed;
        }

        private void HandleNavigateBack()
        {
            // Navigation is delegated to the host; this view does not remove itself from the tree.
            onNavigateBack?.Invoke();
        }

        private void HandlePlayAgain()
        {
            onPlayAgain?.Invoke();
        }
    }
}
