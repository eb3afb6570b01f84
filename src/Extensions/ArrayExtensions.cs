using System;
using System.Linq;

namespace QuadeLia.Extensions
{
    /// <summary>
    /// Extension methods for array operations.
    /// </summary>
    public static class ArrayExtensions
    {
        /// <summary>
        /// Returns a new array with duplicate elements removed.
        /// </summary>
        /// <typeparam name="T">The type of elements in the array. Must implement IEquatable for duplicate comparison.</typeparam>
        /// <param name="array">The source array.</param>
        /// <returns>A new array with all duplicate elements removed.</returns>
        public static T[] RemovingDuplicates<T>(this T[] array) where T : IEquatable<T>
        {
            // Keeps the first occurrence of each value, in the original order.
            return array.Distinct().ToArray();
        }

        /// <summary>
        /// Returns true if the array is not null and contains at least one element.
        /// </summary>
        /// <typeparam name="T">The type of elements in the array.</typeparam>
        /// <param name="array">The source array.</param>
        /// <returns>True if the array is not null and not empty; otherwise, false.</returns>
        public static bool IsNotEmpty<T>(this T[] array)
        {
            // Null counts as empty, so the call is valid on a null reference.
            return array != null && array.Length > 0;
        }

        /// <summary>
        /// Returns a random element from the array.
        /// </summary>
        /// <typeparam name="T">The type of elements in the array.</typeparam>
        /// <param name="array">The source array.</param>
        /// <returns>A random element, or default if array is null or empty.</returns>
        public static T RandomElement<T>(this T[] array)
        {
            if (array == null || array.Length == 0)
            {
                // Empty or null input gives default(T), which cannot be told apart from a real
                // default element.
                return default(T);
            }

            // A new Random for each call; calls close together can pick the same element.
            var random = new Random();
            return array[random.Next(array.Length)];
        }
    }
}
