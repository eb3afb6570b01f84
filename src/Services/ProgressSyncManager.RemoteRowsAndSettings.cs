/*
 * Turns cloud records, held as string-keyed object maps, into the app's unified result types for
 * academic tests, DLT, TI, rear-cockpit and UAV sessions, and reads and writes small sync
 * settings. Each builder needs a parseable UUID and a date from ResolveRemoteDateTaken and returns
 * null without them. Every other field goes through tolerant Read* helpers that turn missing or
 * unreadable values into 0, false or null. Dates may arrive as DateTime, DateTimeOffset, text,
 * Unix seconds or milliseconds, or seconds/nanoseconds maps, and all pass through
 * ReadDateTimeValue. Settings use one of three stores in a fixed order: injected dependencies,
 * packaged local settings, then an in-memory map saved to a JSON file.
 */
using QuadeLia.Views.Tests.PBM.TISimulator.Models;
using QuadeLia.Views.Tests.PBM.RCSimulator.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace QuadeLia.Services;

public sealed partial class ProgressSyncManager
{
    /// <summary>
    /// Picks the local subject name for a cloud result from its canonical type or its subject
    /// flags, checked in a fixed order where the first match wins. A record typed "RCT" that also
    /// has isMath set is stored as MathKnowledgeSkills, because math is tested first.
    /// </summary>
    private static string MapCloudTestTypeToLocalSubjectStorage(
        string cloudTestType,
        bool isMath,
        bool isReading,
        bool isMechanical,
        bool isAviation,
        bool isFullAstb)
    {
        string canonicalTestType = TryMapRawAcademicTypeToCanonical(cloudTestType);
        if (canonicalTestType == TEST_TYPE_MATH_SKILLS || isMath)
        {
            return Models.TestSubject.MathKnowledgeSkills.ToString();
        }

        if (canonicalTestType == TEST_TYPE_READING_COMPREHENSION || isReading)
        {
            return Models.TestSubject.ReadingComprehension.ToString();
        }

        if (canonicalTestType == TEST_TYPE_MECHANICAL_COMPREHENSION || isMechanical)
        {
            return Models.TestSubject.MechanicalComprehension.ToString();
        }

        if (canonicalTestType == TEST_TYPE_AVIATION_NAUTICAL || isAviation)
        {
            return Models.TestSubject.AviationNauticalInformation.ToString();
        }

        if (canonicalTestType == TEST_TYPE_FULL_ASTB || isFullAstb)
        {
            return Models.TestSubject.FullASTB.ToString();
        }

        // Unknown labels are persisted as-is.
        return (cloudTestType ?? string.Empty).Trim();
    }

    /// <summary>
    /// Maps free-form cloud labels to the canonical type constants and returns an empty string for
    /// blank or unknown labels, so callers can compare the result directly.
    /// </summary>
    private static string TryMapRawAcademicTypeToCanonical(string rawTestType)
    {
        if (string.IsNullOrWhiteSpace(rawTestType))
        {
            return string.Empty;
        }

        // Case, spaces and punctuation are dropped before matching. "Aviation & Nautical
        // Information Test" becomes "aviationandnauticalinformationtest", and " MST " becomes
        // "mst".
        var normalized = rawTestType.Trim().ToLowerInvariant();
        var normalizedKey = new string(normalized.Where(char.IsLetterOrDigit).ToArray());

        return normalizedKey switch
        {
            "mathknowledgeskills" => TEST_TYPE_MATH_SKILLS,
            "mathskillstest" => TEST_TYPE_MATH_SKILLS,
            "mathskills" => TEST_TYPE_MATH_SKILLS,
            "mst" => TEST_TYPE_MATH_SKILLS,

            "readingcomprehension" => TEST_TYPE_READING_COMPREHENSION,
            "readingcomprehensiontest" => TEST_TYPE_READING_COMPREHENSION,
            "rct" => TEST_TYPE_READING_COMPREHENSION,

            "mechanicalcomprehension" => TEST_TYPE_MECHANICAL_COMPREHENSION,
            "mechanicalcomprehensiontest" => TEST_TYPE_MECHANICAL_COMPREHENSION,
            "mct" => TEST_TYPE_MECHANICAL_COMPREHENSION,

            "aviationnauticalinformation" => TEST_TYPE_AVIATION_NAUTICAL,
            "aviationandnauticalinformationtest" => TEST_TYPE_AVIATION_NAUTICAL,
            "aviationnauticalinformationtest" => TEST_TYPE_AVIATION_NAUTICAL,
            "anit" => TEST_TYPE_AVIATION_NAUTICAL,

            "fullastb" => TEST_TYPE_FULL_ASTB,

            _ => string.Empty
        };
    }

