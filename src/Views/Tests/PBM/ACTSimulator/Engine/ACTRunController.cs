using System;
using System.Collections.Generic;
using System.Linq;

namespace QuadeLia.Views.Tests.PBM.ACTSimulator.Engine;

/// <summary>
/// Snapshot of a run, either finished or left early. Attempts hold copies, so later presses on the
/// controller do not change it.
/// </summary>
public sealed record ACTRunResult(
    ACTRunConfig Config,
    IReadOnlyList<ACTAttemptTally> Attempts,
    int HighestLevel,
    int TimeUsedSeconds,
    IReadOnlyList<ACTItemEvent> Events,
    bool EndedEarly)
{
    public ACTPassTargets Targets => Config.Profile.Values.Pass;
    /// <summary>
    /// Best attempt counts, not the last one. With no attempts the score is 0 rather than an error
    /// from Max.
    /// </summary>
    public int Score => Attempts.Count == 0 ? 0 : Attempts.Max(attempt => attempt.Score);
    /// <summary>
    /// Every attempt must pass. An empty run never passes, because All alone would be true on an
    /// empty list.
    /// </summary>
    public bool Passed => Attempts.Count > 0 && Attempts.All(attempt => attempt.Passed(Targets));
}

/// <summary>
/// Drives one run through its phases: Ready, Answering and Feedback, optional Explaining, then
/// BetweenAttempts, Finished or Left. All times are caller-supplied milliseconds on one clock.
/// </summary>
public sealed class ACTRunController
{
    public ACTRunController(ACTRunConfig config)
    {
        Config = config;
        // One seeded source is shared by the generator, sequencer and adaptive engine, so a given
        // seed replays the same run only if the call order stays the same.
        var random = new ACTRandom(config.Seed);
        _generator = new ACTItemGenerator(
            random,
            config.Profile.Values.Colors,
            config.Profile.Values.ArrowCount);
        _sequencer = new ACTFullSequencer(random);
        // Only adaptive mode gets an engine. Elsewhere items come from the sequencer.
        if (config.Mode == ACTMode.Practice)
            _adaptive = new ACTAdaptiveEngine(
                config.Profile.Values.Adaptive,
                config.ItemTypes,
                random,
                config.LastPracticeHighestLevel);
    }

    public ACTRunConfig Config { get; }
    public ACTRunPhase Phase { get; private set; } = ACTRunPhase.Ready;
    public int AttemptNumber { get; private set; } = 1;

    /// <summary>A copy of every attempt's tallies.</summary>
    public IReadOnlyList<ACTAttemptTally> Tallies =>
        [.. _tallies.Select(tally => tally.Copy())];

    /// <summary>Every answered item in the run.</summary>
    public IReadOnlyList<ACTItemEvent> Events => _events.AsReadOnly();

    /// <summary>The item currently on screen, null outside answering/feedback.</summary>
    public ACTItem? CurrentItem { get; private set; }

    /// <summary>True while the run is paused for leaving — the clock is frozen.</summary>
    public bool IsPausedForLeave { get; private set; }

    public bool IsFull => Config.Mode == ACTMode.Full;
    public int ItemGapMs => Config.Profile.Values.ItemGapMs;

    /// <summary>The score of the attempt now in progress (0 before any item).</summary>
    public int CurrentScore =>
        AttemptNumber - 1 < _tallies.Count ? _tallies[AttemptNumber - 1].Score : 0;

    /// <summary>True once any attempt has at least one answer.</summary>
    public bool HasAnswered => _tallies.Any(tally => tally.Answered > 0);

    // --- Attempt clock (milliseconds) -----------------------------------------

    double AttemptMs => Config.AttemptSeconds * 1000.0;

    /// <summary>
    /// Clock time is the time banked before the last pause plus the live stretch since resuming. A
    /// caller time earlier than the resume point adds 0 instead of going negative.
    /// </summary>
    double Elapsed(double nowMs) =>
        _elapsedBefore + (_runningSince is { } since ? Math.Max(0, nowMs - since) : 0);

