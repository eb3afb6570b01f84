/*
 * Turns a frozen ACT profile snapshot stored with a full run into an ACTEffectiveProfile and then
 * into a run config. Snapshots are refused when their version, client level, identity fields or
 * fourteen effective values fall outside what this code accepts. TryResolve runs every check in a
 * fixed order and reports the first failure as an error string. TryCreateFullRunConfig and
 * MenuDisplayProfileOrNull both go through it: the first builds a seeded ACTRunConfig, the second
 * returns a profile or null. IdentityMatches ties a resolved profile back to its snapshot, and
 * DeepCopy gives an independent copy.
 */
namespace QuadeLia.Services.FullTestSession;

using QuadeLia.Models;
using QuadeLia.Views.Tests.PBM.ACTSimulator.Engine;

public static class FrozenActRunProfile
{
    /// <summary>
    /// Only a SnapshotVersion equal to this value resolves; any other number, higher or lower, is
    /// refused.
    /// </summary>
    public const int SupportedSnapshotVersion = 1;

    /// <summary>
    /// The exact key set the Effective dictionary must carry, no more and no fewer; its Length of
    /// fourteen is also the count TryResolve checks.
    /// </summary>
    private static readonly string[] EffectiveKeys =
    {
        "fullAttemptSeconds", "fullAttempts", "accuracyPct", "avgReactionCentis",
        "startLevel", "promoteStreak", "fastStartStreak", "demoteMisses",
        "demoteWindow", "speedLimitMs", "currentLevelSharePct", "colors",
        "arrowCount", "gapMs",
    };

    /// <summary>
    /// Uses ordinal comparison, so keys are case-sensitive: "Colors" counts as an unknown key.
    /// </summary>
    private static readonly IReadOnlySet<string> EffectiveKeySet = new HashSet<string>(
        EffectiveKeys,
        StringComparer.Ordinal);

    /// <summary>
    /// A null input gives null; otherwise a JSON round trip builds new objects, so only what
    /// System.Text.Json serializes carries over to the copy.
    /// </summary>
    public static FullRunActProfileSnapshot DeepCopy(FullRunActProfileSnapshot snapshot)
    {
        if (snapshot == null)
        {
            return null;
        }

        string serialized = System.Text.Json.JsonSerializer.Serialize(snapshot);
        return System.Text.Json.JsonSerializer.Deserialize<FullRunActProfileSnapshot>(serialized);
    }

