/*
 * Holds one owner's config decision for the full-test entry. Pause and hide flags only take effect
 * once a reply is cached. Local play, continue and outbox retention are fixed to true whatever the
 * config says. The store exception wraps failures in this config layer.
 */
using System;

namespace QuadeLia.Services.FullTestSession
{
    // Exact-owner, pure configuration decisions for the full-test entry.
    // Missing config never hides already-downloaded local play/continue.
    public sealed class FullTestSessionConfigView
    {
        public bool HasCachedReply { get; init; }
        public bool Paused { get; init; }
        public string PausedReason { get; init; } = "";
        public bool EntryHidden { get; init; }
        /// <summary>
        /// The start entry is hidden only when a reply is cached and that reply marks it hidden.
        /// With no cached reply, as in Cold, it stays visible.
        /// </summary>
        public bool StartVisible => !HasCachedReply || !EntryHidden;
        public bool LocalPlayAllowed => true;
        public bool ContinueAllowed => true;
        public bool OutboxRetained => true;
        public string ObservedAtUtc { get; init; } = "";
        /// <summary>
        /// Every field keeps its default, so Cold has HasCachedReply false, StartVisible true and
        /// Paused false.
        /// </summary>
        public static FullTestSessionConfigView Cold { get; } = new();
    }

    public sealed class FullTestSessionConfigViewStoreException : Exception
    {
        public FullTestSessionConfigViewStoreException(string message) : base(message) { }
        public FullTestSessionConfigViewStoreException(string message, Exception inner) : base(message, inner) { }
    }
}
