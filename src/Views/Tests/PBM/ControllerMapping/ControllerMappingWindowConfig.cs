using System;
using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using WinRT.Interop;
using Microsoft.UI.Xaml;
using Windows.Graphics;

namespace QuadeLia.Views.Tests.PBM.ControllerMapping
{
    /// <summary>
    /// Configuration class for Controller Mapping Window size constraints
    /// Provides easy customization of minimum and default window dimensions
    /// </summary>
    public static class ControllerMappingWindowConfig
    {
        /// <summary>
        /// Minimum width for the Controller Mapping Window
        /// Enhanced for better DLT mapping workflow - prevents squished layouts
        /// </summary>
        public static int MinWidth { get; set; } = 900;

        /// <summary>
        /// Minimum height for the Controller Mapping Window
        /// Enhanced to accommodate comfortable DLT mapping controls
        /// </summary>
        public static int MinHeight { get; set; } = 700;

        /// <summary>
        /// Default width when window is first opened
        /// Optimized for DLT mapping visibility and workflow
        /// </summary>
        public static int DefaultWidth { get; set; } = 1100;

        /// <summary>
        /// Default height when window is first opened
        /// Enhanced for better profile list and details panel spacing
        /// </summary>
        public static int DefaultHeight { get; set; } = 800;

        /// <summary>
        /// Reset all values to their defaults
        /// </summary>
        public static void ResetToDefaults()
        {
            MinWidth = 900;
            MinHeight = 700;
            DefaultWidth = 1100;
            DefaultHeight = 800;
        }

        /// <summary>
        /// Configure for a compact window layout (good for smaller screens)
        /// </summary>
        public static void SetCompactMode()
        {
            // This preset raises the minimum width above the one in ResetToDefaults even though it
            // is named compact.
            MinWidth = 1000;
            MinHeight = 700;
            DefaultWidth = 1100;
            DefaultHeight = 750;
        }

        /// <summary>
        /// Configure for an expanded window layout (takes more screen space)
        /// Recommended for optimal DLT mapping experience
        /// </summary>
        public static void SetExpandedMode()
        {
            MinWidth = 1400;
            MinHeight = 900;
            DefaultWidth = 1600;
            DefaultHeight = 1000;
        }

        /// <summary>
        /// Configure for ultra-wide monitors (maximum DLT mapping space)
        /// </summary>
        public static void SetUltraWideMode()
        {
            MinWidth = 1600;
            MinHeight = 700;
            DefaultWidth = 1800;
            DefaultHeight = 800;
        }

        /// <summary>
        /// Custom configuration method for precise control
        /// Ensures minimum sizes are reasonable for DLT mapping
        /// </summary>
        public static void SetCustomDimensions(int minWidth, int minHeight, int defaultWidth, int defaultHeight)
        {
            // Values below the floor are raised to it: 700 becomes 800 wide, 500 becomes 600 high.
            MinWidth = minWidth >= 800 ? minWidth : 800;    // Enforce reasonable minimum
            MinHeight = minHeight >= 600 ? minHeight : 600; // Enforce reasonable minimum
            // Compared against the already clamped minimum; defaultWidth 850 with minWidth 700
            // gives MinWidth 800 and keeps 850, while 750 becomes 900.
            DefaultWidth = defaultWidth >= MinWidth ? defaultWidth : MinWidth + 100;
            DefaultHeight = defaultHeight >= MinHeight ? defaultHeight : MinHeight + 100;
        }

        /// <summary>
        /// Configure for the current display (uses the default values)
        /// </summary>
        public static void AutoConfigureForDisplay()
        {
            // Currently equivalent to ResetToDefaults; the display itself is not inspected.
            ResetToDefaults();
        }
    }

    /// <summary>
    /// Helper class to configure Controller Mapping Window size constraints
    /// </summary>
    public static class ControllerMappingWindowSizeHelper
    {
        /// <summary>
        /// -1 marks "nothing saved yet" and matches the value the settings service is compared
        /// against when it has no stored size.
        /// </summary>
        private static int lastSavedWidth = -1;
        private static int lastSavedHeight = -1;
        private static Window? currentWindow;
        private static AppWindow? currentAppWindow;
        private static Services.UserSettingsService? settingsService;

