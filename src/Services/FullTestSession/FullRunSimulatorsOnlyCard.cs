using System;

namespace QuadeLia.Services.FullTestSession;

/// <summary>
/// From <c>run-stats/pulled/full/simulators-only</c> log (not an ATLAS UUID section).
/// </summary>
public sealed class FullRunSimulatorsOnlyCard
{
    public string RunId { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to "sims" when the log row gives no other preset.
    /// </summary>
    public string PresetKey { get; init; } = "sims";

    /// <summary>UTC moment from log line (matches agent write).</summary>
    public DateTime FinishedUtc { get; init; }
}
