using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Animation;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading.Tasks;
using Windows.Foundation;
using Microsoft.UI.Dispatching;
using QuadeLia.Services;

namespace QuadeLia.Views.Controls
{
    /// <summary>
    /// Overlay popup for notifying users of testing database updates.
    /// </summary>
    public sealed partial class TestingDatabasePopup : UserControl
    {
        /// <summary>
        /// Null until Initialize runs; UpdateUI returns early and the size estimate falls back to
        /// 500 questions and 50 lessons while it is null.
        /// </summary>
        private TestingVersionInfo _metadata;
        private Action _onDownloadRequested;
        private Action _onSkipRequested;
        private Action _onDownloadCompleted;
        /// <summary>
        /// Set once on the first Loaded and never cleared, so a later Loaded (for example after the
        /// control is re-parented) does not replay the appear animation.
        /// </summary>
        private bool _isAnimating = false;
        /// <summary>
        /// Chooses the narrower and shorter download-view sizing in UpdatePopupDimensions and gates
        /// OnProgressTrackerPropertyChanged, so tracker events that arrive before Download is
        /// clicked or after a failure are ignored.
        /// </summary>
        private bool _isDownloading = false;

        // Progress tracking for Dual Progress architecture
        private readonly DownloadProgressTracker _progressTracker;

        public TestingDatabasePopup()
        {
            this.InitializeComponent();

            // Setup Dual Progress architecture
            _progressTracker = DownloadProgressTracker.Instance;
            // The tracker is a shared instance, so it holds a reference to this popup through this
            // handler; the handler is removed on Unloaded and added again on a later Loaded.
            _progressTracker.PropertyChanged += OnProgressTrackerPropertyChanged;
            Loaded += (s, args) =>
            {
                _progressTracker.PropertyChanged -= OnProgressTrackerPropertyChanged;
                _progressTracker.PropertyChanged += OnProgressTrackerPropertyChanged;
            };
            Unloaded += (s, args) => _progressTracker.PropertyChanged -= OnProgressTrackerPropertyChanged;

            // Subscribe to size changes to dynamically adjust popup dimensions
            SizeChanged += OnSizeChanged;
        }

        /// <summary>
        /// Dynamically adjust ContentContainer dimensions based on available visible size
        /// </summary>
        private void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdatePopupDimensions(e.NewSize);
        }

        /// <summary>
        /// Update popup dimensions based on visible size.
        /// Dialog/card itself SCROLLS when content is taller than popup.
        /// Width adapts to screen size, height fits content but NEVER overflows.
        /// </summary>
        private void UpdatePopupDimensions(Windows.Foundation.Size availableSize)
        {
            try
            {
                // Read before sizing so the same click that enters the download view gets the
                // smaller size when RefreshPopupDimensions runs.
                bool isDownloading = _isDownloading;

                // Calculate MAX width - 92% of visible width, max 600px (560px while downloading)
                double maxWidth = Math.Min(isDownloading ? 560 : 600, availableSize.Width * 0.92);
                // Width is whichever is smaller: the cap or 92% of the visible width. At 500 px
                // visible the card is 460 px wide; at 1200 px it stops at 600 px (560 px while
                // downloading).
                ContentContainer.Width = maxWidth;

                // Calculate MIN height - just enough to show icon + content without being squished
                double minHeight = Math.Min(isDownloading ? 300 : 460, availableSize.Height * 0.82);
                // MinHeight is whichever is smaller: the floor or 82% of the visible height. At
                // 400 px tall that gives 328 px, so the floor never pushes the card past a short
                // window.
                ContentContainer.MinHeight = minHeight;

                // Update ScrollViewer MaxHeight to 90% of visible height for safety
                if (ContentContainer.Child is ScrollViewer scrollViewer)
                {
                    // Capping the ScrollViewer rather than the Border makes the card scroll
                    // internally instead of being clipped; the 90% cap sits above the 82% minimum,
                    // so both can hold at once.
                    scrollViewer.MaxHeight = availableSize.Height * 0.9;
                }

                // Margin around popup - responsive: 12px left/right on small screens, 40px on larger screens
                int leftRightMargin = availableSize.Width < 600 ? 12 : 40;
                // The 600 px breakpoint uses the same value as the normal width cap, so windows
                // narrower than the full-size card get the tight margins.
                int topMargin = availableSize.Width < 600 ? 8 : 20;
                int bottomMargin = availableSize.Width < 600 ? 24 : 64; // Extra bottom margin for comfortable scroll area

                // The margin lies outside the Width set above, so at 600 px visible the card takes
                // 552 px plus 80 px of margin and can overflow slightly. The layout absorbs this
                // because the card is centred.
                ContentContainer.Margin = new Thickness(leftRightMargin, topMargin, leftRightMargin, bottomMargin);
            }
            catch (Exception ex)
            {
                // Only logged. A failure leaves the previous dimensions in place rather than
                // breaking the overlay.
                Debug.WriteLine($"[TestingDatabasePopup] Error updating popup dimensions: {ex.Message}");
            }
        }

