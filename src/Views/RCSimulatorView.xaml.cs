using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using QuadeLia.Views.Tests.PBM.RCSimulator;
using QuadeLia.Views.Tests.PBM.RCSimulator.Models;
using QuadeLia.Views.Tests.PBM.RCSimulator.Services;
using QuadeLia.WindowsAPI;

namespace QuadeLia.Views
{
    /// <summary>
    /// RC Simulator parent View that orchestrates between Menu, Game, and Result Views
    /// </summary>
    public sealed partial class RCSimulatorView : Microsoft.UI.Xaml.Controls.UserControl
    {
        /// <summary>
        /// Both orchestrators live as long as the view. Starting one cancels the other, so at most
        /// one session is active.
        /// </summary>
        private readonly RCThreeSectionsOrchestrator threeSectionsOrchestrator = new();
        private readonly RCFullModeOrchestrator fullModeOrchestrator = new();
        private readonly Action? onNavigateBack;
        private readonly Models.FullRunSimulatorContext? fullRun;
        /// <summary>
        /// One run per started game. It is cancelled whenever it is replaced or the game is left.
        /// </summary>
        private Services.Analytics.SimulatorAnalyticsRun? analyticsRun;
        private RCDLTListeningSummary? fullModeListeningTelemetrySummary;
        private DateTime? fullModeBreakStartedAt;
        /// <summary>
        /// Replaced at every full-mode start, with a minimum of 1.
        /// </summary>
        private int fullModeTotalBlocks = 4;
        private RCMenuScene? menuScene;
        private RCGameView? gameView;
        private RCBreakView? breakView;
        private QuadeLia.Views.Tests.PBM.RCSimulator.RCResultView? resultView;
        private QuadeLia.Views.Tests.PBM.RCSimulator.RCThreeSectionsResultsView? threeSectionsResultsView;
        private QuadeLia.Views.Tests.PBM.RCSimulator.RCFullResultsView? fullModeResultsView;
        private RCEmergencyProceduresView? fullModeEmergencyProceduresView;
        /// <summary>
        /// Read by the next game scene and then cleared, so later scenes do not reuse them.
        /// </summary>
        private RCTrainingMode? pendingSelectedMode;
        private RCPreferredTargetEar? pendingSelectedEar;
        /// <summary>
        /// Kept after the game for Play Again.
        /// </summary>
        private RCTrainingMode? lastStartedMode;
        private RCPreferredTargetEar? lastResolvedTargetEar;
        private bool lastStartedFullExamChain;

        public RCSimulatorView(Action? onNavigateBack, Models.FullRunSimulatorContext? fullRun = null)
        {
            this.InitializeComponent();

            this.onNavigateBack = onNavigateBack;
            this.fullRun = fullRun;

            // Check if user has full access
            if (!Services.EntitlementService.Instance.HasFullAccess)
            {
                // No full access - show paywall and navigate back
                Services.EntitlementService.Instance.RouteLockedContentAttempt();
                // Leaving is deferred until Loaded. Returning early also skips the menu and the
                // simulator-mode and cleanup handlers.
                this.Loaded += (_, _) => onNavigateBack?.Invoke();
                return;
            }

            this.Loaded += OnLoaded;
            this.Unloaded += OnUnloaded;

            // Show menu scene initially
            ShowMenuScene();
        }

        private void ShowMenuScene()
        {
            // Reaching the menu ends any analytics run still held.
            analyticsRun?.Cancel();
            menuScene = new RCMenuScene(
                onBackPressed: HandleBackNavigation,
                onStartGame: HandleStartGame
            );
            ScenePresenter.Content = menuScene;
        }

