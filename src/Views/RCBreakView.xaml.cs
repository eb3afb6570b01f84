/*
 * Runs a break screen between test sections. A stopwatch counts the break upward once per second.
 * The continue action leads to one of two things: a caller-supplied hook, or a 3-2-1 countdown
 * that ends by invoking the completion callback. When enabled, a headphone check that plays
 * left-ear and right-ear samples comes first. Both timers are DispatcherTimers, so every tick runs
 * on the UI thread, and two flags stop repeat clicks from restarting the sequence. The constructor
 * also lays out rows of non-interactive LSK buttons around the frame.
 */
using QuadeLia.Services;
using System;
using System.Linq;
using Windows.System;
using Windows.UI.Core;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Shapes;
using QuadeLia.Views.Tests.PBM.UAVSimulator.Services;
using QuadeLia.Views.Tests.PBM.RCSimulator.Models;

namespace QuadeLia.Views
{
    public sealed partial class RCBreakView : UserControl
    {
        /// <summary>
        /// Invoked from the countdown tick when the value reaches zero, after that timer has
        /// already been stopped.
        /// </summary>
        private readonly Action onBreakComplete;
        private readonly SoundManager soundManager = SoundManager.Instance;
        private readonly DispatcherTimer stopwatchTimer;
        private readonly DispatcherTimer finalCountdownTimer;
        /// <summary>
        /// Only the stopwatch tick advances this. The mm:ss display lets minutes grow past two
        /// digits.
        /// </summary>
        private int elapsedBreakSeconds;
        /// <summary>
        /// Reset to 3 in StartFinalCountdown, so an earlier value never carries over.
        /// </summary>
        private int finalCountdownValue = 3;
        /// <summary>
        /// Set once and never cleared, so the countdown can run at most once per view instance.
        /// </summary>
        private bool hasStartedFinalCountdown;

        private const double FIXED_WIDTH = 1600;
        private const double FIXED_HEIGHT = 1000;
        private const double BASE_BUTTON_SIZE = 55;
        private const double BORDER_OFFSET_DISTANCE = 10;
        private const double BUTTON_SPACING = 65;
        private const double TOP_BORDER_HEIGHT = 50;
        private const double RIGHT_BORDER_WIDTH = 47;
        private const int FinalCountdownStart = 3;

        /// <summary>
        /// True while the samples play, so continue clicks during the check are ignored.
        /// </summary>
        private bool isHeadphoneCheckInProgress;
        private readonly bool headphoneCheckBeforeCountdown;
        /// <summary>
        /// When set, continue freezes the UI and calls this instead of counting down. The countdown
        /// then starts only through BeginFinalCountdown.
        /// </summary>
        private readonly Action? onBeforeFinalCountdown;

        public RCBreakView(
            int completedSectionNumber,
            QuadeLia.Views.Tests.PBM.RCSimulator.Models.RCTrainingMode nextMode,
            Action onBreakComplete,
            int totalSections = 3,
            bool useBlockLabel = false,
            RCFullBlockKind? fullModeNextBlock = null,
            int? fullModeNextBlockNumber = null,
            bool headphoneCheckBeforeCountdown = false,
            Action? onBeforeFinalCountdown = null)
        {
            this.InitializeComponent();
            // PreviewKeyDown sees keys before child controls, so the swallowed keys never reach
            // the continue button.
            PreviewKeyDown += OnBreakPreviewKeyDown;
            this.onBreakComplete = onBreakComplete;
            this.headphoneCheckBeforeCountdown = headphoneCheckBeforeCountdown;
            this.onBeforeFinalCountdown = onBeforeFinalCountdown;

            SetupMFDFrameAndLSKButtons();
            Loaded += (_, _) => PbmEncryptedImageService.ApplyEncryptedSources(this);

            stopwatchTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            stopwatchTimer.Tick += OnStopwatchTick;

            finalCountdownTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            finalCountdownTimer.Tick += OnFinalCountdownTimerTick;

            // A totalSections of 0 or less is treated as 1, which keeps the Clamp bounds valid.
            var totalBlocks = Math.Max(1, totalSections);
            // Example: with block labels and a next block number of 3 out of 4, the completed
            // block shown is 2. Without block labels, a completedSectionNumber of 5 with 3 total
            // shows 3.
            var displayBlockNumber = useBlockLabel && fullModeNextBlockNumber.HasValue
                ? Math.Clamp(fullModeNextBlockNumber.Value - 1, 1, totalBlocks)
                : Math.Clamp(completedSectionNumber, 1, totalBlocks);
            var unitLabel = useBlockLabel ? "BLOCK" : "SECTION";
            CompletedSectionText.Text = $"{unitLabel} {displayBlockNumber} OF {totalBlocks} COMPLETE";
            UpNextText.Text = useBlockLabel && fullModeNextBlock.HasValue
                ? $"UP NEXT: {RCFullProfile.GetFullModeUpNextLabel(fullModeNextBlock.Value)}"
                : $"UP NEXT: {GetTrainingModeLabel(nextMode)}";
            // Shows 00:00 before the first tick, which comes one second after Start.
            UpdateStopwatchText();

            stopwatchTimer.Start();
        }

