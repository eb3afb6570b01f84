namespace QuadeLia.Services;
public class QuestionMetadata
{
    public string Id { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    public QuadeLia.Models.TestSubject Subject { get; set; }
    public QuadeLia.Models.QuestionDifficulty Difficulty { get; set; }
    public QuadeLia.Models.TestQuestionRelatedLesson? RelatedQuestion { get; set; }
    public string? RelatedQuestionSubcategory { get; set; }
    public int IndexInFile { get; set; }

    public QuadeLia.Models.QuestionSource Source { get; set; }
}
