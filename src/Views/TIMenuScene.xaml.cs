/*
 * Runs a menu screen where the user adjusts settings, watches a pulsing start label, starts a
 * five-second countdown, or opens a help overlay or a report popup. Settings and sound come from
 * shared singletons, so changes made here are written straight into the shared settings object.
 * Three pieces of state gate nearly every handler: isCountdownRunning, the help overlay's
 * visibility and the report popup's visibility. The constructor must create the timers before it
 * starts the fade, because StartFadeAnimation uses fadeTimer without a null check.
 */
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using System;
using System.Threading.Tasks;
using Windows.System;
using QuadeLia.Views.Tests.PBM.TISimulator.Models;
using QuadeLia.Views.Tests.PBM.UAVSimulator.Services;
using QuadeLia.Services;

namespace QuadeLia.Views;

public sealed partial class TIMenuScene : UserControl
{
  /// <summary>
  /// Opacity for controls that the current mode locks, so they look faded next to the normal 1.0.
  /// </summary>
  private const double LockedMenuControlOpacity = 0.4;

  /// <summary>
  /// Callbacks from the host: onBackPressed runs when back is pressed with nothing open or running,
  /// and onStartGame runs when the countdown reaches zero.
  /// </summary>
  private readonly Action onBackPressed;
  private readonly Action onStartGame;

  private DispatcherTimer? countdownTimer;
  private DispatcherTimer? fadeTimer;
  /// <summary>
  /// StartCountdown resets this to 5 before the timer starts, so this starting value is never
  /// shown.
  /// </summary>
  private int countdownValue = 6;
  /// <summary>
  /// Direction of the start label's pulse: true raises opacity on each fade tick, false lowers it.
  /// </summary>
  private bool fadeIn = true;
  /// <summary>
  /// True from the start of the countdown onward; it disables the menu controls and blocks their
  /// handlers. Only the back button clears it.
  /// </summary>
  private bool isCountdownRunning;

  // Settings
  private TISettings settings;
  private SoundManager soundManager;

  // Report Errors & Suggestions popup
  private TIReportErrorsSuggestionsView? reportPopup;

  /// <summary>
  /// Sets IsTabStop so the control can take focus in OnLoaded and receive key events. It hooks the
  /// events, then creates the timers before the fade starts so that fadeTimer exists.
  /// </summary>
  public TIMenuScene(Action onBackPressed, Action onStartGame)
  {
    InitializeComponent();
    this.onBackPressed = onBackPressed;
    this.onStartGame = onStartGame;
    IsTabStop = true;
    Loaded += OnLoaded;
    PreviewKeyDown += OnMenuPreviewKeyDown;

    // Initialize settings
    settings = TISettings.Instance;
    soundManager = SoundManager.Instance;

    // Initialize timers
    InitializeTimers();

    // Load saved settings
    LoadSettings();

    // Start fade animation
    StartFadeAnimation();
  }

  /// <summary>
  /// Focus is set only after the control is loaded, so PreviewKeyDown fires without a click first.
  /// </summary>
  private void OnLoaded(object sender, RoutedEventArgs e)
  {
    Focus(FocusState.Programmatic);
    PbmEncryptedImageService.ApplyEncryptedSources(this);
  }

  private void InitializeTimers()
  {
    // Countdown timer
    countdownTimer = new DispatcherTimer();
    // Each one-second tick counts down one step.
    countdownTimer.Interval = TimeSpan.FromSeconds(1);
    countdownTimer.Tick += OnCountdownTick;

    // Fade timer for "TAP TO START" label
    fadeTimer = new DispatcherTimer();
    // At 0.02 opacity per 50 ms tick, one sweep between 0.3 and 1.0 takes 35 ticks, about 1.75
    // seconds.
    fadeTimer.Interval = TimeSpan.FromMilliseconds(50);
    fadeTimer.Tick += OnFadeTick;
  }

  /// <summary>
  /// Shows the mode image, then the values, then the lock state, so every control reflects the
  /// stored settings on first display.
  /// </summary>
  private void LoadSettings()
  {
    UpdateTrainingModeImage();
    RefreshMenuSettingsDisplay();
    ApplyTrainingModeMenuState();
  }

