/*
 * Holds the fixed settings of the RC full mode: block durations, pass thresholds, ear-switch
 * limits and the emergency sequence. It also maps each RCFullBlockKind to its threshold, block
 * number, display label and gameplay session options. Durations used at runtime go through
 * FullAstbQaOverrides.SessionDuration before use. RCFullModePayload reads the duration and
 * threshold constants from here when it builds cloud maps.
 */
using System;
using QuadeLia.Models;

namespace QuadeLia.Views.Tests.PBM.RCSimulator.Models;

/// <summary>
/// Defines Full-mode block structure, timing, and labels for the RC Training Simulator.
/// All rcFull routing should resolve through this class.
/// </summary>
public static class RCFullProfile
{
    public const string TrainingModeValue = "rcFull";
    public const string PracticeSessionModeValue = "practice";
    /// <summary>
    /// The raw durations sum to 90 + 90 + 120 + 3 × 60 = 480, or 660 with the 180-second listening
    /// block, matching the two totals below.
    /// </summary>
    public const int BlockCountWithListening = 5;
    public const int BlockCountWithoutListening = 4;
    public const int TotalActiveSecondsWithListening = 660;
    public const int TotalActiveSecondsWithoutListening = 480;
    public const int ThrottleBlockSeconds = 90;
    public const int JoystickBlockSeconds = 90;
    public const int ComboBlockSeconds = 120;
    public const int ListeningComboBlockSeconds = 180;
    public const int EmergencyComboBlockSeconds = 180;
    public const int EmergencyComboStageCount = 3;
    public const int EmergencyComboStageSeconds = 60;
    public const double SoundIntervalSeconds = 0.1;
    public const bool EmergencyProceduresEnabled = true;
    public const bool DLTEnabled = true;
    public const bool FlightDirectorEnabled = false;
    public const bool DisplayScoreDuringTest = false;
    public const bool DisplayDesiredTGTEar = false;
    public const RCPreferredTargetEar PreferredTargetEar = RCPreferredTargetEar.Random;
    public const int MinEarSwitchIntervalSeconds = 15;
    public const int MaxEarSwitchIntervalSeconds = 25;
    public const int ThrottlePassThreshold = 70;
    public const int JoystickPassThreshold = 60;
    public const int ComboPassThreshold = 30;
    public const int ListeningPassThreshold = 80;
    public const int MinSecondsRemainingForEarSwitch = 5;

    /// <summary>
    /// Listening and emergency blocks, and any other kind, fall through to the combo threshold of
    /// 30.
    /// </summary>
    public static int GetPassThreshold(RCFullBlockKind blockKind)
    {
        return blockKind switch
        {
            RCFullBlockKind.Throttle => ThrottlePassThreshold,
            RCFullBlockKind.Joystick => JoystickPassThreshold,
            _ => ComboPassThreshold,
        };
    }

    public static int GetBlockCount(bool includeListeningBlock) =>
        includeListeningBlock ? BlockCountWithListening : BlockCountWithoutListening;

    /// <summary>
    /// Each duration, including each 60-second emergency stage, passes through the override before
    /// it is added. The emergency total is the overridden stage length times three.
    /// </summary>
    public static int GetTotalActiveSeconds(bool includeListeningBlock)
    {
        int emergency = FullAstbQaOverrides.SessionDuration(EmergencyComboStageSeconds) * EmergencyComboStageCount;
        int baseSeconds = FullAstbQaOverrides.SessionDuration(ThrottleBlockSeconds)
                          + FullAstbQaOverrides.SessionDuration(JoystickBlockSeconds)
                          + FullAstbQaOverrides.SessionDuration(ComboBlockSeconds)
                          + emergency;
        if (includeListeningBlock)
        {
            baseSeconds += FullAstbQaOverrides.SessionDuration(ListeningComboBlockSeconds);
        }

        return baseSeconds;
    }

    /// <summary>
    /// Minutes do not roll over into hours: 3725 gives "62:05".
    /// </summary>
    public static string FormatTimerDisplay(int totalSeconds)
    {
        int minutes = totalSeconds / 60;
        int seconds = totalSeconds % 60;
        return $"{minutes:00}:{seconds:00}";
    }

    /// <summary>Block number for persistence and logs (with listening: 4 = listening combo, 5 = emergency).</summary>
    public static int GetBlockNumber(RCFullBlockKind blockKind, bool includeListeningBlock)
    {
        // Without a listening block the emergency block is number 4, keeping the numbers
        // consecutive. An unknown kind maps to 1.
        return blockKind switch
        {
            RCFullBlockKind.Throttle => 1,
            RCFullBlockKind.Joystick => 2,
            RCFullBlockKind.Combo => 3,
            RCFullBlockKind.ListeningCombo => 4,
            RCFullBlockKind.EmergencyCombo => includeListeningBlock ? 5 : 4,
            _ => 1,
        };
    }

