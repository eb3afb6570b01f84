/*
 * Shows an end-of-lesson screen with a random quote, a randomly picked image name that decides the
 * done button's colors, and a staggered entrance animation. The constructor picks the image name,
 * fills the quote text blocks and their shadow copies, and recolors parts of the button's
 * template. When Loaded fires, three storyboards fade and scale the header, quote section and
 * button in, and the button is made hit-test visible only once its storyboard completes. Loaded
 * also subscribes to MainGrid resizes so widths and font sizes track the container width. Clicking
 * the button invokes the callback given to the constructor.
 */
using QuadeLia.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Media.Animation;
using System;
using System.Collections.Generic;
using Windows.UI;
using System.Linq;
using Microsoft.UI;

namespace QuadeLia.Views
{
    public sealed partial class LessonReviewFinishedView : UserControl
    {
        /// <summary>
        /// Callback run on each button click; the parameterless constructor supplies a no-op
        /// lambda, and a null passed to the public constructor is tolerated by the null-conditional
        /// call.
        /// </summary>
        private readonly Action onDone;

        // Animation constants
        private const double TitleAnimationDelay = 0.2;
        /// <summary>
        /// Delays in seconds, used as the BeginTime of each child animation: header starts at 0.2
        /// s, quote at 0.6 s, button at 1.0 s, so with the 0.8 s duration the button settles at 1.8
        /// s.
        /// </summary>
        private const double QuoteAnimationDelay = 0.6;
        private const double ButtonAnimationDelay = 1.0;
        private const double AnimationDuration = 0.8;
        /// <summary>
        /// Starting scale for the header and quote section only; the button storyboard uses its own
        /// 0.9 literal.
        /// </summary>
        private const double ScaleFromValue = 0.8;
        private const double OpacityFromValue = 0.0;

        // Responsive scaling
        private const double ResponsiveBaselineWidth = 1280; // Reference width for desktop sizing
        private const double DoneButtonBaseSize = 280;        // Base width/height (1:1 aspect)
        private const double TitleBaseFontSize = 44;          // "Lesson Complete!"
        private const double QuoteBaseFontSize = 22;          // Motivational quote text
        private const double AuthorBaseFontSize = 18;         // Quote author
        private const double AircraftBaseScale = 0.2;         // Animation control scale
        private const double MainContentBaseMaxWidth = 600;   // Main stack max width baseline
        private const double QuoteSectionBaseMaxWidth = 500;  // Quote section max width baseline

        /// <summary>
        /// Set once in SetupInitialState and read by IsTrainingAircraft; it stays empty until then.
        /// </summary>
        private string selectedAircraftImageName = string.Empty;
        private readonly Random random = new Random();

        // Complete aircraft image list
        private readonly List<string> aircraftImages = new List<string>
        {
            "fa-18f_fullastb_transition_image",
            "t-6b_fullastb_transition_image", 
            "e_2_fullastb_transition_image",
            "t_45_fullastb_transition_image",
            "f_35c_fullastb_transition_image",
            "mh_60r_fullastb_transition_image"
        };

        // Public constructor
        public LessonReviewFinishedView(Action onDone)
        {
            // Must run before SetupInitialState, which writes to the named XAML elements (quote
            // blocks, DoneButton).
            InitializeComponent();
            this.onDone = onDone;
            SetupInitialState();
        }

        // Default constructor for XAML instantiation
        public LessonReviewFinishedView() : this(() => { }) { }

        #region Event Handlers

        private void UserControl_Loaded(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            // Animations start here rather than in the constructor, so they begin once the control
            // is in the visual tree.
            StartStaggeredAnimations();
            // Attach size changed handler for responsive scaling
            if (MainGrid != null)
            {
                MainGrid.SizeChanged += MainGrid_SizeChanged;
                // Initial responsive sizing
                UpdateResponsiveScaling(MainGrid.ActualWidth);
            }
        }

        #endregion

        #region Animation Setup

        /// <summary>
        /// Order matters: the image name is chosen before ApplyDynamicButtonStyling because
        /// IsTrainingAircraft reads it. Next(Count) yields 0 to Count - 1, so each of the six
        /// entries can be picked.
        /// </summary>
        private void SetupInitialState()
        {
            // Select random aircraft for this session
            selectedAircraftImageName = aircraftImages[random.Next(aircraftImages.Count)];
            
            // Load a random quote
            LoadRandomQuote();
            
            // Apply dynamic button styling based on selected aircraft
            ApplyDynamicButtonStyling();
        }

