/*
 * Hosts one attempt of a timed arrow-key game as a WinUI control, with an ACTWinGameFlow object
 * holding the game state. Every input source calls into the flow with the current ACTClock time:
 * per-frame rendering, key presses on the control or the window root, the Back button and the
 * leave dialog's result. Each call returns ACTWinEvents flags, which Handle turns into sounds, the
 * attempt-over callback or the leave dialog. After each call, Redraw and UpdateHud copy the flow's
 * state to the screen, skipping work when nothing changed. The alive flag only goes from true to
 * false, and once false it stops all further reaction.
 */
using System;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using QuadeLia.Models;
using QuadeLia.Services;
using QuadeLia.Views.Tests.PBM.ACTSimulator.Engine;
using QuadeLia.Views.Tests.PBM.ACTSimulator.Models;
using QuadeLia.Views.Tests.PBM.ACTSimulator.Services;
using QuadeLia.Views.Tests.PBM.UAVSimulator.Services;
using Windows.System;

namespace QuadeLia.Views.Tests.PBM.ACTSimulator;

public sealed partial class ACTGameView : UserControl, IACTScene
{
    /// <summary>
    /// Shared sound player used for the countdown beep, the correct and wrong cues and button
    /// clicks.
    /// </summary>
    private readonly SoundManager soundManager = SoundManager.Instance;
    private readonly ACTRunSession run;
    private readonly ACTWinGameFlow flow;
    private readonly Action<ACTRunPhase> onAttemptOver;
    private readonly Action<ACTRunResult> onLeave;
    private readonly Action onInterrupted;

    /// <summary>
    /// Keeps HookFrameLoop and UnhookFrameLoop idempotent, so the Rendering and window-root key
    /// handlers are never added twice or removed when absent.
    /// </summary>
    private bool frameLoopHooked;
    /// <summary>
    /// Cleared by TearDown, by losing run ownership, by the attempt ending and by leaving; nothing
    /// sets it back to true.
    /// </summary>
    private bool alive = true;
    private FrameworkElement? windowRoot;
    private ContentDialog? leaveDialog;
    /// <summary>
    /// Starts at -1 so the first Redraw does its work unless the flow's Revision is itself -1.
    /// </summary>
    private int drawnRevision = -1;
    /// <summary>
    /// Compared by reference, so only a different item object rebuilds the canvas.
    /// </summary>
    private ACTItem? drawnItem;
    private ACTItemDrawing? drawing;
    /// <summary>
    /// Makes ShowFeedback run at most once per drawn item.
    /// </summary>
    private bool feedbackDrawn;
    /// <summary>
    /// Sentinels so the first UpdateHud writes the timer and score text, unless the real values
    /// happen to equal them.
    /// </summary>
    private int shownSeconds = -1;
    private int shownScore = int.MinValue;

    public ACTGameView(
        ACTRunSession run,
        bool startsWithCountdown,
        Action<ACTRunPhase> onAttemptOver,
        Action<ACTRunResult> onLeave,
        Action onInterrupted)
    {
        // Callbacks may be null; they are always invoked with ?. below.
        InitializeComponent();
        this.run = run ?? throw new ArgumentNullException(nameof(run));
        this.onAttemptOver = onAttemptOver;
        this.onLeave = onLeave;
        this.onInterrupted = onInterrupted;
        // The flow is built before the first draw so the HUD and canvas reflect its initial state
        // even before Loaded starts it.
        flow = new ACTWinGameFlow(run.Controller, startsWithCountdown);

        // Lets the control take programmatic focus in OnLoaded so its own PreviewKeyDown receives
        // keys.
        IsTabStop = true;
        PreviewKeyDown += OnPreviewKeyDown;
        Loaded += OnLoaded;
        Unloaded += (_, _) => { TearDown(); };

        ApplyLayout();
        UpdateHud(ACTClock.NowMs);
        Redraw();
    }

