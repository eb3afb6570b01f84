/*
 * Turns rear cockpit test results into Firestore-ready dictionaries. UnifiedRearCockpitData writes
 * its fixed fields every time and its optional ones only when set. Its full-mode details come
 * either from a ready-made FullExamData dictionary or from UnifiedRCThreeSectionsData, which
 * serializes its three section results in turn. The date passes through
 * ProgressSyncModelHelpers.ToUtcDateTime and the metadata through SyncMetadata.
 */
using System;
using System.Collections.Generic;

namespace QuadeLia.Services
{
    public sealed class UnifiedRearCockpitData
    {
        public Guid TestUUID { get; set; }
        public DateTime DateTaken { get; set; }
        /// <summary>
        /// The nullable members are optional in the payload: each one is written only when it has a
        /// value, and strings only when they are not null or whitespace.
        /// </summary>
        public int? Score { get; set; }
        public int? TimeUsed { get; set; }
        public int PassByTGT { get; set; }
        public string TrainingMode { get; set; }
        public bool? IsDLTDataAvailable { get; set; }
        public double? DLTScore { get; set; }
        public double? DLTSoundIntervals { get; set; }
        public bool? DLTDisplayScoreDuringTest { get; set; }
        public bool? DLTDisplayDesiredTGTEar { get; set; }
        public string DLTTargetEar { get; set; }
        public bool? IsEmergencyDataAvailable { get; set; }
        public double? EmergencyReactionTime { get; set; }
        public bool? WasEmergencyResponseCorrect { get; set; }
        public string EmergencyPresented { get; set; }
        public int? TargetBiasAzimuth { get; set; }
        public int? TargetBiasMain { get; set; }
        public int? TargetBiasDifference { get; set; }
        public string ControllerType { get; set; }
        public UnifiedRCThreeSectionsData ThreeSectionsData { get; set; }
        public Dictionary<string, object> FullExamData { get; set; }
        public string SyncOriginPlatform { get; set; }
        public string DocumentId { get; set; } = string.Empty;
        public SyncMetadata SyncMetadata { get; set; } = new SyncMetadata();

        public Dictionary<string, object> ToFirestoreDictionary()
        {
            // These five keys are present in every payload; a null DocumentId becomes an empty
            // string and dateTaken is converted to UTC.
            var payload = new Dictionary<string, object>
            {
                ["documentId"] = DocumentId ?? string.Empty,
                ["testUUID"] = TestUUID.ToString(),
                ["dateTaken"] = ProgressSyncModelHelpers.ToUtcDateTime(DateTaken),
                ["passByTGT"] = PassByTGT,
                ["syncMetadata"] = SyncMetadata.ToFirestoreDictionary()
            };

            if (Score.HasValue) payload["score"] = Score.Value;
            if (TimeUsed.HasValue) payload["timeUsed"] = TimeUsed.Value;
            // Whitespace-only strings are treated as unset, like null, and are left out.
            if (!string.IsNullOrWhiteSpace(TrainingMode)) payload["trainingMode"] = TrainingMode;

            if (IsDLTDataAvailable.HasValue) payload["isDLTDataAvailable"] = IsDLTDataAvailable.Value;
            if (DLTScore.HasValue) payload["dltScore"] = DLTScore.Value;
            if (DLTSoundIntervals.HasValue) payload["dltSoundIntervals"] = DLTSoundIntervals.Value;
            if (DLTDisplayScoreDuringTest.HasValue) payload["dltDisplayScoreDuringTest"] = DLTDisplayScoreDuringTest.Value;
            if (DLTDisplayDesiredTGTEar.HasValue) payload["dltDisplayDesiredTGTEar"] = DLTDisplayDesiredTGTEar.Value;
            if (!string.IsNullOrWhiteSpace(DLTTargetEar)) payload["dltTargetEar"] = DLTTargetEar;

            if (IsEmergencyDataAvailable.HasValue) payload["isEmergencyDataAvailable"] = IsEmergencyDataAvailable.Value;
            if (EmergencyReactionTime.HasValue) payload["emergencyReactionTime"] = EmergencyReactionTime.Value;
            if (WasEmergencyResponseCorrect.HasValue) payload["wasEmergencyResponseCorrect"] = WasEmergencyResponseCorrect.Value;
            if (!string.IsNullOrWhiteSpace(EmergencyPresented)) payload["emergencyPresented"] = EmergencyPresented;

            if (TargetBiasAzimuth.HasValue) payload["targetBiasAzimuth"] = TargetBiasAzimuth.Value;
            if (TargetBiasMain.HasValue) payload["targetBiasMain"] = TargetBiasMain.Value;
            if (TargetBiasDifference.HasValue) payload["targetBiasDifference"] = TargetBiasDifference.Value;
            if (!string.IsNullOrWhiteSpace(ControllerType)) payload["controllerType"] = ControllerType;

            // FullExamData takes precedence and is placed into the payload as the same dictionary
            // instance; ThreeSectionsData is used only when FullExamData is null. If both are
            // null, "fullModeData" is omitted.
            if (FullExamData != null)
            {
                payload["fullModeData"] = FullExamData;
            }
            else if (ThreeSectionsData != null)
            {
                payload["fullModeData"] = ThreeSectionsData.ToFirestoreDictionary();
            }

            return payload;
        }
    }

