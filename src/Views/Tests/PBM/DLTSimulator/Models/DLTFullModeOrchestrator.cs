using System;
using System.Collections.Generic;
using System.Linq;
using QuadeLia.Views.Tests.PBM.DLTSimulator.Services;

namespace QuadeLia.Views.Tests.PBM.DLTSimulator.Models;

/// <summary>
/// Walks a full run (no UI): session 1, break, session 2 starting on the other ear, then the final
/// data from both sessions. DLTGameView drives it; the game scene switches ears within a session.
/// </summary>
public class DLTFullModeOrchestrator
{
    private sealed class SessionRecord
    {
        public List<DLTScoreData> Rows = new();
        public int SwitchCount;
        public int SwitchesToLeft;
        public int SwitchesToRight;
        public int DurationSeconds;
    }

    private readonly Random random;
    private readonly SortedDictionary<int, SessionRecord> sessions = new();
    private PreferredTGTEar runFirstEar = PreferredTGTEar.Left;

    public DLTFullModeOrchestrator() : this(new Random())
    {
    }

    internal DLTFullModeOrchestrator(Random random)
    {
        this.random = random;
    }

    public DLTFullModePhase Phase { get; private set; } = DLTFullModePhase.NotStarted;

    public int CurrentSessionNumber { get; private set; }

    /// <summary>The ear the current session starts on (never Random).</summary>
    public PreferredTGTEar CurrentSessionFirstEar { get; private set; } = PreferredTGTEar.Left;

    public bool IsInGameplayPhase => Phase is DLTFullModePhase.Session1 or DLTFullModePhase.Session2;

    /// <summary>
    /// Starts session 1; Random picks the first ear here.
    /// </summary>
    public void StartNewRun(PreferredTGTEar selectedEar)
    {
        sessions.Clear();
        runFirstEar = DLTEarSwitchScheduler.ResolveStartEar(selectedEar, random);
        CurrentSessionNumber = 1;
        CurrentSessionFirstEar = runFirstEar;
        Phase = DLTFullModePhase.Session1;
    }

    /// <summary>
    /// Keeps a finished session's trials and ear switches; recording the same session again
    /// replaces it.
    /// </summary>
    public void RecordSessionResult(int sessionNumber, List<DLTScoreData> rows, int switchCount,
        int switchesToLeft, int switchesToRight, int durationSeconds)
    {
        sessions[sessionNumber] = new SessionRecord
        {
            Rows = rows?.ToList() ?? new List<DLTScoreData>(),
            SwitchCount = switchCount,
            SwitchesToLeft = switchesToLeft,
            SwitchesToRight = switchesToRight,
            DurationSeconds = durationSeconds
        };
    }

    /// <summary>
    /// Session 1 ends in the break, session 2 ends the run.
    /// </summary>
    public DLTFullModePhase AdvanceAfterSessionComplete()
    {
        Phase = Phase switch
        {
            DLTFullModePhase.Session1 => DLTFullModePhase.Break,
            DLTFullModePhase.Session2 => DLTFullModePhase.Completed,
            _ => Phase
        };
        return Phase;
    }

    /// <summary>
    /// The break readies session 2, which starts on the ear session 1 did not start on.
    /// </summary>
    public void BeginBreak()
    {
        if (Phase != DLTFullModePhase.Break) return;
        CurrentSessionNumber = 2;
        CurrentSessionFirstEar = DLTEarSwitchScheduler.OtherEar(runFirstEar);
    }

    public void EndBreakAndStartSession2()
    {
        if (Phase != DLTFullModePhase.Break) return;
        BeginBreak();
        Phase = DLTFullModePhase.Session2;
    }

    /// <summary>
    /// Every recorded trial, session 1 first.
    /// </summary>
    public List<DLTScoreData> RecordedScoreRows()
    {
        return sessions.Values.SelectMany(s => s.Rows).ToList();
    }

    /// <summary>
    /// The run's final data once session 2 is done; null before.
    /// </summary>
    public DLTFullModeData? BuildFinalDataIfCompleted()
    {
        if (Phase != DLTFullModePhase.Completed) return null;

        var rows = RecordedScoreRows();
        int threshold = DLTFullProfile.PassThresholdPercent;
        var left = DLTEarModeResult.FromRows(rows, "Left", threshold);
        var right = DLTEarModeResult.FromRows(rows, "Right", threshold);
        return new DLTFullModeData
        {
            SessionId = Guid.NewGuid(),
            FirstEar = runFirstEar,
            PassThreshold = threshold,
            LeftEar = left,
            RightEar = right,
            SessionTotalScore = rows.Count > 0 ? rows.Count(r => r.IsCorrect) * 100.0 / rows.Count : 0,
            OverallPassed = left.Passed && right.Passed,
            EarSwitchCount = sessions.Values.Sum(s => s.SwitchCount),
            SwitchesToLeft = sessions.Values.Sum(s => s.SwitchesToLeft),
            SwitchesToRight = sessions.Values.Sum(s => s.SwitchesToRight),
            TotalTimeSeconds = sessions.Values.Sum(s => s.DurationSeconds),
            AllScoreRows = rows
        };
    }

    /// <summary>
    /// Clears a completed run so the next one starts fresh.
    /// </summary>
    public void FinishRun()
    {
        sessions.Clear();
        CurrentSessionNumber = 0;
        Phase = DLTFullModePhase.NotStarted;
    }

    /// <summary>
    /// Drops a run that was left or interrupted; nothing of it is kept.
    /// </summary>
    public void CancelRun()
    {
        sessions.Clear();
        CurrentSessionNumber = 0;
        Phase = DLTFullModePhase.Cancelled;
    }
}
