/*
 * Drives the DLT simulator's start menu: it builds the decorative border buttons, shows and edits
 * the session settings held in the shared DLTSettings singleton, tracks game controllers and their
 * mapping profile, and runs a five-second countdown that hands the chosen target ear to the
 * onStartGame callback. Four DispatcherTimers keep the screen live: a 50 ms pulse on the
 * tap-to-start label, a 1 s profile-status refresh, a 100 ms controller poll, and the 1 s
 * countdown itself. Full training mode overrides several settings for display only, through the
 * GetMenu* helpers, and dims their controls, while the values saved in DLTSettings stay as they
 * were. Every settings handler returns early while isCountdownRunning is set, so nothing changes
 * between the tap and the game start. Unloading stops the timers, closes any open mapping window
 * and disposes the controller integration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using QuadeLia.Controllers.Models;
using QuadeLia.Controllers.Services;
using QuadeLia.Services;
using QuadeLia.Views.Tests.PBM.ControllerMapping;
using QuadeLia.Views.Tests.PBM.ControllerMapping.Models;
using QuadeLia.Views.Tests.PBM.DLTSimulator.Models;
using QuadeLia.Views.Tests.PBM.DLTSimulator.Services;
using QuadeLia.Views.Tests.PBM.UAVSimulator.Services;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.System;

namespace QuadeLia.Views;

public sealed partial class DLTMenuScene : UserControl
{
    // Fixed dimensions for all devices (1600x1000)
    private const double FIXED_WIDTH = 1600;
    private const double FIXED_HEIGHT = 1000;
    /// <summary>
    /// Button size plus spacing gives a 120-unit pitch per button, which SetupBorderButtons divides
    /// into the fixed border lengths to decide how many buttons fit.
    /// </summary>
    private const double BASE_BUTTON_SIZE = 55;
    private const double BORDER_OFFSET_DISTANCE = 10;
    private const double BUTTON_SPACING = 65;
    private const double CENTER_ICON_SIZE = 300;
    private const double TOP_BORDER_HEIGHT = 50;
    private const double RIGHT_BORDER_WIDTH = 47;

    /// <summary>
    /// Invoked from the back button only when no countdown is running and neither the help overlay
    /// nor the report popup is open.
    /// </summary>
    private readonly Action onBackPressed;
    /// <summary>
    /// Receives actualTargetEar when the countdown reaches zero.
    /// </summary>
    private readonly Action<PreferredTGTEar> onStartGame;
    /// <summary>
    /// Ticks once a second and counts countdownValue down. It is started only after the
    /// ear-identification sounds, not by StartCountdown itself.
    /// </summary>
    private DispatcherTimer? countdownTimer;
    private DispatcherTimer? fadeTimer;
    private DispatcherTimer? profileUpdateTimer;
    /// <summary>
    /// Reset to 5 by StartCountdown. The tick handler decrements it before displaying it, so the
    /// screen shows 5, then 4, 3, 2, 1 with a beep each, and the fifth tick starts the game.
    /// </summary>
    private int countdownValue = 5;
    private bool isCountdownRunning = false;
    /// <summary>
    /// Direction of the tap-to-start pulse: true while opacity climbs towards 1.0, false while it
    /// falls towards 0.3.
    /// </summary>
    private bool fadeIn = true;
    private DLTSettings settings;
    private SoundManager soundManager;
    /// <summary>
    /// Fixed when the countdown starts and passed unchanged to onStartGame, so the label and the
    /// game use the same ear.
    /// </summary>
    private PreferredTGTEar actualTargetEar;
    /// <summary>
    /// Mirror of the buttons placed in TopLSKButtons. An empty list is how OnMainGridSizeChanged
    /// tells that the layout has not been built.
    /// </summary>
    private List<Button> topLSKButtonsList = new List<Button>();
    private List<Button> rightLSKButtonsList = new List<Button>();
    private const double RIGHT_CONTENT_OFFSET_DISTANCE = 60;
    private DLTReportErrorsSuggestionsView? reportPopup;
    private Storyboard? profilePanelFadeStoryboard;
    private Storyboard? profilePanelPulseStoryboard;
    private ControllerMappingWindow? controllerMappingWindow;

    // Controller integration
    private DLTControllerIntegration? controllerIntegration;
    private ControllerManager? controllerManager;
    private TextBlock? gameControllerTypeConnectedLabel;
    private DispatcherTimer? controllerUpdateTimer;
    /// <summary>
    /// Null until the first status update, so that first call always swaps the image. After that
    /// the image is replaced only when the connected state flips, even though the 100 ms poll calls
    /// the method constantly.
    /// </summary>
    private bool? _lastControllerConnectedState;

    /// <summary>
    /// Minimum width of the time readout, and the width the full-mode gutter is centred in.
    /// </summary>
    private const double TimerLabelSlotWidth = 230;
    private const double TimerLabelSlotMarginLeft = 85;

    /// <summary>
    /// Controller names already sent to the usage service by this scene instance, so repeated
    /// initialisation does not count the same controller twice.
    /// </summary>
    private readonly HashSet<string> _controllersLogged = new HashSet<string>();

    public DLTMenuScene(Action onBackPressed, Action<PreferredTGTEar> onStartGame)
    {
        // Must run first, because every named XAML element used by the setup calls below is
        // created here.
        InitializeComponent();

        this.onBackPressed = onBackPressed;
        this.onStartGame = onStartGame;

        // Intercept Enter/Escape/Space so they cannot trigger focused buttons
        // or bubble up to MainWindow (which would navigate back to MainView).
        PreviewKeyDown += OnMenuPreviewKeyDown;

        // Runs on every Loaded, so the image sources are applied again if the control is removed
        // from the tree and added back.
        this.Loaded += (_, __) =>
            PbmEncryptedImageService.ApplyEncryptedSources(this);

        // Both are shared singletons. Settings changed here persist beyond this scene, and the
        // toggle handlers write to them directly.
        settings = DLTSettings.Instance;
        soundManager = SoundManager.Instance;

        // The timers must exist before StartFadeAnimation uses fadeTimer with a null-forgiving
        // dereference. The profile and controller timers start running immediately.
        InitializeTimers();
        LoadSettings();
        SetupBorderButtons();
        StartFadeAnimation();
        // Async void: the constructor continues at its first await, so the layout and status calls
        // below run before controller initialisation finishes and see a null integration. The
        // polling timer catches up once it completes.
        InitializeControllerSupport();
        // Calls SetupBorderButtons a second time. Each run clears the panels and lists first, so
        // the buttons are not duplicated.
        SetupFixedLayout();
        UpdateProfileStatus();
        UpdateControllerConnectedStatus();
    }

    private void InitializeTimers()
    {
        // Countdown timer
        countdownTimer = new DispatcherTimer();
        countdownTimer.Interval = TimeSpan.FromSeconds(1);
        countdownTimer.Tick += OnCountdownTick;

        // Each 50 ms tick moves the label's opacity by 0.02. See OnFadeTick for the cycle length.
        fadeTimer = new DispatcherTimer();
        fadeTimer.Interval = TimeSpan.FromMilliseconds(50);
        fadeTimer.Tick += OnFadeTick;

        profileUpdateTimer = new DispatcherTimer();
        profileUpdateTimer.Interval = TimeSpan.FromSeconds(1);
        profileUpdateTimer.Tick += OnProfileUpdateTick;
        profileUpdateTimer.Start();

        controllerUpdateTimer = new DispatcherTimer();
        controllerUpdateTimer.Interval = TimeSpan.FromMilliseconds(100);
        controllerUpdateTimer.Tick += OnControllerUpdateTick;
        controllerUpdateTimer.Start();
    }

    /// <summary>
    /// Fills the top and right border bands with rotated and upright line-select buttons, as many
    /// as fit in the fixed 1600x1000 frame. Each call first empties both panels and both tracking
    /// lists, so it can be called repeatedly.
    /// </summary>
    private void SetupBorderButtons()
    {
        TopLSKButtons.Items.Clear();
        RightLSKButtons.Items.Clear();
        topLSKButtonsList.Clear();
        rightLSKButtonsList.Clear();

        // Fixed base button dimensions for all devices
        double baseButtonSize = BASE_BUTTON_SIZE;
        double buttonSpacing = BUTTON_SPACING;

        // Calculate how many buttons fit on top and right borders with fixed dimensions
        double topParentWidth = FIXED_WIDTH - RIGHT_BORDER_WIDTH - BORDER_OFFSET_DISTANCE * 2;
        double topButtonTotalWidth = baseButtonSize + buttonSpacing;
        // Adding one spacing back treats the last button as having no trailing gap: (1533 + 65) /
        // 120 = 13.3, truncated to 13 buttons. Math.Max keeps at least one button if the frame
        // were ever smaller than a single pitch.
        int topButtonCount = Math.Max(1, (int)((topParentWidth + buttonSpacing) / topButtonTotalWidth));

        for (int i = 0; i < topButtonCount; i++)
        {
            var button = new Button();
            // The style comes from this control's resources. A missing key would make the cast
            // throw during construction.
            button.Style = (Style)Resources["MFDLSKButtonStyle"];
            button.Width = baseButtonSize;
            button.Height = baseButtonSize;
            // Spacing sits on the right side of each button, so the gap follows the button in the
            // horizontal run.
            button.Margin = new Thickness(0, 0, buttonSpacing, 0);

            Grid.SetColumn(button, i);
            // Rotate 90° counter-clockwise
            button.RenderTransform = new RotateTransform
            {
                Angle = -90,
                CenterX = baseButtonSize / 2,
                CenterY = baseButtonSize / 2
            };

            topLSKButtonsList.Add(button);
            TopLSKButtons.Items.Add(button);
        }

        // Right band length: 1000 - 50 - 2*10 = 930, giving (930 + 65) / 120 = 8.29, truncated to
        // 8 buttons.
        double rightParentHeight = FIXED_HEIGHT - TOP_BORDER_HEIGHT - BORDER_OFFSET_DISTANCE * 2;
        double rightButtonTotalHeight = baseButtonSize + buttonSpacing;

        int rightButtonCount = Math.Max(1, (int)((rightParentHeight + buttonSpacing) / rightButtonTotalHeight));

        for (int i = 0; i < rightButtonCount; i++)
        {
            var button = new Button();
            button.Style = (Style)Resources["MFDLSKButtonStyle"];
            button.Width = baseButtonSize;
            button.Height = baseButtonSize;
            // Spacing sits below each button here, because this column runs vertically and the
            // buttons are not rotated.
            button.Margin = new Thickness(0, 0, 0, buttonSpacing);
            Grid.SetRow(button, i);

            rightLSKButtonsList.Add(button);
            RightLSKButtons.Items.Add(button);
        }
    }

    /// <summary>
    /// Sizes the borders, offsets both button panels and the centre logo to the fixed frame, then
    /// rebuilds the border buttons.
    /// </summary>
    private void SetupFixedLayout()
    {
        // Set fixed heights
        TopBorder.Height = TOP_BORDER_HEIGHT;
        TopBorder.Margin = new Thickness(0, 0, 46, 0);
        RightBorder.Width = RIGHT_BORDER_WIDTH;
        RightBorderInner.Margin = new Thickness(0, RIGHT_BORDER_WIDTH, 0, 0);


        // A negative top margin lifts the rotated top buttons 15 units into the top band.
        double topContentOffsetDistance = -15;
        TopLSKButtons.Margin = new Thickness(BORDER_OFFSET_DISTANCE, topContentOffsetDistance, 0, 0);
        // Places the right column just inside the right border: 1600 - 47 + 10 = 1563 from the
        // left edge.
        double rightContentOffsetDistanceX = FIXED_WIDTH - RIGHT_BORDER_WIDTH + BORDER_OFFSET_DISTANCE;
        double rightContentOffsetDistance = RIGHT_CONTENT_OFFSET_DISTANCE;
        RightLSKButtons.Margin = new Thickness(rightContentOffsetDistanceX, rightContentOffsetDistance, 0, 0);

        // Set fixed center icon size
        if (DLTLogo != null)
        {
            DLTLogo.Width = CENTER_ICON_SIZE;
            DLTLogo.Height = CENTER_ICON_SIZE;
        }

        SetupBorderButtons();
    }

    /// <summary>
    /// Rebuilds the layout only while no top buttons exist. Later size changes leave the fixed
    /// layout untouched, so resizing never rebuilds the buttons.
    /// </summary>
    private void OnMainGridSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (topLSKButtonsList.Count == 0)
        {
            SetupFixedLayout();
        }
    }

    /// <summary>
    /// Pushes saved settings into the toggles and images, then applies the full-training overrides
    /// last, so forced values win over the saved ones just loaded.
    /// </summary>
    private void LoadSettings()
    {
        UpdateTimerLabel();
        UpdateSoundIntervalImage();
        VoiceSpeedToggle.IsChecked = settings.IsSlowSpeed;
        UpdateVoiceSpeedImage();
        DisplayScoreToggle.IsChecked = settings.DisplayDRTScore;
        UpdateDisplayScoreImage();
        DisplayDesiredEarToggle.IsChecked = settings.DisplayDesiredTGTEar;
        UpdateDisplayDesiredEarImage();
        UpdatePreferredEarImage();
        UpdateControllerConnectedStatus();
        UpdateTrainingModeImage();
        ApplyTrainingModeMenuState();
    }

    private void StartFadeAnimation()
    {
        fadeTimer!.Start();
    }

    /// <summary>
    /// The label ramps between 0.3 and 1.0 in steps of 0.02: 35 ticks of 50 ms, or 1.75 s, each
    /// way, which is a 3.5 s full cycle. The direction flips only at a bound, so a starting opacity
    /// outside that band is first walked back into it.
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
    /// Rebuilds the two-line readout, time on top and "Time Limit" below, as separate inlines. In
    /// full training the time line is the fixed per-session length shown twice and joined by " + ",
    /// because a full run is two sessions. Otherwise it is the editable TimeForGame.
    /// </summary>
    private void UpdateTimerLabel()
    {
        TimerLabel.Inlines.Clear();

        if (settings.IsFullTrainingMode)
        {
            // Show total duration (2x session length) with centered session time
            string time = DLTSettings.FormatTimeString(DLTFullProfile.EffectiveSecondsPerSession);
            TimerLabel.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = $"{time} + {time}" });
        }
        else
        {
            TimerLabel.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run
            {
                Text = DLTSettings.FormatTimeString(settings.TimeForGame)
            });
        }

        TimerLabel.Inlines.Add(new Microsoft.UI.Xaml.Documents.LineBreak());
        TimerLabel.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = "Time Limit" });

        // Recomputes the same first-line text as a plain string so its width can be measured,
        // since the inlines themselves are not measured.
        var timeLine = settings.IsFullTrainingMode
            ? $"{DLTSettings.FormatTimeString(DLTFullProfile.EffectiveSecondsPerSession)} + {DLTSettings.FormatTimeString(DLTFullProfile.EffectiveSecondsPerSession)}"
            : DLTSettings.FormatTimeString(settings.TimeForGame);
        ApplyTimerLabelSlotLayout(timeLine);
    }

    /// <summary>Expands the time readout into the region left of the ± buttons without changing row height.</summary>
    private void ApplyTimerLabelSlotLayout(string timeLine)
    {
        // Sizes the readout so the wider of its two lines fits, never narrower than the 230-unit
        // slot. In full mode the text is left-aligned behind a gutter that centres "Time Limit" in
        // the slot. For example, if "Time Limit" measures 80, the gutter is (230 - 80) / 2 = 75,
        // and the longer "time + time" line starts at the same edge and may spill to the right.
        if (TimerLabel is null) return;

        var timeWidth = MeasureTimerLineWidth(timeLine);
        var labelWidth = MeasureTimerLineWidth("Time Limit");
        var contentWidth = Math.Max(timeWidth, labelWidth);

        TimerLabel.Margin = new Thickness(TimerLabelSlotMarginLeft, 0, 0, 0);
        TimerLabel.HorizontalAlignment = HorizontalAlignment.Left;

        if (settings.IsFullTrainingMode)
        {
            TimerLabel.TextAlignment = TextAlignment.Left;
            var gutter = Math.Max(0, (TimerLabelSlotWidth - labelWidth) / 2);
            TimerLabel.Padding = new Thickness(gutter, 0, 0, 0);
            // The extra 4 units add slack beyond the measured text. Math.Max keeps the slot width
            // when the text is short.
            TimerLabel.Width = Math.Max(TimerLabelSlotWidth, gutter + contentWidth + 4);
        }
        else
        {
            TimerLabel.TextAlignment = TextAlignment.Center;
            TimerLabel.Padding = new Thickness(0);
            // Centred mode needs no gutter: the width is the slot or the content plus 4, whichever
            // is larger.
            TimerLabel.Width = Math.Max(TimerLabelSlotWidth, contentWidth + 4);
        }
    }

    /// <summary>
    /// Measures a throwaway TextBlock that copies TimerLabel's font family, size and weight.
    /// Infinite constraints mean the text does not wrap, so DesiredSize.Width is the width of the
    /// single line.
    /// </summary>
    private double MeasureTimerLineWidth(string text)
    {
        var measure = new TextBlock
        {
            Text = text,
            FontFamily = TimerLabel.FontFamily,
            FontSize = TimerLabel.FontSize,
            FontWeight = TimerLabel.FontWeight
        };
        measure.Measure(new Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
        return measure.DesiredSize.Width;
    }

    private void UpdateTrainingModeImage()
    {
        if (TrainingModeImage == null) return;
        TrainingModeImage.Source = PbmEncryptedImageService.CreateImageSource(settings.GetTrainingModeImageAsset());
    }

    /// <summary>
    /// Full training locks the per-session options: each control is disabled and its control and
    /// caption are dimmed to 0.4. The training-mode button itself is disabled while SuppressSave is
    /// set or a countdown runs, but is dimmed only for SuppressSave.
    /// </summary>
    private void ApplyTrainingModeMenuState()
    {
        bool full = settings.IsFullTrainingMode;

        if (TrainingModeButton != null)
        {
            TrainingModeButton.IsEnabled = !settings.SuppressSave && !isCountdownRunning;
            TrainingModeButton.Opacity = settings.SuppressSave ? 0.4 : 1.0;
        }

        SoundIntervalButton.IsEnabled = !full;
        SoundIntervalButton.Opacity = full ? 0.4 : 1.0;
        if (SoundIntervalTextImage != null)
            SoundIntervalTextImage.Opacity = full ? 0.4 : 1.0;

        VoiceSpeedToggle.IsEnabled = !full;
        VoiceSpeedToggle.Opacity = full ? 0.4 : 1.0;
        if (VoiceSpeedTextImage != null)
            VoiceSpeedTextImage.Opacity = full ? 0.4 : 1.0;

        IncreaseTimerButton.IsEnabled = !full;
        IncreaseTimerButton.Opacity = full ? 0.4 : 1.0;
        DecreaseTimerButton.IsEnabled = !full;
        DecreaseTimerButton.Opacity = full ? 0.4 : 1.0;
        if (TimerLabel != null)
            TimerLabel.Opacity = full ? 0.4 : 1.0;

        DisplayScoreToggle.IsEnabled = !full;
        DisplayScoreToggle.Opacity = full ? 0.4 : 1.0;
        if (DisplayScoreTextImage != null)
            DisplayScoreTextImage.Opacity = full ? 0.4 : 1.0;

        DisplayDesiredEarToggle.IsEnabled = !full;
        DisplayDesiredEarToggle.Opacity = full ? 0.4 : 1.0;
        if (DisplayDesiredEarTextImage != null)
            DisplayDesiredEarTextImage.Opacity = full ? 0.4 : 1.0;

        PreferredEarButton.IsEnabled = !full;
        PreferredEarButton.Opacity = full ? 0.4 : 1.0;
        if (PreferredEarTextImage != null)
            PreferredEarTextImage.Opacity = full ? 0.4 : 1.0;

        RefreshMenuSettingsDisplay();
    }

    /// <summary>Apply forced menu display values for full training without changing saved settings.</summary>
    private void RefreshMenuSettingsDisplay()
    {
        if (!settings.IsFullTrainingMode)
        {
            VoiceSpeedToggle.IsChecked = settings.IsSlowSpeed;
            DisplayScoreToggle.IsChecked = settings.DisplayDRTScore;
            DisplayDesiredEarToggle.IsChecked = settings.DisplayDesiredTGTEar;
        }

        UpdateTimerLabel();
        UpdateSoundIntervalImage();
        UpdateVoiceSpeedImage();
        UpdateDisplayScoreImage();
        UpdateDisplayDesiredEarImage();
        UpdatePreferredEarImage();
    }

    /// <summary>
    /// Full training shows a fixed 0.1 rate regardless of the saved VoiceRate. The helpers below do
    /// the same for the other options, returning forced values without writing them to settings.
    /// </summary>
    private double GetMenuVoiceRate()
    {
        if (settings.IsFullTrainingMode)
            return 0.1;
        return settings.VoiceRate;
    }

    private bool GetMenuIsSlowSpeed()
    {
        if (settings.IsFullTrainingMode)
            return false;
        return settings.IsSlowSpeed;
    }

    private bool GetMenuDisplayScore()
    {
        if (settings.IsFullTrainingMode)
            return false;
        return settings.DisplayDRTScore;
    }

    private bool GetMenuDisplayDesiredEar()
    {
        if (settings.IsFullTrainingMode)
            return false;
        return settings.DisplayDesiredTGTEar;
    }

    private PreferredTGTEar GetMenuPreferredEar()
    {
        if (settings.IsFullTrainingMode)
            return PreferredTGTEar.Random;
        return settings.PreferredTGTEar;
    }

    private void UpdateSoundIntervalImage()
    {
        // The first band the rate falls into picks the image. For example, 0.1 gives the _01
        // image, 0.3 the _05 image, 0.75 the _1 image, and anything above 1.0 the _2 image.
        var rate = GetMenuVoiceRate();
        string imageName = rate switch
        {
            <= 0.1 => "dlt_menu_scene_sound_interval_01_image.png",
            <= 0.25 => "dlt_menu_scene_sound_interval_25_image.png",
            <= 0.5 => "dlt_menu_scene_sound_interval_05_image.png",
            <= 1.0 => "dlt_menu_scene_sound_interval_1_image.png",
            _ => "dlt_menu_scene_sound_interval_2_image.png"
        };
        this.SoundIntervalImage.Source =
            PbmEncryptedImageService.CreateImageSource($"ms-appx:///Assets/PBM Assets/DLT Simulator/Menu/Settings/{imageName}");
    }

    private void UpdateVoiceSpeedImage()
    {
        // Unchecks the toggle in full mode so its visual state agrees with the forced "off" image
        // chosen next.
        if (settings.IsFullTrainingMode) VoiceSpeedToggle.IsChecked = false;
        string imageName = GetMenuIsSlowSpeed() ? "rc_simulator_on_button.png" : "rc_simulator_off_button.png";
        this.VoiceSpeedImage.Source =
            PbmEncryptedImageService.CreateImageSource($"ms-appx:///Assets/PBM Assets/Fighter Rear Cockpit/Menu/UI/{imageName}");
    }

    private void UpdateDisplayScoreImage()
    {
        if (settings.IsFullTrainingMode) DisplayScoreToggle.IsChecked = false;
        string imageName = GetMenuDisplayScore() ? "dlt_menu_scene_display_score_button_on_image.png" : "dlt_menu_scene_display_score_button_off_image.png";
        this.DisplayScoreImage.Source =
            PbmEncryptedImageService.CreateImageSource($"ms-appx:///Assets/PBM Assets/DLT Simulator/Menu/Settings/{imageName}");
    }

    private void UpdateDisplayDesiredEarImage()
    {
        if (settings.IsFullTrainingMode) DisplayDesiredEarToggle.IsChecked = false;
        string imageName = GetMenuDisplayDesiredEar() ? "dlt_menu_display_desired_ear_button_on_image.png" : "dlt_menu_display_desired_ear_button_off_image.png";
        this.DisplayDesiredEarImage.Source =
            PbmEncryptedImageService.CreateImageSource($"ms-appx:///Assets/PBM Assets/DLT Simulator/Menu/Settings/{imageName}");
    }

    private void UpdatePreferredEarImage()
    {
        var preferredEar = GetMenuPreferredEar();
        // Any value other than Left or Right, including Random, maps to the random image.
        string imageName = preferredEar switch
        {
            PreferredTGTEar.Left => "dlt_menu_scene_prefered_target_left_image.png",
            PreferredTGTEar.Right => "dlt_menu_scene_prefered_target_right_image.png",
            _ => "dlt_menu_scene_prefered_target_random_image.png"
        };
        this.PreferredEarImage.Source =
            PbmEncryptedImageService.CreateImageSource($"ms-appx:///Assets/PBM Assets/DLT Simulator/Menu/Settings/{imageName}");
    }

    /// <summary>
    /// Called from the 100 ms poll and from connect and disconnect events. Every call writes the
    /// combined state to settings.IsControllerConnectedDLT, even when the image is left alone.
    /// </summary>
    private void UpdateControllerConnectedStatus()
    {
        var controllerConnected = controllerIntegration?.IsControllerConnected ?? false;

        // When DLT is simulated, it always counts as "controller connected" for menu purposes.
        var dltSimulated = settings.IsSimulationEnabled && settings.ControllerVendorName.Count > 0;
        controllerConnected = controllerConnected || dltSimulated;

        settings.IsControllerConnectedDLT = controllerConnected;

        if (ControllerSettingsButton != null)
        {
            // The settings button stays usable whether or not a controller is connected, so
            // mappings can be set up beforehand.
            ControllerSettingsButton.IsEnabled = true;
            ControllerSettingsButton.Opacity = 1.0;
        }

        if (_lastControllerConnectedState == controllerConnected) return;
        _lastControllerConnectedState = controllerConnected;

        string imageName = controllerConnected ? "rc_simulator_controller_connected_yes_button.png" : "rc_simulator_controller_connected_no_button.png";
        this.ControllerConnectedStatusImage.Source =
            PbmEncryptedImageService.CreateImageSource($"ms-appx:///Assets/PBM Assets/Fighter Rear Cockpit/Menu/Controllers/{imageName}");

        UpdateControllerTypeLabel();
    }

    /// <summary>
    /// Chooses one of four panel states. Without a manager or controllers, the panel is hidden.
    /// With an active profile, the panel is steady and shows the profile's name. With no compatible
    /// profile, the panel fades. With one or more compatible profiles but none active, the panel
    /// pulses and shows the count.
    /// </summary>
    private void UpdateProfileStatus()
    {
        if (controllerManager == null || controllerManager.Controllers.Count == 0)
        {
            StopProfilePanelAnimations();
            ProfileStatusPanel.Visibility = Visibility.Collapsed;
            return;
        }

        ProfileStatusPanel.Visibility = Visibility.Visible;

        if (controllerManager.ActiveProfile != null)
        {
            ProfileStatusLabel.Text = "Active Controller Profile";
            ProfileNameLabel.Text = controllerManager.ActiveProfile.Name;
            ProfileActionLabel.Text = "Modify in Mapping Settings";
            StopProfilePanelAnimations();
            // Stopping the storyboards does not remove the pulse's ScaleTransform. Clearing it
            // here and restoring full opacity leaves the panel steady.
            ProfileStatusPanel.RenderTransform = null;
            ProfileStatusPanel.Opacity = 1.0;
        }
        else
        {
            // Compatibility is judged against the GUIDs of every currently connected controller.
            var connectedGUIDs = controllerManager.Controllers.Select(c => c.GUID).ToList();
            var compatibleProfiles = controllerManager.Profiles.Where(p => p.IsCompatibleWith(connectedGUIDs)).ToList();
            if (compatibleProfiles.Count == 0)
            {
                ProfileStatusLabel.Text = "Controller Profile Required";
                ProfileNameLabel.Text = "No Compatible Profile Found";
                ProfileActionLabel.Text = "Configure Controls in Mapping Settings";
                StartProfilePanelFadeAnimation();
                return;
            }
            else
            {
                ProfileStatusLabel.Text = "Select Controller Profile";
                // Pluralises the count: one match shows "1 Compatible Profile", three show "3
                // Compatible Profiles".
                ProfileNameLabel.Text = compatibleProfiles.Count == 1
                    ? $"1 Compatible Profile"
                    : $"{compatibleProfiles.Count} Compatible Profiles";
            }

            ProfileActionLabel.Text = "Tap Mapping Settings to Select Profile";

            StartProfilePanelPulseAnimation();
        }
    }

    /// <summary>
    /// Runs every second; a run that has no active profile starts a repeating storyboard on the
    /// panel only when that storyboard is not already running.
    /// </summary>
    private void OnProfileUpdateTick(object? sender, object e)
    {
        UpdateProfileStatus();
    }

    /// <summary>
    /// Rebuilds the vendor map from scratch on each 100 ms tick, so disconnected controllers drop
    /// out. The map is keyed by name, so two controllers with the same name leave a single entry
    /// holding the last one's value.
    /// </summary>
    private void OnControllerUpdateTick(object? sender, object e)
    {
        if (controllerManager == null)
            return;

        settings.ControllerVendorName.Clear();

        foreach (var controller in controllerManager.Controllers)
            settings.ControllerVendorName[controller.Name] = controller.IsGameController;

        // Resets an out-of-range selection to the first entry, for example after the controller
        // list shrinks.
        if (settings.SelectedControllerIndex >= settings.ControllerListArray.Count)
            settings.SelectedControllerIndex = 0;

        UpdateControllerConnectedStatus();
    }

    /// <summary>
    /// Subscribes to connect and disconnect events before awaiting initialisation, so a change
    /// during start-up is still seen. Any exception is swallowed, which leaves the menu working
    /// without controller features. When initialisation reports failure, nothing further is set up
    /// here.
    /// </summary>
    private async void InitializeControllerSupport()
    {
        try
        {
            controllerManager = ControllerManager.Instance;
            controllerIntegration = new DLTControllerIntegration();
            controllerIntegration.ControllerConnected += OnControllerConnected;
            controllerIntegration.ControllerDisconnected += OnControllerDisconnected;
            var success = await controllerIntegration.InitializeAsync();

            if (success)
            {
                // Ensure polling is active
                controllerManager.EnsurePollingActive();

                UpdateControllerConnectedStatus();
                UpdateProfileStatus();
                // Records usage once per controller name before the type label is created.
                await LogControllerUsageAsync();

                // Create controller type label if controller is connected
                if (controllerIntegration.IsControllerConnected)
                {
                    CreateControllerTypeLabel();
                }
            }
        }
        catch (Exception ex)
        {
        }
    }

    /// <summary>
    /// Creates the type label only once and inserts it directly after the first child of the right
    /// settings panel, or appends it if the panel is empty. It then hands off to
    /// UpdateControllerTypeLabel.
    /// </summary>
    private void CreateControllerTypeLabel()
    {
        if (gameControllerTypeConnectedLabel == null)
        {
            // Create controller type connected label - left of ControllerConnectedPanel
            var isControllerConnected = controllerIntegration?.IsControllerConnected ?? false;
            gameControllerTypeConnectedLabel = new TextBlock
            {
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 14,
                FontWeight = Microsoft.UI.Text.FontWeights.Bold,
                Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 75, 241, 0)),
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 200,
                Margin = new Thickness(0, 0, 100, 0),
                Visibility = isControllerConnected ? Visibility.Visible : Visibility.Collapsed
            };

            // Insert into RightSettingsPanel, after ControllerConnectedRow
            if (RightSettingsPanel != null)
            {
                if (RightSettingsPanel.Children.Count > 0)
                {
                    // Insert after the first row (index 1)
                    RightSettingsPanel.Children.Insert(1, gameControllerTypeConnectedLabel);
                }
                else
                {
                    RightSettingsPanel.Children.Add(gameControllerTypeConnectedLabel);
                }
            }
        }

        UpdateControllerTypeLabel();
    }

    /// <summary>
    /// Blanks and collapses the label, and detaches the click handler so repeated calls never leave
    /// it attached more than once.
    /// </summary>
    private void UpdateControllerTypeLabel()
    {
        if (gameControllerTypeConnectedLabel == null)
            return;

        gameControllerTypeConnectedLabel.Text = "";
        gameControllerTypeConnectedLabel.Visibility = Visibility.Collapsed;
        gameControllerTypeConnectedLabel.PointerPressed -= OnControllerTypeLabelClick;
    }

    /// <summary>
    /// Sets the flag only on the first click while it is still false. Later clicks do nothing, not
    /// even play a sound.
    /// </summary>
    private void OnControllerTypeLabelClick(object sender, PointerRoutedEventArgs e)
    {
        if (!settings.HasPurchasedJoystickUsage)
        {
            settings.HasPurchasedJoystickUsage = true;
            UpdateControllerTypeLabel();
            soundManager.PlayLSKToggle();
        }
    }
    /// <summary>
    /// Controller events may arrive off the UI thread, so the UI work is queued onto this control's
    /// DispatcherQueue.
    /// </summary>
    private void OnControllerConnected(object? sender, EventArgs e)
    {
        DispatcherQueue.TryEnqueue(() =>
        {
            UpdateControllerConnectedStatus();
            UpdateProfileStatus();
            CreateControllerTypeLabel();
        });
    }

    private void OnControllerDisconnected(object? sender, EventArgs e)
    {
        DispatcherQueue.TryEnqueue(() =>
        {
            UpdateControllerConnectedStatus();
            UpdateProfileStatus();
            // Blanks and collapses the type label, the same steps as UpdateControllerTypeLabel,
            // while keeping the label for a later reconnect.
            if (gameControllerTypeConnectedLabel != null)
            {
                gameControllerTypeConnectedLabel.Text = "";
                gameControllerTypeConnectedLabel.Visibility = Visibility.Collapsed;
                gameControllerTypeConnectedLabel.PointerPressed -= OnControllerTypeLabelClick;
            }
        });
    }

    /// <summary>
    /// The null check matters because UpdateProfileStatus runs every second. Without it, the
    /// repeating storyboard would be rebuilt and restarted on each tick. Starting the fade first
    /// stops the pulse, so at most one storyboard runs.
    /// </summary>
    private void StartProfilePanelFadeAnimation()
    {
        if (profilePanelFadeStoryboard != null) return;
        StopProfilePanelAnimations();

        // Opacity swings from 1.0 down to 0.4 and back, two seconds per round trip, until it is
        // stopped.
        var fadeAnimation = new DoubleAnimation
        {
            From = 1.0,
            To = 0.4,
            Duration = TimeSpan.FromSeconds(1.0),
            AutoReverse = true,
            RepeatBehavior = RepeatBehavior.Forever
        };

        var storyboard = new Storyboard();
        storyboard.Children.Add(fadeAnimation);
        Storyboard.SetTarget(fadeAnimation, ProfileStatusPanel);
        Storyboard.SetTargetProperty(fadeAnimation, "Opacity");

        profilePanelFadeStoryboard = storyboard;
        storyboard.Begin();
    }

    private void StartProfilePanelPulseAnimation()
    {
        if (profilePanelPulseStoryboard != null) return;
        StopProfilePanelAnimations();

        // The scale centre is taken from the panel's size at this moment, so the pulse grows
        // around the panel's centre as it was then measured.
        var scaleTransform = new ScaleTransform
        {
            CenterX = ProfileStatusPanel.ActualWidth / 2,
            CenterY = ProfileStatusPanel.ActualHeight / 2,
            ScaleX = 1.0,
            ScaleY = 1.0
        };

        ProfileStatusPanel.RenderTransform = scaleTransform;

        // X and Y use identical 1.0 to 1.05 animations so the panel scales evenly, three seconds
        // per round trip.
        var scaleAnimationX = new DoubleAnimation
        {
            From = 1.0,
            To = 1.05,
            Duration = TimeSpan.FromSeconds(1.5),
            AutoReverse = true,
            RepeatBehavior = RepeatBehavior.Forever
        };

        var scaleAnimationY = new DoubleAnimation
        {
            From = 1.0,
            To = 1.05,
            Duration = TimeSpan.FromSeconds(1.5),
            AutoReverse = true,
            RepeatBehavior = RepeatBehavior.Forever
        };

        var storyboard = new Storyboard();
        storyboard.Children.Add(scaleAnimationX);
        storyboard.Children.Add(scaleAnimationY);

        Storyboard.SetTarget(scaleAnimationX, scaleTransform);
        Storyboard.SetTargetProperty(scaleAnimationX, "ScaleX");

        Storyboard.SetTarget(scaleAnimationY, scaleTransform);
        Storyboard.SetTargetProperty(scaleAnimationY, "ScaleY");

        profilePanelPulseStoryboard = storyboard;
        storyboard.Begin();
    }

    /// <summary>
    /// Nulling both fields is what allows the Start* methods to build a storyboard again later.
    /// </summary>
    private void StopProfilePanelAnimations()
    {
        profilePanelFadeStoryboard?.Stop();
        profilePanelFadeStoryboard = null;
        profilePanelPulseStoryboard?.Stop();
        profilePanelPulseStoryboard = null;
    }

    #region Event Handlers

    /// <summary>
    /// Does nothing while the report popup is visible, so that popup still receives these keys.
    /// </summary>
    private void OnMenuPreviewKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (reportPopup?.IsVisible == true) return;

        // Swallow GameSelect (Enter/Space), Delete and Escape so the menu's
        // own key-based controls cannot be activated and a deferred
        // Escape cannot slip through and dump the InputManager back to
        // MainView. All other keys flow through to DLTMenuHardwareController.
        switch (e.Key)
        {
            case VirtualKey.Escape:
            case VirtualKey.Enter:
            case VirtualKey.Space:
            case VirtualKey.Delete:
                e.Handled = true;
                break;
        }
    }

    private void OnNavigationBackButtonClick(object sender, RoutedEventArgs e)
    {
        soundManager.PlayLSKToggle();

        // During the countdown, Back cancels the countdown instead of leaving: the overlay is
        // hidden and the menu pulse resumes. Clearing isCountdownRunning also stops the pending
        // ear-sound callbacks from starting the countdown timer.
        if (isCountdownRunning)
        {
            // Cancel startup sequence and return to MFD
            countdownTimer!.Stop();
            isCountdownRunning = false;
            CountdownOverlay.Visibility = Visibility.Collapsed;
            MainMenuContent.Visibility = Visibility.Visible;
            fadeTimer!.Start();
        }
        else
        {
            // Block back navigation when any panel is open
            if (HelpPageOverlay.Visibility == Visibility.Visible || reportPopup?.IsVisible == true)
                return;

            // Leaving the menu closes any active controller window and stops the fade and profile
            // timers before the owner navigates away.
            ControllerWindowManager.CloseActiveWindow();
            fadeTimer?.Stop();
            profileUpdateTimer?.Stop();
            onBackPressed?.Invoke();
        }
    }

    private void OnTrainingModeButtonClick(object sender, RoutedEventArgs e)
    {
        if (isCountdownRunning || settings.SuppressSave) return;

        // CycleTrainingMode changes the mode; the image and the locking of the other controls are
        // then refreshed from it.
        settings.CycleTrainingMode();
        UpdateTrainingModeImage();
        ApplyTrainingModeMenuState();
        soundManager.PlayLSKToggle();
    }

    private void OnSoundIntervalButtonClick(object sender, RoutedEventArgs e)
    {
        if (isCountdownRunning) return;
        if (settings.IsFullTrainingMode) return;

        settings.CycleVoiceRate();
        UpdateSoundIntervalImage();
        soundManager.PlayLSKToggle();
    }

    /// <summary>
    /// The click has already flipped IsChecked. In full mode it is forced back to unchecked. During
    /// a countdown the flip is undone, so settings keep their value. The score and desired-ear
    /// toggles below follow the same pattern.
    /// </summary>
    private void OnVoiceSpeedToggleClick(object sender, RoutedEventArgs e)
    {
        if (settings.IsFullTrainingMode)
        {
            VoiceSpeedToggle.IsChecked = false;
            return;
        }
        if (isCountdownRunning)
        {
            // Revert visual state while the countdown runs
            VoiceSpeedToggle.IsChecked = !VoiceSpeedToggle.IsChecked;
            return;
        }
        settings.IsSlowSpeed = VoiceSpeedToggle.IsChecked == true;
        UpdateVoiceSpeedImage();
        soundManager.PlayLSKToggle();
    }

    private void OnIncreaseTimerClick(object sender, RoutedEventArgs e)
    {
        if (isCountdownRunning) return;

        if (settings.IsFullTrainingMode) return;

        // Steps of 30 s, raised only while below 600 and lowered only while above 60. Starting
        // from a multiple of 30 in range, the value stays between 60 and 600; for example, 570
        // rises to 600 and goes no further.
        if (settings.TimeForGame < 600)
        {
            settings.TimeForGame += 30;
            UpdateTimerLabel();
            soundManager.PlayLSKToggle();
        }
    }

    private void OnDecreaseTimerClick(object sender, RoutedEventArgs e)
    {
        if (isCountdownRunning) return;

        if (settings.IsFullTrainingMode) return;

        if (settings.TimeForGame > 60)
        {
            settings.TimeForGame -= 30;
            UpdateTimerLabel();
            soundManager.PlayLSKToggle();
        }
    }

    private void OnDisplayScoreToggleClick(object sender, RoutedEventArgs e)
    {
        if (settings.IsFullTrainingMode)
        {
            DisplayScoreToggle.IsChecked = false;
            return;
        }
        if (isCountdownRunning)
        {
            // Revert visual state while the countdown runs
            DisplayScoreToggle.IsChecked = !DisplayScoreToggle.IsChecked;
            return;
        }
        settings.DisplayDRTScore = DisplayScoreToggle.IsChecked == true;
        UpdateDisplayScoreImage();
        soundManager.PlayLSKToggle();
    }

    private void OnDisplayDesiredEarToggleClick(object sender, RoutedEventArgs e)
    {
        if (settings.IsFullTrainingMode)
        {
            DisplayDesiredEarToggle.IsChecked = false;
            return;
        }
        if (isCountdownRunning)
        {
            // Revert visual state while the countdown runs
            DisplayDesiredEarToggle.IsChecked = !DisplayDesiredEarToggle.IsChecked;
            return;
        }
        settings.DisplayDesiredTGTEar = DisplayDesiredEarToggle.IsChecked == true;
        UpdateDisplayDesiredEarImage();
        soundManager.PlayLSKToggle();
    }

    private void OnPreferredEarButtonClick(object sender, RoutedEventArgs e)
    {
        if (isCountdownRunning) return;

        if (settings.IsFullTrainingMode) return;

        settings.CyclePreferredTGTEar();
        UpdatePreferredEarImage();
        soundManager.PlayLSKToggle();
    }

    /// <summary>
    /// Reuses the open mapping window if there is one. If activating it throws, the reference is
    /// dropped and a new DLT window is created below.
    /// </summary>
    private void OnControllerSettingsButtonClick(object sender, RoutedEventArgs e)
    {
        if (isCountdownRunning) return;

        soundManager.PlayLSKToggle();

        if (controllerMappingWindow != null)
        {
            // Try to activate the window, if it fails (window is closed), create a new one
            try
            {
                controllerMappingWindow.Activate();
                var appWindow = controllerMappingWindow.AppWindow;
                appWindow?.Show();
            }
            catch (Exception ex)
            {
                controllerMappingWindow = null;
                // Fall through to create a new window
            }
        }

        if (controllerMappingWindow == null)
        {
            controllerMappingWindow = new ControllerMappingWindow(SimulatorType.DLT);
            // When the window closes, the reference is cleared so the next click opens a new one,
            // and the profile and connection displays are refreshed because mappings may have
            // changed.
            controllerMappingWindow.Closed += (s, args) =>
            {
                controllerMappingWindow = null;
                UpdateProfileStatus();
                UpdateControllerConnectedStatus();
                if (controllerIntegration != null)
                {
                    bool hasMappings = controllerIntegration.HasDLTButtonMappings;
                }
            };
            controllerMappingWindow.Activate();
        }
    }


    private void OnHelpButtonClick(object sender, RoutedEventArgs e)
    {
        if (isCountdownRunning || reportPopup?.IsVisible == true) return;

        soundManager.PlayLSKToggle();
        ShowHelpPage();
    }

    /// <summary>
    /// Async void; the caller continues at the first await. The overlay is made visible fully
    /// transparent with its content shifted down by the top-border height, then shown and slid up
    /// to its resting place.
    /// </summary>
    private async void ShowHelpPage()
    {
        // Prepare for animation - start slightly below final position
        HelpPageOverlay.Visibility = Visibility.Visible;
        HelpPageBackground.Opacity = 0;
        HelpContentContainer.Opacity = 0;
        HelpBackButton.Opacity = 0;
        HelpContentTransform.Y = TOP_BORDER_HEIGHT;

        // Small delay for visibility to take effect
        await Task.Delay(1);

        // Animate overlay background fade
        HelpPageBackground.Opacity = 1;
        HelpContentContainer.Opacity = 1;
        HelpBackButton.Opacity = 1;

        // Create "float up" animation for content
        var floatUpAnimation = new DoubleAnimation
        {
            From = TOP_BORDER_HEIGHT,
            To = 0,
            Duration = TimeSpan.FromMilliseconds(300),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };

        var storyboard = new Storyboard();
        storyboard.Children.Add(floatUpAnimation);

        Storyboard.SetTarget(floatUpAnimation, HelpContentTransform);
        Storyboard.SetTargetProperty(floatUpAnimation, "Y");

        storyboard.Begin();
    }

    /// <summary>
    /// Hides the content immediately, runs the 300 ms slide-down on the transparent content, and
    /// collapses the overlay after a matching 300 ms delay.
    /// </summary>
    private async void OnHelpBackButtonClick(object sender, RoutedEventArgs e)
    {
        soundManager.PlayLSKToggle();

        // Prepare for animation - start at current position
        HelpPageBackground.Opacity = 0;
        HelpContentContainer.Opacity = 0;
        HelpBackButton.Opacity = 0;

        // Create "sink down" animation for content
        var sinkDownAnimation = new DoubleAnimation
        {
            From = 0,
            To = TOP_BORDER_HEIGHT,
            Duration = TimeSpan.FromMilliseconds(300),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
        };

        var storyboard = new Storyboard();
        storyboard.Children.Add(sinkDownAnimation);

        Storyboard.SetTarget(sinkDownAnimation, HelpContentTransform);
        Storyboard.SetTargetProperty(sinkDownAnimation, "Y");

        storyboard.Begin();

        // Wait for animation to complete before hiding
        await Task.Delay(300);

        HelpPageOverlay.Visibility = Visibility.Collapsed;
    }

    private void OnReportErrorsButtonClick(object sender, RoutedEventArgs e)
    {
        if (isCountdownRunning) return;

        soundManager.PlayLSKToggle();
        ShowReportErrorsPopup();
    }

    /// <summary>
    /// Builds the popup only when no instance exists. Its first callback hides it and its second
    /// plays the click sound.
    /// </summary>
    private void ShowReportErrorsPopup()
    {
        // Lazy-init the popup (created once, reused)
        if (reportPopup == null)
        {
            reportPopup = new DLTReportErrorsSuggestionsView(
                () =>
                {
                    HideReportErrorsPopup();
                },
                () =>
                {
                    soundManager.PlayLSKToggle();
                });
        }

        // Ensure it is added to the root Grid content, or the parent Grid (only once)
        var rootGrid = (Content as Grid) ?? (Parent as Grid);
        if (rootGrid != null && !rootGrid.Children.Contains(reportPopup))
        {
            rootGrid.Children.Add(reportPopup);
        }

        reportPopup.Show();
    }

    /// <summary>
    /// Waits for the popup's own hide to finish, then removes it from its host and drops the
    /// reference, so the next show builds a new instance.
    /// </summary>
    private async void HideReportErrorsPopup()
    {
        if (reportPopup != null)
        {
            await reportPopup.Hide();

            // Remove from root Grid or parent Grid
            var rootGrid = (Content as Grid) ?? (Parent as Grid);
            if (rootGrid != null && rootGrid.Children.Contains(reportPopup))
            {
                rootGrid.Children.Remove(reportPopup);
            }

            reportPopup = null;
        }
    }

    /// <summary>
    /// Checks if the game is ready to start. Returns false if a
    /// controller is connected but no profile is active.
    /// </summary>
    private bool PrepareForGameView()
    {
        // If a controller is connected but no profile is active – abort
        if (controllerManager != null && controllerManager.Controllers.Count > 0
            && controllerManager.ActiveProfile == null)
        {
            return false;
        }
        return true;
    }

    /// <summary>Shows a HUD alert when the controller setup is incomplete.</summary>
    private async void ShowControllerProfileRequiredAlert()
    {
        var contentPanel = new Grid();
        contentPanel.HorizontalAlignment = HorizontalAlignment.Stretch;

        // Accent bar
        var accentBar = new Border
        {
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0x33, 0x4B, 0xF1, 0x00)),
            Height = 4,
            CornerRadius = new CornerRadius(2),
            Margin = new Thickness(0, 0, 0, 12)
        };

        // Card container
        var card = new Border
        {
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0x1A, 0x1A, 0x1A)),
            BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(0x33, 0x4B, 0xF1, 0x00)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(18),
            Margin = new Thickness(0)
        };

        // Content stack
        var innerStack = new StackPanel { Spacing = 12, HorizontalAlignment = HorizontalAlignment.Center, MaxWidth = 440 };

        // Icon container
        var iconContainer = new Grid { HorizontalAlignment = HorizontalAlignment.Center };
        var iconBg = new Border
        {
            Width = 44, Height = 44,
            CornerRadius = new CornerRadius(22),
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0x1A, 0x4B, 0xF1, 0x00)),
            BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(0x66, 0x4B, 0xF1, 0x00)),
            BorderThickness = new Thickness(1)
        };
        var icon = new TextBlock
        {
            Text = "\uE7BA",
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 20,
            Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0x4B, 0xF1, 0x00)),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        iconContainer.Children.Add(iconBg);
        iconContainer.Children.Add(icon);

        // Message
        var message = new TextBlock
        {
            Text = "A controller is connected but no profile is ACTIVE.\nPlease select or create a profile in Controller Settings.",
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 18,
            Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0x4B, 0xF1, 0x00)),
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Left
        };

        innerStack.Children.Add(iconContainer);
        innerStack.Children.Add(message);
        card.Child = innerStack;

        contentPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        contentPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        contentPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        Grid.SetRow(accentBar, 0);
        Grid.SetRow(card, 1);

        contentPanel.Children.Add(accentBar);
        contentPanel.Children.Add(card);

        // OK Button
        ContentDialog? dialog = null;
        var okButton = new Button
        {
            Content = "OK",
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 14, 0, 0),
            Style = (Style)Resources["HudDialogButtonStyle"]
        };
        okButton.Click += (s, e) =>
        {
            soundManager.PlayLSKToggle();
            dialog?.Hide();
        };

        Grid.SetRow(okButton, 2);
        contentPanel.Children.Add(okButton);

        dialog = new ContentDialog
        {
            Title = "Controller Profile Required",
            Content = contentPanel,
            XamlRoot = this.XamlRoot,
            Style = (Style)Resources["DLTHudContentDialogStyle"]
        };

        await dialog.ShowAsync();
    }

    /// <summary>
    /// Checks the profile before anything else. When it fails, an alert is shown and no countdown
    /// state changes.
    /// </summary>
    private void OnTapToStartClick(object sender, PointerRoutedEventArgs e)
    {
        if (isCountdownRunning) return;
        soundManager.PlayLSKToggle();

        // Check the controller profile before starting countdown
        if (!PrepareForGameView())
        {
            ShowControllerProfileRequiredAlert();
            return;
        }

        StartCountdown();
    }

    /// <summary>
    /// Sets the countdown flag before any sound plays, so the settings handlers are already blocked
    /// during the ear-identification sounds. The number 5 is displayed but not yet counting.
    /// </summary>
    private void StartCountdown()
    {
        isCountdownRunning = true;
        fadeTimer!.Stop();

        // Determine the actual target ear for this session
        if (settings.IsFullTrainingMode)
        {
            // Full training: always Random for both sessions
            actualTargetEar = PreferredTGTEar.Random;
            TargetEarLabel.Visibility = Visibility.Collapsed;
            SessionCountdownStatusLabel.Text = "Session 1 of 2";
            SessionCountdownStatusLabel.Visibility = Visibility.Visible;
        }
        else
        {
            // In normal mode the ear is resolved once here from settings. The label names it only
            // when displaying the desired ear is enabled.
            actualTargetEar = settings.GetRandomPreferredTGTEar();
            SessionCountdownStatusLabel.Visibility = Visibility.Collapsed;
            TargetEarLabel.Text = $"Target Ear: {actualTargetEar}";
            TargetEarLabel.Visibility = settings.DisplayDesiredTGTEar ? Visibility.Visible : Visibility.Collapsed;
        }

        MainMenuContent.Visibility = Visibility.Collapsed;
        countdownValue = 5;
        CountdownText.Text = countdownValue.ToString();
        CountdownOverlay.Visibility = Visibility.Visible;

        // First play the Left/Right ear identification sounds
        PlayEarIdentificationSounds();
    }

    /// <summary>
    /// Plays the left-ear cue, waits 750 ms, then plays the right-ear cue. The countdown timer is
    /// started by whichever comes first: the right cue's completion callback plus 150 ms, or a
    /// fallback 2 s after the right cue began. Both paths start the timer only if it is not already
    /// running and the countdown has not been cancelled.
    /// </summary>
    private async void PlayEarIdentificationSounds()
    {
        try
        {
            // Play left ear sound
            soundManager.PlayDLTLeftEar();
            await Task.Delay(750); // 750ms delay after left ear sound

            // Play right ear sound with completion callback
            soundManager.PlayDLTRightEar(() =>
            {
                // Start countdown shortly after right ear sound finishes
                Task.Run(async () =>
                {
                    await Task.Delay(150); // visual buffer so "Right ear" audio clears before beeps
                    this.DispatcherQueue.TryEnqueue(() =>
                    {
                        if (!countdownTimer!.IsEnabled && isCountdownRunning)
                        {
                            countdownTimer.Start();
                        }
                    });
                });
            });

            // Fallback timer in case completion callback fails
            await Task.Delay(2000); // 2 second fallback
            // This check runs on the UI thread after the await. When the callback has already
            // started the timer, IsEnabled is true and the fallback does nothing.
            if (!countdownTimer!.IsEnabled && isCountdownRunning)
            {
                // Start countdown on UI dispatcher after fallback
                this.DispatcherQueue.TryEnqueue(() =>
                {
                    countdownTimer.Start();
                });
            }
        }
        catch (Exception ex)
        {
            // Fallback: start countdown right away
            this.DispatcherQueue.TryEnqueue(() =>
            {
                countdownTimer!.Start();
            });
        }
    }

    /// <summary>
    /// Called once a second. Values from 4 down to 1 are shown with a beep. Reaching 0 hides the
    /// overlay, stops the countdown, fade and profile timers, and hands actualTargetEar to the
    /// owner.
    /// </summary>
    private void OnCountdownTick(object? sender, object e)
    {
        countdownValue--;

        if (countdownValue > 0)
        {
            CountdownText.Text = countdownValue.ToString();
            // Play beep sound for each remaining numeral
            soundManager.PlayBeep();
        }
        else
        {
            // Countdown finished
            countdownTimer!.Stop();
            CountdownOverlay.Visibility = Visibility.Collapsed;
            fadeTimer!.Stop();
            profileUpdateTimer!.Stop();

            // Notify the main window to start the game with the calculated target ear
            onStartGame?.Invoke(actualTargetEar);
        }
    }

    /// <summary>
    /// Stops all four timers, closes the mapping window and ignores any error from doing so, then
    /// detaches from and disposes the controller integration. The early null checks cover an unload
    /// before initialisation finished.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        countdownTimer?.Stop();
        fadeTimer?.Stop();
        profileUpdateTimer?.Stop();
        controllerUpdateTimer?.Stop();

        // Close control settings window if open
        if (controllerMappingWindow != null)
        {
            try
            {
                controllerMappingWindow.Close();
                controllerMappingWindow = null;
            }
            catch (Exception ex)
            {
                // Ignore errors when closing window
            }
        }

        if (controllerIntegration != null)
        {
            controllerIntegration.ControllerConnected -= OnControllerConnected;
            controllerIntegration.ControllerDisconnected -= OnControllerDisconnected;
            controllerIntegration.Dispose();
            controllerIntegration = null;
        }
    }

    #endregion

    /// <summary>
    /// Looks only at the first connected controller. Its name is recorded locally before the usage
    /// increment is requested, and that request is not awaited. Errors are swallowed so logging
    /// never affects the menu.
    /// </summary>
    private async Task LogControllerUsageAsync()
    {
        try
        {
            var controllerName = controllerManager?.Controllers.FirstOrDefault()?.Name;
            if (!string.IsNullOrEmpty(controllerName) && !_controllersLogged.Contains(controllerName))
            {
                _controllersLogged.Add(controllerName);
                ControllerUsageService.Instance.IncrementUsageAsync(controllerName);
            }
        }
        catch (Exception ex)
        {
        }
    }

    /// <summary>
    /// Uploads the active profile when one exists. Exceptions are swallowed, and nothing happens
    /// without an active profile.
    /// </summary>
    private async Task UploadActiveControllerProfileAsync()
    {
        try
        {
            if (controllerManager?.ActiveProfile != null)
            {
                await ControllerUsageService.Instance.UploadActiveControllerProfileAsync(controllerManager.ActiveProfile);
            }
        }
        catch (Exception ex)
        {
        }
    }
}
