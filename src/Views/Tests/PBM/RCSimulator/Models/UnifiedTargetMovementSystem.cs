/*
 * Simulates one target moving inside a rectangular area, advancing one frame per Update call. Each
 * frame it adjusts a difficulty multiplier from the lock state or tracking quality. The
 * LinearMovementGenerator, or a timed scheduler scaled by quality, picks a heading, and the
 * velocity is blended toward it. Wall repulsion and edge nudges are then added, the position is
 * integrated, and the target bounces off walls, has its speed limited and is pushed off a wall it
 * keeps touching. VerticalOnly mode locks X and steers Y toward a desired direction. An optional
 * ReversalCoordinationManager can force reversals and is asked about reversals the target makes.
 */
using System;

namespace QuadeLia.Views.Tests.PBM.RCSimulator.Models
{
    public class UnifiedTargetMovementSystem
    {
        /// <summary>
        /// Position and velocity use the same units as the bounds, with Y growing from Top toward
        /// Bottom. Velocity is measured per 1/60 s, because UpdatePosition multiplies it by
        /// deltaTime * 60.
        /// </summary>
        private Windows.Foundation.Point currentPosition;
        private Windows.Foundation.Point currentVelocity;
        private MovementBounds bounds;
        
        private readonly Random random = new Random();
        private readonly LinearMovementGenerator linearMovement;
        
        private const double BOUNCE_DAMPING = 0.75;
        private const double MIN_VELOCITY = 2.0;
        private const double MAX_VELOCITY = 12.0;
        private const double BOUNDARY_REPULSION_STRENGTH = 25.0;
        private const double REPULSION_ZONE = 80.0;
        private const double BASE_SPEED = 3.5;
        
        /// <summary>
        /// Counts consecutive Update calls that ended clamped on a wall. Any call that ends without
        /// a wall hit resets it to zero, and ApplyBoundaryEscapeIfNeeded compares it with a
        /// per-mode threshold.
        /// </summary>
        private int framesTouchingBoundary = 0;
        private const int MAX_BOUNDARY_FRAMES = 10;
        
        private readonly MovementAxisMode axisMode;
        private readonly MainTargetMovementSettings? mainSettings;
        /// <summary>
        /// Seconds of lock at or above the flip quality, built up in VerticalOnly mode. When the
        /// condition fails it drains at half the rate, so a short dip in quality does not erase all
        /// of it.
        /// </summary>
        private double azQualityHoldTime = 0.0;
        private double azTimeSinceLastFlip = 0.0;
        private double difficultyMultiplier = 1.0;
        private const double AZ_QUALITY_FLIP_THRESHOLD = 0.8;
        private const double AZ_NEAR_BOUNDARY_PX = 40.0;          
        private const double AZ_ACCEL_BASE = 0.3;                
        private const double AZ_ACCEL_QUALITY_GAIN = 0.2;        
        /// <summary>
        /// Grows by a fixed 1/60 s for each wall hit in VerticalOnly mode, whatever the frame time.
        /// It is cleared on a frame with no hit, or when the long-stuck escape fires.
        /// </summary>
        private double azBoundaryStuckTime = 0.0;                 
        private const double AZ_STUCK_TIME_THRESHOLD = 0.15;      
        /// <summary>
        /// Vertical direction the VerticalOnly mode steers toward: +1 is toward Bottom and -1 is
        /// toward Top. Wall hits, escapes, coordinated reversals and quality flips all set it.
        /// </summary>
        private int azDesiredDirY = 1;
        /// <summary>
        /// The quality flip may only happen while Y lies in the central 65% of the height. For a
        /// height of 400, the band runs from Top+70 to Top+330.
        /// </summary>
        private const double AZ_FLIP_MIDDLE_BAND_RATIO = 0.65;   
        
        private AzimuthReversalMode azReversalMode = AzimuthReversalMode.Auto;
        /// <summary>
        /// Returns the lock time needed before a flip (holdS) and the minimum gap between flips
        /// (cooldownS), in seconds. The base pair depends on the mode: Slow is 0.8/1.0, Rapid is
        /// 0.28/0.45 and Auto is 0.5/0.75. A quality of 0 or more shortens both by up to 45%.
        /// Example: Auto at quality 1.0 gives 0.275/0.4125. Rapid at quality 1.0 gives
        /// 0.154/0.2475, which the clamps raise to 0.18/0.3.
        /// </summary>
        private (double holdS, double cooldownS) GetAzimuthReversalTunables(double quality)
        {
            double holdS, cooldownS;
            switch (azReversalMode)
            {
                case AzimuthReversalMode.Slow:
                    holdS = AZ_QUALITY_FLIP_THRESHOLD; cooldownS = 1.0; break;
                case AzimuthReversalMode.Rapid:
                    holdS = 0.28; cooldownS = 0.45; break;
                case AzimuthReversalMode.Auto:
                default:
                    holdS = 0.5; cooldownS = BOUNCE_DAMPING; break;
            }
            
            // A negative quality means no quality was given, so the base values are kept unscaled.
            if (quality >= 0.0)
            {
                double qScale = 1.0 - 0.45 * Math.Max(0.0, Math.Min(1.0, quality)); holdS *= qScale; cooldownS *= qScale;
            }
            // Hold is kept within [0.18, 1.2] s and cooldown within [0.3, 1.5] s.
            holdS   = Math.Max(0.18, Math.Min(1.2, holdS));
            cooldownS = Math.Max(AZ_ACCEL_BASE, Math.Min(1.5, cooldownS));
            return (holdS, cooldownS);
        }

