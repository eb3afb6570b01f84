using System;
using System.Collections.Generic;
using System.Linq;

namespace QuadeLia.Models
{
    /// <summary>
    /// Model representing a test question for the ASTB pool.
    /// This model matches the JSON template used by the AI Assistant.
    /// </summary>
    public class TestQuestion
    {
        /// <summary>
        /// Unique identifier for the question (auto-generated when saved).
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();

        /// <summary>
        /// The question text.
        /// </summary>
        public string QuestionText { get; set; }= string.Empty;

        /// <summary>
        /// The list of answer choices (typically 4 answers).
        /// </summary>
        public List<string> Answers { get; set; }= new List<string>();

        /// <summary>
        /// Rich multiple-choice options. Populated when options contain media or
        /// title/explanation in addition to plain legacy text answers.
        /// </summary>
        public List<TestAnswerOption> AnswerOptions { get; set; } = new List<TestAnswerOption>();

        /// <summary>
        /// The correct answer identifier (AnswerA, AnswerB, AnswerC, or AnswerD).
        /// </summary>
        public CorrectAnswer CorrectAnswer { get; set; }

        /// <summary>
        /// List of knowledge areas this question covers.
        /// </summary>
        public List<TestSubject> Subject { get; set; } = new List<TestSubject>();

        /// <summary>
        /// Difficulty level of the question.
        /// </summary>
        public QuestionDifficulty Difficulty { get; set; }

        /// <summary>
        /// Which aviation products can use this question.
        /// </summary>
        public List<ProductTests> RelatedProduct { get; set; } = new List<ProductTests>();

        /// <summary>
        /// Detailed explanation of why the correct answer is right.
        /// </summary>
        public string? Explanation { get; set; }

        /// <summary>
        /// List of software capabilities required to answer this question.
        /// Helps filter questions based on available features.
        /// Examples: "audio_playback", "numeric_pad", "image_display"
        /// </summary>
        public List<string>? RequiredCapabilities { get; set; }

        /// <summary>
        /// If not null, then this question is related to the specified lesson.
        /// </summary>
        public TestQuestionRelatedLesson? RelatedQuestion { get; set; }

        /// <summary>
        /// The source of the question (AI-generated, Human-made, or From-Pool).
        /// </summary>
        /// <remarks>
        /// <para><b>Pool-based questions:</b></para>
        /// <list type="bullet">
        /// <item>Use the <see cref="QuestionSource.FromPool"/> value</item>
        /// <item>Are shown to free users (first 10 per test type, beginner-friendly)</item>
        /// </list>
        /// </remarks>
        public QuestionSource Source { get; set; }

        /// <summary>
        /// More specific subject/subcategory within the broader topic
        /// <para>Example: "math" category might have subcategories like
        /// percentages, algebra, geometry, calculus, fractions, etc.</para>
        /// </summary>
        public string? RelatedQuestionSubcategory { get; set; }

        /// <summary>
        /// Which test category this question is relevant to.
        /// Values are names of the static properties from the ASTBTests class.
        /// <para>For example, "RadioCommunicationsStaticName". "MathAndScienceStaticName", etc.</para>
        /// </summary>
        public string? RelatedQuestionCategory { get; set; }

        /// <summary>
        /// Backup database question ID linking to the corrisponding question in the Firebase Cloud Fire Store get from the server.
        /// </summary>
        public string TestQuestionID { get; set; }  = string.Empty;

        /// <summary>
        /// Parameterless constructor for deserialization.
        /// </summary>
        public TestQuestion()
        {
            // Repeats the property initializers, so every collection is non-null even when only
            // the constructor runs.
            Answers = new List<string>();
            AnswerOptions = new List<TestAnswerOption>();
            Subject = new List<TestSubject>();
            RelatedProduct = new List<ProductTests>();
            TestQuestionID = string.Empty;
        }

        /// <summary>
        /// Constructor to create a question with all parameters.
        /// </summary>
        /// <param name="questionText">The question text.</param>
        /// <param name="answers">List of answer choices.</param>
        /// <param name="correctAnswer">The correct answer identifier.</param>
        /// <param name="subject">Knowledge areas covered.</param>
        /// <param name="difficulty">Difficulty level.</param>
        /// <param name="relatedProduct">Related products.</param>
        /// <param name="explanation">Detailed explanation (optional).</param>
        public TestQuestion(
            string questionText,
            List<string> answers,
            CorrectAnswer correctAnswer,
            List<TestSubject> subject,
            QuestionDifficulty difficulty,
            List<ProductTests> relatedProduct,
            string? explanation = null)
        {
            // Null lists fall back to empty ones so later Add and Count calls never hit null; the
            // question text is stored as given.
            QuestionText = questionText;
            Answers = answers ?? new List<string>();
            CorrectAnswer = correctAnswer;
            Subject = subject ?? new List<TestSubject>();
            Difficulty = difficulty;
            RelatedProduct = relatedProduct ?? new List<ProductTests>();
            Explanation = explanation;
            TestQuestionID = string.Empty;
        }

        /// <summary>
        /// Gets the index of the correct answer (0-3).
        /// </summary>
        public int GetCorrectAnswerIndex()
        {
            // Any value outside A-D maps to -1, which callers treat as "no valid answer".
            return CorrectAnswer switch
            {
                CorrectAnswer.AnswerA => 0,
                CorrectAnswer.AnswerB => 1,
                CorrectAnswer.AnswerC => 2,
                CorrectAnswer.AnswerD => 3,
                _ => -1
            };
        }

        /// <summary>
        /// Gets the text of the correct answer.
        /// </summary>
        public string GetCorrectAnswerText()
        {
            // A valid letter can still point past the end of a short answer list; both bounds are
            // checked so that case returns empty text.
            int index = GetCorrectAnswerIndex();
            if (index >= 0 && index < Answers.Count)
                return Answers[index];
            return string.Empty;
        }

        /// <summary>
        /// Checks if a specific answer index is correct.
        /// </summary>
        public bool IsAnswerCorrect(int answerIndex)
        {
            // An invalid CorrectAnswer gives -1, so a real index of 0 or more never matches it.
            return answerIndex == GetCorrectAnswerIndex();
        }

        /// <summary>
        /// Returns a summary string of the question for debugging.
        /// </summary>
        public override string ToString()
        {
            // Caps the preview at 50 characters so short text does not throw; the ellipsis is
            // appended even when nothing was cut.
            return $"[{Difficulty}] {QuestionText.Substring(0, Math.Min(50, QuestionText.Length))}...";
        }
    }

    /// <summary>
    /// Local UI model for one multiple-choice option. Backward-compatible with old
    /// text-only options through Text; enhanced fields are optional.
    /// </summary>
    public sealed class TestAnswerOption
    {
        public string? Id { get; set; }
        public string Text { get; set; }
        public string? Image { get; set; }
        public string? Alignment { get; set; }
        public string? AnswerType { get; set; }

        /// <summary>
        /// Copies each field one to one; Text may come through null even though its type here is
        /// not nullable.
        /// </summary>
        internal static TestAnswerOption FromCloud(CloudAnswerOption answer) => new()
        {
            Id = answer.Id,
            Text = answer.Text,
            Image = answer.Image,
            Alignment = answer.Alignment,
            AnswerType = answer.AnswerType
        };
    }
}
