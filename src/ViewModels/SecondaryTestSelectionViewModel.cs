/*
 * Builds the cells for the performance-based test sub-menu and reports choices through two
 * callbacks given at construction. One callback receives the chosen test's index; the other asks
 * to leave this menu. Each cell's blur flag comes from the entitlement check at build time, so
 * call RefreshLockState after access changes for the cells to reflect it.
 */
using System;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuadeLia.Models;
using QuadeLia.Services;

namespace QuadeLia.ViewModels
{
    public partial class SecondaryTestSelectionViewModel : ObservableObject
    {
        private readonly Action<int> onPbmTestSelected;
        private readonly Action onBackRequested;

        [ObservableProperty]
        private ObservableCollection<SecondaryTestSelectionCellOption> pbmTestOptions;

        public SecondaryTestSelectionViewModel(Action<int> onPbmTestSelected, Action onBackRequested)
        {
            this.onPbmTestSelected = onPbmTestSelected;
            this.onBackRequested = onBackRequested;

            InitializePbmTestOptions();
        }

        private void InitializePbmTestOptions()
        {
            // This is read once per build, and all five cells share the value.
            bool shouldBlur = !EntitlementService.Instance.HasFullAccess;
            // Opaque green, shared by the UAV Simulator and Terrain Identification cells.
            var cellColor = Windows.UI.Color.FromArgb(255, 0, 255, 0);

            PbmTestOptions = new ObservableCollection<SecondaryTestSelectionCellOption>
            {
                new("Dichotic Listening Test", Microsoft.UI.Colors.White,
                    "ms-appx:///Assets/Cell Icons/Cockpit and Sky Background.png", true, shouldBlur),
                new("UAV Simulator", cellColor,
                    "ms-appx:///Assets/Cell Icons/UAVCellBackgroundImage.png", false, shouldBlur),
                new("Terrain Identification", cellColor,
                    "ms-appx:///Assets/Cell Icons/Terrain Identification Button Background.png", false, shouldBlur),
                new("Rear Cockpit Simulator", Microsoft.UI.Colors.White,
                    "ms-appx:///Assets/Cell Icons/Cockpit and Sky Background.png", true, shouldBlur),
                new("Attention Control Test", Windows.UI.Color.FromArgb(255, 75, 241, 0),
                    null, false, shouldBlur,
                    "New ASTB section reported in Oct 2026", true)
            };
        }

        /// <summary>
        /// Replaces the whole collection rather than editing cells, so the generated setter
        /// notifies bindings and each cell is rebuilt with the current blur flag.
        /// </summary>
        public void RefreshLockState()
        {
            InitializePbmTestOptions();
        }

        [RelayCommand]
        private void SelectPbmTest(int index)
        {
            // A null callback is skipped, so the selection is silently dropped.
            onPbmTestSelected?.Invoke(index);
        }

        [RelayCommand]
        private void ClearSelectedTest()
        {
            onBackRequested?.Invoke();
        }
    }
}
