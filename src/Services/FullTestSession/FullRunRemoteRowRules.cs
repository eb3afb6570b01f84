using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using QuadeLia.Models;

namespace QuadeLia.Services.FullTestSession;

/// <summary>
/// Pure classification of remote result rows for Full Run review and history: run membership via
/// the <c>fullRunId</c> tag (or the legacy <c>fullModeData.runAttemptId</c>), conflict winners and
/// losers, placement of pulled academic sections, and the history card slot of a run. No Firestore,
/// stores, or UI, so the merge contract is testable without any of it.
/// </summary>
public static class FullRunRemoteRowRules
{
    /// <summary>
    /// The codes match case-insensitively, so "uav" counts as a simulator reference.
    /// </summary>
    private static readonly HashSet<string> SimulatorCodes = new(StringComparer.OrdinalIgnoreCase)
    {
        "UAV",
        "TI",
        "DLT",
        "RC"
    };

    /// <summary>Is this row part of a full-test RUN — by <c>fullRunId</c>, the legacy
    /// <c>fullModeData.runAttemptId</c>, or a set <c>fullRunConflict</c> flag?</summary>
    public static bool IsRunMemberDocument(IReadOnlyDictionary<string, object>? document)
    {
        if (document is null)
        {
            return false;
        }

        // Any one of the three markers is enough; a blank or whitespace tag does not count, and
        // the legacy tag is only read when fullModeData is a Dictionary<string, object>.
        return (document.TryGetValue("fullRunId", out var runTag)
                && runTag is string tag && !string.IsNullOrWhiteSpace(tag))
               || (document.TryGetValue("fullModeData", out var data)
                   && data is Dictionary<string, object> fullMode
                   && fullMode.TryGetValue("runAttemptId", out var legacyTag)
                   && legacyTag is string legacy && !string.IsNullOrWhiteSpace(legacy))
               || (document.TryGetValue("fullRunConflict", out var conflict) && conflict is bool winner && winner);
    }

    /// <summary>Did this row lose its component's attempt to a winner in the conflict folder?</summary>
    public static bool IsConflictLoserDocument(IReadOnlyDictionary<string, object>? document) =>
        document?.TryGetValue("fullRunConflict", out var flag) == true && flag is bool loser && loser;

    /// <summary>The row's RUN id from its <c>fullRunId</c> tag, trimmed and upper-cased. Empty when
    /// the row carries no such tag.</summary>
    public static string RunIdOf(IReadOnlyDictionary<string, object>? document)
    {
        if (document is not null && document.TryGetValue("fullRunId", out var tag) && tag is string runTag)
        {
            // Upper-casing here lets rows compare to record and card run ids regardless of casing;
            // the legacy runAttemptId is not read, so legacy-only rows return empty.
            return runTag.Trim().ToUpperInvariant();
        }

        return string.Empty;
    }

    /// <summary>
    /// Local store keys of the run members among the documents: their <c>documentId</c>,
    /// <c>testUUID</c> and <c>sessionUUID</c> values, trimmed and without duplicates.
    /// </summary>
    public static IReadOnlyList<string> RunStoreKeys(IEnumerable<IReadOnlyDictionary<string, object>> documents)
    {
        var keys = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // A null sequence yields an empty list instead of throwing.
        foreach (var document in documents ?? Enumerable.Empty<IReadOnlyDictionary<string, object>>())
        {
            if (!IsRunMemberDocument(document))
            {
                continue;
            }

            foreach (var field in new[] { "documentId", "testUUID", "sessionUUID" })
            {
                if (document.TryGetValue(field, out var value)
                    && value is string key
                    && !string.IsNullOrWhiteSpace(key)
                    && seen.Add(key.Trim()))
                {
                    keys.Add(key.Trim());
                }
            }
        }

        return keys;
    }

    /// <summary>Splits remote documents into plain official rows and full-test RUN members.</summary>
    public static List<Dictionary<string, object>> WithoutRunMemberDocuments(
        IEnumerable<Dictionary<string, object>> documents,
        out List<Dictionary<string, object>> runMembers)
    {
        var plain = new List<Dictionary<string, object>>();
        runMembers = new List<Dictionary<string, object>>();
        foreach (var document in documents ?? Enumerable.Empty<Dictionary<string, object>>())
        {
            if (document is null)
            {
                continue;
            }

            if (IsRunMemberDocument(document))
            {
                runMembers.Add(document);
            }
            else
            {
                plain.Add(document);
            }
        }

        // Every non-null input ends up in exactly one of the two lists, in input order; null
        // entries are dropped from both.
        return plain;
    }

