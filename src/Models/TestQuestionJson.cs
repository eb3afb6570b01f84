using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuadeLia.Models
{
    /// <summary>
    /// JSON deserialization model that matches the AI Assistant's output format.
    /// This is used to parse JSON from the AI Assistant and convert to TestQuestion.
    /// </summary>
    public class TestQuestionJson
    {
        /// <summary>The question text.</summary>
        [JsonPropertyName("questionText")]
        public string QuestionText { get; set; } = string.Empty;

        /// <summary>List of answer choices.</summary>
        [JsonPropertyName("answers")]
        public List<string> Answers { get; set; } = new List<string>();

        /// <summary>Correct answer as lowercase string.</summary>
        [JsonPropertyName("correctAnswer")]
        public string CorrectAnswer { get; set; } = string.Empty;

        /// <summary>List of subject areas as strings.</summary>
        [JsonPropertyName("subject")]
        public List<string> Subject { get; set; } = new List<string>();

        /// <summary>Difficulty level as lowercase string.</summary>
        [JsonPropertyName("difficulty")]
        public string Difficulty { get; set; } = string.Empty;

        /// <summary>List of product tests as strings (NavyASTBTests, AirForceASTBTests, etc.).</summary>
        [JsonPropertyName("relatedProduct")]
        public List<string> RelatedProduct { get; set; } = new List<string>();

        /// <summary>Detailed explanation (optional).</summary>
        [JsonPropertyName("explanation")]
        public string? Explanation { get; set; }

        /// <summary>Related question name (optional).</summary>
        [JsonPropertyName("relatedQuestion")]
        public string? RelatedQuestion { get; set; }

        /// <summary>More specific subject/subcategory within the broader topic
        /// <para>Example: "math" category might have subcategories like
        /// percentages, algebra, geometry, calculus, fractions, etc.</para></summary>
        [JsonPropertyName("relatedQuestionSubcategory")]
        public string? RelatedQuestionSubcategory { get; set; }

        /// <summary>
        /// Converts this JSON model to a TestQuestion object.
        /// </summary>
        /// <returns>A TestQuestion instance.</returns>
        public TestQuestion ToTestQuestion()
        {
            // Copies the answer list so later edits to this JSON object do not change the
            // question.
            var question = new TestQuestion
            {
                QuestionText = QuestionText,
                Explanation = Explanation,
                Answers = new List<string>(Answers),
                RelatedQuestionSubcategory = RelatedQuestionSubcategory
            };

            // Parse correct answer
            question.CorrectAnswer = CorrectAnswer.ToLowerInvariant() switch
            {
                "answera" => QuadeLia.Models.CorrectAnswer.AnswerA,
                "answerb" => QuadeLia.Models.CorrectAnswer.AnswerB,
                "answerc" => QuadeLia.Models.CorrectAnswer.AnswerC,
                "answerd" => QuadeLia.Models.CorrectAnswer.AnswerD,
                _ => QuadeLia.Models.CorrectAnswer.AnswerA
            };

            // Parse difficulty
            question.Difficulty = Difficulty.ToLowerInvariant() switch
            {
                "easy" => QuestionDifficulty.Easy,
                "moderate" => QuestionDifficulty.Moderate,
                "hard" => QuestionDifficulty.Hard,
                "veryhard" => QuestionDifficulty.VeryHard,
                _ => QuestionDifficulty.Easy
            };

            // Parse subjects
            foreach (string subjectStr in Subject)
            {
                // Case-insensitive parse; unknown subject names are skipped silently, so a bad
                // entry only shortens the list.
                if (Enum.TryParse<TestSubject>(subjectStr, true, out TestSubject testSubject))
                {
                    question.Subject.Add(testSubject);
                }
            }

            // Parse products
            foreach (string productStr in RelatedProduct)
            {
                // Unrecognized product names are dropped the same way rather than failing the
                // whole question.
                if (Enum.TryParse<ProductTests>(productStr, true, out ProductTests product))
                {
                    question.RelatedProduct.Add(product);
                }
            }
            // A missing or unknown lesson name leaves RelatedQuestion null instead of throwing.
            if (!string.IsNullOrEmpty(RelatedQuestion) &&
                Enum.TryParse(RelatedQuestion, true, out TestQuestionRelatedLesson relatedQuestion))
            {
                question.RelatedQuestion = relatedQuestion;
            }

            // The cloud ID is always cleared, because a freshly parsed question has no backing
            // record.
            question.TestQuestionID = string.Empty;

            return question;
        }
    }
}
