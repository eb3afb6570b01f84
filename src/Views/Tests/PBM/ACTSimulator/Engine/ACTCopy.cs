/*
 * Collects the on-screen wording for the attention section in one static class. Fixed labels are
 * constants, and methods build sentences from item data, pass targets, session lengths and stored
 * progress values. Numeric text goes through FormattableString.Invariant or InvariantCulture, so
 * digits do not follow the device culture. The help builders return ordered lists of titled bullet
 * sections, and AllVisibleStrings flattens the constants, sample builder outputs and every help
 * section into one list. Clock and target wording comes from ACTFormat, and enum spellings come
 * from ACTRawValues, so those helpers decide how times and names read here.
 */
using System.Collections.Generic;
using System.Linq;

namespace QuadeLia.Views.Tests.PBM.ACTSimulator.Engine;

/// <summary>All user-facing wording for the new ACT section.
/// <para>NAMI has not published ACT scoring, so the section is reported as a PASS/FAIL gate rather
/// than a converted score.</para></summary>
public static class ACTCopy
{
    public const string Name = "Attention Control Test";

    public const string CellAdvisory = "New ASTB section reported in Oct 2026";

    public const string ScoresTab = "ACT Scores";
    public const string EmptyProgress = "Once you complete an Attention Control Test, you can "
        + "review the test data here.";
    public const string Back = "Back";

    /// <summary>
    /// The embedded newline splits each settings label into two lines: the setting's name, then its
    /// choices in parentheses.
    /// </summary>
    public const string ModeLabel = "Mode\n(Practice, Full)";
    public const string ItemTypesLabel = "Item Types\n(Mixed, Colors, Arrows)";
    public const string ShowHintsLabel = "Show Hints\n(Gold Prompts)";
    public const string ExplainLabel = "Explain Answers\n(Why It Was Wrong)";
    public const string TimeLimit = "Time Limit";
    public const string TwoAttempts = "Two Attempts";
    public const string ExamUpdateTitle = "Exam Update";
    public const string ExamUpdateBody = "Test takers report this new section at the very end of "
        + "the PBM since October 2026. NAMI has not published its name or scoring, and details may "
        + "change. Learn the rule, not the pictures.";
    public const string TapToStart = "Tap to Start!";
    public const string PlusOne = "+1";
    /// <summary>
    /// This is the typographic minus sign character, not the ASCII hyphen used elsewhere in this
    /// class.
    /// </summary>
    public const string MinusOne = "−1";
    public const string ExplainHeading = "WHY IT WAS WRONG";
    public const string Paused = "PAUSED";
    public const string PressEitherKey = "PRESS EITHER KEY FOR THE NEXT ITEM";
    public const string LeaveTitle = "Leave this run?";
    /// <summary>
    /// There are three leave-dialog bodies: practice with some answers (those are kept), a Full run
    /// (nothing kept), and LeaveBodyPracticeEmpty for a practice with no answers yet.
    /// </summary>
    public const string LeaveBodyPractice = "The timer is paused. If you leave, the items you " +
        "answered so far are saved as a short practice.";
    public const string LeaveBodyFull = "The timer is paused. If you leave, this Full run ends and " +
        "nothing is saved.";
    public const string LeaveBodyPracticeEmpty =
        "The timer is paused. Nothing is saved yet, so if you leave now, this practice is not recorded.";
    public const string Leave = "LEAVE";
    public const string Stay = "STAY";

    /// <summary>
    /// The instruction titles number the color page as 1 of 2 and the arrow page as 2 of 2, so the
    /// screens must show them in that order for the labels to read correctly.
    /// </summary>
    public const string InstructionsColorsTitle = "HOW TO ANSWER · COLOR ITEMS · 1 OF 2";
    public const string InstructionsArrowsTitle = "HOW TO ANSWER · ARROW ITEMS · 2 OF 2";
    /// <summary>
    /// Each hint pair frames one worked example: a top line describing the question box and a
    /// bottom line naming the answer to pick. The CORRECT and WRONG captions below label the two
    /// answer boxes of that same example.
    /// </summary>
    public const string InstructionsColorsHintTop = "THE WORD IS PRINTED IN RED INK";
    public const string InstructionsColorsHintBottom = "PICK THE WORD THAT SAYS RED (IGNORE ITS INK)";
    public const string InstructionsArrowsHintTop = "THE END ARROWS POINT RIGHT";
    public const string InstructionsArrowsHintBottom = "PICK THE MIDDLE ARROW THAT POINTS RIGHT";
    public const string InstructionsColorsCorrect = "CORRECT: IT SAYS RED";
    public const string InstructionsColorsWrong = "WRONG: IT SAYS BLUE";
    public const string InstructionsArrowsCorrect = "CORRECT: MIDDLE POINTS RIGHT";
    public const string InstructionsArrowsWrong = "WRONG: MIDDLE POINTS LEFT";
    /// <summary>
    /// The rule texts state the whole scoring rule for each item type. Their wording matches the
    /// bullets under "The Two Rules" in MenuHelp, so edit both together.
    /// </summary>
    public const string InstructionsColorsRule = "Top box: name the INK color. Bottom boxes: read the "
        + "WORDS and ignore their ink. Press the key on the side of the word that names the ink.";
    public const string InstructionsArrowsRule = "Top box: look at the END arrows and ignore the middle "
        + "one. Bottom boxes: look only at each MIDDLE arrow. Press the key on its side.";