    /// <summary>
    /// Never below 0. For example, with 60 s attempts and 61 000 ms elapsed, Remaining is 0.
    /// </summary>
    public double Remaining(double nowMs) => Math.Max(0, AttemptMs - Elapsed(nowMs));

    /// <summary>The remaining time in whole seconds, rounded up.</summary>
    public int DisplaySeconds(double nowMs) => (int)Math.Ceiling(Remaining(nowMs) / 1000.0);

    /// <summary>
    /// Does nothing if the clock is already stopped, so a second pause cannot bank the same stretch
    /// twice.
    /// </summary>
    void PauseClock(double nowMs)
    {
        if (_runningSince is null) return;
        _elapsedBefore += Math.Max(0, nowMs - (double)_runningSince);
        _runningSince = null;
    }

    /// <summary>
    /// Does nothing if the clock is already running, so a repeated resume cannot move the start
    /// forward and lose time.
    /// </summary>
    void ResumeClock(double nowMs)
    {
        if (_runningSince is not null) return;
        _runningSince = nowMs;
    }

    /// <summary>
    /// A paused-for-leave run is never time-up, so the pause prompt cannot end the attempt behind
    /// it.
    /// </summary>
    public bool IsTimeUp(double nowMs) =>
        Phase is ACTRunPhase.Answering or ACTRunPhase.Feedback && !IsPausedForLeave &&
        Remaining(nowMs) <= 0;

    // --- Items ----------------------------------------------------------------

    /// <summary>Starts the next attempt and its clock.</summary>
    public void BeginAttempt(double nowMs)
    {
        // Calls in any other phase are ignored, so a repeated start cannot add a second tally.
        if (Phase is not (ACTRunPhase.Ready or ACTRunPhase.BetweenAttempts)) return;
        // The first attempt keeps number 1. Only later starts increment, which keeps
        // _tallies[AttemptNumber - 1] pointing at the new tally.
        if (Phase == ACTRunPhase.BetweenAttempts) AttemptNumber++;
        _tallies.Add(new ACTAttemptTally(Config.AttemptSeconds));
        // Item history and sequencing restart with each attempt.
        _generator.ResetHistory();
        _sequencer.ResetAttempt();
        _elapsedBefore = 0;
        _runningSince = nowMs;
        Phase = ACTRunPhase.Answering;
        CurrentItem = null;
        _itemShownAt = null;
    }

    /// <summary>Draws the next item. Null outside answering/feedback or while paused.</summary>
    public ACTItem? NextItem()
    {
        if (Phase is not (ACTRunPhase.Answering or ACTRunPhase.Feedback) || IsPausedForLeave)
            return null;
        ACTItemRequest request;
        if (_adaptive is not null)
        {
            request = _adaptive.NextRequest();
        }
        else
        {
            var (type, level) = _sequencer.Next();
            request = new ACTItemRequest(type, level, IsCurrentLevel: true);
        }

        var item = _generator.MakeItem(request.Type, request.Level);
        _currentRequest = request;
        CurrentItem = item;
        // Reaction time only counts once ItemShown is called for this new item, so presses before
        // that are refused.
        _itemShownAt = null;
        _lastOutcome = null;
        // Coming from Feedback, this moves back to Answering so the next press is accepted.
        Phase = ACTRunPhase.Answering;
        return item;
    }

    /// <summary>Marks on-screen — reaction time counts from here.</summary>
    public void ItemShown(double nowMs)
    {
        // Only the first call per item sets the time, so a repeated render does not shorten the
        // measured reaction.
        if (Phase != ACTRunPhase.Answering || IsPausedForLeave || CurrentItem is null ||
            _itemShownAt is not null) return;
        _itemShownAt = nowMs;
    }

    /// <summary>
    /// Refuses presses made before the item showed or after the attempt time has run out. Time-up
    /// alone still allows Feedback, so this check on Elapsed is what blocks late keys.
    /// </summary>
    public bool AcceptsPress(double timeMs) =>
        !IsPausedForLeave &&
        Phase == ACTRunPhase.Answering && _itemShownAt is not null &&
        CurrentItem is not null &&
        timeMs >= _itemShownAt &&
        Elapsed(timeMs) < AttemptMs;