    public sealed class UnifiedRCThreeSectionsData
    {
        /// <summary>
        /// The three sections default to empty results, so serialization gets a section dictionary
        /// even when a section was never filled, unless a caller sets it to null.
        /// </summary>
        public UnifiedRCThreeSectionsSectionResult ThrottleSection { get; set; } = new UnifiedRCThreeSectionsSectionResult();
        public UnifiedRCThreeSectionsSectionResult JoystickSection { get; set; } = new UnifiedRCThreeSectionsSectionResult();
        public UnifiedRCThreeSectionsSectionResult ComboSection { get; set; } = new UnifiedRCThreeSectionsSectionResult();
        public int TotalTimeUsed { get; set; }
        /// <summary>
        /// The list itself is put into the payload, so later changes to BreakDurations before the
        /// upload are visible in it.
        /// </summary>
        public List<double> BreakDurations { get; set; } = new List<double>();
        public bool OverallPassed { get; set; }

        public Dictionary<string, object> ToFirestoreDictionary()
        {
            return new Dictionary<string, object>
            {
                ["throttleSection"] = ThrottleSection.ToFirestoreDictionary(),
                ["joystickSection"] = JoystickSection.ToFirestoreDictionary(),
                ["comboSection"] = ComboSection.ToFirestoreDictionary(),
                ["totalTimeUsed"] = TotalTimeUsed,
                ["breakDurations"] = BreakDurations,
                ["overallPassed"] = OverallPassed
            };
        }
    }

    public sealed class UnifiedRCThreeSectionsSectionResult
    {
        public int Score { get; set; }
        public int TimeUsed { get; set; }
        public bool Passed { get; set; }

        public int? TargetBiasAzimuth { get; set; }
        public int? TargetBiasMain { get; set; }
        public int? TargetBiasDifference { get; set; }
        public bool? IsDLTDataAvailable { get; set; }
        public double? DLTScore { get; set; }
        public double? DLTSoundInterval { get; set; }
        public string DLTTargetEar { get; set; }
        /// <summary>
        /// Unlike the nullable IsEmergencyDataAvailable on UnifiedRearCockpitData, this one is
        /// non-nullable, so it is always written and is false when never set.
        /// </summary>
        public bool IsEmergencyDataAvailable { get; set; }
        public double? EmergencyReactionTime { get; set; }
        public bool? WasEmergencyResponseCorrect { get; set; }
        public string EmergencyPresented { get; set; }

        public Dictionary<string, object> ToFirestoreDictionary()
        {
            // Score, time used, passed and the emergency flag are always written; the remaining
            // fields follow the same omit-when-unset rule as the session level.
            var payload = new Dictionary<string, object>
            {
                ["score"] = Score,
                ["timeUsed"] = TimeUsed,
                ["passed"] = Passed,
                ["isEmergencyDataAvailable"] = IsEmergencyDataAvailable
            };

            if (TargetBiasAzimuth.HasValue) payload["targetBiasAzimuth"] = TargetBiasAzimuth.Value;
            if (TargetBiasMain.HasValue) payload["targetBiasMain"] = TargetBiasMain.Value;
            if (TargetBiasDifference.HasValue) payload["targetBiasDifference"] = TargetBiasDifference.Value;
            if (IsDLTDataAvailable.HasValue) payload["isDLTDataAvailable"] = IsDLTDataAvailable.Value;
            if (DLTScore.HasValue) payload["dltScore"] = DLTScore.Value;
            // The key here is the singular "dltSoundInterval", while the session-level key is
            // "dltSoundIntervals".
            if (DLTSoundInterval.HasValue) payload["dltSoundInterval"] = DLTSoundInterval.Value;
            if (!string.IsNullOrWhiteSpace(DLTTargetEar)) payload["dltTargetEar"] = DLTTargetEar;
            if (EmergencyReactionTime.HasValue) payload["emergencyReactionTime"] = EmergencyReactionTime.Value;
            if (WasEmergencyResponseCorrect.HasValue) payload["wasEmergencyResponseCorrect"] = WasEmergencyResponseCorrect.Value;
            if (!string.IsNullOrWhiteSpace(EmergencyPresented)) payload["emergencyPresented"] = EmergencyPresented;

            return payload;
        }
    }
}
