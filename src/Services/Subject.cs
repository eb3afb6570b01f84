namespace QuadeLia.Services;

/// <summary>
/// Syllabus subjects. The order is the syllabus cell order: views and view models cast a cell
/// index straight to this enum.
/// </summary>
public enum Subject
{
    Overview,
    MathSkills,
    ReadingComprehension,
    MechanicalComprehension,
    AviationAndNauticalInformation,
    NAFTI,
    PerformanceBasedMeasuresBattery,
    BIRV
}
