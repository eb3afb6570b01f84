using System;
using System.Collections.Generic;
using System.Linq;

namespace QuadeLia.Models
{
    
    /// <summary>
    /// Authoritative rear-cockpit score breakdown across University CJ and University SS.
    /// <para>
    /// This model stores one completed rear-cockpit run. It collects the data needed to evaluate the run,
    /// compare it with past runs, and recommend the next training step. The important parts are the overall
    /// score, mission objective results, control accuracy and reaction time, optional DLT simulator score,
    /// and any emergency data captured during the run.
    /// </para>
    /// <para>
    /// University presentation models use the stored score directly. Raw event lists are diagnostics only and
    /// should not be treated as a second score calculation.
    /// </para>
    /// <para>
    /// Emergency reaction time values are stored in milliseconds. The score should come from
    /// <c>TotalScore</c>, <c>MaxPossibleScore</c>, and the mission objective data.
    /// </para>
    /// </summary>
    public class RearCockpitGameData
    {
        /// <summary>
        /// Stable identifier for this specific rear-cockpit run.
        /// Used for saving, loading, uploading, and cross-device transfer matching.
        /// </summary>
        public Guid GameUUID { get; set; } = Guid.NewGuid();
        
        /// <summary>
        /// Date and time when the rear-cockpit session was recorded.
        /// </summary>
        public DateTime DateTaken { get; set; } = DateTime.Now;

        #region Performance metrics

        /// <summary>
        /// Total recorded session time in seconds.
        /// </summary>
        public double SessionDuration { get; set; }

        /// <summary>
        /// Score awarded for the run.
        /// </summary>
        /// <remarks>
        /// This value is intentionally stored directly. Do not derive it later from control commands,
        /// raw emergency lists, or presentation-only accuracy values.
        /// </remarks>
        public double TotalScore { get; set; }

        /// <summary>
        /// Number of pilot control commands captured by the rear-cockpit gameplay session.
        /// </summary>
        public int TotalControlCommands { get; set; }

        /// <summary>
        /// Number of captured control commands that were correct for the active task.
        /// </summary>
        public int CorrectControlCommands { get; set; }

        /// <summary>
        /// Altitude-hold performance from 0.0 to 1.0.
        /// </summary>
        public double AltitudeControlAccuracy { get; set; }

        /// <summary>
        /// Airspeed/throttle-control performance from 0.0 to 1.0.
        /// </summary>
        public double SpeedControlAccuracy { get; set; }

        /// <summary>
        /// Heading-control performance from 0.0 to 1.0.
        /// </summary>
        public double HeadingControlAccuracy { get; set; }

        /// <summary>
        /// Average pilot reaction time in seconds.
        /// </summary>
        public double AverageReactionTime { get; set; }

        /// <summary>
        /// Score recorded for the optional DLT simulator phase, as a percentage.
        /// </summary>
        public double DLTScore { get; set; }

        #endregion

        #region Mission details

        /// <summary>
        /// Mission objectives attempted during the rear-cockpit mission.
        /// </summary>
        /// <remarks>
        /// Objective completion and time-to-complete are the primary detailed data points for newer uploads.
        /// </remarks>
        public List<RearCockpitMissionObjective> MissionObjectives { get; set; } = new();

        /// <summary>
        /// Whether the run was configured as single-TGT.
        /// </summary>
        public bool IsSingleTGT { get; set; } = true;

        /// <summary>
        /// Controller or simulator input type used during the run.
        /// </summary>
        public string ControllerType { get; set; } = "";

        /// <summary>
        /// Whether a DLT simulator result was recorded.
        /// </summary>
        public bool IsDLTDataAvailable { get; set; } = false;

        /// <summary>
        /// Whether emergency response data was captured.
        /// </summary>
        public bool IsEmergencyDataAvailable { get; set; } = false;

        /// <summary>
        /// Reaction time to the captured emergency prompt, in milliseconds.
        /// </summary>
        public double? EmergencyReactionTime { get; set; }

        /// <summary>
        /// Whether the captured emergency response matched the expected safety action.
        /// </summary>
        public bool? WasEmergencyResponseCorrect { get; set; }

        /// <summary>
        /// Emergency event name or condition presented during the run.
        /// </summary>
        public string? EmergencyPresented { get; set; }

        #endregion

        #region Legacy Three Sections Compatibility

        /// <summary>
        /// Legacy compatibility score stored when a Three Sections module was opened from rear-cockpit data.
        /// </summary>
        public int? ThreeSectionsThrottleScore { get; set; }

        /// <summary>
        /// Legacy compatibility result for a Three Sections throttle review.
        /// </summary>
        public bool ThreeSectionsThrottlePassed { get; set; }