        /// <summary>
        /// Inside a full run, the view never calls onNavigateBack. Leaving is reported to the run,
        /// and only after the dialog confirms it.
        /// </summary>
        private async void HandleBackNavigation()
        {
            analyticsRun?.Cancel();
            // Cancel any active orchestrators
            if (threeSectionsOrchestrator.IsSessionActive)
            {
                threeSectionsOrchestrator.CancelSession();
            }
            if (fullModeOrchestrator.IsSessionActive)
            {
                fullModeOrchestrator.CancelSession();
            }

            if (fullRun != null)
            {
                var leave = await Views.Tests.FullRunLeaveDialog.ConfirmSimulatorMenuBackAsync(
                    this.XamlRoot, null, fullRun);
                if (leave)
                {
                    fullRun.ReportExit();
                }
                // Declining the dialog keeps the user on the menu, with window mode untouched.
                return;
            }

            // Restore normal mode before navigating back
            RestoreNormalMode();
            onNavigateBack?.Invoke();
        }

        private void HandleStartGame(RCTrainingMode selectedMode, RCPreferredTargetEar selectedEar)
        {
            analyticsRun?.Cancel();
            if (fullRun != null)
            {
                Services.FullRunSimulatorLocks.Apply(fullRun.Code);
            }
            // The mode label is "full" only in full training mode; otherwise it is null.
            analyticsRun = Services.Analytics.SimulatorAnalyticsRun.Start(
                "rear_cockpit",
                Services.Analytics.SimulatorAnalyticsRun.InputMethod(RCSettings.Instance.GameInputMethod),
                RCSettings.Instance.IsFullTrainingMode ? "full" : null);
            pendingSelectedMode = selectedMode;
            pendingSelectedEar = selectedEar;
            // Recorded before branching, so Play Again repeats the same choice in every mode.
            lastStartedMode = selectedMode;
            lastResolvedTargetEar = selectedEar;
            lastStartedFullExamChain = RCSettings.Instance.IsFullTrainingMode;

            // The full-training setting takes precedence over the selected mode, which full mode
            // does not use.
            if (RCSettings.Instance.IsFullTrainingMode)
            {
                StartFullModeSession(selectedEar);
                return;
            }

            // Three Sections: Throttle -> Joystick -> TBDL (3 separate block sections)
            if (selectedMode == RCTrainingMode.ThreeSections)
            {
                StartThreeSectionsSession(selectedEar);
                return;
            }

            // Normal mode: cancel any active session (should not happen)
            threeSectionsOrchestrator.CancelSession();
            fullModeOrchestrator.CancelSession();
            ShowGameScene(selectedMode, selectedEar);
        }

        private void StartFullModeSession(RCPreferredTargetEar selectedEar)
        {
            threeSectionsOrchestrator.CancelSession();
            // Listening is included only with five or more blocks: 4 blocks means none, 5 includes
            // it.
            fullModeTotalBlocks = Math.Max(1, RCSettings.Instance.ActiveFullRunBlockCount);
            var includeListening = fullModeTotalBlocks >= 5;
            fullModeOrchestrator.StartNewSession(selectedEar, includeListening);

            // Without a first section, the session is dropped and the menu returns.
            if (fullModeOrchestrator.CurrentSectionMode is { } firstSectionMode)
            {
                ShowFullModeGameScene(firstSectionMode);
            }
            else
            {
                fullModeOrchestrator.CancelSession();
                ShowMenuScene();
            }
        }

        private void StartThreeSectionsSession(RCPreferredTargetEar selectedEar)
        {
            fullModeOrchestrator.CancelSession();
            threeSectionsOrchestrator.StartNewSession(selectedEar);
            if (threeSectionsOrchestrator.CurrentSectionMode is { } firstSectionMode)
            {
                // The orchestrator's resolved ear is used, not selectedEar.
                ShowGameScene(firstSectionMode, threeSectionsOrchestrator.ResolvedTargetEar);
            }
            else
            {
                threeSectionsOrchestrator.CancelSession();
                ShowMenuScene();
            }
        }

        private void ShowGameScene()
        {
            var modeToUse = pendingSelectedMode ?? RCSettings.Instance.CurrentTrainingMode;
            var earToUse = pendingSelectedEar ?? GetRandomRCTargetEarFromSettings();

            ShowGameScene(modeToUse, earToUse);
        }

