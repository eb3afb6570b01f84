/*
 * Turns live game data into per-section results for a full-mode run, combines five sections into
 * one container with a total time and an overall pass, and stores that container as JSON and reads
 * it back. FromGameData builds each section. Create then takes the throttle, joystick, combo,
 * emergency and optional listening sections, adding up their TimeUsed and requiring each one to
 * have passed. RCFullRunSummary adds an end reason and left and right ear percentages taken from a
 * listening summary. RCFullBlockKinds maps the block enum and loose raw strings to fixed lowercase
 * keys.
 */
namespace QuadeLia.Views.Tests.PBM.RCSimulator.Models;

/// <summary>
/// FULL mode joystick emergency-feasibility timing.
/// </summary>
public sealed class RCFullModeEmergencySessionResult
{
    /// <summary>
    /// Keeps "None" only when nothing assigns it; the fallback in BuildEmergencySessions overwrites
    /// it with the game-data value.
    /// </summary>
    public string EmergencyPresented { get; set; } = "None";
    public double ReactionTimeSeconds { get; set; }
    public bool WasCorrect { get; set; }
    public bool TimedOut { get; set; }
}

/// <summary>
/// Listening-block metrics from <see cref="DLTManager"/>.
/// </summary>
public sealed class RCDLTListeningSummary
{
    /// <summary>
    /// These defaults stay in place when JSON being deserialized leaves out the matching property,
    /// because the serializer only sets the properties it finds.
    /// </summary>
    public string FirstEar { get; set; } = "left";
    /// <summary>Inclusive seconds for the full-mode ear-switch timer.</summary>
    public int SwitchIntervalMinSeconds { get; set; } = 15;
    public int SwitchIntervalMaxSeconds { get; set; } = 25;
    public int PassThreshold { get; set; } = 80;
    public int SwitchCount { get; set; }
    public int SwitchesToLeft { get; set; }
    public int SwitchesToRight { get; set; }
    public double SoundInterval { get; set; }
    public int TargetsPlayed { get; set; }
    public int TargetsCorrect { get; set; }
    public int TargetsMissed { get; set; }
    public int WrongButton { get; set; }
    public int LeftTargetsPlayed { get; set; }
    public int LeftTargetsCorrect { get; set; }
    public int RightTargetsPlayed { get; set; }
    public int RightTargetsCorrect { get; set; }
    public double Score { get; set; }
    public bool Passed { get; set; }
}

/// <summary>
/// One training-mode session projected into the immutable aggregate contract.
/// </summary>
public sealed class RCFullModeSectionResult
{
    public Guid TestUUID { get; set; }
    public DateTime DateTaken { get; set; }
    public string ControllerType { get; set; }
    public RCTrainingMode Mode { get; set; }
    public int Score { get; set; }
    public int TimeUsed { get; set; }
    public bool Passed { get; set; }
    public bool FlightDirectorUsed { get; set; }
    public int? TargetBiasAzimuth { get; set; }
    public int? TargetBiasMain { get; set; }
    public int? TargetBiasDifference { get; set; }
    /// <summary>
    /// Nullable: FromGameData always sets it, but a default-built section leaves it null, and
    /// GetListeningSummaryLine treats null the same as false.
    /// </summary>
    public bool? IsDLTDataAvailable { get; set; }
    public double? DLTScore { get; set; }
    public double? DLTSoundInterval { get; set; }
    public bool DLTDisplayScoreDuringTest { get; set; }
    public bool DLTDisplayDesiredTGTEar { get; set; }
    public string DLTTargetEar { get; set; }
    public bool IsEmergencyDataAvailable { get; set; }
    public double? EmergencyReactionTime { get; set; }
    public bool? WasEmergencyResponseCorrect { get; set; }
    public string EmergencyPresented { get; set; }
    /// <summary>
    /// Starts as an empty list so a new or partly deserialized section has no null session list.
    /// </summary>
    public List<RCFullModeEmergencySessionResult> EmergencySessions { get; set; } = new();
    public int? DLTLeftEarScorePercent { get; set; }
    public int? DLTRightEarScorePercent { get; set; }
    /// <summary>
    /// FromGameData assigns this from ListeningBlockData without the hasDlt check that gates the
    /// other listening fields.
    /// </summary>
    public RCDLTListeningSummary ListeningSummary { get; set; }

