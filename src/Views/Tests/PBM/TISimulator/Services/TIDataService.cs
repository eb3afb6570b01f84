/*
 * Stores Terrain Identification results in a local SQLite database and reads them back for history
 * and statistics. Every public data method first calls InitializeAsync, which sets a busy timeout,
 * creates the result tables, and adds any missing columns and telemetry tables.
 * SaveTestResultAsync writes one summary row and then one row per question, all sharing a
 * TestUUID. Full runs also get a telemetry session row plus item rows, pruned to the newest 500
 * sessions. Each insert goes through ExecuteWithSQLiteRetryAsync, which reopens the connection and
 * retries on lock or busy errors. After the local save, a summary is handed to analytics and
 * progress sync, and failures there do not change the returned result.
 */
using SQLite;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using QuadeLia.Models;
using QuadeLia.Views.Tests.PBM.TISimulator.Models;

namespace QuadeLia.Views.Tests.PBM.TISimulator.Services
{
    /// <summary>
    /// Data service for Terrain Identification test results and performance tracking
    /// </summary>
    public class TIDataService : IDisposable
    {
        /// <summary>
        /// Not readonly because RecreateDatabaseConnection replaces it during retries. The insert
        /// lambdas read this field each time they run, so a retried insert uses the new connection.
        /// </summary>
        private SQLiteAsyncConnection database;
        /// <summary>
        /// Kept so that a replacement connection opens the same file.
        /// </summary>
        private readonly string databasePath;
        /// <summary>
        /// Set only after the busy timeout and both result tables are in place. If either of those
        /// steps throws, it stays false and the next public call tries setup again.
        /// </summary>
        private bool isInitialized = false;
        /// <summary>
        /// Three delays allow up to four attempts in total, with waits of 120, 280 and then 600 ms,
        /// about one second at most.
        /// </summary>
        private static readonly int[] SQLiteRetryDelaysMs = { 120, 280, 600 };

        public TIDataService()
        {
            // The database file lives in the user's local application data folder. Date values are
            // stored as ticks, both here and in the test constructor.
            databasePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvveRa.db3");
            database = new SQLiteAsyncConnection(databasePath, storeDateTimeAsTicks: true);
        }

        /// <summary>
        /// Constructs a TIDataService using an explicit database file path. Intended for testing.
        /// </summary>
        internal TIDataService(string testDatabasePath)
        {
            // Lets tests point the service at a separate file instead of the shared database.
            databasePath = testDatabasePath;
            database = new SQLiteAsyncConnection(databasePath, storeDateTimeAsTicks: true);
        }

