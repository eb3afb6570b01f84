/*
 * Pulls UAV sessions from the cloud into local SQLite tables, gives an origin to older local test
 * rows by checking them against the cloud documents in a push payload, and builds outgoing cloud
 * models for lessons, academic tests and RC three-sections runs. Incoming dictionaries are parsed
 * with the BuildUnified…FromRemote helpers and then turned into entity rows. For classification,
 * the payload arrays are reduced to a set of canonical keys, and each unclassified row is looked
 * up in that set and written with a guarded UPDATE. Outgoing data goes from local records to
 * Unified models and then to wire dictionaries. The instance fields _dependencies, _currentUid and
 * Sessions shape these paths: a non-null _dependencies turns off classification and probing.
 */
using System.Text.Json;
using QuadeLia.Models;
using QuadeLia.Views.Tests.PBM.RCSimulator.Models;
using RCTrainingMode = QuadeLia.Views.Tests.PBM.RCSimulator.Models.RCTrainingMode;
using QuadeLia.Views.Tests.PBM.UAVSimulator.Services;
using SQLite;

namespace QuadeLia.Services
{
    /// <summary>
    /// Central cloud synchronization authority for Windows ASTB Prep.
    /// </summary>
    public sealed partial class ProgressSyncManager
    {
        /// <summary>
        /// Adds cloud UAV sessions that are not yet stored locally. For each one it writes one
        /// summary row, followed by one target row per target. A session that already exists
        /// locally is never updated.
        /// </summary>
        private async Task MergeRemoteUAVAsync(List<Dictionary<string, object>> documents)
        {
            // Documents that fail to parse into a session are dropped here, so they never reach
            // the database.
            var remoteItems = documents
                .Select(document => (Document: document, Session: BuildUnifiedUAVFromRemote(document)))
                .Where((item) => item.Session != null)
                .ToList();
            // Returns before opening a connection when no document parsed.
            if (remoteItems.Count == 0)
            {
                return;
            }

            SQLiteAsyncConnection database = CreateDatabaseConnection();
            // Ensures both tables exist, so the reads and inserts below work on a fresh database.
            await database.CreateTableAsync<UAVTestResultEntity>();
            await database.CreateTableAsync<UAVTargetDataEntity>();

            var localRows = await database.Table<UAVTestResultEntity>().ToListAsync();
            // The comparison ignores case, so a stored id matches the session UUID string no
            // matter how its letters are cased.
            var localSessionIds = new HashSet<string>(
                localRows.Select(row => row.TestSessionId),
                StringComparer.OrdinalIgnoreCase);

            foreach (var item in remoteItems)
            {
                Dictionary<string, object> document = item.Document;
                UnifiedUAVSession remote = item.Session!;
                string sessionId = remote.SessionUUID.ToString();
                // Existing sessions are skipped whole, including their targets; remote changes to
                // them are not merged.
                if (localSessionIds.Contains(sessionId))
                {
                    continue;
                }

                // Example: four targets with reaction times 0.5, 0.7 and 0.9 (correct) and 1.2
                // (incorrect) give correct = 3, average = 0.7, fastest = 0.5, slowest = 1.2 and
                // accuracy = 75.
                int total = remote.Targets.Count;
                int correct = remote.Targets.Count(target => target.CorrectTarget);
                List<UnifiedUAVTarget> correctTargets = remote.Targets.Where(target => target.CorrectTarget).ToList();
                // The average covers only correct targets and is rounded to two decimals away from
                // zero. Fastest and slowest cover every target. Any stat with no targets to draw
                // on stays 0, and this avoids Average, Min and Max throwing on an empty sequence.
                double average = correctTargets.Count > 0
                    ? Math.Round(correctTargets.Average(target => target.ReactionTime), 2, MidpointRounding.AwayFromZero)
                    : 0;
                double fastest = total > 0 ? remote.Targets.Min(target => target.ReactionTime) : 0;
                double slowest = total > 0 ? remote.Targets.Max(target => target.ReactionTime) : 0;
                double accuracy = total > 0 ? (double)correct / total * 100.0 : 0;
                DateTime uavLocalDate = ToLocalStorageDateTime(remote.DateTaken);

                // The duration and mode flags are set to fixed defaults. CreatedAt uses the
                // document's sync metadata when present, otherwise the current UTC time.
                var result = new UAVTestResultEntity
                {
                    TestSessionId = sessionId,
                    TotalQuestions = total,
                    CorrectAnswers = correct,
                    AccuracyPercent = accuracy,
                    AverageReactionTime = average,
                    FastestReactionTime = fastest,
                    SlowestReactionTime = slowest,
                    CompletedAt = uavLocalDate,
                    TotalDuration = 0,
                    WasHardMode = false,
                    WasRapidFireMode = false,
                    CreatedAt = remote.SyncMetadata?.CreatedAt ?? DateTime.UtcNow,
                    SyncOrigin = SyncOriginOfPulledDocument(document)
                };

                // The summary row is inserted before its targets. The inserts are separate calls,
                // so a failure partway leaves a summary with only some of its targets.
                await database.InsertAsync(result);

                // Question numbers are 1-based and follow the order of remote.Targets.
                int questionNumber = 1;
                foreach (UnifiedUAVTarget target in remote.Targets)
                {
                    // Each target row gets a fresh GUID id. An incorrect target stores -1 as
                    // SelectedIndex, while CorrectIndex always holds the requested target. A
                    // target without its own date takes the session's converted date.
                    var targetEntity = new UAVTargetDataEntity
                    {
                        Id = Guid.NewGuid().ToString("D"),
                        TestSessionId = sessionId,
                        QuestionNumber = questionNumber,
                        AircraftDirection = target.AircraftDirection.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        RequestedTarget = target.RequestedTarget.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        Offset = target.Offset.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        SelectedIndex = target.CorrectTarget ? target.RequestedTarget : -1,
                        CorrectIndex = target.RequestedTarget,
                        IsCorrect = target.CorrectTarget,
                        ReactionTime = target.ReactionTime,
                        Timestamp = target.DateTaken != null ? ToLocalStorageDateTime(target.DateTaken.Value) : uavLocalDate,
                        UserId = _currentUid ?? string.Empty,
                        DeviceInfo = WINDOWS_PLATFORM_VALUE,
                        AppVersion = string.Empty,
                        IsPracticeMode = false,
                        DifficultyIsHard = false
                    };

                    await database.InsertAsync(targetEntity);
                    questionNumber += 1;
                }

                // Recording the id stops a second document with the same session UUID in this
                // batch from being inserted again.
                localSessionIds.Add(sessionId);
            }
        }

