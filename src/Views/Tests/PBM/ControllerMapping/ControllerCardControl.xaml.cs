/*
 * Shows one controller as a collapsible card: a header with the controller's name and a connection
 * badge, one ButtonRowControl per button and one AxisRowControl per axis, all built from the
 * ControllerInput set through the Controller dependency property. Setting Controller or
 * ControllerManager rebuilds the rows. A 20 ms dispatcher timer, started in the constructor, then
 * polls the controller on the UI thread to refresh the badge, button press states and axis values.
 * Every row's dropdown-opening event goes through one handler, which keeps at most one child
 * dropdown open. The expanded or collapsed state is animated on click and stored per controller Id
 * in local application settings; it is read back when the controller changes or the card loads,
 * and saved again by Cleanup on Unloaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using QuadeLia.Controllers.Models;
using QuadeLia.Controllers.Services;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Navigation;
using Windows.UI;

namespace QuadeLia.Views.Tests.PBM.ControllerMapping;

public sealed partial class ControllerCardControl : UserControl, System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// Changing Controller runs OnControllerChanged, which copies the new value into _controller,
    /// rebuilds the header and rows, and reloads the saved expansion flag. The default is null, so
    /// nothing is drawn until a value is set.
    /// </summary>
    public static readonly DependencyProperty ControllerProperty =
        DependencyProperty.Register(nameof(Controller), typeof(ControllerInput), typeof(ControllerCardControl),
            new PropertyMetadata(null, OnControllerChanged));

    /// <summary>
    /// The default is null, but the constructor seeds _controllerManager with
    /// ControllerManager.Instance, so rows use that instance until this property is set. Setting
    /// it, even to null, replaces the field and rebuilds the rows.
    /// </summary>
    public static readonly DependencyProperty ControllerManagerProperty =
        DependencyProperty.Register(nameof(ControllerManager), typeof(ControllerManager), typeof(ControllerCardControl),
            new PropertyMetadata(null, OnControllerManagerChanged));

    /// <summary>
    /// Copy of the Controller property kept in a field, so the timer tick and helpers read it
    /// without calling GetValue. Every method treats null as nothing to show.
    /// </summary>
    private ControllerInput _controller;
    private ControllerManager _controllerManager;
    private DispatcherQueueTimer _updateTimer;
    /// <summary>
    /// Rows in the same order as _controller.Buttons. UpdateButtonStates relies on this order to
    /// pair each button with its row by position.
    /// </summary>
    private List<ButtonRowControl> _buttonRowControls;
    /// <summary>
    /// Rows in the display order from GetOrderedAxesForDisplay. Each row carries its own axis, so
    /// no positional pairing is needed.
    /// </summary>
    private List<AxisRowControl> _axisRowControls;
    private bool _isExpanded = true;
    /// <summary>
    /// The child ComboBox that is currently open, or null. Opening a different dropdown closes this
    /// one.
    /// </summary>
    private ComboBox _currentOpenDropdown;
    /// <summary>
    /// True while an expand or collapse animation runs; clicks that arrive during that time are
    /// ignored.
    /// </summary>
    private bool _isAnimating;

    public ControllerInput Controller
    {
        get => (ControllerInput)GetValue(ControllerProperty);
        set => SetValue(ControllerProperty, value);
    }

    public ControllerManager ControllerManager
    {
        get => (ControllerManager)GetValue(ControllerManagerProperty);
        set => SetValue(ControllerManagerProperty, value);
    }

    /// <summary>
    /// Starts the 20 ms refresh timer immediately, before any controller is assigned. Each tick
    /// returns early until Controller is set, and the timer keeps running until Cleanup (on Unloaded) stops it.
    /// </summary>
    public ControllerCardControl()
    {
        this.InitializeComponent();

        _buttonRowControls = new List<ButtonRowControl>();
        _axisRowControls = new List<AxisRowControl>();
        _controllerManager = ControllerManager.Instance;

        // Update timer for input state
        var dispatcherQueue = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread();
        // The timer is created on the constructing thread's dispatcher queue, so ticks run on the
        // UI thread and can touch XAML elements directly.
        _updateTimer = dispatcherQueue.CreateTimer();
        _updateTimer.Interval = TimeSpan.FromMilliseconds(20); // 50Hz refresh rate
        _updateTimer.Tick += OnUpdateTimerTick;
        _updateTimer.Start();

        this.Loaded += OnLoaded;
        // Cleanup stops and drops the timer, unhooks row events and saves the expansion flag when
        // the card leaves the visual tree.
        this.Unloaded += (s, e) => Cleanup();
        this.SizeChanged += OnSizeChanged;

        _isExpanded = true; // Start with card expanded
    }

    /// <summary>
    /// Runs once the named XAML parts exist. A card saved as collapsed gets its collapsed look here
    /// instantly, without animation, so it opens closed. The expanded case leaves the visuals as
    /// they are.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        UpdateControllerInfo();
        LoadCardState();

        // Ensure proper initial state
        if (!_isExpanded)
        {
            ContentGrid.Opacity = 0;
            ContentScaleTransform.ScaleY = 0;
            SeparatorLine.Opacity = 0;
            IconRotation.Rotation = -180;
            SeparatorContainer.Visibility = Visibility.Collapsed;
            ContentGrid.Visibility = Visibility.Collapsed;
            // This is the same reduced padding the collapse animation applies, so both paths leave
            // the card looking the same.
            MainCardBorder.Padding = new Thickness(24, 16, 24, 16);
        }
    }

    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
    }

    private static void OnControllerChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ControllerCardControl control)
        {
            // The as cast yields null for a null or non-ControllerInput value, and every update
            // method then returns early.
            control._controller = e.NewValue as ControllerInput;
            control.UpdateControllerInfo();
            // This only sets _isExpanded. The collapsed visuals come from OnLoaded or from the
            // next toggle animation.
            control.LoadCardState(); // Load expansion state when controller changes
        }
    }

    private static void OnControllerManagerChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ControllerCardControl control)
        {
            control._controllerManager = e.NewValue as ControllerManager;
            control.UpdateControllerInfo();
        }
    }

    /// <summary>
    /// Rebuilds everything shown for the current controller. With no controller it returns and
    /// leaves the previous content in place.
    /// </summary>
    private void UpdateControllerInfo()
    {
        if (_controller == null) return;

        UpdateHeaderInfo();
        UpdateButtonRows();
        UpdateAxisRows();
    }

    private void UpdateHeaderInfo()
    {
        if (_controller == null) return;

        // A null Name falls back to a fixed label.
        ControllerNameText.Text = _controller.Name ?? "Unknown Controller";
        UpdateConnectionStatus();
    }

    /// <summary>
    /// Runs once per rebuild and again on every timer tick, so the badge follows connection changes
    /// within about 20 ms. Each call creates new brushes with fixed opaque colours.
    /// </summary>
    private void UpdateConnectionStatus()
    {
        if (_controller == null) return;

        if (_controller.IsConnected)
        {
            StatusText.Text = "Connected";
            StatusBadge.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 75, 241, 0));
            StatusText.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 7, 2, 56));
        }
        else
        {
            StatusText.Text = "Disconnected";
            StatusBadge.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 68, 68));
            StatusText.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 255, 255));
        }
    }

    private void UpdateButtonRows()
    {
        // Returns without changes when either the button list or the container is missing.
        if (_controller?.Buttons == null || ButtonRowsContainer == null)
            return;

        // Old rows are discarded and rebuilt from scratch, so calling this again never duplicates
        // rows.
        ButtonRowsContainer.Children.Clear();
        _buttonRowControls.Clear();

        foreach (var button in _controller.Buttons)
        {
            // Each row gets the shared manager and reports its dropdown openings to
            // OnChildDropdownOpening.
            var buttonRow = new ButtonRowControl
            {
                Button = button,
                ControllerManager = _controllerManager
            };

            // Subscribe to dropdown events for single-dropdown logic
            buttonRow.DropdownOpening += OnChildDropdownOpening;

            ButtonRowsContainer.Children.Add(buttonRow);
            _buttonRowControls.Add(buttonRow);
        }
    }

    private void UpdateAxisRows()
    {
        if (_controller?.Axes == null || AxisRowsContainer == null)
            return;

        AxisRowsContainer.Children.Clear();
        _axisRowControls.Clear();

        // The order comes from GetOrderedAxesForDisplay, so for one of the two special-cased names
        // some axes are not shown on the card.
        foreach (var axis in GetOrderedAxesForDisplay())
        {
            var axisRow = new AxisRowControl
            {
                Axis = axis,
                ControllerManager = _controllerManager
            };

            // Subscribe to dropdown events for single-dropdown logic
            axisRow.ActionDropdownOpening += OnChildDropdownOpening;
            // An axis row has two dropdowns, and both go through the same single-open handler.
            axisRow.SensitivityDropdownOpening += OnChildDropdownOpening;

            AxisRowsContainer.Children.Add(axisRow);
            _axisRowControls.Add(axisRow);
        }
    }

    /// <summary>
    /// Returns axes in display order for known controllers; otherwise in index order.
    /// </summary>
    private IEnumerable<ControllerAxis> GetOrderedAxesForDisplay()
    {
        if (_controller?.Axes == null)
            return Enumerable.Empty<ControllerAxis>();

        // Sorting by Index gives the base order; ToList fixes it so the lookups below run against
        // one list.
        var sorted = _controller.Axes.OrderBy(a => a.Index).ToList();

        // Exact, case-sensitive name match. For this stick, indices 0, 1 and 4 come first and
        // every other axis follows in index order: axes 0 to 5 come out as 0, 1, 4, 2, 3, 5. A
        // listed index with no matching axis is dropped by the null filter.
        if (_controller.Name == "Mad Catz Saitek Pro Flight X-56 Rhino Stick")
        {
            // First three are known (0=X, 1=Y, 4=TWIST/Z), rest follow existing order
            var mentionedOrder = new[] { 0, 1, 4 }; // X, Y, Z indices
            var first = mentionedOrder
                .Select(index => sorted.FirstOrDefault(a => a.Index == index))
                .Where(a => a != null);
            var rest = sorted.Where(a => !mentionedOrder.Contains(a.Index));

            return first.Concat(rest);
        }

        // For this throttle only the listed indices are returned, in the listed order, and any
        // other axis is not shown. Axes 0 to 9 come out as 0, 1, 2, 5, 6, 7, 3, 4, and 8 and 9 are
        // left out.
        if (_controller.Name == "Mad Catz Saitek Pro Flight X-56 Rhino Throttle")
        {
            var mentionedOrder = new[] { 0, 1, 2, 5, 6, 7, 3, 4 };
            return mentionedOrder
                .Select(index => sorted.FirstOrDefault(a => a.Index == index))
                .Where(a => a != null);
        }

        return sorted; // fallback to original index order
    }

    /// <summary>
    /// Handles dropdown opening events from child controls for single-dropdown logic.
    /// When one dropdown opens, closes all others.
    /// </summary>
    private void OnChildDropdownOpening(object sender, ComboBox openingDropdown)
    {
        // Close any currently open dropdown
        if (_currentOpenDropdown != null && _currentOpenDropdown != openingDropdown)
        {
            // Setting IsDropDownOpen to false closes the previous dropdown. Whether its
            // DropDownClosed fires now or later, the assignment below leaves the new dropdown
            // tracked.
            _currentOpenDropdown.IsDropDownOpen = false;
        }

        // Example: opening A and then B closes A and tracks B. Reopening B closes nothing and
        // keeps B tracked.
        _currentOpenDropdown = openingDropdown;

        // Track when the dropdown closes to clear the reference.
        // Unsubscribe first to avoid stacking handlers when the same dropdown
        // reopens without having closed in between.
        if (openingDropdown != null)
        {
            openingDropdown.DropDownClosed -= OnDropdownClosed;
            openingDropdown.DropDownClosed += OnDropdownClosed;
        }
    }

    /// <summary>
    /// Clears the tracked open-dropdown reference once a dropdown closes.
    /// </summary>
    private void OnDropdownClosed(object sender, object e)
    {
        // A close from a dropdown that is no longer tracked leaves the reference alone, so a late
        // close of an older dropdown cannot clear the newer one.
        if (sender == _currentOpenDropdown)
        {
            _currentOpenDropdown = null;
        }
    }

    private void OnUpdateTimerTick(DispatcherQueueTimer sender, object args)
    {
        // Ticks before a controller is assigned do nothing.
        if (_controller == null) return;

        // Update connection status
        UpdateConnectionStatus();

        // Update button states
        UpdateButtonStates();

        // Update axis values
        UpdateAxisValues();
    }

    private void UpdateButtonStates()
    {
        if (_controller?.Buttons == null) return;

        // The loop is bounded by both counts. If the number of buttons and rows differ, the extra
        // entries are skipped until the next rebuild.
        for (int i = 0; i < _controller.Buttons.Count && i < _buttonRowControls.Count; i++)
        {
            var button = _controller.Buttons[i];
            var row = _buttonRowControls[i];

            var wasPressed = button.Pressed;
            // Stores the press state polled from the controller on the button, keeping the
            // previous value for comparison.
            button.Pressed = _controller.IsButtonPressed(button.Index);

            // No implicit button actions fire here. The HIDController already
            // injects mapped actions (keyboard / mouse / DLT) on press, so
            // firing again on press-state change caused throttle actions such
            // as nav lights to toggle twice per single button press.

            if (wasPressed != button.Pressed)
            {
                // The row is redrawn only when the state changes, so a held button causes no UI
                // work per tick.
                row.UpdateButtonState();
            }
        }
    }

    private void UpdateAxisValues()
    {
        foreach (var axisRow in _axisRowControls)
        {
            var axis = axisRow.Axis;
            if (axis != null)
            {
                // Each tick reads every row's axis value and pushes it to the row, whether it
                // changed or not.
                var currentValue = axis.Value;

                axisRow.UpdateRealTimeValue(currentValue);

                // No implicit axis actions fire here. The HIDController already
                // injects mapped actions on axis change.
            }
        }
    }

    // Public methods
    public void RefreshCard()
    {
        // Rebuilds the header and all rows from the current controller.
        UpdateControllerInfo();
    }

    public void UpdateMappings()
    {
        // Update all row controls with current mappings
        foreach (var buttonRow in _buttonRowControls)
        {
            // Mapping changes are handled by the row controls themselves
        }

        foreach (var axisRow in _axisRowControls)
        {
            // Mapping changes are handled by the row controls themselves
        }
    }

    /// <summary>
    /// Read-only wrappers over the live lists, so they reflect later rebuilds.
    /// </summary>
    public IReadOnlyList<ButtonRowControl> GetButtonRowControls() => _buttonRowControls.AsReadOnly();
    public IReadOnlyList<AxisRowControl> GetAxisRowControls() => _axisRowControls.AsReadOnly();

    /// <summary>
    /// Returns true as soon as one button maps to either DLT action. With no controller or no
    /// button list it returns false. Axes are not checked.
    /// </summary>
    public bool ValidateAllMappings()
    {
        // True when any button is mapped to a DLT button action
        return _controller?.Buttons?.Any(b => b.MappedAction == QuadeLia.Controllers.Models.ControllerAction.DLTLeftButton ||
                                              b.MappedAction == QuadeLia.Controllers.Models.ControllerAction.DLTRightButton) ?? false;
    }

    public string GetMappingSummary()
    {
        if (_controller == null) return "No controller";

        // Counts entries whose action is not Unassigned, and a missing list counts as 0. Example:
        // three mapped buttons and no mapped axes give "3 buttons, 0 axes mapped".
        var buttonCount = _controller.Buttons?.Count(b => b.MappedAction != ControllerAction.Unassigned) ?? 0;
        var axisCount = _controller.Axes?.Count(a => a.MappedAction != ControllerAction.Unassigned) ?? 0;

        return $"{buttonCount} buttons, {axisCount} axes mapped";
    }

    private async void OnExpandCollapseClick(object sender, RoutedEventArgs e)
    {
        // Prevent multiple animations running simultaneously
        if (_isAnimating)
        {
            return;
        }

        // The flag flips and is saved before the animation starts, so the stored value is already
        // the target state.
        _isAnimating = true;
        _isExpanded = !_isExpanded;

        // Save state to persist across page reloads
        SaveCardState();

        await AnimateExpandCollapse(_isExpanded);

        // Cleared only after the awaited delay, so a click during the 400 or 450 ms window is
        // dropped, not queued.
        _isAnimating = false;
    }

    private async Task AnimateExpandCollapse(bool expand)
    {
        // Builds one storyboard of four animations whose targets and timings depend on direction.
        // Instead of listening for Completed, the method then waits a fixed time that covers the
        // longest track.
        var storyboard = new Storyboard();

        if (expand)
        {
            // Expanding - restore original padding
            SeparatorContainer.Visibility = Visibility.Visible;
            // Content is made visible before the animations start so they have something to show.
            // They start from whatever opacity and scale the last collapse left, 0 after a full
            // collapse.
            ContentGrid.Visibility = Visibility.Visible;

            // Set normal padding for expanded state
            MainCardBorder.Padding = new Thickness(24, 24, 24, 24);

            // Content fade in
            var contentFade = new DoubleAnimation
            {
                To = 1,
                Duration = new Duration(TimeSpan.FromMilliseconds(250)),
                BeginTime = TimeSpan.FromMilliseconds(200),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            Storyboard.SetTarget(contentFade, ContentGrid);
            Storyboard.SetTargetProperty(contentFade, nameof(ContentGrid.Opacity));
            storyboard.Children.Add(contentFade);

            // Content slide down
            var contentSlide = new DoubleAnimation
            {
                To = 1,
                Duration = new Duration(TimeSpan.FromMilliseconds(350)),
                BeginTime = TimeSpan.FromMilliseconds(100),
                EasingFunction = new ElasticEase { EasingMode = EasingMode.EaseOut, Oscillations = 1, Springiness = 8 }
            };
            Storyboard.SetTarget(contentSlide, ContentScaleTransform);
            Storyboard.SetTargetProperty(contentSlide, nameof(ContentScaleTransform.ScaleY));
            storyboard.Children.Add(contentSlide);

            // Separator fade in
            var separatorFade = new DoubleAnimation
            {
                To = 0.3,
                Duration = new Duration(TimeSpan.FromMilliseconds(200)),
                BeginTime = TimeSpan.FromMilliseconds(150),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            Storyboard.SetTarget(separatorFade, SeparatorLine);
            Storyboard.SetTargetProperty(separatorFade, nameof(SeparatorLine.Opacity));
            storyboard.Children.Add(separatorFade);

            // Icon rotation
            var iconRotate = new DoubleAnimation
            {
                To = 0,
                Duration = new Duration(TimeSpan.FromMilliseconds(300)),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut }
            };
            Storyboard.SetTarget(iconRotate, IconRotation);
            Storyboard.SetTargetProperty(iconRotate, nameof(IconRotation.Rotation));
            storyboard.Children.Add(iconRotate);
        }
        else
        {
            // Collapsing - shrink padding after a short delay, then hide content

            var dispatcherQueue = DispatcherQueue.GetForCurrentThread();
            // The padding shrinks 150 ms in, when the 150 ms content fade-out has ended, so the
            // card does not jump while content is still visible. TryEnqueue runs the change back
            // on the UI thread.
            _ = Task.Run(async () =>
            {
                await Task.Delay(150);
                dispatcherQueue?.TryEnqueue(() =>
                {
                    MainCardBorder.Padding = new Thickness(24, 16, 24, 16);
                });
            });

            // Content fade out
            var contentFade = new DoubleAnimation
            {
                To = 0,
                Duration = new Duration(TimeSpan.FromMilliseconds(150)),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };
            Storyboard.SetTarget(contentFade, ContentGrid);
            Storyboard.SetTargetProperty(contentFade, nameof(ContentGrid.Opacity));
            storyboard.Children.Add(contentFade);

            // Content slide up
            var contentSlide = new DoubleAnimation
            {
                To = 0,
                Duration = new Duration(TimeSpan.FromMilliseconds(250)),
                BeginTime = TimeSpan.FromMilliseconds(50),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
            };
            Storyboard.SetTarget(contentSlide, ContentScaleTransform);
            Storyboard.SetTargetProperty(contentSlide, nameof(ContentScaleTransform.ScaleY));
            storyboard.Children.Add(contentSlide);

            // Separator fade out
            var separatorFade = new DoubleAnimation
            {
                To = 0,
                Duration = new Duration(TimeSpan.FromMilliseconds(150)),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };
            Storyboard.SetTarget(separatorFade, SeparatorLine);
            Storyboard.SetTargetProperty(separatorFade, nameof(SeparatorLine.Opacity));
            storyboard.Children.Add(separatorFade);

            // Icon rotation
            var iconRotate = new DoubleAnimation
            {
                To = -180,
                Duration = new Duration(TimeSpan.FromMilliseconds(300)),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut }
            };
            Storyboard.SetTarget(iconRotate, IconRotation);
            Storyboard.SetTargetProperty(iconRotate, nameof(IconRotation.Rotation));
            storyboard.Children.Add(iconRotate);
        }

        // The delay below covers the longest tracks. When expanding, both the slide (100 + 350 ms)
        // and the fade (200 + 250 ms) end at 450 ms. When collapsing, the slide (50 + 250 ms) and
        // the icon (300 ms) end at 300 ms, leaving a 100 ms margin.
        storyboard.Begin();

        // Wait for animation to complete
        await Task.Delay(expand ? 450 : 400);

        // Collapsing hides the content only after the fade and slide, so they stay visible while
        // they run. Collapsed also removes the content from layout.
        if (!expand)
        {
            SeparatorContainer.Visibility = Visibility.Collapsed;
            ContentGrid.Visibility = Visibility.Collapsed;
        }
    }

    private void SaveCardState()
    {
        if (_controller == null) return;

        try
        {
            var localSettings = Windows.Storage.ApplicationData.Current.LocalSettings;
            // The key includes the controller Id, so each controller keeps its own expansion state
            // across page reloads. The value stored is a bool.
            var key = $"ControllerCard_{_controller.Id}_Expanded";
            localSettings.Values[key] = _isExpanded;
        }
        catch (Exception)
        {
            // Silently ignore storage errors
        }
    }

    private void LoadCardState()
    {
        if (_controller == null) return;

        try
        {
            var localSettings = Windows.Storage.ApplicationData.Current.LocalSettings;
            var key = $"ControllerCard_{_controller.Id}_Expanded";

            if (localSettings.Values.ContainsKey(key))
            {
                // A stored value that is not a bool makes this cast throw, and the catch turns
                // that into the expanded default.
                _isExpanded = (bool)localSettings.Values[key];
            }
            else
            {
                _isExpanded = true; // Default to expanded
            }
        }
        catch (Exception)
        {
            _isExpanded = true; // Fallback to expanded
        }
    }

    // Cleanup
    public void Cleanup()
    {
        // Stopping and nulling the timer ends the polling. The null-conditional lets Cleanup run
        // more than once.
        _updateTimer?.Stop();
        _updateTimer = null;

        // Save state before cleanup
        SaveCardState();

        // Unsubscribe from child control events
        foreach (var row in _buttonRowControls)
        {
            row.DropdownOpening -= OnChildDropdownOpening;
        }

        // Rows stay in their containers; only the handler links back to this card are removed.
        foreach (var row in _axisRowControls)
        {
            row.ActionDropdownOpening -= OnChildDropdownOpening;
            row.SensitivityDropdownOpening -= OnChildDropdownOpening;
        }
    }

    /// <summary>
    /// Part of INotifyPropertyChanged. It is raised only through OnPropertyChanged.
    /// </summary>
    public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
    }
}