        public void SetAzimuthReversalMode(AzimuthReversalMode mode)
        {
            azReversalMode = mode;
        }

        
        /// <summary>
        /// Fields used only by MainTargetMovement when dynamic direction changes or quality-based
        /// speed are enabled.
        /// </summary>
        private double timeSinceLastDirectionChange = 0.0;
        private double currentTrackingQuality = 0.0;
        private bool isAccelerating = false;
        private double accelerationTimer = 0.0;
        private Windows.Foundation.Point targetDirection;
        /// <summary>
        /// Scales speed during the dip-and-recover phase that StartAccelerationPhase begins. It is
        /// 1.0 outside that phase.
        /// </summary>
        private double dynamicSpeedMultiplier = 1.0;

        private ReversalCoordinationManager? reversalCoordinator = null;

        /// <summary>
        /// Starts in Full2D mode, with a movement generator built from null settings and a random
        /// initial velocity.
        /// </summary>
        public UnifiedTargetMovementSystem(MovementBounds initialBounds, Windows.Foundation.Point startPosition)
        {
            this.bounds = initialBounds;
            this.currentPosition = startPosition;
            this.linearMovement = new LinearMovementGenerator(null);
            
            this.axisMode = MovementAxisMode.Full2D;
            GenerateInitialVelocity();
        }
        
        /// <summary>
        /// The chained constructor draws the initial velocity while axisMode is still Full2D, so
        /// the velocity can be diagonal. In VerticalOnly mode the first Update sets its X to zero.
        /// </summary>
        public UnifiedTargetMovementSystem(MovementBounds initialBounds, Windows.Foundation.Point startPosition, MovementAxisMode mode)
            : this(initialBounds, startPosition)
        {
            this.axisMode = mode;
        }
        
        public UnifiedTargetMovementSystem(MovementBounds initialBounds, Windows.Foundation.Point startPosition, MovementAxisMode mode, MainTargetMovementSettings? settings)
        {
            this.bounds = initialBounds;
            this.currentPosition = startPosition;
            this.axisMode = mode;
            // Settings are kept only in MainTargetMovement mode, so every settings-driven branch
            // below is off in the other modes.
            this.mainSettings = (mode == MovementAxisMode.MainTargetMovement) ? settings : null;
            this.linearMovement = new LinearMovementGenerator(mainSettings);
            
            GenerateInitialVelocity();
        }

        public void SetReversalCoordinator(ReversalCoordinationManager coordinator)
        {
            this.reversalCoordinator = coordinator;
        }

        /// <summary>
        /// Advances the simulation by deltaTime seconds. trackingQuality is expected in [0, 1]; the
        /// default -1 means none was given, and the code then falls back to isTargetLocked. The
        /// steps run in a fixed order: reversal check, difficulty, heading, target velocity, axis
        /// lock, repulsion, avoidance, nudge, integration, collisions, speed limits, escape.
        /// Collisions and speed limits run after integration, so the returned position always lies
        /// inside the bounds.
        /// </summary>
        public void Update(double deltaTime, bool isTargetLocked, double trackingQuality = -1.0)
        {
            // A missing quality leaves the last given value in place for the dynamic scheduler and
            // the speed bonus.
            if (trackingQuality >= 0.0)
            {
                currentTrackingQuality = trackingQuality;
            }
            
            // Runs before the heading is chosen, so a forced reversal already shapes this frame's
            // velocity.
            bool coordinatedReversalTriggered = CheckForCoordinatedReversal();
            
            UpdateDifficultyScaling(isTargetLocked, trackingQuality);

            // The scheduler is only used in MainTargetMovement mode with dynamic changes enabled.
            // Otherwise the generator turns by itself, and any reversal it reports is passed to
            // the coordinator.
            if (axisMode == MovementAxisMode.MainTargetMovement && mainSettings?.EnableDynamicDirectionChanges == true)
            {
                UpdateDynamicDirectionChanges(deltaTime, coordinatedReversalTriggered);
            }
            else
            {
                bool reversalOccurred = linearMovement.UpdateDirection(deltaTime);
                HandleReversalCoordination(reversalOccurred || coordinatedReversalTriggered);
            }
            
            // The accelerated blend requires mainSettings to be non-null.
            // GenerateTargetVelocityWithAcceleration relies on this when it dereferences the
            // settings.
            if (axisMode == MovementAxisMode.MainTargetMovement && mainSettings != null && 
                (mainSettings.EnableDynamicDirectionChanges || mainSettings.EnableQualityBasedSpeed))
            {
                GenerateTargetVelocityWithAcceleration(deltaTime);
            }
            else
            {
                GenerateTargetVelocity();
            }
            
            // VerticalOnly clamps X and zeroes X velocity before the azimuth logic runs. The flip
            // cooldown timer advances here, once per frame.
            if (axisMode == MovementAxisMode.VerticalOnly)
            {
                currentVelocity = new Windows.Foundation.Point(0.0, currentVelocity.Y);
                currentPosition.X = Math.Max(bounds.Left, Math.Min(bounds.Right, currentPosition.X));

                azTimeSinceLastFlip += deltaTime;
                HandleQualityDrivenAzimuth(deltaTime, isTargetLocked, trackingQuality);
            }
            ApplySmoothBoundaryRepulsion();
            
            if (axisMode == MovementAxisMode.MainTargetMovement && mainSettings?.EnableSmartBorderAvoidance == true)
            {
                ApplySmartBorderAvoidance();
            }

            // Last-chance edge correction for MainTargetMovement. If the target is within 28 units
            // of an edge and the heading still points toward it, that heading component is
            // mirrored. The velocity then moves halfway toward the new heading at base speed.
            // Example: X is 20 from Left with dir.X = -0.7, so dir.X becomes 0.7.
            if (axisMode == MovementAxisMode.MainTargetMovement)
            {
                bool nudge = false;
                var dir = linearMovement.GetCurrentDirection();
                if (currentPosition.X - bounds.Left <= 28.0 && dir.X < 0) { dir = new Windows.Foundation.Point(Math.Abs(dir.X), dir.Y); nudge = true; }
                if (bounds.Right - currentPosition.X <= 28.0 && dir.X > 0) { dir = new Windows.Foundation.Point(-Math.Abs(dir.X), dir.Y); nudge = true; }
                if (currentPosition.Y - bounds.Top <= 28.0 && dir.Y < 0) { dir = new Windows.Foundation.Point(dir.X, Math.Abs(dir.Y)); nudge = true; }
                if (bounds.Bottom - currentPosition.Y <= 28.0 && dir.Y > 0) { dir = new Windows.Foundation.Point(dir.X, -Math.Abs(dir.Y)); nudge = true; }
                if (nudge)
                {
                    linearMovement.SetDirection(dir);
                    double desiredSpeed = BASE_SPEED * difficultyMultiplier;
                    var target = new Windows.Foundation.Point(dir.X * desiredSpeed, dir.Y * desiredSpeed);
                    currentVelocity = new Windows.Foundation.Point(
                        currentVelocity.X + (target.X - currentVelocity.X) * 0.5,
                        currentVelocity.Y + (target.Y - currentVelocity.Y) * 0.5);
                }
            }

            // Integration comes after all velocity changes. The collision and limit steps that
            // follow correct whatever this step produces.
            UpdatePosition(deltaTime);

            HandleBoundaryCollisions();
            EnforceVelocityConstraints();
            ApplyBoundaryEscapeIfNeeded();
        }

