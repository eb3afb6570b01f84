/*
 * Converts the results of a full-mode RC run to and from a nested string-keyed map with a schema
 * version, and back again. BuildCloudMap first tries to reuse the data's SourceCloudMap: it
 * normalizes any JSON elements and nested maps, and returns that map unchanged if it passes the
 * version-2 check. Otherwise it builds the map from the section results. That map holds fixed
 * block maps, an optional listening block, an emergency block, one map per emergency session and
 * flat mirrors of three sections. TryDecode reverses this with tolerant Read helpers that fall
 * back to 0, false, null or empty when a key is missing or holds an unexpected type. TryDecode
 * stores a shallow copy of the decoded map as SourceCloudMap, so a later BuildCloudMap on that
 * data re-emits the received map.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using QuadeLia.Services;

namespace QuadeLia.Views.Tests.PBM.RCSimulator.Models;

/// <summary>
/// V2 full-mode cloud results: per-block nested maps.
/// </summary>
public static class RCFullModePayload
{
    /// <summary>
    /// Written into every built map; IsVersion2ExamMap accepts this value or anything higher.
    /// </summary>
    public const int SchemaVersion = 2;
    public const string DeviceClassDesktop = "desktop";

    /// <summary>
    /// Planned durations come from RCFullProfile. The emergency value is the whole block (180
    /// seconds), not the 60-second stage length.
    /// </summary>
    private const int ThrottlePlannedSeconds = RCFullProfile.ThrottleBlockSeconds;
    private const int JoystickPlannedSeconds = RCFullProfile.JoystickBlockSeconds;
    private const int ComboPlannedSeconds = RCFullProfile.ComboBlockSeconds;
    private const int ListeningPlannedSeconds = RCFullProfile.ListeningComboBlockSeconds;
    private const int EmergenciesPlannedSeconds = RCFullProfile.EmergencyComboBlockSeconds;

    /// <summary>
    /// This order matches the emergencyFire, emergencyEngine and emergencyPropeller keys, written
    /// from session indexes 0, 1 and 2, and the order TryDecode appends them back.
    /// </summary>
    public const string EmergencyOrder = "fire,engine,propeller";
    public const int EmergencySessionSeconds = 60;
    public const int EmergencyResponseWindowSeconds = 10;

    /// <summary>
    /// A map counts as version 2 only if it is non-null, its schemaVersion reads as at least 2, and
    /// block1 to block3 are all string-keyed dictionaries. block4 and block5 are not required.
    /// </summary>
    public static bool IsVersion2ExamMap(IDictionary<string, object> map)
    {
        if (map == null)
        {
            return false;
        }

        // ReadInt accepts an int, long, double or numeric string, so "2" or 2.0 both pass. A
        // missing key reads as 0 and is rejected.
        if (ReadInt(map, "schemaVersion") < SchemaVersion)
        {
            return false;
        }

        // ReadMap returns null for anything that is not an IDictionary<string, object>. A map that
        // still holds raw JsonElement values fails here, which is why BuildCloudMap normalizes
        // before checking.
        return ReadMap(map, "block1") != null
               && ReadMap(map, "block2") != null
               && ReadMap(map, "block3") != null;
    }

    public static Dictionary<string, object> BuildCloudMap(RCFullModeData data)
    {
        if (data == null)
        {
            throw new ArgumentNullException(nameof(data));
        }

        // Normalization returns null for a null or empty source, which sends the method down the
        // rebuild path.
        var source = NormalizeReceivedMap(data.SourceCloudMap);
        if (source != null && IsVersion2ExamMap(source))
        {
            return source;
        }

        // Null sections become empty results so the block and mirror builders below can read their
        // properties without null checks.
        var throttle = data.ThrottleSection ?? new RCFullModeSectionResult();
        var joystick = data.JoystickSection ?? new RCFullModeSectionResult();
        var combo = data.ComboSection ?? new RCFullModeSectionResult();
        var listening = data.ListeningSection ?? new RCFullModeSectionResult();
        var emergencyCombo = data.EmergencySection ?? new RCFullModeSectionResult();

        bool includeListening = data.IncludeListeningBlock;
        int blockCount = RCFullProfile.GetBlockCount(includeListening);
        // Break i is the pause before block i+1. BreakBeforeSeconds maps block index n to
        // breaks[n-1], so block1 always gets 0.
        var breaks = data.BreakDurationsSeconds ?? new List<double>();
        bool hasListening = includeListening;

        // block1 to block3, the speed ramp, the emergency summary and the three emergency session
        // maps are always written. The mirror maps cover only the throttle, joystick and combo
        // sections.
        var result = new Dictionary<string, object>
        {
            ["schemaVersion"] = SchemaVersion,
            ["deviceClass"] = DeviceClassDesktop,
            ["listeningTask"] = includeListening,
            ["blockCount"] = blockCount,
            ["block1"] = BuildBlockMap(
                "throttle",
                ThrottlePlannedSeconds,
                throttle,
                RCFullProfile.ThrottlePassThreshold,
                breakBeforeSeconds: BreakBeforeSeconds(breaks, 0),
                includeTargetBias: false),
            ["block2"] = BuildBlockMap(
                "joystick",
                JoystickPlannedSeconds,
                joystick,
                passThreshold: RCFullProfile.JoystickPassThreshold,
                breakBeforeSeconds: BreakBeforeSeconds(breaks, 1),
                includeTargetBias: false),
            ["block3"] = BuildBlockMap(
                "combo",
                ComboPlannedSeconds,
                combo,
                passThreshold: RCFullProfile.ComboPassThreshold,
                breakBeforeSeconds: BreakBeforeSeconds(breaks, 2),
                includeTargetBias: true),
            ["speedRamp"] = new Dictionary<string, object>
            {
                ["stepSeconds"] = RCFullProfile.EmergencyComboStageSeconds,
                ["stepCount"] = RCFullProfile.EmergencyComboStageCount,
                ["step1"] = "moderate",
                ["step2"] = "hard",
                ["step3"] = "veryHard",
            },
            ["emergencies"] = new Dictionary<string, object>
            {
                ["order"] = EmergencyOrder,
                ["sessionSeconds"] = EmergencySessionSeconds,
                ["responseWindowSeconds"] = EmergencyResponseWindowSeconds,
                ["correctCount"] = CountCorrectEmergencies(emergencyCombo),
            },
            ["emergencyFire"] = BuildEmergencyResultMap(emergencyCombo, 0, 1),
            ["emergencyEngine"] = BuildEmergencyResultMap(emergencyCombo, 1, 2),
            ["emergencyPropeller"] = BuildEmergencyResultMap(emergencyCombo, 2, 3),
            ["breakDurations"] = breaks.Select(b => (double)b).ToList(),
            ["totalTimeUsed"] = data.TotalTimeUsed,
            ["overallPassed"] = data.OverallPassed,
            ["throttleSection"] = BuildSectionMirrorMap(throttle),
            ["joystickSection"] = BuildSectionMirrorMap(joystick),
            ["comboSection"] = BuildSectionMirrorMap(combo),
        };

        // block4 and the listening summary map are written only when the listening block is
        // included. TryDecode also requires block4 before it treats listening as present.
        if (hasListening)
        {
            // The listening block reuses the combo pass threshold, not ListeningPassThreshold,
            // which goes into the separate listening map.
            result["block4"] = BuildBlockMap(
                "listening",
                ListeningPlannedSeconds,
                listening,
                passThreshold: RCFullProfile.ComboPassThreshold,
                breakBeforeSeconds: BreakBeforeSeconds(breaks, 3),
                includeTargetBias: true);
            result["listening"] = BuildListeningMap(data.ListeningSummary);
        }

        // The emergency block is always keyed block5, even when there is no block4. Only its break
        // index shifts: with breaks [20, 30, 40] and no listening, it gets breaks[2] = 40.
        result["block5"] = BuildBlockMap(
            "emergencies",
            EmergenciesPlannedSeconds,
            emergencyCombo,
            passThreshold: RCFullProfile.ComboPassThreshold,
            breakBeforeSeconds: BreakBeforeSeconds(breaks, hasListening ? 4 : 3),
            includeTargetBias: true);

        return result;
    }

    /// <summary>
    /// Returns false with null data when the map fails the version-2 check. Otherwise it always
    /// returns true and fills every section, using empty results for absent optional blocks.
    /// </summary>
    public static bool TryDecode(IDictionary<string, object> map, out RCFullModeData data)
    {
        data = null;
        if (!IsVersion2ExamMap(map))
        {
            return false;
        }

        var b1 = ReadMap(map, "block1");
        var b2 = ReadMap(map, "block2");
        var b3 = ReadMap(map, "block3");
        var b4 = ReadMap(map, "block4");
        var b5 = ReadMap(map, "block5");
        var listening = ReadMap(map, "listening");

        // Listening counts as present only when the flag reads true and block4 is a dictionary. A
        // flag without block4 decodes as no listening block.
        bool includeListening = ReadBool(map, "listeningTask") && b4 != null;
        // b1 to b3 are non-null here because IsVersion2ExamMap already required them. b4 and b5
        // are decoded only after their own checks.
        var throttle = DecodeSection(b1, isCombo: false);
        var joystick = DecodeSection(b2, isCombo: false);
        var combo = DecodeSection(b3, isCombo: true);

        // Without a listening block, the listening section stays an empty result rather than null.
        var listeningSection = new RCFullModeSectionResult();
        if (includeListening)
        {
            listeningSection = DecodeSection(b4, isCombo: true);
            // Listening summary fields are filled only when a listening map exists. A block4 alone
            // yields scores and bias values but no summary.
            if (listening != null)
            {
                var summary = DecodeListeningSummary(listening);
                listeningSection.ListeningSummary = summary;
                listeningSection.IsDLTDataAvailable = true;
                listeningSection.DLTScore = summary.Score;
                // For example, 7 of 9 left targets correct gives 77.78, which rounds to 78. With
                // zero targets played, the ear percentage is null.
                listeningSection.DLTLeftEarScorePercent = Percent(summary.LeftTargetsCorrect, summary.LeftTargetsPlayed);
                listeningSection.DLTRightEarScorePercent = Percent(summary.RightTargetsCorrect, summary.RightTargetsPlayed);
            }
        }

        // Without block5, the emergency section stays an empty result and its session maps are
        // ignored.
        var emergencyCombo = new RCFullModeSectionResult();
        if (b5 != null)
        {
            emergencyCombo = DecodeSection(b5, isCombo: true);
            var emergencySessions = new List<RCFullModeEmergencySessionResult>();
            // Sessions are appended in fire, engine, propeller order, and absent maps are skipped.
            // If the fire map is missing, index 0 holds the engine session.
            AppendEmergencySession(emergencySessions, ReadMap(map, "emergencyFire"), "Fire");
            AppendEmergencySession(emergencySessions, ReadMap(map, "emergencyEngine"), "Engine");
            AppendEmergencySession(emergencySessions, ReadMap(map, "emergencyPropeller"), "Propeller");
            emergencyCombo.EmergencySessions = emergencySessions;

            // The section-level emergency fields reflect only the first session. It counts as data
            // when it was correct, timed out, or has a positive reaction time.
            var first = emergencySessions.Count > 0 ? emergencySessions[0] : null;
            emergencyCombo.IsEmergencyDataAvailable = first != null
                                                      && (first.WasCorrect || first.TimedOut || first.ReactionTimeSeconds > 0);
            emergencyCombo.EmergencyPresented = first?.EmergencyPresented;
            emergencyCombo.EmergencyReactionTime = first?.ReactionTimeSeconds;
            emergencyCombo.WasEmergencyResponseCorrect = first?.WasCorrect;
        }

        data = new RCFullModeData
        {
            ThrottleSection = throttle,
            JoystickSection = joystick,
            ComboSection = combo,
            ListeningSection = listeningSection,
            EmergencySection = emergencyCombo,
            IncludeListeningBlock = includeListening,
            TotalTimeUsed = ReadInt(map, "totalTimeUsed"),
            OverallPassed = ReadBool(map, "overallPassed"),
            BreakDurationsSeconds = ReadDoubleList(map, "breakDurations"),
            SourceCloudMap = new Dictionary<string, object>(map, StringComparer.Ordinal),
        };

        return true;
    }

    /// <summary>
    /// Builds one block map from a section result. The pass threshold, planned duration and break
    /// come from the caller rather than the section.
    /// </summary>
    private static Dictionary<string, object> BuildBlockMap(
        string kind,
        int plannedSeconds,
        RCFullModeSectionResult section,
        int passThreshold,
        int breakBeforeSeconds,
        bool includeTargetBias)
    {
        var map = new Dictionary<string, object>
        {
            ["kind"] = kind,
            ["plannedSeconds"] = plannedSeconds,
            ["timeUsed"] = section.TimeUsed,
            ["score"] = section.Score,
            ["passThreshold"] = passThreshold,
            ["passed"] = section.Passed,
            ["breakBeforeSeconds"] = breakBeforeSeconds,
        };

        // Target bias is written only for combo-style blocks. Null values become 0, so decoding
        // reads them back as 0, not null.
        if (includeTargetBias)
        {
            map["targetBiasMain"] = section.TargetBiasMain ?? 0;
            map["targetBiasAzimuth"] = section.TargetBiasAzimuth ?? 0;
            map["targetBiasDifference"] = section.TargetBiasDifference ?? 0;
        }

        return map;
    }

    /// <summary>
    /// Copies the map into an ordinal-keyed dictionary and converts each value. It returns null for
    /// null or empty input so callers can tell that nothing was received.
    /// </summary>
    private static Dictionary<string, object> NormalizeReceivedMap(IDictionary<string, object> source)
    {
        if (source == null || source.Count == 0)
        {
            return null;
        }

        var normalized = new Dictionary<string, object>(StringComparer.Ordinal);
        foreach (var pair in source)
        {
            normalized[pair.Key] = NormalizeReceivedValue(pair.Value);
        }

        return normalized;
    }

    /// <summary>
    /// Nested maps and lists are normalized recursively. JSON elements go through
    /// JsonElementConverter, and other values pass through unchanged.
    /// </summary>
    private static object NormalizeReceivedValue(object value)
    {
        switch (value)
        {
            case System.Text.Json.JsonElement element:
                return JsonElementConverter.ToClrValue(element);
            case IDictionary<string, object> dict:
                // An empty nested map comes back as a new empty dictionary instead of the null
                // that NormalizeReceivedMap returns, so the key keeps a dictionary value.
                return NormalizeReceivedMap(dict) ?? new Dictionary<string, object>(StringComparer.Ordinal);
            // A string is not matched here, because string is IEnumerable<char> and char is a
            // value type. Only reference-element sequences become a List<object>.
            case IEnumerable<object> list:
                return list.Select(NormalizeReceivedValue).ToList();
            default:
                return value;
        }
    }

    /// <summary>
    /// A null summary is written as defaults. A blank first ear becomes "left" and other values are
    /// lowercased. passed is true if the stored flag is set or the score reaches 80.
    /// </summary>
    private static Dictionary<string, object> BuildListeningMap(RCDLTListeningSummary summary)
    {
        var s = summary ?? new RCDLTListeningSummary();
        return new Dictionary<string, object>
        {
            ["firstEar"] = string.IsNullOrWhiteSpace(s.FirstEar) ? "left" : s.FirstEar.ToLowerInvariant(),
            ["switchCount"] = s.SwitchCount,
            ["switchesToLeft"] = s.SwitchesToLeft,
            ["switchesToRight"] = s.SwitchesToRight,
            ["switchIntervalMinSeconds"] = s.SwitchIntervalMinSeconds,
            ["switchIntervalMaxSeconds"] = s.SwitchIntervalMaxSeconds,
            ["soundInterval"] = s.SoundInterval,
            ["targetsPlayed"] = s.TargetsPlayed,
            ["targetsCorrect"] = s.TargetsCorrect,
            ["targetsMissed"] = s.TargetsMissed,
            ["wrongButton"] = s.WrongButton,
            ["leftTargetsPlayed"] = s.LeftTargetsPlayed,
            ["leftTargetsCorrect"] = s.LeftTargetsCorrect,
            ["rightTargetsPlayed"] = s.RightTargetsPlayed,
            ["rightTargetsCorrect"] = s.RightTargetsCorrect,
            ["score"] = s.Score,
            ["passThreshold"] = RCFullProfile.ListeningPassThreshold,
            ["passed"] = s.Passed || s.Score >= RCFullProfile.ListeningPassThreshold,
        };
    }

    /// <summary>
    /// The index picks the session from the list and session is the 1-based number written into the
    /// map. A missing session still produces a map with 0 reaction time and false flags.
    /// </summary>
    private static Dictionary<string, object> BuildEmergencyResultMap(RCFullModeSectionResult emergency, int index, int session)
    {
        var sessionResult = emergency?.EmergencySessions != null && emergency.EmergencySessions.Count > index
            ? emergency.EmergencySessions[index]
            : null;

        return new Dictionary<string, object>
        {
            ["session"] = session,
            ["reactionTime"] = sessionResult?.ReactionTimeSeconds ?? 0d,
            ["correct"] = sessionResult?.WasCorrect ?? false,
            ["timedOut"] = sessionResult?.TimedOut ?? false,
        };
    }

    /// <summary>
    /// Flattens every section field. Null values become 0 or false, a blank target ear becomes
    /// "Random" and a blank emergency name becomes "None".
    /// </summary>
    private static Dictionary<string, object> BuildSectionMirrorMap(RCFullModeSectionResult section)
    {
        var s = section ?? new RCFullModeSectionResult();
        return new Dictionary<string, object>
        {
            ["score"] = s.Score,
            ["timeUsed"] = s.TimeUsed,
            ["passed"] = s.Passed,
            ["targetBiasAzimuth"] = s.TargetBiasAzimuth ?? 0,
            ["targetBiasMain"] = s.TargetBiasMain ?? 0,
            ["targetBiasDifference"] = s.TargetBiasDifference ?? 0,
            ["isDLTDataAvailable"] = s.IsDLTDataAvailable ?? false,
            ["dltScore"] = s.DLTScore ?? 0d,
            ["dltSoundInterval"] = s.DLTSoundInterval ?? 0d,
            ["dltTargetEar"] = string.IsNullOrWhiteSpace(s.DLTTargetEar) ? "Random" : s.DLTTargetEar,
            ["isEmergencyDataAvailable"] = s.IsEmergencyDataAvailable,
            ["emergencyReactionTime"] = s.EmergencyReactionTime ?? 0d,
            ["wasEmergencyResponseCorrect"] = s.WasEmergencyResponseCorrect ?? false,
            ["emergencyPresented"] = string.IsNullOrWhiteSpace(s.EmergencyPresented) ? "None" : s.EmergencyPresented,
        };
    }

    /// <summary>
    /// Index 0, a null list or a list shorter than the index all give 0.
    /// </summary>
    private static int BreakBeforeSeconds(List<double> breaks, int breakIndex)
    {
        if (breakIndex <= 0 || breaks == null || breaks.Count < breakIndex)
        {
            return 0;
        }

        // Math.Round uses banker's rounding here, so 30.5 becomes 30 and 31.5 becomes 32.
        return (int)Math.Round(breaks[breakIndex - 1]);
    }

    /// <summary>
    /// Gives 0 when the section or its session list is null.
    /// </summary>
    private static int CountCorrectEmergencies(RCFullModeSectionResult emergency) =>
        emergency?.EmergencySessions?.Count(session => session.WasCorrect) ?? 0;

    /// <summary>
    /// Bias fields are read only for combo blocks. NullableInt keeps them null when the key is
    /// absent or null, which differs from the 0 that BuildBlockMap writes.
    /// </summary>
    private static RCFullModeSectionResult DecodeSection(IDictionary<string, object> block, bool isCombo)
    {
        var section = new RCFullModeSectionResult
        {
            Score = ReadInt(block, "score"),
            TimeUsed = ReadInt(block, "timeUsed"),
            Passed = ReadBool(block, "passed"),
            TargetBiasMain = isCombo ? NullableInt(block, "targetBiasMain") : null,
            TargetBiasAzimuth = isCombo ? NullableInt(block, "targetBiasAzimuth") : null,
            TargetBiasDifference = isCombo ? NullableInt(block, "targetBiasDifference") : null,
        };

        return section;
    }

    /// <summary>
    /// A missing or non-string first ear decodes as "left". The pass threshold is always taken from
    /// the profile, not from the map.
    /// </summary>
    private static RCDLTListeningSummary DecodeListeningSummary(IDictionary<string, object> listening)
    {
        return new RCDLTListeningSummary
        {
            FirstEar = (ReadString(listening, "firstEar") ?? "left").ToLowerInvariant(),
            SwitchCount = ReadInt(listening, "switchCount"),
            SwitchesToLeft = ReadInt(listening, "switchesToLeft"),
            SwitchesToRight = ReadInt(listening, "switchesToRight"),
            SwitchIntervalMinSeconds = ReadInt(listening, "switchIntervalMinSeconds"),
            SwitchIntervalMaxSeconds = ReadInt(listening, "switchIntervalMaxSeconds"),
            SoundInterval = ReadDouble(listening, "soundInterval"),
            TargetsPlayed = ReadInt(listening, "targetsPlayed"),
            TargetsCorrect = ReadInt(listening, "targetsCorrect"),
            TargetsMissed = ReadInt(listening, "targetsMissed"),
            WrongButton = ReadInt(listening, "wrongButton"),
            LeftTargetsPlayed = ReadInt(listening, "leftTargetsPlayed"),
            LeftTargetsCorrect = ReadInt(listening, "leftTargetsCorrect"),
            RightTargetsPlayed = ReadInt(listening, "rightTargetsPlayed"),
            RightTargetsCorrect = ReadInt(listening, "rightTargetsCorrect"),
            Score = ReadDouble(listening, "score"),
            PassThreshold = RCFullProfile.ListeningPassThreshold,
            Passed = ReadBool(listening, "passed"),
        };
    }

    /// <summary>
    /// A missing session map adds nothing, so the list can hold fewer than three entries. The name
    /// comes from the caller, not the map.
    /// </summary>
    private static void AppendEmergencySession(
        List<RCFullModeEmergencySessionResult> sessions,
        IDictionary<string, object> map,
        string name)
    {
        if (map == null)
        {
            return;
        }

        sessions.Add(new RCFullModeEmergencySessionResult
        {
            EmergencyPresented = name,
            ReactionTimeSeconds = ReadDouble(map, "reactionTime"),
            WasCorrect = ReadBool(map, "correct"),
            TimedOut = ReadBool(map, "timedOut"),
        });
    }

    /// <summary>
    /// Separates a missing or null key, which gives null, from a stored value, which ReadInt
    /// converts and may turn into 0.
    /// </summary>
    private static int? NullableInt(IDictionary<string, object> source, string key)
    {
        if (!source.TryGetValue(key, out var value) || value == null)
        {
            return null;
        }

        return ReadInt(source, key);
    }

    /// <summary>
    /// A played count of zero or less gives null instead of dividing by zero. Midpoints round away
    /// from zero, so 12.5 becomes 13.
    /// </summary>
    private static int? Percent(int correct, int played)
    {
        if (played <= 0)
        {
            return null;
        }

        return (int)Math.Round(correct / (double)played * 100d, MidpointRounding.AwayFromZero);
    }

    private static IDictionary<string, object> ReadMap(IDictionary<string, object> source, string key)
    {
        return source.TryGetValue(key, out var value) && value is IDictionary<string, object> dict ? dict : null;
    }

    /// <summary>
    /// A value that is not a string reads as null, the same as a missing key.
    /// </summary>
    private static string ReadString(IDictionary<string, object> source, string key)
    {
        return source.TryGetValue(key, out var value) ? value as string : null;
    }

    /// <summary>
    /// longs are clamped to the int range, and doubles, floats and decimals use banker's rounding
    /// (2.5 becomes 2). Strings parse with the invariant culture, and true and false give 1 and 0.
    /// Any other type gives 0.
    /// </summary>
    private static int ReadInt(IDictionary<string, object> source, string key)
    {
        if (!source.TryGetValue(key, out var value) || value == null)
        {
            return 0;
        }

        return value switch
        {
            int i => i,
            long l => l > int.MaxValue ? int.MaxValue : l < int.MinValue ? int.MinValue : (int)l,
            double d => (int)Math.Round(d),
            float f => (int)Math.Round(f),
            decimal dec => (int)Math.Round(dec),
            string s when int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) => parsed,
            bool b => b ? 1 : 0,
            _ => 0,
        };
    }

    /// <summary>
    /// Numeric types are widened to double, and strings parse with invariant float rules. Missing,
    /// null or other values give 0.
    /// </summary>
    private static double ReadDouble(IDictionary<string, object> source, string key)
    {
        if (!source.TryGetValue(key, out var value) || value == null)
        {
            return 0;
        }

        return value switch
        {
            double d => d,
            float f => f,
            int i => i,
            long l => l,
            decimal dec => (double)dec,
            string s when double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) => parsed,
            _ => 0,
        };
    }

    /// <summary>
    /// Accepts a bool, a string that bool.TryParse understands, or a nonzero int or long. Any other
    /// type, including a double, reads as false.
    /// </summary>
    private static bool ReadBool(IDictionary<string, object> source, string key)
    {
        if (!source.TryGetValue(key, out var value) || value == null)
        {
            return false;
        }

        return value switch
        {
            bool b => b,
            string s when bool.TryParse(s, out var parsed) => parsed,
            int i => i != 0,
            long l => l != 0,
            _ => false,
        };
    }

    private static List<double> ReadDoubleList(IDictionary<string, object> source, string key)
    {
        var result = new List<double>();
        // Strings are rejected first because they would otherwise be enumerated character by
        // character.
        if (!source.TryGetValue(key, out var value) || value == null || value is string)
        {
            return result;
        }

        // Only numeric items are kept, and others are skipped silently. A non-enumerable value
        // gives an empty list.
        if (value is System.Collections.IEnumerable enumerable)
        {
            foreach (var item in enumerable)
            {
                switch (item)
                {
                    case double d:
                        result.Add(d);
                        break;
                    case float f:
                        result.Add(f);
                        break;
                    case int i:
                        result.Add(i);
                        break;
                    case long l:
                        result.Add(l);
                        break;
                    case decimal dec:
                        result.Add((double)dec);
                        break;
                }
            }
        }

        return result;
    }
}