    /// <summary>
    /// Stops at the first failing check, leaving profile null and error set; on success error stays
    /// null.
    /// </summary>
    public static bool TryResolve(
        FullRunActProfileSnapshot snapshot,
        out ACTEffectiveProfile profile,
        out string error)
    {
        profile = null;
        error = null;
        if (snapshot == null)
        {
            error = "this run has no ACT profile snapshot";
            return false;
        }

        if (snapshot.SnapshotVersion != SupportedSnapshotVersion)
        {
            error = $"ACT snapshot version {snapshot.SnapshotVersion} is not supported by this app";
            return false;
        }

        // Both bounds are 1, so only client level 1 passes.
        if (snapshot.ClientLevel < 1 || snapshot.ClientLevel > 1)
        {
            error = $"the ACT profile needs client level {snapshot.ClientLevel}";
            return false;
        }

        if (string.IsNullOrWhiteSpace(snapshot.Revision))
        {
            error = "the ACT snapshot has no revision";
            return false;
        }

        // Keeps the later (int) cast of Generation from overflowing when the profile is built.
        if (snapshot.Generation < 0 || snapshot.Generation > int.MaxValue)
        {
            error = "the ACT snapshot generation is outside this app's supported range";
            return false;
        }

        if (!TryParseSource(snapshot.Source, out ACTProfileSource source))
        {
            error = $"the ACT snapshot source '{snapshot.Source}' is not supported by this app";
            return false;
        }

        if (!string.Equals(snapshot.Channel, "live", StringComparison.Ordinal)
            && !string.Equals(snapshot.Channel, "test", StringComparison.Ordinal))
        {
            error = $"the ACT snapshot channel '{snapshot.Channel}' is not supported by this app";
            return false;
        }

        Dictionary<string, System.Text.Json.JsonElement> values = snapshot.Effective;
        // Together with the per-key loop and the unknown-key check, this demands exactly the
        // fourteen listed keys.
        if (values == null || values.Count != EffectiveKeys.Length)
        {
            error = "the ACT snapshot does not carry exactly the fourteen effective values";
            return false;
        }

        foreach (string key in EffectiveKeys)
        {
            if (!values.ContainsKey(key))
            {
                error = $"the ACT snapshot is missing {key}";
                return false;
            }
        }

        if (values.Keys.Any(key => !EffectiveKeySet.Contains(key)))
        {
            error = "the ACT snapshot carries an unknown effective key";
            return false;
        }

        // Bounds are inclusive and the chain short-circuits, so error comes from the first failing
        // key. fullAttempts must be exactly 2, and speedLimitMs 999 fails. colors is checked
        // separately.
        if (!TryInt(values, "fullAttemptSeconds", 30, 300, out int fullAttemptSeconds, out error)
            || !TryInt(values, "fullAttempts", 2, 2, out int fullAttempts, out error)
            || !TryInt(values, "accuracyPct", 70, 100, out int accuracyPct, out error)
            || !TryInt(values, "avgReactionCentis", 100, 400, out int avgReactionCentis, out error)
            || !TryInt(values, "startLevel", 1, 5, out int startLevel, out error)
            || !TryInt(values, "promoteStreak", 2, 10, out int promoteStreak, out error)
            || !TryInt(values, "fastStartStreak", 2, 10, out int fastStartStreak, out error)
            || !TryInt(values, "demoteMisses", 1, 4, out int demoteMisses, out error)
            || !TryInt(values, "demoteWindow", 3, 8, out int demoteWindow, out error)
            || !TryInt(values, "speedLimitMs", 1000, 10000, out int speedLimitMs, out error)
            || !TryInt(values, "currentLevelSharePct", 50, 100, out int currentLevelSharePct, out error)
            || !TryInt(values, "arrowCount", 3, 7, out int arrowCount, out error)
            || !TryInt(values, "gapMs", 150, 1000, out int gapMs, out error))
        {
            return false;
        }

        // With fastStartStreak 5 and promoteStreak 4 the snapshot is refused; equal values pass.
        if (fastStartStreak > promoteStreak)
        {
            error = "the ACT snapshot fastStartStreak is above promoteStreak";
            return false;
        }

        if (demoteMisses > demoteWindow)
        {
            error = "the ACT snapshot demoteMisses is above demoteWindow";
            return false;
        }

        // Together with the 3..7 range, only 3, 5 and 7 arrows pass.
        if (arrowCount % 2 == 0)
        {
            error = "the ACT snapshot arrowCount is not supported by this app";
            return false;
        }

        if (!TryColors(values, out IReadOnlyList<ACTColorName> colors, out error))
        {
            return false;
        }

        // The practice timings are not in the snapshot, so they come from the built-in profile.
        ACTProfile builtIn = ACTProfile.BuiltIn;
        var parsed = new ACTProfile
        {
            Adaptive = new ACTAdaptiveParams(
                startLevel,
                promoteStreak,
                fastStartStreak,
                demoteMisses,
                demoteWindow,
                speedLimitMs,
                currentLevelSharePct),
            FullAttemptSeconds = fullAttemptSeconds,
            FullAttempts = fullAttempts,
            Pass = new ACTPassTargets(accuracyPct, avgReactionCentis),
            Colors = colors,
            ArrowCount = arrowCount,
            ItemGapMs = gapMs,
            PracticeDefaultSeconds = builtIn.PracticeDefaultSeconds,
            PracticeMinSeconds = builtIn.PracticeMinSeconds,
            PracticeMaxSeconds = builtIn.PracticeMaxSeconds
        };
        // Carries the snapshot's revision, generation and parsed source so IdentityMatches can
        // compare them later.
        profile = new ACTEffectiveProfile(parsed, snapshot.Revision, (int)snapshot.Generation, source);
        return true;
    }

    /// <summary>
    /// Throws for a null profile; the seed goes to ACTRunConfig.Full unchanged.
    /// </summary>
    public static ACTRunConfig CreateFullRunConfig(ACTEffectiveProfile profile, uint seed)
    {
        if (profile is null)
        {
            throw new ArgumentNullException(nameof(profile));
        }

        return ACTRunConfig.Full(profile, seed);
    }

    /// <summary>
    /// Read-only display projection of a frozen snapshot. It never seeds RNG and
    /// never mutates the caller's snapshot.
    /// </summary>
    public static ACTEffectiveProfile MenuDisplayProfileOrNull(FullRunActProfileSnapshot snapshot)
    {
        // The error text is discarded; any failure gives null.
        if (snapshot is null || !TryResolve(snapshot, out ACTEffectiveProfile profile, out _))
        {
            return null;
        }

        return profile;
    }

