using QuadeLia.Services;
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuadeLia.Models
{
    /// <summary>
    /// Difficulty levels for test questions
    /// </summary>
    public enum QuestionDifficulty
    {
        /// <summary>
        /// Basic level questions - introductory content
        /// </summary>
        Easy,

        /// <summary>
        /// Intermediate questions - requires solid understanding
        /// </summary>
        Moderate,

        /// <summary>
        /// Require advanced knowledge or multiple concept integration
        /// </summary>
        Hard,

        /// <summary>
        /// Expert level - complex scenarios or deep technical knowledge
        /// </summary>
        VeryHard
    }

    /// <summary>
    /// Subject area that a question addresses
    /// </summary>
    public enum TestSubject
    {
        /// <summary>
        /// Radio communications, frequencies, and protocols
        /// </summary>
        RadioCommunications,

        /// <summary>
        /// Aviation regulations, FAR/AIM compliance, and procedures
        /// </summary>
        AviationRegulations,

        /// <summary>
        /// Equipment operation, troubleshooting, and maintenance
        /// </summary>
        EquipmentOperation,

        /// <summary>
        /// Tactical procedures, battle tactics, and mission planning
        /// </summary>
        TacticalProcedures,

        /// <summary>
        /// Maritime operations, naval procedures, and communications
        /// </summary>
        MaritimeOperations,
        /// <summary>
        /// Members without doc comments are still valid subjects for JSON parsing, which matches
        /// names case-insensitively.
        /// </summary>
        GeneralOperations,
        AbstractReasoning,
        ATCCommunications
    }

    /// <summary>
    /// Source of the question (AI-generated, Human-made, or From-Pool)
    /// </summary>
    /// <remarks>
    /// <para><b>Pool-based questions:</b></para>
    /// <list type="bullet">
    /// <item>Use the <see cref="FromPool"/> value</item>
    /// <item>Are shown to free users (first 10 per test type, beginner-friendly)</item>
    /// </list>
    /// </remarks>
    public enum QuestionSource
    {
        /// <summary>
        /// Generated using the AI Assistant
        /// </summary>
        AI,

        /// <summary>
        /// Created by human experts and instructors
        /// </summary>
        Human,

        /// <summary>
        /// Crafted specifically for the app
        /// </summary>
        CrafterBrinedorConsulting,

        //Questions pulled from the existing pool
        FromPool
    }

    /// <summary>
    /// Which lesson the question is related to (in ASTB Lessons folder).
    /// </summary>
    public enum TestQuestionRelatedLesson
    {
        /// <summary>
        /// JSON parsing maps these by name, so renaming a member stops stored names from resolving
        /// to it; near-duplicate names are separate values.
        /// </summary>
        ARITHMETIC_1_DECIMALS,
        ARITHMETIC_2_PRIME_NUMBERS,
        ARITHMETIC_2B_ORDER_OF_OPERATIONS,
        ARITHMETIC_2C_FRACTIONS,
        ARITHMETIC_2D_RATIOS,
        ARITHMETIC_2E_DECIMALS_MULTIPLY_AND_DIVIDE,
        ARITHMETIC_2F_FRACTIONS_MULTIPLY_AND_DIVIDE,
        ARITHMETIC_3_SET_ALGEBRA,
        ARITHMETIC_3_VENN_DIAGRAM,
        ARITHMETIC_3B_SET_THEORY,
        ARITHMETIC_4_COUNTING_AND_ADDING,
        ARITHMETIC_5_BASIC_ALGEBRA,
        ARITHMETIC_5B_LINEAR_EQUATION,
        ARITHMETIC_6_GEOMETRY,
        ARITHMETIC_7_SIMILAR_TRIANGLES_AND_PYTHAGOREAN_THEOREM,
        ARITHMETIC_8_PERCENTAGES,
        ARITHMETIC_9_TABLES__CHARTS,
        ARITHMETIC_10_INTEREST_CALCULATIONS_ANNUAL_FREQUENT_COMPOUNDING,
        ARITHMETIC_11_MILEAGE__TRAVEL_TIME,
        ARITHMETIC_11_TRAIN_TRAVEL_RELATIVE_DISTANCE,
        ARITHMETIC_11_2_AVIATION_FUEL,
        ARITHMETIC_11_DEW_POINT_AND_CLOUD_BASE,
        ARITHMETIC_12_TEMPERATURE_CONVERSION,
        ARITHMETIC_13_LONG_DIVISION,
        ARITHMETIC_14_MULTIPLICATION,
        ARITHMETIC_15_FRACTION_TO_PERCENT,
        ARITHMETIC_16_TIME_CALCULATION,
        ARITHMETIC_17_SCIENTIFIC_NOTATION,
        ARITHMETIC_18_AVERAGES,
        ARITHMETIC_18_AVERAGE,
        ARITHMETIC_19_MEASUREMENT_CONVERSION,
        ARITHMETIC_19_MEASUREMENT,
        ARITHMETIC_20_RATES,
        ARITHMETIC_20_RATE_WITH_ACCELERATION,
        ARITHMETIC_21_COSTS_AND_PROFITS_BUYING_AND_SELLING,
        ARITHMETIC_21_UNIT_PRICE_DETERMINATION,
        ARITHMETIC_22_VECTORS,
        ARITHMETIC_23_ALTITUDE_MILITARY_AND_CIVILIAN_PILOTS,
        ARITHMETIC_23_ALTITUDE_TIME_FOR_ASCENT,
        ARITHMETIC_25_SAUCER_SLED_SPEED,
        ARITHMETIC_25_SPEED_VARIABLE_COORDINATE_USING_SLOPE,
        ARITHMETIC_26_PERCENTAGE_INCREASE_DECREASE,
        ARITHMETIC_27_MASS_BUOYANCY,
        ARITHMETIC_28_RATE_OF_CHANGE,
        ARITHMETIC_28_RATE_OF_CHANGE_QUICK,
        ARITHMETIC_29_VOLUME_USING_METER,
        ARITHMETIC_30_CONSUMPTION_RATE,
        ARITHMETIC_30_SCENARIO_D,
        ARITHMETIC_31_COMBINED_MACHINES_FUEL_REFILING_RATE,
        ARITHMETIC_32_MOLECULE_UNIT,
        ARITHMETIC_32_MOLES_UNIT,
        ARITHMETIC_33_LEAF_AND_CAULIFLOWER_REPRODUCTION,
        ARITHMETIC_33_POPULATION_GROWTH,
        ARITHMETIC_34_LINEAR_PROGRAMMING,
        ARITHMETIC_35_POWER_OF_MACHINES_RELATIVE_TIME_OF_COMPLETION,
        ARITHMETIC_35_WORK_TIME_PIE_CHART,
        ARITHMETIC_37_ADVANCED_BUSINESS_LOGIC,
        READING_1_DEFINITION_BY_CONTEXT,
        READING_3_ANALOGIES,
        READING_5_PASSAGE_BASED_QUESTIONS,
        READING_6_CONTEXTUAL_FIGURE_OF_SPEECH,
        READING_8_STRUCTURAL_GRAMMAR_DEFINITION,
        MECHANICAL_COMPREHENSION_23_SOUND_WAVES_ALTITUDE_AND_TEMPERATURE,
        MECHANICAL_COMPREHENSION_29_SATURATED_AIR_WATER,
        MECHANICAL_COMPREHENSION_32_BOURDON_TUBE_PRESSURE_GAGE,
        MECHANICAL_COMPREHENSION_34_PHOTOELECTRIC_ALARM_TRIP,
        MECHANICAL_COMPREHENSION_47_JET_SPOUTING_FROM_LARGE_TANK
    }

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
