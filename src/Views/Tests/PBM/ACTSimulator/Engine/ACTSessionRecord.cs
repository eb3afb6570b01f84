/*
 * Models one attention-control test session as a record of nullable fields and converts it to and
 * from a camelCase dictionary shape for Firestore. The run-result constructor fills the record
 * from a finished run, stamping one fresh upper-case UUID as both document id and test id, and one
 * UTC instant as the date taken and both sync times. FirestoreData writes only non-null fields,
 * while FromFirestore rejects documents lacking a parseable test UUID, a readable date, a mode
 * accepted by ACTRawValues.ToMode or an attempt1 map, and reads everything else leniently.
 * KnownTargets resolves pass targets by falling through local, stored, built-in and cloud sources.
 * Dates go through one UTC codec in both directions.
 */
using System.Globalization;

namespace QuadeLia.Views.Tests.PBM.ACTSimulator.Engine;

public sealed record ACTSessionRecord
{
    // ---- Constants ------------------------------------------------------
    public const  int CurrentSchemaVersion = 1;
    public const  string CollectionName     = "attentionControl";
    /// <summary>
    /// Stamped into SyncMetadata.SourcePlatform by the run constructor.
    /// </summary>
    public const  string SourcePlatformName = "Windows";


    // ---- Properties ----------------------------------------------------

    // A stable unique id and the logical test id are deliberately separate.
    // Historical outputs without a document id use the
    // test UUID as the compatibility fallback.
    public string? DocumentId { get; set; }
    /// <summary>
    /// FromFirestore requires this and stores it in canonical hyphenated upper-case form, the same
    /// form the run constructor generates.
    /// </summary>
    public string? TestUUID   { get; set; }
    public DateTime? DateTaken { get; set; }
    public int? SchemaVersion { get; set; }
    public string? Mode        { get; set; }
    public int? Score         { get; set; }
    public bool? Passed      { get; set; }
    public int? TimeUsed      { get; set; }
    public SessionSettings? Settings { get; set; }

    public Attempt? Attempt1 { get; set; }
    public Attempt? Attempt2 { get; set; }

    public int? HighestLevel { get; set; }
    public ProfileInfo? Profile { get; set; }
    public SyncInfo? SyncMetadata { get; set; }

    // Compatibility fields. Values remain nullable for historical
    // and partially migrated Firestore reads.
    public int? LocalTargetAccuracyPct { get; set; }
    public int? LocalTargetReactionCentis { get; set; }
    public int? TargetAccuracyPct { get; set; }
    public int? TargetReactionCentis { get; set; }

    public ACTPassTargets? KnownTargets
    {
        get
        {
            // The local pair wins whenever both halves are present, with no range check.
            if (LocalTargetAccuracyPct != null && LocalTargetReactionCentis != null)
                return new ACTPassTargets(LocalTargetAccuracyPct.Value,
                                          LocalTargetReactionCentis.Value);
            // The stored pair is used only if it passes IsValidTargetPair. For example, 65/250
            // fails the accuracy range and the lookup moves on to the profile tables.
            if (IsValidTargetPair(TargetAccuracyPct, TargetReactionCentis))
                return new ACTPassTargets(TargetAccuracyPct!.Value, TargetReactionCentis!.Value);
            var revision = Profile?.Revision;
            // The built-in table is consulted only when Source equals the Bundled raw value and
            // Generation is exactly 0. A null generation does not qualify.
            if (Profile is { } profile
                && profile.Source == ACTProfileSourceRawValue.RawValue(ACTProfileSource.Bundled)
                && profile.Generation == 0 && revision != null
                && ACTEffectiveProfile.BuiltInTargets.TryGetValue(revision, out var builtIn))
                return builtIn;
            // The cloud table is keyed by revision alone, whatever the source or generation. When
            // nothing matches, the property yields null.
            if (revision != null
                && ACTEffectiveProfile.KnownCloudTargets.TryGetValue(revision, out var cloud))
                return cloud;
            return null;
        }
    }

