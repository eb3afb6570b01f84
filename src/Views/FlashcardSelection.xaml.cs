using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using QuadeLia.Models;
using QuadeLia.Services;
using QuadeLia.ViewModels;

namespace QuadeLia.Views;

/// <summary>
/// The Flashcards tab: one tile per flashcard subject. Locked tiles (free users) route to sign-in
/// or the upgrade message; the others open that subject's deck.
/// </summary>
public sealed partial class FlashcardSelection : UserControl
{
    public FlashcardSelectionViewModel ViewModel { get; private set; }

    public FlashcardSelection()
    {
        this.InitializeComponent();
        EntitlementService.Instance.EntitlementChanged += EntitlementService_EntitlementChanged;
        this.Unloaded += FlashcardSelection_Unloaded;
    }

    private void FlashcardSelection_Unloaded(object sender, RoutedEventArgs e)
    {
        EntitlementService.Instance.EntitlementChanged -= EntitlementService_EntitlementChanged;
    }

    private void EntitlementService_EntitlementChanged()
    {
        // The event may be raised off the UI thread, so the refresh goes through this view's dispatcher.
        if (DispatcherQueue != null)
        {
            DispatcherQueue.TryEnqueue(() => ViewModel?.RefreshLockState());
        }
        else
        {
            ViewModel?.RefreshLockState();
        }
    }

    public void SetViewModel(FlashcardSelectionViewModel viewModel)
    {
        ViewModel = viewModel;
        DataContext = ViewModel;
        Bindings.Update();
    }

    private void OnFlashcardCellClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button button && button.Tag is FlashcardCellOption option)
        {
            var index = ViewModel.FlashcardCellOptions.IndexOf(option);
            if (index < 0)
            {
                return;
            }

            if (option.IsLocked)
            {
                EntitlementService.Instance.RouteLockedContentAttempt();
                return;
            }

            ViewModel.SelectFlashcardSubjectCommand.Execute(index);
        }
    }
}
