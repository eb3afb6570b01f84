/*
 * Summarises one full timed test run for progress cards. It is built either from locally stored
 * completed-test rows plus an optional saved progress record (FromRows) or from a remote session
 * read (FromRemoteCard). FromRows resolves the run kind, then the preset key, loads that preset's
 * plan codes, and works out which codes are done as a contiguous prefix of the plan. The instance
 * properties work off PlanCodes and CompletedPlanCodes: NextPlanCode picks the first unfinished
 * code, and ProgressText shows the counts plus that code's display name.
 * CurrentRemoteDeliveryAsync reuses the stored delivery while it is current and otherwise asks the
 * shared reader service.
 */
using QuadeLia.Models;
using QuadeLia.Services.FullTestSession;

namespace QuadeLia.Services;

public sealed class FullRunSessionSummary
{
    public string SessionId { get; init; } = string.Empty;
    public FullRunKind Kind { get; init; }
    public string PresetKey { get; init; } = "acad";
    public IReadOnlyList<string> PlanCodes { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> CompletedPlanCodes { get; init; } = Array.Empty<string>();
    public bool HasProgressRecord { get; init; }
    public bool IsComplete { get; init; }
    public int CompletedCount => CompletedPlanCodes.Count;
    public int TotalCount => PlanCodes.Count;
    public DateTime LastUpdated { get; init; }
    public List<CompletedTestData> Components { get; init; } = new();
    public FullTestSessionDelivery? RemoteDelivery { get; init; }
    public bool IsRemoteCard { get; init; }

    /// <summary>
    /// The stored RemoteDelivery is returned only when it reports IsCurrent. Otherwise the shared
    /// reader refreshes it by SessionId, and the result is null when no reader instance exists.
    /// </summary>
    public async Task<FullTestSessionDelivery?> CurrentRemoteDeliveryAsync()
    {
        if (RemoteDelivery?.IsCurrent == true)
            return RemoteDelivery;
        return await (FullTestSessionReaderService.Current?.RefreshDeliveryAsync(SessionId) ?? Task.FromResult<FullTestSessionDelivery?>(null));
    }

    public bool RemoteUpdateRequired { get; init; }

    public TestSubject RunSubject => FullRunPlan.RunSubject(Kind);
    public string Title => FullRunPlan.UserProgressCardBoldPrefix(Kind) + FullRunPlan.UserProgressCardTitleSuffix(Kind, PresetKey);

    /// <summary>
    /// Takes the first code in plan order that is not completed, so plan [A,B,C] with completed [A]
    /// gives B. It is null once IsComplete is set, even if codes remain.
    /// </summary>
    public string? NextPlanCode =>
        !IsComplete
            ? PlanCodes.FirstOrDefault(code => !IsPlanCodeCompleted(code))
            : null;

    /// <summary>
    /// Matching ignores case, and blank codes never count as completed.
    /// </summary>
    public bool IsPlanCodeCompleted(string code) =>
        !string.IsNullOrWhiteSpace(code) &&
        CompletedPlanCodes.Contains(code, StringComparer.OrdinalIgnoreCase);

    public string ProgressText
    {
        get
        {
            // Produces text such as "2 of 5 done"; the Next part is appended only while a next
            // code exists.
            var segment = $"{CompletedCount} of {TotalCount} done";
            if (NextPlanCode != null)
                segment += $" · Next: {AstbRunPlanLoader.DisplayNameForCode(NextPlanCode)}";
            return segment;
        }
    }

    /// <summary>
    /// Rows of one full run share SharedUUID. A row without one forms its own group, keyed by its
    /// TestUUID.
    /// </summary>
    public static string GroupKey(CompletedTestData row) =>
        string.IsNullOrWhiteSpace(row.SharedUUID) ? row.TestUUID.ToString() : row.SharedUUID;

    /// <summary>
    /// Any row flagged IsFullOAR makes the whole run OAR. An empty list yields ASTB.
    /// </summary>
    public static FullRunKind ResolveKind(IReadOnlyList<CompletedTestData> rows)
    {
        if (rows.Any(r => r.IsFullOAR))
            return FullRunKind.AcademicOAR;
        return FullRunKind.AcademicASTB;
    }

    /// <summary>
    /// Precedence: an OAR run always gets "oar"; otherwise the saved key, then the first non-blank
    /// row key, each used only if it normalises to something other than "oar". Only after that does
    /// subject inference apply, with "acad" as the default.
    /// </summary>
    public static string ResolvePresetKey(IReadOnlyList<CompletedTestData> rows, FullRunKind kind, string? savedPresetKey = null)
    {
        if (kind == FullRunKind.AcademicOAR)
            return "oar";

        if (AstbRunPlanLoader.TryNormalizePresetKey(savedPresetKey, out var normalized) &&
            !string.Equals(normalized, "oar", StringComparison.OrdinalIgnoreCase))
            return normalized;

        var key = rows.Select(r => r.FullRunPresetKey).FirstOrDefault(k => !string.IsNullOrWhiteSpace(k));
        if (AstbRunPlanLoader.TryNormalizePresetKey(key, out normalized) && !string.Equals(normalized, "oar", StringComparison.OrdinalIgnoreCase))
            return normalized;

        // Rows holding only AviationNauticalInformation give "anit". Adding a ReadingComprehension
        // row falls through to "acad".
        if (rows.Any(r => r.Subject == TestSubject.AviationNauticalInformation))
        {
            var astbSubjects = rows.Any(r => r.Subject is TestSubject.MathKnowledgeSkills or TestSubject.ReadingComprehension or TestSubject.MechanicalComprehension);
            if (!astbSubjects)
                return "anit";
        }

        return "acad";
    }

    public static FullRunSessionSummary FromRows(List<CompletedTestData> rows, FullRunProgress? progress = null)
    {
        // With no rows, the kind comes from saved progress, else ASTB.
        var kind = rows.Count > 0 ? ResolveKind(rows) : progress?.Kind ?? FullRunKind.AcademicASTB;
        var presetKey = ResolvePresetKey(rows, kind, progress?.PresetKey);

        var planCodes = AstbRunPlanLoader.PresetCodes(presetKey);
        var academicPresetCodes = planCodes.Where(AstbRunPlanLoader.IsAcademicCode).ToList();
        var completedFromRows = new List<string>();
        // Stops at the first academic code whose subject has no row, or that cannot be mapped. For
        // example, plan [M,R,X] with rows for M and X yields only [M].
        foreach (var code in academicPresetCodes)
        {
            if (!AstbRunPlanLoader.TryMapAcademicSubject(code, out var subject))
                break;
            if (!rows.Any(r => r.Subject == subject))
                break;
            completedFromRows.Add(code);
        }

        var rowCompleted = new List<string>();
        if (progress == null)
        {
            rowCompleted.AddRange(completedFromRows);
        }
        else
        {
            // With a saved record, completion is a prefix of the whole plan, non-academic codes
            // included. Each code must be either saved or row-derived, and the first undone code
            // ends the prefix.
            var saved = new HashSet<string>(progress.CompletedPlanCodes ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            foreach (var code in planCodes)
            {
                var done = saved.Contains(code) || completedFromRows.Contains(code, StringComparer.OrdinalIgnoreCase);
                if (!done)
                    break;
                rowCompleted.Add(code);
            }
        }

        var hasPresetMetadata = rows.Any(r => !string.IsNullOrWhiteSpace(r.FullRunPresetKey));
        var presetHasSimulator = planCodes.Any(AstbRunPlanLoader.IsSimulatorCode);
        // Without progress, the run counts as complete once every academic code has rows. The
        // exception is when rows carry preset metadata and the plan includes a simulator code;
        // then rows alone never mark it complete.
        var rowInferredComplete = completedFromRows.Count >= academicPresetCodes.Count &&
            !(hasPresetMetadata && presetHasSimulator);
        var isComplete = progress != null
            ? rowCompleted.Count >= planCodes.Count
            : rowInferredComplete;

        // The newest of the row dates and the saved LastUpdated is kept. With neither rows nor
        // progress, it stays DateTime.MinValue.
        var rowLatest = rows.Count > 0 ? rows.Max(r => r.DateTaken) : DateTime.MinValue;
        var lastUpdated = progress is { } p && p.LastUpdated > rowLatest
            ? p.LastUpdated
            : rowLatest;

        // SessionId is taken from the first row's group key, falling back to the progress id or an
        // empty string.
        return new FullRunSessionSummary
        {
            SessionId = rows.Count > 0 ? GroupKey(rows[0]) : (progress?.SessionId ?? string.Empty),
            Kind = kind,
            PresetKey = presetKey,
            PlanCodes = planCodes,
            CompletedPlanCodes = rowCompleted,
            HasProgressRecord = progress != null,
            IsComplete = isComplete,
            LastUpdated = lastUpdated,
            Components = rows
        };
    }

    /// <summary>
    /// Returns null when the read or its card is missing. Remote cards are always marked incomplete
    /// with a progress record, and stored plan codes win over the preset's codes.
    /// </summary>
    public static FullRunSessionSummary? FromRemoteCard(FullTestSessionReadCard? read)
    {
        var card = read?.Card;
        if (card == null)
            return null;
        // Only "OAR", in any case, gives an OAR run; any other exam value, null included, gives
        // ASTB.
        var kind = string.Equals(card.Exam, "OAR", StringComparison.OrdinalIgnoreCase)
            ? FullRunKind.AcademicOAR
            : FullRunKind.AcademicASTB;
        return new FullRunSessionSummary
        {
            SessionId = card.RunId,
            Kind = kind,
            PresetKey = string.IsNullOrWhiteSpace(card.Preset) ? "acad" : card.Preset!,
            PlanCodes = read!.StoredPlanCodes.Count > 0
                ? read.StoredPlanCodes
                : AstbRunPlanLoader.PresetCodes(card.Preset),
            CompletedPlanCodes = read.StoredCompletedCodes,
            HasProgressRecord = true,
            IsComplete = false,
            LastUpdated = FullRunRemoteHydration.RemoteCardLocalTime(read),
            RemoteDelivery = read.Delivery,
            IsRemoteCard = true,
            RemoteUpdateRequired = !read.HydrationCompatible || card.UpdateRequired,
        };
    }
}
