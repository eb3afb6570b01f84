using QuadeLia.Views.Tests.PBM.DLTSimulator;
using QuadeLia.Views.Tests.PBM.DLTSimulator.Models;
using QuadeLia.Views.Tests.PBM.DLTSimulator.Services;
using QuadeLia.Views.Tests.PBM.RCSimulator.Models;
using QuadeLia.Views.Tests.PBM.UAVSimulator.Services;
using FM = QuadeLia.Views.Tests.PBM.RCSimulator.Models.RCPreferredTargetEar;

namespace QuadeLia.Views.Tests.PBM.RCSimulator.Services;

/// <summary>
/// Encapsulates DLT audio service and scoring for simultaneous RC testing
/// </summary>
public class RCDLTIntegration : IDisposable
{
    /// <summary>
    /// Not readonly, though only the constructor assigns it.
    /// </summary>
    private DLTAudioService audioService;
    private readonly SoundManager soundManager;
    private readonly Random earSwitchRandom = new();
    private RCSettings settings;
    private RCPreferredTargetEar targetEar;
    private bool isDisposed = false;

    // Full-mode ear switching: when enabled, toggles the attended ear at a gapped
    // sound-pair boundary with an ear-cue preview, a randomized interval, and a
    // <5s-remaining guard so a switch never lands at the end of a block.
    private bool enableEarSwitching;
    private float earSwitchCountdownSeconds;
    private bool pendingEarSwitch;
    /// <summary>
    /// Bumped on every start, stop and pause; an async step that captured an older value sees the
    /// mismatch after its await and gives up, so a cue finishing late cannot act on a newer
    /// session.
    /// </summary>
    private volatile int sessionGeneration;

    // Scoring — DLT
    private bool isDLTActive = false;
    private bool isPaused = false;
    private int correctCount = 0;
    private int totalResponses = 0;

    // Scoring — DLT per-ear breakdown.
    private int leftEarCorrectCount = 0;
    private int leftEarTotalResponses = 0;
    private int rightEarCorrectCount = 0;
    private int rightEarTotalResponses = 0;

    // ── Listening-score capture ──
    // Counted against the ACTUAL target-ear sound plays (not the configured
    // preference) for TargetsPlayed; Score = round(TargetsCorrect/TargetsPlayed*100); Passed >=80.
    private RCPreferredTargetEar firstEar;
    /// <summary>
    /// Switch totals satisfy switchCount == switchesToLeft + switchesToRight, since both are bumped
    /// in the same locked step.
    /// </summary>
    private int switchCount = 0, switchesToLeft = 0, switchesToRight = 0;
    private int leftTargetsPlayed = 0, rightTargetsPlayed = 0, targetsMissed = 0, wrongButtonPresses = 0;
    private RCPreferredTargetEar? activeTrialTargetEar;
    /// <summary>
    /// Rises with leftTargetsPlayed + rightTargetsPlayed, so it always equals their sum after a
    /// reset.
    /// </summary>
    private int actualTargetEarNumbersPlayed = 0;

    // Target tracking
    private bool isResponseRequired = false;
    private bool hasRespondedToCurrentSound = false;
    private bool isResponseWindowOpen = false;
    private string currentTargetEarSound = "";
    /// <summary>
    /// Guards every per-trial field; audio callbacks and button presses can arrive on different
    /// threads.
    /// </summary>
    private readonly object trialLock = new object();

    /// <summary>
    /// Event raised when score updates
    /// </summary>
    public event EventHandler<int> OnScoreUpdated;

    /// <summary>
    /// Event raised when a response is processed (for live feedback)
    /// </summary>
    public event EventHandler<DLTResponseEventArgs> OnResponseProcessed;

    /// <summary>
    /// Whether Full-mode ear switching is currently running.
    /// </summary>
    public bool IsEarSwitchingActive => this.enableEarSwitching && this.isDLTActive && !this.isPaused;

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="soundManagerForEarCues">
    /// Optional SoundManager carrying the Full-mode left/right ear-cue voices.
    /// </param>
    public RCDLTIntegration(SoundManager? soundManagerForEarCues = null)
    {
        this.settings = RCSettings.Instance;
        this.soundManager = soundManagerForEarCues;
        this.audioService = new DLTAudioService();
        this.SetupAudioService();
    }

