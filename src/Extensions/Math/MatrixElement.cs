using System;
using System.Collections.Generic;
using System.Linq;

namespace QuadeLia.Extensions.Math
{
    /// <summary>
    /// Represents a matrix element in LaTeX formula.
    /// </summary>
    public class MatrixElement : MathElement
    {
        /// <summary>
        /// Gets the matrix as a 2D array of strings
        /// </summary>
        public string[][] Matrix { get; }

        /// <summary>
        /// Gets the number of rows
        /// </summary>
        public int Rows => Matrix.Length;

        /// <summary>
        /// Gets the number of columns
        /// </summary>
        public int Columns => Matrix.FirstOrDefault()?.Length ?? 0;

        /// <summary>
        /// Gets the dimensions as "RxC" string
        /// </summary>
        public string Dimensions => $"{Rows}x{Columns}";

        /// <summary>
        /// Gets a unique identifier for this matrix based on its dimensions
        /// </summary>
        public string MatrixIdentifier => $"matrix_{Dimensions}_{GetHashCode()}";

        /// <summary>
        /// Initializes a new instance of the MatrixElement class
        /// </summary>
        /// <param name="matrix">2D array of strings representing matrix elements</param>
        /// <exception cref="ArgumentNullException">Thrown when matrix is null</exception>
        /// <exception cref="ArgumentException">Thrown when matrix is empty or has inconsistent column counts</exception>
        public MatrixElement(string[][] matrix)
        {
            // The array is stored as given, not copied, so later changes to the caller's rows show
            // through Rows, Columns and every accessor.
            Matrix = matrix ?? throw new ArgumentNullException(nameof(matrix));

            if (matrix.Length == 0)
                throw new ArgumentException("Matrix cannot be empty", nameof(matrix));

            // Check for consistent column count
            int expectedColumnCount = matrix[0]?.Length ?? 0;
            // A null first row also lands here, because the null-conditional yields 0 columns.
            if (expectedColumnCount == 0)
                throw new ArgumentException("Matrix rows cannot be empty", nameof(matrix));

            for (int i = 0; i < matrix.Length; i++)
            {
                // The null test must come before Length, or a null row after the first would throw
                // NullReferenceException instead of the documented ArgumentException.
                if (matrix[i] == null || matrix[i].Length != expectedColumnCount)
                    throw new ArgumentException($"All matrix rows must have {expectedColumnCount} columns", nameof(matrix));
            }
        }

        /// <summary>
        /// Initializes a new instance of the MatrixElement class from List of Lists
        /// </summary>
        /// <param name="matrix">List of lists representing matrix elements</param>
        /// <exception cref="ArgumentNullException">Thrown when matrix is null</exception>
        /// <exception cref="ArgumentException">Thrown when matrix is empty or has inconsistent column counts</exception>
        public MatrixElement(List<List<string>> matrix) : this(matrix?.Select(row => row?.ToArray()).ToArray())
        {
            // Constructor chaining handles conversion and null checks
        }

        /// <summary>
        /// Gets the display text representation of the matrix
        /// </summary>
        public override string DisplayText
        {
            get
            {
                // Format: [a, b, c] / [d, e, f]
                var rows = Matrix.Select(row => $"[{string.Join(", ", row)}]");
                return $"Matrix {Dimensions}:\n{string.Join("\n", rows)}";
            }
        }

