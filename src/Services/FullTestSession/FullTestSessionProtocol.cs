/*
 * Builds and checks the JSON ops a client sends to the fullTestSessionSync function, along with
 * the limits they must respect. A component result goes through SanitizePayload first: it strips
 * server-owned keys and nulls, rewrites identity ids to the attempt id, normalizes dates and caps
 * the canonical size. PrepareComponentOp then wraps the result. Start, component and abandon ops
 * take their opId from the record's queued PendingOps, while list and config ops take one from the
 * caller. BuildRequest packs prepared ops into one envelope, and BuildBatches splits a longer
 * sequence into as many envelopes as the op-count and body-size caps require. Every member is
 * static and holds no state beyond read-only tables.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using QuadeLia.Models;

namespace QuadeLia.Services.FullTestSession;

/// <summary>
/// The wire contract of the full-test session sync function, as C#.
///
/// Pure functions only: no HTTP, no storage, no UI. The transport and the
/// orchestrator layer on top, so every branch here is unit-testable.
/// </summary>
public static class FullTestSessionProtocol
{
    public const string FunctionName = "fullTestSessionSync";
    /// <summary>
    /// This matches WriterPattern below, which accepts any run of digits after the "@", for example
    /// "fullTestSessionSync@12".
    /// </summary>
    public const string WriterName = "fullTestSessionSync@1";
    public const int MaxOpsPerRequest = 20;
    /// <summary>
    /// 262144 bytes is 256 KiB. BuildRequest measures it on the UTF-8 bytes of the whole envelope.
    /// </summary>
    public const int MaxBodyBytes = 262144;
    /// <summary>
    /// Counted in UTF-8 bytes of the stored snapshot string and checked in PrepareStartOp.
    /// </summary>
    public const int MaxSnapshotBytes = 6000;
    /// <summary>
    /// 65536 bytes is 64 KiB. The limit is measured on the canonical form of the sanitized payload,
    /// not on the compact JSON that SanitizePayload returns.
    /// </summary>
    public const int MaxPayloadCanonicalBytes = 65536;
    public const int ListPageSize = 50;
    public const int MaxStringLength = 4000;
    public const int MaxArrayLength = 200;
    public const int MaxKeyLength = 80;
    /// <summary>
    /// This is 2^53 − 1, the largest integer a JavaScript number holds exactly.
    /// </summary>
    public const long MaxSafeInteger = 9007199254740991;
    /// <summary>
    /// Names runAttemptId nested under fullModeData. CleanPayload strips that key at any depth, and
    /// CheckNoServerOwnedKeys rejects it.
    /// </summary>
    public const string ServerOwnedNestedKey = "fullModeData.runAttemptId";

    /// <summary>
    /// A decoded reply result whose outcome is outside this set is still returned, but it is marked
    /// UpdateRequired.
    /// </summary>
    public static readonly IReadOnlySet<string> Outcomes =
        Set("applied", "duplicate", "conflict", "late", "rejected", "paused");

    public static readonly IReadOnlySet<string> SessionStates =
        Set("inProgress", "completed", "abandoned");

    public static readonly IReadOnlySet<string> ComponentStates =
        Set("pending", "completed");

    public static readonly IReadOnlySet<string> Platforms =
        Set("iOS", "macOS", "Android", "Windows");

    public static readonly IReadOnlySet<string> Kinds =
        Set("academic", "simulator");

    public static readonly IReadOnlySet<string> Codes =
        Set("MST", "RCT", "MCT", "ANIT", "UAV", "TI", "DLT", "RC", "ACT");

    public static readonly IReadOnlySet<string> AcademicCodes =
        Set("MST", "RCT", "MCT", "ANIT");

    public static readonly IReadOnlySet<string> Presets =
        Set("all", "anit", "acad", "sims", "oar");

    public static readonly IReadOnlySet<string> Exams = Set("ASTB", "OAR");

    public static readonly IReadOnlySet<string> Ops =
        Set("start", "component", "abandon", "list", "config");

    /// <summary>
    /// A reply reason outside this set marks the result UpdateRequired. Several exception messages
    /// in this class start with one of these codes and a colon, for example "payload_too_large:
    /// canonical_size".
    /// </summary>
    public static readonly IReadOnlySet<string> Reasons =
        Set("bad_request", "bad_id", "bad_hash", "schema_version", "unknown_code",
            "unknown_preset", "exam_preset_mismatch", "snapshot_mismatch", "index_mismatch",
            "kind_mismatch", "no_session", "lock_mismatch", "attempt_reused", "op_reused",
            "act_run_mismatch", "result_id_mismatch", "act_keys", "run_keys_in_payload",
            "payload_too_large", "snapshot_too_large", "too_many_conflicts", "completed",
            "abandoned_start", "transient");

    // `documentId` is server-owned everywhere except at the ACT root, where it
    // is kept; it never survives inside fullModeData.
    public static readonly IReadOnlySet<string> ServerOwnedKeys =
        Set("fullRunId", "fullRunIndex", "fullRunCount", "fullRunPlan", "fullRunConflict",
            "isFullASTB", "isFullOAR", "sharedUUID", "syncMetadata", "documentId");

    public static readonly System.Text.RegularExpressions.Regex WriterPattern =
        new("^fullTestSessionSync@[0-9]+$", RegexOptions.Compiled);

    /// <summary>
    /// Only uppercase hex is accepted. A Guid formatted by .NET's default ToString is lowercase, so
    /// it must be upper-cased before it passes.
    /// </summary>
    public static readonly System.Text.RegularExpressions.Regex UpperUuidPattern =
        new("^[0-9A-F]{8}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{12}$", RegexOptions.Compiled);

    /// <summary>Per-code cloud category.</summary>
    private static readonly IReadOnlyDictionary<string, string> Categories =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["MST"] = "academicTests",
            ["RCT"] = "academicTests",
            ["MCT"] = "academicTests",
            ["ANIT"] = "academicTests",
            ["UAV"] = "simulators/uav/sessions",
            ["TI"] = "simulators/terrainIdentification/sessions",
            ["DLT"] = "simulators/dichoticListening/sessions",
            ["RC"] = "simulators/rearCockpit/sessions",
            ["ACT"] = "simulators/attentionControl/sessions"
        };

    /// <summary>The local <c>testType</c> stamped on an academic result row.</summary>
    private static readonly IReadOnlyDictionary<string, string> TestTypes =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["MST"] = "Math Skills Test",
            ["RCT"] = "Reading Comprehension Test",
            ["MCT"] = "Mechanical Comprehension Test",
            ["ANIT"] = "Aviation and Nautical Information Test"
        };

    /// <summary>
    /// Every set uses ordinal comparison, so membership is case-sensitive: "mst" is not a known
    /// code.
    /// </summary>
    private static IReadOnlySet<string> Set(params string[] values) => new HashSet<string>(values, StringComparer.Ordinal);

    public static bool IsUpperUuid(string? value) =>
        !string.IsNullOrEmpty(value) && UpperUuidPattern.IsMatch(value!);

    public static bool IsKnownCode(string? code) => !string.IsNullOrEmpty(code) && Codes.Contains(code!);

    /// <summary>
    /// Any code outside AcademicCodes yields "simulator", including unknown and null codes.
    /// </summary>
    public static string KindForCode(string code) => AcademicCodes.Contains(code ?? string.Empty)
        ? "academic"
        : "simulator";

    /// <summary>
    /// An unknown or null code returns an empty string instead of throwing. TestTypeForCode does
    /// the same for simulator codes.
    /// </summary>
    public static string CategoryForCode(string code) =>
        Categories.TryGetValue(code ?? string.Empty, out var value) ? value : string.Empty;

    public static string TestTypeForCode(string code) =>
        TestTypes.TryGetValue(code ?? string.Empty, out var value) ? value : string.Empty;

    /// <summary>
    /// The protocol timestamp format: UTC, milliseconds, the literal
    /// <c>'T'</c> between the fields and a trailing <c>Z</c>.
    /// </summary>
    public static string FormatTimestamp(DateTime value)
    {
        // ToUniversalTime treats a DateTime of Unspecified kind as local time. The "fff" specifier
        // truncates sub-millisecond digits rather than rounding them.
        return value.ToUniversalTime()
            .ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
    }

    public static bool IsProtocolTimestamp(string? value)
    {
        // The regex fixes the exact shape: three fractional digits and a literal Z, with no
        // offset.
        if (string.IsNullOrEmpty(value)
            || !System.Text.RegularExpressions.Regex.IsMatch(value!,
                "^[0-9]{4}-[0-9]{2}-[0-9]{2}T[0-9]{2}:[0-9]{2}:[0-9]{2}\\.[0-9]{3}Z$"))
        {
            return false;
        }
        // The regex admits impossible values such as month 13 or hour 25, and TryParseExact then
        // rejects them.
        return DateTime.TryParseExact(
            value,
            "yyyy-MM-dd'T'HH:mm:ss.fff'Z'",
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
            out _);
    }

    // -- Payload hygiene -----------------------------------------------------

    /// <summary>
    /// Drops server-owned keys and nulls, rewrites the identity keys to the
    /// attempt id, normalizes dates and enforces the canonical size limit.
    /// ACT keeps <c>documentId</c> at the root but never keeps
    /// <c>fullModeData</c>. Returns the sanitized JSON.
    /// </summary>
    public static string SanitizePayload(string code, string wirePayloadJson, string attemptId)
    {
        // The inputs are checked before any parsing. A bad code or attempt id throws
        // ArgumentException, while bad JSON or a non-object root throws
        // FullTestSessionProtocolException.
        if (!IsKnownCode(code))
        {
            throw new ArgumentException($"Unknown component code {code}", nameof(code));
        }
        if (!IsUpperUuid(attemptId))
        {
            throw new ArgumentException("The attempt id must be an UPPERCASE UUID.", nameof(attemptId));
        }
        if (string.IsNullOrWhiteSpace(wirePayloadJson))
        {
            throw new ArgumentException("A component needs its embedded wire map.", nameof(wirePayloadJson));
        }

        JsonNode? root;
        try
        {
            root = JsonNode.Parse(wirePayloadJson);
        }
        catch (JsonException ex)
        {
            throw new FullTestSessionProtocolException("The embedded wire map is not JSON.", ex);
        }

        // A root that is an array, a scalar or JSON null is rejected.
        if (root is not JsonObject payload)
        {
            throw new FullTestSessionProtocolException("The embedded wire map is not an object.");
        }

        var act = string.Equals(code, "ACT", StringComparison.Ordinal);
        // The order matters here. Cleaning runs first, so identity rewriting never sees a dropped
        // key and then restores testUUID, sessionUUID and the ACT documentId at the root. Dates
        // are normalized last, on the cleaned tree.
        CleanPayload(payload, act, isRoot: true);
        RewriteIdentity(payload, code, attemptId);
        NormalizeDates(payload, code);

        var json = payload.ToJsonString();
        // The size check uses the canonical form, which is what CanonicalPayloadHash hashes.
        var canonical = FullRunCanonicalJson.Canonicalize(json);
        if (Encoding.UTF8.GetByteCount(canonical) > MaxPayloadCanonicalBytes)
        {
            throw new FullTestSessionProtocolException("payload_too_large: canonical_size");
        }
        // Returns the compact JSON in node order, not the canonical string. Callers that hash it
        // canonicalize it again.
        return json;
    }

    /// <summary>
    /// Throws if a component's payload still carries a server-owned key,
    /// an ACT <c>fullModeData</c> or a nested <c>fullModeData.runAttemptId</c>.
    /// </summary>
    public static void EnsureNoServerOwnedKeys(string code, string wirePayloadJson)
    {
        // Blank input passes silently, unlike SanitizePayload, which throws.
        if (string.IsNullOrWhiteSpace(wirePayloadJson))
        {
            return;
        }

        JsonNode? root;
        try
        {
            root = JsonNode.Parse(wirePayloadJson);
        }
        catch (JsonException ex)
        {
            throw new FullTestSessionProtocolException("The embedded wire map is not JSON.", ex);
        }

        // isRoot is true only for this top call. This lets documentId stay at the root of an ACT
        // payload while it is rejected at every nested level.
        CheckNoServerOwnedKeys(root, string.Equals(code, "ACT", StringComparison.Ordinal), isRoot: true);
    }

    private static void CheckNoServerOwnedKeys(JsonNode? node, bool act, bool isRoot)
    {
        if (node is JsonObject obj)
        {
            foreach (var entry in obj)
            {
                // The documentId exemption applies only to the ACT root object. Every other
                // server-owned key is rejected at any depth.
                var keepsDocumentId = act && isRoot && string.Equals(entry.Key, "documentId", StringComparison.Ordinal);
                if (ServerOwnedKeys.Contains(entry.Key) && !keepsDocumentId)
                {
                    throw new FullTestSessionProtocolException($"run_keys_in_payload: {entry.Key}");
                }
                // For ACT, any fullModeData key is rejected at any depth, not only at the root.
                if (act && string.Equals(entry.Key, "fullModeData", StringComparison.Ordinal))
                {
                    throw new FullTestSessionProtocolException("act_keys: fullModeData");
                }
                // For every code, a fullModeData object that still carries runAttemptId is
                // rejected.
                if (entry.Value is JsonObject fullModeData
                    && string.Equals(entry.Key, "fullModeData", StringComparison.Ordinal)
                    && fullModeData.ContainsKey("runAttemptId"))
                {
                    throw new FullTestSessionProtocolException("run_keys_in_payload: fullModeData.runAttemptId");
                }
                if (entry.Value is not null)
                {
                    CheckNoServerOwnedKeys(entry.Value, act, isRoot: false);
                }
            }
            return;
        }

        if (node is JsonArray array)
        {
            foreach (var item in array)
            {
                if (item is not null)
                {
                    CheckNoServerOwnedKeys(item, act, isRoot: false);
                }
            }
        }
    }

    /// <summary>The content hash — SHA-256 of the canonical JSON of the SANITIZED map.</summary>
    public static string CanonicalPayloadHash(string code, string wirePayloadJson, string attemptId)
    {
        // The hash is SHA-256 of the canonicalized, sanitized map. Two wire maps that differ only
        // in dropped keys, nulls, identity ids or date offsets therefore hash the same.
        return FullRunCanonicalJson.Sha256Hex(
            FullRunCanonicalJson.Canonicalize(SanitizePayload(code, wirePayloadJson, attemptId)));
    }

    /// <summary>
    /// Drops server-owned keys and null-valued keys, recursively. A null
    /// inside an array is rejected.
    /// </summary>
    private static void CleanPayload(JsonNode? node, bool act, bool isRoot)
    {
        if (node is JsonObject obj)
        {
            // The keys are copied to a list first, because the loop removes members from the
            // object it walks.
            foreach (var key in obj.Select(p => p.Key).ToList())
            {
                var value = obj[key];
                // The JsonObject indexer returns C# null for a JSON null, so null-valued keys are
                // removed here at every depth.
                if (value is null)
                {
                    obj.Remove(key);
                    continue;
                }
                // documentId survives ONLY at the ACT root; nested it drops.
                if (ServerOwnedKeys.Contains(key)
                    && !(act && isRoot && string.Equals(key, "documentId", StringComparison.Ordinal)))
                {
                    obj.Remove(key);
                    continue;
                }
                // For ACT, fullModeData is removed whole wherever it appears, before it would be
                // walked.
                if (act && string.Equals(key, "fullModeData", StringComparison.Ordinal))
                {
                    obj.Remove(key);
                    continue;
                }
                if (value is JsonObject fullModeData
                    && string.Equals(key, "fullModeData", StringComparison.Ordinal))
                {
                    // For other codes, only runAttemptId leaves fullModeData. The rest of
                    // fullModeData is then cleaned recursively by the next call.
                    fullModeData.Remove("runAttemptId");
                }
                CleanPayload(value, act, isRoot: false);
            }
            return;
        }

        if (node is JsonArray array)
        {
            foreach (var item in array)
            {
                // Unlike an object member, a null array element is not dropped. It fails the whole
                // sanitize call with a bad_request message.
                if (item is null)
                {
                    throw new FullTestSessionProtocolException("bad_request: null_in_array");
                }
                CleanPayload(item, act, isRoot: false);
            }
        }
    }

    /// <summary>
    /// Offset date strings become UTC-Z timestamps: the root <c>dateTaken</c>
    /// always; on simulator components other than ACT also
    /// <c>completedAt</c>, and on UAV each target's <c>dateTaken</c>.
    /// </summary>
    private static void NormalizeDates(JsonNode? node, string code)
    {
        if (node is not JsonObject obj)
        {
            return;
        }

        var act = string.Equals(code, "ACT", StringComparison.Ordinal);
        var academic = string.Equals(code, "MST", StringComparison.Ordinal)
            || string.Equals(code, "RCT", StringComparison.Ordinal)
            || string.Equals(code, "MCT", StringComparison.Ordinal)
            || string.Equals(code, "ANIT", StringComparison.Ordinal);

        // Root dateTaken is normalized for every code. Other nested objects are not visited, apart
        // from UAV targets below.
        NormalizeDateValue(obj, "dateTaken");

        if (!academic && !act)
        {
            NormalizeDateValue(obj, "completedAt");
            if (string.Equals(code, "UAV", StringComparison.Ordinal)
                && obj["targets"] is JsonArray targets)
            {
                // Targets that are not objects are skipped.
                foreach (var target in targets.OfType<JsonObject>())
                {
                    NormalizeDateValue(target, "dateTaken");
                }
            }
        }
    }

    private static void NormalizeDateValue(JsonObject obj, string key)
    {
        // A missing key, a non-string value or a blank string is left as it is.
        if (obj[key] is not JsonValue value
            || !value.TryGetValue<string>(out var raw)
            || string.IsNullOrWhiteSpace(raw))
        {
            return;
        }

        // "FFFFFFF" accepts zero to seven fractional digits. "K" accepts Z, an offset or nothing,
        // and with AssumeUniversal a value with no offset is read as UTC. For example, a time of
        // 14:30:00+02:00 is rewritten as 12:30:00.000Z.
        string[] formats = { "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK" };
        if (!DateTimeOffset.TryParseExact(
                raw, formats, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out var parsed))
        {
            // A string that does not parse is kept unchanged and raises no error.
            return;
        }
        obj[key] = FormatTimestamp(parsed.UtcDateTime);
    }

    private static void RewriteIdentity(JsonNode? node, string code, string attemptId, bool isRoot = true)
    {
        if (node is JsonObject obj)
        {
            foreach (var key in obj.Select(p => p.Key).ToList())
            {
                // Every testUUID and sessionUUID is replaced with the attempt id, at any depth and
                // inside arrays.
                if (string.Equals(key, "testUUID", StringComparison.Ordinal)
                    || string.Equals(key, "sessionUUID", StringComparison.Ordinal))
                {
                    obj[key] = attemptId;
                    continue;
                }
                if (isRoot && string.Equals(code, "ACT", StringComparison.Ordinal)
                    && string.Equals(key, "documentId", StringComparison.Ordinal))
                {
                    obj[key] = attemptId;
                    continue;
                }
                // Null children are skipped. Objects and arrays are walked with isRoot false.
                if (obj[key] is { } child)
                {
                    RewriteIdentity(child, code, attemptId, isRoot: false);
                }
            }

            // These root keys are added even when the input lacked them. For example, a UAV map
            // with neither id ends up with both testUUID and sessionUUID set to the attempt id.
            if (isRoot)
            {
                obj["testUUID"] = attemptId;
                if (string.Equals(code, "UAV", StringComparison.Ordinal))
                {
                    obj["sessionUUID"] = attemptId;
                }
                if (string.Equals(code, "ACT", StringComparison.Ordinal))
                {
                    obj["documentId"] = attemptId;
                }
            }
        }
        else if (node is JsonArray array)
        {
            foreach (var item in array)
            {
                RewriteIdentity(item, code, attemptId, isRoot: false);
            }
        }
    }

    // -- Op preparation ------------------------------------------------------

    public static FullTestSessionPreparedOp PrepareStartOp(
        FullRunRecord record,
        string platform,
        string appVersion)
    {
        if (record is null)
        {
            throw new ArgumentNullException(nameof(record));
        }
        // The run id becomes sessionId on the wire, so it must be an uppercase UUID.
        if (!IsUpperUuid(record.RunId))
        {
            throw new FullTestSessionProtocolException("The run id is not an UPPERCASE UUID.");
        }
        // The snapshot must be non-blank and at most 6000 UTF-8 bytes.
        if (string.IsNullOrWhiteSpace(record.Snapshot) || Encoding.UTF8.GetByteCount(record.Snapshot) > MaxSnapshotBytes)
        {
            throw new FullTestSessionProtocolException("The run record has no usable snapshot.");
        }

        // Throws when no start op is queued. Otherwise the queued op's opId is reused, so
        // rebuilding the same op keeps the same opId.
        var pending = PendingOp(record, "start");
        // The snapshot must be a JSON object with an Int32 planVersion. Text that is not JSON at
        // all throws from the JSON parser.
        var planVersion = SnapshotPlanVersion(record.Snapshot);

        var json = new JsonObject
        {
            ["opId"] = pending.OpId,
            ["op"] = "start",
            ["sessionId"] = record.RunId,
            ["exam"] = record.Exam,
            ["preset"] = record.Preset,
            ["planVersion"] = planVersion,
            ["snapshot"] = record.Snapshot,
            ["lockHash"] = record.LockHash,
            ["actProfileSnapshot"] = ActSnapshotNode(record.ActProfileSnapshot),
            ["qaShortened"] = record.QaShortened,
            ["componentsExpected"] = record.Components.Count,
            ["platform"] = platform ?? string.Empty,
            ["appVersion"] = appVersion ?? string.Empty,
            ["clientAt"] = FormatTimestamp(record.CreatedAtUtc)
        }.ToJsonString();

        // Start ops carry no index or attempt id.
        return new FullTestSessionPreparedOp(
            json, pending.OpId, "start", null, null);
    }

    public static FullTestSessionPreparedOp PrepareComponentOp(
        FullRunRecord record,
        int index,
        string platform,
        string appVersion)
    {
        if (record is null)
        {
            throw new ArgumentNullException(nameof(record));
        }
        // The component is matched on its Index property, not its position in the list. A missing
        // index throws ArgumentOutOfRangeException.
        var component = record.Components.FirstOrDefault(c => c.Index == index)
            ?? throw new ArgumentOutOfRangeException(
                nameof(index),
                $"No component {index} in run {record.RunId}.");
        if (!component.IsCompleted)
        {
            throw new FullTestSessionProtocolException("A pending component has no result to upload.");
        }
        if (!IsUpperUuid(component.AttemptId))
        {
            throw new FullTestSessionProtocolException("The completed component has no attempt id.");
        }
        if (string.IsNullOrWhiteSpace(component.WirePayloadJson))
        {
            throw new FullTestSessionProtocolException("The completed component has no embedded wire map.");
        }

        // Filtering by both index and attempt id keeps a queued op from an earlier attempt at the
        // same index from being picked.
        var pending = PendingOp(record, "component", index, component.AttemptId);
        var data = SanitizePayload(component.Code, component.WirePayloadJson!, component.AttemptId!);
        // Re-check the sanitized map at the wire boundary.
        EnsureNoServerOwnedKeys(component.Code, data);

        // clientAt falls back to the record's update time when the component has no completion
        // time. The sanitized data is parsed back into a node so it is embedded as an object, not
        // as a string.
        var json = new JsonObject
        {
            ["opId"] = pending.OpId,
            ["op"] = "component",
            ["sessionId"] = record.RunId,
            ["lockHash"] = record.LockHash,
            ["index"] = component.Index,
            ["code"] = component.Code,
            ["kind"] = component.Kind,
            ["attemptId"] = component.AttemptId,
            ["platform"] = platform ?? string.Empty,
            ["appVersion"] = appVersion ?? string.Empty,
            ["clientAt"] = FormatTimestamp(component.CompletedAtUtc ?? record.UpdatedAtUtc),
            ["qaShortened"] = component.QaShortened,
            ["result"] = new JsonObject
            {
                ["category"] = CategoryForCode(component.Code),
                ["data"] = JsonNode.Parse(data)
            }
        }.ToJsonString();

        return new FullTestSessionPreparedOp(
            json, pending.OpId, "component", component.Index, component.AttemptId);
    }

    public static FullTestSessionPreparedOp PrepareAbandonOp(
        FullRunRecord record,
        string platform,
        string appVersion)
    {
        if (record is null)
        {
            throw new ArgumentNullException(nameof(record));
        }
        if (!IsUpperUuid(record.RunId))
        {
            throw new FullTestSessionProtocolException("The run id is not an UPPERCASE UUID.");
        }

        // clientAt for abandon is the queued op's creation time, not a record time.
        var pending = PendingOp(record, "abandon");
        var json = new JsonObject
        {
            ["opId"] = pending.OpId,
            ["op"] = "abandon",
            ["sessionId"] = record.RunId,
            ["platform"] = platform ?? string.Empty,
            ["appVersion"] = appVersion ?? string.Empty,
            ["clientAt"] = FormatTimestamp(pending.CreatedAtUtc)
        }.ToJsonString();

        return new FullTestSessionPreparedOp(
            json, pending.OpId, "abandon", null, null);
    }

    public static FullTestSessionPreparedOp PrepareListOp(
        string opId,
        string? changedSince,
        string? cursorUpdatedAt,
        string? cursorSessionId)
    {
        // List and config ops are not taken from the record's queue. Their opId comes from the
        // caller and must be an uppercase UUID.
        if (!IsUpperUuid(opId))
        {
            throw new ArgumentException("The list opId must be an UPPERCASE UUID.", nameof(opId));
        }
        // An empty cursor session id is allowed. A non-empty one must be an uppercase UUID.
        if (!string.IsNullOrEmpty(cursorSessionId) && !IsUpperUuid(cursorSessionId))
        {
            throw new ArgumentException("cursor.sessionId must be an UPPERCASE UUID.", nameof(cursorSessionId));
        }

        // The cursor is {updatedAt, sessionId}, sent whole or not at all.
        JsonNode? cursor = null;
        // If either part is given, both fields are sent. For example, giving only updatedAt yields
        // {"updatedAt": ..., "sessionId": ""}.
        if (!string.IsNullOrEmpty(cursorUpdatedAt) || !string.IsNullOrEmpty(cursorSessionId))
        {
            cursor = new JsonObject
            {
                ["updatedAt"] = cursorUpdatedAt ?? string.Empty,
                ["sessionId"] = cursorSessionId ?? string.Empty
            };
        }

        // An empty changedSince and a missing cursor are both written as explicit JSON nulls, not
        // omitted.
        var json = new JsonObject
        {
            ["opId"] = opId,
            ["op"] = "list",
            ["changedSince"] = string.IsNullOrEmpty(changedSince) ? null : changedSince,
            ["cursor"] = cursor
        }.ToJsonString();

        return new FullTestSessionPreparedOp(json, opId, "list", null, null);
    }

    public static FullTestSessionPreparedOp PrepareConfigOp(string opId)
    {
        if (!IsUpperUuid(opId))
        {
            throw new ArgumentException("The config opId must be an UPPERCASE UUID.", nameof(opId));
        }
        var json = new JsonObject { ["opId"] = opId, ["op"] = "config" }.ToJsonString();
        return new FullTestSessionPreparedOp(json, opId, "config", null, null);
    }

    // -- Envelope + batching -------------------------------------------------

    public static FullTestSessionRequest BuildRequest(
        IReadOnlyList<FullTestSessionPreparedOp> ops,
        FullTestSessionClientInfo? clientInfo)
    {
        if (ops is null)
        {
            throw new ArgumentNullException(nameof(ops));
        }
        // An envelope must hold 1 to 20 ops.
        if (ops.Count < 1)
        {
            throw new FullTestSessionProtocolException("bad_request: no ops");
        }
        if (ops.Count > MaxOpsPerRequest)
        {
            throw new FullTestSessionProtocolException("too_many_ops");
        }

        var array = new JsonArray();
        foreach (var op in ops)
        {
            // Each op's stored text is parsed back into a node, so the envelope embeds op objects
            // rather than strings.
            array.Add(JsonNode.Parse(op.JsonText));
        }

        var envelope = new JsonObject { ["ops"] = array };
        // A null clientInfo omits the key. A clientInfo whose fields are all empty still sends
        // "clientInfo": {}.
        if (clientInfo is not null)
        {
            var info = new JsonObject();
            if (!string.IsNullOrEmpty(clientInfo.Platform)) info["platform"] = clientInfo.Platform;
            if (!string.IsNullOrEmpty(clientInfo.AppVersion)) info["appVersion"] = clientInfo.AppVersion;
            if (!string.IsNullOrEmpty(clientInfo.DeviceId)) info["deviceId"] = clientInfo.DeviceId;
            envelope["clientInfo"] = info;
        }

        // The size limit applies to the exact UTF-8 bytes that will be sent as the body.
        var body = Encoding.UTF8.GetBytes(envelope.ToJsonString());
        if (body.Length > MaxBodyBytes)
        {
            throw new FullTestSessionProtocolException("body_too_large");
        }

        // The op list is copied, so later changes to the caller's list do not reach the request.
        return new FullTestSessionRequest(ops.ToList(), clientInfo, body);
    }

    /// <summary>
    /// Groups ops, in order, into requests of at most
    /// <see cref="MaxOpsPerRequest"/> ops and <see cref="MaxBodyBytes"/>
    /// bytes. An op that is too large on its own throws.
    /// </summary>
    public static IReadOnlyList<FullTestSessionRequest> BuildBatches(
        IReadOnlyList<FullTestSessionPreparedOp> ops,
        FullTestSessionClientInfo? clientInfo)
    {
        if (ops is null)
        {
            throw new ArgumentNullException(nameof(ops));
        }
        if (ops.Count == 0)
        {
            throw new FullTestSessionProtocolException("bad_request: no ops");
        }

        // The result is built greedily: each op is tried on the end of the current batch, and the
        // batch is flushed when the count or size cap would be exceeded. Input order is kept
        // across batches.
        var batches = new List<FullTestSessionRequest>();
        var current = new List<FullTestSessionPreparedOp>();

        foreach (var op in ops)
        {
            // Each trial builds a full envelope to measure the real body size, including
            // clientInfo.
            var candidate = new List<FullTestSessionPreparedOp>(current) { op };
            // When current already holds 20 ops, this block is skipped and the batch is flushed
            // below. A FullTestSessionProtocolException other than body_too_large propagates out.
            if (candidate.Count <= MaxOpsPerRequest)
            {
                try
                {
                    BuildRequest(candidate, clientInfo);
                    current = candidate;
                    continue;
                }
                catch (FullTestSessionProtocolException ex) when (ex.Message == "body_too_large")
                {
                    // Fall through: flush and start a new batch.
                }
            }

            // An empty current batch means this op alone exceeded the body limit. Building it
            // again throws body_too_large to the caller.
            if (current.Count == 0)
            {
                // This op alone exceeds the limit; surface it rather than loop.
                BuildRequest(candidate, clientInfo);
                current = candidate;
                continue;
            }

            // The full batch is flushed and a new one is started with just this op.
            batches.Add(BuildRequest(current, clientInfo));
            current = new List<FullTestSessionPreparedOp> { op };

            // BuildRequest validates; a single oversized op throws here.
            BuildRequest(current, clientInfo);
        }

        // Whatever remains after the loop forms the final, possibly shorter, batch.
        if (current.Count > 0)
        {
            batches.Add(BuildRequest(current, clientInfo));
        }

        // For example, 45 small ops produce batches of 20, 20 and 5.
        return batches;
    }

    // -- Helpers -------------------------------------------------------------

    /// <summary>
    /// The newest queued op of a given operation, matching the index and
    /// attempt id when given. Throws when the record holds no such op.
    /// </summary>
    private static FullRunPendingOp PendingOp(FullRunRecord record, string op, int? index = null, string? attemptId = null)
    {
        // A null index matches any index, and a null or empty attemptId matches any attempt. Both
        // filters use ordinal, exact comparisons.
        var candidates = record.PendingOps
            .Where(p => string.Equals(p.Op, op, StringComparison.Ordinal)
                        && (!index.HasValue || p.Index == index)
                        && (string.IsNullOrEmpty(attemptId)
                            || string.Equals(p.AttemptId, attemptId, StringComparison.Ordinal)))
            .ToList();
        if (candidates.Count == 0)
        {
            throw new FullTestSessionProtocolException($"No queued {op} op exists for run {record.RunId}.");
        }
        // When several ops match, the last one in PendingOps order wins.
        return candidates[^1];
    }

    /// <summary>Reads <c>planVersion</c> out of the stored snapshot.</summary>
    private static int SnapshotPlanVersion(string snapshot)
    {
        using var doc = JsonDocument.Parse(snapshot);
        // planVersion must be a JSON number that fits Int32. A string such as "2" or a fractional
        // number fails.
        if (doc.RootElement.ValueKind != JsonValueKind.Object
            || !doc.RootElement.TryGetProperty("planVersion", out var value)
            || !value.TryGetInt32(out var version))
        {
            throw new FullTestSessionProtocolException("The run snapshot has no planVersion.");
        }
        return version;
    }

    private static JsonNode? ActSnapshotNode(FullRunActProfileSnapshot? snapshot)
    {
        if (snapshot is null)
        {
            return null;
        }

        // Keys listed in ActEffectiveKeyOrder come first, in that order. For example, effective
        // keys zeta, gapMs and accuracyPct come out as accuracyPct, gapMs, zeta.
        var effective = new JsonObject();
        foreach (var key in ActEffectiveKeyOrder)
        {
            if (snapshot.Effective.TryGetValue(key, out var element))
            {
                effective[key] = JsonNode.Parse(element.GetRawText());
            }
        }
        // The remaining keys follow in ordinal order, and each value is copied through its raw
        // JSON text.
        foreach (var pair in snapshot.Effective.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            if (!effective.ContainsKey(pair.Key))
            {
                effective[pair.Key] = JsonNode.Parse(pair.Value.GetRawText());
            }
        }

        // Null strings are sent as empty strings. A missing profile or a JSON-null profile is sent
        // as null.
        return new JsonObject
        {
            ["snapshotVersion"] = snapshot.SnapshotVersion,
            ["revision"] = snapshot.Revision ?? string.Empty,
            ["generation"] = snapshot.Generation,
            ["source"] = snapshot.Source ?? string.Empty,
            ["channel"] = snapshot.Channel ?? string.Empty,
            ["clientLevel"] = snapshot.ClientLevel,
            ["capturedAt"] = FormatTimestamp(snapshot.CapturedAtUtc),
            ["effective"] = effective,
            ["profile"] = snapshot.Profile.HasValue && snapshot.Profile.Value.ValueKind != JsonValueKind.Null
                ? JsonNode.Parse(snapshot.Profile.Value.GetRawText())
                : null
        };
    }

    /// <summary>ACT <c>effective</c> key order.</summary>
    private static readonly string[] ActEffectiveKeyOrder =
    {
        "fullAttemptSeconds", "fullAttempts", "accuracyPct", "avgReactionCentis",
        "startLevel", "promoteStreak", "fastStartStreak", "demoteMisses",
        "demoteWindow", "speedLimitMs", "currentLevelSharePct", "colors",
        "arrowCount", "gapMs"
    };
}
