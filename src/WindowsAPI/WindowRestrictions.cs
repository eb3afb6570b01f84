using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace QuadeLia.WindowsAPI
{
    /// <summary>
    /// Window state shared by the main window and the simulator views: whether the user may resize
    /// the window, whether a simulator holds it (simulator mode, where F11 toggles full screen) and
    /// whether it is full screen. WindowSizeHelper applies the state to the window.
    /// </summary>
    public sealed class WindowRestrictions : INotifyPropertyChanged
    {
        public static WindowRestrictions Shared { get; } = new WindowRestrictions();

        private bool _allowResizing = true;
        private bool _isSimulatorMode;
        private bool _isFullScreen;

        /// <summary>
        /// Raised with the new value when AllowResizing changes.
        /// </summary>
        public event Action<bool>? ResizingChanged;

        public event PropertyChangedEventHandler? PropertyChanged;

        public bool AllowResizing
        {
            get => _allowResizing;
            set
            {
                if (SetProperty(ref _allowResizing, value))
                {
                    ResizingChanged?.Invoke(value);
                }
            }
        }

        public bool IsSimulatorMode
        {
            get => _isSimulatorMode;
            set => SetProperty(ref _isSimulatorMode, value);
        }

        public bool IsFullScreen
        {
            get => _isFullScreen;
            set => SetProperty(ref _isFullScreen, value);
        }

        private bool SetProperty(ref bool field, bool value, [CallerMemberName] string? propertyName = null)
        {
            if (field == value) return false;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            return true;
        }
    }
}
