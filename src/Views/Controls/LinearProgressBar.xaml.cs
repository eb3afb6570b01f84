/*
 * Draws a horizontal progress bar whose filled part is sized in code from a fractional Value.
 * Value, the two brushes and CornerRadius are dependency properties, so they can be bound or set
 * from markup. Three triggers call UpdateProgressWidth: a Value change, the Loaded event and the
 * SizeChanged event. Each sets ProgressBorder's width to ActualWidth times Value clamped to 0..1.
 * The public helpers only assign these properties; they do no layout work of their own.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Foundation;
using Windows.Foundation.Collections;

namespace QuadeLia.Views.Controls
{
    /// <summary>
    /// A linear progress bar control.
    /// </summary>
    public sealed partial class LinearProgressBar : Microsoft.UI.Xaml.Controls.UserControl
    {
        /// <summary>
        /// InitializeComponent runs first so ProgressBorder exists before any handler can reach it.
        /// ActualWidth is 0 until layout has run, so a width computed at that point would be 0. The
        /// Loaded and SizeChanged handlers therefore recompute it once the real width is known and
        /// again on every resize.
        /// </summary>
        public LinearProgressBar()
        {
            this.InitializeComponent();
            this.Loaded += OnLoaded;
            this.SizeChanged += OnSizeChanged;
        }
        #region Dependency Properties

        /// <summary>
        /// Value is read as a fraction of the full width, with a default of 0. Any double is
        /// accepted and stored unchanged; clamping happens only when the width is computed, so the
        /// getter can return values outside 0..1.
        /// </summary>
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register(
                nameof(Value),
                typeof(double),
                typeof(LinearProgressBar),
                new PropertyMetadata(0.0, OnValueChanged));

        /// <summary>
        /// The brush created in this metadata is a single default instance shared by every bar that
        /// does not set its own TrackColor.
        /// </summary>
        public static readonly DependencyProperty TrackColorProperty =
            DependencyProperty.Register(
                nameof(TrackColor),
                typeof(Microsoft.UI.Xaml.Media.Brush),
                typeof(LinearProgressBar),
                new PropertyMetadata(new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 225, 225, 225))));

        public static readonly DependencyProperty ProgressColorProperty =
            DependencyProperty.Register(
                nameof(ProgressColor),
                typeof(Microsoft.UI.Xaml.Media.Brush),
                typeof(LinearProgressBar),
                new PropertyMetadata(new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 76, 175, 80))));

        public static readonly DependencyProperty CornerRadiusProperty =
            DependencyProperty.Register(
                nameof(CornerRadius),
                typeof(Microsoft.UI.Xaml.CornerRadius),
                typeof(LinearProgressBar),
                new PropertyMetadata(new Microsoft.UI.Xaml.CornerRadius(5)));

        #endregion
        
        #region Properties

        public double Value
        {
            get => (double)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        public Microsoft.UI.Xaml.Media.Brush TrackColor
        {
            get => (Microsoft.UI.Xaml.Media.Brush)GetValue(TrackColorProperty);
            set => SetValue(TrackColorProperty, value);
        }

        public Microsoft.UI.Xaml.Media.Brush ProgressColor
        {
            get => (Microsoft.UI.Xaml.Media.Brush)GetValue(ProgressColorProperty);
            set => SetValue(ProgressColorProperty, value);
        }

        public Microsoft.UI.Xaml.CornerRadius CornerRadius
        {
            get => (Microsoft.UI.Xaml.CornerRadius)GetValue(CornerRadiusProperty);
            set => SetValue(CornerRadiusProperty, value);
        }

        #endregion
        #region Event Handlers

        /// <summary>
        /// The property system calls this static callback with the owning object, so it casts that
        /// object back to the control before updating it.
        /// </summary>
        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is LinearProgressBar control)
            {
                control.UpdateProgressWidth();
            }
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            UpdateProgressWidth();
        }

        private void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateProgressWidth();
        }
        /// <summary>
        /// Returns early while ProgressBorder is not yet available. For example, with Value 0.25
        /// and ActualWidth 300 the width becomes 75; a Value of 1.5 clamps to 300, and -0.2 clamps
        /// to 0.
        /// </summary>
        private void UpdateProgressWidth()
        {
            if (ProgressBorder == null)
                return;

            // Clamp value between 0 and 1
            double normalizedValue = Math.Max(0, Math.Min(1, Value));

            // Calculate progress width based on actual control width
            double progressWidth = ActualWidth * normalizedValue;

            // Update progress bar width
            ProgressBorder.Width = progressWidth;
        }

        #endregion
        #region Public Methods

        /// <summary>
        /// Sets the bar to capsule shape (pill-shaped)
        /// </summary>
        public void SetCapsuleShape()
        {
            // Half the shorter side gives fully rounded ends; for example, 200 by 10 gives radius
            // 5. Before layout both sizes are 0, so the radius becomes 0. The radius is not
            // recomputed when the control is later resized.
            double radius = Math.Min(ActualHeight, ActualWidth) / 2;
            CornerRadius = new CornerRadius(radius);
        }

        /// <summary>
        /// Sets the bar to rectangle shape (no rounded corners)
        /// </summary>
        public void SetRectangleShape()
        {
            CornerRadius = new CornerRadius(0);
        }

        /// <summary>
        /// Sets custom colors for the bar (default: gray track, green progress)
        /// </summary>
        public void SetUserProgressColors()
        {
            // Assigns fresh brushes with the same colors as the metadata defaults, which undoes an
            // earlier SetColors call.
            TrackColor = new Microsoft.UI.Xaml.Media.SolidColorBrush(
                Windows.UI.Color.FromArgb(255, 225, 225, 225));

            ProgressColor = new Microsoft.UI.Xaml.Media.SolidColorBrush(
                Windows.UI.Color.FromArgb(255, 76, 175, 80));
        }

        /// <summary>
        /// Sets custom colors for the bar with specific colors
        /// </summary>
        public void SetColors(Windows.UI.Color trackColor, Windows.UI.Color progressColor)
        {
            // Each call creates new brushes instead of changing the existing ones, so other
            // holders of the old brushes are not affected.
            TrackColor = new Microsoft.UI.Xaml.Media.SolidColorBrush(trackColor);
            ProgressColor = new Microsoft.UI.Xaml.Media.SolidColorBrush(progressColor);
        }

        /// <summary>
        /// Animates the progress bar to a new value
        /// </summary>
        public void AnimateToValue(double targetValue, int duration = 300)
        {
            // Simple version - just set the value directly
            Value = Math.Max(0, Math.Min(1, targetValue));
        }

        #endregion
    }
}