    public const string Next = "NEXT";
    public const string Begin = "BEGIN";
    /// <summary>
    /// These strings belong to the break screen shown between the two Full-mode attempts, which
    /// announces attempt 2.
    /// </summary>
    public const string BreakNext = "NEXT: ATTEMPT 2";
    public const string BreakAttempt = "Attempt 2 of 2";
    public const string BreakTapToStart = "Tap to Start";
    public const string Done = "DONE";

    public const string NetScore = "NET SCORE";
    public const string Accuracy = "ACCURACY";
    public const string AvgReaction = "AVG REACTION";
    public const string FullResultsTitle = "FULL Mode Results";
    public const string PassedWord = "PASSED";
    public const string FailedWord = "FAILED";
    public const string NoItemsAnswered = "NO ITEMS ANSWERED";
    public const string ResultsHelpTitle = "Results Help";

    public const string ProgressFullTitle = "Attention Control Test - FULL";
    public const string ProgressPracticeTitle = "Attention Control Test";
    public const string ProgressMeetsTarget = "meets target";
    public const string ProgressBelowTarget = "below target";

    /// <summary>
    /// Produces the Full-mode time label, for example FullTime(90, 2) gives ACTFormat.Clock(90)
    /// followed by " × 2". The multiplication sign shows that each attempt gets the full clock.
    /// </summary>
    public static string FullTime(int seconds, int attempts) =>
        FormattableString.Invariant($"{ACTFormat.Clock(seconds)} × {attempts}");

    public static string Score(int value) => FormattableString.Invariant($"Score {value}");

    /// <summary>Top-box hint line for the hints setting.</summary>
    public static string HintTop(ACTItemType type) =>
        type == ACTItemType.Color ? "TOP: WHAT COLOR IS THE INK?" : "TOP: WHERE DO THE END ARROWS POINT?";

    /// <summary>Bottom-box hint line for the hints setting.</summary>
    public static string HintBottom(ACTItemType type) =>
        type == ACTItemType.Color ? "BOTTOM: WHAT DOES EACH WORD SAY?" : "BOTTOM: WHERE DOES EACH MIDDLE ARROW POINT?";

    /// <summary>One plain sentence naming the right box.</summary>
    public static string Explanation(ACTItem item)
    {
        // The letter in parentheses comes from the item's CorrectSide, so both the color and arrow
        // sentences point at the same answer box the scoring uses.
        string letter = ACTRawValues.RawValue(item.CorrectSide);
        if (item.Top.IsColorWord)
        {
            // The null-forgiving Value reads assume every color-word top box carries both a word
            // name and an ink color; if either were missing, reading Value would throw.
            string question = ACTRawValues.Word(item.Top.ColorWordName!.Value);
            string ink = ACTRawValues.Word(item.Top.InkColor!.Value);
            return FormattableString.Invariant(
                $"The top word {question} is printed in {ink} ink, so the answer is the box whose word says {ink} ({letter}).");
        }
        // Arrow items are explained from the top row alone. Only its first arrow gives the
        // direction, and the rest are checked only to choose between the two sentence forms.
        IReadOnlyList<ACTDirection>? row = item.Top.ArrowRow;
        // A missing or empty top row returns an empty sentence instead of indexing row[0], which
        // would throw.
        if (row == null || row.Count == 0) return "";
        ACTDirection end = row[0];
        string direction = ACTRawValues.RawValue(end);
        // For example, a top row of Right, Right, Left, Right, Right gives end = Right and allSame
        // = false. That picks the "Only the two END arrows count" sentence, while a uniform row
        // picks the "All the arrows" sentence.
        bool allSame = row.All(arrow => arrow == end);
        string why = allSame
            ? $"All the arrows on top point {direction.ToUpperInvariant()}, so pick the box whose MIDDLE arrow points {direction} ({letter} box)."
            : $"Only the two END arrows count on top. Both point {direction.ToUpperInvariant()}, so pick the box whose MIDDLE arrow points {direction} ({letter} box).";
        return why;
    }

