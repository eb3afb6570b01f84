/*
 * Sorts ControllerAction values so mapping code can decide where each may go. Two combined actions
 * stand for a DLT button plus the clutch reset button and expand into those parts, while every
 * other value expands to itself. Conflicts link each of four axis actions with its pair of
 * directional button actions, in both directions, so that an axis and its halves are not both
 * mapped. The axis and button checks split values into five axis actions, Unassigned, and buttons,
 * with combined actions counting as buttons. Display names come from a Description attribute,
 * falling back to the enum name.
 */
using System.ComponentModel;
using System.Reflection;

namespace QuadeLia.Controllers.Models;

/// <summary>
/// Extension methods for ControllerAction enum
/// </summary>
public static class ControllerActionExtensions
{
    /// <summary>
    /// Determines if this action is a combined action (multiple individual actions as one)
    /// </summary>
    public static bool IsCombinedAction(this ControllerAction action)
    {
        // Only these two values are combined. Another combined value would also need a case in
        // GetIndividualActions, or it would expand to itself.
        return action switch
        {
            ControllerAction.DLTLeftAndClutchReset => true,
            ControllerAction.DLTRightAndClutchReset => true,
            _ => false
        };
    }

    /// <summary>
    /// Gets the individual actions for a combined action
    /// </summary>
    public static List<ControllerAction> GetIndividualActions(this ControllerAction action)
    {
        return action switch
        {
            ControllerAction.DLTLeftAndClutchReset => new List<ControllerAction>
            {
                ControllerAction.DLTLeftButton,
                ControllerAction.ClutchResetButton
            },
            ControllerAction.DLTRightAndClutchReset => new List<ControllerAction>
            {
                ControllerAction.DLTRightButton,
                ControllerAction.ClutchResetButton
            },
            _ => new List<ControllerAction> { action } // Single action returns itself
        };
    }

    /// <summary>
    /// Gets actions that conflict with this action (bidirectional)
    /// </summary>
    public static List<ControllerAction> GetConflictingActions(this ControllerAction action)
    {
        // A new list is built on each call, so callers may change it. Actions outside the four
        // groups get an empty list.
        var conflicts = new List<ControllerAction>();

        // Main pointer conflicts
        if (action == ControllerAction.MainPointerX)
        {
            conflicts.Add(ControllerAction.MainPointerLeft);
            conflicts.Add(ControllerAction.MainPointerRight);
        }
        else if (action == ControllerAction.MainPointerY)
        {
            conflicts.Add(ControllerAction.MainPointerUp);
            conflicts.Add(ControllerAction.MainPointerDown);
        }
        else if (action == ControllerAction.MainPointerLeft || action == ControllerAction.MainPointerRight)
        {
            // This is the reverse of the rule above. MainPointerLeft yields [MainPointerX], while
            // MainPointerX yields [MainPointerLeft, MainPointerRight].
            conflicts.Add(ControllerAction.MainPointerX);
        }
        else if (action == ControllerAction.MainPointerUp || action == ControllerAction.MainPointerDown)
        {
            conflicts.Add(ControllerAction.MainPointerY);
        }

        // Vertical pointer conflicts
        if (action == ControllerAction.VerticalPointer)
        {
            conflicts.Add(ControllerAction.VerticalPointerUp);
            conflicts.Add(ControllerAction.VerticalPointerDown);
        }
        else if (action == ControllerAction.VerticalPointerUp || action == ControllerAction.VerticalPointerDown)
        {
            conflicts.Add(ControllerAction.VerticalPointer);
        }

        // Fuel control conflicts
        if (action == ControllerAction.FuelControl)
        {
            conflicts.Add(ControllerAction.FuelControlIncrease);
            conflicts.Add(ControllerAction.FuelControlDecrease);
        }
        else if (action == ControllerAction.FuelControlIncrease || action == ControllerAction.FuelControlDecrease)
        {
            conflicts.Add(ControllerAction.FuelControl);
        }

        // Power control conflicts
        if (action == ControllerAction.PowerControl)
        {
            conflicts.Add(ControllerAction.PowerControlIncrease);
            conflicts.Add(ControllerAction.PowerControlDecrease);
        }
        else if (action == ControllerAction.PowerControlIncrease || action == ControllerAction.PowerControlDecrease)
        {
            conflicts.Add(ControllerAction.PowerControl);
        }

        return conflicts;
    }

    /// <summary>
    /// Extension method to get user-friendly display name from enum
    /// </summary>
    public static string GetDisplayName(this ControllerAction action)
    {
        // GetField looks up the public enum field by the value's name. For a number with no named
        // member, ToString gives digits, no field matches, and those digits are returned below.
        var fieldInfo = action.GetType().GetField(action.ToString());
        if (fieldInfo != null)
        {
            var descriptionAttribute = (DescriptionAttribute?)Attribute.GetCustomAttribute(
                fieldInfo, typeof(DescriptionAttribute));
            if (descriptionAttribute != null)
            {
                return descriptionAttribute.Description;
            }
        }
        return action.ToString();
    }

    /// <summary>
    /// Checks if an action is for axis control
    /// </summary>
    public static bool IsAxisAction(this ControllerAction action)
    {
        // Directional variants such as MainPointerLeft are not axis actions, so they count as
        // buttons.
        return action == ControllerAction.MainPointerX ||
               action == ControllerAction.MainPointerY ||
               action == ControllerAction.VerticalPointer ||
               action == ControllerAction.FuelControl ||
               action == ControllerAction.PowerControl;
    }

    /// <summary>
    /// Checks if an action is for a button
    /// </summary>
    public static bool IsButtonAction(this ControllerAction action)
    {
        // Combined actions count as buttons here too, since none is an axis action. Only
        // Unassigned is neither an axis nor a button.
        return !action.IsAxisAction() && action != ControllerAction.Unassigned;
    }
}