    public static bool TryCreateFullRunConfig(
        FullRunActProfileSnapshot snapshot,
        uint seed,
        out ACTRunConfig config,
        out string error)
    {
        // config stays null on failure, and error is whatever TryResolve reported.
        config = null;
        if (!TryResolve(snapshot, out ACTEffectiveProfile profile, out error))
        {
            return false;
        }

        config = CreateFullRunConfig(profile, seed);
        return true;
    }

    /// <summary>
    /// A null on either side gives false. Source is compared as its raw text through
    /// ACTProfileSourceRawValue against snapshot.Source, ordinally.
    /// </summary>
    public static bool IdentityMatches(ACTEffectiveProfile profile, FullRunActProfileSnapshot snapshot)
    {
        return profile is not null
            && snapshot is not null
            && string.Equals(profile.Revision, snapshot.Revision, StringComparison.Ordinal)
            && profile.Generation == snapshot.Generation
            && string.Equals(
                ACTProfileSourceRawValue.RawValue(profile.Source),
                snapshot.Source,
                StringComparison.Ordinal);
    }

    /// <summary>
    /// Needs a JSON number that fits Int32 and lies within [min, max]. The string "30" fails the
    /// ValueKind test, and 30.5 fails TryGetInt32. Missing, wrong-typed and out-of-range values all
    /// get the same message.
    /// </summary>
    private static bool TryInt(
        IReadOnlyDictionary<string, System.Text.Json.JsonElement> values,
        string key,
        int min,
        int max,
        out int value,
        out string error)
    {
        value = 0;
        error = null;
        if (!values.TryGetValue(key, out System.Text.Json.JsonElement element)
            || element.ValueKind != System.Text.Json.JsonValueKind.Number
            || !element.TryGetInt32(out int parsed)
            || parsed < min
            || parsed > max)
        {
            error = $"the ACT snapshot value {key} is outside this app's bounds";
            return false;
        }

        value = parsed;
        return true;
    }

    /// <summary>
    /// Every item must be one of four exact lower-case strings, in order, and the list must then
    /// hold 2 to 4 distinct entries. ["Red"] fails at the switch, and ["red","red"] fails at the
    /// distinct check.
    /// </summary>
    private static bool TryColors(
        IReadOnlyDictionary<string, System.Text.Json.JsonElement> values,
        out IReadOnlyList<ACTColorName> colors,
        out string error)
    {
        colors = null;
        error = null;
        if (!values.TryGetValue("colors", out System.Text.Json.JsonElement element)
            || element.ValueKind != System.Text.Json.JsonValueKind.Array)
        {
            error = "the ACT snapshot colors are not a list";
            return false;
        }

        var parsed = new List<ACTColorName>();
        foreach (System.Text.Json.JsonElement item in element.EnumerateArray())
        {
            if (item.ValueKind != System.Text.Json.JsonValueKind.String)
            {
                error = "the ACT snapshot colors are not strings";
                return false;
            }

            string color = item.GetString();
            switch (color)
            {
                case "red": parsed.Add(ACTColorName.Red); break;
                case "blue": parsed.Add(ACTColorName.Blue); break;
                case "green": parsed.Add(ACTColorName.Green); break;
                case "yellow": parsed.Add(ACTColorName.Yellow); break;
                default:
                    error = $"the ACT snapshot color '{color}' is not supported by this app";
                    return false;
            }
        }

        // A list that is empty, too long or has duplicates is refused only after every item has
        // parsed.
        if (parsed.Count < 2 || parsed.Count > 4 || parsed.Distinct().Count() != parsed.Count)
        {
            error = "the ACT snapshot colors are outside this app's bounds";
            return false;
        }

        colors = parsed.ToArray();
        return true;
    }

    /// <summary>
    /// Matches exact lower-case text only. On failure source is set to Bundled just to fill the out
    /// value; the false return makes TryResolve refuse.
    /// </summary>
    private static bool TryParseSource(string raw, out ACTProfileSource source)
    {
        switch (raw)
        {
            case "bundled":
                source = ACTProfileSource.Bundled;
                return true;
            case "cache":
                source = ACTProfileSource.Cache;
                return true;
            case "cloud":
                source = ACTProfileSource.Cloud;
                return true;
            case "test":
                source = ACTProfileSource.Test;
                return true;
            default:
                source = ACTProfileSource.Bundled;
                return false;
        }
    }
}