        /// <summary>
        /// Gets the estimated width based on matrix dimensions
        /// </summary>
        public override double EstimatedWidth
        {
            get
            {
                try
                {
                    // Estimate width based on content and dimensions
                    double baseWidth = 0;

                    // Calculate width based on the longest element in each column
                    for (int col = 0; col < Columns; col++)
                    {
                        double maxColWidth = 0;
                        for (int row = 0; row < Rows; row++)
                        {
                            // Estimate width based on character count
                            double elementWidth = (Matrix[row][col]?.Length ?? 0) * 12; // Approximate character width
                            maxColWidth = System.Math.Max(maxColWidth, elementWidth);
                        }
                        baseWidth += maxColWidth + 15; // Add padding between elements
                    }

                    // Add width for brackets
                    double bracketWidth = 20; // 10px on each side
                    double containerPadding = 20; // 10px padding on each side

                    // Example: a 2x2 matrix whose longest cells are 1 and 3 characters gives (12 +
                    // 15) + (36 + 15) + 20 + 20 = 118.
                    return baseWidth + bracketWidth + containerPadding;
                }
                catch (Exception)
                {
                    // Used only if the per-column loop throws, so it stays roughly proportional to
                    // the column count.
                    return Columns * 50; // Fallback estimate
                }
            }
        }

        /// <summary>
        /// Gets the estimated height based on matrix dimensions
        /// </summary>
        public override double EstimatedHeight
        {
            get
            {
                try
                {
                    // Estimate height based on rows and font size
                    double baseFontSize = 30; // Assuming base font size
                    // Rows is always at least 1 once construction succeeds, so this spacing is
                    // never negative.
                    double rowSpacing = (Rows - 1) * 8; // Add spacing between rows

                    double containerPadding = 20; // 10px padding on top and bottom

                    // Example: 3 rows give 3 * 30 + 2 * 8 + 20 = 126; a single row has no row
                    // spacing, so 1 row gives 50.
                    return (Rows * baseFontSize) + rowSpacing + containerPadding;
                }
                catch (Exception)
                {
                    return Rows * 40; // Fallback estimate
                }
            }
        }

        /// <summary>
        /// Gets an element at specific position
        /// </summary>
        /// <param name="row">Row index (0-based)</param>
        /// <param name="column">Column index (0-based)</param>
        /// <returns>The element at specified position</returns>
        /// <exception cref="ArgumentOutOfRangeException">Thrown if indices are out of bounds</exception>
        public string GetElement(int row, int column)
        {
            if (row < 0 || row >= Rows)
                throw new ArgumentOutOfRangeException(nameof(row), $"Row index must be between 0 and {Rows - 1}");

            if (column < 0 || column >= Columns)
                throw new ArgumentOutOfRangeException(nameof(column), $"Column index must be between 0 and {Columns - 1}");

            return Matrix[row][column];
        }

        /// <summary>
        /// Gets a row from the matrix
        /// </summary>
        /// <param name="row">Row index (0-based)</param>
        /// <returns>Array of elements in the specified row</returns>
        /// <exception cref="ArgumentOutOfRangeException">Thrown if row index is out of bounds</exception>
        public string[] GetRow(int row)
        {
            if (row < 0 || row >= Rows)
                throw new ArgumentOutOfRangeException(nameof(row), $"Row index must be between 0 and {Rows - 1}");

            // Returns the stored row array itself, so writes into it change this matrix; GetColumn
            // instead builds a new array.
            return Matrix[row];
        }

        /// <summary>
        /// Gets a column from the matrix
        /// </summary>
        /// <param name="column">Column index (0-based)</param>
        /// <returns>Array of elements in the specified column</returns>
        /// <exception cref="ArgumentOutOfRangeException">Thrown if column index is out of bounds</exception>
        public string[] GetColumn(int column)
        {
            if (column < 0 || column >= Columns)
                throw new ArgumentOutOfRangeException(nameof(column), $"Column index must be between 0 and {Columns - 1}");

            string[] result = new string[Rows];
            for (int i = 0; i < Rows; i++)
            {
                result[i] = Matrix[i][column];
            }
            return result;
        }

        /// <summary>
        /// Creates a matrix control for rendering this matrix
        /// </summary>
        /// <param name="baseFontSize">Base font size for elements</param>
        /// <param name="textScaleFactor">Scale factor for text</param>
        /// <returns>Configured MatrixControl</returns>
        public MatrixControl CreateControl(double baseFontSize = 21, double textScaleFactor = 1.0)
        {
            // The control receives the same array instance, so later changes to the matrix show up
            // the next time the control rebuilds.
            return new MatrixControl(Matrix, baseFontSize, textScaleFactor);
        }