        /// <summary>
        /// Initialize the database and create tables if needed
        /// </summary>
        private async Task InitializeAsync()
        {
            // Once setup has succeeded, later calls skip all table and schema work.
            if (isInitialized)
                return;

            try
            {
                // The busy timeout is applied before any table work, so table creation waits on a
                // held lock instead of failing at once.
                await ConfigureConnectionBusyTimeoutAsync();
                // Create TI tables
                await database.CreateTableAsync<TITestResultEntity>();
                await database.CreateTableAsync<TIQuestionResultEntity>();
                // Adds columns that an existing TITestResults table may lack. Because this step
                // catches its own errors, a failure here does not stop the flag from being set.
                await EnsureTITestResultSchemaAsync();

                isInitialized = true;

            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Save a completed TI test result with reliable error handling
        /// </summary>
        public async Task<bool> SaveTestResultAsync(TIGameResults results, string? preferredTestUuid = null)
        {
            // Declared outside the try so the analytics and sync steps below can read it. They
            // only run when the try completes, since the catch returns.
            TITestResultEntity testResult;
            bool localSaveSucceeded = false;

            try
            {
                // The result is treated as a full run when either the flag is set or TrainingMode
                // is "full" in any letter case. Only full runs get FullModeJson and telemetry
                // rows.
                await InitializeAsync();

                // Create test result entity
                bool isFullRun = results.IsFullTrainingRun || string.Equals(results.TrainingMode, "full", StringComparison.OrdinalIgnoreCase);

                // Reuse the caller's test id when valid so global analytics can match the completed row.
                var normalizedTestId = Guid.TryParse(preferredTestUuid, out Guid parsedTestId)
                    ? parsedTestId.ToString("D").ToUpperInvariant()
                    : Guid.NewGuid().ToString().ToUpperInvariant();

                // A valid caller id is normalised, so "{a...}" with braces or lowercase becomes a
                // hyphenated uppercase 36-character string. A null or unparsable id gets a fresh
                // uppercase GUID. DateTaken uses local time, while CreatedAt uses UTC.
                testResult = new TITestResultEntity
                {
                    TestUUID = normalizedTestId,
                    DateTaken = DateTime.Now,
                    AverageReactionTime = results.AverageReactionTime,
                    QuestionsAsked = results.TotalQuestions,
                    QuestionsAnsweredCorrectly = results.CorrectAnswers,
                    TotalTestDuration = results.TotalTestDuration,
                    ScorePercentage = results.ScorePercentage,
                    WasLearningModeEnabled = results.WasLearningModeEnabled,
                    WasOrientationBoxShown = results.WasOrientationBoxShown,
                    WasCompassRowShown = results.WasCompassRowShown,
                    TrainingMode = isFullRun ? "full" : "practice",
                    SyncOriginPlatform = "Windows",
                    FullModeJson = isFullRun
                        ? JsonSerializer.Serialize(TIFullModePayload.BuildCloudMap(results))
                        : null,
                    Passed = results.Passed,
                    CompletionTime = results.CompletionTime,
                    CreatedAt = DateTime.UtcNow
                };

                // The summary row goes in first. If every retry fails, the exception reaches the
                // catch below, the method returns false, and no question rows are written.
                await ExecuteWithSQLiteRetryAsync(
                    async () =>
                    {
                        await database.InsertAsync(testResult);
                        return;
                    },
                    "insert TI test result",
                    RecreateDatabaseConnection);

                // Save individual question results
                foreach (var questionResult in results.QuestionResults)
                {
                    // Each question row links back to the summary through the same TestUUID. An
                    // unanswered question stores UserAnswer as null.
                    var questionEntity = new TIQuestionResultEntity
                    {
                        TestUUID = testResult.TestUUID,
                        QuestionNumber = questionResult.QuestionNumber,
                        CorrectAnswer = questionResult.CorrectAnswer.ToString(),
                        UserAnswer = questionResult.UserAnswer?.ToString(),
                        IsCorrect = questionResult.IsCorrect,
                        ReactionTime = questionResult.ReactionTime,
                        ReferenceMap = questionResult.ReferenceMap,
                        QuestionMap = questionResult.QuestionMap
                    };

                    // These inserts are separate statements, so rows already written stay in the
                    // database if a later insert fails and the method returns false.
                    await ExecuteWithSQLiteRetryAsync(
                        async () =>
                        {
                            await database.InsertAsync(questionEntity);
                            return;
                        },
                        "insert TI question result",
                        RecreateDatabaseConnection);
                }

                // Set before telemetry is written. SaveTelemetryV2RowsAsync catches its own
                // errors, so telemetry problems cannot turn a successful save into false.
                localSaveSucceeded = true;

                if (isFullRun)
                {
                    await SaveTelemetryV2RowsAsync(testResult, results);
                }
            }
            catch (Exception ex)
            {
                return false;
            }

            // Global analytics
            try
            {
                // Guid.Parse cannot fail on this id, because TestUUID was always produced from a
                // Guid above.
                var completedData = new CompletedTestData
                {
                    TestUUID = Guid.Parse(testResult.TestUUID),
                    Subject = TestSubject.PBM,
                    DateTaken = testResult.DateTaken,
                    QuestionsAnswered = results.TotalQuestions,
                    QuestionsCorrect = results.CorrectAnswers,
                    TimeUsed = results.TotalTestDuration,
                    AverageTimeToAnswerQuestions = results.AverageReactionTime,
                };
                // The returned task is not awaited, so only an exception thrown before its first
                // await reaches this catch.
                completedData.UploadToFirebaseAsync();
            }
            catch (Exception)
            {
                /* no global analytics row */
            }

            // Notify progress sync
            try
            {
                // Fire-and-forget. The "ti" key and the test id tell the sync manager which
                // simulator saved which run.
                _ = QuadeLia.Services.ProgressSyncManager.Instance.RecordSimulatorSavedAsync("ti", testResult.TestUUID);
            }
            catch (Exception ex)
            {
                /* notify only */
            }

            // Reaching this line means the local save finished, because every local failure
            // returned false earlier.
            return localSaveSucceeded;
        }

        /// <summary>
        /// Writes one telemetry session row and one item row per question for a full run, then
        /// prunes old sessions. Any exception is caught here, so an error on one row leaves later
        /// rows unwritten.
        /// </summary>
        private async Task SaveTelemetryV2RowsAsync(TITestResultEntity testResult, TIGameResults results)
        {
            try
            {
                var completionTimeUtc = results.CompletionTime;
                // The start time is the completion time minus the duration, with negative
                // durations treated as zero. For example, finishing at 12:00:45 after 45 s gives a
                // start of 12:00:00.
                var startedAtUtc = completionTimeUtc.AddSeconds(-Math.Max(0, results.TotalTestDuration));
                // Questions with no answer count as timeouts, not incorrect answers. For example,
                // 20 total, 14 correct and 2 timeouts give 4 incorrect; the result is floored at
                // zero.
                var incorrectCount = Math.Max(0, results.TotalQuestions - results.CorrectAnswers - results.QuestionResults.Count(q => !q.UserAnswer.HasValue));
                var timeoutCount = results.QuestionResults.Count(q => !q.UserAnswer.HasValue);

                // RecordId is the table's primary key, so this run's UUID identifies exactly one
                // session row. Reaction time is converted from seconds to milliseconds, so 1.2345
                // s becomes 1234.5 ms.
                var sessionRow = new TITelemetryV2
                {
                    RecordId = testResult.TestUUID,
                    SchemaVersion = 2,
                    Mode = "full",
                    Profile = "astb-ti-full",
                    ProfileVersion = 1,
                    QuestionCount = results.TotalQuestions,
                    TimeLimitSeconds = 30,
                    CompassRowShown = results.WasCompassRowShown,
                    OrientationBoxShown = results.WasOrientationBoxShown,
                    LearningMode = results.WasLearningModeEnabled,
                    CorrectCount = results.CorrectAnswers,
                    IncorrectCount = incorrectCount,
                    TimeoutCount = timeoutCount,
                    ScorePercent = Math.Round(results.ScorePercentage, 2),
                    PassThreshold = 80,
                    Passed = results.Passed,
                    AverageReactionMs = Math.Round(results.AverageReactionTime * 1000d, 1),
                    TotalTimeUsedSeconds = Math.Round(results.TotalTestDuration, 2),
                    EndReason = "completed",
                    Platform = "Windows",
                    StartedAtDevice = startedAtUtc,
                    EndedAtDevice = completionTimeUtc,
                    CreatedAt = DateTime.UtcNow
                };

                await ExecuteWithSQLiteRetryAsync(
                    async () =>
                    {
                        await database.InsertAsync(sessionRow);
                        return;
                    },
                    "insert TI telemetry session",
                    RecreateDatabaseConnection);

                foreach (var q in results.QuestionResults)
                {
                    // ItemIndex is zero-based, converted from the one-based QuestionNumber.
                    // Timed-out items get a null ReactionMs rather than a time.
                    var itemRow = new TITelemetryV2Item
                    {
                        RecordId = testResult.TestUUID,
                        ItemIndex = q.QuestionNumber - 1,
                        MapId = q.ReferenceMap,
                        CorrectDirection = q.CorrectAnswer.ToString(),
                        ChosenDirection = q.UserAnswer?.ToString(),
                        Correct = q.IsCorrect,
                        TimedOut = q.UserAnswer == null,
                        ReactionMs = q.UserAnswer == null ? null : Math.Round(q.ReactionTime * 1000d, 1),
                        TimeLimitMs = 30000,
                        InputType = "mouse",
                        CreatedAt = DateTime.UtcNow
                    };

                    await ExecuteWithSQLiteRetryAsync(
                        async () =>
                        {
                            await database.InsertAsync(itemRow);
                            return;
                        },
                        "insert TI telemetry item",
                        RecreateDatabaseConnection);
                }

                // Pruning runs after the inserts, so the new session counts toward the 500 kept.
                await PruneTelemetryV2Async();
            }
            catch (Exception ex)
            {
            }
        }

        private async Task PruneTelemetryV2Async()
        {
            try
            {
                // Loads every session row, sorted newest first by CreatedAt, so the rows to keep
                // come first.
                var rows = await database.Table<TITelemetryV2>().OrderByDescending(s => s.CreatedAt).ToListAsync();
                var keepLimit = 500;
                if (rows.Count <= keepLimit)
                    return;

                // Everything after the 500 newest is removed. For example, 503 sessions lead to
                // the 3 oldest being deleted along with their item rows.
                var idsToDelete = rows.Skip(keepLimit).Select(s => s.RecordId).ToList();
                if (idsToDelete.Count == 0)
                    return;

                foreach (var recordId in idsToDelete)
                {
                    // Each session's items are deleted by the same RecordId right after the
                    // session row itself.
                    await database.ExecuteAsync("DELETE FROM TITelemetryV2 WHERE RecordId = ?", recordId);
                    await database.ExecuteAsync("DELETE FROM TITelemetryV2Item WHERE RecordId = ?", recordId);
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Brings TITestResults up to the current column set with ALTER TABLE, then creates the two
        /// telemetry tables.
        /// </summary>
        private async Task EnsureTITestResultSchemaAsync()
        {
            try
            {
                var columns = await database.QueryAsync<SqliteColumnInfo>("PRAGMA table_info(TITestResults)");
                var names = columns.Select(c => c.name).ToHashSet(StringComparer.OrdinalIgnoreCase);

                if (!names.Contains("TrainingMode"))
                {
                    await database.ExecuteAsync("ALTER TABLE TITestResults ADD COLUMN TrainingMode TEXT");
                }

                if (!names.Contains("WasCompassRowShown"))
                {
                    // A NOT NULL column needs a default so that existing rows receive 0 (false)
                    // when the column is added.
                    await database.ExecuteAsync("ALTER TABLE TITestResults ADD COLUMN WasCompassRowShown INTEGER NOT NULL DEFAULT 0");
                }

                if (!names.Contains("FullModeJson"))
                {
                    await database.ExecuteAsync("ALTER TABLE TITestResults ADD COLUMN FullModeJson TEXT");
                }

                if (!names.Contains("SyncOriginPlatform"))
                {
                    await database.ExecuteAsync("ALTER TABLE TITestResults ADD COLUMN SyncOriginPlatform TEXT");
                }

                // The telemetry tables are created during initialization, so they exist before
                // SaveTelemetryV2RowsAsync inserts into them.
                await database.CreateTableAsync<TITelemetryV2>();
                await database.CreateTableAsync<TITelemetryV2Item>();
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Used as the beforeRetry action. It opens a new connection to the same file and starts
        /// setting its busy timeout without waiting for that to finish.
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
            }
        }

        private sealed class SqliteColumnInfo
        {
            public string name { get; set; }
        }

        /// <summary>
        /// With a 5000 ms busy timeout, SQLite waits up to 5 seconds for a lock before reporting
        /// busy.
        /// </summary>
        private async Task ConfigureConnectionBusyTimeoutAsync()
        {
            // Setting busy timeout improves lock behavior and reduces intermittent open/attach failures.
            await database.ExecuteScalarAsync<int>("PRAGMA busy_timeout = 5000;");
        }

        /// <summary>
        /// Runs the operation up to four times. For example, lock errors on the first two attempts
        /// followed by success wait 120 ms, then 280 ms, then return. Errors that are not
        /// transient, and any error on the fourth attempt, fail the filter and propagate at once.
        /// </summary>
        private static async Task ExecuteWithSQLiteRetryAsync(
            Func<Task> operation,
            string operationName,
            Action? beforeRetry = null)
        {
            Exception? lastException = null;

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
                    beforeRetry?.Invoke();
                    await Task.Delay(delayMs);
                }
            }

            throw lastException ?? new InvalidOperationException($"SQLite operation failed after retries: {operationName}");
        }

        /// <summary>
        /// An error counts as transient if it has the Busy or Locked result code, or if its message
        /// contains any listed phrase, compared case-insensitively. The bare "locked" and "busy"
        /// checks also match the longer phrases.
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
        /// Returns all summaries, newest first, or an empty list on any error.
        /// </summary>
        public async Task<List<TITestResultEntity>> GetAllTestResultsAsync()
        {
            try
            {
                await InitializeAsync();
                return await database.Table<TITestResultEntity>()
                    .OrderByDescending(r => r.DateTaken)
                    .ToListAsync();
            }
            catch (Exception ex)
            {
                return new List<TITestResultEntity>();
            }
        }

        /// <summary>
        /// Get question results for a specific test
        /// </summary>
        public async Task<List<TIQuestionResultEntity>> GetQuestionsForTestAsync(string testUUID)
        {
            try
            {
                await InitializeAsync();
                // Returns the question rows for one test in question order, or an empty list on
                // error or for an unknown id.
                return await database.Table<TIQuestionResultEntity>()
                    .Where(q => q.TestUUID == testUUID)
                    .OrderBy(q => q.QuestionNumber)
                    .ToListAsync();
            }
            catch (Exception ex)
            {
                return new List<TIQuestionResultEntity>();
            }
        }

        /// <summary>
        /// Get comprehensive test statistics for the analysis screen
        /// </summary>
        public async Task<TITestStatistics> GetTestStatisticsAsync(int lastNTests = 10)
        {
            // Statistics cover at most lastNTests of the newest tests by DateTaken. For example,
            // 10 tests with 7 passed give a PassRate of 70.
            try
            {
                await InitializeAsync();
                var tests = await database.Table<TITestResultEntity>()
                    .OrderByDescending(r => r.DateTaken)
                    .Take(lastNTests)
                    .ToListAsync();

                if (tests.Count == 0)
                {
                    // Average and Max throw on an empty sequence, so zero tests return the
                    // all-zero default instead.
                    return new TITestStatistics();
                }

                return new TITestStatistics
                {
                    TotalTests = tests.Count,
                    AverageScore = tests.Average(r => r.ScorePercentage),
                    BestScore = tests.Max(r => r.ScorePercentage),
                    AverageReactionTime = tests.Average(r => r.AverageReactionTime),
                    TotalQuestionsAsked = tests.Sum(r => r.QuestionsAsked),
                    TotalCorrectAnswers = tests.Sum(r => r.QuestionsAnsweredCorrectly),
                    PassRate = (double)tests.Count(r => r.Passed) / tests.Count * 100
                };
            }
            catch (Exception ex)
            {
                return new TITestStatistics();
            }
        }

        /// <summary>
        /// Get performance by direction for insights
        /// </summary>
        public async Task<Dictionary<string, double>> GetPerformanceByDirectionAsync(int lastNTests = 50)
        {
            try
            {
                await InitializeAsync();
                var recentTests = await database.Table<TITestResultEntity>()
                    .OrderByDescending(r => r.DateTaken)
                    .Take(lastNTests)
                    .ToListAsync();

                var allQuestions = new List<TIQuestionResultEntity>();
                
                // Runs one query per test through GetQuestionsForTestAsync, which returns an empty
                // list if that query fails.
                foreach (var test in recentTests)
                {
                    var questions = await GetQuestionsForTestAsync(test.TestUUID);
                    allQuestions.AddRange(questions);
                }

                // Groups questions by the stored correct-direction string and gives each direction
                // its percentage correct. For example, 3 correct out of 4 "NNE" questions gives
                // 75.
                return allQuestions
                    .GroupBy(q => q.CorrectAnswer)
                    .ToDictionary(
                        g => g.Key,
                        g => (double)g.Count(q => q.IsCorrect) / g.Count() * 100
                    );
            }
            catch (Exception ex)
            {
                return new Dictionary<string, double>();
            }
        }

        /// <summary>
        /// Clear all local TI data (for testing or reset)
        /// </summary>
        public async Task<bool> ClearAllDataAsync()
        {
            try
            {
                await InitializeAsync();
                // Only the summary and question tables are cleared; the telemetry tables keep
                // their rows.
                await database.DeleteAllAsync<TITestResultEntity>();
                await database.DeleteAllAsync<TIQuestionResultEntity>();
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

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

    /// <summary>
    /// Local SQLite entity for TI test results
    /// </summary>
    [Table("TITestResults")]
    public class TITestResultEntity
    {
        /// <summary>
        /// A local auto-increment key; rows are matched across tables by TestUUID, not by this Id.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        
        public string TestUUID { get; set; } // UUID string to sync with Firebase
        public DateTime DateTaken { get; set; }
        public double AverageReactionTime { get; set; }
        public int QuestionsAsked { get; set; }
        public int QuestionsAnsweredCorrectly { get; set; }
        public double TotalTestDuration { get; set; }
        public double ScorePercentage { get; set; }
        public bool? WasLearningModeEnabled { get; set; } // Nullable for database compatibility
        public bool WasOrientationBoxShown { get; set; }

        public bool WasCompassRowShown { get; set; }

        public string TrainingMode { get; set; }

        public string FullModeJson { get; set; }

        public string SyncOriginPlatform { get; set; }

        public bool Passed { get; set; }
        public DateTime CompletionTime { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    /// <summary>
    /// One row per question, linked to its TITestResults row through TestUUID.
    /// </summary>
    [Table("TIQuestionResults")]
    public class TIQuestionResultEntity
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        
        public string TestUUID { get; set; } // Links to TITestResults
        public int QuestionNumber { get; set; }
        public string CorrectAnswer { get; set; } // Direction enum as string
        public string UserAnswer { get; set; } // Direction enum as string (nullable)
        public bool IsCorrect { get; set; }
        public double ReactionTime { get; set; }
        public string ReferenceMap { get; set; } // Path to reference map file
        public string QuestionMap { get; set; } // Path to question map file
    }

    /// <summary>
    /// One session row per full run, written only by SaveTelemetryV2RowsAsync.
    /// </summary>
    [Table("TITelemetryV2")]
    public class TITelemetryV2
    {
        /// <summary>
        /// The test UUID serves as the key, so there is one session per test.
        /// </summary>
        [PrimaryKey]
        public string RecordId { get; set; }
        public int SchemaVersion { get; set; }
        public string Mode { get; set; }
        public string Profile { get; set; }
        public int ProfileVersion { get; set; }
        public int QuestionCount { get; set; }
        public int TimeLimitSeconds { get; set; }
        public bool CompassRowShown { get; set; }
        public bool OrientationBoxShown { get; set; }
        public bool LearningMode { get; set; }
        public int CorrectCount { get; set; }
        public int IncorrectCount { get; set; }
        public int TimeoutCount { get; set; }
        public double ScorePercent { get; set; }
        public int PassThreshold { get; set; }
        public bool Passed { get; set; }
        public double AverageReactionMs { get; set; }
        public double TotalTimeUsedSeconds { get; set; }
        public string EndReason { get; set; }
        public string Platform { get; set; }
        public DateTime StartedAtDevice { get; set; }
        public DateTime EndedAtDevice { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    /// <summary>
    /// One row per question of a full run, tied to its session by RecordId.
    /// </summary>
    [Table("TITelemetryV2Item")]
    public class TITelemetryV2Item
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string RecordId { get; set; }
        public int ItemIndex { get; set; }
        public string MapId { get; set; }
        public string CorrectDirection { get; set; }
        public string ChosenDirection { get; set; }
        public bool Correct { get; set; }
        public bool TimedOut { get; set; }
        public double? ReactionMs { get; set; }
        public int TimeLimitMs { get; set; }
        public string InputType { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    /// <summary>
    /// Statistics model for TI test performance
    /// </summary>
    public class TITestStatistics
    {
        /// <summary>
        /// Every field stays zero when there are no tests or the query fails.
        /// </summary>
        public int TotalTests { get; set; }
        public double AverageScore { get; set; }
        public double BestScore { get; set; }
        public double AverageReactionTime { get; set; }
        public int TotalQuestionsAsked { get; set; }
        public int TotalCorrectAnswers { get; set; }
        /// <summary>
        /// A percentage from 0 to 100, not a fraction.
        /// </summary>
        public double PassRate { get; set; }
    }
}