        /// <summary>
        /// The three storyboards are begun back to back; the stagger comes only from each
        /// animation's BeginTime, not from waiting on earlier storyboards.
        /// </summary>
        private void StartStaggeredAnimations()
        {
            // Create and start header scale animation
            var headerAnimation = CreateEntranceAnimation(
                HeaderSection,
                HeaderScaleTransform,
                TitleAnimationDelay);
            headerAnimation.Begin();

            // Create and start quote section animation
            var quoteAnimation = CreateEntranceAnimation(
                QuoteSection,
                QuoteScaleTransform,
                QuoteAnimationDelay);
            quoteAnimation.Begin();

            // Create and start button animation with hit test enable on completion
            var buttonAnimation = CreateButtonEntranceAnimation(
                DoneButton,
                ButtonTransform,
                ButtonAnimationDelay);
            // Subscribed before Begin so the completion is not missed; until then the click cannot
            // be hit through this code path.
            buttonAnimation.Completed += (s, e) =>
            {
                DoneButton.IsHitTestVisible = true;
            };
            buttonAnimation.Begin();
        }

        /// <summary>
        /// Builds one storyboard of three DoubleAnimations sharing duration, delay and a BackEase
        /// EaseOut with amplitude 0.3: opacity 0 to 1 on the element, and ScaleX and ScaleY 0.8 to
        /// 1 on the scale transform. BackEase EaseOut overshoots the target slightly before
        /// settling, which gives the scale a small pop.
        /// </summary>
        private Storyboard CreateEntranceAnimation(FrameworkElement element, ScaleTransform scaleTransform, double delay)
        {
            var storyboard = new Storyboard();
            var duration = TimeSpan.FromSeconds(AnimationDuration);

            // Opacity animation
            var fadeAnimation = new DoubleAnimation
            {
                From = OpacityFromValue,
                To = 1.0,
                Duration = duration,
                BeginTime = TimeSpan.FromSeconds(delay),
                EasingFunction = new BackEase
                {
                    EasingMode = EasingMode.EaseOut,
                    Amplitude = 0.3
                }
            };
            // Opacity is animated on the element itself, while scale goes to the separate
            // transform object passed in.
            Storyboard.SetTarget(fadeAnimation, element);
            Storyboard.SetTargetProperty(fadeAnimation, "Opacity");
            storyboard.Children.Add(fadeAnimation);

            // Scale X animation
            var scaleXAnimation = new DoubleAnimation
            {
                From = ScaleFromValue,
                To = 1.0,
                Duration = duration,
                BeginTime = TimeSpan.FromSeconds(delay),
                EasingFunction = new BackEase
                {
                    EasingMode = EasingMode.EaseOut,
                    Amplitude = 0.3
                }
            };
            Storyboard.SetTarget(scaleXAnimation, scaleTransform);
            Storyboard.SetTargetProperty(scaleXAnimation, "ScaleX");
            storyboard.Children.Add(scaleXAnimation);

            // Scale Y animation
            var scaleYAnimation = new DoubleAnimation
            {
                From = ScaleFromValue,
                To = 1.0,
                Duration = duration,
                BeginTime = TimeSpan.FromSeconds(delay),
                EasingFunction = new BackEase
                {
                    EasingMode = EasingMode.EaseOut,
                    Amplitude = 0.3
                }
            };
            Storyboard.SetTarget(scaleYAnimation, scaleTransform);
            Storyboard.SetTargetProperty(scaleYAnimation, "ScaleY");
            storyboard.Children.Add(scaleYAnimation);

            return storyboard;
        }

