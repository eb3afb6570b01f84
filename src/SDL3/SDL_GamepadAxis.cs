namespace QuadeLia.SDL3;

/// <summary>
/// SDL3 gamepad axes matching the native constant values exactly.
/// </summary>
public enum SDL_GamepadAxis
{
    /// <summary>
    /// INVALID and MAX are sentinel values and are never readable axes.
    /// </summary>
    SDL_GAMEPAD_AXIS_INVALID = -1,
    SDL_GAMEPAD_AXIS_LEFTX = 0,
    SDL_GAMEPAD_AXIS_LEFTY = 1,
    SDL_GAMEPAD_AXIS_RIGHTX = 2,
    SDL_GAMEPAD_AXIS_RIGHTY = 3,
    SDL_GAMEPAD_AXIS_LEFT_TRIGGER = 4,
    SDL_GAMEPAD_AXIS_RIGHT_TRIGGER = 5,
    SDL_GAMEPAD_AXIS_MAX = 6,
}
