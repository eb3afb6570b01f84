/*
 * Drives a report screen for one test question: the user taps one of three issue options, may type
 * a description, and sends the report. Each tap goes through SelectOption, which stores the
 * choice, recolours the three option borders and decides whether the send button shows. Sending
 * first captures the category and trimmed text, then calls the back callback, then submits through
 * FeedbackManager on a thread-pool task. That task races a 30-second delay and reports the outcome
 * through NotificationService. Initialize or the static factory must run first; otherwise the
 * submission returns false and an error notice is shown.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using QuadeLia.Models;
using QuadeLia.Services;
using Windows.System;

namespace QuadeLia.Views
{
    public sealed partial class TestQuestionReportView : Microsoft.UI.Xaml.Controls.UserControl
    {
        /// <summary>
        /// The host's callback, used by the back button and again as soon as sending starts. Until
        /// Initialize runs it is null, and the ?. calls do nothing.
        /// </summary>
        private Action? _onBack;
        private TestQuestion? _currentTestQuestion;
        /// <summary>
        /// Blocks a second send while one is in progress. Only RestoreSubmitButton clears it, on
        /// the failure path.
        /// </summary>
        private bool _isSubmitting = false;

        /// <summary>
        /// One value per tappable option border, plus NoneSelected as the starting state.
        /// GetIssueCategory maps these values to FeedbackManager categories.
        /// </summary>
        private enum TestQuestionReportOption
        {
            AnswerIncorrect,
            AnswerExplanationMismatch,
            Other,
            NoneSelected
        }

        /// <summary>
        /// Starting at NoneSelected keeps the send button collapsed until an option is tapped.
        /// </summary>
        private TestQuestionReportOption _selectedOption = TestQuestionReportOption.NoneSelected;
        /// <summary>
        /// Opaque brush for the border of the chosen option; the brush below fills the other
        /// borders.
        /// </summary>
        private readonly Microsoft.UI.Xaml.Media.SolidColorBrush _selectedColor = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 152, 251, 152));
        private readonly Microsoft.UI.Xaml.Media.SolidColorBrush _unselectedColor = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 255, 255));

        public TestQuestionReportView()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Only assigns the two fields and touches no controls, so it does not depend on the visual
        /// tree.
        /// </summary>
        public void Initialize(TestQuestion testQuestion, Action onBack)
        {
            _currentTestQuestion = testQuestion;
            _onBack = onBack;
        }

        /// <summary>
        /// Pairs the constructor with Initialize so a caller gets a view that is already set up.
        /// </summary>
        public static TestQuestionReportView CreateTestQuestionReportView(TestQuestion testQuestion, Action onBack)
        {
            var view = new TestQuestionReportView();
            view.Initialize(testQuestion, onBack);
            return view;
        }

        /// <summary>
        /// Exceptions thrown by the host's callback are caught here and do not propagate out of the
        /// click handler.
        /// </summary>
        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                _onBack?.Invoke();
            }
            catch (Exception ex)
            {
                // Back button error - silently continue
            }
        }

        private void Option1_Tapped(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e)
        {
            SelectOption(TestQuestionReportOption.AnswerIncorrect);
        }

        private void Option2_Tapped(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e)
        {
            SelectOption(TestQuestionReportOption.AnswerExplanationMismatch);
        }

        private void Option3_Tapped(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e)
        {
            SelectOption(TestQuestionReportOption.Other);
        }

        /// <summary>
        /// Every tap handler funnels through here, so the stored choice, the highlighting and the
        /// send button stay in step.
        /// </summary>
        private void SelectOption(TestQuestionReportOption option)
        {
            _selectedOption = option;
            UpdateOptionVisualStates();
            UpdateSendButtonVisibility();
        }

        /// <summary>
        /// Resets all three borders first and then highlights at most one. NoneSelected matches no
        /// case and leaves all three unselected.
        /// </summary>
        private void UpdateOptionVisualStates()
        {
            Option1Border.Background = _unselectedColor;
            Option2Border.Background = _unselectedColor;
            Option3Border.Background = _unselectedColor;

            switch (_selectedOption)
            {
                case TestQuestionReportOption.AnswerIncorrect:
                    Option1Border.Background = _selectedColor;
                    break;
                case TestQuestionReportOption.AnswerExplanationMismatch:
                    Option2Border.Background = _selectedColor;
                    break;
                case TestQuestionReportOption.Other:
                    Option3Border.Background = _selectedColor;
                    break;
            }
        }

        /// <summary>
        /// Example: with Other chosen and a description of "   ", trimming leaves an empty string,
        /// so the button stays collapsed. Typing "x" raises TextChanged, which calls this again and
        /// shows the button.
        /// </summary>
        private void UpdateSendButtonVisibility()
        {
            bool shouldShowSend = false;

            switch (_selectedOption)
            {
                case TestQuestionReportOption.AnswerIncorrect:
                case TestQuestionReportOption.AnswerExplanationMismatch:
                    shouldShowSend = true;
                    break;
                case TestQuestionReportOption.Other:
                    shouldShowSend = !string.IsNullOrEmpty(DescriptionTextBox.Text.Trim());
                    break;
                case TestQuestionReportOption.NoneSelected:
                default:
                    shouldShowSend = false;
                    break;
            }

            SendButton.Visibility = shouldShowSend ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        }

        /// <summary>
        /// Only the Other option depends on the text, so typing under any other option skips the
        /// recheck.
        /// </summary>
        private void DescriptionTextBox_TextChanged(object sender, Microsoft.UI.Xaml.Controls.TextChangedEventArgs e)
        {
            if (_selectedOption == TestQuestionReportOption.Other)
            {
                UpdateSendButtonVisibility();
            }
        }

        /// <summary>
        /// The Try Again button in ShowCriticalErrorDialog also calls this directly, with null
        /// sender and args, which the handler never reads.
        /// </summary>
        private async void SendButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isSubmitting) return;
            
            // Disables the button and dims it before any work starts; RestoreSubmitButton undoes
            // all of this.
            _isSubmitting = true;
            SendButton.IsEnabled = false;
            SendButton.Opacity = 0.5;
            SendButton.Content = "Processing...";
            
            try
            {
                // Capture all needed data BEFORE navigation against orphaning
                var issueType = GetIssueCategory(_selectedOption);
                // Reads the TextBox here on the UI thread, because the Task.Run body below runs on
                // a pool thread and must not touch controls.
                var description = DescriptionTextBox.Text.Trim();
                
                // Navigate back IMMEDIATELY to ensure UI responsiveness
                _onBack?.Invoke();
                
                // Process submission in background - don't await to prevent blocking
                _ = Task.Run(async () =>
                {
                    // The discarded task would otherwise lose its exceptions, so they are turned
                    // into an error notification.
                    try
                    {
                        await ProcessQuestionReportSubmissionWithFeedback(issueType, description);
                    }
                    catch (Exception ex)
                    {
                        await ShowPostNavigationFeedback(false, $"Question report submission error: {ex.Message}");
                    }
                });
            }
            catch (Exception ex)
            {
                // Reached only if something fails before the background task is started. The
                // button is re-enabled so the dialog's retry can run the handler again.
                RestoreSubmitButton();
                await ShowCriticalErrorDialog("Question Report Error", $"An error occurred while preparing your question report: {ex.Message}\n\nWould you like to try again?", true);
            }
        }

        /// <summary>
        /// Any unmatched value, including NoneSelected, falls back to Other.
        /// </summary>
        private FeedbackManager.IssueCategory GetIssueCategory(TestQuestionReportOption option)
        {
            return option switch
            {
                TestQuestionReportOption.AnswerIncorrect => FeedbackManager.IssueCategory.IncorrectAnswer,
                TestQuestionReportOption.AnswerExplanationMismatch => FeedbackManager.IssueCategory.ExplanationMismatch,
                TestQuestionReportOption.Other => FeedbackManager.IssueCategory.Other,
                _ => FeedbackManager.IssueCategory.Other
            };
        }

        /// <summary>
        /// Only the first subject is used. A null or empty subject list gives "Unknown Test", and
        /// an unlisted subject gives "Subject: " followed by the enum name.
        /// </summary>
        private string GetTestTypeFromQuestion(TestQuestion? testQuestion)
        {
            if (testQuestion?.Subject == null || !testQuestion.Subject.Any())
                return "Unknown Test";

            var subject = testQuestion.Subject.First();
            return subject switch
            {
                TestSubject.MathKnowledgeSkills => "Math Test",
                TestSubject.ReadingComprehension => "Reading Test",
                TestSubject.MechanicalComprehension => "Mechanical Comprehension Test",
                TestSubject.AviationNauticalInformation => "Aviation and Nautical Information Test",
                TestSubject.FullASTB => "Full ASTB Test",
                _ => $"Subject: {subject}"
            };
        }

        /// <summary>
        /// Runs the submission against a 30000 ms delay. If the delay finishes first, the user is
        /// told the report may not have arrived. The submission itself is not cancelled; it simply
        /// goes unobserved.
        /// </summary>
        private async Task ProcessQuestionReportSubmissionWithFeedback(FeedbackManager.IssueCategory issueType, string description)
        {
            try
            {
                var emailTask = SubmitQuestionReportEmailAsync(issueType, description);
                var timeoutTask = Task.Delay(30000);
                
                var completedTask = await Task.WhenAny(emailTask, timeoutTask);
                
                if (completedTask == timeoutTask)
                {
                    await ShowPostNavigationFeedback(false, "The question report request timed out. Your report may not have been sent. Please try again if the issue persists.");
                    return;
                }
                
                // emailTask has already completed here, so awaiting it just reads the result.
                bool success = await emailTask;
                if (success)
                {
                    await ShowPostNavigationFeedback(true, "Your question report has been submitted successfully! Thank you for helping improve our test questions.");
                }
                else
                {
                    await ShowPostNavigationFeedback(false, "There was an issue submitting your question report. Please try again or contact support if the problem persists.");
                }
            }
            catch (Exception ex)
            {
                await ShowPostNavigationFeedback(false, $"Question report submission error: {ex.Message}");
            }
        }

        /// <summary>
        /// Turns both a missing question and any exception from FeedbackManager into false, so the
        /// caller has a single failure signal. The signed-in user's email comes from AuthService,
        /// and the last argument is passed as null.
        /// </summary>
        private async Task<bool> SubmitQuestionReportEmailAsync(FeedbackManager.IssueCategory issueType, string description)
        {
            try
            {
                if (_currentTestQuestion == null)
                    return false;

                return await FeedbackManager.Instance.SubmitTestQuestionFeedbackAsync(
                    _currentTestQuestion, 
                    issueType, 
                    description,
                    AuthService.Instance.CurrentEmail,
                    null);

            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Does its work synchronously and returns a completed task, so both the success and
        /// failure paths can await it the same way.
        /// </summary>
        private Task ShowPostNavigationFeedback(bool success, string message)
        {
            if (success)
            {
                NotificationService.Instance.ShowSuccess("Success", message);
            }
            else
            {
                NotificationService.Instance.ShowError("Notice", message);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Always offers Cancel; Try Again is added only when showTryAgain is true. Failures while
        /// building or showing the dialog are dropped.
        /// </summary>
        private async Task ShowCriticalErrorDialog(string title, string message, bool showTryAgain = false)
        {
            try
            {
                var dialog = new ContentDialog
                {
                    Title = title,
                    Content = message,
                    CloseButtonText = "Cancel",
                    XamlRoot = this.XamlRoot
                };

                if (showTryAgain)
                {
                    dialog.PrimaryButtonText = "Try Again";
                    dialog.PrimaryButtonClick += async (s, e) =>
                    {
                        // Setting Cancel stops the dialog's own closing step. The handler then
                        // hides the dialog itself and waits briefly before re-running the send
                        // handler.
                        e.Cancel = true;
                        dialog.Hide();
                        await Task.Delay(100);
                        // The guard lets this call through because RestoreSubmitButton has already
                        // cleared _isSubmitting.
                        SendButton_Click(null, null);
                    };
                }

                await dialog.ShowAsync();
            }
            catch (Exception ex)
            {
                // Critical error dialog error - silently continue
            }
        }

        /// <summary>
        /// Reverses the disabled, dimmed "Processing..." state that SendButton_Click sets,
        /// restoring the button's normal label.
        /// </summary>
        private void RestoreSubmitButton()
        {
            _isSubmitting = false;
            
            SendButton.IsEnabled = true;
            SendButton.Opacity = 1.0;
            SendButton.Content = "Send Report";
        }
    }
}
