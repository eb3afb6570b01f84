using System;

namespace QuadeLia.Views.Tests.PBM.ACTSimulator.Engine;

/// <summary>
/// Decides whether a click on an answer affordance was aimed at it: the
/// press must have started at least 350 ms after the affordance was shown.
/// A press that began earlier is carried over from whatever was on screen
/// before.
/// </summary>
public sealed class ACTWinFreshPress
{
    /// <summary>
    /// Positive infinity makes every press fail the 350 ms gate until Shown has been called,
    /// because any finite or negative-infinite start minus infinity is below 350.
    /// </summary>
    private double _shownAt = double.PositiveInfinity;
    /// <summary>
    /// Negative infinity means AcceptsClick refuses a click whose press was never recorded: minus
    /// infinity minus any shown time stays below 350.
    /// </summary>
    private double _pressStartedAt = double.NegativeInfinity;

    /// <summary>The affordance became visible.</summary>
    public void Shown(double nowMs) => _shownAt = nowMs;

    /// <summary>The pointer went down on the affordance.</summary>
    public void PressStarted(double nowMs) => _pressStartedAt = nowMs;

    /// <summary>Whether the click that ends the last press may count.</summary>
    public bool AcceptsClick() => Accepts(_pressStartedAt);

    /// <summary>
    /// The gate is inclusive. For example, shown at 1000 ms, a press starting at 1349 ms is refused
    /// and one starting at 1350 ms counts.
    /// </summary>
    public bool Accepts(double pressStartedMs)
        => pressStartedMs - _shownAt >= 350;
}

/// <summary>
/// The Win ACT screen's run loop: the shell, the three-two-one countdown,
/// the attempt's clock, the held attempt that dies unsaved on leave,
/// answering an item, and Back.
///
/// What the shell must do: show an item board bearing exactly the answer
/// buttons its kind allows (colours for a colour item, arrows for an arrow
/// item); remove every live item child from it the moment the item ends or
/// the attempt closes, so not one stray press can still score; and treat a
/// click as delivering nothing while <see cref="ACTWinFreshPress"/> says
/// the affordance is still too fresh, so a mouse that was already held
/// cannot answer it.
/// </summary>
public sealed class ACTWinGameFlow
{
    private readonly ACTRunController _run;

    private double? _nextItemDueAt;
    private double? _explainDueAt;
    private double? _explainShownAt;
    private readonly ACTWinCountdown _countdown = new ACTWinCountdown();

    public ACTWinGameFlow(ACTRunController controller, bool startsWithCountdown)
    {
        // A null controller fails here rather than on the first Frame or Key.
        _run = controller ?? throw new ArgumentNullException(nameof(controller));
        StartsWithCountdown = startsWithCountdown;
    }

    public ACTRunController Controller => _run;

    /// <summary>True when Start runs the countdown before the first
    /// attempt begins.</summary>
    public bool StartsWithCountdown { get; }

    /// <summary>The number on screen, or null when the countdown is not
    /// running.</summary>
    public int? CountdownNumber => _countdown.Number;

    /// <summary>True once the first attempt has started.</summary>
    public bool AttemptStarted { get; private set; }

    /// <summary>True once the run is finished: the clock ran out, the
    /// participant left, or the host interrupted it.</summary>
    public bool Ended { get; private set; }

    /// <summary>True while the "are you sure you want to quit?" dialog is
    /// on screen and the attempt's clock is frozen mid-item.</summary>
    public bool LeaveDialogOpen { get; private set; }

    /// <summary>The item on screen, or null before the first one or once
    /// the run has ended.</summary>
    public ACTItem ItemOnScreen { get; private set; }

    /// <summary>True while the current item has been drawn but not yet
    /// handed to the tap clock.</summary>
    public bool ItemAwaitingShow { get; private set; }

    /// <summary>Which answer button the participant last pressed, for the
    /// shell's colour feedback; null before the first press.</summary>
    public ACTSide? FeedbackSide { get; private set; }

