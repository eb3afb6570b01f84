/*
 * Turns the simulator legs of a Full TEST run into display-only card models made of rows of
 * bordered text boxes. CardForLeg dispatches on the leg's plan code to a builder for that
 * simulator, and each builder reads only its own payload. Boxes are coloured green or red from
 * pass rules or from colours stored in the data. A leg whose code is unknown or whose payload is
 * absent becomes a one-box gray card saying its results were not found. The models carry only
 * text, hex colours and column weights.
 */
using System.Globalization;

namespace QuadeLia.Models;

/// <summary>One bordered stat cell (uses Green / Red / GrayLine like WinUI).</summary>
public sealed class FullAstbSimulatorReviewMetricBox
{
    /// <summary>
    /// Builders write a label and its value separated by a newline, e.g. "Left Ear:\n" plus the
    /// formatted percentage.
    /// </summary>
    public string Text { get; init; }

    /// <summary>
    /// Set to one of the hex constants below or to a colour stored in the result data; section
    /// labels leave it null.
    /// </summary>
    public string? BorderColorHex { get; init; }

    /// <summary>Relative flex-grow in a row (Android <c>weight</c> / WinUI <c>Width * weight</c>).</summary>
    public int ColumnWeight { get; init; } = 1;

    /// <summary>Section label (e.g. "Attempt 1"), weight-2 span in ACT cards.</summary>
    public bool IsSectionLabel { get; init; }
}

/// <summary>One simulator review card: optional date line, then rows of metric boxes.</summary>
public sealed class FullAstbSimulatorReviewCardModel
{
    /// <summary>
    /// Comes from the simulator's display name, or is "Simulator" when the leg itself is null.
    /// </summary>
    public string Title { get; init; }

    /// <summary>
    /// The card builders in this class do not set it, so it is null on their cards.
    /// </summary>
    public string? DateText { get; init; }

    /// <summary>
    /// Each inner list is one row of boxes; defaults to an empty list.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<FullAstbSimulatorReviewMetricBox>> Rows { get; init; } =
        new List<IReadOnlyList<FullAstbSimulatorReviewMetricBox>>();
}

/// <summary>
/// One matched simulator result. When its card is built, only the payload property that fits
/// PlanCode is read.
/// </summary>
public sealed class FullAstbSimulatorReviewLeg
{
    /// <summary>Preset plan token e.g. <c>UAV</c>; selects which card is built.</summary>
    public string PlanCode { get; init; }

    /// <summary>
    /// Not read by the card builders in this class.
    /// </summary>
    public DateTime DateTaken { get; init; }

    public UAVTestData? Uav { get; init; }

    public TerrainIdentificationTestData? Ti { get; init; }

    public DichoticListeningTestData? Dlt { get; init; }

    public RearCockpitGameData? Rc { get; init; }

    /// <summary>Full TEST ACT uses the same <see cref="QuadeLia.Views.Tests.PBM.ACTSimulator.Engine.ACTSessionRecord"/> as standalone ACT.</summary>
    public Views.Tests.PBM.ACTSimulator.Engine.ACTSessionRecord? Act { get; init; }
}

/// <summary>
/// These hex strings become box borders; thresholds inside each builder choose between Green and
/// Red.
/// </summary>
public static class FullAstbSimulatorReviewMetrics
{
    // Matches UAV / TI / DLT / RC metric accents in the old WinUI build.
    public const string Green = "#3FD000";

    /// <summary>
    /// Marks failing metrics and is the fallback border for DLT ear boxes that have no stored
    /// colour.
    /// </summary>
    public const string Red = "#C91600";
    /// <summary>
    /// Neutral border for missing results, an absent listening block and the ACT placeholder text.
    /// </summary>
    public const string GrayLine = "#999999";
    public const string GrayText = "#333333";

    /// <summary>
    /// A null leg gets a missing card titled "Simulator". Codes are upper-cased before matching, so
    /// "uav" works, but surrounding spaces are not trimmed. Such codes, and unknown ones, fall to
    /// the missing card titled with the display name.
    /// </summary>
    public static FullAstbSimulatorReviewCardModel CardForLeg(FullAstbSimulatorReviewLeg? leg)
    {
        if (leg == null)
            return MissingLegCard("Simulator");

        return leg.PlanCode?.ToUpperInvariant() switch
        {
            "UAV" => BuildUavCard(leg),
            "TI" => BuildTiCard(leg),
            "DLT" => BuildDltCard(leg),
            "RC" => BuildRcCard(leg),
            "ACT" => BuildActCard(leg),
            _ => MissingLegCard(FullAstbSimulatorReviewUi.DisplayNameForSimulatorCode(leg.PlanCode)),
        };
    }

