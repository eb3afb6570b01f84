using QuadeLia.Models;

namespace QuadeLia.Services;

/// <summary>
/// A lesson review question as the review screens read it. CorrectAnswer holds the answer key
/// as stored (for example "answerB").
/// </summary>
public class ReviewQuestion
{
    public string QuestionText { get; set; } = string.Empty;
    public List<ReviewQuestionAnswer> Answers { get; set; } = new List<ReviewQuestionAnswer>();
    public string CorrectAnswer { get; set; } = string.Empty;
    public string? Explanation { get; set; }

    /// <summary>
    /// The answers as plain text, for reports and feedback.
    /// </summary>
    public List<string>? AnswerTexts => Answers?.Select(answer => answer.ToString()).ToList();
}
