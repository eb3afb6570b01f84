/*
 * Pulls cloud progress into the local databases and coordinates ACT sync with Delete Account. The
 * pull merges each category in a fixed order (syllabus, academic tests, DLT, TI, RC, UAV). Each
 * category is skipped once the session stops being current, and each is wrapped so one failing
 * merge does not stop the rest. ACT pushes, local ACT writes and account deletion all pass through
 * the shared `_actGate`, which counts started writes so deletion can wait for them. Pending ACT
 * state lives in `_pendingCategories` and `_pendingRevisions` under `_pendingLock`. The DLT and TI
 * helpers decide when a pulled row may replace or only backfill a local one.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using QuadeLia.Models;
using QuadeLia.Services.FullTestSession;
using Microsoft.UI.Dispatching;

namespace QuadeLia.Services
{
    public sealed partial class ProgressSyncManager
    {
        /// <summary>
        /// Runs one ACT sync pass for the session and generation it was started with. It reads the
        /// pending flag and revision before syncing and acknowledges only that captured revision
        /// afterwards. Any exception, including one from the sync engine, is logged and swallowed,
        /// so callers never see a failure.
        /// </summary>
        private async Task RunACTStepAsync(
            AccountSessionTracker.Snapshot session, int actGeneration, JsonElement snapshotPayload)
        {
            try
            {
                // Ownership is rechecked through this delegate, both here and inside the sync
                // engine, so a pass whose session or generation was replaced stops writing and
                // does not acknowledge.
                bool StillCurrent() => ACTStillOwner(session, actGeneration);
                // Every engine push goes through `TrackACTPushAsync`, so the gate counts it as an
                // open write. The gateway response is then repackaged into the engine's reply
                // type.
                async Task<Views.Tests.PBM.ACTSimulator.Engine.ACTGatewayReply> PushFunction(
                    Dictionary<string, object?> categories)
                {
                    var response = await TrackACTPushAsync(() => PushSnapshotAsync(session, categories));
                    return new(response.IsSuccess, response.StatusCode, response.Payload);
                }
                if (!StillCurrent()) return;

                bool wasPending;
                long sentRevision;
                // Both values are read in one lock so they match each other. When ACT has no
                // stored revision, the value is 0.
                lock (_pendingLock)
                {
                    wasPending = _pendingCategories.Contains(CATEGORY_ACT);
                    sentRevision = _pendingRevisions.TryGetValue(
                        CATEGORY_ACT, out long sent) ? sent : 0;
                }

                var runFilteredRows = RunFilteredACTRows();
                var rows = new Views.Tests.PBM.ACTSimulator.Engine.ACTGatedSessionRows(
                    runFilteredRows, _actGate);
                try
                {
                    bool succeeded = await Views.Tests.PBM.ACTSimulator.Engine
                        .ACTSessionSync.RunAsync(rows, snapshotPayload, PushFunction, StillCurrent);
                    // Acknowledgement needs four things: run membership was readable, the sync
                    // succeeded or pushes are parked, ACT was pending when the pass began, and
                    // this pass still owns the session. It commits the revision read before the
                    // run, not whatever is pending now.
                    if (!runFilteredRows.MembershipUnavailable &&
                        (succeeded || _actPushesParked) && wasPending && StillCurrent())
                    {
                        CommitAcknowledgement(session, new[] { CATEGORY_ACT },
                            new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase)
                            {
                                [CATEGORY_ACT] = sentRevision
                            });
                    }
                }
                finally
                {
                    // Runs even when the sync threw. Listeners are notified whenever rows were
                    // stored or targets recorded, as long as this pass is still current, whether
                    // or not anything was acknowledged.
                    if ((rows.StoredCount > 0 || rows.TargetsRecorded > 0) && StillCurrent())
                        NotifyProgress(session);
                }
            }
            catch (Exception ex)
            {
                // The message is logged without rethrowing, so a background sync loop calling this
                // keeps going.
                Debug.WriteLine($"[ACTSync] step failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Stops new writes and waits for started writes before the caller
        /// snapshots the local database. The returned outcome decides whether
        /// deletion may continue.
        /// </summary>
        internal async Task<bool> SuspendACTSyncForAccountDeletionAsync()
        {
            // Entering deletion and dropping the pending ACT entry happen under the same lock that
            // `RunACTStepAsync` uses to read pending state. A pass therefore sees either both
            // changes or neither. The removal is persisted only when an entry actually existed.
            lock (_pendingLock)
            {
                _actGate.BeginDeletion();
                if (_pendingCategories.Remove(CATEGORY_ACT))
                {
                    _pendingRevisions.Remove(CATEGORY_ACT);
                    PersistPendingCategories();
                }
            }
            // Waits for open writes to drain or for the time limit, whichever comes first; a
            // timeout does not throw. The returned bool comes from the gate's quiet check at the
            // current UTC time. That check is given the settle time for pushes whose outcome was
            // unclear.
            await Task.WhenAny(_actGate.WritesDrained(),
                Task.Delay(ACTDeletionWaitLimit));
            return _actGate.IsQuiet(DateTime.UtcNow, ACTAmbiguousPushSettleTime);
        }

        /// <summary>
        /// Runs a push through the ACT gate. An outcome that is neither a success
        /// nor a client error leaves the gate settling.
        /// </summary>
        internal async Task<WindowsFunctionsGatewayService.GatewayResponse> TrackACTPushAsync(
            Func<Task<WindowsFunctionsGatewayService.GatewayResponse>> push)
        {
            // When the gate refuses, the push delegate is never called. The caller gets a failed
            // response with status 0.
            if (!_actGate.TryBeginWrite())
                return WindowsFunctionsGatewayService.GatewayResponse.Fail(
                    0, "ACT writes are paused for Delete Account");
            bool clear = false;
            try
            {
                var response = await push();
                // Only a success or a 4xx status counts as a clear remote outcome. For example,
                // 404 leaves `unclearRemote` false, while 503, status 0 or an exception thrown by
                // the push (where `clear` is never assigned) leave it true. `EndWrite` always
                // runs, balancing the successful `TryBeginWrite`.
                clear = response.IsSuccess || (response.StatusCode >= 400 && response.StatusCode < 500);
                return response;
            }
            finally { _actGate.EndWrite(unclearRemote: !clear, DateTime.UtcNow); }
        }

        /// <summary>Runs local-only ACT work away from Delete Account's local snapshot.</summary>
        internal async Task<bool> RunACTLocalWriteAsync(Func<Task> write)
        {
            // Returns false without running the write when the gate refuses. A write that throws
            // still ends the gate write, then the exception propagates. `unclearRemote` is always
            // false here because nothing was sent remotely.
            if (!_actGate.TryBeginWrite()) return false;
            try { await write(); return true; }
            finally { _actGate.EndWrite(unclearRemote: false, DateTime.UtcNow); }
        }

        /// <summary>Runs a local ACT save when the gate admits local saves.</summary>
        internal async Task<bool> RunACTLocalSaveAsync(Func<Task> write)
        {
            // Same shape as `RunACTLocalWriteAsync`, but admission uses the gate's local-save
            // check instead of the general write check.
            if (!_actGate.TryBeginLocalSave()) return false;
            try { await write(); return true; }
            finally { _actGate.EndWrite(unclearRemote: false, DateTime.UtcNow); }
        }

        /// <summary>
        /// The ACT pending entry dropped during suspension is restored only when the gate reports
        /// the failed deletion as finished. A background sync is then queued so the ACT data can be
        /// pushed again.
        /// </summary>
        internal void FinishFailedACTAccountDeletion(
            Views.Tests.PBM.ACTSimulator.Engine.ACTDeletionOutcome outcome)
        {
            if (_actGate.FinishFailedDeletion(outcome))
            {
                MarkACTPending();
                QueueBackgroundSync(reason: "account_deletion_failed");
            }
        }

        internal bool IsACTSyncPaused => _actGate.IsPaused;

        /// <summary>
        /// `_isApplyingRemoteMerge` is raised for the whole pull and lowered in `finally`, so it
        /// resets even when a merge or the injected seam throws. When a dependency seam is set,
        /// none of the local category merges run.
        /// </summary>
        private async Task PullCloudProgressIntoLocalAsync(
            AccountSessionTracker.Snapshot session,
            JsonElement payload)
        {
            _isApplyingRemoteMerge = true;
            CrashLog.Breadcrumb("sync pull start");
            try
            {
                // Test seam: an injected merge replaces the local merge.
                if (_dependencies != null)
                {
                    await _dependencies.Merge(payload);
                }
                else
                {
                    // Capture the session's run rows before merging.
                    var runRows = PulledRunRows.Capture(session, () => Sessions.IsCurrent(session));

                    // ----- Syllabus progress ------------------------------------------
                    // Remote wins when it says completed. Local completion is never
                    // cleared by a cloud gap, only a completed remote row is merged.
                    if (Sessions.IsCurrent(session))
                    {
                        // Syllabus is the only merge that also receives the session check, so it
                        // can stop partway through its documents. The other categories check only
                        // before they start.
                        await MergeCategorySafelyAsync(
                            CATEGORY_SYLLABUS,
                            () => MergeRemoteSyllabusAsync(ReadPayloadDocuments(payload, "syllabusLessons"), () => Sessions.IsCurrent(session)));
                    }

                    // ----- Math/Reading test results ----------------------------------
                    if (Sessions.IsCurrent(session))
                    {
                        // Academic tests receive the run rows captured before any category merged,
                        // so full-run placement reflects the state at the start of the pull.
                        await MergeCategorySafelyAsync(
                            CATEGORY_ACADEMIC_TESTS,
                            () => MergeRemoteAcademicTestsAsync(ReadPayloadDocuments(payload, "academicTests"), runRows));
                    }

                    // ----- Dichotic Listening Test results ----------------------------
                    if (Sessions.IsCurrent(session))
                    {
                        // DLT and TI documents are read from their own payload properties. A
                        // missing or non-array property yields an empty list.
                        await MergeCategorySafelyAsync(
                            CATEGORY_DLT,
                            () => SyncDLTResultsAsync(ReadPayloadDocuments(payload, "dltTests")));
                    }

                    // ----- TI test results --------------------------------------------
                    if (Sessions.IsCurrent(session))
                    {
                        await MergeCategorySafelyAsync(
                            CATEGORY_TI,
                            () => MergeRemoteTIAsync(ReadPayloadDocuments(payload, "tiTests")));
                    }

                    // ----- RC test results --------------------------------------------
                    if (Sessions.IsCurrent(session))
                    {
                        await MergeCategorySafelyAsync(
                            CATEGORY_RC,
                            () => MergeRemoteRCAsync(ReadPayloadDocuments(payload, "rcTests")));
                    }

                    // ----- UAV test results -------------------------------------------
                    if (Sessions.IsCurrent(session))
                    {
                        // UAV receives the whole payload rather than a pre-read document list,
                        // together with the captured run rows.
                        await MergeCategorySafelyAsync(
                            CATEGORY_UAV,
                            () => SyncUAVResultsAsync(runRows, payload));
                    }
                }
            }
            finally
            {
                _isApplyingRemoteMerge = false;
                CrashLog.Breadcrumb("sync pull end");
            }
        }

        /// <summary>
        /// Returns an empty list when the payload is not an object, the property is missing, or it
        /// is not an array. Non-object array entries are dropped. For example, `"tiTests": [{...},
        /// 3, null]` yields one dictionary.
        /// </summary>
        private static List<Dictionary<string, object>> ReadPayloadDocuments(JsonElement payload, string propertyName)
        {
            var documents = new List<Dictionary<string, object>>();
            if (payload.ValueKind != JsonValueKind.Object ||
                !payload.TryGetProperty(propertyName, out var items) ||
                items.ValueKind != JsonValueKind.Array)
            {
                return documents;
            }

            foreach (var item in items.EnumerateArray())
            {
                if (item.ValueKind == JsonValueKind.Object)
                {
                    documents.Add(JsonElementConverter.ToDictionary(item));
                }
            }
            return documents;
        }

        /// <summary>
        /// Catches everything a category merge throws and logs it with the category name. Rows that
        /// merge already wrote before throwing stay in place.
        /// </summary>
        private static async Task MergeCategorySafelyAsync(string category, Func<Task> mergeAction)
        {
            try
            {
                await mergeAction();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[ProgressSync] {category} merge failed: {ex}");
            }
        }

        /// <summary>
        /// Completion is only ever added. Documents are skipped when the title is blank, when
        /// `completed` is not true, or when the lesson is already complete locally. Processing
        /// stops as soon as the session is no longer current. Saved completions are not queued for
        /// cloud sync.
        /// </summary>
        private async Task MergeRemoteSyllabusAsync(
            List<Dictionary<string, object>> documents,
            Func<bool> stillCurrent)
        {
            foreach (var document in documents)
            {
                if (!stillCurrent()) return;

                var lessonTitle = ReadString(document, "lessonTitle");
                if (string.IsNullOrWhiteSpace(lessonTitle)) continue;
                if (!ReadBoolean(document, "completed")) continue;
                if (UserProgressService.Instance.LoadSavedCompletionData(lessonTitle)) continue;

                var subject = ProgressSyncModelHelpers.ParseCloudSubjectValue(ReadString(document, "subject"));
                UserProgressService.Instance.SaveCompletionData(lessonTitle, subject, queueForCloudSync: false);
            }
        }

        /// <summary>
        /// A null or empty list returns before any database work, so the table and column checks
        /// are skipped too.
        /// </summary>
        private async Task MergeRemoteAcademicTestsAsync(
            List<Dictionary<string, object>> documents, PulledRunRows runRows)
        {
            if (documents == null || documents.Count == 0) return;

            // The pulled documents that belong to a full run.
            var runDocuments = documents
                .Where(document => FullRunRemoteRowRules.IsRunMemberDocument(document))
                .ToList();

            // Register the pulled run members with the captured run rows.
            runRows?.Register(runDocuments);

            // The owner records name the attempts that lost a conflict.
            IReadOnlyList<FullRunRecord> ownerRecords = null;
            // The conflict-loser set is built only when there are run-member documents and
            // captured run rows. Its lookups are case-insensitive, and null owner records are
            // ignored.
            HashSet<string> loserIds = null;
            if (runDocuments.Count > 0 && runRows != null)
            {
                ownerRecords = await runRows.OwnerRecordsAsync();
                if (ownerRecords != null)
                {
                    loserIds = new HashSet<string>(
                        ownerRecords.Where(record => record != null)
                            .SelectMany(record => record.LoserAttemptIds),
                        StringComparer.OrdinalIgnoreCase);
                }
            }

            // The table and the `SharedUUID` column are ensured before reading, because the local
            // rows read below, and the sections built from them, include `SharedUUID`.
            var database = CreateDatabaseConnection();
            await database.CreateTableAsync<StandardTestResultEntity>();
            await EnsureStandardTestSharedUuidColumnAsync(database);
            var existingRows = await database.Table<StandardTestResultEntity>().ToListAsync();
            // Each existing row contributes its test UUID plus subject as a key. Every insert adds
            // its key too, so a document repeated within one pull is stored once. Matching rows
            // are skipped, never updated.
            var localKeys = new HashSet<string>(
                existingRows.Select(row => BuildAcademicLocalKey(row.TestUUID, row.Subject)),
                StringComparer.OrdinalIgnoreCase);

            // Full-run sections this device already has, as
            // (shared uuid, subject, test uuid).
            var localSections = existingRows
                .Where(row => row.IsFullASTB || row.IsFullOAR)
                .Select(row => (sharedUuid: row.SharedUUID ?? string.Empty,
                                subject: row.Subject ?? string.Empty,
                                testUuid: row.TestUUID ?? string.Empty))
                .ToList();

            foreach (var document in documents)
            {
                var unifiedTest = BuildUnifiedAcademicTestFromRemote(document);
                if (unifiedTest == null) continue;

                // A run member that lost a conflict or has no run id is skipped.
                bool isRunMember = FullRunRemoteRowRules.IsRunMemberDocument(document);
                string runId = isRunMember
                    ? FullRunRemoteRowRules.RunIdOf(document) : string.Empty;
                // Run members marked as conflict losers, or with an empty run id, are skipped
                // before any other check.
                if (isRunMember && (FullRunRemoteRowRules.IsConflictLoserDocument(document) ||
                    runId.Length == 0)) continue;

                if (ShouldSuppressCustomMathTest(
                    unifiedTest,
                    HasSelectedSubjects(document))) continue;

                var localKey = BuildAcademicLocalKey(unifiedTest.TestUUID.ToString(), unifiedTest.TestType);
                if (localKeys.Contains(localKey)) continue;

                var localSubject = MapCloudTestTypeToLocalSubjectStorage(
                    unifiedTest.TestType,
                    unifiedTest.IsMathTest,
                    unifiedTest.IsReadingTest,
                    unifiedTest.IsMechanicalComp,
                    unifiedTest.IsAviationNautical,
                    unifiedTest.IsFullASTB);
                bool cloudHasSubject = unifiedTest.IsMathTest
                    || unifiedTest.IsReadingTest
                    || unifiedTest.IsMechanicalComp
                    || unifiedTest.IsAviationNautical;
                // A full-ASTB document that maps to the FullASTB subject but has none of the four
                // section flags is skipped. Only section-level rows are stored for full ASTB.
                if (unifiedTest.IsFullASTB &&
                    string.Equals(localSubject, TestSubject.FullASTB.ToString(), StringComparison.OrdinalIgnoreCase) &&
                    !cloudHasSubject)
                {
                    continue;
                }

                // Run members are stored only where the placement allows.
                var placement = FullRunPulledSection.Skip;
                // A run member is stored only while the captured run rows are still current and
                // the placement allows it. Non-run documents keep the `Skip` placement, so the
                // override block below does not apply to them.
                if (isRunMember)
                {
                    if (runRows == null || !runRows.IsCurrent()) continue;
                    placement = FullRunRemoteRowRules.PlacePulledSection(
                        runId, localSubject, runRows.OwnerUid, ownerRecords,
                        runRows.SessionCards(), localSections, loserIds);
                    if (!placement.Store) continue;
                }

                // Question hash lists are stored as JSON arrays, with null stored as `[]`.
                // `CreatedAt` falls back to the current UTC time when the document has no sync
                // metadata.
                var entity = new StandardTestResultEntity
                {
                    TestUUID = unifiedTest.TestUUID.ToString(),
                    SharedUUID = NormalizeSharedUuid(unifiedTest.SharedUUID, unifiedTest.TestUUID, unifiedTest.IsFullASTB),
                    DateTaken = ToLocalStorageDateTime(unifiedTest.DateTaken),
                    Subject = localSubject,
                    IsFullASTB = unifiedTest.IsFullASTB,
                    IsFullOAR = unifiedTest.IsFullOAR,
                    QuestionsAnswered = unifiedTest.QuestionsAnswered,
                    QuestionsCorrect = unifiedTest.QuestionsCorrect,
                    TimeUsed = unifiedTest.TimeUsed,
                    AverageTimePerQuestion = unifiedTest.AverageTimeToAnswerQuestions,
                    EasyCorrect = unifiedTest.EasyQuestionsCorrect,
                    EasyIncorrect = unifiedTest.EasyQuestionsIncorrect,
                    ModerateCorrect = unifiedTest.ModerateQuestionsCorrect,
                    ModerateIncorrect = unifiedTest.ModerateQuestionsIncorrect,
                    HardCorrect = unifiedTest.HardQuestionsCorrect,
                    HardIncorrect = unifiedTest.HardQuestionsIncorrect,
                    VeryHardCorrect = unifiedTest.VeryHardQuestionsCorrect,
                    VeryHardIncorrect = unifiedTest.VeryHardQuestionsIncorrect,
                    CorrectQuestionHashes = JsonSerializer.Serialize(unifiedTest.CorrectlyAnsweredQuestionHashes ?? new List<string>()),
                    IncorrectQuestionHashes = JsonSerializer.Serialize(unifiedTest.IncorrectlyAnsweredQuestionHashes ?? new List<string>()),
                    CreatedAt = unifiedTest.SyncMetadata?.CreatedAt ?? DateTime.UtcNow,
                    SyncOrigin = SyncOriginOfPulledDocument(document)
                };
                // Placement replaces the full-run flags and shared UUID that came from the
                // document. The new section is appended to `localSections` so later documents in
                // the same pull are placed against it.
                if (placement.Store)
                {
                    entity.IsFullASTB = placement.IsFullAstb;
                    entity.IsFullOAR = placement.IsFullOar;
                    entity.SharedUUID = placement.SharedUuid;
                    entity.FullRunPresetKey = placement.PresetKey;
                    entity.FullRunComponentIndex = ReadInt(document, "fullRunIndex");
                    localSections.Add((entity.SharedUUID, localSubject, entity.TestUUID));
                }

                await database.InsertAsync(entity);
                localKeys.Add(localKey);
            }
        }

        private static async Task EnsureStandardTestSharedUuidColumnAsync(SQLite.SQLiteAsyncConnection database)
        {
            try
            {
                var columns = await database.QueryAsync<ProgressSyncTableInfoRow>(
                    "PRAGMA table_info(StandardTestResults)");
                if (columns.Any(row => string.Equals(row.name, "SharedUUID", StringComparison.OrdinalIgnoreCase)))
                {
                    return;
                }
                await database.ExecuteAsync(
                    "ALTER TABLE StandardTestResults ADD COLUMN SharedUUID TEXT NOT NULL DEFAULT ''");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[ProgressSync] ensure SharedUUID column failed: {ex.Message}");
            }
        }

        /// <summary>
        /// This and the next two members are thin wrappers that expose the private static DLT
        /// helpers under test names, with no extra logic.
        /// </summary>
        internal static bool ShouldUpdateDLTFromRemoteForTests(
            Views.Tests.PBM.DLTSimulator.Services.DLTTestResultEntity existing,
            UnifiedDLTData remote)
        {
            return ShouldUpdateDLTFromRemote(existing, remote);
        }

        internal static void ApplyRemoteDLTFieldsToEntityForTests(
            Views.Tests.PBM.DLTSimulator.Services.DLTTestResultEntity entity,
            UnifiedDLTData remote,
            bool fullUpdate)
        {
            ApplyRemoteDLTFieldsToEntity(entity, remote, fullUpdate);
        }

        internal static Views.Tests.PBM.DLTSimulator.Services.DLTTestResultEntity CreateDLTEntityFromRemoteForTests(
            UnifiedDLTData remote)
        {
            return CreateDLTEntityFromRemote(remote);
        }

        /// <summary>
        /// Updates when the cloud revision is newer, or when the remote can fill a missing training
        /// mode or full-mode payload. For example, a remote `"full"` mode with an empty local mode
        /// updates even when the remote is older. A null `CloudModifiedAtUtc` counts as
        /// `DateTime.MinValue`. With no remote metadata, the lifted comparison is false, so only
        /// enrichment can trigger.
        /// </summary>
        private static bool ShouldUpdateDLTFromRemote(
            Views.Tests.PBM.DLTSimulator.Services.DLTTestResultEntity existing,
            UnifiedDLTData remote)
        {
            var hasRemoteTrainingModeSignal =
                !string.IsNullOrWhiteSpace(remote.TrainingMode);
            var needsTrainingModeUpgrade =
                string.IsNullOrWhiteSpace(existing.TrainingMode);

            var hasRemoteFullModeData =
                RemoteFullModeMapDecodes(remote.FullModeData);
            var needsFullModeDataUpgrade =
                !existing.HasFullModeData;

            var needsDomainEnrichmentPull =
                (hasRemoteTrainingModeSignal && needsTrainingModeUpgrade)
                || (hasRemoteFullModeData && needsFullModeDataUpgrade);

            var isCloudRevisionNewer =
                remote.SyncMetadata?.ModifiedAt.ToUniversalTime() > (existing.CloudModifiedAtUtc ?? DateTime.MinValue);

            return isCloudRevisionNewer || needsDomainEnrichmentPull;
        }

        private static Views.Tests.PBM.DLTSimulator.Services.DLTTestResultEntity CreateDLTEntityFromRemote(
            UnifiedDLTData remote)
        {
            // The UUID is stored in uppercase `D` format, matching `ApplyRemoteDLTFieldsToEntity`.
            // The `NeedsCloudPush` set here is recomputed by that call.
            var entity = new Views.Tests.PBM.DLTSimulator.Services.DLTTestResultEntity
            {
                TestUUID = remote.TestUUID.ToString("D").ToUpperInvariant(),
                DateTaken = ToLocalStorageDateTime(remote.DateTaken),
                DisplayScoreDuringTest = false,
                DisplayDesiredTargetEar = false
            };

            entity.CreatedAt = remote.SyncMetadata?.CreatedAt ?? DateTime.UtcNow;
            entity.NeedsCloudPush = false;

            ApplyRemoteDLTFieldsToEntity(entity, remote, fullUpdate: true);
            return entity;
        }

        /// <summary>
        /// The local payload wins when the row already has full-mode data and the remote map does
        /// not decode. In that case, and whenever `fullUpdate` is false, score fields are left
        /// alone. Training mode is overwritten only by a non-blank remote value.
        /// </summary>
        private static void ApplyRemoteDLTFieldsToEntity(
            Views.Tests.PBM.DLTSimulator.Services.DLTTestResultEntity entity,
            UnifiedDLTData remote,
            bool fullUpdate)
        {
            entity.TestUUID = remote.TestUUID.ToString("D").ToUpperInvariant();
            var remoteFullModeMapDecoded =
                RemoteFullModeMapDecodes(remote.FullModeData);
            var localPayloadWins =
                entity.HasFullModeData && !remoteFullModeMapDecoded;

            if (fullUpdate && !localPayloadWins)
            {
                entity.ScorePercentage = remote.ScorePercentage;
                entity.TargetsPlayedInEar = remote.TargetsPlayedInEar;
                entity.TargetsRespondedToByUser = remote.TargetsRespondedToByUser;
                // Only the integer 1 maps to `"Right"`; every other value, including 0 or an
                // unexpected number, maps to `"Left"`.
                entity.TargetEar = remote.TargetEarInteger == 1 ? "Right" : "Left";
                entity.SoundIntervalSeconds = remote.SoundInterval;
                entity.IsVoiceSpeedEasy = remote.IsVoiceSpeedEasy;
                entity.TimeUsed = remote.TimeUsed;
            }

            if (!string.IsNullOrWhiteSpace(remote.TrainingMode))
            {
                entity.TrainingMode = remote.TrainingMode;
            }

            if (remoteFullModeMapDecoded)
            {
                entity.HasFullModeData = true;
                entity.FullModeDataJson = SerializeFullModeData(remote.FullModeData);
            }

            // The cloud timestamp is always replaced, and becomes null when the remote has no
            // metadata. The row is flagged for push when the local payload won, or when it holds a
            // training mode the remote lacks.
            entity.CloudModifiedAtUtc = remote.SyncMetadata?.ModifiedAt.ToUniversalTime();
            entity.NeedsCloudPush =
                localPayloadWins
                || (!string.IsNullOrWhiteSpace(entity.TrainingMode)
                    && string.IsNullOrWhiteSpace(remote.TrainingMode));
        }

        private static string SerializeFullModeData(Dictionary<string, object> fullModeData)
        {
            return JsonSerializer.Serialize(fullModeData);
        }

        /// <summary>
        /// Returns null for blank input and for anything that fails to parse or convert, because
        /// the catch has no filter.
        /// </summary>
        private static Dictionary<string, object> DeserializeFullModeData(string rawJson)
        {
            if (string.IsNullOrWhiteSpace(rawJson))
            {
                return null;
            }

            try
            {
                using var document = JsonDocument.Parse(rawJson);
                return JsonElementConverter.ToDictionary(document.RootElement);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Documents that do not convert are dropped. When none remain, the TI table is not opened
        /// at all.
        /// </summary>
        private async Task MergeRemoteTIAsync(List<Dictionary<string, object>> documents)
        {
            var remoteItems = documents
                .Select(BuildUnifiedTIFromRemote)
                .Where(item => item != null)
                .Cast<UnifiedTIData>()
                .ToList();
            if (remoteItems.Count == 0) return;

            var database = CreateDatabaseConnection();
            await database.CreateTableAsync<Views.Tests.PBM.TISimulator.Services.TITestResultEntity>();
            var localRows = await database.Table<Views.Tests.PBM.TISimulator.Services.TITestResultEntity>().ToListAsync();
            var localByUuid = new Dictionary<string, Views.Tests.PBM.TISimulator.Services.TITestResultEntity>(StringComparer.Ordinal);
            // Local rows are indexed by uppercase UUID. When two rows share a UUID, the first one
            // read is kept.
            foreach (var row in localRows)
            {
                // A local row may carry a lowercase TestUUID.
                var uuid = row.TestUUID?.ToUpperInvariant();
                if (!string.IsNullOrEmpty(uuid) && !localByUuid.ContainsKey(uuid))
                {
                    localByUuid[uuid] = row;
                }
            }

            foreach (var remote in remoteItems)
            {
                // Key by the canonical uppercase UUID string.
                var canonicalUuid = remote.TestUUID.ToString("D").ToUpperInvariant();
                // A matching local row is never overwritten; only empty fields are backfilled. The
                // row is written back only when at least one field changed.
                if (localByUuid.TryGetValue(canonicalUuid, out var existing))
                {
                    // Backfill SyncOriginPlatform on local rows missing it.
                    var mutated = false;
                    if (string.IsNullOrWhiteSpace(existing.SyncOriginPlatform))
                    {
                        existing.SyncOriginPlatform = remote.SyncOriginPlatform ?? "unstamped";
                        mutated = true;
                    }

                    // Backfill the full training mode from the pulled document.
                    if (string.Equals(remote.TrainingMode, "full", StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(existing.TrainingMode, "full", StringComparison.OrdinalIgnoreCase))
                    {
                        existing.TrainingMode = "full";
                        mutated = true;
                    }
                    // Backfill the full-mode payload when the pulled map decodes.
                    if (remote.FullModeData != null &&
                        string.IsNullOrEmpty(existing.FullModeJson) &&
                        Views.Tests.PBM.TISimulator.Models.TIFullModePayload.TryDecode(
                            remote.FullModeData, out var payloadError))
                    {
                        existing.FullModeJson = SerializeFullModeData(remote.FullModeData);
                        mutated = true;
                    }

                    if (mutated)
                        await database.UpdateAsync(existing);
                    continue;
                }

                // A remote row without an origin platform is stamped `"unstamped"`, the same
                // fallback used in the backfill above.
                var dateTaken = ToLocalStorageDateTime(remote.DateTaken);
                var syncOrigin = remote.SyncOriginPlatform ?? "unstamped";
                bool hasFullMode = string.Equals(remote.TrainingMode, "full", StringComparison.OrdinalIgnoreCase);
                // The full-mode payload is kept only when it decodes.
                string fullModeError = string.Empty;
                // Training mode `"full"` follows the remote mode even when the payload fails to
                // decode. In that case `FullModeJson` stays null.
                bool remoteFullModeMapDecoded =
                    remote.FullModeData != null &&
                    Views.Tests.PBM.TISimulator.Models.TIFullModePayload.TryDecode(
                        remote.FullModeData, out fullModeError);
                string fullModeJson = remoteFullModeMapDecoded
                    ? SerializeFullModeData(remote.FullModeData) : null;

                var entity = new Views.Tests.PBM.TISimulator.Services.TITestResultEntity
                {
                    TestUUID = canonicalUuid,
                    DateTaken = dateTaken,
                    AverageReactionTime = remote.AverageReactionTime,
                    QuestionsAsked = remote.QuestionsAsked,
                    QuestionsAnsweredCorrectly = remote.QuestionsAnsweredCorrectly,
                    TotalTestDuration = 0,
                    ScorePercentage = remote.QuestionsAsked > 0
                        ? (double)remote.QuestionsAnsweredCorrectly / remote.QuestionsAsked * 100.0
                        : 0,
                    WasLearningModeEnabled = remote.LearningModeUsed,
                    WasOrientationBoxShown = false,
                    TrainingMode = hasFullMode ? "full" : null,
                    FullModeJson = fullModeJson,
                    SyncOriginPlatform = syncOrigin,
                    Passed = false,
                    CompletionTime = dateTaken,
                    CreatedAt = remote.SyncMetadata?.CreatedAt ?? DateTime.UtcNow
                };
                await database.InsertAsync(entity);
                // Adding the new row to the index means a duplicate UUID later in the same pull
                // takes the backfill path instead of being inserted a second time.
                localByUuid[canonicalUuid] = entity;
            }
        }
    }
}
