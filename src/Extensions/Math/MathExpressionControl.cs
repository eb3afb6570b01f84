/*
 * Renders a MathExpression as WinUI elements. A change to any of its three dependency properties
 * runs one callback that discards Content and builds it again. Text pieces use BaseFontSize times
 * TextScaleFactor, while fraction controls get both values to size themselves.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace QuadeLia.Extensions.Math
{
    /// <summary>
    /// Shows a MathExpression in one row: fractions as FractionControls, operators and text as
    /// text, with the expression's top text above.
    /// </summary>
    public sealed partial class MathExpressionControl : UserControl
    {
        /// <summary>
        /// All three properties share OnDisplayPropertyChanged, so a change to any of them rebuilds
        /// the content.
        /// </summary>
        public static readonly DependencyProperty MathExpressionProperty =
            DependencyProperty.Register(
                nameof(MathExpression),
                typeof(MathExpression),
                typeof(MathExpressionControl),
                new PropertyMetadata(null, OnDisplayPropertyChanged));

        /// <summary>
        /// 25.0 is the default size before scaling.
        /// </summary>
        public static readonly DependencyProperty BaseFontSizeProperty =
            DependencyProperty.Register(
                nameof(BaseFontSize),
                typeof(double),
                typeof(MathExpressionControl),
                new PropertyMetadata(25.0, OnDisplayPropertyChanged));

        /// <summary>
        /// The default of 1.0 leaves BaseFontSize unscaled.
        /// </summary>
        public static readonly DependencyProperty TextScaleFactorProperty =
            DependencyProperty.Register(
                nameof(TextScaleFactor),
                typeof(double),
                typeof(MathExpressionControl),
                new PropertyMetadata(1.0, OnDisplayPropertyChanged));

        public MathExpression MathExpression
        {
            get => (MathExpression)GetValue(MathExpressionProperty);
            set => SetValue(MathExpressionProperty, value);
        }

        public double BaseFontSize
        {
            get => (double)GetValue(BaseFontSizeProperty);
            set => SetValue(BaseFontSizeProperty, value);
        }

        public double TextScaleFactor
        {
            get => (double)GetValue(TextScaleFactorProperty);
            set => SetValue(TextScaleFactorProperty, value);
        }

        public MathExpressionControl()
        {
        }

        /// <summary>
        /// Each assignment that changes a value fires a rebuild, so this constructor can build the
        /// content up to three times; the last build uses all three values.
        /// </summary>
        public MathExpressionControl(MathExpression mathExpression, double baseFontSize, double textScaleFactor) : this()
        {
            MathExpression = mathExpression;
            BaseFontSize = baseFontSize;
            TextScaleFactor = textScaleFactor;
        }

        /// <summary>
        /// Goes through the dependency property, so a new factor rebuilds the display and an
        /// unchanged one does nothing.
        /// </summary>
        public void UpdateTextScaleFactor(double newScaleFactor)
        {
            TextScaleFactor = newScaleFactor;
        }

        private static void OnDisplayPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is MathExpressionControl control)
            {
                control.UpdateDisplay();
            }
        }

        private void UpdateDisplay()
        {
            var expression = MathExpression;
            // A null expression clears the control rather than keeping the previous rendering.
            if (expression == null)
            {
                Content = null;
                return;
            }

            // Plain text uses the product, e.g. 25 × 1.2 = 30; fraction controls are given the two
            // values separately.
            var fontSize = BaseFontSize * TextScaleFactor;
            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                VerticalAlignment = VerticalAlignment.Center
            };

            foreach (var element in expression.Elements)
            {
                switch (element)
                {
                    case FractionElement fraction:
                        row.Children.Add(fraction.CreateControl(BaseFontSize, TextScaleFactor));
                        break;
                    case MixedNumberElement mixedNumber:
                        // A mixed number becomes two row items: its whole part as text, then its
                        // fraction part as a fraction control.
                        row.Children.Add(CreateText(mixedNumber.Whole, fontSize));
                        row.Children.Add(mixedNumber.FractionPart.CreateControl(BaseFontSize, TextScaleFactor));
                        break;
                    default:
                        // Any other element is shown by its DisplayText.
                        row.Children.Add(CreateText(element.DisplayText, fontSize));
                        break;
                }
            }

            // Without top text the row is the content itself; otherwise the row goes under the top
            // text, 4 px apart.
            if (string.IsNullOrEmpty(expression.TopText))
            {
                Content = row;
                return;
            }

            var column = new StackPanel { Orientation = Orientation.Vertical, Spacing = 4 };
            column.Children.Add(CreateText(expression.TopText, fontSize));
            column.Children.Add(row);
            Content = column;
        }

        private static TextBlock CreateText(string text, double fontSize)
        {
            // Each text piece is centered vertically in the row so it lines up with the fraction
            // controls beside it.
            return new TextBlock
            {
                Text = text,
                FontSize = fontSize,
                FontFamily = new FontFamily("Times New Roman"),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };
        }
    }
}