        /// <summary>
        /// Checks if this matrix has the same dimensions as another matrix
        /// </summary>
        /// <param name="other">Other matrix to compare</param>
        /// <returns>True if dimensions match</returns>
        public bool HasSameDimensionsAs(MatrixElement other)
        {
            // Null counts as a mismatch, not an error, so callers can pass an unchecked reference.
            if (other == null) return false;
            // Compares shape only; use Equals to compare cell contents as well.
            return Rows == other.Rows && Columns == other.Columns;
        }

        /// <summary>
        /// Checks if this matrix is square (rows == columns)
        /// </summary>
        public bool IsSquare => Rows == Columns;

        /// <summary>
        /// Checks if this matrix is a row vector (1xn)
        /// </summary>
        public bool IsRowVector => Rows == 1 && Columns > 1;

        /// <summary>
        /// Checks if this matrix is a column vector (nx1)
        /// </summary>
        public bool IsColumnVector => Rows > 1 && Columns == 1;

        /// <summary>
        /// Checks if this matrix is a scalar (1x1)
        /// </summary>
        public bool IsScalar => Rows == 1 && Columns == 1;

        /// <summary>
        /// Creates a deep copy of this matrix
        /// </summary>
        /// <returns>New MatrixElement with copied data</returns>
        public MatrixElement Clone()
        {
            string[][] newMatrix = new string[Rows][];
            for (int i = 0; i < Rows; i++)
            {
                // Each row is a new array so the copy shares no row with this matrix; the strings
                // themselves are shared, which is harmless since strings are immutable.
                newMatrix[i] = new string[Columns];
                for (int j = 0; j < Columns; j++)
                {
                    newMatrix[i][j] = Matrix[i][j];
                }
            }
            // Re-running the constructor checks is harmless here because this matrix already
            // passed them.
            return new MatrixElement(newMatrix);
        }

        /// <summary>
        /// Gets a string representation of the matrix
        /// </summary>
        /// <returns>String representation</returns>
        public override string ToString()
        {
            // MatrixIdentifier embeds GetHashCode, which covers every cell, so two matrices with
            // the same text give the same identifier.
            return $"MatrixElement {Dimensions}: {MatrixIdentifier}";
        }

        /// <summary>
        /// Gets a hash code for this matrix
        /// </summary>
        public override int GetHashCode()
        {
            // unchecked lets the running hash wrap on overflow instead of throwing, which large
            // matrices reach quickly at a multiplier of 23.
            unchecked
            {
                int hash = 17;
                hash = hash * 23 + Rows.GetHashCode();
                hash = hash * 23 + Columns.GetHashCode();

                // Include every element in the hash
                for (int i = 0; i < Rows; i++)
                {
                    for (int j = 0; j < Columns; j++)
                    {
                        // Null cells hash as 0, so a null cell and an empty-string cell can hash
                        // the same while Equals treats them as different; only equal matrices are
                        // required to share a hash.
                        hash = hash * 23 + (Matrix[i][j]?.GetHashCode() ?? 0);
                    }
                }

                return hash;
            }
        }

        /// <summary>
        /// Checks equality with another object
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is not MatrixElement other)
                return false;

            if (Rows != other.Rows || Columns != other.Columns)
                return false;

            for (int i = 0; i < Rows; i++)
            {
                for (int j = 0; j < Columns; j++)
                {
                    // String != compares contents ordinally, so two matrices built from separate
                    // arrays with the same text are equal; null cells equal only null cells.
                    if (Matrix[i][j] != other.Matrix[i][j])
                        return false;
                }
            }