        /// <summary>
        /// Force refresh popup dimensions based on current visible size
        /// </summary>
        private void RefreshPopupDimensions()
        {
            // ActualWidth and ActualHeight are 0 before the first layout pass. Skipping then
            // avoids sizing the card to 0×0; OnSizeChanged covers that first pass.
            if (this.ActualWidth > 0 && this.ActualHeight > 0)
            {
                UpdatePopupDimensions(new Windows.Foundation.Size(this.ActualWidth, this.ActualHeight));
            }
        }

        /// <summary>
        /// Initialize the popup with testing version metadata and button callbacks.
        /// </summary>
        public void Initialize(TestingVersionInfo metadata, Action onDownloadRequested, Action onSkipRequested, Action onDownloadCompleted = null)
        {
            // Callbacks are replaced, not combined, so calling Initialize again replaces the
            // previous handlers and resets the view to the info state.
            _metadata = metadata;
            _onDownloadRequested = onDownloadRequested;
            _onSkipRequested = onSkipRequested;
            _onDownloadCompleted = onDownloadCompleted;

            // Update UI with metadata
            UpdateUI();

            // Calculate download size (async)
            _ = CalculateDownloadSizeAsync();
        }

        /// <summary>
        /// Overlay appear animation: scale from 95% to 100% + fade in.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Guards against a second Loaded restarting the animation from opacity 0 and flashing
            // the overlay.
            if (_isAnimating)
                return;

            _isAnimating = true;

            // Force dimension refresh based on actual loaded size
            if (this.ActualWidth > 0 && this.ActualHeight > 0)
            {
                UpdatePopupDimensions(new Windows.Foundation.Size(this.ActualWidth, this.ActualHeight));
            }

            // Create overlay appear animation (scale + fade, NOT slide up)
            var animationGroup = new Storyboard();

