using Windows.Foundation;

namespace QuadeLia.Views.Tests.PBM.RCSimulator.Models;

/// <summary>
/// Adaptive target system that adjusts target movement speed based on player performance
/// </summary>
public class AdaptiveTargetSystem
{
    /// <summary>
    /// Default top speed the speed ranges are scaled from; Sprint tops out at 10 and Expert at 12
    /// (10 x 1.2).
    /// </summary>
    const double BASE_USER_VELOCITY = 10.0;
	/// <summary>
	/// Used twice with different meanings: the Expert top speed factor, and both the base and the
	/// random span of the Sprint direction-change interval (1.2 to 2.4 s).
	/// </summary>
	const double MAX_SPRINT_MULTIPLIER = 1.2;

	public AdaptiveTargetState MainTargetState { get; private set; } = new AdaptiveTargetState();
    public AdaptiveTargetState AzimuthTargetState { get; private set; } = new AdaptiveTargetState();
  
    public DifficultySettings DifficultyConfig { get; set; } = new DifficultySettings();
    
    private readonly Random random = new Random();
    /// <summary>
    /// Every phase above Gentle scales its speed range by this, so changing it shifts all harder
    /// phases together.
    /// </summary>
    private readonly double maxUserVelocity;
    
    public AdaptiveTargetSystem(double maxUserVelocity = BASE_USER_VELOCITY)
    {
        // A value of 4 or less makes the Moderate maximum (0.4 x 4 = 1.6) fall below its fixed 2.5
        // minimum, so speeds are then drawn downward from 2.5.
        this.maxUserVelocity = maxUserVelocity;
    }
    
    /// <summary>
    /// Update adaptive behavior for both targets
    /// </summary>
    /// <param name="deltaTime">Time since last update</param>
    /// <param name="totalGameTime">Total elapsed game time</param>
    /// <param name="mainTargetLocked">Whether main target is currently locked</param>
    /// <param name="azimuthTargetLocked">Whether azimuth target is currently locked</param>
    public void Update(double deltaTime, double totalGameTime, bool mainTargetLocked, bool azimuthTargetLocked)
    {
        // The main target is passed true, which lets it move in any direction; the azimuth target
        // is passed false and kept on the Y axis only.
        UpdateTargetState(MainTargetState, deltaTime, totalGameTime, mainTargetLocked, true);
        UpdateTargetState(AzimuthTargetState, deltaTime, totalGameTime, azimuthTargetLocked, false);
    }
    
    /// <summary>
    /// Update the adaptive state for a single target
    /// </summary>
    private void UpdateTargetState(AdaptiveTargetState state, double deltaTime, double totalGameTime, bool isLockedOn, bool isMainTarget)
    {
        // Track lock-on time with contamination prevention
        if (isLockedOn)
        {
            // Being tracked - increment both timers and persistent score
            state.TotalLockOnTime += deltaTime;
            // This is reset to zero on any frame without lock, so it measures only the current
            // unbroken run.
            state.ContinuousLockOnTime += deltaTime;
            state.IsCurrentlyLockedOn = true;
            // Zeroing this restarts the decay curve, so the next lock loss begins decaying slowly
            // again.
            state.TimeSinceLockLoss = 0.0;
            
            // Increment persistent difficulty when being tracked
            state.PersistentDifficultyScore += deltaTime * 0.8; // Slightly slower than it was in lock-in time
        }
        else
        {
            // Not being tracked - DO NOT reset TotalLockOnTime, only ContinuousLockOnTime
            state.ContinuousLockOnTime = 0.0;
            state.IsCurrentlyLockedOn = false;
            // This grows each frame while unlocked and multiplies the decay below, so the decay
            // gets faster over time.
            state.TimeSinceLockLoss += deltaTime;
            
            // Gradual decay of persistent difficulty when not tracked  
            // Decay speeds up the longer the target stays untracked
            double decayRate = 0.07;
            // Decay per frame is dt x 0.07 x time since loss. At 60 fps, after 5 s unlocked, about
            // 0.006 is lost each frame. The score is clamped at zero and never goes negative.
            state.PersistentDifficultyScore = Math.Max(0.0, state.PersistentDifficultyScore - (deltaTime * decayRate * state.TimeSinceLockLoss));
        }
        
        // Determine movement phase using persistent scoring
        var newPhase = DeterminePersistentMovementPhase(state.PersistentDifficultyScore, state.ContinuousLockOnTime);
        // Velocity and pattern are regenerated only when the phase changes. A steady phase keeps
        // its timer-driven direction changes.
        if (newPhase != state.CurrentPhase)
        {
            // The phase start time is the total game time, not the time inside this target's
            // phase.
            TransitionToPhase(state, newPhase, totalGameTime, isMainTarget);
        }
        
        // Update movement
        UpdateMovementVelocity(state, deltaTime, totalGameTime, isMainTarget);
    }
    