    /// <summary>
    /// Starts the DLT audio playback.
    ///
    /// <paramref name="enableFullModeEarSwitching"/> + <paramref name="voiceRateSeconds"/> are only
    /// supplied for the three-section Full session; the default (false / settings interval) keeps
    /// the legacy continuous behavior.
    /// </summary>
    public async Task StartDLT(
        RCPreferredTargetEar ear,
        bool enableFullModeEarSwitching = false,
        double? voiceRateSeconds = null)
    {
        // A second start while running is ignored, so counters are not reset mid-session.
        if (this.isDLTActive)
        {
            return;
        }

        // Invalidates any ear cue or gap callback still awaiting from an earlier session.
        this.sessionGeneration++;
        this.enableEarSwitching = enableFullModeEarSwitching;
        this.pendingEarSwitch = false;
        // The countdown is rolled even when switching is off; UpdateEarSwitchTimer ignores it in
        // that case.
        this.earSwitchCountdownSeconds = this.RollNextEarSwitchInterval();
        this.targetEar = ResolveStartEar(ear, this.earSwitchRandom);
        this.firstEar = this.targetEar; // ear the listening started in (fixed)
        this.correctCount = 0;
        this.totalResponses = 0;
        this.leftEarCorrectCount = 0;
        this.leftEarTotalResponses = 0;
        this.rightEarCorrectCount = 0;
        this.rightEarTotalResponses = 0;

        // Listening-score capture reset
        this.actualTargetEarNumbersPlayed = 0;
        // Repeats the assignment made a few lines above; both take the resolved start ear.
        this.firstEar = this.targetEar;
        this.switchCount = 0; this.switchesToLeft = 0; this.switchesToRight = 0;
        this.leftTargetsPlayed = 0; this.rightTargetsPlayed = 0;
        this.targetsMissed = 0; this.wrongButtonPresses = 0;

        this.isDLTActive = true;
        this.isPaused = false;
        this.ResetTrialState();

        var effectiveRateSeconds = voiceRateSeconds ?? this.settings.SoundIntervalSeconds;

        // Configure audio service
        this.audioService.SetSlowSpeed(false);
        this.audioService.SetVoiceRate(effectiveRateSeconds);
        this.audioService.SetSoundEnabled(true);

        if (this.enableEarSwitching)
        {
            // The gap hook is cleared when switching is off so a pending switch from a previous
            // session cannot fire.
            this.audioService.OnTrialGapAsync = this.ProcessPendingEarSwitchAsync;
        }
        else
        {
            this.audioService.OnTrialGapAsync = null;
        }

        var startGeneration = this.sessionGeneration;
        if (this.enableEarSwitching && this.soundManager != null)
        {
            // Preview the starting target ear before letters flow.
            await this.soundManager.PlayDLTEarCueAsync(this.targetEar == FM.Left);
            // A stop or pause during the cue bumps the generation, so playback must not start
            // afterwards.
            if (startGeneration != this.sessionGeneration || !this.isDLTActive)
            {
                return;
            }
        }

        await this.audioService.StartPlayback();

        // Emit the initial score so the host's score display renders
        // "Score: 100%" right after the session starts, even before the
        // first response.
        this.UpdateScore();
    }

    /// <summary>
    /// Stops the DLT audio playback
    /// </summary>
    public void StopDLT()
    {
        if (!this.isDLTActive)
        {
            return;
        }

        this.sessionGeneration++;
        this.isDLTActive = false;
        this.enableEarSwitching = false;
        this.audioService.OnTrialGapAsync = null;
        this.audioService.StopPlayback();
    }

    /// <summary>
    /// Pauses the DLT audio playback. In Full mode also stops ear cues and resets trial state
    /// so no cue leaks across the pause.
    /// </summary>
    public void PauseDLT()
    {
        if (!this.isDLTActive || this.isPaused)
        {
            return;
        }

        this.sessionGeneration++;
        if (this.enableEarSwitching)
        {
            // Full mode has its own ear-cue voices; halt any that are still playing.
            this.soundManager?.StopDLTEarCues();
            this.ResetTrialState();
        }

        this.isPaused = true;
        this.audioService.StopPlayback();
    }

    /// <summary>
    /// Resumes the DLT audio playback
    /// </summary>
    public async Task ResumeDLT()
    {
        if (!this.isDLTActive || !this.isPaused)
        {
            return;
        }

        this.isPaused = false;
        await this.audioService.StartPlayback();
    }

