/*
 * Runs a flashcard study screen: it loads a subject's cards through DatabaseService, copies them
 * into a shuffled working deck and steps through that deck with the Again and GotIt commands.
 * Adding, editing and deleting cards write to the database first and then reload the subject,
 * which reshuffles the deck. SelectedFlashcardIndex has to be set through
 * SetSelectedFlashcardSubject before LoadFlashcardsAsync will load anything. The text size comes
 * from a slider clamped to 50–150, which gives a scale of 0.5–1.5, and is kept through App
 * settings. A 10-second DispatcherTimer hides the slider again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Xaml;
using QuadeLia.Models;
using QuadeLia.Services;
using SQLite;

namespace QuadeLia.ViewModels;

public partial class FlashcardViewModel : ObservableObject
{
    /// <summary>
    /// Only LogCurrentTextSizeSettings reads this key; saving and loading go through
    /// App.FlashcardTextSizeSliderValue instead.
    /// </summary>
    private const string FLASHCARD_TEXT_SIZE_STORAGE_KEY = "EvveRa_Flashcard_TextSizeSlider_Value_v1";

    /// <summary>
    /// NavigateBack calls this after clearing state; the null-conditional call lets a missing
    /// callback pass.
    /// </summary>
    private readonly Action? onNavigateBack;
    private readonly Action? onNavigateToAddEdit;
    private readonly DatabaseService databaseService;
    /// <summary>
    /// Created in the constructor; its tick hides the text size slider.
    /// </summary>
    private DispatcherTimer? textSliderHideTimer;
    /// <summary>
    /// True while a stored size is applied, so OnSliderValueChanged does not save the value it is
    /// loading.
    /// </summary>
    private bool isLoadingTextSizeSettings = false;

    [ObservableProperty]
    private int? selectedFlashcardIndex;

    [ObservableProperty]
    private List<Flashcard> allFlashcardsForListView = new List<Flashcard>();

    [ObservableProperty]
    private string navBarText = "Flashcards";

    [ObservableProperty]
    private string currentFlashcardFront = "No Flashcard Found";

    [ObservableProperty]
    private string currentFlashcardBack = "No Flashcard Found";

    [ObservableProperty]
    private int currentFlashcardIndex = 0;

    [ObservableProperty]
    private bool isAnswerShown = false;

    [ObservableProperty]
    private bool isButtonRowShown = false;

    [ObservableProperty]
    private bool isResetButtonShown = false;

    [ObservableProperty]
    private bool isTextSizeSliderShown = false;

    [ObservableProperty]
    private double sliderValue;

    [ObservableProperty]
    private double textScaleFactor = 1.0;

    [ObservableProperty]
    private bool hasFlashcards = false;

    [ObservableProperty]
    private bool isFlashcardDeckEmpty = false;

    [ObservableProperty]
    private bool isFlashcardListViewPresented = false;

    [ObservableProperty]
    private bool isFlashcardAddEditViewPresented = false;

    [ObservableProperty]
    private Flashcard? flashcardToEdit = null;

    /// <summary>
    /// Front, back and subject as they were when editing began; they are used to find the row when
    /// the edited object has no usable Id.
    /// </summary>
    private string? editOriginalFront;
    private string? editOriginalBack;
    private string? editOriginalSubject;

    /// <summary>
    /// Unshuffled source for the study deck; each reset copies it again.
    /// </summary>
    private List<FlashcardItem> allFlashcards;
    private List<FlashcardItem> shuffledFlashcards;

    /// <summary>
    /// Counts the cards left in the working deck, so it falls as GotIt removes cards.
    /// </summary>
    public int TotalFlashcards => shuffledFlashcards?.Count ?? 0;

    public FlashcardViewModel(
        Action onNavigateBack,
        Action onNavigateToAddEdit,
        DatabaseService databaseService)
    {
        // The constructor loads the saved text size with the guard flag set, so building the view
        // model saves nothing.
        this.onNavigateBack = onNavigateBack;
        this.onNavigateToAddEdit = onNavigateToAddEdit;
        this.databaseService = databaseService;

        this.allFlashcards = new List<FlashcardItem>();
        this.shuffledFlashcards = new List<FlashcardItem>();

        InitializeTextSliderTimer();
        LoadTextSizeFromAppSettings();
    }

    /// <summary>
    /// Only sets the subject and title; the caller still has to call LoadFlashcardsAsync.
    /// </summary>
    public void SetSelectedFlashcardSubject(int? index)
    {
        SelectedFlashcardIndex = index;
        UpdateNavigationBarText();
    }

    private void UpdateNavigationBarText()
    {
        // These titles differ from the subject strings in GetSubjectNameByIndex; for example index
        // 3 shows "Aviation & Nautical Flashcards", and null or any other number shows
        // "Flashcards".
        NavBarText = SelectedFlashcardIndex switch
        {
            0 => "Math Flashcards",
            1 => "Reading Flashcards",
            2 => "Mechanical Flashcards",
            3 => "Aviation & Nautical Flashcards",
            _ => "Flashcards"
        };
    }

    /// <summary>
    /// Does nothing without a subject; if the load fails, the deck is emptied but the list view
    /// keeps its old rows.
    /// </summary>
    public async Task LoadFlashcardsAsync()
    {
        if (!SelectedFlashcardIndex.HasValue)
            return;

        try
        {
            var flashcards = await databaseService.GetFlashcardsBySubjectIndexAsync(SelectedFlashcardIndex.Value);
            AllFlashcardsForListView = flashcards;

            // The study deck keeps only front and back text; Id and subject stay on the list view
            // rows.
            allFlashcards = flashcards.Select(f => new FlashcardItem(f.Front, f.Back)).ToList();
            ResetFlashcardDeck();
        }
        catch (Exception)
        {
            allFlashcards = new List<FlashcardItem>();
            ResetFlashcardDeck();
        }
    }

    /// <summary>
    /// Looks cards up by subject name rather than index; a failure is swallowed and leaves the deck
    /// and list as they were.
    /// </summary>
    private async Task ReloadFlashcardsForSubjectAsync(string subject)
    {
        try
        {
            var flashcards = await databaseService.GetFlashcardsBySubjectAsync(subject);
            AllFlashcardsForListView = flashcards;

            allFlashcards = flashcards.Select(f => new FlashcardItem(f.Front, f.Back)).ToList();
            ResetFlashcardDeck();
        }
        catch (Exception)
        {
        }
    }

    private void ResetFlashcardDeck()
    {
        // The shuffle and GotIt work on a copy, so allFlashcards stays whole for the next reset.
        shuffledFlashcards = new List<FlashcardItem>(allFlashcards);

        var random = new Random();
        // Fisher–Yates shuffle: slot i swaps with a random slot in [i, Count), since Next excludes
        // its upper bound. With 3 cards, slot 0 draws from 0–2 and slot 1 from 1–2; a slot may
        // swap with itself.
        for (int i = 0; i < shuffledFlashcards.Count; i++)
        {
            int randomIndex = random.Next(i, shuffledFlashcards.Count);
            (shuffledFlashcards[i], shuffledFlashcards[randomIndex]) =
                (shuffledFlashcards[randomIndex], shuffledFlashcards[i]);
        }

        CurrentFlashcardIndex = 0;
        // HasFlashcards tells whether the subject has any cards at all, while IsFlashcardDeckEmpty
        // tracks the working deck; GotIt can empty the deck while HasFlashcards stays true.
        HasFlashcards = allFlashcards.Count > 0;
        IsFlashcardDeckEmpty = shuffledFlashcards.Count == 0;
        IsResetButtonShown = false;
        IsButtonRowShown = false;
        UpdateCurrentFlashcard();
    }

    private void UpdateCurrentFlashcard()
    {
        // An empty deck or an index past the end shows the placeholder text instead of throwing.
        if (shuffledFlashcards.Count > 0 && CurrentFlashcardIndex < shuffledFlashcards.Count)
        {
            var flashcard = shuffledFlashcards[CurrentFlashcardIndex];
            CurrentFlashcardFront = flashcard.Front;
            CurrentFlashcardBack = flashcard.Back;
        }
        else
        {
            CurrentFlashcardFront = "No Flashcard Found";
            CurrentFlashcardBack = "No Flashcard Found";
        }
        
        // Every card change hides the answer and the rating buttons, so each card opens front side
        // only.
        IsAnswerShown = false;
        IsButtonRowShown = false;
    }

    /// <summary>
    /// Shows the back of the card and the Again/GotIt buttons together.
    /// </summary>
    public void ShowAnswer()
    {
        IsAnswerShown = true;
        IsButtonRowShown = true;
    }

    [RelayCommand]
    private void Again()
    {
        if (shuffledFlashcards.Count > 0)
        {
            // The card stays in the deck and the index wraps around; with 5 cards, index 4 moves
            // to 0.
            CurrentFlashcardIndex = (CurrentFlashcardIndex + 1) % shuffledFlashcards.Count;
            UpdateCurrentFlashcard();
        }
    }

    [RelayCommand]
    private void GotIt()
    {
        if (shuffledFlashcards.Count == 0 || CurrentFlashcardIndex >= shuffledFlashcards.Count)
            return;

        var removedCard = shuffledFlashcards[CurrentFlashcardIndex];
        // Removing the card moves the next one into the same index, so the index is not advanced.
        // With 4 cards at index 1, the old card 2 is now shown at index 1.
        shuffledFlashcards.RemoveAt(CurrentFlashcardIndex);

        // When the last slot is removed, the index falls back to the new last card; removing index
        // 3 of 4 leaves index 2.
        if (CurrentFlashcardIndex >= shuffledFlashcards.Count)
        {
            CurrentFlashcardIndex = Math.Max(0, shuffledFlashcards.Count - 1);
        }

        // On an empty deck the old card text stays, and only the reset button is shown.
        if (shuffledFlashcards.Count == 0)
        {
            IsFlashcardDeckEmpty = true;
            IsResetButtonShown = true;
            IsButtonRowShown = false;
        }
        else
        {
            UpdateCurrentFlashcard();
        }
    }

    [RelayCommand]
    private async Task ResetDeck()
    {
        // Reshuffles the cards already loaded, without reading the database again.
        ResetFlashcardDeck();
    }

    [RelayCommand]
    private async Task ResetDefaultDeck()
    {
        // With a subject chosen, only that subject's defaults are reset and reloaded by index.
        // Without one, every default deck is reset and Math Skills, the index 0 name, is loaded.
        if (SelectedFlashcardIndex.HasValue)
        {
            await databaseService.ResetDefaultDeckForSubjectAsync(SelectedFlashcardIndex.Value);
            await LoadFlashcardsAsync();
        }
        else
        {
            await databaseService.ResetAllDefaultDecksAsync();
            var subjectName = GetSubjectNameByIndex(0);
            await ReloadFlashcardsForSubjectAsync(subjectName);
        }
    }

    [RelayCommand]
    private void ResetFlashcardPresentation()
    {
        // Reshuffles the deck and closes the list view.
        ResetFlashcardDeck();
        IsFlashcardListViewPresented = false;
    }

    [RelayCommand]
    private void ToggleTextSizeSlider()
    {
        // Showing the slider starts a fresh 10-second auto-hide; hiding it stops the timer.
        IsTextSizeSliderShown = !IsTextSizeSliderShown;
        
        if (IsTextSizeSliderShown)
        {
            StartTextSliderAutoHideTimer();
        }
        else
        {
            StopTextSliderAutoHideTimer();
        }
    }

    [RelayCommand]
    private void NavigateBack()
    {
        // State is cleared before the callback, so the next subject starts from the defaults.
        ResetFlashcardState();
        onNavigateBack?.Invoke();
    }
    
    /// <summary>
    /// Puts the study state back to its starting values. The text size, AllFlashcardsForListView
    /// and the saved edit originals are left as they are.
    /// </summary>
    private void ResetFlashcardState()
    {
        // Reset selection and current card
        SelectedFlashcardIndex = null;
        CurrentFlashcardIndex = 0;
        CurrentFlashcardFront = "No Flashcard Found";
        CurrentFlashcardBack = "No Flashcard Found";
        IsAnswerShown = false;
        IsButtonRowShown = false;
        IsResetButtonShown = false;
        IsTextSizeSliderShown = false;
        StopTextSliderAutoHideTimer();

        // Reset presentation state
        IsFlashcardListViewPresented = false;
        IsFlashcardAddEditViewPresented = false;
        FlashcardToEdit = null;

        // Clear collections
        allFlashcards?.Clear();
        shuffledFlashcards?.Clear();
        HasFlashcards = false;
        IsFlashcardDeckEmpty = false;

        // Reset nav bar
        NavBarText = "Flashcards";
    }

    [RelayCommand]
    private void NavigateToAddEdit()
    {
        // Opens the flashcard list view and hides the rating buttons; the add/edit view is opened
        // later from the list.
        IsFlashcardListViewPresented = true;
        IsButtonRowShown = false;
    }

    [RelayCommand]
    private void NavigateBackFromFlashcardList()
    {
        IsFlashcardListViewPresented = false;
    }

    [RelayCommand]
    private void NavigateToAddEditFromList()
    {
        // A null FlashcardToEdit puts SaveFlashcardFromAddEdit in add mode.
        FlashcardToEdit = null;
        IsFlashcardAddEditViewPresented = true;
    }

    public void NavigateToEditFlashcard(Flashcard flashcard)
    {
        // A null card leaves FlashcardToEdit null, so the view opens in add mode with empty
        // originals.
        FlashcardToEdit = flashcard;
        editOriginalFront = flashcard?.Front;
        editOriginalBack = flashcard?.Back;
        editOriginalSubject = flashcard?.Subject;
        IsFlashcardAddEditViewPresented = true;
    }

    [RelayCommand]
    private void NavigateBackFromFlashcardAddEdit()
    {
        IsFlashcardAddEditViewPresented = false;
    }

    /// <summary>
    /// Returns false for blank text, a missing row to edit or any exception. It returns true only
    /// after saving, closing the add/edit view and reloading the subject.
    /// </summary>
    public async Task<bool> SaveFlashcardFromAddEdit(string frontText, string backText)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(frontText) || string.IsNullOrWhiteSpace(backText))
                return false;

            string subjectName;

            if (FlashcardToEdit != null)
            {
                // Find the existing database row using the original subject + text.
                var originalSubject = editOriginalSubject ?? GetSubjectNameByIndex(SelectedFlashcardIndex ?? 0);
                var existing = FlashcardToEdit;
                // An Id of zero or less is taken as an unsaved row, so the row is found by
                // original subject and text.
                if (existing.Id <= 0)
                {
                    var match = await databaseService.GetFlashcardBySubjectAndTextAsync(
                        originalSubject,
                        editOriginalFront ?? FlashcardToEdit.Front,
                        editOriginalBack ?? FlashcardToEdit.Back);

                    if (match == null)
                        return false; // nothing to update

                    existing = match;
                }

                // When Id is positive, this trims and writes onto the FlashcardToEdit instance
                // itself.
                existing.Front = frontText.Trim();
                existing.Back = backText.Trim();

                var result = await databaseService.UpdateFlashcardAsync(existing);
                // Editing accepts 0 updated rows, while adding below requires a positive result.
                if (result < 0) // allow 0 rows updated but not failure codes
                    throw new InvalidOperationException($"Update operation failed. Result: {result}");
            }
            else
            {
                subjectName = GetSubjectNameByIndex(SelectedFlashcardIndex ?? 0);
                var newFlashcard = new Flashcard
                {
                    Front = frontText.Trim(),
                    Back = backText.Trim(),
                    Subject = subjectName
                };

                // Prevent duplicate inserts on double-tap: if an identical flashcard already exists, update it instead of inserting.
                var existingMatch = await databaseService.GetFlashcardBySubjectAndTextAsync(subjectName, newFlashcard.Front, newFlashcard.Back);
                int result;
                if (existingMatch != null)
                {
                    existingMatch.Front = newFlashcard.Front;
                    existingMatch.Back = newFlashcard.Back;
                    existingMatch.Subject = newFlashcard.Subject;
                    result = await databaseService.UpdateFlashcardAsync(existingMatch);
                }
                else
                {
                    result = await databaseService.AddFlashcardAsync(newFlashcard);
                }
                // An update of an identical existing card that reports 0 rows is also treated as
                // failure here.
                if (result <= 0)
                    throw new InvalidOperationException($"Add operation failed. Result: {result}");
            }

            FlashcardToEdit = null;
            IsFlashcardAddEditViewPresented = false;

            // The reload target is the selected subject, or else the subject of the first listed
            // row, or else "Math Skills".
            var targetSubject = SelectedFlashcardIndex.HasValue
            ? GetSubjectNameByIndex(SelectedFlashcardIndex.Value)
            : AllFlashcardsForListView?.FirstOrDefault()?.Subject ?? "Math Skills";

            await ReloadFlashcardsForSubjectAsync(targetSubject);
            return true;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
        catch (SQLiteException)
        {
            return false;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Null is ignored; unlike saving, a failure is rethrown to the caller after the database call
    /// or the reload.
    /// </summary>
    public async Task DeleteFlashcardAsync(Flashcard flashcard)
    {
        if (flashcard == null)
            return;

        try
        {
            await databaseService.DeleteFlashcardAsync(flashcard);

            var targetSubject = SelectedFlashcardIndex.HasValue
                ? GetSubjectNameByIndex(SelectedFlashcardIndex.Value)
                : AllFlashcardsForListView?.FirstOrDefault()?.Subject ?? "Math Skills";

            await ReloadFlashcardsForSubjectAsync(targetSubject);
        }
        catch (Exception)
        {
            throw;
        }
    }

    /// <summary>
    /// Gives the subject string used for database lookups and new cards; index 2 gives "Mechanical
    /// Comprehension", and any value outside 0–3 gives "Math Skills".
    /// </summary>
    private string GetSubjectNameByIndex(int index)
    {
        return index switch
        {
            0 => "Math Skills",
            1 => "Reading Comprehension",
            2 => "Mechanical Comprehension",
            3 => "Aviation and Nautical Information",
            _ => "Math Skills"
        };
    }

    private void LoadTextSizeFromAppSettings()
    {
        // Set first so the property change hooks below do not save while loading.
        isLoadingTextSizeSettings = true;
        
        try
        {
            var savedValue = App.FlashcardTextSizeSliderValue;
            // A saved 200 becomes 150 with scale 1.5, and 30 becomes 50 with scale 0.5.
            var validValue = Math.Clamp(savedValue, 50.0, 150.0);
            
            this.SliderValue = validValue;
            this.TextScaleFactor = validValue / 100.0;
            
            // Trigger the UI update
            OnPropertyChanged(nameof(TextScaleFactor));
            OnPropertyChanged(nameof(SliderValue));
        }
        catch (Exception)
        {
            // Runs while the guard flag is still true, because the finally block resets it
            // afterwards, so the defaults are not saved.
            SetDefaultTextSizeSettings();
        }
        finally
        {
            isLoadingTextSizeSettings = false;
        }
    }

    private void SetDefaultTextSizeSettings()
    {
        // Defaults are 100 on the slider and a scale of 1.0.
        this.SliderValue = 100.0;
        this.TextScaleFactor = 1.0;
        
        // Trigger the UI update
        OnPropertyChanged(nameof(TextScaleFactor));
    }

    private void SaveTextSizeToAppSettings()
    {
        try
        {
            // The raw slider value is stored; clamping happens on the next load.
            App.FlashcardTextSizeSliderValue = SliderValue;
            App.SaveUserSettings();
        }
        catch (Exception)
        {
        }
    }

    public void LogCurrentTextSizeSettings()
    {
        try
        {
            // Reads the stored value under the key; any settings error is ignored.
            var localSettings = ApplicationData.Current.LocalSettings;
            localSettings.Values.TryGetValue(FLASHCARD_TEXT_SIZE_STORAGE_KEY, out var storedValue);
        }
        catch (Exception)
        {
        }
    }

    public void ForceSaveTextSizeToAppSettings()
    {
        // Public way to save the current slider value at any time.
        SaveTextSizeToAppSettings();
    }

    public void TestTextSizePersistence(double testValue)
    {
        // Setting the value already saves through OnSliderValueChanged; the reload then clamps it,
        // so 200 is saved as 200 but reads back as 150.
        SliderValue = testValue;
        SaveTextSizeToAppSettings();
        LoadTextSizeFromAppSettings();
    }

    private void InitializeTextSliderTimer()
    {
        // Fires every 10 seconds once started; the tick handler stops it after hiding the slider.
        textSliderHideTimer = new DispatcherTimer();
        textSliderHideTimer.Interval = TimeSpan.FromSeconds(10);
        textSliderHideTimer.Tick += OnTextSliderHideTimerTick;
    }

    private void StartTextSliderAutoHideTimer()
    {
        try
        {
            if (textSliderHideTimer != null)
            {
                // Stopping before starting makes the full 10 seconds count again from now.
                textSliderHideTimer.Stop();
                textSliderHideTimer.Start();
            }
        }
        catch (Exception)
        {
        }
    }

    private void StopTextSliderAutoHideTimer()
    {
        try
        {
            if (textSliderHideTimer != null)
            {
                textSliderHideTimer.Stop();
            }
        }
        catch (Exception)
        {
        }
    }

    private void OnTextSliderHideTimerTick(object? sender, object e)
    {
        try
        {
            // Hides the slider and stops the timer, so each start gives one hide.
            IsTextSizeSliderShown = false;
            StopTextSliderAutoHideTimer();
        }
        catch (Exception)
        {
        }
    }

    partial void OnSliderValueChanged(double value)
    {
        // Only the scale is clamped here; SliderValue keeps whatever was set.
        var clampedValue = Math.Clamp(value, 50.0, 150.0);
        TextScaleFactor = clampedValue / 100.0;
        
        // Only save if we're not currently loading settings
        if (!isLoadingTextSizeSettings)
        {
            SaveTextSizeToAppSettings();
            // Each change while the slider is visible restarts the auto-hide, so the slider stays
            // open while it is being moved.
            if (IsTextSizeSliderShown)
            {
                StartTextSliderAutoHideTimer();
            }
        }
    }
}