    /// <summary>
    /// Determine target movement phase using persistent difficulty scoring
    /// This preserves lock-in intensity even when diving away for visual scanning
    /// </summary>
    /// <param name="persistentScore">Persistent difficulty score (preserves lock-in intensity)</param>
    /// <param name="continuousLockTime">Current continuous lock time (for immediate intensity)</param>
    /// <returns>Appropriate movement phase based on both persistent and immediate difficulty</returns>
    private TargetMovementPhase DeterminePersistentMovementPhase(double persistentScore, double continuousLockTime)
    {
        // Use the higher of persistent score or current continuous lock time for difficulty
        double effectiveDifficulty = Math.Max(persistentScore, continuousLockTime);
        
        // Bands in effective difficulty units: below 3 Gentle, 6 Moderate, 11 Aggressive, 18
        // Sprint, 28 Evasive, otherwise Expert. Each band edge passes through ApplyToThreshold
        // first.
        if (effectiveDifficulty < DifficultyConfig.ApplyToThreshold(3.0))
            return TargetMovementPhase.Gentle;
        else if (effectiveDifficulty < DifficultyConfig.ApplyToThreshold(6.0))
            return TargetMovementPhase.Moderate;
        else if (effectiveDifficulty < DifficultyConfig.ApplyToThreshold(11.0))
            return TargetMovementPhase.Aggressive;
        else if (effectiveDifficulty < DifficultyConfig.ApplyToThreshold(18.0))
            return TargetMovementPhase.Sprint;
        else if (effectiveDifficulty < DifficultyConfig.ApplyToThreshold(28.0))
            return TargetMovementPhase.Evasive;
        else
            return TargetMovementPhase.Expert;
    }
    
    /// <summary>
    /// Uses the continuous lock time as both inputs, so the persistent score has no effect here.
    /// </summary>
    private TargetMovementPhase DetermineMovementPhase(double continuousLockTime)
    {
        // Passing the same value twice makes the Max inside return that value.
        return DeterminePersistentMovementPhase(continuousLockTime, continuousLockTime);
    }
    
    /// <summary>
    /// Transition to a new movement phase
    /// </summary>
    private void TransitionToPhase(AdaptiveTargetState state, TargetMovementPhase newPhase, double currentTime, bool isMainTarget)
    {
        state.CurrentPhase = newPhase;
        state.PhaseStartTime = currentTime;
        
        // Initialize new movement pattern based on difficulty
        InitializePhaseMovement(state, newPhase, currentTime, isMainTarget);
    }
    
    /// <summary>
    /// Initialize movement pattern for a specific phase
    /// </summary>
    private void InitializePhaseMovement(AdaptiveTargetState state, TargetMovementPhase phase, double currentTime, bool isMainTarget)
    {
        // Calculate direction change interval based on phase
        var interval = GetDirectionChangeInterval(phase);
        // Setting a new deadline here means a phase change restarts the direction-change timer
        // from now.
        state.NextDirectionChangeTime = currentTime + interval;
        
        // Select movement pattern based on phase
        state.CurrentPattern = SelectMovementPattern(phase);
        // For the azimuth target, the call below may overwrite the pattern just chosen.
        state.PatternStartTime = currentTime;
        
        // Generate initial velocity
        GenerateNewVelocity(state, phase, isMainTarget);
    }
    
