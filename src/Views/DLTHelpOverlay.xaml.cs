/*
 * Shows and hides a full-area help layer by fading the opacity of HelpOverlayGrid, and offers an
 * instant SetVisibility path that skips the animation. Show and Hide share the isAnimating flag,
 * so a call made while either fade runs is dropped, not queued. The back button fades the layer
 * out and then hands control to the optional onClose callback.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Animation;
using QuadeLia.Services;
using QuadeLia.Views.Tests.PBM.UAVSimulator.Services;
using System;
using System.Threading.Tasks;

namespace QuadeLia.Views;

public sealed partial class DLTHelpOverlay : UserControl
{
    private readonly Action? onClose;
    private bool isAnimating = false;

    public DLTHelpOverlay(Action? onClose = null)
    {
        this.InitializeComponent();
        this.onClose = onClose;
        PbmEncryptedImageService.ApplyEncryptedSources(this);
    }

    public async Task Show()
    {
        if (isAnimating) return;
        isAnimating = true;

        HelpOverlayGrid.Opacity = 0;
        HelpOverlayGrid.Visibility = Visibility.Visible;

        var fadeInAnimation = new DoubleAnimation
        {
            From = 0,
            To = 1,
            Duration = new Duration(TimeSpan.FromMilliseconds(250)),
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
        };

        var storyboard = new Storyboard();
        storyboard.Children.Add(fadeInAnimation);
        Storyboard.SetTarget(fadeInAnimation, HelpOverlayGrid);
        Storyboard.SetTargetProperty(fadeInAnimation, "Opacity");
        storyboard.Begin();

        // The delay matches the 250 ms animation, so the flag stays set until the fade is done,
        // because Begin returns without waiting for the storyboard.
        await Task.Delay(250);
        isAnimating = false;
    }

    public async Task Hide()
    {
        if (isAnimating) return;
        isAnimating = true;

        var fadeOutAnimation = new DoubleAnimation
        {
            From = 1,
            To = 0,
            Duration = new Duration(TimeSpan.FromMilliseconds(200)),
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
        };

        var storyboard = new Storyboard();
        storyboard.Children.Add(fadeOutAnimation);
        Storyboard.SetTarget(fadeOutAnimation, HelpOverlayGrid);
        Storyboard.SetTargetProperty(fadeOutAnimation, "Opacity");
        storyboard.Begin();

        await Task.Delay(200);
        // The grid is collapsed only after the 200 ms delay so the fade can play out, which means
        // IsVisible still reports true while it fades.
        HelpOverlayGrid.Visibility = Visibility.Collapsed;
        isAnimating = false;
    }

    private async void OnBackButtonClick(object sender, RoutedEventArgs e)
    {
        SoundManager.Instance?.PlayLSKToggle();
        await Hide();
        // Invoked even when Hide returned at once because another fade was already running.
        onClose?.Invoke();
    }

    public void SetVisibility(bool visible)
    {
        HelpOverlayGrid.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        // Opacity is set as well because an earlier fade may have left it at 0; isAnimating is
        // left untouched.
        HelpOverlayGrid.Opacity = visible ? 1 : 0;
    }

    public bool IsVisible => HelpOverlayGrid.Visibility == Visibility.Visible;
}
