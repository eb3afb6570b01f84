/*
 * Hosts the secondary test selection grid and keeps each cell's lock state in step with the view
 * model. Lock state is refreshed on load and on every entitlement change, and the subscription is
 * dropped on unload. Clicks on locked cells go to the entitlement service instead of the selection
 * command.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.Foundation.Collections;
using QuadeLia.ViewModels;
using QuadeLia.Models;
using QuadeLia.Services;

namespace QuadeLia.Views;

public sealed partial class SecondaryTestSelectionView : UserControl
{
    public SecondaryTestSelectionViewModel ViewModel { get; }

    public SecondaryTestSelectionView(SecondaryTestSelectionViewModel viewModel)
    {
        this.InitializeComponent();
        ViewModel = viewModel;
        // Setting DataContext lets the XAML bindings resolve against the injected view model.
        this.DataContext = ViewModel;

        // Re-evaluate lock state whenever the view is shown and whenever
        // entitlement changes.
        this.Loaded += SecondaryTestSelectionView_Loaded;
        EntitlementService.Instance.EntitlementChanged += EntitlementService_EntitlementChanged;
        this.Unloaded += SecondaryTestSelectionView_Unloaded;
    }

    private void SecondaryTestSelectionView_Loaded(object sender, RoutedEventArgs e)
    {
        ViewModel?.RefreshLockState();
    }

    private void SecondaryTestSelectionView_Unloaded(object sender, RoutedEventArgs e)
    {
        // Detaching here stops the singleton service from keeping this view alive and refreshing
        // it after it leaves the tree.
        EntitlementService.Instance.EntitlementChanged -= EntitlementService_EntitlementChanged;
    }

    private void EntitlementService_EntitlementChanged()
    {
        // EntitlementService may raise on a background thread; marshal to UI.
        if (this.DispatcherQueue != null)
        {
            this.DispatcherQueue.TryEnqueue(() => ViewModel?.RefreshLockState());
        }
        else
        {
            ViewModel?.RefreshLockState();
        }
    }

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        // When the command reports it cannot run, the click is ignored.
        if (ViewModel?.ClearSelectedTestCommand?.CanExecute(null) == true)
        {
            ViewModel.ClearSelectedTestCommand.Execute(null);
        }
    }

    private void OnPbmTestCellClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button button &&
            button.Tag is SecondaryTestSelectionCellOption cell)
        {
            // The command takes the cell's position, so the third cell yields index 2; a cell
            // missing from the collection gives -1 and is ignored.
            int index = ViewModel.PbmTestOptions.IndexOf(cell);
            if (index >= 0)
            {
                // Locked cells are routed before selection, so they are never selected.
                if (cell.IsLocked)
                {
                    EntitlementService.Instance.RouteLockedContentAttempt();
                    return;
                }
                ViewModel.SelectPbmTestCommand.Execute(index);
            }
        }
    }
}
