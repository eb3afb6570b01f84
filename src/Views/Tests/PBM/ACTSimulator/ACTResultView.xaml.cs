/*
 * Builds the end-of-run results screen for the ACT simulator from an ACTRunResult, picking the
 * practice layout or one card per attempt once, in the constructor, from the run's mode. After
 * that, ShowResults and ShowHelp only switch which named elements are visible, and ShowHelp
 * rebuilds the help sections on every visit. Every click handler passes the isInteractive flag and
 * the freshPress gate first, and view switches re-arm freshPress. Done clears isInteractive before
 * calling back, so later clicks return early. Navigation and activation keys are swallowed in the
 * preview phase.
 */
using System;
using System.Linq;
using QuadeLia.Views.Tests.PBM.ACTSimulator.Engine;
using QuadeLia.Views.Tests.PBM.UAVSimulator.Services;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.Foundation;
using Windows.System;

namespace QuadeLia.Views.Tests.PBM.ACTSimulator
{
    /// Results scene: Practice shows three pass/fail boxes and summary lines;
    /// Full shows one card per attempt under a header with DONE and HELP.
    /// "Results Help" swaps in help sections, Back returns to the results.
    /// Clicks count only for presses that started after the page was shown.
    public sealed partial class ACTResultView : UserControl, IACTScene
    {
        /// <summary>
        /// Packed color values passed to ACTBrush.Of and ACTBrush.Text; SubtleText has the same low
        /// three bytes as PassGreen and differs only in its top byte.
        /// </summary>
        private const uint PassGreen = 0xFF4BF100;
        private const uint FailRed = 0xFFC91600;
        private const uint ClockText = 0xFFEC8C0B;
        private const uint ControlText = 0xFFFFFFFF;
        private const uint SubtleText = 0x994BF100;

        private readonly ACTRunResult result;
        private readonly Action onDone;
        private readonly bool isFull;
        /// <summary>
        /// Starts true and is cleared by OnDoneClick and TearDown; nothing sets it back, so once
        /// cleared every click handler returns at once.
        /// </summary>
        private bool isInteractive = true;
        /// <summary>
        /// Gets a shown time from the constructor and from each view switch, and a press-start time
        /// from the pointer handler; each click handler asks it whether the click counts.
        /// </summary>
        private readonly ACTWinFreshPress freshPress = new ACTWinFreshPress();

        public ACTResultView(ACTRunResult result, Action onDone)
        {
            InitializeComponent();
            // A null result throws here, but onDone may be null, in which case DONE only plays the
            // sound.
            this.result = result ?? throw new ArgumentNullException(nameof(result));
            this.onDone = onDone;
            // Fixed for the life of the control; it chooses both the layout built below and the
            // help content.
            isFull = result.Config.Mode == ACTMode.Full;
            IsTabStop = true;
            PreviewKeyDown += OnPreviewKeyDown;
            // Focusing on Loaded, with IsTabStop set above, lets OnPreviewKeyDown receive keys
            // without the user clicking first.
            Loaded += (_, _) => Focus(FocusState.Programmatic);
            freshPress.Shown(ACTClock.NowMs);
            // handledEventsToo is needed because buttons mark PointerPressed handled; without it a
            // press on a button would never be recorded.
            AddHandler(UIElement.PointerPressedEvent,
                new PointerEventHandler((_, _) => freshPress.PressStarted(ACTClock.NowMs)), handledEventsToo: true);
            PracticeDoneButton.Content = FullDoneButton.Content = "DONE";
            HelpBackButton.Content = "Back".ToUpperInvariant();
            if (isFull) BuildFull();
            else BuildPractice();
            ShowResults();
        }

        private void BuildPractice()
        {
            var targets = result.Targets;
            // Practice shows only the first attempt; with no attempts, a fresh tally built from
            // AttemptSeconds stands in, so the boxes and lines still render.
            var first = result.Attempts.FirstOrDefault() ?? new ACTAttemptTally(result.Config.AttemptSeconds);
            // Indexed by slot position below, so this list needs at least three entries or the
            // loop throws.
            var boxes = ACTWinResults.PracticeBoxes(first, targets);
            (Border box, TextBlock title, TextBlock value)[] slots =
            {
                (Box0, Box0Label, Box0Value), (Box1, Box1Label, Box1Value), (Box2, Box2Label, Box2Value),
            };
            for (int i = 0; i < slots.Length; i++)
            {
                var (box, title, value) = slots[i];
                // One brush colors the border, title and value of a box, so a box is wholly green
                // or wholly red.
                var brush = ACTBrush.Of(boxes[i].Green ? PassGreen : FailRed);
                box.BorderBrush = brush;
                title.Text = boxes[i].Label;
                title.Foreground = brush;
                value.Text = boxes[i].Value;
                value.Foreground = brush;
            }
            // The three lines sit at fixed canvas Y values 33.6 apart: 586.6, 620.2 (586.6 + 33.6)
            // and 653.8 (620.2 + 33.6).
            ACTBrush.CenteredLine(PracticeLinesCanvas, ACTCopy.Counts(first.Answered, first.Right, first.Wrong),
                586.6, ACTWinLayout.PracticeResults.CountsFont, FontWeights.Bold, PassGreen);
            ACTBrush.CenteredLine(PracticeLinesCanvas,
                ACTCopy.SettingsLine(result.Config.ItemTypes, result.Config.Hints, result.Config.Explain,
                    result.Config.AttemptSeconds),
                620.2, ACTWinLayout.PracticeResults.SmallFont, FontWeights.Bold, SubtleText);
            ACTBrush.CenteredLine(PracticeLinesCanvas, ACTCopy.PracticeTargets(targets),
                653.8, ACTWinLayout.PracticeResults.SmallFont, FontWeights.Bold, SubtleText);
        }

