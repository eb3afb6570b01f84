using QuadeLia.Models;

namespace QuadeLia.Services;

public class FullASTBAggregationService
{
    private readonly StandardTestDataService _dataService;
    private readonly TestQuestionRetrievalService _questionService;

    public FullASTBAggregationService() : this(new StandardTestDataService()) { }

    internal FullASTBAggregationService(StandardTestDataService dataService)
    {
        _dataService = dataService;
        _questionService = new TestQuestionRetrievalService();
    }
    public async Task<CompletedTestData?> AggregateFullASTBDataAsync(string sharedUUID)
    {
        try
        {
            var allCompletedTests = await _dataService.LoadCompletedTestsAsync();

            // A Full A-STB attempt the user superseded with a newer attempt
            // must not be aggregated.
            var lostAttemptIds = await LostAttemptIdsAsync();

            // Find all tests that belong to this Full A-STB using SharedUUID or TestUUID
            var fullASTBTests = allCompletedTests
                .Where(test => (test.IsFullASTB || test.IsFullOAR) && 
                              test.Subject != TestSubject.FullASTB && 
                              test.Subject != TestSubject.FullOAR &&
                              !IsLostAttempt(test, lostAttemptIds) &&
                              ((!string.IsNullOrEmpty(test.SharedUUID) && test.SharedUUID == sharedUUID) ||
                               test.TestUUID.ToString() == sharedUUID))
                .ToList();

            if (!fullASTBTests.Any())
                return null;

            // Determine if this is an OAR attempt from any of the subtests
            var isOar = fullASTBTests.Any(t => t.IsFullOAR);

            return CreateAggregatedTestData(fullASTBTests, sharedUUID, isOar);
        }
        catch (Exception)
        {
            return null;
        }
    }
    
    public async Task<List<TestQuestion>> LoadAllFullASTBQuestionsAsync(string sharedUUID)
    {
        try
        {
            // Placeholders are included here but contribute nothing, since they answered no
            // questions.
            var subtests = await GetIndividualSubtestsAsync(sharedUUID);
            var allQuestions = new List<TestQuestion>();
            
            foreach (var subtest in subtests)
            {
                // Fetching questions is skipped for sections with nothing answered, which avoids a
                // lookup per empty section.
                if (subtest.QuestionsAnswered > 0)
                {
                    var questions = await _questionService.GetTestQuestionsAsync(subtest);
                    if (questions.Count > 0)
                        allQuestions.AddRange(questions);
                }
            }
            
            return allQuestions;
        }
        catch (Exception)
        {
            return new List<TestQuestion>();
        }
    }
    
    private CompletedTestData CreateAggregatedTestData(List<CompletedTestData> subtests, string sharedUUID, bool isOar = false)
    {
        return new CompletedTestData
        {
            TestUUID = Guid.TryParse(sharedUUID, out var parsed) ? parsed : Guid.NewGuid(),
            SharedUUID = sharedUUID,
            Subject = isOar ? TestSubject.FullOAR : TestSubject.FullASTB, // Aggregate as Full A-STB or OAR
            IsFullOAR = isOar,
            IsFullASTB = !isOar,
            
            // Subject presence flags
            IsMathTest = subtests.Any(t => t.Subject == TestSubject.MathKnowledgeSkills),
            IsReadingTest = subtests.Any(t => t.Subject == TestSubject.ReadingComprehension),
            IsMechanicalComp = subtests.Any(t => t.Subject == TestSubject.MechanicalComprehension),
            IsAviationNautical = subtests.Any(t => t.Subject == TestSubject.AviationNauticalInformation),
            
            // Use the latest completion time
            CompletedAt = subtests.Max(t => t.CompletedAt),
            
            // Sum up durations (stored as milliseconds, so sum them first)
            TestDuration = TimeSpan.FromMilliseconds(subtests.Sum(t => t.TestDuration.TotalMilliseconds)),
            
            // Sum up question counts
            QuestionsAnswered = subtests.Sum(t => t.QuestionsAnswered),
            QuestionsCorrect = subtests.Sum(t => t.QuestionsCorrect),
            
            // Sum up difficulty breakdown
            EasyQuestionsCorrect = subtests.Sum(t => t.EasyQuestionsCorrect),
            EasyQuestionsIncorrect = subtests.Sum(t => t.EasyQuestionsIncorrect),
            ModerateQuestionsCorrect = subtests.Sum(t => t.ModerateQuestionsCorrect),
            ModerateQuestionsIncorrect = subtests.Sum(t => t.ModerateQuestionsIncorrect),
            HardQuestionsCorrect = subtests.Sum(t => t.HardQuestionsCorrect),
            HardQuestionsIncorrect = subtests.Sum(t => t.HardQuestionsIncorrect),
            VeryHardQuestionsCorrect = subtests.Sum(t => t.VeryHardQuestionsCorrect),
            VeryHardQuestionsIncorrect = subtests.Sum(t => t.VeryHardQuestionsIncorrect)
        };
    }
    
