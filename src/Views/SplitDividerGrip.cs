using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

namespace QuadeLia.Views;

/// <summary>
/// The vertical bar between the question and answer panes of the split layout. It only draws the
/// bar and shows a resize cursor; SplitLayoutController handles the dragging.
/// </summary>
public sealed partial class SplitDividerGrip : UserControl
{
    public SplitDividerGrip()
    {
        Width = 12;
        Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
        ProtectedCursor = InputSystemCursor.Create(InputSystemCursorShape.SizeWestEast);
        Content = new Rectangle
        {
            Width = 4,
            RadiusX = 2,
            RadiusY = 2,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Stretch,
            Fill = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 208, 215, 224))
        };
    }
}
