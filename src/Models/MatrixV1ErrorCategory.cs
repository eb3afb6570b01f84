namespace QuadeLia.Models;

/// <summary>
/// Categories of errors raised when reading a version 1 matrix payload.
/// </summary>
public enum MatrixV1ErrorCategory
{
    /// <summary>
    /// Reasons a version 1 matrix payload is rejected while it is being read.
    /// </summary>
    UnsupportedToken,
    MalformedPayload,
    InvalidCellType,
    EmptyMatrix,
    EmptyCell,
    RaggedRows,
    LimitExceeded,
    NestedMatrix,
    UnsupportedCapability,
}
