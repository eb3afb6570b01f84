using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Foundation;
using Windows.UI;
using Microsoft.UI.Dispatching;
using QuadeLia.Models;
using QuadeLia.Services;
using QuadeLia.Extensions.Math;
using QuadeLia.Services.Analytics;

namespace QuadeLia.Views
{
    public sealed partial class StandardTestView : UserControl
    {
        private int _selectedTestIndex;
        private TestSubject _currentTestSubject;
        private TestQuestionBankManager _questionBankManager;
        private TestQuestion _currentQuestion;
        private List<Button> _answerButtons;
        private bool _answerMatrixFitPending;
        private readonly TextSizeSliderSyncService _textSizeSync;
        private const string VIEW_NAME = "StandardTestView";
        private DispatcherTimer _timer;
        private bool _isLoadingQuestions;
        private bool _isTestReady;
        private bool _isShowingQuestionLoadError;
        private DispatcherQueueTimer _sliderAutoHideTimer;
        private bool _isThumbDragging;
        private double _initialPointerY;
        private double _initialThumbBottom;
        private const double MaxNavigationButtonWidth = 280;
        private const double MinNavigationButtonWidth = 120;
        private readonly SplitLayoutController splitLayout;
        private bool _showExitAlert;

        // Answer color theme enum
        public enum AnswerColorTheme
        {
            Amethyst,        // Purple gradient
            MintyFresh,      // Turquoise/teal gradient  
            SubtlePeach,     // Light peach/amber gradient
            SkyBlue          // Soft sky blue gradient
        }
        private AnswerColorTheme _currentTheme = AnswerColorTheme.SkyBlue;
        
        
        // Method to change theme for answer buttons
        public void ChangeAnswerColorTheme(AnswerColorTheme newTheme)
        {
            _currentTheme = newTheme;
            UpdateGradientColorsForTheme(newTheme);
            
            // If an answer is already selected, refresh its display
            if (_selectedAnswerIndex >= 0)
            {
                ResetAnswerButtonStyles();
                HighlightSelectedAnswer(_selectedAnswerIndex);
            }
        }
        
        private void UpdateGradientColorsForTheme(AnswerColorTheme theme)
        {
        }

        // Use service-driven question count instead of hard-coded value
        private int _maxQuestions = 30; // Default fallback, will be overridden by service
        private int _selectedAnswerIndex = -1;
        
        // Dynamic answer cell tracking
        private List<AnswerCellControl> _currentAnswerCells = new List<AnswerCellControl>();
        
        // Timer related fields
        private int _timeRemaining = 2400; // 40 minutes in seconds (default for Math Skills)
        private int _timeLimit = 2400; // Store original time limit
        
        // Text size scale factor, values 0.5 to 1.5
        private double _currentTextScaleFactor = 1.0;

        public event EventHandler NavigateBackRequested;
        public event EventHandler<TestQuestionBankManager> NavigateToTestReviewRequested;
        public event EventHandler<(TestSubject, TestQuestionBankManager)> NavigateToFullASTBTransitionRequested;

        public StandardTestView()
        {
            this.InitializeComponent();
            InitializeTimer();
            
            // Subscribe to size changes for responsive layout
            this.SizeChanged += OnSizeChanged;
            
            // Subscribe to loaded event for text size slider events
            this.Loaded += OnLoaded;
            this.Unloaded += StandardTestView_Unloaded;

            // The controller is given the grids, divider, grip and question text it rearranges
            // when the layout mode changes.
            splitLayout = new SplitLayoutController(
                ContentHostGrid,
                QuestionScrollViewer,
                AnswersHostGrid,
                HorizontalDivider,
                VerticalDividerGrip,
                QuestionRichTextBlock,
                DispatcherQueue);
            FloatingNavigationScrollHelper.Configure(NavigationButtonsPanel, AnswersScrollViewer);

            // Register for text size synchronization
            _textSizeSync = TextSizeSliderSyncService.Instance;
            // Registration is paired with UnregisterConnectedView in Unloaded, and both use the
            // same view name and handler.
            _textSizeSync.RegisterConnectedView(VIEW_NAME, OnTextSizeChangedFromOtherView);

            // Initialize answer buttons list
            _answerButtons = new List<Button>();

            QuestionLoadErrorView.TryAgainRequested += OnQuestionLoadTryAgainRequested;
            QuestionLoadErrorView.BackToTestsRequested += OnQuestionLoadBackToTestsRequested;
        }
        
        /// <summary>
        /// Matches Next button width to the answers column (NAV1985).
        /// </summary>
        private void UpdateNavigationButtonWidths(double containerWidth)
        {
            if (containerWidth <= 0 || NextQuestionButton == null)
                return;

            double columnWidth = containerWidth - 48;
            // The button follows the answers pane minus 48 of horizontal padding, kept between 120
            // and 280. A 500-wide pane gives 280, a 200-wide pane gives 152, and a 100-wide pane
            // gives 120.
            double buttonWidth = Math.Min(MaxNavigationButtonWidth, Math.Max(MinNavigationButtonWidth, columnWidth));
            NextQuestionButton.Width = buttonWidth;
        }

        private void UpdateNavigationButtonWidthsFromAnswersPane()
        {
            if (AnswersHostGrid == null)
            {
                // The answers host is used when it exists. Otherwise the root grid's width is the
                // fallback, and 0 makes UpdateNavigationButtonWidths return without changes.
                UpdateNavigationButtonWidths(RootGrid?.ActualWidth ?? 0);
                return;
            }

            UpdateNavigationButtonWidths(AnswersHostGrid.ActualWidth);
        }
        private void InitializeAnswerButtons()
        {
            // Create list of answer buttons for easy access
            _answerButtons = new List<Button> { AnswerButtonA, AnswerButtonB, AnswerButtonC, AnswerButtonD };
        }
        
        private void InitializeTimer()
        {
            _timer = new DispatcherTimer();
            _timer.Interval = TimeSpan.FromSeconds(1); // 1 second intervals
            _timer.Tick += OnTimerTick;
            // The timer starts as soon as the view is built, before any subject is known.
            // SetTestParameters later resets the remaining time and calls Start again.
            _timer.Start(); // Start timer immediately when view initializes
        }
        
        private void OnTimerTick(object sender, object e)
        {
            // Counting stops at zero, and completion runs on the tick after the display reaches
            // 00:00.
            if (_timeRemaining > 0)
            {
                _timeRemaining--;
                UpdateTimerDisplay();
            }
            else
            {
                _timer.Stop();
                // Time's up - automatically finish test
                HandleTestCompletion();
            }
        }
        
        private void UpdateTimerDisplay()
        {
            // Minutes are not wrapped into hours. 125 seconds shows 02:05, and 6000 seconds shows
            // 100:00.
            int minutes = _timeRemaining / 60;
            int seconds = _timeRemaining % 60;
            TimerTextBlock.Text = $"{minutes:D2}:{seconds:D2}";
        }
        
        private void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Handle responsive layout changes
            ApplyResponsiveLayout();
            UpdateNavigationButtonWidthsFromAnswersPane();
        }
        
        private void ApplyResponsiveLayout()
        {
            // Apply the 2-column ratio for test views to all sizes as specified
            var windowWidth = this.ActualWidth;
            var isPortrait = this.ActualHeight > windowWidth;

            // A single column is used only when the view is both under 800 wide and taller than it
            // is wide. For example, 700×900 stacks the buttons, but 700×500 keeps two columns.
            if (windowWidth < 800 && isPortrait)
            {
                // Swap to a 1-column layout only for narrow portrait windows
                ApplySingleColumnLayout();
            }
            else
            {
                // Maintain the 2-column ratio for all other conditions
                ApplyTwoColumnLayout();
            }
        }
        
