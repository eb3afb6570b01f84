namespace QuadeLia.Views;

/// <summary>
/// A cell of the subject test selection: the option's background colour, icon and title, with a
/// lock glyph while the test is locked.
/// </summary>
public sealed partial class TestSelectionCellView : Microsoft.UI.Xaml.Controls.UserControl
{
    public static readonly Microsoft.UI.Xaml.DependencyProperty TestCellOptionProperty =
        Microsoft.UI.Xaml.DependencyProperty.Register(
            nameof(TestCellOption),
            typeof(QuadeLia.Models.TestCellOption),
            typeof(TestSelectionCellView),
            new Microsoft.UI.Xaml.PropertyMetadata(null));

    public QuadeLia.Models.TestCellOption? TestCellOption
    {
        get => (QuadeLia.Models.TestCellOption?)GetValue(TestCellOptionProperty);
        set => SetValue(TestCellOptionProperty, value);
    }

    public TestSelectionCellView()
    {
        this.InitializeComponent();
    }

    /// <summary>
    /// The icon name is an ms-appx URI; a blank name shows no icon.
    /// </summary>
    public Microsoft.UI.Xaml.Media.ImageSource? GetIconSource(QuadeLia.Models.TestCellOption? option)
    {
        return string.IsNullOrWhiteSpace(option?.IconImageName)
            ? null
            : new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(option.IconImageName));
    }

    public Microsoft.UI.Xaml.Visibility GetLockVisibility(QuadeLia.Models.TestCellOption? option)
    {
        return option?.IsLocked == true
            ? Microsoft.UI.Xaml.Visibility.Visible
            : Microsoft.UI.Xaml.Visibility.Collapsed;
    }
}
