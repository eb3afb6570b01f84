using System;
using System.Collections.Generic;
using System.Linq;

namespace QuadeLia.Views.Tests.PBM.ACTSimulator.Engine;

/// <summary>
/// The testable map between local ACT state and the cloud wire identity.
/// </summary>
public static class ACTSyncRules
{
    private static readonly string[] AttemptKeys = ["score", "right", "wrong", "answered", "accuracy",
        "avgReactionMs", "passed", "plannedSeconds"];
    public static readonly string[] TargetKeyPaths = ["/targetAccuracyPct", "/targetReactionCentis"];

    /// <summary>The canonical dashed UUID form, uppercase, or null for a non-canonical value.</summary>
    public static string? CanonicalId(string? value)
    {
        // Only the dashed "D" form parses, after trimming; braces, no dashes or other forms give
        // null.
        if (value is null || !System.Guid.TryParseExact(value.Trim(), "D", out var guid)) return null;
        // Uppercased so ids that differ only in letter case compare equal under ordinal
        // comparison.
        return guid.ToString("D").ToUpperInvariant();
    }

    /// <summary>
    /// The accepted cloud identity of a record: canonical documentId, canonical testUUID equal to it,
    /// or null for anything that codec/sync-identity would not accept.
    /// </summary>
    public static ACTSessionRecord? SyncCandidate(ACTSessionRecord? record)
    {
        if (record is null) return null;
        var docId = CanonicalId(record.DocumentId);
        var testId = CanonicalId(record.TestUUID);
        // A record whose two ids are both canonical but disagree has no single identity and is
        // rejected.
        if (docId is not null && testId is not null && docId != testId) return null;
        var identity = docId ?? testId;
        if (identity is null) return null;

        var mode = ACTRawValues.ToMode(record.Mode);
        if (mode is null || record.DateTaken is null) return null;
        var candidate = record.Copy();
        candidate.DocumentId = identity;
        candidate.TestUUID = identity;

        // The record is encoded and re-parsed so that only records whose fields survive a round
        // trip with the same key set are accepted.
        var hash = candidate.FirestoreData(date => date);
        if (hash["schemaVersion"] is not int version || version != 1) return null;
        if (!IsCanonicalKeySet(KeyPaths(hash), mode.Value)) return null;

        var reparsed = ACTSessionRecord.FromFirestore(hash, identity, value =>
            value is DateTime date ? date : null);
        if (reparsed is null || reparsed.Id != identity) return null;
        if (!KeyPaths(reparsed.FirestoreData(date => date)).SetEquals(KeyPaths(hash))) return null;
        return candidate;
    }

    public static ACTSessionRecord? GatewayCandidate(ACTSessionRecord? record)
    {
        var candidate = SyncCandidate(record);
        // An empty reject reason means the gateway would accept the encoded document.
        return candidate is not null && GatewayRejectReason(candidate.FirestoreData(null)) == "" ? candidate : null;
    }

