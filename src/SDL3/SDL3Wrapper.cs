using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Linq;

namespace QuadeLia.SDL3
{
    /// <summary>High-level SDL3 wrapper to reduce direct P/Invoke</summary>
    public static class SDL3Wrapper
    {
        /// <summary>
        /// Tracks only whether this wrapper believes SDL is up; Quit consults it, so it must stay
        /// false when SDL was started by someone else.
        /// </summary>
        private static bool isInitialized = false;

        /// <summary>
        /// Initialize SDL3 with all necessary subsystems
        /// </summary>
        public static bool Initialize()
        {
            // Passing 0 asks SDL which subsystems are already running, whoever started them.
            uint flags = SDL3Native.SDL_WasInit(0);
            // Either joystick or gamepad being up counts as ready, so a host that already brought
            // SDL up is reused instead of initialized twice.
            bool alreadyInitialized = (flags & (SDL3Native.SDL_INIT_JOYSTICK | SDL3Native.SDL_INIT_GAMEPAD)) != 0;
            
            if (alreadyInitialized)
            {
                // The flag is left as it stands: true only if this wrapper started SDL, so Quit
                // never shuts SDL down for a host that started it.
                return true;
            }

            // Only reachable when the flag says initialized but SDL reports neither subsystem, so
            // the stale flag is cleared before retrying.
            if (isInitialized && !alreadyInitialized)
            {
                // SDL was initialized externally (MonoGame), but we lost track
                // Mark as not initialized so we can try again if needed
                isInitialized = false;
            }

            try
            {
                // Initialize minimal subsystems needed for gamepad detection
                // Don't use SDL_INIT_EVERYTHING as it initializes all video drivers causing conflicts
                if (!SDL3Native.SDL_Init(SDL3Native.SDL_INIT_EVENTS | SDL3Native.SDL_INIT_JOYSTICK | SDL3Native.SDL_INIT_GAMEPAD))
                {
                    // The error text is read but dropped; callers only see false and can call
                    // GetError themselves.
                    GetError();
                    return false;
                }

                // Configure SDL hints before any joystick devices are opened
                // These hints control how SDL collects device information
                ConfigureForWindows();

                // Enable joystick events polling
                SDL3Native.SDL_SetJoystickEventsEnabled(true);

                // Set only after init and hint setup both succeed, so a throw partway leaves the
                // flag false.
                isInitialized = true;
                return true;
            }
            catch (Exception)
            {
                // Any interop failure, such as a missing native library, is reported as false
                // rather than thrown.
                return false;
            }
        }

        /// <summary>
        /// Cleanup SDL
        /// </summary>
        public static void Quit()
        {
            // Guards against shutting SDL down when this wrapper never recorded owning it.
            if (isInitialized)
            {
                SDL3Native.SDL_Quit();
                isInitialized = false;
            }
        }

        /// <summary>
        /// Get last SDL error message
        /// </summary>
        public static string GetError()
        {
            nint errorPtr = SDL3Native.SDL_GetError();
            return Marshal.PtrToStringUTF8(errorPtr) ?? "Unknown error";
        }