    /// <summary>Whether the last press was correct.</summary>
    public bool FeedbackCorrect { get; private set; }

    /// <summary>True while the explanation overlay is open; the attempt's
    /// item clock is paused meanwhile.</summary>
    public bool ExplainOpen { get; private set; }

    /// <summary>The float's number — the last press's <see cref="ACTPressOutcome.ScoreDelta"/>.
    /// Only the sign picks the palette.</summary>
    public int DeltaValue { get; private set; }

    /// <summary>The float's start time on the shell's clock, or null when
    /// no press has landed yet.</summary>
    public double? DeltaShownAt { get; private set; }

    // Which attempt phase ended.
    public ACTRunPhase AttemptOverPhase { get; private set; }

    /// <summary>Bumped on every change the page must repaint.</summary>
    public int Revision { get; private set; }

    /// <summary>The modal the shell is showing, if any.</summary>
    public ACTWinOverlay Overlay
    {
        get
        {
            // The leave dialog outranks the countdown, and the countdown outranks the explanation.
            // Only one overlay is reported even if several flags are set.
            if (LeaveDialogOpen) return ACTWinOverlay.LeaveDialog;
            if (_countdown.IsRunning) return ACTWinOverlay.Countdown;
            return ExplainOpen ? ACTWinOverlay.Explain : ACTWinOverlay.None;
        }
    }

    /// <summary>Back is live while an attempt is running — including
    /// while explanation is open with its item visible, so the
    /// participant can always leave — and unavailable during the
    /// countdown, before the first attempt, or once the run is over.</summary>
    public bool BackEnabled => !Ended && !_countdown.IsRunning && AttemptStarted;

    /// <summary>The HUD timer: before the first attempt it shows the seconds
    /// the attempt *will* last; after that, the live read.</summary>
    public int HudSeconds(double nowMs)
    {
        // Before the first attempt this reads the configured length, not the controller's live
        // clock, which has not started.
        if (!AttemptStarted) return _run.Config.AttemptSeconds;
        return Ended ? 0 : _run.DisplaySeconds(nowMs);
    }

    /// <summary>The HUD score — the live running total.</summary>
    public int HudScore => _run.CurrentScore;

    /// <summary>How far the score float has faded: 1 right after a press,
    /// 0 once the rise-and-fade is done or before any press.</summary>
    public double DeltaOpacity(double nowMs)
    {
        if (DeltaShownAt == null) return 0;
        double age = nowMs - DeltaShownAt.Value;
        // A negative age, where the clock reads earlier than the stamp, shows the float at full
        // strength rather than an opacity above 1.
        if (age < 0) return 1;
        const double holdMs = 600;
        const double fadeMs = 250;
        if (age < holdMs) return 1;
        // Example: at an age of 725 ms, fade = (725 - 600) / 250 = 0.5, so the opacity is 0.5.
        // From 850 ms onward it is 0.
        double fade = (age - holdMs) / fadeMs;
        return fade >= 1 ? 0 : 1 - fade;
    }

    /// <summary>True while the answer keys may act.</summary>
    private bool KeysEnabled => AttemptStarted
        && !Ended
        && !LeaveDialogOpen
        && !_countdown.IsRunning;

    /// <summary>Start is the participant's first deliberate button press
    /// on the screen, so it never depends on a timer tick. It either
    /// starts the countdown or begins the first attempt at once.</summary>
    public ACTWinEvents Start(double nowMs)
    {
        // Repeated Start presses, or a Start after the run is over, do nothing, so the countdown
        // or attempt never begins twice.
        if (Ended || AttemptStarted || _countdown.IsRunning)
            return ACTWinEvents.None;

        if (StartsWithCountdown)
        {
            _countdown.Start(nowMs);
            Revision++;
            return ACTWinEvents.CountdownNumber;
        }

        return BeginAttempt(nowMs);
    }

