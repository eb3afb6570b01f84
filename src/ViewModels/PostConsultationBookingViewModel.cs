/*
 * Backs the confirmation screen shown after a consultation is booked. It keeps the contact, study
 * and program details passed in at construction, a fixed list of next steps, and an error flag
 * with a message for the view to bind to. Its one command hands control back to the coaching view
 * model that was supplied.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuadeLia.Models;

namespace QuadeLia.ViewModels
{
    public class PostConsultationBookingViewModel : ObservableObject
    {
        private ContactInfo _contactInfo;
        private StudyInfo _studyInfo;
        private ProgramInfo _programInfo;
        private bool _errorOccurred;
        private string _errorMessage;
        /// <summary>
        /// The return command needs this; if it is null, invoking ReturnToCoachingCommand throws
        /// NullReferenceException.
        /// </summary>
        private readonly CoachingViewModel _coachingViewModel;
        
        /// <summary>
        /// This is a plain List, so adding items after binding raises no change notification and
        /// the view will not show them.
        /// </summary>
        public List<string> NextSteps { get; } = new List<string>
        {
            "Check your email for confirmation details",
            "If you don't see it, check your spam/junk folder",
            "Prepare any questions you have about the ASTB",
            "Gather your current study materials for review",
            "Take notes on specific areas where you need help"
        };
        
        public PostConsultationBookingViewModel(
            ContactInfo contactInfo, 
            StudyInfo studyInfo, 
            ProgramInfo programInfo,
            CoachingViewModel coachingViewModel)
        {
            _contactInfo = contactInfo;
            _studyInfo = studyInfo;
            _programInfo = programInfo;
            _coachingViewModel = coachingViewModel;
            
            ReturnToCoachingCommand = new RelayCommand(ReturnToCoaching);
        }
        
        /// <summary>
        /// SetProperty stores the value and raises PropertyChanged only when the new value differs
        /// from the current one; the same holds for the other four properties.
        /// </summary>
        public ContactInfo ContactInfo
        {
            get => _contactInfo;
            set => SetProperty(ref _contactInfo, value);
        }
        
        public StudyInfo StudyInfo
        {
            get => _studyInfo;
            set => SetProperty(ref _studyInfo, value);
        }
        
        public ProgramInfo ProgramInfo
        {
            get => _programInfo;
            set => SetProperty(ref _programInfo, value);
        }
        
        public bool ErrorOccurred
        {
            get => _errorOccurred;
            set => SetProperty(ref _errorOccurred, value);
        }
        
        public string ErrorMessage
        {
            get => _errorMessage;
            set => SetProperty(ref _errorMessage, value);
        }
        
        public System.Windows.Input.ICommand ReturnToCoachingCommand { get; set; }
        
        /// <summary>
        /// Goes back by asking the coaching view model to show its booking view again; this view
        /// model keeps no navigation state of its own.
        /// </summary>
        private void ReturnToCoaching()
        {
            _coachingViewModel.ShowConsultationBooking();
        }
    }
}
