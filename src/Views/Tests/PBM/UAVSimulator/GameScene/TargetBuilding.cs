using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace QuadeLia.Views.Tests.PBM.UAVSimulator.GameScene;

/// <summary>
/// Represents a destructible target building sprite in the simulator.
/// </summary>
public class TargetBuilding
{
    /// <summary>
    /// Gets or sets the owning session/grid index for the building (1-indexed).
    /// </summary>
    public int Index { get; set; } = 0;

    /// <summary>
    /// Gets or sets the world-space center position for the building (2:1 iso projected).
    /// </summary>
    public Vector2 Position { get; set; } = Vector2.Zero;

    /// <summary>
    /// Gets or sets the destructible collider bounds for the building in screen space.
    /// </summary>
    public Rectangle Bounds { get; set; } = Rectangle.Empty;

    /// <summary>
    /// Gets or sets the primary texture used to render the building.
    /// </summary>
    public Texture2D? Texture { get; set; }

    /// <summary>
    /// Gets or sets whether the building has been destroyed (and should no longer be drawn).
    /// </summary>
    public bool IsDestroyed { get; set; } = false;

    /// <summary>
    /// Gets or sets the rotation (in radians) for the building sprite.
    /// </summary>
    public float Rotation { get; set; } = 0f;

    /// <summary>
    /// Gets or sets the sprite origin used when rendering rotated textures.
    /// </summary>
    public Vector2 Origin { get; set; } = Vector2.Zero;
}