        private void ApplySingleColumnLayout()
        {
            // For narrow screens: stack answers vertically in A, B, C, D order
            // Column A, rows 0, 1, 2, 3
            Grid.SetColumn(AnswerButtonA, 0);
            // These moves apply only to the legacy A–D buttons. The dynamic answer cells are laid
            // out separately in LoadAnswerOptionsWithDynamicLayout.
            Grid.SetColumn(AnswerButtonB, 0);
            Grid.SetColumn(AnswerButtonC, 0);
            Grid.SetColumn(AnswerButtonD, 0);
            
            Grid.SetRow(AnswerButtonA, 0); // A in row 0
            Grid.SetRow(AnswerButtonB, 1); // B in row 1
            Grid.SetRow(AnswerButtonC, 2); // C in row 2
            Grid.SetRow(AnswerButtonD, 3); // D in row 3
        }
        
        private void ApplyTwoColumnLayout()
        {
            // For wider screens: 2-column layout with A,B in first row and C,D in second row
            // Answer A stays in Column A (Column 0), Answer B in Column B (Column 2)
            // Answer C stays in Column A (Column 0, Row 1), Answer D in Column B (Column 2, Row 1)
            Grid.SetColumn(AnswerButtonA, 0); // A in 1st column
            Grid.SetColumn(AnswerButtonB, 2); // B in 3rd column
            Grid.SetColumn(AnswerButtonC, 0); // C in 1st column (stays at 0/"A" column) - moves to Column Row 1
            Grid.SetColumn(AnswerButtonD, 2); // D in 3rd column - moves to Column Row 1
            Grid.SetRow(AnswerButtonA, 0); // A in first row
            Grid.SetRow(AnswerButtonB, 0); // B in first row
            Grid.SetRow(AnswerButtonC, 1); // C in second row
            Grid.SetRow(AnswerButtonD, 1); // D in second row
        }

        /// <summary>
        /// Converts the test subject enum to analytics-compatible string format
        /// </summary>
        /// <param name="subject">Test subject enum value</param>
        /// <returns>Lowercase string format for Firebase analytics</returns>
        private static string AnalyticsTestTypeKey(TestSubject subject) => subject switch
        {
            TestSubject.MathKnowledgeSkills => "math",
            TestSubject.ReadingComprehension => "rct",
            TestSubject.MechanicalComprehension => "mct",
            TestSubject.AviationNauticalInformation => "anit",
            TestSubject.FullASTB => "practice_full",
            _ => subject.ToString().ToLower()
        };

        public async void Initialize(int testIndex)
        {
            // CRITICAL: Clear all UI elements immediately to prevent cached content
            ClearUIImmediately();
            HideQuestionLoadError();
            splitLayout.RefreshLayout();
            
            _selectedTestIndex = testIndex;
            // The incoming index is cast straight to the enum, so the caller's test indices must
            // match the TestSubject values.
            _currentTestSubject = (TestSubject)testIndex;
            // Full ASTB is one session with three subtests — start analytics once, on C1 only,
            // avoiding a false "test_started" + "test_abandoned" pair on subtests 2 and 3.
            if (!FullASTBManager.Instance.IsFullASTBActive || FullASTBManager.Instance.CurrentComponentNumber == 1)
            {
                UserSessionAnalyticsReporter.Instance.ReportSchemaEventAsync(
                    "test_started",
                    new Dictionary<string, object>
                    {
                        ["test_type"] = FullASTBManager.Instance.IsFullASTBActive
                            ? "practice_full"
                            : AnalyticsTestTypeKey(_currentTestSubject),
                        ["question_count"] = FullAstbQaOverrides.AcademicQuestions(
                            QuestionLoaderService.Instance.GetMaxQuestions(_currentTestSubject),
                            FullASTBManager.Instance.IsFullASTBActive)
                    });
            }
            
            // A fresh manager is created on every Initialize, so no progress carries over from an
            // earlier subtest shown in this same view.
            _questionBankManager = new TestQuestionBankManager(_currentTestSubject);

            UpdateTestContent();
            SetTestParameters();
            ApplyResponsiveLayout();

            // Start loading questions asynchronously
            await LoadQuestionsAsync();
        }



        private void ClearUIImmediately()
        {
            try
            {
                // Clear question content
                if (QuestionRichTextBlock != null)
                {
                    QuestionRichTextBlock.Blocks.Clear();
                }

                // Legacy answer buttons are collapsed and their texts cleared
                HideLegacyAnswerButtons();
                ClearLegacyAnswerButtonTexts();

                // Clear dynamic answer cells
                if (AnswersGrid != null)
                {
                    AnswersGrid.Children.Clear();
                    AnswersGrid.RowDefinitions.Clear();
                    AnswersGrid.ColumnDefinitions.Clear();
                }
                _currentAnswerCells.Clear();
                
                // Reset selection state
                _selectedAnswerIndex = -1;
                
                // Hide navigation panel
                if (NavigationButtonsPanel != null)
                {
                    NavigationButtonsPanel.Visibility = Visibility.Collapsed;
                }
            }
            catch (Exception)
            {
                // Silently handle UI clearing errors
            }
        }

        private void ClearLegacyAnswerButtonTexts()
        {
            try
            {
                if (AnswerTextA != null) AnswerTextA.Text = string.Empty;
                if (AnswerTextB != null) AnswerTextB.Text = string.Empty;
                if (AnswerTextC != null) AnswerTextC.Text = string.Empty;
                if (AnswerTextD != null) AnswerTextD.Text = string.Empty;
            }
            catch (Exception)
            {
            }
        }

        private void SetTestParameters()
        {
            // Get time limit and question count from service
            _timeRemaining = QuestionLoaderService.Instance.GetTimeLimit(_currentTestSubject);
            // The original limit is kept so HandleTestCompletion can work out the time used from
            // the countdown.
            _timeLimit = _timeRemaining;
            // Full ASTB runs may override the academic question count
            int maxQuestions = QuestionLoaderService.Instance.GetMaxQuestions(_currentTestSubject);
            // In a full ASTB run the override may replace the service's count. That result is the
            // limit checked against in OnNextButtonClick.
            _maxQuestions = FullAstbQaOverrides.AcademicQuestions(maxQuestions, FullASTBManager.Instance.IsFullASTBActive);
            
            // Update timer display
            UpdateTimerDisplay();
            UpdateQuestionProgress();
            
            // Start the timer
            if (_timer != null)
            {
                _timer.Start();
            }
        }

        private void UpdateTestContent()
        {
            // Set test title in navigation
            UpdateNavigationTitle();
            
            // Update counters and difficulty 
            UpdateQuestionProgress();
            UpdateDifficultyDisplay();
        }

        private void UpdateNavigationTitle()
        {
            string title = _currentTestSubject switch
            {
                TestSubject.MathKnowledgeSkills => "Math Skills Test (MST)",
                TestSubject.ReadingComprehension => "Reading Comprehension Test (RCT)", 
                TestSubject.MechanicalComprehension => "Mechanical Comprehension Test (MCT)",
                TestSubject.AviationNauticalInformation => "Aviation & Nautical Information Test (ANIT)",
                _ => "Math Skills Test (MST)"
            };
            
            NavBarTitleTextBlock.Text = title;
        }

        private void UpdateQuestionProgress()
        {
            // The manager's index is 0-based, so 1 is added for display. With no manager the
            // counter reads "Q 1/" plus the maximum.
            var currentQuestion = (_questionBankManager?.TestQuestionIndex ?? 0) + 1; // 1-based display
            QuestionCounterTextBlock.Text = $"Q {currentQuestion}/{_maxQuestions}";
        }

        private void UpdateDifficultyDisplay()
        {
            if (_questionBankManager != null)
            {
                _ = _questionBankManager.GetCurrentDifficultyName();
            }
        }

