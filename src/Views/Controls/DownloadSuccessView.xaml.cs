/*
 * Shows a download-success screen: Initialize fills in the version and message text, stores a
 * dismiss callback and can start a one-second countdown. StartEntranceAnimations fades in the
 * icon, message and Continue button in a staggered order. The Continue button or the end of the
 * countdown stops the timer and runs the stored callback. _secondsRemaining and _autoDismissTimer
 * are shared between Initialize and the tick handler.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Animation;
using System;

namespace QuadeLia.Views.Controls;

public sealed partial class DownloadSuccessView : UserControl
{
    private DispatcherTimer? _autoDismissTimer;
    /// <summary>
    /// Initialize overwrites this value, so the 2 here only matters before Initialize runs.
    /// </summary>
    private int _secondsRemaining = 2;
    private Action? _onDismiss;

    public DownloadSuccessView()
    {
        InitializeComponent();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        StartEntranceAnimations();
    }

    /// <summary>
    /// If autoDismissSeconds is zero or negative, no timer starts and only the Continue button
    /// dismisses. A blank version or message leaves that text block unchanged.
    /// </summary>
    public void Initialize(string version, string? message = null, Action? onDismiss = null, int autoDismissSeconds = 2)
    {
        _onDismiss = onDismiss;
        _secondsRemaining = autoDismissSeconds;

        // Update version text
        if (!string.IsNullOrWhiteSpace(version))
        {
            var readableVersion = QuadeLia.Services.DatabaseVersionConfig.ToReadableVersion(version);
            VersionTextBlock.Text = $"Version {readableVersion}";
        }

        // Update custom message if provided
        if (!string.IsNullOrWhiteSpace(message))
        {
            MessageTextBlock.Text = message;
        }

        // Start auto-dismiss timer if requested
        if (autoDismissSeconds > 0)
        {
            StartAutoDismissTimer();
        }
    }

    private void StartEntranceAnimations()
    {
        // Fade and scale the success icon
        var iconFadeIn = new DoubleAnimation
        {
            From = 0,
            To = 1,
            Duration = TimeSpan.FromMilliseconds(400),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };

        Storyboard.SetTarget(iconFadeIn, SuccessIcon);
        Storyboard.SetTargetProperty(iconFadeIn, "Opacity");

        // Each fade has its own storyboard, so all of them start at once; BeginTime staggers them
        // instead. The icon starts at 0 ms, the message at 200 ms and the button at 300 ms, each
        // lasting 400 ms, so all are fully visible by 700 ms.
        var iconStoryboard = new Storyboard();
        iconStoryboard.Children.Add(iconFadeIn);
        iconStoryboard.Begin();

        // Start the XAML-defined animation for scaling
        SuccessIconAnimation?.Begin();

        // Fade in message container (slightly delayed)
        var messageFadeIn = new DoubleAnimation
        {
            From = 0,
            To = 1,
            Duration = TimeSpan.FromMilliseconds(400),
            BeginTime = TimeSpan.FromMilliseconds(200),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };

        Storyboard.SetTarget(messageFadeIn, MessageContainer);
        Storyboard.SetTargetProperty(messageFadeIn, "Opacity");

        var messageStoryboard = new Storyboard();
        messageStoryboard.Children.Add(messageFadeIn);
        messageStoryboard.Begin();

        // Fade in continue button (more delayed)
        var buttonFadeIn = new DoubleAnimation
        {
            From = 0,
            To = 1,
            Duration = TimeSpan.FromMilliseconds(400),
            BeginTime = TimeSpan.FromMilliseconds(300),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };

        Storyboard.SetTarget(buttonFadeIn, ContinueButton);
        Storyboard.SetTargetProperty(buttonFadeIn, "Opacity");

        var buttonStoryboard = new Storyboard();
        buttonStoryboard.Children.Add(buttonFadeIn);
        buttonStoryboard.Begin();
    }

    private void StartAutoDismissTimer()
    {
        _autoDismissTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };

        _autoDismissTimer.Tick += OnAutoDismissTimerTick;
        _autoDismissTimer.Start();
    }

    private void OnAutoDismissTimerTick(object? sender, object e)
    {
        // With 2 seconds, the first tick leaves 1 and the second reaches 0 and dismisses, about
        // two seconds after Initialize.
        _secondsRemaining--;

        if (_secondsRemaining <= 0)
        {
            // Stopping the timer before dismissing keeps later ticks from calling the callback
            // again.
            _autoDismissTimer?.Stop();
            Dismiss();
        }
    }

    private void ContinueButton_Click(object sender, RoutedEventArgs e)
    {
        // Stopping here keeps the countdown from calling the callback a second time after a click.
        _autoDismissTimer?.Stop();
        Dismiss();
    }

    private void Dismiss()
    {
        _onDismiss?.Invoke();
    }
}