        /// <summary>
        /// Steers vertical velocity in VerticalOnly mode. High-quality lock builds up hold time,
        /// and once hold time and cooldown allow it, the desired direction flips while Y is in the
        /// middle band. Y velocity then blends toward ±3.5 × difficulty. The blend gain is 0.3 plus
        /// up to 0.2 for quality above 0.8. It is halved when the target is heading into a wall
        /// within 40 units, and multiplied by 0.6 for 0.25 s after a flip.
        /// </summary>
        private void HandleQualityDrivenAzimuth(double deltaTime, bool isLocked, double quality)
        {
            if (isLocked && quality >= AZ_QUALITY_FLIP_THRESHOLD)
            {
                azQualityHoldTime += deltaTime;
            }
            else
            {
                azQualityHoldTime = Math.Max(0.0, azQualityHoldTime - deltaTime * 0.5);
            }

            // A negative quality yields the unscaled tunables for the current reversal mode.
            var (AZ_QUALITY_HOLD_SECONDS, AZ_DIRCHANGE_COOLDOWN_S) = GetAzimuthReversalTunables(quality);

            double midBandHeight = (bounds.Bottom - bounds.Top) * AZ_FLIP_MIDDLE_BAND_RATIO;
            double bandTop = bounds.Top + (bounds.Bottom - bounds.Top - midBandHeight) / 2.0;
            double bandBottom = bandTop + midBandHeight;

            // Flips happen only inside the middle band, so a reversal is never ordered right next
            // to a wall. There, the bounce logic already sets the direction.
            if (currentPosition.Y > bandTop && currentPosition.Y < bandBottom &&
                azQualityHoldTime >= AZ_QUALITY_HOLD_SECONDS && azTimeSinceLastFlip >= AZ_DIRCHANGE_COOLDOWN_S)
            {
                azDesiredDirY = -azDesiredDirY;
                azQualityHoldTime = 0.0;
                azTimeSinceLastFlip = 0.0;
            }

            double desiredSpeed = BASE_SPEED * difficultyMultiplier;

            double accelGain = AZ_ACCEL_BASE;
            if (quality >= 0.0)
            {
                double overShoot = Math.Max(0.0, quality - AZ_QUALITY_FLIP_THRESHOLD);
                // Example: quality 0.9 gives an overshoot of 0.1 and a normalized value of 0.5, so
                // accelGain is 0.3 + 0.1 = 0.4.
                double normalized = overShoot / Math.Max(1e-6, (1.0 - AZ_QUALITY_FLIP_THRESHOLD));
                accelGain += AZ_ACCEL_QUALITY_GAIN * Math.Max(0.0, normalized);
            }

            double distToTop = currentPosition.Y - bounds.Top;
            double distToBottom = bounds.Bottom - currentPosition.Y;
            bool movingToTop = currentVelocity.Y < 0.0;
            bool movingToBottom = currentVelocity.Y > 0.0;
            if ((movingToTop && distToTop < AZ_NEAR_BOUNDARY_PX) ||
                (movingToBottom && distToBottom < AZ_NEAR_BOUNDARY_PX))
            {
                accelGain *= 0.5;
            }
            if (azTimeSinceLastFlip < 0.25) accelGain *= 0.6;

            double targetVY = azDesiredDirY * desiredSpeed;
            // The gain is given per 1/60 s frame, so it is scaled by deltaTime * 60 and capped at
            // 1. With gain 0.4 at 60 fps, 40% of the gap to the target closes each frame.
            double lerp = Math.Clamp(accelGain * deltaTime * 60.0, 0.0, 1.0);
            currentVelocity = new Windows.Foundation.Point(
                0.0,
                currentVelocity.Y + (targetVY - currentVelocity.Y) * lerp
            );
        }
        
