using System;
using System.Collections.Generic;
using System.Linq;

#nullable enable

namespace QuadeLia.Extensions.Math;

/// <summary>
/// Static helper class providing easy-to-use methods for creating and managing MatrixControl instances
/// with proper typography alignment and consistent styling throughout ASTB Prep
/// </summary>
public static class MatrixHelper
{
    /// <summary>
    /// Default base font size used for matrix elements
    /// </summary>
    public const double DefaultBaseFontSize = 21.0;

    /// <summary>
    /// Creates a MatrixControl from a 2D string array
    /// </summary>
    /// <param name="matrix">2D array of matrix element strings</param>
    /// <param name="baseFontSize">Base font size for matrix elements (default: 21.0)</param>
    /// <param name="centered">Whether to center the matrix (default: true)</param>
    /// <returns>Configured MatrixControl instance</returns>
    public static MatrixControl CreateMatrix(string[][] matrix, double baseFontSize = DefaultBaseFontSize, bool centered = true)
    {
        // Any exception from the MatrixControl constructor is swallowed here and replaced by a 1x1
        // "?" matrix, so callers always get a control back and never see the failure. The fallback
        // uses a scale factor of 1.0 rather than the global factor, so a failed matrix does not
        // follow the user's text-size setting.
        try
        {
            // The scale factor is read from the app setting at construction time only; controls
            // made earlier keep their old size until UpdateMatrixTextSize or
            // UpdateMultipleMatricesTextSize is called on them.
            return new MatrixControl(matrix, baseFontSize, GlobalTextScaleFactor);
        }
        catch (Exception ex)
        {
            // Return a simple matrix with error indication as fallback
            return new MatrixControl(new string[][] { new string[] { "?" } }, baseFontSize, 1.0);
        }
    }

    /// <summary>
    /// Creates a MatrixControl from a 2D List structure
    /// </summary>
    /// <param name="matrix">2D list of matrix element strings</param>
    /// <param name="baseFontSize">Base font size for matrix elements</param>
    /// <param name="centered">Whether to center the matrix</param>
    /// <returns>Configured MatrixControl instance</returns>
    public static MatrixControl CreateMatrix(List<List<string>> matrix, double baseFontSize = DefaultBaseFontSize, bool centered = true)
    {
        try
        {
            // A null or empty list shows as a single "?" cell rather than an empty matrix.
            if (matrix == null || matrix.Count == 0)
            {
                return CreateMatrix(new string[][] { new string[] { "?" } }, baseFontSize, centered);
            }
            
            // Convert List<List<string>> to string[][]
            var jaggedArray = matrix.Select(row => row?.ToArray()).ToArray();
            return CreateMatrix(jaggedArray, baseFontSize, centered);
        }
        catch (Exception ex)
        {
            return CreateMatrix(new string[][] { new string[] { "?" } }, baseFontSize, centered);
        }
    }

    /// <summary>
    /// Creates a MatrixControl from a 2D numeric array, converting to strings
    /// </summary>
    /// <param name="matrix">2D array of numeric values</param>
    /// <param name="baseFontSize">Base font size for matrix elements</param>
    /// <param name="centered">Whether to center the matrix</param>
    /// <returns>Configured MatrixControl instance</returns>
    public static MatrixControl CreateMatrix(int[][] matrix, double baseFontSize = DefaultBaseFontSize, bool centered = true)
    {
        try
        {
            // A null or empty array shows as a single "0" cell.
            if (matrix == null || matrix.Length == 0)
            {
                return CreateMatrix(new string[][] { new string[] { "0" } }, baseFontSize, centered);
            }
            
            // Convert int[][] to string[][]
            var stringMatrix = matrix.Select(row => 
                row?.Select(element => element.ToString()).ToArray() ?? new string[] { "0" }
            ).ToArray();
            
            return CreateMatrix(stringMatrix, baseFontSize, centered);
        }
        catch (Exception ex)
        {
            return CreateMatrix(new string[][] { new string[] { "0" } }, baseFontSize, centered);
        }
    }

