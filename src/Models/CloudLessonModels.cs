/*
 * Plain data classes mapping a nested JSON lesson document for System.Text.Json.
 * CloudLessonDocument is the root: it holds one content block, a list of review questions,
 * approval metadata and quality metrics. CloudLessonOrdering is a separate document that holds a
 * list of lesson IDs. Most members are nullable, so a field missing from the JSON stays null and
 * callers must check before use. None of the classes has logic of its own; custom converters are
 * attached only to the two Version properties and to the answer list.
 */
using System.Text.Json.Serialization;

namespace QuadeLia.Models
{
    /// <summary>
    /// Cloud lesson document structure
    /// </summary>
    public class CloudLessonDocument
    {
        public string? LessonId { get; set; }
        
        /// <summary>
        /// System.Text.Json reads and writes this property through LenientStringJsonConverter
        /// instead of the default string handling, so that converter decides which JSON tokens are
        /// accepted here.
        /// </summary>
        [JsonConverter(typeof(QuadeLia.Services.LenientStringJsonConverter))]
        public string? Version { get; set; }
        public CloudLessonContent? Content { get; set; }
        public List<CloudReviewQuestion>? ReviewQuestions { get; set; }
        public CloudLessonMetadata? Metadata { get; set; }
        public CloudLessonQualityMetrics? QualityMetrics { get; set; }
        public DateTime? UploadedAt { get; set; }
    }

    /// <summary>
    /// Content variant for platform-specific lesson content
    /// </summary>
    public class CloudLessonContentVariant
    {
        public string? LessonTextOverride { get; set; }
        /// <summary>
        /// The dictionary itself may be null, which is distinct from an empty map.
        /// </summary>
        public Dictionary<string, string>? ImageReplacements { get; set; }
        public List<string>? SpecialTagsOverride { get; set; }
    }

    /// <summary>
    /// Platform support information for lessons
    /// </summary>
    public class CloudLessonPlatformSupport
    {
        public List<string>? SupportedPlatforms { get; set; }
        public string? PrimaryPlatform { get; set; }
        /// <summary>
        /// Keyed by string; each value carries a minimum version, required features and a
        /// performance level.
        /// </summary>
        public Dictionary<string, CloudLessonPlatformRequirement>? PlatformRequirements { get; set; }
        public string? FallbackStrategy { get; set; }
    }

    /// <summary>
    /// Platform requirement details
    /// </summary>
    public class CloudLessonPlatformRequirement
    {
        public string? MinimumVersion { get; set; }
        public List<string>? RequiredFeatures { get; set; }
        public string? PerformanceLevel { get; set; }
    }

    /// <summary>
    /// Cloud lesson structure for Firestore storage
    /// </summary>
    public class CloudLessonContent
    {
        public string? Subject { get; set; }
        public string? Difficulty { get; set; }
        public List<string>? Prerequisites { get; set; }
        public string? LessonTitle { get; set; }
        public string? LessonText { get; set; }
        /// <summary>
        /// The JSON key has to match this exact spelling unless the serializer options map names
        /// differently.
        /// </summary>
        public string? AbreviatedLessonTitle { get; set; }
        public List<string>? LearningObjectives { get; set; }
        public List<string>? KeyTerms { get; set; }
        public List<string>? SpecialTags { get; set; }
        public string? Category { get; set; }
        /// <summary>
        /// Null means the value was not set, which is not the same as zero; the code gives no unit.
        /// </summary>
        public int? EstimatedDuration { get; set; }
        public List<string>? TargetProducts { get; set; }
        public CloudLessonPlatformSupport? PlatformSupport { get; set; }
        /// <summary>
        /// Keyed by string; each variant can override the lesson text, image replacements and
        /// special tags of this content.
        /// </summary>
        public Dictionary<string, CloudLessonContentVariant>? ContentVariants { get; set; }
    }

    /// <summary>
    /// Review question structure in cloud document
    /// </summary>
    public class CloudReviewQuestion
    {
        public string? QuestionId { get; set; }
        public string? QuestionText { get; set; }
        /// <summary>
        /// The answer list is deserialized by ReviewQuestionAnswerListConverter rather than by the
        /// default list handling.
        /// </summary>
        [JsonConverter(typeof(ReviewQuestionAnswerListConverter))]
        public List<ReviewQuestionAnswer>? Answers { get; set; }
        /// <summary>
        /// Stored as a separate string; nothing in these classes ties it to an entry in Answers.
        /// </summary>
        public string? CorrectAnswer { get; set; }
        public string? Explanation { get; set; }
        public CloudLessonQuestionPerformanceMetrics? PerformanceMetrics { get; set; }
    }

    /// <summary>
    /// Question performance metrics
    /// </summary>
    public class CloudLessonQuestionPerformanceMetrics
    {
        /// <summary>
        /// These metrics are not nullable, so a missing field deserializes to 0 and can't be told
        /// apart from a real zero.
        /// </summary>
        public int AttemptCount { get; set; }
        public double AverageTimeSeconds { get; set; }
        public double Accuracy { get; set; }
        public DateTime? LastCalculated { get; set; }
    }

    /// <summary>
    /// Metadata for approval workflow and change tracking
    /// </summary>
    public class CloudLessonMetadata
    {
        public string? ApprovalStatus { get; set; }
        public DateTime? CreatedAt { get; set; }
        public string? LastModifiedBy { get; set; }
        public string? CreatedBy { get; set; }
        public string? ApprovedBy { get; set; }
        public DateTime? LastModifiedAt { get; set; }
        public List<CloudLessonChangeHistory>? ChangeHistory { get; set; }
    }

    /// <summary>
    /// Change history entry
    /// </summary>
    public class CloudLessonChangeHistory
    {
        public string? Author { get; set; }
        public DateTime? Timestamp { get; set; }
        
        /// <summary>
        /// Uses the same lenient converter as CloudLessonDocument.Version.
        /// </summary>
        [JsonConverter(typeof(QuadeLia.Services.LenientStringJsonConverter))]
        public string? Version { get; set; }
        public string? Changes { get; set; }
    }

    /// <summary>
    /// Lesson quality metrics
    /// </summary>
    public class CloudLessonQualityMetrics
    {
        /// <summary>
        /// As with the question metrics, absent values read as 0 rather than null.
        /// </summary>
        public double AverageRating { get; set; }
        public double PerformanceScore { get; set; }
        public double CompletionRate { get; set; }
        public int FlagCount { get; set; }
    }

    /// <summary>
    /// Lesson ordering document
    /// </summary>
    public class CloudLessonOrdering
    {
        /// <summary>
        /// Count is stored on its own, and nothing here keeps it equal to the length of LessonIds.
        /// </summary>
        public int Count { get; set; }
        public List<string>? LessonIds { get; set; }
        public string? Subject { get; set; }
        public DateTime? LastModified { get; set; }
        public DateTime? CreatedAt { get; set; }
    }
}
