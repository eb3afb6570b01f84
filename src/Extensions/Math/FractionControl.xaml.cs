using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;

namespace QuadeLia.Extensions.Math
{
    /// <summary>
    /// A user control that displays a fraction in proper mathematical notation with large, readable text.
    /// Numerator on top, denominator on bottom, with a visible fraction line.
    /// </summary>
    public sealed partial class FractionControl : UserControl
    {
        #region Dependency Properties

        public static readonly DependencyProperty NumeratorProperty =
            DependencyProperty.Register(
                nameof(Numerator),
                typeof(string),
                typeof(FractionControl),
                new PropertyMetadata(string.Empty, OnNumeratorChanged));

        public static readonly DependencyProperty DenominatorProperty =
            DependencyProperty.Register(
                nameof(Denominator),
                typeof(string),
                typeof(FractionControl),
                new PropertyMetadata(string.Empty, OnDenominatorChanged));

        /// <summary>
        /// The default of 18 here differs from the 21 used by CreateFraction, FractionHelper and
        /// FractionElement.CreateControl.
        /// </summary>
        public static readonly DependencyProperty BaseFontSizeProperty =
            DependencyProperty.Register(
                nameof(BaseFontSize),
                typeof(double),
                typeof(FractionControl),
                new PropertyMetadata(18.0, OnBaseFontSizeChanged));

        public static readonly DependencyProperty TextScaleFactorProperty =
            DependencyProperty.Register(
                nameof(TextScaleFactor),
                typeof(double),
                typeof(FractionControl),
                new PropertyMetadata(1.0, OnTextScaleFactorChanged));

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the numerator of the fraction.
        /// </summary>
        public string Numerator
        {
            get => (string)GetValue(NumeratorProperty);
            set => SetValue(NumeratorProperty, value);
        }

        /// <summary>
        /// Gets or sets the denominator of the fraction.
        /// </summary>
        public string Denominator
        {
            get => (string)GetValue(DenominatorProperty);
            set => SetValue(DenominatorProperty, value);
        }

        /// <summary>
        /// Gets or sets the base font size for the fraction text.
        /// </summary>
        public double BaseFontSize
        {
            get => (double)GetValue(BaseFontSizeProperty);
            set => SetValue(BaseFontSizeProperty, value);
        }

        /// <summary>
        /// Gets or sets the scale factor applied to the base font size.
        /// </summary>
        public double TextScaleFactor
        {
            get => (double)GetValue(TextScaleFactorProperty);
            set => SetValue(TextScaleFactorProperty, value);
        }

        /// <summary>
        /// Gets the fraction as a readable string representation.
        /// </summary>
        public string FractionIdentifier => $"{Numerator}/{Denominator}";

        #endregion

        #region Constructor

        public FractionControl()
        {
            this.InitializeComponent();
            // The text blocks exist once InitializeComponent has run, so this shows the default
            // empty strings before any property is set.
            UpdateFractionDisplay();
        }

        /// <summary>
        /// Constructor with initial values.
        /// </summary>
        /// <param name="numerator">The numerator text.</param>
        /// <param name="denominator">The denominator text.</param>
        /// <param name="baseFontSize">The base font size (default: 18).</param>
        /// <param name="textScaleFactor">The text scale factor (default: 1.0).</param>
        public FractionControl(string numerator, string denominator, 
                              double baseFontSize = 18.0, double textScaleFactor = 1.0) : this()
        {
            // Each setter raises its change handler, so the text is updated twice and the font
            // size twice during construction.
            Numerator = numerator;
            Denominator = denominator;
            BaseFontSize = baseFontSize;
            TextScaleFactor = textScaleFactor;
        }

        #endregion

        #region Property Change Handlers

