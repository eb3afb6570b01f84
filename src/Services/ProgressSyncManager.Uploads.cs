/*
 * Builds the per-category upload documents (syllabus, academic tests, and the TI, RC, DLT and UAV
 * simulator results) and manages the flags that decide when a remote pull or a retry sync runs.
 * Pull state (_remotePullRequested, _pendingPullTicks, _pullRequestedBeforeReadyUid) sits under
 * _listenerLock, and _gatewayRetryQueued sits under _pendingLock. Most state changes go through
 * Sessions.ApplyIfCurrent with a captured snapshot, so work begun for one account session does not
 * change flags after the session has moved on. Each upload method returns the injected
 * _dependencies build when present; otherwise it reads local rows, filters them, maps them to a
 * unified model and converts each one with ToFirestoreDictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using QuadeLia.Models;
using QuadeLia.Services.FullTestSession;
using ACTEngine = QuadeLia.Views.Tests.PBM.ACTSimulator.Engine;
using ACTServices = QuadeLia.Views.Tests.PBM.ACTSimulator.Services;
namespace QuadeLia.Services;

public sealed partial class ProgressSyncManager
{
    /// <summary>
    /// Puts a pull request back after ConsumeRemotePullRequestFlag took it; does nothing when
    /// requested is false or the snapshot is no longer current.
    /// </summary>
    private void RestoreRemotePullRequest(AccountSessionTracker.Snapshot session, bool requested)
    {
        if (!requested)
            return;
        Sessions.ApplyIfCurrent(session, () =>
        {
            lock (_listenerLock)
                _remotePullRequested = true;
        });
    }

    /// <summary>
    /// Reads and clears the flag in one step inside ApplyIfCurrent; for a stale snapshot the
    /// delegate is not run, so this returns false and leaves the flag as it was.
    /// </summary>
    private bool ConsumeRemotePullRequestFlag(AccountSessionTracker.Snapshot session)
    {
        var requested = false;
        Sessions.ApplyIfCurrent(session, () =>
        {
            requested = _remotePullRequested;
            _remotePullRequested = false;
        });
        return requested;
    }

    /// <summary>
    /// The swap happens under _listenerLock so only one reader is watched at a time, and passing
    /// the already-watched reader returns early so the handler is never attached twice; event
    /// wiring is then done outside the lock.
    /// </summary>
    private void WatchRunScans(FullTestSessionReaderService? reader)
    {
        if (reader is null)
            return;
        FullTestSessionReaderService? previous;
        lock (_listenerLock)
        {
            if (ReferenceEquals(_watchedRunScanReader, reader))
                return;
            previous = _watchedRunScanReader;
            _watchedRunScanReader = reader;
        }
        if (previous is not null)
            previous.ScanCompleted -= OnRunScanCompleted;
        reader.ScanCompleted += OnRunScanCompleted;
    }

    /// <summary>
    /// Scans owned by another uid (ordinal comparison) are ignored. A Pull follow-up first tries to
    /// queue a pull and falls back to NotifyProgress when that is refused; every other follow-up
    /// except None only notifies. All exceptions are caught and dropped, so a failure here never
    /// propagates back into the reader that raised the event.
    /// </summary>
    private void OnRunScanCompleted(FullTestSessionListScanResult scan)
    {
        try
        {
            if (scan is null)
                return;
            var session = Sessions.Capture();
            if (!string.Equals(session.Uid, scan.OwnerUid, StringComparison.Ordinal))
                return;
            switch (scan.FollowUp)
            {
                case FullTestSessionScanFollowUp.None:
                    break;
                case FullTestSessionScanFollowUp.Pull:
                    if (RequestFullRunPull("full_runs_changed", session))
                        break;
                    NotifyProgress(session);
                    break;
                default:
                    NotifyProgress(session);
                    break;
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Public entry that binds the request to whichever session is current at the moment of the
    /// call.
    /// </summary>
    public bool RequestFullRunPull(string reason) =>
        RequestFullRunPull(reason, Sessions.Capture());

    /// <summary>
    /// Returns true only when the snapshot is current and CanSyncNow passes; then the flag is set,
    /// the tick budget is reset and a background sync is queued. When syncing is not yet possible,
    /// a non-blank uid is remembered in _pullRequestedBeforeReadyUid and false is returned; a stale
    /// snapshot also returns false.
    /// </summary>
    private bool RequestFullRunPull(string reason, AccountSessionTracker.Snapshot session)
    {
        var requested = false;
        Sessions.ApplyIfCurrent(session, () =>
        {
            if (!CanSyncNow())
            {
                if (!string.IsNullOrWhiteSpace(session.Uid))
                {
                    lock (_listenerLock)
                        _pullRequestedBeforeReadyUid = session.Uid;
                }
                return;
            }

            lock (_listenerLock)
            {
                _remotePullRequested = true;
                // Resetting to zero gives RemotePullStillRequested a fresh budget of
                // MaxPendingPullTicks positive answers for this request.
                _pendingPullTicks = 0;
            }
            requested = true;
        });
        if (!requested)
            return false;
        // Queued outside ApplyIfCurrent and only after the flag is set, so the sync started here
        // sees the request.
        QueueBackgroundSync(reason, session);
        return true;
    }

    /// <summary>
    /// Each positive check uses one tick, so a request stays pending for at most
    /// MaxPendingPullTicks checks even while the flag is still set. Example: with a limit of 3,
    /// calls one to three see ticks 0, 1 and 2 and answer true; the fourth sees 3 and answers
    /// false. A queued gateway retry turns the answer to false, though the tick has already been
    /// used.
    /// </summary>
    private bool RemotePullStillRequested(AccountSessionTracker.Snapshot session)
    {
        var pending = false;
        Sessions.ApplyIfCurrent(session, () =>
        {
            lock (_listenerLock)
            {
                pending = _remotePullRequested && _pendingPullTicks < MaxPendingPullTicks;
                if (pending)
                    _pendingPullTicks++;
            }
            lock (_pendingLock)
                pending = pending && !_gatewayRetryQueued;
        });
        return pending;
    }

    /// <summary>
    /// Allows one queued gateway retry at a time: the first caller sets _gatewayRetryQueued under
    /// _pendingLock, later callers return early. Nothing is queued when the snapshot is stale or
    /// CanSyncNow fails; the scheduled sync is started without being awaited.
    /// </summary>
    private void QueueGatewayUnavailableRetry(AccountSessionTracker.Snapshot? owner = null)
    {
        var session = owner ?? Sessions.Capture();
        var queued = false;
        Sessions.ApplyIfCurrent(session, () =>
        {
            if (!CanSyncNow())
                return;
            lock (_pendingLock)
            {
                if (_gatewayRetryQueued)
                    return;
                _gatewayRetryQueued = true;
                queued = true;
            }
        });
        if (queued)
            _ = RunScheduledSyncAsync(session, true);
    }

    /// <summary>
    /// Uses the injected builder when present; otherwise every local lesson snapshot is converted,
    /// with no filtering here.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> UploadSyllabusAsync()
    {
        if (_dependencies is not null)
            return await _dependencies.Build(CATEGORY_SYLLABUS);

        var localLessons = await BuildLocalLessonSnapshotAsync();
        return localLessons.Select(lesson => lesson.ToFirestoreDictionary()).ToList();
    }

    private async Task<List<Dictionary<string, object?>>> UploadAcademicTestsAsync()
    {
        if (_dependencies is not null)
            return await _dependencies.Build(CATEGORY_ACADEMIC_TESTS);

        // The service is disposed when the method returns, after the loop has finished with the
        // loaded tests.
        using var testService = new StandardTestDataService();
        var localTests = await testService.LoadCompletedTestsAsync();
        var documents = new List<Dictionary<string, object?>>();
        // Legacy member ids are resolved once before the loop and shared by every row check; the
        // third argument is a callback that does nothing.
        var legacyMembers = await FullRunRemoteRowRules.AcademicLegacyMemberIdsAsync(
            FullRunMembership.MemberIdsWithSessionReferencesAsync,
            FullRunMembership.SessionReferenceMemberIds,
            _ => { });
        foreach (var localTest in localTests)
        {
            // A row is uploaded only if it passes both the leak guard and the origin check; rows
            // for which BuildUnifiedAcademicTest returns null are dropped.
            if (!FullRunLeakGuard.ShouldUploadAcademicRow(localTest, legacyMembers))
                continue;
            if (!TestRowSyncOrigin.MayUpload(localTest.SyncOrigin))
                continue;

            var unified = BuildUnifiedAcademicTest(localTest);
            if (unified is not null)
            {
                documents.Add(unified.ToFirestoreDictionary());
            }
        }
        return documents;
    }

    /// <summary>
    /// Upper-cases the code so matching ignores case; a null or unknown code yields an empty list
    /// and so null. The resultId is passed as the capture id, and a map is returned only when
    /// exactly one document comes back, so zero or several matches give null.
    /// </summary>
    internal async Task<Dictionary<string, object?>?> BuildSimulatorWireMapForRunRecordAsync(string code, string resultId)
    {
        var wires = (code ?? string.Empty).ToUpperInvariant() switch
        {
            "TI" => await UploadTIAsync(resultId),
            "RC" => await UploadRCAsync(resultId),
            "DLT" => await UploadDLTAsync(resultId),
            "UAV" => await UploadUAVAsync(resultId),
            _ => new List<Dictionary<string, object?>>()
        };
        return wires.Count == 1 ? wires[0] : null;
    }

    /// <summary>
    /// With a capture id, a row is accepted only when its trimmed id equals the trimmed capture id
    /// ignoring case, e.g. " abc " matches "ABC". Without one, the membership set decides through
    /// FullRunLeakGuard.ShouldUploadSimulatorRow.
    /// </summary>
    internal static Func<string, Task<bool>> SimulatorRowBuildCheck(string? captureId)
    {
        Task<HashSet<string>>? members = null;
        return async rowId =>
        {
            if (!string.IsNullOrWhiteSpace(captureId))
                return string.Equals(
                    (rowId ?? string.Empty).Trim(),
                    captureId.Trim(),
                    StringComparison.OrdinalIgnoreCase);
            // The task is created on the first call and cached by ??=, so one predicate runs the
            // membership lookup at most once for all the rows it checks.
            members ??= FullRunMembership.MemberIdsWithSessionReferencesAsync();
            return FullRunLeakGuard.ShouldUploadSimulatorRow(rowId, await members);
        };
    }

    private async Task<List<Dictionary<string, object?>>> UploadDLTAsync(string? captureId = null)
    {
        if (_dependencies is not null)
            return await _dependencies.Build(CATEGORY_DLT);

        // Cleared first so the set lists only the rows built by this call; the injected-builder
        // path returns before this and leaves the set untouched.
        _lastUploadedDltTestUuids.Clear();
        var dltService = new QuadeLia.Views.Tests.PBM.DLTSimulator.Services.DLTDataService();
        using (dltService)
        {
            var localRows = await dltService.GetPendingCloudPushTestResultsAsync();
            var documents = new List<Dictionary<string, object?>>();
            var shouldBuildRow = SimulatorRowBuildCheck(captureId);
            foreach (var localTest in localRows)
            {
                // Rows whose TestUUID does not parse as a Guid are skipped without being recorded.
                if (!Guid.TryParse(localTest.TestUUID, out var parsedUuid))
                {
                    continue;
                }

                // The "D" format upper-cased is the same id form used for DocumentId and for
                // _lastUploadedDltTestUuids, so all three agree.
                if (!await shouldBuildRow(parsedUuid.ToString("D").ToUpperInvariant()))
                    continue;

                // DateTaken is passed for both metadata timestamps, and SyncedAt is then stamped
                // with the current UTC time.
                var timingMetadata = ProgressSyncModelHelpers.CreateWindowsSyncMetadata(
                    localTest.DateTaken,
                    localTest.DateTaken);
                timingMetadata.SyncedAt = DateTime.UtcNow;
                var payload = BuildUnifiedDLTFromLocal(localTest, parsedUuid, timingMetadata);
                documents.Add(payload.ToFirestoreDictionary());
                _lastUploadedDltTestUuids.Add(parsedUuid.ToString("D").ToUpperInvariant());
            }

            return documents;
        }
    }

    /// <summary>
    /// Same DLT mapping as <see cref="UploadDLTAsync"/> for shared upload-vs-remote tests
    /// (no Firestore read, no push path, no persist).
    /// </summary>
    internal static UnifiedDLTData? BuildUnifiedDLTFromLocalForTests(
        QuadeLia.Views.Tests.PBM.DLTSimulator.Services.DLTTestResultEntity localTest)
    {
        // Returns null for an unparseable TestUUID; unlike the upload path it leaves SyncedAt as
        // CreateWindowsSyncMetadata set it.
        if (!Guid.TryParse(localTest.TestUUID, out var parsedUuid))
            return null;
        var metadata = ProgressSyncModelHelpers.CreateWindowsSyncMetadata(
            localTest.DateTaken,
            localTest.DateTaken);
        return BuildUnifiedDLTFromLocal(localTest, parsedUuid, metadata);
    }

    /// <summary>
    /// TargetEarInteger is 1 only for "Right" in any case and 0 for anything else, including null.
    /// SoundIntervalEasy is true when SoundIntervalSeconds is at least 2, e.g. 2 gives true and 1
    /// gives false. A blank TrainingMode becomes null, and FullModeData is kept only when it
    /// decodes.
    /// </summary>
    private static UnifiedDLTData BuildUnifiedDLTFromLocal(
        QuadeLia.Views.Tests.PBM.DLTSimulator.Services.DLTTestResultEntity localTest,
        Guid parsedUuid,
        SyncMetadata metadata)
    {
        return new UnifiedDLTData
        {
            DocumentId = ProgressSyncModelHelpers.SanitizedFirestoreId(
                parsedUuid.ToString("D").ToUpperInvariant()),
            TestUUID = parsedUuid,
            DateTaken = localTest.DateTaken,
            ScorePercentage = localTest.ScorePercentage,
            TargetsPlayedInEar = localTest.TargetsPlayedInEar,
            TargetsRespondedToByUser = localTest.TargetsRespondedToByUser,
            TargetEarInteger = string.Equals(localTest.TargetEar, "Right", StringComparison.OrdinalIgnoreCase) ? 1 : 0,
            SoundIntervalEasy = localTest.SoundIntervalSeconds is >= 2,
            IsVoiceSpeedEasy = localTest.IsVoiceSpeedEasy,
            IsVoiceSpeedSlow = localTest.IsVoiceSpeedEasy,
            TimeUsed = localTest.TimeUsed,
            SoundInterval = localTest.SoundIntervalSeconds,
            TrainingMode = string.IsNullOrWhiteSpace(localTest.TrainingMode) ? null : localTest.TrainingMode,
            FullModeData = DecodableFullModeMap(localTest.FullModeDataJson),
            SyncMetadata = metadata
        };
    }

    /// <summary>
    /// Returns the deserialized map only when DLTFullModePayload.TryDecode accepts it; missing,
    /// unparseable or undecodable data gives null, so the document carries no full-mode map.
    /// </summary>
    private static Dictionary<string, object>? DecodableFullModeMap(string? rawJson)
    {
        var map = DeserializeFullModeData(rawJson);
        if (map is null)
            return null;
        return RemoteFullModeMapDecodes(map) ? map : null;
    }

    private static bool RemoteFullModeMapDecodes(Dictionary<string, object>? map) =>
        map is not null
        && QuadeLia.Views.Tests.PBM.DLTSimulator.Models
            .DLTFullModePayload.TryDecode(map, out _);

    /// <summary>
    /// Rows are skipped when the id does not parse, when the row predicate rejects it, or when
    /// TISyncOriginPolicy says the row is not owned here, checked in that order.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> UploadTIAsync(string? captureId = null)
    {
        if (_dependencies is not null)
            return await _dependencies.Build(CATEGORY_TI);

        var tiService = new QuadeLia.Views.Tests.PBM.TISimulator.Services.TIDataService();
        using (tiService)
        {
            var localTests = await tiService.GetAllTestResultsAsync();
            var documents = new List<Dictionary<string, object?>>();
            var shouldBuildRow = SimulatorRowBuildCheck(captureId);

            foreach (var localTest in localTests)
            {
                if (!Guid.TryParse(localTest.TestUUID, out var parsedUuid))
                {
                    continue;
                }

                if (!await shouldBuildRow(parsedUuid.ToString("D").ToUpperInvariant()))
                    continue;

                if (!QuadeLia.Views.Tests.PBM.TISimulator.Models.TISyncOriginPolicy.IsOwnedHere(
                    localTest.SyncOriginPlatform))
                {
                    continue;
                }

                // Only a training mode equal to "full", ignoring case, is sent; any other mode
                // gives a null TrainingMode and a null FullModeData.
                var isFullMode = string.Equals(
                    localTest.TrainingMode,
                    "full",
                    StringComparison.OrdinalIgnoreCase);
                var timingMetadata = ProgressSyncModelHelpers.CreateWindowsSyncMetadata(
                    localTest.DateTaken,
                    localTest.DateTaken);
                timingMetadata.SyncedAt = DateTime.UtcNow;
                var unifiedTest = new UnifiedTIData
                {
                    DocumentId = ProgressSyncModelHelpers.SanitizedFirestoreId(
                        parsedUuid.ToString("D").ToUpperInvariant()),
                    TestUUID = parsedUuid,
                    DateTaken = localTest.DateTaken,
                    AverageReactionTime = localTest.AverageReactionTime,
                    QuestionsAsked = localTest.QuestionsAsked,
                    QuestionsAnsweredCorrectly = localTest.QuestionsAnsweredCorrectly,
                    LearningModeUsed = localTest.WasLearningModeEnabled,
                    TrainingMode = isFullMode ? "full" : null,
                    FullModeData = isFullMode ? DecodableTiFullModeMap(localTest.FullModeJson) : null,
                    SyncOriginPlatform = localTest.SyncOriginPlatform,
                    SyncMetadata = timingMetadata
                };
                documents.Add(unifiedTest.ToFirestoreDictionary());
            }

            return documents;
        }
    }

    /// <summary>
    /// Blank JSON gives null without decoding; otherwise the result of DecodeStoredJson is used as
    /// it stands.
    /// </summary>
    private static Dictionary<string, object?>? DecodableTiFullModeMap(string? rawJson)
    {
        if (string.IsNullOrWhiteSpace(rawJson))
            return null;
        return QuadeLia.Views.Tests.PBM.TISimulator.Models.TIFullModePayload
            .DecodeStoredJson(rawJson, out _);
    }

    /// <summary>
    /// Unlike TI and DLT, the ownership check runs before the row predicate, and there is no parse
    /// step: the id is TestUUID's string form upper-cased.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> UploadRCAsync(string? captureId = null)
    {
        if (_dependencies is not null)
            return await _dependencies.Build(CATEGORY_RC);

        var rcService = new QuadeLia.Views.Tests.PBM.RCSimulator.Services.RCDataService();
        using var _ = rcService;

        var localTests = await rcService.LoadAllTestResultsAsync();
        var documents = new List<Dictionary<string, object?>>();
        var shouldBuildRow = SimulatorRowBuildCheck(captureId);

        foreach (var localTest in localTests)
        {
            if (!QuadeLia.Views.Tests.PBM.RCSimulator.Models.RcSyncOriginPolicy.IsOwnedHere(
                localTest.SyncOriginPlatform))
            {
                continue;
            }

            var canonicalUuid = localTest.TestUUID.ToString().ToUpperInvariant();
            if (!await shouldBuildRow(canonicalUuid))
                continue;

            // Three-section mode applies when the flag or the training mode says so, and neither
            // the full-exam flag nor the full-exam mode is set.
            var isThreeSectionMode =
                (localTest.IsThreeSectionsData || localTest.TrainingMode == QuadeLia.Views.Tests.PBM.RCSimulator.Models.RCTrainingMode.ThreeSections)
                && !localTest.IsRcFullExamData
                && localTest.TrainingMode != QuadeLia.Views.Tests.PBM.RCSimulator.Models.RCTrainingMode.RcFullExam;
            // Negative time is clamped to 0, and outside three-section mode a zero time is
            // replaced by PassByTGT when PassByTGT is above 1. Example: TimeUsed -5 and PassByTGT
            // 120 give time 120 and pass-by 120; in three-section mode time would be 0 and pass-by
            // the raw 120.
            var canonicalTimeUsed = Math.Max(0, localTest.TimeUsed);
            if (!isThreeSectionMode && canonicalTimeUsed <= 0 && localTest.PassByTGT > 1)
            {
                canonicalTimeUsed = localTest.PassByTGT;
            }

            var canonicalPassBy = isThreeSectionMode ? localTest.PassByTGT : canonicalTimeUsed;
            var timingMetadata = ProgressSyncModelHelpers.CreateWindowsSyncMetadata(localTest.DateTaken, localTest.DateTaken);
            timingMetadata.SyncedAt = DateTime.UtcNow;
            // DLT and emergency fields are sent only when their availability flag is set and are
            // null otherwise, whatever the stored values hold.
            var unifiedData = new UnifiedRearCockpitData
            {
                DocumentId = ProgressSyncModelHelpers.SanitizedFirestoreId(canonicalUuid),
                TestUUID = localTest.TestUUID,
                DateTaken = localTest.DateTaken,
                Score = localTest.TimeOnTGTPercentageInteger,
                TimeUsed = canonicalTimeUsed,
                PassByTGT = canonicalPassBy,
                TrainingMode = ToCanonicalRCTrainingModeValue(localTest.TrainingMode),
                IsDLTDataAvailable = localTest.IsDLTDataAvailable,
                DLTScore = localTest.IsDLTDataAvailable ? localTest.DLTScore : null,
                DLTSoundIntervals = localTest.IsDLTDataAvailable ? localTest.DLTSoundIntervals : null,
                DLTDisplayScoreDuringTest = localTest.IsDLTDataAvailable ? localTest.DLTDisplayScoreDuringTest : null,
                DLTDisplayDesiredTGTEar = localTest.IsDLTDataAvailable ? localTest.DLTDisplayDesiredTGTEar : null,
                DLTTargetEar = localTest.IsDLTDataAvailable ? localTest.DLTTargetEar : null,
                IsEmergencyDataAvailable = localTest.IsEmergencyDataAvailable,
                EmergencyReactionTime = localTest.IsEmergencyDataAvailable ? localTest.EmergencyReactionTime : null,
                WasEmergencyResponseCorrect = localTest.IsEmergencyDataAvailable ? localTest.WasEmergencyResponseCorrect : null,
                EmergencyPresented = localTest.IsEmergencyDataAvailable ? localTest.EmergencyPresented : null,
                TargetBiasAzimuth = localTest.TargetBiasAzimuth,
                TargetBiasMain = localTest.TargetBiasMain,
                TargetBiasDifference = localTest.TargetBiasDifference,
                ControllerType = localTest.ControllerType,
                ThreeSectionsData = BuildUnifiedRCThreeSectionsDataFromLocal(localTest),
                SyncMetadata = timingMetadata
            };

            // A full-exam row with no stored data still gets a map, built from an empty
            // RCFullModeData.
            if (localTest.IsRcFullExamData)
            {
                unifiedData.FullExamData =
                    QuadeLia.Views.Tests.PBM.RCSimulator.Models.RCFullModePayload.BuildCloudMap(
                        localTest.RcFullExamData ?? new QuadeLia.Views.Tests.PBM.RCSimulator.Models.RCFullModeData());
            }

            documents.Add(unifiedData.ToFirestoreDictionary());
        }

        return documents;
    }

    /// <summary>
    /// Rows are skipped when TestSessionId does not parse or the predicate rejects the id; the
    /// origin check applies only without a capture id, so a captured session is built whatever its
    /// SyncOrigin.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> UploadUAVAsync(string? captureId = null)
    {
        if (_dependencies is not null)
            return await _dependencies.Build(CATEGORY_UAV);

        var uavService = new QuadeLia.Views.Tests.PBM.UAVSimulator.Services.UAVDataService();
        using var _ = uavService;

        var localSessions = await uavService.GetAllTestResultsAsync();
        var documents = new List<Dictionary<string, object?>>();
        var shouldBuildRow = SimulatorRowBuildCheck(captureId);

        foreach (var localTest in localSessions)
        {
            if (!Guid.TryParse(localTest.TestSessionId, out var sessionUuid))
            {
                continue;
            }

            if (!await shouldBuildRow(sessionUuid.ToString("D").ToUpperInvariant()))
                continue;

            if (string.IsNullOrWhiteSpace(captureId) && !TestRowSyncOrigin.MayUpload(localTest.SyncOrigin))
                continue;

            // Targets are loaded with one separate query per session, and each target's string
            // fields are converted with SafeParseInt.
            var targets = await uavService.GetTargetDataForSessionAsync(localTest.TestSessionId);
            var timingMetadata = ProgressSyncModelHelpers.CreateWindowsSyncMetadata(
                localTest.CompletedAt,
                localTest.CompletedAt);
            timingMetadata.SyncedAt = DateTime.UtcNow;
            var unifiedTargets = targets.Select(target => new UnifiedUAVTarget
            {
                TestUUID = sessionUuid,
                DateTaken = target.Timestamp,
                CorrectTarget = target.IsCorrect,
                ReactionTime = target.ReactionTime,
                Offset = SafeParseInt(target.Offset),
                AircraftDirection = SafeParseInt(target.AircraftDirection),
                RequestedTarget = SafeParseInt(target.RequestedTarget)
            }).ToList();

            var unifiedSession = new UnifiedUAVSession
            {
                DocumentId = ProgressSyncModelHelpers.SanitizedFirestoreId(
                    sessionUuid.ToString("D").ToUpperInvariant()),
                SessionUUID = sessionUuid,
                DateTaken = localTest.CompletedAt,
                Targets = unifiedTargets,
                SyncMetadata = timingMetadata
            };
            documents.Add(unifiedSession.ToFirestoreDictionary());
        }

        return documents;
    }

    // MARK: - ACT

    private ACTEngine.IACTSessionRows ACTRows =>
        _dependencies?.ACTRows ?? new ACTServices.ACTDataService();

    /// <summary>
    /// Each of the four inputs falls back separately: an injected dependency replaces only its own
    /// piece, and FullRunMembership supplies the rest.
    /// </summary>
    private FullRunExcludingACTRows RunFilteredACTRows() => new(
        ACTRows,
        _dependencies?.RunMemberIds ?? FullRunMembership.MemberIdsWithSessionReferencesAsync,
        _dependencies?.HasUnresolvedActLeg ?? FullRunMembership.HasUnresolvedActLegAsync,
        _dependencies?.LiveActLegStartedUtc
            ?? (() => FullRunMembership.LiveActLegStartedUtc));

    /// <summary>
    /// True only while the snapshot is still current and the ACT gate accepts this uid, generation
    /// and current uid together.
    /// </summary>
    private bool ACTStillOwner(AccountSessionTracker.Snapshot session, int actGeneration) =>
        Sessions.IsCurrent(session) && _actGate.MayApply(
            session.Uid, actGeneration, _currentUid);

    /// <summary>
    /// Passes the session, generation and payload to RunACTStepAsync unchanged and returns its task
    /// without awaiting it.
    /// </summary>
    private Task SyncACTSessionsAsync(
        AccountSessionTracker.Snapshot session,
        int actGeneration,
        JsonElement snapshotPayload)
    {
        return RunACTStepAsync(session, actGeneration, snapshotPayload);
    }
}
