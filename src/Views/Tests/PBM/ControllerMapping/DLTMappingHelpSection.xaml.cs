using System;
using QuadeLia.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.Foundation;

namespace QuadeLia.Views.Tests.PBM.ControllerMapping;

/// <summary>
/// Expandable help section for DLT mapping tutorial pages
/// </summary>
public sealed partial class DLTMappingHelpSection : UserControl
{
    #region Dependency Properties

    /// <summary>
    /// Title is mirrored into TitleText by the change callback; a value set before
    /// InitializeComponent finds TitleText null and is skipped.
    /// </summary>
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(
            nameof(Title),
            typeof(string),
            typeof(DLTMappingHelpSection),
            new PropertyMetadata(string.Empty, OnTitleChanged));

    public static readonly DependencyProperty SectionContentProperty =
        DependencyProperty.Register(
            nameof(SectionContent),
            typeof(string),
            typeof(DLTMappingHelpSection),
            new PropertyMetadata(string.Empty, OnSectionContentChanged));

    public static readonly DependencyProperty ImageSourceProperty =
        DependencyProperty.Register(
            nameof(ImageSource),
            typeof(string),
            typeof(DLTMappingHelpSection),
            new PropertyMetadata(null, OnImageSourceChanged));

    #endregion

    #region Fields

    /// <summary>
    /// Tracks the intended state, not the animation; it flips at the start of Expand and Collapse,
    /// so a mid-animation click reverses direction.
    /// </summary>
    private bool _isExpanded;
    /// <summary>
    /// Last measured natural height of ContentRoot; used as the To value of the expand height
    /// animation.
    /// </summary>
    private double _expandedHeight;
    #endregion

    #region Properties

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string SectionContent
    {
        get => (string)GetValue(SectionContentProperty);
        set => SetValue(SectionContentProperty, value);
    }

    public string? ImageSource
    {
        get => (string?)GetValue(ImageSourceProperty);
        set => SetValue(ImageSourceProperty, value);
    }

    #endregion

    public DLTMappingHelpSection()
    {
        this.InitializeComponent();

        // Measure and set collapsed state after the control is loaded
        this.Loaded += OnLoaded;

        // Update expanded height when image loads
        if (ContentImage != null)
        {
            ContentImage.ImageOpened += OnContentImageOpened;
        }

        // Update expanded height when container size changes (e.g., window resize)
        if (ContentContainer != null)
        {
            ContentContainer.SizeChanged += OnContainerSizeChanged;
        }
    }

    #region Event Handlers

    /// <summary>
    /// Collapses the wrapper so the hidden content takes no layout space, then measures so the
    /// first Expand has a height to animate to.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Measure the content and set expanded height, keep the collapsed state.
        if (!_isExpanded && ContentWrapper != null)
        {
            // Height 0 alone would still leave the wrapper in layout; collapsing it removes it
            // entirely.
            ContentWrapper.Visibility = Visibility.Collapsed;
            ContentContainer.Height = 0;
            ContentContainer.Opacity = 0;
        }

