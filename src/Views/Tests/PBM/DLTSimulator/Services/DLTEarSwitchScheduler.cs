/*
 * Holds Full Mode ear-switch rules: a random 15–25 second interval, the opposite ear, and a
 * concrete starting ear when Random is chosen.
 */
using System;
using QuadeLia.Views.Tests.PBM.DLTSimulator.Models;

namespace QuadeLia.Views.Tests.PBM.DLTSimulator.Services;

/// <summary>
///     Pure scheduling rules for Full Mode LACK ear switching (no UI dependencies).
/// </summary>
public static class DLTEarSwitchScheduler
{
    public static int RollNextIntervalSeconds(Random random)
    {
        // The upper bound is exclusive, so results range from 15 to 25.
        return random.Next(15, 26);
    }

    public static PreferredTGTEar OtherEar(PreferredTGTEar ear)
    {
        // Any value other than Left, Random included, maps to Left.
        return ear == PreferredTGTEar.Left
            ? PreferredTGTEar.Right
            : PreferredTGTEar.Left;
    }

    public static PreferredTGTEar ResolveStartEar(PreferredTGTEar selected, Random random)
    {
        if (selected == PreferredTGTEar.Random)
        {
            // Either ear is chosen with even chance.
            return random.Next(2) == 0 ? PreferredTGTEar.Left : PreferredTGTEar.Right;
        }

        return selected;
    }
}
