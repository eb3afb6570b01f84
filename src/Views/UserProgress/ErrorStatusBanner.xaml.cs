/*
 * Shows or hides an error banner driven by the load-error state of the view model bound as
 * DataContext, and lays child elements out in rows through a custom panel. The banner drops its
 * subscription to the previous DataContext, subscribes to the new one's PropertyChanged, and
 * redraws whenever one of three error-related properties changes. The panel measures each child
 * and groups children into rows, capped by an item count per row and by the available width. The
 * arrange pass then regroups the children from their desired sizes and places the rows top to
 * bottom. Changing any of the panel's four layout properties invalidates measure, so both passes
 * rerun.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Windows.Foundation;
using Windows.Foundation.Collections;
using System.ComponentModel;
using QuadeLia.ViewModels;

namespace QuadeLia.Views.UserProgress
{
    public sealed partial class ErrorStatusBanner : UserControl
    {
        /// <summary>
        /// Holds the view model currently subscribed to, so the handler can be detached from it
        /// when DataContext changes again.
        /// </summary>
        private INotifyPropertyChanged _currentViewModel;

        public ErrorStatusBanner()
        {
            InitializeComponent();
            // Subscribing here means each later DataContext assignment runs OnDataContextChanged.
            DataContextChanged += OnDataContextChanged;
        }

        private void OnDataContextChanged(FrameworkElement sender, DataContextChangedEventArgs args)
        {
            // Detaching first keeps a replaced view model from keeping this control alive and from
            // still triggering UpdateUI, and stops a handler from being added twice.
            if (_currentViewModel != null)
            {
                _currentViewModel.PropertyChanged -= OnViewModelPropertyChanged;
                _currentViewModel = null;
            }

            // A DataContext that is null or does not raise PropertyChanged leaves no subscription,
            // and the banner keeps whatever state it last showed.
            if (DataContext is INotifyPropertyChanged viewModel)
            {
                _currentViewModel = viewModel;
                _currentViewModel.PropertyChanged += OnViewModelPropertyChanged;
                // Syncs the banner right away, because a newly bound view model raises no change
                // event for values it already holds.
                UpdateUI();
            }
        }

        private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            string propertyName = e.PropertyName;
            // Only these three names lead to a redraw; a change to any other property is ignored.
            if (propertyName == "HasDataLoadErrors" ||
                propertyName == "DataLoadErrorMessage" ||
                propertyName == "FailedSimulators")
            {
                UpdateUI();
            }
        }

        /// <summary>
        /// Reads the bound UserProgressViewModel and sets both visibilities; any other DataContext
        /// type leaves the controls untouched.
        /// </summary>
        private void UpdateUI()
        {
            if (DataContext is UserProgressViewModel viewModel)
            {
                // The banner grid follows HasDataLoadErrors, independent of the affected-simulator
                // line below.
                ErrorBannerGrid.Visibility = viewModel.HasDataLoadErrors ? Visibility.Visible : Visibility.Collapsed;

                // For example, FailedSimulators "A, B" shows the line "Affected: A, B"; a null or
                // empty value collapses it.
                if (!string.IsNullOrEmpty(viewModel.FailedSimulators))
                {
                    FailedSimulatorsText.Text = "Affected: " + viewModel.FailedSimulators;
                    FailedSimulatorsText.Visibility = Visibility.Visible;
                    // Returning here skips the collapse below, so exactly one of the two branches
                    // sets the text's visibility.
                    return;
                }

                FailedSimulatorsText.Visibility = Visibility.Collapsed;
            }
        }
    }
}

namespace QuadeLia.Views.UserProgress.Panels
{
    /// <summary>
    /// Wraps children into rows, each row capped both by MaximumRowsOrColumns items and by the
    /// available width, with optional fixed item widths and spacing between rows.
    /// </summary>
    public sealed class DynamicWrapPanel : Panel
    {
        /// <summary>
        /// Defaults to Horizontal; a change only invalidates measure, and neither layout pass reads
        /// this value.
        /// </summary>
        public static readonly DependencyProperty OrientationProperty = DependencyProperty.Register(
            nameof(Orientation), typeof(Orientation), typeof(DynamicWrapPanel),
            new PropertyMetadata(Orientation.Horizontal, OnOrientationChanged));

        public Orientation Orientation
        {
            get => (Orientation)GetValue(OrientationProperty);
            set => SetValue(OrientationProperty, value);
        }

        /// <summary>
        /// NaN (the default), zero or a negative value means each child takes its own desired
        /// width; a positive value gives every child that same slot width.
        /// </summary>
        public static readonly DependencyProperty ItemWidthProperty = DependencyProperty.Register(
            nameof(ItemWidth), typeof(double), typeof(DynamicWrapPanel),
            new PropertyMetadata(double.NaN, OnItemWidthChanged));

        public double ItemWidth
        {
            get => (double)GetValue(ItemWidthProperty);
            set => SetValue(ItemWidthProperty, value);
        }

        /// <summary>
        /// Defaults to two items per row; measure treats values below one as one.
        /// </summary>
        public static readonly DependencyProperty MaximumRowsOrColumnsProperty = DependencyProperty.Register(
            nameof(MaximumRowsOrColumns), typeof(int), typeof(DynamicWrapPanel),
            new PropertyMetadata(2, OnMaximumRowsOrColumnsChanged));

        public int MaximumRowsOrColumns
        {
            get => (int)GetValue(MaximumRowsOrColumnsProperty);
            set => SetValue(MaximumRowsOrColumnsProperty, value);
        }

        /// <summary>
        /// Added between rows only, never after the last one.
        /// </summary>
        public static readonly DependencyProperty RowSpacingProperty = DependencyProperty.Register(
            nameof(RowSpacing), typeof(double), typeof(DynamicWrapPanel),
            new PropertyMetadata(0.0, OnRowSpacingChanged));

        public double RowSpacing
        {
            get => (double)GetValue(RowSpacingProperty);
            set => SetValue(RowSpacingProperty, value);
        }

        private static void OnOrientationChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
            (d as DynamicWrapPanel)?.InvalidateMeasure();

        private static void OnItemWidthChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
            (d as DynamicWrapPanel)?.InvalidateMeasure();

        private static void OnMaximumRowsOrColumnsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
            (d as DynamicWrapPanel)?.InvalidateMeasure();

        private static void OnRowSpacingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
            (d as DynamicWrapPanel)?.InvalidateMeasure();

        /// <summary>
        /// Sums row heights, plus spacing, to get the height, and picks rows with the same wrap
        /// rules the arrange pass uses.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            // With unbounded width, MaxValue makes the width test practically never wrap, so only
            // the item cap splits rows.
            double availableWidth = double.IsInfinity(availableSize.Width) ? double.MaxValue : availableSize.Width;
            bool useFixedItemWidth = !double.IsNaN(ItemWidth) && ItemWidth > 0;
            double fixedItemWidth = useFixedItemWidth ? ItemWidth : 0.0;
            // MaximumRowsOrColumns specifies max items per row
            int maxItemsPerRow = Math.Max(1, MaximumRowsOrColumns);

            double currentRowWidth = 0.0;
            int itemsInCurrentRow = 0;
            double currentRowHeight = 0.0;
            double totalHeight = 0.0;
            double maxRowWidth = 0.0;
            int rowCount = 0;

            // Measure items
            foreach (var child in Children)
            {
                if (child == null)
                    continue;

                var element = child as UIElement;
                if (element == null)
                    continue;

                // DesiredSize and Arrange already include the child's margin, so none is added here.
                var margin = new Thickness(0);

                // The framework takes the margin out of the slot when measuring, so the child's
                // content fits inside the fixed width. For example, ItemWidth 200 with margins 8
                // and 8 gives the content 184.
                double itemWidth = useFixedItemWidth 
                    ? Math.Max(0, fixedItemWidth - margin.Left - margin.Right)
                    : Math.Max(0, availableWidth - margin.Left - margin.Right);

                // Height is left unbounded so each child reports its natural height for its slot
                // width.
                element.Measure(new Size(itemWidth, double.PositiveInfinity));

                // Calculate actual width for layout (used in ArrangeOverride)
                double elementWidth = useFixedItemWidth ? fixedItemWidth : (element.DesiredSize.Width + margin.Left + margin.Right);
                // The tallest child in a row sets that row's height.
                double elementHeight = element.DesiredSize.Height + margin.Top + margin.Bottom;

                // Check if we need to wrap to a new row
                // Wrap if: we have items in current row AND (we've reached max items OR item won't fit)
                bool needsWrap = itemsInCurrentRow > 0 && (
                    itemsInCurrentRow >= maxItemsPerRow ||
                    (currentRowWidth > 0 && currentRowWidth + elementWidth > availableWidth)
                );

                if (needsWrap)
                {
                    // Wrap to new row
                    totalHeight += currentRowHeight;
                    // Keeps the widest finished row, which becomes the desired width when the
                    // available width is unbounded.
                    maxRowWidth = Math.Max(maxRowWidth, currentRowWidth);
                    rowCount++;

                    currentRowWidth = 0.0;
                    currentRowHeight = 0.0;
                    itemsInCurrentRow = 0;
                }

                currentRowWidth += elementWidth;
                currentRowHeight = Math.Max(currentRowHeight, elementHeight);
                itemsInCurrentRow++;
            }

            // Add last row
            if (itemsInCurrentRow > 0)
            {
                totalHeight += currentRowHeight;
                maxRowWidth = Math.Max(maxRowWidth, currentRowWidth);
                rowCount++;
            }

            // Add spacing between rows
            if (rowCount > 1 && RowSpacing > 0)
                totalHeight += (rowCount - 1) * RowSpacing;

            // A finite available width is claimed in full, even when every row is narrower.
            double desiredWidth = double.IsInfinity(availableSize.Width) ? maxRowWidth : availableSize.Width;
            // Example: two rows 40 and 60 high with RowSpacing 8 give 108, which is then cut down
            // to the available height if that is smaller.
            double desiredHeight = double.IsInfinity(availableSize.Height) ? totalHeight : Math.Min(totalHeight, availableSize.Height);
            // With no children the total is 0, so the panel still reports a height of 1.
            desiredHeight = Math.Max(desiredHeight, 1.0); // Minimum height to ensure rendering

            return new Size(desiredWidth, desiredHeight);
        }

        /// <summary>
        /// Regroups children into rows from the DesiredSize values set during measure, then places
        /// each row left to right and rows top to bottom.
        /// </summary>
        protected override Size ArrangeOverride(Size finalSize)
        {
            double availableWidth = finalSize.Width;
            var rows = new System.Collections.Generic.List<System.Collections.Generic.List<(UIElement element, Size desiredSize, Thickness margin)>>();
            var currentRow = new System.Collections.Generic.List<(UIElement, Size, Thickness)>();
            double currentRowWidth = 0;
            bool useFixedItemWidth = !double.IsNaN(ItemWidth) && ItemWidth > 0;
            double fixedItemWidth = useFixedItemWidth ? ItemWidth : 0.0;
            // Unlike measure, this is not clamped to one; a value of zero or less still puts every
            // item in its own row, because any non-empty row already meets the count.
            int maxItemsPerRow = MaximumRowsOrColumns;

            // Organize items into rows
            foreach (var child in Children)
            {
                if (child == null)
                    continue;

                var element = child as UIElement;
                if (element == null)
                    continue;

                // DesiredSize and Arrange already include the child's margin, so none is added here.
                var margin = new Thickness(0);
                // Measure has already run, so DesiredSize is the size that pass computed.
                var desiredSize = element.DesiredSize;

                // Calculate width needed for this element
                double elementWidth = useFixedItemWidth 
                    ? fixedItemWidth 
                    : (desiredSize.Width + margin.Left + margin.Right);

                // Check if we need to wrap to a new row
                if (currentRow.Count > 0)
                {
                    bool shouldWrap = false;
                    
                    if (currentRow.Count >= maxItemsPerRow)
                    {
                        shouldWrap = true;
                    }
                    else if (currentRowWidth + elementWidth > availableWidth)
                    {
                        // Example: with width 500, ItemWidth 200 and three items allowed per row,
                        // the third item gives 600 > 500 and starts a new row.
                        shouldWrap = true;
                    }

                    if (shouldWrap)
                    {
                        rows.Add(currentRow);
                        currentRow = new System.Collections.Generic.List<(UIElement, Size, Thickness)>();
                        currentRowWidth = 0;
                    }
                }

                currentRow.Add((element, desiredSize, margin));
                currentRowWidth += elementWidth;
            }

            // Adds the last row, which the loop never closes.
            if (currentRow.Count > 0)
                rows.Add(currentRow);

            // Arrange rows
            double y = 0.0;
            for (int rowIndex = 0; rowIndex < rows.Count; rowIndex++)
            {
                var row = rows[rowIndex];
                // Row height comes from the tallest item, matching the height summed in
                // MeasureOverride.
                double rowHeight = 0.0;

                // Find maximum height for this row
                foreach (var (element, desiredSize, margin) in row)
                {
                    double elementHeight = desiredSize.Height + margin.Top + margin.Bottom;
                    rowHeight = Math.Max(rowHeight, elementHeight);
                }

                // Arrange items in row - items start at top of row
                double x = 0.0;
                foreach (var (element, desiredSize, margin) in row)
                {
                    double elementHeight = desiredSize.Height + margin.Top + margin.Bottom;
                    // Always zero, so every item is aligned to the top of its row rather than
                    // centred in it.
                    double y_offset = 0.0;

                    // The framework offsets the child inside its slot by its margin. For example,
                    // with ItemWidth 200 and margins 8 and 8, the child is placed at x + 8 with
                    // width 184, and the next slot starts at x + 200.
                    double arrangeX = x + margin.Left;
                    double arrangeY = y + y_offset + margin.Top;
                    double arrangeWidth = useFixedItemWidth 
                        ? Math.Max(0, fixedItemWidth - margin.Left - margin.Right)
                        : Math.Max(0, desiredSize.Width);
                    // Items are arranged at their own desired height, not stretched to the row
                    // height.
                    double arrangeHeight = Math.Max(0, desiredSize.Height);

                    element.Arrange(new Windows.Foundation.Rect(arrangeX, arrangeY, arrangeWidth, arrangeHeight));

                    // Each item takes its width in the row
                    double itemWidth = useFixedItemWidth 
                        ? fixedItemWidth 
                        : (desiredSize.Width + margin.Left + margin.Right);
                    // The next slot starts right after this one's full slot width, with no
                    // horizontal spacing between items.
                    x += itemWidth;
                }

                // Advances by the tallest item in the row, so the next row starts below it.
                y += rowHeight;

                // Add spacing between rows (not after last row)
                if (rowIndex < rows.Count - 1)
                    y += RowSpacing;
            }

            // Like measure, reports at least height 1 when there are no rows.
            double finalHeight = Math.Max(y, 1.0);
            return new Size(finalSize.Width, finalHeight);
        }
    }
}
