/*
 * Hosts two mutually exclusive full-screen layers: an onboarding layer over an animated cloud
 * backdrop, and a modal layer with an optional title header and close button. ShowOnboarding and
 * ShowModal each place content, swap which layer is visible, record whether dismissal is allowed,
 * and size the container according to the concrete content type; ClearModal empties both layers
 * and stops the animation. The size-change handlers reapply that sizing for whichever layer is
 * showing. TrySetupClouds rebuilds the cloud elements from a fixed seed table and starts a roughly
 * 33 ms timer that slides each cloud downward and wraps it back. Dismissal leaves the host only
 * through DismissRequested.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;

namespace QuadeLia.Views.Controls;

/// <summary>
/// Reusable, full-screen host for centered onboarding cards and modal dialog flows.
/// </summary>
public sealed partial class GlobalModalHost : UserControl
{
    /// <summary>
    /// Min width floor, the allowance subtracted from host width, and the per-view maximum widths
    /// picked by ApplyOnboardingContainerLayout.
    /// </summary>
    private const double OnboardingContainerMinWidth = 320;
    private const double OnboardingContainerHorizontalMarginAllowance = 48;
    private const double OnboardingContainerDefaultMaxWidth = 720;
    private const double OnboardingContainerWelcomeMaxWidth = 1080;
    private const double OnboardingContainerFeatureTourMaxWidth = 1120;
    private const double OnboardingContainerTooltipMaxWidth = 980;
    private const double OnboardingContainerAuthPromptMaxWidth = 900;
    private const double OnboardingContainerUpgradeMaxWidth = 980;
    /// <summary>
    /// Null whenever no cloud animation runs; StopCloudAnimation detaches and clears it before
    /// TrySetupClouds creates a new one, so at most one timer ticks.
    /// </summary>
    private DispatcherTimer? _cloudTimer;
    /// <summary>
    /// Gates both the close button and Escape handling; ClearModal restores it to true.
    /// </summary>
    private bool _isDismissEnabled = true;
    /// <summary>
    /// One entry per cloud in Seeds order, rebuilt together with the canvas children and read on
    /// every timer tick.
    /// </summary>
    private readonly List<(TranslateTransform Transform, double TravelHeight, double DriftSpeed)> _cloudAnimState = new();
    /// <summary>
    /// Canvas size at the last cloud build; both start at 0, so the first canvas size of at least
    /// 100 by 100 always passes the 20 px change check.
    /// </summary>
    private double _lastSetupWidth;
    private double _lastSetupHeight;

    /// <summary>
    /// Initializes the global modal host.
    /// </summary>
    public GlobalModalHost()
    {
        this.InitializeComponent();
    }

    /// <summary>
    /// Occurs when the user requests dismissal via the close button.
    /// </summary>
    public event Action? DismissRequested;

    /// <summary>
    /// Shows onboarding content inside the global host.
    /// </summary>
    public void ShowOnboarding(UIElement content, bool isDismissEnabled)
    {
        OnboardingContentPresenter.Content = content;

        // Force stretch horizontally on onboarding views so internal content spans the card width
        if (content is FrameworkElement fe)
        {
            fe.HorizontalAlignment = HorizontalAlignment.Stretch;
        }

        // Layout runs before clouds are set up; if the cloud canvas has not been measured yet,
        // TrySetupClouds returns and CloudCanvas_SizeChanged builds the clouds once a usable size
        // arrives.
        ApplyOnboardingContainerLayout(content);
        ModalLayer.Visibility = Visibility.Collapsed;
        OnboardingLayer.Visibility = Visibility.Visible;
        _isDismissEnabled = isDismissEnabled;
        TrySetupClouds();
        // Gives the root grid keyboard focus so key presses such as Escape reach RootGrid_KeyDown.
        this.RootGrid.Focus(FocusState.Programmatic);
    }

    /// <summary>
    /// Applies dynamic width and maximum width constraints based on current view content and window dimension.
    /// </summary>
    private void ApplyOnboardingContainerLayout(UIElement? content)
    {
        if (this.OnboardingContainerGrid == null)
        {
            return;
        }

        // Reset allowed vertical alignment and padding margins to defaults
        this.OnboardingContainerGrid.VerticalAlignment = VerticalAlignment.Center;
        // Resets alignment and margin on every call because the UpgradeMessageView branch changes
        // them; without this, a later view would keep the top alignment.
        this.OnboardingContainerGrid.Margin = new Thickness(24, 32, 24, 32);

        double targetMaxWidth = OnboardingContainerDefaultMaxWidth;

        // Type checks run in order and the first match wins; any other content keeps the 720
        // default.
        if (content is OnboardingAccountPromptView)
        {
            targetMaxWidth = OnboardingContainerAuthPromptMaxWidth;
        }
        else if (content is OnboardingFeatureTourView)
        {
            targetMaxWidth = OnboardingContainerFeatureTourMaxWidth;
        }
        else if (content is OnboardingWelcomeView)
        {
            targetMaxWidth = OnboardingContainerWelcomeMaxWidth;
        }
        else if (content is OnboardingMenuTooltipView)
        {
            targetMaxWidth = OnboardingContainerTooltipMaxWidth;
        }
        else if (content is UpgradeMessageView)
        {
            targetMaxWidth = OnboardingContainerUpgradeMaxWidth;
            this.OnboardingContainerGrid.VerticalAlignment = VerticalAlignment.Top;
            this.OnboardingContainerGrid.Margin = new Thickness(24, 2, 24, 32);
        }

        // Example: host 1000 wide with a feature tour gives available max(320, 952) = 952 and
        // final min(1120, 952) = 952; host 300 gives available 320 and a default view gets 320; an
        // unmeasured host (width 0) uses the target width unchanged.
        double hostWidth = this.RootGrid?.ActualWidth ?? 0;
        double availableWidth = hostWidth > 0
            ? Math.Max(OnboardingContainerMinWidth, hostWidth - OnboardingContainerHorizontalMarginAllowance)
            : targetMaxWidth;

        double finalMaxWidth = Math.Min(targetMaxWidth, availableWidth);

        // Setting Width and MaxWidth to the same value fixes the card at that width instead of
        // letting it shrink to its content.
        this.OnboardingContainerGrid.Width = finalMaxWidth;
        this.OnboardingContainerGrid.MaxWidth = finalMaxWidth;
    }

    /// <summary>
    /// Handles host window resize changes to auto-scale width dynamically for onboarding containers.
    /// </summary>
    private void RootGrid_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // The onboarding layer takes precedence; once it is handled, the modal check below is
        // skipped.
        if (this.OnboardingLayer.Visibility == Visibility.Visible)
        {
            if (this.OnboardingContentPresenter.Content is UIElement content)
            {
                ApplyOnboardingContainerLayout(content);
            }
            return;
        }

        // Only the agreement view tracks host height; other modals keep the NaN height set in
        // ApplyModalContainerLayout.
        if (this.ModalLayer.Visibility == Visibility.Visible &&
            this.ModalContentPresenter.Content is OnboardingUserAgreementView)
        {
            ApplyAgreementContainerHeight(e.NewSize.Height);
        }
    }

    /// <summary>
    /// Shows modal dialog content wrapped in standard container styling inside the host.
    /// </summary>
    public void ShowModal(UIElement content, string title, bool isDismissEnabled)
    {
        this.ModalContentPresenter.Content = content;

        // Display header & divider only if a custom title is provided, or if dismissal is allowed.
        // If there is no title but dismissal is allowed, we must still show the header for the close button.
        bool hasTitle = !string.IsNullOrWhiteSpace(title);
        // Whitespace-only titles count as no title, and real titles are shown trimmed.
        this.ModalTitleTextBlock.Text = hasTitle ? title.Trim() : string.Empty;
        this.ModalHeaderGrid.Visibility = (hasTitle || isDismissEnabled) ? Visibility.Visible : Visibility.Collapsed;
        // The divider always matches the header, so it never appears without the header above it.
        this.ModalHeaderDivider.Visibility = this.ModalHeaderGrid.Visibility;

        // Adjust the modal content presenter margins so that headers hug the card borders when title is empty
        this.ModalContentHostBorder.Margin = this.ModalHeaderGrid.Visibility == Visibility.Visible
            ? new Thickness(0, 16, 0, 0)
            : new Thickness(0);

        // Hides onboarding first so only one layer is visible at a time.
        this.OnboardingLayer.Visibility = Visibility.Collapsed;
        this.ModalLayer.Visibility = Visibility.Visible;
        _isDismissEnabled = isDismissEnabled;

        // With dismissal off, the header can still show a title, but the close button is hidden.
        this.CloseButton.Visibility = isDismissEnabled ? Visibility.Visible : Visibility.Collapsed;

        ApplyModalContainerLayout(content);

        // Clouds belong to the onboarding layer only, so the timer stops when switching to a
        // modal.
        StopCloudAnimation();
        this.RootGrid.Focus(FocusState.Programmatic);
    }

    /// <summary>
    /// Applies custom sizing, height, and padding metrics to the modal container based on content.
    /// </summary>
    private void ApplyModalContainerLayout(UIElement content)
    {
        // The agreement view gets a larger, unpadded container with an explicit height; all other
        // content uses padded bounds.
        if (content is OnboardingUserAgreementView)
        {
            this.ModalContainer.MaxWidth = 680;
            this.ModalContainer.MaxHeight = 900;
            this.ModalContainer.Padding = new Thickness(0);
            this.ModalContentHostBorder.Padding = new Thickness(0);

            // If the host is not yet measured, the height is left as it was until
            // RootGrid_SizeChanged supplies one.
            double hostH = this.RootGrid?.ActualHeight ?? 0;
            if (hostH > 0)
            {
                ApplyAgreementContainerHeight(hostH);
            }
        }
        else
        {
            this.ModalContainer.MaxWidth = 620;
            this.ModalContainer.MaxHeight = 780;
            this.ModalContainer.Padding = new Thickness(22);
            this.ModalContentHostBorder.Padding = new Thickness(2);
            // NaN clears any explicit height left by an earlier agreement view, letting the
            // container size to its content within MaxHeight.
            this.ModalContainer.Height = double.NaN;
        }
    }

    /// <summary>
    /// Sizes the agreement container to the host height, keeping it within fixed bounds.
    /// </summary>
    private void ApplyAgreementContainerHeight(double hostHeight)
    {
        // Example: host 700 gives 652, inside the bounds; host 1000 gives 952, capped to 860; host
        // 320 gives 272, raised to 300. The outer Max means the 300 floor wins.
        double tightHeight = hostHeight - 48; // window minus layer padding
        this.ModalContainer.Height = Math.Max(300, Math.Min(860, tightHeight));
    }

    /// <summary>
    /// Clears onboarding and modal content from the host.
    /// </summary>
    public void ClearModal()
    {
        // Presenters are emptied and both layers hidden, leaving the host in its initial state.
        this.OnboardingContentPresenter.Content = null;
        this.ModalContentPresenter.Content = null;
        this.OnboardingLayer.Visibility = Visibility.Collapsed;
        this.ModalLayer.Visibility = Visibility.Collapsed;
        StopCloudAnimation();
        _isDismissEnabled = true;
    }

    /// <summary>
    /// One cloud's configuration. X, size and Y factors are fractions of the canvas width and
    /// height, Layer is passed through as CloudLayer, and Duration is the approximate seconds for
    /// one full drift pass given how CloudTimer_Tick advances.
    /// </summary>
    private readonly struct CloudSeed
    {
        public enum Kind
        {
            Cumulus,
            Story,
            Cirrus
        }

        public Kind CloudKind { get; init; }
        public double XFactor { get; init; }
        public double SizeFactor { get; init; }
        public int Layer { get; init; }
        public double StartYFactor { get; init; }
        public double EndYFactor { get; init; }
        public double Duration { get; init; }
        public double Opacity { get; init; }
    }

    /// <summary>
    /// Twelve clouds; every EndYFactor exceeds 1 and its StartYFactor, so each cloud travels a
    /// positive distance and past the bottom of the canvas before wrapping.
    /// </summary>
    private static readonly CloudSeed[] Seeds =
    [
        new() { CloudKind = CloudSeed.Kind.Story, XFactor = 0.25, SizeFactor = 0.78, Layer = 2, StartYFactor = 0.15, EndYFactor = 1.40, Duration = 65, Opacity = 0.42 },   // Massive Story Cloud, Foreground
        new() { CloudKind = CloudSeed.Kind.Story, XFactor = 0.80, SizeFactor = 0.70, Layer = 1, StartYFactor = 0.60, EndYFactor = 1.68, Duration = 58, Opacity = 0.38 },   // Large Story Cloud, Midground
        new() { CloudKind = CloudSeed.Kind.Cumulus, XFactor = 0.15, SizeFactor = 0.30, Layer = 2, StartYFactor = 0.25, EndYFactor = 1.43, Duration = 42, Opacity = 0.70 },  // Large Cumulus, Foreground
        new() { CloudKind = CloudSeed.Kind.Cumulus, XFactor = 0.55, SizeFactor = 0.22, Layer = 1, StartYFactor = 0.50, EndYFactor = 1.66, Duration = 36, Opacity = 0.62 },  // Medium Cumulus, Midground
        new() { CloudKind = CloudSeed.Kind.Cumulus, XFactor = 0.85, SizeFactor = 0.26, Layer = 0, StartYFactor = 0.10, EndYFactor = 1.32, Duration = 40, Opacity = 0.60 },  // Large Cumulus, Background
        new() { CloudKind = CloudSeed.Kind.Cumulus, XFactor = 0.35, SizeFactor = 0.18, Layer = 0, StartYFactor = 0.75, EndYFactor = 1.89, Duration = 30, Opacity = 0.55 },  // Small Cumulus, Background
        new() { CloudKind = CloudSeed.Kind.Cumulus, XFactor = 0.68, SizeFactor = 0.20, Layer = 2, StartYFactor = 0.40, EndYFactor = 1.64, Duration = 33, Opacity = 0.58 },  // Medium Cumulus, Foreground
        new() { CloudKind = CloudSeed.Kind.Cumulus, XFactor = 0.05, SizeFactor = 0.24, Layer = 1, StartYFactor = 0.85, EndYFactor = 1.97, Duration = 38, Opacity = 0.52 },  // Small Cumulus, Midground
        new() { CloudKind = CloudSeed.Kind.Cumulus, XFactor = 0.92, SizeFactor = 0.16, Layer = 1, StartYFactor = 0.30, EndYFactor = 1.45, Duration = 34, Opacity = 0.45 },  // Tiny Cumulus, Midground
        new() { CloudKind = CloudSeed.Kind.Cirrus, XFactor = 0.22, SizeFactor = 0.70, Layer = 0, StartYFactor = 0.20, EndYFactor = 1.25, Duration = 75, Opacity = 0.55 },  // Large Cirrus, Background
        new() { CloudKind = CloudSeed.Kind.Cirrus, XFactor = 0.78, SizeFactor = 0.62, Layer = 0, StartYFactor = 0.55, EndYFactor = 1.65, Duration = 80, Opacity = 0.45 },  // Medium Cirrus, Background
        new() { CloudKind = CloudSeed.Kind.Cirrus, XFactor = 0.55, SizeFactor = 0.58, Layer = 0, StartYFactor = 0.70, EndYFactor = 1.72, Duration = 86, Opacity = 0.40 }  // Medium Cirrus, Background
    ];

    /// <summary>
    /// Rebuilds only while onboarding is visible, the canvas is at least 100 px each way, and at
    /// least one dimension moved by 20 px or more since the last build.
    /// </summary>
    private void CloudCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (this.OnboardingLayer.Visibility != Visibility.Visible)
        {
            return;
        }

        double w = e.NewSize.Width;
        double h = e.NewSize.Height;

        if (w < 100 || h < 100)
        {
            return;
        }

        // Skip re-setup if size has changed only slightly (e.g. less than 20px), 
        // which avoids constant collection rebuilding and flickering for stable layouts.
        if (Math.Abs(w - _lastSetupWidth) < 20 && Math.Abs(h - _lastSetupHeight) < 20)
        {
            return;
        }

        TrySetupClouds();
    }

    /// <summary>
    /// Example for the first seed on a 1000 by 800 canvas: diameter max(60, 780) = 780, startX 250
    /// − 390 = −140, startY 120, endY 1120, travel 1000, speed 1000 / 65 ≈ 15.4 px per second.
    /// </summary>
    private void TrySetupClouds()
    {
        double w = this.CloudCanvas.ActualWidth;
        double h = this.CloudCanvas.ActualHeight;
        if (w < 100 || h < 100)
        {
            return;
        }

        // The size is recorded before building so CloudCanvas_SizeChanged compares against this
        // build.
        _lastSetupWidth = w;
        _lastSetupHeight = h;

        // Stops the old timer before clearing, so no tick runs against a half-rebuilt list, and
        // clears children and state together so indices stay aligned.
        StopCloudAnimation();
        this.CloudCanvas.Children.Clear();
        _cloudAnimState.Clear();

        foreach (var seed in Seeds)
        {
            double diameter = Math.Max(60, w * seed.SizeFactor);
            double startX = (w * seed.XFactor) - (diameter * 0.5);
            double startY = h * seed.StartYFactor;
            double endY = h * seed.EndYFactor;

            // Any kind other than Story or Cirrus maps to Cumulus.
            var type = seed.CloudKind switch
            {
                CloudSeed.Kind.Story => CloudView.CloudVisualType.Story,
                CloudSeed.Kind.Cirrus => CloudView.CloudVisualType.Cirrus,
                _ => CloudView.CloudVisualType.Cumulus,
            };

            // The animation only moves this transform's Y; Canvas.Top stays at the start position,
            // so Y is an offset from it.
            var transform = new TranslateTransform();
            var cloud = new CloudView
            {
                CloudType = type,
                CloudSize = diameter,
                CloudLayer = seed.Layer,
                Opacity = seed.Opacity,
                IsHitTestVisible = false,
                RenderTransform = transform
            };

            Canvas.SetLeft(cloud, startX);
            Canvas.SetTop(cloud, startY);
            this.CloudCanvas.Children.Add(cloud);

            double travelHeight = endY - startY;
            double driftSpeed = travelHeight / seed.Duration;
            _cloudAnimState.Add((transform, travelHeight, driftSpeed));
        }

        // 33 ms is about 30 ticks per second, matching the 0.033 step in CloudTimer_Tick.
        _cloudTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(33)
        };
        _cloudTimer.Tick += CloudTimer_Tick;
        _cloudTimer.Start();
    }

    /// <summary>
    /// Advances each cloud by speed × 0.033 per tick, which assumes the nominal interval rather
    /// than measured elapsed time, so late ticks slow the drift. At 15.4 px/s a cloud moves about
    /// 0.51 px per tick. When the offset reaches the travel height it returns to 0, snapping the
    /// cloud back to its start.
    /// </summary>
    private void CloudTimer_Tick(object? sender, object e)
    {
        for (int i = 0; i < _cloudAnimState.Count; i++)
        {
            var state = _cloudAnimState[i];
            var transform = state.Transform;
            var travelHeight = state.TravelHeight;
            var driftSpeed = state.DriftSpeed;

            double newY = transform.Y + (driftSpeed * 0.033);
            if (newY >= travelHeight)
            {
                newY = 0;
            }
            transform.Y = newY;
        }
    }

    /// <summary>
    /// Does nothing when no timer exists, so callers can invoke it unconditionally; existing cloud
    /// elements stay on the canvas but stop moving.
    /// </summary>
    private void StopCloudAnimation()
    {
        if (_cloudTimer != null)
        {
            _cloudTimer.Stop();
            _cloudTimer.Tick -= CloudTimer_Tick;
            _cloudTimer = null;
        }
    }

    /// <summary>
    /// The host does not hide itself here; subscribers to DismissRequested decide what happens,
    /// usually by calling ClearModal.
    /// </summary>
    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isDismissEnabled)
        {
            DismissRequested?.Invoke();
        }
    }

    /// <summary>
    /// With dismissal off, Escape is marked handled so it stops routing; with dismissal on, nothing
    /// here happens and Escape is not turned into DismissRequested.
    /// </summary>
    private void RootGrid_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (!_isDismissEnabled)
        {
            if (e.Key is VirtualKey.Escape)
            {
                e.Handled = true;
            }
        }
    }
}
