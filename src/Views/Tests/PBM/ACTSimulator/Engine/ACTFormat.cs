namespace QuadeLia.Views.Tests.PBM.ACTSimulator.Engine;

/// <summary>
/// Pure result display formatting. No store, no wall clock; callers pass
/// the inputs. Callers interpolate the result into readout text; the
/// double-dash placeholders must never be replaced by a blank or "N/A".
/// Reaction times are rounded half-up to centiseconds only at the display
/// boundary; tallies keep exact milliseconds. All output is culture-invariant.
/// </summary>
public static class ACTFormat
{
    /// <summary>
    /// formatPercent: rounded integer with a literal percent sign
    /// ("0%", "33%", "100%"); null-case callers pass 0.
    /// </summary>
    public static string Percent(int value) => System.FormattableString.Invariant($"{value}%");

    /// <summary>
    /// formatReaction A (tally form): "0.85 s" from a tally's mean, or the
    /// placeholder when nothing was answered yet.
    /// </summary>
    public static string Reaction(ACTAttemptTally tally)
    {
        // A tally with no answers shows the placeholder and never reads its average.
        if (tally.Answered <= 0)
            return ("-- ") + "s";
        return Reaction(tally.AvgReactionCentis);
    }

    /// <summary>
    /// formatReaction B (centiseconds form): the mean already rounded to
    /// centiseconds, formatted "N.NN s" (two decimals).
    /// </summary>
    public static string Reaction(int centis)
    {
        int seconds = centis / 100;
        int remainder = centis % 100;
        // Only the remainder is zero-padded, so 5 gives "0.05 s", 85 gives "0.85 s" and 123 gives
        // "1.23 s".
        return System.FormattableString.Invariant($"{seconds}.{(remainder < 10 ? "0" : "")}{remainder} s");
    }

    /// <summary>
    /// formatReaction B (raw-ms form): the engine path. Rounds the raw
    /// millisecond mean to centiseconds half-up at the display boundary
    /// only, then the "N.NN s" form. Clamps a negative mean to 0 so no path
    /// ever renders an invalid negative reaction from a stray value.
    /// </summary>
    public static string Reaction(int avgMs, int answered)
    {
        if (answered <= 0)
            return ("-- ") + "s";
        // The clamp runs before rounding, so a stray negative mean renders "0.00 s" and never a
        // negative time.
        return Reaction(ACTScoring.RoundHalfUp(System.Math.Max(0, avgMs), 10));
    }

    /// <summary>
    /// formatReaction B (saved-payload form). An absent mean, a zero answered
    /// count, or an absent answered count with a non-positive mean gives
    /// "-- s" (never a fabricated mean); otherwise the saved mean ms rounds
    /// half-up to centiseconds with the same "N.NN s".
    /// </summary>
    public static string ReactionSaved(int? savedAvgMs, int? answered)
    {
        // The null check on savedAvgMs must stay first, because the later savedAvgMs.Value would
        // throw on an absent mean. A null answered count with a positive mean still renders that
        // mean.
        if (savedAvgMs is null || answered == 0 || (answered is null && savedAvgMs.Value <= 0))
            return ("-- ") + "s";
        return Reaction(ACTScoring.RoundHalfUp(System.Math.Max(0, savedAvgMs.Value), 10));
    }

    /// <summary>
    /// formatClock: "MM:SS" corner timer from whole seconds (clamped at 0).
    /// Fixed time limits are caller-side data, not baked here.
    /// </summary>
    public static string Clock(int seconds)
    {
        int total = System.Math.Max(0, seconds);
        int minutes = total / 60;
        int secs = total % 60;
        // Minutes are padded only below 10 and are never capped, so 65 gives "01:05" and 6000
        // gives "100:00".
        return System.FormattableString.Invariant($"{(minutes < 10 ? "0" : "")}{minutes}:{(secs < 10 ? "0" : "")}{secs}");
    }

    /// <summary>Short clock: "M:SS" from whole seconds (clamped at 0).</summary>
    public static string ShortClock(int seconds)
    {
        int total = System.Math.Max(0, seconds);
        int secs = total % 60;
        // Minutes are unpadded here, so 65 gives "1:05" and 600 gives "10:00".
        return System.FormattableString.Invariant($"{total / 60}:{(secs < 10 ? "0" : "")}{secs}");
    }

    /// <summary>
    /// Target time label: a clean tenth formats as seconds ("0.8 s"), anything
    /// else falls through to the centisecond reaction format.
    /// </summary>
    public static string Target(int centis)
    {
        int safe = System.Math.Max(0, centis);
        // A multiple of ten shows one decimal, so 80 gives "0.8 s" and 0 gives "0.0 s". A value
        // such as 85 falls through and gives "0.85 s".
        if (safe % 10 == 0)
            return System.FormattableString.Invariant($"{safe / 100}.{(safe % 100) / 10} s");
        return Reaction(safe);
    }
}
