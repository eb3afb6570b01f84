/*
 * Chooses which stored simulator results belong to each leg of a Full TEST run. ScopeForRun yields
 * the ordered simulator codes and a preset key. ExactResultIds maps each code to a result id taken
 * from a session winner or a completed component. MayUseTimeWindow decides whether legs without an
 * id may be matched by time instead. SelectLegs then walks the plan codes in order, matching each
 * one against candidates by exact id or, failing that, by the earliest eligible stamp inside a
 * window that moves forward after each match.
 */
namespace QuadeLia.Models;

/// <summary>
/// Picks simulator result files for one Full TEST leg when sessions are missing (v1 migration or run not started).
/// Prefer recorded <c>exact_result_ids</c>; otherwise migrated v1 runs may fall back to a time window.
/// </summary>
public static class FullAstbSimulatorLegSelection
{
    /// <summary>Gap added to a matched leg's stamp to get the earliest stamp allowed for the next leg (negative: may start before it).</summary>
    public static readonly TimeSpan MinGapBetweenLegs = TimeSpan.FromMinutes(-30);

    /// <summary>Simulator codes and preset (<c>sims</c> for readiness) for review.</summary>
    public static FullAstbRunLegScope ScopeForRun(
        FullRunRecord? record,
        string? storedPresetKey,
        Func<string, IReadOnlyList<string>>? presetPlanCodes)
    {
        // A blank stored key becomes null. With no record, the plan lookup below then falls back
        // to "all" and the returned PresetKey stays null.
        string? preset = string.IsNullOrWhiteSpace(storedPresetKey) ? null : storedPresetKey.Trim();
        if (record != null)
        {
            // Components whose raw code is not a known simulator are dropped, and the rest keep
            // their Index order with codes trimmed. A record with UAV at index 2 and TI at index 1
            // gives TI, UAV.
            IReadOnlyList<string> codes = (record.Components ?? new List<FullRunRecordComponent>())
                .Where(c => c != null && FullRunSimulators.TryFromCode(c.Code, out _))
                .OrderBy(c => c.Index)
                .Select(c => c.Code.Trim())
                .ToList();
            // The record's own preset wins over the stored key; when both are missing the scope
            // gets an empty string, not null.
            string? key = string.IsNullOrWhiteSpace(record.Preset) ? preset : record.Preset.Trim();
            return new FullAstbRunLegScope
            {
                SimulatorCodes = codes,
                PresetKey = key ?? string.Empty,
            };
        }

        // With no record the codes come from the caller's preset plan, and only codes recognised
        // as simulators are kept, in plan order. A missing callback gives an empty list.
        IReadOnlyList<string> planCodes = presetPlanCodes?.Invoke(preset ?? "all") ?? Array.Empty<string>();
        IReadOnlyList<string> simsOnly = planCodes
            .Where(c => FullRunSimulators.TryFromCode(c, out _))
            .ToList();
        return new FullAstbRunLegScope
        {
            SimulatorCodes = simsOnly,
            PresetKey = preset,
        };
    }

    /// <summary>
    /// Exact ids always block the time window. With a record, the window is allowed only for runs
    /// migrated from v1 that have no ids; with no record, having no ids is enough.
    /// </summary>
    public static bool MayUseTimeWindow(
        FullRunRecord? record,
        IReadOnlyDictionary<string, string>? exactResultIds)
    {
        if (record != null)
            return record.MigratedFromV1 && (exactResultIds == null || exactResultIds.Count == 0);
        return exactResultIds == null || exactResultIds.Count == 0;
    }

    /// <summary>Sims-only run: no time window unless migrated from v1.</summary>
    public static bool MayUseTimeWindow(
        FullRunRecord? record,
        IReadOnlyDictionary<string, string>? exactResultIds,
        string? presetKey)
    {
        // A "sims" preset (trimmed, any case) refuses the window unless a record exists and is
        // flagged as migrated from v1. A null record counts as not migrated.
        if (string.Equals((presetKey ?? string.Empty).Trim(), "sims", StringComparison.OrdinalIgnoreCase))
        {
            if (record?.MigratedFromV1 != true)
                return false;
        }
        // Other presets, and migrated sims runs, fall through to the two-argument rule, which
        // handles a null record itself.
        return MayUseTimeWindow(record!, exactResultIds);
    }

    /// <summary>
    /// Takes the text after the last '/', then the part before the first '_', trimmed, so
    /// "results/ab12_uav.json" gives "ab12". An underscore at position 0 keeps the whole tail, and
    /// blank input or an empty result gives null.
    /// </summary>
    public static string? ResultIdFromRef(string? resultRef)
    {
        if (string.IsNullOrWhiteSpace(resultRef))
            return null;
        int slash = resultRef.LastIndexOf('/');
        string tail = slash >= 0 ? resultRef[(slash + 1)..] : resultRef;
        int underscore = tail.IndexOf('_');
        string id = underscore > 0 ? tail[..underscore] : tail;
        id = id.Trim();
        return id.Length > 0 ? id : null;
    }

