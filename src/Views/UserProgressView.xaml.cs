using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using QuadeLia.ViewModels;
using QuadeLia.Services;
using System.Threading.Tasks;

namespace QuadeLia.Views;

public sealed partial class UserProgressView : UserControl
{
	// Store the visibility changed callback token to allow proper unregistration
	private long _visibilityCallbackToken = 0;
	
	public UserProgressView()
	{
		// InitializeComponent must run first, because it creates the named elements that the
		// handlers below read.
		this.InitializeComponent();
		
		// Subscribe to Loaded event for initial setup
		this.Loaded += OnViewLoaded;
		
		// Subscribe to SizeChanged to recalculate layout when window is resized
		this.SizeChanged += OnUserProgressViewSizeChanged;
		
		// Subscribe to Visibility changed event to refresh data when view becomes visible
		// Store the callback token so we can unregister if needed
		_visibilityCallbackToken = this.RegisterPropertyChangedCallback(
			UIElement.VisibilityProperty,
			new DependencyPropertyChangedCallback(OnVisibilityChanged)
		);
	}
	
	/// <summary>
	/// ViewModel for this UserProgressView - no static dependencies
	/// </summary>
	public UserProgressViewModel? ViewModel => DataContext as UserProgressViewModel;
	
	/// <summary>
	/// Set the ViewModel for this view
	/// </summary>
	public void SetViewModel(UserProgressViewModel viewModel)
	{
		// All other members read the view model from DataContext, so this is the single place that
		// connects it.
		DataContext = viewModel;
		Bindings.Update();
	}
	
	private void OnViewLoaded(object sender, RoutedEventArgs e)
	{
		try
		{
			// Before the first layout pass ActualWidth is 0, so sizing is skipped here. The
			// containers' own Loaded and SizeChanged handlers cover it later.
			if (SyllabusCardsContainer != null && SyllabusCardsContainer.ActualWidth > 0)
			{
				var containerSize = new Windows.Foundation.Size(
					SyllabusCardsContainer.ActualWidth,
					SyllabusCardsContainer.ActualHeight
				);
				UpdateSyllabusCardsLayout(containerSize);
			}

			if (PartialTestCardsContainer != null && PartialTestCardsContainer.ActualWidth > 0)
			{
				var containerSize = new Windows.Foundation.Size(
					PartialTestCardsContainer.ActualWidth,
					PartialTestCardsContainer.ActualHeight
				);
				UpdatePartialTestCardsLayout(containerSize);
			}

			EnsureScrollViewerFunctionality();
		}
		catch { } // Ignore errors in OnViewLoaded
	}

	private void OnVisibilityChanged(DependencyObject sender, DependencyProperty dp)
	{
		try
		{
			// Only refresh data when the view becomes visible (Visibility == Visible)
			if (this.Visibility == Visibility.Visible)
			{
				// Reset navigation to selection view when the view becomes visible
				// This ensures the user sees the syllabus cards selection page first
				var viewModel = this.DataContext as QuadeLia.ViewModels.UserProgressViewModel;
				if (viewModel != null)
				{
					// Navigation state is settled before the refresh starts, so the refreshed data
					// lands on the page the user will see.
					if (viewModel.ShouldPreserveNavigationState)
					{
						viewModel.RestoreSavedNavigationState();
					}
					else
					{
						viewModel.ResetToDefaultNavigation();
					}
				}
				
				// The refresh is not awaited, so the callback returns at once.
				// EnsureLatestDataAsync catches its own errors, so the discarded task does not
				// surface exceptions.
				_ = EnsureLatestDataAsync();
			}
		}
		catch { }
	}
	
	/// <summary>
	/// Ensure latest data is loaded (called automatically when view becomes visible)
	/// </summary>
	public async Task EnsureLatestDataAsync()
	{
		try
		{
			var viewModel = this.DataContext as UserProgressViewModel;
			if (viewModel != null)
			{
				// The view's dispatcher queue is handed over so the view model can post results
				// back to this view's UI thread.
				await viewModel.RefreshFromDatabaseAsync(this.DispatcherQueue);
			}
		}
		catch (Exception)
		{
			// Ignore errors - view will still work with cached data
		}
	}
	
	/// <summary>
	/// Legacy method name for backward compatibility (now just calls EnsureLatestDataAsync)
	/// </summary>
	[Obsolete("Use EnsureLatestDataAsync() instead. Auto-selection disabled to match macOS behavior.")]
	public async Task RefreshAndAutoSelectAsync()
	{
		await EnsureLatestDataAsync();
	}

