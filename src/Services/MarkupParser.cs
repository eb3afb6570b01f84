/*
 * Turns a small text markup into a WinUI RichTextBlock. It handles blank-line paragraphs,
 * alignment tags, bold, italic, sup, sub, size and colour spans, fractions, simple math, matrix
 * references and images with captions. ParseToRichTextBlock normalizes newlines and lets
 * MatrixV1Contract.PrepareForRendering turn matrices into numbered [matrixV1Ref:n] markers.
 * ParseMarkup then builds each Paragraph: paragraphs with markers go through a recursive
 * style-wrapper walk, and all others go through one regex tokenizer. Image names resolve through a
 * locked URI cache and a search of downloaded and bundled asset folders, and encrypted files are
 * decrypted into a shared ImageSource cache. Image widths come from a cached window-based content
 * width or a per-call override, and public helpers later refit images and matrices to a new width
 * or strip markup to plain text.
 */
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Windows.UI.Text;
using QuadeLia;
using QuadeLia.Models;
using QuadeLia.Extensions.Math;

namespace QuadeLia.Services
{
    /// <summary>
    /// Every member is static, so the URI cache, the image cache, the cached content width and the
    /// width override are shared by all callers in the process.
    /// </summary>
    public static class MarkupParser
    {
        /// <summary>
        /// Unscaled first-line indent for paragraphs that start with a tab. ParseMarkup multiplies
        /// it by textScaleFactor, so a factor of 1.5 gives an indent of 30.
        /// </summary>
        public const double FirstLineTabIndent = 20;

        #region Missing Image Tracking
        
        // Track which images have been reported as missing to avoid spam
        private static readonly HashSet<string> _reportedMissingImages = new HashSet<string>();

        // Cache for image URI resolution to avoid repeated file system lookups
        private static readonly Dictionary<string, string> _imageUriCache = new Dictionary<string, string>();
        /// <summary>
        /// Taken around every read and write of _imageUriCache, which is a plain Dictionary.
        /// FindImageUri also runs from Task.Run threads during preloading.
        /// </summary>
        private static readonly object _imageUriCacheLock = new object();
        private static readonly ConcurrentDictionary<string, ImageSource> _imageSourceCache = new ConcurrentDictionary<string, ImageSource>();
        /// <summary>
        /// Marks a resolved image URI as an encrypted asset instead of a file path.
        /// FindImageUriFromFileSystem builds such URIs, and the image code strips the prefix to get
        /// the path SecureContentManager expects.
        /// </summary>
        private const string EncryptedImageUriPrefix = "encrypted://";
        #endregion
        
        #region Cached Layout Properties
        
        
        // Cached content width to avoid repeated calculations
        private static double? _cachedContentWidth = null;
        /// <summary>
        /// Set by ParseToRichTextBlock for one synchronous parse and reset in its finally block.
        /// While it is positive, it caps image MaxWidth and fits matrix controls as they are
        /// created.
        /// </summary>
        private static double? _availableImageWidthOverride;
        /// <summary>
        /// Stored in Image.Tag. A later refit can then rebuild the width from the markup ratio
        /// instead of from the current width, which may already have been shrunk.
        /// </summary>
        private sealed class ImageSizingMetadata
        {
            public double WidthRatio { get; set; }
        }

        /// <summary>
        /// Immutable formatting passed down through nested style wrappers around matrix references.
        /// A null member means the run or control keeps whatever value it would otherwise have.
        /// </summary>
        private sealed class MatrixInlineFormatting
        {
            public FontWeight? FontWeight { get; init; }
            public FontStyle? FontStyle { get; init; }
            public SolidColorBrush Foreground { get; init; }

            /// <summary>
            /// Returns a copy in which only the non-null arguments replace current values, so bold
            /// inside a colour wrapper keeps the colour. A null argument cannot clear an inherited
            /// value.
            /// </summary>
            public MatrixInlineFormatting With(
                FontWeight? fontWeight = null,
                FontStyle? fontStyle = null,
                SolidColorBrush foreground = null)
            {
                return new MatrixInlineFormatting
                {
                    FontWeight = fontWeight ?? FontWeight,
                    FontStyle = fontStyle ?? FontStyle,
                    Foreground = foreground ?? Foreground
                };
            }
        }

        /// <summary>
        /// Span of one wrapper in the full text. Start is the first character of the opening tag or
        /// delimiter, InnerStart and InnerLength give the enclosed content, and End is the index
        /// just past the closer. Kind is size, color, sup, sub, bold or italic. Value holds the
        /// captured size or hex colour and is empty otherwise.
        /// </summary>
        private sealed class MatrixStyleWrapper
        {
            public int Start { get; init; }
            public int InnerStart { get; init; }
            public int InnerLength { get; init; }
            public int End { get; init; }
            public string Kind { get; init; }
            public string Value { get; init; }
        }

        /// <summary>
        /// Size and vertical-shift rules for superscript and subscript text. Both are drawn as
        /// TextBlocks moved by a TranslateTransform instead of with font variants.
        /// </summary>
        private static class ScriptDisplayConstants
        {
            private const double ReferenceBaseSize = 21.0;
            private const double SuperscriptBaseMultiplier = 0.12;
            private const double SuperscriptExponentialCoefficient = 0.15;
            private const double SuperscriptExponentialPower = 1.3;
            private const int MinimumSuperscriptOffset = 3;
            private const double SubscriptBaseMultiplier = 0.14;
            private const double SubscriptExponentialCoefficient = 0.16;
            private const double SubscriptExponentialPower = 1.25;
            private const int MinimumSubscriptDepth = 3;
            private const double ScriptSizeRatio = 0.71;
            private const double MinimumScriptSize = 8.0;
            private const double MaximumScriptSize = 45.0;

            /// <summary>
            /// A script is 71% of the base size, clamped to 8..45. For example, base 18 gives
            /// 12.78, base 10 gives 7.1 raised to 8, and base 70 gives 49.7 cut to 45.
            /// </summary>
            public static double BoundedScriptSize(double baseSize)
            {
                return Math.Min(Math.Max(baseSize * ScriptSizeRatio, MinimumScriptSize), MaximumScriptSize);
            }

            /// <summary>
            /// Inverts only the 0.71 ratio, not the clamp. A script size of 12.78 maps back to 18,
            /// but a size pinned at 8 or 45 maps to a base that differs from the real one.
            /// </summary>
            public static double EstimateBaseSizeFromScriptSize(double scriptSize)
            {
                return scriptSize / ScriptSizeRatio;
            }

            /// <summary>
            /// The shift grows faster than linearly with size. At base 21 the normalized value is
            /// 1, so the shift is 21 × (0.12 + 0.15) = 5.67. At base 18 it is about 18 × (0.12 +
            /// 0.15 × 0.857^1.3) ≈ 4.37. It is never below 3.
            /// </summary>
            public static double CalculateSuperscriptOffset(double baseFontSize)
            {
                double normalized = baseFontSize / ReferenceBaseSize;
                double exponentialComponent = SuperscriptExponentialCoefficient * Math.Pow(normalized, SuperscriptExponentialPower);
                double offset = baseFontSize * (SuperscriptBaseMultiplier + exponentialComponent);
                return Math.Max(MinimumSuperscriptOffset, offset);
            }

            /// <summary>
            /// Same shape as the superscript rule with slightly larger factors. At base 21 the
            /// depth is 21 × (0.14 + 0.16) = 6.3, with a floor of 3.
            /// </summary>
            public static double CalculateSubscriptDepth(double baseFontSize)
            {
                double normalized = baseFontSize / ReferenceBaseSize;
                double exponentialComponent = SubscriptExponentialCoefficient * Math.Pow(normalized, SubscriptExponentialPower);
                double depth = baseFontSize * (SubscriptBaseMultiplier + exponentialComponent);
                return Math.Max(MinimumSubscriptDepth, depth);
            }
        }

        /// <summary>
        /// Set as the Tag of each script TextBlock, so TryUpdateScriptInlineScale can tell
        /// superscripts from subscripts after creation and pick the shift direction.
        /// </summary>
        private sealed class ScriptInlineMetadata
        {
            public FontVariants Variant { get; set; }
        }
        #endregion
        
        /// <summary>
        /// Clears both the name-to-URI cache and the decoded encrypted images. The missing-image
        /// report set and the cached content width are left as they are. Bitmaps already placed in
        /// controls keep showing.
        /// </summary>
        public static void ClearImageCache()
        {
            lock (_imageUriCacheLock)
            {
                _imageUriCache.Clear();
            }
            _imageSourceCache.Clear();
        }
        
        /// <summary>
        /// CRLF is replaced before lone CR; the other order would turn one CRLF into two newlines.
        /// The same folding is applied to the literal two-character escapes, so later code only has
        /// to look for \n and its escaped form.
        /// </summary>
        private static string NormalizeNewlines(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            
            return text
                .Replace("\r\n", "\n")
                .Replace("\r", "\n")
                .Replace("\\r\\n", "\\n")
                .Replace("\\r", "\\n");
        }
        
        /// <summary>
        /// Only a positive availableImageWidth sets the override. Null or a non-positive value
        /// falls back to the cached window-based width. The block's font size is base × scale, and
        /// runs set their own sizes on top of that.
        /// </summary>
        public static RichTextBlock ParseToRichTextBlock(string markupText, double baseFontSize = 18, string fontFamily = "Segoe UI Variable Text", double textScaleFactor = 1.0, double? availableImageWidth = null)
        {
            _availableImageWidthOverride = availableImageWidth is > 0 ? availableImageWidth : null;
            // The finally block clears the static override even when parsing throws, so one call's
            // width cannot carry into the next parse.
            try
        {
            // Text is selectable and the theme is forced to Light whatever the app theme is, so
            // inherited brushes resolve against light resources.
            var richTextBlock = new RichTextBlock
            {
                FontFamily = new FontFamily(fontFamily),
                FontSize = baseFontSize * textScaleFactor,
                TextWrapping = TextWrapping.Wrap,
                IsTextSelectionEnabled = true,
                RequestedTheme = ElementTheme.Light
            };
            
            // Empty or null markup returns the styled, empty block rather than null, so callers
            // can always add the result to a tree.
            if (string.IsNullOrEmpty(markupText))
                return richTextBlock;
            
            // Escaped newlines are resolved before the matrix contract sees the text. The
            // preparation's Text holds [matrixV1Ref:n] markers, and its Values map is what every
            // marker is looked up in later.
            var matrixPreparation = MatrixV1Contract.PrepareForRendering(PreprocessEscapedNewlines(markupText));
            var paragraphs = ParseMarkup(matrixPreparation.Text, baseFontSize, textScaleFactor, matrixPreparation);
            foreach (var paragraph in paragraphs)
            {
                // Each Paragraph already carries its alignment, indent and margins from
                // ParseMarkup; they are only added here.
                richTextBlock.Blocks.Add(paragraph);
            }
            
            return richTextBlock;
            }
            finally
            {
                _availableImageWidthOverride = null;
            }
        }

        /// <summary>
        /// Decrypts every encrypted image the markup names before the synchronous parse, so those
        /// images arrive with their pixels set instead of as deferred bitmaps. ConfigureAwait(true)
        /// resumes on the calling context, which the following parse needs because it creates XAML
        /// objects.
        /// </summary>
        public static async System.Threading.Tasks.Task<RichTextBlock> ParseToRichTextBlockAsync(
            string markupText,
            double baseFontSize = 18,
            string fontFamily = "Segoe UI Variable Text",
            double textScaleFactor = 1.0,
            double? availableImageWidth = null)
        {
            await PreloadEncryptedImageSourcesForMarkupAsync(markupText).ConfigureAwait(true);
            return ParseToRichTextBlock(markupText, baseFontSize, fontFamily, textScaleFactor, availableImageWidth);
        }

        /// <summary>
        /// Uses the same name capture as the tokenizer, so the names it preloads are exactly the
        /// ones the parse will ask for. Names that resolve to plain files are skipped. Paths
        /// already in the cache are not decrypted again, and loads run one after another.
        /// </summary>
        private static async System.Threading.Tasks.Task PreloadEncryptedImageSourcesForMarkupAsync(string markupText)
        {
            if (string.IsNullOrEmpty(markupText))
            {
                return;
            }

            // Only the '[image:' prefix and the name are required, so a tag with no closing
            // bracket still triggers a preload.
            var matches = Regex.Matches(markupText, @"\[image:([^,\]]+)");
            foreach (Match match in matches)
            {
                var rawImageName = match.Groups[1].Value.Trim();
                // Going through FindImageUri fills the shared URI cache, so the parse that follows
                // skips the file-system search for the same names.
                var uri = FindImageUri(rawImageName);
                if (!IsEncryptedImageUri(uri))
                {
                    continue;
                }

                var logicalPath = ExtractEncryptedLogicalPath(uri);
                // A bare prefix with no path, or a path already decoded or deferred, is skipped.
                if (string.IsNullOrWhiteSpace(logicalPath) || _imageSourceCache.ContainsKey(logicalPath))
                {
                    continue;
                }

                var imageSource = await LoadEncryptedImageSourceAsync(logicalPath).ConfigureAwait(true);
                if (imageSource != null)
                {
                    // Assigning through the indexer replaces any deferred bitmap another parse
                    // inserted meanwhile; controls already holding that bitmap keep it.
                    _imageSourceCache[logicalPath] = imageSource;
                }
            }
        }

