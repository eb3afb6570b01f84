/*
 * Runs the RC simulator's start menu: it shows and edits the shared RCSettings singleton, watches
 * controllers through ControllerManager, and launches a run through the onStartGame callback. In
 * Full mode the menu shows a fixed profile and locks its controls; in Practice mode it shows and
 * edits the saved settings. Two DispatcherTimers poll controller state, and that state decides
 * whether the DLT toggle and listening rows are shown and whether DLT can run. Pressing Start
 * checks controller and profile state, may show the emergency procedures view, then runs a
 * five-second countdown. While the countdown runs, isCountdownRunning blocks almost every other
 * button.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Windows.UI;
using Microsoft.UI;
using QuadeLia.Services;
using QuadeLia.Views.Tests.PBM.UAVSimulator.Services;
using QuadeLia.Views.Tests.PBM.RCSimulator.Models;
using QuadeLia.Controllers.Services;
using QuadeLia.Controllers.Models;
using SoundManager = QuadeLia.Views.Tests.PBM.UAVSimulator.Services.SoundManager;

namespace QuadeLia.Views
{
    public sealed partial class RCMenuScene : UserControl
    {
        // Fixed parameters
        private const double FIXED_WIDTH = 1600;
        private const double FIXED_HEIGHT = 1000;
        /// <summary>
        /// Each LSK button is a 55-unit square, and BUTTON_SPACING is the gap after every button
        /// except the last. One slot is therefore 120 units, and SetupBorderButtons divides the
        /// border length by that to get the button count.
        /// </summary>
        private const double BASE_BUTTON_SIZE = 55;
        private const double BORDER_OFFSET_DISTANCE = 10;
        private const double BUTTON_SPACING = 65;
        private const double CENTER_ICON_SIZE = 300;
        private const double TOP_BORDER_HEIGHT = 50;
        private const double RIGHT_BORDER_WIDTH = 47;
        
        /// <summary>
        /// Counts down once per second during the pre-run countdown. StartCountdown resets it to 5,
        /// and OnCountdownTick starts the run when it reaches 0.
        /// </summary>
        private int countdownValue = 5;
        private DispatcherTimer countdownTimer;
        private DispatcherTimer fadeTimer;
        /// <summary>
        /// Direction of the Start button's opacity pulse: true while opacity rises toward 1.0,
        /// false while it falls toward 0.3.
        /// </summary>
        private bool fadeIn = true;
        /// <summary>
        /// Set by StartCountdown and cleared on completion or when Back cancels. Most click
        /// handlers return early while it is true, so settings cannot change during the countdown.
        /// </summary>
        private bool isCountdownRunning = false;
        
        // Callbacks
        private readonly Action onBackPressed;
        /// <summary>
        /// Receives the training mode for the run and the ear already resolved in StartCountdown.
        /// That ear is Left or Right, or the saved preferred ear in Practice mode.
        /// </summary>
        private readonly Action<RCTrainingMode, RCPreferredTargetEar> onStartGame;
        
        // Settings
        private RCSettings settings;
        private SoundManager soundManager;
        
        // Right panel states
        private RCPreferredTargetEar actualTargetEar;
        /// <summary>
        /// The lists mirror what was added to the two ItemsControls. OnMainGridSizeChanged reads an
        /// empty top list as a sign that the border buttons were never built.
        /// </summary>
        private List<Button> topLSKButtonsList = new List<Button>();
        private List<Button> rightLSKButtonsList = new List<Button>();
        
        /// <summary>
        /// The member names double as the stored values: LoadSettings parses the settings string
        /// with Enum.TryParse, and OnInputMethodButtonClick saves ToString(). Renaming a member
        /// would stop older saved values from parsing.
        /// </summary>
        private enum InputMethod
        {
            Keyboard,
            Mouse
        }

        // Controller mapping window reference
        private Tests.PBM.ControllerMapping.ControllerMappingWindow? controllerMappingWindow;
        
        // Controller manager reference
        private ControllerManager? controllerManager;
        /// <summary>
        /// Names of controllers whose usage was already recorded by this menu instance, so
        /// LogControllerUsageAsync counts each name at most once per instance.
        /// </summary>
        private readonly HashSet<string> _controllersLogged = new HashSet<string>();

        // Add a timer for controller updates
        private DispatcherTimer? controllerUpdateTimer;
        private DispatcherTimer? profileUpdateTimer;
        /// <summary>
        /// Null until the first UpdateControllerConnectedStatus call, so that first call never
        /// matches the current state and always sets the status image.
        /// </summary>
        private bool? _lastControllerConnectedState = null;

        // Fields
        private InputMethod currentInputMethod = InputMethod.Keyboard;
        /// <summary>
        /// True only when CheckDLTButtonMappings finds both a left and a right DLT action in the
        /// active profile. It is reset to false whenever no controller or no active profile is
        /// present.
        /// </summary>
        private bool isDLTAvailable = false;
        
        // DLT Status
        private bool isDLTSelected = true; // Start with DLT enabled by default
        
        // Report Errors Popup
        private RCReportErrorsSuggestionsView? reportPopup;
        /// <summary>
        /// Both views are added to and removed from the visual tree by this class. Either field
        /// being null means the view is not attached.
        /// </summary>
        private RCEmergencyProceduresView? emergencyProceduresView;

        /// <summary>
        /// Opacity of menu controls that are locked in Full mode.
        /// </summary>
        private const double LockedMenuControlOpacity = 0.4;

        /// <summary>
        /// Prevents more than one HUD dialog from being shown at a time.
        /// </summary>
        private bool hudDialogOpen;

        // Running profile panel animations, kept so each starts only once.
        private Storyboard? profilePanelFadeStoryboard;
        private Storyboard? profilePanelPulseStoryboard;

        /// <summary>
        /// The order of the setup calls matters. InitializeTimers must run before
        /// StartFadeAnimation, which starts fadeTimer. LoadSettings runs before controller support
        /// starts, so its visibility pass sees no controllers and leaves DLT unavailable until the
        /// 500 ms controller timer updates it.
        /// </summary>
        public RCMenuScene(Action onBackPressed, Action<RCTrainingMode, RCPreferredTargetEar> onStartGame)
        {
            this.InitializeComponent();
            this.onBackPressed = onBackPressed;
            this.onStartGame = onStartGame;
            PreviewKeyDown += OnMenuPreviewKeyDown;

            Loaded += (_, _) => PbmEncryptedImageService.ApplyEncryptedSources(this);

            // Both are process-wide singletons. Changes made here persist through RCSettings and
            // are visible to the rest of the simulator.
            settings = RCSettings.Instance;
            soundManager = SoundManager.Instance;
            
            // Initialize timers
            InitializeTimers();
            
            // Load settings for the new panels
            LoadSettings();
            
            // Setup the border buttons
            SetupBorderButtons();
            
            // Start fade animation
            StartFadeAnimation();
            
            // Initialize controller support
            InitializeControllerSupport();
            
            // Setup fixed layout
            SetupFixedLayout();
            
            // InitializeControllerSupport assigns controllerManager before its first await, so
            // these calls already see the manager even if controller detection has not finished.
            UpdateProfileStatus();
            UpdateControllerConnectedStatus();
        }

        /// <summary>
        /// Both timers are only configured here; nothing starts until StartFadeAnimation and
        /// StartCountdown. The 50 ms fade tick and the 1 s countdown tick drive OnFadeTick and
        /// OnCountdownTick.
        /// </summary>
        private void InitializeTimers()
        {
            // Countdown timer
            countdownTimer = new DispatcherTimer();
            countdownTimer.Interval = TimeSpan.FromSeconds(1);
            countdownTimer.Tick += OnCountdownTick;

            // Fade timer for Start Game button
            fadeTimer = new DispatcherTimer();
            fadeTimer.Interval = TimeSpan.FromMilliseconds(50);
            fadeTimer.Tick += OnFadeTick;
        }

        /// <summary>
        /// Rebuilds both LSK button rows from scratch, clearing the ItemsControls and mirror lists
        /// first so repeated calls never duplicate buttons. The count is the number of 120-unit
        /// slots that fit, plus one trailing gap, because the last button has no spacing after it.
        /// </summary>
        private void SetupBorderButtons()
        {
            // Clear existing buttons
            TopLSKButtons.Items.Clear();
            RightLSKButtons.Items.Clear();
            topLSKButtonsList.Clear();
            rightLSKButtonsList.Clear();
            
            double buttonSize = BASE_BUTTON_SIZE;
            double spacing = BUTTON_SPACING;
            
            // Calculate how many buttons fit along top border
            double availableLength = 1533; // 1600 - 67
            double totalButtonSize = buttonSize + spacing;
            // Worked example: (1533 + 65) / 120 = 13.3, truncated to 13 buttons. They span 13 × 55
            // + 12 × 65 = 1495 units, inside the 1533 available. Math.Max keeps at least one
            // button if the length ever shrinks.
            int topButtonCount = Math.Max(1, (int)((availableLength + spacing) / totalButtonSize));
            
            // Create top buttons
            for (int i = 0; i < topButtonCount; i++)
            {
                // Only the last button gets zero right margin, so the row ends flush without a
                // trailing gap.
                double marginRight = i < topButtonCount - 1 ? spacing : 0;
                
                var button = new Button
                {
                    Style = (Style)Resources["MFDLSKButtonStyle"],
                    Width = buttonSize,
                    Height = buttonSize,
                    Margin = new Thickness(0, 0, marginRight, 0)
                };
                
                Grid.SetColumn(button, i);
                
                // Rotate 90 degrees so labels face the screen
                double rotationCenter = buttonSize / 2;
                // Rotates −90° around the button's own centre (27.5, 27.5). The square keeps its
                // footprint, so the row spacing is unchanged.
                button.RenderTransform = new RotateTransform
                {
                    Angle = -90,      
                    CenterX = rotationCenter,
                    CenterY = rotationCenter
                };
                
                topLSKButtonsList.Add(button);
                TopLSKButtons.Items.Add(button);
            }

            // Calculate how many buttons fit along right border
            double availableHeight = 930;
            double rightTotalButtonSize = buttonSize + spacing;
            // Worked example: (930 + 65) / 120 = 8.29, truncated to 8 buttons, spanning 8 × 55 + 7
            // × 65 = 895 units. The right-hand buttons are not rotated.
            int rightButtonCount = Math.Max(1, (int)((availableHeight + spacing) / rightTotalButtonSize));
            
            // Create right buttons
            for (int i = 0; i < rightButtonCount; i++)
            {
                double marginBottom = i < rightButtonCount - 1 ? spacing : 0;
                
                var button = new Button
                {
                    Style = (Style)Resources["MFDLSKButtonStyle"],
                    Width = buttonSize,
                    Height = buttonSize,
                    Margin = new Thickness(0, 0, 0, marginBottom)
                };
                
                Grid.SetRow(button, i);
                
                rightLSKButtonsList.Add(button);
                RightLSKButtons.Items.Add(button);
            }
        }

        /// <summary>
        /// Applies the fixed 1600 × 1000 layout directly as margins and sizes rather than computing
        /// them from the current control size. RCLogo is null-checked, so the rest of the layout
        /// still applies if that element is absent.
        /// </summary>
        private void SetupFixedLayout()
        {
            // Set top border height and right margin
            TopBorder.Height = TOP_BORDER_HEIGHT;
            TopBorder.Margin = new Thickness(0, 0, 46, 0);
            
            // Set right border width
            RightBorder.Width = RIGHT_BORDER_WIDTH;
            RightBorderInner.Margin = new Thickness(0, RIGHT_BORDER_WIDTH, 0, 0);
            
            // Position centered on top border(-15 for top border centering)
            double topButtonsY = -15;
            TopLSKButtons.Margin = new Thickness(BORDER_OFFSET_DISTANCE, topButtonsY, 0, 0);
            
            // Position centered on right border
            double rightButtonsX = 1563;
            double rightButtonsY = 60;
            RightLSKButtons.Margin = new Thickness(rightButtonsX, rightButtonsY, 0, 0);
            
            // Set center icon size
            if (RCLogo != null)
            {
                RCLogo.Width = CENTER_ICON_SIZE;
                RCLogo.Height = CENTER_ICON_SIZE;
            }
        }

        /// <summary>
        /// Acts only while the top button list is empty. Because the constructor already builds the
        /// rows, later size changes normally leave the layout untouched.
        /// </summary>
        private void OnMainGridSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Recalculate button layout when size changes
            if (topLSKButtonsList.Count == 0)
            {
                // Initial setup
                SetupBorderButtons();
                SetupFixedLayout();
            }
        }

        /// <summary>
        /// Draws the session mode and its locked state first, then restores the input method and
        /// DLT choice, and finally recomputes visibility. That last pass depends on isDLTSelected,
        /// so it must come after the DLT value is read.
        /// </summary>
        private void LoadSettings()
        {
            UpdateSessionModeImage();
            ApplyMenuSessionState();

            // Input Method
            if (Enum.TryParse<InputMethod>(settings.PreferredNonControllerInput, out var method))
            {
                // If the stored string fails to parse, currentInputMethod keeps its Keyboard
                // default and the image keeps its XAML source.
                currentInputMethod = method;
                if (InputMethodImage != null)
                {
                    InputMethodImage.Source = PbmEncryptedImageService.CreateImageSource(
                        currentInputMethod == InputMethod.Keyboard 
                            ? "ms-appx:///Assets/PBM Assets/Fighter Rear Cockpit/Menu/UI/rc_simulator_menu_keyboard_button.png"
                            : "ms-appx:///Assets/PBM Assets/Fighter Rear Cockpit/Menu/UI/rc_simulator_menu_mouse_button.png");
                }
            }

            // DLT
            isDLTSelected = settings.DLTEnabled;
            if (DLTToggleButton != null)
            {
                DLTToggleButton.IsChecked = isDLTSelected;
            }

            // Check if both DLT buttons are actually mapped
            UpdateAllVisibilityStates();
        }

        private void UpdateSessionModeImage()
        {
            if (SessionModeImage == null)
            {
                return;
            }

            SessionModeImage.Source = PbmEncryptedImageService.CreateImageSource(settings.GetMenuSessionModeImageAsset());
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
        /// The optional listening block counts toward the Full profile only when the active profile
        /// maps both DLT buttons. This changes both the displayed total time and the block count.
        /// </summary>
        private bool IsFullListeningBlockIncluded()
        {
            return settings.IsFullTrainingMode && isDLTAvailable;
        }

        /// <summary>
        /// With no manager, the lifted comparison null &gt; 0 is false, so a missing manager counts
        /// as no controller.
        /// </summary>
        private bool HasControllerConnected()
        {
            return controllerManager?.Controllers.Count > 0;
        }

        /// <summary>
        /// In Full mode both labels come from RCFullProfile: the summed active seconds of the
        /// blocks and the block count, each depending on whether the listening block is included.
        /// In Practice mode they show the saved time limit and a fixed caption.
        /// </summary>
        private void UpdateTimerLabel()
        {
            if (TimerLabel != null)
            {
                TimerLabel.Text = settings.IsFullTrainingMode
                    ? RCFullProfile.FormatTimerDisplay(RCFullProfile.GetTotalActiveSeconds(IsFullListeningBlockIncluded()))
                    : settings.GetTimerDisplayText();
            }

            if (TimerCaptionLabel != null)
            {
                TimerCaptionLabel.Text = settings.IsFullTrainingMode
                    ? $"{RCFullProfile.GetBlockCount(IsFullListeningBlockIncluded())} blocks"
                    : "Time Limit";
            }
        }

        /// <summary>
        /// Single entry point after the session mode changes. It locks or unlocks every setting
        /// control, then refreshes the values shown. The refresh must come after locking, because
        /// UpdateToggleImages in Full mode forces toggle states that SetLocked does not touch.
        /// </summary>
        private void ApplyMenuSessionState()
        {
            // Null-tolerant, so the method still works if a control is missing from the XAML. A
            // locked control is both disabled and dimmed to LockedMenuControlOpacity.
            void SetLocked(Control? control, bool locked)
            {
                if (control == null)
                {
                    return;
                }
                control.IsEnabled = !locked;
                control.Opacity = locked ? LockedMenuControlOpacity : 1;
            }

            bool isFull = settings.IsFullTrainingMode;

            SetLocked(IncreaseTimerButton, isFull);
            SetLocked(DecreaseTimerButton, isFull);
            // The session mode button is locked by SuppressSave rather than by Full mode, matching
            // the early return in OnSessionModeButtonClick.
            SetLocked(SessionModeButton, settings.SuppressSave);

            if (TimerLabel != null)
            {
                TimerLabel.Opacity = isFull ? LockedMenuControlOpacity : 1;
            }
            if (TimerCaptionLabel != null)
            {
                TimerCaptionLabel.Opacity = isFull ? LockedMenuControlOpacity : 1;
            }

            // Training mode row is always visible; locked (dimmed) in Full session mode.
            if (TrainingModeSelectionPanel != null)
            {
                TrainingModeSelectionPanel.Visibility = Visibility.Visible;
            }

            SetLocked(TrainingModeButton, isFull);
            if (TrainingModeTextImage != null)
            {
                TrainingModeTextImage.Opacity = isFull ? LockedMenuControlOpacity : 1;
            }

            SetLocked(EmergencyToggleButton, isFull);
            if (EmergencyTextImage != null)
            {
                EmergencyTextImage.Opacity = isFull ? LockedMenuControlOpacity : 1;
            }

            SetLocked(FlightDirectorToggleButton, isFull);
            if (FlightDirectorTextImage != null)
            {
                FlightDirectorTextImage.Opacity = isFull ? LockedMenuControlOpacity : 1;
            }

            SetLocked(DLTToggleButton, isFull);
            if (DLTTextImage != null)
            {
                DLTTextImage.Opacity = isFull ? LockedMenuControlOpacity : 1;
            }

            SetLocked(SoundIntervalButton, isFull);
            if (SoundIntervalTextImage != null)
            {
                SoundIntervalTextImage.Opacity = isFull ? LockedMenuControlOpacity : 1;
            }

            SetLocked(DisplayScoreToggle, isFull);
            if (DisplayScoreTextImage != null)
            {
                DisplayScoreTextImage.Opacity = isFull ? LockedMenuControlOpacity : 1;
            }

            SetLocked(DisplayDesiredEarToggle, isFull);
            if (DisplayDesiredEarTextImage != null)
            {
                DisplayDesiredEarTextImage.Opacity = isFull ? LockedMenuControlOpacity : 1;
            }

            SetLocked(PreferredEarButton, isFull);
            if (PreferredEarTextImage != null)
            {
                PreferredEarTextImage.Opacity = isFull ? LockedMenuControlOpacity : 1;
            }

            // Runs after locking so the shown values match the new mode. It also refreshes the
            // timer label through UpdateListeningBlockStatusLabel when Full mode is active.
            RefreshMenuSettingsDisplay();
            UpdateListeningBlockStatusLabel();
        }

        /// <summary>
        /// Practice shows the saved settings. Full always shows the fixed profile without writing settings.
        /// </summary>
        private void RefreshMenuSettingsDisplay()
        {
            // In Practice mode isDLTSelected is re-synced from the saved setting, because Full
            // mode may have forced it to true. In Full mode the saved value is left unread and
            // unwritten.
            if (!settings.IsFullTrainingMode)
            {
                isDLTSelected = settings.DLTEnabled;
                if (DLTToggleButton != null)
                {
                    DLTToggleButton.IsChecked = isDLTSelected;
                }
            }

            UpdateTimerLabel();
            UpdateTrainingModeImage();
            UpdateToggleImages();
            UpdateRightPanelImages();
            UpdateDLTVisibility();
        }

        /// <summary>
        /// These Get helpers give the value the menu should show. In Full mode each one returns a
        /// fixed value (emergency on, DLT on, flight director off); in Practice mode it returns the
        /// saved setting.
        /// </summary>
        private bool GetMenuEmergencyEnabled()
        {
            return settings.IsFullTrainingMode || settings.EmergencyProceduresEnabled;
        }

        private bool GetMenuDltEnabled()
        {
            return settings.IsFullTrainingMode || settings.DLTEnabled;
        }

        private bool GetMenuFlightDirectorEnabled()
        {
            return !settings.IsFullTrainingMode && settings.FlightDirectorEnabled;
        }

        /// <summary>
        /// Full mode always shows a 0.1-second sound interval, whatever interval is saved.
        /// </summary>
        private double GetMenuSoundIntervalSeconds()
        {
            return settings.IsFullTrainingMode
                ? 0.1
                : settings.SoundIntervalSeconds;
        }

        private bool GetMenuDisplayScoreDuringTest()
        {
            return !settings.IsFullTrainingMode && settings.DisplayScoreDuringTest;
        }

        private bool GetMenuDisplayDesiredTGTEar()
        {
            return !settings.IsFullTrainingMode && settings.DisplayDesiredTGTEar;
        }

        /// <summary>
        /// Full mode shows Random here. The real run still uses a single Left or Right ear, picked
        /// by GetRandomRCTargetEarFromProfile when the countdown starts.
        /// </summary>
        private RCPreferredTargetEar GetMenuPreferredTargetEar()
        {
            return settings.IsFullTrainingMode
                ? RCPreferredTargetEar.Random
                : settings.PreferredTargetEar;
        }

        /// <summary>
        /// The status label is always collapsed. In Full mode the block total shown by the timer
        /// label is recomputed instead, because DLT availability may have just changed.
        /// </summary>
        private void UpdateListeningBlockStatusLabel()
        {
            if (ListeningBlockStatusLabel != null)
            {
                ListeningBlockStatusLabel.Visibility = Visibility.Collapsed;
            }

            if (settings.IsFullTrainingMode)
            {
                UpdateTimerLabel();
            }
        }

        /// <summary>
        /// In Full mode the toggle checks are forced to match the fixed profile, with emergency and
        /// DLT on and flight director off, and isDLTSelected is set with the DLT check. The images
        /// are then drawn from the Get helpers, so they show the forced values in Full mode and the
        /// saved values otherwise.
        /// </summary>
        private void UpdateToggleImages()
        {
            if (settings.IsFullTrainingMode)
            {
                if (EmergencyToggleButton != null)
                {
                    EmergencyToggleButton.IsChecked = true;
                }
                if (DLTToggleButton != null)
                {
                    DLTToggleButton.IsChecked = true;
                    isDLTSelected = true;
                }

                if (FlightDirectorToggleButton != null)
                {
                    FlightDirectorToggleButton.IsChecked = false;
                }
            }

            if (EmergencyToggleImage != null)
            {
                EmergencyToggleImage.Source = PbmEncryptedImageService.CreateImageSource(
                    settings.GetToggleButtonImageAsset(GetMenuEmergencyEnabled()));
            }

            if (DLTToggleImage != null)
            {
                DLTToggleImage.Source = PbmEncryptedImageService.CreateImageSource(
                    settings.GetToggleButtonImageAsset(GetMenuDltEnabled()));
            }

            if (FlightDirectorToggleImage != null)
            {
                FlightDirectorToggleImage.Source = PbmEncryptedImageService.CreateImageSource(
                    settings.GetToggleButtonImageAsset(GetMenuFlightDirectorEnabled()));
            }
        }

        /// <summary>
        /// Refreshes the controller image and every listening-option image. It also syncs the two
        /// display toggles' IsChecked, so after Full mode forces them off the checks match the
        /// images.
        /// </summary>
        private void UpdateRightPanelImages()
        {
            if (ControllerConnectedStatusImage != null)
            {
                ControllerConnectedStatusImage.Source = PbmEncryptedImageService.CreateImageSource(settings.GetControllerConnectedImageAsset());
            }

            if (SoundIntervalImage != null)
            {
                SoundIntervalImage.Source = PbmEncryptedImageService.CreateImageSource(
                    settings.GetSoundIntervalImageAssetForValue(GetMenuSoundIntervalSeconds()));
            }

            if (DisplayScoreImage != null)
            {
                DisplayScoreImage.Source = PbmEncryptedImageService.CreateImageSource(
                    settings.GetDisplayScoreImageAssetForValue(GetMenuDisplayScoreDuringTest()));
            }

            if (DisplayScoreToggle != null)
            {
                DisplayScoreToggle.IsChecked = GetMenuDisplayScoreDuringTest();
            }

            if (DisplayDesiredEarImage != null)
            {
                DisplayDesiredEarImage.Source = PbmEncryptedImageService.CreateImageSource(
                    settings.GetDisplayDesiredEarImageAssetForValue(GetMenuDisplayDesiredTGTEar()));
            }

            if (DisplayDesiredEarToggle != null)
            {
                DisplayDesiredEarToggle.IsChecked = GetMenuDisplayDesiredTGTEar();
            }

            if (PreferredEarImage != null)
            {
                PreferredEarImage.Source = PbmEncryptedImageService.CreateImageSource(
                    settings.GetPreferredTargetEarImageAssetForValue(GetMenuPreferredTargetEar()));
            }
        }

        /// <summary>
        /// The Start button pulse runs until StartCountdown or leaving the menu stops it. Back
        /// restarts it when it cancels a countdown.
        /// </summary>
        private void StartFadeAnimation()
        {
            fadeTimer.Start();
        }

        /// <summary>
        /// An async void method started from the constructor. Whether or not a controller is found,
        /// and even if initialization throws, polling is made active so a controller plugged in
        /// later is still detected. After that, the two periodic timers start in every case.
        /// </summary>
        private async void InitializeControllerSupport()
        {
            try
            {
                controllerManager = ControllerManager.Instance;
                var detected = await controllerManager.InitializeAsync();

                if (detected)
                {
                    controllerManager.EnsurePollingActive();
                    UpdateControllerConnectedStatus();
                    UpdateProfileStatus();

                    // record controller usage
                    await LogControllerUsageAsync();
                }
                else
                {
                    // no controller found at startup, begin polling so hot-plugging a
                    // controller later doesn't get ignored by background monitoring
                    controllerManager.EnsurePollingActive();
                    UpdateControllerConnectedStatus();
                    UpdateProfileStatus();
                }
            }
            catch (Exception ex)
            {
                // something failed; make sure polling is running anyway
                try
                {
                    controllerManager?.EnsurePollingActive();
                    UpdateControllerConnectedStatus();
                    UpdateProfileStatus();
                }
                catch (Exception) { }
            }

            // start a timer to check for controller updates regardless of single vs multiple
            controllerUpdateTimer = new DispatcherTimer();
            // Every 500 ms the connected state and all dependent visibility are recomputed, and
            // every second the profile panel is refreshed. Both timers are stopped in OnUnloaded.
            controllerUpdateTimer.Interval = TimeSpan.FromMilliseconds(500);
            controllerUpdateTimer.Tick += OnControllerUpdateTick;
            controllerUpdateTimer.Start();

            // start timer to continuously update profile status
            profileUpdateTimer = new DispatcherTimer();
            profileUpdateTimer.Interval = TimeSpan.FromSeconds(1);
            profileUpdateTimer.Tick += OnProfileUpdateTick;
            profileUpdateTimer.Start();
        }

        /// <summary>
        /// Shows one of three panel states. With no controllers the panel is hidden. With an active
        /// profile it shows the profile name at full opacity with no animation. With no active
        /// profile it shows either "no compatible profile" with a fade or the number of compatible
        /// profiles with a pulse. It runs every second, so the Start animation helpers must ignore
        /// repeat calls.
        /// </summary>
        private void UpdateProfileStatus()
        {
            if (controllerManager == null || controllerManager.Controllers.Count == 0)
            {
                // no controller connected, hide the profile status
                ProfileStatusPanel.Visibility = Visibility.Collapsed;
                return;
            }

            ProfileStatusPanel.Visibility = Visibility.Visible;

            if (controllerManager.ActiveProfile != null)
            {
                // Controller connected and profile active
                ProfileStatusLabel.Text = "Active Controller Profile";
                ProfileNameLabel.Text = controllerManager.ActiveProfile.Name;
                ProfileActionLabel.Text = "Modify in Mapping Settings";
                
                // Reset styling for normal state
                StopProfilePanelAnimations();
                // Clears the ScaleTransform that the pulse animation installed, so a stopped pulse
                // does not leave the panel scaled.
                ProfileStatusPanel.RenderTransform = null;
                ProfileStatusPanel.Opacity = 1;
            }
            else
            {
                // check if we have compatible profiles
                var connectedGUIDs = controllerManager.Controllers.Select(c => c.GUID).ToList();
                // A profile counts as compatible if IsCompatibleWith accepts the GUIDs of all
                // connected controllers. An empty result selects the fade state.
                var compatibleProfiles = controllerManager.Profiles
                    .Where(p => p.IsCompatibleWith(connectedGUIDs))
                    .ToList();
                
                if (compatibleProfiles.Count == 0)
                {
                    // no compatible profiles
                    ProfileStatusLabel.Text = "Controller Profile Required";
                    ProfileNameLabel.Text = "No Compatible Profile Found";
                    ProfileActionLabel.Text = "Configure Controls in Mapping Settings";
                    
                    // start fade animation
                    StartProfilePanelFadeAnimation();
                }
                else
                {
                    //profile compatible but not selected
                    ProfileStatusLabel.Text = "Select Controller Profile";
                    // Singular wording for exactly one profile. For example, 3 matches show "3
                    // Compatible Profiles".
                    ProfileNameLabel.Text = compatibleProfiles.Count == 1 
                        ? "1 Compatible Profile" 
                        : $"{compatibleProfiles.Count} Compatible Profiles";
                    ProfileActionLabel.Text = "Tap Mapping Settings to Select Profile";
                    
                    // start subtle pulse animation (not fade)
                    StartProfilePanelPulseAnimation();
                }
            }
        }

        /// <summary>
        /// settings.IsControllerConnected is written on every call, because other code may read it.
        /// The status image is reloaded only when the state flips, which keeps the 500 ms poll from
        /// reloading the image each tick.
        /// </summary>
        private void UpdateControllerConnectedStatus()
        {
            bool isControllerConnected = controllerManager?.Controllers.Count > 0;

            // Update the settings and UI
            settings.IsControllerConnected = isControllerConnected;

            // Only update the image if the connection state has actually changed
            if (_lastControllerConnectedState == isControllerConnected)
                return;

            _lastControllerConnectedState = isControllerConnected;

            if (ControllerConnectedStatusImage != null)
            {
                ControllerConnectedStatusImage.Source = PbmEncryptedImageService.CreateImageSource(
                    settings.GetControllerConnectedImageAsset());
            }
        }

        /// <summary>
        /// Each 50 ms tick moves opacity by 0.05 between 0.3 and 1.0. Going from 0.3 to 1.0 takes
        /// about 14 ticks (0.7 s), so a full cycle is about 1.4 s. The clamps absorb floating-point
        /// drift and flip the direction.
        /// </summary>
        private void OnFadeTick(object sender, object e)
        {
            if (StartGameButton == null)
                return;

            double currentOpacity = StartGameButton.Opacity;

            if (fadeIn)
            {
                currentOpacity += 0.05;
                if (currentOpacity >= 1.0)
                {
                    currentOpacity = 1.0;
                    fadeIn = false;
                }
            }
            else
            {
                currentOpacity -= 0.05;
                if (currentOpacity <= 0.3)
                {
                    currentOpacity = 0.3;
                    fadeIn = true;
                }
            }

            StartGameButton.Opacity = currentOpacity;
        }

        /// <summary>
        /// Trace: StartCountdown shows 5. The next four ticks show 4, 3, 2 and 1, each with a beep,
        /// and the fifth tick brings the value to 0. At 0 the timer stops, the menu is restored for
        /// when the player returns, and the run starts.
        /// </summary>
        private void OnCountdownTick(object sender, object e)
        {
            countdownValue--;
            
            if (countdownValue > 0)
            {
                if (CountdownLabel != null)
                    CountdownLabel.Text = countdownValue.ToString();
                
                soundManager.PlayBeep();
            }
            else
            {
                // Countdown complete: start the simulation
                countdownTimer.Stop();
                isCountdownRunning = false;
                
                // Hide countdown, show menu for next time
                CountdownOverlay.Visibility = Visibility.Collapsed;
                MainMenuContent.Visibility = Visibility.Visible;
                
                // Full mode always begins at block 1, Throttle. In Practice mode the run starts
                // only if PracticeTrainingModeForMenu has a value; if it is null, nothing is
                // invoked and the menu stays visible.
                if (settings.IsFullTrainingMode)
                {
                    onStartGame?.Invoke(RCTrainingMode.Throttle, actualTargetEar);
                }
                else if (settings.PracticeTrainingModeForMenu is { } practiceMode)
                {
                    onStartGame?.Invoke(practiceMode, actualTargetEar);
                }
            }
        }

        private void OnProfileUpdateTick(object sender, object e)
        {
            UpdateProfileStatus();
        }

        /// <summary>
        /// The connected state is updated before the visibility pass, because UpdateDLTVisibility
        /// and the input-method row read the controller count that this state reflects.
        /// </summary>
        private void OnControllerUpdateTick(object sender, object e)
        {
            UpdateControllerConnectedStatus();
            UpdateAllVisibilityStates();
        }

        /// <summary>
        /// Runs in the tunnelling preview phase. Marking these four keys handled here stops them
        /// before they reach the focused menu control as KeyDown.
        /// </summary>
        private void OnMenuPreviewKeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
        {
            // While the report popup is visible, every key passes through so the popup's own
            // inputs receive Enter, Space and Delete.
            if (reportPopup?.IsVisible == true)
            {
                return;
            }

            switch (e.Key)
            {
                case Windows.System.VirtualKey.Enter:
                case Windows.System.VirtualKey.Escape:
                case Windows.System.VirtualKey.Space:
                case Windows.System.VirtualKey.Delete:
                    e.Handled = true;
                    break;
            }
        }

        // Navigation & Basic Buttons

        private void OnNavigationBackButtonClick(object sender, RoutedEventArgs e)
        {
            soundManager.PlayLSKToggle();
            
            // Back has two roles. During a countdown it cancels the countdown, hides the ear
            // prompts and restores the menu with its Start pulse. Otherwise it closes any mapping
            // window, stops the pulse and leaves the menu.
            if (isCountdownRunning)
            {
                // Cancel countdown
                countdownTimer.Stop();
                isCountdownRunning = false;
                CountdownOverlay.Visibility = Visibility.Collapsed;
                MainMenuContent.Visibility = Visibility.Visible;
                TargetEarLabel.Visibility = Visibility.Collapsed;
                HeadphonesReminderLabel.Visibility = Visibility.Collapsed;
                fadeTimer.Start();
            }
            else
            {
                // Close any open controller mapping windows before navigating away
                Tests.PBM.ControllerMapping.ControllerWindowManager.CloseActiveWindow();
                // The fade timer is stopped before the back callback runs, so it does not keep
                // ticking against a menu that is being left.
                fadeTimer.Stop();
                onBackPressed?.Invoke();
            }
        }

        // Session Mode
        private void OnSessionModeButtonClick(object sender, RoutedEventArgs e)
        {
            // Cycles the session mode. It is ignored during a countdown or when SuppressSave is
            // set.
            if (isCountdownRunning)
                return;

            if (settings.SuppressSave)
                return;

            // After the cycle, the image and the full lock/refresh pass both run, because
            // switching between Full and Practice changes which controls are editable and which
            // values are shown.
            settings.CycleMenuSessionMode();
            UpdateSessionModeImage();
            ApplyMenuSessionState();
            soundManager.PlayLSKToggle();
        }

        // Training Mode
        private void OnTrainingModeButtonClick(object sender, RoutedEventArgs e)
        {
            // Training mode, timer, sound interval and preferred ear are fixed in Full mode. Their
            // handlers return before touching settings, and the controls are also disabled by
            // ApplyMenuSessionState.
            if (isCountdownRunning || settings.IsFullTrainingMode)
                return;
            
            settings.CycleTrainingMode();
            UpdateTrainingModeImage();
            soundManager.PlayLSKToggle();
        }

        // Timer Controls
        private void OnIncreaseTimerClick(object sender, RoutedEventArgs e)
        {
            // IncreaseSimulatorTime and DecreaseSimulatorTime apply their own step and limits
            // inside RCSettings. This menu only redraws the label afterwards.
            if (isCountdownRunning || settings.IsFullTrainingMode)
                return;
            
            settings.IncreaseSimulatorTime();
            UpdateTimerLabel();
            soundManager.PlayLSKToggle();
        }

        private void OnDecreaseTimerClick(object sender, RoutedEventArgs e)
        {
            if (isCountdownRunning || settings.IsFullTrainingMode)
                return;
            
            settings.DecreaseSimulatorTime();
            UpdateTimerLabel();
            soundManager.PlayLSKToggle();
        }

        // Toggle Controls
        private void OnEmergencyToggleClick(object sender, RoutedEventArgs e)
        {
            // In Full mode the handler pushes IsChecked back to the fixed profile value before
            // returning, so the toggle never shows a state that differs from its image.
            if (settings.IsFullTrainingMode)
            {
                EmergencyToggleButton.IsChecked = true;
                return;
            }

            if (isCountdownRunning)
                return;
            
            settings.ToggleEmergencyProcedures();
            UpdateToggleImages();
            soundManager.PlayLSKToggle();
        }

        /// <summary>
        /// Toggles DLT in Practice mode. Full mode restores the forced on state, and a click with
        /// no controller restores the previous check without changing settings.
        /// </summary>
        private void OnDLTToggleClick(object sender, RoutedEventArgs e)
        {
            if (settings.IsFullTrainingMode)
            {
                DLTToggleButton.IsChecked = true;
                isDLTSelected = true;
                return;
            }

            if (isCountdownRunning)
                return;

            // if no controller is connected, DLT can't be active. Swallow the click and
            // leave the toggle state unchanged so the UI stays consistent with what we
            // show as visible.
            if (!HasControllerConnected())
            {
                // With no controller the saved choice is kept and IsChecked is set back to
                // isDLTSelected, so the toggle and the field agree.
                if (DLTToggleButton != null)
                {
                    DLTToggleButton.IsChecked = isDLTSelected;
                }
                return;
            }

            // Toggle DLT state
            settings.ToggleDLT();
            // The field is re-read from settings rather than negated locally, so it always matches
            // what ToggleDLT saved.
            isDLTSelected = settings.DLTEnabled;

            UpdateToggleImages();
            UpdateDLTVisibility();
            soundManager.PlayLSKToggle();
        }

        private void OnFlightDirectorToggleClick(object sender, RoutedEventArgs e)
        {
            // Flight director is forced off in Full mode, so the click is undone by setting
            // IsChecked back to false.
            if (settings.IsFullTrainingMode)
            {
                FlightDirectorToggleButton.IsChecked = false;
                return;
            }

            if (isCountdownRunning)
                return;
            
            settings.ToggleFlightDirector();
            UpdateToggleImages();

            soundManager.PlayLSKToggle();
        }

        // Start Game
        private void OnStartGameButtonClick(object sender, RoutedEventArgs e)
        {
            // Start flow: ignored during a countdown, then PrepareForGameView checks controller
            // state, then the emergency procedures view or the countdown follows. The countdown
            // itself begins in StartCountdown.
            if (isCountdownRunning)
                return;
            
            soundManager.PlayLSKToggle();
            
            // Check if controller is connected but no profile is active
            if (!PrepareForGameView())
            {
                // When PrepareForGameView has already opened the DLT alert, hudDialogOpen is set
                // before that dialog awaits. This profile alert therefore returns at once, and
                // only one dialog shows.
                ShowControllerProfileRequiredAlert();
                return;
            }
            
            // If emergency procedures are enabled, show the emergency procedures view first
            if (!settings.IsFullTrainingMode && settings.EmergencyProceduresEnabled)
            {
                // The emergency view appears only in Practice mode with procedures enabled. Its
                // continue callback starts the countdown, so StartCountdown runs only once per
                // press.
                ShowEmergencyProceduresView();
            }
            else
            {
                // Start the countdown
                StartCountdown();
            }
        }

        // Controller Settings
        private void OnControllerSettingsButtonClick(object sender, RoutedEventArgs e)
        {
            // Only one mapping window is kept. An existing one is brought to the front; if
            // activating it throws, the reference is dropped and a new RC-type window is created
            // below.
            if (isCountdownRunning)
                return;

            soundManager.PlayLSKToggle();


            // if window exists, reactivate it; otherwise create a new one
            if (controllerMappingWindow != null)
            {
                try
                {
                    // reactivate existing window
                    controllerMappingWindow.Activate();
                    
                    // get the window's AppWindow to bring it to front
                    var appWindow = controllerMappingWindow.AppWindow;
                    if (appWindow != null)
                        appWindow.Show();
                }
                catch (Exception ex)
                {
                    // window is closed or invalid, create new one
                    controllerMappingWindow = null;
                }
            }

            // Also reached when reactivation failed above, because the catch cleared
            // controllerMappingWindow.
            if (controllerMappingWindow == null)
            {
                // create a new window instance for RC Simulator
                controllerMappingWindow = new Tests.PBM.ControllerMapping.ControllerMappingWindow(Tests.PBM.ControllerMapping.Models.SimulatorType.RC);
                
                // subscribe to the close event to clear reference
                controllerMappingWindow.Closed += (s, args) => 
                {
                    // Clearing the reference on Closed lets the next click create a fresh window.
                    // Status is refreshed at once instead of waiting for the next poll, since
                    // mappings or the active profile may have changed.
                    controllerMappingWindow = null;
                    // update profile status after window closes
                    UpdateProfileStatus();
                    UpdateControllerConnectedStatus();
                };
                
                // show the window
                controllerMappingWindow.Activate();
            }
        }

        // Help Button
        private void OnHelpButtonClick(object sender, RoutedEventArgs e)
        {
            if (isCountdownRunning)
                return;
            
            soundManager.PlayLSKToggle();
            
            // Show help page modal with slide-up animation
            ShowHelpPage();
        }
        
        /// <summary>
        /// An async void method. The overlay is made visible with its content transparent and
        /// shifted down 50 units. The one-millisecond delay yields before the content becomes
        /// visible and the slide starts. The content then slides from Y = 50 to 0 over 300 ms with
        /// an ease-out.
        /// </summary>
        private async void ShowHelpPage()
        {
            // Set initial state
            HelpPageOverlay.Visibility = Visibility.Visible;
            HelpPageBackground.Opacity = 0;
            HelpContentContainer.Opacity = 0;
            HelpBackButton.Opacity = 0;
            HelpContentTransform.Y = TOP_BORDER_HEIGHT;
            
            // Small delay to ensure UI is updated before starting animation
            await Task.Delay(1);
            
            // Set final opacity values
            HelpPageBackground.Opacity = 1;
            HelpContentContainer.Opacity = 1;
            HelpBackButton.Opacity = 1;
            
            // Animate the slide-up from South to North (immediate start)
            var animation = new DoubleAnimation
            {
                From = TOP_BORDER_HEIGHT,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(300),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            
            var storyboard = new Storyboard();
            storyboard.Children.Add(animation);
            Storyboard.SetTarget(animation, HelpContentTransform);
            Storyboard.SetTargetProperty(animation, "Y");
            storyboard.Begin();
        }
        
        /// <summary>
        /// Content is hidden immediately, and the 300 ms slide back down to Y = 50 runs on
        /// transparent content. The 300 ms wait matches the animation length, so the overlay
        /// collapses only after the slide ends.
        /// </summary>
        private async void OnHelpBackButtonClick(object sender, RoutedEventArgs e)
        {
            soundManager.PlayLSKToggle();
            
            // Immediately fade out opacity to prevent bleeding
            HelpPageBackground.Opacity = 0;
            HelpContentContainer.Opacity = 0;
            HelpBackButton.Opacity = 0;
            
            // Animate slide down with immediate response
            var animation = new DoubleAnimation
            {
                From = 0,
                To = TOP_BORDER_HEIGHT,
                Duration = TimeSpan.FromMilliseconds(300),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };
            
            var storyboard = new Storyboard();
            storyboard.Children.Add(animation);
            Storyboard.SetTarget(animation, HelpContentTransform);
            Storyboard.SetTargetProperty(animation, "Y");
            
            storyboard.Begin();
            
            // Hide the overlay
            await Task.Delay(300);
            HelpPageOverlay.Visibility = Visibility.Collapsed;
        }

        // Report Errors Button
        private void OnReportErrorsButtonClick(object sender, RoutedEventArgs e)
        {
            if (isCountdownRunning)
                return;
            
            soundManager.PlayLSKToggle();
            
            // Show report errors popup
            ShowReportErrorsPopup();
        }

        /// <summary>
        /// The popup is created once and reused until HideReportErrorsPopup clears it. Its first
        /// callback hides it and its second plays the click sound.
        /// </summary>
        private void ShowReportErrorsPopup()
        {
            if (reportPopup == null)
            {
                reportPopup = new RCReportErrorsSuggestionsView(
                    () => HideReportErrorsPopup(),
                    () => { soundManager.PlayLSKToggle(); });
            }

            // Add popup to the main content area
            var rootGridElement = Content as FrameworkElement;
            Grid? targetGrid = null;

            // The popup is hosted in this control's root Grid if there is one, otherwise in a Grid
            // parent. If neither is a Grid, it is shown without being added here.
            if (rootGridElement is Grid rootGrid)
            {
                targetGrid = rootGrid;
            }
            else if (Parent is Grid parentGrid)
            {
                targetGrid = parentGrid;
            }

            // The Contains check prevents adding the same element twice when the popup is shown
            // again before being hidden.
            if (targetGrid != null && !targetGrid.Children.Contains(reportPopup))
            {
                targetGrid.Children.Add(reportPopup);
            }
            
            // Show the popup
            reportPopup.Show();
        }

        /// <summary>
        /// Awaits the popup's hide animation before detaching it. It searches for the host Grid the
        /// same way the show path does.
        /// </summary>
        private async void HideReportErrorsPopup()
        {
            if (reportPopup != null)
            {
                // Hide with animation
                await reportPopup.Hide();

                // Remove from current parent
                var rootGridElement = Content as FrameworkElement;
                Grid? targetGrid = null;

                if (rootGridElement is Grid rootGrid)
                {
                    targetGrid = rootGrid;
                }
                else if (Parent is Grid parentGrid)
                {
                    targetGrid = parentGrid;
                }

                if (targetGrid != null && targetGrid.Children.Contains(reportPopup))
                {
                    targetGrid.Children.Remove(reportPopup);
                }
                
                // Dropping the reference means the next show creates a new popup instance.
                reportPopup = null;
            }
        }

        /// <summary>
        /// A new view is created on each start, added to MainGrid and raised to Z-index 1000 so it
        /// covers the menu.
        /// </summary>
        private void ShowEmergencyProceduresView()
        {
            // Create and show the emergency procedures view
            emergencyProceduresView = new RCEmergencyProceduresView(OnEmergencyProceduresContinue);
            
            // Add it to the main grid
            MainGrid.Children.Add(emergencyProceduresView);
            
            // Make sure it's on top
            Microsoft.UI.Xaml.Controls.Canvas.SetZIndex(emergencyProceduresView, 1000);
        }

        /// <summary>
        /// Called by the view when the player continues. It detaches and releases the view, then
        /// starts the countdown directly, bypassing the emergency check in the Start handler.
        /// </summary>
        private void OnEmergencyProceduresContinue()
        {
            // Remove the emergency procedures view
            if (emergencyProceduresView != null)
            {
                MainGrid.Children.Remove(emergencyProceduresView);
                emergencyProceduresView = null;
            }
            
            // Start the countdown directly without triggering another emergency procedures check
            StartCountdown();
        }

        // Sound Interval Button
        private void OnSoundIntervalButtonClick(object sender, RoutedEventArgs e)
        {
            if (isCountdownRunning || settings.IsFullTrainingMode)
                return;
            
            settings.CycleSoundInterval();
            UpdateRightPanelImages();
            soundManager.PlayLSKToggle();
        }

        // Display Score Toggle
        private void OnDisplayScoreToggleClick(object sender, RoutedEventArgs e)
        {
            // Display score and display desired ear are forced off in Full mode, so their clicks
            // are undone by resetting IsChecked to false.
            if (settings.IsFullTrainingMode)
            {
                DisplayScoreToggle.IsChecked = false;
                return;
            }

            if (isCountdownRunning)
                return;
            
            settings.ToggleDisplayScoreDuringTest();
            UpdateRightPanelImages();
            soundManager.PlayLSKToggle();
        }

        // Display Desired DLT/TGT Ear Toggle
        private void OnDisplayDesiredEarToggleClick(object sender, RoutedEventArgs e)
        {
            if (settings.IsFullTrainingMode)
            {
                DisplayDesiredEarToggle.IsChecked = false;
                return;
            }

            if (isCountdownRunning)
                return;
            
            settings.ToggleDisplayDesiredTGTEar();
            UpdateRightPanelImages();
            soundManager.PlayLSKToggle();
        }

        // Preferred Target Ear Button
        private void OnPreferredEarButtonClick(object sender, RoutedEventArgs e)
        {
            // Each cycle is saved in settings, and the image is redrawn through
            // UpdateRightPanelImages.
            if (isCountdownRunning || settings.IsFullTrainingMode)
                return;
            
            settings.CyclePreferredTargetEar();
            UpdateRightPanelImages();
            soundManager.PlayLSKToggle();
        }

        // Input Method Button
        private void OnInputMethodButtonClick(object sender, RoutedEventArgs e)
        {
            // Flips between the two input methods, swaps the image and saves the choice as the
            // enum name string. The row is shown only when no controller is connected.
            if (isCountdownRunning)
                return;
            
            soundManager.PlayLSKToggle();
            
            // Toggle between Keyboard and Mouse (only used when no controllers)
            currentInputMethod = currentInputMethod == InputMethod.Keyboard ? InputMethod.Mouse : InputMethod.Keyboard;
            
            if (InputMethodImage != null)
            {
                InputMethodImage.Source = PbmEncryptedImageService.CreateImageSource(
                    currentInputMethod == InputMethod.Keyboard 
                        ? "ms-appx:///Assets/PBM Assets/Fighter Rear Cockpit/Menu/UI/rc_simulator_menu_keyboard_button.png"
                        : "ms-appx:///Assets/PBM Assets/Fighter Rear Cockpit/Menu/UI/rc_simulator_menu_mouse_button.png");
            }
            
            // Save preference
            settings.UpdatePreferredNonControllerInput(currentInputMethod.ToString());
        }

        /// <summary>
        /// Returns true when a run may start. With no controller, the chosen keyboard or mouse
        /// method is stored in GameInputMethod for the simulator. With a controller, an active
        /// profile is required, and if DLT is selected both DLT buttons must be mapped. False from
        /// the profile check lets the caller show its profile alert.
        /// </summary>
        private bool PrepareForGameView()
        {
            // Store the current input method preference in the settings so the simulator knows which non-controller method to use
            if (controllerManager == null || controllerManager.Controllers.Count == 0)
            {
                settings.GameInputMethod = currentInputMethod.ToString();
                return true; // No controllers, allow starting
            }

            // Check if a profile is active when controllers are connected
            if (controllerManager.ActiveProfile == null)
            {
                return false; // Controllers connected but no profile active - don't start
            }

            // Check if DLT is selected but not available
            if (isDLTSelected && !isDLTAvailable)
            {
                // The DLT alert is opened here, before returning false, so the player is told why
                // the start was refused.
                ShowDLTNotMappedAlert();
                return false;
            }

            return true; // Controllers connected and profile is active
        }

        /// <summary>
        /// Resolves the saved preference to a concrete ear. Random becomes Left or Right with equal
        /// chance; Left or Right is returned unchanged.
        /// </summary>
        private RCPreferredTargetEar GetRandomRCTargetEar()
        {
            // if set to Random, randomly pick between Left and Right
            RCPreferredTargetEar earToUse;
            if (settings.PreferredTargetEar == RCPreferredTargetEar.Random)
            {
                earToUse = new Random().Next(2) == 0 ? RCPreferredTargetEar.Left : RCPreferredTargetEar.Right;
            }
            else
            {
                earToUse = settings.PreferredTargetEar;
            }

            return earToUse;
        }

        /// <summary>
        /// Full mode ignores the saved preference and draws Left or Right once per run.
        /// </summary>
        private RCPreferredTargetEar GetRandomRCTargetEarFromProfile()
        {
            // FULL mode: pick Left or Right once per run
            RCPreferredTargetEar earToUse = new Random().Next(2) == 0
                ? RCPreferredTargetEar.Left
                : RCPreferredTargetEar.Right;

            return earToUse;
        }

        /// <summary>
        /// Switches the screen to the countdown overlay, stops the Start pulse and sets the run
        /// state. In Full mode it stores the block count for the run and shows "block 1, Throttle".
        /// It then resolves the target ear and begins either the DLT ear-identification sequence or
        /// the plain beep countdown.
        /// </summary>
        private void StartCountdown()
        {
            isCountdownRunning = true;
            countdownValue = 5;
            CountdownLabel.Text = countdownValue.ToString();
            CountdownOverlay.Visibility = Visibility.Visible;
            MainMenuContent.Visibility = Visibility.Collapsed;
            
            fadeTimer.Stop();
            
            // Full mode: block 1 is Throttle
            if (settings.IsFullTrainingMode)
            {
                // Stored in settings so the rest of the run uses the block count fixed at start,
                // including or excluding the listening block as decided here.
                settings.ActiveFullRunBlockCount = RCFullProfile.GetBlockCount(IsFullListeningBlockIncluded());
                ApplyFullModeCountdownBlockCaption(
                    blockNumber: 1,
                    totalBlocks: settings.ActiveFullRunBlockCount,
                    sectionMode: RCTrainingMode.Throttle);
            }
            else
            {
                HideFullModeCountdownBlockCaption();
            }

            // Determine actual target ear
            actualTargetEar = settings.IsFullTrainingMode
                ? GetRandomRCTargetEarFromProfile()
                : GetRandomRCTargetEar();

            // If DLT is selected and available, show target ear before beep sequence
            if (!settings.IsFullTrainingMode && isDLTSelected && isDLTAvailable)
            {
                actualTargetEar = GetRandomRCTargetEar(); // Use DLT-specific setting
                TargetEarLabel.Text = $"Target Ear: {actualTargetEar}";
                TargetEarLabel.Visibility = Visibility.Visible;
                HeadphonesReminderLabel.Visibility = Visibility.Visible;
                
                // Play sounds
                PlayEarIdentificationSounds();
            }
            else
            {
                TargetEarLabel.Visibility = Visibility.Collapsed;
                HeadphonesReminderLabel.Visibility = Visibility.Collapsed;
                
                // Normal countdown with regular beeps
                soundManager.PlayBeep();
                // Plain path: one beep for the 5 shown now, and the timer supplies the beeps for 4
                // down to 1.
                countdownTimer.Start();
            }
        }

        /// <summary>
        /// Fills the two caption lines from RCFullProfile's formatters and shows the panel. It
        /// returns silently if the panel is missing.
        /// </summary>
        private void ApplyFullModeCountdownBlockCaption(
            int blockNumber,
            int totalBlocks,
            RCTrainingMode sectionMode)
        {
            if (CountdownBlockCaptionPanel == null)
            {
                return;
            }

            // Maps the training mode to the block kind used for the caption. Any unlisted mode
            // falls back to Throttle.
            var sectionKind = sectionMode switch
            {
                RCTrainingMode.Throttle => RCFullBlockKind.Throttle,
                RCTrainingMode.Joystick => RCFullBlockKind.Joystick,
                RCTrainingMode.Combo => RCFullBlockKind.Combo,
                _ => RCFullBlockKind.Throttle
            };

            if (CountdownBlockIndexLabel != null)
            {
                CountdownBlockIndexLabel.Text = RCFullProfile.FormatBlockCountdownIndexLine(blockNumber, totalBlocks);
            }

            if (CountdownBlockSectionLabel != null)
            {
                CountdownBlockSectionLabel.Text = RCFullProfile.FormatBlockCountdownSectionLine(sectionKind);
            }

            CountdownBlockCaptionPanel.Visibility = Visibility.Visible;
        }

        private void HideFullModeCountdownBlockCaption()
        {
            if (CountdownBlockCaptionPanel != null)
            {
                CountdownBlockCaptionPanel.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Replaces the first beep with an ear check: the left-ear sound, a 750 ms pause, then the
        /// right-ear sound. The countdown timer starts 150 ms after the right-ear callback fires,
        /// or at the latest about 2 s after the right-ear call. Every start path checks IsEnabled,
        /// so the timer is never started twice by this sequence.
        /// </summary>
        private async void PlayEarIdentificationSounds()
        {
            try
            {
                // Play the left ear sound first
                soundManager.PlayDLTLeftEar();
                
                // Wait a bit then play right ear sound
                await Task.Delay(750);
                
                // Play right ear sound with callback for countdown
                soundManager.PlayDLTRightEar(() =>
                {
                    // Start the countdown a short time after right ear sound starts
                    Task.Run(async () =>
                    {
                        // Task.Run puts the delay on a pool thread, so timer work is marshalled
                        // back through DispatcherQueue because DispatcherTimer belongs to the UI
                        // thread.
                        await Task.Delay(150); // Small delay after right ear sound starts
                        DispatcherQueue.TryEnqueue(() =>
                        {
                            // Re-checks isCountdownRunning so a countdown cancelled with Back
                            // during the ear sounds is not restarted.
                            if (!countdownTimer.IsEnabled && isCountdownRunning)
                            {
                                countdownTimer.Start();
                            }
                        });
                    });
                });
                
                // Also set a fallback timer in case the callback doesn't work
                await Task.Delay(2000); // Fallback after 2 seconds
                // Fallback if the right-ear callback never runs: the same two conditions are
                // checked, then the start is queued on the UI thread.
                if (!countdownTimer.IsEnabled && isCountdownRunning)
                {
                    DispatcherQueue.TryEnqueue(() =>
                    {
                        countdownTimer.Start();
                    });
                }
            }
            catch (Exception ex)
            {
                // Fallback - start countdown immediately if sound fails
                DispatcherQueue.TryEnqueue(() =>
                {
                    // If any sound call throws, the timer is started anyway so the countdown still
                    // proceeds.
                    countdownTimer.Start();
                });
            }
        }

        /// <summary>
        /// Builds and shows a modal HUD dialog telling the player to choose a profile. It is an
        /// async void method, so the caller continues immediately.
        /// </summary>
        private async void ShowControllerProfileRequiredAlert()
        {
            // hudDialogOpen is set before any await, so a second alert requested in the same click
            // sees it and returns. Without a XamlRoot the dialog cannot be hosted, so nothing is
            // shown.
            if (hudDialogOpen || XamlRoot == null) return;
            hudDialogOpen = true;
            try
            {
                var grid = new Grid { HorizontalAlignment = HorizontalAlignment.Stretch };

                // Top accent bar
                var accentBar = new Border
                {
                    Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0x33, 0x4B, 0xF1, 0x00)),
                    Height = 4,
                    CornerRadius = new CornerRadius(2),
                    Margin = new Thickness(0, 0, 0, 12)
                };

                // Main border
                var borderControl = new Border
                {
                    Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0x1A, 0x1A, 0x1A)),
                    BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(0x33, 0x4B, 0xF1, 0x00)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(18),
                    Margin = new Thickness(0)
                };

                // Container for icon + text
                var container = new StackPanel
                {
                    Spacing = 12,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    MaxWidth = 440
                };

                // Icon badge
                var iconCircle = new Border
                {
                    Width = 44,
                    Height = 44,
                    CornerRadius = new CornerRadius(22),
                    Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0x1A, 0x4B, 0xF1, 0x00)),
                    BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(0x66, 0x4B, 0xF1, 0x00)),
                    BorderThickness = new Thickness(1),
                };
                var iconGlyph = new TextBlock
                {
                    Text = "\uE7BA",
                    FontFamily = new FontFamily("Segoe MDL2 Assets"),
                    FontSize = 20,
                    Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0x4B, 0xF1, 0x00)),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                var iconWrap = new Grid { HorizontalAlignment = HorizontalAlignment.Center };
                iconWrap.Children.Add(iconCircle);
                iconWrap.Children.Add(iconGlyph);

                // Message text
                var messageText = new TextBlock
                {
                    Text = "A controller is connected but no profile is ACTIVE.\nPlease select or create a profile in Controller Settings.",
                    FontFamily = new FontFamily("Segoe UI"),
                    FontSize = 18,
                    Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0x4B, 0xF1, 0x00)),
                    TextWrapping = TextWrapping.Wrap,
                    TextAlignment = TextAlignment.Left
                };

                container.Children.Add(iconWrap);
                container.Children.Add(messageText);
                borderControl.Child = container;

                // Three auto-height rows stack the accent bar, the bordered message and the OK
                // button.
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                Grid.SetRow(accentBar, 0);
                Grid.SetRow(borderControl, 1);
                grid.Children.Add(accentBar);
                grid.Children.Add(borderControl);
                

                // OK button below
                ContentDialog? dialog = null;
                // dialog is declared before the button so the click handler can capture it. It is
                // assigned before the dialog is shown, so the handler sees the real dialog when
                // clicked.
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
                grid.Children.Add(okButton);

                dialog = new ContentDialog
                {
                    Title = "Controller Profile Required",
                    Content = grid,
                    XamlRoot = this.XamlRoot,
                    Style = (Style)Resources["DLTHudContentDialogStyle"]
                };

                try
                {
                    // Exceptions from ShowAsync are swallowed. The menu carries on without the
                    // dialog.
                    await dialog.ShowAsync();
                }
                catch (Exception ex)
                {
                }
            }
            finally
            {
                // Cleared in finally, so a failed or closed dialog never blocks later alerts.
                hudDialogOpen = false;
            }
        }

        /// <summary>
        /// Same dialog layout and single-dialog guard as the profile alert. Only the title and
        /// message differ, asking the player to map both DLT buttons or turn DLT off.
        /// </summary>
        private async void ShowDLTNotMappedAlert()
        {
            if (hudDialogOpen || XamlRoot == null) return;
            hudDialogOpen = true;
            try
            {
                var grid = new Grid { HorizontalAlignment = HorizontalAlignment.Stretch };

                // Top accent bar
                var accentBar = new Border
                {
                    Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0x33, 0x4B, 0xF1, 0x00)),
                    Height = 4,
                    CornerRadius = new CornerRadius(2),
                    Margin = new Thickness(0, 0, 0, 12)
                };

                // Main border
                var borderControl = new Border
                {
                    Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0x1A, 0x1A, 0x1A)),
                    BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(0x33, 0x4B, 0xF1, 0x00)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(18),
                    Margin = new Thickness(0)
                };

                // Container for icon + text
                var container = new StackPanel
                {
                    Spacing = 12,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    MaxWidth = 440
                };

                // Icon badge
                var iconCircle = new Border
                {
                    Width = 44,
                    Height = 44,
                    CornerRadius = new CornerRadius(22),
                    Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0x1A, 0x4B, 0xF1, 0x00)),
                    BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(0x66, 0x4B, 0xF1, 0x00)),
                    BorderThickness = new Thickness(1),
                };
                var iconGlyph = new TextBlock
                {
                    Text = "\uE7BA",
                    FontFamily = new FontFamily("Segoe MDL2 Assets"),
                    FontSize = 20,
                    Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0x4B, 0xF1, 0x00)),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                var iconWrap = new Grid { HorizontalAlignment = HorizontalAlignment.Center };
                iconWrap.Children.Add(iconCircle);
                iconWrap.Children.Add(iconGlyph);

                // Message text
                var messageText = new TextBlock
                {
                    Text = "DLT functionality is enabled but the required buttons are not mapped.\n\nPlease either:\n• Map both DLT Left and Right buttons in Controller Settings\n• Disable DLT functionality to continue without it",
                    FontFamily = new FontFamily("Segoe UI"),
                    FontSize = 18,
                    Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0x4B, 0xF1, 0x00)),
                    TextWrapping = TextWrapping.Wrap,
                    TextAlignment = TextAlignment.Left
                };

                container.Children.Add(iconWrap);
                container.Children.Add(messageText);
                borderControl.Child = container;

                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                Grid.SetRow(accentBar, 0);
                Grid.SetRow(borderControl, 1);
                grid.Children.Add(accentBar);
                grid.Children.Add(borderControl);
                

                // OK button below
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
                grid.Children.Add(okButton);

                dialog = new ContentDialog
                {
                    Title = "DLT Not Mapped",
                    Content = grid,
                    XamlRoot = this.XamlRoot,
                    Style = (Style)Resources["DLTHudContentDialogStyle"]
                };

                try
                {
                    await dialog.ShowAsync();
                }
                catch (Exception ex)
                {
                }
            }
            finally
            {
                hudDialogOpen = false;
            }
        }

        /// <summary>
        /// Fades the profile panel between opacity 1 and 0.3 over 1 s each way, forever. Any
        /// running animation is stopped first so fade and pulse never run together.
        /// </summary>
        private void StartProfilePanelFadeAnimation()
        {
            // Returns early when the fade is already running, because UpdateProfileStatus calls
            // this every second and restarting would make the animation jump.
            if (profilePanelFadeStoryboard != null)
                return;
            StopProfilePanelAnimations();

            var storyboard = new Storyboard();
            var fadeAnimation = new DoubleAnimation
            {
                From = 1,
                To = 0.3,
                Duration = TimeSpan.FromSeconds(1),
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever
            };

            Storyboard.SetTarget(fadeAnimation, ProfileStatusPanel);
            Storyboard.SetTargetProperty(fadeAnimation, "Opacity");
            storyboard.Children.Add(fadeAnimation);
            profilePanelFadeStoryboard = storyboard;
            storyboard.Begin();
        }

        /// <summary>
        /// Pulses the profile panel's scale between 1 and 1.05 over 0.8 s each way, forever, around
        /// a fixed centre point. A new ScaleTransform replaces the panel's RenderTransform, and
        /// UpdateProfileStatus clears it when a profile becomes active.
        /// </summary>
        private void StartProfilePanelPulseAnimation()
        {
            if (profilePanelPulseStoryboard != null)
                return;
            StopProfilePanelAnimations();
            var scaleTransform = new ScaleTransform { CenterX = 157.5, CenterY = 40 };
            ProfileStatusPanel.RenderTransform = scaleTransform;

            var storyboard = new Storyboard();
            var scaleXAnimation = new DoubleAnimation
            {
                From = 1,
                To = 1.05,
                Duration = TimeSpan.FromSeconds(0.8),
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever
            };
            var scaleYAnimation = new DoubleAnimation
            {
                From = 1,
                To = 1.05,
                Duration = TimeSpan.FromSeconds(0.8),
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever
            };

            Storyboard.SetTarget(scaleXAnimation, scaleTransform);
            Storyboard.SetTargetProperty(scaleXAnimation, "ScaleX");
            Storyboard.SetTarget(scaleYAnimation, scaleTransform);
            Storyboard.SetTargetProperty(scaleYAnimation, "ScaleY");
            storyboard.Children.Add(scaleXAnimation);
            storyboard.Children.Add(scaleYAnimation);
            profilePanelPulseStoryboard = storyboard;
            storyboard.Begin();
        }

        /// <summary>
        /// Stops both storyboards and clears their fields, so the next Start call is not skipped by
        /// its guard.
        /// </summary>
        private void StopProfilePanelAnimations()
        {
            profilePanelFadeStoryboard?.Stop();
            profilePanelFadeStoryboard = null;
            profilePanelPulseStoryboard?.Stop();
            profilePanelPulseStoryboard = null;
        }

        /// <summary>
        /// Recomputes everything that depends on controller and profile state. DLT mappings are
        /// checked only when a controller and an active profile are both present; otherwise DLT is
        /// marked unavailable. The profile panel is refreshed afterwards.
        /// </summary>
        private void UpdateAllVisibilityStates()
        {
            bool hasControllers = controllerManager?.Controllers.Count > 0;
            bool hasActiveProfile = controllerManager?.ActiveProfile != null;

            UpdateInputMethodVisibility(hasControllers);

            if (hasControllers && hasActiveProfile)
            {
                CheckDLTButtonMappings();
            }
            else
            {
                isDLTAvailable = false;
                UpdateDLTVisibility();
            }

            UpdateProfileStatus();
        }

        /// <summary>
        /// The keyboard/mouse row is hidden whenever a controller is present; the controller status
        /// row is always shown.
        /// </summary>
        private void UpdateInputMethodVisibility(bool hasControllers)
        {
            // Input method is only relevant when no controllers are connected
            if (InputMethodRow != null)
            {
                InputMethodRow.Visibility = hasControllers ? Visibility.Collapsed : Visibility.Visible;
            }

            if (ControllerConnectedRow != null)
            {
                ControllerConnectedRow.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Scans every controller in the active profile, so the left and right DLT actions may be
        /// mapped on different devices. Either the plain DLT action or the combined
        /// DLT-and-clutch-reset action counts for a side.
        /// </summary>
        private void CheckDLTButtonMappings()
        {
            if (controllerManager?.ActiveProfile == null)
            {
                isDLTAvailable = false;
                UpdateDLTVisibility();
                return;
            }

            var activeProfile = controllerManager.ActiveProfile;

            bool hasLeftMapping = activeProfile.ControllerSettings.Any(controller =>
                controller.Buttons.Any(button =>
                    button.MappedAction == ControllerAction.DLTLeftButton ||
                    button.MappedAction == ControllerAction.DLTLeftAndClutchReset));

            bool hasRightMapping = activeProfile.ControllerSettings.Any(controller =>
                controller.Buttons.Any(button =>
                    button.MappedAction == ControllerAction.DLTRightButton ||
                    button.MappedAction == ControllerAction.DLTRightAndClutchReset));

            // Both sides are required; a profile with only a left mapping leaves DLT unavailable.
            isDLTAvailable = hasLeftMapping && hasRightMapping;
            UpdateDLTVisibility();
        }

        /// <summary>
        /// Shows the DLT toggle and its label only when a controller is connected, and syncs the
        /// check with isDLTSelected. The listening option rows follow the DLT selection, or Full
        /// mode, rather than isDLTAvailable.
        /// </summary>
        private void UpdateDLTVisibility()
        {
            bool hasController = HasControllerConnected();

            if (DLTToggleButton != null)
            {
                DLTToggleButton.Visibility = hasController ? Visibility.Visible : Visibility.Collapsed;
                DLTToggleButton.IsChecked = isDLTSelected;
            }

            if (DLTTextImage != null)
            {
                DLTTextImage.Visibility = hasController ? Visibility.Visible : Visibility.Collapsed;
            }

            // Listening task options are shown only when DLT can run
            bool showListeningRows = hasController && (settings.IsFullTrainingMode || isDLTSelected);

            // Example: controller connected, Practice mode, DLT unchecked, so all four listening
            // rows collapse. Checking DLT shows them even before both buttons are mapped.
            if (SoundIntervalRow != null)
            {
                SoundIntervalRow.Visibility = showListeningRows ? Visibility.Visible : Visibility.Collapsed;
            }

            if (DisplayScoreRow != null)
            {
                DisplayScoreRow.Visibility = showListeningRows ? Visibility.Visible : Visibility.Collapsed;
            }

            if (DisplayDesiredEarRow != null)
            {
                DisplayDesiredEarRow.Visibility = showListeningRows ? Visibility.Visible : Visibility.Collapsed;
            }

            if (PreferredEarRow != null)
            {
                PreferredEarRow.Visibility = showListeningRows ? Visibility.Visible : Visibility.Collapsed;
            }

            UpdateListeningBlockStatusLabel();
        }

        /// <summary>
        /// Stops all four timers so none fires against a detached control. It then closes the
        /// mapping window and detaches the popup and emergency view, ignoring any errors, and
        /// clears each reference.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            fadeTimer?.Stop();
            countdownTimer?.Stop();
            controllerUpdateTimer?.Stop();
            profileUpdateTimer?.Stop();

            // Close controller mapping window if open
            if (controllerMappingWindow != null)
            {
                try { controllerMappingWindow.Close(); } catch { }
                controllerMappingWindow = null;
            }

            // Remove report errors popup if attached
            if (reportPopup != null)
            {
                try
                {
                    if (Content is FrameworkElement fe && fe is Grid rootGrid && rootGrid.Children.Contains(reportPopup))
                    {
                        rootGrid.Children.Remove(reportPopup);
                    }
                    else if (this.Parent is Grid pGrid && pGrid.Children.Contains(reportPopup))
                    {
                        pGrid.Children.Remove(reportPopup);
                    }
                }
                catch { }
                reportPopup = null;
            }

            // Remove emergency procedures view if attached
            if (emergencyProceduresView != null)
            {
                try
                {
                    if (MainGrid.Children.Contains(emergencyProceduresView))
                    {
                        MainGrid.Children.Remove(emergencyProceduresView);
                    }
                }
                catch { }
                emergencyProceduresView = null;
            }
        }

        /// <summary>
        /// Records one usage for the first connected controller's name, at most once per name for
        /// this menu. Missing names and any failure are ignored, so logging never affects startup.
        /// </summary>
        private async Task LogControllerUsageAsync()
        {
            try
            {
                var firstController = controllerManager?.Controllers.FirstOrDefault();
                var name = firstController?.Name;
                if (!string.IsNullOrEmpty(name) && !_controllersLogged.Contains(name))
                {
                    _controllersLogged.Add(name);
                    await ControllerUsageService.Instance.IncrementUsageAsync(name);
                }
            }
            catch { }
        }
    }
}
