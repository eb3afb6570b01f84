/*
 * Shows a question, its explanation and, for test questions, its answer options, each rendered by
 * MarkupParser into a RichTextBlock, plus a custom vertical slider for scaling the text. Callers
 * first set a context, which decides whether the report button shows, and then pass either a
 * ReviewQuestion or a TestQuestion. ApplyExplanationContent then loads whichever one is current,
 * and a test question wins if both are set. The text size is a percentage from 50 to 150, held as
 * a factor in currentTextScaleFactor and shared with other registered views through
 * TextSizeSliderSyncService. Slider changes and changes from other views re-scale every rendered
 * run and embedded math control. Matrix layouts are refitted to ContentStack's width by one queued
 * dispatcher callback after layout.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using QuadeLia.Models;
using QuadeLia.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks; 
using WinRT.Interop;
using Windows.Storage.FileProperties;
using Windows.Storage.Streams;
using Microsoft.UI;
using QuadeLia.Extensions.Math;
using QuadeLia.Views.Tests.PBM.UAVSimulator;

namespace QuadeLia.Views;

public sealed partial class LessonReviewExplanationView : UserControl
{
    /// <summary>
    /// Callback run by the back button; either SetupNavigation or SetupExplanationContext replaces
    /// it.
    /// </summary>
    private Action? _onBack;
    /// <summary>
    /// Identity used both to register with the sync service and to tag and filter its change
    /// events, so this view ignores its own broadcasts.
    /// </summary>
    private const string VIEW_NAME = "LessonReviewExplanationView";

    // 内容字号基准 18px
    private const double ContentBaseFontSize = 18;
    /// <summary>
    /// Multiplier applied to ContentBaseFontSize; a slider value of 120 gives 1.2, so runs become
    /// 21.6px.
    /// </summary>
    private double currentTextScaleFactor = 1.0;
    private bool _isTestQuestionExplanation; // true: 从 TestReview 来；false: 从 LessonReview 来
    private ReviewQuestion? _currentReviewQuestion;
    private TestQuestion? _currentTestQuestion;
    /// <summary>
    /// Stays at this value unless SetExplanationData receives a non-blank title.
    /// </summary>
    private string _reportLessonTitle = "Unknown Lesson";
    /// <summary>
    /// Number and total passed to the review report sheet; zero when the caller gives none.
    /// </summary>
    private int _reportQuestionNumber;
    private int _reportQuestionTotal;
    /// <summary>
    /// Number, total and subject passed to the test report sheet.
    /// </summary>
    private int _reportTestQuestionNumber;
    private int _reportTestQuestionTotal;
    private TestSubject _reportTestSubject;
    /// <summary>
    /// Shared singleton that stores the text size percentage and relays changes between connected
    /// views.
    /// </summary>
    private readonly TextSizeSliderSyncService _textSizeSync;
    // Slider thumb dragging state
    private bool _isThumbDragging = false;
    /// <summary>
    /// Pointer Y and thumb bottom margin captured at press time; each move is measured against
    /// these, not against the previous move.
    /// </summary>
    private double _initialPointerY = 0;
    private double _initialThumbBottom = 0;
    /// <summary>
    /// Recreated on every start or reset and set to null when cancelled.
    /// </summary>
    private DispatcherQueueTimer? _sliderAutoHideTimer; // Slider auto-hide timer
    /// <summary>
    /// True while a matrix fit is queued, so repeated requests before it runs add no second
    /// dispatcher callback.
    /// </summary>
    private bool _matrixFitPending;

    public LessonReviewExplanationView()
    {
        this.InitializeComponent();
        _textSizeSync = TextSizeSliderSyncService.Instance;
        // The handler stays registered until OnUnloaded removes it.
        _textSizeSync.RegisterConnectedView(VIEW_NAME, OnTextSizeChangedFromOtherView);
        this.Loaded += OnLoaded;
        this.Unloaded += OnUnloaded;
        this.SizeChanged += OnViewSizeChanged;
    }

    public void SetupNavigation(Action onBack)
    {
        _onBack = onBack;
    }

    /// <summary>
    /// Sets the back callback and, from the context name, whether Report opens the test or review
    /// sheet; comparison ignores case.
    /// </summary>
    public void SetupExplanationContext(string contextType, Action onBack)
    {
        _onBack = onBack;

        // A null context becomes empty, matches neither group, and leaves the report button and
        // button order as they are.
        var normalized = contextType ?? string.Empty;

        _isTestQuestionExplanation =
            normalized.Equals("TestReviewView", StringComparison.OrdinalIgnoreCase) ||
            normalized.Equals("TestQuestionExplanation", StringComparison.OrdinalIgnoreCase);

        var isLessonReviewExplanation =
            normalized.Equals("LessonReviewView", StringComparison.OrdinalIgnoreCase) ||
            normalized.Equals("LessonReviewExplanation", StringComparison.OrdinalIgnoreCase);

        // The test group is checked first; the two name groups do not overlap, so at most one
        // branch runs.
        if (_isTestQuestionExplanation)
        {
            CustomizeForTestQuestionExplanation();
        }
        else if (isLessonReviewExplanation)
        {
            EnableReportButtonForLessonReviewExplanation();
        }
    }

    private void CustomizeForTestQuestionExplanation()
    {
        // 从测试页打开：显示 report 按钮，按钮顺序：report | text size
        ReportButton.Visibility = Visibility.Visible;
        ApplyNavigationButtonOrder();
    }

    private void EnableReportButtonForLessonReviewExplanation()
    {
        ReportButton.Visibility = Visibility.Visible;
        ApplyNavigationButtonOrder();
    }

    /// <summary>
    /// Clears the panel and re-adds the two buttons, so afterwards it holds only Report followed by
    /// Text Size.
    /// </summary>
    private void ApplyNavigationButtonOrder()
    {
        if (RightNavButtonsPanel == null) return;

        // 按顺序调整 StackPanel 中按钮的排列
        RightNavButtonsPanel.Children.Clear();
        RightNavButtonsPanel.Children.Add(ReportButton);
        RightNavButtonsPanel.Children.Add(TextSizeButton);
    }

    // Factory method to create explanation view with specific context
    public static LessonReviewExplanationView CreateExplanationViewWithContext(string contextType, Action onBack)
    {
        // Context is applied before returning, so the report button state is set before any
        // question data arrives.
        var explanationView = new LessonReviewExplanationView();
        explanationView.SetupExplanationContext(contextType, onBack);
        return explanationView;
    }

    /// <summary>
    /// Stores a review question and its report metadata, then renders it; a negative
    /// textScaleFactor (the default) means use the shared saved size.
    /// </summary>
    public void SetExplanationData(ReviewQuestion question, double textScaleFactor = -1, string? lessonTitle = null, int questionNumber = 0, int questionTotal = 0)
    {
        // A null question leaves the view and all stored state unchanged.
        if (question == null) return;

        _currentReviewQuestion = question;

        // A blank or null title keeps the previous title, initially "Unknown Lesson".
        if (!string.IsNullOrWhiteSpace(lessonTitle))
        {
            _reportLessonTitle = lessonTitle.Trim();
        }
        _reportQuestionNumber = questionNumber;
        _reportQuestionTotal = questionTotal;
        // Cleared because ApplyExplanationContent checks the test question first and would
        // otherwise keep showing it.
        _currentTestQuestion = null;

        // Example: a stored size of 200 clamps to 150 and gives a factor of 1.5.
        if (textScaleFactor < 0)
        {
            textScaleFactor = GetSavedTextScaleFactor();
        }
        currentTextScaleFactor = textScaleFactor;

        ApplyExplanationContent();
    }

    public void SetTestQuestionExplanationData(TestQuestion testQuestion, double textScaleFactor = -1, int questionNumber = 0, int questionTotal = 0, TestSubject testSubject = TestSubject.MathKnowledgeSkills)
    {
        if (testQuestion == null) return;

        _currentTestQuestion = testQuestion;
        // Cleared so the report and content paths see only the test question.
        _currentReviewQuestion = null;
        _reportTestQuestionNumber = questionNumber;
        _reportTestQuestionTotal = questionTotal;
        
        // 使用传入的科目
        _reportTestSubject = testSubject;

        if (textScaleFactor < 0)
        {
            textScaleFactor = GetSavedTextScaleFactor();
        }
        currentTextScaleFactor = textScaleFactor;

        ApplyExplanationContent();
    }

    /// <summary>
    /// Re-scales content already on screen instead of re-parsing it, then refits matrices because
    /// their widths change with the scale.
    /// </summary>
    private void UpdateExplanationTextSizes()
    {
        try
        {
            // 更新全局缩放因子
            FractionHelper.UpdateGlobalTextScaleFactor(currentTextScaleFactor);

            UpdateRichTextBlockTextScale(QuestionRichTextBlock);
            UpdateRichTextBlockTextScale(ExplanationRichTextBlock);

            UpdateAnswerOptionsTextSizes();

            FitMatricesDeferred();
        }
        catch (Exception ex)
        {
        }
    }

    /// <summary>
    /// Sets every run to 18 times the factor; inline containers are offered to MarkupParser first,
    /// and the child-type branches run only when it reports it did not handle them.
    /// </summary>
    private void UpdateRichTextBlockTextScale(RichTextBlock targetBlock)
    {
        // A block with no content has nothing to scale.
        if (targetBlock == null || targetBlock.Blocks.Count == 0) return;

        double adjustedFontSize = ContentBaseFontSize * currentTextScaleFactor;

        foreach (var block in targetBlock.Blocks)
        {
            if (block is Paragraph paragraph)
            {
                // Only paragraphs that were already indented are re-indented, to 20px times the
                // factor, such as 24px at 1.2.
                if (paragraph.TextIndent > 0)
                {
                    paragraph.TextIndent = 20 * currentTextScaleFactor;
                }

                foreach (var inline in paragraph.Inlines)
                {
                    if (inline is Run run)
                    {
                        // 设置为调整后的字体大小
                        run.FontSize = adjustedFontSize;
                    }
                    else if (inline is InlineUIContainer container &&
                             !MarkupParser.TryUpdateScriptInlineScale(container, adjustedFontSize))
                    {
                        if (container.Child is FractionControl fractionControl)
                        {
                            fractionControl.UpdateTextScaleFactor(currentTextScaleFactor);
                        }
                        else if (container.Child is MathExpressionControl mathControl)
                        {
                            mathControl.UpdateTextScaleFactor(currentTextScaleFactor);
                        }
                        else if (container.Child is MatrixControl matrixControl)
                        {
                            matrixControl.UpdateTextScaleFactor(currentTextScaleFactor);
                        }
                        else if (container.Child is StackPanel fractionStack)
                        {
                            // 向后兼容
                            foreach (var child in fractionStack.Children)
                            {
                                if (child is TextBlock textBlock)
                                {
                                    // The older stacked fraction layout uses a 14px base, so at
                                    // 1.5 its text blocks become 21px.
                                    textBlock.FontSize = 14 * currentTextScaleFactor;
                                }
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Depends on the layout built in LoadAnswerOptions, where each option panel holds its
    /// RichTextBlock as first child.
    /// </summary>
    private void UpdateAnswerOptionsTextSizes()
    {
        if (AnswerOptionsList == null) return;

        foreach (StackPanel option in AnswerOptionsList.Children.OfType<StackPanel>())
        {
            if (option.Children.Count > 0 && option.Children[0] is RichTextBlock richTextBlock)
            {
                UpdateRichTextBlockTextScale(richTextBlock);
            }
        }
    }

    /// <summary>
    /// Renders whichever question is current; with neither set, nothing changes on screen.
    /// </summary>
    private void ApplyExplanationContent()
    {
        // 在加载新内容前更新全局缩放因子
        try
        {
            // Set before parsing so fraction controls built during parsing start at the current
            // scale.
            FractionHelper.UpdateGlobalTextScaleFactor(currentTextScaleFactor);

        }
        catch (Exception ex)
        {
        }

        // Handle test question explanations
        if (_currentTestQuestion != null)
        {
            // LoadContentIntoRichTextBlock is async void, so these loads start one after another
            // but finish in no set order, and this method returns before they complete.
            LoadContentIntoRichTextBlock(QuestionRichTextBlock, _currentTestQuestion.QuestionText, currentTextScaleFactor);

            if (!string.IsNullOrEmpty(_currentTestQuestion.Explanation))
            {
                LoadContentIntoRichTextBlock(ExplanationRichTextBlock, _currentTestQuestion.Explanation, currentTextScaleFactor);
            }
            else
            {
                SetNoExplanationPlaceholder();
            }

            // Load and display answer options for test questions
            LoadAnswerOptions(_currentTestQuestion, currentTextScaleFactor);
        }
        // Handle review question explanations
        else if (_currentReviewQuestion != null)
        {
            LoadContentIntoRichTextBlock(QuestionRichTextBlock, _currentReviewQuestion.QuestionText, currentTextScaleFactor);

            if (!string.IsNullOrEmpty(_currentReviewQuestion.Explanation))
            {
                LoadContentIntoRichTextBlock(ExplanationRichTextBlock, _currentReviewQuestion.Explanation, currentTextScaleFactor);
            }
            else
            {
                SetNoExplanationPlaceholder();
            }

            // Hide answer options for review questions
            AnswerOptionsSection.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Replaces the explanation with a single plain paragraph that carries no scaled font size.
    /// </summary>
    private void SetNoExplanationPlaceholder()
    {
        ExplanationRichTextBlock.Blocks.Clear();
        var paragraph = new Paragraph();
        var run = new Run { Text = "No Explanation Available" };
        paragraph.Inlines.Add(run);
        ExplanationRichTextBlock.Blocks.Add(paragraph);
    }

    /// <summary>
    /// Rebuilds the option list; null or empty Answers hides the whole section.
    /// </summary>
    private async void LoadAnswerOptions(TestQuestion testQuestion, double textScaleFactor)
    {
        if (testQuestion?.Answers == null || testQuestion.Answers.Count == 0)
        {
            // No answers to display, hide the section
            AnswerOptionsSection.Visibility = Visibility.Collapsed;
            return;
        }

        // Show the answer options section
        AnswerOptionsSection.Visibility = Visibility.Visible;
        // Old options are removed so switching questions does not stack lists.
        AnswerOptionsList.Children.Clear();

        for (int i = 0; i < testQuestion.Answers.Count; i++)
        {
            var answerText = testQuestion.Answers[i];

            // Empty answer strings are skipped, so fewer rows than Answers.Count may appear.
            if (!string.IsNullOrEmpty(answerText))
            {
                var optionPanel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Margin = new Thickness(0, 4, 0, 4)
                };

                // Create RichTextBlock for the answer text (supports math expressions, superscripts, subscripts, etc.)
                var answerContentBlock = new RichTextBlock
                {
                    FontFamily = new FontFamily("Times New Roman"),
                    FontSize = ContentBaseFontSize,
                    Foreground = new SolidColorBrush(Colors.Black),
                    TextWrapping = TextWrapping.Wrap,
                    IsTextSelectionEnabled = true
                };

                // The block is filled before it joins the visual tree; the parsed blocks arrive
                // asynchronously.
                LoadContentIntoRichTextBlock(answerContentBlock, answerText, textScaleFactor);
                optionPanel.Children.Add(answerContentBlock);

                AnswerOptionsList.Children.Add(optionPanel);
            }
        }
    }

    private async Task<string> ProcessAndValidateImagesAsync(string text)
    {
        return await Task.FromResult(text);
    }

    private async Task<bool> ImageExistsAsync(string imageName)
    {
        await Task.CompletedTask;
        return true;
    }

    /// <summary>
    /// Parses markup into a temporary RichTextBlock, moves its blocks into the target, then queues
    /// a matrix fit; on any exception the target shows the raw text as one paragraph.
    /// </summary>
    private async void LoadContentIntoRichTextBlock(RichTextBlock targetBlock, string text, double textScaleFactor)
    {
        try
        {
            if (string.IsNullOrEmpty(text))
            {
                // Empty input clears the target so content from an earlier question does not
                // linger.
                targetBlock.Blocks.Clear();
                return;
            }

            // Process and validate image references
            var processedText = await ProcessAndValidateImagesAsync(text);

            // 使用 MarkupParser 解析并缩放内容
            var parsedRichTextBlock = await Services.MarkupParser.ParseToRichTextBlockAsync(
                processedText,
                ContentBaseFontSize,
                "Times New Roman",
                textScaleFactor);

            targetBlock.Blocks.Clear();
            // Each block is detached from the parsed control before being added, since a text
            // element can belong to only one collection; taking index 0 until empty keeps the
            // original order.
            while (parsedRichTextBlock.Blocks.Count > 0)
            {
                var block = parsedRichTextBlock.Blocks[0];
                parsedRichTextBlock.Blocks.RemoveAt(0);
                targetBlock.Blocks.Add(block);
            }

            // Fit matrices to available width. Use deferred dispatch so ActualWidth
            // reflects the final layout (images just loaded may have grown the column).
            FitMatricesDeferred();
        }
        catch (Exception ex)
        {
            targetBlock.Blocks.Clear();
            var paragraph = new Paragraph();
            var run = new Run { Text = text };
            paragraph.Inlines.Add(run);
            targetBlock.Blocks.Add(paragraph);
        }
    }

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // No callback set means the click does nothing.
            _onBack?.Invoke();
        }
        catch (Exception ex)
        {
        }
    }

    /// <summary>
    /// Refits matrices only when the width really changes; a zero width or a change under half a
    /// pixel is ignored.
    /// </summary>
    private void OnViewSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (e.NewSize.Width <= 0) return;
        if (Math.Abs(e.NewSize.Width - e.PreviousSize.Width) < 0.5) return;
        FitMatricesDeferred();
    }

    /// <summary>
    /// Queue a single post-layout dispatch so the question + explanation + answer
    /// matrices are fitted to the content width after layout settles.
    /// </summary>
    private void FitMatricesDeferred()
    {
        // Coalesces requests: with a callback already queued, this one is covered by it.
        if (_matrixFitPending) return;
        _matrixFitPending = true;
        this.DispatcherQueue.TryEnqueue(() =>
        {
            // The flag is cleared before fitting so requests made during or after this callback
            // queue a fresh one.
            _matrixFitPending = false;
            var maxW = this.ContentStack?.ActualWidth ?? 0;
            // Before layout ContentStack has zero width, so fitting is skipped and waits for a
            // later request, such as the next size change.
            if (maxW <= 0) return;

            FitMatricesInBlock(QuestionRichTextBlock, maxW);
            FitMatricesInBlock(ExplanationRichTextBlock, maxW);

            if (AnswerOptionsList != null)
            {
                foreach (var child in AnswerOptionsList.Children)
                {
                    if (child is StackPanel option && option.Children.Count > 0
                        && option.Children[0] is RichTextBlock optRtb)
                    {
                        FitMatricesInBlock(optRtb, maxW);
                    }
                }
            }
        });
    }

    /// <summary>
    /// Null targets and non-positive widths return without calling MarkupParser.
    /// </summary>
    private static void FitMatricesInBlock(RichTextBlock target, double availableWidth)
    {
        if (target == null || availableWidth <= 0) return;
        MarkupParser.AdjustInlineContentToFitAvailableWidth(target, availableWidth);
    }

    // Report 按钮点击事件
    private async void ReportButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The sheet is chosen by the context flag, not by which question is set; if the
            // matching question is null, nothing opens.
            if (_isTestQuestionExplanation)
            {
                if (_currentTestQuestion == null) return;

                await ReportSheetPresenter.ShowTestQuestionAsync(
                    _currentTestQuestion,
                    _reportTestQuestionNumber,
                    _reportTestQuestionTotal,
                    _reportTestSubject,
                    this.XamlRoot);
                return;
            }

            if (_currentReviewQuestion == null) return;

            await ReportSheetPresenter.ShowReviewQuestionAsync(
                _reportLessonTitle,
                _currentReviewQuestion,
                _reportQuestionNumber,
                _reportQuestionTotal,
                this.XamlRoot,
                true);
        }
        catch (Exception ex)
        {
        }
    }

    // Overload for backward compatibility with existing calls
    public void SetExplanationData(ReviewQuestion question)
    {
        // A factor of -1 falls through to the saved shared size.
        SetExplanationData(question, -1);
    }

    public void SetTestQuestionExplanationData(TestQuestion testQuestion)
    {
        // Uses the question's first subject, or the enum default when the list is null or empty; a
        // null question then returns in the called overload.
        var testSubject = (testQuestion?.Subject?.Count > 0) ? testQuestion.Subject[0] : default;
        SetTestQuestionExplanationData(testQuestion, -1, 0, 0, testSubject);
    }

    /// <summary>
    /// 获取保存的文字大小缩放因子（从连接视图服务读取）
    /// </summary>
    private double GetSavedTextScaleFactor()
    {
        try
        {
            // The stored percentage is clamped to 50–150 and turned into a factor; 80 gives 0.8,
            // and 30 gives 0.5.
            return Math.Clamp(_textSizeSync.ConnectedViewsTextSize, 50.0, 150.0) / 100.0;
        }
        catch (Exception ex)
        {
            // Falls back to 100% if the service throws.
            return 1.0; // Default return 100%
        }
    }

    // ==================== Text Size Button Logic ====================
    
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // Uses the same clamp as GetSavedTextScaleFactor so slider, visuals and factor agree.
            double initialValue = Math.Clamp(_textSizeSync.ConnectedViewsTextSize, 50.0, 150.0);
            currentTextScaleFactor = initialValue / 100.0;

            if (TextSizeSlider != null)
            {
                // 取消事件监听以避免在加载时触发回调
                TextSizeSlider.ValueChanged -= TextSizeSlider_ValueChanged;
                // The handler is detached while setting the value so loading does not re-scale
                // content or broadcast the value back to the service.
                TextSizeSlider.Value = initialValue;
                TextSizeSlider.ValueChanged += TextSizeSlider_ValueChanged;
            }

            // 更新滑块视觉元素
            UpdateSliderVisualElements(initialValue);

            // 加载时不显示滑块
            if (TextSizeSliderContainer != null)
            {
                // Each time the view loads, the slider starts hidden with no pending auto-hide.
                TextSizeSliderContainer.Visibility = Visibility.Collapsed;
            }

            // 取消自动隐藏定时器
            CancelSliderAutoHideTimer();

        }
        catch (Exception ex)
        {
        }
    }

    /// <summary>
    /// Hides the slider, stops the timer and removes the registration made in the constructor.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // 卸载时隐藏滑块
            if (TextSizeSliderContainer != null)
            {
                TextSizeSliderContainer.Visibility = Visibility.Collapsed;
            }

            // 取消自动隐藏定时器
            CancelSliderAutoHideTimer();

            // 取消在文字大小同步服务中的注册
            _textSizeSync?.UnregisterConnectedView(VIEW_NAME, OnTextSizeChangedFromOtherView);

        }
        catch (Exception ex)
        {
        }
    }

    /// <summary>
    /// Toggles the slider; showing it starts the ten-second auto-hide and hiding it cancels that.
    /// </summary>
    private void TextSizeButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (TextSizeSliderContainer == null) return;

            if (TextSizeSliderContainer.Visibility == Visibility.Visible)
            {
                // 当前可见，隐藏滑块
                TextSizeSliderContainer.Visibility = Visibility.Collapsed;

                // 隐藏滑块时，取消自动隐藏定时器
                CancelSliderAutoHideTimer();
            }
            else
            {
                // 当前隐藏，显示滑块
                TextSizeSliderContainer.Visibility = Visibility.Visible;

                // 显示滑块时，启动/重置自动隐藏定时器
                StartOrResetSliderAutoHideTimer();
            }
        }
        catch (Exception ex)
        {
        }
    }

    /// <summary>
    /// 处理来自其他视图的文字大小改变事件
    /// </summary>
    private void OnTextSizeChangedFromOtherView(object? sender, TextSizeChangedEventArgs e)
    {
        // Takes a size from another view: moves the slider silently, then applies the new factor
        // and re-scales content.
        try
        {
            // 忽略来自自己的事件
            if (e.SourceViewName == VIEW_NAME) return;

            // 更新滑块位置但不触发事件
            if (TextSizeSlider != null && Math.Abs(TextSizeSlider.Value - e.NewTextSize) > 0.1)
            {
                TextSizeSlider.ValueChanged -= TextSizeSlider_ValueChanged;
                TextSizeSlider.Value = e.NewTextSize;
                TextSizeSlider.ValueChanged += TextSizeSlider_ValueChanged;
            }

            // 更新文字大小
            currentTextScaleFactor = e.NewTextSize / 100.0;
            UpdateSliderVisualElements(e.NewTextSize);
            UpdateExplanationTextSizes();

        }
        catch (Exception ex)
        {
        }
    }

    /// <summary>
    /// Runs for user and drag changes: re-scales content, moves the visuals, keeps the slider open
    /// and broadcasts the value tagged with this view's name.
    /// </summary>
    private void TextSizeSlider_ValueChanged(object sender, RangeBaseValueChangedEventArgs e)
    {
        // Returns early while the named content elements are not yet available.
        if (QuestionRichTextBlock == null) return;

        currentTextScaleFactor = e.NewValue / 100.0;

        UpdateExplanationTextSizes();

        // 根据滑块值更新视觉元素
        UpdateSliderVisualElements(e.NewValue);

        // 如果滑块可见，重置自动隐藏定时器
        if (TextSizeSliderContainer?.Visibility == Visibility.Visible)
        {
            StartOrResetSliderAutoHideTimer();
        }

        // 保存设置并同步到其他视图
        try
        {
            _textSizeSync?.UpdateConnectedViewsTextSize(e.NewValue, VIEW_NAME);
        }
        catch (Exception ex)
        {
        }
    }

    /// <summary>
    /// 根据滑块值更新进度条和滑块拇指位置
    /// </summary>
    private void UpdateSliderVisualElements(double sliderValue)
    {
        try
        {
            // 将滑块值（50-150）归一化到 0-1 范围
            double normalizedValue = (sliderValue - 50) / 100.0;
            // Out-of-range values are clamped so the bar never exceeds the track or goes negative.
            normalizedValue = Math.Max(0.0, Math.Min(1.0, normalizedValue)); // 钳制到 0-1

            // 进度条高度：最大 150px
            double progressHeight = normalizedValue * 150.0;

            // 更新进度条高度和位置
            if (ProgressBar != null)
            {
                ProgressBar.Height = progressHeight;
                // 进度条底部对齐并从下往上长大
                Canvas.SetTop(ProgressBar, 150 - progressHeight);
            }

            // 拇指底部边距：-20 到 130
            double sliderContainerTopMargin = normalizedValue * 150.0 - 20;

            if (SliderThumbContainer != null)
            {
                // The thumb is placed by its bottom margin, ranging from -20 at 50 to 130 at 150.
                SliderThumbContainer.Margin = new Thickness(0, 0, 0, sliderContainerTopMargin);
            }
        }
        catch (Exception ex)
        {
        }
    }

    /// <summary>
    /// Starts a drag: captures the pointer so moves keep arriving outside the thumb, and records
    /// the start position relative to the thumb's parent.
    /// </summary>
    private void SliderThumb_PointerPressed(object sender, PointerRoutedEventArgs e)
    {
        try
        {
            if (sender is Grid container && SliderThumb != null && SliderThumbContainer != null)
            {
                // 开始拖拽操作
                container.CapturePointer(e.Pointer);
                _isThumbDragging = true;
                _initialPointerY = e.GetCurrentPoint(container.Parent as UIElement).Position.Y;
                _initialThumbBottom = SliderThumbContainer.Margin.Bottom;

                // 为按下状态添加视觉反馈
                SliderThumb.Opacity = 0.9;

                // 拖动时重置自动隐藏定时器
                StartOrResetSliderAutoHideTimer();
            }

            // Marked handled even when no drag starts.
            e.Handled = true;
        }
        catch (Exception ex)
        {
        }
    }

    /// <summary>
    /// Turns pointer travel into a slider value; setting Value raises ValueChanged, which updates
    /// visuals, content and the shared size.
    /// </summary>
    private void SliderThumb_PointerMoved(object sender, PointerRoutedEventArgs e)
    {
        try
        {
            if (_isThumbDragging && TextSizeSlider != null && SliderThumbContainer != null)
            {
                if (sender is Grid container)
                {
                    // 计算指针位移
                    double currentPointerY = e.GetCurrentPoint(container.Parent as UIElement).Position.Y;
                    // Screen Y grows downward, so dragging up gives a negative delta and raises
                    // the bottom margin.
                    double pointerDeltaY = currentPointerY - _initialPointerY;

                    // 计算新的拇指底部边距（向上移动意味着边距增加，向下移动意味着边距减少）
                    double newThumbBottom = _initialThumbBottom - pointerDeltaY;

                    // 约束到轨道高度内
                    newThumbBottom = Math.Max(-20, Math.Min(150 - 20, newThumbBottom));

                    // 将边距（-20 到 130）映射到滑块值（50 到 150）
                    double sliderPosition = (newThumbBottom + 20) / 150.0; // 将 -20->0, 130->1 映射到 0-1
                    double newSliderValue = 50 + (sliderPosition * 100); // 将 0->50, 1->150 映射到 50-150
                    newSliderValue = Math.Max(50, Math.Min(150, newSliderValue));

                    // 更新滑块（这将触发 ValueChanged 事件并更新视觉元素）
                    TextSizeSlider.Value = newSliderValue;
                }
            }

            e.Handled = true;
        }
        catch (Exception ex)
        {
        }
    }

    /// <summary>
    /// Ends a drag by releasing capture and restoring the thumb's opacity.
    /// </summary>
    private void SliderThumb_PointerReleased(object sender, PointerRoutedEventArgs e)
    {
        try
        {
            if (_isThumbDragging)
            {
                if (sender is Grid container)
                {
                    container.ReleasePointerCapture(e.Pointer);
                }
                _isThumbDragging = false;

                // 恢复视觉外观
                RestoreThumbVisualState();
            }

            e.Handled = true;
        }
        catch (Exception ex)
        {
        }
    }

    /// <summary>
    /// Handles capture taken away without a release, so the view does not stay in drag mode.
    /// </summary>
    private void SliderThumb_PointerCaptureLost(object sender, PointerRoutedEventArgs e)
    {
        try
        {
            if (_isThumbDragging)
            {
                _isThumbDragging = false;
                RestoreThumbVisualState();
            }
        }
        catch (Exception ex)
        {
        }
    }

    /// <summary>
    /// 恢复滑块拇指的视觉外观
    /// </summary>
    private void RestoreThumbVisualState()
    {
        try
        {
            if (SliderThumb != null)
            {
                SliderThumb.Opacity = 1.0;
            }
        }
        catch (Exception ex)
        {
        }
    }

    // ==================== 滑块自动隐藏定时器 ====================

    /// <summary>
    /// 启动或重置滑块自动隐藏定时器（10秒）
    /// </summary>
    private void StartOrResetSliderAutoHideTimer()
    {
        // Stops any running timer and creates a fresh one, so each call restarts the full ten
        // seconds.
        try
        {
            // 停止现有定时器
            _sliderAutoHideTimer?.Stop();

            // 创建新定时器
            _sliderAutoHideTimer = DispatcherQueue.GetForCurrentThread().CreateTimer();
            _sliderAutoHideTimer.Interval = TimeSpan.FromSeconds(10);
            // Fires once; after hiding, the slider stays hidden until shown again.
            _sliderAutoHideTimer.IsRepeating = false;
            _sliderAutoHideTimer.Tick += (sender, e) =>
            {
                if (TextSizeSliderContainer != null)
                {
                    TextSizeSliderContainer.Visibility = Visibility.Collapsed;
                }
            };

            // 启动定时器
            _sliderAutoHideTimer.Start();
        }
        catch (Exception ex)
        {
        }
    }

    /// <summary>
    /// 取消滑块自动隐藏定时器
    /// </summary>
    private void CancelSliderAutoHideTimer()
    {
        // Null after cancelling, so a second cancel does nothing.
        try
        {
            if (_sliderAutoHideTimer != null)
            {
                _sliderAutoHideTimer.Stop();
                _sliderAutoHideTimer = null;
            }
        }
        catch (Exception ex)
        {
        }
    }
}
