namespace QuadeLia.Models;

/// <summary>Portable hub/review helpers (Windows tabs use these titles; mobile may show more than two tabs).</summary>
public static class FullAstbSimulatorReviewUi
{
    /// <summary>
    /// Case is ignored here, so "mst" counts as an academic code.
    /// </summary>
    private static readonly HashSet<string> AcademicCodes = new(StringComparer.OrdinalIgnoreCase)
        { "MST", "RCT", "MCT", "ANIT" };

    public static IReadOnlyList<string> PlanSimulatorCodes(IReadOnlyList<string> plan) =>
        plan.Where(c => FullRunSimulators.TryFromCode(c, out _)).ToList();

    /// <summary>
    /// Returns true if any entry is academic, even when simulators are also in the plan.
    /// </summary>
    public static bool PlanHasAcademics(IReadOnlyList<string> plan) =>
        plan.Any(c => AcademicCodes.Contains(c));

    public static bool PlanHasSimulators(IReadOnlyList<string> plan) =>
        PlanSimulatorCodes(plan).Count > 0;

    /// <summary>
    /// Checks follow a fixed order (MST, RCT, MCT, ANIT), not the plan's order; with ["ANIT","MST"]
    /// this returns math.
    /// </summary>
    public static TestSubject? FirstAcademicSubject(IReadOnlyList<string> plan)
    {
        if (plan.Any(c => string.Equals(c, "MST", StringComparison.OrdinalIgnoreCase)))
            return TestSubject.MathKnowledgeSkills;
        if (plan.Any(c => string.Equals(c, "RCT", StringComparison.OrdinalIgnoreCase)))
            return TestSubject.ReadingComprehension;
        if (plan.Any(c => string.Equals(c, "MCT", StringComparison.OrdinalIgnoreCase)))
            return TestSubject.MechanicalComprehension;
        if (plan.Any(c => string.Equals(c, "ANIT", StringComparison.OrdinalIgnoreCase)))
            return TestSubject.AviationNauticalInformation;
        return null;
    }

    /// <summary>
    /// Must list the same four subjects that FirstAcademicSubject can return.
    /// </summary>
    public static bool IsAcademicSubject(TestSubject subject) => subject is
        TestSubject.AviationNauticalInformation
        or TestSubject.MathKnowledgeSkills
        or TestSubject.ReadingComprehension
        or TestSubject.MechanicalComprehension;

    /// <summary>
    /// Main tab header shown after a sim finishes inside Full TEST — uses the same target name as the
    /// inter-component "continue" picker.
    /// </summary>
    public static string DisplayNameForSimulatorCode(string code) =>
        FullTestV2ExitCopy.CheckpointContinueTargetName(code);

    /// <summary>
    /// Main tab header for an <i>academic</i> (MST/RCT/MCT/ANIT). ANIT keeps its short display name;
    /// other codes are returned as given.
    /// </summary>
    public static string ReviewMainTabLabelForAcademicCode(string code) =>
        string.Equals(code, "ANIT", StringComparison.OrdinalIgnoreCase) ? "ANIT" : code;
}