    /// <summary>Let time pass: advance the countdown, open a due
    /// explanation, end the attempt when its time is up, and show the
    /// next item when it is due.</summary>
    public ACTWinEvents Frame(double nowMs)
    {
        // While the leave dialog is open, time does not advance here at all. Countdown,
        // explanation and item scheduling all wait.
        if (Ended || LeaveDialogOpen) return ACTWinEvents.None;

        if (_countdown.IsRunning)
        {
            var events = _countdown.Tick(nowMs, out bool ended);
            // Revision is bumped only when the countdown changed something, so idle ticks cause no
            // repaint.
            Revision += events == ACTWinEvents.None && !ended ? 0 : 1;
            if (!ended)
                return events;
            // The attempt begins on the frame the countdown ends. Its first item is stamped in the
            // same call, because the countdown branch returns before the stamp further down.
            var started = BeginAttempt(nowMs);
            StampItemShown(nowMs);
            return started;
        }

        if (!AttemptStarted)
            return ACTWinEvents.None;

        var changed = ACTWinEvents.None;
        // The controller is given the due time, not the frame time, so a late frame does not shift
        // when the explanation officially opened.
        if (_explainDueAt != null && nowMs >= _explainDueAt.Value)
            changed |= OpenExplain(_explainDueAt.Value, nowMs);

        // Time-up is checked after a due explanation opens but before the next item is drawn, so
        // no new item appears once the clock has run out.
        if (_run.IsTimeUp(nowMs))
            return changed | TimeUp(nowMs);

        if (_nextItemDueAt != null && nowMs >= _nextItemDueAt.Value)
            changed |= ShowNextItem();

        // An item drawn by this frame is stamped at this nowMs. One drawn by Key or Stay stays
        // awaiting until the next Frame, which stands in for its first displayed frame.
        StampItemShown(nowMs);
        return changed;
    }

    // Hands a newly drawn item to the run timing only once its frame has
    // reached the display.
    private void StampItemShown(double nowMs)
    {
        if (!ItemAwaitingShow)
            return;
        ItemAwaitingShow = false;
        _run.ItemShown(nowMs);
    }

    private ACTWinEvents BeginAttempt(double nowMs)
    {
        _run.BeginAttempt(nowMs);
        AttemptStarted = true;
        Revision++;
        return ShowNextItem();
    }

    private ACTWinEvents ShowNextItem()
    {
        // The due time is cleared before any refusal, so a show that is refused is not retried on
        // every frame.
        _nextItemDueAt = null;
        if (Ended || LeaveDialogOpen || _run.IsPausedForLeave)
            return ACTWinEvents.None;

        var item = _run.NextItem();
        if (item == null)
            return ACTWinEvents.None;

        ItemOnScreen = item;
        ItemAwaitingShow = true;
        FeedbackSide = null;
        FeedbackCorrect = false;
        ExplainOpen = false;
        _explainShownAt = null;
        Revision++;
        return ACTWinEvents.ItemChanged;
    }

    private ACTWinEvents OpenExplain(double dueMs, double nowMs)
    {
        _explainDueAt = null;
        if (Ended || ItemOnScreen == null) return ACTWinEvents.None;

        _run.ExplainOpened(dueMs);
        // The controller may decline to open the explanation. The screen follows its phase rather
        // than assuming the request worked.
        if (_run.Phase != ACTRunPhase.Explaining) return ACTWinEvents.None;
        ExplainOpen = true;
        _explainShownAt = nowMs;
        Revision++;
        return ACTWinEvents.ExplainOpened;
    }

    private ACTWinEvents TimeUp(double nowMs)
    {
        CancelScheduled();
        Ended = true;
        AttemptOverPhase = _run.EndAttempt(nowMs);
        ItemOnScreen = null;
        ItemAwaitingShow = false;
        FeedbackSide = null;
        ExplainOpen = false;
        Revision++;
        return ACTWinEvents.AttemptOver;
    }

    private void CancelScheduled()
    {
        _nextItemDueAt = null;
        _explainDueAt = null;
    }

