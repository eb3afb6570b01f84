/*
 * Hosts a DLT test run inside a fixed 1600 by 1000 bezel layout, tying the GameHost engine to
 * timers, score readouts, target-ear labels, a break screen and a leave dialog. The constructors
 * build the timers and bezel buttons, then the async InitializeGame chooses the ear, connects
 * controller input and host callbacks, and starts session 1. In full training mode,
 * fullModeOrchestrator tracks two sessions: the host's session-complete callback records session 1
 * and shows DLTBreakView, the break's callback starts session 2, and the host's test-complete
 * callback records session 2 and reports the combined rows. EndFullRun sends a single summary
 * however a full run stops: completed, left through the dialog, interrupted by unload, or
 * abandoned after a controller loss. Loaded and Unloaded attach and detach the window activation,
 * key and pointer hooks that keep input flowing to GameHost.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Input;
using QuadeLia.Controllers.Services;
using QuadeLia.Models;
using QuadeLia.Services;
using Windows.UI;
using QuadeLia.Views.Tests;
using QuadeLia.Views.Tests.PBM.UAVSimulator.Services;
using QuadeLia.Views.Tests.PBM.DLTSimulator;
using QuadeLia.Views.Tests.PBM.DLTSimulator.Models;
using QuadeLia.Views.Tests.PBM.DLTSimulator.Services;

namespace QuadeLia.Views
{
    public sealed partial class DLTGameView : UserControl
    {
        /// <summary>
        /// Design size of the view. SetupBorderButtons uses these two values to work out how many
        /// bezel buttons fit along each edge.
        /// </summary>
        private const double FIXED_WIDTH = 1600;
        private const double FIXED_HEIGHT = 1000;
        /// <summary>
        /// Bezel button side length and the gap after each button. Together they set the 120-unit
        /// pitch used in the button-count formula.
        /// </summary>
        private const double BASE_BUTTON_SIZE = 55;
        private const double BORDER_OFFSET_DISTANCE = 10;
        private const double BUTTON_SPACING = 65;
        private const double TOP_BORDER_HEIGHT = 50;
        private const double RIGHT_BORDER_WIDTH = 47;
        /// <summary>
        /// Startup delays in milliseconds that StartGameplaySession passes to GameHost.StartGame
        /// before audio begins.
        /// </summary>
        private const int PreAudioDelayAfterMenuCountdownMs = 400;
        private const int PreAudioDelayAfterBreakCountdownMs = 400;
        /// <summary>
        /// Padding that keeps break-screen content clear of the 50-unit top strip and the 47-unit
        /// right strip when ApplyBreakHostContentInset is called with true.
        /// </summary>
        private static readonly Thickness BreakHostContentInset = new Thickness(0, TOP_BORDER_HEIGHT, RIGHT_BORDER_WIDTH, 0);

        private readonly Action onBackPressed;
        /// <summary>
        /// Receives the score rows and, for full runs only, the combined two-session data.
        /// Single-session runs pass null as the second argument.
        /// </summary>
        private readonly Action<List<DLTScoreData>, DLTFullModeData> onTestComplete;
        /// <summary>
        /// Only the four-argument constructor sets this, so EndFullRun invokes it
        /// null-conditionally.
        /// </summary>
        private readonly Action<DLTFullRunSummary> onFullRunEnded;
        /// <summary>
        /// Latches true the first time EndFullRun reports a full run. Later calls from unload,
        /// return-to-menu or the leave dialog then send nothing.
        /// </summary>
        private bool fullRunEnded;
        private DLTSettings settings;
        private SoundManager soundManager;
        
        // Border button components
        private List<Button> topLSKButtonsList = new List<Button>();
        private List<Button> rightLSKButtonsList = new List<Button>();

        // Game timer components
        private DispatcherTimer gameTimer;
        /// <summary>
        /// One-second ticker that drives the session countdown overlay in OnSessionCountdownTick.
        /// </summary>
        private DispatcherTimer sessionCountdownTimer;
        /// <summary>
        /// Reference point for the on-screen countdown. ResumeRunAfterLeaveDialog moves it forward
        /// by the paused time.
        /// </summary>
        private DateTime startTime;
        /// <summary>
        /// True only while a session is running and not paused. It gates timer ticks, the
        /// controller-loss popup and the leave-dialog pause.
        /// </summary>
        private bool isGameActive = false;
        private bool isFullTrainingRun;
        /// <summary>
        /// Session length in seconds. Full runs take it from DLTFullProfile; single runs take it
        /// from settings.TimeForGame.
        /// </summary>
        private int activeSessionDurationSeconds;
        private int sessionCountdownValue = 5;
        
        // Target Ear components
        private PreferredTGTEar targetEar = PreferredTGTEar.Left;
        private bool showTargetEar = true;
        private DispatcherTimer targetEarDisplayTimer;
        /// <summary>
        /// Ear chosen by the caller of the four-argument constructor. It stays null with the
        /// two-argument constructor, so InitializeGame falls back to Random or to settings.
        /// </summary>
        private PreferredTGTEar? injectedTargetEar;

        // Score components
        private int correctCount = 0;
        private int totalCount = 0;
        private bool showScore = false;

        // Controller Integration
        private ControllerManager? controllerManager;
        private DLTControllerIntegration? controllerIntegration;
        private readonly DLTFullModeOrchestrator fullModeOrchestrator = new();
        /// <summary>
        /// Guards HandleBackNavigationRequestAsync so a second back request while the dialog is up
        /// is ignored instead of opening another dialog.
        /// </summary>
        private bool isLeaveRunDialogOpen;
        /// <summary>
        /// The break screen currently shown, if any. The leave dialog uses it to pause and resume
        /// the break's own timers.
        /// </summary>
        private DLTBreakView? activeBreakView;
        /// <summary>
        /// Set only when the leave dialog paused live gameplay, so ResumeRunAfterLeaveDialog
        /// restarts only what it stopped.
        /// </summary>
        private bool pauseGameplayForLeaveDialog;
        private DateTime? leaveDialogGameplayPausedAt;

        // Main window whose activation and key events are hooked while this view is loaded.
        private Microsoft.UI.Xaml.Window? mainWindow;

        /// <summary>
        /// Constructor for single runs without a summary callback. Setup order matters: timers must
        /// exist before InitializeGame, which runs asynchronously and reaches StartGame, which
        /// starts gameTimer.
        /// </summary>
        public DLTGameView(Action onBackPressed, Action<List<DLTScoreData>, DLTFullModeData> onTestComplete)
        {
            InitializeComponent();
            this.onBackPressed = onBackPressed;
            this.onTestComplete = onTestComplete;
            this.settings = DLTSettings.Instance;
            this.soundManager = SoundManager.Instance;

            // Initialize controller manager
            controllerManager = ControllerManager.Instance;
            
            // Creates gameTimer before InitializeGame can call StartGame. Without it,
            // gameTimer.Start would hit a null field.
            InitializeTimers();
            SetupFixedLayout();
            InitializeGame();
            this.Loaded += OnLoaded;
            this.Unloaded += OnUnloaded;
        }

        /// <summary>
        /// Constructor for callers that pick the target ear and want a DLTFullRunSummary when a
        /// full run ends. It sets targetEar here too, but InitializeGame overwrites it with the
        /// final choice.
        /// </summary>
        public DLTGameView(
            Action onBackPressed,
            Action<List<DLTScoreData>, DLTFullModeData> onTestComplete,
            Action<DLTFullRunSummary> onFullRunEnded,
            PreferredTGTEar selectedTargetEar)
        {
            InitializeComponent();
            this.onBackPressed = onBackPressed;
            this.onTestComplete = onTestComplete;
            this.onFullRunEnded = onFullRunEnded;
            // Kept separately from targetEar because InitializeGame reads this nullable value to
            // decide whether to use the caller's ear or fall back.
            injectedTargetEar = selectedTargetEar;
            targetEar = selectedTargetEar;
            this.settings = DLTSettings.Instance;
            this.soundManager = SoundManager.Instance;

            controllerManager = ControllerManager.Instance;

            InitializeTimers();
            SetupFixedLayout();
            InitializeGame();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        /// <summary>
        /// Sizes the top and right bezel strips and offsets the two LSK button rows, then fills
        /// them with buttons.
        /// </summary>
        private void SetupFixedLayout()
        {
            // Apply requested OUTER canvas margins
            TopBorder.Height = TOP_BORDER_HEIGHT;
            // The top strip stops 46 units short of the right edge, so it does not run under the
            // 47-wide right strip.
            TopBorder.Margin = new Thickness(0, 0, 46, 0);
            
            // Right Border: 47 width
            RightBorder.Width = RIGHT_BORDER_WIDTH;
            // Inner fill: height minus top strip
            RightBorderInner.Margin = new Thickness(0, RIGHT_BORDER_WIDTH, 0, 0);
            
            // Setup top border LSK buttons
            double topLSKTopMargin = -15;
            TopLSKButtons.Margin = new Thickness(BORDER_OFFSET_DISTANCE, topLSKTopMargin, 0, 0);
            
            // Setup right border LSK buttons
            double rightLSKTopMargin = 60 ;
            double rightLSKLeftMargin = 1563;
            RightLSKButtons.Margin = new Thickness(rightLSKLeftMargin, rightLSKTopMargin, 0, 0);
            
            // Create LSK buttons for both borders
            SetupBorderButtons();
        }

        /// <summary>
        /// Creates the three DispatcherTimers. Their ticks run on the UI thread, so handlers can
        /// touch controls directly.
        /// </summary>
        private void InitializeTimers()
        {
            // Main timer for game logic
            gameTimer = new DispatcherTimer();
            // At 100 ms the mm:ss countdown updates at most a tenth of a second late.
            gameTimer.Interval = TimeSpan.FromMilliseconds(100); // 100ms resolution for tenths of seconds
            gameTimer.Tick += OnGameTimerTick;
            
            // Target Ear display timer (5 seconds)
            targetEarDisplayTimer = new DispatcherTimer();
            targetEarDisplayTimer.Interval = TimeSpan.FromSeconds(5);
            targetEarDisplayTimer.Tick += OnTargetEarDisplayTimerTick;

            sessionCountdownTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            sessionCountdownTimer.Tick += OnSessionCountdownTick;
        }

        /// <summary>
        /// Rebuilds both bezel button rows from scratch. The lists are cleared together with the
        /// controls so each list always mirrors what is shown.
        /// </summary>
        private void SetupBorderButtons()
        {
            // Clear existing buttons
            TopLSKButtons.Items.Clear();
            RightLSKButtons.Items.Clear();
            topLSKButtonsList.Clear();
            rightLSKButtonsList.Clear();

            // Calculate optimal button layout
            double buttonSize = BASE_BUTTON_SIZE;
            double buttonSpacing = BUTTON_SPACING;
            double borderOffsetDistance = BORDER_OFFSET_DISTANCE; // Distance from top of screen
            // Width left for the top row after margins on both sides and the right strip: 1600 -
            // 20 - 47 = 1533.
            double availableHorizontalWidth = FIXED_WIDTH - (borderOffsetDistance * 2) - RIGHT_BORDER_WIDTH; // Subtract the right border width
            double totalButtonWithSpacing = buttonSize + buttonSpacing;

            // Top LSK buttons (horizontal)
            int maxTopButtons = Math.Max(1, (int)((availableHorizontalWidth + buttonSpacing) / totalButtonWithSpacing));
            for (int i = 0; i < maxTopButtons; i++)
            {
                var button = new Button
                {
                    Style = (Style)Resources["MFDLSKButtonStyle"],
                    Width = buttonSize,
                    Height = buttonSize,
                    Margin = new Thickness(0, 0, buttonSpacing, 0) // No margin moving - buttons positioned by container
                };
                Grid.SetColumn(button, i);
                
                // Rotate each button around its center
                double center = buttonSize / 2;
                // Each top button is turned -90 degrees about its own centre (27.5, 27.5), so it
                // rotates in place without moving.
                button.RenderTransform = new Microsoft.UI.Xaml.Media.RotateTransform { Angle = -90, CenterX = center, CenterY = center };
                topLSKButtonsList.Add(button);
                TopLSKButtons.Items.Add(button);
            }

            // Right LSK buttons (vertical)
            double availableVerticalHeight = (FIXED_HEIGHT - TOP_BORDER_HEIGHT) - (borderOffsetDistance * 2); // Top border height is 50
            double totalButtonWithSpacingForVertical = buttonSize + buttonSpacing;
            
            // Same fit rule as the top row: (930 + 65) / 120 = 8.29, truncated to 8 buttons.
            int maxRightButtons = Math.Max(1, (int)((availableVerticalHeight + buttonSpacing) / totalButtonWithSpacingForVertical));
            for (int i = 0; i < maxRightButtons; i++)
            {
                var button = new Button
                {
                    Style = (Style)Resources["MFDLSKButtonStyle"],
                    Width = buttonSize,
                    Height = buttonSize,
                    Margin = new Thickness(0, 0, 0, buttonSpacing) // No margin moving - buttons positioned by container
                };
                rightLSKButtonsList.Add(button);
                RightLSKButtons.Items.Add(button);
            }
        }

        /// <summary>
        /// Async void entry point called from the constructor. Any exception, including one
        /// rethrown from InitializeMonoGameHost, ends here and shows a failure message.
        /// LoadingOverlay is collapsed only after host setup succeeds, so it stays visible on
        /// failure.
        /// </summary>
        private async void InitializeGame()
        {
            try
            {
                isFullTrainingRun = settings.IsFullTrainingMode;
                // In full mode the per-session length comes from the profile, not from the user's
                // single-run time setting.
                activeSessionDurationSeconds = isFullTrainingRun
                    ? DLTFullProfile.EffectiveSecondsPerSession
                    : settings.TimeForGame;

                if (isFullTrainingRun)
                {
                    // A full run with no injected ear passes Random to the orchestrator, which
                    // then reports the concrete first ear through CurrentSessionFirstEar.
                    var fullModeEar = injectedTargetEar ?? PreferredTGTEar.Random;
                    fullModeOrchestrator.StartNewRun(fullModeEar);
                    targetEar = fullModeOrchestrator.CurrentSessionFirstEar;
                }
                else
                {
                    // Single runs resolve Random here: random.Next(2) yields 0 or 1, which is cast
                    // to whichever PreferredTGTEar members hold those values.
                    targetEar = injectedTargetEar ?? settings.GetRandomPreferredTGTEar();
                    if (targetEar == PreferredTGTEar.Random)
                    {
                        var random = new Random();
                        targetEar = (PreferredTGTEar)random.Next(2);
                    }
                }

                UpdateTargetEarDisplay();

                // Initialize score display (hidden during game)
                showScore = false;
                ScoreContainer.Visibility = Visibility.Collapsed;

                // Only show target ear panel if the setting is enabled (disabled in full mode)
                showTargetEar = !isFullTrainingRun && settings.DisplayDesiredTGTEar;

                await InitializeMonoGameHost();

                // Hide loading overlay and start game
                LoadingOverlay.Visibility = Visibility.Collapsed;

                StartGame();
            }
            catch (Exception)
            {
                LoadingText.Text = "Failed to initialize game";
            }
        }

        /// <summary>
        /// Creates the controller integration once, then installs every GameHost callback. It must
        /// finish before StartGame, because the callbacks route session and test completion back
        /// into this view.
        /// </summary>
        private async Task InitializeMonoGameHost()
        {
            try
            {
                // Initialize controller integration first
                if (controllerIntegration == null)
                {
                    // Created only when the field is null. OnUnloaded disposes it and clears the
                    // field, so a later load builds a fresh instance.
                    controllerIntegration = new DLTControllerIntegration();
                    await controllerIntegration.InitializeAsync();
                    
                    // Subscribe to controller disconnection
                    controllerIntegration.ControllerDisconnected += OnControllerDisconnected;
                }

                // Set controller integration on DLTMonoGame host
                GameHost.ControllerIntegration = controllerIntegration;

                // Configure DLTMonoGame callbacks
                GameHost.OnBackPressed = () =>
                {
                    // The back request is enqueued on this view's dispatcher queue rather than
                    // handled inside the host callback. The discard drops the returned task.
                    DispatcherQueue.TryEnqueue(() => _ = HandleBackNavigationRequestAsync());
                };

                GameHost.OnSessionComplete = HandleSessionComplete;
                GameHost.OnEarSwitchAnnouncement = PlayEarSwitchAnnouncement;
                // In full mode this fires after session 2 and goes to the two-session wrap-up.
                // Otherwise the single run ends here, with null full-mode data.
                GameHost.OnTestComplete = (scoreData) =>
                {
                    if (isFullTrainingRun)
                    {
                        HandleFullModeFinalSessionComplete(scoreData);
                        return;
                    }

                    StopGame();
                    onTestComplete?.Invoke(scoreData, null);
                };

                // GameHost reports running totals. They are copied into fields so
                // UpdateScoreDisplay can redraw both readouts.
                GameHost.OnUpdateScore = (correct, total) =>
                {
                    correctCount = correct;
                    totalCount = total;
                    UpdateScoreDisplay();
                };
                
                GameHost.OnAudioStarted = () =>
                {
                    // Audio started - nothing specific needed for DRT
                };

                // Give some time for the host to initialize
                await Task.Delay(100);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Full runs begin with session 1 as non-final, so the host raises OnSessionComplete for
        /// the break. Single runs start their only session as final.
        /// </summary>
        private void StartGame()
        {
            if (isFullTrainingRun)
            {
                StartGameplaySession(sessionNumber: 1, isFinalSession: false);
                return;
            }

            StartGameplaySession(sessionNumber: 1, isFinalSession: true);
        }

        /// <summary>
        /// Starts one timed session. It resets counters and start time, sets up overlay visibility,
        /// starts the countdown ticker and hands ear, length and flags to GameHost.StartGame. It is
        /// called for session 1 and again for session 2 after the break.
        /// </summary>
        private void StartGameplaySession(int sessionNumber, bool isFinalSession)
        {
            if (isFullTrainingRun)
            {
                // Each full-mode session takes its starting ear from the orchestrator, so session
                // 2 can start on a different ear than session 1.
                targetEar = fullModeOrchestrator.CurrentSessionFirstEar;
                UpdateTargetEarDisplay();
            }

            correctCount = 0;
            totalCount = 0;
            UpdateScoreDisplay();

            isGameActive = true;
            // startTime is set right before gameTimer starts, so the first tick shows close to the
            // full session length.
            startTime = DateTime.Now;
            
            // Show timer container during gameplay
            TimerContainer.Visibility = Visibility.Visible;

            // The percent readout is never shown in full mode; in single runs it follows
            // settings.DisplayDRTScore.
            bool showDrtScorePercent = !isFullTrainingRun && settings.DisplayDRTScore;
            if (ScorePercentContainer != null)
            {
                ScorePercentContainer.Visibility = showDrtScorePercent ? Visibility.Visible : Visibility.Collapsed;
            }

            if (GameTargetEarContainer != null)
            {
                GameTargetEarContainer.Visibility = showTargetEar ? Visibility.Visible : Visibility.Collapsed;
                // The ear label sits lower (160 instead of 105) when the percent readout is
                // visible above it.
                int targetEarTopMargin = showDrtScorePercent ? 160 : 105;
                GameTargetEarContainer.Margin = new Thickness(0, targetEarTopMargin, 0, 0);
            }

            gameTimer.Start();

            // Tell MonoGame to start the game (begins 400ms pre-break through session length)
            bool isTwoSessionRun = isFullTrainingRun;
            int preAudioDelayMs = isFullTrainingRun
                ? (sessionNumber == 2
                    ? PreAudioDelayAfterMenuCountdownMs
                    : PreAudioDelayAfterBreakCountdownMs)
                : PreAudioDelayAfterMenuCountdownMs;

            GameHost?.StartGame(
                targetEar,
                TimeSpan.FromSeconds(activeSessionDurationSeconds),
                fullModeEarSwitching: isTwoSessionRun,
                isFinalSession,
                preAudioStartupDelayMs: preAudioDelayMs);
        }

        /// <summary>
        /// Runs when GameHost finishes a non-final session. Single runs have none and return at
        /// once. The completed session is recorded with the host's switch counts (0 if the host is
        /// missing), then the orchestrator decides the next phase.
        /// </summary>
        private void HandleSessionComplete(List<DLTScoreData> sessionScores)
        {
            if (!isFullTrainingRun)
            {
                return;
            }

            int completedSession = fullModeOrchestrator.CurrentSessionNumber;
            fullModeOrchestrator.RecordSessionResult(
                completedSession,
                sessionScores,
                GameHost?.CurrentSwitchCount ?? 0,
                GameHost?.CurrentSwitchesToLeft ?? 0,
                GameHost?.CurrentSwitchesToRight ?? 0,
                activeSessionDurationSeconds);

            // Session 1 -> break -> session 2
            if (fullModeOrchestrator.AdvanceAfterSessionComplete() != DLTFullModePhase.Break)
            {
                return;
            }

            // StopGame runs before the break UI so the countdown and overlays are not left running
            // behind the break screen.
            StopGame();
            ShowBreakBetweenSessions();
        }

        /// <summary>
        /// Puts the orchestrator into Break, hides the bezel and simulator controls, and mounts a
        /// new DLTBreakView for session 2. Its completion callback is enqueued on the dispatcher so
        /// OnBreakReadyForSession2 runs on the UI thread.
        /// </summary>
        private void ShowBreakBetweenSessions()
        {
            fullModeOrchestrator.BeginBreak();
            // Hide simulator overlay controls while the break screen is shown.
            SetSimulatorControlsVisibleForBreak(isBreakActive: true);

            // Build break screen
            SetMfdBezelVisible(false);
            // Clears any earlier break view so only one is ever hosted.
            BreakHost.Children.Clear();
            ApplyBreakHostContentInset(useInset: false);
            activeBreakView = new DLTBreakView(
                nextSessionNumber: 2,
                onBreakComplete: () => DispatcherQueue.TryEnqueue(OnBreakReadyForSession2));

            BreakHost.Children.Add(activeBreakView);
            BreakHost.Visibility = Visibility.Visible;

            // Stop routing DLT input while the break screen is up.
            controllerIntegration?.StopDLTInput();
        }

        /// <summary>
        /// Tears down the break screen and restores the bezel and controls before session 2 starts,
        /// so GameHost is visible again when it resumes rendering and takes focus.
        /// </summary>
        private void OnBreakReadyForSession2()
        {
            // Tear down break screen before starting session 2
            BreakHost.Visibility = Visibility.Collapsed;
            BreakHost.Children.Clear();
            activeBreakView = null;
            ApplyBreakHostContentInset(useInset: false);
            SetMfdBezelVisible(true); // restore before main gameplay returns so game renders inside bezel
            SetSimulatorControlsVisibleForBreak(isBreakActive: false);

            // Move past Break into gameplay phase.
            fullModeOrchestrator.EndBreakAndStartSession2();

            // Start session 2 directly - no 5-second pause between break and simulator
            StartGameplaySession(sessionNumber: 2, isFinalSession: true);

            // Re-arm polling and input routing in the same order as session 1 startup.
            _ = DispatcherQueue.TryEnqueue(() => RearmGameplayInputAfterBreak());
        }

        /// <summary>
        /// Reverses what the break switched off: controller polling, DLT input routing, the host's
        /// activation state and keyboard focus, in that order.
        /// </summary>
        private void RearmGameplayInputAfterBreak()
        {
            controllerManager?.EnsurePollingActive();
            controllerIntegration?.StartDLTInput();
            GameHost?.HandleWindowActivated();
            RestoreKeyboardFocusToGameHost();
        }

        /// <summary>
        /// Shows a 5-second overlay for session 2 of 2 and starts the one-second ticker.
        /// </summary>
        private void StartSessionCountdown(int sessionNumber)
        {
            sessionCountdownValue = 5;
            SessionCountdownNumberText.Text = sessionCountdownValue.ToString();
            SessionCountdownStatusText.Text = $"Session {sessionNumber} of {2}";
            SessionCountdownOverlay.Visibility = Visibility.Visible;
            sessionCountdownTimer.Start();
        }

        /// <summary>
        /// Counts down one step per second and beeps on each visible number. For example, 5 goes to
        /// 4, 3, 2, 1 with a beep each; the fifth tick reaches 0, hides the overlay and starts
        /// session 2 as the final session.
        /// </summary>
        private void OnSessionCountdownTick(object sender, object e)
        {
            sessionCountdownValue--;

            if (sessionCountdownValue > 0)
            {
                SessionCountdownNumberText.Text = sessionCountdownValue.ToString();
                soundManager.PlayBeep();
                return;
            }

            sessionCountdownTimer.Stop();
            SessionCountdownOverlay.Visibility = Visibility.Collapsed;
            StartGameplaySession(sessionNumber: 2, isFinalSession: true);
        }

        /// <summary>
        /// Wraps up a full run after session 2. It records the session, advances the orchestrator,
        /// builds the combined data, and reports it through both EndFullRun and onTestComplete. If
        /// BuildFinalDataIfCompleted returns null, both fall back to session 2's rows alone.
        /// </summary>
        private void HandleFullModeFinalSessionComplete(List<DLTScoreData> sessionScores)
        {
            int session2 = 2;
            fullModeOrchestrator.RecordSessionResult(
                session2,
                sessionScores,
                GameHost?.CurrentSwitchCount ?? 0,
                GameHost?.CurrentSwitchesToLeft ?? 0,
                GameHost?.CurrentSwitchesToRight ?? 0,
                activeSessionDurationSeconds);

            fullModeOrchestrator.AdvanceAfterSessionComplete();
            var fullModeData = fullModeOrchestrator.BuildFinalDataIfCompleted();

            // EndFullRun runs before FinishRun, while the orchestrator still holds the run, and
            // sets fullRunEnded so later unload handling does not send a second summary.
            EndFullRun("completed", fullModeData?.AllScoreRows ?? sessionScores);
            fullModeOrchestrator.FinishRun();
            StopGame();
            onTestComplete?.Invoke(fullModeData?.AllScoreRows ?? sessionScores, fullModeData);
        }

        /// <summary>
        /// Sends exactly one DLTFullRunSummary per full run. With no explicit rows, it gathers the
        /// orchestrator's recorded rows, plus a snapshot of the live session's rows when the run
        /// was stopped mid-session. For example, leaving during session 2 reports session 1's rows
        /// together with session 2's partial rows.
        /// </summary>
        private void EndFullRun(string endReason, List<DLTScoreData>? completedRows = null)
        {
            if (!isFullTrainingRun || fullRunEnded)
            {
                return;
            }

            fullRunEnded = true;
            var rows = completedRows;
            if (rows == null)
            {
                rows = fullModeOrchestrator.RecordedScoreRows();
                if (fullModeOrchestrator.IsInGameplayPhase)
                {
                    rows.AddRange(GameHost?.SnapshotScoreRows() ?? new List<DLTScoreData>());
                }
            }

            onFullRunEnded?.Invoke(DLTFullRunSummary.Build(endReason, rows));
        }

        private void PlayEarSwitchAnnouncement(PreferredTGTEar ear)
        {
        }

        /// <summary>
        /// Hides GameHost, both LSK rows and the back button while the break is up, and shows them
        /// again afterwards. The null checks allow calls when these controls are not available.
        /// </summary>
        private void SetSimulatorControlsVisibleForBreak(bool isBreakActive)
        {
            Visibility breakVisibility = isBreakActive ? Visibility.Collapsed : Visibility.Visible;
            if (GameHost != null)
            {
                GameHost.Visibility = breakVisibility;
            }

            if (TopLSKButtons != null)
            {
                TopLSKButtons.Visibility = breakVisibility;
            }

            if (RightLSKButtons != null)
            {
                RightLSKButtons.Visibility = breakVisibility;
            }

            if (NavigationBackButton != null)
            {
                NavigationBackButton.Visibility = breakVisibility;
            }
        }

        private void ApplyBreakHostContentInset(bool useInset)
        {
            BreakHost.Padding = useInset ? BreakHostContentInset : new Thickness(0);
        }

        private void SetMfdBezelVisible(bool isVisible)
        {
            Visibility bezelVisibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
            if (TopBorder != null)
            {
                TopBorder.Visibility = bezelVisibility;
            }

            if (RightBorder != null)
            {
                RightBorder.Visibility = bezelVisibility;
            }
        }

        /// <summary>
        /// Ends gameplay timing and hides every in-game overlay. It does not stop GameHost itself;
        /// callers that need the engine paused call PauseGame separately.
        /// </summary>
        private void StopGame()
        {
            isGameActive = false;

            // Stop timers
            gameTimer.Stop();
            targetEarDisplayTimer.Stop();

            // Hide game elements
            TargetEarPanel.Visibility = Visibility.Collapsed;
            TimerContainer.Visibility = Visibility.Collapsed;
            ScoreContainer.Visibility = Visibility.Collapsed;
            if (ScorePercentContainer != null)
            {
                ScorePercentContainer.Visibility = Visibility.Collapsed;
            }
            if (GameTargetEarContainer != null)
            {
                GameTargetEarContainer.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Writes the current ear to both labels. Random and any value other than Left or Right
        /// display as Random.
        /// </summary>
        private void UpdateTargetEarDisplay()
        {
            string earText = targetEar switch
            {
                PreferredTGTEar.Left => "Left",
                PreferredTGTEar.Right => "Right",
                PreferredTGTEar.Random => "Random",
                _ => "Random"
            };

            TargetEarLabel.Text = $"Target Ear: {earText}";
            if (GameTargetEarText != null)
            {
                GameTargetEarText.Text = $"Target Ear: {earText}";
            }
        }

        private void ShowTargetEarDisplay()
        {
            TargetEarPanel.Visibility = Visibility.Visible;
            targetEarDisplayTimer.Start();
        }

        /// <summary>
        /// One-shot: the timer is stopped first, then TargetEarPanel fades from opacity 1 to 0 over
        /// 500 ms.
        /// </summary>
        private void OnTargetEarDisplayTimerTick(object sender, object e)
        {
            targetEarDisplayTimer.Stop();

            // Animate fade out
            var fadeOut = new Microsoft.UI.Xaml.Media.Animation.DoubleAnimation
            {
                From = 1.0,
                To = 0.0,
                Duration = new Duration(TimeSpan.FromMilliseconds(500))
            };

            var storyboard = new Microsoft.UI.Xaml.Media.Animation.Storyboard();
            storyboard.Children.Add(fadeOut);
            Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTarget(fadeOut, TargetEarPanel);
            Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTargetProperty(fadeOut, "Opacity");

            // After the fade the panel is collapsed and its opacity reset to 1, so the next
            // showing starts fully opaque.
            storyboard.Completed += (s, args) =>
            {
                TargetEarPanel.Visibility = Visibility.Collapsed;
                TargetEarPanel.Opacity = 1.0; // Reset for next time
            };

            storyboard.Begin();
        }

        /// <summary>
        /// Redraws the score text and the percent readout from correctCount and totalCount. Each is
        /// updated only while its container is visible.
        /// </summary>
        private void UpdateScoreDisplay()
        {
            if (showScore && ScoreContainer.Visibility == Visibility.Visible)
            {
                ScoreText.Text = $"Score: {correctCount}/{totalCount}";
            }

            // Update score percentage
            if (ScorePercentContainer?.Visibility == Visibility.Visible && totalCount > 0)
            {
                // Example: 7 correct of 9 gives 77.8, shown as "78%" in orange, because it is at
                // least 70 but below 80.
                float percentage = (float)correctCount / totalCount * 100f;
                ScorePercentText.Text = $"{percentage:F0}%";

                // Color coding based on performance
                if (percentage >= 80)
                {
                    ScorePercentText.Foreground = new SolidColorBrush(Microsoft.UI.Colors.LimeGreen);
                }
                else if (percentage >= 70)
                {
                    ScorePercentText.Foreground = new SolidColorBrush(Microsoft.UI.Colors.Orange);
                }
                else
                {
                    ScorePercentText.Foreground = new SolidColorBrush(Microsoft.UI.Colors.Red);
                }
            }
            else if (ScorePercentContainer?.Visibility == Visibility.Visible && totalCount == 0)
            {
                ScorePercentText.Text = "100%";
                ScorePercentText.Foreground = new SolidColorBrush(Microsoft.UI.Colors.LimeGreen);
            }
        }

        /// <summary>
        /// Recomputes time left from the wall clock on every tick instead of decrementing a
        /// counter, so late ticks cannot make the display drift.
        /// </summary>
        private void OnGameTimerTick(object sender, object e)
        {
            if (!isGameActive) return;
            
            // Check if time is up
            TimeSpan elapsed = DateTime.Now - startTime;
            TimeSpan remaining = TimeSpan.FromSeconds(activeSessionDurationSeconds) - elapsed;
            
            // Clamped at zero so the display stops at 00:00 rather than going negative. Ending the
            // session is left to GameHost.
            if (remaining <= TimeSpan.Zero)
            {
                remaining = TimeSpan.Zero;
            }
            
            // Update timer display (countdown)
            TimerText.Text = $"{(int)remaining.TotalMinutes:00}:{remaining.Seconds:00}";
        }

        private void OnBackClick(object sender, RoutedEventArgs e)
        {
            soundManager.PlayLSKToggle();
            _ = HandleBackNavigationRequestAsync();
        }

        /// <summary>
        /// Single runs leave immediately. Full runs pause the session or break, ask for
        /// confirmation, then either leave or resume. A repeated request while the dialog is open
        /// is dropped.
        /// </summary>
        private async Task HandleBackNavigationRequestAsync()
        {
            if (!isFullTrainingRun)
            {
                CompleteLeaveRun();
                return;
            }

            if (isLeaveRunDialogOpen)
            {
                return;
            }

            PauseRunForLeaveDialog();

            bool confirmed = false;
            try
            {
                // The finally clears the open flag even if the dialog throws.
                // ShowLeaveFullRunDialogAsync clears it as well.
                confirmed = await ShowLeaveFullRunDialogAsync();
            }
            finally
            {
                isLeaveRunDialogOpen = false;
            }

            if (confirmed)
            {
                CompleteLeaveRun();
                return;
            }

            ResumeRunAfterLeaveDialog();
        }

        /// <summary>
        /// While the break screen is up, only the break's own timers are paused. Otherwise, live
        /// gameplay is paused only if a session is running and GameHost is visible, and the pause
        /// moment is stored for the resume.
        /// </summary>
        private void PauseRunForLeaveDialog()
        {
            if (BreakHost.Visibility == Visibility.Visible && activeBreakView != null)
            {
                activeBreakView.SetBreakTimersPaused(paused: true);
                return;
            }

            if (!isGameActive || GameHost?.Visibility != Visibility.Visible)
            {
                return;
            }

            pauseGameplayForLeaveDialog = true;
            leaveDialogGameplayPausedAt = DateTime.Now;
            gameTimer.Stop();
            GameHost.PauseGame();
        }

        /// <summary>
        /// Mirrors PauseRunForLeaveDialog, and restarts gameplay only if that method paused it.
        /// </summary>
        private void ResumeRunAfterLeaveDialog()
        {
            if (BreakHost.Visibility == Visibility.Visible && activeBreakView != null)
            {
                activeBreakView.SetBreakTimersPaused(paused: false);
                return;
            }

            if (!pauseGameplayForLeaveDialog)
            {
                return;
            }

            if (leaveDialogGameplayPausedAt.HasValue)
            {
                // Shifts startTime forward by the time the dialog was open, so the countdown
                // resumes where it stopped. Example: paused with 30 s elapsed and a 12 s dialog
                // means startTime moves 12 s later, so elapsed is still 30 s.
                startTime += DateTime.Now - leaveDialogGameplayPausedAt.Value;
                leaveDialogGameplayPausedAt = null;
            }

            pauseGameplayForLeaveDialog = false;
            isGameActive = true;
            gameTimer.Start();
            GameHost?.ResumeGame();
        }

        /// <summary>
        /// Abandons the current run and returns to the menu. EndFullRun comes first, before
        /// CancelRun clears the orchestrator's rows; for single runs it returns immediately. The
        /// rest restores the layout to its gameplay state and hides every overlay before navigating
        /// back.
        /// </summary>
        private void CompleteLeaveRun()
        {
            EndFullRun("user_exit_to_menu");
            fullModeOrchestrator.CancelRun();
            activeBreakView = null;
            pauseGameplayForLeaveDialog = false;
            leaveDialogGameplayPausedAt = null;
            BreakHost.Children.Clear();
            BreakHost.Visibility = Visibility.Collapsed;
            ApplyBreakHostContentInset(useInset: false);
            SetSimulatorControlsVisibleForBreak(isBreakActive: false);
            SetMfdBezelVisible(true);
            SessionCountdownOverlay.Visibility = Visibility.Collapsed;
            // GameHost is paused explicitly because StopGame only stops this view's timers and
            // overlays.
            GameHost?.PauseGame();
            StopGame();
            onBackPressed?.Invoke();
        }

        /// <summary>
        /// Returns true to leave and false to stay. With no XamlRoot the dialog cannot be shown, so
        /// the run is treated as left. If the dialog throws, the run is kept.
        /// </summary>
        private async Task<bool> ShowLeaveFullRunDialogAsync()
        {
            if (this.XamlRoot == null)
            {
                return true;
            }

            isLeaveRunDialogOpen = true;
            // During an active locked full-test leg, the message comes from FullASTBManager for
            // the current plan code. Otherwise a fixed text says both sessions are lost.
            bool isLegActive = FullTestV2RunLeg.IsLockedFullTestLegActive();
            string title = isLegActive ? "Leave this run?" : "Leave this Run?";
            string message = isLegActive
                ? FullASTBManager.Instance.FullTestSimulatorInProgressLeaveMessageForPlanCode(
                    FullTestV2ExitCopy.ResolveLegPlanCode(
                        FullASTBManager.Instance.CurrentPlanCode,
                        null))
                : "Both sessions are lost. Nothing is saved until session 2 finishes.";

            try
            {
                return await FullRunLeaveDialog.ShowSimulatorHudLeaveAsync(
                    XamlRoot,
                    title: title,
                    body: message,
                    hudDialogStyle: (Style)Resources["DLTHudContentDialogStyle"],
                    hudButtonStyle: (Style)Resources["HudDialogButtonStyle"],
                    onButtonPressed: () => soundManager.PlayLSKToggle());
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                isLeaveRunDialogOpen = false;
            }
        }

        // Event Handlers

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            PbmEncryptedImageService.ApplyEncryptedSources(this);

            // Must run before AttachWindowInputFallbacks, which finds the root element through
            // mainWindow.
            AttachWindowActivationHandler();
            AttachWindowInputFallbacks();

            controllerManager?.EnsurePollingActive();
            RestoreKeyboardFocusToGameHost();
        }

        /// <summary>
        /// Reports an interrupted full run first, while the orchestrator still holds its rows. Then
        /// it unhooks window events, stops every timer, resets the break and overlay state, and
        /// disposes the controller integration.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            EndFullRun("interrupted");
            DetachWindowInputFallbacks();
            DetachWindowActivationHandler();
            StopGame();

            gameTimer?.Stop();
            targetEarDisplayTimer?.Stop();
            sessionCountdownTimer?.Stop();

            BreakHost.Children.Clear();
            BreakHost.Visibility = Visibility.Collapsed;
            SetSimulatorControlsVisibleForBreak(isBreakActive: false);
            SetMfdBezelVisible(true);
            activeBreakView = null;
            ApplyBreakHostContentInset(useInset: false);
            SessionCountdownOverlay.Visibility = Visibility.Collapsed;

            // Cleanup controller integration
            if (controllerIntegration != null)
            {
                // The disconnect handler is removed before Dispose so a late event cannot reach
                // this view.
                controllerIntegration.ControllerDisconnected -= OnControllerDisconnected;
                controllerIntegration.StopDLTInput();
                controllerIntegration.Dispose();
                controllerIntegration = null;
            }
        }

        /// <summary>
        /// Removing the handler before adding it keeps a single subscription if Loaded fires more
        /// than once.
        /// </summary>
        private void AttachWindowActivationHandler()
        {
            try
            {
                mainWindow = App.MainWindow;
                if (mainWindow != null)
                {
                    mainWindow.Activated -= OnWindowActivated;
                    mainWindow.Activated += OnWindowActivated;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Hooks Preview key events on the window's root content so keys reach GameHost even when
        /// focus is elsewhere. The pointer handler is registered with handledEventsToo set to true,
        /// so it fires even when a child control has already handled the press.
        /// </summary>
        private void AttachWindowInputFallbacks()
        {
            try
            {
                if (mainWindow?.Content is FrameworkElement root)
                {
                    root.PreviewKeyDown -= OnWindowPreviewKeyDown;
                    root.PreviewKeyUp -= OnWindowPreviewKeyUp;
                    root.PreviewKeyDown += OnWindowPreviewKeyDown;
                    root.PreviewKeyUp += OnWindowPreviewKeyUp;
                }

                RemoveHandler(UIElement.PointerPressedEvent, new PointerEventHandler(OnViewPointerPressedRestoreFocus));
                AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler(OnViewPointerPressedRestoreFocus), true);
            }
            catch (Exception)
            {
            }
        }

        private void DetachWindowInputFallbacks()
        {
            try
            {
                if (mainWindow?.Content is FrameworkElement root)
                {
                    root.PreviewKeyDown -= OnWindowPreviewKeyDown;
                    root.PreviewKeyUp -= OnWindowPreviewKeyUp;
                }

                RemoveHandler(UIElement.PointerPressedEvent, new PointerEventHandler(OnViewPointerPressedRestoreFocus));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Clears mainWindow after unhooking, so DetachWindowInputFallbacks must run before this;
        /// OnUnloaded calls them in that order.
        /// </summary>
        private void DetachWindowActivationHandler()
        {
            try
            {
                if (mainWindow != null)
                {
                    mainWindow.Activated -= OnWindowActivated;
                    mainWindow = null;
                }
            }
            catch (Exception)
            {
            }
        }

        // When the window deactivates the engine is notified; when it reactivates
        // polling is re-armed and keyboard focus is restored to the game host.
        private void OnWindowActivated(object sender, WindowActivatedEventArgs e)
        {
            // Any state other than Deactivated counts as active, including activation by pointer.
            bool isActive = e.WindowActivationState != WindowActivationState.Deactivated;

            if (!isActive)
            {
                GameHost?.HandleWindowDeactivated();
            }
            else
            {
                controllerManager?.EnsurePollingActive();
                // While the controller-loss overlay is up, the host is not reactivated, so
                // gameplay stays paused until the user returns to the menu.
                if (ControllerDisconnectionOverlay?.Visibility != Visibility.Visible)
                {
                    GameHost?.HandleWindowActivated();
                }
                RestoreKeyboardFocusToGameHost();
            }
        }

        /// <summary>
        /// Swallows the four UI navigation keys so they cannot trigger buttons. Other keys are
        /// forwarded to GameHost and marked handled. An answer key while the controller-loss
        /// overlay is visible is left unhandled and not forwarded. While the break screen is up,
        /// forwarded keys are swallowed instead.
        /// </summary>
        private void OnWindowPreviewKeyDown(object sender, KeyRoutedEventArgs e)
        {
            if (ShouldBlockUiNavigationKey(e.Key))
            {
                e.Handled = true;
                return;
            }

            if (!DLTGameScene.IsAnswerKey(e.Key) || ControllerDisconnectionOverlay?.Visibility != Visibility.Visible)
            {
                if (BreakHost.Visibility == Visibility.Visible)
                {
                    e.Handled = true;
                    return;
                }

                GameHost?.ForwardKeyDown(e.Key);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Same routing as OnWindowPreviewKeyDown, so every forwarded key-down gets a matching
        /// key-up.
        /// </summary>
        private void OnWindowPreviewKeyUp(object sender, KeyRoutedEventArgs e)
        {
            if (ShouldBlockUiNavigationKey(e.Key))
            {
                e.Handled = true;
                return;
            }

            if (!DLTGameScene.IsAnswerKey(e.Key) || ControllerDisconnectionOverlay?.Visibility != Visibility.Visible)
            {
                if (BreakHost.Visibility == Visibility.Visible)
                {
                    e.Handled = true;
                    return;
                }

                GameHost?.ForwardKeyUp(e.Key);
                e.Handled = true;
            }
        }

        /// <summary>
        /// After a click elsewhere in the view, input focus is handed back to GameHost on the next
        /// dispatcher pass. Clicks on buttons, and any click while the controller-loss overlay is
        /// showing, are left alone so the button keeps its focus.
        /// </summary>
        private void OnViewPointerPressedRestoreFocus(object sender, PointerRoutedEventArgs e)
        {
            if (ControllerDisconnectionOverlay?.Visibility == Visibility.Visible)
            {
                return;
            }

            if (ShouldSkipFocusRestoreForPointerSource(e.OriginalSource as DependencyObject))
            {
                return;
            }

            DispatcherQueue.TryEnqueue(() =>
            {
                GameHost?.RestoreInputFocus();
            });
        }

        /// <summary>
        /// Walks from the clicked element up the visual tree and returns true as soon as it meets a
        /// Button, including the back and return-to-menu buttons. Clicks on plain content reach the
        /// root and return false.
        /// </summary>
        private bool ShouldSkipFocusRestoreForPointerSource(DependencyObject? source)
        {
            DependencyObject? current = source;
            while (current != null)
            {
                if (ReferenceEquals(current, NavigationBackButton) || ReferenceEquals(current, ReturnToMenuButton))
                {
                    return true;
                }

                if (current is Button)
                {
                    return true;
                }

                current = VisualTreeHelper.GetParent(current);
            }

            return false;
        }

        private static bool ShouldBlockUiNavigationKey(Windows.System.VirtualKey key)
        {
            return key == Windows.System.VirtualKey.Escape ||
                   key == Windows.System.VirtualKey.Delete ||
                   key == Windows.System.VirtualKey.Enter ||
                   key == Windows.System.VirtualKey.Space;
        }

        /// <summary>
        /// The focus call is enqueued so it runs after pending layout changes, such as GameHost
        /// becoming visible again. It is skipped while the controller-loss overlay owns focus.
        /// </summary>
        private void RestoreKeyboardFocusToGameHost()
        {
            if (ControllerDisconnectionOverlay?.Visibility == Visibility.Visible)
            {
                return;
            }

            DispatcherQueue.TryEnqueue(() =>
            {
                if (GameHost != null)
                {
                    GameHost.Focus(FocusState.Programmatic);
                }
            });
        }

        /// <summary>
        /// Called when controller is disconnected during test execution
        /// </summary>
        private void OnControllerDisconnected(object sender, EventArgs e)
        {
            // The event is marshalled to the UI thread. The popup opens only during an active
            // session and only once, because the handler returns early when the overlay is already
            // visible.
            DispatcherQueue.TryEnqueue(() =>
            {
                if (isGameActive && ControllerDisconnectionOverlay.Visibility != Visibility.Visible)
                {
                    ShowControllerDisconnectionPopup();
                }
            });
        }

        /// <summary>
        /// Shows popup when controller is disconnected
        /// </summary>
        private void ShowControllerDisconnectionPopup()
        {
            // Pauses everything the same way the leave dialog does, but stores no pause time,
            // because this path never resumes; it ends only through OnReturnToMenuClick.
            isGameActive = false;
            gameTimer.Stop();
            GameHost?.PauseGame();

            // Stop DLT input while the controller is disconnected.
            controllerIntegration?.StopDLTInput();

            // Play LSK Toggle sound
            soundManager.PlayLSKToggle();
            
            // Show disconnection overlay
            ControllerDisconnectionOverlay.Visibility = Visibility.Visible;

            // Focus moves to the overlay's button so controller or keyboard confirmation lands on
            // it, not on GameHost.
            ReturnToMenuButton.Focus(FocusState.Programmatic);
        }

        /// <summary>
        /// Return to menu from controller disconnection popup
        /// </summary>
        private void OnReturnToMenuClick(object sender, RoutedEventArgs e)
        {
            // Play LSK Toggle sound
            soundManager.PlayLSKToggle();
            
            // Hide disconnection overlay
            ControllerDisconnectionOverlay.Visibility = Visibility.Collapsed;

            // Wind down sessions + engine cleanly and return without showing final results.
            if (isFullTrainingRun)
            {
                // Full runs are reported as interrupted and cancelled before navigating away. No
                // results screen is shown.
                EndFullRun("interrupted");
                fullModeOrchestrator.CancelRun();
            }

            StopGame();
            onBackPressed?.Invoke();
        }

    }
}