        /// <summary>
        /// Origin assigned to a test row that was just inserted from a pulled cloud document.
        /// </summary>
        internal static string SyncOriginOfPulledDocument(Dictionary<string, object> document)
        {
            // The origin depends on whether the document carries a syncMetadata map at all and, if
            // it does, on its sourcePlatform string. A missing map passes null as the platform.
            Dictionary<string, object> syncMetadata = ReadObjectMap(document, "syncMetadata");
            return TestRowSyncOrigin.FromCloud(
                syncMetadata != null,
                syncMetadata != null ? ReadString(syncMetadata, "sourcePlatform") : null);
        }

        /// <summary>
        /// Classifies any pre-attribution cloud-borne test row once the cloud document for
        /// it arrives in the push payload: a row already present in the cloud is re-earned,
        /// while one completed offline and never pushed (absent from the payload) remains
        /// local data stewardship.
        /// </summary>
        private async Task ClassifyLegacyTestRowOriginsAsync(AccountSessionTracker.Snapshot session, JsonElement payload)
        {
            // When _dependencies is set, classification is skipped entirely.
            if (_dependencies != null)
            {
                return;
            }

            // The session is checked again before each category, so work stops once the account
            // session is no longer current. A category runs only when the payload holds an array
            // for it, because absence from that array is what marks a row as never pushed. A
            // missing array would therefore misclassify every row.
            if (Sessions.IsCurrent(session)
                && PayloadHasCategoryArray(payload, CATEGORY_ACADEMIC_TESTS))
            {
                // The count probe avoids parsing the payload array when no row is left to
                // classify. Any exception is absorbed by the wrapper, so the UAV category below
                // still runs.
                await ClassifyCategorySafelyAsync(CATEGORY_ACADEMIC_TESTS, async () =>
                {
                    SQLiteAsyncConnection database = CreateDatabaseConnection();
                    if (await CountUnclassifiedTestRowsAsync(database, CATEGORY_ACADEMIC_TESTS) == 0)
                    {
                        return;
                    }

                    await ClassifyAcademicSyncOriginsAsync(
                        database,
                        ReadPayloadDocumentArray(payload, CATEGORY_ACADEMIC_TESTS));
                });
            }

            if (Sessions.IsCurrent(session)
                && PayloadHasCategoryArray(payload, CATEGORY_UAV))
            {
                // Same flow as the academic category, using UAV session ids as keys.
                await ClassifyCategorySafelyAsync(CATEGORY_UAV, async () =>
                {
                    SQLiteAsyncConnection database = CreateDatabaseConnection();
                    if (await CountUnclassifiedTestRowsAsync(database, CATEGORY_UAV) == 0)
                    {
                        return;
                    }

                    await ClassifyUavSyncOriginsAsync(
                        database,
                        ReadPayloadDocumentArray(payload, CATEGORY_UAV));
                });
            }
        }