    /// <summary>Whether <see cref="Key"/> will act on this key at all. The
    /// page forwards exactly these: every other key must keep its normal
    /// keyboard behaviour rather than being swallowed by a run it did not
    /// touch.</summary>
    public static bool Handles(ACTWinKey key) => key != ACTWinKey.Other;

    /// <summary>Apply one key press. Repeat echoes are ignored.</summary>
    public ACTWinEvents Key(ACTWinKey key, bool isRepeat, double nowMs)
    {
        // Only Left and Right answer. Auto-repeat is dropped so a held key cannot answer several
        // items.
        if ((key != ACTWinKey.Left && key != ACTWinKey.Right) || isRepeat || !KeysEnabled)
            return ACTWinEvents.None;

        var tapped = key == ACTWinKey.Left ? ACTSide.Left : ACTSide.Right;

        switch (_run.Phase)
        {
            case ACTRunPhase.Answering:
                var outcome = _run.Press(tapped, nowMs);
                // A null outcome means the controller did not take the press, so no feedback or
                // scheduling follows.
                if (outcome == null)
                    return ACTWinEvents.None;
                FeedbackSide = tapped;
                FeedbackCorrect = outcome.Correct;
                DeltaValue = outcome.ScoreDelta;
                DeltaShownAt = nowMs;
                Revision++;
                if (outcome.OpensExplain)
                {
                    // The explanation opens 200 ms after the press, leaving the press feedback
                    // visible first. No next item is scheduled on this path; the next item comes
                    // only when the explanation closes.
                    _explainDueAt = nowMs + 200;
                }
                else
                {
                    // Without an explanation, the next item is due after the controller's gap,
                    // measured from the press.
                    _nextItemDueAt = nowMs + _run.ItemGapMs;
                }
                return outcome.Correct ? ACTWinEvents.Correct : ACTWinEvents.Wrong;

            case ACTRunPhase.Explaining:
                // A deliberate explanation has to be read, not skipped by the
                // first key of its answer sequence, so the page owns this idle.
                if (_explainShownAt != null
                    && nowMs - _explainShownAt.Value < 300)
                {
                    return ACTWinEvents.None;
                }
                // If the controller refuses to close, the overlay stays open and no item is drawn.
                if (!_run.CloseExplain(nowMs)) return ACTWinEvents.None;
                ExplainOpen = false;
                _explainShownAt = null;
                Revision++;
                return ACTWinEvents.ExplainClosed | ShowNextItem();

            default:
                return ACTWinEvents.None;
        }
    }

    /// <summary>Back.</summary>
    public ACTWinEvents Back(double nowMs)
    {
        // An attempt whose time has already expired ends here instead of pausing, so Back cannot
        // buy extra time on a finished clock.
        if (!BackEnabled || LeaveDialogOpen) return ACTWinEvents.None;

        if (_run.IsTimeUp(nowMs))
            return TimeUp(nowMs);

        _run.PauseForLeave(nowMs);
        // Pending item or explanation schedules are dropped. Stay draws the next item directly
        // instead of resuming them.
        CancelScheduled();
        LeaveDialogOpen = true;
        Revision++;
        return ACTWinEvents.AskToLeave;
    }

    /// <summary>The body the shell must show for the current run: which
    /// consequence of answering the leave dialog depends on exactly the
    /// same two state bits that <see cref="ACTRunController.Leave"/>
    /// branches on — full or not, and nothing answered yet or something
    /// waiting to be saved.</summary>
    public string LeaveBody => LeaveBodyFor(_run.IsFull, _run.HasAnswered);

    /// <summary>The three leave-dialog bodies: a Full run ends unsaved;
    /// a practice with answers is saved as a short practice; a practice
    /// with none is not recorded.</summary>
    public static string LeaveBodyFor(bool full, bool hasAnswered)
        => full
            ? "The timer is paused. If you leave, this Full run ends and nothing is saved."
            : hasAnswered
                ? "The timer is paused. If you leave, the items you answered so far are saved as a short practice."
                : "The timer is paused. Nothing is saved yet, so if you leave now, this practice is not recorded.";

