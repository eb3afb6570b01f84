namespace QuadeLia.Services;

/// <summary>Whether a booking goes ahead after the submit-time availability read.</summary>
public enum CoachingSubmitOutcome
{
    Proceed,
    Block
}
