/*
 * Holds the classes that System.Text.Json binds a cloud question record into, and turns one record
 * into the app's TestQuestion. ToTestQuestion reads fields from Content and Metadata.Usage and
 * maps each one to an app enum or a cleaned string. When a value can't be mapped, it falls back to
 * a default. Answers are sorted by their a–d ids once, and that one ordered list gives the answer
 * texts, the answer options and the correct-answer index, so all three line up.
 * ResolveCorrectAnswer repeats the same ordering and lookup for callers that need only the correct
 * answer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuadeLia.Models
{
    /// <summary>
    /// Root of one deserialized question. The conversion below reads QuestionId, Content and
    /// Metadata.Usage; the remaining sections are kept as they were read.
    /// </summary>
    public class CloudTestQuestion
    {
        [JsonPropertyName("questionId")]
        public string QuestionId { get; set; } = string.Empty;

        [JsonPropertyName("metadata")]
        public CloudQuestionMetadata? Metadata { get; set; }

        /// <summary>
        /// Bound through a custom converter instead of the default string reader, so which JSON
        /// shapes are accepted here is decided by that converter.
        /// </summary>
        [JsonPropertyName("version")]
        [JsonConverter(typeof(QuadeLia.Services.LenientStringJsonConverter))]
        public string? Version { get; set; }

        /// <summary>
        /// Starts as a new instance, so a record that omits "content" still lets ToTestQuestion
        /// read Content members without a null check.
        /// </summary>
        [JsonPropertyName("content")]
        public CloudQuestionContent Content { get; set; } = new();

        [JsonPropertyName("classicIds")]
        public CloudClassicIdCollection? ClassicIds { get; set; }

        [JsonPropertyName("qualityMetrics")]
        public CloudQuestionQualityMetrics? QualityMetrics { get; set; }

        [JsonPropertyName("abTesting")]
        public CloudQuestionAbTesting? AbTesting { get; set; }

        [JsonPropertyName("performanceMetrics")]
        public CloudQuestionPerformanceMetrics? PerformanceMetrics { get; set; }

        /// <summary>
        /// Kept as the raw string; unlike the metadata timestamps, it is not parsed into a
        /// DateTime.
        /// </summary>
        [JsonPropertyName("uploadedAt")]
        public string? UploadedAt { get; set; }

        public TestQuestion ToTestQuestion()
        {
            // Uses Content.Subject when it has entries, otherwise subjects inferred from the id;
            // names MapSubject doesn't know are dropped. Example: id "q_math_17" with no subject
            // list gives ["mathKnowledgeSkills"], which maps to MathKnowledgeSkills.
            var subjects = (Content.Subject is { Count: > 0 }
                    ? Content.Subject
                    : InferSubjectsFromQuestionId(QuestionId))
                .Select(MapSubject)
                .Where(s => s.HasValue)
                .Select(s => s!.Value)
                .ToList();
            // Guarantees that Subject is never empty, even when every listed or inferred name
            // failed to map.
            if (subjects.Count == 0)
            {
                subjects.Add(TestSubject.MathKnowledgeSkills);
            }

            // An unknown or missing difficulty becomes the enum's zero value rather than null.
            var difficulty = MapDifficulty(Content.Difficulty) ?? default;

            // Texts and options are both projected from the same ordered list, so Answers[i],
            // AnswerOptions[i] and the correct-answer index all refer to the same choice.
            var orderedAnswers = OrderAnswers(Content.Answers);
            var answerTexts = orderedAnswers.Select(a => a.Text ?? string.Empty).ToList();
            var answerOptions = orderedAnswers.Select(TestAnswerOption.FromCloud).ToList();

            // When no correct answer can be resolved, the value -1 cast to CorrectAnswer is stored
            // instead of null.
            var correctAnswer = MapCorrectAnswer(Content.CorrectAnswer, orderedAnswers) ?? (CorrectAnswer)(-1);

            var products = ResolveRelatedProducts();

            // The lesson is derived from Category, while the category text itself is passed on
            // trimmed, or as null when blank.
            var relatedLesson = MapRelatedLesson(Content.Category);
            var subcategory = NormalizeSubcategory(Content.Subcategory);
            var category = string.IsNullOrWhiteSpace(Content.Category)
                ? null
                : Content.Category.Trim();

            return new TestQuestion
            {
                TestQuestionID = QuestionId ?? string.Empty,
                QuestionText = Content.QuestionText ?? string.Empty,
                Explanation = Content.Explanation?.Text,
                Answers = answerTexts,
                AnswerOptions = answerOptions,
                RequiredCapabilities = Content.RequiredCapabilities?.ToList(),
                CorrectAnswer = correctAnswer,
                Subject = subjects,
                Difficulty = difficulty,
                RelatedProduct = products,
                RelatedQuestion = relatedLesson,
                RelatedQuestionSubcategory = subcategory,
                RelatedQuestionCategory = category,
                Source = QuestionSource.Standard
            };
        }

        /// <summary>
        /// Metadata.Usage.StandardTests wins whenever it has any entries, even if none of them map.
        /// In that case the result goes straight to the ASTB default and does not fall back to
        /// Content.TargetProducts.
        /// </summary>
        private List<ProductTests> ResolveRelatedProducts()
        {
            var standardTests = Metadata?.Usage?.StandardTests;
            var fromStandard = standardTests is { Count: > 0 }
                ? MapProducts(standardTests)
                : MapProducts(Content.TargetProducts);

            if (fromStandard.Count == 0)
            {
                fromStandard.Add(ProductTests.ASTB);
            }

            return fromStandard;
        }

        /// <summary>
        /// Null input gives an empty list, and unknown strings are skipped. Duplicates are kept, so
        /// ["MST","RCT"] yields ASTB twice.
        /// </summary>
        private static List<ProductTests> MapProducts(List<string>? rawProducts)
        {
            if (rawProducts == null)
            {
                return new List<ProductTests>();
            }

            var mapped = new List<ProductTests>();
            foreach (var raw in rawProducts)
            {
                var product = MapProduct(raw);
                if (product.HasValue)
                {
                    mapped.Add(product.Value);
                }
            }

            return mapped;
        }

        /// <summary>
        /// Returns a new list in every case. If any id is blank, the original order is kept,
        /// because the sort keys would not describe every answer. Otherwise OrderBy's stable sort
        /// puts a–d first; unknown ids share key 99 and keep their relative order at the end.
        /// Example: ids "AnswerC", "A", "b" sort to A, b, AnswerC.
        /// </summary>
        private static List<CloudAnswerOption> OrderAnswers(List<CloudAnswerOption>? answers)
        {
            if (answers == null || answers.Count == 0)
            {
                return new List<CloudAnswerOption>();
            }

            if (answers.Any(a => string.IsNullOrWhiteSpace(a.Id)))
            {
                return new List<CloudAnswerOption>(answers);
            }

            return answers.OrderBy(a => AnswerSortOrder(a.Id)).ToList();
        }

        /// <summary>
        /// Sort key for an answer id after normalization. "AnswerD" and " d " both give 3, and
        /// anything outside a–d gives 99.
        /// </summary>
        private static int AnswerSortOrder(string? id)
        {
            var normalized = NormalizeAnswerId(id);
            return normalized switch
            {
                "a" => 0,
                "b" => 1,
                "c" => 2,
                "d" => 3,
                _ => 99
            };
        }

        /// <summary>
        /// Uses the same ordering and lookup as ToTestQuestion, but returns null instead of the -1
        /// sentinel. A null Content gives an empty answer list and a null raw value, so the result
        /// is null.
        /// </summary>
        internal CorrectAnswer? ResolveCorrectAnswer()
        {
            return MapCorrectAnswer(Content?.CorrectAnswer, OrderAnswers(Content?.Answers));
        }

        /// <summary>
        /// First looks for an answer whose normalized id equals the normalized raw value. If none
        /// matches, it reads a–d as a position. Example: ids "1".."4" and raw "C" find no id match,
        /// so the index falls back to 2 and the result is AnswerC. Any index past the list, or past
        /// the fourth answer, gives null. So an id "e" found at index 4 still returns null.
        /// </summary>
        private static CorrectAnswer? MapCorrectAnswer(
            string? raw,
            List<CloudAnswerOption> orderedAnswers)
        {
            var normalized = NormalizeAnswerId(raw);
            if (string.IsNullOrEmpty(normalized))
            {
                return null;
            }

            var index = orderedAnswers.FindIndex(a => NormalizeAnswerId(a.Id) == normalized);
            if (index < 0)
            {
                index = normalized switch
                {
                    "a" => 0,
                    "b" => 1,
                    "c" => 2,
                    "d" => 3,
                    _ => -1
                };
            }

            if (index < 0 || index >= orderedAnswers.Count)
            {
                return null;
            }

            return index switch
            {
                0 => CorrectAnswer.AnswerA,
                1 => CorrectAnswer.AnswerB,
                2 => CorrectAnswer.AnswerC,
                3 => CorrectAnswer.AnswerD,
                _ => null
            };
        }

        /// <summary>
        /// Trims and lowercases the id. Replace removes every occurrence of "answer", not only the
        /// leading one, so "AnswerB" becomes "b" and "answer" alone becomes empty.
        /// </summary>
        private static string NormalizeAnswerId(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return string.Empty;
            }

            var lower = raw.Trim().ToLowerInvariant();
            if (lower.StartsWith("answer", StringComparison.Ordinal))
            {
                lower = lower.Replace("answer", string.Empty);
            }

            return lower;
        }

        /// <summary>
        /// Accepts "veryhard" and "very-hard" as the same level. Other spellings, including "very
        /// hard", and null give null.
        /// </summary>
        private static QuestionDifficulty? MapDifficulty(string? raw)
        {
            return raw?.Trim().ToLowerInvariant() switch
            {
                "easy" => QuestionDifficulty.Easy,
                "moderate" => QuestionDifficulty.Moderate,
                "hard" => QuestionDifficulty.Hard,
                "veryhard" => QuestionDifficulty.VeryHard,
                "very-hard" => QuestionDifficulty.VeryHard,
                _ => null
            };
        }

        /// <summary>
        /// Compares whole lowercased names, so the camelCase names from
        /// InferSubjectsFromQuestionId, such as "readingComprehension", match once lowercased.
        /// </summary>
        private static TestSubject? MapSubject(string? raw)
        {
            var value = raw?.Trim().ToLowerInvariant();
            return value switch
            {
                "mathknowledgeskills" => TestSubject.MathKnowledgeSkills,
                "readingcomprehension" => TestSubject.ReadingComprehension,
                "mechanicalcomprehension" => TestSubject.MechanicalComprehension,
                "aviationandnauticalinformation" => TestSubject.AviationNauticalInformation,
                _ => null
            };
        }

        /// <summary>
        /// Matching ignores case because the value is uppercased first. The section codes ANIT,
        /// MST, MCT, RCT and OAR all collapse into ASTB.
        /// </summary>
        private static ProductTests? MapProduct(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return null;
            }

            return raw.Trim().ToUpperInvariant() switch
            {
                "ASTB" => ProductTests.ASTB,
                "ANIT" => ProductTests.ASTB,
                "MST" => ProductTests.ASTB,
                "MCT" => ProductTests.ASTB,
                "RCT" => ProductTests.ASTB,
                "OAR" => ProductTests.ASTB,
                "AFOQT" => ProductTests.AFOQT,
                "SIFT" => ProductTests.SIFT,
                "ALL" => ProductTests.ALL,
                _ => null
            };
        }

        /// <summary>
        /// The key has separators stripped first, so "Binary Numbers", "binary_numbers" and
        /// "binary-numbers" all reach "binarynumbers". Several aliases can lead to one lesson. A
        /// category of "easy" also maps, to OrderOfOperations. Anything else gives null.
        /// </summary>
        private static TestQuestionRelatedLesson? MapRelatedLesson(string? category)
        {
            if (string.IsNullOrWhiteSpace(category))
            {
                return null;
            }

            var key = NormalizeCategoryKey(category);
            return key switch
            {
                "algebra" or "basicoperations" => TestQuestionRelatedLesson.BasicOperations,
                "geometry" or "shapes" => TestQuestionRelatedLesson.Shapes,
                "fractions" => TestQuestionRelatedLesson.Fractions,
                "percentages" => TestQuestionRelatedLesson.Percentages,
                "exponents" => TestQuestionRelatedLesson.Exponents,
                "logarithms" => TestQuestionRelatedLesson.Logarithms,
                "matrices" or "matrix" => TestQuestionRelatedLesson.Matrices,
                "probability" => TestQuestionRelatedLesson.Probability,
                "interest" or "compoundinterest" => TestQuestionRelatedLesson.Interest,
                "angles" => TestQuestionRelatedLesson.Angles,
                "averages" => TestQuestionRelatedLesson.Averages,
                "binary" or "binarynumbers" => TestQuestionRelatedLesson.BinaryNumbers,
                "conjunction" => TestQuestionRelatedLesson.Conjunction,
                "eliminationsubstitution" => TestQuestionRelatedLesson.EliminationSubstitution,
                "orderofoperations" => TestQuestionRelatedLesson.OrderOfOperations,
                "quadraticequations" => TestQuestionRelatedLesson.QuadraticEquations,
                "radicals" or "propertyofradicals" => TestQuestionRelatedLesson.PropertyOfRadicals,
                "workrate" => TestQuestionRelatedLesson.WorkRateProblem,
                "timeprob" or "time" or "timeproblems" => TestQuestionRelatedLesson.TimeProblems,
                "distanceratetime" or "timedistance" or "distancerate" => TestQuestionRelatedLesson.DistanceRateTimeProblem,
                "patterns" => TestQuestionRelatedLesson.Patterns,
                "decimals" => TestQuestionRelatedLesson.Decimals,
                "trinomials" => TestQuestionRelatedLesson.Trinomials,
                "conversions" => TestQuestionRelatedLesson.Conversions,
                "scientificnotation" => TestQuestionRelatedLesson.ScientificNotation,
                "fluids" => TestQuestionRelatedLesson.Fluids,
                "forces" => TestQuestionRelatedLesson.Forces,
                "workenergypower" or "power" => TestQuestionRelatedLesson.WorkEnergyPower,
                "energy" => TestQuestionRelatedLesson.EnergySpectrum,
                "circuits" or "electricitycircuits" => TestQuestionRelatedLesson.Circuits,
                "magnetism" => TestQuestionRelatedLesson.Magnetism,
                "levers" or "lever" => TestQuestionRelatedLesson.Levers,
                "gears" => TestQuestionRelatedLesson.Gears,
                "pulleys" => TestQuestionRelatedLesson.PulleyWheelsCams,
                "ships" or "typesofvessels" => TestQuestionRelatedLesson.TypesOfVessels,
                "advancedaero" or "advancedaerodynamicspropeller" => TestQuestionRelatedLesson.AdvancedAerodynamicsPropeller,
                "history" or "importantdatesandhistoricalfigures" => TestQuestionRelatedLesson.ImportantDatesAndHistoricalFigures,
                "enlistedrates" => TestQuestionRelatedLesson.EnlistedRates,
                "airspeeds" => TestQuestionRelatedLesson.Airspeeds,
                "basicnavigation" or "navigation" => TestQuestionRelatedLesson.BasicNavigation,
                "typesofairspace" or "airspace" => TestQuestionRelatedLesson.TypesOfAirspace,
                "navyranksprotocol" or "rulesandregulations" => TestQuestionRelatedLesson.NavyRanksProtocol,
                "atmospherics" => TestQuestionRelatedLesson.Atmospherics,
                "airportsignsmarkings" => TestQuestionRelatedLesson.AirportMarkings,
                "lostcommslightsignals" => TestQuestionRelatedLesson.LostCommLightSignals,
                "aircraftmajorcomponents" => TestQuestionRelatedLesson.FixedWingMajorComponents,
                "aerodynamics" => TestQuestionRelatedLesson.FixedWingAerodynamicForces,
                "aircraftcontrols" => TestQuestionRelatedLesson.FixedWingControlSurfacesAxis,
                "easy" => TestQuestionRelatedLesson.OrderOfOperations,
                _ => null
            };
        }

        /// <summary>
        /// Removes only underscores, hyphens, slashes and spaces. Other characters, such as tabs or
        /// "&amp;", stay in the key and will stop a match.
        /// </summary>
        private static string NormalizeCategoryKey(string category)
        {
            if (string.IsNullOrWhiteSpace(category))
            {
                return string.Empty;
            }

            return category.Trim()
                .ToLowerInvariant()
                .Replace("_", string.Empty)
                .Replace("-", string.Empty)
                .Replace("/", string.Empty)
                .Replace(" ", string.Empty);
        }

        /// <summary>
        /// Case-insensitive placeholder values become null, and any other value is returned trimmed
        /// with its original casing. Example: " General " gives null, while " Ratios " gives
        /// "Ratios".
        /// </summary>
        private static string? NormalizeSubcategory(string? subcategory)
        {
            if (string.IsNullOrWhiteSpace(subcategory))
            {
                return null;
            }

            var trimmed = subcategory.Trim();
            var lower = trimmed.ToLowerInvariant();
            if (lower == "general" || lower == "none" || lower == "unknown" || lower == "n/a" || lower == "na")
            {
                return null;
            }

            return trimmed;
        }

        /// <summary>
        /// Splits on underscores, dropping empty pieces, and looks only at the second piece. For
        /// example, "q__mct_5" splits to ["q","mct","5"] and gives mechanicalComprehension. An id
        /// with fewer than two pieces, or an unknown code, gives an empty list.
        /// </summary>
        private static List<string> InferSubjectsFromQuestionId(string? questionId)
        {
            if (string.IsNullOrWhiteSpace(questionId))
            {
                return new List<string>();
            }

            var segments = questionId.Split('_', StringSplitOptions.RemoveEmptyEntries);
            if (segments.Length < 2)
            {
                return new List<string>();
            }

            return segments[1].ToLowerInvariant() switch
            {
                "math" => new List<string> { "mathKnowledgeSkills" },
                "anit" => new List<string> { "aviationAndNauticalInformation" },
                "mct" => new List<string> { "mechanicalComprehension" },
                "rct" => new List<string> { "readingComprehension" },
                _ => new List<string>()
            };
        }
    }

    /// <summary>
    /// ToTestQuestion reads the text, answers, correct answer, explanation text, difficulty,
    /// subject, category, subcategory, required capabilities and target products from this object.
    /// </summary>
    public class CloudQuestionContent
    {
        [JsonPropertyName("questionText")]
        public string? QuestionText { get; set; }

        [JsonPropertyName("answers")]
        public List<CloudAnswerOption>? Answers { get; set; }

        [JsonPropertyName("correctAnswer")]
        public string? CorrectAnswer { get; set; }

        [JsonPropertyName("explanation")]
        public CloudQuestionExplanation? Explanation { get; set; }

        [JsonPropertyName("difficulty")]
        public string? Difficulty { get; set; }

        [JsonPropertyName("subject")]
        public List<string>? Subject { get; set; }

        [JsonPropertyName("category")]
        public string? Category { get; set; }

        [JsonPropertyName("subcategory")]
        public string? Subcategory { get; set; }

        [JsonPropertyName("questionImage")]
        public string? QuestionImage { get; set; }

        [JsonPropertyName("specialTags")]
        public List<string>? SpecialTags { get; set; }

        [JsonPropertyName("learningObjective")]
        public string? LearningObjective { get; set; }

        [JsonPropertyName("requiredCapabilities")]
        public List<string>? RequiredCapabilities { get; set; }

        [JsonPropertyName("relatedLessons")]
        public List<string>? RelatedLessons { get; set; }

        [JsonPropertyName("targetProducts")]
        public List<string>? TargetProducts { get; set; }

        [JsonPropertyName("platformSupport")]
        public CloudQuestionPlatformSupport? PlatformSupport { get; set; }

        [JsonPropertyName("contentVariants")]
        public Dictionary<string, CloudQuestionContentVariant>? ContentVariants { get; set; }
    }

    /// <summary>
    /// Id drives both answer ordering and correct-answer matching, and it may be a bare letter or
    /// prefixed with "answer". A null Text becomes an empty string in the converted question.
    /// </summary>
    public class CloudAnswerOption
    {
        [JsonPropertyName("id")]
        public string? Id { get; set; }

        [JsonPropertyName("text")]
        public string? Text { get; set; }

        [JsonPropertyName("image")]
        public string? Image { get; set; }

        [JsonPropertyName("alignment")]
        public string? Alignment { get; set; }

        [JsonPropertyName("answerType")]
        public string? AnswerType { get; set; }
    }

    public class CloudQuestionExplanation
    {
        [JsonPropertyName("text")]
        public string? Text { get; set; }

        [JsonPropertyName("image")]
        public string? Image { get; set; }
    }

    /// <summary>
    /// One variant of the question content, stored under its own key in ContentVariants.
    /// </summary>
    public class CloudQuestionContentVariant
    {
        [JsonPropertyName("questionTextOverride")]
        public string? QuestionTextOverride { get; set; }

        [JsonPropertyName("imageReplacements")]
        public Dictionary<string, string>? ImageReplacements { get; set; }

        [JsonPropertyName("specialTagsOverride")]
        public List<string>? SpecialTagsOverride { get; set; }
    }

    /// <summary>
    /// Usage.StandardTests is read during conversion and takes priority over
    /// Content.TargetProducts.
    /// </summary>
    public class CloudQuestionMetadata
    {
        [JsonPropertyName("createdAt")]
        public DateTime? CreatedAt { get; set; }

        [JsonPropertyName("createdBy")]
        public string? CreatedBy { get; set; }

        [JsonPropertyName("lastModifiedAt")]
        public DateTime? LastModifiedAt { get; set; }

        [JsonPropertyName("lastModifiedBy")]
        public string? LastModifiedBy { get; set; }

        [JsonPropertyName("tags")]
        public List<string>? Tags { get; set; }

        [JsonPropertyName("approvalStatus")]
        public string? ApprovalStatus { get; set; }

        [JsonPropertyName("usage")]
        public CloudQuestionUsage? Usage { get; set; }
    }

    /// <summary>
    /// Values in StandardTests go through the same product-code mapping as Content.TargetProducts.
    /// </summary>
    public class CloudQuestionUsage
    {
        [JsonPropertyName("standardTests")]
        public List<string>? StandardTests { get; set; }

        [JsonPropertyName("customTests")]
        public List<string>? CustomTests { get; set; }

        [JsonPropertyName("lastUsed")]
        public DateTime? LastUsed { get; set; }

        [JsonPropertyName("totalAttempts")]
        public int? TotalAttempts { get; set; }
    }

    public class CloudQuestionPlatformSupport
    {
        [JsonPropertyName("supportedPlatforms")]
        public List<string>? SupportedPlatforms { get; set; }

        [JsonPropertyName("primaryPlatform")]
        public string? PrimaryPlatform { get; set; }

        [JsonPropertyName("platformRequirements")]
        public Dictionary<string, CloudQuestionPlatformRequirement>? PlatformRequirements { get; set; }

        [JsonPropertyName("fallbackStrategy")]
        public string? FallbackStrategy { get; set; }
    }

    public class CloudQuestionPlatformRequirement
    {
        [JsonPropertyName("minimumVersion")]
        public string? MinimumVersion { get; set; }

        [JsonPropertyName("requiredFeatures")]
        public List<string>? RequiredFeatures { get; set; }

        [JsonPropertyName("performanceLevel")]
        public string? PerformanceLevel { get; set; }
    }

    /// <summary>
    /// The JSON names use this exact casing, and default System.Text.Json matching is
    /// case-sensitive unless the serializer options say otherwise.
    /// </summary>
    public class CloudClassicIdCollection
    {
        [JsonPropertyName("iOS")]
        public string? IOS { get; set; }

        [JsonPropertyName("macOS")]
        public string? MacOS { get; set; }

        [JsonPropertyName("android")]
        public string? Android { get; set; }
    }

    public class CloudQuestionQualityMetrics
    {
        [JsonPropertyName("qualityScore")]
        public double? QualityScore { get; set; }

        /// <summary>
        /// Values stay as raw JsonElement, so each flag category can hold any JSON shape without a
        /// typed model.
        /// </summary>
        [JsonPropertyName("flagCategories")]
        public Dictionary<string, JsonElement>? FlagCategories { get; set; }

        [JsonPropertyName("flagCount")]
        public int? FlagCount { get; set; }

        [JsonPropertyName("lastReviewed")]
        public DateTime? LastReviewed { get; set; }
    }

    public class CloudQuestionAbTesting
    {
        [JsonPropertyName("currentExperiment")]
        public string? CurrentExperiment { get; set; }

        [JsonPropertyName("pastExperiments")]
        public List<string>? PastExperiments { get; set; }
    }

    public class CloudQuestionPerformanceMetrics
    {
        [JsonPropertyName("accuracy")]
        public double? Accuracy { get; set; }

        [JsonPropertyName("averageTimeSeconds")]
        public double? AverageTimeSeconds { get; set; }

        [JsonPropertyName("difficultyIndex")]
        public double? DifficultyIndex { get; set; }

        [JsonPropertyName("discriminationIndex")]
        public double? DiscriminationIndex { get; set; }

        /// <summary>
        /// Kept as raw JsonElement per key, so any JSON shape the analysis uses is carried through
        /// unparsed.
        /// </summary>
        [JsonPropertyName("distractorAnalysis")]
        public Dictionary<string, JsonElement>? DistractorAnalysis { get; set; }
    }
}
