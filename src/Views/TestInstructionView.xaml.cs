/*
 * Shows the instructions screen for one test subject and hands the start decision back to the
 * host. Initialize stores the index, casts it to TestSubject, fills the title, instructions,
 * question count, time limit and icon, then scrolls to the top. While a full ASTB run is active, a
 * component progress line is shown and the question count passes through FullAstbQaOverrides. The
 * start button raises one of two events chosen by the stored index, so the host does the actual
 * navigation.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using QuadeLia.Models;
using QuadeLia.Services;

namespace QuadeLia.Views;

public sealed partial class TestInstructionView : UserControl
{
    private int _selectedTestIndex;
    private TestSubject _currentTestSubject;

    public event EventHandler<int> StartTestRequested;
    public event EventHandler<int> NavigateToStandardTestRequested;

    public TestInstructionView()
    {
        InitializeComponent();
    }

    public void Initialize(int testIndex)
    {
        _selectedTestIndex = testIndex;
        // The index is used directly as the enum value, so the caller's index order must match
        // TestSubject's ordering.
        _currentTestSubject = (TestSubject)testIndex;
        UpdateTestContent();
        ResetScrollToTop();
    }

    private void UpdateTestContent()
    {
        TestTitleTextBlock.Text = TestConfiguration.NavigationTitles.GetTitle(_currentTestSubject);

        if (FullASTBManager.Instance.IsFullASTBActive)
        {
            int componentNum = FullASTBManager.Instance.GetComponentNumber(_currentTestSubject);
            ComponentProgressTextBlock.Text = $"Component {componentNum} of {FullASTBManager.Instance.TotalComponents}";
            ComponentProgressTextBlock.Visibility = Visibility.Visible;
        }
        else
        {
            ComponentProgressTextBlock.Visibility = Visibility.Collapsed;
        }

        InstructionsTextBlock.Text = TestConfiguration.Instructions.GetInstructions(_currentTestSubject);

        // The loader's maximum is adjusted by FullAstbQaOverrides using the full ASTB flag, so the
        // shown count can differ from the loader's value during a full run.
        int questionCount = FullAstbQaOverrides.AcademicQuestions(
            QuestionLoaderService.Instance.GetMaxQuestions(_currentTestSubject),
            FullASTBManager.Instance.IsFullASTBActive);
        // Treated as seconds and converted with integer division, which truncates: 150 shows as 2
        // min.
        int timeLimit = QuestionLoaderService.Instance.GetTimeLimit(_currentTestSubject) / 60;

        QuestionsValueTextBlock.Text = questionCount.ToString();
        TimeLimitValueTextBlock.Text = $"{timeLimit} min";

        // Any failure while building the Uri or image, such as a malformed path, hides the icon
        // instead of letting the exception escape.
        try
        {
            string iconPath = TestConfiguration.Icons.GetIconPath(_currentTestSubject);
            TestIcon.Source = new BitmapImage(new Uri(iconPath));
            TestIcon.Visibility = Visibility.Visible;
        }
        catch (Exception)
        {
            TestIcon.Visibility = Visibility.Collapsed;
        }
    }

    private void OnStartTestClick(object sender, RoutedEventArgs e)
    {
        ResetScrollToTop();

        // Indices 0 through 3 go to the standard test flow; any other index, including a negative
        // one, raises StartTestRequested.
        if (_selectedTestIndex >= 0 && _selectedTestIndex <= 3)
        {
            NavigateToStandardTestRequested?.Invoke(this, _selectedTestIndex);
        }
        else
        {
            StartTestRequested?.Invoke(this, _selectedTestIndex);
        }
    }

    private void ResetScrollToTop()
    {
        if (MainScrollViewer != null)
        {
            MainScrollViewer.ScrollToVerticalOffset(0);
        }
    }
}
