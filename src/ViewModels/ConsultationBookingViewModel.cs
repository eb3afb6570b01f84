using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuadeLia.Models;

namespace QuadeLia.ViewModels;

/// <summary>
/// ViewModel for the consultation booking multi-step form.
/// Handles form state, validation, and submission via Firestore.
/// Email notifications are triggered server-side by Cloud Functions.
/// </summary>
public partial class ConsultationBookingViewModel : ObservableObject
{
    private readonly CoachingViewModel _coachingViewModel;
    
    // ===== Form Data Properties =====
    
    [ObservableProperty]
    private ContactInfo _contactInfo = new();
    
    [ObservableProperty]
    private StudyInfo _studyInfo = new();
    
    [ObservableProperty]
    private ProgramInfo _programInfo = new();
    
    [ObservableProperty]
    private int _currentStep = 0; // 0-3 for steps 1-4
    
    /// <summary>
    /// Step count used to cap forward navigation; CurrentStep ranges from 0 to TotalSteps - 1.
    /// </summary>
    private const int TotalSteps = 4;
    
    // ===== UI Data Sources =====
    
    /// <summary>
    /// Time zone options for Step 1 dropdown, including headers and separators.
    /// </summary>
    public List<TimeZoneDisplayItem> TimeZones { get; private set; }
    
    /// <summary>
    /// Service status options for Step 3 dropdown.
    /// </summary>
    public IEnumerable<ServiceStatus> ServiceStatusOptions => 
        Enum.GetValues(typeof(ServiceStatus)).Cast<ServiceStatus>();
    
    /// <summary>
    /// Military branch options for Step 3 dropdowns (excludes None).
    /// </summary>
    public IEnumerable<MilitaryBranch> MilitaryBranchOptions => 
        Enum.GetValues(typeof(MilitaryBranch)).Cast<MilitaryBranch>()
              .Where(b => b != MilitaryBranch.None);
    
    /// <summary>
    /// Military branch options for desired branch (Navy/Marines/Coast Guard only).
    /// </summary>
    public IEnumerable<MilitaryBranch> DesiredBranchOptions =>
        new[] { MilitaryBranch.Navy, MilitaryBranch.Marines, MilitaryBranch.CoastGuard };
    
    /// <summary>
    /// Country code options for phone number dropdown.
    /// </summary>
    public List<CountryCode> Countries { get; } = CountryCode.AllCountries;
    
    // ===== Commands =====
    
    public ICommand NextStepCommand { get; }
    public ICommand PreviousStepCommand { get; }
    public ICommand SubmitCommand { get; }
    public ICommand CancelCommand { get; }
    
    /// <summary>
    /// Constructor with dependency injection for CoachingViewModel.
    /// </summary>
    /// <param name="coachingViewModel">The parent CoachingViewModel to call back to.</param>
    public ConsultationBookingViewModel(CoachingViewModel coachingViewModel)
    {
        // Kept so submit and cancel can switch the parent screen.
        _coachingViewModel = coachingViewModel;
        InitializeTimeZones();
        
        // Initialize commands
        NextStepCommand = new RelayCommand(GoToNextStep);
        PreviousStepCommand = new RelayCommand(GoToPreviousStep);
        SubmitCommand = new AsyncRelayCommand(SubmitRequest);
        CancelCommand = new RelayCommand(Cancel);
        
        // Subscribe to DesiredBranch changes
        ProgramInfo.PropertyChanged += (s, e) =>
        {
            if (e.PropertyName == nameof(ProgramInfo.DesiredBranch))
            {
                // Re-raising ProgramInfo lets bindings that read ProgramInfo.DesiredBranch through
                // the parent property refresh when only the nested value changes. The handler is
                // attached to the instance created at construction.
                OnPropertyChanged(nameof(ProgramInfo));
            }
        };
    }
    
    // ===== Command Implementations =====
    
    private void GoToNextStep()
    {
        // Validation gates every forward move, and the step stops at TotalSteps - 1 (3, the review
        // step), so Next on review does nothing.
        if (ValidateCurrentStep() && CurrentStep < TotalSteps - 1)
        {
            CurrentStep++;
        }
    }
    
