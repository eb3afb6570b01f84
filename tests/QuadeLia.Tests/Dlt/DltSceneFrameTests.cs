/*
 * Runs the DLT game scene on the shared MonoGame device, on the UI thread. One update and one draw
 * into an offscreen target must change pixels away from the clear colour. An update that reaches
 * the one-second limit must then fire the completion callback. The audio service is built without
 * players.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using QuadeLia.Views.Tests.PBM;
using QuadeLia.Views.Tests.PBM.DLTSimulator;
using QuadeLia.Views.Tests.PBM.DLTSimulator.Models;
using QuadeLia.Views.Tests.PBM.DLTSimulator.Services;
using Xunit;

namespace QuadeLia.Tests.Dlt;

public class DltSceneFrameTests
{
    /// <summary>
    /// The device as the DLT host takes it; a started scene draws a frame into a target that reads back,
    /// and a frame past the time limit ends the test.
    /// </summary>
    [Fact]
    public Task StartedSceneDrawsAFrameAndEndsOnTheSharedDevice() => UiThread.Run(() =>
    {
        var background = new Color(7, 2, 56);
        // The 1600x1000 back buffer with Depth24Stencil8 matches the render target made below, so
        // the scene draws at the same size and depth format.
        var device = MonoGameDevice.Get(new PresentationParameters { BackBufferWidth = 1600, BackBufferHeight = 1000, DepthStencilFormat = DepthFormat.Depth24Stencil8 });
        using var batch = new SpriteBatch(device);
        using var scene = new DLTGameScene(device, new ContentManager(new GameServiceContainer(), AppContext.BaseDirectory), batch,
            audio: new DLTAudioService(withPlayers: false));
        List<DLTScoreData>? completed = null;
        // The callback is the only signal that the test ended; completed stays null until the
        // scene calls it.
        scene.OnTestComplete = rows => completed = rows;
        scene.StartGame(PreferredTGTEar.Left, TimeSpan.FromSeconds(1));
        using var target = new RenderTarget2D(device, 1600, 1000, false, SurfaceFormat.Color, DepthFormat.Depth24Stencil8);

        scene.Update(new GameTime(TimeSpan.FromMilliseconds(17), TimeSpan.FromMilliseconds(17)));
        device.SetRenderTarget(target);
        device.Clear(background);
        scene.Draw(new GameTime());
        device.SetRenderTarget(null);
        var pixels = new Color[1600 * 1000];
        target.GetData(pixels);
        // Clearing alone would leave every pixel at the background colour, so any other pixel
        // shows that the scene drew something.
        Assert.Contains(pixels, p => p != background);

        Assert.Null(completed);
        // Both total and elapsed time equal the one-second limit passed to StartGame, so this
        // update ends the test.
        scene.Update(new GameTime(TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1)));
        Assert.NotNull(completed);
        return Task.CompletedTask;
    });
}