        /// <summary>
        /// Configure window with settings persistence
        /// </summary>
        public static void ConfigureWindowSize(Window window)
        {
            // Only one window is tracked at a time; a second call replaces the stored window and
            // app window references.
            if (window == null) return;

            currentWindow = window;

            // Initialize settings service if needed
            if (settingsService == null)
            {
                settingsService = new Services.UserSettingsService();
            }

            IntPtr hWnd = WindowNative.GetWindowHandle(window);
            var windowId = Win32Interop.GetWindowIdFromWindow(hWnd);
            var appWindow = AppWindow.GetFromWindowId(windowId);

            // Without an AppWindow no size, position or minimum is applied.
            if (appWindow == null) return;

            currentAppWindow = appWindow;

            // Load saved dimensions from settings
            int savedWidth = settingsService.LoadControllerMappingWindowWidth();
            int savedHeight = settingsService.LoadControllerMappingWindowHeight();

            // Use saved dimensions if they exist, otherwise use defaults
            if (savedWidth != -1 && savedHeight != -1)
            {
                // Enforce minimums even when restoring saved dimensions
                savedWidth = Math.Max(savedWidth, MinimumWidth);
                // Minimums are read at call time, so a preset applied after the size was saved
                // still takes effect on the next open.
                savedHeight = Math.Max(savedHeight, MinimumHeight);
            }
            else
            {
                savedWidth = DefaultWidth;
                savedHeight = DefaultHeight;
            }

            // Resize window
            appWindow.Resize(new SizeInt32(savedWidth, savedHeight));
            // Recording the applied size stops the resize below from being saved back as a user
            // change.
            lastSavedWidth = savedWidth;
            lastSavedHeight = savedHeight;

            // Center window on screen
            var displayArea = DisplayArea.GetFromWindowId(appWindow.Id, DisplayAreaFallback.Primary);
            if (displayArea != null)
            {
                // Center based on saved/default size
                int x = (displayArea.WorkArea.Width - savedWidth) / 2;
                // Offsets are relative to the work area's origin, not added to it; an 1100-wide
                // window in a 1920-wide work area gets x = 410. A window larger than the work area
                // gets a negative offset.
                int y = (displayArea.WorkArea.Height - savedHeight) / 2;
                appWindow.Move(new Windows.Graphics.PointInt32 { X = x, Y = y });
            }

            // Configure window presenter for better resizing behavior
            var presenter = appWindow.Presenter as OverlappedPresenter;
            if (presenter != null)
            {
                // Allow full resize options
                presenter.SetBorderAndTitleBar(true, true);
                // Resizing must stay enabled or the user could never reach sizes the minimum check
                // below governs.
                presenter.IsResizable = true;
                presenter.IsMinimizable = true;
                presenter.IsMaximizable = true;
            }

            // Register for window size changes to save dimensions
            appWindow.Changed += OnAppWindowChanged;

            // Enforce the minimum window size by subclassing the WndProc
            if (hWnd == subclassedHwnd) return;
            subclassedHwnd = hWnd;
            newWndProc = new WndProc((hwnd, msg, wParam, lParam) =>
            {
                // The message is handled by the window itself, so dragging below the minimum is
                // stopped by the system instead of being corrected afterwards.
                const int WM_GETMINMAXINFO = 0x0024;

                if (msg == WM_GETMINMAXINFO)
                {
                    // Set minimum tracking size
                    MINMAXINFO mmi = Marshal.PtrToStructure<MINMAXINFO>(lParam);

                    // Use the configured minimum sizes
                    mmi.ptMinTrackSize.X = MinimumWidth;
                    mmi.ptMinTrackSize.Y = MinimumHeight;

                    // Apply the changes back to the struct
                    Marshal.StructureToPtr(mmi, lParam, false);
                    // Zero tells the system the message was handled; other messages must reach the
                    // original procedure.
                    return IntPtr.Zero;
                }

                return CallWindowProc(originalWndProc, hwnd, msg, wParam, lParam);
            });

            // The delegate is kept in a static field so the garbage collector does not collect it
            // while native code still calls through this pointer.
            IntPtr newWndProcPtr = Marshal.GetFunctionPointerForDelegate(newWndProc);
            // Installed once per window; configuring the same window again keeps the procedure
            // installed by the first call.
            originalWndProc = SetWindowLongPtr(hWnd, GWLP_WNDPROC, newWndProcPtr);
        }

