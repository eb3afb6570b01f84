using System;
using System.Collections.Generic;

namespace QuadeLia.Views.Tests.PBM.ACTSimulator.Engine;

/// <summary>Presentation adapter: load + latest-wins fallback + width-hysteresis folding.</summary>
public sealed class ACTProgressList
{
    /// <summary>
    /// Starts at two columns until a width arrives.
    /// </summary>
    public int Columns { get; private set; } = 2;
    private IReadOnlyList<ACTProgressCard>? _cards;

    public IReadOnlyList<ACTProgressRow> Rows { get; private set; } =
        Array.Empty<ACTProgressRow>();

    /// <returns>True if applied (caller may save cache); false = ignore (offline fallback kept).</returns>
    public bool ApplyLoad(IReadOnlyList<ACTProgressCard>? cards)
    {
        // A null load means failure; the rows already shown, or the offline cache, stay as they
        // are.
        if (cards is null)
            return false; // success rows only; caller keeps cache/current offline state
        _cards = cards;
        Rows = ACTProgressCards.Pair(_cards, Columns);
        return true;
    }

    /// <summary>Unconditional sequenced fallback when newest token fails and no newer rows arrived.</summary>
    public void ApplyFallback(IReadOnlyList<ACTProgressCard>? cards)
    {
        // Unlike ApplyLoad, a null here clears the list instead of being ignored.
        _cards = cards ?? Array.Empty<ACTProgressCard>();
        Rows = ACTProgressCards.Pair(_cards, Columns);
    }

    /// <returns>True if columns changed and rows were re-paired.</returns>
    public bool ApplyWidth(double containerWidth)
    {
        // Written in negated form so that NaN is rejected as well as zero and negative widths.
        if (!(containerWidth > 0))
            return false;
        int next = ACTProgressCards.ColumnsFor(containerWidth);
        if (next == Columns)
            return false;
        // The column count is stored even before any cards are loaded, so the first load pairs
        // with it; in that case this returns false because nothing was re-paired.
        Columns = next;
        if (_cards is null)
            return false;
        Rows = ACTProgressCards.Pair(_cards, Columns);
        return true;
    }
}
