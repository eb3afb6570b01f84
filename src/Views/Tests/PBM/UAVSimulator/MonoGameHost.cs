using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using QuadeLia.Views.Tests.PBM.UAVSimulator.GameScene;
using QuadeLia.Views.Tests.PBM.UAVSimulator.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;

namespace QuadeLia.Views.Tests.PBM.UAVSimulator
{
    /// <summary>
    /// MonoGame host for the UAV simulator, the way the DLT and TI hosts do it: an offscreen
    /// device renders the scene into a render target each ~60 Hz tick, and the pixels are copied
    /// into a WriteableBitmap shown by an Image. The scene works in fixed 1600x1000 units, so the
    /// target keeps that size and the Image scales it uniformly.
    /// </summary>
    public class MonoGameHost : Grid
    {
        private const int SceneWidth = 1600;
        private const int SceneHeight = 1000;

        private GraphicsDevice? graphicsDevice;
        private SpriteBatch? spriteBatch;
        private RenderTarget2D? renderTarget;
        private UAVGameScene? gameScene;

        private readonly Image renderImage;
        private WriteableBitmap? renderBitmap;

        private readonly DispatcherTimer gameTimer;
        private TimeSpan totalGameTime;
        private DateTime lastUpdateTime;
        private bool isInitialized;
        private bool isRunning;
        private bool isDisposed;

        public Action? OnBackPressed { get; set; }
        public Action<List<TargetData>>? OnTestComplete { get; set; }
        public Action<string>? OnUpdateTargetInstruction { get; set; }

        /// <summary>The scene's current callout, or empty before the scene exists and after cleanup.</summary>
        public string CurrentTargetInstruction => gameScene?.CurrentTargetLabel ?? string.Empty;