            // Overlay background fade
            var overlayOpacity = new DoubleAnimation
            {
                From = 0,
                To = 0.85,
                Duration = TimeSpan.FromMilliseconds(300),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            // The overlay stops at 0.85 opacity. AnimateExitAndDismissAsync starts its fade from
            // this same value, so the two must be changed together.
            Storyboard.SetTarget(overlayOpacity, DarkOverlay);
            Storyboard.SetTargetProperty(overlayOpacity, "Opacity");

            // Content container fade
            var contentOpacity = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromMilliseconds(400),
                BeginTime = TimeSpan.FromMilliseconds(50),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            // Content starts 50 ms after the overlay, so the backdrop is visibly darkening before
            // the card appears; the XAML starts the card at opacity 0 and scale 0.95 to match the
            // From values and avoid a first-frame flash.
            Storyboard.SetTarget(contentOpacity, ContentContainer);
            Storyboard.SetTargetProperty(contentOpacity, "Opacity");

            // Content scale X: 0.95 → 1.0
            var contentScaleX = new DoubleAnimation
            {
                From = 0.95,
                To = 1.0,
                Duration = TimeSpan.FromMilliseconds(400),
                BeginTime = TimeSpan.FromMilliseconds(50),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            Storyboard.SetTarget(contentScaleX, ContentScale);
            Storyboard.SetTargetProperty(contentScaleX, "ScaleX");

            // Content scale Y: 0.95 → 1.0
            var contentScaleY = new DoubleAnimation
            {
                From = 0.95,
                To = 1.0,
                Duration = TimeSpan.FromMilliseconds(400),
                BeginTime = TimeSpan.FromMilliseconds(50),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            Storyboard.SetTarget(contentScaleY, ContentScale);
            Storyboard.SetTargetProperty(contentScaleY, "ScaleY");

            // Add to storyboard
            animationGroup.Children.Add(overlayOpacity);
            animationGroup.Children.Add(contentOpacity);
            animationGroup.Children.Add(contentScaleX);
            animationGroup.Children.Add(contentScaleY);

            // Start animation
            animationGroup.Begin();

            Debug.WriteLine("[TestingDatabasePopup] Overlay appear animation started");
        }

        /// <summary>
        /// Update UI elements with testing version metadata.
        /// </summary>
        private void UpdateUI()
        {
            // Without metadata the fields keep their XAML defaults, which are blank apart from the
            // static labels.
            if (_metadata == null)
                return;

            // Reset to initial state when initializing
            UpdateDetailsContainer.Visibility = Visibility.Visible;
            ActionButtonsContainer.Visibility = Visibility.Visible;
            DownloadProgressContainer.Visibility = Visibility.Collapsed;
            DownloadSuccessContainer.Visibility = Visibility.Collapsed;
            DownloadErrorContainer.Visibility = Visibility.Collapsed;
            DownloadButton.IsEnabled = true;
            SkipButton.IsEnabled = true;

            // Get readable version
            string readableVersion = _metadata.ReadableVersion;

            // Version
            TestingVersionTextBlock.Text = readableVersion;

            // Update popup title to include version number
            VersionTextBlock.Text = $"Version {readableVersion}";

            // Created date
            CreatedDateTextBlock.Text = _metadata.CreatedAt.ToString("MMM dd, yyyy h:mm tt");

            // Statistics
            if (_metadata.Statistics != null)
            {
                LessonsCountTextBlock.Text = _metadata.Statistics.TotalLessons.ToString();
                QuestionsCountTextBlock.Text = _metadata.Statistics.TotalQuestions.ToString();
                ProfilesCountTextBlock.Text = _metadata.Statistics.TotalProfiles.ToString();
                StatisticsContainer.Visibility = Visibility.Visible;
            }
            else
            {
                StatisticsContainer.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Calculate and display estimated download size.
        /// </summary>
        private async Task CalculateDownloadSizeAsync()
        {
            try
            {
                // Set before the delay so the placeholder is drawn first; the continuation resumes
                // on the UI thread, where the TextBlock may be written.
                DownloadSizeTextBlock.Text = "Calculating...";

                // Wait a bit to let UI update
                await Task.Delay(100);

                // Estimate database size based on statistics
                var validator = StorageSpaceValidator.Instance;
                // Missing statistics fall back to 500 questions and 50 lessons. The image count is
                // always a fixed 200, so the result is only an estimate.
                long estimatedSize = validator.EstimateDatabaseSize(
                    questionCount: _metadata?.Statistics?.TotalQuestions ?? 500,
                    lessonCount: _metadata?.Statistics?.TotalLessons ?? 50,
                    imageCount: 200 // Estimate images count
                );

                // Format size
                string sizeText = validator.FormatBytes(estimatedSize);
                DownloadSizeTextBlock.Text = sizeText;

                await Task.CompletedTask;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error calculating download size: {ex.Message}");
                // Fixed text shown when estimating or formatting throws, so the row is never left
                // reading "Calculating...".
                DownloadSizeTextBlock.Text = "~20-30 MB"; // Fallback estimate
            }
        }

        /// <summary>
        /// Handle Download button click.
        /// </summary>
        private void DownloadButton_Click(object sender, RoutedEventArgs e)
        {
            string version = _metadata?.ReadableVersion;
            var stats = _metadata?.Statistics;

            // Disable buttons during setup
            DownloadButton.IsEnabled = false;
            // Both buttons stay disabled afterwards. Retry re-enters through this handler, so
            // nothing needs to turn them back on; a second Initialize turns them back on.
            SkipButton.IsEnabled = false;

            // Transition to download progress view
            TransitionToDownloadView();

            // Trigger download callback
            _onDownloadRequested?.Invoke();
        }

        /// <summary>
        /// Transition from info view to download progress view with smooth animation.
        /// Fills ContentContainer with DownloadProgressView.
        /// </summary>
        private void TransitionToDownloadView()
        {
            // Must be set before RefreshPopupDimensions below and before the callback starts the
            // download, or completion events could be dropped by the _isDownloading check.
            _isDownloading = true;

            // Hide content sections
            UpdateDetailsContainer.Visibility = Visibility.Collapsed;
            ActionButtonsContainer.Visibility = Visibility.Collapsed;

            // Show download progress container
            DownloadSuccessContainer.Visibility = Visibility.Collapsed;
            DownloadErrorContainer.Visibility = Visibility.Collapsed;
            DownloadProgressContainer.Visibility = Visibility.Visible;

            // Force dimension refresh for download view
            RefreshPopupDimensions();

            // Initialize progress view
            DownloadProgress.Initialize(
                onDownloadComplete: () =>
                {
                    // Installation completed successfully!
                    _onDownloadCompleted?.Invoke();
                    // Completion can also come through the tracker's Completed status, which leads
                    // to TransitionToSuccessViewAsync and calls _onDownloadCompleted a second
                    // time. Both paths end in AnimateExitAndDismissAsync.
                    _ = AnimateExitAndDismissAsync();
                }
            );
        }

        /// <summary>
        /// Transition to success view after a 1-second delay.
        /// </summary>
        private async Task TransitionToSuccessViewAsync()
        {
            // Wait 1 second before showing the success view
            await Task.Delay(1000);

            // The tracker event may be raised off the UI thread, so the visibility changes are
            // marshalled through the dispatcher; the 1 s delay lets the progress view show its
            // finished state first.
            DispatcherQueue.TryEnqueue(() =>
            {
                DownloadProgressContainer.Visibility = Visibility.Collapsed;
                DownloadErrorContainer.Visibility = Visibility.Collapsed;
                DownloadSuccessContainer.Visibility = Visibility.Visible;

                // Initialize success view with version ID and close callback
                var versionId = _metadata?.VersionId ?? "unknown";
                // versionId falls back to "unknown" when metadata is missing, so Initialize always
                // receives a non-null string.
                DownloadSuccess.Initialize(
                    version: versionId,
                    onDismiss: () =>
                    {
                        // Success message shown, now close popup and continue
                        _onDownloadCompleted?.Invoke();
                        _ = AnimateExitAndDismissAsync();
                    }
                );
            });
        }

        /// <summary>
        /// Transition to error view with user-friendly message.
        /// </summary>
        private void TransitionToErrorView(string errorMessage)
        {
            // Cleared immediately, not inside the enqueued block, so later tracker events for this
            // session are ignored until Retry sets the flag again.
            _isDownloading = false;

            // Failure is reported from the tracker event, which may not be on the UI thread.
            DispatcherQueue.TryEnqueue(() =>
            {
                // Hide progress view, show error view
                UpdateDetailsContainer.Visibility = Visibility.Collapsed;
                ActionButtonsContainer.Visibility = Visibility.Collapsed;
                DownloadProgressContainer.Visibility = Visibility.Collapsed;
                DownloadSuccessContainer.Visibility = Visibility.Collapsed;
                DownloadErrorContainer.Visibility = Visibility.Visible;

                // Force dimension refresh for error view
                RefreshPopupDimensions();

                // Get user-friendly error message
                var friendlyMessage = DownloadErrorView.GetFriendlyErrorMessage(errorMessage);

                // Initialize error view with callbacks
                DownloadError.Initialize(
                    errorMessage: friendlyMessage,
                    detailMessage: errorMessage,
                    onRetry: () =>
                    {
                        // Hide error, show progress again
                        DownloadButton_Click(null, null);
                    },
                    onCancel: () =>
                    {
                        // Closing from the error view goes through the same exit path as Skip, so
                        // the owner sees it as _onSkipRequested, not as a completion.
                        _ = AnimateExitAndDismissAsync();
                    }
                );
            });
        }

        /// <summary>
        /// Handle progress tracker property changes for Dual Progress architecture.
        /// </summary>
        private void OnProgressTrackerPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a replacement of CurrentSession is handled. A status change inside the same
            // session object raises no event here.
            if (e.PropertyName == nameof(DownloadProgressTracker.CurrentSession))
            {
                var session = _progressTracker.CurrentSession;

                // Events from a session that started before the download view was entered, or
                // after a failure, are dropped.
                if (session == null || !_isDownloading)
                    return;

                // Detect completion
                if (session.Status == DownloadSessionStatus.Completed)
                {
                    _ = TransitionToSuccessViewAsync();
                }
                // Detect failure
                else if (session.Status == DownloadSessionStatus.Failed)
                {
                    // The raw message is passed on; TransitionToErrorView keeps it as detail text
                    // and shows a friendlier version.
                    TransitionToErrorView(session.ErrorMessage);
                }
            }
        }

        /// <summary>
        /// Handle Skip button click - just dismiss the popup.
        /// </summary>
        private void SkipButton_Click(object sender, RoutedEventArgs e)
        {
            string version = _metadata?.ReadableVersion;

            // Animate popup disappearance
            _ = AnimateExitAndDismissAsync();
        }

        /// <summary>
        /// Animate exit (scale down + fade) and dismiss popup.
        /// </summary>
        private async Task AnimateExitAndDismissAsync()
        {
            // Scale down + fade out animation (no slide down)
            var exitStoryboard = new Storyboard();

            // Overlay fade out
            var overlayExit = new DoubleAnimation
            {
                From = 0.85,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(250),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };
            Storyboard.SetTarget(overlayExit, DarkOverlay);
            Storyboard.SetTargetProperty(overlayExit, "Opacity");

            // Content fade out
            var contentOpacityExit = new DoubleAnimation
            {
                From = 1,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(250),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };
            Storyboard.SetTarget(contentOpacityExit, ContentContainer);
            Storyboard.SetTargetProperty(contentOpacityExit, "Opacity");

            // Scale down X: 1.0 → 0.95
            var contentScaleXExit = new DoubleAnimation
            {
                From = 1.0,
                To = 0.95,
                Duration = TimeSpan.FromMilliseconds(250),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };
            Storyboard.SetTarget(contentScaleXExit, ContentScale);
            Storyboard.SetTargetProperty(contentScaleXExit, "ScaleX");

            // Scale down Y: 1.0 → 0.95
            var contentScaleYExit = new DoubleAnimation
            {
                From = 1.0,
                To = 0.95,
                Duration = TimeSpan.FromMilliseconds(250),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };
            Storyboard.SetTarget(contentScaleYExit, ContentScale);
            Storyboard.SetTargetProperty(contentScaleYExit, "ScaleY");

            // Add to storyboard
            exitStoryboard.Children.Add(overlayExit);
            exitStoryboard.Children.Add(contentOpacityExit);
            exitStoryboard.Children.Add(contentScaleXExit);
            exitStoryboard.Children.Add(contentScaleYExit);

            // Start animation
            exitStoryboard.Begin();

            // Wait for animation to complete before calling skip callback
            await Task.Delay(300);
            // Every dismissal ends here, whether from skip, error close or success, so the owner
            // removes the overlay through _onSkipRequested after the 250 ms animation plus a 50 ms
            // margin.
            _onSkipRequested?.Invoke();
        }
    }
}
