/*
 * Shows a panel where a signed-in user types a suggestion for a simulator and submits it through
 * FeedbackManager, with fade animations on opening, closing and the submit button. Show starts a
 * visit, CloseWithAnimation ends it, and the Unloaded handler reports detachment, all to a shared
 * ReportPageVisits tracker. A submit captures the current visit and rechecks it after every await,
 * so a panel that was closed, reopened or unloaded meanwhile gets no dialog, success callback or
 * self-close. The reporter email comes from AuthService, not from the panel.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using QuadeLia.Services;

namespace QuadeLia.Views;

public sealed partial class TIReportErrorsSuggestionsView : UserControl
{
    /// <summary>
    /// _onClose runs after the panel is hidden on every close path; _onSubmitSuccess runs only
    /// after a successful submit whose visit is still current.
    /// </summary>
    private readonly Action? _onClose;
    private readonly Action? _onSubmitSuccess;
    private readonly Storyboard? _fadeInAnimation;
    private readonly Storyboard? _fadeOutAnimation;
    private readonly FeedbackManager.SimulatorType _simulatorType;
    /// <summary>
    /// Show, CloseWithAnimation and the Unloaded handler report to this tracker, and
    /// OnSubmitButtonClick reads its Current value to compare after each await.
    /// </summary>
    private readonly ReportPageVisits _visits = new();

    /// <summary>
    /// <paramref name="prompt"/> overrides the prompt text shown above the description input.
    /// </summary>
    public TIReportErrorsSuggestionsView(Action? onClose = null, Action? onSubmitSuccess = null, FeedbackManager.SimulatorType simulatorType = FeedbackManager.SimulatorType.TI, string? prompt = null)
    {
        this.InitializeComponent();
        _onClose = onClose;
        _onSubmitSuccess = onSubmitSuccess;
        _simulatorType = simulatorType;
        if (prompt != null) PromptText.Text = prompt;

        _fadeInAnimation = Resources["FadeInAnimation"] as Storyboard;
        _fadeOutAnimation = Resources["FadeOutAnimation"] as Storyboard;
        Loaded += OnLoaded;
        // Detached is reported only if the control is still not loaded when the Unloaded event
        // runs.
        Unloaded += (_, _) => { if (!IsLoaded) _visits.Detached(); };
    }

    /// <summary>
    /// True only when the captured token still matches, the control is in the tree, and a XamlRoot
    /// exists, which ShowErrorDialog needs.
    /// </summary>
    private bool IsSameVisit(int visit) => _visits.IsCurrent(visit) && IsLoaded && XamlRoot != null;

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        _fadeInAnimation?.Begin();
        // Focus the description field so typing works immediately.
        DescriptionTextBox.Focus(FocusState.Programmatic);
    }

    /// <summary>
    /// The reporter email comes from the login session only - never from a field in the panel.
    /// </summary>
    private static string GetAuthenticatedReporterEmail()
    {
        try
        {
            // A null email becomes an empty string, and surrounding whitespace is trimmed.
            return (AuthService.Instance.CurrentEmail ?? string.Empty).Trim();
        }
        catch (Exception)
        {
            // Any failure while reading the session yields an empty email instead of stopping the
            // submit.
            return string.Empty;
        }
    }

    private async void OnCloseButtonClick(object sender, RoutedEventArgs e)
    {
        await CloseWithAnimation();
    }

    private async Task CloseWithAnimation()
    {
        // Marking the visit closed before the fade makes an in-flight submit fail its next
        // IsSameVisit check, so it cannot fire callbacks or close the panel again.
        _visits.Closed();
        // Play the fade-out so it doesn't snap shut; fall back to immediate close if the storyboard didn't load.
        if (_fadeOutAnimation != null)
        {
            var tcs = new TaskCompletionSource<bool>();
            // The handler removes itself, so repeated closes neither stack handlers nor set the
            // task result twice.
            void OnCompleted(object? s, object e)
            {
                _fadeOutAnimation.Completed -= OnCompleted;
                tcs.SetResult(true);
            }
            _fadeOutAnimation.Completed += OnCompleted;
            _fadeOutAnimation.Begin();
            await tcs.Task;
        }

        IsVisible = false;
        _onClose?.Invoke();
    }

    private async void OnSubmitButtonClick(object sender, RoutedEventArgs e)
    {
        // Disabled to block a second submit while one is pending; the finally block re-enables it
        // even when the visit has changed.
        SubmitButton.IsEnabled = false;
        var visit = _visits.Current;

        try
        {
            // This empty reason is passed to the userName parameter of
            // SubmitSimulatorFeedbackAsync.
            string reason = string.Empty;
            string email = GetAuthenticatedReporterEmail();
            string description = DescriptionTextBox.Text.Trim();

            bool success = await SubmitSimulatorFeedbackAsync(reason, email, description);
            // If the panel was closed or reopened during the await, neither the notification nor
            // an error dialog is shown.
            if (!IsSameVisit(visit)) return;

            if (success)
            {
                await ShowSuccessNotification();
                // With the 300 ms fade, the success message stays up about 2.3 seconds before the
                // panel closes.
                await Task.Delay(2000);
                // If the panel was closed or reopened meanwhile, it must not close itself or report success to the caller.
                if (!IsSameVisit(visit)) return;
                _onSubmitSuccess?.Invoke();
                await CloseWithAnimation();
            }
            else
            {
                ShowErrorDialog("Failed to submit feedback. Please try again.");
            }
        }
        catch (Exception)
        {
            if (IsSameVisit(visit)) ShowErrorDialog("An error occurred. Please try again.");
        }
        finally
        {
            SubmitButton.IsEnabled = true;
        }
    }

    private async Task ShowSuccessNotification()
    {
        SuccessNotification.Visibility = Visibility.Visible;

        var notificationFadeIn = new DoubleAnimation
        {
            From = 0,
            To = 1,
            Duration = new Duration(TimeSpan.FromMilliseconds(300)),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };

        var notificationStoryboard = new Storyboard();
        notificationStoryboard.Children.Add(notificationFadeIn);
        Storyboard.SetTarget(notificationFadeIn, SuccessNotification);
        Storyboard.SetTargetProperty(notificationFadeIn, "Opacity");
        notificationStoryboard.Begin();

        // Waits for the fade's 300 ms length instead of the storyboard's Completed event.
        await Task.Delay(300);
    }

    private async Task<bool> SubmitSimulatorFeedbackAsync(string userName, string userEmail, string description)
    {
        try
        {
            // The category is always Suggestion, whatever the simulator type; a false result or
            // any exception is returned as false.
            return await FeedbackManager.Instance.SubmitSimulatorFeedbackAsync(
                _simulatorType,
                FeedbackManager.IssueCategory.Suggestion,
                description,
                userEmail,
                userName);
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

    private void UpdateSubmitButtonVisibility()
    {
        // Whitespace-only text counts as empty, so typing only spaces keeps the button hidden.
        bool descriptionHasText = !string.IsNullOrWhiteSpace(DescriptionTextBox.Text);

        if (descriptionHasText)
        {
            // Checking the current Visibility makes repeated text changes no-ops; typing a second
            // character does not restart the fade-in.
            if (SubmitButton.Visibility == Visibility.Collapsed)
            {
                SubmitButton.Visibility = Visibility.Visible;
                AnimateSubmitButton(true);
            }
        }
        else
        {
            if (SubmitButton.Visibility == Visibility.Visible)
            {
                AnimateSubmitButton(false);
            }
        }
    }

    private void AnimateSubmitButton(bool show)
    {
        var fadeAnimation = new DoubleAnimation
        {
            From = show ? 0 : 1,
            To = show ? 1 : 0,
            Duration = new Duration(TimeSpan.FromMilliseconds(200)),
            EasingFunction = new CubicEase { EasingMode = show ? EasingMode.EaseOut : EasingMode.EaseIn }
        };

        var storyboard = new Storyboard();
        storyboard.Children.Add(fadeAnimation);
        Storyboard.SetTarget(fadeAnimation, SubmitButton);
        Storyboard.SetTargetProperty(fadeAnimation, "Opacity");

        if (!show)
        {
            // Collapsing only after the 200 ms fade keeps the button visible while it fades out.
            storyboard.Completed += (s, e) => { SubmitButton.Visibility = Visibility.Collapsed; };
        }

        storyboard.Begin();
    }

    private async void ShowErrorDialog(string message)
    {
        // Without a XamlRoot the dialog cannot be shown, so the message is dropped.
        if (XamlRoot == null) return;

        try
        {
            var errorDialog = new ContentDialog
            {
                Title = "Error",
                Content = message,
                PrimaryButtonText = "OK",
                XamlRoot = this.XamlRoot,
                RequestedTheme = ElementTheme.Dark
            };
            if (errorDialog.Content is FrameworkElement contentElement)
                contentElement.RequestedTheme = ElementTheme.Dark;
            // Exceptions from showing the dialog are swallowed so this async void method cannot
            // crash the app.
            await errorDialog.ShowAsync();
        }
        catch (Exception)
        {
        }
    }

    public bool IsVisible
    {
        get { return this.Visibility == Visibility.Visible; }
        set { this.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
    }

    public void Show()
    {
        // Opened starts a new visit, so a submit left over from an earlier showing stops at its
        // next IsSameVisit check.
        _visits.Opened();
        // Hides a success notification left over from the previous submit.
        SuccessNotification.Visibility = Visibility.Collapsed;
        IsVisible = true;
        _fadeInAnimation?.Begin();
    }

    public async Task Hide()
    {
        await CloseWithAnimation();
    }
}
