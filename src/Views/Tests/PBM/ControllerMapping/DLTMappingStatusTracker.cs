using QuadeLia.Controllers.Models;
using QuadeLia.Controllers.Services;

namespace QuadeLia.Views.Tests.PBM.ControllerMapping
{
    /// <summary>
    /// Tracks DLT mapping status across controller mapping UI
    /// </summary>
    public class DLTMappingStatusTracker
    {
        /// <summary>
        /// Checks if DLT left button is mapped
        /// </summary>
        public bool IsDLTLeftButtonMapped { get; private set; }

        /// <summary>
        /// Checks if DLT right button is mapped
        /// </summary>
        public bool IsDLTRightButtonMapped { get; private set; }

        /// <summary>
        /// Checks if DLT left button is currently pressed
        /// </summary>
        public bool IsDLTLeftButtonPressed { get; private set; }

        /// <summary>
        /// Checks if DLT right button is currently pressed
        /// </summary>
        public bool IsDLTRightButtonPressed { get; private set; }

        /// <summary>
        /// Gets overall mapping completion status
        /// </summary>
        public bool IsProfileComplete => IsDLTLeftButtonMapped && IsDLTRightButtonMapped;

        /// <summary>
        /// Updates button state from controller input
        /// </summary>
        public void UpdateFromController(ControllerManager controllerManager)
        {
            // Reset state
            IsDLTLeftButtonMapped = false;
            // All four flags are cleared first so a button unmapped since the last call stops
            // counting as mapped.
            IsDLTRightButtonMapped = false;
            IsDLTLeftButtonPressed = false;
            IsDLTRightButtonPressed = false;

            // Check all devices for mapped buttons
            foreach (var device in controllerManager.Controllers)
            {
                // Each combined clutch-reset action also counts as mapping its side, so either
                // variant satisfies completion.
                foreach (var button in device.Buttons)
                {
                    // Check for DLT button mappings
                    if (button.MappedAction == ControllerAction.DLTLeftButton ||
                        button.MappedAction == ControllerAction.DLTLeftAndClutchReset)
                    {
                        IsDLTLeftButtonMapped = true;
                        // When several buttons map to one side, the last one visited wins, so the
                        // pressed state reflects only that button.
                        IsDLTLeftButtonPressed = button.Pressed;
                    }
                    else if (button.MappedAction == ControllerAction.DLTRightButton ||
                             button.MappedAction == ControllerAction.DLTRightAndClutchReset)
                    {
                        IsDLTRightButtonMapped = true;
                        IsDLTRightButtonPressed = button.Pressed;
                    }
                }
            }
        }

        /// <summary>
        /// Updates button state from controller profile
        /// </summary>
        public void UpdateFromProfile(ControllerProfile profile)
        {
            // Reset state
            IsDLTLeftButtonMapped = false;
            // Pressed flags are left untouched because a stored profile carries no live button
            // state.
            IsDLTRightButtonMapped = false;

            // A null profile leaves both sides unmapped, so IsProfileComplete reports false.
            if (profile == null)
                return;

            // Check all controller devices in the profile
            foreach (var device in profile.ControllerSettings)
            {
                foreach (var button in device.Buttons)
                {
                    // Check for DLT button mappings
                    if (button.MappedAction == ControllerAction.DLTLeftButton ||
                        button.MappedAction == ControllerAction.DLTLeftAndClutchReset)
                    {
                        IsDLTLeftButtonMapped = true;
                    }
                    else if (button.MappedAction == ControllerAction.DLTRightButton ||
                             button.MappedAction == ControllerAction.DLTRightAndClutchReset)
                    {
                        IsDLTRightButtonMapped = true;
                    }
                }
            }
        }
    }
}
