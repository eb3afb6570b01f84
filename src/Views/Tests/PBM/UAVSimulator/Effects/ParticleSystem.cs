/*
 * Every Create method adds particles to one shared list, either directly through Add or through
 * Emit, which scatters them in random directions from a point. Update ages and moves each particle
 * and drops it once its life runs out. Draw renders each particle as a tinted copy of one soft-dot
 * texture built once in the constructor. Size and colour are lerped from start to end by age over
 * life. All randomness comes from one Random instance, and Clear empties the list at once.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace QuadeLia.Views.Tests.PBM.UAVSimulator.Effects;

/// <summary>
/// Short-lived particles for the strike feedback: the explosion flash and fire, the low dust
/// of a collapsing building, lingering smoke, and the missile's smoke trail. Positions are in the
/// scene's 1600x1000 units; particles are drawn in their own sprite batch pass, after the scene's.
/// </summary>
public class ParticleSystem
{
    /// <summary>
    /// A mutable class rather than a struct, so Update can change Age, Position and Velocity in
    /// place through the list entry; Age runs from 0 up to Life.
    /// </summary>
    private sealed class Particle
    {
        public Vector2 Position;
        public Vector2 Velocity;
        public float Drag;
        public float Age;
        public float Life;
        public float StartSize;
        public float EndSize;
        public Color StartColor;
        public Color EndColor;
    }

    private readonly SpriteBatch spriteBatch;
    private readonly Texture2D softDot;
    private readonly List<Particle> particles = new List<Particle>();
    private readonly Random random = new Random();

    public ParticleSystem(GraphicsDevice graphicsDevice, SpriteBatch spriteBatch)
    {
        this.spriteBatch = spriteBatch ?? throw new ArgumentNullException(nameof(spriteBatch));
        // The dot is 32 pixels wide; Draw divides each particle's size by the texture width, so
        // sizes stay in scene units whatever the texture size.
        softDot = CreateSoftDot(graphicsDevice ?? throw new ArgumentNullException(nameof(graphicsDevice)), 32);
    }

    /// <summary>A bright flash, fire balls and sparks thrown out from the point of impact.</summary>
    public void CreateExplosion(Vector2 position, float scale)
    {
        // A single motionless flash that grows from 40 to 140 units at scale 1; its end colour has
        // alpha 0, so it fades as it grows.
        Emit(position, 1, 0f, 0f, 0.25f, 40f * scale, 140f * scale, new Color(255, 250, 220), new Color(255, 200, 80, 0));
        // Counts truncate, so a scale of 0.5 gives 12 fire balls and any scale below 1/24 gives
        // none.
        Emit(position, (int)(24 * scale), 60f * scale, 160f * scale, 0.9f, 24f * scale, 70f * scale,
            new Color(255, 170, 40), new Color(120, 30, 10, 0));
        // Sparks start larger than they end, so they shrink while they fly outwards fast.
        Emit(position, (int)(16 * scale), 200f * scale, 380f * scale, 0.5f, 6f * scale, 2f * scale,
            new Color(255, 230, 120), new Color(255, 90, 0, 0));
    }

    /// <summary>Low dust rolling out sideways from the foot of a building about
    /// <paramref name="width"/> units wide.</summary>
    public void CreateBuildingDust(Vector2 position, float width)
    {
        // At least eight puffs; a building 240 units wide gives 30.
        var count = Math.Max(8, (int)(width / 8f));
        for (int i = 0; i < count; i++)
        {
            // A coin flip per puff, so the dust spreads to both sides of the building.
            var direction = random.NextDouble() < 0.5 ? -1f : 1f;
            var speed = (float)(width * (0.3 + random.NextDouble() * 0.5));
            Add(position + new Vector2(RandomRange(-width / 4f, width / 4f), RandomRange(0f, 10f)),
                new Vector2(direction * speed, RandomRange(-20f, 0f)), 2.5f, 1.2f + (float)random.NextDouble() * 0.6f,
                width * 0.15f, width * 0.45f, new Color(150, 130, 105, 200), new Color(120, 110, 95, 0));
        }
    }

    /// <summary>Slow grey smoke rising from the ruin for a few seconds.</summary>
    public void CreateLingeringSmoke(Vector2 position, float scale)
    {
        // Scale 1 gives 14 puffs; negative y velocity carries them up the screen.
        for (int i = 0; i < (int)(14 * scale); i++)
        {
            Add(position + new Vector2(RandomRange(-20f, 20f) * scale, RandomRange(-10f, 10f) * scale),
                new Vector2(RandomRange(-10f, 10f), RandomRange(-45f, -20f)) * scale, 0.3f,
                2.5f + (float)random.NextDouble() * 1.5f, 20f * scale, 80f * scale,
                new Color(70, 70, 70, 170), new Color(110, 110, 110, 0));
        }
    }

    /// <summary>One puff of the missile's smoke trail.</summary>
    public void CreateMissileTrail(Vector2 position)
    {
        // AnimationSystem calls this once per flight on every Update, so trail density follows the
        // frame rate.
        Add(position, new Vector2(RandomRange(-8f, 8f), RandomRange(-8f, 8f)), 1f, 0.6f, 6f, 18f,
            new Color(220, 220, 220, 180), new Color(160, 160, 160, 0));
    }

    public void Update(GameTime gameTime)
    {
        var dt = (float)gameTime.ElapsedGameTime.TotalSeconds;
        // A zero or negative step leaves every particle as it is.
        if (dt <= 0) return;
        // Walking backwards keeps RemoveAt from skipping the entry that would shift into the
        // removed slot.
        for (int i = particles.Count - 1; i >= 0; i--)
        {
            var p = particles[i];
            p.Age += dt;
            // Expired particles are removed before they move, so Draw never sees one whose age has
            // reached its life.
            if (p.Age >= p.Life)
            {
                particles.RemoveAt(i);
                continue;
            }
            p.Position += p.Velocity * dt;
            // Drag is a per-second fraction of speed lost: with drag 2 at 1/60 s the velocity
            // keeps about 0.967 per frame. The clamp at 0 stops a particle on a long frame (drag
            // 2.5 over 0.5 s) instead of reversing it.
            p.Velocity *= Math.Max(0f, 1f - p.Drag * dt);
        }
    }

    /// <summary>Draws every live particle in its own sprite batch pass.</summary>
    public void Draw()
    {
        // Skips an empty Begin/End pass.
        if (particles.Count == 0) return;
        // The colours carry straight alpha, and the end colours have alpha 0, so particles fade to
        // transparent.
        spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied);
        var origin = new Vector2(softDot.Width / 2f, softDot.Height / 2f);
        foreach (var p in particles)
        {
            // t stays below 1 because Update removes aged-out particles, and Add floors Life at
            // 0.01, so this never divides by zero.
            var t = p.Age / p.Life;
            var size = MathHelper.Lerp(p.StartSize, p.EndSize, t);
            // With a centred origin, Position is the particle's centre; a size of 64 on the
            // 32-pixel dot gives a scale of 2.
            spriteBatch.Draw(softDot, p.Position, null, Color.Lerp(p.StartColor, p.EndColor, t), 0f, origin,
                size / softDot.Width, SpriteEffects.None, 0f);
        }
        spriteBatch.End();
    }

    /// <summary>
    /// Drops every live particle, including any trails and smoke still fading.
    /// </summary>
    public void Clear() => particles.Clear();

    /// <summary>
    /// Directions are uniform over the full circle and speeds uniform between the bounds. Drag is
    /// fixed at 2, and each life varies from 70% to 130% of the given value.
    /// </summary>
    private void Emit(Vector2 position, int count, float minSpeed, float maxSpeed, float life,
        float startSize, float endSize, Color startColor, Color endColor)
    {
        for (int i = 0; i < count; i++)
        {
            var angle = (float)(random.NextDouble() * MathHelper.TwoPi);
            var speed = RandomRange(minSpeed, maxSpeed);
            Add(position, new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * speed, 2f,
                life * (0.7f + (float)random.NextDouble() * 0.6f), startSize, endSize, startColor, endColor);
        }
    }

    /// <summary>
    /// Age starts at 0; the life floor keeps the fraction in Draw finite.
    /// </summary>
    private void Add(Vector2 position, Vector2 velocity, float drag, float life, float startSize, float endSize,
        Color startColor, Color endColor)
    {
        particles.Add(new Particle
        {
            Position = position,
            Velocity = velocity,
            Drag = drag,
            Life = Math.Max(0.01f, life),
            StartSize = startSize,
            EndSize = endSize,
            StartColor = startColor,
            EndColor = endColor,
        });
    }

    /// <summary>
    /// Uniform between min and max; the same formula also works when both bounds are negative.
    /// </summary>
    private float RandomRange(float min, float max) => min + (float)random.NextDouble() * (max - min);

    /// <summary>A white disc whose alpha falls off towards the edge.</summary>
    private static Texture2D CreateSoftDot(GraphicsDevice graphicsDevice, int size)
    {
        // Alpha is the square of one minus the distance of the pixel centre from the middle,
        // divided by the radius. The middle is nearly opaque, halfway out gives about 63, and the
        // corners are fully transparent.
        var texture = new Texture2D(graphicsDevice, size, size);
        var pixels = new Color[size * size];
        var radius = size / 2f;
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                var distance = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(radius, radius)) / radius;
                var alpha = MathHelper.Clamp(1f - distance, 0f, 1f);
                pixels[y * size + x] = new Color(255, 255, 255, (int)(alpha * alpha * 255));
            }
        }
        // The texture is uploaded once and kept for the life of the system.
        texture.SetData(pixels);
        return texture;
    }
}
