/*
 * Hosts the TI simulator by swapping freshly built menu, game and result scenes into
 * ScenePresenter, each scene given callbacks back into this control. Without full access, the
 * constructor reports the locked attempt and navigates back on load instead of building anything.
 * A full-run context, when present, changes the routing in three ways: game completion saves and
 * reports to the context instead of showing the result scene, back actions report exit, and window
 * simulator mode is not toggled on load or unload. One analytics run is tracked at a time.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using System;
using System.Threading.Tasks;
using QuadeLia.Views.Tests.PBM.TISimulator.Models;
using QuadeLia.Views.Tests.PBM.TISimulator.Services;
using QuadeLia.Services;
using QuadeLia.Services.Analytics;
using QuadeLia.Views.Tests;
using QuadeLia.Models;
using QuadeLia.WindowsAPI;

namespace QuadeLia.Views
{
    /// <summary>
    /// Host for the TI (Target Identification) simulator.
    /// The menu, game, and result screens are layered inside UserControls and shown
    /// based on selections made by the user.
    /// </summary>
    public sealed partial class TISimulatorView : UserControl
    {
        private readonly Action? onNavigateBack;
        private readonly FullRunSimulatorContext? fullRun;
        /// <summary>
        /// Holds the run started by the latest game scene; cancelled before a new menu or game
        /// scene, on back navigation, and on unload.
        /// </summary>
        private SimulatorAnalyticsRun? analyticsRun;
        private TIMenuScene? menuScene;
        private TIGameView? gameView;
        private TIResultView? resultView;

        public TISimulatorView(Action? onNavigateBack, FullRunSimulatorContext? fullRun = null)
        {
            this.InitializeComponent();
            this.onNavigateBack = onNavigateBack;
            this.fullRun = fullRun;
            // Locked users get no Loaded/Unloaded handlers and no scene; the back callback runs
            // when the control loads rather than during construction.
            if (!EntitlementService.Instance.HasFullAccess)
            {
                EntitlementService.Instance.RouteLockedContentAttempt();
                Loaded += (_, _) => onNavigateBack?.Invoke();
                return;
            }
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
            ShowMenuScene();
        }

        private void ShowMenuScene()
        {
            analyticsRun?.Cancel();
            menuScene = new TIMenuScene(
                onBackPressed: HandleBackNavigation,
                onStartGame: HandleStartGame
            );
            ScenePresenter.Content = menuScene;
        }

        /// <summary>
        /// With a full run, leaving goes through a confirmation dialog and only a confirmed leave
        /// reports exit; this control then neither restores normal mode nor navigates back itself.
        /// Standalone, the window leaves simulator mode before the back callback runs.
        /// </summary>
        private async void HandleBackNavigation()
        {
            analyticsRun?.Cancel();
            if (fullRun != null)
            {
                bool confirmed = await FullRunLeaveDialog.ConfirmSimulatorMenuBackAsync(
                    XamlRoot,
                    null,
                    fullRun);
                if (confirmed)
                    fullRun.ReportExit();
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
            // Locks keyed by the run's code are applied before the game scene is built.
            if (fullRun != null)
                FullRunSimulatorLocks.Apply(fullRun.Code);
            ShowGameScene();
        }

        private void ShowGameScene()
        {
            analyticsRun?.Cancel();
            var settings = TISettings.Instance;
            // The mode is read from the shared settings when the game starts, so full training
            // mode gives "full" and anything else "practice".
            string mode = settings.IsFullTrainingMode ? "full" : "practice";
            var run = SimulatorAnalyticsRun.Start(
                "terrain_id",
                "pointer",
                mode);
            analyticsRun = run;

            // In a full run, back from the game reports exit; otherwise it returns to the menu,
            // which also cancels this run.
            gameView = new TIGameView(
                onBackPressed: fullRun != null ? HandleGameBackNavigation : () => ShowMenuScene(),
                onTestComplete: (data) =>
                {
                    // Full training runs send a session-end event marked "completed" before
                    // terrain completion is recorded, in both standalone and full-run use.
                    if (data.IsFullTrainingRun)
                        run.SendTiFullSessionEnd(TIFullSessionStats.FromResults(data), "completed");
                    run.CompleteTerrain(data, null);
                    if (fullRun != null)
                        _ = CompleteFullRunLegAsync(data);
                    else
                        this.HandleTestComplete(data);
                },
                onFullRunLeft: stats =>
                {
                    // Null stats fall back to "user_exit_to_menu" as the end reason.
                    run.SendTiFullSessionEnd(stats, stats?.EndReason ?? "user_exit_to_menu");
                });
            ScenePresenter.Content = gameView;
        }

        /// <summary>
        /// A false save result or an exception leaves saved false, and the run is then reported
        /// completed with an empty attempt id; progress listeners are notified only after a
        /// successful save.
        /// </summary>
        private async Task CompleteFullRunLegAsync(TIGameResults gameResults)
        {
            bool saved = false;
            try
            {
                var dataService = new TIDataService();
                saved = await dataService.SaveTestResultAsync(gameResults, fullRun?.AttemptId);
                if (saved)
                    App.NotifyUserProgressDataChanged();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"TI result save failed: {ex}");
            }

            fullRun?.ReportCompleted(saved ? fullRun.AttemptId : string.Empty, saved);
        }

        private void HandleTestComplete(TIGameResults gameResults)
        {
            try
            {
                // Null results are ignored, leaving the game scene on screen.
                if (gameResults == null)
                    return;

                ShowResultScene(gameResults);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"TI result handling failed: {ex}");
            }
        }

        private void ShowResultScene(TIGameResults gameResults)
        {
            try
            {
                // The result view's callback returns to the menu, which cancels the finished
                // analytics run.
                resultView = new TIResultView(gameResults, () => ShowMenuScene());
                ScenePresenter.Content = resultView;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"TI result scene failed: {ex}");
            }
        }

        private void HandlePlayAgain()
        {
            ShowGameScene();
        }

        private void ApplySimulatorMode()
        {
            MainWindow? mainWindow = App.MainWindow;
            mainWindow?.EnableSimulatorMode();
        }

        private void RestoreNormalMode()
        {
            MainWindow? mainWindow = App.MainWindow;
            // Resizing is re-allowed only when a main window exists.
            if (mainWindow != null)
            {
                mainWindow.DisableSimulatorMode();
                WindowRestrictions.Shared.AllowResizing = true;
            }
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Simulator mode is switched on here only for standalone use; a full run leaves the
            // window mode untouched.
            if (fullRun == null)
                ApplySimulatorMode();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            analyticsRun?.Cancel();
            if (fullRun == null)
                RestoreNormalMode();
        }
    }

}