    /// <summary>Stay on the screen. The attempt resumes when the controller
    /// allows it, and the next item is shown.</summary>
    public ACTWinEvents Stay(double nowMs)
    {
        if (!LeaveDialogOpen || Ended) return ACTWinEvents.None;

        LeaveDialogOpen = false;
        _run.Stay();
        ExplainOpen = false;
        _explainShownAt = null;

        // Resumption is conditional on the controller. The dialog closes either way.
        if (_run.StayResumesAttempt)
            _run.ResumeAfterStay(nowMs);

        Revision++;
        // Stay always asks for a fresh item, even if an item was on screen when Back was pressed.
        // The guards in ShowNextItem return nothing while the controller is still paused for
        // leave.
        return ShowNextItem();
    }

    /// <summary>Leave the session. Only the screen's timing state is
    /// dropped here; what is kept of the attempt is the controller's
    /// decision, returned as its result.</summary>
    public ACTRunResult Leave(double nowMs)
    {
        // A second Leave, or a Leave after time-up or Interrupt, returns null and never reaches
        // the controller.
        if (Ended) return null;
        CancelScheduled();
        Ended = true;
        LeaveDialogOpen = false;
        ItemOnScreen = null;
        ItemAwaitingShow = false;
        Revision++;
        // The screen state is closed before the controller decides what to keep, so no press can
        // land while the result is being built.
        return _run.Leave(nowMs);
    }

    /// <summary>Stop without asking — the host left the page. Deliberately
    /// records nothing.</summary>
    public void Interrupt()
    {
        CancelScheduled();
        // The countdown is stopped too, since Interrupt can arrive before the first attempt has
        // begun.
        _countdown.Stop();
        Ended = true;
        LeaveDialogOpen = false;
        Revision++;
    }
}

/// <summary>
/// The screen's two instruction pages. This class is the navigation
/// logic: Next and Begin are gated by the same grace as the answer
/// buttons — they ignore a press that started less than 350 ms after the
/// page was shown.
/// </summary>
public sealed class ACTWinInstructionsFlow
{
    /// <summary>1 = the first instructions page; 2 = the second, which
    /// ends with Begin.</summary>
    public int Page { get; private set; } = 1;

    /// <summary>True once Begin has been pressed on page 2; the shell
    /// starts the run and removes itself.</summary>
    public bool Done { get; private set; }

    /// <summary>Each instruction page's example item: a colour-word item
    /// on page 1, an arrow item on page 2.</summary>
    public static Engine.ACTItem Example(int page) => page == 1
        ? new Engine.ACTItem(
            Engine.ACTItemType.Color,
            4,
            Engine.ACTStimulus.ColorWord(Engine.ACTColorName.Blue, Engine.ACTColorName.Red),
            Engine.ACTStimulus.ColorWord(Engine.ACTColorName.Blue, Engine.ACTColorName.Red),
            Engine.ACTStimulus.ColorWord(Engine.ACTColorName.Red, Engine.ACTColorName.Blue),
            Engine.ACTSide.Right)
        : new Engine.ACTItem(
            Engine.ACTItemType.Arrow,
            4,
            Engine.ACTStimulus.Arrows(
                Engine.ACTDirection.Right, Engine.ACTDirection.Right,
                Engine.ACTDirection.Left, Engine.ACTDirection.Right, Engine.ACTDirection.Right),
            Engine.ACTStimulus.Arrows(
                Engine.ACTDirection.Left, Engine.ACTDirection.Left,
                Engine.ACTDirection.Right, Engine.ACTDirection.Left, Engine.ACTDirection.Left),
            Engine.ACTStimulus.Arrows(
                Engine.ACTDirection.Right, Engine.ACTDirection.Right,
                Engine.ACTDirection.Left, Engine.ACTDirection.Right, Engine.ACTDirection.Right),
            Engine.ACTSide.Left);

