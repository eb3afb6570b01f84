namespace QuadeLia.Models;

/// <summary>
/// Kinds of checkpoint reached during a full run.
/// </summary>
public enum FullRunCheckpointKind
{
    /// <summary>
    /// Moment where the run becomes tappable for the current component.
    /// </summary>
    AcademicTransition,
    Handoff,
    SimulatorSaved,
    RunComplete,
    /// <summary>Component set committed; pristine academic pin still readable.</summary>
    RunReady,
}

/// <summary>
/// Offline op dialect for full runs.
/// </summary>
public static class FullRunOpNames
{
    /// <summary>
    /// These strings name persisted operations, so changing one breaks records that were already
    /// stored.
    /// </summary>
    public const string Start = "start";
    public const string Component = "component";
    public const string Abandon = "abandon";
}
