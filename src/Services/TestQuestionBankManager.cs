using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using QuadeLia.Models;

namespace QuadeLia.Services;

/// <summary>
/// Clean, organized subject-based approach for managing question banks during tests
/// Simplifies question management and removes complex mixed subject logic
/// </summary>
public class TestQuestionBankManager
{
    // ===== CORE PROPERTIES =====
    public int CurrentDifficultyIndex { get; private set; } = 0; // 0=Easy, 1=Moderate, 2=Hard, 3=Very Hard
    public int EasyQuestionIndex { get; private set; } = 0;
    public int ModerateQuestionIndex { get; private set; } = 0;
    public int HardQuestionIndex { get; private set; } = 0;
    public int VeryHardQuestionIndex { get; private set; } = 0;
    public int TestQuestionIndex { get; private set; } = 0;

    public TestSubject TestSubject { get; private set; }
    private List<List<TestQuestion>> _questionBanks = new();

    // ===== STATISTICS =====
    public int QuestionsAnswered { get; private set; } = 0;
    public int QuestionsCorrect { get; private set; } = 0;
    public List<TestQuestion> QuestionsAnsweredCorrectly { get; private set; } = new();
    public List<TestQuestion> QuestionsAnsweredIncorrectly { get; private set; } = new();
    public List<string> AnsweredQuestionIdsInOrder { get; private set; } = new();

    // Per-difficulty tracking for detailed analysis
    public int EasyCorrect { get; private set; } = 0;
    public int EasyIncorrect { get; private set; } = 0;
    public int ModerateCorrect { get; private set; } = 0;
    public int ModerateIncorrect { get; private set; } = 0;
    public int HardCorrect { get; private set; } = 0;
    public int HardIncorrect { get; private set; } = 0;
    public int VeryHardCorrect { get; private set; } = 0;
    public int VeryHardIncorrect { get; private set; } = 0;

    // ===== ADAPTIVE DIFFICULTY SETTINGS =====
    /// <summary>
    /// Indicates whether adaptive difficulty adjustment is enabled for the current test.
    /// Always false for Reading Comprehension tests to ensure passage integrity.
    /// </summary>
    public bool IsAdaptiveDifficultyEnabled => TestSubject != TestSubject.ReadingComprehension;

    // ===== TIMING =====
    public TimeSpan TimeUsed { get; set; } = TimeSpan.Zero;
    public TimeSpan AverageTimePerQuestion { get; set; } = TimeSpan.Zero;

    /// <summary>
    /// Starts at Easy with four empty banks. LoadQuestionBanksAsync must run before any real
    /// questions are served.
    /// </summary>
    public TestQuestionBankManager(TestSubject testSubject)
    {
        TestSubject = testSubject;
        InitializeQuestionBanks();
    }

    private void InitializeQuestionBanks()
    {
        _questionBanks = new List<List<TestQuestion>>
        {
            new(), // Easy
            new(), // Moderate  
            new(), // Hard
            new()  // Very Hard
        };
    }

    /// <summary>
    /// Load question banks for this subject from the metadata system
    /// </summary>
    public async Task LoadQuestionBanksAsync(int maxQuestionsPerDifficulty = 30)
    {
        // On failure, the banks keep their previous contents, which is four empty banks on a fresh
        // instance. GetCurrentQuestion then serves the fallback.
        try
        {
            await QuestionLoaderService.Instance.LoadQuestionMetadataAsync(false);

            // This replaces all four banks with whatever the loader returns. The bank count, and
            // so the clamp in GetCurrentQuestion, depends on that result.
            _questionBanks = await QuestionLoaderService.Instance.LoadQuestionBanksAsync(
                TestSubject,
                maxQuestionsPerDifficulty);

            for (int difficulty = 0; difficulty < _questionBanks.Count; difficulty++)
            {
                var difficultyName = ((QuestionDifficulty)difficulty).ToString();
            }
        }
        catch (Exception)
        {
            // Question bank loading failed - continue with empty banks
        }
    }

    /// <summary>
    /// Get the current question based on subject and difficulty
    /// </summary>
    public TestQuestion? GetCurrentQuestion()
    {
        try
        {
            // Special handling for Reading Comprehension - pull next question in order
            if (TestSubject == TestSubject.ReadingComprehension)
            {
                // Reading comprehension reads only bank 0 and walks it by TestQuestionIndex, so
                // passage order follows the order the loader returned.
                var passageGroups = _questionBanks[0]; // All reading comp questions are in difficulty 0

                // Past the end of the passage list this returns the fallback instead of wrapping
                // around, so questions never repeat here.
                if (passageGroups.Count == 0 || TestQuestionIndex >= passageGroups.Count)
                {
                    return CreateFallbackQuestion();
                }

                // TestQuestionIndex points to the current question position
                return passageGroups[TestQuestionIndex];
            }

            // All other subjects - pick from the current difficulty bank
            int difficultyIndex = Math.Max(0, Math.Min(CurrentDifficultyIndex, _questionBanks.Count - 1));
            var questions = _questionBanks[difficultyIndex];
            if (questions.Count == 0)
            {
                return CreateFallbackQuestion();
            }
            // The modulo wraps a bank that runs out, so questions repeat instead of ending. For
            // example, index 7 on a bank of 5 serves question 2 again.
            int index = GetCurrentQuestionIndex() % questions.Count;
            return questions[index];
        }
        catch (Exception)
        {
            return CreateFallbackQuestion();
        }
    }