    /// <summary>Coach-facing section label for countdown and status chrome.</summary>
    public static string GetSectionDisplayLabel(RCFullBlockKind blockKind)
    {
        return blockKind switch
        {
            RCFullBlockKind.Throttle => "THROTTLE",
            RCFullBlockKind.Joystick => "JOYSTICK",
            RCFullBlockKind.Combo => "COMBO",
            RCFullBlockKind.ListeningCombo => "COMBO + LISTENING",
            RCFullBlockKind.EmergencyCombo => "COMBO + EMERGENCY",
            _ => "COMBO",
        };
    }

    /// <summary>
    /// The up-next label is the same text as the section label.
    /// </summary>
    public static string GetFullModeUpNextLabel(RCFullBlockKind nextBlockKind) =>
        GetSectionDisplayLabel(nextBlockKind);

    /// <summary>Gameplay rules and timing for a full-mode block (no scenario seeding).</summary>
    public static RCGameSessionOptions BuildGameplaySessionOptions(
        RCFullBlockKind blockKind,
        int totalBlocksInRun,
        bool includeListeningBlock)
    {
        // The emergency block gets the 60-second stage length, not its 180-second total. Its three
        // stages are set through EmergencyComboStageCount below.
        int durationSeconds = blockKind switch
        {
            RCFullBlockKind.Throttle => ThrottleBlockSeconds,
            RCFullBlockKind.Joystick => JoystickBlockSeconds,
            RCFullBlockKind.Combo => ComboBlockSeconds,
            RCFullBlockKind.ListeningCombo => ListeningComboBlockSeconds,
            RCFullBlockKind.EmergencyCombo => EmergencyComboStageSeconds,
            _ => ComboBlockSeconds,
        };

        // Emergency procedures, stages, listening and ear switching turn on only for their own
        // block kinds. The other display flags are fixed to false here.
        bool isEmergencyBlock = blockKind == RCFullBlockKind.EmergencyCombo;
        bool isListeningBlock = blockKind == RCFullBlockKind.ListeningCombo;

        // TotalBlocks is raised to at least 1, so a zero or negative run count still shows "of 1".
        return new RCGameSessionOptions
        {
            DurationSeconds = FullAstbQaOverrides.SessionDuration(durationSeconds),
            EmergencyProceduresEnabled = isEmergencyBlock,
            EmergencyComboStageCount = isEmergencyBlock ? EmergencyComboStageCount : 0,
            DLTEnabled = isListeningBlock,
            EnableFullModeEarSwitching = isListeningBlock,
            FlightDirectorEnabled = false,
            DisplayScoreDuringTest = false,
            DisplayDesiredTGTEar = false,
            SoundIntervalSeconds = SoundIntervalSeconds,
            BlockNumber = GetBlockNumber(blockKind, includeListeningBlock),
            TotalBlocks = Math.Max(1, totalBlocksInRun),
        };
    }

    public static string FormatBlockCountdownCaption(int blockNumber, int totalBlocks, RCFullBlockKind blockKind)
    {
        return $"Block {blockNumber} of {totalBlocks} · {GetSectionDisplayLabel(blockKind)}";
    }

    public static string FormatBlockCountdownIndexLine(int blockNumber, int totalBlocks)
    {
        return $"BLOCK {blockNumber} OF {totalBlocks}";
    }

    public static string FormatBlockCountdownSectionLine(RCFullBlockKind blockKind)
    {
        return GetSectionDisplayLabel(blockKind);
    }

    // Overload for <see cref="RCTrainingMode"/> shells when Full matches sim mode at block start.
    public static string FormatBlockCountdownCaption(int blockNumber, int totalBlocks, RCTrainingMode sectionMode)
    {
        // Training modes other than throttle, joystick and combo are labeled as throttle.
        return sectionMode switch
        {
            RCTrainingMode.Throttle => FormatBlockCountdownCaption(blockNumber, totalBlocks, RCFullBlockKind.Throttle),
            RCTrainingMode.Joystick => FormatBlockCountdownCaption(blockNumber, totalBlocks, RCFullBlockKind.Joystick),
            RCTrainingMode.Combo => FormatBlockCountdownCaption(blockNumber, totalBlocks, RCFullBlockKind.Combo),
            _ => FormatBlockCountdownCaption(blockNumber, totalBlocks, RCFullBlockKind.Throttle),
        };
    }

    /// <summary>
    /// The order matches EmergencyOrder and the session order that RCFullModePayload writes and
    /// decodes.
    /// </summary>
    public static readonly string[] EmergencySequenceForFullBlock =
    {
        "Fire",
        "Engine",
        "Propeller",
    };
}
