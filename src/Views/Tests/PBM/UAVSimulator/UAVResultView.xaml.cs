using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using QuadeLia.Views.Tests.PBM.UAVSimulator.Models;
using QuadeLia.Views.Tests.PBM.UAVSimulator.Services;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;

namespace QuadeLia.Views.Tests.PBM.UAVSimulator
{
    /// <summary>
    /// The practice result: the session's score and reaction times, saved once through
    /// UAVDataService when the view first loads, with Back (to the menu) and Play Again.
    /// </summary>
    public sealed partial class UAVResultView : UserControl
    {
        private readonly List<TargetData> targetData;
        private readonly Action? onResultsBackClick;
        private readonly Action? onPlayAgainClick;
        private readonly UAVTestResult result;
        private bool saveStarted;
        private bool navigated;

        public UAVResultView(List<TargetData> targetData, Action? onResultsBackClick, Action? onPlayAgainClick)
        {
            InitializeComponent();
            this.targetData = targetData ?? new List<TargetData>();
            this.onResultsBackClick = onResultsBackClick;
            this.onPlayAgainClick = onPlayAgainClick;
            result = UAVTestResult.CreateFromTargetData(this.targetData);
            ShowResult();
            Loaded += OnLoaded;
        }

        private void ShowResult()
        {
            ScoreText.Text = string.Format(CultureInfo.InvariantCulture, "{0} / {1} correct",
                result.CorrectAnswers, result.TotalQuestions);
            AccuracyText.Text = string.Format(CultureInfo.InvariantCulture, "Accuracy {0:0}%", result.AccuracyPercent);
            AverageReactionText.Text = string.Format(CultureInfo.InvariantCulture,
                "Average reaction (correct answers) {0:0.00} s", result.AverageReactionTime);
            FastestReactionText.Text = string.Format(CultureInfo.InvariantCulture, "Fastest {0:0.00} s", result.FastestReactionTime);
            SlowestReactionText.Text = string.Format(CultureInfo.InvariantCulture, "Slowest {0:0.00} s", result.SlowestReactionTime);
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again when the view is re-parented; the session is saved once.
            if (saveStarted) return;
            saveStarted = true;
            var saved = await SaveAsync();
            SaveStatusText.Text = saved ? "Result saved." : "The result could not be saved on this device.";
        }

        private async Task<bool> SaveAsync()
        {
            if (targetData.Count == 0) return false;
            try
            {
                using var dataService = new UAVDataService();
                var saved = await dataService.SaveTestResultAsync(result, targetData);
                if (saved)
                {
                    App.NotifyUserProgressDataChanged();
                }
                return saved;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[UAV] saving the result failed: {ex.Message}");
                return false;
            }
        }

        private void OnBackClick(object sender, RoutedEventArgs e)
        {
            if (navigated) return;
            navigated = true;
            SoundManager.Instance?.PlayLSKToggle();
            onResultsBackClick?.Invoke();
        }

        private void OnPlayAgainClick(object sender, RoutedEventArgs e)
        {
            if (navigated) return;
            navigated = true;
            SoundManager.Instance?.PlayLSKToggle();
            onPlayAgainClick?.Invoke();
        }
    }
}
