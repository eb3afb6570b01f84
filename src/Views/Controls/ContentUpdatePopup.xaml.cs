using System;
using System.ComponentModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using QuadeLia.Services;
using System.Diagnostics;

namespace QuadeLia.Views.Controls
{
    public sealed partial class ContentUpdatePopup : UserControl
    {
        /// <summary>
        /// Set only by Initialize; every method reads it with a null guard or ?., except
        /// CalculateDownloadSizeAsync, which Initialize starts after setting it.
        /// </summary>
        private CloudUpdateCheckResult? _updateInfo;
        private Action? _onDownloadRequested;
        private Action? _onSkipRequested;
        private Action? _onDownloadCompleted;
        private bool _isAnimating = false;
        private bool _isDownloading = false;
        private readonly DownloadProgressTracker _progressTracker;

        public ContentUpdatePopup()
        {
            InitializeComponent();

            // Initialize progress tracker
            _progressTracker = DownloadProgressTracker.Instance;
            // The tracker is a shared singleton, so this handler fires for any session change it
            // reports; the _isDownloading check in the handler limits which ones act on this
            // popup. The handler is removed on Unloaded and added again on a later Loaded.
            _progressTracker.PropertyChanged += OnProgressTrackerPropertyChanged;
            Loaded += (s, args) =>
            {
                _progressTracker.PropertyChanged -= OnProgressTrackerPropertyChanged;
                _progressTracker.PropertyChanged += OnProgressTrackerPropertyChanged;
            };
            Unloaded += (s, args) => _progressTracker.PropertyChanged -= OnProgressTrackerPropertyChanged;

            // Handle window size changes to make popup responsive
            this.SizeChanged += OnSizeChanged;
        }

        /// <summary>
        /// Handles size changes to make the popup responsive to different window sizes.
        /// </summary>
        private void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdatePopupDimensions(e.NewSize);
        }

        /// <summary>
        /// Updates popup dimensions to fit within the available window size.
        /// </summary>
        private void UpdatePopupDimensions(Windows.Foundation.Size availableSize)
        {
            try
            {
                // Use a more compact popup while the download view is shown
                bool isDownloading = _isDownloading;

                // Calculate appropriate width (max 600px, 560px while downloading, but fit within window with margins)
                double maxWidth = isDownloading ? 560 : 600;
                // Example: a 500px-wide window gives 460px, below the 600px cap, so the popup is
                // 460px wide.
                double availableWidth = availableSize.Width * 0.92; // 92% to leave margins
                double popupWidth = Math.Min(maxWidth, availableWidth);
                
                // Calculate appropriate height (440px, 260px while downloading, capped to fit window)
                double minHeight = isDownloading ? 260 : 440;
                double availableHeight = availableSize.Height * 0.82; // 82% to leave margins
                // Despite the name, this is the smaller of the target height and 82% of the
                // window; on a 400px-tall window that is 328px, so the 440px minimum drops to
                // 328px.
                double popupHeight = Math.Min(minHeight, availableHeight);
                
                // Update container dimensions
                ContentContainer.Width = popupWidth;
                // Only MinHeight is set, so content taller than this still grows the border; the
                // ScrollViewer's MaxHeight below is what limits it.
                ContentContainer.MinHeight = popupHeight;
                
                // Ensure the ScrollViewer inside can scroll if content is too tall
                if (ContentContainer.Child is ScrollViewer scrollViewer)
                {
                    // Allow scrolling - max height should be less than container height to enable scrolling
                    scrollViewer.MaxHeight = availableSize.Height * 0.9; // 90% of window height
                }
                
                // Adjust content container margins based on window size
                // For smaller windows (< 600px width), reduce horizontal margins
                int horizontalMargin = availableSize.Width < 600 ? 12 : 40;
                // All three margins switch together at the same 600px width breakpoint, not on
                // window height.
                int verticalMargin = availableSize.Width < 600 ? 8 : 20;
                int bottomMargin = availableSize.Width < 600 ? 24 : 64;
                
                // Replaces the XAML margin of 40,20,40,64 once sizing has run.
                ContentContainer.Margin = new Thickness(
                    left: horizontalMargin,
                    top: verticalMargin,
                    right: horizontalMargin,
                    bottom: bottomMargin
                );
            }
            catch (Exception)
            {
                // Silently handle any sizing errors
            }
        }
        