        /// <summary>
        /// Legacy compatibility score stored when a Three Sections joystick review was used.
        /// </summary>
        public int? ThreeSectionsJoystickScore { get; set; }

        /// <summary>
        /// Legacy compatibility result for a Three Sections joystick review.
        /// </summary>
        public bool ThreeSectionsJoystickPassed { get; set; }

        /// <summary>
        /// Time used on the legacy Three Sections throttle test, in seconds.
        /// </summary>
        public int? ThreeSectionsThrottleTimeUsed { get; set; }

        /// <summary>
        /// Time used on the legacy Three Sections joystick test, in seconds.
        /// </summary>
        public int? ThreeSectionsJoystickTimeUsed { get; set; }

        /// <summary>
        /// Whether emergency-specific data was available for the legacy Three Sections throttle action.
        /// </summary>
        public bool? ThreeSectionsThrottleIsEmergencyDataAvailable { get; set; }

        /// <summary>
        /// Recorded emergency reaction time for the legacy Three Sections throttle review, in seconds.
        /// </summary>
        public double? ThreeSectionsThrottleEmergencyReactionTime { get; set; }

        /// <summary>
        /// Whether the legacy Three Sections throttle emergency response was correct.
        /// </summary>
        public bool? ThreeSectionsThrottleWasEmergencyResponseCorrect { get; set; }

        /// <summary>
        /// Emergency event name used by the legacy Three Sections throttle review.
        /// </summary>
        public string? ThreeSectionsThrottleEmergencyPresented { get; set; }

        /// <summary>
        /// Whether emergency-specific data was available for the legacy Three Sections joystick action.
        /// </summary>
        public bool? ThreeSectionsJoystickIsEmergencyDataAvailable { get; set; }

        /// <summary>
        /// Recorded emergency reaction time for the legacy Three Sections joystick review, in seconds.
        /// </summary>
        public double? ThreeSectionsJoystickEmergencyReactionTime { get; set; }

        /// <summary>
        /// Whether the legacy Three Sections joystick emergency response was correct.
        /// </summary>
        public bool? ThreeSectionsJoystickWasEmergencyResponseCorrect { get; set; }

        /// <summary>
        /// Emergency event name used by the legacy Three Sections joystick review.
        /// </summary>
        public string? ThreeSectionsJoystickEmergencyPresented { get; set; }

        /// <summary>
        /// Training mode selected for compatibility with broader rear-cockpit training logs.
        /// </summary>
        public RCTrainingMode TrainingMode { get; set; }

        #endregion

        #region Score scale and diagnostics

        /// <summary>
        /// Maximum possible score used to compute percentage-based result displays.
        /// </summary>
        public double MaxPossibleScore { get; set; } = 1000;

        /// <summary>
        /// Detailed raw RC event log captured from the full-mode rear-cockpit simulator. This is diagnostic/forensic
        /// data only and must not be used as the score source.
        /// </summary>
        public Views.Tests.PBM.RCSimulator.Models.RCFullModeData? RcFullExamData { get; set; }

        #endregion

        #region Computed properties

        /// <summary>
        /// Overall score as a value from 0.0 to 1.0.
        /// </summary>
        public double ScorePercentage => MaxPossibleScore == 0 ? 0 : TotalScore / MaxPossibleScore;

        /// <summary>
        /// Formatted score percentage string, such as "85%".
        /// </summary>
        public string FormattedScorePercentage => $"{ScorePercentage * 100:F0}%";

        /// <summary>
        /// Controller input accuracy from 0.0 to 1.0.
        /// </summary>
        public double ControlCommandAccuracy => TotalControlCommands == 0 ? 0 : (double)CorrectControlCommands / TotalControlCommands;

        /// <summary>
        /// Average of altitude, speed, and heading accuracy values.
        /// </summary>
        public double OverallFlightAccuracy => (AltitudeControlAccuracy + SpeedControlAccuracy + HeadingControlAccuracy) / 3.0;

        /// <summary>
        /// Number of mission objectives completed during the run.
        /// </summary>
        public int CompletedObjectives => MissionObjectives.Count(obj => obj.IsCompleted);

        /// <summary>
        /// Completed objectives divided by total objectives.
        /// </summary>
        public double ObjectiveCompletionRate => MissionObjectives.Count == 0 ? 0 : (double)CompletedObjectives / MissionObjectives.Count;

