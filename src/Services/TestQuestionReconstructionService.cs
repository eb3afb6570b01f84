using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using QuadeLia.Models;

namespace QuadeLia.Services
{
    /// <summary>
    /// Service for reconstructing TestQuestion objects from saved hash data
    /// Uses the dynamic question loading system
    /// </summary>
    public class TestQuestionReconstructionService
    {
        private static TestQuestionReconstructionService? _instance;
        /// <summary>
        /// Lazy creation with ??= has no lock, so two threads racing on first use may each build an
        /// instance.
        /// </summary>
        public static TestQuestionReconstructionService Instance => _instance ??= new TestQuestionReconstructionService();

        /// <summary>
        /// Cache for loaded questions to optimize performance
        /// </summary>
        private readonly Dictionary<string, TestQuestion> _questionCache = new();
        /// <summary>
        /// Guards the cache only. The lock is released before the awaited file loads, since an
        /// await cannot occur inside a lock block.
        /// </summary>
        private readonly object _cacheLock = new();

        private TestQuestionReconstructionService()
        {
        }

        /// <summary>
        /// Reconstruct TestQuestion objects from saved hash data
        /// </summary>
        /// <param name="correctHashes">List of TestQuestionIDs for correctly answered questions</param>
        /// <param name="incorrectHashes">List of TestQuestionIDs for incorrectly answered questions</param>
        /// <param name="subject">Subject to search within for better performance</param>
        /// <returns>Tuple of (correctQuestions, incorrectQuestions)</returns>
        public async Task<(List<TestQuestion> correctQuestions, List<TestQuestion> incorrectQuestions)> ReconstructQuestionsFromHashesAsync(
            List<string> correctHashes, List<string> incorrectHashes, TestSubject subject)
        {
            try
            {
                await QuestionLoaderService.Instance.LoadQuestionMetadataAsync(false);

                var correctQuestions = new List<TestQuestion>();
                var incorrectQuestions = new List<TestQuestion>();

                // Missing or unloadable IDs are dropped silently, so the returned lists can be
                // shorter than the inputs while keeping input order.
                foreach (var hash in correctHashes)
                {
                    var question = await FindQuestionByHashAsync(hash, subject);
                    if (question != null)
                    {
                        correctQuestions.Add(question);
                    }
                }

                foreach (var hash in incorrectHashes)
                {
                    var question = await FindQuestionByHashAsync(hash, subject);
                    if (question != null)
                    {
                        incorrectQuestions.Add(question);
                    }
                }

                return (correctQuestions, incorrectQuestions);
            }
            catch (Exception)
            {
                // Any failure empties both lists, including questions already found before the
                // failure.
                return (new List<TestQuestion>(), new List<TestQuestion>());
            }
        }
        /// <summary>
        /// Attempt to find a question by its TestQuestionID
        /// First check cache, then search through all metadata for the matching question
        /// </summary>
        /// <param name="questionHash">TestQuestionID to search for</param>
        /// <param name="subject">Subject to search within for better performance</param>
        /// <returns>Found question or null</returns>
        public async Task<TestQuestion?> FindQuestionByHashAsync(string questionHash, TestSubject subject)
        {
            // Null or empty IDs are never looked up or cached.
            if (string.IsNullOrEmpty(questionHash)) return null;

            // A cache hit skips the full scan. Entries stay until ClearCache, even across
            // different subjects.
            lock (_cacheLock)
            {
                if (_questionCache.TryGetValue(questionHash, out var cachedQuestion))
                {
                    return cachedQuestion;
                }
            }

            try
            {
                // Search through QuestionMetadata for the matching ID first
                // Get all metadata for this subject across all difficulties
                var difficulties = Enum.GetValues<QuestionDifficulty>();

                // This is a linear scan that loads each question file in turn until the ID
                // matches. A miss therefore reads every file for the subject.
                foreach (var difficulty in difficulties)
                {
                    try
                    {
                        var difficultyMetadata = QuestionLoaderService.Instance.GetMetadata(subject, difficulty);

                        // Search for the metadata that might contain this question
                        foreach (var metadata in difficultyMetadata)
                        {
                            // A file that fails to load is skipped so one bad file does not end
                            // the search.
                            try
                            {
                                // Load the question file to check if it contains the matching TestQuestionID
                                var question = await QuestionLoaderService.Instance.LoadQuestionAsync(metadata);

                                // Only found questions are cached, so a missing ID is rescanned on
                                // every call.
                                if (question != null && question.TestQuestionID == questionHash)
                                {
                                    // Cache the found question
                                    lock (_cacheLock)
                                    {
                                        _questionCache[questionHash] = question;
                                    }

                                    return question;
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Search for a question globally across all subjects using TestQuestionID
        /// This is useful for backup/restore operations where we don't know the original subject
        /// </summary>
        /// <param name="questionHash">TestQuestionID to search for</param>
        /// <returns>Found question or null</returns>
        public async Task<TestQuestion?> FindQuestionByHashGlobalAsync(string questionHash)
        {
            if (string.IsNullOrEmpty(questionHash))
            {
                return null;
            }

            lock (_cacheLock)
            {
                if (_questionCache.TryGetValue(questionHash, out var cachedQuestion))
                {
                    return cachedQuestion;
                }
            }

            try
            {
                // FullASTB is left out, presumably because it is not searchable on its own;
                // subjects are searched in enum order.
                var subjects = Enum.GetValues<TestSubject>().Where(s => s != TestSubject.FullASTB).ToArray();

                foreach (var subject in subjects)
                {
                    // The first subject with a match wins. A hit here is also cached by
                    // FindQuestionByHashAsync.
                    var question = await FindQuestionByHashAsync(questionHash, subject);
                    if (question != null)
                    {
                        return question;
                    }
                }

                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Clear the question cache
        /// </summary>
        public void ClearCache()
        {
            lock (_cacheLock)
            {
                var count = _questionCache.Count;
                _questionCache.Clear();
            }
        }

        /// <summary>
        /// Get cache statistics for debugging
        /// </summary>
        public (int cacheSize, List<string> cachedHashes) GetCacheStats()
        {
            lock (_cacheLock)
            {
                return (_questionCache.Count, _questionCache.Keys.ToList());
            }
        }

        /// <summary>
        /// Preload specific questions by hash for faster access
        /// </summary>
        /// <param name="hashes">List of TestQuestionIDs to preload</param>
        /// <param name="subject">Subject to search within</param>
        public async Task PreloadQuestionsAsync(List<string> hashes, TestSubject subject)
        {
            // Unlike FindQuestionByHashAsync, a null list throws here before the try block.
            if (!hashes.Any()) return;

            try
            {
                int loadedCount = 0;
                foreach (var hash in hashes)
                {
                    // Preloading means only filling the cache through FindQuestionByHashAsync.
                    // loadedCount is never returned.
                    var question = await FindQuestionByHashAsync(hash, subject);
                    if (question != null)
                    {
                        loadedCount++;
                    }
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
