namespace QuadeLia.Controllers.Models;

/// <summary>
/// Represents the connection state of the controller.
/// </summary>
public enum ConnectionState
{
    /// <summary>
    /// Connection lifecycle of a physical controller.
    /// </summary>
    Disconnected,
    Connecting,
    Pairing,
    Connected,
    Reconnecting,
    Disconnecting
}
