/*
 * Builds the seven test-subject cells for the test menu and passes a chosen index to the callback
 * given at construction. Blur flags come from the entitlement check at build time, and
 * RefreshLockState rebuilds the collection so that a change in access shows up.
 */
using System;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuadeLia.Models;
using QuadeLia.Services;

namespace QuadeLia.ViewModels
{
    public partial class TestSelectionViewModel : ObservableObject
    {
        private readonly Action<int> onTestSelected;

        [ObservableProperty]
        private ObservableCollection<TestCellOption> testCellOptions;

        public TestSelectionViewModel(Action<int> onTestSelected)
        {
            this.onTestSelected = onTestSelected;
            InitializeTestOptions();
        }

        private void InitializeTestOptions()
        {
            // This is true when the user lacks full access; six of the seven cells use it.
            bool shouldBlur = !EntitlementService.Instance.HasFullAccess;

            // The Performance Based Measures cell passes false instead of shouldBlur, so it is
            // never blurred, whatever the access level.
            TestCellOptions = new ObservableCollection<TestCellOption>
            {
                new("Math Skills", Windows.UI.Color.FromArgb(255, 229, 229, 229),
                    "ms-appx:///Assets/Cell Icons/MathSkillsIcon.png", shouldBlur),
                new("Reading Comprehension", Windows.UI.Color.FromArgb(255, 77, 166, 255),
                    "ms-appx:///Assets/Cell Icons/BookIconWithRectangle.png", shouldBlur),
                new("Mechanical Comprehension", Windows.UI.Color.FromArgb(255, 255, 204, 0),
                    "ms-appx:///Assets/Cell Icons/MechanicalIcon.png", shouldBlur),
                new("Aviation and Nautical Information", Windows.UI.Color.FromArgb(255, 229, 229, 229),
                    "ms-appx:///Assets/Cell Icons/AviationAndNauticalInformationIcon.png", shouldBlur),
                new("Performance Based Measures", Windows.UI.Color.FromArgb(255, 77, 166, 255),
                    "ms-appx:///Assets/Cell Icons/JoystickIcon.png", false),
                new("Full OAR Test", Windows.UI.Color.FromArgb(255, 185, 198, 214),
                    "ms-appx:///Assets/Cell Icons/FullOARIcon.png", shouldBlur),
                new("Full ASTB Test", Windows.UI.Color.FromArgb(255, 255, 204, 0),
                    "ms-appx:///Assets/Cell Icons/FullASTBIcon.png", shouldBlur)
            };
        }

        /// <summary>
        /// Replaces the whole collection, so the generated setter notifies bindings and the
        /// entitlement is read again.
        /// </summary>
        public void RefreshLockState()
        {
            InitializeTestOptions();
        }

        /// <summary>
        /// A null callback is skipped, so the selection has no effect.
        /// </summary>
        [RelayCommand]
        private void SelectTestSubject(int index)
        {
            onTestSelected?.Invoke(index);
        }
    }
}
