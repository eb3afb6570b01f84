using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuadeLia.Models;
using System.Collections.ObjectModel;
using Windows.UI;

namespace QuadeLia.ViewModels;

/// <summary>
/// ViewModel for the flashcard subject selection screen.
/// Manages available flashcard subject options and selection logic.
/// </summary>
public partial class FlashcardSelectionViewModel : ObservableObject
{
    /// <summary>
    /// Both callbacks may be null; selection then does nothing for the missing one.
    /// </summary>
    private readonly Action<int>? onFlashcardSubjectSelected;
    private readonly Action? onNavigateToFlashcards;
    
    public FlashcardSelectionViewModel(Action<int>? onFlashcardSubjectSelected, Action? onNavigateToFlashcards)
    {
        this.onFlashcardSubjectSelected = onFlashcardSubjectSelected;
        this.onNavigateToFlashcards = onNavigateToFlashcards;
        
        // Cards exist from construction, so the view can bind to FlashcardCellOptions immediately.
        InitializeFlashcardOptions();
    }
    
    private void InitializeFlashcardOptions()
    {
        // Lock state is evaluated at init time; RefreshLockState re-evaluates it.
        var isLocked = !QuadeLia.Services.EntitlementService.Instance.HasFullAccess;
        // Every card gets the same lock flag, read from HasFullAccess at the moment of the call.
        // Order matters: the card's position is the index passed to SelectFlashcardSubject.
        FlashcardCellOptions = new ObservableCollection<FlashcardCellOption>
        {
            new("Math Skills", Color.FromArgb(255, 229, 229, 229), "ms-appx:///Assets/Cell Icons/MathSkillsIcon.png", isLocked),
            new("Reading Comprehension", Color.FromArgb(255, 77, 166, 255), "ms-appx:///Assets/Cell Icons/BookIconWithRectangle.png", isLocked),
            new("Mechanical Comprehension", Color.FromArgb(255, 255, 204, 0), "ms-appx:///Assets/Cell Icons/MechanicalIcon.png", isLocked),
            new("Aviation and Nautical Information", Color.FromArgb(255, 229, 229, 229), "ms-appx:///Assets/Cell Icons/AviationAndNauticalInformationIcon.png", isLocked)
        };
    }
    
    /// <summary>
    /// Rebuilds the cards so their lock state reflects the current entitlement state,
    /// e.g. after a purchase, without requiring an app restart.
    /// </summary>
    public void RefreshLockState()
    {
        // Replaces the whole collection rather than editing items. The generated property setter
        // raises the change notification that rebinds the view.
        InitializeFlashcardOptions();
    }
    
    /// <summary>
    /// Generates SelectFlashcardSubjectCommand. The subject index is reported before navigation so
    /// the target screen can read it when it opens.
    /// </summary>
    [RelayCommand]
    private void SelectFlashcardSubject(int index)
    {
        // Call the parent's callback with the selected subject index
        onFlashcardSubjectSelected?.Invoke(index);
        
        // Navigate to flashcard screen
        onNavigateToFlashcards?.Invoke();
    }
    
    /// <summary>
    /// Set from the constructor through InitializeFlashcardOptions, so it is non-null after
    /// construction.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<FlashcardCellOption> flashcardCellOptions;
}
