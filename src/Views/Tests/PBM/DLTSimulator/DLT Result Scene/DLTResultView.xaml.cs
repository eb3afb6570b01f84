#pragma warning disable 1591

using System.Linq;
using System.Threading.Tasks;

namespace QuadeLia.Views.Tests.PBM.DLTSimulator {
    
    
    /// <summary>
    /// DLTResultView
    /// </summary>
    [global::WinRT.WinRTRuntimeClassNameAttribute("Microsoft.UI.Xaml.IUIElementOverrides")]
    public sealed partial class DLTResultView : global::Microsoft.UI.Xaml.Controls.UserControl, global::Microsoft.UI.Xaml.Markup.IComponentConnector {
        
        /// <summary>
        /// Green marks a pass on the score card, and the voice rate and speed cards always use it.
        /// </summary>
        private readonly global::Microsoft.UI.Xaml.Media.SolidColorBrush successBrush = new global::Microsoft.UI.Xaml.Media.SolidColorBrush(global::Windows.UI.Color.FromArgb(255, 75, 241, 0));
        
        private readonly global::Microsoft.UI.Xaml.Media.SolidColorBrush failureBrush = new global::Microsoft.UI.Xaml.Media.SolidColorBrush(global::Windows.UI.Color.FromArgb(255, 201, 22, 0));
        
        /// <summary>
        /// May be null or empty; every method that reads it then returns without doing anything.
        /// </summary>
        private readonly global::System.Collections.Generic.List<QuadeLia.Views.Tests.PBM.DLTSimulator.Models.DLTScoreData> scoreData;
        
        private readonly global::System.Action onNavigateBack;
        
        private readonly global::System.Action onPlayAgain;
        
        private bool isHelpPageVisible = false;

        /// <summary>
        /// Shows the score, starts the entrance animation, then saves. Either callback may be null;
        /// both are invoked with ?. so a null one does nothing.
        /// </summary>
        public DLTResultView(global::System.Collections.Generic.List<QuadeLia.Views.Tests.PBM.DLTSimulator.Models.DLTScoreData> testData, global::System.Action navigateBack, global::System.Action playAgain)
        {
            // Named elements exist only after this, so it must come before ProcessResults sets
            // them.
            this.InitializeComponent();
            
            // Handle keyboard shortcuts
            this.PreviewKeyDown += this.OnResultPreviewKeyDown;
            
            // Must be assigned before ProcessResults and the save start, since both read it.
            scoreData = testData;
            onNavigateBack = navigateBack;
            onPlayAgain = playAgain;
            
            ProcessResults();
            StartEntranceAnimation();
            
            // Save results to database
            _ = SaveResultsToDatabase();
            // Neither task is awaited, so they keep running after the constructor returns. Each
            // catches its own exceptions, so the discarded tasks never end faulted.
            _ = CheckForAppReview();

            System.Diagnostics.Debug.WriteLine($"[DLT] Result view initialized with {scoreData?.Count ?? 0} responses");
        }
        
        private void ProcessResults()
        {
            // With no rows the XAML defaults stay on screen and no sound plays.
            if (scoreData == null || scoreData.Count == 0)
            {
                System.Diagnostics.Debug.WriteLine("[DLT] No score data available");
                return;
            }
            
            // Calculate accuracy
            int totalCorrect = scoreData.Count(s => s.IsCorrect);
            int totalAttempts = scoreData.Count;
            // Example: 17 of 20 correct gives 85.0, shown as "85%". The pass test below uses this
            // unrounded value, not the displayed text.
            double correctPercentage = totalAttempts > 0 ? (totalCorrect * 100.0 / totalAttempts) : 0;
            
            // Get current settings for display
            var settings = QuadeLia.Views.Tests.PBM.DLTSimulator.Models.DLTSettings.Instance;
            // Both texts come from the current shared settings, not from the rows.
            string soundIntervalText = settings.GetVoiceRateString();
            string voiceAudioText = settings.IsSlowSpeed ? "Slow" : "Fast";
            
            // Update percentage display
            CorrectRateValue.Text = $"{correctPercentage:F0}%";
            
            // Color based on passing score
            if (correctPercentage >= settings.MinPassingScore)
            {
                // Pass - Green
                CorrectResponseBorder.BorderBrush = successBrush;
                CorrectTitle1.Foreground = successBrush;
                CorrectTitle2.Foreground = successBrush;
                CorrectTitle3.Foreground = successBrush;
                CorrectRateValue.Foreground = successBrush;
            }
            else
            {
                // Fail - Red
                CorrectResponseBorder.BorderBrush = failureBrush;
                CorrectTitle1.Foreground = failureBrush;
                CorrectTitle2.Foreground = failureBrush;
                CorrectTitle3.Foreground = failureBrush;
                CorrectRateValue.Foreground = failureBrush;
            }
            
            // Update voice rate info
            SoundIntervalValue.Text = soundIntervalText;
            // These cards do not depend on the result, so they are always coloured green.
            SoundIntervalBorder.BorderBrush = successBrush;
            SoundTitle1.Foreground = successBrush;
            SoundTitle2.Foreground = successBrush;
            SoundTitle3.Foreground = successBrush;
            SoundIntervalValue.Foreground = successBrush;
            
            // Update speed info
            VoiceAudioValue.Text = voiceAudioText;
            VoiceAudioBorder.BorderBrush = successBrush;
            VoiceTitle1.Foreground = successBrush;
            VoiceTitle2.Foreground = successBrush;
            VoiceTitle3.Foreground = successBrush;
            VoiceAudioValue.Foreground = successBrush;
            
            // Play sound based on result
            PlayResultSound(correctPercentage);
            
            System.Diagnostics.Debug.WriteLine($"[DLT] Results processed: {totalCorrect}/{totalAttempts} correct ({correctPercentage:F0}%)");
        }
        
