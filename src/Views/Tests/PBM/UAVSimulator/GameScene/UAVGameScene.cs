/*
 * Runs a timed direction-finding test. Each round picks a random aircraft direction and a
 * requested compass target, shows a rotated pointer in a left tracker panel and a building layout
 * in the right camera panel, and scores a click on the building in the requested direction. The
 * constructor loads textures, fixes the panel layout and builds the first round through
 * GenerateNewQuestion. Update starts the timer and callout, turns clicks into TargetData records
 * with feedback and a missile or instant explosion, and advances rounds until CompleteTest hands
 * the records to OnTestComplete. Escape opens a dialog that pauses play and takes paused time out
 * of reaction time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using QuadeLia.Services;
using QuadeLia.Views.Tests.PBM.UAVSimulator.Models;
using QuadeLia.Views.Tests.PBM.UAVSimulator.Services;
using QuadeLia.Views.Tests.PBM.UAVSimulator.Animation;
using QuadeLia.Views.Tests.PBM.UAVSimulator.Effects;

namespace QuadeLia.Views.Tests.PBM.UAVSimulator.GameScene
{
    /// <summary>
    /// Owns the textures and effect systems it creates, and Dispose releases them; the
    /// GraphicsDevice and SpriteBatch passed in stay with the caller.
    /// </summary>
    public class UAVGameScene : IDisposable
    {
        /// <summary>
        /// The same SpriteBatch is also handed to ParticleSystem, and every sprite in Draw goes
        /// through it between one Begin and End.
        /// </summary>
        private GraphicsDevice graphicsDevice;
        private SpriteBatch spriteBatch;
        /// <summary>
        /// Holds the time from the most recent Update. Click handling reads TotalGameTime from it
        /// to stamp the reaction time, the feedback start and the missile launch, so Update has to
        /// run before the first selection.
        /// </summary>
        private GameTime gameTime;

        // Scene dimensions (1600x1000 = same 1.6:1 aspect as the 1080-height viewport)
        private const int SceneWidth = 1600;
        private const int SceneHeight = 1000;
        /// <summary>
        /// Full 1600×1000 rectangle, used by the quit dialog's dimming overlay.
        /// </summary>
        private Rectangle sceneBounds;

        // Textures
        private Texture2D backgroundTexture;
        private Texture2D trackerViewBackground;
        private Texture2D northIndicatorTexture;
        private Texture2D pointerTexture;
        /// <summary>
        /// Pointer textures keyed by angle in degrees: the 16 keys from
        /// RoundToAvailablePointerAngle, plus 360 and -1, which serve as the start-of-round pointer
        /// when the show-correct-answer setting is on.
        /// </summary>
        private Dictionary<int, Texture2D> pointerTextures;
        private Texture2D hellfireTexture;
        /// <summary>
        /// Keyed by building index (1 to 25 for the grid layouts); key 105 holds the side-view
        /// centre texture used at 45°.
        /// </summary>
        private Dictionary<int, Texture2D> buildingTextures;
        /// <summary>
        /// Keyed by file name. A name is present only if its file loaded, so every lookup checks
        /// ContainsKey and falls back to buildingTextures.
        /// </summary>
        private Dictionary<string, Texture2D> diamondBuildingTextures;
        private Dictionary<string, Texture2D> treeTextures;
        private Dictionary<string, Texture2D> uiTextures;
        private Texture2D buildingDestroyedTexture;
        private Texture2D targetLockTexture;
        /// <summary>
        /// Passed to every Hellfire launch as the missile's model.
        /// </summary>
        private HellfireMissile hellfireMissile;

        // Fonts
        private SpriteFont mainFont;
        private SpriteFont labelFont;

        // Services
        private SoundManager soundManager;
        private AnimationSystem animationSystem;
        private ParticleSystem particleSystem;

        // Game state
        private bool isGameActive;
        /// <summary>
        /// Stops the per-frame game logic in Update. It is set to true only together with the quit
        /// dialog and cleared when the dialog closes.
        /// </summary>
        private bool isPaused;
        private bool isQuitDialogShown;
        /// <summary>
        /// Rounds finished so far. It is incremented when a reaction display ends and then compared
        /// with totalQuestions; TargetData.QuestionNumber is this value plus one.
        /// </summary>
        private int targetCounter;
        private int totalQuestions;
        private GameTime startTime;
        /// <summary>
        /// Game time at which the current round's reaction timer began; HideQuitDialog moves it
        /// forward by the time the dialog was open.
        /// </summary>
        private TimeSpan reactionStartTime;
        /// <summary>
        /// Set by GenerateNewQuestion and cleared by the first unpaused Update of the round, which
        /// starts the timer and, through isCalloutPending, the audio callout.
        /// </summary>
        private bool isReactionTimerPending;
        private bool isCalloutPending;

        // Target generation
        private AircraftDirection aircraftDirection;
        private RequestedTarget requestedTarget;
        /// <summary>
        /// Chosen from the aircraft direction. Thirty and Sixty use the diamond layout, Cardinal
        /// and FourtyFive use the 3×3 grid, and CalculateCorrectTargetIndex branches on the same
        /// value.
        /// </summary>
        private Offset currentOffset;
        /// <summary>
        /// Radians, clockwise on screen; applied to the tracker pointer in DrawTrackerView.
        /// </summary>
        private float pointerRotation;
        private Vector2 pointerPosition;
        /// <summary>
        /// Holds clickable buildings only. The reference centre building lives in centerBuilding
        /// instead, while buildingPositions records every placed building, the centre included.
        /// </summary>
        private List<TargetBuilding> targetBuildings;
        private List<Vector2> buildingPositions;
        private TargetBuilding centerBuilding;
        /// <summary>
        /// A TargetBuilding.Index value, not a position in targetBuildings; selections are compared
        /// against it by index.
        /// </summary>
        private int correctTargetIndex;
        private List<TreeSprite> trees;
        private Random random;
        /// <summary>
        /// Text such as "Target The N. BLDG", exposed through CurrentTargetLabel.
        /// </summary>
        private string targetLabelText;
        private Rectangle targetLabelBounds;

        // Layout
        private Rectangle trackerViewBounds;
        /// <summary>
        /// Right-hand panel holding the buildings, trees and target label. HandlePointerPressed
        /// only selects buildings for presses inside it.
        /// </summary>
        private Rectangle cameraViewBounds;

        // Camera view vertical offset (negative = lower in the viewport)
        private const int CameraViewTopMargin = 0;

        // Quit dialog
        private Rectangle quitDialogBounds;
        private Rectangle quitDialogAcceptButtonBounds;
        private Rectangle quitDialogCancelButtonBounds;
        /// <summary>
        /// Dialog metrics. InitializeQuitDialog restores these defaults,
        /// ApplyFullTestLeaveQuitDialogTextures replaces them with values scaled by 1.6, and
        /// DrawQuitDialog reads whichever set is current.
        /// </summary>
        private int quitDialogBorderThickness = 4;
        private int quitDialogButtonBorderThickness = 3;
        private int quitDialogTitleTopOffset = 36;
        private int quitDialogMessageTopOffset = 48;
        private int quitDialogTitleMessageGap = 12;
        private int quitDialogButtonBottomOffset = 100;
        /// <summary>
        /// Text textures built for the current dialog layout; both layout methods dispose the old
        /// ones before replacing them.
        /// </summary>
        private Texture2D quitDialogTitleTexture;
        private Texture2D quitDialogMessageTexture;
        private Texture2D quitDialogAcceptTextTexture;
        private Texture2D quitDialogCancelTextTexture;

        // Target label rendering
        private Texture2D targetLabelTextTexture;
        /// <summary>
        /// Text area plus padding, centred over the camera view by PositionTargetLabel; the border
        /// is drawn just outside it.
        /// </summary>
        private Rectangle targetLabelInnerRect;
        private const int TargetLabelPaddingX = 10;
        private const int TargetLabelPaddingY = 4;
        private const int TargetLabelBorderThickness = 5;

        /// <summary>
        /// State for one reusable feedback popup. Opacity is recomputed each frame from the shared
        /// reaction elapsed time. The box owns its TextTexture, which is disposed before each
        /// replacement and in Dispose.
        /// </summary>
        private class FeedbackBox
        {
            public Rectangle Bounds { get; set; }
            public string Text { get; set; }
            public Color TextColor { get; set; }
            public Color BorderColor { get; set; }
            public float Opacity { get; set; }
            public bool IsActive { get; set; }
            public TimeSpan StartTime { get; set; }
            public Vector2 Position { get; set; }
            public Texture2D TextTexture { get; set; }
            public Vector2 TextSize { get; set; }
        }

        private const int TargetLabelTopMargin = 0;

        // Answer / reaction state
        private bool showingReaction;
        /// <summary>
        /// Result of the last selection, written both in ProcessTargetSelection and in
        /// ShowTargetReaction.
        /// </summary>
        private bool wasCorrect;
        private string reactionText;
        /// <summary>
        /// Game time when feedback started. Update measures from it both for the fade animation and
        /// for the moment the round ends.
        /// </summary>
        private TimeSpan reactionDisplayTime;
        /// <summary>
        /// The correct box shows the reaction time and the incorrect box marks a miss;
        /// showCorrectAnswerBox marks the right building after a miss. All three are deactivated
        /// when the round ends.
        /// </summary>
        private FeedbackBox correctFeedbackBox;
        private FeedbackBox incorrectFeedbackBox;
        private FeedbackBox showCorrectAnswerBox;

        // Feedback box animation timing
        private const float FeedbackFadeInDuration = 0.5f;
        private const float FeedbackDisplayDuration = 1.0f;
        private const float FeedbackFadeOutDuration = 0.5f;

        // Data collection
        private List<TargetData> targetDataCollection;
        /// <summary>
        /// One id per scene instance, stamped on every TargetData so the rounds of one run can be
        /// grouped.
        /// </summary>
        private Guid testSessionId;

        // Input
        private MouseState previousMouseState;

        // Missile impact — fires when the missile animation finishes
        private bool pendingImpactSound;
        private TimeSpan impactScheduledAt;

        // Animation state - Hellfire Missile
        private bool isAnimatingMissile;
        /// <summary>
        /// The missile phase runs from launch until OnMissileImpact. The destruction phase runs
        /// from impact until UpdateAnimations sees more than 4 s pass. While either flag is set,
        /// Update does not end the round.
        /// </summary>
        private bool isAnimatingDestruction;
        /// <summary>
        /// Reset at launch and again at impact, so the 4-second destruction window counts from the
        /// hit.
        /// </summary>
        private TimeSpan animationStartTime;
        private int animatingBuildingIndex;
        private Vector2 missileStartPosition;
        private Vector2 missileTargetPosition;
        /// <summary>
        /// Set by both layout builders; DrawCameraView draws no buildings while it is false.
        /// </summary>
        private bool displayBuildingsInCameraView;

        // Safe vertical zone at top of tracker view (for back button strip + notch)
        private const int BackButtonSafeZoneHeight = 160;

        // Horizontal safe margin for tracker pointer spawn positions
        private const int TrackerPointerMarginX = 140;
        /// <summary>
        /// Pointer spawn margins. The top one is also compared with BackButtonSafeZoneHeight, and
        /// the larger of the two wins.
        /// </summary>
        private const int TrackerPointerMarginYTop = 170;
        private const int TrackerPointerMarginYBottom = 140;

        public string CurrentTargetLabel => targetLabelText;
        /// <summary>
        /// Read from settings on each access, so a change takes effect at the next reaction
        /// display.
        /// </summary>
        private double ReactionDisplayDuration =>
            UAVSettings.Instance.ReactionDisplayDurationSeconds;

        // Events
        public System.Action OnNavigateBack { get; set; }
        /// <summary>
        /// Receives the full per-round list when the last round ends.
        /// </summary>
        public System.Action<List<TargetData>> OnTestComplete { get; set; }
        /// <summary>
        /// Raised with the new label text every round, before the label texture is rendered.
        /// </summary>
        public System.Action<string> OnUpdateTargetLabel { get; set; }

        /// <summary>
        /// Minimum gap between two accepted Escape presses.
        /// </summary>
        private static readonly TimeSpan BackKeyDebounceInterval = TimeSpan.FromMilliseconds(120);
        private DateTime lastBackKeyHandledAtUtc = DateTime.MinValue;
        /// <summary>
        /// Until this time ShowQuitDialog ignores requests; HideQuitDialog sets it 180 ms ahead.
        /// </summary>
        private DateTime suppressBackRequestsUntilUtc = DateTime.MinValue;
        /// <summary>
        /// UTC time the dialog first opened, used to take paused time out of the reaction timer.
        /// </summary>
        private DateTime quitDialogShownAtUtc = DateTime.MinValue;

        /// <summary>
        /// Order matters here. LoadContent creates the textures and effect systems before
        /// InitializeScene sets the panel layout and generates the first round, which reads both.
        /// totalQuestions is read once, so later settings changes do not change the length of this
        /// run.
        /// </summary>
        public UAVGameScene(GraphicsDevice device, SpriteBatch batch)
        {
            graphicsDevice = device;
            spriteBatch = batch;
            random = new Random();
            targetDataCollection = new List<TargetData>();
            targetBuildings = new List<TargetBuilding>();
            buildingPositions = new List<Vector2>();
            trees = new List<TreeSprite>();
            testSessionId = Guid.NewGuid();
            correctFeedbackBox = new FeedbackBox();
            incorrectFeedbackBox = new FeedbackBox();
            showCorrectAnswerBox = new FeedbackBox();

            sceneBounds = new Rectangle(0, 0, SceneWidth, SceneHeight);

            var settings = UAVSettings.Instance;
            totalQuestions = settings.TotalTestQuestions;

            LoadContent();
            InitializeScene();
        }

        /// <summary>
        /// AssetLoader is initialised with the device first because every later texture load and
        /// placeholder goes through it.
        /// </summary>
        private void LoadContent()
        {
            AssetLoader.Initialize(graphicsDevice);

            // Load textures
            LoadGameTextures();

            // Load services
            soundManager = SoundManager.Instance;

            // Initialize other services
            particleSystem = new ParticleSystem(graphicsDevice, spriteBatch);
            // Created after particleSystem, which it takes as a dependency.
            animationSystem = new AnimationSystem(graphicsDevice, particleSystem);

            // Load buildings_destroyed texture (separate image for destroyed buildings)
            buildingDestroyedTexture = AssetLoader.LoadTexture("PBM/UAV/building_destroyed");

            // Load target lock texture (FCS radar lock image)
            targetLockTexture = AssetLoader.LoadTexture("PBM/UAV/target_lock");

            // Initialize missile model
            hellfireMissile = new HellfireMissile(graphicsDevice);
        }

        /// <summary>
        /// Loads the file textures and substitutes solid-colour placeholders wherever a load
        /// returns null, so the drawing code has a texture for each slot it reads.
        /// </summary>
        private void LoadGameTextures()
        {
            // Load or create background textures
            backgroundTexture = AssetLoader.CreateSolidColorTexture(new Color(26, 26, 26), 1, 1);
            trackerViewBackground = AssetLoader.LoadTexture("PBM Assets/UAV Simulator/Environment/TrackerViewBackground.png");
            northIndicatorTexture = AssetLoader.LoadTexture("PBM Assets/UAV Simulator/Environment/NorthIndicator.png");
            pointerTexture = AssetLoader.LoadTexture("PBM Assets/UAV Simulator/Pointers/Image.png");

            // Load pointer textures
            pointerTextures = AssetLoader.LoadPointerTextures();

            // Load weapon/missile textures
            hellfireTexture = AssetLoader.LoadTexture("PBM Assets/UAV Simulator/Weapons/Hellfire Missile.png");

            // Load building textures
            buildingTextures = AssetLoader.LoadBuildingTextures();

            // Load diamond pattern building textures for 30°/60° offsets
            diamondBuildingTextures = new Dictionary<string, Texture2D>();
            // Eight outer-building images for the two diamond layouts plus one centre image. Names
            // that fail to load are simply left out of the dictionary.
            string[] diamondBuildingNames = {
                "building_top_right_30", "building_top_right_60",
                "building_bottom_right_30", "building_bottom_right_60",
                "building_bottom_left_30", "building_bottom_left_60",
                "building_top_left_30", "building_top_left_60",
                "building5_30"  // Rectangular center building for 30°
            };
            foreach (var name in diamondBuildingNames)
            {
                var texture = AssetLoader.LoadTexture($"PBM Assets/UAV Simulator/Buildings/{name}.png");
                if (texture != null)
                {
                    diamondBuildingTextures[name] = texture;
                }
            }

            // Ensure we have at least some building textures
            if (buildingTextures.Count < 9)
            {
                // Runs only when fewer than nine building textures loaded: every missing key from
                // 1 to 25 then gets a grey 128×128 square. With nine or more loaded, any gaps are
                // left as they are.
                for (int i = 1; i <= 25; i++)
                {
                    if (!buildingTextures.ContainsKey(i))
                    {
                        buildingTextures[i] = AssetLoader.CreateSolidColorTexture(new Color(100, 100, 100), 128, 128);
                    }
                }
            }

            // Load tree textures
            treeTextures = new Dictionary<string, Texture2D>();
            var tree1Texture = AssetLoader.LoadTexture("PBM Assets/UAV Simulator/Environment/TreeModel_1.png");
            var tree2Texture = AssetLoader.LoadTexture("PBM Assets/UAV Simulator/Environment/TreeModel2_1.png");

            // Tree1 and Tree2 always get an entry, either loaded or a placeholder, because
            // GenerateTrees picks between those two keys directly.
            if (tree1Texture != null)
                treeTextures["Tree1"] = tree1Texture;
            else
                treeTextures["Tree1"] = AssetLoader.CreateSolidColorTexture(new Color(34, 139, 34), 64, 96);

            if (tree2Texture != null)
                treeTextures["Tree2"] = tree2Texture;
            else
                treeTextures["Tree2"] = AssetLoader.CreateSolidColorTexture(new Color(0, 100, 0), 64, 96);

            // Load UI textures
            uiTextures = new Dictionary<string, Texture2D>
            {
                ["Button"] = AssetLoader.CreateSolidColorTexture(new Color(50, 50, 50, 200), 200, 60)
            };

            // White pixel for solid-colour border drawing
            uiTextures["Pixel"] = AssetLoader.CreateSolidColorTexture(Color.White, 1, 1);

            // Fall back to solid colours for missing textures
            if (backgroundTexture == null)
            {
                backgroundTexture = AssetLoader.CreateSolidColorTexture(Color.DarkGreen, 1, 1);
            }
            // Same fallback for each file texture: a null load becomes a solid-colour block of a
            // fixed size.
            if (trackerViewBackground == null)
            {
                trackerViewBackground = AssetLoader.CreateSolidColorTexture(new Color(40, 40, 40), 1, 1);
            }
            if (northIndicatorTexture == null)
            {
                northIndicatorTexture = AssetLoader.CreateSolidColorTexture(Color.Red, 50, 90);
            }
            if (pointerTexture == null)
            {
                pointerTexture = AssetLoader.CreateSolidColorTexture(Color.Yellow, 20, 30);
            }
            if (hellfireTexture == null)
            {
                hellfireTexture = AssetLoader.CreateSolidColorTexture(Color.Orange, 10, 40);
            }
        }

        /// <summary>
        /// Resets the run flags, builds the default quit dialog and fixes the split: tracker at x 0
        /// to 560 and camera at x 560 to 1600, both the full 1000 px tall. Both rectangles must
        /// exist before GenerateNewQuestion, which places the pointer in one and the buildings and
        /// trees in the other.
        /// </summary>
        private void InitializeScene()
        {
            isGameActive = true;
            isPaused = false;
            isQuitDialogShown = false;
            targetCounter = 0;
            InitializeQuitDialog();

            // Fixed split between tracker view and camera view
            int trackerWidth = 560;
            trackerViewBounds = new Rectangle(0, 0, trackerWidth, SceneHeight);

            int splitX = trackerWidth;
            int cameraWidth = SceneWidth - splitX;
            // 1600 − 560 = 1040 px wide, starting at x = 560.
            cameraViewBounds = new Rectangle(splitX, 0, cameraWidth, SceneHeight);

            // Generate first question
            GenerateNewQuestion();
        }

        /// <summary>
        /// Default dialog: 680×340 at (460, 330), whose centre (800, 500) is the middle of the
        /// 1600×1000 scene. Accept sits 80 px in from the left edge and Cancel 300 px in from the
        /// right, both 100 px above the bottom, so they start at x = 540 and x = 840, y = 570.
        /// </summary>
        private void InitializeQuitDialog()
        {
            quitDialogBorderThickness = 4;
            quitDialogButtonBorderThickness = 3;
            quitDialogTitleTopOffset = 36;
            quitDialogMessageTopOffset = 48;
            quitDialogTitleMessageGap = 12;
            quitDialogButtonBottomOffset = 100;

            quitDialogBounds = new Rectangle(460, 330, 680, 340);
            quitDialogAcceptButtonBounds = new Rectangle(quitDialogBounds.X + 80, quitDialogBounds.Bottom - 100, 220, 56);
            quitDialogCancelButtonBounds = new Rectangle(quitDialogBounds.Right - 300, quitDialogBounds.Bottom - 100, 220, 56);

            // Releases any existing text textures before creating new ones.
            quitDialogTitleTexture?.Dispose();
            quitDialogMessageTexture?.Dispose();
            quitDialogAcceptTextTexture?.Dispose();
            quitDialogCancelTextTexture?.Dispose();

            quitDialogTitleTexture = CreateTextTexture(
                "EXIT UAV SIMULATOR?", "Trebuchet MS", 48f, System.Drawing.FontStyle.Bold,
                System.Drawing.Color.FromArgb(255, 75, 241, 0));
            quitDialogMessageTexture = CreateTextTexture(
                "Your current run will end.", "Arial", 30f, System.Drawing.FontStyle.Bold,
                System.Drawing.Color.FromArgb(255, 255, 255, 255));
            quitDialogAcceptTextTexture = CreateTextTexture(
                "ACCEPT", "Arial", 30f, System.Drawing.FontStyle.Bold,
                System.Drawing.Color.FromArgb(255, 255, 255, 255));
            quitDialogCancelTextTexture = CreateTextTexture(
                "CANCEL", "Arial", 30f, System.Drawing.FontStyle.Bold,
                System.Drawing.Color.FromArgb(255, 255, 255, 255));
        }

        /// <summary>
        /// Larger dialog for a locked full-test leg. Every base size is multiplied by 1.6 and
        /// rounded, e.g. width 560 → 896, buttons 200×56 → 320×90, border 4 → 6 and button offset
        /// 100 → 160. The height grows with the wrapped message, and the dialog is centred on (800,
        /// 500).
        /// </summary>
        private void ApplyFullTestLeaveQuitDialogTextures()
        {
            int w = (int)Math.Round(560 * 1.6f);
            int messageMaxWidth = (int)Math.Round(480 * 1.6f);
            int actionW = (int)Math.Round(200 * 1.6f);
            int actionH = (int)Math.Round(56 * 1.6f);
            int betweenBtn = (int)Math.Round(20 * 1.6f);
            quitDialogBorderThickness = (int)Math.Round(4 * 1.6f);
            quitDialogButtonBorderThickness = (int)Math.Round(3 * 1.6f);
            quitDialogTitleTopOffset = (int)Math.Round(36 * 1.6f);
            quitDialogMessageTopOffset = (int)Math.Round(48 * 1.6f);
            quitDialogTitleMessageGap = (int)Math.Round(12 * 1.6f);
            quitDialogButtonBottomOffset = (int)Math.Round(100 * 1.6f);

            quitDialogTitleTexture?.Dispose();
            quitDialogMessageTexture?.Dispose();
            quitDialogAcceptTextTexture?.Dispose();
            quitDialogCancelTextTexture?.Dispose();

            // Falls back to the "UAV" plan code when none is set, then asks the manager for the
            // body of the leave message.
            var plan = FullASTBManager.Instance;
            var planCode = plan.CurrentPlanCode ?? "UAV";
            var body = plan.FullTestSimulatorInProgressLeaveMessageForPlanCode(planCode);
            quitDialogTitleTexture = CreateTextTexture(
                "Leave this run?".ToUpperInvariant(), "Trebuchet MS", 32f * 1.6f, System.Drawing.FontStyle.Bold,
                System.Drawing.Color.FromArgb(255, 75, 241, 0));
            quitDialogMessageTexture = CreateWrappedTextTexture(
                body, "Arial", 16f * 1.6f, System.Drawing.FontStyle.Bold,
                System.Drawing.Color.FromArgb(255, 255, 255, 255), messageMaxWidth);
            quitDialogAcceptTextTexture = CreateTextTexture(
                "LEAVE", "Arial", 24f * 1.6f, System.Drawing.FontStyle.Bold, System.Drawing.Color.FromArgb(255, 255, 255, 255));
            quitDialogCancelTextTexture = CreateTextTexture(
                "KEEP GOING", "Arial", 22f * 1.6f, System.Drawing.FontStyle.Bold,
                System.Drawing.Color.FromArgb(255, 255, 255, 255));

            // A null texture contributes zero height; CreateTextTexture returns null on failure.
            var titleH = quitDialogTitleTexture?.Height ?? 0;
            var messageH = quitDialogMessageTexture?.Height ?? 0;
            // Needed height is the message offset, title, gap and message, plus 192 px (120 × 1.6)
            // for the button row and margin. Example: a 60 px title and a 100 px message give 77 +
            // 60 + 19 + 100 + 192 = 448, so the 480 minimum applies.
            var extraListH = quitDialogMessageTopOffset + titleH + quitDialogTitleMessageGap + messageH + (int)Math.Round(120 * 1.6f);
            var h = Math.Max(480, extraListH);
            // Centred on the scene centre; with h = 480 the dialog spans x 352 to 1248 and y 260
            // to 740.
            quitDialogBounds = new Rectangle(
                800 - (w / 2),
                500 - (h / 2),
                w,
                h);
            // The buttons are centred as one row of 320 + 32 + 320 = 672 px. The left one starts
            // (896 − 672) / 2 = 112 px inside the dialog, at x 464, and the right one at 816.
            var buttonRowWidth = actionW * 2 + betweenBtn;
            var leftButtonX = quitDialogBounds.X + (quitDialogBounds.Width - buttonRowWidth) / 2;
            // Both buttons sit 160 px above the bottom edge; with h = 480 that is y = 580.
            var buttonY = quitDialogBounds.Bottom - quitDialogButtonBottomOffset;
            quitDialogAcceptButtonBounds = new Rectangle(leftButtonX, buttonY, actionW, actionH);
            quitDialogCancelButtonBounds = new Rectangle(leftButtonX + actionW + betweenBtn, buttonY, actionW, actionH);
        }

        /// <summary>
        /// Builds one round in dependency order: direction, then offset and rotation, pointer
        /// position and texture, buildings for the offset, trees that avoid those buildings, and
        /// the label for the requested target. It finishes by arming the timer and callout flags
        /// that the next Update consumes.
        /// </summary>
        private void GenerateNewQuestion()
        {
            var settings = UAVSettings.Instance;

            // Clear any lingering missile streak / explosion particles from the previous round.
            animationSystem?.Clear();
            particleSystem?.Clear();
            isAnimatingMissile = false;
            isAnimatingDestruction = false;

            // Generate random aircraft direction
            aircraftDirection = UAVGameHelper.GetRandomDirection(settings.DifficultyIsHard);
            requestedTarget = UAVGameHelper.GetRandomTarget();

            // Determine offset based on aircraft direction (from old project)
            currentOffset = DetermineOffset(aircraftDirection);

            // Calculate pointer rotation
            pointerRotation = CalculatePointerRotation(aircraftDirection);

            // Randomize pointer position in tracker view
            RandomizePointerPosition();

            // When "correct answer when wrong" is on, start the round with the arrow pointer
            if (UAVSettings.Instance.IsShowCorrectAnswerIfIncorrect)
            {
                Texture2D correctPointerTex;
                // With the show-correct-answer setting on, the round starts with the key-360
                // pointer, or key -1 if that is missing; if neither exists, the current texture
                // stays.
                if (pointerTextures != null && pointerTextures.TryGetValue(360, out correctPointerTex))
                {
                    pointerTexture = correctPointerTex;
                }
                else if (pointerTextures != null && pointerTextures.TryGetValue(-1, out Texture2D defaultPointer))
                {
                    pointerTexture = defaultPointer;
                }
            }
            else
            {
                // Restore the default dot pointer for this round if we previously swapped it to an arrow
                var originalPointer = AssetLoader.LoadTexture("PBM Assets/UAV Simulator/Pointers/Image.png");
                // Otherwise the dot image is reloaded each round, replacing any angle texture a
                // wrong answer set; a failed load keeps whatever texture is current.
                if (originalPointer != null)
                {
                    pointerTexture = originalPointer;
                }
            }

            // Generate buildings based on offset
            SetupBuildings();

            // Generate trees
            GenerateTrees();

            // Update target label
            UpdateTargetLabel();

            // Start timing for reaction (will be started when callout finishes)
            isReactionTimerPending = true;
            // Both flags are consumed in the same frame by the next unpaused Update while no
            // reaction is showing.
            isCalloutPending = true;

            LogCurrentQuestion();
        }

        /// <summary>
        /// Classifies the direction by its enum value modulo 4: 0 → Cardinal, 2 → FourtyFive, 1 →
        /// Thirty, 3 → Sixty. For example, a value of 6 gives 6 % 4 = 2, so FourtyFive. The result
        /// therefore depends on the enum's numbering.
        /// </summary>
        private Offset DetermineOffset(AircraftDirection direction)
        {
            int directionValue = (int)direction;

            // Match old project logic
            if (directionValue % 4 == 0)
            {
                return Offset.Cardinal;
            }
            else if (directionValue % 2 == 0 && directionValue % 4 != 0)
            {
                return Offset.FourtyFive;
            }
            else if (directionValue % 4 == 1)
            {
                return Offset.Thirty;
            }
            else // directionValue % 4 == 3
            {
                return Offset.Sixty;
            }
        }

        /// <summary>
        /// Maps each of the 16 directions to clock degrees, then to radians for SpriteBatch
        /// rotation, which turns clockwise on screen because y grows downward. Example: SSW → 210°
        /// → about 3.665 rad. A value outside the listed cases leaves 0.
        /// </summary>
        private float CalculatePointerRotation(AircraftDirection direction)
        {
            // Calculate rotation angle in degrees (clock direction)
            // N = 0°, E = 90°, S = 180°, W = 270°
            // SSW = 210°, hence the significance of 16-direction implementation
            float rotationDegrees = 0f;

            switch (direction)
            {
                case AircraftDirection.N:
                    rotationDegrees = 0f;
                    break;
                case AircraftDirection.NNE:
                    rotationDegrees = 30f;
                    break;
                case AircraftDirection.NE:
                    rotationDegrees = 45f;
                    break;
                case AircraftDirection.NEE:
                    rotationDegrees = 60f;
                    break;
                case AircraftDirection.E:
                    rotationDegrees = 90f;
                    break;
                case AircraftDirection.EES:
                    rotationDegrees = 120f;
                    break;
                case AircraftDirection.SE:
                    rotationDegrees = 135f;
                    break;
                case AircraftDirection.SSE:
                    rotationDegrees = 150f;
                    break;
                case AircraftDirection.S:
                    rotationDegrees = 180f;
                    break;
                case AircraftDirection.SSW:
                    rotationDegrees = 210f;
                    break;
                case AircraftDirection.SW:
                    rotationDegrees = 225f;
                    break;
                case AircraftDirection.WWS:
                    rotationDegrees = 240f;
                    break;
                case AircraftDirection.W:
                    rotationDegrees = 270f;
                    break;
                case AircraftDirection.WWN:
                    rotationDegrees = 300f;
                    break;
                case AircraftDirection.NW:
                    rotationDegrees = 315f;
                    break;
                case AircraftDirection.NNW:
                    rotationDegrees = 330f;
                    break;
            }

            return MathHelper.ToRadians(rotationDegrees);
        }

        /// <summary>
        /// Picks a random pointer centre inside the tracker view. Each side keeps a margin of at
        /// least the larger of its fixed margin and half the scaled pointer plus 10 px. With a
        /// small pointer in the 560×1000 tracker, x falls in [140, 420) and y in [170, 860), since
        /// Random.Next excludes the upper bound.
        /// </summary>
        private void RandomizePointerPosition()
        {
            var settings = UAVSettings.Instance;

            // Must use the same scale as DrawTrackerView so the margins match the drawn size.
            float displayScale = settings.IsShowCorrectAnswerIfIncorrect
                ? (float)settings.ShowCorrectPointerScale
                : (float)settings.TrackerPointerScale;

            float pointerHalfWidth = (pointerTexture?.Width ?? 0) * displayScale / 2f;
            float pointerHalfHeight = (pointerTexture?.Height ?? 0) * displayScale / 2f;

            int minX = (int)MathF.Ceiling(trackerViewBounds.Left + Math.Max(TrackerPointerMarginX, pointerHalfWidth + 10));
            int maxX = (int)MathF.Floor(trackerViewBounds.Right - Math.Max(TrackerPointerMarginX, pointerHalfWidth + 10));
            const int topMargin = TrackerPointerMarginYTop;
            const int safeZone = BackButtonSafeZoneHeight;
            // max(170, 160) = 170 with the current constants, which keeps the pointer below the
            // top strip.
            int effectiveTopMargin = Math.Max(topMargin, safeZone);
            int minY = (int)MathF.Ceiling(trackerViewBounds.Top + Math.Max(effectiveTopMargin, pointerHalfHeight + 10));
            int maxY = (int)MathF.Floor(trackerViewBounds.Bottom - Math.Max(TrackerPointerMarginYBottom, pointerHalfHeight + 10));

            // A pointer too wide for the panel collapses the range to the centre column, and the
            // +1 gives Random.Next(a, a + 1), which returns a. Example: scaled width 600 gives a
            // half-width of 310, so minX 310 exceeds maxX 250 and x becomes 280.
            if (maxX <= minX)
            {
                minX = maxX = trackerViewBounds.Left + trackerViewBounds.Width / 2;
                maxX += 1;
            }

            // Same collapse vertically, to y = 500.
            if (maxY <= minY)
            {
                minY = maxY = trackerViewBounds.Top + trackerViewBounds.Height / 2;
                maxY += 1;
            }

            float x = random.Next(minX, maxX);
            float y = random.Next(minY, maxY);
            pointerPosition = new Vector2(x, y);
        }

        /// <summary>
        /// Rebuilds the layout for currentOffset, then the correct answer. The index lookup uses
        /// only the direction, target and offset, not the placed geometry.
        /// </summary>
        private void SetupBuildings()
        {
            targetBuildings.Clear();
            buildingPositions.Clear();
            centerBuilding = null;

            // For 30° and 60° offsets, use diamond pattern with center + 4 buildings
            if (currentOffset == Offset.Thirty || currentOffset == Offset.Sixty)
            {
                SetupDiamondBuildings();
            }
            else
            {
                SetupGridBuildings();
            }

            // Set correct target index based on requested target
            correctTargetIndex = CalculateCorrectTargetIndex();
        }

        /// <summary>
        /// Diamond layout for 30° and 60°. A non-clickable centre building sits at the camera
        /// centre (1080, 500), and four clickable buildings, indices 1 to 4, start at top, right,
        /// bottom and left. All four are turned together by the offset angle plus a tuning value,
        /// and the radius is a fraction of the camera's shorter side, 1000 px.
        /// </summary>
        private void SetupDiamondBuildings()
        {
            var settings = UAVSettings.Instance;

            // Center building at camera view center
            Vector2 centerPosition = new Vector2(
                cameraViewBounds.X + cameraViewBounds.Width / 2f,
                cameraViewBounds.Y + cameraViewBounds.Height / 2f
            );

            float diamondRotation = currentOffset == Offset.Thirty
                ? MathHelper.ToRadians(30.0f + (float)settings.Diamond30RotationOffset)
                : MathHelper.ToRadians(60.0f + (float)settings.Diamond60RotationOffset);

            // Use percentage of smaller camera dimension for radius
            float diamondRadius = Math.Min(cameraViewBounds.Width, cameraViewBounds.Height) * (float)settings.DiamondRadius;

            // The outer building scale depends on which diamond is in use.
            float rotatedOuterScale = currentOffset == Offset.Thirty
                ? (float)settings.Diamond30BuildingScale
                : (float)settings.Diamond60BuildingScale;

            // Create center building (index 5)
            var centerTexture = diamondBuildingTextures.ContainsKey("building5_30")
                ? diamondBuildingTextures["building5_30"]
                : buildingTextures[5];

            // Center building is larger based on central scale
            int centerBuildingSize = (int)(settings.BaseBuildingSize * settings.DiamondBuildingBaseScale * settings.DiamondCentralScale);
            // Centre size is base size × diamond base scale × central scale, truncated. It is
            // stored only in centerBuilding, so the click handlers, which scan targetBuildings, do
            // not see it.
            CreateDiamondCenterBuilding(5, centerPosition, centerTexture, centerBuildingSize, 0f);

            // Base positions relative to center for the 4 rotating buildings
            Vector2[] baseOffsets = new Vector2[]
            {
                new Vector2(0, -diamondRadius),   // Top (12 o'clock)
                new Vector2(diamondRadius, 0),    // Right (3 o'clock)
                new Vector2(0, diamondRadius),    // Bottom (6 o'clock)
                new Vector2(-diamondRadius, 0)    // Left (9 o'clock)
            };

            // Entry i is the image for baseOffsets[i], so both arrays must keep the same order.
            // Each offset is rotated by −diamondRotation, counter-clockwise on screen. Example at
            // 30° with radius 300: the top offset (0, −300) becomes (−150, −259.8), which puts
            // building 1 at about (930, 240).
            string[] diamondBuildingNames = currentOffset == Offset.Thirty
                ? new string[] { "building_top_right_30", "building_bottom_right_30", "building_bottom_left_30", "building_top_left_30" }
                : new string[] { "building_top_right_60", "building_bottom_right_60", "building_bottom_left_60", "building_top_left_60" };

            // Create 4 corner buildings (only rotate, no group movement)
            for (int i = 0; i < 4; i++)
            {
                // Just rotate the position around center origin
                Vector2 position = RotatePoint(baseOffsets[i], -diamondRotation) + centerPosition;

                // Uses the pre-rendered image when it loaded, otherwise the grid texture for the
                // same index.
                var texture = diamondBuildingTextures.ContainsKey(diamondBuildingNames[i])
                    ? diamondBuildingTextures[diamondBuildingNames[i]]
                    : buildingTextures[i + 1];

                int size = (int)(settings.BaseBuildingSize * settings.DiamondBuildingBaseScale * rotatedOuterScale);

                // Pre-rendered images are drawn unrotated. Only the fallback texture is turned by
                // diamondRotation, and a nonzero rotation also switches drawing and
                // IsPointInBuilding to their rotated paths.
                float buildingRotation = diamondBuildingTextures.ContainsKey(diamondBuildingNames[i])
                    ? 0.0f // Rendered PNG already has the correct visual angle baked in at standard orientation
                    : diamondRotation; // Fallback uses the math angle rotation

                CreateDiamondBuilding(i + 1, position, texture, size, buildingRotation);
            }

            displayBuildingsInCameraView = true;
        }

        /// <summary>
        /// Builds square bounds of the given size centred on position; size / 2 is integer
        /// division, so size 101 puts the corner 50 px off. Origin at the texture centre makes
        /// rotated drawing pivot on position.
        /// </summary>
        private void CreateDiamondBuilding(int index, Vector2 position, Texture2D texture, int size, float rotation)
        {
            var building = new TargetBuilding
            {
                Index = index,
                Position = position,
                Texture = texture,
                Rotation = rotation,
                Origin = new Vector2(texture.Width / 2f, texture.Height / 2f),
                Bounds = new Rectangle(
                    (int)(position.X - size / 2),
                    (int)(position.Y - size / 2),
                    size,
                    size
                ),
                IsDestroyed = false
            };

            targetBuildings.Add(building);
            buildingPositions.Add(position);
        }

        /// <summary>
        /// Same construction as CreateDiamondBuilding, but the building is stored as centerBuilding
        /// and is not added to targetBuildings.
        /// </summary>
        private void CreateDiamondCenterBuilding(int index, Vector2 position, Texture2D texture, int size, float rotation)
        {
            var building = new TargetBuilding
            {
                Index = index,
                Position = position,
                Texture = texture,
                Rotation = rotation,
                Origin = new Vector2(texture.Width / 2f, texture.Height / 2f),
                Bounds = new Rectangle(
                    (int)(position.X - size / 2),
                    (int)(position.Y - size / 2),
                    size,
                    size
                ),
                IsDestroyed = false
            };

            buildingPositions.Add(position);
            centerBuilding = building;
        }

        /// <summary>
        /// Standard 2D rotation. With screen y pointing down, a positive angle turns clockwise; for
        /// example, (1, 0) at 90° gives (0, 1), straight down.
        /// </summary>
        private Vector2 RotatePoint(Vector2 point, float angle)
        {
            float cos = (float)Math.Cos(angle);
            float sin = (float)Math.Sin(angle);
            return new Vector2(
                point.X * cos - point.Y * sin,
                point.X * sin + point.Y * cos
            );
        }

        /// <summary>
        /// Lays out the 3×3 grid used for Cardinal and FourtyFive (5×5 otherwise), numbering cells
        /// row by row from 1 at top-left. The step is the larger of an even share of the used
        /// camera area and 1.2 × the central building size. Cardinal keeps the plus-shaped cells 2,
        /// 4, 5, 6 and 8; FourtyFive keeps the corners and centre, 1, 3, 5, 7 and 9.
        /// </summary>
        private void SetupGridBuildings()
        {
            // Determine grid size (3x3 for cardinal/45°, 5x5 otherwise)
            int gridSize = (currentOffset == Offset.Cardinal || currentOffset == Offset.FourtyFive) ? 3 : 5;

            // Place buildings in camera view center (match old project logic exactly)
            Vector2 cameraCenterLocation = new Vector2(
                cameraViewBounds.X + cameraViewBounds.Width * 0.5f,
                cameraViewBounds.Y + cameraViewBounds.Height * 0.5f
            );

            var settings = UAVSettings.Instance;
            float centralScale = (float)settings.CentralBuildingScale;
            float adjacentScale = (float)settings.AdjacentBuildingScale;
            float outerScale = (float)settings.OuterBuildingScale;
            float buildingSeparationMultiplier = 1.2f;

            // Calculate grid spacing using camera view utilization around the camera center.
            // Keep this within the old project's utilization style and separate adjacent buildings slightly.
            float cameraViewUtilization = (float)settings.CameraViewUtilization;
            float availableWidth = cameraViewBounds.Width * cameraViewUtilization;
            float availableHeight = cameraViewBounds.Height * cameraViewUtilization;

            // Example with CameraViewUtilization 0.8 on a 3×3 grid: 1040 × 0.8 / 4 = 208 px across
            // and 1000 × 0.8 / 4 = 200 px down.
            float buildingSpacing = availableWidth / (gridSize + 1);
            float buildingSpacingY = availableHeight / (gridSize + 1);

            // Center building scale (from old project logic)
            int baseBuildingSize = settings.BaseBuildingSize;
            float centralScaleForSize = centralScale;
            float centralBuildingSize = baseBuildingSize * centralScaleForSize;
            float centralBuildingSizeY = centralBuildingSize;
            // At 45° the centre uses a taller side-view image, so its height can widen the
            // vertical step.
            if (currentOffset == Offset.FourtyFive)
            {
                centralBuildingSizeY = Math.Max(centralBuildingSizeY, centralBuildingSize * (float)settings.Building5SideHeightScale);
            }

            // Example: base 100 and central scale 1.5 give 150 × 1.2 = 180, so the 208 share wins.
            // The grid then spans 2 × 208 = 416 px and starts at x = 1080 − 208 = 872.
            float gridStepX = Math.Max(buildingSpacing, centralBuildingSize * buildingSeparationMultiplier);
            float gridStepY = Math.Max(buildingSpacingY, centralBuildingSizeY * buildingSeparationMultiplier);
            float gridWidth = (gridSize - 1) * gridStepX;
            float gridHeight = (gridSize - 1) * gridStepY;
            Vector2 gridStartPosition = new Vector2(
                cameraCenterLocation.X - gridWidth * 0.5f,
                cameraCenterLocation.Y - gridHeight * 0.5f
            );

            // Buildings are drawn directly in DrawCameraView, not in tracker view
            displayBuildingsInCameraView = true;

            int buildingIndex = 1;

            for (int row = 0; row < gridSize; row++)
            {
                for (int col = 0; col < gridSize; col++)
                {
                    // For 3x3, only the cells used by the current offset get a building
                    if (gridSize == 3)
                    {
                        bool shouldCreate = false;
                        if (currentOffset == Offset.Cardinal)
                        {
                            // Only 2, 4, 5, 6, 8 have buildings for Cardinal
                            if (buildingIndex == 2 || buildingIndex == 4 || buildingIndex == 5 || buildingIndex == 6 || buildingIndex == 8)
                                shouldCreate = true;
                        }
                        else if (currentOffset == Offset.FourtyFive)
                        {
                            // Only 1, 3, 5, 7, 9 have buildings for 45°
                            if (buildingIndex == 1 || buildingIndex == 3 || buildingIndex == 5 || buildingIndex == 7 || buildingIndex == 9)
                                shouldCreate = true;
                        }

                        if (!shouldCreate)
                        {
                            // Skipped cells still advance buildingIndex, so each index stays tied
                            // to its grid cell.
                            buildingIndex++;
                            continue;
                        }
                    }

                    Vector2 position = new Vector2(
                        gridStartPosition.X + col * gridStepX,
                        gridStartPosition.Y + row * gridStepY
                    );

                    // Apply cardinal position offsets (match old project logic)
                    if (currentOffset == Offset.Cardinal && gridSize == 3)
                    {
                        // Scales the distance from the camera centre on one axis only. Example:
                        // building 6 at x = 1288 is 208 px right of centre; with multiplier 0.8 it
                        // moves to 1080 + 166.4 = 1246.4.
                        if (buildingIndex == 4 || buildingIndex == 6)
                        {
                            // Pull right/left buildings slightly closer to center horizontally
                            // Only adjust X coordinate (lateral distance)
                            float lateralMultiplier = (float)settings.CardinalLateralBuildingDistanceMultiplier;
                            float deltaX = position.X - cameraCenterLocation.X;
                            position.X = cameraCenterLocation.X + (deltaX * lateralMultiplier);
                        }
                        else if (buildingIndex == 2 || buildingIndex == 8)
                        {
                            // Pull top/bottom buildings slightly closer to center vertically
                            // Only adjust Y coordinate (vertical distance)
                            float verticalMultiplier = (float)settings.CardinalVerticalBuildingDistanceMultiplier;
                            float deltaY = position.Y - cameraCenterLocation.Y;
                            position.Y = cameraCenterLocation.Y + (deltaY * verticalMultiplier);
                        }
                    }

                    // Calculate scale based on position in grid
                    float scale = GetBuildingScale(buildingIndex, gridSize, centralScale, adjacentScale, outerScale);

                    // Calculate building size with scale
                    // Old project: centralBuildingSize * scaleIndex = baseBuildingSize * scale
                    int buildingSize = (int)(baseBuildingSize * scale);

                    // Apply width scaling for corner buildings BEFORE setting bounds (matching old project)
                    if (gridSize == 3)
                    {
                        // Corner widths get their own factor from settings, applied before the
                        // height is derived, so the height follows the adjusted width.
                        if (buildingIndex == 1)
                        {
                            buildingSize = (int)(buildingSize * (float)settings.Building1WidthScale);
                        }
                        else if (buildingIndex == 3)
                        {
                            buildingSize = (int)(buildingSize * (float)settings.Building3WidthScale);
                        }
                        else if (buildingIndex == 7)
                        {
                            buildingSize = (int)(buildingSize * (float)settings.Building7WidthScale);
                        }
                        else if (buildingIndex == 9)
                        {
                            buildingSize = (int)(buildingSize * (float)settings.Building9WidthScale);
                        }
                    }

                    // Use side height scale for building5 at 45°, otherwise use texture aspect ratio
                    int cardinalBuildingSizeY = buildingSize; // Default: square
                    Texture2D buildingTexture;

                    // The 45° centre takes its height from the side-height factor; other buildings
                    // follow their texture's height-to-width ratio, e.g. width 120 with a 200×300
                    // texture gives height 180. Texture keys are clamped to the dictionary's
                    // count, so with 6 entries building 9 uses key 6.
                    if (buildingIndex == 5 && currentOffset == Offset.FourtyFive)
                    {
                        // Center building at 45° uses its side-view texture (key 105) when available
                        buildingTexture = buildingTextures.ContainsKey(105) ? buildingTextures[105] : buildingTextures[Math.Min(buildingIndex, buildingTextures.Count)];
                        cardinalBuildingSizeY = (int)(buildingSize * settings.Building5SideHeightScale);
                    }
                    else
                    {
                        // For other buildings, try to use texture aspect ratio
                        buildingTexture = buildingTextures[Math.Min(buildingIndex, buildingTextures.Count)];

                        // If texture exists, use its aspect ratio
                        if (buildingTexture.Width > 0 && buildingTexture.Height > 0)
                        {
                            float textureAspect = (float)buildingTexture.Height / buildingTexture.Width;
                            cardinalBuildingSizeY = (int)(buildingSize * textureAspect);
                        }
                    }

                    // Bounds are centred on position using integer halves.
                    int halfSizeX = buildingSize / 2;
                    int halfSizeY = cardinalBuildingSizeY / 2;

                    var building = new TargetBuilding
                    {
                        Index = buildingIndex,
                        Position = position,
                        Bounds = new Rectangle(
                            (int)(position.X - halfSizeX),
                            (int)(position.Y - halfSizeY),
                            buildingSize,
                            cardinalBuildingSizeY
                        ),
                        Texture = buildingTexture,
                        Rotation = 0f,
                        Origin = new Vector2(buildingTexture.Width / 2f, buildingTexture.Height / 2f)
                    };

                    // Center building (5) is drawn separately, not clickable
                    if (gridSize == 3 && buildingIndex == 5)
                    {
                        // The centre cell goes to centerBuilding; it is drawn for reference but
                        // cannot be selected.
                        centerBuilding = building;
                        buildingPositions.Add(position);
                    }
                    else
                    {
                        targetBuildings.Add(building);
                        buildingPositions.Add(position);
                    }

                    buildingIndex++;
                }
            }

            displayBuildingsInCameraView = true;
        }

        /// <summary>
        /// Picks the outer, adjacent or central scale from the cell index. For 3×3, cell 5 is
        /// central, 2/4/6/8 are adjacent and the corners outer; for 5×5, cell 13 is central and its
        /// eight neighbours adjacent. Only the central scale can be boosted, and only for Cardinal
        /// with the enhancement setting on.
        /// </summary>
        private float GetBuildingScale(int buildingIndex, int gridSize, float centralScale, float adjacentScale, float outerScale)
        {
            var settings = UAVSettings.Instance;
            // Match old project logic for determining central building
            // Old project sets centralNum based on gridSize (3 or 5)
            bool isCentralBuilding = false;
            float scale = outerScale;

            if (gridSize == 3)
            {
                // Old project: centralNum = 5 for 3x3 grid
                // buildingIndex == 5 is the center building for 3x3 grid
                if (buildingIndex == 5)
                {
                    isCentralBuilding = true;
                    scale = centralScale;
                }
                else if (buildingIndex == 2 || buildingIndex == 4 || buildingIndex == 6 || buildingIndex == 8)
                {
                    // Cardinal directions (N, E, S, W) - adjacent to center get larger scale
                    scale = adjacentScale;
                }
                else
                {
                    scale = outerScale;
                }
            }
            else if (gridSize == 5)
            {
                // Old project: centralNum = 13 for 5x5 grid
                // buildingIndex == 13 is the center building for 5x5 grid
                if (buildingIndex == 13)
                {
                    isCentralBuilding = true;
                    scale = centralScale;
                }
                else
                {
                    // Check if adjacent to center (within 1 column/row)
                    if (IsAdjacentToCenter5x5(buildingIndex))
                    {
                        scale = adjacentScale;
                    }
                    else
                    {
                        scale = outerScale;
                    }
                }
            }

            // Apply cardinal direction scale adjustment (only for central building)
            if (isCentralBuilding && settings.EnableCardinalDirectionEnhancement && currentOffset == Offset.Cardinal)
            {
                scale *= (float)settings.CardinalCentralBuildingScaleMultiplier;
            }

            return scale;
        }

        /// <summary>
        /// In row-major 5×5 numbering the centre 13 sits at row 3, column 3. Cells 8, 12, 14 and 18
        /// touch it on a side, and 7, 9, 17 and 19 touch it at a corner.
        /// </summary>
        private bool IsAdjacentToCenter5x5(int buildingIndex)
        {
            // Center is 13 for 5x5 grid
            switch (buildingIndex)
            {
                case 8: case 12: case 14: case 18: // Directly beside the center
                case 7: case 9: case 17: // Diagonal to the center
                case 19:
                    return true;
                default:
                    return false; // Corner and outer positions
            }
        }

        /// <summary>
        /// Treats the camera view as the aircraft's frame with the heading at the top, and places
        /// the requested compass direction by its angle from that heading. Example: heading E,
        /// north is 90° counter-clockwise of the heading, so the left cell 4. In the diamonds,
        /// building 1 sits 30° or 60° counter-clockwise of the top. Directions that do not belong
        /// to the offset fall through to the defaults.
        /// </summary>
        private int CalculateCorrectTargetIndex()
        {
            // This determines which building is the correct answer based on direction
            // Cardinal and 45° use the 3x3 grid; 30° and 60° use the diamond layout
            // Aircraft direction vs requested heading (N/E/S/W) selects this cell.

            // For Cardinal (0° offset) - 3x3 grid
            if (currentOffset == Offset.Cardinal)
            {
                // Cardinal cells: 2 top, 6 right, 8 bottom, 4 left.
                switch (aircraftDirection)
                {
                    case AircraftDirection.N:
                        int targetN = (requestedTarget == RequestedTarget.N) ? 2 :
                                   (requestedTarget == RequestedTarget.E) ? 6 :
                                   (requestedTarget == RequestedTarget.S) ? 8 : 4;
                        return targetN;

                    case AircraftDirection.E:
                        int targetE = (requestedTarget == RequestedTarget.N) ? 4 :
                                     (requestedTarget == RequestedTarget.E) ? 2 :
                                     (requestedTarget == RequestedTarget.S) ? 6 : 8;
                        return targetE;

                    case AircraftDirection.S:
                        int targetS = (requestedTarget == RequestedTarget.N) ? 8 :
                                   (requestedTarget == RequestedTarget.E) ? 4 :
                                   (requestedTarget == RequestedTarget.S) ? 2 : 6;
                        return targetS;

                    case AircraftDirection.W:
                        int targetW = (requestedTarget == RequestedTarget.N) ? 6 :
                                     (requestedTarget == RequestedTarget.E) ? 8 :
                                     (requestedTarget == RequestedTarget.S) ? 4 : 2;
                        return targetW;
                }

                return 2; // Default
            }
            // For 45°/diagonal aircraft heading - 3x3 grid
            else if (currentOffset == Offset.FourtyFive)
            {
                // Diagonal cells: 1 top-left, 3 top-right, 9 bottom-right, 7 bottom-left. Example:
                // heading NE, south lies 135° clockwise of the heading, in the bottom-right cell
                // 9.
                switch (aircraftDirection)
                {
                    case AircraftDirection.NE:
                        int targetNE = (requestedTarget == RequestedTarget.N) ? 1 :
                                     (requestedTarget == RequestedTarget.E) ? 3 :
                                     (requestedTarget == RequestedTarget.S) ? 9 : 7;
                        return targetNE;

                    case AircraftDirection.SE:
                        int targetSE = (requestedTarget == RequestedTarget.N) ? 7 :
                                       (requestedTarget == RequestedTarget.E) ? 1 :
                                       (requestedTarget == RequestedTarget.S) ? 3 : 9;
                        return targetSE;

                    case AircraftDirection.SW:
                        int targetSW = (requestedTarget == RequestedTarget.N) ? 9 :
                                       (requestedTarget == RequestedTarget.E) ? 7 :
                                       (requestedTarget == RequestedTarget.S) ? 1 : 3;
                        return targetSW;

                    case AircraftDirection.NW:
                        int targetNW = (requestedTarget == RequestedTarget.N) ? 3 :
                                      (requestedTarget == RequestedTarget.E) ? 9 :
                                      (requestedTarget == RequestedTarget.S) ? 7 : 1;
                        return targetNW;
                }

                return 1; // Default
            }
            // For 30° offset - diamond layout
            else if (currentOffset == Offset.Thirty)
            {
                // The four 30° headings are 90° apart, so one diamond orientation serves all of
                // them and the answer just cycles through 1 to 4. Example: heading SSW (210°),
                // north lies 150° clockwise of it, where building 3 sits.
                switch (aircraftDirection)
                {
                    case AircraftDirection.NNE:
                        int targetNNE = (requestedTarget == RequestedTarget.N) ? 1 :
                                       (requestedTarget == RequestedTarget.E) ? 2 :
                                       (requestedTarget == RequestedTarget.S) ? 3 : 4;
                        return targetNNE;

                    case AircraftDirection.EES:
                        int targetEES = (requestedTarget == RequestedTarget.N) ? 4 :
                                        (requestedTarget == RequestedTarget.E) ? 1 :
                                        (requestedTarget == RequestedTarget.S) ? 2 : 3;
                        return targetEES;

                    case AircraftDirection.SSW:
                        int targetSSW = (requestedTarget == RequestedTarget.N) ? 3 :
                                        (requestedTarget == RequestedTarget.E) ? 4 :
                                        (requestedTarget == RequestedTarget.S) ? 1 : 2;
                        return targetSSW;

                    case AircraftDirection.WWN:
                        int targetWWN = (requestedTarget == RequestedTarget.N) ? 2 :
                                        (requestedTarget == RequestedTarget.E) ? 3 :
                                        (requestedTarget == RequestedTarget.S) ? 4 : 1;
                        return targetWWN;
                }

                return 1; // Default
            }
            // For 60° offset - diamond layout
            else if (currentOffset == Offset.Sixty)
            {
                // Same cycling for 60°, with building 1 at −60°, building 2 at +30°, and so on.
                // Example: heading NNW (330°) puts north 30° clockwise of the heading, at building
                // 2.
                switch (aircraftDirection)
                {
                    case AircraftDirection.NEE:
                        int targetNEE = (requestedTarget == RequestedTarget.N) ? 1 :
                                         (requestedTarget == RequestedTarget.E) ? 2 :
                                         (requestedTarget == RequestedTarget.S) ? 3 : 4;
                        return targetNEE;

                    case AircraftDirection.SSE:
                        int targetSSE = (requestedTarget == RequestedTarget.N) ? 4 :
                                       (requestedTarget == RequestedTarget.E) ? 1 :
                                       (requestedTarget == RequestedTarget.S) ? 2 : 3;
                        return targetSSE;

                    case AircraftDirection.WWS:
                        int targetWWS = (requestedTarget == RequestedTarget.N) ? 3 :
                                       (requestedTarget == RequestedTarget.E) ? 4 :
                                       (requestedTarget == RequestedTarget.S) ? 1 : 2;
                        return targetWWS;

                    case AircraftDirection.NNW:
                        int targetNNW = (requestedTarget == RequestedTarget.N) ? 2 :
                                       (requestedTarget == RequestedTarget.E) ? 3 :
                                       (requestedTarget == RequestedTarget.S) ? 4 : 1;
                        return targetNNW;
                }

                return 1; // Default
            }

            return 1; // Default
        }

        private int GetNorthTarget(AircraftDirection direction, int gridSize)
        {
            // Old project logic: determines which building is "Target The N. BLDG" based on aircraft direction
            // gridSize: 3 for 3x3 grid, 5 for 5x5 grid

            if (gridSize == 3)
            {
                switch (direction)
                {
                    case AircraftDirection.N: return 2; // Top center
                    case AircraftDirection.NE: return 3; // Top right
                    case AircraftDirection.E: return 6; // Right center
                    case AircraftDirection.SE: return 9; // Bottom right
                    case AircraftDirection.S: return 8; // Bottom center
                    case AircraftDirection.SW: return 7; // Bottom left
                    case AircraftDirection.W: return 4; // Left center
                    case AircraftDirection.NW: return 1; // Top left
                    default: return 5; // Center
                }
            }
            else // 5x5 grid
            {
                return 13; // Center for 5x5
            }
        }

        private int GetEastTarget(AircraftDirection direction, int gridSize)
        {
            // Similar logic to GetNorthTarget but for East target
            if (gridSize == 3)
            {
                switch (direction)
                {
                    case AircraftDirection.N: return 6; // Right center
                    case AircraftDirection.E: return 8; // Bottom center
                    default: return 5; // Center
                }
            }
            return 13;
        }

        private int GetSouthTarget(AircraftDirection direction, int gridSize)
        {
            if (gridSize != 3)
            {
                return 23;
            }
            return 8;
        }

        private int GetWestTarget(AircraftDirection direction, int gridSize)
        {
            if (gridSize != 3)
            {
                return 11;
            }
            return 4;
        }

        /// <summary>
        /// Scatters trees over the camera view by rejection sampling. Each candidate square is
        /// tested against building bounds padded by 20 px and against trees already placed. The
        /// target count is TreeDensity × 1200, with up to six attempts per tree; density 0.05 gives
        /// 60 trees from at most 360 tries. With trees disabled the list stays empty.
        /// </summary>
        private void GenerateTrees()
        {
            trees.Clear();

            var settings = UAVSettings.Instance;
            if (!settings.EnableTrees)
            {
                return; // Trees disabled
            }

            // Track occupied spaces (buildings + existing trees)
            List<Rectangle> occupiedSpaces = new List<Rectangle>();

            // Add building bounds to occupied spaces
            foreach (var building in targetBuildings)
            {
                var bounds = building.Bounds;
                bounds.Inflate(20, 20); // Add padding around buildings
                occupiedSpaces.Add(bounds);
            }

            if (centerBuilding != null)
            {
                var bounds = centerBuilding.Bounds;
                bounds.Inflate(20, 20);
                occupiedSpaces.Add(bounds);
            }

            int cameraTargetCount = (int)(settings.TreeDensity * 1200);

            // Generate camera view trees (distributed across entire camera view)
            int maxAttempts = cameraTargetCount * 6; // Allow more attempts for full camera view distribution
            int attempts = 0;

            while (trees.Count < cameraTargetCount && attempts < maxAttempts)
            {
                // Generate position across entire camera view (left, right, and center)
                float x = random.Next(cameraViewBounds.Left, cameraViewBounds.Right);
                float y = random.Next(cameraViewBounds.Top, cameraViewBounds.Bottom);

                var treePos = new Vector2(x, y);

                // Check if position is free
                bool occupied = false;
                // The test square starts at the sample point and is TreeBaseScale × 50 px on each
                // side; the tree itself is drawn centred on that point.
                Rectangle treeRect = new Rectangle((int)x, (int)y, (int)(settings.TreeBaseScale * 50), (int)(settings.TreeBaseScale * 50));

                foreach (var space in occupiedSpaces)
                {
                    if (space.Intersects(treeRect))
                    {
                        occupied = true;
                        break;
                    }
                }

                if (!occupied)
                {
                    // Generate tree scale with random variety
                    float scale = (float)(random.NextDouble() * 2 - 1) * (float)settings.TreeScaleVariety;
                    // A variation u in [−1, 1) gives base × (1 + u × variety); with base 1 and
                    // variety 0.2, that ranges from 0.8 up to 1.2.
                    float treeScale = (float)settings.TreeBaseScale + (float)settings.TreeBaseScale * scale;

                    // Adjust scale based on vertical position (up to 30% smaller towards the bottom)
                    float depthFactor = 1f - (y - cameraViewBounds.Top) / cameraViewBounds.Height * 0.3f;
                    // The depth factor runs from 1 at the top edge down to 0.7 at the bottom; at y
                    // = 500 it is 1 − 0.5 × 0.3 = 0.85.
                    treeScale *= depthFactor;
                    var tree = new TreeSprite
                    {
                        Position = treePos,
                        Texture = random.Next(2) == 0 ? treeTextures["Tree1"] : treeTextures["Tree2"],
                        Scale = treeScale,
                        Depth = y / cameraViewBounds.Bottom
                    };

                    trees.Add(tree);
                    occupiedSpaces.Add(treeRect);
                }

                attempts++;
            }

            // Deferred sprite sorting ignores layerDepth, so draw order is list order. Sorting by
            // Depth (y / 1000) makes lower trees draw over higher ones.
            trees = trees.OrderBy(t => t.Depth).ToList();
        }

        /// <summary>
        /// Any value outside N, E, S and W shows "?". The event fires first, then the label texture
        /// is rendered and positioned; positioning needs the new texture.
        /// </summary>
        private void UpdateTargetLabel()
        {
            string directionText = requestedTarget switch
            {
                RequestedTarget.N => "N",
                RequestedTarget.E => "E",
                RequestedTarget.S => "S",
                RequestedTarget.W => "W",
                _ => "?"
            };

            targetLabelText = $"Target The {directionText}. BLDG";
            OnUpdateTargetLabel?.Invoke(targetLabelText);
            GenerateTargetLabelTexture(targetLabelText);
            PositionTargetLabel();
        }

        /// <summary>
        /// Renders the label at 72 px bold in neon green. The text is measured on a 1×1 scratch
        /// bitmap, drawn into a bitmap of the measured size, then copied to a texture. The old
        /// texture is disposed and cleared first, so on failure the label is simply not drawn.
        /// </summary>
        private void GenerateTargetLabelTexture(string text)
        {
            // Render text to texture using GDI+ approach similar to original project
            try
            {
                targetLabelTextTexture?.Dispose();
                targetLabelTextTexture = null;

                using (var font = new System.Drawing.Font("Trebuchet MS", 72f, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Pixel))
                using (var bmp = new System.Drawing.Bitmap(1, 1, System.Drawing.Imaging.PixelFormat.Format32bppPArgb))
                using (var g = System.Drawing.Graphics.FromImage(bmp))
                {
                    g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                    var size = g.MeasureString(text, font, int.MaxValue, System.Drawing.StringFormat.GenericDefault);
                    int tw = (int)Math.Ceiling(size.Width);
                    int th = (int)Math.Ceiling(size.Height);

                    using (var txtBmp = new System.Drawing.Bitmap(tw, th, System.Drawing.Imaging.PixelFormat.Format32bppPArgb))
                    {
                        using (var txtG = System.Drawing.Graphics.FromImage(txtBmp))
                        {
                            txtG.Clear(System.Drawing.Color.Transparent);
                            txtG.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                            using (var brush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(255, 75, 241, 0)))
                            {
                                txtG.DrawString(text, font, brush, new System.Drawing.PointF(0, 0));
                            }
                        }

                        // Convert to MonoGame texture
                        targetLabelTextTexture = CreateTextureFromBitmap(txtBmp);
                    }
                }
            }
            catch (System.Exception)
            {
                // Text texture failed to generate
            }
        }

        /// <summary>
        /// Copies a premultiplied 32-bit System.Drawing bitmap into a new texture that the caller
        /// owns. Pixels sit in memory as B, G, R, A and are reordered for the Color constructor's
        /// R, G, B, A. Premultiplied values suit BlendState.AlphaBlend, which expects premultiplied
        /// alpha.
        /// </summary>
        private Texture2D CreateTextureFromBitmap(System.Drawing.Bitmap bmp)
        {
            int w = bmp.Width;
            int h = bmp.Height;
            var texture = new Texture2D(graphicsDevice, w, h, false, SurfaceFormat.Color);

            var rect = new System.Drawing.Rectangle(0, 0, w, h);
            var bmpData = bmp.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            try
            {
                // Copies every row in full, including any padding that Stride counts.
                int bytes = Math.Abs(bmpData.Stride) * h;
                byte[] rgbaValues = new byte[bytes];
                System.Runtime.InteropServices.Marshal.Copy(bmpData.Scan0, rgbaValues, 0, bytes);

                var colorData = new Color[w * h];
                int idx = 0;
                for (int y = 0; y < h; y++)
                {
                    for (int x = 0; x < w; x++)
                    {
                        byte b = rgbaValues[idx];
                        byte g = rgbaValues[idx + 1];
                        byte r = rgbaValues[idx + 2];
                        byte a = rgbaValues[idx + 3];
                        // Swap BGRA to RGBA — MonoGame Color is in RGBA order
                        colorData[y * w + x] = new Color(r, g, b, a);
                        idx += 4;
                    }
                    // Each row starts at a multiple of Stride, so any padding at the end of a row
                    // is skipped.
                    idx = (y + 1) * bmpData.Stride;
                }

                texture.SetData(colorData);
            }
            finally
            {
                bmp.UnlockBits(bmpData);
            }

            return texture;
        }

        /// <summary>
        /// Wraps text to maxLineWidth and centres each line in a bitmap as wide as the widest line
        /// and as tall as the summed line heights. Null text counts as empty. An empty wrap or any
        /// exception falls back to the single-line CreateTextTexture, which can itself return null.
        /// </summary>
        private Texture2D CreateWrappedTextTexture(string text, string fontFamily, float fontSize, System.Drawing.FontStyle fontStyle, System.Drawing.Color color, int maxLineWidth)
        {
            try
            {
                using var font = new System.Drawing.Font(fontFamily, fontSize, fontStyle, System.Drawing.GraphicsUnit.Pixel);

                // Wrap text into lines that fit within maxLineWidth
                var lines = WrapTextToLines(text ?? string.Empty, font, maxLineWidth);
                if (lines.Count == 0)
                {
                    // Fallback to empty texture
                    return CreateTextTexture(string.Empty, fontFamily, fontSize, fontStyle, color);
                }

                // Measure each line
                float textWidth = 0;
                float totalHeight = 0;
                using var measureBmp = new System.Drawing.Bitmap(1, 1, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
                using (var measureG = System.Drawing.Graphics.FromImage(measureBmp))
                {
                    measureG.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                    foreach (var line in lines)
                    {
                        var lineSize = measureG.MeasureString(line, font);
                        textWidth = Math.Max(textWidth, lineSize.Width);
                        totalHeight += lineSize.Height;
                    }
                }

                int width = Math.Max(1, (int)Math.Ceiling((double)textWidth));
                int height = Math.Max(1, (int)Math.Ceiling((double)totalHeight));

                using var bmp = new System.Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
                using (var g = System.Drawing.Graphics.FromImage(bmp))
                {
                    g.Clear(System.Drawing.Color.Transparent);
                    g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

                    using var brush = new System.Drawing.SolidBrush(color);
                    float currentY = 0;
                    foreach (var line in lines)
                    {
                        var lineSize = g.MeasureString(line, font);
                        // Example: with a widest line of 700 px, a 500 px line is drawn at x =
                        // 100.
                        float x = (textWidth - lineSize.Width) / 2f; // Center align
                        g.DrawString(line, font, brush, new System.Drawing.PointF(x, currentY));
                        currentY += lineSize.Height;
                    }
                }

                return CreateTextureFromBitmap(bmp);
            }
            catch (Exception)
            {
                return CreateTextTexture(text, fontFamily, fontSize, fontStyle, color);
            }
        }

        /// <summary>
        /// Greedy wrap: words are appended while the measured line stays within maxLineWidth, and
        /// otherwise a new line starts. A single word wider than the limit still gets its own line;
        /// empty paragraphs and repeated spaces produce no lines.
        /// </summary>
        private static List<string> WrapTextToLines(string text, System.Drawing.Font font, int maxLineWidth)
        {
            var lines = new List<string>();
            using (var measureBmp = new System.Drawing.Bitmap(1, 1, System.Drawing.Imaging.PixelFormat.Format32bppPArgb))
            using (var measureG = System.Drawing.Graphics.FromImage(measureBmp))
            {
                measureG.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

                // Split by newlines first, then wrap each paragraph
                var paragraphs = text.Split('\n');
                foreach (var paragraph in paragraphs)
                {
                    var words = paragraph.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (words.Length == 0) continue;

                    var currentLine = words[0];
                    for (int i = 1; i < words.Length; i++)
                    {
                        var testLine = currentLine + " " + words[i];
                        var testSize = measureG.MeasureString(testLine, font);
                        if (testSize.Width <= maxLineWidth)
                        {
                            currentLine = testLine;
                        }
                        else
                        {
                            lines.Add(currentLine);
                            currentLine = words[i];
                        }
                    }
                    lines.Add(currentLine);
                }

                return lines;
            }
        }

        /// <summary>
        /// Builds a single-line text texture of at least 1×1 and returns null on any failure;
        /// DrawQuitDialog checks each of these textures for null before drawing.
        /// </summary>
        private Texture2D CreateTextTexture(string text, string fontFamily, float fontSize, System.Drawing.FontStyle fontStyle, System.Drawing.Color color)
        {
            try
            {
                using var font = new System.Drawing.Font(fontFamily, fontSize, fontStyle, System.Drawing.GraphicsUnit.Pixel);
                using var measureBmp = new System.Drawing.Bitmap(1, 1, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
                using var measureG = System.Drawing.Graphics.FromImage(measureBmp);
                measureG.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                var textSize = measureG.MeasureString(text, font, int.MaxValue, System.Drawing.StringFormat.GenericDefault);

                int width = Math.Max(1, (int)Math.Ceiling(textSize.Width));
                int height = Math.Max(1, (int)Math.Ceiling(textSize.Height));

                using var bmp = new System.Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
                using (var g = System.Drawing.Graphics.FromImage(bmp))
                {
                    g.Clear(System.Drawing.Color.Transparent);
                    g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                    using var brush = new System.Drawing.SolidBrush(color);
                    g.DrawString(text, font, brush, new System.Drawing.PointF(0, 0));
                }

                return CreateTextureFromBitmap(bmp);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Centres the padded text box over the camera view at y = 15. Example: a 600 px texture
        /// gives a 620 px inner width and x = 560 + (1040 − 620) / 2 = 770. Without a texture the
        /// previous rectangle is kept.
        /// </summary>
        private void PositionTargetLabel()
        {
            if (targetLabelTextTexture == null) return;

            int inner_w = targetLabelTextTexture.Width + TargetLabelPaddingX * 2;
            int inner_h = targetLabelTextTexture.Height + TargetLabelPaddingY * 2;
            int x = cameraViewBounds.X + (cameraViewBounds.Width - inner_w) / 2;
            int y = 15;
            targetLabelInnerRect = new Rectangle(x, y, inner_w, inner_h);
        }

        /// <summary>
        /// Returns how far clockwise the requested compass direction lies from the aircraft, at
        /// 22.5° per enum step. Example: value 2 gives 45°, and for target N that is (0 − 45 + 360)
        /// % 360 = 315°. Math.Round rounds halves to even, so value 9 gives 202, not 203.
        /// </summary>
        private int GetRelativeAngleToTargetDegrees(AircraftDirection droneDirection, RequestedTarget requestedTarget)
        {
            int directionValue = (int)droneDirection;

            // Convert aircraft direction to degrees (22.5° per direction)
            int droneDegrees = (int)System.Math.Round(directionValue * 22.5);

            // Get target angle based on requested target
            int targetAngle = RequestedTargetToDegrees(requestedTarget);

            // Calculate relative angle (clockwise: 0-359°)
            int relativeAngle = (targetAngle - droneDegrees + 360) % 360;

            return relativeAngle;
        }

        /// <summary>
        /// Unknown values map to 0, the same as N.
        /// </summary>
        private int RequestedTargetToDegrees(QuadeLia.Views.Tests.PBM.UAVSimulator.Models.RequestedTarget t)
        {
            return t switch
            {
                QuadeLia.Views.Tests.PBM.UAVSimulator.Models.RequestedTarget.N => 0,
                QuadeLia.Views.Tests.PBM.UAVSimulator.Models.RequestedTarget.E => 90,
                QuadeLia.Views.Tests.PBM.UAVSimulator.Models.RequestedTarget.S => 180,
                QuadeLia.Views.Tests.PBM.UAVSimulator.Models.RequestedTarget.W => 270,
                _ => 0
            };
        }

        private void LogCurrentQuestion()
        {
            // Question details for debugging placement issues
            float rotationDegrees = MathHelper.ToDegrees(pointerRotation);
            int relativeAngle = GetRelativeAngleToTargetDegrees(aircraftDirection, requestedTarget);

            string trackerBounds = $"[{trackerViewBounds.X},{trackerViewBounds.Y},{trackerViewBounds.Width},{trackerViewBounds.Height}]";
            string cameraBounds = $"[{cameraViewBounds.X},{cameraViewBounds.Y},{cameraViewBounds.Width},{cameraViewBounds.Height}]";
        }

        /// <summary>
        /// Plays audio only when the callout setting is on; the timer starts regardless.
        /// </summary>
        private void PlayTargetCallout()
        {
            var settings = UAVSettings.Instance;
            if (settings.IsDesiredAudioCalloutOn)
            {
                soundManager?.PlayTargetCallout(requestedTarget);
            }
        }

        /// <summary>
        /// Per-frame driver; nothing runs once the test is complete. Input is polled first, then
        /// the rest is skipped while paused. Otherwise it starts the round timer and callout,
        /// advances the reaction display until the round ends, and steps the effect systems.
        /// </summary>
        public void Update(GameTime time)
        {
            gameTime = time;

            if (!isGameActive) return;

            // Polled before the pause check, so previousMouseState keeps tracking while the dialog
            // is open and a button held through closing it does not count as a new press.
            HandleInput();

            // Always handle UI input (even when paused) - quit dialog Accept/Cancel still need clicks
            // Game logic only updates when not paused
            if (isPaused)
            {
                return;
            }

            // Handle reaction timer - start after callout completes
            if (isReactionTimerPending && !showingReaction)
            {
                // Start timer now that callout has completed (or was interrupted)
                reactionStartTime = time.TotalGameTime;
                // Clearing the flag makes this block run once per round. The callout below starts
                // in the same frame, so reaction time includes the callout.
                isReactionTimerPending = false;

                // Play callout now
                if (isCalloutPending)
                {
                    PlayTargetCallout();
                    isCalloutPending = false;
                }
            }

            // Handle reaction display (callout is no longer blocking interaction)
            if (showingReaction)
            {
                // Game time since feedback began; it drives the box fades and the end of the
                // round.
                var elapsed = time.TotalGameTime - reactionDisplayTime;

                // Update feedback box animations
                UpdateFeedbackBoxes(elapsed.TotalSeconds);

                // If animating, extend display time to allow animation to complete
                double animationEstimate = (!UAVSettings.Instance.IsRapidFireMode && (isAnimatingMissile || isAnimatingDestruction))
                    ? 3.5
                    : ReactionDisplayDuration;
                // In normal mode an active missile or destruction raises the wait to 3.5 s, and
                // the check below also needs both flags clear. A wrong answer ends after
                // ReactionDisplayDuration; a correct one ends on the first frame after the
                // destruction window closes, provided ReactionDisplayDuration has also passed.
                var displayDuration = animationEstimate;

                if (elapsed.TotalSeconds >= displayDuration && !isAnimatingMissile && !isAnimatingDestruction)
                {
                    showingReaction = false;
                    // Reset feedback boxes
                    correctFeedbackBox.IsActive = false;
                    incorrectFeedbackBox.IsActive = false;
                    showCorrectAnswerBox.IsActive = false;

                    // Counts the finished round before the check: with 10 questions, the tenth
                    // round brings the count to 10 and completes the test. A total of 0 or less
                    // still plays one round.
                    targetCounter++;

                    // Check if test is complete
                    if (targetCounter >= totalQuestions)
                    {
                        CompleteTest();
                    }
                    else
                    {
                        GenerateNewQuestion();
                    }
                }
            }

            // Update animations
            UpdateAnimations(time);
        }

        /// <summary>
        /// Polls the global mouse and acts only on the frame the left button goes from released to
        /// pressed. Clicks are ignored while feedback shows. With the dialog open only the stored
        /// state is refreshed, since dialog buttons come through HandleQuitDialogPointerPressed.
        /// </summary>
        private void HandleInput()
        {
            var mouseState = Mouse.GetState();

            // Pointer dialog input is handled only by real pointer events
            if (isQuitDialogShown)
            {
                previousMouseState = mouseState;
                return;
            }

            // Handle Windows mouse clicks (disabled when dialog is open)
            if (!showingReaction && !isQuitDialogShown && mouseState.LeftButton == ButtonState.Pressed &&
                previousMouseState.LeftButton == ButtonState.Released)
            {
                HandleTargetClick(new Vector2(mouseState.X, mouseState.Y));
            }

            previousMouseState = mouseState;
        }

        /// <summary>
        /// The first match in list order wins, so overlapping bounds favour the earlier building; a
        /// click that hits nothing does nothing.
        /// </summary>
        private void HandleTargetClick(Vector2 clickPosition)
        {
            // Check if click is within target buildings in camera view (only these are clickable)
            for (int i = 0; i < targetBuildings.Count; i++)
            {
                var building = targetBuildings[i];
                if (IsPointInBuilding(clickPosition, building))
                {
                    ProcessTargetSelection(building.Index);
                    return;
                }
            }

            // Center building is NOT clickable - it's just for reference
        }

        /// <summary>
        /// A building turned by less than 0.01 rad is tested against its axis-aligned Bounds.
        /// Otherwise the point is rotated by −Rotation about the building's Position into its
        /// unrotated frame and tested against the same Bounds.
        /// </summary>
        private bool IsPointInBuilding(Vector2 point, TargetBuilding building)
        {
            // If no rotation, use simple bounds check
            if (Math.Abs(building.Rotation) < 0.01f)
            {
                return building.Bounds.Contains(point);
            }

            // For rotated buildings, transform point to building's local space
            var relativePoint = point - building.Position;
            var rotation = Matrix.CreateRotationZ(-building.Rotation);
            var rotatedPoint = Vector2.Transform(relativePoint, rotation);
            var localPoint = rotatedPoint + building.Position;

            return building.Bounds.Contains(localPoint);
        }

        /// <summary>
        /// Scores one selection. Reaction time is game time since the timer started, e.g. 13.45 −
        /// 12.00 = 1.45 s. The record is stored before any visuals, then feedback, the optional
        /// correct-answer reveal and the audio or explosion follow.
        /// </summary>
        private void ProcessTargetSelection(int selectedIndex)
        {
            var reactionTime = (gameTime.TotalGameTime - reactionStartTime).TotalSeconds;
            wasCorrect = selectedIndex == correctTargetIndex;

            // Record target data
            var targetData = new TargetData
            {
                Id = Guid.NewGuid(),
                TestSessionId = testSessionId,
                QuestionNumber = targetCounter + 1,
                AircraftDirection = aircraftDirection,
                RequestedTarget = requestedTarget,
                Offset = currentOffset,
                SelectedIndex = selectedIndex,
                CorrectIndex = correctTargetIndex,
                IsCorrect = wasCorrect,
                ReactionTime = reactionTime,
                Timestamp = DateTime.UtcNow,
                DifficultyIsHard = UAVSettings.Instance.DifficultyIsHard
            };
            targetDataCollection.Add(targetData);

            // Show reaction (pass building position for positioning)
            var selectedBuilding = targetBuildings.FirstOrDefault(b => b.Index == selectedIndex);
            if (selectedBuilding != null)
            {
                ShowTargetReaction(wasCorrect, selectedBuilding.Position, reactionTime);
            }

            // Reveal correct answer when the selection was wrong and setting is on
            var settings = UAVSettings.Instance;
            // After a wrong answer, the pointer switches to the arrow for the true relative angle
            // and the right building is marked.
            if (!wasCorrect && settings.IsShowCorrectAnswerIfIncorrect)
            {
                UpdatePointerToShowCorrectDirection();

                // Show correct answer box on the actual correct target building (positions are floats)
                var correctBuilding = targetBuildings.FirstOrDefault(b => b.Index == correctTargetIndex);
                if (correctBuilding != null)
                {
                    ShowCorrectAnswerBox(correctBuilding.Position);
                }
            }

            // Audio response and animations
            settings = UAVSettings.Instance;
            // Rapid-fire plays its sound here; in normal mode the impact sound comes from
            // OnMissileImpact.
            if (wasCorrect)
            {
                if (settings.IsRapidFireMode)
                {
                    soundManager?.PlayRapidFireCorrect();
                }
                // Explosion fires after the missile impact (see LaunchMissileAnimation)
                TriggerExplosion(selectedIndex);
            }
            else
            {
                soundManager?.PlayIncorrect();
            }
        }

        /// <summary>
        /// Swaps in the pointer texture for the relative angle to the requested target, rounded to
        /// the nearest available angle. The texture is left unchanged if the dictionary is empty or
        /// lacks that key.
        /// </summary>
        private void UpdatePointerToShowCorrectDirection()
        {
            try
            {
                if (pointerTextures == null || pointerTextures.Count == 0) return;

                int relativeAngle = GetRelativeAngleToTargetDegrees(aircraftDirection, requestedTarget);
                int roundedAngle = RoundToAvailablePointerAngle(relativeAngle);

                if (pointerTextures.TryGetValue(roundedAngle, out Texture2D correctPointer))
                {
                    pointerTexture = correctPointer;
                }
            }
            catch (System.Exception)
            {
                // Pointer update failed
            }
        }

        /// <summary>
        /// Finds the nearest of the 16 pointer angles on a circle: (degrees − angle + 540) % 360 −
        /// 180 is the signed gap in [−180, 180). Example: 350° is 10° from 0 and 20° from 330, so
        /// it maps to 0. Ties keep the earlier entry, so 15° maps to 0.
        /// </summary>
        private int RoundToAvailablePointerAngle(int degrees)
        {
            int[] availableAngles = { 0, 30, 45, 60, 90, 120, 135, 150, 180, 210, 225, 240, 270, 300, 315, 330 };
            int closest = 0;
            int minDiff = int.MaxValue;

            foreach (int angle in availableAngles)
            {
                int diff = Math.Abs((degrees - angle + 540) % 360 - 180);
                if (diff < minDiff)
                {
                    minDiff = diff;
                    closest = angle;
                }
            }

            return closest;
        }

        /// <summary>
        /// Starts the feedback phase; reactionDisplayTime is the clock Update uses for fading and
        /// for ending the round. The box is centred 40 px above the building and starts fully
        /// transparent, and its previous text texture is disposed before the new one is made.
        /// </summary>
        private void ShowTargetReaction(bool correct, Vector2 buildingPosition, double reactionTime)
        {
            showingReaction = true;
            wasCorrect = correct;
            reactionDisplayTime = gameTime.TotalGameTime;

            if (correct)
            {
                // Correct - green feedback
                correctFeedbackBox.TextTexture?.Dispose();
                // Three lines, with the reaction time to two decimals, e.g. 1.45.
                correctFeedbackBox.Text = $"REACTION\nTIME (s)\n{reactionTime:F2}";
                correctFeedbackBox.TextColor = new Color(75, 241, 0);
                correctFeedbackBox.BorderColor = new Color(75, 241, 0);
                correctFeedbackBox.Position = new Vector2(
                    buildingPosition.X,
                    buildingPosition.Y - 40
                );
                correctFeedbackBox.IsActive = true;
                correctFeedbackBox.StartTime = gameTime.TotalGameTime;
                correctFeedbackBox.Opacity = 0f;

                // Generate texture for feedback text
                CreateFeedbackTextTexture(correctFeedbackBox);
            }
            else
            {
                // Incorrect - red feedback (formatted with newline to make it tighter/two lines)
                incorrectFeedbackBox.TextTexture?.Dispose();
                incorrectFeedbackBox.Text = "Wrong\nTGT";
                incorrectFeedbackBox.TextColor = new Color(201, 22, 0);
                incorrectFeedbackBox.BorderColor = new Color(201, 22, 0);
                incorrectFeedbackBox.Position = new Vector2(
                    buildingPosition.X,
                    buildingPosition.Y - 40
                );
                incorrectFeedbackBox.IsActive = true;
                incorrectFeedbackBox.StartTime = gameTime.TotalGameTime;
                incorrectFeedbackBox.Opacity = 0f;

                // Generate texture for feedback text
                CreateFeedbackTextTexture(incorrectFeedbackBox);
            }
        }

        /// <summary>
        /// Same layout as the feedback boxes, placed over the correct building. Its fade uses the
        /// same elapsed time as the other boxes, so it appears in step with the wrong-answer box.
        /// </summary>
        private void ShowCorrectAnswerBox(Vector2 correctBuildingPosition)
        {
            showCorrectAnswerBox.TextTexture?.Dispose();
            showCorrectAnswerBox.Text = "CORRECT\nTGT";
            showCorrectAnswerBox.TextColor = new Color(75, 241, 0);
            showCorrectAnswerBox.BorderColor = new Color(75, 241, 0);
            showCorrectAnswerBox.Position = new Vector2(
                correctBuildingPosition.X,
                correctBuildingPosition.Y - 40
            );
            showCorrectAnswerBox.IsActive = true;
            showCorrectAnswerBox.StartTime = gameTime.TotalGameTime;
            showCorrectAnswerBox.Opacity = 0f;

            CreateFeedbackTextTexture(showCorrectAnswerBox);
        }

        /// <summary>
        /// Renders the box text at 32 px bold. Each newline-separated line is measured, the bitmap
        /// is sized to the widest line and the summed heights, and each line is centred. Text
        /// colour is forced opaque because opacity is applied when drawing. On failure the texture
        /// is null and the box is not drawn.
        /// </summary>
        private void CreateFeedbackTextTexture(FeedbackBox box)
        {
            // Dynamic size — auto-snug around the text like the target label.
            try
            {
                // Split into lines so multi-line feedback renders on separate lines
                string[] displayLines = box.Text.Split('\n');

                using var font = new System.Drawing.Font("Arial", 32, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Pixel);

                // Measure each line so we can size to the widest line and sum heights
                float maxLineWidth = 0;
                float totalHeight = 0;
                using var measureBmp = new System.Drawing.Bitmap(1, 1, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
                using (var measureG = System.Drawing.Graphics.FromImage(measureBmp))
                {
                    measureG.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                    foreach (var line in displayLines)
                    {
                        var lineSize = measureG.MeasureString(line, font);
                        maxLineWidth = Math.Max(maxLineWidth, lineSize.Width);
                        totalHeight += lineSize.Height;
                    }
                }

                int textureWidth = (int)Math.Ceiling(maxLineWidth);
                int textureHeight = (int)Math.Ceiling(totalHeight);

                using var bmp = new System.Drawing.Bitmap(textureWidth, textureHeight, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
                using (var g = System.Drawing.Graphics.FromImage(bmp))
                {
                    g.Clear(System.Drawing.Color.Transparent);
                    g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

                    using var brush = new System.Drawing.SolidBrush(
                        System.Drawing.Color.FromArgb(255,
                            box.TextColor.R,
                            box.TextColor.G,
                            box.TextColor.B));

                    // Draw each line centered horizontally, stacked vertically
                    float currentY = 0;
                    foreach (var line in displayLines)
                    {
                        var lineSize = g.MeasureString(line, font);
                        float lx = (maxLineWidth - lineSize.Width) / 2f;
                        g.DrawString(line, font, brush, new System.Drawing.PointF(lx, currentY));
                        currentY += lineSize.Height;
                    }
                }

                box.TextTexture = CreateTextureFromBitmap(bmp);
                box.TextSize = new Vector2(textureWidth, textureHeight);
            }
            catch (Exception)
            {
                box.TextTexture = null;
                box.TextSize = Vector2.Zero;
            }
        }

        /// <summary>
        /// All three boxes share one elapsed value, measured from reactionDisplayTime.
        /// </summary>
        private void UpdateFeedbackBoxes(double elapsedSeconds)
        {
            UpdateFeedbackBoxOpacity(correctFeedbackBox, elapsedSeconds);
            UpdateFeedbackBoxOpacity(incorrectFeedbackBox, elapsedSeconds);
            UpdateFeedbackBoxOpacity(showCorrectAnswerBox, elapsedSeconds);
        }

        /// <summary>
        /// Fades in over 0.5 s, holds until 1.5 s, and fades out to 0 at 2 s. Examples: 0.25 s →
        /// 0.5, 1.75 s → 0.5, 2.5 s → 0. Inactive boxes are left untouched.
        /// </summary>
        private void UpdateFeedbackBoxOpacity(FeedbackBox box, double totalElapsed)
        {
            if (!box.IsActive) return;

            // Match original timing: 0.5s fade in, 1s display, 0.5s fade out
            // Total: 2 seconds
            if (totalElapsed < 0.5)
            {
                // Fade in
                box.Opacity = (float)(totalElapsed / 0.5);
            }
            else if (totalElapsed < 1.5) // 0.5s fade + 1s display
            {
                // Display
                box.Opacity = 1.0f;
            }
            else
            {
                // Fade out
                double fadeOutTime = totalElapsed - 0.5 - 1.0;
                box.Opacity = System.Math.Max(0f, 1.0f - (float)(fadeOutTime / 0.5));
            }
        }

        /// <summary>
        /// Rapid-fire gives an immediate explosion and destruction frames if any load, and marks
        /// the building destroyed at once so it stops drawing. Normal mode hands off to the
        /// missile, and the same kind of effects follow on impact. An unknown index does nothing.
        /// </summary>
        private void TriggerExplosion(int buildingIndex)
        {
            var settings = UAVSettings.Instance;
            var building = targetBuildings.FirstOrDefault(b => b.Index == buildingIndex);
            if (building == null) return;

            if (settings.IsRapidFireMode)
            {
                // Instant mode: small fast explosion, no missile
                particleSystem.CreateExplosion(building.Position, 1f);

                var destructionFrames = AssetLoader.LoadBuildingDestructionFrames(buildingIndex, currentOffset);
                if (destructionFrames != null && destructionFrames.Length > 0)
                {
                    animationSystem.DestroyBuilding(building.Position, building.Bounds, destructionFrames, 1f);
                }
                building.IsDestroyed = true;
            }
            else
            {
                // Normal mode: launch Hellfire missile animation first (effects fire on impact)
                LaunchMissileAnimation(building.Position, buildingIndex);
            }
        }

        /// <summary>
        /// Launches from a fixed scene point near the bottom centre towards the building.
        /// isAnimatingMissile holds the round open; apart from GenerateNewQuestion, only
        /// OnMissileImpact clears it, so the round waits for the animation system to call back.
        /// </summary>
        private void LaunchMissileAnimation(Vector2 targetPosition, int buildingIndex)
        {
            missileStartPosition = new Vector2(800f, 950f); // Launch from open dirt area below trees
            missileTargetPosition = targetPosition;
            isAnimatingMissile = true;
            animatingBuildingIndex = buildingIndex;
            animationStartTime = gameTime.TotalGameTime;

            // Launch the Hellfire streak; destruction fires on impact
            animationSystem.LaunchHellfire(
                missileStartPosition,
                targetPosition,
                hellfireMissile,
                () => OnMissileImpact(buildingIndex, targetPosition));
        }

        /// <summary>
        /// On impact the round switches to waiting on the destruction window, which restarts here
        /// so the 4 s count from the hit. Explosion and sound fire now. Destruction frames use the
        /// building's bounds, or a 128×128 square around the impact if it is not found; smoke
        /// follows and the building is hidden.
        /// </summary>
        private void OnMissileImpact(int buildingIndex, Vector2 impactPosition)
        {
            isAnimatingMissile = false;
            isAnimatingDestruction = true;

            // Flash and sound fire ON IMPACT (not when the missile launches) so audio always syncs with the hit
            particleSystem.CreateExplosion(impactPosition, 1.5f);
            soundManager?.PlayMissileImpact();

            var destructionFrames = AssetLoader.LoadBuildingDestructionFrames(buildingIndex, currentOffset);
            if (destructionFrames != null && destructionFrames.Length > 0)
            {
                // Find building to get its bounds
                var building = targetBuildings.FirstOrDefault(b => b.Index == buildingIndex);
                var bounds = building != null ? building.Bounds : new Rectangle((int)impactPosition.X - 64, (int)impactPosition.Y - 64, 128, 128);

                animationSystem.DestroyBuilding(
                    impactPosition,
                    bounds,
                    destructionFrames,
                    1.5f);
            }

            CreateRisingSmoke(impactPosition);
            CreateLingeringSmoke(impactPosition);

            animationStartTime = gameTime.TotalGameTime;

            var buildingAtImpact = targetBuildings.FirstOrDefault(b => b.Index == buildingIndex);
            if (buildingAtImpact != null)
            {
                buildingAtImpact.IsDestroyed = true;
            }
        }

        /// <summary>
        /// Dust size follows the width of a building whose bounds contain the point, e.g. 200 px
        /// wide → 160; if none does, 150 × 0.8 = 120.
        /// </summary>
        private void CreateRisingSmoke(Vector2 position)
        {
            var building = targetBuildings.FirstOrDefault(b => b.Bounds.Contains(position));
            float buildingScale = building != null ? building.Bounds.Width : 150f;

            // Brief low-lying dust, same as Instant mode
            particleSystem.CreateBuildingDust(position, buildingScale * 0.8f);
        }

        private void CreateLingeringSmoke(Vector2 position)
        {
            particleSystem.CreateLingeringSmoke(position, 1f);
        }

        /// <summary>
        /// Steps both effect systems on each unpaused frame, then ends the destruction phase once
        /// more than 4 s have passed since impact.
        /// </summary>
        private void UpdateAnimations(GameTime time)
        {
            animationSystem?.Update(time);
            particleSystem?.Update(time);

            // Check if destruction animation has completed
            if (isAnimatingDestruction)
            {
                var elapsed = (time.TotalGameTime - animationStartTime).TotalSeconds;
                if (elapsed > 4.0) // Destruction frames plus time for settling smoke/debris
                {
                    isAnimatingDestruction = false;
                }
            }

        }

        /// <summary>
        /// Stops further updates and hands the per-round records to OnTestComplete. The summary
        /// average is rounded to two decimals with halves away from zero, so 1.125 → 1.13. Fastest
        /// and slowest are taken over all records and are 0 when there are none.
        /// </summary>
        private void CompleteTest()
        {
            isGameActive = false;

            int correctCount = targetDataCollection.Count(t => t.IsCorrect);
            double avgReactionTime = Math.Round(UAVTestResult.CalculateAverageReactionTimeForCorrectTargets(targetDataCollection), 2, MidpointRounding.AwayFromZero); // Use helper method for correct targets only
            double fastestTime = targetDataCollection.Count > 0 ? targetDataCollection.Min(t => t.ReactionTime) : 0;
            double slowestTime = targetDataCollection.Count > 0 ? targetDataCollection.Max(t => t.ReactionTime) : 0;

            var result = new UAVTestResult
            {
                TestSessionId = testSessionId,
                TotalQuestions = totalQuestions,
                CorrectAnswers = correctCount,
                AverageReactionTime = avgReactionTime,
                FastestReactionTime = fastestTime,
                SlowestReactionTime = slowestTime,
                CompletedAt = DateTime.Now,
                WasHardMode = UAVSettings.Instance.DifficultyIsHard,
                WasRapidFireMode = UAVSettings.Instance.IsRapidFireMode
            };

            OnTestComplete?.Invoke(targetDataCollection);
        }

        /// <summary>
        /// One Deferred batch: sprites appear in call order and layerDepth is ignored, so later
        /// calls cover earlier ones. Animations and feedback are drawn after the dialog and stay on
        /// top of it; particles draw after End through the particle system.
        /// </summary>
        public void Draw(GameTime time)
        {
            spriteBatch.Begin(
                SpriteSortMode.Deferred,
                BlendState.AlphaBlend,
                null,
                null,
                null,
                null,
                null);

            // Draw tracker view first, then camera view.
            DrawTrackerView();
            DrawCameraView();
            DrawUI();
            if (isQuitDialogShown)
            {
                DrawQuitDialog();
            }

            // Draw animations
            animationSystem?.Draw(spriteBatch);

            // Draw feedback boxes (even when paused - they should show as animations complete)
            DrawFeedbackBoxes();

            spriteBatch.End();

            // Draw particles
            particleSystem?.Draw();
        }

        private void DrawBackground()
        {
            spriteBatch.Draw(
                backgroundTexture,
                sceneBounds,
                Color.White);
        }

        /// <summary>
        /// The background fills the tracker panel, and the north indicator is 100×180 at x = 560 −
        /// 110 = 450, y = 10. The pointer rotates about its centre at the same scale
        /// RandomizePointerPosition used for its margins.
        /// </summary>
        private void DrawTrackerView()
        {
            // Draw tracker view background
            spriteBatch.Draw(
                trackerViewBackground,
                trackerViewBounds,
                Color.White);

            // Draw magnetic north indicator
            Vector2 northPosition = new Vector2(
                trackerViewBounds.Right - 110,
                trackerViewBounds.Top + 10
            );
            spriteBatch.Draw(
                northIndicatorTexture,
                new Rectangle((int)northPosition.X, (int)northPosition.Y, 100, 180),
                Color.White);

            // Draw pointer
            var settings = UAVSettings.Instance;
            float pointerScale = settings.IsShowCorrectAnswerIfIncorrect
                ? (float)settings.ShowCorrectPointerScale
                : (float)settings.TrackerPointerScale;
            Vector2 pointerOrigin = new Vector2(pointerTexture.Width / 2f, pointerTexture.Height / 2f);
            spriteBatch.Draw(
                pointerTexture,
                pointerPosition,
                null,
                Color.White,
                pointerRotation,
                pointerOrigin,
                pointerScale,
                SpriteEffects.None,
                0.5f);
        }

        /// <summary>
        /// Draws the trees, then each building that is not destroyed, then the centre building.
        /// Rotated buildings use one uniform scale, bounds width over texture width (120 px over a
        /// 240 px texture gives 0.5), so their height follows the texture's own ratio.
        /// </summary>
        private void DrawCameraView()
        {
            // Draw trees FIRST (background layer)
            if (UAVSettings.Instance.EnableTrees)
            {
                foreach (var tree in trees)
                {
                    spriteBatch.Draw(
                        tree.Texture,
                        tree.Position,
                        null,
                        Color.White,
                        0f,
                        new Vector2(tree.Texture.Width / 2, tree.Texture.Height / 2),
                        tree.Scale,
                        SpriteEffects.None,
                        tree.Depth);
                }
            }

            // Draw target buildings for camera view (grid or diamond); destroyed ones are left out
            if (displayBuildingsInCameraView)
            {
                foreach (var building in targetBuildings)
                {
                    if (building.IsDestroyed)
                    {
                        continue;
                    }

                    if (Math.Abs(building.Rotation) < 0.01f)
                    {
                        spriteBatch.Draw(
                            building.Texture,
                            building.Bounds,
                            Color.White);
                    }
                    else
                    {
                        float scale = (float)building.Bounds.Width / building.Texture.Width;
                        spriteBatch.Draw(
                            building.Texture,
                            building.Position,
                            null,
                            Color.White,
                            building.Rotation,
                            building.Origin,
                            scale,
                            SpriteEffects.None,
                            0f);
                    }
                }

                // Draw center building in the camera view (not clickable)
                if (centerBuilding != null && !centerBuilding.IsDestroyed)
                {
                    if (Math.Abs(centerBuilding.Rotation) < 0.01f)
                    {
                        spriteBatch.Draw(
                            centerBuilding.Texture,
                            centerBuilding.Bounds,
                            Color.White);
                    }
                    else
                    {
                        float scale = (float)centerBuilding.Bounds.Width / centerBuilding.Texture.Width;
                        spriteBatch.Draw(
                            centerBuilding.Texture,
                            centerBuilding.Position,
                            null,
                            Color.White,
                            centerBuilding.Rotation,
                            centerBuilding.Origin,
                            scale,
                            SpriteEffects.None,
                            0f);
                    }
                }
            }
        }

        /// <summary>
        /// Draws the neon border around targetLabelInnerRect, then the text inset by the padding.
        /// </summary>
        private void DrawUI()
        {
            // Draw target label with border
            if (targetLabelTextTexture != null)
            {
                var labelRect = targetLabelInnerRect;

                // Draw neon green border
                var borderColor = new Color(75, 241, 0, 255);
                var whiteTexture = uiTextures.ContainsKey("Pixel") ? uiTextures["Pixel"] : null;
                if (whiteTexture != null)
                {
                    int t = TargetLabelBorderThickness;
                    // Each strip is extended by TargetLabelPaddingX. This closes the corners only
                    // because 10 equals twice the 5 px thickness, so the frame runs from X − 5 to
                    // Right + 5.
                    spriteBatch.Draw(whiteTexture, new Rectangle(labelRect.X - t, labelRect.Y - t, labelRect.Width + TargetLabelPaddingX, t), borderColor);
                    spriteBatch.Draw(whiteTexture, new Rectangle(labelRect.X - t, labelRect.Bottom, labelRect.Width + TargetLabelPaddingX, t), borderColor);
                    spriteBatch.Draw(whiteTexture, new Rectangle(labelRect.X - t, labelRect.Y - t, t, labelRect.Height + TargetLabelPaddingX), borderColor);
                    spriteBatch.Draw(whiteTexture, new Rectangle(labelRect.Right, labelRect.Y - t, t, labelRect.Height + TargetLabelPaddingX), borderColor);
                }

                // Draw label text
                var textPosition = new Vector2(labelRect.X + TargetLabelPaddingX, labelRect.Y + TargetLabelPaddingY);
                spriteBatch.Draw(
                    targetLabelTextTexture,
                    textPosition,
                    Color.White);
            }
        }

        private void DrawFeedbackBoxes()
        {
            DrawFeedbackBox(correctFeedbackBox);
            DrawFeedbackBox(incorrectFeedbackBox);
            DrawFeedbackBox(showCorrectAnswerBox);
        }

        /// <summary>
        /// The box is the text size plus 10 px padding on each side, centred on Position; 150×110
        /// text gives a 170×130 box. The 3 px border sits inside the bounds, and both border and
        /// white text tint take their alpha from Opacity.
        /// </summary>
        private void DrawFeedbackBox(FeedbackBox box)
        {
            if (!box.IsActive || box.Opacity <= 0 || box.TextTexture == null) return;

            int pad = TargetLabelPaddingX;
            int w = (int)box.TextSize.X + pad * 2;
            int h = (int)box.TextSize.Y + pad * 2;
            var bounds = new Rectangle(
                (int)(box.Position.X - w / 2),
                (int)(box.Position.Y - h / 2),
                w, h);

            if (uiTextures.ContainsKey("Pixel"))
            {
                var pixel = uiTextures["Pixel"];
                Color borderColor = new Color(box.BorderColor.R, box.BorderColor.G, box.BorderColor.B, (byte)(255 * box.Opacity));
                int t = 3;
                spriteBatch.Draw(pixel, new Rectangle(bounds.X, bounds.Y, bounds.Width, t), borderColor);
                spriteBatch.Draw(pixel, new Rectangle(bounds.X, bounds.Bottom - t, bounds.Width, t), borderColor);
                spriteBatch.Draw(pixel, new Rectangle(bounds.X, bounds.Y, t, bounds.Height), borderColor);
                spriteBatch.Draw(pixel, new Rectangle(bounds.Right - t, bounds.Y, t, bounds.Height), borderColor);
            }

            Vector2 textPosition = new Vector2(bounds.X + pad, bounds.Y + pad);
            Color textColor = new Color((byte)255, (byte)255, (byte)255, (byte)(255 * box.Opacity));
            spriteBatch.Draw(box.TextTexture, textPosition, textColor);
        }

        // Quit dialog management
        public void ShowQuitDialog()
        {
            // Ignored after the test ends or within 180 ms of closing. In a locked full-test leg
            // the larger layout and leave message are rebuilt on each opening. While the dialog is
            // open, Update skips game logic.
            if (!isGameActive) return;
            if (DateTime.UtcNow < suppressBackRequestsUntilUtc) return;

            if (FullTestV2RunLeg.IsLockedFullTestLegActive())
                ApplyFullTestLeaveQuitDialogTextures();

            // A second request while the dialog is open keeps the time it first opened.
            if (!isQuitDialogShown)
            {
                quitDialogShownAtUtc = DateTime.UtcNow;
            }
            isQuitDialogShown = true;
            isPaused = true;
        }

        /// <summary>
        /// Closing the dialog unpauses the run and blocks back requests for 180 ms. The time the
        /// dialog was open is left out of the current reaction time.
        /// </summary>
        private void HideQuitDialog()
        {
            if (isQuitDialogShown)
            {
                // Shifts the start forward by how long the dialog was open. A round started at 5.0
                // s of game time with 2.5 s in the dialog now counts from 7.5 s. Update keeps
                // receiving game time while paused, so without this the pause would count towards
                // the reaction time.
                reactionStartTime += DateTime.UtcNow - quitDialogShownAtUtc;
            }
            isQuitDialogShown = false;
            isPaused = false;
            suppressBackRequestsUntilUtc = DateTime.UtcNow.AddMilliseconds(180);
        }

        /// <summary>
        /// Escape toggles the dialog. A press less than 120 ms after the last accepted one is
        /// dropped, so two presses 80 ms apart count once.
        /// </summary>
        private void HandleBackNavigationRequest()
        {
            var now = DateTime.UtcNow;
            if (now - lastBackKeyHandledAtUtc < BackKeyDebounceInterval)
            {
                return;
            }

            lastBackKeyHandledAtUtc = now;

            if (isQuitDialogShown)
            {
                HideQuitDialog();
            }
            else
            {
                ShowQuitDialog();
            }
        }

        /// <summary>
        /// Only raises the event; leaving and disposing the scene is up to the subscriber.
        /// </summary>
        private void ConfirmQuitDialog()
        {
            OnNavigateBack?.Invoke();
        }

        /// <summary>
        /// Draws a dark overlay over the whole scene, then the panel and its border, the centred
        /// title and message, and both buttons. The button borders come last so the frames sit over
        /// the fills. Nothing is drawn without the white pixel texture.
        /// </summary>
        private void DrawQuitDialog()
        {
            if (!uiTextures.ContainsKey("Pixel")) return;

            var pixel = uiTextures["Pixel"];

            spriteBatch.Draw(pixel, sceneBounds, new Color(0, 0, 0, 170));
            spriteBatch.Draw(pixel, quitDialogBounds, new Color(30, 30, 30, 245));

            var neonGreen = new Color(75, 241, 0, 255);
            int borderThickness = quitDialogBorderThickness;
            spriteBatch.Draw(pixel, new Rectangle(quitDialogBounds.X, quitDialogBounds.Y, quitDialogBounds.Width, borderThickness), neonGreen);
            spriteBatch.Draw(pixel, new Rectangle(quitDialogBounds.X, quitDialogBounds.Bottom - borderThickness, quitDialogBounds.Width, borderThickness), neonGreen);
            spriteBatch.Draw(pixel, new Rectangle(quitDialogBounds.X, quitDialogBounds.Y, borderThickness, quitDialogBounds.Height), neonGreen);
            spriteBatch.Draw(pixel, new Rectangle(quitDialogBounds.Right - borderThickness, quitDialogBounds.Y, borderThickness, quitDialogBounds.Height), neonGreen);

            if (quitDialogTitleTexture != null)
            {
                var titlePosition = new Vector2(
                    quitDialogBounds.Center.X - quitDialogTitleTexture.Width / 2f,
                    quitDialogBounds.Y + quitDialogTitleTopOffset);
                spriteBatch.Draw(quitDialogTitleTexture, titlePosition, Color.White);
            }

            if (quitDialogMessageTexture != null)
            {
                // The message starts below the title at top + message offset + title height + gap;
                // in the default layout with a 60 px title that is 330 + 48 + 60 + 12 = 450.
                var messageTopY = quitDialogBounds.Y + quitDialogMessageTopOffset + (quitDialogTitleTexture?.Height ?? 0) + quitDialogTitleMessageGap;
                var messagePosition = new Vector2(
                    quitDialogBounds.Center.X - quitDialogMessageTexture.Width / 2f,
                    messageTopY);
                spriteBatch.Draw(quitDialogMessageTexture, messagePosition, Color.White);
            }

            spriteBatch.Draw(pixel, quitDialogAcceptButtonBounds, new Color(201, 22, 0, 230));
            if (quitDialogAcceptTextTexture != null)
            {
                var acceptTextPosition = new Vector2(
                    quitDialogAcceptButtonBounds.Center.X - quitDialogAcceptTextTexture.Width / 2f,
                    quitDialogAcceptButtonBounds.Center.Y - quitDialogAcceptTextTexture.Height / 2f);
                spriteBatch.Draw(quitDialogAcceptTextTexture, acceptTextPosition, Color.White);
            }

            spriteBatch.Draw(pixel, quitDialogCancelButtonBounds, new Color(60, 60, 60, 230));
            if (quitDialogCancelTextTexture != null)
            {
                var cancelTextPosition = new Vector2(
                    quitDialogCancelButtonBounds.Center.X - quitDialogCancelTextTexture.Width / 2f,
                    quitDialogCancelButtonBounds.Center.Y - quitDialogCancelTextTexture.Height / 2f);
                spriteBatch.Draw(quitDialogCancelTextTexture, cancelTextPosition, Color.White);
            }

            int buttonBorderThickness = quitDialogButtonBorderThickness;
            spriteBatch.Draw(pixel, new Rectangle(quitDialogAcceptButtonBounds.X, quitDialogAcceptButtonBounds.Y, quitDialogAcceptButtonBounds.Width, buttonBorderThickness), neonGreen);
            spriteBatch.Draw(pixel, new Rectangle(quitDialogAcceptButtonBounds.X, quitDialogAcceptButtonBounds.Bottom - buttonBorderThickness, quitDialogAcceptButtonBounds.Width, buttonBorderThickness), neonGreen);
            spriteBatch.Draw(pixel, new Rectangle(quitDialogAcceptButtonBounds.X, quitDialogAcceptButtonBounds.Y, buttonBorderThickness, quitDialogAcceptButtonBounds.Height), neonGreen);
            spriteBatch.Draw(pixel, new Rectangle(quitDialogAcceptButtonBounds.Right - buttonBorderThickness, quitDialogAcceptButtonBounds.Y, buttonBorderThickness, quitDialogAcceptButtonBounds.Height), neonGreen);

            spriteBatch.Draw(pixel, new Rectangle(quitDialogCancelButtonBounds.X, quitDialogCancelButtonBounds.Y, quitDialogCancelButtonBounds.Width, buttonBorderThickness), neonGreen);
            spriteBatch.Draw(pixel, new Rectangle(quitDialogCancelButtonBounds.X, quitDialogCancelButtonBounds.Bottom - buttonBorderThickness, quitDialogCancelButtonBounds.Width, buttonBorderThickness), neonGreen);
            spriteBatch.Draw(pixel, new Rectangle(quitDialogCancelButtonBounds.X, quitDialogCancelButtonBounds.Y, buttonBorderThickness, quitDialogCancelButtonBounds.Height), neonGreen);
            spriteBatch.Draw(pixel, new Rectangle(quitDialogCancelButtonBounds.Right - buttonBorderThickness, quitDialogCancelButtonBounds.Y, buttonBorderThickness, quitDialogCancelButtonBounds.Height), neonGreen);
        }

        /// <summary>
        /// A press outside both buttons leaves the dialog open.
        /// </summary>
        private void HandleQuitDialogPointerPressed(Point position)
        {
            if (quitDialogAcceptButtonBounds.Contains(position))
            {
                ConfirmQuitDialog();
            }
            else if (quitDialogCancelButtonBounds.Contains(position))
            {
                HideQuitDialog();
            }
        }

        // Input handling
        public void HandlePointerPressed(Point position)
        {
            // Routing: nothing after the test ends, only the dialog buttons while it is open,
            // nothing while paused or showing feedback, and otherwise a hit test limited to the
            // camera view.
            if (!isGameActive) return;
            if (isQuitDialogShown)
            {
                HandleQuitDialogPointerPressed(position);
                return;
            }
            if (isPaused || showingReaction) return;

            // Target the drawn building shapes, restricted to the camera view — never the tracker panel.
            if (cameraViewBounds.Contains(position))
            {
                for (int i = 0; i < targetBuildings.Count; i++)
                {
                    // Tests the axis-aligned Bounds; the first match in list order wins.
                    if (targetBuildings[i].Bounds.Contains(position))
                    {
                        ProcessTargetSelection(targetBuildings[i].Index);
                        return;
                    }
                }
            }
        }

        public void HandlePointerMoved(Point position)
        {
        }

        public void HandleKeyPress(Keys key)
        {

        }

        public void HandleVirtualKeyDown(Windows.System.VirtualKey key)
        {
            // Only Escape is handled; other keys are ignored.
            if (key == Windows.System.VirtualKey.Escape) HandleBackNavigationRequest();
        }

        /// <summary>
        /// Releases the textures held in fields, feedback boxes and texture dictionaries, then
        /// clears any remaining animation and particle effects.
        /// </summary>
        public void Dispose()
        {
            backgroundTexture?.Dispose();
            trackerViewBackground?.Dispose();
            northIndicatorTexture?.Dispose();
            pointerTexture?.Dispose();
            hellfireTexture?.Dispose();
            targetLabelTextTexture?.Dispose();
            quitDialogTitleTexture?.Dispose();
            quitDialogMessageTexture?.Dispose();
            quitDialogAcceptTextTexture?.Dispose();
            quitDialogCancelTextTexture?.Dispose();
            correctFeedbackBox?.TextTexture?.Dispose();
            incorrectFeedbackBox?.TextTexture?.Dispose();
            showCorrectAnswerBox?.TextTexture?.Dispose();

            foreach (var texture in buildingTextures.Values)
            {
                texture?.Dispose();
            }
            foreach (var texture in diamondBuildingTextures.Values)
            {
                texture?.Dispose();
            }
            foreach (var texture in treeTextures.Values)
            {
                texture?.Dispose();
            }
            foreach (var texture in uiTextures.Values)
            {
                texture?.Dispose();
            }
            if (pointerTextures != null)
            {
                foreach (var texture in pointerTextures.Values)
                {
                    texture?.Dispose();
                }
            }

            animationSystem?.Clear();
            particleSystem?.Clear();
        }
    }
}