    /// <summary>
    /// Builds a key of the form UUID::type. Trimming and upper-casing the UUID lets lower-case and
    /// upper-case copies of the same UUID produce the same key.
    /// </summary>
    private static string BuildAcademicLocalKey(string testUuid, string testType)
    {
        string normalizedUuid = (testUuid ?? string.Empty).Trim().ToUpperInvariant();
        string normalizedTestType = NormalizeAcademicTestTypeForKey(testType);
        return normalizedUuid + "::" + normalizedTestType;
    }

    /// <summary>
    /// True only when "selectedSubjects" is a sequence of reference values with at least one
    /// non-null entry. A missing key, null, a string, an empty list or an all-null list each give
    /// false.
    /// </summary>
    private static bool HasSelectedSubjects(Dictionary<string, object?> source)
    {
        if (!source.TryGetValue("selectedSubjects", out var rawSelectedSubjects) || rawSelectedSubjects == null || rawSelectedSubjects is string)
        {
            return false;
        }

        // Sequences of value types such as int do not match IEnumerable<object?>, so they fall
        // through to false.
        if (rawSelectedSubjects is IEnumerable<object?> selectedItems)
        {
            return selectedItems.Any(item => item != null);
        }

        return false;
    }

    /// <summary>
    /// A result is suppressed only when it is math, by flag or by canonical type, and the caller
    /// reports selected subjects. Full ASTB results and null input are never suppressed.
    /// </summary>
    private static bool ShouldSuppressCustomMathTest(UnifiedAcademicTest remote, bool hasSelectedSubjects)
    {
        if (remote == null || remote.IsFullASTB)
        {
            return false;
        }

        string canonicalTestType = TryMapRawAcademicTypeToCanonical(remote.TestType);
        bool isCustomMath = remote.IsMathTest || string.Equals(canonicalTestType, TEST_TYPE_MATH_SKILLS, StringComparison.OrdinalIgnoreCase);
        return isCustomMath && hasSelectedSubjects;
    }

    /// <summary>
    /// Returns null unless testUUID parses as a Guid, a test type is found, and a date can be
    /// resolved, so incomplete cloud documents are skipped rather than stored with defaults.
    /// </summary>
    private static UnifiedAcademicTest? BuildUnifiedAcademicTestFromRemote(Dictionary<string, object?> data)
    {
        string rawTestUuid = ReadString(data, "testUUID") ?? string.Empty;
        string testTypeFromCloud = ResolveCloudAcademicTestType(data);

        if (!Guid.TryParse(rawTestUuid, out Guid testUuid) || string.IsNullOrWhiteSpace(testTypeFromCloud))
        {
            return null;
        }

        DateTime? parsedDateTaken = ResolveRemoteDateTaken(data);
        if (!parsedDateTaken.HasValue)
        {
            return null;
        }

        return new UnifiedAcademicTest
        {
            DocumentId = ReadString(data, "documentId") ?? string.Empty,
            TestUUID = testUuid,
            SharedUUID = ReadString(data, "sharedUUID") ?? ReadString(data, "sharedUuid") ?? string.Empty,
            TestType = testTypeFromCloud,
            DateTaken = parsedDateTaken.Value,
            QuestionsAnswered = ReadInt(data, "questionsAnswered"),
            QuestionsCorrect = ReadInt(data, "questionsCorrect"),
            TimeUsed = ReadDouble(data, "timeUsed"),
            AverageTimeToAnswerQuestions = ReadDouble(data, "averageTimeToAnswerQuestions"),

            EasyQuestionsIncorrect = ReadInt(data, "easyQuestionsIncorrect"),
            ModerateQuestionsIncorrect = ReadInt(data, "moderateQuestionsIncorrect"),
            HardQuestionsIncorrect = ReadInt(data, "hardQuestionsIncorrect"),
            VeryHardQuestionsIncorrect = ReadInt(data, "veryHardQuestionsIncorrect"),
            EasyQuestionsCorrect = ReadInt(data, "easyQuestionsCorrect"),
            ModerateQuestionsCorrect = ReadInt(data, "moderateQuestionsCorrect"),
            HardQuestionsCorrect = ReadInt(data, "hardQuestionsCorrect"),
            VeryHardQuestionsCorrect = ReadInt(data, "veryHardQuestionsCorrect"),

            IsMathTest = ReadBoolean(data, "isMathTest"),
            IsReadingTest = ReadBoolean(data, "isReadingTest"),
            IsMechanicalComp = ReadBoolean(data, "isMechanicalComp"),
            IsAviationNautical = ReadBoolean(data, "isAviationNautical"),
            IsFullASTB = ReadBoolean(data, "isFullASTB"),
            IsFullOAR = ReadBoolean(data, "isFullOAR"),

            CorrectlyAnsweredQuestionHashes = ReadStringArray(data, "correctlyAnsweredQuestionHashes"),
            IncorrectlyAnsweredQuestionHashes = ReadStringArray(data, "incorrectlyAnsweredQuestionHashes"),

            SyncMetadata = ReadSyncMetadata(data)
        };
    }