    private void ApplyLayout()
    {
        BackButton.Content = "Back";
        // Centres the delta text in a 56.56-unit band; if TextHeight returned 30, the top would be
        // (56.56 - 30) / 2 = 13.28.
        Canvas.SetTop(DeltaText, (56.56 - ACTWinLayout.TextHeight(22.4, 1)) / 2d);

        double border = ACTWinLayout.Game.ExplainBorder;
        ExplainPanel.Width = ACTWinLayout.Game.ExplainWidth;
        ExplainPanel.BorderThickness = new Thickness(border);
        ExplainPanel.CornerRadius = new CornerRadius(ACTWinLayout.Game.ExplainRadius);
        ACTBrush.Place(ExplainPanel, ACTWinLayout.Game.ExplainX, ACTWinLayout.Game.ExplainTop);

        ExplainHeading.Text = "WHY IT WAS WRONG";
        ExplainHeading.FontSize = ACTWinLayout.Game.ExplainHeadFont;
        // Layout offsets are measured from the panel's outer edge, so the border thickness is
        // subtracted because children sit inside it.
        ExplainHeading.Margin = new Thickness(0, ACTWinLayout.Game.ExplainHeadTop - border, 0, 0);

        ExplainPausedTag.Text = "PAUSED";
        ExplainPausedTag.FontSize = ACTWinLayout.Game.ExplainTagFont;
        ExplainPausedTag.Margin = new Thickness(
            0,
            ACTWinLayout.Game.ExplainHeadTop - border,
            ACTWinLayout.Game.ExplainSideInset - border,
            0);

        double inset = ACTWinLayout.Game.ExplainSideInset - border;
        ExplainBodyStack.Margin = new Thickness(
            inset,
            ACTWinLayout.Game.ExplainBodyTop - border,
            inset,
            ACTWinLayout.Game.ExplainBottomPad - border);
        ExplainSentence.FontSize = ACTWinLayout.Game.ExplainBodyFont;
        ExplainSentence.LineHeight = ACTWinLayout.Game.ExplainBodyLine;
        ExplainContinue.Text = "PRESS EITHER ARROW KEY FOR THE NEXT ITEM";
        ExplainContinue.FontSize = ACTWinLayout.Game.ExplainContinueFont;
        ExplainContinue.Margin = new Thickness(0, ACTWinLayout.Game.ExplainContinueGap, 0, 0);
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire again after TearDown if the control is re-added to the tree; a torn-down
        // view does not restart the flow.
        if (!alive)
        {
            return;
        }
        Focus(FocusState.Programmatic);
        HookFrameLoop();
        double now = ACTClock.NowMs;
        // Start's events go through Handle like any frame's, so a countdown beep or immediate
        // attempt end is handled the same way.
        Handle(flow.Start(now));
        Redraw();
        UpdateHud(now);
    }

    private void HookFrameLoop()
    {
        if (frameLoopHooked)
        {
            return;
        }
        frameLoopHooked = true;
        CompositionTarget.Rendering += OnRendering;
        // Also listens on the window's root element, so keys pressed while focus is elsewhere in
        // the window still reach the game.
        windowRoot = App.MainWindow?.Content as FrameworkElement;
        if (windowRoot != null)
        {
            windowRoot.PreviewKeyDown += OnWindowRootPreviewKeyDown;
        }
    }

    private void UnhookFrameLoop()
    {
        if (!frameLoopHooked)
        {
            return;
        }
        frameLoopHooked = false;
        CompositionTarget.Rendering -= OnRendering;
        if (windowRoot != null)
        {
            windowRoot.PreviewKeyDown -= OnWindowRootPreviewKeyDown;
            windowRoot = null;
        }
    }

    public void TearDown()
    {
        alive = false;
        flow.Interrupt();
        UnhookFrameLoop();
        CloseDialog();
    }

    /// <summary>
    /// Clears leaveDialog before hiding, so the awaiting ShowLeaveDialog sees a different reference
    /// and returns without acting on the result; errors from Hide are ignored.
    /// </summary>
    private void CloseDialog()
    {
        ContentDialog? dialog = leaveDialog;
        leaveDialog = null;
        try
        {
            dialog?.Hide();
        }
        catch (Exception)
        {
        }
    }

