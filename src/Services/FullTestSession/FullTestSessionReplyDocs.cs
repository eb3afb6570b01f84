/*
 * Turns the authority's 200 reply body into read-only documents: FullTestSessionReply.Decode
 * parses the JSON and hands each results entry to FullTestSessionResult.Decode and each sessions
 * entry to FullTestSessionSessionDoc.Decode. The session decoder then decodes its component and
 * conflict records. Shape errors (missing or mistyped required fields, missing arrays, a component
 * count mismatch) throw FullTestSessionProtocolException, mostly through the JsonText helpers. A
 * well-formed record carrying values this reader does not recognise is still returned, but with
 * Support set to UpdateRequired, and that flag rolls upward from conflict and component to session
 * to the reply's AnyUnsupported. Decoded documents keep cloned elements because the parsed
 * JsonDocument is disposed when Decode returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace QuadeLia.Services.FullTestSession;

// A per-component conflict record. Decoding is verbatim: a malformed or
// unknown record yields one that refuses writes rather than fabricating a
// conflict the component never had. Unknown platform / code / kind values are
// kept AS RECEIVED (honest-unknown: never invented, not even as “unknown”).
public sealed class FullTestSessionConflictDoc
{
    /// <summary>
    /// Decoded with RequiredInt, so it must be a JSON number that fits in an Int32: 2.5 or
    /// 2147483648 both throw rather than rounding or clamping.
    /// </summary>
    public int Index { get; private set; }
    public string Code { get; private set; } = string.Empty;
    public string Kind { get; private set; } = string.Empty;
    public string AttemptId { get; private set; } = string.Empty;
    public string WinnerAttemptId { get; private set; } = string.Empty;
    public string Platform { get; private set; } = string.Empty;
    public string ResultRef { get; private set; } = string.Empty;
    public string ResultHash { get; private set; } = string.Empty;
    public string CompletedAtClient { get; private set; } = string.Empty;
    public string RecordedAt { get; private set; } = string.Empty;

    // Whether the record is a QA-shortened one. Absent on a legacy record
    // decodes as false.
    public bool QaShortened { get; private set; }

    /// <summary>
    /// Starts as Supported and can only be moved to UpdateRequired inside Decode; nothing turns it
    /// back.
    /// </summary>
    public FullTestSessionSupport Support { get; private set; } = FullTestSessionSupport.Supported;
    /// <summary>
    /// A clone of the whole received object, taken before any validation, so it stays readable
    /// after the reply's JsonDocument is disposed.
    /// </summary>
    public JsonElement Raw { get; private set; }

    public bool IsUnsupported => Support == FullTestSessionSupport.UpdateRequired;

    /// <summary>
    /// Throws only for a non-object or a missing or mistyped field. Every field is read in the
    /// initializer, so the first bad field throws before the support check runs.
    /// </summary>
    internal static FullTestSessionConflictDoc Decode(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            throw new FullTestSessionProtocolException("A session conflict is not an object.");
        }

        FullTestSessionConflictDoc document = new()
        {
            Raw = element.Clone(),
            Index = JsonText.RequiredInt(element, "index"),
            Code = JsonText.RequiredString(element, "code"),
            Kind = JsonText.RequiredString(element, "kind"),
            AttemptId = JsonText.RequiredString(element, "attemptId"),
            WinnerAttemptId = JsonText.OptionalString(element, "winnerAttemptId"),
            Platform = JsonText.OptionalString(element, "platform"),
            ResultRef = JsonText.OptionalString(element, "resultRef"),
            ResultHash = JsonText.OptionalString(element, "resultHash"),
            CompletedAtClient = JsonText.OptionalString(element, "completedAtClient"),
            RecordedAt = JsonText.OptionalString(element, "recordedAt"),
            QaShortened = JsonText.OptionalBool(element, "qaShortened") ?? false,
        };

        // An unknown code, an unknown kind or an unknown platform is NOT
        // fail-open-null here: the conflict may be exactly the one that idles
        // this client's own run, and defaulting it would invite writes.
        if ((!string.IsNullOrEmpty(document.Code) && !FullTestSessionProtocol.Codes.Contains(document.Code))
            || !string.Equals(document.Kind, "lostRace", StringComparison.Ordinal)
            || (!string.IsNullOrEmpty(document.Platform)
                && !FullTestSessionProtocol.Platforms.Contains(document.Platform)))
        {
            // Example: kind "lostRace" with an empty code and an empty platform stays Supported,
            // because empty strings skip the membership tests. Any other kind, even with a known
            // code, flips the record to UpdateRequired.
            document.Support = FullTestSessionSupport.UpdateRequired;
        }

        // Returned even when unsupported; the owning session sees IsUnsupported and flags itself.
        return document;
    }
}

// One coordinated full run: the authority's session document.
public sealed class FullTestSessionSessionDoc
{
    /// <summary>
    /// Required, but this decoder does not compare it against any set of known values.
    /// </summary>
    public int SchemaVersion { get; private set; }
    public string SessionId { get; private set; } = string.Empty;
    public string Exam { get; private set; } = string.Empty;
    public string Preset { get; private set; } = string.Empty;
    public int PlanVersion { get; private set; }

    // QA-shortened component test; false on a legacy document.
    public bool QaShortened { get; private set; }

    public bool TestRun { get; private set; }
    public string Snapshot { get; private set; } = string.Empty;
    public string LockHash { get; private set; } = string.Empty;

    // Unknown values kept as received (honest-unknown; never invented or excluded).
    public string Status { get; private set; } = string.Empty;

    /// <summary>
    /// Must equal the number of entries in the components array, or Decode throws;
    /// ComponentsCompleted is not cross-checked.
    /// </summary>
    public int ComponentsExpected { get; private set; }
    public int ComponentsCompleted { get; private set; }
    public int Revision { get; private set; }
    /// <summary>
    /// Accepted only in the range 0 to 50 inclusive; anything outside that marks the session
    /// UpdateRequired rather than throwing.
    /// </summary>
    public int ConflictOverflow { get; private set; }
    public string OriginPlatform { get; private set; } = string.Empty;
    public string OriginAppVersion { get; private set; } = string.Empty;
    public string LastPlatform { get; private set; } = string.Empty;
    public string CreatedAtClient { get; private set; } = string.Empty;
    public string CreatedAt { get; private set; } = string.Empty;
    public string UpdatedAt { get; private set; } = string.Empty;
    public string CompletedAt { get; private set; } = string.Empty;
    public string AbandonedAt { get; private set; } = string.Empty;
    public string Writer { get; private set; } = string.Empty;

    // The timing preset's accommodations, frozen at plan time.
    // Absent/null means no snapshot is on record — original timing.
    public JsonElement ActProfileSnapshot { get; private set; }
    /// <summary>
    /// A default JsonElement has ValueKind Undefined, so an absent or null snapshot reads false. A
    /// non-null value that is not an object, such as an array, is still stored but also reads
    /// false.
    /// </summary>
    public bool HasActProfileSnapshot => ActProfileSnapshot.ValueKind == JsonValueKind.Object;
    /// <summary>
    /// Stays empty only until Decode assigns the decoded list; a decoded session always has exactly
    /// ComponentsExpected entries.
    /// </summary>
    public IReadOnlyList<FullTestSessionComponentDoc> Components { get; private set; } = Array.Empty<FullTestSessionComponentDoc>();
    public IReadOnlyList<FullTestSessionConflictDoc> Conflicts { get; private set; } = Array.Empty<FullTestSessionConflictDoc>();
    /// <summary>
    /// Required to be a JSON object; its contents are kept as received and not interpreted here.
    /// </summary>
    public JsonElement AppliedOps { get; private set; }
    public FullTestSessionSupport Support { get; private set; } = FullTestSessionSupport.Supported;

    // Reader-claim omission, separate from display support. A writer that does
    // not match the expected pattern must NOT make the SESSION document
    // unsupported; readers simply skip it.
    public bool WriterSupported { get; private set; }

    public JsonElement Raw { get; private set; }

    public bool IsUnsupported => Support == FullTestSessionSupport.UpdateRequired;

    /// <summary>
    /// Independent of IsUnsupported: a session can be fully supported yet skipped by readers, or
    /// unsupported yet have a matching writer.
    /// </summary>
    public bool ShouldSkipForReader => !WriterSupported;

    /// <summary>
    /// Order: required scalars, then the snapshot, then the two arrays, then the count and
    /// appliedOps checks, which all throw. After those come the WriterSupported match and the
    /// support checks, which only downgrade Support.
    /// </summary>
    internal static FullTestSessionSessionDoc Decode(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            throw new FullTestSessionProtocolException("A session document is not an object.");
        }

        FullTestSessionSessionDoc document = new()
        {
            Raw = element.Clone(),
            SchemaVersion = JsonText.RequiredInt(element, "schemaVersion"),
            SessionId = JsonText.RequiredString(element, "sessionId"),
            Exam = JsonText.RequiredString(element, "exam"),
            Preset = JsonText.RequiredString(element, "preset"),
            PlanVersion = JsonText.RequiredInt(element, "planVersion"),
            Snapshot = JsonText.RequiredString(element, "snapshot"),
            LockHash = JsonText.RequiredString(element, "lockHash"),
            TestRun = JsonText.RequiredBool(element, "testRun"),
            Status = JsonText.RequiredString(element, "status"),
            ComponentsExpected = JsonText.RequiredInt(element, "componentsExpected"),
            ComponentsCompleted = JsonText.RequiredInt(element, "componentsCompleted"),
            Revision = JsonText.RequiredInt(element, "revision"),
            ConflictOverflow = JsonText.RequiredInt(element, "conflictOverflow"),
            OriginPlatform = JsonText.OptionalString(element, "originPlatform"),
            OriginAppVersion = JsonText.OptionalString(element, "originAppVersion"),
            LastPlatform = JsonText.OptionalString(element, "lastPlatform"),
            CreatedAtClient = JsonText.OptionalString(element, "createdAtClient"),
            CreatedAt = JsonText.OptionalString(element, "createdAt"),
            UpdatedAt = JsonText.OptionalString(element, "updatedAt"),
            CompletedAt = JsonText.OptionalString(element, "completedAt"),
            AbandonedAt = JsonText.OptionalString(element, "abandonedAt"),
            Writer = JsonText.OptionalString(element, "writer"),
            QaShortened = JsonText.OptionalBool(element, "qaShortened") ?? false,
        };

        // A non-bool, non-null qaShortened may be the flag that matters: unsupported,
        // never null-coerced (null is the legacy absent value, false).
        if (element.TryGetProperty("qaShortened", out JsonElement qaShortenedProperty)
            && qaShortenedProperty.ValueKind != JsonValueKind.Null
            && qaShortenedProperty.ValueKind != JsonValueKind.True
            && qaShortenedProperty.ValueKind != JsonValueKind.False)
        {
            document.Support = FullTestSessionSupport.UpdateRequired;
        }

        if (element.TryGetProperty("actProfileSnapshot", out JsonElement profileElement)
            && profileElement.ValueKind != JsonValueKind.Null)
        {
            // Cloned because the source element belongs to the reply's JsonDocument, which is
            // disposed after decoding.
            document.ActProfileSnapshot = profileElement.Clone();
        }

        // Both arrays must be present even when empty; a missing or null components or conflicts
        // field throws.
        if (!element.TryGetProperty("components", out JsonElement componentsElement) || componentsElement.ValueKind != JsonValueKind.Array)
        {
            throw new FullTestSessionProtocolException("The session has no components array.");
        }

        if (!element.TryGetProperty("conflicts", out JsonElement conflictsElement) || conflictsElement.ValueKind != JsonValueKind.Array)
        {
            throw new FullTestSessionProtocolException("The session has no conflicts array.");
        }

        // ToList decodes eagerly, so a malformed component or conflict throws here, while the
        // parent document is still alive.
        document.Components = componentsElement.EnumerateArray()
            .Select(FullTestSessionComponentDoc.Decode)
            .ToList();
        document.Conflicts = conflictsElement.EnumerateArray()
            .Select(FullTestSessionConflictDoc.Decode)
            .ToList();

        // Example: componentsExpected 4 with three component entries throws instead of returning a
        // partial session.
        if (document.Components.Count != document.ComponentsExpected)
        {
            throw new FullTestSessionProtocolException("The session component count disagrees with componentsExpected.");
        }

        // When the field is absent, AppliedOps stays a default element with ValueKind Undefined,
        // so the next check rejects absent and non-object values alike.
        if (element.TryGetProperty("appliedOps", out JsonElement appliedOps))
        {
            document.AppliedOps = appliedOps.Clone();
        }

        if (document.AppliedOps.ValueKind != JsonValueKind.Object)
        {
            throw new FullTestSessionProtocolException("The session has no appliedOps object.");
        }

        // An absent writer has already been decoded to an empty string, so the pattern is matched
        // against that.
        document.WriterSupported = FullTestSessionProtocol.WriterPattern.IsMatch(document.Writer);

        // The membership checks use ordinal string lookups in the protocol's sets. Platforms are
        // only checked when present, but status, preset and exam must always be known values.
        if (!FullTestSessionProtocol.SessionStates.Contains(document.Status)
            || !FullTestSessionProtocol.Presets.Contains(document.Preset)
            || !FullTestSessionProtocol.Exams.Contains(document.Exam)
            || (!string.IsNullOrEmpty(document.OriginPlatform) && !FullTestSessionProtocol.Platforms.Contains(document.OriginPlatform))
            || (!string.IsNullOrEmpty(document.LastPlatform) && !FullTestSessionProtocol.Platforms.Contains(document.LastPlatform))
            || !FullTestSessionProtocol.IsUpperUuid(document.SessionId))
        {
            // An enum member (or the sessionId) this reader does not know is
            // UNSUPPORTED, never collapsed to “unavailable”.
            document.Support = FullTestSessionSupport.UpdateRequired;
        }

        // The lifecycle timestamps must agree with status. "completed" needs completedAt and no
        // abandonedAt, "abandoned" needs the reverse, and any other status must have neither.
        bool completed = string.Equals(document.Status, "completed", StringComparison.Ordinal);
        bool abandoned = string.Equals(document.Status, "abandoned", StringComparison.Ordinal);
        if ((completed && string.IsNullOrEmpty(document.CompletedAt))
            || (abandoned && string.IsNullOrEmpty(document.AbandonedAt))
            || (!completed && !abandoned
                && (!string.IsNullOrEmpty(document.CompletedAt) || !string.IsNullOrEmpty(document.AbandonedAt)))
            || (completed && !string.IsNullOrEmpty(document.AbandonedAt))
            || (abandoned && !string.IsNullOrEmpty(document.CompletedAt)))
        {
            // Example: status "active" with a completedAt value, or "completed" with no
            // completedAt, lands here. The session decodes but is marked UpdateRequired.
            document.Support = FullTestSessionSupport.UpdateRequired;
        }

        if (document.ConflictOverflow < 0 || document.ConflictOverflow > 50)
        {
            document.Support = FullTestSessionSupport.UpdateRequired;
        }

        // Propagation step: a single unsupported component or conflict makes the whole session
        // unsupported.
        if (document.Components.Any(component => component.IsUnsupported)
            || document.Conflicts.Any(conflict => conflict.IsUnsupported))
        {
            document.Support = FullTestSessionSupport.UpdateRequired;
        }

        // Unsupported sessions are still returned; callers must check IsUnsupported before acting
        // on them.
        return document;
    }
}

// The 200 reply.
public sealed class FullTestSessionReply
{
    /// <summary>
    /// Required string, kept as received without parsing it as a time.
    /// </summary>
    public string ServerTime { get; private set; } = string.Empty;
    public IReadOnlyList<FullTestSessionResult> Results { get; private set; } = Array.Empty<FullTestSessionResult>();
    public IReadOnlyList<FullTestSessionSessionDoc> Sessions { get; private set; } = Array.Empty<FullTestSessionSessionDoc>();
    public bool Paused { get; private set; }
    public string PausedReason { get; private set; } = string.Empty;

    // Opaque ETag-style version; a null value reads as an empty string.
    public string FullRunsChangedAt { get; private set; } = string.Empty;

    // The gate's second, independent lever: local preparation/start hidden
    // only — deliberately not `paused`.
    public bool EntryHidden { get; private set; }
    public JsonElement Raw { get; private set; }

    /// <summary>
    /// True if any single result or session was decoded as needing an update, whatever the state of
    /// the rest.
    /// </summary>
    public bool AnyUnsupported => Results.Any(result => result.IsUnsupported) || Sessions.Any(session => session.IsUnsupported);
    /// <summary>
    /// Either lever is enough: the top-level paused flag, or any result whose outcome is exactly
    /// "paused" under an ordinal, case-sensitive compare.
    /// </summary>
    public bool AnyPaused => Paused || Results.Any(result => string.Equals(result.Outcome, "paused", StringComparison.Ordinal));
    /// <summary>
    /// Ordinal match on the exact reason "transient"; other reasons, or different casing, do not
    /// count.
    /// </summary>
    public bool AnyTransient => Results.Any(result => string.Equals(result.Reason, "transient", StringComparison.Ordinal));

    // One id seen with several revisions belongs to ONE document, so the
    // highest revision is that truth.
    public IReadOnlyList<FullTestSessionSessionDoc> SessionsById() =>
        Sessions.GroupBy(s => s.SessionId, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.OrderByDescending(s => s.Revision).First())
            .ToList();

    /// <summary>
    /// Body checks come first (not whitespace, valid JSON, an object), then the top-level scalars,
    /// then fullRunsChangedAt, then both arrays, and only then per-entry decoding.
    /// </summary>
    public static FullTestSessionReply Decode(string json)
    {
        // A whitespace body carries no reply: refuse it.
        if (string.IsNullOrWhiteSpace(json))
        {
            throw new FullTestSessionProtocolException("An accepted reply has a body.");
        }

        JsonDocument document;
        try
        {
            // Only JsonException is turned into a protocol exception; any other exception from
            // parsing passes through unchanged.
            document = JsonDocument.Parse(json);
        }
        catch (JsonException exception)
        {
            throw new FullTestSessionProtocolException("The 200 reply is not JSON.", exception);
        }

        // The using block disposes the parsed document on every exit, including throws. Anything
        // kept beyond it must be a clone.
        using (document)
        {
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                throw new FullTestSessionProtocolException("The 200 reply is not an object.");
            }

            // serverTime, paused and entryHidden are required; a missing or mistyped value throws
            // before either array is looked at.
            FullTestSessionReply reply = new()
            {
                Raw = root.Clone(),
                ServerTime = JsonText.RequiredString(root, "serverTime"),
                Paused = JsonText.RequiredBool(root, "paused"),
                EntryHidden = JsonText.RequiredBool(root, "entryHidden"),
                PausedReason = JsonText.OptionalString(root, "pausedReason"),
            };

            // fullRunsChangedAt must be present on every reply, either as a
            // string or as null; null leaves the value empty.
            if (!root.TryGetProperty("fullRunsChangedAt", out JsonElement changedElement))
            {
                throw new FullTestSessionProtocolException("The reply has no fullRunsChangedAt field.");
            }

            if (changedElement.ValueKind != JsonValueKind.Null)
            {
                if (changedElement.ValueKind != JsonValueKind.String)
                {
                    throw new FullTestSessionProtocolException("fullRunsChangedAt is neither a string nor null.");
                }

                // Only reached for a string value; a present null leaves the empty default in
                // place.
                reply.FullRunsChangedAt = changedElement.GetString() ?? string.Empty;
            }

            if (!root.TryGetProperty("results", out JsonElement resultsElement) || resultsElement.ValueKind != JsonValueKind.Array)
            {
                throw new FullTestSessionProtocolException("The reply has no results array.");
            }

            if (!root.TryGetProperty("sessions", out JsonElement sessionsElement) || sessionsElement.ValueKind != JsonValueKind.Array)
            {
                throw new FullTestSessionProtocolException("The reply has no sessions array.");
            }

            // Decoded eagerly inside the using block, so entries are read while the document is
            // still alive. One bad entry fails the whole reply.
            reply.Results = resultsElement.EnumerateArray()
                .Select(FullTestSessionResult.Decode)
                .ToList();
            // Each session is decoded on its own; duplicates by id are kept here and only merged
            // by SessionsById.
            reply.Sessions = sessionsElement.EnumerateArray()
                .Select(FullTestSessionSessionDoc.Decode)
                .ToList();
            return reply;
        }
    }
}

// Shared, strict decode helpers: a missing or mistyped required field is a
// protocol violation, never a defaulted value.
internal static class JsonText
{
    /// <summary>
    /// A JSON null is not a String kind, so a null required field throws just as an absent one
    /// does. An empty string is accepted.
    /// </summary>
    public static string RequiredString(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out JsonElement value) || value.ValueKind != JsonValueKind.String)
        {
            throw new FullTestSessionProtocolException($"Missing string {name}.");
        }

        return value.GetString() ?? string.Empty;
    }

    // Null and absent both read as an empty string.
    public static string OptionalString(JsonElement element, string name)
    {
        // Absent and null return empty, but a number or boolean in that field still throws.
        if (!element.TryGetProperty(name, out JsonElement value) || value.ValueKind == JsonValueKind.Null)
        {
            return string.Empty;
        }

        if (value.ValueKind != JsonValueKind.String)
        {
            throw new FullTestSessionProtocolException($"{name} is not a string.");
        }

        return value.GetString() ?? string.Empty;
    }

    /// <summary>
    /// Needs both a Number kind and an Int32-representable value; 2.5, 2147483648 and the string
    /// "3" all throw.
    /// </summary>
    public static int RequiredInt(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out JsonElement value)
            || value.ValueKind != JsonValueKind.Number
            || !value.TryGetInt32(out int number))
        {
            throw new FullTestSessionProtocolException($"Missing integer {name}.");
        }

        return number;
    }

    /// <summary>
    /// Same rules as RequiredInt, except that absent and null return null instead of throwing.
    /// </summary>
    public static int? OptionalInt(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out JsonElement value) || value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out int number))
        {
            throw new FullTestSessionProtocolException($"{name} is not an integer.");
        }

        return number;
    }

    /// <summary>
    /// Only literal true or false pass; the string "true", the number 1 or null all throw.
    /// </summary>
    public static bool RequiredBool(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out JsonElement value)
            || (value.ValueKind != JsonValueKind.True && value.ValueKind != JsonValueKind.False))
        {
            throw new FullTestSessionProtocolException($"Missing boolean {name}.");
        }

        return value.GetBoolean();
    }

    // Null and absent both read as null, but a present non-null non-boolean is
    // a protocol violation, never a silent false.
    public static bool? OptionalBool(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out JsonElement value) || value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        if (value.ValueKind != JsonValueKind.True && value.ValueKind != JsonValueKind.False)
        {
            throw new FullTestSessionProtocolException($"{name} is not a boolean.");
        }

        return value.GetBoolean();
    }

    /// <summary>
    /// The element is returned without cloning, so it is only valid while its parent JsonDocument
    /// is alive; callers that keep it must clone it.
    /// </summary>
    public static JsonElement? OptionalObject(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out JsonElement value) || value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        if (value.ValueKind != JsonValueKind.Object)
        {
            throw new FullTestSessionProtocolException($"{name} is not an object.");
        }

        return value;
    }
}

/// <summary>
/// An init-only record of one outbox submission's result; it holds no behaviour of its own.
/// </summary>
public sealed class FullTestSessionOutboxOutcome
{
    /// <summary>
    /// If not set, this takes the enum's zero value, whichever member that is.
    /// </summary>
    public FullTestSessionOutboxDisposition Disposition { get; init; }
    /// <summary>
    /// Defaults to a no-retry decision, so an outcome built without a Retry value never asks for
    /// another attempt.
    /// </summary>
    public FullTestSessionRetryDecision Retry { get; init; } = FullTestSessionRetryDecision.NoRetry();
    public string Message { get; init; } = string.Empty;
    /// <summary>
    /// Zero unless the creator sets it; nothing here checks it against a batch size.
    /// </summary>
    public int AcknowledgedCount { get; init; }
    /// <summary>
    /// Empty unless set; nothing here ties it to any particular batch.
    /// </summary>
    public string BatchId { get; init; } = string.Empty;
}
