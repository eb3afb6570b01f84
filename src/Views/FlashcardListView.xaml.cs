/*
 * Shows the view model's flashcards and switches between the list and an empty-state panel by item
 * count, while button clicks go to view model commands or navigation events. A delete first copies
 * the card into _deletedFlashcard, asks the view model to delete it, then slides in a success
 * banner and starts a five-second timer. A timer tick or an undo click slides the banner back out,
 * and the stored copy is cleared once that animation completes. Undo re-adds the copied card
 * through the view model's add/edit save method. SetViewModel has to be called first; until then
 * the list is unbound and most clicks reach nothing.
 */
using QuadeLia.Models;
using QuadeLia.ViewModels;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;
using System;
using System.Threading.Tasks;

namespace QuadeLia.Views;

public sealed partial class FlashcardListView : UserControl
{
    /// <summary>
    /// Null until SetViewModel runs; handlers either check it or are only reachable after a delete,
    /// which itself needed it.
    /// </summary>
    private ViewModels.FlashcardViewModel? _viewModel;
    /// <summary>
    /// Copy of the most recently deleted card, used by undo. It is cleared when the delete throws,
    /// when the hide animation finishes, or after undo.
    /// </summary>
    private Flashcard? _deletedFlashcard;
    /// <summary>
    /// Created once in the constructor and restarted on each delete, so the banner hides five
    /// seconds after the latest delete.
    /// </summary>
    private Microsoft.UI.Xaml.DispatcherTimer? _bannerAutoHideTimer;
    private const int BANNER_AUTO_HIDE_SECONDS = 5;

    public event Action? NavigateBack;
    public event Action? NavigateToAddEdit;
    public event Action? RequestResetDefaultDeck;

    public FlashcardListView()
    {
        this.InitializeComponent();
        InitializeBannerTimer();
    }

    /// <summary>
    /// ItemsSource is set in code rather than through a binding, so the handler below reassigns it
    /// whenever the view model reports a new value for that property.
    /// </summary>
    public void SetViewModel(ViewModels.FlashcardViewModel viewModel)
    {
        _viewModel = viewModel;
        this.DataContext = _viewModel;
        
        // Bind FlashcardsList to AllFlashcardsForListView
        if (_viewModel != null)
        {
            FlashcardsList.ItemsSource = _viewModel.AllFlashcardsForListView;
            UpdatePanelVisibility();
            
            // Listen for property changes to update bindings
            _viewModel.PropertyChanged += (sender, e) =>
            {
                // Reacts only when the property itself is reported as changed, not when items are
                // added to or removed from the same collection.
                if (e.PropertyName == nameof(ViewModels.FlashcardViewModel.AllFlashcardsForListView))
                {
                    FlashcardsList.ItemsSource = _viewModel.AllFlashcardsForListView;
                    UpdatePanelVisibility();
                }
            };
        }
    }

    private void UpdatePanelVisibility()
    {
        if (_viewModel != null)
        {
            // A count of zero collapses the list and shows the empty panel. For example, deleting
            // the only card leaves a count of 0 after the refresh in DeleteFlashcardAsync.
            bool hasFlashcards = _viewModel.AllFlashcardsForListView.Count > 0;
            FlashcardsList.Visibility = hasFlashcards ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
            EmptyStatePanel.Visibility = hasFlashcards ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;
        }
    }

    public void SetTitle(string title)
    {
        if (TitleText != null)
        {
            TitleText.Text = title;
        }
    }

