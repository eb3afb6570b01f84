/*
 * Shows a title and a value as two string dependency properties, so XAML can bind or set them; the
 * Title and Value wrappers only read and write those registered properties.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace QuadeLia.Views.Coaching.PostConsultationBookingView;

public partial class DetailRow : UserControl
{
    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
        nameof(Title),
        typeof(string),
        typeof(DetailRow),
        new PropertyMetadata(""));

    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
        nameof(Value),
        typeof(string),
        typeof(DetailRow),
        new PropertyMetadata(""));

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string Value
    {
        get => (string)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public DetailRow()
    {
        // Loads the control's XAML layout, which is where the two properties are shown.
        InitializeComponent();
    }
}