    /// <summary>
    /// Null legs are dropped, so the list may be shorter than the input; order is kept.
    /// </summary>
    public static IReadOnlyList<FullAstbSimulatorReviewCardModel> CardsForLegs(
        IEnumerable<FullAstbSimulatorReviewLeg> legs) =>
        (legs ?? Enumerable.Empty<FullAstbSimulatorReviewLeg>())
        .Where(l => l != null)
        .Select(CardForLeg)
        .ToList();

    // ----- Card builders -----------------------------------------------------
    private static FullAstbSimulatorReviewCardModel MissingLegCard(string title) => new()
    {
        Title = title,
        Rows = new List<IReadOnlyList<FullAstbSimulatorReviewMetricBox>>
        {
            new List<FullAstbSimulatorReviewMetricBox>
            {
                // The missing card has one row holding a single gray box.
                Box("Results for this component were not found on this device.", GrayLine),
            },
        },
    };

    private static FullAstbSimulatorReviewCardModel BuildUavCard(FullAstbSimulatorReviewLeg leg)
    {
        UAVTestData? uav = leg.Uav;
        if (uav == null)
            return MissingLegCard(FullAstbSimulatorReviewUi.DisplayNameForSimulatorCode("UAV"));

        // Accuracy is read as a fraction, and 0.80 or more is green. The colour comes from
        // AccuracyPercentage, while the box text shows the raw counts.
        string accuracyHex = uav.AccuracyPercentage >= 0.80 ? Green : Red;
        bool haveCorrect = uav.CorrectTargets > 0;
        double avg = uav.AverageTimePerCorrectTarget;
        // Reaction time is green only with at least one correct target and an average under 2.5 s:
        // 2.49 is green and 2.50 red. Zero correct targets gives a red "NA". Invariant culture
        // keeps a '.' decimal point.
        string avgHex = !haveCorrect || avg >= 2.5 ? Red : Green;
        string avgText = haveCorrect ? avg.ToString("F2", CultureInfo.InvariantCulture) : "NA";

        return new FullAstbSimulatorReviewCardModel
        {
            Title = FullAstbSimulatorReviewUi.DisplayNameForSimulatorCode("UAV"),
            Rows = new List<IReadOnlyList<FullAstbSimulatorReviewMetricBox>>
            {
                new List<FullAstbSimulatorReviewMetricBox>
                {
                    Box($"Ratio of Correct Targets Selected:\n{uav.CorrectTargets}/{uav.TotalTargets}", accuracyHex),
                    Box("Average Reaction Time (s):\n" + avgText, avgHex),
                },
            },
        };
    }

    private static FullAstbSimulatorReviewCardModel BuildTiCard(FullAstbSimulatorReviewLeg leg)
    {
        TerrainIdentificationTestData? ti = leg.Ti;
        if (ti == null)
            return MissingLegCard(FullAstbSimulatorReviewUi.DisplayNameForSimulatorCode("TI"));

        // The stored score colour wins; Green is used only when the data has none.
        string scoreHex = ti.ScoreColorHex ?? Green;
        // A non-positive average counts as no data. This interpolation formats with the current
        // culture, unlike the UAV card.
        string avgText = ti.AverageReactionTime > 0
            ? $"{ti.AverageReactionTime:F2}"
            : "--";

        var rows = new List<IReadOnlyList<FullAstbSimulatorReviewMetricBox>>
        {
            new List<FullAstbSimulatorReviewMetricBox>
            {
                Box($"Ratio of Correct Answers Selected:\n{ti.CorrectIdentifications}/{ti.TotalQuestions}", scoreHex),
                ti.AverageReactionTime > 0
                    ? Box($"Average Reaction Time (s):\n{avgText}", Green)
                    : Box("Average Reaction Time (s):\n--", GrayLine),
            },
        };
        return new FullAstbSimulatorReviewCardModel
        {
            Title = FullAstbSimulatorReviewUi.DisplayNameForSimulatorCode("TI"),
            Rows = rows,
        };
    }

    private static FullAstbSimulatorReviewCardModel BuildDltCard(FullAstbSimulatorReviewLeg leg)
    {
        DichoticListeningTestData? dlt = leg.Dlt;
        if (dlt == null)
            return MissingLegCard(FullAstbSimulatorReviewUi.DisplayNameForSimulatorCode("DLT"));

        return new FullAstbSimulatorReviewCardModel
        {
            Title = FullAstbSimulatorReviewUi.DisplayNameForSimulatorCode("DLT"),
            Rows = new List<IReadOnlyList<FullAstbSimulatorReviewMetricBox>>
            {
                new List<FullAstbSimulatorReviewMetricBox>
                {
                    // Both ear boxes take their text and colour from the stored result; a missing
                    // colour shows red.
                    Box("Left Ear:\n" + dlt.FormattedLeftEarPercentage, dlt.LeftEarScoreColorHex ?? Red),
                    Box("Right Ear:\n" + dlt.FormattedRightEarPercentage, dlt.RightEarScoreColorHex ?? Red),
                },
            },
        };
    }