    public static Dictionary<string, string> ExactResultIds(
        IEnumerable<string> simulatorCodes,
        FullRunRecord? record,
        Func<string, string?>? sessionWinnerForCode)
    {
        // Keys compare case-insensitively, so "uav" and "UAV" share one entry and the first
        // spelling seen is kept.
        Dictionary<string, string> exact = new(StringComparer.OrdinalIgnoreCase);
        foreach (string code in simulatorCodes ?? Enumerable.Empty<string>())
        {
            if (string.IsNullOrWhiteSpace(code) || exact.ContainsKey(code))
                continue;
            // A session winner takes priority. If it is missing or yields no id, the first
            // completed component with the same code and a non-blank ResultRef is used. Codes with
            // neither are left out of the map.
            string? id = ResultIdFromRef(sessionWinnerForCode?.Invoke(code))
                ?? ResultIdFromRef(record?.Components?.FirstOrDefault(c =>
                    c != null
                    && c.IsCompleted
                    && string.Equals(c.Code, code, StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(c.ResultRef))?.ResultRef);
            if (id != null)
                exact[code] = id;
        }
        return exact;
    }

    /// <summary>Converts a non-local timestamp (treated as UTC) to local time; local and min/max values pass through.</summary>
    public static DateTime LocalTimeFromUtc(DateTime value, TimeZoneInfo? zone = null)
    {
        // Local values are returned untouched; Utc and Unspecified values are both treated as UTC
        // below.
        if (value.Kind == DateTimeKind.Local)
            return value;
        // The extremes pass through unchanged, so no conversion is attempted at the edges of the
        // DateTime range.
        if (value == DateTime.MinValue || value == DateTime.MaxValue)
            return value;
        return TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(value, DateTimeKind.Utc), zone ?? TimeZoneInfo.Local);
    }

    /// <summary>
    /// Returns rows in plan order, one per plan code that found a match. Unmatched codes add
    /// nothing, so the list can be shorter than the plan and its positions need not line up with
    /// it.
    /// </summary>
    public static List<TRow> SelectLegs<TRow>(
        IReadOnlyList<string> planCodesInOrder,
        IReadOnlyList<FullAstbSimulatorLegCandidate<TRow>>? candidates,
        IReadOnlyDictionary<string, string>? exactResultIds,
        DateTime? windowStart,
        DateTime? windowEnd)
    {
        List<TRow> result = new();
        IReadOnlyList<FullAstbSimulatorLegCandidate<TRow>> remaining =
            candidates ?? Array.Empty<FullAstbSimulatorLegCandidate<TRow>>();
        DateTime? after = windowStart;

        foreach (string code in planCodesInOrder ?? Array.Empty<string>())
        {
            FullAstbSimulatorLegCandidate<TRow>? match = null;
            string? exactId = null;
            if (exactResultIds != null && exactResultIds.TryGetValue(code, out string? id) && !string.IsNullOrWhiteSpace(id))
                exactId = id;

            // An exact id picks the candidate with that code and id, regardless of date or
            // WindowEligible. If the id is not among the candidates, no time match is tried for
            // that code.
            if (exactId != null)
            {
                match = remaining.FirstOrDefault(c =>
                    c != null
                    && SameCode(c.PlanCode, code)
                    && SameResultId(c.ResultId, exactId));
            }
            else if (after.HasValue && windowEnd.HasValue)
            {
                // Time matching needs both bounds; with no window start, only exact ids can match.
                DateTime afterValue = after.Value;
                DateTime beforeValue = windowEnd.Value;
                // Among eligible candidates dated inside [after, windowEnd], inclusive at both
                // ends, the earliest wins.
                match = remaining.Where(c =>
                        c != null
                        && c.WindowEligible
                        && SameCode(c.PlanCode, code)
                        && c.DateTaken >= afterValue
                        && c.DateTaken <= beforeValue)
                    .OrderBy(c => c.DateTaken)
                    .FirstOrDefault();
            }

            if (match != null)
            {
                // After any match the lower bound moves to the match's stamp minus 30 minutes, so
                // a leg at 10:00 lets the next leg start from 09:30. The tick check skips the move
                // when that subtraction would fall below DateTime.MinValue.
                result.Add(match.Row);
                // Allow a slightly negative leg→leg gap.
                if (after.HasValue
                    && match.DateTaken.Ticks + MinGapBetweenLegs.Ticks >= 0)
                    after = match.DateTaken + MinGapBetweenLegs;
            }
        }

        return result;
    }

    /// <summary>
    /// Null counts as empty, so two null or blank codes compare equal; otherwise codes match
    /// trimmed and case-insensitively.
    /// </summary>
    private static bool SameCode(string? a, string? b) =>
        string.Equals((a ?? string.Empty).Trim(), (b ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Blank ids never match. Otherwise trimmed ids match case-insensitively, or when both parse as
    /// the same Guid written in different formats, such as with and without braces.
    /// </summary>
    private static bool SameResultId(string? a, string? b)
    {
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b))
            return false;
        string ta = a.Trim();
        string tb = b.Trim();
        if (string.Equals(ta, tb, StringComparison.OrdinalIgnoreCase))
            return true;
        return Guid.TryParse(ta, out Guid ga) && Guid.TryParse(tb, out Guid gb) && ga == gb;
    }
}