        /// <summary>
        /// Configure SDL to use proper Windows device detection APIs
        /// </summary>
        private static void ConfigureForWindows()
        {
            // Force XInput/DirectInput API usage instead of HID_DEVICE
            // These hints ensure we get proper device names and types
            SDL3Native.SDL_SetHint("SDL_JOYSTICK_XINPUT", "1");
            // Hints only affect devices opened after they are set, which is why Initialize calls
            // this before any device is opened.
            SDL3Native.SDL_SetHint("SDL_JOYSTICK_DINPUT", "1");

            // Enable all gamepad detection methods for modern controllers
            // This helps detect PS4/PS5, Xbox, and other modern gamepads
            SDL3Native.SDL_SetHint("SDL_JOYSTICK_HIDAPI", "1");
            SDL3Native.SDL_SetHint("SDL_JOYSTICK_HIDAPI_PS4", "1");
            SDL3Native.SDL_SetHint("SDL_JOYSTICK_HIDAPI_PS5", "1");
            SDL3Native.SDL_SetHint("SDL_JOYSTICK_HIDAPI_XBOX", "1");
            SDL3Native.SDL_SetHint("SDL_JOYSTICK_HIDAPI_SWITCH", "1");
            SDL3Native.SDL_SetHint("SDL_JOYSTICK_HIDAPI_STEAM", "1");
            SDL3Native.SDL_SetHint("SDL_JOYSTICK_GAMEINPUT", "1");
            // Every backend is switched on at once, so the same pad may surface through more than
            // one of them.
            SDL3Native.SDL_SetHint("SDL_JOYSTICK_WGI", "1");

            // Enable background events to ensure detection when app is focused
            SDL3Native.SDL_SetHint("SDL_JOYSTICK_ALLOW_BACKGROUND_EVENTS", "1");

            // Limit trigger deadzone to improve analog trigger detection
            SDL3Native.SDL_SetHint("SDL_GAMEPAD_TRIGGER_DEADZONE", "3200");

            // Enable proper timer resolution for faster polling
            SDL3Native.SDL_SetHint("SDL_HINT_TIMER_RESOLUTION", "1");

            // Enable button labels for better gamepad support detection
            SDL3Native.SDL_SetHint("SDL_GAMEPAD_USE_BUTTON_LABELS", "1");

            // Disable weird filters that might prevent detection of certain controllers
            SDL3Native.SDL_SetHint("SDL_GAMEPAD_IGNORE_DEVICES", "0x00,0x00");

            // Enable raw input for better HID device support
            SDL3Native.SDL_SetHint("SDL_JOYSTICK_RAWINPUT", "1");

            // Enable thread mode for better performance with background detection
            SDL3Native.SDL_SetHint("SDL_JOYSTICK_THREAD", "1");

            // Enable modern controller rumble support
            SDL3Native.SDL_SetHint("SDL_JOYSTICK_HIDAPI_PS4_RUMBLE", "1");
            SDL3Native.SDL_SetHint("SDL_JOYSTICK_HIDAPI_PS5_RUMBLE", "1");

            // Support for ROG gaming devices
            SDL3Native.SDL_SetHint("SDL_JOYSTICK_ROG_CHAKRAM", "1");
        }

        /// <summary>
        /// Pump events to refresh device list (non-blocking)
        /// </summary>
        public static void PumpEvents()
        {
            SDL3Native.SDL_PumpEvents();
        }

        /// <summary>
        /// Get all currently attached joystick IDs
        /// </summary>
        /// <returns>List of joystick instance IDs that can be opened</returns>
        public static List<int> GetJoystickIDs()
        {
            // Returned even on failure, so callers always get a list and an empty one means no
            // devices or an error.
            var result = new List<int>();
            
            try
            {
                // Pump events first to refresh device list
                SDL3Native.SDL_PumpEvents();

                // Get joystick IDs - note: joysticks must be opened to get instance IDs
                int count = 0;
                // SDL fills count and returns an SDL-owned array of instance ids that must be
                // released with SDL_free.
                IntPtr joystickArray = SDL3Native.SDL_GetJoysticks(ref count);

                // A null array or a zero count both mean nothing attached; there is nothing to
                // free in that case.
                if (joystickArray == IntPtr.Zero || count <= 0)
                {
                    return result;
                }

                // Read instance IDs from array
                for (int i = 0; i < count; i++)
                {
                    // Each id is a 4-byte int, so entry 2 sits at byte offset 8.
                    int instanceID = Marshal.ReadInt32(joystickArray, i * sizeof(int));
                    result.Add(instanceID);
                }

                // Skipped if reading throws, since the catch only swallows the exception.
                SDL3Native.SDL_free(joystickArray);
            }
            catch (Exception)
            {
                // Return empty list on exception
            }

            return result;
        }

