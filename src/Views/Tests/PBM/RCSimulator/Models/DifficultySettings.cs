/*
 * Holds tunable difficulty values; a chosen progression speed becomes a single multiplier that
 * ApplyToThreshold uses to scale base thresholds.
 */
namespace QuadeLia.Views.Tests.PBM.RCSimulator.Models
{
    public class DifficultySettings
    {
        public double PhaseProgressionMultiplier { get; set; } = 1.0;
        public double MinTargetSpeed { get; set; } = 0.5;
        public double MaxSpeedMultiplier { get; set; } = 1.5;
        public bool AggressiveBoundaryHandling { get; set; } = true;

        public double ApplyToThreshold(double baseThreshold)
        {
            // For example, a base of 10 gives 20 under VerySlow and 4 under VeryFast.
            return baseThreshold * PhaseProgressionMultiplier;
        }

        public void SetProgressionSpeed(ProgressionSpeed speed)
        {
            // Slower speeds map above 1.0 and faster ones below 1.0, and an unlisted value falls
            // back to 1.0.
            PhaseProgressionMultiplier = speed switch
            {
                ProgressionSpeed.VerySlow => 2.0,
                ProgressionSpeed.Slow => 1.5,
                ProgressionSpeed.Normal => 1.0,
                ProgressionSpeed.Fast => 0.7,
                ProgressionSpeed.VeryFast => 0.4,
                _ => 1.0
            };
        }
    }
}
