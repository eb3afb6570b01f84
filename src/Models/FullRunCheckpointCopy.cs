/*
 * Holds the fixed wording for checkpoints between full-run components and builds the progress
 * lines shown on them. ResolveKind picks the checkpoint kind from the finished and next component
 * codes. It relies on AstbRunPlanLoader to classify codes as academic or simulator and to turn
 * them into display names. Nothing here keeps state.
 */
namespace QuadeLia.Models
{
    /// <summary>
    /// Checkpoint wording shown between full-run components.
    /// </summary>
    public static class FullRunCheckpointCopy
    {
        public const string HandoffTitle = "Academics complete";
        public const string HandoffNextLabel = "Next: the simulators";
        public const string HandoffSavedBodyDevice =
            "What you have finished is saved on this device. You can stop here and take the simulators later when you are ready.";

        public const string SimulatorSavedTitle = "Component saved";
        public const string NextStepLabel = "Next";

        public const string SavedOnDeviceJustNowLine = "Saved on this device";

        /// <summary>
        /// Counts go into the text unchecked, e.g. (4, 6) gives "4 of 6 components saved ·
        /// simulators next".
        /// </summary>
        public static string HandoffProgressLine(int completedCount, int total)
            => $"{completedCount} of {total} components saved · simulators next";

        public static string AcademicProgressLine(int completedCount, int total)
            => $"Component {completedCount} of {total} Completed";

        public static string SimulatorSavedProgressLine(int completedCount, int total, string finishedDisplayName)
            => $"{completedCount} of {total} · {finishedDisplayName} done";

        public static string FinishedComponentDisplayName(string? planCode)
            => FullTestV2ExitCopy.CheckpointContinueTargetName(planCode);

        /// <summary>
        /// Primary continue label for the preset's next stop.
        /// </summary>
        public static string ContinueToSimulator(string? nextCode)
            => "Continue to " + Services.AstbRunPlanLoader.DisplayNameForCode(nextCode);

        /// <summary>
        /// The checks run in order, so earlier cases win. For example, a finished academic code
        /// with no next code returns RunComplete before the handoff test is reached.
        /// </summary>
        public static FullRunCheckpointKind ResolveKind(string? finishedCode, string? nextCode)
        {
            // A blank finished code with a next code means nothing has run yet. Blank finished and
            // blank next falls through to RunComplete.
            if (string.IsNullOrWhiteSpace(finishedCode) && !string.IsNullOrWhiteSpace(nextCode))
                return FullRunCheckpointKind.RunReady;
            if (string.IsNullOrWhiteSpace(nextCode))
                return FullRunCheckpointKind.RunComplete;
            // Handoff applies only when crossing from an academic code to a simulator code; a
            // simulator after a simulator lands on SimulatorSaved below.
            if (Services.AstbRunPlanLoader.IsAcademicCode(finishedCode) && Services.AstbRunPlanLoader.IsSimulatorCode(nextCode))
                return FullRunCheckpointKind.Handoff;
            if (Services.AstbRunPlanLoader.IsSimulatorCode(finishedCode))
                return FullRunCheckpointKind.SimulatorSaved;
            // The fallback covers academic-to-academic moves and any finished code that neither
            // classifier accepts.
            return FullRunCheckpointKind.AcademicTransition;
        }
    }
}