        /// <summary>
        /// Check if joystick is a gamepad
        /// </summary>
        public static bool IsGamepad(int joystickID)
        {
            return SDL3Native.SDL_IsGamepad(joystickID);
        }

        /// <summary>
        /// Open joystick and return handle
        /// </summary>
        public static nint OpenJoystick(int joystickID)
        {
            // Zero means the open failed; the handle must later be closed by the caller.
            var handle = SDL3Native.SDL_OpenJoystick(joystickID);
            // On failure, SDL_OpenJoystick returns NULL and sets the SDL error string.
            // Callers should check for Zero and optionally read SDL3Wrapper.GetError().
            return handle;
        }

        /// <summary>
        /// Open gamepad and return handle
        /// </summary>
        public static nint OpenGamepad(int joystickID)
        {
            var handle = SDL3Native.SDL_OpenGamepad(joystickID);
            // On failure, SDL_OpenGamepad returns NULL and sets the SDL error string.
            // Callers should check for Zero and optionally read SDL3Wrapper.GetError().
            return handle;
        }

        /// <summary>
        /// Get joystick name
        /// </summary>
        public static string GetJoystickName(nint joystick)
        {
            // A zero handle yields the placeholder name instead of calling into SDL.
            if (joystick == IntPtr.Zero)
            {
                return "Unknown";
            }
            
            IntPtr namePtr = SDL3Native.SDL_GetJoystickName(joystick);
            return Marshal.PtrToStringUTF8(namePtr) ?? "Unknown";
        }

        /// <summary>
        /// Get gamepad name
        /// </summary>
        public static string GetGamepadName(nint gamepad)
        {
            if (gamepad == IntPtr.Zero)
            {
                return "Unknown";
            }
            
            IntPtr namePtr = SDL3Native.SDL_GetGamepadName(gamepad);
            return Marshal.PtrToStringUTF8(namePtr) ?? "Unknown";
        }

        /// <summary>
        /// Get joystick GUID as string (for persistent identification)
        /// </summary>
        public static string GetJoystickGUIDString(nint joystick)
        {
            // No zero-handle check here; GetJoystickGUIDFromHandle is the guarded entry point.
            SDL_GUID guid = SDL3Native.SDL_GetJoystickGUID(joystick);
            
            // Convert GUID to string using SDL's built-in function
            // GUID string is typically 32 hex chars + null = 33 bytes
            IntPtr guidBufferPtr = Marshal.AllocHGlobal(33);
            try
            {
                SDL3Native.SDL_GUIDToString(guid, guidBufferPtr, 33);

                // Read the string from unmanaged memory
                return Marshal.PtrToStringAnsi(guidBufferPtr) ?? "";
            }
            finally
            {
                // The buffer is freed even when conversion throws, so no unmanaged memory leaks.
                Marshal.FreeHGlobal(guidBufferPtr);
            }
        }

        /// <summary>
        /// Get gamepad GUID as string (for persistent identification)
        /// </summary>
        public static string GetGamepadGUIDForIDString(int joystickID)
        {
            try
            {
                // Use SDL_GetGamepadGUIDForID to get the GUID for the gamepad with the given ID
                SDL_GUID guid = SDL3Native.SDL_GetGamepadGUIDForID(joystickID);
                
                // Convert GUID to string using SDL's built-in function
                IntPtr guidBufferPtr = Marshal.AllocHGlobal(33);
                try
                {
                    SDL3Native.SDL_GUIDToString(guid, guidBufferPtr, 33);

                    // Read the string from unmanaged memory
                    return Marshal.PtrToStringAnsi(guidBufferPtr) ?? "";
                }
                finally
                {
                    Marshal.FreeHGlobal(guidBufferPtr);
                }
            }
            catch (Exception)
            {
                // Errors give an empty string, unlike the handle variant which gives null.
                return string.Empty;
            }
        }

