/*
 * Shows a panel that fades in and slides up when loaded, and on its continue click slides back
 * down before calling the callback given to its constructor. The constructor hides the control and
 * offsets it 50 pixels with a TranslateTransform. The Loaded handler animates that transform's Y
 * to 0, and the click handler animates it back to 50, so both rely on RenderTransform still being
 * that TranslateTransform.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using System;
using System.Threading.Tasks;

namespace QuadeLia.Views
{
    /// <summary>
    /// Simple RC Emergency Procedures View
    /// </summary>
    public sealed partial class RCEmergencyProceduresView : UserControl
    {
        /// <summary>
        /// Runs once the exit animation has had time to finish; a null callback is skipped by the
        /// null-conditional call.
        /// </summary>
        private readonly Action onContinuePressed;

        public RCEmergencyProceduresView(Action onContinuePressed)
        {
            InitializeComponent();
            this.onContinuePressed = onContinuePressed;
            
            // Setup entrance animation - start invisible
            this.Opacity = 0;
            // The offset of 50 equals the slide-in animation's From value, so the panel does not
            // jump when the animation starts.
            this.RenderTransform = new TranslateTransform { Y = 50 };
            
            this.Loaded += OnLoaded;
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            await Task.Delay(1);
            this.Opacity = 1;
            
            var slideIn = new DoubleAnimation
            {
                From = 50,
                To = 0,
                Duration = new Duration(TimeSpan.FromMilliseconds(300)),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            
            var storyboard = new Storyboard();
            storyboard.Children.Add(slideIn);
            // Targets the transform object created in the constructor, so replacing
            // RenderTransform elsewhere would leave this animation pointing at a detached
            // transform.
            Storyboard.SetTarget(slideIn, this.RenderTransform);
            Storyboard.SetTargetProperty(slideIn, "Y");
            
            storyboard.Begin();
        }

        private async void OnContinueButtonClick(object sender, RoutedEventArgs e)
        {
            this.Opacity = 0;
            
            var slideOut = new DoubleAnimation
            {
                From = 0,
                To = 50,
                Duration = new Duration(TimeSpan.FromMilliseconds(300)),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };
            
            var storyboard = new Storyboard();
            storyboard.Children.Add(slideOut);
            Storyboard.SetTarget(slideOut, this.RenderTransform);
            Storyboard.SetTargetProperty(slideOut, "Y");
            
            storyboard.Begin();
            // The wait equals the 300 ms animation duration, so the callback runs after the
            // slide-out has visually finished.
            await Task.Delay(300);
            
            onContinuePressed?.Invoke();
        }
    }
}