  private void UpdateTrainingModeImage()
  {
    if (TrainingModeImage == null)
    {
      return;
    }

    TrainingModeImage.Source = PbmEncryptedImageService.CreateImageSource(settings.GetTrainingModeImageAsset());
  }

  /// <summary>
  /// Two rules decide what is locked. SuppressSave locks the training-mode button, and full mode
  /// locks the question, orientation and learning controls. A running countdown also disables all
  /// of them but leaves their opacity unchanged. For example, in full mode with no countdown, both
  /// question buttons are disabled and drawn at 0.4.
  /// </summary>
  private void ApplyTrainingModeMenuState()
  {
    // Setup controls that Full Mode locks are disabled and faded out.
    var isFullMode = settings.IsFullTrainingMode;

    TrainingModeButton.IsEnabled = !settings.SuppressSave && !isCountdownRunning;
    TrainingModeButton.Opacity = settings.SuppressSave ? LockedMenuControlOpacity : 1.0;

    if (TrainingModeTextImage != null)
    {
      TrainingModeTextImage.Opacity = settings.SuppressSave ? LockedMenuControlOpacity : 1.0;
    }

    IncreaseQuestionsButton.IsEnabled = !isFullMode && !isCountdownRunning;
    IncreaseQuestionsButton.Opacity = isFullMode ? LockedMenuControlOpacity : 1.0;
    DecreaseQuestionsButton.IsEnabled = !isFullMode && !isCountdownRunning;
    DecreaseQuestionsButton.Opacity = isFullMode ? LockedMenuControlOpacity : 1.0;

    if (QuestionsLabel != null)
    {
      QuestionsLabel.Opacity = isFullMode ? LockedMenuControlOpacity : 1.0;
    }

    ShowOrientationToggle.IsEnabled = !isFullMode && !isCountdownRunning;
    ShowOrientationToggle.Opacity = isFullMode ? LockedMenuControlOpacity : 1.0;

    if (ShowOrientationTextImage != null)
    {
      ShowOrientationTextImage.Opacity = isFullMode ? LockedMenuControlOpacity : 1.0;
    }

    LearningModeToggle.IsEnabled = !isFullMode && !isCountdownRunning;
    LearningModeToggle.Opacity = isFullMode ? LockedMenuControlOpacity : 1.0;

    if (LearningModeTextImage != null)
    {
      LearningModeTextImage.Opacity = isFullMode ? LockedMenuControlOpacity : 1.0;
    }
  }

  /// <summary>
  /// In full mode the label shows ActiveTotalTestQuestions and both toggles show unchecked,
  /// whatever values are stored; the stored TotalTestQuestions and toggle flags are left as they
  /// are.
  /// </summary>
  private void RefreshMenuSettingsDisplay()
  {
    var questionCount = settings.IsFullTrainingMode ? settings.ActiveTotalTestQuestions : settings.TotalTestQuestions;
    QuestionsLabel.Text = $"{questionCount} Questions";

    var showOrientation = !settings.IsFullTrainingMode && settings.IsMapOrientationDisplayed;
    ShowOrientationToggle.IsChecked = showOrientation;
    UpdateShowOrientationImage();

    var learningMode = !settings.IsFullTrainingMode && settings.IsLearningModeEnabled;
    LearningModeToggle.IsChecked = learningMode;
    UpdateLearningModeImage();
  }

  /// <summary>
  /// Ignored during the countdown, while an overlay is open, or when SuppressSave is set.
  /// </summary>
  private void OnTrainingModeButtonClick(object sender, RoutedEventArgs e)
  {
    if (isCountdownRunning ||
        HelpPageOverlay.Visibility == Visibility.Visible ||
        (reportPopup?.IsVisible ?? false) ||
        settings.SuppressSave)
      return;

    settings.CycleTrainingMode();
    soundManager.PlayLSKToggle();
    UpdateTrainingModeImage();
    // The display is refreshed before the lock state, so a newly entered full mode shows its
    // values and faded controls together.
    RefreshMenuSettingsDisplay();
    ApplyTrainingModeMenuState();
  }

  private void StartFadeAnimation()
  {
    fadeTimer!.Start();
  }

