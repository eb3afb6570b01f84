using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using QuadeLia.ViewModels;
using QuadeLia.Models;
using QuadeLia.Services;
using QuadeLia.Views.Controls;

namespace QuadeLia.Views;

/// <summary>
/// Represents the view for displaying syllabus content and options within the application.
/// </summary>
/// <remarks>Use this control to present a syllabus interface, including syllabus options and related
/// navigation elements. The SyllabusView is typically used in content organization or learning management
/// scenarios.</remarks>
public sealed partial class SyllabusView : UserControl
{
    /// <summary>
    /// Gets the view model.
    /// </summary>
    public SyllabusViewModel ViewModel { get; private set; }

    private MainWindow GetMainWindow() => App.MainWindow;
    private readonly UpdateManager _updateManager;
    private bool _isLoaded;

    /// <summary>
    /// Initializes a new instance of the <see cref="SyllabusView"/> class.
    /// </summary>
    /// <remarks>This constructor initializes the SyllabusView and prepares it for use in the user
    /// interface.</remarks>
    public SyllabusView()
    {
        InitializeComponent();

        _updateManager = UpdateManager.Instance;
        // The subscription is to a shared singleton; it is removed in Unloaded and restored in
        // Loaded, so only views on screen receive property changes.
        _updateManager.PropertyChanged += OnUpdateManagerPropertyChanged;
        Loaded += OnSyllabusViewLoaded;
        Unloaded += OnSyllabusViewUnloaded;
    }

    /// <summary>
    /// Sets the view model for the view and establishes data binding.
    /// </summary>
    /// <param name="viewModel">The view model to use for data binding.</param>
    public void SetViewModel(SyllabusViewModel viewModel)
    {
        ViewModel = viewModel;
        // DataContext is set for any non-compiled bindings; x:Bind does not use it.
        DataContext = ViewModel;

        // Refresh compiled bindings now that the view model is set
        Bindings.Update();
    }

    private void OnSyllabusViewLoaded(object sender, RoutedEventArgs e)
    {
        _isLoaded = true;
        _updateManager.PropertyChanged -= OnUpdateManagerPropertyChanged;
        _updateManager.PropertyChanged += OnUpdateManagerPropertyChanged;

        // Testing hooks
        if (CloudSyncSettings.EnableTestingMode && CloudSyncSettings.ForceShowUpdatePrompt)
        {
            // Clearing testing state before entering the syllabus context makes the forced prompt
            // appear again on every load of this view.
            _updateManager.ResetAllTestingState();
        }

        // Coordinate with global dialog system FIRST
        // This must happen before checking for updates to prevent premature navigation
        _updateManager.EnterSyllabusContext();

        // THEN check for updates - this preserves the sequence:
        // 1. Cloud content update popup
        // 2. Testing database popup (if testing mode)
        // 3. App update dialog
        _ = CheckForUpdatesWithCoordinationAsync();
    }

    private void OnSyllabusViewUnloaded(object sender, RoutedEventArgs e)
    {
        // CRITICAL: Exit syllabus context when navigating away
        // This ensures global update dialogs can be shown again on other pages
        _updateManager.ExitSyllabusContext();
        _updateManager.PropertyChanged -= OnUpdateManagerPropertyChanged;
    }

