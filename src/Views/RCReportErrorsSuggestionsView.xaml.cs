using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using QuadeLia.Services;
using System;
using System.Threading.Tasks;

namespace QuadeLia.Views
{
    /// <summary>
    /// RC report errors and suggestions view with submit functionality
    /// </summary>
    public sealed partial class RCReportErrorsSuggestionsView : UserControl
    {
        private readonly Action _onClose;
        private readonly Action _onSubmitSuccess;
        private readonly Microsoft.UI.Xaml.Media.Animation.Storyboard _fadeInAnimation;
        private readonly Microsoft.UI.Xaml.Media.Animation.Storyboard _fadeOutAnimation;

        /// <summary>
        /// Creates a new RC report errors and suggestions view
        /// </summary>
        /// <param name="onClose">Callback when close button is clicked</param>
        /// <param name="onSubmitSuccess">Callback when feedback is successfully submitted</param>
        public RCReportErrorsSuggestionsView(Action onClose = null, Action onSubmitSuccess = null)
        {
            InitializeComponent();
            _onClose = onClose;
            _onSubmitSuccess = onSubmitSuccess;
            // The `as` cast yields null if the key is missing or is not a Storyboard. Every use of
            // these fields is null-guarded.
            _fadeInAnimation = Resources["FadeInAnimation"] as Microsoft.UI.Xaml.Media.Animation.Storyboard;
            _fadeOutAnimation = Resources["FadeOutAnimation"] as Microsoft.UI.Xaml.Media.Animation.Storyboard;
            Loaded += OnLoaded;
        }

        /// <summary>
        /// RootGrid is declared with opacity 0, and this fade-in is what first makes the panel
        /// visible.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Play fade-in animation
            _fadeInAnimation?.Begin();

            // Focus on the description text box
            DescriptionTextBox.Focus(FocusState.Programmatic);
        }

        private static string GetAuthenticatedReporterEmail()
        {
            try
            {
                // A missing address gives an empty string, so the submission still goes ahead with
                // an empty email.
                return (AuthService.Instance.CurrentEmail ?? string.Empty).Trim();
            }
            catch (Exception)
            {
                // A failure reading the signed-in account is treated the same as having no email.
                return string.Empty;
            }
        }

        private async void OnCloseButtonClick(object sender, RoutedEventArgs e)
        {
            // Play fade-out animation before closing
            await CloseWithAnimation();
        }

        private async Task CloseWithAnimation()
        {
            // If the resource lookup failed, the panel closes at once without animating.
            if (_fadeOutAnimation != null)
            {
                var tcs = new TaskCompletionSource<bool>();

                // The handler removes itself before completing the task, so a later fade-out
                // attaches a fresh handler and never calls SetResult twice on an earlier, already
                // completed source.
                EventHandler<object> handler = null;
                handler = (s, e) =>
                {
                    _fadeOutAnimation.Completed -= handler;
                    tcs.SetResult(true);
                };

                _fadeOutAnimation.Completed += handler;
                _fadeOutAnimation.Begin();

                // Execution resumes only after the 0.2 s fade-out finishes, so the host's close
                // callback never runs while the panel is still visible.
                await tcs.Task;
            }

            // The panel is collapsed after the fade so that a fully transparent panel does not
            // keep taking input. Show sets it visible again.
            IsVisible = false;
            _onClose?.Invoke();
        }

