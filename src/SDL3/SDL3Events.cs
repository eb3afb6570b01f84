using System.Runtime.InteropServices;

namespace QuadeLia.SDL3;

/// <summary>
/// SDL3 event structures. These exactly match SDL3's unions but just implement the subset of fields we need.
/// </summary>
public struct SDL_CommonEvent
{
    /// <summary>
    /// Matches the start of SDL's common event header, so these fields must stay in this order.
    /// </summary>
    public SDL_EventType type;
    public uint timestamp;
}

/// <summary>
/// The 128-byte size matches SDL's event union, so SDL_PollEvent can write a full event into it;
/// every member overlays offset 0.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 128)]
public struct SDL_Event
{
    [FieldOffset(0)]
    public SDL_EventType type;
    [FieldOffset(0)]
    public SDL_CommonEvent common;
    [FieldOffset(0)]
    public SDL_JoyDeviceEvent jdevice;
    [FieldOffset(0)]
    public SDL_GamepadDeviceEvent gdevice;
}

/// <summary>
/// Values must match SDL3's native event codes exactly; only the codes handled here are listed.
/// </summary>
public enum SDL_EventType : uint
{
    SDL_EVENT_FIRST = 0,
    SDL_EVENT_QUIT = 0x100,
    SDL_EVENT_JOYSTICK_ADDED = 0x605,
    SDL_EVENT_JOYSTICK_REMOVED = 0x606,
    SDL_EVENT_GAMEPAD_ADDED = 0x653,
    SDL_EVENT_GAMEPAD_REMOVED = 0x654,
}
