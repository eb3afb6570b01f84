/*
 * Human-readable labels for the axes, buttons and sliders of known devices, keyed by exact device
 * name. Each JoystickMap holds three label arrays indexed by input number. The static map fields
 * are built first and then gathered into Maps, where several names can share one map, as the
 * Logitech and Saitek X52 variants do. GetAxisName and GetButtonName look up a name and an index
 * and fall back to a generic "Axis N" or "Button N" label whenever the device, the index or the
 * entry is missing, so callers always get a string.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuadeLia.Controllers.Models
{
    /// <summary>
    /// Contains axis and button name mappings for specific controller devices.
    /// </summary>
    public class JoystickMap
    {
        /// <summary>
        /// Array position is the input index: entry i labels axis, button or slider i. The lookups
        /// treat an empty string the same as a missing entry.
        /// </summary>
        public string[] AxisMapString { get; set; }
        public string[] ButtonMapString { get; set; }
        public string[] SliderMapString { get; set; }

        /// <summary>
        /// Null arrays become empty ones so a map can omit sliders or buttons; the properties still
        /// have public setters, which is why the lookups also check for null.
        /// </summary>
        public JoystickMap(string[] axisMapString, string[] buttonMapString, string[]? sliderMapString = null)
        {
            AxisMapString = axisMapString ?? Array.Empty<string>();
            ButtonMapString = buttonMapString ?? Array.Empty<string>();
            SliderMapString = sliderMapString ?? Array.Empty<string>();
        }
    }

    /// <summary>
    /// Static collection of joystick mappings for known controller devices.
    /// </summary>
    public static class JoystickMaps
    {
        /// <summary>
        /// Gets the axis name mapping for a specific controller device and axis index.
        /// </summary>
        public static string GetAxisName(string controllerName, int axisIndex)
        {
            // This check comes first because Dictionary.TryGetValue throws ArgumentNullException
            // on a null key.
            if (string.IsNullOrEmpty(controllerName))
                return $"Axis {axisIndex}";
                
            // The dictionary uses the default comparer, so the name match is exact and
            // case-sensitive. The bounds check covers negative and too-large indices. For example,
            // ("DualSense Wireless Controller", 4) returns "L2 Trigger", while index 6 or -1 falls
            // through to "Axis 6" or "Axis -1".
            if (Maps.TryGetValue(controllerName, out var map) && 
                map?.AxisMapString != null && 
                axisIndex >= 0 && axisIndex < map.AxisMapString.Length)
            {
                var name = map.AxisMapString[axisIndex];
                // An empty entry falls back to the generic label, just like an unknown index.
                if (!string.IsNullOrEmpty(name))
                {
                    return name;
                }
            }
            
            return $"Axis {axisIndex}";
        }

        /// <summary>
        /// Gets the button name mapping for a specific controller device and button index.
        /// </summary>
        public static string GetButtonName(string controllerName, int buttonIndex)
        {
            // Same null-key guard as GetAxisName.
            if (string.IsNullOrEmpty(controllerName))
                return $"Button {buttonIndex}";
                
            // Example: ("Thrustmaster T-Rudder", 0) hits an empty button array and returns "Button
            // 0". ("Thrustmaster T.Flight Hotas One", 15) returns the placeholder "15-", because
            // that entry is non-empty.
            if (Maps.TryGetValue(controllerName, out var map) && 
                map?.ButtonMapString != null && 
                buttonIndex >= 0 && buttonIndex < map.ButtonMapString.Length)
            {
                var name = map.ButtonMapString[buttonIndex];
                if (!string.IsNullOrEmpty(name))
                {
                    return name;
                }
            }
            
            return $"Button {buttonIndex}";
        }

        /// <summary>
        /// Gets list of supported controller devices with mappings.
        /// </summary>
        public static List<string> GetSupportedControllers()
        {
            try
            {
                // Builds a new list from the keys, so callers can change it without touching Maps.
                // With the entries below it holds 11 names, in the dictionary's enumeration order.
                return Maps?.Keys?.ToList() ?? new List<string>();
            }
            catch
            {
                return new List<string>();
            }
        }

        /// <summary>
        /// Checks if a controller device has joystick mappings.
        /// </summary>
        public static bool HasMapping(string controllerName)
        {
            try
            {
                // The empty-name test runs first, so ContainsKey never sees a null key. Names such
                // as "DualShock 4 Controller", which have a default profile but no entry here,
                // return false.
                return !string.IsNullOrEmpty(controllerName) && 
                       Maps?.ContainsKey(controllerName) == true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Debug method that walks the mapping entries for a specific controller.
        /// </summary>
        public static void DebugPrintMapping(string controllerName)
        {
            // Same null-key guard as the lookups; a name that is not in Maps is skipped by
            // TryGetValue.
            if (string.IsNullOrEmpty(controllerName))
                return;
                
            if (Maps.TryGetValue(controllerName, out var map))
            {
                if (map.AxisMapString != null && map.AxisMapString.Length > 0)
                {
                    for (int i = 0; i < map.AxisMapString.Length; i++)
                    {
                    }
                }
                
                if (map.ButtonMapString != null && map.ButtonMapString.Length > 0)
                {
                    for (int i = 0; i < map.ButtonMapString.Length; i++)
                    {
                    }
                }
                
                if (map.SliderMapString != null && map.SliderMapString.Length > 0)
                {
                    for (int i = 0; i < map.SliderMapString.Length; i++)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Static field initializers run in textual order, so these map fields sit above Maps: Maps
        /// stores their references when it is built, and a field declared after it would be stored
        /// as null. In this DualSense table, axes 2 and 3 are the right stick, axis 1 is the left
        /// stick Y, and buttons 9 and 10 are L1 and R1, the indices MapPlayStation assigns.
        /// </summary>
        private static readonly JoystickMap DualSenseWirelessControllerMap = new JoystickMap(
            axisMapString: new[]
            {
                "Left Stick - X Axis",
                "Left Stick - Y Axis",
                "Right Stick - X Axis",
                "Right Stick - Y Axis",
                "L2 Trigger",
                "R2 Trigger"
            },
            buttonMapString: new[]
            {
                "Cross (╳)",
                "Circle (◯)",
                "Square (□)",
                "Triangle (△)",
                "Create Button",
                "PS Button",
                "Options Button",
                "Left Stick",
                "Right Stick",
                "L1 - Left Shoulder Button",
                "R1 - Right Shoulder Button",
                "DP - Up",
                "DP - Down",
                "DP - Left",
                "DP - Right",
                "Microphone Button",
                "Touchpad Button"
            },
            sliderMapString: null
        );

        /// <summary>
        /// Only the Series X name points at this table, so other Xbox names from
        /// DefaultControllerMappings get generic labels. Buttons 9 and 10 are the shoulder buttons
        /// that MapXbox assigns.
        /// </summary>
        private static readonly JoystickMap XboxSeriesXControllerMap = new JoystickMap(
            axisMapString: new[]
            {
                "Left Stick - X Axis",
                "Left Stick - Y Axis",
                "Right Stick - X Axis",
                "Right Stick - Y Axis",
                "Left Trigger (LT)",
                "Right Trigger (RT)"
            },
            buttonMapString: new[]
            {
                "A Button",
                "B Button",
                "X Button",
                "Y Button",
                "View Button",
                "XBOX Button",
                "Menu Button",
                "Left Stick",
                "Right Stick",
                "Left Shoulder Button",
                "Right Shoulder Button",
                "DP - Up",
                "DP - Down",
                "DP - Left",
                "DP - Right",
                "Xbox Button",
                "Share Button"
            },
            sliderMapString: null
        );

        /// <summary>
        /// Shared by both non-Professional X52 names; it has 7 axes and 34 buttons (0–33). Its
        /// button layout diverges from the Professional table from index 15 on, which puts the I
        /// Button at 29 here and at 30 there, matching MapX52.
        /// </summary>
        private static readonly JoystickMap X52JoystickMap = new JoystickMap(
            axisMapString: new[]
            {
                "X Axis - Joystick",
                "Y Axis - Joystick",
                "Throttle Axis - Throttle",
                "I-Knob - Throttle",
                "E-Knob - Throttle",
                "Z-Axis - Joystick",
                "Throttle Slider"
            },
            buttonMapString: new[]
            {
                "Trigger Soft",
                "Throttle Fire",
                "A Button Joystick",
                "B Button Joystick",
                "C Button Joystick",
                "Lower Trigger",
                "D Button Throttle",
                "E Button Throttle",
                "T1 - Up",
                "T2 - Down",
                "T3 - Up",
                "T4 - Down",
                "T5 - Up",
                "T6 - Down",
                "Trigger Hard",
                "Upper Hat Switch - Joystick - Up",
                "Upper Hat Switch - Joystick - Right",
                "Upper Hat Switch - Joystick - Down",
                "Upper Hat Switch - Joystick - Left",
                "Cursor Up - Throttle",
                "Cursor Right - Throttle",
                "Cursor Down - Throttle",
                "Cursor Left - Throttle",
                "Mode 1 Throttle",
                "Mode 2 Throttle",
                "Mode 3 Throttle",
                "MFD - Function Button",
                "MFD - Start/Stop Button",
                "MFD - Reset Button",
                "I Button Throttle",
                "Mouse Button - Throttle",
                "Throttle Wheel Push",
                "Throttle Wheel Down",
                "Throttle Wheel Up"
            },
            sliderMapString: null
        );

        /// <summary>
        /// Shared by both Professional X52 names; it has 39 buttons (0–38). Its axes match the
        /// non-Professional table, so MapX52 uses the same axis indices for both models.
        /// </summary>
        private static readonly JoystickMap X52ProfessionalJoystickMap = new JoystickMap(
            axisMapString: new[]
            {
                "X Axis - Joystick",
                "Y Axis - Joystick",
                "Throttle Axis - Throttle",
                "I-Knob - Throttle",
                "E-Knob - Throttle",
                "Z-Axis - Joystick",
                "Throttle Slider"
            },
            buttonMapString: new[]
            {
                "Trigger Soft",
                "Throttle Fire",
                "A Button Joystick",
                "B Button Joystick",
                "C Button Joystick",
                "Lower Trigger",
                "D Button Throttle",
                "E Button Throttle",
                "T1 Up",
                "T2 Down",
                "T3 Up",
                "T4 Down",
                "T5 Up",
                "T6 Down",
                "Trigger Hard",
                "Mouse Button - Throttle",
                "Throttle Wheel Down",
                "Throttle Wheel Up",
                "Throttle Wheel Push",
                "Upper Hat Switch - Joystick - Up",
                "Upper Hat Switch - Joystick - Right",
                "Upper Hat Switch - Joystick - Down",
                "Upper Hat Switch - Joystick - Left",
                "Cursor Up - Throttle",
                "Cursor Right - Throttle",
                "Cursor Down - Throttle",
                "Cursor Left - Throttle",
                "Mode 1 Throttle",
                "Mode 2 Throttle",
                "Mode 3 Throttle",
                "I-Button Throttle",
                "MFD Function - Scroll Push",
                "MFD Start/Stop",
                "MFD Reset",
                "MFD Function - Scroll Up",
                "MFD Function - Scroll Down",
                "MFD Select - Scroll Up",
                "MFD Select - Scroll Down",
                "MFD Select - Scroll Push"
            },
            sliderMapString: null
        );

        /// <summary>
        /// 8 axes and 51 button labels (0–50). Entries from index 15 on are placeholders such as
        /// "15-", which are returned as-is because they are non-empty. The slider table has five
        /// entries, and index 2 is labelled as the rudder Z axis.
        /// </summary>
        private static readonly JoystickMap ThrustmasterTFlightJoystickMap = new JoystickMap(
            axisMapString: new[]
            {
                "X Axis - Joystick",
                "Y Axis - Joystick",
                "Throttle Axis - Throttle",
                "Axis 3",
                "Axis 4",
                "Z Axis - Joystick",
                "Axis 6",
                "Forward Horizontal Axis - Throttle"
            },
            buttonMapString: new[]
            {
                "Main Trigger (1)",
                "Upper Center Thumb BTN (2)",
                "Index Finger Trigger (3)",
                "Upper Right Thumb BTN (4)",
                "THRTLE Thumb Top BTN (5)-X",
                "THRTLE Thumb MIDDLE BTN (6)-A",
                "THRTLE Thumb Bottom BTN (7)-B",
                "THRTLE Thumb Lowest BTN (8)-Y",
                "Front of THRTLE Upper-(B3)-(9)",
                "Front of THRTLE Lower-(B4)-(10)",
                "Lower Left Joystick Base BTN",
                "Lower Right Joystick Base BTN",
                "THRTLE Base Left (Prev BTN)-(13)",
                "THRTLE Base Right (Next BTN)-(14)",
                "THRTLE Base MID (B5 BTN)-(15)",
                "15-",
                "16-",
                "17-",
                "18-",
                "19-",
                "20-",
                "21-",
                "22-",
                "23-",
                "24-",
                "25-",
                "26-",
                "27-",
                "28-",
                "29-",
                "30-",
                "31-",
                "32-",
                "33-",
                "34-",
                "35-",
                "36-",
                "37-",
                "38-",
                "39-",
                "40-",
                "41-",
                "42-",
                "43-",
                "44-",
                "45-",
                "46-",
                "47-",
                "48-",
                "49-",
                "50-"
            },
            sliderMapString: new[]
            {
                "0-",
                "1-",
                "2-Rudder-Z Axis",
                "3-",
                "4-"
            }
        );

        /// <summary>
        /// Pedals with three axes and no buttons: the empty button array makes every button lookup
        /// return "Button N", and the omitted slider argument becomes an empty array.
        /// </summary>
        private static readonly JoystickMap SaitekProFlightRudderPedalsMap = new JoystickMap(
            axisMapString: new[]
            {
                "Left Brake",
                "Right Brake",
                "Rudder Pedal Axis"
            },
            buttonMapString: new string[]
            {}
        );

        /// <summary>
        /// Same shape as the Saitek pedals, but the brakes are in the opposite order: index 0 is
        /// the right brake here and the left brake there.
        /// </summary>
        private static readonly JoystickMap ThrustmasterTRudderMap = new JoystickMap(
            axisMapString: new[]
            {
                "Right Brake",
                "Left Brake",
                "Rudder Pedal Axis"
            },
            buttonMapString: new string[]
            {}
        );

        /// <summary>
        /// X-56 stick: 5 axes and 21 buttons; index 0 is the trigger that MapX56Stick assigns, and
        /// each hat direction has its own button index.
        /// </summary>
        private static readonly JoystickMap X56RhinoStickMap = new JoystickMap(
            axisMapString: new[]
            {
                "X Axis - Joystick",
                "Y Axis - Joystick",
                "Mini Stick X - Joystick",
                "Mini Stick Y - Joystick",
                "Z Axis - Joystick"
            },
            buttonMapString: new[]
            {
                "Trigger - Joystick",
                "A Button - Joystick",
                "B Button - Joystick",
                "Mini Stick Click - Joystick",
                "D Button - Joystick",
                "Pinky Lever - Joystick",
                "Upper Hat Switch - Joystick - Up",
                "Upper Hat Switch - Joystick - Right",
                "Upper Hat Switch - Joystick - Down",
                "Upper Hat Switch - Joystick - Left",
                "Lower Hat Switch - Joystick - Up",
                "Lower Hat Switch - Joystick - Right",
                "Lower Hat Switch - Joystick - Down",
                "Lower Hat Switch - Joystick - Left",
                "Mode 1 - Joystick",
                "Mode 2 - Joystick",
                "Mode 3 - Joystick",
                "POV Hat - Joystick - Up",
                "POV Hat - Joystick - Right",
                "POV Hat - Joystick - Down",
                "POV Hat - Joystick - Left"
            },
            sliderMapString: null
        );

        /// <summary>
        /// X-56 throttle: 8 axes and 36 buttons. Axes 1, 2 and 5 and button 2 are the right
        /// throttle, Rotary 1, Rotary 2 and the G button that MapX56Throttle assigns. Each hat and
        /// toggle position takes its own button index.
        /// </summary>
        private static readonly JoystickMap X56RhinoThrottleMap = new JoystickMap(
            axisMapString: new[]
            {
                "Left Throttle - Throttle",
                "Right Throttle - Throttle",
                "Rotary 1 - Throttle",
                "Mini Stick X - Throttle",
                "Mini Stick Y - Throttle",
                "Rotary 2 - Throttle",
                "Rotary 3 - Throttle",
                "Rotary 4 - Throttle"
            },
            buttonMapString: new[]
            {
                "E Button - Throttle",
                "F Button - Throttle",
                "G Button - Throttle",
                "I Button - Throttle",
                "H Button - Throttle",
                "SW1 - Throttle",
                "SW2 - Throttle",
                "SW3 - Throttle",
                "SW4 - Throttle",
                "SW5 - Throttle",
                "SW6 - Throttle",
                "TGL 1 - Up",
                "TGL 1 - Down",
                "TGL 2 - Up",
                "TGL 2 - Down",
                "TGL 3 - Up",
                "TGL 3 - Down",
                "TGL 4 - Up",
                "TGL 4 - Down",
                "Upper Hat Switch - Throttle - Up",
                "Upper Hat Switch - Throttle - Right",
                "Upper Hat Switch - Throttle - Down",
                "Upper Hat Switch - Throttle - Left",
                "Lower Hat Switch - Throttle - Up",
                "Lower Hat Switch - Throttle - Right",
                "Lower Hat Switch - Throttle - Down",
                "Lower Hat Switch - Throttle - Left",
                "Pinky Rocker - Up",
                "Pinky Rocker - Down",
                "Scroll Wheel - Forward",
                "Scroll Wheel - Back",
                "Mini Stick Click - Throttle",
                "Slider - Throttle",
                "Mode 1 - Throttle",
                "Mode 2 - Throttle",
                "Mode 3 - Throttle"
            },
            sliderMapString: null
        );

        /// <summary>
        /// Dictionary mapping controller names to their joystick maps.
        /// </summary>
        public static readonly Dictionary<string, JoystickMap> Maps = new()
        {
            // PlayStation DualSense
            ["DualSense Wireless Controller"] = DualSenseWirelessControllerMap,

            // Xbox
            ["Xbox Series X Controller"] = XboxSeriesXControllerMap,

            // X52 System
            ["Logitech X52 H.O.T.A.S."] = X52JoystickMap,
            ["Logitech X52 Professional H.O.T.A.S."] = X52ProfessionalJoystickMap,
            ["Saitek X52 Flight Control System"] = X52JoystickMap,
            ["Saitek X52 Professional Flight Control System"] = X52ProfessionalJoystickMap,

            // T.Flight Hotas One
            ["Thrustmaster T.Flight Hotas One"] = ThrustmasterTFlightJoystickMap,

            // X56 Rhino System
            ["Mad Catz Saitek Pro Flight X-56 Rhino Stick"] = X56RhinoStickMap,
            ["Mad Catz Saitek Pro Flight X-56 Rhino Throttle"] = X56RhinoThrottleMap,

            // Rudder Pedals / T-Rudder
            ["Saitek Pro Flight Rudder Pedals"] = SaitekProFlightRudderPedalsMap,
            ["Thrustmaster T-Rudder"] = ThrustmasterTRudderMap
        };
    }
}
