/*
 * Runs an adaptive difficulty staircase for a reaction task. NextRequest picks an item type and
 * level, and Record takes the answer back. The current level goes up after enough fast correct
 * answers in a row, and down after enough misses in a sliding window. Only trials at the current
 * level change this state; lower filler trials are ignored. Move resets the streak and window on
 * every level change, and the first miss ends fast-start mode for good.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuadeLia.Views.Tests.PBM.ACTSimulator.Engine;

/// <summary>
/// The ACT adaptive staircase: promote after PromoteStreak fast correct
/// answers, demote after DemoteMisses misses inside the last DemoteWindow
/// trials. NextRequest picks the item for the next trial — its type, its
/// level, and whether it is the current level.
/// </summary>
public sealed class ACTAdaptiveEngine
{
    private readonly ACTRandom _random;
    private readonly List<bool> _window = [];
    private int _streak;

    public bool IsFastStart { get; private set; } = true;

    public ACTAdaptiveEngine(ACTAdaptiveParams parameters, ACTItemTypesSetting itemTypes, ACTRandom random, int? lastRunHighestLevel)
    {
        Params = parameters;
        ItemTypes = itemTypes;
        _random = random;
        // Start one below last run's highest level, or at StartLevel, clamped to at least 1 and at
        // most MaxLevel. For example, a last-run highest level of 5 starts at 4.
        var level = Math.Min(Math.Max(lastRunHighestLevel is not null ? lastRunHighestLevel.Value - 1 : parameters.StartLevel, 1), ACTRawValues.MaxLevel(itemTypes));
        CurrentLevel = level;
        HighestLevel = level;
    }

    public ACTAdaptiveParams Params { get; }
    public ACTItemTypesSetting ItemTypes { get; }
    public int CurrentLevel { get; private set; }
    public int HighestLevel { get; private set; }

    /// <summary>ACT_AdaptiveEngine.maxLevel</summary>
    public int MaxLevel => ACTRawValues.MaxLevel(ItemTypes);

    /// <summary>Home/Adaptive.level(forType:) — a color caps at 4; MIX asks arrows at the true level.</summary>
    public static int Level(ACTItemType type, int atCurrent) => type == ACTItemType.Color ? Math.Min(atCurrent, 4) : atCurrent;

    /// <summary>ACT_AdaptiveEngine.nextStimulus</summary>
    public ACTItemRequest NextRequest()
    {
        ACTItemType type;
        if (ItemTypes == ACTItemTypesSetting.Mixed)
            type = _random.NextInt(2) == 0 ? ACTItemType.Color : ACTItemType.Arrow;
        else
            type = ItemTypes == ACTItemTypesSetting.Colors ? ACTItemType.Color : ACTItemType.Arrow;

        var level = Level(type, CurrentLevel);
        // At level 1 there is no lower filler level, so the item is always a current-level one.
        if (level <= 1)
            return new(type, 1, true);

        return _random.NextInt(100) < Params.CurrentLevelSharePct
            ? new(type, level, true)
            : new(type, 1 + _random.NextInt(level - 1), false);
    }

    /// <summary>ACT_AdaptiveEngine.record</summary>
    public void Record(ACTItemRequest request, bool correct, int reactionMs)
    {
        if (!request.IsCurrentLevel) return;

        _window.Add(correct);
        if (_window.Count > Params.DemoteWindow)
            _window.RemoveRange(0, _window.Count - Params.DemoteWindow);

        if (correct)
        {
            // A slow correct answer neither builds nor breaks the streak.
            if (reactionMs <= Params.SpeedLimitMs) _streak++;
            if (_streak >= (IsFastStart ? Params.FastStartStreak : Params.PromoteStreak) && CurrentLevel < MaxLevel)
                Move(CurrentLevel + 1);
        }
        else
        {
            _streak = 0;
            IsFastStart = false;
            // Misses are counted only since the last level change, because Move clears the window.
            if (_window.Count(answer => !answer) >= Params.DemoteMisses && CurrentLevel > 1)
                Move(CurrentLevel - 1);
        }
    }

    private void Move(int level)
    {
        CurrentLevel = level;
        HighestLevel = Math.Max(HighestLevel, level);
        _streak = 0;
        _window.Clear();
    }
}
