namespace QuadeLia.Services;

/// <summary>
/// Per-subject lesson counts for the syllabus: how many lessons a subject has (from the lesson
/// catalog) and how many of them are completed (from UserProgressService).
/// </summary>
public class LessonCounterService
{
    private readonly LessonLoaderService _lessonLoaderService = new();

    /// <summary>
    /// Every subject with its (completed, total) lesson counts.
    /// </summary>
    public async Task<Dictionary<Subject, (int, int)>> LoadAllCompletionDataAsync()
    {
        var result = new Dictionary<Subject, (int, int)>();
        foreach (var subject in Enum.GetValues<Subject>())
        {
            result[subject] = await LoadCompletionDataAsync(subject);
        }

        return result;
    }

    public Task MarkLessonCompletedAsync(string lessonTitle, Subject subject)
    {
        UserProgressService.Instance.SaveCompletionData(lessonTitle, subject);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Completed share of the subject's lessons, 0 to 100; 0 for a subject without lessons.
    /// </summary>
    public async Task<double> GetSubjectProgressPercentageAsync(Subject subject)
    {
        var (completed, total) = await LoadCompletionDataAsync(subject);
        return ToPercentage(completed, total);
    }

    public async Task<double> GetOverallProgressPercentageAsync()
    {
        int completed = 0;
        int total = 0;
        foreach (var (subjectCompleted, subjectTotal) in (await LoadAllCompletionDataAsync()).Values)
        {
            completed += subjectCompleted;
            total += subjectTotal;
        }

        return ToPercentage(completed, total);
    }

    private async Task<(int completed, int total)> LoadCompletionDataAsync(Subject subject)
    {
        var lessons = await _lessonLoaderService.LoadLessonTitlesAsync(subject);
        var completed = await UserProgressService.Instance.GetCompletedLessonCountAsync(lessons);
        return (completed, lessons.Count);
    }

    private static double ToPercentage(int completed, int total)
    {
        return total == 0 ? 0 : 100.0 * completed / total;
    }
}