    private static FullAstbSimulatorReviewCardModel BuildRcCard(FullAstbSimulatorReviewLeg leg)
    {
        // Only the full-exam data is used; without it the card is the missing card.
        QuadeLia.Views.Tests.PBM.RCSimulator.Models.RCFullModeData? rc = leg.Rc?.RcFullExamData;
        if (rc == null)
            return MissingLegCard(FullAstbSimulatorReviewUi.DisplayNameForSimulatorCode("RC"));

        // Absent sections are replaced by new empty section results, so the percent and pass
        // helpers below still run on them.
        QuadeLia.Views.Tests.PBM.RCSimulator.Models.RCFullModeSectionResult throttle = rc.ThrottleSection ?? new();
        QuadeLia.Views.Tests.PBM.RCSimulator.Models.RCFullModeSectionResult joystick = rc.JoystickSection ?? new();
        QuadeLia.Views.Tests.PBM.RCSimulator.Models.RCFullModeSectionResult combo = rc.ComboSection ?? new();
        QuadeLia.Views.Tests.PBM.RCSimulator.Models.RCFullModeSectionResult emergency = rc.EmergencySection ?? new();

        int throttlePct = QuadeLia.Views.Tests.PBM.RCSimulator.Models.RCFullResultDisplay.ClampPercent(throttle.Score);
        int joyPct = QuadeLia.Views.Tests.PBM.RCSimulator.Models.RCFullResultDisplay.ClampPercent(joystick.Score);
        int comboPct = QuadeLia.Views.Tests.PBM.RCSimulator.Models.RCFullResultDisplay.ClampPercent(combo.Score);
        int emergencyPct = QuadeLia.Views.Tests.PBM.RCSimulator.Models.RCFullResultDisplay.ClampPercent(emergency.Score);

        bool throttlePass = QuadeLia.Views.Tests.PBM.RCSimulator.Models.RCFullResultDisplay.BlockPassed(throttle);
        bool joyPass = QuadeLia.Views.Tests.PBM.RCSimulator.Models.RCFullResultDisplay.BlockPassed(joystick);
        bool comboPass = QuadeLia.Views.Tests.PBM.RCSimulator.Models.RCFullResultDisplay.BlockPassed(combo);
        bool emergencyPass = QuadeLia.Views.Tests.PBM.RCSimulator.Models.RCFullResultDisplay.BlockPassed(emergency);

        // BlockFour decides whether the listening section appears at all.
        var b4 = QuadeLia.Views.Tests.PBM.RCSimulator.Models.RCFullResultDisplay.BlockFour(rc);

        // Combo always includes emergency weight; "+ Listening" only if the listening block is present.
        List<FullAstbSimulatorReviewMetricBox> comboRow = new()
        {
            Box($"Combo + Emergencies:\n{emergencyPct}%", emergencyPass ? Green : Red, 2),
        };

        // The second row always holds two double-weight boxes: the emergency section's score, then
        // either the listening score or a gray Not Included box.
        if (b4.HasBlock)
        {
            QuadeLia.Views.Tests.PBM.RCSimulator.Models.RCFullModeSectionResult listening = rc.ListeningSection ?? new();
            int listenPct = QuadeLia.Views.Tests.PBM.RCSimulator.Models.RCFullResultDisplay.ClampPercent(listening.Score);
            bool listenPass = QuadeLia.Views.Tests.PBM.RCSimulator.Models.RCFullResultDisplay.BlockPassed(listening);
            comboRow.Add(Box($"Combo + Listening:\n{listenPct}%",
                listenPass ? Green : Red, 2));
        }
        else
        {
            comboRow.Add(Box("Listening:\nNot Included", GrayLine, 2));
        }

        var rows = new List<IReadOnlyList<FullAstbSimulatorReviewMetricBox>>();
        // The first row holds throttle, joystick and combo at weight 1, each green when its
        // section passed.
        rows.Add(new List<FullAstbSimulatorReviewMetricBox>
        {
            Box($"Throttle:\n{throttlePct}%", throttlePass ? Green : Red),
            Box($"Joystick:\n{joyPct}%", joyPass ? Green : Red),
            Box($"Combo:\n{comboPct}%", comboPass ? Green : Red),
        });
        rows.Add(comboRow);

        // A third row appears only when emergency sessions exist. It shows at most the first
        // three, each labelled by FormatEmergencyLabel and coloured by whether the answer was
        // correct.
        if (emergency.EmergencySessions is { Count: > 0 } sessions)
        {
            rows.Add(sessions
                .Take(3)
                .Select(s =>
                {
                    string label = FormatEmergencyLabel(s.EmergencyPresented);
                    string tf = s.WasCorrect ? "Correct" : "Incorrect";
                    string hex = s.WasCorrect ? Green : Red;
                    return Box(
                        $"{label}\n{tf}\n{QuadeLia.Views.Tests.PBM.RCSimulator.Models.RCFullResultDisplay.EmergencyReactionText(s)}",
                        hex);
                })
                .ToList());
        }

        return new FullAstbSimulatorReviewCardModel
        {
            Title = FullAstbSimulatorReviewUi.DisplayNameForSimulatorCode("RC"),
            Rows = rows,
        };
    }