	private void AutoSelectSimulatorSectionWithData()
	{
		// Auto-navigation disabled - let user select manually
	}

	private void OnSyllabusCardsContainerLoaded(object sender, RoutedEventArgs e)
	{
		if (sender is ItemsControl container)
		{
			var containerSize = new Windows.Foundation.Size(container.ActualWidth, container.ActualHeight);
			if (container.ActualWidth > 0)
			{
				UpdateSyllabusCardsLayout(containerSize);
			}
		}
	}

	private void OnPartialTestCardsContainerLoaded(object sender, RoutedEventArgs e)
	{
		if (sender is ItemsControl container)
		{
			var containerSize = new Windows.Foundation.Size(container.ActualWidth, container.ActualHeight);
			if (container.ActualWidth > 0)
			{
				UpdatePartialTestCardsLayout(containerSize);
			}
		}
	}

	/// <summary>
	/// Handle OnDLTCardsContainerLoaded event - triggered when DLT cards container is loaded
	/// </summary>
	private void OnDLTCardsContainerLoaded(object sender, RoutedEventArgs e)
	{
		if (sender is ItemsControl container)
		{
			var containerSize = new Windows.Foundation.Size(container.ActualWidth, container.ActualHeight);
			
			// If container already has width, update layout immediately
			if (container.ActualWidth > 0)
			{
				UpdateSimulatorCardsLayout(container, containerSize);
			}
		}
	}

	/// <summary>
	/// Handle OnUAVCardsContainerLoaded event - triggered when UAV cards container is loaded
	/// </summary>
	private void OnUAVCardsContainerLoaded(object sender, RoutedEventArgs e)
	{
		if (sender is ItemsControl container)
		{
			var containerSize = new Windows.Foundation.Size(container.ActualWidth, container.ActualHeight);
			
			// If container already has width, update layout immediately
			if (container.ActualWidth > 0)
			{
				UpdateSimulatorCardsLayout(container, containerSize);
			}
		}
	}

	/// <summary>
	/// Handle OnTICardsContainerLoaded event - triggered when TI cards container is loaded
	/// </summary>
	private void OnTICardsContainerLoaded(object sender, RoutedEventArgs e)
	{
		if (sender is ItemsControl container)
		{
			var containerSize = new Windows.Foundation.Size(container.ActualWidth, container.ActualHeight);
			
			// If container already has width, update layout immediately
			if (container.ActualWidth > 0)
			{
				UpdateSimulatorCardsLayout(container, containerSize);
			}
		}
	}

	/// <summary>
	/// Handle OnRCCardsContainerLoaded event - triggered when RC cards container is loaded
	/// </summary>
	private void OnRCCardsContainerLoaded(object sender, RoutedEventArgs e)
	{
		if (sender is ItemsControl container)
		{
			var containerSize = new Windows.Foundation.Size(container.ActualWidth, container.ActualHeight);
			
			// If container already has width, update layout immediately
			if (container.ActualWidth > 0)
			{
				UpdateSimulatorCardsLayout(container, containerSize);
			}
		}
	}

	/// <summary>
	/// Handle OnSyllabusCardsContainerSizeChanged event - triggered when the syllabus cards container is resized
	/// </summary>
	private void OnSyllabusCardsContainerSizeChanged(object sender, SizeChangedEventArgs e)
	{
		UpdateSyllabusCardsLayout(e.NewSize);
		
		// When syllabus cards container resizes, need to update ScrollViewer
		_ = this.DispatcherQueue?.TryEnqueue(() => EnsureScrollViewerFunctionality());
	}

	/// <summary>
	/// Handle OnPartialTestCardsContainerSizeChanged event - triggered when the partial test cards container is resized
	/// </summary>
	private void OnPartialTestCardsContainerSizeChanged(object sender, SizeChangedEventArgs e)
	{
		UpdatePartialTestCardsLayout(e.NewSize);
		
		// When container size changes, also update ScrollViewer to ensure it adapts
		_ = this.DispatcherQueue?.TryEnqueue(() => EnsureScrollViewerFunctionality());
	}

	/// <summary>
	/// Handle OnDLTCardsContainerSizeChanged event - triggered when the DLT cards container is resized
	/// </summary>
	private void OnDLTCardsContainerSizeChanged(object sender, SizeChangedEventArgs e)
	{
		if (sender is ItemsControl container)
		{
			var containerSize = e.NewSize;
			UpdateSimulatorCardsLayout(container, containerSize);
		}
		
		// When simulator cards container resizes, need to update ScrollViewer
		_ = this.DispatcherQueue?.TryEnqueue(() => EnsureScrollViewerFunctionality());
	}

