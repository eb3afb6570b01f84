using System;
using System.Collections.Generic;
using System.Linq;

namespace QuadeLia.Extensions
{
    /// <summary>
    /// One shared Random instance, which is not thread-safe for concurrent shuffles.
    /// </summary>
    public static class ListExtensions
    {
        private static readonly Random _random = new Random();

        /// <summary>
        /// Shuffles the list in-place using Fisher-Yates.
        /// </summary>
        public static void Shuffle<T>(this IList<T> list)
        {
            // Null lists and lists of one element are left unchanged without error.
            if (list == null || list.Count <= 1)
                return;

            int n = list.Count;
            while (n > 1)
            {
                n--;
                // k runs from 0 to n inclusive, so an element may stay in place; this keeps every
                // ordering equally likely.
                int k = _random.Next(n + 1);
                T value = list[k];
                list[k] = list[n];
                list[n] = value;
            }
        }

        /// <summary>
        /// Returns a new shuffled list without modifying the original.
        /// </summary>
        public static List<T> Shuffled<T>(this IList<T> list)
        {
            // Copying first leaves the caller's list untouched; a null list throws here.
            var copy = new List<T>(list);
            copy.Shuffle();
            return copy;
        }
    }
}
