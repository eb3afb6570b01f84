using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using QuadeLia.Views.Tests.PBM.UAVSimulator.Services;

namespace QuadeLia.Views.Tests.PBM.UAVSimulator.GameScene;

/// <summary>
/// The missile sprite that the animation system flies from the launch point to the chosen
/// building. The art is the Hellfire image; without it a small orange body stands in.
/// </summary>
public class HellfireMissile
{
    /// <summary>The art is drawn about this many scene units long.</summary>
    private const float LengthUnits = 60f;

    private readonly Texture2D? texture;

    public HellfireMissile(GraphicsDevice graphicsDevice)
    {
        if (graphicsDevice == null) throw new ArgumentNullException(nameof(graphicsDevice));
        texture = AssetLoader.LoadTexture("PBM Assets/UAV Simulator/Weapons/Hellfire Missile.png")
            ?? AssetLoader.CreateSolidColorTexture(Color.Orange, 10, 40);
    }

    /// <summary>
    /// Draws the missile centred on <paramref name="position"/>. The art points up, so the
    /// rotation turns it from straight up to its heading.
    /// </summary>
    public void Draw(SpriteBatch spriteBatch, Vector2 position, float rotation)
    {
        if (texture == null) return;
        var scale = LengthUnits / Math.Max(texture.Width, texture.Height);
        spriteBatch.Draw(texture, position, null, Color.White, rotation,
            new Vector2(texture.Width / 2f, texture.Height / 2f), scale, SpriteEffects.None, 0f);
    }
}
