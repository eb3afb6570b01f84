using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using QuadeLia.Services;

namespace QuadeLia.Views.Tests.PBM.ACTSimulator.Engine;

/// <summary>What a sync pass does with the local rows after a pull: the keys already in the cloud
/// (marked pushed without sending) and the documents still to upload.</summary>
public sealed record ACTUploadPlan(IReadOnlyCollection<string> AlreadyInCloud, IReadOnlyList<ACTUploadItem> ToSend);

/// <summary>
/// The row and batch rules shared by the local store (ACTDataService), the in-memory seam and the
/// cloud reconciliation (ACTSessionSync): row keys and the stored document form, which pulled
/// records are new, the side table of authored targets, the upload plan and its batches, and how a
/// gateway reply is judged.
/// </summary>
public static class ACTDataRules
{
    /// <summary>The snapshot lane that holds the cloud's ACT documents, and the push category.</summary>
    public const string Category = "act";

    // ---- Rows -----------------------------------------------------------

    /// <summary>The key a session is stored under: its canonical identity, else its own id.</summary>
    public static string RowKey(ACTSessionRecord record) => ACTSyncRules.Identity(record);

    /// <summary>The start of the session in Unix milliseconds (UTC); 0 when it has no date.</summary>
    public static long DateTakenUtcMs(ACTSessionRecord record)
    {
        if (record?.DateTaken is not { } date) return 0;
        var utc = date.Kind == DateTimeKind.Local ? date.ToUniversalTime() : DateTime.SpecifyKind(date, DateTimeKind.Utc);
        return new DateTimeOffset(utc).ToUnixTimeMilliseconds();
    }

    /// <summary>The stored document: the cloud payload shape as JSON, dates as ISO text.</summary>
    public static string EncodeDocument(ACTSessionRecord record)
        => JsonSerializer.Serialize(record.FirestoreData());

    /// <summary>A stored row back as a record, with the row's local targets; null when the document
    /// cannot be read.</summary>
    public static ACTSessionRecord? DecodeStoredRow(string sessionId, string documentJson,
        int? localTargetAccuracyPct, int? localTargetReactionCentis)
    {
        var record = DecodeDocument(documentJson, sessionId);
        if (record == null) return null;
        record.LocalTargetAccuracyPct = localTargetAccuracyPct;
        record.LocalTargetReactionCentis = localTargetReactionCentis;
        return record;
    }