    /// <summary>
    /// Only formats the three numbers it is given; it does not check that answered equals right
    /// plus wrong.
    /// </summary>
    public static string Counts(int answered, int right, int wrong) =>
        FormattableString.Invariant($"ANSWERED {answered} · RIGHT {right} · WRONG {wrong}");

    /// <summary>Compact settings line for the run record.</summary>
    public static string SettingsLine(ACTItemTypesSetting itemTypes, bool hints, bool explain, int seconds) =>
        FormattableString.Invariant(
            $"{ACTRawValues.RawValue(itemTypes).ToUpperInvariant()} · HINTS {(hints ? "ON" : "OFF")} · ")
            + FormattableString.Invariant($"EXPLAIN {(explain ? "ON" : "OFF")} · {ACTFormat.ShortClock(seconds)}");

    /// <summary>Targets line for the practice summary, naming what Full mode needs.</summary>
    public static string PracticeTargets(ACTPassTargets t) =>
        FormattableString.Invariant(
            $"FULL-MODE TARGETS: {t.AccuracyPct}% ACCURACY AND {ACTFormat.Target(t.AvgReactionCentis).ToUpperInvariant()} AVERAGE");

    /// <summary>
    /// Attempt gives the uppercase attempt heading. RightWrong gives the lowercase tally, for
    /// example RightWrong(12, 3) reads "12 right · 3 wrong".
    /// </summary>
    public static string Attempt(int n) => FormattableString.Invariant($"ATTEMPT {n}");
    public static string RightWrong(int right, int wrong) =>
        FormattableString.Invariant($"{right} right · {wrong} wrong");

    /// <summary>Why a failed run failed, listing every missed target.</summary>
    public static string FailReason(bool accuracyMissed, bool speedMissed, int answered, ACTPassTargets targets)
    {
        // A run with zero answers returns the fixed NoItemsAnswered text before any target wording
        // is built. Accuracy has no meaning with nothing answered.
        if (answered == 0) return NoItemsAnswered;
        // Both phrases are built up front from the same targets, so the accuracy percentage and
        // reaction limit always match what PracticeTargets and FullTargets show.
        string accuracy = FormattableString.Invariant(
            $"ACCURACY BELOW {targets.AccuracyPct}%");
        string speed = FormattableString.Invariant(
            $"SLOWER THAN {ACTFormat.Target(targets.AvgReactionCentis).ToUpperInvariant()}");
        return (accuracyMissed, speedMissed) switch
        {
            (true, true) => FormattableString.Invariant($"BELOW {targets.AccuracyPct}% AND {speed}"),
            (false, _) => speed,
            _ => accuracy
        };
    }

    /// <summary>
    /// States that the targets apply per attempt, matching ResultsHelp, where a Full run passes
    /// only when both attempts pass.
    /// </summary>
    public static string FullTargets(ACTPassTargets t) =>
        FormattableString.Invariant(
            $"EACH ATTEMPT PASSES AT {t.AccuracyPct}% ACCURACY AND {ACTFormat.Target(t.AvgReactionCentis).ToUpperInvariant()} AVERAGE OR FASTER");

    /// <summary>
    /// A titled group of bullet lines. MenuHelp and ResultsHelp return lists of these, and
    /// AllVisibleStrings flattens each one into its title followed by its bullets.
    /// </summary>
    public sealed record HelpSection(string Title, IReadOnlyList<string> Bullets);

