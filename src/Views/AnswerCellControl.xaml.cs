/*
 * Shows one answer option of a multiple-choice question, rendering either markup text or a matrix
 * into AnswerRichTextBlock and reporting taps through CellTapped. Content arrives through the
 * AnswerText or AnswerData dependency properties, and AnswerData wins when both are set.
 * UpdateTextSize stores a scale factor that later renders pick up, and it also rescales what is
 * already shown. Pointer handlers attached on Loaded turn a press followed by a release on
 * ContainerGrid into a tap, while exit and cancel abort it. FitMatrixGroup shrinks the matrices of
 * several laid-out cells to one shared scale.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using QuadeLia.Services;
using QuadeLia.Extensions.Math;
using System;
using System.Linq;
using System.Collections.Generic;
using Windows.Foundation;

namespace QuadeLia.Views;

/// <summary>
/// A reusable user control that displays a single answer option for multiple-choice questions
/// Supports both text and matrix content for math problems
/// </summary>
public sealed partial class AnswerCellControl : UserControl
{
    /// <summary>
    /// Set on press and cleared by release, exit or cancel. A release raises a tap only while this
    /// is set, so a press that left the cell, or a release with no press on this cell, is not a
    /// tap.
    /// </summary>
    private bool isPressing = false;
    /// <summary>
    /// The last factor given to UpdateTextSize. Content built afterwards uses it, so a size set
    /// before the content arrives still applies. At 1.0 the base font is 21.
    /// </summary>
    private double currentTextScaleFactor = 1.0;
    /// <summary>
    /// Loaded can fire again when the control re-enters the visual tree. Without this flag the
    /// handlers would attach twice and one tap would raise CellTapped twice.
    /// </summary>
    private bool arePointerEventsAttached = false;

    /// <summary>
    /// When raised from a release, handlers receive the release's event args.
    /// </summary>
    public event PointerEventHandler? CellTapped;
    
    // Define dependency properties
    public static readonly DependencyProperty AnswerTextProperty =
        DependencyProperty.Register(nameof(AnswerText), typeof(string), typeof(AnswerCellControl), new PropertyMetadata(string.Empty, OnAnswerTextChanged));

    /// <summary>
    /// Each change moves the control to a visual state through UpdateVisualState.
    /// </summary>
    public static readonly DependencyProperty StateProperty =
        DependencyProperty.Register(nameof(State), typeof(AnswerUIVisualState), typeof(AnswerCellControl), new PropertyMetadata(AnswerUIVisualState.Normal, OnStateChanged));
    
    /// <summary>
    /// When non-null, this takes priority over AnswerText for what the cell shows.
    /// </summary>
    public static readonly DependencyProperty AnswerDataProperty =
        DependencyProperty.Register(nameof(AnswerData), typeof(QuadeLia.Models.ReviewQuestionAnswer), typeof(AnswerCellControl), new PropertyMetadata(null, OnAnswerDataChanged));
    
    // Public properties to access the dependency properties
    public string AnswerText
    {
        get => (string)GetValue(AnswerTextProperty);
        set => SetValue(AnswerTextProperty, value);
    }

    public AnswerUIVisualState State
    {
        get => (AnswerUIVisualState)GetValue(StateProperty);
        set => SetValue(StateProperty, value);
    }

    public QuadeLia.Models.ReviewQuestionAnswer? AnswerData
    {
        get => (QuadeLia.Models.ReviewQuestionAnswer?)GetValue(AnswerDataProperty);
        set => SetValue(AnswerDataProperty, value);
    }
    
    /// <summary>
    /// Indicates whether this answer cell represents the correct answer
    /// </summary>
    public bool IsCorrect { get; set; } = false;

    public AnswerCellControl()
    {
        this.InitializeComponent();

        // Wire up pointer events once the control is loaded
        this.Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (arePointerEventsAttached)
        {
            return;
        }

        arePointerEventsAttached = true;
        ContainerGrid.PointerPressed += OnPointerPressed;
        ContainerGrid.PointerReleased += OnPointerReleased;
        ContainerGrid.PointerCanceled += OnPointerCanceled;
        ContainerGrid.PointerExited += OnPointerExited;
    }
    
    /// <summary>
    /// Re-renders only when AnswerData is null, so markup text cannot overwrite matrix or
    /// structured content. A non-string new value leaves the current content untouched.
    /// </summary>
    private static void OnAnswerTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is AnswerCellControl control)
        {
            if (e.NewValue is string text)
            {
                // Only use string text if AnswerData is not set
                if (control.AnswerData == null)
                {
                    control.UpdateAnswerContent(text);
                }
            }
        }
    }
    
    /// <summary>
    /// Only a non-null ReviewQuestionAnswer triggers a re-render; otherwise the current blocks stay
    /// as they are.
    /// </summary>
    private static void OnAnswerDataChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is AnswerCellControl control)
        {
            if (e.NewValue is QuadeLia.Models.ReviewQuestionAnswer answerData)
            {
                control.UpdateAnswerContentFromData(answerData);
            }
        }
    }
    
    private static void OnStateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is AnswerCellControl control)
        {
            control.UpdateVisualState();
        }
    }
    
    /// <summary>
    /// Parses the markup at base size 21 times the stored scale, so a scale of 1.5 gives 31.5. The
    /// parsed blocks then move into AnswerRichTextBlock, and paragraphs are forced to left
    /// alignment.
    /// </summary>
    private void UpdateAnswerContent(string text)
    {
        try
        {
            // Handle empty text
            if (string.IsNullOrEmpty(text))
            {
                AnswerRichTextBlock.Blocks.Clear();
                return;
            }
            
            
            // Parse the markup content
            var richTextBlock = MarkupParser.ParseToRichTextBlock(text, 21, "Times New Roman", currentTextScaleFactor);
            
            // Copy blocks to our existing RichTextBlock
            AnswerRichTextBlock.Blocks.Clear();
            
            // Move blocks from the parsed RichTextBlock to our control
            while (richTextBlock.Blocks.Count > 0)
            {
                // Taking index 0 until the collection is empty moves the blocks in their original
                // order.
                var block = richTextBlock.Blocks[0];
                // Removing the block first detaches it from the parsed RichTextBlock, because a
                // text element can belong to only one collection at a time.
                richTextBlock.Blocks.RemoveAt(0);
                
                // Left-align to match the answer cell design
                if (block is Paragraph paragraph)
                {
                    paragraph.TextAlignment = TextAlignment.Left;
                }
                
                AnswerRichTextBlock.Blocks.Add(block);
            }
        }
        catch (Exception)
        {
            // Fallback for any exceptions
            AnswerRichTextBlock.Blocks.Clear();
            var fallbackParagraph = new Paragraph();
            // If parsing or moving fails, the raw markup string is shown as one plain run, at base
            // 16 rather than 21, scaled the same way.
            var errorRun = new Run { Text = text, FontSize = 16 * currentTextScaleFactor };
            fallbackParagraph.Inlines.Add(errorRun);
            fallbackParagraph.TextAlignment = TextAlignment.Left;
            AnswerRichTextBlock.Blocks.Add(fallbackParagraph);
        }
    }
    
    /// <summary>
    /// A matrix is checked first, and text is used only when there is no matrix. If neither case
    /// matches, for example IsText with empty Text, the cell is left empty after the clear.
    /// </summary>
    private void UpdateAnswerContentFromData(QuadeLia.Models.ReviewQuestionAnswer answerData)
    {
        try
        {
            // Handle null data
            if (answerData == null)
            {
                AnswerRichTextBlock.Blocks.Clear();
                return;
            }
            
            
            // Clear existing content
            AnswerRichTextBlock.Blocks.Clear();
            
            if (answerData.IsMatrix && answerData.Matrix != null)
            {
                // For matrix, create a paragraph with an inline UI container for the matrix
                var matrixControl = new MatrixControl(
                    answerData.Matrix.Select(row => row.ToArray()).ToArray(),
                    21, // baseFontSize
                    currentTextScaleFactor) // scaleFactor
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                
                // Create paragraph with InlineUIContainer
                var paragraph = new Paragraph();
                var container = new InlineUIContainer()
                {
                    Child = matrixControl
                };
                
                // A paragraph cannot hold a control directly, so the matrix is hosted in an
                // InlineUIContainer.
                paragraph.Inlines.Add(container);
                // Left-align to match the answer cell design
                paragraph.TextAlignment = TextAlignment.Left;
                
                AnswerRichTextBlock.Blocks.Add(paragraph);
            }
            else if (answerData.IsText && !string.IsNullOrEmpty(answerData.Text))
            {
                // For text content, use the MarkupParser to handle potential markup
                    var richTextBlock = MarkupParser.ParseToRichTextBlock(answerData.Text, 21, "Times New Roman", currentTextScaleFactor);
                    
                    // Move the parsed blocks to our control
                    while (richTextBlock.Blocks.Count > 0)
                    {
                        var block = richTextBlock.Blocks[0];
                        richTextBlock.Blocks.RemoveAt(0);
                        
                        // Left-align to match the answer cell design
                        if (block is Paragraph paragraph)
                        {
                            paragraph.TextAlignment = TextAlignment.Left;
                        }

                        AnswerRichTextBlock.Blocks.Add(block);
                    }
            }
        }
        catch (Exception)
        {
            // Fallback for any exceptions
            AnswerRichTextBlock.Blocks.Clear();
            var fallbackParagraph = new Paragraph();
            // The fallback shows the answer's ToString(), or "[Error]" when answerData is null.
            var errorRun = new Run { Text = answerData?.ToString() ?? "[Error]", FontSize = 16 * currentTextScaleFactor };
            fallbackParagraph.Inlines.Add(errorRun);
            // Left-align the fallback content
            fallbackParagraph.TextAlignment = TextAlignment.Left;
            AnswerRichTextBlock.Blocks.Add(fallbackParagraph);
        }
    }
    
    /// <summary>
    /// Updates the answer cell's text size based on a scaling factor
    /// </summary>
    /// <param name="scaleFactor">Scale factor to apply</param>
    public void UpdateTextSize(double scaleFactor)
    {
        try
        {
            currentTextScaleFactor = scaleFactor;
            double scaledFontSize = 21 * currentTextScaleFactor;
            
            // Update all text elements in the RichTextBlock
            foreach (var block in AnswerRichTextBlock.Blocks)
            {
                if (block is Paragraph paragraph)
                {
                    foreach (var inline in paragraph.Inlines)
                    {
                        if (inline is Run run)
                        {
                            // For text content, update the font size
                            run.FontSize = scaledFontSize;
                        }
                        else if (inline is InlineUIContainer container)
                        {
                            // For math expressions
                            if (!MarkupParser.TryUpdateScriptInlineScale(container, scaledFontSize))
                            {
                                if (container.Child is FractionControl fractionControl)
                                {
                                    fractionControl.UpdateTextScaleFactor(currentTextScaleFactor);
                                }
                                else if (container.Child is MathExpressionControl mathControl)
                                {
                                    mathControl.UpdateTextScaleFactor(currentTextScaleFactor);
                                }
                                // For MatrixControl
                                else if (container.Child is MatrixControl matrixControl)
                                {
                                    matrixControl.UpdateTextScaleFactor(currentTextScaleFactor);
                                }
                            }
                        }
                    }
                }
            }
        }
        catch (Exception)
        {
            // Fallback for any exceptions - just set the basic font size
            try
            {
                // The fallback size is based on 16, like the render fallbacks, and applies only to
                // top-level runs.
                AnswerRichTextBlock.FontSize = 16 * scaleFactor;
                // Update all runs directly
                foreach (var block in AnswerRichTextBlock.Blocks)
                {
                    if (block is Paragraph paragraph)
                    {
                        foreach (var inline in paragraph.Inlines)
                        {
                            if (inline is Run run)
                            {
                                run.FontSize = 16 * scaleFactor;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Silently fail if even the fallback doesn't work
            }
        }
    }

    /// <summary>
    /// Pairs every MatrixControl found in each cell with that cell's usable width and drops cells
    /// whose width is 0, which is the case before layout. The smallest scale any matrix needs is
    /// then applied to all of them. For example, needs of 0.9 and 0.7 fit both at 0.7, so the
    /// options stay visually consistent. It should run after layout, because the widths come from
    /// ActualWidth.
    /// </summary>
    public static void FitMatrixGroup(IEnumerable<AnswerCellControl> cells)
    {
        var matrixItems = (cells ?? Enumerable.Empty<AnswerCellControl>())
            .Where(cell => cell?.AnswerRichTextBlock != null)
            .SelectMany(cell =>
            {
                double availableWidth = GetMatrixContentWidth(cell);
                return MarkupParser.FindMatrixControlsInRichTextBlock(cell.AnswerRichTextBlock)
                    .Select(matrix => (matrix, availableWidth));
            })
            .Where(item => item.availableWidth > 0)
            .ToList();

        if (matrixItems.Count == 0)
        {
            return;
        }

        // Min runs on a non-empty list here because of the early return above.
        double sharedScale = matrixItems.Min(item => item.matrix.GetRequiredFitScale(item.availableWidth));

        foreach (var item in matrixItems)
        {
            item.matrix.FitToAvailableWidth(item.availableWidth, sharedScale);
        }
    }

    /// <summary>
    /// Width left for content is the border's ActualWidth minus the left and right border
    /// thickness, border padding, and the text block's margin and padding. For example, 300 − (1+1)
    /// − (12+12) − 0 − 0 = 274. Results are clamped at 0, and 0 means the cell is skipped.
    /// </summary>
    private static double GetMatrixContentWidth(AnswerCellControl cell)
    {
        if (cell?.MainBorder == null || cell.AnswerRichTextBlock == null || cell.MainBorder.ActualWidth <= 0)
        {
            return 0;
        }

        double horizontalPadding =
            cell.MainBorder.BorderThickness.Left +
            cell.MainBorder.BorderThickness.Right +
            cell.MainBorder.Padding.Left +
            cell.MainBorder.Padding.Right +
            cell.AnswerRichTextBlock.Margin.Left +
            cell.AnswerRichTextBlock.Margin.Right +
            cell.AnswerRichTextBlock.Padding.Left +
            cell.AnswerRichTextBlock.Padding.Right;

        return Math.Max(0, cell.MainBorder.ActualWidth - horizontalPadding);
    }
    
    /// <summary>
    /// Normal and any unknown value map to the Unselected state. nameof supplies the state-name
    /// strings.
    /// </summary>
    private void UpdateVisualState()
    {
        // Force update to visual state based on current state
        switch (State)
        {
            case AnswerUIVisualState.Correct:
                VisualStateManager.GoToState(this, nameof(Correct), true);
                break;
            case AnswerUIVisualState.Incorrect:
                VisualStateManager.GoToState(this, nameof(Incorrect), true);
                break;
            case AnswerUIVisualState.Normal:
            default:
                VisualStateManager.GoToState(this, nameof(Unselected), true);
                break;
        }
    }
    
    /// <summary>
    /// A disabled cell raises nothing. Exceptions from CellTapped handlers are swallowed so they do
    /// not escape the pointer event.
    /// </summary>
    private void MainBorder_PointerPressed(object sender, PointerRoutedEventArgs e)
    {
        if (!IsEnabled) return;
        try
        {
            // Bubble an event to the parent control with the tap data
            CellTapped?.Invoke(this, e);
        }
        catch (Exception)
        {
            // Don't allow exceptions to propagate
        }
    }

    private void OnPointerPressed(object sender, PointerRoutedEventArgs e)
    {
        isPressing = true;
        // Pressed is a visual cue only; whether a tap happens is decided on release.
        VisualStateManager.GoToState(this, nameof(Pressed), true);
    }

    private void OnPointerReleased(object sender, PointerRoutedEventArgs e)
    {
        // The Normal state is restored before any check, so ignored releases still clear the
        // Pressed look.
        VisualStateManager.GoToState(this, nameof(Normal), true);
        if (!isPressing) return;
        isPressing = false;
        // IsEnabled is checked here and again inside the raising method.
        if (!IsEnabled) return;
        try
        {
            // The release's args are forwarded, so the tap event carries release data.
            MainBorder_PointerPressed(sender, e);
        }
        catch
        {
        }
    }

    private void OnPointerEntered(object sender, PointerRoutedEventArgs e)
    {
        // The state name is given as a literal string rather than through nameof.
        VisualStateManager.GoToState(this, "PointerOver", true);
    }

    private void OnPointerExited(object sender, PointerRoutedEventArgs e)
    {
        // Leaving the cell cancels the pending press, so a release outside it is not a tap.
        isPressing = false;
        VisualStateManager.GoToState(this, nameof(Normal), true);
    }

    private void OnPointerCanceled(object sender, PointerRoutedEventArgs e)
    {
        // A canceled pointer, for example one taken by another gesture, also abandons the press.
        isPressing = false;
        VisualStateManager.GoToState(this, nameof(Normal), true);
    }

}
