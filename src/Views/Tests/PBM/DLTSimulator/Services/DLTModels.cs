using System;
using SQLite;

namespace QuadeLia.Views.Tests.PBM.DLTSimulator.Services;

/// <summary>
/// Represents a completed DLT test result stored in the database
/// </summary>
[Table("DLTTestResults")]
public class DLTTestResultEntity
{
    /// <summary>
    /// Id is local only; TestUUID links a result to its responses and to cloud copies.
    /// </summary>
    [PrimaryKey, AutoIncrement]
    public int Id { get; set; }

    /// <summary>Unique identifier for this test session</summary>
    public string? TestUUID { get; set; }

    /// <summary>When the test was taken</summary>
    public DateTime DateTaken { get; set; }

    /// <summary>Overall correct percentage (0-100)</summary>
    public double ScorePercentage { get; set; }

    /// <summary>Number of targets presented in this test</summary>
    public int TargetsPlayedInEar { get; set; }

    /// <summary>Number of targets responded to in this test</summary>
    public int TargetsRespondedToByUser { get; set; }

    /// <summary>The target ear that was set for this test</summary>
    public string? TargetEar { get; set; }

    /// <summary>Sound interval between targets in seconds</summary>
    public double? SoundIntervalSeconds { get; set; }

    /// <summary>Whether voice speed was set to easy (slow)</summary>
    public bool IsVoiceSpeedEasy { get; set; }

    /// <summary>Actual test duration in seconds</summary>
    public int TimeUsed { get; set; }

    /// <summary>Whether score was displayed during test</summary>
    public bool DisplayScoreDuringTest { get; set; }

    /// <summary>Whether desired target ear was displayed during test</summary>
    public bool DisplayDesiredTargetEar { get; set; }

    /// <summary>Timestamp for record creation</summary>
    public DateTime CreatedAt { get; set; }

    /// <summary>Upload pending DLT row to Firebase CSV storage when connectivity returns.</summary>
    public bool NeedsCloudPush { get; set; }

    /// <summary>Last successful cloud modification timestamp.</summary>
    public DateTime? CloudModifiedAtUtc { get; set; }

    /// <summary>"practice" (13 min block) or "full" (3 min Full Mode).</summary>
    public string? TrainingMode { get; set; }

    /// <summary>True when FullModeDataJson carries serialized full-mode session data.</summary>
    public bool HasFullModeData { get; set; }

    /// <summary>Serialized DLTFullModeData JSON (session + per-trial rows). Null for practice rows.</summary>
    public string? FullModeDataJson { get; set; }
}

/// <summary>
/// Represents an individual response within a DLT test
/// </summary>
[Table("DLTResponses")]
public class DLTResponseEntity
{
    /// <summary>
    /// Many responses share one TestUUID; QuestionNumber orders them within a test.
    /// </summary>
    [PrimaryKey, AutoIncrement]
    public int Id { get; set; }

    /// <summary>Reference to test session (matches DLTTestResultEntity.TestUUID)</summary>
    public string? TestUUID { get; set; }

    /// <summary>Question/target sequence number</summary>
    public int QuestionNumber { get; set; }

    /// <summary>Repeat 1 or 2 during full mode 10-target presentation.</summary>
    public int SessionIndex { get; set; } = 1;

    /// <summary>Which ear the target was in (Left or Right)</summary>
    public string? TargetEar { get; set; }

    /// <summary>Which ear the user selected (Left or Right)</summary>
    public string? SelectedEar { get; set; }

    /// <summary>Whether the response was correct</summary>
    public bool IsCorrect { get; set; }

    /// <summary>Response time in seconds</summary>
    public float ResponseTime { get; set; }

    /// <summary>Target number (on LACK movement)</summary>
    public int? TargetNumber { get; set; }

    /// <summary>Distractor number (on RACK movement)</summary>
    public int? DistractorNumber { get; set; }

    /// <summary>When the response was recorded</summary>
    public DateTime Timestamp { get; set; }

    /// <summary>Additional notes</summary>
    public string? Notes { get; set; }
}

/// <summary>
/// Represents test statistics
/// </summary>
public class DLTTestStatistics
{
    public int TotalTests { get; set; }
    public double AverageScore { get; set; }
    public double BestScore { get; set; }
    public int TotalTargetsPresented { get; set; }
    public int TotalCorrectResponses { get; set; }
}
