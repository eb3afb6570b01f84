namespace QuadeLia.Views.Tests.PBM.ACTSimulator.Engine;

/// <summary>
/// Where a run stands: Ready before the first attempt, Answering and Feedback while an item is
/// live, Explaining while the explanation is open, BetweenAttempts after an attempt that is not the
/// last, then Finished or Left.
/// </summary>
public enum ACTRunPhase { Ready, Answering, Feedback, Explaining, BetweenAttempts, Finished, Left }
