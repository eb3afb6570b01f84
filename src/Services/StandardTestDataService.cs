/*
 * Stores practice-test results in a local SQLite table, reads them back as CompletedTestData, and
 * runs diagnostic checks and logging over stored rows. Every public data method first awaits
 * InitializeAsync, which sets a busy timeout, creates both tables and adds any missing result
 * columns. Static semaphores and volatile flags make the table and schema work happen once per
 * process. Most database calls go through ExecuteWithSQLiteRetryAsync, which retries lock and busy
 * failures on a fixed delay schedule and swaps in a fresh connection before each retry.
 * SaveTestResultAsync builds a row from a TestQuestionBankManager, inserts it, then either
 * completes a full run or starts a cloud upload and a sync signal.
 */
using SQLite;
using System;
using System.Text.Json;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QuadeLia.Models;

namespace QuadeLia.Services;

/// <summary>
/// Standardized data service for consistent test result persistence across all test engines
/// </summary>
public class StandardTestDataService : IDisposable
{
    /// <summary>
    /// Nullable because RecreateDatabaseConnection replaces it and Dispose clears it. Lambdas
    /// passed to the retry helper read this field each time they run, so a retry after reconnection
    /// uses the new connection, not the one captured when the lambda was built.
    /// </summary>
    private SQLiteAsyncConnection?
    database;
    /// <summary>
    /// Kept so RecreateDatabaseConnection can reopen the same file.
    /// </summary>
    private readonly string databasePath;
    /// <summary>
    /// Per-instance flag. The static flags below record process-wide work, so a new instance still
    /// runs the busy-timeout step once on its own connection but can skip table creation.
    /// </summary>
    private bool isInitialized = false;

    /// <summary>Stable lock target shared by all StandardTestDataService instances.</summary>
    private static readonly SemaphoreSlim _schemaMigrationLock = new(1, 1);
    /// <summary>
    /// Static, so initialization is serialized across all instances; InitializeAsync checks
    /// isInitialized again after taking it to avoid repeating work that another caller on this
    /// instance just finished.
    /// </summary>
    private static readonly SemaphoreSlim _initializationLock = new(1, 1);
    /// <summary>
    /// Volatile so the unlocked fast-path reads see a true written by another thread. It is set
    /// only after the column migration succeeds.
    /// </summary>
    private static volatile bool _standardTestSchemaVerified = false;
    /// <summary>
    /// Set only after both tables exist and the schema check passed; later instances use it to skip
    /// straight to ready.
    /// </summary>
    private static volatile bool _standardTestTablesReady = false;

    // Retry policy for transient SQLite contention.
    private static readonly int[] _sqliteRetryDelaysMs = new[] { 80, 160, 320 };
    /// <summary>
    /// Called only by MarkRecentTestsAsFullASTBAsync. SaveTestResultAsync signals
    /// ProgressSyncManager directly and does not go through this delegate.
    /// </summary>
    private readonly Func<string, Task> _recordAcademicTestChanged;

