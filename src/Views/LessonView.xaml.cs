/*
 * Binds a lesson view model to a rich-text lesson body, rebuilds that body whenever the processed
 * lesson text changes, and sends back and review navigation through callbacks supplied by the
 * caller. LoadLesson stores the callbacks, creates the view model, attaches it through
 * SetViewModel, and only then asks it to load the lesson, so the content updates arrive through
 * ViewModel_PropertyChanged. The constructor hooks up the text size slider handlers and registers
 * with the shared text size sync service. The public test methods drive LoadLesson and the click
 * handlers directly and only log their results.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace QuadeLia.Views
{
    public sealed partial class LessonView : UserControl
    {
        #region Fields

        /// <summary>
        /// Set by LoadLesson. ReviewButton_Click navigates only when this is non-null, and passes
        /// the review view it builds to this callback instead of showing it itself.
        /// </summary>
        private Action<LessonReviewView>? onNavigateToReview;
        /// <summary>
        /// Passed through unchanged to the review view built in ReviewButton_Click; it may be null.
        /// </summary>
        private Action<string, Services.Subject>? onLessonCompleted;

        #endregion

        #region Properties

        /// <summary>
        /// Null until SetViewModel runs, which is why the handlers reach it through
        /// null-conditional access.
        /// </summary>
        public ViewModels.LessonViewModel? ViewModel { get; private set; }

        #endregion

        #region Constructor

        public LessonView()
        {
            InitializeComponent();
            // OnLoaded reads the synced text size, clamped to 50–150, and rebuilds the content at
            // that scale. LessonView_Unloaded hides the slider, cancels its timer and unregisters
            // from the sync service.
            this.Loaded += OnLoaded;
            this.Unloaded += LessonView_Unloaded;

            _textSizeSync = Services.TextSizeSliderSyncService.Instance;
            // Registered under VIEW_NAME. OnTextSizeChangedFromOtherView ignores events whose
            // source name equals VIEW_NAME, so this view's own broadcasts are not applied a second
            // time.
            _textSizeSync.RegisterConnectedView(VIEW_NAME, OnTextSizeChangedFromOtherView);
        }

        #endregion

        #region Public Methods

        public void SetViewModel(ViewModels.LessonViewModel viewModel)
        {
            ViewModel = viewModel;
            this.DataContext = ViewModel;

            ViewModel.PropertyChanged += ViewModel_PropertyChanged;
            // Refreshes the compiled x:Bind bindings so they read the new view model at once.
            Bindings.Update();
        }

        #endregion

        #region Event Handlers

        private void ViewModel_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // A change to the processed text triggers a full re-parse. The return skips the title
            // check, because each event carries one property name.
            if (e.PropertyName == nameof(ViewModels.LessonViewModel.ProcessedLessonText))
            {
                UpdateLessonContent();
                return;
            }

            if (e.PropertyName == nameof(ViewModels.LessonViewModel.LessonTitle))
            {
                // A new title means a new lesson, so the view jumps back to the top.
                ResetScrollView();
            }
        }

        /// <summary>
        /// Runs only when the processed text is non-null and non-empty; otherwise the current
        /// blocks stay as they are. The text is parsed at base size 21, scaled by
        /// FractionHelper.GlobalTextScaleFactor, which OnLoaded and the slider keep up to date.
        /// </summary>
        private async void UpdateLessonContent()
        {
            if (ViewModel?.ProcessedLessonText is { Length: > 0 } and var content)
            {
                try
                {
                    // Parse the processed lesson content
                    var parsedRichTextBlock = await Services.MarkupParser.ParseToRichTextBlockAsync(
                        content,
                        21, // Font size for lesson content
                        "Times New Roman", // Font family
                        Extensions.Math.FractionHelper.GlobalTextScaleFactor); // Apply user's text scale

                    // Clear existing content
                    LessonContentRichTextBlock.Blocks.Clear();

                    // Transfer parsed content to main RichTextBlock
                    while (parsedRichTextBlock.Blocks.Count > 0)
                    {
                        // Each block is taken from the front of the parsed RichTextBlock and
                        // removed from it before it is added here, so it is never held by both
                        // collections at once.
                        var block = parsedRichTextBlock.Blocks[0];
                        parsedRichTextBlock.Blocks.RemoveAt(0);
                        LessonContentRichTextBlock.Blocks.Add(block);
                    }

                    // Width fitting is queued on the dispatcher, so it runs after the new blocks
                    // are in place and uses ActualWidth when that is positive.
                    FitInlineContentToCurrentWidth();
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"[ERROR] Failed to parse lesson content: {ex.Message}");
                    // Fallback: show content as plain text
                    LessonContentRichTextBlock.Blocks.Clear();
                    // The fallback scales by currentTextScaleFactor. At a slider value of 120, for
                    // example, the font size is 21 × 1.2 = 25.2.
                    var fallbackParagraph = new Microsoft.UI.Xaml.Documents.Paragraph();
                    fallbackParagraph.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { 
                        Text = ViewModel.ProcessedLessonText,
                        FontSize = 21 * currentTextScaleFactor
                    });
                    LessonContentRichTextBlock.Blocks.Add(fallbackParagraph);
                }
            }
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            // Hide the text size slider when leaving the lesson
            if (TextSizeSliderContainer?.Visibility == Visibility.Visible)
            {
                // Stopping the 10-second auto-hide timer as well keeps it from firing after the
                // view has been left.
                TextSizeSliderContainer.Visibility = Visibility.Collapsed;
                CancelSliderAutoHideTimer();
            }

            // The scroll reset happens only when the back command exists and can run.
            if (ViewModel?.BackCommand?.CanExecute(null) == true)
            {
                ViewModel.BackCommand.Execute(null);
                ResetScrollView();
            }
        }

        private void ReviewButton_Click(object sender, RoutedEventArgs e)
        {
            // Both review questions and a navigation callback are required; otherwise the click
            // does nothing.
            if (ViewModel?.HasReviewQuestions == true && onNavigateToReview != null)
            {
                // Create the review view as a user control
                var reviewView = Views.LessonReviewView.CreateLessonReview(
                    ViewModel.LessonTitle, 
                    ViewModel.Subject, 
                    ViewModel.ReviewQuestions,
                    () => { 
                        // Back navigation handled internally by Platform
                    },
                    onLessonCompleted
                );
                
                // Navigate to the review view using the callback
                onNavigateToReview(reviewView);
            }
        }

        #endregion

        #region Public Methods

        public void LoadLesson(string lessonTitle, Services.Subject subject, Action onBack, 
            Action<LessonReviewView>? onNavigateToReview = null, Action<string, Services.Subject>? onLessonCompleted = null)
        {
            this.onNavigateToReview = onNavigateToReview;
            this.onLessonCompleted = onLessonCompleted;
            
            // The view model is created with the caller's back action, which its BackCommand can
            // invoke.
            var viewModel = new ViewModels.LessonViewModel(onBack);
            // Attaching before SetLesson means any PropertyChanged raised while the lesson loads
            // reaches this view.
            this.SetViewModel(viewModel);
            viewModel.SetLesson(lessonTitle, subject);

            // Fire-and-forget: the user has committed to opening this lesson via
            // a syllabus tile click, so this is a strong engagement signal.
            _ = Services.Analytics.UserSessionAnalyticsReporter.Instance.ReportSchemaEventAsync(
                "lesson_opened",
                new System.Collections.Generic.Dictionary<string, object?>
                {
                    ["subject"]   = subject.ToString(),
                    ["lesson_id"] = lessonTitle,
                    ["source"]    = "syllabus"
                });
        }

        /// <summary>
        /// Test method to verify LessonView integration with real content
        /// </summary>
        public async Task TestLessonIntegrationAsync()
        {
            // Failures are logged and not rethrown, so the caller's awaited task always completes
            // normally.
            try
            {
                Debug.WriteLine("[INFO] Starting LessonView integration test");

                // Test with real lesson content
                LoadLesson("Introduction", Services.Subject.Overview, () => {
                    Debug.WriteLine("[INFO] Back navigation triggered");
                });

                // Test LessonViewModel functionality
                await ViewModels.LessonViewModel.TestLessonLoadingAsync();

                Debug.WriteLine("[INFO] LessonView integration test completed successfully");
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[ERROR] LessonView integration test failed: {ex.Message}");
            }
        }
              /// <summary>
        /// Test method to verify LessonView handles images and fractions correctly
        /// </summary>
        public async Task TestLessonImageRenderingAsync()
        {
            try
            {
                Debug.WriteLine("[INFO] Starting LessonView image rendering test");

                // Test with sample lesson content containing images and fractions
                var testContent = @"<center>**Test Lesson with Images and Fractions**</center>

This is a test lesson to verify image and fraction rendering.

[image:fractionsQuestion1]

Here's a fraction example: [fractionString:numerator:1,denominator:4]

And a math expression: [math:1/2 + 1/4 = 3/4]

**Bold text** and _italic text_ should also work.

[image:fractionsQuestion2]

End of test content.";

                // Temporarily override the lesson content for testing
                var originalContent = this.ViewModel?.ProcessedLessonText;
                
                if (this.ViewModel != null)
                {
                    // Use reflection to temporarily set the content (for testing only)
                    var fieldInfo = typeof(ViewModels.LessonViewModel)
                        .GetField("_processedLessonText", 
                            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    // Writing the private field directly bypasses the property setter, so no
                    // PropertyChanged is raised; that is why UpdateLessonContent is called
                    // explicitly. If the field is not found, fieldInfo is null, nothing is set,
                    // and the original content is simply rendered again.
                    fieldInfo?.SetValue(this.ViewModel, testContent);
                    
                    // Update the UI
                    UpdateLessonContent();
                    
                    // Wait a moment for rendering
                    await Task.Delay(500);
                    
                    // UpdateLessonContent is async void and is not awaited, so the block count is
                    // read after a fixed 500 ms wait, whether or not parsing has finished.
                    Debug.WriteLine($"[INFO] Test content rendered with {LessonContentRichTextBlock?.Blocks?.Count ?? 0} blocks");
                    
                    // Restore original content
                    fieldInfo?.SetValue(this.ViewModel, originalContent);
                    // Restores the earlier text through the same field and rebuilds the content. A
                    // null original text leaves the test content's blocks on screen, because
                    // UpdateLessonContent skips empty text.
                    UpdateLessonContent();
                }

                Debug.WriteLine("[INFO] LessonView image rendering test completed");
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[ERROR] LessonView image rendering test failed: {ex.Message}");
            }
        }
        /// <summary>
        /// Test method to verify LessonView navigation callback works correctly
        /// </summary>
        public async Task TestNavigationFlowAsync()
        {
            try
            {
                Debug.WriteLine("[INFO] ========== STARTING LESSON VIEW NAVIGATION TEST ==========");

                LessonReviewView? createdReviewView = null;
                bool backNavigationCalled = false;
                bool reviewNavigationCalled = false;

                // Test the hierarchical navigation flow with callback
                LoadLesson("Introduction", Services.Subject.Overview, 
                    onBack: () => {
                        backNavigationCalled = true;
                        Debug.WriteLine("[INFO] Back navigation triggered");
                    },
                    onNavigateToReview: (reviewView) => {
                        reviewNavigationCalled = true;
                        createdReviewView = reviewView;
                        Debug.WriteLine("[INFO] Review navigation callback triggered with review view");
                    });

                // Wait a moment for everything to initialize
                await Task.Delay(1000);

                Debug.WriteLine($"[INFO] Lesson has review questions: {ViewModel?.HasReviewQuestions ?? false}");
                
                if (ViewModel?.HasReviewQuestions == true)
                {
                    Debug.WriteLine("[INFO] Testing review button click...");
                    // The handler is called with null arguments; ReviewButton_Click reads neither
                    // the sender nor the event args.
                    ReviewButton_Click(null!, null!);
                    
                    // onNavigateToReview runs synchronously inside the click handler, so both
                    // flags are already set by the time this check runs.
                    if (reviewNavigationCalled && createdReviewView != null)
                    {
                        Debug.WriteLine("[INFO] ReviewNavigation callback successfully triggered");
                        
                        // Test the review view integration
                        Debug.WriteLine("[INFO] Testing review view integration...");
                        await createdReviewView.TestLessonReviewIntegrationAsync();
                    }
                    else
                    {
                        Debug.WriteLine("[WARN] Review navigation callback did not trigger");
                    }
                    
                    Debug.WriteLine($"[INFO] Review navigation called: {reviewNavigationCalled}");
                    Debug.WriteLine($"[INFO] Created review view: {createdReviewView != null}");
                }
                else
                {
                    Debug.WriteLine("[WARN] No review questions available for testing");
                }

                // The test never triggers Back, so this stays false unless something else runs
                // BackCommand during the wait.
                Debug.WriteLine($"[INFO] Back navigation called: {backNavigationCalled}");

                Debug.WriteLine("[INFO] ========== LESSON VIEW NAVIGATION TEST COMPLETED ==========");
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[ERROR] Navigation test failed: {ex.Message}");
                Debug.WriteLine($"[ERROR] Stack trace: {ex.StackTrace}");
            }
        }
        #endregion

        #region Scroll Implementation

        /// <summary>
        /// Reset scroll position
        /// </summary>
        private void ResetScrollView()
        {
            // Scrolls to a vertical offset of 0, leaves the horizontal offset and zoom unchanged,
            // and disables animation so the jump is immediate.
            this.ContentScrollViewer.ChangeView(null, 0, null, true);
        }
        #endregion
    }
}