    /// <summary>
    /// Both ranges are inclusive, and a null in either argument gives false. For example, 85/250 is
    /// valid, while 85/90 fails because the reaction value is below 100.
    /// </summary>
    public static bool IsValidTargetPair(int? accuracyPct, int? reactionCentis)
        => accuracyPct is { } accuracy and >= 70 and <= 100
            && reactionCentis is { } reaction and >= 100 and <= 400;

    // ---- Derived metadata ---------------------------------------------

    /// <summary>Stable document id when present, otherwise the test UUID.</summary>
    public string Id => DocumentId ?? TestUUID ?? string.Empty;

    /// <summary>True if this was a Full test.</summary>
    public bool IsFull => Mode == ACTRawValues.RawValue(ACTMode.Full);

    /// <summary>
    /// Builds a new list on every call, skipping null slots. If only Attempt2 is set, the list has
    /// one element, Attempt2.
    /// </summary>
    public IReadOnlyList<Attempt> Attempts
        => new Attempt?[] { Attempt1, Attempt2 }
            .Where(attempt => attempt != null)
            .Select(attempt => attempt!)
            .ToList();

    /// <summary>
    /// Nested records are reference types, so a bare `with` would share them between the copies.
    /// Each one is cloned one level deep, which is enough because their members are value types or
    /// strings.
    /// </summary>
    public ACTSessionRecord Copy() => this with
    {
        Settings = Settings is null ? null : Settings with { },
        Attempt1 = Attempt1 is null ? null : Attempt1 with { },
        Attempt2 = Attempt2 is null ? null : Attempt2 with { },
        Profile = Profile is null ? null : Profile with { },
        SyncMetadata = SyncMetadata is null ? null : SyncMetadata with { }
    };

    // ---- Nested value types -------------------------------------------

    public sealed record SessionSettings
    {
        public string? ItemTypes { get; set; }
        public bool? Hints { get; set; }
        public bool? Explain { get; set; }
        public int? DurationSeconds { get; set; }
    }

    public sealed record Attempt
    {
        public int? Score { get; set; }
        public int? Right { get; set; }
        public int? Wrong { get; set; }
        public int? Answered { get; set; }
        public int? Accuracy { get; set; }
        public int? AvgReactionMs { get; set; }
        public bool? Passed { get; set; }
        public int? PlannedSeconds { get; set; }
    }

    public sealed record ProfileInfo
    {
        public string? Revision { get; set; }
        public int? Generation { get; set; }
        public string? Source { get; set; }
    }

    public sealed record SyncInfo
    {
        public DateTime? CreatedAt { get; set; }
        public DateTime? ModifiedAt { get; set; }
        public string? SourceDeviceId { get; set; }
        public string? SourcePlatform { get; set; }
        public int? Version { get; set; }
    }

    /// <summary>
    /// Used by FromFirestore's object initializer. Every field starts null.
    /// </summary>
    public ACTSessionRecord()
    {
    }

