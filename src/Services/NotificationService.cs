using Microsoft.UI.Xaml.Controls;
using System.Runtime.InteropServices;
using System;

namespace QuadeLia.Services;

/// <summary>
/// Service for displaying XAML notifications (toasts) within the app window.
/// </summary>
public class NotificationService
{
    private static readonly Lazy<NotificationService> _instance = new(() => new NotificationService());
    public static NotificationService Instance => _instance.Value;

    private InfoBar? _infoBar;

    private int _hideVersion;

    private NotificationService() { }

    /// <summary>
    /// Initializes the service with the InfoBar control from the main window.
    /// </summary>
    /// <param name="infoBar">The InfoBar control to use for notifications.</param>
    public void Initialize(InfoBar infoBar)
    {
        _infoBar = infoBar;
    }

    /// <summary>
    /// Displays a success notification.
    /// </summary>
    public void ShowSuccess(string title, string message)
    {
        // Calls made before Initialize are silently dropped.
        if (_infoBar == null) return;

        // Control properties must be set on the control's UI thread, so the update is queued to
        // its dispatcher and callers may invoke this from any thread.
        _infoBar.DispatcherQueue.TryEnqueue(() =>
        {
            _infoBar.Title = title;
            _infoBar.Message = message;
            _infoBar.Severity = InfoBarSeverity.Success;
            _infoBar.IsOpen = true;

            // Auto-hide after 5 seconds
            _ = HideAfterDelay(5000);
        });
    }

    /// <summary>
    /// Displays an error notification.
    /// </summary>
    public void ShowError(string title, string message)
    {
        if (_infoBar == null) return;

        _infoBar.DispatcherQueue.TryEnqueue(() =>
        {
            _infoBar.Title = title;
            _infoBar.Message = message;
            _infoBar.Severity = InfoBarSeverity.Error;
            _infoBar.IsOpen = true;

            // Error messages stay a bit longer
            _ = HideAfterDelay(7000);
        });
    }

    /// <summary>
    /// Displays an informational notification.
    /// </summary>
    public void ShowInformational(string title, string message)
    {
        if (_infoBar == null) return;

        _infoBar.DispatcherQueue.TryEnqueue(() =>
        {
            _infoBar.Title = title;
            _infoBar.Message = message;
            _infoBar.Severity = InfoBarSeverity.Informational;
            _infoBar.IsOpen = true;

            _ = HideAfterDelay(5000);
        });
    }

    private async System.Threading.Tasks.Task HideAfterDelay(int milliseconds)
    {
        // The closing action is queued back to the dispatcher because the delay may resume off the
        // UI thread.
        int version = ++_hideVersion;
        await System.Threading.Tasks.Task.Delay(milliseconds);
        _infoBar.DispatcherQueue.TryEnqueue(() =>
        {
            if (version == _hideVersion) _infoBar.IsOpen = false;
        });
    }
}
