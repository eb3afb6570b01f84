/*
 * Shows a feedback panel for the UAV simulator, where a user types a description and sends it as a
 * suggestion through the shared feedback service. It fades in on load and focuses the text box.
 * The submit button appears only while the text is not blank. A successful send shows a success
 * banner, waits two seconds, calls the success callback, then fades out and calls the close
 * callback. A failed send, or one that throws, shows an error dialog and leaves the panel open.
 * Parents can also drive it through Show and Hide.
 */
using QuadeLia.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using System;
using System.Threading.Tasks;
using AuthService = QuadeLia.Services.AuthService;
using FeedbackManager = QuadeLia.Services.FeedbackManager;
using static QuadeLia.Services.FeedbackManager;

namespace QuadeLia.Views;

public sealed partial class UAVReportErrorsSuggestionsView : UserControl
{
    /// <summary>
    /// Optional callbacks from the host, run after the panel has faded out and after a successful
    /// send; either may be null.
    /// </summary>
    private readonly Action? _onClose;
    private readonly Action? _onSubmitSuccess;
    /// <summary>
    /// Taken from the control's XAML resources; if a key is missing, the cast gives null and the
    /// panel opens or closes without fading.
    /// </summary>
    private readonly Storyboard? _fadeInAnimation;
    private readonly Storyboard? _fadeOutAnimation;

    public bool IsVisible
    {
        get => Visibility == Visibility.Visible;
        set => Visibility = value ? Visibility.Visible : Visibility.Collapsed;
    }

    public UAVReportErrorsSuggestionsView(Action? onClose = null, Action? onSubmitSuccess = null)
    {
        InitializeComponent();
        _onClose = onClose;
        _onSubmitSuccess = onSubmitSuccess;

        // Get animation storyboards from resources
        _fadeInAnimation = this.Resources["FadeInAnimation"] as Storyboard;
        _fadeOutAnimation = this.Resources["FadeOutAnimation"] as Storyboard;

        // Setup loaded event to trigger animations
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        _fadeInAnimation?.Begin();
        DescriptionTextBox.Focus(FocusState.Programmatic);
    }

