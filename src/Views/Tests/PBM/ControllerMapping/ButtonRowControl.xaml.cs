/*
 * Shows one controller button as a row: its name, a pressed indicator, a marker and row tint for
 * combined actions, and a dropdown for choosing the action it is mapped to. The Button and
 * ControllerManager dependency properties feed private fields, and the Update methods read those
 * fields. PropertyChanged notifications for Pressed and MappedAction are queued on the dispatcher
 * and refresh only the affected parts. The manager supplies the dropdown labels, and a selection
 * goes back through the manager before the row is redrawn. The button subscription is dropped on
 * Unload and restored on Load.
 */
using QuadeLia.Controllers.Models;
using QuadeLia.Controllers.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using Windows.UI;

namespace QuadeLia.Views.Tests.PBM.ControllerMapping
{
    public sealed partial class ButtonRowControl : UserControl
    {
        // Store current button reference
        private ControllerButton _button;
        /// <summary>
        /// Cached copy of the ControllerManager property, written only by
        /// OnControllerManagerChanged. Every dropdown and mapping helper checks it for null before
        /// use.
        /// </summary>
        private ControllerManager _controllerManager;

        // Raised when the dropdown is opening
        public event EventHandler<ComboBox> DropdownOpening;

        /// <summary>
        /// Changes go through OnButtonChanged, which moves the PropertyChanged subscription from
        /// the old button to the new one and redraws the row. A null value detaches but leaves the
        /// shown text and colours as they were.
        /// </summary>
        public static readonly DependencyProperty ButtonProperty =
            DependencyProperty.Register(
                nameof(Button),
                typeof(ControllerButton),
                typeof(ButtonRowControl),
                new PropertyMetadata(null, OnButtonChanged));

        /// <summary>
        /// Changes rebuild the dropdown items, since the option labels depend on the manager's
        /// current mappings.
        /// </summary>
        public static readonly DependencyProperty ControllerManagerProperty =
            DependencyProperty.Register(
                nameof(ControllerManager),
                typeof(ControllerManager),
                typeof(ButtonRowControl),
                new PropertyMetadata(null, OnControllerManagerChanged));

        public ControllerButton Button
        {
            get => (ControllerButton)GetValue(ButtonProperty);
            set => SetValue(ButtonProperty, value);
        }

        public ControllerManager ControllerManager
        {
            get => (ControllerManager)GetValue(ControllerManagerProperty);
            set => SetValue(ControllerManagerProperty, value);
        }

        /// <summary>
        /// The Load and Unload handlers pair the subscriptions, so a row that leaves and re-enters
        /// the visual tree resubscribes without doubling handlers.
        /// </summary>
        public ButtonRowControl()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Set up dropdown opening handler
            if (ActionDropdown != null)
            {
                // Removing before adding keeps a single DropDownOpened handler even if Loaded
                // fires again without an Unloaded in between.
                ActionDropdown.DropDownOpened -= OnDropdownOpened;
                ActionDropdown.DropDownOpened += OnDropdownOpened;
            }

            // Reattach to the current button after an unload released it
            if (_button == null && Button != null)
            {
                // Button still holds the bound value after Cleanup nulled _button, so it is read
                // again here and the row is redrawn to pick up changes made while unloaded.
                _button = Button;
                _button.PropertyChanged += OnButtonPropertyChanged;
                UpdateButtonInfo();
            }
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (ActionDropdown != null)
            {
                ActionDropdown.DropDownOpened -= OnDropdownOpened;
            }

            // Detaches from the button so a long-lived ControllerButton does not keep this row
            // alive. After this, _button is null until the row is loaded again or the Button
            // property changes.
            Cleanup();
        }

        /// <summary>
        /// Passes ActionDropdown itself as the event argument, so a parent can act on the specific
        /// dropdown that is opening.
        /// </summary>
        private void OnDropdownOpened(object sender, object e)
        {
            // Fire event to notify parent that this dropdown is opening
            DropdownOpening?.Invoke(this, ActionDropdown);
        }

