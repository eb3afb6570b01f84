using System;
using System.Collections.Generic;

namespace QuadeLia.Views.Tests.PBM.RCSimulator.Models;

/// <summary>
/// Data model for Red Components Game test results
/// </summary>
public class RCGameData
{
    public Guid TestUUID { get; set; } = Guid.NewGuid();
    public DateTime DateTaken { get; set; } = DateTime.Now;
    public int SingleTGTScore { get; set; } = 0;
    public int PassByTGT { get; set; } = 0;
    public int TimeOnTGTPercentageInteger { get; set; } = 0;
    public int TimeUsed { get; set; } = 0;
    public string ControllerType { get; set; } = "No Controller Used";
    public RCTrainingMode TrainingMode { get; set; } = RCTrainingMode.Throttle; // Default to Throttle

    // Combo Train specific data
    public bool IsSingleTGT { get; set; } = true;

    // Three Sections mode specific data
    public bool IsThreeSectionsData { get; set; } = false;
    public string ThreeSectionsSessionId { get; set; } = string.Empty;
    public int? ThreeSectionsThrottleScore { get; set; } = null;
    public int? ThreeSectionsThrottleTimeUsed { get; set; } = null;
    public bool ThreeSectionsThrottlePassed { get; set; } = false;
    public string ThreeSectionsThrottleEmergencyPresented { get; set; } = string.Empty;
    public int? ThreeSectionsJoystickScore { get; set; } = null;
    public int? ThreeSectionsJoystickTimeUsed { get; set; } = null;
    public bool ThreeSectionsJoystickPassed { get; set; } = false;
    public string ThreeSectionsJoystickEmergencyPresented { get; set; } = string.Empty;

    // Emergency data for Three Sections mode (persisted per section)
    public bool? ThreeSectionsThrottleIsEmergencyDataAvailable { get; set; } = null;
    public double? ThreeSectionsThrottleEmergencyReactionTime { get; set; } = null;
    public bool? ThreeSectionsThrottleWasEmergencyResponseCorrect { get; set; } = null;

    public bool? ThreeSectionsJoystickIsEmergencyDataAvailable { get; set; } = null;
    public double? ThreeSectionsJoystickEmergencyReactionTime { get; set; } = null;
    public bool? ThreeSectionsJoystickWasEmergencyResponseCorrect { get; set; } = null;

    // Flight Director tracking: Track if Flight Director was used during this session
    public bool FlightDirectorUsed { get; set; } = false;

    // Target bias tracking: Independent TGT and ENE randomization with difference checking
    public int? TargetBiasAzimuth { get; set; } = null; // 1-9 (representing degrees)
    public int? TargetBiasMain { get; set; } = null; // 1-9
    public int? TargetBiasDifference { get; set; } = null; // Absolute difference between azimuth and main

    // Emergency data (for Throttle, Joystick, and Combo)
    public bool IsEmergencyDataAvailable { get; set; } = false;
    public double EmergencyReactionTime { get; set; } = 0.0;
    public bool WasEmergencyResponseCorrect { get; set; } = false;

    // Emergency events and sessions for combo mode
    public string EmergencyPresented { get; set; } = "None"; // "None", "Joystick", "Throttle", "Both (simultaneously)"

    // Store individual emergency session results for combo train pass/fail logic
    public List<RCFullModeEmergencySessionResult> EmergencySessionResults { get; set; } = new List<RCFullModeEmergencySessionResult>();

    // DLT (DichoticListeningTest) data
    public bool IsDLTDataAvailable { get; set; } = false;
    public double DLTScore { get; set; } = 0.0;
    public bool DLTDisplayScoreDuringTest { get; set; } = false;
    public double DLTSoundIntervals { get; set; } = 2.0;
    public bool DLTDisplayDesiredTGTEar { get; set; } = true;
    public string DLTTargetEar { get; set; } = "Random";
    public int? DLTLeftEarScorePercent { get; set; } = null;
    public int? DLTRightEarScorePercent { get; set; } = null;

    // RC Full training session data
    public bool IsRcFullExamData { get; set; } = false;
    public RCFullModeData? RcFullExamData { get; set; } = null;
    public RCDLTListeningSummary? ListeningBlockData { get; set; } = null;

    /// <summary>
    /// Where this row originated for Firestore sync (Windows vs other platforms).
    /// Shared with mobile: android | ios | macos | windows | unstamped.
    /// </summary>
    public string SyncOriginPlatform { get; set; } = string.Empty;

    /// <summary>
    /// Gets the minimum passing score for the current training mode
    /// </summary>
    public int GetMinimumPassingScore()
    {
        var settings = RCSettings.Instance;
        // Three Sections and any other mode fall to 0, so they always pass this check.
        return TrainingMode switch
        {
            RCTrainingMode.Combo => settings.MinPassingScoreCombo,
            RCTrainingMode.Throttle => settings.MinPassingScoreThrottle,
            RCTrainingMode.Joystick => settings.MinPassingScoreJoystick,
            _ => 0
        };
    }

    /// <summary>
    /// Checks if the score meets the minimum passing threshold for the current training mode
    /// </summary>
    public bool IsPassing()
    {
        // The minimum is inclusive: a score of exactly 70 passes Throttle at the default
        // threshold.
        return TimeOnTGTPercentageInteger >= GetMinimumPassingScore();
    }

    /// <summary>
    /// Checks if the target bias is acceptable (difference &lt; configured ratio limit) for tests that use it
    /// Tests that don't use target bias should always return true
    /// </summary>
    public bool IsTargetBiasAcceptable()
    {
        // Only check for combo tests with target bias data
        if (TrainingMode != RCTrainingMode.Combo || !TargetBiasDifference.HasValue)
        {
            // Non-combo modes, and combo runs with no recorded difference, always pass.
            return true; // Not applicable for this test type
        }

        // Strict less-than: a difference equal to the limit fails.
        return TargetBiasDifference.Value < RCSettings.Instance.TargetBiasRatioLimit;
    }

    /// <summary>
    /// Gets the formatted "Locked On" percentage string for display
    /// </summary>
    public string GetLockedOnPercentageString()
    {
        string trainingModeText = TrainingMode switch
        {
            RCTrainingMode.Throttle => "(Throttle)",
            RCTrainingMode.Joystick => "(Joystick)",
            RCTrainingMode.Combo => "(Combo)",
            _ => ""
        };

        return $"Locked On\n{TimeOnTGTPercentageInteger}% of\n{trainingModeText}";
    }

    /// <summary>
    /// Gets the formatted time used display
    /// </summary>
    public string GetFormattedTimeUsed()
    {
        // 125 seconds formats as "02:05"; a negative TimeUsed would give negative parts.
        int minutes = TimeUsed / 60;
        int seconds = TimeUsed % 60;
        return $"{minutes:D2}:{seconds:D2}";
    }
}
