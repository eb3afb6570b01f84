using SQLite;
using System;

namespace QuadeLia.Services
{
    /// <summary>
    /// One row per finished test section; rows from a full run are tied together by SharedUUID.
    /// </summary>
    [Table("StandardTestResults")]
    public class StandardTestResultEntity
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string TestUUID { get; set; }
        public DateTime DateTaken { get; set; }
        public string Subject { get; set; }
        public bool IsFullASTB { get; set; }
        public bool IsFullOAR { get; set; }
        public string SyncOrigin { get; set; }
        /// <summary>
        /// Per-difficulty counts below split QuestionsAnswered by easy, moderate, hard and very
        /// hard, each into correct and incorrect.
        /// </summary>
        public int QuestionsAnswered { get; set; }
        public int QuestionsCorrect { get; set; }
        public double TimeUsed { get; set; }
        public double AverageTimePerQuestion { get; set; }
        public int EasyCorrect { get; set; }
        public int EasyIncorrect { get; set; }
        public int ModerateCorrect { get; set; }
        public int ModerateIncorrect { get; set; }
        public int HardCorrect { get; set; }
        public int HardIncorrect { get; set; }
        public int VeryHardCorrect { get; set; }
        public int VeryHardIncorrect { get; set; }
        public DateTime CreatedAt { get; set; }

        /// <summary>Links sequential rows from one full timed test (A→B). Empty on legacy rows.</summary>
        public string SharedUUID { get; set; } = string.Empty;

        /// <summary>0-based component index within series; -1 = legacy / single-subject row.</summary>
        public int FullRunComponentIndex { get; set; } = -1;

        /// <summary>Optional preset key for the full series.</summary>
        public string FullRunPresetKey { get; set; } = string.Empty;

        /// <summary>Serialized list of question hashes answered correctly (for personalized problem sets).</summary>
        public string CorrectQuestionHashes { get; set; } = "[]";

        /// <summary>Serialized list of question hashes answered incorrectly.</summary>
        public string IncorrectQuestionHashes { get; set; } = "[]";
    }
}
