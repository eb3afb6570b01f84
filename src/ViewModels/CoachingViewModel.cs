/*
 * Keeps the coaching screen's current child view model and the consultation price. The constructor
 * starts loading the price from PricingService without awaiting it, then shows the booking form.
 * Each child view model receives this instance so it can switch CurrentView.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using QuadeLia.Services;
using QuadeLia.Models;
using System.Threading.Tasks;

namespace QuadeLia.ViewModels
{
    public partial class CoachingViewModel : ObservableObject
    {
        [ObservableProperty]
        private object _currentView;

        [ObservableProperty]
        private int _consultationPrice;

        public CoachingViewModel()
        {
            // Load initial data
            _ = LoadPriceAsync();
            
            // Start with the consultation booking form
            ShowConsultationBooking();
        }

        private async Task LoadPriceAsync()
        {
            ConsultationPrice = await PricingService.Instance.GetEffectivePriceAsync(true);
        }

        public void ShowConsultationBooking()
        {
            CurrentView = new ConsultationBookingViewModel(this);
        }

        public void ShowPostConsultationBooking(ContactInfo contact, StudyInfo study, ProgramInfo program)
        {
            CurrentView = new PostConsultationBookingViewModel(contact, study, program, this);
        }
    }
}
