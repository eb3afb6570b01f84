/*
 * Builds confirm-before-leaving prompts for test runs and resolves each to a bool, where true
 * means the user chose to leave. Every entry point that shows a prompt prefers App.MainWindow.
 * When it exists, the prompt is drawn as a full-window overlay through ShowGlobalPopup and
 * HideGlobalPopup, and a TaskCompletionSource completed by the button handlers carries the choice.
 * Otherwise a ContentDialog is shown on a resolved XamlRoot. There are two looks, a dark HUD
 * variant and a light subtle variant, and each shares its content builders between its overlay
 * path and its dialog path. Fallback dialog and button styles are built on first use and cached in
 * static fields, and ApplyCenteredOnWindow pins dialog width through the dialog's resources.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using QuadeLia.Models;
using QuadeLia.Services;

namespace QuadeLia.Views.Tests;

public static class FullRunLeaveDialog
{
    public const string ExitTestTitle = "Exit Test?";

    /// <summary>Must not be smaller than the dialog's XAML width. <see cref="ContentDialog"/> clamps shell width to <c>ContentDialogMaxWidth</c> ≥ <c>ContentDialogMinWidth</c>.</summary>
    public const double SubtleContentWidth = 480.0;

    /// <summary>Min/max width for the HUD <see cref="ContentDialog"/> shell via resources.</summary>
    public const double HudContentWidth = 480.0;

    /// <summary>
    /// Shared brushes reused by every HUD element built here. All three use the same RGB and differ
    /// only in alpha, giving the full tint for text and borders, the dimmed tint for button borders
    /// and the faint tint for button fills.
    /// </summary>
    private static readonly SolidColorBrush HudGreen = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 75, 241, 0));
    private static readonly SolidColorBrush HudGreenDimmed = new SolidColorBrush(Windows.UI.Color.FromArgb(128, 75, 241, 0));
    private static readonly SolidColorBrush HudGreenLight = new SolidColorBrush(Windows.UI.Color.FromArgb(26, 75, 241, 0));

    /// <summary>
    /// Lazily built fallback styles, created on the first call of the matching Resolve method and
    /// returned unchanged afterwards, so every dialog or button without a caller-supplied style
    /// shares one instance.
    /// </summary>
    private static Style? _defaultSubtleDialogStyle;
    private static Style? _defaultHudDialogStyle;
    private static Style? _defaultHudButtonStyle;

    /// <summary>
    /// Nests inner in a width-capped grid inside a host grid that stretches over the whole content
    /// area, so the capped block has the full area to center within.
    /// </summary>
    public static UIElement WrapCenteredDialogContent(UIElement inner, double maxContentWidth)
    {
        // Center the dialog surface horizontally in the overlay; keep inner content fills the capped width.
        var paddedRoot = new Grid { MaxWidth = maxContentWidth, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        paddedRoot.Children.Add(inner);
        var hostGrid = new Grid { HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch };
        hostGrid.Children.Add(paddedRoot);
        return hostGrid;
    }

    /// <summary>
    /// Enforces the max-width clamp through <c>ContentDialogMaxWidth</c> and keep the sheet vertically and horizontally
    /// centered on the app window (avoids default dock/sheet layout and stale max-width from prior dialogs).
    /// </summary>
    public static void ApplyCenteredOnWindow(ContentDialog dialog, double maxContentWidth)
    {
        // A null dialog is ignored rather than thrown on.
        if (dialog == null)
        {
            return;
        }

        // Widens the content cap by 24 per side; for example, 480 gives 528. The same figure
        // becomes both the local MaxWidth and the ContentDialogMaxWidth resource.
        var lateralChrome = maxContentWidth + (24.0 * 2);

        dialog.HorizontalAlignment = HorizontalAlignment.Center;
        dialog.VerticalAlignment = VerticalAlignment.Center;
        dialog.MaxWidth = lateralChrome;
        // FullSizeDesired false keeps the dialog at its measured size instead of asking it to fill
        // the window.
        dialog.FullSizeDesired = false;

        dialog.Resources["ContentDialogMaxWidth"] = lateralChrome;
        // The minimum is clamped so it never exceeds the content cap or SubtleContentWidth: 480
        // gives 480, 600 gives 480 and 300 gives 300. This keeps ContentDialogMinWidth below the
        // matching max of 528, 648 or 348.
        dialog.Resources["ContentDialogMinWidth"] = Math.Min(maxContentWidth, SubtleContentWidth);
    }

    /// <summary>Simulator menu-back confirm using the HUD leave dialog with the simulator in-progress body.</summary>
    public static Task<bool> ConfirmSimulatorMenuBackAsync(XamlRoot? xamlRoot, Style? dialogStyle, FullRunSimulatorContext? fullRun)
    {
        // Without a run context no prompt is shown and the result is false, the same as choosing
        // to keep going.
        if (fullRun == null)
        {
            return Task.FromResult(false);
        }

        // With no XamlRoot and no main window, neither the overlay path nor the dialog path could
        // display anything.
        if (xamlRoot == null && App.MainWindow == null)
        {
            return Task.FromResult(false);
        }

        // The body text is produced from the run context by FullASTBManager. dialogStyle reaches
        // only the ContentDialog path, because ShowSimulatorHudLeaveAsync uses the overlay
        // whenever App.MainWindow is set.
        var body = FullASTBManager.Instance.FullTestSimulatorInProgressLeaveMessage(fullRun);
        return ShowSimulatorHudLeaveAsync(
            xamlRoot,
            title: "Leave this run?",
            body: body,
            hudDialogStyle: dialogStyle,
            hudButtonStyle: null,
            keepLabel: "Keep going",
            leaveLabel: "Leave");
    }

    /// <summary>
    /// UAV simulator menu-back confirm: a full-window HUD overlay when the main window exists,
    /// otherwise the standard <see cref="ShowSimulatorHudLeaveAsync"/> dialog.
    /// </summary>
    public static Task<bool> ConfirmUavSimulatorMenuBackAsync(
        XamlRoot? xamlRoot,
        FullRunSimulatorContext? fullRun)
    {
        if (fullRun == null)
        {
            return Task.FromResult(false);
        }

        // This only rejects the case with no xamlRoot and no main window; fallbackWindow itself is
        // not used further.
        if (xamlRoot == null)
        {
            var fallbackWindow = App.MainWindow;
            if (fallbackWindow == null)
            {
                return Task.FromResult(false);
            }
        }

        var body = FullASTBManager.Instance.FullTestSimulatorInProgressLeaveMessage(fullRun);

        // With a main window, the UAV-specific overlay is used. Without one, xamlRoot is non-null
        // here because of the check above, so ShowSimulatorHudLeaveAsync falls through to its
        // ContentDialog path with the default HUD dialog style.
        var mainWindow = App.MainWindow;
        return mainWindow is null
            ? ShowSimulatorHudLeaveAsync(
                xamlRoot,
                title: "Leave this run?",
                body: body,
                hudDialogStyle: null,
                hudButtonStyle: null,
                keepLabel: "Keep going",
                leaveLabel: "Leave")
            : ShowUavMenuBackOnGlobalOverlayAsync(mainWindow, body);
    }

    /// <summary>
    /// Shows the UAV leave prompt as a window-wide overlay and completes when one of its two
    /// buttons is pressed. Unlike the generic HUD overlay, it builds its own fixed-size buttons,
    /// takes no caller styles and raises no onButtonPressed hook.
    /// </summary>
    private static async Task<bool> ShowUavMenuBackOnGlobalOverlayAsync(
        MainWindow mainWindow,
        string? body)
    {
        // Bridges the button Click events to the awaiting caller. Each handler hides the popup and
        // then completes the task, and TrySetResult lets a second click after completion pass
        // without throwing.
        var tcs = new TaskCompletionSource<bool>();

        var titleBlock = new TextBlock
        {
            Text = "Leave this run?".ToUpperInvariant(),
            FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Trebuchet MS"),
            FontSize = 32,
            FontWeight = FontWeights.Bold,
            Foreground = HudGreen,
            TextWrapping = TextWrapping.WrapWholeWords,
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
        };

        var bodyBlock = new TextBlock
        {
            Text = body ?? string.Empty,
            FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Arial"),
            FontSize = 16,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Microsoft.UI.Colors.White),
            TextWrapping = TextWrapping.WrapWholeWords,
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
        };

        // Buttons are fixed at 200 by 56; the last argument is the font size, so the leave label
        // (24) is slightly larger than the keep label (22).
        var keepButton = BuildUavLeaveButton("KEEP GOING", Windows.UI.Color.FromArgb(255, 60, 60, 60), 22);
        keepButton.Click += (_, _) =>
        {
            // Hiding before completing means a continuation that resumes synchronously on
            // TrySetResult already finds the overlay removed.
            mainWindow.HideGlobalPopup();
            tcs.TrySetResult(false);
        };

        var leaveButton = BuildUavLeaveButton("LEAVE", Windows.UI.Color.FromArgb(255, 201, 22, 0), 24);
        leaveButton.Click += (_, _) =>
        {
            mainWindow.HideGlobalPopup();
            tcs.TrySetResult(true);
        };

        var buttonRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 20,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        // Leave is added first, so it sits on the left and keep going on the right, the same order
        // used by the other prompts in this class.
        buttonRow.Children.Add(leaveButton);
        buttonRow.Children.Add(keepButton);

        // Content is capped at HudContentWidth (480) inside a shell capped at 560. The shell's 26
        // padding plus its 4 border on each side add 60, giving 540, so the content fits.
        var content = new StackPanel
        {
            Spacing = 18,
            MaxWidth = HudContentWidth,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        content.Children.Add(titleBlock);
        content.Children.Add(bodyBlock);
        content.Children.Add(buttonRow);

        var shell = new Border
        {
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(240, 30, 30, 30)),
            BorderBrush = HudGreen,
            BorderThickness = new Thickness(4),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(26),
            MaxWidth = 560,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = content,
        };

        // Star rows and columns around an auto-sized center cell keep the shell centered at its
        // own size whatever the window size. The translucent background covers the whole window
        // behind it.
        var fullOverlay = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(179, 0, 0, 0)),
        };
        fullOverlay.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        fullOverlay.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        fullOverlay.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        fullOverlay.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        fullOverlay.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        fullOverlay.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        Grid.SetRow(shell, 1);
        Grid.SetColumn(shell, 1);
        fullOverlay.Children.Add(shell);

        // The await below ends only when one of the two button handlers sets a result.
        mainWindow.ShowGlobalPopup(fullOverlay);

        try
        {
            return await tcs.Task;
        }
        catch
        {
            // If awaiting throws, the overlay is removed and the outcome is reported as keep going
            // (false).
            mainWindow.HideGlobalPopup();
            return false;
        }
    }

    /// <summary>
    /// Only the label, fill color and font size vary between the two UAV buttons; size, border,
    /// text color, shape and font are shared.
    /// </summary>
    private static Button BuildUavLeaveButton(string label, Windows.UI.Color background, double fontSize)
    {
        return new Button
        {
            Content = label,
            Width = 200,
            Height = 56,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Background = new SolidColorBrush(background),
            Foreground = new SolidColorBrush(Microsoft.UI.Colors.White),
            BorderBrush = HudGreen,
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(4),
            FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Arial"),
            FontSize = fontSize,
            FontWeight = FontWeights.Bold,
        };
    }

    /// <summary>Simulator in-progress leave confirm using the HUD leave dialog.</summary>
    public static Task<bool> ConfirmSimulatorInProgressLeaveAsync(XamlRoot xamlRoot, Style? dialogStyle, FullRunSimulatorContext fullRun)
    {
        // fullRun is declared non-nullable but is still checked, so a null from a caller yields
        // false with no prompt.
        if (fullRun == null)
        {
            return Task.FromResult(false);
        }

        // Same host check as the UAV path: the method returns early only when there is no xamlRoot
        // and no main window.
        if (xamlRoot == null)
        {
            var fallbackWindow = App.MainWindow;
            if (fallbackWindow == null)
            {
                return Task.FromResult(false);
            }
        }

        // Title, labels, body source and style handling are identical to
        // ConfirmSimulatorMenuBackAsync, so both calls behave the same for the same arguments.
        var body = FullASTBManager.Instance.FullTestSimulatorInProgressLeaveMessage(fullRun);
        return ShowSimulatorHudLeaveAsync(
            xamlRoot,
            title: "Leave this run?",
            body: body,
            hudDialogStyle: dialogStyle,
            hudButtonStyle: null,
            keepLabel: "Keep going",
            leaveLabel: "Leave");
    }

    /// <summary>
    /// HUD leave dialog (Task Instructions after Practice, simulator exit): title, optional body, layered inner layout.
    /// Bottom action order: <paramref name="leaveLabel"/> (destructive) then <paramref name="keepLabel"/> (safe default on the right).<br/>
    /// <paramref name="shellBackground"/> / <paramref name="shellBorder"/> override the overlay shell colors; the defaults are
    /// the HUD dark background and dimmed HUD green border.
    /// </summary>
    public static async Task<bool> ShowSimulatorHudLeaveAsync(
        XamlRoot? xamlRoot,
        string title,
        string body,
        Style? hudDialogStyle = null,
        Style? hudButtonStyle = null,
        Action? onButtonPressed = null,
        string keepLabel = "Keep going",
        string leaveLabel = "Leave",
        Windows.UI.Color? shellBackground = null,
        Windows.UI.Color? shellBorder = null)
    {
        // With a main window, the overlay path wins and hudDialogStyle is unused; the
        // ContentDialog path is reached only when App.MainWindow is null.
        var fullScreenWindow = App.MainWindow;
        if (fullScreenWindow is not null)
        {
            return await ShowSimulatorHudLeaveOnGlobalOverlayAsync(
                fullScreenWindow, title, body, hudButtonStyle, onButtonPressed, keepLabel, leaveLabel, shellBackground, shellBorder);
        }

        // shellBackground and shellBorder are not forwarded here; on this path the colors come
        // from hudDialogStyle or the default HUD dialog style.
        return await ShowSimulatorHudLeaveContentDialogAsync(
            xamlRoot, title, body, hudDialogStyle, hudButtonStyle, onButtonPressed, keepLabel, leaveLabel);
    }

    /// <summary>
    /// Draws the HUD leave prompt in a bordered shell on a dimming full-window grid.
    /// BuildHudLeaveInnerGrid supplies the title, body and buttons and reports the choice through
    /// onChoice, which hides the popup and completes the task.
    /// </summary>
    private static async Task<bool> ShowSimulatorHudLeaveOnGlobalOverlayAsync(
        MainWindow mainWindow,
        string title,
        string body,
        Style? hudButtonStyle,
        Action? onButtonPressed,
        string keepLabel,
        string leaveLabel,
        Windows.UI.Color? shellBackground,
        Windows.UI.Color? shellBorder)
    {
        var tcs = new TaskCompletionSource<bool>();
        // A caller's button style takes precedence; otherwise the cached default HUD button style
        // is used.
        var btnStyle = hudButtonStyle ?? ResolveDefaultHudButtonStyle();

        UIElement inner = BuildHudLeaveInnerGrid(
            title,
            body,
            btnStyle,
            onButtonPressed,
            onChoice: choice =>
            {
                // Hide first so the caller resumes with the overlay already gone; TrySetResult
                // ignores any later click.
                mainWindow.HideGlobalPopup();
                tcs.TrySetResult(choice);
            },
            keepLabel,
            leaveLabel);

        // The shell's defaults for background, border color, thickness, corners and padding match
        // the default HUD dialog style. Its MaxWidth of 480 + 48 equals what ApplyCenteredOnWindow
        // derives for HudContentWidth, so both paths have the same outer size.
        var shell = new Border
        {
            Background = new SolidColorBrush(shellBackground ?? Windows.UI.Color.FromArgb(255, 26, 26, 26)),
            BorderBrush = new SolidColorBrush(shellBorder ?? Windows.UI.Color.FromArgb(51, 75, 241, 0)),
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(22, 20, 22, 32),
            MaxWidth = 480 + 48,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = inner,
        };

        var fullOverlay = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(179, 0, 0, 0)),   // 70% black backdrop
        };
        fullOverlay.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        fullOverlay.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        fullOverlay.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        fullOverlay.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        fullOverlay.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        fullOverlay.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        Grid.SetRow(shell, 1);
        Grid.SetColumn(shell, 1);
        fullOverlay.Children.Add(shell);

        mainWindow.ShowGlobalPopup(fullOverlay);

        try
        {
            return await tcs.Task;
        }
        catch
        {
            mainWindow.HideGlobalPopup();
            return false;
        }
    }

    /// <summary>
    /// ContentDialog form of the HUD prompt; it returns false without showing anything when
    /// xamlRoot is null.
    /// </summary>
    private static async Task<bool> ShowSimulatorHudLeaveContentDialogAsync(
        XamlRoot? xamlRoot,
        string title,
        string body,
        Style? hudDialogStyle,
        Style? hudButtonStyle,
        Action? onButtonPressed,
        string keepLabel,
        string leaveLabel)
    {
        if (xamlRoot == null)
        {
            return false;
        }

        // Prefers the main window's content root and otherwise falls back to the caller's
        // xamlRoot.
        var dialogXamlRoot = ResolveAppDialogXamlRoot(xamlRoot);

        // leaveChosen starts false, so closing the dialog any way other than the leave button
        // reports keep going.
        var leaveChosen = false;
        // dialog is declared before the content so the onChoice closure can capture it. It is
        // assigned before ShowAsync, so it is non-null by the time a button can be clicked.
        ContentDialog? dialog = null;

        var btnStyle = hudButtonStyle ?? ResolveDefaultHudButtonStyle();
        var inner = BuildHudLeaveInnerGrid(
            title,
            body,
            btnStyle,
            onButtonPressed,
            onChoice: choice =>
            {
                leaveChosen = choice;
                dialog?.Hide();
            },
            keepLabel,
            leaveLabel);

        // An empty Title leaves the dialog's own header blank, because the title text is drawn
        // inside the inner grid instead.
        dialog = new ContentDialog { Title = string.Empty };
        dialog.Content = WrapCenteredDialogContent(inner, HudContentWidth);
        dialog.XamlRoot = dialogXamlRoot;
        // The default HUD style's MaxWidth of 680 gives way to the local MaxWidth of 528 set by
        // ApplyCenteredOnWindow, since local values take precedence over style setters.
        dialog.Style = hudDialogStyle ?? ResolveDefaultHudDialogStyle();

        // Called after Style and Content, so its centering and width values are the last ones
        // applied before showing.
        ApplyCenteredOnWindow(dialog, HudContentWidth);

        try
        {
            await dialog.ShowAsync();
            return leaveChosen;
        }
        catch
        {
            // ShowAsync can throw, for example when another ContentDialog is already open on the
            // same root; that is reported as false.
            return false;
        }
    }

    /// <summary>
    /// Builds the shared HUD layout as three auto-height rows: a thin accent bar, a bordered panel
    /// holding the title and body, then the button row. Each button invokes onButtonPressed first
    /// and then onChoice, with false for keep and true for leave, so the hook runs before the
    /// caller hides anything.
    /// </summary>
    private static Grid BuildHudLeaveInnerGrid(
        string title,
        string body,
        Style buttonStyle,
        Action? onButtonPressed,
        Action<bool> onChoice,
        string keepLabel,
        string leaveLabel)
    {
        var inner = new Grid
        {
            Padding = new Thickness(0, 0, 0, 8),
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        inner.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        inner.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        inner.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var accentBar = new Border
        {
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(51, 75, 241, 0)),
            Height = 4,
            CornerRadius = new CornerRadius(2),
            Margin = new Thickness(0, 0, 0, 12)
        };
        Grid.SetRow(accentBar, 0);
        inner.Children.Add(accentBar);

        // The panel's MaxWidth of 480 is the same value as HudContentWidth, so it never exceeds
        // the cap used by either host.
        var glassPanel = new Border
        {
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 26, 26, 26)),   // #FF1A1A1A
            BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(51, 75, 241, 0)),     // #334BF100
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(22, 20, 22, 20),
            Margin = new Thickness(0, 0, 0, 4),
            HorizontalAlignment = HorizontalAlignment.Center,
            MaxWidth = 480,
        };

        var panel = new StackPanel { Spacing = 14, HorizontalAlignment = HorizontalAlignment.Stretch };
        // A null title or body becomes an empty TextBlock instead of throwing.
        panel.Children.Add(new TextBlock
        {
            Text = title ?? string.Empty,
            FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Segoe UI"),
            FontSize = 20,
            FontWeight = FontWeights.SemiBold,
            Foreground = HudGreen,
            TextWrapping = TextWrapping.WrapWholeWords,
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        panel.Children.Add(new TextBlock
        {
            Text = body ?? string.Empty,
            FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Segoe UI"),
            FontSize = 16,
            Foreground = HudGreen,
            TextWrapping = TextWrapping.WrapWholeWords,
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        glassPanel.Child = panel;

        Grid.SetRow(glassPanel, 1);
        inner.Children.Add(glassPanel);

        var buttonRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 20,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 24, 0, 12),
        };

        // Both buttons share one Style, so their labels are the only visible difference between
        // them.
        var keepBtn = new Button
        {
            Content = keepLabel,
            Style = buttonStyle
        };
        keepBtn.Click += (_, _) =>
        {
            onButtonPressed?.Invoke();
            onChoice(false);
        };

        var leaveBtn = new Button
        {
            Content = leaveLabel,
            Style = buttonStyle
        };
        leaveBtn.Click += (_, _) =>
        {
            onButtonPressed?.Invoke();
            onChoice(true);
        };

        // Leave is added first so it renders on the left, with keep on the right.
        buttonRow.Children.Add(leaveBtn);
        buttonRow.Children.Add(keepBtn);
        Grid.SetRow(buttonRow, 2);
        inner.Children.Add(buttonRow);
        return inner;
    }

    /// <summary>Main host root for in-app ContentDialogs; falls back to the given root.</summary>
    public static XamlRoot? ResolveAppDialogXamlRoot(XamlRoot? fallback = null)
    {
        // Uses the main window content's XamlRoot only when that content is a FrameworkElement
        // already attached to a root; otherwise it returns fallback, which may itself be null.
        if (App.MainWindow?.Content is FrameworkElement host && host.XamlRoot != null)
        {
            return host.XamlRoot;
        }

        return fallback;
    }

    /// <summary>
    /// Light-themed leave prompt: an overlay when App.MainWindow exists, otherwise a ContentDialog
    /// whose built-in primary button means leave. dialogStyle and xamlRoot matter only on the
    /// dialog path.
    /// </summary>
    public static async Task<bool> ShowSubtleLeaveAsync(XamlRoot? xamlRoot, Style? dialogStyle, string title, string body, string stayLabel, string leaveLabel)
    {
        var mainWindow = App.MainWindow;
        if (mainWindow is not null)
        {
            return await ShowSubtleLeaveOnGlobalOverlayAsync(mainWindow, title, body, stayLabel, leaveLabel);
        }

        if (xamlRoot == null)
        {
            return false;
        }

        var content = BuildSubtleLeaveContent(title, body);
        var dialog = new ContentDialog { Title = string.Empty };
        dialog.Content = WrapCenteredDialogContent(content, SubtleContentWidth);
        dialog.PrimaryButtonText = leaveLabel;
        dialog.SecondaryButtonText = stayLabel;
        // Making the secondary (stay) button the default means pressing Enter keeps the user in
        // place.
        dialog.DefaultButton = ContentDialogButton.Secondary;
        dialog.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        dialog.XamlRoot = ResolveAppDialogXamlRoot(xamlRoot);
        // The light theme matches the light background of the default subtle style and of the
        // overlay shell.
        dialog.RequestedTheme = ElementTheme.Light;
        dialog.Style = dialogStyle ?? ResolveDefaultSubtleDialogStyle();

        ApplyCenteredOnWindow(dialog, SubtleContentWidth);

        // Only the primary button yields true; the secondary button and any other dismissal, which
        // return Secondary or None, give false.
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    /// <summary>
    /// Overlay form of the subtle prompt. It adds its own buttons from BuildSubtleButtonRow, since
    /// there are no built-in dialog buttons here, and hides the popup before completing the task.
    /// </summary>
    private static async Task<bool> ShowSubtleLeaveOnGlobalOverlayAsync(MainWindow mainWindow, string title, string body, string stayLabel, string leaveLabel)
    {
        var tcs = new TaskCompletionSource<bool>();

        var innerContent = BuildSubtleLeaveContent(title, body);
        // The stack holds the content, then the button row, capped at 480. The shell allows 480 +
        // 48 = 528, which fits the 24 padding on each side exactly.
        var panel = new StackPanel { Spacing = 18, MaxWidth = 480, HorizontalAlignment = HorizontalAlignment.Center };
        panel.Children.Add(innerContent);
        panel.Children.Add(BuildSubtleButtonRow(stayLabel, leaveLabel, choice =>
        {
            mainWindow.HideGlobalPopup();
            tcs.TrySetResult(choice);
        }));

        var shell = new Border
        {
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 249, 249, 249)),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(24, 20, 24, 20),
            MaxWidth = SubtleContentWidth + 48,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = panel,
        };

        // Dimmer backdrop than the HUD overlays (alpha 102 versus 179), with the same centered
        // three-by-three grid layout.
        var fullOverlay = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(102, 0, 0, 0)),
        };
        fullOverlay.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        fullOverlay.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        fullOverlay.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        fullOverlay.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        fullOverlay.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        fullOverlay.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        Grid.SetRow(shell, 1);
        Grid.SetColumn(shell, 1);
        fullOverlay.Children.Add(shell);

        mainWindow.ShowGlobalPopup(fullOverlay);

        try
        {
            return await tcs.Task;
        }
        catch
        {
            mainWindow.HideGlobalPopup();
            return false;
        }
    }

    /// <summary>
    /// Builds the shared subtle content: an icon-and-title header above a wrapped body, capped at
    /// SubtleContentWidth. The icon is loaded from the app package through an ms-appx URI.
    /// </summary>
    private static StackPanel BuildSubtleLeaveContent(string title, string body)
    {
        var content = new StackPanel { Spacing = 10, MaxWidth = SubtleContentWidth, HorizontalAlignment = HorizontalAlignment.Center };

        var header = new StackPanel { Spacing = 12, HorizontalAlignment = HorizontalAlignment.Center };
        header.Children.Add(new Microsoft.UI.Xaml.Controls.Image
        {
            Width = 48,
            Height = 48,
            HorizontalAlignment = HorizontalAlignment.Center,
            Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri("ms-appx:///Assets/Wings.png"))
        });
        header.Children.Add(new TextBlock
        {
            Text = title ?? string.Empty,
            FontSize = 18,
            FontWeight = FontWeights.SemiBold,
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
        });

        content.Children.Add(header);
        content.Children.Add(new TextBlock
        {
            Text = body ?? string.Empty,
            FontSize = 15,
            LineHeight = 22,
            TextWrapping = TextWrapping.WrapWholeWords,
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
        });

        return content;
    }

    /// <summary>
    /// Leave is added first and so sits on the left. Each button only reports its choice through
    /// onChoice; closing the prompt is left to the caller's callback.
    /// </summary>
    private static StackPanel BuildSubtleButtonRow(string stayLabel, string leaveLabel, Action<bool> onChoice)
    {
        var buttonRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 16,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 6, 0, 0),
        };

        var leaveBtn = BuildSubtleButton(leaveLabel, Windows.UI.Color.FromArgb(255, 201, 22, 0));
        leaveBtn.Click += (_, _) => onChoice(true);

        var stayBtn = BuildSubtleButton(stayLabel, Microsoft.UI.Colors.Black);
        stayBtn.Click += (_, _) => onChoice(false);

        buttonRow.Children.Add(leaveBtn);
        buttonRow.Children.Add(stayBtn);
        return buttonRow;
    }

    /// <summary>
    /// Shared look for both subtle buttons; only the label and foreground color differ, so the
    /// leave button is set apart by text color alone.
    /// </summary>
    private static Button BuildSubtleButton(string label, Windows.UI.Color foreground)
    {
        return new Button
        {
            Content = label,
            MinWidth = 128,
            MinHeight = 42,
            Padding = new Thickness(20, 8, 20, 8),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 239, 239, 239)),
            Foreground = new SolidColorBrush(foreground),
            BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 224, 224, 224)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Segoe UI"),
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
        };
    }

    /// <summary>
    /// Returns the cached subtle dialog style, building it on the first call. It sets only
    /// background, corner radius and centered alignment, leaving width to ApplyCenteredOnWindow.
    /// </summary>
    private static Style ResolveDefaultSubtleDialogStyle()
    {
        if (_defaultSubtleDialogStyle != null)
        {
            return _defaultSubtleDialogStyle;
        }

        var style = new Style(typeof(ContentDialog));
        style.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 249, 249, 249))));
        style.Setters.Add(new Setter(Control.CornerRadiusProperty, new CornerRadius(12)));
        style.Setters.Add(new Setter(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center));
        style.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
        _defaultSubtleDialogStyle = style;
        return style;
    }

    /// <summary>
    /// Cached HUD dialog style whose colors, border, corners and padding match the overlay shell.
    /// Its MaxWidth of 680 is overridden by the smaller local MaxWidth from ApplyCenteredOnWindow.
    /// </summary>
    private static Style ResolveDefaultHudDialogStyle()
    {
        if (_defaultHudDialogStyle != null)
        {
            return _defaultHudDialogStyle;
        }

        var style = new Style(typeof(ContentDialog));
        style.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Windows.UI.Color.FromArgb(255, 26, 26, 26))));
        style.Setters.Add(new Setter(Control.ForegroundProperty, HudGreen));
        style.Setters.Add(new Setter(Control.BorderBrushProperty, new SolidColorBrush(Windows.UI.Color.FromArgb(51, 75, 241, 0))));
        style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(2)));
        style.Setters.Add(new Setter(Control.CornerRadiusProperty, new CornerRadius(12)));
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(22, 20, 22, 32)));
        style.Setters.Add(new Setter(FrameworkElement.MaxWidthProperty, 680.0));
        style.Setters.Add(new Setter(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center));
        style.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
        _defaultHudDialogStyle = style;
        return style;
    }

    /// <summary>
    /// Cached default for the HUD buttons built by BuildHudLeaveInnerGrid when no style is passed.
    /// The 148 by 44 minimum size keeps buttons with short labels from shrinking.
    /// </summary>
    private static Style ResolveDefaultHudButtonStyle()
    {
        if (_defaultHudButtonStyle != null)
        {
            return _defaultHudButtonStyle;
        }

        var style = new Style(typeof(Button));
        style.Setters.Add(new Setter(Control.BackgroundProperty, HudGreenLight));
        style.Setters.Add(new Setter(Control.ForegroundProperty, HudGreen));
        style.Setters.Add(new Setter(Control.BorderBrushProperty, HudGreenDimmed));
        style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
        style.Setters.Add(new Setter(Control.CornerRadiusProperty, new CornerRadius(8)));
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(22, 12, 22, 12)));
        style.Setters.Add(new Setter(FrameworkElement.MinWidthProperty, 148.0));
        style.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 44.0));
        style.Setters.Add(new Setter(Control.FontFamilyProperty, new Microsoft.UI.Xaml.Media.FontFamily("Segoe UI")));
        style.Setters.Add(new Setter(Control.FontSizeProperty, 16.0));
        style.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
        _defaultHudButtonStyle = style;
        return style;
    }
}
