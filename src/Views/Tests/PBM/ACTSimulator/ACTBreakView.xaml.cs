using System;
using System.Globalization;
using QuadeLia.Views.Tests.PBM.ACTSimulator.Engine;
using QuadeLia.Views.Tests.PBM.UAVSimulator.Services;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Window = Microsoft.UI.Xaml.Window;

namespace QuadeLia.Views.Tests.PBM.ACTSimulator
{
    public sealed partial class ACTBreakView : UserControl, IACTScene
    {
        /// <summary>
        /// Pulses the Tap to Start label until the first accepted press.
        /// </summary>
        private readonly ACTPulse tapPulse;
        private readonly ACTTimerCountdown countdown;
        // Gates Tap to Start against presses relative to when the view was shown.
        private readonly ACTWinFreshPress freshPress = new();
        private bool isInteractive = true;

        /// <summary>
        /// Full Practice's inter-leg break: NEXT: ATTEMPT 2, Attempt 2 of 2,
        /// the Tap-to-Start gate and the countdown that ends the break.
        /// </summary>
        public ACTBreakView(Action onCountdownFinished)
        {
            this.InitializeComponent();
            NextText.Text = "NEXT: ATTEMPT 2";
            AttemptText.Text = "Attempt 2 of 2";
            TapToStartLabel.Text = "Tap to Start";
            IsTabStop = true;
            PreviewKeyDown += OnPreviewKeyDown;
            // Focus is needed so PreviewKeyDown receives the keys it swallows.
            Loaded += (_, _) => Focus(FocusState.Programmatic);
            // The shown time is recorded at construction, so freshPress can judge presses against
            // the moment the break appeared.
            freshPress.Shown(ACTClock.NowMs);

            tapPulse = new ACTPulse(TapToStartLabel);
            countdown = new ACTTimerCountdown(number =>
            {
                CountdownText.Text = number.ToString(CultureInfo.InvariantCulture);
            }, () =>
            {
                onCountdownFinished?.Invoke();
            });
            tapPulse.Start();
        }

        /// <summary>
        /// Starts the countdown on the first press the fresh-press gate accepts.
        /// </summary>
        private void OnTapToStartPressed(object sender, PointerRoutedEventArgs e)
        {
            // Presses are dropped once the countdown has started or after teardown, and also when
            // the gate rejects them as not fresh.
            if (!isInteractive
                || !freshPress.Accepts(ACTClock.NowMs))
            {
                return;
            }

            // Cleared before the countdown starts so a second press cannot start it twice.
            isInteractive = false;
            SoundManager.Instance.PlayLSKToggle();
            tapPulse.Stop();
            TapToStartLabel.Visibility = Visibility.Collapsed;
            CountdownText.Visibility = Visibility.Visible;
            countdown.Start();
        }

        private void OnPreviewKeyDown(object sender, KeyRoutedEventArgs e)
        {
            // The break phase owns no gameplay keys: Space, Tab, Enter, Escape,
            // the arrows and Delete are swallowed so they never leak into
            // another component.
            switch (e.Key)
            {
                // Only these keys are handled; any other key continues to route normally.
                case global::Windows.System.VirtualKey.Space:
                case global::Windows.System.VirtualKey.Tab:
                case global::Windows.System.VirtualKey.Enter:
                case global::Windows.System.VirtualKey.Escape:
                case global::Windows.System.VirtualKey.Left:
                case global::Windows.System.VirtualKey.Right:
                case global::Windows.System.VirtualKey.Up:
                case global::Windows.System.VirtualKey.Down:
                case global::Windows.System.VirtualKey.Delete:
                    e.Handled = true;
                    break;
            }
        }

        /// <summary>
        /// Idempotent. Ends interaction and stops the pulse and countdown.
        /// </summary>
        public void TearDown()
        {
            // Clearing isInteractive also blocks a press that arrives after teardown from
            // restarting the countdown.
            isInteractive = false;
            tapPulse.Stop();
            countdown.Stop();
        }
    }
}
