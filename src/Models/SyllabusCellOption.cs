/*
 * Display data for one syllabus cell. The lesson counts drive the in-progress and completed flags.
 */
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace QuadeLia.Models
{
    public class SyllabusCellOption
    {
        public string Title { get; set; }
        public SolidColorBrush BackgroundColor { get; set; }
        public string IconImageName { get; set; }
        public int NumberOfTotalLessons { get; set; }
        public int NumberOfLessonsComplete { get; set; }

        // Computed properties
        public bool IsInProgress => NumberOfLessonsComplete > 0 && NumberOfLessonsComplete < NumberOfTotalLessons;
        /// <summary>
        /// Zero of zero lessons counts as completed. If the complete count exceeds the total, the
        /// cell is neither in progress nor completed.
        /// </summary>
        public bool IsCompleted => NumberOfLessonsComplete == NumberOfTotalLessons;

        public SyllabusCellOption(string title, Color backgroundColor, string iconImageName, int numberOfTotalLessons, int numberOfLessonsComplete = 0)
        {
            Title = title;
            BackgroundColor = new SolidColorBrush(backgroundColor);
            IconImageName = iconImageName;
            NumberOfTotalLessons = numberOfTotalLessons;
            NumberOfLessonsComplete = numberOfLessonsComplete;
        }
    }
}