        private void OnContinueButtonClick(object sender, RoutedEventArgs e)
        {
            // Ignores clicks once the countdown or the headphone check has begun.
            if (hasStartedFinalCountdown || isHeadphoneCheckInProgress)
            {
                return;
            }

            if (headphoneCheckBeforeCountdown)
            {
                // The task is discarded; its own try/finally ensures the flow continues even if
                // the samples fail.
                _ = RunHeadphoneCheckThenFinalCountdownAsync();
                return;
            }

            ProceedAfterPreCountdownSteps();
        }

        public void BeginFinalCountdown() => StartFinalCountdown();

        private void OnBreakPreviewKeyDown(object sender, KeyRoutedEventArgs e)
        {
            // Swallow Enter, Escape, Space and Delete while the break screen is shown.
            if (e.Key is VirtualKey.Enter
                or VirtualKey.Escape
                or VirtualKey.Space
                or VirtualKey.Delete)
            {
                e.Handled = true;
            }
        }

        private void SetupMFDFrameAndLSKButtons()
        {
            TopBorder.Height = TOP_BORDER_HEIGHT;
            // The right margin stops the top border one pixel short of the right border's full
            // width, so the two overlap slightly.
            TopBorder.Margin = new Thickness(0, 0, RIGHT_BORDER_WIDTH - 1, 0);
            RightBorder.Width = RIGHT_BORDER_WIDTH;
            RightBorderInner.Margin = new Thickness(0, RIGHT_BORDER_WIDTH, 0, 0);

            double topLSKDistanceFromLeftBorder = BORDER_OFFSET_DISTANCE;
            double topLSKDistanceFromTopBorder = -15;
            TopLSKButtons.Margin = new Thickness(topLSKDistanceFromLeftBorder, topLSKDistanceFromTopBorder, 0, 0);

            double rightLSKDistanceFromLeftBorder = 1563;
            double rightLSKDistanceFromTopBorder = 60;
            RightLSKButtons.Margin = new Thickness(rightLSKDistanceFromLeftBorder, rightLSKDistanceFromTopBorder, 0, 0);

            PopulateLSKButtons();
        }

        private void PopulateLSKButtons()
        {
            TopLSKButtons.Items.Clear();
            RightLSKButtons.Items.Clear();

            const double topFrameWidth = 1533;
            const double topButtonStride = BASE_BUTTON_SIZE + BUTTON_SPACING;
            // Every button carries trailing spacing, so n buttons need n*55 + (n-1)*65 pixels.
            // Example: (1533 + 65) / 120 = 13.3, giving 13 buttons.
            int topButtonCount = Math.Max(1, (int)((topFrameWidth + BUTTON_SPACING) / topButtonStride));

            for (int i = 0; i < topButtonCount; i++)
            {
                TopLSKButtons.Items.Add(CreateLSKButton(isTopRow: true));
            }

            const double rightFrameHeight = 930;
            const double rightButtonStride = BASE_BUTTON_SIZE + BUTTON_SPACING;
            // Same rule vertically: (930 + 65) / 120 = 8.3, giving 8 buttons.
            int rightButtonCount = Math.Max(1, (int)((rightFrameHeight + BUTTON_SPACING) / rightButtonStride));

            for (int i = 0; i < rightButtonCount; i++)
            {
                RightLSKButtons.Items.Add(CreateLSKButton(isTopRow: false));
            }
        }

        private Button CreateLSKButton(bool isTopRow)
        {
            var button = new Button
            {
                Style = (Style)Resources["MFDLSKButtonStyle"],
                Width = BASE_BUTTON_SIZE,
                Height = BASE_BUTTON_SIZE,
                IsHitTestVisible = false,
                IsTabStop = false,
                Margin = isTopRow ? new Thickness(0, 0, BUTTON_SPACING, 0) : new Thickness(0, 0, 0, BUTTON_SPACING)
            };

            if (isTopRow)
            {
                // 27.5 is half the 55-pixel button size, so the -90 degree rotation turns the
                // button about its centre.
                double cornerCut = 27.5;
                button.RenderTransform = new RotateTransform
                {
                    Angle = -90,
                    CenterX = cornerCut,
                    CenterY = cornerCut
                };
            }

            return button;
        }

        private void OnStopwatchTick(object? sender, object e)
        {
            elapsedBreakSeconds += 1;
            UpdateStopwatchText();
        }

        private void OnFinalCountdownTimerTick(object? sender, object e)
        {
            // Starting from 3, the ticks show 2 and then 1 with a beep each. The third tick
            // reaches 0 and completes.
            finalCountdownValue -= 1;

            if (finalCountdownValue > 0)
            {
                FinalCountdownText.Text = finalCountdownValue.ToString();
                soundManager.PlayBeep();
                return;
            }

            finalCountdownTimer.Stop();
            onBreakComplete?.Invoke();
        }

