using QuadeLia.Extensions.Math;
using System;
using System.Collections.Generic;

namespace QuadeLia.Extensions.Math
{
    /// <summary>
    /// Helper class for creating and managing fraction controls with proper mathematical formatting
    /// </summary>
    public static class FractionHelper
    {
        // Default font size for fraction controls
        public const double DefaultBaseFontSize = 21;
        
        /// <summary>
        /// Gets the current text scale factor from the global font size setting
        /// </summary>
        public static double GlobalTextScaleFactor
        {
            get
            {
                try
                {
                    // Get the General Text size slider value and convert to scale factor
                    // Default is 100%, so we convert to a 0-1 scale factor
                    return App.GeneralTextSizeSliderValue / 100.0;
                }
                catch (Exception)
                {
                    // If reading the slider throws, the factor falls back to 1.0, which means no
                    // scaling.
                    return 1.0; // Safe fallback
                }
            }
        }
        
        /// <summary>
        /// Creates a simple fraction control (LEGACY - use sparingly, prefer markup system)
        /// </summary>
        public static FractionControl CreateFraction(string numerator, string denominator, 
                                                    double baseFontSize = DefaultBaseFontSize)
        {
            try
            {
                return new FractionControl(numerator, denominator, baseFontSize, GlobalTextScaleFactor);
            }
            catch (Exception)
            {
                // The fallback uses a scale of 1.0, so a failure to read the global scale still
                // yields a control.
                return new FractionControl(numerator ?? "?", denominator ?? "?", baseFontSize, 1.0);
            }
        }

        /// <summary>
        /// Creates a math expression preview element for testing or standalone use
        /// NOTE: This is for programmatic control only - lessons should use [math:] markup
        /// </summary>
        public static FractionElement CreateFractionElement(string numerator, string denominator)
        {
            try
            {
                return new FractionElement(numerator, denominator);
            }
            catch (Exception)
            {
                // Question marks stand in for null parts, because the element constructors throw
                // ArgumentNullException on null.
                return new FractionElement(numerator ?? "?", denominator ?? "?");
            }
        }

        /// <summary>
        /// Creates a mixed number math element for testing or standalone use
        /// NOTE: This is for programmatic control only - lessons should use [math:] markup
        /// </summary>
        public static MixedNumberElement CreateMixedNumber(string whole, string numerator, string denominator)
        {
            try
            {
                return new MixedNumberElement(whole, numerator, denominator);
            }
            catch (Exception)
            {
                // A null whole part becomes "0", and a null numerator or denominator becomes "?".
                return new MixedNumberElement(whole ?? "0", numerator ?? "?", denominator ?? "?");
            }
        }

        /// <summary>
        /// Updates an existing fraction control to use the current global text scale factor
        /// </summary>
        public static void UpdateFractionTextSize(FractionControl fractionControl, double? newScaleFactor = null)
        {
            try
            {
                if (fractionControl == null) return;
                
                // An explicit factor takes precedence; otherwise the current global slider value
                // is read.
                double scaleFactor = newScaleFactor ?? GlobalTextScaleFactor;
                fractionControl.UpdateTextScaleFactor(scaleFactor);
            }
            catch (Exception)
            {
                // Silently handle any errors to prevent crashes
            }
        }

        /// <summary>
        /// Updates multiple fraction controls to use the current global text scale factor
        /// </summary>
        public static void UpdateMultipleFractionsTextSize(IEnumerable<FractionControl> fractionControls, double? newScaleFactor = null)
        {
            try
            {
                double scaleFactor = newScaleFactor ?? GlobalTextScaleFactor;
                // updatedCount is counted but never read.
                int updatedCount = 0;
                
                // A null sequence throws inside the try and is swallowed, and null entries are
                // skipped.
                foreach (var control in fractionControls)
                {
                    if (control != null)
                    {
                        control.UpdateTextScaleFactor(scaleFactor);
                        updatedCount++;
                    }
                }
            }
            catch (Exception)
            {
                // Silently handle any errors to prevent crashes
            }
        }

        /// <summary>
        /// Sets the global text scale factor by updating the App's GeneralTextSizeSliderValue
        /// </summary>
        public static void UpdateGlobalTextScaleFactor(double newScaleFactor)
        {
            try
            {
                // Convert scale factor back to percentage and update the slider value
                App.GeneralTextSizeSliderValue = System.Math.Clamp(newScaleFactor, 0.5, 1.5) * 100;
            }
            catch (Exception)
            {
                // Silently handle any errors to prevent crashes
            }
        }

        /// <summary>
        /// Determines if a string represents a valid fraction input.
        /// </summary>
        public static bool ValidateFractionInput(string numerator, string denominator)
        {
            try
            {
                // Only the literal text "0" is rejected as a denominator; "00" or " 0" pass this
                // check.
                return !string.IsNullOrWhiteSpace(numerator) && 
                       !string.IsNullOrWhiteSpace(denominator) && 
                       denominator != "0";
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Safely creates a fraction control with validation.
        /// </summary>
        public static FractionControl? CreateFractionSafe(string numerator, string denominator, 
                                                         double baseFontSize = DefaultBaseFontSize)
        {
            // A null return means the input was rejected.
            if (!ValidateFractionInput(numerator, denominator))
            {
                return null;
            }
            
            return CreateFraction(numerator, denominator, baseFontSize);
        }

        /// <summary>
        /// Common fraction examples for testing and demonstration.
        /// </summary>
        public static class Examples
        {
            /// <summary>
            /// Each read creates a new control.
            /// </summary>
            public static FractionControl SimpleHalf => 
                CreateFraction("1", "2");

            public static FractionControl ThreeQuarters => 
                CreateFraction("3", "4");

            public static FractionControl ComplexFraction => 
                CreateFraction("x+1", "y-2");

            public static MathExpression SimpleAddition => 
                MathElementFactory.CreateAdditionEquation("1", "3", "2", "3", "3", "3", "Adding fractions with same denominator");

            public static MixedNumberElement SimpleMixedNumber => 
                CreateMixedNumber("2", "1", "4");

            public static MathExpression QuadraticFormula => 
                MathElementFactory.CreateQuadraticFormula("The quadratic formula");
        }
    }
}
