using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Navigation;
using Windows.System;
using QuadeLia.Views.Tests.PBM.DLTSimulator.Models;
using QuadeLia.Views.Tests.PBM.UAVSimulator.Services;
using System;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Shapes;
using Windows.UI;

namespace QuadeLia.Views.Tests.PBM.DLTSimulator;

public sealed partial class DLTFullResultsView
{
    private readonly DLTFullModeData fullModeData;
    private readonly Action? onNavigateBack;
    private readonly SolidColorBrush hudGreenBrush = new(Color.FromArgb(255, 75, 241, 0));
    private readonly SolidColorBrush hudRedBrush = new(Color.FromArgb(255, 201, 22, 0));
    private readonly SolidColorBrush hudOrangeBrush = new(Color.FromArgb(255, 236, 140, 11)); // Yellow-orange #EC8C0B

    // Fixed render dimensions of the MFD virtual screen.
    private const double FixedWidth = 1600;
    private const double FixedHeight = 1000;

    // Frame-related constants
    private const double BaseButtonSize = 55;
    private const double BorderOffsetDistance = 10;
    private const double ButtonSpacing = BaseButtonSize + BorderOffsetDistance; // 65
    private const double TopBorderHeight = 50;
    private const double LeftBorderWidth = 47;
    private const double RightBorderWidth = 47;
    private const double HeaderDividerTop = TopBorderHeight + 100; // 150

    public DLTFullResultsView(DLTFullModeData fullModeData, Action? navigateBack)
    {
        this.InitializeComponent();
        // Intercept the trigger keys before the panel's focused child controls
        // act on them.
        PreviewKeyDown += OnResultPreviewKeyDown;
        // A null model falls back to a default instance, so fullModeData is never null after this
        // line.
        this.fullModeData = fullModeData ?? new DLTFullModeData();
        this.onNavigateBack = navigateBack;

        // Populate LSK buttons
        SetupMfdFrameAndLskButtons();
        
        // Apply encrypted-asset sources for the static images once loaded.
        Loaded += (_, _) => QuadeLia.Services.PbmEncryptedImageService.ApplyEncryptedSources(this);

        // Populate ear results
        PopulateEarResults();

        // Play result sound
        PlayResultSound();

        // Start entrance animation
        StartEntranceAnimation();
    }

    private void SetupMfdFrameAndLskButtons()
    {
        // Frame border dimensions
        TopBorder.Height = TopBorderHeight;
        // The right margin is one pixel short of the right border width, so the two borders
        // overlap instead of leaving a seam.
        TopBorder.Margin = new Microsoft.UI.Xaml.Thickness(0, 0, RightBorderWidth - 1, 0);
        LeftBorder.Width = LeftBorderWidth;
        RightBorder.Width = RightBorderWidth;
        RightBorderInner.Margin = new Microsoft.UI.Xaml.Thickness(0, RightBorderWidth, 0, 0);

        // Button row margins
        var topRowTop = TopBorderHeight - ButtonSpacing; // -15
        // 50 − 65 = −15 lifts the top row above the content top, overlapping the top border.
        TopLSKButtons.Margin = new Microsoft.UI.Xaml.Thickness(
            57,
            topRowTop, 0, 0);
        // 47 − 65 = −18 pushes the left column partly past the screen's left edge, so the buttons
        // overhang the border.
        var sideColumnLeft = LeftBorderWidth - ButtonSpacing; // -18
        var sideColumnTop = 60.0;
        LeftLSKButtons.Margin = new Microsoft.UI.Xaml.Thickness(
            sideColumnLeft, sideColumnTop, 0, 0);
        // 1600 − 47 + 10 = 1563 puts the right column 10 px inside the right border's outer edge
        // area.
        var rightColumnLeft = FixedWidth - RightBorderWidth + BorderOffsetDistance; // 1563
        RightLSKButtons.Margin = new Microsoft.UI.Xaml.Thickness(
            rightColumnLeft, sideColumnTop, 0, 0);

        // Header row sits below the top border, followed by the divider line.
        var headerActionTop = TopBorderHeight; // 50px below content top border
        HeaderActionRow.Margin = new Microsoft.UI.Xaml.Thickness(0, headerActionTop, 0, 0);
        HeaderActionRow.Height = 100;
        // The divider spans from the left border to the right border at y = 150, directly under
        // the 100 px header row.
        HeaderDivider.Margin = new Microsoft.UI.Xaml.Thickness(LeftBorderWidth, HeaderDividerTop, RightBorderWidth, 0);

        // Populate the LSK button collections.
        PopulateLskButtons();
    }
    
