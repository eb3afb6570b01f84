/*
 * Shows one page of a four-entry feature tour, chosen by OnboardingManager's current page index,
 * with back and next buttons that only report to OnboardingManager.
 */
using QuadeLia.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace QuadeLia.Views
{
    /// <summary>
    /// One page of the four-page feature tour. MainWindow builds a new view on every page change,
    /// so the page is read once, from OnboardingManager, when the view is made.
    /// </summary>
    public sealed partial class OnboardingFeatureTourView : UserControl
    {
        private static readonly (string Title, string Body)[] Pages =
        {
            ("Lessons", "Study each subject lesson by lesson, with review questions at the end of every lesson."),
            ("Flashcards", "Drill the facts you need with ready-made decks, or add cards of your own."),
            ("Practice tests", "Take timed subject tests and a full practice run, then review every answer."),
            ("Simulators", "Practise the performance tests, track your progress and book coaching when you need it.")
        };

        public OnboardingFeatureTourView()
        {
            InitializeComponent();

            // The index is read once and used directly as an array index, so it must lie in 0 to
            // 3; any other value makes the array access throw.
            var page = OnboardingManager.Instance.CurrentFeatureTourPage;
            PageTitleTextBlock.Text = Pages[page].Title;
            PageBodyTextBlock.Text = Pages[page].Body;
            // Page index 0 reads "1 of 4".
            PageIndicatorTextBlock.Text = $"{page + 1} of {Pages.Length}";
            // The first page has no earlier page, so Back is hidden there.
            BackButton.Visibility = page > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            OnboardingManager.Instance.GoToPreviousTourPageIfPossible();
        }

        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            // Next has no page check here; what follows the last page is decided by
            // AdvanceToNextState.
            OnboardingManager.Instance.AdvanceToNextState();
        }
    }
}