        /// <summary>
        /// The percentage is worked out as in ProcessResults, so the stored value matches the one
        /// shown.
        /// </summary>
        private async Task SaveResultsToDatabase()
        {
            try
            {
                if (scoreData == null || scoreData.Count == 0)
                {
                    System.Diagnostics.Debug.WriteLine("[DLT] No data to save");
                    return;
                }
                
                // Calculate percentage
                int totalCorrect = scoreData.Count(s => s.IsCorrect);
                int totalAttempts = scoreData.Count;
                double correctPercentage = totalAttempts > 0 ? (totalCorrect * 100.0 / totalAttempts) : 0;
                
                // Get settings
                var settings = QuadeLia.Views.Tests.PBM.DLTSimulator.Models.DLTSettings.Instance;
                
                // Create service and save
                var dataService = new QuadeLia.Views.Tests.PBM.DLTSimulator.Services.DLTDataService();
                // Saves the rows, the percentage and settings.TimeForGame together as one result.
                bool saved = await dataService.SaveTestResultAsync(
                    scoreData,
                    correctPercentage,
                    settings.TimeForGame
                );
                
                if (saved)
                {
                    System.Diagnostics.Debug.WriteLine("[DLT] Test results saved successfully");
                    // Listeners are told only after a row was written; a failed or skipped save
                    // tells no one.
                    QuadeLia.App.NotifyUserProgressDataChanged();
                }
                else
                {
                    System.Diagnostics.Debug.WriteLine("[DLT] Failed to save test results");
                }
            }
            catch (System.Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[DLT] Error saving results: {ex.Message}");
            }
        }

        /// <summary>
        /// After a pass it only waits 1.5 seconds; on a fail or with no rows it returns at once.
        /// </summary>
        private async Task CheckForAppReview()
        {
            try
            {
                if (scoreData == null || scoreData.Count == 0) return;
                
                int totalCorrect = scoreData.Count(s => s.IsCorrect);
                int totalAttempts = scoreData.Count;
                double correctPercentage = totalAttempts > 0 ? (totalCorrect * 100.0 / totalAttempts) : 0;
                
                var settings = QuadeLia.Views.Tests.PBM.DLTSimulator.Models.DLTSettings.Instance;
                
                if (correctPercentage >= settings.MinPassingScore)
                {
                    await Task.Delay(1500);
                }
            }
            catch (System.Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[DLT] Error checking for review: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Uses the same threshold as the card colours, so sound and colour always agree. Without a
        /// SoundManager instance nothing plays.
        /// </summary>
        private void PlayResultSound(double correctPercentage)
        {
            var soundManager = QuadeLia.Views.Tests.PBM.UAVSimulator.Services.SoundManager.Instance;
            var settings = QuadeLia.Views.Tests.PBM.DLTSimulator.Models.DLTSettings.Instance;
            
            if (correctPercentage >= settings.MinPassingScore)
            {
                soundManager?.PlayCorrect();
            }
            else
            {
                soundManager?.PlayIncorrect();
            }
        }
        
        private void StartEntranceAnimation()
        {
            // A missing or differently typed resource is skipped, so the view still shows without
            // animating.
            if (this.Resources["EntranceAnimation"] is Microsoft.UI.Xaml.Media.Animation.Storyboard storyboard)
            {
                storyboard.Begin();
            }
        }

        /// <summary>
        /// Preview runs before the focused control sees the key. Marking these handled keeps Enter,
        /// Escape, Space and Delete from reaching the control, for example a focused button. Other
        /// keys pass through.
        /// </summary>
        private void OnResultPreviewKeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
        {
            switch (e.Key)
            {
                case Windows.System.VirtualKey.Enter:
                case Windows.System.VirtualKey.Escape:
                case Windows.System.VirtualKey.Space:
                case Windows.System.VirtualKey.Delete:
                    e.Handled = true;
                    break;
            }
        }
        
        /// <summary>
        /// Leaving the screen goes only through the callback given at construction.
        /// </summary>
        private void OnDoneButtonClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            // Play LSK sound
            Views.Tests.PBM.UAVSimulator.Services.SoundManager.Instance?.PlayLSKToggle();
            HandleNavigateBack();
        }
        
        private void OnHelpButtonClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            // Play LSK sound
            Views.Tests.PBM.UAVSimulator.Services.SoundManager.Instance?.PlayLSKToggle();
            // The flag and the overlay's visibility change together so they stay in step.
            isHelpPageVisible = true;
            this.HelpOverlay.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        }
        
        private void OnHelpBackClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            // Play LSK sound
            Views.Tests.PBM.UAVSimulator.Services.SoundManager.Instance?.PlayLSKToggle();
            isHelpPageVisible = false;
            this.HelpOverlay.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        }
        
        private void HandleNavigateBack()
        {
            onNavigateBack?.Invoke();
        }

        private void HandlePlayAgain()
        {
            onPlayAgain?.Invoke();
        }
    }
}

#pragma warning restore 1591
