using QuadeLia.Models;

namespace QuadeLia.Services;

/// <summary>
/// ARCHITECTURAL RULE: WINDOW ISOLATION
/// - Test result windows MUST load questions from test answer database using question stamps/hashes
/// - Test result windows MUST NOT rely on shared memory or received test instances
/// - This service loads questions directly by hash using TestQuestionReconstructionService
/// - Each test result is completely isolated and self-contained
/// </summary>
public class TestQuestionRetrievalService
{
    /// <summary>
    /// Owned by this instance and released in Dispose; each retrieval service opens its own data
    /// service rather than sharing one.
    /// </summary>
    private readonly StandardTestDataService _standardTestService;

    public TestQuestionRetrievalService()
    {
        _standardTestService = new StandardTestDataService();
    }

    /// <summary>
    /// Retrieves the actual questions from a completed test
    /// ARCHITECTURAL FIX: Uses TestQuestionReconstructionService for proper window isolation
    /// </summary>
    public async Task<List<TestQuestion>> GetTestQuestionsAsync(CompletedTestData testData)
    {
        // Order of sources: recorded hashes first, then database rows (full-test or single
        // section), and any exception drops to the hash-then-sample fallback, so callers get a
        // list rather than an exception.
        try
        {
            // ARCHITECTURAL RULE: WINDOW ISOLATION
            // ALWAYS use hash-based question loading, regardless of test type
            // This ensures complete window isolation - no shared memory between test instances
            
            // Primary: Use hash-based question loading (ALWAYS preferred)
            if (testData.CorrectlyAnsweredQuestionHashes.Any() || testData.IncorrectlyAnsweredQuestionHashes.Any())
            {
                // Either hash list being non-empty is enough; a test with only wrong answers still
                // goes through reconstruction.
                var allQuestions = await LoadQuestionsFromHashesAsync(testData);
                return allQuestions;
            }
            
            // Fallback: Database-based retrieval when the test has no recorded question hashes
            // ARCHITECTURAL NOTE: This fallback respects window isolation by loading
            // fresh questions from the database rather than from shared test instances
            if (testData.IsFullASTB || testData.IsFullOAR)
            {
                // Full ASTB and OAR tests are stored as several sections, so they need the
                // per-section walk instead of a single lookup by TestUUID.
                var allQuestions = await GetFullASTBQuestionsAsync(testData);
                return allQuestions;
            }
            
            var standardQuestions = await GetStandardTestQuestionsAsync(testData);
            return standardQuestions;
        }
        catch (Exception ex)
        {
            // Any failure on the main path ends here, including a rethrow from
            // LoadQuestionsFromHashesAsync, so hash reconstruction may run a second time inside
            // the fallback.
            System.Diagnostics.Debug.WriteLine($"[TestQuestionRetrievalService] Error retrieving questions with hashes: {ex.Message}");
            
            // Final fallback: hash-based loading, then a filtered question bank sample
            var emergencyQuestions = await GetQuestionsByHashesFallback(testData);
            return emergencyQuestions;
        }
    }

    /// <summary>
    /// Loads questions for a test by using hash reconstruction
    /// </summary>
    private async Task<List<TestQuestion>> LoadQuestionsFromHashesAsync(CompletedTestData testData)
    {
        try
        {
            // The subject is passed through unchanged; reconstruction gets the same hash lists in
            // the same correct-then-incorrect order every time.
            var (correctQuestions, incorrectQuestions) = await TestQuestionReconstructionService.Instance.ReconstructQuestionsFromHashesAsync(
                testData.CorrectlyAnsweredQuestionHashes,
                testData.IncorrectlyAnsweredQuestionHashes,
                testData.Subject
            );

            // Correct answers come first and incorrect ones after, so the result follows answer
            // outcome rather than the order the questions were asked.
            var allQuestions = correctQuestions.Concat(incorrectQuestions).ToList();
            
            // Clear cache to free memory after use
            TestQuestionReconstructionService.Instance.ClearCache();
            
            return allQuestions;
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[TestQuestionRetrievalService] Error loading questions from hashes: {ex.Message}");
            // Unlike the database paths, this does not fall back itself; the caller's catch
            // decides what happens next.
            throw; // Re-throw to let caller handle fallback
        }
    }

