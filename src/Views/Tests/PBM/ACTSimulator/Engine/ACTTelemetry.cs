using System;
using System.Collections.Generic;
using System.Linq;

namespace QuadeLia.Views.Tests.PBM.ACTSimulator.Engine
{
    /// <summary>
    /// How runs are gathered and shaped for upload.
    ///
    /// <para>The app never watches someone practise — only a finished run
    /// crosses the network, as ordered chunks. The wire format is defined by
    /// the web test-page, which this has to stay byte-for-byte compatible
    /// with.</para>
    /// </summary>
    public static class ACTTelemetry
    {
        public const int SchemaVersion = 1;
        public const int ChunkSize = 100;
        public const string PlatformName = "Windows";

        public static List<Dictionary<string, object>> Chunks(
            ACTRunResult result, string sessionId, string appVersion, object createdAt)
            => Chunks(new ACTTelemetryUpload(result, null, sessionId, appVersion, DateTime.UtcNow), createdAt);

        /// <summary>
        /// Every chunk repeats the same run header, so any single chunk can be read on its own;
        /// only "chunk" and "items" differ between them.
        /// </summary>
        public static List<Dictionary<string, object>> Chunks(ACTTelemetryUpload upload, object createdAt)
        {
            var chunks = new List<Dictionary<string, object>>();
            var events = upload.Events ?? Array.Empty<ACTItemEvent>();
            // A run with no events, or a null event list, yields no chunks at all rather than one
            // empty chunk, so nothing is sent.
            if (events.Count == 0)
                return chunks;

            // Rounds up so a partial last chunk still counts: 250 events give (250 + 99) / 100 = 3
            // chunks, of 100, 100 and 50 items.
            int chunkCount = (events.Count + ChunkSize - 1) / ChunkSize;
            for (int i = 0; i < chunkCount; i++)
            {
                // Slices keep event order, so chunk i holds events i*100 through i*100+99 as they
                // appear in the list.
                var slice = events.Skip(i * ChunkSize).Take(ChunkSize).Select(e => (object)new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    ["seq"] = e.Seq,
                    ["attempt"] = e.Attempt,
                    ["type"] = e.Type.RawValue(),
                    ["level"] = e.Level,
                    ["correctSide"] = e.CorrectSide.RawValue(),
                    ["answeredSide"] = e.AnsweredSide.RawValue(),
                    ["correct"] = e.Correct,
                    ["reactionMs"] = e.ReactionMs,
                    ["hints"] = e.Hints,
                    ["explainShown"] = e.ExplainShown,
                }).ToList();

                chunks.Add(new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    ["schemaVersion"] = SchemaVersion,
                    ["simulator"] = "attentionControl",
                    ["sessionId"] = upload.SessionId,
                    ["chunk"] = i + 1,
                    ["chunkCount"] = chunkCount,
                    ["mode"] = upload.Mode,
                    ["itemTypes"] = upload.ItemTypes,
                    ["seed"] = upload.Seed,
                    ["endedEarly"] = upload.EndedEarly,
                    ["platform"] = PlatformName,
                    ["appVersion"] = upload.AppVersion,
                    ["profileRevision"] = upload.ProfileRevision,
                    ["profileGeneration"] = upload.ProfileGeneration,
                    ["profileSource"] = upload.ProfileSource,
                    ["createdAt"] = createdAt,
                    ["items"] = slice,
                });
            }
            return chunks;
        }
    }

    /// <summary>
    /// Everything an upload needs, carried past the run, snapshotted at the
    /// moment of save. The queue stores these, so a later profile change
    /// affects what the <em>next</em> run reports — not one already on its
    /// way, and not one already saved, which keeps the provenance it was
    /// generated under.
    /// </summary>
    public sealed record ACTTelemetryUpload
    {
        public string Uid { get; set; }
        public string SessionId { get; set; }
        public string AppVersion { get; set; }
        public double CreatedAt { get; set; }
        public string Mode { get; set; }
        public string ItemTypes { get; set; }
        public long Seed { get; set; }
        public bool EndedEarly { get; set; }
        public string ProfileRevision { get; set; }
        public int ProfileGeneration { get; set; }
        public string ProfileSource { get; set; }
        public IReadOnlyList<ACTItemEvent> Events { get; set; }

        public ACTTelemetryUpload() { }

        public ACTTelemetryUpload(
            ACTRunResult result, string uid, string sessionId, string appVersion, DateTime createdAt)
        {
            Uid = uid;
            // A session id is required, since every chunk is keyed by it; a missing app version
            // becomes an empty string.
            SessionId = sessionId ?? throw new ArgumentNullException(nameof(sessionId));
            AppVersion = appVersion ?? "";
            // Local times are converted and Unspecified times are taken to be UTC already, so
            // CreatedAt is seconds since the Unix epoch in UTC.
            var utc = createdAt.Kind == DateTimeKind.Local
                ? createdAt.ToUniversalTime()
                : DateTime.SpecifyKind(createdAt, DateTimeKind.Utc);
            // For example, one and a half minutes after the epoch gives 90.0; fractional seconds
            // are kept.
            CreatedAt = (utc - DateTime.UnixEpoch).TotalSeconds;
            Mode = result.Config.Mode.RawValue();
            ItemTypes = result.Config.ItemTypes.RawValue();
            Seed = result.Config.Seed;
            EndedEarly = result.EndedEarly;
            ProfileRevision = result.Config.Profile.Revision;
            ProfileGeneration = result.Config.Profile.Generation;
            ProfileSource = result.Config.Profile.Source.RawValue();
            // Copies the events into a new list so later changes to the result's list do not
            // change what this upload carries.
            Events = result.Events.ToList();
        }
    }

    /// <summary>
    /// <para>The local half of the same contract: a run is kept where it was
    /// saved and sent when the app is next in front of someone. Saving is
    /// never horizontal — a run saved before anyone signed in stays with
    /// nobody and uploads to nobody, not to whoever happens to be next.</para>
    /// <para>Pure here because it is the part that can be wrong. The
    /// persistence and the HTTP stay in the ViewModel.</para>
    /// </summary>
    public static class ACTTelemetryQueue
    {
        /// <summary>The most runs kept waiting for upload.</summary>
        public const int MaxQueued = 1000;

        /// <summary>Only what <em>this</em> person saved may leave under their
        /// username — and the test is recorded ownership.
        ///
        /// <para>A run saved signed out recorded no identity and is never
        /// posted under anyone's name. Saving is never horizontal; recorded
        /// ownership is the only property that holds at send time.</para>
        /// </summary>
        public static List<ACTTelemetryUpload> Uploadable(IEnumerable<ACTTelemetryUpload> queued, string uid)
        {
            // With no signed-in uid nothing is uploadable, which also keeps runs saved with a null
            // uid from matching.
            if (string.IsNullOrEmpty(uid)) return new List<ACTTelemetryUpload>();
            // An ordinal match on the recorded uid; queue order is preserved.
            return queued.Where(upload => upload.Uid == uid).ToList();
        }
    }
}
