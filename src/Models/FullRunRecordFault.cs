namespace QuadeLia.Models;

/// <summary>
/// Deterministic write faults for the full run record store.
/// </summary>
public enum FullRunRecordFault
{
    /// <summary>
    /// Fault injection for testing writes; None means writes run normally.
    /// </summary>
    None,
    FailNextWrite,
    CrashAfterTempWrite,
}
