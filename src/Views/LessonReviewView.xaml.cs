/*
 * Presents a lesson's review questions one at a time: the question markup goes into a rich text
 * pane and the answers go into a grid of tappable cells, and once the correct cell is tapped the
 * user can open an explanation, go to the next question or finish. The view model owns the
 * question list and the current index, and each change of CurrentQuestionIndex calls
 * LoadCurrentQuestion, which resets the per-question state and rebuilds both panes. A text-size
 * slider scales the question and answer content, and its value is shared with other registered
 * views through TextSizeSliderSyncService. The explanation and finished screens are added as
 * siblings in the parent Grid while this control is collapsed. SplitLayoutController decides
 * whether answers stack in one column or fill two, and resize or layout changes queue a
 * one-frame-deferred fit of matrix content in the answer cells.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using QuadeLia.Models;
using QuadeLia.ViewModels;
using QuadeLia.Services;
using QuadeLia.Extensions.Math;


namespace QuadeLia.Views
{
   public sealed partial class LessonReviewView : UserControl
   {
       /// <summary>
       /// Assigned only through SetViewModel and null until then, which is why almost every handler
       /// reaches it through null-conditional access.
       /// </summary>
       public LessonReviewViewModel ViewModel { get; private set; }

       // Current question state
       private bool isAnswerRevealed = false;
       /// <summary>
       /// Cells for the current question in answer order, so a cell's position in this list equals
       /// the index stored in its Tag; RestoreAnswerCellStates relies on that to map attempted
       /// indices back to cells after a rebuild.
       /// </summary>
       private List<AnswerCellControl> currentAnswerCells = new();

       // Answer selection state
       private int selectedAnswerIndex = -1;
       /// <summary>
       /// Every index tapped on the current question, wrong or right; it lets a layout swap that
       /// recreates the cells put their Incorrect marks back, and the set keeps repeated taps on
       /// one answer as a single entry.
       /// </summary>
       private HashSet<int> attemptedAnswers = new HashSet<int>();

       // Completion callback supplied by the caller
       private Action<string, Subject> onLessonCompleted;

       /// <summary>
       /// Slider percentage divided by 100; for example, a slider value of 125 gives 1.25, and with
       /// the base question size of 21 the runs become 26.25.
       /// </summary>
       private double currentTextScaleFactor = 1.0;
       /// <summary>
       /// Shared singleton that carries the slider value between connected views; this view
       /// registers in the constructor and unregisters in the Unloaded handler.
       /// </summary>
       private readonly TextSizeSliderSyncService _textSizeSync;
       /// <summary>
       /// Key used both to register with the sync service and to recognise, and ignore,
       /// notifications that this view broadcast itself.
       /// </summary>
       private const string VIEW_NAME = "LessonReviewView";

       // Deferred reflow pass for global layout changeovers. Each changeover
       // pass yields one frame so Win2D-measured elements can finish first.
       private bool answerMatrixFitPending = false;
       /// <summary>
       /// Upper and lower clamp for the navigation button width computed in
       /// UpdateNavigationButtonWidths.
       /// </summary>
       private const double MaxNavigationButtonWidth = 280;
       private const double MinNavigationButtonWidth = 120;
       /// <summary>
       /// Owns the arrangement of the question and answer panes; its IsSplitLayout preference
       /// decides both the answer grid shape and the navigation button layout.
       /// </summary>
       private readonly SplitLayoutController splitLayout;

       // Custom slider thumb drag state
       private bool _isThumbDragging;
       /// <summary>
       /// Pointer Y and the thumb container's bottom margin captured on press; every move is
       /// measured as an offset from these two values, so drift does not build up across events.
       /// </summary>
       private double _initialPointerY;
       private double _initialThumbBottom;
       /// <summary>
       /// One-shot timer that collapses the slider after a period of no interaction; it is replaced
       /// on each reset and set to null when cancelled.
       /// </summary>
       private DispatcherQueueTimer? _sliderAutoHideTimer;

       public LessonReviewView()
       {
           // Must run before the named elements are handed to SplitLayoutController below, because
           // those fields are only populated by InitializeComponent.
           this.InitializeComponent();

           // OnLoaded applies the shared text size, renders the current question if there is one
           // and attaches the size handlers.
           this.Loaded += OnLoaded;
           this.Unloaded += LessonReviewView_Unloaded;

           // The controller receives the pane hosts, the divider parts, the question text block
           // and the dispatcher queue, so pane sizing and image rescaling are driven from there
           // rather than from this class.
           splitLayout = new SplitLayoutController(
               ContentHostGrid,
               QuestionScrollViewer,
               AnswersHostGrid,
               HorizontalDivider,
               VerticalDividerGrip,
               QuestionRichTextBlock,
               this.DispatcherQueue);
           FloatingNavigationScrollHelper.Configure(NavigationButtonsPanel, AnswersScrollViewer);

           _textSizeSync = TextSizeSliderSyncService.Instance;
           // Registering here lets a slider change made in another connected view reach
           // OnTextSizeChangedFromOtherView.
           _textSizeSync.RegisterConnectedView(VIEW_NAME, OnTextSizeChangedFromOtherView);
       }

       public void SetViewModel(LessonReviewViewModel viewModel)
       {
           ViewModel = viewModel;
           // Setting DataContext lets the XAML bindings resolve against this view model.
           this.DataContext = ViewModel;

           // Subscribe to property changes to update UI when QuestionIndex changes
           ViewModel.PropertyChanged += ViewModel_PropertyChanged;

           // Auto-load first question if we have review questions
           if (ViewModel.HasReviewQuestions)
           {
               // OnLoaded repeats this check and load when the control enters the tree.
               LoadCurrentQuestion();
           }
       }

       private void ViewModel_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
       {
           // Only index changes rebuild the question; every other property notification from the
           // view model is ignored here.
           if (e.PropertyName == nameof(LessonReviewViewModel.CurrentQuestionIndex))
           {
               LoadCurrentQuestion();
           }
       }

       public void LoadLessonReview(string lessonTitle, Subject subject, List<ReviewQuestion> reviewQuestions, Action onBack)
       {
           // Each call creates a fresh view model around the supplied back action, so no answer
           // state carries over from an earlier review.
           var viewModel = new LessonReviewViewModel(onBack);
           // The view model is attached and its PropertyChanged subscribed before SetLessonReview
           // runs, so any CurrentQuestionIndex notification raised while the data is filled in
           // reaches LoadCurrentQuestion.
           SetViewModel(viewModel);

           // Initialize with lesson review data
           viewModel.SetLessonReview(lessonTitle, subject, reviewQuestions);
       }

       private void BackButton_Click(object sender, RoutedEventArgs e)
       {
           // Close the text size slider if it's open
           if (TextSizeSliderContainer?.Visibility == Visibility.Visible)
           {
               // The slider is collapsed and its timer cancelled before leaving, so no pending
               // tick fires against a view that has been navigated away from.
               TextSizeSliderContainer.Visibility = Visibility.Collapsed;
               CancelSliderAutoHideTimer();
           }
           
           // Execute the back command - navigate back without completing
           if (ViewModel?.BackCommand?.CanExecute(null) == true)
           {
               // Leaves through the back command without calling CompleteReviewAsync, so leaving
               // early records no completion.
               ViewModel.BackCommand.Execute(null);
           }
       }

       private void ShowExplanationButton_Click(object sender, RoutedEventArgs e)
       {
           try
           {
               var explanation = ViewModel?.CurrentQuestion?.Explanation;
               // Any failure while building or showing the explanation is swallowed and the review
               // stays as it is.
               ShowExplanationView();
           }
           catch (Exception)
           {
           }
       }

       private void ShowExplanationView()
       {
           try
           {
               // A new explanation view is created on every open, and HideExplanationView removes
               // all instances, so none accumulate in the parent.
               var explanationView = new LessonReviewExplanationView();
               
               // The back action given to the explanation view removes it from the parent again
               // and makes this control visible.
               explanationView.SetupExplanationContext(
                   "LessonReviewExplanation",
                   onBack: () =>
                   {
                       HideExplanationView();
                   }
               );

               if (ViewModel?.CurrentQuestion != null)
               {
                   // The position is passed 1-based with the total; for example, index 2 in a list
                   // of 5 questions is shown as question 3 of 5. The current scale factor is
                   // passed too, so the explanation opens at the same text size.
                   explanationView.SetExplanationData(
                       ViewModel.CurrentQuestion,
                       currentTextScaleFactor,
                       ViewModel.LessonTitle,
                       ViewModel.CurrentQuestionIndex + 1,
                       ViewModel.ReviewQuestions.Count
                   );
               }

               // The overlay works only when the parent is a Grid; with any other parent the
               // explanation view is built but never added, and this control stays visible.
               if (this.Parent is Grid parentGrid)
               {
                   parentGrid.Children.Add(explanationView);
                   
                   // This control is collapsed rather than removed, so its question state and
                   // answer cells are still there when the explanation closes.
                   this.Visibility = Visibility.Collapsed;
                   explanationView.Visibility = Visibility.Visible;
               }
           }
           catch (Exception)
           {
           }
       }

       private void HideExplanationView()
       {
           try
           {
               if (this.Parent is Grid parentGrid)
               {
                   // Matches are gathered first and removed in a second loop, because removing
                   // from Children while enumerating it would change the collection during the
                   // iteration.
                   var explanationViews = new List<LessonReviewExplanationView>();
                   
                   foreach (var child in parentGrid.Children)
                   {
                       if (child is LessonReviewExplanationView explanationView)
                       {
                           explanationViews.Add(explanationView);
                       }
                   }

                   foreach (var explanationView in explanationViews)
                   {
                       parentGrid.Children.Remove(explanationView);
                   }

                   // Shown again only inside the Grid branch, which mirrors the case where
                   // ShowExplanationView collapsed it.
                   this.Visibility = Visibility.Visible;
               }
           }
           catch (Exception)
           {
           }
       }

       private async void NextQuestionButton_Click(object sender, RoutedEventArgs e)
       {
           try
           {
               // Advancing goes through the command, whose index change comes back via
               // ViewModel_PropertyChanged to load the next question; on the last question the
               // review is finished instead.
               if (ViewModel?.HasNextQuestion == true)
               {
                   // Not the last question - just load next question
                   // No completion recorded yet, no metrics saved
                   ViewModel.NextQuestionCommand?.Execute(null);
               }
               else
               {
                   // Last question - finish review and record completion
                   await FinishReviewAsync();
               }
           }
           catch (Exception)
           {
           }
       }

       /// <summary>
       /// Steps run in order: record completion in the view model, report through the callback,
       /// then show the finished overlay. If CompleteReviewAsync throws, the callback and the
       /// overlay are both skipped and the error is swallowed.
       /// </summary>
       private async Task FinishReviewAsync()
       {
           try
           {
               // Record lesson completion and take performance snapshot
               if (ViewModel != null)
               {
                   // Awaited, so the completion is recorded before the callback and the finished
                   // view run.
                   await ViewModel.CompleteReviewAsync();
               }

               // Report completion through the callback
               if (onLessonCompleted != null && ViewModel != null)
               {
                   // The callback is null unless one was passed to CreateLessonReview, and it
                   // receives the lesson title and subject held by the view model.
                   onLessonCompleted(ViewModel.LessonTitle, ViewModel.Subject);
               }

               // Show embedded finished view
               ShowReviewFinishedView();
           }
           catch (Exception)
           {
           }
       }

       private void ShowReviewFinishedView()
       {
           try
           {
               // Create finished view as a separate UserControl overlay
               var finishedView = LessonReviewFinishedView.CreateFinishedView(() =>
               {
                   // Handle back navigation - remove overlay and navigate to lesson selection
                   NavigateBackFromFinished();
               });

               // Add finished view as overlay on top
               if (this.Parent is Grid parentGrid)
               {
                   // Same overlay pattern as the explanation: the finished view sits in the parent
                   // Grid while this control is collapsed.
                   parentGrid.Children.Add(finishedView);
                   this.Visibility = Visibility.Collapsed;
                   finishedView.Visibility = Visibility.Visible;
               }
               else
               {
                   // Fallback - direct back navigation if no overlay possible
                   ViewModel?.BackCommand?.Execute(null);
               }
           }
           catch (Exception)
           {
               // Fallback - direct back navigation
               ViewModel?.BackCommand?.Execute(null);
           }
       }

       private void NavigateBackFromFinished()
       {
           try
           {
               // Remove the overlay view
               if (this.Parent is Grid parentGrid)
               {
                   // Collected first and removed afterwards for the same reason as in
                   // HideExplanationView: the Children collection cannot change while it is being
                   // enumerated.
                   var overlaysToRemove = new List<LessonReviewFinishedView>();
                   foreach (var child in parentGrid.Children)
                   {
                       if (child is LessonReviewFinishedView finishedView)
                       {
                           overlaysToRemove.Add(finishedView);
                       }
                   }
                   
                   foreach (var overlay in overlaysToRemove)
                   {
                       parentGrid.Children.Remove(overlay);
                   }
               }

               // Navigate back to lesson selection by finding the main window
               var mainWindow = FindMainWindow();
               // With the main window available the review views are hidden and lesson selection
               // is shown; without it, the view model's back command is used instead.
               if (mainWindow != null)
               {
                   // Review views are hidden before navigating, so the lesson selection page does
                   // not appear under a leftover review layer.
                   mainWindow.HideAllReviewViewsPublic();
                   mainWindow.NavigateBackToLessonSelectionPublic();
               }
               else
               {
                   // Fallback - original back navigation if we can't find main window
                   ViewModel?.BackCommand?.Execute(null);
               }
           }
           catch (Exception)
           {
               // Fallback - original back navigation if overlay removal fails
               ViewModel?.BackCommand?.Execute(null);
           }
       }

       /// <summary>
       /// Any exception while reading App.MainWindow becomes null, which sends
       /// NavigateBackFromFinished to its back-command fallback.
       /// </summary>
       private MainWindow? FindMainWindow()
       {
           try
           {
               return App.MainWindow;
           }
           catch (Exception)
           {
               return null;
           }
       }

       private async void ReportButton_Click(object sender, RoutedEventArgs e)
       {
           try
           {
               var question = ViewModel?.CurrentQuestion;
               // With a current question, that question is reported with its 1-based number and
               // the total; otherwise the report covers the lesson as a whole.
               if (question is not null)
               {
                   // The null-forgiving ViewModel! is sound here, because a non-null question
                   // could only have come from a non-null ViewModel; the control's XamlRoot is
                   // passed so the sheet opens in the same XAML tree.
                   await ReportSheetPresenter.ShowReviewQuestionAsync(
                       ViewModel?.LessonTitle ?? "Unknown Lesson Review",
                       question,
                       ViewModel!.CurrentQuestionIndex + 1,
                       ViewModel.ReviewQuestions.Count,
                       this.XamlRoot);
               }
               else
               {
                   await ReportSheetPresenter.ShowLessonAsync(
                       ViewModel?.LessonTitle ?? "Unknown Lesson Review",
                       this.XamlRoot);
               }
           }
           catch (Exception)
           {
               // Handle error silently - don't interrupt user experience
           }
       }

       private void TextSizeButton_Click(object sender, RoutedEventArgs e)
       {
           try
           {
               // Toggles the slider; opening it starts the auto-hide countdown, and closing it
               // cancels the countdown so a pending tick cannot fire later.
               if (TextSizeSliderContainer.Visibility == Visibility.Visible)
               {
                   TextSizeSliderContainer.Visibility = Visibility.Collapsed;
                   CancelSliderAutoHideTimer();
               }
               else
               {
                   TextSizeSliderContainer.Visibility = Visibility.Visible;
                   StartOrResetSliderAutoHideTimer();
               }
           }
           catch (Exception)
           {
           }
       }

       private void OnTextSizeChangedFromOtherView(object? sender, TextSizeChangedEventArgs e)
       {
           try
           {
               // Broadcasts carry the name of the view that sent them, so this view skips the ones
               // it raised itself.
               if (e.SourceViewName == VIEW_NAME) return;
               // Values within 0.1 of the current slider value count as equal, which avoids a
               // re-layout when the same size echoes back.
               if (TextSizeSlider != null && Math.Abs(TextSizeSlider.Value - e.NewTextSize) > 0.1)
               {
                   // The handler is detached while Value is set, so TextSizeSlider_ValueChanged
                   // does not run and broadcast the value back to the other views.
                   TextSizeSlider.ValueChanged -= TextSizeSlider_ValueChanged;
                   TextSizeSlider.Value = e.NewTextSize;
                   TextSizeSlider.ValueChanged += TextSizeSlider_ValueChanged;
                   // Scale comes from the received percentage; for example, 80 gives 0.8.
                   currentTextScaleFactor = e.NewTextSize / 100.0;
                   UpdateReviewTextSizes();
                   UpdateSliderVisualElements(e.NewTextSize);
               }
           }
           catch (Exception)
           {
           }
       }

       private void TextSizeSlider_ValueChanged(object sender, RangeBaseValueChangedEventArgs e)
       {
           // Nothing is applied, restarted or broadcast while the question text block is not
           // available.
           if (QuestionRichTextBlock != null)
           {
               currentTextScaleFactor = e.NewValue / 100.0;
               UpdateReviewTextSizes();
               UpdateSliderVisualElements(e.NewValue);
               // The countdown restarts only while the slider is open, so changes made through
               // other paths do not touch the timer of a closed slider.
               if (TextSizeSliderContainer?.Visibility == Visibility.Visible)
               {
                   StartOrResetSliderAutoHideTimer();
               }

               try
               {
                   // The sender name goes with the value, so receivers can tell whose change it
                   // was and this view can skip its own echo.
                   _textSizeSync?.UpdateConnectedViewsTextSize(e.NewValue, VIEW_NAME);
               }
               catch (Exception)
               {
               }
           }
       }

       private void UpdateReviewTextSizes()
       {
           try
           {
               // Question first, then answers; each step has its own fallback inside.
               UpdateQuestionTextSize();
               UpdateAnswerCellsTextSize();
           }
           catch (Exception)
           {
           }
       }

       private void UpdateQuestionTextSize()
       {
           try
           {
               // Without a current question there is nothing rendered to resize.
               if (QuestionRichTextBlock == null || ViewModel?.CurrentQuestion == null)
                   return;

               // 21 is the same base size LoadQuestionText passes to the parser, so a freshly
               // parsed question and a resized one match; for example, a factor of 0.5 gives 10.5.
               var newFontSize = 21 * currentTextScaleFactor;

               // Only top-level Paragraph blocks are walked; any other block type keeps its size.
               foreach (var block in QuestionRichTextBlock.Blocks)
               {
                   if (block is Paragraph p)
                   {
                       foreach (var inline in p.Inlines)
                       {
                           if (inline is Run run)
                           {
                               run.FontSize = newFontSize;
                           }
                           else if (inline is InlineUIContainer container)
                           {
                               // Script inlines are resized by the parser's own helper when it
                               // recognises them; otherwise fraction, math and matrix controls get
                               // the scale factor instead of a font size, because they size
                               // themselves from it.
                               if (MarkupParser.TryUpdateScriptInlineScale(container, newFontSize))
                               {
                               }
                               else if (container.Child is FractionControl fraction)
                               {
                                   fraction.UpdateTextScaleFactor(currentTextScaleFactor);
                               }
                               else if (container.Child is MathExpressionControl mathExpr)
                               {
                                   mathExpr.UpdateTextScaleFactor(currentTextScaleFactor);
                               }
                               else if (container.Child is MatrixControl matrixControl)
                               {
                                   matrixControl.UpdateTextScaleFactor(currentTextScaleFactor);
                               }
                           }
                       }
                   }
               }
               // Images are rescaled deferred, after the new text sizes have gone through layout.
               splitLayout.RescaleImagesDeferred();
           }
           catch (Exception)
           {
               try
               {
                   // Fallback after a failure: it sets the control-level size and resizes plain
                   // runs only, leaving embedded controls as they were.
                   QuestionRichTextBlock.FontSize = 21 * currentTextScaleFactor;
                   foreach (var block in QuestionRichTextBlock.Blocks)
                   {
                       if (block is Paragraph p)
                       {
                           foreach (var inline in p.Inlines)
                           {
                               if (inline is Run run)
                               {
                                   run.FontSize = 21 * currentTextScaleFactor;
                               }
                           }
                       }
                   }
               }
               catch (Exception)
               {
               }
           }
       }

       private void UpdateAnswerCellsTextSize()
       {
           try
           {
               foreach (var answerCell in currentAnswerCells)
               {
                   if (answerCell != null)
                   {
                       // Each cell scales its own content from the factor.
                       answerCell.UpdateTextSize(currentTextScaleFactor);
                   }
               }
               // Matrix fitting runs after the resize, because the space matrix content needs
               // depends on the new text size.
               FitAnswerMatricesDeferred();
           }
           catch (Exception)
           {
               try
               {
                   if (ViewModel?.CurrentQuestion?.Answers != null)
                   {
                       // If resizing fails, the cells are rebuilt from the answer data, and the
                       // new cells take the current factor as they are created.
                       LoadAnswerOptionsFromData(ViewModel.CurrentQuestion.Answers);
                   }
               }
               catch (Exception)
               {
               }
           }
       }

       private void OnLoaded(object sender, RoutedEventArgs e)
       {
           try
           {
               // The shared size is clamped to the slider range of 50 to 150; for example, a
               // stored 200 becomes 150, which gives a factor of 1.5.
               var sharedSize = Math.Clamp(_textSizeSync.ConnectedViewsTextSize, 50.0, 150.0);
               this.currentTextScaleFactor = sharedSize / 100.0;
               if (this.TextSizeSlider != null)
               {
                   // The handler is detached while the initial value is set, so loading the view
                   // does not broadcast a change to the other views.
                   this.TextSizeSlider.ValueChanged -= this.TextSizeSlider_ValueChanged;
                   this.TextSizeSlider.Value = sharedSize;
                   this.TextSizeSlider.ValueChanged += this.TextSizeSlider_ValueChanged;
               }

               this.UpdateSliderVisualElements(sharedSize);
               // The global fraction scale is set before the review text is resized, so fraction
               // content built or resized from here on uses the same factor.
               FractionHelper.UpdateGlobalTextScaleFactor(this.currentTextScaleFactor);
               this.UpdateReviewTextSizes();

               if (this.TextSizeSliderContainer != null)
               {
                   // The slider always starts hidden when the view loads, with no countdown
                   // running.
                   this.TextSizeSliderContainer.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
               }
               this.CancelSliderAutoHideTimer();
           }
           catch (Exception)
           {
           }

           // Load first question from ViewModel if available
           if (ViewModel?.HasReviewQuestions == true)
           {
               // The question is only rendered once the view model reports it has questions.
               LoadCurrentQuestion();
           }

           // Ensure navigation buttons layout is correct on load
           UpdateNavigationButtonsLayout();

           try
           {
               if (RootGrid != null)
               {
                   // Size handlers are attached here rather than in the constructor;
                   // UpdateNavigationButtonWidths returns early until AnswersHostGrid has a width.
                   RootGrid.SizeChanged += RootGrid_SizeChanged;
                   UpdateNavigationButtonWidths();
               }

               if (AnswersHostGrid != null)
               {
                   AnswersHostGrid.SizeChanged += AnswersHostGrid_SizeChanged;
               }
           }
           catch (Exception)
           {
           }
       }

       private void LoadCurrentQuestion()
       {
           try
           {
               // Without a current question the previous panes are left unchanged.
               if (ViewModel?.CurrentQuestion == null) return;

               var question = ViewModel.CurrentQuestion;

               // Reset lesson review state
               selectedAnswerIndex = -1;
               // The per-question state is cleared, so taps on the new cells start unrevealed with
               // no attempts recorded.
               isAnswerRevealed = false;
               attemptedAnswers.Clear();
               // Navigation stays hidden until the correct answer is tapped.
               NavigationButtonsPanel.Visibility = Visibility.Collapsed;

               // Reset all answer cells to normal state
               foreach (var cell in currentAnswerCells)
               {
                   cell.State = AnswerUIVisualState.Normal;
                   cell.IsEnabled = true;
               }

               // Load question text
               LoadQuestionText(question.QuestionText);

               // Load answer options
               LoadAnswerOptionsFromData(question.Answers);

               // Scroll the answer viewer back to the top for the new question.
               AnswersScrollViewer?.ChangeView(null, 0, null, true);
           }
           catch (Exception)
           {
           }
       }

       /// <summary>
       /// Async void and not awaited by LoadCurrentQuestion, so the answer cells are built while
       /// parsing may still be pending; exceptions are caught inside.
       /// </summary>
       private async void LoadQuestionText(string questionText)
       {
           try
           {
               if (string.IsNullOrEmpty(questionText))
               {
                   // Empty or null text leaves an empty question pane.
                   QuestionRichTextBlock.Blocks.Clear();
                   return;
               }

               // Measure on the MAIN thread to get an accurate pane width.
               // Win2D components (MatrixControl, FractionControl) return
               // Size.Empty when measured off-thread, causing oversize matrices.
               double measureWidth = splitLayout.GetQuestionContentWidth();

               // Parse the question markup, limited to the measured pane width.
               var parsed = await MarkupParser.ParseToRichTextBlockAsync(
                   questionText, 21, "Times New Roman", currentTextScaleFactor,
                   availableImageWidth: measureWidth > 0 ? measureWidth : null);

               // Move parsed blocks into our RichTextBlock
               QuestionRichTextBlock.Blocks.Clear();
               // Blocks are moved one at a time, always taking index 0 and removing it from the
               // parsed control before adding it here, since a text element can belong to only one
               // parent.
               while (parsed.Blocks.Count > 0)
               {
                   var block = parsed.Blocks[0];
                   parsed.Blocks.RemoveAt(0);
                   QuestionRichTextBlock.Blocks.Add(block);
               }

               // Jumps to the top without animation, so a new question never opens scrolled to
               // where the previous one was.
               QuestionScrollViewer.ChangeView(null, 0, null, true);
               // Images are rescaled after the new blocks are in the tree and have a width to fit
               // against.
               splitLayout.RescaleImagesDeferred();
           }
           catch (Exception)
           {
               // Fallback to plain text on any error
               QuestionRichTextBlock.Blocks.Clear();
               var paragraph = new Paragraph();
               // Fallback shows the raw markup unparsed in a single run.
               var run = new Run { Text = questionText };
               paragraph.Inlines.Add(run);
               QuestionRichTextBlock.Blocks.Add(paragraph);
           }
       }

       private void LoadAnswerOptionsFromData(List<ReviewQuestionAnswer> answers)
       {
           try
           {
               // Clear existing answers
               AnswersGrid.Children.Clear();
               // Row and column definitions are cleared as well as the children, so switching
               // between stacked and two-column layouts leaves no stale tracks.
               AnswersGrid.RowDefinitions.Clear();
               AnswersGrid.ColumnDefinitions.Clear();
               currentAnswerCells.Clear();

               // Null or empty answers leave an empty grid with no cells.
               if (answers == null || answers.Count == 0) return;

               // Split: stacked single column (one answer per row). Combined: two columns.
               bool isStacked = splitLayout.Preferences.IsSplitLayout;

               // One star column always; combined mode adds a second, and the two share the width
               // equally.
               AnswersGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
               if (!isStacked)
               {
                   AnswersGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
               }

               // Combined mode rounds up; for example, 5 answers give (5 + 1) / 2 = 3 rows, and
               // stacked mode gives 5.
               int rowCount = isStacked ? answers.Count : (answers.Count + 1) / 2;
               for (int i = 0; i < rowCount; i++)
               {
                   AnswersGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
               }

               // Create answer cells
               for (int i = 0; i < answers.Count; i++)
               {
                   var answerIndex = i; // Capture for lambda
                   // Correctness is fixed per index when the cell is created, by asking the view
                   // model about this position in the current question.
                   var answerCell = new AnswerCellControl
                   {
                       AnswerData = answers[answerIndex],
                       IsCorrect = IsCorrectAnswerIndex(answerIndex),
                       Margin = new Thickness(5)
                   };

                   // Each new cell starts at the current text scale, so a rebuild keeps the chosen
                   // size.
                   answerCell.UpdateTextSize(currentTextScaleFactor);

                   // The index stored in Tag is what HandleAnswerSelection reads back to record
                   // attempts and the selection.
                   answerCell.Tag = answerIndex;
                   // The lambda closes over this cell, so each tap reports its own cell whatever
                   // the event sender is.
                   answerCell.CellTapped += (sender, e) => HandleAnswerSelection(answerCell);

                   // Combined mode fills rows left to right; for example, index 3 goes to row 1,
                   // column 1, and in stacked mode it goes to row 3, column 0.
                   int row = isStacked ? answerIndex : answerIndex / 2;
                   int col = isStacked ? 0 : answerIndex % 2;

                   Grid.SetRow(answerCell, row);
                   Grid.SetColumn(answerCell, col);

                   AnswersGrid.Children.Add(answerCell);
                   currentAnswerCells.Add(answerCell);
               }

               // Fitting is queued for the next frame, after the new cells have been measured.
               FitAnswerMatricesDeferred();
           }
           catch (Exception)
           {
           }
       }

       // Legacy method for backward compatibility
       private void LoadAnswerOptions(List<string> answers)
       {
           // Builds the same grid as LoadAnswerOptionsFromData but fills each cell from a plain
           // string through AnswerText.
           try
           {
               // Clear existing answers
               AnswersGrid.Children.Clear();
               AnswersGrid.RowDefinitions.Clear();
               AnswersGrid.ColumnDefinitions.Clear();
               currentAnswerCells.Clear();

               if (answers == null || answers.Count == 0) return;

               // Split: stacked single column (one answer per row). Combined: two columns.
               bool isStacked = splitLayout.Preferences.IsSplitLayout;

               AnswersGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
               if (!isStacked)
               {
                   AnswersGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
               }

               int rowCount = isStacked ? answers.Count : (answers.Count + 1) / 2;
               for (int i = 0; i < rowCount; i++)
               {
                   AnswersGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
               }

               // Create answer cells
               for (int i = 0; i < answers.Count; i++)
               {
                   var answerIndex = i; // Capture for lambda
                   var answerCell = new AnswerCellControl
                   {
                       AnswerText = answers[answerIndex],
                       IsCorrect = IsCorrectAnswerIndex(answerIndex),
                       Margin = new Thickness(5)
                   };

                   answerCell.UpdateTextSize(currentTextScaleFactor);

                   answerCell.Tag = answerIndex;
                   answerCell.CellTapped += (sender, e) => HandleAnswerSelection(answerCell);

                   int row = isStacked ? answerIndex : answerIndex / 2;
                   int col = isStacked ? 0 : answerIndex % 2;

                   Grid.SetRow(answerCell, row);
                   Grid.SetColumn(answerCell, col);

                   AnswersGrid.Children.Add(answerCell);
                   currentAnswerCells.Add(answerCell);
               }

               FitAnswerMatricesDeferred();
           }
           catch (Exception)
           {
           }
       }

       private bool IsCorrectAnswerIndex(int answerIndex)
       {
           // Returns false when there is no view model, so no cell is marked correct.
           return ViewModel?.IsCurrentAnswerCorrect(answerIndex) ?? false;
       }

       private void HandleAnswerSelection(AnswerCellControl selectedCell)
       {
           // Once the correct answer has been found, further taps do nothing, so the correct mark
           // and the navigation buttons stay put.
           if (isAnswerRevealed) return;

           try
           {
               // The cast relies on Tag holding the int index set by the load methods.
               selectedAnswerIndex = (int)selectedCell.Tag;
               // The correct index is recorded too, but RestoreAnswerCellStates re-marks only the
               // wrong ones from this set.
               attemptedAnswers.Add(selectedAnswerIndex);

               // A correct tap ends the question; a wrong tap only marks that cell, and the user
               // can keep trying other cells or tap the same one again.
               if (selectedCell.IsCorrect)
               {
                   isAnswerRevealed = true;
                   selectedCell.State = AnswerUIVisualState.Correct;
                   ShowNavigationButtons();
               }
               else
               {
                   selectedCell.State = AnswerUIVisualState.Incorrect;
                   selectedCell.IsEnabled = true; // Keep enabled for retry
               }
           }
           catch (Exception)
           {
           }
       }

       private void ShowNavigationButtons()
       {
           // Show Explanation button only if explanation exists
           var hasExplanation = !string.IsNullOrEmpty(ViewModel?.CurrentQuestion?.Explanation);
           // The explanation button is hidden when the explanation is null or empty.
           ShowExplanationButton.Visibility = hasExplanation ? Visibility.Visible : Visibility.Collapsed;

           // Update NextQuestionButton text based on current position
           if (ViewModel?.HasNextQuestion == true)
           {
               // The label follows the same HasNextQuestion test that NextQuestionButton_Click
               // uses, so the text matches what the click will do.
               NextQuestionButton.Content = "Next Question";
           }
           else
           {
               NextQuestionButton.Content = "Finish Review";
           }

           // Layout is set before the panel is shown, and widths are computed after, once the
           // panel is visible.
           UpdateNavigationButtonsLayout();
           NavigationButtonsPanel.Visibility = Visibility.Visible;
           UpdateNavigationButtonWidths();
       }

       private void UpdateNavigationButtonsLayout()
       {
           if (NavigationButtonsPanel == null || ShowExplanationButton == null || NextQuestionButton == null)
               return;

           // Definitions are rebuilt from scratch on each call, so switching modes never adds
           // extra rows or columns.
           NavigationButtonsPanel.ColumnDefinitions.Clear();
           NavigationButtonsPanel.RowDefinitions.Clear();

           // Split mode stacks explanation above next in one auto column, centered; combined mode
           // puts them side by side in two equal columns with 10 of spacing.
           if (splitLayout.Preferences.IsSplitLayout)
           {
               NavigationButtonsPanel.HorizontalAlignment = HorizontalAlignment.Center;
               NavigationButtonsPanel.ColumnSpacing = 0;
               NavigationButtonsPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
               NavigationButtonsPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
               NavigationButtonsPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

               Grid.SetColumn(ShowExplanationButton, 0);
               Grid.SetRow(ShowExplanationButton, 0);
               Grid.SetColumnSpan(ShowExplanationButton, 1);

               Grid.SetColumn(NextQuestionButton, 0);
               Grid.SetRow(NextQuestionButton, 1);
               Grid.SetColumnSpan(NextQuestionButton, 1);
           }
           else
           {
               NavigationButtonsPanel.HorizontalAlignment = HorizontalAlignment.Stretch;
               NavigationButtonsPanel.ColumnSpacing = 10;
               NavigationButtonsPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
               NavigationButtonsPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
               NavigationButtonsPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

               Grid.SetRow(ShowExplanationButton, 0);
               Grid.SetRow(NextQuestionButton, 0);

               Grid.SetColumn(ShowExplanationButton, 0);
               Grid.SetColumnSpan(ShowExplanationButton, 1);

               Grid.SetColumn(NextQuestionButton, 1);
               Grid.SetColumnSpan(NextQuestionButton, 1);
           }
       }

       private void RootGrid_SizeChanged(object sender, SizeChangedEventArgs e)
       {
           try
           {
               UpdateNavigationButtonWidths();
           }
           catch (Exception)
           {
           }
       }

       private void AnswersHostGrid_SizeChanged(object sender, SizeChangedEventArgs e)
       {
           try
           {
               // A resize of the answer host changes cell widths, so both the button widths and
               // the matrix fit are recomputed.
               UpdateNavigationButtonWidths();
               FitAnswerMatricesDeferred();
           }
           catch (Exception)
           {
           }
       }

       private void UpdateNavigationButtonWidths()
       {
           if (AnswersHostGrid == null || NextQuestionButton == null || ShowExplanationButton == null)
               return;

           var availableWidth = AnswersHostGrid.ActualWidth;
           // Before the first layout pass the width is zero, so the current widths are kept.
           if (availableWidth <= 0) return;

           double desiredWidth;
           if (!splitLayout.Preferences.IsSplitLayout)
           {
               var navPanelMargins = NavigationButtonsPanel.Margin.Left + NavigationButtonsPanel.Margin.Right;
               var buttonMargins = 10;
               // For example, width 800 with 20 of panel margin and 10 of spacing gives (800 - 20
               // - 10) / 2 - 10 = 375, clamped to 280; width 200 gives 75, raised to 120.
               var perButtonWidth = (availableWidth - navPanelMargins - NavigationButtonsPanel.ColumnSpacing) / 2 - buttonMargins;
               desiredWidth = Math.Min(MaxNavigationButtonWidth, Math.Max(MinNavigationButtonWidth, perButtonWidth));
           }
           else
           {
               // For example, width 300 gives 252, which is inside the 120 to 280 range; width 100
               // gives 52, raised to 120.
               var widthMinus = availableWidth - 48;
               desiredWidth = Math.Min(MaxNavigationButtonWidth, Math.Max(MinNavigationButtonWidth, widthMinus));
           }

           ShowExplanationButton.HorizontalAlignment = HorizontalAlignment.Stretch;
           NextQuestionButton.HorizontalAlignment = HorizontalAlignment.Stretch;
           // Both buttons get the same fixed width, so they stay the same size in either layout.
           ShowExplanationButton.Width = desiredWidth;
           NextQuestionButton.Width = desiredWidth;
       }

       // Test method for integration with existing old lesson system
       public async Task TestLessonReviewIntegrationAsync()
       {
           try
           {
               // Create sample review questions
               var reviewQuestions = new List<ReviewQuestion>
               {
                   new ReviewQuestion
                   {
                       // The sample CorrectAnswer values are key strings; this view never reads
                       // them and asks the view model about each index instead.
                       QuestionText = "What is the basic formula for calculating speed?",
                       Answers = new List<ReviewQuestionAnswer>
                       {
                           new ReviewQuestionAnswer("Distance / Time"),
                           new ReviewQuestionAnswer("Time / Distance"),
                           new ReviewQuestionAnswer("Distance × Time"),
                           new ReviewQuestionAnswer("Distance + Time")
                       },
                       CorrectAnswer = "answerA",
                       Explanation = "Speed is calculated by dividing distance by time (Speed = Distance / Time)."
                   },
                   new ReviewQuestion
                   {
                       QuestionText = "Which of the following is a primary flight control?",
                       Answers = new List<ReviewQuestionAnswer>
                       {
                           new ReviewQuestionAnswer("Flaps"),
                           new ReviewQuestionAnswer("Aileron"),
                           new ReviewQuestionAnswer("Landing Gear"),
                           new ReviewQuestionAnswer("Navigation Lights")
                       },
                       CorrectAnswer = "answerB",
                       Explanation = "Ailerons are primary flight controls used to control roll movement."
                   },
                   new ReviewQuestion
                   {
                       QuestionText = FractionExamples.TestQuestions.FractionBasicsQuestion,
                       Answers = FractionExamples.TestQuestions.FractionBasicsAnswers.Select(s => new ReviewQuestionAnswer(s)).ToList(),
                       CorrectAnswer = "answerC",
                       Explanation = "When adding fractions with the same denominator, add the numerators: [math:1/4 + 3/4 = 4/4] which equals 1."
                   },
                   new ReviewQuestion
                   {
                       QuestionText = FractionExamples.TestQuestions.ComplexFractionQuestion,
                       Answers = FractionExamples.TestQuestions.ComplexFractionAnswers.Select(s => new ReviewQuestionAnswer(s)).ToList(),
                       CorrectAnswer = "answerB",
                       Explanation = "Convert mixed numbers to improper fractions: [math:2 1/3 = 7/3] and [math:1 2/3 = 5/3], then [math:7/3 + 5/3 = 12/3 = 4]."
                   }
               };

               // Load lesson review as a test
               LoadLessonReview("Introduction", Subject.Overview, reviewQuestions, 
                   () => { });
           }
           catch (Exception)
           {
           }
       }

       // Test method for fraction system in lesson view
       public async Task TestFractionSystemAsync()
       {
           try
           {
               // Validate fraction examples, then test fraction parsing
               if (FractionExamples.ValidateAllExamples())
               {
                   // Parsing runs only when every example validates.
                   var testContent = FractionExamples.CreateSampleLessonContent();
                   // The parse result is discarded; the call only shows whether parsing succeeds
                   // at the current scale, and it uses a base size of 18 rather than the question
                   // pane's 21.
                   _ = MarkupParser.ParseToRichTextBlock(testContent, 18, "Times New Roman", currentTextScaleFactor);
               }
           }
           catch (Exception)
           {
           }
       }

       // Static method to create lesson review view
       public static LessonReviewView CreateLessonReview(
           string lessonTitle,
           Subject subject,
           List<ReviewQuestion> reviewQuestions,
           Action onBack,
           Action<string, Subject>? onLessonCompleted = null)
       {
           // The view model and data are set up before the caller receives the view.
           var view = new LessonReviewView();
           view.LoadLessonReview(lessonTitle, subject, reviewQuestions, onBack);
           // Set after loading, which is fine because the callback is read only in
           // FinishReviewAsync.
           view.onLessonCompleted = onLessonCompleted;
           return view;
       }

       #region Slider Visual Elements

       private void UpdateSliderVisualElements(double sliderValue)
       {
           try
           {
               // Calculate value percentage (0.0 to 1.0)
               // Slider range is 50% to 150%, but we want visual range 0-100%
               double valuePercent = (sliderValue - 50.0) / 100.0;
               // Maps slider 50 to 150 onto 0 to 1 and clamps; for example, 125 gives 0.75.
               valuePercent = Math.Max(0.0, Math.Min(1.0, valuePercent));

               // Update progress bar height (0 to 150px)
               double progressHeight = valuePercent * 150.0;
               if (ProgressBar != null)
               {
                   // For example, 0.75 gives a height of 112.5 with a top of 37.5, so the bar
                   // grows upward from the bottom of the 150 track.
                   ProgressBar.Height = progressHeight;
                   // Update Canvas.Top to keep bottom-anchored
                   Canvas.SetTop(ProgressBar, 150.0 - progressHeight);
               }

               // Update thumb position from bottom (-20px to 130px from bottom)
               // Adjust by fixed offset to match progress bar height
               double thumbBottomMargin = (valuePercent * 150.0) - 20.0;
               if (SliderThumbContainer != null)
               {
                   // For example, 0.75 gives a bottom margin of 92.5; the range runs from -20 at
                   // 50 to 130 at 150, and SliderThumb_PointerMoved uses the same range in
                   // reverse.
                   SliderThumbContainer.Margin = new Thickness(0, 0, 0, thumbBottomMargin);
               }
           }
           catch (Exception)
           {
           }
       }

       private void SliderThumb_PointerPressed(object sender, PointerRoutedEventArgs e)
       {
           try
           {
               if (sender is Grid thumb && SliderThumb != null && SliderThumbContainer != null)
               {
                   // Capture keeps move and release events coming to the thumb even when the
                   // pointer leaves it during the drag.
                   thumb.CapturePointer(e.Pointer);
                   _isThumbDragging = true;
                   // Both starting values are taken at the press; moves are measured from them in
                   // the same coordinate space.
                   _initialPointerY = e.GetCurrentPoint(thumb.Parent as UIElement).Position.Y;
                   _initialThumbBottom = SliderThumbContainer.Margin.Bottom;
                   
                   // The thumb is dimmed while dragging; RestoreThumbVisualState brings it back to
                   // full opacity on release or lost capture.
                   SliderThumb.Opacity = 0.90;
                   StartOrResetSliderAutoHideTimer();
               }

               // Marked handled, so the press does not also reach the elements behind the thumb.
               e.Handled = true;
           }
           catch (Exception)
           {
           }
       }

       private void SliderThumb_PointerMoved(object sender, PointerRoutedEventArgs e)
       {
           try
           {
               if (_isThumbDragging && TextSizeSlider != null && SliderThumbContainer != null)
               {
                   if (sender is Grid thumb)
                   {
                       var currentY = e.GetCurrentPoint(thumb.Parent as UIElement).Position.Y;
                       // Screen Y grows downward, so the delta is subtracted: moving the pointer
                       // up raises the thumb and the value.
                       var deltaY = currentY - _initialPointerY;
                       
                       // Invert direction: moving up increases value, moving down decreases
                       var newThumbBottom = _initialThumbBottom - deltaY;
                       
                       // Clamp thumb position (-20px to 130px from bottom)
                       newThumbBottom = Math.Max(-20.0, Math.Min(130.0, newThumbBottom));
                       
                       // Convert thumb bottom position to slider value (50% to 150%)
                       // thumbBottom: -20px to 130px (range of 150px)
                       // sliderValue: 50% to 150% (range of 100%)
                       // Map thumbBottom to 0-1 range, then to slider range
                       double normalizedPosition = (newThumbBottom + 20.0) / 150.0; // 0.0 to 1.0
                       // For example, moving up 30 from a bottom of 55 gives 85, normalised (85 +
                       // 20) / 150 = 0.7, which is a value of 120.
                       double sliderValue = 50.0 + (normalizedPosition * 100.0); // 50% to 150%
                       
                       // Clamp slider value
                       sliderValue = Math.Max(50.0, Math.Min(150.0, sliderValue));
                       
                       // Update slider value (this will trigger ValueChanged and update visuals)
                       TextSizeSlider.Value = sliderValue;
                   }
               }

               e.Handled = true;
           }
           catch (Exception)
           {
           }
       }

       private void SliderThumb_PointerReleased(object sender, PointerRoutedEventArgs e)
       {
           try
           {
               if (_isThumbDragging)
               {
                   if (sender is Grid thumb)
                   {
                       // Capture is released only when the sender is the thumb Grid that took it.
                       thumb.ReleasePointerCapture(e.Pointer);
                   }
                   
                   _isThumbDragging = false;
                   // The drag flag is cleared before the visuals are restored, so late move events
                   // no longer change the value.
                   RestoreThumbVisualState();
               }

               e.Handled = true;
           }
           catch (Exception)
           {
           }
       }

       private void SliderThumb_PointerCaptureLost(object sender, PointerRoutedEventArgs e)
       {
           try
           {
               if (_isThumbDragging)
               {
                   // Covers capture ending without a release reaching this handler, so the drag
                   // state is still reset.
                   _isThumbDragging = false;
                   RestoreThumbVisualState();
               }
           }
           catch (Exception)
           {
           }
       }

       private void RestoreThumbVisualState()
       {
           try
           {
               if (SliderThumb != null)
               {
                   SliderThumb.Opacity = 1.0;
               }
           }
           catch (Exception)
           {
           }
       }

       private void StartOrResetSliderAutoHideTimer()
       {
           try
           {
               // The old timer is stopped before it is replaced, so an earlier countdown cannot
               // hide the slider while it is still in use.
               _sliderAutoHideTimer?.Stop();
               // A new timer with a new Tick handler is made on each reset, so handlers never pile
               // up on one timer.
               _sliderAutoHideTimer = DispatcherQueue.GetForCurrentThread().CreateTimer();
               _sliderAutoHideTimer.Interval = TimeSpan.FromSeconds(10);
               // One-shot: after ten seconds of no reset, the tick collapses the slider once.
               _sliderAutoHideTimer.IsRepeating = false;
               _sliderAutoHideTimer.Tick += (sender, e) =>
               {
                   if (TextSizeSliderContainer != null)
                   {
                       TextSizeSliderContainer.Visibility = Visibility.Collapsed;
                   }
               };
               _sliderAutoHideTimer.Start();
           }
           catch (Exception)
           {
           }
       }

       private void CancelSliderAutoHideTimer()
       {
           try
           {
               if (_sliderAutoHideTimer != null)
               {
                   _sliderAutoHideTimer.Stop();
                   // Setting the field to null lets StartOrResetSliderAutoHideTimer and later
                   // cancels see that no countdown is pending.
                   _sliderAutoHideTimer = null;
               }
           }
           catch (Exception)
           {
           }
       }

       private void LessonReviewView_Unloaded(object sender, RoutedEventArgs e)
       {
           try
           {
               if (TextSizeSliderContainer != null)
               {
                   TextSizeSliderContainer.Visibility = Visibility.Collapsed;
               }
               CancelSliderAutoHideTimer();
               // Unregisters with the same name and handler used at registration, so an unloaded
               // view no longer receives broadcasts.
               _textSizeSync?.UnregisterConnectedView(VIEW_NAME, OnTextSizeChangedFromOtherView);
           }
           catch (Exception)
           {
           }
       }

       #endregion

       #region Orientation Swap

       private void OnSwapPanelsClick(object sender, RoutedEventArgs e)
       {
           // After the mode changes, the buttons are re-laid out and resized, and the answer grid
           // is rebuilt in the new shape.
           splitLayout.CycleLayoutMode();
           UpdateNavigationButtonsLayout();
           UpdateNavigationButtonWidths();

           if (ViewModel?.CurrentQuestion?.Answers != null)
           {
               LoadAnswerOptionsFromData(ViewModel.CurrentQuestion.Answers);
               // The rebuilt cells start Normal, so the marks from attempts made before the swap
               // are applied again.
               RestoreAnswerCellStates();
           }
       }

       private void RestoreAnswerCellStates()
       {
           foreach (var attemptedIndex in attemptedAnswers)
           {
               // Indices outside the rebuilt list are skipped.
               if (attemptedIndex >= 0 && attemptedIndex < currentAnswerCells.Count)
               {
                   var cell = currentAnswerCells[attemptedIndex];
                   // Only wrong attempts are re-marked here; the correct one is handled below, and
                   // only when it has been revealed.
                   if (!cell.IsCorrect)
                   {
                       cell.State = AnswerUIVisualState.Incorrect;
                       cell.IsEnabled = true;
                   }
               }
           }

           // When the answer was already found, the selected cell is marked correct and the
           // navigation buttons come back with their label and widths.
           if (isAnswerRevealed && selectedAnswerIndex >= 0 && selectedAnswerIndex < currentAnswerCells.Count)
           {
               currentAnswerCells[selectedAnswerIndex].State = AnswerUIVisualState.Correct;
               ShowNavigationButtons();
           }
       }

       private void OnAnswersHostSizeChanged(object sender, SizeChangedEventArgs e)
       {
           // Zero widths and changes under half a pixel are ignored, and so are height-only
           // changes; for example, 400 to 400.3 is skipped.
           if (e.NewSize.Width <= 0 || Math.Abs(e.NewSize.Width - e.PreviousSize.Width) < 0.5)
               return;
           UpdateNavigationButtonWidths();
           FitAnswerMatricesDeferred();
       }

       // Run a one-frame-deferred fit pass over the answer matrices.
       // This keeps global layout changeovers off the critical measure tick so
       // Win2D-measured elements (matrices/grids/fractions) can finish their
       // own pass first before we measure and fit them to the cell.
       private void FitAnswerMatricesDeferred()
       {
           // Calls arriving before the queued pass runs are merged into that one pass.
           if (answerMatrixFitPending)
               return;
           answerMatrixFitPending = true;
           // The pass is queued on the UI dispatcher, so it runs after the current work instead of
           // inside it.
           DispatcherQueue.TryEnqueue(() =>
           {
               // The flag is cleared first, so a request raised during this pass queues a new one.
               answerMatrixFitPending = false;
               // Forces a layout pass, so the cells have current sizes before they are fitted.
               AnswersGrid?.UpdateLayout();
               // All current cells are handed over together as one group.
               AnswerCellControl.FitMatrixGroup(currentAnswerCells);
           });
       }

       #endregion
   }
}