    public static string GatewayRejectReason(IDictionary<string, object> doc)
    {
        var mode = doc.TryGetValue("mode", out var m) ? m as string : null;
        if (mode is not ("practice" or "full")) return "mode";

        var paths = KeyPaths(doc);
        var compactMode = mode == "full" ? ACTMode.Full : ACTMode.Practice;
        var hasAccuracy = paths.Contains("/targetAccuracyPct");
        var hasReaction = paths.Contains("/targetReactionCentis");
        if (!IsCanonicalKeySet(paths, compactMode))
            return hasAccuracy != hasReaction ? "targets" : "keys";
        if (hasAccuracy && !ACTSessionRecord.IsValidTargetPair(
                ACTValue.Int(doc["targetAccuracyPct"]), ACTValue.Int(doc["targetReactionCentis"])))
            return "targets";

        var documentId = doc["documentId"] as string;
        // The document id must already be in canonical form, not merely parse to one, and testUUID
        // must equal it exactly.
        if (CanonicalId(documentId) != documentId || !Equals(doc["testUUID"], documentId)) return "id";
        if (doc["schemaVersion"] is not int schemaVersion || schemaVersion != 1) return "schemaVersion";

        if (!IsIsoDate(doc["dateTaken"])) return "scalars";
        if (doc["score"] is not int) return "scalars";
        if (doc["passed"] is not bool) return "scalars";
        if (doc["timeUsed"] is not int timeUsed || timeUsed < 0) return "scalars";
        // The highest level must lie in 1..5, matching the level range used for the practice
        // baseline.
        if (doc["highestLevel"] is not int highestLevel || highestLevel < 1 || highestLevel > 5) return "scalars";

        if (doc["settings"] is not IDictionary<string, object> settings) return "settings";
        if (settings["itemTypes"] is not string itemTypes) return "settings";
        if (ACTRawValues.ToItemTypesSetting(itemTypes) is null) return "settings";
        if (settings["hints"] is not bool) return "settings";
        if (settings["explain"] is not bool) return "settings";
        if (settings["durationSeconds"] is not int duration || duration <= 0) return "settings";

        if (!GatewayAttempt(doc["attempt1"])) return "attempts";
        if (mode == "full" && !GatewayAttempt(doc["attempt2"])) return "attempts";

        if (doc["profile"] is not IDictionary<string, object> profile) return "profile";
        if (profile["revision"] is not string revision || revision.Length == 0) return "profile";
        if (profile["generation"] is not int generation || generation < 0) return "profile";
        if (profile["source"] is not ("bundled" or "cache" or "cloud" or "test")) return "profile";

        if (doc["syncMetadata"] is not IDictionary<string, object> meta) return "syncMetadata";
        if (!IsIsoDate(meta["createdAt"])) return "syncMetadata";
        if (!IsIsoDate(meta["modifiedAt"])) return "syncMetadata";
        if (meta["sourceDeviceId"] is not string) return "syncMetadata";
        // Only documents stamped as coming from the Windows platform pass.
        if (!Equals(meta["sourcePlatform"], "Windows")) return "syncMetadata";
        if (meta["version"] is not int) return "syncMetadata";
        return "";
    }

    private static bool GatewayAttempt(object? value)
    {
        if (value is not IDictionary<string, object> attempt) return false;
        // Every numeric field is type-checked first, so the casts below cannot throw.
        foreach (var key in new[] { "score", "right", "wrong", "answered", "accuracy", "avgReactionMs", "plannedSeconds" })
            if (attempt[key] is not int) return false;
        var right = (int)attempt["right"];
        var wrong = (int)attempt["wrong"];
        var accuracy = (int)attempt["accuracy"];
        // Answered must equal right plus wrong; for example 12 right and 3 wrong require answered
        // 15.
        return attempt["passed"] is bool && right >= 0 && wrong >= 0 && (int)attempt["answered"] == right + wrong
            && accuracy >= 0 && accuracy <= 100 && (int)attempt["avgReactionMs"] >= 0 && (int)attempt["plannedSeconds"] > 0;
    }

    private static bool IsIsoDate(object? value)
        => value is string s && s.Length >= 10 && ACTSessionRecord.ReadDate(s) is not null;

    /// <summary>Every nested path in a canonical document, slash-prefixed, dictionaries included.</summary>
    public static HashSet<string> KeyPaths(IDictionary<string, object> map, string prefix = "")
    {
        var paths = new HashSet<string>(StringComparer.Ordinal);
        foreach (var kv in map)
        {
            paths.Add(prefix + "/" + kv.Key);
            // A nested dictionary adds both its own path and its children, so "/settings" and
            // "/settings/hints" are both listed.
            if (kv.Value is IDictionary<string, object> nested) paths.UnionWith(KeyPaths(nested, prefix + "/" + kv.Key));
        }
        return paths;
    }

    /// <summary>All paths the cloud gateway accepts for a mode, without the target leaves.</summary>
    public static HashSet<string> CanonicalKeyPaths(ACTMode mode)
    {
        var paths = new HashSet<string>(StringComparer.Ordinal)
        {
            "/documentId", "/testUUID", "/dateTaken", "/schemaVersion", "/mode", "/score", "/passed",
            "/timeUsed", "/highestLevel", "/settings", "/settings/itemTypes", "/settings/hints",
            "/settings/explain", "/settings/durationSeconds", "/attempt1", "/profile", "/profile/revision",
            "/profile/generation", "/profile/source", "/syncMetadata", "/syncMetadata/createdAt",
            "/syncMetadata/modifiedAt", "/syncMetadata/sourceDeviceId", "/syncMetadata/sourcePlatform",
            "/syncMetadata/version",
        };
        paths.UnionWith(AttemptKeys.Select(key => "/attempt1/" + key));
        if (mode == ACTMode.Full)
        {
            paths.Add("/attempt2");
            paths.UnionWith(AttemptKeys.Select(key => "/attempt2/" + key));
        }
        return paths;
    }