    /// <summary>
    /// Get direction change interval based on movement phase
    /// </summary>
    private double GetDirectionChangeInterval(TargetMovementPhase phase)
    {
        // Harder phases get shorter intervals, so their direction changes happen more often.
        return phase switch
        {
            TargetMovementPhase.Gentle => 6.5 + random.NextDouble() * 3.0,    // 6.5-9.5 seconds
            TargetMovementPhase.Moderate => 4.0 + random.NextDouble() * 2.5,  // 4-6.5 seconds  
            TargetMovementPhase.Aggressive => 2.3 + random.NextDouble() * 1.7, // 2.3-4 seconds
            TargetMovementPhase.Sprint => MAX_SPRINT_MULTIPLIER + random.NextDouble() * MAX_SPRINT_MULTIPLIER,   // 1.2-2.4 seconds
            TargetMovementPhase.Evasive => 0.7 + random.NextDouble() * 1.0,   // 0.7-1.7 seconds
            TargetMovementPhase.Expert => 0.45 + random.NextDouble() * 0.9,    // 0.45-1.35 seconds
            _ => 5.0
        };
    }
    
    /// <summary>
    /// Select movement pattern based on difficulty phase
    /// </summary>
    private MovementPattern SelectMovementPattern(TargetMovementPhase phase)
    {
        // Only Linear and Random are ever picked here, so the Circular, Figure8, Spiral and
        // Oscillation branches below need the pattern to be set elsewhere.
        return phase switch
        {
            TargetMovementPhase.Gentle => MovementPattern.Linear, // Always linear for beginners
			
			TargetMovementPhase.Moderate => 
                new[] { 
                    MovementPattern.Linear, MovementPattern.Linear, MovementPattern.Linear, MovementPattern.Random 
                }[random.Next(4)],
			
			TargetMovementPhase.Aggressive => 
                new[] { 
                    MovementPattern.Linear, MovementPattern.Linear, MovementPattern.Linear, MovementPattern.Random 
                }[random.Next(4)],
			
			TargetMovementPhase.Sprint => 
                new[] { 
                    MovementPattern.Linear, MovementPattern.Linear, MovementPattern.Random 
                }[random.Next(3)],
			
			TargetMovementPhase.Evasive => 
                new[] { 
                    MovementPattern.Linear, MovementPattern.Random
                }[random.Next(2)],
			
			TargetMovementPhase.Expert => 
                new[] { 
                    MovementPattern.Linear, MovementPattern.Random
                }[random.Next(2)],
			
			_ => MovementPattern.Linear
        };
    }
    
    /// <summary>
    /// Generate new velocity for current pattern and difficulty
    /// </summary>
    private void GenerateNewVelocity(AdaptiveTargetState state, TargetMovementPhase phase, bool isMainTarget)
    {
        // Get speed range for current phase
        var speedRange = GetSpeedRange(phase);
        // The speed is drawn uniformly between the phase minimum and maximum. For Sprint with the
        // default top speed, that is 5 to 10.
        var speed = speedRange.minSpeed + random.NextDouble() * (speedRange.maxSpeed - speedRange.minSpeed);
        
        // Handle different target movement constraints
        if (!isMainTarget)
        {
            // Azimuth target: ONLY oscillation allowed (up/down, never left/right)
            var direction = random.Next(2) == 0 ? 1.0 : -1.0;
            // Velocity lies only on Y, with a random sign. X is always zero for the azimuth
            // target.
            state.CurrentVelocity = new Point(0, direction * speed);
            
            // Store this as tangential movement, don't let it use other patterns
            if (state.CurrentPattern != MovementPattern.Oscillation)
            {
                // Any pattern other than Oscillation becomes Linear, so Random never reaches the
                // azimuth target's update.
                state.CurrentPattern = MovementPattern.Linear; // Linear = pure tangential in azimuth
            }
        }
        else
        {
            // Main target: Can use radial patterns
            var randomAngle = random.NextDouble() * Math.PI * 2.0;
            
            // Every case sets the same random-angle velocity. Circular also stores a radius of 30
            // to 80 and an angle.
            switch (state.CurrentPattern)
            {
                case MovementPattern.Linear:
                    // Simple linear velocity
                    state.CurrentVelocity = new Point(
                        Math.Cos(randomAngle) * speed,
                        Math.Sin(randomAngle) * speed
                    );
                    break;
                    
                case MovementPattern.Circular:
                    // Circular target position (not used for velocity)
                    state.PatternRadius = 30.0 + random.NextDouble() * 50.0;
                    state.PatternAngle = randomAngle;
                    state.CurrentVelocity = new Point(
                        Math.Cos(randomAngle) * speed,
                        Math.Sin(randomAngle) * speed
                    );
                    break;
                    
                default:
                    // Random direction for other patterns
                    state.CurrentVelocity = new Point(
                        Math.Cos(randomAngle) * speed,
                        Math.Sin(randomAngle) * speed
                    );
                    break;
            }
        }
    }
    
