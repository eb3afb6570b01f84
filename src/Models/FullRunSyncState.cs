/*
 * Holds the serializable state of a full run's cloud sync: queued ops with their frozen JSON and
 * server outcome, the component in play, a frozen outbox request, the run-wide cloud state, per-op
 * server results and recorded losing attempts. The types are plain System.Text.Json carriers with
 * fixed camelCase wire names, so C# names can differ from the stored keys (CreatedAtUtc is stored
 * as "createdAt"). FullRunCloudState embeds the active batch, and each batch lists its ops.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace QuadeLia.Models
{
    /// <summary>One queued sync op of a run (start, component or abandon) and what the server said of it.</summary>
    public sealed class FullRunPendingOp
    {
        /// <summary>
        /// JsonPropertyName fixes the stored key, so renaming a property does not change the JSON;
        /// a key absent from the JSON leaves the empty-string default rather than null.
        /// </summary>
        [JsonPropertyName("opId")]
        public string OpId { get; set; } = string.Empty;
        [JsonPropertyName("op")]
        public string Op { get; set; } = string.Empty;
        /// <summary>Component index for component ops.</summary>
        [JsonPropertyName("index")]
        public int? Index { get; set; }
        [JsonPropertyName("attemptId")]
        public string AttemptId { get; set; } = string.Empty;
        [JsonPropertyName("createdAt")]
        public DateTime CreatedAtUtc { get; set; }
        [JsonPropertyName("acknowledged")]
        public bool Acknowledged { get; set; }
        /// <summary>The op JSON exactly as first sent; a retry resends these bytes.</summary>
        [JsonPropertyName("frozenJson")]
        public string FrozenJson { get; set; } = string.Empty;
        [JsonPropertyName("frozenAt")]
        public DateTime? FrozenAtUtc { get; set; }
        [JsonPropertyName("outcome")]
        public string Outcome { get; set; } = string.Empty;
        [JsonPropertyName("reason")]
        public string Reason { get; set; } = string.Empty;
        [JsonPropertyName("detail")]
        public string Detail { get; set; } = string.Empty;
        [JsonPropertyName("revision")]
        public int? Revision { get; set; }
        [JsonPropertyName("serverStatus")]
        public string ServerStatus { get; set; } = string.Empty;
    }

    /// <summary>The component being played right now.</summary>
    public sealed class FullRunActiveLeg
    {
        [JsonPropertyName("index")]
        public int Index { get; set; }
        [JsonPropertyName("code")]
        public string Code { get; set; } = string.Empty;
        [JsonPropertyName("attemptId")]
        public string AttemptId { get; set; } = string.Empty;
        [JsonPropertyName("startedAt")]
        public DateTime StartedAtUtc { get; set; }
    }

    /// <summary>A frozen request: its exact body and the ops it carries.</summary>
    public sealed class FullRunOutboxBatch
    {
        [JsonPropertyName("batchId")]
        public string BatchId { get; set; } = string.Empty;
        [JsonPropertyName("createdAt")]
        public DateTime CreatedAtUtc { get; set; }
        [JsonPropertyName("bodyJson")]
        public string BodyJson { get; set; } = string.Empty;
        [JsonPropertyName("platform")]
        public string Platform { get; set; } = string.Empty;
        [JsonPropertyName("appVersion")]
        public string AppVersion { get; set; } = string.Empty;
        [JsonPropertyName("deviceId")]
        public string DeviceId { get; set; } = string.Empty;
        [JsonPropertyName("ops")]
        public List<FullRunOutboxBatchOp> Ops { get; set; } = new();
    }

    /// <summary>The run's cloud sync state: server revision and status, retry schedule, active batch.</summary>
    public sealed class FullRunCloudState
    {
        [JsonPropertyName("revision")]
        public int Revision { get; set; }
        [JsonPropertyName("status")]
        public string Status { get; set; } = string.Empty;
        [JsonPropertyName("fullRunsChangedAt")]
        public string FullRunsChangedAt { get; set; } = string.Empty;
        [JsonPropertyName("lastReplyAt")]
        public DateTime? LastReplyAtUtc { get; set; }
        [JsonPropertyName("retryAttempt")]
        public int RetryAttempt { get; set; }
        [JsonPropertyName("nextRetryAt")]
        public DateTime? NextRetryAtUtc { get; set; }
        [JsonPropertyName("blockedError")]
        public string? BlockedError { get; set; }
        [JsonPropertyName("lastFailure")]
        public string? LastFailure { get; set; }
        [JsonPropertyName("paused")]
        public bool Paused { get; set; }
        [JsonPropertyName("entryHidden")]
        public bool EntryHidden { get; set; }
        [JsonPropertyName("pausedReason")]
        public string PausedReason { get; set; } = string.Empty;
        [JsonPropertyName("activeBatch")]
        public FullRunOutboxBatch? ActiveBatch { get; set; }
        /// <summary>The start op's frozen JSON, kept so a no_session reply can requeue it.</summary>
        [JsonPropertyName("startOpId")]
        public string StartOpId { get; set; } = string.Empty;
        [JsonPropertyName("startOpJson")]
        public string? StartOpJson { get; set; }
    }

    /// <summary>The server's answer to one sent op, kept per opId.</summary>
    public sealed class FullRunCloudResult
    {
        [JsonPropertyName("opId")]
        public string OpId { get; set; } = string.Empty;
        [JsonPropertyName("op")]
        public string Op { get; set; } = string.Empty;
        [JsonPropertyName("outcome")]
        public string Outcome { get; set; } = string.Empty;
        [JsonPropertyName("reason")]
        public string Reason { get; set; } = string.Empty;
        [JsonPropertyName("detail")]
        public string Detail { get; set; } = string.Empty;
        [JsonPropertyName("revision")]
        public int? Revision { get; set; }
        [JsonPropertyName("status")]
        public string Status { get; set; } = string.Empty;
        [JsonPropertyName("resultRef")]
        public string ResultRef { get; set; } = string.Empty;
        [JsonPropertyName("resultHash")]
        public string ResultHash { get; set; } = string.Empty;
        [JsonPropertyName("loserRow")]
        public bool? LoserRow { get; set; }
        [JsonPropertyName("attemptId")]
        public string AttemptId { get; set; } = string.Empty;
        [JsonPropertyName("index")]
        public int? Index { get; set; }
        [JsonPropertyName("recordedAt")]
        public DateTime RecordedAtUtc { get; set; }
    }

    /// <summary>A losing attempt of a component, as the server recorded it.</summary>
    public sealed class FullRunRemoteConflict
    {
        [JsonPropertyName("index")]
        public int Index { get; set; }
        [JsonPropertyName("code")]
        public string Code { get; set; } = string.Empty;
        [JsonPropertyName("attemptId")]
        public string AttemptId { get; set; } = string.Empty;
        [JsonPropertyName("winnerAttemptId")]
        public string WinnerAttemptId { get; set; } = string.Empty;
        [JsonPropertyName("platform")]
        public string Platform { get; set; } = string.Empty;
        [JsonPropertyName("resultRef")]
        public string ResultRef { get; set; } = string.Empty;
        [JsonPropertyName("resultHash")]
        public string ResultHash { get; set; } = string.Empty;
        [JsonPropertyName("completedAtClient")]
        public string CompletedAtClient { get; set; } = string.Empty;
        [JsonPropertyName("recordedAt")]
        public string RecordedAt { get; set; } = string.Empty;
        [JsonPropertyName("qaShortened")]
        public bool QaShortened { get; set; }
    }
}