    /// <summary>
    /// An explicit shared UUID wins after trimming. Full ASTB results without one fall back to
    /// their own test UUID in the hyphenated "D" form, so the value is never blank for them. Every
    /// other result gets an empty string.
    /// </summary>
    private static string NormalizeSharedUuid(string? rawSharedUuid, Guid testUuid, bool isFullAstb)
    {
        if (!string.IsNullOrWhiteSpace(rawSharedUuid))
        {
            return rawSharedUuid.Trim();
        }

        if (isFullAstb)
        {
            return testUuid.ToString("D");
        }

        return string.Empty;
    }

    /// <summary>
    /// Like the other builders, this needs a parseable testUUID and a resolvable date and returns
    /// null otherwise.
    /// </summary>
    private static UnifiedDLTData? BuildUnifiedDLTFromRemote(Dictionary<string, object?> data)
    {
        string rawTestUuid = ReadString(data, "testUUID") ?? string.Empty;
        if (!Guid.TryParse(rawTestUuid, out Guid testUuid))
        {
            return null;
        }

        DateTime? parsedDateTaken = ResolveRemoteDateTaken(data);
        if (!parsedDateTaken.HasValue)
        {
            return null;
        }

        // The newer "isVoiceSpeedSlow" key wins and "isVoiceSpeedEasy" is read only when the first
        // is absent or null. A present but unreadable value such as "yes" yields false and does
        // not fall back. Both output properties receive the same value.
        bool isVoiceSpeedSlow = ReadNullableBoolean(data, "isVoiceSpeedSlow") ?? ReadNullableBoolean(data, "isVoiceSpeedEasy") ?? false;

        return new UnifiedDLTData
        {
            DocumentId = ReadString(data, "documentId") ?? string.Empty,
            TestUUID = testUuid,
            DateTaken = parsedDateTaken.Value,
            ScorePercentage = ReadDouble(data, "scorePercentage"),
            TargetsPlayedInEar = ReadInt(data, "targetsPlayedInEar"),
            TargetsRespondedToByUser = ReadInt(data, "targetsRespondedToByUser"),
            TargetEarInteger = ReadInt(data, "targetEarInteger"),
            SoundIntervalEasy = ReadBoolean(data, "soundIntervalEasy"),
            IsVoiceSpeedEasy = isVoiceSpeedSlow,
            IsVoiceSpeedSlow = isVoiceSpeedSlow,
            TimeUsed = ReadInt(data, "timeUsed"),
            SoundInterval = ReadNullableDouble(data, "soundInterval"),
            TrainingMode = ReadString(data, "trainingMode"),
            FullModeData = ReadObjectMap(data, "fullModeData"),
            SyncMetadata = ReadSyncMetadata(data)
        };
    }

    /// <summary>
    /// Needs a parseable testUUID and a resolvable date, and returns null otherwise.
    /// </summary>
    private static UnifiedTIData? BuildUnifiedTIFromRemote(Dictionary<string, object?> data)
    {
        string rawTestUuid = ReadString(data, "testUUID") ?? string.Empty;
        if (!Guid.TryParse(rawTestUuid, out Guid testUuid))
        {
            return null;
        }

        DateTime? parsedDateTaken = ResolveRemoteDateTaken(data);
        if (!parsedDateTaken.HasValue)
        {
            return null;
        }

        // The origin policy receives both whether a syncMetadata map exists at all and its
        // sourcePlatform, which may be null even when the map exists.
        Dictionary<string, object?>? syncMetadata = ReadObjectMap(data, "syncMetadata");
        bool hasCloudMetadataMap = syncMetadata != null;
        string? sourcePlatform = syncMetadata != null ? ReadString(syncMetadata, "sourcePlatform") : null;
        string sessionPlatform = TISyncOriginPolicy.FromCloud(hasCloudMetadataMap, sourcePlatform);

        return new UnifiedTIData
        {
            DocumentId = ReadString(data, "documentId") ?? string.Empty,
            TestUUID = testUuid,
            DateTaken = parsedDateTaken.Value,
            AverageReactionTime = ReadDouble(data, "averageReactionTime"),
            QuestionsAsked = ReadInt(data, "questionsAsked"),
            QuestionsAnsweredCorrectly = ReadInt(data, "questionsAnsweredCorrectly"),
            LearningModeUsed = ReadNullableBoolean(data, "learningModeUsed"),
            TrainingMode = ReadString(data, "trainingMode"),
            FullModeData = ReadObjectMap(data, "fullModeData"),
            SyncOriginPlatform = sessionPlatform,
            SyncMetadata = ReadSyncMetadata(data)
        };
    }

