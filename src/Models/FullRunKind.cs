namespace QuadeLia.Models;

/// <summary>
/// Which full exam package the learner is running (ASTB fixed session or OAR live pick).
/// </summary>
public enum FullRunKind
{
    /// <summary>
    /// Chooses which set of subtests a full run contains.
    /// </summary>
    AcademicASTB,
    AcademicOAR,
}
