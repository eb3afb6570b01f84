/*
 * Static helpers that reorder tab lists and detach items from panels. MoveAfterIndex works out a
 * destination index. MoveAfter and MoveToEndInOrder look up positions and pass each move to a
 * caller-supplied (source, destination) callback instead of editing the list themselves.
 * DetachFromOthers edits the panels' child lists directly and reports how many entries it removed.
 */
using System;
using System.Collections.Generic;

namespace QuadeLia.Models
{
    public static class ReviewTabOrder
    {
        public static int MoveAfterIndex(int tabIndex, int anchorIndex)
        {
            if (tabIndex < 0 || anchorIndex < 0 || tabIndex == anchorIndex)
                return -1;

            // A tab already directly after its anchor needs no move, so this also returns -1.
            if (tabIndex == anchorIndex + 1)
                return -1;

            // The destination is counted as if the tab had already been taken out. Tab 1 with
            // anchor 3 gives 3, because the anchor shifts down to 2. Tab 5 with anchor 2 gives 3.
            return tabIndex < anchorIndex
                ? anchorIndex
                : anchorIndex + 1;
        }

        public static void MoveAfter<T>(IList<T> items, T anchor, T tab, Action<int, int> move)
        {
            if (items == null || move == null)
                return;

            int destination = MoveAfterIndex(items.IndexOf(tab), items.IndexOf(anchor));
            if (destination >= 0)
                move(items.IndexOf(tab), destination);
        }

        public static void MoveToEndInOrder<T>(IList<T> items, IReadOnlyList<T> ordered, Action<int, int> move)
        {
            if (items == null || ordered == null || move == null)
                return;

            int destination = items.Count - 1;
            // Works backwards from the last slot, so the moved items end up as a tail in ordered's
            // order. Items [A,B,C,D] with ordered [B,A] become [C,D,B,A]. Entries not found in
            // items do not use up a slot.
            for (int sourceOrdinal = ordered.Count - 1; sourceOrdinal >= 0; sourceOrdinal--)
            {
                int source = items.IndexOf(ordered[sourceOrdinal]);
                if (source < 0)
                    continue;

                if (source != destination)
                    move(source, destination);
                destination--;
            }
        }

        public static int DetachFromOthers<TPanel, T>(
            IEnumerable<TPanel> panels,
            TPanel target,
            T item,
            Func<TPanel, IList<T>?> childrenOf)
            where TPanel : class
        {
            if (panels == null || childrenOf == null)
                return 0;

            int removed = 0;
            foreach (TPanel panel in panels)
            {
                // The target is skipped by reference, and every copy of the item is removed from
                // each other list.
                if (panel is null || ReferenceEquals(panel, target))
                    continue;

                IList<T>? children = childrenOf(panel);
                if (children == null)
                    continue;

                int source = children.IndexOf(item);
                while (source >= 0)
                {
                    children.RemoveAt(source);
                    removed++;
                    source = children.IndexOf(item);
                }
            }

            return removed;
        }
    }
}