        private void OnAnswerButtonClick(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag != null)
            {
                // The XAML Tags are the strings "0" to "3", which Convert.ToInt32 parses into the
                // answer index.
                int answerIndex = Convert.ToInt32(button.Tag);
                SelectAnswer(answerIndex);
            }
        }

        private void SelectAnswer(int answerIndex)
        {
            _selectedAnswerIndex = answerIndex;
            
            // Get current question to validate answer
            var currentQuestion = _questionBankManager?.GetCurrentQuestion();
            _ = currentQuestion?.IsAnswerCorrect(answerIndex) ?? false;
            
            ResetAnswerButtonStyles();
            HighlightSelectedAnswer(answerIndex);
            
            // Show Next button after answer selection
            NavigationButtonsPanel.Visibility = Visibility.Visible;
            UpdateNavigationButtonWidthsFromAnswersPane();
        }

        private void ResetAnswerButtonStyles()
        {
            foreach (var button in _answerButtons)
            {
                // Reset to normal state using modern VSM approach
                VisualStateManager.GoToState(button, "Unselected", true);
            }
        }

        private void HighlightSelectedAnswer(int answerIndex)
        {
            // Indices outside the list are ignored after all buttons have been reset, so nothing
            // ends up highlighted.
            if (answerIndex >= 0 && answerIndex < _answerButtons.Count)
            {
                var button = _answerButtons[answerIndex];
                
                // Use VSM to show selected state - code-behind manages selection, not HoverStates
                VisualStateManager.GoToState(button, "Selected", true);
            }
        }

        private async void OnNextButtonClick(object sender, RoutedEventArgs e)
        {
            // Next does nothing until loading has finished and a question is shown. It also does
            // nothing while the load-error overlay is up, since that clears the ready flag.
            if (_questionBankManager == null || _currentQuestion == null || !_isTestReady)
                return;
                
            try
            {
                // Validate the selected answer
                bool isCorrect = _currentQuestion.IsAnswerCorrect(_selectedAnswerIndex);
                
                // Use the service method to handle answer processing and movement
                _questionBankManager.ProcessAnswerAndAdvance(isCorrect);
                
                // Check if test is complete
                if (_questionBankManager.TestQuestionIndex >= _maxQuestions)
                {
                    HandleTestCompletion();
                    return;
                }
                
                // Load next question
                await LoadCurrentQuestionAsync();
            }
            catch (Exception)
            {
                // Silently handle next question errors
            }
        }

        private async Task LoadQuestionsAsync()
        {
            // This guard stops a second load, such as a retry tap during loading, from running
            // alongside the first.
            if (_questionBankManager == null || _isLoadingQuestions)
                return;
                
            try
            {
                // Interaction stays disabled until a current question has been displayed. The flag
                // is set back to true only at the end of a successful load.
                _isLoadingQuestions = true;
                _isTestReady = false;
                ShowLoadingState();
                
                // Load the question banks
                await _questionBankManager.LoadQuestionBanksAsync(30); // 30 questions per bank
                
                // Validate that questions were actually loaded before attempting to display them
                if (!HasLoadedQuestions())
                {
                    ShowQuestionLoadError("Question bank returned zero questions.");
                    return;
                }
                
                // Now load the first question
                await LoadCurrentQuestionAsync();
                
                // Ensure question loaded before allowing interaction
                if (_currentQuestion == null)
                {
                    ShowQuestionLoadError("Current question was unavailable after loading.");
                    return;
                }

                _isTestReady = true;
                HideLoadingState();
            }
            catch (Exception exception)
            {
                ShowQuestionLoadError(exception.Message, exception);
            }
            finally
            {
                // This is cleared in finally so that a failed load still allows Try Again.
                _isLoadingQuestions = false;
            }
        }

        private bool HasLoadedQuestions()
        {
            return _questionBankManager != null && _questionBankManager.GetTotalQuestionsLoaded() > 0;
        }

        private void ShowQuestionLoadError(string reason, Exception exception = null)
        {
            // Showing the error also stops the countdown, so time does not run out behind the
            // overlay and trigger completion.
            _isShowingQuestionLoadError = true;
            _isTestReady = false;
            _timer?.Stop();

            HideLoadingState();
            QuestionLoadErrorView.Configure(_currentTestSubject);
            QuestionLoadErrorOverlay.Visibility = Visibility.Visible;

            ReportQuestionLoadFailure(reason, exception);
        }

        private void HideQuestionLoadError()
        {
            _isShowingQuestionLoadError = false;
            QuestionLoadErrorOverlay.Visibility = Visibility.Collapsed;
        }

        private void ReportQuestionLoadFailure(string reason, Exception exception = null)
        {
            var context = new Dictionary<string, object>
            {
                ["test_subject"] = _currentTestSubject.ToString(),
                ["reason"] = reason ?? string.Empty
            };

            // When no exception is given, a synthetic one is built so the failure is still
            // reported with the subject and reason.
            var reportException = exception ?? new InvalidOperationException(
                $"Test question bank failed to load for {_currentTestSubject}: {reason}");

            ErrorReportingService.Instance.LogExceptionAsync(reportException, "StandardTestView.QuestionLoad", context);
        }

        private async void OnQuestionLoadTryAgainRequested(object sender, EventArgs e)
        {
            // Retry is ignored while a load is already running.
            if (_isLoadingQuestions)
                return;

            HideQuestionLoadError();
            ClearUIImmediately();

            // The loader cache is cleared and a new manager is built, so the retry does not reuse
            // the data that failed. SetTestParameters then resets and restarts the timer.
            await QuestionLoaderService.Instance.ClearCacheAsync();
            _questionBankManager = new TestQuestionBankManager(_currentTestSubject);

            UpdateTestContent();
            SetTestParameters();
            await LoadQuestionsAsync();
        }

        private void OnQuestionLoadBackToTestsRequested(object sender, EventArgs e)
        {
            NavigateBackFromQuestionLoadError();
        }

        private void NavigateBackFromQuestionLoadError()
        {
            _timer?.Stop();
            HideQuestionLoadError();
            NavigateBackRequested?.Invoke(this, EventArgs.Empty);
        }

        private void ShowLoadingState()
        {
            try
            {
                // Show a subtle loading indicator without changing layout
                if (QuestionRichTextBlock != null)
                {
                    QuestionRichTextBlock.Blocks.Clear();
                    var paragraph = new Paragraph();
                    var run = new Run { Text = "Loading test questions..." };
                    run.FontStyle = Windows.UI.Text.FontStyle.Italic;
                    run.Foreground = new SolidColorBrush(Microsoft.UI.Colors.Gray);
                    paragraph.Inlines.Add(run);
                    QuestionRichTextBlock.Blocks.Add(paragraph);
                }
                
                // Keep the legacy answer buttons collapsed during loading
                HideLegacyAnswerButtons();
                
                // Clear any dynamic answer cells but keep the layout structure
                if (AnswersGrid != null)
                {
                    AnswersGrid.Children.Clear();
                }
            }
            catch (Exception)
            {
                // Silently handle loading state errors
            }
        }
        
        private void HideLoadingState()
        {
            try
            {
                // This is called when questions are actually ready to display
                // The actual question content will be loaded by LoadCurrentQuestionAsync()
                // which will replace the loading message with real content
            }
            catch (Exception)
            {
                // Silently handle hide loading errors
            }
        }

        private async Task LoadCurrentQuestionAsync()
        {
            if (_questionBankManager == null) return;

            try
            {
                // Get current question from manager
                _currentQuestion = _questionBankManager.GetCurrentQuestion();
                
                if (_currentQuestion != null)
                {
                    await DisplayQuestionAsync(_currentQuestion);
                }
            }
            catch (Exception)
            {
                // Silently handle question loading errors
            }
        }

        private async Task DisplayQuestionAsync(TestQuestion question)
        {
            try
            {
                // Update scale factor for fraction rendering
                FractionHelper.UpdateGlobalTextScaleFactor(_currentTextScaleFactor);
                
                // Load question content with markup processing
                await LoadQuestionTextWithMarkupAsync(question.QuestionText);
                
                // Load answer options with dynamic layout
                LoadAnswerOptionsWithDynamicLayout(question.Answers);
                // Each new question's answers start scrolled to the top, with no animation.
                AnswersScrollViewer?.ChangeView(null, 0, null, true);
                
                // Reset selection
                _selectedAnswerIndex = -1;
                ResetAnswerCellStyles();
                
                // Force hide navigation panel when loading new question
                NavigationButtonsPanel.Visibility = Visibility.Collapsed;
                UpdateQuestionProgress();
                UpdateDifficultyDisplay();
                UpdateTestContentTextSizes(); // Apply current text size
            }
            catch (Exception)
            {
                // Silently handle question display errors
            }
        }


        private TextBlock CreateAnswerTextBlock(string text)
        {
            var textBlock = new TextBlock
            {
                Text = text,
                TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 21 * _currentTextScaleFactor // Apply current text size
            };
            
            // Ensure the AnswerTextStyle is applied to maintain Times New Roman font
            try
            {
                if (this.Resources != null && this.Resources.TryGetValue("AnswerTextStyle", out var style))
                {
                    if (style is Style answerStyle)
                    {
                        textBlock.Style = answerStyle;
                    }
                }
            }
            catch
            {
                // Continue without custom style if it fails
            }
            
            return textBlock;
        }

        private void LoadAnswerContent(Button button, string answerText)
        {
            try
            {
                if (string.IsNullOrEmpty(answerText))
                {
                    button.Content = CreateAnswerTextBlock("");
                    return;
                }

                // Check if text contains advanced content that needs RichTextBlock
                if (NeedsAdvancedRendering(answerText))
                {
                    // Create RichTextBlock for advanced content
                    FractionHelper.UpdateGlobalTextScaleFactor(_currentTextScaleFactor);
                    var richTextBlock = MarkupParser.ParseToRichTextBlock(answerText, 21.0, "Times New Roman", _currentTextScaleFactor);
                    richTextBlock.HorizontalAlignment = HorizontalAlignment.Center;
                    richTextBlock.VerticalAlignment = VerticalAlignment.Center;
                    richTextBlock.TextAlignment = TextAlignment.Center;
                    richTextBlock.Foreground = new SolidColorBrush(Microsoft.UI.Colors.Black);
                    button.Content = richTextBlock;
                }
                else if (ContainsMarkupTags(answerText))
                {
                    // Handle simple markup - strip it for plain display
                    var strippedText = StripMarkupTags(answerText);
                    button.Content = CreateAnswerTextBlock(strippedText);
                }
                else
                {
                    // Plain text - use simple display with explicit styling
                    button.Content = CreateAnswerTextBlock(answerText);
                }
            }
            catch (Exception)
            {
                // Fallback to plain text
                button.Content = CreateAnswerTextBlock(answerText);
            }
        }

        private async Task LoadQuestionTextWithMarkupAsync(string questionText)
        {
            try
            {
                if (string.IsNullOrEmpty(questionText))
                {
                    QuestionRichTextBlock.Blocks.Clear();
                    return;
                }

                // A width of zero or less means the question pane has not been measured yet. In
                // that case null is passed, so the parser does not size content to zero.
                var buildWidth = splitLayout.GetQuestionContentWidth();
                var processedText = await ProcessAndValidateImagesAsync(questionText);
                var parsedRichTextBlock = await MarkupParser.ParseToRichTextBlockAsync(
                    processedText,
                    21.0,
                    "Times New Roman",
                    _currentTextScaleFactor,
                    buildWidth > 0 ? buildWidth : null);

                QuestionRichTextBlock.Blocks.Clear();
                // Blocks are moved one at a time and removed from the parsed block before being
                // added here. A text element can belong to only one block collection at a time.
                while (parsedRichTextBlock.Blocks.Count > 0)
                {
                    var block = parsedRichTextBlock.Blocks[0];
                    parsedRichTextBlock.Blocks.RemoveAt(0);
                    QuestionRichTextBlock.Blocks.Add(block);
                }

                // Each new question starts scrolled to the top. Images are rescaled after layout,
                // once the new blocks have been measured.
                QuestionScrollViewer.ChangeView(null, 0, null, true);
                splitLayout.RescaleImagesDeferred();
            }
            catch (Exception)
            {
                // Fallback to plain text if markup processing fails
                QuestionRichTextBlock.Blocks.Clear();
                var paragraph = new Paragraph();
                var run = new Run { Text = questionText };
                paragraph.Inlines.Add(run);
                QuestionRichTextBlock.Blocks.Add(paragraph);
            }
        }

        private async Task<string> ProcessAndValidateImagesAsync(string text)
        {
            // For charts/images in question text, we'll use the existing image resolution
            // with bounds validation to prevent errors
            return await Task.FromResult(text);
        }

        private void LoadAnswerTextWithMarkup(TextBlock answerTextBlock, string answerText)
        {
            try
            {
                if (string.IsNullOrEmpty(answerText))
                {
                    answerTextBlock.Text = "";
                    return;
                }

                // Check if text contains advanced content that needs RichTextBlock
                if (NeedsAdvancedRendering(answerText))
                {
                    // For complex content, we need to replace the TextBlock with RichTextBlock
                    ReplaceTextBlockWithRichContent(answerTextBlock, answerText);
                }
                else if (ContainsMarkupTags(answerText))
                {
                    // Handle simple markup like **bold** and _italic_ for TextBlock
                    var strippedText = StripMarkupTags(answerText);
                    answerTextBlock.Text = strippedText;
                }
                else
                {
                    // Plain text
                    answerTextBlock.Text = answerText;
                }
            }
            catch (Exception)
            {
                // Fallback to plain text
                answerTextBlock.Text = answerText;
            }
        }

        private bool NeedsAdvancedRendering(string text)
        {
            if (string.IsNullOrEmpty(text))
                return false;

            // UPDATED: Check for new fraction format and other advanced content
            return text.Contains("[fraction:") || 
                   text.Contains("[fractionString:") || 
                   MatrixV1Contract.ContainsMatrixLikeToken(text) ||
                   text.Contains("[image:");
        }

        private void ReplaceTextBlockWithRichContent(TextBlock originalTextBlock, string content)
        {
            try
            {
                // Find the button that contains this TextBlock
                var button = FindParent<Button>(originalTextBlock);
                if (button == null)
                {
                    // Just use the text if we can't replace the container
                    originalTextBlock.Text = StripMarkupTags(content);
                    return;
                }

                // Create RichTextBlock with the advanced content
                var richTextBlock = MarkupParser.ParseToRichTextBlock(content, 21.0, "Times New Roman", _currentTextScaleFactor);
                // The parser's size is overwritten with the original TextBlock's font size, family
                // and brush, so the replacement matches the text it replaces.
                richTextBlock.FontSize = originalTextBlock.FontSize;
                richTextBlock.FontFamily = originalTextBlock.FontFamily;
                richTextBlock.Foreground = originalTextBlock.Foreground ?? new SolidColorBrush(Microsoft.UI.Colors.Black);
                richTextBlock.HorizontalAlignment = HorizontalAlignment.Center;
                richTextBlock.VerticalAlignment = VerticalAlignment.Center;
                richTextBlock.TextAlignment = TextAlignment.Center;

                // Replace the button's content
                button.Content = richTextBlock;
            }
            catch (Exception)
            {
                // Fallback to plain text
                originalTextBlock.Text = StripMarkupTags(content);
            }
        }

        private T? FindParent<T>(DependencyObject child) where T : DependencyObject
        {
            var parentObject = VisualTreeHelper.GetParent(child);
            
            // This walks up to the root and returns null if no ancestor of type T is found.
            if (parentObject == null) return null;
            
            if (parentObject is T parent)
                return parent;
            else
                return FindParent<T>(parentObject);
        }

        private bool ContainsMarkupTags(string text)
        {
            if (string.IsNullOrEmpty(text))
                return false;

            // The escape checks look for the two-character text backslash-n and backslash-t, not
            // real newline and tab characters.
            return text.Contains("**") || text.Contains("_") || text.Contains("<") || text.Contains("[") || 
                   text.Contains("\\n") || text.Contains("\\t"); // Added escape sequences
        }

        private string StripMarkupTags(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;
                
            // Fix escape sequences first
            text = text.Replace("\\n", "\n");
            text = text.Replace("\\t", "\t");
            
            // Simple markup stripping - remove common markup tags
            text = text.Replace("**", ""); // Remove bold markers
            text = text.Replace("_", "");  // Remove italic markers
            
            // Remove XML-style tags
            text = System.Text.RegularExpressions.Regex.Replace(text, @"<[^>]+>", "");
            
            // Remove bracket-style tags  
            text = System.Text.RegularExpressions.Regex.Replace(text, @"\[fraction:([^/]+)/([^\]]+)\]", "$1/$2");
            
            // A fraction tag keeps its two parts. For example, "[fraction:3/4]" becomes "3/4".
            // Other bracket tags are left as they are, and the result is trimmed.
            return text.Trim();
        }

        private void LoadAnswerOptionsWithDynamicLayout(List<string> answers)
        {
            try
            {
                AnswersGrid.Children.Clear();
                AnswersGrid.RowDefinitions.Clear();
                AnswersGrid.ColumnDefinitions.Clear();
                _currentAnswerCells.Clear();

                // An empty or null list leaves the grid with no rows, columns or cells. The legacy
                // buttons also stay as they were.
                if (answers == null || answers.Count == 0)
                    return;

                HideLegacyAnswerButtons();

                bool useSplitLayout = splitLayout.Preferences.IsSplitLayout;

                AnswersGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                if (!useSplitLayout)
                {
                    AnswersGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                }

                // When panels are split, each answer gets its own row in a single column.
                // Otherwise answers fill two columns, with the odd count rounded up. For example,
                // 3 answers give 2 rows and 5 answers give 3 rows.
                int cellRowCount = useSplitLayout
                    ? answers.Count
                    : (answers.Count + 1) / 2;

                for (int i = 0; i < cellRowCount; i++)
                {
                    AnswersGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                }

                for (int i = 0; i < answers.Count; i++)
                {
                    int answerIndex = i;
                    AnswerCellControl answerCell = CreateTestAnswerCell(answers[answerIndex], answerIndex);

                    // With two columns, index i goes to row i / 2 and column i % 2. Index 2 lands
                    // at row 1, column 0, and index 3 at row 1, column 1.
                    int cellRow = useSplitLayout ? answerIndex : answerIndex / 2;
                    int cellColumn = useSplitLayout ? 0 : (answerIndex % 2);

                    Grid.SetRow(answerCell, cellRow);
                    Grid.SetColumn(answerCell, cellColumn);

                    AnswersGrid.Children.Add(answerCell);
                    _currentAnswerCells.Add(answerCell);
                }

                FitAnswerMatricesDeferred();
            }
            catch (Exception)
            {
                // Silently handle dynamic layout errors
            }
        }

        private AnswerCellControl CreateTestAnswerCell(string answerText, int answerIndex)
        {
            var answerCell = new AnswerCellControl
            {
                AnswerText = answerText,
                IsCorrect = false,
                Margin = new Thickness(5),
                Tag = answerIndex
            };
            // The current size is applied when the cell is created, so cells built after a slider
            // change already match it.
            answerCell.UpdateTextSize(_currentTextScaleFactor);
            
            // Add click handling for answer selection
            answerCell.CellTapped += (sender, e) =>
            {
                HandleAnswerCellSelection(answerCell);
            };
            
            // Use VSM approach for proper hover states and selection management
            ApplySkyBlueThemeToAnswerCell(answerCell);
            
            return answerCell;
        }

        private void ApplySkyBlueThemeToAnswerCell(AnswerCellControl answerCell)
        {
            try
            {
                var visualStateManager = VisualStateManager.GetVisualStateGroups(answerCell);
                foreach (var group in visualStateManager)
                {
                    if (group.Name == "AnswerStates")
                    {
                        // Let VSM handle PointerOver state
                        break;
                    }
                }
            }
            catch (Exception)
            {
                // Handle silently to prevent UI breaks
            }
        }

        private void HandleAnswerCellSelection(AnswerCellControl selectedCell)
        {
            try
            {
                if (selectedCell.Tag == null)
                    return;
                    
                // The Tag holds the answer's position in the list, set in CreateTestAnswerCell.
                int answerIndex = Convert.ToInt32(selectedCell.Tag);
                _selectedAnswerIndex = answerIndex;
                
                // Get current question to validate answer
                var currentQuestion = _questionBankManager?.GetCurrentQuestion();
                bool isCorrect = currentQuestion?.IsAnswerCorrect(answerIndex) ?? false;
                
                // Reset all cells to normal state
                ResetAnswerCellStyles();
                
                // Highlight selected cell
                // Never reveal correctness on selection - result only after submit (demoquestion-test spec)
                HighlightSelectedAnswerCell(selectedCell, isCorrect);
                
                // Show Next button after answer selection
                NavigationButtonsPanel.Visibility = Visibility.Visible;
                UpdateNavigationButtonWidthsFromAnswersPane();
            }
            catch (Exception)
            {
                // Silently handle selection errors
            }
        }

        private void ResetAnswerCellStyles()
        {
            foreach (var cell in _currentAnswerCells)
            {
                // Use VSM states instead of custom styling to prevent hover artifacts
                cell.State = AnswerUIVisualState.Normal;
                // Additional reset for custom styling that AnswerCellControl might have
                ResetCustomStyling(cell);
            }
        }

        private void ResetCustomStyling(AnswerCellControl cell)
        {
            try
            {
                // Reset visual styling that might interfere with builtin states
                var mainBorder = FindChildByName<Border>(cell, "MainBorder");
                var shadowBorder = FindChildByName<Border>(cell, "ShadowBorder");
                
                if (mainBorder != null)
                {
                    // Restore default white background and gray border
                    mainBorder.Background = new SolidColorBrush(Microsoft.UI.Colors.White);
                    mainBorder.BorderBrush = new SolidColorBrush(Microsoft.UI.Colors.Gray);
                }
                
                if (shadowBorder != null)
                {
                    // Reset shadow effects
                    shadowBorder.Background = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(51, 128, 128, 128));
                }
            }
            catch (Exception)
            {
                // Handle styling reset errors silently
            }
        }

        private void HighlightSelectedAnswerCell(AnswerCellControl selectedCell, bool isCorrect)
        {
            try
            {
                // Keep default (grey) state until submit - do not reveal correctness on selection
                selectedCell.State = AnswerUIVisualState.Normal;
                
                // Apply custom skyblue selection styling without interfering with hover
                ApplyCustomSkyBlueSelection(selectedCell);
            }
            catch (Exception)
            {
                // Keep selection default to preserve theme (grey)
            }
        }

        private void ApplyCustomSkyBlueSelection(AnswerCellControl selectedCell)
        {
            try
            {
                // Find and update visual elements directly while preserving built-in states
                var mainBorder = FindChildByName<Border>(selectedCell, "MainBorder");
                var shadowBorder = FindChildByName<Border>(selectedCell, "ShadowBorder");
                
                if (mainBorder != null)
                {
                    // Use questions-app-v12 skyblue styling for selected state
                    mainBorder.Background = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 224, 247, 250));
                    mainBorder.BorderBrush = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(26, 0, 0, 0));
                }
                
                if (shadowBorder != null)
                {
                    // Enhanced selection shadow for skyblue theme
                    shadowBorder.Background = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(128, 128, 222, 234));
                }
            }
            catch (Exception)
            {
                // Safeguard against visual state manipulation errors
            }
        }

        private T? FindChildByName<T>(DependencyObject parent, string name) where T : FrameworkElement
        {
            try
            {
                if (parent == null) return null;

                int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
                for (int i = 0; i < childrenCount; i++)
                {
                    var child = VisualTreeHelper.GetChild(parent, i);
                    
                    // This is a depth-first search that returns the first element matching both
                    // the type and the name. It returns null when there is no match or on any
                    // error.
                    if (child is T frameworkElement && frameworkElement.Name == name)
                    {
                        return frameworkElement;
                    }
                    
                    var result = FindChildByName<T>(child, name);
                    if (result != null)
                    {
                        return result;
                    }
                }
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private void HideLegacyAnswerButtons()
        {
            try
            {
                if (AnswerButtonA != null) AnswerButtonA.Visibility = Visibility.Collapsed;
                if (AnswerButtonB != null) AnswerButtonB.Visibility = Visibility.Collapsed;
                if (AnswerButtonC != null) AnswerButtonC.Visibility = Visibility.Collapsed;
                if (AnswerButtonD != null) AnswerButtonD.Visibility = Visibility.Collapsed;
            }
            catch (Exception)
            {
                // Silently handle visibility errors
            }
        }

        private void HandleTestCompletion()
        {
            _timer?.Stop();
            
            // Get test results from the manager
            if (_questionBankManager != null)
            {
                var testSummary = _questionBankManager.GetTestSummary();
                var accuracyPercent = _questionBankManager.GetAccuracyPercentage();
                
                // Calculate time used (timer is counting down)
                var timeUsedSeconds = _timeLimit - _timeRemaining;
                var timeUsed = TimeSpan.FromSeconds(timeUsedSeconds);
                _questionBankManager.TimeUsed = timeUsed;
                
                // Calculate average time per question
                if (_questionBankManager.QuestionsAnswered > 0)
                {
                    _questionBankManager.AverageTimePerQuestion = 
                        timeUsed / _questionBankManager.QuestionsAnswered;
                }
                else
                {
                    _questionBankManager.AverageTimePerQuestion = TimeSpan.Zero;
                }

                // Hand off to the full ASTB transition when a full run is active
                if (FullASTBManager.Instance.IsFullASTBActive)
                {
                    NavigateToFullASTBTransitionRequested?.Invoke(this, (_currentTestSubject, _questionBankManager));
                    return;
                }
                
                var questionsAttempted = _questionBankManager.QuestionsAnswered;
                // Integer division truncates. 17 of 20 gives 85, and 2 of 3 gives 66.
                var scorePct = questionsAttempted > 0
                    ? _questionBankManager.QuestionsAnsweredCorrectly.Count * 100 / questionsAttempted
                    : 0;

                UserSessionAnalyticsReporter.Instance.ReportSchemaEventAsync(
                    "test_completed",
                    new Dictionary<string, object>
                    {
                        ["test_type"] = AnalyticsTestTypeKey(_currentTestSubject),
                        ["score_pct"] = Math.Clamp(scorePct, 0, 100),
                        ["duration_sec"] = Math.Max(0, timeUsedSeconds),
                        ["question_count"] = questionsAttempted
                    });

                // Navigate to test results page for regular test
                NavigateToTestReviewRequested?.Invoke(this, _questionBankManager);
            }
        }

        private async void OnBackButtonClick(object sender, RoutedEventArgs e)
        {
            // While the error overlay is up there is no test in progress, so this leaves at once
            // without the exit confirmation.
            if (_isShowingQuestionLoadError)
            {
                NavigateBackFromQuestionLoadError();
                return;
            }

            await ShowExitConfirmationDialog();
        }

        private async Task ShowExitConfirmationDialog()
        {
            var fullASTBManager = FullASTBManager.Instance;
            string title;
            string message;
            string cancelText;
            string exitText;

            // Three message sets are used: full runs hosted by the v2 runner, other full ASTB
            // runs, and standalone tests.
            if (fullASTBManager.IsFullASTBActive && FullTestV2ExitCopy.UsesFullTestRunHost(fullASTBManager.PresetKey))
            {
                title = "Leave this run?";
                message = fullASTBManager.FullTestAcademicInProgressLeaveMessage();
                cancelText = "Keep going";
                exitText = "Leave";
            }
            else if (fullASTBManager.IsFullASTBActive)
            {
                title = "Exit Test?";
                message = FullRunPlan.SavedLostMessageForPreset(fullASTBManager.PresetKey, fullASTBManager.CompletedComponents.Count);
                cancelText = "Cancel";
                exitText = "Exit";
            }
            else
            {
                title = "Exit Test?";
                message = "Are you sure you want to quit? All progress will be lost.";
                cancelText = "Cancel";
                exitText = "Exit";
            }

            var dialogStyle = (Style)Resources["SubtleContentDialogStyle"];
            bool confirmed = await Tests.FullRunLeaveDialog.ShowSubtleLeaveAsync(XamlRoot, dialogStyle, title, message, cancelText, exitText);
            // Cancelling leaves the timer running and sends no analytics.
            if (!confirmed)
                return;

            _timer?.Stop();

            int questionsAnswered = _questionBankManager?.QuestionsAnswered ?? 0;
            UserSessionAnalyticsReporter.Instance.ReportSchemaEventAsync(
                "test_abandoned",
                new Dictionary<string, object>
                {
                    ["test_type"] = FullASTBManager.Instance.IsFullASTBActive
                        ? "practice_full"
                        : AnalyticsTestTypeKey(_currentTestSubject),
                    ["progress_pct"] = _maxQuestions > 0
                        ? Math.Clamp(questionsAnswered * 100 / _maxQuestions, 0, 100)
                        : 0
                });

            NavigateBackRequested?.Invoke(this, EventArgs.Empty);
        }

        private void OnLoaded(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            // Layout is refreshed on every load, since the view may be shown again after another
            // view has changed the layout preferences.
            splitLayout.RefreshLayout();
            try
            {
                if (RootGrid is not null)
                {
                    UpdateNavigationButtonWidthsFromAnswersPane();
                }

                // The shared size is kept on the slider's 50–150 scale. It is clamped before use
                // so a value from another view can't push the scale factor outside 0.5–1.5. For
                // example, 180 becomes 150, which gives a factor of 1.5.
                double synchronizedTextSize = Math.Clamp(
                    _textSizeSync.ConnectedViewsTextSize,
                    50.0,
                    150.0);

                _currentTextScaleFactor = synchronizedTextSize / 100.0;
                FractionHelper.UpdateGlobalTextScaleFactor(_currentTextScaleFactor);

                if (TextSizeSlider is not null)
                {
                    // The handler is detached while Value is set, so loading the shared size does
                    // not re-broadcast it to the sync service or restart the auto-hide timer.
                    TextSizeSlider.ValueChanged -= TextSizeSlider_ValueChanged;
                    TextSizeSlider.Value = synchronizedTextSize;
                    TextSizeSlider.ValueChanged += TextSizeSlider_ValueChanged;
                }

                UpdateSliderVisualElements(synchronizedTextSize);
                UpdateTestContentTextSizes();

                // Ensure the slider container is hidden by default when the view initializes
                if (TextSizeSliderContainer != null)
                {
                    TextSizeSliderContainer.Visibility = Visibility.Collapsed;
                }

                // Extra safety: always cancel any pending auto-hide timer on load
                CancelSliderAutoHideTimer();
            }
            catch (Exception)
            {
                // Silently handle loaded event errors
            }
        }

        private void TextSizeButton_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            try
            {
                // Toggle between visible and hidden for the text size slider
                if (TextSizeSliderContainer.Visibility == Visibility.Visible)
                {
                    // Hide the slider if it's currently visible
                    TextSizeSliderContainer.Visibility = Visibility.Collapsed;
                    CancelSliderAutoHideTimer();
                }
                else
                {
                    // Show the slider if it's currently hidden
                    TextSizeSliderContainer.Visibility = Visibility.Visible;
                    StartOrResetSliderAutoHideTimer();
                }
            }
            catch (Exception)
            {
                // Silently handle errors
            }
        }

        private void TextSizeSlider_ValueChanged(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
        {
            try
            {
                // User drag restarts the 10 s auto-hide window (what-slider-does.md)
                StartOrResetSliderAutoHideTimer();

                // Convert slider value (50-150) to scale factor (0.5-1.5)
                _currentTextScaleFactor = e.NewValue / 100.0;

                // Update shared fraction scale factor
                FractionHelper.UpdateGlobalTextScaleFactor(_currentTextScaleFactor);

                // Update test content text sizes
                UpdateTestContentTextSizes();

                // Update custom drawing elements (progress bar and thumb position)
                UpdateSliderVisualElements(e.NewValue);
                if (TextSizeSliderContainer?.Visibility == Visibility.Visible)
                {
                    StartOrResetSliderAutoHideTimer();
                }

                // Notify other connected views of the text size change
                try
                {
                    _textSizeSync?.UpdateConnectedViewsTextSize(e.NewValue, VIEW_NAME);
                }
                catch (Exception)
                {
                    // Silently handle notification errors
                }
            }
            catch (Exception)
            {
                // Silently handle text size change errors
            }
        }
        
        /// <summary>
        /// Handle text size changes from other views
        /// </summary>
        private void OnTextSizeChangedFromOtherView(object sender, TextSizeChangedEventArgs e)
        {
            try
            {
                // Don't respond to our own changes
                if (e.SourceViewName == VIEW_NAME)
                    return;
                    
                // Only update if the values are significantly different to avoid feedback loops
                if (TextSizeSlider != null && System.Math.Abs(TextSizeSlider.Value - e.NewTextSize) > 0.1)
                {
                    // Temporarily disable the event handler to prevent feedback loop
                    TextSizeSlider.ValueChanged -= TextSizeSlider_ValueChanged;
                    TextSizeSlider.Value = e.NewTextSize;
                    TextSizeSlider.ValueChanged += TextSizeSlider_ValueChanged;
                    
                    // Update our local scale factor
                    _currentTextScaleFactor = e.NewTextSize / 100.0;
                    
                    // Update fraction helper
                    FractionHelper.UpdateGlobalTextScaleFactor(_currentTextScaleFactor);
                    
                    // Update test content text sizes
                    UpdateTestContentTextSizes();
                    
                    // Update slider visual elements
                    UpdateSliderVisualElements(e.NewTextSize);
                }
            }
            catch (Exception)
            {
                // Silently handle cross-view text size sync errors
            }
        }
        
        private void StandardTestView_Unloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Ensure tooltip is hidden when leaving this view
                if (TextSizeSliderContainer != null)
                {
                    TextSizeSliderContainer.Visibility = Visibility.Collapsed;
                }
                
                // Cancel any pending auto-hide timer
                CancelSliderAutoHideTimer();
                
                // Stop the test timer when leaving the view
                _timer?.Stop();
                
                // Unregister from text size synchronization
                _textSizeSync?.UnregisterConnectedView(VIEW_NAME, OnTextSizeChangedFromOtherView);
            }
            catch (Exception)
            {
                // Silently handle unload errors
            }
        }

        private void UpdateTestContentTextSizes()
        {
            try
            {
                UpdateQuestionTextSizes();
                UpdateAnswerTextSizes();
            }
            catch (Exception)
            {
                // Silently handle text size update errors
            }
        }

        private void UpdateQuestionTextSizes()
        {
            try
            {
                if (QuestionRichTextBlock == null) return;
                
                // Calculate the new font size based on scale factor
                // Base font size is 21 for question text
                double baseFontSize = 21.0;
                double newFontSize = baseFontSize * _currentTextScaleFactor;
                
                // Update paragraphs and runs within the RichTextBlock
                foreach (var block in QuestionRichTextBlock.Blocks)
                {
                    if (block is Paragraph paragraph)
                    {
                        foreach (var inline in paragraph.Inlines)
                        {
                            // Handle inline runs
                            if (inline is Run run)
                            {
                                run.FontSize = newFontSize;
                            }
                            // Handle inline UI containers (like fraction/math script UserControls)
                            else if (inline is InlineUIContainer container)
                            {
                                // The markup parser's own script inlines are tried first. The
                                // specific control types are handled only when it declines.
                                if (!MarkupParser.TryUpdateScriptInlineScale(container, newFontSize))
                                {
                                    // Update fraction controls
                                    if (container.Child is FractionControl fractionControl)
                                    {
                                        fractionControl.UpdateTextScaleFactor(_currentTextScaleFactor);
                                    }
                                    // Update math expression controls
                                    else if (container.Child is MathExpressionControl mathControl)
                                    {
                                        mathControl.UpdateTextScaleFactor(_currentTextScaleFactor);
                                    }
                                    // Update matrix controls
                                    else if (container.Child is MatrixControl matrixControl)
                                    {
                                        matrixControl.UpdateTextScaleFactor(_currentTextScaleFactor);
                                    }
                                }
                            }
                        }
                    }
                }
                splitLayout?.RescaleImagesDeferred();
            }
            catch (Exception)
            {
                // Silently handle question text size errors
            }
        }

        private void UpdateAnswerTextSizes()
        {
            try
            {
                // Dynamic cells take priority. The legacy buttons are resized only when no cells
                // exist.
                if (_currentAnswerCells != null && _currentAnswerCells.Count > 0)
                {
                    foreach (var cell in _currentAnswerCells)
                    {
                        cell.UpdateTextSize(_currentTextScaleFactor);
                    }
                    FitAnswerMatricesDeferred();
                    return;
                }

                if (_answerButtons == null) return;
                
                double baseFontSize = 21.0;
                double newFontSize = baseFontSize * _currentTextScaleFactor;
                
                foreach (var button in _answerButtons)
                {
                    // Handle TextBlock content
                    if (button.Content is TextBlock textBlock)
                    {
                        textBlock.FontSize = newFontSize;
                    }
                    // Handle RichTextBlock content
                    else if (button.Content is RichTextBlock richTextBlock)
                    {
                        // Update text elements and UserControl components
                        foreach (var block in richTextBlock.Blocks)
                        {
                            if (block is Paragraph paragraph)
                            {
                                foreach (var inline in paragraph.Inlines)
                                {
                                    if (inline is Run run)
                                    {
                                        run.FontSize = newFontSize;
                                    }
                                    else if (inline is InlineUIContainer container)
                                    {
                                        if (!MarkupParser.TryUpdateScriptInlineScale(container, newFontSize))
                                        {
                                            if (container.Child is FractionControl fractionControl)
                                            {
                                                fractionControl.UpdateTextScaleFactor(_currentTextScaleFactor);
                                            }
                                            else if (container.Child is MathExpressionControl mathControl)
                                            {
                                                mathControl.UpdateTextScaleFactor(_currentTextScaleFactor);
                                            }
                                            else if (container.Child is MatrixControl matrixControl)
                                            {
                                                matrixControl.UpdateTextScaleFactor(_currentTextScaleFactor);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Silently handle answer text size errors
            }
        }

        private void UpdateSliderVisualElements(double sliderValue)
        {
            try
            {
                // Update progress bar height (0-150 based on slider value)
                double normalizedValue = (sliderValue - 50) / 100.0; // Normalize to 0-1
                normalizedValue = System.Math.Max(0, System.Math.Min(1, normalizedValue)); // Clamp between 0-1
                
                double progressHeight = normalizedValue * 150; // Max height is 150
                if (ProgressBar != null)
                {
                    ProgressBar.Height = progressHeight;
                    
                    // Update Canvas.Top to move progress bar up as value increases
                    Canvas.SetTop(ProgressBar, 150 - progressHeight); // Start from bottom (150) and grow up
                }
                
                // Update thumb position (move up as value increases)
                double thumbPosition = normalizedValue * 150 - 20; // Position based on value (-20 to 130)
                if (SliderThumbContainer != null)
                {
                    SliderThumbContainer.Margin = new Microsoft.UI.Xaml.Thickness(0, 0, 0, thumbPosition);
                }
            }
            catch (Exception)
            {
                // Silently handle visual element update errors
            }
        }

        // Custom thumb drag handlers
        private void SliderThumb_PointerPressed(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
            try
            {
                if (sender is Microsoft.UI.Xaml.Controls.Grid grid)
                {
                    // Capturing the pointer keeps move and release events arriving at this grid
                    // when the pointer leaves the small thumb area.
                    grid.CapturePointer(e.Pointer);
                    _isThumbDragging = true;
                    
                    // Store initial pointer position and thumb position
                    _initialPointerY = e.GetCurrentPoint(grid.Parent as Microsoft.UI.Xaml.UIElement).Position.Y;
                    _initialThumbBottom = SliderThumbContainer?.Margin.Bottom ?? 0;
                    
                    // Scale effect for dragging
                    if (ThumbScale != null)
                    {
                        ThumbScale.ScaleX = 0.9;
                        ThumbScale.ScaleY = 0.9;
                    }
                }
                e.Handled = true;
            }
            catch (Exception)
            {
                // Silently handle pointer pressed errors
            }
        }

        private void SliderThumb_PointerMoved(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
            try
            {
                if (_isThumbDragging && TextSizeSlider != null && SliderThumbContainer != null)
                {
                    if (sender is Microsoft.UI.Xaml.Controls.Grid grid)
                    {
                        var currentPointerY = e.GetCurrentPoint(grid.Parent as Microsoft.UI.Xaml.UIElement).Position.Y;
                        var deltaY = currentPointerY - _initialPointerY;
                        
                        // Calculate new thumb position (inverted because up = larger value)
                        var newThumbBottom = _initialThumbBottom - deltaY;
                        
                        // Clamp to valid range (-20 to 130 pixels from bottom)
                        newThumbBottom = System.Math.Max(-20, System.Math.Min(130, newThumbBottom));
                        
                        // Convert thumb position to slider value (50-150)
                        // -20px = 50, 130px = 150
                        var normalizedPosition = (newThumbBottom + 20) / 150.0;
                        var newSliderValue = 50 + (normalizedPosition * 100);
                        
                        // Clamp slider value
                        newSliderValue = System.Math.Max(50, System.Math.Min(150, newSliderValue));
                        
                        // Update slider (this will trigger ValueChanged event)
                        TextSizeSlider.Value = newSliderValue;
                    }
                }
                e.Handled = true;
            }
            catch (Exception)
            {
                // Silently handle pointer moved errors
            }
        }

        private void SliderThumb_PointerReleased(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
            try
            {
                if (sender is Microsoft.UI.Xaml.Controls.Grid grid)
                {
                    grid.ReleasePointerCapture(e.Pointer);
                }
                
                // This is also cleared in PointerCaptureLost, because capture can end without a
                // release event reaching this grid.
                _isThumbDragging = false;
                
                // Reset scale effect
                if (ThumbScale != null)
                {
                    ThumbScale.ScaleX = 1.0;
                    ThumbScale.ScaleY = 1.0;
                }
                e.Handled = true;
            }
            catch (Exception)
            {
                // Silently handle pointer released errors
            }
        }

        private void SliderThumb_PointerCaptureLost(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
            try
            {
                _isThumbDragging = false;
                
                // Reset scale effect
                if (ThumbScale != null)
                {
                    ThumbScale.ScaleX = 1.0;
                    ThumbScale.ScaleY = 1.0;
                }
            }
            catch (Exception)
            {
                // Silently handle pointer capture lost errors
            }
        }

        private void StartOrResetSliderAutoHideTimer()
        {
            try
            {
                // Cancel existing timer
                CancelSliderAutoHideTimer();
                
                // Create new timer for 10-second auto-hide
                _sliderAutoHideTimer = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread().CreateTimer();
                _sliderAutoHideTimer.Interval = TimeSpan.FromSeconds(10);
                // This timer fires once. Each slider change or reopening creates a new one.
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
                // Silently handle timer errors
            }
        }

        private void CancelSliderAutoHideTimer()
        {
            try
            {
                if (_sliderAutoHideTimer != null)
                {
                    _sliderAutoHideTimer.Stop();
                    _sliderAutoHideTimer = null;
                }
            }
            catch (Exception)
            {
                // Silently handle timer cleanup errors
            }
        }

        /// <summary>
        /// Testing method to validate dynamic answer layout scaling
        /// Can be called from UI or development console to test different answer counts
        /// </summary>
        public void TestDynamicAnswerLayout()
        {
            try
            {
                // Test with 2 answers
                var twoAnswers = new List<string> { "Answer A", "Answer B" };
                LoadAnswerOptionsWithDynamicLayout(twoAnswers);
                
                // Wait a moment, then test with 3
                System.Threading.Tasks.Task.Delay(1000).ContinueWith(_ =>
                {
                    var threeAnswers = new List<string> { "Option 1", "Option 2", "Option 3" };
                    DispatcherQueue.TryEnqueue(() =>
                    {
                        LoadAnswerOptionsWithDynamicLayout(threeAnswers);
                    });
                });
                
                // Wait another moment, then test with 4
                System.Threading.Tasks.Task.Delay(2000).ContinueWith(_ =>
                {
                    var fourAnswers = new List<string> { "Choice A with some longer text", "Choice B", "Choice C with [fraction:1/2] markup", "Choice D" };
                    DispatcherQueue.TryEnqueue(() =>
                    {
                        LoadAnswerOptionsWithDynamicLayout(fourAnswers);
                    });
                });
            }
            catch (Exception)
            {
                // Silently handle test errors
            }
        }

        private void OnSwapPanelsClick(object sender, RoutedEventArgs e)
        {
            splitLayout.CycleLayoutMode();
            UpdateNavigationButtonWidthsFromAnswersPane();

            var currentQuestion = _questionBankManager?.GetCurrentQuestion();
            if (currentQuestion?.Answers != null)
            {
                // The cells are rebuilt because the column count depends on the split-layout mode
                // that was just changed.
                LoadAnswerOptionsWithDynamicLayout(currentQuestion.Answers);
                RestoreAnswerCellSelectionState();
            }
        }

        private void RestoreAnswerCellSelectionState()
        {
            // The previous selection is restored only if its index still exists in the rebuilt
            // cells.
            if (_selectedAnswerIndex < 0 || _selectedAnswerIndex >= _currentAnswerCells.Count)
            {
                return;
            }

            var selectedCell = _currentAnswerCells[_selectedAnswerIndex];
            var currentQuestion = _questionBankManager?.GetCurrentQuestion();
            var isCorrect = currentQuestion?.IsAnswerCorrect(_selectedAnswerIndex) ?? false;
            HighlightSelectedAnswerCell(selectedCell, isCorrect);

            if (NavigationButtonsPanel != null)
            {
                NavigationButtonsPanel.Visibility = Visibility.Visible;
            }

            UpdateNavigationButtonWidthsFromAnswersPane();
        }

        private void OnAnswersHostSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // This ignores zero-width passes and sub-half-pixel jitter, so repeated layout passes
            // don't keep queueing matrix refits.
            if (e.NewSize.Width <= 0 || Math.Abs(e.NewSize.Width - e.PreviousSize.Width) < 0.5)
            {
                return;
            }

            UpdateNavigationButtonWidths(e.NewSize.Width);
            FitAnswerMatricesDeferred();
        }

        private void FitAnswerMatricesDeferred()
        {
            // Repeated requests within one dispatcher turn collapse into a single fit. The flag is
            // cleared inside the queued callback, so a later request can queue again.
            if (_answerMatrixFitPending)
            {
                return;
            }

            _answerMatrixFitPending = true;
            DispatcherQueue.TryEnqueue(() =>
            {
                _answerMatrixFitPending = false;
                // Layout is forced first so FitMatrixGroup measures the cells at their current
                // size and not at stale sizes.
                AnswersGrid?.UpdateLayout();
                AnswerCellControl.FitMatrixGroup(_currentAnswerCells);
            });
        }
    }
}
