/*
 * Holds the tunable settings of the exercise and builds them from a nested remote map. Resolve
 * starts from the built-in profile and replaces a value only when the remote entry has the right
 * type, lies in its allowed range and agrees with related settings; otherwise the built-in value
 * stays. ACTValue does the type-strict reading Resolve relies on: a wrong type or a missing
 * section becomes null, which fails every range test. WithHardBounds and ClampedPracticeSeconds
 * re-impose the fixed 60 to 300 second practice bounds, and Equals compares colors by content.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuadeLia.Views.Tests.PBM.ACTSimulator.Engine;

/// <summary>
/// Exercise parameters (186-191 source keys). Remote values are CLAMPED: a bad value
/// falls back to the BUILT-IN value, never to a neighboring one (claim 13).
/// </summary>
public sealed record ACTProfile
{
    /// <summary>
    /// Fixed outer bounds of the practice duration, used by Step in Resolve and re-applied by
    /// WithHardBounds and ClampedPracticeSeconds.
    /// </summary>
    public const int PracticeFloorSeconds = 60;
    public const int PracticeCeilingSeconds = 300;

    private readonly IReadOnlyList<ACTColorName> _colors;

    public ACTAdaptiveParams Adaptive { get; init; }
    public int FullAttemptSeconds { get; init; }
    public int FullAttempts { get; init; }
    public ACTPassTargets Pass { get; init; }
    public IReadOnlyList<ACTColorName> Colors
    {
        get => _colors;
        // Stores a read-only copy of the assigned colors, so the caller's array cannot change the
        // profile afterwards; null stays null.
        init => _colors = value == null ? null : Array.AsReadOnly(value.ToArray());
    }
    public int ArrowCount { get; init; }
    public int ItemGapMs { get; init; }
    public int PracticeDefaultSeconds { get; init; }
    public int PracticeMinSeconds { get; init; }
    public int PracticeMaxSeconds { get; init; }

    /// <summary>
    /// Expression-bodied, so every read builds a new profile instance.
    /// </summary>
    public static ACTProfile BuiltIn => new()
    {
        Adaptive = new ACTAdaptiveParams(1, 3, 2, 2, 4, 6000, 80),
        FullAttemptSeconds = 90,
        FullAttempts = 2,
        Pass = new ACTPassTargets(90, 200),
        Colors = new[] { ACTColorName.Red, ACTColorName.Blue },
        ArrowCount = 5,
        ItemGapMs = 250,
        PracticeDefaultSeconds = 90,
        PracticeMinSeconds = PracticeFloorSeconds,
        PracticeMaxSeconds = PracticeCeilingSeconds,
    };

    /// <summary>
    /// Resolve a remote act_exercise_config map (shared keys) onto the built-in
    /// profile. Every out-of-range or malformed value keeps the BUILT-IN value.
    /// </summary>
    public static ACTProfile Resolve(IDictionary<string, object> map)
    {
        // Accepts a practice bound only as an integer from 60 to 300 on the 30-second ladder: 120
        // passes, while 100 and 330 give null.
        int? Step(object value)
        {
            var n = ACTValue.Int(value);
            return n is >= PracticeFloorSeconds and <= PracticeCeilingSeconds && n % 30 == 0
                ? n : null;
        }

        // Two separate instances: profile collects accepted changes, while builtIn stays the
        // reference for fallbacks.
        var profile = BuiltIn;
        var builtIn = BuiltIn;
        // A missing or non-map section yields null, Get then returns null for each of its keys,
        // and the whole section keeps built-in values.
        var adaptive = ACTValue.Map(map, "adaptive");
        var full = ACTValue.Map(map, "full");
        var pass = ACTValue.Map(map, "pass");
        var items = ACTValue.Map(map, "items");
        var practice = ACTValue.Map(map, "practice");

        var a = builtIn.Adaptive;
        if (ACTValue.Int(ACTValue.Get(adaptive, "startLevel")) is int sl and >= 1 and <= 5)
            a.StartLevel = sl;
        if (ACTValue.Int(ACTValue.Get(adaptive, "promoteStreak")) is int ps and >= 2 and <= 10)
            a.PromoteStreak = ps;
        // fastStartStreak is checked against the promote streak already resolved above, so
        // promoteStreak must be read first.
        if (ACTValue.Int(ACTValue.Get(adaptive, "fastStartStreak")) is int fs and >= 2 and <= 10 && fs <= a.PromoteStreak)
            a.FastStartStreak = fs; // the fast start can never exceed promotion
        // Runs even without remote values, keeping the fast-start streak at most the promote
        // streak.
        a.FastStartStreak = Math.Min(a.FastStartStreak, a.PromoteStreak);
        if (ACTValue.Int(ACTValue.Get(adaptive, "demoteWindow")) is int dw and >= 3 and <= 8)
            a.DemoteWindow = dw;
        // demoteMisses is checked against the window already resolved above, so demoteWindow must
        // be read first.
        if (ACTValue.Int(ACTValue.Get(adaptive, "demoteMisses")) is int dm and >= 1 and <= 4 && dm <= a.DemoteWindow)
            a.DemoteMisses = dm;
        if (a.DemoteMisses > a.DemoteWindow) a.DemoteMisses = builtIn.Adaptive.DemoteMisses;
        if (ACTValue.Double(ACTValue.Get(adaptive, "speedLimitSec")) is double sp and >= 1 and <= 10)
            a.SpeedLimitMs = ACTScoring.Milliseconds(sp);
        // The share arrives as a fraction and is stored as a whole percent: 0.625 becomes 62.5 and
        // rounds away from zero to 63.
        if (ACTValue.Double(ACTValue.Get(adaptive, "currentLevelShare")) is double share and >= 0.5 and <= 1.0)
            a.CurrentLevelSharePct = (int)Math.Round(share * 100, MidpointRounding.AwayFromZero);
        profile = profile with { Adaptive = a };

        if (ACTValue.Int(ACTValue.Get(full, "attemptSec")) is int attempt and >= 30 and <= 300)
            profile = profile with { FullAttemptSeconds = attempt };

        var p = builtIn.Pass;
        if (ACTValue.Int(ACTValue.Get(pass, "accuracyPct")) is int acc and >= 70 and <= 100)
            p.AccuracyPct = acc;
        // Seconds become hundredths of a second: 1.5 gives 150.
        if (ACTValue.Double(ACTValue.Get(pass, "avgReactionSec")) is double secs and >= 1 and <= 4)
            p.AvgReactionCentis = (int)Math.Round(secs * 100, MidpointRounding.AwayFromZero);
        profile = profile with { Pass = p };

        // A string is itself IEnumerable, so it is excluded explicitly and only a real list of
        // entries is considered.
        if (ACTValue.Get(items, "colors") is System.Collections.IEnumerable colorList
            && colorList is not string)
        {
            var raw = colorList.Cast<object>().ToList();
            var names = raw.Select(value => ACTRawValues.ToColorName(value as string))
                .Where(name => name.HasValue).Select(name => name!.Value).ToList();
            // The list is taken whole or not at all: every entry must convert to a color, there
            // must be two to four, and none may repeat; one unreadable entry keeps the built-in
            // pair.
            if (names.Count == raw.Count && names.Count is >= 2 and <= 4
                && names.Distinct().Count() == names.Count)
                profile = profile with { Colors = names.ToArray() };
        }
        // Only 3, 5 or 7 are accepted, which fits the odd-count rule ACTItemGenerator enforces;
        // any other value, null included, leaves the built-in count.
        switch (ACTValue.Int(ACTValue.Get(items, "arrowCount")))
        {
            case 3: case 5: case 7:
                profile = profile with { ArrowCount = ACTValue.Int(ACTValue.Get(items, "arrowCount")).Value };
                break;
        }
        if (ACTValue.Int(ACTValue.Get(items, "gapMs")) is int gap and >= 150 and <= 1000)
            profile = profile with { ItemGapMs = gap };

        // The bounds are applied only as a pair when min does not exceed max, so one valid bound
        // alone leaves both at 60 and 300.
        var min = Step(ACTValue.Get(practice, "minSec"));
        var max = Step(ACTValue.Get(practice, "maxSec"));
        if (min != null && max != null && min <= max)
        {
            profile = profile with { PracticeMinSeconds = min.Value };
            profile = profile with { PracticeMaxSeconds = max.Value };
        }
        // The default is checked against the range just resolved. Example of the fallback below:
        // min 120, max 300 and no valid default leave 90, below 120, so it becomes max(90, 120) =
        // 120, then min(120, 300) = 120.
        if (ACTValue.Int(ACTValue.Get(practice, "defaultSec")) is int def
            && def % 30 == 0 && def >= profile.PracticeMinSeconds && def <= profile.PracticeMaxSeconds)
            profile = profile with { PracticeDefaultSeconds = def };

        // A default outside the (clamped) range falls back to the built-in default,
        // itself clamped into the range.
        if (profile.PracticeDefaultSeconds < profile.PracticeMinSeconds
            || profile.PracticeDefaultSeconds > profile.PracticeMaxSeconds)
            profile = profile with
            {
                PracticeDefaultSeconds = Math.Min(
                    Math.Max(builtIn.PracticeDefaultSeconds, profile.PracticeMinSeconds),
                    profile.PracticeMaxSeconds),
            };

        return profile;
    }

    /// <summary>A chosen duration forced onto the 30-second ladder, inside the practice range.</summary>
    public int ClampedPracticeSeconds(int seconds)
    {
        // Integer division rounds toward zero onto the 30-second ladder, then the result is raised
        // to the lower bound and capped at the upper one: in the 60 to 300 range, 95 gives 90, 400
        // gives 390 then 300, and 10 gives 0 then 60.
        var stepped = seconds / 30 * 30;
        var lower = Math.Max(PracticeMinSeconds, PracticeFloorSeconds);
        // The upper bound is never below lower, so an inverted range returns lower rather than a
        // value under the floor.
        return Math.Min(Math.Max(stepped, lower), Math.Max(PracticeMaxSeconds, lower));
    }

    /// <summary>Hard builtin bounds, re-asserted after a remote edit (claim 13).</summary>
    public ACTProfile WithHardBounds()
    {
        // Works on a copy, so the receiver is left unchanged.
        var p = Copy();
        // Min is clamped first so that max can be raised to at least it: min 30 and max 20 become
        // 60 and 60.
        p = p with { PracticeMinSeconds = Math.Min(Math.Max(p.PracticeMinSeconds, PracticeFloorSeconds), PracticeCeilingSeconds) };
        p = p with { PracticeMaxSeconds = Math.Min(Math.Max(p.PracticeMaxSeconds, p.PracticeMinSeconds), PracticeCeilingSeconds) };
        // The default falls back to the built-in default clamped into the range, the same rule
        // Resolve applies.
        if (p.PracticeDefaultSeconds < p.PracticeMinSeconds || p.PracticeDefaultSeconds > p.PracticeMaxSeconds)
            p = p with
            {
                PracticeDefaultSeconds = Math.Min(
                    Math.Max(BuiltIn.PracticeDefaultSeconds, p.PracticeMinSeconds),
                    p.PracticeMaxSeconds),
            };
        var a = p.Adaptive;
        a.FastStartStreak = Math.Min(a.FastStartStreak, a.PromoteStreak);
        p = p with { Adaptive = a };
        return p;
    }

    public ACTProfile Copy() => this with { };

    /// <summary>
    /// Replaces the record's generated equality so Colors is compared element by element, with null
    /// treated as an empty list, rather than by reference.
    /// </summary>
    public bool Equals(ACTProfile other)
    {
        if (ReferenceEquals(this, other)) return true;
        if (other is null) return false;
        return Adaptive == other.Adaptive
            && FullAttemptSeconds == other.FullAttemptSeconds
            && FullAttempts == other.FullAttempts
            && Pass == other.Pass
            && (Colors ?? Array.Empty<ACTColorName>()).SequenceEqual(other.Colors ?? Array.Empty<ACTColorName>())
            && ArrowCount == other.ArrowCount
            && ItemGapMs == other.ItemGapMs
            && PracticeDefaultSeconds == other.PracticeDefaultSeconds
            && PracticeMinSeconds == other.PracticeMinSeconds
            && PracticeMaxSeconds == other.PracticeMaxSeconds;
    }

    /// <summary>
    /// Hashes a subset of the fields that Equals compares; Colors is left out, since Equals
    /// compares it by content.
    /// </summary>
    public override int GetHashCode()
        => HashCode.Combine(Adaptive, FullAttemptSeconds, Pass, ArrowCount, ItemGapMs, PracticeDefaultSeconds);
}

/// <summary>
/// Strict type-safe readers for remote config maps. Booleans never read as numbers,
/// numbers never cross into text, nothing truncates silently.
/// </summary>
public static class ACTValue
{
    /// <summary>
    /// Booleans get their own readers because Double rejects bool, so true never reads as 1.
    /// </summary>
    public static bool IsBool(object value) => value is bool;

    /// <summary>A finite number, else nil (bool, string, NaN, and infinity rejected).</summary>
    public static double? Double(object value) => value switch
    {
        double d when double.IsFinite(d) => d,
        float d when float.IsFinite(d) => d,
        long l => l,
        int i => i,
        short s => s,
        byte b => b,
        sbyte s => s,
        ushort u => u,
        uint u => u,
        ulong u => u,
        decimal m => (double)m,
        _ => null,
    };

    /// <summary>A whole number smaller than one billion in magnitude, else nil.</summary>
    public static int? Int(object value)
    {
        // Every finite numeric type goes through Double first, so an integer-valued double such as
        // 3.0 is accepted.
        var d = Double(value);
        // The value must equal its rounding and stay below one billion in magnitude, so the int
        // cast cannot overflow: 3.0 gives 3, while 3.5 and 2e9 give null.
        return d is { } v && v == Math.Round(v) && Math.Abs(v) < 1e9 ? (int)v : null;
    }

    public static bool? Bool(object value) => value is bool b ? b : null;

    /// <summary>
    /// A null map and a missing key both give null, which every typed reader turns into null.
    /// </summary>
    public static object Get(IDictionary<string, object> map, string key)
        => map != null && map.TryGetValue(key, out var value) ? value : null;

    /// <summary>
    /// Only a value that is a dictionary with string keys and object values counts as a section;
    /// anything else reads as null.
    /// </summary>
    public static IDictionary<string, object> Map(IDictionary<string, object> map, string key)
        => Get(map, key) as IDictionary<string, object>;
}