    /// <summary>
    /// Needs a parseable testUUID and a resolvable date, and returns null otherwise. Most optional
    /// fields stay null when absent instead of becoming 0 or false.
    /// </summary>
    private static UnifiedRearCockpitData? BuildUnifiedRCFromRemote(Dictionary<string, object?> data)
    {
        string rawTestUuid = ReadString(data, "testUUID") ?? string.Empty;
        if (!Guid.TryParse(rawTestUuid, out Guid testUuid))
        {
            return null;
        }

        DateTime? parsedDateTaken = ResolveRemoteDateTaken(data);
        if (!parsedDateTaken.HasValue)
        {
            return null;
        }

        var unifiedRcData = new UnifiedRearCockpitData
        {
            DocumentId = ReadString(data, "documentId") ?? string.Empty,
            TestUUID = testUuid,
            DateTaken = parsedDateTaken.Value,
            Score = ReadNullableInt(data, "score"),
            TimeUsed = ReadNullableInt(data, "timeUsed") ?? ReadNullableInt(data, "Time Used"),
            PassByTGT = ReadInt(data, "passByTGT"),
            TrainingMode = ReadString(data, "trainingMode"),
            IsDLTDataAvailable = ReadNullableBoolean(data, "isDLTDataAvailable"),
            DLTScore = ReadNullableDouble(data, "dltScore"),
            DLTSoundIntervals = ReadNullableDouble(data, "dltSoundIntervals"),
            DLTDisplayScoreDuringTest = ReadNullableBoolean(data, "dltDisplayScoreDuringTest"),
            DLTDisplayDesiredTGTEar = ReadNullableBoolean(data, "dltDisplayDesiredTGTEar"),
            DLTTargetEar = ReadString(data, "dltTargetEar"),
            IsEmergencyDataAvailable = ReadNullableBoolean(data, "isEmergencyDataAvailable"),
            EmergencyReactionTime = ReadNullableDouble(data, "emergencyReactionTime"),
            WasEmergencyResponseCorrect = ReadNullableBoolean(data, "wasEmergencyResponseCorrect"),
            EmergencyPresented = ReadString(data, "emergencyPresented"),
            TargetBiasAzimuth = ReadNullableInt(data, "targetBiasAzimuth"),
            TargetBiasMain = ReadNullableInt(data, "targetBiasMain"),
            TargetBiasDifference = ReadNullableInt(data, "targetBiasDifference"),
            ControllerType = ReadString(data, "controllerType"),
            ThreeSectionsData = ReadUnifiedRCThreeSectionsData(data, "fullModeData"),
            SyncMetadata = ReadSyncMetadata(data)
        };

        // Determine platform from the cloud sync metadata.
        Dictionary<string, object?>? syncMetadata = ReadObjectMap(data, "syncMetadata");
        // The same metadata map is read again here, separately from ReadSyncMetadata, to get the
        // platform the session came from.
        bool hasCloudMetadataMap = syncMetadata != null;
        string? sourcePlatform = syncMetadata != null ? ReadString(syncMetadata, "sourcePlatform") : null;
        unifiedRcData.SyncOriginPlatform = RcSyncOriginPolicy.FromCloud(hasCloudMetadataMap, sourcePlatform);

        // "fullModeData" is already parsed into ThreeSectionsData above. The raw map is also kept
        // as FullExamData, but only when the payload check accepts it as a version 2 exam map.
        Dictionary<string, object?>? fullModeData = ReadObjectMap(data, "fullModeData");
        if (RCFullModePayload.IsVersion2ExamMap(fullModeData))
        {
            unifiedRcData.FullExamData = fullModeData;
        }

        return unifiedRcData;
    }

    /// <summary>
    /// UAV records are keyed by sessionUUID rather than testUUID, and they still need a resolvable
    /// date or the method returns null.
    /// </summary>
    private static UnifiedUAVSession? BuildUnifiedUAVFromRemote(Dictionary<string, object?> data)
    {
        string rawSessionUuid = ReadString(data, "sessionUUID") ?? string.Empty;
        if (!Guid.TryParse(rawSessionUuid, out Guid sessionUuid))
        {
            return null;
        }

        DateTime? parsedDateTaken = ResolveRemoteDateTaken(data);
        if (!parsedDateTaken.HasValue)
        {
            return null;
        }

        // Targets default to an empty list, never null, so a missing or malformed "targets" value
        // still gives a session with zero targets.
        var targets = new List<UnifiedUAVTarget>();
        if (data.TryGetValue("targets", out object? rawTargetsValue) && rawTargetsValue is IEnumerable<object?> rawTargets)
        {
            foreach (object? rawTarget in rawTargets)
            {
                // Entries that are not maps are skipped. Per-target fields are not validated, so a
                // target's date may be null or its Guid unparsed.
                if (rawTarget is not Dictionary<string, object?> targetMap)
                {
                    continue;
                }

                var target = new UnifiedUAVTarget
                {
                    TestUUID = TryParseGuid(ReadString(targetMap, "testUUID")),
                    DateTaken = ReadDateTime(targetMap, "dateTaken"),
                    CorrectTarget = ReadBoolean(targetMap, "correctTarget"),
                    ReactionTime = ReadDouble(targetMap, "reactionTime"),
                    Offset = ReadInt(targetMap, "offset"),
                    AircraftDirection = ReadInt(targetMap, "aircraftDirection"),
                    RequestedTarget = ReadInt(targetMap, "requestedTarget")
                };
                targets.Add(target);
            }
        }

        return new UnifiedUAVSession
        {
            DocumentId = ReadString(data, "documentId") ?? string.Empty,
            SessionUUID = sessionUuid,
            DateTaken = parsedDateTaken.Value,
            Targets = targets,
            SyncMetadata = ReadSyncMetadata(data)
        };
    }

