using System;
using System.Linq;
using System.Diagnostics;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Windows.UI;
using Colors = Microsoft.UI.Colors;
using Microsoft.UI.Xaml.Media.Imaging;
using QuadeLia.Services;

namespace QuadeLia.Views
{
    public sealed partial class LessonView
    {
        #region Text Size Control

        // Track the current text scale factor for this view
        private double currentTextScaleFactor = 1.0;
        
        // Text size synchronization service
        private readonly QuadeLia.Services.TextSizeSliderSyncService _textSizeSync;
        /// <summary>
        /// This name identifies the view to the sync service. It is also used to ignore change
        /// events this view sent itself.
        /// </summary>
        private const string VIEW_NAME = "LessonView";

        // Thumb drag state
        private bool _isThumbDragging;
        /// <summary>
        /// The pointer Y is measured against the container's parent, because the container itself
        /// moves while being dragged.
        /// </summary>
        private double _initialPointerY;
        /// <summary>
        /// This holds the thumb's bottom margin when the drag starts. Each move is applied to this
        /// value, not to the previous move.
        /// </summary>
        private double _initialThumbBottom;

        // Auto-hide timer for the slider
        private Microsoft.UI.Dispatching.DispatcherQueueTimer? _sliderAutoHideTimer;

        /// <summary>
        /// Handle slider value changes and update text sizes
        /// </summary>
        private void TextSizeSlider_ValueChanged(object sender, RangeBaseValueChangedEventArgs e)
        {
            // The slider range of 50 to 150 maps to a scale factor of 0.5 to 1.5. For example, a
            // value of 120 gives 1.2.
            if (LessonContentRichTextBlock != null)
            {
                // Calculate scale factor from slider value
                currentTextScaleFactor = e.NewValue / 100.0;

                // Update the global text scale factor in FractionHelper for consistency
                Extensions.Math.FractionHelper.UpdateGlobalTextScaleFactor(currentTextScaleFactor);
                
                // Update only the text of existing content without rebuilding structure
                UpdateTextSizesOnlyWithFractions();
                
                // Update visual elements of slider
                UpdateSliderVisualElements(e.NewValue);
                
                // Reset the auto-hide timer since user is actively using the slider
                if (TextSizeSliderContainer?.Visibility == Visibility.Visible)
                {
                    // The auto-hide countdown restarts only while the slider is visible. A hidden
                    // slider does not start a timer.
                    StartOrResetSliderAutoHideTimer();
                }
                
                // Synchronize with other connected windows
                try 
                {
                    // If syncing fails, the error is logged and the local change is kept.
                    _textSizeSync?.UpdateConnectedViewsTextSize(e.NewValue, VIEW_NAME);
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"[LessonView] Text size sync failed: {ex.Message}");
                }
            }
        }
        
