/*
 * Stores finished UAV test sessions in a local SQLite file as one result row plus one row per
 * target. After a successful save it starts a cloud upload and a progress-sync call without
 * awaiting either. Each data operation first runs InitializeAsync, which sets the busy timeout and
 * creates both tables until it succeeds once. The read, clear and local-save paths log their
 * exceptions and return false, null, an empty list or empty statistics instead of throwing. Saving
 * inserts all rows in one transaction through a retry loop that rebuilds the connection between
 * tries on busy, locked or unopened errors. Result and target rows are linked by the session id
 * written as an upper-case GUID string, and the target lookup also matches lower and given casing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using QuadeLia.Views.Tests.PBM.UAVSimulator.Models;
using SQLite;

namespace QuadeLia.Views.Tests.PBM.UAVSimulator.Services
{
    /// <summary>
    /// Database service for storing and retrieving UAV test data using SQLite
    /// </summary>
    public class UAVDataService : IDisposable
    {
        /// <summary>
        /// Replaced by RecreateDatabaseConnection before each save retry and set to null by
        /// Dispose.
        /// </summary>
        private SQLiteAsyncConnection? database;
        private readonly string databasePath;
        /// <summary>
        /// Set only after both tables exist. A failed initialization leaves it false, so the next
        /// operation tries again.
        /// </summary>
        private bool isInitialized;

        public UAVDataService()
        {
            var folder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            databasePath = System.IO.Path.Combine(folder, "EvveRa.db3");
            // Ticks storage writes DateTime values as tick counts rather than text.
            database = new SQLiteAsyncConnection(databasePath, storeDateTimeAsTicks: true);
        }

        /// <summary>
        /// Constructs a UAVDataService using an explicit database file path. Intended for testing.
        /// </summary>
        internal UAVDataService(string testDatabasePath)
        {
            databasePath = testDatabasePath;
            database = new SQLiteAsyncConnection(databasePath, storeDateTimeAsTicks: true);
        }

        /// <summary>
        /// Initialize the database and create tables if they don't exist
        /// </summary>
        private async Task InitializeAsync()
        {
            if (isInitialized)
                return;

            try
            {
                await ConfigureConnectionBusyTimeoutAsync();
                await database!.CreateTableAsync<UAVTestResultEntity>();
                await database!.CreateTableAsync<UAVTargetDataEntity>();
                isInitialized = true;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error initializing UAV database: {ex.Message}");
            }
        }

        /// <summary>
        /// Save a complete test session
        /// </summary>
        public async Task<bool> SaveTestResultAsync(UAVTestResult result, List<TargetData> targetData, string? preferredTestUuid = null)
        {
            // Only a successful local save starts the upload and the sync call. A null from
            // SaveLocalAsync returns false with neither started.
            var savedLocally = await SaveLocalAsync(result, targetData, preferredTestUuid) != null;
            if (!savedLocally) return false;

            // Fire-and-forget the network upload so a slow or failing Firebase
            // request (under weak signal) never blocks the user. The local save
            // is the source of truth; the cloud copy catches up in the background.
            try
            {
                // TestSessionId is read after SaveLocalAsync, so a parsed preferred id has already
                // replaced it and the cloud record carries the same id as the local row.
                var completedTest = new QuadeLia.Models.CompletedTestData
                {
                    TestUUID = result.TestSessionId,
                    Subject = QuadeLia.Models.TestSubject.PBM,
                    DateTaken = result.CompletedAt,
                    QuestionsAnswered = result.TotalQuestions,
                    QuestionsCorrect = result.CorrectAnswers,
                    TimeUsed = result.TotalDuration,
                    AverageTimeToAnswerQuestions = result.AverageReactionTime
                };
                // The upload is not awaited, so an exception inside the upload is not
                // observed here.
                completedTest.UploadToFirebaseAsync();
            }
            catch (Exception)
            {
                // Don't fail the save if the cloud upload throws synchronously.
            }

            try
            {
                // Discarding the task leaves any exception it later ends with unobserved. The
                // catch only covers a throw before the task is returned.
                _ = QuadeLia.Services.ProgressSyncManager.Instance
                    .RecordSimulatorSavedAsync("uav", result.TestSessionId.ToString());
            }
            catch (Exception)
            {
                // Don't fail the save if the sync manager is unavailable.
            }
            // Reached only when savedLocally is true, so the result reflects the local save alone.
            return savedLocally;
        }

        /// <summary>
        /// UAV has a native target shape, so resume calls pass the saved session id to keep the
        /// local row and Firestore document identical.
        /// </summary>
        internal async Task<UAVTestResultEntity?> SaveLocalAsync(
            UAVTestResult result,
            List<TargetData> targetData,
            string? preferredTestUuid = null)
        {
            try
            {
                await InitializeAsync();

                // A parsable preferred id overwrites the session id on the result and on every
                // target object, and the caller's objects keep that change after return. A null or
                // malformed id leaves them unchanged.
                if (Guid.TryParse(preferredTestUuid, out var preferredSessionId))
                {
                    result.TestSessionId = preferredSessionId;
                    foreach (var target in targetData)
                    {
                        target.TestSessionId = preferredSessionId;
                    }
                }

                // Example: a session GUID becomes its 36-character hyphenated form in upper case,
                // so one session always maps to one key.
                var sessionKey = SessionKey(result.TestSessionId);
                var resultEntity = new UAVTestResultEntity
                {
                    TestSessionId = sessionKey,
                    TotalQuestions = result.TotalQuestions,
                    CorrectAnswers = result.CorrectAnswers,
                    AccuracyPercent = result.AccuracyPercent,
                    AverageReactionTime = result.AverageReactionTime,
                    FastestReactionTime = result.FastestReactionTime,
                    SlowestReactionTime = result.SlowestReactionTime,
                    CompletedAt = result.CompletedAt,
                    TotalDuration = result.TotalDuration,
                    WasHardMode = result.WasHardMode,
                    WasRapidFireMode = result.WasRapidFireMode,
                    CreatedAt = DateTime.UtcNow,
                    SyncOrigin = "Windows"
                };

                // The target rows are built first and inserted together with the result row below.
                var targetEntities = new List<UAVTargetDataEntity>();
                foreach (var target in targetData)
                {
                    // Enum fields are stored by name through ToString. Id comes from the target
                    // itself and is the table's primary key, so a repeated Id makes its insert
                    // throw and the whole transaction roll back.
                    var targetEntity = new UAVTargetDataEntity
                    {
                        Id = target.Id.ToString(),
                        TestSessionId = sessionKey,
                        QuestionNumber = target.QuestionNumber,
                        AircraftDirection = target.AircraftDirection.ToString(),
                        RequestedTarget = target.RequestedTarget.ToString(),
                        Offset = target.Offset.ToString(),
                        SelectedIndex = target.SelectedIndex,
                        CorrectIndex = target.CorrectIndex,
                        IsCorrect = target.IsCorrect,
                        ReactionTime = target.ReactionTime,
                        Timestamp = target.Timestamp,
                        UserId = target.UserId,
                        DeviceInfo = target.DeviceInfo,
                        AppVersion = target.AppVersion,
                        IsPracticeMode = target.IsPracticeMode,
                        DifficultyIsHard = target.DifficultyIsHard
                    };

                    targetEntities.Add(targetEntity);
                }

                // Before each retry the connection is rebuilt, which covers the transient
                // "unopened database" errors as well as busy and locked ones.
                // The result row and all targets are inserted in one transaction. If one insert
                // fails, no rows remain, and the method returns null.
                await ExecuteWithSQLiteRetryAsync(
                    async () => await database!.RunInTransactionAsync(conn =>
                    {
                        conn.Insert(resultEntity);
                        foreach (var entity in targetEntities)
                        {
                            conn.Insert(entity);
                        }
                    }),
                    "insert UAV test result",
                    () => RecreateDatabaseConnection());

                return resultEntity;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error saving UAV test result: {ex.Message}");
                return null;
            }
        }


        /// <summary>
        /// Format "D" gives the hyphenated form without braces, and upper-casing fixes the casing
        /// that both tables store.
        /// </summary>
        internal static string SessionKey(Guid sessionId) => sessionId.ToString("D").ToUpperInvariant();

        private void RecreateDatabaseConnection()
        {
            try
            {
                database = new SQLiteAsyncConnection(databasePath, storeDateTimeAsTicks: true);
                _ = ConfigureConnectionBusyTimeoutAsync();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error recreating UAV database connection: {ex.Message}");
            }
        }

        /// <summary>
        /// Waits between tries, giving up to four attempts in all with pauses of 120, 280 and 600
        /// ms.
        /// </summary>
        private static readonly int[] SQLiteRetryDelaysMs = new[] { 120, 280, 600 };

        private async Task ConfigureConnectionBusyTimeoutAsync()
        {
            // Makes SQLite wait up to 5000 ms for a lock before reporting busy; this wait comes
            // before and on top of the retry delays.
            await database!.ExecuteScalarAsync<int>("PRAGMA busy_timeout = 5000;");
        }

        private static async Task ExecuteWithSQLiteRetryAsync(
            Func<Task> operation,
            string operationName,
            Action? beforeRetry = null)
        {
            Exception? lastException = null;

            // attempt runs from 0 to 3. The filter lets attempts 0 to 2 retry, so a fourth
            // failure, or any non-transient error, escapes the catch and propagates as is.
            for (var attempt = 0; attempt <= SQLiteRetryDelaysMs.Length; attempt++)
            {
                try
                {
                    await operation();
                    return;
                }
                catch (Exception ex) when (IsTransientSQLiteError(ex) && attempt < SQLiteRetryDelaysMs.Length)
                {
                    lastException = ex;
                    var delayMs = SQLiteRetryDelaysMs[attempt];
                    System.Diagnostics.Debug.WriteLine(
                        $"SQLite busy while attempting to {operationName}. Retrying in {delayMs}ms (attempt {attempt + 2} of {SQLiteRetryDelaysMs.Length + 1})");
                    // Runs before the wait, so the rebuilt connection is in place when the
                    // operation is tried again.
                    beforeRetry?.Invoke();
                    await Task.Delay(delayMs);
                }
            }

            throw lastException ?? new InvalidOperationException($"SQLite operation failed after retries: {operationName}");
        }

        /// <summary>
        /// Checks the Busy and Locked result codes first, then falls back to the message text. Any
        /// message containing "busy", "locked" or "unopened" counts as transient.
        /// </summary>
        private static bool IsTransientSQLiteError(Exception ex)
        {
            if (ex is SQLiteException sqlEx)
            {
                if (sqlEx.Result == SQLite3.Result.Busy || sqlEx.Result == SQLite3.Result.Locked)
                {
                    return true;
                }
            }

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
        /// Get all test results ordered by completion date (newest first)
        /// </summary>
        public async Task<List<UAVTestResultEntity>> GetAllTestResultsAsync()
        {
            try
            {
                await InitializeAsync();
                // Sorted newest first by completion time.
                return await database!.Table<UAVTestResultEntity>()
                    .OrderByDescending(r => r.CompletedAt)
                    .ToListAsync();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error getting UAV test results: {ex.Message}");
                return new List<UAVTestResultEntity>();
            }
        }

        /// <summary>
        /// Get target data for a specific test session
        /// </summary>
        public async Task<List<UAVTargetDataEntity>> GetTargetDataForSessionAsync(string sessionId)
        {
            try
            {
                await InitializeAsync();
                // The remote sync path can differ from the local GUID string casing.
                // Query both casings so the detail view still resolves the same session.
                var lowerSessionId = (sessionId ?? string.Empty).ToLowerInvariant();
                var upperSessionId = (sessionId ?? string.Empty).ToUpperInvariant();
                // Compares the session id three ways, as given, lower-case and upper-case, and
                // returns the matching rows in question order.
                return await database!.Table<UAVTargetDataEntity>()
                    .Where(t => t.TestSessionId == sessionId || t.TestSessionId == lowerSessionId || t.TestSessionId == upperSessionId)
                    .OrderBy(t => t.QuestionNumber)
                    .ToListAsync();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error getting target data for session: {ex.Message}");
                return new List<UAVTargetDataEntity>();
            }
        }

        /// <summary>
        /// Get statistics for recent tests
        /// </summary>
        public async Task<UAVTestStatistics> GetTestStatisticsAsync(int lastNTests = 10)
        {
            // Example: lastNTests = 10 with three saved tests uses those three. The accuracy
            // average and the best value come from per-test percentages, not weighted by question
            // counts.
            try
            {
                await InitializeAsync();
                var recentTests = await database!.Table<UAVTestResultEntity>()
                    .OrderByDescending(r => r.CompletedAt)
                    .Take(lastNTests)
                    .ToListAsync();

                // An empty table returns default statistics, because Average and Max throw on an
                // empty sequence.
                if (recentTests.Count == 0)
                    return new UAVTestStatistics();

                return new UAVTestStatistics
                {
                    TotalTests = recentTests.Count,
                    AverageAccuracy = recentTests.Average(r => r.AccuracyPercent),
                    BestAccuracy = recentTests.Max(r => r.AccuracyPercent),
                    AverageReactionTime = recentTests.Average(r => r.AverageReactionTime),
                    TotalCorrectAnswers = recentTests.Sum(r => r.CorrectAnswers),
                    TotalQuestions = recentTests.Sum(r => r.TotalQuestions)
                };
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error getting UAV statistics: {ex.Message}");
                return new UAVTestStatistics();
            }
        }

        /// <summary>
        /// Delete all test data
        /// </summary>
        public async Task<bool> ClearAllDataAsync()
        {
            try
            {
                await InitializeAsync();
                // Result rows are deleted before target rows, as two separate statements.
                await database!.DeleteAllAsync<UAVTestResultEntity>();
                await database.DeleteAllAsync<UAVTargetDataEntity>();
                return true;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error clearing UAV data: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Save test data using the target data list (calculates statistics from list)
        /// </summary>
        public async Task<bool> SaveTestDataAsync(List<TargetData> targetData)
        {
            // A null or empty list returns false before any database work. No preferred id is
            // passed, so the session id is whatever the built result carries.
            if (targetData == null || targetData.Count == 0)
                return false;

            var result = UAVTestResult.CreateFromTargetData(targetData);
            return await SaveTestResultAsync(result, targetData);
        }

        /// <summary>
        /// Dispose of database resources
        /// </summary>
        public void Dispose()
        {
            try
            {
                database = null;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error disposing UAV database: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Database entity for UAV test results
    /// </summary>
    [Table("UAVTestResults")]
    public class UAVTestResultEntity
    {
        /// <summary>
        /// Auto-increment row id. Target rows link through TestSessionId, not through this key.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        
        /// <summary>
        /// Upper-case GUID string from SessionKey when SaveLocalAsync writes the row.
        /// </summary>
        public string TestSessionId { get; set; }
        
        public int TotalQuestions { get; set; }
        
        public int CorrectAnswers { get; set; }
        
        public double AccuracyPercent { get; set; }
        
        public double AverageReactionTime { get; set; }
        
        public double FastestReactionTime { get; set; }
        
        public double SlowestReactionTime { get; set; }
        
        public DateTime CompletedAt { get; set; }
        
        public double TotalDuration { get; set; }
        
        public bool WasHardMode { get; set; }
        
        public bool WasRapidFireMode { get; set; }
        
        public DateTime CreatedAt { get; set; }
        /// <summary>
        /// SaveLocalAsync sets "Windows"; rows built without it keep the empty default.
        /// </summary>
        public string SyncOrigin { get; set; } = string.Empty;
    }

    /// <summary>
    /// Database entity for individual target tracking data
    /// </summary>
    [Table("UAVTargetData")]
    public class UAVTargetDataEntity
    {
        /// <summary>
        /// Text primary key taken from the target's own Id, so inserting the same target twice
        /// fails.
        /// </summary>
        [PrimaryKey]
        public string Id { get; set; }
        
        /// <summary>
        /// Same session key as the parent result row.
        /// </summary>
        public string TestSessionId { get; set; }
        
        public int QuestionNumber { get; set; }
        
        /// <summary>
        /// Enum name written by ToString, not its numeric value.
        /// </summary>
        public string AircraftDirection { get; set; }
        
        public string RequestedTarget { get; set; }
        
        public string Offset { get; set; }
        
        public int SelectedIndex { get; set; }
        
        public int CorrectIndex { get; set; }
        
        public bool IsCorrect { get; set; }
        
        public double ReactionTime { get; set; }
        
        public DateTime Timestamp { get; set; }
        
        public string UserId { get; set; }
        
        public string DeviceInfo { get; set; }
        
        public string AppVersion { get; set; }
        
        public bool IsPracticeMode { get; set; }
        
        public bool DifficultyIsHard { get; set; }
    }

    /// <summary>
    /// Statistics model for UAV test performance
    /// </summary>
    public class UAVTestStatistics
    {
        /// <summary>
        /// Number of rows the statistics were computed from, at most lastNTests.
        /// </summary>
        public int TotalTests { get; set; }
        
        public double AverageAccuracy { get; set; }
        
        public double BestAccuracy { get; set; }
        
        public double AverageReactionTime { get; set; }
        
        public int TotalCorrectAnswers { get; set; }
        
        public int TotalQuestions { get; set; }
    }
}
