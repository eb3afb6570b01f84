namespace QuadeLia.Models;

/// <summary>
/// Result of applying a component completion to the current run envelope.
/// </summary>
public enum FullRunCompletionOutcome
{
    /// <summary>
    /// Only Applied changes the run; every other value leaves it as it was.
    /// </summary>
    Applied,
    AlreadyCompleted,
    WrongAttempt,
    NoActiveLeg,
    RunNotInProgress,
    UnknownComponent,
}
