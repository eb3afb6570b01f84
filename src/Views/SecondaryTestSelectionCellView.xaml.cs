namespace QuadeLia.Views;

/// <summary>
/// A cell for the secondary test selection view. It renders the option's
/// background image, an optional inner frame, a dim overlay, a lock overlay,
/// the Title in TextColor, and advisory text that is shown only when
/// AdvisoryText is non-empty.
/// </summary>
public sealed partial class SecondaryTestSelectionCellView : Microsoft.UI.Xaml.Controls.UserControl
{
    /// <summary>
    /// The default is null, so every helper below must accept a null option and fall back to
    /// hidden, transparent or zero.
    /// </summary>
    public static readonly Microsoft.UI.Xaml.DependencyProperty PbmCellOptionProperty =
        Microsoft.UI.Xaml.DependencyProperty.Register(
            nameof(PbmCellOption),
            typeof(QuadeLia.Models.SecondaryTestSelectionCellOption),
            typeof(SecondaryTestSelectionCellView),
            new Microsoft.UI.Xaml.PropertyMetadata(null));

    public QuadeLia.Models.SecondaryTestSelectionCellOption? PbmCellOption
    {
        get => (QuadeLia.Models.SecondaryTestSelectionCellOption?)GetValue(PbmCellOptionProperty);
        set => SetValue(PbmCellOptionProperty, value);
    }

    public SecondaryTestSelectionCellView()
    {
        this.InitializeComponent();
    }

    public double GetBlackOverlayOpacity(bool showOverlay)
    {
        // This stacks with LockedOverlay. A locked cell with the backing shown lets 0.6 × 0.7 =
        // 0.42 of the art through, so it is dimmed by 58%.
        return showOverlay ? 0.4 : 0;
    }

    public Microsoft.UI.Xaml.Visibility GetLockVisibility(QuadeLia.Models.SecondaryTestSelectionCellOption? option)
    {
        // The comparison with true makes a null option count as unlocked.
        return option?.IsLocked == true
            ? Microsoft.UI.Xaml.Visibility.Visible
            : Microsoft.UI.Xaml.Visibility.Collapsed;
    }

    public double GetLockedOverlayOpacity(QuadeLia.Models.SecondaryTestSelectionCellOption? option)
    {
        // This is weaker than the 0.4 backing overlay, so the lock glyph reads as the main cue.
        return option?.IsLocked == true ? 0.3 : 0;
    }

    /// <summary>
    /// Wraps the option's BackgroundImageName (used as a URI) in a fresh
    /// Microsoft.UI.Xaml.Media.Imaging.BitmapImage; returns null when the name is blank.
    /// </summary>
    public Microsoft.UI.Xaml.Media.ImageSource? GetBackgroundImageSource(
        QuadeLia.Models.SecondaryTestSelectionCellOption? option)
    {
        string? backgroundImageName = option?.BackgroundImageName;
        // BackgroundImageName must be an absolute URI such as an ms-appx path. A relative or
        // malformed name makes the Uri constructor throw, so only blank names are turned into
        // null.
        return string.IsNullOrWhiteSpace(backgroundImageName)
            ? null
            : new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(backgroundImageName));
    }

    /// <summary>
    /// A solid black CellBorder background for cells whose background image
    /// draws on black; null for every other cell.
    /// </summary>
    public Microsoft.UI.Xaml.Media.Brush? GetCellBackground(QuadeLia.Models.SecondaryTestSelectionCellOption? option)
    {
        if (option == null || !QuadeLia.Models.SecondaryTestSelectionCellOption.DrawsOnBlack(option.BackgroundImageName))
        {
            // A null brush leaves CellBorder transparent, so the translucent ShadowBorder behind
            // it shows through.
            return null;
        }
        return new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Black);
    }

    /// <summary>
    /// InnerFrame is shown only for cell types that report ShowsInnerFrame.
    /// </summary>
    public Microsoft.UI.Xaml.Visibility GetInnerFrameVisibility(QuadeLia.Models.SecondaryTestSelectionCellOption? option)
    {
        return option?.ShowsInnerFrame == true
            ? Microsoft.UI.Xaml.Visibility.Visible
            : Microsoft.UI.Xaml.Visibility.Collapsed;
    }

    public Microsoft.UI.Xaml.Visibility GetAdvisoryVisibility(QuadeLia.Models.SecondaryTestSelectionCellOption? option)
    {
        // Whitespace-only text counts as empty. Collapsed rather than hidden keeps the title
        // centered alone.
        return string.IsNullOrWhiteSpace(option?.AdvisoryText)
            ? Microsoft.UI.Xaml.Visibility.Collapsed
            : Microsoft.UI.Xaml.Visibility.Visible;
    }
}
