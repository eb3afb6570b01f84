/*
 * Immutable per-session settings for the simulator: duration, feature switches, display choices,
 * sound interval and the block position, all fixed at construction through init-only accessors.
 */
namespace QuadeLia.Views.Tests.PBM.RCSimulator.Models;

/// <summary>
/// Options handed to a single simulator session
/// </summary>
public sealed class RCGameSessionOptions
{
    public int DurationSeconds { get; init; }

    public bool EmergencyProceduresEnabled { get; init; }

    public bool DLTEnabled { get; init; }

    public bool EnableFullModeEarSwitching { get; init; }

    public bool FlightDirectorEnabled { get; init; }

    public bool DisplayScoreDuringTest { get; init; }

    public bool DisplayDesiredTGTEar { get; init; }

    public double SoundIntervalSeconds { get; init; }

    public int BlockNumber { get; init; }

    public int TotalBlocks { get; init; }

    public int EmergencyComboStageCount { get; init; }
}