        /// <summary>Stops stopwatch and freezes chrome before sequester or final countdown numbers.</summary>
        private void FreezeBreakInteractiveUi()
        {
            // Every exit path from the break calls this before going on, so the stopwatch freezes
            // and continue disappears first.
            stopwatchTimer.Stop();
            ContinueButton.IsEnabled = false;
            ContinueButton.Visibility = Visibility.Collapsed;
            BreakStopwatchText.Visibility = Visibility.Collapsed;
        }

        /// <summary>After optional headphone check: sequester (orchestrator) or final countdown only.</summary>
        private void ProceedAfterPreCountdownSteps()
        {
            // The hook takes the place of the countdown here. Nothing on this path calls
            // StartFinalCountdown.
            if (onBeforeFinalCountdown != null)
            {
                FreezeBreakInteractiveUi();
                onBeforeFinalCountdown();
                return;
            }

            StartFinalCountdown();
        }

        private void StartFinalCountdown()
        {
            // This guard makes BeginFinalCountdown and a continue click harmless if both happen.
            if (hasStartedFinalCountdown)
            {
                return;
            }

            hasStartedFinalCountdown = true;
            FreezeBreakInteractiveUi();
            // Removing the handler before adding it leaves exactly one subscription, so each tick
            // decrements only once.
            EnsureFinalCountdownTimerSubscribed();
            finalCountdownValue = 3;
            FinalCountdownText.Text = finalCountdownValue.ToString();
            FinalCountdownText.Visibility = Visibility.Visible;

            // The beep for 3 sounds immediately; the ticks supply the beeps for 2 and 1.
            soundManager.PlayBeep();
            finalCountdownTimer.Start();
        }

        private void UpdateStopwatchText()
        {
            var minutes = elapsedBreakSeconds / 60;
            var seconds = elapsedBreakSeconds % 60;
            BreakStopwatchText.Text = $"BREAK: {minutes:00}:{seconds:00}";
        }

        private async Task RunHeadphoneCheckThenFinalCountdownAsync()
        {
            isHeadphoneCheckInProgress = true;
            // Freezing happens before the overlay shows, so the stopwatch stops while the samples
            // play.
            FreezeBreakInteractiveUi();
            HeadphoneCheckOverlay.Visibility = Visibility.Visible;

            try
            {
                await PlayHeadphoneCheckSamplesAsync();
            }
            catch (Exception)
            {
            }
            finally
            {
                HeadphoneCheckOverlay.Visibility = Visibility.Collapsed;
                isHeadphoneCheckInProgress = false;
                // Runs whether or not the samples played, which is how the break always moves
                // forward after the check.
                ProceedAfterPreCountdownSteps();
            }
        }

        private async Task PlayHeadphoneCheckSamplesAsync()
        {
            // RunContinuationsAsynchronously keeps the awaiting code from running inline inside
            // TrySetResult.
            var samplesFinished = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

            soundManager.PlayDLTLeftEar();
            // The 750 ms pause separates the left-ear sample from the right-ear sample.
            await Task.Delay(750);

            soundManager.PlayDLTRightEar(() =>
            {
                // The completion callback is marshalled to the UI dispatcher before the task is
                // completed.
                DispatcherQueue.TryEnqueue(() => samplesFinished.TrySetResult());
            });

            // If the right-ear callback never fires, the wait still ends after 2000 ms.
            await Task.WhenAny(samplesFinished.Task, Task.Delay(2000));
            // A short pause after the samples, before the overlay is hidden.
            await Task.Delay(150);
        }

        /// <summary>
        /// Any mode value that is not listed falls back to the COMBO label.
        /// </summary>
        private static string GetTrainingModeLabel(QuadeLia.Views.Tests.PBM.RCSimulator.Models.RCTrainingMode mode) =>
            mode switch
            {
                QuadeLia.Views.Tests.PBM.RCSimulator.Models.RCTrainingMode.Throttle => "THROTTLE",
                QuadeLia.Views.Tests.PBM.RCSimulator.Models.RCTrainingMode.Joystick => "JOYSTICK",
                QuadeLia.Views.Tests.PBM.RCSimulator.Models.RCTrainingMode.Combo => "COMBO",
                QuadeLia.Views.Tests.PBM.RCSimulator.Models.RCTrainingMode.ThreeSections => QuadeLia.Views.Tests.PBM.RCSimulator.Models.RCTrainingModePersistence.GetMenuDisplayText(QuadeLia.Views.Tests.PBM.RCSimulator.Models.RCTrainingMode.ThreeSections),
                _ => "COMBO"
            };

        private void EnsureFinalCountdownTimerSubscribed()
        {
            finalCountdownTimer.Tick -= OnFinalCountdownTimerTick;
            finalCountdownTimer.Tick += OnFinalCountdownTimerTick;
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Stopping both timers on unload ends ticks on a view that is no longer displayed.
            stopwatchTimer.Stop();
            finalCountdownTimer.Stop();
        }
    }
}
