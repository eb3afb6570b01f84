using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using QuadeLia.Services;
using Windows.Foundation;
using Windows.UI.Text;
using Windows.ApplicationModel.Resources;

namespace QuadeLia.Extensions.Math
{
    /// <summary>
    /// A WinUI 3 control for displaying matrices with brackets
    /// </summary>
    public sealed partial class MatrixControl : UserControl
    {
        /// <summary>
        /// Dependency property for the matrix elements
        /// </summary>
        public static readonly DependencyProperty ElementsProperty =
            DependencyProperty.Register(
                nameof(Elements),
                typeof(string[][]),
                typeof(MatrixControl),
                new PropertyMetadata(null, OnElementsChanged));

        /// <summary>
        /// Dependency property for font size
        /// </summary>
        public static readonly DependencyProperty BaseFontSizeProperty =
            DependencyProperty.Register(
                nameof(BaseFontSize),
                typeof(double),
                typeof(MatrixControl),
                new PropertyMetadata(21.0, OnFontSizeChanged));

        /// <summary>
        /// Dependency property for text scaling factor
        /// </summary>
        public static readonly DependencyProperty TextScaleFactorProperty =
            DependencyProperty.Register(
                nameof(TextScaleFactor),
                typeof(double),
                typeof(MatrixControl),
                new PropertyMetadata(1.0, OnFontSizeChanged));

        internal const double MinimumRenderedFontSize = 6.0;
        
        private bool _isUpdating;
        private double _availableWidth = double.PositiveInfinity;
        private double _groupScaleCap = 1.0;
        private SolidColorBrush? _inlineForeground;
        private FontWeight? _inlineFontWeight;
        private FontStyle? _inlineFontStyle;

        /// <summary>
        /// Gets or sets the matrix elements as a 2D array
        /// </summary>
        public string[][] Elements
        {
            get => (string[][])GetValue(ElementsProperty);
            set => SetValue(ElementsProperty, value);
        }

        /// <summary>
        /// Gets or sets the base font size
        /// </summary>
        public double BaseFontSize
        {
            get => (double)GetValue(BaseFontSizeProperty);
            set => SetValue(BaseFontSizeProperty, value);
        }

        /// <summary>
        /// Gets or sets the text scaling factor
        /// </summary>
        public double TextScaleFactor
        {
            get => (double)GetValue(TextScaleFactorProperty);
            set => SetValue(TextScaleFactorProperty, value);
        }

        /// <summary>
        /// Gets the dimensions of the matrix
        /// </summary>
        public string Dimensions => $"{Elements?.Length ?? 0}x{Elements?.FirstOrDefault()?.Length ?? 0}";

        /// <summary>
        /// Gets the scale required to fit the last measured matrix into
        /// the last offered width without changing the matrix's shape.
        /// </summary>
        public double RequiredFitScale { get; private set; } = 1.0;

        /// <summary>
        /// Gets the final cell font size after the safeguarded fit and any
        /// shared test-group scales are applied.
        /// </summary>
        public double RenderedFontSize { get; private set; } = 21.0;

        /// <summary>
        /// Gets the final unified scaling applied by the matrix and its brackets.
        /// </summary>
        public double ContentScale { get; private set; } = 1.0;
        
        /// <summary>
        /// Constructor
        /// </summary>
        public MatrixControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Constructor with initial elements
        /// </summary>
        public MatrixControl(string[][] elements, double baseFontSize = 21, double textScaleFactor = 1.0) : this()
        {
            Elements = elements;
            BaseFontSize = baseFontSize;
            TextScaleFactor = textScaleFactor;
        }
        
