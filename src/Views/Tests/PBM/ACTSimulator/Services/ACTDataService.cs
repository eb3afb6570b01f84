using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QuadeLia.Views.Tests.PBM.ACTSimulator.Engine;
using SQLite;

namespace QuadeLia.Views.Tests.PBM.ACTSimulator.Services;

/// <summary>The ACT_Data SQLite database (EvveRa.db3, account-agnostic
/// filename — logout deletes it as-is, ACTSIMULATOR-PORT.md section 9),
/// behind one serialized write lock like CAT_App's CATDataService. Patterns
/// ported: a 5-second busy timeout, the session_targets
/// side-table, lazy idempotent table creation, and last-write-wins for the
/// cached query headline. Result identity is decoded from the document JSON,
/// never the ACTSession_ID column, whose width CAT_App's DDL misstates
/// (CHAR(16) holding e.g. "2026-05-11_11-20-48")
/// </summary>
public sealed class ACTDataService : IACTSessionRows
{
    private readonly string _databasePath;
    /// <summary>
    /// Static, so every instance of the service shares one writer gate even when several are built
    /// over the same file; reads in LoadAsync do not take it.
    /// </summary>
    private static readonly SemaphoreSlim WriteLock = new(1, 1);

    /// <summary>How many session_targets pins the last remote insert added
    /// or changed</summary>
    public int TargetsRecorded { get; private set; }