    /// <summary>
    /// Projects a live <see cref="RCGameData"/> snapshot without blending in Listening or
    /// Emergency data that belongs to a different block/session.
    /// </summary>
    public static RCFullModeSectionResult FromGameData(RCTrainingMode mode, RCGameData gameData)
    {
        // Because of this throw, the null-conditional checks in BuildEmergencySessions never see a
        // null on this path.
        if (gameData == null)
            throw new ArgumentNullException(nameof(gameData));

        // Both flags are read once; when a flag is false, every field it gates becomes null or
        // false, so values from another block are not mixed into this section.
        bool hasDlt = gameData.IsDLTDataAvailable;
        bool hasEmergency = gameData.IsEmergencyDataAvailable;

        // The three target-bias values are kept only when mode equals the enum's zero value and
        // are null for every other mode; Score takes the integer time-on-target percentage.
        return new RCFullModeSectionResult
        {
            TestUUID = gameData.TestUUID,
            DateTaken = gameData.DateTaken,
            ControllerType = gameData.ControllerType,
            Mode = mode,
            Score = gameData.TimeOnTGTPercentageInteger,
            TimeUsed = gameData.TimeUsed,
            Passed = gameData.IsPassing(),
            FlightDirectorUsed = gameData.FlightDirectorUsed,
            TargetBiasAzimuth = mode != default(RCTrainingMode) ? null : gameData.TargetBiasAzimuth,
            TargetBiasMain = mode != default(RCTrainingMode) ? null : gameData.TargetBiasMain,
            TargetBiasDifference = mode != default(RCTrainingMode) ? null : gameData.TargetBiasDifference,
            IsDLTDataAvailable = hasDlt,
            DLTScore = hasDlt ? gameData.DLTScore : null,
            DLTSoundInterval = hasDlt ? gameData.DLTSoundIntervals : null,
            DLTDisplayScoreDuringTest = hasDlt && gameData.DLTDisplayScoreDuringTest,
            DLTDisplayDesiredTGTEar = hasDlt && gameData.DLTDisplayDesiredTGTEar,
            DLTTargetEar = hasDlt ? gameData.DLTTargetEar : null,
            IsEmergencyDataAvailable = hasEmergency,
            EmergencyReactionTime = hasEmergency ? gameData.EmergencyReactionTime : null,
            WasEmergencyResponseCorrect = hasEmergency ? gameData.WasEmergencyResponseCorrect : null,
            EmergencyPresented = hasEmergency ? gameData.EmergencyPresented : null,
            EmergencySessions = BuildEmergencySessions(gameData),
            DLTLeftEarScorePercent = hasDlt ? gameData.DLTLeftEarScorePercent : null,
            DLTRightEarScorePercent = hasDlt ? gameData.DLTRightEarScorePercent : null,
            ListeningSummary = gameData.ListeningBlockData,
        };
    }

    /// <summary>
    /// Uses the recorded sessions when there are any, copying them into a new list that shares the
    /// same element objects. Otherwise it builds one session from the single-emergency fields when
    /// the flag is set, and otherwise returns an empty list.
    /// </summary>
    private static List<RCFullModeEmergencySessionResult> BuildEmergencySessions(RCGameData gameData)
    {
        if (gameData?.EmergencySessionResults != null && gameData.EmergencySessionResults.Count > 0)
        {
            return new List<RCFullModeEmergencySessionResult>(gameData.EmergencySessionResults);
        }

        if (gameData?.IsEmergencyDataAvailable == true)
        {
            return new List<RCFullModeEmergencySessionResult>
            {
                new RCFullModeEmergencySessionResult
                {
                    // TimedOut keeps its default of false in this built session.
                    EmergencyPresented = gameData.EmergencyPresented,
                    ReactionTimeSeconds = gameData.EmergencyReactionTime,
                    WasCorrect = gameData.WasEmergencyResponseCorrect
                }
            };
        }

        // Returns an empty list, never null, so the summary line only needs the Count check.
        return new List<RCFullModeEmergencySessionResult>();
    }
}

/// <summary>
/// Run completion semantics. Every actual end path must report a reason before archiving;
/// 0% section values remain valid when this says "user exited before completion."
/// </summary>
public sealed class RCFullRunSummary
{
    /// <summary>
    /// Fixed strings for the end reason; Build turns a null reason into the interrupted value.
    /// </summary>
    public const string EndReasonCompleted = "completed";
    public const string EndReasonUserExitToMenu = "user_exit_to_menu";
    public const string EndReasonInterrupted = "interrupted";

