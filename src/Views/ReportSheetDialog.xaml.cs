/*
 * A content-problem report dialog. The user picks a category chip (when the scenario shows them),
 * types details, and sends through ReportSheetSubmissionCoordinator. Every chip click and text
 * edit saves a draft to ReportSheetLocalStore under the request's DraftKey, so closing the dialog,
 * or a failed send, keeps the text. The flags _isSubmitting, _resultShown and _isFailureResult
 * decide what the footer, the Send button and the Cancel/Dismiss routing do. The footer rewires
 * its Click handlers for each phase: compose, result with Done, and failure with Try again and
 * Keep draft. OnLoaded must apply the scenario before restoring the draft, so the chips exist
 * before one is checked.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using QuadeLia.Models;
using QuadeLia.Services;
using static QuadeLia.Services.FeedbackManager;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.UI;
using Windows.UI.ViewManagement;

namespace QuadeLia.Views
{
    public sealed partial class ReportSheetDialog : ContentDialog
    {
        #region Constants

        /// <summary>
        /// The counter appears once the text reaches this many characters: 1399 hides it and 1400
        /// shows "1400 / 1500". The 1500 in that text is a separate literal in OnDetailsTextChanged
        /// and does not come from this constant.
        /// </summary>
        private const int CharacterCounterThreshold = 1400;
        /// <summary>
        /// ApplyComposeMode switches to compose mode when the dialog height is above zero but below
        /// this many pixels, which hides the context subtitle texts.
        /// </summary>
        private const int ComposeModeHeightThreshold = 560;
        /// <summary>
        /// Delay before a success or queued result hides the dialog by itself. Any user
        /// interaction, or a reduced-motion setting, stops it.
        /// </summary>
        private const int AutoDismissMs = 1400;
        /// <summary>
        /// Labels that the footer buttons swap between. SaveForLaterButtonText goes on the Cancel
        /// button only after a failed send.
        /// </summary>
        private const string SendReportButtonText = "Send report";
        private const string DoneButtonText = "Done";
        private const string TryAgainButtonText = "Try again";
        private const string SaveForLaterButtonText = "Keep draft";
        /// <summary>
        /// The Send button uses the default size while composing and the larger Done size on a
        /// success or queued result.
        /// </summary>
        private const double SendButtonDefaultFontSize = 14;
        private const double SendButtonDoneFontSize = 16;
        private const double SendButtonDoneMinWidth = 176;
        /// <summary>
        /// The base size and font family go both to the RichTextBlock created for each context
        /// section and to MarkupParser, so the parsed text matches the block's defaults.
        /// </summary>
        private const double ContextMarkupBaseFontSize = 14;
        private const string ContextMarkupFontFamily = "Times New Roman";
        /// <summary>
        /// Both chevron icons get the same one of these two glyphs, chosen by _isContextExpanded in
        /// UpdateContextExpandVisuals.
        /// </summary>
        private const string ChevronDownGlyph = "\uE70D";
        private const string ChevronUpGlyph = "\uE70E";

        #endregion

        #region Layout Rules

        /// <summary>
        /// The padding used while composing or on failure, and the wider padding used for the
        /// centred Done button.
        /// </summary>
        private static readonly Thickness SendButtonDefaultPadding = new(16, 8, 16, 8);
        private static readonly Thickness SendButtonDonePadding = new(32, 12, 32, 12);

        /// <summary>
        /// ApplySurfaceBackground paints the dialog and its main areas white. The gray is used only
        /// for the subject context card.
        /// </summary>
        private static readonly Color ReportSheetSurfaceGray = Color.FromArgb(255, 242, 242, 247);
        private static readonly Color ReportSheetSurfaceWhite = Color.FromArgb(255, 255, 255, 255);

        // Category chip visual states
        private static readonly SolidColorBrush ChipSelectedBackground = new(Color.FromArgb(255, 235, 245, 255));
        /// <summary>
        /// These brushes are static, so every dialog instance and every chip shares the same brush
        /// objects.
        /// </summary>
        private static readonly SolidColorBrush ChipSelectedBorder = new(Color.FromArgb(255, 0, 122, 255));
        private static readonly SolidColorBrush ChipSelectedForeground = new(Color.FromArgb(255, 0, 122, 255));
        /// <summary>
        /// Unchecked chips, including one whose IsChecked is null, get these brushes.
        /// </summary>
        private static readonly SolidColorBrush ChipNormalBackground = new(Color.FromArgb(255, 242, 242, 247));
        private static readonly SolidColorBrush ChipNormalBorder = new(Color.FromArgb(255, 209, 209, 214));
        private static readonly SolidColorBrush ChipNormalForeground = new(Color.FromArgb(255, 28, 28, 30));

        // DETAILS header tints
        private static readonly SolidColorBrush DetailsRequiredForeground = new(Color.FromArgb(255, 0, 122, 255));
        /// <summary>
        /// This grey is used when the selected category makes details optional. It goes on the
        /// "Optional" label and the details box border.
        /// </summary>
        private static readonly SolidColorBrush DetailsOptionalForeground = new(Color.FromArgb(255, 142, 142, 147));
        private static readonly SolidColorBrush DetailsRequiredBorderBrush = new(Color.FromArgb(255, 0, 122, 255));
        private static readonly SolidColorBrush DetailsOptionalBorderBrush = new(Color.FromArgb(255, 209, 209, 214));

        // Result icon colours
        private static readonly Color SuccessIconCircleColor = Color.FromArgb(255, 52, 199, 89);
        /// <summary>
        /// Circle colours for the result overlay: failure on any send that neither succeeded nor
        /// queued, queued on an offline save.
        /// </summary>
        private static readonly Color FailureIconCircleColor = Color.FromArgb(255, 255, 59, 48);
        private static readonly Color QueuedIconCircleColor = Color.FromArgb(255, 255, 149, 0);

        #endregion

        #region Private Fields

        /// <summary>
        /// Supplied by the caller and never null (the constructor throws otherwise). It provides
        /// DraftKey, context texts, questions and category resolution.
        /// </summary>
        private readonly ReportSheetRequest _request;
        /// <summary>
        /// Taken from the request once at construction. It decides which zones, cards and expand
        /// buttons appear.
        /// </summary>
        private readonly ReportSheetScenarioConfig _config;
        /// <summary>
        /// Holds the chips in the order of _config.Chips. BuildChipButtons rebuilds it, and
        /// SetSelectedCategory and RefreshAllChipVisuals walk it.
        /// </summary>
        private readonly List<ToggleButton> _chipButtons = new();
        /// <summary>
        /// One source for the whole dialog lifetime and never replaced. Once any interaction or
        /// button cancels it, any later auto-dismiss delay ends at once with a cancellation.
        /// </summary>
        private readonly CancellationTokenSource _autoDismissCts = new();

        /// <summary>
        /// Null means no chip is chosen. When the category zone is shown, this blocks sending and
        /// hides the Required/Optional label.
        /// </summary>
        private IssueCategory? _selectedCategory;
        /// <summary>
        /// Starts as a new GUID for each dialog. RestoreDraft replaces it with the draft's id, so a
        /// resumed draft and every retry send and save under the same id.
        /// </summary>
        private string _reportId = Guid.NewGuid().ToString();
        /// <summary>
        /// Records the mode last applied, so ApplyComposeMode changes visibility only when the mode
        /// actually flips.
        /// </summary>
        private bool _isComposeMode;
        private bool _isContextExpanded;
        /// <summary>
        /// True only while SubmitAsync is awaited. It disables Send and makes OnSendButtonClick
        /// ignore repeat clicks.
        /// </summary>
        private bool _isSubmitting;
        /// <summary>
        /// True while the result overlay is visible. UpdateSendState then leaves the Send button's
        /// enabled state to the footer configuration.
        /// </summary>
        private bool _resultShown;
        /// <summary>
        /// Set together with _resultShown. It routes Cancel to the save-for-later path and keeps
        /// Dismiss from acting as Done after a failure.
        /// </summary>
        private bool _isFailureResult;
        /// <summary>
        /// Set by any pointer press or key press on the dialog. The auto-dismiss task checks it
        /// after its delay.
        /// </summary>
        private bool _userInteracted;
        /// <summary>
        /// True while SetSelectedCategory sets IsChecked on the chips, so OnChipClick ignores
        /// anything raised during that sync.
        /// </summary>
        private bool _isSyncingChipSelection;

        #endregion

        #region Constructor

        /// <summary>
        /// Throws ArgumentNullException when request is null. Only fields and event hooks are set
        /// here, and all UI population waits for Loaded. FullSizeDesired false keeps the
        /// ContentDialog from stretching to the full window height.
        /// </summary>
        public ReportSheetDialog(ReportSheetRequest request)
        {
            _request = request ?? throw new ArgumentNullException(nameof(request));
            _config = request.Config;

            InitializeComponent();

            FullSizeDesired = false;
            Loaded += OnLoaded;
            // Both pointer presses and key presses count as interaction, which cancels any pending
            // auto-dismiss.
            PointerPressed += OnUserInteraction;
            KeyDown += OnUserInteraction;
        }

        #endregion

        #region Lifecycle

        /// <summary>
        /// Order matters. ApplyScenarioConfiguration builds the chips before RestoreDraft can check
        /// one. RestoreDraft sets the category and text before UpdateDetailsLabel and
        /// UpdateSendState read them. The expanded context is awaited before the chevrons are
        /// synced and focus moves to the details box.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            ApplyScenarioConfiguration();
            RestoreDraft();
            ApplyDuplicateNotice();
            UpdateDetailsLabel();
            UpdateSendState();
            UpdateScrollContentWidth();
            RefreshAllChipVisuals();
            ApplyContextIconAsset();
            // Each markup section is awaited in turn, so focus lands on the details box only after
            // all sections have parsed.
            await LoadExpandableContextAsync();
            UpdateContextExpandVisuals();

            DetailsTextBox.Focus(FocusState.Programmatic);
        }

        #endregion

        #region Scenario Application

        /// <summary>
        /// Fills the header, the context card titles and the expand buttons from the config, then
        /// builds chips when the category zone is shown. For example, ContextExpandable true with
        /// ShowContextIcon true shows only SubjectContextExpandButton. When ContextExpandable is
        /// false, neither button shows.
        /// </summary>
        private void ApplyScenarioConfiguration()
        {
            SheetTitleText.Text = _config.SheetTitle;
            // The category is still null at this point, so with a category zone the footer starts
            // on the prompt to choose a category.
            UpdateFooterHelperText();

            ContextTitleText.Text = _request.ContextTitle ?? string.Empty;
            ApplyIconContextCardTitles();

            // Context expand affordance depends on surface AND layout
            bool shouldShowExpandAffordance = _config.ContextExpandable;
            ContextExpandButton.Visibility = shouldShowExpandAffordance && !_config.ShowContextIcon
                ? Visibility.Visible
                : Visibility.Collapsed;
            SubjectContextExpandButton.Visibility = shouldShowExpandAffordance && _config.ShowContextIcon
                ? Visibility.Visible
                : Visibility.Collapsed;

            // Default to collapsed state whenever the dialog loads
            ContextExpandedPanel.Visibility = Visibility.Collapsed;
            // Both panels are collapsed and the flag is reset, so the later
            // UpdateContextExpandVisuals shows the closed chevron on both cards.
            SubjectContextExpandedPanel.Visibility = Visibility.Collapsed;
            _isContextExpanded = false;

            ApplyContextPresentation();
            ApplySurfaceBackground();

            // Chips are built only when the zone is visible. Otherwise _chipButtons stays empty
            // and the category stays null unless a draft restores one.
            CategoryZone.Visibility = _config.ShowsCategoryZone ? Visibility.Visible : Visibility.Collapsed;

            if (_config.ShowsCategoryZone)
            {
                BuildChipButtons();
            }
        }

        /// <summary>
        /// The icon layout shows SubjectContextCard and returns early, leaving ContextSectionLabel
        /// as ApplyIconContextCardTitles set it (collapsed). The plain layout shows ContextCard,
        /// and its section label appears only when the config label is not blank.
        /// </summary>
        private void ApplyContextPresentation()
        {
            if (_config.ShowContextIcon)
            {
                SubjectContextCard.Visibility = Visibility.Visible;
                ContextCard.Visibility = Visibility.Collapsed;
                return;
            }

            SubjectContextCard.Visibility = Visibility.Collapsed;
            ContextCard.Visibility = Visibility.Visible;

            string sectionLabel = _config.ContextSectionLabel;
            bool hasSectionLabel = !string.IsNullOrWhiteSpace(sectionLabel);
            ContextSectionLabel.Text = sectionLabel ?? string.Empty;
            ContextSectionLabel.Visibility = hasSectionLabel
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        private void ApplySurfaceBackground()
        {
            // One white brush is shared by five elements, while the subject card gets its own gray
            // brush, so the icon card stands out against the white surface.
            SolidColorBrush whiteSurfaceBrush = new(ReportSheetSurfaceWhite);
            Background = whiteSurfaceBrush;
            RootGrid.Background = whiteSurfaceBrush;
            HeaderGrid.Background = whiteSurfaceBrush;
            FooterGrid.Background = whiteSurfaceBrush;
            MainScrollViewer.Background = whiteSurfaceBrush;
            SubjectContextCard.Background = new SolidColorBrush(ReportSheetSurfaceGray);
        }

        private void ApplyContextIconAsset()
        {
            string? contextIconAsset = _request.ContextIconAsset ?? _config.ContextIconAsset;
            if (string.IsNullOrWhiteSpace(contextIconAsset))
            {
                SubjectContextIcon.Source = null;
                SubjectContextIcon.Visibility = Visibility.Collapsed;
                return;
            }

            SubjectContextIcon.Visibility = Visibility.Visible;

            try
            {
                if (!contextIconAsset.StartsWith("ms-appx:///", StringComparison.OrdinalIgnoreCase))
                {
                    // TrimStart removes any leading slashes so the prefix's own slashes are not
                    // doubled.
                    contextIconAsset = "ms-appx:///" + contextIconAsset.TrimStart('/');
                }

                SubjectContextIcon.Source = new BitmapImage(new Uri(contextIconAsset));
            }
            catch (Exception)
            {
                SubjectContextIcon.Source = null;
                SubjectContextIcon.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Applies only to the icon layout. With a subtitle, the primary line is the context title
        /// and the secondary line is the subtitle. Without one, the config's section label moves up
        /// to the primary line and the title becomes the secondary line.
        /// </summary>
        private void ApplyIconContextCardTitles()
        {
            if (!_config.ShowContextIcon)
            {
                return;
            }

            ContextSectionLabel.Visibility = Visibility.Collapsed;

            if (!string.IsNullOrWhiteSpace(_request.ContextSubtitle))
            {
                SubjectContextText.Text = _request.ContextTitle ?? string.Empty;
                SubjectContextSecondaryText.Text = _request.ContextSubtitle;
            }
            else
            {
                SubjectContextText.Text = _config.ContextSectionLabel ?? string.Empty;
                SubjectContextSecondaryText.Text = _request.ContextTitle ?? string.Empty;
            }

            UpdateSubjectContextSecondaryVisibility();
        }

        /// <summary>
        /// Hides the secondary line whenever its text is blank. ApplyComposeMode calls this when
        /// leaving compose mode, so an empty line stays hidden instead of being forced visible.
        /// </summary>
        private void UpdateSubjectContextSecondaryVisibility()
        {
            if (!_config.ShowContextIcon)
            {
                return;
            }

            SubjectContextSecondaryText.Visibility = string.IsNullOrWhiteSpace(SubjectContextSecondaryText.Text)
                ? Visibility.Collapsed
                : Visibility.Visible;
        }

        #endregion

        #region Category Chips

        /// <summary>
        /// Clears both ChipPanel and _chipButtons first, so a rebuild never duplicates chips. Each
        /// chip's Tag holds its IssueCategory, which OnChipClick casts back and SetSelectedCategory
        /// compares against.
        /// </summary>
        private void BuildChipButtons()
        {
            ChipPanel.Items.Clear();
            _chipButtons.Clear();

            foreach (ReportSheetChipOption chipOption in _config.Chips)
            {
                ToggleButton chipButton = new()
                {
                    Content = chipOption.Label,
                    Style = (Style)Resources["ReportSheetChipStyle"],
                    Tag = chipOption.Category
                };

                WireChipButton(chipButton);
                _chipButtons.Add(chipButton);
                ChipPanel.Items.Add(chipButton);
            }

            RefreshAllChipVisuals();
        }

        /// <summary>
        /// The Loaded handler applies the brushes again once the chip is in the tree, so its
        /// colours match IsChecked even if it was checked before loading.
        /// </summary>
        private void WireChipButton(ToggleButton button)
        {
            button.Click += OnChipClick;
            button.Loaded += (_, _) => ApplyChipVisual(button);
        }

        /// <summary>
        /// Colours are set directly from IsChecked. Only true counts as selected, and false or null
        /// get the normal brushes.
        /// </summary>
        private void ApplyChipVisual(ToggleButton? chip)
        {
            if (chip is null)
            {
                return;
            }

            bool isChecked = chip.IsChecked == true;

            if (isChecked)
            {
                chip.Background = ChipSelectedBackground;
                chip.BorderBrush = ChipSelectedBorder;
                chip.Foreground = ChipSelectedForeground;
                return;
            }

            chip.Background = ChipNormalBackground;
            chip.BorderBrush = ChipNormalBorder;
            chip.Foreground = ChipNormalForeground;
        }

        /// <summary>
        /// Re-applies brushes to every chip from its current IsChecked without changing any
        /// selection.
        /// </summary>
        private void RefreshAllChipVisuals()
        {
            foreach (ToggleButton chip in _chipButtons)
            {
                ApplyChipVisual(chip);
            }
        }

        #endregion

        #region Draft Persistence

        /// <summary>
        /// Does nothing when no draft exists for the key. A stored category that is blank or fails
        /// Enum.TryParse is ignored and leaves no selection. SelectCategory does not persist, so
        /// restoring does not write the draft back through that path.
        /// </summary>
        private void RestoreDraft()
        {
            ReportSheetLocalStore.DraftRecord? existingDraft = ReportSheetLocalStore.LoadDraft(_request.DraftKey);
            if (existingDraft is null)
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(existingDraft.FeedbackId))
            {
                // Keeping the draft's id makes a resumed report reuse the id it was saved under.
                _reportId = existingDraft.FeedbackId;
            }

            if (!string.IsNullOrWhiteSpace(existingDraft.Category)
                && Enum.TryParse(existingDraft.Category, out IssueCategory category))
            {
                SelectCategory(category);
            }

            DetailsTextBox.Text = existingDraft.Description ?? string.Empty;
        }

        /// <summary>
        /// Shown only when the store has a previous send for this DraftKey. The UTC time is
        /// converted to local time and formatted with "d MMM" in the current culture, which gives
        /// the day number and the abbreviated month name.
        /// </summary>
        private void ApplyDuplicateNotice()
        {
            if (!ReportSheetLocalStore.TryGetRecentReportDate(_request.DraftKey, out DateTime sentUtc))
            {
                DuplicateNoticeText.Visibility = Visibility.Collapsed;
                return;
            }

            string friendlyDate = sentUtc.ToLocalTime().ToString("d MMM", CultureInfo.CurrentCulture);
            DuplicateNoticeText.Text = $"You reported this on {friendlyDate}";
            DuplicateNoticeText.Visibility = Visibility.Visible;
        }

        #endregion

        #region Category Selection

        /// <summary>
        /// Ignores clicks raised during a programmatic sync and clicks from anything that is not a
        /// ToggleButton. Clicking the already selected chip toggles it off, but SetSelectedCategory
        /// sets it back to checked, so a chip click can only change the selection, never clear it.
        /// </summary>
        private void OnChipClick(object sender, RoutedEventArgs e)
        {
            if (_isSyncingChipSelection || sender is not ToggleButton toggledChip)
            {
                return;
            }

            IssueCategory category = (IssueCategory)toggledChip.Tag;
            SetSelectedCategory(category, persistDraft: true);
        }

        /// <summary>
        /// Single-select: a chip ends checked only when its Tag equals the category, and null
        /// unchecks every chip. The guard flag is cleared in finally, so OnChipClick is never left
        /// blocked. Label, send state and the optional draft save follow in that order.
        /// </summary>
        private void SetSelectedCategory(
            IssueCategory? category,
            bool persistDraft = false)
        {
            _isSyncingChipSelection = true;

            try
            {
                _selectedCategory = category;

                foreach (ToggleButton chip in _chipButtons)
                {
                    chip.IsChecked = category.HasValue && Equals(chip.Tag, category.Value);
                    ApplyChipVisual(chip);
                }
            }
            finally
            {
                _isSyncingChipSelection = false;
            }

            UpdateDetailsLabel();
            UpdateSendState();

            if (persistDraft)
            {
                PersistDraft();
            }
        }

        /// <summary>
        /// Used by RestoreDraft. It selects without saving the draft.
        /// </summary>
        private void SelectCategory(IssueCategory category)
        {
            SetSelectedCategory(category);
        }

        #endregion

        #region Context Expand

        /// <summary>
        /// Toggles the shared flag. Both cards' panels follow it, but only the visible card shows
        /// the change.
        /// </summary>
        private void OnContextExpandClick(object sender, RoutedEventArgs e)
        {
            _isContextExpanded = !_isContextExpanded;
            UpdateContextExpandVisuals();
        }

        /// <summary>
        /// Both panels and both chevrons are set together, so switching layouts never leaves them
        /// disagreeing.
        /// </summary>
        private void UpdateContextExpandVisuals()
        {
            Visibility expandedVisibility = _isContextExpanded ? Visibility.Visible : Visibility.Collapsed;
            string glyph = _isContextExpanded ? ChevronUpGlyph : ChevronDownGlyph;

            ContextExpandedPanel.Visibility = expandedVisibility;
            SubjectContextExpandedPanel.Visibility = expandedVisibility;
            ContextExpandChevronIcon.Glyph = glyph;
            SubjectContextExpandChevronIcon.Glyph = glyph;
        }

        /// <summary>
        /// Returns the expanded panel of whichever card the config shows: the subject panel for the
        /// icon layout, the plain panel otherwise.
        /// </summary>
        private StackPanel GetActiveExpandedPanel()
        {
            return _config.ShowContextIcon ? SubjectContextExpandedPanel : ContextExpandedPanel;
        }

        /// <summary>
        /// Runs only for expandable contexts and clears the panel first. Question surfaces add up
        /// to four markup sections in a fixed order, and the whole-test surface adds one plain
        /// section. Any other surface leaves the panel empty. Blank sections are skipped inside the
        /// helpers.
        /// </summary>
        private async Task LoadExpandableContextAsync()
        {
            if (!_config.ContextExpandable)
            {
                return;
            }

            StackPanel expandedPanel = GetActiveExpandedPanel();
            expandedPanel.Children.Clear();

            switch (_config.Surface)
            {
                case ReportSheetSurface.ReviewQuestion:
                    await AddExpandedMarkupSectionAsync("QUESTION", _request.ReviewQuestion?.QuestionText, expandedPanel);
                    // Answers are numbered with letters by BuildReviewQuestionAnswersMarkup, so
                    // the lines can be matched to what the user picked.
                    await AddExpandedMarkupSectionAsync("ANSWERS", BuildReviewQuestionAnswersMarkup(_request.ReviewQuestion), expandedPanel);
                    await AddExpandedMarkupSectionAsync("CORRECT ANSWER", _request.ReviewQuestion?.CorrectAnswer, expandedPanel);
                    await AddExpandedMarkupSectionAsync("EXPLANATION", _request.ReviewQuestion?.Explanation, expandedPanel);
                    break;

                case ReportSheetSurface.TestQuestion:
                    await AddExpandedMarkupSectionAsync("QUESTION", _request.TestQuestion?.QuestionText, expandedPanel);
                    await AddExpandedMarkupSectionAsync("ANSWERS", BuildTestQuestionAnswersMarkup(_request.TestQuestion), expandedPanel);
                    await AddExpandedMarkupSectionAsync("CORRECT ANSWER", _request.TestQuestion?.GetCorrectAnswerText(), expandedPanel);
                    await AddExpandedMarkupSectionAsync("EXPLANATION", _request.TestQuestion?.Explanation, expandedPanel);
                    break;

                case ReportSheetSurface.WholeTest:
                    AddExpandedPlainSection("TEST DETAILS", _request.ContextExpandedText, expandedPanel);
                    break;
            }
        }

        /// <summary>
        /// Blank markup adds nothing. The section is added to the panel before its markup is
        /// parsed, so sections keep their order and the block fills in once parsing finishes.
        /// </summary>
        private async Task AddExpandedMarkupSectionAsync(
            string label,
            string? markupText,
            StackPanel? targetPanel = null)
        {
            if (string.IsNullOrWhiteSpace(markupText))
            {
                return;
            }

            targetPanel ??= GetActiveExpandedPanel();

            StackPanel sectionPanel = new() { Spacing = 4 };
            sectionPanel.Children.Add(CreateSectionLabel(label));

            RichTextBlock markupBlock = CreateContextRichTextBlock();
            sectionPanel.Children.Add(markupBlock);
            targetPanel.Children.Add(sectionPanel);

            await LoadParsedMarkupIntoRichTextBlockAsync(markupBlock, markupText, ContextMarkupBaseFontSize);
        }

        /// <summary>
        /// Like the markup section, but the text is shown as given in a wrapping TextBlock, with no
        /// parsing.
        /// </summary>
        private void AddExpandedPlainSection(
            string label,
            string? text,
            StackPanel? targetPanel = null)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            targetPanel ??= GetActiveExpandedPanel();

            StackPanel sectionPanel = new() { Spacing = 4 };
            sectionPanel.Children.Add(CreateSectionLabel(label));
            sectionPanel.Children.Add(new TextBlock
            {
                Text = text,
                FontFamily = new FontFamily("Segoe UI Variable Text"),
                FontSize = 13,
                Foreground = new SolidColorBrush(Color.FromArgb(255, 58, 58, 60)),
                TextWrapping = TextWrapping.Wrap
            });
            targetPanel.Children.Add(sectionPanel);
        }

        /// <summary>
        /// The grey label style comes from the dialog's Resources under the key shown.
        /// </summary>
        private TextBlock CreateSectionLabel(string label)
        {
            return new TextBlock
            {
                Text = label,
                Style = (Style)Resources["ReportSheetSectionLabelGreyStyle"]
            };
        }

        /// <summary>
        /// Creates an empty block with the context font, size and colour, with text selection
        /// turned off.
        /// </summary>
        private static RichTextBlock CreateContextRichTextBlock()
        {
            return new RichTextBlock
            {
                FontFamily = new FontFamily(ContextMarkupFontFamily),
                FontSize = ContextMarkupBaseFontSize,
                Foreground = new SolidColorBrush(Color.FromArgb(255, 58, 58, 60)),
                TextWrapping = TextWrapping.WrapWholeWords,
                IsTextSelectionEnabled = false
            };
        }

        /// <summary>
        /// Clears the target, then parses the markup at the current context width. If parsing
        /// throws, the raw markup is shown as one plain paragraph so the content stays readable.
        /// </summary>
        private async Task LoadParsedMarkupIntoRichTextBlockAsync(
            RichTextBlock targetBlock,
            string markupText,
            double baseFontSize)
        {
            targetBlock.Blocks.Clear();

            if (string.IsNullOrWhiteSpace(markupText))
            {
                return;
            }

            try
            {
                RichTextBlock parsedBlock = await MarkupParser.ParseToRichTextBlockAsync(
                    markupText,
                    baseFontSize,
                    ContextMarkupFontFamily,
                    1.0,
                    GetContextContentWidth());

                MoveRichTextBlocks(parsedBlock, targetBlock);
            }
            catch (Exception)
            {
                Paragraph fallbackParagraph = new();
                fallbackParagraph.Inlines.Add(new Run { Text = markupText });
                targetBlock.Blocks.Add(fallbackParagraph);
            }
        }

        /// <summary>
        /// Moves blocks one at a time from the front, keeping their order. Each block is removed
        /// from the source before it is added to the target, so it is never in two collections at
        /// once.
        /// </summary>
        private static void MoveRichTextBlocks(
            RichTextBlock source,
            RichTextBlock target)
        {
            while (source.Blocks.Count > 0)
            {
                Block block = source.Blocks[0];
                source.Blocks.RemoveAt(0);
                target.Blocks.Add(block);
            }
        }

        /// <summary>
        /// Uses the visible card's width minus 24. If the card has not been laid out yet, it uses
        /// the scroll panel width minus 48, and if that is not positive it uses 560. For example, a
        /// card at 400 gives 376, a card at 0 with a panel at 600 gives 552, and both at 0 give
        /// 560.
        /// </summary>
        private double GetContextContentWidth()
        {
            double sourceWidth = SubjectContextCard.Visibility == Visibility.Visible
                ? SubjectContextCard.ActualWidth
                : ContextCard.ActualWidth;

            const double horizontalPadding = 24;
            double width = sourceWidth - horizontalPadding;

            if (width <= 0)
            {
                width = ScrollContentPanel.ActualWidth - 48;
            }

            return width > 0 ? width : 560;
        }

        /// <summary>
        /// Returns an empty string for null or empty answers, which the section helper then skips.
        /// The first six answers get letters A–F, and later ones get their 1-based number, so index
        /// 6 becomes "7". Answers are separated by a blank line, for example "A. x\n\nB. y", and
        /// each uses its DisplayValue.
        /// </summary>
        private static string BuildReviewQuestionAnswersMarkup(ReviewQuestion? reviewQuestion)
        {
            if (reviewQuestion?.Answers is null || reviewQuestion.Answers.Count == 0)
            {
                return string.Empty;
            }

            // Answer letters so report reviewers can map the user's pick to "Option B"
            System.Text.StringBuilder answerBuilder = new();
            string[] labels = { "A", "B", "C", "D", "E", "F" };

            for (int answerIndex = 0; answerIndex < reviewQuestion.Answers.Count; answerIndex++)
            {
                if (answerBuilder.Length > 0)
                {
                    answerBuilder.Append("\n\n");
                }

                string label = answerIndex < labels.Length
                    ? labels[answerIndex]
                    : (answerIndex + 1).ToString(CultureInfo.InvariantCulture);

                answerBuilder.Append(label);
                answerBuilder.Append(". ");
                answerBuilder.Append(reviewQuestion.Answers[answerIndex].DisplayValue);
            }

            return answerBuilder.ToString();
        }

        /// <summary>
        /// Same layout as the review version, but each answer item is appended as is, using its
        /// string conversion.
        /// </summary>
        private static string BuildTestQuestionAnswersMarkup(TestQuestion? testQuestion)
        {
            if (testQuestion?.Answers is null || testQuestion.Answers.Count == 0)
            {
                return string.Empty;
            }

            // Answer letters so report reviewers can map the user's pick to "Option B"
            System.Text.StringBuilder answerBuilder = new();
            string[] labels = { "A", "B", "C", "D", "E", "F" };

            for (int answerIndex = 0; answerIndex < testQuestion.Answers.Count; answerIndex++)
            {
                if (answerBuilder.Length > 0)
                {
                    answerBuilder.Append("\n\n");
                }

                string label = answerIndex < labels.Length
                    ? labels[answerIndex]
                    : (answerIndex + 1).ToString(CultureInfo.InvariantCulture);

                answerBuilder.Append(label);
                answerBuilder.Append(". ");
                answerBuilder.Append(testQuestion.Answers[answerIndex]);
            }

            return answerBuilder.ToString();
        }

        #endregion

        #region Details Text Box

        /// <summary>
        /// On every edit this updates the counter, re-checks whether sending is allowed and saves
        /// the draft. A null Text counts as length 0.
        /// </summary>
        private void OnDetailsTextChanged(object sender, TextChangedEventArgs e)
        {
            int currentLength = DetailsTextBox.Text?.Length ?? 0;
            CharacterCounterText.Visibility = currentLength >= CharacterCounterThreshold
                ? Visibility.Visible
                : Visibility.Collapsed;
            CharacterCounterText.Text = $"{currentLength} / 1500";

            UpdateSendState();
            PersistDraft();
        }

        /// <summary>
        /// There are three cases. With the category zone and no category, the label is hidden and
        /// the border is neutral. With a category, the scenario table decides Required or Optional.
        /// Without a category zone, details are always marked Required.
        /// </summary>
        private void UpdateDetailsLabel()
        {
            if (_config.ShowsCategoryZone)
            {
                if (!_selectedCategory.HasValue)
                {
                    DetailsRequiredText.Visibility = Visibility.Collapsed;
                    ApplyDetailsTextBoxStyle(false);
                    UpdateDetailsPlaceholder();
                    return;
                }

                bool detailsRequired = ReportSheetScenarioTable.IsDetailsRequired(_config, _selectedCategory);

                DetailsRequiredText.Visibility = Visibility.Visible;
                DetailsRequiredText.Text = detailsRequired ? "Required" : "Optional";
                DetailsRequiredText.Foreground = detailsRequired
                    ? DetailsRequiredForeground
                    : DetailsOptionalForeground;

                ApplyDetailsTextBoxStyle(detailsRequired);
                UpdateDetailsPlaceholder();
                return;
            }

            DetailsRequiredText.Visibility = Visibility.Visible;
            DetailsRequiredText.Text = "Required";
            DetailsRequiredText.Foreground = DetailsRequiredForeground;
            ApplyDetailsTextBoxStyle(true);
            UpdateDetailsPlaceholder();
        }

        /// <summary>
        /// The placeholder comes from the scenario table for the current config and category, which
        /// may be null.
        /// </summary>
        private void UpdateDetailsPlaceholder()
        {
            DetailsTextBox.PlaceholderText =
                ReportSheetScenarioTable.GetDetailsPlaceholder(_config, _selectedCategory);
        }

        /// <summary>
        /// Sets the local BorderBrush and overrides the three theme resources, so hover and focus
        /// keep the same outline colour.
        /// </summary>
        private void ApplyDetailsTextBoxStyle(bool isRequiredHighlight)
        {
            SolidColorBrush borderBrush = isRequiredHighlight
                ? DetailsRequiredBorderBrush
                : DetailsOptionalBorderBrush;

            DetailsTextBox.BorderBrush = borderBrush;

            // Override theme resources so the grey outline doesn't repaint
            // on hover or focus. Without these, default focus rings replace our brush
            DetailsTextBox.Resources["TextControlBorderBrush"] = borderBrush;
            DetailsTextBox.Resources["TextControlBorderBrushPointerOver"] = borderBrush;
            DetailsTextBox.Resources["TextControlBorderBrushFocused"] = borderBrush;
        }

        #endregion

        #region Send State

        /// <summary>
        /// While submitting, Send is disabled. While a result shows, the footer configuration owns
        /// Send's enabled state, so only the helper text is refreshed. Otherwise CanSend decides.
        /// </summary>
        private void UpdateSendState()
        {
            if (_isSubmitting)
            {
                SendButton.IsEnabled = false;
                UpdateFooterHelperText();
                return;
            }

            if (_resultShown)
            {
                UpdateFooterHelperText();
                return;
            }

            bool canSend = CanSend(out _);
            SendButton.IsEnabled = canSend;
            UpdateFooterHelperText();
        }

        /// <summary>
        /// The helper text is blank during a send or result. OnSendButtonClick therefore calls
        /// ShowSendingState after UpdateSendState, or its "Still sending..." text would be wiped.
        /// </summary>
        private void UpdateFooterHelperText()
        {
            if (_isSubmitting || _resultShown)
            {
                FooterHelperText.Text = string.Empty;
                return;
            }

            FooterHelperText.Text = BuildFooterHelperText();
        }

        /// <summary>
        /// Chooses the prompt from the category alone: the choose-a-category text while the zone is
        /// shown with nothing picked, otherwise the add-details text.
        /// </summary>
        private string BuildFooterHelperText()
        {
            if (_config.ShowsCategoryZone && !_selectedCategory.HasValue)
            {
                return "Choose what's wrong to continue.";
            }

            return "Add a few words, then send.";
        }

        /// <summary>
        /// A missing category blocks sending only when the zone is shown. Details are checked after
        /// trimming, and only when the table says they are required for this config and category.
        /// For example, with no zone, details required and text "   ", CanSend returns false.
        /// </summary>
        private bool CanSend(out string reason)
        {
            if (_config.ShowsCategoryZone && !_selectedCategory.HasValue)
            {
                reason = "Choose what's wrong to continue.";
                return false;
            }

            string description = DetailsTextBox.Text?.Trim() ?? string.Empty;

            if (ReportSheetScenarioTable.IsDetailsRequired(_config, _selectedCategory)
                && string.IsNullOrWhiteSpace(description))
            {
                reason = "Add a few words, then send.";
                return false;
            }

            reason = string.Empty;
            return true;
        }

        #endregion

        #region Draft Helper

        /// <summary>
        /// Saves the key, category (possibly null), untrimmed text and the report id. The same id
        /// is kept across saves and retries.
        /// </summary>
        private void PersistDraft()
        {
            ReportSheetLocalStore.SaveDraft(
                _request.DraftKey,
                _selectedCategory,
                DetailsTextBox.Text ?? string.Empty,
                _reportId);
        }

        #endregion

        #region Compose Mode Detection

        /// <summary>
        /// The width is updated before the compose mode check, so both follow the new size.
        /// </summary>
        private void OnRootGridSizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateScrollContentWidth();
            ApplyComposeMode();
        }

        private void OnMainScrollViewerViewChanged(object? sender, ScrollViewerViewChangedEventArgs e)
        {
            UpdateScrollContentWidth();
        }

        /// <summary>
        /// Makes the content panel as wide as the scroll viewer's viewport. Before the viewer is
        /// measured it uses the root grid width. If both are 0, the width is left unchanged.
        /// </summary>
        private void UpdateScrollContentWidth()
        {
            double viewportWidth = MainScrollViewer.ViewportWidth;
            if (viewportWidth <= 0)
            {
                viewportWidth = RootGrid.ActualWidth;
            }

            if (viewportWidth > 0)
            {
                ScrollContentPanel.Width = viewportWidth;
            }
        }

        /// <summary>
        /// Uses the dialog's height, or the root grid's height if the dialog's is not yet known. A
        /// height of 0 never counts as compose mode. For example, 500 enters compose mode and 600
        /// leaves it. Visibility changes only when the mode flips.
        /// </summary>
        private void ApplyComposeMode()
        {
            double viewportHeight = ActualHeight > 0 ? ActualHeight : RootGrid.ActualHeight;
            bool shouldUseComposeMode = viewportHeight > 0 && viewportHeight < ComposeModeHeightThreshold;

            if (shouldUseComposeMode == _isComposeMode)
            {
                return;
            }

            _isComposeMode = shouldUseComposeMode;

            if (_isComposeMode)
            {
                ContextSubtitleRichText.Visibility = Visibility.Collapsed;
                SubjectContextSecondaryText.Visibility = Visibility.Collapsed;
            }
            else
            {
                ContextSubtitleRichText.Visibility = Visibility.Visible;
                UpdateSubjectContextSecondaryVisibility();
            }
        }

        #endregion

        #region Submit Flow

        /// <summary>
        /// Repeat clicks, clicks on a result, and clicks that fail CanSend are ignored. The draft
        /// is saved before sending, so a failure keeps the text. Only Success and QueuedOffline
        /// mark the key as reported and clear the draft. Every other outcome shows the failure view
        /// and keeps the draft.
        /// </summary>
        private async void OnSendButtonClick(object sender, RoutedEventArgs e)
        {
            if (_isSubmitting || _resultShown || !CanSend(out _))
            {
                return;
            }

            PersistDraft();
            _isSubmitting = true;
            UpdateSendState();

            // Runs after UpdateSendState, which blanks the footer text while submitting, so the
            // sending text set here stays visible.
            ShowSendingState();

            IssueCategory resolvedCategory =
                _request.ResolveCategory(_selectedCategory);
            string description = DetailsTextBox.Text?.Trim() ?? string.Empty;

            ReportSheetSubmitOutcome outcome =
                await ReportSheetSubmissionCoordinator.SubmitAsync(
                    _request,
                    resolvedCategory,
                    description,
                    _reportId);

            // Cleared before the result view is shown, so the final UpdateSendState sees only
            // _resultShown and leaves the footer's enabled state alone.
            _isSubmitting = false;

            switch (outcome)
            {
                case ReportSheetSubmitOutcome.Success:
                    ReportSheetLocalStore.MarkReported(_request.DraftKey);
                    ReportSheetLocalStore.ClearDraft(_request.DraftKey);
                    ShowSuccessState();
                    break;

                case ReportSheetSubmitOutcome.QueuedOffline:
                    ReportSheetLocalStore.MarkReported(_request.DraftKey);
                    ReportSheetLocalStore.ClearDraft(_request.DraftKey);
                    ShowQueuedState();
                    break;

                case ReportSheetSubmitOutcome.TimedOut:
                    ShowFailedState(string.Empty);
                    break;

                default:
                    ShowFailedState(string.Empty);
                    break;
            }

            // With a result showing, this only clears the footer helper text.
            UpdateSendState();
        }

        /// <summary>
        /// Keeps the compose view and disables Send, Cancel and Dismiss, so nothing can close or
        /// resend the dialog until a result arrives.
        /// </summary>
        private void ShowSendingState()
        {
            _resultShown = false;
            _isFailureResult = false;

            ComposeContentPanel.Visibility = Visibility.Visible;
            ResultOverlay.Visibility = Visibility.Collapsed;

            SheetTitleText.Text = "Sending your report";
            FooterHelperText.Text = "Still sending...";
            SetSendButtonLoading(true);

            SendButton.IsEnabled = false;
            CancelButton.IsEnabled = false;
            DismissButton.IsEnabled = false;
        }

        /// <summary>
        /// Shows the result with the scenario's own title, then switches to the Done footer and
        /// starts the auto-dismiss timer.
        /// </summary>
        private void ShowSuccessState()
        {
            ShowResult(
                circleColor: SuccessIconCircleColor,
                glyph: "\uE73E",
                title: "Thanks, report sent",
                body: "We read every report. If this turns into a content fix it arrives with your next content update.",
                sheetTitle: _config.SheetTitle,
                isFailure: false);

            ConfigureSuccessFooter();
            ScheduleAutoDismiss();
        }

        /// <summary>
        /// Same footer and auto-dismiss as success. Only the colour, the texts and the header title
        /// differ.
        /// </summary>
        private void ShowQueuedState()
        {
            ShowResult(
                circleColor: QueuedIconCircleColor,
                glyph: "\uE895",
                title: "Saved offline",
                body: "You're offline. Your report is saved on this device and will send automatically when you're back online.",
                sheetTitle: "Saved offline",
                isFailure: false);

            ConfigureSuccessFooter();
            ScheduleAutoDismiss();
        }

        /// <summary>
        /// A blank message falls back to the default retry text. No auto-dismiss is scheduled, so
        /// the user must choose Try again, Keep draft or Dismiss.
        /// </summary>
        private void ShowFailedState(string message)
        {
            ShowResult(
                circleColor: FailureIconCircleColor,
                glyph: "\uE711",
                title: "That didn't send",
                body: string.IsNullOrWhiteSpace(message)
                    ? "Try again now. If you close this, your text will be here when you come back."
                    : message,
                sheetTitle: "Failed",
                isFailure: true);

            ConfigureFailureFooter();
        }

        /// <summary>
        /// Sets both result flags, swaps compose for the overlay, stops the spinner and re-enables
        /// Dismiss. Cancel stays disabled from the sending state until a footer method re-enables
        /// it.
        /// </summary>
        private void ShowResult(
            Color circleColor,
            string glyph,
            string title,
            string body,
            string sheetTitle,
            bool isFailure)
        {
            _resultShown = true;
            _isFailureResult = isFailure;

            ComposeContentPanel.Visibility = Visibility.Collapsed;
            ResultOverlay.Visibility = Visibility.Visible;

            SheetTitleText.Text = sheetTitle;
            FooterHelperText.Text = string.Empty;

            ResultIconCircle.Background = new SolidColorBrush(circleColor);
            ResultIcon.Glyph = glyph;
            ResultTitleText.Text = title;
            ResultBodyText.Text = body;

            SetSendButtonLoading(false);
            DismissButton.IsEnabled = true;
        }

        /// <summary>
        /// Turns Send into a centred Done button and hides Cancel. The other two Send handlers are
        /// removed before OnDoneButtonClick is added, so a click runs only Done.
        /// </summary>
        private void ConfigureSuccessFooter()
        {
            CancelButton.Visibility = Visibility.Collapsed;

            SendButtonLabel.Text = DoneButtonText;
            SendButton.IsEnabled = true;
            CancelButton.IsEnabled = false;

            ApplyDoneButtonPresentation();

            SendButton.Click -= OnSendButtonClick;
            SendButton.Click -= OnTryAgainButtonClick;
            SendButton.Click += OnDoneButtonClick;
        }

        /// <summary>
        /// Shows Cancel as "Keep draft" with the save-for-later handler in place of the cancel
        /// handler, and turns Send into "Try again" with the normal presentation.
        /// </summary>
        private void ConfigureFailureFooter()
        {
            CancelButton.Visibility = Visibility.Visible;
            CancelButton.Content = SaveForLaterButtonText;
            CancelButton.IsEnabled = true;

            SendButtonLabel.Text = TryAgainButtonText;
            SendButton.IsEnabled = true;

            RestoreSendButtonPresentation();

            SendButton.Click -= OnSendButtonClick;
            SendButton.Click -= OnDoneButtonClick;
            SendButton.Click += OnTryAgainButtonClick;

            CancelButton.Click -= OnCancelButtonClick;
            CancelButton.Click += OnSaveForLaterButtonClick;
        }

        /// <summary>
        /// Reverses both footer swaps, restores the title and compose view, and clears the result
        /// flags. UpdateSendState then re-evaluates CanSend for the Send button.
        /// </summary>
        private void RestoreComposeFooter()
        {
            CancelButton.Visibility = Visibility.Visible;
            CancelButton.Content = "Cancel";

            SendButtonLabel.Text = SendReportButtonText;

            RestoreSendButtonPresentation();

            SendButton.Click -= OnDoneButtonClick;
            SendButton.Click -= OnTryAgainButtonClick;
            SendButton.Click += OnSendButtonClick;

            CancelButton.Click -= OnSaveForLaterButtonClick;
            CancelButton.Click += OnCancelButtonClick;

            SheetTitleText.Text = _config.SheetTitle;
            ComposeContentPanel.Visibility = Visibility.Visible;
            ResultOverlay.Visibility = Visibility.Collapsed;

            _resultShown = false;
            _isFailureResult = false;

            UpdateSendState();
        }

        /// <summary>
        /// Centres the footer and enlarges Send using the Done minimum width, padding and font
        /// size.
        /// </summary>
        private void ApplyDoneButtonPresentation()
        {
            FooterButtonsPanel.HorizontalAlignment = HorizontalAlignment.Center;
            SendButton.MinWidth = SendButtonDoneMinWidth;
            SendButton.Padding = SendButtonDonePadding;
            SendButtonLabel.FontSize = SendButtonDoneFontSize;
        }

        private void RestoreSendButtonPresentation()
        {
            FooterButtonsPanel.HorizontalAlignment = HorizontalAlignment.Right;
            // ClearValue drops the local MinWidth, so the button's style or default applies again.
            SendButton.ClearValue(MinWidthProperty);
            SendButton.Padding = SendButtonDefaultPadding;
            SendButtonLabel.FontSize = SendButtonDefaultFontSize;
        }

        /// <summary>
        /// The ring and the label are never visible at the same time.
        /// </summary>
        private void SetSendButtonLoading(bool isLoading)
        {
            SendButtonRing.Visibility = isLoading ? Visibility.Visible : Visibility.Collapsed;
            SendButtonLabel.Visibility = isLoading ? Visibility.Collapsed : Visibility.Visible;
        }

        #endregion

        #region Footer Buttons

        /// <summary>
        /// Cancels any pending auto-dismiss before hiding, so the background task does not call
        /// Hide again. The draft was already cleared on success or queue.
        /// </summary>
        private void OnDoneButtonClick(object sender, RoutedEventArgs e)
        {
            _autoDismissCts.Cancel();
            Hide();
        }

        /// <summary>
        /// Saves the current text and category again, then closes.
        /// </summary>
        private void OnSaveForLaterButtonClick(object sender, RoutedEventArgs e)
        {
            PersistDraft();
            _autoDismissCts.Cancel();
            Hide();
        }

        /// <summary>
        /// Only returns to the compose view. The user must press Send again, and that send reuses
        /// the same _reportId.
        /// </summary>
        private void OnTryAgainButtonClick(object sender, RoutedEventArgs e)
        {
            RestoreComposeFooter();
        }

        #endregion

        #region Auto Dismiss

        /// <summary>
        /// Skipped when reduced motion is reported. The delay runs on the thread pool and Hide is
        /// queued back to the dialog's DispatcherQueue. After the delay, the dialog hides only if
        /// no interaction was recorded.
        /// </summary>
        private void ScheduleAutoDismiss()
        {
            if (!AreAnimationsEnabled())
            {
                return;
            }

            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(AutoDismissMs, _autoDismissCts.Token);
                    if (!_userInteracted)
                    {
                        DispatcherQueue.TryEnqueue(Hide);
                    }
                }
                catch (OperationCanceledException)
                {
                    // User interacted or dismissed manually. Cancel is expected
                }
            });
        }

        /// <summary>
        /// Any pointer or key press cancels the shared token. Because the token is never replaced,
        /// this stops auto-dismiss for the rest of the dialog's life, even if the interaction came
        /// before the result.
        /// </summary>
        private void OnUserInteraction(object sender, object e)
        {
            _userInteracted = true;
            _autoDismissCts.Cancel();
        }

        #endregion

        #region Cancel / Dismiss

        /// <summary>
        /// After a failure, this goes to the save-for-later path. Otherwise it saves the draft,
        /// cancels auto-dismiss and hides. Both paths keep the draft.
        /// </summary>
        private void OnCancelButtonClick(object sender, RoutedEventArgs e)
        {
            if (_isFailureResult)
            {
                OnSaveForLaterButtonClick(sender, e);
                return;
            }

            PersistDraft();
            _autoDismissCts.Cancel();
            Hide();
        }

        /// <summary>
        /// On a success or queued result, Dismiss acts as Done and does not save a draft. In every
        /// other state, including a failure, it goes through the cancel path.
        /// </summary>
        private void OnDismissButtonClick(object sender, RoutedEventArgs e)
        {
            if (_resultShown && !_isFailureResult)
            {
                OnDoneButtonClick(sender, e);
                return;
            }

            OnCancelButtonClick(sender, e);
        }

        #endregion

        #region Accessibility

        /// <summary>
        /// ReduceMotion is read through reflection instead of being referenced directly. A missing
        /// property or a non-bool value falls through to true. A true ReduceMotion returns false,
        /// which skips auto-dismiss.
        /// </summary>
        private static bool AreAnimationsEnabled()
        {
            try
            {
                AccessibilitySettings accessibilitySettings = new();
                object? reduceMotionValue = accessibilitySettings.GetType()
                    .GetProperty("ReduceMotion")?.GetValue(accessibilitySettings);
                if (reduceMotionValue is bool boolValue)
                {
                    return !boolValue;
                }
            }
            catch
            {
                // AccessibilitySettings.ReduceMotion not available on this WinUI release,
                // default to animations enabled
            }

            return true;
        }

        #endregion
    }
}