        /// <summary>
        /// Get persistent device identifier (GUID) for a joystick
        /// This is a fallback method that tries to create a unique ID
        /// </summary>
        public static string GetJoystickGUID(int joystickID)
        {
            // Built from the instance id alone, so the result changes when a device reconnects and
            // is not stable across sessions.
            return $"device_{joystickID}";
        }

        /// <summary>
        /// Get GUID from joystick handle using SDL's native GUID function (works on non-gamepads too)
        /// </summary>
        public static string? GetJoystickGUIDFromHandle(nint joystick)
        {
            if (joystick == IntPtr.Zero)
            {
                return null;
            }

            try
            {
                // Use SDL_GetJoystickGUID which works for all joysticks, not just gamepads
                return GetJoystickGUIDString(joystick);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Check if a GUID indicates a gamepad (PlayStation, Xbox, Nintendo, etc.)
        /// </summary>
        public static bool IsLikelyGamepadByGUID(string guid)
        {
            // Null and empty both count as not a gamepad.
            if (string.IsNullOrEmpty(guid))
            {
                return false;
            }

            // Known gamepad GUIDs for popular controller types
            var gamepadPrefixes = new[]
            {
                "03000000",  // DirectInput gamepad - common base
                "030000005e040000",  // Microsoft Xbox One controller
                "030000005e050000",  // Microsoft Xbox One controller variant
                "050000005e040000",  // Microsoft Xbox One controller variant
                "030000004c050000",  // Sony PlayStation 4 DualShock
                "050000004c050000",  // Sony PlayStation 4 variant
                "030000004c010000",  // Sony PlayStation 4 DualShock 4
            };

            foreach (var prefix in gamepadPrefixes)
            {
                // Case is ignored so upper- and lower-case hex forms match alike.
                if (guid.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Get device type as string
        /// </summary>
        public static string GetDeviceTypeString(SDL_JoystickType type)
        {
            return type switch
            {
                SDL_JoystickType.SDL_JOYSTICK_TYPE_GAMEPAD => "Game Controller",
                SDL_JoystickType.SDL_JOYSTICK_TYPE_WHEEL => "Wheel",
                SDL_JoystickType.SDL_JOYSTICK_TYPE_ARCADE_STICK => "Arcade Stick",
                SDL_JoystickType.SDL_JOYSTICK_TYPE_FLIGHT_STICK => "Flight Stick",
                SDL_JoystickType.SDL_JOYSTICK_TYPE_DANCE_PAD => "Dance Pad",
                SDL_JoystickType.SDL_JOYSTICK_TYPE_GUITAR => "Guitar",
                SDL_JoystickType.SDL_JOYSTICK_TYPE_DRUM_KIT => "Drum Kit",
                SDL_JoystickType.SDL_JOYSTICK_TYPE_ARCADE_PAD => "Arcade Pad",
                SDL_JoystickType.SDL_JOYSTICK_TYPE_THROTTLE => "Throttle",
                _ => "Unknown"
            };
        }

        /// <summary>
        /// Poll for SDL events (useful for connect/disconnect detection)
        /// </summary>
        public static bool PollEvent(out SDL_Event evt)
        {
            evt = new SDL_Event();
            return SDL3Native.SDL_PollEvent(ref evt);
        }

        /// <summary>
        /// Get connection type from joystick handle using SDL3 API
        /// </summary>
        public static QuadeLia.Controllers.Models.ConnectionType GetControllerConnectionType(nint joystickHandle)
        {
            // A zero handle is Unknown; a handle with no recognizable clues defaults to USB
            // instead.
            if (joystickHandle == IntPtr.Zero)
            {
                return QuadeLia.Controllers.Models.ConnectionType.Unknown;
            }

            try
            {
                // First, try to get connection type from device name and path
                string? deviceName = GetJoystickNameFromHandle(joystickHandle);
                if (!string.IsNullOrEmpty(deviceName))
                {
                    // Name clues are checked before the path, so a name containing "wireless"
                    // returns Bluetooth even for a USB-pathed device.
                    var nameLower = deviceName.ToLower();
                    
                    // Check for Bluetooth indicators
                    if (nameLower.Contains("bluetooth") || 
                        nameLower.Contains("wireless") ||
                        nameLower.Contains("bt ") ||
                        nameLower.Contains(" bt") ||
                        nameLower.Contains("(bt)"))
                    {
                        return QuadeLia.Controllers.Models.ConnectionType.Bluetooth;
                    }

                    // Check for wireless receiver (2.4GHz)
                    if (nameLower.Contains("2.4g") ||
                        nameLower.Contains("wireless adapter") ||
                        nameLower.Contains("dongle"))
                    {
                        return QuadeLia.Controllers.Models.ConnectionType.Wireless;
                    }
                }

                // Try to get device path
                IntPtr pathPtr = SDL3Native.SDL_GetJoystickPath(joystickHandle);
                if (pathPtr != IntPtr.Zero)
                {
                    string? devicePath = Marshal.PtrToStringUTF8(pathPtr);
                    if (!string.IsNullOrEmpty(devicePath))
                    {
                        var pathLower = devicePath.ToLower();
                        
                        // USB HID devices have \\?\usb# in their path
                        if (pathLower.Contains("usb") || pathLower.Contains("\\usb#"))
                        {
                            return QuadeLia.Controllers.Models.ConnectionType.USB;
                        }
                        
                        // Bluetooth HID would have \\?\kbd#bthle# or similar
                        if (pathLower.Contains("bluetooth") || 
                            pathLower.Contains("bthle") ||
                            pathLower.Contains("bthenum"))
                        {
                            return QuadeLia.Controllers.Models.ConnectionType.Bluetooth;
                        }
                    }
                }

                // Default to USB if we can't determine otherwise
                return QuadeLia.Controllers.Models.ConnectionType.USB;
            }
            catch (Exception)
            {
                return QuadeLia.Controllers.Models.ConnectionType.Unknown;
            }
        }

        /// <summary>
        /// Get joystick name from handle using SDL3
        /// </summary>
        public static string GetJoystickNameFromHandle(nint joystickHandle)
        {
            if (joystickHandle == IntPtr.Zero)
            {
                return "Unknown";
            }

            IntPtr namePtr = SDL3Native.SDL_GetJoystickName(joystickHandle);
            if (namePtr != IntPtr.Zero)
            {
                return Marshal.PtrToStringUTF8(namePtr) ?? "Unknown";
            }

            return "Unknown";
        }

        /// <summary>
        /// Get battery level from joystick using SDL3 power API
        /// </summary>
        /// <param name="joystickHandle">Handle to the joystick</param>
        /// <returns>Battery percentage (0-100), or -1 if unavailable</returns>
        public static int GetJoystickBatteryLevel(nint joystickHandle)
        {
            if (joystickHandle == IntPtr.Zero)
            {
                return -1;
            }

            try
            {
                // The raw level is cast to int, and anything outside 0 to 4, including error
                // codes, maps to -1.
                int powerLevel = SDL3Native.SDL_GetJoystickPowerLevel(joystickHandle);
                
                // Power levels mapped to approximate percentages:
                // 0 = 5%
                // 1 = 20%
                // 2 = 50%
                // 3 = 100%
                // 4 = 100%
                // other = Unknown
                
                return powerLevel switch
                {
                    0 => 5,   // 5%
                    1 => 20,  // 20%
                    2 => 50,  // 50%
                    3 => 100, // 100%
                    4 => 100, // 100%
                    _ => -1   // Unknown or error
                };
            }
            catch (Exception)
            {
                return -1;
            }
        }
    }
}