    private void PopulateLskButtons()
    {
        // Clearing first keeps repeated calls from stacking duplicate buttons.
        TopLSKButtons.Items.Clear();
        LeftLSKButtons.Items.Clear();
        RightLSKButtons.Items.Clear();

        // TopRow: 12 buttons
        const double topDesiredWidth = 1486;
        const double topItemSize = ButtonSpacing + BaseButtonSize; // 120
        // Twelve buttons fit the 1486 px row: (1486 + 65) / 120 = 12.9, truncated to 12. The 65 is
        // added because the last button has no trailing gap, so n buttons span 120n − 65, which is
        // 1375 px for 12. Math.Max keeps at least one button if the width ever shrinks.
        var topItemsPerRow = Math.Max(1, (int)((topDesiredWidth + ButtonSpacing) / topItemSize));
        for (int i = 0; i < topItemsPerRow; i++)
        {
            // Only the last button drops its gap, so the row's measured width matches the count
            // formula above.
            var trailingSpacing = i < topItemsPerRow - 1 ? ButtonSpacing : 0;
            var btn = CreateLskButton(isTopRow: true, trailingSpacing);
            TopLSKButtons.Items.Add(btn);
        }

        // Side rows: 8 buttons each
        const double sidebarDesiredHeight = 930;
        const double sidebarItemSize = ButtonSpacing + BaseButtonSize; // 120
        // Eight buttons fit the 930 px column: (930 + 65) / 120 = 8.29, truncated to 8, spanning 8
        // × 120 − 65 = 895 px.
        var sidebarItemsPerCol = Math.Max(1, (int)((sidebarDesiredHeight + ButtonSpacing) / sidebarItemSize));
        for (int i = 0; i < sidebarItemsPerCol; i++)
        {
            var trailingSpacing = i < sidebarItemsPerCol - 1 ? ButtonSpacing : 0;
            var btn = CreateLskButton(isTopRow: false, trailingSpacing, rotateLeft: true);
            LeftLSKButtons.Items.Add(btn);
        }

        for (int i = 0; i < sidebarItemsPerCol; i++)
        {
            var trailingSpacing = i < sidebarItemsPerCol - 1 ? ButtonSpacing : 0;
            var btn = CreateLskButton(isTopRow: false, trailingSpacing);
            RightLSKButtons.Items.Add(btn);
        }
    }
    
    private Button CreateLskButton(bool isTopRow, double trailingSpacing, bool rotateLeft = false)
    {
        var btn = new Button
        {
            Style = (Style)Resources["MFDLSKButtonStyle"],
            Width = BaseButtonSize,
            Height = BaseButtonSize,
            IsHitTestVisible = false,  // Don't intercept pointer input
            IsTabStop = false           // Don't receive focus on tab navigation
        };

        // Spacing after each button along its row or column
        if (isTopRow)
        {
            btn.Margin = new Microsoft.UI.Xaml.Thickness(0, 0, trailingSpacing, 0);
        }
        else
        {
            btn.Margin = new Microsoft.UI.Xaml.Thickness(0, 0, 0, trailingSpacing);
        }

        // Rotate the button to face its screen edge.
        const double center = BaseButtonSize / 2.0; // 27.5
        if (isTopRow)
        {
            // The rotation centre is the button's middle (27.5), so the square turns in place.
            // RenderTransform does not change layout, so the slot and margins stay as set above.
            btn.RenderTransform = new Microsoft.UI.Xaml.Media.RotateTransform { Angle = -90, CenterX = center, CenterY = center };
        }
        else if (rotateLeft)
        {
            btn.RenderTransform = new Microsoft.UI.Xaml.Media.RotateTransform { Angle = 180, CenterX = center, CenterY = center };
        }

        return btn;
    }
    
