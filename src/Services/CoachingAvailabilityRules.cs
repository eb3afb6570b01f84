using System;
using System.Text.Json;

namespace QuadeLia.Services;

/// <summary>
/// What a page uses to say whether it can take work right now. When paused, Title and Message are
/// the resolved copy, never empty. ReturnText, when present, is the dashboard's own words for when
/// coaching returns; the app never guesses one.
/// </summary>
public sealed class CoachingAvailabilityStatus
{
    public bool IsAvailable { get; }
    public string Title { get; }
    public string Message { get; }
    public string ReturnText { get; }

    private CoachingAvailabilityStatus(bool isAvailable, string title, string message, string returnText)
    {
        IsAvailable = isAvailable;
        Title = title;
        Message = message;
        ReturnText = returnText;
    }

    public static CoachingAvailabilityStatus Paused(string title, string message, string returnText)
        => new CoachingAvailabilityStatus(false, title, message, returnText);

    /// <summary>
    /// "Expected back: " plus the dashboard's words, or null when the config sent none.
    /// </summary>
    public string ExpectedBackLine => ReturnText is null ? null : "Expected back: " + ReturnText;

    /// <summary>
    /// The whole pause as one spoken line: Title, Message, then ReturnText, each written the way it
    /// will be shown so a screen reader mirrors the page. Empty when the course is open.
    /// </summary>
    public string AccessibleName
    {
        get
        {
            // An open course has nothing to announce, so Title and Message are never read on this
            // path.
            if (IsAvailable) return string.Empty;
            var spoken = Sentence(Title) + " " + Sentence(Message);
            return ReturnText is null ? spoken : spoken + " " + Sentence(ExpectedBackLine);
        }
    }

    // Every line ends the same way, so write a full stop only when the dashboard didn't.
    private static string Sentence(string text)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        char last = text[text.Length - 1];
        // "Back soon!" stays as is, while "Back soon" becomes "Back soon.".
        return last == '.' || last == '!' || last == '?' ? text : text + ".";
    }

    /// <summary>Coaching is available until a clear server answer says otherwise.</summary>
    public static readonly CoachingAvailabilityStatus Available =
        new CoachingAvailabilityStatus(true, null, null, null);
}

/// <summary>
/// One reply from the Windows Functions availability call. The payload stays the server's JSON
/// so the rules read it the same way every time. Transport failures are filled here from
/// the HTTP result; the rules only look at them.
/// </summary>
public readonly struct CoachingAvailabilityReply
{
    public CoachingAvailabilityReply(bool isSuccess, int statusCode, JsonElement payload)
    {
        IsSuccess = isSuccess;
        StatusCode = statusCode;
        Payload = payload;
    }

    public bool IsSuccess { get; }
    public int StatusCode { get; }
    public JsonElement Payload { get; }
}

/// <summary>
/// The rules every coaching page applies to the availability answer:
///  * the page reads it when it opens (ReadForPageAsync), and
///  * the service reads it again right before it stores a booking (ReadForSubmitAsync).
///
/// Only an explicit paused answer stops anyone, so every way of not knowing reads as
/// Unknown, which does not stop a booking.
/// </summary>
public static class CoachingAvailabilityRules
{
    public static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(5);

    public const string DefaultTitle = "Coaching temporarily unavailable";
    public const string DefaultMessage = "Coaching is paused for now. Please check back later.";
    public const int TitleLimit = 60;
    public const int MessageLimit = 240;
    public const int ReturnTextLimit = 40;

    public const string AvailableField = "coachingAvailable";
    public const string TitleField = "coachingTitle";
    public const string MessageField = "coachingMessage";
    public const string ReturnTextField = "coachingReturnText";
    public const string UnknownField = "coachingAvailabilityUnknown";

    // Marker key and version stored with a booking.
    public const string BookingMarkerKey = "coachingAvailabilityVersion";
    public const int BookingMarkerVersion = 1;