    /// <summary>
    /// Gives a trimmed address for the signed-in user, or an empty string when none is set or
    /// reading it throws, so a send can go ahead without an email.
    /// </summary>
    private static string GetAuthenticatedReporterEmail()
    {
        try
        {
            return (AuthService.Instance.CurrentEmail ?? string.Empty).Trim();
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    private async void OnCloseButtonClick(object sender, RoutedEventArgs e)
    {
        await CloseWithAnimation();
    }

    /// <summary>
    /// Closing always ends in the same order: fade out, collapse the panel, then call the close
    /// callback. Hide and the close button both use this path.
    /// </summary>
    private async Task CloseWithAnimation()
    {
        if (_fadeOutAnimation != null)
        {
            var tcs = new TaskCompletionSource<bool>();
            EventHandler<object>? onCompleted = null;
            // The handler removes itself before it completes the task. If it stayed attached, the
            // next close would run it again and call SetResult on an already completed source,
            // which throws.
            onCompleted = (s, e) =>
            {
                _fadeOutAnimation.Completed -= onCompleted;
                tcs.SetResult(true);
            };
            _fadeOutAnimation.Completed += onCompleted;
            _fadeOutAnimation.Begin();
            await tcs.Task;
        }

        IsVisible = false;
        _onClose?.Invoke();
    }

    private async void OnSubmitButtonClick(object sender, RoutedEventArgs e)
    {
        // The button is disabled for the whole send so that double clicks cannot queue a second
        // submission. The finally block turns it back on whatever the outcome.
        SubmitButton.IsEnabled = false;

        try
        {
            // The name is always sent empty, and the email is whatever the auth service reports,
            // possibly empty.
            var userName = string.Empty; // Not required
            var userEmail = GetAuthenticatedReporterEmail(); // Not required
            var description = DescriptionTextBox.Text.Trim();

            var success = await SubmitSimulatorFeedbackAsync(userName, userEmail, description);

            if (success)
            {
                // Show success notification with fade-in animation
                await ShowSuccessNotification();

                // Wait 2 seconds, then notify and close
                await Task.Delay(2000);
                // The success callback runs before the fade-out, so the host hears about the send
                // while the panel is still on screen.
                _onSubmitSuccess?.Invoke();
                await CloseWithAnimation();
            }
            else
            {
                // Show error
                ShowErrorDialog($"Failed to submit feedback. Please try again.");
            }
        }
        catch (Exception)
        {
            // Catches anything the success path throws, including errors from the banner or the
            // close sequence, and shows a generic message.
            ShowErrorDialog($"An error occurred. Please try again.");
        }
        finally
        {
            SubmitButton.IsEnabled = true;
        }
    }

    private async Task ShowSuccessNotification()
    {
        // Make notification visible
        SuccessNotification.Visibility = Visibility.Visible;

        // Animate it appearing (fade in)
        var storyboard = new Storyboard();
        var opacityAnimation = new DoubleAnimation
        {
            From = 0,
            To = 1,
            Duration = new Duration(TimeSpan.FromMilliseconds(300)),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };

        Storyboard.SetTarget(opacityAnimation, SuccessNotification);
        Storyboard.SetTargetProperty(opacityAnimation, nameof(SuccessNotification.Opacity));
        storyboard.Children.Add(opacityAnimation);

        storyboard.Begin();

        // Waits the same 300 ms as the fade, so the caller's two-second pause starts once the
        // banner is fully opaque.
        await Task.Delay(300);
    }

    /// <summary>
    /// Always sends the UAV simulator type with the Suggestion category. Any exception from the
    /// service counts as a failed send, so the caller only has to handle false.
    /// </summary>
    private async Task<bool> SubmitSimulatorFeedbackAsync(string userName, string userEmail, string description)
    {
        try
        {
            var success = await FeedbackManager.Instance.SubmitSimulatorFeedbackAsync(
                simulatorType: SimulatorType.UAV,
                category: IssueCategory.Suggestion,
                description: description,
                userEmail: userEmail,
                userName: userName
            );

            return success;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private void OnDescriptionTextChanged(object sender, TextChangedEventArgs e)
    {
        UpdateSubmitButtonVisibility();
    }

    /// <summary>
    /// Acts only when the blank or non-blank state changes against the current visibility. For
    /// example, typing "a" into an empty box fades the button in once, and further keystrokes do
    /// nothing.
    /// </summary>
    private void UpdateSubmitButtonVisibility()
    {
        // Reveal submit button when user starts typing
        var hasText = !string.IsNullOrWhiteSpace(DescriptionTextBox.Text);

        if (hasText && SubmitButton.Visibility == Visibility.Collapsed)
        {
            // Make it visible with a smooth fade-in animation
            SubmitButton.Visibility = Visibility.Visible;
            AnimateSubmitButton(show: true);
        }
        else if (!hasText && SubmitButton.Visibility == Visibility.Visible)
        {
            // Animate it away before hiding
            AnimateSubmitButton(show: false);
        }
    }

    private void AnimateSubmitButton(bool show)
    {
        var storyboard = new Storyboard();
        var opacityAnimation = new DoubleAnimation
        {
            From = show ? 0 : 1,
            To = show ? 1 : 0,
            Duration = new Duration(TimeSpan.FromMilliseconds(200)),
            EasingFunction = new CubicEase { EasingMode = show ? EasingMode.EaseOut : EasingMode.EaseIn }
        };

        Storyboard.SetTarget(opacityAnimation, SubmitButton);
        Storyboard.SetTargetProperty(opacityAnimation, nameof(SubmitButton.Opacity));
        storyboard.Children.Add(opacityAnimation);

        // On hide, the button stays Visible while it fades and is collapsed only on Completed;
        // otherwise it would vanish before the fade could be seen.
        if (!show)
        {
            // Hide after animation completes
            storyboard.Completed += (s, e) => SubmitButton.Visibility = Visibility.Collapsed;
        }

        storyboard.Begin();
    }

    /// <summary>
    /// ContentDialog needs this control's XamlRoot to know which window to show in. The method is
    /// async void, so callers do not wait for the dialog to close.
    /// </summary>
    private async void ShowErrorDialog(string message)
    {
        var dialog = new ContentDialog
        {
            Title = "Error",
            Content = message,
            PrimaryButtonText = "OK",
            XamlRoot = this.XamlRoot,
            RequestedTheme = ElementTheme.Dark
        };

        if (dialog.Content is FrameworkElement content)
        {
            content.RequestedTheme = ElementTheme.Dark;
        }

        await dialog.ShowAsync();
    }

    // Public methods for parent to control visibility
    public void Show()
    {
        // Becomes visible first so the fade-in storyboard has something on screen to animate.
        IsVisible = true;
        _fadeInAnimation?.Begin();
    }

    public async Task Hide()
    {
        await CloseWithAnimation();
    }
}