        /// <summary>
        /// Handles changes to the Numerator property.
        /// </summary>
        private static void OnNumeratorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is FractionControl control)
            {
                control.UpdateFractionDisplay();
            }
        }

        /// <summary>
        /// Handles changes to the Denominator property.
        /// </summary>
        private static void OnDenominatorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is FractionControl control)
            {
                control.UpdateFractionDisplay();
            }
        }

        /// <summary>
        /// Handles changes to the BaseFontSize property.
        /// </summary>
        private static void OnBaseFontSizeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is FractionControl control)
            {
                control.UpdateFontSizes();
            }
        }

        /// <summary>
        /// Handles changes to the TextScaleFactor property.
        /// </summary>
        private static void OnTextScaleFactorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is FractionControl control)
            {
                control.UpdateFontSizes();
            }
        }

        #endregion

        #region Display Updates

        /// <summary>
        /// Updates the visual display of the fraction.
        /// </summary>
        private void UpdateFractionDisplay()
        {
            try
            {
                // The named parts are checked for null because change handlers can run before
                // InitializeComponent has created them.
                if (NumeratorTextBlock != null)
                {
                    NumeratorTextBlock.Text = Numerator ?? string.Empty;
                }

                if (DenominatorTextBlock != null)
                {
                    DenominatorTextBlock.Text = Denominator ?? string.Empty;
                }

                // Update fraction line width to match content
                UpdateFractionLineWidth();
            }
            catch (Exception)
            {
                // Silently handle any layout issues
            }
        }

        /// <summary>
        /// Updates the font sizes based on current base size and scale factor.
        /// </summary>
        private void UpdateFontSizes()
        {
            try
            {
                // Font size is the product of the two properties, so a base of 18 at a scale
                // factor of 1.25 gives 22.5; changing either property reruns this method.
                double effectiveFontSize = BaseFontSize * TextScaleFactor;
                
                if (NumeratorTextBlock != null)
                {
                    NumeratorTextBlock.FontSize = effectiveFontSize;
                }
                
                if (DenominatorTextBlock != null)
                {
                    DenominatorTextBlock.FontSize = effectiveFontSize;
                }
            }
            catch (Exception)
            {
                // Silently handle layout exceptions
            }
        }

        /// <summary>
        /// Updates the fraction line width to match the wider of the numerator or denominator.
        /// </summary>
        private void UpdateFractionLineWidth()
        {
            try
            {
                if (FractionLine == null || NumeratorTextBlock == null || DenominatorTextBlock == null)
                    return;

                // Update layout to get actual sizes
                this.UpdateLayout();

                double numeratorWidth = NumeratorTextBlock.ActualWidth;
                double denominatorWidth = DenominatorTextBlock.ActualWidth;
                
                // Use the wider of the two, with a minimum width
                double lineMinWidth = System.Math.Max(System.Math.Max(numeratorWidth, denominatorWidth), 20);
                
                // Set minimum widths on the TextBlocks to match the line
                NumeratorTextBlock.MinWidth = lineMinWidth;
                // MinWidth is only ever raised from the measured widths, so a later, shorter text
                // keeps the earlier width until the control is rebuilt.
                DenominatorTextBlock.MinWidth = lineMinWidth;
            }
            catch (Exception)
            {
                // Silently handle layout exceptions
            }
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Handles the Loaded event to ensure proper layout after the control is fully loaded.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Ensure the display is properly updated once the control is loaded
            UpdateFractionDisplay();
            // Font sizes are set again on load as well as from the property handlers.
            UpdateFontSizes();
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Updates the text scale factor for this fraction control.
        /// </summary>
        /// <param name="newScaleFactor">The new scale factor to apply.</param>
        public void UpdateTextScaleFactor(double newScaleFactor)
        {
            // Setting the property runs OnTextScaleFactorChanged, which resizes both text blocks.
            TextScaleFactor = newScaleFactor;
        }

        /// <summary>
        /// Creates a fraction control with specific size settings.
        /// </summary>
        /// <param name="numerator">The numerator text.</param>
        /// <param name="denominator">The denominator text.</param>
        /// <param name="baseFontSize">The base font size (default: 21).</param>
        /// <param name="textScaleFactor">The text scale factor (default: 1.0).</param>
        /// <returns>A configured fraction control.</returns>
        public static FractionControl CreateFraction(string numerator, string denominator, 
                                                    double baseFontSize = 21.0, double textScaleFactor = 1.0)
        {
            // The default base size of 21 here overrides the constructor's 18.
            return new FractionControl(numerator, denominator, baseFontSize, textScaleFactor);
        }

        #endregion
    }
}