	/// <summary>
	/// Handle OnUAVCardsContainerSizeChanged event - triggered when the UAV cards container is resized
	/// </summary>
	private void OnUAVCardsContainerSizeChanged(object sender, SizeChangedEventArgs e)
	{
		if (sender is ItemsControl container)
		{
			var containerSize = e.NewSize;
			UpdateSimulatorCardsLayout(container, containerSize);
		}
		
		// When simulator cards container resizes, need to update ScrollViewer
		_ = this.DispatcherQueue?.TryEnqueue(() => EnsureScrollViewerFunctionality());
	}

	/// <summary>
	/// Handle OnTICardsContainerSizeChanged event - triggered when the TI cards container is resized
	/// </summary>
	private void OnTICardsContainerSizeChanged(object sender, SizeChangedEventArgs e)
	{
		if (sender is ItemsControl container)
		{
			var containerSize = e.NewSize;
			UpdateSimulatorCardsLayout(container, containerSize);
		}
		
		// When simulator cards container resizes, need to update ScrollViewer
		_ = this.DispatcherQueue?.TryEnqueue(() => EnsureScrollViewerFunctionality());
	}

	/// <summary>
	/// Handle OnRCCardsContainerSizeChanged event - triggered when the RC cards container is resized
	/// </summary>
	private void OnRCCardsContainerSizeChanged(object sender, SizeChangedEventArgs e)
	{
		if (sender is ItemsControl container)
		{
			var containerSize = e.NewSize;
			UpdateSimulatorCardsLayout(container, containerSize);
		}
		
		// When simulator cards container resizes, need to update ScrollViewer
		_ = this.DispatcherQueue?.TryEnqueue(() => EnsureScrollViewerFunctionality());
	}
	
	/// <summary>
	/// Explicitly update ItemWidth for syllabus cards to ensure decimal precision
	/// Uses 2 columns when two minimum-width cards fit, otherwise 1 column
	/// </summary>
	private void UpdateSyllabusCardsLayout(Windows.Foundation.Size containerSize)
	{
		// Get the ItemsWrapGrid from the ItemsPanelTemplate
		var itemsPanel = SyllabusCardsContainer.ItemsPanelRoot as Microsoft.UI.Xaml.Controls.ItemsWrapGrid;
		// ItemsPanelRoot stays null until the items panel template is realized. The update is
		// retried on the dispatcher with the same size until a panel exists. If the panel is never
		// an ItemsWrapGrid, it keeps retrying.
		if (itemsPanel == null)
		{
			// If no ItemsPanelRoot yet, try to get it after layout
			DispatcherQueue.TryEnqueue(() =>
			{
				UpdateSyllabusCardsLayout(containerSize);
			});
			return;
		}

		// The measured width wins over the size passed in. The passed size is only used while
		// ActualWidth is still zero.
		var containerWidth = Math.Max(0, SyllabusCardsContainer.ActualWidth);
		if (containerWidth <= 0)
		{
			containerWidth = containerSize.Width;
		}

		// Container horizontal padding: 20px left + 20px right = 40px total
		const double containerHorizontalPadding = 40.0;
		const double cardSpacing = 16.0;
		
		// Calculate available width for column calculation
		var availableWidth = Math.Max(0, containerWidth - containerHorizontalPadding);
		
		const double targetMinCardWidth = 280.0; // Minimum card width
		
		// Two columns need room for two 280-wide cards plus one spacing, so available width must
		// be at least 576, which means a container width of at least 616. For example, a 1240
		// container leaves 1200 available, and each column is (1200 - 16) / 2 = 592.
		if (availableWidth >= targetMinCardWidth * 2 + cardSpacing)
		{
			// Two minimum-width cards fit side by side
			itemsPanel.MaximumRowsOrColumns = 2;
			
			// Formula: columnWidth = (availableWidth - spacing) / 2
			var calculatedColumnWidth = (availableWidth - cardSpacing) / 2;
			// The width never drops below 280, so a card can be wider than its column but never
			// narrower than the minimum.
			itemsPanel.ItemWidth = Math.Max(targetMinCardWidth, calculatedColumnWidth);
		}
		else
		{
			// Not enough space for two cards - use a single column
			itemsPanel.MaximumRowsOrColumns = 1;
			
			// In one column, spacing is still taken off. For example, a 500 container leaves 460
			// available, so ItemWidth is 444. Below a 336 container the 280 floor applies, and the
			// card overflows the row.
			var calculatedColumnWidth = availableWidth - cardSpacing;
			itemsPanel.ItemWidth = Math.Max(targetMinCardWidth, calculatedColumnWidth);
		}
		
		// This fixed height replaces the template's 200, so it must be changed here as well as in
		// the markup.
		itemsPanel.ItemHeight = 200.0; // Set fixed height for syllabus cards to match estimated size
		itemsPanel.InvalidateMeasure();
	}

