namespace QuadeLia.Extensions.Math;

/// <summary>
/// Represents mathematical operators supported by the OperationNumberTextBlock for inline calculations.
/// </summary>
public enum MathOperator
{
    /// <summary>
    /// Operators for inline calculation display.
    /// </summary>
    Add,
    Subtract,
    Multiply,
    Divide,
    Equal
}
