using System;
using System.Collections.Generic;
using System.Linq;

namespace QuadeLia.Models;

/// <summary>
/// User-facing Full Test v2 exit / continue wording. Pure projection of the frozen v1
/// content catalog; no WinUI, Android, SQLite, or session refresh.
/// </summary>
public static class FullTestV2ExitCopy
{
    public const string ProgressTabName = "Full Test Scores";

    public const string LeaveRunTitle = "Leave this run?";

    /// <summary>Sentence fragment after <see cref="CheckpointExitMessage"/> saved summary.</summary>
    public const string ContinueOrStartAgainLine =
        "Continue later from Full Test Scores in User Progress, or start again from Tests.";

    /// <summary>Used after a completed leg when the continue target is already resumed past.</summary>
    public const string StartAgainLine = "You can start again from Tests.";

    public const string PreTestExitMessage =
        "Nothing is saved yet. Leaving ends this test before the first component starts. You can start again from Tests.";

    /// <summary>
    /// Only these three preset keys use the Full Test run host, compared case-insensitively; null
    /// returns false.
    /// </summary>
    public static bool UsesFullTestRunHost(string? presetKey) =>
        string.Equals(presetKey, "all", StringComparison.OrdinalIgnoreCase)
        || string.Equals(presetKey, "anit", StringComparison.OrdinalIgnoreCase)
        || string.Equals(presetKey, "sims", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Simulator exit should consult the current run leg (even if a simulator is still hosted),
    /// because acknowledged results complete before navigating to the next component.
    /// </summary>
    public static string ResolveLegPlanCode(FullRunSimulatorContext? fullRun)
    {
        if (!string.IsNullOrWhiteSpace(fullRun?.Code))
        {
            // Trimmed and upper-cased so it matches the catalog keys in
            // CheckpointContinueTargetName.
            return fullRun!.Code!.Trim().ToUpperInvariant();
        }

        return string.Empty;
    }

    /// <summary>Prefer server leg context, then manager.CurrentPlanCode, then empty.</summary>
    public static string ResolveLegPlanCode(string? currentPlanCodeFromManager, FullRunSimulatorContext? fullRun)
    {
        string fromRun = ResolveLegPlanCode(fullRun);
        if (!string.IsNullOrWhiteSpace(fromRun))
        {
            return fromRun;
        }

        // The manager code is returned as given, without trimming or upper-casing, unlike the run
        // code.
        return currentPlanCodeFromManager ?? string.Empty;
    }

    /// <summary>Frozen v2 catalog display name for the next suite (name only, per-test continue scope).</summary>
    public static string CheckpointContinueTargetName(string? code) =>
        code?.ToUpperInvariant() switch
        {
            "UAV" => $"{nameof(FullRunSimulatorKind.UAV)} Tracking",
            "TI" => "Terrain Identification",
            "DLT" => "Dichotic Listening",
            "RC" => "Rear Cockpit",
            "MST" => "Math Skills",
            "RCT" => "Reading Comprehension",
            "MCT" => "Mechanical Comprehension",
            "ANIT" => "Aviation & Nautical Information",
            "ACT" => "Attention Control Test",
            _ => code ?? string.Empty,
        };

    /// <summary>
    /// Names follow planOrder, not completion order; a code listed twice in the plan appears twice.
    /// </summary>
    public static IReadOnlyList<string> SavedDisplayNames(
        IReadOnlyList<string> planOrder,
        Func<string, bool> isPlanCodeCompleted)
    {
        var names = new List<string>();
        foreach (string code in planOrder)
        {
            if (isPlanCodeCompleted(code))
            {
                names.Add(CheckpointContinueTargetName(code));
            }
        }

        return names;
    }

    /// <summary>
    /// Example: one name gives "X is saved on this device."; two give "X, Y are saved on this
    /// device.". Null or empty gives an empty string.
    /// </summary>
    public static string SavedSummary(IReadOnlyList<string>? names)
    {
        if (names == null || names.Count == 0)
        {
            return string.Empty;
        }

        string list = string.Join(", ", names);
        string verb = names.Count == 1 ? "is" : "are";
        return $"{list} {verb} saved on this device.";
    }

    /// <summary>Message for academic leaves that roll back (checkpoint exit) vs legacy Full Test host pre-write.</summary>
    public static string CheckpointExitMessage(IReadOnlyList<string>? savedNames)
    {
        if (savedNames == null || savedNames.Count == 0)
        {
            return "Nothing is saved yet. Leaving ends this test. You can start again from Tests.";
        }

        return $"{SavedSummary(savedNames)} {ContinueOrStartAgainLine}";
    }

    public static string SimulatorLeaveMessage(IReadOnlyList<string>? savedNames, string currentCode)
    {
        // Unknown codes fall through to the raw code text, so the message still names something.
        string remaining = CheckpointContinueTargetName(currentCode);
        if (savedNames == null || savedNames.Count == 0)
        {
            return $"Leaving ends this run before {remaining} is finished. Nothing is saved yet for this test. You can start again from Tests.";
        }

        return $"{SavedSummary(savedNames)} Leaving ends this run before {remaining} is finished. " +
               $"It starts again when you continue from {ProgressTabName} in User Progress, or when you start again from Tests.";
    }

    /// <summary>Legacy alias: unified with <see cref="SimulatorLeaveMessage"/>.</summary>
    public static string SimulatorMenuBackMessage(
        IReadOnlyList<string>? savedNames,
        string currentCode) =>
        SimulatorLeaveMessage(savedNames, currentCode);

    public static string SimulatorInProgressLeaveMessage(
        IReadOnlyList<string>? savedNames,
        string currentCode) =>
        SimulatorLeaveMessage(savedNames, currentCode);

    public static string AcademicInProgressLeaveMessage(
        IReadOnlyList<string>? savedNames,
        string? currentPlanCode)
    {
        // A blank plan code means no component has started, so the pre-test wording is used
        // instead.
        if (string.IsNullOrWhiteSpace(currentPlanCode))
        {
            return PreTestExitMessage;
        }

        return SimulatorInProgressLeaveMessage(savedNames, currentPlanCode);
    }
}