    public ACTSessionRecord(ACTRunResult result, DateTime date, string deviceId)
    {
        var stored = result.Targets;
        // The "D" format in upper case matches the form Uuid() normalises to on read, so ids
        // round-trip unchanged.
        var uuid = Guid.NewGuid().ToString("D").ToUpperInvariant();
        // A Local date is converted to UTC. Any other kind is relabelled as UTC without shifting
        // the clock value.
        var value = AsUtc(date);
        DocumentId = uuid;
        TestUUID = uuid;
        DateTaken = value;
        SchemaVersion = CurrentSchemaVersion;
        Mode = ACTRawValues.RawValue(result.Config.Mode);
        Score = result.Score;
        Passed = result.Passed;
        TimeUsed = result.TimeUsedSeconds;
        Settings = new SessionSettings
        {
            ItemTypes = ACTRawValues.RawValue(result.Config.ItemTypes),
            Hints = result.Config.Hints,
            Explain = result.Config.Explain,
            DurationSeconds = result.Config.AttemptSeconds
        };
        // Attempts beyond the second are never stored.
        Attempt1 = result.Attempts.Count > 0 ? MakeAttempt(result.Attempts[0]) : null;
        // A second attempt is kept only in Full mode and only when the run produced at least two.
        Attempt2 = result.Config.Mode == ACTMode.Full && result.Attempts.Count > 1
            ? MakeAttempt(result.Attempts[1]) : null;
        HighestLevel = result.HighestLevel;
        Profile = new ProfileInfo
        {
            Revision = result.Config.Profile.Revision,
            Generation = result.Config.Profile.Generation,
            Source = ACTProfileSourceRawValue.RawValue(result.Config.Profile.Source)
        };
        // The created and modified times are the same instant as DateTaken. A null deviceId
        // becomes an empty string.
        SyncMetadata = new SyncInfo
        {
            CreatedAt = value,
            ModifiedAt = value,
            SourceDeviceId = deviceId ?? string.Empty,
            SourcePlatform = SourcePlatformName,
            Version = CurrentSchemaVersion
        };
        // The local and stored target pairs both take the run's targets, so the two pairs start
        // out equal.
        LocalTargetAccuracyPct = stored.AccuracyPct;
        LocalTargetReactionCentis = stored.AvgReactionCentis;
        TargetAccuracyPct = stored.AccuracyPct;
        TargetReactionCentis = stored.AvgReactionCentis;

        // Each attempt's pass flag is evaluated against the same run targets captured in `stored`.
        Attempt MakeAttempt(ACTAttemptTally tally) => new Attempt
        {
            Score = tally.Score,
            Right = tally.Right,
            Wrong = tally.Wrong,
            Answered = tally.Answered,
            Accuracy = tally.AccuracyPct,
            AvgReactionMs = tally.AvgReactionMs,
            Passed = tally.Passed(stored),
            PlannedSeconds = tally.PlannedSeconds
        };
    }

    // ---- Firestore payload --------------------------------------------
    // Share one camelCase payload shape with every platform.

    public Dictionary<string, object?> FirestoreData(Func<DateTime, object?>? date = null)
    {
        // Callers may supply another encoder. DateTaken, createdAt and modifiedAt all go through
        // it.
        date ??= value => IsoDate(value);
        var data = new Dictionary<string, object?>(StringComparer.Ordinal);
        if (DocumentId != null) data["documentId"] = DocumentId;
        if (TestUUID != null) data["testUUID"] = TestUUID;
        if (DateTaken != null) data["dateTaken"] = date(DateTaken.Value);
        // schemaVersion is the only top-level key that is always written.
        data["schemaVersion"] = SchemaVersion ?? CurrentSchemaVersion;
        if (Mode != null) data["mode"] = Mode;
        if (Score != null) data["score"] = Score.Value;
        if (Passed != null) data["passed"] = Passed.Value;
        if (TimeUsed != null) data["timeUsed"] = TimeUsed.Value;
        if (Settings is { } item)
        {
            var map = new Dictionary<string, object?>(StringComparer.Ordinal);
            if (item.ItemTypes != null) map["itemTypes"] = item.ItemTypes;
            if (item.Hints != null) map["hints"] = item.Hints.Value;
            if (item.Explain != null) map["explain"] = item.Explain.Value;
            if (item.DurationSeconds != null) map["durationSeconds"] = item.DurationSeconds.Value;
            // The settings map is written even when all its fields are null, giving an empty map.
            data["settings"] = map;
        }
        if (Attempt1 is { } attempt) data["attempt1"] = AttemptData(attempt);
        if (Attempt2 is { } second) data["attempt2"] = AttemptData(second);
        if (HighestLevel != null) data["highestLevel"] = HighestLevel.Value;
        // The stored pair is written only when both halves are present, and it is not
        // range-checked here.
        if (TargetAccuracyPct != null && TargetReactionCentis != null)
        {
            data["targetAccuracyPct"] = TargetAccuracyPct.Value;
            data["targetReactionCentis"] = TargetReactionCentis.Value;
        }
        if (Profile is { } prof)
        {
            var map = new Dictionary<string, object?>(StringComparer.Ordinal);
            if (prof.Revision != null) map["revision"] = prof.Revision;
            if (prof.Generation != null) map["generation"] = prof.Generation.Value;
            if (prof.Source != null) map["source"] = prof.Source;
            data["profile"] = map;
        }
        if (SyncMetadata is { } sync)
        {
            var map = new Dictionary<string, object?>(StringComparer.Ordinal);
            if (sync.CreatedAt != null) map["createdAt"] = date(sync.CreatedAt.Value);
            if (sync.ModifiedAt != null) map["modifiedAt"] = date(sync.ModifiedAt.Value);
            if (sync.SourceDeviceId != null) map["sourceDeviceId"] = sync.SourceDeviceId;
            if (sync.SourcePlatform != null) map["sourcePlatform"] = sync.SourcePlatform;
            if (sync.Version != null) map["version"] = sync.Version.Value;
            data["syncMetadata"] = map;
        }
        return data;
    }