    /// <summary>
    /// Handles a button press for DLT response
    /// </summary>
    /// <param name="isLeft">True if Left button was pressed</param>
    public void HandleButtonPress(bool isLeft)
    {
        // Checked outside the lock; the window flag inside the lock decides whether the press
        // counts.
        if (!this.isDLTActive || this.isPaused)
        {
            return;
        }

        var responsePassed = false;
        DLTResponseEventArgs responseArgs = null;
        lock (this.trialLock)
        {
            if (!this.isResponseWindowOpen)
            {
                return;
            }

            // Only count the first button press per sound pair (matching physical DLT behavior)
            if (this.hasRespondedToCurrentSound)
            {
                return;
            }

            this.hasRespondedToCurrentSound = true;

            if (this.isResponseRequired)
            {
                // A press on a target counts toward the overall total whether it is right or
                // wrong.
                this.totalResponses++;
                this.isResponseRequired = false;

                var expectsLeft = false;
                // The digit is read from index 4 of the sound name; if the name is shorter or that
                // character is not a digit, expectsLeft stays false and only Right is scored
                // correct.
                if (!string.IsNullOrEmpty(this.currentTargetEarSound) &&
                    this.currentTargetEarSound.Length > 4 &&
                    char.IsDigit(this.currentTargetEarSound[4]))
                {
                    // Odd digits expect the Left button, even digits the Right button.
                    expectsLeft = (this.currentTargetEarSound[4] - '0') % 2 == 1;
                }

                var responsePassedTarget = isLeft == expectsLeft;
                if (responsePassedTarget)
                {
                    this.correctCount++;
                }

                this.RecordPerEarOutcome(responsePassedTarget);

                responseArgs = new DLTResponseEventArgs
                {
                    WasCorrect = responsePassedTarget,
                    WasLeft = isLeft,
                    ExpectedResponse = expectsLeft ? "Left" : "Right",
                    ActualResponse = isLeft ? "Left" : "Right"
                };
            }
            else
            {
                // A press when no target played is counted as a wrong response, lowering the
                // score.
                this.totalResponses++;
                // activeTrialTargetEar is null for a non-target pair, so this adds to neither
                // ear's tally.
                this.RecordPerEarOutcome(false);
                this.wrongButtonPresses++; // button press on a non-target → wrong button
            }

            responsePassed = true;
        }

        // Events are raised after leaving the lock so handlers cannot block audio callbacks or
        // deadlock on it.
        if (responseArgs != null)
        {
            this.OnResponseProcessed?.Invoke(this, responseArgs);
        }

        if (responsePassed)
        {
            this.UpdateScore();
        }
    }

    /// <summary>
    /// Gets the current score percentage
    /// </summary>
    public int GetScorePercentage()
    {
        // No responses means nothing was scored yet, so the display starts at 100 instead of
        // dividing by zero.
        if (this.totalResponses == 0)
            return 100;

        // Math.Round uses banker's rounding here: 1 of 8 correct is 12.5, which rounds to 12.
        var percentage = (int)Math.Round((double)this.correctCount / this.totalResponses * 100);
        return percentage;
    }

    /// <summary>
    /// Gets the current per-ear DLT score percentages.
    /// Returns null for an ear that received no scored responses.
    /// </summary>
    public (int? leftEarPercent, int? rightEarPercent) GetPerEarScorePercentages()
    {
        int? left = this.leftEarTotalResponses > 0
            ? (int)Math.Round((double)this.leftEarCorrectCount / this.leftEarTotalResponses * 100)
            : null;
        int? right = this.rightEarTotalResponses > 0
            ? (int)Math.Round((double)this.rightEarCorrectCount / this.rightEarTotalResponses * 100)
            : null;
        return (left, right);
    }

    /// <summary>
    /// Attributes a single response outcome to the ear that hosted its sound pair.
    /// </summary>
    private void RecordPerEarOutcome(bool wasCorrect)
    {
        // A null ear (no target in the pair) is attributed to neither side.
        if (this.activeTrialTargetEar == FM.Left)
        {
            this.leftEarTotalResponses++;
            if (wasCorrect)
            {
                this.leftEarCorrectCount++;
            }
        }
        else if (this.activeTrialTargetEar == FM.Right)
        {
            this.rightEarTotalResponses++;
            if (wasCorrect)
            {
                this.rightEarCorrectCount++;
            }
        }
    }

    /// <summary>
    /// Updates the score display
    /// </summary>
    private void UpdateScore()
    {
        var score = this.GetScorePercentage();
        this.OnScoreUpdated?.Invoke(this, score);
    }

