using Microsoft.Xna.Framework.Graphics;
using System;
using System.Linq;
using Microsoft.Xna.Framework;

namespace QuadeLia.Views.Tests.PBM.TISimulator.Models
{
    /// <summary>
    /// Represents a terrain identification question with reference map and orientation map
    /// Based on images: Reference Map (left) + Orientation Map (top right) + Question Map (bottom right)
    /// </summary>
    public class TerrainIdentificationQuestion
    {
        /// <summary>
        /// The terrain map name (e.g., "Albinen ASTB-TI.png")
        /// </summary>
        public string TerrainMapName { get; set; }

        /// <summary>
        /// The actual texture for the question map (zoomed, flipped, and rotated)
        /// </summary>
        public Texture2D QuestionMapTexture { get; set; }

        /// <summary>
        /// The four possible directions for the question map
        /// </summary>
        public TIDirection[] PossibleAnswers { get; set; }

        /// <summary>
        /// The correct direction for this question (one of the four possible answers)
        /// </summary>
        public TIDirection CorrectAnswer { get; set; }

        /// <summary>
        /// Position of the question map within the orientation map (in percentage of orientation map dimensions)
        /// </summary>
        public Vector2 OrientationMapPosition { get; set; }

        /// <summary>
        /// Size of the question map slice (1000x1500 from original)
        /// </summary>
        public Vector2 SliceSize { get; set; }

        /// <summary>
        /// Platform-specific flag for iPad layouts
        /// </summary>
        public bool IsForIPads { get; set; } = false;

        public TerrainIdentificationQuestion()
        {
            SliceSize = new Vector2(1000, 1500);
            // The four slots hold the enum's zero value until GenerateRandomAnswers fills them.
            PossibleAnswers = new TIDirection[4];
        }

        /// <summary>
        /// Generate four random directions including the correct answer
        /// </summary>
        public void GenerateRandomAnswers()
        {
            // Wrong answers are drawn from every enum value except the correct one. With fewer
            // than four enum values, the answer array would end up shorter than four.
            var allDirections = Enum.GetValues<TIDirection>().ToList();
            var incorrectDirections = allDirections.Where(d => d != CorrectAnswer).ToList();
            
            // Randomly select 3 incorrect directions
            var random = new Random();
            // Ordering by a random key shuffles the list, and the first three items become the
            // distractors.
            var selectedIncorrect = incorrectDirections.OrderBy(x => random.Next()).Take(3).ToList();
            
            // Combine with correct answer and shuffle
            var allAnswers = selectedIncorrect.Concat(new[] { CorrectAnswer }).ToList();
            // A second shuffle, so the correct answer is not always in the last slot.
            PossibleAnswers = allAnswers.OrderBy(x => random.Next()).ToArray();
        }

        /// <summary>
        /// Get the rotation angle for a given direction (clockwise from North)
        /// </summary>
        public static float GetRotationAngle(TIDirection direction)
        {
            // Map all 12 directions to clockwise angles (0° = North, 90° = East, 180° = South, 270° = West)
            // Rotate clockwise in 30-degree increments (12 directions × 30° = 360°)
            var baseAngle = MathHelper.ToRadians(30); // 30 degrees per direction
            
            // Twelve directions at 30° steps, clockwise from north. Example: SSE = 5 × 30° = 150°,
            // about 2.618 rad. E (π/2) equals 3 steps and W (3π/2) equals 9 steps. Any other value
            // maps to 0, which is north.
            return direction switch
            {
                TIDirection.N => 0,
                TIDirection.NNE => baseAngle * 1,
                TIDirection.ENE => baseAngle * 2,
                TIDirection.E => MathHelper.PiOver2,
                TIDirection.ESE => baseAngle * 4,
                TIDirection.SSE => baseAngle * 5,
                TIDirection.S => MathHelper.Pi,
                TIDirection.SSW => baseAngle * 7,
                TIDirection.WSW => baseAngle * 8,
                TIDirection.W => MathHelper.Pi + MathHelper.PiOver2,
                TIDirection.WNW => baseAngle * 10,
                TIDirection.NNW => baseAngle * 11,
                _ => 0
            };
        }
        
        /// <summary>
        /// Get the rotation angle for a given direction; the context is not used
        /// </summary>
        public static float GetRotationAngleWithDebug(TIDirection direction, string context = "")
        {
            var angle = GetRotationAngle(direction);
            return angle;
        }

        /// <summary>
        /// Get the direction string for display
        /// </summary>
        public static string GetDirectionString(TIDirection direction)
        {
            // Lower-case enum name, e.g. NNE becomes "nne".
            return direction.ToString().ToLower();
        }

        /// <summary>
        /// Get a random direction for answer generation
        /// </summary>
        public static TIDirection GetRandomDirection()
        {
            var directions = Enum.GetValues<TIDirection>();
            // A new Random is created on every call.
            var random = new Random();
            return directions[random.Next(directions.Length)];
        }

        /// <summary>
        /// Get three random directions plus the correct answer, shuffled
        /// </summary>
        public static TIDirection[] GetThreeRandomDirectionsAndCorrectAnswer(TIDirection correctAnswer)
        {
            var allDirections = Enum.GetValues<TIDirection>().ToList();
            var incorrectDirections = allDirections.Where(d => d != correctAnswer).ToList();
            
            // Randomly select 3 incorrect directions
            var random = new Random();
            var selectedIncorrect = incorrectDirections.OrderBy(x => random.Next()).Take(3).ToList();
            
            // Combine with correct answer and shuffle
            var allAnswers = selectedIncorrect.Concat(new[] { correctAnswer }).ToList();
            return allAnswers.OrderBy(x => random.Next()).ToArray();
        }
    }
}