    private void OnRendering(object? sender, object e)
    {
        if (!alive)
        {
            return;
        }
        // When the run session no longer belongs to this view, it shuts down like TearDown and
        // then reports the interruption.
        if (!run.IsOwnerCurrent)
        {
            alive = false;
            flow.Interrupt();
            UnhookFrameLoop();
            CloseDialog();
            onInterrupted?.Invoke();
            return;
        }

        double now = ACTClock.NowMs;
        ACTWinEvents events = flow.Frame(now);
        Handle(events);
        // Handle may have ended the attempt and already handed control to the callback, so no
        // further drawing happens.
        if (!alive)
        {
            return;
        }
        Redraw();
        UpdateHud(now);
    }

    private void Handle(ACTWinEvents events)
    {
        // Sound flags are played even when the same batch also ends the attempt.
        if (events.HasFlag(ACTWinEvents.CountdownNumber))
        {
            soundManager.PlayBeep();
        }
        if (events.HasFlag(ACTWinEvents.Correct))
        {
            soundManager.PlayCorrect();
        }
        if (events.HasFlag(ACTWinEvents.Wrong))
        {
            soundManager.PlayIncorrect();
        }

        // The alive check makes onAttemptOver fire at most once, and returning skips any
        // AskToLeave flag in the same batch.
        if (events.HasFlag(ACTWinEvents.AttemptOver) && alive)
        {
            alive = false;
            UnhookFrameLoop();
            onAttemptOver?.Invoke(flow.AttemptOverPhase);
            return;
        }

        if (events.HasFlag(ACTWinEvents.AskToLeave))
        {
            ShowLeaveDialog();
        }
    }