        /// <summary>
        /// Update visual elements of the slider (progress bar and thumb padding)
        /// </summary>
        private void UpdateSliderVisualElements(double sliderValue)
        {
            // For example, a value of 100 gives a ratio of 0.5. That makes the progress bar 75
            // high at top 75, and the thumb's bottom margin 55.
            try
            {
                // Calculate ratio (0.0 to 1.0) based on slider value range (50-150)
                double ratio = (sliderValue - 50.0) / 100.0;
                // The ratio is clamped so that values set from outside the range cannot push the
                // bar outside its 150-high track.
                ratio = Math.Max(0.0, Math.Min(1.0, ratio)); // Clamp between 0 and 1
                
                // Update progress bar height (0 to 150 pixels)
                double progressHeight = ratio * 150.0;
                if (ProgressBar != null)
                {
                    ProgressBar.Height = progressHeight;
                    // The bar grows upward from the bottom of the track, so its top is 150 minus
                    // its height.
                    Canvas.SetTop(ProgressBar, 150.0 - progressHeight);
                }
                
                // Update thumb container padding to position the thumb
                // The bottom margin ranges from -20 (smallest size) to 130 (largest size)
                double bottomPadding = ratio * 150.0 - 20.0; // Adjust padding so thumb stays visible
                if (SliderThumbContainer != null)
                {
                    SliderThumbContainer.Margin = new Thickness(0, 0, 0, bottomPadding);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[LessonView] Failed to update slider visual elements: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Handle thumb press to start dragging
        /// </summary>
        private void SliderThumb_PointerPressed(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
            try
            {
                var container = sender as Grid;
                if (container != null && SliderThumb != null && SliderThumbContainer != null)
                {
                    // Capture pointer for dragging - use container for proper event routing
                    container.CapturePointer(e.Pointer);
                    _isThumbDragging = true;
                    
                    // Record initial pointer position and thumb position
                    // Need to get position relative to the same parent that has the PointerMoved handler
                    _initialPointerY = e.GetCurrentPoint(container.Parent as UIElement).Position.Y;
                    // The drag starts from the current margin, so the thumb does not jump when it
                    // is pressed.
                    _initialThumbBottom = SliderThumbContainer.Margin.Bottom;
                    
                    // Apply press animation
                    SliderThumb.Opacity = 0.9;
                    
                    // Animate scale for visual feedback using Storyboard
                    var storyboard = new Microsoft.UI.Xaml.Media.Animation.Storyboard();
                    var scaleXAnimation = new Microsoft.UI.Xaml.Media.Animation.DoubleAnimation()
                    {
                        To = 1.1,
                        Duration = new TimeSpan(0, 0, 0, 0, 150)
                    };
                    var scaleYAnimation = new Microsoft.UI.Xaml.Media.Animation.DoubleAnimation()
                    {
                        To = 1.1,
                        Duration = new TimeSpan(0, 0, 0, 0, 150)
                    };
                    
                    Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTarget(scaleXAnimation, SliderThumb);
                    Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTargetProperty(scaleXAnimation, "(UIElement.RenderTransform).(ScaleTransform.ScaleX)");
                    Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTarget(scaleYAnimation, SliderThumb);
                    Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTargetProperty(scaleYAnimation, "(UIElement.RenderTransform).(ScaleTransform.ScaleY)");
                    
                    storyboard.Children.Add(scaleXAnimation);
                    storyboard.Children.Add(scaleYAnimation);
                    storyboard.Begin();
                    
                    // Start or reset the 10-second auto-hide timer for slider interaction
                    StartOrResetSliderAutoHideTimer();
                }
                
                // The press is marked handled even when the drag could not start.
                e.Handled = true; // Prevent event bubbling to parent elements
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[LessonView] SliderThumb_PointerPressed failed: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Handle thumb drag to update slider value
        /// </summary>
        private void SliderThumb_PointerMoved(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
            try
            {
                if (_isThumbDragging && TextSizeSlider != null && SliderThumbContainer != null)
                {
                    var container = sender as Grid;
                    if (container != null)
                    {
                        // Get current pointer position relative to parent
                        var currentPoint = e.GetCurrentPoint(container.Parent as UIElement);
                        // A positive delta means the pointer moved down on screen.
                        double deltaY = currentPoint.Position.Y - _initialPointerY;
                        
                        // Update thumb position directly (1 pixel movement = 1 pixel thumb movement)
                        // Inverted direction: upward movement (negative delta) should increase thumb bottom (move up)
                        double newThumbBottom = _initialThumbBottom - deltaY;
                        
                        // Thumb should move freely, only constrained by container boundaries for visibility
                        newThumbBottom = Math.Max(-20.0, Math.Min(130.0, newThumbBottom)); // Allow thumb to go partially outside container
                        
                        // Calculate slider value based on thumb position (reverse calculation)
                        double ratio = (newThumbBottom + 20.0) / 150.0; // Convert back from thumb bottom position
                        
                        // Calculate slider value (50-150 range)
                        double sliderValue = 50.0 + (ratio * 100.0);
                        // The thumb is not moved here. Setting Value raises ValueChanged, which
                        // repositions the thumb through UpdateSliderVisualElements.
                        sliderValue = Math.Max(50.0, Math.Min(150.0, sliderValue));
                        
                        // Update slider value
                        TextSizeSlider.Value = sliderValue;
                        
                        System.Diagnostics.Debug.WriteLine($"[LessonView] Thumb dragged to: {sliderValue:F0}% (ratio: {ratio:F3}, thumbBottom: {newThumbBottom:F1})");
                    }
                }
                
                e.Handled = true; // Always handle the event
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[LessonView] SliderThumb_PointerMoved failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Handle thumb release to end dragging
        /// </summary>
        private void SliderThumb_PointerReleased(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
            try
            {
                if (_isThumbDragging)
                {
                    // Release pointer capture
                    var container = sender as Grid;
                    if (container != null)
                    {
                        // Capture is released only when the sender is a Grid. The drag flag is
                        // cleared either way.
                        container.ReleasePointerCapture(e.Pointer);
                    }
                    
                    _isThumbDragging = false;
                    
                    // Restore normal visual state
                    RestoreThumbVisualState();
                }
                
                e.Handled = true; // Prevent event bubbling to parent elements
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[LessonView] SliderThumb_PointerReleased failed: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Handle pointer capture lost (e.g., when pointer moves outside window)
        /// </summary>
        private void SliderThumb_PointerCaptureLost(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
            try
            {
                if (_isThumbDragging)
                {
                    // When capture is lost without a release, the drag state must still be
                    // cleared. Otherwise later moves would keep changing the size.
                    _isThumbDragging = false;
                    
                    // Restore normal visual state
                    RestoreThumbVisualState();
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[LessonView] SliderThumb_PointerCaptureLost failed: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Restore thumb visual state to normal
        /// </summary>
        private void RestoreThumbVisualState()
        {
            try
            {
                if (SliderThumb != null)
                {
                    // Restore opacity
                    SliderThumb.Opacity = 1.0;
                    
                    // Animate scale back to normal using Storyboard
                    var storyboard = new Microsoft.UI.Xaml.Media.Animation.Storyboard();
                    var scaleXAnimation = new Microsoft.UI.Xaml.Media.Animation.DoubleAnimation()
                    {
                        To = 1.0,
                        Duration = new TimeSpan(0, 0, 0, 0, 200)
                    };
                    var scaleYAnimation = new Microsoft.UI.Xaml.Media.Animation.DoubleAnimation()
                    {
                        To = 1.0,
                        Duration = new TimeSpan(0, 0, 0, 0, 200)
                    };
                    
                    Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTarget(scaleXAnimation, SliderThumb);
                    Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTargetProperty(scaleXAnimation, "(UIElement.RenderTransform).(ScaleTransform.ScaleX)");
                    Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTarget(scaleYAnimation, SliderThumb);
                    Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTargetProperty(scaleYAnimation, "(UIElement.RenderTransform).(ScaleTransform.ScaleY)");
                    
                    storyboard.Children.Add(scaleXAnimation);
                    storyboard.Children.Add(scaleYAnimation);
                    storyboard.Begin();
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[LessonView] Failed to restore thumb visual state: {ex.Message}");
            }
        }

        /// <summary>
        /// Handle text size button click to toggle slider visibility
        /// </summary>
        private void TextSizeButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The button toggles the slider. Hiding it also stops the countdown, so the timer
                // cannot fire after the slider is already hidden.
                if (TextSizeSliderContainer.Visibility == Visibility.Visible)
                {
                    // If slider is visible, hide it
                    TextSizeSliderContainer.Visibility = Visibility.Collapsed;
                    CancelSliderAutoHideTimer();
                }
                else
                {
                    // If slider is hidden, show it and start timed hiding
                    TextSizeSliderContainer.Visibility = Visibility.Visible;
                    StartOrResetSliderAutoHideTimer();
                }
                
                System.Diagnostics.Debug.WriteLine($"[LessonView] Text size button clicked - slider {(TextSizeSliderContainer.Visibility == Visibility.Visible ? "shown" : "hidden")}");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[LessonView] Text size button click failed: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Handle report (flag) button click to show the inline report form.
        /// </summary>
        private async void ReportButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The lesson title is passed to the report sheet. "Unknown Lesson" is used when no
                // view model is set yet.
                await ReportSheetPresenter.ShowLessonAsync(
                    ViewModel?.LessonTitle ?? "Unknown Lesson",
                    this.XamlRoot);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[LessonView] Report button click failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Receive text size changes from other connected views
        /// </summary>
        private void OnTextSizeChangedFromOtherView(object sender, QuadeLia.Services.TextSizeChangedEventArgs e)
        {
            try
            {
                // Ignore changes from our own view
                if (e.SourceViewName == VIEW_NAME)
                    return;
                
                System.Diagnostics.Debug.WriteLine($"[LessonView] Received text size {e.NewTextSize:F1}% from {e.SourceViewName}");
                
                // Update the slider value without triggering its ValueChanged event
                if (TextSizeSlider != null && Math.Abs(TextSizeSlider.Value - e.NewTextSize) > 0.1)
                {
                    // Temporarily disable the event handler to prevent feedback loop
                    TextSizeSlider.ValueChanged -= TextSizeSlider_ValueChanged;
                    
                    // Update the slider value to match the other window
                    TextSizeSlider.Value = e.NewTextSize;
                    
                    // Re-enable the event handler
                    TextSizeSlider.ValueChanged += TextSizeSlider_ValueChanged;
                    
                    // Update our local scale factor
                    currentTextScaleFactor = e.NewTextSize / 100.0;
                    
                    // Update global text scale factor
                    Extensions.Math.FractionHelper.UpdateGlobalTextScaleFactor(currentTextScaleFactor);
                    
                    // Update the text content with new global scale
                    UpdateTextSizesOnlyWithFractions();
                    
                    // Update visual elements
                    UpdateSliderVisualElements(e.NewTextSize);
                    
                    System.Diagnostics.Debug.WriteLine($"[LessonView] Applied text size {e.NewTextSize:F1}% from {e.SourceViewName}");
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[LessonView] OnTextSizeChangedFromOtherView failed: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Start or reset the auto-hide timer for the slider
        /// </summary>
        private void StartOrResetSliderAutoHideTimer()
        {
            try
            {
                // Cancel existing timer
                _sliderAutoHideTimer?.Stop();
                
                // Create new timer for 10 seconds
                _sliderAutoHideTimer = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread().CreateTimer();
                _sliderAutoHideTimer.Interval = TimeSpan.FromSeconds(10);
                // The timer is one-shot. It hides the slider once, 10 seconds after the last
                // interaction.
                _sliderAutoHideTimer.IsRepeating = false;
                _sliderAutoHideTimer.Tick += (sender, e) =>
                {
                    System.Diagnostics.Debug.WriteLine($"[LessonView] Slider auto-hide timer expired, hiding slider");
                    
                    if (TextSizeSliderContainer != null)
                    {
                        TextSizeSliderContainer.Visibility = Visibility.Collapsed;
                    }
                };
                
                _sliderAutoHideTimer.Start();
                System.Diagnostics.Debug.WriteLine($"[LessonView] Started/reset 10-second slider auto-hide timer");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[LessonView] Failed to start/reset slider auto-hide timer: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Cancel the auto-hide timer for the slider
        /// </summary>
        private void CancelSliderAutoHideTimer()
        {
            try
            {
                if (_sliderAutoHideTimer != null)
                {
                    _sliderAutoHideTimer.Stop();
                    _sliderAutoHideTimer = null;
                    System.Diagnostics.Debug.WriteLine($"[LessonView] Cancelled slider auto-hide timer");
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[LessonView] Failed to cancel slider auto-hide timer: {ex.Message}");
            }
        }

        /// <summary>
        /// Handle Loaded event to apply initial text scale
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Actively sync with the current text size from coordination service
                // This ensures subviews show the current aggregated text size
                double initialTextSize = Math.Clamp(_textSizeSync.ConnectedViewsTextSize, 50, 150);
                currentTextScaleFactor = initialTextSize / 100.0;
                
                System.Diagnostics.Debug.WriteLine($"[LessonView] Syncing with current text size: {initialTextSize:F1}%");
                
                // Set initial slider value to the current text size
                if (TextSizeSlider != null)
                {
                    // Temporarily disable the event handler to prevent feedback loop
                    TextSizeSlider.ValueChanged -= TextSizeSlider_ValueChanged;
                    TextSizeSlider.Value = initialTextSize;
                    TextSizeSlider.ValueChanged += TextSizeSlider_ValueChanged;
                    
                    System.Diagnostics.Debug.WriteLine($"[LessonView] Set slider value to {initialTextSize:F1}% (synced from coordination service)");
                }

                // Update global text scale factor
                QuadeLia.Extensions.Math.FractionHelper.UpdateGlobalTextScaleFactor(currentTextScaleFactor);

                // Update content to reflect the synced text size
                UpdateLessonContent();
                
                // Initialize visual elements with the synced text size
                UpdateSliderVisualElements(initialTextSize);
                
                // Ensure slider visibility is properly initialized (should be hidden by default)
                if (TextSizeSliderContainer != null)
                {
                    TextSizeSliderContainer.Visibility = Visibility.Collapsed;
                    System.Diagnostics.Debug.WriteLine($"[LessonView] Slider visibility initialized to hidden");
                }
                
                // Cancel any existing timer since slider starts hidden
                CancelSliderAutoHideTimer();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[LessonView] Failed to apply initial text scale: {ex.Message}");
            }
        }

        /// <summary>
        /// Update only the text sizes of existing content without rebuilding the entire structure
        /// This ensures the text size slider only affects the actual text content
        /// </summary>
        private void UpdateTextSizesOnlyWithFractions()
        {
            try
            {
                // Base font size for normal text
                double baseFontSize = 21.0 * currentTextScaleFactor;
                
                foreach (var block in LessonContentRichTextBlock.Blocks)
                {
                    if (block is Paragraph paragraph)
                    {
                        // Update paragraph TextIndent for list items
                        if (paragraph.TextIndent > 0)
                        {
                            // Only paragraphs that are already indented are changed. This keeps
                            // list items indented and leaves the rest flush.
                            paragraph.TextIndent = 20 * currentTextScaleFactor;
                        }
                        
                        foreach (var inline in paragraph.Inlines)
                        {
                            if (inline is Run run)
                            {
                                // Update normal text
                                run.FontSize = baseFontSize;
                            }
                            else if (inline is InlineUIContainer container)
                            {
                                // When the parser rescales a script inline, that inline is skipped
                                // by the checks below.
                                if (MarkupParser.TryUpdateScriptInlineScale(container, baseFontSize)) continue;

                                if (container.Child is Extensions.Math.FractionControl fractionControl)
                                {
                                    // Update existing fraction control
                                    Extensions.Math.FractionHelper.UpdateFractionTextSize(fractionControl, currentTextScaleFactor);
                                    fractionControl.HorizontalAlignment = HorizontalAlignment.Center;
                                    fractionControl.VerticalAlignment = VerticalAlignment.Center;
                                }
                                else if (container.Child is Extensions.Math.MathExpressionControl mathControl)
                                {
                                    // Update math expression control text scale factor
                                    mathControl.UpdateTextScaleFactor(currentTextScaleFactor);
                                    mathControl.HorizontalAlignment = HorizontalAlignment.Center;
                                    mathControl.VerticalAlignment = VerticalAlignment.Center;
                                }
                                else if (container.Child is Extensions.Math.MatrixControl matrixControl)
                                {
                                    // Update matrix control text scale factor
                                    matrixControl.UpdateTextScaleFactor(currentTextScaleFactor);
                                }
                                else if (container.Child is StackPanel stackPanel)
                                {
                                    // This is a table - update font sizes for all text inside
                                    foreach (var child in stackPanel.Children)
                                    {
                                        if (child is TextBlock textBlock)
                                        {
                                            textBlock.FontSize = 14 * currentTextScaleFactor;
                                        }
                                    }
                                }
                                // Note: Images are not affected by text size scaling
                            }
                        }
                    }
                }
                // Inline content is refitted after resizing, because larger text can overflow the
                // current width.
                FitInlineContentToCurrentWidth();
                System.Diagnostics.Debug.WriteLine($"[LessonView] Updated text sizes only with scale factor: {currentTextScaleFactor:F2}");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[LessonView] Failed to update text sizes: {ex.Message}");
                // If partial update fails, try full update
                UpdateLessonContent();
            }
        }

        #endregion

        /// <summary>
        /// Refresh content for display and fraction consistency (called when page is resized or view becomes visible)
        /// </summary>
        public void RefreshContentForResize()
        {
            try
            {
                // Update image sizes in place without recreating content
                AdjustImageSizesInPlace();
            }
            catch
            {
                // Fallback to full update if in-place update fails
                UpdateLessonContent();
            }
        }

        /// <summary>
        /// Adjust image sizes in place without recreating the entire RichTextBlock content
        /// </summary>
        private void AdjustImageSizesInPlace()
        {
            if (LessonContentRichTextBlock == null) return;

            // This width comes from the parser, not from this control. It is the limit for every
            // image below.
            double availableWidth = MarkupParser.GetCurrentContentWidthForImages();

            // Walk all paragraphs/inlines and adjust Image controls already present
            foreach (var block in LessonContentRichTextBlock.Blocks)
            {
                if (block is Paragraph paragraph)
                {
                    foreach (var inline in paragraph.Inlines)
                    {
                        if (inline is InlineUIContainer container)
                        {
                            if (container.Child is Grid captionedImageGrid)
                            {
                                foreach (UIElement el in captionedImageGrid.Children)
                                {
                                    if (el is Microsoft.UI.Xaml.Controls.Image img)
                                    {
                                    var tagObj = img.Tag;
                                    // Images without a tag are left unchanged.
                                    if (tagObj == null) continue;
                                    double? ratio = TryGetWidthRatio(tagObj);

                                    if (ratio.HasValue)
                                    {
                                        img.MaxWidth = availableWidth;
                                        // For example, with a width of 600 and a ratio of 0.5, the
                                        // width becomes 300. A ratio of 1 gives 598, which keeps a
                                        // 2-pixel margin.
                                        double finalWidth = Math.Min(availableWidth * ratio.Value, Math.Max(0, availableWidth - 2));
                                        // Changes of 1 pixel or less are skipped. This avoids
                                        // re-layout caused by rounding noise.
                                        if (Math.Abs(img.Width - finalWidth) > 1.0)
                                        {
                                            img.Width = finalWidth;
                                        }
                                    }
                                    else
                                    {
                                        img.MaxWidth = availableWidth;
                                        // Images without a ratio are only shrunk when they are too
                                        // wide. Narrower images keep their width.
                                        if (img.Width - availableWidth > 1.0)
                                        {
                                            img.Width = availableWidth;
                                        }
                                    }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // The control's own width is preferred. The parser's width is used when the control
            // has not been measured yet.
            MarkupParser.AdjustInlineContentToFitAvailableWidth(
                LessonContentRichTextBlock,
                LessonContentRichTextBlock.ActualWidth > 0
                    ? LessonContentRichTextBlock.ActualWidth
                    : availableWidth);
        }

        private void FitInlineContentToCurrentWidth()
        {
            if (LessonContentRichTextBlock == null)
            {
                return;
            }

            // This runs later on the UI queue, so the newly added blocks have been laid out and
            // ActualWidth is current.
            DispatcherQueue.TryEnqueue(() =>
            {
                double availableWidth = LessonContentRichTextBlock.ActualWidth > 0
                    ? LessonContentRichTextBlock.ActualWidth
                    : MarkupParser.GetCurrentContentWidthForImages();

                MarkupParser.AdjustInlineContentToFitAvailableWidth(
                    LessonContentRichTextBlock,
                    availableWidth);
            });
        }

        /// <summary>
        /// Try to get WidthRatio from tag object using reflection (supports anonymous object without explicit class reference).
        /// </summary>
        private double? TryGetWidthRatio(object tagObj)
        {
            try
            {
                // The tag is read by property name, so any tag object with a double or float
                // WidthRatio works. Other types give null.
                var prop = tagObj.GetType().GetProperty("WidthRatio");
                if (prop != null)
                {
                    var val = prop.GetValue(tagObj);
                    if (val is double d) return d;
                    if (val is float f) return f;
                }
            }
            catch { }
            return null;
        }
        #region Cleanup

        /// <summary>
        /// Handle view unloaded to clean up timer resources
        /// </summary>
        private void LessonView_Unloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Hide slider when leaving the view to prevent bugs when returning
                if (TextSizeSliderContainer != null)
                {
                    // The slider is collapsed on unload so it starts hidden when the view is
                    // loaded again.
                    TextSizeSliderContainer.Visibility = Visibility.Collapsed;
                    System.Diagnostics.Debug.WriteLine($"[LessonView] Hiding slider on unload to prevent visibility bugs");
                }
                
                // Cancel the slider auto-hide timer to prevent memory leaks
                CancelSliderAutoHideTimer();
                
                // Unregister from text size synchronization service
                _textSizeSync?.UnregisterConnectedView(VIEW_NAME, OnTextSizeChangedFromOtherView);
                
                System.Diagnostics.Debug.WriteLine($"[LessonView] View unloaded - cancelled slider auto-hide timer for cleanup");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[LessonView] View unloaded cleanup failed: {ex.Message}");
            }
        }

        #endregion Cleanup
    }
}
