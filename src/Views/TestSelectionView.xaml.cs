using System;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using QuadeLia.Models;
using QuadeLia.ViewModels;

namespace QuadeLia.Views
{
    public sealed partial class TestSelectionView : UserControl
    {
        public TestSelectionView(TestSelectionViewModel viewModel)
        {
            this.InitializeComponent();
            this.ViewModel = viewModel;
            this.DataContext = ViewModel;
            
            // Subscribe to entitlement changes
            QuadeLia.Services.EntitlementService.Instance.EntitlementChanged += EntitlementService_EntitlementChanged;
            
            // Unsubscribe when unloaded to prevent memory leaks
            this.Unloaded += TestSelectionView_Unloaded;
        }
        
        /// <summary>
        /// Gets the view model for the test selection view.
        /// </summary>
        public ViewModels.TestSelectionViewModel ViewModel { get; }

        private void TestSelectionView_Unloaded(object sender, RoutedEventArgs e)
        {
            QuadeLia.Services.EntitlementService.Instance.EntitlementChanged -= EntitlementService_EntitlementChanged;
        }

        private void EntitlementService_EntitlementChanged()
        {
            // Refresh lock state on the UI thread when possible
            if (DispatcherQueue != null)
            {
                // The event may be raised off the UI thread. Enqueuing moves the view model update
                // onto this view's dispatcher.
                DispatcherQueue.TryEnqueue(() => ViewModel?.RefreshLockState());
            }
            else
            {
                ViewModel?.RefreshLockState();
            }
        }

        /// <summary>
        /// Handles clicking on test cells.
        /// </summary>
        private void OnTestCellClick(object sender, RoutedEventArgs e)
        {
            // Each button's Tag is bound to its own TestCellOption in the item template.
            if (sender is Button button && button.Tag is TestCellOption cellOption)
            {
                // The command takes a position, not the option. An option no longer in the
                // collection gives -1 and the click is ignored.
                var index = ViewModel.TestCellOptions.IndexOf(cellOption);
                if (index >= 0)
                {
                    // Check if test is locked
                    if (cellOption.IsLocked)
                    {
                        // Locked options return here, so a click never starts a locked test.
                        QuadeLia.Services.EntitlementService.Instance.RouteLockedContentAttempt();
                        return;
                    }
                    
                    // Use command binding for consistent behavior
                    ViewModel.SelectTestSubjectCommand.Execute(index);
                }
            }
        }
        
        /// <summary>
        /// Handles size changes on the root grid to adjust layout for the middle viewport.
        /// </summary>
        private void OnRootGridSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // All three size handlers feed the same update. Each one's size is only a fallback for
            // the container's width.
            UpdateLayoutForSize(e.NewSize);
        }
        
        /// <summary>
        /// Handles size changes on the ScrollViewer to adjust layout for the middle viewport.
        /// </summary>
        private void OnScrollViewerSizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateLayoutForSize(e.NewSize);
        }
        
        /// <summary>
        /// Updates the grid layout based on the available width.
        /// </summary>
        private void UpdateLayoutForSize(Windows.Foundation.Size newSize)
        {
            UpdateGridLayout(newSize);
        }

        /// <summary>
        /// Called when the TestOptionsContainer is loaded.
        /// </summary>
        private void OnTestOptionsContainerLoaded(object sender, RoutedEventArgs e)
        {
            // Update grid layout when container is loaded with actual size
            var containerSize = new Windows.Foundation.Size(TestOptionsContainer.ActualWidth, TestOptionsContainer.ActualHeight);
            UpdateGridLayout(containerSize);
        }
        
        /// <summary>
        /// Updates the ItemsWrapGrid layout based on container width to show 2x2 grid.
        /// </summary>
        private void UpdateGridLayout(Windows.Foundation.Size containerSize)
        {
            // Get the ItemsWrapGrid from the ItemsControl's panel
            var itemsPanel = TestOptionsContainer.ItemsPanelRoot as ItemsWrapGrid;
            // ItemsPanelRoot stays null until the ItemsControl has built its panel. Retrying
            // through the dispatcher waits for that pass, and it keeps re-queuing until the panel
            // exists.
            if (itemsPanel == null)
            {
                // Try again later when panel is available
                DispatcherQueue.TryEnqueue(() => UpdateGridLayout(containerSize));
                return;
            }
            
            // Get the actual width of the container (middle viewport)
            double availableWidth = Math.Max(0, TestOptionsContainer.ActualWidth);
            // ActualWidth is 0 before the first layout pass, so the size passed in is used
            // instead. That size may come from the root grid or the ScrollViewer rather than this
            // container.
            if (availableWidth <= 0)
            {
                availableWidth = containerSize.Width;
            }
            
            // Account for padding (20px on each side = 40px total)
            const double horizontalPadding = 40;
            // For example, an available width of 600 gives 560 of content. That fits two columns,
            // each (560 − 16) / 2 = 272 wide.
            double contentWidth = Math.Max(0, availableWidth - horizontalPadding);
            
            // Calculate item width to fit 2 items per row
            // Aim for 2x2 grid (4 cells total) when space allows
            const double itemSpacing = 16;
            const double preferredItemWidth = 200;
            
            // Check if we have enough width for 2 items per row
            // Need: 2 * preferredItemWidth + spacing
            bool canFitTwo = contentWidth >= (preferredItemWidth * 2) + itemSpacing;
            
            // Two columns need content width of at least 416 (2 × 200 + 16), which means an
            // available width of at least 456.
            if (canFitTwo)
            {
                // Wide enough for 2 items per row: set 2x2 grid
                itemsPanel.MaximumRowsOrColumns = 2;
                // Calculate width to fill available space: (contentWidth - spacing) / 2
                double calculatedWidth = (contentWidth - itemSpacing) / 2;
                itemsPanel.ItemWidth = Math.Max(preferredItemWidth, calculatedWidth);
            }
            else
            {
                // Not enough width: stack vertically (1 per row)
                itemsPanel.MaximumRowsOrColumns = 1;
                // Widths are clamped to the range 200–600. For example, an available width of 300
                // gives 260 − 16 = 244. An available width of 200 gives 144, which is raised to
                // 200.
                double calculatedWidth = contentWidth - itemSpacing;
                // Cap at 600px for very wide windows to prevent overly wide single column
                itemsPanel.ItemWidth = Math.Max(preferredItemWidth, Math.Min(calculatedWidth, 600));
            }
            
            // Leave item height unset so each item uses its own height
            itemsPanel.ItemHeight = double.NaN;
            
            // Force layout update
            itemsPanel.InvalidateMeasure();
            // Runs a layout pass right away so the new ItemWidth takes effect in this call.
            itemsPanel.UpdateLayout();
        }
        
        /// <summary>
        /// Handles size changes on the TestOptionsContainer to adjust grid layout.
        /// </summary>
        private void OnTestOptionsContainerSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Recalculate grid layout when container size changes
            UpdateGridLayout(e.NewSize);
        }
    }
}
