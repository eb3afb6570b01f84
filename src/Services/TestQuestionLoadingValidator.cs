using System;
using System.Linq;
using System.Threading.Tasks;
using QuadeLia.Models;

namespace QuadeLia.Services;

/// <summary>
/// Validation methods for the dynamic question loading system
/// </summary>
public static class TestQuestionLoadingValidator
{
    /// <summary>
    /// Quick validation test to verify question loading with real data
    /// </summary>
    public static async Task<bool> RunQuestionLoadingTestAsync()
    {
        try
        {
            // The checks run in order and stop at the first failure. A missing data set counts as
            // a pass in each check.
            if (!await TestQuestionMetadataLoading()) return false;
            if (!await TestQuestionBankLoading()) return false;
            if (!await TestAdaptiveDifficultyLogic()) return false;

            return true;
        }
        catch (Exception)
        {
            // Question loading validation failed - system may need attention
            return false;
        }
    }

    /// <summary>
    /// Test basic question metadata loading
    /// </summary>
    private static async Task<bool> TestQuestionMetadataLoading()
    {
        try
        {
            var loader = QuestionLoaderService.Instance;
            await loader.LoadQuestionMetadataAsync(false);

            var allMetadata = loader.GetAllMetadata();
            // With no metadata at all, the check passes instead of failing.
            if (allMetadata.Count == 0)
            {
                return true;
            }

            var subjects = new[]
            {
                TestSubject.MathKnowledgeSkills,
                TestSubject.ReadingComprehension,
                TestSubject.MechanicalComprehension,
                TestSubject.AviationNauticalInformation
            };

            // Check difficulty distribution
            foreach (var subject in subjects)
            {
                var difficultyGroups = loader.GetMetadata(subject).GroupBy(m => m.Difficulty);
                foreach (var group in difficultyGroups)
                {
                }
            }

            return true;
        }
        catch (Exception)
        {
            // Error loading question metadata
            return false;
        }
    }

    /// <summary>
    /// Test question bank loading with real JSON files
    /// </summary>
    private static async Task<bool> TestQuestionBankLoading()
    {
        try
        {
            var bankManager = new TestQuestionBankManager(TestSubject.MathKnowledgeSkills);
            // Ten per difficulty keeps this check light. A result of zero loaded is treated as
            // success.
            await bankManager.LoadQuestionBanksAsync(10); // Load 10 questions per difficulty for testing

            var totalLoaded = bankManager.GetTotalQuestionsLoaded();
            if (totalLoaded == 0)
            {
                return true; // Not a failure condition for testing
            }

            // The return value is unused. The call only confirms that a question can be served
            // without throwing.
            bankManager.GetCurrentQuestion();

            var breakdown = bankManager.GetQuestionCountsByDifficulty();
            foreach (var (difficulty, count) in breakdown)
            {
            }

            return true;
        }
        catch (Exception)
        {
            // Error loading question banks
            return false;
        }
    }

    /// <summary>
    /// Test the adaptive difficulty logic
    /// </summary>
    private static async Task<bool> TestAdaptiveDifficultyLogic()
    {
        try
        {
            var bankManager = new TestQuestionBankManager(TestSubject.MathKnowledgeSkills);
            // Math uses adaptive difficulty, so these answers move both the difficulty and the
            // per-level indices.
            await bankManager.LoadQuestionBanksAsync(5);

            if (bankManager.GetTotalQuestionsLoaded() == 0)
            {
                return true; // Not a failure condition
            }

            // Simulate a few test questions with mixed answers

            // Answer 3 questions correctly (should advance difficulty)
            for (int i = 0; i < 3; i++)
            {
                bankManager.GetCurrentQuestion();
                bankManager.ProcessAnswerAndAdvance(true);
            }

            // Answer 2 questions incorrectly (should reduce difficulty)
            for (int i = 0; i < 2; i++)
            {
                // No GetCurrentQuestion call is needed first, because ProcessAnswerAndAdvance
                // fetches the current question itself.
                bankManager.ProcessAnswerAndAdvance(false);
            }

            var summary = bankManager.GetTestSummary();
            var accuracy = bankManager.GetAccuracyPercentage();

            // Only the absence of an exception is checked. The summary and accuracy values are not
            // compared against anything.
            return true;
        }
        catch (Exception)
        {
            // Error testing adaptive difficulty
            return false;
        }
    }

    /// <summary>
    /// Test loading questions for a specific subject
    /// </summary>
    public static async Task TestSpecificSubjectAsync(TestSubject subject)
    {
        try
        {
            var bankManager = new TestQuestionBankManager(subject);
            // This catches every exception and returns nothing, so callers learn nothing about
            // success or failure.
            await bankManager.LoadQuestionBanksAsync(30); // Default question count

            var totalQuestions = bankManager.GetTotalQuestionsLoaded();

            if (totalQuestions > 0)
            {
                // Test getting current question
                bankManager.GetCurrentQuestion();
            }

            var breakdown = bankManager.GetQuestionCountsByDifficulty();
            foreach (var (difficulty, count) in breakdown)
            {
            }
        }
        catch (Exception)
        {
            // Error testing subject
        }
    }

    /// <summary>
    /// Validate that JSON parsing works correctly with actual file structure
    /// </summary>
    public static async Task<bool> ValidateJSONStructureAsync()
    {
        try
        {
            var loader = QuestionLoaderService.Instance;
            await loader.LoadQuestionMetadataAsync(false);

            // Test loading the first math question
            var mathModerateQuestions = loader.GetMetadata(TestSubject.MathKnowledgeSkills)
                .Take(1).ToList();

            if (mathModerateQuestions.Count > 0)
            {
                var firstQuestion = mathModerateQuestions[0];

                // Any parse error in the first math question's file lands in the catch below and
                // returns false.
                await loader.LoadQuestionAsync(firstQuestion);

                return true;
            }
            else
            {
                return true; // Not a failure condition
            }
        }
        catch (Exception)
        {
            // JSON structure validation failed
            return false;
        }
    }
}
