/*
 * Shows one unfinished full run as a card: a two-part title, the last-updated date, progress text
 * and a row of coloured segments, one per plan code. Render runs when the control loads and
 * whenever Summary changes, and does nothing while Summary is null; BuildSegments rebuilds the
 * segment grid from scratch each time. The Continue button raises ContinueRequested with the
 * current summary and is disabled when the summary needs a remote update.
 * FullRunUserProgressCardTitle fills a TextBlock with a bold prefix run and an optional smaller
 * suffix run.
 */
using System;
using QuadeLia.Models;
using QuadeLia.Services;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;

namespace QuadeLia.Views.UserProgress.Cards
{
    public sealed partial class FullRunProgressCard : UserControl
    {
        /// <summary>
        /// Registering OnSummaryChanged as the change callback makes every new Summary value
        /// re-render the card; the default value is null.
        /// </summary>
        public static readonly DependencyProperty SummaryProperty =
            DependencyProperty.Register(
                nameof(Summary),
                typeof(FullRunSessionSummary),
                typeof(FullRunProgressCard),
                new PropertyMetadata(null, OnSummaryChanged));

        public FullRunSessionSummary? Summary
        {
            get => (FullRunSessionSummary?)GetValue(SummaryProperty);
            set => SetValue(SummaryProperty, value);
        }

        public event EventHandler<FullRunSessionSummary>? ContinueRequested;

        public FullRunProgressCard()
        {
            InitializeComponent();
            // Rendering again on Loaded repaints the card each time it enters the visual tree,
            // even when Summary has not changed.
            Loaded += (_, _) => Render();
        }

        private static void OnSummaryChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            (sender as FullRunProgressCard)?.Render();
        }

        private void Render()
        {
            if (Summary == null)
                return;

            FullRunUserProgressCardTitle.Apply(TitleTextBlock, Summary.Kind, Summary.PresetKey);
            // DateTime.MinValue marks a missing timestamp and yields an empty date instead of a
            // formatted one.
            DateTakenTextBlock.Text = Summary.LastUpdated == DateTime.MinValue
                ? string.Empty
                : FullRunPlan.FormatUserProgressCardDate(Summary.LastUpdated);
            ProgressTextBlock.Text = Summary.ProgressText;
            // A required remote update disables Continue and shows the notice; otherwise the
            // button is enabled and the notice collapsed.
            ContinueButton.IsEnabled = !Summary.RemoteUpdateRequired;
            UpdateRequiredText.Visibility = Summary.RemoteUpdateRequired ? Visibility.Visible : Visibility.Collapsed;

            BuildSegments();
        }

        private void BuildSegments()
        {
            // Clearing columns and children first keeps segments from piling up across repeated
            // renders.
            SegmentsGrid.ColumnDefinitions.Clear();
            SegmentsGrid.Children.Clear();

            // The null-forgiving operator relies on Render, the only caller, having already
            // returned when Summary is null.
            var codes = Summary!.PlanCodes;
            var blue = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0, 122, 255)); // #FF007AFF
            var orange = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 149, 0)); // #FFFF9500
            var cream = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 209, 209, 214)); // #FFD1D1D6
            var label = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 142, 142, 147)); // #FF8E8E93

            for (var i = 0; i < codes.Count; i++)
            {
                SegmentsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                // Inner edges get a margin of 2 each, so neighbours sit 4 apart while the outer
                // edges stay flush: with three codes the left/right margins are 0/2, 2/2 and 2/0.
                var stack = new StackPanel
                {
                    Spacing = 4,
                    Margin = new Thickness(i == 0 ? 0 : 2, 0, i == codes.Count - 1 ? 0 : 2, 0)
                };

                // Completion wins: a completed code gets the blue brush even if it equals
                // NextPlanCode; orange marks the next code, matched case-insensitively, only while
                // the run is incomplete; every other code gets the cream brush.
                var fill = Summary.IsPlanCodeCompleted(codes[i])
                    ? blue
                    : (!Summary.IsComplete && string.Equals(codes[i], Summary.NextPlanCode, StringComparison.OrdinalIgnoreCase)
                        ? orange
                        : cream);

                stack.Children.Add(new Border
                {
                    Height = 10,
                    CornerRadius = new CornerRadius(5),
                    Background = fill
                });

                stack.Children.Add(new TextBlock
                {
                    Text = codes[i],
                    FontSize = 11,
                    Foreground = label,
                    HorizontalAlignment = HorizontalAlignment.Center
                });

                Grid.SetColumn(stack, i);
                SegmentsGrid.Children.Add(stack);
            }
        }

        private void OnContinueClick(object sender, RoutedEventArgs e)
        {
            // Handlers receive the card as sender and the current Summary as the event argument.
            ContinueRequested?.Invoke(this, Summary!);
        }
    }

    /// <summary>
    /// User progress unfinished-run cards — bold prefix matches the Continue / Study practice header; suffix matches practice preset labels.
    /// </summary>
    internal static class FullRunUserProgressCardTitle
    {
        private static readonly FontFamily TimesNewRoman = new("Times New Roman");

        public static void Apply(TextBlock target, FullRunKind kind, string? presetKey)
        {
            // Clearing Inlines first lets Apply be called repeatedly on the same TextBlock without
            // duplicating the title.
            target.Inlines.Clear();

            target.Inlines.Add(new Run
            {
                Text = FullRunPlan.UserProgressCardBoldPrefix(kind),
                FontFamily = TimesNewRoman,
                FontSize = 22,
                FontWeight = FontWeights.Bold
            });

            var suffix = FullRunPlan.UserProgressCardTitleSuffix(kind, presetKey);
            // A null or empty suffix leaves only the bold 22-point prefix; otherwise a
            // normal-weight 20-point run follows it directly, with no space inserted between the
            // two runs by this code.
            if (string.IsNullOrEmpty(suffix))
                return;

            target.Inlines.Add(new Run
            {
                Text = suffix,
                FontFamily = TimesNewRoman,
                FontSize = 20,
                FontWeight = FontWeights.Normal
            });
        }
    }
}
