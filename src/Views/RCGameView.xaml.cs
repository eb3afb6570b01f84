using QuadeLia.Models;
using QuadeLia.Services;
using QuadeLia.Views.Tests;
using QuadeLia.Views.Tests.PBM.RCSimulator;
using QuadeLia.Views.Tests.PBM.RCSimulator.Models;
using RCTrainingMode = QuadeLia.Views.Tests.PBM.RCSimulator.Models.RCTrainingMode;
using QuadeLia.Views.Tests.PBM.RCSimulator.Services;
using QuadeLia.Views.Tests.PBM.UAVSimulator.Services;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Dispatching;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using WinRT.Interop;
using Windows.ApplicationModel;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.System;
using Windows.UI.Core;

namespace QuadeLia.Views
{
    public sealed partial class RCGameView : UserControl
    {
        // ===== FIXED SCALING CONSTANTS - DO NOT USE GetRenderScale() =====
        private const double FIXED_WIDTH = 1600.0;     // Fixed design width
        private const double FIXED_HEIGHT = 1000.0;    // Fixed design height
        private const double BASE_BUTTON_SIZE = 55.0;  // ALL buttons that are the same size, use this same value.
        private const double BORDER_OFFSET_DISTANCE = 10.0; // Distance from border to button edge
        private const double BUTTON_SPACING = 65.0;    // Horizontal gap between buttons
        private const double AZIMUTH_AREA_WIDTH = 200.0;  // Fixed EXACT 200px
        private const double AZIMUTH_POINTER_WIDTH = 180.0;  // Fixed EXACT 180px
        private const double AZIMUTH_POINTER_HEIGHT = 40.0;  // Fixed EXACT 40px
        private const double AZIMUTH_LABEL_FONT_SIZE = 50.0; // The +, - lables text size
        private const double AZIMUTH_ZERO_FONT_SIZE = 33.0; // The 0 lable text size
        private const double AZIMUTH_TARGET_FIXED_LEFT = 75.0 + 1.0;
        private const double TOP_BORDER_HEIGHT = 50.0;
        private const double RIGHT_BORDER_WIDTH = 47.0;

        internal bool EffectiveDLTEnabled => sessionOptions?.DLTEnabled ?? settings.DLTEnabled;
        private bool EffectiveEmergencyProceduresEnabled => sessionOptions?.EmergencyProceduresEnabled ?? settings.EmergencyProceduresEnabled;
        private bool EffectiveFlightDirectorEnabled => sessionOptions?.FlightDirectorEnabled ?? settings.FlightDirectorEnabled;
        private bool EffectiveDisplayScoreDuringTest => sessionOptions?.DisplayScoreDuringTest ?? settings.DisplayScoreDuringTest;
        private bool EffectiveDisplayDesiredTGTEar => sessionOptions?.DisplayDesiredTGTEar ?? settings.DisplayDesiredTGTEar;
        private bool IsMultiStageEmergencyCombo => emergencyComboStageCount > 1;

