using QuadeLia.Models;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.UI;

namespace QuadeLia.Views;
#nullable enable

/// <summary>
/// Professional syllabus cell view with dynamic responsive layout.
/// All UI elements automatically scale and adapt to control size.
/// </summary>
public sealed partial class SyllabusCellView : UserControl
{
    // Dependency property for binding the SyllabusCellOption model
    public static readonly DependencyProperty SyllabusCellOptionProperty =
        DependencyProperty.Register(
            nameof(SyllabusCellOption),
            typeof(SyllabusCellOption),
            typeof(SyllabusCellView),
            new PropertyMetadata(null));

    private const double MIN_FONT_SIZE_TITLE = 14;
    private const double MAX_FONT_SIZE_TITLE = 24;
    private const double MIN_FONT_SIZE_LESSONS = 11;
    private const double MAX_FONT_SIZE_LESSONS = 18;
    private const double MIN_FONT_SIZE_PROGRESS = 12;
    private const double MAX_FONT_SIZE_PROGRESS = 20;
    private const double MIN_ICON_SIZE = 60;
    private const double MAX_ICON_SIZE = 120;

    public SyllabusCellOption? SyllabusCellOption
    {
        get => (SyllabusCellOption?)GetValue(SyllabusCellOptionProperty);
        set => SetValue(SyllabusCellOptionProperty, value);
    }

    public SyllabusCellView()
    {
        // InitializeComponent must run first so the named elements exist before any size change
        // reaches OnCellSizeChanged.
        this.InitializeComponent();
        
        // Wire up pointer events for visual state management
        this.PointerEntered += OnPointerEntered;
        this.PointerExited += OnPointerExited;
        this.PointerPressed += OnPointerPressed;
        this.PointerReleased += OnPointerReleased;
    }

    /// <summary>
    /// Determines the Visibility of the progress badge based on whether the lesson is completed or in progress.
    /// </summary>
    public Visibility GetProgressVisibility(SyllabusCellOption? option)
    {
        // A null option hides the badge, because the cell may render before the model is bound.
        if (option == null)
            return Visibility.Collapsed;

        // Show badge if the lesson is either completed or in progress
        return (option.IsInProgress || option.IsCompleted) ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Gets the progress text to display based on completion state.
    /// </summary>
    public string GetProgressText(SyllabusCellOption? option)
    {
        if (option == null)
            return "";

        // Completed is checked first, so a topic flagged both completed and in progress shows
        // "Completed".
        if (option.IsCompleted)
            return "Completed";
        if (option.IsInProgress)
            return "In Progress";

        return "";
    }

    /// <summary>
    /// Gets the badge color based on progress state.
    /// </summary>
    public Color GetProgressColor(SyllabusCellOption? option)
    {
        // The badge is collapsed when there is no option or no progress, so this grey is never
        // visible on screen.
        if (option == null)
            return Color.FromArgb(255, 128, 128, 128); // Grey for "not started"

        // The completed check comes first here too, so the badge color always matches the text
        // chosen by GetProgressText.
        if (option.IsCompleted)
            return Color.FromArgb(255, 200, 255, 166); // Greyish Greenish
        if (option.IsInProgress)
            return Color.FromArgb(255, 242, 242, 242); // White-ish

        return Color.FromArgb(255, 128, 128, 128); // Grey for "not started"
    }

    /// <summary>
    /// Gets the dynamic text color for the badge based on state.
    /// Can be used for additional styling if needed.
    /// </summary>
    public SolidColorBrush GetProgressTextBrush(SyllabusCellOption? option)
    {
        if (option == null)
            return new SolidColorBrush(Color.FromArgb(255, 0, 0, 0)); // Dark text default

        if (option.IsCompleted)
            return new SolidColorBrush(Color.FromArgb(255, 0, 0, 0)); // Dark text on completed
        if (option.IsInProgress)
            return new SolidColorBrush(Color.FromArgb(255, 0, 0, 0)); // Dark text on in-progress

        return new SolidColorBrush(Color.FromArgb(255, 0, 0, 0)); // Dark text default
    }

    /// <summary>
    /// Handle pointer entered event to trigger PointerOver visual state.
    /// </summary>
    private void OnPointerEntered(object sender, PointerRoutedEventArgs e)
    {
        // The hover shadow offset of 6 is set by the PointerOver state in the XAML. The name
        // passed here must match that state exactly.
        VisualStateManager.GoToState(this, "PointerOver", true);
    }

    /// <summary>
    /// Handle pointer exited event to return to Normal visual state.
    /// </summary>
    private void OnPointerExited(object sender, PointerRoutedEventArgs e)
    {
        VisualStateManager.GoToState(this, "Normal", true);
    }

    /// <summary>
    /// Handle pointer pressed event to trigger Pressed visual state.
    /// </summary>
    private void OnPointerPressed(object sender, PointerRoutedEventArgs e)
    {
        // A 1-pixel shadow offset, down from the resting 4, makes the card look pushed in.
        VisualStateManager.GoToState(this, "Pressed", true);
    }

    /// <summary>
    /// Handle pointer released event to return to PointerOver visual state.
    /// </summary>
    private void OnPointerReleased(object sender, PointerRoutedEventArgs e)
    {
        // On release the pointer is still over the cell, so the state goes back to the hover
        // shadow offset rather than to Normal.
        VisualStateManager.GoToState(this, "PointerOver", true);
    }

    private void OnCellSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // A zero width comes from a collapsed or not-yet-measured cell, and scaling to it would
        // shrink every element to its smallest size, so the old sizes are kept.
        if (e.NewSize.Width <= 0)
            return;

        // Calculate responsive scale factor based on cell width
        double scaleFactor = Math.Clamp(e.NewSize.Width / 350.0, 0.85, 1.2);

        // Update font sizes based on control width
        TitleText.FontSize = MAX_FONT_SIZE_PROGRESS * scaleFactor;
        // The scale is the width over 350, clamped to 0.85..1.2. A 350-wide cell keeps 14 here, a
        // 200-wide cell is clamped to 0.85 and gets 11.9, and a 500-wide cell is clamped to 1.2
        // and gets 16.8.
        LessonsText.FontSize = MIN_FONT_SIZE_TITLE * scaleFactor;
        ProgressText.FontSize = MIN_FONT_SIZE_TITLE * scaleFactor;

        // Update icon size
        double iconSize = 85.0 * scaleFactor;
        // Width and height are set together so the icon stays square: 85 scales to between 72.25
        // and 102.
        IconViewbox.Width = iconSize;
        IconViewbox.Height = iconSize;

        // Update spacing between elements
        TextStackPanel.Spacing = 8.0 * scaleFactor;

        // Update margins responsively
        ContentGrid.Margin = new Thickness(16.0 * scaleFactor);
    }
}