        /// <summary>
        /// Same shape as CreateEntranceAnimation, but targets a CompositeTransform and starts the
        /// scale from 0.9, so the button grows less than the header and quote.
        /// </summary>
        private Storyboard CreateButtonEntranceAnimation(FrameworkElement element, CompositeTransform transform, double delay)
        {
            var storyboard = new Storyboard();
            var duration = TimeSpan.FromSeconds(AnimationDuration);

            // Opacity animation
            var fadeAnimation = new DoubleAnimation
            {
                From = OpacityFromValue,
                To = 1.0,
                Duration = duration,
                BeginTime = TimeSpan.FromSeconds(delay),
                EasingFunction = new BackEase
                {
                    EasingMode = EasingMode.EaseOut,
                    Amplitude = 0.3
                }
            };
            Storyboard.SetTarget(fadeAnimation, element);
            Storyboard.SetTargetProperty(fadeAnimation, "Opacity");
            storyboard.Children.Add(fadeAnimation);

            // Scale X animation (using CompositeTransform)
            var scaleXAnimation = new DoubleAnimation
            {
                From = 0.9,
                To = 1.0,
                Duration = duration,
                BeginTime = TimeSpan.FromSeconds(delay),
                EasingFunction = new BackEase
                {
                    EasingMode = EasingMode.EaseOut,
                    Amplitude = 0.3
                }
            };
            Storyboard.SetTarget(scaleXAnimation, transform);
            Storyboard.SetTargetProperty(scaleXAnimation, "ScaleX");
            storyboard.Children.Add(scaleXAnimation);

            // Scale Y animation (using CompositeTransform)
            var scaleYAnimation = new DoubleAnimation
            {
                From = 0.9,
                To = 1.0,
                Duration = duration,
                BeginTime = TimeSpan.FromSeconds(delay),
                EasingFunction = new BackEase
                {
                    EasingMode = EasingMode.EaseOut,
                    Amplitude = 0.3
                }
            };
            Storyboard.SetTarget(scaleYAnimation, transform);
            Storyboard.SetTargetProperty(scaleYAnimation, "ScaleY");
            storyboard.Children.Add(scaleYAnimation);

            return storyboard;
        }

        #endregion

        #region Content Methods

        /// <summary>
        /// Wraps the quote text in literal double quotes and turns a null author into an empty
        /// string. Main and shadow blocks always receive the same strings so the layered text lines
        /// up. Any exception, including one from a null quote object, drops into the catch, which
        /// writes a fixed quote to all four blocks.
        /// </summary>
        private void LoadRandomQuote()
        {
            try
            {
                var quote = QuoteService.GetRandomMotivationalQuote();
                var quoteText = $"\"{quote.QuoteText}\"";
                var quoteAuthor = quote.Author ?? "";
                
                // Set main text blocks
                QuoteTextBlock.Text = quoteText;
                QuoteAuthorBlock.Text = quoteAuthor;
                
                // Set shadow text blocks (for double-border effect)
                QuoteTextShadow.Text = quoteText;
                QuoteAuthorShadow.Text = quoteAuthor;
            }
            catch (Exception)
            {
                // Fallback quote if service fails
                var quoteText = "\"Success is not final, failure is not fatal: it is the courage to continue that counts.\"";
                var quoteAuthor = "Winston Churchill";
                
                QuoteTextBlock.Text = quoteText;
                QuoteAuthorBlock.Text = quoteAuthor;
                QuoteTextShadow.Text = quoteText;
                QuoteAuthorShadow.Text = quoteAuthor;
            }
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// SizeChanged also fires on height-only changes; those recompute identical values because
        /// only the new width is passed on. Exceptions are swallowed so a resize never throws out
        /// of the handler.
        /// </summary>
        private void MainGrid_SizeChanged(object sender, Microsoft.UI.Xaml.SizeChangedEventArgs e)
        {
            // Only respond to width changes
            try
            {
                UpdateResponsiveScaling(e.NewSize.Width);
            }
            catch (Exception)
            {
                // Ignore sizing errors
            }
        }

        /// <summary>
        /// Invokes the callback directly on click; an exception thrown by the callback is caught
        /// and discarded here.
        /// </summary>
        private void DoneButton_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            try
            {
                // Calling onDone immediately for responsive navigation
                onDone?.Invoke();
            }
            catch (Exception)
            {
                // Handle any errors gracefully
            }
        }