    /// <summary>
    /// Uses the default database file under the local application data folder.
    /// </summary>
    public StandardTestDataService()
        : this(System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "EvveRa.db3"))
    {
    }

    /// <summary>
    /// Lets a caller supply another database file and its own change callback. A null callback
    /// falls back to forwarding the test id to ProgressSyncManager.
    /// </summary>
    internal StandardTestDataService(
        string databasePath,
        Func<string, Task>? recordAcademicTestChanged = null)
    {
        this.databasePath = databasePath;
        _recordAcademicTestChanged = recordAcademicTestChanged ??
            (testUuid => ProgressSyncManager.Instance.RecordAcademicTestSavedAsync(testUuid));
        // The second argument is sqlite-net's storeDateTimeAsTicks, so DateTime properties such as
        // DateTaken are written as ticks. RecreateDatabaseConnection passes the same value so rows
        // written after a retry are stored the same way.
        database = new SQLiteAsyncConnection(databasePath, true);
    }

    /// <summary>
    /// Initialize the database and create tables
    /// </summary>
    private async Task InitializeAsync()
    {
        // Unlocked fast path; the flag is re-checked under the lock below.
        if (isInitialized)
            return;

        // Waiting here means a concurrent caller that got the lock first may finish the whole
        // setup, which the re-check then detects.
        await _initializationLock.WaitAsync();
        try
        {
            if (isInitialized)
                return;

        // 1️⃣ Set busy timeout for ALL execution (even when test tables already exist)
        await ExecuteWithSQLiteRetryAsync(
            async () => await database!.ExecuteScalarAsync<int>("PRAGMA busy_timeout = 5000;"),
            "standard test busy timeout configuration",
            beforeRetry: RecreateDatabaseConnection);

        // The busy timeout above is set on this connection every time, but the table and column
        // work is skipped once any instance has completed it in this process.
        if (_standardTestTablesReady)
        {
            isInitialized = true;
            return;
        }

        // 2️⃣ Create tables
        await ExecuteWithSQLiteRetryAsync(
            async () => await database!.CreateTableAsync<StandardTestResultEntity>(),
            "create StandardTestResults table",
            beforeRetry: RecreateDatabaseConnection);

        // Created after the results table. Only the results table goes through the column
        // migration that follows.
        await ExecuteWithSQLiteRetryAsync(
            async () => await database!.CreateTableAsync<StandardTestQuestionEntity>(),
            "create StandardTestQuestions table",
            beforeRetry: RecreateDatabaseConnection);

        // 3️⃣ Validate/migrate schema (single-flight per process to avoid parallel migration contention)
        await EnsureStandardTestResultSchemaInitializedOnceAsync();

        // Both flags are set only after every step succeeded. If anything throws, they stay false
        // and the next call repeats the whole sequence.
        _standardTestTablesReady = true;
        isInitialized = true;
        }
        catch (Exception)
        {
            throw;
        }
        finally
        {
            // Released in finally so a failed initialization doesn't leave later callers waiting
            // forever.
            _initializationLock.Release();
        }
    }

    /// <summary>
    /// Called only from InitializeAsync while _initializationLock is held, so the two locks are
    /// always taken in the same order. The separate lock and flag still make the migration
    /// single-flight on their own.
    /// </summary>
    private async Task EnsureStandardTestResultSchemaInitializedOnceAsync()
    {
        if (_standardTestSchemaVerified)
            return;

        await _schemaMigrationLock.WaitAsync();
        try
        {
            if (_standardTestSchemaVerified)
                return;

            // The whole migration is retried, not single columns. Each attempt reloads the column
            // list, so columns added before a transient failure are seen as present and aren't
            // added again.
            await ExecuteWithSQLiteRetryAsync(
                EnsureStandardTestResultSchemaAsync,
                "standard test schema migration",
                beforeRetry: RecreateDatabaseConnection);

            // Set only after every column check passed; a failure leaves it false so the next
            // initialization tries again.
            _standardTestSchemaVerified = true;
            System.Diagnostics.Debug.WriteLine("[StandardTestDataService] Schema verified once for this process");
        }
        finally
        {
            _schemaMigrationLock.Release();
        }
    }

    /// <summary>
    /// Brings an existing results table up to the columns this service reads and writes. Each
    /// column is added by its own ALTER TABLE. In SQLite a column added as NOT NULL must have a
    /// non-null default, which is why those columns carry one.
    /// </summary>
    private async Task EnsureStandardTestResultSchemaAsync()
    {
        var existingColumns = await LoadColumnNamesAsync("StandardTestResults");
        // Plain TEXT columns with no default stay NULL in older rows. ConvertToCompletedTestData
        // maps null text fields to empty strings or falls back where needed.
        await EnsureColumnIfMissingAsync(existingColumns, "StandardTestResults", "TestUUID", "TEXT");
        await EnsureColumnIfMissingAsync(existingColumns, "StandardTestResults", "SharedUUID", "TEXT NOT NULL DEFAULT ''");
        await EnsureColumnIfMissingAsync(existingColumns, "StandardTestResults", "DateTaken", "TEXT");
        await EnsureColumnIfMissingAsync(existingColumns, "StandardTestResults", "Subject", "TEXT");
        await EnsureColumnIfMissingAsync(existingColumns, "StandardTestResults", "IsFullASTB", "INTEGER NOT NULL DEFAULT 0");
        await EnsureColumnIfMissingAsync(existingColumns, "StandardTestResults", "IsFullOAR", "INTEGER NOT NULL DEFAULT 0");
        // The -1 default matches what SaveTestResultAsync writes for rows that aren't part of a
        // full run, so old and new non-run rows look the same.
        await EnsureColumnIfMissingAsync(existingColumns, "StandardTestResults", "FullRunComponentIndex", "INTEGER NOT NULL DEFAULT -1");
        await EnsureColumnIfMissingAsync(existingColumns, "StandardTestResults", "FullRunPresetKey", "TEXT NOT NULL DEFAULT ''");
        await EnsureColumnIfMissingAsync(existingColumns, "StandardTestResults", "QuestionsAnswered", "INTEGER NOT NULL DEFAULT 0");
        await EnsureColumnIfMissingAsync(existingColumns, "StandardTestResults", "QuestionsCorrect", "INTEGER NOT NULL DEFAULT 0");
        await EnsureColumnIfMissingAsync(existingColumns, "StandardTestResults", "TimeUsed", "REAL NOT NULL DEFAULT 0");
        await EnsureColumnIfMissingAsync(existingColumns, "StandardTestResults", "AverageTimePerQuestion", "REAL NOT NULL DEFAULT 0");
        await EnsureColumnIfMissingAsync(existingColumns, "StandardTestResults", "EasyCorrect", "INTEGER NOT NULL DEFAULT 0");
        await EnsureColumnIfMissingAsync(existingColumns, "StandardTestResults", "EasyIncorrect", "INTEGER NOT NULL DEFAULT 0");
        await EnsureColumnIfMissingAsync(existingColumns, "StandardTestResults", "ModerateCorrect", "INTEGER NOT NULL DEFAULT 0");
        await EnsureColumnIfMissingAsync(existingColumns, "StandardTestResults", "ModerateIncorrect", "INTEGER NOT NULL DEFAULT 0");
        await EnsureColumnIfMissingAsync(existingColumns, "StandardTestResults", "HardCorrect", "INTEGER NOT NULL DEFAULT 0");
        await EnsureColumnIfMissingAsync(existingColumns, "StandardTestResults", "HardIncorrect", "INTEGER NOT NULL DEFAULT 0");
        await EnsureColumnIfMissingAsync(existingColumns, "StandardTestResults", "VeryHardCorrect", "INTEGER NOT NULL DEFAULT 0");
        await EnsureColumnIfMissingAsync(existingColumns, "StandardTestResults", "VeryHardIncorrect", "INTEGER NOT NULL DEFAULT 0");
        // The '[]' default parses to an empty list in ConvertToCompletedTestData, so older rows
        // read back with no hashes instead of failing.
        await EnsureColumnIfMissingAsync(existingColumns, "StandardTestResults", "CorrectQuestionHashes", "TEXT NOT NULL DEFAULT '[]'");
        await EnsureColumnIfMissingAsync(existingColumns, "StandardTestResults", "IncorrectQuestionHashes", "TEXT NOT NULL DEFAULT '[]'");
        await EnsureColumnIfMissingAsync(existingColumns, "StandardTestResults", "CreatedAt", "TEXT");
        await EnsureColumnIfMissingAsync(existingColumns, "StandardTestResults", "SyncOrigin", "TEXT");
    }

    /// <summary>
    /// The set is case-insensitive, so an existing "testuuid" column counts as TestUUID. Adding the
    /// name after the ALTER means a repeated name in the same pass isn't altered twice. Table and
    /// column names go into the statement text as given, since identifiers can't be bound as
    /// parameters; the shown calls pass only literals.
    /// </summary>
    private async Task EnsureColumnIfMissingAsync(
        HashSet<string> existingColumns,
        string tableName,
        string columnName,
        string sqlType)
    {
        if (existingColumns.Contains(columnName))
            return;

        await database!.ExecuteAsync($"ALTER TABLE {tableName} ADD COLUMN {columnName} {sqlType}");
        existingColumns.Add(columnName);
        System.Diagnostics.Debug.WriteLine($"[StandardTestDataService] Added missing column {tableName}.{columnName} ({sqlType})");
    }

    private async Task<HashSet<string>> LoadColumnNamesAsync(string tableName)
    {
        var rows = await database!.QueryAsync<TableInfoRow>("PRAGMA table_info(" + tableName + ")");
        return new HashSet<string>(rows.Select(r => r.name ?? string.Empty), StringComparer.OrdinalIgnoreCase);
    }

    private sealed class TableInfoRow
    {
        public string name { get; set; } = string.Empty;
    }

    /// <summary>
    /// Passed as beforeRetry, so each retry runs on a fresh connection to the same file with the
    /// same ticks setting.
    /// </summary>
    private void RecreateDatabaseConnection()
    {
        database = new SQLiteAsyncConnection(databasePath, true);
    }

    /// <summary>
    /// Save a standardized test result with proper hash tracking
    /// This replaces all previous saving methods and ensures consistency
    /// </summary>
    public async Task<bool> SaveTestResultAsync(
        TestQuestionBankManager testManager,
        bool isFullASTB = false,
        string? sharedUUID = null,
        bool isFullOAR = false,
        int fullRunComponentIndex = -1,
        string? fullRunPresetKey = null,
        string? attemptId = null,
        string? runCode = null)
    {
        // Declared outside the try so the run-completion and upload steps after the catch can use
        // them.
        StandardTestResultEntity testResult;
        CompletedTestData completedTestData;
        try
        {
            await InitializeAsync();

            // Id choice, for example: attemptId " ab12 " gives "AB12". Without an attemptId, an
            // OAR full run always gets a new Guid even when sharedUUID is given. Other saves use
            // sharedUUID if it is non-empty, or else a new Guid. So a full ASTB section saved with
            // sharedUUID "S" and no attemptId gets TestUUID "S" and SharedUUID "S".
            var testUUID = !string.IsNullOrWhiteSpace(attemptId)
                ? attemptId.Trim().ToUpperInvariant()
                : isFullOAR
                    ? Guid.NewGuid().ToString()
                    : (!string.IsNullOrEmpty(sharedUUID) ? sharedUUID : Guid.NewGuid().ToString());
            // A run member is any save with an attemptId. That one flag picks the insert route and
            // the completion route below.
            var isRunMember = !string.IsNullOrWhiteSpace(attemptId);

            // Extract question hashes from the test manager
            var correctHashes = testManager.QuestionsAnsweredCorrectly.Select(q => q.TestQuestionID).ToList();
            // Stored hashes are the questions' TestQuestionID values, in the order the manager
            // lists them.
            var incorrectHashes = testManager.QuestionsAnsweredIncorrectly.Select(q => q.TestQuestionID).ToList();

            // Check for hash conflicts and resolve them
            var overlap = correctHashes.Intersect(incorrectHashes).ToList();
            // A question id in both lists is kept only as correct. For example, correct [a,b] and
            // incorrect [b,c] store incorrect as [c]. The count fields below are copied from
            // testManager unchanged, so only the stored lists are deduplicated.
            if (overlap.Any())
            {
                System.Diagnostics.Debug.WriteLine($"[StandardTestDataService] ⚠️ HASH CONFLICT DETECTED! {overlap.Count} hashes appear in both lists:");
                foreach (var hash in overlap.Take(3))
                {
                    System.Diagnostics.Debug.WriteLine($"[StandardTestDataService]   Conflicted hash: {hash}");
                }

                // Resolve conflicts by removing from incorrect list (prioritize correct answers)
                incorrectHashes = incorrectHashes.Where(h => !correctHashes.Contains(h)).ToList();
                System.Diagnostics.Debug.WriteLine($"[StandardTestDataService] ✅ Resolved conflicts by removing overlapping hashes from incorrect list");
            }

            // Log detailed information about the test
            await LogHashesDetailed(
                testManager.TestSubject,
                correctHashes,
                incorrectHashes,
                testManager.QuestionsAnsweredCorrectly,
                testManager.QuestionsAnsweredIncorrectly);

            // SharedUUID is empty unless this is a full ASTB or OAR section, where it falls back
            // to the section's own TestUUID. FullRunComponentIndex and FullRunPresetKey are reset
            // to -1 and empty outside full runs. DateTaken is local time, which the one-hour
            // cutoff in MarkRecentTestsAsFullASTBAsync relies on, while CreatedAt is UTC. Times
            // are stored in seconds.
            testResult = new StandardTestResultEntity
            {
                TestUUID = testUUID,
                SharedUUID = isFullASTB || isFullOAR
                    ? (!string.IsNullOrWhiteSpace(sharedUUID) ? sharedUUID! : testUUID)
                    : string.Empty,
                DateTaken = DateTime.Now,
                Subject = testManager.TestSubject.ToString(),
                IsFullASTB = isFullASTB,
                IsFullOAR = isFullOAR,
                SyncOrigin = "Windows",
                FullRunComponentIndex = isFullASTB || isFullOAR ? fullRunComponentIndex : -1,
                FullRunPresetKey = isFullASTB || isFullOAR ? (fullRunPresetKey ?? string.Empty) : string.Empty,

                QuestionsAnswered = testManager.QuestionsAnswered,
                QuestionsCorrect = testManager.QuestionsCorrect,
                TimeUsed = testManager.TimeUsed.TotalSeconds,
                AverageTimePerQuestion = testManager.AverageTimePerQuestion.TotalSeconds,

                EasyCorrect = testManager.EasyCorrect,
                EasyIncorrect = testManager.EasyIncorrect,
                ModerateCorrect = testManager.ModerateCorrect,
                ModerateIncorrect = testManager.ModerateIncorrect,
                HardCorrect = testManager.HardCorrect,
                HardIncorrect = testManager.HardIncorrect,
                VeryHardCorrect = testManager.VeryHardCorrect,
                VeryHardIncorrect = testManager.VeryHardIncorrect,

                CorrectQuestionHashes = JsonSerializer.Serialize(correctHashes),
                IncorrectQuestionHashes = JsonSerializer.Serialize(incorrectHashes),
                CreatedAt = DateTime.UtcNow
            };

            // The branch sits inside the lambda, so each retry re-runs it on the current
            // connection. Run members are written through FullRunRecordStore with the current
            // owner uid; other results use a plain insert.
            await ExecuteWithSQLiteRetryAsync(
                async () =>
                {
                    if (isRunMember)
                    {
                        await FullRunRecordStore.Shared.InsertAcademicResultAsync(database!, FullRunHost.CurrentOwnerUid(), testResult);
                        return;
                    }
                    await database!.InsertAsync(testResult);
                },
                "insert standard test result",
                beforeRetry: RecreateDatabaseConnection);

            // Converted through the same mapper that loads use, so the completion and upload steps
            // get the shape readers see. A TestUUID that isn't Guid text, such as an upper-cased
            // attemptId, gets a new random Guid in this object while the row keeps its text.
            completedTestData = ConvertToCompletedTestData(testResult);
        }
        catch (Exception)
        {
            // Any failure up to here, including initialization or an insert that exhausted its
            // retries, returns false, and no completion, upload or signal runs.
            return false;
        }

        // Run members are completed through FullRunHost and return from inside this block, so they
        // skip the upload and signal used for other saves.
        if (!string.IsNullOrWhiteSpace(attemptId))
        {
            try
            {
                // A null wire map is turned into an exception so the catch below reports it as
                // false.
                var wireMap = ProgressSyncManager.Instance.BuildAcademicWireMapForRunRecord(completedTestData);
                if (wireMap == null)
                {
                    throw new InvalidOperationException("The saved section has no wire payload.");
                }

                var sharedRunUUID = testResult.SharedUUID;
                var resultUUID = testResult.TestUUID;
                // A null runCode is passed as an empty string. Both payloads are JSON-serialized
                // copies of the saved section.
                var completeStatus = await FullRunHost.Shared.CompleteAsync(
                    sharedRunUUID,
                    runCode ?? string.Empty,
                    resultUUID,
                    FullRunHost.ResultRefFor(runCode ?? string.Empty, resultUUID, resultUUID),
                    JsonSerializer.Serialize(completedTestData),
                    JsonSerializer.Serialize(wireMap));
                // Any non-default status counts as failure. The row is already inserted locally at
                // this point, so false here doesn't mean nothing was saved.
                if (completeStatus != default)
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        // Upload to Firestore for cross-device sync (fire-and-forget)
        try
        {
            // Not awaited. Only a synchronous throw while starting the upload is caught here, and
            // faults inside the upload are not seen by this method.
            completedTestData.UploadToFirebaseAsync();
        }
        catch (Exception ex)
        {
            // Only failures that happen while starting the upload reach here. The row is already
            // stored, so the method still returns true.
            System.Diagnostics.Debug.WriteLine($"[StandardTestDataService] Error scheduling Firestore upload: {ex.Message} (local save complete)");
        }

        // Push-signal: this section was just saved. Never awaits.
        try
        {
            // Discarded without awaiting. Guid.ToString gives lowercase hyphenated text, which can
            // differ in case or form from the TestUUID stored in the row.
            _ = ProgressSyncManager.Instance.RecordAcademicTestSavedAsync(completedTestData.TestUUID.ToString());
        }
        catch
        {
            // Signal-only — a failure here must never block or fail the local save.
        }

        // True on this path means the local insert succeeded. The upload and the signal may still
        // fail later without being seen here.
        return true;
    }

    /// <summary>
    /// Runs the operation up to one more time than there are delays, four attempts in all. If it
    /// fails busy three times, it waits 80, 160 and 320 ms. A fourth failure of any kind no longer
    /// passes the filter, so the bare catch rethrows that exception.
    /// </summary>
    private static async Task ExecuteWithSQLiteRetryAsync(
        Func<Task> operation,
        string operationName,
        Action? beforeRetry = null)
    {
        Exception? lastException = null;

        for (var attempt = 0; attempt <= _sqliteRetryDelaysMs.Length; attempt++)
        {
            try
            {
                await operation();
                return;
            }
            catch (Exception ex) when (IsTransientSQLiteError(ex) && attempt < _sqliteRetryDelaysMs.Length)
            {
                // Kept for the final throw. The filter allows this branch only while a delay
                // remains for this attempt index.
                lastException = ex;
                var delay = _sqliteRetryDelaysMs[attempt];
                System.Diagnostics.Debug.WriteLine(
                    $"[StandardTestDataService] Transient SQLite failure during {operationName} (attempt {attempt + 1}/{_sqliteRetryDelaysMs.Length + 1}): {ex.Message}. Retrying in {delay}ms.");
                // Reconnection happens before the wait, so the next attempt starts on a fresh
                // connection.
                beforeRetry?.Invoke();
                await Task.Delay(delay);
            }
            catch
            {
                // Non-transient errors, and any error on the last attempt, are rethrown at once
                // without waiting or reconnecting.
                throw;
            }
        }

        throw lastException ?? new InvalidOperationException($"SQLite operation failed after retries: {operationName}");
    }

    /// <summary>
    /// Same schedule and reconnection as the non-generic overload. With no bare catch, an exception
    /// the filter rejects simply propagates from the await.
    /// </summary>
    private static async Task<T> ExecuteWithSQLiteRetryAsync<T>(
        Func<Task<T>> operation,
        string operationName,
        Action? beforeRetry = null)
    {
        Exception? lastException = null;

        for (var attempt = 0; attempt <= _sqliteRetryDelaysMs.Length; attempt++)
        {
            try
            {
                return await operation();
            }
            catch (Exception ex) when (IsTransientSQLiteError(ex) && attempt < _sqliteRetryDelaysMs.Length)
            {
                lastException = ex;
                var delay = _sqliteRetryDelaysMs[attempt];
                System.Diagnostics.Debug.WriteLine(
                    $"[StandardTestDataService] Transient SQLite failure during {operationName} (attempt {attempt + 1}/{_sqliteRetryDelaysMs.Length + 1}): {ex.Message}. Retrying in {delay}ms.");
                beforeRetry?.Invoke();
                await Task.Delay(delay);
            }
        }

        throw lastException ?? new InvalidOperationException($"SQLite query failed after retries: {operationName}");
    }

    /// <summary>
    /// The error-code check covers SQLiteException. The message checks cover any exception type.
    /// The last two substring tests match "locked" or "busy" anywhere in the text,
    /// case-insensitively, so they include the longer phrases before them. A message that is
    /// exactly "not an error" after trimming is also treated as transient.
    /// </summary>
    private static bool IsTransientSQLiteError(Exception ex)
    {
        if (ex is SQLiteException sqliteEx)
        {
            // SQLITE_LOCKED (6) and SQLITE_BUSY (5) are transient and should be retried.
            if (sqliteEx.Result == SQLite.SQLite3.Result.Locked ||
                sqliteEx.Result == SQLite.SQLite3.Result.Busy)
            {
                return true;
            }
        }

        // A null message is treated as empty, so only the error-code check can mark it transient.
        var message = ex.Message ?? string.Empty;
        return message.IndexOf("database is locked", StringComparison.OrdinalIgnoreCase) >= 0 ||
               message.IndexOf("database is busy", StringComparison.OrdinalIgnoreCase) >= 0 ||
               message.IndexOf("cannot create commands from unopened database", StringComparison.OrdinalIgnoreCase) >= 0 ||
               message.IndexOf("database not open", StringComparison.OrdinalIgnoreCase) >= 0 ||
               message.IndexOf("unopened", StringComparison.OrdinalIgnoreCase) >= 0 ||
               string.Equals(message.Trim(), "not an error", StringComparison.OrdinalIgnoreCase) ||
               message.IndexOf("locked", StringComparison.OrdinalIgnoreCase) >= 0 ||
               message.IndexOf("busy", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Load all completed Standard Tests
    /// </summary>
    public async Task<List<CompletedTestData>> LoadCompletedTestsAsync(TestSubject? filterSubject = null, bool? isFullASTB = null)
    {
        // Any failure returns an empty list, so callers can't tell an error apart from having no
        // stored tests.
        try
        {
            await InitializeAsync();

            var results = await ExecuteWithSQLiteRetryAsync(
                async () =>
                {
                    // The query is built inside the lambda so a retry builds it again on the
                    // replacement connection.
                    var query = database!.Table<StandardTestResultEntity>();

                    // Matches the stored text against the enum name exactly. Rows stored under
                    // another spelling, which ParseStoredTestSubject would still accept on read,
                    // are not returned by this filter.
                    if (filterSubject.HasValue)
                    {
                        var subjectName = filterSubject.Value.ToString();
                        query = query.Where(t => t.Subject == subjectName);
                    }

                    if (isFullASTB.HasValue)
                    {
                        query = query.Where(t => t.IsFullASTB == isFullASTB.Value);
                    }

                    // Newest first. sqlite-net turns the Where and OrderBy chain into SQL, so the
                    // filtering runs in the database.
                    return await query.OrderByDescending(t => t.DateTaken).ToListAsync();
                },
                "load standard test results",
                beforeRetry: RecreateDatabaseConnection);
            
            return results.Select(ConvertToCompletedTestData).ToList();
        }
        catch (Exception)
        {
            return new List<CompletedTestData>();
        }
    }

    /// <summary>
    /// Convert database entity to CompletedTestData for display
    /// </summary>
    private CompletedTestData ConvertToCompletedTestData(StandardTestResultEntity entity)
    {
        // If the first list parses and the second throws, the first keeps its parsed value and the
        // second stays empty. The catch only logs.
        var correctHashes = new List<string>();
        var incorrectHashes = new List<string>();
        
        try
        {
            // A null or empty column is skipped. The migration default '[]' parses to an empty
            // list.
            if (!string.IsNullOrEmpty(entity.CorrectQuestionHashes))
            {
                correctHashes = JsonSerializer.Deserialize<List<string>>(entity.CorrectQuestionHashes) ?? new List<string>();
            }
            
            if (!string.IsNullOrEmpty(entity.IncorrectQuestionHashes))
            {
                incorrectHashes = JsonSerializer.Deserialize<List<string>>(entity.IncorrectQuestionHashes) ?? new List<string>();
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[StandardTestDataService] Error parsing hashes: {ex.Message}");
        }

        // entity.IsFullASTB only decides the fallback when the stored text isn't recognized.
        TestSubject subject = ParseStoredTestSubject(entity.Subject, entity.IsFullASTB);
        
        Guid parsedUuid;
        // Text that isn't a Guid gets a fresh random Guid on every conversion, so the same row
        // reads back with a different TestUUID each time it is loaded.
        if (!Guid.TryParse(entity.TestUUID, out parsedUuid))
        {
            parsedUuid = Guid.NewGuid();
        }

        // The four Is… flags follow the parsed subject, so a FullASTB subject sets none of them.
        // Null text fields become empty strings.
        return new CompletedTestData
        {
            TestUUID = parsedUuid,
            SharedUUID = entity.SharedUUID ?? string.Empty,
            Subject = subject,
            QuestionsAnswered = entity.QuestionsAnswered,
            QuestionsCorrect = entity.QuestionsCorrect,
            DateTaken = entity.DateTaken,
            TimeUsed = entity.TimeUsed,
            AverageTimeToAnswerQuestions = entity.AverageTimePerQuestion,
            
            EasyQuestionsCorrect = entity.EasyCorrect,
            EasyQuestionsIncorrect = entity.EasyIncorrect,
            ModerateQuestionsCorrect = entity.ModerateCorrect,
            ModerateQuestionsIncorrect = entity.ModerateIncorrect,
            HardQuestionsCorrect = entity.HardCorrect,
            HardQuestionsIncorrect = entity.HardIncorrect,
            VeryHardQuestionsCorrect = entity.VeryHardCorrect,
            VeryHardQuestionsIncorrect = entity.VeryHardIncorrect,
            
            IsMathTest = subject == TestSubject.MathKnowledgeSkills,
            IsReadingTest = subject == TestSubject.ReadingComprehension,
            IsMechanicalComp = subject == TestSubject.MechanicalComprehension,
            IsAviationNautical = subject == TestSubject.AviationNauticalInformation,
            IsFullASTB = entity.IsFullASTB,
            IsFullOAR = entity.IsFullOAR,
            FullRunComponentIndex = entity.FullRunComponentIndex,
            FullRunPresetKey = entity.FullRunPresetKey ?? string.Empty,
            SyncOrigin = entity.SyncOrigin ?? string.Empty,
            
            CorrectlyAnsweredQuestionHashes = correctHashes,
            IncorrectlyAnsweredQuestionHashes = incorrectHashes,
            SelectedSubjects = new List<string>(), // Initialize empty, will be populated when needed
            QuestionAnswerTimes = new Dictionary<string, double>() // Initialize empty for Firestore deserialization
        };
    }

    /// <summary>
    /// Maps persisted <see cref="StandardTestResultEntity.Subject"/> (usually an enum name) to <see cref="TestSubject"/>.
    /// String match is trimmed and case-insensitive via <see cref="Enum.TryParse(Type,string,bool,out object)"/>.
    /// </summary>
    private static TestSubject ParseStoredTestSubject(string? storedSubject, bool isFullAstb)
    {
        // Tries a direct, case-insensitive enum parse on the trimmed text first. Enum.TryParse
        // also accepts numeric text such as "3" and returns that numeric value whether or not it
        // is defined.
        if (!string.IsNullOrWhiteSpace(storedSubject))
        {
            var trimmed = storedSubject.Trim();
            if (Enum.TryParse<TestSubject>(trimmed, ignoreCase: true, out var direct))
                return direct;
        }

        // Falls back to a key made of lower-case letters and digits only. For example, "Mechanical
        // Comprehension Test" fails the direct parse because of its spaces and becomes
        // "mechanicalcomprehensiontest".
        var key = new string((storedSubject ?? string.Empty)
            .Trim()
            .ToLowerInvariant()
            .Where(char.IsLetterOrDigit)
            .ToArray());

        // Unrecognized, null or blank text maps to FullASTB when the row is flagged full ASTB, and
        // to MathKnowledgeSkills otherwise.
        return key switch
        {
            "mathskillstest" or "mathskills" or "mst" => TestSubject.MathKnowledgeSkills,
            "rct" or "readingcomprehensiontest" or "readingcomprehension" => TestSubject.ReadingComprehension,
            "mct" or "mechanicalcomprehensiontest" or "mechanicalcomprehension" => TestSubject.MechanicalComprehension,
            "aviationandnauticalinformationtest" or "aviationnauticalinformationtest" or "anit" => TestSubject.AviationNauticalInformation,
            "fullastb" => TestSubject.FullASTB,
            _ => isFullAstb ? TestSubject.FullASTB : TestSubject.MathKnowledgeSkills
        };
    }

    /// <summary>
    /// Update recent test results to mark all five sections as Full ASTB and sync TestUUID
    /// </summary>
    public async Task MarkRecentTestsAsFullASTBAsync(string sharedUUID, HashSet<TestSubject> subjects)
    {
        // Not retried. Any failure is logged and swallowed, and rows updated before the failure
        // stay updated.
        try
        {
            await InitializeAsync();
            
            // Find the most recent section per subject created within the last hour
            var cutoffTime = DateTime.Now.AddHours(-1);
            var changed = false;
            
            // subjects is a set, so each subject is looked up at most once.
            foreach (var subject in subjects)
            {
                var subjectName = subject.ToString();
                // Picks the newest row for this subject taken within the last hour that isn't
                // already marked full ASTB. The cutoff uses local time, the same as DateTaken.
                var recentTest = await database!.Table<StandardTestResultEntity>()
                    .Where(t => t.Subject == subjectName && 
                               t.DateTaken >= cutoffTime &&
                               !t.IsFullASTB) // Don't update if already marked as Full ASTB
                    .OrderByDescending(t => t.DateTaken)
                    .FirstOrDefaultAsync();
                    
                if (recentTest != null)
                {
                    System.Diagnostics.Debug.WriteLine($"[StandardTestDataService] Marking test {recentTest.TestUUID} as Full ASTB section {subject}");
                    recentTest.IsFullASTB = true;
                    recentTest.TestUUID = sharedUUID;
                    recentTest.SharedUUID = sharedUUID;
                    recentTest.SyncOrigin = "Windows";
                    // TestUUID and SharedUUID both become the shared id, so the marked sections
                    // can later be found together by GetAllTestSectionsAsync, which matches on
                    // TestUUID.
                    await database.UpdateAsync(recentTest);
                    changed = true;
                }
            }

            // The callback runs once per call, only if at least one row changed, and only after
            // all updates. An exception it throws is caught and logged below.
            if (changed)
            {
                await _recordAcademicTestChanged(sharedUUID);
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[StandardTestDataService] Error marking tests as Full ASTB: {ex.Message}");
        }
    }

    /// <summary>
    /// Get test statistics for dashboard display
    /// </summary>
    public async Task<StandardTestStatistics> GetTestStatisticsAsync()
    {
        // Loads every row into memory. Each row's score is QuestionsCorrect / QuestionsAnswered *
        // 100, and rows with nothing answered score 0. For example, rows at 8/10 and 0/0 give an
        // average of 40 and a best of 80, with TotalTests 2.
        try
        {
            await InitializeAsync();
            
            var allResults = await database!.Table<StandardTestResultEntity>().ToListAsync();
            
            var stats = new StandardTestStatistics
            {
                TotalTests = allResults.Count,
                TotalFullASTBTests = allResults.Count(t => t.IsFullASTB),
                AverageScore = allResults.Count > 0 
                    ? allResults.Average(t => t.QuestionsAnswered > 0 ? (double)t.QuestionsCorrect / t.QuestionsAnswered * 100 : 0)
                    : 0,
                BestScore = allResults.Count > 0 
                    ? allResults.Max(t => t.QuestionsAnswered > 0 ? (double)t.QuestionsCorrect / t.QuestionsAnswered * 100 : 0)
                    : 0,
                TotalQuestionsAnswered = allResults.Sum(t => t.QuestionsAnswered),
                TotalCorrectAnswers = allResults.Sum(t => t.QuestionsCorrect)
            };
            
            return stats;
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[StandardTestDataService] Error getting statistics: {ex.Message}");
            // On failure, returns a statistics object with all default values rather than
            // throwing.
            return new StandardTestStatistics();
        }
    }

    /// <summary>
    /// Get question hashes for a specific test for reconstruction/review
    /// </summary>
    public async Task<List<StandardTestQuestionEntity>> GetQuestionsForTestAsync(string testUUID)
    {
        return new List<StandardTestQuestionEntity>();
    }

    /// <summary>
    /// Get all five test sections with the same shared UUID (for Full ASTB tests)
    /// </summary>
    public async Task<List<StandardTestResultEntity>> GetAllTestSectionsAsync(string sharedTestUUID)
    {
        // Matches on TestUUID, not SharedUUID, oldest first. Rows saved as full ASTB without an
        // attemptId, or marked by MarkRecentTestsAsFullASTBAsync, carry the shared id in TestUUID.
        try
        {
            await InitializeAsync();
            
            return await database!.Table<StandardTestResultEntity>()
                .Where(t => t.TestUUID == sharedTestUUID)
                .OrderBy(t => t.DateTaken)
                .ToListAsync();
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[StandardTestDataService] Error getting test sections: {ex.Message}");
            // Errors are logged and return an empty list.
            return new List<StandardTestResultEntity>();
        }
    }

    /// <summary>
    /// Enhanced logging with detailed hash information for debugging
    /// </summary>
    private async Task LogHashesDetailed
    (
        TestSubject subject,
        List<string> correctHashes,
        List<string> incorrectHashes,
        List<TestQuestion> correctQuestions,
        List<TestQuestion> incorrectQuestions)
    {
        // Pairs the hash at index i with the question at index i, stopping at the shorter list.
        // Question text longer than 50 characters is cut to its first 50 plus "...".
        try
        {
            // Log details about correct answers
            for (int i = 0; i < correctHashes.Count && i < correctQuestions.Count; i++)
            {
                var hash = correctHashes[i];
                var question = correctQuestions[i];
                var shortText = question.QuestionText?.Length > 50 ? question.QuestionText.Substring(0, 50) + "..." : question.QuestionText;
                System.Diagnostics.Debug.WriteLine($"[StandardTestDataService] ✅ Correct Hash {i}: {hash} -> \"{shortText}\"");
            }

            // Log details about incorrect answers
            for (int i = 0; i < incorrectHashes.Count && i < incorrectQuestions.Count; i++)
            {
                var hash = incorrectHashes[i];
                var question = incorrectQuestions[i];
                var shortText = question.QuestionText?.Length > 50 ? question.QuestionText.Substring(0, 50) + "..." : question.QuestionText;
                System.Diagnostics.Debug.WriteLine($"[StandardTestDataService] ❌ Incorrect Hash {i}: {hash} -> \"{shortText}\"");
            }

            // Test hash reconstruction to verify integrity
            await ValidateHashReconstruction(subject, correctHashes, incorrectHashes);
        }
        catch (Exception ex)
        {
            // Errors are swallowed so diagnostic logging can't make SaveTestResultAsync fail.
            System.Diagnostics.Debug.WriteLine($"[StandardTestDataService] Error in detailed hash logging: {ex.Message}");
        }
    }

    /// <summary>
    /// Validate that we can successfully reconstruct questions from the saved hashes
    /// </summary>
    private async Task ValidateHashReconstruction(
        TestSubject subject,
        List<string> correctHashes,
        List<string> incorrectHashes)
    {
        // Compares only counts: a mismatch means the reconstruction service returned a different
        // number of questions than hashes given. It doesn't check which questions came back.
        try
        {
            System.Diagnostics.Debug.WriteLine($"[StandardTestDataService] 🔍 Validating hash reconstruction for {subject}...");

            var reconstructionService = TestQuestionReconstructionService.Instance;
            var (reconstructedCorrect, reconstructedIncorrect) = await reconstructionService.ReconstructQuestionsFromHashesAsync(
                correctHashes, incorrectHashes, subject);

            // Equal counts are logged as a match even if different questions were returned.
            var correctMatch = reconstructedCorrect.Count == correctHashes.Count;
            var incorrectMatch = reconstructedIncorrect.Count == incorrectHashes.Count;

            System.Diagnostics.Debug.WriteLine($"[StandardTestDataService] Reconstruction validation:");
            System.Diagnostics.Debug.WriteLine($"[StandardTestDataService]   Correct: {(correctMatch ? "✅" : "❌")} {reconstructedCorrect.Count}/{correctHashes.Count}");
            System.Diagnostics.Debug.WriteLine($"[StandardTestDataService]   Incorrect: {(incorrectMatch ? "✅" : "❌")} {reconstructedIncorrect.Count}/{incorrectHashes.Count}");

            if (!correctMatch || !incorrectMatch)
            {
                System.Diagnostics.Debug.WriteLine($"[StandardTestDataService] ⚠️ HASH RECONSTRUCTION MISMATCH! This will cause missing questions in Recent Test Review");
            }

            // Clear cache after validation to free memory
            reconstructionService.ClearCache();
        }
        catch (Exception ex)
        {
            // Errors are logged only, so this check never affects the caller's save.
            System.Diagnostics.Debug.WriteLine($"[StandardTestDataService] Error in hash reconstruction validation: {ex.Message}");
        }
    }

    /// <summary>
    /// Debug method to display detailed information about a specific test
    /// </summary>
    public async Task<string> DebugTestHashesAsync(string testUUID)
    {
        // Takes the first row with this TestUUID without any ordering, so when several sections
        // share a TestUUID, which one is shown isn't fixed. Bad hash JSON is caught and returned
        // as an error string.
        try
        {
            await InitializeAsync();
            
            var test = await database!.Table<StandardTestResultEntity>()
                .Where(t => t.TestUUID == testUUID)
                .FirstOrDefaultAsync();
                
            if (test == null)
            {
                return $"❌ Test with UUID {testUUID} not found.";
            }

            var correctHashes = new List<string>();
            var incorrectHashes = new List<string>();
            
            if (!string.IsNullOrEmpty(test.CorrectQuestionHashes))
            {
                correctHashes = JsonSerializer.Deserialize<List<string>>(test.CorrectQuestionHashes) ?? new List<string>();
            }
            
            if (!string.IsNullOrEmpty(test.IncorrectQuestionHashes))
            {
                incorrectHashes = JsonSerializer.Deserialize<List<string>>(test.IncorrectQuestionHashes) ?? new List<string>();
            }

            // The report is both logged and returned, so callers can show it.
            var debugInfo = $"🐛 DEBUG INFO for Test {testUUID}:\n" +
                          $"═══════════════════════════════════════\n" +
                          $"Subject: {test.Subject}\n" +
                          $"Date Taken: {test.DateTaken}\n" +
                          $"Is Full ASTB: {test.IsFullASTB}\n" +
                          $"Questions Answered: {test.QuestionsAnswered}\n" +
                          $"Questions Correct: {test.QuestionsCorrect}\n" +
                          $"\n📊 Hash Analysis:\n" +
                          $"Correct Hashes ({correctHashes.Count}): {string.Join(", ", correctHashes)}\n" +
                          $"Incorrect Hashes ({incorrectHashes.Count}): {string.Join(", ", incorrectHashes)}\n" +
                          $"\n🔢 Difficulty Breakdown:\n" +
                          $"Easy: {test.EasyCorrect}✓ / {test.EasyIncorrect}✗\n" +
                          $"Moderate: {test.ModerateCorrect}✓ / {test.ModerateIncorrect}✗\n" +
                          $"Hard: {test.HardCorrect}✓ / {test.HardIncorrect}✗\n" +
                          $"Very Hard: {test.VeryHardCorrect}✓ / {test.VeryHardIncorrect}✗\n" +
                          $"═══════════════════════════════════════\n";

            System.Diagnostics.Debug.WriteLine(debugInfo);
            return debugInfo;
        }
        catch (Exception ex)
        {
            var error = $"❌ Error debugging test hashes: {ex.Message}";
            System.Diagnostics.Debug.WriteLine($"[StandardTestDataService] {error}");
            return error;
        }
    }

    /// <summary>
    /// Validate data consistency between difficulty breakdown and actual questions answered
    /// </summary>
    public async Task ValidateTestDataConsistencyAsync(string testUUID)
    {
        // Checks that the difficulty sums agree with both the stored totals and the hash counts.
        // For example, easy 3, moderate 2, hard 1 and very hard 0 give 6 correct, which matches
        // only if QuestionsCorrect is 6 and six correct hashes are stored.
        try
        {
            await InitializeAsync();
            
            var test = await database!.Table<StandardTestResultEntity>()
                .Where(t => t.TestUUID == testUUID)
                .FirstOrDefaultAsync();
                
            if (test == null)
            {
                System.Diagnostics.Debug.WriteLine($"[StandardTestDataService] ❌ Test {testUUID} not found for validation");
                return;
            }

            // Parse actual hashes
            var correctHashes = new List<string>();
            var incorrectHashes = new List<string>();
            
            if (!string.IsNullOrEmpty(test.CorrectQuestionHashes))
            {
                correctHashes = JsonSerializer.Deserialize<List<string>>(test.CorrectQuestionHashes) ?? new List<string>();
            }
            
            if (!string.IsNullOrEmpty(test.IncorrectQuestionHashes))
            {
                incorrectHashes = JsonSerializer.Deserialize<List<string>>(test.IncorrectQuestionHashes) ?? new List<string>();
            }

            // Calculate difficulty totals
            int totalCorrect = test.EasyCorrect + test.ModerateCorrect + test.HardCorrect + test.VeryHardCorrect;
            // The incorrect side is checked against QuestionsAnswered minus QuestionsCorrect,
            // since no incorrect total is stored.
            int totalIncorrect = test.EasyIncorrect + test.ModerateIncorrect + test.HardIncorrect + test.VeryHardIncorrect;

            // Validate consistency
            bool correctMatch = totalCorrect == test.QuestionsCorrect && totalCorrect == correctHashes.Count;
            bool incorrectMatch = totalIncorrect == (test.QuestionsAnswered - test.QuestionsCorrect) && totalIncorrect == incorrectHashes.Count;

            var validationResult = $"🔍 TEST DATA CONSISTENCY VALIDATION for {testUUID}:\n" +
                                 $"═══════════════════════════════════════\n" +
                                 $"✅ Correct Validation:\n" +
                                 $"  Difficulty Sum: {totalCorrect}\n" +
                                 $"  QuestionsCorrect: {test.QuestionsCorrect}\n" +
                                 $"  Hash Count: {correctHashes.Count}\n" +
                                 $"  Match: {(correctMatch ? "✅" : "❌")}\n" +
                                 $"\n❌ Incorrect Validation:\n" +
                                 $"  Difficulty Sum: {totalIncorrect}\n" +
                                 $"  Expected: {test.QuestionsAnswered - test.QuestionsCorrect}\n" +
                                 $"  Hash Count: {incorrectHashes.Count}\n" +
                                 $"  Match: {(incorrectMatch ? "✅" : "❌")}\n" +
                                 $"═══════════════════════════════════════\n";

            System.Diagnostics.Debug.WriteLine($"[StandardTestDataService] {validationResult}");
            
            if (!correctMatch || !incorrectMatch)
            {
                // Reports only. Nothing is corrected in the stored row.
                System.Diagnostics.Debug.WriteLine($"[StandardTestDataService] ⚠️ INCONSISTENCY DETECTED! Data integrity issues found.");
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[StandardTestDataService] Error validating test data: {ex.Message}");
        }
    }

    /// <summary>
    /// Test that question ids are consistent across repeated construction
    /// </summary>
    public static void TestDeterministicHashGeneration()
    {
        // Builds the same question three times with a fixed TestQuestionID and logs the id each
        // time. It needs no database.
        System.Diagnostics.Debug.WriteLine("[StandardTestDataService] 🧪 Testing deterministic hash generation...");

        for (int i = 0; i < 3; i++)
        {
            var testQuestion = new TestQuestion
            {
                QuestionText = "What is 2 + 2?",
                Answers = new List<string> { "3", "4", "5", "6" },
                CorrectAnswer = CorrectAnswer.AnswerB,
                Difficulty = QuestionDifficulty.Easy,
                Subject = new List<TestSubject> { TestSubject.MathKnowledgeSkills },
                TestQuestionID = "test_deterministic_001"
            };

            System.Diagnostics.Debug.WriteLine($"[StandardTestDataService]   Hash {i + 1}: {testQuestion.TestQuestionID}");
        }
    }

    /// <summary>
    /// Test hash uniqueness across different questions
    /// </summary>
    public static void TestUniqueHashGeneration()
    {
        // Builds three questions with different fixed ids and reports whether the number of
        // distinct ids equals the number of questions.
        System.Diagnostics.Debug.WriteLine("[StandardTestDataService] 🧪 Testing hash uniqueness...");
        
        var questions = new List<TestQuestion>
        {
            new()
            {
                QuestionText = "What is 2 + 2?",
                Answers = new List<string> { "3", "4", "5", "6" },
                CorrectAnswer = CorrectAnswer.AnswerB,
                Difficulty = QuestionDifficulty.Easy,
                Subject = new List<TestSubject> { TestSubject.MathKnowledgeSkills },
                TestQuestionID = "test_unique_001"
            },
            new()
            {
                QuestionText = "What is 3 + 3?",
                Answers = new List<string> { "5", "6", "7", "8" },
                CorrectAnswer = CorrectAnswer.AnswerB,
                Difficulty = QuestionDifficulty.Moderate,
                Subject = new List<TestSubject> { TestSubject.MathKnowledgeSkills },
                TestQuestionID = "test_unique_002"
            },
            new()
            {
                QuestionText = "What force opposes motion?",
                Answers = new List<string> { "Gravity", "Friction", "Momentum", "Velocity" },
                CorrectAnswer = CorrectAnswer.AnswerB,
                Difficulty = QuestionDifficulty.Hard,
                Subject = new List<TestSubject> { TestSubject.MechanicalComprehension },
                TestQuestionID = "test_unique_003"
            }
        };

        for (int i = 0; i < questions.Count; i++)
        {
            var shortText = questions[i].QuestionText.Length > 30 
                ? questions[i].QuestionText.Substring(0, 30) + "..." 
                : questions[i].QuestionText;
            System.Diagnostics.Debug.WriteLine($"[StandardTestDataService]   Question {i + 1}: {questions[i].TestQuestionID} -> \"{shortText}\"");
        }

        // Distinct uses ordinal string equality, so ids differing only in case count as different.
        var uniqueCount = questions.Select(q => q.TestQuestionID).Distinct().Count();
        var expectedCount = questions.Count;
        
        System.Diagnostics.Debug.WriteLine($"[StandardTestDataService] Hash Uniqueness Test:");
        System.Diagnostics.Debug.WriteLine($"[StandardTestDataService]   Unique Hashes: {uniqueCount}/{expectedCount}");
        System.Diagnostics.Debug.WriteLine($"[StandardTestDataService]   Uniqueness: {(uniqueCount == expectedCount ? "✅ PASSED" : "❌ FAILED")}");
    }

    /// <summary>
    /// Debug and validate a specific test by its UUID
    /// </summary>
    public static async Task QuickDebugTest(string testUUID)
    {
        // Uses its own service on the default database file, disposed by using. Both called
        // methods report through debug output.
        try
        {
            using var service = new StandardTestDataService();
            await service.DebugTestHashesAsync(testUUID);
            await service.ValidateTestDataConsistencyAsync(testUUID);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[StandardTestDataService] Quick debug error: {ex.Message}");
        }
    }

    /// <summary>
    /// Get the most recent test UUID for debugging purposes
    /// </summary>
    public async Task<string> GetMostRecentTestUUIDAsync()
    {
        // Returns an empty string both when the table is empty and when the query fails.
        try
        {
            await InitializeAsync();
            
            var mostRecentTest = await database!.Table<StandardTestResultEntity>()
                .OrderByDescending(t => t.DateTaken)
                .FirstOrDefaultAsync();
                
            // Newest by DateTaken. If several rows share the latest time, which one is returned
            // isn't fixed.
            return mostRecentTest?.TestUUID ?? "";
        }
        catch (Exception)
        {
            return "";
        }
    }

    /// <summary>
    /// Static method to debug the most recent test without needing to know the UUID
    /// </summary>
    public static async Task DebugMostRecentTest()
    {
        // This service is used only to find the id. QuickDebugTest then opens its own second
        // service.
        try
        {
            using var service = new StandardTestDataService();
            var recentUUID = await service.GetMostRecentTestUUIDAsync();
            
            if (string.IsNullOrEmpty(recentUUID))
            {
                System.Diagnostics.Debug.WriteLine("[StandardTestDataService] No recent tests found to debug");
                return;
            }
            
            await QuickDebugTest(recentUUID);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[StandardTestDataService] Debug most recent test error: {ex.Message}");
        }
    }

    /// <summary>
    /// Clears the connection field and this instance's flag. The static flags stay set, so a later
    /// instance skips table creation.
    /// </summary>
    public void Dispose()
    {
        try
        {
            if (database != null)
            {
                database = null;
            }
            isInitialized = false;
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[StandardTestDataService] Error during disposal: {ex.Message}");
        }
    }
}
