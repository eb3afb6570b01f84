/*
 * Holds the report sheet's per-surface presentation settings, with each chip pairing a label and
 * the category it submits. ReportSheetRequest.Config fetches one by surface, and its
 * ShowsCategoryZone decides whether a chosen category is used at all.
 */
using System.Collections.Generic;
using QuadeLia.Services;

namespace QuadeLia.Views;

public sealed class ReportSheetChipOption
{
    public string Label { get; init; } = string.Empty;
    public FeedbackManager.IssueCategory Category { get; init; }
}

/// <summary>
/// Frontend-only presentation differences per report surface.
/// </summary>
public sealed class ReportSheetScenarioConfig
{
    public ReportSheetSurface Surface { get; init; }
    public FeedbackManager.FeedbackType FeedbackType { get; init; }
    public string SheetTitle { get; init; } = string.Empty;
    public string ContextSectionLabel { get; init; } = string.Empty;
    public bool ShowContextIcon { get; init; }
    public string? ContextIconAsset { get; init; }
    public bool ShowsCategoryZone { get; init; }
    public bool DetailsRequiredByDefault { get; init; }
    public bool ContextExpandable { get; init; }
    /// <summary>
    /// Empty unless a scenario sets chips.
    /// </summary>
    public IReadOnlyList<ReportSheetChipOption> Chips { get; init; } = new List<ReportSheetChipOption>();
}