	/// <summary>
	/// Update partial test cards layout to use 2 columns when container is wide enough
	/// </summary>
	private void UpdatePartialTestCardsLayout(Windows.Foundation.Size containerSize)
	{
		var itemsPanel = PartialTestCardsContainer.ItemsPanelRoot as Microsoft.UI.Xaml.Controls.ItemsWrapGrid;
		if (itemsPanel == null)
		{
			DispatcherQueue.TryEnqueue(() =>
			{
				UpdatePartialTestCardsLayout(containerSize);
			});
			return;
		}

		var containerWidth = Math.Max(0, PartialTestCardsContainer.ActualWidth);
		if (containerWidth <= 0)
		{
			containerWidth = containerSize.Width;
		}

		const double cardNaturalWidth = 446.0;

		// Two columns begin at a container width of 892, twice the card's natural 446. There is no
		// spacing term here, so a 1240 container gives two 620 columns.
		if (containerWidth >= cardNaturalWidth * 2)
		{
			itemsPanel.MaximumRowsOrColumns = 2;
			itemsPanel.ItemWidth = containerWidth / 2;
		}
		else
		{
			itemsPanel.MaximumRowsOrColumns = 1;
			itemsPanel.ItemWidth = containerWidth;
		}

		// NaN lets each row take the height of its card instead of a fixed value.
		itemsPanel.ItemHeight = double.NaN;
		itemsPanel.InvalidateMeasure();
		// UpdateLayout forces a synchronous layout pass, so the new widths take effect before this
		// handler returns.
		itemsPanel.UpdateLayout();
	}

	/// <summary>
	/// Update simulator cards layout (DLT/UAV/TI/RC) - uses responsive columns
	/// </summary>
	private void UpdateSimulatorCardsLayout(
		Microsoft.UI.Xaml.Controls.ItemsControl container,
		Windows.Foundation.Size containerSize)
	{
		// This retries the same way as the syllabus grid while the panel is not realized yet.
		// Panels that are neither DynamicWrapPanel nor ItemsWrapGrid are left unchanged.
		if (container.ItemsPanelRoot == null)
		{
			// If no ItemsPanelRoot yet, try to get it after layout
			DispatcherQueue.TryEnqueue(() =>
			{
				UpdateSimulatorCardsLayout(container, containerSize);
			});
			return;
		}

		// Use actual container width if available
		var containerWidth = Math.Max(0, container.ActualWidth);
		if (containerWidth <= 0)
		{
			containerWidth = containerSize.Width;
		}

		const double cardSpacing = 16.0;
		const double cardWidth = 430.0;
		
		// Check if we have a DynamicWrapPanel (supports dynamic column calculation)
		if (container.ItemsPanelRoot is Views.UserProgress.Panels.DynamicWrapPanel dynamicPanel)
		{
			// The two-column threshold is (430 + 16) * 2 = 892. For example, a 1240 container
			// gives 1240 / 2 - 16 = 604 per card. One column gives width - 16, with no minimum, so
			// a narrow container can yield a very small or negative width.
			if (containerWidth >= (cardWidth + cardSpacing) * 2)
			{
				// Set fixed column count of 2
				dynamicPanel.ItemWidth = containerWidth / 2.0 - cardSpacing;
				dynamicPanel.MaximumRowsOrColumns = 2;
			}
			else
			{
				// Single column
				dynamicPanel.ItemWidth = containerWidth - cardSpacing;
				dynamicPanel.MaximumRowsOrColumns = 1;
			}
			
			// Trigger layout update
			dynamicPanel.InvalidateMeasure();
			dynamicPanel.UpdateLayout(); // Force immediate layout update
		}
		else if (container.ItemsPanelRoot is Microsoft.UI.Xaml.Controls.ItemsWrapGrid itemsPanel)
		{
			// Use standard ItemsWrapGrid - set MaximumRowsOrColumns dynamically and ItemWidth
			if (containerWidth >= (cardWidth + cardSpacing) * 2)
			{
				itemsPanel.ItemWidth = containerWidth / 2.0 - cardSpacing;
				itemsPanel.MaximumRowsOrColumns = 2;
			}
			else
			{
				itemsPanel.ItemWidth = containerWidth - cardSpacing;
				itemsPanel.MaximumRowsOrColumns = 1;
			}
			
			itemsPanel.ItemHeight = double.NaN; // Auto height
			itemsPanel.InvalidateMeasure();
			itemsPanel.UpdateLayout(); // Force immediate layout update
		}
	}

