/*
 * Selection states for a progress screen's tab bars. The upper bar chooses a score category, and
 * the lower bars choose a subtest within it.
 */
namespace QuadeLia.Models
{
    public enum LowerBarSimulatorTestSelectionStates
    {
        DLTScores,
        UAVScores,
        TIScores,
        RCScores,
        ACTScores
    }

    public enum LowerBarPartialTestSelectionStates
    {
        MathSkills,
        ReadingComprehension,
        MechanicalComprehension,
        AviationNauticalInformation
    }

    public enum UpperBarSelectionStates
    {
        Syllabus,
        PartialTestScores,
        SimulatorTestScores,
        FullASTB
    }

    /// <summary>
    /// Eight entries cover the four academic subjects and four simulators; ACT is not among them.
    /// </summary>
    public enum UserProgressEmptyCellOptions
    {
        MathKnowledge,
        ReadingComprehension,
        MechanicalComprehension,
        AviationNauticalInformation,
        DLT,
        UAV,
        TI,
        RC
    }
}
