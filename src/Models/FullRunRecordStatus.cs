namespace QuadeLia.Models;

/// <summary>
/// String-named run lifecycle for the volatile current run.
/// </summary>
public static class FullRunRecordStatus
{
    /// <summary>
    /// These values are stored as strings, so renaming one orphans runs that are already saved.
    /// </summary>
    public const string InProgress = "inProgress";
    public const string Completed = "completed";
    public const string Abandoned = "abandoned";
}

/// <summary>
/// Per-slot stage markers on the current run envelope (string-named).
/// </summary>
public static class FullRunComponentStatus
{
    /// <summary>
    /// Completed has the same text as the run-level Completed value but applies to a single slot.
    /// </summary>
    public const string Pending = "pending";
    public const string Completed = "completed";
}