	/// <summary>
	/// Handle ACT Scores tab button click to start bring into view
	/// </summary>
	private void OnACTScoresTabClick(object sender, RoutedEventArgs e)
	{
		if (sender is UIElement element)
		{
			// This scrolls the clicked button into view inside MainContentScrollViewer.
			element.StartBringIntoView();
		}
	}

	/// <summary>
	/// Handle ACTCardsRepeater size changes to update container width and trigger layout recalculation
	/// </summary>
	private void OnACTCardsRepeaterSizeChanged(object sender, SizeChangedEventArgs e)
	{
		// Update container width if ViewModel is available, which will trigger layout recalculation
		this.ViewModel?.UpdateACTContainerWidth(e.NewSize.Width);
	}

	/// <summary>
	/// Handle FullASTBCardsRepeater size changes
	/// </summary>
	private void OnFullASTBCardsRepeaterSizeChanged(object sender, SizeChangedEventArgs e)
	{
		// Update container width if ViewModel is available, which will trigger layout recalculation
		this.ViewModel?.UpdateFullASTBContainerWidth(e.NewSize.Width);
		
		// When container size changes, also update ScrollViewer to ensure it adapts
		_ = this.DispatcherQueue?.TryEnqueue(() => EnsureScrollViewerFunctionality());
	}

	/// <summary>
	/// Handle UserProgressView size changes to ensure ScrollViewer adapts properly
	/// </summary>
	private void OnUserProgressViewSizeChanged(object sender, SizeChangedEventArgs e)
	{
		try
		{
			// Use Low priority to ensure layout updates complete first
			_ = this.DispatcherQueue?.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () =>
			{
				EnsureScrollViewerFunctionality();
			});
		}
		catch (Exception)
		{
			// Ignore errors - view will still work
		}
	}

	/// <summary>
	/// Ensure MainContentScrollViewer has proper scroll functionality and adapts to content changes
	/// </summary>
	private void EnsureScrollViewerFunctionality()
	{
		try
		{
			if (MainContentScrollViewer != null)
			{
				// Force ScrollViewer to recalculate scrollable height
				MainContentScrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
				MainContentScrollViewer.VerticalScrollMode = ScrollMode.Enabled;
				MainContentScrollViewer.HorizontalScrollMode = ScrollMode.Disabled;
				MainContentScrollViewer.ZoomMode = ZoomMode.Disabled;
				
				// Force ScrollViewer to recalculate by invalidating its content
				if (MainContentScrollViewer.Content is FrameworkElement content)
				{
					// The content is measured before the ScrollViewer itself, so the viewer sees
					// the new extent when it recalculates the scrollable height.
					content.InvalidateMeasure();
					content.UpdateLayout();
				}
				
				// Force ScrollViewer itself to update
				MainContentScrollViewer.InvalidateMeasure();
				MainContentScrollViewer.UpdateLayout();
			}
		}
		catch (Exception)
		{
			// Ignore errors - ScrollViewer will still work with default behavior
		}
	}

	/// <summary>
	/// Public method to refresh ScrollViewer when needed (called from external sources)
	/// </summary>
	public void RefreshScrollViewer()
	{
		try
		{
			// Queued so callers on any path get the update after their current layout work. If the
			// view has no dispatcher queue yet, nothing happens.
			_ = this.DispatcherQueue?.TryEnqueue(() =>
			{
				EnsureScrollViewerFunctionality();
				
				// Force layout update of the entire scrollable content
				var scrollViewer = MainContentScrollViewer;
				if (scrollViewer?.Content is FrameworkElement content)
				{
					content.InvalidateMeasure();
					content.UpdateLayout();
				}
			});
		}
		catch (Exception)
		{
			// Ignore errors
		}
	}
	
	public void OnFullRunContinueRequested(object? sender, FullRunSessionSummary? summary)
	{
		// A run that still needs a remote update, or has no summary, is never continued from here.
		// The click is simply ignored.
		if (summary is null || summary.RemoteUpdateRequired) { return; }
		// If MainWindow is null, the request is dropped silently.
		App.MainWindow?.ContinueFullRun(summary);
	}
}
