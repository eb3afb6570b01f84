using System;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Windows.Graphics;
using WinRT.Interop;

namespace QuadeLia.WindowsAPI
{
    /// <summary>
    /// Applies WindowRestrictions to a window through its AppWindow: first size and position,
    /// resizability, simulator mode and the full-screen toggle.
    /// </summary>
    public static class WindowSizeHelper
    {
        private const int DefaultWidth = 1280;
        private const int DefaultHeight = 800;

        /// <summary>
        /// Sizes the window to its default size within the display's work area, centres it and
        /// applies the current resizing rule.
        /// </summary>
        public static void ConfigureWindowSize(Window window)
        {
            var appWindow = GetAppWindow(window);
            if (appWindow == null) return;

            var displayArea = DisplayArea.GetFromWindowId(appWindow.Id, DisplayAreaFallback.Primary);
            int width = DefaultWidth;
            int height = DefaultHeight;
            if (displayArea != null)
            {
                width = Math.Min(width, displayArea.WorkArea.Width);
                height = Math.Min(height, displayArea.WorkArea.Height);
            }

            appWindow.Resize(new SizeInt32(width, height));
            if (displayArea != null)
            {
                appWindow.Move(new PointInt32(
                    displayArea.WorkArea.X + (displayArea.WorkArea.Width - width) / 2,
                    displayArea.WorkArea.Y + (displayArea.WorkArea.Height - height) / 2));
            }

            UpdateResizingCapability(window);
        }

        /// <summary>
        /// Lets the user resize and maximize the window only while AllowResizing is set.
        /// </summary>
        public static void UpdateResizingCapability(Window window)
        {
            var appWindow = GetAppWindow(window);
            if (appWindow?.Presenter is OverlappedPresenter presenter)
            {
                bool allow = WindowRestrictions.Shared.AllowResizing;
                presenter.IsResizable = allow;
                presenter.IsMaximizable = allow;
            }
        }

        /// <summary>
        /// A simulator holds the window: its size is fixed, and F11 toggles full screen.
        /// </summary>
        public static void SetSimulatorMode(Window window)
        {
            WindowRestrictions.Shared.IsSimulatorMode = true;
            WindowRestrictions.Shared.AllowResizing = false;
            UpdateResizingCapability(window);
        }

        /// <summary>
        /// Leaves simulator mode and full screen. Resizing stays as it is; the simulator views
        /// allow it again themselves.
        /// </summary>
        public static void RestoreNormalMode(Window window)
        {
            if (WindowRestrictions.Shared.IsFullScreen)
            {
                SetFullScreen(window, false);
            }

            WindowRestrictions.Shared.IsSimulatorMode = false;
        }

        public static void ToggleFullScreen(Window window)
        {
            SetFullScreen(window, !WindowRestrictions.Shared.IsFullScreen);
        }

        private static void SetFullScreen(Window window, bool fullScreen)
        {
            var appWindow = GetAppWindow(window);
            if (appWindow == null) return;

            appWindow.SetPresenter(fullScreen ? AppWindowPresenterKind.FullScreen : AppWindowPresenterKind.Overlapped);
            WindowRestrictions.Shared.IsFullScreen = fullScreen;
            if (!fullScreen)
            {
                // A new overlapped presenter starts resizable: apply the current rule again.
                UpdateResizingCapability(window);
            }
        }

        private static AppWindow? GetAppWindow(Window window)
        {
            if (window == null) return null;
            var windowId = Win32Interop.GetWindowIdFromWindow(WindowNative.GetWindowHandle(window));
            return AppWindow.GetFromWindowId(windowId);
        }
    }
}