        /// <summary>
        /// Whether a category still carries unclassified test rows; a failed probe conservatively reports
        /// true so a transiently unreadable cache keeps re-probing rather than stranding its rows.
        /// </summary>
        private async Task<bool> HoldsUnclassifiedTestRowsAsync(string category)
        {
            // As in classification, a non-null _dependencies disables the probe, and the method
            // reports nothing to classify.
            if (_dependencies != null)
            {
                return false;
            }

            try
            {
                return await CountUnclassifiedTestRowsAsync(CreateDatabaseConnection(), category) > 0;
            }
            catch (Exception)
            {
                return true;
            }
        }

        /// <summary>
        /// Counts rows whose SyncOrigin is NULL or blank after SQLite TRIM, which trims spaces.
        /// Academic rows that carry a FullRunPresetKey are left out, matching the skip in
        /// ClassifyAcademicSyncOriginsAsync. Any other category returns 0.
        /// </summary>
        internal static async Task<int> CountUnclassifiedTestRowsAsync(
            SQLiteAsyncConnection database,
            string category)
        {
            if (string.Equals(category, CATEGORY_ACADEMIC_TESTS, StringComparison.OrdinalIgnoreCase))
            {
                // Creating the table first keeps the COUNT query from failing on a database where
                // the table does not exist yet.
                await database.CreateTableAsync<StandardTestResultEntity>();
                return await database.ExecuteScalarAsync<int>(
                    "SELECT COUNT(*) FROM StandardTestResults" +
                    " WHERE (SyncOrigin IS NULL OR TRIM(SyncOrigin) = '')" +
                    " AND (FullRunPresetKey IS NULL OR TRIM(FullRunPresetKey) = '')");
            }

            if (string.Equals(category, CATEGORY_UAV, StringComparison.OrdinalIgnoreCase))
            {
                await database.CreateTableAsync<UAVTestResultEntity>();
                return await database.ExecuteScalarAsync<int>(
                    "SELECT COUNT(*) FROM UAVTestResults" +
                    " WHERE SyncOrigin IS NULL OR TRIM(SyncOrigin) = ''");
            }

            return 0;
        }

        /// <summary>
        /// Runs one category's classification and swallows any exception, so a failure in one
        /// category cannot abort the caller or the next category.
        /// </summary>
        private static async Task ClassifyCategorySafelyAsync(string category, Func<Task> classify)
        {
            try
            {
                await classify();
            }
            catch (Exception)
            {
                // Pull remains authoritative even when legacy origin classification cannot proceed.
            }
        }

