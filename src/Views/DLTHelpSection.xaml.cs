/*
 * Renders one collapsible help entry with a title, multi-line text and an optional image, and
 * animates its body open or shut on each click of the expand button. The three string dependency
 * properties push their values into the named XAML elements from their setters, from the Loaded
 * handler and, for the image, from a change callback. Expanding measures the body's natural height
 * once, stores it in contentHeight and animates Height from 0 up to it, while collapsing animates
 * back to 0. Both storyboards are built once in the constructor and reused on every toggle.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using QuadeLia.Services;
using System;
using System.Threading.Tasks;

namespace QuadeLia.Views;

public sealed partial class DLTHelpSection : UserControl
{
    #region Dependency Properties
    
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(
            nameof(Title),
            typeof(string),
            typeof(DLTHelpSection),
            new PropertyMetadata(string.Empty));
    
    public static readonly DependencyProperty SectionContentProperty =
        DependencyProperty.Register(
            nameof(SectionContent),
            typeof(string),
            typeof(DLTHelpSection),
            new PropertyMetadata(string.Empty));
    
    /// <summary>
    /// Only this property has a change callback, so image paths stored directly through SetValue
    /// still reach ContentImage once it exists; Title and SectionContent rely on their setters and
    /// the Loaded handler instead.
    /// </summary>
    public static readonly DependencyProperty ImageSourceProperty =
        DependencyProperty.Register(
            nameof(ImageSource),
            typeof(string),
            typeof(DLTHelpSection),
            new PropertyMetadata(string.Empty, OnImageSourceChanged));
    
    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set
        {
            SetValue(TitleProperty, value);
            // Guards against TitleText not being assigned yet; the value stays in the property
            // either way, and Loaded copies it in later.
            if (TitleText != null)
            {
                TitleText.Text = value;
            }
        }
    }
    
    public string SectionContent
    {
        get => (string)GetValue(SectionContentProperty);
        set
        {
            SetValue(SectionContentProperty, value);
            if (ContentText != null)
            {
                // Convert HTML entities and escape sequences to actual line breaks
                string processedValue = (value ?? "")
                    .Replace("&#x0A;", "\n")  // HTML line break entity
                    .Replace("\\n", "\n"); // Escaped newline
                // For example, the text A\nB with a literal backslash becomes A, a line break,
                // then B; a null value becomes empty text instead of throwing.
                ContentText.Text = processedValue;
            }
        }
    }
    
    public string ImageSource
    {
        get => (string)GetValue(ImageSourceProperty);
        set
        {
            SetValue(ImageSourceProperty, value);
            if (ContentImage != null)
            {
                if (!string.IsNullOrEmpty(value))
                {
                    ContentImage.Source = PbmEncryptedImageService.CreateImageSource(value);
                    ContentImage.Visibility = Visibility.Visible;
                }
                else
                {
                    // An empty or null path hides the image but leaves any earlier Source
                    // assigned.
                    ContentImage.Visibility = Visibility.Collapsed;
                }
            }
        }
    }
    
    #endregion
    
    #region Private Fields
    
    private bool isExpanded = false;
    /// <summary>
    /// Natural height of ContentContainer in pixels; 0 means not yet measured, so a measurement
    /// that returns 0 is retried on the next expand.
    /// </summary>
    private double contentHeight = 0;
    private Storyboard? expandStoryboard;
    private Storyboard? collapseStoryboard;
    
    #endregion
    
    #region Constructor and Initialization
    
    public DLTHelpSection()
    {
        this.InitializeComponent();
        InitializeAnimations();
        
        // Set properties after XAML initialization
        this.Loaded += (s, e) =>
        {
            // Copies the current property values into the elements once the control is loaded,
            // which covers values stored directly through SetValue, since that path does not run
            // the property setters.
            if (Title != null && TitleText != null) TitleText.Text = Title;
            if (SectionContent != null && ContentText != null) 
            {
                string processedValue = SectionContent
                    .Replace("&#x0A;", "\n")
                    .Replace("\\n", "\n");
                ContentText.Text = processedValue;
            }
            if (!string.IsNullOrEmpty(ImageSource) && ContentImage != null)
            {
                ContentImage.Source = PbmEncryptedImageService.CreateImageSource(ImageSource);
                ContentImage.Visibility = Visibility.Visible;
            }
        };
    }
    
    #endregion

    private void InitializeAnimations()
    {
        expandStoryboard = new Storyboard();
        
        // Must stay the first child of expandStoryboard, because OnExpandButtonClick reads
        // Children[0] to set From to 0 and To to contentHeight before each expand.
        var heightAnimation = new DoubleAnimation
        {
            Duration = new Duration(TimeSpan.FromMilliseconds(300)),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            // From and To values will be set in the click handler
            EnableDependentAnimation = true // Required for Height animations
        };
        Storyboard.SetTarget(heightAnimation, ContentContainer);
        Storyboard.SetTargetProperty(heightAnimation, "Height");
        expandStoryboard.Children.Add(heightAnimation);
        
        // Fade in animation
        var opacityAnimation = new DoubleAnimation
        {
            From = 0,
            To = 1,
            Duration = new Duration(TimeSpan.FromMilliseconds(300))
        };
        Storyboard.SetTarget(opacityAnimation, ContentContainer);
        Storyboard.SetTargetProperty(opacityAnimation, "Opacity");
        expandStoryboard.Children.Add(opacityAnimation);
        
        // Chevron rotation animation for expand
        var chevronAnimation = new DoubleAnimation
        {
            To = 180,
            Duration = new Duration(TimeSpan.FromMilliseconds(300)),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        // There is no From value, so the chevron turns from whatever angle it has now to 180
        // degrees, including from a half-finished collapse.
        Storyboard.SetTarget(chevronAnimation, ChevronRotation);
        Storyboard.SetTargetProperty(chevronAnimation, "Angle");
        expandStoryboard.Children.Add(chevronAnimation);
        
        // Collapse animation
        collapseStoryboard = new Storyboard();
        
        // Only To is set, so collapsing from a half-open state shrinks from the current height
        // instead of jumping to contentHeight first.
        var heightCollapseAnimation = new DoubleAnimation
        {
            To = 0,
            Duration = new Duration(TimeSpan.FromMilliseconds(300)),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn },
            EnableDependentAnimation = true // Required for Height animations
        };
        Storyboard.SetTarget(heightCollapseAnimation, ContentContainer);
        Storyboard.SetTargetProperty(heightCollapseAnimation, "Height");
        collapseStoryboard.Children.Add(heightCollapseAnimation);
        
        var opacityCollapseAnimation = new DoubleAnimation
        {
            From = 1,
            To = 0,
            Duration = new Duration(TimeSpan.FromMilliseconds(300))
        };
        Storyboard.SetTarget(opacityCollapseAnimation, ContentContainer);
        Storyboard.SetTargetProperty(opacityCollapseAnimation, "Opacity");
        collapseStoryboard.Children.Add(opacityCollapseAnimation);
        
        var chevronCollapseAnimation = new DoubleAnimation
        {
            To = 0,
            Duration = new Duration(TimeSpan.FromMilliseconds(300)),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
        };
        Storyboard.SetTarget(chevronCollapseAnimation, ChevronRotation);
        Storyboard.SetTargetProperty(chevronCollapseAnimation, "Angle");
        collapseStoryboard.Children.Add(chevronCollapseAnimation);
    }

    private async void OnExpandButtonClick(object sender, RoutedEventArgs e)
    {
        if (!isExpanded)
        {
            // Get the natural height of the content
            if (contentHeight == 0)
            {
                // Set height to auto and get the actual height
                ContentContainer.Height = double.NaN;
                // Height is set to NaN (auto) and layout is forced so that ActualHeight reflects
                // the content's natural size; the 1 ms delay then yields the UI thread before the
                // height is read.
                ContentContainer.UpdateLayout();
                await Task.Delay(1); // Ensure layout is complete
                contentHeight = ContentContainer.ActualHeight;
                ContentContainer.Height = 0;
            }
            
            // Update animation values
            var animation = expandStoryboard.Children[0] as DoubleAnimation;
            animation.From = 0;
            animation.To = contentHeight;
            
            expandStoryboard.Begin();
            // The flag flips as soon as the storyboard starts, not when it ends, so a click during
            // an animation starts the opposite storyboard from the current height and angle.
            isExpanded = true;
        }
        else
        {
            collapseStoryboard.Begin();
            isExpanded = false;
        }
    }

    private static void OnImageSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // The property system fires this static callback on each change; it does nothing until
        // ContentImage exists, and it hides the image for a value that is not a string or is
        // empty.
        if (d is DLTHelpSection section && section.ContentImage != null)
        {
            if (e.NewValue is string path && !string.IsNullOrEmpty(path))
            {
                section.ContentImage.Source = PbmEncryptedImageService.CreateImageSource(path);
                section.ContentImage.Visibility = Visibility.Visible;
            }
            else
            {
                section.ContentImage.Visibility = Visibility.Collapsed;
            }
        }
    }
}