  /// <summary>
  /// Opacity goes up until it reaches 1.0, then down until it reaches 0.3, then up again.
  /// </summary>
  private void OnFadeTick(object? sender, object e)
  {
    if (fadeIn)
    {
      TapToStartLabel.Opacity += 0.02;
      if (TapToStartLabel.Opacity >= 1.0)
        fadeIn = false;
    }
    else
    {
      TapToStartLabel.Opacity -= 0.02;
      if (TapToStartLabel.Opacity <= 0.3)
        fadeIn = true;
    }
  }

  /// <summary>
  /// Keeps TotalTestQuestions between 1 and 48 and writes the label directly. At the limit nothing
  /// changes and no sound plays; for example, a click at 48 does nothing.
  /// </summary>
  private void OnIncreaseQuestionsClick(object sender, RoutedEventArgs e)
  {
    if (isCountdownRunning ||
        settings.IsFullTrainingMode ||
        HelpPageOverlay.Visibility == Visibility.Visible ||
        (reportPopup?.IsVisible ?? false))
      return;

    if (settings.TotalTestQuestions < 48)
    {
      settings.TotalTestQuestions++;
      QuestionsLabel.Text = $"{settings.TotalTestQuestions} Questions";
      soundManager.PlayLSKToggle();
    }
  }

  /// <summary>
  /// Mirrors the increase handler with a floor of 1.
  /// </summary>
  private void OnDecreaseQuestionsClick(object sender, RoutedEventArgs e)
  {
    if (isCountdownRunning ||
        settings.IsFullTrainingMode ||
        HelpPageOverlay.Visibility == Visibility.Visible ||
        (reportPopup?.IsVisible ?? false))
      return;

    if (settings.TotalTestQuestions > 1)
    {
      settings.TotalTestQuestions--;
      QuestionsLabel.Text = $"{settings.TotalTestQuestions} Questions";
      soundManager.PlayLSKToggle();
    }
  }

  /// <summary>
  /// By the time this runs, the toggle has already flipped its own IsChecked. When the click is
  /// blocked, that flip is reversed so the stored setting and the control stay in agreement.
  /// </summary>
  private void OnShowOrientationToggleClick(object sender, RoutedEventArgs e)
  {
    if (isCountdownRunning ||
        settings.IsFullTrainingMode ||
        HelpPageOverlay.Visibility == Visibility.Visible ||
        (reportPopup?.IsVisible ?? false))
    {
      ShowOrientationToggle.IsChecked = !ShowOrientationToggle.IsChecked;
      return;
    }

    // A null IsChecked counts as off.
    settings.IsMapOrientationDisplayed = ShowOrientationToggle.IsChecked ?? false;
    UpdateShowOrientationImage();
    soundManager.PlayLSKToggle();
  }

  /// <summary>
  /// The image shows the effective state, which is off in full mode even when the stored flag is
  /// true.
  /// </summary>
  private void UpdateShowOrientationImage()
  {
    if (!settings.IsFullTrainingMode && settings.IsMapOrientationDisplayed)
    {
      ShowOrientationToggleImage.Source = PbmEncryptedImageService.CreateImageSource("ms-appx:///Assets/PBM Assets/Terrain Identification/UI/ti_menu_scene_show_orientation_box_button_on_image.png");
    }
    else
    {
      ShowOrientationToggleImage.Source = PbmEncryptedImageService.CreateImageSource("ms-appx:///Assets/PBM Assets/Terrain Identification/UI/ti_menu_scene_show_orientation_box_button_off_image.png");
    }
  }

  /// <summary>
  /// Uses the same undo-on-blocked pattern as the orientation toggle.
  /// </summary>
  private void OnLearningModeToggleClick(object sender, RoutedEventArgs e)
  {
    if (isCountdownRunning ||
        settings.IsFullTrainingMode ||
        HelpPageOverlay.Visibility == Visibility.Visible ||
        (reportPopup?.IsVisible ?? false))
    {
      LearningModeToggle.IsChecked = !LearningModeToggle.IsChecked;
      return;
    }

    settings.IsLearningModeEnabled = LearningModeToggle.IsChecked ?? false;
    UpdateLearningModeImage();
    soundManager.PlayLSKToggle();
  }