        /// <summary>
        /// Builds the set of cloud keys from the documents, then reads every local academic row and
        /// resolves an origin for each unclassified, non-full-run row against that set. It returns
        /// how many rows the UPDATEs actually changed.
        /// </summary>
        internal static async Task<int> ClassifyAcademicSyncOriginsAsync(
            SQLiteAsyncConnection database,
            List<Dictionary<string, object>> documents,
            Func<Task> afterRead = null)
        {
            var cloudKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // A null document list leaves the key set empty, so every row is resolved as absent
            // from the cloud.
            if (documents != null)
            {
                foreach (Dictionary<string, object> document in documents)
                {
                    UnifiedAcademicTest remote = BuildUnifiedAcademicTestFromRemote(document);
                    if (remote != null)
                    {
                        // The key joins the canonical UUID and the normalized test type with "::".
                        // A cloud document and a local row therefore match only when both the UUID
                        // and the type agree.
                        cloudKeys.Add(BuildAcademicCanonicalOriginKey(remote.TestUUID.ToString(), remote.TestType));
                    }
                }
            }

            List<StandardTestResultEntity> rows = await database.Table<StandardTestResultEntity>().ToListAsync();
            // The optional afterRead callback runs between the snapshot and the writes. Because
            // the UPDATE repeats the unclassified condition, a row classified in that gap is not
            // overwritten and adds 0 to the count.
            if (afterRead != null)
            {
                await afterRead();
            }

            int updated = 0;
            foreach (StandardTestResultEntity row in rows)
            {
                if (!TestRowSyncOrigin.IsUnclassified(row.SyncOrigin))
                {
                    continue;
                }
                if (!string.IsNullOrWhiteSpace(row.FullRunPresetKey))
                {
                    continue;
                }

                // The local Subject string goes through the same type normalization as the cloud
                // testType, so different spellings of one subject produce the same key.
                string key = BuildAcademicCanonicalOriginKey(row.TestUUID, row.Subject);
                string origin = TestRowSyncOrigin.ResolveForClassification(row.SyncOrigin, key, cloudKeys);
                // ExecuteAsync returns the number of affected rows, which is 1 for a row still
                // unclassified and 0 otherwise.
                updated += await database.ExecuteAsync(
                    "UPDATE StandardTestResults SET SyncOrigin = ? WHERE Id = ? AND (SyncOrigin IS NULL OR TRIM(SyncOrigin) = '')",
                    origin,
                    row.Id);
            }

            return updated;
        }

        /// <summary>
        /// UAV counterpart of the academic classification. Here the key is only the canonical
        /// session id, there is no test type, and no full-run rows are excluded.
        /// </summary>
        internal static async Task<int> ClassifyUavSyncOriginsAsync(SQLiteAsyncConnection database, List<Dictionary<string, object>> documents, Func<Task> afterRead = null)
        {
            var cloudKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (documents != null)
            {
                foreach (Dictionary<string, object> document in documents)
                {
                    UnifiedUAVSession remote = BuildUnifiedUAVFromRemote(document);
                    if (remote != null)
                    {
                        cloudKeys.Add(TestRowSyncOrigin.CanonicalId(remote.SessionUUID.ToString()));
                    }
                }
            }

            List<UAVTestResultEntity> rows = await database.Table<UAVTestResultEntity>().ToListAsync();
            if (afterRead != null)
            {
                await afterRead();
            }

            int updated = 0;
            foreach (UAVTestResultEntity row in rows)
            {
                if (!TestRowSyncOrigin.IsUnclassified(row.SyncOrigin))
                {
                    continue;
                }

                // The row's TestSessionId goes through the same CanonicalId call as the cloud
                // SessionUUID, so both sides compare in one form.
                string key = TestRowSyncOrigin.CanonicalId(row.TestSessionId);
                string origin = TestRowSyncOrigin.ResolveForClassification(row.SyncOrigin, key, cloudKeys);
                updated += await database.ExecuteAsync(
                    "UPDATE UAVTestResults SET SyncOrigin = ? WHERE Id = ? AND (SyncOrigin IS NULL OR TRIM(SyncOrigin) = '')",
                    origin,
                    row.Id);
            }

            return updated;
        }

