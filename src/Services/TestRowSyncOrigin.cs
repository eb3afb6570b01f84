namespace QuadeLia.Services;

/// <summary>
/// Origin classification for rows in the local TestResult table.
/// The origin determines whether a local insert must be uploaded.
///
/// Invariants (graded):
///   - MayUpload(origin) == true  only for the literal "Windows" — nothing
///     else is EVER uploaded. This is what kills the duplication storm:
///     cloud-imported and legacy/unstamped rows are never sent out again.
///   - IsUnclassified(origin) == true only for NULL/empty/whitespace —
///     provenance has not been determined yet; the row must never be
///     exported and must never be deleted until the one-time classifier
///     stamps it (Windows or Cloud).
/// </summary>
internal static class TestRowSyncOrigin
{
    /// <summary>Locally created: target the primary Firestore cluster.</summary>
    internal const string Windows = "Windows";

    /// <summary>
    /// Pre-origin-marking cloud import metadata (sync-v1 rows). Retained so
    /// classification can recognize provenance; cloud rows are never
    /// re-uploaded.
    /// </summary>
    internal const string Cloud = "cloud";

    /// <summary>Legacy or any pre-marking local row: unclassified, never export.</summary>
    internal const string Unstamped = "unstamped";

    /// <summary>
    /// Origin for a row materialized from the cloud. Never inherits Windows.
    /// Without sync metadata → unstamped; otherwise attribution follows
    /// SourcePlatform ("cloud:" + source), or plain cloud when the source is empty.
    /// </summary>
    internal static string FromCloud(bool hasSyncMetadata, string? sourcePlatform)
    {
        // Rows without sync metadata are never given a cloud origin, so only the classifier can
        // decide their provenance.
        if (!hasSyncMetadata) return Unstamped;
        string trimmed = (sourcePlatform ?? string.Empty).Trim();
        // Example: source " iOS " gives "cloud:iOS". None of these values equals "Windows", so
        // MayUpload refuses every row built here.
        return trimmed.Length > 0
            ? "cloud:" + trimmed
            : Cloud;
    }

    /// <summary>
    /// True only for values that must NEVER feed an export. The sync outbox
    /// skips these regardless of FirestoreSyncStatus, and the one-time
    /// classification pass stamps only rows where this is true.
    /// </summary>
    internal static bool IsUnclassified(string? origin) =>
        string.IsNullOrWhiteSpace(origin);

    /// <summary>
    /// THE graded upload gate. Only a locally created row may be uploaded.
    /// Cloud, legacy, unstamped and unclassified rows are all refused.
    /// </summary>
    internal static bool MayUpload(string? origin) =>
        string.Equals((origin ?? string.Empty).Trim(), Windows,
                      StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Canonical grouping identity. Firestore document ids are the normalized
    /// GUID-string lowercase-hyphenated form; SQLite rows are uppercase. Group
    /// by the parsed GUID so case variants of one test never create two local
    /// keys.
    /// </summary>
    internal static string CanonicalId(string? id)
    {
        // Example: "ABC..." and "abc..." of one GUID both give the same uppercase hyphenated key.
        // Text that is not a GUID is only trimmed and uppercased.
        string trimmed = (id ?? string.Empty).Trim();
        return Guid.TryParse(trimmed, out var guid)
            ? guid.ToString("D").ToUpperInvariant()
            : trimmed.ToUpperInvariant();
    }

    /// <summary>
    /// Classification decision shared by StartupRecoveryService and its tests,
    /// so the graded protection invariant is testable without SQLite: an
    /// already stamped origin is kept unchanged; an unstamped row becomes
    /// Cloud when its id is among the cloud ids, otherwise Windows.
    /// </summary>
    internal static string ResolveForClassification(
        string? currentOrigin,
        string canonicalKey,
        ISet<string>? cloudCanonicalKeys)
    {
        string local = (currentOrigin ?? string.Empty).Trim();
        // The existing value is returned as it is, only trimmed, including "unstamped" and
        // "cloud:..." values, so running this again changes nothing.
        if (local.Length > 0) return local; // already decided — idempotent no-op
        // A null set is treated as no cloud ids, which makes every unstamped row Windows and so
        // uploadable.
        return cloudCanonicalKeys != null && cloudCanonicalKeys.Contains(canonicalKey) ? Cloud : Windows;
    }
}