    /// <summary>When the current page became visible. A press can only
    /// have been aimed at this page if it happened after this.</summary>
    public double PageShownAt { get; private set; } = double.NegativeInfinity;

    /// <summary>Announce a page the moment it is shown.</summary>
    public void Shown(double nowMs) => PageShownAt = nowMs;

    /// <summary>One press of Next/Begin on the current page, gated: a
    /// press that began too soon after the page was shown is carried
    /// over, not a choice, and does nothing.</summary>
    public Outcome Press(double pressStartedMs)
    {
        // This is the same inclusive 350 ms rule as the answer buttons. Once Done, every later
        // press is ignored.
        if (Done || pressStartedMs - PageShownAt < 350)
            return Outcome.Ignored;
        if (Page == 1)
        {
            Page = 2;
            // Infinity rejects every press on page 2 until Shown stamps it, so the press that
            // turned page 1 cannot also hit Begin.
            PageShownAt = double.PositiveInfinity; // not fresh until shown
            return Outcome.NextPage;
        }
        Done = true;
        return Outcome.Begin;
    }

    public enum Outcome { Ignored, NextPage, Begin }
}

/// <summary>
/// The settings menu as the Win screens show it: the mode chip, types
/// chip, hints and explanation state, and the time line.
/// <list type="bullet">
///   <item><description>Practice mode: the chosen types, hints and
///   explanation state, and the practice time limit.</description></item>
///   <item><description>Full mode: item types mixed, no hints or
///   explanation, the profile's Full time, the "Two Attempts" caption,
///   and the settings dimmed.</description></item>
/// </list>
/// </summary>
public sealed record ACTWinMenuDisplay(
    ACTMode ModeChip,
    ACTItemTypesSetting TypesChip,
    bool HintsOn,
    bool ExplainOn,
    string TimeValue,
    string TimeCaption,
    bool SettingsDimmed)
{
    /// <summary>The exact strings and settings a Win screen shows for one
    /// mode and profile. In Full mode the practice settings are ignored.</summary>
    /// <param name="mode">Which mode chip is active.</param>
    /// <param name="types">Which picture types are active in Practice mode.</param>
    /// <param name="hints">Whether the resting hints are active in Practice mode.</param>
    /// <param name="explain">Whether explanations are active in Practice mode.</param>
    /// <param name="practiceSeconds">Practice attempt length, in seconds.</param>
    /// <param name="profile">The shell's current profile; null uses the built-in one.</param>
    public static ACTWinMenuDisplay For(ACTMode mode, ACTItemTypesSetting types, bool hints, bool explain, int practiceSeconds, ACTProfile profile)
    {
        // A null profile falls back to the built-in one, so the Full time line always has values
        // to format.
        var p = profile ?? ACTProfile.BuiltIn;

        // In Full mode the practice arguments are ignored. Types, hints, explanation and time come
        // from the mode and profile only.
        if (mode == ACTMode.Full)
        {
            return new ACTWinMenuDisplay(
                ACTMode.Full,
                ACTItemTypesSetting.Mixed,
                HintsOn: false,
                ExplainOn: false,
                TimeValue: ACTCopy.FullTime(p.FullAttemptSeconds, p.FullAttempts),
                TimeCaption: "Two Attempts",
                SettingsDimmed: true);
        }

        return new ACTWinMenuDisplay(
            ACTMode.Practice,
            types,
            hints,
            explain,
            TimeValue: ACTFormat.Clock(practiceSeconds),
            TimeCaption: "Time Limit",
            SettingsDimmed: false);
    }

    /// <summary>Each press on the types chip cycles mixed →
    /// colours-only → arrows-only → mixed.</summary>
    public static ACTItemTypesSetting NextItemTypes(ACTItemTypesSetting current) => current switch
    {
        ACTItemTypesSetting.Mixed => ACTItemTypesSetting.Colors,
        ACTItemTypesSetting.Colors => ACTItemTypesSetting.Arrows,
        _ => ACTItemTypesSetting.Mixed,
    };
}