    private void PopulateEarResults()
    {
        ApplyEarCard(LeftEarCard, LeftEarLabel, LeftEarStatusText, LeftEarPercentText, fullModeData.LeftEar);
        ApplyEarCard(RightEarCard, RightEarLabel, RightEarStatusText, RightEarPercentText, fullModeData.RightEar);
    }
    
    private void ApplyEarCard(
        Border card,
        TextBlock earLabel,
        TextBlock statusText,
        TextBlock percentText,
        DLTEarModeResult earResult)
    {
        // Set card border and text colors based on pass/fail
        var color = earResult.Passed ? hudGreenBrush : hudRedBrush;
        // Failed labels use orange rather than red, so the label stands apart from the red border
        // and status.
        var labelColor = earResult.Passed ? hudGreenBrush : hudOrangeBrush;

        card.BorderBrush = color;
        earLabel.Foreground = labelColor;
        
        // Set status text
        statusText.Text = earResult.Passed ? "PASSED" : "FAILED";
        statusText.Foreground = color;

        // Set score percentage
        percentText.Text = $"{earResult.Score:F0}%";
        percentText.Foreground = color;
    }
    
    private void PlayResultSound()
    {
        // Play correct sound if overall passed, incorrect sound if failed
        var soundManager = SoundManager.Instance;
        // No sound plays when there is no SoundManager instance.
        if (soundManager != null)
        {
            // Only OverallPassed picks the sound; the per-ear cards follow each ear's own Passed
            // flag.
            if (fullModeData.OverallPassed)
            {
                soundManager.PlayCorrect();
            }
            else
            {
                soundManager.PlayIncorrect();
            }
        }
    }
    
    private void StartEntranceAnimation()
    {
        // Quick fade-in animation is defined in XAML resources
        // Just start it here
        var storyboard = Resources["EntranceAnimation"] as Microsoft.UI.Xaml.Media.Animation.Storyboard;
        // ContentGrid starts at Opacity 0 in XAML, so the view stays invisible unless this
        // storyboard runs.
        storyboard?.Begin();
    }
    
    private void OnDoneButtonClick(object sender, RoutedEventArgs e)
    {
        // Play soft click sound via SoundManager
        SoundManager.Instance?.PlayLSKToggle();

        // Navigate back to the test mode selection
        onNavigateBack?.Invoke();
    }
    
    private void OnHelpButtonClick(object sender, RoutedEventArgs e)
    {
        // Play soft click sound via SoundManager
        SoundManager.Instance?.PlayLSKToggle();
        
        ShowHelpPanel();
    }
    
    private void OnHelpBackClick(object sender, RoutedEventArgs e)
    {
        // Play soft click sound via SoundManager
        SoundManager.Instance?.PlayLSKToggle();
        
        ShowResultsPanel();
    }

    /// <summary>
    /// DoneButton and HelpBackButton share grid column 0, so exactly one of them must be visible at
    /// a time. This method and ShowHelpPanel flip all five elements together.
    /// </summary>
    private void ShowResultsPanel()
    {
        ResultsScrollViewer.Visibility = Visibility.Visible;
        HelpScrollViewer.Visibility = Visibility.Collapsed;
        DoneButton.Visibility = Visibility.Visible;
        HelpBackButton.Visibility = Visibility.Collapsed;
        HelpButton.Visibility = Visibility.Visible;
    }

    private void ShowHelpPanel()
    {
        ResultsScrollViewer.Visibility = Visibility.Collapsed;
        HelpScrollViewer.Visibility = Visibility.Visible;
        DoneButton.Visibility = Visibility.Collapsed;
        HelpBackButton.Visibility = Visibility.Visible;
        HelpButton.Visibility = Visibility.Collapsed;
    }

    // Marks Enter, Escape, Space and Delete as handled before the panel's
    // focused child controls receive them.
    private void OnResultPreviewKeyDown(object sender, KeyRoutedEventArgs e)
    {
        switch (e.Key)
        {
            case VirtualKey.Enter:
            case VirtualKey.Escape:
            case VirtualKey.Space:
            case VirtualKey.Delete:
                // Only these four keys are swallowed; all other keys keep routing to focused
                // children.
                e.Handled = true;
                break;
        }
    }
}