        /// <summary>
        /// Session duration formatted as mm:ss.
        /// </summary>
        public string FormattedDuration
        {
            // Only the minutes and seconds components are shown, so the hours are dropped. For
            // example, 3725 seconds (1:02:05) displays as "02:05", and 59.9 seconds displays as
            // "00:59" because the fraction is truncated.
            get
            {
                // TimeSpan.FromSeconds throws on NaN and on values beyond the TimeSpan range, so
                // SessionDuration must be a finite number of seconds.
                var timeSpan = TimeSpan.FromSeconds(SessionDuration);
                return $"{timeSpan.Minutes:D2}:{timeSpan.Seconds:D2}";
            }
        }

        /// <summary>
        /// Presentation color for the score percentage.
        /// </summary>
        public string ScoreColorHex => ScorePercentage >= 0.8 ? "#3FD000" : "#C91600";

        /// <summary>
        /// Human-readable performance label for overall score percentage.
        /// </summary>
        public string PerformanceLevel
        {
            // Arms are checked from the top down, so each band covers [threshold, next threshold).
            // For example, 0.85 is "Excellent" and 0.8499 is "Good". A ScorePercentage above 1.0
            // still reads "Outstanding", and a negative one reads "Needs Improvement".
            get
            {
                return ScorePercentage switch
                {
                    >= 0.95 => "Outstanding",
                    >= 0.85 => "Excellent",
                    >= 0.75 => "Good",
                    >= 0.65 => "Fair",
                    >= 0.50 => "Poor",
                    _ => "Needs Improvement"
                };
            }
        }

        /// <summary>
        /// Formatted DLT score for presentation, such as "85%".
        /// </summary>
        public string FormattedDLTScore => $"{Math.Round(DLTScore):F0}%";

        /// <summary>
        /// Presentation color for the DLT score.
        /// </summary>
        public string DLTScoreColorHex => DLTScore >= 80 ? "#3FD000" : "#C91600";

        #endregion
    }

    /// <summary>
    /// One mission objective inside a rear-cockpit run.
    /// </summary>
    public class RearCockpitMissionObjective
    {
        /// <summary>
        /// Stable identifier for this objective instance.
        /// </summary>
        public Guid ObjectiveUUID { get; set; } = Guid.NewGuid();
        
        /// <summary>
        /// Human-readable objective text shown to the pilot during the mission.
        /// </summary>
        public string Description { get; set; } = string.Empty;
        
        /// <summary>
        /// Objective category used for reporting and recommendation logic.
        /// </summary>
        /// <example>
        /// Navigation, Communication, Emergency Response, Instrument Reading, System Monitoring,
        /// Target Acquisition, Formation Flying, Landing Approach
        /// </example>
        public string ObjectiveType { get; set; } = string.Empty;
        
        /// <summary>
        /// Whether the objective was completed before the run ended or was abandoned.
        /// </summary>
        public bool IsCompleted { get; set; }
        
        /// <summary>
        /// Seconds taken to complete the objective. This is used for time-efficiency reporting.
        /// </summary>
        public double TimeToComplete { get; set; }
        
        /// <summary>
        /// Mission time limit in seconds. A value less than or greater than <see cref="TimeToComplete"/>
        /// supports on-time or late completion summaries.
        /// </summary>
        public double TimeLimit { get; set; }
        
        /// <summary>
        /// Points awarded for completing this objective. Sum these values when a report needs a mission-level
        /// breakdown instead of only the overall run score.
        /// </summary>
        public double Points { get; set; }

        /// <summary>
        /// Zero-based sequence position in the generated mission checklist.
        /// </summary>
        public int ObjectiveOrder { get; set; }

        /// <summary>
        /// Available objective categories that can be persisted with each run.
        /// </summary>
        public static readonly List<string> AvailableObjectiveTypes = new()
        {
            "Navigation",
            "Communication", 
            "Emergency Response",
            "Instrument Reading",
            "System Monitoring",
            "Target Acquisition",
            "Formation Flying",
            "Landing Approach"
        };

        /// <summary>
        /// True when completed before or exactly at the configured time limit.
        /// </summary>
        public bool CompletedOnTime => IsCompleted && TimeToComplete <= TimeLimit;

        /// <summary>
        /// Ratio of the configured time limit to the completion time, capped at 1.0.
        /// </summary>
        public double TimeEfficiency => TimeLimit == 0 || !IsCompleted ? 0 : Math.Min(1.0, TimeLimit / TimeToComplete);

        /// <summary>
        /// Plain-language objective status for compact result displays.
        /// </summary>
        public string Status
        {
            // Completion is checked first, so an objective that was never completed reads "Not
            // Completed" even when its TimeToComplete is within the limit. "Completed Late" relies
            // on CompletedOnTime, which treats TimeToComplete equal to TimeLimit as on time.
            get
            {
                if (!IsCompleted) return "Not Completed";
                if (!CompletedOnTime) return "Completed Late";
                return "Completed On Time";
            }
        }
    }
}
