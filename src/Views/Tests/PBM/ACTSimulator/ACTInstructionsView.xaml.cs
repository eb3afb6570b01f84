/*
 * Shows a two-page instruction screen for the ACT scene: an example item with correct and wrong
 * badges, side labels and a rule text, first for colour items and then for arrow items. Pointer
 * presses on the page and back buttons are time-stamped, and the flow and fresh-press objects use
 * those times to decide whether a click counts. Once Begin or Back fires, or TearDown runs,
 * isInteractive stays false, so no further callback runs. Arrow, navigation and confirm keys are
 * swallowed in preview.
 */
using QuadeLia.Views.Tests.PBM.ACTSimulator.Engine;
using QuadeLia.Views.Tests.PBM.UAVSimulator.Services;
using System;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.System;

namespace QuadeLia.Views.Tests.PBM.ACTSimulator;

public sealed partial class ACTInstructionsView : UserControl, IACTScene
{
    private readonly Action onBackPressed;
    private readonly Action onBegin;

    private readonly ACTWinInstructionsFlow flow = new();
    private bool isInteractive = true;
    /// <summary>
    /// Stays negative infinity until a pointer press reaches the page button, so a click with no
    /// recorded press passes that value to flow.Press.
    /// </summary>
    private double pressStartedAt = double.NegativeInfinity;
    private readonly ACTWinFreshPress backPress = new();

    public ACTInstructionsView(Action onBackPressed, Action onBegin)
    {
        InitializeComponent();
        this.onBackPressed = onBackPressed;
        this.onBegin = onBegin;

        // A UserControl must be a tab stop to take focus; the Loaded handler then focuses it so
        // PreviewKeyDown receives keys.
        IsTabStop = true;
        PreviewKeyDown += OnPreviewKeyDown;
        Loaded += (_, _) => Focus(FocusState.Programmatic);
        // The true argument also catches events already marked handled, which Button does with its
        // own pointer presses; without it the press time would never be recorded.
        PageButton.AddHandler(UserControl.PointerPressedEvent,
            new PointerEventHandler((_, _) => pressStartedAt = ACTClock.NowMs), true);
        BackButton.AddHandler(UserControl.PointerPressedEvent,
            new PointerEventHandler((_, _) => backPress.PressStarted(ACTClock.NowMs)), true);

        BackButton.Content = "Back";
        PageButton.Width = ACTWinLayout.Instructions.ButtonWidth;
        PageButton.Height = ACTWinLayout.Instructions.ButtonHeight;
        PageButton.BorderThickness = new Thickness(ACTWinLayout.Instructions.ButtonStroke);
        PageButton.CornerRadius = new CornerRadius(ACTWinLayout.Instructions.ButtonRadius);
        PageButton.Margin = new Thickness(0, ACTWinLayout.Instructions.ButtonGap, 0, 0);
        PageButtonText.FontSize = ACTWinLayout.Instructions.ButtonFont;
        RuleText.FontSize = ACTWinLayout.Instructions.RuleFont;
        RuleText.LineHeight = ACTWinLayout.Instructions.RuleLine;
        RuleStack.Width = ACTWinLayout.Instructions.RuleWidth;
        ACTBrush.Place(RuleStack, ACTWinLayout.Instructions.RuleX, ACTWinLayout.Instructions.RuleTop);

        ShowPage();
    }

