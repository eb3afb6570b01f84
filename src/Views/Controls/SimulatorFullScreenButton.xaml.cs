/*
 * Keeps a fullscreen toggle button in step with the shared WindowRestrictions state. The button
 * subscribes to that state's change events while loaded and unsubscribes on unload. A click asks
 * WindowSizeHelper to toggle the main window. The icon and label are then redrawn only when the
 * shared state reports an IsFullScreen change.
 */
using QuadeLia.WindowsAPI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace QuadeLia.Views.Controls;

/// <summary>
/// In-content fullscreen toggle for the Simulator components. Clicking the
/// button toggles fullscreen on the main window; the glyph and tooltip follow
/// the current fullscreen state.
/// </summary>
public sealed partial class SimulatorFullScreenButton : UserControl
{
    private const string EnterFullScreenGlyph = "\uE740";
    private const string ExitFullScreenGlyph = "\uE73F";

    public SimulatorFullScreenButton()
    {
        InitializeComponent();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Removing the handler before adding it leaves a single subscription if Loaded fires more
        // than once, so each change is not handled twice.
        WindowRestrictions.Shared.PropertyChanged -= OnWindowRestrictionsPropertyChanged;
        WindowRestrictions.Shared.PropertyChanged += OnWindowRestrictionsPropertyChanged;
        UpdateVisualState();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // The shared object holds a reference to this handler; unsubscribing stops updates to a
        // control that is no longer shown.
        WindowRestrictions.Shared.PropertyChanged -= OnWindowRestrictionsPropertyChanged;
    }

    private void OnWindowRestrictionsPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(WindowRestrictions.IsFullScreen)) return;
        UpdateVisualState();
    }

    private void OnToggleClick(object sender, RoutedEventArgs e)
    {
        var window = App.MainWindow;
        // Before a main window exists, the click does nothing.
        if (window is null) return;
        WindowSizeHelper.ToggleFullScreen(window);
    }

    private void UpdateVisualState()
    {
        // Skips the update while the named elements are not yet available.
        if (ToggleGlyph is null || ToggleButton is null) return;
        var fullscreen = WindowRestrictions.Shared.IsFullScreen;
        ToggleGlyph.Glyph = fullscreen ? ExitFullScreenGlyph : EnterFullScreenGlyph;
        // For example, while fullscreen is true the exit glyph is shown and this label reads "Exit
        // Full Screen (F11)". The same text serves as both tooltip and automation name, so screen
        // readers announce what the tooltip shows.
        var label = fullscreen ? "Exit Full Screen (F11)" : "Full Screen (F11)";
        ToolTipService.SetToolTip(ToggleButton, label);
        AutomationProperties.SetName(ToggleButton, label);
    }
}