    /// <summary>Canonical paths plus the two authored target leaves.</summary>
    public static HashSet<string> CanonicalTargetKeyPaths(ACTMode mode)
    {
        var paths = CanonicalKeyPaths(mode);
        paths.UnionWith(TargetKeyPaths);
        return paths;
    }

    public static bool IsCanonicalKeySet(HashSet<string>? paths, ACTMode mode)
        => paths is not null && (paths.SetEquals(CanonicalKeyPaths(mode)) || paths.SetEquals(CanonicalTargetKeyPaths(mode)));

    /// <summary>A local row is syncable only when its identity is an accepted cloud document id and the
    /// encoded fields survive a re-parse unchanged.</summary>
    public static bool IsSyncable(ACTSessionRecord record) => SyncCandidate(record) is not null;

    /// <summary>The locally reserved id: a recorded documentId else a consistent testUUID, else the row key.</summary>
    public static string Identity(ACTSessionRecord record) => CanonicalId(record.DocumentId) ?? CanonicalId(record.TestUUID) ?? record.Id;

    /// <summary>Exactly the identities eligible for local uniqueness reservation: accepted canonical
    /// documentId/testUUID values, plus the row key as a pre-migration fallback. Sanitized UUID-like
    /// forms reserve nothing, since no canonical sync candidate can ever match them.</summary>
    public static HashSet<string> ReservedIds(ACTSessionRecord record) => new(
        new[] { CanonicalId(record.DocumentId), CanonicalId(record.TestUUID), record.Id }
            .Where(id => !string.IsNullOrEmpty(id))!, StringComparer.Ordinal);

    /// <summary>True when the body identity belongs to the document path (case-insensitive), including
    /// anonymous testUUID null. A pathId that is not an accepted canonical document id, or a forged
    /// mismatched body identity, matches nothing.</summary>
    public static bool MatchesPath(ACTSessionRecord record, string pathId)
    {
        var path = CanonicalId(pathId);
        if (path is null || !HasConsistentIdentity(record)) return false;
        // Either id may be absent; any id present must equal the canonical path id.
        return new[] { CanonicalId(record.DocumentId), CanonicalId(record.TestUUID) }
            .All(id => id is null || id == path);
    }

    /// <summary>True when a profile is safe to write: the built-in full attempt count, 2..4 distinct
    /// colors, arrow count 3/5/7, item gap 150..1000 ms, full attempts of 30..300 s, practice bounds of
    /// 60..300 s in 30 s steps, adaptive parameters in range, and pass 70%..100% accuracy with
    /// 100..400 cs reaction.</summary>
    public static bool IsSafeProfile(ACTProfile? p)
    {
        if (p is null || p.Colors is null) return false;
        var a = p.Adaptive;
        var b = ACTProfile.BuiltIn;
        var colorsOk = p.FullAttempts == b.FullAttempts
            && p.Colors.Count is >= 2 and <= 4
            && p.Colors.Distinct().Count() == p.Colors.Count;
        var arrowOk = p.ArrowCount is 3 or 5 or 7;
        var gapOk = p.ItemGapMs is >= 150 and <= 1000;
        var sessionOk = p.FullAttemptSeconds is >= 30 and <= 300;
        static bool InPractice(int seconds) => seconds >= 60 && seconds <= 300;
        var practiceOk = InPractice(p.PracticeMinSeconds)
            && InPractice(p.PracticeMaxSeconds)
            && p.PracticeMinSeconds <= p.PracticeMaxSeconds
            && p.PracticeMinSeconds % 30 == 0
            && p.PracticeMaxSeconds % 30 == 0
            && p.PracticeDefaultSeconds >= p.PracticeMinSeconds
            && p.PracticeDefaultSeconds <= p.PracticeMaxSeconds
            && p.PracticeDefaultSeconds % 30 == 0;
        // The demote-miss limit is the smaller of 4 and the window; for example a window of 3
        // allows at most 3 misses.
        var adaptiveOk = a.StartLevel is >= 1 and <= 5
            && a.PromoteStreak is >= 2 and <= 10
            && a.FastStartStreak >= 2
            && a.FastStartStreak <= a.PromoteStreak
            && a.DemoteWindow is >= 3 and <= 8
            && a.DemoteMisses >= 1
            && a.DemoteMisses <= Math.Min(4, a.DemoteWindow)
            && a.SpeedLimitMs is >= 1000 and <= 10000
            && a.CurrentLevelSharePct is >= 50 and <= 100;
        var passOk = p.Pass.AccuracyPct is >= 70 and <= 100 && p.Pass.AvgReactionCentis is >= 100 and <= 400;
        return colorsOk && arrowOk && gapOk && sessionOk && practiceOk && adaptiveOk && passOk;
    }