    private static FullAstbSimulatorReviewCardModel BuildActCard(FullAstbSimulatorReviewLeg leg)
    {
        QuadeLia.Views.Tests.PBM.ACTSimulator.Engine.ACTSessionRecord? act = leg.Act;
        // A record that is not a full-mode session is shown as missing, like a null one.
        if (act == null || !act.IsFull)
            return MissingLegCard(FullAstbSimulatorReviewUi.DisplayNameForSimulatorCode("ACT"));

        var standaloneRows = new List<IReadOnlyList<FullAstbSimulatorReviewMetricBox>>();
        IReadOnlyList<QuadeLia.Views.Tests.PBM.ACTSimulator.Engine.ACTSessionRecord.Attempt> attempts =
            act.Attempts ?? Array.Empty<QuadeLia.Views.Tests.PBM.ACTSimulator.Engine.ACTSessionRecord.Attempt>();
        // Each attempt adds two rows: a double-weight, borderless "Attempt n" label numbered from
        // 1, then accuracy and reaction boxes.
        for (int idx = 0; idx < attempts.Count; idx++)
        {
            QuadeLia.Views.Tests.PBM.ACTSimulator.Engine.ACTSessionRecord.Attempt a = attempts[idx];
            // A null accuracy shows "--%".
            string acc = a.Accuracy is not null ? $"{a.Accuracy}%" : "--%";
            string react = QuadeLia.Views.Tests.PBM.ACTSimulator.Engine.ACTFormat.ReactionSaved(a.AvgReactionMs, a.Answered);
            // Both boxes of an attempt share one colour; Passed null or false gives red.
            string tone = a.Passed == true ? Green : Red;
            standaloneRows.Add(new List<FullAstbSimulatorReviewMetricBox>
            {
                new() { Text = $"Attempt {idx + 1}", IsSectionLabel = true, ColumnWeight = 2 },
            });
            standaloneRows.Add(new List<FullAstbSimulatorReviewMetricBox>
            {
                Box($"Accuracy:\n{acc}", tone, 1),
                Box($"Average Reaction:\n{react}", tone, 1),
            });
        }

        // A full record with no attempts still gets one gray box rather than an empty card.
        if (standaloneRows.Count == 0)
        {
            standaloneRows.Add(new List<FullAstbSimulatorReviewMetricBox>
            {
                Box("Results saved on this device.", GrayLine),
            });
        }

        return new FullAstbSimulatorReviewCardModel
        {
            Title = FullAstbSimulatorReviewUi.DisplayNameForSimulatorCode("ACT"),
            Rows = standaloneRows,
        };
    }

    /// <summary>
    /// Known names match after trimming, ignoring case: "propeller failure" becomes PROP and
    /// "Engine" becomes ENGINE. Other names are upper-cased as they are, so "Hydraulic" gives
    /// HYDRAULIC, and blank input gives EMERGENCY.
    /// </summary>
    private static string FormatEmergencyLabel(string? emergencyPresented)
    {
        if (string.IsNullOrWhiteSpace(emergencyPresented))
            return "EMERGENCY";

        string raw = emergencyPresented.Trim();
        if (raw.Equals("Propeller", StringComparison.OrdinalIgnoreCase)
            || raw.Equals("Propeller Failure", StringComparison.OrdinalIgnoreCase))
            return "PROP";
        if (raw.Equals("Fire", StringComparison.OrdinalIgnoreCase))
            return "FIRE";
        if (raw.Equals("Engine", StringComparison.OrdinalIgnoreCase)
            || raw.Equals("Engine Failure", StringComparison.OrdinalIgnoreCase))
            return "ENGINE";

        return raw.ToUpperInvariant();
    }

    /// <summary>
    /// Builds every bordered box on the cards, leaving IsSectionLabel false; weight defaults to 1
    /// and the double-width RC boxes pass 2.
    /// </summary>
    private static FullAstbSimulatorReviewMetricBox Box(string text, string hex, int weight = 1) => new()
    {
        Text = text,
        BorderColorHex = hex,
        ColumnWeight = weight,
    };
}
