using System.Collections.Generic;
using System.Globalization;

namespace QuadeLia.Views.Tests.PBM.ACTSimulator.Engine;

/// <summary>
/// The result-card copy for the practice and benchmark result flashes, as data.
///
/// This returns the boxes and the summary card as plain data, so formatting and the
/// met/missed selection can be tested without opening a window.
/// </summary>
public static class ACTWinResults
{
    /// <summary>One result-card box: an uppercase, fixed label, its displayed value, and
    /// `Green` as a met/missed bool, not a colour value.</summary>
    public sealed record Box(string Label, string Value, bool Green);

    /// <summary>The practice boxes: net score, accuracy and average reaction. Only accuracy and
    /// reaction are checked against the pass targets; the net score box is always green.</summary>
    public static List<Box> PracticeBoxes(ACTAttemptTally tally, ACTPassTargets targets) =>
    [
        new("NET SCORE", tally.Score.ToString(CultureInfo.InvariantCulture), true),
        new("ACCURACY", ACTFormat.Percent(tally.AccuracyPct), tally.MeetsAccuracy(targets)),
        new("AVG REACTION", ACTFormat.Reaction(tally), tally.MeetsReaction(targets)),
    ];

    /// <summary>The full results card for one attempt. `Reason` is null when the attempt passed.</summary>
    public sealed record Card(
        string Attempt, string Score, string RightWrong,
        string Accuracy, bool AccuracyOk, string Reaction, bool ReactionOk,
        bool Passed, string Status, string Reason);

    /// <summary>
    /// Builds the card for one attempt from the same met/missed checks the boxes use, so the
    /// colours and the PASSED/FAILED status cannot disagree.
    /// </summary>
    public static Card FullCard(int number, ACTAttemptTally tally, ACTPassTargets targets)
    {
        var accuracyOk = tally.MeetsAccuracy(targets);
        var reactionOk = tally.MeetsReaction(targets);
        // Both targets must be met to pass, and Reason is built only on failure, so a passed card
        // always has a null Reason.
        var passed = accuracyOk && reactionOk;
        return new Card(
            ACTCopy.Attempt(number),
            ACTCopy.Score(tally.Score),
            ACTCopy.RightWrong(tally.Right, tally.Wrong),
            ACTFormat.Percent(tally.AccuracyPct), accuracyOk,
            ACTFormat.Reaction(tally), reactionOk,
            passed,
            passed ? "PASSED" : "FAILED",
            passed ? null : ACTCopy.FailReason(!accuracyOk, !reactionOk, tally.Answered, targets));
    }
}

/// <summary>Immutable screen-coordinate rectangle for the pure window-placement logic.
/// Members: Right, Bottom, MidX, MidY, Intersects, Contains, Centered.</summary>
public readonly record struct ACTWinRect(double X, double Y, double W, double H)
{
    public double Right => X + W;
    public double Bottom => Y + H;
    /// <summary>
    /// Double division keeps half-pixel centres. For example, X 0 and W 5 give MidX 2.5.
    /// </summary>
    public double MidX => X + W / 2;
    public double MidY => Y + H / 2;

    /// <summary>
    /// Strict comparisons mean rectangles that only share an edge do not intersect: (0,0,10,10) and
    /// (10,0,10,10) give 10 &lt; 10, which is false.
    /// </summary>
    public bool Intersects(ACTWinRect other) =>
        X < other.Right && other.X < Right && Y < other.Bottom && other.Y < Bottom;

    /// <summary>
    /// Inclusive bounds, so a rectangle contains itself and any rectangle flush against its edges.
    /// </summary>
    public bool Contains(ACTWinRect other) =>
        other.X >= X && other.Right <= Right && other.Y >= Y && other.Bottom <= Bottom;

    /// <summary>
    /// Converts a centre point to the top-left origin. For example, cx 100 and w 40 give X 80.
    /// </summary>
    public static ACTWinRect Centered(double cx, double cy, double w, double h) =>
        new(cx - w / 2, cy - h / 2, w, h);
}

/// <summary>One accessibility element: its name and its on-screen frame.</summary>
public readonly record struct ACTWinElement(string Name, ACTWinRect Frame);
