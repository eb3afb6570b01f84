using System;
using Microsoft.UI.Xaml;

namespace QuadeLia.Views.Tests.PBM.ControllerMapping
{
    /// <summary>
    /// Manages Controller Mapping window lifecycle
    /// Tracks window instance and prevents stale references
    /// </summary>
    public static class ControllerWindowManager
    {
        /// <summary>
        /// Only one window is tracked; registering another replaces the reference without closing
        /// the first.
        /// </summary>
        private static ControllerMappingWindow? _activeWindow;
        
        /// <summary>
        /// Register a newly created window
        /// </summary>
        public static void RegisterWindow(ControllerMappingWindow window)
        {
            if (window == null)
            {
                // A null window leaves any current registration untouched.
                return;
            }
            
            _activeWindow = window;
        }
        
        /// <summary>
        /// Clear the active window reference
        /// </summary>
        public static void ClearWindow()
        {
            _activeWindow = null;
        }

        /// <summary>
        /// Explicitly close the active Controller Mapping window if one exists
        /// </summary>
        public static void CloseActiveWindow()
        {
            if (_activeWindow != null)
            {
                // The reference is cleared whether or not Close throws, so IsWindowOpen reports
                // false afterwards either way.
                try
                {
                    _activeWindow.Close();
                    _activeWindow = null;
                }
                catch (Exception)
                {
                    // A failed close is swallowed; callers get no signal that the window may still
                    // be on screen.
                    _activeWindow = null;
                }
            }
        }
        
        /// <summary>
        /// Check if a window is registered (for external checks)
        /// </summary>
        public static bool IsWindowOpen => _activeWindow != null;
        
        /// <summary>
        /// Get the instance for accessing window state (like bound profile)
        /// </summary>
        public static ControllerMappingWindow? ActiveWindow => _activeWindow;
    }
}
