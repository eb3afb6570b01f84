/*
 * Builds the trials of the choice exercise and the order in which full-run trials are asked.
 * ACTItemGenerator turns an item type and level into a top stimulus plus a correct and a wrong
 * stimulus, then puts them on the left or right. Across calls it keeps the last accepted item and
 * the last three correct sides. With these it redraws exact repeats and caps a run of one correct
 * side at three. ACTFullSequencer hands out (type, level) pairs for the full run in shuffled
 * blocks of eight, all of them levels MakeItem accepts.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuadeLia.Views.Tests.PBM.ACTSimulator.Engine;

/// <summary>
/// Per-item trial construction (176-180). Also owns the moving correct-side streak
/// limiter for the FULL sequence (claim 05/08).
/// </summary>
public sealed class ACTItemGenerator
{
    /// <summary>Rule attempt caps per generated item.</summary>
    public const int MaxRepeatRetries = 16, MaxInnerRetries = 32;

    /// <summary>
    /// Last accepted item; MakeItem compares fresh draws against it with LooksTheSame. Null at
    /// start and after ResetHistory, which turns the repeat check off for the next item.
    /// </summary>
    private ACTItem _previous;
    /// <summary>
    /// Correct sides of the most recently accepted items, trimmed to the last three by MakeItem and
    /// read by ForcedSide.
    /// </summary>
    private readonly List<ACTSide> _recentSides = new();

    public ACTItemGenerator(ACTRandom random, IReadOnlyList<ACTColorName> colors, int arrowCount)
    {
        // Two colors are the minimum because every color level pairs a color with a different one
        // picked by OtherColor.
        if (colors == null || colors.Count < 2)
            throw new ArgumentException("an item needs at least two colors", nameof(colors));
        // An odd count gives one middle arrow at index n/2 with equal flankers on each side; three
        // is the smallest row with flankers around a centre.
        if (arrowCount < 3 || arrowCount % 2 != 1)
            throw new ArgumentException("the arrow count must be odd and at least 3", nameof(arrowCount));
        Random = random;
        // ToArray copies the list, so later changes to the caller's list do not alter generation.
        Colors = colors.ToArray();
        ArrowCount = arrowCount;
    }

    public ACTRandom Random { get; }
    public IReadOnlyList<ACTColorName> Colors { get; }
    public int ArrowCount { get; }

    /// <summary>
    /// Clears both memories, so the next item is neither compared with an earlier one nor forced to
    /// a side.
    /// </summary>
    public void ResetHistory()
    {
        _recentSides.Clear();
        _previous = null;
    }

    // After three identical recent sides, the next side must be the opposite side.
    private ACTSide? ForcedSide
    {
        get
        {
            if (_recentSides.Count < 3) return null;
            // Example: sides Left, Left, Left give Right; Left, Right, Right give null because the
            // three do not all match.
            var last = _recentSides.Skip(_recentSides.Count - 3).ToList();
            var s = last[0];
            return last.All(v => v == s) ? ACTRawValues.Opposite(s) : null;
        }
    }

    /// <summary>A trial of the given level, never a repeat of the immediately
    /// previous one (claim 05), forced to the opposite side after three identical
    /// recent sides.</summary>
    public ACTItem MakeItem(ACTItemType type, int level)
    {
        // Levels 1 to 4 exist for both types; level 5 is allowed only for arrows, and ArrowItem's
        // default branch handles it.
        if (level is < 1 or > 4 && !(level == 5 && type == ACTItemType.Arrow))
            throw new ArgumentOutOfRangeException(nameof(level), "invalid level for this item type");

        // ForcedSide does not change during the redraw loop, so a forced side stays forced on
        // every retry.
        var item = Draw(type, level);
        // Past sixteen redraws the item is accepted regardless (no infinite loop).
        for (var attempt = 0; _previous != null && item.LooksTheSame(_previous) && attempt < MaxRepeatRetries; attempt++)
            item = Draw(type, level);

        // Only the accepted item enters the history, never a rejected redraw, and the side list is
        // cut back to three entries.
        _previous = item;
        _recentSides.Add(item.CorrectSide);
        if (_recentSides.Count > 3) _recentSides.RemoveRange(0, _recentSides.Count - 3);
        return item;
    }

    private ACTItem Draw(ACTItemType type, int level)
    {
        // The coin is drawn even when a side is forced, so the side costs one random draw either
        // way.
        var natural = Random.NextInt(2) == 0 ? ACTSide.Left : ACTSide.Right;
        var side = ForcedSide ?? natural;
        return type == ACTItemType.Color ? ColorItem(level, side) : ArrowItem(level, side);
    }

    private ACTColorName OtherColor(ACTColorName excluded)
    {
        // Uniform pick among the colors other than excluded; with more than two colors, separate
        // calls may return different colors.
        var candidates = Colors.Where(c => c != excluded).ToList();
        return candidates[Random.NextInt(candidates.Count)];
    }

    private ACTItem ColorItem(int level, ACTSide side)
    {
        var color = Colors[Random.NextInt(Colors.Count)];
        ACTStimulus top, correct, wrong;
        switch (level)
        {
            case 1: // identical
                {
                    // The wrong option is a different color given in both positions, so it differs
                    // from top everywhere.
                    var diff = OtherColor(color);
                    top = ACTStimulus.ColorWord(color, color);
                    correct = ACTStimulus.ColorWord(color, color);
                    wrong = ACTStimulus.ColorWord(diff, diff);
                    break;
                }
            case 2: // opposite word, same ink
                {
                    // With only two colors, otherWord and otherInk are necessarily the same color.
                    var otherWord = OtherColor(color);
                    var otherInk = OtherColor(color);
                    top = ACTStimulus.ColorWord(otherWord, color);
                    correct = ACTStimulus.ColorWord(color, color);
                    wrong = ACTStimulus.ColorWord(otherInk, otherInk);
                    break;
                }
            case 3: // congruent vs incongruent
                {
                    // Example with Red and Blue and Red drawn: top is (Red, Red), correct (Red,
                    // Blue), wrong (Blue, Red); correct shares only top's first argument.
                    var wrongColor = OtherColor(color);
                    var otherInk = OtherColor(color);
                    top = ACTStimulus.ColorWord(color, color);
                    correct = ACTStimulus.ColorWord(color, wrongColor);
                    wrong = ACTStimulus.ColorWord(otherInk, OtherColor(otherInk));
                    break;
                }
            default: // main: incongruent vs congruent
                {
                    var otherWord = OtherColor(color);
                    var otherColor = OtherColor(color);
                    top = ACTStimulus.ColorWord(otherWord, color);
                    // The wrong option is the top stimulus itself. Example with two colors and Red
                    // drawn: top (Blue, Red), correct (Red, Blue), the same two colors in swapped
                    // positions.
                    wrong = top;
                    correct = ACTStimulus.ColorWord(color, otherColor);
                    break;
                }
        }
        return Place(ACTItemType.Color, level, top, correct, wrong, side);
    }

    private ACTItem ArrowItem(int level, ACTSide side)
    {
        var direction = Random.NextInt(2) == 0 ? ACTDirection.Left : ACTDirection.Right;
        var flipped = ACTRawValues.Flipped(direction);
        var n = ArrowCount;
        // Index of the middle arrow: 5 arrows give mid 2, the third arrow; 7 give 3.
        var mid = n / 2;
        ACTDirection[] Row(ACTDirection baseDirection, ACTDirection middle)
        {
            // Row fills every position with baseDirection and then overwrites the middle, so
            // Row(d, d) is a uniform row.
            var row = Enumerable.Repeat(baseDirection, n).ToArray();
            row[mid] = middle;
            return row;
        }

        ACTStimulus top, correct, wrong;
        switch (level)
        {
            case 1: // identical
                top = ACTStimulus.Arrows(Row(direction, direction));
                correct = ACTStimulus.Arrows(Row(direction, direction));
                wrong = ACTStimulus.Arrows(Row(flipped, flipped));
                break;
            case 2: // opposite flankers, same center
                // Top differs from the correct row only at the middle arrow; the wrong row is
                // uniform in the flipped direction.
                top = ACTStimulus.Arrows(Row(direction, flipped));
                correct = ACTStimulus.Arrows(Row(direction, direction));
                wrong = ACTStimulus.Arrows(Row(flipped, flipped));
                break;
            case 3: // same center, different base
                top = ACTStimulus.Arrows(Row(direction, direction));
                // Correct matches top only at the middle arrow; wrong matches top everywhere
                // except the middle.
                correct = ACTStimulus.Arrows(Row(flipped, direction));
                wrong = ACTStimulus.Arrows(Row(direction, flipped));
                break;
            case 4: // main: center pair, identical flankers
                top = ACTStimulus.Arrows(Row(direction, flipped));
                wrong = top;
                // Correct is top with flankers and centre both reversed, while wrong repeats top.
                correct = ACTStimulus.Arrows(Row(flipped, direction));
                break;
            default: // 5: non-identical flankers between two all-same rows
                {
                    // Positions 0 and n-1 stay at direction and only positions 1 to n-2 are
                    // randomized. With 5 arrows that is three positions, so an attempt lacks a
                    // flipped arrow with probability 1/8; with 3 arrows only the middle varies and
                    // that happens half the time.
                    var inner = Enumerable.Repeat(direction, n).ToArray();
                    var attempts = 0;
                    do
                    {
                        for (var i = 1; i < n - 1; i++)
                            inner[i] = Random.NextInt(2) == 0 ? direction : flipped;
                        attempts++;
                    }
                    while (!HasInner(inner, flipped) && attempts < MaxInnerRetries);
                    // After MaxInnerRetries failed attempts the middle arrow is set to flipped, so
                    // top always holds a flipped inner arrow and never equals the correct row.
                    if (!HasInner(inner, flipped)) inner[mid] = flipped;
                    top = ACTStimulus.Arrows(inner);
                    correct = ACTStimulus.Arrows(Row(direction, direction));
                    wrong = ACTStimulus.Arrows(Row(flipped, flipped));
                    break;
                }
        }
        return Place(ACTItemType.Arrow, level, top, correct, wrong, side);
    }

    /// <summary>
    /// Scans only inner positions, skipping both ends, which level 5 never randomizes.
    /// </summary>
    private static bool HasInner(ACTDirection[] row, ACTDirection direction)
    {
        for (var i = 1; i < row.Length - 1; i++)
            if (row[i] == direction) return true;
        return false;
    }

    /// <summary>
    /// For side Left, correct fills the first of the two option arguments and wrong the second; for
    /// Right they swap, and side is stored with the item.
    /// </summary>
    private static ACTItem Place(ACTItemType type, int level, ACTStimulus top,
        ACTStimulus correct, ACTStimulus wrong, ACTSide side)
        => new(type, level, top,
            side == ACTSide.Left ? correct : wrong,
            side == ACTSide.Left ? wrong : correct,
            side);
}

/// <summary>
/// The FULL sequence: fixed permuted blocks of eight (claim 179), per attempt.
/// </summary>
public sealed class ACTFullSequencer
{
    private readonly ACTRandom _random;
    /// <summary>
    /// Pairs handed out in this attempt; each multiple of eight starts a new shuffled block.
    /// </summary>
    private int _index;
    private (ACTItemType, int)[] _block = Array.Empty<(ACTItemType, int)>();

    public ACTFullSequencer(ACTRandom random) => _random = random;

    /// <summary>
    /// An index of zero makes the next call to Next build a fresh block.
    /// </summary>
    public void ResetAttempt()
    {
        _block = Array.Empty<(ACTItemType, int)>();
        _index = 0;
    }

    public (ACTItemType type, int level) Next()
    {
        // True on the first call and every eighth call after, so each block holds each of the
        // eight type and level pairs once; level 5 never appears here.
        if (_index % 8 == 0)
        {
            var block = new List<(ACTItemType, int)>();
            for (var lvl = 1; lvl <= 4; lvl++)
            {
                block.Add((ACTItemType.Color, lvl));
                block.Add((ACTItemType.Arrow, lvl));
            }
            // Fisher-Yates drawing from the engine.
            for (var i = block.Count - 1; i > 0; i--)
            {
                // j covers 0 to i inclusive, which keeps every permutation equally likely and uses
                // seven draws per block.
                var j = _random.NextInt(i + 1);
                (block[i], block[j]) = (block[j], block[i]);
            }
            _block = block.ToArray();
        }
        var item = _block[_index % 8];
        _index++;
        return item;
    }
}
