using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace QuadeLia.Views.Tests.PBM.UAVSimulator.GameScene;

/// <summary>
/// Represents a tree sprite instance used for stage background decoration.
/// </summary>
public class TreeSprite
{
    /// <summary>
    /// Gets or sets the world-space center position for the tree sprite.
    /// </summary>
    public Vector2 Position { get; set; }

    /// <summary>
    /// Gets or sets the texture used to render the tree.
    /// </summary>
    public Texture2D? Texture { get; set; }

    /// <summary>
    /// Gets or sets the uniform scale applied when rendering the tree.
    /// </summary>
    public float Scale { get; set; }

    /// <summary>
    /// Gets or sets the cached depth value used for painter's-algorithm style sorting.
    /// </summary>
    public float Depth { get; set; }
}