    /// <summary>
    /// Back runs the view model's reset-presentation command; with no view model the click does
    /// nothing.
    /// </summary>
    private void OnBackButtonClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        _viewModel?.ResetFlashcardPresentationCommand.Execute(null);
    }

    private void OnAddButtonClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        NavigateToAddEdit?.Invoke();
    }

    private void OnResetDeckClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        _viewModel?.ResetDefaultDeckCommand.Execute(null);
    }

    /// <summary>
    /// The button's Tag must hold the row's Flashcard; any other sender or tag is ignored.
    /// </summary>
    private void OnEditButtonClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // Get the flashcard from the button's Tag
        if (sender is Microsoft.UI.Xaml.Controls.Button button)
        {
            if (button.Tag is Flashcard flashcard && _viewModel != null)
            {
                _viewModel.NavigateToEditFlashcard(flashcard);
            }
        }
    }

    /// <summary>
    /// Tag is checked first and the templated row's DataContext is the fallback; without a view
    /// model nothing is deleted.
    /// </summary>
    private async void OnDeleteButtonClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // Get the flashcard from the button's Tag or DataContext
        if (sender is Microsoft.UI.Xaml.Controls.Button button)
        {
            // Check Tag first
            if (button.Tag is Flashcard flashcard)
            {
                if (_viewModel != null)
                {
                    await DeleteFlashcardAsync(flashcard);
                }
            }
            // Also check DataContext as fallback
            else if (button.DataContext is Flashcard flashcardFromContext)
            {
                if (_viewModel != null)
                {
                    await DeleteFlashcardAsync(flashcardFromContext);
                }
            }
        }
    }

    /// <summary>
    /// The copy is made before the view model deletes the card. If the delete throws, the copy is
    /// dropped and no banner appears, because the banner step comes after the delete.
    /// </summary>
    private async Task DeleteFlashcardAsync(Models.Flashcard flashcard)
    {
        try
        {
            // Store deleted flashcard for potential undo
            _deletedFlashcard = new Models.Flashcard
            {
                Id = flashcard.Id,
                Front = flashcard.Front,
                Back = flashcard.Back,
                Subject = flashcard.Subject
            };

            await _viewModel!.DeleteFlashcardAsync(flashcard);
            // The collection may have shrunk without the property-change handler firing, so
            // visibility is refreshed here.
            UpdatePanelVisibility();
            await ShowSuccessBannerAsync();
        }
        catch (Exception)
        {
            _deletedFlashcard = null; // Clear on error
        }
    }

    private void InitializeBannerTimer()
    {
        _bannerAutoHideTimer = new Microsoft.UI.Xaml.DispatcherTimer();
        _bannerAutoHideTimer.Interval = TimeSpan.FromSeconds(BANNER_AUTO_HIDE_SECONDS);
        _bannerAutoHideTimer.Tick += OnBannerAutoHideTimerTick;
    }

    private async Task ShowSuccessBannerAsync()
    {
        // Without the banner or its transform, the method returns without showing anything or
        // starting the timer.
        if (SuccessBanner == null || BannerTransform == null) return;

        try
        {
            // Show banner immediately
            SuccessBanner.Visibility = Microsoft.UI.Xaml.Visibility.Visible;

            // Slide in animation (100 to 0)
            var slideDown = new Microsoft.UI.Xaml.Media.Animation.DoubleAnimation
            {
                From = 100,
                To = 0,
                Duration = new Microsoft.UI.Xaml.Duration(TimeSpan.FromMilliseconds(300)),
                EasingFunction = new Microsoft.UI.Xaml.Media.Animation.CubicEase
                {
                    EasingMode = Microsoft.UI.Xaml.Media.Animation.EasingMode.EaseOut
                }
            };

            // Animates BannerTransform's Y from 100 to 0 over 300 ms, which moves the banner from
            // 100 units below its resting place into position.
            var storyboard = new Microsoft.UI.Xaml.Media.Animation.Storyboard();
            Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTarget(slideDown, BannerTransform);
            Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTargetProperty(slideDown, "Y");
            storyboard.Children.Add(slideDown);
            storyboard.Begin();

            // Start auto-hide timer
            _bannerAutoHideTimer?.Stop();
            _bannerAutoHideTimer?.Start();
        }
        catch (Exception)
        {
            // Handle animation errors silently
        }
    }

    /// <summary>
    /// The timer is stopped first so a pending tick cannot start a second hide while this one runs.
    /// The slide goes from Y 0 to 100 over 250 ms.
    /// </summary>
    private async Task HideSuccessBannerAsync()
    {
        if (SuccessBanner == null || BannerTransform == null) return;

        try
        {
            // Stop the auto-hide timer
            _bannerAutoHideTimer?.Stop();

            // Slide out animation (0 to 100) with ease-in
            var slideUp = new Microsoft.UI.Xaml.Media.Animation.DoubleAnimation
            {
                From = 0,
                To = 100,
                Duration = new Microsoft.UI.Xaml.Duration(TimeSpan.FromMilliseconds(250)),
                EasingFunction = new Microsoft.UI.Xaml.Media.Animation.CubicEase
                {
                    EasingMode = Microsoft.UI.Xaml.Media.Animation.EasingMode.EaseIn
                }
            };

            var storyboard = new Microsoft.UI.Xaml.Media.Animation.Storyboard();
            Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTarget(slideUp, BannerTransform);
            Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTargetProperty(slideUp, "Y");
            storyboard.Children.Add(slideUp);

            // Hide banner after animation completes
            storyboard.Completed += (s, e) =>
            {
                SuccessBanner.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
                _deletedFlashcard = null; // Clear deleted flashcard
            };

            storyboard.Begin();
        }
        catch (Exception)
        {
            // Handle animation errors silently
        }
    }

    /// <summary>
    /// Async void because DispatcherTimer's Tick is an event handler.
    /// </summary>
    private async void OnBannerAutoHideTimerTick(object? sender, object e)
    {
        await HideSuccessBannerAsync();
    }

    /// <summary>
    /// HideSuccessBannerAsync has no await inside, so it returns right after starting the
    /// storyboard. The stored card is therefore still set when the copy below reads it.
    /// </summary>
    private async void OnUndoButtonClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        try
        {
            if (_deletedFlashcard == null) return;

            // Hide banner immediately
            await HideSuccessBannerAsync();

            // Re-add the deleted flashcard (without Id, so it gets a new one)
            var flashcardToRestore = new Models.Flashcard
            {
                Front = _deletedFlashcard.Front,
                Back = _deletedFlashcard.Back,
                Subject = _deletedFlashcard.Subject
            };

            // Only Front and Back go to the save method; the panel is refreshed only when it
            // reports success.
            var success = await _viewModel!.SaveFlashcardFromAddEdit(flashcardToRestore.Front, flashcardToRestore.Back);
            
            if (success)
            {
                UpdatePanelVisibility();
            }

            // Cleared whether or not the save succeeded, so a second undo click returns early.
            _deletedFlashcard = null;
        }
        catch (Exception)
        {
            // Handle error silently
        }
    }

    /// <summary>
    /// Plain assignment replaces any handlers already attached to either event.
    /// </summary>
    public void SetNavigationCallbacks(Action onNavigateBack, Action onNavigateToAddEdit)
    {
        NavigateBack = onNavigateBack;
        NavigateToAddEdit = onNavigateToAddEdit;
    }
}