    /// <summary>
    /// Creates a MatrixControl from a 2D double array with formatting
    /// </summary>
    /// <param name="matrix">2D array of double values</param>
    /// <param name="baseFontSize">Base font size for matrix elements</param>
    /// <param name="decimalPlaces">Number of decimal places to display (default: 2)</param>
    /// <param name="centered">Whether to center the matrix</param>
    /// <returns>Configured MatrixControl instance</returns>
    public static MatrixControl CreateMatrix(double[][] matrix, double baseFontSize = DefaultBaseFontSize, int decimalPlaces = 2, bool centered = true)
    {
        try
        {
            // A null or empty array shows as a single "0.0" cell, whatever decimalPlaces is.
            if (matrix == null || matrix.Length == 0)
            {
                return CreateMatrix(new string[][] { new string[] { "0.0" } }, baseFontSize, centered);
            }
            
            // Standard fixed-point format: with decimalPlaces 2, 3.14159 shows as "3.14" and 2
            // shows as "2.00". Formatting follows the current culture, so the decimal separator
            // may be a comma. A negative decimalPlaces makes ToString throw, and the catch then
            // shows a single "0.0" cell.
            var format = $"F{decimalPlaces}";
            
            // Convert double[][] to string[][] with formatting
            var stringMatrix = matrix.Select(row => 
                row?.Select(element => element.ToString(format)).ToArray() ?? new string[] { "0.0" }
            ).ToArray();
            
            return CreateMatrix(stringMatrix, baseFontSize, centered);
        }
        catch (Exception ex)
        {
            return CreateMatrix(new string[][] { new string[] { "0.0" } }, baseFontSize, centered);
        }
    }

    /// <summary>
    /// Creates a standalone matrix element (for use as variable values)
    /// </summary>
    /// <param name="matrix">2D array of matrix element strings</param>
    /// <returns>Configured MatrixElement instance</returns>
    public static MatrixElement CreateMatrixElement(string[][] matrix)
    {
        // A construction failure yields a 1x1 "?" element, which matches the CreateMatrix
        // fallback.
        try
        {
            return new MatrixElement(matrix);
        }
        catch (Exception ex)
        {
            return new MatrixElement(new string[][] { new string[] { "?" } });
        }
    }

    /// <summary>
    /// Creates a standalone matrix element from List structure
    /// </summary>
    /// <param name="matrix">2D list of matrix element strings</param>
    /// <returns>Configured MatrixElement instance</returns>
    public static MatrixElement CreateMatrixElement(List<List<string>> matrix)
    {
        try
        {
            return new MatrixElement(matrix);
        }
        catch (Exception ex)
        {
            return new MatrixElement(new string[][] { new string[] { "?" } });
        }
    }

    /// <summary>
    /// Creates an identity matrix of specified size
    /// </summary>
    /// <param name="size">Size of the square identity matrix</param>
    /// <param name="baseFontSize">Base font size for matrix elements</param>
    /// <returns>MatrixControl with identity matrix</returns>
    public static MatrixControl CreateIdentityMatrix(int size, double baseFontSize = DefaultBaseFontSize)
    {
        try
        {
            // This guard throws on purpose so the catch below produces the 1x1 "1" fallback. Size
            // 0 or a negative size therefore yields [1] rather than an empty matrix.
            if (size <= 0)
                throw new ArgumentException("Size must be positive", nameof(size));
            
            var identityMatrix = new string[size][];
            for (int i = 0; i < size; i++)
            {
                identityMatrix[i] = new string[size];
                for (int j = 0; j < size; j++)
                {
                    // Diagonal cells are "1" and all others "0". For size 2 this gives
                    // {"1","0"},{"0","1"}.
                    identityMatrix[i][j] = (i == j) ? "1" : "0";
                }
            }
            
            return CreateMatrix(identityMatrix, baseFontSize);
        }
        catch (Exception ex)
        {
            // Return 1x1 identity as fallback
            return CreateMatrix(new string[][] { new string[] { "1" } }, baseFontSize);
        }
    }

    /// <summary>
    /// Creates a zero matrix of specified dimensions
    /// </summary>
    /// <param name="rows">Number of rows</param>
    /// <param name="columns">Number of columns</param>
    /// <param name="baseFontSize">Base font size for matrix elements</param>
    /// <returns>MatrixControl with zero matrix</returns>
    public static MatrixControl CreateZeroMatrix(int rows, int columns, double baseFontSize = DefaultBaseFontSize)
    {
        try
        {
            // Zero or negative dimensions take the same throw-and-catch route and yield a 1x1 "0"
            // matrix.
            if (rows <= 0 || columns <= 0)
                throw new ArgumentException("Dimensions must be positive");
            
            var zeroMatrix = new string[rows][];
            for (int i = 0; i < rows; i++)
            {
                zeroMatrix[i] = new string[columns];
                for (int j = 0; j < columns; j++)
                {
                    zeroMatrix[i][j] = "0";
                }
            }
            
            return CreateMatrix(zeroMatrix, baseFontSize);
        }
        catch (Exception ex)
        {
            // Return 1x1 zero matrix as fallback
            return CreateMatrix(new string[][] { new string[] { "0" } }, baseFontSize);
        }
    }

