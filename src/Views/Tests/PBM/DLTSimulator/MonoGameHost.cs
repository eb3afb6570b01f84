using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Input;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using QuadeLia.Views.Tests.PBM.DLTSimulator.Models;
using QuadeLia.Views.Tests.PBM.DLTSimulator.Services;
using QuadeLia.Views.Tests.PBM.UAVSimulator.Services;
using System;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using System.Threading;

namespace QuadeLia.Views.Tests.PBM.DLTSimulator
{
    public class MonoGameHost : Grid
    {
        // MonoGame components
        private GraphicsDevice graphicsDevice;
        private ContentManager contentManager;
        private SpriteBatch spriteBatch;
        private RenderTarget2D renderTarget;
        
        // Game components
        private DLTGameScene gameScene;
        private SoundManager soundManager;
        private DLTControllerIntegration controllerIntegration;
        
        // Rendering
        private Image renderImage;
        private WriteableBitmap renderBitmap;
        private int renderWidth = 1600;
        private int renderHeight = 1000;
        
        // Game loop
        private DispatcherTimer gameTimer;
        private GameTime gameTime;
        private TimeSpan totalGameTime;
        private TimeSpan elapsedGameTime;
        private DateTime lastUpdateTime;
        private bool isInitialized = false;
        private bool isRunning = false;
        private bool isDisposed = false;
        
        // Game settings
        private PreferredTGTEar targetEar;
        private TimeSpan timeLimit;
        
        // Events
        public Action OnBackPressed { get; set; }
        public Action<System.Collections.Generic.List<DLTScoreData>> OnTestComplete { get; set; }
        public Action<System.Collections.Generic.List<DLTScoreData>> OnSessionComplete { get; set; }
        public Action<int, int> OnUpdateScore { get; set; }
        public Action OnAudioStarted { get; set; }
        public Action<PreferredTGTEar> OnEarSwitchAnnouncement { get; set; }
        
        // Controller integration
        public DLTControllerIntegration ControllerIntegration
        {
            get => controllerIntegration;
            set
            {
                controllerIntegration = value;
                // A scene built before the controller was assigned has no controller, so the scene
                // is rebuilt; this replaces the old scene and its callbacks.
                if (gameScene != null && isInitialized)
                {
                    // Reinitialize game scene with controller if controller is set after initialization
                    InitializeGameScene();
                }
            }
        }
        
        // Dummy service provider for ContentManager
        private class DummyServiceProvider : IServiceProvider
        {
            public object GetService(Type serviceType)
            {
                // Always return null to indicate unsupported services
                return null;
            }
        }
        
        public MonoGameHost()
        {
            // Set up image control for MonoGame output
            renderImage = new Image
            {
                Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            };
            
            Children.Add(renderImage);
            
            // Set up keyboard handling
            IsTabStop = true;
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
            SizeChanged += OnSizeChanged;
            PointerPressed += OnPointerPressed;
            PointerMoved += OnPointerMoved;
            PointerReleased += OnPointerReleased;
            KeyDown += OnKeyDown;
            KeyUp += OnKeyUp;
            
            // Also handle preview keys to ensure we capture them
            PreviewKeyDown += OnPreviewKeyDown;
            PreviewKeyUp += OnPreviewKeyUp;
            
            // Set up game timer
            gameTimer = new DispatcherTimer();
            gameTimer.Interval = TimeSpan.FromMilliseconds(16.67); // ~60 FPS
            gameTimer.Tick += GameTimer_Tick;
            
            // Initialize game time
            gameTime = new GameTime();
            lastUpdateTime = DateTime.Now;
        }
        
        public void StartGame(PreferredTGTEar targetEar, TimeSpan timeLimit)
        {
            // The short overload runs as the final session with no full-mode ear switching and a
            // 500 ms pre-audio delay.
            StartGame(targetEar, timeLimit, false, isFinalSession: true);
        }