        /// <summary>
        /// Moves difficultyMultiplier once per call and keeps it within [0.8, 2.0]. With a quality
        /// q, the step is (0.02q − 0.01(1−q)) × rate, which is zero at q = 1/3. Example: q = 0.8
        /// gives +0.014. Without a quality, the step is +0.01 while locked and −0.005 otherwise.
        /// MainTargetMovement scales the step by DifficultyRateScale, with a floor of 0.1.
        /// </summary>
        private void UpdateDifficultyScaling(bool isTargetLocked, double trackingQuality)
        {
            double rate = (axisMode == MovementAxisMode.MainTargetMovement && mainSettings != null) ? Math.Max(0.1, mainSettings.DifficultyRateScale) : 1.0;
            if (trackingQuality >= 0.0)
            {
                difficultyMultiplier += (trackingQuality * 0.02 - (1.0 - trackingQuality) * 0.01) * rate;
            }
            else
            {
                if (isTargetLocked)
                {
                    difficultyMultiplier = Math.Min(difficultyMultiplier + 0.01 * rate, 2.0);
                }
                else
                {
                    difficultyMultiplier = Math.Max(difficultyMultiplier - 0.005 * rate, 0.8);
                }
            }
            
            difficultyMultiplier = Math.Max(0.8, Math.Min(2.0, difficultyMultiplier));
        }
        
        /// <summary>
        /// Blends velocity 25% per call toward the generator's heading at 3.5 × difficulty.
        /// </summary>
        private void GenerateTargetVelocity()
        {
            var direction = linearMovement.GetCurrentDirection();
            
            // VerticalOnly takes azDesiredDirY with 75% probability each call. Otherwise it takes
            // the sign of the generator's Y heading, or a random sign when that heading is near
            // zero. This adds occasional jitter around the desired direction.
            if (axisMode == MovementAxisMode.VerticalOnly)
            {
                double yMag = direction.Y;
                if (Math.Abs(yMag) < 0.0001)
                {
                    yMag = (random.Next(2) == 0) ? 1.0 : -1.0;
                }
                int flipAxis = Math.Sign(yMag);
                if (flipAxis == 0) flipAxis = 1;
                int finalDir = (random.NextDouble() < BOUNCE_DAMPING) ? azDesiredDirY : flipAxis;
                direction = new Windows.Foundation.Point(0.0, finalDir);
            }
            
            double speed = BASE_SPEED * difficultyMultiplier;
            var target = new Windows.Foundation.Point(
                direction.X * speed,
                direction.Y * speed
            );
            
            currentVelocity = new Windows.Foundation.Point(
                currentVelocity.X + (target.X - currentVelocity.X) * 0.25,
                currentVelocity.Y + (target.Y - currentVelocity.Y) * 0.25
            );
            
            if (axisMode == MovementAxisMode.VerticalOnly)
            {
                currentVelocity = new Windows.Foundation.Point(0.0, currentVelocity.Y);
            }
        }

        /// <summary>
        /// Pushes velocity away from walls within 80 units. The push grows with the square of
        /// proximity. Example: 40 units from a wall gives proximity 0.5 and a force of 25 × 0.25 =
        /// 6.25, which adds 0.5 to velocity after the 0.08 factor. Positions on or outside a wall
        /// get no push, because the distance must be positive.
        /// </summary>
        private void ApplySmoothBoundaryRepulsion()
        {
            if (axisMode == MovementAxisMode.VerticalOnly)
            {
                double repulsionY = 0.0;
                double distTop = currentPosition.Y - bounds.Top;
                if (distTop < REPULSION_ZONE && distTop > 0)
                {
                    double proximity = (REPULSION_ZONE - distTop) / REPULSION_ZONE;
                    // In VerticalOnly mode the push is 20% stronger while the target moves toward
                    // that wall.
                    double movingToward = (currentVelocity.Y < 0) ? 1.2 : 1.0;
                    repulsionY += BOUNDARY_REPULSION_STRENGTH * proximity * proximity * movingToward;
                }
                double distBottom = bounds.Bottom - currentPosition.Y;
                if (distBottom < REPULSION_ZONE && distBottom > 0)
                {
                    double proximity = (REPULSION_ZONE - distBottom) / REPULSION_ZONE;
                    double movingToward = (currentVelocity.Y > 0) ? 1.2 : 1.0;
                    repulsionY -= BOUNDARY_REPULSION_STRENGTH * proximity * proximity * movingToward;
                }
                currentVelocity = new Windows.Foundation.Point(
                    0.0,
                    currentVelocity.Y + repulsionY * 0.08);
                return;
            }
            
            var repulsion = new Windows.Foundation.Point(0f, 0f);
            // MainTargetMovement can scale the force and the integration factor, each clamped to
            // [0.3, 1.5]. Other modes use 1.0 for both.
            double repScale = (axisMode == MovementAxisMode.MainTargetMovement && mainSettings != null) ? Math.Clamp(mainSettings.BoundaryRepulsionStrengthScale, 0.3, 1.5) : 1.0;
            
            double distFromLeft = currentPosition.X - bounds.Left;
            if (distFromLeft < REPULSION_ZONE && distFromLeft > 0)
            {
                double proximity = (REPULSION_ZONE - distFromLeft) / REPULSION_ZONE;
                repulsion.X += BOUNDARY_REPULSION_STRENGTH * repScale * proximity * proximity;
            }
            
            double distFromRight = bounds.Right - currentPosition.X;
            if (distFromRight < REPULSION_ZONE && distFromRight > 0)
            {
                double proximity = (REPULSION_ZONE - distFromRight) / REPULSION_ZONE;
                repulsion.X -= BOUNDARY_REPULSION_STRENGTH * repScale * proximity * proximity;
            }
            
            double distFromTop = currentPosition.Y - bounds.Top;
            if (distFromTop < REPULSION_ZONE && distFromTop > 0)
            {
                double proximity = (REPULSION_ZONE - distFromTop) / REPULSION_ZONE;
                repulsion.Y += BOUNDARY_REPULSION_STRENGTH * repScale * proximity * proximity;
            }
            
            double distFromBottom = bounds.Bottom - currentPosition.Y;
            if (distFromBottom < REPULSION_ZONE && distFromBottom > 0)
            {
                double proximity = (REPULSION_ZONE - distFromBottom) / REPULSION_ZONE;
                repulsion.Y -= BOUNDARY_REPULSION_STRENGTH * repScale * proximity * proximity;
            }
            
            double integrationScale = (axisMode == MovementAxisMode.MainTargetMovement && mainSettings != null) ? Math.Clamp(mainSettings.RepulsionIntegrationScale, 0.3, 1.5) : 1.0;
            currentVelocity = new Windows.Foundation.Point(
                currentVelocity.X + repulsion.X * 0.08 * integrationScale,
                currentVelocity.Y + repulsion.Y * 0.08 * integrationScale
            );
        }
        
