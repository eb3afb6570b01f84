using System;

namespace QuadeLia.Models
{
    /// <summary>
    /// Model for UAV target identification test data
    /// </summary>
    public class UAVTargetData
    {
        /// <summary>
        /// Unique identifier for this target session
        /// </summary>
        public Guid TargetUUID { get; set; } = Guid.NewGuid();

        /// <summary>
        /// Reference to the parent test session UUID
        /// </summary>
        public Guid? TestUUID { get; set; }

        /// <summary>
        /// Date and time when this target was identified
        /// </summary>
        public DateTime DateTaken { get; set; } = DateTime.Now;

        /// <summary>
        /// Whether the user correctly identified the target
        /// </summary>
        public bool IsCorrect { get; set; }

        /// <summary>
        /// Total time spent looking at this target image (memorization + identification phases)
        /// </summary>
        public double TimeUsed { get; set; }

        /// <summary>
        /// Target number in the sequence
        /// </summary>
        public int TargetNumber { get; set; }

        /// <summary>
        /// X coordinate of the target within the image (0-1 normalized)
        /// </summary>
        public double TargetX { get; set; }

        /// <summary>
        /// Y coordinate of the target within the image (0-1 normalized)
        /// </summary>
        public double TargetY { get; set; }

        /// <summary>
        /// X coordinate where the user clicked (0-1 normalized)
        /// </summary>
        public double UserClickX { get; set; }

        /// <summary>
        /// Y coordinate where the user clicked (0-1 normalized)
        /// </summary>
        public double UserClickY { get; set; }

        /// <summary>
        /// Calculated: distance between target and user click using Pythagorean theorem
        /// </summary>
        public double DistanceFromTarget
        {
            get
            {
                // Both coordinates share the normalized 0-1 scale, so the result is also
                // normalized; the largest value, corner to corner, is about 1.414.
                double deltaX = this.TargetX - this.UserClickX;
                double deltaY = this.TargetY - this.UserClickY;
                // For example, a target at (0.5, 0.5) and a click at (0.8, 0.9) gives sqrt(0.09 +
                // 0.16) = 0.5.
                return Math.Sqrt((deltaX * deltaX) + (deltaY * deltaY));
            }
        }
    }
}
