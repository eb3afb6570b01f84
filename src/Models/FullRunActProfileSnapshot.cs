using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuadeLia.Models
{
    /// <summary>On-device snapshot of the ACT profile.</summary>
    public sealed class FullRunActProfileSnapshot
    {
        /// <summary>
        /// Defaults to 1 so snapshots built in code carry a version without setting it.
        /// </summary>
        [JsonPropertyName("snapshotVersion")]
        public int SnapshotVersion { get; set; } = 1;
        [JsonPropertyName("generation")]
        public long Generation { get; set; }
        [JsonPropertyName("revision")]
        public string Revision { get; set; } = string.Empty;
        /// <summary>
        /// Source and Channel defaults describe a normal run; IsTestRun looks at both.
        /// </summary>
        [JsonPropertyName("source")]
        public string Source { get; set; } = "bundled";
        [JsonPropertyName("channel")]
        public string Channel { get; set; } = "live";
        [JsonPropertyName("clientLevel")]
        public int ClientLevel { get; set; } = 1;
        [JsonPropertyName("effective")]
        public Dictionary<string, JsonElement> Effective { get; set; } = new();
        [JsonPropertyName("capturedAt")]
        public DateTime CapturedAtUtc { get; set; }
        [JsonPropertyName("profile")]
        public JsonElement? Profile { get; set; }

        /// <summary>
        /// Computed from Channel and Source, so it is not written to JSON; either field equal to
        /// "test" in any letter case counts.
        /// </summary>
        [JsonIgnore]
        public bool IsTestRun =>
            string.Equals(Channel, "test", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(Source, "test", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>One component row of a full-test record.</summary>
    public sealed class FullRunRecordComponent
    {
        [JsonPropertyName("index")]
        public int Index { get; set; }
        [JsonPropertyName("code")]
        public string Code { get; set; } = string.Empty;
        [JsonPropertyName("kind")]
        public string Kind { get; set; } = string.Empty;
        /// <summary>
        /// Status compares against "completed" with ordinal, case-sensitive matching, so
        /// "Completed" does not count as finished.
        /// </summary>
        [JsonPropertyName("status")]
        public string Status { get; set; } = "pending";
        [JsonPropertyName("attemptId")]
        public string AttemptId { get; set; } = string.Empty;
        [JsonPropertyName("resultRef")]
        public string ResultRef { get; set; } = string.Empty;
        [JsonPropertyName("completedAt")]
        public DateTime? CompletedAtUtc { get; set; }
        [JsonPropertyName("localRowJson")]
        public string LocalRowJson { get; set; } = string.Empty;
        [JsonPropertyName("wirePayloadJson")]
        public string WirePayloadJson { get; set; } = string.Empty;
        /// <summary>
        /// Content hash of the frozen wirePayloadJson used at completion;
        /// left out of the JSON while not captured.
        /// </summary>
        [JsonPropertyName("resultHash")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public string? ResultHash { get; set; }
        [JsonPropertyName("completedPlatform")]
        public string CompletedPlatform { get; set; } = "Windows";
        /// <summary>
        /// Written only when true; a missing key reads back as false.
        /// </summary>
        [JsonPropertyName("late")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public bool Late { get; set; }
        [JsonPropertyName("qaShortened")]
        public bool QaShortened { get; set; }
        /// <summary>True when uploaded ACT input is stored under this component's attemptId.</summary>
        [JsonPropertyName("resultStored")]
        public bool ResultStoredUnderAttempt { get; set; }
        /// <summary>True when this ACT section's act_result upload failed transiently (outbox retry).</summary>
        [JsonPropertyName("actMembershipUnresolved")]
        public bool ActMembershipUnresolved { get; set; }
        /// <summary>Earlier ACT section in this run still has unresolved server membership.</summary>
        [JsonPropertyName("earlierActMembershipUnresolved")]
        public bool EarlierActMembershipUnresolved { get; set; }
        /// <summary>True after this ACT section's act_result returned 200 or terminal 409 on the server.</summary>
        [JsonPropertyName("actMembershipResolved")]
        public bool ActMembershipResolved { get; set; }
        /// <summary>True once any act_result upload was attempted (store+complete may still be in flight).</summary>
        [JsonPropertyName("actSaveStarted")]
        public bool ActSaveStarted { get; set; }
        /// <summary>UTC when ACT membership was first marked unresolved; clears after 200/409 resolution.</summary>
        [JsonPropertyName("actUnresolvedSinceUtc")]
        public DateTime? ActUnresolvedSinceUtc { get; set; }
        /// <summary>Earlier ACT section-2 attempt IDs still needing idempotent act_result retry.</summary>
        [JsonPropertyName("earlierUnresolvedActAttemptIds")]
        public List<string> EarlierUnresolvedActAttemptIds { get; set; } = new();

        /// <summary>
        /// Only ACT rows can have unknown membership. Besides the explicit flags, an ACT row with
        /// an attempt but no result reference that is neither resolved nor completed also counts as
        /// unknown.
        /// </summary>
        [JsonIgnore]
        public bool HasUnknownActMembership =>
            Code == "ACT" &&
            (ActMembershipUnresolved ||
             EarlierActMembershipUnresolved ||
             EarlierUnresolvedActAttemptIds.Count > 0 ||
             (!ActMembershipResolved && !IsCompleted && !string.IsNullOrEmpty(AttemptId) && string.IsNullOrEmpty(ResultRef)));

        /// <summary>
        /// Ordinal match, so only the exact lowercase status counts as completed.
        /// </summary>
        [JsonIgnore]
        public bool IsCompleted => string.Equals(Status, "completed", StringComparison.Ordinal);
    }

    /// <summary>One op inside a queued results batch.</summary>
    public sealed class FullRunOutboxBatchOp
    {
        [JsonPropertyName("opId")]
        public string OpId { get; set; } = string.Empty;
        [JsonPropertyName("op")]
        public string Op { get; set; } = string.Empty;
        [JsonPropertyName("attemptId")]
        public string AttemptId { get; set; } = string.Empty;
        /// <summary>
        /// Component index for result ops.
        /// </summary>
        [JsonPropertyName("index")]
        public int? Index { get; set; }
        [JsonPropertyName("json")]
        public string Json { get; set; } = string.Empty;
    }
}
