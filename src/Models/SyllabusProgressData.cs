using System;
using System.Collections.Generic;
using System.Linq;

namespace QuadeLia.Models
{
    /// <summary>
    /// Historical per-section progress snapshot for one syllabus section.
    /// <para>
    /// This model stores a user's progress within a specific study section such as Overview,
    /// Math Skills, Reading Comprehension, or Interview. It is designed for historical tracking
    /// and Firestore serialization and should represent the progress state recorded for that module.
    /// </para>
    /// </summary>
    public class SyllabusProgressData
    {
        /// <summary>
        /// Stable identifier for this section's progress row. Used for Firestore updates and history.
        /// </summary>
        public Guid SectionUUID { get; set; } = Guid.NewGuid();
        
        /// <summary>
        /// Study section name, such as Overview, Math Skills, or Interview.
        /// </summary>
        public string Title { get; set; } = string.Empty;
        
        /// <summary>
        /// Short summary of what the section teaches.
        /// </summary>
        public string Description { get; set; } = string.Empty;
        
        /// <summary>
        /// Hex color string used by the syllabus UI. Example: "#FF5733" or "#E5E5E5".
        /// </summary>
        public string BackgroundColorHex { get; set; } = "#E5E5E5";
        
        /// <summary>
        /// Icon asset name used by the syllabus UI, such as "MathSkillsIcon" or "InterviewIcon".
        /// </summary>
        public string IconImageName { get; set; } = string.Empty;
        
        /// <summary>
        /// Total number of lessons available in this section.
        /// </summary>
        public int NumberOfTotalLessons { get; set; }
        
        /// <summary>
        /// Number of lessons the user has marked complete in this section.
        /// </summary>
        public int NumberOfLessonsComplete { get; set; }
        
        /// <summary>
        /// When the user first started this section. Use to track engagement timeline.
        /// </summary>
        public DateTime? DateStarted { get; set; }
        
        /// <summary>
        /// Date of the most recent activity in this section. Helps generate "recently studied" reports.
        /// </summary>
        public DateTime? LastActivityDate { get; set; }
        
        /// <summary>
        /// Date when the user completed all lessons in this section. null if not yet complete.
        /// </summary>
        public DateTime? DateCompleted { get; set; }
        
        /// <summary>
        /// Detailed information about each lesson within this section. Provides granular history.
        /// </summary>
        public List<SyllabusLesson> Lessons { get; set; } = new();
        
        /// <summary>
        /// Completion percentage in the range 0.0 to 1.0. Pre-calculated for quick Firestore queries.
        /// </summary>
        public double Progress => NumberOfTotalLessons == 0 ? 0 : (double)NumberOfLessonsComplete / NumberOfTotalLessons;
        
        /// <summary>
        /// Formatted progress percentage string. For example, "75%".
        /// </summary>
        public string FormattedProgress => $"{Progress * 100:F0}%";
        
        /// <summary>
        /// True when all lessons in this section have been marked complete.
        /// </summary>
        public bool IsCompleted => NumberOfLessonsComplete >= NumberOfTotalLessons;
        
        /// <summary>
        /// True when the user has started or completed work in this section.
        /// </summary>
        public bool IsStarted => NumberOfLessonsComplete > 0 || DateStarted.HasValue;
        
        /// <summary>
        /// Number of lessons still remaining in this section.
        /// </summary>
        public int LessonsRemaining => Math.Max(0, NumberOfTotalLessons - NumberOfLessonsComplete);
        
        /// <summary>
        /// Lesson count text for syllabus presentation.
        /// </summary>
        public string ProgressText => $"{NumberOfTotalLessons} Total Lessons";
        
        /// <summary>
        /// Plain-language section status for admin analytics.
        /// </summary>
        public string Status
        {
            // IsCompleted is checked first and uses >=, so a section with zero total lessons
            // reports "Completed" even though Progress is 0 and ProgressColorHex is gray.
            get
            {
                if (IsCompleted) return "Completed";
                if (IsStarted) return "In Progress";
                return "Not Started";
            }
        }
        
        /// <summary>
        /// Presentation color for section progress.
        /// </summary>
        public string ProgressColorHex => Progress switch
        {
            1.0 => "#4CAF50", // Green for completed
            > 0 => "#2196F3", // Blue for in progress
            _ => "#9E9E9E" // Gray for not started
        };
    }

    /// <summary>
    /// Historical per-lesson progress snapshot for one lesson inside a syllabus section.
    /// <para>
    /// This model provides granular tracking of individual lesson performance and time spent,
    /// enabling detailed progress analytics and personalized learning recommendations.
    /// </para>
    /// </summary>
    public class SyllabusLesson
    {
        /// <summary>
        /// Stable identifier for this lesson instance.
        /// </summary>
        public Guid LessonUUID { get; set; } = Guid.NewGuid();
        
        /// <summary>
        /// Lesson number within the section (1-based numbering).
        /// </summary>
        public int LessonNumber { get; set; }
        
        /// <summary>
        /// Lesson title or name.
        /// </summary>
        public string Title { get; set; } = string.Empty;
        
        /// <summary>
        /// Whether this lesson has been completed by the user.
        /// </summary>
        public bool IsCompleted { get; set; }
        
        /// <summary>
        /// Time spent on this lesson, in minutes.
        /// </summary>
        public double TimeStudied { get; set; }
        
        /// <summary>
        /// Score achieved in lesson review/quiz (0.0 to 100.0). null if no review taken.
        /// </summary>
        public double? ReviewScore { get; set; }
        