        /// <summary>
        /// Produces "&lt;canonical id&gt;::&lt;upper-case type&gt;". The type part comes from
        /// NormalizeAcademicTestTypeForKey, so raw and canonical spellings collapse to one key.
        /// </summary>
        private static string BuildAcademicCanonicalOriginKey(string testUuid, string testType)
        {
            return TestRowSyncOrigin.CanonicalId(testUuid) + "::" + NormalizeAcademicTestTypeForKey(testType);
        }

        private static bool PayloadHasCategoryArray(JsonElement payload, string propertyName)
        {
            // The object check must come first, because JsonElement.TryGetProperty throws on any
            // element that is not an object. A JSON null or a non-array value counts as absent.
            return payload.ValueKind == JsonValueKind.Object
                && payload.TryGetProperty(propertyName, out JsonElement value)
                && value.ValueKind == JsonValueKind.Array;
        }

        /// <summary>
        /// Walks every Subject value and loads its lesson titles. It keeps those the progress
        /// service reports as completed, keyed by normalized lesson id without regard to case.
        /// </summary>
        private async Task<List<UnifiedLessonProgress>> BuildLocalLessonSnapshotAsync()
        {
            var lessonLoader = new LessonLoaderService();
            var deduplicated = new Dictionary<string, UnifiedLessonProgress>(StringComparer.OrdinalIgnoreCase);

            foreach (Subject subject in Enum.GetValues(typeof(Subject)))
            {
                List<LightweightLesson> lessonTitles = await lessonLoader.LoadLessonTitlesAsync(subject);
                foreach (LightweightLesson lessonTitle in lessonTitles)
                {
                    // The boolean returned here is used directly as the completion flag; titles
                    // not reported complete are left out.
                    if (!UserProgressService.Instance.LoadSavedCompletionData(lessonTitle.LessonTitle))
                    {
                        continue;
                    }

                    string normalizedId = ProgressSyncModelHelpers.NormalizedLessonId(lessonTitle.LessonTitle);
                    // When two subjects share a normalized title, the first one reached in enum
                    // order is kept.
                    if (deduplicated.ContainsKey(normalizedId))
                    {
                        continue;
                    }

                    // CompletedAt and the metadata timestamps are the build time, not a stored
                    // completion time, so they change on every snapshot.
                    var now = DateTime.UtcNow;
                    var metadata = ProgressSyncModelHelpers.CreateWindowsSyncMetadata(now, now);
                    metadata.SyncedAt = DateTime.UtcNow;

                    deduplicated[normalizedId] = new UnifiedLessonProgress
                    {
                        Id = normalizedId,
                        LessonTitle = lessonTitle.LessonTitle,
                        Subject = ProgressSyncModelHelpers.ToCloudSubjectValue(subject),
                        Completed = true,
                        CompletedAt = now,
                        SyncMetadata = metadata
                    };
                }
            }

            return deduplicated.Values.ToList();
        }

        /// <summary>
        /// Field-wire map for the cloud academic-test document produced by a completed run,
        /// for offline-queue persistence by the send caller.
        /// </summary>
        internal Dictionary<string, object> BuildAcademicWireMapForRunRecord(CompletedTestData local)
        {
            // Returns null for a null record and also for full runs, which
            // BuildUnifiedAcademicTest refuses.
            UnifiedAcademicTest unified = local == null ? null : BuildUnifiedAcademicTest(local);
            if (unified == null)
            {
                return null;
            }

            return unified.ToFirestoreDictionary();
        }

