using System;

namespace QuadeLia.Views.Tests.PBM.ACTSimulator.Engine;

/// <summary>What one call on the Win game flow changed, for the shell's sounds and repaint.
/// Several can come together, for example ExplainClosed | ItemChanged.</summary>
[Flags]
public enum ACTWinEvents
{
    None = 0,
    CountdownNumber = 1 << 0,
    ItemChanged = 1 << 1,
    Correct = 1 << 2,
    Wrong = 1 << 3,
    ExplainOpened = 1 << 4,
    ExplainClosed = 1 << 5,
    AttemptOver = 1 << 6,
    AskToLeave = 1 << 7,
}

/// <summary>The keys the Win game screen tells apart: the two answers, keys it swallows without
/// acting on them, and every other key, which keeps its normal behaviour.</summary>
public enum ACTWinKey { Left, Right, Blocked, Other }

/// <summary>The one modal the shell shows over the item board.</summary>
public enum ACTWinOverlay { None, Countdown, Explain, LeaveDialog }