        /// One card per attempt, followed by the pass targets line.
        private void BuildFull()
        {
            var targets = result.Targets;
            // Cards are numbered from 1, so Attempts[0] becomes card 1; with no attempts only the
            // targets line appears.
            for (int i = 0; i < result.Attempts.Count; i++)
                FullCardsPanel.Children.Add(MakeCard(
                    ACTWinResults.FullCard(i + 1, result.Attempts[i], targets)));
            var bridge = ACTBrush.Text(ACTCopy.FullTargets(targets),
                19.4, FontWeights.Bold, SubtleText);
            bridge.HorizontalAlignment = HorizontalAlignment.Center;
            bridge.TextAlignment = TextAlignment.Center;
            bridge.Margin = new Thickness(0, 5.2, 0, 0);
            FullCardsPanel.Children.Add(bridge);
        }

        /// One attempt: attempt/score/right-wrong stack on the left, two
        /// metrics, and the status with an optional reason on the right.
        /// Passed card outlined green, failed red.
        private static Border MakeCard(ACTWinResults.Card card)
        {
            // The left stack, both metrics and the status stack all share the grid's single cell;
            // they are kept apart only by alignment and the metrics' left margins.
            var middle = new StackPanel { HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center };
            middle.Children.Add(ACTBrush.Text(card.Attempt, 36, FontWeights.Bold,
                ClockText));
            var score = ACTBrush.Text(card.Score, 27, FontWeights.Bold, PassGreen);
            score.Margin = new Thickness(0, 10.3, 0, 0);
            middle.Children.Add(score);
            var rightWrong = ACTBrush.Text(card.RightWrong, 22,
                FontWeights.SemiBold, ControlText);
            rightWrong.Margin = new Thickness(0, 7.8, 0, 0);
            middle.Children.Add(rightWrong);
            var grid = new Grid();
            grid.Children.Add(middle);
            grid.Children.Add(Metric(card.Accuracy, "ACCURACY", card.AccuracyOk, 0));
            grid.Children.Add(Metric(card.Reaction, "AVG REACTION", card.ReactionOk, 1));

            // The same pass or fail color is used for the status text and the card's outline.
            var statusColor = card.Passed ? PassGreen : FailRed;
            var status = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center };
            var statusText = ACTBrush.Text(card.Status, 36, FontWeights.Bold,
                statusColor);
            statusText.HorizontalAlignment = HorizontalAlignment.Right;
            status.Children.Add(statusText);
            if (!string.IsNullOrEmpty(card.Reason))
            {
                var reason = ACTBrush.Text(card.Reason, 19.4, FontWeights.Bold,
                    FailRed);
                reason.HorizontalAlignment = HorizontalAlignment.Right;
                reason.TextAlignment = TextAlignment.Right;
                reason.Margin = new Thickness(0, 12.9, 0, 0);
                status.Children.Add(reason);
            }
            grid.Children.Add(status);

            return new Border
            {
                BorderThickness = new Thickness(4),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(32, 28, 32, 28),
                MinHeight = 120,
                BorderBrush = ACTBrush.Of(statusColor),
                Child = grid,
            };
        }

        /// One metric: green if passed else red. 300 = label and value share
        /// the same width (both centered). Only X is set (Y stays `0`).
        private static StackPanel Metric(string value, string label, bool ok, int index)
        {
            // The left margin turns a metric's center X into a left edge inside the card: for
            // example, a center of 700 with ContentLeft 100 gives 700 - 100 - 150 = 450, so the
            // 300-wide stack spans 450 to 750.
            const double width = 300;
            var stack = new StackPanel { Width = width, HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(ACTWinLayout.FullResults.MetricCenterX(index)
                    - ACTWinLayout.FullResults.ContentLeft - width / 2.0, 0, 0, 0) };
            var v = ACTBrush.Text(value, 72, FontWeights.Bold,
                ok ? PassGreen : FailRed);
            v.HorizontalAlignment = HorizontalAlignment.Center;
            stack.Children.Add(v);
            var l = ACTBrush.Text(label, 18, FontWeights.Bold,
                SubtleText);
            l.HorizontalAlignment = HorizontalAlignment.Center;
            l.Margin = new Thickness(0, 2.6, 0, 0);
            stack.Children.Add(l);
            return stack;
        }