    /// <summary>
    /// Advances the ear-switch countdown and, once the interval elapses, arms a switch at
    /// the next idle gapped boundary.
    /// </summary>
    public void UpdateEarSwitchTimer(float deltaTime, double remainingBlockSeconds)
    {
        // Once armed, the countdown stops until the gap callback consumes the switch and rolls a
        // new interval.
        if (!this.enableEarSwitching || !this.isDLTActive || this.isPaused || this.pendingEarSwitch)
        {
            return;
        }

        this.earSwitchCountdownSeconds -= deltaTime;
        if (this.earSwitchCountdownSeconds > 0f)
        {
            return;
        }

        // Never arm a switch inside the final 5s of a block.
        if (remainingBlockSeconds < 5.0)
        {
            return;
        }

        this.pendingEarSwitch = true;
        this.earSwitchCountdownSeconds = 0f;
    }

    private float RollNextEarSwitchInterval()
    {
        return DLTEarSwitchScheduler.RollNextIntervalSeconds(this.earSwitchRandom);
    }

    /// <summary>
    /// Maps the RC ear preference onto the DLT ear enum to resolve the starting ear.
    /// </summary>
    private static RCPreferredTargetEar ResolveStartEar(
        RCPreferredTargetEar selected,
        Random random)
    {
        var dltEar = selected switch
        {
            RCPreferredTargetEar.Left => PreferredTGTEar.Left,
            RCPreferredTargetEar.Right => PreferredTGTEar.Right,
            _ => PreferredTGTEar.Random
        };

        return DLTEarSwitchScheduler.ResolveStartEar(dltEar, random) == PreferredTGTEar.Left
            ? RCPreferredTargetEar.Left
            : RCPreferredTargetEar.Right;
    }

    /// <summary>
    /// Any value other than Left maps to Left, so a non-Left, non-Right value also becomes Left.
    /// </summary>
    private static RCPreferredTargetEar OtherEar(RCPreferredTargetEar ear) =>
        ear == RCPreferredTargetEar.Left ? RCPreferredTargetEar.Right : RCPreferredTargetEar.Left;

    /// <summary>
    /// Resets the per-trial scoring state so a fresh sound pair can be scored cleanly.
    /// </summary>
    private void ResetTrialState()
    {
        lock (this.trialLock)
        {
            this.isResponseWindowOpen = false;
            this.isResponseRequired = false;
            this.currentTargetEarSound = "";
            this.hasRespondedToCurrentSound = false;
            this.activeTrialTargetEar = null;
        }
    }

    /// <summary>
    /// Flips the attended ear at the pair gap after previewing the incoming target's ear.
    /// Runs between trials only.
    /// </summary>
    private async Task ProcessPendingEarSwitchAsync()
    {
        if (!this.enableEarSwitching || !this.isDLTActive || this.isPaused || !this.pendingEarSwitch)
        {
            return;
        }

        // Cleared before the await so a second gap during the cue cannot start another switch.
        this.pendingEarSwitch = false;
        this.earSwitchCountdownSeconds = this.RollNextEarSwitchInterval();

        var newEar = OtherEar(this.targetEar);
        var generation = this.sessionGeneration;

        var earCuePlayed = false;
        if (this.soundManager != null)
        {
            earCuePlayed = await this.soundManager.PlayDLTEarCueAsync(newEar == FM.Left);
        }

        if (generation != this.sessionGeneration || !this.isDLTActive)
        {
            return;
        }

        // A missing cue is logged but the switch still goes ahead, so the ear changes without the
        // spoken preview.
        if (!earCuePlayed && this.soundManager != null)
        {
            System.Diagnostics.Debug.WriteLine("[RCDLT][EarSwitch] preview cue unavailable — proceeding with switch");
        }

        lock (this.trialLock)
        {
            // Checked again under the lock because a stop or pause may land between the earlier
            // check and here.
            if (generation != this.sessionGeneration)
            {
                return;
            }

            this.targetEar = newEar;
            this.switchCount++;
            if (newEar == FM.Left)
            {
                this.switchesToLeft++;
            }
            else
            {
                this.switchesToRight++;
            }
        }
    }

