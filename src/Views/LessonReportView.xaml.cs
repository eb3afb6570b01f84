/*
 * A WinUI user control that collects a free-text problem report and sends it to FeedbackManager as
 * test, review-question, subject or lesson feedback. The kind of feedback depends on the context
 * that the static factory methods store. Pressing Send reads and trims the description, calls the
 * back callback at once, and finishes the submission on a thread-pool task. The result of that
 * task is reported through NotificationService. The Send button is shown and enabled only while
 * the description holds non-whitespace text, and a flag blocks a second submission from starting.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Interop;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Text;
using QuadeLia.Services;
using QuadeLia.Models;

namespace QuadeLia.Views
{
    public sealed partial class LessonReportView : UserControl
    {
        /// <summary>
        /// Navigation callback run by both the Back button and Send; every call uses ?. so a view
        /// built without a setup method simply stays put.
        /// </summary>
        private Action onBack;
        /// <summary>
        /// Becomes the lesson or subject name in the submission, with "Unknown Lesson" or "Unknown
        /// Subject" used when it is empty.
        /// </summary>
        private string _contextTitle = string.Empty;
        /// <summary>
        /// Compared case-insensitively with "TestReviewView", "LessonSelectionView" and
        /// "SyllabusView" to choose the feedback kind.
        /// </summary>
        private string _contextType = string.Empty;
        private bool _isTestReport = false;
        /// <summary>
        /// Filled only by CreateReportViewWithReviewQuestion, and only used when the view is not in
        /// a test context.
        /// </summary>
        private ReviewQuestion? _currentReviewQuestion;
        private CompletedTestData? _currentTestData;
        /// <summary>
        /// Set at the start of a send and cleared only by RestoreSubmitButton, which runs only if
        /// preparing the report throws; after a successful hand-off it stays true, so this instance
        /// sends just one report.
        /// </summary>
        private bool _isSubmitting = false;

        public LessonReportView()
        {
            InitializeComponent();
            // TextChanged is hooked up and the initial button state applied once the control is
            // loaded.
            this.Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Wire up text changed event for dynamic send button state
            DescriptionBox.TextChanged += UpdateSendButtonState;
            // Applies the rule immediately, so an empty box starts with the Send button hidden and
            // disabled.
            UpdateSendButtonState(this, new RoutedEventArgs());
        }

        private static string GetAuthenticatedReporterEmail()
        {
            // A null email and any exception from reading it both become an empty string, so a
            // report can still be sent without a reporter address.
            try
            {
                return (AuthService.Instance.CurrentEmail ?? string.Empty).Trim();
            }
            catch
            {
                return string.Empty;
            }
        }

        public void SetupNavigation(Action onBack)
        {
            this.onBack = onBack;
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            // Exceptions from the callback are swallowed, leaving the user on this view with no
            // error shown.
            try
            {
                onBack?.Invoke();
            }
            catch (Exception)
            {
            }
        }

        private async void SendButton_Click(object sender, RoutedEventArgs e)
        {
            // Re-entrancy guard for double clicks and for the dialog's Try Again path, which calls
            // this handler directly.
            if (_isSubmitting)
            {
                return;
            }

            _isSubmitting = true;
            
            // Update UI immediately to show sending state
            SendButton.IsEnabled = false;
            SendButton.Opacity = 0.5D;
            SendButton.Content = "Processing...";

            try
            {
                var userEmail = GetAuthenticatedReporterEmail();
                // The reporter name is always sent as an empty string.
                var userName = string.Empty;

                // Extract description content once
                var description = "";
                // Reads the whole rich-text document as plain text; the trimmed copy is what is
                // submitted.
                DescriptionBox.Document.GetText(TextGetOptions.None, out description);
                description = description.Trim();

                // Navigate back before the report is processed
                onBack?.Invoke();

                // Fire and forget background processing
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // Runs on a thread-pool thread after navigation, so the outcome can only
                        // reach the user through notifications, not through this view.
                        await ProcessReportSubmissionWithFeedback(userEmail, userName, description);
                    }
                    catch (Exception ex)
                    {
                        await ShowPostNavigationFeedback(false, $"Report submission error: {ex.Message}");
                    }
                });
            }
            catch (Exception ex)
            {
                // Reached only if something before the hand-off throws: the button is reset and
                // the flag cleared, so Try Again can pass the guard.
                RestoreSubmitButton();
                await ShowCriticalErrorDialog("Report Error", $"An error occurred while preparing your report: {ex.Message}\n\nWould you like to try again?", showTryAgain: true);
            }
        }

        /// <summary>
        /// Used both as the TextChanged handler and as a direct call; sender and e are ignored.
        /// </summary>
        private void UpdateSendButtonState(object sender, RoutedEventArgs e)
        {
            // Extract description content
            var description = "";
            DescriptionBox.Document.GetText(TextGetOptions.None, out description);

            // Check if description has any content (not empty or just whitespace)
            var descriptionValid = !string.IsNullOrWhiteSpace(description);

            // Update Send button opacity and clickability based on description validity
            SendButton.Opacity = descriptionValid ? 1.0 : 0.0;
            // Opacity 0 alone would leave an invisible button clickable, so hit testing and
            // IsEnabled are switched off too. For example, text of "   " counts as whitespace
            // only, so the button is hidden.
            SendButton.IsHitTestVisible = descriptionValid;
            SendButton.IsEnabled = descriptionValid;
        }

        /// <summary>
        /// Factory method to create LessonReportView with proper navigation setup
        /// </summary>
        public static LessonReportView CreateReportView(Action onBack)
        {
            // No context is set here, so a report from this view falls through to the lesson
            // branch with the title "Unknown Lesson".
            var reportView = new LessonReportView();
            reportView.SetupNavigation(onBack);

            return reportView;
        }

        /// <summary>
        /// Sets up the report view with context for better customization
        /// </summary>
        public void SetupReportContext(string contextTitle, string contextType, Action onBack)
        {
            this.onBack = onBack;
            this._contextTitle = contextTitle ?? string.Empty;
            this._contextType = contextType ?? string.Empty;

            // Customize the view based on context
            _isTestReport = _contextType.Equals("TestReviewView", StringComparison.OrdinalIgnoreCase);

            // If this is a test report, customize the titles and prompts
            if (_isTestReport)
            {
                // Other contexts keep the prompt texts defined in the XAML.
                CustomizeForTestReport();
            }
        }

        /// <summary>
        /// Customizes the UI for test reporting context
        /// </summary>
        private void CustomizeForTestReport()
        {
            // Update navigation title
            if (FindName("NavTitle") is TextBlock navTitle)
            {
                // Each FindName lookup is checked with a type pattern, so a missing or
                // non-TextBlock element is skipped silently.
                navTitle.Text = "Report a Problem or Suggestion";
            }

            // Update prompt text block
            if (FindName("PromptTextBlock") is TextBlock promptBlock)
            {
                promptBlock.Text = "Found an issue or have a suggestion for this test, the subjects covered, or anything else? Let us know here. We value your feedback and will work to address it promptly. Thank you for helping us improve. Your feedback matters. Note that you can report a specific question by selecting the question and reporting it from the explanation window.";
            }

            // Update description label
            if (FindName("DescriptionLabel") is TextBlock descLabel)
            {
                descLabel.Text = "Please Describe the Issue or Suggestions:";
            }
        }

        /// <summary>
        /// Factory method to create LessonReportView with full context
        /// </summary>
        public static LessonReportView CreateReportViewWithContext(
            string fromView,
            string contentTitle,
            Action onBack)
        {
            var reportView = new LessonReportView();
            // The arguments are passed in a different order: fromView becomes the context type and
            // contentTitle becomes the title.
            reportView.SetupReportContext(contentTitle, fromView, onBack);

            return reportView;
        }

        /// <summary>
        /// Factory method to create LessonReportView for a specific review question
        /// </summary>
        public static LessonReportView CreateReportViewWithReviewQuestion(
            string fromView,
            string contentTitle,
            ReviewQuestion reviewQuestion,
            Action onBack)
        {
            var reportView = new LessonReportView();
            reportView.SetupReportContext(contentTitle, fromView, onBack);
            // Assigned after SetupReportContext; if fromView is "TestReviewView", the test branch
            // takes precedence and this question is not sent.
            reportView._currentReviewQuestion = reviewQuestion;
            return reportView;
        }

        public static LessonReportView CreateReportViewWithTestData(
            string fromView,
            CompletedTestData testData,
            Action onBack)
        {
            var reportView = new LessonReportView();
            // With null testData the title falls back to "Test Review", and _currentTestData
            // remains null.
            reportView.SetupReportContext(testData?.TestTitle ?? "Test Review", fromView, onBack);
            reportView._currentTestData = testData;
            return reportView;
        }


        /// <summary>
        /// Processes report submission in background
        /// </summary>
        private async Task ProcessReportSubmissionWithFeedback(
            string userEmail,
            string userName,
            string description)
        {
            try
            {
                // Add timeout to prevent hanging if email service is slow
                var emailTask = SubmitReportEmailAsync(userEmail, userName, description);
                // 30000 ms, i.e. 30 seconds.
                var timeoutTask = Task.Delay(30000); // 30 second timeout

                // WhenAny returns whichever task finishes first; if the timeout wins, the email
                // task is not cancelled and keeps running, but its result is ignored.
                var completedTask = await Task.WhenAny(emailTask, timeoutTask);

                if (completedTask == timeoutTask)
                {
                    // Timeout occurred
                    await ShowPostNavigationFeedback(false, "The report request timed out. Your report may not have been sent. Please try again if the issue persists.");
                    return;
                }

                // The email task has already completed at this point, so this only unwraps its
                // bool.
                var success = await emailTask;

                // Show the outcome of the submission
                if (success)
                {
                    await ShowPostNavigationFeedback(true, "Your report has been submitted successfully! Thank you for your feedback.");
                }
                else
                {
                    await ShowPostNavigationFeedback(false, "There was an issue submitting your report. Please try again or contact support if the problem persists.");
                }
            }
            catch (Exception emailEx)
            {
                await ShowPostNavigationFeedback(false, $"Report submission error: {emailEx.Message}");
            }
        }
        /// <summary>
        /// Submits the report and returns success status
        /// </summary>
        private async Task<bool> SubmitReportEmailAsync(
            string userEmail,
            string userName,
            string description)
        {
            try
            {
                // Submit the report through the FeedbackManager
                var feedbackManager = FeedbackManager.Instance;
                // Every branch below sends this same category; nothing in this view changes it.
                var issueCategory = FeedbackManager.IssueCategory.Suggestion; // Default to suggestion

                // Determine which type of feedback to submit based on context
                if (_isTestReport || _currentTestData != null)
                {
                    // Submit test review feedback
                    var testData = _currentTestData ?? new CompletedTestData
                    {
                        TestUUID = Guid.NewGuid(),
                        Subject = TestSubject.MathKnowledgeSkills,
                        DateTaken = DateTime.Now,
                        QuestionsAnswered = 0,
                        QuestionsCorrect = 0
                    };

                    var result = await feedbackManager.SubmitTestReviewFeedbackAsync(
                        testData,
                        issueCategory,
                        description,
                        userEmail,
                        userName);
                    return result;
                }
                else if (_currentReviewQuestion != null)
                {
                    // Submit individual lesson review question feedback
                    var lessonTitle = string.IsNullOrEmpty(_contextTitle) ? "Unknown Lesson" : _contextTitle;
                    // The lesson title is passed for both of the first two parameters.
                    var result = await feedbackManager.SubmitLessonReviewQuestionFeedbackAsync(
                        lessonTitle,
                        lessonTitle,
                        _currentReviewQuestion,
                        issueCategory,
                        description,
                        userEmail,
                        userName);
                    return result;
                }
                else if (IsSubjectReportContext())
                {
                    // Submit subject feedback
                    var subjectName = string.IsNullOrEmpty(_contextTitle) ? "Unknown Subject" : _contextTitle;
                    var result = await feedbackManager.SubmitSubjectFeedbackAsync(
                        subjectName,
                        issueCategory,
                        description,
                        userEmail,
                        userName);
                    return result;
                }
                else
                {
                    // Default to lesson feedback
                    var lessonTitle = string.IsNullOrEmpty(_contextTitle) ? "Unknown Lesson" : _contextTitle;
                    bool result = await feedbackManager.SubmitLessonFeedbackAsync(
                        lessonTitle,
                        lessonTitle,
                        issueCategory,
                        description,
                        userEmail,
                        userName);
                    return result;
                }
            }
            catch (Exception)
            {
                // Any exception is turned into false, so the user sees the generic failure notice
                // rather than the exception message.
                return false;
            }
        }

        /// <summary>
        /// Checks if the current context is subject-related (subject menu or syllabus view)
        /// </summary>
        private bool IsSubjectReportContext()
        {
            // Only these two view names count as subject context; any other unrecognised type
            // falls to lesson feedback.
            return _contextType.Equals("LessonSelectionView", StringComparison.OrdinalIgnoreCase) ||
                   _contextType.Equals("SyllabusView", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Shows feedback after navigation
        /// </summary>
        private Task ShowPostNavigationFeedback(bool success, string message)
        {
            // Returns an already completed task so that callers on both the success and failure
            // paths can await it the same way.
            if (success)
            {
                Services.NotificationService.Instance.ShowSuccess("Success", message);
            }
            else
            {
                Services.NotificationService.Instance.ShowError("Notice", message);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Shows critical error dialog that can be instantly dismissed
        /// </summary>
        private async Task ShowCriticalErrorDialog(string title, string message, bool showTryAgain = false)
        {
            // WinUI 3 content dialogs need the XamlRoot of the hosting element before they can be
            // shown.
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
                dialog.PrimaryButtonClick += async (s, args) =>
                {
                    // Cancelling the default close lets the handler hide the dialog itself and
                    // then resend.
                    args.Cancel = true;
                    dialog.Hide();
                    // A short 100 ms pause after Hide before the retry call.
                    await Task.Delay(100);
                    // Null sender and args are fine because SendButton_Click ignores both; the
                    // retry re-reads the current description.
                    SendButton_Click(null, null);
                };
            }

            await dialog.ShowAsync();
        }

        /// <summary>
        /// Restores the Submit button to its normal state
        /// </summary>
        private void RestoreSubmitButton()
        {
            // Clearing the flag is what lets a retry get past the guard in SendButton_Click.
            _isSubmitting = false;
            SendButton.IsEnabled = true;
            SendButton.Opacity = 1.0;
            SendButton.Content = "Send Report";
        }
    }
}