        /// <summary>
        /// Returns null for an empty payload, an unrecognized header, a decode error or a decode
        /// that takes longer than 5 seconds. The preload then stores nothing, and the synchronous
        /// path makes its own attempt.
        /// </summary>
        private static async System.Threading.Tasks.Task<ImageSource> LoadEncryptedImageSourceAsync(string logicalPath)
        {
            try
            {
                var decryptedBytes = await SecureContentManager.DecryptBytesAsync(logicalPath).ConfigureAwait(true);
                if (decryptedBytes == null || decryptedBytes.Length == 0)
                {
                    return null;
                }

                // Two leading bytes are compared for the first two formats, plus two bytes at
                // offset 8 for the third. Each length guard keeps the indexes it reads inside the
                // array.
                var isPng = decryptedBytes.Length >= 8 &&
                            decryptedBytes[0] == 0x89 &&
                            decryptedBytes[1] == 0x50;
                var isJpeg = decryptedBytes.Length >= 3 &&
                             decryptedBytes[0] == 0xFF &&
                             decryptedBytes[1] == 0xD8;
                var isWebp = decryptedBytes.Length >= 12 &&
                             decryptedBytes[0] == 0x52 &&
                             decryptedBytes[1] == 0x49 &&
                             decryptedBytes[8] == 0x57 &&
                             decryptedBytes[9] == 0x45;
                if (!isPng && !isJpeg && !isWebp)
                {
                    return null;
                }

                // The bytes are copied into an in-memory stream and rewound to 0. Without the
                // rewind, SetSourceAsync would start at the position WriteAsync left at the end.
                using var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
                await stream.WriteAsync(decryptedBytes.AsBuffer()).AsTask().ConfigureAwait(true);
                stream.Seek(0);

                var imageBitmap = new BitmapImage();
                // The token only cancels the awaited task. A decode that hangs ends in
                // OperationCanceledException, which is caught below and turned into null.
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                await imageBitmap.SetSourceAsync(stream).AsTask(timeout.Token).ConfigureAwait(true);
                return imageBitmap;
            }
            catch (OperationCanceledException)
            {
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Splits each &lt;left&gt;, &lt;center&gt; or &lt;right&gt; block that contains blank
        /// lines into one block per paragraph, so the later split on \n\n leaves each paragraph
        /// with its own alignment tag. For example, '&lt;center&gt;A\n\nB&lt;/center&gt;' becomes
        /// '&lt;center&gt;A&lt;/center&gt;\n\n&lt;center&gt;B&lt;/center&gt;'. Remaining literal \n
        /// escapes become real newlines at the end.
        /// </summary>
        internal static string PreprocessEscapedNewlines(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;
            
            // Normalizing first means CR variants never reach the double-newline checks below.
            string processed = NormalizeNewlines(text);
            
            // Find alignment tags and check if their content needs processing
            var alignmentTags = new[] { "left", "center", "right" };
            
            foreach (var tag in alignmentTags)
            {
                var pattern = $@"<{tag}>(.*?)</{tag}>";
                // Lazy and Singleline, so the content can span lines and each opener pairs with
                // the next closer of the same name. Case is ignored.
                var regex = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
                var matches = regex.Matches(processed);
                
                // Process from end to beginning to avoid offset issues
                for (int i = matches.Count - 1; i >= 0; i--)
                {
                    var match = matches[i];
                    int startIndex = match.Index;
                    int matchLength = match.Length;
                    string tagContent = match.Groups[1].Value;
                    
                    // Check for both real and escaped double newlines, use the one that exists
                    List<string> paragraphs;
                    // Both checks look at the original content. When both forms are present, the
                    // branch below converts every escape, single ones included, before splitting.
                    bool hasRealDouble = tagContent.Contains("\n\n");
                    bool hasEscapedDouble = tagContent.Contains("\\n\\n");
                    
                    if (hasRealDouble && hasEscapedDouble)
                    {
                        // Both formats exist - this is probably a mixed string from Firebase
                        // First convert escaped to real, then split by real double newlines
                        var normalizedContent = tagContent.Replace("\\n", "\n");
                        var splitResult = normalizedContent.Split(new string[] { "\n\n" }, StringSplitOptions.None).ToList();
                        
                        paragraphs = splitResult;
                    }
                    else if (hasRealDouble)
                    {
                        // Only one form is present, so the split uses that form; single escapes
                        // left inside a piece are converted after trimming.
                        paragraphs = tagContent.Split(new string[] { "\n\n" }, StringSplitOptions.None).ToList();
                    }
                    else if (hasEscapedDouble)
                    {
                        paragraphs = tagContent.Split(new string[] { "\\n\\n" }, StringSplitOptions.None).ToList();
                    }
                    else
                    {
                        // No double newlines found, treat as single paragraph
                        paragraphs = new List<string> { tagContent };
                    }
                    
                    // Each piece is trimmed, and empty or whitespace-only pieces are dropped.
                    // '<left>A\n\n\n\nB</left>' therefore still yields exactly two blocks.
                    if (paragraphs.Count > 1)
                    {
                        // Clean up paragraphs - merge any empty ones
                        var cleanedParagraphs = paragraphs.Select(p => p.Trim())
                                                          .Where(p => !string.IsNullOrEmpty(p))
                                                          .Select(p => p.Replace("\\n", "\n")) // Normalize any remaining escaped newlines
                                                          .ToList();
                        
                        // Blocks are rejoined with a real blank line, which is exactly the
                        // separator ParseMarkup splits on.
                        string newAlignmentBlocks = string.Join("\n\n", 
                            cleanedParagraphs.Select(p => $"<{tag}>{p}</{tag}>"));
                        
                        // Splicing by this match's Index and Length stays valid because matches to
                        // the right were already rewritten and matches to the left have not moved.
                        processed = processed.Substring(0, startIndex) + newAlignmentBlocks + 
                                   processed.Substring(startIndex + matchLength);
                    }
                    else
                    {
                        // Single paragraph, just normalize newlines inside
                        string normalized = tagContent.Replace("\\n", "\n");
                        // Rewrites only when an escape was present, so untouched blocks keep their
                        // exact text.
                        if (normalized != tagContent)
                        {
                            string newAlignmentBlock = $"<{tag}>{normalized}</{tag}>";
                            processed = processed.Substring(0, startIndex) + newAlignmentBlock + 
                                       processed.Substring(startIndex + matchLength);
                        }
                    }
                }
            }
            
            // Handle any remaining escaped newlines outside of alignment tags
            if (processed.Contains("\\n"))
            {
                // Escapes outside alignment blocks become real newlines too. Inside a paragraph,
                // AddRunToParagraph later turns them into LineBreaks.
                processed = processed.Replace("\\n", "\n");
            }
            
            return processed;
        }
        
        /// <summary>
        /// Paragraph boundaries are exactly "\n\n", so three newlines in a row leave a paragraph
        /// whose text starts with \n. Each paragraph gets its alignment from tags, an optional
        /// first-line indent, content from either the matrix walk or the tokenizer, and then
        /// margins. Image paragraphs also raise the previous paragraph's bottom margin so images
        /// have space on both sides.
        /// </summary>
        private static List<Paragraph> ParseMarkup(string text, double baseFontSize, double textScaleFactor, MatrixV1RenderingPreparation matrixPreparation)
        {
            var paragraphs = new List<Paragraph>();
            
            // Pre-process image tags to merge separate caption lines into the image tag
            text = MergeImageCaptions(text);
            // Runs after caption merging, so an image with a merged caption is already one
            // standalone tag line when blank lines are added around it.
            text = NormalizeStandaloneImageParagraphs(text);
            
            // StringSplitOptions.None keeps empty pieces; the whitespace check below skips them.
            var paragraphTexts = text.Split(new string[] { "\n\n" }, StringSplitOptions.None);
            
            foreach (var paragraphText in paragraphTexts)
            {
                if (string.IsNullOrWhiteSpace(paragraphText))
                    continue;
                
                var paragraph = new Paragraph();
                // Alignment is read before the tags are stripped. When several tag kinds appear,
                // center wins over right, and right over left.
                var textAlignment = GetTextAlignment(paragraphText);
                paragraph.TextAlignment = textAlignment;
                
                // Check for tab indentation: tab at start triggers paragraph indentation
                string processedText = StripAlignmentTags(paragraphText);
                // The tab may follow leading whitespace and an opening ** or _, so '**\tTitle**'
                // still counts. The replacement below keeps those markers so the bold or italic
                // span still closes.
                if (Regex.IsMatch(processedText, @"^\s*(\*\*|_)?\t"))
                {
                    // Add indent for first line only (tab visible in original text)
                    // Use slightly larger indent to make structure more visible
                    paragraph.TextIndent = FirstLineTabIndent * textScaleFactor;
                    // Remove the tab character but preserve any leading style markers
                    processedText = Regex.Replace(processedText, @"^(\s*)(\*\*|_)?\t", "$1$2");
                }
                
                // A paragraph with any matrix marker is built entirely by the matrix-aware walk.
                // It skips the image layout branches below and always gets the half-line bottom
                // margin.
                if (TryPopulateMatrixV1Paragraph(
                        paragraph,
                        processedText.Trim(),
                        baseFontSize,
                        textScaleFactor,
                        textAlignment,
                        matrixPreparation))
                {
                    paragraph.Margin = new Thickness(0, 0, 0, baseFontSize * textScaleFactor * 0.5);
                    paragraphs.Add(paragraph);
                    continue;
                }

                // runs holds text, images holds bare Image elements without captions, and
                // inlineElements holds fractions, math, matrices, captioned image stacks and
                // 'Missing Image' placeholders.
                var (runs, images, inlineElements) = ParseTextRunsImagesAndMath(processedText.Trim(), baseFontSize, textScaleFactor, textAlignment, matrixPreparation);
                // Captioned stacks and placeholders sit in inlineElements, so
                // IsImageRelatedElement is needed for them to get image spacing too.
                var hasImages = images.Count > 0 || inlineElements.Any(IsImageRelatedElement);
                var hasText = runs.Any(run => !string.IsNullOrWhiteSpace(run.Text));

                // Text and bare images together: all runs come first, then each image on its own
                // line inside a stretching Grid, then the remaining inline elements. The source
                // order of text and images is not kept.
                if (images.Count > 0 && hasText)
                {
                    foreach (var run in runs)
                    {
                        AddRunToParagraph(paragraph, run);
                    }

                    foreach (var image in images)
                    {
                        // Avoids a double break when the text already ended with a newline that
                        // AddRunToParagraph turned into a LineBreak.
                        if (paragraph.Inlines.Count > 0 && !(paragraph.Inlines[paragraph.Inlines.Count - 1] is LineBreak))
                        {
                            paragraph.Inlines.Add(new LineBreak());
                        }

                        // The Grid stretches across the line, and the image's own
                        // HorizontalAlignment places it left, right or centered inside it.
                        var imageContainerGrid = new Grid
                        {
                            HorizontalAlignment = HorizontalAlignment.Stretch
                        };
                        imageContainerGrid.Children.Add(image);

                        paragraph.Inlines.Add(new InlineUIContainer { Child = imageContainerGrid });
                    }

                    foreach (var element in inlineElements)
                    {
                        paragraph.Inlines.Add(new InlineUIContainer { Child = element });
                    }
                }
                else if (images.Count > 0)
                {
                    // Bare images without text: only the first image is placed. The paragraph
                    // alignment follows that image's HorizontalAlignment, which GetImageAlignment
                    // set from tags, so an unmarked image is centered.
                    var imageContainerGrid = new Grid();
                    var imageToPlace = images[0];
                    paragraph.TextAlignment = imageToPlace.HorizontalAlignment switch
                    {
                        HorizontalAlignment.Left => TextAlignment.Left,
                        HorizontalAlignment.Right => TextAlignment.Right,
                        HorizontalAlignment.Center => TextAlignment.Center,
                        _ => TextAlignment.Center
                    };
                    imageContainerGrid.HorizontalAlignment = HorizontalAlignment.Stretch;
                    imageContainerGrid.Children.Add(imageToPlace);

                    var inlineImageContainer = new InlineUIContainer { Child = imageContainerGrid };
                    paragraph.Inlines.Add(inlineImageContainer);
                }
                else if (inlineElements.Count > 0)
                {
                    // Inline elements are added before the text here, whatever their order in the
                    // source. A paragraph that holds only such elements, such as a lone fraction
                    // or captioned image, is centered below.
                    foreach (var element in inlineElements)
                    {
                        var container = new InlineUIContainer { Child = element };
                        paragraph.Inlines.Add(container);
                    }

                    foreach (var run in runs)
                    {
                        AddRunToParagraph(paragraph, run);
                    }

                    if (runs == null || runs.Count == 0)
                    {
                        paragraph.TextAlignment = TextAlignment.Center;
                    }
                }
                else
                {
                    foreach (var run in runs)
                    {
                        AddRunToParagraph(paragraph, run);
                    }
                }

                // Text-only paragraphs get half a scaled line below them; for example, 18 × 1.0 ×
                // 0.5 = 9.
                double marginAfterText = baseFontSize * textScaleFactor * 0.5;
                // Image paragraphs get one full scaled size above and below, 18 at scale 1. The
                // previous paragraph's bottom margin is raised to at least that much but never
                // lowered.
                if (hasImages)
                {
                    double imageMargin = baseFontSize * textScaleFactor * 1.0;
                    double betweenElementsMargin = baseFontSize * textScaleFactor * 1.0;

                    if (paragraphs.Count > 0)
                    {
                        var lastParagraph = paragraphs[paragraphs.Count - 1];
                        lastParagraph.Margin = new Thickness(
                            lastParagraph.Margin.Left,
                            lastParagraph.Margin.Top,
                            lastParagraph.Margin.Right,
                            Math.Max(lastParagraph.Margin.Bottom, imageMargin)
                        );
                    }

                    paragraph.Margin = new Thickness(0, imageMargin, 0, betweenElementsMargin);
                }
                else
                {
                    paragraph.Margin = new Thickness(0, 0, 0, marginAfterText);
                }

                paragraphs.Add(paragraph);
            }
            
            return paragraphs;
        }

        /// <summary>
        /// Returns false and leaves the paragraph untouched when no [matrixV1Ref:n] marker is
        /// present. Otherwise it starts the walk with empty formatting, so only the wrappers found
        /// in the text add weight, style or colour.
        /// </summary>
        private static bool TryPopulateMatrixV1Paragraph(
            Paragraph paragraph,
            string text,
            double baseFontSize,
            double textScaleFactor,
            TextAlignment alignment,
            MatrixV1RenderingPreparation matrixPreparation)
        {
            var matrixRefs = Regex.Matches(text, @"\[matrixV1Ref:([0-9]+)\]", RegexOptions.CultureInvariant);
            if (matrixRefs.Count == 0)
            {
                return false;
            }

            AppendMatrixAwareContent(
                paragraph,
                text,
                baseFontSize,
                textScaleFactor,
                alignment,
                matrixPreparation,
                new MatrixInlineFormatting());

            return true;
        }

        /// <summary>
        /// Walks the text from left to right. At each step it finds the next matrix marker and the
        /// next wrapper that encloses a marker; if the wrapper starts first it wins, and text
        /// before it goes through AddNonMatrixSegment. A wrapper recurses on its inner text with
        /// adjusted size or formatting and then resumes after its closer. A marker becomes a
        /// MatrixControl or the unavailable fallback.
        /// </summary>
        private static void AppendMatrixAwareContent(
            Paragraph paragraph,
            string text,
            double baseFontSize,
            double textScaleFactor,
            TextAlignment alignment,
            MatrixV1RenderingPreparation matrixPreparation,
            MatrixInlineFormatting formatting)
        {
            var searchIndex = 0;
            while (searchIndex < text.Length)
            {
                // Searching a substring makes Index relative to searchIndex, hence the addition
                // below. The 1-second timeout bounds the regex on very long inputs.
                var matrixMatch = Regex.Match(
                    text.Substring(searchIndex),
                    @"\[matrixV1Ref:([0-9]+)\]",
                    RegexOptions.CultureInvariant,
                    TimeSpan.FromSeconds(1));

                var matrixStart = matrixMatch.Success ? searchIndex + matrixMatch.Index : int.MaxValue;
                var styleWrapper = FindNextMatrixStyleWrapper(text, searchIndex);
                // Every candidate wrapper contains a marker, so a wrapper starting before the next
                // marker encloses it. '**[matrixV1Ref:0]**' is therefore rendered bold rather than
                // as a bare matrix.
                if (styleWrapper != null && styleWrapper.Start <= matrixStart)
                {
                    if (styleWrapper.Start > searchIndex)
                    {
                        AddNonMatrixSegment(
                            paragraph,
                            text.Substring(searchIndex, styleWrapper.Start - searchIndex),
                            baseFontSize,
                            textScaleFactor,
                            alignment,
                            matrixPreparation,
                            formatting);
                    }

                    var nestedFontSize = baseFontSize;
                    var nestedFormatting = formatting;
                    // A size wrapper replaces the base size with the parsed value as an unscaled
                    // number; textScaleFactor is still applied to everything inside. An unparsable
                    // size leaves size and formatting unchanged.
                    if (styleWrapper.Kind == "size" &&
                        double.TryParse(styleWrapper.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedSize))
                    {
                        nestedFontSize = parsedSize;
                    }
                    else if (styleWrapper.Kind == "color")
                    {
                        var parsedColor = ParseHexColor(styleWrapper.Value);
                        if (parsedColor.HasValue)
                        {
                            // A colour that fails ParseHexColor is ignored, and the content keeps
                            // the inherited foreground.
                            nestedFormatting = nestedFormatting.With(foreground: new SolidColorBrush(parsedColor.Value));
                        }
                    }
                    else if (styleWrapper.Kind == "bold")
                    {
                        // Weight 700 matches the bold weight used by the tokenizer, so bold text
                        // around and inside a matrix looks the same.
                        nestedFormatting = nestedFormatting.With(fontWeight: new FontWeight { Weight = 700 });
                    }
                    else if (styleWrapper.Kind == "italic")
                    {
                        nestedFormatting = nestedFormatting.With(fontStyle: Windows.UI.Text.FontStyle.Italic);
                    }
                    else if (styleWrapper.Kind is "sup" or "sub")
                    {
                        // A sup or sub wrapper only shrinks the size of its content; no script
                        // variant or shift is applied here. Dividing by the scale undoes the
                        // factor that later code multiplies back in. For base 18 at scale 1.5,
                        // BoundedScriptSize(27) is 19.17, divided by 1.5 gives 12.78, and the
                        // content then renders at 19.17. The 0.01 floor prevents division by zero.
                        nestedFontSize = ScriptDisplayConstants.BoundedScriptSize(baseFontSize * textScaleFactor) / Math.Max(textScaleFactor, 0.01);
                    }

                    AppendMatrixAwareContent(
                        paragraph,
                        text.Substring(styleWrapper.InnerStart, styleWrapper.InnerLength),
                        nestedFontSize,
                        textScaleFactor,
                        alignment,
                        matrixPreparation,
                        nestedFormatting);

                    // Resume just past the closer, because the wrapper's content has already been
                    // emitted by the recursive call.
                    searchIndex = styleWrapper.End;
                    continue;
                }

                // No marker is left, so the rest of the text is emitted as one ordinary segment
                // and the walk ends.
                if (!matrixMatch.Success || matrixStart == int.MaxValue)
                {
                    AddNonMatrixSegment(paragraph, text.Substring(searchIndex), baseFontSize, textScaleFactor, alignment, matrixPreparation, formatting);
                    return;
                }

                if (matrixStart > searchIndex)
                {
                    // Plain text before the marker keeps the wrapper formatting inherited at this
                    // level.
                    AddNonMatrixSegment(paragraph, text.Substring(searchIndex, matrixStart - searchIndex), baseFontSize, textScaleFactor, alignment, matrixPreparation, formatting);
                }

                var matrixFrameworkElement = false;
                FrameworkElement matrixElement;
                // A marker whose number does not parse or is absent from Values renders the
                // unavailable fallback instead of throwing.
                if (int.TryParse(matrixMatch.Groups[1].Value, out var matrixIndex) &&
                    matrixPreparation.Values.TryGetValue(matrixIndex, out var matrixValue))
                {
                    // A matrix with five or more columns is treated as block content and gets a
                    // LineBreak before it (unless one is already last) and after it. Narrower
                    // matrices stay inline with the text.
                    matrixFrameworkElement = matrixValue.ColumnCount >= 5;
                    // Wrapper weight, style and colour go to the control itself, since a matrix is
                    // not a Run and cannot inherit them.
                    matrixElement = CreateMatrixControl(
                        matrixValue,
                        baseFontSize,
                        textScaleFactor,
                        formatting.FontWeight,
                        formatting.FontStyle,
                        formatting.Foreground);
                }
                else
                {
                    matrixElement = CreateMatrixUnavailableFallback(baseFontSize, textScaleFactor);
                }

                if (matrixFrameworkElement &&
                    paragraph.Inlines.Count > 0 &&
                    !(paragraph.Inlines[paragraph.Inlines.Count - 1] is LineBreak))
                {
                    paragraph.Inlines.Add(new LineBreak());
                }

                paragraph.Inlines.Add(new InlineUIContainer { Child = matrixElement });
                if (matrixFrameworkElement)
                {
                    paragraph.Inlines.Add(new LineBreak());
                }

                // Advance past the marker; the next loop pass searches from here for both markers
                // and wrappers again.
                searchIndex = matrixStart + matrixMatch.Length;
            }
        }

        /// <summary>
        /// Gathers wrappers that start at or after startIndex and contain a marker, then picks the
        /// earliest start. For equal starts the largest End wins, which is the outermost wrapper.
        /// Returns null when none qualify.
        /// </summary>
        private static MatrixStyleWrapper FindNextMatrixStyleWrapper(string text, int startIndex)
        {
            var candidates = new List<MatrixStyleWrapper>();

            AddTagWrapperCandidates(candidates, text, startIndex, "size", @"<size:([^>]+)>", "</size>");
            // Only a '#' followed by exactly six hex digits counts as a colour wrapper, which is
            // the same form ParseHexColor accepts.
            AddTagWrapperCandidates(candidates, text, startIndex, "color", @"<color:(#[0-9a-fA-F]{6})>", "</color>");
            AddTagWrapperCandidates(candidates, text, startIndex, "sup", @"<sup>", "</sup>");
            AddTagWrapperCandidates(candidates, text, startIndex, "sub", @"<sub>", "</sub>");
            AddDelimitedWrapperCandidate(candidates, text, startIndex, "bold", "**");
            AddDelimitedWrapperCandidate(candidates, text, startIndex, "italic", "_");

            return candidates.OrderBy(candidate => candidate.Start).ThenByDescending(candidate => candidate.End).FirstOrDefault();
        }

        /// <summary>
        /// Pairs each opening tag found from startIndex onward with its balanced closer. Openers
        /// with no closer, or whose content has no marker, are skipped. Indexes are mapped back to
        /// the full text by adding startIndex.
        /// </summary>
        private static void AddTagWrapperCandidates(
            List<MatrixStyleWrapper> candidates,
            string text,
            int startIndex,
            string kind,
            string openingPattern,
            string closingTag)
        {
            // Matching ignores case here and in FindBalancedClosingTag, so '<SUP>' pairs with
            // '</sup>'.
            foreach (Match match in Regex.Matches(text.Substring(startIndex), openingPattern, RegexOptions.IgnoreCase))
            {
                var wrapperStart = startIndex + match.Index;
                var innerStart = wrapperStart + match.Length;
                var closingStart = FindBalancedClosingTag(text, innerStart, openingPattern, closingTag);
                if (closingStart < 0)
                {
                    continue;
                }

                // InnerLength runs from the end of the opener to the start of the balanced closer,
                // so nested tags of the same kind stay inside the content.
                var innerLength = closingStart - innerStart;
                var innerText = text.Substring(innerStart, innerLength);
                if (!Regex.IsMatch(innerText, @"\[matrixV1Ref:[0-9]+\]"))
                {
                    continue;
                }

                candidates.Add(new MatrixStyleWrapper
                {
                    Start = wrapperStart,
                    InnerStart = innerStart,
                    InnerLength = innerLength,
                    End = closingStart + closingTag.Length,
                    Kind = kind,
                    Value = match.Groups.Count > 1 ? match.Groups[1].Value : string.Empty
                });
            }
        }

        /// <summary>
        /// Depth starts at 1 for the opener already consumed. Each further opener before the next
        /// closer adds one, each closer subtracts one, and the closer that brings depth to 0 is
        /// returned. For '&lt;sub&gt;a&lt;sub&gt;b&lt;/sub&gt;c&lt;/sub&gt;' the scan goes to depth
        /// 2, then 1, then 0, and returns the final closer. It returns -1 when the tags are
        /// unbalanced.
        /// </summary>
        private static int FindBalancedClosingTag(string text, int innerStart, string openingPattern, string closingTag)
        {
            // Built from the opening pattern, so any size opener counts toward depth whatever its
            // value.
            var openingRegex = new Regex(openingPattern, RegexOptions.IgnoreCase);
            var depth = 1;
            var searchIndex = innerStart;

            while (searchIndex < text.Length)
            {
                var nextOpening = openingRegex.Match(text, searchIndex);
                var nextClosing = text.IndexOf(closingTag, searchIndex, StringComparison.OrdinalIgnoreCase);

                if (nextClosing < 0)
                {
                    return -1;
                }

                // An opener counts only if it comes before the next closer; otherwise that closer
                // is consumed first.
                if (nextOpening.Success && nextOpening.Index < nextClosing)
                {
                    depth += 1;
                    searchIndex = nextOpening.Index + nextOpening.Length;
                    continue;
                }

                depth -= 1;
                if (depth == 0)
                {
                    return nextClosing;
                }

                searchIndex = nextClosing + closingTag.Length;
            }

            return -1;
        }

        /// <summary>
        /// Pairs delimiters strictly left to right: first with second, third with fourth, without
        /// nesting. It adds only the first pair whose content holds a marker, and an unpaired
        /// delimiter ends the search. For '_', underscores in ordinary words take part in the
        /// pairing.
        /// </summary>
        private static void AddDelimitedWrapperCandidate(
            List<MatrixStyleWrapper> candidates,
            string text,
            int startIndex,
            string kind,
            string delimiter)
        {
            var start = text.IndexOf(delimiter, startIndex, StringComparison.Ordinal);
            while (start >= 0)
            {
                var innerStart = start + delimiter.Length;
                var end = text.IndexOf(delimiter, innerStart, StringComparison.Ordinal);
                if (end < 0)
                {
                    return;
                }

                var innerLength = end - innerStart;
                var innerText = text.Substring(innerStart, innerLength);
                if (Regex.IsMatch(innerText, @"\[matrixV1Ref:[0-9]+\]"))
                {
                    candidates.Add(new MatrixStyleWrapper
                    {
                        Start = start,
                        InnerStart = innerStart,
                        InnerLength = innerLength,
                        End = end + delimiter.Length,
                        Kind = kind,
                        Value = string.Empty
                    });
                    return;
                }

                // The next search starts after the closing delimiter, so a closer is never reused
                // as an opener.
                start = text.IndexOf(delimiter, end + delimiter.Length, StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// Tokenizes a segment without markers and appends it. Runs come first, with any wrapper
        /// formatting laid over what the run already has; then bare images and inline elements
        /// follow, each in an InlineUIContainer. Only runs receive the inherited formatting.
        /// </summary>
        private static void AddNonMatrixSegment(
            Paragraph paragraph,
            string text,
            double baseFontSize,
            double textScaleFactor,
            TextAlignment alignment,
            MatrixV1RenderingPreparation matrixPreparation,
            MatrixInlineFormatting formatting = null)
        {
            var (runs, images, inlineElements) = ParseTextRunsImagesAndMath(text, baseFontSize, textScaleFactor, alignment, matrixPreparation);
            foreach (var run in runs)
            {
                // Overrides are applied field by field, so a bold run inside a colour wrapper
                // keeps its weight and gains the colour.
                if (formatting != null)
                {
                    if (formatting.FontWeight.HasValue)
                    {
                        run.FontWeight = formatting.FontWeight.Value;
                    }

                    if (formatting.FontStyle.HasValue)
                    {
                        run.FontStyle = formatting.FontStyle.Value;
                    }

                    if (formatting.Foreground != null)
                    {
                        run.Foreground = formatting.Foreground;
                    }
                }

                AddRunToParagraph(paragraph, run);
            }

            // Bare images here are not placed in a Grid or on their own line; they sit inline
            // beside the text.
            foreach (var image in images)
            {
                paragraph.Inlines.Add(new InlineUIContainer { Child = image });
            }

            foreach (var inlineElement in inlineElements)
            {
                paragraph.Inlines.Add(new InlineUIContainer { Child = inlineElement });
            }
        }
        
        /// <summary>
        /// Tokenizes with one regex alternation, so tokens never overlap and the alternatives are
        /// tried in order at each position. Only size and colour recurse into their content. Bold,
        /// italic, sup and sub content is taken literally, so '**a _b_**' becomes one bold run that
        /// still contains the underscores. Text between tokens becomes plain runs at base × scale.
        /// </summary>
        private static (List<Run>, List<Microsoft.UI.Xaml.Controls.Image>, List<FrameworkElement>) ParseTextRunsImagesAndMath(string text, double baseFontSize, double textScaleFactor, TextAlignment alignment, MatrixV1RenderingPreparation matrixPreparation)
        {
            var runs = new List<Run>();
            var images = new List<Microsoft.UI.Xaml.Controls.Image>();
            var inlineElements = new List<FrameworkElement>();
            
            // Group map: 1–2 image name and parameters, 3–4 fraction, 5–6 fractionString, 7 matrix
            // index, 8 math, 9 bold, 10 italic, 11 sup, 12 sub, 13–14 size and content, 15–16
            // colour and content. The handlers below rely on these numbers, so inserting an
            // alternative in the middle renumbers every later group.
            var regex = new Regex(@"\[image:([^,\]]+)(?:,([^\]]+))?\]|\[fraction:([^/\]]+)/([^\]]+)\]|\[fractionString:numerator:([^,\]]+),denominator:([^\]]+)\]|\[matrixV1Ref:([0-9]+)\]|\[math:([^\]]+)\]|\*\*([^*]+)\*\*|_([^_]+)_|<sup>(.+?)</sup>|<sub>(.+?)</sub>|<size:([^>]+)>(.+?)</size>|<color:(#[0-9a-fA-F]{6})>(.+?)</color>", RegexOptions.Singleline);
            var matches = regex.Matches(text);
            
            // Marks the end of the last consumed token; the gap up to the next match is plain
            // text.
            int lastIndex = 0;
            
            foreach (Match match in matches)
            {
                if (match.Index > lastIndex)
                {
                    var precedingText = text.Substring(lastIndex, match.Index - lastIndex);
                    if (!string.IsNullOrEmpty(precedingText))
                    {
                        runs.Add(CreateRun(precedingText, baseFontSize * textScaleFactor));
                    }
                }
                
                if (match.Groups[1].Success) // Images with new syntax and caption support
                {
                    var imageName = match.Groups[1].Value.Trim();
                    var imageParams = match.Groups[2].Success ? match.Groups[2].Value.Trim() : "";
                    // Alignment is read from tags inside the text given to this method, defaulting
                    // to center, and is then turned into the element's HorizontalAlignment.
                    var imageAlignment = GetImageAlignment(text, alignment);

                    // Extract caption from image parameters (new syntax: caption:_Text_)
                    string captionText = null;
                    if (!string.IsNullOrEmpty(imageParams))
                    {
                        // Match new caption syntax: caption:_Text_
                        var captionPattern = @"caption:_([^_]+)_";
                        // The caption is whatever lies between 'caption:_' and the next
                        // underscore, so a caption cannot contain underscores. The caption and its
                        // leading comma are then cut out, so ParseImageParameters never sees it.
                        var captionMatch = Regex.Match(imageParams, captionPattern);
                        if (captionMatch.Success)
                        {
                            captionText = captionMatch.Groups[1].Value;
                            // Remove caption from image parameters
                            imageParams = Regex.Replace(imageParams, @",?caption:_[^_]+_", "").Trim(',');
                        }
                    }

                    var imageElement = CreateImageWithCaption(imageName, imageParams, captionText, imageAlignment, baseFontSize, textScaleFactor);
                    // Bare images go to images and are laid out by ParseMarkup. Captioned stacks
                    // and 'Missing Image' text blocks are other FrameworkElements, so they go to
                    // inlineElements.
                    if (imageElement is Microsoft.UI.Xaml.Controls.Image directImage)
                    {
                        images.Add(directImage);
                    }
                    else
                    {
                        inlineElements.Add(imageElement);
                    }
                }
                else if (match.Groups[3].Success && match.Groups[4].Success) // New fraction syntax
                {
                    // The numerator stops at the first '/' or ']', so '[fraction:3/4]' gives 3 and
                    // 4. The denominator takes everything up to the closing bracket.
                    var numerator = match.Groups[3].Value.Trim();
                    var denominator = match.Groups[4].Value.Trim();
                    
                    // Create inline fraction control
                    var fractionControl = CreateFractionControl(numerator, denominator, baseFontSize, textScaleFactor);
                    inlineElements.Add(fractionControl);
                }
                else if (match.Groups[5].Success && match.Groups[6].Success) // Old fractionString syntax for backward compatibility
                {
                    var numerator = match.Groups[5].Value.Trim();
                    var denominator = match.Groups[6].Value.Trim();
                    
                    // Create inline fraction control
                    var fractionControl = CreateFractionControl(numerator, denominator, baseFontSize, textScaleFactor);
                    inlineElements.Add(fractionControl);
                }
                else if (match.Groups[7].Success)
                {
                    // Same lookup and fallback as the matrix-aware walk, but with default
                    // formatting and no forced line breaks for wide matrices.
                    if (int.TryParse(match.Groups[7].Value, out var matrixIndex) &&
                        matrixPreparation.Values.TryGetValue(matrixIndex, out var matrixValue))
                    {
                        inlineElements.Add(CreateMatrixControl(matrixValue, baseFontSize, textScaleFactor));
                    }
                    else
                    {
                        inlineElements.Add(CreateMatrixUnavailableFallback(baseFontSize, textScaleFactor));
                    }
                }
                else if (match.Groups[8].Success)
                {
                    var mathContent = match.Groups[8].Value.Trim();
                    var mathElement = CreateMathExpressionControl(mathContent, baseFontSize, textScaleFactor);
                    // A math expression that yields no elements is dropped, so its marker
                    // disappears from the output.
                    if (mathElement != null)
                    {
                        inlineElements.Add(mathElement);
                    }
                }
                else if (match.Groups[9].Success)
                {
                    var boldText = match.Groups[9].Value;
                    // Bold content is rendered as a single run at weight 700, with any markup
                    // inside it left literal.
                    runs.Add(CreateRun(boldText, baseFontSize * textScaleFactor, fontWeight: new Windows.UI.Text.FontWeight { Weight = 700 }));
                }
                else if (match.Groups[10].Success)
                {
                    var italicText = match.Groups[10].Value;
                    runs.Add(CreateRun(italicText, baseFontSize * textScaleFactor, fontStyle: Windows.UI.Text.FontStyle.Italic));
                }
                else if (match.Groups[11].Success)
                {
                    var supText = match.Groups[11].Value;
                    // Script runs get the bounded script size and a typography variant.
                    // AddSingleRunInline later replaces them with shifted TextBlocks.
                    var superscriptSize = ScriptDisplayConstants.BoundedScriptSize(baseFontSize * textScaleFactor);
                    runs.Add(CreateRun(supText, superscriptSize, typographyVariant: FontVariants.Superscript));
                }
                else if (match.Groups[12].Success)
                {
                    var subText = match.Groups[12].Value;
                    var subscriptSize = ScriptDisplayConstants.BoundedScriptSize(baseFontSize * textScaleFactor);
                    runs.Add(CreateRun(subText, subscriptSize, typographyVariant: FontVariants.Subscript));
                }
                else if (match.Groups[13].Success && match.Groups[14].Success)
                {
                    var sizeValue = match.Groups[13].Value;
                    var content = match.Groups[14].Value;
                    // This parse uses the current culture, unlike the invariant parse in the
                    // matrix walk. The value replaces baseFontSize for the content and is still
                    // scaled. If parsing fails, the content is shown as one plain run with its
                    // inner markup left literal.
                    if (double.TryParse(sizeValue, out double parsedSize))
                    {
                        var (nestedRuns, nestedImages, nestedInline) = ParseTextRunsImagesAndMath(content, parsedSize, textScaleFactor, alignment, matrixPreparation);
                        runs.AddRange(nestedRuns);
                        images.AddRange(nestedImages);
                        inlineElements.AddRange(nestedInline);
                    }
                    else
                    {
                        runs.Add(CreateRun(content, baseFontSize * textScaleFactor));
                    }
                }
                else if (match.Groups[15].Success && match.Groups[16].Success) // Color formatting
                {
                    var hexColor = match.Groups[15].Value;
                    var coloredText = match.Groups[16].Value;
                    
                    // Parse hex color
                    var parsedColor = ParseHexColor(hexColor);
                    // Colour is applied to the nested runs only. Images and inline elements
                    // inside the colour block are kept without colour.
                    var (coloredRuns, coloredImages, coloredInline) = ParseTextRunsImagesAndMath(coloredText, baseFontSize, textScaleFactor, alignment, matrixPreparation);
                    
                    // Apply color to all runs
                    foreach (var run in coloredRuns)
                    {
                        // An invalid hex leaves the nested runs uncoloured but keeps them. Each
                        // valid run gets its own new brush.
                        if (parsedColor.HasValue)
                        {
                            run.Foreground = new SolidColorBrush(parsedColor.Value);
                        }
                        runs.Add(run);
                    }
                    
                    // Images and elements from inside the colour span keep their list order, after
                    // any images or elements already collected.
                    images.AddRange(coloredImages);
                    inlineElements.AddRange(coloredInline);
                }
                
                // Advancing past the whole match means the text consumed by a token is never
                // emitted again as plain text.
                lastIndex = match.Index + match.Length;
            }
            
            // Trailing text after the last token becomes one more plain run at base × scale.
            if (lastIndex < text.Length)
            {
                var remainingText = text.Substring(lastIndex);
                if (!string.IsNullOrEmpty(remainingText))
                {
                    runs.Add(CreateRun(remainingText, baseFontSize * textScaleFactor));
                }
            }
            
            return (runs, images, inlineElements);
        }
        
        /// <summary>
        /// Only the options passed in are set, so unset properties inherit from the paragraph and
        /// the RichTextBlock.
        /// </summary>
        private static Run CreateRun(string text, double fontSize, FontWeight? fontWeight = null, Windows.UI.Text.FontStyle? fontStyle = null, FontVariants? typographyVariant = null, SolidColorBrush foreground = null)
        {
            var run = new Run { Text = text, FontSize = fontSize };
            if (fontWeight.HasValue)
            {
                run.FontWeight = fontWeight.Value;
            }

            if (fontStyle.HasValue)
            {
                run.FontStyle = fontStyle.Value;
            }
            if (typographyVariant.HasValue)
            {
                // The variant is a marker for AddSingleRunInline rather than final rendering,
                // since script runs are replaced before display.
                Typography.SetVariants(run, typographyVariant.Value);
            }
            if (foreground != null)
            {
                run.Foreground = foreground;
            }
            return run;
        }

        /// <summary>
        /// Splits on \n into one run per non-empty line, with a LineBreak between neighbouring
        /// lines. Size, weight, style, foreground and variant are copied. Empty lines still add
        /// their break: 'a\n\nb' gives a, break, break, b, and a trailing \n gives a trailing
        /// break.
        /// </summary>
        private static void AddRunToParagraph(Paragraph paragraph, Run run)
        {
            // Check for newline characters in the run text and split into separate runs with line breaks
            if (run.Text.Contains("\n"))
            {
                var lines = run.Text.Split('\n');
                for (int i = 0; i < lines.Length; i++)
                {
                    if (!string.IsNullOrEmpty(lines[i]))
                    {
                        var lineRun = new Run { Text = lines[i] };
                        // Copy all properties from original run
                        lineRun.FontSize = run.FontSize;
                        lineRun.FontWeight = run.FontWeight;
                        lineRun.FontStyle = run.FontStyle;
                        // Foreground is copied only when it is set, so an uncoloured run keeps
                        // inheriting the block's brush.
                        if (run.Foreground != null)
                        {
                            lineRun.Foreground = run.Foreground;
                        }
                        // The variant is copied so that each line of a multi-line script run still
                        // goes through the script path in AddSingleRunInline.
                        var variant = Typography.GetVariants(run);
                        if (variant != FontVariants.Normal)
                        {
                            Typography.SetVariants(lineRun, variant);
                        }
                        AddSingleRunInline(paragraph, lineRun);
                    }
                    
                    // Add LineBreak between lines (but not after the last line)
                    if (i < lines.Length - 1)
                    {
                        paragraph.Inlines.Add(new LineBreak());
                    }
                }
            }
            else
            {
                AddSingleRunInline(paragraph, run);
            }
        }

        /// <summary>
        /// Resizes a script inline made by CreateScriptInline when the base size changes. It sets
        /// the font to BoundedScriptSize(scaledBaseFontSize) and recomputes the shift from that
        /// base, upward for superscript. Returns false for containers not built here, because they
        /// lack a TextBlock child or a ScriptInlineMetadata tag.
        /// </summary>
        public static bool TryUpdateScriptInlineScale(InlineUIContainer container, double scaledBaseFontSize)
        {
            if (container == null)
            {
                return false;
            }

            if (container.Child is not TextBlock textBlock)
            {
                return false;
            }

            if (textBlock.Tag is not ScriptInlineMetadata metadata)
            {
                return false;
            }

            textBlock.FontSize = ScriptDisplayConstants.BoundedScriptSize(scaledBaseFontSize);
            var offset = metadata.Variant == FontVariants.Superscript
                ? ScriptDisplayConstants.CalculateSuperscriptOffset(scaledBaseFontSize)
                : ScriptDisplayConstants.CalculateSubscriptDepth(scaledBaseFontSize);
            var directionalOffset = metadata.Variant == FontVariants.Superscript ? -offset : offset;

            // Reuses an existing TranslateTransform rather than allocating a new one on each
            // resize.
            if (textBlock.RenderTransform is TranslateTransform translate)
            {
                translate.Y = directionalOffset;
            }
            else
            {
                textBlock.RenderTransform = new TranslateTransform { Y = directionalOffset };
            }

            return true;
        }

        /// <summary>
        /// Superscript and subscript runs are added as shifted TextBlocks inside
        /// InlineUIContainers; every other run is added directly.
        /// </summary>
        private static void AddSingleRunInline(Paragraph paragraph, Run run)
        {
            var variant = Typography.GetVariants(run);

            if (variant == FontVariants.Superscript || variant == FontVariants.Subscript)
            {
                paragraph.Inlines.Add(CreateScriptInline(run, variant));
            }
            else
            {
                paragraph.Inlines.Add(run);
            }
        }

        /// <summary>
        /// Only the script size is stored on the run, so the base is recovered by dividing by 0.71.
        /// A 12.78 run implies base 18 and a superscript shift of about 4.37 upward.
        /// </summary>
        private static Inline CreateScriptInline(Run sourceRun, FontVariants scriptVariant)
        {
            var estimatedBaseSize = ScriptDisplayConstants.EstimateBaseSizeFromScriptSize(sourceRun.FontSize);
            var offset = scriptVariant == FontVariants.Superscript
                ? ScriptDisplayConstants.CalculateSuperscriptOffset(estimatedBaseSize)
                : ScriptDisplayConstants.CalculateSubscriptDepth(estimatedBaseSize);
            var textBlock = new TextBlock
            {
                Text = sourceRun.Text,
                FontSize = sourceRun.FontSize,
                FontWeight = sourceRun.FontWeight,
                FontStyle = sourceRun.FontStyle,
                FontFamily = sourceRun.FontFamily,
                Padding = new Thickness(0),
                Margin = new Thickness(0),
                Tag = new ScriptInlineMetadata { Variant = scriptVariant }
            };

            if (sourceRun.Foreground != null)
            {
                textBlock.Foreground = sourceRun.Foreground;
            }

            // The transform moves only the drawing, not the layout, so line height stays the same
            // while the script appears raised or lowered.
            textBlock.RenderTransform = new TranslateTransform
            {
                Y = scriptVariant == FontVariants.Superscript ? -offset : offset
            };

            return new InlineUIContainer
            {
                Child = textBlock
            };
        }

        /// <summary>
        /// Recognizes images in every form this parser wraps them: a bare Image, a 'Missing Image'
        /// placeholder matched by its text, or a StackPanel, Grid or Border that contains one.
        /// ParseMarkup uses it to decide image spacing.
        /// </summary>
        private static bool IsImageRelatedElement(FrameworkElement element)
        {
            if (element is Microsoft.UI.Xaml.Controls.Image)
            {
                return true;
            }

            if (element is TextBlock textBlock)
            {
                // The placeholder is recognized only by its exact text, so a change to the
                // placeholder text in CreateImageOrPlaceholder must be made here as well.
                return string.Equals(textBlock.Text, "Missing Image", StringComparison.OrdinalIgnoreCase);
            }

            if (element is StackPanel stackPanel)
            {
                return stackPanel.Children.OfType<FrameworkElement>().Any(IsImageRelatedElement);
            }

            if (element is Grid grid)
            {
                return grid.Children.OfType<FrameworkElement>().Any(IsImageRelatedElement);
            }

            if (element is Border border && border.Child is FrameworkElement nested)
            {
                return IsImageRelatedElement(nested);
            }

            return false;
        }
        
        /// <summary>
        /// Accepts six hex digits with or without a leading '#', always fully opaque. Other
        /// lengths, non-hex digits and null input all return null because the exception is caught.
        /// For example, '#1A2B3C' gives R 26, G 43, B 60.
        /// </summary>
        private static Windows.UI.Color? ParseHexColor(string hexColor)
        {
            try
            {
                // Remove # prefix if present
                string cleanHex = hexColor.TrimStart('#');
                
                if (cleanHex.Length == 6)
                {
                    byte r = Convert.ToByte(cleanHex.Substring(0, 2), 16);
                    byte g = Convert.ToByte(cleanHex.Substring(2, 2), 16);
                    byte b = Convert.ToByte(cleanHex.Substring(4, 2), 16);
                    
                    return Windows.UI.Color.FromArgb(255, r, g, b);
                }
            }
            catch (Exception)
            {
                // Invalid hex color format
            }
            
            return null;
        }
        
        /// <summary>
        /// Looks for opening or closing tags anywhere in the text, in &lt;tag&gt; or [tag] form,
        /// ignoring case. The first kind found in the fixed order center, right, left decides, so
        /// mixed tags resolve to center. With no tag, the result is left.
        /// </summary>
        public static TextAlignment GetTextAlignment(string markupText)
        {
            if (string.IsNullOrEmpty(markupText))
                return TextAlignment.Left;
            
            // Canonical markup has priority for new question rows. Legacy square-bracket
            // tags remain supported only for already-published rows.
            if (Regex.IsMatch(markupText, @"</?center>|\[/??center\]", RegexOptions.IgnoreCase))
                return TextAlignment.Center;
            
            if (Regex.IsMatch(markupText, @"</?right>|\[/??right\]", RegexOptions.IgnoreCase))
                return TextAlignment.Right;
            
            if (Regex.IsMatch(markupText, @"</?left>|\[/??left\]", RegexOptions.IgnoreCase))
                return TextAlignment.Left;

            return TextAlignment.Left;
        }
        
        /// <summary>
        /// Same tag test as GetTextAlignment but checked in the order left, right, center, with
        /// center as the result when no tag is present.
        /// </summary>
        private static TextAlignment GetImageAlignment(string markupText, TextAlignment paragraphAlignment)
        {
            if (Regex.IsMatch(markupText, @"</?left>|\[/??left\]", RegexOptions.IgnoreCase))
                return TextAlignment.Left;
            
            if (Regex.IsMatch(markupText, @"</?right>|\[/??right\]", RegexOptions.IgnoreCase))
                return TextAlignment.Right;
            
            if (Regex.IsMatch(markupText, @"</?center>|\[/??center\]", RegexOptions.IgnoreCase))
                return TextAlignment.Center;

            return TextAlignment.Center;
        }
        
        /// <summary>
        /// Merges image caption lines with their image tags to support the new caption syntax.
        /// Transforms: [image:Name, w=0.5] <center>_Caption_</center> into [image:Name, w=0.5,caption:_Caption_]
        /// 
        /// This allows for cleaner syntax where captions are written as separate lines in the markup
        /// but are treated as part of the image by the editor and rendering system.
        /// </summary>
        /// <param name="text">The raw markup text</param>
        /// <returns>Markup text with image captions merged inline</returns>
        internal static string MergeImageCaptions(string text)
        {
            // Pattern to match image tag followed by newline and optional formatting (center, italic) and caption text
            var pattern = @"(\[image:[^\]]+\])\s*\n+\s*(?:<center>\s*)?(?:<color:[^>]+>\s*)?(?:<size:\d+>\s*)?\s*(?:_|\*|<i>)([^_*<]+?)(?:_|\*|</i>)\s*(?:</size>)?\s*(?:</color>)?\s*(?:</center>)?";

            var matchCount = 0;
            // The caption must be wrapped in _, * or <i> and must contain none of _, * or <.
            // Center, colour and integer size wrappers around it are consumed and dropped, and so
            // are the newlines after the image tag. For example, '[image:X, w=0.5]\n<center>_Fig
            // 1_</center>' becomes '[image:X, w=0.5,caption:_Fig 1_]'.
            var result = Regex.Replace(text, pattern, match =>
            {
                matchCount++;
                var imageTag = match.Groups[1].Value;
                var caption = match.Groups[2].Value.Trim();

                // Insert caption into image tag before the closing bracket
                var withCaption = imageTag.TrimEnd(']') + ",caption:_" + caption + "_]";
                return withCaption;
            }, RegexOptions.Singleline);

            return result;
        }

        /// <summary>
        /// Ensures standalone image tags are separated from surrounding text at rendering time too.
        /// Existing databases may contain older <c>\n</c>/<c>\n\n</c> spellings, so this helper does
        /// not depend solely on the import-time normalization path used for new snapshots.
        /// </summary>
        internal static string NormalizeStandaloneImageParagraphs(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return text;
            }

            // First pass: a single newline, real or escaped and not already preceded by another,
            // becomes a blank line when the next line holds only an image tag. 'Text\n[image:A]'
            // becomes 'Text\n\n[image:A]'. Newlines inside an open alignment or style tag are left
            // alone so the tag is not split across paragraphs.
            var normalized = Regex.Replace(
                text,
                @"(?<!\n)(?<!\\n)(?:\r?\n|\\n)(?=[ \t]*\[image:[^\]\r\n]+\][ \t]*(?:\r?\n|\\n|$))",
                match => IsInsideOpenMarkupTag(text, match.Index) ? match.Value : "\n\n",
                RegexOptions.IgnoreCase);

            // Second pass: a line holding only an image tag, followed by one newline, gets a blank
            // line after it, so the next text starts a new paragraph. A newline already followed
            // by another is left alone. The position tested is just after the tag.
            return Regex.Replace(
                normalized,
                @"(?m)(^[ \t]*\[image:[^\]\r\n]+\][ \t]*)(?:\r?\n|\\n)(?![ \t]*(?:\r?\n|\\n))",
                match => IsInsideOpenMarkupTag(normalized, match.Index + match.Groups[1].Length)
                    ? match.Value
                    : match.Groups[1].Value + "\n\n",
                RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Scans from the last blank line before index (or from the start of the text) up to index.
        /// It counts opens and closes per tag name for alignment, size, colour, sup, sub and i
        /// tags, and a close never drives a count below zero. Returns true when any count is still
        /// positive; '&lt;center&gt;Text' before the index gives center 1, so true.
        /// </summary>
        private static bool IsInsideOpenMarkupTag(string text, int index)
        {
            // At index 0 there is nothing before it, so the scope is empty and the result is
            // false.
            var lastParagraphBreak = index > 0 ? text.LastIndexOf("\n\n", index - 1, StringComparison.Ordinal) : -1;
            var paragraphStart = lastParagraphBreak < 0 ? 0 : lastParagraphBreak;
            var scoped = text.Substring(paragraphStart, index - paragraphStart);
            var depths = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            foreach (Match tag in Regex.Matches(scoped, @"<(/?)(left|center|right|size|color|sup|sub|i)(?::[^>\r\n]*)?>", RegexOptions.IgnoreCase))
            {
                var name = tag.Groups[2].Value;
                depths.TryGetValue(name, out var current);
                depths[name] = tag.Groups[1].Length > 0 ? Math.Max(0, current - 1) : current + 1;
            }

            return depths.Values.Any(depth => depth > 0);
        }
        
        /// <summary>
        /// Deletes every image tag, parameters included. StripMarkup calls it first so image names
        /// never reach the plain text.
        /// </summary>
        private static string HandleImageTags(string text)
        {
            var regex = new Regex(@"\[image:[^\]]+\]", RegexOptions.IgnoreCase);
            return regex.Replace(text, "");
        }
        
        /// <summary>
        /// Wraps a found image and its caption in a vertical stack, and aligns the stack rather
        /// than the image. The caption size is a fixed 14 × scale, independent of the base font
        /// size, and it is italic, gray and centered under the image.
        /// </summary>
        private static FrameworkElement CreateImageWithCaption(string imageName, string imageParams, string captionText, TextAlignment alignment, double baseFontSize, double textScaleFactor)
        {
            // Create the image
            var imageElement = CreateImageOrPlaceholder(imageName, imageParams, alignment);
            
            // If no caption or the element is just a placeholder TextBlock, return it directly
            if (string.IsNullOrWhiteSpace(captionText) || imageElement is TextBlock)
            {
                return imageElement;
            }
            
            // Create a StackPanel to contain both the image and caption
            var stackPanel = new StackPanel
            {
                Orientation = Orientation.Vertical,
                HorizontalAlignment = alignment switch
                {
                    TextAlignment.Center => HorizontalAlignment.Center,
                    TextAlignment.Left => HorizontalAlignment.Left,
                    TextAlignment.Right => HorizontalAlignment.Right,
                    _ => HorizontalAlignment.Center
                }
            };
            
            stackPanel.Children.Add(imageElement);
            
            // Support \n in captions for line breaks
            var captionLines = captionText.Split(new[] { "\\n", "\n" }, StringSplitOptions.None);

            // Create the caption TextBlock with newline support
            var captionTextBlock = new TextBlock
            {
                FontSize = 14.0 * textScaleFactor,
                FontStyle = Windows.UI.Text.FontStyle.Italic,
                Foreground = new SolidColorBrush(Colors.Gray),
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center, // CENTER the caption text
                Margin = new Thickness(0, 4, 0, 0),
                TextWrapping = TextWrapping.Wrap // Explicitly enable text wrapping as fallback
            };

            // Add each caption line
            for (int i = 0; i < captionLines.Length; i++)
            {
                // Caption lines come from splitting on both real and escaped \n; each is trimmed,
                // and every line after the first is preceded by a LineBreak.
                if (i > 0)
                {
                    captionTextBlock.Inlines.Add(new LineBreak());
                }
                captionTextBlock.Inlines.Add(new Run { Text = captionLines[i].Trim() });
            }
            
            stackPanel.Children.Add(captionTextBlock);
            
            return stackPanel;
        }
        
        /// <summary>
        /// Resolves the name, then requires a plain URI to be an existing file, or an encrypted one
        /// to exist according to SecureContentManager. A missing asset is reported through
        /// FlagMissingImage and replaced by a 'Missing Image' TextBlock. A found image is sized
        /// from its parameters against the content width.
        /// </summary>
        private static FrameworkElement CreateImageOrPlaceholder(string imageName, string imageParams, TextAlignment alignment)
        {
            var imageUri = FindImageUri(imageName);
            var isEncryptedImage = IsEncryptedImageUri(imageUri);
            var encryptedLogicalPath = isEncryptedImage ? ExtractEncryptedLogicalPath(imageUri) : string.Empty;
            // The fallback path FindImageUriFromFileSystem returns when nothing was found is
            // accepted only if a file actually exists there.
            var valueIsFile = !isEncryptedImage && !string.IsNullOrWhiteSpace(imageUri) && File.Exists(imageUri);
            var encryptedExists = isEncryptedImage && !string.IsNullOrWhiteSpace(encryptedLogicalPath) && SecureContentManager.EncryptedFileExists(encryptedLogicalPath);
            
            if (!valueIsFile && !encryptedExists)
            {
                // The report uses the same extracted and mapped name the file search used, so
                // different spellings that map to one asset are reported once.
                var errorImageName = MapImageName(ExtractAssetNameFromFirebaseURL(imageName));
                FlagMissingImage(errorImageName);
                
                return new TextBlock
                {
                    Text = "Missing Image",
                    FontFamily = new FontFamily("Times New Roman"),
                    FontSize = 22,
                    Foreground = new SolidColorBrush(Colors.Black),
                    TextAlignment = TextAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 10, 0, 10)
                };
            }
            
            ImageSource imageSource;
            if (isEncryptedImage)
            {
                // Returns a cached or deferred bitmap at once; it is null only when the logical
                // path is empty.
                imageSource = TryCreateImageSourceFromEncryptedPath(encryptedLogicalPath);
                if (imageSource == null)
                {
                    var errorImageName = MapImageName(ExtractAssetNameFromFirebaseURL(imageName));
                    FlagMissingImage(errorImageName);

                    return new TextBlock
                    {
                        Text = "Missing Image",
                        FontFamily = new FontFamily("Times New Roman"),
                        FontSize = 22,
                        Foreground = new SolidColorBrush(Colors.Black),
                        TextAlignment = TextAlignment.Center,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Margin = new Thickness(0, 10, 0, 10)
                    };
                }
            }
            else
            {
                // A plain path becomes an absolute file URI, and the bitmap loads the file itself.
                imageSource = new BitmapImage(new Uri(imageUri));
            }

            var image = new Microsoft.UI.Xaml.Controls.Image
            {
                Source = imageSource,
                Stretch = Stretch.Uniform,
                HorizontalAlignment = alignment switch
                {
                    TextAlignment.Center => HorizontalAlignment.Center,
                    TextAlignment.Left => HorizontalAlignment.Left,
                    TextAlignment.Right => HorizontalAlignment.Right,
                    _ => HorizontalAlignment.Center
                }
            };
            
            var (parsedWidth, parsedHeight, parsedMargin, parsedWidthRatio) = ParseImageParameters(imageParams);
            var actualContentWidth = GetActualContentWidth();
            // The per-parse override wins when the caller passed a positive width; otherwise the
            // window-based content width is used.
            var hostSafeWidth = _availableImageWidthOverride is > 0 ? _availableImageWidthOverride.Value : actualContentWidth;
            image.MaxWidth = hostSafeWidth;

            double effectiveRatio;
            // A w, ipad or mac value of at most 1 is a ratio of the content width, and a larger
            // value is absolute pixels turned into a ratio. With neither, the image takes 30%.
            // Ratios are clamped to 0..1.
            if (parsedWidthRatio.HasValue)
            {
                effectiveRatio = Math.Clamp(parsedWidthRatio.Value, 0, 1);
            }
            else if (parsedWidth.HasValue)
            {
                effectiveRatio = Math.Clamp(parsedWidth.Value / Math.Max(1, actualContentWidth), 0, 1);
            }
            else
            {
                effectiveRatio = 0.3;
            }

            // The width is the ratio of the content width, never more than the host width minus 2.
            // With content 840, w=0.5 and an override of 300, it is min(420, 298) = 298. The
            // ratio, not the pixel width, goes into Tag so later refits start from it.
            var containerWidth = Math.Min(actualContentWidth * effectiveRatio, Math.Max(0, hostSafeWidth - 2));
            image.Tag = new ImageSizingMetadata { WidthRatio = effectiveRatio };
            image.Width = containerWidth;
            // Height is used in unscaled pixels. With Stretch.Uniform the picture fits inside
            // width × height and keeps its aspect ratio.
            if (parsedHeight.HasValue) image.Height = parsedHeight.Value;
            if (parsedMargin.HasValue) image.Margin = parsedMargin.Value;
            
            return image;
        }

        /// <summary>
        /// Case-insensitive prefix test; null or whitespace gives false.
        /// </summary>
        private static bool IsEncryptedImageUri(string value)
        {
            return !string.IsNullOrWhiteSpace(value) &&
                   value.StartsWith(EncryptedImageUriPrefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A blank path yields an empty string, which IsEncryptedImageUri then rejects.
        /// </summary>
        private static string BuildEncryptedImageUri(string logicalPath)
        {
            return string.IsNullOrWhiteSpace(logicalPath)
                ? string.Empty
                : EncryptedImageUriPrefix + logicalPath;
        }

        /// <summary>
        /// Returns the text after the prefix, or an empty string for anything that is not an
        /// encrypted URI.
        /// </summary>
        private static string ExtractEncryptedLogicalPath(string value)
        {
            if (!IsEncryptedImageUri(value))
            {
                return string.Empty;
            }

            return value.Substring(EncryptedImageUriPrefix.Length);
        }

        /// <summary>
        /// Returns the cached source if there is one. Otherwise it inserts a blank BitmapImage and
        /// starts decrypting into it without waiting, so the image appears once decoding finishes.
        /// If another caller inserted first, TryAdd fails and that caller's bitmap is shared.
        /// </summary>
        private static ImageSource TryCreateImageSourceFromEncryptedPath(string logicalPath)
        {
            if (string.IsNullOrWhiteSpace(logicalPath))
            {
                return null;
            }

            if (_imageSourceCache.TryGetValue(logicalPath, out var cachedImage))
            {
                return cachedImage;
            }

            var deferredImage = new BitmapImage();
            if (_imageSourceCache.TryAdd(logicalPath, deferredImage))
            {
                // Fire and forget: the task handles its own exceptions and removes the entry on
                // failure. The bitmap already handed out stays blank, and the next render starts a
                // fresh attempt.
                _ = PopulateDeferredEncryptedImageSourceAsync(logicalPath, deferredImage);
                return deferredImage;
            }

            // After a lost race the winner's entry is returned; if that entry has already been
            // removed, the local bitmap is returned without being cached.
            return _imageSourceCache.TryGetValue(logicalPath, out var concurrentImage)
                ? concurrentImage
                : deferredImage;
        }

        /// <summary>
        /// Fills a bitmap that may already be in the visual tree; the pixels appear when
        /// SetSourceAsync completes. Each failure path removes the cache entry so the path can be
        /// retried.
        /// </summary>
        private static async System.Threading.Tasks.Task PopulateDeferredEncryptedImageSourceAsync(
            string logicalPath,
            BitmapImage targetBitmap)
        {
            if (string.IsNullOrWhiteSpace(logicalPath) || targetBitmap == null)
            {
                return;
            }

            try
            {
                var decryptedBytes = await SecureContentManager.DecryptBytesAsync(logicalPath).ConfigureAwait(true);
                if (decryptedBytes == null || decryptedBytes.Length == 0)
                {
                    _imageSourceCache.TryRemove(logicalPath, out _);
                    return;
                }

                // The stricter header test is used here, since a wrong payload would leave an
                // on-screen bitmap blank with no error.
                if (!LooksLikeSupportedImagePayload(decryptedBytes))
                {
                    _imageSourceCache.TryRemove(logicalPath, out _);
                    return;
                }

                using var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
                await stream.WriteAsync(decryptedBytes.AsBuffer()).AsTask().ConfigureAwait(true);
                stream.Seek(0);

                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                // Five seconds at most, as in the preload path; a timeout counts as failure and
                // evicts the entry.
                await targetBitmap.SetSourceAsync(stream).AsTask(timeout.Token).ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
                _imageSourceCache.TryRemove(logicalPath, out _);
            }
            catch (Exception)
            {
                _imageSourceCache.TryRemove(logicalPath, out _);
            }
        }

        /// <summary>
        /// Four leading bytes are compared for the first format, two for the second, and four at
        /// the start plus four at offset 8 for the third. Fewer than 3 bytes is rejected outright,
        /// and the length guards keep every index inside the array.
        /// </summary>
        private static bool LooksLikeSupportedImagePayload(byte[] bytes)
        {
            if (bytes == null || bytes.Length < 3)
            {
                return false;
            }

            var isPng = bytes.Length >= 8 &&
                        bytes[0] == 0x89 &&
                        bytes[1] == 0x50 &&
                        bytes[2] == 0x4E &&
                        bytes[3] == 0x47;
            var isJpeg = bytes[0] == 0xFF &&
                         bytes[1] == 0xD8;
            var isWebp = bytes.Length >= 12 &&
                         bytes[0] == 0x52 &&
                         bytes[1] == 0x49 &&
                         bytes[2] == 0x46 &&
                         bytes[3] == 0x46 &&
                         bytes[8] == 0x57 &&
                         bytes[9] == 0x45 &&
                         bytes[10] == 0x42 &&
                         bytes[11] == 0x50;
            return isPng || isJpeg || isWebp;
        }

        /// <summary>
        /// Availability test for a resolved URI used by PreloadSpecificImageUrisAsync. An encrypted
        /// URI passes if its logical path exists as encrypted content or as a plain file, and a
        /// plain URI passes if the file exists. ms-appx URIs are mapped onto the app's base
        /// directory.
        /// </summary>
        private static bool IsResolvedImageUriAvailable(string imageUri)
        {
            if (string.IsNullOrWhiteSpace(imageUri))
            {
                return false;
            }

            if (IsEncryptedImageUri(imageUri))
            {
                var logicalPath = ExtractEncryptedLogicalPath(imageUri);
                return SecureContentManager.EncryptedFileExists(logicalPath) || File.Exists(logicalPath);
            }

            if (File.Exists(imageUri))
            {
                return true;
            }

            if (imageUri.StartsWith("ms-appx:///", StringComparison.OrdinalIgnoreCase))
            {
                var relativePath = imageUri.Replace("ms-appx:///", string.Empty)
                    .Replace('/', Path.DirectorySeparatorChar);
                var absolutePath = Path.Combine(AppContext.BaseDirectory, relativePath);
                return File.Exists(absolutePath);
            }

            return false;
        }
        
        /// <summary>
        /// Parses comma-separated key=value pairs with lowercased keys. w sets a ratio for values
        /// in (0,1] and an absolute width otherwise, and h sets the height. ipad and mac set width
        /// the same way, but only if no width or ratio came earlier, so 'w=0.4,ipad=0.8' keeps 0.4.
        /// Pairs without exactly one '=', unknown keys and values that don't evaluate are skipped.
        /// </summary>
        private static (double?, double?, Thickness?, double?) ParseImageParameters(string paramsStr)
        {
            double? width = null, height = null, widthRatio = null;
            Thickness? margin = null;
            
            if (string.IsNullOrEmpty(paramsStr))
                return (width, height, margin, widthRatio);
            
            var parameters = paramsStr.Split(',');
            foreach (var param in parameters)
            {
                var keyValue = param.Trim().Split('=');
                if (keyValue.Length == 2)
                {
                    var key = keyValue[0].Trim().ToLower();
                    var valueStr = keyValue[1].Trim();
                    // w and ipad values that mention calculatedScreenWidth are skipped entirely; a
                    // mac value of that form is still evaluated with the content width
                    // substituted.
                    if (IsIOSIPadParameter(key, valueStr) || !TryEvaluateNumericParameter(valueStr, out var value))
                    {
                        continue;
                    }

                    switch (key)
                    {
                        case "w":
                            // w=1 is a ratio meaning the full content width, while w=1.5 is an
                            // absolute 1.5 pixels.
                            if (value > 0 && value <= 1)
                            {
                                widthRatio = value;
                                break;
                            }

                            width = value;
                            break;
                        case "h":
                            height = value;
                            break;
                        case "ipad":
                            // Only fills in when no earlier pair set a width; a later w still
                            // overwrites what this sets.
                            if (width.HasValue || widthRatio.HasValue)
                            {
                                break;
                            }

                            if (value > 0 && value <= 1)
                            {
                                widthRatio = value;
                            }
                            else
                            {
                                width = value;
                            }
                            break;
                        case "mac":
                            if (width.HasValue || widthRatio.HasValue)
                            {
                                break;
                            }

                            if (value > 0 && value <= 1)
                            {
                                widthRatio = value;
                            }
                            else
                            {
                                width = value;
                            }
                            break;
                    }
                }
            }
            
            return (width, height, margin, widthRatio);
        }

        private static bool IsIOSIPadParameter(string key, string valueStr)
        {
            return (key == "w" && valueStr.Contains("calculatedScreenWidth")) ||
                   (key == "ipad" && valueStr.Contains("calculatedScreenWidth"));
        }

        /// <summary>
        /// Plain numbers parse with the invariant culture, so '0.5' works in any locale. Otherwise
        /// calculatedScreenWidth, in any case, is replaced by the content width, whitespace is
        /// removed, and only digits, '.', + - * / and parentheses may remain before
        /// DataTable.Compute runs. With width 840, '0.5*calculatedScreenWidth' becomes '0.5*840',
        /// which gives 420.
        /// </summary>
        private static bool TryEvaluateNumericParameter(string rawValue, out double result)
        {
            result = 0;
            if (string.IsNullOrWhiteSpace(rawValue))
            {
                return false;
            }

            // Fast-path for plain numeric values and scientific notation.
            if (double.TryParse(rawValue, NumberStyles.Float, CultureInfo.InvariantCulture, out var directValue))
            {
                result = directValue;
                return true;
            }

            var actualContentWidth = GetActualContentWidth();
            var substituted = Regex.Replace(
                rawValue,
                @"(?i)calculatedscreenwidth",
                actualContentWidth.ToString(CultureInfo.InvariantCulture));

            substituted = Regex.Replace(substituted, @"\s+", "");
            // Any other character, including letters left after substitution, returns false before
            // Compute is reached.
            if (!Regex.IsMatch(substituted, @"^[0-9\.\+\-\*\/\(\)]+$"))
            {
                return false;
            }

            try
            {
                var table = new System.Data.DataTable();
                var computed = table.Compute(substituted, null);
                // Compute's result is turned back into a string and reparsed so both integer and
                // decimal results end up as a double.
                if (computed != null && double.TryParse(Convert.ToString(computed, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out var computedValue))
                {
                    result = computedValue;
                    return true;
                }
            }
            catch
            {
                // Invalid expression: silently ignore and use default.
            }

            return false;
        }
        
        // Cached content width calculation - avoids repeated window measurements
        private static double GetActualContentWidth()
        {
            // Computed once and reused until InvalidateContentWidthCache runs; a window resize
            // alone does not refresh it.
            if (_cachedContentWidth == null)
            {
                _cachedContentWidth = CalculateActualContentWidth();
            }
            return _cachedContentWidth.Value;
        }

        /// <summary>
        /// Window width minus the navigation pane (220 plus 2 when visible), a 30-wide sidebar and
        /// a 17-wide scrollbar, with a floor of 400. If the window or its handle cannot be read,
        /// 840 is used. A 1280-wide window with navigation gives 1280 − 222 − 47 = 1011.
        /// </summary>
        private static double CalculateActualContentWidth()
        {
            // Try to get actual window width - this is what we want for images
            try
            {
                var mainWindow = App.MainWindow;
                if (mainWindow != null)
                {
                    var appWindow = AppWindow.GetFromWindowId(Microsoft.UI.Win32Interop.GetWindowIdFromWindow(WinRT.Interop.WindowNative.GetWindowHandle(mainWindow)));
                    if (appWindow != null)
                    {
                        var windowWidth = appWindow.Size.Width;
                        
                        // Check if navigation is visible to determine content area width
                        bool navigationVisible = mainWindow.ViewModel.IsNavigationVisible;
                        double navigationWidth = navigationVisible ? 220 : 0;
                        double navigationThickness = navigationVisible ? 2 : 0;
                        
                        // Calculate actual content area width accounting for scrollbar
                        double sidebarWidth = 30; // Fixed sidebar width
                        double scrollBarWidth = 17; // Scrollbar width
                        // The floor below keeps images from collapsing when the window is narrow
                        // or the subtraction goes negative.
                        double contentWidth = windowWidth - navigationWidth - navigationThickness - sidebarWidth - scrollBarWidth;
                        
                        // Ensure a reasonable minimum width
                        return Math.Max(400, contentWidth);
                    }
                }
            }
            catch (Exception)
            {
                // Fall back to default if window measurement fails
            }
            
            // Default fallback
            return 840.0;
        }

        /// <summary>
        /// Invalidates the cached content width and recalculates it - call this when window size changes
        /// </summary>
        public static void InvalidateContentWidthCache()
        {
            // The width is recomputed at once, so an exception here leaves the 840 fallback cached
            // until the next invalidation.
            _cachedContentWidth = null;
            
            // Recalculate with new values
            GetActualContentWidth();
        }

        /// <summary>
        /// Public access to the cached width, used by stacked-layout refits and by
        /// GetQuestionContentWidthForLayout.
        /// </summary>
        public static double GetCurrentContentWidthForImages()
        {
            return GetActualContentWidth();
        }

        /// <summary>
        /// Gets the current window width - cached to avoid repeated window API calls
        /// </summary>
        private static double GetCurrentWindowWidth()
        {
            return GetActualContentWidth(); // Use the same property-based approach
        }

        /// <summary>
        /// Extract image asset name from various formats (Firebase URL or academic asset keyword)
        /// </summary>
        private static string ExtractAssetNameFromFirebaseURL(string urlString)
        {
            // Null, empty or whitespace input is returned as it is; otherwise AcademicAssetNaming
            // extracts the asset name.
            if (string.IsNullOrEmpty(urlString?.Trim()))
                return urlString;
            
            return AcademicAssetNaming.ExtractAssetNameFromUrl(urlString);
        }

        /// <summary>
        /// Applies image name mapping to handle different naming conventions
        /// </summary>
        private static string MapImageName(string imageName)
        {
            // Blank names skip the mapping and come back as they are.
            if (string.IsNullOrWhiteSpace(imageName))
                return imageName;
            
            return AcademicAssetNaming.MapImageName(imageName);
        }
        
        /// <summary>
        /// The file search runs outside the lock, so a slow scan does not block other lookups. When
        /// two threads race, the first stored result is kept. Misses are cached too as their
        /// fallback path, so an asset that appears later is not found until ClearImageCache or
        /// ClearImageUriCache runs.
        /// </summary>
        private static string FindImageUri(string imageName)
        {
            // Check cache first
            lock (_imageUriCacheLock)
            {
                if (_imageUriCache.TryGetValue(imageName, out var cachedUri))
                {
                    return cachedUri;
                }
            }

            // Perform file system lookup only if not cached
            var result = FindImageUriFromFileSystem(imageName);
            
            // Cache the result
            lock (_imageUriCacheLock)
            {
                if (!_imageUriCache.ContainsKey(imageName))
                {
                    _imageUriCache[imageName] = result;
                }
            }
            
            return result;
        }
        
        private static string FindImageUriFromFileSystem(string imageName)
        {
            // Handle Firebase URLs - extract asset name if imageName is a URL
            var assetName = ExtractAssetNameFromFirebaseURL(imageName);
            
            // Apply fallback name mapping
            var mappedImageName = MapImageName(assetName);
            
            var subjectSubdirectories = AcademicAssetNaming.CategoryCandidates;

            // PATH 1: Downloaded assets from cloud sync (PRD 7.6.6.1)
            // QuadeLia/AcademicAssets/Base Academic Assets/
            var baseAssetsPath = CloudSyncPaths.GetBaseAcademicAssetsPath();

            // Encrypted copies win over plain ones in the same root, and the downloaded root wins
            // over the bundled one.
            var downloadedEncryptedPath = FindEncryptedImageInBaseAssetsRoot(baseAssetsPath, subjectSubdirectories, mappedImageName, "downloaded");
            if (downloadedEncryptedPath != null)
            {
                return BuildEncryptedImageUri(downloadedEncryptedPath);
            }

            var downloadedResult = FindImageInBaseAssetsRoot(baseAssetsPath, subjectSubdirectories, mappedImageName, "downloaded");
            if (downloadedResult != null)
            {
                return downloadedResult;
            }
            
            // PATH 2: Bundled assets with category structure (fallback)
            var bundledPath = Path.Combine(
                AppContext.BaseDirectory,
                "Assets", 
                "Base Academic Assets");

            var bundledEncryptedPath = FindEncryptedImageInBaseAssetsRoot(bundledPath, subjectSubdirectories, mappedImageName, "bundled");
            if (bundledEncryptedPath != null)
            {
                return BuildEncryptedImageUri(bundledEncryptedPath);
            }

            var bundledCategoryResult = FindImageInBaseAssetsRoot(bundledPath, subjectSubdirectories, mappedImageName, "bundled");
            if (bundledCategoryResult != null)
            {
                return bundledCategoryResult;
            }
            
            // No image found anywhere
            var expectedFallback = AppEnvironmentService.GetResourcePath("Assets/Base Academic Assets/" + mappedImageName + ".png");
            // This path is not checked for existence here; CreateImageOrPlaceholder and
            // IsResolvedImageUriAvailable decide whether it is really there.
            return expectedFallback;
        }

        /// <summary>
        /// Probes only the category folders, trying each extension in turn. The first path
        /// SecureContentManager reports as existing wins. Neither the root itself nor deeper
        /// folders are probed.
        /// </summary>
        private static string FindEncryptedImageInBaseAssetsRoot(
            string baseAssetsPath,
            string[] subjectSubdirectories,
            string mappedImageName,
            string sourceLabel)
        {
            if (string.IsNullOrWhiteSpace(baseAssetsPath))
                return null;

            var imageExtensions = new[] { ".png", ".jpg", ".jpeg", ".webp" };
            foreach (var subject in subjectSubdirectories)
            {
                foreach (var ext in imageExtensions)
                {
                    var encryptedPath = Path.Combine(baseAssetsPath, subject, mappedImageName + ext);
                    if (SecureContentManager.EncryptedFileExists(encryptedPath))
                    {
                        return encryptedPath;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Category folders are searched first, top level only, in CategoryCandidates order. A
        /// recursive search of the whole root follows. I/O errors are swallowed and treated as not
        /// found.
        /// </summary>
        private static string FindImageInBaseAssetsRoot(
            string baseAssetsPath,
            string[] subjectSubdirectories,
            string mappedImageName,
            string sourceLabel)
        {
            if (!Directory.Exists(baseAssetsPath))
            {
                return null;
            }

            try
            {
                // Category folders are searched first, then the whole root as a fallback.
                foreach (var subject in subjectSubdirectories)
                {
                    var subjectPath = Path.Combine(baseAssetsPath, subject);
                    if (Directory.Exists(subjectPath))
                    {
                        var result = SearchForImageInDirectory(subjectPath, mappedImageName);
                        if (result != null)
                        {
                            return result;
                        }
                    }
                }

                var fallbackResult = SearchForImageInDirectory(baseAssetsPath, mappedImageName, searchAllSubdirectories: true);
                if (fallbackResult != null)
                {
                    return fallbackResult;
                }
            }
            catch (Exception)
            {
            }

            return null;
        }
        
        /// <summary>
        /// Two passes. The first asks Directory.GetFiles for the exact name plus each extension.
        /// The second lists every file of each extension and compares lowercased names without
        /// extension. Extensions are tried in the order png, jpg, jpeg, webp, so a png wins over a
        /// jpg of the same name.
        /// </summary>
        private static string SearchForImageInDirectory(string directoryPath, string imageName, bool searchAllSubdirectories = false)
        {
            if (!Directory.Exists(directoryPath))
                return null;
                
            var searchOption = searchAllSubdirectories ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            var imageExtensions = new[] { ".png", ".jpg", ".jpeg", ".webp" };
            
            try
            {
                // First try exact matches with each extension
                foreach (var ext in imageExtensions)
                {
                    var pattern = imageName + ext;
                    // When several folders match in a recursive search, the first path GetFiles
                    // returns is used.
                    var matches = Directory.GetFiles(directoryPath, pattern, searchOption);
                    if (matches.Length > 0)
                    {
                        return matches[0];
                    }
                }
                
                // Then try case-insensitive matching by name without extension
                var nameWithoutExt = imageName.ToLower();
                foreach (var ext in imageExtensions)
                {
                    var allFiles = Directory.GetFiles(directoryPath, "*" + ext, searchOption);
                    foreach (var file in allFiles)
                    {
                        var fileNameWithoutExt = Path.GetFileNameWithoutExtension(file).ToLower();
                        if (fileNameWithoutExt == nameWithoutExt)
                        {
                            return file;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            
            return null;
        }
        
        /// <summary>
        /// Removes opening and closing left, center and right tags in both &lt;tag&gt; and [tag]
        /// form; all other markup is left for the tokenizer.
        /// </summary>
        private static string StripAlignmentTags(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;
                
            text = Regex.Replace(text, @"</?center>", "", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"</?left>", "", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"</?right>", "", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"\[/?center\]", "", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"\[/?left\]", "", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"\[/?right\]", "", RegexOptions.IgnoreCase);
            
            return text;
        }
        
        /// <summary>
        /// An exception while setting layout properties leads to a retry with a plain control. An
        /// exception from the constructor itself is thrown again from the catch block.
        /// </summary>
        private static FrameworkElement CreateFractionControl(string numerator, string denominator, double baseFontSize, double textScaleFactor)
        {
            try
            {
                var fractionControl = new QuadeLia.Extensions.Math.FractionControl(numerator, denominator, baseFontSize, textScaleFactor);
                fractionControl.HorizontalAlignment = HorizontalAlignment.Center;
                fractionControl.VerticalAlignment = VerticalAlignment.Center;
                fractionControl.Margin = new Thickness(4, 2, 4, 2);
                return fractionControl;
            }
            catch (Exception)
            {
                // Retry with a fraction control without margins
                return new QuadeLia.Extensions.Math.FractionControl(numerator, denominator, baseFontSize, textScaleFactor)
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
            }
        }

        /// <summary>
        /// Returns null when the expression yields no elements, and the caller then drops it. If
        /// building the control throws, it returns a Times New Roman TextBlock showing the raw
        /// expression.
        /// </summary>
        private static FrameworkElement CreateMathExpressionControl(string expression, double baseFontSize, double textScaleFactor)
        {
            try
            {
                // Parse the expression into MathElements
                var elements = ParseMathExpression(expression);
                
                if (elements.Count == 0)
                    return null;
                
                var mathExpression = new QuadeLia.Extensions.Math.MathExpression(elements, null, baseFontSize);
                var mathControl = new QuadeLia.Extensions.Math.MathExpressionControl(mathExpression, baseFontSize, textScaleFactor);
                mathControl.HorizontalAlignment = HorizontalAlignment.Center;
                mathControl.VerticalAlignment = VerticalAlignment.Center;
                
                return mathControl;
            }
            catch (Exception)
            {
                // Fallback to plain text
                return new Microsoft.UI.Xaml.Controls.TextBlock
                {
                    Text = expression,
                    FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Times New Roman"),
                    FontSize = baseFontSize,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
            }
        }

        /// <summary>
        /// Tokenizes from left to right with alternatives in priority order: mixed number, simple
        /// fraction, a single operator (+ - × ÷ =), an integer, then a run of letters, √,
        /// parentheses and ² ³ ⁻. Characters that match none of them, such as spaces, '.' and '*',
        /// are skipped. '1 1/2 + x' gives a mixed number (1, 1, 2), the operator '+' and the text
        /// 'x'.
        /// </summary>
        private static List<QuadeLia.Extensions.Math.MathElement> ParseMathExpression(string expression)
        {
            var elements = new List<QuadeLia.Extensions.Math.MathElement>();
            
            try
            {
                // Because '.' is not matched, '3.5' becomes two text elements, '3' and '5'.
                var regex = new Regex(@"(\d+)\s+(\d+)/(\d+)|(\d+)/(\d+)|([+\-×÷=])|(\d+)|([a-zA-Z√()²³⁻]+)", RegexOptions.IgnoreCase);
                var matches = regex.Matches(expression);
                
                
                foreach (Match match in matches)
                {
                    if (match.Groups[1].Success && match.Groups[2].Success && match.Groups[3].Success)
                    {
                        // Mixed number element: 1 1/2
                        var wholeNumber = match.Groups[1].Value;
                        var numerator = match.Groups[2].Value;
                        var denominator = match.Groups[3].Value;
                        
                        elements.Add(new QuadeLia.Extensions.Math.MixedNumberElement(wholeNumber, numerator, denominator));
                        
                    }
                    else if (match.Groups[4].Success && match.Groups[5].Success)
                    {
                        // Fraction element
                        var numerator = match.Groups[4].Value;
                        var denominator = match.Groups[5].Value;
                        
                        elements.Add(new QuadeLia.Extensions.Math.FractionElement(numerator, denominator));
                        
                    }
                    else if (match.Groups[6].Success)
                    {
                        // Operator element
                        var op = match.Groups[6].Value;
                        elements.Add(new QuadeLia.Extensions.Math.OperatorElement(op));
                    }
                    else if (match.Groups[7].Success)
                    {
                        // Number element (treat as text)
                        var number = match.Groups[7].Value;
                        elements.Add(new QuadeLia.Extensions.Math.TextElement(number));
                    }
                    else if (match.Groups[8].Success)
                    {
                        // Text element
                        var text = match.Groups[8].Value;
                        elements.Add(new QuadeLia.Extensions.Math.TextElement(text));
                    }
                }
            }
            catch (Exception)
            {
                // Fallback: create a single text element
                elements.Add(new QuadeLia.Extensions.Math.TextElement(expression));
            }
            
            return elements;
        }

        /// <summary>
        /// Removes markup and returns the plain text content.
        /// </summary>
        public static string StripMarkup(string markupText)
        {
            if (string.IsNullOrEmpty(markupText))
                return string.Empty;

            // The order matters. Images go first so their parameters are not read as other markup,
            // fractions become 'a/b', matrices are prepared and shown as '[Matrix]', and math
            // content is kept as written. The last regex unwraps bold, italic and paired tags and
            // deletes lone tags.
            markupText = HandleImageTags(markupText);
            markupText = Regex.Replace(markupText, @"\[fraction:([^/\]]+)/([^\]]+)\]", "$1/$2", RegexOptions.IgnoreCase);
            markupText = Regex.Replace(markupText, @"\[fractionString:numerator:([^,\]]+),denominator:([^\]]+)\]", "$1/$2", RegexOptions.IgnoreCase);
            var matrixPreparation = MatrixV1Contract.PrepareForRendering(markupText);
            markupText = Regex.Replace(matrixPreparation.Text, @"\[matrixV1Ref:[0-9]+\]", "[Matrix]", RegexOptions.CultureInvariant);
            markupText = Regex.Replace(markupText, @"\[math:([^\]]+)\]", "$1", RegexOptions.IgnoreCase);

            // A single pass with no rescanning; for example '**a** and <sup>2</sup>' becomes 'a
            // and 2'.
            var formattingPattern = @"\*\*([^*]+)\*\*|_([^_]+)_|<[^>]+>(.+?)</[^>]+>|<[^>]+>";
            return Regex.Replace(markupText, formattingPattern, "$1$2$3", RegexOptions.Singleline);
        }

    /// <summary>
    /// Manually clears the image URI cache.
    /// </summary>
    public static void ClearImageUriCache()
    {
        // Clears only name-to-URI entries. Decoded encrypted images stay cached, unlike with
        // ClearImageCache.
        lock (_imageUriCacheLock)
        {
            _imageUriCache.Clear();
        }
    }

    /// <summary>
    /// Gets current image URI cache statistics for performance monitoring.
    /// </summary>
    public static (int entryCount, string[] imageKeys) GetImageUriCacheStats()
    {
        // The snapshot is taken under the lock, so the count and the key list always agree.
        lock (_imageUriCacheLock)
        {
            return (_imageUriCache.Count, _imageUriCache.Keys.ToArray());
        }
    }

    /// <summary>
    /// Stub - iOS path resolution not needed on Windows.
    /// </summary>
    public static Task PreloadCommonImageUrisAsync()
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Resolves and caches the URIs of the given images.
    /// </summary>
    public static async Task PreloadSpecificImageUrisAsync(string[] imageNames)
    {
        // Resolution runs on a thread-pool thread and fills the URI cache, so later renders skip
        // the file-system search. Only URIs are resolved here; no bitmaps are decoded. A failure
        // for one name is swallowed and the loop continues.
        if (imageNames == null || imageNames.Length == 0)
            return;

        await Task.Run(() =>
        {
            try
            {
                var preloadedCount = 0;
                foreach (var imageName in imageNames)
                {
                    try
                    {
                        var resolvedUri = FindImageUri(imageName);
                        if (IsResolvedImageUriAvailable(resolvedUri))
                            preloadedCount++;
                    }
                    catch (Exception)
                    {
                        // Continue with other images even if one fails
                    }
                }
                
            }
            catch (Exception)
            {
            }
        });
    }

    /// <summary>
    /// Scans question content for image references and preloads the URIs for better performance.
    /// </summary>
    public static async Task PreloadImagesFromQuestionsAsync(IEnumerable<QuadeLia.Models.TestQuestion> questions)
    {
        // Collects distinct image names from each question's text, answers and explanation, using
        // the same name capture as the renderer, and then resolves them. A question whose text or
        // answers are null throws inside its own try and is skipped. Names already gathered from
        // it are kept.
        if (questions == null)
            return;
            
        await Task.Run(() =>
        {
            try
            {
                var imageNames = new HashSet<string>();
                // Pattern supports: [image:Name], [image:Name,w=...], [image:Name,ipad=...*calculatedScreenWidth,w=...], etc.
                var imagePattern = new Regex(@"\[image:([^,\]]+)(?:,([^\]]+))?\]", RegexOptions.IgnoreCase);
                
                // Extract image names from each question
                foreach (var question in questions)
                {
                    try
                    {
                        // Check question text
                        foreach (Match match in imagePattern.Matches(question.QuestionText))
                        {
                            if (match.Groups[1].Success)
                            {
                                var imageName = match.Groups[1].Value.Trim();
                                imageNames.Add(imageName);
                            }
                        }
                        
                        // Check answers and explanations
                        foreach (var answer in question.Answers)
                        {
                            foreach (Match match in imagePattern.Matches(answer))
                            {
                                if (match.Groups[1].Success)
                                {
                                    var imageName = match.Groups[1].Value.Trim();
                                    imageNames.Add(imageName);
                                }
                            }
                        }
                        
                        if (!string.IsNullOrEmpty(question.Explanation))
                        {
                            foreach (Match match in imagePattern.Matches(question.Explanation))
                            {
                                if (match.Groups[1].Success)
                                {
                                    var imageName = match.Groups[1].Value.Trim();
                                    imageNames.Add(imageName);
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Continue with other questions even if one fails
                    }
                }
                
                // Preload the discovered images
                if (imageNames.Count > 0)
                {
                    // Wait blocks this pool thread until the inner Task.Run finishes, so the
                    // returned task completes only after every name is resolved.
                    PreloadSpecificImageUrisAsync(imageNames.ToArray()).Wait();
                }
            }
            catch (Exception)
            {
            }
        });
    }

        #region Flag Missing Image Method
        
        
        /// <summary>
        /// Flags missing image name in Firestore for PRD requirement compliance
        /// </summary>
        private static void FlagMissingImage(string imageName)
        {
            // The send is started without awaiting it, and only exceptions thrown synchronously
            // reach the catch. A name stays in the set even if the send later fails, so it is not
            // sent again in this process.
            try
            {
                // Only report each missing image once per session
                if (_reportedMissingImages.Add(imageName))
                {
                    // Send flag to Firebase Bug Tracking
                    _ = FlagService.Instance.FlagMissingImageAsync(imageName);
                    
                }
            }
            catch (Exception)
            {
            }
        }
        
        #endregion

        #region Split Layout Support
        
        /// <summary>
        /// Calculates the actual width available for question content based on split layout constraints
        /// </summary>
        /// <param name="hostWidth">Full width of the split layout host</param>
        /// <param name="guidelinePercent">Current guideline percentage (0.35-0.65)</param>
        /// <param name="isQuestionOnLeft">Whether question is on left side</param>
        /// <param name="horizontalPadding">Padding to subtract (default 30px)</param>
        /// <returns>Available width for question content in pixels</returns>
        public static double GetQuestionPaneWidth(double hostWidth, double guidelinePercent, bool isQuestionOnLeft, double horizontalPadding = 30)
        {
            // A non-positive host width gives 0. The guideline is clamped, and the question side
            // takes that fraction when it is on the left or the remainder when it is on the right,
            // before padding is subtracted. With host 1200, an unclamped guideline of 0.4 and the
            // question on the right, the result is 1200 × 0.6 − 30 = 690.
            if (hostWidth <= 0)
                return 0;
                
            var clampedGuideline = LandscapeLayoutPreferences.ClampGuideline(guidelinePercent);
            var questionPercent = isQuestionOnLeft ? clampedGuideline : (1.0 - clampedGuideline);
            var paneWidth = hostWidth * questionPercent;
            
            // Subtract padding (ScrollViewer padding + container margins)
            return Math.Max(0, paneWidth - horizontalPadding);
        }
        
        /// <summary>
        /// Gets the appropriate content width for image sizing based on current layout mode
        /// </summary>
        /// <param name="isSplitLayout">Whether currently in split layout mode</param>
        /// <param name="hostWidth">Split layout host width (only used if isSplitLayout is true)</param>
        /// <param name="guidelinePercent">Split guideline percentage (only used if isSplitLayout is true)</param>
        /// <param name="isQuestionOnLeft">Whether question is on left (only used if isSplitLayout is true)</param>
        /// <param name="scrollViewerActualWidth">ScrollViewer actual width (from XAML)</param>
        /// <param name="horizontalPadding">Padding to subtract (default 30px)</param>
        /// <returns>Appropriate content width for image sizing</returns>
        public static double GetQuestionContentWidthForLayout(
            bool isSplitLayout, 
            double hostWidth, 
            double guidelinePercent, 
            bool isQuestionOnLeft, 
            double scrollViewerActualWidth, 
            double horizontalPadding = 30)
        {
            // Split layout prefers the pane width from the host, then the ScrollViewer width minus
            // padding, and returns 0 when neither is known. The adjust methods ignore non-positive
            // widths, so a 0 leaves content unchanged.
            if (!isSplitLayout)
            {
                // Stacked layout: use existing window-based logic
                return GetCurrentContentWidthForImages();
            }
            else
            {
                // Split layout: calculate actual available width
                if (hostWidth > 0)
                {
                    return GetQuestionPaneWidth(hostWidth, guidelinePercent, isQuestionOnLeft, horizontalPadding);
                }
                else if (scrollViewerActualWidth > 0)
                {
                    // Fallback: use ScrollViewer width minus padding
                    return Math.Max(0, scrollViewerActualWidth - horizontalPadding);
                }
                else
                {
                    // No valid width available - return 0 to indicate positioning issue
                    return 0;
                }
            }
        }
        
        /// <summary>
        /// Adjusts image and matrix sizing to fit the available width
        /// </summary>
        /// <param name="target">RichTextBlock containing images to adjust</param>
        /// <param name="availableWidth">Maximum width available</param>
        public static void AdjustImagesToFitAvailableWidth(RichTextBlock target, double availableWidth)
        {
            AdjustInlineContentToFitAvailableWidth(target, availableWidth);
        }

        /// <summary>
        /// Refits content that is already built: every image and MatrixControl inside the block's
        /// InlineUIContainers gets the new width. A null target or a non-positive width does
        /// nothing.
        /// </summary>
        public static void AdjustInlineContentToFitAvailableWidth(RichTextBlock target, double availableWidth)
        {
            if (target == null || availableWidth <= 0)
            {
                return;
            }

            var images = FindImagesInRichTextBlock(target).ToList();
            foreach (var image in images)
            {
                ApplyImageToFitAvailableWidth(image, availableWidth);
            }

            foreach (var matrix in FindMatrixControlsInRichTextBlock(target))
            {
                matrix.FitToAvailableWidth(availableWidth);
            }
        }

        public static void AdjustImagesForSplitLayout(RichTextBlock target, double hostWidth, double guidelinePercent, bool isQuestionOnLeft, double horizontalPadding = 30)
        {
            // Width comes from the split geometry alone; the cached window width is used only for
            // images whose Tag carries a ratio.
            var availableWidth = GetQuestionPaneWidth(hostWidth, guidelinePercent, isQuestionOnLeft, horizontalPadding);
            AdjustImagesToFitAvailableWidth(target, availableWidth);
        }
        
        /// <summary>
        /// Resets image sizing to stacked layout mode
        /// </summary>
        /// <param name="target">RichTextBlock containing images to adjust</param>
        public static void AdjustImagesForStackedLayout(RichTextBlock target)
        {
            // Use current window width for stacked mode
            AdjustImagesToFitAvailableWidth(target, GetCurrentContentWidthForImages());
        }
        
        /// <summary>
        /// Applies width constraint to a single image
        /// </summary>
        /// <param name="image">Image to resize</param>
        /// <param name="availableWidth">Maximum width available</param>
        private static void ApplyImageToFitAvailableWidth(Microsoft.UI.Xaml.Controls.Image image, double availableWidth)
        {
            // An image built here has a ratio in Tag, so its target width is ratio × cached
            // content width, recomputed from scratch. Other images keep their Width, or take the
            // full safe width when Width is unset (NaN fails the > 0 test). The result is capped
            // at availableWidth − 2. With ratio 0.5, content 1011 and available 400, the width
            // becomes min(505.5, 398) = 398.
            if (availableWidth <= 0)
                return;

            // Ensure minimum margin from edges
            var safeWidth = Math.Max(0, availableWidth - 2);
            
            // Get current width (derived from window percentage)
            var currentWidth = 0d;
            // Prefer explicit Tag ratio from markup when present
            double? ratio = TryGetImageWidthRatio(image.Tag);
            if (ratio.HasValue)
            {
                currentWidth = GetCurrentContentWidthForImages() * Math.Clamp(ratio.Value, 0, 1);
            }
            else
            {
                currentWidth = image.Width > 0 ? image.Width : safeWidth;
            }

            // Apply constraints: ensure the image fits within safe width
            image.MaxWidth = availableWidth; // Update MaxWidth as well
            var constrainedWidth = Math.Min(currentWidth, safeWidth);
            // Differences of one pixel or less are left alone, so repeated refits at nearly the
            // same width do not keep rewriting Width.
            if (Math.Abs(image.Width - constrainedWidth) > 1)
                image.Width = constrainedWidth;
        }

        /// <summary>
        /// Returns null for images without ImageSizingMetadata, such as images created outside this
        /// parser.
        /// </summary>
        private static double? TryGetImageWidthRatio(object tagObj)
        {
            if (tagObj is ImageSizingMetadata metadata)
            {
                return metadata.WidthRatio;
            }

            return null;
        }
        
        /// <summary>
        /// Finds all Image elements within a RichTextBlock by searching Visual Tree
        /// </summary>
        /// <param name="richTextBlock">RichTextBlock to search</param>
        /// <returns>Collection of Image elements</returns>
        private static IEnumerable<Microsoft.UI.Xaml.Controls.Image> FindImagesInRichTextBlock(RichTextBlock richTextBlock)
        {
            // Only images inside InlineUIContainers of Paragraph blocks are found. Enumeration is
            // lazy and walks each container's visual tree.
            foreach (var block in richTextBlock.Blocks)
            {
                if (block is Paragraph paragraph)
                {
                    foreach (var inline in paragraph.Inlines)
                    {
                        if (inline is InlineUIContainer container)
                        {
                            foreach (var image in FindImageDescendants(container.Child))
                            {
                                yield return image;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same block and inline walk as FindImagesInRichTextBlock but for MatrixControl, with a
        /// null check; internal so other code in the assembly can reach the matrices.
        /// </summary>
        internal static IEnumerable<MatrixControl> FindMatrixControlsInRichTextBlock(RichTextBlock richTextBlock)
        {
            if (richTextBlock == null)
            {
                yield break;
            }

            foreach (var block in richTextBlock.Blocks)
            {
                if (block is not Paragraph paragraph)
                {
                    continue;
                }

                foreach (var inline in paragraph.Inlines)
                {
                    if (inline is not InlineUIContainer container)
                    {
                        continue;
                    }

                    foreach (var matrix in FindMatrixDescendants(container.Child))
                    {
                        yield return matrix;
                    }
                }
            }
        }

        private static IEnumerable<MatrixControl> FindMatrixDescendants(DependencyObject root)
        {
            // Stops at the first MatrixControl on each branch and does not look inside it, so a
            // matrix nested in another is not returned separately.
            if (root is MatrixControl matrix)
            {
                yield return matrix;
                yield break;
            }

            var childCount = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < childCount; i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                foreach (var descendant in FindMatrixDescendants(child))
                {
                    yield return descendant;
                }
            }
        }
        
        /// <summary>
        /// Recursively finds all Image elements within a DependencyObject tree
        /// </summary>
        /// <param name="root">Root element to search from</param>
        /// <returns>Collection of Image elements</returns>
        private static IEnumerable<Microsoft.UI.Xaml.Controls.Image> FindImageDescendants(DependencyObject root)
        {
            // Check if current element is an Image
            if (root is Microsoft.UI.Xaml.Controls.Image image)
            {
                yield return image;
            }
            
            // Search through visual children
            int childCount = VisualTreeHelper.GetChildrenCount(root);
            // Unlike the matrix search, this walk continues into children after a match.
            for (int i = 0; i < childCount; i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                foreach (var descendant in FindImageDescendants(child))
                {
                    yield return descendant;
                }
            }
        }
        
        #endregion

        #region Matrix Control Creation

        /// <summary>
        /// Creates a MatrixControl for inline display within RTB content.
        /// </summary>
        private static FrameworkElement CreateMatrixControl(
            MatrixV1Value matrixValue,
            double baseFontSize = 21.0,
            double textScaleFactor = 1.0,
            FontWeight? fontWeight = null,
            FontStyle? fontStyle = null,
            SolidColorBrush foreground = null)
        {
            // Wrapper formatting goes straight to the control. During a parse with an override
            // width the matrix is fitted at once; otherwise it keeps its natural size until a
            // later refit. Any failure yields the unavailable fallback.
            try
            {
                var matrixControl = new MatrixControl(matrixValue.ToArray(), baseFontSize, textScaleFactor)
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                matrixControl.ApplyInlineFormatting(fontWeight, fontStyle, foreground);
                if (_availableImageWidthOverride is > 0)
                {
                    matrixControl.FitToAvailableWidth(_availableImageWidthOverride.Value);
                }

                return matrixControl;
            }
            catch (Exception)
            {
                return CreateMatrixUnavailableFallback(baseFontSize, textScaleFactor);
            }
        }

        /// <summary>
        /// In packaged builds it tries the MatrixUnavailable string resource, and keeps the English
        /// text if the lookup fails or returns a blank string. Unpackaged builds always show the
        /// English text.
        /// </summary>
        private static FrameworkElement CreateMatrixUnavailableFallback(double baseFontSize, double textScaleFactor)
        {
            var text = "Matrix unavailable";
            if (AppEnvironmentService.IsPackaged)
            {
                try
                {
                    var localizedText = Windows.ApplicationModel.Resources.ResourceLoader
                        .GetForViewIndependentUse()
                        .GetString("MatrixUnavailable");
                    if (!string.IsNullOrWhiteSpace(localizedText))
                    {
                        text = localizedText;
                    }
                }
                catch
                {
                    // Keep the accessible English fallback when localized resources are unavailable.
                }
            }

            var fallback = new TextBlock
            {
                Text = text,
                FontSize = baseFontSize * textScaleFactor,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            };
            // The same text is set as the automation name, so screen readers announce the fallback
            // instead of an unnamed text element.
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(fallback, text);
            return fallback;
        }

        #endregion
    }
}