    private void Redraw()
    {
        // Does nothing unless the flow's Revision has changed since the last draw.
        if (flow.Revision == drawnRevision)
        {
            return;
        }
        drawnRevision = flow.Revision;

        ACTItem? item = flow.ItemOnScreen;
        // A new item object replaces the canvas contents; null clears it and drops the drawing so
        // feedback cannot be shown.
        if (!ReferenceEquals(item, drawnItem))
        {
            drawnItem = item;
            feedbackDrawn = false;
            if (item == null)
            {
                ItemCanvas.Children.Clear();
                drawing = null;
            }
            else
            {
                // Hint lines are passed only when the run's config enables hints.
                bool hints = run.Config.Hints;
                drawing = ACTItemDrawing.Draw(
                    ItemCanvas,
                    item,
                    hints ? ACTCopy.HintTop(item.Type) : null,
                    hints ? ACTCopy.HintBottom(item.Type) : null,
                    ACTWinLayout.Game.HintTopY,
                    ACTWinLayout.Game.HintBottomY,
                    ACTWinLayout.Game.HintFont);
            }
        }

        // Feedback is drawn once, the first time the flow reports a side for the current item.
        if (drawing != null && flow.FeedbackSide.HasValue && !feedbackDrawn)
        {
            feedbackDrawn = true;
            drawing.ShowFeedback(flow.FeedbackSide.Value, flow.FeedbackCorrect);
        }

        // The explanation text is refreshed from the current item each time the panel is shown.
        if (flow.ExplainOpen && item != null)
        {
            ExplainSentence.Text = ACTCopy.Explanation(item);
            ExplainPanel.Visibility = Visibility.Visible;
        }
        else
        {
            ExplainPanel.Visibility = Visibility.Collapsed;
        }

        int? number = flow.CountdownNumber;
        CountdownOverlay.Visibility = number.HasValue ? Visibility.Visible : Visibility.Collapsed;
        if (number.HasValue)
        {
            CountdownText.Text = number.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    private void UpdateHud(double nowMs)
    {
        // Text and colour change only when the whole-second value changes, not every frame.
        int seconds = flow.HudSeconds(nowMs);
        if (seconds != shownSeconds)
        {
            shownSeconds = seconds;
            TimerText.Text = ACTFormat.Clock(seconds);
            TimerText.Foreground = ACTBrush.Of(ACTWinLayout.Colors.Timer(seconds));
        }

        int score = flow.HudScore;
        if (score != shownScore)
        {
            shownScore = score;
            ScoreText.Text = ACTCopy.Score(score);
        }

        // Any positive DeltaValue shows "+1" in green and anything else, zero included, "−1" in
        // red; opacity is recomputed on every call so it can fade.
        if (flow.DeltaShownAt != null)
        {
            bool gain = flow.DeltaValue > 0;
            string delta = gain ? "+1" : "−1";
            if (DeltaText.Text != delta)
            {
                DeltaText.Text = delta;
                DeltaText.Foreground = ACTBrush.Of(gain ? 0xFF4BF100u : 0xFFF73131u);
            }
            DeltaText.Opacity = flow.DeltaOpacity(nowMs);
        }
    }

    /// <summary>
    /// Left and Right are game input; Tab, Enter, Escape, Space, Up, Down and Delete map to
    /// Blocked, and every other key maps to Other. ACTWinGameFlow.Handles decides which are
    /// consumed.
    /// </summary>
    private static ACTWinKey Map(VirtualKey key) => key switch
    {
        VirtualKey.Left => ACTWinKey.Left,
        VirtualKey.Right => ACTWinKey.Right,
        VirtualKey.Tab or VirtualKey.Enter or VirtualKey.Escape or VirtualKey.Space
            or VirtualKey.Up or VirtualKey.Down or VirtualKey.Delete => ACTWinKey.Blocked,
        _ => ACTWinKey.Other
    };

    private void OnPreviewKeyDown(object sender, KeyRoutedEventArgs e)
    {
        HandleKey(e);
    }

    private void OnWindowRootPreviewKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Ignores keys when the view is dead or the leave dialog is open. It also ignores keys
        // whose source is inside this control, because the control's own PreviewKeyDown already
        // handled them, and handling them twice would double-apply them.
        if (!alive || leaveDialog != null || IsInside(e.OriginalSource as DependencyObject))
        {
            return;
        }
        HandleKey(e);
    }

    /// <summary>
    /// Walks up visual-tree parents until it reaches this control or runs out.
    /// </summary>
    private bool IsInside(DependencyObject? element)
    {
        while (element != null)
        {
            if (ReferenceEquals(element, this))
            {
                return true;
            }
            element = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(element);
        }
        return false;
    }

    private void HandleKey(KeyRoutedEventArgs e)
    {
        double now = ACTClock.NowMs;
        ACTWinKey key = Map(e.Key);
        if (!ACTWinGameFlow.Handles(key))
        {
            return;
        }
        // Marked handled even after the view is dead, so consumed keys are still swallowed.
        e.Handled = true;
        if (!alive)
        {
            return;
        }
        // WasKeyDown tells the flow whether this press is a key-repeat.
        Handle(flow.Key(key, e.KeyStatus.WasKeyDown, now));
        Redraw();
        UpdateHud(now);
    }

    private void OnBackClick(object sender, RoutedEventArgs e)
    {
        if (!alive)
        {
            return;
        }
        double now = ACTClock.NowMs;
        ACTWinEvents events = flow.Back(now);
        // Zero flags means the flow ignored Back, so no click sound plays.
        if (events == 0)
        {
            return;
        }
        soundManager.PlayLSKToggle();
        Handle(events);
        Redraw();
        UpdateHud(now);
    }

    private async void ShowLeaveDialog()
    {
        if (leaveDialog != null)
        {
            return;
        }
        // Without a XamlRoot the dialog cannot be shown, so the request is treated as choosing to
        // stay.
        if (XamlRoot == null)
        {
            Handle(flow.Stay(ACTClock.NowMs));
            Redraw();
            return;
        }

        bool leaveChosen = false;
        ContentDialog? dialog = null;

        string title = "Leave this run?";
        string message = flow.LeaveBody;
        // During a locked full run, the flow's leave text is replaced with the plan-specific
        // message.
        if (ACTSettings.Shared.FullRunLocked && FullASTBManager.Instance.IsFullASTBActive)
        {
            FullASTBManager full = FullASTBManager.Instance;
            title = "Leave this run?";
            message = full.FullTestSimulatorInProgressLeaveMessageForPlanCode(
                FullTestV2ExitCopy.ResolveLegPlanCode(full.CurrentPlanCode, null));
        }

        Grid content = new()
        {
            Padding = new Thickness(0, 0, 0, 8)
        };
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        Border rule = new()
        {
            Background = ACTBrush.Of(0x334BF100u),
            Height = 4,
            CornerRadius = new CornerRadius(2),
            Margin = new Thickness(0, 0, 0, 12)
        };
        Grid.SetRow(rule, 0);
        content.Children.Add(rule);

        Border surface = new()
        {
            Background = ACTBrush.Of(0xFF1A1A1Au),
            BorderBrush = ACTBrush.Of(0x334BF100u),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(22, 20, 22, 20),
            Margin = new Thickness(0, 0, 0, 4),
            Child = new TextBlock
            {
                Text = message,
                FontFamily = ACTBrush.SegoeUI,
                FontSize = 18,
                Foreground = ACTBrush.Of(0xFF4BF100u),
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center
            }
        };
        Grid.SetRow(surface, 1);
        content.Children.Add(surface);

        StackPanel stayLeave = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 20,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 24, 0, 12)
        };