    /// <summary>
    /// Run members that won a completed component of one of this account's run records, matched by
    /// their <c>testUUID</c> against the record's completed attempt ids and result labels
    /// (<see cref="CompletedComponentIds"/>). Conflict losers never qualify.
    /// </summary>
    public static List<Dictionary<string, object>> RecordWinnerRows(
        IEnumerable<Dictionary<string, object>>? runMembers,
        string? ownerUid,
        IEnumerable<FullRunRecord>? ownerRecords)
    {
        var winners = new List<Dictionary<string, object>>();
        // Without an owner nothing can be matched, so the result is empty rather than all rows.
        if (string.IsNullOrWhiteSpace(ownerUid))
        {
            return winners;
        }

        // Only records owned by this exact uid (ordinal, case-sensitive) take part; other
        // accounts' records never yield winners.
        var records = (ownerRecords ?? Enumerable.Empty<FullRunRecord>())
            .Where(r => r is not null && string.Equals(r.OwnerUid, ownerUid, StringComparison.Ordinal))
            .ToList();
        if (records.Count == 0)
        {
            return winners;
        }

        foreach (var document in runMembers ?? Enumerable.Empty<Dictionary<string, object>>())
        {
            if (document is null || IsConflictLoserDocument(document))
            {
                continue;
            }

            var runId = RunIdOf(document);
            // Rows without a run tag or a testUUID cannot be matched to a record component and are
            // skipped.
            if (runId.Length == 0
                || !document.TryGetValue("testUUID", out var rowId)
                || rowId is not string label
                || string.IsNullOrWhiteSpace(label))
            {
                continue;
            }

            // Only the first record with a matching run id is checked; later records with the same
            // run id are ignored.
            var record = records.FirstOrDefault(r => FullRunRecord.SameRunId(r.RunId, runId));
            // The full trimmed testUUID is compared, including any underscore suffix, against the
            // completed attempt ids and result labels.
            if (record is not null && CompletedComponentIds(record).Contains(label.Trim()))
            {
                winners.Add(document);
            }
        }

        return winners;
    }

    private static HashSet<string> CompletedComponentIds(FullRunRecord record)
    {
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var component in record.Components ?? new List<FullRunRecordComponent>())
        {
            // Status must be exactly "completed", case-sensitive.
            if (component is null || !string.Equals(component.Status, "completed", StringComparison.Ordinal))
            {
                continue;
            }

            if (!string.IsNullOrWhiteSpace(component.AttemptId))
            {
                ids.Add(component.AttemptId.Trim());
            }

            if (!string.IsNullOrWhiteSpace(component.ResultRef))
            {
                // The label is the last path segment up to the first underscore; for
                // "results/ab12_x" it is "ab12". A leading underscore keeps the whole leaf.
                var leaf = component.ResultRef[(component.ResultRef.LastIndexOf('/') + 1)..].Trim();
                var suffixed = leaf.IndexOf('_');
                ids.Add(suffixed > 0 ? leaf[..suffixed] : leaf);
            }
        }

