/*
 * Declares SDL3 startup, shutdown, error, event-polling and hint functions. The partial class
 * shares the library name with the device declarations.
 */
using System;
using System.Runtime.InteropServices;

namespace QuadeLia.SDL3;

public static partial class SDL3Native
{
    /// <summary>
    /// DllImport resolves this name at the first call, and both partial files bind against it.
    /// </summary>
    private const string SDL_LIBRARY = "SDL3.dll";

    /// <summary>
    /// Init flags are bits to OR together; for example, SDL_INIT_JOYSTICK | SDL_INIT_GAMEPAD gives
    /// 0x2200.
    /// </summary>
    public const uint SDL_INIT_TIMER = 0x00000001u;
    public const uint SDL_INIT_AUDIO = 0x00000010u;
    public const uint SDL_INIT_VIDEO = 0x00000020u;
    public const uint SDL_INIT_JOYSTICK = 0x00000200u;
    public const uint SDL_INIT_HAPTIC = 0x00001000u;
    public const uint SDL_INIT_GAMEPAD = 0x00002000u;
    public const uint SDL_INIT_EVENTS = 0x00004000u;
    public const uint SDL_INIT_SENSOR = 0x00008000u;

    // Initialization
    [DllImport(SDL_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool SDL_Init(uint flags);

    /// <summary>
    /// Returns which of the passed flags are already initialized; passing 0 returns every
    /// initialized subsystem.
    /// </summary>
    [DllImport(SDL_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SDL_WasInit(uint flags);

    [DllImport(SDL_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
    public static extern void SDL_Quit();

    // Error handling
    [DllImport(SDL_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr SDL_GetError();

    // Event pump and polling
    [DllImport(SDL_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
    public static extern void SDL_PumpEvents();

    /// <summary>
    /// Fills the 128-byte SDL_Event union and returns false once the queue is empty, so callers
    /// loop until it returns false.
    /// </summary>
    [DllImport(SDL_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool SDL_PollEvent(ref SDL_Event evt);

    // Joystick state
    [DllImport(SDL_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
    public static extern int SDL_SetJoystickEventsEnabled([MarshalAs(UnmanagedType.Bool)] bool enabled);

    /// <summary>
    /// Refreshes joystick state by hand, which is needed for current readings while joystick events
    /// are disabled.
    /// </summary>
    [DllImport(SDL_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
    public static extern void SDL_UpdateJoysticks();

    [DllImport(SDL_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
    public static extern bool SDL_SetHint(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string value);
}
