/*
 * Records per-section results of a three-section RC test, rolls them into one aggregate, and maps
 * training modes to and from the strings used for local storage, cloud type values and menu text.
 * FromGameData flattens one section's game data into a result, and Create sums and combines three
 * such results. The persistence helpers keep the legacy stored name "Full" for the three-section
 * aggregate, while the cloud uses "full" for it and "rcFull" for the full exam.
 */
using System;

namespace QuadeLia.Views.Tests.PBM.RCSimulator.Models
{
    public sealed class RCThreeSectionsSectionResult
    {
        public Guid TestUUID { get; set; }
        public DateTime DateTaken { get; set; }
        public string? ControllerType { get; set; }

        /// <summary>Per-section mode: Throttle, Joystick, or Combo only.</summary>
        public RCTrainingMode Mode { get; set; }

        /// <summary>
        /// Taken from the game data's integer time-on-target percentage, not from a separate score
        /// value.
        /// </summary>
        public int Score { get; set; }
        public int TimeUsed { get; set; }
        public bool Passed { get; set; }
        public bool FlightDirectorUsed { get; set; }

        /// <summary>
        /// These three stay null for every section except Throttle.
        /// </summary>
        public int? TargetBiasAzimuth { get; set; }
        public int? TargetBiasMain { get; set; }
        public int? TargetBiasDifference { get; set; }

        /// <summary>
        /// Copied straight from the game data's flag; the DLT values below are filled only when it
        /// is true.
        /// </summary>
        public bool? IsDLTDataAvailable { get; set; }
        public double? DLTScore { get; set; }
        public double? DLTSoundInterval { get; set; }
        public bool DLTDisplayScoreDuringTest { get; set; }
        public bool DLTDisplayDesiredTGTEar { get; set; }
        public string? DLTTargetEar { get; set; }

        /// <summary>
        /// Unlike the DLT flag this one is non-nullable; when false, the three emergency values
        /// below are null.
        /// </summary>
        public bool IsEmergencyDataAvailable { get; set; }
        public double? EmergencyReactionTime { get; set; }
        public bool? WasEmergencyResponseCorrect { get; set; }
        public string? EmergencyPresented { get; set; }

        /// <summary>
        /// For example, mode Joystick with DLT unavailable and emergency available gives null bias
        /// fields, null DLT score, interval and ear, both DLT display flags false, and the
        /// emergency values copied over.
        /// </summary>
        public static RCThreeSectionsSectionResult FromGameData(RCTrainingMode mode, RCGameData gameData)
        {
            if (gameData == null)
                throw new ArgumentNullException(nameof(gameData));

            // Read once so every DLT field below is gated on the same value.
            var withDlt = gameData.IsDLTDataAvailable;
            var withAlert = gameData.IsEmergencyDataAvailable;
            // The DLT display booleans use && instead of ?: because they are non-nullable and must
            // fall back to false.
            return new RCThreeSectionsSectionResult
            {
                TestUUID = gameData.TestUUID,
                DateTaken = gameData.DateTaken,
                ControllerType = gameData.ControllerType,
                Mode = mode,
                Score = gameData.TimeOnTGTPercentageInteger,
                TimeUsed = gameData.TimeUsed,
                Passed = gameData.IsPassing(),
                FlightDirectorUsed = gameData.FlightDirectorUsed,
                TargetBiasAzimuth = mode == RCTrainingMode.Throttle ? gameData.TargetBiasAzimuth : null,
                TargetBiasMain = mode == RCTrainingMode.Throttle ? gameData.TargetBiasMain : null,
                TargetBiasDifference = mode == RCTrainingMode.Throttle ? gameData.TargetBiasDifference : null,
                IsDLTDataAvailable = withDlt,
                DLTScore = withDlt ? gameData.DLTScore : null,
                DLTSoundInterval = withDlt ? gameData.DLTSoundIntervals : null,
                DLTDisplayScoreDuringTest = withDlt && gameData.DLTDisplayScoreDuringTest,
                DLTDisplayDesiredTGTEar = withDlt && gameData.DLTDisplayDesiredTGTEar,
                DLTTargetEar = withDlt ? gameData.DLTTargetEar : null,
                IsEmergencyDataAvailable = withAlert,
                EmergencyReactionTime = withAlert ? gameData.EmergencyReactionTime : null,
                WasEmergencyResponseCorrect = withAlert ? gameData.WasEmergencyResponseCorrect : null,
                EmergencyPresented = withAlert ? gameData.EmergencyPresented : null
            };
        }
    }

    public sealed class RCThreeSectionsModeData
    {
        /// <summary>
        /// Defaults to empty results, so a directly constructed instance never has null sections,
        /// and each one reports Passed as false.
        /// </summary>
        public RCThreeSectionsSectionResult ThrottleSection { get; set; } = new();
        public RCThreeSectionsSectionResult JoystickSection { get; set; } = new();
        public RCThreeSectionsSectionResult ComboSection { get; set; } = new();
        public int TotalTimeUsed { get; set; }
        public bool OverallPassed { get; set; }

