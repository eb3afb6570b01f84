/*
 * Names which of four answer choices, A through D, is correct.
 */
namespace QuadeLia.Models
{
    public enum CorrectAnswer
    {
        AnswerA,
        AnswerB,
        AnswerC,
        AnswerD,
    }
}