        private void UpdatePosition(double deltaTime)
        {
            currentPosition = new Windows.Foundation.Point(
                currentPosition.X + currentVelocity.X * deltaTime * 60,
                currentPosition.Y + currentVelocity.Y * deltaTime * 60
            );
        }
        
        /// <summary>
        /// Clamps the position onto any wall it reached or crossed and sends velocity inward. It
        /// also forces a new heading and counts consecutive hit frames for the escape logic.
        /// </summary>
        private void HandleBoundaryCollisions()
        {
            bool hitBoundary = false;
            
            if (axisMode == MovementAxisMode.VerticalOnly)
            {
                if (currentPosition.Y <= bounds.Top)
                {
                    currentPosition.Y = bounds.Top;
                    // Rebound speed is at least 2.8 (MIN_VELOCITY + 0.8), so a slow touch still
                    // leaves the wall. Example: |vy| = 1 rebounds at 2.8, and |vy| = 5 at 5.8.
                    double vy = Math.Max(Math.Abs(currentVelocity.Y), MIN_VELOCITY) + 0.8;
                    currentVelocity = new Windows.Foundation.Point(0.0, vy);
                    azDesiredDirY = 1;
                    hitBoundary = true;
                }
                else if (currentPosition.Y >= bounds.Bottom)
                {
                    currentPosition.Y = bounds.Bottom;
                    double vy = Math.Max(Math.Abs(currentVelocity.Y), MIN_VELOCITY) + 0.8;
                    currentVelocity = new Windows.Foundation.Point(0.0, -vy);
                    azDesiredDirY = -1;
                    hitBoundary = true;
                }
                if (hitBoundary)
                {
                    framesTouchingBoundary++;
                    azBoundaryStuckTime += 1.0 / 60.0;
                    linearMovement.ForceDirectionChange();
                }
                else
                {
                    framesTouchingBoundary = 0;
                    azBoundaryStuckTime = 0.0;
                }
                return;
            }
            
            // Inward normal per axis: +1 away from Left or Top, −1 away from Right or Bottom. A
            // corner gives (±1, ±1), which is normalized to 0.707 per axis.
            int collisionX = 0;
            int collisionY = 0;
            
            if (currentPosition.X <= bounds.Left)
            {
                currentPosition.X = bounds.Left;
                collisionX = 1;
                hitBoundary = true;
            }
            else if (currentPosition.X >= bounds.Right)
            {
                currentPosition.X = bounds.Right;
                collisionX = -1;
                hitBoundary = true;
            }
            
            if (currentPosition.Y <= bounds.Top)
            {
                currentPosition.Y = bounds.Top;
                collisionY = 1;
                hitBoundary = true;
            }
            else if (currentPosition.Y >= bounds.Bottom)
            {
                currentPosition.Y = bounds.Bottom;
                collisionY = -1;
                hitBoundary = true;
            }
            
            if (hitBoundary)
            {
                var bounceDirection = new Windows.Foundation.Point(collisionX, collisionY);
                double bounceDirMag = Math.Sqrt(bounceDirection.X * bounceDirection.X + bounceDirection.Y * bounceDirection.Y);
                
                if (bounceDirMag < 0.000001)
                {
                    double centerX = (bounds.Left + bounds.Right) / 2.0;
                    double centerY = (bounds.Top + bounds.Bottom) / 2.0;
                    bounceDirection = new Windows.Foundation.Point(
                        centerX - currentPosition.X,
                        centerY - currentPosition.Y
                    );
                    bounceDirMag = Math.Sqrt(bounceDirection.X * bounceDirection.X + bounceDirection.Y * bounceDirection.Y);
                }
                
                if (bounceDirMag > 0.000001)
                {
                    bounceDirection = new Windows.Foundation.Point(
                        bounceDirection.X / bounceDirMag,
                        bounceDirection.Y / bounceDirMag
                    );
                }
                
                // Bounce speed is 3.5 × difficulty but not below 3.2. That floor applies when
                // difficulty is below about 0.914.
                double escapeSpeed = Math.Max(3.2, BASE_SPEED * difficultyMultiplier);
                currentVelocity = new Windows.Foundation.Point(
                    bounceDirection.X * escapeSpeed,
                    bounceDirection.Y * escapeSpeed
                );
                
                framesTouchingBoundary++;
                linearMovement.ForceDirectionChange();
            }
            else
            {
                framesTouchingBoundary = 0;
            }
        }
        
