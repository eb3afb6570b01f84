/*
 * Turns a stored full-run JSON string back into the pass threshold, per-ear results, overall score
 * and pass flag. TryParseJson parses the text, converts the tree with ToValue into nested
 * dictionaries, lists and boxed long, double, string or bool values, then runs TryDecode on that
 * map before reading any field. TryDecode can also be called directly on a map from elsewhere; it
 * sets a failure reason at the first check that fails. All numbers go through ReadDouble and
 * ReadInt, which accept int, long or double.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace QuadeLia.Views.Tests.PBM.DLTSimulator.Models;

/// <summary>
/// Reads back the full-mode JSON that DLTFullModeData.BuildFullModeDataJson writes (stored
/// locally and synced as a map). A map that is not a current-schema run of this profile, or lacks
/// an ear, fails closed.
/// </summary>
public sealed class DLTFullModePayload
{
    public const int SchemaVersion = 1;
    public const string ProfileId = "astb-dlt-full";

    public int PassThreshold { get; private set; }
    public DLTEarModeResult LeftEar { get; private set; } = new();
    public DLTEarModeResult RightEar { get; private set; } = new();
    public double ScorePercent { get; private set; }
    public bool Passed { get; private set; }

    public static bool TryDecode(Dictionary<string, object> map, out string? failureReason)
    {
        failureReason = null;
        if (map == null)
        {
            failureReason = "map is null";
            return false;
        }

        // The schema version must be a whole number of at least 1; only this lower bound is
        // checked here.
        var schemaVersion = ReadInt(map, "schemaVersion");
        if (schemaVersion == null || schemaVersion.Value < 1)
        {
            failureReason = "schemaVersion missing or < 1";
            return false;
        }

        // A profile value that is not a string becomes null and fails the match, and the
        // comparison is case-sensitive.
        if (!string.Equals(map.TryGetValue("profile", out var profile) ? profile as string : null, ProfileId, StringComparison.Ordinal))
        {
            failureReason = "profile mismatch";
            return false;
        }

        // Only the profile version's presence as a whole number is checked, not its value.
        if (ReadInt(map, "profileVersion") == null)
        {
            failureReason = "profileVersion missing or not an integer";
            return false;
        }

        if (ReadEar(map, "leftEar") == null || ReadEar(map, "rightEar") == null)
        {
            failureReason = "ear results missing";
            return false;
        }

        // Only the key has to be present; a non-bool value passes here, and TryParseJson then
        // reads it as false.
        if (!map.ContainsKey("passed"))
        {
            failureReason = "passed missing";
            return false;
        }

        return true;
    }

    public static bool TryParseJson(string? json, out DLTFullModePayload payload, out string? failureReason)
    {
        // The payload is assigned first so the out parameter holds an empty instance on every
        // failure path.
        payload = new DLTFullModePayload();
        if (string.IsNullOrWhiteSpace(json))
        {
            failureReason = "stored json is empty";
            return false;
        }

        Dictionary<string, object> map;
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                failureReason = "stored json root is not an object";
                return false;
            }
            // The root was checked to be an object, so ToValue returns a dictionary and this cast
            // holds.
            map = (Dictionary<string, object>)ToValue(doc.RootElement)!;
        }
        catch (JsonException ex)
        {
            failureReason = "stored json failed to parse: " + ex.Message;
            return false;
        }

        if (!TryDecode(map, out failureReason))
            return false;

        // A missing pass threshold or score reads as 0; the ears cannot be null because TryDecode
        // has already read both.
        payload.PassThreshold = ReadInt(map, "passThreshold") ?? 0;
        payload.LeftEar = ReadEar(map, "leftEar")!;
        payload.RightEar = ReadEar(map, "rightEar")!;
        payload.ScorePercent = ReadDouble(map, "scorePercent") ?? 0;
        payload.Passed = map["passed"] is bool passed && passed;
        return true;
    }

    private static DLTEarModeResult? ReadEar(Dictionary<string, object> map, string key)
    {
        // An ear counts only with a numeric score; missing counts default to 0, and passed
        // defaults to false unless it is a bool.
        if (!map.TryGetValue(key, out var value) || value is not Dictionary<string, object> ear)
            return null;
        var score = ReadDouble(ear, "score");
        if (score == null)
            return null;
        return new DLTEarModeResult
        {
            TargetsPlayed = ReadInt(ear, "targetsPlayed") ?? 0,
            TargetsCorrect = ReadInt(ear, "targetsCorrect") ?? 0,
            Score = score.Value,
            Passed = ear.TryGetValue("passed", out var passed) && passed is bool b && b
        };
    }

    private static int? ReadInt(Dictionary<string, object> map, string key)
    {
        var d = ReadDouble(map, key);
        // Values within 0.001 of a whole number count as integers, so 79.9995 gives 80 and 79.5
        // gives null; values outside the int range also give null.
        if (d == null || Math.Abs(d.Value - Math.Round(d.Value)) >= 0.001 || d.Value > int.MaxValue || d.Value < int.MinValue)
            return null;
        return (int)Math.Round(d.Value);
    }

    /// <summary>
    /// Cloud numbers may arrive as int, long or double.
    /// </summary>
    private static double? ReadDouble(Dictionary<string, object> map, string key)
    {
        if (!map.TryGetValue(key, out var value) || value == null)
            return null;
        return value switch
        {
            int i => i,
            long l => l,
            double d => d,
            _ => null
        };
    }

    /// <summary>
    /// Numbers that fit a long become boxed long, so 90 gives a long and 90.5 gives a double; JSON
    /// null becomes null.
    /// </summary>
    private static object? ToValue(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.Object => element.EnumerateObject().ToDictionary(p => p.Name, p => ToValue(p.Value)!),
        JsonValueKind.Array => element.EnumerateArray().Select(ToValue).ToList(),
        JsonValueKind.String => element.GetString(),
        JsonValueKind.Number => element.TryGetInt64(out var l) ? l : element.GetDouble(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => null
    };
}
