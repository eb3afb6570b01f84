using QuadeLia.Services;

namespace QuadeLia.Models
{
    /// <summary>
    /// Immutable card model for Full Test Progress in v2. Exactly one payload is populated:
    /// <see cref="UnfinishedRun"/> for a resumable run, or <see cref="CompletedRun"/> for a saved completed run.
    /// Legacy rows are inert legacy data and do not build either payload when the flag is on.
    /// </summary>
    public sealed class FullTestProgressGridItem
    {
        /// <summary>Resumable server run summary, or <c>null</c> for completed rows.</summary>
        public FullRunSessionSummary? UnfinishedRun { get; init; }

        /// <summary>Completed Full Test progress row, or <c>null</c> for in-progress rows.</summary>
        public CompletedTestData? CompletedRun { get; init; }

        /// <summary>
        /// Keyed on UnfinishedRun alone, so an item with neither payload reads as completed.
        /// </summary>
        public bool IsInProgress => UnfinishedRun != null;

        public static FullTestProgressGridItem FromUnfinished(FullRunSessionSummary summary) =>
            new()
            {
                UnfinishedRun = summary,
            };

        public static FullTestProgressGridItem FromCompleted(CompletedTestData testData) =>
            new()
            {
                CompletedRun = testData,
            };
    }

    /// <summary>One row of cards: single column on narrow windows, pair grid otherwise.</summary>
    public sealed class FullTestProgressRow
    {
        /// <summary>
        /// Right is ignored for layout when singleColumn is true; Pair always passes null in that
        /// case.
        /// </summary>
        public FullTestProgressRow(
            FullTestProgressGridItem left,
            FullTestProgressGridItem? right,
            bool singleColumn = false)
        {
            Left = left;
            Right = right;
            SingleColumn = singleColumn;
        }

        public FullTestProgressGridItem Left { get; }

        public FullTestProgressGridItem? Right { get; }

        public bool HasRight => Right != null;

        /// <summary>When true, <see cref="Left"/> spans all three columns (wide card, single record).</summary>
        public bool SingleColumn { get; }

        /// <summary>Column span for the left card in the three-column layout (1 paired, 3 spanning).</summary>
        public int LeftColumnSpan => SingleColumn ? 3 : 1;
    }
}
