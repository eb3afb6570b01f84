using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuadeLia.ViewModels;

/// <summary>
/// ViewModel for the Tests page.
/// Delegates test selection to <see cref="TestSelectionViewModel"/> and
/// navigation visibility back to <see cref="MainViewModel"/>.
/// </summary>
public partial class TestsViewModel : ObservableObject
{
    private readonly MainViewModel mainViewModel;

    /// <summary>Raised when the user selects the Full ASTB test (index 6).</summary>
    public event Action? FullAstbScopeRequested;

    /// <summary>
    /// Initializes a new instance of <see cref="TestsViewModel"/>.
    /// </summary>
    /// <param name="mainViewModel">The parent <see cref="MainViewModel"/> for navigation visibility.</param>
    public TestsViewModel(MainViewModel mainViewModel)
    {
        this.mainViewModel = mainViewModel;
        // The callback routes every pick through this view model, so the full-exam check applies
        // to all selections.
        TestSelectionViewModel = new TestSelectionViewModel(RouteTestSelection);
    }

    /// <summary>Gets the test selection sub-ViewModel.</summary>
    public TestSelectionViewModel TestSelectionViewModel { get; }

    #region RelayCommands

    [RelayCommand]
    private void ClearSelectedTest() => SelectedTestIndex = null;

    #endregion

    #region Properties and Fields

    /// <summary>Gets or sets the currently selected test index, or <see langword="null"/> when none is selected.</summary>
    [ObservableProperty]
    private int? selectedTestIndex;

    #endregion

    #region Private methods

    private void RouteTestSelection(int index)
    {
        // Index 6 never becomes SelectedTestIndex, so the navigation stays visible and listeners
        // of FullAstbScopeRequested decide what opens.
        if (index == 6)
        {
            FullAstbScopeRequested?.Invoke();
            return;
        }

        SelectedTestIndex = index;
    }

    /// <summary>
    /// Generated hook runs only when the value actually changes, so assigning the same index twice
    /// does not touch navigation visibility.
    /// </summary>
    partial void OnSelectedTestIndexChanged(int? value)
    {
        // Navigation is hidden whenever any test is selected, including index 0, and shown again
        // only on null.
        mainViewModel.IsNavigationVisible = value is null;
    }

    #endregion
}
