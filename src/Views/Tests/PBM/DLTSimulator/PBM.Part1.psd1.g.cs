#pragma warning disable 1591

using System.Linq;
using System.Threading.Tasks;

namespace QuadeLia.Views.Tests.PBM.DLTSimulator {
    
    
    /// <summary>
    /// DLTResultView
    /// </summary>
    [global::WinRT.WinRTRuntimeClassNameAttribute("Microsoft.UI.Xaml.IUIElementOverrides")]
    public sealed class DLTResultView : global::Microsoft.UI.Xaml.Controls.UserControl, global::Microsoft.UI.Xaml.Markup.IComponentConnector {
        
        private readonly global::Microsoft.UI.Xaml.Media.SolidColorBrush successBrush = new global::Microsoft.UI.Xaml.Media.SolidColorBrush(global::Windows.UI.Color.FromArgb(255, 75, 241, 0));
        
        private readonly global::Microsoft.UI.Xaml.Media.SolidColorBrush failureBrush = new global::Microsoft.UI.Xaml.Media.SolidColorBrush(global::Windows.UI.Color.FromArgb(255, 201, 22, 0));
        
        private readonly global::System.Collections.Generic.List<QuadeLia.Views.Tests.PBM.DLTSimulator.Models.DLTScoreData> scoreData;
        
        private readonly global::System.Action onNavigateBack;
        
        private readonly global::System.Action onPlayAgain;
        
        private bool isHelpPageVisible = false;

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2607")]
        private global::Microsoft.UI.Xaml.Controls.Grid RootGrid;

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2607")]
        private global::Microsoft.UI.Xaml.Controls.Grid HelpOverlay;

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2607")]
        private global::Microsoft.UI.Xaml.Controls.Button DoneButton;

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2607")]
        private global::Microsoft.UI.Xaml.Controls.Border CorrectResponseBorder;

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2607")]
        private global::Microsoft.UI.Xaml.Controls.Border SoundIntervalBorder;

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2607")]
        private global::Microsoft.UI.Xaml.Controls.Border VoiceAudioBorder;

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2607")]
        private global::Microsoft.UI.Xaml.Controls.TextBlock VoiceTitle1;

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2607")]
        private global::Microsoft.UI.Xaml.Controls.TextBlock VoiceTitle2;

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2607")]
        private global::Microsoft.UI.Xaml.Controls.TextBlock VoiceTitle3;

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2607")]
        private global::Microsoft.UI.Xaml.Controls.TextBlock VoiceAudioValue;

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2607")]
        private global::Microsoft.UI.Xaml.Controls.TextBlock SoundTitle1;

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2607")]
        private global::Microsoft.UI.Xaml.Controls.TextBlock SoundTitle2;

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2607")]
        private global::Microsoft.UI.Xaml.Controls.TextBlock SoundTitle3;

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2607")]
        private global::Microsoft.UI.Xaml.Controls.TextBlock SoundIntervalValue;

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2607")]
        private global::Microsoft.UI.Xaml.Controls.TextBlock CorrectTitle1;

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2607")]
        private global::Microsoft.UI.Xaml.Controls.TextBlock CorrectTitle2;

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2607")]
        private global::Microsoft.UI.Xaml.Controls.TextBlock CorrectTitle3;

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2607")]
        private global::Microsoft.UI.Xaml.Controls.TextBlock CorrectRateValue;

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2607")]
        private global::Microsoft.UI.Xaml.Controls.Button HelpBackButton;

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2607")]
        private global::Microsoft.UI.Xaml.Controls.TextBlock HelpContentText;

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2607")]
        private bool _contentLoaded;

        public DLTResultView(global::System.Collections.Generic.List<QuadeLia.Views.Tests.PBM.DLTSimulator.Models.DLTScoreData> testData, global::System.Action navigateBack, global::System.Action playAgain)
        {
            this.InitializeComponent();
            
            // Handle keyboard shortcuts
            this.PreviewKeyDown += this.OnResultPreviewKeyDown;
            
            scoreData = testData;
            onNavigateBack = navigateBack;
            onPlayAgain = playAgain;
            
            ProcessResults();
            StartEntranceAnimation();
            
            // Save results to database
            _ = SaveResultsToDatabase();
            _ = CheckForAppReview();

            System.Diagnostics.Debug.WriteLine($"[DLT] Result view initialized with {scoreData?.Count ?? 0} responses");
        }
        
        private void ProcessResults()
        {
            if (scoreData == null || scoreData.Count == 0)
            {
                System.Diagnostics.Debug.WriteLine("[DLT] No score data available");
                return;
            }
            
            // Calculate accuracy
            int totalCorrect = scoreData.Count(s => s.IsCorrect);
            int totalAttempts = scoreData.Count;
            double correctPercentage = totalAttempts > 0 ? (totalCorrect * 100.0 / totalAttempts) : 0;
            
            // Get current settings for display
            var settings = QuadeLia.Views.Tests.PBM.DLTSimulator.Models.DLTSettings.Instance;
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
                bool saved = await dataService.SaveTestResultAsync(
                    scoreData,
                    correctPercentage,
                    settings.TimeForGame
                );
                
                if (saved)
                {
                    System.Diagnostics.Debug.WriteLine("[DLT] Test results saved successfully");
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
            if (this.Resources["EntranceAnimation"] is Microsoft.UI.Xaml.Media.Animation.Storyboard storyboard)
            {
                storyboard.Begin();
            }
        }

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

        /// <summary>
        /// InitializeComponent
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2607")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public void InitializeComponent()
        {
            if (_contentLoaded)
                return;
            _contentLoaded = true;
            global::System.Uri resourceLocator = new global::System.Uri("ms-appx:///Views/Tests/PBM/DLTSimulator/DLT Result Scene/DLTResultView.xaml");
            global::Microsoft.UI.Xaml.Application.LoadComponent(this, resourceLocator, global::Microsoft.UI.Xaml.Controls.Primitives.ComponentResourceLocation.Application);
        }

        /// <summary>
        /// Connect
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2607")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public void Connect(int connectionId, object target)
        {
            switch(connectionId)
            {
            case 9:
                this.RootGrid = WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                break;
            case 10:
                this.HelpOverlay = WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                break;
            case 11:
                this.DoneButton = WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);

                this.DoneButton.Click += this.OnDoneButtonClick;
                break;
            case 12:
                this.CorrectResponseBorder = WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 13:
                this.SoundIntervalBorder = WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 14:
                this.VoiceAudioBorder = WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 15:
                this.VoiceTitle1 = WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 16:
                this.VoiceTitle2 = WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 17:
                this.VoiceTitle3 = WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 18:
                this.VoiceAudioValue = WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 19:
                this.SoundTitle1 = WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 20:
                this.SoundTitle2 = WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 21:
                this.SoundTitle3 = WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 22:
                this.SoundIntervalValue = WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 23:
                this.CorrectTitle1 = WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 24:
                this.CorrectTitle2 = WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 25:
                this.CorrectTitle3 = WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 26:
                this.CorrectRateValue = WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 27:
                global::Microsoft.UI.Xaml.Controls.Button element27 = WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);

                element27.Click += this.OnHelpButtonClick;
                break;
            case 28:
                this.HelpBackButton = WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);

                this.HelpBackButton.Click += this.OnHelpBackClick;
                break;
            case 29:
                this.HelpContentText = WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            default:
                break;
            }
            this._contentLoaded = true;
        }

        /// <summary>
        /// GetBindingConnector(int connectionId, object target)
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2607")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target)
        {
            return null;
        }
    }
}

#pragma warning restore 1591
