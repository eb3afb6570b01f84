/*
 * Hosts the UAV simulator by swapping three scenes in one presenter: a menu, a game and a results
 * view, each built fresh and wired to callbacks that move to the next scene. The flow has two
 * modes. On its own, it puts the main window into simulator mode while loaded and restores it on
 * back or unload. Inside a full-run session, it reports exits and completions to that session,
 * saves results and skips the results scene. Each game scene starts a new analytics run, and scene
 * changes and unload cancel the current one. Users without full access are sent back as soon as
 * the view loads.
 */
using QuadeLia.Services;
using QuadeLia.Services.Analytics;
using QuadeLia.Views.Tests;
using QuadeLia.Views.Tests.PBM.UAVSimulator;
using QuadeLia.Views.Tests.PBM.UAVSimulator.Models;
using QuadeLia.Views.Tests.PBM.UAVSimulator.Services;
using QuadeLia.WindowsAPI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace QuadeLia.Views;

public sealed partial class UAVSimulatorView : UserControl
{
    private readonly Action onNavigateBack;
    private readonly QuadeLia.Models.FullRunSimulatorContext? fullRun;
    private SimulatorAnalyticsRun? analyticsRun;

    private UAVMenuScene? menuScene;
    private UAVGameView? gameView;
    private UAVResultView? resultView;

    public UAVSimulatorView(Action onNavigateBack, QuadeLia.Models.FullRunSimulatorContext? fullRun = null)
    {
        this.InitializeComponent();
        this.onNavigateBack = onNavigateBack;
        this.fullRun = fullRun;

        // Without full access, none of the scenes or Loaded/Unloaded handlers are set up; the
        // empty view only navigates back once it loads.
        if (!EntitlementService.Instance.HasFullAccess)
        {
            EntitlementService.Instance.RouteLockedContentAttempt();
            Loaded += (_, __) => onNavigateBack?.Invoke();
            return;
        }

        Loaded += OnLoaded;
        Unloaded += OnUnloaded;

        ShowMenuScene();
    }

    private void ShowMenuScene()
    {
        analyticsRun?.Cancel();
        menuScene = new UAVMenuScene(
            onBackPressed: HandleBackNavigation,
            onStartGame: HandleStartGame
        );
        ScenePresenter.Content = menuScene;

    }

    /// <summary>
    /// In a full run, leaving the menu needs confirmation and is reported to the session rather
    /// than navigating back. Window mode is not touched here because it was never changed in that
    /// mode.
    /// </summary>
    private async void HandleBackNavigation()
    {
        analyticsRun?.Cancel();
        if (fullRun is { } run)
        {
            var confirmed = await FullRunLeaveDialog.ConfirmUavSimulatorMenuBackAsync(XamlRoot, run);
            if (confirmed)
            {
                run.ReportExit();
            }

            return;
        }

        RestoreNormalMode();
        onNavigateBack?.Invoke();
    }

    private void HandleGameBackNavigation()
    {
        analyticsRun?.Cancel();
        fullRun?.ReportExit();
    }

    private void HandleStartGame()
    {
        if (fullRun is { } run)
        {
            // The full run's locks are applied from its code before the game scene is built.
            FullRunSimulatorLocks.Apply(run.Code);
        }

        ShowGameScene();
    }

    private void ShowGameScene()
    {
        analyticsRun?.Cancel();
        // Each play gets its own analytics run. The completion lambda captures this local run, so
        // results are recorded against the run that was played even if the field changes later.
        var run = SimulatorAnalyticsRun.Start("uav", "keyboard");
        analyticsRun = run;
        gameView = new UAVGameView(
            fullRun is not null ? HandleGameBackNavigation : ShowMenuScene,
            onTestComplete: data =>
                {
                    run.CompleteUav(data);
                    if (fullRun is { } session)
                    {
                        _ = CompleteFullRunLegAsync(data);
                    }
                    else
                    {
                        HandleTestComplete(data);
                    }
                }
        );
        ScenePresenter.Content = gameView;

    }

    /// <summary>
    /// Saves the leg and reports to the session whether or not saving worked. For example,
    /// AttemptId "ab12" is reported as "AB12" with true, while a failed or throwing save reports an
    /// empty id with false.
    /// </summary>
    private async Task CompleteFullRunLegAsync(List<TargetData> data)
    {
        var saved = false;
        var testSessionId = string.Empty;
        try
        {
            var resultModel = UAVTestResult.CreateFromTargetData(data);
            testSessionId = resultModel.TestSessionId.ToString();

            var dataService = new UAVDataService();
            saved = await dataService.SaveTestResultAsync(resultModel, data, fullRun?.AttemptId);

            if (saved)
            {
                // Other views are told that progress data changed only after a save succeeds.
                App.NotifyUserProgressDataChanged();
            }
        }
        catch (Exception)
        {
        }

        fullRun?.ReportCompleted(saved ? fullRun.AttemptId.ToUpperInvariant() : string.Empty, saved);
    }

    /// <summary>
    /// A null or empty target list shows no results scene, so the game view stays on screen.
    /// </summary>
    private void HandleTestComplete(List<TargetData> targetData)
    {
        try
        {
            if (targetData == null)
            {
                return;
            }

            if (targetData.Count == 0)
            {
                return;
            }

            ShowResultScene(targetData);
        }
        catch (Exception)
        {
        }
    }

    private void ShowResultScene(List<TargetData> targetData)
    {
        try
        {
            resultView = new UAVResultView(
                targetData: targetData,
                onResultsBackClick: ShowMenuScene,
                onPlayAgainClick: HandlePlayAgain
            );
            ScenePresenter.Content = resultView;
        }
        catch (Exception)
        {
        }
    }

    private void HandlePlayAgain()
    {
        ShowGameScene();
    }

    private void ApplySimulatorMode()
    {
        var mainWindow = App.MainWindow;
        mainWindow?.EnableSimulatorMode();
    }

    private void RestoreNormalMode()
    {
        var mainWindow = App.MainWindow;
        if (mainWindow != null)
        {
            mainWindow.DisableSimulatorMode();
            // Resizing is allowed again here as well as leaving simulator mode. Both happen only
            // when a main window exists.
            WindowRestrictions.Shared.AllowResizing = true;
        }
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Simulator window mode is applied only outside a full run, and OnUnloaded restores it
        // under the same condition.
        if (fullRun is null)
        {
            ApplySimulatorMode();
        }
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        analyticsRun?.Cancel();
        if (fullRun is null)
        {
            RestoreNormalMode();
        }
    }
}
