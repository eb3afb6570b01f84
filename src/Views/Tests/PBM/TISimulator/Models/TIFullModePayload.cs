/*
 * Turns a finished TIGameResults into a flat string-keyed map for cloud storage and checks maps
 * read back from storage. BuildCloudMap is the write side. On the read side, DecodeStoredJson
 * parses the stored JSON into the same dictionary shape and passes it to TryDecode. TryDecode
 * checks the schema version and the profile, then requires that the correct, incorrect and timeout
 * counts add up to questionCount. ReadInt and ReadString let TryDecode accept values that arrive
 * as int, long or whole-number double. Problems come back as a false or null result with a reason
 * string, not as exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using QuadeLia.Services;

namespace QuadeLia.Views.Tests.PBM.TISimulator.Models;

/// <summary>
/// Canonical cloud payload for a completed Table of Figures full-mode run.
/// One source for write (save path) and read (restore path). No score/pass
/// recomputation: authoritative values come from <see cref="TIGameResults"/>.
/// </summary>
public static class TIFullModePayload
{
    /// <summary>
    /// Written as both schemaVersion and profileVersion; TryDecode accepts any schemaVersion of 1
    /// or more.
    /// </summary>
    public const int SchemaVersion = 1;
    /// <summary>
    /// TryDecode compares this ordinally, so any change in spelling or case makes stored rows fail
    /// to decode.
    /// </summary>
    public const string ProfileId = "astb-ti-full";
    public const string EndReasonCompleted = "completed";

    /// <summary>
    /// Reads the outcome values (correct count, score, pass, reaction time, duration and the
    /// display flags) from results as they are and does not score again; only the incorrect and
    /// timeout counts are derived here.
    /// </summary>
    public static Dictionary<string, object> BuildCloudMap(TIGameResults results)
    {
        // A question with no UserAnswer is counted as a timeout, so the timeout and answered
        // counts together cover every entry in QuestionResults.
        var timeoutCount = results.QuestionResults.Count(q => !q.UserAnswer.HasValue);
        var answeredCount = results.QuestionResults.Count(q => q.UserAnswer.HasValue);
        // For example, 20 results with 3 timeouts give 17 answered; with 15 correct,
        // incorrectCount is 2. This is clamped at zero so a correct count above the answered count
        // never writes a negative value.
        var incorrectCount = Math.Max(0, answeredCount - results.CorrectAnswers);

        // TryDecode later requires correctCount + incorrectCount + timeoutCount to equal
        // questionCount, which here is TotalQuestions. A round trip passes only when
        // TotalQuestions equals QuestionResults.Count and CorrectAnswers does not exceed the
        // answered count.
        return new Dictionary<string, object>
        {
            ["schemaVersion"] = SchemaVersion,
            ["profile"] = ProfileId,
            ["profileVersion"] = SchemaVersion,
            ["questionCount"] = results.TotalQuestions,
            ["timeLimitSeconds"] = 30,
            ["compassRowShown"] = results.WasCompassRowShown,
            ["orientationBoxShown"] = results.WasOrientationBoxShown,
            ["learningMode"] = results.WasLearningModeEnabled,
            ["correctCount"] = results.CorrectAnswers,
            ["incorrectCount"] = incorrectCount,
            ["timeoutCount"] = timeoutCount,
            ["scorePercent"] = Math.Round(results.ScorePercentage, 2),
            ["passThreshold"] = (int)(results.IsFullTrainingRun
                ? Math.Round(TISettings.MinimumPassingScore * 100.0)
                : Math.Round(TISettings.MinimumPassingScore * 100.0)),
            ["passed"] = results.Passed,
            ["averageReactionTimeAnswered"] = Math.Round(results.AverageReactionTime, 2),
            ["totalTimeUsedSeconds"] = Math.Round(results.TotalTestDuration, 2),
            ["endReason"] = EndReasonCompleted,
            ["platform"] = "Windows"
        };
    }

    /// <summary>
    /// Validates that a cloud map can be decoded as a current-schema complete run.
    /// Missing schemaVersion, wrong profile, or count mismatch fails closed.
    /// </summary>
    public static bool TryDecode(Dictionary<string, object> map, out string? failureReason)
    {
        // Cleared first so every success path leaves the reason null.
        failureReason = null;
        if (map == null)
        {
            failureReason = "map is null";
            return false;
        }

        // ReadInt gives null for a missing key, a null value, a non-number or a number outside int
        // range, so each of these fails this check.
        var schemaVersion = ReadInt(map, "schemaVersion");
        if (schemaVersion == null || schemaVersion.Value < 1)
        {
            failureReason = "schemaVersion missing or < 1";
            return false;
        }

        // ReadString gives null when the value is not a string, so a numeric or missing profile
        // fails here as a mismatch.
        var profile = ReadString(map, "profile");
        if (!string.Equals(profile, ProfileId, StringComparison.Ordinal))
        {
            failureReason = "profile mismatch";
            return false;
        }

        // Only checked for presence as an integer; its value is not compared with SchemaVersion.
        if (ReadInt(map, "profileVersion") == null)
        {
            failureReason = "profileVersion missing or not an integer";
            return false;
        }

        // All four counts must be present and integral before the sum check can run.
        var questionCount = ReadInt(map, "questionCount");
        var correctCount = ReadInt(map, "correctCount");
        var incorrectCount = ReadInt(map, "incorrectCount");
        var timeoutCount = ReadInt(map, "timeoutCount");
        if (questionCount == null || correctCount == null || incorrectCount == null || timeoutCount == null)
        {
            failureReason = "required counts missing";
            return false;
        }
        // For example, 15 + 2 + 3 = 20 passes for questionCount 20, while 15 + 2 + 2 fails.
        if (correctCount.Value + incorrectCount.Value + timeoutCount.Value != questionCount.Value)
        {
            failureReason = "counts do not sum to questionCount";
            return false;
        }

        // Only the key's presence is checked; the type of its value is not.
        if (!map.ContainsKey("passed"))
        {
            failureReason = "passed missing";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Parses stored cloud JSON so <see cref="TryDecode"/> can run on the same
    /// <c>Dictionary&lt;string, object&gt;</c> shape.
    /// </summary>
    public static Dictionary<string, object>? DecodeStoredJson(string? rawJson, out string? failureReason)
    {
        // The reason stays null on success, or carries TryDecode's reason when validation fails.
        failureReason = null;
        // Null, empty and whitespace-only input all stop here before parsing.
        if (string.IsNullOrWhiteSpace(rawJson))
        {
            failureReason = "stored json is empty";
            return null;
        }

        Dictionary<string, object> map;
        try
        {
            // JsonDocument.Parse throws JsonException on malformed text, and that exception is
            // caught below; other exception types are not caught here.
            using var doc = JsonDocument.Parse(rawJson);
            // A valid JSON array or scalar is refused because the decoder needs named keys.
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                failureReason = "stored json root is not an object";
                return null;
            }
            // The conversion runs while doc is still alive, because the using declaration disposes
            // the document at the end of this block.
            map = JsonElementConverter.ToDictionary(doc.RootElement);
        }
        catch (JsonException ex)
        {
            failureReason = "stored json failed to parse: " + ex.Message;
            return null;
        }

        // TryDecode writes its own reason into failureReason, so callers see why validation
        // failed, not only that it did.
        if (!TryDecode(map, out failureReason))
            return null;

        return map;
    }

    /// <summary>
    /// Accepts int, long within int range, or a double within 0.001 of a whole number. For example,
    /// 20.0 gives 20 and 20.0004 also gives 20, while 20.5 and 3000000000L give null.
    /// </summary>
    private static int? ReadInt(Dictionary<string, object> map, string key)
    {
        if (!map.TryGetValue(key, out var value) || value == null)
            return null;
        if (value is long l)
        {
            if (l > int.MaxValue || l < int.MinValue)
                return null;
            return (int)l;
        }
        if (value is int i)
            return i;
        if (value is double d && Math.Abs(d - Math.Round(d)) < 0.001 && d <= int.MaxValue && d >= int.MinValue)
            return (int)Math.Round(d);
        return null;
    }

    /// <summary>
    /// Returns null both when the key is absent and when the value is not a string.
    /// </summary>
    private static string? ReadString(Dictionary<string, object> map, string key)
    {
        if (!map.TryGetValue(key, out var value))
            return null;
        return value as string;
    }
}