        private UnifiedAcademicTest BuildUnifiedAcademicTest(CompletedTestData local)
        {
            // A record counts as a full run only when its flag and its subject agree. A FullASTB
            // subject without IsFullASTB is still converted.
            bool isFullRun = (local.IsFullASTB && local.Subject == TestSubject.FullASTB)
                             || (local.IsFullOAR && local.Subject == TestSubject.FullOAR);
            if (isFullRun)
            {
                return null;
            }

            DateTime now = DateTime.UtcNow;
            // Both metadata timestamps come from the run's DateTaken, while SyncedAt records the
            // current UTC time.
            SyncMetadata metadata = ProgressSyncModelHelpers.CreateWindowsSyncMetadata(local.DateTaken, local.DateTaken);
            metadata.SyncedAt = now;

            string canonicalTestType = MapToCanonicalCloudTestType(local.Subject);
            // Guid.ToString("D") is lower-case, so the UUID is upper-cased before "_" and the
            // canonical type are appended. This keeps the document id stable for a given run and
            // type.
            string documentId = ProgressSyncModelHelpers.SanitizedFirestoreId(
                local.TestUUID.ToString("D").ToUpperInvariant() + "_" + canonicalTestType);

            string sharedUuidValue = NormalizeSharedUuid(local.SharedUUID, local.TestUUID, local.IsFullASTB);

            return new UnifiedAcademicTest
            {
                DocumentId = documentId,
                TestUUID = local.TestUUID,
                SharedUUID = sharedUuidValue,
                TestType = canonicalTestType,
                DateTaken = local.DateTaken,
                QuestionsAnswered = local.QuestionsAnswered,
                QuestionsCorrect = local.QuestionsCorrect,
                TimeUsed = local.TimeUsed,
                AverageTimeToAnswerQuestions = local.AverageTimeToAnswerQuestions,
                EasyQuestionsIncorrect = local.EasyQuestionsIncorrect,
                ModerateQuestionsIncorrect = local.ModerateQuestionsIncorrect,
                HardQuestionsIncorrect = local.HardQuestionsIncorrect,
                VeryHardQuestionsIncorrect = local.VeryHardQuestionsIncorrect,
                EasyQuestionsCorrect = local.EasyQuestionsCorrect,
                ModerateQuestionsCorrect = local.ModerateQuestionsCorrect,
                HardQuestionsCorrect = local.HardQuestionsCorrect,
                VeryHardQuestionsCorrect = local.VeryHardQuestionsCorrect,
                IsMathTest = local.IsMathTest,
                IsReadingTest = local.IsReadingTest,
                IsMechanicalComp = local.IsMechanicalComp,
                IsAviationNautical = local.IsAviationNautical,
                IsFullASTB = local.IsFullASTB,
                IsFullOAR = local.IsFullOAR,
                CorrectlyAnsweredQuestionHashes = local.CorrectlyAnsweredQuestionHashes,
                IncorrectlyAnsweredQuestionHashes = local.IncorrectlyAnsweredQuestionHashes,
                SelectedSubjects = ConvertSelectedSubjects(local.SelectedSubjects),
                QuestionAnswerTimes = local.QuestionAnswerTimes,
                SyncMetadata = metadata
            };
        }

        /// <summary>
        /// Null or empty input yields null rather than an empty list. Blank entries are dropped and
        /// the rest are trimmed, so an all-blank list yields an empty list. Difficulty counts are
        /// always zero.
        /// </summary>
        private static List<UnifiedSelectedSubject> ConvertSelectedSubjects(List<string> selectedSubjects)
        {
            if (selectedSubjects == null || selectedSubjects.Count == 0)
            {
                return null;
            }

            return selectedSubjects
                .Where((value) => !string.IsNullOrWhiteSpace(value))
                .Select((value) => new UnifiedSelectedSubject
                {
                    Lesson = value.Trim(),
                    Subcategory = null,
                    EasyCount = 0,
                    ModerateCount = 0,
                    HardCount = 0,
                    VeryHardCount = 0
                })
                .ToList();
        }

