using System.IO;
using QuadeLia.Models;
using QuadeLia.Views.Tests.PBM.ACTSimulator.Services;
using SQLite;

namespace QuadeLia.Services;

public sealed class FullRunRecordStore
{
    public const string FileName = "EvveRa.fullruns.db3";

    public static string ProductionRunDatabasePath => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), FileName);

    public static FullRunRecordStore Shared => SharedInstance.Value;

    private static readonly Lazy<FullRunRecordStore> SharedInstance =
        new(() => new FullRunRecordStore(ProductionRunDatabasePath));

    public static FullRunRecordFault NextFault { get; set; } = FullRunRecordFault.None;

    private readonly string _databasePath;
    private readonly string _actDatabasePath;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private SQLiteAsyncConnection? _database;
    private bool _ready;

    internal Func<SQLiteAsyncConnection, Task> DetachAcademicRecordsAsync { get; set; } =
        async connection => await connection.ExecuteAsync("DETACH DATABASE run_records;");

    public FullRunRecordStore(string path)
    {
        _databasePath = !string.IsNullOrWhiteSpace(path)
            ? path
            : throw new ArgumentException("A run record database path is required", nameof(path));

        _actDatabasePath = System.IO.Path.Combine(
            System.IO.Path.GetDirectoryName(_databasePath) ?? AppContext.BaseDirectory,
            "EvveRa.db3");
    }

    public string DatabasePath => _databasePath;
    public string Path => _databasePath;
    public int QuarantinedCount { get; private set; }
    public int SkippedNewerSchemaCount { get; private set; }
    public string? QuarantinedFilePath { get; private set; }

    public Task SaveAsync(FullRunRecord record)
    {
        return SaveCoreAsync(record, createOnly: false);
    }

    // The launch rule: a fresh run is created, never overwritten — creating one
    // over another owner's id or over an existing record is refused.
    public Task CreateAsync(FullRunRecord record)
    {
        return SaveCoreAsync(record, createOnly: true);
    }

    private async Task SaveCoreAsync(FullRunRecord record, bool createOnly)
    {
        if (record == null)
            throw new ArgumentNullException(nameof(record));
        record.Validate();

        // The injected fault is taken and cleared before anything else happens, so it affects
        // exactly one write, and it is cleared even when that write is refused later.
        var fault = NextFault;
        NextFault = FullRunRecordFault.None;
        if (fault == FullRunRecordFault.FailNextWrite)
            throw new IOException("Full Test V2 fault injector: the write failed before anything was written.");

        var entity = new FullRunRecordEntity
        {
            SessionId = record.RunId,
            OwnerUid = record.OwnerUid,
            SchemaVersion = record.SchemaVersion,
            Status = record.Status,
            UpdatedAtUtc = record.UpdatedAtUtc,
            RecordJson = record.ToJson()
        };

        await _gate.WaitAsync();
        try
        {
            var database = await EnsureReadyAsync();
            await database.RunInTransactionAsync(connection =>
            {
                // Find uses the primary key exactly as passed, so a run id that differs only in
                // case is treated as a different row here, unlike the UPPER() lookups used by
                // result linking and DeleteRunAsync.
                var existing = connection.Find<FullRunRecordEntity>(entity.SessionId);
                // The owner check comes before the create-only check, so a clash with another
                // owner's id is always reported as an owner refusal, even on create.
                if (existing != null && !string.Equals(existing.OwnerUid, entity.OwnerUid, StringComparison.Ordinal))
                {
                    throw new InvalidOperationException(
                        "Run " + entity.SessionId + " belongs to another owner on this PC; the write was refused.");
                }
                if (createOnly && existing != null)
                {
                    throw new InvalidOperationException(
                        "Run " + entity.SessionId + " already has a record on this PC; a new one was not created.");
                }
                if (existing != null)
                {
                    FullRunRecord stored;
                    try { stored = FullRunRecord.FromJson(existing.RecordJson); }
                    catch (Exception ex)
                    {
                        // Still never overwrite a record we cannot read.
                        throw new IOException("The stored run record is unreadable; a save must not replace it.", ex);
                    }
                    // The store refuses any save that would move an accepted revision
                    // backwards, drop a held reply, labelled exchange or pending op, or
                    // overwrite a stored component outcome — the caller re-reads and
                    // re-applies. `CreateAsync` and plain saves both go through here,
                    // so the guarantee is not per-call-site.
                    if (IsStaleFullSave(stored, record))
                    {
                        throw new IOException(
                            "Run " + record.RunId + " has newer durable state than this save; " +
                            "re-read it and retry the change.");
                    }
                }
                // InsertOrReplace rewrites the whole row. It is reached only after the owner,
                // create-only and staleness checks have passed inside the same transaction.
                connection.InsertOrReplace(entity);
                // This throw fires after the row write but inside the transaction, so the write
                // rolls back and the stored row is left as it was.
                if (fault == FullRunRecordFault.CrashAfterTempWrite)
                    throw new IOException("Full Test V2 fault injector: crash after the row write, before the commit.");
            });
        }
        finally
        {
            _gate.Release();
        }
    }

    private static bool IsStaleFullSave(FullRunRecord stored, FullRunRecord incoming)
    {
        // An incoming record stamped earlier than the stored one is always stale, whatever else it
        // holds. An equal timestamp passes this check.
        if (stored.UpdatedAtUtc > incoming.UpdatedAtUtc)
            return true;
        var storedCloud = stored.Cloud;
        if (storedCloud != null)
        {
            var incomingCloud = incoming.Cloud;
            // Once the stored copy has cloud state, an incoming copy with none would drop it, so
            // the save is refused.
            if (incomingCloud == null)
                return true;
            // Revisions only move forward; never let an older state be written over a
            // newer one.
            if (incomingCloud.Revision < storedCloud.Revision)
                return true;
            // A held reply or labelled exchange must not be dropped by the incoming copy.
            if (storedCloud.LastReplyAtUtc.HasValue &&
                (!incomingCloud.LastReplyAtUtc.HasValue ||
                 incomingCloud.LastReplyAtUtc.Value < storedCloud.LastReplyAtUtc.Value))
                return true;
            // The same active batch must still be present; a missing batch or one with a different
            // id counts as dropping it.
            if (storedCloud.ActiveBatch != null &&
                (incomingCloud.ActiveBatch == null ||
                 !string.Equals(incomingCloud.ActiveBatch.BatchId,
                                storedCloud.ActiveBatch.BatchId,
                                StringComparison.Ordinal)))
                return true;
            // A blocked state must not be erased by an incomplete clone.
            if (!string.IsNullOrEmpty(storedCloud.BlockedError) &&
                string.IsNullOrEmpty(incomingCloud.BlockedError))
                return true;
        }

        // Only the count of cloud results is compared. For example, 3 stored and 2 incoming is
        // stale, while 3 and 3 passes even if the entries differ.
        if ((stored.CloudResults?.Count ?? 0) > (incoming.CloudResults?.Count ?? 0))
            return true;

        // Every stored pending op id must still appear in the incoming copy. Extra incoming ops
        // are allowed. Ids are compared ordinally, so case matters.
        var incomingOps = new HashSet<string>(
            (incoming.PendingOps ?? new List<FullRunPendingOp>()).Select(op => op.OpId),
            StringComparer.Ordinal);
        if ((stored.PendingOps ?? new List<FullRunPendingOp>()).Any(op => !incomingOps.Contains(op.OpId)))
            return true;

        // Components are matched by Index. A stored component that is missing from the incoming
        // copy, or that goes from completed back to not completed, makes the save stale.
        foreach (var component in stored.Components)
        {
            var incomingComponent = incoming.Components.FirstOrDefault(c => c.Index == component.Index);
            if (incomingComponent == null ||
                (component.IsCompleted && !incomingComponent.IsCompleted))
                return true;
        }
        return false;
    }

    public async Task<FullRunRecord?> LoadAsync(string ownerUid, string runId)
    {
        // A blank owner or run id returns null without taking the gate or opening the database.
        if (string.IsNullOrWhiteSpace(ownerUid) || string.IsNullOrWhiteSpace(runId))
            return null;

        await _gate.WaitAsync();
        try
        {
            var database = await EnsureReadyAsync();
            var entity = await database.FindAsync<FullRunRecordEntity>(runId);
            // A row that belongs to another owner, uses a newer schema or cannot be read comes
            // back as null, the same as a missing row.
            return entity is null ? null : await DecodeOrQuarantine(database, entity, ownerUid);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// This overload returns rows in table order. The overload below, which takes flags, sorts them
    /// newest first.
    /// </summary>
    public async Task<IReadOnlyList<FullRunRecord>> LoadOwnerAsync(string ownerUid)
    {
        if (string.IsNullOrWhiteSpace(ownerUid))
            return Array.Empty<FullRunRecord>();
        // A cleanup left pending by an interrupted account deletion is finished before reading, so
        // rows of a deleted owner are not handed back. This runs before the gate is taken because
        // the cleanup takes the gate itself.
        await RetryOwnerCleanupAsync(ownerUid);
        await _gate.WaitAsync();
        try
        {
            var database = await EnsureReadyAsync();
            var ownerRows = await database.Table<FullRunRecordEntity>()
                .Where(r => r.OwnerUid == ownerUid)
                .ToListAsync();
            var result = new List<FullRunRecord>();
            foreach (var ownerRow in ownerRows)
            {
                var decoded = await DecodeOrQuarantine(database, ownerRow, ownerUid);
                if (decoded != null)
                    result.Add(decoded);
            }
            return result;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<bool> ExistsAsync(string runId)
    {
        if (string.IsNullOrWhiteSpace(runId))
            return false;
        await _gate.WaitAsync();
        try
        {
            var database = await EnsureReadyAsync();
            var entity = await database.FindAsync<FullRunRecordEntity>(runId);
            return entity != null;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// When requireCompleteMembership is set, this throws instead of returning a partial list if
    /// any run of this owner might be hidden in quarantine, in an ownerless row, or in a newer
    /// schema.
    /// </summary>
    public async Task<IReadOnlyList<FullRunRecord>> LoadOwnerAsync(
        string ownerUid,
        bool requireCompleteMembership = false,
        bool retryOwnerCleanup = true)
    {
        if (string.IsNullOrWhiteSpace(ownerUid))
            return Array.Empty<FullRunRecord>();
        if (retryOwnerCleanup)
            await RetryOwnerCleanupAsync(ownerUid);
        await _gate.WaitAsync();
        try
        {
            var database = await EnsureReadyAsync();
            var rows = await database.Table<FullRunRecordEntity>()
                .Where(r => r.OwnerUid == ownerUid)
                .ToListAsync();
            var records = new List<FullRunRecord>();
            foreach (var row in rows)
            {
                var record = await DecodeOrQuarantine(database, row, ownerUid);
                if (record != null)
                    records.Add(record);
            }
            if (requireCompleteMembership)
            {
                // A quarantine file that cannot be opened, or that mentions this owner or has an
                // ownerless row, counts as possible membership.
                var unknown = HasQuarantinedFileForOwner(ownerUid);
                if (!unknown)
                    unknown = await database.ExecuteScalarAsync<int>(
                        "SELECT COUNT(*) FROM FullRunRecords WHERE OwnerUid IS NULL OR TRIM(OwnerUid) = '';") > 0;
                // The limit of 2 matches the newest schema that DecodeOrQuarantine will load; rows
                // above it are skipped there.
                unknown = unknown || rows.Any(r => r.SchemaVersion > FullRunRecord.CurrentSchemaVersion);
                if (!unknown)
                    unknown = await database.ExecuteScalarAsync<int>(
                        "SELECT COUNT(*) FROM FullRunRecordQuarantine WHERE OwnerUid = ? OR OwnerUid = '';",
                        ownerUid) > 0;
                if (unknown)
                    throw new IOException("Run membership is unknown until quarantined or unsupported records are recovered.");
            }
            return records.OrderByDescending(r => r.UpdatedAtUtc).ToList();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Apply one mutation to the owner's row, only at the given generation when
    /// one is supplied. Returns the committed record, or null when nothing was written.
    /// </summary>
    public async Task<FullRunRecord?> UpdateAsync(
        string ownerUid, string runId, long? generation,
        Func<FullRunRecord, bool> mutate)
    {
        // A null mutate, a blank owner or a blank run id means no update is attempted, and the
        // result is null just as for a refused update.
        if (string.IsNullOrWhiteSpace(ownerUid) || string.IsNullOrWhiteSpace(runId) || mutate == null)
            return null;
        await _gate.WaitAsync();
        try
        {
            var database = await EnsureReadyAsync();
            FullRunRecord? committed = null;
            await database.RunInTransactionAsync(connection =>
            {
                var entity = connection.Find<FullRunRecordEntity>(runId);
                // A missing row or another owner's row ends the transaction without writing, and
                // the result stays null.
                if (entity == null || !string.Equals(entity.OwnerUid, ownerUid, StringComparison.Ordinal))
                    return;
                // An unreadable row throws here and is not quarantined on this path, so the caller
                // sees the exception.
                var record = FullRunRecord.FromJson(entity.RecordJson);
                // With a generation given, a row at any other generation is left untouched. This
                // is how callers make sure the row has not moved on since they read it.
                if (generation.HasValue && record.Generation != generation.Value)
                    return;
                if (!mutate(record))
                    return;
                // The timestamp is set only after mutate returns true, so a refused mutation
                // leaves the row exactly as it was.
                record.UpdatedAtUtc = DateTime.UtcNow;
                record.Validate();
                var fault = NextFault;
                NextFault = FullRunRecordFault.None;
                if (fault == FullRunRecordFault.FailNextWrite)
                    throw new IOException("Injected run update failure.");
                entity.RecordJson = record.ToJson();
                entity.Status = record.Status;
                entity.SchemaVersion = record.SchemaVersion;
                entity.UpdatedAtUtc = record.UpdatedAtUtc;
                connection.Update(entity);
                if (fault == FullRunRecordFault.CrashAfterTempWrite)
                    throw new IOException("Injected crash before run update commit.");
                // committed is set only after the update has run without an injected fault. A
                // throw rolls the transaction back and the method returns nothing.
                committed = record;
            });
            return committed;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// This opens each quarantine file read-only. An empty file, a file whose owners cannot be
    /// read, or a file that cannot be opened counts as possibly holding this owner's data.
    /// </summary>
    public bool HasQuarantinedFileForOwner(string ownerUid)
    {
        var root = System.IO.Path.Combine(
            System.IO.Path.GetDirectoryName(_databasePath) ?? string.Empty,
            "FullRunRecordQuarantine");
        if (!Directory.Exists(root))
            return false;

        foreach (var path in Directory.EnumerateFiles(root))
        {
            try
            {
                using var database = new SQLiteConnection(
                    path, SQLiteOpenFlags.ReadOnly, storeDateTimeAsTicks: true);
                var owners = database.Query<FullRunRecordEntity>(
                        "SELECT OwnerUid FROM FullRunRecords;")
                    .Select(row => row.OwnerUid)
                    .Concat(database.Query<FullRunRecordQuarantineEntity>(
                            "SELECT OwnerUid FROM FullRunRecordQuarantine;")
                        .Select(row => row.OwnerUid))
                    .ToList();
                if (owners.Count == 0 || owners.Any(string.IsNullOrWhiteSpace) ||
                    owners.Contains(ownerUid, StringComparer.Ordinal))
                    return true;
            }
            catch (Exception)
            {
                return true;
            }
        }
        return false;
    }

    public bool HasQuarantinedFile
    {
        get
        {
            var root = System.IO.Path.Combine(
                System.IO.Path.GetDirectoryName(_databasePath) ?? string.Empty,
                "FullRunRecordQuarantine");
            return Directory.Exists(root) && Directory.EnumerateFiles(root).Any();
        }
    }

    public async Task<bool> HasUnacknowledgedOutboxAsync(string ownerUid)
    {
        if (string.IsNullOrWhiteSpace(ownerUid))
            return false;
        // The strict load throws when membership is unknown, so an unknown state never reads as
        // "nothing pending" here.
        var pending = (await LoadOwnerAsync(ownerUid, true, true)).Any(r =>
            r.Cloud?.ActiveBatch != null ||
            !string.IsNullOrEmpty(r.Cloud?.BlockedError) ||
            (r.PendingOps ?? new List<FullRunPendingOp>())
                .Any(op => !op.Acknowledged));
        // Quarantine is checked again after the load because the load only sees the live rows.
        return pending || HasQuarantinedFileForOwner(ownerUid);
    }

    /// <summary>
    /// Account deletion must clear only the account owner's rows. Other owners
    /// can have never-sent work on the same physical PC and remain authoritative.
    /// </summary>
    public async Task<int> DeleteOwnerAsync(string ownerUid)
    {
        if (string.IsNullOrWhiteSpace(ownerUid))
            return 0;
        await _gate.WaitAsync();
        try
        {
            var database = await EnsureReadyAsync();
            // Only the live table is cleared. Quarantine rows and files for this owner are left
            // where they are.
            return await database.ExecuteAsync(
                "DELETE FROM FullRunRecords WHERE OwnerUid = ?", ownerUid);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Count the v1 rows that have no matching v2 record — migration is idempotent
    /// and never overwrites a v2 row, so these are the rows still pending.
    /// </summary>
    public async Task<int> CountUnconvertedV1Async(IEnumerable<FullRunProgress> v1Rows)
    {
        var pending = 0;
        foreach (var row in v1Rows ?? Array.Empty<FullRunProgress>())
        {
            // Each row goes through ExistsAsync, which takes the gate, so the count is not one
            // atomic snapshot.
            if (row != null && !string.IsNullOrWhiteSpace(row.SessionId) &&
                !await ExistsAsync(row.SessionId))
                pending++;
        }
        return pending;
    }

    /// <summary>
    /// Check for the migration source itself: does the local v1 progress
    /// contain a started row that is absent, anonymous/mismatched, or still v1?
    /// </summary>
    public async Task<bool> HasDeviceOnlyV1ProgressAsync(
        string rowOwnerUid,
        Func<Task<bool>> v1RowsExist,
        Func<Task<IReadOnlyDictionary<string, FullRunProgress>?>> loadV1Rows)
    {
        static bool Started(IReadOnlyList<string>? codes) =>
            (codes ?? Array.Empty<string>()).Any(code => !string.IsNullOrWhiteSpace(code));
        if (!await v1RowsExist())
            return false;
        var owner = (rowOwnerUid ?? string.Empty).Trim();
        // Progress with no owner cannot be tied to any account, so it is treated as device-only.
        if (owner.Length == 0)
            return true;
        var rows = (await loadV1Rows())?.Values ?? Enumerable.Empty<FullRunProgress>();
        var started = rows.Where(row => row != null && !string.IsNullOrWhiteSpace(row.SessionId)).ToList();
        // v1 rows exist but none carries a session id, so they cannot be matched to a v2 record
        // and count as device-only.
        if (started.Count == 0)
            return true;
        if (await CountUnconvertedV1Async(started) > 0)
            return true;
        foreach (var row in started)
        {
            await _gate.WaitAsync();
            FullRunRecordEntity? entity;
            try { entity = await (await EnsureReadyAsync()).FindAsync<FullRunRecordEntity>(row.SessionId); }
            finally { _gate.Release(); }
            if (entity == null)
                return true;
            if (!string.Equals((entity.OwnerUid ?? string.Empty).Trim(), owner, StringComparison.Ordinal))
                return true;
            // A row still at schema 1 came from migration. It is device-only when v1 shows
            // progress, or when its contents cannot be read or show play since the conversion.
            if (entity.SchemaVersion == FullRunRecord.MigratedV1SchemaVersion)
            {
                if (Started(row.CompletedPlanCodes))
                    return true;
                FullRunRecord v2;
                try { v2 = FullRunRecord.FromJson(entity.RecordJson); }
                catch (Exception) { return true; }
                if (v2.HasPlaySinceV1Conversion(row.CompletedPlanCodes))
                    return true;
            }
        }
        return false;
    }

    public async Task<int> MigrateV1Async(
        string ownerUid, IEnumerable<FullRunProgress> v1Rows, DateTime nowUtc,
        AstbRunPlanDocument? plan = null)
    {
        if (string.IsNullOrWhiteSpace(ownerUid))
            return 0;
        plan ??= AstbRunPlanLoader.Load();
        var created = 0;
        foreach (var row in v1Rows ?? Array.Empty<FullRunProgress>())
        {
            if (row == null || string.IsNullOrWhiteSpace(row.SessionId))
                continue;
            // A row whose preset is not in the plan cannot be given components and is skipped, so
            // it stays in the count of unconverted rows.
            if (!plan.Presets.TryGetValue(row.PresetKey ?? string.Empty, out var preset))
                continue;
            if (await ExistsAsync(row.SessionId))
                continue; // idempotent: never overwrites a v2 row

            // v1 kept only the completed plan codes of the preset's order.
            var order = preset.Order.ToList();
            // Codes are upper-cased on one side only, so they match preset order codes only when
            // those order codes are already upper case.
            var completed = new HashSet<string>(
                (row.CompletedPlanCodes ?? Array.Empty<string>()).Select(c => (c ?? string.Empty).ToUpperInvariant()),
                StringComparer.Ordinal);
            var record = new FullRunRecord
            {
                SchemaVersion = FullRunRecord.MigratedV1SchemaVersion,
                MigratedFromV1 = true,
                OwnerUid = ownerUid,
                RunId = row.SessionId,
                Exam = string.Equals(row.PresetKey, "oar", StringComparison.OrdinalIgnoreCase) ? "OAR" : "ASTB",
                Preset = row.PresetKey,
                Kind = (int)row.Kind,
                // v1 never kept the executable result. Leave these empty rather
                // than pretending a verified snapshot exists.
                Snapshot = string.Empty,
                LockHash = string.Empty,
                Status = order.All(c => completed.Contains(c))
                    ? "completed"
                    : "inProgress",
                CreatedAtUtc = row.LastUpdated,
                UpdatedAtUtc = row.LastUpdated,
                Components = order.Select((code, index) => new FullRunRecordComponent
                {
                    Index = index,
                    Code = code,
                    Kind = plan.Components.Any(c =>
                        string.Equals(c.Code, code, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(c.Kind, "academic", StringComparison.OrdinalIgnoreCase))
                            ? "academic"
                            : "simulator",
                    Status = completed.Contains(code)
                        ? "completed"
                        : "pending"
                }).ToList()
            };
            try
            {
                // CreateAsync refuses to overwrite an existing row, so a race with another writer
                // after the ExistsAsync check fails quietly here instead of replacing that row.
                await CreateAsync(record);
                created++;
            }
            catch (Exception)
            {
                // Migration never strands the launcher on a row it cannot convert.
            }
        }
        return created;
    }

    internal async Task InsertAcademicResultAsync(
        SQLiteAsyncConnection results, string ownerUid, StandardTestResultEntity row)
    {
        if (results == null)
            throw new ArgumentNullException(nameof(results));
        if (row == null)
            throw new ArgumentNullException(nameof(row));
        if (string.IsNullOrWhiteSpace(ownerUid))
            throw new ArgumentException("A run result needs an owner.", nameof(ownerUid));
        if (string.IsNullOrWhiteSpace(row.SharedUUID))
            throw new ArgumentException("A run result needs its run id.", nameof(row));

        await _gate.WaitAsync();
        try
        {
            await EnsureReadyAsync();
            // The store database is attached to the results connection so that the result row and
            // the run record change in one SQLite transaction.
            var attached = await results.ExecuteScalarAsync<string?>(
                "SELECT file FROM pragma_database_list WHERE name = 'run_records';");
            if (string.IsNullOrEmpty(attached))
                await results.ExecuteAsync("ATTACH DATABASE ? AS run_records;", _databasePath);
            else if (!string.Equals(System.IO.Path.GetFullPath(attached), System.IO.Path.GetFullPath(_databasePath), StringComparison.OrdinalIgnoreCase))
                throw new IOException("The result connection has a different run record store attached.");
            try
            {
                var mainJournal = await results.ExecuteScalarAsync<string>("PRAGMA main.journal_mode;");
                var storeJournal = await results.ExecuteScalarAsync<string>("PRAGMA run_records.journal_mode;");
                // A transaction across attached databases is atomic only with rollback journals;
                // in WAL mode a crash could commit one file without the other.
                if (mainJournal != "delete" || storeJournal != "delete")
                    throw new IOException("Atomic run result storage requires rollback journals.");

                var fault = NextFault;
                NextFault = FullRunRecordFault.None;
                if (fault == FullRunRecordFault.FailNextWrite)
                    throw new IOException("Injected result-store failure.");
                await results.RunInTransactionAsync(connection =>
                {
                    // The match is case-insensitive on the run id but exact on the owner, so
                    // another owner's run is reported as missing.
                    var recordJson = connection.ExecuteScalar<string>(
                        "SELECT RecordJson FROM run_records.FullRunRecords WHERE UPPER(SessionId) = ? AND OwnerUid = ?;",
                        row.SharedUUID.Trim().ToUpperInvariant(), ownerUid);
                    if (string.IsNullOrEmpty(recordJson))
                        throw new IOException("The run record is missing; the result was not stored.");
                    var record = FullRunRecord.FromJson(recordJson);
                    var component = record.Components.SingleOrDefault(
                        c => string.Equals(c.AttemptId, row.TestUUID, StringComparison.Ordinal)) ??
                        throw new IOException("This result does not belong to the run's current attempt.");
                    var existing = connection.Table<StandardTestResultEntity>()
                        .FirstOrDefault(r => r.TestUUID == row.TestUUID);
                    // A result already stored for this attempt makes the call succeed without
                    // writing, as long as it belongs to the same run. Its id is copied back to the
                    // caller's row.
                    if (existing != null)
                    {
                        if (!FullRunRecord.SameRunId(existing.SharedUUID, record.RunId))
                            throw new IOException("This academic attempt already belongs to another run.");
                        row.Id = existing.Id;
                        return;
                    }
                    if (component.IsCompleted)
                        throw new IOException("A completed academic attempt cannot be inserted again.");
                    record.MarkResultStored(component.Index, DateTime.UtcNow);
                    // The result row and the updated record are written in the same transaction,
                    // so neither can be committed without the other.
                    connection.Insert(row);
                    connection.Execute(
                        "UPDATE run_records.FullRunRecords SET RecordJson = ?, Status = ?, UpdatedAtUtc = ? WHERE SessionId = ? AND OwnerUid = ?;",
                        record.ToJson(), record.Status, record.UpdatedAtUtc, record.RunId, ownerUid);
                    if (fault == FullRunRecordFault.CrashAfterTempWrite)
                        throw new IOException("Injected crash before result commit.");
                });
            }
            finally
            {
                // The alias is detached on every path, including failures, so the next call does
                // not find a stale attachment.
                await DetachAcademicRecordsAsync(results);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    internal static async Task<bool> HasStoredAttemptAsync(string path, string code, string attemptId)
    {
        if (string.IsNullOrWhiteSpace(attemptId) || !File.Exists(path))
            return false;
        // The code picks the table, and the table and column names come only from this fixed list.
        // That is why they can be put into the SQL text below.
        var table = code switch
        {
            "MST" or "MCT" or "RCT" or "ANIT" =>
                "StandardTestResults",
            "UAV" => "UAVTestResults",
            "TI" => "TITestResults",
            "DLT" => "DLTTestResults",
            "RC" => "RCTestResults",
            "ACT" => "ACTSessionResults",
            _ => null
        };
        if (table == null)
            return false;
        var column = code == "UAV" ? "TestSessionId" :
            code == "ACT" ? "SessionId" : "TestUUID";
        var database = new SQLiteAsyncConnection(path, true);
        var exists = await database.ExecuteScalarAsync<int>(
            "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = ?;", table);
        if (exists == 0)
            return false;
        return await database.ExecuteScalarAsync<int>(
            $"SELECT COUNT(*) FROM {table} WHERE UPPER({column}) = ?;",
            attemptId.Trim().ToUpperInvariant()) > 0;
    }

    /// <summary>
    /// This runs once per owner. Each record gets its stray pass and ACT membership recovery before
    /// it is judged, and any run that started before the cutoff with no completed component is
    /// abandoned.
    /// </summary>
    public async Task AbandonEmptyRunsOnLaunchAsync(
        DateTime? launchedAtUtc = null)
    {
        var cutoffUtc = launchedAtUtc ?? DateTime.UtcNow;
        // Never persist one owner's run into another owner's record — and the
        // abandon policy is per owner, so it cannot run cross-owner.
        List<string> owners;
        await _gate.WaitAsync();
        try
        {
            var database = await EnsureReadyAsync();
            owners = (await database.Table<FullRunRecordEntity>().ToListAsync())
                .Select(row => row.OwnerUid)
                .Distinct(StringComparer.Ordinal)
                .ToList();
        }
        finally
        {
            _gate.Release();
        }
        foreach (var owner in owners)
        {
        foreach (var record in await LoadOwnerAsync(owner))
        {
            await ReevaluateOldActStraysAsync(record);
            var uncertainAct = await ResolveActMembershipAsync(
                owner, record.RunId, record.Generation, cutoffUtc, false)
                ?? record;
            if (BelongsToThisLaunch(uncertainAct, cutoffUtc) || !uncertainAct.IsInProgress)
                continue;
            if (uncertainAct.Components.Any(c => c.IsCompleted))
                continue;
            await UpdateAsync(
                uncertainAct.OwnerUid, uncertainAct.RunId,
                uncertainAct.Generation,
                latest => !BelongsToThisLaunch(latest, cutoffUtc) &&
                    latest.AbandonIfEmpty(cutoffUtc));
        }
        }
        // Cached membership is cleared after the sweep because the sweep may have changed run
        // statuses.
        FullRunMembership.Invalidate();
    }

    /// <summary>
    /// A run counts as part of this launch when it was created, or its active leg was started, at
    /// or after the cutoff. Such a run is never abandoned.
    /// </summary>
    private static bool BelongsToThisLaunch(FullRunRecord record, DateTime cutoffUtc)
        => record.CreatedAtUtc >= cutoffUtc ||
            record.ActiveLeg is { } activeLeg && activeLeg.StartedAtUtc >= cutoffUtc;

    /// <summary>
    /// The owner id is hashed before it goes into the file name, so the raw id never appears in a
    /// path.
    /// </summary>
    private string CleanupPath(string ownerUid)
        => System.IO.Path.Combine(System.IO.Path.GetDirectoryName(_databasePath) ?? string.Empty,
            "FullRunCleanup-" + FullRunCanonicalJson.Sha256Hex(ownerUid) + ".json");

    internal void RecordOwnerCleanup(string ownerUid)
    {
        if (string.IsNullOrWhiteSpace(ownerUid))
            throw new InvalidOperationException("Deleted owner is required.");
        var bytes = System.Text.Encoding.UTF8.GetBytes(
            System.Text.Json.JsonSerializer.Serialize(ownerUid));
        var path = CleanupPath(ownerUid);
        var temp = path + ".tmp";
        using (var handle = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            handle.Write(bytes, 0, bytes.Length);
            handle.Flush(true);
        }
        // The marker is written to a temporary file, flushed to disk, then moved into place, so a
        // crash never leaves a partly written marker under the real name.
        File.Move(temp, path, overwrite: true);
    }

    internal bool HasPendingOwnerCleanup(string ownerUid)
        => File.Exists(CleanupPath(ownerUid));

    internal void ClearOwnerCleanup(string ownerUid)
        => File.Delete(CleanupPath(ownerUid));

    private string DeletionSentPath(string ownerUid)
        => System.IO.Path.Combine(System.IO.Path.GetDirectoryName(_databasePath) ?? string.Empty,
            "FullRunDeletionSent-" + FullRunCanonicalJson.Sha256Hex(ownerUid) + ".json");

    /// <summary>
    /// Writes, once per owner, a private marker that an account deletion request
    /// was sent. Returns whether the marker already existed.
    /// </summary>
    internal bool RecordAccountDeletionSent(string ownerUid)
        => RecordAccountDeletionSent(ownerUid, File.GetAttributes);

    internal bool RecordAccountDeletionSent(
        string ownerUid, Func<string, FileAttributes> getAttributes)
    {
        if (string.IsNullOrWhiteSpace(ownerUid))
            throw new InvalidOperationException("The deleted owner is required.");
        var path = DeletionSentPath(ownerUid);
        // If the marker already exists, "already sent" is returned and nothing is written again.
        try { getAttributes(path); return true; }
        catch (FileNotFoundException) { }
        catch (DirectoryNotFoundException) { }
        var bytes = System.Text.Encoding.UTF8.GetBytes(
            System.Text.Json.JsonSerializer.Serialize(ownerUid));
        var temp = path + ".tmp";
        using (var handle = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            handle.Write(bytes, 0, bytes.Length);
            handle.Flush(true);
        }
        File.Move(temp, path, overwrite: true);
        return false;
    }

    internal bool HasUnclearAccountDeletion(string ownerUid)
        => !string.IsNullOrWhiteSpace(ownerUid) &&
           DeletionMarkerMayExist(DeletionSentPath(ownerUid), File.GetAttributes);

    internal static bool DeletionMarkerMayExist(
        string path, Func<string, FileAttributes> getAttributes)
    {
        try
        {
            getAttributes(path);
            return true;
        }
        catch (FileNotFoundException) { return false; }
        catch (DirectoryNotFoundException) { return false; }
        catch (Exception) { return true; }
    }

    /// <summary>
    /// Remove the deletion marker only when the deletion certainly did not happen
    /// and no older request is unclear; otherwise report whether it is gone.
    /// </summary>
    internal bool SettleFailedAccountDeletion(
        string ownerUid, bool certainlyNotDeleted, bool olderUnclear)
    {
        if (string.IsNullOrWhiteSpace(ownerUid))
            return true;
        if (!certainlyNotDeleted || olderUnclear)
            return !HasUnclearAccountDeletion(ownerUid);
        File.Delete(DeletionSentPath(ownerUid));
        return true;
    }

    internal async Task RetryOwnerCleanupAsync(string ownerUid)
    {
        if (!HasPendingOwnerCleanup(ownerUid))
            return;
        // The cleanup marker is cleared last, so if any step before it throws, the next owner load
        // runs the whole cleanup again.
        await DeleteOwnerAsync(ownerUid);
        DeleteOwnerMirror(ownerUid);
        DeletePulledLegsBestEffort(ownerUid);
        ClearOwnerCleanup(ownerUid);
    }

    /// <summary>
    /// Account deletion callback: deletes every local trace of the owner. The
    /// cleanup marker written first lets a later load finish an interrupted cleanup.
    /// </summary>
    internal async Task<bool> DeleteOwnerForAccountDeletionAsync(string ownerUid)
    {
        if (string.IsNullOrWhiteSpace(ownerUid))
            return true;
        var ok = true;
        // The marker is recorded first so that a crash partway through the deletion leaves a
        // marker for RetryOwnerCleanupAsync. A marker that fails to write is reported as false,
        // but the deletion still goes ahead.
        try { RecordOwnerCleanup(ownerUid); } catch (Exception) { ok = false; }
        try
        {
            await DeleteOwnerAsync(ownerUid);
            DeleteOwnerMirror(ownerUid);
            DeletePulledLegsBestEffort(ownerUid);
            ClearOwnerCleanup(ownerUid);
        }
        catch (Exception) { ok = false; }
        return ok;
    }

    private FullTestSession.FullRunPulledLegStore PulledLegsBeside() =>
        new(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(_databasePath) ?? string.Empty,
            "FullRunPulledLegs"));

    private void DeletePulledLegsBestEffort(string ownerUid)
    {
        try { PulledLegsBeside().TryDeleteOwner(ownerUid); }
        catch (Exception) { }
    }

    /// <summary>
    /// Sign-out/delete must not leave the owner's session mirror on this device.
    /// </summary>
    internal int DeleteOwnerMirror(string ownerUid)
    {
        if (string.IsNullOrWhiteSpace(ownerUid))
            return 0;
        var ownerHash = FullRunCanonicalJson.Sha256Hex(ownerUid);
        var path = System.IO.Path.Combine(
            System.IO.Path.Combine(System.IO.Path.GetDirectoryName(_databasePath) ?? string.Empty, "FullTestSessionsMirror"),
            ownerHash);
        if (!Directory.Exists(path))
            return 0;
        Directory.Delete(path, recursive: true);
        return 1;
    }

    internal async Task<FullRunRemoteImportResult> ImportRemoteAsync(
        string ownerUid, long generation, string runId,
        Func<FullRunRecord?, FullTestSession.FullRunRemoteHydrationPlan> decide,
        Func<IDisposable?>? beginAdmission = null)
    {
        if (string.IsNullOrWhiteSpace(ownerUid))
            throw new ArgumentException("An owner is required.", nameof(ownerUid));
        if (string.IsNullOrWhiteSpace(runId))
            throw new ArgumentException("A run id is required.", nameof(runId));
        if (decide == null)
            throw new ArgumentNullException(nameof(decide));
        await _gate.WaitAsync();
        try
        {
            var database = await EnsureReadyAsync();
            FullRunRemoteImportResult? result = null;
            // This runs on a pool thread with the connection's own lock, so the synchronous decide
            // and admission callbacks never block the caller's thread.
            await Task.Run(() =>
            {
                // An admission that cannot be granted refuses the import before any
                // store read or write. No admission behaves as a plain import.
                using var admission = beginAdmission?.Invoke();
                if (beginAdmission != null && admission == null)
                {
                    // An admission was asked for but could not be granted, so the import is
                    // refused before the store is read.
                    result = FullRunRemoteImportResult.Refused("delivery_changed", "");
                    return;
                }
                var connection = database.GetConnection();
                using var lockScope = connection.Lock();
                connection.RunInTransaction(() =>
                {
                    // An owner cleanup in progress refuses the import.
                    if (HasPendingOwnerCleanup(ownerUid))
                    {
                        result = FullRunRemoteImportResult.Refused("owner_deleting", "");
                        return;
                    }
                    var existing = connection.Find<FullRunRecordEntity>(
                        runId.Trim().ToUpperInvariant());
                    if (existing != null &&
                        !string.Equals(existing.OwnerUid, ownerUid, StringComparison.Ordinal))
                    {
                        result = FullRunRemoteImportResult.Refused("owner_mismatch", "");
                        return;
                    }
                    FullRunRecord? local = null;
                    if (existing != null)
                    {
                        try { local = FullRunRecord.FromJson(existing.RecordJson); }
                        catch (Exception ex)
                        {
                            throw new IOException(
                                "The stored run record is unreadable; the remote import did not replace it.", ex);
                        }
                    }
                    var plan = decide(local);
                    FullRunRecord record;
                    if (plan == null || !plan.Writes)
                    {
                        // A plan that does not write still bumps the stored generation when the
                        // data is unchanged and only the generation differs. Any other plan that
                        // does not write returns without a write.
                        if (plan == null ||
                            plan.Disposition != FullTestSession.FullRunRemoteHydrationDisposition.Unchanged ||
                            local == null || local.Generation == generation)
                        {
                            result = FullRunRemoteImportResult.FromPlan(plan);
                            return;
                        }
                        // A JSON round trip gives a separate copy, so changing the generation does
                        // not touch the local record that was passed to decide.
                        record = FullRunRecord.FromJson(local.ToJson())!;
                        record.Generation = generation;
                        record.Validate();
                    }
                    else
                    {
                        record = plan.Record ??
                            throw new InvalidOperationException("A writing hydration plan needs a record.");
                    }
                    // Tie the actual outcome back to the captured generation, owner
                    // and run before the first write.
                    if (!string.Equals(record.OwnerUid, ownerUid, StringComparison.Ordinal) ||
                        !FullRunRecord.SameRunId(record.RunId, runId) ||
                        record.Generation != generation)
                        throw new InvalidOperationException(
                            "The hydrated record does not belong to the captured owner, generation and run.");
                    record.Validate();
                    var fault = NextFault;
                    NextFault = FullRunRecordFault.None;
                    if (fault == FullRunRecordFault.FailNextWrite)
                        throw new IOException("Full Test V2 fault injector: the remote import failed before anything was written.");
                    var entity = new FullRunRecordEntity
                    {
                        SessionId = record.RunId,
                        OwnerUid = record.OwnerUid,
                        SchemaVersion = record.SchemaVersion,
                        Status = record.Status,
                        UpdatedAtUtc = record.UpdatedAtUtc,
                        RecordJson = record.ToJson()
                    };
                    if (existing == null)
                        connection.Insert(entity);
                    else
                        connection.Update(entity);
                    if (fault == FullRunRecordFault.CrashAfterTempWrite)
                        throw new IOException("Full Test V2 fault injector: crash after the remote import temp write.");
                    result = new FullRunRemoteImportResult
                    {
                        Wrote = true,
                        Record = record,
                        Disposition = plan.Disposition,
                        Refusal = plan.Refusal ?? string.Empty,
                        Detail = plan.Detail ?? string.Empty
                    };
                });
            }).ConfigureAwait(false);
            return result ?? FullRunRemoteImportResult.Refused("import_not_decided", "");
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Durably remove only this owner's run record.</summary>
    internal async Task<bool> DeleteRunAsync(string ownerUid, string runId)
    {
        if (string.IsNullOrWhiteSpace(ownerUid) || string.IsNullOrWhiteSpace(runId))
            return false;
        await _gate.WaitAsync();
        try
        {
            var database = await EnsureReadyAsync();
            var deleted = 0;
            await database.RunInTransactionAsync(connection =>
            {
                deleted = connection.Execute(
                    "DELETE FROM FullRunRecords WHERE UPPER(SessionId) = ? AND OwnerUid = ?;",
                    runId.Trim().ToUpperInvariant(), ownerUid);
            });
            return deleted > 0;
        }
        finally
        {
            _gate.Release();
        }
    }

    internal Task<FullRunRecord?> RecordSavedActAsync(
        string owner, string runId, string attemptId, string resultId, string local, string wire,
        long? generation = null, int? componentIndex = null)
    {
        FullRunResultEmbedding.RequirePayloads(local, wire);
        return UpdateAsync(owner, runId, generation, record =>
        {
            // When a generation is given, the write also requires that the host's current owner
            // and generation still match, so a save from a session that has been replaced is
            // dropped.
            if (generation != null &&
                (FullRunHost.CurrentOwnerUid() != owner ||
                 FullRunHost.CurrentGeneration() != generation.Value))
                return false;
            if (componentIndex != null && !record.Components.Any(c =>
                c.Index == componentIndex.Value && c.Code == "ACT" &&
                (c.AttemptId == attemptId || c.EarlierUnresolvedActAttemptIds.Contains(attemptId))))
                return false;
            if (!record.ResolveActResult(attemptId, resultId))
                return false;
            var component = record.Components.FirstOrDefault(
                c => c.Code == "ACT" && c.AttemptId == attemptId);
            if (component is { IsCompleted: false })
            {
                component.LocalRowJson = local;
                component.WirePayloadJson = wire;
            }
            record.UpdatedAtUtc = DateTime.UtcNow;
            return true;
        });
    }

    // Both explicit exit membership proof and the next-launch sweep converge
    // here. It merges into the latest row under the same owner/generation.
    internal async Task<FullRunRecord?> ResolveActMembershipAsync(
        string owner, string runId, long generation, DateTime throughUtc, bool cleanExit)
    {
        var loaded = await LoadAsync(owner, runId);
        if (loaded == null || loaded.Generation != generation)
            return null;
        var uncertain = loaded.Components.Where(c => c.HasUnknownActMembership).ToList();
        if (uncertain.Count == 0)
            return loaded;
        // The ACT ids are read and the payloads are captured before the update, outside the store
        // gate, so that the slow reads do not hold the store lock.
        var actids = await ReadActIdsAsync();
        var ids = new HashSet<string>(actids, StringComparer.OrdinalIgnoreCase);
        // Only result ids that the record itself proves are kept, so another run's stored ACT
        // results are never merged in.
        ids.IntersectWith(loaded.ProvenActResultIds());
        var payloads = new Dictionary<string, (string Local, string Wire)>(StringComparer.OrdinalIgnoreCase);
        foreach (var id in ids)
        {
            try { payloads[id] = await FullRunResultEmbedding.CaptureSimulatorAsync(
                "ACT", id, id, _actDatabasePath, false); }
            catch (Exception) { }
        }
        return await UpdateAsync(owner, runId, generation, latest =>
        {
            // If the active leg changed since the load, the merge is refused and the caller gets
            // the exception below.
            if (latest.ActiveLeg?.AttemptId != loaded.ActiveLeg?.AttemptId ||
                latest.ActiveLeg?.StartedAtUtc != loaded.ActiveLeg?.StartedAtUtc)
                return false;
            foreach (var id in ids) latest.NoteStrayResult(id);
            foreach (var component in latest.Components.Where(c => c.HasUnknownActMembership))
            {
                // With no stored ACT result on the explicit exit path, only a
                // component whose save never started and that has been unresolved
                // for a known time is resolved here.
                if (cleanExit && ids.Count == 0 &&
                    (component.ActSaveStarted || component.ActUnresolvedSinceUtc == null))
                    continue;
                if (ids.Contains(component.AttemptId))
                    component.ResultStoredUnderAttempt = true;
                var evidence = new List<string>();
                foreach (var id in new[] { component.AttemptId }
                    .Concat(component.EarlierUnresolvedActAttemptIds)
                    .Concat(new[] { component.ResultRef.Split('/')[^1] }))
                    if (!string.IsNullOrWhiteSpace(id) && ids.Contains(id))
                        evidence.Add(id);
                if (string.IsNullOrEmpty(component.LocalRowJson) ||
                    string.IsNullOrEmpty(component.WirePayloadJson))
                {
                    var id = evidence.Contains(component.AttemptId, StringComparer.OrdinalIgnoreCase)
                        ? component.AttemptId : evidence.FirstOrDefault();
                    if (id != null && payloads.TryGetValue(id, out var captured))
                    {
                        component.LocalRowJson = captured.Local;
                        component.WirePayloadJson = captured.Wire;
                    }
                }
                component.ActMembershipUnresolved = false;
                if (!cleanExit)
                {
                    component.EarlierActMembershipUnresolved = false;
                    component.EarlierUnresolvedActAttemptIds.Clear();
                }
                component.ActMembershipResolved = true;
                component.ActSaveStarted = false;
                if (!component.HasUnknownActMembership) component.ActUnresolvedSinceUtc = null;
            }
            latest.UpdatedAtUtc = throughUtc;
            return true;
        }) ?? throw new IOException(
            "The ACT leg changed during membership recovery. Retry the exit.");
    }

    /// <summary>
    /// Recovered strays are evidence, not resumable legs. Settle an old stray
    /// only after the LATEST durable record still proves the id orphan. Version
    /// one marks the pass as done, so it runs once per record.
    /// </summary>
    private async Task ReevaluateOldActStraysAsync(FullRunRecord record)
    {
        // The version is checked again inside the update, so two sweeps racing each other still
        // apply the pass only once.
        if (record.ActStrayRecoveryVersion >= 1)
            return;
        var nonAct = await ReadNonActIdsAsync();
        await UpdateAsync(record.OwnerUid, record.RunId, record.Generation, latest =>
        {
            if (latest.ActStrayRecoveryVersion >= 1)
                return false;
            var proven = latest.ProvenActResultIds();
            proven.UnionWith(nonAct);
            proven.UnionWith(latest.Components.Where(c => c.Code != "ACT")
                .Select(c => c.AttemptId));
            proven.UnionWith(latest.ResultRefs().Select(reference =>
                reference.Split('/')[^1].Split('_')[0]));
            // Only a run with an ACT component releases its unproven strays.
            var strays = latest.Components.Any(c => c.Code == "ACT")
                ? latest.StrayResultIds.Where(id => !proven.Contains(id)).ToList()
                : new List<string>();
            foreach (var id in strays)
            {
                latest.StrayResultIds.Remove(id);
                if (!latest.ReleasedActStrayIds.Contains(id, StringComparer.OrdinalIgnoreCase))
                    latest.ReleasedActStrayIds.Add(id);
            }
            latest.ActStrayRecoveryVersion = 1;
            return true;
        });
    }

    private async Task<HashSet<string>> ReadNonActIdsAsync()
    {
        // Ids of every stored non-ACT result.
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var dbPath = System.IO.Path.Combine(
            System.IO.Path.GetDirectoryName(_databasePath)!, "EvveRa.db3");
        if (!File.Exists(dbPath))
            return ids;
        var database = new SQLiteAsyncConnection(dbPath, true);
        foreach (var (table, column) in new[]
        {
            ("StandardTestResults", "TestUUID"), ("UAVTestResults", "TestSessionId"),
            ("TITestResults", "TestUUID"), ("DLTTestResults", "TestUUID"),
            ("RCTestResults", "TestUUID")
        })
        {
            var exists = await database.ExecuteScalarAsync<int>(
                "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = ?;", table);
            if (exists > 0)
                ids.UnionWith(await database.QueryScalarsAsync<string>(
                    $"SELECT {column} FROM {table};"));
        }
        return ids;
    }

    private async Task<List<string>> ReadActIdsAsync()
    {
        var dbPath = System.IO.Path.Combine(
            System.IO.Path.GetDirectoryName(_databasePath)!, "EvveRa.db3");
        if (!File.Exists(dbPath))
            return new List<string>();
        var database = new SQLiteAsyncConnection(dbPath, true);
        var exists = await database.ExecuteScalarAsync<int>(
            "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = 'ACTSessionResults';");
        if (exists == 0)
            return new List<string>();
        var rows = await database.QueryAsync<ACTSessionResultEntity>(
            "SELECT SessionId FROM ACTSessionResults;");
        return rows.Select(row => row.SessionId).ToList();
    }

    public async Task CloseAsync()
    {
        await _gate.WaitAsync();
        try
        {
            if (_database != null)
            {
                await _database.CloseAsync();
                _database = null;
                _ready = false;
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<FullRunRecord?> DecodeOrQuarantine(
        SQLiteAsyncConnection database, FullRunRecordEntity entity, string ownerUid)
    {
        // A row that reports another owner is never handed to `ownerUid`.
        if (!string.Equals(entity.OwnerUid, ownerUid, StringComparison.Ordinal))
            return null;

        // Newer schema rows are skipped but not quarantined, so a newer app version can still read
        // them.
        if (entity.SchemaVersion > FullRunRecord.CurrentSchemaVersion)
        {
            SkippedNewerSchemaCount++;
            return null;
        }

        try
        {
            var record = FullRunRecord.FromJson(entity.RecordJson);
            record.Validate();
            return record;
        }
        catch (Exception ex)
        {
            try
            {
                // Quarantine keeps at most one row per session id, so loading the same bad row
                // again does not add duplicates.
                var existing = await database.ExecuteScalarAsync<int>(
                    "SELECT COUNT(*) FROM FullRunRecordQuarantine WHERE SessionId = ?;",
                    entity.SessionId);
                if (existing == 0)
                {
                    await database.InsertAsync(new FullRunRecordQuarantineEntity
                    {
                        SessionId = entity.SessionId,
                        OwnerUid = entity.OwnerUid,
                        RawJson = entity.RecordJson ?? string.Empty,
                        Reason = ex.Message ?? "unreadable",
                        QuarantinedAtUtc = DateTime.UtcNow
                    });
                    QuarantinedCount++;
                }
            }
            catch (Exception)
            {
                // The bad row stays in place and is never loaded as authoritative.
            }
            return null;
        }
    }

    private async Task<SQLiteAsyncConnection> EnsureReadyAsync()
    {
        // _ready is only read and set while the gate is held, so two callers cannot set up the
        // connection at the same time.
        if (_ready && _database is not null)
            return _database;

        var directory = System.IO.Path.GetDirectoryName(_databasePath);
        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            Directory.CreateDirectory(directory);

        _database ??= new SQLiteAsyncConnection(_databasePath, storeDateTimeAsTicks: true);
        // A 5 second busy timeout lets a write wait for another connection's lock, such as the
        // attached results connection, instead of failing at once.
        await _database.ExecuteScalarAsync<int>("PRAGMA busy_timeout = 5000;");
        await _database.CreateTableAsync<FullRunRecordEntity>();
        await _database.CreateTableAsync<FullRunRecordQuarantineEntity>();
        _ready = true;
        return _database;
    }

    [SQLite.Table("FullRunRecords")]
    public sealed class FullRunRecordEntity
    {
        [SQLite.PrimaryKey]
        public string SessionId { get; set; } = string.Empty;
        [SQLite.Indexed]
        public string OwnerUid { get; set; } = string.Empty;
        public int SchemaVersion { get; set; }
        public string Status { get; set; } = string.Empty;
        public DateTime UpdatedAtUtc { get; set; }
        public string RecordJson { get; set; } = string.Empty;
    }

    [SQLite.Table("FullRunRecordQuarantine")]
    public sealed class FullRunRecordQuarantineEntity
    {
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int Id { get; set; }

        public string SessionId { get; set; } = string.Empty;

        public string OwnerUid { get; set; } = string.Empty;

        public string RawJson { get; set; } = string.Empty;

        public string Reason { get; set; } = string.Empty;

        public DateTime QuarantinedAtUtc { get; set; }
    }
}