        /// <summary>
        /// Forces a re-layout of the popup to ensure controls are properly positioned.
        /// Called after view transitions.
        /// </summary>
        private void RefreshPopupDimensions()
        {
            // Before layout ActualWidth and ActualHeight are 0, and sizing from them would shrink
            // the popup to nothing, so sizing is skipped until both are positive.
            if (this.ActualWidth > 0 && this.ActualHeight > 0)
            {
                UpdatePopupDimensions(new Windows.Foundation.Size(this.ActualWidth, this.ActualHeight));
            }
        }

        /// <summary>
        /// Initializes the popup with update information and callbacks.
        /// </summary>
        public void Initialize(CloudUpdateCheckResult updateInfo, Action onDownloadRequested, Action onSkipRequested, Action? onDownloadCompleted = null)
        {
            // The fields must be set before UpdateUI and CalculateDownloadSizeAsync, which read
            // _updateInfo.
            _updateInfo = updateInfo;
            _onDownloadRequested = onDownloadRequested;
            _onSkipRequested = onSkipRequested;
            _onDownloadCompleted = onDownloadCompleted;

            UpdateUI();
            // Not awaited: the size text fills in later, and any exception inside is caught there.
            _ = CalculateDownloadSizeAsync();
        }

        /// <summary>
        /// Handles the Loaded event - triggers entry animation.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // The flag is set here and never cleared, so the entry animation runs only on the
            // first Loaded even if the control is loaded again.
            if (_isAnimating) return; // Prevent multiple animations

            _isAnimating = true;

            // Update dimensions now that control is loaded and has actual size
            if (this.ActualWidth > 0 && this.ActualHeight > 0)
            {
                UpdatePopupDimensions(new Windows.Foundation.Size(this.ActualWidth, this.ActualHeight));
            }

            // Entry animation: overlay fade-in + content spring-in
            var overlayFadeIn = new DoubleAnimation
            {
                From = 0,
                To = 0.85,
                Duration = TimeSpan.FromMilliseconds(300),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };

