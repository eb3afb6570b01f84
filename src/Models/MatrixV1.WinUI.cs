/*
 * Holds a matrix of string cells and the result of normalizing one: Success carries the value and
 * its canonical markup, Failure carries only an error category.
 */
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text.Json;

namespace QuadeLia.Models
{
    public sealed class MatrixV1Value
    {
        private readonly string[][] _rows;

        internal MatrixV1Value(IEnumerable<IEnumerable<string>> rows)
        {
            // Each row is copied into a new array, so later changes to the source do not reach the
            // stored cells.
            _rows = rows.Select(row => row.ToArray()).ToArray();
        }

        public int RowCount => _rows.Length;

        /// <summary>
        /// The column count comes from the first row only; an empty matrix gives zero.
        /// </summary>
        public int ColumnCount => _rows.Length == 0 ? 0 : _rows[0].Length;

        public string[][] ToArray()
        {
            // Returns fresh row arrays, so callers cannot change the stored cells.
            return _rows.Select(row => row.ToArray()).ToArray();
        }
    }

    public sealed class MatrixV1NormalizationResult
    {
        /// <summary>
        /// Private, so results come only from Success or Failure and Accepted always agrees with
        /// which fields are set.
        /// </summary>
        private MatrixV1NormalizationResult(
            bool accepted,
            MatrixV1Value? value,
            string? canonicalMarkup,
            MatrixV1ErrorCategory? errorCategory)
        {
            Accepted = accepted;
            Value = value;
            CanonicalMarkup = canonicalMarkup;
            ErrorCategory = errorCategory;
        }

        public bool Accepted { get; }

        public MatrixV1Value? Value { get; }

        public string? CanonicalMarkup { get; }

        public MatrixV1ErrorCategory? ErrorCategory { get; }

        internal static MatrixV1NormalizationResult Success(MatrixV1Value value, string canonicalMarkup)
        {
            return new MatrixV1NormalizationResult(true, value, canonicalMarkup, null);
        }

        internal static MatrixV1NormalizationResult Failure(MatrixV1ErrorCategory category)
        {
            return new MatrixV1NormalizationResult(false, null, null, category);
        }
    }
}