    /// <summary>Help sections for the section screen. Every number is interpolated from the
    /// <see cref="ACTPassTargets"/> and the session lengths rather than typed as a literal.</summary>
    public static List<HelpSection> MenuHelp(ACTPassTargets t, int fullSeconds,
        int practiceMinSeconds, int practiceMaxSeconds) => new()
    {
        new(ExamUpdateTitle, new[]
        {
            "Test takers report this new section at the very end of the PBM since October 2026.",
            "NAMI has not published its name or scoring, and details may change.",
            "Learn the rule, not the pictures."
        }),
        new("What is the Attention Control Test?", new[]
        {
            "A short section of two-choice items: color items and arrow items, mixed at random.",
            "Each item has one box on top and two answer boxes below. Exactly one answer is right.",
            "A right answer adds 1 point and a wrong answer takes 1 point away.",
            "On the exam it is taken twice, and each attempt is scored on its own."
        }),
        new("Screen Layout", new[]
        {
            "The question box is at the top and the two answer boxes are below it.",
            "The time left and your score are at the top center.",
            "The LEFT and RIGHT keys are in the bottom corners. Press the key on the side of your "
                + "answer. The answer boxes are not buttons."
        }),
        new("The Two Rules", new[]
        {
            "Color items: in the top box, name the INK color. In the bottom boxes, read the WORDS and "
                + "pick the one that names that ink.",
            "Arrow items: in the top box, look at the END arrows. In the bottom boxes, look only at "
                + "the MIDDLE arrow and pick the one that matches.",
            "Press the LEFT or RIGHT key on the side of your answer."
        }),
        new("Practice Settings", new[]
        {
            "Mode: Practice uses your settings. Full runs the test the way the exam does.",
            "Item Types: Mixed, Colors only or Arrows only.",
            FormattableString.Invariant(
                $"Time Limit: {ACTFormat.ShortClock(practiceMinSeconds)} to {ACTFormat.ShortClock(practiceMaxSeconds)}."),
            "Show Hints: gold lines that say what to read on top and below.",
            "Explain Answers: after a wrong answer the timer pauses and one sentence names the right "
                + "box. Press either key to go on.",
            "Practice adjusts to how accurate and how fast you are."
        }),
        new("Full Mode", new[]
        {
            FormattableString.Invariant(
                $"Two instruction pages, then two attempts of {ACTFormat.ShortClock(fullSeconds)} with a break between them."),
            "A fixed mix of color and arrow items, with no hints, no explanations and no pauses.",
            "Your scores show after the second attempt.",
            "If you leave during a Full run, nothing is saved."
        }),
        new("Scoring and Passing", new[]
        {
            "Net score is right answers minus wrong answers, like the ASTB. It can go below zero.",
            "Accuracy is right answers divided by the items you answered.",
            "Reaction time runs from the moment an item appears until you touch a key.",
            FormattableString.Invariant(
                $"An attempt passes at {t.AccuracyPct}% accuracy or better AND an average reaction time of {ACTFormat.Target(t.AvgReactionCentis).Replace(" s", "")} seconds or less.")
        }),
        new("Tips", new[]
        {
            "Read the top box first. For a color item, name the ink, not the word.",
            "For an arrow item, look only at the two end arrows on top, then only at each middle arrow below.",
            "One answer is often an exact copy of the question. Matching the top is not the rule.",
            "A wrong answer costs a point, so a blind guess does not help."
        })
    };

    /// <summary>Help for the results screen, including how the passing targets are derived.</summary>
    public static List<HelpSection> ResultsHelp(ACTPassTargets t, bool full)
    {
        // The Passing Targets section always comes first. In the sentence inside it, Replace(" s",
        // "") strips that substring from the ACTFormat.Target text, so the number reads directly
        // before the word "seconds".
        var sections = new List<HelpSection>
        {
            new("Passing Targets", new[]
            {
                FormattableString.Invariant(
                    $"Each attempt passes when accuracy is at least {t.AccuracyPct}% AND the average reaction time is {ACTFormat.Target(t.AvgReactionCentis).Replace(" s", "")} seconds or less."),
                "Accuracy = right answers / answered items. Net score = right minus wrong, like the ASTB."
            })
        };
        // Only the Full results screen adds the two-attempt section, because practice runs have a
        // single attempt to report.
        if (full)
        {
            sections.Add(new("Your Two Attempts", new[]
            {
                "Each attempt is scored on its own: net score, accuracy and average reaction time.",
                "A Full run passes only when both attempts pass."
            }));
        }
        // Returns one section for practice and two for Full, in that order.
        return sections;
    }

    /// <summary>One analytics row for a completed attempt.</summary>
    public static string ProgressAttempt(int n, int? accuracy, string reaction, int? score, bool? passed) =>
        FormattableString.Invariant(
            $"Attempt {n}: {ProgressPercent(accuracy)}, {reaction}\n")
            + FormattableString.Invariant($"Score {(score is { } s ? s.ToString(System.Globalization.CultureInfo.InvariantCulture) : "--")}")
            + (passed is { } p ? FormattableString.Invariant($" · {(p ? PassedWord : FailedWord)}") : "");