    /// <summary>
    /// Scores a press on the current item. Null when the key arrives too early or
    /// after the attempt's clock is up.
    /// </summary>
    public ACTPressOutcome? Press(ACTSide side, double timeMs)
    {
        if (!AcceptsPress(timeMs) || CurrentItem is null || _itemShownAt is null ||
            _currentRequest is null)
            return null;
        var item = CurrentItem;
        var correct = item.IsCorrect(side);
        // Non-finite or non-positive differences count as 0 ms.
        var reactionMs = ACTScoring.WholeMilliseconds(timeMs - (double)_itemShownAt);
        _tallies[AttemptNumber - 1].Add(correct, reactionMs);
        _adaptive?.Record(_currentRequest.Value, correct, reactionMs);
        // Explain is never offered in full mode, and only after a wrong press with Explain turned
        // on.
        var opensExplain = !IsFull && Config.Explain && !correct;
        _events.Add(new ACTItemEvent(
            _events.Count + 1, AttemptNumber,
            item.Type, item.Level, item.CorrectSide, side,
            correct, reactionMs, Config.Hints, ExplainShown: false));
        var outcome = new ACTPressOutcome(
            side, correct, reactionMs, correct ? 1 : -1, opensExplain);
        _lastOutcome = outcome;
        Phase = ACTRunPhase.Feedback;
        return outcome;
    }

    public void ExplainOpened(double nowMs)
    {
        // Ignored once time is up, so Explain cannot freeze a clock that has already run out.
        if (Phase != ACTRunPhase.Feedback || IsPausedForLeave ||
            _lastOutcome?.OpensExplain != true || Remaining(nowMs) <= 0)
            return;
        // The attempt clock is stopped while Explain is open, so reading it costs no test time.
        PauseClock(nowMs);
        _explainOpenedAt = nowMs;
        // Marks the event for the press that opened Explain, which is always the last one added.
        if (_events.Count > 0)
            _events[^1] = _events[^1] with { ExplainShown = true };
        Phase = ACTRunPhase.Explaining;
    }

    /// <summary>
    /// Closes Explain and resumes the attempt with a new item. Refused until
    /// <see cref="ExplainKeyLockMs"/> have passed since Explain opened, so a held
    /// key cannot close it at once.
    /// </summary>
    public bool CloseExplain(double timeMs)
    {
        if (Phase != ACTRunPhase.Explaining || IsPausedForLeave || _explainOpenedAt is not { } openedAt ||
            timeMs - openedAt < ExplainKeyLockMs)
            return false;
        _explainOpenedAt = null;
        ResumeClock(timeMs);
        Phase = ACTRunPhase.Answering;
        // No item is on screen after closing, so the caller must draw a new one with NextItem.
        CurrentItem = null;
        return true;
    }

    /// <summary>True while the learner must NOT be able to act on Explain yet.</summary>
    public bool ExplainKeysLocked(double timeMs) =>
        Phase == ACTRunPhase.Explaining && _explainOpenedAt is { } openedAt &&
        timeMs - openedAt < ExplainKeyLockMs;

    /// <summary>
    /// Ends the current attempt and records its elapsed time. Moves to
    /// BetweenAttempts, or Finished after the last attempt.
    /// </summary>
    public ACTRunPhase EndAttempt(double nowMs)
    {
        if (Phase is not (ACTRunPhase.Answering or ACTRunPhase.Feedback))
            return Phase;
        PauseClock(nowMs);
        // Capped at the planned length, so time overrun by late callers is not counted.
        _attemptElapsed.Add(Math.Min(_elapsedBefore, AttemptMs));
        CurrentItem = null;
        _itemShownAt = null;
        _explainOpenedAt = null;
        Phase = AttemptNumber < Config.Attempts
            ? ACTRunPhase.BetweenAttempts
            : ACTRunPhase.Finished;
        return Phase;
    }

    // --- Leaving --------------------------------------------------------------

    /// <summary>
    /// Freezes the clock and remembers the current phase so the run can either
    /// stay or leave afterwards.
    /// </summary>
    public void PauseForLeave(double nowMs)
    {
        if (IsPausedForLeave || Phase is ACTRunPhase.Finished or ACTRunPhase.Left) return;
        PauseClock(nowMs);
        // Remembered so that Stay can restore the phase and Leave can tell that an attempt was in
        // progress.
        _phaseBeforeLeave = Phase;
        IsPausedForLeave = true;
    }

