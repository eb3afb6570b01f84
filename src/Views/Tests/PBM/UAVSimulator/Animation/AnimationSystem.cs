using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using QuadeLia.Views.Tests.PBM.UAVSimulator.Effects;
using QuadeLia.Views.Tests.PBM.UAVSimulator.GameScene;

namespace QuadeLia.Views.Tests.PBM.UAVSimulator.Animation;

/// <summary>
/// Plays the strike animations of a round: a missile flying from its launch point to the chosen
/// building (its impact callback runs once, when it arrives) and a building's destruction frames,
/// whose last frame stays until the round is cleared.
/// </summary>
public class AnimationSystem
{
    /// <summary>How long a missile takes from launch to impact.</summary>
    public const double MissileFlightSeconds = 0.9;

    /// <summary>How long each destruction frame shows.</summary>
    public const double DestructionFrameSeconds = 0.08;

    private sealed class MissileFlight
    {
        public Vector2 Start;
        public Vector2 Target;
        public HellfireMissile Missile = null!;
        public Action? OnImpact;
        public double Elapsed;
        public Vector2 Position;
    }

    private sealed class Destruction
    {
        public Vector2 Position;
        public Rectangle Bounds;
        public Texture2D[] Frames = Array.Empty<Texture2D>();
        public float Scale;
        public double Elapsed;
    }

    private readonly ParticleSystem particleSystem;
    private readonly List<MissileFlight> flights = new List<MissileFlight>();
    private readonly List<Destruction> destructions = new List<Destruction>();

    public AnimationSystem(GraphicsDevice graphicsDevice, ParticleSystem particleSystem)
    {
        if (graphicsDevice == null) throw new ArgumentNullException(nameof(graphicsDevice));
        this.particleSystem = particleSystem ?? throw new ArgumentNullException(nameof(particleSystem));
    }

    public void LaunchHellfire(Vector2 start, Vector2 target, HellfireMissile missile, Action onImpact)
    {
        flights.Add(new MissileFlight
        {
            Start = start,
            Target = target,
            Missile = missile,
            OnImpact = onImpact,
            Position = start,
        });
    }

    /// <summary>Plays the frames over the building's bounds, grown by <paramref name="scale"/>
    /// about the impact point. Missing frames are skipped.</summary>
    public void DestroyBuilding(Vector2 position, Rectangle bounds, Texture2D?[] frames, float scale)
    {
        var usable = (frames ?? Array.Empty<Texture2D?>()).Where(f => f != null).Select(f => f!).ToArray();
        if (usable.Length == 0) return;
        destructions.Add(new Destruction { Position = position, Bounds = bounds, Frames = usable, Scale = scale });
    }

    public void Update(GameTime gameTime)
    {
        var dt = gameTime.ElapsedGameTime.TotalSeconds;
        if (dt <= 0) return;

        // Impacts run after the loop, because an impact callback may start new animations.
        var landed = new List<MissileFlight>();
        foreach (var flight in flights)
        {
            flight.Elapsed += dt;
            var t = (float)Math.Min(1.0, flight.Elapsed / MissileFlightSeconds);
            // Accelerating flight: slow off the rail, fast at the end.
            flight.Position = Vector2.Lerp(flight.Start, flight.Target, t * t);
            particleSystem.CreateMissileTrail(flight.Position);
            if (t >= 1f) landed.Add(flight);
        }
        foreach (var flight in landed)
        {
            flights.Remove(flight);
            flight.OnImpact?.Invoke();
        }

        foreach (var destruction in destructions)
            destruction.Elapsed += dt;
    }

    /// <summary>Draws inside the caller's sprite batch pass.</summary>
    public void Draw(SpriteBatch spriteBatch)
    {
        foreach (var destruction in destructions)
        {
            var index = Math.Min(destruction.Frames.Length - 1, (int)(destruction.Elapsed / DestructionFrameSeconds));
            var width = (int)(destruction.Bounds.Width * destruction.Scale);
            var height = (int)(destruction.Bounds.Height * destruction.Scale);
            var area = new Rectangle(destruction.Bounds.Center.X - width / 2, destruction.Bounds.Center.Y - height / 2, width, height);
            spriteBatch.Draw(destruction.Frames[index], area, Color.White);
        }

        foreach (var flight in flights)
        {
            var heading = flight.Target - flight.Start;
            // The art points up; atan2 is measured from +x, so a quarter turn lines the two up.
            var rotation = (float)Math.Atan2(heading.Y, heading.X) + MathHelper.PiOver2;
            flight.Missile.Draw(spriteBatch, flight.Position, rotation);
        }
    }

    /// <summary>Drops every running animation; a pending impact callback is not run.</summary>
    public void Clear()
    {
        flights.Clear();
        destructions.Clear();
    }
}
