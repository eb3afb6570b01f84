/*
 * Lists every action a physical controller input can be bound to. Each value carries a
 * System.ComponentModel Description attribute holding its display label. Continuous controls such
 * as Fuel Control and Power Control sit beside separate Increase and Decrease entries.
 */
using System.ComponentModel;

namespace QuadeLia.Controllers.Models;

/// <summary>
/// Represents all possible actions that can be triggered by the physical controller.
/// </summary>
public enum ControllerAction
{
    /// <summary>
    /// Unassigned has value 0, so a default or unset ControllerAction reads as Unassigned.
    /// </summary>
    [Description("Unassigned")]
    Unassigned,
    [Description("Main Pointer X")]
    MainPointerX,
    [Description("Main Pointer Y")]
    MainPointerY,
    [Description("Main Pointer Left")]
    MainPointerLeft,
    [Description("Main Pointer Right")]
    MainPointerRight,
    [Description("Main Pointer Up")]
    MainPointerUp,
    [Description("Main Pointer Down")]
    MainPointerDown,
    [Description("Vertical Pointer")]
    VerticalPointer,
    [Description("Vertical Pointer Up")]
    VerticalPointerUp,
    [Description("Vertical Pointer Down")]
    VerticalPointerDown,
    [Description("DLT Left Button")]
    DLTLeftButton,
    [Description("DLT Right Button")]
    DLTRightButton,
    [Description("Fuel Control")]
    FuelControl,
    [Description("Fuel Control Increase")]
    FuelControlIncrease,
    [Description("Fuel Control Decrease")]
    FuelControlDecrease,
    [Description("Power Control")]
    PowerControl,
    [Description("Power Control Increase")]
    PowerControlIncrease,
    [Description("Power Control Decrease")]
    PowerControlDecrease,
    [Description("Clutch Reset Button")]
    ClutchResetButton,
    /// <summary>
    /// The last two entries name two-button combinations, as their labels show.
    /// </summary>
    [Description("DLT Left + Clutch Reset")]
    DLTLeftAndClutchReset,
    [Description("DLT Right + Clutch Reset")]
    DLTRightAndClutchReset
}
