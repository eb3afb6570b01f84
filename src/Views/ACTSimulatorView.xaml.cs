/*
 * Hosts the attention-control simulator as a WinUI user control that shows one scene at a time
 * (menu, instructions, game, break or result) in a presenter. Starting from the menu creates a run
 * session. Full mode goes through the instructions, and practice first waits for an async lookup
 * of the last practice level. EndRun bumps an integer generation, so callbacks captured by older
 * scenes or by async work become no-ops. Finished or abandoned runs are saved in the background,
 * and their analytics event is completed or cancelled depending on whether the result reached the
 * device.
 */
using System;
using System.Threading.Tasks;
using QuadeLia.Models;
using QuadeLia.Services;
using QuadeLia.Services.Analytics;
using QuadeLia.Services.FullTestSession;
using QuadeLia.Views.Tests;
using QuadeLia.Views.Tests.PBM.ACTSimulator;
using QuadeLia.Views.Tests.PBM.ACTSimulator.Engine;
using QuadeLia.Views.Tests.PBM.ACTSimulator.Models;
using QuadeLia.Views.Tests.PBM.ACTSimulator.Services;
using QuadeLia.Views.Tests.PBM.UAVSimulator.Services;
using QuadeLia.WindowsAPI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace QuadeLia.Views;

public sealed partial class ACTSimulatorView : UserControl
{
    /// <summary>
    /// Simulator type label passed to SimulatorAnalyticsRun.Start for every analytics event this
    /// view opens.
    /// </summary>
    private const string AnalyticsSimType = "attention_control";

    private readonly Action onNavigateBack;
    private readonly FullRunSimulatorContext? fullRun;

    /// <summary>
    /// Session being played. It is null between runs and is cleared by EndRun.
    /// </summary>
    private ACTRunSession? run;
    /// <summary>
    /// Practice session being prepared by PreparePracticeRunAsync. StartPracticeGame awaits it, and
    /// EndRun drops it.
    /// </summary>
    private Task<ACTRunSession?>? pendingPracticeRun;
    private SimulatorAnalyticsRun? analyticsRun;
    /// <summary>
    /// Fresh object whose identity keys the ACTSaving profile lease. It is non-null only while a
    /// lease is open.
    /// </summary>
    private object? profileLease;
    /// <summary>
    /// Counter bumped by every EndRun. Scene callbacks and async continuations compare a captured
    /// copy against it to detect that their run has ended.
    /// </summary>
    private int runGeneration;
    private IACTScene? currentScene;
    /// <summary>
    /// Set on unload so that the next Loaded event rebuilds the menu.
    /// </summary>
    private bool tornDown;

    public ACTSimulatorView(Action onNavigateBack, FullRunSimulatorContext? fullRun = null)
    {
        InitializeComponent();
        this.onNavigateBack = onNavigateBack;
        this.fullRun = fullRun;

        // Without full access, the control attaches neither the OnLoaded nor the OnUnloaded
        // handler and shows no scene. It only navigates back once it is loaded.
        if (!EntitlementService.Instance.HasFullAccess)
        {
            EntitlementService.Instance.RouteLockedContentAttempt();
            Loaded += (_, _) => this.onNavigateBack?.Invoke();
            return;
        }

        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        ShowMenuScene();
    }

    private void Present(IACTScene scene)
    {
        // Tears down the outgoing scene before replacing it, so two scenes are never live at once.
        currentScene?.TearDown();
        currentScene = scene;
        ScenePresenter.Content = scene;
    }

    private void ShowMenuScene()
    {
        // Going to the menu always ends any active run first, which invalidates callbacks from the
        // previous scene.
        EndRun();
        Present(new ACTMenuScene(
            HandleBackNavigation,
            HandleTapToStart,
            StartPracticeGame,
            FrozenActRunProfile.MenuDisplayProfileOrNull(fullRun?.LaunchToken?.FrozenActSnapshot)));
    }

    private async void HandleBackNavigation()
    {
        EndRun();
        if (fullRun is not null)
        {
            // Inside a full test session, leaving needs confirmation. Only a confirmed dialog
            // reports the exit, and the window mode is left to that session.
            if (await FullRunLeaveDialog.ConfirmSimulatorMenuBackAsync(XamlRoot, null, fullRun))
            {
                fullRun.ReportExit();
            }
            return;
        }
        RestoreNormalMode();
        onNavigateBack?.Invoke();
    }

