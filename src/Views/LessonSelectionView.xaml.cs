/*
 * Code-behind for a lesson list whose view model is supplied from outside through SetViewModel.
 * Entitlement changes trigger a refresh of lesson locks on the UI thread. Back and lesson clicks
 * become view model commands, and clicks on locked lessons go to the entitlement service instead.
 * Until a view model is set, the back and lesson handlers do nothing.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using System;
using QuadeLia.Services;
using QuadeLia.ViewModels;
using Windows.Foundation;

namespace QuadeLia.Views
{
    public sealed partial class LessonSelectionView : UserControl
    {
        public LessonSelectionViewModel? ViewModel { get; private set; }

        public LessonSelectionView()
        {
            InitializeComponent();

            // The service is a shared instance, so this subscription is removed again on Unloaded
            // to stop the instance from keeping the control reachable.
            EntitlementService.Instance.EntitlementChanged += EntitlementService_EntitlementChanged;
            Unloaded += LessonSelectionView_Unloaded;
        }

        private void LessonSelectionView_Unloaded(object sender,
            RoutedEventArgs e)
        {
            EntitlementService.Instance.EntitlementChanged -=
                EntitlementService_EntitlementChanged;
        }

        private void EntitlementService_EntitlementChanged()
        {
            // The event may be raised off the UI thread, so the refresh is queued onto this
            // control's dispatcher. It is called directly only when no dispatcher exists.
            if (DispatcherQueue != null)
            {
                DispatcherQueue.TryEnqueue(() =>
                {
                    ViewModel?.RefreshLessonLocks();
                });
            }
            else
            {
                ViewModel?.RefreshLessonLocks();
            }
        }

        public void SetViewModel(LessonSelectionViewModel viewModel)
        {
            ViewModel = viewModel;
            DataContext = ViewModel;

            // Locks are refreshed at once so they match current entitlements without waiting for
            // the next change event.
            ViewModel.RefreshLessonLocks();
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel?.BackCommand?.CanExecute(null) == true)
            {
                ViewModel.BackCommand.Execute(null);
            }
        }

        /// <summary>
        /// Routes the in-page Report button through the shared subject
        /// report sheet for the currently selected subject.
        /// </summary>
        private async void ReportButton_Click(object sender, RoutedEventArgs e)
        {
            // Exceptions from showing the sheet are caught here, because an exception escaping an
            // async void handler would go unhandled.
            try
            {
                await ReportSheetPresenter.ShowSubjectAsync(
                    ViewModel?.SelectedSubjectTitle ?? "Unknown Subject",
                    XamlRoot);
            }
            catch (Exception)
            {
            }
        }

        private void LessonsList_ItemClick(object sender,
            ItemClickEventArgs e)
        {
            if (e.ClickedItem is LessonItemViewModel lesson)
            {
                // Locked lessons never reach SelectLessonCommand, and the click ends after the
                // entitlement service is notified.
                if (lesson.IsLocked)
                {
                    EntitlementService.Instance.RouteLockedContentAttempt();
                    return;
                }

                if (ViewModel?.SelectLessonCommand?.CanExecute(lesson) == true)
                {
                    ViewModel.SelectLessonCommand.Execute(lesson);
                }
            }
        }
    }

}
