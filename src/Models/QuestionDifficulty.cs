/*
 * Orders question difficulty from Easy to VeryHard, with underlying values 0 to 3.
 */
namespace QuadeLia.Models;

public enum QuestionDifficulty
{
    Easy,
    Moderate,
    Hard,
    VeryHard
}