    private void HandleTapToStart(ACTMode mode, ACTEffectiveProfile profile)
    {
        EndRun();
        if (fullRun is not null)
        {
            FullRunSimulatorLocks.Apply(fullRun.Code);
        }
        // Each start opens a new lease with a new object, because EndRun above has closed any
        // earlier one.
        profileLease = new object();
        ACTSaving.BeginProfileLease(profileLease);
        // Captures the signed-in account so later steps can tell whether it changed mid-run.
        var owner = AuthService.Instance.Sessions.Capture();

        if (mode == ACTMode.Full)
        {
            StartRun(FullRunConfigFor(profile), owner);
            ShowInstructions();
        }
        else
        {
            // The resume answer is awaited when the run starts, so the menu stays responsive.
            pendingPracticeRun = PreparePracticeRunAsync(profile, owner, runGeneration,   profile.Source == ACTProfileSource.Test);
        }
    }

    private ACTRunConfig FullRunConfigFor(ACTEffectiveProfile profile)
    {
        var random = ACTRandom.FreshSeed();
        // A frozen snapshot from the full-run launch takes precedence. The profile-based config is
        // used when there is none or it cannot be turned into a config.
        if (fullRun?.LaunchToken?.FrozenActSnapshot is { } frozen &&
            FrozenActRunProfile.TryCreateFullRunConfig(frozen, random, out var config, out _))
        {
            return config;
        }
        return ACTRunConfig.Full(profile, random);
    }

    private async Task<ACTRunSession?> PreparePracticeRunAsync(
        ACTEffectiveProfile profile, AccountSessionTracker.Snapshot owner, int generation, bool testChannel)
    {
        int? lastLevel = null;
        try
        {
            lastLevel = await ACTSaving.LastPracticeHighestLevelAsync(testChannel);
        }
        catch (Exception) { /* treat as no history */ }

        // Checked after the await: if the menu was left or the account changed meanwhile, the task
        // yields null and no session is created.
        if (generation != runGeneration || !AuthService.Instance.Sessions.IsCurrent(owner))
        {
            return null;
        }

        var settings = ACTSettings.Shared;
        var config = ACTRunConfig.Practice(
            settings.ItemTypes, settings.ShowHints, settings.ExplainAnswers,
            settings.PracticeTimeSeconds(profile.Values, testChannel), profile, ACTRandom.FreshSeed(), lastLevel);
        return StartRun(config, owner);
    }

    private ACTRunSession StartRun(
        ACTRunConfig config,
        AccountSessionTracker.Snapshot owner)
    {
        // Stored in the run field and also returned, so StartPracticeGame can confirm the prepared
        // session is still the current one.
        run = new ACTRunSession(config, owner);
        return run;
    }

    /// <summary>
    /// Starts the analytics event the moment a run's questions start — the live test,
    /// not a person first opening the simulator.
    /// </summary>
    private void StartAnalyticsRun()
    {
        // The analyticsRun null check keeps at most one event per run. Runs without an owner uid,
        // or whose profile the sync rules exclude, send nothing.
        if (ACTSyncRules.SendsAnalytics(run?.Config.Profile) && analyticsRun == null && run != null && run.OwnerUid != null)
        {
            analyticsRun = SimulatorAnalyticsRun.Start(
                AnalyticsSimType, "keyboard", ACTRawValues.RawValue(run.Config.Mode), run.Owner);
        }
    }

    private async void StartPracticeGame()
    {
        var generation = runGeneration;
        var pending = pendingPracticeRun;
        ACTRunSession? session = null;
        try
        {
            // A missing task or a failed lookup both leave session null, which sends the player
            // back to the menu.
            session = pending is null ? null : await pending;
        }
        catch (Exception) { /* session stays null: the menu handles it */ }

        if (generation != runGeneration) return;
        // A session that differs from run was replaced by a later start, so it is discarded.
        if (session is null || session != run)
        {
            ShowMenuScene();
            return;
        }
        if (!RunStillOwned()) return;
        StartAnalyticsRun();
        ShowGameScene(startsWithCountdown: false);
    }

    private void ShowInstructions()
    {
        // Captured so that buttons on an instructions screen left behind by an ended run do
        // nothing.
        var generation = runGeneration;
        Present(new ACTInstructionsView(
            onBackPressed: () =>
            {
                if (generation == runGeneration) ShowMenuScene();
            },
            onBegin: () =>
            {
                if (generation == runGeneration) BeginFullAttempt();
            }));
    }

    private void BeginFullAttempt()
    {
        if (!RunStillOwned()) return;
        StartAnalyticsRun();
        ShowGameScene(startsWithCountdown: true);
    }

    private void ShowGameScene(bool startsWithCountdown)
    {
        var generation = runGeneration;
        Present(new ACTGameView(
            run!,
            startsWithCountdown,
            onAttemptOver: phase =>
            {
                if (generation != runGeneration) return;
                // BetweenAttempts means another attempt follows, so a break is shown. Any other
                // phase ends the run.
                if (phase == ACTRunPhase.BetweenAttempts)
                {
                    ShowBreak();
                }
                else
                {
                    FinishRun();
                }
            },
            onLeave: result =>
            {
                if (generation == runGeneration) LeaveRun(result);
            },
            onInterrupted: () =>
            {
                if (generation == runGeneration) ShowMenuScene();
            }));
    }

