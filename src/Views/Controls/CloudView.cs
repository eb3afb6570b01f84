using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

namespace QuadeLia.Views.Controls;

/// <summary>
/// One cloud of the completion backgrounds, drawn from ellipses: CloudSize is its width,
/// CloudType its shape and colour, and CloudLayer (0 front to 2 back) fades it.
/// </summary>
public sealed partial class CloudView : UserControl
{
    /// <summary>
    /// The order matches the animation's CloudType, which is cast to this.
    /// </summary>
    public enum CloudVisualType { Cumulus, Story, Cirrus, Thunder }

    public static readonly DependencyProperty CloudTypeProperty =
        DependencyProperty.Register(nameof(CloudType), typeof(CloudVisualType), typeof(CloudView),
            new PropertyMetadata(CloudVisualType.Cumulus, OnCloudPropertyChanged));

    public static readonly DependencyProperty CloudSizeProperty =
        DependencyProperty.Register(nameof(CloudSize), typeof(double), typeof(CloudView),
            new PropertyMetadata(100.0, OnCloudPropertyChanged));

    public static readonly DependencyProperty CloudLayerProperty =
        DependencyProperty.Register(nameof(CloudLayer), typeof(int), typeof(CloudView),
            new PropertyMetadata(0, OnCloudPropertyChanged));

    public CloudVisualType CloudType
    {
        get => (CloudVisualType)GetValue(CloudTypeProperty);
        set => SetValue(CloudTypeProperty, value);
    }

    public double CloudSize
    {
        get => (double)GetValue(CloudSizeProperty);
        set => SetValue(CloudSizeProperty, value);
    }

    public int CloudLayer
    {
        get => (int)GetValue(CloudLayerProperty);
        set => SetValue(CloudLayerProperty, value);
    }

    public CloudView()
    {
        IsHitTestVisible = false;
        UpdateCloud();
    }

    private static void OnCloudPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((CloudView)d).UpdateCloud();
    }

    private void UpdateCloud()
    {
        var width = Math.Max(1, CloudSize);
        // Cirrus clouds are thin streaks; the others are puffs about half as high as wide.
        var height = CloudType == CloudVisualType.Cirrus ? width * 0.25 : width * 0.55;
        var fill = new SolidColorBrush(CloudType == CloudVisualType.Thunder
            ? Windows.UI.Color.FromArgb(255, 120, 124, 135)
            : Colors.White);

        var canvas = new Canvas { Width = width, Height = height };
        // Three overlapping puffs on a flat base.
        AddEllipse(canvas, fill, 0, height * 0.35, width * 0.45, height * 0.65);
        AddEllipse(canvas, fill, width * 0.25, 0, width * 0.5, height * 0.9);
        AddEllipse(canvas, fill, width * 0.55, height * 0.3, width * 0.45, height * 0.7);

        Width = width;
        Height = height;
        Opacity = 1.0 - 0.2 * Math.Clamp(CloudLayer, 0, 2);
        Content = canvas;
    }

    private static void AddEllipse(Canvas canvas, Brush fill, double left, double top, double width, double height)
    {
        var ellipse = new Ellipse { Width = width, Height = height, Fill = fill };
        Canvas.SetLeft(ellipse, left);
        Canvas.SetTop(ellipse, top);
        canvas.Children.Add(ellipse);
    }
}