        private async void OnSubmitButtonClick(object sender, RoutedEventArgs e)
        {
            // Disable submit button while submitting
            SubmitButton.IsEnabled = false;

            try
            {
                // User name is optional, email is auto-populated from the logged-in account
                string userName = string.Empty;
                string userEmail = GetAuthenticatedReporterEmail();
                // The text is trimmed, and the button only appears for non-whitespace text, so the
                // description is never empty here.
                string description = DescriptionTextBox.Text.Trim();

                // Submit feedback
                bool success = await SubmitSimulatorFeedbackAsync(userName, userEmail, description);

                if (success)
                {
                    // Show success notification
                    NotificationService.Instance.ShowSuccess(
                        "Success",
                        "Your feedback has been submitted successfully!"
                    );

                    // Wait a moment before closing so user can see the notification
                    await Task.Delay(1000);

                    // Notify parent and close with animation
                    _onSubmitSuccess?.Invoke();
                    // The success callback has already run by this point, so the host learns of
                    // the submission before the close callback fires.
                    await CloseWithAnimation();
                }
                else
                {
                    // Show error notification
                    NotificationService.Instance.ShowError(
                        "Error",
                        "Failed to submit feedback. Please try again."
                    );
                }
            }
            catch (Exception)
            {
                // Show error notification
                NotificationService.Instance.ShowError(
                    "Error",
                    "An error occurred. Please try again."
                );
            }
            finally
            {
                // Re-enable submit button
                SubmitButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Submits RC simulator feedback
        /// </summary>
        /// <param name="userName">User name (optional, currently not collected in RC UI)</param>
        /// <param name="userEmail">User's email address</param>
        /// <param name="description">Description of errors or suggestions</param>
        /// <returns>True if submission was successful</returns>
        private async Task<bool> SubmitSimulatorFeedbackAsync(string userName, string userEmail, string description)
        {
            try
            {
                // Use FeedbackManager to submit RC simulator feedback
                var result = await FeedbackManager.Instance.SubmitSimulatorFeedbackAsync(
                    simulatorType: FeedbackManager.SimulatorType.RC,
                    category: FeedbackManager.IssueCategory.Suggestion,
                    description: description,
                    userEmail: userEmail,
                    userName: userName
                );

                return result;
            }
            catch (Exception)
            {
                // Any exception from the manager becomes false, so the caller shows the "Failed to
                // submit" message instead of the generic one.
                return false;
            }
        }

        private void OnDescriptionTextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateSubmitButtonVisibility();
        }

        private void UpdateSubmitButtonVisibility()
        {
            // Show submit button only if description is not empty
            if (!string.IsNullOrWhiteSpace(DescriptionTextBox.Text))
            {
                // Checking the current state means typing more characters does not restart the
                // fade on every keystroke.
                if (SubmitButton.Visibility == Visibility.Collapsed)
                {
                    // The button must be made visible before the fade-in starts, or the opacity
                    // change would not be seen.
                    SubmitButton.Visibility = Visibility.Visible;
                    AnimateSubmitButton(show: true);
                }
            }
            else
            {
                // Checking for Visible means a fade-out starts only once, when the text first
                // becomes empty or whitespace.
                if (SubmitButton.Visibility == Visibility.Visible)
                {
                    AnimateSubmitButton(show: false);
                }
            }
        }

        private void AnimateSubmitButton(bool show)
        {
            var fadeAnimation = new Microsoft.UI.Xaml.Media.Animation.DoubleAnimation
            {
                From = show ? 0 : 1,
                To = show ? 1 : 0,
                Duration = new Microsoft.UI.Xaml.Duration(TimeSpan.FromMilliseconds(200)),
                EasingFunction = new Microsoft.UI.Xaml.Media.Animation.CubicEase 
                { 
                    EasingMode = show ? Microsoft.UI.Xaml.Media.Animation.EasingMode.EaseOut : Microsoft.UI.Xaml.Media.Animation.EasingMode.EaseIn 
                }
            };

            var storyboard = new Microsoft.UI.Xaml.Media.Animation.Storyboard();
            storyboard.Children.Add(fadeAnimation);

            Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTarget(fadeAnimation, SubmitButton);
            Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTargetProperty(fadeAnimation, "Opacity");

            // Handle hiding after animation completes
            if (!show)
            {
                // The button collapses only after its fade-out ends. Collapsing it first would cut
                // the animation off.
                storyboard.Completed += (s, e) => SubmitButton.Visibility = Visibility.Collapsed;
            }

            storyboard.Begin();
        }

        /// <summary>
        /// Gets or sets whether this view is visible
        /// </summary>
        public bool IsVisible
        {
            get => Visibility == Visibility.Visible;
            set => Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Shows with animation
        /// </summary>
        public void Show()
        {
            // RootGrid starts at opacity 0, so without this fade-in the panel would stay invisible
            // after being shown.
            IsVisible = true;
            _fadeInAnimation?.Begin();
        }

        /// <summary>
        /// Hides with animation
        /// </summary>
        public async Task Hide()
        {
            await CloseWithAnimation();
        }
    }
}