    private void ShowBreak()
    {
        var generation = runGeneration;
        Present(new ACTBreakView(() =>
        {
            // The owner is rechecked because the account may change during the break.
            if (generation == runGeneration && RunStillOwned())
            {
                ShowGameScene(startsWithCountdown: false);
            }
        }));
    }

    private void FinishRun()
    {
        var endedRun = run;
        var result = endedRun?.Controller.FinishedResult();
        // With no finished result, there is nothing to save and the player returns to the menu.
        if (result == null)
        {
            ShowMenuScene();
            return;
        }

        var analytics = analyticsRun;
        // The event is detached before EndRun, which would otherwise cancel it. The background
        // save decides its fate instead.
        analyticsRun = null;

        // Inside a full test session, a dedicated saver saves and reports the result and no result
        // view is shown.
        if (fullRun is not null)
        {
            _ = SaveAndReportFullRunAsync(endedRun!, result, analytics, fullRun);
            EndRun();
            return;
        }

        _ = SaveThenReportAsync(endedRun!, result, analytics);
        EndRun();
        // EndRun runs before the result view, so the result screen no longer holds an active run.
        Present(new ACTResultView(result, ShowMenuScene));
    }

    private void LeaveRun(ACTRunResult? result)
    {
        var endedRun = run;
        // Leaving without a result saves nothing. EndRun or ShowMenuScene below then cancels any
        // open analytics event.
        if (result is not null && endedRun is not null)
        {
            var analytics = analyticsRun;
            analyticsRun = null;
            _ = SaveThenReportAsync(endedRun, result, analytics);
        }

        if (fullRun is not null)
        {
            EndRun();
            fullRun.ReportExit();
            return;
        }

        ShowMenuScene();
    }

    private static Task SaveAndReportFullRunAsync(
        ACTRunSession session,
        ACTRunResult result,
        SimulatorAnalyticsRun? analytics,
        FullRunSimulatorContext fullRun)
        => ACTFullRunLegSaver.SaveAndReportFullRunAsync(session, result, analytics, fullRun);

    /// <summary>
    /// Saves the result and, once it is stored on the device or the save has ended,
    /// completes or cancels the used analytics event.
    /// </summary>
    private static async Task SaveThenReportAsync(ACTRunSession session, ACTRunResult result, SimulatorAnalyticsRun? analytics)
    {
        var save = session.SaveOnceAsync(result);
        // Continues as soon as the result is stored on the device or the save task finishes,
        // whichever comes first, so a failed save does not block reporting.
        await Task.WhenAny(session.WhenStoredOnDevice, save);
        _ = save.IsFaulted;

        // Analytics completes only if the result reached the device. Otherwise the event is
        // cancelled.
        if (session.StoredOnDevice)
        {
            analytics?.CompleteACT(result);
        }
        else
        {
            analytics?.Cancel();
        }
    }

    /// <summary>
    /// Returns false and falls back to the menu when there is no run or its owner is no longer the
    /// current account.
    /// </summary>
    private bool RunStillOwned()
    {
        if (run is { IsOwnerCurrent: true })
        {
            return true;
        }
        ShowMenuScene();
        return false;
    }

    private void EndRun()
    {
        // Incremented first, so that callbacks fired by the teardown below already see a stale
        // generation.
        runGeneration++;
        pendingPracticeRun = null;
        run?.End();
        run = null;
        if (profileLease != null)
        {
            ACTSaving.EndProfileLease(profileLease);
            profileLease = null;
        }
        analyticsRun?.Cancel();
        analyticsRun = null;
    }

    private void ApplySimulatorMode()
    {
        if (App.MainWindow is { } window)
        {
            window.EnableSimulatorMode();
        }
    }

    private void RestoreNormalMode()
    {
        if (App.MainWindow is { } window)
        {
            window.DisableSimulatorMode();
            // Leaving simulator mode also allows resizing the window again.
            WindowRestrictions.Shared.AllowResizing = true;
        }
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Inside a full test session, simulator mode is left to that session.
        if (fullRun == null) ApplySimulatorMode();

        // Only a *re*-load needs rebuilding: the menu scene is already current on first load.
        if (tornDown)
        {
            tornDown = false;
            ShowMenuScene();
        }
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Marks the view so that a later reload rebuilds the menu. The current scene is torn down
        // here, but its reference is kept.
        tornDown = true;
        EndRun();
        currentScene?.TearDown();
        // Halt whatever SoundManager was playing when the view left.
        SoundManager.Instance.StopAllSounds();
        if (fullRun == null)
        {
            RestoreNormalMode();
        }
    }
}
