using System;
using System.Runtime.InteropServices;

namespace QuadeLia.SDL3
{
    /// <summary>
    /// SDL3 installation test helper
    /// </summary>
    public static class SDL3Test
    {
        /// <summary>
        /// Test SDL3 installation by calling basic functions.
        /// </summary>
        public static bool TestSDL3Installation()
        {
            try
            {
                // Test 1: Try to initialize SDL (joystick, gamepad and events subsystems)
                var initSuccess = SDL3Native.SDL_Init(SDL3Native.SDL_INIT_JOYSTICK | SDL3Native.SDL_INIT_GAMEPAD | SDL3Native.SDL_INIT_EVENTS);
                
                if (!initSuccess)
                {
                    var error = SDL3Native.SDL_GetError();
                    var errorString = Marshal.PtrToStringAnsi(error);
                    return false;
                }

                // Test 2: Check for joystick support
                int joystickCount = 0;
                IntPtr joysticks = SDL3Native.SDL_GetJoysticks(ref joystickCount);

                int gamepadCount = 0;
                // A null pointer means the list failed; the count is only trusted with a valid
                // pointer.
                if (joystickCount > 0 && joysticks != IntPtr.Zero)
                {
                    for (int i = 0; i < joystickCount; i++)
                    {
                        // Ids are read as 4-byte values at 4-byte steps; this assumes the element
                        // size of the returned id array is 4.
                        int joyId = Marshal.ReadInt32(joysticks, i * 4); // SDLJoystickID is typically Uint32 which is 4 bytes on little endian
                        if (SDL3Native.SDL_IsGamepad(joyId))
                        {
                            gamepadCount++;
                        }
                    }
                }

                if (joysticks != IntPtr.Zero)
                {
                    // The array returned by SDL_GetJoysticks is owned by the caller and must be
                    // released with SDL_free.
                    SDL3Native.SDL_free(joysticks);
                }

                // Success means SDL initialised; zero joysticks or gamepads is still a pass, and
                // the counts are not reported.
                return true;
            }
            catch (DllNotFoundException)
            {
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Quick test that can be called from anywhere
        /// </summary>
        public static void RunQuickTest()
        {
            System.Console.WriteLine("Testing SDL3 Installation...");
            var result = TestSDL3Installation();
            System.Console.WriteLine(result ? "SDL3 is working correctly!" : "SDL3 test failed. Check debug output.");
        }

    }
}