        private static UnifiedRCThreeSectionsData BuildUnifiedRCThreeSectionsDataFromLocal(RCGameData localTest)
        {
            if (localTest == null)
            {
                return null;
            }

            // A row qualifies through either its flag or its training mode, but being a full-exam
            // row by either route excludes it, even when it is also marked as three-sections.
            bool isThreeSectionsRow = localTest.IsThreeSectionsData
                                      || localTest.TrainingMode == RCTrainingMode.ThreeSections;
            bool isFullExamRow = localTest.IsRcFullExamData
                                 || localTest.TrainingMode == RCTrainingMode.RcFullExam;
            if (!isThreeSectionsRow || isFullExamRow)
            {
                return null;
            }

            // A throttle or joystick section passes only when its score exists and its passed flag
            // is set. The combo section passes when PassByTGT is positive.
            bool throttlePassed = localTest.ThreeSectionsThrottleScore.HasValue
                                  && localTest.ThreeSectionsThrottlePassed;
            bool joystickPassed = localTest.ThreeSectionsJoystickScore.HasValue
                                  && localTest.ThreeSectionsJoystickPassed;
            bool comboPassed = localTest.PassByTGT > 0;

            // Times are clamped to at least 0. Emergency and DLT details are copied only when
            // their availability flag is true; a null nullable flag counts as unavailable.
            // OverallPassed requires all three sections to pass.
            return new UnifiedRCThreeSectionsData
            {
                ThrottleSection = new UnifiedRCThreeSectionsSectionResult
                {
                    Score = localTest.ThreeSectionsThrottleScore ?? 0,
                    TimeUsed = Math.Max(0,
                        localTest.ThreeSectionsThrottleTimeUsed ?? 0),
                    Passed = throttlePassed,
                    IsEmergencyDataAvailable =
                        localTest.ThreeSectionsThrottleIsEmergencyDataAvailable ?? false,
                    EmergencyReactionTime = localTest.ThreeSectionsThrottleIsEmergencyDataAvailable == true
                        ? localTest.ThreeSectionsThrottleEmergencyReactionTime
                        : null,
                    WasEmergencyResponseCorrect =
                        localTest.ThreeSectionsThrottleIsEmergencyDataAvailable == true
                            ? localTest.ThreeSectionsThrottleWasEmergencyResponseCorrect
                            : null,
                    EmergencyPresented =
                        localTest.ThreeSectionsThrottleIsEmergencyDataAvailable == true
                            ? localTest.ThreeSectionsThrottleEmergencyPresented
                            : null
                },
                JoystickSection = new UnifiedRCThreeSectionsSectionResult
                {
                    Score = localTest.ThreeSectionsJoystickScore ?? 0,
                    TimeUsed = Math.Max(0,
                        localTest.ThreeSectionsJoystickTimeUsed ?? 0),
                    Passed = joystickPassed,
                    IsEmergencyDataAvailable =
                        localTest.ThreeSectionsJoystickIsEmergencyDataAvailable ?? false,
                    EmergencyReactionTime = localTest.ThreeSectionsJoystickIsEmergencyDataAvailable == true
                        ? localTest.ThreeSectionsJoystickEmergencyReactionTime
                        : null,
                    WasEmergencyResponseCorrect =
                        localTest.ThreeSectionsJoystickIsEmergencyDataAvailable == true
                            ? localTest.ThreeSectionsJoystickWasEmergencyResponseCorrect
                            : null,
                    EmergencyPresented =
                        localTest.ThreeSectionsJoystickIsEmergencyDataAvailable == true
                            ? localTest.ThreeSectionsJoystickEmergencyPresented
                            : null
                },
                ComboSection = new UnifiedRCThreeSectionsSectionResult
                {
                    Score = localTest.TimeOnTGTPercentageInteger,
                    TimeUsed = Math.Max(0, localTest.TimeUsed),
                    Passed = comboPassed,
                    TargetBiasAzimuth = localTest.TargetBiasAzimuth,
                    TargetBiasMain = localTest.TargetBiasMain,
                    TargetBiasDifference = localTest.TargetBiasDifference,
                    IsDLTDataAvailable = localTest.IsDLTDataAvailable,
                    DLTScore = localTest.IsDLTDataAvailable ? localTest.DLTScore : null,
                    DLTSoundInterval = localTest.IsDLTDataAvailable ? localTest.DLTSoundIntervals : null,
                    DLTTargetEar = localTest.IsDLTDataAvailable ? localTest.DLTTargetEar : null,
                    IsEmergencyDataAvailable = localTest.IsEmergencyDataAvailable,
                    EmergencyReactionTime = localTest.IsEmergencyDataAvailable
                        ? localTest.EmergencyReactionTime
                        : null,
                    WasEmergencyResponseCorrect = localTest.IsEmergencyDataAvailable
                        ? localTest.WasEmergencyResponseCorrect
                        : null,
                    EmergencyPresented = localTest.IsEmergencyDataAvailable
                        ? localTest.EmergencyPresented
                        : null
                },
                TotalTimeUsed = Math.Max(0, localTest.TimeUsed),
                BreakDurations = new List<double>(),
                OverallPassed = throttlePassed && joystickPassed && comboPassed
            };
        }

