using System;
using System.Collections.Generic;

namespace QuadeLia.Models
{
    /// <summary>
    /// Measured-width pairing for Full Test Progress cards.
    /// v2 targets two equal columns on typical windows.
    /// </summary>
    public static class FullTestProgressLayout
    {
        /// <summary>Below this content width, cards stack one per row.</summary>
        public const double TwoColumnMinWidth = 892d;

        /// <summary>
        /// The boundary is inclusive: exactly 892 gives two columns, 891.9 gives one.
        /// </summary>
        public static int ColumnsFor(double containerWidth) =>
            containerWidth >= TwoColumnMinWidth ? 2 : 1;

        /// <summary>
        /// Split items into rows by <paramref name="columns"/>. In two-column mode, pairs adjacent cards;
        /// an odd final item stays alone in the left column. In one-column mode, each item is its own row.
        /// </summary>
        public static List<FullTestProgressRow> Pair(
            IReadOnlyList<FullTestProgressGridItem> items,
            int columns)
        {
            // A null list is treated as empty, giving zero rows rather than throwing.
            items ??= Array.Empty<FullTestProgressGridItem>();
            bool singleColumn = columns < 2;
            int chunk = singleColumn ? 1 : 2;
            // Capacity is the ceiling of Count over chunk, e.g. 5 items in two columns gives 3
            // rows with the last Right null.
            var rows = new List<FullTestProgressRow>((items.Count + chunk - 1) / chunk);
            for (int index = 0; index < items.Count; index += chunk)
            {
                FullTestProgressGridItem? right =
                    singleColumn || index + 1 >= items.Count ? null : items[index + 1];
                rows.Add(new FullTestProgressRow(items[index], right, singleColumn));
            }

            return rows;
        }
    }

    /// <summary>
    /// Measured full-width grid state for Full Test Progress. The page owns Expander
    /// wiring and refresh; this type owns columns, rows, and -- critically -- the unfinished summary
    /// so a width-only re-pair never calls the cloud API.
    /// </summary>
    public sealed class FullTestProgressList
    {
        private IReadOnlyList<FullTestProgressGridItem>? _items;

        public IReadOnlyList<FullTestProgressRow> Rows { get; private set; }

        /// <summary>Current two- vs one-column mode (2 until a width event pairs).</summary>
        public int Columns { get; private set; } = 2;

        public FullTestProgressList()
        {
            // Starts with an empty row list so Rows is never null before the first load.
            Rows = FullTestProgressLayout.Pair(Array.Empty<FullTestProgressGridItem>(), Columns);
        }

        /// <summary>
        /// Apply rows from a completed Load (cloud summary or legacy fallback). Returns <c>true</c> so
        /// the caller can fire the presentation exactly once on the Load path.
        /// </summary>
        public bool ApplyLoad(IReadOnlyList<FullTestProgressGridItem>? items)
        {
            // The items are kept so later width changes can re-pair without reloading.
            _items = items ?? Array.Empty<FullTestProgressGridItem>();
            Rows = FullTestProgressLayout.Pair(_items, Columns);
            return true;
        }

        /// <summary>Legacy machine-pref fallback; never calls cloud.</summary>
        public void ApplyFallback()
        {
            _items = Array.Empty<FullTestProgressGridItem>();
            Rows = FullTestProgressLayout.Pair(_items, Columns);
        }

        /// <summary>
        /// Re-pair the stored items. Returns <c>true</c> when the
        /// two-vs-one column mode changed; an unchanged mode is a no-op and never touches the loader.
        /// </summary>
        public bool ApplyWidth(double containerWidth)
        {
            // Written as a negated comparison so NaN is rejected along with zero and negative
            // widths.
            if (!(containerWidth > 0d))
            {
                return false;
            }

            int columns = FullTestProgressLayout.ColumnsFor(containerWidth);
            if (columns == Columns)
            {
                return false;
            }

            // Columns is updated even before any items are loaded, so the first ApplyLoad pairs
            // with the latest measured mode.
            Columns = columns;
            if (_items == null)
            {
                // No items yet means there is nothing to re-pair, so it reports false even though
                // the mode changed.
                return false;
            }

            Rows = FullTestProgressLayout.Pair(_items, Columns);
            return true;
        }
    }
}
