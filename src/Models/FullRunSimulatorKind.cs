namespace QuadeLia.Models;

/// <summary>
/// Identifies which aviation simulator subtest scored a full-run simulator leg.
/// </summary>
public enum FullRunSimulatorKind
{
    /// <summary>
    /// Simulator subtest that produced a score.
    /// </summary>
    UAV,
    TI,
    DLT,
    RC,
    ACT,
}
