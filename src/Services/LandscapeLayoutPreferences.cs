namespace QuadeLia.Services;

/// <summary>
/// How a question screen lays out its question and answers: stacked (question above answers) or
/// split side by side, which side the question takes, and the split guideline (the left pane's
/// share of the width).
/// </summary>
public sealed class LandscapeLayoutPreferences
{
    public const double MinimumGuideline = 0.35;
    public const double MaximumGuideline = 0.65;
    public const double DefaultGuideline = 0.5;

    private double guidelinePercent = DefaultGuideline;

    public bool IsSplitLayout { get; set; }

    public bool IsQuestionOnLeft { get; set; } = true;

    public double GuidelinePercent
    {
        get => guidelinePercent;
        set => guidelinePercent = ClampGuideline(value);
    }

    public static double ClampGuideline(double guidelinePercent)
    {
        if (double.IsNaN(guidelinePercent))
        {
            return DefaultGuideline;
        }

        return Math.Clamp(guidelinePercent, MinimumGuideline, MaximumGuideline);
    }
}