    /// <summary>
    /// Updates the text size of an existing matrix control
    /// </summary>
    /// <param name="matrixControl">Matrix control to update</param>
    /// <param name="newScaleFactor">New text scale factor (optional, uses global if null)</param>
    public static void UpdateMatrixTextSize(MatrixControl matrixControl, double? newScaleFactor = null)
    {
        try
        {
            // A null control is ignored, and update failures are swallowed, so a bad scale factor
            // leaves the control unchanged without any error.
            if (matrixControl == null)
                return;

            var scaleFactor = newScaleFactor ?? GlobalTextScaleFactor;
            matrixControl.UpdateTextScaleFactor(scaleFactor);
        }
        catch (Exception ex)
        {
            // Silently ignore update failures
        }
    }

    /// <summary>
    /// Updates text size for multiple matrix controls
    /// </summary>
    /// <param name="matrixControls">Collection of matrix controls to update</param>
    /// <param name="newScaleFactor">New text scale factor (optional, uses global if null)</param>
    public static void UpdateMultipleMatricesTextSize(IEnumerable<MatrixControl> matrixControls, double? newScaleFactor = null)
    {
        try
        {
            // When no factor is passed, the current global factor is read once and applied to
            // every control in the collection. Null entries are skipped. A null collection, or an
            // exception partway through, stops the loop quietly, and controls already updated keep
            // the new size. The updated count is not used outside this method.
            var scaleFactor = newScaleFactor ?? GlobalTextScaleFactor;
            int updated = 0;
            
            foreach (var matrixControl in matrixControls)
            {
                if (matrixControl != null)
                {
                    matrixControl.UpdateTextScaleFactor(scaleFactor);
                    updated++;
                }
            }
            
        }
        catch (Exception ex)
        {
        }
    }

    /// <summary>
    /// Gets the current global text scale factor
    /// </summary>
    public static double GlobalTextScaleFactor
    {
        get
        {
            try
            {
                var currentPercent = App.GeneralTextSizeSliderValue;
                // The setting holds a percentage, so a slider value of 125 gives a scale factor of
                // 1.25. If reading the setting throws, the factor falls back to 1.0.
                return currentPercent / 100.0; // Convert percentage to scale factor (100 -> 1.0)
            }
            catch (Exception ex)
            {
                return 1.0;
            }
        }
    }

    /// <summary>
    /// Updates the global text scale factor affecting all matrices created afterward
    /// </summary>
    /// <param name="newScaleFactor">New global scale factor</param>
    public static void UpdateGlobalTextScaleFactor(double newScaleFactor)
    {
        try
        {
            // The factor is clamped to 0.5..1.5 before it is stored as a percentage, so 2.0 is
            // saved as 150 and 0.25 as 50. GlobalTextScaleFactor then reads the stored value back
            // as 1.5 or 0.5, not as the value passed in.
            var newPercent = System.Math.Clamp(newScaleFactor, 0.5, 1.5) * 100.0; // Convert to percentage
            App.GeneralTextSizeSliderValue = newPercent;
        }
        catch (Exception ex)
        {
        }
    }

    /// <summary>
    /// Validates matrix dimensions and content before creating MatrixControl
    /// </summary>
    /// <param name="matrix">Matrix to validate</param>
    /// <returns>True if matrix is valid for MatrixControl</returns>
    public static bool ValidateMatrixInput(string[][] matrix)
    {
        try
        {
            if (matrix == null || matrix.Length == 0)
                return false;
            
            // The first row's length is the width every row must match. A null or empty first row
            // makes the grid invalid, so a 0-column matrix is rejected.
            int firstRowLength = matrix[0]?.Length ?? 0;
            if (firstRowLength == 0)
                return false;
            
            // Check if all rows have same length
            for (int i = 0; i < matrix.Length; i++)
            {
                // The grid is valid only if it is rectangular with no null rows or cells. For
                // example {"1","2"},{"3"} fails here.
                if (matrix[i] == null || matrix[i].Length != firstRowLength)
                    return false;
                
                // Check for null elements
                for (int j = 0; j < matrix[i].Length; j++)
                {
                    if (matrix[i][j] == null)
                        return false;
                }
            }
            
            return true;
        }
        catch (Exception ex)
        {
            return false;
        }
    }

