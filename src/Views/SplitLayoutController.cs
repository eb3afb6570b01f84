/*
 * Rebuilds the host grid's tracks from LandscapeLayoutPreferences whenever the mode changes and
 * moves the question and answer elements into their tracks. Pointer events on the grip change the
 * guideline while the user drags, resizing the two star columns directly. Image fitting runs
 * later, queued at low priority on the dispatcher, so it reads the widths left by the latest
 * layout. Preferences and the isDragging flag are the state shared between the layout and the drag
 * handlers.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Shapes;
using QuadeLia.Services;

namespace QuadeLia.Views;

/// <summary>
/// Arranges a question screen's content host: stacked (question above a horizontal divider and
/// the answers) or split side by side with a draggable vertical grip. CycleLayoutMode steps
/// stacked, split with the question on the left, split with the question on the right.
/// </summary>
public sealed class SplitLayoutController
{
    private readonly Grid contentHost;
    private readonly ScrollViewer questionScrollViewer;
    private readonly FrameworkElement answersHost;
    private readonly Rectangle horizontalDivider;
    private readonly SplitDividerGrip verticalGrip;
    private readonly RichTextBlock questionText;
    private readonly DispatcherQueue dispatcherQueue;
    /// <summary>
    /// Becomes true only when the grip captures the pointer; release and capture loss clear it.
    /// </summary>
    private bool isDragging;

    /// <summary>
    /// Created with each controller. GuidelinePercent is used as a fraction of the host width, 0.4
    /// giving columns of 0.4* and 0.6*.
    /// </summary>
    public LandscapeLayoutPreferences Preferences { get; } = new();

    public SplitLayoutController(
        Grid contentHost,
        ScrollViewer questionScrollViewer,
        FrameworkElement answersHost,
        Rectangle horizontalDivider,
        SplitDividerGrip verticalGrip,
        RichTextBlock questionText,
        DispatcherQueue dispatcherQueue)
    {
        this.contentHost = contentHost;
        this.questionScrollViewer = questionScrollViewer;
        this.answersHost = answersHost;
        this.horizontalDivider = horizontalDivider;
        this.verticalGrip = verticalGrip;
        this.questionText = questionText;
        this.dispatcherQueue = dispatcherQueue;

        verticalGrip.PointerPressed += OnGripPointerPressed;
        verticalGrip.PointerMoved += OnGripPointerMoved;
        verticalGrip.PointerReleased += OnGripPointerReleased;
        // Clearing the flag on capture loss keeps later moves from resizing the panes after the
        // drag has been interrupted.
        verticalGrip.PointerCaptureLost += (_, _) => isDragging = false;

        // Lays out the grid at once so it matches the preferences before any cycling happens.
        RefreshLayout();
    }

    public void CycleLayoutMode()
    {
        if (!Preferences.IsSplitLayout)
        {
            Preferences.IsSplitLayout = true;
            Preferences.IsQuestionOnLeft = true;
        }
        else if (Preferences.IsQuestionOnLeft)
        {
            Preferences.IsQuestionOnLeft = false;
        }
        else
        {
            // IsQuestionOnLeft is reset to true so that the next cycle starts again at split with
            // the question on the left.
            Preferences.IsSplitLayout = false;
            Preferences.IsQuestionOnLeft = true;
        }

        RefreshLayout();
    }

    public void RefreshLayout()
    {
        // Both collections are cleared because the previous mode may have used the other axis.
        contentHost.RowDefinitions.Clear();
        contentHost.ColumnDefinitions.Clear();

        if (Preferences.IsSplitLayout)
        {
            var guideline = Preferences.GuidelinePercent;
            // With a guideline of 0.3 the columns are 0.3*, Auto for the grip, and 0.7*.
            contentHost.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(guideline, GridUnitType.Star) });
            contentHost.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            contentHost.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1 - guideline, GridUnitType.Star) });
        }
        else
        {
            // Two equal star rows with an Auto row between them for the horizontal divider.
            contentHost.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            contentHost.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            contentHost.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        }

        // Every child first goes back to cell 0 spanning all three tracks, so children that are
        // not placed later cover the whole host.
        foreach (var child in contentHost.Children.OfType<FrameworkElement>())
        {
            Grid.SetRow(child, 0);
            Grid.SetColumn(child, 0);
            Grid.SetRowSpan(child, Preferences.IsSplitLayout ? 1 : 3);
            Grid.SetColumnSpan(child, Preferences.IsSplitLayout ? 3 : 1);
        }

        // Placing these two afterwards overrides the reset above for the question and answer
        // elements.
        Place(questionScrollViewer, questionPane: true);
        Place(answersHost, questionPane: false);

        horizontalDivider.Visibility = Preferences.IsSplitLayout ? Visibility.Collapsed : Visibility.Visible;
        // The divider is moved only when it sits directly in the host grid; in split mode it is
        // collapsed and row 0 is used.
        if (horizontalDivider.Parent == contentHost)
        {
            Grid.SetRow(horizontalDivider, Preferences.IsSplitLayout ? 0 : 1);
            Grid.SetRowSpan(horizontalDivider, 1);
        }

        verticalGrip.Visibility = Preferences.IsSplitLayout ? Visibility.Visible : Visibility.Collapsed;
        if (verticalGrip.Parent == contentHost)
        {
            // The grip always takes column 1, the Auto column between the two panes.
            Grid.SetColumn(verticalGrip, 1);
            Grid.SetColumnSpan(verticalGrip, 1);
        }

        RescaleImagesDeferred();
    }

    /// <summary>
    /// The width the question text can use in the current layout, for sizing images and matrices.
    /// </summary>
    public double GetQuestionContentWidth()
    {
        // Before the first layout pass the ActualWidth values are 0, so the result reflects
        // whatever MarkupParser makes of zero widths.
        return MarkupParser.GetQuestionContentWidthForLayout(
            Preferences.IsSplitLayout,
            contentHost.ActualWidth,
            Preferences.GuidelinePercent,
            Preferences.IsQuestionOnLeft,
            questionScrollViewer.ActualWidth);
    }

    /// <summary>
    /// Fits the question's images to the pane after the next layout pass.
    /// </summary>
    public void RescaleImagesDeferred()
    {
        // Nothing is rescaled when no dispatcher queue was given or the enqueue fails. The
        // preferences are read when the callback runs, not when it is queued.
        dispatcherQueue?.TryEnqueue(DispatcherQueuePriority.Low, () =>
        {
            if (Preferences.IsSplitLayout)
            {
                MarkupParser.AdjustImagesForSplitLayout(
                    questionText,
                    contentHost.ActualWidth,
                    Preferences.GuidelinePercent,
                    Preferences.IsQuestionOnLeft);
            }
            else
            {
                MarkupParser.AdjustImagesForStackedLayout(questionText);
            }
        });
    }

    private void Place(FrameworkElement element, bool questionPane)
    {
        // Elements that are not direct children of the host grid are left where they are.
        if (element.Parent != contentHost)
        {
            return;
        }

        if (Preferences.IsSplitLayout)
        {
            // For example, answers with the question on the left compare false to true, so they go
            // to column 2.
            var onLeft = questionPane == Preferences.IsQuestionOnLeft;
            Grid.SetColumn(element, onLeft ? 0 : 2);
            Grid.SetColumnSpan(element, 1);
        }
        else
        {
            // Stacked mode always puts the question on top; IsQuestionOnLeft is ignored here.
            Grid.SetRow(element, questionPane ? 0 : 2);
            Grid.SetRowSpan(element, 1);
        }
    }

    private void OnGripPointerPressed(object sender, PointerRoutedEventArgs e)
    {
        // If capture fails, isDragging stays false and the move handler ignores the pointer.
        isDragging = verticalGrip.CapturePointer(e.Pointer);
        e.Handled = true;
    }

    private void OnGripPointerMoved(object sender, PointerRoutedEventArgs e)
    {
        // The width check avoids dividing by zero before the host has been measured.
        if (!isDragging || contentHost.ActualWidth <= 0)
        {
            return;
        }

        // The guideline is the left pane's share of the width.
        var x = e.GetCurrentPoint(contentHost).Position.X;
        // For example, x = 300 on a 1000-wide host gives a guideline of 0.3.
        Preferences.GuidelinePercent = x / contentHost.ActualWidth;
        // Only the two star widths change here, so children are not moved again and images are not
        // rescaled while the drag lasts.
        contentHost.ColumnDefinitions[0].Width = new GridLength(Preferences.GuidelinePercent, GridUnitType.Star);
        contentHost.ColumnDefinitions[2].Width = new GridLength(1 - Preferences.GuidelinePercent, GridUnitType.Star);
        e.Handled = true;
    }

    private void OnGripPointerReleased(object sender, PointerRoutedEventArgs e)
    {
        if (!isDragging)
        {
            return;
        }

        isDragging = false;
        verticalGrip.ReleasePointerCapture(e.Pointer);
        // Images are fitted once, after the drag has ended, to the final pane width.
        RescaleImagesDeferred();
        e.Handled = true;
    }
}