    public static string DefaultDatabasePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "EvveRa.db3");

    public ACTDataService() : this(DefaultDatabasePath) { }
    internal ACTDataService(string databasePath) => _databasePath = databasePath;

    /// <summary>
    /// Each call opens a fresh connection and creates the three tables if absent, so any public
    /// method works on an empty or missing database file.
    /// </summary>
    private async Task<SQLiteAsyncConnection> OpenAsync()
    {
        var database = new SQLiteAsyncConnection(_databasePath);
        // Lets a writer wait up to five seconds on a locked file instead of failing at once with a
        // busy error.
        await database.SetBusyTimeoutAsync(TimeSpan.FromSeconds(5));
        await database.CreateTableAsync<ACTSessionResultEntity>();
        await database.CreateTableAsync<ACTTelemetryQueueEntity>();
        await database.CreateTableAsync<ACTSessionTargetEntity>();
        return database;
    }

    /// <summary>LocalClient.insert_local: IGNORE semantics via the fixed key,
    /// so finishing is self-protecting and off the writer. Targets ride this
    /// query only on a local play: its managed profile is the one the player
    /// ran with. Remote rows inherit the managed headline (documented
    /// difference -- pre-port rows kept their own profile's headline on both
    /// channels)</summary>
    public async Task<bool> InsertLocalSessionAsync(ACTSessionRecord record)
    {
        var database = await OpenAsync();
        await WriteLock.WaitAsync();
        try
        {
            // OR IGNORE on the fixed row key means a second finish of the same session returns
            // false and leaves the first row untouched.
            return await database.InsertAsync(ToEntity(record, true), "OR IGNORE") > 0;
        }
        finally
        {
            WriteLock.Release();
        }
    }

    /// <summary>LocalClient.load_sessions, query-time merged: each row's
    /// headline from the decoder, overridden by its side-table pin (write
    /// time merge => last write wins), then queried by the document's own
    /// start (LocalClient.communal_date_taken)</summary>
    public async Task<List<ACTStoredSession>> LoadAsync()
    {
        var database = await OpenAsync();
        var rows = await database.Table<ACTSessionResultEntity>().ToListAsync();
        var targetRows = await database.Table<ACTSessionTargetEntity>().ToListAsync();
        // Duplicate session keys in the side table collapse to the first row; null keys are
        // skipped so the dictionary build cannot throw.
        var targets = targetRows
            .Where(row => row.SessionId != null)
            .GroupBy(row => row.SessionId!, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
        // Ordering by date then key with an ordinal comparer keeps the result stable when two
        // sessions share a start time.
        return rows
            .OrderBy(row => row.DateTakenUtcMs)
            .ThenBy(row => row.SessionId, StringComparer.Ordinal)
            .Select(row =>
            {
                var record = ACTDataRules.DecodeStoredRow(
                    row.SessionId, row.DocumentJson,
                    row.LocalTargetAccuracyPct, row.LocalTargetReactionCentis);
                // The pin only fills a record that has neither its own local targets nor a valid
                // target pair; a null record (undecodable document) keeps no pin.
                if (record != null
                    && record.LocalTargetAccuracyPct is null
                    && record.LocalTargetReactionCentis is null
                    && !ACTSessionRecord.IsValidTargetPair(
                        record.TargetAccuracyPct, record.TargetReactionCentis)
                    && targets.TryGetValue(row.SessionId, out var target))
                {
                    record.LocalTargetAccuracyPct = target.AccuracyPct;
                    record.LocalTargetReactionCentis = target.ReactionCentis;
                }
                // The key and pushed flag are kept even when Record is null, so callers can still
                // see rows whose document failed to decode.
                return new ACTStoredSession(row.SessionId, record, row.IsPushedToCloud);
            })
            .ToList();
    }

    /// <summary>load_all_sessions: skips unintelligible documents</summary>
    public async Task<List<ACTSessionRecord>> LoadSessionsAsync() =>
        (await LoadAsync()).Where(row => row.Record != null).Select(row => row.Record!).ToList();

    /// <summary>load_last_practice_highest_level: newest document by
    /// startTimeUnix among PRACTICE rows (ACTSIMULATOR-PORT.md section 2e),
    /// on the session's channel. The managed profile's tail and its cached
    /// headline are resolved once per process start by ACTProfileManager.Begin,
    /// which is where this feeds the absent-defaults-to-last-played precedence
    /// link (ACT-SWIFT.md section 6.2, DEF-024)</summary>
    public async Task<int?> LastPracticeHighestLevelAsync(bool testChannel = false) =>
        ACTSyncRules.LatestPracticeHighestLevel(await LoadSessionsAsync(), testChannel);

    /// <summary>LocalClient.insert_sessions and its companion
    /// _record_fetch_targets in one transaction: the side table is written
    /// BEFORE the IGNORE insert, keyed by the row's own key, with the remote
    /// rows' independent most-trials pin per session - unconditionally, even
    /// when the insert changed nothing, so an independent pass re-pins the
    /// write time merge onto the newest document (LocalClient.py lines
    /// 1084-1086). The merge changes ~AccuracyPct per targets-less remote
    /// row as a side effect, blank userKeys included</summary>
    public async Task<int> InsertRemoteAsync(IReadOnlyList<ACTSessionRecord> sessions)
    {
        // Reset first so an empty or null batch reports zero pins instead of the previous call's
        // count.
        TargetsRecorded = 0;
        if (sessions == null || sessions.Count == 0) return 0;
        var database = await OpenAsync();
        await WriteLock.WaitAsync();
        try
        {
            // LoadAsync runs inside the write lock; it does not take the lock itself, so this does
            // not deadlock.
            var fresh = ACTDataRules.FreshSessions(await LoadAsync(), sessions);
            var sideTable = ACTDataRules.TargetSideTable(sessions);
            var targets = await database.Table<ACTSessionTargetEntity>().ToListAsync();
            var existingTargets = targets
                .Where(row => row.SessionId != null)
                .GroupBy(row => row.SessionId!, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
            var changedTargets = 0;
            var inserted = 0;
            // The side-table writes and the inserts share one transaction, so a failure leaves
            // neither half applied.
            await database.RunInTransactionAsync(connection =>
            {
                foreach (var entry in sideTable)
                {
                    // Counts a pin as changed when the key is new or either value differs;
                    // identical rows are still rewritten but not counted.
                    if (!existingTargets.TryGetValue(entry.Key, out var existing)
                        || existing.AccuracyPct != entry.Value.AccuracyPct
                        || existing.ReactionCentis != entry.Value.AvgReactionCentis)
                        changedTargets++;
                    connection.InsertOrReplace(new ACTSessionTargetEntity
                    {
                        SessionId = entry.Key,
                        AccuracyPct = entry.Value.AccuracyPct,
                        ReactionCentis = entry.Value.AvgReactionCentis,
                    });
                }
                // Fresh rows go in after the pins, and OR IGNORE keeps an existing local row as it
                // was.
                foreach (var record in fresh)
                    inserted += connection.Insert(
                        ToEntity(record, false), "OR IGNORE");
            });
            TargetsRecorded = changedTargets;
            return inserted;
        }
        finally
        {
            WriteLock.Release();
        }
    }

    public async Task MarkPushedAsync(IReadOnlyCollection<string> keys)
    {
        // A null or empty key set returns before opening the database.
        if (keys == null || keys.Count == 0) return;
        var database = await OpenAsync();
        await WriteLock.WaitAsync();
        try
        {
            await database.RunInTransactionAsync(connection =>
            {
                // Keys with no matching row update nothing and raise no error.
                foreach (var key in keys)
                    connection.Execute(
                        "UPDATE ACTSessionResults SET IsPushedToCloud = 1 WHERE SessionId = ?",
                        key);
            });
        }
        finally
        {
            WriteLock.Release();
        }
    }

    /// <summary>
    /// Local plays start unpushed and keep their own targets; remote rows are already in the cloud
    /// and drop local targets.
    /// </summary>
    private static ACTSessionResultEntity ToEntity(ACTSessionRecord record, bool playedHere) => new()
    {
        SessionId = ACTDataRules.RowKey(record),
        DocumentJson = ACTDataRules.EncodeDocument(record),
        DateTakenUtcMs = ACTDataRules.DateTakenUtcMs(record),
        Mode = record.Mode,
        SourcePlatform = record.SyncMetadata?.SourcePlatform,
        IsPushedToCloud = !playedHere,
        LocalTargetAccuracyPct = playedHere ? record.LocalTargetAccuracyPct : null,
        LocalTargetReactionCentis = playedHere ? record.LocalTargetReactionCentis : null,
    };

    public async Task EnqueueTelemetryAsync(ACTTelemetryUpload upload)
    {
        var database = await OpenAsync();
        await WriteLock.WaitAsync();
        try
        {
            // Untrusted rows are purged before each insert so they never count toward the cap
            // below.
            await DropUntrustedTelemetryAsync(database);
            await database.InsertAsync(new ACTTelemetryQueueEntity
            {
                SessionId = upload.SessionId,
                OwnerUid = upload.Uid,
                Mode = upload.Mode,
                CreatedAt = upload.CreatedAt,
                PayloadJson = ACTDataRules.EncodeTelemetry(upload),
            }, "OR IGNORE");
            // Caps the queue at 1000 rows: with 1003 rows the 3 oldest by CreatedAt are deleted,
            // including possibly the one just added if it is oldest.
            var count = await database.Table<ACTTelemetryQueueEntity>().CountAsync();
            if (count > 1000)
                await database.ExecuteAsync(
                    "DELETE FROM ACTTelemetryQueue WHERE SessionId IN (SELECT SessionId FROM ACTTelemetryQueue ORDER BY CreatedAt ASC LIMIT ?)",
                    count - 1000);
        }
        finally
        {
            WriteLock.Release();
        }
    }

    public async Task<List<ACTTelemetryUpload>> LoadTrustedTelemetryAsync()
    {
        var database = await OpenAsync();
        await WriteLock.WaitAsync();
        try
        {
            // Loading also deletes any row that no longer validates, so a read can shrink the
            // queue.
            return (await DropUntrustedTelemetryAsync(database))
                .OrderBy(upload => upload.CreatedAt)
                .ToList();
        }
        finally
        {
            WriteLock.Release();
        }
    }

    public async Task RemoveTelemetryAsync(string sessionId)
    {
        var database = await OpenAsync();
        await WriteLock.WaitAsync();
        try
        {
            await database.ExecuteAsync(
                "DELETE FROM ACTTelemetryQueue WHERE SessionId = ?", sessionId);
        }
        finally
        {
            WriteLock.Release();
        }
    }

    /// <summary>load_pending_upload revalidates that the row is still the
    /// owner and mode it was accepted as; tampered rows are merely skipped by
    /// the load filter in CAT_App, never removed</summary>
    private static async Task<List<ACTTelemetryUpload>> DropUntrustedTelemetryAsync(
        SQLiteAsyncConnection database)
    {
        var trusted = new List<ACTTelemetryUpload>();
        var rows = await database.Table<ACTTelemetryQueueEntity>().ToListAsync();
        foreach (var row in rows)
        {
            // A null result means the row failed revalidation for its stored session, owner and
            // mode; it is deleted, not merely skipped.
            var upload = ACTDataRules.TrustedTelemetry(
                row.SessionId, row.OwnerUid, row.Mode, row.PayloadJson);
            if (upload == null)
                await database.ExecuteAsync(
                    "DELETE FROM ACTTelemetryQueue WHERE SessionId = ?", row.SessionId);
            else trusted.Add(upload);
        }
        return trusted;
    }
}