        /// <summary>
        /// Handle window size changes to save dimensions
        /// </summary>
        private static void OnAppWindowChanged(AppWindow sender, AppWindowChangedEventArgs args)
        {
            // Only save on size change when window is in normal state (not maximized/minimized)
            if (args.DidSizeChange && currentAppWindow != null && currentWindow != null)
            {
                var presenter = currentAppWindow.Presenter as OverlappedPresenter;
                // Maximized or minimized sizes are skipped so the remembered size stays the one
                // the user dragged to.
                if (presenter != null && presenter.State == OverlappedPresenterState.Restored)
                {
                    var currentSize = currentAppWindow.Size;

                    // Only save if size actually changed
                    if (currentSize.Width != lastSavedWidth || currentSize.Height != lastSavedHeight)
                    {
                        if (settingsService != null)
                        {
                            settingsService.SaveControllerMappingWindowSize(currentSize.Width, currentSize.Height);
                            lastSavedWidth = currentSize.Width;
                            lastSavedHeight = currentSize.Height;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Save current window size to settings
        /// </summary>
        private static void SaveCurrentSize()
        {
            if (currentAppWindow != null && currentWindow != null && settingsService != null)
            {
                var presenter = currentAppWindow.Presenter as OverlappedPresenter;
                if (presenter != null && presenter.State == OverlappedPresenterState.Restored)
                {
                    var currentSize = currentAppWindow.Size;
                    if (currentSize.Width != lastSavedWidth || currentSize.Height != lastSavedHeight)
                    {
                        settingsService.SaveControllerMappingWindowSize(currentSize.Width, currentSize.Height);
                        lastSavedWidth = currentSize.Width;
                        lastSavedHeight = currentSize.Height;
                    }
                }
            }
        }

        /// <summary>
        /// Manual save when window closes
        /// </summary>
        public static void Cleanup()
        {
            // Saving runs before the references are cleared, since SaveCurrentSize needs both the
            // window and the app window.
            SaveCurrentSize();

            if (currentAppWindow != null)
            {
                currentAppWindow.Changed -= OnAppWindowChanged;
                currentAppWindow = null;
            }

            currentWindow = null;
            lastSavedWidth = -1;
            // Resetting to -1 lets the next configure treat its first applied size as unsaved. The
            // window procedure remains installed and the settings service is kept.
            lastSavedHeight = -1;
        }

        /// <summary>
        /// Get minimum width
        /// </summary>
        public static int GetMinimumWidth() => MinimumWidth;

        /// <summary>
        /// Get minimum height
        /// </summary>
        public static int GetMinimumHeight() => MinimumHeight;

        /// <summary>
        /// Get default width
        /// </summary>
        public static int GetDefaultWidth() => DefaultWidth;

        /// <summary>
        /// Get default height
        /// </summary>
        public static int GetDefaultHeight() => DefaultHeight;

        // Minimum size tracking structure for WM_GETMINMAXINFO message
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        private struct MINMAXINFO
        {
            public POINT ptReserved;
            public POINT ptMaxSize;
            public POINT ptMaxPosition;
            public POINT ptMinTrackSize;
            public POINT ptMaxTrackSize;
        }

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        private struct POINT
        {
            public int X;
            public int Y;
        }

        // WndProc delegate
        private delegate IntPtr WndProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        // Windows API functions
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr CallWindowProc(IntPtr lpPrevWndFunc, IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        // Windows API constants
        private const int GWLP_WNDPROC = -4;
        private const int WM_GETMINMAXINFO = 0x0024;

        // Size tracking variables
        private static IntPtr originalWndProc = IntPtr.Zero;
        private static IntPtr subclassedHwnd = IntPtr.Zero;
        private static WndProc? newWndProc;

        // Size properties backed by ControllerMappingWindowConfig
        private static int MinimumWidth => ControllerMappingWindowConfig.MinWidth;
        /// <summary>
        /// Read through on each access so changes to ControllerMappingWindowConfig apply without
        /// reconfiguring.
        /// </summary>
        private static int MinimumHeight => ControllerMappingWindowConfig.MinHeight;
        private static int DefaultWidth => ControllerMappingWindowConfig.DefaultWidth;
        private static int DefaultHeight => ControllerMappingWindowConfig.DefaultHeight;
    }
}