            return true;
        }
    }

    /// <summary>
    /// Factory for creating matrix elements from various sources
    /// </summary>
    public static class MatrixElementFactory
    {
        /// <summary>
        /// Creates a matrix element from a 2D string array
        /// </summary>
        /// <param name="matrix">2D array of strings</param>
        /// <returns>New MatrixElement</returns>
        public static MatrixElement CreateMatrix(string[][] matrix)
        {
            return new MatrixElement(matrix);
        }

        /// <summary>
        /// Creates a matrix element from List of Lists
        /// </summary>
        /// <param name="matrix">List of lists</param>
        /// <returns>New MatrixElement</returns>
        public static MatrixElement CreateMatrix(List<List<string>> matrix)
        {
            return new MatrixElement(matrix);
        }

        /// <summary>
        /// Creates a square identity matrix of given size
        /// </summary>
        /// <param name="size">Size of the square matrix</param>
        /// <returns>Identity MatrixElement</returns>
        public static MatrixElement CreateIdentityMatrix(int size)
        {
            if (size <= 0)
                throw new ArgumentException("Size must be positive", nameof(size));

            string[][] matrix = new string[size][];
            for (int i = 0; i < size; i++)
            {
                matrix[i] = new string[size];
                for (int j = 0; j < size; j++)
                {
                    // Cells hold the text "1" and "0", not numbers, to match the string-only
                    // model.
                    matrix[i][j] = (i == j) ? "1" : "0";
                }
            }

            return new MatrixElement(matrix);
        }

        /// <summary>
        /// Creates a zero matrix of given dimensions
        /// </summary>
        /// <param name="rows">Number of rows</param>
        /// <param name="columns">Number of columns</param>
        /// <returns>Zero MatrixElement</returns>
        public static MatrixElement CreateZeroMatrix(int rows, int columns)
        {
            // Zero or negative sizes are rejected here with a clearer message before the
            // constructor's own empty-matrix check would run.
            if (rows <= 0 || columns <= 0)
                throw new ArgumentException("Dimensions must be positive");

            string[][] matrix = new string[rows][];
            for (int i = 0; i < rows; i++)
            {
                matrix[i] = new string[columns];
                for (int j = 0; j < columns; j++)
                {
                    matrix[i][j] = "0";
                }
            }

            return new MatrixElement(matrix);
        }

        /// <summary>
        /// Creates a 2x2 matrix from four values
        /// </summary>
        /// <param name="a11">Top-left element</param>
        /// <param name="a12">Top-right element</param>
        /// <param name="a21">Bottom-left element</param>
        /// <param name="a22">Bottom-right element</param>
        /// <returns>2x2 MatrixElement</returns>
        public static MatrixElement Create2x2(string a11, string a12, string a21, string a22)
        {
            // Null arguments become null cells; the constructor rejects only null rows, so such a
            // matrix is still built.
            return new MatrixElement(new[]
            {
                new[] { a11, a12 },
                new[] { a21, a22 }
            });
        }

        /// <summary>
        /// Creates a 3x3 matrix from nine values
        /// </summary>
        /// <param name="a11">Top-left element</param>
        /// <param name="a12">Top-middle element</param>
        /// <param name="a13">Top-right element</param>
        /// <param name="a21">Middle-left element</param>
        /// <param name="a22">Middle-middle element</param>
        /// <param name="a23">Middle-right element</param>
        /// <param name="a31">Bottom-left element</param>
        /// <param name="a32">Bottom-middle element</param>
        /// <param name="a33">Bottom-right element</param>
        /// <returns>3x3 MatrixElement</returns>
        public static MatrixElement Create3x3(
            string a11, string a12, string a13,
            string a21, string a22, string a23,
            string a31, string a32, string a33)
        {
            return new MatrixElement(new[]
            {
                new[] { a11, a12, a13 },
                new[] { a21, a22, a23 },
                new[] { a31, a32, a33 }
            });
        }
    }
}
