/*
 * Result types for config operations: a commit flag, and a gate outcome that carries owner-change,
 * pause, hide and retry details together with a config view.
 */
using System;
using System.Text.Json;

namespace QuadeLia.Services.FullTestSession
{
    public sealed class FullTestSessionConfigCommitResult
    {
        public bool Committed { get; init; }
    }

    /// <summary>Server policy, including pause and hide decisions.</summary>
    public sealed class FullTestSessionConfigGateResult
    {
        public bool Confirmed { get; init; }
        public bool OwnerChanged { get; init; }
        /// <summary>
        /// Defaults to the shared cold view, so an unset result never carries a null config.
        /// </summary>
        public FullTestSessionConfigView Config { get; init; } = FullTestSessionConfigView.Cold;
        public bool Paused { get; init; }
        public string PausedReason { get; init; } = "";
        public bool EntryHidden { get; init; }
        public TimeSpan? RetryAfter { get; init; }
        public string Message { get; init; } = "";
    }
}
