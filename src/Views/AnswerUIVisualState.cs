namespace QuadeLia.Views;

/// <summary>
/// How an answer cell is shown: untouched, marked right, or marked wrong.
/// </summary>
public enum AnswerUIVisualState
{
    Normal,
    Correct,
    Incorrect
}
