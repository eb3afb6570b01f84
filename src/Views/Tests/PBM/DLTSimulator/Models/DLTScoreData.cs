using System;

namespace QuadeLia.Views.Tests.PBM.DLTSimulator.Models;

/// <summary>
/// One scored trial of a session, as the game scene records it; DLTDataService stores it as a
/// DLTResponseEntity with the same fields.
/// </summary>
public class DLTScoreData
{
    /// <summary>Question/target sequence number within its session.</summary>
    public int QuestionNumber { get; set; }

    /// <summary>1, or 2 for the second session of a full run.</summary>
    public int SessionIndex { get; set; } = 1;

    /// <summary>Which ear the target was in (Left or Right).</summary>
    public string? TargetEar { get; set; }

    /// <summary>Which ear the user selected (Left, Right, or None for a miss).</summary>
    public string? SelectedEar { get; set; }

    public bool IsCorrect { get; set; }

    /// <summary>Seconds from the sound to the answer; -1 when there was no answer.</summary>
    public float ResponseTime { get; set; }

    public int? TargetNumber { get; set; }

    public int? DistractorNumber { get; set; }

    public DateTime Timestamp { get; set; } = DateTime.Now;

    public string? Notes { get; set; }
}