        private void ShowFullModeGameScene(RCTrainingMode modeToUse)
        {
            // Without a current block there are no session options, so the session is abandoned.
            if (fullModeOrchestrator.CurrentBlockKind is not { } blockKind)
            {
                fullModeOrchestrator.CancelSession();
                ShowMenuScene();
                return;
            }

            var sessionOptions = RCFullProfile.BuildGameplaySessionOptions(
                blockKind, fullModeTotalBlocks, fullModeOrchestrator.IncludeListeningBlock);

            ShowGameScene(modeToUse, fullModeOrchestrator.ResolvedTargetEar, sessionOptions);
        }

        private void ShowGameScene(RCTrainingMode modeToUse, RCPreferredTargetEar earToUse)
        {
            ShowGameScene(modeToUse, earToUse, null);
        }

        private void ShowGameScene(
            RCTrainingMode modeToUse,
            RCPreferredTargetEar earToUse,
            RCGameSessionOptions? sessionOptions)
        {
            // The run is captured when the scene is created, so a later restart cannot be
            // completed by this scene.
            var run = analyticsRun;
            int sectionCompleted = 0;
            gameView = new RCGameView(
                onBackPressed: HandleGameBackNavigation,
                onTestComplete: (data) =>
                {
                    // Only the first completion from this scene, and only while its run is still
                    // current, passes the run on. Any other call cancels it and proceeds without
                    // analytics.
                    var firstCompletion = Interlocked.Exchange(ref sectionCompleted, 1) == 0;
                    var owns = firstCompletion && ReferenceEquals(run, analyticsRun);
                    if (!owns) run?.Cancel();
                    HandleTestComplete(data, owns ? run : null);
                },
                selectedTrainingMode: modeToUse,
                selectedTargetEar: earToUse,
                gameSessionOptions: sessionOptions
            );
            pendingSelectedMode = null;
            pendingSelectedEar = null;
            ScenePresenter.Content = gameView;
        }

        private void HandleGameBackNavigation()
        {
            if (fullModeOrchestrator.IsSessionActive)
            {
                // The session-end event must be sent before the run is cancelled just below.
                analyticsRun?.SendRcFullSessionEnd(RCFullRunSummary.Build(
                    "user_exit_to_menu", fullModeListeningTelemetrySummary));
            }
            analyticsRun?.Cancel();
            // Cancel any active orchestrators
            if (threeSectionsOrchestrator.IsSessionActive)
            {
                threeSectionsOrchestrator.CancelSession();
            }
            if (fullModeOrchestrator.IsSessionActive)
            {
                fullModeOrchestrator.CancelSession();
            }

            // Inside a full run, leaving a game exits the whole run at once, with no dialog and no
            // menu.
            if (fullRun != null)
            {
                fullRun.ReportExit();
                return;
            }

            ShowMenuScene();
        }

        private RCPreferredTargetEar GetRandomRCTargetEarFromSettings()
        {
            var settings = RCSettings.Instance;
            // Random resolves to Left or Right with equal odds on each call.
            return settings.PreferredTargetEar == RCPreferredTargetEar.Random
                ? (new Random().Next(2) == 0 ? RCPreferredTargetEar.Left : RCPreferredTargetEar.Right)
                : settings.PreferredTargetEar;
        }

        private void HandleTestComplete(RCGameData results, Services.Analytics.SimulatorAnalyticsRun? run)
        {
            // Full mode is checked before three-sections. A single game is handled only when
            // neither is active.
            if (fullModeOrchestrator.IsSessionActive)
            {
                HandleFullModeSectionCompletion(results, run);
            }
            else if (threeSectionsOrchestrator.IsSessionActive)
            {
                HandleThreeSectionsSectionCompletion(results, run);
            }
            else
            {
                // Normal single mode completion
                run?.CompleteRearCockpit(results);
                ShowResultScene(results);
            }
        }