        public void StartGame(PreferredTGTEar targetEar, TimeSpan timeLimit, bool fullModeEarSwitching, bool isFinalSession)
        {
            StartGame(targetEar, timeLimit, fullModeEarSwitching, isFinalSession, preAudioStartupDelayMs: 500);
        }

        public void StartGame(PreferredTGTEar targetEar, TimeSpan timeLimit, bool fullModeEarSwitching, bool isFinalSession, int preAudioStartupDelayMs )
        {
            this.targetEar = targetEar;
            this.timeLimit = timeLimit;
            // Before OnLoaded has created the scene, the target ear and time limit are only stored
            // here and no game starts.
            if (gameScene != null)
            {
                gameScene.StartGame(targetEar, timeLimit, fullModeEarSwitching, isFinalSession, preAudioStartupDelayMs);
                StartGameLoop();
            }
        }
        
        /// <summary>
        /// Returns 0 while no scene exists, before loading or after cleanup.
        /// </summary>
        public int CurrentSwitchCount => gameScene?.SwitchCount ?? 0;

        public int CurrentSwitchesToLeft => gameScene?.SwitchesToLeft ?? 0;

        public int CurrentSwitchesToRight => gameScene?.SwitchesToRight ?? 0;

        public System.Collections.Generic.List<DLTScoreData> SnapshotScoreRows()
        {
            // Returns a new empty list when no scene exists, so callers never get null.
            return gameScene?.SnapshotScoreRows() ?? new System.Collections.Generic.List<DLTScoreData>();
        }

        public void PauseGame()
        {
            if (gameScene != null)
            {
                gameScene.PauseGame();
            }

            // Stop the monogame update/draw loop so no new frames are queued
            // while the calculator modal is open. A frame already inside Update()
            // or Draw() will still complete, but no new ticks will start.
            if (isRunning)
            {
                // Only the timer is stopped; a tick already awaiting its bitmap copy still
                // finishes.
                gameTimer.Stop();
                isRunning = false;
            }
        }
        
        public void ResumeGame()
        {
            gameScene?.ResumeGame();
            // Restart the monogame update/draw loop after the calculator modal closes.
            StartGameLoop();
        }

        /// <summary>
        /// Releases held DLT button states when the parent window loses activation.
        /// </summary>
        public void HandleWindowDeactivated()
        {
            // Clears held answer-button state, so a key released while another window had focus is
            // not treated as still pressed.
            gameScene?.ResetTransientInputState();
        }

        /// <summary>
        /// Restores DLT device input subscriptions and keyboard focus after the user returns
        /// to the application from another window.
        /// </summary>
        public void HandleWindowActivated()
        {
            if (isDisposed)
            {
                return;
            }

            gameScene?.ResetTransientInputState();
            // Re-subscribes DLT device input, which may have been dropped while the window was
            // inactive.
            controllerIntegration?.StartDLTInput();
            Focus(FocusState.Programmatic);
        }

        /// <summary>
        /// Forwards keyboard answer input from the parent window. Focus is unreliable when the
        /// calculator WebView overlay owns keyboard routing.
        /// </summary>
        public void ForwardKeyDown(Windows.System.VirtualKey key)
        {
            gameScene?.HandleKeyDown(key);
        }

        /// <summary>
        /// Forwards keyboard answer key release from the parent window.
        /// </summary>
        public void ForwardKeyUp(Windows.System.VirtualKey key)
        {
            gameScene?.HandleKeyUp(key);
        }

        /// <summary>
        /// Gives keyboard focus back to the game surface after the test chrome is interacted with,
        /// so arrow-key answers continue to drive immediate feedback and next-round prep.
        /// </summary>
        public void RestoreInputFocus()
        {
            if (isDisposed)
            {
                return;
            }

            Focus(FocusState.Programmatic);
        }