    /// <summary>
    /// Get speed range for a movement phase
    /// </summary>
    private (double minSpeed, double maxSpeed) GetSpeedRange(TargetMovementPhase phase)
    {
        // Allow targets to exceed user's max velocity for challenging movement
        return phase switch
        {
            TargetMovementPhase.Gentle => (0.8, 3.0), // Easier for beginners
            TargetMovementPhase.Moderate => (2.5, maxUserVelocity * 0.4),      // Slightly below user pace
            TargetMovementPhase.Aggressive => (maxUserVelocity * 0.3, maxUserVelocity * 0.6),   // At user pace
            TargetMovementPhase.Sprint => (maxUserVelocity * 0.5, maxUserVelocity * 1.0), // Faster than user
            TargetMovementPhase.Evasive => (maxUserVelocity * 0.6, maxUserVelocity * 1.1), // Much faster than user
            TargetMovementPhase.Expert => (maxUserVelocity * 0.7, maxUserVelocity * MAX_SPRINT_MULTIPLIER), // Maximum challenge
            _ => (0.8, 3.0)
        };
    }
    
    /// <summary>
    /// Update movement velocity based on current pattern
    /// </summary>
    private void UpdateMovementVelocity(AdaptiveTargetState state, double deltaTime, double totalGameTime, bool isMainTarget)
    {
        // Check for direction change
        if (totalGameTime >= state.NextDirectionChangeTime)
        {
            // Regenerates velocity in the current phase without changing the pattern.
            GenerateNewVelocity(state, state.CurrentPhase, isMainTarget);
            
            // Calculate next direction change time directly
            var interval = GetDirectionChangeInterval(state.CurrentPhase);
            // The interval is measured from the frame time, not from the old deadline, so frame
            // lag does not pile up.
            state.NextDirectionChangeTime = totalGameTime + interval;
            state.LastDirectionChange = totalGameTime;
        }
        
        // Update pattern-specific movement
        UpdatePatternMovement(state, deltaTime, totalGameTime, isMainTarget);
    }
    