            // Starts 50ms after the overlay fade, so the dark overlay leads slightly before the
            // card appears.
            var contentFadeIn = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromMilliseconds(400),
                BeginTime = TimeSpan.FromMilliseconds(50),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };

            // Scale starts at 0.95 to match the ScaleTransform set in XAML, so the card does not
            // jump before the animation begins.
            var contentScaleX = new DoubleAnimation
            {
                From = 0.95,
                To = 1.0,
                Duration = TimeSpan.FromMilliseconds(400),
                BeginTime = TimeSpan.FromMilliseconds(50),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };

            var contentScaleY = new DoubleAnimation
            {
                From = 0.95,
                To = 1.0,
                Duration = TimeSpan.FromMilliseconds(400),
                BeginTime = TimeSpan.FromMilliseconds(50),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };

            // All four animations run in one storyboard so they start together; only BeginTime
            // staggers the content.
            var storyboard = new Storyboard();
            Storyboard.SetTarget(overlayFadeIn, DarkOverlay);
            Storyboard.SetTargetProperty(overlayFadeIn, "Opacity");

            Storyboard.SetTarget(contentFadeIn, ContentContainer);
            Storyboard.SetTargetProperty(contentFadeIn, "Opacity");

            Storyboard.SetTarget(contentScaleX, ContentScale);
            Storyboard.SetTargetProperty(contentScaleX, "ScaleX");

            Storyboard.SetTarget(contentScaleY, ContentScale);
            Storyboard.SetTargetProperty(contentScaleY, "ScaleY");

            storyboard.Children.Add(overlayFadeIn);
            storyboard.Children.Add(contentFadeIn);
            storyboard.Children.Add(contentScaleX);
            storyboard.Children.Add(contentScaleY);

            storyboard.Begin();
        }

        /// <summary>
        /// Updates the UI to show initial update details.
        /// </summary>
        private void UpdateUI()
        {
            // Without update info nothing is shown, and the popup keeps the XAML defaults.
            if (_updateInfo == null) return;

            // Show details section, hide download/test results
            HeaderSection.Visibility = Visibility.Visible;
            UpdateDetailsContainer.Visibility = Visibility.Visible;
            ActionButtonsContainer.Visibility = Visibility.Visible;
            // The error view is not hidden here, so a visible error view would stay visible if
            // UpdateUI ran again.
            DownloadProgressContainer.Visibility = Visibility.Collapsed;
            DownloadSuccessContainer.Visibility = Visibility.Collapsed;
            
            // Update title and description based on version type
            if (_updateInfo.IsTestingVersion)
            {
                TitleTextBlock.Text = "Testing Content Available";
                DescriptionTextBlock.Text = "Testing content is available for verification before production release. Download this database to test new content, questions, and lessons.";
                TestingModeBadge.Visibility = Visibility.Visible;
            }
            else
            {
                TitleTextBlock.Text = "Content Update Available";
                DescriptionTextBlock.Text = "New study materials are available! Download the latest test questions, lessons, and content to ensure you have the most up-to-date OAR and ASTB preparation materials.";
                TestingModeBadge.Visibility = Visibility.Collapsed;
            }

            // Update version text - convert both to readable format
            string currentVersionReadable = DatabaseVersionConfig.ToReadableVersion(_updateInfo.CurrentVersion);
            // Both versions go through the same conversion so the current and available rows use
            // the same format.
            string latestVersionReadable = DatabaseVersionConfig.ToReadableVersion(_updateInfo.LatestVersion);
            
            CurrentVersionTextBlock.Text = currentVersionReadable;
            AvailableVersionTextBlock.Text = latestVersionReadable;
            // The header shows only the available version, not the current one.
            VersionTextBlock.Text = $"Version {latestVersionReadable}";
        }

        /// <summary>
        /// Calculates the expected download size.
        /// </summary>
        private async Task CalculateDownloadSizeAsync()
        {
            try
            {
                DownloadSizeTextBlock.Text = "Estimated download size: Calculating...";
                
                // Yields once so the "Calculating..." text can render before the estimate is
                // computed.
                await Task.Delay(100); // Small delay for UI update
                
                // Estimate based on typical database size
                long estimatedSize = StorageSpaceValidator.Instance.EstimateDatabaseSize(500, 50, 200);
                string formattedSize = StorageSpaceValidator.Instance.FormatBytes(estimatedSize);
                
                DownloadSizeTextBlock.Text = $"Estimated download size: {formattedSize}";

                // If it's a testing version, show statistics
                if (_updateInfo.IsTestingVersion)
                {
                    var testingService = UpdateManager.Instance.TestingDatabaseService;
                    if (testingService?.TestingVersionMetadata != null)
                    {
                        var stats = testingService.TestingVersionMetadata;
                        StatisticsTextBlock.Text = $"• {stats.Statistics.TotalLessons} lessons\n" +
                                                   $"• {stats.Statistics.TotalQuestions} questions\n" +
                                                   $"• {stats.Statistics.TotalProfiles} test profiles";
                        StatisticsContainer.Visibility = Visibility.Visible;
                    }
                }

                await Task.CompletedTask;
            }
            catch (Exception)
            {
                // Any failure in estimating, formatting or reading statistics falls back to this
                // fixed range.
                DownloadSizeTextBlock.Text = "Estimated download size: ~20-30 MB";
            }
        }

        /// <summary>
        /// Handles the Download button click event.
        /// </summary>
        private void DownloadButton_Click(object sender, RoutedEventArgs e)
        {
            Debug.WriteLine($"[ContentUpdatePopup] DownloadButton clicked for {(_updateInfo?.IsTestingVersion == true ? "Testing Version" : "Production Version")} {_updateInfo?.LatestVersion}");
            
            // Disable buttons during download
            DownloadButton.IsEnabled = false;
            // Both buttons are disabled before the view switch so a second click cannot start
            // another download; they are not re-enabled in this class.
            SkipButton.IsEnabled = false;
            
            // Transition to download view
            TransitionToDownloadView();
            
            // Signal handler to show DownloadProgressWindow
            _onDownloadRequested?.Invoke();
        }

        /// <summary>
        /// Handles the Skip button click event.
        /// </summary>
        private void SkipButton_Click(object sender, RoutedEventArgs e)
        {
            Debug.WriteLine($"[ContentUpdatePopup] SkipButton clicked for {(_updateInfo?.IsTestingVersion == true ? "Testing Version" : "Production Version")}");
            Debug.WriteLine($"[ContentUpdatePopup] Recording skipped version: {_updateInfo?.LatestVersion}");
            // Skip uses the same exit path as every other dismissal, so _onSkipRequested is also
            // what runs after success or error.
            _ = AnimateExitAndDismissAsync();
        }

        /// <summary>
        /// Transitions UI to download progress view.
        /// </summary>
        private void TransitionToDownloadView()
        {
            // Must be set before RefreshPopupDimensions so the smaller download size (560 by 260)
            // is used, and before the tracker handler, which ignores sessions while this is false.
            _isDownloading = true;
            
            // Hide details and action buttons
            UpdateDetailsContainer.Visibility = Visibility.Collapsed;
            ActionButtonsContainer.Visibility = Visibility.Collapsed;
            
            // Hide success/error views
            DownloadSuccessContainer.Visibility = Visibility.Collapsed;
            DownloadErrorContainer.Visibility = Visibility.Collapsed;
            
            // Show progress view
            DownloadProgressContainer.Visibility = Visibility.Visible;
            
            // Force re-layout for proper centering and sizing
            RefreshPopupDimensions();
            
            // Initialize and start download
            DownloadProgress.Initialize(
                onDownloadComplete: () => 
                {
                    // On this path, _onDownloadCompleted and then the dismiss both run; the
                    // tracker's Completed status can also start the success view.
                    Debug.WriteLine($"[ContentUpdatePopup] Download completed for {(_updateInfo?.IsTestingVersion == true ? "Testing Version" : "Production Version")} {_updateInfo?.LatestVersion}");
                    _onDownloadCompleted?.Invoke();
                    
                    // Auto-dismiss popup after successful download
                    _ = AnimateExitAndDismissAsync();
                }
                // Note: Not passing onError callback here - we handle errors via _progressTracker
                // PropertyChanged event in OnProgressTrackerPropertyChanged
            );
        }

        /// <summary>
        /// Transitions UI to success view.
        /// </summary>
        private async Task TransitionToSuccessViewAsync()
        {
            // Waits one second before the success view appears, then marshals the change to the UI
            // thread because the tracker event may arrive off it.
            await Task.Delay(1000);
            
            DispatcherQueue.TryEnqueue(() =>
            {
                // Hide progress, show success
                DownloadProgressContainer.Visibility = Visibility.Collapsed;
                DownloadErrorContainer.Visibility = Visibility.Collapsed;
                DownloadSuccessContainer.Visibility = Visibility.Visible;
                
                // A missing version is shown as "unknown" rather than left empty.
                string version = _updateInfo?.LatestVersion ?? "unknown";
                // autoDismissSeconds is 0, and the popup closes through onDismiss, which also
                // invokes _onDownloadCompleted.
                DownloadSuccess.Initialize(
                    version,
                    onDismiss: () => 
                    {
                        _onDownloadCompleted?.Invoke();
                        _ = AnimateExitAndDismissAsync();
                    },
                    autoDismissSeconds: 0
                );
            });
        }

        /// <summary>
        /// Transitions UI to error view.
        /// </summary>
        private void TransitionToErrorView(string errorMessage)
        {
            // Cleared at once, before the dispatched UI change, so later tracker events for this
            // session are ignored right away.
            _isDownloading = false;

            // Switch to UI thread for control manipulation
            DispatcherQueue.TryEnqueue(() =>
            {
                // Hide progress, show error
                UpdateDetailsContainer.Visibility = Visibility.Collapsed;
                ActionButtonsContainer.Visibility = Visibility.Collapsed;
                DownloadProgressContainer.Visibility = Visibility.Collapsed;
                DownloadSuccessContainer.Visibility = Visibility.Collapsed;
                DownloadErrorContainer.Visibility = Visibility.Visible;
                Debug.WriteLine($"[ContentUpdatePopup] DownloadErrorContainer visibility set to Visible for {(_updateInfo?.IsTestingVersion == true ? "Testing Version" : "Production Version")}");

                // Force re-layout after view transition
                RefreshPopupDimensions();

                // The friendly text is shown first and the raw message is passed as well for
                // detail.
                string friendlyError = DownloadErrorView.GetFriendlyErrorMessage(errorMessage);
                DownloadError.Initialize(
                    friendlyError,
                    errorMessage,
                    onRetry: () => 
                    {
                        // Restart download
                        DownloadButton_Click(null!, null!);
                    },
                    onCancel: () => 
                    {
                        // Dismissing after an error runs the same exit path, so _onSkipRequested
                        // is invoked.
                        _ = AnimateExitAndDismissAsync();
                    }
                );
            });
        }

        /// <summary>
        /// Handles property changes from progress tracker to detect completion/failure.
        /// </summary>
        private void OnProgressTrackerPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(DownloadProgressTracker.CurrentSession))
            {
                var session = _progressTracker.CurrentSession;
                // Session changes that arrive before Download is clicked or after an error are
                // ignored.
                if (session == null || !_isDownloading) return;
                
                // Check for completion
                if (session.Status == DownloadSessionStatus.Completed)
                {
                    // Not awaited; the one-second delay and UI switch happen later on the
                    // dispatcher.
                    _ = TransitionToSuccessViewAsync();
                }
                // Check for failure
                else if (session.Status == DownloadSessionStatus.Failed)
                {
                    // ErrorMessage is passed straight to the error view and to its
                    // friendly-message conversion.
                    TransitionToErrorView(session.ErrorMessage);
                }
            }
        }

        /// <summary>
        /// Auto-dismisses the popup after success and callback completes.
        /// </summary>
        private async Task AutoDismissAfterSuccessAsync()
        {
            // Waits two seconds so the success view stays visible before the completion callback
            // and dismissal.
            await Task.Delay(2000); // Show success for 2 seconds
            
            // Completion is signalled before the exit animation starts.
            _onDownloadCompleted?.Invoke();
            
            // Dismiss popup
            await AnimateExitAndDismissAsync();
        }

        /// <summary>
        /// Animates the popup exit and then dismisses it.
        /// </summary>
        private async Task AnimateExitAndDismissAsync()
        {
            // Create exit animations
            var overlayFadeOut = new DoubleAnimation
            {
                From = 0.85,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(250),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };

            // All exit animations last 250ms, and the wait below is 300ms so the fade finishes
            // before the callback.
            var contentFadeOut = new DoubleAnimation
            {
                From = 1,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(250),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };

            // Shrinks back to 0.95, the same scale the entry animation starts from.
            var contentScaleXOut = new DoubleAnimation
            {
                From = 1.0,
                To = 0.95,
                Duration = TimeSpan.FromMilliseconds(250),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };

            var contentScaleYOut = new DoubleAnimation
            {
                From = 1.0,
                To = 0.95,
                Duration = TimeSpan.FromMilliseconds(250),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };

            // The exit storyboard is built the same way as the entry one so all parts start
            // together.
            var storyboard = new Storyboard();
            Storyboard.SetTarget(overlayFadeOut, DarkOverlay);
            Storyboard.SetTargetProperty(overlayFadeOut, "Opacity");

            Storyboard.SetTarget(contentFadeOut, ContentContainer);
            Storyboard.SetTargetProperty(contentFadeOut, "Opacity");

            Storyboard.SetTarget(contentScaleXOut, ContentScale);
            Storyboard.SetTargetProperty(contentScaleXOut, "ScaleX");

            Storyboard.SetTarget(contentScaleYOut, ContentScale);
            Storyboard.SetTargetProperty(contentScaleYOut, "ScaleY");

            storyboard.Children.Add(overlayFadeOut);
            storyboard.Children.Add(contentFadeOut);
            storyboard.Children.Add(contentScaleXOut);
            storyboard.Children.Add(contentScaleYOut);

            // The storyboard has no completion handler here, so the Task.Delay below is what sets
            // when the callback runs.
            storyboard.Begin();

            // Wait for animation to complete
            await Task.Delay(300);

            // Invoke skip callback
            _onSkipRequested?.Invoke();
        }
    }
}
