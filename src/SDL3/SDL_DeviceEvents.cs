using System.Runtime.InteropServices;

namespace QuadeLia.SDL3;

/// <summary>
/// Joystick added or removed (SDL_EVENT_JOYSTICK_ADDED / SDL_EVENT_JOYSTICK_REMOVED); layout as in SDL3's header.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct SDL_JoyDeviceEvent
{
    public SDL_EventType type;
    public uint reserved;
    /// <summary>In nanoseconds.</summary>
    public ulong timestamp;
    /// <summary>The joystick instance id.</summary>
    public uint which;
}

/// <summary>
/// Gamepad added or removed (SDL_EVENT_GAMEPAD_ADDED / SDL_EVENT_GAMEPAD_REMOVED); layout as in SDL3's header.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct SDL_GamepadDeviceEvent
{
    public SDL_EventType type;
    public uint reserved;
    /// <summary>In nanoseconds.</summary>
    public ulong timestamp;
    /// <summary>The joystick instance id.</summary>
    public uint which;
}
