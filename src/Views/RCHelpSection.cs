/*
 * Builds a collapsible help section with a title, a text body and an optional image, backed by
 * three dependency properties. Text values are pushed straight into the named XAML elements by the
 * property setters and again by the Loaded handler, and literal line-break escapes in the body are
 * turned into real line breaks. The expand and collapse storyboards are built once after
 * InitializeComponent and reused on every click. The first expand measures the content's natural
 * height, caches it and animates the container from 0 to that height; collapse animates back to 0
 * and turns the chevron back.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using System;
using System.Threading.Tasks;
using QuadeLia.Services;

namespace QuadeLia.Views
{
    /// <summary>
    /// Expandable help section for RC Simulator
    /// </summary>
    public sealed partial class RCHelpSection : UserControl
    {
        /// <summary>
        /// Registered without a change callback, so TitleText only changes through the CLR setter
        /// or the Loaded handler.
        /// </summary>
        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register(nameof(Title), typeof(string), typeof(RCHelpSection), 
                new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty SectionContentProperty =
            DependencyProperty.Register(nameof(SectionContent), typeof(string), typeof(RCHelpSection), 
                new PropertyMetadata(string.Empty));

        /// <summary>
        /// The only property with a change callback, so the image also updates when the value is
        /// set through SetValue or a binding, not just through the setter.
        /// </summary>
        public static readonly DependencyProperty ImageSourceProperty =
            DependencyProperty.Register(nameof(ImageSource), typeof(string), typeof(RCHelpSection), 
                new PropertyMetadata(string.Empty, OnImageSourceChanged));

        /// <summary>
        /// isExpanded flips on every click; a contentHeight of 0 means the natural height has not
        /// been measured yet.
        /// </summary>
        private bool isExpanded = false;
        private double contentHeight = 0;
        /// <summary>
        /// Both storyboards are created once in InitializeAnimations and restarted on each toggle
        /// rather than rebuilt.
        /// </summary>
        private Storyboard expandStoryboard;
        private Storyboard collapseStoryboard;

        public string Title
        {
            get => (string)GetValue(TitleProperty);
            set
            {
                SetValue(TitleProperty, value);
                // The text is copied by hand rather than bound; if TitleText is null here, the
                // Loaded handler copies Title later.
                if (TitleText != null) TitleText.Text = value;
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
                    // A null value becomes an empty string, so the Replace calls below always have
                    // a string to work on.
                    string processedContent = value ?? "";
                    // Turns both a literal "&#x0A;" and a two-character backslash-n into real line
                    // breaks, so text stored with either escape wraps. For example "A\nB" becomes
                    // two lines.
                    processedContent = processedContent.Replace("&#x0A;", "\n").Replace("\\n", "\n");
                    ContentText.Text = processedContent;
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
                        // Setting the value above already runs OnImageSourceChanged when it
                        // changed, so this repeats the same work.
                        ContentImage.Source = PbmEncryptedImageService.CreateImageSource(value);
                        ContentImage.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        // Only visibility changes; the previous Source is kept on the hidden
                        // image.
                        ContentImage.Visibility = Visibility.Collapsed;
                    }
                }
            }
        }

        public RCHelpSection()
        {
            InitializeComponent();
            InitializeAnimations();
            
            // Reapplies all three values once the element is loaded, because values set from XAML
            // go to SetValue directly and skip the CLR setters' logic.
            this.Loaded += (s, e) => {
                if (Title != null && TitleText != null) TitleText.Text = Title;
                if (SectionContent != null && ContentText != null)
                {
                    string processedContent = SectionContent;
                    // Uses the same escape conversion as the SectionContent setter, so text set
                    // from XAML wraps the same way as text set in code.
                    processedContent = processedContent.Replace("&#x0A;", "\n").Replace("\\n", "\n");
                    ContentText.Text = processedContent;
                }
                
                if (!string.IsNullOrEmpty(ImageSource) && ContentImage != null)
                {
                    ContentImage.Source = PbmEncryptedImageService.CreateImageSource(ImageSource);
                    ContentImage.Visibility = Visibility.Visible;
                }
            };
        }

        /// <summary>
        /// Must run after InitializeComponent, because the animations target the named elements
        /// ContentContainer and ChevronRotation.
        /// </summary>
        private void InitializeAnimations()
        {
            expandStoryboard = new Storyboard();
            
            // From and To are left unset here; the click handler fills them in before each expand,
            // once the content height is known.
            var heightAnimation = new DoubleAnimation
            {
                Duration = new Duration(TimeSpan.FromMilliseconds(300)),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                EnableDependentAnimation = true
            };
            Storyboard.SetTarget(heightAnimation, ContentContainer);
            Storyboard.SetTargetProperty(heightAnimation, "Height");
            expandStoryboard.Children.Add(heightAnimation);

            var opacityAnimation = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = new Duration(TimeSpan.FromMilliseconds(300))
            };
            Storyboard.SetTarget(opacityAnimation, ContentContainer);
            Storyboard.SetTargetProperty(opacityAnimation, "Opacity");
            expandStoryboard.Children.Add(opacityAnimation);

            // With no From, the chevron turns from its current angle, which is 0 when collapsed,
            // to 180.
            var rotateAnimation = new DoubleAnimation
            {
                To = 180,
                Duration = new Duration(TimeSpan.FromMilliseconds(300)),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            Storyboard.SetTarget(rotateAnimation, ChevronRotation);
            Storyboard.SetTargetProperty(rotateAnimation, "Angle");
            expandStoryboard.Children.Add(rotateAnimation);

            collapseStoryboard = new Storyboard();
            
            // With no From, the collapse starts from whatever height the container currently has.
            var collapseHeightAnimation = new DoubleAnimation
            {
                To = 0,
                Duration = new Duration(TimeSpan.FromMilliseconds(300)),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn },
                EnableDependentAnimation = true
            };
            Storyboard.SetTarget(collapseHeightAnimation, ContentContainer);
            Storyboard.SetTargetProperty(collapseHeightAnimation, "Height");
            collapseStoryboard.Children.Add(collapseHeightAnimation);

            var collapseOpacityAnimation = new DoubleAnimation
            {
                From = 1,
                To = 0,
                Duration = new Duration(TimeSpan.FromMilliseconds(300))
            };
            Storyboard.SetTarget(collapseOpacityAnimation, ContentContainer);
            Storyboard.SetTargetProperty(collapseOpacityAnimation, "Opacity");
            collapseStoryboard.Children.Add(collapseOpacityAnimation);

            var collapseRotateAnimation = new DoubleAnimation
            {
                To = 0,
                Duration = new Duration(TimeSpan.FromMilliseconds(300)),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };
            Storyboard.SetTarget(collapseRotateAnimation, ChevronRotation);
            Storyboard.SetTargetProperty(collapseRotateAnimation, "Angle");
            collapseStoryboard.Children.Add(collapseRotateAnimation);
        }

        private async void OnExpandButtonClick(object sender, RoutedEventArgs e)
        {
            if (!isExpanded)
            {
                // Measures only on the first expand, so text or image changes made after that keep
                // the earlier height.
                if (contentHeight == 0)
                {
                    // A NaN height means automatic sizing, so the container grows to fit its
                    // content; ActualHeight is then read after the layout pass and a short delay.
                    ContentContainer.Height = double.NaN;
                    ContentContainer.UpdateLayout();
                    await Task.Delay(1);
                    contentHeight = ContentContainer.ActualHeight;
                    // The height goes back to 0 before the animation starts, so the content does
                    // not flash at full size. For example, content measuring 240 animates from 0
                    // to 240 over 300 ms.
                    ContentContainer.Height = 0;
                }

                // This relies on the height animation being the first child added in
                // InitializeAnimations.
                var heightAnimation = expandStoryboard.Children[0] as DoubleAnimation;
                heightAnimation.From = 0;
                heightAnimation.To = contentHeight;
                
                expandStoryboard.Begin();
                isExpanded = true;
            }
            else
            {
                collapseStoryboard.Begin();
                isExpanded = false;
            }
        }

        /// <summary>
        /// Does nothing while ContentImage is null; in that case the Loaded handler applies the
        /// image instead.
        /// </summary>
        private static void OnImageSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is RCHelpSection section && section.ContentImage != null)
            {
                string newValue = e.NewValue as string;
                if (!string.IsNullOrEmpty(newValue))
                {
                    section.ContentImage.Source = PbmEncryptedImageService.CreateImageSource(newValue);
                    section.ContentImage.Visibility = Visibility.Visible;
                }
                else
                {
                    section.ContentImage.Visibility = Visibility.Collapsed;
                }
            }
        }
    }
}