    /// <summary>
    /// Update movement for non-linear patterns
    /// </summary>
    private void UpdatePatternMovement(AdaptiveTargetState state, double deltaTime, double totalGameTime, bool isMainTarget)
    {
        // Calculate current speed for pattern preservation
        var currentSpeed = Math.Sqrt(state.CurrentVelocity.X * state.CurrentVelocity.X + 
                                   state.CurrentVelocity.Y * state.CurrentVelocity.Y);
        
        // Ensure minimum speed - targets can't be stationary!
        if (currentSpeed < 0.5) currentSpeed = 1.0;
        
        // Pattern changes only affect main target
        if (!isMainTarget)
        {
            // Azimuth target: ONLY allow oscillation, never turn left/right
            if (state.CurrentPattern == MovementPattern.Oscillation)
            {
                // Keep oscillating with maintained speed
                double oscillationFreq = 1.5 + (int)state.CurrentPhase * 0.3;
                // The frequency rises with the phase index: 1.5 for Gentle (index 0), assuming the
                // enum follows declaration order.
                double oscillationVal = Math.Sin(totalGameTime * oscillationFreq) * currentSpeed;
                
                // Ensure minimum oscillation amplitude - no dead zones!
                if (Math.Abs(oscillationVal) < 0.3)
                {
                    // Values within 0.3 of zero jump to ±0.5, so the velocity skips the band near
                    // zero.
                    oscillationVal = oscillationVal >= 0 ? 0.5 : -0.5; // Force movement away from zero
                }
                
                state.CurrentVelocity = new Point(0, oscillationVal);
            }
            else
            {
                // For azimuth target in other patterns, only allow tangential movement
                if (Math.Abs(state.CurrentVelocity.Y) < 0.3)
                {
                    // Ensure minimum tangential velocity - targets can't be stationary
                    double minTangential = state.CurrentVelocity.Y >= 0 ? currentSpeed : -currentSpeed;
                    // This changes a slow Y velocity to full speed with the same sign. If
                    // currentSpeed was forced to 1.0, the target moves at 1.0.
                    state.CurrentVelocity = new Point(0, minTangential);
                }
            }
            // The azimuth target returns here, so the main-target pattern switch below never
            // affects it.
            return;
        }
        
        // Main target can use pattern-specific updates
        switch (state.CurrentPattern)
        {
            // Circular, Figure8, Spiral and Oscillation on the main target always fall back to
            // Linear on the next update, with a new velocity each time.
            case MovementPattern.Circular:
                // Conservative pattern switching - better to keep creating unpredictable linear movements
                // Circular movements are relatively rare but still challenging
                state.CurrentPattern = MovementPattern.Linear;
                GenerateNewVelocity(state, state.CurrentPhase, isMainTarget);
                break;
                
            case MovementPattern.Figure8:
                // Conservative pattern switching - prioritize continuous movement
                state.CurrentPattern = MovementPattern.Linear;
                GenerateNewVelocity(state, state.CurrentPhase, isMainTarget);
                break;
                
            case MovementPattern.Spiral:
                // Conservative pattern switching - maintain engagement, don't get caught off guard
                state.CurrentPattern = MovementPattern.Linear;
                GenerateNewVelocity(state, state.CurrentPhase, isMainTarget);
                break;
                
            case MovementPattern.Oscillation:
                // Conservative pattern switching - remove all dead zones
                state.CurrentPattern = MovementPattern.Linear;
                GenerateNewVelocity(state, state.CurrentPhase, isMainTarget);
                break;
                
            // Linear and Random land here. A new direction is picked only when both axes are below
            // 0.3.
            default:
                // GUARANTEE CONTINUOUS MOVEMENT - no dead zones!
                if (Math.Abs(state.CurrentVelocity.X) < 0.3 && Math.Abs(state.CurrentVelocity.Y) < 0.3)
                {
                    // Always maintain meaningful movement velocity
                    double minVelocity = new Random().NextDouble() * Math.PI * 2;
                    // Speed keeps its previous size, which is at least 1.0 when it was below 0.5.
                    state.CurrentVelocity = new Point(
                        Math.Cos(minVelocity) * currentSpeed,
                        Math.Sin(minVelocity) * currentSpeed
                    );
                }
                break;
        }
    }
    
    /// <summary>
    /// Get current velocity for main target (radial movement)
    /// </summary>
    public Point GetMainTargetVelocity()
    {
        return MainTargetState.CurrentVelocity;
    }
    
    /// <summary>
    /// Get current velocity for azimuth target (tangential movement)
    /// </summary>
    public Point GetAzimuthTargetVelocity()
    {
        return AzimuthTargetState.CurrentVelocity;
    }
    
    /// <summary>
    /// Reset adaptive system to initial state
    /// </summary>
    public void Reset()
    {
        // Only the two state objects are reset. DifficultyConfig and the random generator stay as
        // they are.
        MainTargetState.Reset();
        AzimuthTargetState.Reset();
    }
    
    /// <summary>
    /// Get performance statistics
    /// </summary>
    public (double mainLockTime, double azimuthLockTime, TargetMovementPhase mainPhase, TargetMovementPhase azimuthPhase) GetPerformanceStats()
    {
        // These are total lock times, which build up across lock losses, not the current
        // continuous run.
        return (
            MainTargetState.TotalLockOnTime,
            AzimuthTargetState.TotalLockOnTime,
            MainTargetState.CurrentPhase,
            AzimuthTargetState.CurrentPhase
        );
    }
}
