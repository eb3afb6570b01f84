/*
 * Holds the mutable state of one adaptive moving target: lock-on timing, a difficulty score, the
 * current movement phase and pattern, velocity, and the timing and geometry of the active pattern.
 * Reset returns every value to its starting default except PatternCenter, PatternRadius and
 * PatternDirection, which keep whatever a caller last assigned.
 */
using Windows.Foundation;

namespace QuadeLia.Views.Tests.PBM.RCSimulator.Models
{
    public class AdaptiveTargetState
    {
        public double TotalLockOnTime { get; set; } = 0;
        public double ContinuousLockOnTime { get; set; } = 0;
        public bool IsCurrentlyLockedOn { get; set; } = false;
        public double PersistentDifficultyScore { get; set; } = 0;
        public double TimeSinceLockLoss { get; set; } = 0;
        public TargetMovementPhase CurrentPhase { get; set; } = TargetMovementPhase.Gentle;
        public MovementPattern CurrentPattern { get; set; } = MovementPattern.Linear;
        public Point CurrentVelocity { get; set; } = new Point(0, 0);
        public double PhaseStartTime { get; set; } = 0;
        public double LastDirectionChange { get; set; } = 0;
        public double PatternStartTime { get; set; } = 0;
        public double NextDirectionChangeTime { get; set; } = 0;
        public Point PatternCenter { get; set; } = new Point(0, 0);
        /// <summary>
        /// Starts at 50 units; Reset does not restore this default.
        /// </summary>
        public double PatternRadius { get; set; } = 50;
        public double PatternAngle { get; set; } = 0;
        /// <summary>
        /// Starts as the unit vector along positive x; Reset leaves it unchanged.
        /// </summary>
        public Point PatternDirection { get; set; } = new Point(1, 0);

        /// <summary>
        /// Clears timing, lock-on and difficulty values and returns to the Gentle phase with a
        /// Linear pattern and zero velocity, so the object can be reused for a new run.
        /// </summary>
        public void Reset()
        {
            TotalLockOnTime = 0;
            ContinuousLockOnTime = 0;
            IsCurrentlyLockedOn = false;
            PersistentDifficultyScore = 0;
            TimeSinceLockLoss = 0;
            CurrentPhase = TargetMovementPhase.Gentle;
            CurrentPattern = MovementPattern.Linear;
            CurrentVelocity = new Point(0, 0);
            PhaseStartTime = 0;
            LastDirectionChange = 0;
            PatternStartTime = 0;
            NextDirectionChangeTime = 0;
            PatternAngle = 0;
        }
    }
}