        private static void OnButtonChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ButtonRowControl control)
            {
                // Unsubscribe from previous button
                if (control._button != null)
                {
                    // The old handler must come off first; otherwise the previous button would
                    // keep calling into this row.
                    control._button.PropertyChanged -= control.OnButtonPropertyChanged;
                }

                control._button = e.NewValue as ControllerButton;

                // Subscribe to new button
                if (control._button != null)
                {
                    control._button.PropertyChanged += control.OnButtonPropertyChanged;
                }

                // Runs even when the new value is null, in which case UpdateButtonInfo returns at
                // once.
                control.UpdateButtonInfo();
            }
        }

        private static void OnControllerManagerChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ButtonRowControl control)
            {
                control._controllerManager = e.NewValue as ControllerManager;
                // Returns early while ActionDropdown or the manager is null; otherwise it rebuilds
                // the items from scratch.
                control.UpdateDropdownOptions();
            }
        }

        private void OnButtonPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ControllerButton.Pressed))
            {
                // PropertyChanged can be raised off the UI thread, for example by controller
                // polling. The update is queued on the control's dispatcher queue; with none, it
                // runs inline.
                var dispatcherQueue = this.DispatcherQueue;
                if (dispatcherQueue != null)
                {
                    // The result of TryEnqueue is ignored, so if the queue refuses the work, the
                    // indicator is not refreshed for that change.
                    dispatcherQueue.TryEnqueue(() =>
                    {
                        UpdateButtonIndicator();
                    });
                }
                else
                {
                    UpdateButtonIndicator();
                }
            }
            else if (e.PropertyName == nameof(ControllerButton.MappedAction))
            {
                var dispatcherQueue = this.DispatcherQueue;
                if (dispatcherQueue != null)
                {
                    // A MappedAction change affects the combined marker, the row tint and the
                    // dropdown selection, so all three are refreshed together, and the pressed
                    // indicator is left alone.
                    dispatcherQueue.TryEnqueue(() =>
                    {
                        UpdateCombinedIndicator();
                        UpdateRowStyling();
                        UpdateSelectedAction();
                    });
                }
                else
                {
                    UpdateCombinedIndicator();
                    UpdateRowStyling();
                    UpdateSelectedAction();
                }
            }
        }

        /// <summary>
        /// Refreshes only the pressed indicator from the button's current Pressed value. Unlike the
        /// PropertyChanged path, it runs on the calling thread without dispatching.
        /// </summary>
        public void UpdateButtonState()
        {
            UpdateButtonIndicator();
        }

        private void UpdateButtonInfo()
        {
            if (_button == null) return;
            // A null name shows a fixed placeholder. This is the full redraw used after loading,
            // after a Button change and after a selection.
            ButtonNameText.Text = _button.Name ?? "Unknown Button";
            UpdateButtonIndicator();
            UpdateCombinedIndicator();
            UpdateRowStyling();
            UpdateSelectedAction();
        }

        private void UpdateButtonIndicator()
        {
            if (_button == null) return;

            // Pressed uses the colour at full alpha (255). Released keeps the same RGB at alpha
            // 51, so the indicator dims rather than changing hue.
            var fillColor = _button.Pressed
                ? Windows.UI.Color.FromArgb(255, 75, 241, 0)
                : Windows.UI.Color.FromArgb(51, 75, 241, 0);

            ButtonIndicator.Fill = new SolidColorBrush(fillColor);
        }

        private void UpdateCombinedIndicator()
        {
            // When there is nothing to read, the marker's visibility stays as it was.
            if (_button?.MappedAction == null) return;

            bool isCombined = IsActionCombined(_button.MappedAction);
            CombinedIndicator.Visibility = isCombined ? Visibility.Visible : Visibility.Collapsed;
        }

        private void UpdateRowStyling()
        {
            // Combined actions get a stronger tint (background alpha 38, border alpha 102) than
            // other actions (13 and 51). Both branches use the same RGB; only the alpha differs.
            if (_button?.MappedAction == null || RowBorder == null) return;

            bool isCombined = IsActionCombined(_button.MappedAction);

            if (isCombined)
            {
                var purpleColor = Windows.UI.Color.FromArgb(38, 75, 241, 0);
                var purpleBorderColor = Windows.UI.Color.FromArgb(102, 75, 241, 0);

                RowBorder.Background = new SolidColorBrush(purpleColor);
                RowBorder.BorderBrush = new SolidColorBrush(purpleBorderColor);
            }
            else
            {
                var defaultColor = Windows.UI.Color.FromArgb(13, 75, 241, 0);
                var defaultBorderColor = Windows.UI.Color.FromArgb(51, 75, 241, 0);

                RowBorder.Background = new SolidColorBrush(defaultColor);
                RowBorder.BorderBrush = new SolidColorBrush(defaultBorderColor);
            }
        }

        private void UpdateDropdownOptions()
        {
            if (_controllerManager == null || ActionDropdown == null) return;

            // Clearing first makes the list match a fresh CreateDropdownOptions result, with
            // nothing left over from an earlier build.
            ActionDropdown.Items.Clear();

            var options = CreateDropdownOptions();
            foreach (var option in options)
            {
                // The action goes in Tag so the selection handler can read it back. Header rows
                // get IsSelectable false and so are disabled and cannot be picked.
                var comboBoxItem = new ComboBoxItem
                {
                    Content = option.DisplayName,
                    Tag = option.Action,
                    IsEnabled = option.IsSelectable
                };

                // Style headers differently
                if (option.IsHeader)
                {
                    comboBoxItem.FontWeight = FontWeights.Bold;
                    comboBoxItem.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(179, 75, 241, 0));
                    comboBoxItem.FontSize = 12;
                }

                ActionDropdown.Items.Add(comboBoxItem);
            }

            // Selects the button's current action again, because clearing the items dropped the
            // previous selection.
            UpdateSelectedAction();
        }

        private List<DropdownOption> CreateDropdownOptions()
        {
            // The resulting order is Unassigned, then a Combined Controls header with the two
            // combined actions, then one header per group. For example, DLTLeftButton and
            // DLTRightButton land under DLT Controls, ClutchResetButton under Emergency Controls,
            // and every other button action under Other Controls.
            var options = new List<DropdownOption>();

            // Add unassigned option
            options.Add(new DropdownOption("Unassigned", ControllerAction.Unassigned, true, false));

            // Add combined controls
            options.Add(new DropdownOption("─── Combined Controls ───", ControllerAction.Unassigned, false, true));
            options.Add(new DropdownOption(
                ControllerAction.DLTLeftAndClutchReset.GetDisplayName(),
                ControllerAction.DLTLeftAndClutchReset, true, false));
            options.Add(new DropdownOption(
                ControllerAction.DLTRightAndClutchReset.GetDisplayName(),
                ControllerAction.DLTRightAndClutchReset, true, false));

            // Add button actions grouped by type
            var buttonActions = GetButtonActions();
            // Combined actions and Unassigned are filtered out because they already appear above.
            // Groups are ordered by header text, which puts DLT, Emergency and Other in that
            // order.
            var groupedActions = buttonActions
                .Where(a => !IsActionCombined(a))
                .Where(a => a != ControllerAction.Unassigned)
                .GroupBy(GetActionGroup)
                .OrderBy(g => g.Key);

            foreach (var group in groupedActions)
            {
                if (group.Any())
                {
                    options.Add(new DropdownOption($"─── {group.Key} ───", ControllerAction.Unassigned, false, true));

                    // Within a group, items are sorted by enum member name, not by display name.
                    foreach (var action in group.OrderBy(a => a.ToString()))
                    {
                        string displayText = CreateOptionText(action);
                        options.Add(new DropdownOption(displayText, action, true, false));
                    }
                }
            }

            return options;
        }

        /// <summary>
        /// At most one note is added, checked in this order: axis use, membership in a combined
        /// action, then the manager's IsActionMapped check given this row's button. For example, if
        /// GetAxisMappingInfo returns "X", the label reads "Name (Used by X)" and the later checks
        /// are skipped. Without a manager, the plain display name is returned.
        /// </summary>
        private string CreateOptionText(ControllerAction action)
        {
            string displayName = action.GetDisplayName();

            if (_controllerManager != null)
            {
                // Check what the action is mapped to (axes or individual buttons)
                string mappingInfo = GetAxisMappingInfo(action);
                if (!string.IsNullOrEmpty(mappingInfo))
                {
                    return $"{displayName} (Used by {mappingInfo})";
                }

                // Check if it's part of combined actions
                string combinedInfo = GetCombinedActionMappingInfo(action);
                if (!string.IsNullOrEmpty(combinedInfo))
                {
                    return $"{displayName} (Part of {combinedInfo})";
                }

                // Check if already mapped to another button
                if (IsActionMapped(action))
                {
                   return $"{displayName} (Mapped)";
                }
            }

            return displayName;
        }

        private void UpdateSelectedAction()
        {
            // Headers also carry Unassigned in Tag, but the Unassigned option is first in the
            // list. Breaking on the first match therefore selects that option and never a header.
            if (_button?.MappedAction == null || ActionDropdown == null) return;

            foreach (ComboBoxItem item in ActionDropdown.Items)
            {
                if (item.Tag is ControllerAction action && action == _button.MappedAction)
                {
                    ActionDropdown.SelectedItem = item;
                    break;
                }
            }
        }

        private void OnActionSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only a ComboBoxItem tagged with a ControllerAction is acted on, so a selection
            // change with no added item is ignored.
            if (e.AddedItems.FirstOrDefault() is ComboBoxItem { Tag: ControllerAction selectedAction })
            {
                if (_button != null && _controllerManager != null)
                {
                    HandleActionSelection(selectedAction);
                }
            }
        }

        private void HandleActionSelection(ControllerAction newAction)
        {
            if (_button == null || _controllerManager == null) return;

            // Choosing Unassigned only clears this button's assignment; no other mappings are
            // touched.
            if (newAction == ControllerAction.Unassigned)
            {
                _controllerManager.MappingManager.ClearAssignment(_button);
                _button.MappedAction = ControllerAction.Unassigned;
            }
            else
            {
                // Before assigning, the chosen action, or each part of a combined action, is
                // passed to the manager's calls that clear conflicting axis mappings and existing
                // mapped actions.
                if (newAction.IsCombinedAction())
                {
                    var individualActions = newAction.GetIndividualActions();
                    foreach (var individualAction in individualActions)
                    {
                        _controllerManager.ClearConflictingAxisMappings(individualAction);
                        _controllerManager.ClearMappedAction(individualAction);
                    }
                }
                else
                {
                    _controllerManager.ClearConflictingAxisMappings(newAction);
                    _controllerManager.ClearMappedAction(newAction);
                }

                // This button's old assignment is cleared before the new one is assigned, and
                // MappedAction is set after the manager has recorded it.
                _controllerManager.MappingManager.ClearAssignment(_button);
                _controllerManager.MappingManager.AssignAction(newAction, _button);
                _button.MappedAction = newAction;
            }


            // Profile bookkeeping happens only while a profile is being edited. The unsaved flag
            // is recomputed by comparison rather than just set, and the controllers are synced.
            // The save is started without awaiting, so its completion and errors are not observed
            // here.
            if (_controllerManager?.IsEditingProfile == true)
            {
                // Update unsaved changes flag
                _controllerManager.HasUnsavedChanges = _controllerManager.HasProfileBeenModified();

                // Sync controllers to active profile
                _controllerManager.SyncControllersToActiveProfile();

                // Save profiles
                _ = _controllerManager.SaveProfilesAsync();
            }

            // Update display
            var dp = DispatcherQueue.GetForCurrentThread();
            // GetForCurrentThread returns null off a dispatcher thread, and the redraw is then
            // skipped. At Low priority it runs after work already queued at higher priority.
            dp?.TryEnqueue(DispatcherQueuePriority.Low, () =>
            {
                UpdateButtonInfo();
            });
        }

        private bool IsActionCombined(ControllerAction action)
        {
            // The combined set is fixed at these two actions. Both the option builder and the row
            // styling rely on this check.
            return action == ControllerAction.DLTLeftAndClutchReset ||
                   action == ControllerAction.DLTRightAndClutchReset;
        }

        /// <summary>
        /// Maps each combined action to its DLT button plus ClutchResetButton; any other action
        /// yields a one-item list holding itself.
        /// </summary>
        private List<ControllerAction> GetIndividualActions(ControllerAction combinedAction)
        {
            return combinedAction switch
            {
                ControllerAction.DLTLeftAndClutchReset => new()
                {
                    ControllerAction.DLTLeftButton,
                    ControllerAction.ClutchResetButton
                },
                ControllerAction.DLTRightAndClutchReset => new()
                {
                    ControllerAction.DLTRightButton,
                    ControllerAction.ClutchResetButton
                },
                _ => new() { combinedAction }
            };
        }

        /// <summary>
        /// Takes every enum value and keeps those IsButtonAction accepts, in declared enum order.
        /// </summary>
        private List<ControllerAction> GetButtonActions()
        {
            // Only get actual button actions, exclude axis actions
            return Enum.GetValues<ControllerAction>()
                .Where(IsButtonAction)
                .ToList();
        }

        private bool IsButtonAction(ControllerAction action)
        {
            // Excludes Unassigned and the five pointer and control actions, so only button-style
            // actions reach the dropdown groups.
            return action != ControllerAction.Unassigned &&
                   action != ControllerAction.MainPointerX &&
                   action != ControllerAction.MainPointerY &&
                   action != ControllerAction.VerticalPointer &&
                   action != ControllerAction.FuelControl &&
                   action != ControllerAction.PowerControl;
        }

        private string GetActionGroup(ControllerAction action)
        {
            // Any action not listed falls into Other Controls, so enum members not named here
            // appear there.
            return action switch
            {
                ControllerAction.DLTLeftButton or
                ControllerAction.DLTRightButton => "DLT Controls",
                ControllerAction.ClutchResetButton => "Emergency Controls",
                _ => "Other Controls"
            };
        }

        /// <summary>
        /// Returning null without a manager lets CreateOptionText skip the axis note.
        /// </summary>
        private string GetAxisMappingInfo(ControllerAction action)
        {
            if (_controllerManager == null) return null;
            return _controllerManager.GetAxisMappingInfo(action);
        }

        private string GetCombinedActionMappingInfo(ControllerAction action)
        {
            if (_controllerManager == null) return null;
            return _controllerManager.GetCombinedActionMappingInfo(action);
        }

        private bool IsActionMapped(ControllerAction action)
        {
            if (_controllerManager == null) return false;
            // Passes this row's button along with the action; without a manager the result is
            // false and no Mapped note is added.
            return _controllerManager.IsActionMapped(action, _button);
        }

        private void Cleanup()
        {
            // Unsubscribing and nulling _button lets OnLoaded detect that it must reattach.
            if (_button != null)
            {
                _button.PropertyChanged -= OnButtonPropertyChanged;
                _button = null;
            }
        }

        /// <summary>
        /// Describes one dropdown row before it becomes a ComboBoxItem. Headers use Unassigned as
        /// their action and are built with IsSelectable false.
        /// </summary>
        private class DropdownOption
        {
            public string DisplayName { get; }
            public ControllerAction Action { get; }
            public bool IsSelectable { get; }
            public bool IsHeader { get; }

            public DropdownOption(string displayName, ControllerAction action, bool isSelectable, bool isHeader)
            {
                DisplayName = displayName;
                Action = action;
                IsSelectable = isSelectable;
                IsHeader = isHeader;
            }
        }
    }
}
