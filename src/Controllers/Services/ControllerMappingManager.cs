using QuadeLia.Controllers.Models;

namespace QuadeLia.Controllers.Services
{
    /// <summary>
    /// Keeps four indexes over the same controls in step: axis and individual button assignments
    /// keyed by action, combined mappings keyed by button id, and a control-id lookup keyed by the
    /// string from GetControlId.
    /// </summary>
    public class ControllerMappingManager
    {
        // Store axis assignments (action -> axis)
        private Dictionary<ControllerAction, ControllerAxis> axisAssignments;

        // Store button assignments (action -> button, excluding combined mapped actions)
        private Dictionary<ControllerAction, ControllerButton> buttonAssignments;

        // Store combined action button assignments
        private Dictionary<string, ControllerButton> combinedActionAssignments;

        // Quick lookup: control -> action mapping for faster conflict checking
        private Dictionary<string, ControllerAction> controlToActionMap;

        public ControllerMappingManager()
        {
            axisAssignments = new Dictionary<ControllerAction, ControllerAxis>();
            buttonAssignments = new Dictionary<ControllerAction, ControllerButton>();
            combinedActionAssignments = new Dictionary<string, ControllerButton>();
            controlToActionMap = new Dictionary<string, ControllerAction>();
        }

        /// <summary>
        /// Axes take only axis actions or Unassigned; buttons take any non-axis action, and
        /// combined actions pass at once. Any other control type is refused.
        /// </summary>
        public bool CanAssignAction(ControllerAction action, object control)
        {
            // Normal validation for non-bypassed assignments
            if (!FitsControlType(action, control)) return false;
            if (control is ControllerButton && action.IsCombinedAction()) return true; // Combined actions always allowed

            // Handle combined actions vs individual action conflicts
            if (action.IsCombinedAction())
            {
                // Combined actions are always allowed, regardless of individual action conflicts
                // The actual overwriting logic will be handled in AssignAction
                return control is ControllerButton;
            }

            // Handle individual actions - check constituent action conflicts
            var conflictingActions = action.GetConflictingActions();
            // Conflicts run both ways, so MainPointerX is refused while MainPointerLeft or
            // MainPointerRight is mapped, and the reverse holds too.
            foreach (var conflictingAction in conflictingActions)
            {
                // Check if the conflicting action is already mapped to ANY control
                if (axisAssignments.ContainsKey(conflictingAction))
                    return false;
                if (buttonAssignments.ContainsKey(conflictingAction))
                    return false;
            }

            return true;
        }

        // Axes take only axis actions or Unassigned; buttons take combined or non-axis actions.
        private static bool FitsControlType(ControllerAction action, object control) => control switch
        {
            ControllerAxis => action.IsAxisAction() || action == ControllerAction.Unassigned,
            ControllerButton => action.IsCombinedAction() || !action.IsAxisAction(),
            _ => false
        };

