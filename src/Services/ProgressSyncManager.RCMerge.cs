/*
 * Merges remote RC test result documents into the local SQLite table of RCTestResultEntity rows,
 * matching rows by test UUID without regard to case. Each document is turned into
 * UnifiedRearCockpitData by BuildUnifiedRCFromRemote, and documents that yield null are dropped. A
 * matching local row is overwritten only when the remote copy is newer, or when it repairs a
 * missing time on the same test; otherwise a new row is inserted. Three-sections data and decoded
 * full-exam payloads take precedence over the flat top-level fields, in that order. Two static
 * helpers pick the stored training mode and the time used.
 */
using SQLite;
using System.Text.Json;
using QuadeLia.Views.Tests.PBM.RCSimulator.Models;
using QuadeLia.Views.Tests.PBM.RCSimulator.Services;

namespace QuadeLia.Services
{
    public sealed partial class ProgressSyncManager
    {
        private async Task MergeRemoteRCAsync(List<Dictionary<string, object>> documents)
        {
            // Conversion happens before any database work, so a batch in which nothing converts
            // returns without opening a connection.
            var remoteItems = documents
                .Select(BuildUnifiedRCFromRemote)
                .Where(item => item != null)
                .ToList();

            if (remoteItems.Count == 0) return;

            var database = CreateDatabaseConnection();
            // sqlite-net creates the table if it is absent, so the read below works on a fresh
            // install.
            await database.CreateTableAsync<RCTestResultEntity>();

            var localRows = await database.Table<RCTestResultEntity>().ToListAsync();
            // Keys are upper-cased and the comparer ignores case, so a UUID matches in either
            // spelling. ToDictionary throws if two local rows share a UUID that differs only in
            // case.
            var localByUuid = localRows.ToDictionary(
                row => row.TestUUID.ToUpperInvariant(),
                row => row,
                StringComparer.OrdinalIgnoreCase);

            foreach (var remote in remoteItems)
            {
                // The upper-case form is both the lookup key and the TestUUID written on insert,
                // which keeps stored UUIDs in one casing.
                var canonicalUuid = remote.TestUUID.ToString().ToUpperInvariant();
                var remoteIsThreeSections = remote.ThreeSectionsData != null;
                var remoteMode = ResolveRemoteRCTrainingMode(remote, remoteIsThreeSections);
                var remoteTimeUsed = ResolveRemoteRCTimeUsed(remote, remoteIsThreeSections);

                if (localByUuid.TryGetValue(canonicalUuid, out var existing))
                {
                    // Comparison is in UTC so local and remote time kinds don't skew it; equal
                    // times do not count as newer.
                    var remoteNewer = remote.DateTaken.ToUniversalTime() > existing.DateTaken.ToUniversalTime();
                    // Lets an older-format local row with no time used take the remote time even
                    // when the remote is not newer. Both copies must be within one second of each
                    // other. Example: local taken at 10:00:00.4 with TimeUsed 0, remote at
                    // 10:00:00.9 with 95 gives a 0.5 s gap, so the row is updated.
                    var reconcileLegacyTimeUsed = existing.TimeUsed <= 0 &&
                        remoteTimeUsed > 0 &&
                        Math.Abs((remote.DateTaken.ToUniversalTime() - existing.DateTaken.ToUniversalTime()).TotalSeconds) < 1.0;
                    // When neither condition holds, the local row is left exactly as it is.
                    if (remoteNewer || reconcileLegacyTimeUsed)
                    {
                        existing.DateTaken = ToLocalStorageDateTime(remote.DateTaken);
                        // The ?? fields keep the local value when the remote omits them. Plain
                        // assignments such as PassByTGT and the three bias fields overwrite it, so
                        // a null remote bias clears the local one.
                        existing.ControllerType = remote.ControllerType ?? existing.ControllerType;
                        existing.PassByTGT = remote.PassByTGT;
                        existing.TimeOnTGTPercentageInteger = remote.Score ?? existing.TimeOnTGTPercentageInteger;

                        // A remote TimeUsed that is present but resolves to 0 is still written, so
                        // an explicit zero replaces a local value.
                        if (remoteTimeUsed > 0 || remote.TimeUsed is not null)
                            existing.TimeUsed = remoteTimeUsed;

                        existing.TrainingMode = remote.TrainingMode ?? existing.TrainingMode;
                        existing.TargetBiasAzimuth = remote.TargetBiasAzimuth;
                        existing.TargetBiasMain = remote.TargetBiasMain;
                        existing.TargetBiasDifference = remote.TargetBiasDifference;
                        existing.IsEmergencyDataAvailable = remote.IsEmergencyDataAvailable ?? existing.IsEmergencyDataAvailable;
                        existing.EmergencyReactionTime = remote.EmergencyReactionTime ?? existing.EmergencyReactionTime;
                        existing.WasEmergencyResponseCorrect = remote.WasEmergencyResponseCorrect ?? existing.WasEmergencyResponseCorrect;
                        existing.EmergencyPresented = remote.EmergencyPresented ?? existing.EmergencyPresented;
                        existing.IsDLTDataAvailable = remote.IsDLTDataAvailable ?? existing.IsDLTDataAvailable;
                        existing.DLTScore = remote.DLTScore ?? existing.DLTScore;
                        existing.DLTSoundIntervals = remote.DLTSoundIntervals ?? existing.DLTSoundIntervals;
                        existing.DLTDisplayScoreDuringTest = remote.DLTDisplayScoreDuringTest ?? existing.DLTDisplayScoreDuringTest;
                        existing.DLTDisplayDesiredTGTEar = remote.DLTDisplayDesiredTGTEar ?? existing.DLTDisplayDesiredTGTEar;
                        existing.DLTTargetEar = remote.DLTTargetEar ?? existing.DLTTargetEar;

                        // This block runs after the flat fields and replaces score, pass flag,
                        // time, mode, biases and the emergency and DLT values with the combo
                        // section's figures.
                        if (remote.ThreeSectionsData != null)
                        {
                            existing.IsThreeSectionsData = true;
                            // An existing session id is kept; only a blank one is filled with this
                            // test's UUID.
                            existing.ThreeSectionsSessionId = string.IsNullOrWhiteSpace(existing.ThreeSectionsSessionId)
                                ? canonicalUuid
                                : existing.ThreeSectionsSessionId;

                            existing.ThreeSectionsThrottleScore = remote.ThreeSectionsData.ThrottleSection.Score;
                            existing.ThreeSectionsThrottleTimeUsed = remote.ThreeSectionsData.ThrottleSection.TimeUsed;
                            existing.ThreeSectionsThrottlePassed = remote.ThreeSectionsData.ThrottleSection.Passed;
                            existing.ThreeSectionsThrottleIsEmergencyDataAvailable = remote.ThreeSectionsData.ThrottleSection.IsEmergencyDataAvailable;
                            existing.ThreeSectionsThrottleEmergencyReactionTime = remote.ThreeSectionsData.ThrottleSection.EmergencyReactionTime;
                            existing.ThreeSectionsThrottleWasEmergencyResponseCorrect = remote.ThreeSectionsData.ThrottleSection.WasEmergencyResponseCorrect;
                            existing.ThreeSectionsThrottleEmergencyPresented = remote.ThreeSectionsData.ThrottleSection.EmergencyPresented;

                            existing.ThreeSectionsJoystickScore = remote.ThreeSectionsData.JoystickSection.Score;
                            existing.ThreeSectionsJoystickTimeUsed = remote.ThreeSectionsData.JoystickSection.TimeUsed;
                            existing.ThreeSectionsJoystickPassed = remote.ThreeSectionsData.JoystickSection.Passed;
                            existing.ThreeSectionsJoystickIsEmergencyDataAvailable = remote.ThreeSectionsData.JoystickSection.IsEmergencyDataAvailable;
                            existing.ThreeSectionsJoystickEmergencyReactionTime = remote.ThreeSectionsData.JoystickSection.EmergencyReactionTime;
                            existing.ThreeSectionsJoystickWasEmergencyResponseCorrect = remote.ThreeSectionsData.JoystickSection.WasEmergencyResponseCorrect;
                            existing.ThreeSectionsJoystickEmergencyPresented = remote.ThreeSectionsData.JoystickSection.EmergencyPresented;

                            var comboMetrics = remote.ThreeSectionsData.ComboSection;
                            existing.TimeOnTGTPercentageInteger = comboMetrics.Score;
                            // Only an explicit false counts as failed. Passed true or null both
                            // store 1.
                            existing.PassByTGT = comboMetrics.Passed != false ? 1 : 0;
                            // Written even when the total is 0, unlike the flat path, which guards
                            // on a positive time.
                            existing.TimeUsed = remote.ThreeSectionsData.TotalTimeUsed;
                            existing.TrainingMode = RCTrainingModePersistence.ToStoredTrainingModeName(RCTrainingMode.ThreeSections);
                            existing.TargetBiasAzimuth = comboMetrics.TargetBiasAzimuth;
                            existing.TargetBiasMain = comboMetrics.TargetBiasMain;
                            existing.TargetBiasDifference = comboMetrics.TargetBiasDifference;
                            // Nullable combo values only override when present, so the values set
                            // by the flat merge above stay as the fallback.
                            if (comboMetrics.IsDLTDataAvailable.HasValue)
                                existing.IsDLTDataAvailable = comboMetrics.IsDLTDataAvailable.Value;
                            if (comboMetrics.DLTScore.HasValue)
                                existing.DLTScore = comboMetrics.DLTScore.Value;
                            if (comboMetrics.DLTSoundInterval.HasValue)
                                existing.DLTSoundIntervals = comboMetrics.DLTSoundInterval.Value;
                            if (!string.IsNullOrWhiteSpace(comboMetrics.DLTTargetEar))
                                existing.DLTTargetEar = comboMetrics.DLTTargetEar;
                            // Unlike the guarded fields around it, this one is always taken from
                            // the combo section.
                            existing.IsEmergencyDataAvailable = comboMetrics.IsEmergencyDataAvailable;
                            if (comboMetrics.EmergencyReactionTime.HasValue)
                                existing.EmergencyReactionTime = comboMetrics.EmergencyReactionTime.Value;
                            if (comboMetrics.WasEmergencyResponseCorrect.HasValue)
                                existing.WasEmergencyResponseCorrect = comboMetrics.WasEmergencyResponseCorrect.Value;
                            if (!string.IsNullOrWhiteSpace(comboMetrics.EmergencyPresented))
                                existing.EmergencyPresented = comboMetrics.EmergencyPresented;
                        }

                        // Runs last, so a full-exam mode overrides the ThreeSections mode set
                        // above. If the payload fails to decode, the full-exam fields are left
                        // untouched.
                        if (remote.FullExamData != null && RCFullModePayload.TryDecode(remote.FullExamData, out var remoteFull))
                        {
                            existing.IsRcFullExamData = true;
                            // Stores the decoded payload re-encoded by BuildPersistedJson, not the
                            // raw remote form.
                            existing.RcFullExamDataJson = remoteFull.BuildPersistedJson();
                            existing.TrainingMode = RCTrainingModePersistence.ToStoredTrainingModeName(RCTrainingMode.RcFullExam);
                        }

                        await database.UpdateAsync(existing);
                    }
                    // Matched UUIDs never reach the insert path below, whether or not they were
                    // updated.
                    continue;
                }

                // For a new row each value comes first from the combo section when three-sections
                // data exists, then from the top-level field, then from a default such as 0, false
                // or an empty string.
                var score = remoteIsThreeSections
                    ? remote.ThreeSectionsData!.ComboSection.Score
                    : (remote.Score ?? 0);
                var bias = remoteIsThreeSections ? remote.ThreeSectionsData!.ComboSection.TargetBiasAzimuth : remote.TargetBiasAzimuth;
                var mainBias = remoteIsThreeSections ? remote.ThreeSectionsData!.ComboSection.TargetBiasMain : remote.TargetBiasMain;
                var differenceBias = remoteIsThreeSections ? remote.ThreeSectionsData!.ComboSection.TargetBiasDifference : remote.TargetBiasDifference;
                var dltAvailable = remoteIsThreeSections
                    ? (remote.ThreeSectionsData!.ComboSection.IsDLTDataAvailable ?? remote.IsDLTDataAvailable ?? false)
                    : (remote.IsDLTDataAvailable ?? false);
                var dltScore = remoteIsThreeSections
                    ? (remote.ThreeSectionsData!.ComboSection.DLTScore ?? remote.DLTScore ?? 0)
                    : (remote.DLTScore ?? 0);
                var dltInterval = remoteIsThreeSections
                    ? (remote.ThreeSectionsData!.ComboSection.DLTSoundInterval ?? remote.DLTSoundIntervals ?? 0)
                    : (remote.DLTSoundIntervals ?? 0);
                var dltEar = remoteIsThreeSections
                    ? (remote.ThreeSectionsData!.ComboSection.DLTTargetEar ?? remote.DLTTargetEar)
                    : remote.DLTTargetEar;
                // Taken straight from the combo section with no fallback, unlike the nullable
                // fields around it.
                var emergencyAvailable = remoteIsThreeSections
                    ? remote.ThreeSectionsData!.ComboSection.IsEmergencyDataAvailable
                    : (remote.IsEmergencyDataAvailable ?? false);
                var emergencyReaction = remoteIsThreeSections
                    ? (remote.ThreeSectionsData!.ComboSection.EmergencyReactionTime ?? remote.EmergencyReactionTime ?? 0)
                    : (remote.EmergencyReactionTime ?? 0);
                var emergencyCorrect = remoteIsThreeSections
                    ? (remote.ThreeSectionsData!.ComboSection.WasEmergencyResponseCorrect ?? remote.WasEmergencyResponseCorrect ?? false)
                    : (remote.WasEmergencyResponseCorrect ?? false);
                var emergencyPresented = remoteIsThreeSections
                    ? (remote.ThreeSectionsData!.ComboSection.EmergencyPresented ?? remote.EmergencyPresented ?? string.Empty)
                    : (remote.EmergencyPresented ?? string.Empty);
                // Same rule as the update path: a three-sections result is stored as 1 unless the
                // combo section explicitly failed.
                var passByTGT = remote.PassByTGT;
                if (remoteIsThreeSections)
                    passByTGT = remote.ThreeSectionsData!.ComboSection.Passed != false ? 1 : 0;

                // IsSingleTGT, SingleTGTScore and FlightDirectorUsed get fixed values, since the
                // remote data carries none.
                var entity = new RCTestResultEntity
                {
                    TestUUID = canonicalUuid,
                    DateTaken = ToLocalStorageDateTime(remote.DateTaken),
                    ControllerType = remote.ControllerType ?? string.Empty,
                    IsSingleTGT = true,
                    SingleTGTScore = 0,
                    PassByTGT = passByTGT,
                    TimeOnTGTPercentageInteger = score,
                    TimeUsed = ResolveRemoteRCTimeUsed(remote, remoteIsThreeSections),
                    TrainingMode = remoteMode,
                    FlightDirectorUsed = false,
                    TargetBiasAzimuth = bias,
                    TargetBiasMain = mainBias,
                    TargetBiasDifference = differenceBias,
                    IsEmergencyDataAvailable = emergencyAvailable,
                    EmergencyReactionTime = emergencyReaction,
                    WasEmergencyResponseCorrect = emergencyCorrect,
                    EmergencyPresented = emergencyPresented,
                    IsDLTDataAvailable = dltAvailable,
                    DLTScore = dltScore,
                    DLTSoundIntervals = dltInterval,
                    DLTDisplayScoreDuringTest = remote.DLTDisplayScoreDuringTest ?? false,
                    DLTDisplayDesiredTGTEar = remote.DLTDisplayDesiredTGTEar ?? false,
                    DLTTargetEar = dltEar ?? string.Empty,
                    IsThreeSectionsData = remoteIsThreeSections,
                    ThreeSectionsSessionId = remoteIsThreeSections ? canonicalUuid : null,
                    ThreeSectionsThrottleScore = remoteIsThreeSections ? remote.ThreeSectionsData!.ThrottleSection.Score : null,
                    ThreeSectionsThrottleTimeUsed = remoteIsThreeSections ? remote.ThreeSectionsData!.ThrottleSection.TimeUsed : null,
                    ThreeSectionsThrottlePassed = remoteIsThreeSections ? remote.ThreeSectionsData!.ThrottleSection.Passed : null,
                    ThreeSectionsThrottleIsEmergencyDataAvailable = remoteIsThreeSections ? remote.ThreeSectionsData!.ThrottleSection.IsEmergencyDataAvailable : null,
                    ThreeSectionsThrottleEmergencyReactionTime = remoteIsThreeSections ? remote.ThreeSectionsData!.ThrottleSection.EmergencyReactionTime : null,
                    ThreeSectionsThrottleWasEmergencyResponseCorrect = remoteIsThreeSections ? remote.ThreeSectionsData!.ThrottleSection.WasEmergencyResponseCorrect : null,
                    ThreeSectionsThrottleEmergencyPresented = remoteIsThreeSections ? remote.ThreeSectionsData!.ThrottleSection.EmergencyPresented : null,
                    ThreeSectionsJoystickScore = remoteIsThreeSections ? remote.ThreeSectionsData!.JoystickSection.Score : null,
                    ThreeSectionsJoystickTimeUsed = remoteIsThreeSections ? remote.ThreeSectionsData!.JoystickSection.TimeUsed : null,
                    ThreeSectionsJoystickPassed = remoteIsThreeSections ? remote.ThreeSectionsData!.JoystickSection.Passed : null,
                    ThreeSectionsJoystickIsEmergencyDataAvailable = remoteIsThreeSections ? remote.ThreeSectionsData!.JoystickSection.IsEmergencyDataAvailable : null,
                    ThreeSectionsJoystickEmergencyReactionTime = remoteIsThreeSections ? remote.ThreeSectionsData!.JoystickSection.EmergencyReactionTime : null,
                    ThreeSectionsJoystickWasEmergencyResponseCorrect = remoteIsThreeSections ? remote.ThreeSectionsData!.JoystickSection.WasEmergencyResponseCorrect : null,
                    ThreeSectionsJoystickEmergencyPresented = remoteIsThreeSections ? remote.ThreeSectionsData!.JoystickSection.EmergencyPresented : null,
                    CreatedAt = remote.SyncMetadata?.CreatedAt ?? DateTime.UtcNow,
                    SyncOriginPlatform = remote.SyncOriginPlatform ?? string.Empty
                };

                // As on the update path, a decoded full-exam payload overrides the mode chosen by
                // ResolveRemoteRCTrainingMode.
                if (remote.FullExamData != null &&
                    RCFullModePayload.TryDecode(remote.FullExamData, out var decodedFull))
                {
                    entity.IsRcFullExamData = true;
                    entity.RcFullExamDataJson = decodedFull.BuildPersistedJson();
                    entity.TrainingMode = RCTrainingModePersistence.ToStoredTrainingModeName(RCTrainingMode.RcFullExam);
                }

                await database.InsertAsync(entity);
                // Registering the new row means a later document with the same UUID in this batch
                // is merged into it instead of being inserted again.
                localByUuid[canonicalUuid] = entity;
            }
        }

