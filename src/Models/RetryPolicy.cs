using System;

namespace QuadeLia.Models
{
    /// <summary>
    /// Defines retry behavior for handling transient errors
    /// </summary>
    public class RetryPolicy
    {
        /// <summary>
        /// Maximum number of retry attempts
        /// </summary>
        public int MaxRetries { get; set; } = 3;

        /// <summary>
        /// Initial delay in milliseconds before first retry
        /// </summary>
        public int InitialDelayMs { get; set; } = 100;

        /// <summary>
        /// Multiplier for exponential backoff
        /// </summary>
        public double BackoffMultiplier { get; set; } = 2.0;

        /// <summary>
        /// Maximum delay in milliseconds between retries
        /// </summary>
        public int MaxDelayMs { get; set; } = 2000;

        /// <summary>
        /// Calculates delay for specific attempt using exponential backoff
        /// </summary>
        public int GetDelayForAttempt(int attempt)
        {
            // Attempt is 1-based: with 50 ms and multiplier 2, attempts 1..5 give 50, 100, 200,
            // 400, 800, and attempt 6 would be 1600 capped to 1000. The double is cast to int
            // before capping, so very large attempts must not overflow the cast.
            return Math.Min((int)(InitialDelayMs * Math.Pow(BackoffMultiplier, attempt - 1)), MaxDelayMs);
        }

        /// <summary>
        /// Default retry policy for SQLite operations
        /// </summary>
        public static RetryPolicy SQLiteDefault => new RetryPolicy
        {
            MaxRetries = 3,
            InitialDelayMs = 50,
            BackoffMultiplier = 2.0,
            MaxDelayMs = 1000
        };
    }
}
