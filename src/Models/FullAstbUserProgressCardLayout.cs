/*
 * Decides which sections a user progress card shows from a preset key such as "acad", "sims",
 * "all" or "anit", compared without regard to case. A null key shows the academic grid but not the
 * simulator section. RefineInferredPresetKey corrects a guessed key using the aggregated test
 * flags and the number of simulator lines.
 */
using System;

namespace QuadeLia.Models;

/// <summary>
/// Same four-tier grid as Mobile Info, honoring academic preset suppression for Mobile Sims.
/// </summary>
public static class FullAstbUserProgressCardLayout
{
    public static bool ShowsAcademicGrid(string? presetKey) =>
        !string.Equals(presetKey, "sims", StringComparison.OrdinalIgnoreCase);

    public static bool ShowsSimulatorSection(string? presetKey) =>
        string.Equals(presetKey, "all", StringComparison.OrdinalIgnoreCase)
        || string.Equals(presetKey, "anit", StringComparison.OrdinalIgnoreCase)
        || string.Equals(presetKey, "sims", StringComparison.OrdinalIgnoreCase);

    /// <summary>Mobile PBM aviation/nautical: centered ACT attempts and ANIT checks.</summary>
    public static bool UsesCenteredAviationLayout(string? presetKey) =>
        string.Equals(presetKey, "anit", StringComparison.OrdinalIgnoreCase);

    public static string? RefineInferredPresetKey(
        string? presetKey,
        CompletedTestData aggregated,
        int simulatorLineCount)
    {
        // With no simulator lines the key is kept, and a null key becomes "acad".
        if (simulatorLineCount <= 0) return presetKey ?? "acad";
        // Any simulator data combined with no academic section at all forces "sims", whatever key
        // was guessed.
        if (HasNoAcademicSections(aggregated)) return "sims";
        // "acad" is promoted to "all" only when all four academic flags are set, and any other key
        // passes through unchanged.
        if (string.Equals(presetKey, "acad", StringComparison.OrdinalIgnoreCase)
            && aggregated.IsMathTest
            && aggregated.IsReadingTest
            && aggregated.IsMechanicalComp
            && aggregated.IsAviationNautical)
            return "all";
        return presetKey ?? "acad";
    }

    private static bool HasNoAcademicSections(CompletedTestData? data) =>
        data != null
        && !data.IsMathTest
        && !data.IsReadingTest
        && !data.IsMechanicalComp
        && !data.IsAviationNautical;
}