    /// <summary>
    /// Creates matrix with validation - returns null if input is invalid
    /// </summary>
    /// <param name="matrix">Matrix to validate and create</param>
    /// <param name="baseFontSize">Base font size for matrix elements</param>
    /// <returns>MatrixControl instance or null if invalid input</returns>
    public static MatrixControl? CreateMatrixSafe(string[][] matrix, double baseFontSize = DefaultBaseFontSize)
    {
        // Unlike the CreateMatrix overloads, this returns null for a null, empty, ragged or
        // null-containing grid rather than a placeholder. A grid that passes validation can still
        // come back as the "?" fallback if the control itself fails to build.
        if (!ValidateMatrixInput(matrix))
            return null;
        
        return CreateMatrix(matrix, baseFontSize);
    }

    /// <summary>
    /// Creates matrix with validation from List structure - returns null if input is invalid
    /// </summary>
    /// <param name="matrix">Matrix to validate and create</param>
    /// <param name="baseFontSize">Base font size for matrix elements</param>
    /// <returns>MatrixControl instance or null if invalid input</returns>
    public static MatrixControl? CreateMatrixSafe(List<List<string>> matrix, double baseFontSize = DefaultBaseFontSize)
    {
        try
        {
            if (matrix == null || matrix.Count == 0)
                return null;
            
            // Null rows are kept as null so validation can reject them. Converting the rows to
            // arrays first lets this overload reuse the string[][] validation.
            var jaggedArray = matrix.Select(row => row?.ToArray()).ToArray();
            return CreateMatrixSafe(jaggedArray, baseFontSize);
        }
        catch (Exception ex)
        {
            return null;
        }
    }

    /// <summary>
    /// Provides common matrix examples for testing and documentation
    /// </summary>
    public static class Examples
    {
        /// <summary>
        /// Creates a simple 2x2 identity matrix
        /// </summary>
        public static MatrixControl Identity2x2 => CreateIdentityMatrix(2);

        /// <summary>
        /// Creates a simple 3x3 identity matrix
        /// </summary>
        public static MatrixControl Identity3x3 => CreateIdentityMatrix(3);

        /// <summary>
        /// Creates a simple 2x2 matrix with sample values
        /// </summary>
        public static MatrixControl Simple2x2 => CreateMatrix(new string[][] 
        {
            new string[] { "1", "2" },
            new string[] { "3", "4" }
        });

        /// <summary>
        /// Creates a matrix with variables (typical ASTB Prep usage)
        /// </summary>
        public static MatrixControl VariableMatrix => CreateMatrix(new string[][] 
        {
            new string[] { "x", "y", "z" },
            new string[] { "2x", "3y", "4z" },
            new string[] { "x²", "y²", "z²" }
        });

        /// <summary>
        /// Creates a mixed matrix with numbers and variables
        /// </summary>
        public static MatrixControl MixedMatrix => CreateMatrix(new string[][]
        {
            new string[] { "1", "2x", "3y+1" },
            new string[] { "0", "5", "z-2" },
            new string[] { "x+y", "0", "10" }
        });

        /// <summary>
        /// Creates a 2x2 matrix with fractions
        /// </summary>
        public static MatrixControl FractionMatrix => CreateMatrix(new string[][]
        {
            new string[] { "1/2", "2/3" },
            new string[] { "3/4", "5/6" }
        });

        /// <summary>
        /// Creates a column vector (3x1 matrix)
        /// </summary>
        public static MatrixControl ColumnVector => CreateMatrix(new string[][]
        {
            new string[] { "x" },
            new string[] { "y" },
            new string[] { "z" }
        });

        /// <summary>
        /// Creates a row vector (1x4 matrix)
        /// </summary>
        public static MatrixControl RowVector => CreateMatrix(new string[][]
        {
            new string[] { "a", "b", "c", "d" }
        });
    }
}