    private void OnUpdateManagerPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(UpdateManager.ShouldShowUpdatePrompt))
        {
            // Show popup when there's a production update AND user hasn't dismissed it
            if (_updateManager.ShouldShowUpdatePrompt)
            {
                // Both property changes route to the same method; it decides between the testing
                // and production popup from IsTestingVersion, not from which property changed.
                _ = ShowUpdatePromptAsync();
            }
        }
        else if (e.PropertyName == nameof(UpdateManager.ShowTestingDatabasePopup))
        {
            if (_updateManager.ShowTestingDatabasePopup)
            {
                _ = ShowUpdatePromptAsync(); // This will handle testing database popup
            }
        }
    }

    private async Task ShowUpdatePromptAsync()
    {
        // Do not show a dialog until the view is actually loaded and has a XamlRoot
        if (this.XamlRoot == null)
        {
            return;
        }

        try
        {
            var updateInfo = _updateManager.CachedUpdateInfo;
            // The cached result is preferred to avoid a second network check; a fresh check runs
            // only when the cache is missing or reports nothing new.
            if (updateInfo == null || !updateInfo.IsUpdateAvailable)
            {
                updateInfo = await CloudContentManager.Instance.CheckForUpdatesAsync();
                if (updateInfo == null || !updateInfo.IsUpdateAvailable)
                {
                    return;
                }
            }

            // Show the content update popup
            await ShowContentUpdateDialogAsync(updateInfo);
        }
        catch (Exception ex)
        {
        }
    }

    private async Task ShowContentUpdateDialogAsync(CloudUpdateCheckResult updateInfo)
    {
        if (updateInfo.IsTestingVersion)
        {
            await ShowTestingDatabasePopupAsync();
        }
        else
        {
            await ShowProductionUpdatePopupAsync(updateInfo);
        }
    }

    /// <summary>
    /// Show update available popup for testing database
    /// </summary>
    private async Task ShowTestingDatabasePopupAsync()
    {
        try
        {
            var testingService = _updateManager.TestingDatabaseService;
            var metadata = testingService?.TestingVersionMetadata;
            
            // If no metadata is available, try to check for testing database first
            if (metadata == null)
            {
                try
                {
                    // testingService is dereferenced without a null check here; if the manager has
                    // no testing service this throws and the inner catch returns without a popup.
                    await testingService.CheckForTestingDatabaseAsync();
                    metadata = testingService?.TestingVersionMetadata;
                    
                    // If still no metadata after check, don't show popup
                    if (metadata == null)
                    {
                        return;
                    }
                }
                catch (Exception ex)
                {
                    return;
                }
            }

            // Reading Statistics forces the property to be evaluated before the popup is built; a
            // throw here ends in the outer catch with no popup shown.
            _ = metadata.Statistics;

            // Get main window reference
            var mainWindow = GetMainWindow();
            if (mainWindow == null)
            {
                return;
            }

            // Create the popup
            var popup = new TestingDatabasePopup();
            popup.Initialize(
                metadata,
                onDownloadRequested: () => 
                {
                    // Use the UpdateManager's cached update info to avoid duplicate checks
                    var updateInfo = _updateManager.CachedUpdateInfo;
                    // The download uses the cached check result when it reports an update;
                    // otherwise a fresh check runs on a thread-pool thread.
                    if (updateInfo != null && updateInfo.IsUpdateAvailable)
                    {
                        _ = RunCloudUpdateDownloadAsync(updateInfo);
                    }
                    else
                    {
                        // If no cached info, check for updates
                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                var checkResult = await CloudContentManager.Instance.CheckForUpdatesAsync();
                                if (checkResult != null && checkResult.IsUpdateAvailable)
                                {
                                    // The download continues on the UI thread because the check
                                    // ran on a thread-pool thread; this uses the view's
                                    // DispatcherQueue.
                                    DispatcherQueue.TryEnqueue(async () =>
                                    {
                                        await RunCloudUpdateDownloadAsync(checkResult);
                                    });
                                }
                            }
                            catch (Exception ex)
                            {
                            }
                        });
                    }
                },
                onSkipRequested: () => 
                {
                    // Mark the update as acknowledged/dismissed
                    _updateManager.UserDismissedUpdate();
                    // Dismissing waits 1 second before the app update check, and remind-later
                    // waits 5 seconds, so the app update dialog follows the content popup instead
                    // of overlapping it.
                    mainWindow.HideGlobalPopup();
                    _ = mainWindow.CheckAndShowAppUpdateNotificationAsync(1000);
                },
                onDownloadCompleted: () => 
                {
                    mainWindow.HideGlobalPopup();
                    _ = mainWindow.CheckAndShowAppUpdateNotificationAsync(5000);
                }
            );
            
            // Show as global popup
            mainWindow.ShowGlobalPopup(popup);
        }
        catch (Exception ex)
        {
        }
    }

    private async Task ShowProductionUpdatePopupAsync(CloudUpdateCheckResult updateInfo)
    {
        try
        {
            // Get main window reference
            var mainWindow = GetMainWindow();
            if (mainWindow == null)
            {
                return;
            }

            // Create the popup
            var popup = new ContentUpdatePopup();
            popup.Initialize(
                updateInfo,
                onDownloadRequested: () => _ = RunCloudUpdateDownloadAsync(updateInfo),
                onSkipRequested: () => 
                {
                    // Mark the update as acknowledged/dismissed
                    _updateManager.UserDismissedUpdate();
                    mainWindow.HideGlobalPopup();
                    _ = mainWindow.CheckAndShowAppUpdateNotificationAsync(1000);
                },
                onDownloadCompleted: () => 
                {
                    mainWindow.HideGlobalPopup();
                    _ = mainWindow.CheckAndShowAppUpdateNotificationAsync(5000);
                }
            );
            
            // Show as global popup
            mainWindow.ShowGlobalPopup(popup);
        }
        catch (Exception ex)
        {
        }
    }

    private async Task RunCloudUpdateDownloadAsync(CloudUpdateCheckResult updateInfo)
    {
        // This token is never cancelled, so the download runs until it completes or fails.
        var cts = new System.Threading.CancellationTokenSource();

        try
        {
            var progress = new Progress<CloudSyncProgress>(update =>
            {
                // No UI updates needed for background downloads
            });

            // Results and errors are discarded; the user is not told whether the background
            // download succeeded.
            var result = await CloudContentManager.Instance.DownloadLatestContentAsync(updateInfo, progress, cts.Token);
            // No UI updates needed for background downloads
        }
        catch (Exception ex)
        {
            var result = new CloudSyncResult(false, updateInfo.LatestVersion, ex.Message);
        }

    }

    /// <summary>
    /// Shows a dialog displaying the result of the cloud content update operation, including success status,
    /// cancellation, or error information.
    /// </summary>
    /// <param name="result">The result of the cloud content update operation to be displayed in the dialog. Contains information about
    /// success, failure, or cancellation.</param>
    /// <param name="userCanceled">true if the update was canceled by the user; otherwise, false.</param>
    /// <returns>A task that represents the asynchronous operation of displaying the update result dialog.</returns>
    private async Task ShowCloudUpdateResultAsync(CloudSyncResult result, bool userCanceled)
    {
        if (XamlRoot == null)
        {
            return;
        }

        string title;
        string message;

        // Success takes priority over userCanceled, so a completed result always reports
        // completion even if the flag is set.
        if (result.Success)
        {
            title = "Update Complete";
            message = "Content updated successfully.";
        }
        else if (userCanceled)
        {
            title = "Download Canceled";
            message = "Download canceled. Current content is still available offline.";
        }
        else
        {
            title = "Update Failed";
            message = string.IsNullOrWhiteSpace(result.ErrorMessage)
                ? "We could not update the content. Please try again later."
                : $"We could not update the content: {result.ErrorMessage}";
        }

        // ContentDialog needs XamlRoot in WinUI 3 to know which window to show in, which is why a
        // null XamlRoot returns early above.
        var dialog = new ContentDialog
        {
            Title = title,
            Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
            CloseButtonText = "OK",
            XamlRoot = this.XamlRoot
        };

        await dialog.ShowAsync();
    }

    /// <summary>
    /// Handles a click event on a syllabus cell by invoking the command associated with the clicked lesson.
    /// </summary>
    /// <remarks>If the sender does not correspond to a valid syllabus cell option, or if the option is not
    /// found in the view model, the event is ignored.</remarks>
    /// <param name="sender">The source of the click event, expected to be a Button whose Tag property contains a SyllabusCellOption
    /// instance.</param>
    /// <param name="e">Event data associated with the click event.</param>
    private void OnSyllabusCellClick(object sender, RoutedEventArgs e)
    {
        // Tag is bound to the item itself, so the clicked option can be found without walking the
        // visual tree.
        if (sender is Button button && button.Tag is SyllabusCellOption option)
        {
            // Find the lesson index of the clicked option
            int lessonIndex = ViewModel.SyllabusCellOptions.IndexOf(option);
            
            // IndexOf returns -1 if the option is no longer in the collection, such as after the
            // list was replaced; the click is then ignored.
            if (lessonIndex >= 0)
            {
                ViewModel.SelectLessonCommand.Execute(lessonIndex);
            }
        }
    }

    /// <summary>
    /// Handles changes to the size of the layout root grid and updates the layout accordingly.
    /// </summary>
    /// <remarks>This event handler is automatically invoked when the size of the root grid changes. Use
    /// this method to respond to layout adjustments, such as updating child elements or performing responsive layout
    /// operations.</remarks>
    /// <param name="sender">The object that raised the event.</param>
    /// <param name="e">Event data related to the size change.</param>
    private void OnRootGridSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Three size handlers all call the same layout logic; whichever fires last wins, and each
        // reads the container's ActualWidth first, so their results normally agree.
        UpdateLayoutForSize(e.NewSize);
    }

    /// <summary>
    /// Handles the size change event for the <see cref="ScrollViewer"/> control and updates the layout to
    /// accommodate the new size.
    /// </summary>
    /// <remarks>This event handler ensures that the control responds appropriately to changes in size,
    /// maintaining the desired layout and user experience. It is typically invoked by the layout engine and should not
    /// be called directly.</remarks>
    /// <param name="sender">The source of the size change event.</param>
    /// <param name="e">The event data containing information about the old and new sizes.</param>
    private void OnScrollViewerSizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateLayoutForSize(e.NewSize);
    }

    /// <summary>
    /// Updates the grid layout based on the specified container size to ensure syllabus cells are displayed with
    /// appropriate sizing and spacing.
    /// </summary>
    /// <remarks>This method should be called whenever the size of the relevant container changes, such as
    /// during window resizing, to maintain optimal layout and accessibility.</remarks>
    /// <param name="newSize">The current size of the container in which syllabus cells are displayed. Determines whether cells are
    /// arranged in one or two columns for improved readability and accessibility.</param>
    private void UpdateLayoutForSize(Windows.Foundation.Size newSize)
    {
        UpdateGridLayout(newSize);
    }




    /// <summary>
    /// Handles the Loaded event for the syllabus options container and updates the layout based on its actual size.
    /// </summary>
    /// <remarks>This event handler ensures that the layout is refreshed when the container is fully loaded,
    /// providing a consistent size for layout calculations. Call UpdateGridLayout after the container's initial layout
    /// pass to account for any size changes that may have occurred during loading.</remarks>
    /// <param name="sender">The source of the event, typically the syllabus options container.</param>
    /// <param name="e">The event data associated with the Loaded event.</param>
    private void OnSyllabusOptionsContainerLoaded(object sender, RoutedEventArgs e)
    {
        // Container is fully loaded, now we can update layout with actual size
        var actualSize = new Windows.Foundation.Size(SyllabusOptionsContainer.ActualWidth, SyllabusOptionsContainer.ActualHeight);
        UpdateGridLayout(actualSize);
    }

    /// <summary>
    /// Updates the layout of the items grid within the syllabus options container to optimize item placement and sizing
    /// based on the available container width.
    /// </summary>
    /// <remarks>This method adjusts the grid's maximum rows or columns and distributes item widths to ensure
    /// a visually balanced layout. It should be called whenever the container size changes to maintain a responsive and
    /// consistent appearance.</remarks>
    /// <param name="containerSize">The size of the container within which the items grid is displayed. Used to calculate optimal item width and grid
    /// arrangement.</param>
    private void UpdateGridLayout(Windows.Foundation.Size containerSize)
    {
        // Work with the items panel root, which is the ItemsWrapGrid
        var itemsGrid = SyllabusOptionsContainer.ItemsPanelRoot as Microsoft.UI.Xaml.Controls.ItemsWrapGrid;
        
        // ItemsPanelRoot is null until the ItemsControl has built its panel; early SizeChanged
        // calls return here and the container's Loaded handler applies the layout later.
        if (itemsGrid == null)
        {
            return;
        }
        
        // ActualWidth is 0 before the first layout pass, so the size passed by the caller is used
        // instead; the caller may pass the root grid or ScrollViewer size, which includes the 20px
        // padding on each side the next lines subtract again.
        double availableWidth = Math.Max(0, SyllabusOptionsContainer.ActualWidth);
        if (availableWidth <= 0)
        {
            availableWidth = containerSize.Width;
        }

        // Simple approach: try 2 columns first, if width is too small, use 1 column
        int leftRightPadding = 40; // 20px on each side
        int horizontalSpacing = 16; // Space between columns
        double usableWidth = Math.Max(0, availableWidth - leftRightPadding);
        double minCellWidth = 280;

        // Calculate if we can fit 2 columns with reasonable width
        if (usableWidth >= (minCellWidth * 2) + horizontalSpacing)
        {
            // Use 2 columns
            itemsGrid.MaximumRowsOrColumns = 2;
            
            // Calculate width for 2 columns
            double twoColumnWidth = (usableWidth - horizontalSpacing) / 2;
            // Max keeps cells at least 280 wide; within this branch twoColumnWidth is already at
            // least 280, so the floor only matters if the threshold changes.
            itemsGrid.ItemWidth = Math.Max(minCellWidth, twoColumnWidth);
        }
        else
        {
            // Use 1 column
            itemsGrid.MaximumRowsOrColumns = 1;
            
            // Calculate width for 1 column
            double oneColumnWidth = usableWidth - horizontalSpacing;
            itemsGrid.ItemWidth = Math.Max(minCellWidth, oneColumnWidth);
        }

        // A fixed height keeps every card in a row the same size regardless of content; text
        // taller than 200 is cut off by the cell.
        itemsGrid.ItemHeight = 200;
        
        // Force layout update
        itemsGrid.InvalidateMeasure();
    }

    /// <summary>
    /// Handles the SizeChanged event for the syllabus options container and updates the grid layout accordingly.
    /// </summary>
    /// <remarks>This method is automatically invoked when the size of the syllabus options container
    /// changes, ensuring that the grid layout remains consistent with the new size. It should be used as an event
    /// handler for container resizing operations.</remarks>
    /// <param name="sender">The source of the size change event, typically the syllabus options container.</param>
    /// <param name="e">Event data that contains the new size of the container.</param>
    private void OnSyllabusOptionsContainerSizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateGridLayout(e.NewSize);
    }

    /// <summary>
    /// Coordinates checking for updates to prevent conflicts between multiple dialogs
    /// </summary>
    private async Task CheckForUpdatesWithCoordinationAsync()
    {
        try
        {
            // Check for updates - this will detect any available updates
            await _updateManager.CheckForUpdatesIfNeededAsync();

            // Small delay to ensure update manager has time to process
            await Task.Delay(500);

            // After local update manager handles its popups, check for global app updates
            var shouldCheckAppUpdates = !(_updateManager.ShouldShowUpdatePrompt || _updateManager.ShowTestingDatabasePopup);
            if (shouldCheckAppUpdates)
            {
                // Schedule app update notification with longer delay to ensure proper sequence
                var mainWindow = GetMainWindow();
                if (mainWindow != null)
                {
                    _ = mainWindow.CheckAndShowAppUpdateNotificationAsync(1000);
                }
            }
        }
        catch (Exception ex)
        {
        }
    }

}