        // Function to assign an action to a control  
        public bool AssignAction(ControllerAction action, object control)
        {
            // Only an axis or a button yields an id, so any other object fails here before any
            // state changes.
            string controlId = GetControlId(control);
            if (string.IsNullOrEmpty(controlId)) return false;
            if (!FitsControlType(action, control)) return false;

            // Remove any existing assignment for this control first
            if (controlToActionMap.TryGetValue(controlId, out var existingAction))
            {
                // The old action is dropped from the dictionary matching the control's type, so a
                // button's combined mapping is removed by button id and not by action.
                if (control is ControllerAxis)
                {
                    axisAssignments.Remove(existingAction);
                }
                else if (control is ControllerButton btn)
                {
                    if (existingAction.IsCombinedAction())
                    {
                        combinedActionAssignments.Remove(btn.Id.ToString());
                    }
                    else
                    {
                        buttonAssignments.Remove(existingAction);
                    }
                }
            }

            // Remove existing assignments for the new action (handles overwriting)
            if (action != ControllerAction.Unassigned)
            {
                // Remove assignment of the action being assigned to another control
                if (axisAssignments.TryGetValue(action, out var oldAxis) && oldAxis != control)
                {
                    // The previous holder of this action is reset so each action has at most one
                    // control; its own dictionary entry is overwritten further down.
                    oldAxis.MappedAction = ControllerAction.Unassigned;
                    // Remove from lookup
                    string oldAxisId = GetControlId(oldAxis);
                    if (!string.IsNullOrEmpty(oldAxisId))
                    {
                        controlToActionMap.Remove(oldAxisId);
                    }
                }
                if (buttonAssignments.TryGetValue(action, out var oldButton) && oldButton != control)
                {
                    oldButton.MappedAction = ControllerAction.Unassigned;
                    // Remove from lookup
                    string oldButtonId = GetControlId(oldButton);
                    if (!string.IsNullOrEmpty(oldButtonId))
                    {
                        controlToActionMap.Remove(oldButtonId);
                    }
                }

                // Check if this is an individual action that's part of a combined action mapping
                // If the action being assigned is currently part of ANY combined action mapping...
                if (!action.IsCombinedAction())
                {
                    // Keys are gathered first and removed after the loop, since the dictionary is
                    // being enumerated while its entries are examined.
                    var combinedMappingsToRemove = new List<string>();

                    // Find all combined mappings that contain this action
                    foreach (var combinedMapping in combinedActionAssignments.ToList())
                    {
                        // Assigning DLTLeftButton to one button breaks a DLTLeftAndClutchReset
                        // mapping on any other button, because the combined mapping would fire
                        // that action too.
                        var combinedButton = combinedMapping.Value;

                        // ALLOW combination controls to keep their combined mappings
                        // Only remove if the combined mapping belongs to a DIFFERENT button AND contains this action
                        if (combinedButton != control &&
                            combinedButton.MappedAction.IsCombinedAction() &&
                            combinedButton.MappedAction.GetIndividualActions().Contains(action))
                        {
                            // ...break the combined mapping by removing it
                            combinedButton.MappedAction = ControllerAction.Unassigned;
                            combinedMappingsToRemove.Add(combinedMapping.Key);

                            // Remove from lookup
                            string btnId = GetControlId(combinedButton);
                            if (!string.IsNullOrEmpty(btnId))
                            {
                                controlToActionMap.Remove(btnId);
                            }
                        }
                    }

                    // Remove all the broken combined mappings
                    foreach (var key in combinedMappingsToRemove)
                    {
                        combinedActionAssignments.Remove(key);
                    }
                }
            }

            // Handle combined actions (multiple button assignment)
            if (action.IsCombinedAction())
            {
                // Combined actions return from this block without reaching CanAssignAction, so
                // constituent conflicts are resolved by removal rather than refusal.
                if (control is ControllerButton btn)
                {
                    // Always allow combined actions - store in separate dictionary
                    combinedActionAssignments[btn.Id.ToString()] = btn;

                    // Also remove any individual actions that might conflict
                    var individualActions = action.GetIndividualActions();
                    // Each constituent is taken out of individual assignments even when this same
                    // button held it, so one button never appears in both dictionaries.
                    foreach (var individualAction in individualActions)
                    {
                        // Remove any individual action assignments
                        if (buttonAssignments.TryGetValue(individualAction, out var individualBtn) && individualBtn != control)
                        {
                            individualBtn.MappedAction = ControllerAction.Unassigned;
                            string individualBtnId = GetControlId(individualBtn);
                            if (!string.IsNullOrEmpty(individualBtnId))
                            {
                                controlToActionMap.Remove(individualBtnId);
                            }
                        }
                        buttonAssignments.Remove(individualAction);
                    }

                    // Update lookup map for combined action
                    if (action != ControllerAction.Unassigned)
                    {
                        controlToActionMap[controlId] = action;
                    }
                    else
                    {
                        controlToActionMap.Remove(controlId);
                    }

                    return true;
                }
            }

            // Validate assignment
            if (!CanAssignAction(action, control))
                return false;

            // Store the assignment
            if (control is ControllerAxis axis)
            {
                // Unassigned on an axis is stored here as a key like any other action, while the
                // lookup entry for the control is removed below.
                axisAssignments[action] = axis;
            }
            else if (control is ControllerButton button)
            {
                // Regular individual action assignment
                buttonAssignments[action] = button;

                // Also remove this button from combined action assignments if it was there
                combinedActionAssignments.Remove(button.Id.ToString());
            }
            else
            {
                return false;
            }

            // Update lookup map
            if (action != ControllerAction.Unassigned)
            {
                controlToActionMap[controlId] = action;
            }
            else
            {
                controlToActionMap.Remove(controlId);
            }

            return true;
        }