    /// <summary>
    /// Gets questions for a standard practice test (verbal or quantitative analogies)
    /// ARCHITECTURAL FIX: Still uses database but implements proper window isolation
    /// </summary>
    private async Task<List<TestQuestion>> GetStandardTestQuestionsAsync(CompletedTestData testData)
    {
        // On an empty result or any exception this method hands off to
        // GetQuestionsByHashesFallback, so it never throws to its caller.
        try
        {
            // Get questions from database for the test result window
            // NOTE: In this failure mode, database retrieval is acceptable for standard tests
            // because they don't have the multi-window isolation issues of full ASTB instances
            var questions = await _standardTestService.GetQuestionsForTestAsync(testData.TestUUID.ToString());
            
            // An unknown TestUUID shows up as null or empty, not as an exception, so it needs its
            // own check before conversion.
            if (questions == null || questions.Count == 0)
            {
                System.Diagnostics.Debug.WriteLine($"[TestQuestionRetrievalService] No questions found in database for test: {testData.TestUUID}");
                
                // Fallback to hash-based loading
                return await GetQuestionsByHashesFallback(testData);
            }

            // Convert StandardTestQuestionEntity to TestQuestion
            var testQuestions = new List<TestQuestion>();
            // Sorting by QuestionNumber restores the order in which the questions were asked,
            // whatever order the rows came back in.
            foreach (var question in questions.OrderBy(q => q.QuestionNumber))
            {
                // Bad answers JSON gives an empty list, an unreadable correct answer becomes
                // AnswerA, and an unreadable difficulty becomes Easy, so a damaged row still
                // loads.
                var testQuestion = new TestQuestion
                {
                    TestQuestionID = question.QuestionID,
                    QuestionText = question.QuestionText ?? string.Empty,
                    Answers = DeserializeAnswers(question.AnswersJson),
                    CorrectAnswer = ParseCorrectAnswer(question.CorrectAnswer),
                    Explanation = question.Explanation, // CRITICAL: Preserve explanation from database
                    Difficulty = ParseDifficulty(question.Difficulty),
                    Subject = new List<TestSubject> { testData.Subject }
                };
                testQuestions.Add(testQuestion);
            }

            return testQuestions;
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[TestQuestionRetrievalService] Error retrieving standard test questions: {ex.Message}");
            
            // Fallback to hash-based loading on any error
            System.Diagnostics.Debug.WriteLine($"[TestQuestionRetrievalService] Falling back to hash-based question loading");
            return await GetQuestionsByHashesFallback(testData);
        }
    }

    /// <summary>
    /// Gets questions for a full ASTB test (all subjects)
    /// ARCHITECTURAL FIX: Still uses database but implements proper window isolation
    /// </summary>
    private async Task<List<TestQuestion>> GetFullASTBQuestionsAsync(CompletedTestData testData)
    {
        // Questions are grouped section by section; any failure in any section throws away the
        // partial list and goes to the hash fallback.
        try
        {
            // Get all sections for this test
            var testSections = await _standardTestService.GetAllTestSectionsAsync(testData.TestUUID.ToString());
            
            var allQuestions = new List<TestQuestion>();
            
            // Sections are ordered by DateTaken so they appear in the order they were taken; each
            // section has its own TestUUID for its questions.
            foreach (var section in testSections.OrderBy(s => s.DateTaken))
            {
                // Unlike the standard path, an empty section adds nothing and there is no fallback
                // for it.
                var questions = await _standardTestService.GetQuestionsForTestAsync(section.TestUUID);
                
                foreach (var question in questions.OrderBy(q => q.QuestionNumber))
                {
                    var testQuestion = new TestQuestion
                    {
                        TestQuestionID = question.QuestionID,
                        QuestionText = question.QuestionText ?? string.Empty,
                        Answers = DeserializeAnswers(question.AnswersJson),
                        CorrectAnswer = ParseCorrectAnswer(question.CorrectAnswer),
                        Explanation = question.Explanation, // CRITICAL: Preserve explanation from database
                        Difficulty = ParseDifficulty(question.Difficulty),
                        Subject = new List<TestSubject> { ParseTestSubject(section.Subject) }
                    };
                    allQuestions.Add(testQuestion);
                }
            }
            
            return allQuestions;
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[TestQuestionRetrievalService] Error retrieving full ASTB questions: {ex.Message}");
            
            // Fallback to hash-based loading on any error
            System.Diagnostics.Debug.WriteLine($"[TestQuestionRetrievalService] Falling back to hash-based question loading");
            return await GetQuestionsByHashesFallback(testData);
        }
    }