    /// <summary>
    /// Omits null members, so absent keys read back as null in AttemptFrom.
    /// </summary>
    static Dictionary<string, object?> AttemptData(Attempt a)
    {
        var map = new Dictionary<string, object?>(StringComparer.Ordinal);
        if (a.Score != null) map["score"] = a.Score.Value;
        if (a.Right != null) map["right"] = a.Right.Value;
        if (a.Wrong != null) map["wrong"] = a.Wrong.Value;
        if (a.Answered != null) map["answered"] = a.Answered.Value;
        if (a.Accuracy != null) map["accuracy"] = a.Accuracy.Value;
        if (a.AvgReactionMs != null) map["avgReactionMs"] = a.AvgReactionMs.Value;
        if (a.Passed != null) map["passed"] = a.Passed.Value;
        if (a.PlannedSeconds != null) map["plannedSeconds"] = a.PlannedSeconds.Value;
        return map;
    }

    /// <summary>
    /// Returns null for null data or when any required field is missing or unparseable. Optional
    /// fields that are absent or of the wrong type stay null.
    /// </summary>
    public static ACTSessionRecord? FromFirestore(IDictionary<string, object>? data, string documentId,
        Func<object?, DateTime?>? date = null)
    {
        if (data == null) return null;
        date ??= ReadDate;
        object? Value(IDictionary<string, object> map, string key)
            => map.TryGetValue(key, out var value) ? value : null;
        string? Str(object? value) => value as string;
        IDictionary<string, object>? MapOf(object? value) => value as IDictionary<string, object>;
        // Trims the text, requires the exact hyphenated 36-character form and re-emits it in upper
        // case. Braced or unhyphenated GUIDs become null.
        string? Uuid(object? value)
        {
            var text = Str(value)?.Trim();
            return text != null && Guid.TryParseExact(text, "D", out var parsed)
                ? parsed.ToString("D").ToUpperInvariant() : null;
        }
        var uuid = Uuid(Value(data, "testUUID"));
        // If the date value is present but undecodable, dateTaken becomes null and the whole
        // document is rejected.
        var dateTaken = Value(data, "dateTaken") is { } rawDate ? date(rawDate) : null;
        var mode = Str(Value(data, "mode"));
        var attempt1 = MapOf(Value(data, "attempt1"));
        if (uuid == null || dateTaken == null || mode == null || ACTRawValues.ToMode(mode) is null
            || attempt1 == null) return null;
        var r = new ACTSessionRecord
        {
            TestUUID = uuid,
            DocumentId = Uuid(Value(data, "documentId")) ?? Uuid(documentId) ?? uuid,
            DateTaken = dateTaken,
            SchemaVersion = ACTValue.Int(Value(data, "schemaVersion")),
            Mode = mode,
            Score = ACTValue.Int(Value(data, "score")),
            Passed = ACTValue.Bool(Value(data, "passed")),
            TimeUsed = ACTValue.Int(Value(data, "timeUsed")),
            TargetAccuracyPct = ACTValue.Int(Value(data, "targetAccuracyPct")),
            TargetReactionCentis = ACTValue.Int(Value(data, "targetReactionCentis"))
        };
        if (MapOf(Value(data, "settings")) is { } s)
            r.Settings = new SessionSettings
            {
                ItemTypes = Str(Value(s, "itemTypes")),
                Hints = ACTValue.Bool(Value(s, "hints")),
                Explain = ACTValue.Bool(Value(s, "explain")),
                DurationSeconds = ACTValue.Int(Value(s, "durationSeconds"))
            };
        r.Attempt1 = AttemptFrom(attempt1);
        r.Attempt2 = MapOf(Value(data, "attempt2")) is { } attempt2 ? AttemptFrom(attempt2) : null;
        r.HighestLevel = ACTValue.Int(Value(data, "highestLevel"));
        if (MapOf(Value(data, "profile")) is { } p)
            r.Profile = new ProfileInfo
            {
                Revision = Str(Value(p, "revision")),
                Generation = ACTValue.Int(Value(p, "generation")),
                Source = Str(Value(p, "source"))
            };
        if (MapOf(Value(data, "syncMetadata")) is { } sm)
            r.SyncMetadata = new SyncInfo
            {
                CreatedAt = Value(sm, "createdAt") is { } created ? date(created) : null,
                ModifiedAt = Value(sm, "modifiedAt") is { } modified ? date(modified) : null,
                SourceDeviceId = Str(Value(sm, "sourceDeviceId")),
                SourcePlatform = Str(Value(sm, "sourcePlatform")),
                Version = ACTValue.Int(Value(sm, "version"))
            };
        return r;
    }

