namespace QuadeLia.Services;

/// <summary>
/// A lesson as the lesson and review screens read it, converted from a cloud lesson document.
/// </summary>
public class LessonContent
{
    public Subject Subject { get; set; }
    public string LessonId { get; set; } = string.Empty;
    public string LessonTitle { get; set; } = string.Empty;
    public string LessonText { get; set; } = string.Empty;
    public string? AbreviatedLessonTitle { get; set; }
    public List<ReviewQuestion> ReviewQuestions { get; set; } = new List<ReviewQuestion>();
}