        /// <summary>
        /// When the user first accessed this lesson.
        /// </summary>
        public DateTime? DateStarted { get; set; }
        
        /// <summary>
        /// When the user completed this lesson. null if not completed.
        /// </summary>
        public DateTime? DateCompleted { get; set; }
        
        /// <summary>
        /// Most recent date the user accessed this lesson.
        /// </summary>
        public DateTime? LastAccessed { get; set; }
        
        /// <summary>
        /// Time studied formatted for presentation, such as "45m" or "1h 15m".
        /// </summary>
        public string FormattedTimeStudied
        {
            get
            {
                // Both parts are truncated toward zero and seconds are dropped. For example, 75.9
                // minutes gives "1h 15m" and 59.9 minutes gives "59m".
                int hours = (int)(TimeStudied / 60);
                int minutes = (int)(TimeStudied % 60);
                return hours > 0 ? $"{hours}h {minutes}m" : $"{minutes}m";
            }
        }
        
        /// <summary>
        /// Review score formatted for presentation, such as "85%" or "No Review".
        /// </summary>
        public string FormattedReviewScore => ReviewScore.HasValue ? $"{ReviewScore:F0}%" : "No Review";
        
        /// <summary>
        /// Plain-language lesson status.
        /// </summary>
        public string Status
        {
            get
            {
                if (IsCompleted) return "Completed";
                if (DateStarted.HasValue) return "In Progress";
                return "Not Started";
            }
        }
        
        /// <summary>
        /// True when the lesson has a review score at or above 80%.
        /// </summary>
        public bool PassedReview => ReviewScore.HasValue && ReviewScore >= 80.0;
    }

    /// <summary>
    /// Static factory helpers for preparing sample or initial syllabus progress data.
    /// </summary>
    public static class SyllabusProgressDataGenerator
    {
        /// <summary>
        /// Creates a default syllabus progress payload used when a user has no saved history.
        /// </summary>
        public static List<SyllabusProgressData> GenerateDefaultSyllabusData()
        {
            // Every call returns fresh rows with new GUIDs. Each section starts with no
            // completed lessons and no start or activity dates, so a user with no saved
            // history begins at zero progress.
            return new List<SyllabusProgressData>
            {
                new SyllabusProgressData
                {
                    Title = "Overview",
                    Description = "Introduction to ASTB and general test strategies",
                    BackgroundColorHex = "#E5E5E5",
                    IconImageName = "OverviewIcon",
                    NumberOfTotalLessons = 3,
                    NumberOfLessonsComplete = 0,
                    DateStarted = null,
                    LastActivityDate = null
                },
                new SyllabusProgressData
                {
                    Title = "Math Skills",
                    Description = "Mathematical concepts and problem-solving techniques",
                    BackgroundColorHex = "#4DA6FF",
                    IconImageName = "MathSkillsIcon",
                    NumberOfTotalLessons = 8,
                    NumberOfLessonsComplete = 0,
                    DateStarted = null,
                    LastActivityDate = null
                },
                new SyllabusProgressData
                {
                    Title = "Reading Comprehension",
                    Description = "Reading strategies and comprehension skills",
                    BackgroundColorHex = "#FFCC00",
                    IconImageName = "ReadingIcon",
                    NumberOfTotalLessons = 6,
                    NumberOfLessonsComplete = 0,
                    DateStarted = null,
                    LastActivityDate = null
                },
                new SyllabusProgressData
                {
                    Title = "Mechanical Comprehension",
                    Description = "Mechanical principles and engineering concepts",
                    BackgroundColorHex = "#E5E5E5",
                    IconImageName = "MechanicalIcon",
                    NumberOfTotalLessons = 10,
                    NumberOfLessonsComplete = 0,
                    DateStarted = null,
                    LastActivityDate = null
                },
                new SyllabusProgressData
                {
                    Title = "Aviation and Nautical Information",
                    Description = "Aviation history, nautical terms, and military knowledge",
                    BackgroundColorHex = "#4DA6FF",
                    IconImageName = "Aviation&NauticalIcon",
                    NumberOfTotalLessons = 12,
                    NumberOfLessonsComplete = 0,
                    DateStarted = null,
                    LastActivityDate = null
                },
                new SyllabusProgressData
                {
                    Title = "Naval Aviation Trait Facet Inventory",
                    Description = "Personality assessment and trait evaluation",
                    BackgroundColorHex = "#FFCC00",
                    IconImageName = "InterviewIcon",
                    NumberOfTotalLessons = 4,
                    NumberOfLessonsComplete = 0,
                    DateStarted = null,
                    LastActivityDate = null
                },
                new SyllabusProgressData
                {
                    Title = "Performance Based Measures Battery",
                    Description = "Simulator-based tests and performance evaluation",
                    BackgroundColorHex = "#E5E5E5",
                    IconImageName = "JoystickIcon",
                    NumberOfTotalLessons = 5,
                    NumberOfLessonsComplete = 0,
                    DateStarted = null,
                    LastActivityDate = null
                },
                new SyllabusProgressData
                {
                    Title = "Biographical Inventory with Response Validation",
                    Description = "Personal background and response validation assessment",
                    BackgroundColorHex = "#4DA6FF",
                    IconImageName = "Resume Icon",
                    NumberOfTotalLessons = 7,
                    NumberOfLessonsComplete = 0,
                    DateStarted = null,
                    LastActivityDate = null
                }
            };
        }
    }
}
