/*
 * Shows the pause screen between two sessions: a running break stopwatch, a pulsing tap-to-start
 * prompt, and a decorative frame of inert side buttons. The constructor sets session labels and
 * starts the stopwatch and pulse timers. Tapping the prompt switches to a three-second countdown,
 * and when it finishes the supplied completion callback runs. SetBreakTimersPaused lets the host
 * freeze and resume whichever timers belong to the current phase, and the hasStartedFinalCountdown
 * flag decides which phase that is.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using QuadeLia.Views.Tests.PBM.UAVSimulator.Services;

namespace QuadeLia.Views;

public sealed partial class DLTBreakView : UserControl
{
    private const double FixedWidth = 1600;
    private const double FixedHeight = 1000;
    private const double BaseButtonSize = 55;
    private const double BorderOffsetDistance = 10;
    private const double ButtonSpacing = 65;
    private const double TopBorderHeight = 50;
    private const double RightBorderWidth = 47;
    private const int FinalCountdownStart = 3;

    /// <summary>
    /// Invoked once the final countdown reaches zero; it may be null, and the tick handler then
    /// just stops the timer.
    /// </summary>
    private readonly Action onBreakComplete;
    private readonly SoundManager soundManager;
    private readonly DispatcherTimer stopwatchTimer;
    private readonly DispatcherTimer finalCountdownTimer;
    private readonly DispatcherTimer tapPulseTimer;

    /// <summary>
    /// Counts stopwatch ticks, one per second, only while the countdown has not started.
    /// </summary>
    private int elapsedBreakSeconds;
    private bool hasStartedFinalCountdown;
    /// <summary>
    /// Decremented once per countdown tick; reaching zero ends the break.
    /// </summary>
    private int finalCountdownValue = FinalCountdownStart;
    /// <summary>
    /// Direction of the prompt's opacity pulse: true while fading in, false while fading out.
    /// </summary>
    private bool tapPulseFadeIn = true;

    public DLTBreakView(int nextSessionNumber, Action onBreakComplete)
    {
        this.InitializeComponent();
        this.onBreakComplete = onBreakComplete;
        this.soundManager = SoundManager.Instance;

        this.SetupMfdFrameAndLskButtons();
        this.Loaded += this.OnLoaded;

        this.stopwatchTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        this.stopwatchTimer.Tick += this.OnStopwatchTick;

        this.finalCountdownTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        this.finalCountdownTimer.Tick += this.OnFinalCountdownTimerTick;

        this.tapPulseTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(50)
        };
        this.tapPulseTimer.Tick += this.OnTapPulseTick;

        // Only two sessions exist, so the input is clamped to 1..2: for 2 the labels read "SESSION
        // 1 OF 2 COMPLETE" and "UP NEXT: SESSION 2"; for 1, or any value below 1, the completed
        // session also shows as 1 because of the Max.
        int boundedNextSession = Math.Clamp(nextSessionNumber, 1, 2);
        int completedSession = Math.Max(1, boundedNextSession - 1);
        this.UpNextText.Text = $"SESSION {completedSession} OF {2} COMPLETE";
        this.SessionStatusText.Text = $"UP NEXT: SESSION {boundedNextSession}";

        // Renders "BREAK: 00:00" before the first tick, which only arrives a second later.
        this.UpdateStopwatchText();
        this.stopwatchTimer.Start();

        this.TapToStartLabel.Opacity = 1.0;
        this.tapPulseTimer.Start();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Runs on Loaded rather than in the constructor, once the control is in the visual tree.
        QuadeLia.Services.PbmEncryptedImageService.ApplyEncryptedSources(this);
    }

    private void SetupMfdFrameAndLskButtons()
    {
        this.TopBorder.Height = TopBorderHeight;
        this.TopBorder.Margin = new Thickness(0, 0, 46, 0);
        this.RightBorder.Width = RightBorderWidth;
        this.RightBorderInner.Margin = new Thickness(0, RightBorderWidth, 0, 0);

        // The row is shifted up by 15 so it overlaps the top border; the right row is placed by an
        // absolute left margin instead.
        double topAdjustmentUp = -15;
        this.TopLSKButtons.Margin = new Thickness(
            BorderOffsetDistance,
            topAdjustmentUp,
            0,
            0);

        double rightAdjustmentRight = 1563;
        double rightAdjustmentDown = 60;
        this.RightLSKButtons.Margin = new Thickness(
            rightAdjustmentRight,
            rightAdjustmentDown,
            0,
            0);

        this.PopulateLskButtons();
    }

    private void PopulateLskButtons()
    {
        this.TopLSKButtons.Items.Clear();
        this.RightLSKButtons.Items.Clear();

        double availableTopWidth = 1533;
        double topItemPitch = BaseButtonSize + ButtonSpacing;
        // Each button takes its size plus a trailing gap, so n buttons with n-1 gaps fit when
        // n*120 - 65 <= width; for 1533 that gives 1598 / 120 = 13 buttons, and the right row gets
        // 995 / 120 = 8.
        int topCapacity = Math.Max(1, (int)((availableTopWidth + ButtonSpacing) / topItemPitch));
        for (int i = 0; i < topCapacity; i++)
        {
            this.TopLSKButtons.Items.Add(this.CreateLskButton(isTopRow: true));
        }

        double availableRightHeight = 930;
        double rightItemPitch = BaseButtonSize + ButtonSpacing;
        int rightCapacity = Math.Max(1, (int)((availableRightHeight + ButtonSpacing) / rightItemPitch));
        for (int i = 0; i < rightCapacity; i++)
        {
            this.RightLSKButtons.Items.Add(this.CreateLskButton(isTopRow: false));
        }
    }

    private Button CreateLskButton(bool isTopRow)
    {
        // Buttons are purely visual: no hit testing and no tab stop, so they never take input or
        // focus.
        Button button = new()
        {
            Style = (Style)this.Resources["MFDLSKButtonStyle"],
            Width = BaseButtonSize,
            Height = BaseButtonSize,
            IsHitTestVisible = false,
            IsTabStop = false,
            Margin = isTopRow
                ? new Thickness(0, 0, ButtonSpacing, 0)
                : new Thickness(0, 0, 0, ButtonSpacing),
        };

        if (isTopRow)
        {
            double center = BaseButtonSize / 2.0;
            // Rotating about the button's own centre turns top-row buttons in place without
            // changing their layout slot.
            button.RenderTransform = new RotateTransform
            {
                Angle = -90,
                CenterX = center,
                CenterY = center,
            };
        }

        return button;
    }

    private void OnTapToStartPressed(object sender, PointerRoutedEventArgs e)
    {
        this.StartFinalCountdownFromInput();
    }

    private void StartFinalCountdownFromInput()
    {
        // Repeated taps after the countdown has begun are ignored here and again inside
        // StartFinalCountdown.
        if (this.hasStartedFinalCountdown)
        {
            return;
        }

        this.StartFinalCountdown();
    }

    public void SetBreakTimersPaused(bool paused)
    {
        if (paused)
        {
            this.stopwatchTimer.Stop();
            this.tapPulseTimer.Stop();
            this.finalCountdownTimer.Stop();
            return;
        }

        // On resume only the current phase's timers restart: the countdown timer while it still
        // has seconds left, otherwise the stopwatch and pulse; once the countdown has hit zero
        // nothing restarts, so the callback cannot fire twice.
        if (this.hasStartedFinalCountdown)
        {
            if (this.finalCountdownValue > 0)
            {
                this.finalCountdownTimer.Start();
            }
        }
        else
        {
            this.stopwatchTimer.Start();
            this.tapPulseTimer.Start();
        }
    }

    private void OnTapPulseTick(object sender, object e)
    {
        if (this.hasStartedFinalCountdown || this.TapToStartLabel.Visibility != Visibility.Visible)
        {
            return;
        }

        // Opacity moves 0.02 per 50 ms tick between 0.3 and 1.0, about 35 ticks or 1.75 s each
        // way; as it starts at 1.0, the first tick turns the pulse toward fading out.
        if (this.tapPulseFadeIn)
        {
            this.TapToStartLabel.Opacity += 0.02;
            if (this.TapToStartLabel.Opacity >= 1.0)
            {
                this.tapPulseFadeIn = false;
            }
        }
        else
        {
            this.TapToStartLabel.Opacity -= 0.02;
            if (this.TapToStartLabel.Opacity <= 0.3)
            {
                this.tapPulseFadeIn = true;
            }
        }
    }

    private void OnStopwatchTick(object sender, object e)
    {
        this.elapsedBreakSeconds++;
        this.UpdateStopwatchText();
    }

    private void OnFinalCountdownTimerTick(object sender, object e)
    {
        this.finalCountdownValue--;

        // From 3, ticks show 2 and 1 with a beep each, and the third tick reaches 0, so the
        // callback runs about three seconds after the tap, with three beeps in all counting the
        // one at start.
        if (this.finalCountdownValue > 0)
        {
            this.FinalCountdownText.Text = this.finalCountdownValue.ToString();
            this.PlayCountdownBeep();
            return;
        }

        this.finalCountdownTimer.Stop();
        this.onBreakComplete?.Invoke();
    }

    private void StartFinalCountdown()
    {
        if (this.hasStartedFinalCountdown)
        {
            return;
        }

        // The flag is set before anything else so the pulse tick and later taps see the countdown
        // phase at once.
        this.hasStartedFinalCountdown = true;
        this.stopwatchTimer.Stop();
        this.tapPulseTimer.Stop();

        this.TapToStartLabel.Visibility = Visibility.Collapsed;
        this.BreakStopwatchText.Visibility = Visibility.Collapsed;

        this.finalCountdownValue = FinalCountdownStart;
        this.FinalCountdownText.Text = this.finalCountdownValue.ToString();
        this.FinalCountdownText.Visibility = Visibility.Visible;

        // Beeps for the initial 3 right away; ticks only beep for the later digits.
        this.PlayCountdownBeep();
        this.finalCountdownTimer.Start();
    }

    private void PlayCountdownBeep()
    {
        this.soundManager?.PlayBeep();
    }

    private void UpdateStopwatchText()
    {
        // Minutes are not wrapped into hours, so a 75-minute break shows "BREAK: 75:00".
        int minutes = this.elapsedBreakSeconds / 60;
        int seconds = this.elapsedBreakSeconds % 60;
        this.BreakStopwatchText.Text = $"BREAK: {minutes:00}:{seconds:00}";
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Timers are stopped and their handlers detached so no tick updates the control or invokes
        // the callback after unload.
        this.stopwatchTimer.Stop();
        this.finalCountdownTimer.Stop();
        this.tapPulseTimer.Stop();

        this.stopwatchTimer.Tick -= this.OnStopwatchTick;
        this.finalCountdownTimer.Tick -= this.OnFinalCountdownTimerTick;
        this.tapPulseTimer.Tick -= this.OnTapPulseTick;
    }
}
