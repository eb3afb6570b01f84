/*
 * Code-behind for the post-consultation summary view. Either the data constructor or
 * InitializeWithData builds a PostConsultationBookingViewModel from contact, study and program
 * info. Its return command is replaced so that returning raises BackToCoachingRequested to the
 * host instead of going through a parent view model. The Get* helpers turn model values into
 * display strings for bindings, and each returns an empty string rather than null when data is
 * missing.
 */
using System;
using QuadeLia.Models;

namespace QuadeLia.Views.Coaching.PostConsultationBookingView
{
    /// <summary>
    /// PostConsultationBookingView.
    /// </summary>
    public partial class PostConsultationBookingView : global::Microsoft.UI.Xaml.Controls.UserControl
    {
public QuadeLia.ViewModels.PostConsultationBookingViewModel ViewModel { get; set; }

        public event EventHandler BackToCoachingRequested;
        // Synchronous constructor for XAML
        public PostConsultationBookingView()
        {
            this.InitializeComponent();
        }

        public PostConsultationBookingView(QuadeLia.Models.ContactInfo contactInfo, 
                                          QuadeLia.Models.StudyInfo studyInfo, 
                                          QuadeLia.Models.ProgramInfo programInfo)
        {
            InitializeComponent();
            
            // A null parent means the view model has no CoachingViewModel to switch back to, which
            // is why the command is replaced next.
            ViewModel = new QuadeLia.ViewModels.PostConsultationBookingViewModel(
                contactInfo, studyInfo, programInfo, null);

            // Set the return to coaching command to raise the event
            ViewModel.ReturnToCoachingCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(HandleReturnToCoaching);

            this.DataContext = ViewModel;
            // ViewModel raises no change notification, so compiled bindings must be refreshed by
            // hand after it and DataContext are replaced.
            Bindings.Update();
        }

        private void HandleReturnToCoaching()
        {
            BackToCoachingRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Does the same setup as the data constructor, for instances built by the parameterless
        /// XAML constructor; calling it again replaces the view model.
        /// </summary>
        public void InitializeWithData(QuadeLia.Models.ContactInfo contactInfo, 
                                      QuadeLia.Models.StudyInfo studyInfo, 
                                      QuadeLia.Models.ProgramInfo programInfo)
        {
            ViewModel = new QuadeLia.ViewModels.PostConsultationBookingViewModel(
                contactInfo, studyInfo, programInfo, null);

            // Also set this up in the initialization method
            ViewModel.ReturnToCoachingCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(HandleReturnToCoaching);

            this.DataContext = ViewModel;
            Bindings.Update();
        }

        public string GetPhoneNumber(QuadeLia.Models.PhoneNumber phone)
        {
            // With Country.Code "1" and Number "5551234" this gives "+1 5551234"; without a code
            // it falls back to the bare number.
            if (phone != null && phone.Country?.Code != null && !string.IsNullOrEmpty(phone.Number))
            {
                return $"+{phone.Country.Code} {phone.Number}";
            }
            return phone?.Number ?? "";
        }

        public string GetFormattedTestDate(DateTime? date)
        {
            return date?.ToString("MMMM dd, yyyy") ?? "";
        }

        public string GetServiceStatus(QuadeLia.Models.ServiceStatus serviceStatus)
        {
            return serviceStatus.GetDisplayName();
        }

        public string GetDesiredPosition(QuadeLia.Models.MilitaryJob desiredJob, string otherJobSpecification)
        {
            // A non-empty free-text specification is used only for Other; an empty one falls back
            // to the enum's display name.
            if (desiredJob == QuadeLia.Models.MilitaryJob.Other && 
                !string.IsNullOrEmpty(otherJobSpecification))
            {
                return otherJobSpecification;
            }
            return desiredJob.GetDisplayName();
        }
    }
}