        /// <summary>
        /// Keeps speed within [2, 12]. The speed is measured once, and both checks use that value.
        /// A speed above 0.1 but below 2 is scaled up to exactly 2; example: speed 1 gets factor 2.
        /// Nearly zero speeds have no usable direction and are replaced by a new random velocity.
        /// Example: speed 15 is scaled by 0.8 to 12.
        /// </summary>
        private void EnforceVelocityConstraints()
        {
            var currentSpeed = Math.Sqrt(currentVelocity.X * currentVelocity.X + currentVelocity.Y * currentVelocity.Y);
            
            if (currentSpeed < MIN_VELOCITY)
            {
                if (currentSpeed > 0.1)
                {
                    double accelFactor = MIN_VELOCITY / currentSpeed;
                    currentVelocity = new Windows.Foundation.Point(
                        currentVelocity.X * accelFactor,
                        currentVelocity.Y * accelFactor
                    );
                }
                else
                {
                    GenerateInitialVelocity();
                }
            }
            
            if (currentSpeed > MAX_VELOCITY)
            {
                double scale = MAX_VELOCITY / currentSpeed;
                currentVelocity = new Windows.Foundation.Point(
                    currentVelocity.X * scale,
                    currentVelocity.Y * scale
                );
            }
        }
        
        /// <summary>
        /// Handles a target that keeps hitting walls. VerticalOnly acts after more than 2
        /// consecutive hits and 2D modes after more than 10. In 2D, velocity is set straight toward
        /// the center at speed 4. If the target sits exactly at the center, nothing happens and the
        /// counter is not reset.
        /// </summary>
        private void ApplyBoundaryEscapeIfNeeded()
        {
            int stuckThreshold = (axisMode == MovementAxisMode.VerticalOnly) ? 2 : MAX_BOUNDARY_FRAMES;
            
            if (framesTouchingBoundary > stuckThreshold)
            {
                if (axisMode == MovementAxisMode.VerticalOnly)
                {
                    // The stuck time is not cleared by the center push below, so it keeps building
                    // over repeated pushes. Once it reaches 0.15 s (about nine hits), this
                    // stronger branch sends speed 5 away from whichever wall the target sits on.
                    if (azBoundaryStuckTime >= AZ_STUCK_TIME_THRESHOLD)
                    {
                        if (currentPosition.Y <= bounds.Top + 0.01)
                        {
                            currentVelocity = new Windows.Foundation.Point(0.0, 5.0);
                            azDesiredDirY = 1;
                        }
                        else if (currentPosition.Y >= bounds.Bottom - 0.01)
                        {
                            currentVelocity = new Windows.Foundation.Point(0.0, -5.0);
                            azDesiredDirY = -1;
                        }
                        framesTouchingBoundary = 0;
                        azBoundaryStuckTime = 0.0;
                        linearMovement.ForceDirectionChange();
                        return;
                    }
                    // Sign toward the vertical middle. When the target is exactly on the middle,
                    // the sign is random.
                    int towardsCenter = Math.Sign((bounds.Top + bounds.Bottom) / 2.0 - currentPosition.Y);
                    if (towardsCenter == 0) towardsCenter = (random.Next(2) == 0) ? 1 : -1;
                    currentVelocity = new Windows.Foundation.Point(0.0, 4.0 * towardsCenter);
                    azDesiredDirY = towardsCenter;
                    framesTouchingBoundary = 0;
                    linearMovement.ForceDirectionChange();
                    return;
                }
                double centerX = (bounds.Left + bounds.Right) / 2.0;
                double centerY = (bounds.Top + bounds.Bottom) / 2.0;
                var toCenter = new Windows.Foundation.Point(
                    centerX - currentPosition.X,
                    centerY - currentPosition.Y
                );
                double magnitude = Math.Sqrt(toCenter.X * toCenter.X + toCenter.Y * toCenter.Y);
                if (magnitude > 0)
                {
                    toCenter = new Windows.Foundation.Point(
                        toCenter.X / magnitude,
                        toCenter.Y / magnitude
                    );
                    currentVelocity = new Windows.Foundation.Point(
                        toCenter.X * MIN_VELOCITY * 2.0,
                        toCenter.Y * MIN_VELOCITY * 2.0
                    );
                    framesTouchingBoundary = 0;
                    linearMovement.ForceDirectionChange();
                }
            }
        }
        
