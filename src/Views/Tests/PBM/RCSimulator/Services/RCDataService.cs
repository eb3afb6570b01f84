/*
 * Persists RC simulator results to a local SQLite file and reads them back as RCGameData. Every
 * public save or load first runs InitializeDatabaseAsync, which sets a busy timeout on this
 * instance's connection and, once per process, creates the result table and adds missing columns;
 * two static semaphores and volatile flags guard that work. Each of the three save paths builds
 * one RCTestResultEntity and inserts it through ExecuteWithSQLiteRetryAsync, which can swap in a
 * new connection before each retry. Only after the insert succeeds do they start the cloud upload
 * and the progress-sync record. Loading maps rows back and resolves the training mode from flags,
 * stored names and field heuristics, and GetTestStatisticsAsync aggregates over that list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SQLite;
using QuadeLia.Views.Tests.PBM.RCSimulator.Models;
using QuadeLia.Models;
using RCTrainingMode = QuadeLia.Views.Tests.PBM.RCSimulator.Models.RCTrainingMode;
using QuadeLia.Services;
using System.Diagnostics;

namespace QuadeLia.Views.Tests.PBM.RCSimulator.Services
{
    /// <summary>
    /// Holds one SQLiteAsyncConnection per instance, which the retry path can replace and Dispose
    /// clears. The schema-readiness flags and locks are static, so all instances in the process
    /// share them.
    /// </summary>
    public class RCDataService : IDisposable
    {
        /// <summary>
        /// Nullable because Dispose sets it to null and RecreateDatabaseConnection replaces it.
        /// Every use dereferences it with the null-forgiving operator.
        /// </summary>
        private SQLiteAsyncConnection? database;
        /// <summary>
        /// Kept so RecreateDatabaseConnection can open a new connection on the same file.
        /// </summary>
        private readonly string databasePath;
        /// <summary>
        /// Per-instance flag. Each new instance still takes InitializationLock once and applies the
        /// busy timeout to its own connection, even when the static flags already say the table is
        /// ready.
        /// </summary>
        private bool isInitialized = false;
        /// <summary>
        /// Backoff schedule for ExecuteWithSQLiteRetryAsync. Three waits allow up to four attempts,
        /// with 120 + 280 + 600 = 1000 ms of total delay before the last try.
        /// </summary>
        private static readonly int[] SQLiteRetryDelaysMs = new[] { 120, 280, 600 };
        /// <summary>
        /// Guards the column migration. Its only caller, InitializeDatabaseAsync, takes it while
        /// already holding InitializationLock, so the two locks are always taken in that order.
        /// </summary>
        private static readonly SemaphoreSlim SchemaMigrationLock = new SemaphoreSlim(1, 1);
        private static volatile bool RcSchemaVerified;
        /// <summary>Serializes first <see cref="SQLiteAsyncConnection.CreateTableAsync{T}"/> — concurrent page loads hit "cannot start any more operations on the provided WaitHandle".</summary>
        private static readonly SemaphoreSlim InitializationLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Process-wide counterpart to isInitialized. Once it is true, later instances skip
        /// CreateTableAsync and the migration and only set their busy timeout.
        /// </summary>
        private static volatile bool RcTableReady;

        private sealed class TableInfoRow
        {
            /// <summary>
            /// Lowercase so it matches the table_info column called name.
            /// </summary>
            public string name { get; set; } = string.Empty;
        }

        /// <summary>
        /// Creates the connection object at once but runs no SQL. Table creation and the busy
        /// timeout wait for the first save or load.
        /// </summary>
        public RCDataService()
        {
            // Initialize database path (same as DatabaseService)
            databasePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvveRa.db3");
            // storeDateTimeAsTicks writes DateTime values as tick integers, so the
            // OrderByDescending on DateTaken in LoadAllTestResultsAsync compares those integers.
            database = new SQLiteAsyncConnection(databasePath, storeDateTimeAsTicks: true);
            
        }

        /// <summary>
        /// Constructs an RCDataService using an explicit database file path. Intended for testing.
        /// </summary>
        internal RCDataService(string testDatabasePath)
        {
            databasePath = testDatabasePath;
            // Same connection settings as the default constructor, so the rest of the class
            // behaves the same on the given file.
            database = new SQLiteAsyncConnection(databasePath, storeDateTimeAsTicks: true);
        }

        /// <summary>
        /// Double-checked initialization. The unlocked check lets an instance that is already
        /// initialized return without waiting. The second check under the lock stops a queued
        /// caller from repeating work another caller just finished.
        /// </summary>
        private async Task InitializeDatabaseAsync()
        {
            if (isInitialized)
                return;

            await InitializationLock.WaitAsync();
            try
            {
                if (isInitialized)
                    return;
                // Applied before any table work so that CreateTableAsync and the ALTER statements
                // wait on file locks instead of failing at once.
                await ConfigureConnectionBusyTimeoutAsync();
                if (!RcTableReady)
                {
                    // Creates the table from the entity mapping if it is absent. The migration
                    // that follows adds columns by name, for tables created from an older set of
                    // columns.
                    await database!.CreateTableAsync<RCTestResultEntity>();
                    await EnsureRCSchemaInitializedOnceAsync();
                    // Set only after both steps complete. If either one throws, the flag stays
                    // false and a later call runs the whole sequence again.
                    RcTableReady = true;
                }

                // Reached only when every step succeeds. Any exception in the try is swallowed by
                // the empty catch below, which leaves isInitialized false. The caller then goes on
                // to its query, and the next call tries initialization again.
                isInitialized = true;
                
            }
            catch
            {
                
            }
            finally
            {
                // Released in finally so that a failed initialization does not leave other callers
                // waiting on the semaphore.
                InitializationLock.Release();
            }
        }

        /// <summary>
        /// Uses the same double-checked pattern, so the column migration runs at most once per
        /// process after it succeeds. A throw leaves RcSchemaVerified false and propagates to
        /// InitializeDatabaseAsync.
        /// </summary>
        private async Task EnsureRCSchemaInitializedOnceAsync()
        {
            if (RcSchemaVerified)
                return;

            await SchemaMigrationLock.WaitAsync();
            try
            {
                if (RcSchemaVerified)
                    return;

                await EnsureRCTestResultSchemaAsync();
                RcSchemaVerified = true;
            }
            finally
            {
                SchemaMigrationLock.Release();
            }
        }

        /// <summary>
        /// Reads the current column set once, then adds each listed column only if it is absent. On
        /// a table that is already up to date, no ALTER is issued at all.
        /// </summary>
        private async Task EnsureRCTestResultSchemaAsync()
        {
            var existingColumns = await LoadColumnNamesAsync("RCTestResults");
            // The two flag columns use NOT NULL DEFAULT 0 because SQLite only allows adding a NOT
            // NULL column when it has a default. Existing rows then read as 0, which is false. The
            // other columns are nullable, and old rows read them as null.
            await EnsureColumnIfMissingAsync(existingColumns, "RCTestResults", "IsFullModeData", "INTEGER NOT NULL DEFAULT 0");
            await EnsureColumnIfMissingAsync(existingColumns, "RCTestResults", "FullModeSessionId", "TEXT");
            await EnsureColumnIfMissingAsync(existingColumns, "RCTestResults", "FullModeThrottleScore", "INTEGER");
            await EnsureColumnIfMissingAsync(existingColumns, "RCTestResults", "FullModeThrottleTimeUsed", "INTEGER");
            await EnsureColumnIfMissingAsync(existingColumns, "RCTestResults", "FullModeThrottlePassed", "INTEGER");
            await EnsureColumnIfMissingAsync(existingColumns, "RCTestResults", "FullModeThrottleIsEmergencyDataAvailable", "INTEGER");
            await EnsureColumnIfMissingAsync(existingColumns, "RCTestResults", "FullModeThrottleEmergencyReactionTime", "REAL");
            await EnsureColumnIfMissingAsync(existingColumns, "RCTestResults", "FullModeThrottleWasEmergencyResponseCorrect", "INTEGER");
            await EnsureColumnIfMissingAsync(existingColumns, "RCTestResults", "FullModeThrottleEmergencyPresented", "TEXT");
            await EnsureColumnIfMissingAsync(existingColumns, "RCTestResults", "FullModeJoystickScore", "INTEGER");
            await EnsureColumnIfMissingAsync(existingColumns, "RCTestResults", "FullModeJoystickTimeUsed", "INTEGER");
            await EnsureColumnIfMissingAsync(existingColumns, "RCTestResults", "FullModeJoystickPassed", "INTEGER");
            await EnsureColumnIfMissingAsync(existingColumns, "RCTestResults", "FullModeJoystickIsEmergencyDataAvailable", "INTEGER");
            await EnsureColumnIfMissingAsync(existingColumns, "RCTestResults", "FullModeJoystickEmergencyReactionTime", "REAL");
            await EnsureColumnIfMissingAsync(existingColumns, "RCTestResults", "FullModeJoystickWasEmergencyResponseCorrect", "INTEGER");
            await EnsureColumnIfMissingAsync(existingColumns, "RCTestResults", "FullModeJoystickEmergencyPresented", "TEXT");
            // IsRcFullExamData and RcFullExamDataJson back SaveRcFullExamResultAsync and the
            // isRcFull check in LoadAllTestResultsAsync.
            await EnsureColumnIfMissingAsync(existingColumns, "RCTestResults", "IsRcFullExamData", "INTEGER NOT NULL DEFAULT 0");
            await EnsureColumnIfMissingAsync(existingColumns, "RCTestResults", "RcFullExamDataJson", "TEXT");
            // Read into RCGameData.SyncOriginPlatform on load. None of the save methods here set
            // it.
            await EnsureColumnIfMissingAsync(existingColumns, "RCTestResults", "SyncOriginPlatform", "TEXT");
        }

        /// <summary>
        /// The table, column and type are interpolated into the SQL text rather than bound, because
        /// SQLite does not accept parameters for identifiers. The callers here pass only fixed
        /// literals.
        /// </summary>
        private async Task EnsureColumnIfMissingAsync(HashSet<string> existingColumns, string tableName, string columnName, string sqlType)
        {
            if (existingColumns.Contains(columnName))
                return;

            await database!.ExecuteAsync($"ALTER TABLE {tableName} ADD COLUMN {columnName} {sqlType}");
            // Recording the new name keeps the set in step with the table. A name listed twice is
            // therefore skipped the second time instead of failing with a duplicate-column error.
            existingColumns.Add(columnName);
        }

        /// <summary>
        /// The set is case-insensitive because SQLite treats column names that way. Null names
        /// become empty strings, so the set never holds null. A table that does not exist yields no
        /// rows and so an empty set.
        /// </summary>
        private async Task<HashSet<string>> LoadColumnNamesAsync(string tableName)
        {
            var rows = await database!.QueryAsync<TableInfoRow>($"PRAGMA table_info({tableName})");
            return new HashSet<string>(rows.Select(r => r.name ?? string.Empty), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Saves a single-mode run. The local insert comes first, then a best-effort cloud upload
        /// and a sync record. It returns false only when the insert path throws, and in that case
        /// neither follow-up runs.
        /// </summary>
        public async Task<bool> SaveTestResultAsync(RCGameData gameData)
        {
            bool localSaveOk = false;
            try
            {
                // Initialization swallows its own errors, so a failure there shows up later as an
                // exception from the insert.
                await InitializeDatabaseAsync();
                
                // Copies the game data field by field. TestUUID is stored as text and TrainingMode
                // as the enum's ToString name, which LoadAllTestResultsAsync parses back with
                // Enum.TryParse.
                var entity = new RCTestResultEntity
                {
                    TestUUID = gameData.TestUUID.ToString(),
                    DateTaken = gameData.DateTaken,
                    ControllerType = gameData.ControllerType,
                    IsSingleTGT = gameData.IsSingleTGT,
                    SingleTGTScore = gameData.SingleTGTScore,
                    PassByTGT = gameData.PassByTGT,
                    TimeOnTGTPercentageInteger = gameData.TimeOnTGTPercentageInteger,
                    TimeUsed = gameData.TimeUsed,
                    TrainingMode = gameData.TrainingMode.ToString(),
                    FlightDirectorUsed = gameData.FlightDirectorUsed,
                    TargetBiasAzimuth = gameData.TargetBiasAzimuth,
                    TargetBiasMain = gameData.TargetBiasMain,
                    TargetBiasDifference = gameData.TargetBiasDifference,
                    IsEmergencyDataAvailable = gameData.IsEmergencyDataAvailable,
                    EmergencyReactionTime = gameData.EmergencyReactionTime,
                    WasEmergencyResponseCorrect = gameData.WasEmergencyResponseCorrect,
                    EmergencyPresented = gameData.EmergencyPresented,
                    IsDLTDataAvailable = gameData.IsDLTDataAvailable,
                    DLTScore = gameData.DLTScore,
                    DLTSoundIntervals = gameData.DLTSoundIntervals,
                    DLTDisplayScoreDuringTest = gameData.DLTDisplayScoreDuringTest,
                    DLTDisplayDesiredTGTEar = gameData.DLTDisplayDesiredTGTEar,
                    DLTTargetEar = gameData.DLTTargetEar,
                    CreatedAt = DateTime.Now
                };
                
                // Passing RecreateDatabaseConnection means each transient failure replaces the
                // connection before the wait and the next attempt.
                await ExecuteWithSQLiteRetryAsync(async () =>
                {
                    await database!.InsertAsync(entity);
                }, "insert RC test result", RecreateDatabaseConnection);
                localSaveOk = true;
            }
            catch (Exception ex)
            {
                 
                // The exception is discarded, so callers only see false.
                return false;
            }

            try
            {
                // Reports the run as one question answered, counted correct when time on target is
                // above 50. A value of 51 gives 1, and exactly 50 gives 0.
                var completedTest = new CompletedTestData
                {
                    TestUUID = gameData.TestUUID,
                    Subject = TestSubject.PBM,
                    DateTaken = gameData.DateTaken,
                    QuestionsAnswered = 1,
                    QuestionsCorrect = gameData.TimeOnTGTPercentageInteger > 50 ? 1 : 0,
                    TimeUsed = gameData.TimeUsed,
                    AverageTimeToAnswerQuestions = gameData.TimeUsed
                };
                completedTest.UploadToFirebaseAsync();
                
            }
            catch (Exception ex)
            {
                // Optional; cloud sync failure must not undo a successful local save.
                
            }

            try
            {
                // The task is discarded so the save does not wait on sync. The catch only sees
                // exceptions thrown while the call is being started.
                _ = ProgressSyncManager.Instance.RecordSimulatorSavedAsync("rc", gameData.TestUUID.ToString());
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[RC][Sync] RecordSimulatorSavedAsync failed: {ex.Message}");
            }

            // Always true here, because every local-failure path has already returned.
            return localSaveOk;
        }

        /// <summary>
        /// Saves a three-section run as one row. Combo-section values fill the standard columns,
        /// and throttle and joystick results go into nullable per-section columns. Returns false
        /// for null input or a failed insert.
        /// </summary>
        public async Task<bool> SaveThreeSectionsModeResultAsync(RCThreeSectionsModeData threeSectionsData)
        {
            if (threeSectionsData == null)
                return false;

            bool localSaveOk = false;
            var throttleSection = threeSectionsData.ThrottleSection;
            var joystickSection = threeSectionsData.JoystickSection;
            // A missing combo section becomes an empty result, so the defaults below apply instead
            // of a null dereference.
            var comboSection = threeSectionsData.ComboSection ?? new RCThreeSectionsSectionResult();
            // A fresh GUID serves as both TestUUID and ThreeSectionsSessionId, so saving the same
            // data twice creates two separate rows.
            var sessionId = Guid.NewGuid().ToString("D");
            // An unset DateTaken, the DateTime default, falls back to the current local time.
            var dateTaken = comboSection.DateTaken == default ? DateTime.Now : comboSection.DateTaken;
            // A null, empty or whitespace controller name is stored as the fixed label "No
            // Controller Used".
            var controllerType = string.IsNullOrWhiteSpace(comboSection.ControllerType)
                ? "No Controller Used"
                : comboSection.ControllerType;

            RCTestResultEntity entity;
            try
            {
                await InitializeDatabaseAsync();

                // TimeUsed is clamped at zero, so a total of -3 is stored as 0. Null emergency and
                // DLT values get fixed defaults. When the throttle or joystick section is null,
                // the ?. operators store null in its columns, and loading turns the Passed columns
                // back into false.
                entity = new RCTestResultEntity
                {
                    TestUUID = sessionId,
                    DateTaken = dateTaken,
                    ControllerType = controllerType,
                    IsSingleTGT = true,
                    SingleTGTScore = 0,
                    PassByTGT = comboSection.Passed ? 1 : 0,
                    TimeOnTGTPercentageInteger = comboSection.Score,
                    TimeUsed = Math.Max(0, threeSectionsData.TotalTimeUsed),
                    TrainingMode = RCTrainingModePersistence.ToStoredTrainingModeName(RCTrainingMode.ThreeSections),
                    FlightDirectorUsed = comboSection.FlightDirectorUsed,
                    TargetBiasAzimuth = comboSection.TargetBiasAzimuth,
                    TargetBiasMain = comboSection.TargetBiasMain,
                    TargetBiasDifference = comboSection.TargetBiasDifference,
                    IsEmergencyDataAvailable = comboSection.IsEmergencyDataAvailable,
                    EmergencyReactionTime = comboSection.EmergencyReactionTime ?? 0,
                    WasEmergencyResponseCorrect = comboSection.WasEmergencyResponseCorrect ?? false,
                    EmergencyPresented = comboSection.EmergencyPresented ?? "None",
                    IsDLTDataAvailable = comboSection.IsDLTDataAvailable ?? false,
                    DLTScore = comboSection.DLTScore ?? 0,
                    DLTSoundIntervals = comboSection.DLTSoundInterval ?? 0,
                    DLTDisplayScoreDuringTest = comboSection.DLTDisplayScoreDuringTest,
                    DLTDisplayDesiredTGTEar = comboSection.DLTDisplayDesiredTGTEar,
                    DLTTargetEar = comboSection.DLTTargetEar ?? "Random",
                    CreatedAt = DateTime.Now,
                    IsThreeSectionsData = true,
                    ThreeSectionsSessionId = sessionId,
                    ThreeSectionsThrottleScore = throttleSection?.Score,
                    ThreeSectionsThrottleTimeUsed = throttleSection?.TimeUsed,
                    ThreeSectionsThrottlePassed = throttleSection?.Passed,
                    ThreeSectionsThrottleIsEmergencyDataAvailable = throttleSection?.IsEmergencyDataAvailable,
                    ThreeSectionsThrottleEmergencyReactionTime = throttleSection?.EmergencyReactionTime,
                    ThreeSectionsThrottleWasEmergencyResponseCorrect = throttleSection?.WasEmergencyResponseCorrect,
                    ThreeSectionsThrottleEmergencyPresented = throttleSection?.EmergencyPresented,
                    ThreeSectionsJoystickScore = joystickSection?.Score,
                    ThreeSectionsJoystickTimeUsed = joystickSection?.TimeUsed,
                    ThreeSectionsJoystickPassed = joystickSection?.Passed,
                    ThreeSectionsJoystickIsEmergencyDataAvailable = joystickSection?.IsEmergencyDataAvailable,
                    ThreeSectionsJoystickEmergencyReactionTime = joystickSection?.EmergencyReactionTime,
                    ThreeSectionsJoystickWasEmergencyResponseCorrect = joystickSection?.WasEmergencyResponseCorrect,
                    ThreeSectionsJoystickEmergencyPresented = joystickSection?.EmergencyPresented
                };

                await ExecuteWithSQLiteRetryAsync(async () =>
                {
                    await database!.InsertAsync(entity);
                }, "insert RC 3-sections test result", RecreateDatabaseConnection);
                localSaveOk = true;

            }
            catch (Exception ex)
            {
                
                return false;
            }

            try
            {
                // Guid.Parse cannot fail here because TestUUID came from Guid.ToString("D").
                // Unlike the single-mode save, correctness comes from OverallPassed rather than
                // from a score threshold.
                var completedTest = new CompletedTestData
                {
                    TestUUID = Guid.Parse(entity.TestUUID),
                    Subject = TestSubject.PBM,
                    DateTaken = entity.DateTaken,
                    QuestionsAnswered = 1,
                    QuestionsCorrect = threeSectionsData.OverallPassed ? 1 : 0,
                    TimeUsed = entity.TimeUsed,
                    AverageTimeToAnswerQuestions = entity.TimeUsed
                };
                completedTest.UploadToFirebaseAsync();
            }
            catch (Exception ex)
            {
                // Optional; cloud sync failure must not undo a successful local save.
                
            }

            try
            {
                // The 3-section session GUID is the identifier passed to the sync record.
                _ = ProgressSyncManager.Instance.RecordSimulatorSavedAsync("rc", entity.TestUUID);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[RC][Sync] RecordSimulatorSavedAsync failed: {ex.Message}");
            }

            return localSaveOk;
        }

        /// <summary>
        /// Saves a real RC emergencies-first FULL exam row (<see cref="RCFullModeData"/>), not the legacy 3-section path.
        /// </summary>
        public async Task<bool> SaveRcFullExamResultAsync(RCFullModeData fullModeData)
        {
            // Delegates with no preferred UUID, so a new GUID is always generated.
            return await SaveRcFullExamResultAsync(fullModeData, null);
        }

        /// <summary>
        /// Saves an RC FULL exam result using an optional preferred session UUID.
        /// Used when the Android client records the exam and desktop must mirror using the same UUID.
        /// </summary>
        public async Task<bool> SaveRcFullExamResultAsync(RCFullModeData fullModeData, string? preferredTestUuid)
        {
            // Returns false for null input before touching the database.
            if (fullModeData == null)
                return false;

            bool localSaveOk = false;
            // An absent combo section becomes an empty result, so the defaults below apply.
            var comboSection = fullModeData.ComboSection ?? new RCFullModeSectionResult();
            // Only the first emergency session, if there is one, feeds the flat emergency columns.
            // A missing or empty session list leaves fireResult null.
            var fireResult = fullModeData.EmergencySection?.EmergencySessions is { Count: > 0 } sessions
                ? sessions[0]
                : null;
            // A preferred UUID that parses is normalized to uppercase D format, so a mirrored save
            // stores the same identifier. For example, an input wrapped in braces parses and is
            // stored without them. Null or unparseable input gets a new lowercase GUID.
            var sessionId = Guid.TryParse(preferredTestUuid, out var parsedPrefUuid)
                ? parsedPrefUuid.ToString("D").ToUpperInvariant()
                : Guid.NewGuid().ToString("D");
            var dateTaken = comboSection.DateTaken == default ? DateTime.Now : comboSection.DateTaken;
            var controllerType = string.IsNullOrWhiteSpace(comboSection.ControllerType)
                ? "No Controller Used"
                : comboSection.ControllerType;

            RCTestResultEntity entity;
            try
            {
                await InitializeDatabaseAsync();

                // IsEmergencyDataAvailable is true only when fireResult exists, and PassByTGT
                // follows the overall exam result rather than the combo section. A null
                // IsDLTDataAvailable becomes false through the == true check. The full exam is
                // serialized into RcFullExamDataJson, which LoadAllTestResultsAsync parses back
                // for flagged rows.
                entity = new RCTestResultEntity
                {
                    TestUUID = sessionId,
                    DateTaken = dateTaken,
                    ControllerType = controllerType,
                    IsSingleTGT = true,
                    SingleTGTScore = 0,
                    PassByTGT = fullModeData.OverallPassed ? 1 : 0,
                    TimeOnTGTPercentageInteger = comboSection.Score,
                    TimeUsed = Math.Max(0, fullModeData.TotalTimeUsed),
                    TrainingMode = RCTrainingModePersistence.ToStoredTrainingModeName(RCTrainingMode.RcFullExam),
                    FlightDirectorUsed = comboSection.FlightDirectorUsed,
                    TargetBiasAzimuth = comboSection.TargetBiasAzimuth,
                    TargetBiasMain = comboSection.TargetBiasMain,
                    TargetBiasDifference = comboSection.TargetBiasDifference,
                    IsEmergencyDataAvailable = fireResult != null,
                    EmergencyReactionTime = fireResult?.ReactionTimeSeconds ?? 0,
                    WasEmergencyResponseCorrect = fireResult?.WasCorrect ?? false,
                    EmergencyPresented = fireResult?.EmergencyPresented ?? "None",
                    IsDLTDataAvailable = comboSection.IsDLTDataAvailable == true,
                    DLTScore = comboSection.DLTScore ?? 0,
                    DLTSoundIntervals = comboSection.DLTSoundInterval ?? 0,
                    DLTDisplayScoreDuringTest = comboSection.DLTDisplayScoreDuringTest,
                    DLTDisplayDesiredTGTEar = comboSection.DLTDisplayDesiredTGTEar,
                    DLTTargetEar = comboSection.DLTTargetEar ?? "Random",
                    CreatedAt = DateTime.Now,
                    IsRcFullExamData = true,
                    RcFullExamDataJson = fullModeData.BuildPersistedJson()
                };

                await ExecuteWithSQLiteRetryAsync(async () =>
                {
                    await database!.InsertAsync(entity);
                }, "insert RC FULL exam test result", RecreateDatabaseConnection);
                localSaveOk = true;
            }
            catch (Exception)
            {
                // Any initialization or insert failure ends here, before the upload or the sync
                // record is started.
                return false;
            }

            try
            {
                // Guid.Parse succeeds because sessionId was produced by Guid formatting in either
                // branch above.
                var completedTest = new CompletedTestData
                {
                    TestUUID = Guid.Parse(entity.TestUUID),
                    Subject = TestSubject.PBM,
                    DateTaken = entity.DateTaken,
                    QuestionsAnswered = 1,
                    QuestionsCorrect = fullModeData.OverallPassed ? 1 : 0,
                    TimeUsed = entity.TimeUsed,
                    AverageTimeToAnswerQuestions = entity.TimeUsed
                };
                completedTest.UploadToFirebaseAsync();
            }
            catch (Exception)
            {
            }

            try
            {
                // Uses the stored TestUUID, so when a preferred UUID was supplied the sync record
                // carries that same normalized identifier.
                _ = ProgressSyncManager.Instance.RecordSimulatorSavedAsync("rc", entity.TestUUID);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[RC][Sync] RecordSimulatorSavedAsync failed: {ex.Message}");
            }

            return localSaveOk;
        }

        /// <summary>
        /// After SQLite corruption or a dead connection, the async connection can stay unusable; replace it and
        /// re-apply the busy timeout. The current retry will run the same operation on this new instance.
        /// </summary>
        private void RecreateDatabaseConnection()
        {
            try
            {
                database = new SQLiteAsyncConnection(databasePath, storeDateTimeAsTicks: true);
                _ = ConfigureConnectionBusyTimeoutAsync();
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[RC] RecreateDatabaseConnection failed: {ex.Message}");
            }
        }

        private async Task ConfigureConnectionBusyTimeoutAsync()
        {
            // SQLite.Net async connection: use ExecuteScalarAsync with busy_timeout=5000.
            _ = await database!.ExecuteScalarAsync<int>("PRAGMA busy_timeout = 5000;");
        }

        /// <summary>
        /// WinRT/SQLite can yield <c>database is busy</c> (5) or <c>database is locked</c> (6) during heavy UI load.
        /// Short backoff retries smooth transient file locks without failing the user's save.
        /// </summary>
        private static async Task ExecuteWithSQLiteRetryAsync(Func<Task> operation, string operationName, Action? beforeRetry = null)
        {
            Exception? lastException = null;
            // attempt runs from 0 to 3. On the first three tries a transient error is caught,
            // logged, followed by beforeRetry and a wait of SQLiteRetryDelaysMs[attempt]. On the
            // fourth try the filter is false, so that exception, like any non-transient one,
            // leaves the method directly.
            for (var attempt = 0; attempt <= SQLiteRetryDelaysMs.Length; attempt++)
            {
                try
                {
                    await operation();
                    return;
                }
                catch (Exception ex) when (IsTransientSQLiteError(ex) && attempt < SQLiteRetryDelaysMs.Length)
                {
                    // Kept so the final throw can report the most recent transient error.
                    lastException = ex;
                    var delayMs = SQLiteRetryDelaysMs[attempt];
                    // Attempt numbers in the log are 1-based out of four. For example, the second
                    // failure logs attempt 2/4 and a 280 ms wait.
                    Debug.WriteLine($"[RC][SQL] Transient error during {operationName} (attempt {attempt + 1}/{SQLiteRetryDelaysMs.Length + 1}): {ex.Message}; retrying in {delayMs}ms.");
                    // beforeRetry runs before the delay. The operation lambdas read the database
                    // field each time they run, so the retry uses any connection swapped in here.
                    beforeRetry?.Invoke();
                    await Task.Delay(delayMs);
                }
            }

            throw lastException ?? new InvalidOperationException($"SQLite operation failed after retries: {operationName}");
        }

        /// <summary>
        /// Checks the Busy and Locked result codes first, then the message text. The unopened and
        /// not-open phrases make a closed connection count as transient, which is how
        /// RecreateDatabaseConnection gets a chance to replace it.
        /// </summary>
        private static bool IsTransientSQLiteError(Exception ex)
        {
            // SQLite.Net: Busy (5) / Locked (6). Message fallbacks catch wrapped OS / WinRT variants.
            if (ex is SQLiteException sqlEx)
                if (sqlEx.Result == SQLite3.Result.Locked || sqlEx.Result == SQLite3.Result.Busy)
                    return true;

            // The bare "locked" and "busy" checks match those words anywhere in the message, so
            // they cover the longer phrases above as well.
            var message = ex.Message ?? string.Empty;
            return message.IndexOf("database is locked", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("database is busy", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("cannot create commands from unopened database", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("database not open", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("unopened", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("locked", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("busy", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Returns every row newest first as RCGameData. Any failure, in initialization, the query
        /// or the mapping, yields an empty list, which looks the same as having no results.
        /// </summary>
        public async Task<List<RCGameData>> LoadAllTestResultsAsync()
        {
            try
            {
                await InitializeDatabaseAsync();
                
                var entities = await database!.Table<RCTestResultEntity>()
                    .OrderByDescending(e => e.DateTaken)
                    .ToListAsync();
                var results = new List<RCGameData>();
                foreach (var entity in entities)
                {
                    // Rows whose TestUUID does not parse as a GUID are skipped.
                    if (!Guid.TryParse(entity.TestUUID, out var parsedUuid))
                        continue;
                    
                    // Either the flag column or the stored name rcFull marks a FULL exam. That
                    // takes precedence: isThreeSections requires !isRcFull, so a row is never
                    // both.
                    var isRcFull = entity.IsRcFullExamData || string.Equals(entity.TrainingMode, "rcFull", StringComparison.OrdinalIgnoreCase);
                    // The flag, or a stored name of Full or ThreeSections in any case, marks a
                    // three-section row.
                    var isThreeSections = !isRcFull && (entity.IsThreeSectionsData ||
                        string.Equals(entity.TrainingMode, "Full", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(entity.TrainingMode, "ThreeSections", StringComparison.OrdinalIgnoreCase));

                    // Persisted camelCase name first, then legacy enum names.
                    if (!RCTrainingModePersistence.TryParseStoredTrainingMode(entity.TrainingMode, out var persistedMode) &&
                        !Enum.TryParse<RCTrainingMode>(entity.TrainingMode, true, out persistedMode))
                    {
                        // Fallback when neither parser recognizes the stored name. Three-section
                        // comes first, then Combo if any target-bias value is present, otherwise
                        // Throttle. For example, an unknown name with only TargetBiasMain set
                        // becomes Combo.
                        if (isThreeSections)
                            persistedMode = RCTrainingMode.ThreeSections;
                        else if (entity.TargetBiasAzimuth.HasValue || entity.TargetBiasMain.HasValue || entity.TargetBiasDifference.HasValue)
                            persistedMode = RCTrainingMode.Combo;
                        else
                            persistedMode = RCTrainingMode.Throttle;
                    }

                    // The derived flags override whatever the parse produced. A row with
                    // IsThreeSectionsData set reports ThreeSections even if its stored name says
                    // otherwise.
                    if (isRcFull)
                        persistedMode = RCTrainingMode.RcFullExam;
                    else if (isThreeSections)
                        persistedMode = RCTrainingMode.ThreeSections;

                    // Load nested data if this is an RC full exam result
                    RCFullModeData? fullModeData = null;
                    if (isRcFull)
                    {
                        // The boolean result is not checked. fullModeData keeps whatever the out
                        // parameter receives, and it stays null for rows that are not FULL exams.
                        RCFullModeData.TryParsePersistedJson(entity.RcFullExamDataJson, out fullModeData);
                    }

                    // Nullable Passed columns map to false when missing. IsThreeSectionsData and
                    // IsRcFullExamData take the derived values rather than the raw columns.
                    results.Add(new RCGameData
                    {
                        TestUUID = parsedUuid,
                        DateTaken = entity.DateTaken,
                        ControllerType = entity.ControllerType,
                        IsSingleTGT = entity.IsSingleTGT,
                        SingleTGTScore = entity.SingleTGTScore,
                        PassByTGT = entity.PassByTGT,
                        TimeOnTGTPercentageInteger = entity.TimeOnTGTPercentageInteger,
                        TimeUsed = entity.TimeUsed,
                        TrainingMode = persistedMode,
                        FlightDirectorUsed = entity.FlightDirectorUsed,
                        IsThreeSectionsData = isThreeSections,
                        ThreeSectionsSessionId = entity.ThreeSectionsSessionId,
                        ThreeSectionsThrottleScore = entity.ThreeSectionsThrottleScore,
                        ThreeSectionsThrottleTimeUsed = entity.ThreeSectionsThrottleTimeUsed,
                        ThreeSectionsThrottlePassed = entity.ThreeSectionsThrottlePassed ?? false,
                        ThreeSectionsThrottleIsEmergencyDataAvailable = entity.ThreeSectionsThrottleIsEmergencyDataAvailable,
                        ThreeSectionsThrottleEmergencyReactionTime = entity.ThreeSectionsThrottleEmergencyReactionTime,
                        ThreeSectionsThrottleWasEmergencyResponseCorrect = entity.ThreeSectionsThrottleWasEmergencyResponseCorrect,
                        ThreeSectionsThrottleEmergencyPresented = entity.ThreeSectionsThrottleEmergencyPresented,
                        ThreeSectionsJoystickScore = entity.ThreeSectionsJoystickScore,
                        ThreeSectionsJoystickTimeUsed = entity.ThreeSectionsJoystickTimeUsed,
                        ThreeSectionsJoystickPassed = entity.ThreeSectionsJoystickPassed ?? false,
                        ThreeSectionsJoystickIsEmergencyDataAvailable = entity.ThreeSectionsJoystickIsEmergencyDataAvailable,
                        ThreeSectionsJoystickEmergencyReactionTime = entity.ThreeSectionsJoystickEmergencyReactionTime,
                        ThreeSectionsJoystickWasEmergencyResponseCorrect = entity.ThreeSectionsJoystickWasEmergencyResponseCorrect,
                        ThreeSectionsJoystickEmergencyPresented = entity.ThreeSectionsJoystickEmergencyPresented,
                        TargetBiasAzimuth = entity.TargetBiasAzimuth,
                        TargetBiasMain = entity.TargetBiasMain,
                        TargetBiasDifference = entity.TargetBiasDifference,
                        IsEmergencyDataAvailable = entity.IsEmergencyDataAvailable,
                        EmergencyReactionTime = entity.EmergencyReactionTime,
                        WasEmergencyResponseCorrect = entity.WasEmergencyResponseCorrect,
                        EmergencyPresented = entity.EmergencyPresented,
                        IsDLTDataAvailable = entity.IsDLTDataAvailable,
                        DLTScore = entity.DLTScore,
                        DLTSoundIntervals = entity.DLTSoundIntervals,
                        DLTDisplayScoreDuringTest = entity.DLTDisplayScoreDuringTest,
                        DLTDisplayDesiredTGTEar = entity.DLTDisplayDesiredTGTEar,
                        DLTTargetEar = entity.DLTTargetEar,
                        IsRcFullExamData = isRcFull,
                        RcFullExamData = fullModeData,
                        SyncOriginPlatform = entity.SyncOriginPlatform
                    });
                }
                
                return results;
            }
            catch (Exception ex)
            {
                return new List<RCGameData>();
            }
        }

        /// <summary>
        /// Aggregates over LoadAllTestResultsAsync, so a load failure and an empty table both
        /// return default statistics.
        /// </summary>
        public async Task<RCTestStatistics> GetTestStatisticsAsync()
        {
            var allTests = await LoadAllTestResultsAsync();
            
            // This guard is needed because Average and Max throw on an empty sequence.
            if (!allTests.Any())
                return new RCTestStatistics();
            
            // The mode counts cover only Combo, Throttle, Joystick and ThreeSections. RcFullExam
            // rows add to TotalTests but to no mode count, so the mode counts can sum to less than
            // the total.
            return new RCTestStatistics
            {
                TotalTests = allTests.Count,
                AverageTimeOnTarget = allTests.Average(r => r.TimeOnTGTPercentageInteger),
                BestTimeOnTarget = allTests.Max(r => r.TimeOnTGTPercentageInteger),
                TestsWithEmergency = allTests.Count(r => r.IsEmergencyDataAvailable),
                TestsWithDLT = allTests.Count(r => r.IsDLTDataAvailable),
                ComboTests = allTests.Count(r => r.TrainingMode == RCTrainingMode.Combo),
                ThrottleTests = allTests.Count(r => r.TrainingMode == RCTrainingMode.Throttle),
                JoystickTests = allTests.Count(r => r.TrainingMode == RCTrainingMode.Joystick),
                ThreeSectionsTests = allTests.Count(r => r.TrainingMode == RCTrainingMode.ThreeSections)
            };
        }

        /// <summary>
        /// Clears only this instance's connection reference. The static flags and semaphores stay
        /// in place for other instances.
        /// </summary>
        public void Dispose()
        {
            try
            {
                database = null;
            }
            catch (Exception ex)
            {
                
            }
        }
    }
}