    public async Task<CompletedTestData?> GetSubjectStatisticsAsync(string sharedUUID, TestSubject subject)
    {
        try
        {
            var allCompletedTests = await _dataService.LoadCompletedTestsAsync();

            // Expunge superseded (lost) Full A-STB attempts so a stale attempt does not
            // appear in analytics.
            var lostAttemptIds = await LostAttemptIdsAsync();

            // This returns the first matching row in load order. If several surviving rows share
            // the identifier and subject, only that first one is reported.
            return allCompletedTests.FirstOrDefault(test =>
                (test.IsFullASTB || test.IsFullOAR) && test.Subject == subject &&
                !IsLostAttempt(test, lostAttemptIds) &&
                ((!string.IsNullOrEmpty(test.SharedUUID) && test.SharedUUID == sharedUUID) ||
                 test.TestUUID.ToString() == sharedUUID));
        }
        catch (Exception)
        {
            return null;
        }
    }
    
    /// <summary>
    /// Gets both raw data and the answered question hashes for a specific subject using a single load
    /// </summary>
    /// <param name="fullASTBIdentifier">The Full A-STB identifier (SharedUUID or UUID)</param>
    /// <param name="subject">The test subject to get data for</param>
    /// <returns>Subject data result with raw data and question hashes, or null if not found</returns>
    public async Task<SubjectDataResult?> GetSubjectDataAsync(string fullASTBIdentifier, TestSubject subject)
    {
        try
        {
            // Expunge superseded (lost) Full A-STB attempts before
            // locating the row, so a stale attempt is never found or returned.
            var allCompletedTests = await _dataService.LoadCompletedTestsAsync();
            var subjectLostAttemptIds = await LostAttemptIdsAsync();

            // Find the test data for the specified subject
            var testData = allCompletedTests.FirstOrDefault(test =>
                (test.IsFullASTB || test.IsFullOAR) &&
                !IsLostAttempt(test, subjectLostAttemptIds) &&
                (test.SharedUUID == fullASTBIdentifier || test.TestUUID.ToString() == fullASTBIdentifier) &&
                test.Subject == subject);
            
            if (testData == null)
                return null;
            
            // Extract verified question breakdown from the test data
            return new SubjectDataResult
            {
                Subject = subject,
                CorrectHashes = testData.CorrectlyAnsweredQuestionHashes?.ToList() ?? new List<string>(),
                IncorrectHashes = testData.IncorrectlyAnsweredQuestionHashes?.ToList() ?? new List<string>(),
                TestData = testData
            };
        }
        catch (Exception)
        {
            return null;
        }
    }
    
    public async Task<List<CompletedTestData>> GetIndividualSubtestsAsync(string fullASTBIdentifier)
    {
        try
        {
            var allCompletedTests = await _dataService.LoadCompletedTestsAsync();

            // Expunge superseded (lost) Full A-STB attempts before the row for
            // each subject is picked, so a stale attempt is never chosen.
            var individualLostAttemptIds = await LostAttemptIdsAsync();

            // First, collect all actual subtests that belong to this Full A-STB
            var subtests = allCompletedTests
                .Where(test => (test.IsFullASTB || test.IsFullOAR) && 
                              test.Subject != TestSubject.FullASTB && 
                              test.Subject != TestSubject.FullOAR &&
                              !IsLostAttempt(test, individualLostAttemptIds) &&
                              (test.SharedUUID == fullASTBIdentifier || test.TestUUID.ToString() == fullASTBIdentifier))
                .ToList();
            
            // Determine if this is an OAR attempt from any of the subtests
            var isOar = subtests.Any(t => t.IsFullOAR);
            
            // Create complete list using FullRunPlan to ensure all subjects are represented
            var completeSubtests = new List<CompletedTestData>();
            
            // The plan fixes both the order and the set of returned sections. A stored subtest
            // whose subject is not in the plan is dropped, and each planned subject appears
            // exactly once.
            var plan = isOar ? FullRunPlan.AcademicOarComponents : FullRunPlan.AcademicAstbComponents;
            foreach (var subject in plan)
            {
                // If several surviving rows have the same subject, the first in load order wins.
                var existingSubtest = subtests.FirstOrDefault(t => t.Subject == subject);
                if (existingSubtest != null)
                {
                    // Clears IsFullASTB on this call's own copy of the row (each load reads the rows
                    // afresh), so the caller sees a single section; the synopsis card, for one,
                    // then titles it by its subject.
                    existingSubtest.IsFullASTB = false;
                    completeSubtests.Add(existingSubtest);
                }
                else
                {
                    // Create placeholder for missing subtest
                    var placeholder = CreatePlaceholderSubtest(subject);
                    completeSubtests.Add(placeholder);
                }
            }
            
            return completeSubtests;
        }
        catch (Exception)
        {
            // On error this returns an empty list rather than a full set of placeholders, so
            // callers cannot assume every planned section is present.
            return new List<CompletedTestData>();
        }
    }

