namespace QuadeLia.Services;

/// <summary>
/// Service for loading lesson content from the local lesson catalog snapshot.
/// </summary>
public class LessonLoaderService
{
    private readonly LessonCatalogSnapshotService _snapshotService;

    public LessonLoaderService()
    {
        // Every loader shares the one snapshot instance, so all of them read the same local
        // catalog.
        _snapshotService = LessonCatalogSnapshotService.Instance;
    }

    /// <summary>
    /// Loads lesson titles for a specific subject from the local snapshot.
    /// </summary>
    /// <param name="subject">The subject to load lessons for</param>
    /// <returns>List of lesson titles</returns>
    public async Task<List<LightweightLesson>> LoadLessonTitlesAsync(Subject subject)
    {
        var catalog = await _snapshotService.GetLessonsForSubjectAsync(subject);
        // An empty result from the snapshot still comes back as an empty list, so callers can
        // count or iterate without a null check.
        if (catalog.Count > 0)
        {
            return catalog;
        }

        return new List<LightweightLesson>();
    }

    /// <summary>
    /// Gets the count of lessons for a specific subject
    /// </summary>
    public async Task<int> GetLessonCountAsync(Subject subject)
    {
        // The count comes from loading the full lesson list for the subject, so it always agrees
        // with what LoadLessonTitlesAsync returns.
        var lessons = await LoadLessonTitlesAsync(subject);
        return lessons.Count;
    }

    /// <summary>
    /// Gets lesson counts for all subjects from the local snapshot.
    /// </summary>
    public async Task<Dictionary<Subject, int>> GetAllLessonCountsAsync()
    {
        return await _snapshotService.GetLessonCountsAsync();
    }

    /// <summary>
    /// Converts a subject string to the Subject enum
    /// </summary>
    public static Subject StringToSubject(string subjectString)
    {
        // Matching ignores case, so "MathSkills" and "mathskills" both give MathSkills. Any text
        // not listed, including an empty string, falls back to Overview instead of failing. A null
        // string throws before the switch runs.
        return subjectString.ToLower() switch
        {
            "overview" => Subject.Overview,
            "mathskills" => Subject.MathSkills,
            "readingcomprehension" => Subject.ReadingComprehension,
            "mechanicalcomprehension" => Subject.MechanicalComprehension,
            "aviationandnauticalinformation" => Subject.AviationAndNauticalInformation,
            "nafti" => Subject.NAFTI,
            "performancebasedmeasuresbattery" => Subject.PerformanceBasedMeasuresBattery,
            "birv" => Subject.BIRV,
            _ => Subject.Overview
        };
    }
}
