using System;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using QuadeLia.Views.Tests.PBM.TISimulator.Models;
using QuadeLia.Views.Tests.PBM.UAVSimulator.Services;
using System.Threading;
using System.Threading.Tasks;

namespace QuadeLia.Views.Tests.PBM.TISimulator;

/// <summary>
/// MonoGame host for the TI-30X Simulator
/// </summary>
public class TIMonoGameHost : Grid
{
    /// <summary>
    /// Taken from MonoGameDevice in InitializeGraphicsAsync. It is shared, so Cleanup drops it without
    /// disposing it.
    /// </summary>
    private GraphicsDevice graphicsDevice = null!;
    private Microsoft.Xna.Framework.Content.ContentManager contentManager = null!;
    private RenderTarget2D renderTarget = null!;
    private TIGameScene gameScene = null!;
    private SoundManager soundManager = null!;
    
    // WinUI 3 image display for rendered content
    private Image renderImage;
    private WriteableBitmap renderBitmap = null!;
    /// <summary>
    /// Starting size, used if InitializeAsync runs before any SizeChanged. OnSizeChanged later
    /// overwrites both fields, clamped to 800–3200 by 500–2000.
    /// </summary>
    private int renderWidth = 1600; // Higher resolution for sharper rendering
    private int renderHeight = 1000;
    
    // Game timing
    private DispatcherTimer gameTimer;
    private GameTime gameTime;
    private DateTime lastUpdateTime;
    private bool hasLoggedFirstTick = false;
    
    private bool isInitialized = false;
    private bool isRunning = false;
    private bool isDisposed = false;

    /// <summary>
    /// Null until InitializeAsync has created the scene, and null again after Cleanup.
    /// </summary>
    public TIGameScene GameScene => gameScene;
    public Action? OnBackPressed { get; set; }
    public Action<TIGameResults>? OnTestComplete { get; set; }
    public Action<string>? OnLoadingProgress { get; set; }
    public Action<int, bool>? OnTimerUpdated { get; set; } // (secondsRemaining, isVisible)
    public Action<float, bool>? OnReactionTimeUpdated { get; set; } // (reactionTime, isVisible)
    public Action<bool>? OnLearningModeButtonUpdated { get; set; } // (isVisible)

