/*
 * Shows a feedback popup for the DLT simulator and sends the typed description as a suggestion
 * through FeedbackManager. The popup fades in once loaded and puts focus in the description box.
 * The submit button appears only while the text is not blank. Submitting disables the button,
 * sends the description with the signed-in email, and on success shows a notification, waits, runs
 * the success callback and fades out. The close button, Hide and a successful submit all close
 * through CloseWithAnimation, which waits for the fade-out before collapsing the control and
 * calling the close callback.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.Foundation;
using QuadeLia.Services;

namespace QuadeLia.Views
{
    public sealed partial class DLTReportErrorsSuggestionsView : UserControl
    {
        /// <summary>
        /// Host callbacks; either may be null, and closing or a successful submit then simply skips
        /// that call.
        /// </summary>
        private readonly Action? _onClose;
        private readonly Action? _onSubmitSuccess;
        /// <summary>
        /// Looked up from the control's XAML resources, so each is null if the key is missing or
        /// isn't a Storyboard; every use checks for that.
        /// </summary>
        private readonly Storyboard? _fadeInAnimation;
        private readonly Storyboard? _fadeOutAnimation;

        /// <summary>
        /// Setting this to false collapses the control at once, with no fade-out.
        /// </summary>
        public bool IsVisible
        {
            get => Visibility == Visibility.Visible;
            set => Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        }

        public DLTReportErrorsSuggestionsView(Action? onClose = null, Action? onSubmitSuccess = null)
        {
            InitializeComponent();
            _onClose = onClose;
            _onSubmitSuccess = onSubmitSuccess;
            
            _fadeInAnimation = Resources["FadeInAnimation"] as Storyboard;
            _fadeOutAnimation = Resources["FadeOutAnimation"] as Storyboard;
            
            // Fade-in and focus are deferred until the control is loaded into the visual tree.
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            _fadeInAnimation?.Begin();
            DescriptionTextBox.Focus(FocusState.Programmatic);
        }

        /// <summary>
        /// A null email and an exception from the auth service both give an empty string, so the
        /// submit still goes ahead without an address.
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
        /// Awaits a TaskCompletionSource set by a one-shot Completed handler, so collapsing and the
        /// close callback happen only after the fade-out ends; with no storyboard the control
        /// closes at once.
        /// </summary>
        private async Task CloseWithAnimation()
        {
            if (_fadeOutAnimation != null)
            {
                var tcs = new TaskCompletionSource<bool>();
                
                void OnFadeOutComplete(object? s, object e)
                {
                    // The handler removes itself, so a later close doesn't also run this stale
                    // handler, which would call SetResult on a source that is already completed
                    // and throw.
                    _fadeOutAnimation.Completed -= OnFadeOutComplete;
                    tcs.SetResult(true);
                }
                
                // Attached before Begin so the completion can't be missed.
                _fadeOutAnimation.Completed += OnFadeOutComplete;
                _fadeOutAnimation.Begin();
                
                await tcs.Task;
            }
            
            IsVisible = false;
            _onClose?.Invoke();
        }

        /// <summary>
        /// Disabling the button blocks double submits while the request and the success sequence
        /// run; finally re-enables it on every path.
        /// </summary>
        private async void OnSubmitButtonClick(object sender, RoutedEventArgs e)
        {
            SubmitButton.IsEnabled = false;
            
            try
            {
                // The name is sent empty, so only the email identifies the reporter.
                string userName = string.Empty;
                string userEmail = GetAuthenticatedReporterEmail();
                string description = DescriptionTextBox.Text.Trim();

                bool success = await SubmitSimulatorFeedbackAsync(userName, userEmail, description);
                
                if (success)
                {
                    // Example timing: a 300 ms notification fade-in, then a 2000 ms pause, then
                    // the success callback, then the fade-out, so the popup hides about 2.3 s plus
                    // the fade-out after the request returns.
                    await ShowSuccessNotification();
                    await Task.Delay(2000);
                    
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
                // Reached by exceptions from the notification, the callback or closing, because
                // the submit call already turns its own exceptions into false.
                ShowErrorDialog("An error occurred. Please try again.");
            }
            finally
            {
                SubmitButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Builds a new 300 ms opacity storyboard on each call and waits with a matching 300 ms
        /// delay instead of the Completed event.
        /// </summary>
        private async Task ShowSuccessNotification()
        {
            SuccessNotification.Visibility = Visibility.Visible;
            
            var successFadeIn = new DoubleAnimation
            {
                From = 0.0,
                To = 1.0,
                Duration = TimeSpan.FromMilliseconds(300),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            
            var successFadeInStoryboard = new Storyboard();
            successFadeInStoryboard.Children.Add(successFadeIn);
            Storyboard.SetTarget(successFadeIn, SuccessNotification);
            Storyboard.SetTargetProperty(successFadeIn, "Opacity");
            
            successFadeInStoryboard.Begin();
            await Task.Delay(300);
        }

    /// <summary>
    /// Any exception from the manager becomes false, so the caller shows the "Failed to submit"
    /// dialog.
    /// </summary>
    private async Task<bool> SubmitSimulatorFeedbackAsync(string userName, string userEmail, string description)
    {
        try
        {
            return await FeedbackManager.Instance.SubmitSimulatorFeedbackAsync(
                FeedbackManager.SimulatorType.DLT,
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

        /// <summary>
        /// Acts only on a change of state, and whitespace-only text counts as empty; the button is
        /// made visible before it fades in, and it is collapsed only after its fade-out completes.
        /// </summary>
        private void UpdateSubmitButtonVisibility()
        {
            bool hasText = !string.IsNullOrWhiteSpace(DescriptionTextBox.Text);
            
            if (hasText && SubmitButton.Visibility == Visibility.Collapsed)
            {
                SubmitButton.Visibility = Visibility.Visible;
                AnimateSubmitButton(true);
            }
            else if (!hasText && SubmitButton.Visibility == Visibility.Visible)
            {
                AnimateSubmitButton(false);
            }
        }

        /// <summary>
        /// Example: show=true fades opacity from 0 to 1 over 200 ms with ease-out, and show=false
        /// fades from 1 to 0 with ease-in.
        /// </summary>
        private void AnimateSubmitButton(bool show)
        {
            var animation = new DoubleAnimation
            {
                From = show ? 0.0 : 1.0,
                To = show ? 1.0 : 0.0,
                Duration = TimeSpan.FromMilliseconds(200),
                EasingFunction = new CubicEase { EasingMode = show ? EasingMode.EaseOut : EasingMode.EaseIn }
            };

            var storyboard = new Storyboard();
            storyboard.Children.Add(animation);
            Storyboard.SetTarget(animation, SubmitButton);
            Storyboard.SetTargetProperty(animation, "Opacity");

            // Collapsing waits for the fade so the fade-out can be seen.
            if (!show)
            {
                storyboard.Completed += (s, e) =>
                {
                    SubmitButton.Visibility = Visibility.Collapsed;
                };
            }

            storyboard.Begin();
        }

        /// <summary>
        /// The dialog uses this control's XamlRoot to find its window. Callers don't await this
        /// method. A plain string message is not a FrameworkElement, so the inner theme branch is
        /// skipped for the messages used here.
        /// </summary>
        private async void ShowErrorDialog(string message)
        {
            var dialog = new ContentDialog
            {
                Title = "Error",
                Content = message,
                PrimaryButtonText = "OK",
                XamlRoot = this.XamlRoot,
                RequestedTheme = Microsoft.UI.Xaml.ElementTheme.Dark
            };

            if (dialog.Content is FrameworkElement cd)
            {
                cd.RequestedTheme = Microsoft.UI.Xaml.ElementTheme.Dark;
            }

            await dialog.ShowAsync();
        }

        /// <summary>
        /// Replays the fade-in but, unlike the Loaded path, doesn't move focus.
        /// </summary>
        public void Show()
        {
            IsVisible = true;
            _fadeInAnimation?.Begin();
        }

        /// <summary>
        /// Awaitable close that takes the same path as the close button.
        /// </summary>
        public async Task Hide()
        {
            await CloseWithAnimation();
        }
    }
}
