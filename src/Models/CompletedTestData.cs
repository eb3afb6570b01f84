/*
 * Holds the results of one completed test run: answer counts, hashes of correctly and incorrectly
 * answered questions, per-question times, per-difficulty tallies, test-type flags and full-run
 * grouping data. Computed properties derive ratios, display names and aliases from these stored
 * values for UI binding. The upload method hands the whole instance to the shared user document
 * service.
 */
using QuadeLia.Services;
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace QuadeLia.Models
{
    public class CompletedTestData
    {
        /// <summary>
        /// Each new instance gets a fresh random identifier, so records never share a default ID
        /// before one is assigned.
        /// </summary>
        public Guid TestUUID { get; set; } = Guid.NewGuid();
        /// <summary>
        /// Defaults to local time at construction, not UTC.
        /// </summary>
        public DateTime DateTaken { get; set; } = DateTime.Now;
        public TestSubject Subject { get; set; }
        public int QuestionsAnswered { get; set; }
        public int QuestionsCorrect { get; set; }
        public List<string> CorrectlyAnsweredQuestionHashes { get; set; } = new List<string>();
        public List<string> IncorrectlyAnsweredQuestionHashes { get; set; } = new List<string>();
        public List<string> SelectedSubjects { get; set; } = new List<string>();
        public Dictionary<string, double> QuestionAnswerTimes { get; set; } = new Dictionary<string, double>(); // Key: question hash, Value: answer time in seconds
        public DateTime? LatestAcademicDate { get; set; }
        public double TimeUsed { get; set; }
        public double AverageTimeToAnswerQuestions { get; set; }

        // Difficulty breakdowns
        public int EasyQuestionsCorrect { get; set; }
        public int ModerateQuestionsCorrect { get; set; }
        public int HardQuestionsCorrect { get; set; }
        public int VeryHardQuestionsCorrect { get; set; }
        public int EasyQuestionsIncorrect { get; set; }
        public int ModerateQuestionsIncorrect { get; set; }
        public int HardQuestionsIncorrect { get; set; }
        public int VeryHardQuestionsIncorrect { get; set; }

        // Test type flags
        public bool IsMathTest { get; set; }
        public bool IsReadingTest { get; set; }
        public bool IsMechanicalComp { get; set; }
        public bool IsAviationNautical { get; set; }
        public bool IsFullASTB { get; set; }
        public bool IsFullOAR { get; set; }

        public string SharedUUID { get; set; } = string.Empty;

        public int FullRunComponentIndex { get; set; } = -1;
        public string FullRunPresetKey { get; set; } = string.Empty;
        public string InferredFullRunPresetKey { get; set; } = string.Empty;

        public List<FullAstbUserProgressSimulatorLine> FullAstbSimulatorLines { get; set; } = new();

        /// <summary>
        /// Excluded from JSON serialization, so it is never written out and reads back as an empty
        /// string.
        /// </summary>
        [JsonIgnore]
        public string SyncOrigin { get; set; } = string.Empty;

        // Computed properties for UI binding
        public double Percentage => QuestionsAnswered > 0 ? (double)QuestionsCorrect / QuestionsAnswered : 0;
        public int TotalQuestions => QuestionsAnswered;
        public int CorrectAnswers => QuestionsCorrect;
        /// <summary>
        /// Derived rather than stored, so 20 answered with 15 correct gives 5.
        /// </summary>
        public int IncorrectAnswers => QuestionsAnswered - QuestionsCorrect;
        public double AccuracyPercentage => Percentage * 100;
        /// <summary>
        /// These aliases write through to DateTaken and TimeUsed, so setting a 90-second duration
        /// stores TimeUsed as 90.
        /// </summary>
        public DateTime CompletedAt { get => DateTaken; set => DateTaken = value; }
        public TimeSpan TestDuration { get => TimeSpan.FromSeconds(TimeUsed); set => TimeUsed = value.TotalSeconds; }
        /// <summary>
        /// Any selected subject marks the test as custom; this only changes the math title below.
        /// </summary>
        public bool IsCustomTest => SelectedSubjects.Count > 0;



        public string TestTitle
        {
            // Flags are checked in order and the first true one wins; the full ASTB and OAR flags
            // are not checked and fall through to "Test".
            get
            {
                if (IsMathTest)
                {
                    return IsCustomTest ? "Custom Math Test" : "Math Skills";
                }
                else if (IsReadingTest) return "Reading Comprehension";
                else if (IsMechanicalComp) return "Mechanical Comprehension";
                else if (IsAviationNautical) return "Aviation and Nautical Information";
                else return "Test";
            }
        }
        /// <summary>
        /// Reading is the only type counted as single-difficulty; the full-run flags count as
        /// neither.
        /// </summary>
        public bool IsMultiDifficultyTest => IsMathTest || IsMechanicalComp || IsAviationNautical;
        public bool IsSingleDifficultyTest => IsReadingTest;
        /// <summary>
        /// Passes this instance to the singleton service's upload method.
        /// </summary>
        public void UploadToFirebaseAsync()
        {
            UserDocumentService.Instance.UploadCompletedTestAsync(this);
        }
    }
}
