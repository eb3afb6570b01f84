namespace QuadeLia.Controllers.Models;

/// <summary>
/// Represents the wireless signal strength quality.
/// </summary>
public enum SignalStrength
{
    /// <summary>
    /// Unknown is the default value and comes before the graded levels.
    /// </summary>
    Unknown,
    Excellent,
    Good,
    Fair,
    Poor
}