        Button stayButton = new() { Content = "STAY" };
        stayButton.Style = (Style)Resources["ACTDialogButtonStyle"];
        // Hiding completes the awaited ShowAsync; the captured leaveChosen records which button
        // was pressed.
        stayButton.Click += (_, _) =>
        {
            soundManager.PlayLSKToggle();
            leaveChosen = false;
            dialog?.Hide();
        };

        Button leaveButton = new() { Content = "LEAVE" };
        leaveButton.Style = (Style)Resources["ACTDialogButtonStyle"];
        leaveButton.Click += (_, _) =>
        {
            soundManager.PlayLSKToggle();
            leaveChosen = true;
            dialog?.Hide();
        };

        stayLeave.Children.Add(stayButton);
        stayLeave.Children.Add(leaveButton);
        Grid.SetRow(stayLeave, 2);
        content.Children.Add(stayLeave);

        dialog = new ContentDialog
        {
            Title = new TextBlock
            {
                Text = title,
                FontFamily = ACTBrush.SegoeUI,
                FontSize = 20,
                FontWeight = FontWeights.SemiBold,
                Foreground = ACTBrush.Of(0xFF4BF100u)
            },
            Content = content,
            XamlRoot = XamlRoot,
            Style = (Style)Resources["ACTLeaveDialogStyle"],
            RequestedTheme = ElementTheme.Dark
        };

        // Overrides the dialog's theme resources so its overlay and separator match the game's
        // dark palette.
        dialog.Resources["ContentDialogTopOverlay"] = ACTBrush.Of(0xFF0D0D0Du);
        dialog.Resources["ContentDialogSeparatorBorderBrush"] = ACTBrush.Of(0x1F4BF100u);
        Microsoft.UI.Xaml.Media.SolidColorBrush overlay = ACTBrush.Of(0x99000000u);
        dialog.Resources["ContentDialogLightDismissOverlayBackground"] = overlay;
        dialog.Resources["SystemControlPageBackgroundMediumAltMediumBrush"] = overlay;

        // Set before awaiting so a second AskToLeave returns early, and so CloseDialog can cancel
        // this dialog.
        leaveDialog = dialog;

        try
        {
            await dialog.ShowAsync();
        }
        catch (Exception)
        {
            // A failed ShowAsync counts as staying.
            leaveChosen = false;
        }

        // If CloseDialog or TearDown ran during the await, the result is discarded.
        if (!ReferenceEquals(leaveDialog, dialog) || !alive)
        {
            return;
        }

        leaveDialog = null;
        double now = ACTClock.NowMs;
        if (leaveChosen)
        {
            // alive is cleared before Leave so no frame or key reaches the flow after the run
            // result is taken.
            alive = false;
            ACTRunResult result = flow.Leave(now);
            UnhookFrameLoop();
            onLeave?.Invoke(result);
            return;
        }

        Handle(flow.Stay(now));
        Redraw();
        UpdateHud(now);
        // Focus returns to the control so arrow keys reach the game again after the dialog closes.
        Focus(FocusState.Programmatic);
    }
}
