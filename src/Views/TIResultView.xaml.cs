/*
 * Shows the outcome of a finished TI simulator run. The constructor hands the results to a
 * TIResultViewModel, copies the view model's score, reaction-time and help text and their hex
 * colours onto named XAML elements, and then starts an entrance storyboard. Learning mode and
 * standard mode fill separate sets of score elements, and only standard mode fills the
 * reaction-time panel. The help overlay is opened by the help button or by the view model through
 * the callback it receives, and closed by the back button.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using System;
using QuadeLia.Views.Tests.PBM.TISimulator.Models;
using QuadeLia.Views.Tests.PBM.TISimulator.ViewModels;
using Color = Windows.UI.Color;

namespace QuadeLia.Views;

public sealed partial class TIResultView : Microsoft.UI.Xaml.Controls.UserControl
{
    public TIResultViewModel ViewModel { get; private set; }

    public TIResultView(TIGameResults gameResults, Action onDone)
    {
        // This must run first, because it builds the named elements that every later step writes
        // to.
        this.InitializeComponent();
        
        // Ensure this control can receive focus for keyboard input
        IsTabStop = true;

        // Add keyboard event handling
        PreviewKeyDown += OnResultPreviewKeyDown;

        // Initialize ViewModel
        ViewModel = new TIResultViewModel(onDone, ShowHelpOverlay);
        // The view model gets the results only after it becomes the DataContext, and
        // SetupResultsDisplay reads its computed colour and text properties, so DisplayResults
        // must come before that call.
        this.DataContext = ViewModel;

        // Display the results
        ViewModel.DisplayResults(gameResults);

        // Set up dynamic content
        SetupResultsDisplay();

        // Animate entrance
        PlayEntranceAnimation();
    }

    /// <summary>
    /// Writes the view model's values directly onto elements instead of relying on bindings alone.
    /// If any step throws, such as a malformed colour string, the catch stops the remaining
    /// assignments.
    /// </summary>
    private void SetupResultsDisplay()
    {
        try
        {
            // Ensure all colours and text are set correctly (belt and suspenders approach)
            var scoreColor = ViewModel.TestPassed ?
                new SolidColorBrush(GetColorFromHex(ViewModel.ScoreColor)) :
                new SolidColorBrush(GetColorFromHex(ViewModel.ScoreColor));
            var scoreBorderColor = new SolidColorBrush(GetColorFromHex(ViewModel.ScoreBorderColor));

            // Ensure score display is properly styled and set based on mode
            if (ViewModel.WasLearningModeEnabled)
            {
                // Apply colors directly to learning mode TextBlocks
                ScoreTitle1Learning.Foreground = scoreColor;
                ScoreTitle2Learning.Foreground = scoreColor;
                ScoreTitle3Learning.Foreground = scoreColor;
                ScoreValueLearning.Foreground = scoreColor;
                // ScoreFractionText is whatever the view model formatted in DisplayResults; it is
                // copied here as-is.
                ScoreValueLearning.Text = ViewModel.ScoreFractionText;

                // Set border color
                ScoreBorderCentered.BorderBrush = scoreBorderColor;
            }
            else
            {
                // Apply colors directly to standard mode TextBlocks
                ScoreTitle1.Foreground = scoreColor;
                ScoreTitle2.Foreground = scoreColor;
                ScoreTitle3.Foreground = scoreColor;
                ScoreValue.Foreground = scoreColor;
                ScoreValue.Text = ViewModel.ScoreFractionText;

                // Set border color
                ScoreBorder.BorderBrush = scoreBorderColor;
            }

            // Ensure reaction time is properly styled and set (only in standard mode)
            if (!ViewModel.WasLearningModeEnabled)
            {
                // Reaction colours are only parsed in standard mode, so a bad reaction colour
                // string cannot affect the learning-mode layout.
                var reactionColor = new SolidColorBrush(GetColorFromHex(ViewModel.ReactionTimeColor));
                var reactionBorderColor = new SolidColorBrush(GetColorFromHex(ViewModel.ReactionTimeBorderColor));

                // Apply colors directly to TextBlocks
                ReactionTitle1.Foreground = reactionColor;
                ReactionTitle2.Foreground = reactionColor;
                ReactionTitle3.Foreground = reactionColor;
                ReactionTimeValue.Foreground = reactionColor;
                ReactionTimeValue.Text = ViewModel.ReactionTimeText;

                // Set border color
                ReactionTimeBorder.BorderBrush = reactionBorderColor;
            }

            // Ensure help text is set
            if (ResultsHelpContent != null)
            {
                // The null check lets the code run when this element is not present in the loaded
                // XAML.
                ResultsHelpContent.Text = ViewModel.ResultsHelpText;
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Parses "#RRGGBB" or "#AARRGGBB", with the leading '#' optional. For example, "#FF8000"
    /// becomes "FF8000", which has length 6, giving alpha 255, R 255, G 128 and B 0. Invalid hex
    /// digits make Convert.ToByte throw a FormatException.
    /// </summary>
    private Color GetColorFromHex(string hex)
    {
        hex = hex.TrimStart('#');
        // With 8 digits, the first pair is alpha, so "80FF0000" gives a half-transparent red.
        if (hex.Length == 8)
        {
            // ARGB
            return Color.FromArgb(
                Convert.ToByte(hex.Substring(0, 2), 16),
                Convert.ToByte(hex.Substring(2, 2), 16),
                Convert.ToByte(hex.Substring(4, 2), 16),
                Convert.ToByte(hex.Substring(6, 2), 16));
        }
        else if (hex.Length == 6)
        {
            // RGB
            return Color.FromArgb(255,
                Convert.ToByte(hex.Substring(0, 2), 16),
                Convert.ToByte(hex.Substring(2, 2), 16),
                Convert.ToByte(hex.Substring(4, 2), 16));
        }
        else
        {
            // Any other length, including an empty string, returns this fixed opaque colour
            // instead of throwing.
            return Color.FromArgb(255, 75, 241, 0);
        }
    }

    private void PlayEntranceAnimation()
    {
        try
        {
            // If the resource is missing or is not a Storyboard, nothing plays and the control
            // appears in its final state.
            if (Resources["EntranceAnimation"] is Storyboard entranceAnimation)
            {
                entranceAnimation.Begin();
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// This method is also passed to the view model as a callback, so the view model can open help
    /// without referencing the control.
    /// </summary>
    private void ShowHelpOverlay()
    {
        HelpOverlay.Visibility = Visibility.Visible;
    }

    private void HideHelpOverlay()
    {
        HelpOverlay.Visibility = Visibility.Collapsed;
    }

    // Event Handlers
    private void OnDoneClick(object sender, RoutedEventArgs e)
    {
        ViewModel.DoneCommand.Execute(null);
    }

    private void OnHelpButtonClick(object sender, RoutedEventArgs e)
    {
        ShowHelpOverlay();
    }

    private void OnHelpBackClick(object sender, RoutedEventArgs e)
    {
        HideHelpOverlay();
    }

    // Keyboard event handling
    private void OnResultPreviewKeyDown(object sender, KeyRoutedEventArgs e)
    {
        switch (e.Key)
        {
            case Windows.System.VirtualKey.Enter:
            case Windows.System.VirtualKey.Space:
            case Windows.System.VirtualKey.Delete:
            case Windows.System.VirtualKey.Escape:
            case Windows.System.VirtualKey.H:
                // Marking these keys handled stops them from routing further up the tree.
                e.Handled = true;
                break;
        }
    }

    // Public method to get results for parent window
    public string GetResultsSummary()
    {
        // When ViewModel is null, the method returns the fixed fallback text instead of throwing.
        return ViewModel?.GetResultsSummary() ?? "No results available";
    }

    public bool IsSignificantAchievement()
    {
        return ViewModel?.IsSignificantAchievement() ?? false;
    }
}