    /// <summary>
    /// Fallback to hash-based question loading when database retrieval fails
    /// </summary>
    private async Task<List<TestQuestion>> GetQuestionsByHashesFallback(CompletedTestData testData)
    {
        // Runs as a last resort from three places; it swallows every exception and returns at
        // worst an empty list.
        try
        {
            // Try hash reconstruction first
            if (testData.CorrectlyAnsweredQuestionHashes.Any() || testData.IncorrectlyAnsweredQuestionHashes.Any())
            {
                try
                {
                    var (correctQuestions, incorrectQuestions) = await TestQuestionReconstructionService.Instance.ReconstructQuestionsFromHashesAsync(
                        testData.CorrectlyAnsweredQuestionHashes,
                        testData.IncorrectlyAnsweredQuestionHashes,
                        testData.Subject
                    );

                    var fallbackQuestions = correctQuestions.Concat(incorrectQuestions).ToList();
                    
                    // An empty reconstruction result is not returned; it goes on to the question
                    // bank sample instead.
                    if (fallbackQuestions.Any())
                    {
                        TestQuestionReconstructionService.Instance.ClearCache();
                        return fallbackQuestions;
                    }
                }
                catch (Exception hashEx)
                {
                    System.Diagnostics.Debug.WriteLine($"[TestQuestionRetrievalService] Hash reconstruction failed: {hashEx.Message}");
                }
            }
            
            // Final fallback: Try to load a sample of questions from the question bank
            var sampleQuestionBanks = await QuestionLoaderService.Instance.LoadQuestionBanksAsync(testData.Subject, maxQuestions: 30);
            
            var sampleQuestions = sampleQuestionBanks.SelectMany(bank => bank).ToList();
            
            // Filter to only questions that match the test's hashes
            var allHashes = testData.CorrectlyAnsweredQuestionHashes.Concat(testData.IncorrectlyAnsweredQuestionHashes).ToHashSet();
            // Only sampled questions whose TestQuestionID is among the test's hashes are kept;
            // with no hashes the result is always empty.
            var matchingQuestions = sampleQuestions.Where(q => allHashes.Contains(q.TestQuestionID)).ToList();
            
            return matchingQuestions.ToList();
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[TestQuestionRetrievalService] Final fallback failed: {ex.Message}");
            // Return empty rather than items not from the test
            return new List<TestQuestion>();
        }
    }

    #region Alternative Methods for Different Use Cases

    /// <summary>
    /// Gets questions for a specific test by loading question banks for the test's subject
    /// ARCHITECTURAL NOTE: This method is deprecated in favor of hash-based loading
    /// which properly implements window isolation
    /// </summary>
    public async Task<List<TestQuestion>> LoadQuestionsForTestAsync(CompletedTestData testData)
    {
        // Hash reconstruction is repeated here so this entry point does not depend on
        // GetTestQuestionsAsync when hashes exist.
        try
        {
            // ARCHITECTURAL FIX: Route to hash-based method instead of deprecated question bank loading
            // This ensures proper window isolation and consistent behavior
            
            if (testData.CorrectlyAnsweredQuestionHashes.Any() || testData.IncorrectlyAnsweredQuestionHashes.Any())
            {
                var (correctQuestions, incorrectQuestions) = await TestQuestionReconstructionService.Instance.ReconstructQuestionsFromHashesAsync(
                    testData.CorrectlyAnsweredQuestionHashes,
                    testData.IncorrectlyAnsweredQuestionHashes,
                    testData.Subject
                );

                var allQuestions = correctQuestions.Concat(incorrectQuestions).ToList();
                TestQuestionReconstructionService.Instance.ClearCache();
                return allQuestions;
            }
            
            // If no hashes available, fall back to standard method
            var fallbackQuestions = await GetTestQuestionsAsync(testData);
            return fallbackQuestions;
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[TestQuestionRetrievalService] Error loading questions for test: {ex.Message}");
            
            // Final fallback: return empty list
            return new List<TestQuestion>();
        }
    }

    #endregion

    #region Helper Methods

    /// <summary>
    /// Deserializes the JSON answers into a list of strings
    /// </summary>
    private List<string> DeserializeAnswers(string? answersJson)
    {
        try
        {
            if (string.IsNullOrEmpty(answersJson))
                return new List<string>();

            // A JSON literal null gives null from the deserializer, so the ?? keeps the result
            // non-null.
            return System.Text.Json.JsonSerializer.Deserialize<List<string>>(answersJson) ?? new List<string>();
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[TestQuestionRetrievalService] Error deserializing answers: {ex.Message}");
            return new List<string>();
        }
    }

    /// <summary>
    /// Parses the correct answer string into a CorrectAnswer enum
    /// </summary>
    private CorrectAnswer ParseCorrectAnswer(string? correctAnswer)
    {
        // Matching ignores case, so "answera" parses. Null, empty or unknown text falls to
        // AnswerA, which can mark the wrong option as correct.
        if (Enum.TryParse<CorrectAnswer>(correctAnswer, true, out var answer))
        {
            return answer;
        }
        return CorrectAnswer.AnswerA; // Default fallback
    }

    /// <summary>
    /// Parses the difficulty string into a QuestionDifficulty enum
    /// </summary>
    private QuestionDifficulty ParseDifficulty(string? difficulty)
    {
        if (Enum.TryParse<QuestionDifficulty>(difficulty, true, out var diff))
        {
            return diff;
        }
        return QuestionDifficulty.Easy; // Default fallback
    }

    /// <summary>
    /// Parses the subject string into a TestSubject enum
    /// </summary>
    private TestSubject ParseTestSubject(string? subject)
    {
        if (Enum.TryParse<TestSubject>(subject, true, out var testSubject))
        {
            return testSubject;
        }
        return TestSubject.MathKnowledgeSkills; // Default fallback
    }

    #endregion

    /// <summary>
    /// The class does not implement IDisposable, so nothing calls this automatically; owners must
    /// call it themselves.
    /// </summary>
    public void Dispose()
    {
        _standardTestService?.Dispose();
    }
}
