namespace QuadeLia.Services;

/// <summary>
/// The local lesson catalog: per subject, the lessons that CloudLessonLoaderService loads,
/// reduced to id, title and subject. Kept until Invalidate runs (after a content update).
/// </summary>
public class LessonCatalogSnapshotService
{
    private static readonly Lazy<LessonCatalogSnapshotService> _instance = new(() => new LessonCatalogSnapshotService());

    public static LessonCatalogSnapshotService Instance => _instance.Value;

    private readonly object _lock = new();
    private readonly Dictionary<Subject, List<LightweightLesson>> _snapshot = new();

    private LessonCatalogSnapshotService()
    {
    }

    public async Task<List<LightweightLesson>> GetLessonsForSubjectAsync(Subject subject)
    {
        lock (_lock)
        {
            if (_snapshot.TryGetValue(subject, out var cached))
            {
                return cached;
            }
        }

        var lessons = await CloudLessonLoaderService.Instance.LoadLessonsForSubjectAsync(subject);
        var catalog = lessons
            .Select(lesson => new LightweightLesson
            {
                LessonId = lesson.LessonId,
                LessonTitle = lesson.LessonTitle,
                Subject = lesson.Subject
            })
            .ToList();

        // An empty subject is not kept, so the next call loads again.
        if (catalog.Count > 0)
        {
            lock (_lock)
            {
                _snapshot[subject] = catalog;
            }
        }

        return catalog;
    }

    public async Task<Dictionary<Subject, int>> GetLessonCountsAsync()
    {
        var counts = new Dictionary<Subject, int>();
        foreach (var subject in Enum.GetValues<Subject>())
        {
            counts[subject] = (await GetLessonsForSubjectAsync(subject)).Count;
        }

        return counts;
    }

    public void Invalidate()
    {
        lock (_lock)
        {
            _snapshot.Clear();
        }
    }
}