    private void GoToPreviousStep()
    {
        // Stops at 0, so Back on the first step is a no-op rather than a negative step.
        if (CurrentStep > 0)
        {
            CurrentStep--;
        }
    }
    
    private async Task SubmitRequest()
    {
        // Only the step currently shown is validated here; earlier steps were checked when the
        // user moved past them with Next.
        if (!ValidateCurrentStep())
        {
            return;
        }
        
        // Submit consultation data to Firestore
        if (!await SubmitConsultationToFirestoreAsync())
        {
            return;
        }
        
        // Show success screen
        _coachingViewModel.ShowPostConsultationBooking(
            ContactInfo,
            StudyInfo,
            ProgramInfo
        );
    }
    
    /// <summary>
    /// Returns false instead of throwing: any exception is reported to telemetry and swallowed, and
    /// the caller shows the success screen only when this returns true.
    /// </summary>
    private async Task<bool> SubmitConsultationToFirestoreAsync()
    {
        try
        {
            var firestoreService = Services.FirestoreService.Instance;
            var isAvailable = firestoreService.IsFirestoreAvailable();
            
            // Generate consultation ID with timestamp
            var consultationId = $"AST-{DateTime.Now:yyyyMMdd-HHmm}";
            
            // Soft hook: get dynamic price (sale-aware). Used for pricing snapshot only — no redirect.
            var pricing = await Services.PricingService.Instance.GetPricingAsync(true);
            
            // Prepare study profile description
            var studyProfile = $"Test Date: {StudyInfo.AnticipatedTestDate?.ToString("yyyy-MM-dd") ?? "Not specified"}\n" +
                                $"Previous Attempts: {StudyInfo.PreviousAttempts}\n" +
                                $"Current Materials: {StudyInfo.CurrentMaterials}\n" +
                                $"Current Products: {string.Join(", ", StudyInfo.CurrentProducts)}";
            
            // Prepare situation description
            var situation = $"Service Status: {ProgramInfo.ServiceStatus}\n" +
                              $"Current Branch: {ProgramInfo.CurrentBranch}\n" +
                              $"Desired Branch: {ProgramInfo.DesiredBranch}\n" +
                              $"Desired Job: {ProgramInfo.DesiredJob}" +
                              (ProgramInfo.DesiredJob == MilitaryJob.Other ? $" ({ProgramInfo.OtherJobSpecification})" : "") +
                              (!string.IsNullOrEmpty(ProgramInfo.AdditionalNotes) ? $"\nAdditional Notes: {ProgramInfo.AdditionalNotes}" : "");
            
            // Additional data to store
            var additionalData = new Dictionary<string, object>
            {
                { "phone_country_code", ContactInfo.Phone.Country?.Code ?? "" },
                { "phone_number", ContactInfo.Phone.Number },
                { "timezone", ContactInfo.SelectedTimeZone?.Label ?? "Not specified" },
                { "agreedPrice", pricing.EffectivePrice },
                { "originalPrice", pricing.BasePrice },
                { "isOnSale", pricing.HasActiveSale },
                { "platform", "Windows" },
                { "submission_timestamp", DateTime.Now.ToString("o") }
            };
            
            // Create the consultation document
            var success = await firestoreService.CreateConsultationDocumentAsync(
                consultationId,
                ContactInfo.Name,
                ContactInfo.Email,
                studyProfile,
                situation,
                additionalData
            );
            
            // Track consultation submission in telemetry
            if (success)
            {
                // The submission event is only sent when the document write reported success, so
                // it always carries firestore_synced "true".
                Services.TelemetryService.Instance?.TrackEvent("consultation_submitted", new Dictionary<string, string>
                {
                    { "consultation_id", consultationId },
                    { "platform", "Windows" },
                    { "firestore_synced", "true" }
                }, null);
            }
            
            return success;
        }
        catch (Exception ex)
        {
            // Don't block the user; track exception in telemetry
            Services.TelemetryService.Instance?.TrackException(ex, new Dictionary<string, string>
            {
                { "operation", "SubmitConsultationToFirestore" },
                { "error_type", ex.GetType().Name }
            });
            // A failed write and an exception both yield false, so the caller cannot tell them
            // apart from the return value.
            return false;
        }
    }