    /// <summary>
    /// Get the current question index for the active difficulty
    /// </summary>
    public int GetCurrentQuestionIndex()
    {
        return CurrentDifficultyIndex switch
        {
            0 => EasyQuestionIndex,
            1 => ModerateQuestionIndex,
            2 => HardQuestionIndex,
            3 => VeryHardQuestionIndex,
            _ => 0
        };
    }

    /// <summary>
    /// Process answer and advance to next question with adaptive difficulty
    /// </summary>
    public void ProcessAnswerAndAdvance(bool isCorrectAnswer)
    {
        try
        {
            // This reads the question before any counters move, so the answer is credited to the
            // question the user actually saw. That includes the fallback question when the banks
            // are empty.
            var currentQuestion = GetCurrentQuestion();
            if (currentQuestion == null) return;

            QuestionsAnswered++;

            // Every Reading Comprehension sub-question counts as a normal scored question.
            TestQuestionIndex++;

            // The fallback question and other questions without an ID are scored but not recorded
            // here. AnsweredQuestionIdsInOrder can therefore be shorter than QuestionsAnswered.
            if (!string.IsNullOrWhiteSpace(currentQuestion.TestQuestionID))
            {
                AnsweredQuestionIdsInOrder.Add(currentQuestion.TestQuestionID);
            }

            if (isCorrectAnswer)
            {
                QuestionsCorrect++;
                QuestionsAnsweredCorrectly.Add(currentQuestion);
                // Statistics are charged to the level the question was served at, so this call
                // must stay before the difficulty change.
                UpdateDifficultyStatistics(CurrentDifficultyIndex, true);

                // Advance difficulty on correct answer (max level 3). Only if adaptive difficulty is enabled.
                if (IsAdaptiveDifficultyEnabled && CurrentDifficultyIndex < 3)
                {
                    CurrentDifficultyIndex++;
                }
            }
            else
            {
                QuestionsAnsweredIncorrectly.Add(currentQuestion);
                UpdateDifficultyStatistics(CurrentDifficultyIndex, false);

                // Decrease difficulty on incorrect answer (min level 0). Only if adaptive difficulty is enabled.
                if (IsAdaptiveDifficultyEnabled && CurrentDifficultyIndex > 0)
                {
                    CurrentDifficultyIndex--;
                }
            }

            // For non-Reading Comprehension subjects, advance the question index of the current difficulty
            if (IsAdaptiveDifficultyEnabled)
            {
                AdvanceQuestionIndex();
            }
        }
        catch (Exception)
        {
            // Continue with next question despite error
        }
    }

    /// <summary>
    /// Advance the current difficulty's question index
    /// </summary>
    private void AdvanceQuestionIndex()
    {
        switch (CurrentDifficultyIndex)
        {
            case 0:
                EasyQuestionIndex++;
                break;

            case 1:
                ModerateQuestionIndex++;
                break;

            case 2:
                HardQuestionIndex++;
                break;

            case 3:
                VeryHardQuestionIndex++;
                break;
        }
    }

    /// <summary>
    /// Create a fallback question when no questions are available
    /// </summary>
    private TestQuestion CreateFallbackQuestion()
    {
        return new TestQuestion(
            "No questions available",
            new List<string> { "N/A", "N/A", "N/A", "N/A" },
            CorrectAnswer.AnswerA,
            new List<TestSubject> { TestSubject },
            QuestionDifficulty.Easy,
            new List<ProductTests> { ProductTests.ASTB },
            "This is a fallback question displayed when no questions are loaded.");
    }

    /// <summary>
    /// Get the current difficulty name for display
    /// </summary>
    public string GetCurrentDifficultyName()
    {
        // This relies on QuestionDifficulty values 0 to 3 matching the bank order Easy, Moderate,
        // Hard, Very Hard.
        return ((QuestionDifficulty)CurrentDifficultyIndex).ToString();
    }

    /// <summary>
    /// Get test progress as a percentage
    /// </summary>
    public double GetProgressPercentage(int maxQuestions)
    {
        if (maxQuestions <= 0) return 0;
        // Capped at 100, so answering past maxQuestions does not overflow the progress display.
        // For example, 35 answered of 30 shows 100.
        return Math.Min(100.0, (double)QuestionsAnswered / maxQuestions * 100.0);
    }