        private void HandleFullModeSectionCompletion(RCGameData sectionResults, Services.Analytics.SimulatorAnalyticsRun? run)
        {
            fullModeOrchestrator.RecordCurrentSectionResult(sectionResults);
            // This must be read before AdvancePhaseAfterSectionCompletion moves the current block
            // on. Only the listening block's summary is kept.
            if (fullModeOrchestrator.CurrentBlockKind == RCFullBlockKind.ListeningCombo)
                fullModeListeningTelemetrySummary = sectionResults?.ListeningBlockData;

            var nextPhase = fullModeOrchestrator.AdvancePhaseAfterSectionCompletion();

            switch (nextPhase)
            {
                case RCFullModePhase.BreakAfterThrottle:
                case RCFullModePhase.BreakAfterJoystick:
                case RCFullModePhase.BreakAfterCombo:
                case RCFullModePhase.BreakAfterListening:
                    ShowFullModeBreakScene(nextPhase);
                    break;

                case RCFullModePhase.Completed:
                    // A null result means the orchestrator has no completed run. The analytics run
                    // is then cancelled and nothing is saved.
                    var fullModeData = fullModeOrchestrator.BuildFinalDataIfCompleted();
                    fullModeOrchestrator.FinishSession();
                    if (fullModeData != null)
                    {
                        run?.CompleteFullRearCockpit(fullModeData);
                        run?.SendRcFullSessionEnd(RCFullRunSummary.Build(
                            "completed", fullModeData.ListeningSummary));
                        if (fullRun != null)
                        {
                            // In a full run the result is saved under the run's attempt, and the
                            // run is told the outcome. No results view is shown here.
                            _ = CompleteFullRunLegAsync(fullModeData);
                        }
                        else
                        {
                            // The save is not awaited; the results view appears at once, whatever
                            // the save outcome.
                            _ = SaveRcFullExamResultsAsync(fullModeData);
                            ShowFullModeResultsView(fullModeData);
                        }
                    }
                    else
                    {
                        run?.Cancel();
                        ShowMenuScene();
                    }
                    break;

                default:
                    run?.Cancel();
                    ShowMenuScene();
                    break;
            }
        }

        private void HandleThreeSectionsSectionCompletion(RCGameData sectionResults, Services.Analytics.SimulatorAnalyticsRun? run)
        {
            threeSectionsOrchestrator.RecordCurrentSectionResult(sectionResults);
            
            var nextPhase = threeSectionsOrchestrator.AdvancePhaseAfterSectionCompletion();
            
            switch (nextPhase)
            {
                case RCThreeSectionsPhase.BreakAfterThrottle:
                case RCThreeSectionsPhase.BreakAfterJoystick:
                    ShowBreakScene(nextPhase);
                    break;

                case RCThreeSectionsPhase.Completed:
                    var threeSectionsData = threeSectionsOrchestrator.BuildFinalDataIfCompleted();
                    threeSectionsOrchestrator.FinishSession();
                    if (threeSectionsData != null)
                    {
                        run?.CompleteThreeSectionsRearCockpit(threeSectionsData);
                        _ = SaveThreeSectionsResultsAsync(threeSectionsData);
                        ShowThreeSectionsResultsView(threeSectionsData);
                    }
                    else
                    {
                        run?.Cancel();
                        // Fallback: show last section's results
                        ShowResultScene(sectionResults);
                    }
                    break;
                    
                default:
                    run?.Cancel();
                    // Should not happen, show last section's results
                    ShowResultScene(sectionResults);
                    break;
            }
        }

        private async Task CompleteFullRunLegAsync(RCFullModeData fullModeData)
        {
            var saved = await SaveRcFullExamResultsAsync(fullModeData, preferredTestUuid: fullRun?.AttemptId);
            // A failed save reports an empty attempt id with false.
            fullRun?.ReportCompleted(saved ? fullRun.AttemptId : string.Empty, saved);
        }

