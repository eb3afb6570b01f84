namespace QuadeLia.Models
{
    /// <summary>
    /// One simulator row from the full-run multi-select tail (leg identity + sort fields).
    /// </summary>
    public sealed class FullAstbSimulatorLegCandidate<TRow>
    {
        public string PlanCode { get; init; } = string.Empty;

        public string ResultId { get; init; } = string.Empty;

        public DateTime DateTaken { get; init; }

        /// <summary>
        /// Defaults to eligible unless the caller sets it to false.
        /// </summary>
        public bool WindowEligible { get; init; } = true;

        public TRow? Row { get; init; }
    }

    /// <summary>
    /// Which simulator legs to show on User Progress tabs (active full-run preset vs legacy History).
    /// </summary>
    public sealed class FullAstbRunLegScope
    {
        public string? PresetKey { get; init; }

        public IReadOnlyList<string> SimulatorCodes { get; init; } = Array.Empty<string>();

        /// <summary>
        /// A null preset means the scope is legacy History, not a run-plan run.
        /// </summary>
        public bool IsRunPlanRun => PresetKey != null;
    }
}
