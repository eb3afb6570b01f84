using QuadeLia.Models;
using QuadeLia.Services;
using QuadeLia.Views.Tests.PBM.TISimulator;
using QuadeLia.Views.Tests.PBM.TISimulator.Models;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Threading.Tasks;

namespace QuadeLia.Views;

public sealed partial class TIGameView : UserControl
{
  private readonly Action onBackPressed;
  private readonly Action<TIGameResults> onTestComplete;
  private readonly Action<TIFullSessionStats>? onFullRunLeft;
  private TISettings settings;
  private TIMonoGameHost? monoGameHost;
  private bool isInitialized;
  /// <summary>Set when the user confirms leaving — stops MonoGame loads/updates before navigation.</summary>
  private bool isNavigatingBack;
  private System.Threading.CancellationTokenSource? cancellationTokenSource;
  private Task? initializationTask;
  /// <summary>Loaded from encrypted PBM assets via <see cref="PbmEncryptedImageService"/>.</summary>
  private const string LearningModeNextImageSource = "ms-appx:///Assets/PBM Assets/Terrain Identification/UI/ti_simulator_next_question_button.png";
  /// <summary>
  /// Brief window after the quit dialog closes during which back requests are ignored, so a
  /// repeated Back can't re-open the just-closed dialog.
  /// </summary>
  private DateTime suppressBackRequestsUntilUtc = DateTime.MinValue;

    public TIGameView(
      Action onBackPressed,
      Action<TIGameResults> onTestComplete,
      Action<TIFullSessionStats>? onFullRunLeft = null)
    {
        InitializeComponent();
        this.onBackPressed = onBackPressed;
        this.onTestComplete = onTestComplete;
        this.onFullRunLeft = onFullRunLeft;

        // Keep input focus on the game view itself (not nested render/controller hosts).
        IsTabStop = true;

        // Intercept hard-exit and gameplay keys at the view level.
        PreviewKeyDown += OnPreviewKeyDown;

        // Use the TISettings singleton (already loaded with saved settings)
        settings = TISettings.Instance;
        // Outside a full run the rapid-load and test-mode settings are reset to their defaults, so
        // a full run's forced values don't carry into practice sessions.
        if (!settings.IsFullTrainingMode)
        {
            // Outside full runs, force the default rapid-load and test-mode settings.
            settings.ForceRapidLoadDefault();
            settings.ForceTestModeDefault();
        }
        
        // Show RAPID indicator if Rapid Load is on for active simulator lane
        if (TISettings.ActiveShouldUseRapidLoad)
        {
            RapidLoadingIndicator.Visibility = Visibility.Visible;
        }
        
    // Show TEST indicator only when test mode is active for this simulator instance
    if (TISettings.ActiveShouldUseTestMode)
    {
      TestModeIndicator.Visibility = Visibility.Visible;
      TestModeProceedButton.Visibility = Visibility.Visible;
    }
    }



