/*
 * Defines the unified sync records for lessons, academic tests, DLT and TI results, plus their
 * shared sync metadata. Each record has a ToFirestoreDictionary method that flattens it into
 * string-keyed values for a Firestore document. Nested objects are serialized through their own
 * ToFirestoreDictionary, so every record embeds its SyncMetadata as a sub-map, and academic tests
 * embed a list of subject maps. Dates pass through ProgressSyncModelHelpers.ToUtcDateTime, null
 * strings become empty strings, and optional values are left out rather than written as null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuadeLia.Services;


// SyncMetadata
public sealed class SyncMetadata
{
    /// <summary>
    /// Builds the syncMetadata sub-map that every record here embeds. SourcePlatform is written as
    /// its enum member name, for example "Windows".
    /// </summary>
    public Dictionary<string, object> ToFirestoreDictionary()
    {
        var dictionary = new Dictionary<string, object>
        {
            ["createdAt"] = ProgressSyncModelHelpers.ToUtcDateTime(CreatedAt),
            ["modifiedAt"] = ProgressSyncModelHelpers.ToUtcDateTime(ModifiedAt),
            ["sourceDeviceId"] = SourceDeviceId ?? string.Empty,
            ["sourcePlatform"] = SourcePlatform.ToString(),
            ["version"] = Version
        };

        // syncedAt is omitted, not written as null, while the record has never been synced.
        if (SyncedAt is not null)
            dictionary["syncedAt"] = ProgressSyncModelHelpers.ToUtcDateTime(SyncedAt.Value);

        return dictionary;
    }

    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// ModifiedAt is the timestamp the DLT merge compares with the local CloudModifiedAtUtc to
    /// decide whether the remote copy was edited.
    /// </summary>
    public DateTime ModifiedAt { get; set; }

    public string SourceDeviceId { get; set; } = string.Empty;

    /// <summary>
    /// New metadata defaults to a Windows source at version 1 unless the caller sets otherwise.
    /// </summary>
    public SyncPlatform SourcePlatform { get; set; } = SyncPlatform.Windows;

    public int Version { get; set; } = 1;

    public DateTime? SyncedAt { get; set; }
}

// UnifiedLessonProgress
public sealed class UnifiedLessonProgress
{
    /// <summary>
    /// The lesson Id is written under both documentId and id, so readers of either key see the same
    /// value.
    /// </summary>
    public Dictionary<string, object> ToFirestoreDictionary()
    {
        var dictionary = new Dictionary<string, object>
        {
            ["documentId"] = Id ?? string.Empty,
            ["id"] = Id ?? string.Empty,
            ["lessonTitle"] = LessonTitle ?? string.Empty,
            ["subject"] = Subject ?? string.Empty,
            ["completed"] = Completed,
            ["syncMetadata"] = SyncMetadata.ToFirestoreDictionary()
        };

        // completedAt appears only when a completion time exists, while Completed is always
        // written.
        if (CompletedAt is not null)
            dictionary["completedAt"] = ProgressSyncModelHelpers.ToUtcDateTime(CompletedAt.Value);

        return dictionary;
    }

    public string Id { get; set; } = string.Empty;

    public string LessonTitle { get; set; } = string.Empty;

    public string Subject { get; set; } = string.Empty;

    public bool Completed { get; set; }

    public DateTime? CompletedAt { get; set; }

    /// <summary>
    /// Initialized here so ToFirestoreDictionary can call into it without a null check.
    /// </summary>
    public SyncMetadata SyncMetadata { get; set; } = new();
}

// UnifiedAcademicTest
public sealed class UnifiedAcademicTest
{
    /// <summary>
    /// Flattens one academic test. The optional blocks below add a key only when it carries data,
    /// so an empty hash list and a null one both leave the key absent.
    /// </summary>
    public Dictionary<string, object> ToFirestoreDictionary()
    {
        var dictionary = new Dictionary<string, object>
        {
            ["documentId"] = DocumentId ?? string.Empty,
            ["testUUID"] = TestUUID.ToString(),
            ["testType"] = TestType ?? string.Empty,
            ["dateTaken"] = ProgressSyncModelHelpers.ToUtcDateTime(DateTaken),
            ["questionsAnswered"] = QuestionsAnswered,
            ["questionsCorrect"] = QuestionsCorrect,
            ["timeUsed"] = TimeUsed,
            ["averageTimeToAnswerQuestions"] = AverageTimeToAnswerQuestions,
            ["easyQuestionsIncorrect"] = EasyQuestionsIncorrect,
            ["moderateQuestionsIncorrect"] = ModerateQuestionsIncorrect,
            ["hardQuestionsIncorrect"] = HardQuestionsIncorrect,
            ["veryHardQuestionsIncorrect"] = VeryHardQuestionsIncorrect,
            ["easyQuestionsCorrect"] = EasyQuestionsCorrect,
            ["moderateQuestionsCorrect"] = ModerateQuestionsCorrect,
            ["hardQuestionsCorrect"] = HardQuestionsCorrect,
            ["veryHardQuestionsCorrect"] = VeryHardQuestionsCorrect,
            ["isMathTest"] = IsMathTest,
            ["isReadingTest"] = IsReadingTest,
            ["isMechanicalComp"] = IsMechanicalComp,
            ["isAviationNautical"] = IsAviationNautical,
            ["isFullASTB"] = IsFullASTB,
            ["isFullOAR"] = IsFullOAR,
            ["syncMetadata"] = SyncMetadata.ToFirestoreDictionary()
        };

        // A blank SharedUUID is skipped. Otherwise it is trimmed, so " abc " is stored as "abc".
        if (!string.IsNullOrWhiteSpace(SharedUUID))
            dictionary["sharedUUID"] = SharedUUID.Trim();

        if (CorrectlyAnsweredQuestionHashes is { Count: > 0 })
            dictionary["correctlyAnsweredQuestionHashes"] = CorrectlyAnsweredQuestionHashes;

        if (IncorrectlyAnsweredQuestionHashes is { Count: > 0 })
            dictionary["incorrectlyAnsweredQuestionHashes"] = IncorrectlyAnsweredQuestionHashes;

        // Each subject becomes its own map, which gives a list of dictionaries rather than the
        // objects themselves.
        if (SelectedSubjects is { Count: > 0 })
            dictionary["selectedSubjects"] = SelectedSubjects.Select(item => item.ToFirestoreDictionary()).ToList();

        if (QuestionAnswerTimes is { Count: > 0 })
            dictionary["questionAnswerTimes"] = QuestionAnswerTimes;

        return dictionary;
    }

    public string DocumentId { get; set; } = string.Empty;

    /// <summary>
    /// Serialized with Guid.ToString(), which gives the lowercase hyphenated form, unlike the
    /// upper-cased form the DLT and TI records write.
    /// </summary>
    public Guid TestUUID { get; set; }
    public string SharedUUID { get; set; } = string.Empty;
    public DateTime DateTaken { get; set; }

    public string TestType { get; set; } = string.Empty;

    public int QuestionsAnswered { get; set; }

    public int QuestionsCorrect { get; set; }

    public double TimeUsed { get; set; }

    public double AverageTimeToAnswerQuestions { get; set; }

    public int EasyQuestionsIncorrect { get; set; }

    public int ModerateQuestionsIncorrect { get; set; }

    public int HardQuestionsIncorrect { get; set; }

    public int VeryHardQuestionsIncorrect { get; set; }

    public int EasyQuestionsCorrect { get; set; }

    public int ModerateQuestionsCorrect { get; set; }

    public int HardQuestionsCorrect { get; set; }

    public int VeryHardQuestionsCorrect { get; set; }

    public bool IsMathTest { get; set; }

    public bool IsReadingTest { get; set; }

    public bool IsMechanicalComp { get; set; }

    public bool IsAviationNautical { get; set; }

    public bool IsFullASTB { get; set; }

    public bool IsFullOAR { get; set; }

    /// <summary>
    /// Null and empty lists are treated alike when serializing, and neither produces a key.
    /// </summary>
    public List<string>? CorrectlyAnsweredQuestionHashes { get; set; }

    public List<string>? IncorrectlyAnsweredQuestionHashes { get; set; }

    public List<UnifiedSelectedSubject>? SelectedSubjects { get; set; }

    public Dictionary<string, double>? QuestionAnswerTimes { get; set; }

    public SyncMetadata SyncMetadata { get; set; } = new();
}

/// <summary>
/// One subject chosen for an academic test, with question counts per difficulty. It is serialized
/// as one element of the selectedSubjects list.
/// </summary>
public sealed class UnifiedSelectedSubject
{
    public Dictionary<string, object> ToFirestoreDictionary()
    {
        var dictionary = new Dictionary<string, object>
        {
            ["lesson"] = Lesson ?? string.Empty,
            ["easyCount"] = EasyCount,
            ["moderateCount"] = ModerateCount,
            ["hardCount"] = HardCount,
            ["veryHardCount"] = VeryHardCount
        };

        // subcategory is added only when it has non-whitespace text.
        if (!string.IsNullOrWhiteSpace(Subcategory))
            dictionary["subcategory"] = Subcategory;

        return dictionary;
    }

    public string Lesson { get; set; } = string.Empty;

    public string? Subcategory { get; set; }

    public int EasyCount { get; set; }

    public int ModerateCount { get; set; }

    public int HardCount { get; set; }

    public int VeryHardCount { get; set; }
}

public sealed class UnifiedDLTData
{
    /// <summary>
    /// testUUID is upper-cased, matching the key form the local DLT merge builds for its
    /// comparisons.
    /// </summary>
    public Dictionary<string, object> ToFirestoreDictionary()
    {
        var dictionary = new Dictionary<string, object>
        {
            ["documentId"] = DocumentId ?? string.Empty,
            ["testUUID"] = TestUUID.ToString("D").ToUpperInvariant(),
            ["dateTaken"] = ProgressSyncModelHelpers.ToUtcDateTime(DateTaken),
            ["scorePercentage"] = ScorePercentage,
            ["targetsPlayedInEar"] = TargetsPlayedInEar,
            ["targetsRespondedToByUser"] = TargetsRespondedToByUser,
            ["targetEarInteger"] = TargetEarInteger,
            ["soundIntervalEasy"] = SoundIntervalEasy,
            ["isVoiceSpeedEasy"] = IsVoiceSpeedEasy,
            ["isVoiceSpeedSlow"] = IsVoiceSpeedSlow,
            ["timeUsed"] = TimeUsed,
            ["syncMetadata"] = SyncMetadata.ToFirestoreDictionary()
        };

        // soundInterval, trainingMode and fullModeData are optional, and each key is written only
        // when its value is present. A record with no full-mode data therefore has no fullModeData
        // key at all.
        if (SoundInterval is not null)
            dictionary["soundInterval"] = SoundInterval.Value;

        if (!string.IsNullOrWhiteSpace(TrainingMode))
            dictionary["trainingMode"] = TrainingMode;

        if (FullModeData is not null)
            dictionary["fullModeData"] = FullModeData;

        return dictionary;
    }

    public string DocumentId { get; set; } = string.Empty;

    public Guid TestUUID { get; set; }

    public DateTime DateTaken { get; set; }

    public double ScorePercentage { get; set; }

    public int TargetsPlayedInEar { get; set; }

    public int TargetsRespondedToByUser { get; set; }

    public int TargetEarInteger { get; set; }

    public bool SoundIntervalEasy { get; set; }

    public bool IsVoiceSpeedEasy { get; set; }

    public bool IsVoiceSpeedSlow { get; set; }

    public int TimeUsed { get; set; }

    public double? SoundInterval { get; set; }

    public string? TrainingMode { get; set; }

    /// <summary>
    /// A free-form map of full-mode results, stored as-is. The DLT merge checks whether the remote
    /// copy of this map decodes.
    /// </summary>
    public Dictionary<string, object>? FullModeData { get; set; }

    public SyncMetadata SyncMetadata { get; set; } = new();
}

/// <summary>
/// TI result record. Unlike the DLT record, it rounds the average reaction time and restricts which
/// training mode it writes.
/// </summary>
public sealed class UnifiedTIData
{
    public Dictionary<string, object> ToFirestoreDictionary()
    {
        // Rounds to two decimals with ties away from zero, so 0.125 becomes 0.13 where banker's
        // rounding would give 0.12. Only the serialized value is rounded, and the property keeps
        // full precision.
        var averageReactionTime = Math.Round(AverageReactionTime, 2, MidpointRounding.AwayFromZero);
        var dictionary = new Dictionary<string, object>
        {
            ["documentId"] = DocumentId ?? string.Empty,
            ["testUUID"] = TestUUID.ToString("D").ToUpperInvariant(),
            ["dateTaken"] = ProgressSyncModelHelpers.ToUtcDateTime(DateTaken),
            ["averageReactionTime"] = averageReactionTime,
            ["questionsAsked"] = QuestionsAsked,
            ["questionsAnsweredCorrectly"] = QuestionsAnsweredCorrectly,
            ["syncMetadata"] = SyncMetadata.ToFirestoreDictionary()
        };

        if (LearningModeUsed is not null)
            dictionary["learningModeUsed"] = LearningModeUsed.Value;
        // Only the full mode is written, normalized to lowercase, so "FULL" is stored as "full".
        // Any other mode, or null, leaves trainingMode out.
        if (string.Equals(TrainingMode, "full", StringComparison.OrdinalIgnoreCase))
            dictionary["trainingMode"] = "full";
        if (FullModeData is not null)
            dictionary["fullModeData"] = FullModeData;

        return dictionary;
    }

    public string DocumentId { get; set; } = string.Empty;

    public Guid TestUUID { get; set; }

    public DateTime DateTaken { get; set; }

    public double AverageReactionTime { get; set; }

    public int QuestionsAsked { get; set; }

    public int QuestionsAnsweredCorrectly { get; set; }

    public bool? LearningModeUsed { get; set; }

    public string? TrainingMode { get; set; }

    public Dictionary<string, object>? FullModeData { get; set; }

    /// <summary>
    /// ToFirestoreDictionary does not write SyncOriginPlatform, so this method never sends it to
    /// the cloud document.
    /// </summary>
    public string? SyncOriginPlatform { get; set; }

    public SyncMetadata SyncMetadata { get; set; } = new();
}