    // Ship builds have no debug override compiled in.
    public const bool DebugOverrideCompiledIn = false;

    public static CoachingAvailabilityStatus ResolveFields(JsonElement available,
        JsonElement title, JsonElement message, JsonElement returnText)
    {
        // Only a literal JSON false pauses coaching; true, null, a string "false", a number or a
        // missing field all read as available.
        if (available.ValueKind != JsonValueKind.False)
        {
            return CoachingAvailabilityStatus.Available;
        }

        // A config written by hand may leave these out and still stops the page.
        // Fall back rather than showing nothing.
        string resolvedTitle = ValidText(title, TitleLimit) ?? DefaultTitle;
        string resolvedMessage = ValidText(message, MessageLimit) ?? DefaultMessage;
        string resolvedReturn = ValidText(returnText, ReturnTextLimit);
        return CoachingAvailabilityStatus.Paused(resolvedTitle, resolvedMessage, resolvedReturn);
    }

    /// <summary>
    /// The text back when it can stand alone, or null. Counted in characters after trimming spaces.
    /// </summary>
    public static string ValidText(JsonElement value, int limit)
    {
        if (value.ValueKind != JsonValueKind.String) return null;
        // Only spaces are trimmed, so a leading tab or newline survives the trim and is rejected
        // by the loop below.
        string text = (value.GetString() ?? string.Empty).Trim(' ');
        if (text.Length == 0 || text.Length > limit) return null;
        foreach (char c in text)
        {
            // Anything below space, plus DEL, rejects the whole text rather than stripping it, so
            // a value containing a line break falls back to the default.
            if (c < ' ' || c == '\u007F') return null; // controls, plus tab and line breaks
        }
        return text;
    }

    public static CoachingAvailabilityStatus ResolveWindowsReply(CoachingAvailabilityReply reply)
    {
        var payload = reply.Payload;
        // Any non-200 code, including other 2xx codes, or a status other than exactly "ok" gives
        // no clear answer (null), never a pause.
        if (!reply.IsSuccess
            || reply.StatusCode != 200
            || payload.ValueKind != JsonValueKind.Object
            || !payload.TryGetProperty("status", out var status)
            || status.ValueKind != JsonValueKind.String
            || status.GetString() != "ok")
        {
            return null;
        }

        // A Settings that never parsed says so, so it can't pass as a clear answer.
        if (payload.TryGetProperty(UnknownField, out var unknown)
            && unknown.ValueKind == JsonValueKind.True)
        {
            return null;
        }

        // A missing coachingAvailable on an ok reply leaves coaching available.
        if (!payload.TryGetProperty(AvailableField, out var available))
        {
            return CoachingAvailabilityStatus.Available;
        }

        // A missing text field becomes a default JsonElement (Undefined kind), which ValidText
        // treats as absent.
        return ResolveFields(available,
            Field(payload, TitleField), Field(payload, MessageField), Field(payload, ReturnTextField));
    }

    /// <summary>
    /// What the page keeps when its read cannot finish this time
    /// (timeout, no connection, an unreadable reply).
    /// </summary>
    public static CoachingAvailabilityStatus ResolveAfterReadFailure(CoachingAvailabilityStatus earlier)
        => earlier ?? CoachingAvailabilityStatus.Available;

    /// <summary>
    /// The booking path converts only an explicit paused answer into a stop.
    /// A failure, timeout, or ambiguous reply is Unknown, and Unknown submits.
    /// </summary>
    public static bool ShouldBlockSubmit(CoachingAvailabilityStatus confirmedServerAnswer)
        => confirmedServerAnswer != null && !confirmedServerAnswer.IsAvailable;

    /// <summary>
    /// default(JsonElement) is returned for a missing field so callers need no separate null
    /// handling.
    /// </summary>
    private static JsonElement Field(JsonElement payload, string name)
        => payload.TryGetProperty(name, out var value) ? value : default;
}
