/*
 * Runs one timed listening session. An audio service plays left and right sound pairs, and the
 * scene scores presses of Z (left) or the slash key (right) against whether the digit heard in the
 * target ear is odd. StartGame resets state, loads the button textures, lays out the two buttons
 * and starts the audio sequence without awaiting it; Update then advances the clock, ends the
 * session at the time limit and polls the keyboard, and Draw renders the buttons. Audio callbacks
 * and input both touch the response-window fields and score rows under trialLock. A
 * sessionGeneration counter, raised on start, pause and end, lets awaited continuations detect
 * that they are stale. In full mode a countdown marks a pending ear switch, which is applied in
 * the audio service's trial gap and counted when the next pair opens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using QuadeLia.Views.Tests.PBM.DLTSimulator.Models;
using QuadeLia.Views.Tests.PBM.DLTSimulator.Services;
using QuadeLia.Views.Tests.PBM.UAVSimulator.Services;

namespace QuadeLia.Views.Tests.PBM.DLTSimulator
{
    /// <summary>
    /// Main gameplay scene for the DLT Simulator
    /// Handles audio playback, user input, and scoring with controller integration support
    /// </summary>
    public class DLTGameScene : IDisposable
    {
        // Graphics and content
        private GraphicsDevice graphicsDevice;
        private ContentManager content;
        private SpriteBatch spriteBatch;
        private Texture2D whitePixel;
        
        // UI Textures
        private Texture2D leftButtonTexture;
        private Texture2D rightButtonTexture;
        
        // Fonts
        private SpriteFont mainFont;
        private SpriteFont largeFont;
        
        // Game settings
        private DLTSettings settings;
        /// <summary>
        /// Ear whose sounds are scored right now; during a full-mode session an ear switch replaces
        /// it.
        /// </summary>
        private PreferredTGTEar targetEar; // Current target ear
        /// <summary>
        /// The session ends on the first Update where elapsedTime reaches this limit.
        /// </summary>
        private TimeSpan timeLimit;
        private TimeSpan elapsedTime;
        /// <summary>
        /// False while paused or after EndGame; Update, answers and the async audio steps all stop
        /// when it is false.
        /// </summary>
        private bool isGameActive;
        /// <summary>
        /// Set only by EndGame, so ResumeGame cannot restart a finished session.
        /// </summary>
        private bool isTestComplete;

        /// <summary>Sound name in the target ear for the current response window.</summary>
        private string currentTargetEarSound = "";
        /// <summary>
        /// Copy of targetEar taken when the current pair opens, so every row for that pair records
        /// the ear that was in force when it began, even if a switch lands in between.
        /// </summary>
        private PreferredTGTEar currentTrialEar = PreferredTGTEar.Left;
        /// <summary>
        /// Names of the latest pair, kept so GetDistractorNumber can read the digit of the sound in
        /// the non-target ear.
        /// </summary>
        private string currentLeftSoundName = "";
        private string currentRightSoundName = "";
        /// <summary>
        /// Taken from the viewport in the constructor and updated by OnResize; SetupUIBounds
        /// derives all button rectangles from these two values.
        /// </summary>
        private int screenWidth;
        private int screenHeight;
        /// <summary>
        /// Makes a second Dispose call a no-op.
        /// </summary>
        private bool isDisposed = false;
        
        // Score tracking
        private int correctCount = 0;
        /// <summary>
        /// Counts every row written, whether it is an answer, a response to a non-number or a miss,
        /// and also serves as that row's QuestionNumber.
        /// </summary>
        private int totalCount = 0;
        /// <summary>
        /// Rows of the current session; written only under trialLock by the answer and miss paths.
        /// </summary>
        private List<DLTScoreData> scoreData;

        /// <summary>Guards trial-complete / input vs <see cref="ResetTrialState"/> + <see cref="SnapshotScoreRows"/> snapshot.</summary>
        private readonly object trialLock = new object();

        /// <summary>
        /// Full-mode flag chosen by StartGame; it gates the countdown, the ear cues and the
        /// trial-gap hook.
        /// </summary>
        private bool enableEarSwitching;
        /// <summary>
        /// Decides which event EndGame raises: OnTestComplete when true, OnSessionComplete for a
        /// non-final full-mode session.
        /// </summary>
        private bool isFinalSession = true;
        /// <summary>
        /// Seconds left before a switch is marked pending; Update lowers it only while no switch is
        /// pending.
        /// </summary>
        private float earSwitchCountdownSeconds;
        /// <summary>
        /// One generator kept for the whole scene, so successive interval rolls come from the same
        /// sequence.
        /// </summary>
        private readonly Random earSwitchRandom = new Random();
        /// <summary>
        /// Set by UpdateEarSwitchTimer and cleared by ProcessPendingEarSwitchAsync; while set the
        /// countdown stays frozen.
        /// </summary>
        private bool pendingEarSwitch;
        /// <summary>
        /// Wait before the first cue or playback; StartGame clamps it to zero or more.
        /// </summary>
        private int preAudioStartupDelayMs = 500;
        /// <summary>
        /// StartGame sets 2 for the final full-mode session and 1 otherwise; the property below
        /// keeps the value written into rows at 1 or more.
        /// </summary>
        private int currentSessionIndex = 1;
        private int CurrentSessionIndex => Math.Max(1, currentSessionIndex);

        /// <summary>
        /// Switch totals for the session, raised when the first pair after a switch opens and
        /// cleared by StartGame.
        /// </summary>
        private int switchCount;
        private int switchesToLeft;
        private int switchesToRight;
        /// <summary>
        /// Set once the target ear has changed, and cleared by the next pair start, which does the
        /// counting and the announcement.
        /// </summary>
        private bool switchAwaitingFirstTrial;
        /// <summary>
        /// Shared instance that plays and stops the ear cues before playback and at each switch.
        /// </summary>
        private readonly SoundManager soundManager = SoundManager.Instance;
        /// <summary>
        /// Raised by StartGame, PauseGame and EndGame. An async step saves it before an await and
        /// gives up if it has changed, so a cue that finishes after a pause or restart cannot start
        /// playback or change the ear.
        /// </summary>
        private volatile int sessionGeneration;

        /// <summary>Clears in-flight response-window state across ear switches; does not reset switch counters or rolled score rows.</summary>
        private void ResetTrialState()
        {
            // Takes the same lock as the sound-pair callbacks, so a pair start cannot interleave
            // with the reset and leave an open window with stale flags.
            lock (trialLock)
            {
                isResponseWindowOpen = false;
                isResponseRequired = false;
                hasRespondedToCurrentSound = false;
                currentTargetEarSound = "";
            }
        }

        /// <summary>
        /// Read-only totals for callers, valid until the next StartGame clears them.
        /// </summary>
        public int SwitchCount => switchCount;
        public int SwitchesToLeft => switchesToLeft;
        public int SwitchesToRight => switchesToRight;
        
        // UI Layout - LARGER BUTTONS
        private Rectangle leftButtonBounds;
        /// <summary>
        /// Input bounds are set to the image rectangles in SetupUIBounds, not the larger background
        /// areas.
        /// </summary>
        private Rectangle rightButtonBounds;
        private Rectangle leftButtonBackgroundBounds;
        private Rectangle rightButtonBackgroundBounds;
        private Rectangle leftButtonImageBounds;
        private Rectangle rightButtonImageBounds;
        private Vector2 centerTextPosition;
        /// <summary>
        /// Set to 100 pixels above the screen centre by SetupUIBounds.
        /// </summary>
        private Vector2 instructionTextPosition;
        
        // Input state
        private MouseState previousMouseState;
        /// <summary>
        /// Last polled keyboard state; HandleInput compares against it to find the frame on which a
        /// key goes down or up.
        /// </summary>
        private KeyboardState previousKeyboardState;
        
        // Button press states
        private bool leftButtonPressed = false;
        /// <summary>
        /// Visual pressed flags read by Draw to pick the depressed texture; they have no effect on
        /// scoring.
        /// </summary>
        private bool rightButtonPressed = false;
        
        // Button textures - normal and depressed states
        private Texture2D leftButtonNormalTexture;
        /// <summary>
        /// Each slot is either a loaded image or a generated placeholder;
        /// CreatePlaceholderButtonTextures fills only the slots still null.
        /// </summary>
        private Texture2D leftButtonDepressedTexture;
        private Texture2D rightButtonNormalTexture;
        private Texture2D rightButtonDepressedTexture;
        
        // Button colors
        private Color buttonBackgroundColor = new Color(88, 85, 85); // Dark gray background
        /// <summary>
        /// Fill and border colours for the button background areas drawn by DrawButtonBackground.
        /// </summary>
        private Color buttonBorderColor = new Color(151, 151, 151); // Lighter gray border
        /// <summary>
        /// Border thickness in pixels, drawn inside the background bounds.
        /// </summary>
        private const int BORDER_WIDTH = 4;

        // Response window
        private bool isResponseWindowOpen = false;
        /// <summary>
        /// Seconds since the current pair opened, advanced in Update only while the window is open
        /// and stored as each answer's ResponseTime.
        /// </summary>
        private float audioTimer = 0f;
        /// <summary>
        /// True only when the target ear's sound in the current pair is a number; a press while it
        /// is false is recorded as an incorrect row.
        /// </summary>
        private bool isResponseRequired = false;
        /// <summary>
        /// Allows a single scored press per pair; the first press sets it and any later press is
        /// ignored.
        /// </summary>
        private bool hasRespondedToCurrentSound = false;

        // Keyboard input tracking for single press detection
        private bool isLeftKeyPressed = false;
        /// <summary>
        /// Shared single-press latch for keyboard polling, key events and the controller; while it
        /// is set, no other press can register until the side that set it releases.
        /// </summary>
        private bool isRightKeyPressed = false;
        /// <summary>
        /// Any press source sets this latch; only the matching key or the controller timer clears
        /// it.
        /// </summary>
        private bool isButtonActive = false;

        // Audio service
        private DLTAudioService audioService;

        // Controller integration
        private DLTControllerIntegration controllerIntegration;
        /// <summary>
        /// Mark a press that came from the controller, so its delayed auto-release only undoes a
        /// press it made itself.
        /// </summary>
        private bool isControllerLeftPressed = false;
        private bool isControllerRightPressed = false;

        /// <summary>
        /// Event triggered when user wants to navigate back to settings
        /// </summary>
        public Action OnNavigateBack { get; set; }
        
        /// <summary>
        /// Event triggered when test is completed
        /// </summary>
        public Action<List<DLTScoreData>> OnTestComplete { get; set; }

        /// <summary>
        /// Fires when a session ends but full-mode ear switching still has more sessions left.
        /// The list contains only the current session's rows.
        /// </summary>
        public Action<List<DLTScoreData>> OnSessionComplete { get; set; }

        /// <summary>
        /// Event triggered when test score is updated
        /// </summary>
        public Action<int, int> OnScoreUpdated { get; set; }

        /// <summary>
        /// Event triggered when audio playback starts
        /// </summary>
        public Action OnAudioStarted { get; set; }

        /// <summary>
        /// Event triggered when the target ear changes at a trial boundary (full mode only).
        /// Announcement text is set by subscribers.
        /// </summary>
        public Action<PreferredTGTEar> OnEarSwitchAnnouncement { get; set; }

        /// <summary>
        /// Reads the viewport size and prepares the audio service and controller hooks; the layout
        /// and textures are not built until StartGame. The audio callbacks are attached once here
        /// and stay in place across every later StartGame.
        /// </summary>
        public DLTGameScene(GraphicsDevice device, ContentManager contentManager, SpriteBatch batch, DLTControllerIntegration controllerIntegration = null, DLTAudioService audio = null)
        {
            graphicsDevice = device;
            content = contentManager;
            spriteBatch = batch;
            settings = DLTSettings.Instance;
            scoreData = new List<DLTScoreData>();
            
            screenWidth = graphicsDevice.Viewport.Width;
            screenHeight = graphicsDevice.Viewport.Height;
            
            // Initialize AssetLoader
            AssetLoader.Initialize(graphicsDevice);
            
            // Initialize audio service (a test passes its own)
            audioService = audio ?? new DLTAudioService();
            SetupAudioService();
            
            // Store controller integration
            this.controllerIntegration = controllerIntegration;
            if (controllerIntegration != null)
            {
                SetupControllerIntegrationCallbacks();
            }
        }
        
        /// <summary>
        /// Start a new test with the specified ear and time limit
        /// </summary>
        public void StartGame(PreferredTGTEar ear, TimeSpan limit)
        {
            // Runs without ear switching, as a final session, with the default 500 ms startup
            // delay.
            StartGame(ear, limit, fullModeEarSwitching: false, isFinalSession: true);
        }

        /// <summary>
        /// Start a new test with optional full-mode ear-switching and pre-audio cue timing.
        /// </summary>
        public void StartGame(PreferredTGTEar ear, TimeSpan limit, bool fullModeEarSwitching, bool isFinalSession)
        {
            // Uses the default 500 ms wait before the first cue or playback.
            StartGame(ear, limit, fullModeEarSwitching, isFinalSession, preAudioStartupDelayMs: 500);
        }

        /// <summary>
        /// Start a new test with explicit ear-switching and startup timing behavior.
        /// </summary>
        public void StartGame(PreferredTGTEar ear, TimeSpan limit, bool fullModeEarSwitching, bool isFinalSession, int preAudioStartupDelayMs)
        {
            // The full-mode flag and final-session flag must be set before the session index and
            // audio profile are chosen below.
            enableEarSwitching = fullModeEarSwitching;
            this.isFinalSession = isFinalSession;
            // A negative delay becomes 0, which skips the Task.Delay in StartAudioSequence.
            this.preAudioStartupDelayMs = Math.Max(0, preAudioStartupDelayMs);
            // Example: full mode with isFinalSession false gives index 1, and true gives 2; with
            // no ear switching the index is always 1.
            currentSessionIndex = enableEarSwitching ? (isFinalSession ? 2 : 1) : 1;
            // Random is resolved once here into Left or Right with equal odds, so rows and
            // switches only ever see a concrete ear.
            if (ear == PreferredTGTEar.Random)
            {
                ear = new Random().Next(2) == 0 ? PreferredTGTEar.Left : PreferredTGTEar.Right;
            }
            
            targetEar = ear;
            currentTrialEar = targetEar;
            timeLimit = limit;
            elapsedTime = TimeSpan.Zero;
            isGameActive = true;
            isTestComplete = false;
            // Raising the generation before any new async work makes continuations from an earlier
            // run, such as a pending startup delay or ear cue, drop out.
            sessionGeneration++;
            // Clears any held-key latch, so a key still down from before counts as a fresh press
            // on the first poll.
            ResetTransientInputState();
            
            correctCount = 0;
            totalCount = 0;
            // Earlier copies from SnapshotScoreRows or EndGame are separate lists and keep their
            // rows.
            scoreData.Clear();
            ResetTrialState();

            switchCount = 0;
            switchesToLeft = 0;
            switchesToRight = 0;
            pendingEarSwitch = false;
            // The sound-pair callback reads this flag under the lock, so it is cleared under it as
            // well.
            lock (trialLock)
            {
                switchAwaitingFirstTrial = false;
            }
            // The first switch interval is rolled even without ear switching; UpdateEarSwitchTimer
            // ignores it in that case.
            earSwitchCountdownSeconds = RollNextEarSwitchInterval();

            // Full mode overrides the speed and voice rate applied from settings in
            // SetupAudioService and installs the trial-gap hook that carries out pending switches.
            if (enableEarSwitching)
            {
                ApplyFullModeAudioProfile();
                audioService.OnTrialGapAsync = ProcessPendingEarSwitchAsync;
            }
            else
            {
                // Cleared so a hook left from an earlier full-mode run cannot fire in this
                // session.
                audioService.OnTrialGapAsync = null;
            }
            
            // Textures must exist before the first Draw; failures fall back to generated
            // placeholders.
            LoadContent();
            SetupUIBounds();
            
            // Start controller input for DLT mode
            controllerIntegration?.StartDLTInput();
            
            // Runs without being awaited: StartGame returns at the first await inside it, and
            // playback starts after the delay and any cue.
            StartAudioSequence();
        }
        
        /// <summary>
        /// Pause the current test
        /// </summary>
        public void PauseGame()
        {
            // Stops Update, input and the ear-switch countdown, because every one of them checks
            // this flag.
            isGameActive = false;
            // Any startup delay, cue or trial-gap switch still awaiting will see the new
            // generation and stop.
            sessionGeneration++;
            // Only full mode stops cues and closes the response window; in the other mode the
            // window state is left as it was when playback stopped.
            if (enableEarSwitching)
            {
                soundManager.StopDLTEarCues();
                ResetTrialState();
            }
            // The controller stops delivering DLT presses until ResumeGame restarts them.
            audioService?.StopPlayback();
            controllerIntegration?.StopDLTInput();
        }
        
        /// <summary>
        /// Resume a paused test
        /// </summary>
        public void ResumeGame()
        {
            // A finished session stays finished; only StartGame can begin another.
            if (isTestComplete)
            {
                return;
            }

            // The clock resumes from the elapsed time saved at pause, since Update skipped those
            // frames.
            isGameActive = true;
            controllerIntegration?.StartDLTInput();

            // Full mode replays the current ear's cue before playback, without awaiting it, so the
            // player hears which ear to follow again.
            if (enableEarSwitching)
            {
                _ = ResumeFullModeAudioAsync();
                return;
            }

            audioService?.StartPlayback();
        }

        /// <summary>
        /// Saves the generation before the cue, and starts playback only if no pause, end or
        /// restart happened while the cue played.
        /// </summary>
        private async Task ResumeFullModeAudioAsync()
        {
            int generation = sessionGeneration;
            await soundManager.PlayDLTEarCueAsync(targetEar == PreferredTGTEar.Left);
            if (generation != sessionGeneration || !isGameActive)
            {
                return;
            }

            await audioService.StartPlayback();
        }

        public List<DLTScoreData> SnapshotScoreRows()
        {
            // Copies under the lock, so the caller gets a stable list while callbacks keep adding
            // rows to the live one.
            lock (trialLock)
            {
                return new List<DLTScoreData>(scoreData);
            }
        }
        
        /// <summary>
        /// Load content and textures
        /// </summary>
        private void LoadContent()
        {
            // The 1x1 white pixel is tinted at draw time to paint every solid rectangle; any
            // failure here falls back to placeholders.
            try
            {
                // Create white pixel for drawing colored rectangles
                whitePixel = new Texture2D(graphicsDevice, 1, 1);
                whitePixel.SetData(new[] { Color.White });
                
                // Load DLT-specific button textures with states (normal + depressed)
                LoadDLTButtonTextures();
            }
            catch (Exception)
            {
                // Create placeholder textures
                CreatePlaceholderButtonTextures();
            }
        }
        
        /// <summary>
        /// Load DLT-specific button textures with normal and depressed states
        /// </summary>
        private void LoadDLTButtonTextures()
        {
            try
            {
                // Each image gets up to two attempts; a null result from any of the four triggers
                // placeholder creation for the missing ones.
                leftButtonNormalTexture = LoadTextureWithRetry("PBM Assets/DLT Simulator/GameScene/Buttons/dlt_left_button.png");
                leftButtonDepressedTexture = LoadTextureWithRetry("PBM Assets/DLT Simulator/GameScene/Buttons/dlt_left_button_depressed.png");
                rightButtonNormalTexture = LoadTextureWithRetry("PBM Assets/DLT Simulator/GameScene/Buttons/dlt_right_button.png");
                rightButtonDepressedTexture = LoadTextureWithRetry("PBM Assets/DLT Simulator/GameScene/Buttons/dlt_right_button_depressed.png");
                
                // Placeholders fill only the null slots, so images that did load are kept.
                if (leftButtonNormalTexture == null || leftButtonDepressedTexture == null || 
                    rightButtonNormalTexture == null || rightButtonDepressedTexture == null)
                {
                    CreatePlaceholderButtonTextures();
                }
            }
            catch (Exception)
            {
                CreatePlaceholderButtonTextures();
            }
        }

        /// <summary>
        /// Tries twice, treating a null result the same as an exception, and after a failed first
        /// attempt sleeps 25 ms on the calling thread. Returns null when both attempts fail.
        /// </summary>
        private Texture2D LoadTextureWithRetry(string assetPath)
        {
            // Two attempts at most, so one texture blocks the caller for about 25 ms at worst,
            // plus the load time.
            const int maxAttempts = 2;
            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                try
                {
                    Texture2D texture = AssetLoader.LoadTexture(assetPath);
                    if (texture != null)
                    {
                        return texture;
                    }
                    // The sleep happens only between attempts, never after the last one.
                    if (attempt == 1)
                    {
                        System.Threading.Thread.Sleep(25);
                    }
                }
                catch (Exception)
                {
                    if (attempt == 1)
                    {
                        System.Threading.Thread.Sleep(25);
                    }
                }
            }

            return null;
        }
        
        /// <summary>
        /// Create placeholder button textures with normal and depressed states
        /// </summary>
        private void CreatePlaceholderButtonTextures()
        {
            // Each slot is checked on its own, so a mix of loaded images and placeholders is
            // possible.
            if (leftButtonNormalTexture == null)
            {
                leftButtonNormalTexture = CreateDLTStyleButton("L", false);
            }
            if (leftButtonDepressedTexture == null)
            {
                leftButtonDepressedTexture = CreateDLTStyleButton("L", true);
            }
            if (rightButtonNormalTexture == null)
            {
                rightButtonNormalTexture = CreateDLTStyleButton("R", false);
            }
            if (rightButtonDepressedTexture == null)
            {
                rightButtonDepressedTexture = CreateDLTStyleButton("R", true);
            }
        }
        
        /// <summary>
        /// Create a DLT-style button with normal or depressed state
        /// </summary>
        private Texture2D CreateDLTStyleButton(string label, bool depressed)
        {
            // Builds a 120x120 square in three layers: a 3-pixel gray border; in the normal state
            // only, a ring on pixels 3 to 5 from the edge tinted 30% toward green; and a centre
            // square on pixels 40 to 79 tinted 10%.
            int size = 120;
            Texture2D buttonTexture = new Texture2D(graphicsDevice, size, size);
            Color[] buttonData = new Color[size * size];
            
            // DLT button colors
            Color backgroundColor = depressed ? new Color(45, 45, 45) : new Color(60, 60, 60); // Darker when depressed
            Color borderColor = new Color(100, 100, 100); // Gray border
            Color highlightColor = new Color(75, 241, 0); // DLT green for highlights
            
            for (int i = 0; i < buttonData.Length; i++)
            {
                buttonData[i] = backgroundColor;
            }
            
            // Add DLT-style button with green border and highlights
            for (int x = 0; x < size; x++)
            {
                for (int y = 0; y < size; y++)
                {
                    // Row-major index: pixel (x, y) sits at y * 120 + x.
                    int index = y * size + x;
                    
                    // Outer border (gray)
                    if (x < 3 || x >= size - 3 || y < 3 || y >= size - 3)
                    {
                        // Example: x = 1 at any y is border. x = 4, y = 50 is ring in the normal
                        // state; in the depressed state it falls through to the centre test, fails
                        // it because x is below 40, and keeps the fill.
                        buttonData[index] = borderColor;
                    }
                    // Inner green highlight (only when not depressed)
                    else if (!depressed && (x < 6 || x >= size - 6 || y < 6 || y >= size - 6))
                    {
                        // Lerp by 0.3 moves each channel 30% of the way from the fill colour
                        // toward the green.
                        buttonData[index] = Color.Lerp(backgroundColor, highlightColor, 0.3f);
                    }
                    // Center highlight
                    else if (x >= size/3 && x < 2*size/3 && y >= size/3 && y < 2*size/3)
                    {
                        // Uses integer thirds: 120/3 = 40 and 2*120/3 = 80, so the centre covers
                        // 40 to 79 on both axes.
                        buttonData[index] = Color.Lerp(backgroundColor, highlightColor, 0.1f);
                    }
                }
            }
            
            buttonTexture.SetData(buttonData);
            return buttonTexture;
        }
        
        /// <summary>
        /// Create a placeholder button texture (legacy method for single state)
        /// </summary>
        private Texture2D CreatePlaceholderButton(string label)
        {
            // Builds a 200x200 dark green square with a 5-pixel bright green border.
            int size = 200;
            Texture2D buttonTexture = new Texture2D(graphicsDevice, size, size);
            Color[] buttonData = new Color[size * size];
            
            // Create a simple button with DLT-style colors (dark green background with bright green border)
            for (int i = 0; i < buttonData.Length; i++)
            {
                buttonData[i] = new Color(0, 80, 0); // Dark green background
            }
            
            // Add bright green border
            for (int x = 0; x < size; x++)
            {
                for (int y = 0; y < size; y++)
                {
                    if (x < 5 || x >= size - 5 || y < 5 || y >= size - 5)
                    {
                        buttonData[y * size + x] = new Color(75, 241, 0); // DLT green border
                    }
                }
            }
            
            buttonTexture.SetData(buttonData);
            return buttonTexture;
        }
        
        /// <summary>
        /// Setup UI element positions and bounds - matches original layout
        /// </summary>
        private void SetupUIBounds()
        {
            // Left button area: 0 to screenWidth/5, height = screenHeight/2.8, positioned at bottom
            int buttonWidth = screenWidth / 5;
            // Example on a 1920x1080 viewport: each background is 384 wide and (int)(1080/2.8) =
            // 385 tall, with its top at 1080 - 385 = 695.
            int buttonHeight = (int)(screenHeight / 2.8);
            // The button areas sit flush with the bottom edge of the screen.
            int buttonTopPosition = screenHeight - buttonHeight;
            
            // Background button areas
            leftButtonBackgroundBounds = new Rectangle(
                0,
                buttonTopPosition,
                buttonWidth,
                buttonHeight
            );
            
            // The right background starts 47 pixels further left than flush right; for 1920 wide
            // that is 1920 - 384 - 47 = 1489.
            rightButtonBackgroundBounds = new Rectangle(
                screenWidth - buttonWidth - 47, // 47 = -50 + 3 (matching original offset)
                buttonTopPosition,
                buttonWidth,
                buttonHeight
            );
            
            // Button image sizes
            int buttonImageSize = (int)(screenWidth / 6.4);
            
            // Center left button image in its background
            int leftImageX = leftButtonBackgroundBounds.X + (leftButtonBackgroundBounds.Width - buttonImageSize) / 2;
            // Example at 1920x1080: the image is (int)(1920/6.4) = 300 square, giving left image X
            // = (384 - 300)/2 = 42 and Y = 695 + (385 - 300)/2 = 737.
            int leftImageY = leftButtonBackgroundBounds.Y + (leftButtonBackgroundBounds.Height - buttonImageSize) / 2;
            
            leftButtonImageBounds = new Rectangle(
                leftImageX,
                leftImageY,
                buttonImageSize,
                buttonImageSize
            );
            
            // Center right button image in its background
            int rightImageX = rightButtonBackgroundBounds.X + (rightButtonBackgroundBounds.Width - buttonImageSize) / 2;
            // The same centring inside the right background; for 1920 wide the right image X is
            // 1489 + 42 = 1531.
            int rightImageY = rightButtonBackgroundBounds.Y + (rightButtonBackgroundBounds.Height - buttonImageSize) / 2;
            
            rightButtonImageBounds = new Rectangle(
                rightImageX,
                rightImageY,
                buttonImageSize,
                buttonImageSize
            );
            
            // Update the main button bounds for input detection (use image bounds)
            leftButtonBounds = leftButtonImageBounds;
            // The input rectangles match the drawn images, so they shift together on resize.
            rightButtonBounds = rightButtonImageBounds;
            
            // Center text positions
            centerTextPosition = new Vector2(screenWidth / 2, screenHeight / 2);
            // Both points use integer division before conversion to floats.
            instructionTextPosition = new Vector2(screenWidth / 2, screenHeight / 2 - 100);
        }

        private static int? ExtractDigit(string soundName)
        {
            // Reads only the fifth character of the sound name. Example: a name whose fifth
            // character is '7' gives 7; a name of four or fewer characters, or with a non-digit
            // there, gives null.
            if (!string.IsNullOrEmpty(soundName) && soundName.Length > 4 && char.IsDigit(soundName[4]))
            {
                // Subtracting '0' turns the digit character into its number 0 to 9.
                return soundName[4] - '0';
            }

            return null;
        }

        private int? GetDistractorNumber()
        {
            // The distractor is the sound in the ear opposite currentTrialEar, the ear fixed when
            // the pair opened.
            string distractorName = currentTrialEar == PreferredTGTEar.Left ? currentRightSoundName : currentLeftSoundName;
            return ExtractDigit(distractorName);
        }

        /// <summary>
        /// Process user answer
        /// </summary>
        private void HandleAnswer(bool selectedLeft)
        {
            // Records at most one row per pair: a scored answer when a number was expected,
            // otherwise an incorrect row for pressing at all. Counts and events are updated after
            // the lock is released.
            if (!isGameActive)
            {
                return;
            }

            bool scoreChanged = false;
            lock (trialLock)
            {
                // Checked again under the lock because PressButton checks without it; a press
                // after the window closes, or a second press on the same pair, is ignored.
                if (!isResponseWindowOpen || hasRespondedToCurrentSound)
                {
                    return;
                }

                // Set before scoring, so a press that arrives at the same moment from another
                // source finds the pair already answered.
                hasRespondedToCurrentSound = true;

                // Scoring rule: left means the target digit is odd, right means it is even.
                if (isResponseRequired)
                {
                    totalCount++;
                    isResponseRequired = false;

                    // If the digit cannot be read, targetIsOdd stays false, so a right press
                    // counts as correct.
                    bool targetIsOdd = false;
                    if (!string.IsNullOrEmpty(currentTargetEarSound) && currentTargetEarSound.Length > 4)
                    {
                        char c = currentTargetEarSound[4];
                        if (char.IsDigit(c))
                        {
                            targetIsOdd = (c - '0') % 2 == 1;
                        }
                    }
                    // Example: target digit 3 is odd, so Left is correct and Right wrong; digit 4
                    // is even, so Right is correct.
                    bool correct = (selectedLeft == targetIsOdd);

                    if (correct)
                    {
                        correctCount++;
                    }

                    // ResponseTime is the value of audioTimer, the seconds since this pair's
                    // window opened.
                    scoreData.Add(new DLTScoreData
                    {
                        QuestionNumber = totalCount,
                        SessionIndex = CurrentSessionIndex,
                        TargetEar = currentTrialEar.ToString(),
                        SelectedEar = selectedLeft ? "Left" : "Right",
                        IsCorrect = correct,
                        ResponseTime = audioTimer,
                        TargetNumber = ExtractDigit(currentTargetEarSound),
                        DistractorNumber = GetDistractorNumber()
                    });
                }
                else
                {
                    // This branch runs when the target ear's sound was not a number; the press
                    // still advances totalCount and always counts as incorrect.
                    totalCount++;
                    scoreData.Add(new DLTScoreData
                    {
                        QuestionNumber = totalCount,
                        SessionIndex = CurrentSessionIndex,
                        TargetEar = currentTrialEar.ToString(),
                        SelectedEar = selectedLeft ? "Left" : "Right",
                        IsCorrect = false,
                        ResponseTime = audioTimer,
                        TargetNumber = null,
                        DistractorNumber = GetDistractorNumber(),
                        Notes = "Responded to letter (should not respond)"
                    });
                }

                // The score event fires after the lock is released, so subscribers never run while
                // the lock is held.
                scoreChanged = true;
            }

            if (scoreChanged)
            {
                UpdateScore();
            }
        }
        
        /// <summary>
        /// Update score display
        /// </summary>
        private void UpdateScore()
        {
            // Passes the running correct and total counts, read without taking the lock.
            OnScoreUpdated?.Invoke(correctCount, totalCount);
        }
        
        /// <summary>
        /// Update game state
        /// </summary>
        public void Update(GameTime gameTime)
        {
            // While inactive no time accrues, so paused time does not count toward the limit.
            if (!isGameActive)
                return;
            
            // Frame time in seconds, used to advance the response timer and the switch countdown.
            float deltaTime = (float)gameTime.ElapsedGameTime.TotalSeconds;
            
            // Update elapsed time
            elapsedTime += gameTime.ElapsedGameTime;
            
            // Check for game end
            if (elapsedTime >= timeLimit)
            {
                // Once the limit is reached, EndGame runs and this frame skips the timer,
                // countdown and input.
                EndGame();
                return;
            }
            
            // Update audio timer
            if (isResponseWindowOpen)
            {
                // Advances only while a pair's window is open, so ResponseTime measures from that
                // pair's start.
                audioTimer += deltaTime;
            }
            
            // Runs before input, so a switch that becomes pending this frame is visible to the
            // next trial gap.
            UpdateEarSwitchTimer(deltaTime);
            
            // Handle input
            HandleInput();
        }

        public static bool IsAnswerKey(Windows.System.VirtualKey key)
        {
            // Same keys that HandleKeyDown and HandleKeyUp accept: Z, Divide and key code 191.
            return key == Windows.System.VirtualKey.Z
                || key == Windows.System.VirtualKey.Divide
                || key == (Windows.System.VirtualKey)191;
        }
        
        /// <summary>
        /// Handle user input with single press detection
        /// </summary>
        private void HandleInput()
        {
            // Get current keyboard state
            KeyboardState keyboardState = Keyboard.GetState();
            
            // Handle Z key press (left answer)
            if (keyboardState.IsKeyDown(Keys.Z))
            {
                // A press registers only on the frame the key goes down and only when no other
                // press holds the latch. Example: hold Z, then press slash; slash is ignored and
                // stays ignored until it is pressed again after Z is released.
                if (!previousKeyboardState.IsKeyDown(Keys.Z) && !isButtonActive)
                {
                    // Z key just pressed - start single press detection
                    isButtonActive = true;
                    isLeftKeyPressed = true;
                    PressButton(true);
                }
            }
            else if (previousKeyboardState.IsKeyDown(Keys.Z))
            {
                // Z key just released - reset single press detection
                if (isLeftKeyPressed)
                {
                    // Releases only if this key set the latch, so releasing Z cannot cancel a
                    // press made by another source.
                    ReleaseButton(true);
                    isLeftKeyPressed = false;
                    isButtonActive = false;
                }
            }
            
            // Handle Forward slash key press (right answer)
            if (keyboardState.IsKeyDown(Keys.OemQuestion))
            {
                // Same rising-edge and latch rule for the right answer key.
                if (!previousKeyboardState.IsKeyDown(Keys.OemQuestion) && !isButtonActive)
                {
                    // Forward slash key just pressed - start single press detection
                    isButtonActive = true;
                    isRightKeyPressed = true;
                    PressButton(false);
                }
            }
            else if (previousKeyboardState.IsKeyDown(Keys.OemQuestion))
            {
                // Forward slash key just released - reset single press detection
                if (isRightKeyPressed)
                {
                    ReleaseButton(false);
                    isRightKeyPressed = false;
                    isButtonActive = false;
                }
            }
            
            // Saved for the next frame's edge test; ResetTransientInputState sets it back to the
            // no-keys-down default.
            previousKeyboardState = keyboardState;
        }
        
        /// <summary>
        /// Render the game
        /// </summary>
        public void Draw(GameTime gameTime)
        {
            // Draws on every call, paused or not, so the buttons stay on screen between sessions.
            spriteBatch.Begin();
            
            // Draw button backgrounds with borders
            DrawButtonBackground(leftButtonBackgroundBounds);
            // Backgrounds come first so the button images draw on top of them.
            DrawButtonBackground(rightButtonBackgroundBounds);
            
            // Draw button images (normal or depressed)
            DrawButtonImage(leftButtonImageBounds, leftButtonPressed, true);
            // The pressed flags select the depressed textures while a key, key event or controller
            // press is held.
            DrawButtonImage(rightButtonImageBounds, rightButtonPressed, false);
            
            spriteBatch.End();
        }
        
        /// <summary>
        /// Draw button background with border
        /// </summary>
        private void DrawButtonBackground(Rectangle bounds)
        {
            // Draw background
            spriteBatch.Draw(whitePixel, bounds, buttonBackgroundColor);
            
            // Draw border
            // Top border
            spriteBatch.Draw(whitePixel, new Rectangle(bounds.X, bounds.Y, bounds.Width, BORDER_WIDTH), buttonBorderColor);
            // Bottom border
            spriteBatch.Draw(whitePixel, new Rectangle(bounds.X, bounds.Y + bounds.Height - BORDER_WIDTH, bounds.Width, BORDER_WIDTH), buttonBorderColor);
            // Left border
            spriteBatch.Draw(whitePixel, new Rectangle(bounds.X, bounds.Y, BORDER_WIDTH, bounds.Height), buttonBorderColor);
            // Right border
            spriteBatch.Draw(whitePixel, new Rectangle(bounds.X + bounds.Width - BORDER_WIDTH, bounds.Y, BORDER_WIDTH, bounds.Height), buttonBorderColor);
        }
        
        /// <summary>
        /// Draw button image (normal or depressed state)
        /// </summary>
        private void DrawButtonImage(Rectangle bounds, bool isPressed, bool isLeftButton)
        {
            // The texture is picked by side and by pressed state.
            Texture2D textureToUse;
            
            if (isLeftButton)
            {
                textureToUse = isPressed ? leftButtonDepressedTexture : leftButtonNormalTexture;
            }
            else
            {
                textureToUse = isPressed ? rightButtonDepressedTexture : rightButtonNormalTexture;
            }
            
            // Only a null slot reaches the drawn fallback; placeholders normally fill every slot
            // during load.
            if (textureToUse != null)
            {
                spriteBatch.Draw(textureToUse, bounds, Color.White);
            }
            else
            {
                // Fallback: draw a colored rectangle if texture is missing
                DrawButtonFallback(bounds, isPressed, isLeftButton);
            }
        }
        
        /// <summary>
        /// Fallback button drawing when textures are not available
        /// </summary>
        private void DrawButtonFallback(Rectangle bounds, bool isPressed, bool isLeftButton)
        {
            // Without the white pixel nothing can be drawn, so that button is left blank.
            if (whitePixel == null)
            {
                return;
            }
            
            // Draw DLT-style button fallback
            Color bgColor = isPressed ? new Color(45, 45, 45) : new Color(60, 60, 60);
            // Fallback look: a dark fill, darker when pressed, a 3-pixel green border, and a
            // centred square a quarter of the width.
            Color borderColor = new Color(75, 241, 0); // DLT green
            
            // Background
            spriteBatch.Draw(whitePixel, bounds, bgColor);
            
            // Green border
            int borderWidth = 3;
            // The four border strips lie inside the bounds, so the button does not grow beyond its
            // rectangle.
            spriteBatch.Draw(whitePixel, new Rectangle(bounds.X, bounds.Y, bounds.Width, borderWidth), borderColor);
            spriteBatch.Draw(whitePixel, new Rectangle(bounds.X, bounds.Y + bounds.Height - borderWidth, bounds.Width, borderWidth), borderColor);
            spriteBatch.Draw(whitePixel, new Rectangle(bounds.X, bounds.Y, borderWidth, bounds.Height), borderColor);
            spriteBatch.Draw(whitePixel, new Rectangle(bounds.X + bounds.Width - borderWidth, bounds.Y, borderWidth, bounds.Height), borderColor);
            
            // Simple center indicator
            int centerSize = bounds.Width / 4;
            // Example: a 300-wide button gets a 75-pixel square centred on its midpoint.
            Rectangle center = new Rectangle(
                bounds.X + bounds.Width / 2 - centerSize / 2,
                bounds.Y + bounds.Height / 2 - centerSize / 2,
                centerSize,
                centerSize
            );
            // Multiplying a Color by 0.7 scales all four channels, alpha included, giving a
            // fainter green.
            spriteBatch.Draw(whitePixel, center, borderColor * 0.7f);
        }
        
        /// <summary>
        /// Draw centered text (fallback implementation)
        /// </summary>
        private void DrawCenteredText(string text, Vector2 position, Color color)
        {
            // Simple fallback text rendering - draw a rectangle where text would be
            int textWidth = text.Length * 10; // Approximate
            // Width is estimated at 10 pixels per character; example: a 5-character string gives a
            // 50x20 box centred on the position.
            int textHeight = 20;
            // Draws a box where the text would sit, not the glyphs themselves.
            Rectangle textBounds = new Rectangle(
                (int)position.X - textWidth / 2,
                (int)position.Y - textHeight / 2,
                textWidth,
                textHeight
            );
            
            // Multiplying the Color by 0.3 scales every channel, which makes the box faint.
            spriteBatch.Draw(whitePixel, textBounds, color * 0.3f);
        }
        
        /// <summary>
        /// Set left button pressed state
        /// </summary>
        public void SetLeftButtonPressed(bool pressed)
        {
            // Only the visual flag that Draw reads; answers are handled by PressButton.
            leftButtonPressed = pressed;
        }
        
        /// <summary>
        /// Set right button pressed state
        /// </summary>
        public void SetRightButtonPressed(bool pressed)
        {
            // Only the visual flag for the right button; scoring is unaffected.
            rightButtonPressed = pressed;
        }
        
        /// <summary>
        /// Press button (visual and answer logic)
        /// </summary>
        private void PressButton(bool isLeft)
        {
            // Set visual pressed state
            if (isLeft)
            {
                // The visual press is shown even when no window is open, so the player sees the
                // key registered.
                SetLeftButtonPressed(true);
            }
            else
            {
                SetRightButtonPressed(true);
            }
            
            // Process answer immediately when pressed (single press detection)
            if (isResponseWindowOpen && !hasRespondedToCurrentSound)
            {
                // The unlocked check here only skips obvious no-ops; HandleAnswer repeats it under
                // the lock.
                HandleAnswer(isLeft);
            }
        }
        
        /// <summary>
        /// Release button (visual only)
        /// </summary>
        private void ReleaseButton(bool isLeft)
        {
            if (isLeft)
            {
                // Releasing changes the visuals only; the answer was already taken on press.
                SetLeftButtonPressed(false);
            }
            else
            {
                SetRightButtonPressed(false);
            }
        }
        
        /// <summary>
        /// Handle pointer pressed
        /// </summary>
        public void HandlePointerPressed(Point position)
        {
        }
        
        /// <summary>
        /// Handle pointer moved
        /// </summary>
        public void HandlePointerMoved(Point position)
        {
        }
        
        /// <summary>
        /// Handle pointer released
        /// </summary>
        public void HandlePointerReleased(Point position)
        {
        }
        
        /// <summary>
        /// Handle key down
        /// </summary>
        public void HandleKeyDown(VirtualKey key)
        {
            // Event-driven version of HandleInput sharing the same latch, so one keypress seen by
            // both the event and the polling registers only once.
            if (key == VirtualKey.Z && !isButtonActive)
            {
                isButtonActive = true;
                isLeftKeyPressed = true;
                PressButton(true);
            }
            else if ((key == VirtualKey.Divide || key == (VirtualKey)191) && !isButtonActive)
            {
                // The right answer is accepted from Divide or key code 191.
                isButtonActive = true;
                isRightKeyPressed = true;
                PressButton(false);
            }
        }
        
        /// <summary>
        /// Handle key up
        /// </summary>
        public void HandleKeyUp(VirtualKey key)
        {
            // Releases only the side that holds the latch; a key-up for the other key does
            // nothing.
            if (key == VirtualKey.Z && isLeftKeyPressed)
            {
                ReleaseButton(true);
                isLeftKeyPressed = false;
                isButtonActive = false;
            }
            else if ((key == VirtualKey.Divide || key == (VirtualKey)191) && isRightKeyPressed)
            {
                // Clears the latch set by HandleKeyDown for the right answer key.
                ReleaseButton(false);
                isRightKeyPressed = false;
                isButtonActive = false;
            }
        }
        
        /// <summary>
        /// Reset transient button/input state.
        /// </summary>
        public void ResetTransientInputState()
        {
            // Clears every press source's latch and the visual flags; StartGame calls it so
            // nothing held from a previous session carries over.
            isButtonActive = false;
            isLeftKeyPressed = false;
            isRightKeyPressed = false;
            isControllerLeftPressed = false;
            isControllerRightPressed = false;
            SetLeftButtonPressed(false);
            SetRightButtonPressed(false);
            // Default states report no keys down, so any key still held counts as a new press on
            // the next poll.
            previousKeyboardState = default(KeyboardState);
            previousMouseState = default(MouseState);
        }

        /// <summary>
        /// Handle screen resize
        /// </summary>
        public void OnResize(int width, int height)
        {
            // Only the layout is rebuilt; textures and game state are kept.
            screenWidth = width;
            screenHeight = height;
            // Recomputes every button rectangle from the new size.
            SetupUIBounds();
        }

        /// <summary>
        /// Full-mode ear switching profile: normal speed with a fixed voice rate.
        /// </summary>
        private void ApplyFullModeAudioProfile()
        {
            // Overrides the settings applied in SetupAudioService: normal speed and a voice rate
            // of 0.1.
            audioService.SetSlowSpeed(false);
            audioService.SetVoiceRate(0.1);
        }

        private float RollNextEarSwitchInterval()
        {
            // The interval comes from the scheduler using the scene's shared generator.
            return DLTEarSwitchScheduler.RollNextIntervalSeconds(earSwitchRandom);
        }

        private void UpdateEarSwitchTimer(float deltaTime)
        {
            // The countdown runs only in an active full-mode session with no switch already
            // pending.
            if (!enableEarSwitching || !isGameActive || pendingEarSwitch)
            {
                return;
            }

            // Example: a 12-second roll reaches zero after about 12 seconds of active play.
            earSwitchCountdownSeconds -= deltaTime;
            // While time remains on the countdown nothing is scheduled.
            if (earSwitchCountdownSeconds > 0f)
            {
                return;
            }

            // Skip scheduling when too little game time remains (avoid awkward late switch).
            if ((timeLimit - elapsedTime).TotalSeconds < 5)
            {
                // With under 5 seconds of the session left no switch is marked; the countdown
                // stays at or below zero and this check fails on every later frame, so no more
                // switches occur. Example: zero reached at 57 of 60 seconds leaves 3, so it is
                // skipped.
                return;
            }

            // Only marks the switch; the ear changes later, in the audio service's trial gap, so a
            // pair is never relabelled mid-play.
            pendingEarSwitch = true;
            earSwitchCountdownSeconds = 0f;
        }

        /// <summary>
        /// Trial-gap callback (on the audio thread, between rounds): switch ear with earcon.
        /// Switch count + announcement fire on the next trial's open (see audioService callback).
        /// </summary>
        private async Task ProcessPendingEarSwitchAsync()
        {
            // Runs from the audio service between pairs; does nothing unless a switch is pending
            // in an active full-mode session.
            if (!enableEarSwitching || !isGameActive || !pendingEarSwitch)
            {
                return;
            }

            // Cleared before the await, so the next trial gap cannot start the same switch twice.
            pendingEarSwitch = false;
            // A new interval is rolled now, and the countdown resumes during the cue because no
            // switch is pending any more.
            earSwitchCountdownSeconds = RollNextEarSwitchInterval();

            // The scheduler gives the opposite ear to the current target.
            PreferredTGTEar newEar = DLTEarSwitchScheduler.OtherEar(targetEar);
            // Saved before the cue plays, so a pause, end or restart during the cue cancels the
            // switch.
            int generation = sessionGeneration;
            // The cue announces the new ear before the ear changes; the cue's result does not
            // affect the switch.
            bool playedCue = await soundManager.PlayDLTEarCueAsync(newEar == PreferredTGTEar.Left);
            if (generation != sessionGeneration || !isGameActive)
            {
                return;
            }

            // Checked again under the lock because the generation can change between the unlocked
            // check and this point.
            lock (trialLock)
            {
                // A pause or end in the gap before the lock means the switch is dropped.
                if (generation != sessionGeneration)
                {
                    return;
                }

                // Later pairs are judged against the new ear; the pair that opens next records it
                // as currentTrialEar.
                targetEar = newEar;
                // Counting and announcing wait until the first pair on the new ear actually opens.
                switchAwaitingFirstTrial = true;
            }
        }
        
        /// <summary>
        /// Setup audio service
        /// </summary>
        private void SetupAudioService()
        {
            // Configure audio settings
            audioService.SetSlowSpeed(settings.IsSlowSpeed);
            // Applies the speed and rate from settings once per scene; full-mode StartGame
            // overrides both.
            audioService.SetVoiceRate(settings.VoiceRate);
            
            // Enable DLT audio
            audioService.SetSoundEnabled(true);
            
            // Setup callbacks
            audioService.OnSoundPairStarting = (leftSound, rightSound, leftIsNumber, rightIsNumber) =>
            {
                // Opens the response window for a new pair. Under the lock it resets the timer,
                // records the sound names and the trial ear, and works out whether an answer is
                // expected. The switch announcement, if any, is raised after the lock is released.
                PreferredTGTEar? switchAnnouncement = null;
                lock (trialLock)
                {
                isResponseWindowOpen = true;
                audioTimer = 0f;
                currentLeftSoundName = leftSound;
                currentRightSoundName = rightSound;
                // This snapshot is what every row for this pair records as the target ear.
                currentTrialEar = targetEar;
                    // The first pair after a switch adds to the totals for the side switched to
                    // and queues the announcement.
                    if (switchAwaitingFirstTrial)
                    {
                        switchAwaitingFirstTrial = false;
                        switchCount++;
                        if (targetEar == PreferredTGTEar.Left)
                        {
                            switchesToLeft++;
                        }
                        else
                        {
                            switchesToRight++;
                        }

                        switchAnnouncement = targetEar;
                    }
                    // A new pair always allows one fresh answer.
                    hasRespondedToCurrentSound = false;

                    // Determine if response is required based on target ear and sound type
                    if (targetEar == PreferredTGTEar.Left && leftIsNumber)
                    {
                        // Example: with the target Left and a number on the left, an answer is
                        // expected and its digit comes from the left sound; with only the right
                        // sound a number, no answer is expected and a press becomes an incorrect
                        // row.
                        isResponseRequired = true;
                        currentTargetEarSound = leftSound;
                    }
                    else if (targetEar == PreferredTGTEar.Right && rightIsNumber)
                    {
                        isResponseRequired = true;
                        currentTargetEarSound = rightSound;
                    }
                    else
                    {
                        // Neither condition held, so the target ear's sound is not a number and no
                        // target name is kept.
                        isResponseRequired = false;
                        currentTargetEarSound = "";
                    }
                }

                // Raised outside the lock so a subscriber can call back into the scene without
                // holding it.
                if (switchAnnouncement.HasValue)
                {
                    OnEarSwitchAnnouncement?.Invoke(switchAnnouncement.Value);
                }
            };
            
            // Called when a pair's response time is up; closes the window and records a miss if
            // one is due.
            audioService.OnCheckForMissedResponse = () =>
            {
                CheckForMissedResponse();
            };
            
            // Sends the current totals again once a pair has finished.
            audioService.OnSoundPairComplete = () =>
            {
            // The counts are read without taking the lock.
            OnScoreUpdated?.Invoke(correctCount, totalCount);
            };

            audioService.OnSoundPairAborted = () =>
            {
                // An aborted pair closes the window without writing a miss row, so an interrupted
                // pair leaves the score unchanged.
                lock (trialLock)
                {
                    isResponseWindowOpen = false;
                    isResponseRequired = false;
                    currentTargetEarSound = "";
                    hasRespondedToCurrentSound = false;
                }
            };
        }
        
        /// <summary>
        /// Start audio sequence
        /// </summary>
        private async void StartAudioSequence()
        {
            // Nothing starts if the session was paused or ended before this runs.
            if (!isGameActive)
            {
                return;
            }

            // Saved before the delay, so a pause or restart during the wait stops the sequence.
            int startGeneration = sessionGeneration;

            // A zero delay skips the wait and goes straight to the checks.
            if (preAudioStartupDelayMs > 0)
            {
                await Task.Delay(preAudioStartupDelayMs);
            }

            // Both flags are checked because pause raises the generation and clears isGameActive,
            // while a restart raises only the generation.
            if (!isGameActive || startGeneration != sessionGeneration)
            {
                return;
            }

            // Full mode plays the current ear's cue before the first pair.
            if (enableEarSwitching)
            {
                // After the check above this holds the same value as startGeneration.
                int generation = sessionGeneration;
                await soundManager.PlayDLTEarCueAsync(targetEar == PreferredTGTEar.Left);
                if (generation != sessionGeneration)
                {
                    return;
                }
            }

            // Checked again after the cue, because the game may have become inactive while it
            // played.
            if (!isGameActive)
            {
                return;
            }

            // Raised just before playback begins, after the delay and any cue.
            OnAudioStarted?.Invoke();

            // Playback drives the pair callbacks that open and close response windows for the rest
            // of the session.
            await audioService.StartPlayback();
        }
        
        /// <summary>
        /// Check for missed response
        /// </summary>
        private void CheckForMissedResponse()
        {
            // Runs when a pair's window ends. A required but unanswered pair becomes a miss row;
            // the response state is then cleared, so later presses for this pair are ignored.
            bool scoreChanged = false;
            lock (trialLock)
            {
                // Closed first, so a press racing with this call fails the window check in
                // HandleAnswer.
                isResponseWindowOpen = false;
                // A pair that was answered or needed no answer writes no row.
                if (isResponseRequired && !hasRespondedToCurrentSound)
                {
                    totalCount++;
                    // Miss rows use SelectedEar "None" and a ResponseTime of -1 to mark that there
                    // was no press.
                    scoreData.Add(new DLTScoreData
                    {
                        QuestionNumber = totalCount,
                        SessionIndex = CurrentSessionIndex,
                        TargetEar = currentTrialEar.ToString(),
                        SelectedEar = "None",
                        IsCorrect = false,
                        ResponseTime = -1, // No response
                        TargetNumber = ExtractDigit(currentTargetEarSound),
                        DistractorNumber = GetDistractorNumber()
                    });
                    scoreChanged = true;
                }

                // Cleared for every pair, whether or not a miss was written.
                isResponseRequired = false;
                currentTargetEarSound = "";
                hasRespondedToCurrentSound = false;
            }

            // The score event fires after the lock is released, as in HandleAnswer.
            if (scoreChanged)
            {
                UpdateScore();
            }
        }
        
        /// <summary>
        /// End the current test
        /// </summary>
        private void EndGame()
        {
            // isTestComplete stops ResumeGame from restarting this session.
            isGameActive = false;
            isTestComplete = true;
            // Any startup delay, cue or pending trial-gap switch that finishes later will drop
            // out.
            sessionGeneration++;
            // Only full mode plays ear cues, so only it has cues to stop.
            if (enableEarSwitching)
            {
                soundManager.StopDLTEarCues();
            }
            
            // Stop controller input for DLT mode
            controllerIntegration?.StopDLTInput();
            
            // Stop audio
            audioService.StopPlayback();
            
            // Copy data for the next session / final-session results
            List<DLTScoreData> scoreDataCopy = new List<DLTScoreData>(scoreData);

            // A non-final full-mode session hands its rows to OnSessionComplete and skips
            // OnTestComplete.
            if (enableEarSwitching && !isFinalSession)
            {
                // The list holds only this session's rows, since StartGame clears them before each
                // session.
                OnSessionComplete?.Invoke(scoreDataCopy);
                return;
            }

            // A final session, or one without ear switching, reports its rows as the completed
            // test.
            OnTestComplete?.Invoke(scoreDataCopy);
        }
        
        /// <summary>
        /// Setup controller integration callbacks for DLT mode
        /// </summary>
        private void SetupControllerIntegrationCallbacks()
        {
            // Both handlers are removed again in Dispose.
            if (controllerIntegration == null)
                return;
                
            // Controller presses go through the same latch and PressButton path as the keyboard.
            controllerIntegration.DLTLeftPressed += OnDLTLeftPressed;
            controllerIntegration.DLTRightPressed += OnDLTRightPressed;
        }
        
        /// <summary>
        /// Handle DLT left button pressed from controller
        /// </summary>
        private void OnDLTLeftPressed(object sender, EventArgs e)
        {
            // Controller presses give no release, so the handler sets the latch and presses, then
            // releases by itself 100 ms later. A press is ignored while another source holds the
            // latch or the game is inactive.
            if (!isButtonActive && isGameActive)
            {
                // Setting the latch blocks keyboard presses until the auto-release clears it.
                isButtonActive = true;
                isControllerLeftPressed = true;
                PressButton(true);
                
                // Auto-release after a short delay to simulate button press
                Task.Delay(100).ContinueWith(_ =>
                {
                    // The continuation runs on the thread pool and releases only if its flag is
                    // still set; ResetTransientInputState may have cleared it already.
                    if (isControllerLeftPressed)
                    {
                        ReleaseButton(true);
                        isControllerLeftPressed = false;
                        isButtonActive = false;
                    }
                });
            }
        }
        
        /// <summary>
        /// Handle DLT right button pressed from controller
        /// </summary>
        private void OnDLTRightPressed(object sender, EventArgs e)
        {
            // Right-side copy of the left handler: it latches, presses and auto-releases after 100
            // ms.
            if (!isButtonActive && isGameActive)
            {
                isButtonActive = true;
                isControllerRightPressed = true;
                PressButton(false);
                
                // Auto-release after a short delay to simulate button press
                Task.Delay(100).ContinueWith(_ =>
                {
                    if (isControllerRightPressed)
                    {
                        ReleaseButton(false);
                        isControllerRightPressed = false;
                        isButtonActive = false;
                    }
                });
            }
        }
        
        /// <summary>
        /// Clean up resources
        /// </summary>
        public void Dispose()
        {
            // The flag is set at the end, so only a fully completed Dispose blocks later calls.
            if (isDisposed)
                return;
            
            // Stop audio
            audioService?.StopPlayback();
            // The scene disposes whichever audio service it holds, including one passed into the
            // constructor.
            audioService?.Dispose();
            
            // Clean up content
            whitePixel?.Dispose();
            leftButtonTexture?.Dispose();
            rightButtonTexture?.Dispose();
            // Generated placeholders are created here too, so the scene disposes both loaded and
            // generated button textures.
            leftButtonNormalTexture?.Dispose();
            leftButtonDepressedTexture?.Dispose();
            rightButtonNormalTexture?.Dispose();
            rightButtonDepressedTexture?.Dispose();
            
            // Clean up controller integration callbacks
            if (controllerIntegration != null)
            {
                controllerIntegration.StopDLTInput();
                // Unsubscribing keeps the controller from calling into a disposed scene.
                controllerIntegration.DLTLeftPressed -= OnDLTLeftPressed;
                controllerIntegration.DLTRightPressed -= OnDLTRightPressed;
            }
            
            isDisposed = true;
        }
    }
}
