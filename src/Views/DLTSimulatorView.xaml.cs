/*
 * Hosts the DLT simulator by swapping scenes in ScenePresenter: a menu, a game, and then either a
 * per-round result view or a full-mode results view. Without full access it routes the
 * locked-content attempt, navigates back once loaded and sets up nothing else. Each game start
 * begins a new analytics run and cancels the previous one. The game's completion callback records
 * analytics, then either finishes a full-run leg or shows results. With a full-run context, back
 * navigation and completion are reported to that context, and the window's simulator mode is never
 * toggled.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;
using QuadeLia.Models;
using QuadeLia.Services;
using QuadeLia.Services.Analytics;
using QuadeLia.WindowsAPI;
using QuadeLia.Views.Tests;
using QuadeLia.Views.Tests.PBM.DLTSimulator;
using QuadeLia.Views.Tests.PBM.DLTSimulator.Models;
using PreferredTGTEar = QuadeLia.Views.Tests.PBM.DLTSimulator.Models.PreferredTGTEar;
using QuadeLia.Views.Tests.PBM.DLTSimulator.Services;

namespace QuadeLia.Views
{
    public sealed partial class DLTSimulatorView : UserControl
    {
        private readonly Action? onNavigateBack;
        /// <summary>
        /// Non-null when the simulator runs as one leg of a full run; it changes back handling,
        /// completion reporting and window mode.
        /// </summary>
        private readonly FullRunSimulatorContext? fullRun;
        /// <summary>
        /// Cancelled when a scene or game starts, on back navigation and on unload.
        /// </summary>
        private SimulatorAnalyticsRun? analyticsRun;
        private DLTMenuScene? menuScene;
        private DLTGameView? gameView;
        private DLTResultView? resultView;
        private DLTFullResultsView? fullResultsView;
        /// <summary>
        /// Ear picked in the menu and used by the next game; if it is null, a random preferred ear
        /// is used.
        /// </summary>
        private PreferredTGTEar? pendingSelectedEar;

        public DLTSimulatorView(Action onNavigateBack, FullRunSimulatorContext? fullRun = null)
        {
            InitializeComponent();
            this.onNavigateBack = onNavigateBack;
            this.fullRun = fullRun;
            // Navigation back waits for Loaded, and the early return skips the Loaded and Unloaded
            // handlers and the menu scene.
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

        private void ShowMenuScene()
        {
            analyticsRun?.Cancel();
            menuScene = new DLTMenuScene(HandleBackNavigation, HandleStartGame);
            ScenePresenter.Content = menuScene;
        }

        /// <summary>
        /// In a full run, exit is reported only if the leave dialog confirms, and onNavigateBack is
        /// not called here; otherwise normal window mode is restored before navigating back.
        /// </summary>
        private async void HandleBackNavigation()
        {
            analyticsRun?.Cancel();
            if (fullRun != null)
            {
                if (await FullRunLeaveDialog.ConfirmSimulatorMenuBackAsync(XamlRoot, null, fullRun))
                {
                    fullRun.ReportExit();
                }
                return;
            }

            RestoreNormalMode();
            onNavigateBack?.Invoke();
        }

        /// <summary>
        /// Full-run back from the game reports exit without a confirmation dialog.
        /// </summary>
        private void HandleGameBackNavigation()
        {
            analyticsRun?.Cancel();
            fullRun?.ReportExit();
        }

        private void HandleStartGame(PreferredTGTEar selectedEar)
        {
            // The run's locks are applied before each game starts.
            if (fullRun != null)
                FullRunSimulatorLocks.Apply(fullRun.Code);
            pendingSelectedEar = selectedEar;
            ShowGameScene();
        }

        private void ShowGameScene()
        {
            analyticsRun?.Cancel();
            // Captured at start, so the completion callback reports the duration that was
            // configured when this game began.
            int configuredSeconds = DLTSettings.Instance.TimeForGame;
            // The input label comes from the controller-connected setting at start time.
            SimulatorAnalyticsRun run = SimulatorAnalyticsRun.Start("dlt", DLTSettings.Instance.IsControllerConnectedDLT ? "controller" : "keyboard");
            analyticsRun = run;
            var earForTrial = pendingSelectedEar ?? DLTSettings.Instance.GetRandomPreferredTGTEar();
            // The back action reports exit in a full run and returns to the menu otherwise.
            gameView = new DLTGameView(
                fullRun != null ? HandleGameBackNavigation : ShowMenuScene,
                (data, fullModeData) =>
                {
                    if (fullModeData != null)
                        run.CompleteFullDlt(fullModeData);
                    else
                        run.CompleteDlt(data, configuredSeconds);
                    // A full-run leg with full-mode data is saved and reported without showing
                    // results; every other completion goes to HandleTestComplete.
                    if (fullRun != null && fullModeData != null)
                        _ = CompleteFullRunLegAsync(fullModeData);
                    else
                        HandleTestComplete(data, fullModeData);
                },
                run.SendDltSessionEnd,
                earForTrial);
            // Cleared so a menu choice applies to one game only.
            pendingSelectedEar = null;
            ScenePresenter.Content = gameView;
        }

        private async Task CompleteFullRunLegAsync(DLTFullModeData fullModeData)
        {
            // Uses the full run's attempt id as the session id when it parses as a GUID, so the
            // saved result and the report share the same id, which is reported in uppercase
            // hyphenated form.
            if (fullRun != null && Guid.TryParse(fullRun.AttemptId, out var sessionGuid))
                fullModeData.SessionId = sessionGuid;
            bool saved = await SaveFullModeResultsAsync(fullModeData);

            fullRun?.ReportCompleted(
                fullModeData.SessionId.ToString("D").ToUpperInvariant(),
                saved);
        }

        private void HandleTestComplete(List<DLTScoreData> results, DLTFullModeData? fullModeData)
        {
            if (fullModeData != null)
            {
                // The save runs without being awaited, so the results view shows at once whatever
                // the save outcome.
                _ = SaveFullModeResultsAsync(fullModeData);
                fullResultsView = new DLTFullResultsView(fullModeData, ShowMenuScene);
                ScenePresenter.Content = fullResultsView;
            }
            else
            {
                // The retry action starts a new game with a random preferred ear rather than the
                // menu choice.
                resultView = new DLTResultView(results, ShowMenuScene, () =>
                {
                    HandleStartGame(DLTSettings.Instance.GetRandomPreferredTGTEar());
                });
                ScenePresenter.Content = resultView;
            }
        }

        /// <summary>
        /// Uses a new data service for each save and turns exceptions into false; only a successful
        /// save tells the app that progress data changed.
        /// </summary>
        private async Task<bool> SaveFullModeResultsAsync(DLTFullModeData fullModeData)
        {
            try
            {
                DLTDataService dataService = new DLTDataService();
                bool success = await dataService.SaveFullModeResultAsync(fullModeData);
                if (success)
                {
                    App.NotifyUserProgressDataChanged();
                }
                return success;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void ApplySimulatorMode()
        {
            var window = App.MainWindow;
            window?.EnableSimulatorMode();
        }

        private void RestoreNormalMode()
        {
            var window = App.MainWindow;
            if (window != null)
            {
                window.DisableSimulatorMode();
                // Restoring normal mode also allows the window to be resized again.
                WindowRestrictions.Shared.AllowResizing = true;
            }
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Simulator window mode is set and restored here only outside a full run, while
            // unloading cancels the analytics run in every case.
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
