/*
 * Shows one controller axis as a row with its name, a signed percentage value, a fill bar, min/max
 * labels, an invert checkbox, an action dropdown and a sensitivity dropdown. Two dependency
 * properties drive it: setting Axis subscribes to that axis's property changes and redraws the
 * row, and setting ControllerManager rebuilds the action list. User edits to action, inversion and
 * sensitivity are written to the axis. When the manager is editing a profile, those edits are also
 * pushed to the active profile. Live readings arrive through UpdateRealTimeValue, which redraws
 * only the value text and the bar.
 */
#nullable disable
namespace QuadeLia.Views.Tests.PBM.ControllerMapping;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Controllers.Models;
using Controllers.Services;

/// <summary>
/// Reusable component for displaying controller axis information with real-time value visualization
/// </summary>
public sealed partial class AxisRowControl : UserControl
{
    
    /// <summary>
    /// Raised from the matching ComboBox's DropDownOpened, with the ComboBox itself as the
    /// argument, so subscribers can work on that control directly.
    /// </summary>
    public event EventHandler<ComboBox>? ActionDropdownOpening;
    public event EventHandler<ComboBox>? SensitivityDropdownOpening;

    /// <summary>
    /// The axis whose PropertyChanged this control is subscribed to. It can be null while Axis is
    /// set: after an unload and before the next load.
    /// </summary>
    private ControllerAxis? _axis;
    /// <summary>
    /// Mirror of the ControllerManager property, kept in sync by OnControllerManagerChanged;
    /// mapping and profile updates are skipped while it is null.
    /// </summary>
    private ControllerManager? _controllerManager;

    /// <summary>
    /// Dependency property for the controller axis
    /// </summary>
    public static readonly DependencyProperty AxisProperty =
        DependencyProperty.Register(nameof(Axis), typeof(ControllerAxis), typeof(AxisRowControl),
            new PropertyMetadata(null, OnAxisChanged));

    /// <summary>
    /// Dependency property for the controller manager (needed for updating axis mappings)
    /// </summary>
    public static readonly DependencyProperty ControllerManagerProperty =
        DependencyProperty.Register(nameof(ControllerManager), typeof(ControllerManager), typeof(AxisRowControl),
            new PropertyMetadata(null, OnControllerManagerChanged));

    /// <summary>
    /// Gets or sets the controller axis to display
    /// </summary>
    public ControllerAxis? Axis
    {
        get => (ControllerAxis?)GetValue(AxisProperty);
        set => SetValue(AxisProperty, value);
    }

    /// <summary>
    /// Gets or sets the controller manager for axis mapping operations
    /// </summary>
    public ControllerManager? ControllerManager
    {
        get => (ControllerManager?)GetValue(ControllerManagerProperty);
        set => SetValue(ControllerManagerProperty, value);
    }