    /// <summary>Net-score and accuracy row.</summary>
    public static string ProgressScoreLine(int? score, int? accuracy) =>
        FormattableString.Invariant(
            $"Net Score: {(score is { } s ? s.ToString(System.Globalization.CultureInfo.InvariantCulture) : "--")}")
            + FormattableString.Invariant($" · Accuracy: {ProgressPercent(accuracy)}");

    /// <summary>Average-reaction row.</summary>
    public static string ProgressReactionLine(string reaction) =>
        FormattableString.Invariant($"Average Reaction Time: {reaction}");

    /// <summary>
    /// A missing value shows as "--%", for example ProgressPercent(null) gives "--%" and
    /// ProgressPercent(85) gives "85%". Older or partial records can therefore render without a
    /// number.
    /// </summary>
    private static string ProgressPercent(int? value) =>
        value is { } v ? FormattableString.Invariant($"{v}%") : "--%";

    /// <summary>Settings row for a practice attempt. Null when an attempt recorded no settings.</summary>
    public static string? ProgressSettingsLine(string? itemTypes, bool? hints)
    {
        // Each setting is added only when the stored record has it, so a record with neither
        // setting produces null rather than an empty line.
        var parts = new List<string>();
        // The raw text is first checked by parsing it into an item-types setting. Only a
        // recognized value is capitalized and shown, which also ensures there is at least one
        // character before indexing [0].
        if (ACTRawValues.ToItemTypesSetting(itemTypes) != null)
            parts.Add(char.ToUpperInvariant(itemTypes![0]) + itemTypes[1..]);
        // Only the first letter is raised by the line above; the rest of the stored spelling is
        // kept as it is. Hints show as ON or OFF, and a null flag leaves that part out.
        if (hints != null) parts.Add(FormattableString.Invariant($"Hints {(hints.Value ? "ON" : "OFF")}"));
        // With both parts present they are joined by " · ", giving the item types first and then
        // "Hints ON" or "Hints OFF".
        return parts.Count == 0 ? null : string.Join(" · ", parts);
    }

    /// <summary>Every visible phrase of the section, help text included.</summary>
    public static List<string> AllVisibleStrings(ACTPassTargets t)
    {
        // The list mixes the constants with sample outputs of the target and hint builders, so
        // text that depends on the pass targets appears with the caller's actual numbers.
        var strings = new List<string>
        {
            Name, CellAdvisory, ScoresTab, EmptyProgress, ModeLabel, ItemTypesLabel, ShowHintsLabel,
            ExplainLabel, TimeLimit, TwoAttempts, ExamUpdateTitle, ExamUpdateBody, TapToStart,
            ExplainHeading, Paused, PressEitherKey, LeaveTitle, LeaveBodyPractice, LeaveBodyFull,
            Leave, Stay, InstructionsColorsTitle, InstructionsArrowsTitle, InstructionsColorsHintTop,
            InstructionsColorsHintBottom, InstructionsArrowsHintTop, InstructionsArrowsHintBottom,
            InstructionsColorsCorrect, InstructionsColorsWrong, InstructionsArrowsCorrect,
            InstructionsArrowsWrong, InstructionsColorsRule, InstructionsArrowsRule, Next, Begin,
            BreakNext, BreakAttempt, BreakTapToStart, Done, NetScore, Accuracy, AvgReaction,
            FullResultsTitle, PassedWord, FailedWord, ResultsHelpTitle, ProgressFullTitle,
            ProgressPracticeTitle, PracticeTargets(t), FullTargets(t),
            FailReason(accuracyMissed: true, speedMissed: true, answered: 3, targets: t),
            NoItemsAnswered, LeaveBodyPracticeEmpty,
            HintTop(ACTItemType.Color), HintTop(ACTItemType.Arrow),
            HintBottom(ACTItemType.Color), HintBottom(ACTItemType.Arrow)
        };
        // MenuHelp gets fixed sample lengths of 90, 60 and 300 seconds, and ResultsHelp gets full
        // = true so that both results sections are included. FailReason above is called with
        // answered = 3 and both targets missed, so its combined wording is included rather than
        // NoItemsAnswered.
        foreach (HelpSection section in MenuHelp(t, 90, 60, 300).Concat(ResultsHelp(t, true)))
        {
            strings.Add(section.Title);
            strings.AddRange(section.Bullets);
        }
        // The list is not de-duplicated. Phrases that occur both as a constant and inside a help
        // bullet, such as the exam update title, appear more than once.
        return strings;
    }
}