        /// <summary>
        /// Speed is drawn in [2, 4). VerticalOnly picks a random up or down sign. Other modes pick
        /// one of eight headings in 45° steps; with Y growing downward, 90° points toward Bottom.
        /// </summary>
        private void GenerateInitialVelocity()
        {
            double speed = MIN_VELOCITY + random.NextDouble() * 2.0;
            
            if (axisMode == MovementAxisMode.VerticalOnly)
            {
                int dirSign = random.Next(2) == 0 ? 1 : -1;
                currentVelocity = new Windows.Foundation.Point(0.0, dirSign * speed);
                return;
            }
            
            double[] angles = { 0, 45, 90, 135, 180, 225, 270, 315 };
            double angle = angles[random.Next(angles.Length)] * Math.PI / 180.0;
            
            currentVelocity = new Windows.Foundation.Point(
                Math.Cos(angle) * speed,
                Math.Sin(angle) * speed
            );
        }
        
        public Windows.Foundation.Point GetPosition()
        {
            return currentPosition;
        }
        
        public Windows.Foundation.Point GetVelocity()
        {
            return currentVelocity;
        }
        
        /// <summary>
        /// Replaces the bounds and clamps the position into them only if it now lies outside.
        /// Velocity is left as it is, so the next Update's repulsion and collisions deal with it.
        /// </summary>
        public void UpdateBounds(MovementBounds newBounds)
        {
            this.bounds = newBounds;
            
            if (IsOutsideBounds())
            {
                ClampPositionToBounds();
            }
        }
        
        private bool IsOutsideBounds()
        {
            return currentPosition.X < bounds.Left || currentPosition.X > bounds.Right ||
                   currentPosition.Y < bounds.Top || currentPosition.Y > bounds.Bottom;
        }
        
        private void ClampPositionToBounds()
        {
            currentPosition = new Windows.Foundation.Point(
                Math.Max(bounds.Left, Math.Min(bounds.Right, currentPosition.X)),
                Math.Max(bounds.Top, Math.Min(bounds.Bottom, currentPosition.Y))
            );
        }

        /// <summary>
        /// Resets only the position, difficulty, hit counter and velocity. Azimuth timers, desired
        /// direction, tracking quality and the acceleration phase keep their values.
        /// </summary>
        public void Reset(Windows.Foundation.Point newStartPosition)
        {
            this.currentPosition = newStartPosition;
            this.difficultyMultiplier = 1.0;
            this.framesTouchingBoundary = 0;
            GenerateInitialVelocity();
        }

        /// <summary>
        /// If the coordinator reports a pending reversal, the generator is forced to turn. In
        /// VerticalOnly mode the desired direction also flips at once, which bypasses the hold and
        /// cooldown checks, and the flip timer restarts.
        /// </summary>
        private bool CheckForCoordinatedReversal()
        {
            if (reversalCoordinator?.IsCoordinatedReversalPending() == true)
            {
                linearMovement.ForceDirectionChange();
                if (axisMode == MovementAxisMode.VerticalOnly)
                {
                    azDesiredDirY = -azDesiredDirY;
                    azTimeSinceLastFlip = 0.0;
                }

                return true;
            }
            return false;
        }

        /// <summary>
        /// Runs only when a reversal happened and a coordinator is set. It sends a main-target
        /// request in MainTargetMovement mode and an azimuth request in VerticalOnly mode. Full2D
        /// sends nothing.
        /// </summary>
        private void HandleReversalCoordination(bool reversalOccurred)
        {
            if (!reversalOccurred || reversalCoordinator == null)
                return;

            bool reversalGranted = true;
            if (axisMode == MovementAxisMode.MainTargetMovement)
            {
                reversalGranted = reversalCoordinator.RequestMainTargetReversal();
            }
            else if (axisMode == MovementAxisMode.VerticalOnly)
            {
                reversalGranted = reversalCoordinator.RequestAzimuthTargetReversal();
            }
        }

        /// <summary>
        /// Schedules heading changes in MainTargetMovement. The base interval is multiplied by a
        /// quality factor and floored at MinDirectionChangeInterval. Good tracking, at or above the
        /// threshold, gives 0.3 + 0.7(1−q); example: q = 0.9 gives 0.37. Weaker tracking gives 1.5
        /// + 0.5(1−q); example: q = 0.2 gives 1.9. With a 3 s base, q = 0.9 turns about every 1.11
        /// s.
        /// </summary>
        private void UpdateDynamicDirectionChanges(double deltaTime, bool coordinatedReversalTriggered = false)
        {
            timeSinceLastDirectionChange += deltaTime;
            
            if (coordinatedReversalTriggered)
            {
                StartAccelerationPhase();
                timeSinceLastDirectionChange = 0.0;
                return;
            }
            
            double qualityModifier = 1.0;
            // mainSettings is non-null here, because Update only calls this when the settings
            // enable dynamic changes.
            if (currentTrackingQuality >= mainSettings!.QualityDirectionChangeThreshold)
            {
                qualityModifier = 0.3 + (1.0 - currentTrackingQuality) * 0.7;
            }
            else
            {
                qualityModifier = 1.5 + (1.0 - currentTrackingQuality) * 0.5;
            }
            
            double directionChangeInterval = mainSettings.DirectionChangeBaseInterval * qualityModifier;
            directionChangeInterval = Math.Max(mainSettings.MinDirectionChangeInterval, directionChangeInterval);
            
            if (timeSinceLastDirectionChange >= directionChangeInterval)
            {
                bool reversalGranted = true;
                // If the coordinator refuses, the timer is not reset, so the request is made again
                // on every later frame until it is granted.
                if (reversalCoordinator != null && axisMode == MovementAxisMode.MainTargetMovement)
                {
                    reversalGranted = reversalCoordinator.RequestMainTargetReversal();
                }
                
                if (reversalGranted)
                {
                    StartAccelerationPhase();
                    linearMovement.ForceDirectionChange();
                    timeSinceLastDirectionChange = 0.0;
                    
                    double variance = (random.NextDouble() - 0.5) * mainSettings.DirectionChangeIntervalVariance;
                    directionChangeInterval += variance;
                }
            }
        }
        
