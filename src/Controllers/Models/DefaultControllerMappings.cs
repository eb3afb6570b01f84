/*
 * Default controller profiles and the fixed input assignments behind them. Each DefaultProfile
 * lists the exact device names it covers, and GetCompatibleProfile finds the profile for a single
 * name. ApplyProfile walks the manager's connected controllers and hands each name-matched one to
 * ApplyMappings. ApplyMappings switches on the same name to pick a device-specific Map method. The
 * Map methods find axes and buttons by their Index property and write MappedAction, and for some
 * axes IsInverted, directly onto those objects, so the controllers are changed in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuadeLia.Controllers.Services;

namespace QuadeLia.Controllers.Models
{
    /// <summary>
    /// Default controller mappings for supported controller types.
    /// </summary>
    public static class DefaultControllerMappings
    {
        /// <summary>
        /// A named profile shell: it holds only the device names it recognizes and a description,
        /// not the assignments themselves, which the Map methods below choose by controller name.
        /// </summary>
        public class DefaultProfile : System.ComponentModel.INotifyPropertyChanged
        {
            /// <summary>
            /// Generated once per instance at construction and never set from outside, so two
            /// profiles built with identical arguments still get different Ids, and the Ids are not
            /// stable across runs.
            /// </summary>
            public Guid Id { get; } = Guid.NewGuid();
            public string Name { get; set; }
            public List<string> RecognizedNames { get; set; } = new List<string>();
            public string Description { get; set; }

            public DefaultProfile(string name, List<string> recognizedNames, string description = "")
            {
                Name = name;
                // A null list becomes an empty one, so a profile built here can be searched with
                // Contains and simply matches no controller.
                RecognizedNames = recognizedNames ?? new List<string>();
                Description = description;
            }

            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
            protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
        /// <summary>
        /// Controller device name constants.
        /// </summary>
        public const string LogitechX52String = "Logitech X52 H.O.T.A.S.";
        /// <summary>
        /// These constants are the exact, case-sensitive device names that the profile lists and
        /// the ApplyMappings switch compare against. A device whose reported name differs by even
        /// one character matches no profile and gets no mapping.
        /// </summary>
        public const string SaitekX52String = "Saitek X52 Flight Control System";
        public const string LogitechX52ProString = "Logitech X52 Professional H.O.T.A.S.";
        public const string SaitekX52ProString = "Saitek X52 Professional Flight Control System";
        public const string TFlightHotasString = "Thrustmaster T.Flight Hotas One";
        public const string X56RhinoStickString = "Mad Catz Saitek Pro Flight X-56 Rhino Stick";
        public const string X56RhinoThrottleString = "Mad Catz Saitek Pro Flight X-56 Rhino Throttle";
        public const string PlayStationDualSenseString = "DualSense Wireless Controller";
        public const string PlayStationDualShock4String = "DualShock 4 Controller";
        public const string PlayStationWirelessControllerString = "Wireless Controller";
        /// <summary>
        /// Plain "Controller" is a generic name: any device reporting exactly this string is
        /// treated as an Xbox pad by both the Xbox profile and MapXbox.
        /// </summary>
        public const string XboxControllerConnectedString = "Controller";
        public const string XboxSeriesXControllerString = "Xbox Series X Controller";
        public const string XboxWirelessControllerString = "Xbox Wireless Controller";
        public const string XboxOneControllerString = "Xbox One Controller";
        public const string Xbox360ControllerString = "Xbox 360 Controller";

        /// <summary>
        /// All default profile shells with recognized names and metadata.
        /// </summary>
        public static readonly List<DefaultProfile> AllProfiles = new List<DefaultProfile>
        {
            new DefaultProfile(
                name: "X52 - Default",
                recognizedNames: new List<string>
                {
                    LogitechX52String,
                    SaitekX52String,
                    LogitechX52ProString,
                    SaitekX52ProString
                },
                description: "Optimized for Logitech and Saitek X52 HOTAS systems"
            ),
            new DefaultProfile(
                name: "T.Flight HOTAS - Default",
                recognizedNames: new List<string>
                {
                    TFlightHotasString
                },
                description: "Optimized for Thrustmaster T.Flight HOTAS One"
            ),
            new DefaultProfile(
                name: "X56 Rhino - Default",
                recognizedNames: new List<string>
                {
                    "Mad Catz Saitek Pro Flight X-56 Rhino Stick",
                    "Mad Catz Saitek Pro Flight X-56 Rhino Throttle"
                },
                description: "Optimized for Logitech X56 Rhino HOTAS (stick + throttle)"
            ),
            new DefaultProfile(
                name: "PlayStation Gamepad - Default",
                recognizedNames: new List<string>
                {
                    PlayStationDualSenseString,
                    PlayStationDualShock4String,
                    PlayStationWirelessControllerString
                },
                description: "Optimized for PlayStation DualSense and DualShock controllers"
            ),
            new DefaultProfile(
                name: "Xbox Gamepad - Default",
                recognizedNames: new List<string>
                {
                    XboxControllerConnectedString,
                    XboxSeriesXControllerString,
                    XboxWirelessControllerString,
                    XboxOneControllerString,
                    Xbox360ControllerString
                },
                description: "Optimized for Xbox controllers"
            )
        };

        /// <summary>
        /// Apply a profile's mappings to any connected controller that matches.
        /// </summary>
        public static void ApplyProfile(DefaultProfile profile, ControllerManager controllerManager)
        {
            // The profile's names only decide which controllers are touched. The mapping itself is
            // picked by ApplyMappings from the controller's own name, so a profile covering
            // several models, such as the X52 one, still gives each model its own button indices.
            // An empty Controllers collection changes nothing.
            foreach (var controller in controllerManager.Controllers)
            {
                // List.Contains compares strings with ordinal, case-sensitive equality.
                if (profile.RecognizedNames.Contains(controller.Name))
                {
                    // Only the inputs at the indices a Map method names are written; assignments
                    // on other inputs stay as they were, and running this again rewrites the same
                    // values.
                    ApplyMappings(controller);
                }
            }
        }

        /// <summary>
        /// Apply mappings to a controller based on its type.
        /// </summary>
        public static void ApplyMappings(ControllerInput controller)
        {
            // There is no default case, so a name outside these cases, including null, leaves the
            // controller's axes and buttons unchanged.
            switch (controller.Name)
            {
                // The four X52 variants share one method, which tells Professional models apart by
                // name because their left DLT button index differs.
                case LogitechX52String:
                case SaitekX52String:
                case LogitechX52ProString:
                case SaitekX52ProString:
                    MapX52(controller);
                    break;
                // The X-56 stick and throttle report as separate devices with separate names, so
                // each half gets its own method while one profile covers both.
                case X56RhinoStickString:
                    MapX56Stick(controller);
                    break;
                case X56RhinoThrottleString:
                    MapX56Throttle(controller);
                    break;
                case TFlightHotasString:
                    MapTFlight(controller);
                    break;
                case PlayStationDualSenseString:
                case PlayStationDualShock4String:
                case PlayStationWirelessControllerString:
                    MapPlayStation(controller);
                    break;
                case XboxControllerConnectedString:
                case XboxSeriesXControllerString:
                case XboxWirelessControllerString:
                case XboxOneControllerString:
                case Xbox360ControllerString:
                    MapXbox(controller);
                    break;
            }
        }

        /// <summary>
        /// Determine which default profile matches a controller name, if any.
        /// </summary>
        public static DefaultProfile? GetCompatibleProfile(string controllerName)
        {
            // Returns the first profile, in AllProfiles order, whose list contains the exact name,
            // or null when none does. No name appears in two profiles' lists, so order does not
            // currently decide the result. For example, "Wireless Controller" yields the
            // PlayStation profile.
            return AllProfiles.FirstOrDefault(profile =>
                profile.RecognizedNames.Contains(controllerName));
        }
        /// <summary>
        /// Indices here are the Index property of each axis or button, not positions in the
        /// collections, and any index the device does not expose is skipped without error. Per the
        /// X52 tables in JoystickMaps, axis 2 is the throttle, axis 3 the I-Knob and axis 4 the
        /// E-Knob.
        /// </summary>
        private static void MapX52(ControllerInput controller)
        {
            var axis0 = controller.Axes.FirstOrDefault(a => a.Index == 0);
            if (axis0 != null)
            {
                axis0.MappedAction = ControllerAction.MainPointerX;
            }
            
            var axis1 = controller.Axes.FirstOrDefault(a => a.Index == 1);
            if (axis1 != null)
            {
                axis1.MappedAction = ControllerAction.MainPointerY;
                axis1.IsInverted = true;
            }
            
            var axis2 = controller.Axes.FirstOrDefault(a => a.Index == 2);
            if (axis2 != null)
            {
                axis2.MappedAction = ControllerAction.VerticalPointer;
                axis2.IsInverted = true;
            }
            
            var axis4 = controller.Axes.FirstOrDefault(a => a.Index == 4);
            if (axis4 != null)
            {
                axis4.MappedAction = ControllerAction.FuelControl;
            }
            
            var axis3 = controller.Axes.FirstOrDefault(a => a.Index == 3);
            if (axis3 != null)
            {
                axis3.MappedAction = ControllerAction.PowerControl;
            }
            
            // DLT Left: Professional uses 30, others use 29
            var leftButtonIndex = controller.Name.Contains("Professional") ? 30 : 29;
            // Example: "Saitek X52 Professional Flight Control System" contains "Professional", so
            // index 30 is used, while "Logitech X52 H.O.T.A.S." does not, so it uses 29. Both
            // indices carry the I Button label in the matching JoystickMaps tables. The Contains
            // check is case-sensitive.
            var leftButton = controller.Buttons.FirstOrDefault(b => b.Index == leftButtonIndex);
            if (leftButton != null)
            {
                leftButton.MappedAction = ControllerAction.DLTLeftAndClutchReset;
            }
            
            // Index 14 is the same on both X52 models; JoystickMaps labels it "Trigger Hard".
            var rightButton = controller.Buttons.FirstOrDefault(b => b.Index == 14);
            if (rightButton != null)
            {
                rightButton.MappedAction = ControllerAction.DLTRightButton;
            }
        }

        /// <summary>
        /// Stick half of the X-56: the main stick drives pointer X and Y, and the trigger (button
        /// 0) acts as the DLT right button. Vertical, fuel, power and the left DLT button come from
        /// the throttle half.
        /// </summary>
        private static void MapX56Stick(ControllerInput controller)
        {
            var axis0 = controller.Axes.FirstOrDefault(a => a.Index == 0);
            if (axis0 != null)
            {
                axis0.MappedAction = ControllerAction.MainPointerX;
            }
            
            var axis1 = controller.Axes.FirstOrDefault(a => a.Index == 1);
            if (axis1 != null)
            {
                axis1.MappedAction = ControllerAction.MainPointerY;
                axis1.IsInverted = true;
            }
            
            var rightButton = controller.Buttons.FirstOrDefault(b => b.Index == 0);
            if (rightButton != null)
            {
                rightButton.MappedAction = ControllerAction.DLTRightButton;
            }
        }

        /// <summary>
        /// Throttle half of the X-56. Per JoystickMaps, axis 1 is the right throttle, axis 2 is
        /// Rotary 1, axis 5 is Rotary 2 and button 2 is the G button. Axis 0, the left throttle,
        /// gets no assignment here.
        /// </summary>
        private static void MapX56Throttle(ControllerInput controller)
        {
            var axis1 = controller.Axes.FirstOrDefault(a => a.Index == 1);
            if (axis1 != null)
            {
                axis1.MappedAction = ControllerAction.VerticalPointer;
                axis1.IsInverted = true;
            }
            
            var axis2 = controller.Axes.FirstOrDefault(a => a.Index == 2);
            if (axis2 != null)
            {
                axis2.MappedAction = ControllerAction.FuelControl;
            }
            
            var powerAxis = controller.Axes.FirstOrDefault(a => a.Index == 5);
            if (powerAxis != null)
            {
                powerAxis.MappedAction = ControllerAction.PowerControl;
            }
            
            var leftButton = controller.Buttons.FirstOrDefault(b => b.Index == 2);
            if (leftButton != null)
            {
                leftButton.MappedAction = ControllerAction.DLTLeftAndClutchReset;
            }
        }

        /// <summary>
        /// The T.Flight gets power and fuel from increase/decrease button pairs rather than axes.
        /// Its JoystickMaps labels are 1-based in parentheses, so button index 4 is "(5)", index 8
        /// is "(9)" and index 0 is the "(1)" main trigger.
        /// </summary>
        private static void MapTFlight(ControllerInput controller)
        {
            var axis0 = controller.Axes.FirstOrDefault(a => a.Index == 0);
            if (axis0 != null)
            {
                axis0.MappedAction = ControllerAction.MainPointerX;
            }
            
            var axis1 = controller.Axes.FirstOrDefault(a => a.Index == 1);
            if (axis1 != null)
            {
                axis1.MappedAction = ControllerAction.MainPointerY;
                axis1.IsInverted = true;
            }
            
            var axis2 = controller.Axes.FirstOrDefault(a => a.Index == 2);
            if (axis2 != null)
            {
                axis2.MappedAction = ControllerAction.VerticalPointer;
                axis2.IsInverted = true;
            }
            
            var button4 = controller.Buttons.FirstOrDefault(b => b.Index == 4);
            if (button4 != null)
            {
                button4.MappedAction = ControllerAction.PowerControlIncrease;
            }
            
            var button5 = controller.Buttons.FirstOrDefault(b => b.Index == 5);
            if (button5 != null)
            {
                button5.MappedAction = ControllerAction.PowerControlDecrease;
            }
            
            var button8 = controller.Buttons.FirstOrDefault(b => b.Index == 8);
            if (button8 != null)
            {
                button8.MappedAction = ControllerAction.FuelControlIncrease;
            }
            
            var button9 = controller.Buttons.FirstOrDefault(b => b.Index == 9);
            if (button9 != null)
            {
                button9.MappedAction = ControllerAction.FuelControlDecrease;
            }
            
            var leftButton = controller.Buttons.FirstOrDefault(b => b.Index == 6);
            if (leftButton != null)
            {
                leftButton.MappedAction = ControllerAction.DLTLeftAndClutchReset;
            }
            
            var rightButton = controller.Buttons.FirstOrDefault(b => b.Index == 0);
            if (rightButton != null)
            {
                rightButton.MappedAction = ControllerAction.DLTRightButton;
            }
        }

        /// <summary>
        /// The right stick (axes 2 and 3) drives the main pointer, the left stick's Y axis (axis 1)
        /// drives the vertical pointer, and L1/R1 (buttons 9 and 10 in the DualSense table) act as
        /// the DLT buttons. Gamepads use DLTLeftButton rather than the flight sticks'
        /// DLTLeftAndClutchReset, and they get no fuel or power assignment.
        /// </summary>
        private static void MapPlayStation(ControllerInput controller)
        {
            var axis2 = controller.Axes.FirstOrDefault(a => a.Index == 2);
            if (axis2 != null)
            {
                axis2.MappedAction = ControllerAction.MainPointerX;
            }
            
            var axis3 = controller.Axes.FirstOrDefault(a => a.Index == 3);
            if (axis3 != null)
            {
                axis3.MappedAction = ControllerAction.MainPointerY;
                axis3.IsInverted = true;
            }
            
            var axis1 = controller.Axes.FirstOrDefault(a => a.Index == 1);
            if (axis1 != null)
            {
                axis1.MappedAction = ControllerAction.VerticalPointer;
                axis1.IsInverted = true;
            }
            
            var leftButton = controller.Buttons.FirstOrDefault(b => b.Index == 9);
            if (leftButton != null)
            {
                leftButton.MappedAction = ControllerAction.DLTLeftButton;
            }
            
            var rightButton = controller.Buttons.FirstOrDefault(b => b.Index == 10);
            if (rightButton != null)
            {
                rightButton.MappedAction = ControllerAction.DLTRightButton;
            }
        }

        /// <summary>
        /// Uses the same indices and actions as MapPlayStation for every Xbox name in the switch;
        /// in the Xbox Series X table in JoystickMaps, 9 and 10 are the shoulder buttons.
        /// </summary>
        private static void MapXbox(ControllerInput controller)
        {
            var axis2 = controller.Axes.FirstOrDefault(a => a.Index == 2);
            if (axis2 != null)
            {
                axis2.MappedAction = ControllerAction.MainPointerX;
            }
            var axis3 = controller.Axes.FirstOrDefault(a => a.Index == 3);
            if (axis3 != null)
            {
                axis3.MappedAction = ControllerAction.MainPointerY;
                axis3.IsInverted = true;
            }
            var axis1 = controller.Axes.FirstOrDefault(a => a.Index == 1);
            if (axis1 != null)
            {
                axis1.MappedAction = ControllerAction.VerticalPointer;
                axis1.IsInverted = true;
            }
            var leftButton = controller.Buttons.FirstOrDefault(b => b.Index == 9);
            if (leftButton != null)
            {
                leftButton.MappedAction = ControllerAction.DLTLeftButton;
            }
            var rightButton = controller.Buttons.FirstOrDefault(b => b.Index == 10);
            if (rightButton != null)
            {
                rightButton.MappedAction = ControllerAction.DLTRightButton;
            }
        }
    }
}