        // HUD brushes
        private static readonly SolidColorBrush HudGreenBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(204, 66, 255, 67));
        private static readonly SolidColorBrush LockedOnYellowBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(204, 230, 194, 39));
        private static readonly SolidColorBrush TargetRedBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(204, 201, 22, 0));
        private static readonly SolidColorBrush HudRedBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 247, 49, 49));
        private static readonly SolidColorBrush HudTimerOrangeBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 236, 140, 11));
        private static readonly SolidColorBrush DarkBlueBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 7, 2, 56));

        // Fixed emergency order for multi-stage combo runs
        private static readonly EmergencyType[] FullExamEmergencyOrder = new[] { EmergencyType.Fire, EmergencyType.Engine, EmergencyType.Propeller };
        private static readonly Random SharedRandom = new Random(Guid.NewGuid().GetHashCode());

        // Core components
        private readonly Action onBackPressed;
        private readonly Action<RCGameData> onTestComplete;
        private readonly RCSettings settings;
        private readonly SoundManager soundManager;

        // UI Collections
        private List<Button> topLSKButtonsList = new List<Button>();
        private List<Button> rightLSKButtonsList = new List<Button>();
        
        // Game state
        private RCTrainingMode selectedTrainingMode;
        private RCPreferredTargetEar? injectedTargetEar;
        private readonly RCGameSessionOptions? sessionOptions;
        
        // Advanced Input Handler
        private RCInputHandler? inputHandler;
        private RCControllerIntegration? controllerIntegration;
        
        // Game update timer
        private DispatcherTimer? gameUpdateTimer;
        private DispatcherTimer? developerTestTimer; // Timer to trigger developer emergency test
        private DispatcherTimer? clutchResetFeedbackTimer; // Timer for clutch key press visual feedback
        private bool isLeaveRunDialogOpen;
        private bool pauseGameplayForLeaveDialog;
        private DateTime? leaveDialogGameplayPausedAt;
        private bool leaveDialogPausedGameActive;
        private DateTime lastUpdateTime = DateTime.Now;
        
        // DLT Integration
        private RCDLTIntegration? dltIntegration;
        private EventHandler? dltLeftPressedHandler;
        private EventHandler? dltRightPressedHandler;

        // Unified Target movement system
        private UnifiedTargetMovementSystem? unifiedMainTargetSystem;
        private UnifiedTargetMovementSystem? unifiedAzimuthTargetSystem;
        private const double MIN_AZ_VEL = 3.5;
        private Point mainTargetVelocity = new Point(0, 0);
        private Point azimuthTargetVelocity = new Point(0, 0);
        private const bool UseCenterSeekingAntiPinning = false; // Center-seeking disabled

        // Speed integration
        private SimSingleTGTDifficulty currentDifficulty = SimSingleTGTDifficulty.Easy;
        private const double BASE_USER_TRACKABLE_VELOCITY = 10.0;

        // Track last valid azimuth top for clamp recovery
        private double lastValidAzimuthTop = double.NaN;

        // Coordinated reversal manager
        private ReversalCoordinationManager? reversalCoordinator;

        // Dual axis lock-on detection
        private bool isMainTargetLocked = false;
        private bool isAzimuthTargetLocked = false;
        private const double MAIN_TARGET_THRESHOLD = 40.0;
        private const double AZIMUTH_TARGET_THRESHOLD = 40.0;

        // Time tracking for statistics
        private double totalGameTimeFloat = 0.0;        // Total time in seconds (float precision)
        private double totalTimeOnTarget = 0.0;         // Time spent on target in seconds (float precision)
        private double speedTimerTGT = 0.0;             // Integer time for speed changes
        
        // Test results (calculated percentages)
        private int timeOnTargetPercentageInteger = 0;  // Calculated percentage (0-100)
        private double azimuthTargetingCounter = 0.0;   // Azimuth targeting counter
        private double mainTargetingCounter = 0.0;      // Main targeting counter
        private int azimuthTargetingCounterToBeSent = 0; // Calculated azimuth bias (0-100)
        private int mainTargetingCounterToBeSent = 0;    // Calculated main bias (0-100)
        private int targetBiasDifferenceToBeSent = 0;   // Calculated bias difference

        // Virtual Joystick State
        private Canvas? virtualJoystickContainer;
        private Ellipse? joystickBase;
        private Ellipse? joystickHandle;
        private bool isVirtualJoystickActive = false;
        private const double JOYSTICK_BASE_RADIUS = 50.0;
        private const double JOYSTICK_HANDLE_RADIUS = 25.0;

        private bool isMainPointerVisible = false;  // Track if pointer is visible for current training mode

        // Emergency system
        private EmergencyType? currentEmergency = null;
        private double fuelGaugeAngle = 0.0;  // Fuel gauge rotation angle (knob at bottom center)
        private double powerGaugeAngle = 0.0; // Power gauge rotation angle (knob at bottom center)
        private bool isClutchPressed = false;
        private double currentFuelGaugeAngleDegrees = 0.0;
        private double currentPowerGaugeAngleDegrees = 0.0;
        private const double GAUGE_BUTTON_INCREMENT = 2.86;
        private const double GAUGE_INTERPOLATION_FACTOR = 0.1;

        // Emergency response tracking
        private bool isEmergencyResponseComplete = false;
        private bool wasEmergencyResponseCorrect = false;

        // DLT scoring
        private int dltScore = 0;
        private bool isDLTAvailable = false;
        private RCPreferredTargetEar? actualDLTTargetEar = null; // Track what ear was actually used
        private bool wasDLTActuallyFunctional = false; // Track if DLT was actually running
        private bool isDeveloperEmergencyTestMode = false;

        // Emergency UI elements
        private DispatcherTimer? emergencyTimer;
        private int emergencySeconds = 10;
        private List<RCFullModeEmergencySessionResult> completedEmergencySessions = new();
        private bool isEmergencyActive = false;
        private DateTime emergencyStartTime;
        private double emergencyReactionTimeSeconds = 0.0;
        private bool isEmergencyResponseCorrect = false;
        private Border? emergencyTimerContainer;
        private TextBlock? emergencyTimerText;
        private Border? emergencyResponseContainer;

        // Game timer properties
        private DispatcherTimer? gameTimer;
        private DateTime startTime;
        private bool isGameActive = false;
        private int totalGameSeconds = 0;
        private int currentDLTScorePercent = 0;
        private bool hasEmergencyRun = false; // Track if emergency has been run this session

        private const int InterStageCountdownStart = 3;
        private int emergencyComboStageIndex = 1; // 1-based (1..3)
        private int emergencyComboStageCount = 0; // 0 (disabled), 1, 2, or 3
        private int interStageCountdownValue = 3;
        private readonly DispatcherTimer interStageCountdownTimer;
        private bool pendingEmergencyTimedOut = false;

        // Emergency area anchoring
        private bool _emergencyAnchorsInitialized;
        private readonly Dictionary<UIElement, double> _emergencyRelativeLeft = new();
        private double _emergencyBaseWithAzimuth = 265.0;
        private const double EMERGENCY_BASE_WITHOUT_AZIMUTH = 0.0;

        // Flight director arrow length limit
        private const double MAX_ARROW_LENGTH = 250.0;

        // ===== KEYBOARD DEBOUNCE TRACKING =====
        private Dictionary<VirtualKey, DateTime> _lastKeyPressTime = new();
        private Dictionary<VirtualKey, string> _lastKeySource = new(); // Track which path handled the key
        private const double KEY_DEBOUNCE_MS = 100.0; // Minimum time between same key presses

        public RCGameView(
            Action onBackPressed,
            Action<RCGameData> onTestComplete,
            RCTrainingMode selectedTrainingMode,
            RCPreferredTargetEar? selectedTargetEar = null,
            RCGameSessionOptions? gameSessionOptions = null)
        {
            this.InitializeComponent();

            // Store core components
            this.onBackPressed = onBackPressed;
            this.onTestComplete = onTestComplete;
            this.selectedTrainingMode = selectedTrainingMode;
            this.injectedTargetEar = selectedTargetEar;
            this.sessionOptions = gameSessionOptions;
            // Negative stage counts are treated as 0, which disables the multi-stage combo.
            this.emergencyComboStageCount = Math.Max(0, sessionOptions?.EmergencyComboStageCount ?? 0);

            interStageCountdownTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            interStageCountdownTimer.Tick += OnInterStageCountdownTick;

            settings = RCSettings.Instance;
            soundManager = SoundManager.Instance;
            

            // Initialize input systems
            inputHandler = new RCInputHandler(this);
            InitializeControllerIntegrationAsync();
            
            this.SetupFixedLayout();
            this.Loaded += OnLoaded;
            this.Unloaded += OnUnloaded;
            
            SetupInputEventHandlers();

            // Initialize target movement system
            InitializeTargetMovementSystem();

            // Developer testing: Ensure only one instance of developerTestTimer, and unsubscribe on unload
            if (isDeveloperEmergencyTestMode)
            {
                if (developerTestTimer != null)
                {
                    developerTestTimer.Stop();
                    developerTestTimer.Tick -= DeveloperTestTimer_Tick;
                    developerTestTimer = null;
                }
                developerTestTimer = new DispatcherTimer();
                developerTestTimer.Interval = TimeSpan.FromSeconds(2);
                developerTestTimer.Tick += DeveloperTestTimer_Tick;
                developerTestTimer.Start();
            }
        }

        private void DeveloperTestTimer_Tick(object sender, object e)
        {
            System.Diagnostics.Debug.WriteLine("Developer Test Timer - Auto triggering emergency");
            GenerateAndRunEmergency();

            // Clean up: Stop and unsubscribe this timer after first use
            if (developerTestTimer != null)
            {
                developerTestTimer.Stop();
                developerTestTimer.Tick -= DeveloperTestTimer_Tick;
                developerTestTimer = null;
            }
        }

        #region Controller Integration

        private async void InitializeControllerIntegrationAsync()
        {
            try
            {
                System.Diagnostics.Debug.WriteLine("[CONTROLLER_INTEGRATION] Starting async initialization...");
                
                controllerIntegration = new RCControllerIntegration();
                bool success = await controllerIntegration.InitializeAsync();
                
                if (success)
                {
                    System.Diagnostics.Debug.WriteLine("[CONTROLLER_INTEGRATION] Initialization successful");
                    inputHandler.SetControllerIntegration(controllerIntegration);
                    controllerIntegration.SetInputHandler(inputHandler);
                    
                    // Subscribe for monitoring if needed
                    controllerIntegration.ControllerDisconnected += OnControllerDisconnected;

                    // Initialize DLT integration if controllers are connected and DLT mappings exist
                    InitializeDLT();

                    // The arrows follow the connected controller, known only now; the layout set
                    // them up before initialization finished.
                    if (!isEmergencyActive)
                    {
                        SetupFlightDirector();
                    }

                    // If the run started before initialization finished, DLT is started now.
                    if (isGameActive)
                    {
                        ConfigureDLTVisibility();
                        UpdateTargetEarDisplay();
                        StartDLT();
                    }
                }
                else
                {
                    System.Diagnostics.Debug.WriteLine("[CONTROLLER_INTEGRATION] Initialization failed - controller not available");
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[CONTROLLER_INTEGRATION] Initialization error: {ex.Message}");
            }
        }

        private void InitializeDLT()
        {
            if (!EffectiveDLTEnabled)
            {
                System.Diagnostics.Debug.WriteLine("[DLT] DLT disabled by current session/default settings");
                return;
            }

            var controllerManager = controllerIntegration?.GetControllerManager();
            bool hasControllers = controllerManager?.Controllers?.Count > 0;
            bool hasDLTMappings = controllerIntegration?.HasDLTMappings ?? false;
            
            System.Diagnostics.Debug.WriteLine($"[DLT] Checking DLT initialization - Has Controllers: {hasControllers}, Has DLT Mappings: {hasDLTMappings}");

            try
            {
                dltIntegration = new RCDLTIntegration(soundManager);
                dltIntegration.OnScoreUpdated += (sender, percent) =>
                {
                    // Score updates may come from a non-UI thread, so they are sent to the
                    // dispatcher before the text is touched.
                    DispatcherQueue.TryEnqueue(() =>
                    {
                        SetDLTScorePercent(percent);
                    });
                };

                // Subscribe to DLT button events if controller exists
                // This allows immediate exposure to events even if DLT integration is attempted later
                if (controllerIntegration != null)
                {
                    dltLeftPressedHandler = (s, e) =>
                    {
                        // DLT button presses are ignored while the game is paused or inactive, and
                        // while an emergency is active.
                        if (dltIntegration != null && isGameActive && !isEmergencyActive)
                        {
                            dltIntegration.HandleButtonPress(true);
                        }
                    };

                    dltRightPressedHandler = (s, e) =>
                    {
                        if (dltIntegration != null && isGameActive && !isEmergencyActive)
                        {
                            dltIntegration.HandleButtonPress(false);
                        }
                    };

                    controllerIntegration.DLTLeftPressed += dltLeftPressedHandler;
                    controllerIntegration.DLTRightPressed += dltRightPressedHandler;
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[DLT] DLT initialization failed: {ex.Message}");
                dltIntegration = null;
            }
        }

        #endregion

        #region Fixed Scaling Layout Methods

        /// <summary>
        /// ROBUST FIXED layout - uses calculated dimensions that can't fail
        /// </summary>
        private void SetupFixedLayout()
        {
            // Set top border height
            TopBorder.Height = TOP_BORDER_HEIGHT;
            // The top border ends 46 px short of the right edge, where the right border begins.
            TopBorder.Margin = new Thickness(0, 0, RIGHT_BORDER_WIDTH - 1.0, 0);
            // Set right border width
            RightBorder.Width = RIGHT_BORDER_WIDTH;
            // Fix the margin, or else the right border will disappear.
            RightBorderInner.Margin = new Thickness(0, RIGHT_BORDER_WIDTH, 0, 0);

            // Set top LSK buttons margin

            double topLSKButtonsMarginTop = -15.0;
            TopLSKButtons.Margin = new Thickness(BORDER_OFFSET_DISTANCE, topLSKButtonsMarginTop, 0, 0);

            // Set right LSK buttons margin

            double rightLSKButtonsMarginLeft = 1563;
            double rightLSKButtonsMarginTop = 60 ;
            RightLSKButtons.Margin = new Thickness(rightLSKButtonsMarginLeft, rightLSKButtonsMarginTop, 0, 0);

            // Setup border buttons
            SetupBorderButtons();

            // Setup control areas with fixed positioning
            SetupAzimuthControlArea();
            ConfigureAzimuthVisibility();
            SetupMainControlArea();
            ConfigureMainPointerVisibility();

            // Setup targets
            SetupTargets();
            ConfigureTargetVisibility();

            // Setup flight director
            SetupFlightDirector();

            // Setup emergency control area
            SetupEmergencyControlArea();
            ConfigureEmergencyVisibility();
            InitializeGaugeNeedles();
            ConfigureEmergencyAnchoring();
        }

        /// <summary>
        /// Fixed border buttons setup
        /// </summary>
        private void SetupBorderButtons()
        {
            // Clear existing items
            TopLSKButtons.Items.Clear();
            RightLSKButtons.Items.Clear();
            topLSKButtonsList.Clear();
            rightLSKButtonsList.Clear();

            // Top border buttons
            double buttonSize = BASE_BUTTON_SIZE;
            double buttonSpacing = BUTTON_SPACING;

            double availableTopWidth = 1553 - (BORDER_OFFSET_DISTANCE * 2); // Usable width (1553) minus 10px margin on each side
            double topButtonWidthWithSpacing = buttonSize + buttonSpacing; // Width + spacing
            // The top row fits (1533 + 65) / 120 = 13 buttons. The trailing spacing is added back
            // because the last button has no gap after it.
            int top_lsk_count = Math.Max(1, (int)((availableTopWidth + buttonSpacing) / topButtonWidthWithSpacing));

            for (int i = 0; i < top_lsk_count; i++)
            {
                var button = new Button
                {
                    Style = (Style)Resources["MFDLSKButtonStyle"],
                    Width = buttonSize,
                    Height = buttonSize,
                    Margin = new Thickness(0, 0, buttonSpacing, 0) // Horizontal spacing between buttons
                };

                // Rotate top buttons -90 degrees around their center
                double center = buttonSize / 2;
                // The button is rotated about its own centre, so its 55 px footprint and the row
                // spacing do not change.
                button.RenderTransform = new RotateTransform { Angle = -90, CenterX = center, CenterY = center };

                button.Click += OnLSKButtonClick;
                topLSKButtonsList.Add(button);
                TopLSKButtons.Items.Add(button);
            }

            // Right border buttons
            double availableRightHeight = 950 - (BORDER_OFFSET_DISTANCE * 2 ); // Usable height (950) minus 10px margin on each side
            double rightButtonHeightWithSpacing = (buttonSize + buttonSpacing); // Height + spacing
            // The right column fits (930 + 65) / 120 = 8 buttons by the same rule as the top row.
            int right_lsk_count = Math.Max(1, (int)((availableRightHeight + buttonSpacing) / rightButtonHeightWithSpacing));

            for (int i = 0; i < right_lsk_count; i++)
            {
                var button = new Button
                {
                    Style = (Style)Resources["MFDLSKButtonStyle"],
                    Width = buttonSize,
                    Height = buttonSize,
                    Margin = new Thickness(0, 0, 0, buttonSpacing) // Vertical spacing between buttons
                }; 

                button.Click += OnLSKButtonClick;

                rightLSKButtonsList.Add(button);
                RightLSKButtons.Items.Add(button);
            }
        }

        /// <summary>
        /// Fixed azimuth control area setup
        /// </summary>
        private void SetupAzimuthControlArea()
        {
            // Align the zero and pointer to a precise middle
            double zeroLabelTop = 333.5 + 150.0; // 483.5 px Center for zero label
            Canvas.SetTop(AzimuthZeroLabel, zeroLabelTop);

            double pointerTop = zeroLabelTop - AZIMUTH_POINTER_HEIGHT / 2; // this should align the pointer with the zero label for easier alignment (Position azimuth pointer at zero)
            Canvas.SetTop(AzimuthPointerBorder, pointerTop);
        }

        /// <summary>
        /// Configure azimuth visibility based on training mode
        /// azimuth area and pointer are excluded from joystick ONLY
        /// </summary>
        private void ConfigureAzimuthVisibility()
        {
            // Azimuth area and pointer are HIDDEN ONLY in joystick mode, otherwise added normally
            bool shouldBeVisible = selectedTrainingMode != RCTrainingMode.Joystick;

            AzimuthControlArea.Visibility = shouldBeVisible ? Visibility.Visible : Visibility.Collapsed;
            ConfigureEmergencyAnchoring();
        }

        /// <summary>
        /// Fixed main control area setup
        /// </summary>
        private void SetupMainControlArea()
        {
            // Center the main control area properly
            double centerX = 900.0;  // Fixed center X coordinate
            double centerY = FIXED_HEIGHT / 2; // Center Y (500)

            // The 1200x800 main area is centred at (900, 500), so it sits at left 300 and top 100
            // inside the 1600x1000 design grid.
            Canvas.SetLeft(MainControlArea, centerX - MainControlArea.Width / 2);
            Canvas.SetTop(MainControlArea, centerY - MainControlArea.Height / 2);

            // Center the pointer within the main control area
            Canvas.SetLeft(MainControlPointer, MainControlArea.Width / 2 - MainControlPointer.Width / 2);
            Canvas.SetTop(MainControlPointer, MainControlArea.Height / 2 - MainControlPointer.Height / 2);
        }

        /// <summary>
        /// Configure main pointer visibility based on training mode
        /// </summary>
        private void ConfigureMainPointerVisibility()
        {
            // Main pointer and control area are visible ONLY in Joystick or Combo mode
            bool shouldBeVisible = selectedTrainingMode != RCTrainingMode.Throttle;

            MainControlPointer.Visibility = shouldBeVisible ? Visibility.Visible : Visibility.Collapsed;
            MainControlArea.Visibility = shouldBeVisible ? Visibility.Visible : Visibility.Collapsed;

            // Cache visibility state locally
            isMainPointerVisible = shouldBeVisible;

            System.Diagnostics.Debug.WriteLine($"[POINTER_VISIBILITY] Training mode: {selectedTrainingMode}, Main pointer visible: {shouldBeVisible}, Azimuth visible: {selectedTrainingMode != RCTrainingMode.Joystick}");
        }

        /// <summary>
        /// Handle Left Side LSK button click events
        /// </summary>
        private void OnLSKButtonClick(object sender, RoutedEventArgs e)
        {
            if (sender is Button button)
            {
                soundManager.PlayLSKToggle();
            }
        }

        /// <summary>
        /// Handle back button click
        /// </summary>
        private void OnBackClick(object sender, RoutedEventArgs e)
        {
            soundManager.PlayLSKToggle();
            _ = HandleBackNavigationRequestAsync();
        }

        private async Task HandleBackNavigationRequestAsync()
        {
            // While the pop-up display is shown, ensure that the "Back" button is no longer interactable.
            if (ControllerDisconnectionOverlay.Visibility == Visibility.Visible)
            {
                return;
            }

            if (isLeaveRunDialogOpen)
            {
                return;
            }

            PauseGameplayForLeaveDialog();

            var shouldLeave = false;
            try
            {
                shouldLeave = await ShowLeaveRunDialogAsync();
            }
            finally
            {
                // Also cleared inside ShowLeaveRunDialogAsync. Resetting it here as well keeps
                // Back usable even if that method throws before its own finally runs.
                isLeaveRunDialogOpen = false;
            }

            if (shouldLeave)
            {
                CompleteLeaveRun();
                return;
            }

            ResumeGameplayAfterLeaveDialog();
        }

        private void PauseGameplayForLeaveDialog()
        {
            // Nothing is paused when neither the game nor an emergency is running. The pause flag
            // then stays false, and ResumeGameplayAfterLeaveDialog does nothing.
            if (!isGameActive && !isEmergencyActive)
            {
                return;
            }

            pauseGameplayForLeaveDialog = true;
            leaveDialogGameplayPausedAt = DateTime.Now;
            leaveDialogPausedGameActive = isGameActive;
            // Clearing isGameActive also stops target movement, lock-on and time tracking in the
            // update loop. Gameplay time during the dialog is therefore not scored.
            isGameActive = false;

            gameTimer?.Stop();
            emergencyTimer?.Stop();
            controllerIntegration?.StopRCInput();
            PauseDLT();
        }

        private void ResumeGameplayAfterLeaveDialog()
        {
            if (!pauseGameplayForLeaveDialog)
            {
                return;
            }

            if (leaveDialogGameplayPausedAt is not null)
            {
                // The dialog's open duration is added to startTime, so the countdown resumes where
                // it stopped. For example, a run at 40 s remaining, paused for 12 s, still shows
                // 40 s.
                var pausedFor = DateTime.Now - leaveDialogGameplayPausedAt.Value;
                startTime += pausedFor;
                emergencyStartTime += pausedFor;
                leaveDialogGameplayPausedAt = null;
            }

            pauseGameplayForLeaveDialog = false;
            isGameActive = leaveDialogPausedGameActive;

            if (isGameActive)
            {
                gameTimer?.Start();
            }
            if (isEmergencyActive)
            {
                emergencyTimer?.Start();
            }
            controllerIntegration?.StartRCInput();

            // DLT stays paused if an emergency was active when the dialog opened, matching the
            // pause applied when the emergency began.
            if (!isEmergencyActive)
            {
                ResumeDLT();
            }
        }

        private void CompleteLeaveRun()
        {
            pauseGameplayForLeaveDialog = false;
            leaveDialogGameplayPausedAt = null;
            isGameActive = false;

            // Stop movement systems so no more scheduled boundary transitions run.
            unifiedMainTargetSystem = null;
            unifiedAzimuthTargetSystem = null;
            reversalCoordinator = null;

            // The run is stopped without calling HandleTestComplete, so no results are produced
            // for a run that was left.
            StopDLT();
            onBackPressed?.Invoke();
        }

        private async Task<bool> ShowLeaveRunDialogAsync()
        {
            if (this.XamlRoot == null)
            {
                // With no XamlRoot a dialog cannot be shown, so the request is treated as
                // confirmed and the run is left.
                return true;
            }

            isLeaveRunDialogOpen = true;
            // A run counts as a block run when the session options describe more than one block.
            // The wording changes to match.
            var isBlockRun = sessionOptions != null && sessionOptions.TotalBlocks > 1;
            string title;
            string content;
            if (FullTestV2RunLeg.IsLockedFullTestLegActive())
            {
                var fullManager = FullASTBManager.Instance;
                content = fullManager.FullTestSimulatorInProgressLeaveMessageForPlanCode(
                    FullTestV2ExitCopy.ResolveLegPlanCode(fullManager.CurrentPlanCode, null));
                title = "Leave this run?";
            }
            else
            {
                title = "Leave this Run?";
                content = isBlockRun
                    ? "Leaving now will cancel this run. Nothing is saved until the run finishes."
                    : "Leave this session? Your progress will not be saved.";
            }

            try
            {
                return await FullRunLeaveDialog.ShowSimulatorHudLeaveAsync(
                    this.XamlRoot,
                    title,
                    content,
                    (Style)this.Resources["RCHudContentDialogStyle"],
                    (Style)this.Resources["HudDialogButtonStyle"],
                    () => soundManager.PlayLSKToggle(),
                    "Keep going",
                    "Leave",
                    null,
                    null);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[NAVIGATION_DIALOG_ERROR] {ex.Message}");
                // If the dialog fails, the run continues instead of being abandoned.
                return false;
            }
            finally
            {
                isLeaveRunDialogOpen = false;
            }
        }

        /// <summary>
        /// Handle Controller Detachment
        /// </summary>
        private void OnControllerDisconnected(object sender, EventArgs e)
        {
            DispatcherQueue.TryEnqueue(() =>
            {
                // Only trigger during active gameplay AND if popup is not already visible
                if (isGameActive && ControllerDisconnectionOverlay.Visibility != Visibility.Visible)
                {
                    ShowControllerDisconnectionPopup();
                }
            });
        }

        /// <summary>
        /// Show blocking popup when controller disconnects
        /// </summary>
        private void ShowControllerDisconnectionPopup()
        {
            // Clearing isGameActive halts scoring and movement. The countdown keeps its startTime,
            // so the time spent behind the overlay is not given back.
            isGameActive = false;  // Block further input
            controllerIntegration?.StopRCInput();  // Stop polling

            soundManager.PlayLSKToggle();
            ControllerDisconnectionOverlay.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Handle Return to Menu from Controller Disconnected Display
        /// </summary>
        private void OnReturnToMenuClick(object sender, RoutedEventArgs e)
        {
            soundManager.PlayLSKToggle();

            ControllerDisconnectionOverlay.Visibility = Visibility.Collapsed;  // Hide popup
            isGameActive = false;  // Mark game as inactive
            
            // Stop DLT if running and mark as not functional (controller disconnected)
            if (dltIntegration != null)
            {
                StopDLT();
                wasDLTActuallyFunctional = false;
            }

            // Clean up target movement systems like OnBackClick
            unifiedMainTargetSystem = null;
            unifiedAzimuthTargetSystem = null;
            // The movement systems are dropped here as in CompleteLeaveRun, so no more movement
            // updates run after leaving.
            reversalCoordinator = null;

            // Navigate back directly without calling HandleTestComplete
            // This prevents backend computation and ScorePopUp display
            onBackPressed?.Invoke();
        }


        /// <summary>
        /// Handle view loaded
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            QuadeLia.Services.PbmEncryptedImageService.ApplyEncryptedSources(this);
            Debug.WriteLine("[GAME_VIEW] OnLoaded called");

            // Initialize timers first
            InitializeTimers();

            // Start the timer when game view loads
            StartGame();
            StartGameLoop();

            // Start RC input monitoring
            if (controllerIntegration != null)
            {
                controllerIntegration.StartRCInput();
            }

            if (ClutchResetContainer != null)
            {
                // Removing the handler before adding it keeps a repeated Loaded from attaching it
                // twice.
                ClutchResetContainer.PointerPressed -= OnClutchResetPointerPressed;
                ClutchResetContainer.PointerPressed += OnClutchResetPointerPressed;
            }

            try
            {
                // Track handlers at main window level
                MainWindow topWindow = App.MainWindow;
                if (topWindow != null)
                {
                    FrameworkElement element = topWindow.Content as FrameworkElement;
                    if (element != null)
                    {
                        // The handlers are removed and re-added so a reload does not
                        // double-subscribe on the shared main window.
                        element.PreviewKeyDown -= Window_PreviewKeyDown;
                        element.PreviewKeyUp -= Window_PreviewKeyUp;
                        element.PreviewKeyDown += Window_PreviewKeyDown;
                        element.PreviewKeyUp += Window_PreviewKeyUp;
                    }
                    topWindow.Activated -= Window_Activated;
                    topWindow.Activated += Window_Activated;
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error finding top window: {ex.Message}");
            }

            try
            {
                // Begin the game loop
                isGameActive = true;

                // Initialize targets as red (targets start off unlocked)
                ChangeTargetsToRed();
                // Ensure azimuth target has a minimum vertical velocity
                if (Math.Abs(azimuthTargetVelocity.Y) < MIN_AZ_VEL)
                {
                    var rng = new Random();
                    var dir = rng.Next(2) == 0 ? -1 : 1;
                    azimuthTargetVelocity = new Point(0, dir * MIN_AZ_VEL);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error in OnLoaded: {ex.Message}");
                // Don't rethrow the exception to prevent crashes
            }
        }
        
        /// <summary>
        /// Handle view unloaded
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Debug.WriteLine("[LIFECYCLE] OnUnloaded called - cleaning up background timers and input monitoring");

            StopGameLoop();

            if (controllerIntegration != null)
            {
                controllerIntegration.ControllerDisconnected -= OnControllerDisconnected;
                if (dltLeftPressedHandler != null)
                    controllerIntegration.DLTLeftPressed -= dltLeftPressedHandler;
                if (dltRightPressedHandler != null)
                    controllerIntegration.DLTRightPressed -= dltRightPressedHandler;
                controllerIntegration.StopRCInput();
                controllerIntegration.Dispose();
            }

            inputHandler?.Cleanup();

            // Cleanup current DLT
            if (dltIntegration != null)
            {
                dltIntegration.StopDLT();
                dltIntegration.Dispose();
                dltIntegration = null;
                wasDLTActuallyFunctional = false;
            }
            if (gameTimer != null)
            {
                gameTimer.Stop();
                gameTimer.Tick -= OnGameTimerTick;
            }
            isGameActive = false;
            if (emergencyTimer != null)
            {
                emergencyTimer.Stop();
                emergencyTimer.Tick -= OnEmergencyTimerTick;
                emergencyTimer = null;
            }
            interStageCountdownTimer?.Stop();
            // The countdown timer is created once in the constructor and is never null. The null
            // check is harmless, and the unsubscribe stops ticks after unload.
            interStageCountdownTimer.Tick -= OnInterStageCountdownTick;

            // Clean up Developer Test Timer if running
            if (developerTestTimer != null)
            {
                developerTestTimer.Stop();
                developerTestTimer.Tick -= DeveloperTestTimer_Tick;
                developerTestTimer = null;
            }

            // Stop clutch reset feedback timer if running
            if (clutchResetFeedbackTimer != null)
            {
                clutchResetFeedbackTimer.Stop();
                clutchResetFeedbackTimer.Tick -= ClutchResetFeedbackTimer_Tick;
                clutchResetFeedbackTimer = null;
            }

            // Clean up emergency timer and response displays
            RemoveEmergencyTimerDisplay();
            RemoveEmergencyResponseDisplay();
            isEmergencyActive = false;

            // Clean up target movement systems to prevent memory leaks
            unifiedMainTargetSystem = null;
            unifiedAzimuthTargetSystem = null;
            reversalCoordinator = null;

            _lastKeyPressTime?.Clear();
            _lastKeySource?.Clear();

            // Clean up UI collections
            topLSKButtonsList.Clear();
            rightLSKButtonsList.Clear();

            // Clean up window handlers
            try
            {
                MainWindow topWindow = App.MainWindow;
             
                if (topWindow != null)
                {
                    var element = topWindow.Content as FrameworkElement;
                    if (element != null)
                    {
                        element.PreviewKeyDown -= Window_PreviewKeyDown;
                        element.PreviewKeyUp -= Window_PreviewKeyUp;
                    }

                    topWindow.Activated -= Window_Activated;
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error cleaning up window handlers: {ex.Message}");
            }
            try
            {
                isGameActive = false;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error setting isGameActive to false: {ex.Message}");
            }
            System.Diagnostics.Debug.WriteLine("[LIFECYCLE] OnUnloaded completed - background timers, input monitoring, emergency timer, and window handlers stopped");
        }

        #endregion

        /// <summary>
        /// Initialize timer object
        /// </summary>
        private void InitializeTimers()
        {
            System.Diagnostics.Debug.WriteLine("[TIMER] InitializeTimers called");
            
            if (gameTimer == null)
            {
                gameTimer = new DispatcherTimer();
                gameTimer.Interval = TimeSpan.FromMilliseconds(100); // Update every 100ms for smooth countdown
                gameTimer.Tick += OnGameTimerTick;
                System.Diagnostics.Debug.WriteLine("[TIMER] TIMER IS CREATED");
            }
        }

        /// <summary>
        /// Start game timer
        /// </summary>
        private void StartGame()
        {
            // Resetting the counters here makes each StartGame begin from zero time and zero bias.
            // It also clears the once-per-stage emergency guard.
            ResetGameplayCountersForStage();

            isGameActive = true;
            startTime = DateTime.Now;
            // Clamped to at least 1 s, so a zero or negative configured duration still gives a
            // valid countdown.
            totalGameSeconds = Math.Max(1, sessionOptions?.DurationSeconds ?? settings.SimulatorTimeSeconds);

            if (TimerContainer != null)
            {
                TimerContainer.Visibility = Visibility.Visible;
            }

            ConfigureDLTVisibility();
            UpdateTargetEarDisplay();

            UpdateTimerText(totalGameSeconds);
            gameTimer.Start();
            StartDLT();

            System.Diagnostics.Debug.WriteLine("[TIMER] Timer started");
        }

        private void ResetGameplayCountersForStage()
        {
            totalGameTimeFloat = 0.0;
            totalTimeOnTarget = 0.0;
            speedTimerTGT = 0.0;
            timeOnTargetPercentageInteger = 0;

            azimuthTargetingCounter = 0.0;
            mainTargetingCounter = 0.0;
            azimuthTargetingCounterToBeSent = 0;
            mainTargetingCounterToBeSent = 0;
            targetBiasDifferenceToBeSent = 0;

            hasEmergencyRun = false;
        }

        private void ResetEmergencyGuardForStage()
        {
            hasEmergencyRun = false;
        }

        private void ResetGameplayPositionsForInterStage()
        {
            isMainTargetLocked = false;
            isAzimuthTargetLocked = false;

            ResetTargetSystem();
            ApplyUnifiedTargetPositionsToCanvas();
            ResetMainPointerToCenter();
            ResetAzimuthPointerToCenter();
            ChangeTargetsToRed();
            UpdateFlightDirectors();
        }

        private void ApplyUnifiedTargetPositionsToCanvas()
        {
            if (MainTarget?.Visibility == Visibility.Visible && unifiedMainTargetSystem != null)
            {
                var pos = unifiedMainTargetSystem.GetPosition();
                Canvas.SetLeft(MainTarget, pos.X);
                Canvas.SetTop(MainTarget, pos.Y);
                mainTargetVelocity = unifiedMainTargetSystem.GetVelocity();
            }

            if (AzimuthTarget?.Visibility == Visibility.Visible && unifiedAzimuthTargetSystem != null)
            {
                var pos = unifiedAzimuthTargetSystem.GetPosition();
                // The left position is always the fixed column. Only the vertical position comes
                // from the movement system.
                Canvas.SetLeft(AzimuthTarget, AZIMUTH_TARGET_FIXED_LEFT);
                Canvas.SetTop(AzimuthTarget, pos.Y);
                lastValidAzimuthTop = pos.Y;
                azimuthTargetVelocity = unifiedAzimuthTargetSystem.GetVelocity();
            }
        }

        private void ResetAzimuthPointerToCenter()
        {
            if (AzimuthPointerBorder == null || AzimuthPointerBorder.Visibility != Visibility.Visible)
            {
                return;
            }

            var zeroLabelTop = 333.5 + 150.0;
            var pointerTop = zeroLabelTop - AZIMUTH_POINTER_HEIGHT / 2;
            Canvas.SetTop(AzimuthPointerBorder, pointerTop);
        }

        /// <summary>
        /// Stop game timer
        /// </summary>
        private void StopGame()
        {
            isGameActive = false;
            if (gameTimer != null)
            {
                gameTimer.Stop();
            }
            if (TimerContainer != null)
            {
                TimerContainer.Visibility = Visibility.Collapsed;
            }
            if (ScorePercentContainer != null)
            {
                ScorePercentContainer.Visibility = Visibility.Collapsed;
            }
            if (GameTargetEarContainer != null)
            {
                GameTargetEarContainer.Visibility = Visibility.Collapsed;
            }

            // Clear target movement systems before showing results
            unifiedMainTargetSystem = null;
            unifiedAzimuthTargetSystem = null;
            reversalCoordinator = null;

            // Stop DLT and give final score
            StopDLT();

            // Show final results
            HandleTestComplete();
            wasDLTActuallyFunctional = false;
        }

        /// <summary>
        /// Game timer tick handler - called every 100ms
        /// </summary>
        private void OnGameTimerTick(object sender, object e)
        {
            if (!isGameActive)
                return;

            // Calculate total elapsed seconds
            TimeSpan elapsed = DateTime.Now - startTime;
            // Remaining time comes from wall-clock time since startTime, not from counting ticks.
            // A pause must shift startTime forward, or the paused seconds would be charged to the
            // run.
            int remainingSeconds = totalGameSeconds - (int)elapsed.TotalSeconds;

            if (remainingSeconds < 0)
                remainingSeconds = 0;

            UpdateTimerText(remainingSeconds);

            if (remainingSeconds == 0)
            {
                HandleGameTimerExpiry();
            }
        }

        /// <summary>
        /// Update timer text display
        /// </summary>
        private void UpdateTimerText(int remainingSeconds)
        {
            if (TimerText == null)
                return;

            // Calculate minutes and seconds from total remaining seconds
            int minutes = remainingSeconds / 60;
            int seconds = remainingSeconds % 60;

            // Format as MM:SS with leading zeros
            TimerText.Text = $"{minutes:00}:{seconds:00}";

            // Color changes based on remaining time
            if (remainingSeconds <= 30)
            {
                TimerText.Foreground = HudRedBrush; // Red for last 30 seconds
            }
            else if (remainingSeconds <= 60)
            {
                TimerText.Foreground = HudTimerOrangeBrush; // Orange for last 60 seconds
            }
            else
            {
                TimerText.Foreground = HudGreenBrush; // Green (default)
            }
        }

        /// <summary>
        /// HandleGameTimerExpiry
        /// </summary>
        private void HandleGameTimerExpiry()
        {
            // When the timer runs out and emergencies are enabled but none has run in this stage,
            // tracking is frozen and an emergency starts instead of the run ending. The run ends
            // later, from the emergency result display.
            if (EffectiveEmergencyProceduresEnabled && !isEmergencyActive && !hasEmergencyRun)
            {
                System.Diagnostics.Debug.WriteLine("[TIMER] Test complete - emergency enabled");

                // Pause the game timer
                isGameActive = false;
                if (gameTimer != null)
                {
                    gameTimer.Stop();
                }

                // Run the emergency procedure before ending the game
                TriggerEmergency();
            }
            else if (!EffectiveEmergencyProceduresEnabled || !isEmergencyActive)
            {
                // Normal game end: StopGame()
                System.Diagnostics.Debug.WriteLine("[TIMER] Test complete - game end");
                StopGame();
            }
        }

        private void ConfigureDLTVisibility()
        {
            var dltEnabled = EffectiveDLTEnabled;
            var controllerManager = controllerIntegration?.GetControllerManager();
            bool hasControllers = controllerManager?.Controllers?.Count > 0;
            bool hasDLTMappings = controllerIntegration?.HasDLTMappings ?? false;

            // Only show DLT container if there are controllers AND DLT mappings are set
            bool showDLTContainer = dltEnabled && hasControllers && hasDLTMappings;

            // The score and the target-ear readouts appear only when DLT is enabled, a controller
            // is present and DLT buttons are mapped. Each readout also needs its own display
            // option.
            if (ScorePercentContainer != null)
            {
                ScorePercentContainer.Visibility = showDLTContainer && EffectiveDisplayScoreDuringTest
                    ? Visibility.Visible
                    : Visibility.Collapsed;

                // Set default score to 100% if showing the container
                if (showDLTContainer && EffectiveDisplayScoreDuringTest)
                {
                    SetDLTScorePercent(100);
                }

                System.Diagnostics.Debug.WriteLine($"[DLT_VISIBILITY] Container visible: {ScorePercentContainer.Visibility == Visibility.Visible} (Controllers: {hasControllers}, DLT Mappings: {hasDLTMappings})");
            }

            if (GameTargetEarContainer != null)
            {
                GameTargetEarContainer.Visibility = showDLTContainer && EffectiveDisplayDesiredTGTEar
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Update the Target Ear display label
        /// </summary>
        private void UpdateTargetEarDisplay()
        {
            if (GameTargetEarText == null)
                return;

            var earToDisplay = (injectedTargetEar ??= ResolveEarFromSettings());

            string earLabel = earToDisplay switch
            {
                RCPreferredTargetEar.Left => "Left",
                RCPreferredTargetEar.Right => "Right",
                _ => "Random"
            };

            GameTargetEarText.Text = $"Target Ear: {earLabel}";
        }

        private RCPreferredTargetEar ResolveEarFromSettings()
        {
            // When the setting is Random, each call draws Left or Right again.
            return settings.PreferredTargetEar == RCPreferredTargetEar.Random
                ? (new Random().Next(2) == 0 ? RCPreferredTargetEar.Left : RCPreferredTargetEar.Right)
                : settings.PreferredTargetEar;
        }

        /// <summary>
        /// Set the DLT score percentage to be displayed
        /// </summary>
        public void SetDLTScorePercent(int percent)
        {
            // The score is clamped to 0..100 before display. The colour is green at 80 and above,
            // orange at 70 to 79, and red below 70.
            currentDLTScorePercent = Math.Max(0, Math.Min(100, percent));

            if (ScorePercentText != null)
            {
                ScorePercentText.Text = $"{currentDLTScorePercent}%";

                // Color changes based on score
                if (currentDLTScorePercent >= 80)
                {
                    ScorePercentText.Foreground = new SolidColorBrush(Colors.LimeGreen);
                }
                else if (currentDLTScorePercent >= 70)
                {
                    ScorePercentText.Foreground = new SolidColorBrush(Colors.Orange);
                }
                else
                {
                    ScorePercentText.Foreground = new SolidColorBrush(Colors.Red);
                }
            }
        }

        /// <summary>
        /// Start DLT - assigns target ear and begins random sound generation
        /// </summary>
        private async void StartDLT()
        {            
            if (dltIntegration == null || !EffectiveDLTEnabled)
            {
                wasDLTActuallyFunctional = false;
                return;
            }

            // Check if controllers are connected and have DLT mappings
            var controllerManager = controllerIntegration?.GetControllerManager();
            bool hasControllers = controllerManager?.Controllers?.Count > 0;
            bool hasDLTMappings = controllerIntegration?.HasDLTMappings ?? false;

            // With no controller or no DLT mapping the listening task cannot be answered, so DLT
            // is recorded as not functional and no DLT score is reported.
            if (!hasControllers || !hasDLTMappings)
            {
                wasDLTActuallyFunctional = false;
                return;
            }
            
            try
            {
                bool isFullDLTMode = sessionOptions?.EnableFullModeEarSwitching ?? false;
                // Full-mode ear switching always starts with Random, and the DLT integration
                // decides the ear from there.
                RCPreferredTargetEar earToAssign = isFullDLTMode
                    ? RCPreferredTargetEar.Random
                    : (injectedTargetEar ?? ResolveEarFromSettings());

                actualDLTTargetEar = earToAssign;
                var soundInterval = sessionOptions?.SoundIntervalSeconds ?? settings.SoundIntervalSeconds;
                await dltIntegration.StartDLT(earToAssign, isFullDLTMode, soundInterval);
                wasDLTActuallyFunctional = true;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[DLT_LOOP] Error starting DLT: {ex.Message}");
                wasDLTActuallyFunctional = false;
            }
        }

        /// <summary>
        /// Stop DLT and return final score percentage
        /// </summary>
        private void StopDLT()
        {
            if (dltIntegration == null)
                return;
                
            try
            {
                dltIntegration.StopDLT();
                int finalScore = dltIntegration.GetScorePercentage();
                System.Diagnostics.Debug.WriteLine($"DLT: Stopped with final score: {finalScore}%");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"DLT: Error stopping: {ex.Message}");
            }
        }

        /// <summary>
        /// Pause DLT sound generation
        /// </summary>
        private void PauseDLT()
        {
            if (dltIntegration == null)
                return;
            try
            {
                dltIntegration.PauseDLT();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[DLT] Error pausing: {ex.Message}");
            }
        }

        /// <summary>
        /// Resume DLT sound generation
        /// </summary>
        private async void ResumeDLT()
        {
            if (dltIntegration == null)
                return;
            try
            {
                await dltIntegration.ResumeDLT();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[DLT] Error resuming: {ex.Message}");
            }
        }

        #region Control Area Pointer Management

        /// <summary>
        /// Set main control pointer position with bounds checking
        /// </summary>
        public void SetMainPointerPosition(double x, double y)
        {
            // Only move pointer if it's supposed to be visible
            if (!isMainPointerVisible)
            {
                System.Diagnostics.Debug.WriteLine($"[POINTER_POSITION] Attempted to move main pointer while hidden - BLOCKED");
                return;
            }

            // Enhanced bounds checking to prevent canvas overflow
            if (double.IsNaN(x) || double.IsInfinity(x))
            {
                // NaN or infinite input falls back to the area centre before clamping, so the
                // pointer never gets an invalid position.
                x = MainControlArea.Width / 2;
                System.Diagnostics.Debug.WriteLine($"[POINTER_POSITION] Invalid x coordinate, reset to center: {x}");
            }
            
            if (double.IsNaN(y) || double.IsInfinity(y))
            {
                y = MainControlArea.Height / 2;
                System.Diagnostics.Debug.WriteLine($"[POINTER_POSITION] Invalid y coordinate, reset to center: {y}");
            }

            // Clamp to actual container bounds
            double maxX = MainControlArea.Width - MainControlPointer.Width;
            double maxY = MainControlArea.Height - MainControlPointer.Height;
            
            // The pointer is clamped so the whole 60 px image stays inside the 1200x800 area, from
            // 0 to 1140 on x and 0 to 740 on y.
            double clampedX = Math.Max(0, Math.Min(maxX, x));
            double clampedY = Math.Max(0, Math.Min(maxY, y));
            
            Canvas.SetLeft(MainControlPointer, clampedX);
            Canvas.SetTop(MainControlPointer, clampedY);
        }

        /// <summary>
        /// Get main control pointer position
        /// </summary>
        public Point? GetMainPointerPosition()
        {
            // If the pointer is hidden for this mode, treat it as unavailable
            if (!isMainPointerVisible)
            {
                return null;
            }

            var x = Canvas.GetLeft(MainControlPointer);
            var y = Canvas.GetTop(MainControlPointer);

            // An unset canvas position reads as NaN and is reported as the area centre.
            if (double.IsNaN(x)) x = MainControlArea.Width / 2;
            if (double.IsNaN(y)) y = MainControlArea.Height / 2;
            
            return new Point(x, y);
        }

        /// <summary>
        /// Reset main pointer to center
        /// </summary>
        public void ResetMainPointerToCenter()
        {
            if (!isMainPointerVisible)
            {
                System.Diagnostics.Debug.WriteLine($"[POINTER_POSITION] Attempted to center main pointer while hidden - BLOCKED");
                return;
            }
            double centerX = MainControlArea.Width / 2 - MainControlPointer.Width / 2;
            double centerY = MainControlArea.Height / 2 - MainControlPointer.Height / 2;
            
            Canvas.SetLeft(MainControlPointer, centerX);
            Canvas.SetTop(MainControlPointer, centerY);
        }

        /// <summary>
        /// Update training mode and refresh visibility
        /// </summary>
        public void UpdateTrainingMode(RCTrainingMode newTrainingMode)
        {
            selectedTrainingMode = newTrainingMode;
            
            // Refresh control area visibility
            ConfigureAzimuthVisibility();
            ConfigureMainPointerVisibility(); // This will update the cache automatically
            
            // Refresh target visibility
            UpdateTargetVisibility();
            
            // Refresh flight directors
            UpdateFlightDirectorVisibility();
            
            // Ensure centered pointers for new mode
            if (isMainPointerVisible)
            {
                ResetMainPointerToCenter();
            }
            
            System.Diagnostics.Debug.WriteLine($"[VISIBILITY] Training mode updated to {newTrainingMode} - Main pointer: {isMainPointerVisible}, Azimuth visible: {selectedTrainingMode != RCTrainingMode.Joystick}");
        }

        #endregion

        #region Target System

        /// <summary>
        /// Setup target system - position main target on screen
        /// </summary>
        private void SetupTargets()
        {
            // Position main target (round) within main control area coordinate system
            Canvas.SetLeft(MainTarget, MainControlArea.Width / 2 - MainTarget.Width / 2);
            Canvas.SetTop(MainTarget, MainControlArea.Height / 2 - MainTarget.Height / 2);
            
            // Position azimuth target at left edge of screen with margin, centered vertically
            Canvas.SetLeft(AzimuthTarget, AZIMUTH_TARGET_FIXED_LEFT);
            Canvas.SetTop(AzimuthTarget, 500 - AzimuthTarget.Height / 2);

            // Initialize lastValidAzimuthTop from actual position
            lastValidAzimuthTop = Canvas.GetTop(AzimuthTarget);
        }

        /// <summary>
        /// Configure target visibility based on training mode
        /// </summary>
        private void ConfigureTargetVisibility()
        {
            switch (selectedTrainingMode)
            {
                case RCTrainingMode.Throttle:
                    // Throttle Practice: Azimuth target only
                    MainTarget.Visibility = Visibility.Collapsed;
                    AzimuthTarget.Visibility = Visibility.Visible;
                    break;

                case RCTrainingMode.Joystick:
                    // Joystick Practice: Main target only
                    MainTarget.Visibility = Visibility.Visible;
                    AzimuthTarget.Visibility = Visibility.Collapsed;
                    break;

                case RCTrainingMode.Combo:
                    // Combo Practice: Both targets
                    MainTarget.Visibility = Visibility.Visible;
                    AzimuthTarget.Visibility = Visibility.Visible;
                    break;
            }
        }

        /// <summary>
        /// Update target visibility
        /// </summary>
        private void UpdateTargetVisibility()
        {
            ConfigureTargetVisibility();
        }

        #endregion

        #region Flight Director

        /// <summary>
        /// Setup flight director based on controller connection
        /// </summary>
        private void SetupFlightDirector()
        {
            // When the flight director is disabled the arrows keep their XAML default, Collapsed.
            if (!EffectiveFlightDirectorEnabled)
            {
                return;
            }

            if (controllerIntegration?.IsControllerConnected == true)
            {
                switch (selectedTrainingMode)
                {
                    case RCTrainingMode.Throttle:
                        // Throttle: Azimuth needs arrow, joystick doesnt
                        AzimuthFlightDirectorArrow.Visibility = Visibility.Visible;
                        MainFlightDirectorArrow.Visibility = Visibility.Collapsed;
                        break;

                    // Arrows appear only with a connected controller and the flight director
                    // enabled. Which arrows appear follows the training mode.
                    case RCTrainingMode.Joystick:
                        // Joystick: Main needs arrow, throttle doesnt
                        MainFlightDirectorArrow.Visibility = Visibility.Visible;
                        AzimuthFlightDirectorArrow.Visibility = Visibility.Collapsed;
                        break;

                    case RCTrainingMode.Combo:
                        // Combo: Both need arrows
                        AzimuthFlightDirectorArrow.Visibility = Visibility.Visible;
                        MainFlightDirectorArrow.Visibility = Visibility.Visible;
                        break;
                }
            }
            else
            {
                // No controller connected: hide both arrows
                AzimuthFlightDirectorArrow.Visibility = Visibility.Collapsed;
                MainFlightDirectorArrow.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Update flight directors (called during gameplay)
        /// </summary>
        private void UpdateFlightDirectors()
        {
            if (!EffectiveFlightDirectorEnabled || controllerIntegration?.IsControllerConnected != true)
                return;

            if (AzimuthFlightDirectorArrow.Visibility == Visibility.Visible)
            {
                UpdateAzimuthFlightDirector();
            }

            if (MainFlightDirectorArrow.Visibility == Visibility.Visible)
            {
                UpdateMainFlightDirector();
            }
        }

        /// <summary>
        /// Update azimuth flight director arrow along the left border
        /// </summary>
        private void UpdateAzimuthFlightDirector()
        {
            if (AzimuthTarget.Visibility != Visibility.Visible || AzimuthPointerBorder.Visibility != Visibility.Visible)
            {
                AzimuthFlightDirectorArrow.Data = null;
                return;
            }

            double targetCenterY = Canvas.GetTop(AzimuthTarget) + AzimuthTarget.Height / 2;
            double pointerCenterY = Canvas.GetTop(AzimuthPointerBorder) + AzimuthPointerBorder.Height / 2;
            double pointerCenterX = Canvas.GetLeft(AzimuthPointerBorder) + AzimuthPointerBorder.Width / 2;
            
            // Vertical top Point: target - pointer | Vertical bottom Point: pointer - target
            double verticalDiff = targetCenterY - pointerCenterY;
            // For the azimuth arrow the difference is negated by default and left as measured when
            // inversion applies. This is the opposite of the main arrow, which negates only when
            // inverted.
            if (!ShouldInvertFlightDirectorLogic())
            {
                verticalDiff = -verticalDiff;
            }

            double threshold = settings.MovementTuning.FlightDirectorThreshold;
            if (Math.Abs(verticalDiff) < threshold)
            {
                AzimuthFlightDirectorArrow.Data = null;
                return;
            }

            // The arrow is capped at 250 px. When it points down it is shortened by a third of the
            // 30 px target height, which is 10 px.
            double arrowLength = Math.Min(Math.Abs(verticalDiff), MAX_ARROW_LENGTH);
            double direction = verticalDiff > 0 ? 1 : -1;

            // When pointing down, shorten the arrow by a third of the target height
            if (direction == 1)
            {
                arrowLength -= AzimuthTarget.Height / 3;
            }

            double pointerTop = Canvas.GetTop(AzimuthPointerBorder);
            double pointerBottom = pointerTop + AzimuthPointerBorder.Height;
            double gap = 3;
            double startY;

            if (direction > 0)
            {
                // Arrow starts below the pointer
                startY = pointerBottom + gap;
            }
            else
            {
                // Arrow starts above the pointer
                startY = pointerTop - gap;
            }

            PathGeometry pathGeometry = new PathGeometry();

            PathFigure mainLine = new PathFigure { StartPoint = new Point(pointerCenterX, startY) };
            double endY = startY + arrowLength * direction;
            mainLine.Segments.Add(new LineSegment { Point = new Point(pointerCenterX, endY) });

            double arrowLength1 = 10;

            double arrowEndX1 = pointerCenterX + arrowLength1;
            double arrowEndY1 = endY - arrowLength1 * direction;

            PathFigure arrowHead1 = new PathFigure { StartPoint = new Point(pointerCenterX, endY) };
            arrowHead1.Segments.Add(new LineSegment { Point = new Point(arrowEndX1, arrowEndY1) });

            pathGeometry.Figures.Add(mainLine);
            pathGeometry.Figures.Add(arrowHead1);

            // A tick mark is drawn every 40 px along the arrow. For example, a 250 px arrow gets 6
            // ticks.
            int numLines = (int)(arrowLength / 40);
            for (int i = 1; i <= numLines; i++)
            {
                double y = startY + i * 40 * direction;

                PathFigure smallLine = new PathFigure { StartPoint = new Point(pointerCenterX, y) };
                smallLine.Segments.Add(new LineSegment { Point = new Point(pointerCenterX + 5, y - (5 * direction)) });
                pathGeometry.Figures.Add(smallLine);
            }

            AzimuthFlightDirectorArrow.Data = pathGeometry;
        }

        /// <summary>
        /// Update main flight director arrow directly from target to pointer
        /// </summary>
        private void UpdateMainFlightDirector()
        {
            // Don't show arrow if target or pointer is not visible
            if (MainTarget.Visibility != Visibility.Visible || MainControlPointer.Visibility != Visibility.Visible)
            {
                MainFlightDirectorArrow.Data = null;
                return;
            }

            // Get actual centers of both target and pointer
            double targetCenterX = Canvas.GetLeft(MainTarget) + MainTarget.Width / 2;
            double targetCenterY = Canvas.GetTop(MainTarget) + MainTarget.Height / 2;
            double pointerCenterX = Canvas.GetLeft(MainControlPointer) + MainControlPointer.Width / 2;
            double pointerCenterY = Canvas.GetTop(MainControlPointer) + MainControlPointer.Height / 2;

            double deltaX = targetCenterX - pointerCenterX;
            double deltaY = targetCenterY - pointerCenterY;
            if (ShouldInvertFlightDirectorLogic())
            {
                deltaY = -deltaY;
            }

            double threshold = settings.MovementTuning.FlightDirectorThreshold;
            // The arrow is hidden only when both axes are inside the threshold. A large error on
            // either axis still draws it.
            if (Math.Abs(deltaX) < threshold && Math.Abs(deltaY) < threshold)
            {
                MainFlightDirectorArrow.Data = null;
                return;
            }

            double arrowLength = Math.Min(Math.Sqrt(deltaX * deltaX + deltaY * deltaY), MAX_ARROW_LENGTH);
            double angle = Math.Atan2(deltaY, deltaX);
            double arrowEndX = pointerCenterX + arrowLength * Math.Cos(angle);
            double arrowEndY = pointerCenterY + arrowLength * Math.Sin(angle);

            PathGeometry pathGeometry = new PathGeometry();

            PathFigure mainLine = new PathFigure { StartPoint = new Point(pointerCenterX, pointerCenterY) };
            mainLine.Segments.Add(new LineSegment { Point = new Point(arrowEndX, arrowEndY) });

            double arrowLength1 = 10;
            // The single head stroke is drawn 135° back from the arrow's direction, on one side
            // only.
            double angle1 = angle - Math.PI * 3 / 4;
            double arrowEndX1 = arrowEndX + arrowLength1 * Math.Cos(angle1);
            double arrowEndY1 = arrowEndY + arrowLength1 * Math.Sin(angle1);

            PathFigure arrowHead1 = new PathFigure { StartPoint = new Point(arrowEndX, arrowEndY) };
            arrowHead1.Segments.Add(new LineSegment { Point = new Point(arrowEndX1, arrowEndY1) });

            pathGeometry.Figures.Add(mainLine);
            pathGeometry.Figures.Add(arrowHead1);

            int numLines = (int)(arrowLength / 40);
            for (int i = 1; i <= numLines; i++)
            {
                double distance = i * 40;
                // A tick is skipped when it would land on or past the arrow tip.
                if (distance >= arrowLength) break;

                double x = pointerCenterX + distance * Math.Cos(angle);
                double y = pointerCenterY + distance * Math.Sin(angle);

                double smallLineAngle = angle - Math.PI * 3 / 4;
                double smallEndX = x + 5 * Math.Cos(smallLineAngle);
                double smallEndY = y + 5 * Math.Sin(smallLineAngle);

                PathFigure smallLine = new PathFigure { StartPoint = new Point(x, y) };
                smallLine.Segments.Add(new LineSegment { Point = new Point(smallEndX, smallEndY) });
                pathGeometry.Figures.Add(smallLine);
            }

            MainFlightDirectorArrow.Data = pathGeometry;
        }

        /// <summary>
        /// Update flight director visibility when training mode changes
        /// </summary>
        private void UpdateFlightDirectorVisibility()
        {
            SetupFlightDirector();
        }

        /// <summary>
        /// Determines whether flight director logic should be inverted based on settings and controller configuration
        /// </summary>
        private bool ShouldInvertFlightDirectorLogic()
        {
            var inversionMode = settings.MovementTuning.FlightDirectorInversion;
            
            // Check explicit inversion settings first
            switch (inversionMode)
            {
                case FlightDirectorInversionMode.Normal:
                    return false;
                    
                case FlightDirectorInversionMode.Inverted:
                    return true;
                    
                case FlightDirectorInversionMode.Auto:
                default:
                    // Auto-detect based on controller mapping
                    // Prefer explicit per-axis inversion on the vertical pointer mapping
                    if (controllerIntegration?.IsControllerConnected == true)
                    {
                        try
                        {
                            var cm = QuadeLia.Controllers.Services.ControllerManager.Instance;
                            if (cm?.ActiveProfile?.ControllerSettings is not null)
                            {
                                foreach (var input in cm.ActiveProfile.ControllerSettings)
                                {
                                    // In Auto mode, any controller input whose vertical-pointer
                                    // axis is inverted makes the flight director invert.
                                    var axis = input.Axes.FirstOrDefault(a => a.MappedAction == QuadeLia.Controllers.Models.ControllerAction.VerticalPointer);
                                    if (axis?.IsInverted == true)
                                        return true;
                                }
                            }
                        }
                        catch { }
                    }
                    return false;
            }
        }

        #endregion

        #region Emergency System Management

        /// <summary>
        /// Setup emergency control area
        /// </summary>
        private void SetupEmergencyControlArea()
        {
            // Positioning is handled by the anchoring system through
            // ConfigureEmergencyAnchoring(), which shifts the emergency
            // elements relative to their base X position.
            InitializeEmergencyAnchorsIfNeeded();
        }

        private void ConfigureEmergencyVisibility()
        {
            var emergencyEnabled = EffectiveEmergencyProceduresEnabled;

            // Emergency areas are shown only when emergency procedures are enabled
            EmergencyControlArea.Visibility = emergencyEnabled ? Visibility.Visible : Visibility.Collapsed;
            GaugesControlArea.Visibility = emergencyEnabled ? Visibility.Visible : Visibility.Collapsed;

            // Initially hide all emergency labels
            FireEmergencyLabel.Visibility = Visibility.Collapsed;
            EngineEmergencyLabel.Visibility = Visibility.Collapsed;
            PropEmergencyLabel.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Display specific emergency label
        /// </summary>
        private void DisplayEmergency(EmergencyType emergency)
        {
            // Hide all labels first
            FireEmergencyLabel.Visibility = Visibility.Collapsed;
            EngineEmergencyLabel.Visibility = Visibility.Collapsed;
            PropEmergencyLabel.Visibility = Visibility.Collapsed;

            // Show the specific emergency
            switch (emergency)
            {
                case EmergencyType.Fire:
                    FireEmergencyLabel.Visibility = Visibility.Visible;
                break;
                case EmergencyType.Engine:
                    EngineEmergencyLabel.Visibility = Visibility.Visible;
                break;
                case EmergencyType.Propeller:
                    PropEmergencyLabel.Visibility = Visibility.Visible;
                break;
            }

            currentEmergency = emergency;
        }

        /// <summary>
        /// Initialize gauge needles to their starting positions (both pointing up)
        /// </summary>
        private void InitializeGaugeNeedles()
        {
            // Both gauges start at 12 o'clock (0 degrees, pointing up)
            ResetGaugeKnobsToNeutral();
        }
        /// <summary>
        /// Reset both fuel and power gauge knobs to neutral (pointing up, 0 degrees) and their variables to zero.
        /// </summary>
        private void ResetGaugeKnobsToNeutral()
        {
            fuelGaugeAngle = 0;
            powerGaugeAngle = 0;
            currentFuelGaugeAngleDegrees = 0.0;
            currentPowerGaugeAngleDegrees = 0.0;
            isClutchPressed = false;
            isEmergencyResponseComplete = false;
            UpdateGaugeNeedles();
            UpdateClutchResetIndicator(false);
            // The input handler's smoothing is resynced after the angles are zeroed, so the
            // needles do not drift back from their last positions.
            inputHandler?.SyncGaugeSmoothing();
        }
        /// <summary>
        /// Update both the Fuel and Power Transform rotations.
        /// </summary>
        private void UpdateGaugeNeedles()
        {
            // Convert radians to degrees (57.29577951308232 = 180 / PI)
            var fuelDegrees = fuelGaugeAngle * 57.29577951308232;
            var powerDegrees = powerGaugeAngle * 57.29577951308232;

            // Rotate the fuel and power needles
            if (FuelGaugeNeedleTransform != null)
            {
                FuelGaugeNeedleTransform.Angle = fuelDegrees;
            }
            if (PowerGaugeNeedleTransform != null)
            {
                PowerGaugeNeedleTransform.Angle = powerDegrees;
            }
        }
        /// <summary>
        /// Update the Clutch pad indicator for the current button (Green on key press).
        /// </summary>
        /// <param name="isPressed"></param>
        private void UpdateClutchResetIndicator(bool isPressed)
        {
            if (isPressed)
            {
                ClutchResetCircle.Fill = HudGreenBrush;
                ClutchResetText.Foreground = DarkBlueBrush;
            }
            else
            {
                ClutchResetCircle.Fill = new SolidColorBrush(Colors.Transparent); // Clutch pad is transparent, default
                ClutchResetText.Foreground = HudGreenBrush;
            }

            isClutchPressed = isPressed;
        }

        /// <summary>
        /// Set Fuel Gauge Angle
        /// </summary>
        public void SetFuelGaugeAngle(double angleRadians)
        {
            // The lever angle is clamped to ±π/2 radians, which is ±90° from straight up.
            fuelGaugeAngle = Math.Max(-Math.PI / 2, Math.Min(Math.PI / 2, angleRadians));
            UpdateGaugeNeedles();
        }
        /// <summary>
        /// Set Power Gauge Angle
        /// </summary>
        public void SetPowerGaugeAngle(double angleRadians)
        {
            powerGaugeAngle = Math.Max(-Math.PI / 2, Math.Min(Math.PI / 2, angleRadians));
            UpdateGaugeNeedles();
        }

        /// <summary>
        /// Toggle Clutch Reset button as pressed/not pressed
        /// </summary>
        public void SetClutchResetPressed(bool pressed)
        {
            UpdateClutchResetIndicator(pressed);
        }

        /// <summary>
        /// Get FuelGauge angle in radians
        /// </summary>
        public double GetFuelGaugeAngle()
        {
            return fuelGaugeAngle;
        }
        /// <summary>
        /// Get PowerGauge angle in radians (range: -π/2 to +π/2)
        /// </summary>
        public double GetPowerGaugeAngle()
        {
            return powerGaugeAngle;
        }

        /// <summary>
        /// Check whether the gauge positions match the expected response for the current emergency.
        /// </summary>
        private bool CheckEmergencyResponse()
        {
            if (!currentEmergency.HasValue)
                return false;

            switch (currentEmergency.Value)
            {
                case EmergencyType.Fire:
                    // Both levers pulled fully counter-clockwise
                    return fuelGaugeAngle <= -1.45 && powerGaugeAngle <= -1.45;

                case EmergencyType.Engine:
                    // Both levers pushed fully clockwise
                    return fuelGaugeAngle >= 1.45 && powerGaugeAngle >= 1.45;

                case EmergencyType.Propeller:
                    // Fuel lever near center, power lever fully clockwise
                    return fuelGaugeAngle >= -0.4 && fuelGaugeAngle <= 0.4 && powerGaugeAngle >= 1.45;

                default:
                    return false;
            }
        }
        /// <summary>
        /// Public method for external testing
        /// </summary>
        public void TestEmergencyUI()
        {
            System.Diagnostics.Debug.WriteLine("[TEST] Testing emergency UI with manual input");

            SetFuelGaugeAngle(-Math.PI / 4);
            SetPowerGaugeAngle(Math.PI / 4);
            SetClutchResetPressed(true);

            System.Threading.Tasks.Task.Run(async () =>
            {
                await System.Threading.Tasks.Task.Delay(2000);
                SetFuelGaugeAngle(0);
                SetPowerGaugeAngle(0);
                SetClutchResetPressed(false);
            });
        }

        /// <summary>
        /// Public method for testing pointer boundaries
        /// </summary>
        public void TestPointerBoundaries()
        {
            System.Diagnostics.Debug.WriteLine("=== POINTER BOUNDARY TEST ===");
            
            inputHandler?.DebugBoundaryInfo();

            if (isMainPointerVisible)
            {
                // Force pointer to center
                ResetMainPointerToCenter();
                
                // Test corners after delay
                System.Threading.Tasks.Task.Run(async () =>
                {
                    await System.Threading.Tasks.Task.Delay(500);
                    
                    var cornerPositions = new[]
                    {
                        (x: 10.0, y: 10.0, name: "Top-Left"),
                        (x: 1500.0, y: 10.0, name: "Top-Right"),
                        (x: 10.0, y: 950.0, name: "Bottom-Left"),
                        (x: 1500.0, y: 950.0, name: "Bottom-Right"),
                        (x: 800.0, y: 500.0, name: "Center")
                    };

                    foreach (var corner in cornerPositions)
                    {
                        SetMainPointerPosition(corner.x, corner.y);
                        var pos = GetMainPointerPosition();
                        System.Diagnostics.Debug.WriteLine($"[BOUNDARY_TEST] {corner.name}: Input({corner.x}, {corner.y}) -> Actual({pos?.X:F1}, {pos?.Y:F1})");
                        await System.Threading.Tasks.Task.Delay(300);
                    }
                });
            } else {
                System.Diagnostics.Debug.WriteLine("[BOUNDARY_TEST] Main pointer not visible - testing skipped");
            }
        }

        /// <summary>
        /// Keyboard-driven gauge needle step updates
        /// </summary>
        public void UpdateFuelGaugeKeyboard(bool isIncrease)
        {
            double currentDegrees = fuelGaugeAngle * 180.0 / Math.PI; // Store value into double type variable
            currentDegrees += isIncrease ? GAUGE_BUTTON_INCREMENT : -GAUGE_BUTTON_INCREMENT;
            // Each key press moves the lever 2.86° and stops at ±90°. From neutral, 30 presses
            // (85.8°) are needed to pass the 83.1° full-over threshold.
            currentDegrees = Math.Max(-90, Math.Min(90, currentDegrees));
            fuelGaugeAngle = currentDegrees * Math.PI / 180.0; // Convert back to radians
            currentFuelGaugeAngleDegrees = currentDegrees;
            UpdateGaugeNeedles();
            // Keeps the input handler's smoothing state in step with the new angle, so smoothing
            // does not pull the needle back toward its old position.
            inputHandler?.SyncGaugeSmoothing();
        }

        public void UpdatePowerGaugeKeyboard(bool isIncrease)
        {
            double currentDegrees = powerGaugeAngle * 180.0 / Math.PI; // Store value into double type variable
            currentDegrees += isIncrease ? GAUGE_BUTTON_INCREMENT : -GAUGE_BUTTON_INCREMENT;
            currentDegrees = Math.Max(-90, Math.Min(90, currentDegrees));
            powerGaugeAngle = currentDegrees * Math.PI / 180.0; // Convert back to radians
            currentPowerGaugeAngleDegrees = currentDegrees;
            UpdateGaugeNeedles();
            inputHandler?.SyncGaugeSmoothing();
        }

        #endregion

        #region Emergency System

        /// <summary>
        /// Handle the clutch reset press: evaluate the emergency response and show the result
        /// </summary>
        public void TriggerClutchReset()
        {
            if (!isEmergencyActive || isEmergencyResponseComplete)
                return;

            // Show button pressed visual feedback
            ClutchResetCircle.Fill = HudGreenBrush;
            ClutchResetText.Foreground = DarkBlueBrush;

            // Check if response was correct
            isEmergencyResponseCorrect = CheckEmergencyResponse();
            // Marking the response complete first makes repeated clutch presses return early at
            // the guard above, so only the first press is scored.
            isEmergencyResponseComplete = true;

            // Calculate reaction time
            emergencyReactionTimeSeconds = (DateTime.Now - emergencyStartTime).TotalSeconds;

            // Stop timer
            if (emergencyTimer != null)
            {
                emergencyTimer.Stop();
                emergencyTimer = null;
            }

            // Keep button pressed visual briefly before removing
            if (clutchResetFeedbackTimer != null)
            {
                clutchResetFeedbackTimer.Stop();
                clutchResetFeedbackTimer.Tick -= ClutchResetFeedbackTimer_Tick;
                clutchResetFeedbackTimer = null;
            }
            // The pressed look lasts 200 ms. Any earlier feedback timer is stopped first, so only
            // one can clear the indicator.
            clutchResetFeedbackTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(200)
            };
            clutchResetFeedbackTimer.Tick += ClutchResetFeedbackTimer_Tick;
            clutchResetFeedbackTimer.Start();

            // Show results
            ShowEmergencyResponseResult(isEmergencyResponseCorrect, emergencyReactionTimeSeconds);

            // Play sound effect
            if (isEmergencyResponseCorrect)
            {
                soundManager.PlayBeep();
            }
            else
            {
                soundManager.PlayUserAircraftHit();
                soundManager.PlayAircraftExplosion(0.5);
            }

            // Mark emergency as complete
            isEmergencyActive = false;

            // Remove timer display
            RemoveEmergencyTimerDisplay();
        }

        /// <summary>
        /// Public property to check if emergency is currently active
        /// </summary>
        public bool IsEmergencyActive => isEmergencyActive && !isEmergencyResponseComplete;

        /// <summary>
        /// Handle clutch reset feedback timer tick - removes pressed visual
        /// </summary>
        private void ClutchResetFeedbackTimer_Tick(object sender, object e)
        {
            ClutchResetCircle.Fill = new SolidColorBrush(Colors.Transparent);
            ClutchResetText.Foreground = HudGreenBrush;

            // Clean up timer after single use
            if (clutchResetFeedbackTimer != null)
            {
                clutchResetFeedbackTimer.Stop();
                clutchResetFeedbackTimer.Tick -= ClutchResetFeedbackTimer_Tick;
                clutchResetFeedbackTimer = null;
            }
        }

        /// <summary>
        /// Start emergency timer
        /// </summary>
        private void StartEmergencyTimer()
        {
            emergencySeconds = 10;
            isEmergencyActive = true;
            emergencyStartTime = DateTime.Now;
            emergencyTimer = new DispatcherTimer();
            emergencyTimer.Interval = TimeSpan.FromSeconds(1);
            emergencyTimer.Tick += OnEmergencyTimerTick;
            emergencyTimer.Start();

            // Show emergency timer display
            ShowEmergencyTimerDisplay();
        }

        /// <summary>
        /// Emergency timer tick handler
        /// </summary>
        private void OnEmergencyTimerTick(object sender, object e)
        {
            // The counter shows 10 down to 0 over ten ticks. The timeout is declared on the tick
            // after 0 is reached, about 11 s after the start.
            if (emergencySeconds <= 0)
            {
                // Time expired - response timed out
                emergencyTimer.Stop();
                // Set before CompleteEmergencyResponse so the result record, written 3 s later, is
                // marked as timed out.
                pendingEmergencyTimedOut = true;
                CompleteEmergencyResponse(false);
                return;
            }

            emergencySeconds--;

            // Update emergency timer display
            string timeText = $"00:{emergencySeconds:D2}";
            UpdateEmergencyTimerDisplay(timeText);
        }

        /// <summary>
        /// Show emergency timer display
        /// </summary>
        private void ShowEmergencyTimerDisplay()
        {
            // Remove existing timer display if any
            RemoveEmergencyTimerDisplay();

            // Create visual container for emergency timer
            emergencyTimerContainer = new Border
            {
                Background = new SolidColorBrush(Colors.Transparent),
                BorderBrush = HudRedBrush,
                BorderThickness = new Thickness(3.5),
                CornerRadius = new CornerRadius(2),
                Padding = new Thickness(13, 15, 13, 15),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            // Create emergency timer text
            emergencyTimerText = new TextBlock
            {
                Text = "00:10",
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = BASE_BUTTON_SIZE,
                FontWeight = FontWeights.Bold,
                Foreground = HudRedBrush,
                TextAlignment = TextAlignment.Center,
                Name = "EmergencyTimerText"
            };

            emergencyTimerContainer.Child = emergencyTimerText;

            // Position the timer overlay at the center of the screen, above everything
            Canvas.SetZIndex(emergencyTimerContainer, 1000); // High z-index to appear above everything

            // Add to Grid (independent of Canvas coordinate system)
            var grid = (Grid)this.Content;
            grid.Children.Add(emergencyTimerContainer);
        }

        /// <summary>
        /// Update emergency timer display
        /// </summary>
        private void UpdateEmergencyTimerDisplay(string timeText)
        {
            if (emergencyTimerText != null)
            {
                emergencyTimerText.Text = timeText;
            }
        }

        /// <summary>
        /// Remove emergency timer display
        /// </summary>
        private void RemoveEmergencyTimerDisplay()
        {
            if (emergencyTimerContainer != null)
            {
                var grid = (Grid)this.Content;
                grid.Children.Remove(emergencyTimerContainer);
                emergencyTimerContainer = null;
                emergencyTimerText = null;
            }
        }

        private EmergencyType SelectEmergencyTypeForCurrentStage()
        {
            if (IsMultiStageEmergencyCombo)
            {
                // The index is clamped so a stage count above 3 reuses the last emergency
                // (Propeller) instead of indexing past the array.
                var stageIndex = Math.Clamp(emergencyComboStageIndex - 1, 0, FullExamEmergencyOrder.Length - 1);
                return FullExamEmergencyOrder[stageIndex];
            }

            return SelectRandomEmergencyType();
        }

        private EmergencyType SelectRandomEmergencyType()
        {
            var emergencyTypes = System.Enum.GetValues<EmergencyType>();
            lock (SharedRandom)
            {
                var sample = SharedRandom.Next();
                var tick = Environment.TickCount;
                // The random sample plus TickCount can overflow, and TickCount itself can be
                // negative. The remainder can then be negative, so it is shifted back into range.
                var index = (sample + tick) % emergencyTypes.Length;
                if (index < 0)
                {
                    index += emergencyTypes.Length;
                }

                return emergencyTypes[index];
            }
        }

        public void GenerateAndRunEmergency()
        {
            // Prevent running emergency multiple times per session
            if (hasEmergencyRun)
                return;

            // The flag is set before any work, so a second trigger in the same stage returns at
            // the guard above.
            hasEmergencyRun = true;
            
            // Reset gauge knob positions to initial state (both pointing straight up)
            ResetGaugeKnobsToNeutral();

            // Ensure all emergency labels start hidden
            FireEmergencyLabel.Visibility = Visibility.Collapsed;
            EngineEmergencyLabel.Visibility = Visibility.Collapsed;
            PropEmergencyLabel.Visibility = Visibility.Collapsed;

            // Select the emergency for the current stage
            currentEmergency = SelectEmergencyTypeForCurrentStage();
            isEmergencyActive = true;
            isEmergencyResponseComplete = false;
            emergencyStartTime = DateTime.Now;

            // Show emergency control area and gauges
            EmergencyControlArea.Visibility = Visibility.Visible;
            GaugesControlArea.Visibility = Visibility.Visible;

            // Display specific emergency
            switch (currentEmergency.Value)
            {
                case EmergencyType.Fire:
                    FireEmergencyLabel.Visibility = Visibility.Visible;
                    break;
                case EmergencyType.Engine:
                    EngineEmergencyLabel.Visibility = Visibility.Visible;
                    break;
                case EmergencyType.Propeller:
                    PropEmergencyLabel.Visibility = Visibility.Visible;
                    break;
            }

            // Hide tracking UI elements and pause DLT
            HideNonEmergencyUIAndShowTimer();

            // Start emergency timer (10 seconds to respond)
            StartEmergencyTimer();

            soundManager.PlayEnemyMissileIncoming();
        }

        /// <summary>
        /// Hide non-emergency UI and pause DLT
        /// </summary>
        private void HideNonEmergencyUIAndShowTimer()
        {
            // Hide main control pointer
            if (MainControlPointer != null)
                MainControlPointer.Visibility = Visibility.Collapsed;

            // Hide target circles
            if (MainTarget != null)
                MainTarget.Visibility = Visibility.Collapsed;

            if (AzimuthTarget != null)
                AzimuthTarget.Visibility = Visibility.Collapsed;

            // Hide azimuth pointer
            if (AzimuthPointerBorder != null)
                AzimuthPointerBorder.Visibility = Visibility.Collapsed;

            // Hide flight director arrows
            if (MainFlightDirectorArrow != null)
                MainFlightDirectorArrow.Visibility = Visibility.Collapsed;

            if (AzimuthFlightDirectorArrow != null)
                AzimuthFlightDirectorArrow.Visibility = Visibility.Collapsed;

            // DLT stays paused for the whole emergency. RestoreNormalGameUI resumes it.
            PauseDLT();
        }

        /// <summary>
        /// Complete emergency response
        /// </summary>
        private void CompleteEmergencyResponse(bool isCorrect)
        {
            // Stop emergency response timer
            isEmergencyActive = false;
            isEmergencyResponseCorrect = isCorrect;
            // A timeout leaves emergencySeconds at 0, so the reaction time is recorded as 10. A
            // response through HandleEmergencyInput records the whole seconds used so far.
            emergencyReactionTimeSeconds = 10 - emergencySeconds;

            // Stop timer completely
            if (emergencyTimer != null)
            {
                emergencyTimer.Stop();
                emergencyTimer.Tick -= OnEmergencyTimerTick;
                emergencyTimer = null;
            }

            // Remove timer display
            RemoveEmergencyTimerDisplay();

            // Play sound effect
            if (isCorrect)
            {
                soundManager.PlayBeep();
            }
            else
            {
                soundManager.PlayUserAircraftHit();
                soundManager.PlayAircraftExplosion(0.5);
            }

            // Show result display
            ShowEmergencyResponseResult(isCorrect, emergencyReactionTimeSeconds);
        }

        /// <summary>
        /// Show result display after emergency response
        /// </summary>
        private void ShowEmergencyResponseResult(bool isCorrect, double reactionTimeSeconds)
        {
            string responseText = isCorrect ? "Correct Emergency Response" : "Incorrect Emergency Response";
            SolidColorBrush brush = isCorrect ? HudGreenBrush : HudRedBrush;

            // Create visual container for emergency response result
            emergencyResponseContainer = new Border
            {
                Background = new SolidColorBrush(Colors.Transparent),
                BorderBrush = brush,
                BorderThickness = new Thickness(3.5),
                CornerRadius = new CornerRadius(2),
                Padding = new Thickness(13, 15, 13, 15),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            // Create emergency response text
            var responseTextBlock = new TextBlock
            {
                Text = responseText,
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 45,
                FontWeight = FontWeights.Bold,
                Foreground = brush,
                TextAlignment = TextAlignment.Center
            };

            emergencyResponseContainer.Child = responseTextBlock;

            // Position the response overlay at center of screen, above everything
            Canvas.SetZIndex(emergencyResponseContainer, 1000);

            // Add to Grid (independent of Canvas coordinate system)
            var grid = (Grid)this.Content;
            grid.Children.Add(emergencyResponseContainer);

            // Start async task to remove display and continue game after 3 seconds
            Task.Run(async () =>
            {
                await Task.Delay(3000);
                DispatcherQueue.TryEnqueue(() =>
                {
                    // Remove emergency response display first
                    RemoveEmergencyResponseDisplay();

                    // Store the emergency response result
                    wasEmergencyResponseCorrect = isCorrect;
                    // One record is appended per emergency. In a multi-stage combo this list holds
                    // one entry per stage, in stage order.
                    completedEmergencySessions.Add(new RCFullModeEmergencySessionResult
                    {
                        EmergencyPresented = currentEmergency?.ToString() ?? "None",
                        ReactionTimeSeconds = reactionTimeSeconds,
                        WasCorrect = isCorrect,
                        TimedOut = pendingEmergencyTimedOut
                    });
                    pendingEmergencyTimedOut = false;

                    // Multi-stage combo: count down to the next stage instead of completing the test
                    if (IsMultiStageEmergencyCombo && emergencyComboStageIndex < emergencyComboStageCount)
                    {
                        ResetGaugeKnobsToNeutral();
                        BeginInterStageCountdown();
                        return;
                    }

                    HandleTestComplete();
                });
            });
        }

        private void BeginInterStageCountdown()
        {
            interStageCountdownValue = InterStageCountdownStart;
            if (InterStageCountdownText != null)
            {
                InterStageCountdownText.Text = interStageCountdownValue.ToString();
            }

            if (InterStageCountdownCaption != null)
            {
                InterStageCountdownCaption.Visibility = Visibility.Collapsed;
            }

            if (InterStageCountdownOverlay != null)
            {
                InterStageCountdownOverlay.Visibility = Visibility.Visible;
            }

            soundManager.PlayBeep();
            interStageCountdownTimer.Start();
        }

        private void OnInterStageCountdownTick(object sender, object e)
        {
            interStageCountdownValue--;

            // The countdown shows 3 (beep on start), then 2 and 1 with a beep each. On the next
            // tick it hides the overlay and starts the stage, about 3 s in total.
            if (interStageCountdownValue > 0)
            {
                if (InterStageCountdownText != null)
                {
                    InterStageCountdownText.Text = interStageCountdownValue.ToString();
                }

                soundManager.PlayBeep();
                return;
            }

            interStageCountdownTimer.Stop();

            if (InterStageCountdownOverlay != null)
            {
                InterStageCountdownOverlay.Visibility = Visibility.Collapsed;
            }

            StartNextEmergencyComboStage();
        }

        private void StartNextEmergencyComboStage()
        {
            // The stage index is 1-based. Incrementing before the next emergency makes
            // SelectEmergencyTypeForCurrentStage pick the next entry in FullExamEmergencyOrder.
            emergencyComboStageIndex++;
            emergencySeconds = 10;
            currentEmergency = null;
            isEmergencyActive = false;
            isEmergencyResponseComplete = false;

            RestoreNormalGameUI();
            ResetGaugeKnobsToNeutral();
            // The once-per-stage guard is cleared, so this stage's timer expiry can start the next
            // emergency.
            ResetEmergencyGuardForStage();
            ResetGameplayPositionsForInterStage();

            isGameActive = true;
            startTime = DateTime.Now;
            // Each combo stage gets the full configured duration again. The time-on-target
            // counters are not reset here, so they keep accumulating across stages.
            totalGameSeconds = Math.Max(1, sessionOptions?.DurationSeconds ?? settings.SimulatorTimeSeconds);

            if (TimerContainer != null)
            {
                TimerContainer.Visibility = Visibility.Visible;
            }

            UpdateTimerText(totalGameSeconds);
            gameTimer?.Start();
        }

        /// <summary>
        /// Remove emergency response display
        /// </summary>
        private void RemoveEmergencyResponseDisplay()
        {
            if (emergencyResponseContainer != null)
            {
                var grid = (Grid)this.Content;
                grid.Children.Remove(emergencyResponseContainer);
                emergencyResponseContainer = null;
            }
        }

        /// <summary>
        /// Restore normal game UI
        /// </summary>
        private void RestoreNormalGameUI()
        {
            // Restore main control pointer visibility based on training mode
            ConfigureMainPointerVisibility();
            
            // Restore target circles visibility based on training mode
            ConfigureTargetVisibility();

            // Restore azimuth pointer
            if (selectedTrainingMode != RCTrainingMode.Joystick && AzimuthPointerBorder != null)
                AzimuthPointerBorder.Visibility = Visibility.Visible;

            // Restore azimuth area visibility and emergency anchoring
            ConfigureAzimuthVisibility();

            // Restore flight director arrows visibility based on training mode
            UpdateFlightDirectorVisibility();

            // Ensure all emergency labels are hidden
            FireEmergencyLabel.Visibility = Visibility.Collapsed;
            EngineEmergencyLabel.Visibility = Visibility.Collapsed;
            PropEmergencyLabel.Visibility = Visibility.Collapsed;

            // Reset state
            currentEmergency = null;
            emergencySeconds = 10;
            isEmergencyActive = false;

            // The levers go back to neutral so the next stage's emergency starts from zero.
            ResetGaugeKnobsToNeutral();

            // Resume DLT sound generation if it was paused
            ResumeDLT();
        }

        /// <summary>
        /// PUBLIC API: Trigger emergency in game flow (call when test ends/should trigger emergency)
        /// </summary>
        public void TriggerEmergency()
        {
            if (!EffectiveEmergencyProceduresEnabled)
            {
                System.Diagnostics.Debug.WriteLine("[EMERGENCY] Emergency procedures are disabled");
                return;
            }

            // At most one emergency per stage. The guard is cleared only when a new stage starts.
            if (isEmergencyActive || hasEmergencyRun)
            {
                System.Diagnostics.Debug.WriteLine("[EMERGENCY] Emergency already active or already run this session");
                return;
            }

            System.Diagnostics.Debug.WriteLine("[EMERGENCY] Game flow triggered emergency");

            // Pause game
            isGameActive = false;
            if (gameTimer != null)
            {
                gameTimer.Stop();
            }

            // Generate emergency
            GenerateAndRunEmergency();
        }

        /// <summary>
        /// PUBLIC API: Handle emergency response execution (call when emergency input is received)
        /// </summary>
        public void HandleEmergencyInput()
        {
            if (!isEmergencyActive || !currentEmergency.HasValue)
            {
                return;
            }

            // Check emergency response
            bool isCorrect = CheckEmergencyResponse();
            // A response through this path is never a timeout. Clearing the flag here stops a
            // stale value from being recorded.
            pendingEmergencyTimedOut = false;
            CompleteEmergencyResponse(isCorrect);
        }

        private void InitializeEmergencyAnchorsIfNeeded()
        {
            if (_emergencyAnchorsInitialized) return;

            // Baseline values from Canvas (whichever state)
            double baseX = Canvas.GetLeft(EmergencyBorderTop);
            void Add(UIElement el)
            {
                double x = Canvas.GetLeft(el);
                if (double.IsNaN(x)) x = 0; // As a fallback
                // Each emergency element's left position is stored as an offset from the top red
                // border. For example, the FIRE label at 285 against the border at 265 is stored
                // as +20.
                _emergencyRelativeLeft[el] = x - baseX;
            }

            // A border with no left position falls back to 265, the default base while the azimuth
            // area is shown.
            if (double.IsNaN(baseX)) baseX = _emergencyBaseWithAzimuth; // As a fallback
            _emergencyBaseWithAzimuth = baseX;

            Add(EmergencyBorderTop);
            Add(EmergencyBorderRight);
            Add(FireEmergencyLabel);
            Add(EngineEmergencyLabel);
            Add(PropEmergencyLabel);
            Add(FirstEmergencyDivider);
            Add(SecondEmergencyDivider);

            _emergencyAnchorsInitialized = true;
        }

        private void ApplyEmergencyAnchor(double baseX)
        {
            foreach (var kv in _emergencyRelativeLeft)
            {
                Canvas.SetLeft(kv.Key, baseX + kv.Value);
            }
        }

        private void ConfigureEmergencyAnchoring()
        {
            InitializeEmergencyAnchorsIfNeeded();

            bool azimuthVisible = AzimuthControlArea.Visibility == Visibility.Visible;
            // When the azimuth area is hidden the whole emergency strip shifts to base 0. The FIRE
            // label then sits at 20 instead of 285.
            double target = azimuthVisible ? _emergencyBaseWithAzimuth : EMERGENCY_BASE_WITHOUT_AZIMUTH;

            ApplyEmergencyAnchor(target);
        }

        #endregion

        #region Virtual Joystick Management

        /// <summary>
        /// Creates a virtual joystick visualization at the specified position.
        /// Only active in joystick and combo training modes.
        /// </summary>
        public void CreateVirtualJoystick(Point position)
        {
            // Only create virtual joystick in joystick and combo modes
            if (!isMainPointerVisible || GameInputMethod == "Keyboard" || isVirtualJoystickActive)
                return;

            // Create container
            this.virtualJoystickContainer = new Canvas
            {
                IsHitTestVisible = false // Don't interfere with input
            };

            // Create base circle (larger, semi-transparent)
            this.joystickBase = new Ellipse
            {
                Width = JOYSTICK_BASE_RADIUS * 2,
                Height = JOYSTICK_BASE_RADIUS * 2,
                Fill = new SolidColorBrush(Colors.Gray) { Opacity = 0.5 },
                Stroke = new SolidColorBrush(Colors.DarkGray),
                StrokeThickness = 1,
                IsHitTestVisible = false
            };

            // Create handle circle (smaller, on top)
            this.joystickHandle = new Ellipse
            {
                Width = JOYSTICK_HANDLE_RADIUS * 2,
                Height = JOYSTICK_HANDLE_RADIUS * 2,
                Fill = new SolidColorBrush(Colors.DarkGray) { Opacity = 0.8 },
                IsHitTestVisible = false
            };

            // Position both at the start position
            Canvas.SetLeft(this.joystickBase, position.X - JOYSTICK_BASE_RADIUS);
            Canvas.SetTop(this.joystickBase, position.Y - JOYSTICK_BASE_RADIUS);

            Canvas.SetLeft(this.joystickHandle, position.X - JOYSTICK_HANDLE_RADIUS);
            Canvas.SetTop(this.joystickHandle, position.Y - JOYSTICK_HANDLE_RADIUS);

            // Add both to container
            this.virtualJoystickContainer.Children.Add(this.joystickBase);
            this.virtualJoystickContainer.Children.Add(this.joystickHandle);

            // Set high Z-index to appear above other elements
            Canvas.SetZIndex(this.virtualJoystickContainer, 1000);

            // Add to the RCGameView root grid
            var gameCanvas = this.Content as Grid;
            gameCanvas?.Children.Add(this.virtualJoystickContainer);

            this.isVirtualJoystickActive = true;
        }

        /// <summary>
        /// Updates the handle position based on current pointer location relative to the start position.
        /// Handle is clamped to the base circle boundary.
        /// </summary>
        public void UpdateVirtualJoystickHandle(Point currentPosition, Point startPosition)
        {
            // Does nothing unless CreateVirtualJoystick has built the elements.
            if (!this.isVirtualJoystickActive || this.joystickHandle == null || this.joystickBase == null)
                return;

            // Calculate delta from start position
            double deltaX = currentPosition.X - startPosition.X;
            double deltaY = currentPosition.Y - startPosition.Y;

            // Calculate distance and angle
            double distance = Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
            double angle = Math.Atan2(deltaY, deltaX);

            // Clamp distance to base radius (joystick boundary)
            double clampedDistance = Math.Min(distance, JOYSTICK_BASE_RADIUS);

            // Calculate clamped handle position
            double handleX = startPosition.X + Math.Cos(angle) * clampedDistance;
            double handleY = startPosition.Y + Math.Sin(angle) * clampedDistance;

            // Update handle position
            Canvas.SetLeft(this.joystickHandle, handleX - JOYSTICK_HANDLE_RADIUS);
            Canvas.SetTop(this.joystickHandle, handleY - JOYSTICK_HANDLE_RADIUS);
        }

        /// <summary>
        /// Removes the virtual joystick visualization from the scene.
        /// </summary>
        public void RemoveVirtualJoystick()
        {
            if (!this.isVirtualJoystickActive || this.virtualJoystickContainer == null)
                return;

            // Remove from parent
            var gameCanvas = this.Content as Grid;
            gameCanvas?.Children.Remove(this.virtualJoystickContainer);

            // Clear references
            this.virtualJoystickContainer = null;
            this.joystickBase = null;
            this.joystickHandle = null;
            this.isVirtualJoystickActive = false;
        }

        #endregion

        #region Encapsulation Helpers

        /// <summary>
        /// Get the DLT integration instance for external modifications (e.g., assigning TARGET EAR)
        /// </summary>
        public RCDLTIntegration? DLTIntegration => dltIntegration;

        /// <summary>
        /// Get the RC settings for external access (e.g., checking if DLT is enabled)
        /// </summary>
        public RCSettings Settings => settings;

        /// <summary>
        /// Check if the azimuth control area is currently visible
        /// </summary>
        public bool IsAzimuthVisible => AzimuthControlArea.Visibility == Visibility.Visible;

        /// <summary>
        /// Check if the main pointer visibility state is enabled
        /// </summary>
        public bool IsMainPointerVisible => isMainPointerVisible;

        /// <summary>
        /// Get pointer input method in-game
        /// </summary>
        public string GameInputMethod => settings?.GameInputMethod ?? "Keyboard";

        /// <summary>
        /// Get the Right Edge X coordinate of the Azimuth right line (it's where the target boundary starts)
        /// </summary>
        public double AzimuthRightEdgeX
        {
            get
            {
                double rightLineX = Canvas.GetLeft(AzimuthRightLine);
                if (double.IsNaN(rightLineX)) rightLineX = 260.0;
                return rightLineX + AzimuthRightLine.Width;
            }
        }

        /// <summary>
        /// Azimuth Zero Label
        /// </summary>
        public TextBlock PublicAzimuthZeroLabel => AzimuthZeroLabel;

        /// <summary>
        /// Azimuth Plus LSK Label
        /// </summary>
        public TextBlock PublicAzimuthPlusLabel => AzimuthPlusLabel;

        /// <summary>
        /// Azimuth Minus LSK Label
        /// </summary>
        public TextBlock PublicAzimuthMinusLabel => AzimuthMinusLabel;

        #endregion

        #region Private Input Handling

        /// <summary>
        /// Setup mouse and keyboard input events with Bluetooth joystick compatibility
        /// </summary>
        private void SetupInputEventHandlers()
        {
            // Set focus and keyboard eligibility
            this.IsTabStop = true;
            this.AllowFocusOnInteraction = true;
            this.AllowFocusWhenDisabled = false;
            
            // Ensure focus is set when the control is loaded or on interaction
            this.Loaded += (s, e) => {
                Focus(FocusState.Programmatic);
                SetupBluetoothKeyboardSupport();
            };
            
            this.PointerPressed += (s, e) =>
            {
                Focus(FocusState.Programmatic);
            };
            
            // DUAL-PATH KEYBOARD HANDLING FOR BLUETOOTH JOYSTICK SUPPORT
            // Standard keyboard events (for regular keyboards)
            this.KeyDown += OnKeyDown;
            this.KeyUp += OnKeyUp;
            
            // Preview events (works better with some Bluetooth devices)
            this.PreviewKeyDown += OnPreviewKeyDown;
            this.PreviewKeyUp += OnPreviewKeyUp;
            
            // Mouse events on entire control
            this.PointerPressed += OnPointerPressed;
            this.PointerMoved += OnPointerMoved;
            this.PointerReleased += OnPointerReleased;
        }

        private void Window_PreviewKeyDown(object sender, KeyRoutedEventArgs e)
        {
            OnPreviewKeyDown(sender, e);
        }

        private void Window_PreviewKeyUp(object sender, KeyRoutedEventArgs e)
        {
            OnPreviewKeyUp(sender, e);
        }
        
        /// <summary>
        /// Handle window activation to ensure focus is maintained (fixes Bluetooth keyboard frozen input)
        /// </summary>
        private void Window_Activated(object sender, Microsoft.UI.Xaml.WindowActivatedEventArgs e)
        {
            System.Diagnostics.Debug.WriteLine($"[WINDOW_FOCUS] Window activated with state: {e.WindowActivationState}");
            
            // Ensure focus is set when window gains focus (critical for Bluetooth keyboards)
            if (e.WindowActivationState != WindowActivationState.Deactivated)
            {
                Focus(FocusState.Programmatic);
                System.Diagnostics.Debug.WriteLine($"[WINDOW_FOCUS] Focus set programmatically after window activation");
            }
        }

        /// <summary>
        /// Setup support for Bluetooth keyboards including virtual keyboards
        /// </summary>
        private void SetupBluetoothKeyboardSupport()
        {
            try
            {
                System.Diagnostics.Debug.WriteLine("[BLUETOOTH_SETUP] Setting up virtual keyboard support...");
                
                // Focus is already handled in the Loaded event - no need for recursive call
                System.Diagnostics.Debug.WriteLine($"[BLUETOOTH_SETUP] Focused on control: {FocusManager.GetFocusedElement()?.GetType().Name}");
                
                System.Diagnostics.Debug.WriteLine($"[BLUETOOTH_SETUP] Bluetooth keyboard settings configured");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[BLUETOOTH_SETUP] Error during setup: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Handles preview key down events, which may be more reliable for Bluetooth joystick keyboards
        /// </summary>
        private void OnPreviewKeyDown(object sender, KeyRoutedEventArgs e)
        {
            // Always block navigation keys to prevent UI interference
            if (ShouldBlockUiNavigationKey(e.Key))
            {
                e.Handled = true;
                System.Diagnostics.Debug.WriteLine($"[INPUT_BLOCK] Blocked navigation key: {e.Key}");
                return;
            }

            if (ControllerDisconnectionOverlay?.Visibility == Visibility.Visible)
            {
                e.Handled = true;
                System.Diagnostics.Debug.WriteLine($"[PREVIEW_KEYDOWN_BLOCKED] Key: {e.Key} - Controller disconnection popup is visible");
                return;
            }

            // When a game key was processed, mark it as handled to skip further processing
            var processed = TryProcessKeyDown(e.Key, "Preview");
            // Only game keys are marked handled after processing. Other keys continue to bubble,
            // and the standard handler drops them as duplicates within the debounce window.
            if (processed && IsImportantKey(e.Key))
            {
                e.Handled = true; 
            }
        }
        
        /// <summary>
        /// Handles preview key up events
        /// </summary>
        private void OnPreviewKeyUp(object sender, KeyRoutedEventArgs e)
        {
            // Always block navigation keys even on key up
            if (ShouldBlockUiNavigationKey(e.Key))
            {
                e.Handled = true;
                return;
            }

            if (ControllerDisconnectionOverlay?.Visibility == Visibility.Visible)
            {
                e.Handled = true;
                System.Diagnostics.Debug.WriteLine($"[PREVIEW_KEYUP_BLOCKED] Key: {e.Key} - Controller disconnection popup is visible");
                return;
            }

            inputHandler?.OnKeyUp(e.Key);

            // Releasing a key clears its debounce entry, so a quick re-press after a release is
            // not mistaken for a duplicate.
            lock (_lastKeyPressTime)
            {
                _lastKeyPressTime.Remove(e.Key);
                _lastKeySource.Remove(e.Key);
            }
        }
        
        /// <summary>
        /// Process key down with debounce to prevent duplicate processing between Preview and Standard paths
        /// </summary>
        private bool TryProcessKeyDown(VirtualKey key, string source)
        {
            // Key presses can arrive through the Preview path, the standard path and the
            // window-level Preview handler. The same key within 100 ms is treated as a duplicate
            // and processed once.
            var now = DateTime.Now;
            bool shouldProcess = false;
            
            lock (_lastKeyPressTime)
            {
                if (_lastKeyPressTime.TryGetValue(key, out var lastTime))
                {
                    var timeSinceLastPress = (now - lastTime).TotalMilliseconds;
                    if (timeSinceLastPress < KEY_DEBOUNCE_MS)
                    {
                        var lastSource = _lastKeySource.GetValueOrDefault(key, "unknown");
                        Debug.WriteLine($"[DEBUG] Debounced duplicate: {key} from {source} (already handled by {lastSource}, {timeSinceLastPress:F0}ms ago)");
                        return false; // Skip processing (already handled by the other path)
                    }
                }
                
                // Track the press
                _lastKeyPressTime[key] = now;
                _lastKeySource[key] = source;
                shouldProcess = true;
            }
            
            if (shouldProcess)
            {
                ProcessKeyDown(key, source);
                return true;
            }
            
            return false;
        }
        
        /// <summary>
        /// Check if key is important enough to mark as handled
        /// </summary>
        private bool IsImportantKey(VirtualKey key)
        {
            return key == VirtualKey.Left || key == VirtualKey.Right || 
                   key == VirtualKey.Up || key == VirtualKey.Down ||
                   key == VirtualKey.A || key == VirtualKey.Q;
        }

        private static bool ShouldBlockUiNavigationKey(VirtualKey key)
        {
            // Enter, Escape, Space and Delete are swallowed so they cannot activate the focused
            // button or dialog during the run.
            return key == VirtualKey.Enter
                || key == VirtualKey.Escape
                || key == VirtualKey.Space
                || key == VirtualKey.Delete;
        }
        
        /// <summary>
        /// Common key processing logic for both preview and standard events
        /// </summary>
        private void ProcessKeyDown(VirtualKey key, string source)
        {
            if (key == VirtualKey.Left || key == VirtualKey.Right || 
                key == VirtualKey.Up || key == VirtualKey.Down ||
                key == VirtualKey.A)
            {
                System.Diagnostics.Debug.WriteLine($"[KEY_DETECTED_{source}] Key: {key}, isGameActive: {isGameActive}, Control.Focused: {this.FocusState != FocusState.Unfocused}, FocusState: {this.FocusState}");
            }
            
            inputHandler?.OnKeyDown(key);
        }

        /// <summary>
        /// Handle standard keyboard key down events
        /// </summary>
        private void OnKeyDown(object sender, KeyRoutedEventArgs e)
        {
            // Always block navigation keys to prevent UI interference
            if (ShouldBlockUiNavigationKey(e.Key))
            {
                e.Handled = true;
                System.Diagnostics.Debug.WriteLine($"[INPUT_BLOCK] Blocked navigation key: {e.Key}");
                return;
            }

            if (ControllerDisconnectionOverlay?.Visibility == Visibility.Visible)
            {
                e.Handled = true;
                System.Diagnostics.Debug.WriteLine($"[KEYDOWN_BLOCKED] Key: {e.Key} - Controller disconnection popup is visible");
                return;
            }

            TryProcessKeyDown(e.Key, "Standard");
        }
        
        /// <summary>
        /// Handle standard keyboard key up events
        /// </summary>
        private void OnKeyUp(object sender, KeyRoutedEventArgs e)
        {
            // Always block navigation keys even on key up
            if (ShouldBlockUiNavigationKey(e.Key))
            {
                e.Handled = true;
                return;
            }

            if (ControllerDisconnectionOverlay?.Visibility == Visibility.Visible)
            {
                e.Handled = true;
                System.Diagnostics.Debug.WriteLine($"[KEYUP_BLOCKED] Key: {e.Key} - Controller disconnection popup is visible");
                return;
            }
            
            inputHandler?.OnKeyUp(e.Key);
            
            // Clean up debounce tracking
            lock (_lastKeyPressTime)
            {
                _lastKeyPressTime.Remove(e.Key);
                _lastKeySource.Remove(e.Key);
            }
        }

        private void OnClutchResetPointerPressed(object sender, PointerRoutedEventArgs e)
        {
            // Marked handled so the press on the reset pad does not also reach the control-wide
            // pointer handler and move the virtual joystick.
            e.Handled = true;
            TriggerClutchReset();
        }

        /// <summary>
        /// Handle mouse pressed events
        /// </summary>
        private void OnPointerPressed(object sender, PointerRoutedEventArgs e)
        {
            var position = e.GetCurrentPoint(this).Position;
            inputHandler?.OnPointerPressed(position);
            // Pointer capture keeps move and release events coming to this control when the drag
            // leaves it.
            this.CapturePointer(e.Pointer);
        }

        /// <summary>
        /// Handle mouse move events
        /// </summary>
        private void OnPointerMoved(object sender, PointerRoutedEventArgs e)
        {
            var position = e.GetCurrentPoint(this).Position;
            inputHandler?.OnPointerMoved(position);
        }

        /// <summary>
        /// Handle mouse released events
        /// </summary>
        private void OnPointerReleased(object sender, PointerRoutedEventArgs e)
        {
            inputHandler?.OnPointerReleased();
            this.ReleasePointerCapture(e.Pointer);
        }

        #endregion

        #region Game Loop Management

        /// <summary>
        /// Start game update loop
        /// </summary>
        private void StartGameLoop()
        {
            // Stop any existing loop first
            if (gameUpdateTimer != null)
            {
                StopGameLoop();
            }
            
            gameUpdateTimer = new DispatcherTimer();
            // 16 ms is about 60 ticks a second. Movement uses the measured delta time, so a late
            // tick does not slow the targets.
            gameUpdateTimer.Interval = TimeSpan.FromMilliseconds(16); // 60 FPS
            gameUpdateTimer.Tick += OnGameUpdateTick;
            gameUpdateTimer.Start();
            
            lastUpdateTime = DateTime.Now;
        }

        /// <summary>
        /// Stop game update loop
        /// </summary>
        private void StopGameLoop()
        {
            if (gameUpdateTimer != null)
            {
                gameUpdateTimer.Stop();
                gameUpdateTimer.Tick -= OnGameUpdateTick;
                gameUpdateTimer = null;
            }
        }

        /// <summary>
        /// Game update loop tick event handler
        /// </summary>
        private void OnGameUpdateTick(object sender, object e)
        {
            try
            {
                var now = DateTime.Now;
                // The real time since the last tick is used, so the time-on-target totals follow
                // wall-clock time even when ticks are uneven.
                double deltaTime = (now - lastUpdateTime).TotalSeconds;
                lastUpdateTime = now;

                // Update input system
                inputHandler?.UpdateInput(deltaTime);

                // DLT-active ear-switching only. Ordinary EmergencyProceduresEnabled uses GenerateAndRunEmergency instead.
                if (dltIntegration?.IsEarSwitchingActive == true && isGameActive && !isEmergencyActive)
                {
                    var elapsed = DateTime.Now - startTime;
                    double gameTimeRemaining = totalGameSeconds - elapsed.TotalSeconds;
                    dltIntegration.UpdateEarSwitchTimer((float)deltaTime, gameTimeRemaining);
                }

                // Update target systems if game is active
                if (isGameActive)
                {
                    UpdateUnifiedTargetMovement(deltaTime);
                    UpdateTargetLockOnStatus();
                    UpdateTargetColors(); // Update target colors based on lock-on status and training mode                  
                    UpdateFlightDirectors();
                    UpdateTimeTracking(deltaTime); // Update time tracking for statistics
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[GAME_LOOP] Error: {ex.Message}");
            }
        }
        
        #endregion

        #region Target Movement System

        /// <summary>
        /// Update target movement system
        /// </summary>
        private void UpdateUnifiedTargetMovement(double deltaTime)
        {
            // Update coordinator timer
            reversalCoordinator?.Update(deltaTime);

            bool shouldMainTargetMove = true;
            bool shouldAzimuthTargetMove = true;

            if (selectedTrainingMode == RCTrainingMode.Combo)
            {
                // In Combo mode both targets hold still until both axes are locked at once. In the
                // other modes each target is only gated by its own lock.
                shouldMainTargetMove = isMainTargetLocked && isAzimuthTargetLocked;
                shouldAzimuthTargetMove = isMainTargetLocked && isAzimuthTargetLocked;
            }

            if (MainTarget?.Visibility == Visibility.Visible && unifiedMainTargetSystem != null)
            {
                double trackingQuality = GetMainTargetTrackingQuality();
                unifiedMainTargetSystem.Update(deltaTime, isMainTargetLocked && shouldMainTargetMove, trackingQuality);

                var pos = unifiedMainTargetSystem.GetPosition();
                Canvas.SetLeft(MainTarget, pos.X);
                Canvas.SetTop(MainTarget, pos.Y);
                mainTargetVelocity = unifiedMainTargetSystem.GetVelocity();
            }

            // A reversal that the azimuth target pairs below stays pending, so the main target
            // applies it in the next frame.
            bool reversalPendingBeforeAzimuth = reversalCoordinator?.IsCoordinatedReversalPending() == true;

            if (AzimuthTarget?.Visibility == Visibility.Visible && unifiedAzimuthTargetSystem != null)
            {
                double lockQuality = GetAzimuthLockQuality();
                unifiedAzimuthTargetSystem.Update(deltaTime, isAzimuthTargetLocked && shouldAzimuthTargetMove, lockQuality);

                var pos = unifiedAzimuthTargetSystem.GetPosition();
                Canvas.SetLeft(AzimuthTarget, AZIMUTH_TARGET_FIXED_LEFT);
                Canvas.SetTop(AzimuthTarget, pos.Y);
                azimuthTargetVelocity = unifiedAzimuthTargetSystem.GetVelocity();
            }

            // Clear coordinated reversal flag after use
            if (reversalPendingBeforeAzimuth)
            {
                reversalCoordinator?.ClearCoordinatedReversalPending();
            }
        }

        /// <summary>
        /// Get the main target's current tracking quality for better feel
        /// </summary>
        private double GetMainTargetTrackingQuality()
        {
            if (!isMainTargetLocked)
                return 0.0;
                
            var targetBounds = GetElementBounds(MainTarget);
            var pointerBounds = GetElementBounds(MainControlPointer);
            
            double targetCenterX = targetBounds.X + targetBounds.Width / 2;
            double targetCenterY = targetBounds.Y + targetBounds.Height / 2;
            double pointerCenterX = pointerBounds.X + pointerBounds.Width / 2;
            double pointerCenterY = pointerBounds.Y + pointerBounds.Height / 2;
            
            double distance = Math.Sqrt(
                Math.Pow(targetCenterX - pointerCenterX, 2) + 
                Math.Pow(targetCenterY - pointerCenterY, 2)
            );
            
            // Higher quality = closer to the target center
            return Math.Pow(Math.Max(0, 1.0 - (distance / MAIN_TARGET_THRESHOLD)), 1.5);
        }

        /// <summary>
        /// Initialize unified movement systems with quality-based settings
        /// </summary>
        private void InitializeTargetMovementSystem()
        {

            // Main target
            var mainBounds = CalculateMainTargetMovementBounds();
            // The main target starts in the middle of its bounds, about (879, 495) when the
            // azimuth area is shown.
            var mainStart = new Point((mainBounds.Left + mainBounds.Right) / 2, (mainBounds.Top + mainBounds.Bottom) / 2);
            var mainSettings = new MainTargetMovementSettings
            {
                PreferredAngleProbability = 1.0,            // always use our pre-pick
                EnableDynamicDirectionChanges = true,
                DirectionChangeBaseInterval = 5.0,
                DirectionChangeIntervalVariance = 3.0,
                MinDirectionChangeInterval = 1.5,
                QualityDirectionChangeThreshold = 0.7,
                AccelerationFactor = 0.15,
                EnableSmartBorderAvoidance = true,
                BorderAvoidanceDistance = 60.0,
                EnableQualityBasedSpeed = true,
                BoundaryRepulsionStrengthScale = 0.2,
                RepulsionIntegrationScale = 0.3,
                DifficultyRateScale = 0.8,
                ReverseOnChangeProbability = 0.0
            };


            // Create systems
            unifiedMainTargetSystem = new UnifiedTargetMovementSystem(mainBounds, mainStart, MovementAxisMode.Full2D, mainSettings);

            var azBounds = CalculateAzimuthTargetMovementBounds();
            var azStart = new Point(AZIMUTH_TARGET_FIXED_LEFT, (azBounds.Top + azBounds.Bottom) / 2);

            unifiedAzimuthTargetSystem = new UnifiedTargetMovementSystem(azBounds, azStart, MovementAxisMode.VerticalOnly);

            // Initialize coordinated reversal manager for combo mode
            if (selectedTrainingMode == RCTrainingMode.Combo && settings.MovementTuning.EnableCoordinatedReversals)
            {
                // Combo mode with coordinated reversals enabled shares one coordinator between the
                // two targets, so their direction reversals can be timed together.
                reversalCoordinator = new ReversalCoordinationManager(settings.MovementTuning);
                unifiedMainTargetSystem.SetReversalCoordinator(reversalCoordinator);
                unifiedAzimuthTargetSystem.SetReversalCoordinator(reversalCoordinator);
                System.Diagnostics.Debug.WriteLine("[MOVEMENT] Initialized coordinated reversal manager for combo mode");
            }

            // Targets start unlocked and at rest
            ChangeTargetsToRed();
            mainTargetVelocity = new Point(0, 0);
            azimuthTargetVelocity = new Point(0, 0);
        }

        /// <summary>
        /// Calculate main target movement bounds (azimuth area to right border, top border to bottom edge)
        /// </summary>
        private MovementBounds CalculateMainTargetMovementBounds()
        {
            double left;
            if (IsAzimuthVisible)
            {
                // Right edge of azimuth area + margin
                double azimuthRightEdge = AzimuthRightEdgeX;
                if (double.IsNaN(azimuthRightEdge) || azimuthRightEdge <= 0)
                    azimuthRightEdge = AZIMUTH_AREA_WIDTH; // fallback safety
                // With the azimuth area shown, the main target's left limit is the right edge of
                // the azimuth line (259 + 1 = 260) plus 8, giving 268.
                left = azimuthRightEdge + 8; // small margin from azimuth area
            }
            else
            {
                // No azimuth area - use the screen's left edge
                left = JOYSTICK_HANDLE_RADIUS;
            }

            double targetWidth = MainTarget?.Width ?? 30.0;
            double targetHeight = MainTarget?.Height ?? 30.0;

            // The right limit keeps the 60 px target clear of the 47 px right border with a 3 px
            // gap: 1600 − 47 − 60 − 3 = 1490. The top is 53 and the bottom is 1000 − 60 − 3 = 937.
            double right = (FIXED_WIDTH - RIGHT_BORDER_WIDTH) - targetWidth - 3.0;
            double top = TOP_BORDER_HEIGHT + 3.0;
            double bottom = FIXED_HEIGHT - targetHeight - 3.0;

            return new MovementBounds(left, right, top, bottom);
        }

        /// <summary>
        /// Calculate azimuth target movement bounds (fixed left, top to bottom)
        /// </summary>
        private MovementBounds CalculateAzimuthTargetMovementBounds()
        {
            double targetHeight = AzimuthTarget?.Height ?? 30.0;

            // Azimuth rect is at fixed left position
            double left = AZIMUTH_TARGET_FIXED_LEFT;
            double right = AZIMUTH_TARGET_FIXED_LEFT;
            double top = 50.0;
            // The azimuth target moves between top 50 and 1000 − 30 = 970. Left and right are
            // equal because the target never moves sideways.
            double bottom = FIXED_HEIGHT - targetHeight;
            
            return new MovementBounds(left, right, top, bottom);
        }

        /// <summary>
        /// Initialize target velocities based on training mode
        /// </summary>
        private void InitializeTargetVelocities()
        {
            var random = new Random();
            
            // MAIN 2D velocity: one of 8 directions at the current difficulty
            mainTargetVelocity = CreateRandomMainTargetVelocity(currentDifficulty);

            // AZIMUTH Vertical velocity
            bool azimuthMovesUp = random.Next(2) == 0; 
            azimuthTargetVelocity = CreateRandomAzimuthVelocity(azimuthMovesUp, currentDifficulty);
        }

        /// <summary>
        /// Create random 2D velocity for main target from 8 possible directions
        /// </summary>
        private Point CreateRandomMainTargetVelocity(SimSingleTGTDifficulty difficulty)
        {
            var random = new Random();
            
            // Select one of 8 directions randomly
            var directions = Enum.GetValues(typeof(MainSingleTGTDirection));
            // Any of the enum's direction values can be drawn. Four of them are treated as
            // diagonal and use the slower speed table.
            var selectedDirection = (MainSingleTGTDirection)directions.GetValue(random.Next(directions.Length));
            
            // Get appropriate speed range based on difficulty and direction type
            var speedConfig = GetMainTargetSpeedConfig(difficulty, IsDirectionDiagonal(selectedDirection));
            
            // Generate velocity for the selected direction
            return GenerateVelocityForDirection(selectedDirection, speedConfig, random);
        }

        /// <summary>
        /// Create random vertical velocity for azimuth target
        /// </summary>
        private Point CreateRandomAzimuthVelocity(bool moveUp, SimSingleTGTDifficulty difficulty)
        {
            var random = new Random();
            var speedConfig = GetAzimuthSpeedConfig(difficulty);
            
            int velocity;
            if (moveUp)
            {
                velocity = random.Next(speedConfig.minUpSpeed, speedConfig.maxUpSpeed + 1);
            }
            else
            {
                // Down speeds are negative, so maxDownSpeed is the lower bound. Easy draws from
                // −10 to −6.
                velocity = random.Next(speedConfig.maxDownSpeed, speedConfig.minDownSpeed + 1);
            }
            
            return new Point(0, velocity);
        }

        /// <summary>
        /// Update target positions logic
        /// </summary>
        private void UpdateTargetPositions()
        {
            // Update Main Target - only if visible
            if (MainTarget.Visibility == Visibility.Visible)
            {
                double mainX = Canvas.GetLeft(MainTarget);
                double mainY = Canvas.GetTop(MainTarget);
                
                // Handle NaN or invalid positions by resetting to center
                if (double.IsNaN(mainX) || double.IsNaN(mainY))
                {
                    mainX = 800.0;  // Center X
                    mainY = 500.0;  // Center Y
                    Canvas.SetLeft(MainTarget, mainX);
                    Canvas.SetTop(MainTarget, mainY);
                }
                
                // Apply movement
                var effectiveVelocity = EnsureMinimumVelocity(mainTargetVelocity, true);
                // Minimum speed floor for 2D directions as well
                if (Math.Abs(effectiveVelocity.X) < 0.8)
                {
                    // Each axis is given at least 0.8 px per step. A zero component is pushed in
                    // the positive direction.
                    effectiveVelocity.X = Math.Sign(effectiveVelocity.X == 0 ? 1 : effectiveVelocity.X) * 0.8;
                }
                if (Math.Abs(effectiveVelocity.Y) < 0.8)
                {
                    effectiveVelocity.Y = Math.Sign(effectiveVelocity.Y == 0 ? 1 : effectiveVelocity.Y) * 0.8;
                }

                double newX = mainX + effectiveVelocity.X;
                double newY = mainY + effectiveVelocity.Y;
                
                // Apply boundaries
                var boundaries = CalculateMainTargetBoundaries(MainTarget.Width, MainTarget.Height);
                newX = Math.Max(boundaries.left, Math.Min(boundaries.right, newX));
                newY = Math.Max(boundaries.top, Math.Min(boundaries.bottom, newY));
                
                Canvas.SetLeft(MainTarget, newX);
                Canvas.SetTop(MainTarget, newY);
            }

            // Update Azimuth Target - only if visible
            if (AzimuthTarget.Visibility == Visibility.Visible)
            {
                double azimuthX = Canvas.GetLeft(AzimuthTarget);
                double azimuthY = Canvas.GetTop(AzimuthTarget);
                
                // Handle NaN or invalid positions intelligently
                if (double.IsNaN(azimuthY))
                {
                    // If we have a last valid top, use it; otherwise estimate from fixed 50px border
                    if (!double.IsNaN(lastValidAzimuthTop))
                    {
                        azimuthY = lastValidAzimuthTop;
                    }
                    else
                    {
                        // Estimate center based on fixed top border of 50px
                        double minTop = 50.0;
                        // With no valid previous top, the target falls back to the middle of its
                        // range: 50 + (970 − 50) × 0.5 = 510.
                        double maxTop = FIXED_HEIGHT - AzimuthTarget.Height;
                        azimuthY = minTop + (maxTop - minTop) * 0.5;
                    }
                }
                
                // X is fixed for azimuth (no horizontal movement)
                // Apply movement with minimum speed enforcement for gentler vertical movement
                double currentVelocity = azimuthTargetVelocity.Y;
                
                // Ensure minimum speed for gentle movement
                if (Math.Abs(currentVelocity) < MIN_AZ_VEL)
                {
                    // A zero velocity becomes +3.5, so the target moves down.
                    currentVelocity = currentVelocity >= 0 ? MIN_AZ_VEL : -MIN_AZ_VEL;
                }
                
                double newY = azimuthY + currentVelocity;
                
                // Use fixed 50px top border instead of dynamic measurements
                double absoluteTopBorder = 50.0; // Fixed border height (matches border height)
                double bottomBorder = FIXED_HEIGHT - AzimuthTarget.Height;
                
                // Handle boundaries with velocity flip and re-pin
                if (newY <= absoluteTopBorder)
                {
                    newY = absoluteTopBorder;
                    // At either edge the target is pinned to the edge and its velocity is flipped
                    // to point back inward, so it cannot stay on the border.
                    currentVelocity = Math.Abs(currentVelocity); // Flip to positive (downward)
                }
                else if (newY >= bottomBorder)
                {
                    newY = bottomBorder;
                    currentVelocity = -Math.Abs(currentVelocity); // Flip to negative (upward)
                }
                
                Canvas.SetTop(AzimuthTarget, newY);
                Canvas.SetLeft(AzimuthTarget, AZIMUTH_TARGET_FIXED_LEFT);

                // Update velocity with enforced minimum
                azimuthTargetVelocity = new Point(0, currentVelocity);

                // Track last valid positions
                lastValidAzimuthTop = newY;
            }
        }

        /// <summary>
        /// Apply minimum velocity for small values
        /// </summary>
        private Point EnsureMinimumVelocity(Point velocity, bool isMainTarget)
        {
            // Prevent targets from getting too slow by ensuring minimum velocity
            if (Math.Sqrt(velocity.X * velocity.X + velocity.Y * velocity.Y) < 0.5)
            {
                // Generate new random velocity with minimum speed
                var random = new Random();
                
                if (isMainTarget)
                {
                    // For main target - random direction with minimum speed
                    double angle = random.NextDouble() * Math.PI * 2;
                    return new Point(Math.Cos(angle) * 0.5, Math.Sin(angle) * 0.5);
                }
                else
                {
                    // For azimuth target - vertical only with minimum speed
                    double direction = random.Next(2) == 0 ? 1 : -1;
                    return new Point(0, direction * 0.5);
                }
            }
            
            return velocity;
        }

        /// <summary>
        /// Calculate boundaries for main target movement
        /// </summary>
        private (double left, double right, double top, double bottom) CalculateMainTargetBoundaries(double targetWidth, double targetHeight)
        {
            double left;
            if (IsAzimuthVisible)
            {
                // Right edge of azimuth area + margin
                double azimuthRightEdge = AzimuthRightEdgeX;
                if (double.IsNaN(azimuthRightEdge) || azimuthRightEdge <= 0)
                    azimuthRightEdge = AZIMUTH_AREA_WIDTH; // fallback safety
                left = azimuthRightEdge + 8; // small margin from azimuth area
            }
            else
            {
                // No azimuth area - use the screen's left edge
                left = JOYSTICK_HANDLE_RADIUS;
            }
            double right = (FIXED_WIDTH - RIGHT_BORDER_WIDTH) - targetWidth - 3.0;
            double top = TOP_BORDER_HEIGHT + 3.0;
            double bottom = FIXED_HEIGHT - targetHeight - 3.0;
            return (left, right, top, bottom);
        }
        #endregion // Target Movement System

        #region Time Tracking Management

        /// <summary>
        /// Update target lock-on status for both axes
        /// </summary>
        private void UpdateTargetLockOnStatus()
        {
            // Check main target (X,Y axes) vs Main pointer
            if (MainTarget.Visibility == Visibility.Visible && MainControlPointer.Visibility == Visibility.Visible)
            {
                var mainTargetBounds = GetElementBounds(MainTarget);
                var mainPointerBounds = GetElementBounds(MainControlPointer);
                
                // Compare top-left positions of target and pointer
                double targetCenterX = mainTargetBounds.X;
                double targetCenterY = mainTargetBounds.Y;
                double pointerCenterX = mainPointerBounds.X;
                double pointerCenterY = mainPointerBounds.Y;

                double centerDistanceX = Math.Abs(targetCenterX - pointerCenterX);
                double centerDistanceY = Math.Abs(targetCenterY - pointerCenterY);
                
                // Lock-on compares the top-left corners of target and pointer on each axis
                // separately. Both elements are 60 px square, so this is the same as comparing
                // centres, within a 40 px box.
                isMainTargetLocked = centerDistanceX < MAIN_TARGET_THRESHOLD && centerDistanceY < MAIN_TARGET_THRESHOLD;
            }
            else
            {
                isMainTargetLocked = false;
            }
            
            // Check azimuth target (Y-axis only) vs Azimuth pointer
            if (AzimuthTarget.Visibility == Visibility.Visible && AzimuthPointerBorder.Visibility == Visibility.Visible)
            {
                var azimuthTargetBounds = GetElementBounds(AzimuthTarget);
                var azimuthPointerBounds = GetElementBounds(AzimuthPointerBorder);

                double targetCenterY = azimuthTargetBounds.Y;
                double pointerCenterY = azimuthPointerBounds.Y;

                double yDifference = Math.Abs(targetCenterY - pointerCenterY);
                
                // The azimuth lock compares only the tops of the target and the pointer, with a 40
                // px tolerance.
                isAzimuthTargetLocked = yDifference < AZIMUTH_TARGET_THRESHOLD;
            }
            else
            {
                isAzimuthTargetLocked = false;
            }

            // COMBO MODE: Each axis operates independently
            // Main target X,Y lock depends ONLY on main pointer X,Y alignment
            // Azimuth target Y lock depends ONLY on azimuth pointer Y alignment
            if (selectedTrainingMode == RCTrainingMode.Throttle)
            {
                // Throttle mode has no main pointer to track, so the main axis counts as always
                // locked. Without this, time on target would stay at zero.
                isMainTargetLocked = true; // Fixed target for throttle practice
            }
            else if (selectedTrainingMode == RCTrainingMode.Joystick)
            {
                // Joystick mode hides the azimuth area, so the azimuth axis counts as always
                // locked. Without this, time on target would stay at zero.
                isAzimuthTargetLocked = true; // Fixed pointer for joystick practice
            }
        }

        /// <summary>
        /// Update target colors based on lock-on status for both axes
        /// </summary>
        private void UpdateTargetColors()
        {
            bool bothLocked = isMainTargetLocked && isAzimuthTargetLocked;
            
            if (bothLocked)
            {
                // Both targets are locked - set to yellow
                ChangeTargetsToYellow();
            }
            else
            {
                // At least one target is not locked - set both to red
                ChangeTargetsToRed();
            }
        }

        /// <summary>
        /// Change targets to yellow (locked-on state)
        /// </summary>
        private void ChangeTargetsToYellow()
        {
            // Main target (round) uses Stroke property
            if (MainTarget.Visibility == Visibility.Visible)
            {
                MainTarget.Stroke = LockedOnYellowBrush;
            }
            
            // Azimuth target (rectangle) uses Fill property  
            if (AzimuthTarget.Visibility == Visibility.Visible)
            {
                AzimuthTarget.Fill = LockedOnYellowBrush;
            }
        }

        /// <summary>
        /// Change targets to red (unlocked state)
        /// </summary>
        private void ChangeTargetsToRed()
        {
            // Main target (round) uses Stroke property
            if (MainTarget.Visibility == Visibility.Visible)
            {
                MainTarget.Stroke = TargetRedBrush;
            }
            
            // Azimuth target (rectangle) uses Fill property  
            if (AzimuthTarget.Visibility == Visibility.Visible)
            {
                AzimuthTarget.Fill = TargetRedBrush;
            }
        }

        /// <summary>
        /// Track time on target for statistics
        /// </summary>
        private void UpdateTimeTracking(double deltaTime)
        {
            // Track total game time
            totalGameTimeFloat += deltaTime;
            
            // Track time on target (when both axes are locked)
            if (isMainTargetLocked && isAzimuthTargetLocked)
            {
                // Time on target counts only while both axes report locked. In Throttle and
                // Joystick modes one axis is forced to locked, so only the other axis decides.
                totalTimeOnTarget += deltaTime;
            }
            
            // Track individual axis targeting time (for bias calculations)
            if (isMainTargetLocked)
            {
                mainTargetingCounter += deltaTime;
            }
            
            if (isAzimuthTargetLocked)
            {
                azimuthTargetingCounter += deltaTime;
            }
            
            // Calculate percentage on the fly for display (convert to 0-100 scale)
            if (totalGameTimeFloat > 0)
            {
                // The percentage is truncated, not rounded. For example, 45.7 s on target out of
                // 60 s is 76.17, which becomes 76.
                timeOnTargetPercentageInteger = (int)((totalTimeOnTarget / totalGameTimeFloat) * 100.0);
            }
        }
        #endregion // Time Tracking Management

        #region Helper Methods


        /// <summary>
        /// Calculate max trackable velocity based on controller input method and settings
        /// </summary>
        private double CalculateMaxUserTrackableVelocity()
        {
            // Get input method multiplier from settings and base calculation
            var inputMethod = settings.GameInputMethod;
            double inputMultiplier;
            
            switch (inputMethod)
            {
                case "Keyboard":
                    inputMultiplier = 1.00;    // Baseline (100% effectiveness)
                    break;
                case "Mouse":
                    inputMultiplier = 0.75;    // Slightly reduced due to mouse acceleration challenges
                    break;
                case "Controller":
                    inputMultiplier = 1.00;    // Equal to keyboard effectiveness
                    break;
                default:
                    inputMultiplier = 1.00;    // Default to keyboard
                    break;
            }
            
            // Final calculation: Base (10.0) * Input Method Multiplier * 1.2 (20% challenge factor)
            double baseVelocity = BASE_USER_TRACKABLE_VELOCITY * inputMultiplier;
            // Keyboard and controller give 10 × 1.0 × 1.2 = 12 px. Mouse gives 10 × 0.75 × 1.2 = 9
            // px.
            return baseVelocity * 1.2; // 20% harder to track than nominal speed
        }

        /// <summary>
        /// Check if target is locked-on by center distance (main pointer)
        /// </summary>
        private bool IsMainTargetLockedOn()
        {
            if (MainTarget.Visibility != Visibility.Visible || !isMainPointerVisible)
                return false;

            var targetBounds = GetElementBounds(MainTarget);
            var pointerPosition = GetMainPointerPosition();
            if (!pointerPosition.HasValue)
                return false;

            // Calculate centers
            Point targetCenter = new Point(
                targetBounds.X + targetBounds.Width / 2,
                targetBounds.Y + targetBounds.Height / 2
            );

            Point pointerCenter = new Point(
                pointerPosition.Value.X + MainControlPointer.Width / 2,
                pointerPosition.Value.Y + MainControlPointer.Height / 2
            );
            
            // Calculate center distance
            double distance = Math.Sqrt(Math.Pow(targetCenter.X - pointerCenter.X, 2) + 
                                      Math.Pow(targetCenter.Y - pointerCenter.Y, 2));
            
            // 40px lock-on threshold
            return distance <= MAIN_TARGET_THRESHOLD; //Lock-on threshold
        }

        /// <summary>
        /// Check if azimuth target is locked-on by overlap (pointer)
        /// </summary>
        private bool IsAzimuthTargetLockedOn()
        {
            if (AzimuthTarget.Visibility != Visibility.Visible || !IsAzimuthVisible)
                return false;

            var targetBounds = GetElementBounds(AzimuthTarget);
            var pointerBounds = GetElementBounds(AzimuthPointerBorder);
            
            // Check overlap
            bool verticalOverlap = !(targetBounds.Bottom < pointerBounds.Top || targetBounds.Top > pointerBounds.Bottom);
            if (!verticalOverlap) return false;
            
            // Calculate center distance
            double targetCenterY = targetBounds.Y + targetBounds.Height / 2;
            double pointerCenterY = pointerBounds.Y + pointerBounds.Height / 2;
            double distance = Math.Abs(targetCenterY - pointerCenterY);
            
            // 40px lock-on threshold
            return distance <= AZIMUTH_TARGET_THRESHOLD; // Lock-on threshold
        }

        /// <summary>
        /// Get tracking quality for azimuth axis (0.0 to 1.0)
        /// Based on distance between target center and pointer center
        /// </summary>
        private double GetAzimuthLockQuality()
        {
            var targetBounds = GetElementBounds(AzimuthTarget);
            var pointerBounds = GetElementBounds(AzimuthPointerBorder);

            // Centers
            double targetCenterY = targetBounds.Y + targetBounds.Height / 2;
            double pointerCenterY = pointerBounds.Y + pointerBounds.Height / 2;

            double distance = Math.Abs(targetCenterY - pointerCenterY);
            double maxDistance = AZIMUTH_TARGET_THRESHOLD; // 40px lock threshold
            
            // Map: 0px error -> 1.0, 40px error -> 0.0
            double quality = 1.0 - (distance / maxDistance);
            
            // Clamp between 0 and 1
            if (quality < 0.0) quality = 0.0;
            if (quality > 1.0) quality = 1.0;

            return quality;
        }

        /// <summary>
        /// Get element bounds relative to canvas
        /// </summary>
        private Rect GetElementBounds(FrameworkElement element)
        {
            double left = Canvas.GetLeft(element);
            double top = Canvas.GetTop(element);
            
            // Handle NaN values safely
            if (double.IsNaN(left)) left = 0;
            // An unset canvas position reads as NaN and is treated as 0. The size comes from
            // ActualWidth and ActualHeight, which are 0 before layout.
            if (double.IsNaN(top)) top = 0;
            
            return new Rect(left, top, element.ActualWidth, element.ActualHeight);
        }

        /// <summary>
        /// Get speed configuration for main target based on difficulty and direction type
        /// Returns maxSpeed, minSpeed and variance
        /// </summary>
        private (int maxSpeed, int minSpeed, int variance) GetMainTargetSpeedConfig(SimSingleTGTDifficulty difficulty, bool isDiagonal)
        {
            // Base speed ranges per difficulty; diagonal directions use slightly lower ranges
            int maxBonus = 0;
            int minBonus = 0;

            if (!isDiagonal)
            {
                // Cardinal directions: speed TIER
                switch (difficulty)
                {
                    // Cardinal tiers give a (max, min) speed in px. For example, Easy draws 5 to 8
                    // and VeryHard draws 10 to 12.
                    case SimSingleTGTDifficulty.Easy:
                        return (8 + maxBonus, 5, 1);
                    case SimSingleTGTDifficulty.Moderate:
                        return (10 + maxBonus, 7, 1);
                    case SimSingleTGTDifficulty.Hard:
                        return (11 + maxBonus, 9, 1);
                    case SimSingleTGTDifficulty.VeryHard:
                        return (12 + maxBonus, 10, 1);
                    default:
                        return (8 + maxBonus, 5, 1);
                }
            }
            else
            {
                // Diagonal directions: speed TIER
                switch (difficulty)
                {
                    // Diagonal tiers start one step lower than cardinal ones, for example Easy 4
                    // to 8, because both axes carry the full speed.
                    case SimSingleTGTDifficulty.Easy:
                        return (8 + minBonus, 4, 1);
                    case SimSingleTGTDifficulty.Moderate:
                        return (9 + minBonus, 6, 1);
                    case SimSingleTGTDifficulty.Hard:
                        return (11 + minBonus, 8, 1);
                    case SimSingleTGTDifficulty.VeryHard:
                        return (12 + minBonus, 9, 1);
                    default:
                        return (8 + minBonus, 4, 1);
                }
            }
        }

        /// <summary>
        /// Get speed configuration for azimuth target based on difficulty
        /// Returns up/down speed ranges scaled by a 0.4 rate multiplier
        /// </summary>
        private (int minUpSpeed, int maxUpSpeed, int minDownSpeed, int maxDownSpeed) GetAzimuthSpeedConfig(SimSingleTGTDifficulty difficulty)
        {
            // Per-Session rate adjustment: 0.4×
            double rateMultiplier = 0.4;

            // Input velocities (pixels per frame)
            (int upMin, int upMax, int downMin, int downMax) inputSpeeds;
            
            switch (difficulty)
            {
                case SimSingleTGTDifficulty.Easy:
                    inputSpeeds = (15, 25, -15, -25);
                    break;
                    
                case SimSingleTGTDifficulty.Moderate:
                    inputSpeeds = (25, 35, -25, -35);
                    break;
                    
                case SimSingleTGTDifficulty.Hard:
                    inputSpeeds = (35, 45, -35, -45);
                    break;
                    
                case SimSingleTGTDifficulty.VeryHard:
                    inputSpeeds = (45, 55, -45, -55);
                    break;
                    
                default:
                    inputSpeeds = (15, 25, -15, -25);
                    break;
            }
            
            // Apply 0.4× rate adjustment per-session
            return (
                (int)(inputSpeeds.upMin * rateMultiplier),
                (int)(inputSpeeds.upMax * rateMultiplier),
                (int)(inputSpeeds.downMin * rateMultiplier),
                (int)(inputSpeeds.downMax * rateMultiplier)
            );
        }

        /// <summary>
        /// Check if main target direction is diagonal
        /// </summary>
        private bool IsDirectionDiagonal(MainSingleTGTDirection direction)
        {
            return direction == MainSingleTGTDirection.UpRight ||
                   direction == MainSingleTGTDirection.DownRight ||
                   direction == MainSingleTGTDirection.DownLeft ||
                   direction == MainSingleTGTDirection.LeftUp;
        }

        /// <summary>
        /// Generate velocity vector for specific main target direction
        /// Cardinal directions move along one axis with a small variance on the other;
        /// diagonal directions use equal speed on both axes.
        /// </summary>
        private Point GenerateVelocityForDirection(MainSingleTGTDirection direction, (int maxSpeed, int minSpeed, int variance) config, Random random)
        {
            // Generate base speed within the range
            int baseSpeed = random.Next(config.minSpeed, config.maxSpeed + 1);
            // On cardinal directions the off-axis drift is a whole value from −1 to +1. Diagonals
            // ignore it and use the same speed on both axes.
            int variance = random.Next(-config.variance, config.variance + 1);

            switch (direction)
            {
                case MainSingleTGTDirection.Up:
                    return new Point(variance, baseSpeed);          // Cardinal: vertical primary movement

                case MainSingleTGTDirection.Down:
                    return new Point(variance, -baseSpeed);         // Cardinal: vertical primary movement

                case MainSingleTGTDirection.Left:
                    return new Point(-baseSpeed, variance);         // Cardinal: horizontal primary movement

                case MainSingleTGTDirection.Right:
                    return new Point(baseSpeed, variance);          // Cardinal: horizontal primary movement

                case MainSingleTGTDirection.UpRight:
                    return new Point(baseSpeed, baseSpeed);         // Diagonal: equal speed on both axes

                case MainSingleTGTDirection.DownRight:
                    return new Point(baseSpeed, -baseSpeed);

                case MainSingleTGTDirection.DownLeft:
                    return new Point(-baseSpeed, -baseSpeed);

                case MainSingleTGTDirection.LeftUp:
                    return new Point(-baseSpeed, baseSpeed);

                default:
                    return new Point(variance, baseSpeed);
            }
        }
        #endregion
        #region Statistics (to be sent to the backend)

        /// <summary>
        /// Get current time on target statistics
        /// </summary>
        public (int percentageInteger, double timeElapsed, double timeOnTarget) GetTimeOnTargetStats()
        {
            return (timeOnTargetPercentageInteger, totalGameTimeFloat, totalTimeOnTarget);
        }
        #endregion


        #region Service manager interface (speed, reset, difficulty)

        /// <summary>
        /// Set progression speed - changes the target movement speed mid-session
        /// </summary>
        public void SetProgressionSpeed(ProgressionSpeed speed) {
        }
        /// <summary>
        /// Set custom progression speed with specific multiplier
        /// </summary>
        /// <param name="multiplier"></param>
        public void SetCustomProgressionSpeed(double multiplier) {
        }
        /// <summary>
        /// Set minimum target speed to ensure targets don't get too slow
        /// </summary>
        /// <param name="minSpeed"></param>
        public void SetMinimumTargetSpeed(double minSpeed) {
        }

        /// <summary>
        /// Set maximum speed multiplier to limit how fast targets can accelerate
        /// </summary>
        /// <param name="multiplier"></param>
        public void SetMaxSpeedMultiplier(double multiplier) {
        }

        /// <summary>
        /// Enable aggressive boundary handling to prevent overshoot
        /// </summary>
        /// <param name="enabled"></param>
        public void SetAggressiveBoundaryHandling(bool enabled) {
        }

        /// <summary>
        /// Get current progression settings and difficulty stats
        /// </summary>
        /// <returns></returns>
        public DifficultySettings GetDifficultySettings() {
            return new DifficultySettings();
        }
        #endregion

        #region Unstick assist (optional)
        /// <summary>
        /// Move visible targets back to the screen center and give them a fixed velocity
        /// </summary>
        public void ForceUnstickTargets()
        {
            if (isGameActive)
            {
                // Center + apply a fixed push
                if (MainTarget.Visibility == Visibility.Visible)
                {
                    double centerX = 800.0 - (MainTarget.Width * 0.5);
                    double centerY = 500.0 - (MainTarget.Height * 0.5);
                    Canvas.SetLeft(MainTarget, centerX);
                    Canvas.SetTop(MainTarget, centerY);
                    mainTargetVelocity = new Point(3.0, 2.5);

                }

                if (AzimuthTarget.Visibility == Visibility.Visible)
                {
                    double centerY = 500.0 - (AzimuthTarget.Height * 0.5);
                    Canvas.SetTop(AzimuthTarget, centerY);
                    azimuthTargetVelocity = new Point(0, 2.0);
                }
                System.Diagnostics.Debug.WriteLine("[UNSTICK] Forced center reset");
            }
        }
        #endregion

        #region Reset methods

        public void ResetTargetSystem()
        {
            if (unifiedMainTargetSystem != null && unifiedAzimuthTargetSystem != null)
            {
                var newMainBounds = CalculateMainTargetMovementBounds();
                var newAzimuthBounds = CalculateAzimuthTargetMovementBounds();
                var mainStart = new Point((newMainBounds.Left + newMainBounds.Right) / 2, (newMainBounds.Top + newMainBounds.Bottom) / 2);
                // The start X passed here has no visible effect, because the azimuth target's left
                // is always set to the fixed 76 px column when it is drawn.
                var azimuthStart = new Point(100.0, (newAzimuthBounds.Top + newAzimuthBounds.Bottom) / 2);
                unifiedMainTargetSystem.Reset(mainStart);
                unifiedAzimuthTargetSystem.Reset(azimuthStart);
                reversalCoordinator?.Reset();
            }
        }
        #endregion

        #region Result Calculation and Send

        /// <summary>
        /// Calculate and update time-on-target percentage
        /// </summary>
        private void CalculateTimeOnTGTRatio()
        {
            if (totalGameTimeFloat > 0)
            {
                // Same truncating formula as the live update, recalculated so the final value uses
                // the final totals.
                int percentage = (int)((totalTimeOnTarget / totalGameTimeFloat) * 100.0);
                timeOnTargetPercentageInteger = percentage;
            }
            else
            {
                timeOnTargetPercentageInteger = 0;
            }
        }

        /// <summary>
        /// Calculate target bias ratios from tracking stats.
        /// Only combo mode produces azimuth/main bias percentages; all other modes send zeros.
        /// </summary>
        private void CalculateTargetBiasRatios()
        {
            // Only valid if the practice mode was combo, which features azimuth and main TGT bias percentages.
            if (selectedTrainingMode != RCTrainingMode.Combo)
            {
                azimuthTargetingCounterToBeSent = 0;
                mainTargetingCounterToBeSent = 0;
                targetBiasDifferenceToBeSent = 0;
                return;
            }

            // A main-axis lock is counted even while the azimuth axis is not locked, and the
            // reverse. The two counters can therefore add up to more than the run time.
            double totalTargetingTime = azimuthTargetingCounter + mainTargetingCounter;
            
            // Avoid division by zero
            if (totalTargetingTime <= 0)
            {
                azimuthTargetingCounterToBeSent = 0;
                mainTargetingCounterToBeSent = 0;
                targetBiasDifferenceToBeSent = 0;
                return;
            }

            // Calculate ratios as percentages (0-100 scale)
            double azimuthRatio = (azimuthTargetingCounter / totalTargetingTime) * 100.0;
            double mainRatio = (mainTargetingCounter / totalTargetingTime) * 100.0;
            
            // Normalize to sum to exactly 100
            azimuthRatio = (int)Math.Round(azimuthRatio);
            mainRatio = (int)Math.Round(mainRatio);

            double currentSum = azimuthRatio + mainRatio;

            // If the two rounded shares do not add up to 100, the larger share takes the whole
            // difference. The pair sent therefore always totals 100.
            if (Math.Abs(currentSum - 100) > 0.1)
            {
                double adjustment = 100 - currentSum;
                if (azimuthRatio > mainRatio)
                {
                    azimuthRatio += adjustment;
                }
                else
                {
                    mainRatio += adjustment;
                }
            }

            // Assign to class fields
            azimuthTargetingCounterToBeSent = (int)azimuthRatio;
            mainTargetingCounterToBeSent = (int)mainRatio;
            // The bias difference is the absolute gap between the two shares. For example, 33 and
            // 67 give 34, and an even 50/50 split gives 0.
            targetBiasDifferenceToBeSent = Math.Abs(azimuthTargetingCounterToBeSent - mainTargetingCounterToBeSent);
        }
        #endregion

        #region Handling test completion

        /// <summary>
        /// Create game data object for backend processing.
        /// This method is called by <see cref="HandleTestComplete"/> before invoking the completion callback.
        /// </summary>
        /// <returns>An <see cref="RCGameData"/> containing the session results.</returns>
        private RCGameData CreateGameData()
        {
            // Calculate final statistics
            CalculateTimeOnTGTRatio();
            CalculateTargetBiasRatios();
            
            // Get controller name or input method
            string controllerName = "No Controller Used";
            if (controllerIntegration?.IsControllerConnected == true)
            {
                controllerName = controllerIntegration.ActiveProfileName;
            }
            else if (settings.GameInputMethod == "Mouse")
            {
                controllerName = "Mouse";
            }
            else
            {
                controllerName = "Keyboard";
            }
            
            // Determine if DLT was actually functional
            bool isDLTFunctional = wasDLTActuallyFunctional && dltIntegration != null;
            RCDLTListeningSummary? listeningSummary = null;
            
            // Get DLT score only if it was functional
            double dltScore = 0.0;
            string dltTargetEarString = "Random";
            int? dltLeftEarScorePercent = null;
            int? dltRightEarScorePercent = null;

            if (isDLTFunctional && dltIntegration != null)
            {
                dltScore = dltIntegration.GetScorePercentage();
                (dltLeftEarScorePercent, dltRightEarScorePercent) = dltIntegration.GetPerEarScorePercentages();
                if (actualDLTTargetEar.HasValue)
                {
                    dltTargetEarString = actualDLTTargetEar.Value == RCPreferredTargetEar.Left ? "Left" : "Right";
                }

                // The listening summary uses the session's sound interval when it is positive, and
                // falls back to the settings value otherwise.
                if (sessionOptions?.EnableFullModeEarSwitching == true)
                {
                    listeningSummary = dltIntegration.CreateListeningSummarySnapshot(
                        sessionOptions.SoundIntervalSeconds > 0
                            ? sessionOptions.SoundIntervalSeconds
                            : settings.SoundIntervalSeconds);
                }
            }

            return new RCGameData
            {
                // Session identification
                TestUUID = Guid.NewGuid(),
                DateTaken = DateTime.Now,
                ControllerType = controllerName,
                
                // Test type indication
                IsSingleTGT = true,  // Current game is single target
                
                // Score placeholder (calculated later)
                SingleTGTScore = 0,

                PassByTGT = 0,

                // Statistics to be sent for the backend
                TimeOnTGTPercentageInteger = timeOnTargetPercentageInteger,
                TimeUsed = (int)totalGameTimeFloat,
                FlightDirectorUsed = EffectiveFlightDirectorEnabled &&
                    (AzimuthFlightDirectorArrow.Visibility == Visibility.Visible ||
                    MainFlightDirectorArrow.Visibility == Visibility.Visible),
                TrainingMode = selectedTrainingMode,
                TargetBiasAzimuth = selectedTrainingMode == RCTrainingMode.Combo ? azimuthTargetingCounterToBeSent : null,
                TargetBiasMain = selectedTrainingMode == RCTrainingMode.Combo ? mainTargetingCounterToBeSent : null,
                TargetBiasDifference = selectedTrainingMode == RCTrainingMode.Combo ? targetBiasDifferenceToBeSent : null,

                // Emergency system data
                IsEmergencyDataAvailable = hasEmergencyRun && currentEmergency.HasValue,
                EmergencyReactionTime = emergencyReactionTimeSeconds,
                WasEmergencyResponseCorrect = wasEmergencyResponseCorrect,
                EmergencyPresented = currentEmergency?.ToString() ?? "None",
                EmergencySessionResults = new List<RCFullModeEmergencySessionResult>(completedEmergencySessions),

                // DLT data (only if functional)
                IsDLTDataAvailable = isDLTFunctional,
                DLTScore = dltScore,
                DLTSoundIntervals = settings.SoundIntervalSeconds,
                DLTDisplayScoreDuringTest = EffectiveDisplayScoreDuringTest,
                DLTDisplayDesiredTGTEar = EffectiveDisplayDesiredTGTEar,
                DLTTargetEar = dltTargetEarString,
                DLTLeftEarScorePercent = dltLeftEarScorePercent,
                DLTRightEarScorePercent = dltRightEarScorePercent,
                ListeningBlockData = listeningSummary
            };
        }
        #endregion
        /// <summary>
        /// Handle test completion and switch to results phase
        /// </summary>
        private void HandleTestComplete()
        {
            var gameData = CreateGameData();
            onTestComplete?.Invoke(gameData);
        }
    }
}
