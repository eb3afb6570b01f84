/*
 * Runs the UAV simulator's start menu: it shows the saved settings, lets the user change
 * difficulty, question count, rapid-fire and show-correct options, and then starts the game after
 * an on-screen countdown. The shared UAVSettings and SoundManager singletons are read once in the
 * constructor, and every handler then writes changes straight into that settings object. Two
 * dispatcher timers drive the blinking "tap to start" label and the countdown. Most handlers check
 * the same guards first: a running countdown, a visible help overlay, an open report popup, and
 * the full-run lock. The two callbacks passed in hand control back to the host, one for leaving
 * the menu and one for starting the game.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using System;
using Windows.System;
using QuadeLia.Services;
using QuadeLia.Views.Tests.PBM.UAVSimulator.Models;
using QuadeLia.Views.Tests.PBM.UAVSimulator.Services;

namespace QuadeLia.Views
{
    public sealed partial class UAVMenuScene : UserControl
    {
        /// <summary>
        /// Invoked when the user leaves the menu while no countdown, help page or report popup is
        /// active.
        /// </summary>
        private readonly Action onBackPressed;
        /// <summary>
        /// Invoked once, on the countdown tick that brings the value to zero.
        /// </summary>
        private readonly Action onStartGame;

        private DispatcherTimer? countdownTimer;
        private DispatcherTimer? fadeTimer;
        /// <summary>
        /// StartCountdown sets this to 5 before the timer starts, so this initial value is never
        /// displayed.
        /// </summary>
        private int countdownValue = 6;
        /// <summary>
        /// Set by StartCountdown and cleared only when the back button cancels the countdown. It
        /// stays true after the game starts, so input guards keep blocking menu actions from then
        /// on.
        /// </summary>
        private bool isCountdownRunning = false;
        /// <summary>
        /// Direction of the label's opacity sweep: true while rising toward 1.0, false while
        /// falling toward 0.3.
        /// </summary>
        private bool fadeIn = true;
        private UAVSettings settings;
        private SoundManager soundManager;
        /// <summary>
        /// Null until the report popup is first opened, and set back to null after it is hidden, so
        /// each opening builds a new view.
        /// </summary>
        private UAVReportErrorsSuggestionsView? reportPopup;

        public UAVMenuScene(Action onBackPressed, Action onStartGame)
        {
            // Must run before the lines that follow, because LoadSettings and the timer handlers
            // use the named XAML elements it creates.
            this.InitializeComponent();
            this.onBackPressed = onBackPressed;
            this.onStartGame = onStartGame;
            // Lets the control take keyboard focus, which the Focus call in OnLoaded depends on.
            this.IsTabStop = true;
            this.Loaded += OnLoaded;
            // Preview (tunneling) key events reach this control before its children, so
            // OnMenuPreviewKeyDown can swallow keys first.
            PreviewKeyDown += OnMenuPreviewKeyDown;

            // The settings and sound singletons must be assigned before LoadSettings, which reads
            // settings.
            settings = UAVSettings.Instance;
            soundManager = SoundManager.Instance;

            InitializeTimers();
            LoadSettings();
            StartFadeAnimation();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Focus is requested only once loaded, since a control not yet in the visual tree
            // cannot take focus.
            Focus(FocusState.Programmatic);
            PbmEncryptedImageService.ApplyEncryptedSources(this);
        }

        private void InitializeTimers()
        {
            // Ticks once per second, so each countdown number stays on screen for one second.
            countdownTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            countdownTimer.Tick += OnCountdownTick;

            // A 50 ms tick with a 0.02 opacity step gives a sweep from 0.3 to 1.0 in 35 ticks
            // (1.75 s), or a full blink cycle of 3.5 s.
            fadeTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(50)
            };
            fadeTimer.Tick += OnFadeTick;
        }

        private void LoadSettings()
        {
            // The XAML default is left in place for the easy case, and the difficulty images are
            // refreshed only when the saved setting is hard.
            if (settings.DifficultyIsHard)
            {
                EasyToggle.IsChecked = false;
                HardToggle.IsChecked = true;
                UpdateDifficultyImages();
            }

            QuestionsLabel.Text = $"{settings.TotalTestQuestions} Questions";

            RapidFireToggle.IsChecked = settings.IsRapidFireMode;
            UpdateRapidFireImage();
            // The audio callout flag is forced on every time the menu loads, whatever value it
            // held before.
            settings.IsDesiredAudioCalloutOn = true;

            ShowCorrectToggle.IsChecked = settings.IsShowCorrectAnswerIfIncorrect;
            UpdateShowCorrectImage();

            // Runs after all toggles have been set from settings, so a lock dims controls that
            // already show their saved state.
            ApplyFullRunMenuLock();
        }

        /// <summary>
        /// When settings.SuppressSave is true, the option controls are dimmed to 40% opacity and
        /// stop receiving pointer input. The handlers also check IsFullRunMenuLocked, so a click
        /// that still reaches them changes nothing.
        /// </summary>
        private void ApplyFullRunMenuLock()
        {
            bool locked = settings.SuppressSave;

            void LockControl(FrameworkElement? control)
            {
                if (control == null) return;
                control.IsHitTestVisible = !locked;
                control.Opacity = locked ? 0.40 : 1.0;
            }

            LockControl(EasyToggle);
            LockControl(HardToggle);
            LockControl(IncreaseQuestionsButton);
            LockControl(DecreaseQuestionsButton);
            LockControl(RapidFireToggle);
            LockControl(ShowCorrectToggle);

            // The label is only dimmed, because it is display text and has no input to block.
            if (QuestionsLabel != null)
            {
                QuestionsLabel.Opacity = locked ? 0.40 : 1.0;
            }
        }

        private bool IsFullRunMenuLocked => settings.SuppressSave;

        private void StartFadeAnimation()
        {
            fadeTimer?.Start();
        }

        private void OnFadeTick(object? sender, object e)
        {
            // The opacity overshoots slightly before the direction flips. For example, rising from
            // 0.99 gives 1.01, which is at least 1.0, so the next tick starts falling.
            if (fadeIn)
            {
                TapToStartLabel.Opacity += 0.02;
                if (TapToStartLabel.Opacity >= 1.0)
                {
                    fadeIn = false;
                }
            }
            else
            {
                TapToStartLabel.Opacity -= 0.02;
                if (TapToStartLabel.Opacity <= 0.3)
                {
                    fadeIn = true;
                }
            }
        }

        private void OnDifficultyToggleClick(object sender, RoutedEventArgs e)
        {
            // Any of these four conditions ignores the click without reverting the toggle's own
            // checked state.
            if (isCountdownRunning || HelpPageOverlay.Visibility == Visibility.Visible || (reportPopup?.IsVisible == true) || IsFullRunMenuLocked) return;

            // Both toggles share this handler, so the sender tells which one was clicked.
            var toggleButton = sender as Microsoft.UI.Xaml.Controls.Primitives.ToggleButton;

            // ToggleButton flips its own state before Click fires. Clicking the already-selected
            // Easy unchecks it, so Hard is still unchecked and the else branch re-checks Easy. The
            // two toggles therefore act as a radio pair, and the setting and sound change only on
            // a real switch.
            if (toggleButton == EasyToggle)
            {
                if (HardToggle.IsChecked == true)
                {
                    EasyToggle.IsChecked = true;
                    HardToggle.IsChecked = false;
                    settings.DifficultyIsHard = false;
                    soundManager.PlayLSKToggle();
                }
                else
                {
                    EasyToggle.IsChecked = true;
                }
            }
            else if (toggleButton == HardToggle)
            {
                if (EasyToggle.IsChecked == true)
                {
                    EasyToggle.IsChecked = false;
                    HardToggle.IsChecked = true;
                    settings.DifficultyIsHard = true;
                    soundManager.PlayLSKToggle();
                }
                else
                {
                    HardToggle.IsChecked = true;
                }
            }

            // The images are refreshed on every click, even when the difficulty did not change.
            UpdateDifficultyImages();
        }

        private void UpdateDifficultyImages()
        {
            if (settings.DifficultyIsHard)
            {
                EasyToggleImage.Source = PbmEncryptedImageService.CreateImageSource("ms-appx:///Assets/PBM Assets/UAV Simulator/UI/uav_simulator_unselected_icon.png");
                HardToggleImage.Source = PbmEncryptedImageService.CreateImageSource("ms-appx:///Assets/PBM Assets/UAV Simulator/UI/uav_simulator_selected_icon.png");
            }
            else
            {
                EasyToggleImage.Source = PbmEncryptedImageService.CreateImageSource("ms-appx:///Assets/PBM Assets/UAV Simulator/UI/uav_simulator_selected_icon.png");
                HardToggleImage.Source = PbmEncryptedImageService.CreateImageSource("ms-appx:///Assets/PBM Assets/UAV Simulator/UI/uav_simulator_unselected_icon.png");
            }
        }

        private void OnIncreaseQuestionsClick(object sender, RoutedEventArgs e)
        {
            if (isCountdownRunning || HelpPageOverlay.Visibility == Visibility.Visible || (reportPopup?.IsVisible == true) || IsFullRunMenuLocked) return;

            // The question count stays between 1 and 48. Clicks at either limit do nothing and
            // play no sound.
            if (settings.TotalTestQuestions < 48)
            {
                settings.TotalTestQuestions++;
                QuestionsLabel.Text = $"{settings.TotalTestQuestions} Questions";
                soundManager.PlayLSKToggle();
            }
        }

        private void OnDecreaseQuestionsClick(object sender, RoutedEventArgs e)
        {
            if (isCountdownRunning || HelpPageOverlay.Visibility == Visibility.Visible || (reportPopup?.IsVisible == true) || IsFullRunMenuLocked) return;

            if (settings.TotalTestQuestions > 1)
            {
                settings.TotalTestQuestions--;
                QuestionsLabel.Text = $"{settings.TotalTestQuestions} Questions";
                soundManager.PlayLSKToggle();
            }
        }

        private void OnRapidFireToggleClick(object sender, RoutedEventArgs e)
        {
            // The ToggleButton has already flipped itself by the time Click is raised, so a
            // blocked click flips it back to keep it matching settings.IsRapidFireMode.
            if (isCountdownRunning || HelpPageOverlay.Visibility == Visibility.Visible || (reportPopup?.IsVisible == true) || IsFullRunMenuLocked)
            {
                RapidFireToggle.IsChecked = !RapidFireToggle.IsChecked;
                return;
            }
            // A null IsChecked, the indeterminate state, counts as off.
            settings.IsRapidFireMode = RapidFireToggle.IsChecked == true;
            UpdateRapidFireImage();
            soundManager.PlayLSKToggle();
        }

        private void UpdateRapidFireImage()
        {
            if (settings.IsRapidFireMode)
            {
                RapidFireToggleImage.Source = PbmEncryptedImageService.CreateImageSource("ms-appx:///Assets/PBM Assets/UAV Simulator/Menu/uav_menu_scene_rapid_fire_mode_button_on_image.png");
            }
            else
            {
                RapidFireToggleImage.Source = PbmEncryptedImageService.CreateImageSource("ms-appx:///Assets/PBM Assets/UAV Simulator/Menu/uav_menu_scene_rapid_fire_mode_button_off_image.png");
            }
        }

        private void OnShowCorrectToggleClick(object sender, RoutedEventArgs e)
        {
            // Same revert as the rapid-fire toggle: a blocked click restores the toggle to its
            // state before the click.
            if (isCountdownRunning || HelpPageOverlay.Visibility == Visibility.Visible || (reportPopup?.IsVisible == true) || IsFullRunMenuLocked)
            {
                ShowCorrectToggle.IsChecked = !ShowCorrectToggle.IsChecked;
                return;
            }
            settings.IsShowCorrectAnswerIfIncorrect = ShowCorrectToggle.IsChecked == true;
            UpdateShowCorrectImage();
            soundManager.PlayLSKToggle();
        }

        private void UpdateShowCorrectImage()
        {
            if (settings.IsShowCorrectAnswerIfIncorrect)
            {
                ShowCorrectToggleImage.Source = PbmEncryptedImageService.CreateImageSource("ms-appx:///Assets/PBM Assets/UAV Simulator/Menu/uav_menu_show_correct_mode_button_on_image.png");
            }
            else
            {
                ShowCorrectToggleImage.Source = PbmEncryptedImageService.CreateImageSource("ms-appx:///Assets/PBM Assets/UAV Simulator/Menu/uav_menu_show_correct_mode_button_off_image.png");
            }
        }

        private void OnTapToStartClick(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
            TryStartGameFromInput();
        }

        private void TryStartGameFromInput()
        {
            // The full-run lock is not checked here, so a locked menu can still start the game.
            if (isCountdownRunning || HelpPageOverlay.Visibility == Visibility.Visible || (reportPopup?.IsVisible == true)) return;
            soundManager.PlayLSKToggle();
            StartCountdown();
        }

        private void OnMenuPreviewKeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
        {
            // While the report popup is open, keys pass through untouched so the popup can use
            // them.
            if (reportPopup?.IsVisible == true) return;

            // The listed keys are marked handled before any child control sees them, which stops
            // them from reaching the menu's buttons and toggles. All other keys continue normally.
            switch (e.Key)
            {
                case VirtualKey.Enter:
                case VirtualKey.Escape:
                case VirtualKey.Space:
                case VirtualKey.Up:
                case VirtualKey.Down:
                case VirtualKey.Delete:
                case VirtualKey.H:
                case VirtualKey.Add:
                case VirtualKey.Subtract:
                    e.Handled = true;
                    break;
            }
        }

        private void StartCountdown()
        {
            isCountdownRunning = true;

            // The blinking label is hidden with the menu content, so its timer is stopped for the
            // duration of the countdown.
            fadeTimer?.Stop();

            MainMenuContent.Visibility = Visibility.Collapsed;

            countdownValue = 5;
            CountdownText.Text = countdownValue.ToString();
            CountdownOverlay.Visibility = Visibility.Visible;

            countdownTimer?.Start();
        }

        private void OnCountdownTick(object? sender, object e)
        {
            // Starting from 5, ticks show 4, 3, 2 and 1, each with a beep. The fifth tick reaches
            // 0, stops the timer, hides the overlay and starts the game, about five seconds after
            // the start.
            countdownValue--;

            if (countdownValue > 0)
            {
                CountdownText.Text = countdownValue.ToString();
                soundManager.PlayBeep();
            }
            else
            {
                countdownTimer?.Stop();
                CountdownOverlay.Visibility = Visibility.Collapsed;
                // isCountdownRunning is left true here.
                onStartGame?.Invoke();
            }
        }

        /// <summary>
        /// The parameters are nullable, so the handler can also be called directly with null
        /// arguments.
        /// </summary>
        private void OnNavigationBackButtonClick(object? sender, RoutedEventArgs? e)
        {
            soundManager.PlayLSKToggle();

            // During a countdown, back cancels it and restores the menu and the blinking label
            // instead of leaving the scene.
            if (isCountdownRunning)
            {
                countdownTimer?.Stop();
                isCountdownRunning = false;
                CountdownOverlay.Visibility = Visibility.Collapsed;
                MainMenuContent.Visibility = Visibility.Visible;
                fadeTimer?.Start();
                return;
            }

            if (HelpPageOverlay.Visibility == Visibility.Visible || (reportPopup?.IsVisible == true)) return;

            // The fade timer is stopped before the host callback runs, so it does not keep ticking
            // once the menu is left.
            fadeTimer?.Stop();

            onBackPressed?.Invoke();
        }

        private void OnHelpButtonClick(object sender, RoutedEventArgs e)
        {
            // The full-run lock is not checked, so help stays reachable on a locked menu.
            if (isCountdownRunning || (reportPopup?.IsVisible == true)) return;
            soundManager.PlayLSKToggle();
            ShowHelpPage();
        }

        private async void ShowHelpPage()
        {
            HelpPageOverlay.Visibility = Visibility.Visible;

            HelpPageBackground.Opacity = 0;
            HelpContentContainer.Opacity = 0;
            HelpBackButton.Opacity = 0;
            HelpContentTransform.Y = 50;

            // Awaiting a 1 ms delay yields to the dispatcher, so the hidden state (zero opacity,
            // offset 50) is applied before the values are raised. Only the Y offset is animated,
            // and the opacities jump straight to 1.
            await System.Threading.Tasks.Task.Delay(1);

            HelpPageBackground.Opacity = 1;
            HelpContentContainer.Opacity = 1;
            HelpBackButton.Opacity = 1;

            // Slides the help content up from 50 to 0 over 300 ms, decelerating toward the end.
            var slideAnimation = new DoubleAnimation
            {
                From = 50,
                To = 0,
                Duration = new Duration(TimeSpan.FromMilliseconds(300)),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };

            var storyboard = new Storyboard();
            storyboard.Children.Add(slideAnimation);
            Storyboard.SetTarget(slideAnimation, HelpContentTransform);
            Storyboard.SetTargetProperty(slideAnimation, "Y");

            storyboard.Begin();
        }

        private async void OnHelpBackButtonClick(object sender, RoutedEventArgs e)
        {
            soundManager.PlayLSKToggle();

            HelpPageBackground.Opacity = 0;
            HelpContentContainer.Opacity = 0;
            HelpBackButton.Opacity = 0;

            // This is the reverse of ShowHelpPage: the content slides back down to 50 while
            // accelerating, and the opacities drop to 0 at once.
            var slideAnimation = new DoubleAnimation
            {
                From = 0,
                To = 50,
                Duration = new Duration(TimeSpan.FromMilliseconds(300)),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };

            var storyboard = new Storyboard();
            storyboard.Children.Add(slideAnimation);
            Storyboard.SetTarget(slideAnimation, HelpContentTransform);
            Storyboard.SetTargetProperty(slideAnimation, "Y");

            storyboard.Begin();

            // The wait matches the 300 ms animation, so the overlay is collapsed only after the
            // slide ends.
            await System.Threading.Tasks.Task.Delay(300);

            HelpPageOverlay.Visibility = Visibility.Collapsed;
        }

        private void OnReportErrorsButtonClick(object sender, RoutedEventArgs e)
        {
            if (isCountdownRunning || HelpPageOverlay.Visibility == Visibility.Visible) return;
            soundManager.PlayLSKToggle();
            ShowReportErrorsPopup();
        }

        private void ShowReportErrorsPopup()
        {
            // The first callback closes the popup and the second only plays the toggle sound.
            if (reportPopup == null)
                reportPopup = new UAVReportErrorsSuggestionsView(() =>
                {
                    HideReportErrorsPopup();
                },
                () =>
                {
                    soundManager.PlayLSKToggle();
                });

            // The popup is placed in this control's own Grid content if there is one, otherwise in
            // the parent Grid. If neither is a Grid, it is shown without being added to the tree.
            var parent = Content as Grid ?? Parent as Grid;
            if (parent != null && !parent.Children.Contains(reportPopup))
            {
                parent.Children.Add(reportPopup);
            }

            reportPopup.Show();
        }

        private async void HideReportErrorsPopup()
        {
            if (reportPopup != null)
            {
                // The popup is removed from the tree only after its Hide task completes.
                await reportPopup.Hide();
                var parent = Content as Grid ?? Parent as Grid;
                if (parent != null && parent.Children.Contains(reportPopup))
                {
                    parent.Children.Remove(reportPopup);
                }
                // Clearing the reference makes the guards see no popup and makes the next
                // ShowReportErrorsPopup build a fresh one.
                reportPopup = null;
            }
        }
    }
}
