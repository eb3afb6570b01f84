using System;
using Windows.Foundation;

namespace QuadeLia.Views.Tests.PBM.RCSimulator.Models
{
    /// <summary>
    /// Settings for Main Target movement generation
    /// </summary>
    public class MainTargetMovementSettings
    {
        /// <summary>
        /// Probability for the target to reverse on change (0.0 - 1.0)
        /// When set, overrides DirectionChangeProbability for reverse logic
        /// </summary>
        public double ReverseOnChangeProbability { get; set; } = 0.0;

        /// <summary>
        /// Probability to use preferred angles (0.0 - 1.0) - target movement "quality"
        /// Higher values = easier movement through fewer direction changes
        /// </summary>
        public double PreferredAngleProbability { get; set; } = 0.8;

        /// <summary>
        /// Base interval for direction changes in seconds
        /// </summary>
        public double DirectionChangeBaseInterval { get; set; } = 4.5;

        /// <summary>
        /// Variance in direction change intervals in seconds
        /// </summary>
        public double DirectionChangeIntervalVariance { get; set; } = 2.0;

        /// <summary>
        /// Multiplier for target speed relative to base target velocity
        /// 1.0 = normal speed, 1.5 = 50% faster, 0.5 = 50% slower
        /// </summary>
        public double DifficultyRateScale { get; set; } = 1.0;

        // Advanced settings that can be enabled/disabled
        public bool EnableDynamicDirectionChanges { get; set; } = true;
        public double QualityDirectionChangeThreshold { get; set; } = 0.7;
        public double MinDirectionChangeInterval { get; set; } = 1.5;
        public double AccelerationFactor { get; set; } = 0.15;
        public bool EnableSmartBorderAvoidance { get; set; } = true;
        public double BorderAvoidanceDistance { get; set; } = 60.0;
        public bool EnableQualityBasedSpeed { get; set; } = true;
        public double BoundaryRepulsionStrengthScale { get; set; } = 1.0;
        public double RepulsionIntegrationScale { get; set; } = 1.0;
             
    }

    /// <summary>
    /// Movement bounds for the target
    /// </summary>
    public struct MovementBounds
    {
        public double Left;
        public double Right;
        public double Top;
        public double Bottom;

        public MovementBounds(double left, double right, double top, double bottom)
        {
            Left = left;
            Right = right;
            Top = top;
            Bottom = bottom;
        }
    }

    /// <summary>
    /// Linear movement generator for Main Target
    /// </summary>
    public class LinearMovementGenerator
    {
        /// <summary>
        /// Unit-length direction, changed on a randomized timer either by flipping or by picking a
        /// new angle.
        /// </summary>
        private Point currentDirection;
        private double directionChangeTimer;
        private double currentDirectionChangeInterval;
        private readonly double baseInterval;
        private readonly double intervalVariance;
        private readonly double preferredAngleProbability;
        private readonly double reverseOnChangeProbability;
        private readonly Random random = new Random();

        // Preferred angles for "quality" movement (0°, 45°, 90°, 135°, 180°, etc.)
        private static readonly double[] PreferredAngles = { 0, 45, 90, 135, 180, 225, 270, 315 };

        public LinearMovementGenerator(MainTargetMovementSettings settings = null)
        {
            baseInterval = settings?.DirectionChangeBaseInterval ?? 4.5;
            intervalVariance = settings?.DirectionChangeIntervalVariance ?? 2.0;
            preferredAngleProbability = settings?.PreferredAngleProbability ?? 0.8;
            // Missing settings fall back to the same defaults as MainTargetMovementSettings.
            reverseOnChangeProbability = settings?.ReverseOnChangeProbability ?? 0.0;
            
            GenerateNewLinearDirection();
            ResetDirectionChangeTimer();
        }

        /// <summary>
        /// Update direction timer and potentially change direction
        /// Returns true if direction was changed
        /// </summary>
        public bool UpdateDirection(double deltaTime)
        {
            directionChangeTimer += deltaTime;
            
            // Leftover time past the interval is discarded because the timer resets to zero.
            if (directionChangeTimer >= currentDirectionChangeInterval)
            {
                // Determine if we should reverse or pick a new angular direction.
                // Only reverse when there is a usable (non-zero) current direction.
                var hasDir = Math.Abs(currentDirection.X) + Math.Abs(currentDirection.Y) > 1e-6;
                if (reverseOnChangeProbability > 0.0
                    && random.NextDouble() < reverseOnChangeProbability
                    && hasDir)
                {
                    // Reverse existing direction without regenerating angle
                    currentDirection = new Point(-currentDirection.X, -currentDirection.Y);
                    ResetDirectionChangeTimer();
                    return true;
                }
                else
                {
                    // Standard random direction selection (preferred angles / random angle)
                    GenerateNewLinearDirection();
                    ResetDirectionChangeTimer();
                    return true;
                }
            }
            
            return false;
        }

        /// <summary>
        /// Get current linear direction
        /// </summary>
        public Point GetCurrentDirection()
        {
            return currentDirection;
        }

        /// <summary>
        /// Force immediate direction change
        /// </summary>
        public void ForceDirectionChange()
        {
            GenerateNewLinearDirection();
            ResetDirectionChangeTimer();
        }

        /// <summary>
        /// Set a specific linear direction (will also quantize to nearest 45°)
        /// </summary>
        public void SetDirection(Point dir)
        {
            // Normalize and quantize to nearest preferred 45° angle
            var angle = Math.Atan2(dir.Y, dir.X);
            // Example: a 30° input rounds to 45°, so the direction becomes about (0.707, 0.707); a
            // zero input yields Atan2 of 0, giving (1, 0).
            var step = Math.PI / 4.0; // 45 degrees
            angle = Math.Round(angle / step) * step;
            currentDirection = new Point(Math.Cos(angle), Math.Sin(angle));
            ResetDirectionChangeTimer();
        }

        private void GenerateNewLinearDirection()
        {
            double angle;
            
            if (random.NextDouble() < preferredAngleProbability)
            {
                // Use preferred angle for smoother movement
                angle = PreferredAngles[random.Next(PreferredAngles.Length)] * Math.PI / 180.0;
            }
            else
            {
                // Use completely random angle
                angle = random.NextDouble() * Math.PI * 2.0;
            }
            
            currentDirection = new Point(Math.Cos(angle), Math.Sin(angle));
        }

        private void ResetDirectionChangeTimer()
        {
            directionChangeTimer = 0.0;
            // Add variance to make direction changes feel more natural
            currentDirectionChangeInterval = baseInterval + (random.NextDouble() - 0.5) * intervalVariance;
        }
    }
}