    /// <summary>
    /// Builds a listening-score snapshot from the real target-ear sound plays this capture scored.
    /// Denominator = TargetsPlayed = LeftTargetsPlayed + RightTargetsPlayed (actual plays, not the
    /// configured preference), Score = round(TargetsCorrect/TargetsPlayed*100), Passed = Score >= 80.
    /// </summary>
    public RCDLTListeningSummary CreateListeningSummarySnapshot(double soundIntervalSeconds)
    {
        lock (this.trialLock)
        {
            var s = new RCDLTListeningSummary
            {
                FirstEar = this.firstEar == FM.Left ? "left" : "right",
                SwitchCount = this.switchCount, SwitchesToLeft = this.switchesToLeft, SwitchesToRight = this.switchesToRight,
                SoundInterval = soundIntervalSeconds,
                TargetsPlayed = this.leftTargetsPlayed + this.rightTargetsPlayed,
                TargetsCorrect = this.correctCount, TargetsMissed = this.targetsMissed, WrongButton = this.wrongButtonPresses,
                LeftTargetsPlayed = this.leftTargetsPlayed, LeftTargetsCorrect = this.leftEarCorrectCount,
                RightTargetsPlayed = this.rightTargetsPlayed, RightTargetsCorrect = this.rightEarCorrectCount
            };
            // Unlike the live score, this rounds halves away from zero: 7 of 8 is 87.5, giving 88;
            // no targets gives 0, not 100.
            s.Score = s.TargetsPlayed > 0 ? Math.Round((double)s.TargetsCorrect / s.TargetsPlayed * 100, MidpointRounding.AwayFromZero) : 0;
            // Example: 4 of 5 targets gives 80 and passes; 79 fails.
            s.Passed = s.Score >= 80;
            return s;
        }
    }

    /// <summary>
    /// Sets up the audio service with event handlers
    /// </summary>
    private void SetupAudioService()
    {
        this.audioService.OnSoundPairStarting = (leftSound, rightSound, leftIsNumber, rightIsNumber) =>
        {
            lock (this.trialLock)
            {
                // The window opens for every pair, so a press on a distractor-only pair is still
                // seen and scored wrong.
                this.isResponseWindowOpen = true;
                this.hasRespondedToCurrentSound = false;
                // Cleared first so a pair with no target in the attended ear keeps no ear from the
                // previous pair.
                this.activeTrialTargetEar = null;

                // A response is only required when a number (DLT target) plays in the
                // configured target ear; the other ear is a distractor.
                if (this.targetEar == FM.Left && leftIsNumber)
                {
                    this.isResponseRequired = true;
                    this.activeTrialTargetEar = FM.Left;
                    this.currentTargetEarSound = leftSound;
                    this.actualTargetEarNumbersPlayed++;
                    this.leftTargetsPlayed++;
                }
                else if (this.targetEar == FM.Right && rightIsNumber)
                {
                    this.isResponseRequired = true;
                    this.activeTrialTargetEar = FM.Right;
                    this.currentTargetEarSound = rightSound;
                    this.actualTargetEarNumbersPlayed++;
                    this.rightTargetsPlayed++;
                }
                else
                {
                    this.isResponseRequired = false;
                    this.currentTargetEarSound = "";
                }
            }
        };

        this.audioService.OnCheckForMissedResponse = () =>
        {
            this.CheckForMissedResponse();
        };

        this.audioService.OnSoundPairComplete = () =>
        {
            this.UpdateScore();
        };

        this.audioService.OnSoundPairAborted = () =>
        {
            // Audio was cut off (e.g., during break) before numbers played - clear state
            lock (this.trialLock)
            {
                this.isResponseWindowOpen = false;
                this.isResponseRequired = false;
                this.currentTargetEarSound = "";
                this.hasRespondedToCurrentSound = false;
            }
        };
    }

    /// <summary>
    /// Checks for missed DLT responses
    /// </summary>
    private void CheckForMissedResponse()
    {
        var didCheck = false;
        lock (this.trialLock)
        {
            this.isResponseWindowOpen = false;

            // A target with no press counts as a wrong response in both the overall and the
            // per-ear totals.
            if (this.isResponseRequired && !this.hasRespondedToCurrentSound)
            {
                this.totalResponses++;
                this.RecordPerEarOutcome(false);
                this.targetsMissed++; // a target played but no response fired
                didCheck = true;
            }

            // Clear tracking for next sound pair
            this.isResponseRequired = false;
            this.currentTargetEarSound = "";
            this.hasRespondedToCurrentSound = false;
        }

        if (didCheck)
        {
            this.UpdateScore();
        }
    }

    /// <summary>
    /// Disposes of resources
    /// </summary>
    public void Dispose()
    {
        if (this.isDisposed)
        {
            return;
        }

        // Stop runs before the audio service is disposed so playback and callbacks are detached
        // first.
        this.StopDLT();
        this.audioService?.Dispose();
        // Set last; a second Dispose returns early without touching the disposed service.
        this.isDisposed = true;
    }

    /// <summary>
    /// Event arguments for DLT response events
    /// </summary>
    public class DLTResponseEventArgs : EventArgs
    {
        public bool WasCorrect { get; set; }
        public bool WasLeft { get; set; }
        public string ExpectedResponse { get; set; }
        public string ActualResponse { get; set; }
    }
}
