namespace QuadeLia.Controllers.Models;

/// <summary>
/// Represents the type of connection used by the controller.
/// </summary>
public enum ConnectionType
{
    /// <summary>
    /// Link kind of a controller; Unknown is the first, default value.
    /// </summary>
    Unknown,
    USB,
    Bluetooth,
    Wireless
}