    /// <summary>
    /// The set of superseded (lost) attempt ids from FullRunMembership. On
    /// any error returns an empty (case-insensitive) set so the caller is
    /// never broken.
    /// </summary>
    internal static async Task<HashSet<string>> LostAttemptIdsAsync()
    {
        try
        {
            return await FullRunMembership.LoserIdsAsync();
        }
        catch (Exception)
        {
            // The fallback set is case-insensitive to match the comparison callers expect when
            // testing ids.
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Selects the subtest rows for a run id and removes superseded (lost)
    /// attempts. Returns the surviving rows and reports how many were filtered
    /// via <paramref name="lostRowCount"/>. Uses the same run filter as the
    /// aggregate Full A-STB lookup.
    /// </summary>
    internal static List<CompletedTestData> SelectRunReviewRows(
        IEnumerable<CompletedTestData> rows,
        string fullASTBIdentifier,
        HashSet<string> lostAttemptIds,
        out int lostRowCount)
    {
        // Unlike GetIndividualSubtestsAsync, an empty SharedUUID cannot match here, so a blank
        // identifier matches only by TestUUID. Null rows and a null sequence are skipped rather
        // than thrown on.
        var matchesRun = (rows ?? Enumerable.Empty<CompletedTestData>())
            .Where(t => t != null
                        && (t.IsFullASTB || t.IsFullOAR)
                        && t.Subject != TestSubject.FullASTB
                        && t.Subject != TestSubject.FullOAR
                        && ((!string.IsNullOrEmpty(t.SharedUUID) && t.SharedUUID == fullASTBIdentifier)
                            || t.TestUUID.ToString() == fullASTBIdentifier))
            .ToList();

        var surviving = matchesRun.Where(t => !IsLostAttempt(t, lostAttemptIds)).ToList();
        // The difference between matches and survivors is the number of superseded rows. For
        // example, 7 matching rows with 3 lost gives 4 returned and lostRowCount = 3.
        lostRowCount = matchesRun.Count - surviving.Count;
        return surviving;
    }

    /// <summary>
    /// True when this row's attempt id is a superseded (lost) attempt. Thin
    /// wrapper over FullRunMembership.IsLoserResultId.
    /// </summary>
    internal static bool IsLostAttempt(CompletedTestData? test, HashSet<string> lostAttemptIds)
    {
        // A null row is never treated as lost, so a null slips past this check.
        return test != null && FullRunMembership.IsLoserResultId(test.TestUUID.ToString(), lostAttemptIds);
    }

    private CompletedTestData CreatePlaceholderSubtest(TestSubject subject)
    {
        return new CompletedTestData
        {
            Subject = subject,
            IsFullASTB = false,
            QuestionsAnswered = 0,
            QuestionsCorrect = 0,
            TimeUsed = 0,
            AverageTimeToAnswerQuestions = 0,
            DateTaken = DateTime.Now,
            EasyQuestionsCorrect = 0,
            EasyQuestionsIncorrect = 0,
            ModerateQuestionsCorrect = 0,
            ModerateQuestionsIncorrect = 0,
            HardQuestionsCorrect = 0,
            HardQuestionsIncorrect = 0,
            VeryHardQuestionsCorrect = 0,
            VeryHardQuestionsIncorrect = 0
        };
    }
    
}

public class SubjectDataResult
{
    public TestSubject Subject { get; set; }
    public List<string> CorrectHashes { get; set; } = new List<string>();
    public List<string> IncorrectHashes { get; set; } = new List<string>();
    public CompletedTestData? TestData { get; set; }
}
