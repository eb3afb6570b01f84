/*
 * Defines the read-side shapes built by the session reader. A per-session reference index holds
 * winner, loser and overflow result references plus a case-insensitive member-id set, and the
 * references derive ids from their result paths. It also defines a delivery record bound to an
 * owner generation and epoch, and the card and read-model containers that ReadCards returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuadeLia.Services.FullTestSession;

public sealed class FullTestSessionReferenceIndex
{
    public string LockHash { get; init; } = string.Empty;
    public string RunId { get; init; } = string.Empty;
    public string Exam { get; init; } = string.Empty;
    public string Preset { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    public IReadOnlyList<string> PlanCodes { get; init; } = Array.Empty<string>();
    public IReadOnlyList<FullTestSessionResultReference> References { get; init; } = Array.Empty<FullTestSessionResultReference>();
    public bool TestRun { get; init; }
    public IReadOnlySet<string> MemberIds { get; init; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Blank input is never a member. The value is trimmed and upper-cased before lookup, matching
    /// how member ids are stored.
    /// </summary>
    public bool IsRunMember(string? documentOrAttemptId)
    {
        if (string.IsNullOrWhiteSpace(documentOrAttemptId))
        {
            return false;
        }

        string value = documentOrAttemptId.Trim().ToUpperInvariant();
        return MemberIds.Contains(value);
    }
}

public sealed class FullTestSessionResultReference
{
    public string RunId { get; init; } = string.Empty;
    public string Code { get; init; } = string.Empty;
    public string AttemptId { get; init; } = string.Empty;
    public string ResultRef { get; init; } = string.Empty;
    public string ResultHash { get; init; } = string.Empty;
    public int Index { get; init; }
    public bool IsWinner { get; init; }
    public bool IsLoser { get; init; }
    public bool IsOverflow { get; init; }
    /// <summary>
    /// Takes the last path segment and cuts it at the first underscore, but only when the
    /// underscore is not the first character. "results/abc_3" gives "ABC", and "results/_x" gives
    /// "_X".
    /// </summary>
    public string DocumentId
    {
        get
        {
            int slash = ResultRef.LastIndexOf('/');
            string raw = slash >= 0 ? ResultRef[(slash + 1)..] : ResultRef;
            int underscore = raw.IndexOf('_');
            return (underscore > 0 ? raw[..underscore] : raw).ToUpperInvariant();
        }
    }
    /// <summary>
    /// Keeps the whole last path segment in its original case, so "results/abc_3" gives "abc_3".
    /// </summary>
    public string ResultDocumentId
    {
        get
        {
            int slash = ResultRef.LastIndexOf('/');
            return slash < 0 ? ResultRef : ResultRef[(slash + 1)..];
        }
    }
}

public sealed class FullTestSessionDelivery
{
    public string RunId { get; init; } = string.Empty;
    public string OwnerUid { get; init; } = string.Empty;
    public FullTestSessionSessionDoc? Session { get; init; }
    public long OwnerGeneration { get; init; }
    public long OwnerEpoch { get; init; }
    public int Revision { get; init; }
    public string BodyDigest { get; init; } = string.Empty;
    public DateTime DeliveredAtUtc { get; init; }
    public string Source { get; init; } = string.Empty;
    internal FullTestSessionReaderService? Reader { get; init; }
    /// <summary>
    /// A new token is built on each access from the stored owner fields; BeginDeliveryAdmission
    /// passes it to the mirror.
    /// </summary>
    internal FullTestSessionOwnerToken Token => new()
    {
        OwnerUid = OwnerUid,
        Generation = OwnerGeneration,
        Epoch = OwnerEpoch,
    };
    /// <summary>
    /// Re-runs the reader's full admission check on every read, taking its locks; with no reader
    /// the result is false.
    /// </summary>
    public bool IsCurrent => Reader?.IsDeliveryCurrent(this) == true;
    internal IDisposable? BeginAdmission() => Reader?.BeginDeliveryAdmission(this);
    public bool IsFor(string ownerUid, long generation, long epoch)
        => !string.IsNullOrWhiteSpace(ownerUid)
           && string.Equals(OwnerUid, ownerUid, StringComparison.Ordinal)
           && OwnerGeneration == generation
           && OwnerEpoch == epoch;
}

public sealed class FullTestSessionReadCard
{
    public FullTestSessionCard? Card { get; init; }
    public FullTestSessionDelivery? Delivery { get; init; }
    public FullTestSessionSessionDoc? Session { get; init; }
    public bool HydrationCompatible { get; init; }
    public IReadOnlyList<string> StoredPlanCodes { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> StoredCompletedCodes { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Requires a card, a still-current delivery, a hydration-compatible session, no required
    /// update, and the exact status "inProgress".
    /// </summary>
    public bool CanContinue => Card is not null
        && Delivery is not null
        && Delivery.IsCurrent
        && HydrationCompatible
        && !Card.UpdateRequired
        && string.Equals(Card.Status, "inProgress", StringComparison.Ordinal);
}

public sealed class FullTestSessionReadModel
{
    public string OwnerUid { get; init; } = string.Empty;
    public long OwnerGeneration { get; init; }
    public string Watermark { get; init; } = string.Empty;
    public FullTestSessionConfigView Config { get; init; } = FullTestSessionConfigView.Cold;
    public IReadOnlyList<FullTestSessionReadCard> Cards { get; init; } = Array.Empty<FullTestSessionReadCard>();
    public IReadOnlyList<FullTestSessionReferenceIndex> ReferenceIndexes { get; init; } = Array.Empty<FullTestSessionReferenceIndex>();
    public IReadOnlySet<string> MemberIds { get; init; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A failed read carries only Error and, where known, the owner; its cards, indexes and member
    /// ids stay empty.
    /// </summary>
    public bool ReadFailed { get; init; }
    public string Error { get; init; } = string.Empty;
}