    /// <summary>The learner chose to stay in the test.</summary>
    public void Stay()
    {
        if (!IsPausedForLeave) return;
        IsPausedForLeave = false;
        // Any in-attempt phase comes back as Answering with no item. The interrupted item and any
        // Explain are dropped, and the clock stays stopped until ResumeAfterStay.
        if (_phaseBeforeLeave is ACTRunPhase.Answering or ACTRunPhase.Feedback or ACTRunPhase.Explaining)
        {
            CurrentItem = null;
            _itemShownAt = null;
            _explainOpenedAt = null;
            Phase = ACTRunPhase.Answering;
        }
        else
        {
            Phase = _phaseBeforeLeave;
        }
    }

    /// <summary>
    /// True when an attempt is in progress with its clock stopped, so
    /// <see cref="ResumeAfterStay"/> should restart it.
    /// </summary>
    public bool StayResumesAttempt => Phase == ACTRunPhase.Answering &&
                                      _runningSince is null &&
                                      _tallies.Count == AttemptNumber;

    public void ResumeAfterStay(double nowMs)
    {
        if (Phase != ACTRunPhase.Answering || IsPausedForLeave) return;
        ResumeClock(nowMs);
    }

    /// <summary>
    /// The learner chose to leave the test. Returns the result banked mid-test, or
    /// null in full mode and when the first attempt has no answers.
    /// </summary>
    public ACTRunResult? Leave(double nowMs)
    {
        if (Phase is ACTRunPhase.Finished or ACTRunPhase.Left) return null;
        PauseClock(nowMs);
        // Either phase is checked, since Leave may come with or without a prior PauseForLeave.
        if (IsPlaying(_phaseBeforeLeave) || IsPlaying(Phase))
        {
            // Records the elapsed time of the attempt left mid-way, once.
            if (_tallies.Count == AttemptNumber && _attemptElapsed.Count < AttemptNumber)
                _attemptElapsed.Add(Math.Min(_elapsedBefore, AttemptMs));
        }
        Phase = ACTRunPhase.Left;
        IsPausedForLeave = false;
        // Nothing is banked in full mode, or when the first attempt has no answers.
        if (IsFull || _tallies.Count == 0 || _tallies[0].Answered <= 0) return null;
        return MakeResult(endedEarly: true);
    }

    static bool IsPlaying(ACTRunPhase phase) =>
        phase is ACTRunPhase.Answering or ACTRunPhase.Feedback or ACTRunPhase.Explaining;

    public ACTRunResult? FinishedResult() =>
        Phase == ACTRunPhase.Finished ? MakeResult(endedEarly: false) : null;

    ACTRunResult MakeResult(bool endedEarly)
    {
        // Without the adaptive engine the highest level is reported as 4.
        var highest = _adaptive?.HighestLevel ?? 4;
        // Total elapsed time over the recorded attempts.
        var attemptMs = _attemptElapsed.Sum();
        return new ACTRunResult(
            Config,
            [.. _tallies.Select(tally => tally.Copy())],
            highest,
            (int)Math.Round(attemptMs / 1000.0, MidpointRounding.AwayFromZero),
            [.. _events],
            endedEarly);
    }

    // --- State ----------------------------------------------------------------

    readonly ACTItemGenerator _generator;
    readonly ACTFullSequencer _sequencer;
    readonly ACTAdaptiveEngine? _adaptive;
    readonly List<ACTAttemptTally> _tallies = [];
    readonly List<ACTItemEvent> _events = [];
    readonly List<double> _attemptElapsed = [];

    ACTItemRequest? _currentRequest;
    double? _itemShownAt;
    ACTPressOutcome? _lastOutcome;
    double? _explainOpenedAt;
    double _elapsedBefore;
    double? _runningSince;
    ACTRunPhase _phaseBeforeLeave;

    public const double ExplainKeyLockMs = 300;
    public const double ExplainDelayMs = 200;
}
