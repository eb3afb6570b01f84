/*
 * Maps each report surface to a fixed presentation config, then derives from that config and the
 * chip the user has picked whether the details box must be filled in and which placeholder it
 * shows. Callers get a config from Get and pass it, with a category that may be null, to the two
 * helpers. Only the two question surfaces turn on the category zone, so for the others the chip
 * answer never changes either result.
 */
using System.Collections.Generic;
using QuadeLia.Services;

namespace QuadeLia.Views;

/// <summary>
/// The presentation of each report surface: title, context card, category chips and whether the
/// details box must be filled in.
/// </summary>
public static class ReportSheetScenarioTable
{
    /// <summary>
    /// One list instance serves both the review-question and test-question configs, so a change
    /// here alters the chips of both.
    /// </summary>
    private static readonly IReadOnlyList<ReportSheetChipOption> QuestionChips = new List<ReportSheetChipOption>
    {
        new() { Label = "Answer is wrong", Category = FeedbackManager.IssueCategory.IncorrectAnswer },
        new() { Label = "Explanation doesn't match", Category = FeedbackManager.IssueCategory.ExplanationMismatch },
        new() { Label = "Typo", Category = FeedbackManager.IssueCategory.Typo },
        new() { Label = "Image problem", Category = FeedbackManager.IssueCategory.ImageIssue },
        new() { Label = "Other", Category = FeedbackManager.IssueCategory.Other }
    };

    /// <summary>
    /// Every ReportSheetSurface value has an entry, and each Surface repeats its key. Properties
    /// not set in an entry, such as DetailsRequiredByDefault on the two question surfaces, keep
    /// whatever ReportSheetScenarioConfig initialises them to.
    /// </summary>
    private static readonly Dictionary<ReportSheetSurface, ReportSheetScenarioConfig> Configs = new()
    {
        [ReportSheetSurface.Subject] = new ReportSheetScenarioConfig
        {
            Surface = ReportSheetSurface.Subject,
            FeedbackType = FeedbackManager.FeedbackType.Subject,
            SheetTitle = "Report a problem",
            ContextSectionLabel = "SUBJECT",
            ShowContextIcon = true,
            DetailsRequiredByDefault = true
        },
        [ReportSheetSurface.Lesson] = new ReportSheetScenarioConfig
        {
            Surface = ReportSheetSurface.Lesson,
            FeedbackType = FeedbackManager.FeedbackType.Lesson,
            SheetTitle = "Report a problem",
            ContextSectionLabel = "LESSON",
            ShowContextIcon = true,
            DetailsRequiredByDefault = true
        },
        [ReportSheetSurface.ReviewQuestion] = new ReportSheetScenarioConfig
        {
            Surface = ReportSheetSurface.ReviewQuestion,
            FeedbackType = FeedbackManager.FeedbackType.ReviewQuestion,
            SheetTitle = "Report a question",
            ContextSectionLabel = "REVIEW QUESTION",
            ShowContextIcon = true,
            ShowsCategoryZone = true,
            ContextExpandable = true,
            Chips = QuestionChips
        },
        [ReportSheetSurface.TestQuestion] = new ReportSheetScenarioConfig
        {
            Surface = ReportSheetSurface.TestQuestion,
            FeedbackType = FeedbackManager.FeedbackType.TestQuestion,
            SheetTitle = "Report a question",
            ContextSectionLabel = "TEST QUESTION",
            ShowContextIcon = true,
            ShowsCategoryZone = true,
            ContextExpandable = true,
            Chips = QuestionChips
        },
        [ReportSheetSurface.WholeTest] = new ReportSheetScenarioConfig
        {
            Surface = ReportSheetSurface.WholeTest,
            FeedbackType = FeedbackManager.FeedbackType.TestReview,
            SheetTitle = "Report a problem",
            ContextSectionLabel = "TEST",
            ShowContextIcon = true,
            DetailsRequiredByDefault = true,
            ContextExpandable = true
        }
    };

    /// <summary>
    /// Indexes the dictionary directly, so a surface without an entry throws KeyNotFoundException
    /// instead of returning null.
    /// </summary>
    public static ReportSheetScenarioConfig Get(ReportSheetSurface surface) => Configs[surface];

    /// <summary>
    /// Without chips, or before one is picked, the surface default applies; "Other" always needs
    /// a few words.
    /// </summary>
    public static bool IsDetailsRequired(ReportSheetScenarioConfig config, FeedbackManager.IssueCategory? category)
    {
        // For example, Lesson has no category zone and returns true whatever category comes in;
        // ReviewQuestion with no chip picked yet returns its unset default.
        if (!config.ShowsCategoryZone || !category.HasValue)
            return config.DetailsRequiredByDefault;
        // ReviewQuestion with Typo gives false or its default; with Other it gives true whatever
        // the default is.
        return category.Value == FeedbackManager.IssueCategory.Other || config.DetailsRequiredByDefault;
    }

    public static string GetDetailsPlaceholder(ReportSheetScenarioConfig config, FeedbackManager.IssueCategory? category)
    {
        // Surfaces without chips all share this one generic prompt.
        if (!config.ShowsCategoryZone)
            return "Tell us what's wrong or what could be better.";

        // A null category falls through to the last arm and asks for a chip. Only the Other arm
        // drops "(optional)", which matches IsDetailsRequired forcing text for Other.
        return category switch
        {
            FeedbackManager.IssueCategory.IncorrectAnswer => "Which answer should be correct? (optional)",
            FeedbackManager.IssueCategory.ExplanationMismatch => "What doesn't match? (optional)",
            FeedbackManager.IssueCategory.Typo => "Where is the typo? (optional)",
            FeedbackManager.IssueCategory.ImageIssue => "What's wrong with the image? (optional)",
            FeedbackManager.IssueCategory.Other => "Tell us what's wrong.",
            _ => "Choose what's wrong above."
        };
    }
}