        /// <summary>
        /// Graphics setup must finish before the loop starts, because StartGameLoop returns early
        /// while isInitialized is false.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            isDisposed = false;
            await InitializeGraphicsAsync();
            StartGameLoop();
            Focus(FocusState.Programmatic);
        }
        
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            StopGameLoop();
            // After cleanup the graphics objects are null until OnLoaded sets the control up
            // again.
            Cleanup();
        }
        
        private void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Calculate the new render size based on control size
            if (e.NewSize.Width > 0 && e.NewSize.Height > 0)
            {
                // Maintain aspect ratio
                double aspectRatio = 1.6; // 16:10
                // Keeps a 1.6 width-to-height ratio. For a 2000x1000 control the ratio is 2.0, so
                // the width becomes 1600 and the height 1000; for 1000x1000 the width stays 1000
                // and the height becomes 625.
                if (e.NewSize.Width / e.NewSize.Height > aspectRatio)
                {
                    // Width is too large - adjust width to match height
                    renderWidth = (int)(e.NewSize.Height * aspectRatio);
                    renderHeight = (int)e.NewSize.Height;
                }
                else
                {
                    // Height is too large - adjust height to match width
                    renderWidth = (int)e.NewSize.Width;
                    renderHeight = (int)(e.NewSize.Width / aspectRatio);
                }
                
                // Constrain dimensions to reasonable limits
                renderWidth = Math.Max(800, Math.Min(3200, renderWidth));
                renderHeight = Math.Max(500, Math.Min(2000, renderHeight));
                
                // Recreate render target if initialized
                if (isInitialized)
                {
                    RecreateRenderTarget(renderWidth, renderHeight);
                }
            }
        }
        
        private async Task InitializeGraphicsAsync() 
        {
            try
            {
                // Back buffer of the shared graphics device (MonoGameDevice, HiDef profile)
                PresentationParameters parameters = new PresentationParameters
                {
                    BackBufferWidth = renderWidth,
                    BackBufferHeight = renderHeight,
                    BackBufferFormat = SurfaceFormat.Color,
                    DepthStencilFormat = DepthFormat.Depth24Stencil8, // Add depth buffer
                    PresentationInterval = Microsoft.Xna.Framework.Graphics.PresentInterval.Immediate,
                    RenderTargetUsage = RenderTargetUsage.PreserveContents,
                    IsFullScreen = false,
                    DeviceWindowHandle = IntPtr.Zero
                };
                
                graphicsDevice = MonoGameDevice.Get(parameters);
                
                // Create content manager with dummy service provider
                DummyServiceProvider serviceProvider = new DummyServiceProvider();
                // The service provider returns null for every service, so content loading can only
                // use the base-directory path, not services such as the graphics device service.
                contentManager = new ContentManager(serviceProvider, AppDomain.CurrentDomain.BaseDirectory);
                contentManager.RootDirectory = "Content";
                
                // Create sprite batch
                spriteBatch = new SpriteBatch(graphicsDevice);
                
                // Create render target
                RecreateRenderTarget(renderWidth, renderHeight);
                
                // Create writeable bitmap for rendering
                renderBitmap = new WriteableBitmap(renderWidth, renderHeight);
                // The image shows this bitmap; RecreateRenderTarget above has already made one of
                // the same size, so this replaces it.
                renderImage.Source = renderBitmap;
                
                // Get sound manager instance
                soundManager = SoundManager.Instance;
                
                // Start game scene
                InitializeGameScene();
                
                // Set only after every resource above exists; any exception leaves it false, and
                // the game loop then never runs.
                isInitialized = true;
            }
            catch (Exception ex)
            {
                // Error handling for graphics initialization
                isInitialized = false;
            }
        }
        
        private void InitializeGameScene()
        {
            // Create game scene and set up callback
            if (graphicsDevice == null || spriteBatch == null)
                return;

            try
            {
                // Small delay to ensure graphics resources are fully initialized
                // before loading fonts, textures, and audio content
                Thread.Sleep(30);

                // Create and initialize the game scene with proper error handling
                gameScene = new DLTGameScene(graphicsDevice, contentManager, spriteBatch, controllerIntegration);
                
                // Verify gameScene was created successfully
                if (gameScene != null) {
                    gameScene.OnNavigateBack = OnBackPressed;
                    gameScene.OnEarSwitchAnnouncement = (ear) =>
                    {
                        // Scene callbacks may fire off the UI thread, so each is queued onto the
                        // dispatcher before it touches the page.
                        DispatcherQueue?.TryEnqueue(() => OnEarSwitchAnnouncement?.Invoke(ear));
                    };
                    gameScene.OnSessionComplete = (scoreData) => {
                        try {
                            if (isDisposed) return;
                            // The handler is read once so that clearing it during cleanup cannot
                            // make it null between the check and the queued call.
                            var callback = OnSessionComplete;
                            if (callback == null) return;

                            // The rows are copied before queuing so later changes to the scene's
                            // list do not affect what the page receives.
                            var safeCopy = scoreData?.ToList() ?? new System.Collections.Generic.List<DLTScoreData>();
                            DispatcherQueue?.TryEnqueue( () =>
                            {
                                callback(safeCopy);
                            } );
                        } catch (Exception) {}
                    };
                    gameScene.OnTestComplete = (scoreData) => {
                        try {
                            // Check if we've been disposed before invoking the callback
                            if (isDisposed) {
                                return;
                            }
                            
                            var callback = OnTestComplete;
                            if (callback == null) return;

                            var safeCopy = scoreData?.ToList() ?? new System.Collections.Generic.List<DLTScoreData>();
                            if (DispatcherQueue != null)
                            {
                                DispatcherQueue.TryEnqueue( () =>
                                {
                                    try
                                    {
                                        // Checked again on the UI thread because cleanup may run
                                        // between queuing and execution.
                                        if (isDisposed) return;
                                        callback?.Invoke(safeCopy);
                                    }
                                    catch (Exception)
                                    {
                                    }
                                } );
                            }
                            else
                            {
                                // With no dispatcher the callback runs right away on the calling
                                // thread.
                                callback(safeCopy);
                            }
                        } catch (Exception) {
                            // Error handling for test complete callback
                        }
                    };
                    gameScene.OnScoreUpdated = (correct, total) => 
                    {
                        DispatcherQueue?.TryEnqueue( () =>
                        {
                            OnUpdateScore?.Invoke(correct, total);
                        } );
                    };
                    gameScene.OnAudioStarted = () => 
                    {
                        DispatcherQueue?.TryEnqueue( () =>
                        {
                            OnAudioStarted?.Invoke();
                        } );
                    };
                }
            }
            catch (Exception)
            {
                // Passed on so that graphics setup leaves isInitialized false, and a rebuild for a
                // newly assigned controller reports the failure to the page.
                throw;
            }
        }
        
        private void RecreateRenderTarget(int width, int height)
        {
            if (graphicsDevice == null)
                return;
                
            RenderTarget2D? newTarget = null;
            try
            {
                // Ensure dimensions are positive
                width = Math.Max(1, width);
                height = Math.Max(1, height);
                
                // Create new render target with the simplest constructor possible
                newTarget = new RenderTarget2D(
                    graphicsDevice,
                    width,
                    height,
                    false,                    // No mipmaps
                    SurfaceFormat.Color,      // Standard color format
                    DepthFormat.Depth24Stencil8, // Depth and stencil format
                    0,                        // No multi-sampling (safer)
                    RenderTargetUsage.PreserveContents
                );
                
                // Recreate bitmap if needed
                if (renderBitmap == null || renderBitmap.PixelWidth != width || renderBitmap.PixelHeight != height)
                {
                    renderBitmap = new WriteableBitmap(width, height);
                    renderImage.Source = renderBitmap;
                }
                
                // Dispose existing render target
                renderTarget?.Dispose();
                renderTarget = newTarget;
                
                // Notify game scene of resize
                gameScene?.OnResize(width, height);
            }
            catch (Exception ex)
            {
                // Error handling for render target recreation
                if (newTarget != renderTarget)
                    newTarget?.Dispose();
            }
        }
        
        private void StartGameLoop()
        {
            // Ticks before graphics setup finish would run against null resources, and a second
            // Start while running is skipped so isRunning stays in step with the timer.
            if (!isInitialized || isRunning)
                return;
                
            // Reset time to avoid large time jumps
            lastUpdateTime = DateTime.Now;
                
            // Start update timer
            isRunning = true;
            gameTimer.Start();
        }
        
        private void StopGameLoop()
        {
            isRunning = false;
            gameTimer.Stop();
        }
        
        /// <summary>
        /// async void because it is a timer event handler; the await means the copy to the bitmap
        /// can finish after the next tick has started, since DispatcherTimer does not wait for the
        /// handler.
        /// </summary>
        private async void GameTimer_Tick(object sender, object e)
        {
            if (!isInitialized || !isRunning)
                return;
            
            try
            {
                // Update game time
                DateTime currentTime = DateTime.Now;
                // Elapsed time is measured from wall-clock time rather than the timer interval, so
                // a late tick passes a larger delta to the scene instead of slowing the game down.
                elapsedGameTime = currentTime - lastUpdateTime;
                totalGameTime += elapsedGameTime;
                
                lastUpdateTime = currentTime;
                
                // Create game time with current timing information
                gameTime = new GameTime(totalGameTime, elapsedGameTime);
                
                // Update and draw game state
                Update(gameTime);
                Draw(gameTime);
                
                // Update rendered image
                await CopyRenderTargetToBitmap();
            }
            catch (Exception ex)
            {
                // Error handling for game timer tick
            }
        }
        
        private void Update(GameTime gameTime)
        {
            if (gameScene == null)
                return;
                
            try
            {
                gameScene.Update(gameTime);
            }
            catch (Exception ex)
            {
                // Error handling for game update
            }
        }
        
        private void Draw(GameTime gameTime)
        {
            if (graphicsDevice == null || gameScene == null || renderTarget == null)
                return;
                
            try
            {
                // Set render target
                graphicsDevice.SetRenderTarget(renderTarget);
                
                // Clear background with dark blue color
                graphicsDevice.Clear(new Microsoft.Xna.Framework.Color(7, 2, 56));
                
                // Draw game scene
                gameScene.Draw(gameTime);
                
                // Reset render target
                graphicsDevice.SetRenderTarget(null);
            }
            catch (Exception ex)
            {
                // Error handling for game draw
            }
        }
        
        private async Task CopyRenderTargetToBitmap()
        {
            if (renderTarget == null || renderBitmap == null)
                return;
                
            try
            {
                // Get render target data
                Microsoft.Xna.Framework.Color[] pixelData = new Microsoft.Xna.Framework.Color[renderTarget.Width * renderTarget.Height];
                renderTarget.GetData(pixelData);
                
                // Four bytes per pixel, e.g. a 1600x1000 target gives 1,600,000 pixels and a
                // 6,400,000-byte buffer, rebuilt on every tick.
                byte[] bgraData = new byte[pixelData.Length * 4];
                
                for (int i = 0; i < pixelData.Length; i++)
                {
                    Microsoft.Xna.Framework.Color color = pixelData[i];
                    int index = i * 4;
                    
                    // Convert from RGBA to BGRA
                    bgraData[index] = color.B;     // B
                    bgraData[index + 1] = color.G; // G
                    bgraData[index + 2] = color.R; // R
                    bgraData[index + 3] = color.A; // A
                }
                
                // Write to bitmap pixel buffer
                using (var stream = renderBitmap.PixelBuffer.AsStream())
                {
                    await stream.WriteAsync(bgraData, 0, bgraData.Length);
                }
                
                // Invalidate the bitmap to update the UI
                renderBitmap.Invalidate();
            }
            catch (Exception ex)
            {
                // Error handling for bitmap update
            }
        }
        
        private void OnPointerPressed(object sender, PointerRoutedEventArgs e)
        {
            if (gameScene == null)
                return;
                
            // Ensure we have focus to receive keyboard events
            Focus(FocusState.Programmatic);
            
            var pointerPoint = e.GetCurrentPoint(this);
            // Pointer positions are in control units, while the scene works in render-target
            // pixels; with a 3200x2000 target shown in a 1600x1000 control, a click at (100, 50)
            // becomes (200, 100).
            double scaleX = renderWidth / ActualWidth;
            double scaleY = renderHeight / ActualHeight;
            
            int x = (int)(pointerPoint.Position.X * scaleX);
            int y = (int)(pointerPoint.Position.Y * scaleY);

            var point = new Microsoft.Xna.Framework.Point(x, y);
            
            gameScene.HandlePointerPressed(point);
            
            // Capture pointer to ensure we receive subsequent mouse events
            CapturePointer(e.Pointer);
        }
        
        private void OnPointerMoved(object sender, PointerRoutedEventArgs e)
        {
            if (gameScene == null)
                return;
                
            var pointerPoint = e.GetCurrentPoint(this);
            double scaleX = renderWidth / ActualWidth;
            double scaleY = renderHeight / ActualHeight;
            
            int x = (int)(pointerPoint.Position.X * scaleX);
            int y = (int)(pointerPoint.Position.Y * scaleY);
            
            Microsoft.Xna.Framework.Point point = new Microsoft.Xna.Framework.Point(x, y);
            
            gameScene.HandlePointerMoved(point);
        }
        
        private void OnPointerReleased(object sender, PointerRoutedEventArgs e)
        {
            if (gameScene == null)
                return;
                
            var pointerPoint = e.GetCurrentPoint(this);
            double scaleX = renderWidth / ActualWidth;
            double scaleY = renderHeight / ActualHeight;
            
            int x = (int)(pointerPoint.Position.X * scaleX);
            int y = (int)(pointerPoint.Position.Y * scaleY);
            
            Microsoft.Xna.Framework.Point point = new Microsoft.Xna.Framework.Point(x, y);
            
            gameScene.HandlePointerReleased(point);
            
            // Release pointer capture
            ReleasePointerCapture(e.Pointer);
        }
        
        private void OnKeyDown(object sender, KeyRoutedEventArgs e)
        {
            // Only answer keys are forwarded; other keys are left for the surrounding page.
            if (gameScene == null || !DLTGameScene.IsAnswerKey(e.Key))
            {
                return;
            }

            ForwardKeyDown(e.Key);
        }

        private void OnKeyUp(object sender, KeyRoutedEventArgs e)
        {
            if (gameScene == null || !DLTGameScene.IsAnswerKey(e.Key))
            {
                return;
            }

            ForwardKeyUp(e.Key);
        }

        private void OnPreviewKeyDown(object sender, KeyRoutedEventArgs e)
        {
            if (gameScene == null || !DLTGameScene.IsAnswerKey(e.Key))
            {
                return;
            }

            // Marking answer keys handled in the preview pass stops focused children and the
            // bubbling KeyDown from acting on them, so each press reaches the scene once.
            e.Handled = true;
            ForwardKeyDown(e.Key);
        }

        private void OnPreviewKeyUp(object sender, KeyRoutedEventArgs e)
        {
            if (gameScene == null || !DLTGameScene.IsAnswerKey(e.Key))
            {
                return;
            }

            e.Handled = true;
            ForwardKeyUp(e.Key);
        }
        
        private void Cleanup()
        {
            try
            {
                // First mark for disposal to prevent further callbacks
                isDisposed = true;
                
                // Order matters for safe disposal
                StopGameLoop();
                
                // Dispose internal components
                gameScene?.Dispose();
                gameScene = null;
                
                // Dispose MonoGame resources
                renderTarget?.Dispose();
                renderTarget = null;
                
                spriteBatch?.Dispose();
                spriteBatch = null;
                
                contentManager?.Dispose();
                contentManager = null;
                
                // The device is shared (MonoGameDevice): dropped here, not disposed.
                graphicsDevice = null;
                
                // Reset state variables
                isInitialized = false;
            }
            catch (Exception ex)
            {
                // Error handling for cleanup
            }
        }
    }
}