    /// <summary>
    /// Input and loop handlers are attached here, but they all return early until InitializeAsync
    /// sets isInitialized.
    /// </summary>
    public TIMonoGameHost()
    {
        // Initialize image control for displaying rendered content
        renderImage = new Image
        {
            Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        // Uniform stretch letterboxes the bitmap, so the drawn frame keeps its aspect ratio inside
        // the grid.
        Children.Add(renderImage);

        // Focus this control to receive keyboard input
        IsTabStop = true;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        SizeChanged += OnSizeChanged;
        
        // Add input event handlers
        PointerPressed += OnPointerPressed;
        PointerMoved += OnPointerMoved;
        PointerReleased += OnPointerReleased;
        KeyDown += OnKeyDown;
        // Blocking is done in both the preview and the bubbling key event, so simulator keys are
        // marked handled whichever route the key takes.
        PreviewKeyDown += OnPreviewKeyDown;

        // Set up game loop timer (~60 FPS)
        gameTimer = new DispatcherTimer();
        // About 60 ticks per second. DispatcherTimer ticks on the UI thread, so the update, the
        // draw and the bitmap copy all run there.
        gameTimer.Interval = TimeSpan.FromMilliseconds(16.67);
        gameTimer.Tick += GameTimer_Tick;
        gameTime = new GameTime();
        lastUpdateTime = DateTime.Now;
        hasLoggedFirstTick = false;
    }

    /// <summary>
    /// Order matters: device, then scene, then isInitialized, then the loop. The callbacks and
    /// sounds are wired before the scene's own InitializeAsync, so they exist during its loading.
    /// </summary>
    public async Task InitializeAsync(TISettings settings, System.Threading.CancellationToken cancellationToken = default)
    {
        try
        {
            // Check cancellation before starting
            cancellationToken.ThrowIfCancellationRequested();
            
            // Initialize MonoGame graphics device
            await InitializeGraphicsAsync();
            
            // Check cancellation after graphics init
            cancellationToken.ThrowIfCancellationRequested();

            // Use shared sound manager (no audio subsystem crash without window handle)
            soundManager = SoundManager.Instance;

            // Create game scene (window size not needed for fixed render target)
            gameScene = new TIGameScene(graphicsDevice, contentManager);
            // The delegate values are copied into the scene here. Handlers assigned to these
            // properties after this point do not reach the scene.
            gameScene.OnBackPressed = OnBackPressed;
            gameScene.OnTestComplete = OnTestComplete;
            gameScene.OnLoadingProgress = OnLoadingProgress;

            // Set up sound callbacks
            gameScene.PlayCorrectSound = () => soundManager?.PlayRapidFireCorrect();
            gameScene.PlayIncorrectSound = () => soundManager?.PlayIncorrect();
            gameScene.PlayQuestionStartSound = () => soundManager?.PlayBeep();

            // Initialize game scene with settings
            await gameScene.InitializeAsync(settings, cancellationToken);
            
            // Check cancellation after scene init
            cancellationToken.ThrowIfCancellationRequested();
            
            // Mark as initialized BEFORE starting game loop
            isInitialized = true;
            
            // Start game loop with fresh timing
            lastUpdateTime = DateTime.Now;
            // Reset just before the loop starts, so the first tick's elapsed time is one interval
            // and not the time spent loading.
            gameTime = new GameTime(TimeSpan.Zero, TimeSpan.Zero);
            // StartGameLoop does nothing unless isInitialized is already true.
            StartGameLoop();
            
            // Ensure we're focused to receive keyboard input
            Focus(FocusState.Programmatic);
        }
        catch (OperationCanceledException)
        {
            throw; // Re-throw cancellation exceptions
        }
        catch (Exception)
        {
            throw;
        }
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        StopGameLoop();
        // Cleanup is guarded by isDisposed, so a second Unloaded does nothing. The host is not
        // reinitialized afterwards.
        Cleanup();
    }

    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Zero-size layout passes are ignored, so the render size never becomes zero.
        if (e.NewSize.Width > 0 && e.NewSize.Height > 0)
        {
            // Calculate aspect ratio-preserving dimensions for higher resolution
            // Target 16:10 aspect ratio (1.6) for the TI calculator
            double targetAspectRatio = 1.6;
            
            // Calculate render size that maintains aspect ratio but uses allocated space
            if (e.NewSize.Width / e.NewSize.Height > targetAspectRatio)
            {
                // Height is limiting factor
                renderWidth = (int)(e.NewSize.Height * targetAspectRatio);
                renderHeight = (int)e.NewSize.Height;
            }
            else
            {
                // Width is limiting factor
                renderWidth = (int)e.NewSize.Width;
                renderHeight = (int)(e.NewSize.Width / targetAspectRatio);
            }
            
            // Each axis is clamped on its own. Example: 400×250 becomes 800×500.
            renderWidth = Math.Max(800, Math.Min(3200, renderWidth));
            renderHeight = Math.Max(500, Math.Min(2000, renderHeight));
            
            // If already initialized, recreate render targets with new size
            if (isInitialized)
            {
                // Before initialization the new size is only stored, and InitializeGraphicsAsync
                // picks it up.
                RecreateRenderTarget();
            }
        }
    }