    /// <summary>
    /// Touching LocalSettings throws when the process has no package identity. Any exception here
    /// is treated as "not available", which sends ReadSetting and WriteSetting to the file-based
    /// store when _isApplicationDataAvailable is false.
    /// </summary>
    private bool CheckApplicationDataAvailable()
    {
        try
        {
            _ = Windows.Storage.ApplicationData.Current.LocalSettings;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Restores the pending category set from a JSON string array in settings. A blank setting, a
    /// JSON null or malformed JSON leaves the current set untouched; malformed JSON throws and is
    /// only logged.
    /// </summary>
    private void LoadPendingCategories()
    {
        try
        {
            string? rawCategories = ReadSetting(PENDING_CATEGORIES_KEY);
            if (string.IsNullOrWhiteSpace(rawCategories))
            {
                return;
            }

            var parsedCategories = JsonSerializer.Deserialize<List<string>>(rawCategories);
            if (parsedCategories == null)
            {
                return;
            }

            // The set is cleared and refilled under _pendingLock, so other threads never see a
            // half-loaded set. Blank entries are dropped and the rest are trimmed.
            lock (_pendingLock)
            {
                _pendingCategories.Clear();
                foreach (string category in parsedCategories)
                {
                    if (!string.IsNullOrWhiteSpace(category))
                    {
                        _pendingCategories.Add(category.Trim());
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[ProgressSyncManager] Failed loading pending categories: {ex.Message}");
        }
    }

    /// <summary>
    /// Writes the current categories as a JSON array under the same key that LoadPendingCategories
    /// reads. Failures are only logged, so the stored copy can lag behind memory.
    /// </summary>
    private void PersistPendingCategories()
    {
        try
        {
            string serialized = JsonSerializer.Serialize(_pendingCategories.ToList());
            WriteSetting(PENDING_CATEGORIES_KEY, serialized);
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[ProgressSyncManager] Failed persisting pending categories: {ex.Message}");
        }
    }

    /// <summary>
    /// Missing or unparsable values count as not migrated. bool.ToString writes "True" or "False",
    /// and bool.TryParse accepts either case.
    /// </summary>
    private bool IsLocalMigrationCompleted()
    {
        return bool.TryParse(ReadSetting(LOCAL_PROGRESS_MIGRATED_V1_KEY), out bool migrated) && migrated;
    }

    private void SetLocalMigrationCompleted(bool completed)
    {
        WriteSetting(LOCAL_PROGRESS_MIGRATED_V1_KEY, completed.ToString());
    }

    /// <summary>
    /// Returns the stored timestamp converted to UTC, or null when it is blank or unparsable.
    /// RoundtripKind keeps a trailing "Z" or offset. A value with neither parses as Unspecified,
    /// and ToUniversalTime then treats it as local time.
    /// </summary>
    private DateTime? ReadUtcSetting(string key)
    {
        string? raw = ReadSetting(key);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        if (!DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime parsed))
        {
            return null;
        }

        return parsed.ToUniversalTime();
    }

    /// <summary>
    /// Parses with the invariant culture and plain integer style, so "1,000" yields null instead of
    /// 1000.
    /// </summary>
    private int? ReadNullableIntSetting(string key)
    {
        string? raw = ReadSetting(key);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        if (int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed))
        {
            return parsed;
        }

        return null;
    }

    /// <summary>
    /// Stores are tried in a fixed order: injected dependencies, packaged local settings, then the
    /// in-memory file map. WriteSetting uses the same order, so a value is read back from the store
    /// it was written to.
    /// </summary>
    private string? ReadSetting(string key)
    {
        if (_dependencies != null)
        {
            return _dependencies.Settings.TryGetValue(key, out string? value) ? value : null;
        }

        if (_isApplicationDataAvailable)
        {
            // Non-string values stored in LocalSettings come back as null because of the "as
            // string" cast.
            return _localSettings.Values.TryGetValue(key, out object? value)
                ? value as string
                : null;
        }

        // File-based fallback for unpackaged Desktop App
        lock (_fileLock)
        {
            return _fileBasedSettings.TryGetValue(key, out string? value) ? value : null;
        }
    }

    /// <summary>
    /// Mirrors ReadSetting's store order. The file-backed path keeps the lock held while saving, so
    /// concurrent writes are serialized and each save includes every earlier write.
    /// </summary>
    private void WriteSetting(string key, string value)
    {
        if (_dependencies != null)
        {
            _dependencies.Settings[key] = value;
            return;
        }

        if (_isApplicationDataAvailable)
        {
            _localSettings.Values[key] = value;
            return;
        }

        // File-based fallback for unpackaged Desktop App
        lock (_fileLock)
        {
            _fileBasedSettings[key] = value;
            SaveSettingsToFile();
        }
    }

    /// <summary>
    /// Replaces the in-memory settings with the file's contents. A missing file, a JSON null or a
    /// read or parse failure leaves the current map as it was, and a failure is only logged.
    /// </summary>
    private void LoadSettingsFromFile()
    {
        try
        {
            if (!File.Exists(_settingsFilePath))
            {
                return;
            }

            string json = File.ReadAllText(_settingsFilePath);
            var loaded = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
            if (loaded == null)
            {
                return;
            }

            _fileBasedSettings.Clear();
            foreach (var pair in loaded)
            {
                // Blank keys are dropped, though the count logged below still includes them.
                if (!string.IsNullOrWhiteSpace(pair.Key))
                {
                    _fileBasedSettings[pair.Key] = pair.Value;
                }
            }

            Debug.WriteLine($"[ProgressSyncManager] Loaded {loaded.Count} settings from fallback file");
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[ProgressSyncManager] Failed loading settings from file: {ex.Message}");
        }
    }

    /// <summary>
    /// Rewrites the whole settings file from the in-memory map. Errors are only logged, so the map
    /// can hold values the file does not.
    /// </summary>
    private void SaveSettingsToFile()
    {
        try
        {
            string json = JsonSerializer.Serialize(
                _fileBasedSettings,
                new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(_settingsFilePath, json);
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[ProgressSyncManager] Failed saving settings to file: {ex.Message}");
        }
    }

    private static Dictionary<string, object?> ConvertJsonObjectElementToDictionary(JsonElement element)
    {
        return JsonElementConverter.ToDictionary(element);
    }

    private static object? ConvertJsonElementValue(JsonElement element)
    {
        return JsonElementConverter.ToClrValue(element);
    }

    /// <summary>
    /// Non-string values are turned into text with ToString, so a stored long 42 becomes "42" and a
    /// bool becomes "True".
    /// </summary>
    private static string? ReadString(Dictionary<string, object?> source, string key)
    {
        if (!source.TryGetValue(key, out object? raw) || raw == null)
        {
            return null;
        }

        return raw as string ?? raw.ToString();
    }

    /// <summary>
    /// Accepts a real bool, the text "true" or "false" in any case, or a nonzero int or long. Any
    /// other type, including double, and any unparsable text yield false.
    /// </summary>
    private static bool ReadBoolean(Dictionary<string, object?> source, string key)
    {
        if (!source.TryGetValue(key, out object? raw) || raw == null)
        {
            return false;
        }

        if (raw is bool boolValue)
        {
            return boolValue;
        }

        if (raw is string stringValue && bool.TryParse(stringValue, out bool parsedBoolean))
        {
            return parsedBoolean;
        }

        return raw is long l && l != 0 || raw is int i && i != 0;
    }

    private static bool? ReadNullableBoolean(Dictionary<string, object?> source, string key)
    {
        if (!source.ContainsKey(key) || source[key] == null)
        {
            return null;
        }

        return ReadBoolean(source, key);
    }

    /// <summary>
    /// Missing, null or unreadable values yield 0. Doubles use Math.Round's default to-even
    /// rounding, so 2.5 gives 2 and 3.5 gives 4. Text uses NumberStyles.Any with the invariant
    /// culture, so "1,234" gives 1234.
    /// </summary>
    private static int ReadInt(Dictionary<string, object?> source, string key)
    {
        if (!source.TryGetValue(key, out object? raw) || raw == null)
        {
            return 0;
        }

        if (raw is int intValue)
        {
            return intValue;
        }

        if (raw is long longValue)
        {
            return (int)longValue;
        }

        if (raw is double doubleValue)
        {
            return (int)Math.Round(doubleValue);
        }

        if (raw is string stringValue && int.TryParse(stringValue, NumberStyles.Any, CultureInfo.InvariantCulture, out int parsed))
        {
            return parsed;
        }

        return 0;
    }

    /// <summary>
    /// Null means the key is absent or holds null. A present but unreadable value still gives 0
    /// through ReadInt. ReadNullableBoolean and ReadNullableDouble follow the same rule.
    /// </summary>
    private static int? ReadNullableInt(Dictionary<string, object?> source, string key)
    {
        if (!source.ContainsKey(key) || source[key] == null)
        {
            return null;
        }

        return ReadInt(source, key);
    }

    /// <summary>
    /// Widens float, int and long to double. Text is parsed with the invariant culture, and
    /// anything else yields 0.0.
    /// </summary>
    private static double ReadDouble(Dictionary<string, object?> source, string key)
    {
        if (!source.TryGetValue(key, out object? raw) || raw == null)
        {
            return 0.0;
        }

        if (raw is double doubleValue)
        {
            return doubleValue;
        }

        if (raw is float floatValue)
        {
            return floatValue;
        }

        if (raw is int intValue)
        {
            return intValue;
        }

        if (raw is long longValue)
        {
            return longValue;
        }

        if (raw is string stringValue && double.TryParse(stringValue, NumberStyles.Any, CultureInfo.InvariantCulture, out double parsed))
        {
            return parsed;
        }

        return 0.0;
    }

    private static double? ReadNullableDouble(Dictionary<string, object?> source, string key)
    {
        if (!source.ContainsKey(key) || source[key] == null)
        {
            return null;
        }

        return ReadDouble(source, key);
    }

    private static DateTime? ReadDateTime(Dictionary<string, object?> source, string key)
    {
        if (!source.TryGetValue(key, out object? raw) || raw == null)
        {
            return null;
        }

        return ReadDateTimeValue(raw);
    }

    /// <summary>
    /// The date is taken from "dateTaken" first, then syncMetadata.createdAt, then
    /// syncMetadata.modifiedAt. A null result makes every builder above drop the record.
    /// </summary>
    private static DateTime? ResolveRemoteDateTaken(Dictionary<string, object?> source)
    {
        DateTime? primary = ReadDateTime(source, "dateTaken");
        if (primary.HasValue)
        {
            return primary.Value;
        }

        Dictionary<string, object?>? syncMetadata = ReadObjectMap(source, "syncMetadata");
        if (syncMetadata != null)
        {
            DateTime? createdAt = ReadDateTime(syncMetadata, "createdAt");
            if (createdAt.HasValue)
            {
                return createdAt.Value;
            }

            DateTime? modifiedAt = ReadDateTime(syncMetadata, "modifiedAt");
            if (modifiedAt.HasValue)
            {
                return modifiedAt.Value;
            }
        }

        return null;
    }

    /// <summary>
    /// Tries, in order: DateTime as is (its Kind unchanged), DateTimeOffset converted to UTC, text,
    /// a raw number as Unix time, and maps holding timestamp fields.
    /// </summary>
    private static DateTime? ReadDateTimeValue(object? value)
    {
        if (value == null)
        {
            return null;
        }

        if (value is DateTime dateTimeValue)
        {
            return dateTimeValue;
        }

        if (value is DateTimeOffset dateTimeOffsetValue)
        {
            return dateTimeOffsetValue.UtcDateTime;
        }

        if (value is string stringValue && !string.IsNullOrWhiteSpace(stringValue))
        {
            string normalized = stringValue.Trim();

            // AssumeUniversal makes text without an offset read as UTC. The RoundtripKind parse
            // below runs only when this first parse fails.
            if (DateTimeOffset.TryParse(
                    normalized,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AllowWhiteSpaces,
                    out DateTimeOffset parsedOffset))
            {
                return parsedOffset.UtcDateTime;
            }

            if (DateTime.TryParse(normalized, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime parsedDate))
            {
                return parsedDate;
            }

            // Numeric epoch strings.
            if (double.TryParse(normalized, NumberStyles.Any, CultureInfo.InvariantCulture, out double numeric) &&
                TryReadUnixEpochDateTime(numeric, out DateTime unixDate))
            {
                return unixDate;
            }
        }

        // Also reached for text that failed every parse above. TryReadNumericValue parses it
        // again, and the 1e9 lower bound still applies.
        if (TryReadUnixDateTimeFromNumeric(value, out DateTime parsedEpoch))
        {
            return parsedEpoch;
        }

        if (value is Dictionary<string, object?> unixMap)
        {
            return ReadDateTimeFromMap(unixMap);
        }

        // Maps typed as IDictionary<string, object> are copied into the concrete dictionary type
        // so they can share the map parser.
        if (value is IDictionary<string, object> objectMap)
        {
            return ReadDateTimeFromMap(new Dictionary<string, object?>(objectMap, StringComparer.Ordinal));
        }

        return null;
    }

    /// <summary>
    /// Tries seconds/nanoseconds fields first, then a "timestamp" entry, then a "value" entry. Each
    /// nested value goes back through ReadDateTimeValue, so nested maps and strings are handled
    /// too.
    /// </summary>
    private static DateTime? ReadDateTimeFromMap(Dictionary<string, object?> map)
    {
        if (map == null || map.Count == 0)
        {
            return null;
        }

        if (TryReadUnixTimestampMap(map, out DateTime mapParsed))
        {
            return mapParsed;
        }

        if (map.TryGetValue("timestamp", out object? timestamp))
        {
            DateTime? parsed = ReadDateTimeValue(timestamp);
            if (parsed.HasValue)
            {
                return parsed.Value;
            }
        }

        if (map.TryGetValue("value", out object? value))
        {
            DateTime? parsed = ReadDateTimeValue(value);
            if (parsed.HasValue)
            {
                return parsed.Value;
            }
        }

        return null;
    }

    /// <summary>
    /// Reads "_seconds" or "seconds" and adds "_nanoseconds" or "nanoseconds" at 100 ns per tick.
    /// For example, 500000000 nanoseconds adds 5000000 ticks, which is half a second. Zero or
    /// negative nanoseconds add nothing.
    /// </summary>
    private static bool TryReadUnixTimestampMap(Dictionary<string, object?> map, out DateTime parsed)
    {
        parsed = DateTime.MinValue;
        if (!TryReadNumericFromMap(map, new[] { "_seconds", "seconds" }, out double secondsValue))
        {
            return false;
        }

        // Seconds are truncated to a whole number and must still reach 1e9 in magnitude, or the
        // map gives no date.
        if (!TryReadUnixEpochDateTime(Convert.ToInt64(Math.Truncate(secondsValue)), out DateTime fromSeconds))
        {
            return false;
        }

        parsed = fromSeconds;
        if (TryReadNumericFromMap(map, new[] { "_nanoseconds", "nanoseconds" }, out double nanosecondsValue))
        {
            long nanoseconds = Convert.ToInt64(Math.Truncate(nanosecondsValue));
            if (nanoseconds > 0)
            {
                parsed = parsed.AddTicks(nanoseconds / 100L);
            }
        }

        return true;
    }

    /// <summary>
    /// Keys are tried in the order given, and the first one holding a readable number wins, so
    /// "_seconds" is used before "seconds".
    /// </summary>
    private static bool TryReadNumericFromMap(Dictionary<string, object?> map, IEnumerable<string> keys, out double value)
    {
        foreach (string key in keys)
        {
            if (map.TryGetValue(key, out object? raw) && raw != null && TryReadNumericValue(raw, out value))
            {
                return true;
            }
        }

        value = 0;
        return false;
    }

    /// <summary>
    /// Widens the common numeric CLR types to double. decimal is cast explicitly, and text is
    /// parsed with the invariant culture. Any other type gives false and 0.
    /// </summary>
    private static bool TryReadNumericValue(object raw, out double value)
    {
        switch (raw)
        {
            case byte byteValue:
                value = byteValue;
                return true;
            case short shortValue:
                value = shortValue;
                return true;
            case int intValue:
                value = intValue;
                return true;
            case long longValue:
                value = longValue;
                return true;
            case float floatValue:
                value = floatValue;
                return true;
            case double doubleValue:
                value = doubleValue;
                return true;
            case decimal decimalValue:
                value = (double)decimalValue;
                return true;
            case string stringValue when double.TryParse(stringValue, NumberStyles.Any, CultureInfo.InvariantCulture, out double parsed):
                value = parsed;
                return true;
            default:
                value = 0;
                return false;
        }
    }

    /// <summary>
    /// Small numbers are rejected by the epoch bounds, so counts or small flags are never mistaken
    /// for dates.
    /// </summary>
    private static bool TryReadUnixDateTimeFromNumeric(object raw, out DateTime parsed)
    {
        parsed = DateTime.MinValue;

        if (!TryReadNumericValue(raw, out double numericValue))
        {
            return false;
        }

        return TryReadUnixEpochDateTime(numericValue, out parsed);
    }

    /// <summary>
    /// Picks the unit by magnitude. 1700000000 (at least 1e9 but under 1e11) is read as seconds,
    /// 1700000000000 (1e11 or more) as milliseconds, and 86400 is rejected. NaN and infinity are
    /// also rejected.
    /// </summary>
    private static bool TryReadUnixEpochDateTime(double rawNumericValue, out DateTime utcDate)
    {
        utcDate = DateTime.MinValue;

        if (double.IsNaN(rawNumericValue) || double.IsInfinity(rawNumericValue))
        {
            return false;
        }

        double absoluteValue = Math.Abs(rawNumericValue);

        // Accept milliseconds and seconds; reject smaller numerics.
        try
        {
            if (absoluteValue >= 1e11)
            {
                long milliseconds = Convert.ToInt64(Math.Truncate(rawNumericValue));
                utcDate = DateTimeOffset.FromUnixTimeMilliseconds(milliseconds).UtcDateTime;
                return true;
            }

            if (absoluteValue >= 1e9)
            {
                long seconds = Convert.ToInt64(Math.Truncate(rawNumericValue));
                utcDate = DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime;
                return true;
            }
        }
        catch
        {
            return false;
        }

        return false;
    }
}