    public string EndReason { get; set; } = EndReasonCompleted;
    public int LeftTargetsPlayed { get; set; }
    public int LeftTargetsCorrect { get; set; }
    public double LeftEarScore { get; set; }
    public int RightTargetsPlayed { get; set; }
    public int RightTargetsCorrect { get; set; }
    public double RightEarScore { get; set; }

    /// <summary>
    /// With a null listening summary, the summary keeps zero counts and 0 scores and holds only the
    /// end reason.
    /// </summary>
    public static RCFullRunSummary Build(string endReason, RCDLTListeningSummary listening)
    {
        var summary = new RCFullRunSummary
        {
            EndReason = endReason ?? EndReasonInterrupted
        };

        if (listening == null)
            return summary;

        summary.LeftTargetsPlayed = listening.LeftTargetsPlayed;
        summary.LeftTargetsCorrect = listening.LeftTargetsCorrect;
        summary.RightTargetsPlayed = listening.RightTargetsPlayed;
        summary.RightTargetsCorrect = listening.RightTargetsCorrect;
        // Example: 7 correct out of 9 played gives 77.78, which rounds to 78.
        summary.LeftEarScore = Percent(summary.LeftTargetsCorrect, summary.LeftTargetsPlayed);
        summary.RightEarScore = Percent(summary.RightTargetsCorrect, summary.RightTargetsPlayed);
        return summary;
    }

    private static double Percent(int correct, int played)
    {
        // A side with no targets played scores 0 instead of getting a NaN from 0/0.
        if (played <= 0)
            return 0;

        // AwayFromZero rounds 82.5 up to 83; the default banker's rounding would give 82.
        return Math.Round((double)correct / played * 100.0, MidpointRounding.AwayFromZero);
    }
}

/// <summary>
/// The new() defaults mean every section property is non-null after construction, even when JSON
/// leaves a section out.
/// </summary>
public sealed class RCFullModeData
{
    public RCFullModeSectionResult ThrottleSection { get; set; } = new();
    public RCFullModeSectionResult JoystickSection { get; set; } = new();
    public RCFullModeSectionResult ComboSection { get; set; } = new();
    public RCFullModeSectionResult ListeningSection { get; set; } = new();
    public RCFullModeSectionResult EmergencySection { get; set; } = new();
    /// <summary>
    /// Controls whether the listening section counts toward the total time, the overall pass,
    /// ListeningSummary and the listening summary line.
    /// </summary>
    public bool IncludeListeningBlock { get; set; }

    /// <summary>Listening metadata exists only for full-mode sessions with section 4 enabled.</summary>
    public RCDLTListeningSummary ListeningSummary
        => IncludeListeningBlock ? ListeningSection?.ListeningSummary : null;

    /// <summary>
    /// Create works out both of these; assigning them directly or through JSON skips that
    /// calculation.
    /// </summary>
    public int TotalTimeUsed { get; set; }
    public bool OverallPassed { get; set; }
    public List<double> BreakDurationsSeconds { get; set; } = new();

    /// <summary>
    /// Container-level cloud fields captured by the launcher.
    /// </summary>
    public Dictionary<string, object> SourceCloudMap { get; set; }

    public static RCFullModeData Create(
        RCFullModeSectionResult throttleSection,
        RCFullModeSectionResult joystickSection,
        RCFullModeSectionResult comboSection,
        RCFullModeSectionResult listeningSection,
        RCFullModeSectionResult emergencySection,
        bool includeListeningBlock,
        List<double> breakDurationsSeconds = null)
    {
        // The throttle, joystick, combo and emergency sections must be present; only the listening
        // section may be null.
        if (throttleSection == null)
            throw new ArgumentNullException(nameof(throttleSection));
        if (joystickSection == null)
            throw new ArgumentNullException(nameof(joystickSection));
        if (comboSection == null)
            throw new ArgumentNullException(nameof(comboSection));
        if (emergencySection == null)
            throw new ArgumentNullException(nameof(emergencySection));

        // A missing listening section becomes an empty one, so later member access on
        // ListeningSection is safe.
        listeningSection ??= new RCFullModeSectionResult();

        // Example: sections of 120, 150, 180 and 90 plus a 200 listening section give 740 when
        // listening is included and 540 when it is not.
        int totalTimeUsed = throttleSection.TimeUsed + joystickSection.TimeUsed + comboSection.TimeUsed +
                            emergencySection.TimeUsed + (includeListeningBlock ? listeningSection.TimeUsed : 0);

        // A failed listening section cannot fail the run when the block is excluded.
        bool overallPassed = throttleSection.Passed &&
                             joystickSection.Passed &&
                             comboSection.Passed &&
                             emergencySection.Passed &&
                             (!includeListeningBlock || listeningSection.Passed);

        return new RCFullModeData
        {
            ThrottleSection = throttleSection,
            JoystickSection = joystickSection,
            ComboSection = comboSection,
            ListeningSection = listeningSection,
            EmergencySection = emergencySection,
            IncludeListeningBlock = includeListeningBlock,
            TotalTimeUsed = totalTimeUsed,
            OverallPassed = overallPassed,
            BreakDurationsSeconds = breakDurationsSeconds ?? new List<double>()
        };
    }