        private void ShowThreeSectionsResultsView(RCThreeSectionsModeData threeSectionsData)
        {
            threeSectionsResultsView = new RCThreeSectionsResultsView(
                threeSectionsData,
                navigateBack: () => ShowMenuScene()
            );
            ScenePresenter.Content = threeSectionsResultsView;
        }

        private void ShowFullModeResultsView(RCFullModeData fullModeData)
        {
            fullModeResultsView = new RCFullResultsView(
                fullModeData,
                navigateBack: () => ShowMenuScene()
            );
            ScenePresenter.Content = fullModeResultsView;
        }

        /// <summary>
        /// Any exception counts as a failed save. Listeners hear of changed progress only when the
        /// save succeeds.
        /// </summary>
        private async Task<bool> SaveRcFullExamResultsAsync(
            RCFullModeData fullModeData,
            string? preferredTestUuid = null)
        {
            try
            {
                var dataService = new RCDataService();
                var success = await dataService.SaveRcFullExamResultAsync(
                    fullModeData, preferredTestUuid);
                if (success)
                {
                    App.NotifyUserProgressDataChanged();
                }
                return success;
            }
            catch (Exception)
            {
            }
            return false;
        }

        private async Task SaveThreeSectionsResultsAsync(RCThreeSectionsModeData threeSectionsData)
        {
            try
            {
                var dataService = new RCDataService();
                var success = await dataService.SaveThreeSectionsModeResultAsync(threeSectionsData);
                if (success)
                {
                    App.NotifyUserProgressDataChanged();
                }
            }
            catch (Exception)
            {
            }
        }

        private void ShowBreakScene(RCThreeSectionsPhase breakPhase)
        {
            // Only two break phases reach here. Anything other than BreakAfterThrottle is treated
            // as the break after section 2, with TBDL next.
            var completedSectionIndex = breakPhase == RCThreeSectionsPhase.BreakAfterThrottle ? 1 : 2;
            var nextSectionMode = breakPhase == RCThreeSectionsPhase.BreakAfterThrottle 
                ? RCTrainingMode.Joystick 
                : RCTrainingMode.TBDL;
            
            breakView = new RCBreakView(
                completedSectionNumber: completedSectionIndex,
                nextMode: nextSectionMode,
                onBreakComplete: HandleThreeSectionsBreakComplete);
            ScenePresenter.Content = breakView;
        }

        private void ShowFullModeBreakScene(RCFullModePhase breakPhase)
        {
            var breakInfo = fullModeOrchestrator.GetBreakDisplayInfo(breakPhase);
            // Item2 is the kind of the block that follows the break.
            var nextKind = breakInfo.Item2;
            var blockCount = RCFullProfile.GetBlockCount(fullModeOrchestrator.IncludeListeningBlock);
            var blockNumber = RCFullProfile.GetBlockNumber(nextKind, fullModeOrchestrator.IncludeListeningBlock);
            // For example, next block 3 gives completed section 2. Next block 1 is clamped to 1.
            var completedSectionIndex = Math.Max(1, blockNumber - 1);
            // Timed with the wall clock. The elapsed time is recorded when the break completes.
            fullModeBreakStartedAt = DateTime.Now;
            var afterEmergencyBreak = nextKind == RCFullBlockKind.EmergencyCombo;
            // Declared first so the callback below can refer to the same break view it belongs to.
            RCBreakView? breakScene = null;
            breakScene = new RCBreakView(
                completedSectionNumber: completedSectionIndex,
                nextMode: RCTrainingMode.Combo,
                onBreakComplete: HandleFullModeBreakComplete,
                totalSections: blockCount,
                useBlockLabel: true,
                fullModeNextBlock: nextKind,
                fullModeNextBlockNumber: blockNumber,
                headphoneCheckBeforeCountdown: nextKind == RCFullBlockKind.ListeningCombo,
                onBeforeFinalCountdown: afterEmergencyBreak
                    ? () => ShowFullModeEmergencyProceduresBeforeCombo(() =>
                    {
                        // The emergency-procedures view had replaced the break view. The same
                        // break view is put back, and its final countdown starts there.
                        ScenePresenter.Content = breakScene!;
                        breakScene!.BeginFinalCountdown();
                    })
                    : null);
            breakView = breakScene;
            ScenePresenter.Content = breakView;
        }

