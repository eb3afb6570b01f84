using QuadeLia.Views.Tests.PBM.TISimulator.Models;
using QuadeLia.Services;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Audio;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace QuadeLia.Views;

/// <summary>
/// Main game scene for the Terrain Identification Simulator.
/// Implements the two-half layout: terrain map (obscured for learning) + orientation box.
/// </summary>
public class TIGameScene : IDisposable
{
    #region Fields

    private readonly GraphicsDevice graphicsDevice;
    private readonly SpriteBatch spriteBatch;
    private readonly ContentManager content;

    // Textures
    private RenderTarget2D? terrainMapRenderTarget;
    private RenderTarget2D? extractedTerrainRenderTarget;
    private Dictionary<string, Texture2D> terrainMaps = new();
    private Texture2D? currentTerrainMap;
    private Texture2D? extractedTerrainTexture;
    private Texture2D? whitePixel;
    
    // UI Textures
    private Texture2D? orientationBox;
    private Texture2D? northIndicatorTexture;
    private Texture2D? compassRowTexture;
    private Dictionary<TIDirection, Texture2D> blueCompassButtons = new();
    private Dictionary<TIDirection, Texture2D> greenCompassButtons = new();
    private Dictionary<TIDirection, Texture2D> redCompassButtons = new();

    // Fonts
    private SpriteFont? mainFont;
    private SpriteFont? timerFont;

    // Game state
    private TISettings? settings;
    private TerrainIdentificationQuestion? currentQuestion;
    private List<TerrainIdentificationQuestion> allQuestions = new();
    private int currentQuestionIndex = 0;
    private int correctAnswers = 0;
    private bool isTestComplete = false;
    private bool committingFinal = false;
    /// <summary>When true, <see cref="Update"/> does nothing (modal confirm / leave prompt overlay).</summary>
    public bool IsPausedForLeavePrompt { get; set; }
    private float questionTimer = 0f;
    private float reactionTimer = 0f;
    private float totalTestTime = 0f;

    // Performance tracking
    private List<float> reactionTimes = new();
    private List<TIDirection?> userAnswers = new();
    
    // UI Layout
    private Rectangle terrainMapBounds;
    private Rectangle questionMapBounds;
    private Vector2 timerPosition;
    private Rectangle orientationBoxBounds;
    private Vector2 orientationBoxPosition;
    private Vector2 orientationBoxSize;
    private float orientationBoxRotation = 0f;
    private Vector2 compassRowCenter;
    private float compassRowRadius;
    private Dictionary<TIDirection, Rectangle> compassButtonBounds = new();
    private Dictionary<TIDirection, Vector2> compassButtonPositions = new();

    // Input
    private MouseState previousMouseState;
    private bool waitingForAnswer = false;
    private TIDirection? selectedAnswer = null;
    /// <summary>True after we have drawn at least one frame with the current question active (so reaction timing starts after first paint).</summary>
    private bool hasPresentedCurrentQuestionFrame;
    /// <summary>True once the current question has been fully painted and reaction timing is active.</summary>
    private bool timersActive;
    /// <summary>True when mouse button is currently pressed (from external source like native iOS touch)</summary>
    private bool externalMousePressed = false;
    /// <summary>When true, use external mouse position instead of XNA's Mouse.GetState()</summary>
    private bool useExternalMouse = false;
    /// <summary>Last mouse position reported by the external source</summary>
    private Vector2 externalMousePosition = Vector2.Zero;
    /// <summary>False once an answer button has been tapped for the current question</summary>
    private bool compassRowTouchesEnabled = true;

    // Feedback
    private float feedbackTimer = 0f;
    private bool showingFeedback = false;
    private bool wasCorrect = false;
    private bool showNextQuestionButton = false;
    private float nextQuestionButtonTimer = 0f;
    /// <summary>Avoids re-playing feedback SFX across multiple frames until the next answer.</summary>
    private bool playedFeedbackSound = false;
    private float reactionTimeDisplayTimer = 0f;
    private bool showReactionTime = false;

    // Screen dimensions
    private int screenWidth;
    private int screenHeight;
    private bool isDisposed = false;

    #endregion
    #region Properties
    /// <summary>
    /// When settings are missing, the default limit from TIColors is used.
    /// </summary>
    private float ActiveQuestionTimeLimit
    {
        get
        {
            if (settings == null)
                return TIColors.QuestionTimeLimit;

            return settings.ActiveQuestionTimeLimitSeconds;
        }
    }

    #endregion
    #region Properties

    /// <summary>Called when player wants to go back to settings (learning mode only)</summary>
    public Action? OnBackPressed { get; set; }

    /// <summary>Called when test is complete</summary>
    public Action<TIGameResults>? OnTestComplete { get; set; }

    /// <summary>Called when loading progress updates (for ASTBButton status display)</summary>
    public Action<string>? OnLoadingProgress { get; set; }

    /// <summary>Called when the correct answer sound should play</summary>
    public Action? PlayCorrectSound { get; set; }

    /// <summary>Called when the incorrect answer sound should play</summary>
    public Action? PlayIncorrectSound { get; set; }

    /// <summary>Called when a new question starts</summary>
    public Action? PlayQuestionStartSound { get; set; }

    /// <summary>Seconds remaining on the current question timer (0 when paused or non-standard mode).</summary>
    public int SecondsRemaining => (int)Math.Max(0, questionTimer);

    /// <summary>True when the TI countdown overlay should be drawn outside the game view.</summary>
    public bool ShouldShowTimerOverlay => !settings.ActiveIsLearningModeEnabled && waitingForAnswer && timersActive;

    /// <summary>
    /// True when the session has sealed state for the final row and MAUI should flush telemetry before Return.
    /// </summary>
    public bool IsCommittingFinal => committingFinal || isTestComplete;

    /// <summary>Most recent reaction time in seconds (0 if none).</summary>
    public float LastReactionTime => reactionTimes.Count > 0 ? reactionTimes[reactionTimes.Count - 1] : 0f;

    /// <summary>True when the reaction-time overlay should be drawn outside the game view. The circular backdrop + radial
    /// fills are drawn by MAUI behind the GraphicsView; XNA skips its in-scene reaction wheel to avoid a double wheel.</summary>
    public bool ShouldShowReactionTimeOverlay => showReactionTime && !settings.ActiveIsLearningModeEnabled && reactionTimes.Count > 0;

    public bool ShouldShowLearningModeButton => settings.ActiveIsLearningModeEnabled && showingFeedback && showNextQuestionButton;

    #endregion

    #region Constructor and Initialization

    public TIGameScene(GraphicsDevice device, ContentManager contentManager)
    {
        graphicsDevice = device;
        content = contentManager;
        spriteBatch = new SpriteBatch(graphicsDevice);

        // Initialize collections
        terrainMaps = new Dictionary<string, Texture2D>();
        allQuestions = new List<TerrainIdentificationQuestion>();
        reactionTimes = new List<float>();
        userAnswers = new List<TIDirection?>();
        blueCompassButtons = new Dictionary<TIDirection, Texture2D>();
        greenCompassButtons = new Dictionary<TIDirection, Texture2D>();
        redCompassButtons = new Dictionary<TIDirection, Texture2D>();
        compassButtonBounds = new Dictionary<TIDirection, Rectangle>();
        compassButtonPositions = new Dictionary<TIDirection, Vector2>();
    }

    /// <summary>
    /// Initialize the game scene asynchronously with loading progress
    /// </summary>
    public async Task InitializeAsync(TISettings gameSettings, System.Threading.CancellationToken cancellationToken = default)
    {
        this.settings = gameSettings;
        screenWidth = graphicsDevice.Viewport.Width;
        screenHeight = graphicsDevice.Viewport.Height;

        // Debug logging for training mode initialization
        if (TISettings.ActiveShouldUseTestMode)
        {
            TISettings.DebugLogActiveDirection();

            // Test direction calculations
            var testRotation = TerrainIdentificationQuestion.GetRotationAngle(TISettings.ActiveTestModeDirection);
        }

        // Setup UI bounds
        SetupUIBounds();

        // Load content (cancellation-aware to prevent crashes when page navigates away during load)
        await LoadContentAsync(cancellationToken);

        // Check cancellation before generating questions
        cancellationToken.ThrowIfCancellationRequested();

        // Prepare the question list
        GenerateQuestions();

        // Start first question
        StartNextQuestion();
    }

