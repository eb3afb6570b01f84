using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace QuadeLia.Views.UserProgress.Cards;

/// <summary>
/// Placeholder card for a dashboard section without results: shows the section's no-data message.
/// </summary>
public sealed partial class NoDataCard : UserControl
{
    public static readonly DependencyProperty MessageProperty =
        DependencyProperty.Register(nameof(Message), typeof(string), typeof(NoDataCard), new PropertyMetadata(string.Empty));

    public string Message
    {
        get => (string)GetValue(MessageProperty);
        set => SetValue(MessageProperty, value);
    }

    public NoDataCard()
    {
        this.InitializeComponent();
    }
}
