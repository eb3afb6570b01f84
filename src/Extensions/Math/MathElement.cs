/*
 * Models math layouts as plain data: an abstract element that reports display text and a rough
 * pixel size, four concrete kinds (fraction, mixed number, operator, text), and an expression that
 * holds an ordered list of elements with an optional caption. Each string constructor rejects null
 * with ArgumentNullException, so the size and text members can read string lengths without null
 * checks. Sizes are estimated from character counts times fixed per-character widths, not measured
 * from rendered text. The expression joins its elements' texts, sums their widths and takes their
 * tallest height, and the factory builds elements and a few preset expressions.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuadeLia.Extensions.Math
{
    /// <summary>
    /// Represents a mathematical element for equation layout
    /// </summary>
    public abstract class MathElement
    {
        /// <summary>
        /// Gets the display text for this math element
        /// </summary>
        public abstract string DisplayText { get; }
        
        /// <summary>
        /// Gets the estimated width needed for this element
        /// </summary>
        public abstract double EstimatedWidth { get; }
        
        /// <summary>
        /// Gets the estimated height needed for this element
        /// </summary>
        public abstract double EstimatedHeight { get; }
    }

    /// <summary>
    /// Represents a fraction element (numerator/denominator)
    /// </summary>
    public class FractionElement : MathElement
    {
        public string Numerator { get; }
        public string Denominator { get; }

        public FractionElement(string numerator, string denominator)
        {
            // A null numerator or denominator fails here, so EstimatedWidth and DisplayText never
            // meet a null string.
            Numerator = numerator ?? throw new ArgumentNullException(nameof(numerator));
            Denominator = denominator ?? throw new ArgumentNullException(nameof(denominator));
        }

        public override string DisplayText => $"{Numerator}/{Denominator}";
        
        /// <summary>
        /// Uses the longer of the two parts at 12 per character; for "x + 1" over "y - 2" both have
        /// 5 characters, giving 5 * 12 = 60.
        /// </summary>
        public override double EstimatedWidth => 
            System.Math.Max(Numerator.Length, Denominator.Length) * 12;
            
        /// <summary>
        /// Fixed no matter the text, twice the 30 that operator and text elements report.
        /// </summary>
        public override double EstimatedHeight => 60; // Fraction height

        /// <summary>
        /// Creates a FractionControl from this element
        /// </summary>
        public FractionControl CreateControl(double baseFontSize = 21, double textScaleFactor = 1.0)
        {
            // Passes the stored strings straight through; the default size of 21 matches
            // FractionHelper.DefaultBaseFontSize.
            return new FractionControl(Numerator, Denominator, baseFontSize, textScaleFactor);
        }
    }

    /// <summary>
    /// Represents a mixed number element (whole + fraction)
    /// </summary>
    public class MixedNumberElement : MathElement
    {
        public string Whole { get; }
        public string Numerator { get; }
        public string Denominator { get; }

        public MixedNumberElement(string whole, string numerator, string denominator)
        {
            Whole = whole ?? throw new ArgumentNullException(nameof(whole));
            Numerator = numerator ?? throw new ArgumentNullException(nameof(numerator));
            Denominator = denominator ?? throw new ArgumentNullException(nameof(denominator));
        }

        /// <summary>
        /// Whole part, a space, then the fraction, e.g. "2 1/4".
        /// </summary>
        public override string DisplayText => $"{Whole} {Numerator}/{Denominator}";
        
        /// <summary>
        /// Adds the whole part's length to the longer fraction part and allows nothing for the gap;
        /// for 2 1/4 this is (1 + 1) * 12 = 24.
        /// </summary>
        public override double EstimatedWidth => 
            (Whole.Length + System.Math.Max(Numerator.Length, Denominator.Length)) * 12;
            
        public override double EstimatedHeight => 60; // Fraction height
        
        /// <summary>
        /// Creates a fraction element for the fractional part
        /// </summary>
        public FractionElement FractionPart => new FractionElement(Numerator, Denominator);
    }

    /// <summary>
    /// Represents a mathematical operator (+, -, ×, ÷, =)
    /// </summary>
    public class OperatorElement : MathElement
    {
        public string Operator { get; }

        public OperatorElement(string op)
        {
            Operator = op ?? throw new ArgumentNullException(nameof(op));
        }
        
        /// <summary>
        /// Maps each supported enum value to its symbol, with × and ÷ rather than ASCII characters;
        /// any other value throws ArgumentException.
        /// </summary>
        public OperatorElement(MathOperator op)
        {
            Operator = op switch
            {
                MathOperator.Add => "+",
                MathOperator.Subtract => "-",
                MathOperator.Multiply => "×",
                MathOperator.Divide => "÷",
                MathOperator.Equal => "=",
                _ => throw new ArgumentException($"Unsupported operator: {op}")
            };
        }

        public override string DisplayText => Operator;
        
        /// <summary>
        /// 15 per character, so a single-symbol operator is 15 wide.
        /// </summary>
        public override double EstimatedWidth => Operator.Length * 15;
        
        public override double EstimatedHeight => 30;
    }

    /// <summary>
    /// Represents a text element (variables, numbers, etc.)
    /// </summary>
    public class TextElement : MathElement
    {
        public string Text { get; }

        public TextElement(string text)
        {
            Text = text ?? throw new ArgumentNullException(nameof(text));
        }

        public override string DisplayText => Text;
        
        /// <summary>
        /// Same 12-per-character rate as fractions, so "x" is 12 wide.
        /// </summary>
        public override double EstimatedWidth => Text.Length * 12;
        
        public override double EstimatedHeight => 30;
    }

    /// <summary>
    /// Represents a mathematical expression composed of multiple elements
    /// </summary>
    public class MathExpression
    {
        /// <summary>
        /// Holds the caller's list itself, so later changes to that list change this expression's
        /// text and size.
        /// </summary>
        public List<MathElement> Elements { get; }
        public string? TopText { get; }
        public double BaseFontSize { get; }

        public MathExpression(List<MathElement> elements, string? topText = null, double baseFontSize = 25.0)
        {
            Elements = elements ?? throw new ArgumentNullException(nameof(elements));
            TopText = topText;
            BaseFontSize = baseFontSize;
        }

        /// <summary>
        /// Gets the complete display text for all elements
        /// </summary>
        public string DisplayText
        {
            get
            {
                var parts = new List<string>();
                
                // A non-empty caption becomes its own first line in square brackets; a null or
                // empty caption adds no line.
                if (!string.IsNullOrEmpty(TopText))
                    parts.Add($"[{TopText}]");
                    
                // Elements are separated by single spaces, e.g. the quadratic layout gives
                // "[Quadratic Formula]\nx = -b ± √(b² - 4ac)/2a".
                var elementTexts = Elements.ConvertAll(e => e.DisplayText);
                parts.Add(string.Join(" ", elementTexts));
                
                return string.Join("\n", parts);
            }
        }

        /// <summary>
        /// Gets the estimated total width for this expression
        /// </summary>
        public double EstimatedTotalWidth
        {
            get
            {
                double totalWidth = 0;
                foreach (var element in Elements)
                {
                    // Every element, the last one included, adds 10 for spacing; for 1/3 + 2/3 =
                    // 3/3 that is three fractions at 12, two operators at 15, plus 5 * 10, for 116
                    // in total.
                    totalWidth += element.EstimatedWidth + 10; // 10px spacing
                }
                return totalWidth;
            }
        }

        /// <summary>
        /// Gets the estimated total height for this expression
        /// </summary>
        public double EstimatedTotalHeight
        {
            get
            {
                double maxHeight = 0;
                foreach (var element in Elements)
                {
                    // The height is that of the tallest element, not a sum; an empty list gives 0.
                    maxHeight = System.Math.Max(maxHeight, element.EstimatedHeight);
                }
                
                // Add height for top text if present
                if (!string.IsNullOrEmpty(TopText))
                    maxHeight += 30;
                    
                // With a caption 30 is added on top, so the captioned addition example reports 60
                // + 30 = 90.
                return maxHeight;
            }
        }
    }

    /// <summary>
    /// Factory class for creating math elements
    /// </summary>
    public static class MathElementFactory
    {
        /// <summary>
        /// These wrappers only call the constructors, so they throw the same exceptions on null
        /// strings or an unsupported operator.
        /// </summary>
        public static FractionElement CreateFraction(string numerator, string denominator)
        {
            return new FractionElement(numerator, denominator);
        }

        public static MixedNumberElement CreateMixedNumber(string whole, string numerator, string denominator)
        {
            return new MixedNumberElement(whole, numerator, denominator);
        }

        public static OperatorElement CreateOperator(MathOperator op)
        {
            return new OperatorElement(op);
        }

        public static OperatorElement CreateOperator(string op)
        {
            return new OperatorElement(op);
        }

        public static TextElement CreateText(string text)
        {
            return new TextElement(text);
        }

        public static MathExpression CreateExpression(List<MathElement> elements, string? topText = null, double baseFontSize = 25.0)
        {
            return new MathExpression(elements, topText, baseFontSize);
        }

        /// <summary>
        /// Creates a simple addition equation: (1/3 + 2/3 = 3/3)
        /// </summary>
        public static MathExpression CreateAdditionEquation(string num1, string den1, string num2, string den2, 
                                                           string resultNum, string resultDen, string? topText = null)
        {
            // The order of the list is the reading order: fraction, plus, fraction, equals,
            // result.
            var elements = new List<MathElement>
            {
                CreateFraction(num1, den1),
                CreateOperator(MathOperator.Add),
                CreateFraction(num2, den2),
                CreateOperator(MathOperator.Equal),
                CreateFraction(resultNum, resultDen)
            };
            
            // The base font size is fixed at 25 whatever the caller passes for the parts.
            return CreateExpression(elements, topText, 25.0);
        }

        /// <summary>
        /// Creates a mixed number multiplication: (3 5/8 x 1/2 = 1 11/16)
        /// </summary>
        public static MathExpression CreateMixedNumberMultiplication(string whole1, string num1, string den1,
                                                                   string multiplier,
                                                                   string whole2, string num2, string den2,
                                                                   string? topText = null)
        {
            // The multiplier is a plain TextElement rather than a fraction, so it is 12 per
            // character wide and 30 tall.
            var elements = new List<MathElement>
            {
                CreateMixedNumber(whole1, num1, den1),
                CreateOperator(MathOperator.Multiply),
                CreateText(multiplier),
                CreateOperator(MathOperator.Equal),
                CreateMixedNumber(whole2, num2, den2)
            };
            
            return CreateExpression(elements, topText, 25.0);
        }

        /// <summary>
        /// Creates the quadratic formula layout: x = (-b ± √(b² - 4ac))/2a
        /// </summary>
        public static MathExpression CreateQuadraticFormula(string? topText = null)
        {
            // The whole numerator expression is a single string of 16 characters, so its fraction
            // is 192 wide; with x at 12, "=" at 15 and 30 of spacing, the total width is 249.
            var elements = new List<MathElement>
            {
                CreateText("x"),
                CreateOperator(MathOperator.Equal),
                CreateFraction("-b ± √(b² - 4ac)", "2a")
            };
            
            // A null caption becomes "Quadratic Formula", but an empty string passes through and
            // DisplayText then drops it.
            return CreateExpression(elements, topText ?? "Quadratic Formula", 25.0);
        }
    }
}