        /// <summary>
        /// Checks run in order: three-sections data always maps to the ThreeSections stored name;
        /// otherwise a non-blank remote mode is used trimmed. Failing both, any bias value implies
        /// Combo and none implies Throttle. Example: mode blank and only TargetBiasMain set gives
        /// Combo.
        /// </summary>
        private static string ResolveRemoteRCTrainingMode(UnifiedRearCockpitData remote, bool isRemoteThreeSections)
        {
            if (isRemoteThreeSections)
                return RCTrainingModePersistence.ToStoredTrainingModeName(RCTrainingMode.ThreeSections);

            if (!string.IsNullOrWhiteSpace(remote.TrainingMode))
                return remote.TrainingMode.Trim();

            // These two fallbacks use the enum's ToString, not ToStoredTrainingModeName.
            return (remote.TargetBiasAzimuth is not null ||
                    remote.TargetBiasMain is not null ||
                    remote.TargetBiasDifference is not null)
                ? RCTrainingMode.Combo.ToString()
                : RCTrainingMode.Throttle.ToString();
        }

        /// <summary>
        /// Returns the first usable time, never a negative one. Example: three-sections total 0
        /// with TimeUsed 120 gives 120. A flat result with TimeUsed null and PassByTGT 87 gives 87,
        /// and with PassByTGT 1 gives 0.
        /// </summary>
        private static int ResolveRemoteRCTimeUsed(UnifiedRearCockpitData remote, bool isRemoteThreeSections)
        {
            if (isRemoteThreeSections)
            {
                // The property pattern also requires ThreeSectionsData to be non-null, so a
                // three-sections flag without data falls through.
                if (remote.ThreeSectionsData is { TotalTimeUsed: > 0 })
                    return remote.ThreeSectionsData.TotalTimeUsed;
            }

            // Only a positive top-level time is taken; null, zero or negative values move on to
            // the later checks.
            if (remote.TimeUsed is int canonicalTimeUsed)
            {
                if (canonicalTimeUsed > 0)
                    return Math.Max(0, canonicalTimeUsed);
            }

            // For results without three-sections data, a PassByTGT above 1 is returned as the time
            // used, while 0 and 1 are not.
            if (!isRemoteThreeSections && remote.PassByTGT > 1)
                return Math.Max(0, remote.PassByTGT);

            // Last resort for three-sections data whose total was not positive: the total is
            // clamped, so a negative total gives 0.
            if (isRemoteThreeSections && remote.ThreeSectionsData != null)
                return Math.Max(0, remote.ThreeSectionsData.TotalTimeUsed);

            return 0;
        }
    }
}
