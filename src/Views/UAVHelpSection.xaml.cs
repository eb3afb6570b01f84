using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace QuadeLia.Views;

/// <summary>One titled section of the UAV help page: its text and, when set, an image.</summary>
public sealed partial class UAVHelpSection : UserControl
{
    public UAVHelpSection()
    {
        InitializeComponent();
    }

    public string Title
    {
        get => TitleText.Text;
        set => TitleText.Text = value ?? string.Empty;
    }

    /// <summary>Escaped line breaks ("&amp;#x0A;" or a backslash-n) become real ones, as in the
    /// other simulators' help sections.</summary>
    public string SectionContent
    {
        get => ContentText.Text;
        set => ContentText.Text = (value ?? string.Empty).Replace("&#x0A;", "\n").Replace("\\n", "\n");
    }

    /// <summary>The image shown under the text; null hides it.</summary>
    public ImageSource? ImageSource
    {
        get => ContentImage.Source;
        set
        {
            ContentImage.Source = value;
            ContentImage.Visibility = value == null ? Visibility.Collapsed : Visibility.Visible;
        }
    }
}
