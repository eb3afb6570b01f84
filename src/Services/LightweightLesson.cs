namespace QuadeLia.Services;

/// <summary>
/// A lesson's identity without its text, for lesson lists and counts.
/// </summary>
public class LightweightLesson
{
    public string LessonId { get; set; } = string.Empty;
    public string LessonTitle { get; set; } = string.Empty;
    public Subject Subject { get; set; }
}
