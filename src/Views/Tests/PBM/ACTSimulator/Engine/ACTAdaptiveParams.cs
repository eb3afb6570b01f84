/*
 * Tuning values for the staircase: streaks, miss window, speed cutoff, current-level share.
 */
namespace QuadeLia.Views.Tests.PBM.ACTSimulator.Engine;

public record struct ACTAdaptiveParams(int StartLevel, int PromoteStreak, int FastStartStreak,
    int DemoteMisses, int DemoteWindow, int SpeedLimitMs, int CurrentLevelSharePct);
