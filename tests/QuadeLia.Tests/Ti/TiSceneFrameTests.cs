using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using QuadeLia.Views;
using QuadeLia.Views.Tests.PBM;
using QuadeLia.Views.Tests.PBM.TISimulator.Models;
using Xunit;

namespace QuadeLia.Tests.Ti;

public class TiSceneFrameTests
{
    /// <summary>The device as the TI host takes it; the scene loads the shipped map and draws it into a target that reads back.</summary>
    [Fact]
    public Task SceneOnTheShippedMapDrawsAFrameOnTheSharedDevice() => UiThread.Run(async () =>
    {
        var device = MonoGameDevice.Get(new PresentationParameters { BackBufferWidth = 1600, BackBufferHeight = 1000 });
        using var scene = new TIGameScene(device, new ContentManager(new GameServiceContainer(), AppContext.BaseDirectory));
        await scene.InitializeAsync(TISettings.Instance);
        using var target = new RenderTarget2D(device, 1600, 1000, false, SurfaceFormat.Color, DepthFormat.None);

        var time = new GameTime(TimeSpan.FromMilliseconds(17), TimeSpan.FromMilliseconds(17));
        scene.Update(time);
        device.SetRenderTarget(target);
        device.Clear(Color.Black);
        scene.Draw(time);
        device.SetRenderTarget(null);
        var pixels = new Color[1600 * 1000];
        target.GetData(pixels);
        Assert.Contains(pixels, p => p == new Color(200, 200, 200)); // the shipped map is plain grey
    });
}
