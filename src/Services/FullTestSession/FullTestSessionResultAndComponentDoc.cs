/*
 * Turns elements of a fullTestSessionSync reply into read-only result and component objects. Each
 * Decode requires an object and a few named fields, reads the rest through JsonText helpers, and
 * keeps a clone of the element in Raw. For values outside the sets defined in
 * FullTestSessionProtocol, Decode does not throw; it sets Support to UpdateRequired, which
 * IsUnsupported reports, so callers can keep the decoded data and still see that this client is
 * behind the server.
 */
namespace QuadeLia.Services.FullTestSession;

/// <summary>
/// A decoded result entry from a full test session reply. Unknown outcomes, reasons and
/// states mark the result as requiring an update.
/// </summary>
public sealed class FullTestSessionResult
{
    public string OpId { get; private set; } = string.Empty;
    public string Outcome { get; private set; } = string.Empty;
    public string Reason { get; private set; } = string.Empty;
    public string Detail { get; private set; } = string.Empty;
    public int? Revision { get; private set; }
    public string Status { get; private set; } = string.Empty;
    public bool? TestRun { get; private set; }
    public bool? LoserRow { get; private set; }
    public string ResultRef { get; private set; } = string.Empty;
    public string ResultHash { get; private set; } = string.Empty;
    public int? Index { get; private set; }
    public string AttemptId { get; private set; } = string.Empty;
    public string WinnerAttemptId { get; private set; } = string.Empty;
    public int? Count { get; private set; }
    public bool? More { get; private set; }
    public string NextCursorUpdatedAt { get; private set; } = string.Empty;
    public string NextCursorSessionId { get; private set; } = string.Empty;
    public bool? Paused { get; private set; }
    public bool? EntryHidden { get; private set; }
    public string PausedReason { get; private set; } = string.Empty;
    public int? Generation { get; private set; }
    public bool Replay { get; private set; }
    public bool? ClientSupported { get; private set; }
    public string MinAppVersion { get; private set; } = string.Empty;

    /// <summary>
    /// Support keeps the enum's default value unless a check below sets it to UpdateRequired. No
    /// check ever sets it back.
    /// </summary>
    public FullTestSessionSupport Support { get; private set; }

    /// <summary>The parsed element, retained as a clone.</summary>
    public System.Text.Json.JsonElement Raw { get; private set; }

    public bool IsRejected => string.Equals(Outcome, "rejected", StringComparison.Ordinal);

    public bool IsUnsupported => Support == FullTestSessionSupport.UpdateRequired;

    /// <summary>
    /// A non-object element throws. A missing or non-string opId or outcome is left to
    /// JsonText.RequiredString.
    /// </summary>
    internal static FullTestSessionResult Decode(System.Text.Json.JsonElement element)
    {
        if (element.ValueKind != System.Text.Json.JsonValueKind.Object)
        {
            throw new FullTestSessionProtocolException("A reply result is not an object.");
        }
        // For these fields, absent is fine but an explicit JSON null throws. opId, outcome,
        // clientSupported, minAppVersion and nextCursor are not in this list.
        foreach (var field in new[] { "reason", "detail", "revision", "status", "testRun",
                     "loserRow", "resultRef", "resultHash", "index", "attemptId",
                     "winnerAttemptId", "count", "more", "paused", "entryHidden",
                     "pausedReason", "generation", "replay", "mergedIntoTelemetry" })
        {
            if (element.TryGetProperty(field, out var presence) &&
                presence.ValueKind == System.Text.Json.JsonValueKind.Null)
            {
                throw new FullTestSessionProtocolException($"{field} must be absent or typed, not null.");
            }
        }
        JsonText.OptionalBool(element, "mergedIntoTelemetry");
        // Raw is a clone, so it stays usable after the JsonDocument that owns the element is
        // disposed.
        var result = new FullTestSessionResult
        {
            Raw = element.Clone(),
            OpId = JsonText.RequiredString(element, "opId"),
            Outcome = JsonText.RequiredString(element, "outcome")
        };
        // An unknown outcome does not stop decoding. The remaining fields are still read.
        if (!FullTestSessionProtocol.Outcomes.Contains(result.Outcome))
        {
            result.Support = FullTestSessionSupport.UpdateRequired;
        }
        result.Reason = JsonText.OptionalString(element, "reason");
        result.Detail = JsonText.OptionalString(element, "detail");
        result.Revision = JsonText.OptionalInt(element, "revision");
        result.Status = JsonText.OptionalString(element, "status");
        result.TestRun = JsonText.OptionalBool(element, "testRun");
        result.LoserRow = JsonText.OptionalBool(element, "loserRow");
        result.ResultRef = JsonText.OptionalString(element, "resultRef");
        result.ResultHash = JsonText.OptionalString(element, "resultHash");
        result.Index = JsonText.OptionalInt(element, "index");
        result.AttemptId = JsonText.OptionalString(element, "attemptId");
        result.WinnerAttemptId = JsonText.OptionalString(element, "winnerAttemptId");
        result.Count = JsonText.OptionalInt(element, "count");
        result.More = JsonText.OptionalBool(element, "more");
        result.Paused = JsonText.OptionalBool(element, "paused");
        result.EntryHidden = JsonText.OptionalBool(element, "entryHidden");
        result.PausedReason = JsonText.OptionalString(element, "pausedReason");
        result.Generation = JsonText.OptionalInt(element, "generation");
        // Replay is true only for an explicit true, so absent means false.
        result.Replay = JsonText.OptionalBool(element, "replay") == true;
        result.ClientSupported = JsonText.OptionalBool(element, "clientSupported");
        result.MinAppVersion = JsonText.OptionalString(element, "minAppVersion");
        // The cursor fields are read only when nextCursor is an object. Otherwise both stay empty
        // strings.
        if (JsonText.OptionalObject(element, "nextCursor") is { } nextCursor &&
            nextCursor.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            result.NextCursorUpdatedAt = JsonText.OptionalString(nextCursor, "updatedAt");
            result.NextCursorSessionId = JsonText.OptionalString(nextCursor, "sessionId");
        }
        // An empty reason is not checked. Any non-empty reason must be in Reasons.
        if (!string.IsNullOrEmpty(result.Reason) &&
            !FullTestSessionProtocol.Reasons.Contains(result.Reason))
        {
            result.Support = FullTestSessionSupport.UpdateRequired;
        }
        // Status is checked against session states, not component states. An empty status is
        // accepted.
        if (!string.IsNullOrEmpty(result.Status) &&
            !FullTestSessionProtocol.SessionStates.Contains(result.Status))
        {
            result.Support = FullTestSessionSupport.UpdateRequired;
        }
        return result;
    }
}

