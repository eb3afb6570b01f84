/*
 * Turns a full-session result payload into display values: block pass flags, a
 * tracking-and-listening view of the optional listening block, a passed/total count, reaction-time
 * text and whole percentages. BlockFour and CountPassedBlocks both depend on
 * IncludeListeningBlock, and BlockFour rounds its scores through ClampPercent.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuadeLia.Views.Tests.PBM.RCSimulator.Models;

public sealed class RCFullBlockFourDisplay
{
    public bool HasBlock { get; init; }

    public int TrackingScore { get; init; }

    public bool TrackingPassed { get; init; }

    public bool HasListening { get; init; }

    public int ListeningScore { get; init; }

    public bool ListeningPassed { get; init; }
}

public static class RCFullResultDisplay
{
    public const string TrackingLabel = "Tracking";
    public const string ListeningLabel = "Listening";

    public static bool BlockPassed(RCFullModeSectionResult? section) => section?.Passed == true;

    public static RCFullBlockFourDisplay BlockFour(RCFullModeData? payload)
    {
        // Without a payload or listening block, every field keeps its default, so HasBlock is
        // false.
        if (payload is null || !payload.IncludeListeningBlock)
        {
            return new RCFullBlockFourDisplay();
        }

        RCFullModeSectionResult listening = payload.ListeningSection ?? new RCFullModeSectionResult();
        RCDLTListeningSummary? dlt = listening.ListeningSummary;
        // Listening counts as present when a summary exists, or when the section flags DLT data
        // and has a score. The summary's score and pass flag win; otherwise the pass mark is 80.
        bool hasListening = dlt is not null
            || (listening.IsDLTDataAvailable == true && listening.DLTScore.HasValue);
        double score = dlt?.Score ?? listening.DLTScore ?? 0;
        bool listeningPassed = dlt?.Passed ?? score >= 80;

        return new RCFullBlockFourDisplay
        {
            HasBlock = true,
            TrackingScore = ClampPercent(listening.Score),
            TrackingPassed = BlockPassed(listening),
            HasListening = hasListening,
            ListeningScore = hasListening ? ClampPercent(score) : 0,
            ListeningPassed = hasListening && listeningPassed,
        };
    }

    public static IReadOnlyList<string> BlockFourLines(RCFullModeData? payload) => Array.Empty<string>();

    public static (int Passed, int Total) CountPassedBlocks(RCFullModeData? payload)
    {
        if (payload is null)
        {
            return (0, 0);
        }

        List<bool> flags = new()
        {
            BlockPassed(payload.ThrottleSection),
            BlockPassed(payload.JoystickSection),
            BlockPassed(payload.ComboSection),
            BlockPassed(payload.EmergencySection),
        };

        if (payload.IncludeListeningBlock)
        {
            // Index 3 puts the listening block before the emergency block. With it there are five
            // flags, so passing only throttle and combo gives (2, 5).
            flags.Insert(3, BlockPassed(payload.ListeningSection));
        }

        return (flags.Count(static value => value), flags.Count);
    }

    public static string EmergencyReactionText(RCFullModeEmergencySessionResult? session)
    {
        if (session is null)
        {
            return "--";
        }

        return session.TimedOut ? "Timed out" : $"{session.ReactionTimeSeconds:F1} s";
    }

    /// <summary>
    /// Halves round away from zero before clamping, so 79.5 gives 80, -3 gives 0 and 104.2 gives
    /// 100.
    /// </summary>
    public static int ClampPercent(double score)
        => (int)Math.Clamp(Math.Round(score, MidpointRounding.AwayFromZero), 0, 100);
}