        private void ShowResults()
        {
            // Back also lands here, so this must undo everything ShowHelp changed: the help
            // scroller and Back button are hidden and the header is restored or hidden again.
            HelpScrollViewer.Visibility = Visibility.Collapsed;
            HelpBackButton.Visibility = Visibility.Collapsed;
            if (isFull)
            {
                // Full keeps the header (title + DONE + HELP) and divider for
                // the cards page.
                HeaderRow.Visibility = Visibility.Visible;
                HeaderDivider.Visibility = Visibility.Visible;
                // Reset every time because ShowHelp overwrites this title with "Results Help".
                HeaderTitleText.Text = "FULL Mode Results";
                FullDoneButton.Visibility = Visibility.Visible;
                FullHelpButton.Visibility = Visibility.Visible;
                FullScrollViewer.Visibility = Visibility.Visible;
            }
            else
            {
                // Practice hides the header and divider.
                HeaderRow.Visibility = Visibility.Collapsed;
                HeaderDivider.Visibility = Visibility.Collapsed;
                PracticePanel.Visibility = Visibility.Visible;
            }
        }

        private void ShowHelp()
        {
            // Help replaces the results content (lines / boxes / cards hide).
            PracticePanel.Visibility = Visibility.Collapsed;
            FullScrollViewer.Visibility = Visibility.Collapsed;
            HeaderRow.Visibility = Visibility.Visible;
            HeaderDivider.Visibility = Visibility.Visible;
            HeaderTitleText.Text = "Results Help";
            FullDoneButton.Visibility = Visibility.Collapsed;
            FullHelpButton.Visibility = Visibility.Collapsed;
            HelpBackButton.Visibility = Visibility.Visible;
            // Cleared first so repeated visits to help do not stack duplicate sections.
            HelpSectionsPanel.Children.Clear();
            TIHelpSection? first = null;
            foreach (var section in ACTCopy.ResultsHelp(result.Targets, isFull))
            {
                var view = new TIHelpSection
                {
                    Title = section.Title,
                    SectionContent = ACTWinLayout.Help.Body(section.Bullets),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                };
                // Keeps only the first section built; later ones leave it unchanged.
                first ??= view;
                HelpSectionsPanel.Children.Add(view);
            }
            HelpScrollViewer.Visibility = Visibility.Visible;
            // Expand the first section once it has loaded.
            if (first != null)
            {
                var opened = first;
                // ShowExpanded is deferred to the section's Loaded event, so it runs once the view
                // has joined the visual tree rather than straight after construction.
                opened.Loaded += (_, _) => opened.ShowExpanded();
            }
        }

        private void OnHelpClick(object sender, RoutedEventArgs e)
        {
            // A click is ignored once the page is no longer interactive or when its press began
            // before the current view was shown.
            if (!isInteractive || !freshPress.AcceptsClick()) return;
            SoundManager.Instance.PlayLSKToggle();
            ShowHelp();
            freshPress.Shown(ACTClock.NowMs); // swallow the released press inside help
        }

        private void OnHelpBackClick(object sender, RoutedEventArgs e)
        {
            if (!isInteractive || !freshPress.AcceptsClick()) return;
            SoundManager.Instance.PlayLSKToggle();
            ShowResults();
            // Back re-arms too, so the press that hit Back is not counted as a click on the
            // results view.
            freshPress.Shown(ACTClock.NowMs);
        }

        private void OnDoneClick(object sender, RoutedEventArgs e)
        {
            if (!isInteractive || !freshPress.AcceptsClick()) return;
            // Cleared before the sound and callback so a second DONE click, or one made while
            // onDone runs, returns early and onDone fires at most once.
            isInteractive = false;
            SoundManager.Instance.PlayLSKToggle();
            onDone?.Invoke();
        }

        private void OnPreviewKeyDown(object sender, KeyRoutedEventArgs e)
        {
            // Marking these keys handled in the preview phase keeps them from reaching the focused
            // element, so Tab and the arrows cannot move focus and Enter or Space cannot activate
            // a button; other keys pass through.
            switch (e.Key)
            {
                case VirtualKey.Tab:
                case VirtualKey.Escape:
                case VirtualKey.Up:
                case VirtualKey.Down:
                case VirtualKey.Left:
                case VirtualKey.Right:
                case VirtualKey.Enter:
                case VirtualKey.Space:
                case VirtualKey.Delete:
                    e.Handled = true;
                    break;
            }
        }

        public void TearDown()
        {
            // Only stops further clicks; event handlers stay attached.
            isInteractive = false;
        }
    }
}