        /// <summary>
        /// Clears the indexes only; the control's MappedAction is left as it is.
        /// </summary>
        public void ClearAssignment(object control)
        {
            // Remove from lookup map first
            string controlId = GetControlId(control);
            if (!string.IsNullOrEmpty(controlId))
            {
                controlToActionMap.Remove(controlId);
            }

            // Clear axis assignment
            if (control is ControllerAxis axis)
            {
                // Matched by reference, so every action held by this axis is removed, not only the
                // one in the lookup map.
                var actionsToRemove = axisAssignments.Where(kvp => kvp.Value == axis)
                                                   .Select(kvp => kvp.Key)
                                                   .ToList();
                foreach (var action in actionsToRemove)
                {
                    axisAssignments.Remove(action);
                }
            }
            // Clear button assignment  
            else if (control is ControllerButton button)
            {
                // Remove from individual button assignments
                var actionsToRemove = buttonAssignments.Where(kvp => kvp.Value == button)
                                                     .Select(kvp => kvp.Key)
                                                     .ToList();
                foreach (var action in actionsToRemove)
                {
                    buttonAssignments.Remove(action);
                }

                // Also remove from combined action assignments
                combinedActionAssignments.Remove(button.Id.ToString());
            }
        }

        public bool IsActionInCombinedMapping(ControllerAction action, ControllerButton button)
        {
            // Check if this button is mapped to a combined action that includes this action
            var buttonAction = button.MappedAction;
            // Reads the button's current MappedAction, not the stored assignments, so the result
            // follows the control even while the indexes lag behind it.
            return buttonAction.IsCombinedAction() && buttonAction.GetIndividualActions().Contains(action);
        }

        public List<ControllerButton> GetAllCombinedActionButtons()
        {
            return combinedActionAssignments.Values.ToList();
        }

        /// <summary>
        /// Actions shared by several combined mappings appear once per mapping; ClutchResetButton
        /// can be listed twice.
        /// </summary>
        public List<ControllerAction> GetAllIndividualActionsFromCombinedMappings()
        {
            var allIndividualActions = new List<ControllerAction>();

            foreach (var combinedButton in combinedActionAssignments.Values)
            {
                var action = combinedButton.MappedAction;
                if (action.IsCombinedAction())
                {
                    allIndividualActions.AddRange(action.GetIndividualActions());
                }
            }

            return allIndividualActions;
        }

        // Helper methods for quick lookup
        public bool IsActionMappedToAxis(ControllerAction action)
        {
            return axisAssignments.ContainsKey(action);
        }

        public bool IsActionMappedToButton(ControllerAction action)
        {
            return buttonAssignments.ContainsKey(action);
        }

        public ControllerAxis GetAxisForAction(ControllerAction action)
        {
            return axisAssignments.TryGetValue(action, out var axis) ? axis : null;
        }

        public ControllerButton GetButtonForAction(ControllerAction action)
        {
            return buttonAssignments.TryGetValue(action, out var button) ? button : null;
        }

        public void ClearAllAssignments()
        {
            axisAssignments.Clear();
            buttonAssignments.Clear();
            combinedActionAssignments.Clear();
            controlToActionMap.Clear();
        }

        /// <summary>
        /// The controls' MappedAction values are the source of truth; if two controls share an
        /// action the later one in enumeration order wins the action-keyed entry.
        /// </summary>
        public void RebuildFromController(ControllerInput controller)
        {
            ClearAllAssignments();

            // Rebuild axis assignments
            foreach (var axis in controller.Axes)
            {
                if (axis.MappedAction != ControllerAction.Unassigned)
                {
                    axisAssignments[axis.MappedAction] = axis;
                    string axisId = GetControlId(axis);
                    if (!string.IsNullOrEmpty(axisId))
                    {
                        controlToActionMap[axisId] = axis.MappedAction;
                    }
                }
            }

            // Rebuild button assignments - separate combined action mappings
            foreach (var button in controller.Buttons)
            {
                if (button.MappedAction != ControllerAction.Unassigned)
                {
                    string buttonId = GetControlId(button);

                    if (button.MappedAction.IsCombinedAction())
                    {
                        // Add to combined action assignments
                        combinedActionAssignments[button.Id.ToString()] = button;
                    }
                    else
                    {
                        // Add to individual button assignments
                        buttonAssignments[button.MappedAction] = button;
                    }

                    if (!string.IsNullOrEmpty(buttonId))
                    {
                        controlToActionMap[buttonId] = button.MappedAction;
                    }
                }
            }
        }

        /// <summary>
        /// Axis ids mix name and index so two axes with the same name stay distinct; buttons are
        /// keyed by Id only.
        /// </summary>
        private string GetControlId(object control)
        {
            return control switch
            {
                ControllerAxis axis => $"axis_{axis.Name}_{axis.Index}",
                ControllerButton button => $"button_{button.Id}",
                _ => null
            };
        }
    }
}