    private async Task InitializeGraphicsAsync()
    {
        // Back buffer of the shared graphics device
        var presentationParameters = new PresentationParameters
        {
            BackBufferWidth = renderWidth,
            BackBufferHeight = renderHeight,
            BackBufferFormat = SurfaceFormat.Color,
            DepthStencilFormat = DepthFormat.Depth24Stencil8,
            PresentationInterval = PresentInterval.Immediate,
            RenderTargetUsage = RenderTargetUsage.PreserveContents,
            IsFullScreen = false,
            DeviceWindowHandle = IntPtr.Zero // No window handle needed for render targets
        };

        graphicsDevice = MonoGameDevice.Get(presentationParameters);

        // Create content manager
        contentManager = new Microsoft.Xna.Framework.Content.ContentManager(
            new DummyServiceProvider(), 
            AppDomain.CurrentDomain.BaseDirectory
        );

        // Create render target for offscreen rendering
        renderTarget = new RenderTarget2D(
            graphicsDevice,
            renderWidth,
            renderHeight,
            false,
            SurfaceFormat.Color,
            DepthFormat.None
        );

        // Create writeable bitmap for display in WinUI 3 Image control
        renderBitmap = new WriteableBitmap(renderWidth, renderHeight);
        renderImage.Source = renderBitmap;
    }
    
    /// <summary>
    /// The target and the bitmap must always share renderWidth×renderHeight, because
    /// CopyRenderTargetToBitmap sizes both of its buffers from those fields.
    /// </summary>
    private void RecreateRenderTarget()
    {
        RenderTarget2D? newTarget = null;
        try
        {
            // Create new render target with updated size
            newTarget = new RenderTarget2D(
                graphicsDevice,
                renderWidth,
                renderHeight,
                false,
                SurfaceFormat.Color,
                DepthFormat.None
            );
            
            // Create new bitmap with updated size
            var newBitmap = new WriteableBitmap(renderWidth, renderHeight);

            // Dispose old render target
            renderTarget?.Dispose();
            renderTarget = newTarget;
            renderBitmap = newBitmap;
            renderImage.Source = renderBitmap;
            
        }
        catch (Exception)
        {
            if (newTarget != null && newTarget != renderTarget)
            {
                newTarget.Dispose();
            }
            // Keep the previous target and bitmap, and the size that matches them
            if (renderTarget != null)
            {
                renderWidth = renderTarget.Width;
                renderHeight = renderTarget.Height;
            }
        }
    }

    private void StartGameLoop()
    {
        if (!isRunning && isInitialized)
        {
            isRunning = true;
            gameTimer.Start();
        }
    }

    private void StopGameLoop()
    {
        if (isRunning)
        {
            isRunning = false;
            gameTimer.Stop();
        }
    }

    private async void GameTimer_Tick(object? sender, object e)
    {
        // Ticks that are already queued can still arrive after StopGameLoop or Cleanup, so all
        // three states are checked again here.
        if (!isInitialized || !isRunning || gameScene == null)
            return;

        try
        {
            if (!hasLoggedFirstTick)
            {
                hasLoggedFirstTick = true;
            }

            // Update game time
            var currentTime = DateTime.Now;
            // Wall-clock delta since the previous tick. That becomes the scene's elapsed time for
            // this frame.
            var elapsedTime = currentTime - lastUpdateTime;
            lastUpdateTime = currentTime;
            
            gameTime = new GameTime(
                new TimeSpan(0, 0, 0, 0, (int)(currentTime.Ticks / TimeSpan.TicksPerMillisecond)),
                elapsedTime
            );

            // Update game scene
            gameScene.Update(gameTime);
            
            // Update timer overlay state
            try {
                // Each overlay callback has its own try, so a throwing handler skips neither the
                // other overlays nor the frame draw.
                var seconds = gameScene?.SecondsRemaining ?? 0;
                var isVisible = gameScene?.ShouldShowTimerOverlay ?? false;
                OnTimerUpdated?.Invoke(seconds, isVisible);
            } catch { }
            
            // Update reaction time overlay state
            try {
                var reactionTime = gameScene?.LastReactionTime ?? 0;
                var isVisible = gameScene?.ShouldShowReactionTimeOverlay ?? false;
                OnReactionTimeUpdated?.Invoke(reactionTime, isVisible);
            } catch { }
            
            // Update learning mode button state
            try {
                var isVisible = gameScene?.ShouldShowLearningModeButton ?? false;
                OnLearningModeButtonUpdated?.Invoke(isVisible);
            } catch { }

            // Render to render target
            graphicsDevice.SetRenderTarget(renderTarget);
            // Cleared every frame because the target was created without PreserveContents usage
            // settings of its own.
            graphicsDevice.Clear(Microsoft.Xna.Framework.Color.Black);
            
            // Draw game scene
            gameScene.Draw(gameTime);

            // Set render target back to null to resolve the content
            graphicsDevice.SetRenderTarget(null);

            // Copy render target to bitmap using UI thread
            // CRITICAL: Await to ensure bitmap copy completes before next frame
            await CopyRenderTargetToBitmap();
        }
        catch (Exception)
        {
        }
    }

