/*
 * Shows one reviewed test question and its correct answer as rich text inside a card, and raises
 * an event when the card is clicked and the question has an explanation. Setting TestQuestion
 * starts an asynchronous load that parses question and answer markup into the two RichTextBlocks,
 * falling back to plain text on errors. Most steps re-check the current question or its text after
 * awaiting, so a slow load cannot overwrite a newer question. Reading-comprehension questions are
 * rebuilt with their passage cut to about 210 characters before parsing. After content loads or
 * the card width changes, one queued dispatcher callback asks MarkupParser to fit inline content
 * to each block's width.
 */
using QuadeLia.Models;
using QuadeLia.Services;
using QuadeLia.Extensions.Math;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace QuadeLia.Views.Tests.TestReviewView.Cards
{
    public sealed partial class TestReviewQuestionCard : Microsoft.UI.Xaml.Controls.UserControl, INotifyPropertyChanged
    {
        private TestQuestion _testQuestion;
        public TestQuestion TestQuestion
        {
            get => _testQuestion;
            set
            {
                // Reloading happens only when a different instance is assigned. Assigning null
                // still raises PropertyChanged, but UpdateQuestionDisplay then returns early and
                // the previous content stays on screen.
                if (_testQuestion != value)
                {
                    _testQuestion = value;
                    OnPropertyChanged();
                    UpdateQuestionDisplay();
                }
            }
        }

        /// <summary>
        /// Set while a fit pass is queued, so repeated requests in the same dispatcher turn
        /// collapse into one pass.
        /// </summary>
        private bool _matrixFitPending;

        /// <summary>
        /// IsNullOrEmpty already covers the null case, so this is true only for a non-empty
        /// explanation.
        /// </summary>
        public bool IsExplanationAvailable => _testQuestion?.Explanation != null && !string.IsNullOrEmpty(_testQuestion.Explanation);
        public Visibility ExplanationVisibility => IsExplanationAvailable ? Visibility.Visible : Visibility.Collapsed;

        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler<TestQuestion> ExplanationRequested;

        public TestReviewQuestionCard()
        {
            InitializeComponent();
            // Bindings in the XAML resolve against the card itself, for example
            // ExplanationVisibility.
            DataContext = this;
            // Width changes re-run the matrix fit, filtered in OnCardSizeChanged.
            SizeChanged += OnCardSizeChanged;
        }

        /// <summary>
        /// Fire-and-forget from the setter. The question is captured locally, and after each await
        /// it is compared with _testQuestion. If another question was assigned meanwhile, the newer
        /// call owns the display and this one stops.
        /// </summary>
        private async void UpdateQuestionDisplay()
        {
            var question = _testQuestion;
            if (question == null)
                return;

            try
            {
                // Lock global text scale to 1.0 for review view
                FractionHelper.UpdateGlobalTextScaleFactor(1.0);

                await LoadQuestionTextWithMarkupAsync(question.QuestionText);
                if (question != _testQuestion) return;
                await LoadAnswerTextWithMarkupAsync(question.GetCorrectAnswerText());
                if (question != _testQuestion) return;

                // Bindings on the explanation button re-read these only after both loads complete.
                OnPropertyChanged(nameof(IsExplanationAvailable));
                OnPropertyChanged(nameof(ExplanationVisibility));
            }
            catch (Exception ex)
            {
                // Fallback display without markup on error
                if (question != _testQuestion) return;
                // These two fallback loads run back to back without a staleness check between
                // them.
                await LoadQuestionTextFallbackAsync(question.QuestionText);
                await LoadAnswerTextFallbackAsync(question.GetCorrectAnswerText());
            }
        }

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private async Task LoadQuestionTextWithMarkupAsync(string questionText)
        {
            try
            {
                // Empty or null text clears earlier content so no text from a previous question
                // remains.
                if (string.IsNullOrEmpty(questionText))
                {
                    QuestionRichTextBlock.Blocks.Clear();
                    return;
                }

                // Reading comprehension questions get a condensed passage preview
                if (IsReadingComprehensionQuestion(questionText))
                {
                    await LoadReadingComprehensionQuestionAsync(questionText);
                    return;
                }

                // Process images and validate before parsing
                var processedText = await ProcessAndValidateImagesAsync(questionText);

                // Fixed rendering: size 20, Times New Roman, scale 1.0.
                var parsed = await QuadeLia.Services.MarkupParser.ParseToRichTextBlockAsync(
                    processedText, 20, "Times New Roman", 1.0, null);

                // Staleness is judged by text, so a newer question with identical text still
                // accepts this result.
                if (questionText != _testQuestion?.QuestionText) return;
                QuestionRichTextBlock.Blocks.Clear();

                // Move blocks without re-creating elements
                while (parsed.Blocks.Count > 0)
                {
                    var block = parsed.Blocks[0];
                    parsed.Blocks.RemoveAt(0);
                    QuestionRichTextBlock.Blocks.Add(block);
                }

                // Only queues the fit. The width adjustment happens later on the dispatcher.
                FitMatricesToCardWidth();
            }
            catch (Exception ex)
            {
                // Fallback to plain text on error
                await LoadQuestionTextFallbackAsync(questionText);
            }
        }

        private async Task LoadAnswerTextWithMarkupAsync(string answerText)
        {
            try
            {
                if (string.IsNullOrEmpty(answerText))
                {
                    AnswerRichTextBlock.Blocks.Clear();
                    return;
                }

                // Process images and validate before parsing
                var processedText = await ProcessAndValidateImagesAsync(answerText);

                var parsed = await QuadeLia.Services.MarkupParser.ParseToRichTextBlockAsync(
                    processedText, 20, "Times New Roman", 1.0, null);

                // The answer text is recomputed from the current question and compared with the
                // text this load started with.
                if (answerText != _testQuestion?.GetCorrectAnswerText()) return;
                AnswerRichTextBlock.Blocks.Clear();

                // Move blocks without re-creating elements
                while (parsed.Blocks.Count > 0)
                {
                    var block = parsed.Blocks[0];
                    parsed.Blocks.RemoveAt(0);
                    AnswerRichTextBlock.Blocks.Add(block);
                }

                FitMatricesToCardWidth();
            }
            catch (Exception ex)
            {
                // Fallback to plain text on error
                await LoadAnswerTextFallbackAsync(answerText);
            }
        }

        /// <summary>
        /// Returns the text unchanged as a completed task.
        /// </summary>
        private async Task<string> ProcessAndValidateImagesAsync(string text)
        {
            // Images are passed through as-is
            return await Task.FromResult(text);
        }

        private void OnCardSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Only relayout when width actually changed meaningfully (0.5px threshold)
            if (e.NewSize.Width <= 0) return;
            // Example: going from 300 to 300.3 is ignored, while 300 to 301 triggers a refit. A
            // width of zero or less is skipped earlier, since there is nothing to fit to.
            if (Math.Abs(e.NewSize.Width - e.PreviousSize.Width) < 0.5) return;

            FitMatricesToCardWidth();
        }

        private void FitMatricesToCardWidth()
        {
            // Example: the question load, the answer load and a size change in one turn all call
            // this, but only the first enqueues a callback.
            if (_matrixFitPending) return;
            _matrixFitPending = true;

            DispatcherQueue.TryEnqueue(() =>
            {
                // The flag is cleared before adjusting, so any request made after this point
                // queues a fresh pass. Blocks with no ActualWidth yet are skipped.
                _matrixFitPending = false;
                if (QuestionRichTextBlock?.ActualWidth > 0)
                    MarkupParser.AdjustInlineContentToFitAvailableWidth(QuestionRichTextBlock, QuestionRichTextBlock.ActualWidth);
                if (AnswerRichTextBlock?.ActualWidth > 0)
                    MarkupParser.AdjustInlineContentToFitAvailableWidth(AnswerRichTextBlock, AnswerRichTextBlock.ActualWidth);
            });
        }

        /// <summary>
        /// Contains no await, so it completes synchronously. Null text shows as an empty run.
        /// </summary>
        private async Task LoadQuestionTextFallbackAsync(string questionText)
        {
            QuestionRichTextBlock.Blocks.Clear();
            var paragraph = new Microsoft.UI.Xaml.Documents.Paragraph();
            var run = new Microsoft.UI.Xaml.Documents.Run { Text = questionText ?? "" };
            paragraph.Inlines.Add(run);
            QuestionRichTextBlock.Blocks.Add(paragraph);
        }

        private async Task LoadAnswerTextFallbackAsync(string answerText)
        {
            AnswerRichTextBlock.Blocks.Clear();
            var paragraph = new Microsoft.UI.Xaml.Documents.Paragraph();
            var run = new Microsoft.UI.Xaml.Documents.Run { Text = answerText ?? "" };
            paragraph.Inlines.Add(run);
            AnswerRichTextBlock.Blocks.Add(paragraph);
        }

        /// <summary>
        /// All four tags must appear somewhere in the text. Their order is not checked.
        /// </summary>
        private bool IsReadingComprehensionQuestion(string questionText)
        {
            if (string.IsNullOrEmpty(questionText))
                return false;

            // Check for reading comprehension markup pattern
            return questionText.Contains("<center>**") &&
                   questionText.Contains("</center>") &&
                   questionText.Contains("<left>") &&
                   questionText.Contains("</left>");
        }

        /// <summary>
        /// Unlike the normal path, this does not queue a matrix fit itself. A later answer load or
        /// size change does.
        /// </summary>
        private async Task LoadReadingComprehensionQuestionAsync(string questionText)
        {
            try
            {
                // Parse the reading comprehension markup
                var (title, subtitle, passage) = ParseReadingComprehensionComponents(questionText);

                // Truncate passage to about 3 display lines
                var truncatedPassage = TruncatePassageToThreeLines(passage);

                // Rebuild the markup with title, subtitle and the shortened passage
                var readingComprehensionMarkup = $"<center>**{title}**</center>\n\n" +
                                               $"<center>**{subtitle}**</center>\n\n" +
                                               $"<left>{truncatedPassage}</left>";

                var processedText = await ProcessAndValidateImagesAsync(readingComprehensionMarkup);
                var parsed = await QuadeLia.Services.MarkupParser.ParseToRichTextBlockAsync(
                    processedText, 20, "Times New Roman", 1.0, null);

                if (questionText != _testQuestion?.QuestionText) return;
                QuestionRichTextBlock.Blocks.Clear();

                // Move blocks without re-creating elements
                while (parsed.Blocks.Count > 0)
                {
                    var block = parsed.Blocks[0];
                    parsed.Blocks.RemoveAt(0);
                    QuestionRichTextBlock.Blocks.Add(block);
                }
            }
            catch (Exception ex)
            {
                // Fallback to plain text on error
                await LoadQuestionTextFallbackAsync(questionText);
            }
        }

        private (string title, string subtitle, string passage) ParseReadingComprehensionComponents(string questionText)
        {
            try
            {
                // Parse the markup pattern:
                // <center>**Title**</center>\n\n<center>**Subtitle**</center>\n\n<left>Passage</left>

                var titleMatch = System.Text.RegularExpressions.Regex.Match(questionText, @"<center>\*\*(.*?)\*\*</center>", System.Text.RegularExpressions.RegexOptions.Singleline);
                // The first match is the same as titleMatch. The second match, if present, becomes
                // the subtitle. The lazy pattern with Singleline stops at the first closing tag
                // even across newlines.
                var allCenterMatches = System.Text.RegularExpressions.Regex.Matches(questionText, @"<center>\*\*(.*?)\*\*</center>", System.Text.RegularExpressions.RegexOptions.Singleline);
                var leftMatch = System.Text.RegularExpressions.Regex.Match(questionText, @"<left>(.*?)</left>", System.Text.RegularExpressions.RegexOptions.Singleline);

                // Example: two centered items "A" and "B" give title A and subtitle B. One item
                // gives A for both. None gives "Reading Passage" and "Question".
                string title = titleMatch.Success ? titleMatch.Groups[1].Value.Trim() : "Reading Passage";
                string subtitle = allCenterMatches.Count > 1 ? allCenterMatches[1].Groups[1].Value.Trim() :
                                 allCenterMatches.Count > 0 ? allCenterMatches[0].Groups[1].Value.Trim() : "Question";
                string passage = leftMatch.Success ? leftMatch.Groups[1].Value.Trim() : "";

                return (title, subtitle, passage);
            }
            catch (Exception)
            {
                // On any regex failure the whole original text is used as the passage with default
                // headings.
                return ("Reading Passage", "Question", questionText);
            }
        }

        private string TruncatePassageToThreeLines(string passage)
        {
            if (string.IsNullOrEmpty(passage)) return "";
            // Collapse all whitespace/newlines into single spaces — passage is continuous text, not line-structured
            var normalized = System.Text.RegularExpressions.Regex.Replace(passage.Trim(), @"\s+", " ");
            // Example: a 250-character passage is cut to 210 characters. If the last space in that
            // cut is at index 190 (above 168, which is 80 percent), the cut becomes 190
            // characters. If it is at 150, all 210 characters stay, possibly mid-word. "..." is
            // then appended.
            const int maxChars = 210; // ~3 lines at 70 chars/line
            if (normalized.Length <= maxChars)
                return normalized;
            var truncated = normalized.Substring(0, maxChars);
            var lastSpace = truncated.LastIndexOf(' ');
            if (lastSpace > maxChars * 0.8)
                truncated = truncated.Substring(0, lastSpace);
            return truncated.TrimEnd() + "...";
        }

        private void CardButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Clicks on cards without a non-empty explanation are ignored.
                if (_testQuestion != null && IsExplanationAvailable)
                {
                    // Any exception thrown by a subscriber is caught below and not passed on.
                    ExplanationRequested?.Invoke(this, _testQuestion);
                }
            }
            catch (Exception ex)
            {
                // Silently handle click errors
            }
        }
    }
}