        /// <summary>
        /// Widths of zero or less are skipped. The scale factor is clamped at 1, so narrow windows
        /// keep base sizes and only wider ones grow.
        /// </summary>
        private void UpdateResponsiveScaling(double containerWidth)
        {
            if (containerWidth <= 0) return;
            // Calculate scale relative to baseline (never below 1.0)
            double scale = containerWidth / ResponsiveBaselineWidth;
            if (scale < 1.0) scale = 1.0;

            try
            {
                // Adjust max widths for content containers
                double mainContentMaxWidth = MainContentBaseMaxWidth * scale;
                double quoteSectionMaxWidth = QuoteSectionBaseMaxWidth * scale;

                if (MainContentStack != null)
                {
                    // Caps each max width by a fraction of the container: at 600 wide the main
                    // stack gets min(600, 540) = 540 and the quote section min(500, 480) = 480; at
                    // 2560 wide the scale is 2 and the main stack gets min(1200, 2304) = 1200.
                    MainContentStack.MaxWidth = Math.Min(mainContentMaxWidth, containerWidth * 0.9);
                }
                if (QuoteSection != null)
                {
                    QuoteSection.MaxWidth = Math.Min(quoteSectionMaxWidth, containerWidth * 0.8);
                }

                // Button size scaling
                double doneSize = DoneButtonBaseSize * scale;
                if (DoneButton != null)
                {
                    // Only Width is assigned here.
                    DoneButton.Width = doneSize;
                }

                // Typography scaling
                double quoteFont = QuoteBaseFontSize * scale;
                double authorFont = AuthorBaseFontSize * scale;
                if (QuoteTextBlock != null) QuoteTextBlock.FontSize = quoteFont;
                if (QuoteAuthorBlock != null) QuoteAuthorBlock.FontSize = authorFont;
                if (QuoteTextShadow != null) QuoteTextShadow.FontSize = quoteFont;
                if (QuoteAuthorShadow != null) QuoteAuthorShadow.FontSize = authorFont;
            }
            catch (Exception)
            {
                // Ignore scaling errors
            }
        }
        #endregion

        #region Helper Methods

        /// <summary>
        /// True when the chosen name contains either substring (case-sensitive); of the six listed
        /// names, exactly two match.
        /// </summary>
        private bool IsTrainingAircraft => selectedAircraftImageName.Contains("t-6b") || selectedAircraftImageName.Contains("t_45");

        /// <summary>
        /// Runs from the constructor, before Loaded. ApplyTemplate returns true only when a
        /// template was applied by this call, so if it was already applied or is missing, no
        /// recoloring happens. The first visual child is treated as the template root, and parts
        /// are looked up by name from it.
        /// </summary>
        private void ApplyDynamicButtonStyling()
        {
            // Find the button's template elements and apply dynamic colors
            try
            {
                // Get the button template and find elements by name
                if (DoneButton.ApplyTemplate())
                {
                    var templateRoot = VisualTreeHelper.GetChild(DoneButton, 0) as FrameworkElement;
                    var mainBorder = templateRoot?.FindName("MainBorder") as Border;
                    var shadowBorder = templateRoot?.FindName("ShadowBorder") as Border;
                    var contentPresenter = templateRoot?.FindName("ContentPresenter") as ContentPresenter;

                    // All three parts must be found; if any is missing the button keeps its
                    // template's own colors.
                    if (mainBorder != null && shadowBorder != null && contentPresenter != null)
                    {
                        // Define colors for main aircraft (blue)
                        var mainBorderColor = Color.FromArgb(255, 0x33, 0x4D, 0x99);
                        var mainTextColor = Color.FromArgb(255, 0x33, 0x4D, 0x99);
                        var mainShadowColor = Color.FromArgb(0x4D, 0x33, 0x4D, 0x99);
                        var mainBackgroundColor = Color.FromArgb(255, 0xF2, 0xF2, 0xF7);

                        // Define colors for training aircraft (orange)
                        var trainingBorderColor = Color.FromArgb(255, 0xFF, 0x66, 0x00);
                        var trainingTextColor = Color.FromArgb(255, 0xFF, 0x66, 0x00);
                        var trainingShadowColor = Color.FromArgb(0x4D, 0xFF, 0x66, 0x00);
                        var trainingBackgroundColor = Microsoft.UI.Colors.White;

                        // Fresh brushes are created on each call and assigned directly to the
                        // template parts.
                        if (IsTrainingAircraft)
                        {
                            mainBorder.BorderBrush = new SolidColorBrush(trainingBorderColor);
                            mainBorder.Background = new SolidColorBrush(trainingBackgroundColor);
                            shadowBorder.Background = new SolidColorBrush(trainingShadowColor);
                            contentPresenter.Foreground = new SolidColorBrush(trainingTextColor);
                        }
                        else
                        {
                            mainBorder.BorderBrush = new SolidColorBrush(mainBorderColor);
                            mainBorder.Background = new SolidColorBrush(mainBackgroundColor);
                            shadowBorder.Background = new SolidColorBrush(mainShadowColor);
                            contentPresenter.Foreground = new SolidColorBrush(mainTextColor);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Ignore styling errors
            }
        }

        #endregion

        #region Static Factory Methods

        /// <summary>
        /// Only forwards to the public constructor, so the image pick, quote load and button
        /// styling happen here as well.
        /// </summary>
        public static LessonReviewFinishedView CreateFinishedView(Action onDone)
        {
            return new LessonReviewFinishedView(onDone);
        }

        #endregion
    }
}