    private void SetupUIBounds()
    {
        // Split screen into two halves
        terrainMapBounds = new Rectangle(0, 0, screenWidth / 2, screenHeight);
        questionMapBounds = new Rectangle(screenWidth / 2, 0, screenWidth / 2, screenHeight);

        // Timer position (top-right of question map)
        timerPosition = new Vector2(screenWidth / 2 + 15, 30);  // Closer to edge, moved right and down

        // Orientation box bounds - dynamically sized to fit comfortably on question map
        // The box should be much larger and maintain the aspect ratio of the question map
        float orientationBoxHeightRatio = (float)questionMapBounds.Height / questionMapBounds.Width;
        
        // Make box take up a larger portion - about 40% of the map half width
        float sizeMultiplier = 0.4f; // 40% of map half width
        float baseWidth = terrainMapBounds.Width * sizeMultiplier;
        float baseHeight = baseWidth * orientationBoxHeightRatio;
        
        orientationBoxSize = new Vector2(baseWidth, baseHeight);
        
        // Set bounds for UI layout
        orientationBoxBounds = new Rectangle(0, 0, (int)baseWidth, (int)baseHeight);
    }
    
    private void SetupOrientationBox()
    {
        if (currentQuestion == null || currentTerrainMap == null) return;
        
        // Set the orientation box position based on the question's position on the terrain map
        // OrientationMapPosition is 0-1 normalized coordinates on the original (unrotated) terrain map
        // We need to convert this to screen coordinates within the terrain map bounds
        
        float terrainMapX = terrainMapBounds.X;
        float terrainMapY = terrainMapBounds.Y;
        float terrainMapWidth = terrainMapBounds.Width;
        float terrainMapHeight = terrainMapBounds.Height;
        
        // Position relative to the terrain map on screen (0-1 coordinates)
        float normalizedX = currentQuestion.OrientationMapPosition.X;
        float normalizedY = currentQuestion.OrientationMapPosition.Y;

        // Convert to screen coordinates
        float screenX = terrainMapX + (normalizedX * terrainMapWidth);
        float screenY = terrainMapY + (normalizedY * terrainMapHeight);

        
        // Determine the direction for rotation (same logic as UI controls)
        TIDirection effectiveDirection;
        // Test mode always draws the box at ESE here, while ExtractTerrainSection uses
        // ActiveTestModeDirection, and those two can differ.
        if (TISettings.ActiveShouldUseTestMode)
        {
            effectiveDirection = TIDirection.ESE;
        }
        else
        {
            effectiveDirection = currentQuestion.CorrectAnswer;
        }
        
        var rotationAngle = TerrainIdentificationQuestion.GetRotationAngle(effectiveDirection);
        // Ensure the entire box stays within the terrain map bounds, accounting for rotation
        float boxWidth = orientationBoxSize.X;
        float boxHeight = orientationBoxSize.Y;
        
        // Calculate the maximum extent of the rotated box (diagonal)
        float rotatedMaxExtent = (float)Math.Sqrt(boxWidth * boxWidth + boxHeight * boxHeight) / 2f;
        
        // Ensure the rotated box stays within bounds
        var minOffsetX = terrainMapX + rotatedMaxExtent;
        var maxOffsetX = terrainMapX + terrainMapWidth - rotatedMaxExtent;
        
        var minOffsetY = terrainMapY + rotatedMaxExtent;
        var maxOffsetY = terrainMapY + terrainMapHeight - rotatedMaxExtent;

        

        // When the map half is narrower than twice that reach, min exceeds max. Max(min, Min(max,
        // v)) then gives min.
        orientationBoxPosition = new Vector2(
            Math.Max(minOffsetX, Math.Min(maxOffsetX, screenX)),
            Math.Max(minOffsetY, Math.Min(maxOffsetY, screenY))
        );
        
        

        // Update bounds for hit testing (now in terrain map space)
        // Set the bounds based on the final position (center, since we draw it rotated around its center)
        orientationBoxRotation = TerrainIdentificationQuestion.GetRotationAngle(effectiveDirection);
        
        orientationBoxBounds = new Rectangle(
            (int)(orientationBoxPosition.X - orientationBoxSize.X / 2),
            (int)(orientationBoxPosition.Y - orientationBoxSize.Y / 2),
            (int)orientationBoxSize.X,
            (int)orientationBoxSize.Y
        );
    }
    
    private TIDirection GetEffectiveOrientationDirection()
    {
        if (TISettings.ActiveShouldUseTestMode)
        {
            return TISettings.ActiveTestModeDirection;
        }
        return currentQuestion?.CorrectAnswer ?? TIDirection.N;
    }
    
    private void ExtractTerrainSection()
    {
        if (currentTerrainMap == null || extractedTerrainRenderTarget == null || graphicsDevice == null)
        {
            return;
        }

        try
        {
            TIDirection orientationDir = GetEffectiveOrientationDirection();
            var rotationAngle = TerrainIdentificationQuestion.GetRotationAngle(orientationDir);

            // Get the terrain map dimensions compared to screen
            float screenToTextureScaleX = (float)terrainMapBounds.Width / currentTerrainMap.Width;

            // Calculate the visible portion of the terrain map
            float visibleTerrainHeight = currentTerrainMap.Height * screenToTextureScaleX;
            float topOffset = terrainMapBounds.Width - (currentTerrainMap.Width * screenToTextureScaleX);
            float bottomOffset = terrainMapBounds.Height - visibleTerrainHeight;
            
            // Convert screen coordinates to texture coordinates (accounting for top/bottom offset)
            float texturePosX = (orientationBoxPosition.X - terrainMapBounds.X - topOffset) / screenToTextureScaleX;
            float texturePosY = (orientationBoxPosition.Y - terrainMapBounds.Y - bottomOffset) / screenToTextureScaleX;

            
            // Convert box size to texture coordinates
            float textureBoxWidth = orientationBoxSize.X / screenToTextureScaleX;
            float textureBoxHeight = orientationBoxSize.Y / screenToTextureScaleX;

            
            // Set the render target to the extracted terrain render target
            graphicsDevice.SetRenderTarget(extractedTerrainRenderTarget);
            graphicsDevice.Clear(Color.Black);

            // Begin drawing to the render target
            spriteBatch.Begin(
                SpriteSortMode.Deferred,
                BlendState.AlphaBlend,
                SamplerState.LinearClamp,
                null,
                null,
                null);

            // Calculate a source rectangle that is larger than the box to avoid clipping during rotation
            // The actual source area should be the bounding box of the rotated rectangle
            float diagonal = (float)Math.Sqrt(textureBoxWidth * textureBoxWidth + textureBoxHeight * textureBoxHeight);
            // The source square covers the box's diagonal plus 10%, so after rotation the corners
            // of the box area still hold terrain rather than black.
            float sourceSize = diagonal * 1.1f; // Slightly larger to accommodate rotation
            
            // Center the source rectangle on the orientation box position
            int sourceX = (int)(texturePosX - sourceSize/2);
            int sourceY = (int)(texturePosY - sourceSize/2);
            
            // Create a source rectangle that's large enough to accommodate the rotated orientation box
            // plus some padding to avoid clipping
            var sourceRect = new Rectangle(
                sourceX,
                sourceY,
                (int)sourceSize,
                (int)sourceSize);
            
            // Ensure source rectangle is within the terrain map bounds
            sourceRect.X = Math.Max(0, sourceRect.X);
            sourceRect.Y = Math.Max(0, sourceRect.Y);
            
            if (sourceRect.Right > currentTerrainMap.Width)
            {
                sourceRect.Width = currentTerrainMap.Width - sourceRect.X;
            }
            
            if (sourceRect.Bottom > currentTerrainMap.Height)
            {
                sourceRect.Height = currentTerrainMap.Height - sourceRect.Y;
            }

            // Calculate the destination rectangle to center the extracted section
            float destWidth = extractedTerrainRenderTarget.Width;
            float destHeight = extractedTerrainRenderTarget.Height;
            
            // Calculate scale needed to make the orientation box fit the destination area
            // We want the orientation area to be nicely sized in the extracted texture
            var orientationBoxAspect = orientationBoxSize.Y / orientationBoxSize.X;
            var destAreaWidth = destWidth;
            // The box is fitted into the render target by its aspect ratio. Scale maps the box's
            // texture width onto that fitted width, so the box fills the question half.
            if (destWidth * orientationBoxAspect > destHeight) {
                destAreaWidth = destHeight / orientationBoxAspect; // Maintain aspect ratio
            }
            
            // The scale should make the source rect fit reasonably into the destination
            float scale = destAreaWidth / textureBoxWidth;

            
            // When rotating the final extraction to make the orientation box vertical,
            // we need to rotate by the negative of the orientation angle
            float finalExtractionRotation = -rotationAngle;
            
            // Calculate the center of the destination rectangle
            var destCenter = new Vector2(
                destWidth / 2,
                destHeight / 2
            );
            
            // Adjust origin to be the center of the source rectangle
            var origin = new Vector2(sourceRect.Width / 2f, sourceRect.Height / 2f);

            // Draw the terrain section with rotation to make the orientation box vertical
            spriteBatch.Draw(
                currentTerrainMap,
                destCenter,
                sourceRect,
                Color.White,
                finalExtractionRotation,
                origin,
                scale,
                SpriteEffects.None,
                0f);

            spriteBatch.End();

            // Reset the graphics device to the default render target
            graphicsDevice.SetRenderTarget(null);

            // Set the texture for future rendering
            extractedTerrainTexture = extractedTerrainRenderTarget;
            
        }
        catch (Exception)
        {
            extractedTerrainTexture = null;
        }
    }

