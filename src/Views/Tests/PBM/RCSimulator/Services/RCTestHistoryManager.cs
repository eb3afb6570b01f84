/*
 * Defines the stored shape of one RC test result and a holder for aggregate figures. The
 * sqlite-net attributes map RCTestResultEntity to the RCTestResults table: each public property
 * becomes a column, Id is the auto-incrementing key, and the Column attributes give the
 * three-section properties FullMode-prefixed column names. RCTestStatistics is a plain settable
 * holder with no logic of its own, so the code that fills it decides how its counts and averages
 * are derived.
 */
using SQLite;
using QuadeLia.Views.Tests.PBM.RCSimulator.Models;

namespace QuadeLia.Views.Tests.PBM.RCSimulator.Services;

/// <summary>The row stored in the local SQLite database (RCTestResults table).</summary>
[Table("RCTestResults")]
public class RCTestResultEntity
{
    /// <summary>
    /// SQLite assigns the key on insert, so leave Id at 0 on a new row.
    /// </summary>
    [PrimaryKey, AutoIncrement]
    public int Id { get; set; }

    public string  TestUUID            { get; set; }
    public DateTime DateTaken          { get; set; }
    public string  ControllerType      { get; set; }
    public bool    IsSingleTGT         { get; set; }
    public int     SingleTGTScore      { get; set; }
    public int     PassByTGT           { get; set; }
    public int     TimeOnTGTPercentageInteger { get; set; }
    public int     TimeUsed            { get; set; }
    public string  TrainingMode        { get; set; }
    public bool    FlightDirectorUsed  { get; set; }
    /// <summary>
    /// Nullable, so a row can hold no target bias at all instead of a zero bias.
    /// </summary>
    public int?    TargetBiasAzimuth   { get; set; }
    public int?    TargetBiasMain      { get; set; }
    public int?    TargetBiasDifference { get; set; }
    public bool    IsEmergencyDataAvailable { get; set; }
    public double  EmergencyReactionTime    { get; set; }
    public bool    WasEmergencyResponseCorrect { get; set; }
    public string  EmergencyPresented       { get; set; }
    public bool    IsDLTDataAvailable       { get; set; }
    public double  DLTScore                 { get; set; }
    public double  DLTSoundIntervals        { get; set; }
    public bool    DLTDisplayScoreDuringTest { get; set; }
    public bool    DLTDisplayDesiredTGTEar  { get; set; }
    public string  DLTTargetEar             { get; set; }

    public DateTime CreatedAt { get; set; }

    // Inline Full-mode capture replay (serialized snapshot).
    public bool   IsRcFullExamData            { get; set; }
    /// <summary>
    /// Starts as an empty string, so a row without Full-mode capture data still holds a non-null
    /// value.
    /// </summary>
    public string RcFullExamDataJson          { get; set; } = string.Empty;


    // Three-section (Full Mode) per-session columns.
    [Column("IsFullModeData")]
    public bool    IsThreeSectionsData        { get; set; }

    /// <summary>
    /// The table column takes the name in the Column attribute, not the property name, so renaming
    /// the property keeps existing data while editing this string points the property at a
    /// different column.
    /// </summary>
    [Column("FullModeSessionId")]
    public string? ThreeSectionsSessionId     { get; set; }

    /// <summary>
    /// The per-section columns are nullable so a row without three-section data can store NULL
    /// instead of a real-looking zero or false.
    /// </summary>
    [Column("FullModeThrottleScore")]
    public int?    ThreeSectionsThrottleScore { get; set; }

    [Column("FullModeThrottleTimeUsed")]
    public int?    ThreeSectionsThrottleTimeUsed { get; set; }

    [Column("FullModeThrottlePassed")]
    public bool?   ThreeSectionsThrottlePassed    { get; set; }

    /// <summary>
    /// Unlike its nullable neighbours, this text column starts as an empty string rather than null.
    /// </summary>
    [Column("FullModeThrottleEmergencyPresented")]
    public string  ThreeSectionsThrottleEmergencyPresented { get; set; } = string.Empty;

    [Column("FullModeThrottleIsEmergencyDataAvailable")]
    public bool?   ThreeSectionsThrottleIsEmergencyDataAvailable { get; set; }

    [Column("FullModeThrottleEmergencyReactionTime")]
    public double? ThreeSectionsThrottleEmergencyReactionTime    { get; set; }

    [Column("FullModeThrottleWasEmergencyResponseCorrect")]
    public bool?   ThreeSectionsThrottleWasEmergencyResponseCorrect { get; set; }

    [Column("FullModeJoystickScore")]
    public int?    ThreeSectionsJoystickScore { get; set; }

    [Column("FullModeJoystickTimeUsed")]
    public int?    ThreeSectionsJoystickTimeUsed { get; set; }

    [Column("FullModeJoystickPassed")]
    public bool?   ThreeSectionsJoystickPassed    { get; set; }

    [Column("FullModeJoystickEmergencyPresented")]
    public string  ThreeSectionsJoystickEmergencyPresented { get; set; } = string.Empty;

    [Column("FullModeJoystickIsEmergencyDataAvailable")]
    public bool?   ThreeSectionsJoystickIsEmergencyDataAvailable { get; set; }

    [Column("FullModeJoystickEmergencyReactionTime")]
    public double? ThreeSectionsJoystickEmergencyReactionTime    { get; set; }

    [Column("FullModeJoystickWasEmergencyResponseCorrect")]
    public bool?   ThreeSectionsJoystickWasEmergencyResponseCorrect { get; set; }
    // Per-platform origin of the row. Non-null default keeps older rows
    // deserializing cleanly.
    public string SyncOriginPlatform { get; set; } = string.Empty;
}

/// <summary>Aggregate statistics computed from all completed RC tests.</summary>
public class RCTestStatistics
{
    /// <summary>
    /// Every value here is a plain setter; nothing in this type computes or checks it.
    /// </summary>
    public int    TotalTests          { get; set; }
    public double AverageTimeOnTarget { get; set; }
    public int    BestTimeOnTarget    { get; set; }
    public int    TestsWithEmergency  { get; set; }
    public int    TestsWithDLT        { get; set; }
    public int    ComboTests          { get; set; }
    public int    ThrottleTests       { get; set; }
    public int    JoystickTests       { get; set; }
    public int    ThreeSectionsTests  { get; set; }
}
