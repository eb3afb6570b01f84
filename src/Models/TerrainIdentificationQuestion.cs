using System;
using System.Collections.Generic;

namespace QuadeLia.Models
{
    /// <summary>
    /// Model for individual terrain identification questions within a test session
    /// </summary>
    public class TerrainIdentificationQuestion
    {
        /// <summary>
        /// Unique identifier for this question
        /// </summary>
        public Guid QuestionUUID { get; set; } = Guid.NewGuid();

        /// <summary>
        /// The correct terrain type for this image
        /// </summary>
        public string CorrectTerrainType { get; set; } = string.Empty;

        /// <summary>
        /// The user's selected terrain type answer
        /// </summary>
        public string UserAnswer { get; set; } = string.Empty;

        /// <summary>
        /// The filename of the image used for this question
        /// </summary>
        public string ImageFileName { get; set; } = string.Empty;

        /// <summary>
        /// Time in seconds taken to answer this specific question
        /// </summary>
        public double TimeToAnswer { get; set; }

        /// <summary>
        /// Order of this question within the test session
        /// </summary>
        public int QuestionOrder { get; set; }

        /// <summary>
        /// Calculated property: whether UserAnswer matches CorrectTerrainType
        /// </summary>
        public bool IsCorrect => CorrectTerrainType.Equals(UserAnswer, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// List of available terrain types for answer options
        /// </summary>
        public static readonly List<string> AvailableTerrainTypes = new List<string>
        {
            "Urban",
            "Rural",
            "Desert",
            "Forest",
            "Mountain",
            "Coastal",
            "Agricultural",
            "Industrial",
            "Residential",
            "Commercial"
        };
    }
}