    /// <summary>
    /// Get current accuracy percentage
    /// </summary>
    public double GetAccuracyPercentage()
    {
        if (QuestionsAnswered == 0) return 0;
        // Returns 0 before the first answer, which avoids dividing by zero. For example, 7 correct
        // of 10 gives 70.
        return (double)QuestionsCorrect / QuestionsAnswered * 100.0;
    }

    /// <summary>
    /// Returns 0 for null, for a question with no ID, or for one not yet answered.
    /// </summary>
    public int GetAnsweredQuestionNumber(TestQuestion question)
    {
        if (question == null || string.IsNullOrWhiteSpace(question.TestQuestionID))
            return 0;

        // Find the index of this question in the answered sequence
        var index = AnsweredQuestionIdsInOrder.IndexOf(question.TestQuestionID);
        // The position is 1-based. IndexOf finds the first occurrence, so a repeated question
        // reports where it was first answered.
        return index >= 0 ? index + 1 : 0;
    }

    /// <summary>
    /// Reset the test manager for a new test run
    /// </summary>
    public void ResetForNewTest()
    {
        CurrentDifficultyIndex = 0;
        EasyQuestionIndex = 0;
        ModerateQuestionIndex = 0;
        HardQuestionIndex = 0;
        VeryHardQuestionIndex = 0;
        TestQuestionIndex = 0;

        QuestionsAnswered = 0;
        QuestionsCorrect = 0;
        QuestionsAnsweredCorrectly.Clear();
        QuestionsAnsweredIncorrectly.Clear();
        AnsweredQuestionIdsInOrder.Clear();

        // Reset per-difficulty statistics
        EasyCorrect = EasyIncorrect = 0;
        ModerateCorrect = ModerateIncorrect = 0;
        HardCorrect = HardIncorrect = 0;
        VeryHardCorrect = VeryHardIncorrect = 0;
    }

    /// <summary>
    /// Update per-difficulty statistics
    /// </summary>
    private void UpdateDifficultyStatistics(int difficultyIndex, bool isCorrect)
    {
        switch (difficultyIndex)
        {
            case 0: // Easy
                if (isCorrect) EasyCorrect++;
                else EasyIncorrect++;
                break;

            case 1: // Moderate
                if (isCorrect) ModerateCorrect++;
                else ModerateIncorrect++;
                break;

            case 2: // Hard
                if (isCorrect) HardCorrect++;
                else HardIncorrect++;
                break;

            case 3: // Very Hard
                if (isCorrect) VeryHardCorrect++;
                else VeryHardIncorrect++;
                break;
        }
    }

    /// <summary>
    /// Get correct count for a specific difficulty level
    /// </summary>
    public int GetCorrectCountForDifficulty(int difficultyIndex)
    {
        return difficultyIndex switch
        {
            0 => EasyCorrect,
            1 => ModerateCorrect,
            2 => HardCorrect,
            3 => VeryHardCorrect,
            _ => 0
        };
    }

    /// <summary>
    /// Get incorrect count for a specific difficulty level
    /// </summary>
    public int GetIncorrectCountForDifficulty(int difficultyIndex)
    {
        return difficultyIndex switch
        {
            0 => EasyIncorrect,
            1 => ModerateIncorrect,
            2 => HardIncorrect,
            3 => VeryHardIncorrect,
            _ => 0
        };
    }

    /// <summary>
    /// Get test summary for debugging
    /// </summary>
    public string GetTestSummary()
    {
        return $"Test: {TestSubject}, Questions: {QuestionsAnswered}, Correct: {QuestionsCorrect}, " +
               $"Accuracy: {GetAccuracyPercentage():F1}%, Difficulty: {GetCurrentDifficultyName()}";
    }

    /// <summary>
    /// Check if any questions are loaded
    /// </summary>
    public bool HasQuestionsAvailable()
    {
        // This checks only the current level's bank, so it can return false while other levels
        // still hold questions.
        if (CurrentDifficultyIndex >= _questionBanks.Count) return false;
        return _questionBanks[CurrentDifficultyIndex].Count > 0;
    }

    /// <summary>
    /// Get total question count across all difficulties
    /// </summary>
    public int GetTotalQuestionsLoaded()
    {
        return _questionBanks.Sum(bank => bank.Count);
    }

    /// <summary>
    /// Get question counts by difficulty
    /// </summary>
    public Dictionary<QuestionDifficulty, int> GetQuestionCountsByDifficulty()
    {
        var counts = new Dictionary<QuestionDifficulty, int>();
        for (int difficulty = 0; difficulty < _questionBanks.Count; difficulty++)
        {
            counts[(QuestionDifficulty)difficulty] = _questionBanks[difficulty].Count;
        }
        return counts;
    }
}