    public string GetListeningSummaryLine()
    {
        // A listening section whose data flag is false or null gives an empty line even when the
        // block is included.
        if (!IncludeListeningBlock || ListeningSection?.IsDLTDataAvailable != true)
        {
            return string.Empty;
        }

        // A null DLTScore is shown as 0%; a score of 79.5 shows as 80%.
        int percent = (int)Math.Round(ListeningSection.DLTScore ?? 0, MidpointRounding.AwayFromZero);
        return $"Listening: {percent}%";
    }

    public string GetEmergencySummaryLine()
    {
        var sessions = EmergencySection?.EmergencySessions;
        if (sessions == null || sessions.Count == 0)
        {
            return string.Empty;
        }

        // Timed-out sessions count in the average too. Example: times 1.2, 1.5 and 2.1 with two
        // correct give "2 of 3 correct, 1.6 s average".
        int correct = sessions.Count(session => session.WasCorrect);
        double average = sessions.Average(session => session.ReactionTimeSeconds);
        return $"Emergencies: {correct} of {sessions.Count} correct, {average:F1} s average";
    }

    /// <summary>
    /// Shared by writing and reading, so camelCase property names match in both directions; null
    /// properties are left out when writing.
    /// </summary>
    static readonly System.Text.Json.JsonSerializerOptions PersistedJsonOptions = new()
    {
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// The get-only ListeningSummary is also written, but it is ignored on reading because it has
    /// no setter, and is rebuilt from ListeningSection and IncludeListeningBlock.
    /// </summary>
    public string BuildPersistedJson()
        => System.Text.Json.JsonSerializer.Serialize(this, PersistedJsonOptions);

    /// <summary>
    /// Returns false for blank input, for malformed JSON, and for the literal null; only
    /// JsonException is caught, so any other exception passes to the caller.
    /// </summary>
    public static bool TryParsePersistedJson(string rawJson, out RCFullModeData data)
    {
        data = null;
        if (string.IsNullOrWhiteSpace(rawJson))
            return false;

        try
        {
            data = System.Text.Json.JsonSerializer.Deserialize<RCFullModeData>(rawJson, PersistedJsonOptions);
            return data != null;
        }
        catch (System.Text.Json.JsonException)
        {
            return false;
        }
    }
}

/// <summary>Canonical values stored under each <c>rcStats.blocks</c> key.</summary>
public static class RCFullBlockKinds
{
    /// <summary>
    /// The emergency block and listening block constants use the values "emergencies" and
    /// "listening", not their constant names.
    /// </summary>
    public const string Throttle = "throttle";
    public const string Joystick = "joystick";
    public const string Combo = "combo";
    public const string ComboListening = "listening";
    public const string ComboEmergencies = "emergencies";

    /// <summary>
    /// Enum values not listed here map to the combo key.
    /// </summary>
    public static string ForBlockKind(RCFullBlockKind kind) => kind switch
    {
        RCFullBlockKind.Throttle => Throttle,
        RCFullBlockKind.Joystick => Joystick,
        RCFullBlockKind.Combo => Combo,
        RCFullBlockKind.ListeningCombo => ComboListening,
        RCFullBlockKind.EmergencyCombo => ComboEmergencies,
        _ => Combo,
    };

    /// <summary>
    /// Trims and lowercases before matching, so " ComboEmergency " becomes "emergencies". Null
    /// input becomes empty and, like any unknown text, returns fallback unchanged.
    /// </summary>
    public static string Normalize(string raw, string fallback)
    {
        var normalized = (raw ?? string.Empty).Trim().ToLowerInvariant();
        return normalized switch
        {
            Throttle => Throttle,
            Joystick => Joystick,
            Combo => Combo,
            ComboListening or "combolistening" => ComboListening,
            "emergency" or "comboemergency" or ComboEmergencies or "comboemergencies" => ComboEmergencies,
            _ => fallback,
        };
    }
}