    /// <summary>
    /// Each missing key, or a value that ACTValue cannot convert, leaves its member null.
    /// </summary>
    static Attempt AttemptFrom(IDictionary<string, object> m)
    {
        object? Value(string key) => m.TryGetValue(key, out var value) ? value : null;
        return new Attempt
        {
            Score = ACTValue.Int(Value("score")),
            Right = ACTValue.Int(Value("right")),
            Wrong = ACTValue.Int(Value("wrong")),
            Answered = ACTValue.Int(Value("answered")),
            Accuracy = ACTValue.Int(Value("accuracy")),
            AvgReactionMs = ACTValue.Int(Value("avgReactionMs")),
            Passed = ACTValue.Bool(Value("passed")),
            PlannedSeconds = ACTValue.Int(Value("plannedSeconds"))
        };
    }

    // ---- Date codec ----------------------------------------------------

    public static string IsoDate(DateTime date)
        => AsUtc(date).ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'",
            CultureInfo.InvariantCulture);

    /// <summary>
    /// Accepts DateTime values (Unspecified treated as UTC), DateTimeOffset values, and strings
    /// carrying an explicit zone. A string with no zone returns null rather than being assumed
    /// local or UTC. For example, a time ending in +02:00 comes back two hours earlier in UTC.
    /// </summary>
    public static DateTime? ReadDate(object? value) => value switch
    {
        DateTime date => AsUtc(date),
        DateTimeOffset date => date.UtcDateTime,
        string text when HasZone(text.Trim()) && DateTimeOffset.TryParseExact(text.Trim(),
            ["yyyy'-'MM'-'dd'T'HH':'mm':'ss.FFFFFFFK", "yyyy'-'MM'-'dd'T'HH':'mm':'ssK"],
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)
            => parsed.UtcDateTime,
        _ => null
    };

    /// <summary>
    /// The zone must be either a trailing Z or a ±hh:mm offset. A compact offset such as +0200
    /// fails because the third character from the end is not a colon.
    /// </summary>
    static bool HasZone(string text) => text.EndsWith("Z", StringComparison.Ordinal)
        || (text.Length > 6 && text[^6] is '+' or '-' && text[^3] == ':');

    /// <summary>
    /// Utc and Unspecified dates keep their clock value and are only relabelled. Only Local dates
    /// are shifted.
    /// </summary>
    static DateTime AsUtc(DateTime date) => date.Kind == DateTimeKind.Local
        ? date.ToUniversalTime() : DateTime.SpecifyKind(date, DateTimeKind.Utc);
}
