/*
 * A user control for one flashcard subject tile. Its bound FlashcardCellOption dependency property
 * supplies the data, and a helper turns the option's lock flag into a visibility.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using QuadeLia.Models;

namespace QuadeLia.Views;

/// <summary>
/// One flashcard subject tile: icon, title, and a lock for free users.
/// </summary>
public sealed partial class FlashcardSelectionCellView : UserControl
{
    public static readonly DependencyProperty FlashcardCellOptionProperty =
        DependencyProperty.Register(
            nameof(FlashcardCellOption),
            typeof(FlashcardCellOption),
            typeof(FlashcardSelectionCellView),
            new PropertyMetadata(null));

    public FlashcardCellOption? FlashcardCellOption
    {
        get => (FlashcardCellOption?)GetValue(FlashcardCellOptionProperty);
        set => SetValue(FlashcardCellOptionProperty, value);
    }

    public FlashcardSelectionCellView()
    {
        this.InitializeComponent();
    }

    public Visibility GetLockVisibility(FlashcardCellOption? option)
    {
        // A null option, or a null or false IsLocked, hides the lock; only true shows it.
        return option?.IsLocked == true ? Visibility.Visible : Visibility.Collapsed;
    }
}
