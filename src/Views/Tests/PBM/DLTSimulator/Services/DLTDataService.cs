/*
 * Stores DLT simulator results in a local SQLite file. Each save writes one summary row to
 * DLTTestResults and one row per scored trial to DLTResponses, linked by an upper-case TestUUID,
 * then starts a best-effort Firebase upload and a progress-sync record. Every public method first
 * calls InitializeAsync, which sets a lock wait, migrates older tables once per process and
 * creates missing tables. Inserts and updates go through a retry helper that, on busy or locked
 * errors, swaps in a fresh connection and waits before trying again. Rows are written with
 * NeedsCloudPush set, and the query and mark methods let an uploader list those rows and clear the
 * flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SQLite;
using QuadeLia.Models;
using QuadeLia.Views.Tests.PBM.DLTSimulator.Models;
using QuadeLia.Services;
using System.IO;

namespace QuadeLia.Views.Tests.PBM.DLTSimulator.Services;

/// <summary>
/// Service for storing and retrieving DLT test results from the shared SQLite database
/// </summary>
public class DLTDataService : IDisposable
{
    /// <summary>
    /// Static, so migration succeeds at most once per process across all instances. It stays false
    /// after a failed migration, so the next initialization tries again.
    /// </summary>
    private static bool DltSchemaVerified = false;
    /// <summary>
    /// Waits between retries. Three entries allow up to four attempts, with pauses of 120, 280 and
    /// 600 ms.
    /// </summary>
    private static readonly int[] SQLiteRetryDelaysMs = { 120, 280, 600 };
    /// <summary>
    /// Serializes migration so that two instances initializing at once do not both issue ALTER
    /// TABLE for the same column.
    /// </summary>
    private static readonly SemaphoreSlim SchemaMigrationLock = new(1, 1);

    #region Private Fields

    /// <summary>
    /// RecreateDatabaseConnection replaces this during retries and Dispose sets it to null. Members
    /// use it through the null-forgiving operator.
    /// </summary>
    private SQLiteAsyncConnection? database;
    private readonly string databasePath;
    /// <summary>
    /// Per-instance flag, set only after every setup step succeeds.
    /// </summary>
    private bool isInitialized = false;

    #endregion

    #region Constructor

    /// <summary>
    /// Points at the shared database file in the user's local application data folder.
    /// </summary>
    public DLTDataService()
    {
        // Use the shared database path
        databasePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "EvveRa.db3"
        );

        database = new SQLiteAsyncConnection(databasePath);
    }

    /// <summary>
    /// Tests use a database file they own.
    /// </summary>
    internal DLTDataService(string databasePath)
    {
        this.databasePath = databasePath;
        database = new SQLiteAsyncConnection(databasePath);
    }

    /// <summary>
    /// Initializes the DLT database tables
    /// </summary>
    private async Task InitializeAsync()
    {
        if (isInitialized)
        {
            return;
        }

        // The busy timeout is set first so the schema queries wait on locks. Migration runs before
        // CreateTableAsync so that existing tables get their new columns with defaults, while
        // missing tables are created here with every column.
        try
        {
            await ConfigureConnectionBusyTimeoutAsync();
            await EnsureDLTSchemaAsync(database!);
            await database!.CreateTableAsync<DLTTestResultEntity>();
            await database.CreateTableAsync<DLTResponseEntity>();
            // Any failure leaves this false, so the whole sequence is retried on the next call.
            // The caller's later database work then fails into its own catch.
            isInitialized = true;
        }
        catch (Exception )
        {
            // Database initialization is not critical
        }
    }

    #endregion

    #region Save Methods

    /// <summary>
    /// Saves a DLT test result to the shared SQLite database
    /// </summary>
    public async Task<bool> SaveTestResultAsync(
        List<DLTScoreData> scoreData,
        double correctPercentage,
        int testDuration)
    {
        DLTTestResultEntity testResult;
        var resultSaved = false;

        try
        {
            await InitializeAsync();

            // Get current settings
            var settings = DLTSettings.Instance;

            // Takes the first row ear that is neither blank nor "Random" (case-insensitive). For
            // rows with ears "", "Random" and "Left", the test is stored as "Left".
            var preferredFromRows = scoreData
                .Select(row => row.TargetEar ?? string.Empty)
                .FirstOrDefault(ear => !string.IsNullOrWhiteSpace(ear)
                    && !string.Equals(ear, PreferredTGTEar.Random.ToString(), StringComparison.OrdinalIgnoreCase));
            if (string.IsNullOrWhiteSpace(preferredFromRows))
            {
                // When no row names a fixed ear, the ear comes from the settings' random
                // preferred-ear helper.
                preferredFromRows = settings.GetRandomPreferredTGTEar().ToString();
            }

            // Practice results take their counts from the rows and their speed and display options
            // from the current settings. NeedsCloudPush starts true so the uploader picks the row
            // up.
            testResult = new DLTTestResultEntity
            {
                TestUUID = Guid.NewGuid().ToString("D").ToUpperInvariant(),
                DateTaken = DateTime.Now,
                ScorePercentage = correctPercentage,
                TargetsPlayedInEar = scoreData.Count,
                TargetsRespondedToByUser = scoreData.Count(s => s.IsCorrect),
                TargetEar = preferredFromRows,
                SoundIntervalSeconds = settings.VoiceRate, // Store VoiceRate which corresponds to sound interval
                IsVoiceSpeedEasy = settings.IsSlowSpeed,
                TimeUsed = testDuration,
                DisplayScoreDuringTest = settings.DisplayDRTScore,
                DisplayDesiredTargetEar = settings.DisplayDesiredTGTEar,
                CreatedAt = DateTime.UtcNow,
                NeedsCloudPush = true,
                TrainingMode = "practice",
                HasFullModeData = false,
                FullModeDataJson = null
            };

            // The lambda reads the database field on each attempt. After
            // RecreateDatabaseConnection swaps in a new connection, the retry uses it.
            await ExecuteWithSQLiteRetryAsync(
                () => database!.InsertAsync(testResult),
                "insert DLT test result",
                beforeRetry: RecreateDatabaseConnection);

            // Save individual responses
            foreach (var row in scoreData)
            {
                // SessionIndex is clamped to at least 1, matching the column default, so a row
                // with 0 is stored as 1.
                var responseEntity = new DLTResponseEntity
                {
                    TestUUID = testResult.TestUUID,
                    QuestionNumber = row.QuestionNumber,
                    SessionIndex = Math.Max(1, row.SessionIndex),
                    TargetEar = row.TargetEar,
                    SelectedEar = row.SelectedEar,
                    IsCorrect = row.IsCorrect,
                    ResponseTime = row.ResponseTime,
                    TargetNumber = row.TargetNumber,
                    DistractorNumber = row.DistractorNumber,
                    Timestamp = row.Timestamp,
                    Notes = row.Notes
                };

                await ExecuteWithSQLiteRetryAsync(
                    () => database!.InsertAsync(responseEntity),
                    "insert DLT response",
                    beforeRetry: RecreateDatabaseConnection);
            }

            resultSaved = true;
        }
        catch (Exception )
        {
            // A failure after retries, including one partway through the responses, returns false
            // and skips the upload and sync steps.
            return false;
        }

        // Upload and sync each run in their own try block, so once the rows are saved their
        // failures never change the returned value.
        try
        {
            // Negative response times are left out of the average. Times 0.8, 1.2 and -1 give 1.0,
            // and with no non-negative times the average is 0.
            var responseTimes = scoreData
                .Where(s => s.ResponseTime >= 0f)
                .ToList();

            // The TestUUID string was built from a Guid, so Guid.Parse reads it back.
            var completedTestData = new CompletedTestData
            {
                TestUUID = Guid.Parse(testResult.TestUUID!),
                Subject = TestSubject.PBM,
                DateTaken = testResult.DateTaken,
                QuestionsAnswered = testResult.TargetsPlayedInEar,
                QuestionsCorrect = testResult.TargetsRespondedToByUser,
                TimeUsed = testResult.TimeUsed,
                AverageTimeToAnswerQuestions = responseTimes.Any()
                    ? responseTimes.Average(s => s.ResponseTime)
                    : 0f
            };
            
            completedTestData.UploadToFirebaseAsync();
        }
        catch (Exception)
        {
        }

        try
        {
            // Records the save under the "dlt" key with the same TestUUID the rows carry.
            ProgressSyncManager.Instance.RecordSimulatorSavedAsync("dlt", testResult.TestUUID);
        }
        catch (Exception)
        {
        }

        return resultSaved;
    }

    /// <summary>
    /// Saves a completed Full Mode session as a single DLTTestResult row with embedded JSON.
    /// The fullData collection contains one DLTScoreData entry per trial that was answered.
    /// </summary>
    public async Task<bool> SaveFullModeResultAsync(DLTFullModeData fullData)
    {
        // Null data, or data with no score rows, returns false before the database is touched.
        if (fullData == null)
            return false;

        var allRows = fullData.AllScoreRows;
        if (allRows == null || allRows.Count == 0)
            return false;

        DLTTestResultEntity testResult;
        var resultSaved = false;

        try
        {
            await InitializeAsync();

            // A non-empty SessionId is reused as the TestUUID in the same upper-case "D" format,
            // so the stored rows carry the session's identifier. An empty Guid gets a fresh one
            // instead.
            var uuid = fullData.SessionId == Guid.Empty
                ? Guid.NewGuid().ToString("D").ToUpperInvariant()
                : fullData.SessionId.ToString("D").ToUpperInvariant();
            var correctCount = allRows.Count(s => s.IsCorrect);

            // Full Mode rows use fixed values for interval, speed, the 180-second time and the
            // display flags instead of settings. The score is taken as the session reports it, and
            // the session's JSON is embedded with HasFullModeData set.
            testResult = new DLTTestResultEntity
            {
                TestUUID                  = uuid,
                DateTaken                 = DateTime.Now,
                ScorePercentage           = fullData.SessionTotalScore,
                TargetsPlayedInEar        = allRows.Count,
                TargetsRespondedToByUser  = correctCount,
                TargetEar                 = fullData.FirstEar.ToString(),
                SoundIntervalSeconds      = 0.1,
                IsVoiceSpeedEasy          = false,
                TimeUsed                  = 180,
                DisplayScoreDuringTest    = false,
                DisplayDesiredTargetEar   = false,
                CreatedAt                 = DateTime.UtcNow,
                NeedsCloudPush            = true,
                TrainingMode              = "full",
                HasFullModeData           = true,
                FullModeDataJson          = fullData.BuildFullModeDataJson()
            };

            await ExecuteWithSQLiteRetryAsync(
                () => database!.InsertAsync(testResult),
                "insert DLT full-mode test result",
                beforeRetry: RecreateDatabaseConnection);

            // Writes one response row per answered trial, each linked by the same TestUUID and
            // clamped to SessionIndex 1 or more.
            foreach (var row in allRows)
            {
                var responseEntity = new DLTResponseEntity
                {
                    TestUUID       = testResult.TestUUID,
                    QuestionNumber = row.QuestionNumber,
                    SessionIndex   = Math.Max(1, row.SessionIndex),
                    TargetEar      = row.TargetEar,
                    SelectedEar    = row.SelectedEar,
                    IsCorrect      = row.IsCorrect,
                    ResponseTime   = row.ResponseTime,
                    TargetNumber   = row.TargetNumber,
                    DistractorNumber = row.DistractorNumber,
                    Timestamp      = row.Timestamp,
                    Notes          = row.Notes
                };

                await ExecuteWithSQLiteRetryAsync(
                    () => database!.InsertAsync(responseEntity),
                    "insert DLT full-mode response",
                    beforeRetry: RecreateDatabaseConnection);
            }

            resultSaved = true;
        }
        catch (Exception)
        {
            return false;
        }

        try
        {
            // Uses the same averaging rule as practice saves: only non-negative response times
            // count.
            var responseTimes = allRows.Where(s => s.ResponseTime >= 0f).ToList();
            new CompletedTestData
            {
                TestUUID                   = Guid.Parse(testResult.TestUUID!),
                Subject                    = TestSubject.PBM,
                DateTaken                  = testResult.DateTaken,
                QuestionsAnswered          = testResult.TargetsPlayedInEar,
                QuestionsCorrect           = testResult.TargetsRespondedToByUser,
                TimeUsed                   = testResult.TimeUsed,
                AverageTimeToAnswerQuestions = responseTimes.Any()
                    ? responseTimes.Average(s => s.ResponseTime) : 0f
            }.UploadToFirebaseAsync();
        }
        catch (Exception)
        {
        }

        try
        {
            ProgressSyncManager.Instance.RecordSimulatorSavedAsync("dlt", testResult.TestUUID);
        }
        catch (Exception)
        {
        }

        return resultSaved;
    }

    /// <summary>
    /// Re-inits the database connection after a SQLite lock timeout so the next retry starts fresh.
    /// </summary>
    private void RecreateDatabaseConnection()
    {
        try
        {
            // Replacing the field lets pending retry lambdas pick up the new connection. Errors
            // are swallowed so a failed swap does not end the retry loop.
            database = new SQLiteAsyncConnection(databasePath);
            _ = ConfigureConnectionBusyTimeoutAsync();
        }
        catch
        {
        }
    }

    private async Task ConfigureConnectionBusyTimeoutAsync()
    {
        // Makes SQLite wait up to 5000 ms for a lock before reporting busy.
        await database!.ExecuteScalarAsync<int>("PRAGMA busy_timeout = 5000;");
    }

    private static async Task ExecuteWithSQLiteRetryAsync(
        Func<Task> operation,
        string operationName,
        Action? beforeRetry = null)
    {
        Exception? lastException = null;
        // The attempt counter runs from 0 to 3, giving four tries. The filter catches only
        // transient errors while a delay remains, so a non-transient error, or a transient one on
        // the last try, propagates to the caller.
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
                // The connection is recreated before the wait, which gives the new connection's
                // timeout setup the delay to run.
                beforeRetry?.Invoke();
                await Task.Delay(delayMs);
            }
        }

        throw lastException ?? new InvalidOperationException($"SQLite operation failed after retries: {operationName}");
    }

    private static bool IsTransientSQLiteError(Exception ex)
    {
        // SQLite Busy and Locked result codes count as transient.
        if (ex is SQLiteException sqliteEx && (sqliteEx.Result == SQLite3.Result.Busy || sqliteEx.Result == SQLite3.Result.Locked))
        {
            return true;
        }

        // Any other exception is also treated as transient if its message contains "locked",
        // "busy", "unopened" or "database not open" (case-insensitive).
        var message = ex.Message ?? string.Empty;
        return message.IndexOf("database is locked", StringComparison.OrdinalIgnoreCase) >= 0 ||
               message.IndexOf("database is busy", StringComparison.OrdinalIgnoreCase) >= 0 ||
               message.IndexOf("cannot create commands from unopened database", StringComparison.OrdinalIgnoreCase) >= 0 ||
               message.IndexOf("database not open", StringComparison.OrdinalIgnoreCase) >= 0 ||
               message.IndexOf("unopened", StringComparison.OrdinalIgnoreCase) >= 0 ||
               message.IndexOf("locked", StringComparison.OrdinalIgnoreCase) >= 0 ||
               message.IndexOf("busy", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Migrates DLT test and response tables so push tracking and question index columns always exist.
    /// </summary>
    public static async Task EnsureDLTSchemaAsync(SQLiteAsyncConnection connection)
    {
        // Returns early without taking the lock once verified. The flag is checked again under the
        // lock because another caller may have finished in the meantime.
        if (connection == null || DltSchemaVerified)
        {
            return;
        }

        await SchemaMigrationLock.WaitAsync();
        try
        {
            if (DltSchemaVerified)
            {
                return;
            }

            await EnsureDLTTestResultSchemaAsync(connection);
            await EnsureDLTResponseSchemaAsync(connection);
            // Errors are swallowed, so the flag stays false and InitializeAsync goes on to
            // CreateTableAsync.
            DltSchemaVerified = true;
        }
        catch (Exception)
        {
        }
        finally
        {
            SchemaMigrationLock.Release();
        }
    }

    private static async Task EnsureDLTTestResultSchemaAsync(SQLiteAsyncConnection connection)
    {
        // A missing table needs no migration, because it is created with every column afterwards.
        if (!await TableExistsAsync(connection, "DLTTestResults"))
        {
            return;
        }

        var existingColumns = await LoadColumnNamesAsync(connection, "DLTTestResults");
        // A table without NeedsCloudPush predates push tracking.
        var isLegacyTable = !existingColumns.Contains("NeedsCloudPush");

        await EnsureColumnIfMissingAsync(
            connection,
            existingColumns,
            "DLTTestResults",
            "NeedsCloudPush",
            "INTEGER NOT NULL DEFAULT 0");
        await EnsureColumnIfMissingAsync(
            connection,
            existingColumns,
            "DLTTestResults",
            "CloudModifiedAtUtc",
            "TEXT");
        await EnsureColumnIfMissingAsync(
            connection,
            existingColumns,
            "DLTTestResults",
            "TrainingMode",
            "TEXT");
        await EnsureColumnIfMissingAsync(
            connection,
            existingColumns,
            "DLTTestResults",
            "HasFullModeData",
            "INTEGER NOT NULL DEFAULT 0");
        await EnsureColumnIfMissingAsync(
            connection,
            existingColumns,
            "DLTTestResults",
            "FullModeDataJson",
            "TEXT");

        // Rows in a legacy table got the default 0 when the column was added. They are flagged
        // here so the uploader sends them too.
        if (isLegacyTable)
        {
            await connection.ExecuteAsync("UPDATE DLTTestResults SET NeedsCloudPush = 1");
        }
    }

    private static async Task EnsureDLTResponseSchemaAsync(SQLiteAsyncConnection connection)
    {
        if (!await TableExistsAsync(connection, "DLTResponses"))
        {
            return;
        }

        var existingColumns = await LoadColumnNamesAsync(connection, "DLTResponses");

        // Older response rows receive SessionIndex 1, the same value that saves clamp to.
        await EnsureColumnIfMissingAsync(
            connection,
            existingColumns,
            "DLTResponses",
            "SessionIndex",
            "INTEGER NOT NULL DEFAULT 1");
    }

    private static async Task<bool> TableExistsAsync(SQLiteAsyncConnection connection, string tableName)
    {
        // Counts the sqlite_master entries of type table with that name, with the name bound as a
        // parameter.
        var rows = await connection.ExecuteScalarAsync<int>(
            "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = ?",
            tableName);
        return rows > 0;
    }

    private static async Task<HashSet<string>> LoadColumnNamesAsync(SQLiteAsyncConnection connection, string tableName)
    {
        var columns = await connection.QueryAsync<DLTTableInfoRow>($"PRAGMA table_info({tableName})");
        return columns
            .Select(row => row.name)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    private static async Task EnsureColumnIfMissingAsync(
        SQLiteAsyncConnection connection,
        HashSet<string> existingColumns,
        string tableName,
        string columnName,
        string sqlType)
    {
        if (existingColumns.Contains(columnName))
        {
            return;
        }

        // Table, column and type are interpolated into the SQL text. The callers here pass fixed
        // literals.
        await connection.ExecuteAsync($"ALTER TABLE {tableName} ADD COLUMN {columnName} {sqlType}");
        // Recording the column means a repeated call for it in the same pass issues no second
        // ALTER.
        existingColumns.Add(columnName);
    }

    private sealed class DLTTableInfoRow
    {
        public string name { get; set; } = string.Empty;
    }

    #endregion

    #region Database Query Methods

    /// <summary>
    /// Returns DLT rows awaiting bulk upload to <c>TestResults/{installId}/DLT/tests.csv</c>.
    /// Does not perform any network I/O.
    /// </summary>
    public async Task<List<DLTTestResultEntity>> GetPendingCloudPushTestResultsAsync()
    {
        try
        {
            await InitializeAsync();
            // Returns rows newest first. Any error returns an empty list, which looks the same as
            // nothing pending.
            return await database!.Table<DLTTestResultEntity>()
                .Where(row => row.NeedsCloudPush)
                .OrderByDescending(r => r.DateTaken)
                .ToListAsync();
        }
        catch (Exception )
        {
            return new List<DLTTestResultEntity>();
        }
    }

    /// <summary>Clears <see cref="DLTTestResultEntity.NeedsCloudPush"/> after a successful Firebase CSV upload.</summary>
    public async Task MarkCloudPushCompleteAsync(IEnumerable<string> testUuids)
    {
        if (testUuids == null)
        {
            return;
        }

        // IDs are trimmed and upper-cased to match the stored form, so " abc " and "ABC" collapse
        // to one entry. Blank entries are dropped, and an empty result returns without touching
        // the database.
        var normalizedIds = testUuids
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(id => id.Trim().ToUpperInvariant())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (normalizedIds.Count == 0)
        {
            return;
        }

        try
        {
            await InitializeAsync();

            // Every result row is loaded and matched in memory, ignoring case. Each match is then
            // updated separately through the retry helper.
            var rows = await database!.Table<DLTTestResultEntity>().ToListAsync();
            foreach (var row in rows)
            {
                if (!normalizedIds.Contains(row.TestUUID, StringComparer.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Errors are swallowed, and rows updated before a failure keep their cleared flag.
                row.NeedsCloudPush = false;
                await ExecuteWithSQLiteRetryAsync(
                    () => database!.UpdateAsync(row),
                    "mark DLT cloud push complete",
                    beforeRetry: RecreateDatabaseConnection);
            }
        }
        catch (Exception )
        {
        }
    }

    /// <summary>
    /// Retrieves all DLT test results from the database
    /// </summary>
    public async Task<List<DLTTestResultEntity>> GetAllTestResultsAsync()
    {
        try
        {
            await InitializeAsync();
            // Returns every result newest first, or an empty list on error.
            return await database!.Table<DLTTestResultEntity>()
                .OrderByDescending(r => r.DateTaken)
                .ToListAsync();
        }
        catch (Exception )
        {
            return new List<DLTTestResultEntity>();
        }
    }

    /// <summary>
    /// Retrieves the responses recorded for a test
    /// </summary>
    public async Task<List<DLTResponseEntity>> GetResponsesForTestAsync(string testUUID)
    {
        try
        {
            await InitializeAsync();
            // The filter is an SQL equality, which is case-sensitive under SQLite's default
            // collation, so pass the ID in its stored upper-case form. Rows come back ordered by
            // question number.
            return await database!.Table<DLTResponseEntity>()
                .Where(r => r.TestUUID == testUUID)
                .OrderBy(r => r.QuestionNumber)
                .ToListAsync();
        }
        catch (Exception )
        {
            return new List<DLTResponseEntity>();
        }
    }

    /// <summary>
    /// Gets test statistics for the last N tests
    /// </summary>
    public async Task<DLTTestStatistics> GetTestStatisticsAsync(int lastNTests = 10)
    {
        try
        {
            await InitializeAsync();
            // Takes the lastNTests most recent results by DateTaken. If there are none, a zeroed
            // statistics object is returned.
            var recentTests = await database!.Table<DLTTestResultEntity>()
                .OrderByDescending(r => r.DateTaken)
                .Take(lastNTests)
                .ToListAsync();

            if (recentTests.Count == 0)
            {
                return new DLTTestStatistics();
            }

            // TotalCorrectResponses is rebuilt from each score percentage and truncated per test.
            // For example, 12 targets at 75% give 9, and 7 targets at 50% give 3 (3.5 truncated).
            return new DLTTestStatistics
            {
                TotalTests = recentTests.Count,
                AverageScore = recentTests.Average(r => r.ScorePercentage),
                BestScore = recentTests.Max(r => r.ScorePercentage),
                TotalTargetsPresented = recentTests.Sum(r => r.TargetsPlayedInEar),
                TotalCorrectResponses = recentTests.Sum(r => (int)((r.TargetsPlayedInEar) * r.ScorePercentage / 100.0))
            };
        }
        catch (Exception )
        {
            return new DLTTestStatistics();
        }
    }

    /// <summary>
    /// Clears all DLT test data from the database (for testing/reset purposes)
    /// </summary>
    public async Task<bool> ClearAllDataAsync()
    {
        try
        {
            await InitializeAsync();
            // Results are deleted before responses. A failure on the second step leaves the first
            // already cleared and returns false.
            await database!.DeleteAllAsync<DLTTestResultEntity>();
            await database!.DeleteAllAsync<DLTResponseEntity>();
            return true;
        }
        catch (Exception )
        {
            return false;
        }
    }

    #endregion

    #region Disposal

    public void Dispose()
    {
        try
        {
            // Only drops this instance's reference to the connection.
            database = null;
        }
        catch (Exception )
        {
        }
    }

    #endregion
}