        UpdateExpandedHeight();
    }

    private static void OnTitleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is DLTMappingHelpSection section && section.TitleText != null)
        {
            section.TitleText.Text = e.NewValue?.ToString() ?? string.Empty;
        }
    }

    private static void OnSectionContentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is DLTMappingHelpSection section && section.ContentText != null)
        {
            section.ContentText.Text = e.NewValue?.ToString() ?? string.Empty;
            // New text changes the wrapped height, so the target height has to be measured again.
            section.UpdateExpandedHeight();
        }
    }

    private static void OnImageSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is DLTMappingHelpSection section && section.ContentImage != null)
        {
            // An empty or null path hides the image rather than showing a stale one.
            var imagePath = e.NewValue?.ToString();
            if (!string.IsNullOrEmpty(imagePath))
            {
                try
                {
                    // A null result or an exception both leave the image collapsed, so a bad path
                    // never breaks the card.
                    var imageSource = PbmEncryptedImageService.CreateImageSource(imagePath);
                    if (imageSource != null)
                    {
                        section.ContentImage.Source = imageSource;
                        section.ContentImage.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        section.ContentImage.Visibility = Visibility.Collapsed;
                    }
                }
                catch (Exception)
                {
                    section.ContentImage.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                section.ContentImage.Visibility = Visibility.Collapsed;
            }

            // Showing or hiding the image changes the content height, so it is measured again
            // here.
            section.UpdateExpandedHeight();
        }
    }

    private void OnExpandButtonClick(object sender, RoutedEventArgs e)
    {
        ToggleExpanded();
    }

    #endregion

    #region Expand/Collapse Logic

    private void ToggleExpanded()
    {
        if (_isExpanded)
        {
            Collapse();
        }
        else
        {
            Expand();
        }
    }

    /// <summary>
    /// The order matters: the wrapper must be visible before measuring, and the measured height
    /// must be written into the storyboard before Begin.
    /// </summary>
    private void Expand()
    {
        if (_isExpanded) return;

        _isExpanded = true;

        // Ensure content is visible before measuring
        if (ContentWrapper != null)
        {
            // A collapsed element measures to zero, so the wrapper must be visible before
            // UpdateExpandedHeight.
            ContentWrapper.Visibility = Visibility.Visible;
        }

        // Update height in case content changed
        UpdateExpandedHeight();

        // Get the animation from resources and update the height
        if (Resources["ExpandAnimation"] is Storyboard expandAnimation)
        {
            // The height animation in the XAML has no To value; it is patched here with the
            // current measurement each time.
            foreach (var child in expandAnimation.Children)
            {
                if (child is DoubleAnimation heightAnimation &&
                    Storyboard.GetTargetName(heightAnimation) == nameof(ContentContainer) &&
                    Storyboard.GetTargetProperty(heightAnimation) == "Height")
                {
                    heightAnimation.To = _expandedHeight;
                    break;
                }
            }

            expandAnimation.Begin();
        }
    }

    private void Collapse()
    {
        if (!_isExpanded) return;

        _isExpanded = false;

        // Start collapse animation
        if (Resources["CollapseAnimation"] is Storyboard collapseAnimation)
        {
            collapseAnimation.Begin();
        }
    }

    /// <summary>
    /// Temporarily lifts the fixed Height and shows the content so ContentRoot can be measured,
    /// then restores the collapsed or expanded state.
    /// </summary>
    private void UpdateExpandedHeight()
    {
        if (ContentWrapper == null || ContentContainer == null)
            return;

        // Remove height constraint to measure actual content height
        var originalVisibility = ContentWrapper.Visibility;
        if (originalVisibility == Visibility.Collapsed)
        {
            ContentWrapper.Visibility = Visibility.Visible;
        }
        // NaN means Auto height, removing the fixed 0 that would otherwise clip the measurement.
        ContentContainer.Height = double.NaN;
        ContentContainer.Opacity = 1;

        // Measure using ContentContainer's actual width to get accurate height
        var containerWidth = ContentContainer.ActualWidth;
        // Before the first layout pass ActualWidth is 0; the control's own width is tried next.
        if (containerWidth <= 0)
        {
            // Fallback: use the control's own width
            containerWidth = this.ActualWidth > 0 ? this.ActualWidth : 0;
        }

        // Measure the ContentRoot (Grid) directly with the available width constraint
        if (ContentRoot != null)
        {
            if (containerWidth <= 0)
            {
                // With no known width the text is measured unwrapped, so the height can be too
                // small until a later SizeChanged measures again.
                ContentRoot.Measure(new Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
            }
            else
            {
                // Constrain width, let height be measured naturally
                ContentRoot.Measure(new Windows.Foundation.Size(containerWidth, double.PositiveInfinity));
            }

            _expandedHeight = ContentRoot.DesiredSize.Height;
        }
        else
        {
            // Fallback: use container's actual height if measurement failed
            _expandedHeight = ContentContainer.ActualHeight;
        }

        // Reset to collapsed state if currently collapsed
        if (!_isExpanded)
        {
            ContentContainer.Height = 0;
            ContentContainer.Opacity = 0;
            if (originalVisibility == Visibility.Collapsed)
            {
                ContentWrapper.Visibility = Visibility.Collapsed;
            }
        }
        else
        {
            // If expanded, set to measured height immediately
            ContentContainer.Height = _expandedHeight;
        }
    }

    #endregion

    private void OnContentImageOpened(object sender, RoutedEventArgs e)
    {
        // Image loaded, update expanded height
        UpdateExpandedHeight();
    }

    /// <summary>
    /// Only width changes alter wrapping; height-only changes are ignored, which also keeps the
    /// handler from reacting to its own height updates.
    /// </summary>
    private void OnContainerSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Container width changed (e.g., window resize), update expanded height
        if (e.PreviousSize.Width != e.NewSize.Width)
        {
            UpdateExpandedHeight();
        }
    }

    /// <summary>
    /// Public method to expand this section programmatically
    /// </summary>
    public void ExpandSection()
    {
        if (!_isExpanded)
        {
            Expand();
        }
    }

    /// <summary>
    /// Public method to collapse this section programmatically
    /// </summary>
    public void CollapseSection()
    {
        if (_isExpanded)
        {
            Collapse();
        }
    }

    /// <summary>
    /// Check if this section is currently expanded
    /// </summary>
    public bool IsExpanded => _isExpanded;
}
