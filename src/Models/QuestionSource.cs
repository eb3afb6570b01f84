/*
 * Separates Standard questions from Custom ones; Standard is the default value 0.
 */
namespace QuadeLia.Models;

public enum QuestionSource
{
    Standard,
    Custom
}
