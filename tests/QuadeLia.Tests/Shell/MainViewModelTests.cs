/*
 * Checks MainViewModel's navigation: executing NavigateToOptionCommand with an index sets
 * CurrentNavigationIndex, switches the matching tab flag on and the others off, and raises change
 * notices for both the new and the old tab.
 */
using QuadeLia.ViewModels;
using Xunit;

namespace QuadeLia.Tests.Shell;

public class MainViewModelTests
{
    [Fact]
    public void NavigatingRaisesTheActiveFlagsOfTheNewTab()
    {
        var viewModel = new MainViewModel();
        var raised = new List<string?>();
        viewModel.PropertyChanged += (_, e) => raised.Add(e.PropertyName);

        // Index 3 selects the progress tab; the notice for the syllabus flag turning off is raised
        // as well.
        viewModel.NavigateToOptionCommand.Execute(3);

        Assert.Equal(3, viewModel.CurrentNavigationIndex);
        Assert.True(viewModel.IsUserProgressActive);
        Assert.False(viewModel.IsSyllabusActive);
        Assert.Contains(nameof(MainViewModel.IsUserProgressActive), raised);
        Assert.Contains(nameof(MainViewModel.IsSyllabusActive), raised);
    }

    [Fact]
    public void AccountAndHelpAreThePopupTagsNotTabs()
    {
        var viewModel = new MainViewModel();

        // MainWindow opens popups for these tags instead of navigating; no tab flag covers 6.
        Assert.Equal(5, (int)NavigationOption.Account);
        Assert.Equal(6, (int)NavigationOption.HelpSupport);
        // Executing index 6 leaves all six tab flags false.
        viewModel.NavigateToOptionCommand.Execute((int)NavigationOption.HelpSupport);
        Assert.False(viewModel.IsSyllabusActive || viewModel.IsFlashcardsActive || viewModel.IsTestsActive
                     || viewModel.IsUserProgressActive || viewModel.IsCoachingActive || viewModel.IsAccountActive);
    }
}