    private static ACTSessionRecord? DecodeDocument(string? json, string? documentId)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Object) return null;
            return ACTSessionRecord.FromFirestore(
                JsonElementConverter.ToDictionary(document.RootElement)!, documentId ?? string.Empty);
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// The pulled records that are new to the store: a record whose identity disagrees with itself,
    /// or whose reserved ids are already held by a stored row or an earlier record of the same
    /// pull, is left out, so one id is never stored twice.
    /// </summary>
    public static List<ACTSessionRecord> FreshSessions(IEnumerable<ACTStoredSession> stored,
        IEnumerable<ACTSessionRecord> sessions)
    {
        var taken = new HashSet<string>(StringComparer.Ordinal);
        foreach (var row in stored ?? Enumerable.Empty<ACTStoredSession>())
        {
            if (!string.IsNullOrEmpty(row.Key)) taken.Add(row.Key);
            if (row.Record != null) taken.UnionWith(ACTSyncRules.ReservedIds(row.Record));
        }

        var fresh = new List<ACTSessionRecord>();
        foreach (var record in sessions ?? Enumerable.Empty<ACTSessionRecord>())
        {
            if (record == null || !ACTSyncRules.HasConsistentIdentity(record)) continue;
            var ids = ACTSyncRules.ReservedIds(record);
            if (ids.Count == 0 || ids.Overlaps(taken)) continue;
            taken.UnionWith(ids);
            fresh.Add(record);
        }
        return fresh;
    }

    /// <summary>
    /// The authored targets of pulled records, by row key: only valid pairs count, and where one key
    /// comes more than once the record with the most answered items sets it (the first on a tie).
    /// </summary>
    public static Dictionary<string, ACTPassTargets> TargetSideTable(IEnumerable<ACTSessionRecord> sessions)
    {
        var table = new Dictionary<string, ACTPassTargets>(StringComparer.Ordinal);
        var trials = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var record in sessions ?? Enumerable.Empty<ACTSessionRecord>())
        {
            if (record == null
                || !ACTSessionRecord.IsValidTargetPair(record.TargetAccuracyPct, record.TargetReactionCentis))
                continue;
            var key = RowKey(record);
            if (string.IsNullOrEmpty(key)) continue;
            var answered = record.Attempts.Sum(attempt => attempt.Answered ?? 0);
            if (trials.TryGetValue(key, out var best) && answered <= best) continue;
            trials[key] = answered;
            table[key] = new ACTPassTargets(record.TargetAccuracyPct!.Value, record.TargetReactionCentis!.Value);
        }
        return table;
    }

    // ---- Owners ---------------------------------------------------------

    /// <summary>The uid a run is saved under: none for an anonymous or blank account.</summary>
    public static string? RunOwnerUid(string? uid, bool isAnonymous)
        => isAnonymous || string.IsNullOrWhiteSpace(uid) ? null : uid;

    // ---- Cloud reconciliation --------------------------------------------

    /// <summary>The ACT documents of a progress snapshot, or null when the snapshot has no ACT lane
    /// (the cloud state is then unknown). Entries that are not objects are skipped.</summary>
    public static List<IDictionary<string, object>>? SnapshotDocuments(JsonElement snapshot)
    {
        if (snapshot.ValueKind != JsonValueKind.Object
            || !snapshot.TryGetProperty(Category, out var lane)
            || lane.ValueKind != JsonValueKind.Array)
            return null;
        var documents = new List<IDictionary<string, object>>();
        foreach (var item in lane.EnumerateArray())
        {
            if (item.ValueKind == JsonValueKind.Object)
                documents.Add(JsonElementConverter.ToDictionary(item)!);
        }
        return documents;
    }

    /// <summary>The readable records among pulled documents; the document id is the stored
    /// documentId, else the document's "id".</summary>
    public static List<ACTSessionRecord> RemoteSessions(IEnumerable<IDictionary<string, object>> documents)
    {
        var sessions = new List<ACTSessionRecord>();
        foreach (var document in documents ?? Enumerable.Empty<IDictionary<string, object>>())
        {
            var id = (document.TryGetValue("documentId", out var docId) ? docId as string : null)
                ?? (document.TryGetValue("id", out var plainId) ? plainId as string : null)
                ?? string.Empty;
            if (ACTSessionRecord.FromFirestore(document, id) is { } record) sessions.Add(record);
        }
        return sessions;
    }

    /// <summary>
    /// Local rows not yet pushed: those whose identity the cloud already holds are only marked;
    /// the rest go up when the gateway would accept them, in their canonical form.
    /// </summary>
    public static ACTUploadPlan PlanUpload(IEnumerable<ACTStoredSession> local, IEnumerable<ACTSessionRecord> remote)
    {
        var inCloud = new HashSet<string>(StringComparer.Ordinal);
        foreach (var record in remote ?? Enumerable.Empty<ACTSessionRecord>())
            if (record != null) inCloud.UnionWith(ACTSyncRules.ReservedIds(record));

        var already = new List<string>();
        var toSend = new List<ACTUploadItem>();
        foreach (var row in local ?? Enumerable.Empty<ACTStoredSession>())
        {
            if (row.IsPushed || row.Record == null) continue;
            if (ACTSyncRules.ReservedIds(row.Record).Overlaps(inCloud) || inCloud.Contains(row.Key))
            {
                already.Add(row.Key);
                continue;
            }
            if (ACTSyncRules.GatewayCandidate(row.Record) is { } candidate)
                toSend.Add(new ACTUploadItem(row.Key, candidate));
        }
        return new ACTUploadPlan(already, toSend);
    }

    /// <summary>The items in order, in batches of at most <paramref name="size"/>.</summary>
    public static IEnumerable<List<ACTUploadItem>> Batches(IReadOnlyList<ACTUploadItem> items, int size)
    {
        if (size <= 0) throw new ArgumentOutOfRangeException(nameof(size));
        for (var start = 0; start < items.Count; start += size)
            yield return items.Skip(start).Take(size).ToList();
    }

    /// <summary>The categories body of one push: the batch's documents under the ACT category.</summary>
    public static Dictionary<string, object?> PushCategories(IEnumerable<ACTUploadItem> batch)
        => new(StringComparer.Ordinal)
        {
            [Category] = batch.Select(item => (object?)item.Document.FirestoreData()).ToList(),
        };

    /// <summary>
    /// A success confirms the batch unless the reply rejects the ACT category or accepts fewer
    /// documents than were sent. A client error (4xx, but not 429) rejects this batch only; any
    /// other failure (no response, 429, 5xx) stops the pass.
    /// </summary>
    public static ACTBatchVerdict BatchVerdict(ACTGatewayReply reply, int sent)
    {
        if (reply == null) return ACTBatchVerdict.Stop;
        if (reply.IsSuccess)
        {
            return RejectsCategory(reply.Payload, Category) || AcceptedFewer(reply.Payload, sent)
                ? ACTBatchVerdict.Rejected
                : ACTBatchVerdict.Confirmed;
        }
        return reply.StatusCode is >= 400 and <= 499 and not 429
            ? ACTBatchVerdict.Rejected
            : ACTBatchVerdict.Stop;
    }

    private static bool RejectsCategory(JsonElement payload, string category)
    {
        if (payload.ValueKind != JsonValueKind.Object) return false;
        if (payload.TryGetProperty("rejectedCategories", out var names) && names.ValueKind == JsonValueKind.Array
            && names.EnumerateArray().Any(name => name.ValueKind == JsonValueKind.String
                && string.Equals(name.GetString()?.Trim(), category, StringComparison.OrdinalIgnoreCase)))
            return true;
        return payload.TryGetProperty("rejected", out var items) && items.ValueKind == JsonValueKind.Array
            && items.EnumerateArray().Any(item => item.ValueKind == JsonValueKind.Object
                && item.TryGetProperty("category", out var name) && name.ValueKind == JsonValueKind.String
                && string.Equals(name.GetString()?.Trim(), category, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>True when the reply names a count of accepted items ("accepted") below the count sent.</summary>
    private static bool AcceptedFewer(JsonElement payload, int sent)
        => payload.ValueKind == JsonValueKind.Object
            && payload.TryGetProperty("accepted", out var accepted)
            && accepted.ValueKind == JsonValueKind.Number
            && (!accepted.TryGetInt32(out var count) || count < sent);

    // ---- Telemetry ------------------------------------------------------

    /// <summary>The chunk's createdAt: the queued Unix seconds as ISO text.</summary>
    public static object TelemetryCreatedAt(double createdAtUnixSeconds)
        => ACTSessionRecord.IsoDate(DateTime.UnixEpoch.AddSeconds(
            double.IsFinite(createdAtUnixSeconds) ? createdAtUnixSeconds : 0));

    /// <summary>Telemetry counts as delivered only on a success that accepts every chunk sent.</summary>
    public static bool TelemetryConfirmed(ACTGatewayReply reply, int chunkCount)
        => reply != null && reply.IsSuccess && !AcceptedFewer(reply.Payload, chunkCount);

    /// <summary>The queued form of an upload.</summary>
    public static string EncodeTelemetry(ACTTelemetryUpload upload) => JsonSerializer.Serialize(upload);

    /// <summary>
    /// A queued upload read back, or null when it no longer holds up: unreadable, without an owner or
    /// events, of an unknown mode, or no longer the session, owner and mode its row was queued as.
    /// </summary>
    public static ACTTelemetryUpload? TrustedTelemetry(string sessionId, string ownerUid, string mode, string payloadJson)
    {
        if (string.IsNullOrWhiteSpace(payloadJson)) return null;
        ACTTelemetryUpload? upload;
        try { upload = JsonSerializer.Deserialize<ACTTelemetryUpload>(payloadJson); }
        catch (JsonException) { return null; }
        catch (NotSupportedException) { return null; }
        if (upload == null || upload.Events == null || string.IsNullOrWhiteSpace(upload.Uid)) return null;
        if (ACTRawValues.ToMode(upload.Mode) is null) return null;
        if (!string.Equals(upload.SessionId, sessionId, StringComparison.Ordinal)
            || !string.Equals(upload.Uid, ownerUid, StringComparison.Ordinal)
            || !string.Equals(upload.Mode, mode, StringComparison.Ordinal))
            return null;
        return upload;
    }
}
