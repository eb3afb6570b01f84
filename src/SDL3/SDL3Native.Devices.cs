/*
 * Declares the SDL3 joystick and gamepad functions, bound to the library name in SDL3Native's
 * other part. SDL_GetJoysticks yields device instance IDs. Each ID is opened into an IntPtr handle
 * with SDL_OpenJoystick or, when SDL_IsGamepad says so, with SDL_OpenGamepad. That handle is then
 * queried for name, GUID, axes and buttons, and finally released with the matching close call.
 * Returned names and paths are SDL-owned UTF-8 pointers that callers read but do not free.
 */
using System;
using System.Runtime.InteropServices;

namespace QuadeLia.SDL3;

public static partial class SDL3Native
{
    /// <summary>
    /// Returns an SDL-allocated array of count instance IDs, or IntPtr.Zero on failure. The caller
    /// copies the IDs out, for example with Marshal.Copy, and must then pass the pointer to
    /// SDL_free.
    /// </summary>
    [DllImport(SDL_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr SDL_GetJoysticks(ref int count);

    [DllImport(SDL_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
    public static extern void SDL_free(IntPtr mem);

    /// <summary>
    /// Returns IntPtr.Zero when the ID cannot be opened; SDL_GetError then holds the reason.
    /// </summary>
    [DllImport(SDL_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr SDL_OpenJoystick(int instance_id);

    [DllImport(SDL_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
    public static extern void SDL_CloseJoystick(IntPtr joystick);

    [DllImport(SDL_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr SDL_GetJoystickName(IntPtr joystick);

    [DllImport(SDL_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
    public static extern SDL_JoystickType SDL_GetJoystickType(IntPtr joystick);

    [DllImport(SDL_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
    public static extern int SDL_GetJoystickID(IntPtr joystick);

    [DllImport(SDL_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr SDL_GetJoystickPath(IntPtr joystick);

    [DllImport(SDL_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
    public static extern int SDL_GetJoystickPowerLevel(IntPtr joystick);

    [DllImport(SDL_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
    public static extern int SDL_GetGamepadID(IntPtr gamepad);

    [DllImport(SDL_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
    public static extern SDL_GUID SDL_GetJoystickGUID(IntPtr joystick);

    /// <summary>
    /// Writes the GUID as hexadecimal text into a caller-owned buffer of cbGUID bytes. A 33-byte
    /// buffer fits the 32 digits plus the terminator.
    /// </summary>
    [DllImport(SDL_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
    public static extern int SDL_GUIDToString(SDL_GUID guid, IntPtr pszGUID, int cbGUID);

    [DllImport(SDL_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
    public static extern int SDL_GetNumJoystickAxes(IntPtr joystick);

    [DllImport(SDL_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
    public static extern int SDL_GetNumJoystickButtons(IntPtr joystick);

    /// <summary>
    /// Returns the raw axis value in the range -32768 to 32767, with 0 at rest for a centred stick.
    /// </summary>
    [DllImport(SDL_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
    public static extern short SDL_GetJoystickAxis(IntPtr joystick, int axis);

    /// <summary>
    /// U1 marshals SDL3's one-byte bool.
    /// </summary>
    [DllImport(SDL_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool SDL_GetJoystickButton(IntPtr joystick, int button);

    [DllImport(SDL_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool SDL_IsGamepad(int instance_id);

    [DllImport(SDL_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr SDL_OpenGamepad(int instance_id);

    [DllImport(SDL_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
    public static extern void SDL_CloseGamepad(IntPtr gamepad);

    [DllImport(SDL_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool SDL_GamepadConnected(IntPtr gamepad);

    [DllImport(SDL_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool SDL_JoystickConnected(IntPtr joystick);

    [DllImport(SDL_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr SDL_GetGamepadName(IntPtr gamepad);

    /// <summary>
    /// Checks whether the gamepad's mapping has this axis, so callers can skip reads that would
    /// only return 0.
    /// </summary>
    [DllImport(SDL_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool SDL_GamepadHasAxis(IntPtr gamepad, SDL_GamepadAxis axis);

    /// <summary>
    /// Sticks report -32768 to 32767; triggers report 0 to 32767.
    /// </summary>
    [DllImport(SDL_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
    public static extern short SDL_GetGamepadAxis(IntPtr gamepad, SDL_GamepadAxis axis);

    [DllImport(SDL_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool SDL_GamepadHasButton(IntPtr gamepad, SDL_GamepadButton button);

    [DllImport(SDL_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool SDL_GetGamepadButton(IntPtr gamepad, SDL_GamepadButton button);

    /// <summary>
    /// Returns a pointer to SDL's fixed name for the axis, which callers must not free.
    /// </summary>
    [DllImport(SDL_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr SDL_GetGamepadStringForAxis(SDL_GamepadAxis axis);

    [DllImport(SDL_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr SDL_GetGamepadStringForButton(SDL_GamepadButton button);

    /// <summary>
    /// Reads a device GUID by instance ID, without opening the device first.
    /// </summary>
    [DllImport(SDL_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
    public static extern SDL_GUID SDL_GetGamepadGUIDForID(int instance_id);
}