    /// <summary>
    /// Initializes a new instance of the AxisRowControl
    /// </summary>
    public AxisRowControl()
    {
        this.InitializeComponent();
        this.Loaded += OnLoaded;
        this.SizeChanged += OnSizeChanged;
        this.Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // OnAxisChanged only runs when the Axis value changes, so after Unloaded has cleared _axis
        // this is where the subscription is taken again for the same Axis.
        if (_axis == null && Axis != null)
        {
            _axis = Axis;
            _axis.PropertyChanged += OnAxisPropertyChanged;
            UpdateSelectedAxisAction();
        }

        UpdateAxisInfo();
        
        if (ActionDropdown != null)
        {
            // Removing before adding keeps exactly one subscription even if Loaded fires several
            // times without an Unloaded in between.
            ActionDropdown.DropDownOpened -= OnActionDropdownOpened;
            ActionDropdown.DropDownOpened += OnActionDropdownOpened;
        }
        
        if (SensitivityDropdown != null)
        {
            SensitivityDropdown.DropDownOpened -= OnSensitivityDropdownOpened;
            SensitivityDropdown.DropDownOpened += OnSensitivityDropdownOpened;
        }
    }

    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // The bar width is a fraction of the container's ActualWidth, so it must be recomputed
        // whenever the layout size changes.
        UpdateProgressBar();
    }

    /// <summary>
    /// Unloading detaches every handler and clears _axis. Loading again restores _axis from Axis.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (_axis != null)
        {
            _axis.PropertyChanged -= OnAxisPropertyChanged;
        }
        
        if (ActionDropdown != null)
        {
            ActionDropdown.DropDownOpened -= OnActionDropdownOpened;
        }
        
        if (SensitivityDropdown != null)
        {
            SensitivityDropdown.DropDownOpened -= OnSensitivityDropdownOpened;
        }
        
        Cleanup();
    }
    
    private void OnActionDropdownOpened(object? sender, object e)
    {
        ActionDropdownOpening?.Invoke(this, ActionDropdown);
    }
    
    private void OnSensitivityDropdownOpened(object? sender, object e)
    {
        SensitivityDropdownOpening?.Invoke(this, SensitivityDropdown);
    }

    /// <summary>
    /// Moves the PropertyChanged subscription from the old axis to the new one, then redraws the
    /// row and the dropdown selection. Unsubscribing first stops the old axis from still redrawing
    /// this row.
    /// </summary>
    private static void OnAxisChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is AxisRowControl control)
        {
            // Unsubscribe from old axis
            if (control._axis != null)
            {
                control._axis.PropertyChanged -= control.OnAxisPropertyChanged;
            }

            // Subscribe to new axis
            control._axis = e.NewValue as ControllerAxis;
            if (control._axis != null)
            {
                control._axis.PropertyChanged += control.OnAxisPropertyChanged;
            }

            control.UpdateAxisInfo();
            control.UpdateSelectedAxisAction();
        }
    }

    private static void OnControllerManagerChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is AxisRowControl control)
        {
            // Rebuilding the dropdown puts new option texts and Tags in place, then reselects the
            // axis's current action.
            control._controllerManager = e.NewValue as ControllerManager;
            control.UpdateDropdownOptions();
        }
    }

    #region Axis Property Change Handling

    private void OnAxisPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only MappedAction and IsInverted changes trigger a redraw here; a mapping change also
        // moves the dropdown selection. When the raising thread has a dispatcher queue the work is
        // posted to it, otherwise it runs inline.
        if (e.PropertyName == nameof(ControllerAxis.MappedAction))
        {
            var dispatcherQueue = DispatcherQueue.GetForCurrentThread();
            if (dispatcherQueue != null)
            {
                dispatcherQueue.TryEnqueue(() =>
                {
                    UpdateSelectedAxisAction();
                    UpdateAxisInfo();
                });
            }
            else
            {
                UpdateSelectedAxisAction();
                UpdateAxisInfo();
            }
        }
        else if (e.PropertyName == nameof(ControllerAxis.IsInverted))
        {
            var dispatcherQueue = DispatcherQueue.GetForCurrentThread();
            if (dispatcherQueue != null)
            {
                dispatcherQueue.TryEnqueue(() => UpdateAxisInfo());
            }
            else
            {
                UpdateAxisInfo();
            }
        }
    }

    #endregion

    #region UI Update Methods

    private void UpdateAxisInfo()
    {
        // This guard lets the Update methods below that use _axis! assume an axis is present.
        if (_axis == null)
        {
            return;
        }

        UpdateAxisName();
        UpdateAxisValue();
        UpdateProgressBar();
        UpdateScaleLabels();
        UpdateInvertToggle();
    }

    private void UpdateAxisName()
    {
        // A null Name shows as "Unknown Axis".
        AxisNameText.Text = _axis!.Name ?? "Unknown Axis";
    }

    private void UpdateAxisValue()
    {
        if (_axis == null)
        {
            return;
        }

        // The value is formatted with one decimal, and the sign is kept. The colour is chosen from
        // the absolute value, so -95% and +95% look the same.
        var normalizedValue = GetNormalizedValue();
        var percentageString = $"{normalizedValue:F1}%";
        var color = GetValueColor(Math.Abs(normalizedValue));

        AxisValueText.Text = "Value: " + percentageString;
        AxisValueText.Foreground = new SolidColorBrush(color);
    }

    private double GetNormalizedValue()
    {
        if (_axis == null)
        {
            return 0.0;
        }

        try
        {
            // The raw value is limited to ±32767 so that both directions reach exactly 100%.
            // Example: 16384 gives 16384/32767·100 ≈ 50.0, shown as "50.0%", and -32768 is limited
            // to -32767, giving -100.0%. Inversion only flips the sign.
            var clampedValue = (short)Math.Max(-32767, Math.Min(32767, (int)_axis.Value));
            var normalizedValuePercentage = (clampedValue / 32767.0) * 100.0;
            
            return _axis.IsInverted ? -normalizedValuePercentage : normalizedValuePercentage;
        }
        catch (OverflowException)
        {
            return 0.0;
        }
    }

    private Windows.UI.Color GetValueColor(double absoluteValue)
    {
        // All three colours share the same RGB and differ only in alpha (255, 204, 153). The
        // thresholds are strict, so exactly 50% is dim and exactly 90% is medium.
        return absoluteValue switch
        {
            > 90 => Windows.UI.Color.FromArgb(255, 75, 241, 0),   // Bright green #4BF100
            > 50 => Windows.UI.Color.FromArgb(204, 75, 241, 0),   // Medium green
            _ => Windows.UI.Color.FromArgb(153, 75, 241, 0)       // Dim green
        };
    }

    private void UpdateProgressBar()
    {
        if (_axis == null || ProgressContainer == null)
        {
            return;
        }

        var totalWidth = ProgressContainer.ActualWidth;
        // ActualWidth is 0 before the first layout pass. Returning leaves the fill untouched until
        // SizeChanged calls this again with a real width.
        if (totalWidth == 0)
        {
            return;
        }

        var progressWidth = CalculateProgressWidth(totalWidth);
        ProgressFill.Width = Math.Max(0, progressWidth);
    }

    private double CalculateProgressWidth(double totalWidth)
    {
        if (_axis == null)
        {
            return 0.0;
        }

        try
        {
            var clampedValue = (short)Math.Max(-32767, Math.Min(32767, (int)_axis.Value));
            // Maps -32767..32767 onto 0..1, so a centred axis fills half the bar. Example: width
            // 200 with value 16384 gives 49151/65534 ≈ 0.75, a 150-pixel fill; when inverted it is
            // 0.25, or 50 pixels.
            var normalizedForBar = (clampedValue + 32767.0) / 65534.0;
            
            normalizedForBar = Math.Max(0, Math.Min(1, normalizedForBar));
            var displayPercentage = _axis.IsInverted ? (1.0 - normalizedForBar) : normalizedForBar;
            
            return Math.Max(0, totalWidth * displayPercentage);
        }
        catch (OverflowException)
        {
            return totalWidth * 0.5;
        }
    }

    private void UpdateScaleLabels()
    {
        if (_axis == null)
        {
            return;
        }

        // The end labels swap when the axis is inverted, matching the bar fill growing from the
        // other end.
        MinLabel.Text = _axis.IsInverted ? "+100%" : "-100%";
        MaxLabel.Text = _axis.IsInverted ? "-100%" : "+100%";
    }

    private void UpdateInvertToggle()
    {
        InvertToggle.IsChecked = _axis!.IsInverted;
    }

    #endregion

    #region Dropdown Configuration

    private void UpdateDropdownOptions()
    {
        // With no manager or no dropdown the existing items are left unchanged.
        if (_controllerManager == null || ActionDropdown == null)
        {
            return;
        }

        ClearDropdownItems();
        PopulateDropdownOptions();
        UpdateSelectedAxisAction();
    }

    private void ClearDropdownItems()
    {
        ActionDropdown.Items.Clear();
    }

    private void PopulateDropdownOptions()
    {
        var options = CreateAxisDropdownOptions();
        
        foreach (var option in options)
        {
            var comboBoxItem = new ComboBoxItem
            {
                Content = option.DisplayName,
                Tag = option.Action
            };
            
            ActionDropdown.Items.Add(comboBoxItem);
        }
    }

    private List<AxisDropdownOption> CreateAxisDropdownOptions()
    {
        // "Unassigned" is always the first item. Each item's Tag holds its ControllerAction, which
        // lets selection handling map back to an action without reading the display text.
        var options = new List<AxisDropdownOption>
        {
            new AxisDropdownOption("Unassigned", ControllerAction.Unassigned)
        };
        
        // The candidates are the fixed list of axis actions from GetAxisActions, in that order,
        // filtered by CanAssignAction.
        var availableActions = GetAxisActions().Where(a => CanAssignAction(a)).ToList();
        
        foreach (var action in availableActions)
        {
            var optionText = CreateAxisOptionText(action);
            options.Add(new AxisDropdownOption(optionText, action));
        }

        return options;
    }

    private string CreateAxisOptionText(ControllerAction action)
    {
        // The label starts from the action's display name. A conflict suffix is appended only when
        // the manager is set and one of the lookups returns a non-empty string; the axis check
        // wins over the button check.
        var baseText = action.GetDisplayName();
        
        if (_controllerManager != null)
        {
            // Check for axis-to-axis conflicts
            var mappedAxisInfo = GetMappedAxisInfo(action);
            if (!string.IsNullOrEmpty(mappedAxisInfo))
            {
                return $"{baseText} (Used by {mappedAxisInfo})";
            }
            
            // Check for axis-to-button conflicts
            var mappedButtonInfo = GetButtonMappingInfo(action);
            if (!string.IsNullOrEmpty(mappedButtonInfo))
            {
                return $"{baseText} (Will unassign {mappedButtonInfo})";
            }
        }
        
        return baseText;
    }

    #endregion

    #region Selection Management

    private void UpdateSelectedAxisAction()
    {
        // Selects the first item whose Tag equals the axis's mapped action. If no item matches,
        // the current selection is left as it is.
        if (_axis?.MappedAction == null || ActionDropdown == null)
        {
            return;
        }

        foreach (var item in ActionDropdown.Items)
        {
            if (item is ComboBoxItem comboItem)
            {
                if (comboItem.Tag is ControllerAction action && action == _axis.MappedAction)
                {
                    ActionDropdown.SelectedItem = comboItem;
                    break;
                }
            }
        }
    }

    private void OnActionSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only the first added item is used, and only when its Tag is a ControllerAction and both
        // the axis and the manager are present.
        if (e.AddedItems.FirstOrDefault() is ComboBoxItem selectedItem)
        {
            if (selectedItem.Tag is ControllerAction selectedAction)
            {
                if (_axis != null && _controllerManager != null)
                {
                    HandleAxisActionSelection(selectedAction);
                }
            }
        }
    }

    private void HandleAxisActionSelection(ControllerAction newAction)
    {
        if (_axis == null || _controllerManager == null)
        {
            return;
        }

        // Choosing "Unassigned" removes the axis's mapping in the manager and on the axis itself.
        if (newAction == ControllerAction.Unassigned)
        {
            _controllerManager.MappingManager.ClearAssignment(_axis);
            _axis.MappedAction = ControllerAction.Unassigned;
        }
        else
        {
            // Any buttons and any other axis holding this action are freed before CanAssignAction
            // is asked. That way the check sees the action as free, and an action has at most one
            // owner. If the check still fails, the axis keeps its previous mapping.
            _controllerManager.ClearConflictingButtonMappings(newAction);
            _controllerManager.ClearMappedAxisAction(newAction);
            
            if (_controllerManager.MappingManager.CanAssignAction(newAction, _axis))
            {
                // The axis's own previous assignment is cleared before the new one is made, so the
                // axis does not stay registered under two actions.
                _controllerManager.MappingManager.ClearAssignment(_axis);
                _controllerManager.MappingManager.AssignAction(newAction, _axis);
                _axis.MappedAction = newAction;
            }
        }

        // Profile bookkeeping runs only in profile-editing mode. The unsaved flag is recomputed
        // against the stored profile rather than simply set, then the controllers are copied into
        // the active profile and saving is started.
        if (_controllerManager?.IsEditingProfile ?? false)
        {
            _controllerManager.HasUnsavedChanges = _controllerManager.HasProfileBeenModified();
            _controllerManager.SyncControllersToActiveProfile();
            _controllerManager.SaveProfilesAsync();
        }
        
        var dispatcherQueue = DispatcherQueue.GetForCurrentThread();
        // The redraw is posted at low priority. With no dispatcher queue on this thread, no redraw
        // is posted here.
        dispatcherQueue?.TryEnqueue(DispatcherQueuePriority.Low, () => UpdateAxisInfo());
    }

    #endregion

    #region UI Event Handlers

    private void OnInvertToggled(object sender, RoutedEventArgs e)
    {
        if (_axis == null)
        {
            return;
        }

        if (sender is not CheckBox checkBox)
        {
            return;
        }

        // An indeterminate checkbox (IsChecked null) counts as not inverted.
        _axis.IsInverted = checkBox.IsChecked ?? false;
        
        // Unlike an action change, this syncs the active profile but does not start a profile
        // save.
        if (_controllerManager?.IsEditingProfile ?? false)
        {
            _controllerManager.HasUnsavedChanges = _controllerManager.HasProfileBeenModified();
            _controllerManager.SyncControllersToActiveProfile();
        }

        // Posts a low-priority redraw so the value sign, bar direction and labels follow the new
        // inversion.
        var dispatcherQueue = DispatcherQueue.GetForCurrentThread();
        dispatcherQueue?.TryEnqueue(DispatcherQueuePriority.Low, () => UpdateAxisInfo());
    }
    
    /// <summary>
    /// The Tag is parsed from a string using the invariant culture. Items whose Tag is not a string,
    /// or does not parse, are ignored.
    /// </summary>
    private void OnSensitivitySelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (e.AddedItems.FirstOrDefault() is not ComboBoxItem selectedItem)
        {
            return;
        }

        if (selectedItem.Tag is not string sensitivityStr)
        {
            return;
        }

        // Parse sensitivity value from tag (e.g., "1.0", "0.875", "0.75")
        if (_axis != null && double.TryParse(sensitivityStr, NumberStyles.Float, CultureInfo.InvariantCulture, out double sensitivity))
        {
            // The parsed value is stored as given, with no range check, and no part of the row is
            // redrawn for it.
            _axis.Sensitivity = sensitivity;
            
            if (_controllerManager?.IsEditingProfile ?? false)
            {
                _controllerManager.HasUnsavedChanges = _controllerManager.HasProfileBeenModified();
                _controllerManager.SyncControllersToActiveProfile();
            }
        }
    }

    #endregion

    #region Helper Methods

    private List<ControllerAction> GetAxisActions()
    {
        // A new list is built on every call, in the order the actions appear in the dropdown.
        return new List<ControllerAction>
        {
            ControllerAction.MainPointerX,
            ControllerAction.MainPointerY,
            ControllerAction.VerticalPointer,
            ControllerAction.FuelControl,
            ControllerAction.PowerControl
        };
    }

    private bool CanAssignAction(ControllerAction action)
    {
        // PBM-specific logic: all axis actions are always assignable
        return true;
    }

    private string GetMappedAxisInfo(ControllerAction action)
    {
        return "";
    }

    private string GetButtonMappingInfo(ControllerAction action)
    {
        return "";
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Updates the real-time axis value for live monitoring (safe for UI thread)
    /// </summary>
    /// <param name="newValue">The new axis value to display</param>
    public void UpdateRealTimeValue(short newValue)
    {
        // With no axis attached the reading is dropped. Only the value text and bar are refreshed;
        // the name, labels and checkbox are left as they are.
        if (_axis != null)
        {
            try
            {
                // Update axis value
                _axis.Value = newValue;
                
                // Update displays synchronously (we're on UI thread)
                UpdateAxisValue();
                UpdateProgressBar();
            }
            catch (OverflowException)
            {
                // If the update throws OverflowException, the axis is reset to 0, which draws as
                // 0.0% and a half-filled bar.
                _axis.Value = 0; // Fallback to safe value
                UpdateAxisValue();
                UpdateProgressBar();
            }
        }
    }

    #endregion

    #region Cleanup

    private void Cleanup()
    {
        // Clearing _axis is what lets OnLoaded take the subscription again from Axis on a later
        // load.
        if (_axis != null)
        {
            _axis.PropertyChanged -= OnAxisPropertyChanged;
            _axis = null;
        }
    }

    #endregion

    #region Helper Classes

    /// <summary>
    /// Helper class for dropdown options
    /// </summary>
    private class AxisDropdownOption
    {
        /// <summary>
        /// DisplayName becomes the ComboBoxItem's Content and Action its Tag in
        /// PopulateDropdownOptions.
        /// </summary>
        public string DisplayName { get; }
        public ControllerAction Action { get; }

        public AxisDropdownOption(string displayName, ControllerAction action)
        {
            DisplayName = displayName;
            Action = action;
        }
    }

    #endregion
}
