using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using QuadeLia.Models;

namespace QuadeLia.Services;

/// <summary>
/// Sole Windows reader for the bundled ASTB run-plan JSON. Loads
/// <c>Assets/run_plan/run_plan.json</c> once per process, then exposes the
/// presets, components, and time-limit fields the quick picker, card stats,
/// external entry, and run orchestrator all read.
/// </summary>
public static class AstbRunPlanLoader
{
    private const string AssetPath = @"Assets/run_plan/run_plan.json";
    private static readonly object LoadLock = new();
    /// <summary>
    /// Set once by Load under LoadLock; the test hooks replace or clear it under the same lock.
    /// </summary>
    private static AstbRunPlanDocument? _cached;

    /// <summary>Scope-card subtitle line separator (middle dot, flanked by spaces).</summary>
    private const string ScopeComponentSeparator = " · ";

    /// <summary>Loads the bundled settings document (cached for the process).</summary>
    public static AstbRunPlanDocument Load()
    {
        // Lock-free fast path; the second check inside the lock stops two first callers from both
        // reading and parsing the file.
        if (_cached != null)
            return _cached;

        lock (LoadLock)
        {
            if (_cached != null)
                return _cached;

            var json = ReadBundledRunPlanJson();
            // Case-insensitive matching lets camelCase JSON keys bind to PascalCase model
            // properties. A file holding the JSON literal null is turned into an exception here,
            // so it is never cached.
            _cached = JsonSerializer.Deserialize<AstbRunPlanDocument>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
            }) ?? throw new InvalidOperationException("run_plan.json deserialized to null");
            return _cached;
        }
    }

    /// <summary>Clears the memoized document. Test-only.</summary>
    internal static void ResetCacheForTests()
    {
        lock (LoadLock)
        {
            _cached = null;
        }
    }

    /// <summary>Loads from an absolute path. Test-only.</summary>
    internal static void LoadFromAbsolutePathForTests(string absolutePath)
    {
        lock (LoadLock)
        {
            var json = File.ReadAllText(absolutePath);
            _cached = JsonSerializer.Deserialize<AstbRunPlanDocument>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
            }) ?? throw new InvalidOperationException("run_plan.json deserialized to null");
        }
    }

    /// <summary>
    /// Reads <c>Assets/run_plan/run_plan.json</c> from the app directory.
    /// Otherwise walks up to eight parent folders, also looking under a
    /// nested <c>QuadeLia/</c> folder.
    /// </summary>
    private static string ReadBundledRunPlanJson()
    {
        var relativePath = Path.Combine("Assets", "run_plan", "run_plan.json");
        var directPath = Path.Combine(AppContext.BaseDirectory, relativePath);
        if (File.Exists(directPath))
            return File.ReadAllText(directPath);

        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks at most eight levels up from the base directory (depth 0 is the base directory
        // itself) so runs from build output or test folders can still find the source asset.
        for (var depth = 0; depth < 8 && dir != null; dir = dir.Parent, depth++)
        {
            var up = Path.Combine(dir.FullName, relativePath);
            if (File.Exists(up))
                return File.ReadAllText(up);

            var nested = Path.Combine(dir.FullName, "QuadeLia", relativePath);
            if (File.Exists(nested))
                return File.ReadAllText(nested);
        }

        // No fallback document: a missing file fails the first Load, and the next call tries again
        // because nothing was cached.
        throw new FileNotFoundException(
            $"Could not locate run_plan.json (bundled at {relativePath}). BaseDirectory={AppContext.BaseDirectory}");
    }

    /// <summary>Resolved component list for a preset key; throws when the key is unknown.</summary>
    public static IReadOnlyList<RunPlanComponentDef> PresetOrder(string presetKey)
    {
        var doc = Load();
        if (!doc.Presets.TryGetValue(presetKey, out var preset))
            throw new ArgumentException($"Unknown preset: {presetKey}", nameof(presetKey));

        // ToDictionary throws on component codes that differ only in case, since lookups ignore
        // case.
        var byCode = doc.Components.ToDictionary(c => c.Code, StringComparer.OrdinalIgnoreCase);
        return preset.Order
            .Select(code => byCode.TryGetValue(code, out var def)
                ? def
                : throw new InvalidOperationException($"Preset {presetKey} references unknown code {code}"))
            .ToList();
    }

    /// <summary>
    /// Ordered component codes for a preset, in the preset's order.
    /// </summary>
    public static IReadOnlyList<string> PresetCodes(string presetKey)
    {
        return PresetOrder(presetKey).Select(c => c.Code).ToList();
    }

    /// <summary>
    /// The pretest block of a preset: all codes of <see cref="PresetCodes"/>.
    /// </summary>
    public static IReadOnlyList<string> PretestComponentCodes(string presetKey)
        => PresetCodes(presetKey);

    /// <summary>
    /// Order lines for a preset card: a single line holding the preset's codes.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<string>> PresetComponentLines(string presetKey)
    {
        // The result always has exactly one line, because every preset code belongs to the pretest
        // block.
        return new[] { PretestComponentCodes(presetKey) };
    }

    /// <summary>"Choice N (M of X)" label copied from the settings file.</summary>
    public static string ChoiceLabel(string presetKey)
    {
        var doc = Load();
        // Unknown presets give an empty label here instead of the exception that PresetOrder
        // throws.
        return doc.Presets.TryGetValue(presetKey, out var p) ? p.Choice : string.Empty;
    }

    /// <summary>Preset title string.</summary>
    public static string PresetTitle(string presetKey)
    {
        var doc = Load();
        return doc.Presets.TryGetValue(presetKey, out var p) ? p.Title : string.Empty;
    }

    /// <summary>
    /// Maps an external preset key to a preset key present in the bundled JSON,
    /// trying an exact match first and then a case-insensitive one.
    /// </summary>
    public static bool TryNormalizePresetKey(string? presetKey, out string normalized)
    {
        normalized = string.Empty;
        if (string.IsNullOrWhiteSpace(presetKey))
            return false;

        var trimmed = presetKey.Trim();
        var doc = Load();
        // An exact match wins first, so when keys differ only in case the exact key is kept.
        if (doc.Presets.ContainsKey(trimmed))
        {
            normalized = trimmed;
            return true;
        }

        foreach (var key in doc.Presets.Keys)
        {
            if (string.Equals(key, trimmed, StringComparison.OrdinalIgnoreCase))
            {
                normalized = key;
                return true;
            }
        }

        return false;
    }

    public static bool IsAcademic(RunPlanComponentDef def)
        => string.Equals(def.Kind, "academic", StringComparison.OrdinalIgnoreCase);

    public static bool IsSimulator(RunPlanComponentDef def)
        => string.Equals(def.Kind, "simulator", StringComparison.OrdinalIgnoreCase);

    public static bool IsSimulatorCode(string code)
    {
        var def = Load().Components.FirstOrDefault(c => string.Equals(c.Code, code, StringComparison.OrdinalIgnoreCase));
        // Uses the Kind from the JSON, while IsAcademicCode below uses the fixed code table, so
        // the two can disagree for a code the JSON labels differently.
        return def is not null && IsSimulator(def);
    }

    public static bool IsAcademicCode(string code)
        => TryMapAcademicSubject(code, out _);

    /// <summary>
    /// Scope-card subtitle built from the preset order through the display-name catalog:
    /// <code>
    /// {academic display names joined by " · "}
    /// {simulator display names joined by " · "}            only when ≥1 simulator exists
    /// </code>
    /// </summary>
    public static string ScopePresetComponentSubtitle(string presetKey)
    {
        var order = PresetOrder(presetKey);
        var academicLine = string.Join(
            ScopeComponentSeparator,
            ComponentDisplayNames(order.Where(IsAcademic).Select(c => c.Code)));
        var simulatorLine = string.Join(
            ScopeComponentSeparator,
            ComponentDisplayNames(order.Where(IsSimulator).Select(c => c.Code)));

        // Blank lines are dropped, so an academics-only preset gives one line with no trailing
        // newline.
        return string.Join(
            "\n",
            new[] { academicLine, simulatorLine }.Where(static s => !string.IsNullOrWhiteSpace(s)));
    }

    /// <summary>
    /// Secondary stats line: <c>{questions} questions · {time}</c>, or just the
    /// time when the preset has no academic questions.
    /// </summary>
    public static string ScopePresetStatsLine(string presetKey)
    {
        var questionCount = AcademicQuestionCount(presetKey);
        var timeText = FormattedTimeLimit(presetKey);
        // Covers simulator-only presets, which would otherwise read "0 questions · ...".
        if (questionCount <= 0)
            return timeText;

        return $"{questionCount} questions · {timeText}";
    }

    /// <summary>Total academic questions in the preset order.</summary>
    public static int AcademicQuestionCount(string presetKey)
    {
        return PresetOrder(presetKey)
            .Where(IsAcademic)
            .Sum(c => ComponentQuestionCount(c.Code));
    }

    /// <summary>
    /// Summed component minutes for scope-card time: exact for academics-only
    /// presets, a rounded estimate when simulators are included.
    /// </summary>
    public static string FormattedTimeLimit(string presetKey)
    {
        var order = PresetOrder(presetKey);
        var isFullRun = order.Any(IsSimulator);
        // Components with no EstimateMinutes add 0 here, whereas EstimatedTimeForCode assumes 15
        // for an unknown code.
        var totalMinutes = order.Sum(c => c.EstimateMinutes ?? 0);
        if (!isFullRun)
            return FormatExactMinutes(totalMinutes);

        return FormatEstimatedTotal(totalMinutes);
    }

    public static string FormatExactMinutes(int totalMinutes)
    {
        if (totalMinutes <= 0)
            return "0 min";

        var hours = totalMinutes / 60;
        var minutes = totalMinutes % 60;
        if (hours > 0 && minutes > 0)
            return $"{hours}h {minutes}m";
        if (hours > 0)
            return $"{hours}h";
        return $"{minutes} min";
    }

    /// <summary>Rough total rounded up to 15 minutes and labeled approximate.</summary>
    public static string FormatEstimatedTotal(int totalMinutes)
    {
        if (totalMinutes <= 0)
            return "about 0 min";

        const int bucketMinutes = 15;
        // Rounds up to the next 15-minute step, for example 94 becomes 105, shown as "about 1h
        // 45m"; an exact multiple such as 90 stays "about 1h 30m".
        var rounded = (int)(Math.Ceiling(totalMinutes / (double)bucketMinutes) * bucketMinutes);
        var hours = rounded / 60;
        var minutes = rounded % 60;
        var timeText = hours > 0 && minutes > 0
            ? $"{hours}h {minutes}m"
            : hours > 0
                ? $"{hours}h"
                : $"{minutes}m";
        return $"about {timeText}";
    }

    /// <summary>Display names for component codes, preserving input order.</summary>
    public static IReadOnlyList<string> ComponentDisplayNames(IEnumerable<string> codes)
        => codes.Select(DisplayNameForCode).ToList();

    /// <summary>
    /// Display names for the ASTB component-code catalog
    /// (<see cref="ComponentDisplayNames"/> is a map over this). Unknown codes
    /// are returned unchanged.
    /// </summary>
    public static string DisplayNameForCode(string code) => code.ToUpperInvariant() switch
    {
        "MST" => "Math",
        "RCT" => "Reading",
        "MCT" => "Mechanical",
        "ANIT" => "Aviation",
        "UAV" => "UAV Tracking",
        "TI" => "Terrain Identification",
        "DLT" => "Dichotic Listening",
        "RC" => "Rear Cockpit",
        "ACT" => "Attention Control",
        _ => code,
    };

    /// <summary>
    /// Academic question counts per component code (0 for other codes).
    /// </summary>
    public static int ComponentQuestionCount(string code) => code.ToUpperInvariant() switch
    {
        "MST" => 30,
        "RCT" => 20,
        "MCT" => 20,
        "ANIT" => 20,
        _ => 0,
    };

    /// <summary>
    /// Sum academic questions on the launch plan.
    /// </summary>
    public static int AcademicQuestionTotal(string presetKey)
    {
        return PresetOrder(presetKey)
            .Where(IsAcademic)
            .Sum(c => ComponentQuestionCount(c.Code));
    }

    public static bool TryMapAcademicSubject(string code, out TestSubject subject)
    {
        // The default arm only fills the out value; callers must check the return value, which is
        // false for any code outside the four academic ones.
        subject = code.ToUpperInvariant() switch
        {
            "MST" => TestSubject.MathKnowledgeSkills,
            "RCT" => TestSubject.ReadingComprehension,
            "MCT" => TestSubject.MechanicalComprehension,
            "ANIT" => TestSubject.AviationNauticalInformation,
            _ => TestSubject.MathKnowledgeSkills,
        };

        return code.ToUpperInvariant() is "MST" or "RCT" or "MCT" or "ANIT";
    }

    /// <summary>Whether the preset's first component is a simulator.</summary>
    public static bool PresetStartsWithSimulator(string presetKey)
    {
        var order = PresetOrder(presetKey);
        return order.Count > 0 && IsSimulator(order[0]);
    }

    /// <summary>Estimated time text for a component code ("N min", 15 when unknown).</summary>
    public static string EstimatedTimeForCode(string code)
    {
        var def = Load().Components.FirstOrDefault(c => string.Equals(c.Code, code, StringComparison.OrdinalIgnoreCase));
        // Falls back to 15 both when the code is not in the JSON and when its EstimateMinutes is
        // null.
        var minutes = def?.EstimateMinutes ?? 15;
        return $"{minutes} min";
    }

    /// <summary>Catalog-backed title for an academic or simulator component code.</summary>
    public static string ComponentTitleForCode(string code)
    {
        return code.ToUpperInvariant() switch
        {
            "MST" => FullRunPlan.ComponentTitle(TestSubject.MathKnowledgeSkills),
            "RCT" => FullRunPlan.ComponentTitle(TestSubject.ReadingComprehension),
            "MCT" => FullRunPlan.ComponentTitle(TestSubject.MechanicalComprehension),
            "ANIT" => FullRunPlan.ComponentTitle(TestSubject.AviationNauticalInformation),
            "UAV" => "UAV Tracking",
            "TI" => "Terrain Identification",
            "DLT" => "Dichotic Listening Test (DLT)",
            "RC" => "Rear Cockpit Simulator (RC)",
            "ACT" => "Attention Control Test (ACT)",
            _ => DisplayNameForCode(code),
        };
    }

    /// <summary>Catalog-backed description for an academic or simulator component code.</summary>
    public static string ComponentDescriptionForCode(string code)
    {
        // Academic codes take their text from FullRunPlan; other codes use the fixed strings
        // below.
        if (TryMapAcademicSubject(code, out var subject))
            return FullRunPlan.Description(subject);

        return code.ToUpperInvariant() switch
        {
            "UAV" => "Track the requested target and pick it from the moving aircraft. 48 targets with hard difficulty and Rapid Fire on.",
            "TI" => "Identify the terrain view that matches the map. 20 questions with 30 seconds each.",
            "DLT" => "Respond to the target ear while ignoring the other ear. Two 90-second sessions. Headphones are required.",
            "RC" => "Fly the rear cockpit through the throttle, joystick, combo, listening and emergency blocks.",
            "ACT" => "Measures focused attention and quick decision making under time pressure. Two short attempts with a break between them.",
            _ => $"{DisplayNameForCode(code)} is part of this Full ASTB run.",
        };
    }

    public static bool PresetIsAcademicsOnly(string presetKey)
        => PresetOrder(presetKey).All(IsAcademic);
}