        private void HandleThreeSectionsBreakComplete()
        {
            // A break can finish after its session was cancelled, for example by leaving. Such a
            // break leads back to the menu.
            if (!threeSectionsOrchestrator.IsSessionActive)
            {
                ShowMenuScene();
                return;
            }

            threeSectionsOrchestrator.BeginNextSectionFromBreak();
            
            // Show next section's game scene
            if (threeSectionsOrchestrator.CurrentSectionMode is { } nextSectionMode)
            {
                ShowGameScene(nextSectionMode, threeSectionsOrchestrator.ResolvedTargetEar);
            }
            else
            {
                threeSectionsOrchestrator.CancelSession();
                ShowMenuScene();
            }
        }

        private void HandleFullModeBreakComplete()
        {
            if (!fullModeOrchestrator.IsSessionActive)
            {
                ShowMenuScene();
                return;
            }

            // Cleared after recording so one break is never counted twice.
            if (fullModeBreakStartedAt is { } breakStart)
            {
                fullModeOrchestrator.RecordBreakDuration((DateTime.Now - breakStart).TotalSeconds);
                fullModeBreakStartedAt = null;
            }

            fullModeOrchestrator.BeginNextSectionFromBreak();
            if (fullModeOrchestrator.CurrentSectionMode is { } nextSectionMode)
            {
                ShowFullModeGameScene(nextSectionMode);
            }
            else
            {
                fullModeOrchestrator.CancelSession();
                ShowMenuScene();
            }
        }

        private void ShowFullModeEmergencyProceduresBeforeCombo(Action onContinue)
        {
            fullModeEmergencyProceduresView = new RCEmergencyProceduresView(
                onContinuePressed: onContinue);
            ScenePresenter.Content = fullModeEmergencyProceduresView;
        }

        private void ShowResultScene(RCGameData results)
        {
            resultView = new QuadeLia.Views.Tests.PBM.RCSimulator.RCResultView(
                results,
                navigateBack: () => ShowMenuScene(),
                playAgain: HandlePlayAgain
            );
            ScenePresenter.Content = resultView;
        }

        private void HandlePlayAgain()
        {
            // For Play Again, use the same target ear and mode as last time
            var targetEarToUse = lastResolvedTargetEar ?? GetRandomRCTargetEarFromSettings();

            // The full chain restarts only if the setting is still on. Full mode ignores the mode
            // passed, so Throttle only updates lastStartedMode.
            if (lastStartedFullExamChain && RCSettings.Instance.IsFullTrainingMode)
            {
                HandleStartGame(RCTrainingMode.Throttle, targetEarToUse);
                return;
            }

            // With no earlier game this is the enum's default value.
            var modeToUse = lastStartedMode.GetValueOrDefault();
            HandleStartGame(modeToUse, targetEarToUse);
        }

        // Simulator mode management methods
        private void ApplySimulatorMode()
        {
            if (App.MainWindow is MainWindow w)
            {
                w.EnableSimulatorMode();
            }
        }

        private void RestoreNormalMode()
        {
            // Disable enforced sizing and restore normal resize behavior
            if (App.MainWindow is MainWindow w)
            {
                w.DisableSimulatorMode();

                // Resizing is re-allowed after simulator mode is turned off.
                WindowRestrictions.Shared.AllowResizing = true;
            }
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Inside a full run the window mode is left alone, just as RestoreNormalMode is
            // skipped on unload.
            if (fullRun == null)
            {
                ApplySimulatorMode();
            }
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Unloading abandons everything, and no session survives for a later load.
            analyticsRun?.Cancel();
            threeSectionsOrchestrator.CancelSession();
            fullModeOrchestrator.CancelSession();
            if (fullRun == null)
            {
                RestoreNormalMode();
            }
        }
    }
}
