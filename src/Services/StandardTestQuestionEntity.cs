/*
 * Maps one answered question of a standard test to a row in the SQLite table
 * StandardTestQuestions, linked to its test by TestUUID.
 */
using SQLite;
using System;

namespace QuadeLia.Services
{
    [Table("StandardTestQuestions")]
    public class StandardTestQuestionEntity
    {
        /// <summary>
        /// SQLite assigns Id on insert, so new entities leave it at 0.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string TestUUID { get; set; }
        public int QuestionNumber { get; set; }
        public string QuestionID { get; set; }
        public string Subject { get; set; } // Subject name (Arithmetic, WordKnowledge, etc.)
        public string Difficulty { get; set; } // easy, moderate, hard, veryhard
        public bool IsCorrect { get; set; }
        public string UserAnswer { get; set; }
        public string CorrectAnswer { get; set; }
        public double TimeToAnswer { get; set; }
        public string QuestionText { get; set; }
        public string AnswersJson { get; set; } // Serialized dictionary of answer choices
        public string Explanation { get; set; }
        public string RelatedLesson { get; set; }
        public DateTime Timestamp { get; set; }
    }
}
