namespace QuadeLia.Views;

/// <summary>
/// The five places a report can be raised from.
/// </summary>
public enum ReportSheetSurface
{
    Subject,
    Lesson,
    ReviewQuestion,
    TestQuestion,
    WholeTest
}
