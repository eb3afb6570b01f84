/*
 * Validates a profile document, given as a map, into an immutable revision record and fingerprints
 * it. It also keeps a persisted cache that decides which profile is in effect. Parse checks the
 * envelope fields against the client level and the current time, then runs Digest over a canonical
 * JSON rendering so that IsSameDocument can compare documents. ACTProfileCache.Accept admits a
 * revision only at a positive, non-decreasing generation. Effective falls back to the built-in
 * profile when the cache is empty, stale, expired, disabled or outside the rollout. ToJson and
 * FromJson round-trip the cache, and FromJson rejects malformed fingerprints.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace QuadeLia.Views.Tests.PBM.ACTSimulator.Engine;

/// <summary>
/// A null SourceDigest makes IsSameDocument return false when this record is the candidate, and
/// switches it to a field-by-field comparison when this record is the cached side.
/// </summary>
public sealed record ACTProfileRevision(string Revision, string ProfileId, int MinClientLevel, double ExpiresAt, bool Enabled, double RolloutFraction, ACTProfile Values, string? SourceDigest = null)
{
    public const int FormatVersion = 1;
    public const int SchemaRev = 1;
    public const string Sim = "attentionControl";
    public const int ClientLevel = 1;

    /// <summary>
    /// Returns null unless every rule holds: format and schema versions equal 1, sim matches,
    /// revision and profileId pass ValidIdentifier, and the revision does not start with "builtin"
    /// in any letter case, so it cannot take the builtin-N form of the bundled names.
    /// minClientLevel must lie in 1..clientLevel, enabled must be a bool and rolloutFraction must
    /// lie in 0..1. expiresAt must be after now and at most 90 days (7,776,000 s) ahead: with
    /// now=1000, expiresAt 1000 fails and 7,777,000 passes.
    /// </summary>
    public static ACTProfileRevision? Parse(string revision, IDictionary<string,object?> map, int clientLevel, double now)
    {
        if (map == null || ACTValue.Int(ACTValue.Get(map,"formatVersion")) != FormatVersion || ACTValue.Int(ACTValue.Get(map,"schemaRev")) != SchemaRev ||
            ACTValue.Get(map,"sim") is not string sim || sim != Sim || !ValidIdentifier(revision) || revision.ToLowerInvariant().StartsWith("builtin", StringComparison.Ordinal) ||
            ACTValue.Get(map,"profileId") is not string id || !ValidIdentifier(id) ||
            ACTValue.Int(ACTValue.Get(map,"minClientLevel")) is not { } min || min < 1 || min > clientLevel ||
            ACTValue.Double(ACTValue.Get(map,"expiresAt")) is not { } expires || expires <= now || expires > now + 90*24*60*60 ||
            ACTValue.Bool(ACTValue.Get(map,"enabled")) is not { } enabled ||
            ACTValue.Double(ACTValue.Get(map,"rolloutFraction")) is not { } rollout || rollout < 0 || rollout > 1)
        {
            return null;
        }
        // The digest covers the whole map, so any nested value the canonical writer cannot
        // express, such as NaN or an unsupported type, rejects the document even when the checked
        // fields are valid.
        if (Digest(map) is not { } sourceDigest)
            return null;
        return new(revision, id, min, expires, enabled, rollout, ACTProfile.Resolve(map), sourceDigest);
    }

    /// <summary>
    /// Hashes the canonical bytes with 64-bit FNV-1a and returns 16 lowercase hex digits, which is
    /// the shape FromJson's fingerprint check requires. Returns null for a null map or when any
    /// nested value cannot be written.
    /// </summary>
    public static string? Digest(IDictionary<string,object?>? map)
    {
        if (map == null)
            return null;
        using var stream = new MemoryStream();
        // The writer is disposed before hashing so that its buffered bytes are flushed into the
        // stream; reading the stream earlier could hash a partial document.
        using (var writer = new System.Text.Json.Utf8JsonWriter(stream))
        {
            if (!WritePlainJson(writer, map))
                return null;
        }
        ulong hash = 0xcbf29ce484222325;
        // Each byte is XORed in before the multiply, and the ulong product wraps modulo 2^64.
        foreach (var b in stream.ToArray()) hash = (hash ^ b) * 0x100000001b3;
        return hash.ToString("x16");
    }

    /// <summary>
    /// Returns false on any non-plain value so that no digest comes from a partial rendering; on
    /// false the writer is left mid-document, so callers must stop.
    /// </summary>
    private static bool WritePlainJson(System.Text.Json.Utf8JsonWriter writer, object? value)
    {
        switch (value)
        {
            case string s:
                writer.WriteStringValue(s);
                return true;
            case bool b:
                writer.WriteBooleanValue(b);
                return true;
            // Every signed integer and every unsigned integer smaller than ulong fits in long, so
            // 3, 3L and (byte)3 write the same token and hash alike.
            case long or int or short or byte or sbyte or ushort or uint:
                writer.WriteNumberValue(Convert.ToInt64(value));
                return true;
            case ulong l:
                writer.WriteNumberValue(l);
                return true;
            case double or float or decimal:
                var number = Convert.ToDouble(value);
                if (!double.IsFinite(number))
                    return false;
                writer.WriteNumberValue(number);
                return true;
            case IDictionary<string,object?> obj:
                writer.WriteStartObject();
                // Keys are sorted ordinally so that insertion order does not change the hash:
                // {b:1,a:2} and {a:2,b:1} both write {"a":2,"b":1}.
                foreach (var key in obj.Keys.OrderBy(k => k, StringComparer.Ordinal))
                {
                    writer.WritePropertyName(key);
                    if (!WritePlainJson(writer, obj[key]))
                        return false;
                }
                writer.WriteEndObject();
                return true;
            // Non-generic dictionaries are enumerable too, so they are excluded here and fall to
            // default, which fails the digest.
            case System.Collections.IEnumerable list when value is not System.Collections.IDictionary:
                writer.WriteStartArray();
                foreach (var item in list)
                {
                    if (!WritePlainJson(writer, item))
                        return false;
                }
                writer.WriteEndArray();
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// A candidate without a digest never matches; otherwise the revision names must be equal and
    /// the digests must agree.
    /// </summary>
    public bool IsSameDocument(ACTProfileRevision cached)
    {
        if (Revision != cached.Revision || SourceDigest == null)
            return false;
        if (cached.SourceDigest != null)
            return SourceDigest == cached.SourceDigest;
        // Legacy compatibility while old caches age out. New caches compare
        // the whole validated document digest instead of individual fields.
        return ProfileId == cached.ProfileId && MinClientLevel == cached.MinClientLevel &&
               ExpiresAt == cached.ExpiresAt && Enabled == cached.Enabled &&
               RolloutFraction == cached.RolloutFraction;
    }

    /// <summary>
    /// Accepts 1 to 64 ASCII letters, digits, underscores or hyphens; the c &gt;= 128 test refuses
    /// letters such as 'é' that char.IsLetterOrDigit would otherwise allow.
    /// </summary>
    public static bool ValidIdentifier(string? value)
    {
        if (string.IsNullOrEmpty(value) || value!.Length > 64)
            return false;
        foreach (var c in value)
        {
            if (c >= 128 || (!char.IsLetterOrDigit(c) && c != '_' && c != '-'))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Rechecked at use time because a stored revision can expire later; the IsFinite test refuses
    /// positive infinity, which would otherwise pass ExpiresAt &gt; now.
    /// </summary>
    public bool IsUsable(int clientLevel, double now) => MinClientLevel <= clientLevel && ExpiresAt > now && double.IsFinite(ExpiresAt);
}

public enum ACTProfileSource { Bundled, Cache, Cloud, Test }
public static class ACTProfileSourceRawValue
{
    /// <summary>
    /// Any value not listed, including Cloud, maps to "cloud".
    /// </summary>
    public static string RawValue(this ACTProfileSource value) => value switch { ACTProfileSource.Bundled => "bundled", ACTProfileSource.Cache => "cache", ACTProfileSource.Test => "test", _ => "cloud" };
}
public sealed record ACTEffectiveProfile(ACTProfile Values, string Revision, int Generation, ACTProfileSource Source)
{
    /// <summary>
    /// Starts with "builtin", which Parse refuses, so no parsed revision can share this name.
    /// </summary>
    public const string BuiltInRevision = "builtin-3";
    public static readonly IReadOnlyDictionary<string, ACTPassTargets> BuiltInTargets = new Dictionary<string, ACTPassTargets>(StringComparer.Ordinal) { ["builtin-1"] = new(90,200), ["builtin-2"] = new(90,200), ["builtin-3"] = new(90,200) };
    public static readonly IReadOnlyDictionary<string, ACTPassTargets> KnownCloudTargets = new Dictionary<string, ACTPassTargets>(StringComparer.Ordinal) { ["act_r1_launch"] = new(90,200) };
    /// <summary>
    /// Builds a new record on each access with generation 0, below any generation that Accept
    /// admits.
    /// </summary>
    public static ACTEffectiveProfile BuiltIn => new(ACTProfile.BuiltIn, BuiltInRevision, 0, ACTProfileSource.Bundled);
}
public sealed record ACTProfileCache
{
    /// <summary>
    /// Camel-case names produce the keys that FromJson inspects (revision, values, adaptive,
    /// sourceDigest). Null members are omitted, so a revision without a digest writes no
    /// sourceDigest key. Enums are written as strings, and numeric enum values are refused on read.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase, DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull, Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter(System.Text.Json.JsonNamingPolicy.CamelCase, false) } };
    public int Generation { get; set; }
    public ACTProfileRevision? Revision { get; set; }
    public double FetchedAt { get; set; }
    public bool Disabled { get; set; }

    /// <summary>
    /// Refuses null, non-positive or older generations and revisions that are not usable now. At
    /// the same generation it accepts only an equal record or the same document by IsSameDocument:
    /// with cached generation 5, a different generation-5 document is refused, while any usable one
    /// at generation 6 is accepted.
    /// </summary>
    public bool Accept(ACTProfileRevision? candidate, int generation, int clientLevel, double now)
    {
        if (candidate == null || generation <= 0 || generation < Generation || !candidate.IsUsable(clientLevel, now))
            return false;
        var identicalReleased = Revision != null && candidate.IsSameDocument(Revision);
        if (generation == Generation && Revision != candidate && !identicalReleased)
            return false;
        Generation = generation;
        Revision = candidate;
        FetchedAt = now;
        // A disabled revision is still stored, so its generation blocks older ones while Effective
        // serves built-in values under its name.
        Disabled = !candidate.Enabled;
        return true;
    }

    /// <summary>
    /// Checks in order. No revision gives the plain built-in profile. Disabled keeps the revision
    /// name and generation but uses built-in values. A fetch time in the future, a fetch more than
    /// 7 days (604,800 s) old, or an unusable revision gives the built-in profile. Otherwise only a
    /// bucket below RolloutFraction gets the clamped cached values: with a fraction of 0.25, bucket
    /// 0.1 is served and 0.25 is not, and a NaN bucket never is.
    /// </summary>
    public ACTEffectiveProfile Effective(int clientLevel, double now, bool fetchedThisSession, double rolloutBucket)
    {
        if (Revision == null) return ACTEffectiveProfile.BuiltIn;
        if (Disabled || !Revision.Enabled)
            return new(ACTProfile.BuiltIn, Revision.Revision, Generation, ACTProfileSource.Bundled);
        if (!(now >= FetchedAt && now - FetchedAt <= 7 * 24 * 60 * 60) || !Revision.IsUsable(clientLevel, now))
            return ACTEffectiveProfile.BuiltIn;
        if (!(rolloutBucket < Revision.RolloutFraction))
            return ACTEffectiveProfile.BuiltIn;
        // The source reports whether the values came from this session's fetch or from an earlier
        // stored cache.
        return new(Revision.Values.WithHardBounds(), Revision.Revision, Generation, fetchedThisSession ? ACTProfileSource.Cloud : ACTProfileSource.Cache);
    }

    // The cache is not trusted input: scalar setters do not enforce contract
    // bounds, so Effective clamps every field through WithHardBounds.
    private static bool IsFingerprint(System.Text.Json.Nodes.JsonNode? node)
    {
        // Accepts only a JSON string of exactly 16 characters in 0-9 or a-f, the shape Digest
        // produces; uppercase hex is refused.
        if (node is not System.Text.Json.Nodes.JsonValue value ||
            !value.TryGetValue<string>(out var fingerprint) || fingerprint.Length != 16)
            return false;
        foreach (var ch in fingerprint) if ((ch < '0' || ch > '9') && (ch < 'a' || ch > 'f')) return false;
        return true;
    }

    public string ToJson() => System.Text.Json.JsonSerializer.Serialize(this, JsonOptions);
    /// <summary>
    /// Returns null for null, empty, non-object or malformed JSON, for a bad sourceDigest, and for
    /// any deserialization failure, since the catch swallows every exception.
    /// </summary>
    public static ACTProfileCache? FromJson(string json)
    {
        try
        {
            if (System.Text.Json.Nodes.JsonNode.Parse(json ?? string.Empty) is not System.Text.Json.Nodes.JsonObject envelope)
                return null;
            // A present revision.sourceDigest must be a 16-digit lowercase hex fingerprint.
            if (envelope["revision"] is System.Text.Json.Nodes.JsonObject revision &&
                revision.ContainsKey("sourceDigest") && !IsFingerprint(revision["sourceDigest"]))
                return null;
            // A missing fastStartStreak is filled in from the built-in profile before
            // deserializing, so old caches get that value.
            if (envelope["revision"]?["values"]?["adaptive"] is System.Text.Json.Nodes.JsonObject adaptiveNode &&
                !adaptiveNode.ContainsKey("fastStartStreak"))
                adaptiveNode["fastStartStreak"] = ACTProfile.BuiltIn.Adaptive.FastStartStreak;
            var parsed = System.Text.Json.JsonSerializer.Deserialize<ACTProfileCache>(envelope, JsonOptions);
            if (parsed?.Revision?.Values is ACTProfile values)
            {
                // Old caches may omit fastStartStreak; keep fast-start no longer than promotion.
                var adaptive = values.Adaptive;
                // The value is then capped at PromoteStreak: a fast-start of 5 with a promote
                // streak of 3 becomes 3.
                adaptive.FastStartStreak = Math.Min(adaptive.FastStartStreak, adaptive.PromoteStreak);
                parsed.Revision = parsed.Revision with { Values = values with { Adaptive = adaptive } };
            }
            return parsed;
        }
        catch { return null; }
    }
}
