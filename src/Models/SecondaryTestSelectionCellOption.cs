/*
 * Display data for one cell in the secondary test selection list. Its constructor turns the given
 * color into a brush and fills every property, with optional lock, advisory and inner-frame
 * settings.
 */
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace QuadeLia.Models
{
    public class SecondaryTestSelectionCellOption
    {
        public string Title { get; set; }
        public SolidColorBrush TextColor { get; set; }
        public string BackgroundImageName { get; set; }
        public bool BlackAlphaBackgroundShown { get; set; }
        public bool IsLocked { get; set; }
        public string? AdvisoryText { get; set; }
        public bool ShowsInnerFrame { get; set; }

        /// <summary>
        /// True for a null, empty or whitespace-only image name.
        /// </summary>
        public static bool DrawsOnBlack(string? backgroundImageName) =>
            string.IsNullOrWhiteSpace(backgroundImageName);

        public SecondaryTestSelectionCellOption(
            string title,
            Color textColor,
            string backgroundImageName,
            bool blackAlphaBackgroundShown,
            bool isLocked = false,
            string? advisoryText = null,
            bool showsInnerFrame = false)
        {
            Title = title;
            // A new brush is made for each cell, so changing the color later means replacing
            // TextColor.
            TextColor = new SolidColorBrush(textColor);
            BackgroundImageName = backgroundImageName;
            BlackAlphaBackgroundShown = blackAlphaBackgroundShown;
            IsLocked = isLocked;
            AdvisoryText = advisoryText;
            ShowsInnerFrame = showsInnerFrame;
        }
    }
}
