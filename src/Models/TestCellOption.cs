/*
 * Holds the data for one test cell: title, background brush, icon name and lock flag, all set in
 * the constructor.
 */
using Microsoft.UI.Xaml.Media;
using System;

namespace QuadeLia.Models
{
    public class TestCellOption
    {
        public string Title { get; set; }
        public SolidColorBrush BackgroundColor { get; set; }
        public string IconImageName { get; set; }
        public bool IsLocked { get; set; }

        public TestCellOption(string title, Windows.UI.Color backgroundColor, string iconImageName, bool isLocked = false)
        {
            this.Title = title;
            // The brush is made once here, so changing the color later means assigning a new
            // brush.
            this.BackgroundColor = new SolidColorBrush(backgroundColor); // Convert to brush here!
            this.IconImageName = iconImageName;
            this.IsLocked = isLocked;
        }
    }
}