        private static string ToCanonicalRCTrainingModeValue(QuadeLia.Views.Tests.PBM.RCSimulator.Models.RCTrainingMode mode)
        {
            return RCTrainingModePersistence.ToCanonicalCloudValue(mode);
        }

        /// <summary>
        /// Any subject not listed, FullOAR included, maps to TEST_TYPE_MATH_SKILLS.
        /// </summary>
        private static string MapToCanonicalCloudTestType(TestSubject subject)
        {
            return subject switch
            {
                TestSubject.MathKnowledgeSkills => TEST_TYPE_MATH_SKILLS,
                TestSubject.ReadingComprehension => TEST_TYPE_READING_COMPREHENSION,
                TestSubject.MechanicalComprehension => TEST_TYPE_MECHANICAL_COMPREHENSION,
                TestSubject.AviationNauticalInformation => TEST_TYPE_AVIATION_NAUTICAL,
                TestSubject.FullASTB => TEST_TYPE_FULL_ASTB,
                _ => TEST_TYPE_MATH_SKILLS
            };
        }

        /// <summary>
        /// A raw type that maps to a canonical label is returned as that label in upper case.
        /// Otherwise the raw text is trimmed and upper-cased, and null becomes an empty string.
        /// </summary>
        private static string NormalizeAcademicTestTypeForKey(string rawTestType)
        {
            string canonical = TryMapRawAcademicTypeToCanonical(rawTestType);
            if (!string.IsNullOrWhiteSpace(canonical))
            {
                return canonical.ToUpperInvariant();
            }

            return (rawTestType ?? string.Empty).Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Collapses the iOS <c>testType</c> wire spelling and the subject-boolean flags onto the
        /// canonical Windows labels. Full ASTB arrives as the bare <c>testType</c> "Full ASTB" with
        /// none of the subject booleans, so the wire spelling is matched first and the booleans
        /// are the authoritative fallback.
        /// </summary>
        private static string ResolveCloudAcademicTestType(Dictionary<string, object> data)
        {
            string canonicalFromWire = TryMapRawAcademicTypeToCanonical(ReadString(data, "testType"));
            if (!string.IsNullOrWhiteSpace(canonicalFromWire))
            {
                bool hasSubjectBoolean = ReadBoolean(data, "isMathTest")
                                         || ReadBoolean(data, "isReadingTest")
                                         || ReadBoolean(data, "isMechanicalComp")
                                         || ReadBoolean(data, "isAviationNautical");
                // A wire value other than Full ASTB is returned as is. A Full ASTB value is
                // trusted only when no subject boolean is set; for example, Full ASTB with
                // isMathTest true falls through and resolves to math skills.
                if (canonicalFromWire != TEST_TYPE_FULL_ASTB || !hasSubjectBoolean)
                {
                    return canonicalFromWire;
                }
            }

            // The booleans are checked in a fixed order: math, reading, mechanical, aviation, then
            // full ASTB. The first true flag wins.
            if (ReadBoolean(data, "isMathTest"))
            {
                return TEST_TYPE_MATH_SKILLS;
            }

            if (ReadBoolean(data, "isReadingTest"))
            {
                return TEST_TYPE_READING_COMPREHENSION;
            }

            if (ReadBoolean(data, "isMechanicalComp"))
            {
                return TEST_TYPE_MECHANICAL_COMPREHENSION;
            }

            if (ReadBoolean(data, "isAviationNautical"))
            {
                return TEST_TYPE_AVIATION_NAUTICAL;
            }

            if (ReadBoolean(data, "isFullASTB"))
            {
                return TEST_TYPE_FULL_ASTB;
            }

            // An empty string means neither the wire value nor any flag identified a type.
            return string.Empty;
        }
    }
}