    /// <summary>
    /// Handle Loaded event
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        PbmEncryptedImageService.ApplyEncryptedSources(this);
        LearningModeNextImage.Source = PbmEncryptedImageService.CreateImageSource(LearningModeNextImageSource);
        initializationTask = InitializeGameAsync();
        await initializationTask;
    }

    /// <summary>
    /// Handle Unloaded event
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        CleanupGame();
    }

    /// <summary>
    /// Initialize the game with loading screen
    /// </summary>
    private async Task InitializeGameAsync()
    {
        try
        {
            // This is reused if one already exists. CleanupGame disposes it and sets it to null,
            // so a later call gets a fresh, uncancelled source.
            cancellationTokenSource ??= new System.Threading.CancellationTokenSource();
            var cancellationToken = cancellationTokenSource.Token;

            // Each await can resume after the user has left or Unloaded has run. Every check like
            // this stops the remaining steps from touching a host that has been removed or set to
            // null.
            if (isNavigatingBack || cancellationToken.IsCancellationRequested)
                return;

            // Create MonoGame host
            monoGameHost = new TIMonoGameHost();

            if (isNavigatingBack || cancellationToken.IsCancellationRequested)
                return;

            // Wire up event handlers
            monoGameHost.OnBackPressed = HandleBackPressed;
            monoGameHost.OnTestComplete = HandleTITestComplete;
            monoGameHost.OnLoadingProgress = HandleLoadingProgress;
            monoGameHost.OnTimerUpdated = HandleTimerUpdated;
            monoGameHost.OnReactionTimeUpdated = HandleReactionTimeUpdated;
            monoGameHost.OnLearningModeButtonUpdated = HandleLearningModeButtonUpdated;

            // Add to game container
            GameContainer.Children.Insert(0, monoGameHost);

            // Delay to allow MonoGame to initialize properly
            await Task.Delay(100, cancellationToken);

            // This check runs after a cancellable delay: Task.Delay throws on cancellation, but
            // isNavigatingBack can be set without a cancel when CleanupGame runs first.
            if (isNavigatingBack || cancellationToken.IsCancellationRequested)
                return;

            // Initialize the game
            await monoGameHost.InitializeAsync(settings, cancellationToken);

            if (isNavigatingBack || cancellationToken.IsCancellationRequested)
                return;

            // Wait a moment to enforce minimum display time (500ms for quality visual polish)
            await Task.Delay(500, cancellationToken);

            if (isNavigatingBack || cancellationToken.IsCancellationRequested)
                return;

            // Hide loading overlay
            LoadingOverlay.Visibility = Visibility.Collapsed;

            // Until this is set, the Proceed and Next buttons ignore clicks, so a click during
            // loading never reaches a host that is still initializing.
            isInitialized = true;
        }
        catch (OperationCanceledException)
        {
            // User navigated away - this is expected, silently clean up
        }
        catch (Exception ex)
        {
            // Errors raised after the user chose to leave are dropped. Navigation is already under
            // way, and showing the error UI would draw over a view that is going away.
            if (isNavigatingBack)
                return;

            // In a full run, report the interrupted session before showing the error.
            if (settings.IsFullTrainingMode)
            {
                try
                {
                    var progressScene = monoGameHost?.GameScene;
                    // If the host or scene was never created, an empty stats object is sent, so
                    // the caller still gets a report for the interrupted run.
                    TIFullSessionStats progressPayload = progressScene != null
                      ? progressScene.CaptureSessionEndStats()
                      : new TIFullSessionStats();
                    progressPayload.EndReason = "interrupted";
                    onFullRunLeft?.Invoke(progressPayload);
                }
                catch (Exception)
                {
                    // Best-effort.
                }
            }

            // Show error message
            LoadingOverlay.Visibility = Visibility.Visible;
            // The loading overlay's first child is the StackPanel declared in XAML. Clearing it
            // removes the progress ring and the RAPID and TEST indicators, so they can't stay
            // visible next to the error.
            var stackPanel = LoadingOverlay.Children[0] as StackPanel;
            if (stackPanel != null)
            {
                stackPanel.Children.Clear();
                stackPanel.Children.Add(new TextBlock
                {
                    Text = "Failed to initialize game",
                    FontSize = 18,
                    Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Red),
                    HorizontalAlignment = HorizontalAlignment.Center
                });
                
                var backButton = new Button
                {
                    Content = "Back to Menu",
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Microsoft.UI.Xaml.Thickness(0, 20, 0, 0)
                };
                // The back button goes through the confirmation dialog, so the full-run leave
                // wording and its stats report apply here too.
                backButton.Click += (s, e) => HandleBackPressed();
                stackPanel.Children.Add(backButton);
            }
        }
    }

    /// <summary>
    /// Handle timer updated from game
    /// </summary>
    private void HandleTimerUpdated(int secondsRemaining, bool shouldShow)
    {
        // The game raises these callbacks outside the UI thread, so each update is queued to the
        // dispatcher. The null checks guard against the queued work running after the view has
        // been torn down.
        DispatcherQueue.TryEnqueue(() =>
        {
            if (TimerTextOverlay == null || TimerOverlayContainer == null)
                return;
            
            TimerTextOverlay.Text = secondsRemaining.ToString();
            TimerOverlayContainer.Visibility = shouldShow ? Visibility.Visible : Visibility.Collapsed;
        });
    }

    /// <summary>
    /// Handle reaction time updated from game
    /// </summary>
    private void HandleReactionTimeUpdated(float reactionTime, bool shouldShow)
    {
        DispatcherQueue.TryEnqueue(() =>
        {
            if (ReactionTimeTextOverlay == null || ReactionTimeOverlayContainer == null)
                return;
            
            string displayText;
            // F1 shows one decimal place, for example 0.4567 is shown as 0.5.
            displayText = $"Reaction\nTime (s)\n{reactionTime:F1}";
            ReactionTimeTextOverlay.Text = displayText;
            ReactionTimeOverlayContainer.Visibility = shouldShow ? Visibility.Visible : Visibility.Collapsed;
        });
    }

    /// <summary>
    /// Handle Learning Mode button visibility update from game
    /// </summary>
    private void HandleLearningModeButtonUpdated(bool shouldShow)
    {
        DispatcherQueue.TryEnqueue(() =>
        {
            if (LearningModeNextButton == null)
                return;
            
            LearningModeNextButton.Visibility = shouldShow ? Visibility.Visible : Visibility.Collapsed;
        });
    }

    /// <summary>
    /// Handle loading progress updates
    /// </summary>
    private void HandleLoadingProgress(string progressText)
    {
        DispatcherQueue.TryEnqueue(() =>
        {
            // Progress text is ignored once the overlay is hidden, so a late message can't change
            // the error text or a hidden label.
            if (LoadingText != null && LoadingOverlay.Visibility == Visibility.Visible)
            {
                LoadingText.Text = progressText;
            }
        });
    }

    /// <summary>
    /// Handle back button pressed - show confirmation dialog
    /// </summary>
    private void HandleBackPressed()
    {
        ShowQuitConfirmationDialog();
    }

  private void OnPreviewKeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
  {
    // Marking the key handled stops it from bubbling to parent pages, which may treat Escape,
    // Enter or Back as navigation during a test.
    if (ShouldBlockSimulatorKey(e.Key))
    {
      e.Handled = true;
    }
  }

  /// <summary>
  /// True for keys the simulator must NOT let bubble up to its parent.
  /// </summary>
  private static bool ShouldBlockSimulatorKey(Windows.System.VirtualKey key) => key switch
  {
    Windows.System.VirtualKey.Escape        => true,
    Windows.System.VirtualKey.Enter         => true,
    Windows.System.VirtualKey.Space         => true,
    Windows.System.VirtualKey.Back          => true,
    Windows.System.VirtualKey.Delete        => true,
    _ => IsPointerOnlyGameplayKey(key)
  };

  /// <summary>
  /// Digits on both the top row and the number pad, plus Q, W and T, are blocked. Answers can only
  /// be given with the pointer.
  /// </summary>
  private static bool IsPointerOnlyGameplayKey(Windows.System.VirtualKey key) =>
    key is >= Windows.System.VirtualKey.Number0 and <= Windows.System.VirtualKey.Number9
      or >= Windows.System.VirtualKey.NumberPad0 and <= Windows.System.VirtualKey.NumberPad9
      or Windows.System.VirtualKey.Q
      or Windows.System.VirtualKey.W
      or Windows.System.VirtualKey.T;

    /// <summary>
    /// Handle back button click from UI - show confirmation dialog
    /// </summary>
    private void OnBackClick(object sender, RoutedEventArgs e)
    {
        ShowQuitConfirmationDialog();
    }

    private void OnBackRequested(object sender, RoutedEventArgs e)
    {
        HandleBackPressed();
    }

    /// <summary>
    /// Show the quit confirmation dialog and pause the game timer
    /// </summary>
    private void ShowQuitConfirmationDialog()
    {
    if (isNavigatingBack)
      return;

    // This ignores back requests for 180 ms after the dialog closes. One Back keypress that both
    // dismisses the dialog and reaches here then can't reopen it at once.
    if (DateTime.UtcNow < suppressBackRequestsUntilUtc)
      return;

        // In a full run, show the full-run leave wording and pause the question clock while the
        // dialog is open.
        if (settings.IsFullTrainingMode)
        {
          var mainScene = monoGameHost?.GameScene;
          // While the final result is being committed, leaving is refused, so the session can't be
          // reported both as complete and as left.
          if (mainScene != null && mainScene.IsCommittingFinal)
            return;

          ApplyFullLeaveDialogContent();
          // This pauses the question clock only while the dialog is open.
          // HideQuitConfirmationDialog clears the flag on every close path.
          if (mainScene != null)
            mainScene.IsPausedForLeavePrompt = true;
        }

        QuitDialogOverlay.Visibility = Visibility.Visible;

  }
    private void ApplyFullLeaveDialogContent()
    {
        if (FullTestV2RunLeg.IsLockedFullTestLegActive())
        {
            var fullRunManager = FullASTBManager.Instance;
            var legPlanCode = FullTestV2ExitCopy.ResolveLegPlanCode(
                fullRunManager.CurrentPlanCode,
                null);
            QuitDialogTitle.Text = "Leave this run?";
            QuitDialogMessage.Text = fullRunManager
              .FullTestSimulatorInProgressLeaveMessageForPlanCode(legPlanCode);
        }
        else
        {
            QuitDialogTitle.Text = "Leave this Run?";
            QuitDialogMessage.Text = "This run is lost. Nothing is saved until question 20 finishes.";
        }

        QuitDialogAcceptButton.Content = "LEAVE";
        QuitDialogAcceptButton.Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(
          Windows.UI.Color.FromArgb(255, 201, 22, 0));
        QuitDialogCancelButton.Content = "KEEP GOING";
        QuitDialogCancelButton.Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(
          Windows.UI.Color.FromArgb(255, 60, 60, 60));
    }

    /// <summary>
    /// Hide the quit confirmation dialog and resume the game timer
    /// </summary>
    private void HideQuitConfirmationDialog()
    {
        QuitDialogOverlay.Visibility = Visibility.Collapsed;

        // This clears the pause flag set when the dialog was shown. If it were left set, the
        // question clock would stay frozen after KEEP GOING.
        if (settings.IsFullTrainingMode)
        {
          var mainScene = monoGameHost?.GameScene;
          if (mainScene != null)
            mainScene.IsPausedForLeavePrompt = false;
        }

        // Arm the brief back-request cooldown (see suppressBackRequestsUntilUtc).
        suppressBackRequestsUntilUtc = DateTime.UtcNow.AddMilliseconds(180);

        // Route focus back to the simulator.
        monoGameHost?.Focus(FocusState.Programmatic);
    }

    /// <summary>
    /// Confirm quit and navigate back to menu (used in practice mode and failed-test back navigation)
    /// </summary>
    private void ConfirmQuitAndNavigateBack()
    {
        HideQuitConfirmationDialog();
        _ = NavigateBackToMenuAsync();
    }

    private void OnQuitDialogAcceptClick(object sender, RoutedEventArgs e)
    {
        if (settings.IsFullTrainingMode)
        {
            ConfirmLeaveFullRun();
            return;
        }
        ConfirmQuitAndNavigateBack();
    }

    /// <summary>
    /// Leaving the full run: capture the session stats and hand them to the caller before navigating
    /// away, since the host is disposed on the way out.
    /// </summary>
    private void ConfirmLeaveFullRun()
    {
        // The stats are captured before NavigateBackToMenuAsync, because its CleanupGame sets
        // monoGameHost to null and the scene could no longer be reached.
        HideQuitConfirmationDialog();

        try
        {
            var scene = monoGameHost?.GameScene;
            TIFullSessionStats payload = scene != null
              ? scene.CaptureSessionEndStats()
              : new TIFullSessionStats();
            // Any exception from the capture or the caller is swallowed, so leaving still
            // navigates away.
            onFullRunLeft?.Invoke(payload);
        }
        catch (Exception)
        {
            // Leaving should still work if the capture or the store write hits an edge case.
        }

        _ = NavigateBackToMenuAsync();
    }

    /// <summary>
    /// Handle quit dialog cancel button click (keep playing)
    /// </summary>
    private void OnQuitDialogCancelClick(object sender, RoutedEventArgs e)
    {
        HideQuitConfirmationDialog();
    }

    /// <summary>
    /// Navigate back to menu with proper cleanup
    /// </summary>
    private async Task NavigateBackToMenuAsync()
    {
      // A second confirm, or a back press during teardown, returns here, so cleanup and
      // onBackPressed run at most once per navigation.
      if (isNavigatingBack)
        return;

       try
       {
        // Mark navigation BEFORE cancelling so the catch block in InitializeGameAsync
        // sees isNavigatingBack=true and doesn't show the error UI.
        isNavigatingBack = true;
        // Setting this flag before cancelling lets the catch in InitializeGameAsync see it already
        // set, so it returns quietly instead of showing the error UI or reporting an interrupted
        // session.
        cancellationTokenSource?.Cancel();

        // Wait up to 500ms for initialization to unwind before cleanup.
        if (initializationTask != null && !initializationTask.IsCompleted)
        {
          try
          {
            // The timeout token only ends the delay task, never the initialization itself. If
            // initialization runs past 500 ms, cleanup goes ahead while it is still pending, and
            // its later checks of isNavigatingBack and the cancelled token stop it from touching
            // the view.
            using var timeoutCts = new System.Threading.CancellationTokenSource(
              TimeSpan.FromMilliseconds(500));
            var completed = await Task.WhenAny(
              initializationTask,
              Task.Delay(System.Threading.Timeout.Infinite, timeoutCts.Token));
            if (completed == initializationTask)
            {
              // Awaiting the finished task again surfaces its exception, if any. Cancellation is
              // expected here; any other exception falls to the outer catch, which still runs
              // cleanup and navigation.
              try { await initializationTask; }
              catch (OperationCanceledException) { }
            }
          }
          catch (Exception)
          {
            // Timeout or other issue — proceed with cleanup anyway.
          }
        }

        // Clean up MonoGame resources
        CleanupGame();

        // Navigate back
        onBackPressed?.Invoke();
       }
       catch (Exception)
       {
        // If cleanup fails, still navigate back
        onBackPressed?.Invoke();
       }
    }

    /// <summary>
    /// Handle test completion - show results view
    /// </summary>
    private void HandleTITestComplete(TIGameResults results)
    {
        // Clean up the game, then navigate to results
        CleanupGame();
        onTestComplete?.Invoke(results);
    }

    /// <summary>
    /// Handle test mode proceed button click - proceeds to the next question
    /// </summary>
    private void OnTestModeProceedClick(object sender, RoutedEventArgs e)
    {
        if (monoGameHost != null && isInitialized)
        {
            monoGameHost.ProceedToNextQuestion();
        }
    }

    /// <summary>
    /// Handle Learning Mode Next button click - proceeds to the next question
    /// </summary>
    private void OnLearningModeNextClick(object sender, RoutedEventArgs e)
    {
        // The button is hidden before advancing, so a double click can't skip two questions. The
        // game shows it again through HandleLearningModeButtonUpdated.
        LearningModeNextButton.Visibility = Visibility.Collapsed;
        if (monoGameHost != null && isInitialized)
        {
            monoGameHost.ProceedToNextQuestion();
        }
    }

    /// <summary>
    /// Clean up game resources
    /// </summary>
    private void CleanupGame()
    {
        try
        {
            // Prevent re-initialization while tearing down
            isNavigatingBack = true;

            // Cancel any in-progress initialization
            cancellationTokenSource?.Cancel();
            // The source is disposed and set to null, so InitializeGameAsync never sees a disposed
            // source again and NavigateBackToMenuAsync skips its wait.
            cancellationTokenSource?.Dispose();
            cancellationTokenSource = null;
            initializationTask = null;

            // This removes the host from the visual tree and drops the reference. Code in this
            // view never disposes the host.
            if (monoGameHost != null)
            {
                // Remove from parent
                GameContainer.Children.Remove(monoGameHost);

                monoGameHost = null;
            }

            isInitialized = false;
        }
        catch (Exception)
        {
            // Cleanup failed
        }
    }
}