        public MonoGameHost()
        {
            renderImage = new Image
            {
                Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            };
            Children.Add(renderImage);

            IsTabStop = true;
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
            PointerPressed += OnPointerPressed;
            PointerMoved += OnPointerMoved;
            // Handled keys too: UAVGameView marks Escape handled in its PreviewKeyDown.
            AddHandler(KeyDownEvent, new KeyEventHandler(OnKeyDown), true);

            gameTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16.67) };
            gameTimer.Tick += GameTimer_Tick;
        }

        /// <summary>Opens the scene's leave dialog (the view's Back button).</summary>
        public void ShowQuitDialog()
        {
            gameScene?.ShowQuitDialog();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (isInitialized || isDisposed) return;
            try
            {
                InitializeGraphics();
                isInitialized = true;
                StartGameLoop();
                Focus(FocusState.Programmatic);
            }
            catch (Exception ex)
            {
                // Without a device the view stays blank; Back still leaves it.
                System.Diagnostics.Debug.WriteLine($"[UAV] MonoGame host failed to start: {ex.Message}");
                Cleanup();
            }
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            Cleanup();
        }

        private void InitializeGraphics()
        {
            var parameters = new PresentationParameters
            {
                BackBufferWidth = SceneWidth,
                BackBufferHeight = SceneHeight,
                BackBufferFormat = SurfaceFormat.Color,
                DepthStencilFormat = DepthFormat.Depth24Stencil8,
                PresentationInterval = PresentInterval.Immediate,
                RenderTargetUsage = RenderTargetUsage.PreserveContents,
                IsFullScreen = false,
                DeviceWindowHandle = IntPtr.Zero
            };
            graphicsDevice = MonoGameDevice.Get(parameters);
            spriteBatch = new SpriteBatch(graphicsDevice);
            renderTarget = new RenderTarget2D(graphicsDevice, SceneWidth, SceneHeight, false,
                SurfaceFormat.Color, DepthFormat.None);
            renderBitmap = new WriteableBitmap(SceneWidth, SceneHeight);
            renderImage.Source = renderBitmap;

            // The scene's callbacks read this host's properties when they fire, so the view may
            // wire them before or after the scene exists.
            gameScene = new UAVGameScene(graphicsDevice, spriteBatch)
            {
                OnNavigateBack = () => OnUiThread(() => OnBackPressed?.Invoke()),
                OnUpdateTargetLabel = label => OnUiThread(() => OnUpdateTargetInstruction?.Invoke(label)),
                OnTestComplete = targets =>
                {
                    // A copy, so the scene's own list can change without reaching the page.
                    var copy = targets?.ToList() ?? new List<TargetData>();
                    OnUiThread(() => OnTestComplete?.Invoke(copy));
                }
            };
        }

        private void OnUiThread(Action action)
        {
            if (isDisposed) return;
            if (DispatcherQueue == null || DispatcherQueue.HasThreadAccess)
            {
                action();
                return;
            }
            DispatcherQueue.TryEnqueue(() =>
            {
                if (!isDisposed) action();
            });
        }

        private void StartGameLoop()
        {
            if (!isInitialized || isRunning) return;
            lastUpdateTime = DateTime.Now;
            isRunning = true;
            gameTimer.Start();
        }

        private void StopGameLoop()
        {
            isRunning = false;
            gameTimer.Stop();
        }

        private async void GameTimer_Tick(object? sender, object e)
        {
            if (!isInitialized || !isRunning || gameScene == null || graphicsDevice == null || renderTarget == null)
                return;
            try
            {
                var now = DateTime.Now;
                var elapsed = now - lastUpdateTime;
                lastUpdateTime = now;
                totalGameTime += elapsed;
                var gameTime = new GameTime(totalGameTime, elapsed);

                gameScene.Update(gameTime);
                // The scene may have ended the run (and the page torn this host down) in Update.
                if (gameScene == null || isDisposed) return;

                graphicsDevice.SetRenderTarget(renderTarget);
                graphicsDevice.Clear(Microsoft.Xna.Framework.Color.Black);
                gameScene.Draw(gameTime);
                graphicsDevice.SetRenderTarget(null);

                await CopyRenderTargetToBitmap();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[UAV] frame failed: {ex.Message}");
            }
        }

        private async Task CopyRenderTargetToBitmap()
        {
            if (renderTarget == null || renderBitmap == null || isDisposed) return;
            var pixels = new Microsoft.Xna.Framework.Color[SceneWidth * SceneHeight];
            renderTarget.GetData(pixels);
            // WriteableBitmap takes BGRA bytes.
            var bgra = new byte[pixels.Length * 4];
            for (int i = 0; i < pixels.Length; i++)
            {
                bgra[i * 4] = pixels[i].B;
                bgra[i * 4 + 1] = pixels[i].G;
                bgra[i * 4 + 2] = pixels[i].R;
                bgra[i * 4 + 3] = pixels[i].A;
            }
            using (var stream = renderBitmap.PixelBuffer.AsStream())
            {
                await stream.WriteAsync(bgra, 0, bgra.Length);
            }
            renderBitmap.Invalidate();
        }

        /// <summary>
        /// A pointer position in scene units. The Image shows the frame letterboxed, so the point is
        /// taken relative to the Image and scaled by its drawn size.
        /// </summary>
        private Microsoft.Xna.Framework.Point ToScenePoint(PointerRoutedEventArgs e)
        {
            var position = e.GetCurrentPoint(renderImage).Position;
            var width = renderImage.ActualWidth > 0 ? renderImage.ActualWidth : ActualWidth;
            var height = renderImage.ActualHeight > 0 ? renderImage.ActualHeight : ActualHeight;
            if (width <= 0 || height <= 0) return new Microsoft.Xna.Framework.Point(-1, -1);
            return new Microsoft.Xna.Framework.Point(
                (int)(position.X * SceneWidth / width),
                (int)(position.Y * SceneHeight / height));
        }

        private void OnPointerPressed(object sender, PointerRoutedEventArgs e)
        {
            if (gameScene == null) return;
            Focus(FocusState.Pointer);
            gameScene.HandlePointerPressed(ToScenePoint(e));
            e.Handled = true;
        }

        private void OnPointerMoved(object sender, PointerRoutedEventArgs e)
        {
            gameScene?.HandlePointerMoved(ToScenePoint(e));
        }

        private void OnKeyDown(object sender, KeyRoutedEventArgs e)
        {
            if (gameScene == null) return;
            gameScene.HandleVirtualKeyDown(e.Key);
        }

        private void Cleanup()
        {
            if (isDisposed) return;
            isDisposed = true;
            StopGameLoop();
            try { gameScene?.Dispose(); } catch (Exception) { }
            gameScene = null;
            renderTarget?.Dispose();
            renderTarget = null;
            spriteBatch?.Dispose();
            spriteBatch = null;
            // The device is shared (MonoGameDevice): dropped here, not disposed.
            graphicsDevice = null;
            isInitialized = false;
        }
    }
}