/// <summary>A decoded session component.</summary>
public sealed class FullTestSessionComponentDoc
{
    public int Index { get; private set; }
    public string Code { get; private set; } = string.Empty;
    public string Kind { get; private set; } = string.Empty;
    public string Status { get; private set; } = string.Empty;
    public string AttemptId { get; private set; } = string.Empty;
    public string ResultRef { get; private set; } = string.Empty;
    public string ResultHash { get; private set; } = string.Empty;
    public string CompletedPlatform { get; private set; } = string.Empty;
    public string CompletedAtClient { get; private set; } = string.Empty;
    public string CompletedAt { get; private set; } = string.Empty;
    public bool Late { get; private set; }
    public bool QaShortened { get; private set; }
    public FullTestSessionSupport Support { get; private set; }

    /// <summary>The parsed element, retained as a clone.</summary>
    public System.Text.Json.JsonElement Raw { get; private set; }

    public bool IsUnsupported => Support == FullTestSessionSupport.UpdateRequired;

    public bool IsCompleted => string.Equals(Status, "completed", StringComparison.Ordinal);

    /// <summary>
    /// A non-object element throws. index, code and kind are required, and every other field is
    /// optional.
    /// </summary>
    internal static FullTestSessionComponentDoc Decode(System.Text.Json.JsonElement element)
    {
        if (element.ValueKind != System.Text.Json.JsonValueKind.Object)
        {
            throw new FullTestSessionProtocolException("A session component is not an object.");
        }
        // Late and QaShortened become true only for an explicit true. The completed check below
        // re-reads the element, because these properties cannot tell absent from false.
        var doc = new FullTestSessionComponentDoc
        {
            Raw = element.Clone(),
            Index = JsonText.RequiredInt(element, "index"),
            Code = JsonText.RequiredString(element, "code"),
            Kind = JsonText.RequiredString(element, "kind"),
            Status = JsonText.OptionalString(element, "status"),
            AttemptId = JsonText.OptionalString(element, "attemptId"),
            ResultRef = JsonText.OptionalString(element, "resultRef"),
            ResultHash = JsonText.OptionalString(element, "resultHash"),
            CompletedPlatform = JsonText.OptionalString(element, "completedPlatform"),
            CompletedAtClient = JsonText.OptionalString(element, "completedAtClient"),
            CompletedAt = JsonText.OptionalString(element, "completedAt"),
            Late = JsonText.OptionalBool(element, "late") == true,
            QaShortened = JsonText.OptionalBool(element, "qaShortened") == true
        };
        // The code, kind and status must each be in their sets, so a status other than pending or
        // completed fails. completedPlatform is checked only when it is non-empty.
        if (!FullTestSessionProtocol.Codes.Contains(doc.Code) ||
            !FullTestSessionProtocol.Kinds.Contains(doc.Kind) ||
            !FullTestSessionProtocol.ComponentStates.Contains(doc.Status) ||
            (!string.IsNullOrEmpty(doc.CompletedPlatform) &&
             !FullTestSessionProtocol.Platforms.Contains(doc.CompletedPlatform)))
        {
            doc.Support = FullTestSessionSupport.UpdateRequired;
        }
        // KindForCode returns "simulator" for any non-academic or unknown code. For example, code
        // MST with kind "simulator" is marked UpdateRequired.
        var expectedKind = FullTestSessionProtocol.KindForCode(doc.Code);
        if (!string.IsNullOrEmpty(expectedKind) &&
            !string.Equals(expectedKind, doc.Kind, StringComparison.Ordinal))
        {
            doc.Support = FullTestSessionSupport.UpdateRequired;
        }
        // A completed component must carry late and qaShortened as real JSON booleans and
        // non-empty completedAt and completedAtClient. Otherwise it is marked UpdateRequired.
        if (string.Equals(doc.Status, "completed", StringComparison.Ordinal))
        {
            var hasLate = element.TryGetProperty("late", out var late) &&
                          (late.ValueKind == System.Text.Json.JsonValueKind.True ||
                           late.ValueKind == System.Text.Json.JsonValueKind.False);
            var hasQa = element.TryGetProperty("qaShortened", out var qa) &&
                        (qa.ValueKind == System.Text.Json.JsonValueKind.True ||
                         qa.ValueKind == System.Text.Json.JsonValueKind.False);
            if (!hasLate || !hasQa || string.IsNullOrEmpty(doc.CompletedAt) ||
                string.IsNullOrEmpty(doc.CompletedAtClient))
            {
                doc.Support = FullTestSessionSupport.UpdateRequired;
            }
        }
        return doc;
    }
}