    private void DebugLogEffectiveDirection(string context = "")
    {
        if (TISettings.ActiveShouldUseTestMode)
        {
            var effectiveDir = TISettings.ActiveTestModeDirection;
        }
        else
        {
            var effectiveDir = currentQuestion?.CorrectAnswer;
        }
    }
    
    private void UpdateOrientationBoxRotation(TIDirection newDirection, string context = "")
    {
        orientationBoxRotation = TerrainIdentificationQuestion.GetRotationAngle(newDirection);
    }

    private void ForceRefreshOrientationBox()
    {
        var direction = GetEffectiveOrientationDirection();
        UpdateOrientationBoxRotation(direction, "ForceRefreshOrientationBox");
    }

    private async Task LoadContentAsync(System.Threading.CancellationToken cancellationToken)
    {
        try
        {
            // Create a simple white pixel texture for fallback rectangle drawing
            whitePixel = new Texture2D(graphicsDevice, 1, 1);
            whitePixel.SetData(new[] { Color.White });

            // Load terrain maps from file system
            await LoadTerrainMapsAsync(cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();

            // Load UI textures
            LoadUITextures();

            // Create render targets
            int textureWidth = screenWidth / 2;  // Half width but full height
            int textureHeight = screenHeight;
            terrainMapRenderTarget = new RenderTarget2D(
                graphicsDevice,
                textureWidth,
                textureHeight,
                false,
                SurfaceFormat.Color,
                DepthFormat.None,
                0,
                RenderTargetUsage.PreserveContents);

            extractedTerrainRenderTarget = new RenderTarget2D(
                graphicsDevice,
                textureWidth,
                textureHeight,
                false,
                SurfaceFormat.Color,
                DepthFormat.None,
                0,
                RenderTargetUsage.PreserveContents);
            
        }
        catch (OperationCanceledException)
        {
            // Rethrow cancellation so the caller can handle it properly
            throw;
        }
        catch (Exception)
        {
            throw;
        }
    }

    private async Task LoadTerrainMapsAsync(System.Threading.CancellationToken cancellationToken)
    {
        string basePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "PBM Assets", "Terrain Identification", "Maps");

        // Define all map names
        string[] allMapNames = new[]
        {
            "ti_question_map_1", "ti_question_map_2", "ti_question_map_3", "ti_question_map_4",
            "ti_question_map_5", "ti_question_map_6", "ti_question_map_7", "ti_question_map_8",
            "ti_question_map_9", "ti_question_map_10", "ti_question_map_11", "ti_question_map_12",
            "ti_question_map_13", "ti_question_map_14", "ti_question_map_15", "ti_question_map_16",
            "ti_question_map_17", "ti_question_map_18", "ti_question_map_19", "ti_question_map_20",
            "ti_question_map_20_1", "ti_question_map_21", "ti_question_map_22", "ti_question_map_23",
            "ti_question_map_24", "ti_question_map_25", "ti_question_map_26", "ti_question_map_27",
            "ti_question_map_28", "ti_question_map_29", "ti_question_map_30", "ti_question_map_31"
        };

        // Check for rapid load mode
        string[] mapNames;
        // Rapid load takes only the first two map names, so questions alternate between those two
        // because the previous map is excluded.
        var rapidModeEnabled = TISettings.ActiveShouldUseRapidLoad;
        if (rapidModeEnabled)
        {
            mapNames = allMapNames.Take(2).ToArray();
            OnLoadingProgress?.Invoke($"Rapid Loading Enabled - Loading {mapNames.Length} maps...");
        }
        else
        {
            // Load all maps
            mapNames = allMapNames;
            OnLoadingProgress?.Invoke($"Loading All Terrain Maps ({mapNames.Length} maps)...");
        }

        int loadedCount = 0;
        
        foreach (string mapName in mapNames)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Dispose can run while this loop waits. Stopping on isDisposed keeps textures from
            // being made on a released device.
            if (isDisposed)
            {
                throw new OperationCanceledException();
            }
            try
            {
                string filePath = Path.Combine(basePath, mapName + ".png");
                
                // Load the texture
                if (HasImagePayload(filePath))
                {
                    // Guard: verify graphicsDevice is still valid before loading
                    if (graphicsDevice == null || graphicsDevice.IsDisposed)
                    {
                        throw new OperationCanceledException();
                    }

                    // The file is read on a worker thread, but Texture2D.FromStream runs after the
                    // await, back on the caller's context.
                    var imageData = await Task.Run(() =>
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        return TryReadImageBytes(filePath);
                    }, cancellationToken);

                    // A map whose bytes come back empty is skipped, so it counts toward neither
                    // the loaded total nor the progress text.
                    if (imageData == null || imageData.Length == 0)
                        continue;

                    cancellationToken.ThrowIfCancellationRequested();
                    if (graphicsDevice != null && !graphicsDevice.IsDisposed)
                    {
                        using var stream = new MemoryStream(imageData);
                        var texture = Texture2D.FromStream(graphicsDevice, stream);
                        terrainMaps[mapName] = texture;

                        loadedCount++;

                        var modeText = TISettings.ActiveShouldUseRapidLoad ? "Rapid Loading" : "Loading All";
                        OnLoadingProgress?.Invoke($"{modeText} - Maps ({loadedCount}/{mapNames.Length})");
                    }
                    else
                    {
                        throw new OperationCanceledException();
                    }
                    
                    // Yield after every 3rd map to keep UI responsive
                    if (loadedCount % 3 == 0)
                    {
                        await Task.Yield();
                    }
                }

            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
                // Continue loading other maps
            }
        }
    }

    private void LoadUITextures()
    {
        try
        {
            // Load centralized environment assets
            string envBasePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                "Assets", "PBM Assets", "UAV Simulator", "Environment");

            // Load North indicator
            string northIndicatorPath = Path.Combine(envBasePath, "NorthIndicator.png");

            if (HasImagePayload(northIndicatorPath))
            {
                var imageData = TryReadImageBytes(northIndicatorPath);
                if (imageData != null && imageData.Length > 0)
                {
                    using var stream = new MemoryStream(imageData);
                    northIndicatorTexture = Texture2D.FromStream(graphicsDevice, stream);
                }
            }

            // Load compass row background
            string compassRowBasePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                "Assets", "PBM Assets", "Terrain Identification", "Compass");
            string compassRowPath = Path.Combine(compassRowBasePath, "ti_compass_row.png");

            if (HasImagePayload(compassRowPath))
            {
                var imageData = TryReadImageBytes(compassRowPath);
                if (imageData != null && imageData.Length > 0)
                {
                    using var stream = new MemoryStream(imageData);
                    compassRowTexture = Texture2D.FromStream(graphicsDevice, stream);
                }
            }
            
            // Load compass buttons
            LoadCompassButtons();
            LoadOrientationBoxTexture();

            // Setup compass button positions after all UI textures are loaded
            SetupCompassButtonPositions();
            
        }
        catch (Exception)
        {
            // Create fallback textures for critical elements
            northIndicatorTexture = CreateColoredTexture(50, 90, Color.Red); // Fallback red block

            // Compass row fallback - will use button drawing if texture fails
            compassRowTexture = null; // Let it draw individual buttons as fallback

            // Try orientation box again
            LoadOrientationBoxTexture();
        }
    }

    private void LoadOrientationBoxTexture()
    {
        try
        {
            string orientationPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "PBM Assets", "Terrain Identification", "Maps", "terrain_identification_orientation_map_image.png");

            if (HasImagePayload(orientationPath))
            {
                try
                {
                    var imageData = TryReadImageBytes(orientationPath);
                    if (imageData == null || imageData.Length == 0)
                        throw new InvalidOperationException("Orientation box payload was empty.");

                    using var stream = new MemoryStream(imageData);
                    orientationBox = Texture2D.FromStream(graphicsDevice, stream);
                    return;
                }
                catch (Exception)
                {
                }
            }
        }
        catch (Exception)
        {
        }

        // Create fallback texture
        try
        {
            orientationBox = CreateOrientationBoxFallback();
        }
        catch (Exception)
        {
            orientationBox = null;
        }

    }

    private Texture2D? CreateOrientationBoxFallback()
    {
        try
        {
            // Create a simple green rectangle as fallback
            var width = Math.Max(100, (int)orientationBoxSize.X);
            var height = Math.Max(100, (int)orientationBoxSize.Y);
            return CreateColoredTexture(width, height, new Color(0, 200, 0, 150));
        }
        catch (Exception)
        {
            return null;
        }
    }
    
    private void DrawSimpleGreenOrientationBox()
    {
        if (whitePixel == null) return;

        // Draw the orientation box as a simple green filled rectangle with rotation
        var filledRect = new Rectangle(
            (int)(orientationBoxPosition.X - orientationBoxSize.X / 2),
            (int)(orientationBoxPosition.Y - orientationBoxSize.Y / 2),
            (int)orientationBoxSize.X,
            (int)orientationBoxSize.Y);

        spriteBatch.Draw(
            whitePixel,
            filledRect,
            null,
            TIColors.OrientationBoxFill,
            orientationBoxRotation,
            new Vector2(orientationBoxSize.X / 2, orientationBoxSize.Y / 2),
            SpriteEffects.None,
            2f);

        // Draw the thicker green border around it
        DrawGreenBorder();
        DrawOrientationArrows();
    }
    
    private void DrawGreenBorder()
    {
        if (whitePixel == null) return;

        // Define corner points relative to center before rotation
        float halfWidth = orientationBoxSize.X / 2f;
        float halfHeight = orientationBoxSize.Y / 2f;

        var corners = new Vector2[]
        {
            new Vector2(-halfWidth, -halfHeight), // top-left
            new Vector2(halfWidth, -halfHeight),  // top-right
            new Vector2(halfWidth, halfHeight),   // bottom-right
            new Vector2(-halfWidth, halfHeight)   // bottom-left
        };

        // Rotate the corners around the center point
        var rotatedCorners = new Vector2[4];
        for (int i = 0; i < 4; i++)
        {
            float cos = (float)Math.Cos(orientationBoxRotation);
            float sin = (float)Math.Sin(orientationBoxRotation);

            float x = corners[i].X;
            float y = corners[i].Y;

            // Apply rotation transformation
            float rotatedX = x * cos - y * sin;
            float rotatedY = x * sin + y * cos;

            // Translate to actual position
            rotatedCorners[i] = new Vector2(orientationBoxPosition.X + rotatedX, orientationBoxPosition.Y + rotatedY);
        }

        // Draw the border as individual lines connecting the rotated corners
        int borderThickness = 4;
        var borderColor = TIColors.OrientationBoxBorder;

        // Draw lines between adjacent corners
        for (int i = 0; i < 4; i++)
        {
            int nextIdx = (i + 1) % 4;
            DrawRotatedLine(rotatedCorners[i], rotatedCorners[nextIdx], borderThickness, borderColor);
        }
    }
    
    private void DrawOrientationArrows()
    {
        if (whitePixel == null) return;
        float arrowLength = orientationBoxSize.Y * 0.12f;
        float arrowWidth = 6;
        float edgeOffset = orientationBoxSize.Y * TIColors.OrientationArrowEdgeDistance;

        Vector2 topArrowBase = new Vector2(0, -orientationBoxSize.Y / 2 + edgeOffset);
        Vector2 topArrowTip = topArrowBase + Vector2.UnitY * -arrowLength;
        DrawQuestionDirectionalArrow(topArrowBase, topArrowTip, arrowWidth, TIColors.OrientationArrowPrimary);

        // The bottom arrow is moved by its own length so it points up the box's long axis, the
        // same way as the top arrow.
        Vector2 bottomArrowBase = new Vector2(0, orientationBoxSize.Y / 2 - edgeOffset + arrowLength);
        Vector2 bottomArrowTip = bottomArrowBase + Vector2.UnitY * -arrowLength;
        DrawQuestionDirectionalArrow(bottomArrowBase, bottomArrowTip, arrowWidth, TIColors.OrientationArrowSecondary);
    }

    private void DrawQuestionDirectionalArrow(Vector2 localStart, Vector2 localEnd, float width, Color color)
    {

        float angle = orientationBoxRotation;
        float cos = (float)Math.Cos(angle);
        float sin = (float)Math.Sin(angle);
        Vector2 start = new Vector2(
            orientationBoxPosition.X + (localStart.X * cos - localStart.Y * sin),
            orientationBoxPosition.Y + (localStart.X * sin + localStart.Y * cos)
        );
        Vector2 end = new Vector2(
            orientationBoxPosition.X + (localEnd.X * cos - localEnd.Y * sin),
            orientationBoxPosition.Y + (localEnd.X * sin + localEnd.Y * cos)
        );

        DrawRotatedLine(start, end, (int)width, color);
        var headLength = width * 1.8f;
        var headDir = Vector2.Normalize(end - start);
        var headSide = new Vector2(-headDir.Y, headDir.X);
        Vector2 arrowTip = end;
        Vector2 arrowBack1 = end - headDir * headLength + headSide * (headLength * 0.7f);
        Vector2 arrowBack2 = end - headDir * headLength - headSide * (headLength * 0.7f);
        DrawRotatedLine(arrowTip, arrowBack1, Math.Max(2, (int)(width * 0.9f)), color);
        DrawRotatedLine(arrowTip, arrowBack2, Math.Max(2, (int)(width * 0.9f)), color);
    }
    
    public void TestSimpleOrientationBox()
    {
        if (currentQuestion == null) return;
    }
    
    private Texture2D CreateColoredTexture(int width, int height, Color color)
    {
        var texture = new Texture2D(graphicsDevice, width, height);
        var colors = new Color[width * height];
        for (int i = 0; i < colors.Length; i++)
        {
            colors[i] = color;
        }
        texture.SetData(colors);
        return texture;
    }

    private static bool HasImagePayload(string? filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            return false;

        // The encrypted store and the plain file both count as present, and TryReadImageBytes
        // reads the path in either case.
        return SecureContentManager.EncryptedFileExists(filePath) || File.Exists(filePath);
    }

    private static byte[]? TryReadImageBytes(string? filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            return null;

        try
        {
            // The call blocks on async work. Inside LoadTerrainMapsAsync it runs on a worker
            // thread, but UI textures call it on the loading thread directly.
            return SecureContentManager.DecryptBytesWithMigrationAsync(filePath).GetAwaiter().GetResult();
        }
        catch (Exception)
        {
            return null;
        }
    }

    private void LoadCompassButtons()
    {
        string compassBasePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            "Assets", "PBM Assets", "Terrain Identification", "AnswerButtons");


        var directions = Enum.GetValues<TIDirection>();
        foreach (var direction in directions)
        {
            string directionName = direction.ToString().ToLower();
            int loadedForDirection = 0;

            // Load blue state (for unselected buttons when feedback appears)
            string bluePath = Path.Combine(compassBasePath, "Blue",
                $"terrain_identification_{directionName}_question_button_image_blue.png");


            if (HasImagePayload(bluePath))
            {
                try
                {
                    var imageData = TryReadImageBytes(bluePath);
                    if (imageData == null || imageData.Length == 0)
                    {
                        // continue here skips the green and red states too for this direction, not
                        // just blue. That direction then relies on drawn fallback buttons.
                        continue;
                    }

                    using var stream = new MemoryStream(imageData);
                    blueCompassButtons[direction] = Texture2D.FromStream(graphicsDevice, stream);
                    loadedForDirection++;
                }
                catch (Exception)
                {
                }
            }
            
            // Load green state (for unselected answer buttons before feedback)
            string greenPath = Path.Combine(compassBasePath, "Green",
                $"terrain_identification_{directionName}_question_button_image.png");


            if (HasImagePayload(greenPath))
            {
                try
                {
                    var imageData = TryReadImageBytes(greenPath);
                    if (imageData == null || imageData.Length == 0)
                    {
                        continue;
                    }

                    using var stream = new MemoryStream(imageData);
                    greenCompassButtons[direction] = Texture2D.FromStream(graphicsDevice, stream);
                    loadedForDirection++;
                }
                catch (Exception)
                {
                }
            }

            // Load red state (for incorrect answers when feedback appears)
            string redPath = Path.Combine(compassBasePath, "Red",
                $"terrain_identification_{directionName}_question_button_image_red.png");
            
            
            if (HasImagePayload(redPath))
            {
                try
                {
                    var imageData = TryReadImageBytes(redPath);
                    if (imageData == null || imageData.Length == 0)
                    {
                        continue;
                    }

                    using var stream = new MemoryStream(imageData);
                    redCompassButtons[direction] = Texture2D.FromStream(graphicsDevice, stream);
                    loadedForDirection++;
                }
                catch (Exception)
                {
                }
            }
        }
    }

    private void SetupCompassButtonPositions()
    {
        var directions = new[]
        {
            TIDirection.E, TIDirection.ENE, TIDirection.NNE, TIDirection.N,
            TIDirection.NNW, TIDirection.WNW, TIDirection.W, TIDirection.WSW,
            TIDirection.SSW, TIDirection.S, TIDirection.SSE, TIDirection.ESE
        };
        
        // Position compass buttons in a row at the bottom of the question map half
        float buttonSize = Math.Min(screenWidth, screenHeight) * TIColors.CompassRowSizeFraction;
        compassRowRadius = buttonSize * TIColors.CompassButtonRadiusFraction;
        compassRowCenter = new Vector2(
            screenWidth / 2f + TIColors.CompassRowHorizontalOffset,
            screenHeight - TIColors.CompassRowBottomSpacing);

        // Calculate individual button positions in a circular arrangement
        int buttonRadius = (int)(buttonSize * TIColors.CompassButtonSizeFraction); // Size of each button
        // Twelve buttons at 30° each, starting at East and turning counter-clockwise, so array
        // index i sits at i·30°; N is index 3 at 90°.
        float angleStep = 360f / directions.Length;
        
        for (int i = 0; i < directions.Length; i++)
        {
            var direction = directions[i];
            
            // Calculate angle for circular arrangement
            // Start from East (0 degrees) and move counter-clockwise
            float angleRadians = MathHelper.ToRadians(i * angleStep);
            
            // Calculate position using trigonometry with row center and radius
            Vector2 buttonCenterPosition = new Vector2(
                compassRowCenter.X + (float)(Math.Cos(angleRadians) * compassRowRadius),
                compassRowCenter.Y - (float)(Math.Sin(angleRadians) * compassRowRadius) // Invert Y as screen coordinates are top-down
            );
            
            compassButtonPositions[direction] = buttonCenterPosition;
            
            // Create bounds for this button
            var buttonBounds = new Rectangle(
                (int)(buttonCenterPosition.X - buttonRadius / 2),
                (int)(buttonCenterPosition.Y - buttonRadius / 2),
                buttonRadius,
                buttonRadius
            );
            
            compassButtonBounds[direction] = buttonBounds;
        }
    }

    #endregion

    #region Question Management

    private void GenerateQuestions()
    {
        // Only capacity is reserved here. Questions are made one at a time in StartNextQuestion,
        // so each uses the map just shown.
        allQuestions = new List<TerrainIdentificationQuestion>(settings.ActiveTotalTestQuestions);
    }

    private TerrainIdentificationQuestion GenerateNextQuestion()
    {
        // Select random terrain map
        var random = new Random();
        var availableMaps = terrainMaps.Keys.ToList();
        // This throws when no map has loaded at all, for example every file was missing or
        // unreadable, and StartNextQuestion does not catch it.
        if (availableMaps.Count == 0)
        {
            throw new System.InvalidOperationException("No terrain maps loaded for question generation");
        }
        
        // Remove the previous map from the list (if we have more than one map available)
        if (currentQuestion != null && availableMaps.Count > 1)
        {
            availableMaps.Remove(currentQuestion.TerrainMapName);
        }
        
        var rapidModeEnabled = TISettings.ActiveShouldUseRapidLoad;

        // Maintain aspect ratio for dynamic height while keeping original logic
        float questionMapHeightRatio = (float)questionMapBounds.Height / questionMapBounds.Width; // height to width ratio
        
        TIDirection correctAnswer;
        
        if (TISettings.ActiveShouldUseTestMode)
        {
            // In test mode, use the selected test mode direction
            correctAnswer = TISettings.ActiveTestModeDirection;
            
        }
        else
        {
            // Normal mode: use random direction
            correctAnswer = TerrainIdentificationQuestion.GetRandomDirection();
        }
        
        var question = new TerrainIdentificationQuestion
        {
            TerrainMapName = availableMaps[random.Next(availableMaps.Count)],
            CorrectAnswer = correctAnswer,
            OrientationMapPosition = GenerateRandomSlicePosition(),
            IsForIPads = false, // Always use non-iPad style rendering
            SliceSize = new Vector2(1000f, (int)(1000f * questionMapHeightRatio)) // Use a wide constant for extraction, height adapts to screen ratio
        };
        
        // Generate answers
        question.GenerateRandomAnswers();
        
        return question;
    }

    private Vector2 GenerateRandomSlicePosition()
    {
        var random = new Random();

        // Keep orientation box fully on the map with margin.
        // Compass direction comes from CorrectAnswer, not orientation box coordinates.
        const float marginX = 0.25f; // 25% inset from left/right edges
        const float marginY = 0.25f; // 25% inset from top/bottom edges
        var minX = marginX;
        var maxX = 1f - marginX;
        var minY = marginY;
        var maxY = 1f - marginY;

        return new Vector2(
            minX + (float)random.NextDouble() * (maxX - minX),
            minY + (float)random.NextDouble() * (maxY - minY));
    }

    private void StartNextQuestion()
    {
        // currentQuestionIndex counts finished questions. Once it reaches the configured total,
        // the next call ends the test and does not build another question.
        if (currentQuestionIndex >= settings.ActiveTotalTestQuestions)
        {
            CompleteTest();
            return;
        }

        currentQuestion = GenerateNextQuestion();
        // Adding before any answer keeps allQuestions, reactionTimes and userAnswers aligned by
        // index.
        allQuestions.Add(currentQuestion);


        // Select the terrain map for this question
        if (terrainMaps.ContainsKey(currentQuestion.TerrainMapName))
        {
            currentTerrainMap = terrainMaps[currentQuestion.TerrainMapName];
        }
        
        // Setup orientation box
        SetupOrientationBox();
        

        // In test mode, explicitly force recalculation of the orientation box rotation
        if (TISettings.ActiveShouldUseTestMode)
        {
            ForceRefreshOrientationBox();
        }
        
        // Extract terrain section for display
        ExtractTerrainSection();

        // Begin the countdown only after this question has been presented to the user.
        questionTimer = ActiveQuestionTimeLimit;
        reactionTimer = 0f;
        waitingForAnswer = true;
        timersActive = false; // Start timers after the first draw
        hasPresentedCurrentQuestionFrame = false;
        selectedAnswer = null;
        showingFeedback = false;
        compassRowTouchesEnabled = true;

        showNextQuestionButton = false;
        showReactionTime = false;
        playedFeedbackSound = false;
        
        // Play question start sound
        PlayQuestionStartSound?.Invoke();
    }

    #endregion

    #region Update and Input

    /// <summary>
    /// Update game state
    /// </summary>
    public void Update(GameTime gameTime)
    {
        if (isTestComplete) return;

        if (IsPausedForLeavePrompt)
            return;

        float deltaTime = (float)gameTime.ElapsedGameTime.TotalSeconds;
        totalTestTime += deltaTime;

        // Update question timer - in normal modes, wait for first render callback
        if (waitingForAnswer && !settings.ActiveIsLearningModeEnabled && timersActive)
        {
            questionTimer -= deltaTime;
            reactionTimer += deltaTime;

            if (questionTimer <= 0f)
            {
                HandleTimeout();
            }
        }

        // Update feedback timer and learning mode button delay
        if (showingFeedback)
        {
            feedbackTimer -= deltaTime;

            // Auto-advance after feedback (for non-learning mode)
            if (feedbackTimer <= 0f)
            {
                currentQuestionIndex++;
                StartNextQuestion();
            }

            // Update learning mode button timer
            if (settings.ActiveIsLearningModeEnabled && nextQuestionButtonTimer > 0f)
            {
                nextQuestionButtonTimer -= deltaTime;
                if (nextQuestionButtonTimer <= 0f)
                {
                    showNextQuestionButton = true;
                }
            }

        }

        // Handle input
        HandleInput();

    }

    /// <summary>Update mouse position from external source (from native iOS touch handler)</summary>
    public void HandleExternalMouseDown(float x, float y)
    {
        externalMousePosition = new Vector2(x, y);
        externalMousePressed = true;
        useExternalMouse = true;

        // Immediately trigger click check for compass buttons and answer buttons
        CheckCompassButtonClick(externalMousePosition);
    }

    /// <summary>Handle external mouse up (from native iOS touch handler)</summary>
    public void HandleExternalMouseUp(float x, float y)
    {
        externalMousePressed = false;
        // Don't change useExternalMouse - keep using external until XNA mouse is used
    }

    /// <summary>Update mouse position from external source (optional, for hover effects)</summary>
    public void HandleExternalMouseMove(float x, float y)
    {
        externalMousePosition = new Vector2(x, y);
    }

    private void HandleInput()
    {
        var currentMouseState = Mouse.GetState();

        // Handle compass button clicks using XNA mouse state (fallback when not using external)
        if (!useExternalMouse && currentMouseState.LeftButton == ButtonState.Pressed &&
            previousMouseState.LeftButton == ButtonState.Released)
        {
            var mousePos = new Vector2(currentMouseState.X, currentMouseState.Y);
            CheckCompassButtonClick(mousePos);
        }

        previousMouseState = currentMouseState;
    }

    /// <summary>Called from native tap handler to advance to next question</summary>
    public void ProceedToNextQuestion()
    {
        // In test mode a tap while waiting answers correctly, for quick checking. A tap during
        // feedback moves on at once.
        if (TISettings.ActiveShouldUseTestMode)
        {
            if (waitingForAnswer)
            {
                selectedAnswer = currentQuestion.CorrectAnswer;
                CheckAnswer();
            }
            else if (showingFeedback)
            {
                currentQuestionIndex++;
                StartNextQuestion();
            }
        }
        else if (settings.ActiveIsLearningModeEnabled && showingFeedback)
        {
            // The button is hidden first so it does not flash on the next question before
            // StartNextQuestion resets feedback.
            showNextQuestionButton = false;
            currentQuestionIndex++;
            StartNextQuestion();
        }
    }

    private void CheckCompassButtonClick(Vector2 mousePosition)
    {
        // Taps during feedback or after a timeout are dropped, so userAnswers and reactionTimes
        // keep exactly one entry per question.
        if (!compassRowTouchesEnabled || !waitingForAnswer)
        {
            return;
        }

        foreach (var kvp in compassButtonBounds)
        {
            if (kvp.Value.Contains(mousePosition))
            {
                // The row is locked before SelectAnswer so a second tap in the same question, from
                // touch or mouse, cannot record a second answer. StartNextQuestion unlocks it.
                compassRowTouchesEnabled = false;
                var direction = kvp.Key;
                SelectAnswer(direction);
                return;
            }
        }
    }
    
    private void SelectAnswer(TIDirection direction)
    {
        if (!waitingForAnswer) return;

        selectedAnswer = direction;
        CheckAnswer();
    }

    private void CheckAnswer()
    {
        waitingForAnswer = false;
        // Rounded to one decimal, so 2.347 s is stored as 2.3 s.
        float reactionTime = (float)Math.Round(reactionTimer, 1);
        reactionTimes.Add(reactionTime);
        userAnswers.Add(selectedAnswer);

        wasCorrect = selectedAnswer == currentQuestion.CorrectAnswer;
        if (wasCorrect)
        {
            correctAnswers++;
            playedFeedbackSound = false;
        }
        else
        {
            playedFeedbackSound = false;
        }

        // Show reaction time (only in normal mode)
        if (!settings.ActiveIsLearningModeEnabled && TIColors.ShowReactionTime)
        {
            showReactionTime = true;
            reactionTimeDisplayTimer = TIColors.ReactionTimeDisplayDuration;
        }

        ShowFeedback();

        // For the final question, flag the commit so the native shell can capture
        // the result before the game loop is paused.
        if (currentQuestionIndex >= settings.ActiveTotalTestQuestions - 1)
        {
            committingFinal = true;
        }
    }

    private void HandleTimeout()
    {
        waitingForAnswer = false;
        wasCorrect = false;
        selectedAnswer = null;
        // A timeout in a full training run records -1 so averages can drop it. In practice mode it
        // records the whole time limit, which does count toward the average.
        reactionTimes.Add(settings.IsFullTrainingMode ? -1f : ActiveQuestionTimeLimit); // Only use timeout limit in practice mode
        userAnswers.Add(null);

        ShowFeedback();

        // Same early toggle as CheckAnswer — native shell waits on IsCommittingFinal.
        if (currentQuestionIndex >= settings.ActiveTotalTestQuestions - 1)
        {
            committingFinal = true;
        }
    }

    private void ShowFeedback()
    {
        showingFeedback = true;
        // Outside learning mode this is the delay before the next question starts on its own.
        feedbackTimer = settings.ActiveIsLearningModeEnabled ? float.MaxValue : TIColors.FeedbackTransitionSpeed;

        // Learning mode‑specific setup
        if (settings.ActiveIsLearningModeEnabled)
        {
            // The continue prompt appears only after this delay has counted down in Update, not at
            // once.
            nextQuestionButtonTimer = TIColors.LearningModeButtonDelay;
            // Do NOT show button immediately; ensure it's hidden while feedback is visible
            showNextQuestionButton = false;
        }

        // Play feedback sound once per answer
        if (!playedFeedbackSound)
        {
            playedFeedbackSound = true;

            if (wasCorrect)
            {
                PlayCorrectSound?.Invoke();
            }
            else
            {
                PlayIncorrectSound?.Invoke();
            }
        }
    }

    private void CompleteTest()
    {
        isTestComplete = true;

        // Calculate performance metrics
        float averageReactionTime;
        if (settings.IsFullTrainingMode)
        {
            // Full training: exclude timeout values (-1) from average
            var validTimes = reactionTimes.Where(t => t >= 0f).ToList();
            averageReactionTime = validTimes.Count > 0 ? validTimes.Average() : 0f;
        }
        else
        {
            averageReactionTime = reactionTimes.Count > 0 ? reactionTimes.Average() : 0f;
        }

        // Create results
        var results = new TIGameResults
        {
            TotalQuestions = allQuestions.Count,
            CorrectAnswers = correctAnswers,
            AverageReactionTime = averageReactionTime,
            TotalTestDuration = totalTestTime,
            WasLearningModeEnabled = settings.ActiveIsLearningModeEnabled,
            WasOrientationBoxShown = settings.ActiveIsMapOrientationDisplayed,
            WasCompassRowShown = settings.ActiveIsCompassRowDisplayed,
            IsFullTrainingRun = settings.IsFullTrainingMode,
            TrainingMode = settings.IsFullTrainingMode ? "full" : "practice",
            QuestionResults = new List<TIQuestionResult>()
        };

        // Build detailed question results
        for (int i = 0; i < allQuestions.Count; i++)
        {
            var question = allQuestions[i];
            // Negative entries (timeouts in full training) are reported as 0 per question, so a
            // timeout shows as a zero reaction time and not as -1.
            var reactionTime = i < reactionTimes.Count && reactionTimes[i] >= 0f ? reactionTimes[i] : 0f;

            results.QuestionResults.Add(new TIQuestionResult
            {
                QuestionNumber = i + 1,
                CorrectAnswer = question.CorrectAnswer,
                UserAnswer = i < userAnswers.Count ? userAnswers[i] : null,
                ReactionTime = reactionTime,
                ReferenceMap = question.TerrainMapName,
                QuestionMap = $"slice_{i}"
            });
        }

        // Auto-save Full Training Run results to the user's progress
        if (results.IsFullTrainingRun)
        {
            // Saving runs in the background with its own catch, so OnTestComplete fires without
            // waiting for the save.
            if (!(settings?.SuppressSave ?? false))
                _ = PersistFullRunResultsAsync(results); // fire-and-forget
        }

        OnTestComplete?.Invoke(results);
    }

    /// <summary>Builds the session statistics from the game's current in-memory counters: items presented, answered,
    /// correct and timed out, the average reaction time of answered items in milliseconds, and the score percent
    /// (null when no item has been presented).</summary>
    public QuadeLia.Views.Tests.PBM.TISimulator.Models.TIFullSessionStats CaptureSessionEndStats()
    {
        int answered = 0, timedOut = 0;
        // A null answer marks a timeout, so answered plus timed-out equals the number of recorded
        // rows.
        foreach (var ua in userAnswers) { if (ua.HasValue) answered++; else timedOut++; }

        int? avgReactionMs = null;
        double reactionTotal = 0; int reactionCount = 0;
        // Entries below zero are full-training timeouts and are left out of the average. For
        // example 1.2 and 1.8 average to 1.5 s, given in milliseconds.
        foreach (var rt in reactionTimes) { if (rt >= 0) { reactionTotal += rt; reactionCount++; } }
        if (reactionCount > 0) avgReactionMs = QuadeLia.Views.Tests.PBM.TISimulator.Models.TIFullSessionStats.WholeMilliseconds(reactionTotal / reactionCount);

        int itemsPresented = allQuestions.Count;
        // With nothing presented the percent is null rather than dividing by zero.
        int? scorePercentInt = itemsPresented <= 0 ? null
            : QuadeLia.Views.Tests.PBM.TISimulator.Models.TIFullSessionStats.WholePercent(correctAnswers * 100.0 / itemsPresented);

        return new QuadeLia.Views.Tests.PBM.TISimulator.Models.TIFullSessionStats
        {
            ItemsPresented = itemsPresented,
            ItemsAnswered = answered,
            ItemsCorrect = correctAnswers,
            ItemsTimedOut = timedOut,
            AverageReactionMs = avgReactionMs,
            ScorePercent = scorePercentInt
        };
    }

    /// <summary>Persist a completed Full Training Run to the user's progress (same pattern as other games).</summary>
    private static async System.Threading.Tasks.Task PersistFullRunResultsAsync(TIGameResults results)
    {
        try
        {
            var ds = new Tests.PBM.TISimulator.Services.TIDataService();
            var saved = await ds.SaveTestResultAsync(results, null);
            if (saved)
                App.NotifyUserProgressDataChanged();
        }
        catch (Exception)
        {
            // Non-blocking; user can still share results manually
        }
    }

    #endregion

    #region Rendering

    /// <summary>
    /// Draw the game scene
    /// </summary>
    public void Draw(GameTime gameTime)
    {
        graphicsDevice.Clear(Color.Black);

        spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend);

        // Draw main game elements
        DrawTerrainMap(gameTime);
        DrawExtractedTerrain();
        DrawUI();
        DrawDividerLine(); // Draw the divider between terrain map and question map
        DrawCompassRow();
        if (showingFeedback)
        {
            DrawFeedback();
        }

        spriteBatch.End();
        // Timers start only after a frame has been drawn with the question waiting, so reaction
        // time and countdown never include load or extraction time before first paint. Update
        // checks timersActive, so before the first Draw the countdown does not move.
        if (waitingForAnswer && !timersActive)
        {
            timersActive = true;
            hasPresentedCurrentQuestionFrame = true;
        }
    }

    private void DrawTerrainMap(GameTime gameTime)
    {
        if (currentTerrainMap != null)
        {
            // Calculate scaling to fit the terrain map on the left half while preserving aspect ratio
            float scaleX = (float)terrainMapBounds.Width / currentTerrainMap.Width;
            
            // Draw terrain map anchored at the bottom-right corner of the left half
            var position = new Vector2(terrainMapBounds.X + terrainMapBounds.Width, 
                                      terrainMapBounds.Y + terrainMapBounds.Height);
            // With the origin at the texture's bottom-right and the position at the half's
            // bottom-right, the map is bottom-aligned. Any overflow from width scaling is cut off
            // at the top.
            var origin = new Vector2(currentTerrainMap.Width, currentTerrainMap.Height);
            
            spriteBatch.Draw(
                currentTerrainMap,
                position,
                null,
                Color.White,
                0f, // Rotation
                origin, // Origin
                scaleX, // Scale
                SpriteEffects.None,
                0f);

            // Draw North indicator in top right corner
            DrawNorthIndicator();

            // Draw orientation box if enabled and not waiting for answer
            DrawOrientationBox(gameTime);
        }
    }

    private void DrawNorthIndicator()
    {
        if (northIndicatorTexture != null)
        {
            var position = new Vector2(
                terrainMapBounds.Right - 100 - 10, // 100 width + 10 margin
                terrainMapBounds.Top + 10); // 10 margin from top
            
            spriteBatch.Draw(northIndicatorTexture, new Rectangle((int)position.X, (int)position.Y, 100, 180), Color.White);
        }
    }
    
    private void DrawExtractedTerrain()
    {
        if (extractedTerrainTexture != null)
        {
            // Draw the extracted terrain section if available
            var sourceRectangle = new Rectangle(0, 0, extractedTerrainTexture.Width, extractedTerrainTexture.Height);

            // Scale to fit question map half
            float scaleToFitX = (float)questionMapBounds.Width / extractedTerrainTexture.Width;
            float scaleToFitY = (float)questionMapBounds.Height / extractedTerrainTexture.Height;
            float finalScale = Math.Min(scaleToFitX, scaleToFitY);

            var scaledWidth = (int)(extractedTerrainTexture.Width * finalScale);
            var scaledHeight = (int)(extractedTerrainTexture.Height* finalScale);
            var destOffsetX = questionMapBounds.X + (questionMapBounds.Width - scaledWidth) / 2;
            var destOffsetY = questionMapBounds.Y + (questionMapBounds.Height - scaledHeight) / 2;
            var destRectangle = new Rectangle(destOffsetX, destOffsetY, scaledWidth, scaledHeight);

            // Clear area to avoid overlap
            if (scaledWidth < questionMapBounds.Width || scaledHeight < questionMapBounds.Height)
            {
                spriteBatch.Draw(whitePixel, questionMapBounds, Color.Black);
            }

            // Draw the extracted terrain
            spriteBatch.Draw(
                extractedTerrainTexture,
                destRectangle,
                sourceRectangle,
                Color.White);
        }
        else
        {
            if (Debugger.IsAttached)
            {
                // Draw debug border around question map area
                spriteBatch.Draw(whitePixel, questionMapBounds, Color.DarkGray * 0.2f);
                DrawRectangleBorder(questionMapBounds, 2, Color.Red * 0.5f);

                // Add debug text in the question map area
                var debugText = "Extracted Terrain Area";
                var textPosition = new Vector2(questionMapBounds.X + questionMapBounds.Width / 2,
                                             questionMapBounds.Y + 50);

                // Draw debug text
                DrawText(debugText, textPosition, Color.Yellow * 0.5f, 1f, true);
            }
        }
    }

    private void DrawOrientationBox(GameTime gameTime)
    {
        // The box is hidden while an answer is pending, so the map location is shown only as
        // feedback after the answer.
        if (!settings.ActiveIsMapOrientationDisplayed || currentQuestion == null || waitingForAnswer)
            return;
            
        // Refresh rotation angle based on current settings and question
        TIDirection direction;
        if (TISettings.ActiveShouldUseTestMode)
        {
            direction = TIDirection.ESE;
        }
        else
        {
            direction = currentQuestion.CorrectAnswer;
        }
        
        // Update rotation
        orientationBoxRotation = TerrainIdentificationQuestion.GetRotationAngle(direction);
        
        // Actually draw the orientation box
        DrawSimpleGreenOrientationBox();
    }

    #region Input

    public void OnKeyPressed(Keys key)
    {
    }

    #endregion
    private void DrawOrientationBoxDebugBorder()
    {
        if (whitePixel == null) return;
        
        // Define corner points relative to center before rotation
        float halfWidth = orientationBoxSize.X / 2f;
        float halfHeight = orientationBoxSize.Y / 2f;
        
        var corners = new Vector2[]
        {
            new Vector2(-halfWidth, -halfHeight), // top-left
            new Vector2(halfWidth, -halfHeight),  // top-right
            new Vector2(halfWidth, halfHeight),   // bottom-right
            new Vector2(-halfWidth, halfHeight)   // bottom-left
        };
        
        // Rotate the corners around the center point
        var rotatedCorners = new Vector2[4];
        for (int i = 0; i < 4; i++)
        {
            float cos = (float)Math.Cos(orientationBoxRotation);
            float sin = (float)Math.Sin(orientationBoxRotation);
            
            float x = corners[i].X;
            float y = corners[i].Y;
            
            // Apply rotation transformation
            float rotatedX = x * cos - y * sin;
            float rotatedY = x * sin + y * cos;
            
            // Translate to actual position
            rotatedCorners[i] = new Vector2(orientationBoxPosition.X + rotatedX, orientationBoxPosition.Y + rotatedY);
        }
        
        // Draw the border as individual lines connecting the rotated corners
        int borderThickness = 3;
        var borderColor = Color.Red * 0.8f;
        
        // Draw lines between adjacent corners (top-left to top-right, top-right to bottom-right, etc.)
        for (int i = 0; i < 4; i++)
        {
            int nextIdx = (i + 1) % 4;
            DrawRotatedLine(rotatedCorners[i], rotatedCorners[nextIdx], borderThickness, borderColor);
        }
        
        // Draw center point for reference
        var centerPoint = new Rectangle(
            (int)(orientationBoxPosition.X - 2), 
            (int)(orientationBoxPosition.Y - 2), 
            4, 
            4);
        spriteBatch.Draw(whitePixel, centerPoint, Color.Yellow);
    }

    private void DrawRotatedLine(Vector2 start, Vector2 end, int thickness, Color color)
    {
        var diff = end - start;
        var length = diff.Length();
        var angle = (float)Math.Atan2(diff.Y, diff.X);
        
        // Lines shorter than one pixel are skipped, since a zero-width source rectangle would draw
        // nothing.
        if (length < 1f) return;
        
        // Create a rectangle for the line
        var lineRect = new Rectangle(0, 0, (int)length, thickness);
        // The origin is centred on the thickness so the line sits evenly on both sides of the path
        // from start to end.
        var lineOrigin = new Vector2(0, thickness / 2f);
        
        // Draw the rotated line
        spriteBatch.Draw(
            whitePixel,
            start,
            lineRect,
            color,
            angle,
            lineOrigin,
            1.0f,
            SpriteEffects.None,
            0f
        );
    }

    private void DrawCompassRow()
    {
        // Draw the intact compass row background (like in UAV simulator) when its texture is loaded
        float maxCompassRowSize = Math.Min(screenWidth, screenHeight) * TIColors.CompassRowSizeFraction; // Size of the compass row
        if (compassRowTexture != null)
        {
            // Draw the intact compass row background centered
            var compassRowBackgroundRect = new Rectangle(
                (int)(compassRowCenter.X - maxCompassRowSize / 2),
                (int)(compassRowCenter.Y - maxCompassRowSize / 2),
                (int)maxCompassRowSize,
                (int)maxCompassRowSize
            );
            spriteBatch.Draw(compassRowTexture, compassRowBackgroundRect, Color.White);
        }
        
        // Now draw the interactive compass buttons on top - always shown
        foreach (var kvp in compassButtonPositions)
        {
            var direction = kvp.Key;
            var position = kvp.Value;
            
            // Draw the button as part of the compass row (or remains hidden after feedback)
            var texture = GetCompassButtonTexture(direction);
            
            if (texture != null)
            {
                // Button should always be drawn if it has a texture
                var buttonBounds = compassButtonBounds[direction];
                spriteBatch.Draw(texture, buttonBounds, Color.White);
            }
            else
            {
                // Only draw fallback blue button when not showing feedback, or when incorrect button needs hiding
                var shouldDraw = !showingFeedback || TIColors.IncorrectAnswerHideAlpha > 0f;

                // But skip drawing buttons that have no textures loaded at all (keep them hidden after feedback)
                if (showingFeedback && 
                    direction != currentQuestion?.CorrectAnswer && 
                    direction != selectedAnswer)
                {
                    continue; // Skip drawing unselected incorrect buttons that have no textures
                }

                if (shouldDraw)
                {
                    var buttonBounds = compassButtonBounds[direction];
                    Color buttonColor;
                    if (!showingFeedback)
                    {
                        buttonColor = Color.Blue;
                    }
                    else
                    {
                        if (direction == currentQuestion?.CorrectAnswer)
                        {
                            buttonColor = Color.LimeGreen;
                        }
                        else if (direction == selectedAnswer)
                        {
                            buttonColor = Color.Red;
                        }
                        else
                        {
                            buttonColor = Color.Blue;
                        }
                    }
                    // Apply alpha fade for incorrect answer buttons while maintaining color
                    var alphaValue = (showingFeedback && 
                                     direction != currentQuestion?.CorrectAnswer &&
                                     direction != selectedAnswer) ? 
                        TIColors.IncorrectAnswerHideAlpha : // Use configurable alpha for incorrect answers
                        0.7f;      // Normal transparency for other buttons
                    
                    // Only draw if alpha > 0 — with IncorrectAnswerHideAlpha=0, incorrect buttons are fully hidden
                    if (alphaValue > 0f)
                    {
                        spriteBatch.Draw(whitePixel, buttonBounds, buttonColor * alphaValue);
                        DrawText(direction.ToString(), position, Color.White, 0.5f, true);
                    }
                }
            }
        }
    }

    private Texture2D? GetCompassButtonTexture(TIDirection direction)
    {
        if (showingFeedback)
        {
            // Only show green for the correct answer; red for the selected wrong answer; no highlight otherwise
            if (direction == currentQuestion.CorrectAnswer)
            {
                return greenCompassButtons.ContainsKey(direction) ? greenCompassButtons[direction] : null;
            }
            // A correct pick hits the green branch first, so red is used only for a wrong
            // selection.
            if (direction == selectedAnswer && selectedAnswer != currentQuestion.CorrectAnswer)
            {
                return redCompassButtons.ContainsKey(direction) ? redCompassButtons[direction] : null;
            }
            // Hide incorrect unselected buttons when feedback begins
            return null;
        }
        else
        {
            // Use green states when waiting for answer
            return greenCompassButtons.ContainsKey(direction) ? greenCompassButtons[direction] : null;
        }
    }
    

    private void DrawUI()
    {
    }
    
    private void DrawTimerWithBorder()
    {
        if(settings.ActiveIsLearningModeEnabled || !waitingForAnswer) return;
            string timerText = $"Time: {(int)questionTimer}";
            var borderColor = TIColors.MenuGreen;

            // Draw a semi-transparent background with a border around the timer text
            int textWidth = timerText.Length * 15; // Approximate width per character
            int textHeight = 30; // Approximate height
            int padding = 10;

            // Create a rectangle around the timer text
            var timerRect = new Rectangle(
                (int)timerPosition.X - padding,
                (int)timerPosition.Y - padding,
                textWidth + (padding * 2),
                textHeight + (padding * 2)
            );

            // Draw background (semi-transparent black) and border
            if (whitePixel != null)
            {
                spriteBatch.Draw(whitePixel, timerRect, Color.Black * 0.8f);
            }
            DrawRectangleBorder(timerRect, 2, borderColor);

            // Draw the timer text
            DrawText(timerText, timerPosition, borderColor, 1.5f, false);
    }

    private void DrawDividerLine()
    {
        if (whitePixel == null)
        {
            return;
        }

        // Draw a black rectangle to divide the screen halves
        int dividerX = screenWidth / 2 - 2; // Center the divider
        int dividerWidth = 5; // Width of the rectangle
        var dividerRect = new Rectangle(dividerX, 0, dividerWidth, screenHeight);
        
        // Draw a black rectangle
        spriteBatch.Draw(whitePixel, dividerRect, Color.Black);
    }

    private void DrawFeedback()
    {
        // Show learning mode "proceed to next question" button
        if (settings.ActiveIsLearningModeEnabled && showNextQuestionButton)
        {
            var nextQuestionText = "TAP TO CONTINUE";
            var textPosition = new Vector2(screenWidth / 2, compassRowCenter.Y - 150);
            
            DrawText(nextQuestionText, textPosition, Color.White, 1.0f, true);
        }
    }

    private void DrawText(string text, Vector2 position, Color color, float scale, bool centered = false)
    {
    }

    private void DrawRectangleBorder(Rectangle rect, int thickness, Color color)
    {
        // Draw rectangle border using lines
        spriteBatch.Draw(whitePixel, new Rectangle(rect.X, rect.Y, rect.Width, thickness), color);
        spriteBatch.Draw(whitePixel, new Rectangle(rect.X, rect.Bottom - thickness, rect.Width, thickness), color);
        spriteBatch.Draw(whitePixel, new Rectangle(rect.X, rect.Y, thickness, rect.Height), color);
        spriteBatch.Draw(whitePixel, new Rectangle(rect.Right - thickness, rect.Y, thickness, rect.Height), color);
    }

    #endregion

    #region Disposal

    /// <summary>
    /// Setting the flag first makes a repeat call do nothing and lets an active map load stop at
    /// its next check.
    /// </summary>
    public void Dispose()
    {
        if (isDisposed) return;
        isDisposed = true;

        whitePixel?.Dispose(); // Dispose the white pixel texture
        orientationBox?.Dispose();
        northIndicatorTexture?.Dispose();
        compassRowTexture?.Dispose();

        foreach (var texture in terrainMaps.Values)
        {
            texture?.Dispose();
        }
        terrainMaps.Clear();
        
        // Dispose compass button textures
        foreach (var texture in blueCompassButtons.Values)
        {
            texture?.Dispose();
        }
        blueCompassButtons.Clear();
        
        foreach (var texture in greenCompassButtons.Values)
        {
            texture?.Dispose();
        }
        greenCompassButtons.Clear();
        
        foreach (var texture in redCompassButtons.Values)
        {
            texture?.Dispose();
        }
        redCompassButtons.Clear();

        terrainMapRenderTarget?.Dispose();
        extractedTerrainRenderTarget?.Dispose();
        spriteBatch?.Dispose();
    }

    #endregion
}