    private void ShowPage()
    {
        // Page 1 is the colour page; any other page value draws the arrow texts.
        bool ink = flow.Page == 1;
        var example = ACTWinInstructionsFlow.Example(flow.Page);
        var items = ACTItemDrawing.Draw(PageCanvas, example,
            ink ? "THE WORD IS PRINTED IN RED INK" : "THE END ARROWS POINT RIGHT",
            ink ? "PICK THE WORD THAT SAYS RED (IGNORE ITS INK)" : "PICK THE MIDDLE ARROW THAT POINTS RIGHT",
            ACTWinLayout.Instructions.HintTopY, ACTWinLayout.Instructions.HintBottomY,
            ACTWinLayout.Instructions.HintFont);
        // The correct badge goes on the example's correct side and the wrong badge on the other
        // side.
        items.AddBadge(example.CorrectSide, true);
        items.AddBadge(ACTRawValues.Opposite(example.CorrectSide), false);
        double tf = ACTWinLayout.Instructions.TitleFont;
        // The title is centred on y 83.3 by subtracting half the height of one line of text at the
        // title font.
        ACTBrush.CenteredLine(PageCanvas,
            ink ? "HOW TO ANSWER · COLOR ITEMS · 1 OF 2" : "HOW TO ANSWER · ARROW ITEMS · 2 OF 2",
            83.3 - ACTWinLayout.TextHeight(tf, 1) / 2d, tf, FontWeights.Bold,
            0xFF4BF100u);
        foreach (var side in new[] { ACTSide.Left, ACTSide.Right })
        {
            // Each bottom box gets a green correct label or a red wrong label, matching the
            // badges.
            bool right = side == example.CorrectSide;
            string label = ink
                ? (right ? "CORRECT: IT SAYS RED" : "WRONG: IT SAYS BLUE")
                : (right ? "CORRECT: MIDDLE POINTS RIGHT" : "WRONG: MIDDLE POINTS LEFT");
            ACTBrush.CenteredAt(PageCanvas, label, ACTWinLayout.Game.Box(side).MidX,
                ACTWinLayout.Instructions.LabelTop, ACTWinLayout.Instructions.LabelFont, FontWeights.Bold,
                right ? 0xFF4BF100u : 0xFFC91600u);
        }

        RuleText.Text = ink
            ? "Top box: name the INK color. Bottom boxes: read the WORDS and ignore their ink. " +
              "Press the arrow key on the side of the word that names the ink."
            : "Top box: look at the END arrows and ignore the middle one. Bottom boxes: look only at " +
              "each MIDDLE arrow. Press the arrow key on its side.";
        PageButtonText.Text = ink ? "NEXT" : "BEGIN";

        // Both timers restart on every page shown, so a press's timing is judged against the
        // current page.
        flow.Shown(ACTClock.NowMs);
        backPress.Shown(ACTClock.NowMs);
    }

    private void OnPageButtonClick(object sender, RoutedEventArgs e)
    {
        if (!isInteractive) return;
        // Any outcome other than NextPage or Begin leaves the page as it is.
        switch (flow.Press(pressStartedAt))
        {
            case ACTWinInstructionsFlow.Outcome.NextPage:
                SoundManager.Instance.PlayLSKToggle();
                ShowPage();
                break;
            case ACTWinInstructionsFlow.Outcome.Begin:
                // Cleared before onBegin runs, so a repeat click during the scene change is
                // ignored.
                isInteractive = false;
                SoundManager.Instance.PlayLSKToggle();
                onBegin?.Invoke();
                break;
        }
    }

    private void OnBackClick(object sender, RoutedEventArgs e)
    {
        // The back click is dropped unless the fresh-press check accepts it.
        if (!isInteractive || !backPress.AcceptsClick()) return;
        isInteractive = false;
        SoundManager.Instance.PlayLSKToggle();
        onBackPressed?.Invoke();
    }

    private void OnPreviewKeyDown(object sender, KeyRoutedEventArgs e)
    {
        switch (e.Key)
        {
            case VirtualKey.Left:
            case VirtualKey.Up:
            case VirtualKey.Right:
            case VirtualKey.Down:
            case VirtualKey.Space:
            case VirtualKey.Tab:
            case VirtualKey.Enter:
            case VirtualKey.Escape:
            case VirtualKey.Delete:
                // Marking these keys handled in preview stops focus movement and button activation
                // by keyboard.
                e.Handled = true;
                break;
        }
    }

    public void TearDown()
    {
        // Only blocks further clicks; event handlers stay attached.
        isInteractive = false;
    }
}