    /// <summary>Whether cached profile state is structurally coherent enough to load: either empty, or a
    /// fetched revision with a valid expiry and rollout and a safe profile. Revisions named like the
    /// built-in one are invalid.</summary>
    public static bool IsSafeCache(ACTProfileCache? c)
    {
        if (c is null) return false;
        // A cache without a revision is valid only in its empty state: generation zero, never
        // fetched and not disabled.
        if (c.Revision is not { } r) return c.Generation == 0 && c.FetchedAt == 0 && !c.Disabled;
        var fetched = c.FetchedAt;
        // Expiry must fall after the fetch time and at most 90 days later, counting the fetch time
        // in seconds.
        var shapeOk = c.Generation > 0 && double.IsFinite(fetched) && fetched > 0
            && c.Disabled == !r.Enabled
            && ACTProfileRevision.ValidIdentifier(r.Revision)
            && !r.Revision.ToLowerInvariant().StartsWith("builtin", StringComparison.Ordinal)
            && ACTProfileRevision.ValidIdentifier(r.ProfileId)
            && r.MinClientLevel is >= 1 and <= 1
            && double.IsFinite(r.ExpiresAt) && r.ExpiresAt > fetched && r.ExpiresAt <= fetched + 90 * 24 * 60 * 60.0
            && double.IsFinite(r.RolloutFraction) && r.RolloutFraction is >= 0 and <= 1;
        return shapeOk && IsSafeProfile(r.Values);
    }

    /// <summary>True when a session's pushed identity is internally consistent: no documentId/testUUID
    /// disagreement. The locally reserved id is <see cref="Identity"/>, so a forged documentId can't
    /// leapfrog a test session and consume its uniqueness reservation.</summary>
    public static bool HasConsistentIdentity(ACTSessionRecord record)
    {
        var docId = CanonicalId(record.DocumentId);
        var testId = CanonicalId(record.TestUUID);
        return docId is null || testId is null || docId == testId;
    }

    /// <summary>
    /// The trusted practice baseline: the highest level reached by the most recent completed
    /// practice attempt, considering only sessions whose profile source is Test exactly when
    /// <paramref name="testChannel"/> is true.
    /// </summary>
    public static int? LatestPracticeHighestLevel(IEnumerable<ACTSessionRecord> records,
        bool testChannel = false)
    {
        ACTSessionRecord? latest = null;
        foreach (var record in records)
        {
            if (record.Mode != ACTRawValues.RawValue(ACTMode.Practice)) continue;
            if (record.DateTaken is null || record.HighestLevel is not (>= 1 and <= 5)) continue;
            if ((record.Profile?.Source == ACTProfileSourceRawValue.RawValue(ACTProfileSource.Test)) != testChannel) continue;
            // A later record with an equal date does not replace the earlier one, so the first of
            // a tie wins.
            if (latest is not null && record.DateTaken!.Value <= latest.DateTaken!.Value) continue;
            latest = record;
        }
        return latest?.HighestLevel;
    }

    /// <summary>Whether analytics may send for this profile. Test-channel rows are local calibration data and
    /// never become production analytics.</summary>
    public static bool SendsAnalytics(ACTEffectiveProfile? profile)
        => profile is null || profile.Source != ACTProfileSource.Test;

    /// <summary>May telemetry queue: only for a signed-in, non-anonymous account that is the one that
    /// loaded this key.</summary>
    public static bool MayQueueTelemetry(string? ownerUid, string? currentUid, bool currentIsAnonymous)
    {
        if (string.IsNullOrEmpty(ownerUid) || currentUid is null || currentIsAnonymous) return false;
        return ownerUid == currentUid;
    }

    /// <summary>May a cloud action's response mutate account data, given who started it and their owner
    /// generation? A running account-data deletion always rejects; otherwise the action applies only when
    /// it started under the current account and the owner generation has not moved.</summary>
    public static bool MayApply(string? startedUid, int startedGeneration, string? currentUid,
        int currentGeneration, bool deletionInProgress)
    {
        if (deletionInProgress || startedUid is null || startedUid != currentUid) return false;
        return startedGeneration == currentGeneration;
    }
}
