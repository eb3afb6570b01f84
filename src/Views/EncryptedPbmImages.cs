/*
 * Provides a visit counter and a collapsible help section that shows a title, text and an optional
 * image. ReportPageVisits bumps one counter on every open, close or detach, so a number read from
 * Current marks one open period. TIHelpSection copies its three property values into named child
 * elements, both when they are set and again on Loaded. Clicking the expand button measures the
 * content once and then animates its height, opacity and chevron angle; ShowExpanded opens it at
 * once without animation.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;

namespace QuadeLia.Views
{
    /// <summary>
    /// The counter acts as a token. For example, Opened moves _visit from 0 to 1, and Current then
    /// returns 1. IsCurrent(1) stays true until the next Closed or Detached moves the counter to 2.
    /// </summary>
    internal sealed class ReportPageVisits
    {
        private int _visit;

        public bool IsOpen { get; private set; }
        public int Current => _visit;

        public void Opened()
        {
            // A repeated Opened while already open leaves the counter alone, so a token taken
            // earlier stays valid.
            if (IsOpen)
                return;

            IsOpen = true;
            _visit++;
        }

        public void Closed()
        {
            IsOpen = false;
            _visit++;
        }

        public void Detached()
        {
            // Unlike Closed, this leaves IsOpen true, yet it still makes every earlier token
            // stale.
            _visit++;
        }

        /// <summary>
        /// Both checks are needed: after Closed the counter alone could not show that the section
        /// is shut.
        /// </summary>
        public bool IsCurrent(int visit)
        {
            return IsOpen && visit == _visit;
        }
    }

    public sealed partial class TIHelpSection : UserControl
    {
        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register(nameof(Title), typeof(string), typeof(TIHelpSection),
                new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty SectionContentProperty =
            DependencyProperty.Register(nameof(SectionContent), typeof(string), typeof(TIHelpSection),
                new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty ImageSourceProperty =
            DependencyProperty.Register(nameof(ImageSource), typeof(ImageSource), typeof(TIHelpSection),
                new PropertyMetadata(null, OnImageSourceChanged));

        private bool isExpanded;
        private double contentHeight;

        private Storyboard expandStoryboard;
        private Storyboard collapseStoryboard;

        /// <summary>
        /// A binding or style that writes TitleProperty directly does not run this setter, so the
        /// Loaded handler below copies the value again.
        /// </summary>
        public string Title
        {
            get => (string)GetValue(TitleProperty);
            set
            {
                SetValue(TitleProperty, value);
                if (TitleText != null)
                    TitleText.Text = value;
            }
        }

        public string SectionContent
        {
            get => (string)GetValue(SectionContentProperty);
            set
            {
                SetValue(SectionContentProperty, value);
                if (ContentText != null)
                    ContentText.Text = value;
            }
        }

        public ImageSource ImageSource
        {
            get => (ImageSource)GetValue(ImageSourceProperty);
            set
            {
                SetValue(ImageSourceProperty, value);
                if (ContentImage != null)
                {
                    ContentImage.Source = value;
                    ContentImage.Visibility = value != null ? Visibility.Visible : Visibility.Collapsed;
                }
            }
        }

        public TIHelpSection()
        {
            this.InitializeComponent();
            InitializeAnimations();

            // Values set before the template parts exist are pushed into them here. An image is
            // only ever made visible here, never collapsed.
            this.Loaded += (s, e) =>
            {
                if (Title != null && TitleText != null)
                    TitleText.Text = Title;

                if (SectionContent != null && ContentText != null)
                    ContentText.Text = SectionContent;

                if (ImageSource != null && ContentImage != null)
                {
                    ContentImage.Source = ImageSource;
                    ContentImage.Visibility = Visibility.Visible;
                }
            };
        }

        private void InitializeAnimations()
        {
            expandStoryboard = new Storyboard();

            // EnableDependentAnimation is needed for Height to animate at all, because a layout
            // property animates on the UI thread. From and To are left unset here and are filled
            // in on each click.
            var sizeAnimation = new DoubleAnimation
            {
                Duration = TimeSpan.FromMilliseconds(300),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                EnableDependentAnimation = true
            };
            Storyboard.SetTarget(sizeAnimation, ContentContainer);
            Storyboard.SetTargetProperty(sizeAnimation, "Height");
            expandStoryboard.Children.Add(sizeAnimation);

            var opacityAnimation = new DoubleAnimation
            {
                From = 0.0,
                To = 1.0,
                Duration = TimeSpan.FromMilliseconds(300)
            };
            Storyboard.SetTarget(opacityAnimation, ContentContainer);
            Storyboard.SetTargetProperty(opacityAnimation, "Opacity");
            expandStoryboard.Children.Add(opacityAnimation);

            var rotationAnimation = new DoubleAnimation
            {
                To = 180,
                Duration = TimeSpan.FromMilliseconds(300),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            Storyboard.SetTarget(rotationAnimation, ChevronRotation);
            Storyboard.SetTargetProperty(rotationAnimation, "Angle");
            expandStoryboard.Children.Add(rotationAnimation);

            collapseStoryboard = new Storyboard();

            // With no From, the animation starts from the current Height, so it needs a numeric
            // height rather than NaN.
            var collapseSizeAnimation = new DoubleAnimation
            {
                To = 0,
                Duration = TimeSpan.FromMilliseconds(300),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn },
                EnableDependentAnimation = true
            };
            Storyboard.SetTarget(collapseSizeAnimation, ContentContainer);
            Storyboard.SetTargetProperty(collapseSizeAnimation, "Height");
            collapseStoryboard.Children.Add(collapseSizeAnimation);

            var collapseOpacityAnimation = new DoubleAnimation
            {
                From = 1.0,
                To = 0.0,
                Duration = TimeSpan.FromMilliseconds(300)
            };
            Storyboard.SetTarget(collapseOpacityAnimation, ContentContainer);
            Storyboard.SetTargetProperty(collapseOpacityAnimation, "Opacity");
            collapseStoryboard.Children.Add(collapseOpacityAnimation);

            var collapseRotationAnimation = new DoubleAnimation
            {
                To = 0,
                Duration = TimeSpan.FromMilliseconds(300),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };
            Storyboard.SetTarget(collapseRotationAnimation, ChevronRotation);
            Storyboard.SetTargetProperty(collapseRotationAnimation, "Angle");
            collapseStoryboard.Children.Add(collapseRotationAnimation);
        }

        private async void OnExpandButtonClick(object sender, RoutedEventArgs e)
        {
            if (!isExpanded)
            {
                // The natural height is measured only once. Height is set to NaN (auto), layout
                // runs, and a short delay lets it settle before ActualHeight is read. Height is
                // then reset to 0 as the start value. If the measured height is 0, the measurement
                // runs again on the next expand.
                if (contentHeight == 0)
                {
                    ContentContainer.Height = double.NaN;
                    ContentContainer.UpdateLayout();
                    await System.Threading.Tasks.Task.Delay(1);
                    contentHeight = ContentContainer.ActualHeight;
                    ContentContainer.Height = 0;
                }

                var sizeAnimation = expandStoryboard.Children[0] as DoubleAnimation;
                sizeAnimation.From = 0;
                sizeAnimation.To = contentHeight;

                expandStoryboard.Begin();
                // The flag flips as soon as the storyboard begins, so a click during the animation
                // starts the opposite one.
                isExpanded = true;
            }
            else
            {
                collapseStoryboard.Begin();
                isExpanded = false;
            }
        }

        public async void ShowExpanded()
        {
            if (isExpanded)
                return;

            isExpanded = true;

            // Opens the content with no animation: auto height, full opacity and the chevron
            // turned to its open angle.
            ContentContainer.Height = double.NaN;
            ContentContainer.Opacity = 1;
            ChevronRotation.Angle = 180;

            ContentContainer.UpdateLayout();
            await System.Threading.Tasks.Task.Delay(1);

            contentHeight = ContentContainer.ActualHeight;
            // A measured height is pinned as a fixed Height so that the collapse animation has a
            // number to start from. It is also kept in contentHeight for later expands. At 0 the
            // height stays auto.
            if (contentHeight > 0)
            {
                ContentContainer.Height = contentHeight;
            }
        }

        private static void OnImageSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Before InitializeComponent has created ContentImage the change is ignored here; the
            // Loaded handler applies it later.
            if (d is TIHelpSection section && section.ContentImage != null)
            {
                section.ContentImage.Source = e.NewValue as ImageSource;
                section.ContentImage.Visibility = e.NewValue != null ? Visibility.Visible : Visibility.Collapsed;

            }
        }
    }
}
