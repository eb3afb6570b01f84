/*
 * Merges cloud test results into local storage. UAV documents from the payload are filtered
 * through the pulled run's rows and then passed to the UAV merge. DLT documents are converted to
 * unified records and matched against local rows by normalized test UUID. A matched row may first
 * be flagged for re-upload, and is then overwritten only when ShouldUpdateDLTFromRemote agrees. A
 * UUID with no local match is inserted as a new row.
 */
using QuadeLia.Views.Tests.PBM.DLTSimulator.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace QuadeLia.Services;

public sealed partial class ProgressSyncManager
{
    internal enum LocalOwnerAction
    {
        Claim,
        Keep,
        ReplaceWithCloud
    }

    private async Task SyncUAVResultsAsync(PulledRunRows runRows, System.Text.Json.JsonElement payload)
    {
        // RowsToMergeAsync receives the UAV array read from the payload and returns the documents
        // that go on to MergeRemoteUAVAsync.
        var documents = await runRows.RowsToMergeAsync(
            CATEGORY_UAV,
            ReadPayloadDocumentArray(payload, CATEGORY_UAV));

        await MergeRemoteUAVAsync(documents);
    }

    // DLT remote merge
    private static async Task SyncDLTResultsAsync(List<Dictionary<string, object>> documents)
    {
        // BuildUnifiedDLTFromRemote returns null for documents it cannot convert, and these are
        // dropped before any database work.
        var unifiedDocuments = documents
            .Select(BuildUnifiedDLTFromRemote)
            .Where(item => item is not null)
            .ToList();

        // With nothing convertible, the database is never opened.
        if (unifiedDocuments.Count == 0)
            return;

        var db = CreateDatabaseConnection();
        // Schema setup runs before the table is read, so the entity columns exist when rows are
        // loaded.
        await DLTDataService.EnsureDLTSchemaAsync(db);
        await db.CreateTableAsync<DLTTestResultEntity>();

        var existingEntities = await db.Table<DLTTestResultEntity>().ToListAsync();
        // Local rows are keyed by trimmed, upper-cased UUID. Rows with a blank UUID are left out
        // and can never be matched, and a later duplicate UUID replaces an earlier one in the
        // index.
        var existingByUuid = new Dictionary<string, DLTTestResultEntity>(StringComparer.OrdinalIgnoreCase);
        foreach (var entity in existingEntities)
        {
            if (string.IsNullOrWhiteSpace(entity.TestUUID))
                continue;

            existingByUuid[entity.TestUUID.Trim().ToUpperInvariant()] = entity;
        }

        foreach (var unified in unifiedDocuments)
        {
            // Guid "D" format is hyphenated hex, so 0f8fad5b-d9cb-469f-a165-70867728950e becomes
            // 0F8FAD5B-D9CB-469F-A165-70867728950E, the same shape as the index keys.
            var normalizedUuid = unified.TestUUID.ToString("D").ToUpperInvariant();
            if (existingByUuid.TryGetValue(normalizedUuid, out var existingEntity))
            {
                // When the local row holds full-mode data that the remote map cannot supply, the
                // row is marked for push. This happens even if the remote update below is skipped.
                if (existingEntity.HasFullModeData &&
                    !existingEntity.NeedsCloudPush &&
                    !RemoteFullModeMapDecodes(unified.FullModeData))
                {
                    existingEntity.NeedsCloudPush = true;
                    await db.UpdateAsync(existingEntity);
                }

                if (!ShouldUpdateDLTFromRemote(existingEntity, unified))
                    continue;

                // Missing timestamps fall back to DateTime.MinValue, so with no remote metadata
                // remoteWasEdited is false. A remote 10:05 UTC against a local 10:00 UTC makes it
                // true.
                var remoteModifiedAt = unified.SyncMetadata?.ModifiedAt.ToUniversalTime() ?? DateTime.MinValue;
                var localModifiedAt = existingEntity.CloudModifiedAtUtc ?? DateTime.MinValue;
                var remoteWasEdited = remoteModifiedAt > localModifiedAt;
                ApplyRemoteDLTFieldsToEntity(existingEntity, unified, remoteWasEdited);
                await db.UpdateAsync(existingEntity);
                continue;
            }

            var entity = CreateDLTEntityFromRemote(unified);
            await db.InsertAsync(entity);
            // Indexing the new entity makes a repeated UUID later in the same batch update this
            // row instead of inserting a second one.
            existingByUuid[normalizedUuid] = entity;
        }
    }
}
