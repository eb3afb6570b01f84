using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace QuadeLia.Views;

/// <summary>
/// The question screens' navigation buttons float over the bottom of the answers. This keeps the
/// answers' scroller padded by the panel's height while the panel shows, so the last answer can
/// still be scrolled into view above it.
/// </summary>
public static class FloatingNavigationScrollHelper
{
    public static void Configure(FrameworkElement navigationPanel, ScrollViewer scrollViewer)
    {
        void Update()
        {
            var padding = scrollViewer.Padding;
            var covered = navigationPanel.Visibility == Visibility.Visible
                ? navigationPanel.ActualHeight + navigationPanel.Margin.Top + navigationPanel.Margin.Bottom
                : 0;
            scrollViewer.Padding = new Thickness(padding.Left, padding.Top, padding.Right, covered);
        }

        navigationPanel.SizeChanged += (_, _) => Update();
        navigationPanel.RegisterPropertyChangedCallback(UIElement.VisibilityProperty, (_, _) => Update());
    }
}
