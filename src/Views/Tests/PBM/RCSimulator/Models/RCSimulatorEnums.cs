namespace QuadeLia.Views.Tests.PBM.RCSimulator.Models;

/// <summary>
/// RC simulator training mode. Combo is the default value; settings and history store the name
/// (see <see cref="RCTrainingModePersistence"/>).
/// </summary>
public enum RCTrainingMode
{
    Combo,
    Throttle,
    Joystick,
    ThreeSections,
    RcFullExam,
    Standard,
    TBDL
}

/// <summary>
/// Ear that carries the listening task's target; Random picks one per run.
/// </summary>
public enum RCPreferredTargetEar
{
    Random,
    Left,
    Right
}

/// <summary>Blocks of a full-mode run, in run order.</summary>
public enum RCFullBlockKind
{
    Throttle,
    Joystick,
    Combo,
    ListeningCombo,
    EmergencyCombo
}

/// <summary>Phases of a full-mode run: each section followed by its break, then Completed.</summary>
public enum RCFullModePhase
{
    Throttle,
    BreakAfterThrottle,
    Joystick,
    BreakAfterJoystick,
    Combo,
    BreakAfterCombo,
    ListeningCombo,
    BreakAfterListening,
    EmergencyCombo,
    Completed
}

/// <summary>Phases of a three-sections run.</summary>
public enum RCThreeSectionsPhase
{
    Throttle,
    BreakAfterThrottle,
    Joystick,
    BreakAfterJoystick,
    Combo,
    Completed
}

/// <summary>Movement pattern of an adaptive target.</summary>
public enum MovementPattern
{
    Linear,
    Circular,
    Figure8,
    Spiral,
    Oscillation,
    Random
}

/// <summary>Adaptive target difficulty phases, from easiest to hardest.</summary>
public enum TargetMovementPhase
{
    Gentle,
    Moderate,
    Aggressive,
    Sprint,
    Evasive,
    Expert
}

/// <summary>How fast the adaptive phases progress (see <see cref="DifficultySettings.SetProgressionSpeed"/>).</summary>
public enum ProgressionSpeed
{
    VerySlow,
    Slow,
    Normal,
    Fast,
    VeryFast
}

/// <summary>Reversal timing of the vertical-only (azimuth) target.</summary>
public enum AzimuthReversalMode
{
    Auto,
    Slow,
    Rapid
}

/// <summary>Axes a <see cref="UnifiedTargetMovementSystem"/> moves on.</summary>
public enum MovementAxisMode
{
    Full2D,
    VerticalOnly,
    MainTargetMovement
}

/// <summary>Whether the flight director's cues are inverted; Auto reads the controller mapping.</summary>
public enum FlightDirectorInversionMode
{
    Normal,
    Inverted,
    Auto,
    /// <summary>Always invert: the same as Inverted.</summary>
    AlwaysInvert = Inverted
}

/// <summary>Emergencies of the emergency procedures, in full-exam order.</summary>
public enum EmergencyType
{
    Fire,
    Engine,
    Propeller
}

/// <summary>Directions of the single-target main movement, clockwise from Up.</summary>
public enum MainSingleTGTDirection
{
    Up,
    UpRight,
    Right,
    DownRight,
    Down,
    DownLeft,
    Left,
    LeftUp
}

/// <summary>Difficulty of the single-target movement.</summary>
public enum SimSingleTGTDifficulty
{
    Easy,
    Moderate,
    Hard,
    VeryHard
}
