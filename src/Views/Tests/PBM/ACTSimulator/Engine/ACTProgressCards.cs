/*
 * Turns stored session records into progress cards and groups the cards into one- or two-column
 * rows. Rows sorts the records newest-first, builds one card per record, then pairs the cards by a
 * column count. Full sessions get one box per recorded attempt. Practice sessions get score,
 * reaction and optional settings boxes, and AccuracyMet and ReactionMet give null when a pass
 * cannot be decided.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;

namespace QuadeLia.Views.Tests.PBM.ACTSimulator.Engine;

public static class ACTProgressCards
{
    public const string Green = "#3FD000";
    public const string Red = "#C91600";
    public const string GrayLine = "#999999";
    public const string GrayText = "#333333";
    public const string DateFormat = "MMM dd, yyyy 'at' h:mm tt";
    public const double TwoColumnMinWidth = 892.0; // 860 + 2 * 16 padding, per tests.html

    /// <summary>
    /// A width exactly at the threshold already gives two columns: 892.0 gives 2, and 891.9 gives
    /// 1.
    /// </summary>
    public static int ColumnsFor(double containerWidth) =>
        containerWidth >= TwoColumnMinWidth ? 2 : 1;

    /// <summary>Non-null cards newest-first, undated ones last; ties break by identity ordinal.</summary>
    public static List<ACTSessionRecord> NewestFirst(IEnumerable<ACTSessionRecord> sessions)
    {
        // A null sequence counts as empty. The descending bool key puts dated records before
        // undated ones, and within each group later UTC milliseconds come first. The ordinal
        // identity comparison makes ties sort the same way every time.
        return (sessions ?? Enumerable.Empty<ACTSessionRecord>())
            .Where(session => session is not null)
            .OrderByDescending(session => session.DateTaken is not null)
            .ThenByDescending(session => ACTDataRules.DateTakenUtcMs(session))
            .ThenBy(session => ACTSyncRules.Identity(session), StringComparer.Ordinal)
            .ToList();
    }

    public static List<ACTProgressCard> Cards(IEnumerable<ACTSessionRecord> sessions)
        => NewestFirst(sessions).Select(Card).ToList();

    /// <summary>Group into rows of N per tests.html (1 or 2).</summary>
    public static List<ACTProgressRow> Pair(IReadOnlyList<ACTProgressCard> cards, int columns)
    {
        cards ??= Array.Empty<ACTProgressCard>();
        // Any column count below 2, including zero or a negative number, gives single-column rows.
        bool single = columns < 2;
        int step = single ? 1 : 2;
        var rows = new List<ACTProgressRow>((cards.Count + step - 1) / step);
        for (int i = 0; i < cards.Count; i += step)
        {
            // With an odd count in two columns, the last row's second card is null: 5 cards give
            // the rows (0,1), (2,3), (4,null).
            var second = !single && i + 1 < cards.Count ? cards[i + 1] : null;
            rows.Add(new ACTProgressRow(cards[i], second, single));
        }
        return rows;
    }

    public static List<ACTProgressRow> Rows(
        IEnumerable<ACTSessionRecord> sessions, int columns = 2)
        => Pair(Cards(sessions), columns);

    /// <summary>Report-grade attempt display: full sessions show their actual
    /// recorded full counts (12/20, 73%, 95s/attempt); practice uses stored
    /// (rounded) values; null-attempt practice omits those lines.</summary>
    public static ACTProgressCard Card(ACTSessionRecord session)
    {
        var boxes = new List<ACTProgressBox>();
        // Full sessions number their attempt boxes from 1. Practice reads only Attempt1, so a
        // practice record without one gives a card with no boxes.
        if (session.IsFull)
        {
            var attempts = session.Attempts;
            for (int index = 0; index < attempts.Count; index++)
            {
                var a = attempts[index];
                string text = ACTCopy.ProgressAttempt(
                    index + 1, a.Accuracy, ACTFormat.ReactionSaved(a.AvgReactionMs, a.Answered),
                    a.Score, a.Passed);
                boxes.Add(new ACTProgressBox(text, a.Passed, false));
            }
        }
        else if (session.Attempt1 is { } a)
        {
            boxes.Add(new ACTProgressBox(
                ACTCopy.ProgressScoreLine(a.Score, a.Accuracy),
                AccuracyMet(session, a), true));
            boxes.Add(new ACTProgressBox(
                ACTCopy.ProgressReactionLine(ACTFormat.ReactionSaved(a.AvgReactionMs, a.Answered)),
                ReactionMet(session, a), true));
            string? settings = ACTCopy.ProgressSettingsLine(
                session.Settings?.ItemTypes, session.Settings?.Hints);
            // The settings box is added only when ProgressSettingsLine returns text, and its pass
            // value is null.
            if (settings is not null)
                boxes.Add(new ACTProgressBox(settings, null, false));
        }

        return new ACTProgressCard(
            ACTSyncRules.Identity(session),
            session.IsFull ? "Attention Control Test - FULL" : "Attention Control Test",
            DateText(session.DateTaken),
            boxes);
    }

    /// <summary>Per-metric pass for the coloured boxes. Unknown criteria:
    /// trust stored Passed true only, never green from row Passed alone.</summary>
    [SuppressMessage("Style", "IDE0011:Add braces", Justification = "Pure metric rules.")]
    public static bool? AccuracyMet(ACTSessionRecord session, ACTSessionRecord.Attempt a)
    {
        // Zero answered items fail before the targets are checked. Without known targets, only a
        // stored Passed of true gives true, and false or null gives null rather than false. With
        // targets, a missing accuracy or answered count also gives null.
        if (a.Answered == 0) return false;
        var t = session.KnownTargets;
        if (t is null) return a.Passed == true ? true : null;
        if (a.Accuracy is null || a.Answered is null) return null;
        return a.Answered > 0 && a.Accuracy >= t.Value.AccuracyPct;
    }

    [SuppressMessage("Style", "IDE0011:Add braces", Justification = "Pure metric rules.")]
    public static bool? ReactionMet(ACTSessionRecord session, ACTSessionRecord.Attempt a)
    {
        if (a.Answered == 0) return false;
        var t = session.KnownTargets;
        if (t is null) return a.Passed == true ? true : null;
        if (a.AvgReactionMs is null || a.Answered is null) return null;
        // A negative average is clamped to 0 before RoundHalfUp with 10. The result must not
        // exceed the target's AvgReactionCentis.
        return a.Answered > 0 &&
               ACTScoring.RoundHalfUp(Math.Max(0, a.AvgReactionMs.Value), 10)
                   <= t.Value.AvgReactionCentis;
    }

    /// <summary>Local display "MMM dd, yyyy at h:mm tt" or null.</summary>
    public static string? DateText(DateTime? taken)
    {
        if (taken is null) return null;
        var value = taken.Value;
        // Local values are used as they are. Both Utc and Unspecified kinds are treated as UTC, so
        // an unspecified stored time is shifted by the local offset.
        var local = value.Kind == DateTimeKind.Local
            ? value : DateTime.SpecifyKind(value, DateTimeKind.Utc).ToLocalTime();
        return local.ToString(DateFormat, CultureInfo.CurrentCulture);
    }
}