    private async Task CopyRenderTargetToBitmap()
    {
        if (renderTarget == null || renderBitmap == null)
            return;

        try
        {
            // Get the pixel data from the render target
            var pixelData = new Microsoft.Xna.Framework.Color[renderWidth * renderHeight];
            // The array length must equal the target's pixel count. Example: 1600×1000 gives
            // 1,600,000 colors.
            renderTarget.GetData(pixelData);

            // Convert MonoGame colors to BGRA format for WriteableBitmap
            var bitmapData = new byte[renderWidth * renderHeight * 4];
            for (int i = 0; i < pixelData.Length; i++)
            {
                var color = pixelData[i];
                int index = i * 4;
                // WriteableBitmap expects BGRA byte order, while MonoGame Color exposes R, G, B
                // and A, so the channels are reordered here.
                bitmapData[index] = color.B;     // Blue
                bitmapData[index + 1] = color.G; // Green  
                bitmapData[index + 2] = color.R; // Red
                bitmapData[index + 3] = color.A; // Alpha
            }

            // CRITICAL: Update the entire WriteableBitmap on UI thread
            if (!isDisposed)
            {
                using (var stream = renderBitmap.PixelBuffer.AsStream())
                {
                    await stream.WriteAsync(bitmapData, 0, bitmapData.Length);
                }
                // Without Invalidate, the Image keeps showing the previous pixels.
                renderBitmap.Invalidate();
            }
        }
        catch (ObjectDisposedException)
        {
            // Silently ignore - this is expected during cleanup
        }
        catch (InvalidOperationException)
        {
            // Silently ignore - dispatcher not running, expected during cleanup
        }
        catch (Exception)
        {
        }
    }

    // Input handling methods
    private void OnPointerPressed(object sender, PointerRoutedEventArgs e)
    {
        if (!isInitialized || gameScene == null) return;
        
        // Capture pointer and focus
        CapturePointer(e.Pointer);
        Focus(FocusState.Pointer);
        
        var point = e.GetCurrentPoint(this);
        
        // CRITICAL FIX: Scale mouse coordinates from control space to render space
        // The control is stretched (Uniform), so we need to account for scaling
        var (scaledX, scaledY) = ToRenderSpace(point.Position);
        
        // Forward to game scene
        gameScene.HandleExternalMouseDown(scaledX, scaledY);
        
        // Handled so the press does not bubble to parent elements.
        e.Handled = true;
    }

    private void OnPointerMoved(object sender, PointerRoutedEventArgs e)
    {
        if (!isInitialized || gameScene == null) return;
        
        var point = e.GetCurrentPoint(this);
        
        // CRITICAL FIX: Scale mouse coordinates from control space to render space
        var (scaledX, scaledY) = ToRenderSpace(point.Position);
        
        // Forward to game scene for hover tracking
        gameScene.HandleExternalMouseMove(scaledX, scaledY);
        
        // DON'T mark as handled - let the event continue so UI elements can be hovered
    }

    private void OnPointerReleased(object sender, PointerRoutedEventArgs e)
    {
        if (!isInitialized || gameScene == null) return;
        
        var point = e.GetCurrentPoint(this);
        
        // CRITICAL FIX: Scale mouse coordinates from control space to render space
        // The control is stretched (Uniform), so we need to account for scaling
        var (scaledX, scaledY) = ToRenderSpace(point.Position);
        
        // Forward to game scene
        gameScene.HandleExternalMouseUp(scaledX, scaledY);
        
        // Release pointer
        ReleasePointerCapture(e.Pointer);
        
        // Handled for the same reason as the press.
        e.Handled = true;
    }

