/*
 * Display data for one flashcard menu cell. The constructor wraps the given Color in a new
 * SolidColorBrush so BackgroundColor can be bound as a brush, and a cell is unlocked unless
 * isLocked is passed.
 */
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace QuadeLia.Models
{
    public class FlashcardCellOption
    {
        public string? Title { get; set; }
        public SolidColorBrush? BackgroundColor { get; set; }
        public string? IconImageName { get; set; }
        public bool IsLocked { get; set; }

        public FlashcardCellOption(string title, Color backgroundColor, string iconImageName, bool isLocked = false)
        {
            Title = title;
            BackgroundColor = new SolidColorBrush(backgroundColor);
            IconImageName = iconImageName;
            IsLocked = isLocked;
        }
    }
}