    /// <summary>
    /// Fresh model instances clear every field in one step. CurrentStep returns to 0 so reopening
    /// the form starts at contact details.
    /// </summary>
    private void Cancel()
    {
        // Reset form and return to consultation advertisement
        ContactInfo = new ContactInfo();
        StudyInfo = new StudyInfo();
        ProgramInfo = new ProgramInfo();
        CurrentStep = 0;
        _coachingViewModel.ShowConsultationBooking();
    }
    
    // ===== Validation =====
    
    /// <summary>
    /// Validates the current step before allowing navigation forward.
    /// </summary>
    /// <returns>true if the current step is valid, false otherwise.</returns>
    private bool ValidateCurrentStep()
    {
        // CurrentStep maps 0–3 to form steps 1–4. Any other value is treated as valid.
        switch (CurrentStep)
        {
            case 0: // Step 1: Contact Info
                // Name, email and phone number must be non-blank, and the email must also pass
                // ContactInfo.IsEmailValid. The phone country is not required here.
                return !string.IsNullOrWhiteSpace(ContactInfo.Name) 
                    && !string.IsNullOrWhiteSpace(ContactInfo.Email)
                    && ContactInfo.IsEmailValid
                    && !string.IsNullOrWhiteSpace(ContactInfo.Phone.Number);
                
            // Every study profile field is optional, so this step never blocks navigation.
            case 1: // Step 2: Study Profile
                // Optional fields - always valid
                return true;
                
            // Anyone with a service status other than Civilian must pick a current branch.
            // Choosing "Other" as the desired job requires a non-blank specification, which is
            // then appended to the situation text.
            case 2: // Step 3: Program Path
                // Validate military status and branch requirements
                if (ProgramInfo.ServiceStatus != ServiceStatus.Civilian && 
                    ProgramInfo.CurrentBranch == MilitaryBranch.None)
                    return false;
                    
                // If desired job is "Other", the specification field must be filled
                if (ProgramInfo.DesiredJob == MilitaryJob.Other && string.IsNullOrWhiteSpace(ProgramInfo.OtherJobSpecification))
                    return false;
                    
                return true;
                
            // The review step only displays data already validated on earlier steps.
            case 3: // Step 4: Review
                return true;
                
            default:
                return true;
        }
    }
    
    /// <summary>
    /// Initializes the time zone list with headers for the dropdown.
    /// </summary>
    private void InitializeTimeZones()
    {
        // The list is built once per view model. Each region gets a header row followed by its
        // zones sorted by label.
        var timeZones = new List<TimeZoneDisplayItem>();
        
        // US Time Zones
        var usTimeZones = TimeZoneDatabase.AllTimeZones
            .Where(tz => tz.Region == "United States")
            .OrderBy(tz => tz.Label)
            .ToList();
        
        // International Time Zones
        var internationalTimeZones = TimeZoneDatabase.AllTimeZones
            .Where(tz => tz.Region != "United States")
            .OrderBy(tz => tz.Label)
            .ToList();
        
        // Add US Header + Time Zones
        timeZones.Add(new TimeZoneDisplayItem { IsHeader = true, HeaderText = "United States" });
        // US zones come first under their own header. Every zone not tagged "United States" goes
        // under "International", so each zone appears exactly once.
        foreach (var tz in usTimeZones)
        {
            timeZones.Add(new TimeZoneDisplayItem { TimeZone = tz });
        }
        
        // Add International Header + Time Zones
        timeZones.Add(new TimeZoneDisplayItem { IsHeader = true, HeaderText = "International" });
        foreach (var tz in internationalTimeZones)
        {
            timeZones.Add(new TimeZoneDisplayItem { TimeZone = tz });
        }
        
        // Assigned once from the constructor. The property setter raises no change notification,
        // so later reassignment would not reach existing bindings.
        TimeZones = timeZones;
    }
}
