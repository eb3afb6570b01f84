/*
 * Holds the main window's navigation state: which tab index is current, whether the navigation bar
 * shows, and which buttons are offered. A command sets CurrentNavigationIndex, and its generated
 * change hook re-raises notifications for the six Is*Active flags, which are computed from that
 * index and have no storage of their own. The list order differs from the indexes: Account is
 * listed first but carries index 5.
 */
using System;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuadeLia.Models;

namespace QuadeLia.ViewModels
{
    public partial class MainViewModel : ObservableObject
    {
        /// <summary>
        /// The default 0 makes the Syllabus tab active at startup, because IsSyllabusActive
        /// compares against 0.
        /// </summary>
        [ObservableProperty]
        private int currentNavigationIndex = 0;
        
        public ObservableCollection<NavigationOption> NavigationOptions { get; }
        
        [ObservableProperty]
        private bool isNavigationVisible = true;
        
        public MainViewModel()
        {
            NavigationOptions = new ObservableCollection<NavigationOption>
            {
                new NavigationOption("Account", 5),
                new NavigationOption("Syllabus", 0),
                new NavigationOption("Flashcards", 1),
                new NavigationOption("Tests", 2),
                new NavigationOption("User Progress", 3),
                new NavigationOption("Coaching", 4)
            };
        }
        
        /// <summary>
        /// Takes a tab index, not a position in NavigationOptions. For example, index 2 makes
        /// IsTestsActive true and the other flags false once the change hook runs. There is no
        /// range check, so a value outside 0 to 5 is stored and leaves every flag false.
        /// </summary>
        [RelayCommand]
        private void NavigateToOption(int index)
        {
            CurrentNavigationIndex = index;
        }

        public void HideNavigationBar()
        {
            IsNavigationVisible = false;
        }

        public void ShowNavigationBar()
        {
            IsNavigationVisible = true;
        }
        
        public bool IsSyllabusActive => CurrentNavigationIndex == 0;
        public bool IsFlashcardsActive => CurrentNavigationIndex == 1;
        public bool IsTestsActive => CurrentNavigationIndex == 2;
        public bool IsUserProgressActive => CurrentNavigationIndex == 3;
        public bool IsCoachingActive => CurrentNavigationIndex == 4;
        public bool IsAccountActive => CurrentNavigationIndex == 5;
        
        /// <summary>
        /// The generated setter calls this only when the value actually changes. Without these
        /// calls, bindings to the flags would keep stale values, since the flags are plain computed
        /// getters.
        /// </summary>
        partial void OnCurrentNavigationIndexChanged(int value)
        {
            OnPropertyChanged(nameof(IsSyllabusActive));
            OnPropertyChanged(nameof(IsFlashcardsActive));
            OnPropertyChanged(nameof(IsTestsActive));
            OnPropertyChanged(nameof(IsUserProgressActive));
            OnPropertyChanged(nameof(IsCoachingActive));
            OnPropertyChanged(nameof(IsAccountActive));
        }
    }

    /// <summary>
    /// A navigation button: its title and the tab index it carries. Account (5) and HelpSupport (6)
    /// open popups instead of tabs; MainWindow compares button tags with their indexes.
    /// </summary>
    public sealed class NavigationOption
    {
        /// <summary>
        /// These are separate instances from the entries built in MainViewModel, and the class
        /// defines no value equality, so compare Index values rather than references.
        /// </summary>
        public static readonly NavigationOption Account = new NavigationOption("Account", 5);
        public static readonly NavigationOption HelpSupport = new NavigationOption("Help & Support", 6);

        public NavigationOption(string title, int index)
        {
            Title = title;
            Index = index;
        }

        public string Title { get; }

        public int Index { get; }

        /// <summary>
        /// The explicit cast yields Index. Casting a null option throws NullReferenceException.
        /// </summary>
        public static explicit operator int(NavigationOption option) => option.Index;
    }
}