        /// <summary>
        /// Starts the 0.6 s dip-and-recover speed curve applied by
        /// GenerateTargetVelocityWithAcceleration. It also records the heading at that moment.
        /// </summary>
        private void StartAccelerationPhase()
        {
            isAccelerating = true;
            accelerationTimer = 0.0;
            
            targetDirection = linearMovement.GetCurrentDirection();
        }
        
        /// <summary>
        /// Blends velocity 35% per call toward the heading at 3.5 × difficulty × the phase
        /// multiplier. During the phase, the multiplier falls linearly from 1.0 to 0.3 over 0.3 s,
        /// then rises back to 1.0 by 0.6 s. Example: at 0.15 s it is 0.65. Quality above 0.8 adds a
        /// bonus of up to 6% when quality-based speed is on.
        /// </summary>
        private void GenerateTargetVelocityWithAcceleration(double deltaTime)
        {
            var direction = linearMovement.GetCurrentDirection();
            
            if (isAccelerating)
            {
                accelerationTimer += deltaTime;
                
                if (accelerationTimer < 0.3)
                {
                    dynamicSpeedMultiplier = Math.Max(0.3, 1.0 - (accelerationTimer / 0.3) * 0.7);
                }
                else if (accelerationTimer < 0.6)
                {
                    dynamicSpeedMultiplier = 0.3 + ((accelerationTimer - 0.3) / 0.3) * 0.7;
                }
                else
                {
                    isAccelerating = false;
                    dynamicSpeedMultiplier = 1.0;
                }
            }

            double speed = BASE_SPEED * difficultyMultiplier * dynamicSpeedMultiplier;
            
            if (mainSettings!.EnableQualityBasedSpeed && currentTrackingQuality > 0.8)
            {
                speed *= (1.0 + (currentTrackingQuality - 0.8) * 0.3);
            }

            var target = new Windows.Foundation.Point(
                direction.X * speed,
                direction.Y * speed
            );

            currentVelocity = new Windows.Foundation.Point(
                currentVelocity.X + (target.X - currentVelocity.X) * 0.35,
                currentVelocity.Y + (target.Y - currentVelocity.Y) * 0.35
            );
        }
        
        /// <summary>
        /// Looks 0.5 s ahead (30 frames of velocity). If the target would enter the avoidance
        /// margin while heading toward that wall, it picks a random heading pointing away. The Y
        /// check runs after the X check, so near a corner the vertical choice wins. The new heading
        /// is applied to velocity at once, and the dip-and-recover phase restarts, which slows the
        /// next frames.
        /// </summary>
        private void ApplySmartBorderAvoidance()
        {
            double avoidanceDistance = mainSettings!.BorderAvoidanceDistance;
            var currentDirection = linearMovement.GetCurrentDirection();
            
            var smartDirection = currentDirection;
            bool nearBoundary = false;
            
            double futureX = currentPosition.X + currentVelocity.X * 0.5 * 60;
            double futureY = currentPosition.Y + currentVelocity.Y * 0.5 * 60;
            
            if (futureX <= bounds.Left + avoidanceDistance && currentDirection.X < 0)
            {
                double[] safeAngles = { 0, 45, -45 };
                double angle = safeAngles[random.Next(safeAngles.Length)] * Math.PI / 180.0;
                smartDirection = new Windows.Foundation.Point(Math.Cos(angle), Math.Sin(angle));
                nearBoundary = true;
            }
            else if (futureX >= bounds.Right - avoidanceDistance && currentDirection.X > 0)
            {
                double[] safeAngles = { 180, 135, -135 };
                double angle = safeAngles[random.Next(safeAngles.Length)] * Math.PI / 180.0;
                smartDirection = new Windows.Foundation.Point(Math.Cos(angle), Math.Sin(angle));
                nearBoundary = true;
            }
            
            if (futureY <= bounds.Top + avoidanceDistance && currentDirection.Y < 0)
            {
                // With Y growing toward Bottom, these angles all have a positive sine, so each one
                // leads away from Top.
                double[] safeAngles = { 90, 45, 135 };
                double angle = safeAngles[random.Next(safeAngles.Length)] * Math.PI / 180.0;
                smartDirection = new Windows.Foundation.Point(Math.Cos(angle), Math.Sin(angle));
                nearBoundary = true;
            }
            else if (futureY >= bounds.Bottom - avoidanceDistance && currentDirection.Y > 0)
            {
                double[] safeAngles = { -90, -45, -135 };
                double angle = safeAngles[random.Next(safeAngles.Length)] * Math.PI / 180.0;
                smartDirection = new Windows.Foundation.Point(Math.Cos(angle), Math.Sin(angle));
                nearBoundary = true;
            }
            
            if (nearBoundary)
            {
                linearMovement.SetDirection(smartDirection);
                StartAccelerationPhase();
                
                timeSinceLastDirectionChange = 0.0;

                double speed = BASE_SPEED * difficultyMultiplier;
                currentVelocity = new Windows.Foundation.Point(
                    smartDirection.X * speed,
                    smartDirection.Y * speed
                );
            }
        }
    }
}