        /// <summary>
        /// Handles property changes to matrix elements
        /// </summary>
        private static void OnElementsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                if (d is MatrixControl matrixControl)
                {
                    matrixControl.UpdateMatrixDisplay();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Handles property changes to font size properties
        /// </summary>
        private static void OnFontSizeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                if (d is MatrixControl matrixControl)
                {
                    matrixControl.UpdateFontSizes();
                }
            }
            catch (Exception)
            {
            }
        }
        
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
#if DEBUG
                System.Diagnostics.Debug.WriteLine($"[IMG_FIX_MATRIX] OnLoaded triggered for {Dimensions}");
#endif
                UpdateMatrixDisplay();
                ApplyFittedPresentation();
            }
            catch (Exception ex)
            {
#if DEBUG
                System.Diagnostics.Debug.WriteLine($"[IMG_FIX_MATRIX] Error in OnLoaded: {ex.Message}");
#endif
            }
        }

        private void UpdateMatrixDisplay()
        {
            var shouldApplyFittedPresentation = false;

            try
            {
                // Prevent recursive updates
                if (_isUpdating) 
                {
#if DEBUG
                    System.Diagnostics.Debug.WriteLine($"[IMG_FIX_MATRIX] UpdateMatrixDisplay skipped because _isUpdating is true");
#endif
                    return;
                }

                _isUpdating = true;

                if (ContentGrid == null)
                {
#if DEBUG
                    System.Diagnostics.Debug.WriteLine($"[IMG_FIX_MATRIX] UpdateMatrixDisplay skipped because ContentGrid is null");
#endif
                    return;
                }

                // Clear existing content
                ContentGrid.Children.Clear();
                ContentGrid.RowDefinitions.Clear();
                ContentGrid.ColumnDefinitions.Clear();

                if (Elements == null
                    || Elements.Length == 0
                    || Elements.Any(row => row == null || row.Length == 0))
                {
                    ShowMatrixUnavailable();
                    return;
                }

                var expectedColumns = Elements[0].Length;
                if (Elements.Any(row => row.Length != expectedColumns))
                {
                    ShowMatrixUnavailable();
                    return;
                }
                
                int rows = Elements.Length;
                int columns = Elements[0].Length;
                Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(
                    this,
                    $"Matrix, {rows} rows by {columns} columns");

#if DEBUG
                System.Diagnostics.Debug.WriteLine($"[IMG_FIX_MATRIX] Matrix dimensions determined: {rows}x{columns}. BaseFontSize={BaseFontSize}, TextScaleFactor={TextScaleFactor}, FontSize={BaseFontSize * TextScaleFactor}");
#endif
                
                // Create rows and columns
                for (int r = 0; r < rows; r++)
                {
                    ContentGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                }
                
                for (int c = 0; c < columns; c++)
                {
                    ContentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                }
                
                // Add elements to the grid
                for (int r = 0; r < rows; r++)
                {
                    for (int c = 0; c < columns; c++)
                    {
                        var element = Elements[r][c] ?? "";
#if DEBUG
                        System.Diagnostics.Debug.WriteLine($"[IMG_FIX_MATRIX] Setting element [{r},{c}] = {element}");
#endif
                        
                        var textBlock = new TextBlock
                        {
                            Text = element,
                            FontFamily = new FontFamily("Times New Roman"),
                            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center,
                            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
                            Margin = new Thickness(5, 2, 5, 2)
                        };
                        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(
                            textBlock,
                            $"Row {r + 1}, column {c + 1}: {element}");

                        Grid.SetRow(textBlock, r);
                        Grid.SetColumn(textBlock, c);
                        
                        ContentGrid.Children.Add(textBlock);
                    }
                }

                UpdateBracketSize();
#if DEBUG
                System.Diagnostics.Debug.WriteLine($"[IMG_FIX_MATRIX] Matrix content generated successfully");
#endif
                shouldApplyFittedPresentation = true;
            }
            catch (Exception ex)
            {
#if DEBUG
                System.Diagnostics.Debug.WriteLine($"[IMG_FIX_MATRIX] Error in UpdateMatrixDisplay: {ex.Message}");
                System.Diagnostics.Debug.WriteLine($"[IMG_FIX_MATRIX] Stack trace: {ex.StackTrace}");
#endif
                ShowMatrixUnavailable();
            }
            finally
            {
                _isUpdating = false;
            }

            if (shouldApplyFittedPresentation)
            {
                ApplyFittedPresentation();
            }
        }

        private void ShowMatrixUnavailable()
        {
            if (ContentGrid == null)
            {
                return;
            }

            var unavailableText = "Matrix unavailable";
            if (AppEnvironmentService.IsPackaged)
            {
                try
                {
                    var localized = ResourceLoader
                        .GetForViewIndependentUse()
                        .GetString("MatrixUnavailable");
                    if (!string.IsNullOrWhiteSpace(localized))
                    {
                        unavailableText = localized;
                    }
                }
                catch
                {
                    // Keep the stable English fallback if resources are unavailable.
                }
            }

            ContentGrid.Children.Clear();
            ContentGrid.RowDefinitions.Clear();
            ContentGrid.ColumnDefinitions.Clear();

            var fallback = new TextBlock
            {
                Text = unavailableText,
                FontSize = BaseFontSize * TextScaleFactor,
                HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center,
                VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            };
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(this, unavailableText);
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(fallback, unavailableText);
            ContentGrid.Children.Add(fallback);
        }
        
        /// <summary>
        /// Updates font sizes for all elements
        /// </summary>
        private void UpdateFontSizes()
        {
            try
            {
                // Prevent recursive updates
                if (_isUpdating) return;
                
                if (ContentGrid == null) return;

                ApplyFittedPresentation();
            }
            catch (Exception ex)
            {
#if DEBUG
                System.Diagnostics.Debug.WriteLine($"[IMG_FIX_MATRIX] Error updating font sizes: {ex.Message}");
#endif
            }
        }

        /// <summary>
        /// Returns the shrink ratio required to fit the current matrix at the
        /// supplied width, never expanding beyond the selected or assigned size.
        /// </summary>
        public double GetRequiredFitScale(double availableWidth)
        {
            if (ContentGrid == null || availableWidth <= 0 || ContentGrid.Children.Count == 0)
            {
                return 1.0;
            }

            var selectedFontSize = System.Math.Max(0.1, BaseFontSize * TextScaleFactor);
            ApplyCellPresentation(selectedFontSize, 1.0);
            return CalculateFitScale(
                MeasureCurrentPresentationWidthUnconstrained(),
                availableWidth,
                selectedFontSize);
        }

        /// <summary>
        /// Fits this matrix within the complete width allocated to it and bounds
        /// the visual worst case by one supplied group scale.
        /// </summary>
        public void FitToAvailableWidth(double availableWidth, double groupScaleCap = 1.0)
        {
            _availableWidth = availableWidth > 0 ? availableWidth : double.PositiveInfinity;
            _groupScaleCap = System.Math.Clamp(groupScaleCap, 0.0, 1.0);
            ApplyFittedPresentation();
        }

        /// <summary>
        /// Applies the same run-level formatting used by ordinary segments to
        /// every cell, including matrix contents nested under fractions, roots,
        /// binomials, and accents by their respective containers.
        /// </summary>
        public void ApplyInlineFormatting(
            FontWeight? fontWeight,
            FontStyle? fontStyle,
            SolidColorBrush? foreground)
        {
            _inlineFontWeight = fontWeight;
            _inlineFontStyle = fontStyle;
            _inlineForeground = foreground;

            ApplyFittedPresentation();
        }

        internal static double CalculateFitScale(
            double requestedWidth,
            double availableWidth,
            double requestedFontSize)
        {
            if (requestedWidth <= 0 || availableWidth <= 0 || requestedWidth <= availableWidth)
            {
                return 1.0;
            }

            var legibilityFloor = requestedFontSize > MinimumRenderedFontSize
                ? MinimumRenderedFontSize / requestedFontSize
                : 1.0;

            return System.Math.Clamp(availableWidth / requestedWidth, legibilityFloor, 1.0);
        }

        internal static double CalculateContentScale(
            double renderedWidth,
            double availableWidth)
        {
            if (renderedWidth <= 0
                || availableWidth <= 0
                || double.IsPositiveInfinity(availableWidth)
                || renderedWidth <= availableWidth)
            {
                return 1.0;
            }

            // Visual scaling can make content smaller, but never larger. No
            // legibility floor applies once a fit has actually occurred.
            return System.Math.Clamp(availableWidth / renderedWidth, 0.0, 1.0);
        }

        private void ApplyFittedPresentation()
        {
            if (_isUpdating || ContentGrid == null || ContentGrid.Children.Count == 0)
            {
                return;
            }

            var selectedFontSize = System.Math.Max(0.1, BaseFontSize * TextScaleFactor);
            ApplyCellPresentation(selectedFontSize, 1.0);

            var requestedWidth = MeasureCurrentPresentationWidthUnconstrained();
            RequiredFitScale = double.IsPositiveInfinity(_availableWidth)
                ? 1.0
                : CalculateFitScale(requestedWidth, _availableWidth, selectedFontSize);

            var fitScale = System.Math.Min(RequiredFitScale, _groupScaleCap);
            RenderedFontSize = System.Math.Max(
                System.Math.Min(selectedFontSize, MinimumRenderedFontSize),
                selectedFontSize * fitScale);

            ApplyCellPresentation(RenderedFontSize, fitScale);

            // Unified safety pass: whichever measurement is wider, the matrix or
            // enlarged brackets, the viewbox downscales the pair as one object.
            var renderedWidth = MeasureCurrentPresentationWidthUnconstrained();
            ContentScale = CalculateContentScale(renderedWidth, _availableWidth);
            MatrixFitViewbox.MaxWidth = double.IsPositiveInfinity(_availableWidth)
                ? double.PositiveInfinity
                : _availableWidth;
        }

        private double MeasureCurrentPresentationWidthUnconstrained()
        {
            MatrixFitViewbox.MaxWidth = double.PositiveInfinity;
            ContentScale = 1.0;
            MatrixContainer.InvalidateMeasure();
            MatrixFitViewbox.InvalidateMeasure();
            MatrixContainer.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            return MatrixContainer.DesiredSize.Width;
        }

        private void ApplyCellPresentation(double fontSize, double fitScale)
        {
            var minimumScale = 0.35;
            var presentationScale = System.Math.Clamp(fitScale, minimumScale, 1.0);
            ContentGrid.Margin = new Thickness(
                10 * presentationScale,
                5 * presentationScale,
                10 * presentationScale,
                5 * presentationScale);

            foreach (var child in ContentGrid.Children)
            {
                if (child is TextBlock textBlock)
                {
                    textBlock.FontSize = fontSize;
                    textBlock.Margin = new Thickness(
                        5 * presentationScale,
                        2 * presentationScale,
                        5 * presentationScale,
                        2 * presentationScale);

                    if (_inlineFontWeight.HasValue)
                    {
                        textBlock.FontWeight = _inlineFontWeight.Value;
                    }

                    if (_inlineFontStyle.HasValue)
                    {
                        textBlock.FontStyle = _inlineFontStyle.Value;
                    }

                    if (_inlineForeground != null)
                    {
                        textBlock.Foreground = _inlineForeground;
                    }
                }
            }

            var bracketWidth = System.Math.Max(5, 10 * presentationScale);
            var bracketStroke = System.Math.Max(1, 2 * presentationScale);
            LeftBracket.Width = bracketWidth;
            RightBracket.Width = bracketWidth;
            LeftBracket.StrokeThickness = bracketStroke;
            RightBracket.StrokeThickness = bracketStroke;

            if (_inlineForeground != null)
            {
                LeftBracket.Stroke = _inlineForeground;
                RightBracket.Stroke = _inlineForeground;
            }
        }
        
        /// <summary>
        /// Updates the bracket size based on content
        /// </summary>
        private void UpdateBracketSize()
        {
            try
            {
                // Prevent recursive updates
                if (_isUpdating) return;
                
                if (ContentGrid == null || LeftBracketContainer == null || RightBracketContainer == null)
                    return;

                // Adjust bracket height to match content
                if (ContentGrid.ActualHeight > 0)
                {
                    LeftBracketContainer.Height = ContentGrid.ActualHeight + 10;
                    RightBracketContainer.Height = ContentGrid.ActualHeight + 10;
                }
            }
            catch (Exception ex)
            {
#if DEBUG
                System.Diagnostics.Debug.WriteLine($"[IMG_FIX_MATRIX] Error updating bracket size: {ex.Message}");
#endif
            }
        }
        
        /// <summary>
        /// Public method to update the text scale factor
        /// </summary>
        public void UpdateTextScaleFactor(double newScaleFactor)
        {
            try
            {
                TextScaleFactor = newScaleFactor;
            }
            catch (Exception ex)
            {
#if DEBUG
                System.Diagnostics.Debug.WriteLine($"[IMG_FIX_MATRIX] Error updating text scale factor: {ex.Message}");
#endif
            }
        }
    }
}