        return ids;
    }

    /// <summary>
    /// Run members whose simulator attempt is the winner in this account's completed session card
    /// reference index. Conflict losers, incomplete or update-required cards, and attempts also listed
    /// as losers recover nothing.
    /// </summary>
    public static List<Dictionary<string, object>> SessionWinnerRows(
        IEnumerable<Dictionary<string, object>>? runMembers,
        IEnumerable<FullTestSessionCard>? sessionCards,
        IEnumerable<FullTestSessionReferenceIndex>? referenceIndexes)
    {
        var winners = new List<Dictionary<string, object>>();
        var cards = (sessionCards ?? Enumerable.Empty<FullTestSessionCard>()).Where(c => c is not null).ToList();
        var indexes = (referenceIndexes ?? Enumerable.Empty<FullTestSessionReferenceIndex>()).Where(i => i is not null).ToList();
        // Both a card and an index are required to prove a session winner; either list empty means
        // no row can qualify.
        if (cards.Count == 0 || indexes.Count == 0)
        {
            return winners;
        }

        foreach (var document in runMembers ?? Enumerable.Empty<Dictionary<string, object>>())
        {
            if (document is null || IsConflictLoserDocument(document))
            {
                continue;
            }

            var runId = RunIdOf(document);
            var rowId = SimulatorRowId(document);
            if (runId.Length == 0 || rowId.Length == 0)
            {
                continue;
            }

            // Only the first card with this run id is considered; a completed card elsewhere for
            // the same run does not rescue an incomplete first one.
            var card = cards.FirstOrDefault(c => FullRunRecord.SameRunId(c.RunId, runId));
            if (card is null || !IsCompletedSessionCard(card) || card.UpdateRequired)
            {
                continue;
            }

            var index = indexes.FirstOrDefault(i => FullRunRecord.SameRunId(i.RunId, runId));
            if (index is null)
            {
                continue;
            }

            var references = index.References ?? Array.Empty<FullTestSessionResultReference>();
            // A winner must be a simulator reference (UAV, TI, DLT or RC, any case) matching the
            // row by exact document id or by its upper-cased trimmed attempt id.
            var winnerMatches = references.Any(r =>
                r is not null
                && r.IsWinner
                && SimulatorCodes.Contains(r.Code ?? string.Empty)
                && (string.Equals(r.DocumentId, rowId, StringComparison.Ordinal)
                    || string.Equals((r.AttemptId ?? string.Empty).Trim().ToUpperInvariant(), rowId, StringComparison.Ordinal)));
            if (!winnerMatches)
            {
                continue;
            }

            // A loser listing vetoes the row even when it is also listed as a winner; the loser
            // check does not require a simulator code.
            var loserMatches = references.Any(r =>
                r is not null
                && r.IsLoser
                && (string.Equals(r.DocumentId, rowId, StringComparison.Ordinal)
                    || string.Equals((r.AttemptId ?? string.Empty).Trim().ToUpperInvariant(), rowId, StringComparison.Ordinal)));
            if (loserMatches)
            {
                continue;
            }

            winners.Add(document);
        }

        return winners;
    }

    /// <summary>Merges record-derived and session-derived winner rows by simulator row id
    /// (rows without an id never merge).</summary>
    public static List<Dictionary<string, object>> UnionWinnerRows(
        IEnumerable<Dictionary<string, object>>? recordWinners,
        IEnumerable<Dictionary<string, object>>? sessionWinners)
    {
        var merged = new List<Dictionary<string, object>>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var document in (recordWinners ?? Enumerable.Empty<Dictionary<string, object>>())
                     .Concat(sessionWinners ?? Enumerable.Empty<Dictionary<string, object>>()))
        {
            // Reference equality drops the same dictionary appearing in both inputs even when it
            // has no simulator row id.
            if (document is null || merged.Any(r => ReferenceEquals(r, document)))
            {
                continue;
            }

            var documentId = SimulatorRowId(document);
            // Record winners come first in the concatenation, so on an id clash the record-derived
            // row is the one kept.
            if (documentId.Length > 0 && !seen.Add(documentId))
            {
                continue;
            }

            merged.Add(document);
        }

        return merged;
    }

    /// <summary>The simulator attempt identity a delivery row carries: its <c>testUUID</c> up to the
    /// first underscore, trimmed and upper-cased.</summary>
    private static string SimulatorRowId(IReadOnlyDictionary<string, object>? document)
    {
        if (document?.TryGetValue("testUUID", out var id) == true
            && id is string value
            && !string.IsNullOrWhiteSpace(value))
        {
            var trimmed = value.Trim();
            var suffixed = trimmed.IndexOf('_');
            // "ab12_2 " becomes "AB12"; a leading underscore keeps the whole value, so "_x"
            // becomes "_X".
            return (suffixed > 0 ? trimmed[..suffixed] : trimmed).Trim().ToUpperInvariant();
        }

        return string.Empty;
    }

    /// <summary>
    /// Where an adopted run's academic winner should hydrate, resolved from the run record's exam and
    /// preset. Known only when this account owns the record.
    /// </summary>
    public static FullRunPulledAcademicPlacement PlaceAcademicWinner(
        string? runId,
        string? ownerUid,
        IEnumerable<FullRunRecord>? ownerRecords)
    {
        if (string.IsNullOrWhiteSpace(runId) || string.IsNullOrWhiteSpace(ownerUid))
        {
            return FullRunPulledAcademicPlacement.Unknown;
        }

        var record = (ownerRecords ?? Enumerable.Empty<FullRunRecord>())
            .FirstOrDefault(r => r is not null
                && string.Equals(r.OwnerUid, ownerUid, StringComparison.Ordinal)
                && FullRunRecord.SameRunId(r.RunId, runId));
        // The record's own run id is used for the placement, not the caller's spelling.
        return record is null ? FullRunPulledAcademicPlacement.Unknown : Placement(record.RunId, record.Exam, record.Preset);
    }

    /// <summary>
    /// Placement for a run that has no record, resolved from the run's own synced session card.
    /// Unknown when the run owns no completed, current card.
    /// </summary>
    public static FullRunPulledAcademicPlacement PlaceAcademicWinnerFromSession(
        string? runId,
        IEnumerable<FullTestSessionCard>? sessionCards)
    {
        if (string.IsNullOrWhiteSpace(runId))
        {
            return FullRunPulledAcademicPlacement.Unknown;
        }

        var card = (sessionCards ?? Enumerable.Empty<FullTestSessionCard>())
            .FirstOrDefault(c => c is not null && FullRunRecord.SameRunId(c.RunId, runId));
        // Update-required or abandoned cards give no placement, matching the rules in
        // SessionWinnerRows.
        return card is not null && IsCompletedSessionCard(card) && !card.UpdateRequired
            ? Placement(card.RunId, card.Exam, card.Preset)
            : FullRunPulledAcademicPlacement.Unknown;
    }

    /// <summary>The server called this session completed and it was not abandoned.</summary>
    public static bool IsCompletedSessionCard(FullTestSessionCard? card) =>
        card is not null
        && string.Equals(card.Status, "completed", StringComparison.Ordinal)
        && !card.IsAbandoned;

    public static HashSet<string> CompletedSessionRunIds(IEnumerable<FullTestSessionReadCard>? cards)
    {
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var read in cards ?? Enumerable.Empty<FullTestSessionReadCard>())
        {
            // The null check runs inside IsCompletedSessionCard, so read and its card are non-null
            // once it returns true.
            if (IsCompletedSessionCard(read?.Card) && !read!.Card.UpdateRequired
                && !string.IsNullOrWhiteSpace(read.Card.RunId))
            {
                ids.Add(read.Card.RunId.Trim());
            }
        }

        return ids;
    }

    /// <summary>
    /// Where a pulled review winner's section should live, or Skip when the placement is unknown or an
    /// existing section already carries it.
    /// </summary>
    public static FullRunPulledSection PlacePulledSection(
        string? runId,
        string? subject,
        string? ownerUid,
        IEnumerable<FullRunRecord>? ownerRecords,
        IEnumerable<FullTestSessionCard>? sessionCards,
        IReadOnlyList<(string? SharedUuid, string? Subject, string? DocumentId)>? localSections,
        ISet<string>? loserIds)
    {
        // A record owned by this account takes precedence; the session card is only consulted when
        // no record placement is known.
        var placement = PlaceAcademicWinner(runId, ownerUid, ownerRecords);
        if (!placement.Known)
        {
            placement = PlaceAcademicWinnerFromSession(runId, sessionCards);
        }

        var sections = localSections ?? Array.Empty<(string?, string?, string?)>();
        if (!placement.Known || !ShouldStoreAcademicWinner(runId, subject, sections, loserIds))
        {
            return FullRunPulledSection.Skip;
        }

        // An existing local section for the same run keeps its own shared uuid, so pulled sections
        // join it instead of starting a second group.
        var existing = sections.Select(section => section.SharedUuid)
            .FirstOrDefault(shared => FullRunRecord.SameRunId(shared, runId));
        return new FullRunPulledSection
        {
            Store = true,
            IsFullAstb = !placement.IsOar,
            IsFullOar = placement.IsOar,
            SharedUuid = !string.IsNullOrWhiteSpace(existing) ? existing! : placement.RunId,
            PresetKey = placement.PresetKey
        };
    }

    /// <summary>
    /// Which history card a Full Run needs: Completed when a completed session card names it and every
    /// academic section of its plan is held here (Hidden otherwise), Hidden when the run was abandoned,
    /// Completed when the summary says so, Hidden when session cards are unavailable, no local progress
    /// record exists and all rows came from the server, and Paused otherwise.
    /// </summary>
    public static FullRunCardSlot CardSlot(
        string? sessionId,
        bool summaryIsComplete,
        bool hasProgressRecord,
        bool rowsAllFromServer,
        IEnumerable<string>? planCodes,
        IEnumerable<TestSubject>? heldSubjects,
        ISet<string>? completedSessionRunIds,
        bool sessionCardsUnavailable,
        ISet<string>? abandonedRunIds = null)
    {
        var key = (sessionId ?? string.Empty).Trim();
        // A completed session card is checked before the abandon set, so a run both completed and
        // abandoned is judged by its sections, not hidden outright.
        if (key.Length > 0 && completedSessionRunIds is not null && completedSessionRunIds.Contains(key))
        {
            // Server-side completion alone is not enough: an academic section the plan needs that is
            // missing on this machine keeps the card hidden.
            if (!AcademicSectionsInPlace(planCodes, heldSubjects))
            {
                return FullRunCardSlot.Hidden;
            }

            return FullRunCardSlot.Completed;
        }

        if (key.Length > 0 && abandonedRunIds is not null && abandonedRunIds.Contains(key))
        {
            return FullRunCardSlot.Hidden;
        }

        // The summary is only trusted after the server and abandon checks.
        if (summaryIsComplete)
        {
            return FullRunCardSlot.Completed;
        }

        // A local progress record keeps the run Paused even when the session cards are unreachable.
        return sessionCardsUnavailable && !hasProgressRecord && rowsAllFromServer
            ? FullRunCardSlot.Hidden
            : FullRunCardSlot.Paused;
    }

    /// <summary>
    /// Component codes to treat as completed on resume: the adopted record's completed components in
    /// index order, else the session card's completed codes.
    /// </summary>
    public static IReadOnlyList<string> ResumeCompletedCodes(
        FullRunRecord? adopted,
        IReadOnlyList<string>? cardCompletedCodes)
    {
        // A record with a null component list falls back to the card codes; an empty list returns
        // no codes at all.
        if (adopted?.Components is null)
        {
            return cardCompletedCodes ?? Array.Empty<string>();
        }

        return adopted.Components
            .Where(c => c is not null && c.IsCompleted && !string.IsNullOrWhiteSpace(c.Code))
            .OrderBy(c => c.Index)
            .Select(c => c.Code)
            .ToList();
    }

    /// <summary>
    /// Every academic section a Full Run's plan needs is already held here. Plan codes that map to no
    /// academic subject count as held.
    /// </summary>
    public static bool AcademicSectionsInPlace(
        IEnumerable<string>? planCodes,
        IEnumerable<TestSubject>? heldSubjects)
    {
        var held = new HashSet<TestSubject>(heldSubjects ?? Enumerable.Empty<TestSubject>());
        return (planCodes ?? Enumerable.Empty<string>())
            .Where(code => !string.IsNullOrWhiteSpace(code))
            .All(code => !AstbRunPlanLoader.TryMapAcademicSubject(code, out var subject) || held.Contains(subject));
    }

    /// <summary>
    /// Run ids that were discarded: a local abandoned record or an abandoned session card.
    /// </summary>
    public static HashSet<string> AbandonedRunIds(
        IEnumerable<FullRunRecord>? ownerRecords,
        IEnumerable<FullTestSessionReadCard>? cards)
    {
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var record in ownerRecords ?? Enumerable.Empty<FullRunRecord>())
        {
            // Record and card ids are trimmed but keep their case; the set ignores case when
            // looking them up.
            if (record is not null && record.IsAbandoned && !string.IsNullOrWhiteSpace(record.RunId))
            {
                ids.Add(record.RunId.Trim());
            }
        }

        foreach (var read in cards ?? Enumerable.Empty<FullTestSessionReadCard>())
        {
            var card = read?.Card;
            if (card is not null && !string.IsNullOrWhiteSpace(card.RunId)
                && (card.IsAbandoned
                    || string.Equals(card.Status, "abandoned", StringComparison.Ordinal)))
            {
                ids.Add(card.RunId.Trim());
            }
        }

        return ids;
    }

    /// <summary>
    /// Completed simulators-only runs known from completed session cards or completed owner records
    /// (not migrated from v1; an abandoned record counts only when a completed card also names the run),
    /// excluding runs already present locally, newest first.
    /// </summary>
    public static IReadOnlyList<FullRunSimulatorsOnlyCard> SimulatorsOnlyCompletedRuns(
        IEnumerable<FullRunRecord>? ownerRecords,
        IEnumerable<FullTestSessionReadCard>? reads,
        ISet<string>? presentRunIds,
        ISet<string>? abandonedRunIds)
    {
        var cards = (reads ?? Enumerable.Empty<FullTestSessionReadCard>())
            .Where(r => r?.Card is not null && !string.IsNullOrWhiteSpace(r.Card.RunId))
            .ToList();
        var records = (ownerRecords ?? Enumerable.Empty<FullRunRecord>())
            .Where(r => r is not null && !string.IsNullOrWhiteSpace(r.RunId))
            .ToList();
        var winners = new Dictionary<string, string>(StringComparer.Ordinal);
        var depositedKeys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var read in cards)
        {
            if (!IsSimsPreset(read.Card.Preset) || !IsCompletedSessionCard(read.Card) || read.Card.UpdateRequired)
            {
                continue;
            }

            // RunKey trims and upper-cases, so "run-1 " and "RUN-1" collapse to one entry while
            // the trimmed original text is kept as the value.
            var key = RunKey(read.Card.RunId);
            depositedKeys.Add(key);
            // TryAdd keeps the first card's id when several cards share a key, so a later
            // duplicate card never changes the spelling.
            winners.TryAdd(key, read.Card.RunId.Trim());
        }

        foreach (var record in records)
        {
            if (!IsSimsPreset(record.Preset) || !record.IsCompleted || record.MigratedFromV1)
            {
                continue;
            }

            var key = RunKey(record.RunId);
            // An abandoned record is dropped only when no completed card deposited the same key; a
            // completed card naming the run outweighs the local abandon flag.
            if (abandonedRunIds is not null
                && abandonedRunIds.Contains(record.RunId.Trim())
                && !depositedKeys.Contains(key))
            {
                continue;
            }

            // A completed, non-migrated record overwrites the card's spelling of the run id under
            // the same key, so the record's trimmed id is the one shown and checked against the
            // present ids.
            winners[key] = record.RunId.Trim();
        }

        var collapses = new List<FullRunSimulatorsOnlyCard>();
        foreach (var pair in winners)
        {
            // presentRunIds is matched against the stored value, so the comparison follows the
            // set's own comparer and the value's casing.
            if (presentRunIds is not null && presentRunIds.Contains(pair.Value))
            {
                continue;
            }

            // Every card sharing the key contributes its session, preferring the read's own
            // session over the delivery's, so the finish date can come from any of them.
            var sessions = cards
                .Where(r => RunKey(r.Card.RunId) == pair.Key)
                .Select(r => r.Session ?? r.Delivery?.Session)
                .Where(session => session is not null)
                .ToList()!;
            // Migrated records are excluded here too, and the most recently updated record wins
            // when several share the key.
            var record = records
                .Where(r => RunKey(r.RunId) == pair.Key && !r.MigratedFromV1)
                .OrderByDescending(r => r.UpdatedAtUtc)
                .FirstOrDefault();
            collapses.Add(new FullRunSimulatorsOnlyCard
            {
                RunId = pair.Value,
                FinishedUtc = SimulatorsOnlyFinishedUtc(sessions, record)
            });
        }

        // Newest first, ties broken by run id with ordinal comparison so the list order is stable
        // between refreshes; runs with no date sort last because they carry DateTime.MinValue.
        return collapses.OrderByDescending(c => c.FinishedUtc).ThenBy(c => c.RunId, StringComparer.Ordinal).ToList();
    }

    /// <summary>Best effort chronology for the collapse overview: a completed session's completion
    /// timestamp, else the latest completed component date from the sessions or the local record,
    /// then the record's creation stamp or a session's creation stamp; <see cref="DateTime.MinValue"/>
    /// when nothing is dated.</summary>
    internal static DateTime SimulatorsOnlyFinishedUtc(
        IReadOnlyList<FullTestSessionSessionDoc>? sessions,
        FullRunRecord? record)
    {
        var deliverySessions = sessions ?? Array.Empty<FullTestSessionSessionDoc>();
        // The first completed session with a parsable completion stamp wins outright, before any
        // component dates are looked at.
        foreach (var session in deliverySessions.Where(d => string.Equals(d.Status, "completed", StringComparison.Ordinal)))
        {
            if (FullRunRemoteHydration.TryParseTimestamp(session.CompletedAt, out var completed))
            {
                return completed;
            }
        }

        var latestComponent = DateTime.MinValue;
        foreach (var component in deliverySessions.SelectMany(d => d.Components ?? Array.Empty<FullTestSessionComponentDoc>()))
        {
            if (component.IsCompleted
                && FullRunRemoteHydration.TryParseTimestamp(component.CompletedAt, out var stamp)
                && stamp > latestComponent)
            {
                latestComponent = stamp;
            }
        }

        foreach (var component in record?.Components ?? new List<FullRunRecordComponent>())
        {
            if (component is null)
            {
                continue;
            }

            if (component.IsCompleted && component.CompletedAtUtc is { } stamp)
            {
                // Record stamps may be Local or Unspecified; AsUtc brings them to UTC so they
                // compare fairly with parsed session stamps.
                var normalized = AsUtc(stamp);
                if (normalized > latestComponent)
                {
                    latestComponent = normalized;
                }
            }
        }

        if (latestComponent != DateTime.MinValue)
        {
            return latestComponent;
        }

        // A record creation stamp of default counts as undated and falls through to the session
        // creation stamps.
        if (record is not null && record.CreatedAtUtc != default)
        {
            return AsUtc(record.CreatedAtUtc);
        }

        foreach (var session in deliverySessions)
        {
            if (FullRunRemoteHydration.TryParseTimestamp(session.CreatedAt, out var created))
            {
                return created;
            }
        }

        return DateTime.MinValue;
    }

    /// <summary>
    /// Review shows empty academics when no academic row of the run survived and either some rows were
    /// lost or the run is a simulators-only run.
    /// </summary>
    public static bool ReviewShowsEmptyAcademics(
        int relatedRowCount,
        int lostRowCount,
        string? presetKey)
    {
        // With surviving academic rows, review never shows empty academics whatever the preset or
        // losses.
        return relatedRowCount == 0 && (lostRowCount > 0 || IsSimsPreset(presetKey));
    }

    private static bool IsSimsPreset(string? preset) =>
        string.Equals((preset ?? string.Empty).Trim(), "sims", StringComparison.OrdinalIgnoreCase);

    private static string RunKey(string? runId) =>
        (runId ?? string.Empty).Trim().ToUpperInvariant();

    /// <summary>
    /// Unspecified kinds are relabelled as UTC without shifting the clock value; only Local values
    /// are converted.
    /// </summary>
    private static DateTime AsUtc(DateTime value) => value.Kind switch
    {
        DateTimeKind.Utc => value,
        DateTimeKind.Local => value.ToUniversalTime(),
        _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
    };

    /// <summary>Every row belongs to this session and declares a non-empty preset.</summary>
    public static bool ServerOnlyPresetRows(
        string? sessionId,
        IEnumerable<(string Session, string Preset)>? rows)
    {
        var all = (rows ?? Enumerable.Empty<(string, string)>()).ToList();
        // An empty row list returns false, so "all rows" is never true vacuously.
        return all.Count > 0
               && all.All(row => !string.IsNullOrWhiteSpace(row.Preset)
                                 && FullRunRecord.SameRunId(row.Session, sessionId));
    }

    private static FullRunPulledAcademicPlacement Placement(string runId, string? exam, string? preset)
    {
        // A preset the loader cannot normalize leaves the placement unknown, which makes callers
        // skip storing.
        if (!AstbRunPlanLoader.TryNormalizePresetKey(preset, out var presetKey))
        {
            return FullRunPulledAcademicPlacement.Unknown;
        }

        // Either the exam or the normalized preset key can mark the run as OAR; anything else is
        // treated as ASTB.
        var isOar = string.Equals(exam, "OAR", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(presetKey, "oar", StringComparison.OrdinalIgnoreCase);
        return new FullRunPulledAcademicPlacement
        {
            Known = true,
            IsOar = isOar,
            PresetKey = presetKey,
            RunId = runId.Trim()
        };
    }

    /// <summary>
    /// A pulled winner is stored unless a local section with the same (runId, subject) identity already
    /// exists here; sections whose document id is a known loser attempt never block it.
    /// </summary>
    public static bool ShouldStoreAcademicWinner(
        string? runId,
        string? subject,
        IEnumerable<(string? SharedUuid, string? Subject, string? DocumentId)>? localSections,
        ISet<string>? loserIds)
    {
        // Without a run id the winner is never stored.
        if (string.IsNullOrWhiteSpace(runId))
        {
            return false;
        }

        foreach (var (sharedUuid, sectionSubject, documentId) in localSections ?? Enumerable.Empty<(string?, string?, string?)>())
        {
            // Subject compares case-insensitively; run id comparison is left to SameRunId.
            if (!FullRunRecord.SameRunId(sharedUuid, runId) || !string.Equals(sectionSubject, subject, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var isLoser = loserIds is not null
                          && !string.IsNullOrWhiteSpace(documentId)
                          && loserIds.Contains(documentId.Trim());
            // Any one matching section that is not a known loser blocks storing; with no matching
            // section the winner is stored.
            if (!isLoser)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Rows with the given member ids removed, so the same set the run section shows never appears twice.
    /// </summary>
    public static List<T> WithoutRunMembers<T>(
        IEnumerable<T> rows,
        Func<T, string?> idOf,
        ISet<string>? memberIds)
    {
        var list = rows?.ToList() ?? new List<T>();
        // With no member ids or no id selector, the rows come back unfiltered as a new list.
        if (memberIds is null || memberIds.Count == 0 || idOf is null)
        {
            return list;
        }

        return list.Where(row =>
        {
            var id = idOf(row);
            // Rows with a blank id are always kept because nothing can claim them.
            return string.IsNullOrWhiteSpace(id) || !memberIds.Contains(id.Trim());
        }).ToList();
    }

    /// <summary>Does this pulled-review row carry a full-test RUN placement (ASTB/OAR section)?</summary>
    public static bool IsRunSectionRow(bool isFullAstb, bool isFullOar, string? presetKey) =>
        (isFullAstb || isFullOar) && !string.IsNullOrWhiteSpace(presetKey);

    /// <summary>
    /// Every id a record has reserved for run members: all attempt ids plus the result ref labels
    /// (the last path segment up to the first underscore).
    /// </summary>
    public static HashSet<string> RecordMemberIds(IEnumerable<FullRunRecord>? records)
    {
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var record in records ?? Enumerable.Empty<FullRunRecord>())
        {
            if (record is null)
            {
                continue;
            }

            foreach (var attempt in record.AttemptIds())
            {
                if (!string.IsNullOrWhiteSpace(attempt))
                {
                    ids.Add(attempt.Trim());
                }
            }

            foreach (var reference in record.ResultRefs())
            {
                var slash = reference.LastIndexOf('/');
                // References without a slash use the whole string as the leaf; leaves that are
                // empty after trimming are not added.
                var leaf = slash >= 0 ? reference[(slash + 1)..] : reference;
                var suffixed = leaf.IndexOf('_');
                leaf = (suffixed > 0 ? leaf[..suffixed] : leaf).Trim();
                if (leaf.Length > 0)
                {
                    ids.Add(leaf);
                }
            }
        }

        return ids;
    }

    /// <summary>
    /// May this row be uploaded on the legacy path? Only when it is not a run-section row, has an id,
    /// and no reserved member id claims it.
    /// </summary>
    public static bool MaySendOnLegacyPath(bool isRunSectionRow, string? resultId, ISet<string>? memberIds) =>
        !isRunSectionRow && !string.IsNullOrWhiteSpace(resultId)
        && (memberIds is null || !memberIds.Contains(resultId.Trim()));

    /// <summary>
    /// Legacy-path member ids: the record and reader member ids, or, when those cannot be read, the
    /// reader tags alone. <paramref name="recordsUnknown"/> receives the read failure.
    /// </summary>
    public static async Task<HashSet<string>> AcademicLegacyMemberIdsAsync(
        Func<Task<HashSet<string>>> recordAndReaderMembers,
        Func<HashSet<string>?> readerMembers,
        Action<Exception>? recordsUnknown)
    {
        try
        {
            // A null result from the reader is replaced by an empty set so callers always get a
            // set.
            return await recordAndReaderMembers() ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            // The failure is reported before the fallback is built, and the fallback holds only
            // the reader's ids, so legacy filtering may be narrower.
            recordsUnknown?.Invoke(ex);
            var fallback = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var fromReader = readerMembers?.Invoke();
            if (fromReader is not null)
            {
                fallback.UnionWith(fromReader);
            }

            return fallback;
        }
    }
}