        /// <summary>
        /// The three instances are stored as given, not copied. For example, times 120, 90 and 150
        /// give TotalTimeUsed 360, and OverallPassed is true only when all three sections passed.
        /// </summary>
        public static RCThreeSectionsModeData Create(
            RCThreeSectionsSectionResult throttleSection,
            RCThreeSectionsSectionResult joystickSection,
            RCThreeSectionsSectionResult comboSection)
        {
            if (throttleSection == null) throw new ArgumentNullException(nameof(throttleSection));
            if (joystickSection == null) throw new ArgumentNullException(nameof(joystickSection));
            if (comboSection == null) throw new ArgumentNullException(nameof(comboSection));

            return new RCThreeSectionsModeData
            {
                ThrottleSection = throttleSection,
                JoystickSection = joystickSection,
                ComboSection = comboSection,
                TotalTimeUsed = throttleSection.TimeUsed + joystickSection.TimeUsed + comboSection.TimeUsed,
                OverallPassed = throttleSection.Passed && joystickSection.Passed && comboSection.Passed
            };
        }
    }

    /// <summary>
    /// Stored <see cref="RCConfigData.TrainingMode"/> strings and cloud <c>type</c> values for RC History <see cref="LogEntry"/>.
    /// </summary>
    public static class RCTrainingModePersistence
    {
        /// <summary>Local blob and legacy cloud aggregate name; do not change for existing rows.</summary>
        public const string LegacyThreeSectionsStoredName = "Full";

        /// <summary>Paired RC cloud <c>type</c> value (FileViewer / dashboard).</summary>
        public const string CanonicalCloudThreeSectionsValue = "full";

        /// <summary>
        /// Same text that ToStoredTrainingModeName writes for the full exam, so the stored and
        /// cloud names for that mode match.
        /// </summary>
        public static string CanonicalCloudFullExamValue => "rcFull";

        /// <summary>
        /// Any mode not listed falls back to "COMBO".
        /// </summary>
        public static string GetMenuDisplayText(RCTrainingMode mode) => mode switch
        {
            RCTrainingMode.Combo => "COMBO",
            RCTrainingMode.Joystick => "JOYSTICK",
            RCTrainingMode.Throttle => "THROTTLE",
            RCTrainingMode.ThreeSections => "3 SECTIONS",
            RCTrainingMode.RcFullExam => "FULL",
            _ => "COMBO"
        };

        /// <summary>
        /// ThreeSections becomes "Full", RcFullExam becomes "rcFull", and any other mode becomes
        /// its enum name, for example "Throttle"; TryParseStoredTrainingMode reads each of these
        /// back.
        /// </summary>
        public static string ToStoredTrainingModeName(RCTrainingMode mode) =>
            mode == RCTrainingMode.ThreeSections ? LegacyThreeSectionsStoredName :
            mode == RCTrainingMode.RcFullExam ? "rcFull" :
            mode.ToString();

        public static bool TryParseStoredTrainingMode(string? value, out RCTrainingMode mode)
        {
            // Combo is the result for null or blank input, which returns false.
            mode = RCTrainingMode.Combo;
            if (string.IsNullOrWhiteSpace(value))
                return false;

            // Surrounding whitespace is dropped so " Full " matches like "Full".
            var t = value.Trim();
            // Case-insensitive, so "Full", "FULL" and "full" all map to ThreeSections.
            if (string.Equals(t, LegacyThreeSectionsStoredName, StringComparison.OrdinalIgnoreCase))
            {
                mode = RCTrainingMode.ThreeSections;
                return true;
            }

            if (string.Equals(t, "ThreeSections", StringComparison.OrdinalIgnoreCase))
            {
                mode = RCTrainingMode.ThreeSections;
                return true;
            }

            if (string.Equals(t, CanonicalCloudThreeSectionsValue, StringComparison.OrdinalIgnoreCase))
            {
                mode = RCTrainingMode.ThreeSections;
                return true;
            }

            // Accepts the spaced form "3 Sections", which Enum.TryParse would not match.
            if (string.Equals(t, "3 Sections", StringComparison.OrdinalIgnoreCase))
            {
                mode = RCTrainingMode.ThreeSections;
                return true;
            }

            // Both the stored name "rcFull" and the enum name "RcFullExam" map to the full exam.
            if (string.Equals(t, "rcFull", StringComparison.OrdinalIgnoreCase)
                || string.Equals(t, "RcFullExam", StringComparison.OrdinalIgnoreCase))
            {
                mode = RCTrainingMode.RcFullExam;
                return true;
            }

            // Falls back to a case-insensitive enum-name match; this overwrites mode, so on
            // failure it holds the enum's default value rather than Combo, and a numeric string
            // such as "2" is accepted as a raw enum value.
            return Enum.TryParse(t, true, out mode);
        }

        /// <summary>
        /// Three-section aggregate detection: explicit flag OR stored <see cref="RCTrainingMode.ThreeSections"/>.
        /// </summary>
        public static bool IsThreeSectionsAggregate(bool isThreeSectionsDataFlag, RCTrainingMode trainingMode) =>
            isThreeSectionsDataFlag || trainingMode == RCTrainingMode.ThreeSections;

        /// <summary>Canonical <c>rcTests-{uid}</c> <c>type</c> / mission config value for catalog modes.</summary>
        public static string ToCanonicalCloudValue(RCTrainingMode mode) => mode switch
        {
            RCTrainingMode.Throttle => "throttle",
            RCTrainingMode.Joystick => "joystick",
            RCTrainingMode.Combo => "combo",
            RCTrainingMode.ThreeSections => CanonicalCloudThreeSectionsValue,
            RCTrainingMode.RcFullExam => CanonicalCloudFullExamValue,
            _ => "combo"
        };
    }
}
