using QuadeLia.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using System;
using System.Collections.Generic;

namespace QuadeLia.Extensions.Math
{
    /// <summary>
    /// Examples and usage demonstrations for the fraction markup system
    /// </summary>
    public static class FractionExamples
    {
        /// <summary>
        /// Validates that all examples can be created without errors
        /// </summary>
        /// <returns>True if all examples are valid, false otherwise</returns>
        public static bool ValidateAllExamples()
        {
            try
            {
                // Test markup parsing examples
                var testStrings = new[]
                {
                    MarkupExamples.SimpleFraction,
                    MarkupExamples.MultipleFractions,
                    MarkupExamples.FractionAddition,
                    MarkupExamples.MixedNumberExample,
                    MarkupExamples.CenteredFraction
                };

                foreach (var testString in testStrings)
                {
                    try
                    {
                        // Each markup string is parsed on its own, so a failure on any one makes
                        // the whole check return false at once.
                        var result = MarkupParser.ParseToRichTextBlock(testString);
                        if (result == null) return false;
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                }

                // Test control creation
                try
                {
                    var half = ControlExamples.CreateHalf();
                    var threeQuarters = ControlExamples.CreateThreeQuarters();
                    var complex = ControlExamples.CreateComplexFraction();
                    var addition = ControlExamples.CreateFractionAddition();
                    var quadratic = ControlExamples.CreateQuadraticFormula();
                    
                    // Any null factory result counts as a failure in the same way as a thrown
                    // exception.
                    if (half == null || threeQuarters == null || complex == null || 
                        addition == null || quadratic == null)
                        return false;
                }
                catch (Exception)
                {
                    return false;
                }

                // Only MarkupExamples strings are parsed here; TestQuestions, lesson content and
                // the multiple choice markup are not checked.
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Creates sample lesson content with mathematical fractions for integration into Section 1
        /// </summary>
        public static string CreateSampleLessonContent()
        {
            // Lines are separated by CRLF, and markup such as center tags, double asterisks, and
            // fraction or math brackets is left for the markup parser.
            return "<center>**Math Skills: Working with Fractions**</center>\r\n" +
                "\r\n" +
                "**Basic Fractions:**\r\n" +
                "A fraction like [fraction:1/2] represents one part out of two equal parts.\r\n" +
                "\r\n" +
                "**Adding Fractions:**\r\n" +
                "When fractions have the same denominator, add the numerators:\r\n" +
                "[math:2/5 + 1/5 = 3/5]\r\n" +
                "\r\n" +
                "**Mixed Numbers:**\r\n" +
                "We can combine whole numbers with fractions:\r\n" +
                "[math:2 1/4] means 2 + [fraction:1/4]\r\n" +
                "\r\n" +
                "**Practice Problem:**\r\n" +
                "What is [fraction:3/8] + [fraction:5/8]?\r\n" +
                "\r\n" +
                "A) [fraction:8/16]\r\n" +
                "B) [fraction:8/8] \r\n" +
                "C) [fraction:3/5]\r\n" +
                "D) [fraction:15/64]";
        }

        /// <summary>
        /// Examples of creating fraction controls programmatically.
        /// </summary>
        public static class ControlExamples
        {
            /// <summary>
            /// Creates a simple half fraction.
            /// </summary>
            public static FractionControl CreateHalf()
            {
                // This goes through FractionHelper, so the control picks up the global text scale
                // at creation time.
                return FractionHelper.CreateFraction("1", "2");
            }

            /// <summary>
            /// Creates a three-quarters fraction.
            /// </summary>
            public static FractionControl CreateThreeQuarters()
            {
                return FractionHelper.CreateFraction("3", "4");
            }

            /// <summary>
            /// Creates a complex fraction with variables.
            /// </summary>
            public static FractionControl CreateComplexFraction()
            {
                return FractionHelper.CreateFraction("x + 1", "y - 2");
            }

            /// <summary>
            /// Creates an example of multiple fractions in an equation.
            /// </summary>
            public static MathExpressionControl CreateFractionAddition()
            {
                // The expression 1/3 + 2/3 = 3/3 is shown as written and is not reduced to 1.
                var elements = new List<MathElement>
                {
                    MathElementFactory.CreateFraction("1", "3"),
                    MathElementFactory.CreateOperator(MathOperator.Add),
                    MathElementFactory.CreateFraction("2", "3"),
                    MathElementFactory.CreateOperator(MathOperator.Equal),
                    MathElementFactory.CreateFraction("3", "3")
                };
                
                // The third argument is the expression's base font size of 25, and the last two go
                // to MathExpressionControl.
                return new MathExpressionControl(MathElementFactory.CreateExpression(elements, "Add fractions with same denominator", 25.0), 25, 1);
            }

            /// <summary>
            /// Creates an example of the quadratic formula.
            /// </summary>
            public static MathExpressionControl CreateQuadraticFormula()
            {
                // Examples.QuadraticFormula is a property that builds a new MathExpression on
                // every read.
                return new MathExpressionControl(FractionHelper.Examples.QuadraticFormula, 25, 1);
            }
        }

        /// <summary>
        /// Common test questions that demonstrate fraction usage.
        /// </summary>
        public static class TestQuestions
        {
            /// <summary>
            /// Sample question about fraction operations.
            /// </summary>
            public static readonly string FractionBasicsQuestion = 
                "What is the result of adding [fraction:1/4] and [fraction:3/4]?";

            /// <summary>
            /// Sample answer options with fractions.
            /// </summary>
            public static readonly List<string> FractionBasicsAnswers = new()
            {
                "[fraction:4/8]",
                "[fraction:1/1]",
                "[fraction:4/4]",
                "[fraction:2/4]"
            };

            /// <summary>
            /// Sample question about mixed numbers.
            /// </summary>
            public static readonly string ComplexFractionQuestion = 
                "Solve the following equation:\r\n" +
                "[math:2 1/3 + 1 2/3 = ?]";

            /// <summary>
            /// Sample answer options with fractions.
            /// </summary>
            public static readonly List<string> ComplexFractionAnswers = new()
            {
                "[math:3 3/3]",
                "[math:4]",
                "[math:3 1/3]",
                "[math:4 1/3]"
            };

            /// <summary>
            /// Sample question about quadratic formula usage.
            /// </summary>
            public static readonly string QuadraticFormulaQuestion = 
                "Using the quadratic formula [math:x = (-b ± √(b² - 4ac))/2a], \r\n" +
                "solve for x when a = 1, b = -5, c = 6.";

            /// <summary>
            /// Sample answer options for quadratic formula.
            /// </summary>
            public static readonly List<string> QuadraticFormulaAnswers = new()
            {
                "x = 2 or x = 3",
                "x = 1 or x = 6",
                "x = -2 or x = -3",
                "x = 5 or x = -6"
            };
        }

        /// <summary>
        /// Examples of markup strings that can be parsed into rich text.
        /// </summary>
        public static class MarkupExamples
        {
            /// <summary>
            /// Simple fraction markup example.
            /// </summary>
            public const string SimpleFraction = "The result is [fraction:1/2].";

            /// <summary>
            /// Multiple fractions in one line.
            /// </summary>
            public const string MultipleFractions = "Convert [fraction:3/4] and [fraction:2/3] to decimals.";

            /// <summary>
            /// Mathematical expression with a fraction.
            /// </summary>
            public const string FractionAddition = "**Fraction Addition:** [math:1/4 + 3/4 = 4/4]";

            /// <summary>
            /// Mixed number operation.
            /// </summary>
            public const string MixedNumberExample = "The mixed number is [math:2 1/3 × 3 = 7].";

            /// <summary>
            /// Variable expression with fractions.
            /// </summary>
            public const string QuadraticFormula = "**Quadratic Formula:** [math:x = (-b ± √(b² - 4ac))/2a]";

            /// <summary>
            /// Centered fraction for emphasis.
            /// </summary>
            public const string CenteredFraction = "<center>Calculate the value of [fraction:5/8]</center>";

            /// <summary>
            /// Multiple choice question with fractions.
            /// </summary>
            public const string MultipleChoiceWithFractions = "**Which fraction is larger?**\r\n" +
                "\r\n" +
                "A) [fraction:3/8]\r\n" +
                "B) [fraction:5/12]\r\n" +
                "C) [fraction:7/16]\r\n" +
                "D) [fraction:1/2]";

            /// <summary>
            /// Complex lesson content example.
            /// </summary>
            public const string LessonContentExample = "<center>**Understanding Fractions**</center>\r\n" +
                "\r\n" +
                "A fraction represents a part of a whole. For example:\r\n" +
                "\r\n" +
                "• [fraction:1/2] means one part out of two equal parts\r\n" +
                "• [fraction:3/4] means three parts out of four equal parts\r\n" +
                "\r\n" +
                "**Addition Example:**\r\n" +
                "[math:1/4 + 2/4 = 3/4]\r\n" +
                "\r\n" +
                "**Mixed Numbers:**\r\n" +
                "Sometimes we combine whole numbers with fractions: [math:2 1/3]";
        }
    }
}