    // The render is shown letterboxed (Uniform), so a point is moved by the bars and divided by
    // the one scale that fits the render into the control.
    private (float X, float Y) ToRenderSpace(Windows.Foundation.Point position)
    {
        double scale = Math.Min(ActualWidth / renderWidth, ActualHeight / renderHeight);
        double offsetX = (ActualWidth - renderWidth * scale) / 2;
        double offsetY = (ActualHeight - renderHeight * scale) / 2;
        return ((float)((position.X - offsetX) / scale), (float)((position.Y - offsetY) / scale));
    }

    /// <summary>
    /// Keys to block from reaching the underlying UI when the TI calculator keypad is focused.
    /// Digits, arithmetic operator letters, escape/delete/backspace/enter/space belong to the simulator.
    /// </summary>
    private static bool ShouldBlockSimulatorKey(Windows.System.VirtualKey key)
    {
        // Special keys the simulator uses
        if (key == Windows.System.VirtualKey.Escape
            || key == Windows.System.VirtualKey.Delete
            || key == Windows.System.VirtualKey.Back
            || key == Windows.System.VirtualKey.Enter
            || key == Windows.System.VirtualKey.Space)
        {
            return true;
        }

        // Main-keyboard digits 0-9
        if (key >= Windows.System.VirtualKey.Number0 && key <= Windows.System.VirtualKey.Number9)
        {
            return true;
        }

        // Numpad digits 0-9
        if (key >= Windows.System.VirtualKey.NumberPad0 && key <= Windows.System.VirtualKey.NumberPad9)
        {
            return true;
        }

        // Operator keys handled by the simulator: Q, T, W
        return key == Windows.System.VirtualKey.Q
            || key == Windows.System.VirtualKey.T
            || key == Windows.System.VirtualKey.W;
    }

    private void OnKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Before initialization no key is blocked.
        if (!isInitialized || gameScene == null) return;
        if (ShouldBlockSimulatorKey(e.Key)) e.Handled = true;
    }
    
    private void OnPreviewKeyDown(object? sender, KeyRoutedEventArgs e)
    {
        if (!isInitialized || gameScene == null) return;
        if (ShouldBlockSimulatorKey(e.Key)) e.Handled = true;
    }
    
    /// <summary>
    /// Public method to proceed to next question (called from parent page)
    /// </summary>
    public void ProceedToNextQuestion()
    {
        // Ignored until initialized and after Cleanup.
        if (!isInitialized || gameScene == null) return;
        gameScene.ProceedToNextQuestion();
    }

    private void Cleanup()
    {
        if (!isDisposed)
        {
            // Set first so a reentrant or repeated call stops here, and so an in-flight bitmap
            // copy skips its write.
            isDisposed = true;

            StopGameLoop();
            
            if (gameScene != null)
            {
                try
                {
                    // The scene goes first because it was built on contentManager, which is
                    // disposed after it.
                    gameScene.Dispose();
                }
                catch (Exception)
                {
                }
                gameScene = null!;
            }

            if (renderTarget != null)
            {
                try
                {
                    renderTarget.Dispose();
                }
                catch (Exception)
                {
                }
                renderTarget = null!;
            }

            if (contentManager != null)
            {
                try
                {
                    contentManager.Dispose();
                }
                catch (Exception)
                {
                }
                contentManager = null!;
            }

            // The device is shared (MonoGameDevice): dropped here, not disposed.
            graphicsDevice = null!;
        }
    }

    /// <summary>
    /// Dummy service provider for MonoGame ContentManager
    /// </summary>
    private class DummyServiceProvider : IServiceProvider
    {
        public object? GetService(Type serviceType)
        {
            return null;
        }
    }
}