  /// <summary>
  /// Like the orientation image, this is off in full mode regardless of the stored flag.
  /// </summary>
  private void UpdateLearningModeImage()
  {
    if (!settings.IsFullTrainingMode && settings.IsLearningModeEnabled)
    {
      LearningModeToggleImage.Source = PbmEncryptedImageService.CreateImageSource("ms-appx:///Assets/PBM Assets/Terrain Identification/UI/ti_menu_scene_show_orientation_box_button_on_image.png");
    }
    else
    {
      LearningModeToggleImage.Source = PbmEncryptedImageService.CreateImageSource("ms-appx:///Assets/PBM Assets/Terrain Identification/UI/ti_menu_scene_show_orientation_box_button_off_image.png");
    }
  }

  private void OnTapToStartClick(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
  {
    TryStartGameFromInput();
  }

  /// <summary>
  /// Shared entry point for starting; it does nothing while the countdown runs or either overlay is
  /// open.
  /// </summary>
  private void TryStartGameFromInput()
  {
    if (isCountdownRunning ||
        HelpPageOverlay.Visibility == Visibility.Visible ||
        (reportPopup?.IsVisible ?? false))
      return;

    soundManager.PlayLSKToggle();
    StartCountdown();
  }

  /// <summary>
  /// Marks the listed keys as handled in the preview pass, so child controls never get their
  /// KeyDown; no action is taken for them here. When the report popup is visible the keys are left
  /// alone so the popup can use them.
  /// </summary>
  private void OnMenuPreviewKeyDown(object sender, KeyRoutedEventArgs e)
  {
    if (reportPopup?.IsVisible ?? false)
    {
      return;
    }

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

  /// <summary>
  /// The flag is set before ApplyTrainingModeMenuState so that every setting control is disabled;
  /// the pulse is stopped and the menu content is hidden behind the countdown overlay.
  /// </summary>
  private void StartCountdown()
  {
    isCountdownRunning = true;
    fadeTimer!.Stop();
    ApplyTrainingModeMenuState();

    // Hide main menu content but keep background
    MainMenuContent.Visibility = Visibility.Collapsed;

    countdownValue = 5;
    CountdownText.Text = countdownValue.ToString();
    CountdownOverlay.Visibility = Visibility.Visible;
    countdownTimer!.Start();
  }

  /// <summary>
  /// Starting from 5, ticks show 4, 3, 2 and 1 with a beep each; the fifth tick reaches 0, stops
  /// the timer, hides the overlay and starts the game. The menu content stays hidden and
  /// isCountdownRunning stays true afterwards.
  /// </summary>
  private void OnCountdownTick(object? sender, object e)
  {
    countdownValue--;

    if (countdownValue > 0)
    {
      CountdownText.Text = countdownValue.ToString();
      soundManager.PlayBeep();
    }
    else
    {
      countdownTimer!.Stop();
      CountdownOverlay.Visibility = Visibility.Collapsed;
      onStartGame?.Invoke();
    }
  }

  /// <summary>
  /// The sound always plays. A running countdown is cancelled and the menu and pulse are restored.
  /// If an overlay is open, back does nothing here. Otherwise the pulse stops and the host callback
  /// runs.
  /// </summary>
  private void OnNavigationBackButtonClick(object sender, RoutedEventArgs e)
  {
    soundManager.PlayLSKToggle();

    if (isCountdownRunning)
    {
      // Cancel countdown
      countdownTimer!.Stop();
      isCountdownRunning = false;
      CountdownOverlay.Visibility = Visibility.Collapsed;
      MainMenuContent.Visibility = Visibility.Visible;
      ApplyTrainingModeMenuState();
      fadeTimer!.Start();
    }
    else if (HelpPageOverlay.Visibility == Visibility.Visible)
    {
      // Help overlay is visible - delegate to its own back handling
      return;
    }
    else if (reportPopup?.IsVisible ?? false)
    {
      // Report popup is visible - delegate to its own back handling
      return;
    }
    else
    {
      fadeTimer!.Stop();
      onBackPressed?.Invoke();
    }
  }

  // ---------------- Help Page ----------------
  private void OnHelpButtonClick(object sender, RoutedEventArgs e)
  {
    if (isCountdownRunning || (reportPopup?.IsVisible ?? false)) return;
    soundManager.PlayLSKToggle();
    ShowHelpPage();
  }

  /// <summary>
  /// The overlay starts invisible and 50 units lower, then slides up to 0 over 300 ms with an
  /// ease-out while its content becomes fully opaque at once.
  /// </summary>
  private async void ShowHelpPage()
  {
    HelpPageOverlay.Visibility = Visibility.Visible;

    // Animate manually to ensure state consistency
    HelpPageBackground.Opacity = 0;
    HelpContentContainer.Opacity = 0;
    HelpBackButton.Opacity = 0;
    HelpContentTransform.Y = 50;

    // Yields to the UI thread once between resetting the values and restoring opacity and starting
    // the slide.
    await Task.Delay(1);

    HelpPageBackground.Opacity = 1;
    HelpContentContainer.Opacity = 1;
    HelpBackButton.Opacity = 1;

    var animation = new DoubleAnimation
    {
      From = 50,
      To = 0,
      Duration = new Duration(TimeSpan.FromMilliseconds(300)),
      EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
    };

    var storyboard = new Storyboard();
    storyboard.Children.Add(animation);
    Storyboard.SetTarget(animation, HelpContentTransform);
    Storyboard.SetTargetProperty(animation, "Y");

    storyboard.Begin();
  }

  /// <summary>
  /// Opacity drops to 0 at once while the content slides down 50 units over 300 ms. The overlay is
  /// collapsed only after a wait of the same length, so the slide can finish first.
  /// </summary>
  private async void OnHelpBackButtonClick(object sender, RoutedEventArgs e)
  {
    soundManager.PlayLSKToggle();

    // Manual slide-down animation
    HelpPageBackground.Opacity = 0;
    HelpContentContainer.Opacity = 0;
    HelpBackButton.Opacity = 0;

    var animation = new DoubleAnimation
    {
      From = 0,
      To = 50,
      Duration = new Duration(TimeSpan.FromMilliseconds(300)),
      EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
    };

    var storyboard = new Storyboard();
    storyboard.Children.Add(animation);
    Storyboard.SetTarget(animation, HelpContentTransform);
    Storyboard.SetTargetProperty(animation, "Y");

    storyboard.Begin();

    await Task.Delay(300);

    HelpPageOverlay.Visibility = Visibility.Collapsed;
  }

  private void OnReportErrorsButtonClick(object sender, RoutedEventArgs e)
  {
    if (isCountdownRunning || HelpPageOverlay.Visibility == Visibility.Visible) return;
    soundManager.PlayLSKToggle();
    ShowReportErrorsPopup();
  }

  /// <summary>
  /// The popup is created on first use and reused until it is hidden. It is attached to this
  /// control's content if that is a Grid, or else to the parent if that is a Grid; Show is called
  /// even when neither is a Grid.
  /// </summary>
  private void ShowReportErrorsPopup()
  {
    if (reportPopup == null)
    {
      reportPopup = new TIReportErrorsSuggestionsView(
          onClose: () => HideReportErrorsPopup(),
          onSubmitSuccess: () => soundManager.PlayLSKToggle(),
          simulatorType: FeedbackManager.SimulatorType.TI
      );
    }

    // Find root Grid
    var root = Content as FrameworkElement;
    Grid? targetGrid = null;
    if (root is Grid g) targetGrid = g;
    else if (Parent is Grid pg) targetGrid = pg;

    // The Contains check stops the same popup from being added twice when it is shown again before
    // it is removed.
    if (targetGrid != null && !targetGrid.Children.Contains(reportPopup))
    {
      targetGrid.Children.Add(reportPopup);
    }

    reportPopup.Show();
  }

  /// <summary>
  /// Waits for the popup's hide to finish, then detaches it using the same Grid lookup as
  /// ShowReportErrorsPopup.
  /// </summary>
  private async void HideReportErrorsPopup()
  {
    if (reportPopup != null)
    {
      await reportPopup.Hide();

      var root = Content as FrameworkElement;
      Grid? targetGrid = null;
      if (root is Grid g) targetGrid = g;
      else if (Parent is Grid pg) targetGrid = pg;

      if (targetGrid != null && targetGrid.Children.Contains(reportPopup))
      {
        targetGrid.Children.Remove(reportPopup);
      }
      // Clearing the field makes the next ShowReportErrorsPopup build a new popup.
      reportPopup = null;
    }
  }
}
